/*
 * Shows an editable four-cornered polygon on a work canvas, with a vertex grip, a rotate grip for
 * each corner and a rotation stick at the centre. Mouse handlers drag one corner, rotate all four
 * around their centroid, or move the whole shape. Each gesture starts from a snapshot of the
 * corners taken on mouse-down, so moves never build up error from step to step. Grip transforms
 * hold screen positions, and GetVertices and setPosition convert through offset and scale. When a
 * CControllerFreeformPoly is attached, this control stops editing itself and passes clicks to it.
 * Change, move and resize/rotate callbacks report results to the owner.
 */
using BraraRia;
using BraraRia.Configuration;
using ZenmeLio.Controls.WorkCanvas;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Utils = BraraRia.Utils;

namespace ZenmeLio.Controls.Polygons {
    /// <summary>
    /// Interaction logic for BaseFreeformPoly.xaml
    /// </summary>
    public partial class BaseFreeformPoly : UserControl {
        /// <summary>
        /// Called on every edit step (grip drag, rotate or move), and also on mouse-down, through
        /// the overridable onChanged.
        /// </summary>
        public Action<BaseFreeformPoly>? changedCallback { get; set; }
        /// <summary>
        /// Called on mouse release after a body move, with the release point, only when that point
        /// differs from where the move started.
        /// </summary>
        public Action<BaseFreeformPoly, Point>? movedCallback { get; set; }
        /// <summary>
        /// Called once when a grip drag or rotation ends on mouse-up, not on each move step.
        /// </summary>
        public Action<BaseFreeformPoly>? resizeRotateCallback { get; set; }

        private CWorkCanvas? workCanvas;
        private bool moving;
        private Point movingStart;
        /// <summary>
        /// Corner positions in screen space, copied at mouse-down, so each move or rotate step is
        /// worked out from these rather than from the last step.
        /// </summary>
        private Point V0Start;
        private Point V1Start;
        private Point V2Start;
        private Point V3Start;

        /// <summary>
        /// Offset and scale map data coordinates to screen: screen = offset + data * scale. A scale
        /// of zero makes GetVertices divide by zero.
        /// </summary>
        private Point offset;
        private double scale = 1.0d;

        private SolidColorBrush? borderColour;
        private bool locked;
        /// <summary>
        /// While set, this control does no editing of its own; grip and body mouse events are
        /// marked handled and ignored, except clicks, which go to a CControllerFreeformPoly.
        /// </summary>
        private UserControl? controllerPoly = null;

        private bool selected = false;
        private bool fadeWhenNotSelected = false;

        private bool rotateEnabled = true;
        private bool stickRotate = true;

        /// <summary>
        /// Centroid and mouse angle taken at grip mouse-down; rotation is the current angle minus
        /// this one, turned about this fixed centre.
        /// </summary>
        private Point mouseDownCenter;
        private double mouseDownAngle;

        public Canvas? parent;

        public GripType gripType = GripType.gripNone;

        /// <summary>
        /// Step used to snap rotation angles; see getSnapDegrees for when it applies.
        /// </summary>
        public double snapDegrees = 0.0f;
        public bool snapWhenCtrl = false;

        /// <summary>
        /// Holds exactly four points, filled with zeros in the constructor, so updatePolygonControl
        /// can assign indexes 0 to 3.
        /// </summary>
        readonly PointCollection polygonControlPoints = new PointCollection(4);

