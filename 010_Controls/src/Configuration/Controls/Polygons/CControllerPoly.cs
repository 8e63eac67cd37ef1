/*
 * Rectangular counterpart of the freeform controller: an overlay that mirrors a BasePoly described
 * by top-left, size and angle. onChanged pushes the controller's geometry into the controlled
 * poly, and updateFromControlledPoly pulls it back. setControlledPoly attaches a poly, copies its
 * behaviour settings and shows the controller, or hides it when given null.
 */
using System.Windows;
using BraraRia;
using ZenmeLio.Controls.WorkCanvas;
using BraraRia.Configuration;

namespace ZenmeLio.Controls.Polygons
{
    public class CControllerPoly : BasePoly
    {
        /// <summary>
        /// Null while nothing is attached; each method that syncs geometry returns without effect
        /// in that case.
        /// </summary>
        private BasePoly controlledPoly = null;

        public CControllerPoly(CWorkCanvas _workCanvas) :
            base(_workCanvas)
        {
            InitializeComponent();
            setColour(CConfigs.colourController);
            setBorderColour(CConfigs.colourBorderController);

            // A margin of -1 on every side grows the background one unit past the control's edges.
            rectBackground.Margin = new Thickness(-1, -1, -1, -1);
        }

        /// <summary>
        /// Sends the controller's top-left, size and angle to the controlled poly together with the
        /// active grip, then runs the base handling.
        /// </summary>
        public override void onChanged(GripType gripType)
        {
            if (controlledPoly != null)
            {
                controlledPoly.setPosition(getTopLeft().X, getTopLeft().Y, getSize().Width, getSize().Height, getAngle(), false, true, gripType);
            }

            base.onChanged(gripType);
        }

        /// <summary>
        /// Reads lock, offset and geometry back from the controlled poly without a grip argument,
        /// so the controller follows changes made elsewhere.
        /// </summary>
        public void updateFromControlledPoly()
        {
            if (controlledPoly != null)
            {
                setLocked(controlledPoly.getLocked());
                setOffset(controlledPoly.getOffset());

                setPosition(controlledPoly.getTopLeft().X, controlledPoly.getTopLeft().Y, controlledPoly.getSize().Width, controlledPoly.getSize().Height, controlledPoly.getAngle(), false, false);
            }
        }

        public BasePoly getControlledPoly()
        {
            return controlledPoly;
        }

        /// <summary>
        /// Copies more than the freeform variant does: rotation enablement, snap step and the
        /// negative-size rule, so the controller obeys the same limits as the poly it drives.
        /// </summary>
        public void setControlledPoly(BasePoly _controlledPoly)
        {
            controlledPoly = _controlledPoly;
            setSelected(controlledPoly != null);
            Visibility = controlledPoly == null ? Visibility.Hidden : Visibility.Visible;

            if (controlledPoly != null)
            {
                ContextMenu = controlledPoly.ContextMenu;
                setLocked(controlledPoly.getLocked());
                setOffset(controlledPoly.getOffset());
                // Rotation is switched on or off to match the controlled poly, while the stick
                // setting always comes from the global configuration.
                enableRotate(controlledPoly.getEnableRotate(), CConfigs.stickRotate);
                setSnap(controlledPoly.snapDegrees, controlledPoly.snapWhenCtrl);
                setNegativeNotAllowed(controlledPoly.getNegativeNotAllowed());
                setPosition(controlledPoly.getTopLeft().X, controlledPoly.getTopLeft().Y, controlledPoly.getSize().Width, controlledPoly.getSize().Height, controlledPoly.getAngle(), false, true);
            }
        }
    }
}
