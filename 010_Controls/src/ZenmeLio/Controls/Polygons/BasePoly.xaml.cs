/*
 * Places a user-sized rectangle on a work canvas and lets it be dragged, resized from edge and
 * corner grips, and rotated from corner or stick grips. Positions are kept in logical units and
 * mapped to canvas pixels through offset plus value times scale. The unrotated corner lives in
 * render and the pivot and angle live in rotate. topLeft caches the rotated corner that getTopLeft
 * reports. When a controllerPoly is attached, mouse input is forwarded to it and the local grips
 * stay unused. Changes are reported through changedCallback, movedCallback and
 * resizeRotateCallback.
 */
using BraraRia;
using BraraRia.Configuration;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using drawingImage = System.Drawing.Image;
using drawingIcon = System.Drawing.Icon;
using drawingImageFormat = System.Drawing.Imaging.ImageFormat;

namespace ZenmeLio.Controls.Polygons {
    public partial class BasePoly : UserControl {
        /// <summary>
        /// The control adds itself to the work canvas's Canvas, so creating one is enough to show
        /// it.
        /// </summary>
        public BasePoly(ZenmeLio.Controls.WorkCanvas.CWorkCanvas _workCanvas) {
            InitializeComponent();

            workCanvas = _workCanvas;
            parent = _workCanvas.canvas;
            parent.Children.Add(this);
            // The grip stroke from the markup is saved before enableRotate runs, because
            // enableRotate overwrites gripTL.Stroke and needs this value to restore it when
            // rotation is turned off.
            gripColour = gripTL.Stroke;
            setSelected(false);
            updateCursors();
            // Rotation starts enabled, and the configured stickRotate setting decides whether the
            // stick or the corner grips rotate.
            enableRotate(true, CConfigs.stickRotate);

            // The label's markup defaults are kept so setText can go back to them when a call
            // leaves a font or alignment argument unset.
            originalFontFamilyName = lblText.FontFamily.ToString();
            originalFontSize = lblText.FontSize;
            originalTextHAlign = lblText.HorizontalContentAlignment;
            originalTextVAlign = lblText.VerticalContentAlignment;
            lblText.Content = "";
            imgIcon.Visibility = Visibility.Collapsed;
        }

        public void setControllerPoly(UserControl _controllerPoly) {
            controllerPoly = _controllerPoly;
        }


        /// <summary>
        /// Setting IsHitTestVisible to false also stops every mouse handler below from firing.
        /// </summary>
        public void setInteractive(bool interactive, bool faded) {
            IsHitTestVisible = interactive;
            setFaded(faded);
        }

        /// <summary>
        /// The body runs only on a real change, so repeated calls with the same value do nothing.
        /// </summary>
        public virtual void setLocked(bool _locked) {
            if (locked != _locked) {
                locked = _locked;

                // The lock state is passed on so the controller can reflect it as well.
                if (controllerPoly is CControllerPoly) {
                    (controllerPoly as CControllerPoly)!.setLocked(locked);
                }

                // setSelected is called again with the current value so the grip visibility picks
                // up the new lock state.
                setSelected(selected); // update stuff
            }
        }

        public bool getLocked() {
            return locked;
        }

        public void setFaded(bool faded) {
            Opacity = (faded ? (CThemes.IsDarkMode() ? 0.5f : 0.5f) : 1f);
        }

