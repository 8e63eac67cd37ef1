/*
 * Edits a slice group as a rotatable rectangle: the group's offsetX/offsetY, relative to its
 * monitor, give the top-left, the first slice's destW/destH give the size, and the group's rotate
 * gives the angle. onChanged writes the rounded geometry back and, with Ctrl held on a whole-body
 * drag, tries to snap to another slice group and then to the monitor. After a snap the poly is
 * rebuilt from the data, aligned to its monitor and the controller is refreshed. switchMonitor
 * moves the group to another monitor's coordinate space while keeping its place on the canvas.
 */
using BraraRia;
using BraraRia.Configuration;
using BraraRia.Controls.General;
using BraraRia.Dialogues;
using ZenmeLio.Controls.WorkCanvas;
using ZenmeLio.Data;

using SharedResources;

using System.Windows;

namespace ZenmeLio.Controls.Polygons
{
    public class CSliceGroupPoly : BasePoly
    {
        private CSliceGroupData sliceGroupData = null;
        private CWorkCanvas workCanvas = null;

        public CSliceGroupPoly(CWorkCanvas _workCanvas, CSliceGroupData _sliceGroupData) : base(_workCanvas)
        {
            InitializeComponent();
            sliceGroupData = _sliceGroupData;
            workCanvas = _workCanvas;

            // Position comes from the group settings but the size from the first slice, so both
            // must exist before the poly is built.
            setPosition(sliceGroupData.settings.offsetX, sliceGroupData.settings.offsetY, sliceGroupData[0].settings.destW, sliceGroupData[0].settings.destH, sliceGroupData.settings.rotate, false, false);
            setColour(CConfigs.sliceColours[_sliceGroupData[0].sliceSource.settings.colourIndex]);
            setBorderColour(null);

            setLocked(sliceGroupData.settings.cmsLocked);
            setSnap(22.5, true);
        }

        public override void onChanged(GripType gripType)
        {
            if (sliceGroupData != null)
            {
                // Values are rounded to integers before storage, so a drag to 10.4 is stored as
                // 10.
                sliceGroupData.settings.offsetX = (int)Math.Round(getTopLeft().X);
                sliceGroupData.settings.offsetY = (int)Math.Round(getTopLeft().Y);
                sliceGroupData[0].settings.destW = (int)Math.Round(getSize().Width);
                sliceGroupData[0].settings.destH = (int)Math.Round(getSize().Height);
                sliceGroupData.settings.rotate = getAngle();

                if (!Utils.GripIsRotate(gripType))
                {
                    sliceGroupData.center = GeometryUtils.GetCenterOfRotatedRect(new Rect(getTopLeft().X, getTopLeft().Y, getSize().Width, getSize().Height), getAngle());
                }

                if (gripType == GripType.gripNone)
                {
                    if (Utils.controlPressed())
                    {
                        // Because of short-circuit evaluation, snapping to the monitor is tried
                        // only when snapping to another slice group did not succeed.
                        if (workCanvas.editorScreen.playerData.snapSliceGroup(sliceGroupData, workCanvas.getScale()) ||
                            workCanvas.editorScreen.playerData.snapSliceGroupToMonitor(sliceGroupData, workCanvas.getScale()))
                        {
                            setPosition(sliceGroupData.settings.offsetX, sliceGroupData.settings.offsetY, sliceGroupData[0].settings.destW, sliceGroupData[0].settings.destH,
                                        sliceGroupData.settings.rotate, false, false);
                            workCanvas.alignSlicegroupPolyToMonitor(this);
                            workCanvas.updateControllerPoly();
                        }
                    }
                }

                if (!Utils.GripIsRotate(gripType))
                {
                    sliceGroupData.center = GeometryUtils.GetCenterOfRotatedRect(new Rect(getTopLeft().X, getTopLeft().Y, getSize().Width, getSize().Height), getAngle());
                }
            }

            base.onChanged(gripType);
        }

        public CSliceGroupData getSliceGroupData()
        {
            return sliceGroupData;
        }

        /// <summary>
        /// The box is built in monitor space, moved by the monitor origin and then rotated by the
        /// group angle.
        /// </summary>
        public override Bounds getDataBounds()
        {
            Bounds textBounds = new(sliceGroupData.settings.offsetX,
                            sliceGroupData.settings.offsetY,
                            sliceGroupData.settings.offsetX + sliceGroupData[0].settings.destW,
                            sliceGroupData.settings.offsetY + sliceGroupData[0].settings.destH);

            return textBounds.move(workCanvas.getPlayerData().getMonitorOrigin(sliceGroupData.settings.monitor)).rotate(sliceGroupData.settings.rotate);
        }

        /// <summary>
        /// The offset becomes old offset + oldOrigin - newOrigin; for example offsetX 2000 moving
        /// from origin 0 to origin 1920 becomes 80, so the canvas position does not change.
        /// </summary>
        public void switchMonitor(int newMonitor)
        {
            Point oldMonitorPos = workCanvas.getPlayerData().getMonitorOrigin(sliceGroupData.settings.monitor);
            Point newMonitorPos = workCanvas.getPlayerData().getMonitorOrigin(newMonitor);
            sliceGroupData.settings.monitor = newMonitor;

            sliceGroupData.settings.offsetX = (int)(oldMonitorPos.X + sliceGroupData.settings.offsetX - newMonitorPos.X);
            sliceGroupData.settings.offsetY = (int)(oldMonitorPos.Y + sliceGroupData.settings.offsetY - newMonitorPos.Y);

            setPosition(sliceGroupData.settings.offsetX, sliceGroupData.settings.offsetY, sliceGroupData[0].settings.destW, sliceGroupData[0].settings.destH,
                        sliceGroupData.settings.rotate, false, true);

            workCanvas.alignSlicegroupPolyToMonitor(this);
            workCanvas.updateControllerPoly();
        }

        /// <summary>
        /// Saves the lock on the group settings before the base class applies it to the control.
        /// </summary>
        public override void setLocked(bool _locked)
        {
            if (sliceGroupData != null)
            {
                sliceGroupData.settings.cmsLocked = _locked;
            }

            base.setLocked(_locked);
        }
    }
}