        public BaseFreeformPoly(CWorkCanvas _workCanvas) {
            InitializeComponent();

            workCanvas = _workCanvas;
            parent = workCanvas.canvas;
            // The control puts itself on the work canvas; the caller does not need to add it.
            parent.Children.Add(this);



            gripV0.Cursor = CConfigs.CrossCursor;
            gripV1.Cursor = CConfigs.CrossCursor;
            gripV2.Cursor = CConfigs.CrossCursor;
            gripV3.Cursor = CConfigs.CrossCursor;

            gripRV0.Cursor = CConfigs.RotateCursor;
            gripRV1.Cursor = CConfigs.RotateCursor;
            gripRV2.Cursor = CConfigs.RotateCursor;
            gripRV3.Cursor = CConfigs.RotateCursor;
            gripRS.Cursor = CConfigs.RotateCursor;

            // Four placeholder points; the real corners come from a later setPosition or drag.
            polygonControlPoints.Add(new Point(0, 0));
            polygonControlPoints.Add(new Point(0, 0));
            polygonControlPoints.Add(new Point(0, 0));
            polygonControlPoints.Add(new Point(0, 0));

            polygon.Points = polygonControlPoints;

            // Must come before setSelected(false), which then hides the grips and stick for the
            // unselected state.
            this.enableRotate(true, CConfigs.stickRotate);

            this.setSelected(false);
        }

        // ---------- Polygon Control ----------
        private void Grip_MouseDown(object sender, MouseButtonEventArgs e) {
            // A locked polygon ignores grips without marking the event handled, so the click can
            // reach other handlers.
            if (locked == true) {
                return;
            }

            if (controllerPoly != null) {
                e.Handled = true;
                return;
            }

            SetGripType(sender);

            V0Start.X = gripV0Transform.X;
            V0Start.Y = gripV0Transform.Y;
            V1Start.X = gripV1Transform.X;
            V1Start.Y = gripV1Transform.Y;
            V2Start.X = gripV2Transform.X;
            V2Start.Y = gripV2Transform.Y;
            V3Start.X = gripV3Transform.X;
            V3Start.Y = gripV3Transform.Y;

            // Centre and starting angle are taken from the snapshot just above, so the snapshot
            // must come first.
            this.mouseDownCenter = GeometryUtils.GetPolyCenterCentroid(V0Start, V1Start, V2Start, V3Start);
            this.mouseDownAngle = GeometryUtils.GetAngle(new Point(mouseDownCenter.X, mouseDownCenter.Y), e.GetPosition(parent));

            (sender as FrameworkElement)?.CaptureMouse();

            onChanged(gripType);

            e.Handled = true;
        }
        private void Grip_MouseMove(object sender, MouseEventArgs e) {
            if (controllerPoly != null) {
                e.Handled = true;
                return;
            }

            Point p = e.GetPosition(this.canvas);

            // Rotation turns all four start corners about the mouse-down centroid by the change in
            // angle, truncated to a whole number of degrees and snapped. With a 15 degree snap, a
            // 37 degree turn would, if NormalizeAngle rounds to the step, become 30 or 45.
            if (gripType == GripType.gripRV0 || gripType == GripType.gripRV1 || gripType == GripType.gripRV2 || gripType == GripType.gripRV3 || gripType == GripType.gripRS) {
                double angle = GeometryUtils.GetAngle(mouseDownCenter, p);
                int angleInt = (int)(angle - this.mouseDownAngle);

                int adjustedAngle = GeometryUtils.NormalizeAngle(angleInt, getSnapDegrees());

                Point newPoint;
                // Each corner's vertex grip and rotate grip are kept at the same point; every
                // branch below moves both together.
                newPoint = GeometryUtils.RotatePoint(V0Start, this.mouseDownCenter, adjustedAngle);
                gripV0Transform.X = newPoint.X; gripV0Transform.Y = newPoint.Y;
                gripRV0Transform.X = newPoint.X; gripRV0Transform.Y = newPoint.Y;

                newPoint = GeometryUtils.RotatePoint(V1Start, this.mouseDownCenter, adjustedAngle);
                gripV1Transform.X = newPoint.X; gripV1Transform.Y = newPoint.Y;
                gripRV1Transform.X = newPoint.X; gripRV1Transform.Y = newPoint.Y;

                newPoint = GeometryUtils.RotatePoint(V2Start, this.mouseDownCenter, adjustedAngle);
                gripV2Transform.X = newPoint.X; gripV2Transform.Y = newPoint.Y;
                gripRV2Transform.X = newPoint.X; gripRV2Transform.Y = newPoint.Y;

                newPoint = GeometryUtils.RotatePoint(V3Start, this.mouseDownCenter, adjustedAngle);
                gripV3Transform.X = newPoint.X; gripV3Transform.Y = newPoint.Y;
                gripRV3Transform.X = newPoint.X; gripRV3Transform.Y = newPoint.Y;
            } else if (gripType == GripType.gripV0) {
                // A corner grip drag moves only that one corner, straight to the pointer; the
                // other three stay put.
                gripV0Transform.X = p.X;
                gripV0Transform.Y = p.Y;
                gripRV0Transform.X = p.X;
                gripRV0Transform.Y = p.Y;
            } else if (gripType == GripType.gripV1) {
                gripV1Transform.X = p.X;
                gripV1Transform.Y = p.Y;
                gripRV1Transform.X = p.X;
                gripRV1Transform.Y = p.Y;
            } else if (gripType == GripType.gripV2) {
                gripV2Transform.X = p.X;
                gripV2Transform.Y = p.Y;
                gripRV2Transform.X = p.X;
                gripRV2Transform.Y = p.Y;
            } else if (gripType == GripType.gripV3) {
                gripV3Transform.X = p.X;
                gripV3Transform.Y = p.Y;
                gripRV3Transform.X = p.X;
                gripRV3Transform.Y = p.Y;
            }

            // Runs even when no grip type matched, so the polygon and stick always follow the grip
            // transforms.
            updatePolygonControl();

            onChanged(this.gripType);

            e.Handled = true;
        }
        private void Grip_MouseUp(object sender, MouseButtonEventArgs e) {
            if (controllerPoly != null) {
                e.Handled = true;
                return;
            }

            // Clearing the grip type ends the drag; later move events change nothing until the
            // next grip mouse-down.
            this.gripType = GripType.gripNone;

            (sender as FrameworkElement)?.ReleaseMouseCapture();

            resizeRotateCallback?.Invoke(this);

            e.Handled = true;
        }