        /// <summary>
        /// The method also calls Focus, so selecting or deselecting moves keyboard focus to this
        /// control.
        /// </summary>
        public void setSelected(bool _selected) {
            Focus();
            selected = _selected;
            if (fadeWhenNotSelected) { setFaded(!selected); }

            // With a controller, no local grips are touched; the border is hidden while selected,
            // and selecting registers this poly as the one the controller edits.
            if (controllerPoly != null) {
                rectBackground.Stroke = (selected ? null : borderColour);

                if (selected && controllerPoly is CControllerPoly) {
                    (controllerPoly as CControllerPoly)!.setControlledPoly(this);
                }
            }
            else {
                // Resize and corner-rotate grips show only while the control is selected and
                // unlocked.
                gripRTL.Visibility = (selected && !locked ? Visibility.Visible : Visibility.Collapsed);
                gripT.Visibility = (selected && !locked ? Visibility.Visible : Visibility.Collapsed);
                gripRTR.Visibility = (selected && !locked ? Visibility.Visible : Visibility.Collapsed);
                gripL.Visibility = (selected && !locked ? Visibility.Visible : Visibility.Collapsed);
                gripR.Visibility = (selected && !locked ? Visibility.Visible : Visibility.Collapsed);
                gripRBL.Visibility = (selected && !locked ? Visibility.Visible : Visibility.Collapsed);
                gripB.Visibility = (selected && !locked ? Visibility.Visible : Visibility.Collapsed);
                gripRBR.Visibility = (selected && !locked ? Visibility.Visible : Visibility.Collapsed);
                // The stick shows even when locked, but its grip is shown only when unlocked, and
                // it uses Hidden rather than Collapsed so it keeps its layout space.
                stick.Visibility = (selected && rotateEnabled ? Visibility.Visible : Visibility.Collapsed);
                gripRS.Visibility = (selected && rotateEnabled && !locked ? Visibility.Visible : Visibility.Hidden);
            }

        }

        public bool getSelected() {
            return selected;
        }

        /// <summary>
        /// Turning fading on applies it at once, so an unselected poly dims straight away; turning
        /// it off leaves the current opacity as it is.
        /// </summary>
        public void setFadeWhenNotSelected(bool _fadeWhenNotSelected) {
            fadeWhenNotSelected = _fadeWhenNotSelected;
            if (fadeWhenNotSelected) { setFaded(!selected); }
        }

        /// <summary>
        /// Both flags are stored before the grips are restyled, because setSelected reads
        /// rotateEnabled later.
        /// </summary>
        public void enableRotate(bool enabled, bool _stickRotate) {
            rotateEnabled = enabled;
            stickRotate = _stickRotate;

            // A Border with a null Background does not take hits in its interior, so corner grips
            // catch the mouse only when rotation is enabled and stick mode is off.
            gripRTL.Background = (!enabled || stickRotate ? null : Brushes.Transparent);
            gripRTR.Background = (!enabled || stickRotate ? null : Brushes.Transparent);
            gripRBL.Background = (!enabled || stickRotate ? null : Brushes.Transparent);
            gripRBR.Background = (!enabled || stickRotate ? null : Brushes.Transparent);
            // In stick mode only the stick grip rotates, and only while unlocked.
            gripRS.Visibility = (enabled && stickRotate && !locked ? Visibility.Visible : Visibility.Hidden);
            // The top-left grip is highlighted while rotation is enabled, and otherwise gets back
            // the stroke saved in the constructor.
            gripTL.Stroke = (enabled ? CConfigs.colourGripHighlight : gripColour);
        }

        public bool getEnableRotate() {
            return rotateEnabled;
        }

        /// <summary>
        /// Any argument left at its default brings back the label's markup value, so setText("x")
        /// also clears earlier styling.
        /// </summary>
        public void setText(string text, string fontFamilyName = "", double fontSize = -1, HorizontalAlignment? hAlign = null, VerticalAlignment? vAlign = null) {
            lblText.FontFamily = new FontFamily(!string.IsNullOrEmpty(fontFamilyName) ? fontFamilyName : originalFontFamilyName);
            // Any size of -1 or below counts as unset; 0 is passed through as it is.
            lblText.FontSize = (fontSize > -1 ? fontSize : originalFontSize);
            lblText.HorizontalContentAlignment = (hAlign is not null ? (HorizontalAlignment)hAlign : originalTextHAlign);
            lblText.VerticalContentAlignment = (vAlign is not null ? (VerticalAlignment)vAlign : originalTextVAlign);
            lblText.Content = text;
        }

