/*
 * Edits one output's name, content size, placement, rotation, volume, decoding and fill options,
 * syncing them both ways with its settings. setOutputData stores the editor screen, data and
 * polygon, fills the controls and disables everything for a locked output. Every user edit (check
 * box, lost focus, Enter, field button, fill selection) calls controlsToOutputData, which copies
 * all controls back, places the polygon, records history and refreshes polygon names. The X and Y
 * fields mean left and top when rotation is 0 but the rounded center otherwise, so converting
 * between the two depends on the rotation before and after the edit.
 */
using BraraRia;
using BraraRia.Configuration;
using ZenmeLio.Data;
using ZenmeLio.Editors;
using TorriTro.Controls;
using Microsoft.WindowsAPICodePack.Shell;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;

namespace ZenmeLio.Controls.Settings
{
    /// <summary>
    /// Interaction logic for OutputSettingsControl.xaml
    /// </summary>
    public partial class OutputSettingsControl : System.Windows.Controls.UserControl
    {
        private EditorScreen editorScreen = null;
        private COutputData outputData = null;
        /// <summary>
        /// Set while the controls are filled from data so any change events those assignments raise
        /// are not treated as user edits by controlsToOutputData.
        /// </summary>
        private bool ignoreChanges = false;
        private Polygons.BasePoly poly = null;

        public OutputSettingsControl()
        {
            ignoreChanges = true;

            InitializeComponent();
            neX.SetRange(CConfigs.PolyMinPos, CConfigs.PolyMaxPos);
            neY.SetRange(CConfigs.PolyMinPos, CConfigs.PolyMaxPos);
            neWidth.SetRange(CConfigs.PolyMinSize, CConfigs.PolyMaxSize);
            neHeight.SetRange(CConfigs.PolyMinSize, CConfigs.PolyMaxSize);
            neRotate.SetRange(0.0, 360.0);
            neVolume.SetRange(0.0, 100.0);
            neContentWidth.SetRange(CConfigs.MinContentSize, CConfigs.MaxContentSize);
            neContentHeight.SetRange(CConfigs.MinContentSize, CConfigs.MaxContentSize);

            ignoreChanges = false;
        }

        public void setOutputData(EditorScreen _editorScreen, COutputData _outputData, Polygons.BasePoly _poly)
        {
            editorScreen = _editorScreen;
            outputData = _outputData;
            poly = _poly;
            outputDataToControls();

            IsEnabled = !outputData.settings.cmsLocked;
        }

        public void outputDataToControls()
        {
            if (outputData != null)
            {
                ignoreChanges = true;
                // Rotation read before any control changes decides whether X and Y show the corner
                // or the center.
                double rotate = outputData.settings.rotate;

                Utils.setTextBoxTextAndResetUndo(tbName, outputData.settings.name);

                neContentWidth.SetValue(outputData.settings.contentW);
                neContentHeight.SetValue(outputData.settings.contentH);
                cbCMSAllowAnySize.IsChecked = outputData.settings.cmsAllowAnyMediaSize;
                cbCMSLinkSizes.IsChecked = outputData.settings.cmsLinkSizes;
                neWidth.SetValue(outputData.settings.w);
                neHeight.SetValue(outputData.settings.h);
                neRotate.SetValue(outputData.settings.rotate);
                neVolume.SetValue(outputData.settings.volume);
                // Only a stored value of exactly 1 shows as checked; controlsToOutputData writes
                // back 1 or 0.
                cbCPUDecode.IsChecked = outputData.settings.cpuDecode==1;

                cbFill.SelectedValue = outputData.settings.fill;

                // With rotation 30 and a center of (500.4, 300.6), the fields show 500 and 301 and
                // are labelled Center X and Center Y.
                neX.SetValue((double)((rotate == 0) ? outputData.settings.x : Math.Round(outputData.center.X)));
                neY.SetValue((double)((rotate == 0) ? outputData.settings.y : Math.Round(outputData.center.Y)));
                lblX.Content = ((rotate == 0) ? "Left" : "Center X");
                lblY.Content = ((rotate == 0) ? "Top" : "Center Y");

                SetEnablements();
                ignoreChanges = false;
            }
        }