        // ---------- Poly Movement ----------
        private void OnMouseDown(object sender, MouseButtonEventArgs e) {
            // A controlled polygon first deselects the other controlled polygons, then hands the
            // click to the controller.
            if (controllerPoly is CControllerFreeformPoly) {
                workCanvas!.deselectControllerPolys(controllerPoly);
            }

            this.setSelected(true);

            if (controllerPoly is CControllerFreeformPoly) {
                (controllerPoly as CControllerFreeformPoly)!.OnMouseDown(sender, e);
                e.Handled = true;
            } else {
                // Either resizing/rotating or actually clicked on POI
                if (e.OriginalSource is Rectangle && e.OriginalSource != stickPoint && e.OriginalSource != stickLine) {
                    e.Handled = true;
                    return;
                }

                this.gripType = GripType.gripNone;

                moving = true;
                // Move start and corner snapshot are taken in canvas coordinates, matching the
                // positions read in OnMouseMove.
                movingStart = e.GetPosition(this.canvas);

                V0Start.X = gripV0Transform.X;
                V0Start.Y = gripV0Transform.Y;
                V1Start.X = gripV1Transform.X;
                V1Start.Y = gripV1Transform.Y;
                V2Start.X = gripV2Transform.X;
                V2Start.Y = gripV2Transform.Y;
                V3Start.X = gripV3Transform.X;
                V3Start.Y = gripV3Transform.Y;

                onChanged(GripType.gripNone);

                canvas.CaptureMouse();
                e.Handled = true;
            }
        }
        private void OnMouseMove(object sender, MouseEventArgs e) {
            if (locked == true) {
                return;
            }

            if (controllerPoly != null) {
                e.Handled = true;
                return;
            }

            if (!moving) {
                return;
            }

            Point p = e.GetPosition(this.canvas);

            // The pointer's shift since mouse-down is added to each start corner. For example,
            // start (10,10) and pointer at (25,5) gives (15,-5), so a corner at (100,100) goes to
            // (115,95).
            Vector vd = p - movingStart;

            gripV0Transform.X = V0Start.X + vd.X;
            gripV0Transform.Y = V0Start.Y + vd.Y;
            gripRV0Transform.X = V0Start.X + vd.X;
            gripRV0Transform.Y = V0Start.Y + vd.Y;

            gripV1Transform.X = V1Start.X + vd.X;
            gripV1Transform.Y = V1Start.Y + vd.Y;
            gripRV1Transform.X = V1Start.X + vd.X;
            gripRV1Transform.Y = V1Start.Y + vd.Y;

            gripV2Transform.X = V2Start.X + vd.X;
            gripV2Transform.Y = V2Start.Y + vd.Y;
            gripRV2Transform.X = V2Start.X + vd.X;
            gripRV2Transform.Y = V2Start.Y + vd.Y;

            gripV3Transform.X = V3Start.X + vd.X;
            gripV3Transform.Y = V3Start.Y + vd.Y;
            gripRV3Transform.X = V3Start.X + vd.X;
            gripRV3Transform.Y = V3Start.Y + vd.Y;

            updatePolygonControl();

            this.onChanged(gripType);

            e.Handled = true;
        }
        private void OnMouseUp(object sender, MouseButtonEventArgs e) {
            if (controllerPoly != null) {
                e.Handled = true;
                return;
            }

            moving = false;
            canvas.ReleaseMouseCapture();

            var mouseUpPoint = e.GetPosition(this.parent);
            // A click with no movement fires no move callback.
            if (mouseUpPoint.X != movingStart.X || mouseUpPoint.Y != movingStart.Y) {
                movedCallback?.Invoke(this, mouseUpPoint);
            }
        }