        public void setSnap(double degrees, bool whenCtrl) {
            snapDegrees = degrees;
            snapWhenCtrl = whenCtrl;
        }

        public void setNegativeNotAllowed(bool _negativeNotAllowed) {
            negativeNotAllowed = _negativeNotAllowed;
        }

        public bool getNegativeNotAllowed() {
            return negativeNotAllowed;
        }

        /// <summary>
        /// The logical position is read with the old scale before the new one is stored, then
        /// written back. For example, logical x 5 at scale 1 with offset 0 sits at pixel 5, and
        /// after setScale(2) it sits at pixel 10. onChanged is not raised.
        /// </summary>
        public void setScale(double _scale) {
            var tl = getTopLeft();
            var sz = getSize();
            scale = _scale;
            setPosition(tl.X, tl.Y, sz.Width, sz.Height, getAngle(), false, false);
        }

        /// <summary>
        /// This works like setScale: the logical geometry is kept and only the canvas placement
        /// shifts by the new offset.
        /// </summary>
        public void setOffset(Point _offset) {
            var tl = getTopLeft();
            var sz = getSize();
            offset = _offset;
            setPosition(tl.X, tl.Y, sz.Width, sz.Height, getAngle(), false, false);
        }

        public Point getOffset() { return offset; }

        public void setColour(SolidColorBrush colour) {
            rectBackground.Fill = colour;
        }

        public void setBorderColour(SolidColorBrush colour) {
            borderColour = colour;
            // A null colour sets the stroke thickness to 0, so no border gap remains.
            rectBackground.StrokeThickness = (colour == null ? 0 : 2);
            rectBackground.Stroke = borderColour;
        }

        /// <summary>
        /// This is virtual, so subclasses can react to each grip change; the base version only
        /// forwards to changedCallback.
        /// </summary>
        public virtual void onChanged(GripType gripType) {
            changedCallback?.Invoke(this);
        }

        /// <summary>
        /// With snapWhenCtrl false the snap step always applies. With it true, the step applies
        /// only while Ctrl is held, and otherwise 0 is returned.
        /// </summary>
        public double getSnapDegrees() {
            return (snapWhenCtrl == false || Utils.controlPressed() ? snapDegrees : 0);
        }

        /// <summary>
        /// x, y, w and h are in logical units. With center false, (x, y) is the top-left corner;
        /// with center true, it is the middle of the box.
        /// </summary>
        public void setPosition(double x, double y, double w, double h, int a, bool center = false, bool doOnChange = true, GripType gripType = GripType.gripNone) {
            // The minimum size is enforced in logical units, before scaling.
            w = Math.Max(BraraRia.Configuration.CConfigs.PolyMinSize, w);
            h = Math.Max(BraraRia.Configuration.CConfigs.PolyMinSize, h);
            // Logical values become canvas pixels: with offset (10,20), scale 2 and x 5, dx is 20.
            var dx = offset.X + (x * scale);
            var dy = offset.Y + (y * scale);
            var dw = w * scale;
            var dh = h * scale;

            topLeft.X = dx - (center ? dw / 2.0 : 0);
            topLeft.Y = dy - (center ? dh / 2.0 : 0);
            // The angle is zeroed while the frame and pivot are rebuilt, then applied after the
            // pivot is in place.
            rotate.Angle = 0;
            Width = dw;
            Height = dh;
            render.X = topLeft.X;
            render.Y = topLeft.Y;
            rotate.CenterX = render.X + (center ? dw / 2.0 : 0);
            rotate.CenterY = render.Y + (center ? dh / 2.0 : 0);
            rotate.Angle = GeometryUtils.NormalizeAngle(a, 0);
            // A forced recenter moves the pivot to the box's middle while keeping the rotated
            // corner where the pivot placement left it.
            recenter(true);
            updateCursors();
            if (doOnChange) onChanged(gripType);
        }

        /// <summary>
        /// These helpers change render and the size directly, with no update to topLeft, the pivot
        /// or the callbacks.
        /// </summary>
        public void Move(double dx, double dy) {
            render.X += dx;
            render.Y += dy;
        }

