/*
 * Shows one monitor as an editable rectangle and writes every move or resize back into that
 * monitor's settings. onChanged stores the rounded geometry, optionally snaps the monitor when
 * Ctrl is held during a whole-body move, and then asks the canvas to realign the slice-group polys
 * that belong to this monitor. oldMonitorPoint remembers the monitor's previous top-left so the
 * canvas can work out how far the monitor moved. Rotation is disabled and negative sizes are
 * refused.
 */
using BraraRia;
using BraraRia.Configuration;
using BraraRia.Controls.General;
using ZenmeLio.Controls.WorkCanvas;
using ZenmeLio.Data;
using SharedResources;

using System.Windows;

namespace ZenmeLio.Controls.Polygons
{
    public class CMonitorPoly : BasePoly
    {
        private CMonitorData monitorData = null;
        private CWorkCanvas workCanvas = null;

        /// <summary>
        /// Top-left of the monitor as of the last change; onChanged hands the previous value to the
        /// canvas and then replaces it.
        /// </summary>
        public Point oldMonitorPoint = new(0, 0);

        public CMonitorPoly(CWorkCanvas _workCanvas, CMonitorData _monitorData) :
            base(_workCanvas)
        {
            InitializeComponent();
            monitorData = _monitorData;
            workCanvas = _workCanvas;
            oldMonitorPoint = new Point(monitorData.settings.x, monitorData.settings.y);

            setPosition(monitorData.settings.x, monitorData.settings.y, monitorData.settings.w, monitorData.settings.h, 0, false, false);
            setColour(CThemes.getColourMonitor(false));
            setBorderColour(CThemes.getColourMonitor(true));
            enableRotate(false, CConfigs.stickRotate);
            setNegativeNotAllowed(true);

            // Settings numbers start at 0 but the label shows them from 1, so monitor 0 is
            // labelled 1.
            lblText.Content = _monitorData.settings.number + 1;
            setLocked(monitorData.settings.cmsLocked);
        }

        public override void onChanged(GripType gripType)
        {
            // The old point is copied before anything changes, because oldMonitorPoint is
            // overwritten below before the slice groups are realigned.
            Point oldPoint = new(oldMonitorPoint.X, oldMonitorPoint.Y);
            if (monitorData != null)
            {
                // Math.Round rounds halves to even, so 10.5 becomes 10 and 11.5 becomes 12 before
                // the values are stored as integers.
                monitorData.settings.x = (int)Math.Round(getTopLeft().X);
                monitorData.settings.y = (int)Math.Round(getTopLeft().Y);
                monitorData.settings.w = (int)Math.Round(getSize().Width);
                monitorData.settings.h = (int)Math.Round(getSize().Height);
            }

            // Snapping is tried only for a whole-body drag with Ctrl held. If the snap changes the
            // settings, the rect is rebuilt from them and the controller overlay is refreshed.
            if (gripType == GripType.gripNone)
            {
                if (Utils.controlPressed())
                {
                    if (workCanvas.editorScreen.playerData.snapMonitor(monitorData, workCanvas.getScale()))
                    {
                        setPosition(monitorData.settings.x, monitorData.settings.y, monitorData.settings.w, monitorData.settings.h, 0, false, false);
                        workCanvas.updateControllerPoly();
                    }
                }
            }

            oldMonitorPoint = new Point(monitorData.settings.x, monitorData.settings.y);
            // Slice groups of this monitor are realigned using the previous top-left, so they
            // follow the monitor's movement.
            workCanvas.alignSlicegroupPolysToMonitor(monitorData.settings.number, oldPoint);
            base.onChanged(gripType);
        }

        public CMonitorData getMonitorData()
        {
            return monitorData;
        }

        /// <summary>
        /// Bounds run from x,y to x+w,y+h; for example x=100 and w=1920 give a right edge of 2020.
        /// </summary>
        public override Bounds getDataBounds()
        {
            Bounds textBounds = new(monitorData.settings.x,
                            monitorData.settings.y,
                            monitorData.settings.x + monitorData.settings.w,
                            monitorData.settings.y + monitorData.settings.h);

            return textBounds;
        }

        /// <summary>
        /// The lock state is stored in the monitor settings as well as applied to the control, so
        /// it survives with the data.
        /// </summary>
        public override void setLocked(bool _locked)
        {
            if (monitorData != null)
            {
                monitorData.settings.cmsLocked = _locked;
            }

            base.setLocked(_locked);
        }
    }
}