        /// <summary>
        /// Base version only calls changedCallback; subclasses can override it to act on which grip
        /// caused the change.
        /// </summary>
        public virtual void onChanged(GripType gripType) {
            changedCallback?.Invoke(this);
        }

        // ---------- Methods ----------
        public void setOffset(Point _offset) {
            // Vertices are read with the old offset before it changes, then written back with the
            // new one, so data coordinates stay the same and only the screen position shifts.
            PointCollection vertices = this.GetVertices();

            this.offset = _offset;

            setPosition(vertices[0], vertices[1], vertices[2], vertices[3], false);
        }
        public Point getOffset() {
            return offset;
        }

        public void setScale(double _scale) {
            // Same order as setOffset. With offset (10,10), scale 2, a grip at (30,50) is data
            // (10,20); after setScale(3) that grip goes to (40,70).
            PointCollection vertices = GetVertices();

            scale = _scale;

            setPosition(vertices[0], vertices[1], vertices[2], vertices[3], false);
        }

        public PointCollection GetVertices() {
            // Converts screen positions back to data coordinates, the inverse of setPosition.
            Point p1 = new Point((gripV0Transform.X - offset.X) / scale, (gripV0Transform.Y - offset.Y) / scale);
            Point p2 = new Point((gripV1Transform.X - offset.X) / scale, (gripV1Transform.Y - offset.Y) / scale);
            Point p3 = new Point((gripV2Transform.X - offset.X) / scale, (gripV2Transform.Y - offset.Y) / scale);
            Point p4 = new Point((gripV3Transform.X - offset.X) / scale, (gripV3Transform.Y - offset.Y) / scale);

            return new PointCollection() { p1, p2, p3, p4 };
        }