        public void SetSize(double w, double h) {
            Width = w;
            Height = h;
        }

        /// <summary>
        /// This inverts the mapping in setPosition: with offset (10,20), scale 2 and a topLeft X of
        /// 20, the result is 5.
        /// </summary>
        public System.Windows.Point getTopLeft() {
            return new Point((topLeft.X - offset.X) / scale, (topLeft.Y - offset.Y) / scale);
        }

        // angle is stored in rotation transform...

        public System.Windows.Size getSize() {
            // Width and Height are in canvas pixels, so they are divided back to logical units.
            return new System.Windows.Size(Width / scale, Height / scale);
        }

        /// <summary>
        /// The double angle is truncated to an int before it is normalized.
        /// </summary>
        public int getAngle() {
            return GeometryUtils.NormalizeAngle((int)rotate.Angle, 0);
        }

        /// <summary>
        /// Unlike getTopLeft, this returns the pivot in canvas pixels, without offset or scale
        /// removed.
        /// </summary>
        public System.Windows.Point getCenter() {
            return new Point(rotate.CenterX, rotate.CenterY);
        }

        // callbacks

        public void UserControl_MouseDown(object sender, MouseButtonEventArgs e) {
            // Other controller polys on the work canvas are deselected first, and then the press
            // is handed to this poly's controller.
            if (controllerPoly is CControllerPoly) { workCanvas.deselectControllerPolys(controllerPoly); }
            setSelected(true);

            if (controllerPoly is CControllerPoly) {
                (controllerPoly as CControllerPoly)!.UserControl_MouseDown(sender, e);
                e.Handled = true;
                return;
            }

            gripType = GripType.gripNone;

            // The drag start position, angle and mouse point are saved, because
            // UserControl_MouseMove measures every move against them.
            originalPos.X = render.X;
            originalPos.Y = render.Y;
            originalAngle = rotate.Angle;
            mouseDownPos = e.GetPosition(parent);
            onChanged(GripType.gripNone);

            // Capturing the mouse keeps move events coming while the pointer leaves the control
            // during a fast drag.
            CaptureMouse();
            e.Handled = true;
        }

        private void UserControl_MouseMove(object sender, MouseEventArgs e) {
            // A locked poly returns without marking the event handled, so the event can still
            // bubble.
            if (locked) return;

            if (controllerPoly != null) {
                e.Handled = true;
                return;
            }

            if (IsMouseCaptured) {
                Point pos = e.GetPosition(parent);

                if (mouseDownPos.X != pos.X || mouseDownPos.Y != pos.Y) {
                    // The new position is the saved start plus the total mouse travel, so small
                    // errors do not build up between events.
                    render.X = originalPos.X + pos.X - mouseDownPos.X;
                    render.Y = originalPos.Y + pos.Y - mouseDownPos.Y;

                    // Here offset is the canvas pixel of logical (0,0), so this keeps the
                    // unrotated corner from going into negative logical space.
                    if (negativeNotAllowed) {
                        if (render.X < offset.X) { render.X = offset.X; }
                        if (render.Y < offset.Y) { render.Y = offset.Y; }
                    }

                    // The pivot follows the box's middle so the rotation stays about the centre
                    // while dragging.
                    rotate.CenterX = render.X + (Width / 2.0);
                    rotate.CenterY = render.Y + (Height / 2.0);
                    updateTopLeft();
                    onChanged(gripType);

                    e.Handled = true;
                }
            }
        }

        private void UserControl_MouseUp(object sender, MouseButtonEventArgs e) {
            if (controllerPoly != null) {
                e.Handled = true;
                return;
            }

            ReleaseMouseCapture();
            Point pos = e.GetPosition(parent);
            // movedCallback fires only when the release point differs from the press point, so a
            // plain click does not count as a move.
            if ((pos.X != mouseDownPos.X || pos.Y != mouseDownPos.Y) && movedCallback != null) { movedCallback(this, pos); }
        }