        public void controlsToOutputData()
        {
            if (outputData != null && !ignoreChanges)
            {
                // Captured before rotate is overwritten, because it tells whether neX and neY
                // currently hold the corner or the center.
                double oldRot = outputData.settings.rotate;

                outputData.settings.name = tbName.Text;
                outputData.settings.contentW = (int)neContentWidth.GetValue();
                outputData.settings.contentH = (int)neContentHeight.GetValue();
                // Nullable check box states are read with .Value, which throws if a box is ever
                // indeterminate.
                outputData.settings.cmsAllowAnyMediaSize = cbCMSAllowAnySize.IsChecked.Value;
                outputData.settings.cmsLinkSizes = cbCMSLinkSizes.IsChecked.Value;
                outputData.settings.w = (int)neWidth.GetValue();
                outputData.settings.h = (int)neHeight.GetValue();
                // Rotation is rounded to a whole degree, so 45.6 is stored as 46.
                outputData.settings.rotate = (int)Math.Round(neRotate.GetValue());
                outputData.settings.volume = (int)neVolume.GetValue();
                outputData.settings.cpuDecode = cbCPUDecode.IsChecked.Value ? 1 : 0;

                // A null selection becomes an empty string through Convert.ToString.
                outputData.settings.fill = Convert.ToString(cbFill.SelectedValue);

                // Unrotated: if the fields held a center, half the new size is subtracted; a
                // center X of 500 with width 200 gives left 400.
                if (outputData.settings.rotate == 0)
                {
                    outputData.settings.x = (int)Math.Round((oldRot == 0) ? neX.GetValue() : neX.GetValue() - outputData.settings.w / 2);
                    outputData.settings.y = (int)Math.Round((oldRot == 0) ? neY.GetValue() : neY.GetValue() - outputData.settings.h / 2);
                }
                else
                {
                    // Rotated: the center comes from the fields if they already held one,
                    // otherwise from the previous left/top plus half the new width and height,
                    // which is then turned into the top-left of the rotated rectangle.
                    Point center = new Point((oldRot != 0) ? neX.GetValue() : outputData.settings.x + outputData.settings.w / 2,
                                             (oldRot != 0) ? neY.GetValue() : outputData.settings.y + outputData.settings.h / 2);
                    Point pos = GeometryUtils.getTopLeftOfRotatedRect(center, outputData.settings.w, outputData.settings.h, outputData.settings.rotate);
                    outputData.settings.x = (int)Math.Round(pos.X);
                    outputData.settings.y = (int)Math.Round(pos.Y);
                }

                if (poly != null)
                {
                    poly.setPosition(outputData.settings.x, outputData.settings.y, outputData.settings.w, outputData.settings.h,
                                          outputData.settings.rotate, false, true, GripType.gripNone);

                    editorScreen.outputsWorkCanvas.updateControllerPoly();
                }
 
                editorScreen.history.add();
                // Refresh after every commit because the name may have been edited.
                editorScreen.polyListSelector.updateNames();

                // Rerun because the check boxes that drive enablement may have just changed.
                SetEnablements();
            }
        }

        private void onChecked(object sender, RoutedEventArgs e)
        {
            controlsToOutputData();
        }

        private void onLostFocus(object sender, RoutedEventArgs e)
        {
            controlsToOutputData();
        }

        private void onKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && !e.IsRepeat)
            {
                controlsToOutputData();
            }
        }

        private void OnButtonClicked(bool up)
        {
            controlsToOutputData();
        }

        private void cbFill_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            controlsToOutputData();
        }

        private void SetEnablements()
        {
            // Linked sizes disable manual content size entry; the fill picker is only usable, and
            // fully opaque, when any media size is allowed, and is dimmed to half opacity
            // otherwise.
            neContentWidth.IsEnabled = outputData.settings.cmsLinkSizes == false;
            neContentHeight.IsEnabled = outputData.settings.cmsLinkSizes == false;
            lblFill.IsEnabled = cbCMSAllowAnySize.IsChecked.Value;
            cbFill.IsEnabled = cbCMSAllowAnySize.IsChecked.Value;
            cbFill.Opacity = (cbCMSAllowAnySize.IsChecked.Value) ? 1.0 : 0.5;
        }
    }
}