        /// <summary>
        /// Takes data coordinates and places each corner at offset plus the point times scale; the
        /// vertex and rotate grips of each corner get the same value.
        /// </summary>
        public void setPosition(Point _V0, Point _V1, Point _V2, Point _V3, bool doOnChange = true, GripType gripType = GripType.gripNone) {
            gripV0Transform.X = offset.X + _V0.X * scale;
            gripV0Transform.Y = offset.Y + _V0.Y * scale;
            gripRV0Transform.X = offset.X + _V0.X * scale;
            gripRV0Transform.Y = offset.Y + _V0.Y * scale;

            gripV1Transform.X = offset.X + _V1.X * scale;
            gripV1Transform.Y = offset.Y + _V1.Y * scale;
            gripRV1Transform.X = offset.X + _V1.X * scale;
            gripRV1Transform.Y = offset.Y + _V1.Y * scale;

            gripV2Transform.X = offset.X + _V2.X * scale;
            gripV2Transform.Y = offset.Y + _V2.Y * scale;
            gripRV2Transform.X = offset.X + _V2.X * scale;
            gripRV2Transform.Y = offset.Y + _V2.Y * scale;

            gripV3Transform.X = offset.X + _V3.X * scale;
            gripV3Transform.Y = offset.Y + _V3.Y * scale;
            gripRV3Transform.X = offset.X + _V3.X * scale;
            gripRV3Transform.Y = offset.Y + _V3.Y * scale;

            updatePolygonControl();

            // Callers that only re-map coordinates, such as setOffset and setScale, pass false so
            // no change callback fires.
            if (doOnChange == true) {
                onChanged(gripType);
            }
        }
        public void setPosition(PointCollection vertices, bool doOnChange = true, GripType gripType = GripType.gripNone) {
            // Needs a collection with at least four points; only the first four are used.
            setPosition(vertices[0], vertices[1], vertices[2], vertices[3], doOnChange, gripType);
        }

        public void setColour(SolidColorBrush colour) {
            polygon.Fill = colour;
        }

        public void setBorderColour(SolidColorBrush? colour) {
            borderColour = colour;

            // A null colour also sets the stroke width to zero, so no border is drawn.
            polygon.StrokeThickness = colour == null ? 0 : 2;
            polygon.Stroke = borderColour;
        }

        public virtual void setLocked(bool _locked) {
            // Runs only when the lock state changes, then calls setSelected again so grip
            // visibility matches the new state.
            if (locked != _locked) {
                locked = _locked;

                if (controllerPoly is CControllerFreeformPoly) {
                    (controllerPoly as CControllerFreeformPoly)!.setLocked(locked);
                }

                this.setSelected(selected);
            }
        }
        public bool getLocked() {
            return locked;
        }

        // ---------- Controller ----------
        public void setSelected(bool _selected) {
            // Called on every selection change, including from the constructor and setLocked.
            this.Focus();

            selected = _selected;
            if (fadeWhenNotSelected) {
                this.setFaded(!selected);
            }

            // Without a controller, corner grips show only when selected and unlocked; the stick
            // shows when selected with rotation on, even if locked, but its grip hides when
            // locked.
            if (controllerPoly == null) {
                Visibility visibility = (selected && locked == false) ? Visibility.Visible : Visibility.Hidden;
                gripV0.Visibility = visibility;
                gripV1.Visibility = visibility;
                gripV2.Visibility = visibility;
                gripV3.Visibility = visibility;

                gripRV0.Visibility = visibility;
                gripRV1.Visibility = visibility;
                gripRV2.Visibility = visibility;
                gripRV3.Visibility = visibility;

                stick.Visibility = (selected && rotateEnabled) ? Visibility.Visible : Visibility.Hidden;
                gripRS.Visibility = (selected && rotateEnabled && (locked == false)) ? Visibility.Visible : Visibility.Collapsed;
            } else {
                // Polygon Controller
                polygon.Stroke = selected == true ? null : borderColour;    // Hide border if selected

                if (selected == true) {
                    if (controllerPoly is CControllerFreeformPoly) {
                        (controllerPoly as CControllerFreeformPoly)!.setControlledPoly(this);
                    }
                }
            }
        }
        public bool getSelected() {
            return selected;
        }

