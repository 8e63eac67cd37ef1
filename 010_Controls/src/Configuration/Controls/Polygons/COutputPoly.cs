/*
 * Edits one output rectangle, which can be rotated, and keeps its settings in step with what is
 * shown. onChanged writes rounded position and size plus the angle into the settings and copies
 * the size into the content size when the two are linked. With Ctrl held on a whole-body move it
 * tries to snap, rebuilds the rect and refreshes the controller. Except while a rotate grip is
 * dragged, it also recomputes the stored center of the rotated rect. Angle snapping uses 22.5
 * degree steps.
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
    public class COutputPoly : BasePoly
    {
        private COutputData outputData = null;
        private CWorkCanvas workCanvas = null;

        public COutputPoly(CWorkCanvas _workCanvas, COutputData _outputData) : base(_workCanvas)
        {
            InitializeComponent();
            outputData = _outputData;
            workCanvas = _workCanvas;

            setPosition(outputData.settings.x, outputData.settings.y, outputData.settings.w, outputData.settings.h, outputData.settings.rotate, false, false);
            setColour(CThemes.getColourOutput(false));
            setBorderColour(CThemes.getColourOutput(true));
            setNegativeNotAllowed(true);
            // 22.5 degrees gives 16 snap positions per full turn; the second argument matches the
            // poly's snapWhenCtrl setting.
            setSnap(22.5, true);
            setLocked(outputData.settings.cmsLocked);
        }


        public override void onChanged(GripType gripType)
        {
            if (outputData != null)
            {
                outputData.settings.x = (int)Math.Round(getTopLeft().X);
                outputData.settings.y = (int)Math.Round(getTopLeft().Y);
                outputData.settings.w = (int)Math.Round(getSize().Width);
                outputData.settings.h = (int)Math.Round(getSize().Height);
                outputData.settings.rotate = getAngle();

                // With linked sizes the content area tracks the output size, so resizing to
                // 800x600 also sets contentW=800 and contentH=600.
                if (outputData.settings.cmsLinkSizes)
                {
                    outputData.settings.contentW = outputData.settings.w;
                    outputData.settings.contentH = outputData.settings.h;
                }

                // A snap can move the output only on a whole-body drag with Ctrl held. When it
                // does, the rect is rebuilt from the snapped settings so the control and the data
                // agree.
                if (gripType == GripType.gripNone)
                {
                    if (Utils.controlPressed())
                    {
                        if (workCanvas.editorScreen.playerData.snapOutput(outputData, workCanvas.getScale()))
                        {
                            setPosition(outputData.settings.x, outputData.settings.y, outputData.settings.w, outputData.settings.h, outputData.settings.rotate, false, false);
                            workCanvas.updateControllerPoly();
                        }
                    }
                }

                // The center is not updated while a rotate grip is dragged, so it keeps the value
                // from before the rotation.
                if (!Utils.GripIsRotate(gripType))
                {
                    outputData.center = GeometryUtils.GetCenterOfRotatedRect(new Rect(getTopLeft().X, getTopLeft().Y, getSize().Width, getSize().Height), getAngle());
                }
            }

            base.onChanged(gripType);
        }

        public COutputData getOutputData()
        {
            return outputData;
        }

        /// <summary>
        /// The unrotated x,y to x+w,y+h box is rotated by the stored angle, so the bounds cover the
        /// output as it is drawn.
        /// </summary>
        public override Bounds getDataBounds()
        {
            Bounds textBounds = new(outputData.settings.x,
                            outputData.settings.y,
                            outputData.settings.x + outputData.settings.w,
                            outputData.settings.y + outputData.settings.h);

            return textBounds.rotate(outputData.settings.rotate);
        }

        /// <summary>
        /// The lock state is written into the output settings before the base class applies it to
        /// the control.
        /// </summary>
        public override void setLocked(bool _locked)
        {
            if (outputData != null)
            {
                outputData.settings.cmsLocked = _locked;
            }

            base.setLocked(_locked);
        }
    }
}
