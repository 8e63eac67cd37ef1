/*
 * Shows one monitor's position and size in four numeric fields and writes edits back to its
 * settings. setMonitorData must run first: it stores the editor screen, monitor data and polygon,
 * fills the fields and disables the control for a locked monitor. Lost focus, Enter and the field
 * buttons all lead to controlsToMonitorData, which updates the settings, moves the polygon,
 * refreshes the canvas controller and adds a history step.
 */
using BraraRia;
using BraraRia.Configuration;
using ZenmeLio.Controls.Polygons;
using ZenmeLio.Data;
using ZenmeLio.Editors;
using TorriTro.Controls;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;

namespace ZenmeLio.Controls.Settings
{
    /// <summary>
    /// Interaction logic for MonitorSettingsControl.xaml
    /// </summary>
    public partial class MonitorSettingsControl : System.Windows.Controls.UserControl
    {
        private EditorScreen editorScreen = null;
        private CMonitorData monitorData = null;
        /// <summary>
        /// True while code rather than the user is setting field values; controlsToMonitorData does
        /// nothing while it is set, so these updates are not written back as edits.
        /// </summary>
        private bool ignoreChanges = false;
        private Polygons.BasePoly poly = null;

        public MonitorSettingsControl()
        {
            ignoreChanges = true;

            InitializeComponent();

            neX.SetRange(CConfigs.PolyMinPos, CConfigs.PolyMaxPos);
            neY.SetRange(CConfigs.PolyMinPos, CConfigs.PolyMaxPos);
            neWidth.SetRange(CConfigs.PolyMinSize, CConfigs.PolyMaxSize);
            neHeight.SetRange(CConfigs.PolyMinSize, CConfigs.PolyMaxSize);

            ignoreChanges = false;
        }

        public void setMonitorData(EditorScreen _editorScreen, CMonitorData _monitorData, Polygons.BasePoly _poly)
        {
            editorScreen = _editorScreen;
            monitorData = _monitorData;
            poly = _poly;
            monitorDataToControls();

            // monitorData is read here without a check, so a null _monitorData throws; disabling
            // the whole control makes every field of a locked monitor read-only.
            IsEnabled = !monitorData.settings.cmsLocked;
        }

        public void monitorDataToControls()
        {
            if (monitorData != null)
            {
                ignoreChanges = true;

                // number is zero-based, so number 0 is titled "Monitor 1".
                lblTitle.Content = "Monitor "+ Convert.ToString(monitorData.settings.number+1);
                neX.SetValue(monitorData.settings.x);
                neY.SetValue(monitorData.settings.y);
                neWidth.SetValue(monitorData.settings.w);
                neHeight.SetValue(monitorData.settings.h);

                ignoreChanges = false;
            }
        }

        public void controlsToMonitorData()
        {
            if (monitorData != null && !ignoreChanges)
            {
                // The pre-edit position must be saved on the monitor polygon before the settings
                // below overwrite it.
                if(poly is CMonitorPoly)
                    (poly as CMonitorPoly).oldMonitorPoint = new Point(monitorData.settings.x, monitorData.settings.y);

                // The cast truncates toward zero, so a field value of 12.7 is stored as 12.
                monitorData.settings.x = (int)neX.GetValue();
                monitorData.settings.y = (int)neY.GetValue();
                monitorData.settings.w = (int)neWidth.GetValue();
                monitorData.settings.h = (int)neHeight.GetValue();

                if (poly != null)
                {
                    // Monitors are always placed with rotation 0 and no grip.
                    poly.setPosition(monitorData.settings.x, monitorData.settings.y, monitorData.settings.w, monitorData.settings.h,
                                          0, false, true, GripType.gripNone);

                    editorScreen.monitorsWorkCanvas.updateControllerPoly();
                }

                // A step is added on every commit, even when nothing changed, so pressing Enter
                // twice records two steps.
                editorScreen.history.add();
            }
        }
        private void onLostFocus(object sender, RoutedEventArgs e)
        {
            controlsToMonitorData();
        }
        private void onKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && !e.IsRepeat)
            {
                controlsToMonitorData();
            }
        }

        private void OnButtonClicked(bool up)
        {
            controlsToMonitorData();
        }
    }
}