        private void Grip_MouseDown(object sender, MouseButtonEventArgs e) {
            if (locked) return;
            if (controllerPoly != null) {
                e.Handled = true;
                return;
            }

            // The current angle is snapped before the drag so the rotation and resize math start
            // from a snapped value.
            rotate.Angle = GeometryUtils.NormalizeAngle((int)rotate.Angle, getSnapDegrees());

            SetGripType(sender);

            // The pivot is reset to the box's middle, because setPosition may have left it
            // elsewhere.
            rotate.CenterX = render.X + (Width / 2.0);
            rotate.CenterY = render.Y + (Height / 2.0);

            originalSize.Width = Width;
            originalSize.Height = Height;
            originalPos.X = render.X;
            originalPos.Y = render.Y;
            originalAngle = rotate.Angle;

            // This angle from the pivot to the press point is the reference that rotation drags
            // are measured against.
            mouseDownAngle = GeometryUtils.GetAngle(new Point(rotate.CenterX, rotate.CenterY), e.GetPosition(parent));
            mouseDownPos = e.GetPosition(parent);
            // The grip type is set above so this onChanged call already reports which grip is in
            // use.
            onChanged(gripType);

            (sender as FrameworkElement)!.CaptureMouse();
            e.Handled = true;
        }

        private void Grip_MouseMove(object sender, MouseEventArgs e) {
            if (controllerPoly != null) {
                e.Handled = true;
                return;
            }

            if ((sender as FrameworkElement)!.IsMouseCaptured) {
                // All corner grips and the stick grip rotate; every other grip resizes.
                if (sender == gripRTL || sender == gripRTR || sender == gripRBL || sender == gripRBR || sender == gripRS) { // rotating
                    double angle = GeometryUtils.GetAngle(new Point(rotate.CenterX, rotate.CenterY), e.GetPosition(parent));
                    // The rotation is the change in pointer angle about the pivot. For example,
                    // with a start angle of 10, a press at 90 and the pointer now at 120, the
                    // result is 10 - (90 - 120) = 40 before snapping.
                    double deltaAngle = mouseDownAngle - angle;
                    rotate.Angle = GeometryUtils.NormalizeAngle((int)Math.Round(originalAngle - deltaAngle), getSnapDegrees());
                    updateTopLeft();
                    updateCursors();
                    onChanged(gripType);
                }
                else { // resizing
                    Point pos = e.GetPosition(parent);
                    Point centerTl = new Point(render.X + (Width / 2.0), render.Y + (Height / 2.0));
                    // The press point and the current point both go through RotatePoint by minus
                    // the angle, so deltaX and deltaY are measured along the box's own axes.
                    Point mdp = GeometryUtils.RotatePoint(mouseDownPos, centerTl, -rotate.Angle);
                    pos = GeometryUtils.RotatePoint(pos, centerTl, -rotate.Angle);
                    var deltaX = pos.X - mdp.X;
                    var deltaY = pos.Y - mdp.Y;

                    // Top grips keep the bottom edge in place: with a start height of 100 and
                    // deltaY 30, newH is 70 and render.Y moves down by 30.
                    if (sender == gripT || sender == gripTL || sender == gripTR) {
                        var newH = Math.Min(BraraRia.Configuration.CConfigs.PolyMaxSize * scale, Math.Max(BraraRia.Configuration.CConfigs.PolyMinSize * scale, originalSize.Height - deltaY));
                        render.Y = originalPos.Y + (originalSize.Height - newH);
                        Height = newH;
                    }

                    // Bottom grips keep the top edge fixed and only change the height; corner
                    // grips run through two of these branches.
                    if (sender == gripB || sender == gripBL || sender == gripBR) {
                        Height = Math.Min(BraraRia.Configuration.CConfigs.PolyMaxSize * scale, Math.Max(BraraRia.Configuration.CConfigs.PolyMinSize * scale, originalSize.Height + deltaY));
                    }

                    // Left grips shift render.X by the width lost, so the right edge stays put, in
                    // the same way as the top case.
                    if (sender == gripL || sender == gripTL || sender == gripBL) {
                        var newW = Math.Min(BraraRia.Configuration.CConfigs.PolyMaxSize * scale, Math.Max(BraraRia.Configuration.CConfigs.PolyMinSize * scale, originalSize.Width - deltaX));
                        render.X = originalPos.X + (originalSize.Width - newW);
                        Width = newW;
                    }

                    if (sender == gripR || sender == gripTR || sender == gripBR) {
                        Width = Math.Min(BraraRia.Configuration.CConfigs.PolyMaxSize * scale, Math.Max(BraraRia.Configuration.CConfigs.PolyMinSize * scale, originalSize.Width + deltaX));
                    }

                    // The pivot is left where the press put it during a resize, and recenter on
                    // release moves it back to the middle.
                    updateTopLeft();
                    onChanged(gripType);
                }
            }

            e.Handled = true;
        }