        public void setFadeWhenNotSelected(bool _fadeWhenNotSelected) {
            fadeWhenNotSelected = _fadeWhenNotSelected;
            if (fadeWhenNotSelected) {
                this.setFaded(!selected);
            }
        }

        public void setFaded(bool faded) {
            // Both themes give 0.5, so faded opacity is 0.5 and unfaded is 1.
            this.Opacity = faded ? (CThemes.IsDarkMode() ? 0.5f : 0.5f) : 1;
        }

        public void setInteractive(bool interactive, bool faded) {
            // Turning off hit testing stops this control from getting any mouse events.
            this.IsHitTestVisible = interactive;
            this.setFaded(faded);
        }

        public void SetGripType(object sender) {
            // Senders that are neither Border nor Rectangle pass an empty name to
            // Utils.GetGripType.
            string sName = "";
            if (sender is Border) {
                sName = (sender as Border)!.Name;
            }
            if (sender is Rectangle) {
                sName = (sender as Rectangle)!.Name;
            }

            this.gripType = Utils.GetGripType(sName);
        }

        // ---------- Subclass Methods ----------
        public virtual Bounds getDataBounds() {
            // Base version returns an all-zero Bounds; subclasses override it.
            return new Bounds(0, 0, 0, 0);
        }

        public void setControllerPoly(UserControl _controllerPoly) {
            controllerPoly = _controllerPoly;
        }

        public void setSnap(double degrees, bool whenCtrl) {
            this.snapDegrees = degrees;
            this.snapWhenCtrl = whenCtrl;
        }

        public double getSnapDegrees() {
            // With snapWhenCtrl off the step always applies; with it on, the step applies only
            // while Control is held, and otherwise zero is returned.
            if(this.snapWhenCtrl == false) {
                return this.snapDegrees;
            }

            if(Utils.controlPressed() == true) {
                return this.snapDegrees;
            }

            return 0.0d;
        }

        // ---------- Private Methods ----------
        private void updatePolygonControl() {
            // Copies grip positions into the shared point collection that the polygon draws from.
            polygonControlPoints[0] = new Point(gripV0Transform.X, gripV0Transform.Y);
            polygonControlPoints[1] = new Point(gripV1Transform.X, gripV1Transform.Y);
            polygonControlPoints[2] = new Point(gripV2Transform.X, gripV2Transform.Y);
            polygonControlPoints[3] = new Point(gripV3Transform.X, gripV3Transform.Y);

            // The stick sits on the centroid and points toward the midpoint of edge 0-1, which is
            // treated as the top.
            Point center = GeometryUtils.GetPolyCenterCentroid(polygonControlPoints[0], polygonControlPoints[1], polygonControlPoints[2], polygonControlPoints[3]);

            stickMoveTrans.X = center.X;
            stickMoveTrans.Y = center.Y;

            // 0-1 looks like top
            int angle = (int)GeometryUtils.GetAngle(GeometryUtils.GetLineCenter(polygonControlPoints[0], polygonControlPoints[1]), center) - 90;
            int angleInt = angle;

            // The stick angle uses the same snapping as grip rotation.
            int adjustedAngle = GeometryUtils.NormalizeAngle(angleInt, getSnapDegrees());

            stickRotateTrans.Angle = adjustedAngle;
        }

        public void enableRotate(bool enabled, bool _stickRotate) {
            this.rotateEnabled = enabled;
            this.stickRotate = _stickRotate;

            // A null background leaves the empty area of the corner rotate grips with no hit
            // testing in WPF, so they can be grabbed only when rotation is on and stick rotation
            // is off.
            gripRV0.Background = (enabled == false || stickRotate == true) ? null : Brushes.Transparent;
            gripRV1.Background = gripRV0.Background;
            gripRV2.Background = gripRV0.Background;
            gripRV3.Background = gripRV0.Background;

            // The stick grip shows only when rotation is on, stick rotation is chosen and the
            // polygon is unlocked.
            gripRS.Visibility = (enabled == true && stickRotate == true && locked == false) ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
