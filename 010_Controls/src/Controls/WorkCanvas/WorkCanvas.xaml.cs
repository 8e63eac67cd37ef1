/*
 * Hosts a pannable, zoomable WPF canvas of editable polys (outputs, monitors, slice sources, slice
 * groups and overlay media) and maps between screen and data coordinates as screen = panOffset +
 * data * scale. Initialize sets the canvas type, owner and editor and must run before input
 * arrives. The add* methods append polys to polyList and wire their changed, moved and resize
 * callbacks to onPolyChanged, onMoved and onResizedRotated, which forward to the editor screen and
 * its history. Pan, zoom and size changes end in refresh, which pushes offset and scale to every
 * poly and redraws the axis lines and the output/monitor bounds rectangle. Holding space over the
 * canvas enters pan mode, where mouse drags move panOffset and a 50 ms timer leaves the mode once
 * the key is released.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Timers;
using Window = System.Windows.Window;
using System.Collections.Generic;
using System.Linq;
using ZenmeLio.Controls.Polygons;
using BraraRia.Configuration;
using ZenmeLio.Controls.General;
using BraraRia;
using ZenmeLio.Editors;
using ZenmeLio.Data;

namespace ZenmeLio.Controls.WorkCanvas
{
    // =======================================================================================
    //
    // WorkCanvas
    //

    public partial class CWorkCanvas : UserControl
    {
        //
        // Vars
        //

        [DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")]
        private static extern short GetAsyncKeyState(int VirtualKeyPressed);

        /// <summary>
        /// Windows virtual-key code for the space bar; timerMonitorSpaceKeyProc polls it with
        /// GetAsyncKeyState to notice when the key is let go.
        /// </summary>
        private int VK_SPACE = 32;

        /// <summary>
        /// Set once by Initialize; it decides which context menus exist, whether the bounds
        /// rectangle is drawn and which list selector view toggleSlices repopulates.
        /// </summary>
        private CanvasType canvasType;

        /// <summary>
        /// Every poly on this canvas in insertion order, including both controller polys once
        /// addControllers has run; the select*(int index) methods count positions within this
        /// order, so reordering the list changes which poly an index means.
        /// </summary>
        private List<UserControl> polyList = new List<UserControl>();
        /// <summary>
        /// Starts at 1; getNewScaleValue keeps wheel zoom between scaleMin and scaleMax, while
        /// zoomToFit only enforces the lower limit.
        /// </summary>
        private double scale = 1;
        /// <summary>
        /// mouseDownPos and originalOffset are captured together on a left press in pan mode, so
        /// each move computes the pan from the total drag distance instead of adding up per-event
        /// deltas.
        /// </summary>
        private Point mouseDownPos = new Point(0,0);
        /// <summary>
        /// Screen position of data origin (0,0); refresh draws the axis lines through it.
        /// </summary>
        private Point panOffset = new Point(0, 0);
        private Point originalOffset = new Point(0, 0);
        /// <summary>
        /// While true, polys are disabled, the cursor is overridden and mouse presses pan instead
        /// of selecting.
        /// </summary>
        private bool panMode;
        /// <summary>
        /// Elapsed fires every 50 ms on a thread-pool thread; only enablePanMode starts or stops
        /// it.
        /// </summary>
        private System.Timers.Timer timerMonitorSpaceKey = new System.Timers.Timer(50);
        /// <summary>
        /// Set by zoomToFitOnNextChange and consumed once by canvas_LayoutUpdated.
        /// </summary>
        private bool zoomToFitOnLayoutChange = false;
        /// <summary>
        /// Union of output and monitor data bounds as last computed by updatePolyBounds; its
        /// top-left is the origin slice source polys are drawn from and what
        /// canvasPointToWorkCanvasPoint can subtract. On canvases where showPolyBounds is false it
        /// stays (0,0,0,0).
        /// </summary>
        private Bounds bounds = new Bounds(0, 0, 0, 0);
        /// <summary>
        /// True only for the outputs and overlay canvases, as set in Initialize.
        /// </summary>
        private bool showPolyBounds;
        /// <summary>
        /// The controller polys attach to one controlled poly at a time; they are null until
        /// addControllers runs and are reset to null by removePolys.
        /// </summary>
        public CControllerPoly controllerPoly;
        public CControllerFreeformPoly controllerFreeformPoly;
        private BoundsStyle boundsStyle;

        /// <summary>
        /// Zoom limits, seeded from configuration defaults and public so other code can change
        /// them.
        /// </summary>
        public double scaleMin = CConfigs.DefScaleMin;
        public double scaleMax = CConfigs.DefScaleMax;

        /// <summary>
        /// owner and editorScreen are assigned in Initialize; mouse handlers and poly callbacks
        /// dereference them without null checks (apart from onPolyChanged's editor call), so
        /// Initialize must run before the control gets input.
        /// </summary>
        public MainWindow owner = null;
        /// <summary>
        /// Each menu is created lazily in Initialize only for the canvas type that uses it;
        /// toggleSlices swaps between the pairs.
        /// </summary>
        public CContextMenu outputContextMenu = null;
        public CContextMenu monitorContextMenu = null;
        public CContextMenu sliceSourceContextMenu = null;
        public CContextMenu sliceGroupContextMenu = null;
        public CContextMenu overlayMediaContextMenu = null;
        public EditorScreen editorScreen = null;

        //
        // Constructors
        //

        public CWorkCanvas()
        {
            // Must run first, since it creates the named XAML elements such as slicesToggle used
            // just below.
            InitializeComponent();

            // Only hooks the handler; the timer stays stopped until pan mode is enabled.
            timerMonitorSpaceKey.Elapsed += (sender, e) => timerMonitorSpaceKeyProc();

            slicesToggle.setSelected(false);
        }

        public void Initialize(CanvasType _canvasType, MainWindow _owner, EditorScreen _editorScreen, BoundsStyle _boundsStyle)
        {
            canvasType = _canvasType;
            owner = _owner;
            editorScreen = _editorScreen;
            // CanvasNames is indexed by the enum's integer value, so its order must match
            // CanvasType.
            lblTitle.Content = CConfigs.CanvasNames[(int)canvasType];
            // The slices toggle is offered only on the outputs canvas.
            showToggleSlices(canvasType == CanvasType.ctOutputs);
            showPolyBounds = canvasType == CanvasType.ctOutputs || canvasType == CanvasType.ctOverlay;

            // Create context menu if not already made.

            if (canvasType == CanvasType.ctOutputs)
            {
                // Menus are created only when still null, so calling Initialize again keeps
                // existing instances; the outputs canvas starts with its output menu and
                // toggleSlices swaps in the slice source one.
                if (outputContextMenu == null)
                    outputContextMenu = new CContextMenu(editorScreen, ContextMenuType.cmtOutput);

                if (sliceSourceContextMenu == null)
                    sliceSourceContextMenu = new CContextMenu(editorScreen, ContextMenuType.cmtSliceSource);

                canvas.ContextMenu = outputContextMenu;
            }

            if (canvasType == CanvasType.ctMonitors)
            {
                if (monitorContextMenu == null)
                    monitorContextMenu = new CContextMenu(editorScreen, ContextMenuType.cmtMonitor);

                if (sliceGroupContextMenu == null)
                    sliceGroupContextMenu = new CContextMenu(editorScreen, ContextMenuType.cmtSliceGroup);

                // The monitors canvas starts with the monitor menu; toggleSlices(true) switches it
                // to the slice group menu.
                canvas.ContextMenu = monitorContextMenu;
            }

            if (canvasType == CanvasType.ctOverlay)
            {
                if (overlayMediaContextMenu == null)
                    overlayMediaContextMenu = new CContextMenu(editorScreen, ContextMenuType.cmtOverlayMedia);

                // The overlay canvas has a single menu, which toggleSlices never changes.
                canvas.ContextMenu = overlayMediaContextMenu;
            }

            // The field must be stored before setBoundsStyle, which reads it.
            boundsStyle = _boundsStyle;
            setBoundsStyle();
        }

        public void showToggleSlices(bool show)
        {
            // Hidden rather than Collapsed keeps the label and toggle's layout space reserved
            // while they are not shown.
            lblSlices.Visibility = show ? Visibility.Visible : Visibility.Hidden;
            slicesToggle.Visibility = lblSlices.Visibility;
        }

        public void deselectAllPolys(UserControl exceptPoly = null)
        {
            // Skips exceptPoly and both controllers, so the poly a caller is about to select keeps
            // its state; controllers are handled by deselectControllerPolys afterwards.
            foreach (UserControl poly in polyList)
            {
                if (poly != exceptPoly &&
                    poly != controllerPoly &&
                    poly != controllerFreeformPoly)
                {
                    if (poly is BasePoly)
                        (poly as BasePoly).setSelected(false);

                    if (poly is BaseFreeformPoly)
                        (poly as BaseFreeformPoly).setSelected(false);
                }
            }

            // Run after the loop so a controller still attached to exceptPoly keeps that poly.
            deselectControllerPolys(exceptPoly);
        }

        public void deselectControllerPolys(UserControl exceptPoly = null)
        {
            // Make sure controller poly is not exposing selected poly.

            if (controllerPoly != null &&
                controllerPoly.getControlledPoly() != exceptPoly)
            {
                // A controller is detached only when its controlled poly differs from exceptPoly;
                // with exceptPoly null, a controller already holding nothing is left as it is.
                controllerPoly.setControlledPoly(null);
            }

            if (controllerFreeformPoly != null &&
                controllerFreeformPoly.getControlledPoly() != exceptPoly)
            {
                controllerFreeformPoly.setControlledPoly(null);
            }
        }

        // Arises from resize window work canvas.

        private void canvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // refresh repositions every poly, stretches the axis lines to the new ActualWidth and
            // ActualHeight and redraws the bounds rectangle.
            refresh();
        }

        // Arises from load work area.

        private void canvas_LayoutUpdated(object sender, System.EventArgs e)
        {
            // The flag is cleared before zoomToFit so the fit runs once; LayoutUpdated fires on
            // every layout pass, and zoomToFit needs the ActualWidth and ActualHeight that layout
            // produces.
            if (zoomToFitOnLayoutChange)
            {
                zoomToFitOnLayoutChange = false;
                zoomToFit();
            }
        }

        private void canvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Focus first so later keyboard input, such as the space key for panning, is routed to
            // the canvas.
            canvas.Focus();

            if (!panMode)
            {
                // Outside pan mode a press on empty canvas clears every selection and makes this
                // canvas the editor's current one.
                editorScreen.deselectAllPolys(null);
                editorScreen.SetCanvas(canvasType);
                editorScreen.updateControlVisibility();
            }
            else if (e.LeftButton == MouseButtonState.Pressed)
            {
                // Records the press point and the pan at that moment; capturing the mouse keeps
                // MouseMove events arriving even when the pointer leaves the canvas during the
                // drag.
                mouseDownPos = e.GetPosition(canvas);
                originalOffset = panOffset;
                canvas.CaptureMouse();
            }

            // To prevent context menu from opening.

            e.Handled = true;
        }

        private void canvas_MouseLeave(object sender, MouseEventArgs e)
        {

        }

        private void canvas_MouseMove(object sender, MouseEventArgs e)
        {
            // Both pan mode and the capture taken in canvas_MouseDown are required, so moves
            // without a prior left press in pan mode are ignored.
            if (panMode && canvas.IsMouseCaptured)
            {
                Point mousePoint = e.GetPosition(canvas);

                if (mouseDownPos.X != mousePoint.X ||
                    mouseDownPos.Y != mousePoint.Y)
                {
                    // Pan is the offset at press time plus the total drag: a press at (100,100)
                    // with originalOffset (20,0) and the pointer now at (130,90) gives panOffset
                    // (50,-10).
                    panOffset.X = originalOffset.X + (mousePoint.X - mouseDownPos.X);
                    panOffset.Y = originalOffset.Y + (mousePoint.Y - mouseDownPos.Y);
                    refresh();
                }
            }
        }

        private void canvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Capture is released on every button up, whether or not a pan was in progress.
            canvas.ReleaseMouseCapture();

            // Outside pan mode the press may have changed the selection, so the list selector is
            // rebuilt from this canvas.
            if (!panMode)
            editorScreen.polyListSelector.populate(this);

            // The zoom slider is re-synced with the current scale after every click on the canvas.
            owner.zoomSlider.setScale(this, scale, true);
        }

        private void canvas_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // A positive wheel delta zooms in one step; at a limit getNewScaleValue returns the
            // current scale and the check below skips the zoom.
            double newScale = getNewScaleValue(e.Delta > 0);
            
            if (newScale != scale)
            {
                // The pointer is converted to data coordinates so zoomToPoint can keep that data
                // point under the cursor at the same screen position.
                zoomToPoint(canvasPointToWorkCanvasPoint(e.GetPosition(canvas)), newScale);
                owner.zoomSlider.setScale(this, scale, false);
            }
        }

        public Point canvasPointToWorkCanvasPoint(Point point, bool relativeToBounds = false)
        {
            // Inverse of screen = panOffset + data * scale: with panOffset (50,20) and scale 2,
            // canvas point (150,60) maps to data point (50,20).
            Point workCanvasPoint = new Point((point.X - panOffset.X) / scale, (point.Y - panOffset.Y) / scale);

            // With relativeToBounds the result is measured from the stored bounds' top-left, the
            // origin slice sources are drawn from.
            if (relativeToBounds)
            {
                workCanvasPoint.X -= bounds.left;
                workCanvasPoint.Y -= bounds.top;
            }

            return workCanvasPoint;
        }

        public Rect canvasPointToWorkCanvasRect(Point point, bool relativeToBounds = false)
        {
            // Same conversion as canvasPointToWorkCanvasPoint; the result is returned as a
            // rectangle of zero width and height at that point.
            Point workCanvasPoint = new Point((point.X - panOffset.X) / scale, (point.Y - panOffset.Y) / scale);

            if (relativeToBounds)
            {
                workCanvasPoint.X -= bounds.left;
                workCanvasPoint.Y -= bounds.top;
            }

            return new Rect(workCanvasPoint, workCanvasPoint);
        }

        public void refresh()
        {
            // The specific slice types are tested before the generic BasePoly and BaseFreeformPoly
            // branches, which would otherwise catch them and lose their extra origin; controllers
            // match none of the offset branches and follow their controlled poly further down.
            foreach (UserControl poly in polyList)
            {
                // Update canvas position from poly data if outputs.

                if (poly is CSliceSourcePoly)
                {
                    (poly as CSliceSourcePoly).setOffset(new Point(panOffset.X + bounds.left * scale, panOffset.Y + bounds.top * scale));
                }
                else if (poly is CSliceGroupPoly)
                {
                    // Classic slice groups are offset by the origin of the monitor named in their
                    // settings, so their data is relative to that monitor; with scale 2 and
                    // monitor origin (100,0), the offset is panOffset plus (200,0).
                    Point monitorOrigin = editorScreen.playerData.getMonitorOrigin((poly as CSliceGroupPoly).getSliceGroupData().settings.monitor);
                    (poly as CSliceGroupPoly).setOffset(new Point(panOffset.X + monitorOrigin.X * scale, panOffset.Y + monitorOrigin.Y * scale));
                }
                else if (poly is CSliceGroupFreeformPoly)
                {
                    // Freeform slice groups use the same monitor-relative offset as classic ones.
                    Point monitorOrigin = editorScreen.playerData.getMonitorOrigin((poly as CSliceGroupFreeformPoly).getSliceGroupData().settings.monitor);
                    (poly as CSliceGroupFreeformPoly).setOffset(new Point(panOffset.X + monitorOrigin.X * scale, panOffset.Y + monitorOrigin.Y * scale));
                }
                else if (poly is BasePoly && poly != controllerPoly)
                {
                    (poly as BasePoly).setOffset(new Point(panOffset.X, panOffset.Y));
                }
                else if (poly is BaseFreeformPoly && poly != controllerFreeformPoly)
                {
                    (poly as BaseFreeformPoly).setOffset(new Point(panOffset.X, panOffset.Y));
                }

                // Update scale.

                if (poly is BasePoly)
                {
                    (poly as BasePoly).setScale(scale);
                }

                // Scale goes to every poly, controllers included, even though controllers get no
                // offset of their own.
                if (poly is BaseFreeformPoly)
                {
                    (poly as BaseFreeformPoly).setScale(scale);
                }
            }

            // Update controller poly from controlled poly data

            if (controllerPoly != null)
            {
                // Controllers copy position from their controlled poly, so this must run after the
                // loop has given that poly its new offset and scale.
                controllerPoly.updateFromControlledPoly();
            }

            if (controllerFreeformPoly != null)
            {
                controllerFreeformPoly.updateFromControlledPoly();
            }

            // Update horz/vert axis.

            Canvas.SetLeft(horzLine, 0);
            // The horizontal axis runs along panOffset.Y and the vertical axis along panOffset.X,
            // marking data origin (0,0) across the full canvas size.
            Canvas.SetTop(horzLine, panOffset.Y);
            horzLine.Width = canvas.ActualWidth;
            Canvas.SetLeft(vertLine, panOffset.X);
            Canvas.SetTop(vertLine, 0);
            vertLine.Height = canvas.ActualHeight;

            // Update polys bounds.

            updatePolyBounds();
        }

        public void updateFreeformPolysFromData(CSliceGroupData notSliceGroupData)
        {
            // Pushes stored vertex data back into every freeform slice group poly except
            // notSliceGroupData; passing null skips none.
            foreach (UserControl poly in polyList)
            {
                if (poly is CSliceGroupFreeformPoly)
                {
                    // Vertices come from the group's first slice and four of them are read, so
                    // each group needs at least one slice with at least four vertices.
                    CSliceGroupData sliceGroupData = (poly as CSliceGroupFreeformPoly).getSliceGroupData();

                    if (sliceGroupData != notSliceGroupData)
                    {
                        // Clone vertices data.

                        PointCollection vertices = sliceGroupData[0].settings.getVertices();

                        (poly as CSliceGroupFreeformPoly).setPosition(vertices[0], vertices[1], vertices[2], vertices[3], false, GripType.gripNone);
                    }
                }
            }
        }

        public void alignSlicegroupPolysToMonitor(int number, Point oldMonitorOrigin)
        {
            // Snapshot of all slice vertices, taken before anything moves, so restoreSliceVertices
            // below can put a group back.
            editorScreen.playerData.storeSliceVertices();

            // Only slice groups assigned to monitor number are touched; all others keep their
            // current positions.
            foreach (UserControl poly in polyList)
            {
                // Reposition classic slices.

                if (poly is CSliceGroupPoly &&
                    (poly as CSliceGroupPoly).getSliceGroupData().settings.monitor == number)
                {
                    // Classic groups only need their screen offset recomputed from the monitor's
                    // current origin.
                    Point monitorOrigin = editorScreen.playerData.getMonitorOrigin(number);
                    (poly as CSliceGroupPoly).setOffset(new Point(panOffset.X + monitorOrigin.X * scale, panOffset.Y + monitorOrigin.Y * scale));
                }

                // Reposition freeform slices.

                if (poly is CSliceGroupFreeformPoly)
                {
                    // Freeform groups get the new offset and then have their vertex data checked
                    // against the old monitor origin.
                    CSliceGroupData sliceGroupData = (poly as CSliceGroupFreeformPoly).getSliceGroupData();

                    if (sliceGroupData.settings.monitor == number)
                    {
                        Point monitorOrigin = editorScreen.playerData.getMonitorOrigin(number);
                        (poly as CSliceGroupFreeformPoly).setOffset(new Point(panOffset.X + monitorOrigin.X * scale, panOffset.Y + monitorOrigin.Y * scale));

                        // Clone vertices data.

                        PointCollection vertices = sliceGroupData[0].settings.getVertices();

                        // wasChanged is filled in through ref; the snapshot is restored for this
                        // group only when the call returns true and reports a change, and then
                        // every freeform poly is reloaded from data.
                        bool wasChanged = false;
                        if (editorScreen.playerData.moveLockSliceGroupVertices(sliceGroupData, GripType.gripNone, vertices, oldMonitorOrigin, ref wasChanged))
                        {
                            if (wasChanged)
                                editorScreen.playerData.restoreSliceVertices(sliceGroupData);

                            // Null reloads all freeform polys, including those on other monitors.
                            updateFreeformPolysFromData(null);
                        }
                    }
                }
            }
        }

        public void alignSlicegroupPolyToMonitor(CSliceGroupPoly poly)
        {
            // Same monitor-relative offset rule that refresh applies to classic slice groups, for
            // one poly.
            Point monitorOrigin = editorScreen.playerData.getMonitorOrigin(poly.getSliceGroupData().settings.monitor);
            poly.setOffset(new Point(panOffset.X + monitorOrigin.X * scale, panOffset.Y + monitorOrigin.Y * scale));
        }

        public void alignSlicegroupPolyToMonitor(CSliceGroupFreeformPoly poly)
        {
            // Freeform overload of the same offset rule.
            Point monitorOrigin = editorScreen.playerData.getMonitorOrigin(poly.getSliceGroupData().settings.monitor);
            poly.setOffset(new Point(panOffset.X + monitorOrigin.X * scale, panOffset.Y + monitorOrigin.Y * scale));
        }

        public void updatePolyBounds()
        {
            // Refresh poly bounds viz.
            polyBounds.Visibility = showPolyBounds && polyList.Count > 1 ? Visibility.Visible : Visibility.Hidden;
            // Both corner labels follow the rectangle, which shows only when bounds are enabled
            // and polyList has more than one entry, counting controller polys.
            polyBoundsTL.Visibility = polyBounds.Visibility;
            polyBoundsBR.Visibility = polyBounds.Visibility;

            if (showPolyBounds)
            { 
                // Union of outputs and monitors only; slice groups, slice sources and overlay
                // media are left out.
                Bounds newBounds = getBounds(true, true, false, false, false);

                // Data bounds are converted to screen: with panOffset (10,10), scale 0.5, left
                // 100, top 40 and width 200, the rectangle sits at (60,30) and is 100 wide.
                Canvas.SetLeft(polyBounds, panOffset.X + newBounds.left * scale);
                Canvas.SetTop(polyBounds, panOffset.Y + newBounds.top * scale);
                polyBounds.Width = newBounds.width() * scale;
                polyBounds.Height = newBounds.height() * scale;

                // Corner labels show rounded data coordinates, not screen ones.
                polyBoundsTL.Content = Math.Round(newBounds.left).ToString() + "," + Math.Round(newBounds.top).ToString();
                // The top-left label is placed with its right edge 5 units left of the rectangle,
                // using the label's ActualWidth from the last layout pass.
                Canvas.SetLeft(polyBoundsTL, Canvas.GetLeft(polyBounds) - polyBoundsTL.ActualWidth - 5);
                Canvas.SetTop(polyBoundsTL, Canvas.GetTop(polyBounds));

                polyBoundsBR.Content = Math.Round(newBounds.right).ToString() + "," + Math.Round(newBounds.bottom).ToString();
                Canvas.SetLeft(polyBoundsBR, Canvas.GetLeft(polyBounds) + polyBounds.Width + 5);
                // The bottom-right label sits 5 units right of the rectangle with its bottom edge
                // on the rectangle's bottom.
                Canvas.SetTop(polyBoundsBR, Canvas.GetTop(polyBounds) + polyBounds.Height - polyBoundsBR.ActualHeight);

                // Slice sources are drawn from the bounds' top-left, so when that corner moves
                // they are re-offset here before the field is replaced.
                if (bounds.left != newBounds.left ||
                    bounds.top != newBounds.top)
                {
                    // Update slice sources to match bounds.

                    foreach (UserControl poly in polyList)
                    {
                        if (poly is CSliceSourcePoly)
                        {
                            (poly as CSliceSourcePoly).setOffset(new Point(panOffset.X + newBounds.left * scale, panOffset.Y + newBounds.top * scale));
                        }
                    }
                }

                // Stored only while bounds are shown, which is why other canvases keep (0,0,0,0).
                bounds = newBounds;
            }
        }

        public bool spaceKeyDown()
        {
            // Prevent space getting trapped by text editing controls.

            if (Keyboard.FocusedElement is TextBox ||
                Keyboard.FocusedElement is CheckBox)
                return false;

            // Pan mode starts only when the pointer is strictly inside the canvas's current size;
            // a point exactly on an edge does not count.
            Point relativeMousePoint = Mouse.GetPosition(canvas);

            if (relativeMousePoint.X > 0 &&
                relativeMousePoint.Y > 0 &&
                relativeMousePoint.X < canvas.ActualWidth &&
                relativeMousePoint.Y < canvas.ActualHeight)
            {
                // If pan mode is already on, it is not re-entered but the call still returns true.
                if (!panMode)
                {
                    enablePanMode(true);
                    // Keyboard focus moves to this control for the duration of the pan.
                    this.Focus();
                }

                return true;
            }
            else
                return false;
        }

        private void enablePanMode(bool enabled)
        {
            // The flag is set before the branches so mouse handlers see the new mode at once.
            panMode = enabled;

            if (panMode)
            {
                // OverrideCursor applies application-wide, so the pan cursor shows everywhere
                // until it is reset to null on exit.
                Mouse.OverrideCursor = Cursors.ScrollAll;

                foreach (UserControl poly in polyList)
                {
                    // Disabled polys ignore input, so presses during panning reach the canvas
                    // handlers instead of grabbing a poly.
                    poly.IsEnabled = false;
                }

                // Polling the space key starts here; pan mode ends when timerMonitorSpaceKeyProc
                // sees the key released.
                timerMonitorSpaceKey.Start();
            }
            else
            {
                // The timer stops first so no further polls call back into this method.
                timerMonitorSpaceKey.Stop();
                Mouse.OverrideCursor = null;

                foreach (UserControl poly in polyList)
                {
                    poly.IsEnabled = true;
                }
            }
        }

        public void removePolys()
        {
            foreach (UserControl poly in polyList)
            {
                // Polys leave both the canvas children and the list, and the controller references
                // are cleared, so the next addControllers builds new controllers.
                canvas.Children.Remove(poly);
            }

            controllerPoly = null;
            controllerFreeformPoly = null;
            polyList.Clear();
        }

        public void bringPolyBoundsToFront()
        {
            if (boundsStyle == BoundsStyle.bsBorder &&
                showPolyBounds)
            {
                // Every child goes to z 1 and the bounds rectangle to z 2, drawing the rectangle
                // above every poly; done only for the border style with bounds shown.
                foreach (var child in canvas.Children)
                {
                    Panel.SetZIndex((UIElement)child, 1);
                }

                Panel.SetZIndex(polyBounds, 2);
            }
        }

        public void setBoundsStyle()
        {
            // Only the block style changes anything here; other styles keep the XAML defaults.
            if (boundsStyle == BoundsStyle.bsBlock)
            {
                // The area outside the bounds takes the outside colour, while the bounds area
                // loses its border and is filled with a tiled image.
                canvas.Background = CThemes.getColourOutsideBounds();
                polyBounds.Stroke = null;

                var visualBrush = new ImageBrush
                {
                    ImageSource = (ImageSource)FindResource("Theme.Canvas.Tile")
                };

                polyBounds.Fill = visualBrush;
                visualBrush.Stretch = Stretch.Fill;
                visualBrush.TileMode = TileMode.Tile;

                // An absolute 16 by 16 viewport makes each tile 16 units square whatever the
                // rectangle's size, and the 0..1 viewbox maps the whole image into each tile.
                visualBrush.ViewportUnits = BrushMappingMode.Absolute;
                visualBrush.Viewport = new Rect(0, 0, 16, 16);
                visualBrush.Viewbox = new Rect(0, 0, 1, 1);
            }
        }

        public void showSliceSources(bool show)
        {
            // Only slice source polys change; Hidden keeps their layout space.
            foreach (UserControl poly in polyList)
            {
                if (poly is CSliceSourcePoly)
                {
                    (poly as CSliceSourcePoly).Visibility = (show ? Visibility.Visible : Visibility.Hidden);
                }
            }
        }

        public void setSlicesFade(CSliceSourceData sliceSource)
        {
            // Every slice source and slice group not belonging to sliceSource is faded; a slice
            // group is judged by the source of its first slice.
            foreach (UserControl poly in polyList)
            {
                if (poly is CSliceSourcePoly)
                {
                    (poly as CSliceSourcePoly).setFaded((poly as CSliceSourcePoly).getSliceSourceData() != sliceSource);
                }

                if (poly is CSliceGroupPoly)
                {
                    (poly as CSliceGroupPoly).setFaded((poly as CSliceGroupPoly).getSliceGroupData()[0].sliceSource != sliceSource);
                }

                if (poly is CSliceGroupFreeformPoly)
                {
                    (poly as CSliceGroupFreeformPoly).setFaded((poly as CSliceGroupFreeformPoly).getSliceGroupData()[0].sliceSource != sliceSource);
                }
            }
        }

        public void toggleSlices(bool slices)
        {
            // The toggle's look is updated first so it matches the mode applied below.
            slicesToggle.setSelected(slices);

            // With slices true, outputs and monitors become non-interactive while slice polys
            // become interactive and unfaded; with false it reverses, and slice polys are also
            // shown faded.
            foreach (UserControl poly in polyList)
            {
                if (poly is COutputPoly) (poly as COutputPoly).setInteractive(!slices, false);
                if (poly is CMonitorPoly) (poly as CMonitorPoly).setInteractive(!slices, false);
                if (poly is CSliceSourcePoly) (poly as CSliceSourcePoly).setInteractive(slices, !slices);
                if (poly is CSliceGroupPoly) (poly as CSliceGroupPoly).setInteractive(slices, !slices);
                if (poly is CSliceGroupFreeformPoly) (poly as CSliceGroupFreeformPoly).setInteractive(slices, !slices);
            }

            // Selections are cleared because the set of selectable polys has just changed.
            editorScreen.deselectAllPolys(null);
            editorScreen.updateControlVisibility();

            // The canvas context menu follows the mode, so right clicks offer slice commands only
            // while slices are active.
            if (canvasType == CanvasType.ctOutputs)
                canvas.ContextMenu = slices ? sliceSourceContextMenu : outputContextMenu;

            if (canvasType == CanvasType.ctMonitors)
                canvas.ContextMenu = slices ? sliceGroupContextMenu : monitorContextMenu;

            // Repopulate poly list selector if it currently shows this canvas.

            if (canvasType == CanvasType.ctOutputs && editorScreen.polyListSelector.isSourceOutputsWorkCanvas())
                editorScreen.polyListSelector.populate();

            // The list selector is rebuilt only when it currently shows this canvas: the outputs
            // canvas when the selector reports outputs as its source, the monitors canvas
            // otherwise.
            if (canvasType == CanvasType.ctMonitors && !editorScreen.polyListSelector.isSourceOutputsWorkCanvas())
                editorScreen.polyListSelector.populate();
        }

        private void timerMonitorSpaceKeyProc()
        {
            // A zero result from GetAsyncKeyState is taken as the space key being up.
            if (GetAsyncKeyState(VK_SPACE) == 0)
            {
                // Elapsed runs off the UI thread, so leaving pan mode, which touches the cursor
                // and the polys, is marshalled to the dispatcher thread and this call waits for
                // it.
                Dispatcher.Invoke(() =>
                {
                    // Exit pan mode.

                    enablePanMode(false);
                });
            }
        }

        public void zoomToFitOnNextChange()
        {
            // Defers the fit to the next layout pass, when the canvas size is known.
            zoomToFitOnLayoutChange = true;
        }

        public void zoomToFit()
        {
            // Default
            scale = CConfigs.ScaleDefault;
            // These defaults stay in place when there is nothing with positive width and height to
            // fit.
            panOffset.X = CConfigs.DefPanOffset.X;
            panOffset.Y = CConfigs.DefPanOffset.Y;

            // Calculate new scale for zoom to fit

            Bounds bounds = getBounds(true, true, true, true, true);
            
            // All poly types count here; zero width or height, as on an empty canvas whose bounds
            // are all zero, keeps the defaults and avoids dividing by zero. The local bounds hides
            // the field, which this method leaves unchanged.
            if (bounds.width() > 0 && bounds.height() > 0)
            {
                // The 30-unit margin is applied on both sides, horizontally as well as vertically.
                double topBottomMargin = 30;

                // Width fit first, then centring: a 1000x600 canvas and 1880x1000 bounds at origin
                // give scale 940/1880 = 0.5 and panOffset (30,50); content spans 50..550
                // vertically, inside 30..570, so this fit is kept.
                scale = Math.Max(scaleMin, (canvas.ActualWidth - topBottomMargin * 2) / bounds.width());
                panOffset.X = (canvas.ActualWidth - (bounds.width() * scale)) / 2 - (bounds.left * scale);
                panOffset.Y = (canvas.ActualHeight - (bounds.height() * scale)) / 2 - (bounds.top * scale);

                // Check if it clipped vertically to zoom to fit height instead?

                if (panOffset.Y + bounds.bottom * scale > canvas.ActualHeight - topBottomMargin ||
                    panOffset.Y + bounds.top * scale < topBottomMargin)
                {
                     // Height fit when the width fit overflows: 1000x1000 bounds on that canvas
                     // first give scale 0.94 and panOffset.Y -170, past the top margin, so scale
                     // becomes 540/1000 = 0.54 with panOffset (230,30).
                     scale = Math.Max(scaleMin, (canvas.ActualHeight - topBottomMargin * 2) / bounds.height());
                     panOffset.X = (canvas.ActualWidth - (bounds.width() * scale)) / 2 - (bounds.left * scale);
                     panOffset.Y = (canvas.ActualHeight - (bounds.height() * scale)) / 2 - (bounds.top * scale);
                }
            }

            // Update widget if work canvas is active

            if (editorScreen.GetCanvas().getCanvasType() == this.canvasType)
            {
                // The slider's range is updated only when this canvas is the editor's current one.
                owner.zoomSlider.updateRange(this);
            }

            // Update canvas visuals

            refresh();
        }

        public void zoomToBounds(double newScale)
        {
            // Get selected poly and genuine data bounds.

            Bounds bounds = null;

            // The data centre of the selected poly's bounds, or of all polys when the selection is
            // neither poly kind, is held at its current screen position while the scale changes.
            if (editorScreen.selectedPoly is BasePoly)
            {
                bounds = (editorScreen.selectedPoly as BasePoly).getDataBounds();
            }
            else if (editorScreen.selectedPoly is BaseFreeformPoly)
            {
                bounds = (editorScreen.selectedPoly as BaseFreeformPoly).getDataBounds();
            }
            else
            {
                bounds = getBounds(true, true, true, true, true);
            }

            // Zoom to this point.

            zoomToPoint(new Point(bounds.left + bounds.width() / 2, bounds.top + bounds.height() / 2), newScale);
        }

        private void zoomToPoint(Point workCanvasPoint, double newScale)
        {
            // Calculate the old/new mouse points offset relative to origin.

            double oldScale = scale;
            // panOffset ends up increased by point * (oldScale - newScale), leaving the point's
            // screen position unchanged: point (100,50), panOffset (10,10) and scale 1 to 2 give
            // panOffset (-90,-40), and the point stays at screen (110,60).
            scale = newScale;

            Point newMousePoint = new Point(0, 0);
            newMousePoint.X = workCanvasPoint.X + workCanvasPoint.X * (oldScale - scale);
            newMousePoint.Y = workCanvasPoint.Y + workCanvasPoint.Y * (oldScale - scale);

            // Change origin by the offset delta of mouse points.

            panOffset.X -= workCanvasPoint.X - newMousePoint.X;
            panOffset.Y -= workCanvasPoint.Y - newMousePoint.Y;

            // refresh pushes the new scale and offset to every poly and redraws the axes and
            // bounds.
            refresh();
        }

        public double getNewScaleValue(bool _in)
        {
            double newScale = scale;

            // At the limit in the requested direction the current scale is returned unchanged,
            // which callers compare against scale to skip the zoom.
            if ((!_in && scale != scaleMin) ||
                (_in && scale != scaleMax))
            {
                if (_in)
                {
                    // One step multiplies or divides by ScaleMult and then clamps, so the last
                    // step lands exactly on scaleMax or scaleMin.
                    newScale *= CConfigs.ScaleMult;
                    if (newScale > scaleMax) newScale = scaleMax;
                }
                else
                {
                    newScale /= CConfigs.ScaleMult;
                    if (newScale < scaleMin) newScale = scaleMin;
                }
            }

            return newScale;
        }

        public Bounds getBounds(bool useOutputs = true, bool useMonitors = true, bool useSliceGroups = false, bool useSliceSources = false, bool useOverlayMedia = false)
        {
            // With no matching poly the result is (0,0,0,0); the first matching poly's bounds seed
            // the union and later ones widen it edge by edge.
            Bounds bounds = new Bounds(0, 0, 0, 0);
            bool bFirstBounds = true;

            foreach (UserControl poly in polyList)
            {
                // By default only outputs and monitors count; the flags add slice groups (classic
                // and freeform), slice sources and overlay media.
                if ((useOutputs && poly is COutputPoly) ||
                    (useMonitors && poly is CMonitorPoly) ||
                    (useSliceGroups && (poly is CSliceGroupPoly || poly is CSliceGroupFreeformPoly)) ||
                    (useSliceSources && poly is CSliceSourcePoly) ||
                    (useOverlayMedia && poly is COverlayMediaPoly))
                {

                    Bounds polyBounds = null;

                        if (poly is BasePoly)
                            polyBounds = (poly as BasePoly).getDataBounds();

                        if (poly is BaseFreeformPoly)
                            polyBounds = (poly as BaseFreeformPoly).getDataBounds();

                        // A poly of neither base type leaves polyBounds null and is skipped.
                        if (polyBounds != null)
                        {
                            if (bFirstBounds)
                            {
                                bounds = polyBounds;
                                bFirstBounds = false;
                            }
                            else
                            {
                                bounds.left = Math.Min(bounds.left, polyBounds.left);
                                bounds.right = Math.Max(bounds.right, polyBounds.right);
                                bounds.top = Math.Min(bounds.top, polyBounds.top);
                                bounds.bottom = Math.Max(bounds.bottom, polyBounds.bottom);
                            }
                        }
                }
            }

            return bounds;
        }

        //
        // Polys
        //

        public void addOutput(COutputData outputData, bool interactive = true, bool faded = false)
        {
            // The new poly is appended to polyList with its callbacks and the output menu; it is
            // not added to canvas.Children here.
            var poly = new COutputPoly(this, outputData);

            poly.changedCallback += onPolyChanged;
            poly.resizeRotateCallback += onResizedRotated;
            poly.movedCallback += onMoved;

            poly.ContextMenu = outputContextMenu;
            // The interactive and faded flags are passed straight through to the poly.
            poly.setInteractive(interactive, faded);
            polyList.Add(poly);
        }

        public void selectOutput(int index)
        {
            // index counts only output polys, in polyList order; an out-of-range index selects
            // nothing.
            int idx = 0;
            foreach (BasePoly poly in polyList)
            {
                if (poly is COutputPoly)
                {
                    if (idx == index)
                    {
                        // After selecting, onChanged is raised on the poly with no grip.
                        poly.setSelected(true);
                        poly.onChanged(GripType.gripNone);
                        break;
                    }
                    else
                        idx++;
                }
            }
        }

        public COverlayMediaPoly addOverlayMedia(COverlayMedia media)
        {
            var poly = new COverlayMediaPoly(this, media);

            // Media given.

            if (!string.IsNullOrEmpty(media.file))
            {
                // Widget configs are looked up in the widgets directory and other files in the
                // media directory, joined by plain concatenation with no separator added; an empty
                // file name skips SetFile.
                string fullMediaPath =
                    (BraraRia.Utils.IsWidgetConfig(media.file) ? CConfigs.projectWidgetsDir : CConfigs.projectMediaDir) +
                    media.file;

                poly.SetFile(fullMediaPath);
            }

            // Callbacks and context menu.

            poly.changedCallback += onPolyChanged;
            poly.resizeRotateCallback += onResizedRotated;
            poly.movedCallback += onMoved;

            // Unlike addOutput, no setInteractive call is made; the poly is returned so the caller
            // can keep working with it.
            poly.ContextMenu = overlayMediaContextMenu;
            polyList.Add(poly);

            return poly;
        }

        public void selectOverlayMedia(int index)
        {
            // index counts only overlay media polys, in polyList order; out of range selects
            // nothing.
            int idx = 0;
            foreach (BasePoly poly in polyList)
            {
                if (poly is COverlayMediaPoly)
                {
                    if (idx == index)
                    {
                        poly.setSelected(true);
                        poly.onChanged(GripType.gripNone);
                        break;
                    }
                    else
                        idx++;
                }
            }
        }
        public void selectOverlayMedia(string mediaName)
        {
            // Selects the first overlay media poly whose media name equals mediaName under ordinal
            // string comparison.
            foreach (BasePoly poly in polyList)
            {
                if (poly is COverlayMediaPoly &&
                    (poly as COverlayMediaPoly).getMedia().name == mediaName)
                {
                    poly.setSelected(true);
                    poly.onChanged(GripType.gripNone);
                    break;
                }
            }
        }

        public void addSliceSource(CSliceSourceData sliceSourceData)
        {
            // Slice source polys take the slice source menu; refresh and updatePolyBounds later
            // offset them by the bounds' top-left.
            var poly = new CSliceSourcePoly(this, sliceSourceData);

            // Callbacks and context menu.

            poly.changedCallback += onPolyChanged;
            poly.resizeRotateCallback += onResizedRotated;
            poly.movedCallback += onMoved;

            poly.ContextMenu = sliceSourceContextMenu;
            polyList.Add(poly);
        }

        /// <summary>
        /// index counts only slice source polys, in polyList order.
        /// </summary>
        public void selectSliceSource(int index)
        {
            int idx = 0;
            foreach (BasePoly poly in polyList)
            {
                if (poly is CSliceSourcePoly)
                {
                    if (idx == index)
                    {
                        poly.setSelected(true);
                        poly.onChanged(GripType.gripNone);
                        break;
                    }
                    else
                        idx++;
                }
            }
        }

        public void addMonitor(CMonitorData monitorData)
        {
            // Monitor polys take the monitor menu and are included in getBounds by default.
            var poly = new CMonitorPoly(this, monitorData);

            // Callbacks and context menu.

            poly.changedCallback += onPolyChanged;
            poly.resizeRotateCallback += onResizedRotated;
            poly.movedCallback += onMoved;

            poly.ContextMenu = monitorContextMenu;
            polyList.Add(poly);
        }

        public void selectMonitor(int index)
        {
            int idx = 0;
            // index counts only monitor polys, in polyList order.
            foreach (BasePoly poly in polyList.OfType<BasePoly>())
            {
                if (poly is CMonitorPoly)
                {
                    if (idx == index)
                    {
                        poly.setSelected(true);
                        poly.onChanged(GripType.gripNone);
                        break;
                    }
                    else
                        idx++;
                }
            }
        }

        public CSliceGroupPoly addSliceGroup(CSliceGroupData sliceGroupData)
        {
            // The poly is returned so remakeSliceGroup can move it into the old poly's slot.
            var poly = new CSliceGroupPoly(this, sliceGroupData);

            // Callbacks and context menu.

            poly.changedCallback += onPolyChanged;
            poly.resizeRotateCallback += onResizedRotated;
            poly.movedCallback += onMoved;

            poly.ContextMenu = sliceGroupContextMenu;
            polyList.Add(poly);

            return poly;
        }

        public CSliceGroupFreeformPoly addFreeformSliceGroup(CSliceGroupData sliceGroupData)
        {
            // Freeform variant of addSliceGroup, sharing the slice group menu.
            var poly = new CSliceGroupFreeformPoly(this, sliceGroupData);

            // Callbacks and context menu.

            poly.changedCallback += onPolyChanged;
            poly.resizeRotateCallback += onResizedRotated;
            poly.movedCallback += onMoved;

            poly.ContextMenu = sliceGroupContextMenu;
            polyList.Add(poly);

            return poly;
        }

        public UserControl remakeSliceGroup(UserControl oldPoly)
        {
            CSliceGroupData sliceGroupData = null;

            if (oldPoly is CSliceGroupPoly)
            {
                sliceGroupData = (oldPoly as CSliceGroupPoly).getSliceGroupData();
            }

            if (oldPoly is CSliceGroupFreeformPoly)
            {
                sliceGroupData = (oldPoly as CSliceGroupFreeformPoly).getSliceGroupData();
            }

            // Data is found only for the two slice group types; anything else, or a coordsMode
            // matching neither branch, returns oldPoly unchanged.
            if (sliceGroupData != null)
            {
                UserControl _newPoly = null;

                // The first slice's coordsMode picks classic or freeform, and the new poly is
                // linked to the existing controller because addControllers only links polys
                // present when it ran.
                if (sliceGroupData[0].settings.coordsMode == CConfigs.CoordsMode.cmClassic)
                {
                    _newPoly = addSliceGroup(sliceGroupData);
                    (_newPoly as BasePoly).setControllerPoly(controllerPoly);
                }

                if (sliceGroupData[0].settings.coordsMode == CConfigs.CoordsMode.cmFreeform)
                {
                    _newPoly = addFreeformSliceGroup(sliceGroupData);
                    (_newPoly as BaseFreeformPoly).setControllerPoly(controllerFreeformPoly);
                }

                if (_newPoly != null)
                {
                    // Swap in place in canvas children from the list
                    {
                        // Find old poly in canvas children.

                        int oldPolyCanvasChildIndex = canvas.Children.IndexOf(oldPoly);

                        // Old poly is removed first, then the new one if it is already a child,
                        // shifting the slot when it sat earlier: in [A,N,B,O], removing O at 3 and
                        // N at 1 gives [A,B] and insertion at 2 gives [A,B,N]. If the old poly is
                        // not a child, the new one is not put on the canvas.
                        if (oldPolyCanvasChildIndex != -1)
                        {
                            // Remove old poly.

                            canvas.Children.RemoveAt(oldPolyCanvasChildIndex);

                            // Find new poly, and remove it.

                            int newPolyCanvasChildIndex = canvas.Children.IndexOf(_newPoly);

                            if (newPolyCanvasChildIndex != -1)
                            {
                                canvas.Children.RemoveAt(newPolyCanvasChildIndex);

                                if (newPolyCanvasChildIndex < oldPolyCanvasChildIndex)
                                    oldPolyCanvasChildIndex--;
                            }

                            // Insert new poly.

                            canvas.Children.Insert(oldPolyCanvasChildIndex, _newPoly);
                        }
                    }

                    {
                        // Find old poly in poly list.

                        int oldPolyListIndex = polyList.IndexOf(oldPoly);

                        // The same swap in polyList, where the add call appended the new poly at
                        // the end; if the old poly is not in the list, the new poly simply stays
                        // appended.
                        if (oldPolyListIndex != -1)
                        {
                            // Replace old poly.

                            polyList.RemoveAt(oldPolyListIndex);

                            // Find new poly, and remove it.

                            int newPolyListIndex = polyList.IndexOf(_newPoly);

                            if (newPolyListIndex != -1)
                            {
                                polyList.RemoveAt(newPolyListIndex);

                                if (newPolyListIndex < oldPolyListIndex)
                                    oldPolyListIndex--;
                            }

                            polyList.Insert(oldPolyListIndex, _newPoly);
                        }
                    }

                    // The caller receives the replacement and should use it in place of oldPoly
                    // from now on.
                    return _newPoly;
                }
            }

            return oldPoly;
        }

        public void selectSliceGroup(int index)
        {
            // Classic and freeform slice groups share one counter, so index follows their combined
            // order in polyList.
            int idx = 0;
            foreach (UserControl poly in polyList)
            {
                if (poly is CSliceGroupPoly)
                {
                    if (idx == index)
                    {
                        (poly as CSliceGroupPoly).setSelected(true);
                        (poly as CSliceGroupPoly).onChanged(GripType.gripNone);
                        break;
                    }
                    else
                        idx++;
                }

                if (poly is CSliceGroupFreeformPoly)
                {
                    if (idx == index)
                    {
                        (poly as CSliceGroupFreeformPoly).setSelected(true);
                        (poly as CSliceGroupFreeformPoly).onChanged(GripType.gripNone);
                        break;
                    }
                    else
                        idx++;
                }
            }
        }

        public void addControllers()
        {
            // Classic controller.
            
            if (controllerPoly == null)
            {
                // Created only once; later calls keep the existing controllers and their links.
                controllerPoly = new CControllerPoly(this);

                controllerPoly.resizeRotateCallback += onResizedRotated;
                controllerPoly.movedCallback += onMoved;

                // The controller starts hidden.
                controllerPoly.Visibility = Visibility.Hidden;

                // Drag and drop is wired only when the canvas itself allows drop.
                if (AllowDrop)
                {
                    controllerPoly.AllowDrop = true;

                    controllerPoly.DragOver += (s, e) =>
                    {
                        // DragOver is always marked handled, and forwarded only when the
                        // controlled poly is overlay media.
                        if (controllerPoly != null)
                        {
                            // Forward data through.

                            if (controllerPoly.getControlledPoly() is COverlayMediaPoly)
                            {
                                (controllerPoly.getControlledPoly() as COverlayMediaPoly).OnDragOver(s, e);
                            }
                        }

                        e.Handled = true;
                    };

                    // Drop is marked handled only when it was forwarded to an overlay media poly.
                    controllerPoly.Drop += (s, e) =>
                    {
                        if (controllerPoly != null)
                        {
                            // Forward data through.

                            if (controllerPoly.getControlledPoly() is COverlayMediaPoly)
                            {
                                (controllerPoly.getControlledPoly() as COverlayMediaPoly).OnDrop(s, e);

                                e.Handled = true;
                            }
                        }
                    };
                }

                // Double clicks are forwarded, and marked handled, only for an overlay media
                // controlled poly.
                controllerPoly.MouseDoubleClick += (s, e) =>
                {
                    if (controllerPoly != null)
                    {
                        // Forward data through.

                        if (controllerPoly.getControlledPoly() is COverlayMediaPoly)
                        {
                            (controllerPoly.getControlledPoly() as COverlayMediaPoly).OnDoubleClick(s, e);

                            e.Handled = true;
                        }
                    }
                };

                // The controller joins polyList, then each other BasePoly present now is linked to
                // it; polys added later have to be linked by the caller, as remakeSliceGroup does.
                polyList.Add(controllerPoly);
			
				// Map other polys to controller.

				foreach (UserControl poly in polyList)
				{
					if (poly != controllerPoly && poly is BasePoly)
					{
						(poly as BasePoly).setControllerPoly(controllerPoly);
					}
				}
			}

            // Freeform controller.

            if (controllerFreeformPoly == null)
            {
                // Freeform controller: created once and hidden, with its callbacks wired like the
                // classic one.
                controllerFreeformPoly = new CControllerFreeformPoly(this);

                controllerFreeformPoly.resizeRotateCallback += onResizedRotated;
                controllerFreeformPoly.movedCallback += onMoved;

                controllerFreeformPoly.Visibility = Visibility.Hidden;

                if (AllowDrop)
                {
                    controllerFreeformPoly.AllowDrop = true;

                    controllerFreeformPoly.DragOver += (s, e) =>
                    {
                        // Freeform drag-over is always marked handled; its drop and double-click
                        // handlers do nothing.
                        e.Handled = true;
                    };

                    controllerFreeformPoly.Drop += (s, e) =>
                    {
                    };
                }

                controllerFreeformPoly.MouseDoubleClick += (s, e) =>
                {
                };

                // Joins polyList, then every BaseFreeformPoly present now is linked to it.
                polyList.Add(controllerFreeformPoly);

                // Map other polys to controller.

				foreach (UserControl poly in polyList)
				{
					if (poly != controllerFreeformPoly && poly is BaseFreeformPoly)
					{
						(poly as BaseFreeformPoly).setControllerPoly(controllerFreeformPoly);
					}
				}
			}
		}

        public void updateControllerPoly()
        {
            // Each controller re-reads its controlled poly's position; a missing controller is
            // skipped.
            if(controllerPoly != null) controllerPoly.updateFromControlledPoly();
            if(controllerFreeformPoly != null) controllerFreeformPoly.updateFromControlledPoly();
        }

        public void onPolyChanged(UserControl _poly)
        {
            // Handle change events on polys.

            if (editorScreen != null)
            {
                // The editor hears about every change, tagged with this canvas's type.
                editorScreen.onPolyChanged(canvasType, _poly);
            }

            // The bounds rectangle is recomputed here only when the changed poly is an output.
            if (_poly is COutputPoly)
            {
                updatePolyBounds();
            }

            // The zoom slider range is refreshed after any poly change.
            owner.zoomSlider.updateRange(this);
        }

        public void onMoved(UserControl _poly, Point mousePoint)
        {
            // Moving a controller poly acts on its controlled poly.

            if (_poly is CControllerPoly)
                _poly = (_poly as CControllerPoly).getControlledPoly();

            // A move on either controller is treated as a move of the poly it controls.
            if (_poly is CControllerFreeformPoly)
                _poly = (_poly as CControllerFreeformPoly).getControlledPoly();

            // Moving slicegroups with lock coords still in monitor.

            if (_poly is CSliceGroupPoly)
            {
                // Moved slice groups are passed, with their monitor's origin, to the editor, which
                // keeps them aligned to that monitor.
                Point monitorOrigin = editorScreen.playerData.getMonitorOrigin((_poly as CSliceGroupPoly).getSliceGroupData().settings.monitor);
                editorScreen.moveSliceGroupPolyToMonitor(_poly as CSliceGroupPoly, monitorOrigin);
            }

            if (_poly is CSliceGroupFreeformPoly)
            {
                Point monitorOrigin = editorScreen.playerData.getMonitorOrigin((_poly as CSliceGroupFreeformPoly).getSliceGroupData().settings.monitor);
                editorScreen.moveSliceGroupPolyToMonitor(_poly as CSliceGroupFreeformPoly, monitorOrigin);
            }

            // Each finished move records one history entry and refreshes the menu buttons;
            // onResizedRotated does the same for resizes and rotations.
            editorScreen.history.add();
            editorScreen.menuButtons.update(editorScreen);
        }

        public void onResizedRotated(UserControl _poly)
        {
            editorScreen.history.add();
            editorScreen.menuButtons.update(editorScreen);
        }

        public Point getPanOffset()
        {
            // Point is a value type, so the caller gets a copy and changing it does not pan the
            // canvas.
            return panOffset;
        }

        public double getScale()
        {
            return scale;
        }

        public CPlayerData getPlayerData()
        {
            return editorScreen.playerData;
        }

        /// <summary>
        /// Returns the live list, not a copy, so changes affect what refresh and the select methods
        /// see.
        /// </summary>
        public List<UserControl> getPolyList()
        {
            return polyList;
        }

        public void selectOutputPoly(COutputData outputData)
        {
            foreach (BasePoly poly in polyList)
            {
                // Matches by reference and only selects; unlike selectOutput(int), no onChanged is
                // raised.
                if (poly is COutputPoly && (poly as COutputPoly).getOutputData() == outputData)
                {
                    poly.setSelected(true);
                    break;
                }
            }
        }

        public void selectOverlayPoly(COverlayMedia media)
        {
            foreach (BasePoly poly in polyList)
            {
                // Matches the overlay media by reference and selects the first hit only.
                if (poly is COverlayMediaPoly && (poly as COverlayMediaPoly).getMedia() == media)
                {
                    poly.setSelected(true);
                    break;
                }
            }
        }

        public void selectMonitorPoly(CMonitorData monitorData)
        {
            foreach (BasePoly poly in polyList)
            {
                // Matches the monitor data by reference and selects the first hit only.
                if (poly is CMonitorPoly && (poly as CMonitorPoly).getMonitorData() == monitorData)
                {
                    poly.setSelected(true);
                    break;
                }
            }
        }

        public void selectSliceGroupPoly(CSliceGroupData sliceGroupData)
        {
            foreach (UserControl poly in polyList)
            {
                // Classic and freeform slice groups are both matched by data reference; the first
                // hit wins.
                if (poly is CSliceGroupPoly && (poly as CSliceGroupPoly).getSliceGroupData() == sliceGroupData)
                {
                    (poly as CSliceGroupPoly).setSelected(true);
                    break;
                }

                if (poly is CSliceGroupFreeformPoly && (poly as CSliceGroupFreeformPoly).getSliceGroupData() == sliceGroupData)
                {
                    (poly as CSliceGroupFreeformPoly).setSelected(true);
                    break;
                }
            }
        }

        public void selectMediaPoly(COverlayMedia media)
        {
            foreach (BasePoly poly in polyList)
            {
                // Same reference match on media as selectOverlayPoly.
                if (poly is COverlayMediaPoly && (poly as COverlayMediaPoly).getMedia() == media)
                {
                    poly.setSelected(true);
                    break;
                }
            }
        }
        
        public CanvasType getCanvasType()
        {
            return canvasType;
        }

        public double getSmallestPolyDataSize()
        {
            // Starts at the configured maximum and takes the smaller of each non-controller poly's
            // width and height; the result is raised to at least PolyMinSize, and with no such
            // polys it stays at PolyMaxSize unless that is below the minimum.
            double polyDataSize = CConfigs.PolyMaxSize;

            foreach (UserControl poly in polyList)
            {
                if (poly != controllerPoly && poly != controllerFreeformPoly)
                {
                    if (poly is BasePoly)
                    {
                        Bounds bounds = (poly as BasePoly).getDataBounds();

                        double width = bounds.width();
                        double height = bounds.height();

                        if (width < polyDataSize) polyDataSize = width;
                        if (height < polyDataSize) polyDataSize = height;
                    }

                    if (poly is BaseFreeformPoly)
                    {
                        Bounds bounds = (poly as BaseFreeformPoly).getDataBounds();

                        double width = bounds.width();
                        double height = bounds.height();

                        if (width < polyDataSize) polyDataSize = width; ;
                        if (height < polyDataSize) polyDataSize = height;
                    }
                }
            }

            return Math.Max(CConfigs.PolyMinSize, polyDataSize);
        }

        public void setSelectedIndicator(bool visible, bool selected)
        {
            // Collapsed removes these elements from layout entirely when not shown.
            canvasSelected.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            rctSelected.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
            rctUnselected.Visibility = !selected ? Visibility.Visible : Visibility.Collapsed;
        }

        public bool isAnyPolyFocused()
        {
            // controllerPoly is dereferenced without a null check, so addControllers must have run
            // before this is called.
            if (controllerPoly.IsFocused) return true;

            foreach (UserControl poly in polyList)
            {
                if (poly.IsFocused) return true;
            }

            return false;
        }

        private void WorkCanvas_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The preview event tunnels before child polys see the press, so this control takes
            // focus on any press inside it, even one a poly handles.
            Focus();
        }
    }
}