        private void Grip_MouseUp(object sender, MouseButtonEventArgs e) {
            if (controllerPoly != null) {
                e.Handled = true;
                return;
            }

            gripType = GripType.gripNone;
            // The final angle is snapped only when a snap step is set.
            if (snapDegrees > 0) { rotate.Angle = GeometryUtils.NormalizeAngle((int)rotate.Angle, getSnapDegrees()); }
            // recenter runs only if the size changed since the press, which moves the pivot to the
            // new middle.
            recenter();

            (sender as FrameworkElement)!.ReleaseMouseCapture();
            // The box is pushed back inside the offset only after a grip drag ends, not during it.
            if (negativeNotAllowed) { snapToOffset(); }
            if (resizeRotateCallback != null) resizeRotateCallback(this);
            e.Handled = true;
        }

        /// <summary>
        /// Both axes are clamped to offset, and the pivot, topLeft and onChanged are updated only
        /// when a clamp actually moved the box.
        /// </summary>
        private void snapToOffset() {
            var changed = false;
            if (render.X < offset.X) { render.X = offset.X; changed = true; }
            if (render.Y < offset.Y) { render.Y = offset.Y; changed = true; }
            if (changed) {
                rotate.CenterX = render.X + (Width / 2.0);
                rotate.CenterY = render.Y + (Height / 2.0);
                updateTopLeft();
                onChanged(gripType);
            }
        }

        // geometry

        private void updateTopLeft() {
            // The unrotated corner goes through RotatePoint with the current angle about the
            // pivot, giving the on-screen corner stored in topLeft.
            Point centerTl = new Point(rotate.CenterX, rotate.CenterY);
            Point renderTl = new Point(render.X, render.Y);
            renderTl = GeometryUtils.RotatePoint(renderTl, centerTl, rotate.Angle);
            topLeft.X = renderTl.X;
            topLeft.Y = renderTl.Y;
        }

        /// <summary>
        /// By default this runs only when the size differs from the size saved at the last grip
        /// press.
        /// </summary>
        private void recenter(bool force = false) {
            if (force || originalSize.Width != Width || originalSize.Height != Height) {

                Point centerTl = new Point(rotate.CenterX, rotate.CenterY);
                Point renderTl = new Point(render.X, render.Y);
                Point renderBr = new Point(render.X + Width, render.Y + Height);

                renderTl = GeometryUtils.RotatePoint(renderTl, centerTl, rotate.Angle);
                renderBr = GeometryUtils.RotatePoint(renderBr, centerTl, rotate.Angle);

                // The new pivot is the midpoint of the two corners after rotation, which is the
                // centre of the box as it appears on screen.
                Point newCenterTl = new Point(renderTl.X + ((renderBr.X - renderTl.X) / 2.0), renderTl.Y + ((renderBr.Y - renderTl.Y) / 2.0));
                // The corner is put back into unrotated space about the new pivot, so the box
                // keeps its on-screen place while its pivot moves to the middle.
                renderTl = GeometryUtils.RotatePoint(renderTl, newCenterTl, -rotate.Angle);

                render.X = renderTl.X;
                render.Y = renderTl.Y;
                rotate.CenterX = newCenterTl.X;
                rotate.CenterY = newCenterTl.Y;
            }
        }

