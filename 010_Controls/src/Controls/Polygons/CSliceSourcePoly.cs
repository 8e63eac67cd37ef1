/*
 * A draggable canvas polygon tied to one CSliceSourceData. The constructor places, colours and
 * locks it from the data's settings. onChanged writes the rounded geometry back into those
 * settings and can snap it while Control is held. setLocked keeps settings.cmsLocked in step with
 * the poly's lock.
 */
namespace ZenmeLio.Controls.Polygons
{
    using System;
    using System.Runtime.InteropServices.ComTypes;
    using BraraRia;
    using BraraRia.Configuration;
    using ZenmeLio.Controls.WorkCanvas;
    using ZenmeLio.Data;

    public class CSliceSourcePoly : BasePoly
    {
        private CSliceSourceData sliceSourceData;
        CWorkCanvas workCanvas;
        public CSliceSourcePoly(CWorkCanvas _workCanvas, CSliceSourceData _sliceSourceData) : base(_workCanvas)
        {
            InitializeComponent();
            sliceSourceData = _sliceSourceData;
            workCanvas = _workCanvas;
            this.setPosition(sliceSourceData.settings.sourceX, sliceSourceData.settings.sourceY, sliceSourceData.settings.sourceW, sliceSourceData.settings.sourceH, 0, false, false, GripType.gripNone);
            // colourIndex from the settings must be a valid index into CConfigs.sliceColours.
            this.setColour(CConfigs.sliceColours[_sliceSourceData.settings.colourIndex]);
            this.setBorderColour(null);
            this.enableRotate(false, CConfigs.stickRotate);
            setFadeWhenNotSelected(true);
            this.setLocked(sliceSourceData.settings.cmsLocked);
        }

        override public void onChanged(GripType gripType)
        {
            // Coordinates are rounded to whole integers, e.g. an X of 10.6 is stored as 11.
            if (sliceSourceData != null)
            {
                sliceSourceData.settings.sourceX = (int)Math.Round(this.getTopLeft().X);
                sliceSourceData.settings.sourceY = (int)Math.Round(this.getTopLeft().Y);
                sliceSourceData.settings.sourceW = (int)Math.Round(this.getSize().Width);
                sliceSourceData.settings.sourceH = (int)Math.Round(this.getSize().Height);

                // Snapping only applies for gripNone changes made while Control is held. The ||
                // means output snapping is tried only if snapSliceSource returns false.
                if (gripType == GripType.gripNone && Utils.controlPressed())
                {
                    if (workCanvas.editorScreen.playerData.snapSliceSource(sliceSourceData, workCanvas.getScale()) ||
                    workCanvas.editorScreen.playerData.snapSliceSourceToOutput(sliceSourceData, workCanvas.getScale()))
                    {
                        // Re-reads the settings, which the snap may have changed, so the poly
                        // shows the snapped geometry.
                        this.setPosition(sliceSourceData.settings.sourceX, sliceSourceData.settings.sourceY, sliceSourceData.settings.sourceW, sliceSourceData.settings.sourceH, 0, false, false, GripType.gripNone);
                        workCanvas.updateControllerPoly();
                    }
                }
            }

            // Runs last, after the settings already hold the new geometry.
            base.onChanged(gripType);
        }

        public CSliceSourceData getSliceSourceData()
        {
            return sliceSourceData;
        }

        public override Bounds getDataBounds()
        {
            // Built from the stored integer settings rather than the on-screen geometry, passing
            // x, y, x+w, y+h; e.g. 100, 50, 200 by 100 gives 100, 50, 300, 150.
            return new Bounds(sliceSourceData.settings.sourceX, sliceSourceData.settings.sourceY, sliceSourceData.settings.sourceX + sliceSourceData.settings.sourceW, sliceSourceData.settings.sourceY + sliceSourceData.settings.sourceH);
        }

        /// <summary>
        /// The null check covers calls made while sliceSourceData is not yet assigned.
        /// </summary>
        public override void setLocked(bool _locked)
        {
            if (sliceSourceData != null)
            {
                sliceSourceData.settings.cmsLocked = _locked;
            }

            base.setLocked(_locked);
        }
    }
}
