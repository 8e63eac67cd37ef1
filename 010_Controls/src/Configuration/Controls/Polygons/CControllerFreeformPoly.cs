/*
 * Keeps a controller overlay in step with the freeform four-vertex poly it is attached to, in both
 * directions. Dragging the controller runs onChanged, which pushes its four vertices into the
 * controlled poly before the base handling runs. updateFromControlledPoly pulls lock state, offset
 * and vertices back from the controlled poly after that poly has changed by other means.
 * setControlledPoly attaches or detaches the controlled poly, and it must be called before either
 * direction does anything, since both return early while no poly is attached.
 */
using System.Windows;
using System.Windows.Media;
using BraraRia;
using BraraRia.Configuration;
using BraraRia.Dialogues;

using ZenmeLio.Controls.WorkCanvas;

namespace ZenmeLio.Controls.Polygons
{
    public class CControllerFreeformPoly : BaseFreeformPoly
    {
        /// <summary>
        /// The poly currently being driven, or null when nothing is attached; every sync path
        /// checks it before doing anything.
        /// </summary>
        BaseFreeformPoly controlledPoly = null;
        CWorkCanvas workCanvas = null;

        public CControllerFreeformPoly(CWorkCanvas _workCanvas) :
            base(_workCanvas)
        {
            InitializeComponent();
            workCanvas = _workCanvas;
            setColour(CConfigs.colourController);
            setBorderColour(CConfigs.colourBorderController);
        }

        /// <summary>
        /// Forwards the controller's own vertices, in order 0 to 3, to the controlled poly along
        /// with the grip being dragged, then lets the base class handle the change.
        /// </summary>
        public override void onChanged(GripType gripType)
        {
            if (controlledPoly != null)
            {
                PointCollection myVertices = GetVertices();
                controlledPoly.setPosition(myVertices[0], myVertices[1], myVertices[2], myVertices[3], true, gripType);
            }

            base.onChanged(gripType);
        }

        /// <summary>
        /// Copies state from the controlled poly into the controller; used after the controlled
        /// poly has been moved by something other than this controller.
        /// </summary>
        public void updateFromControlledPoly()
        {
            if (controlledPoly != null)
            {
                setLocked(controlledPoly.getLocked());
                setOffset(controlledPoly.getOffset());

                PointCollection vertices = controlledPoly.GetVertices();
                setPosition(vertices[0], vertices[1], vertices[2], vertices[3], false, GripType.gripNone);
            }
        }

        public BaseFreeformPoly getControlledPoly()
        {
            return controlledPoly;
        }

        /// <summary>
        /// Passing null hides the controller and deselects it; passing a poly shows and selects it
        /// and copies that poly's fill, context menu, lock, offset, snap settings and vertices.
        /// </summary>
        public void setControlledPoly(BaseFreeformPoly _controlledPoly)
        {
            controlledPoly = _controlledPoly;
            setSelected(controlledPoly != null);
            Visibility = controlledPoly == null ? Visibility.Hidden : Visibility.Visible;

            if (controlledPoly != null)
            {
                // The fill and context menu come from the controlled poly, so the controller looks
                // like it and offers its menu.
                polygon.Fill = controlledPoly.polygon.Fill;
                ContextMenu = controlledPoly.ContextMenu;
                setLocked(controlledPoly.getLocked());
                setOffset(controlledPoly.getOffset());
                setSnap(controlledPoly.snapDegrees, controlledPoly.snapWhenCtrl);

                PointCollection vertices = controlledPoly.GetVertices();
                setPosition(vertices[0], vertices[1], vertices[2], vertices[3], true, GripType.gripNone);
            }
        }
    }
}