        private void updateDebugMarkers() {
            
        }

        // cursors

        private void updateCursors() {
            // There are 8 grips around the box, at 45 degrees apart.
            int GRIP_COUNT = 8;
            int DEGREES_PER_GRIP = (360 / GRIP_COUNT);
            int newGripIndex = 0; // nw, n, ne, e, se, s, sw, w
            // The angle is rounded to the nearest step by adding 22: at 30 degrees (30+22)/45
            // gives 1, so gripTL takes cursor 1; at 350, 372/45 gives 8, which wraps to 0.
            newGripIndex += (int)(rotate.Angle + (DEGREES_PER_GRIP / 2)) / DEGREES_PER_GRIP;

            gripTL.Cursor = BraraRia.Configuration.CConfigs.resizeCursors[(newGripIndex++) % GRIP_COUNT];
            gripT.Cursor = BraraRia.Configuration.CConfigs.resizeCursors[(newGripIndex++) % GRIP_COUNT];
            gripTR.Cursor = BraraRia.Configuration.CConfigs.resizeCursors[(newGripIndex++) % GRIP_COUNT];
            gripR.Cursor = BraraRia.Configuration.CConfigs.resizeCursors[(newGripIndex++) % GRIP_COUNT];
            gripBR.Cursor = BraraRia.Configuration.CConfigs.resizeCursors[(newGripIndex++) % GRIP_COUNT];
            gripB.Cursor = BraraRia.Configuration.CConfigs.resizeCursors[(newGripIndex++) % GRIP_COUNT];
            gripBL.Cursor = BraraRia.Configuration.CConfigs.resizeCursors[(newGripIndex++) % GRIP_COUNT];
            gripL.Cursor = BraraRia.Configuration.CConfigs.resizeCursors[(newGripIndex++) % GRIP_COUNT];
            // Rotation grips always use the rotate cursor, whatever the angle.
            gripRTL.Cursor = CConfigs.RotateCursor;
            gripRTR.Cursor = CConfigs.RotateCursor;
            gripRBL.Cursor = CConfigs.RotateCursor;
            gripRBR.Cursor = CConfigs.RotateCursor;
            gripRS.Cursor = CConfigs.RotateCursor;
        }

        // other logic

        public virtual Bounds getDataBounds() {
            // Subclasses can override this; the base version returns zero bounds.
            return new Bounds(0, 0, 0, 0);
        }

        /// <summary>
        /// The sources are tried in order: a widget-config thumbnail from the widgets repo, a
        /// thumbnail file next to fileName, the file's associated shell icon, and finally an error
        /// glyph.
        /// </summary>
        public void SetFile(string fileName) {
            var ext = System.IO.Path.GetExtension(fileName).ToLower();
            var isWidgetConfig = ext == Utils.widgetConfigExt.ToLower();

            ImageSource? bmp = null;
            // The label is cleared first, so an error glyph from an earlier call does not stay
            // next to a newly loaded image.
            setText("");

            // The extension check is case-insensitive because both sides are lowercased.
            if (isWidgetConfig && File.Exists(CConfigs.acquireWidgetsRepo + Utils.widgetFromConfig(fileName, false) + Utils.widgetExt + Utils.thumbExt)) {
                bmp = Utils.loadBitmap(CConfigs.acquireWidgetsRepo + Utils.widgetFromConfig(fileName, false) + Utils.widgetExt + Utils.thumbExt);
                setColour(CConfigs.colourIconBackground);
                setBorderColour(CConfigs.colourIconBorder);
            }
            else if (File.Exists(fileName + Utils.thumbExt)) {
                bmp = Utils.loadBitmap(fileName + Utils.thumbExt);
                setColour(CConfigs.colourThumbBackground);
                setBorderColour(CConfigs.colourThumbBorder);
            }
            else if (File.Exists(fileName)) {
                // This branch runs only for an existing file with no thumbnail, and it shows the
                // icon the shell associates with that file.
                bmp = Imaging.CreateBitmapSourceFromHIcon(drawingIcon.ExtractAssociatedIcon(fileName)!.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                setColour(CConfigs.colourIconBackground);
                setBorderColour(CConfigs.colourIconBorder);
            }
            else {
                // When nothing can be found, a glyph is shown in place of an image, with error
                // colours.
                setText("\uEA39", "Segoe MDL2 Assets", 20, HorizontalAlignment.Center, VerticalAlignment.Center);
                setColour(CConfigs.colourFileErrorBackground);
                setBorderColour(CConfigs.colourFileErrorBorder);
            }

            imgIcon.Source = bmp;
            imgIcon.Visibility = (bmp == null ? Visibility.Collapsed : Visibility.Visible);
        }

        /// <summary>
        /// The fileName argument is not read; the image is hidden and the theme's overlay colours
        /// are applied.
        /// </summary>
        public void ClearFile(string fileName) {
            imgIcon.Source = null;
            imgIcon.Visibility = Visibility.Collapsed;
            setColour(CThemes.getColourOverlayMedia(false));
            setBorderColour(CThemes.getColourOverlayMedia(true));
        }

        /// <summary>
        /// Only Border and Rectangle senders give a name; any other sender passes an empty name to
        /// Utils.GetGripType.
        /// </summary>
        public void SetGripType(object sender) {
            var cctlName = "";
            if (sender is Border) { cctlName = (sender as Border)!.Name; }
            if (sender is Rectangle) { cctlName = (sender as Rectangle)!.Name; }
            gripType = Utils.GetGripType(cctlName);
        }

        /// <summary>
        /// changedCallback fires on every step, movedCallback after a body drag, and
        /// resizeRotateCallback after each grip drag.
        /// </summary>
        public Action<BasePoly>? changedCallback { get; set; }
        public Action<BasePoly, Point>? movedCallback { get; set; }
        public Action<BasePoly>? resizeRotateCallback { get; set; }

        /// <summary>
        /// Mouse positions are read relative to this canvas, so all of the drag math uses its pixel
        /// space.
        /// </summary>
        public Canvas parent;
        private ZenmeLio.Controls.WorkCanvas.CWorkCanvas workCanvas;
        /// <summary>
        /// This is the on-screen corner in canvas pixels that getTopLeft converts back to logical
        /// units.
        /// </summary>
        private Point topLeft = new();
        private Point mouseDownPos = new();
        /// <summary>
        /// The render position, size and angle saved at press time; drags are computed from them
        /// rather than step by step.
        /// </summary>
        private Point originalPos = new();
        private System.Windows.Size originalSize = new();
        private double mouseDownAngle;
        private double originalAngle;
        private bool selected;
        private bool fadeWhenNotSelected;
        /// <summary>
        /// The snap step in degrees; 0 disables snapping on release.
        /// </summary>
        public double snapDegrees = 0;
        public bool snapWhenCtrl;
        public GripType gripType;
        private bool rotateEnabled = true;
        private bool stickRotate = true;
        private bool negativeNotAllowed;
        /// <summary>
        /// The scale and offset map logical units to canvas pixels, as pixel = offset + value ×
        /// scale.
        /// </summary>
        private double scale = 1.0;
        private Point offset;
        private string originalFontFamilyName = "";
        private double originalFontSize = 12;
        private Brush? gripColour;

        /// <summary>
        /// When this is set, mouse handling and the lock state are passed to it, and the local
        /// grips stay unused.
        /// </summary>
        private UserControl? controllerPoly;
        private SolidColorBrush? borderColour;

        private bool locked;
        private HorizontalAlignment originalTextHAlign;
        private VerticalAlignment originalTextVAlign;
    }
}
