/*
 * Edits one overlay media item: a rotatable rectangle that also accepts dropped files and opens
 * the file on double-click. OnDragOver and OnDrop accept a FileIcon or FileDetail payload; OnDrop
 * swaps the media's file, asking first if one is already set, and records an undo step. onChanged
 * copies geometry into the media, snaps to other media or to outputs when Ctrl is held, and keeps
 * the controller overlay matched to the snapped size. OnDoubleClick edits a widget configuration,
 * with an option to split a shared one off, or previews a plain media file.
 */
using BraraRia;
using BraraRia.Configuration;
using BraraRia.Controls.General;
using BraraRia.Dialogues;
using ZenmeLio.Controls.WorkCanvas;
using ZenmeLio.Data;

using SharedResources;

using System.Windows;
using System.Windows.Input;

namespace ZenmeLio.Controls.Polygons
{
    public class COverlayMediaPoly : BasePoly
    {
        private COverlayMedia media = null;
        private CWorkCanvas workCanvas = null;

        public COverlayMediaPoly(CWorkCanvas _workCanvas, COverlayMedia _media) : base(_workCanvas)
        {
            InitializeComponent();
            media = _media;
            workCanvas = _workCanvas;

            setPosition(media.x, media.y, media.w, media.h, media.rotate, false, false);
            setColour(CThemes.getColourOverlayMedia(false));
            setBorderColour(CThemes.getColourOverlayMedia(true));
            setNegativeNotAllowed(false);
            setSnap(22.5, true);
            setLocked(media.cmsLocked);
            // Overlay media fade when they are not selected, unlike the other poly kinds.
            setFadeWhenNotSelected(true);
            AllowDrop = true;
            Drop += new DragEventHandler(this.OnDrop);
            DragOver += new DragEventHandler(this.OnDragOver);
            MouseDoubleClick += new System.Windows.Input.MouseButtonEventHandler(OnDoubleClick);
        }

        /// <summary>
        /// The drop is offered as a copy only when the payload carries a FileIcon or a FileDetail;
        /// anything else is refused.
        /// </summary>
        public void OnDragOver(object sender, DragEventArgs e)
        {
            FileIcon fileIcon = (FileIcon)e.Data.GetData(typeof(FileIcon));
            FileDetail fileDetail = (FileDetail)e.Data.GetData(typeof(FileDetail));

            if (fileIcon != null || fileDetail != null)
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }

            e.Handled = true;
        }

        /// <summary>
        /// The widget flag is read at once, but the replacement runs later on the dispatcher at
        /// Background priority, after the drag-drop event has finished.
        /// </summary>
        public void OnDrop(object sender, DragEventArgs e)
        {
            e.Handled = true;

            FileIcon srcFileIcon = (FileIcon)e.Data.GetData(typeof(FileIcon));
            FileDetail srcFileDetail = (FileDetail)e.Data.GetData(typeof(FileDetail));
            if (srcFileIcon != null || srcFileDetail != null)
            {
                bool isWidget = srcFileIcon != null ? srcFileIcon.isWidget : srcFileDetail.isWidget;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    string fileName = srcFileIcon != null ? srcFileIcon.fileName : srcFileDetail.fileName;
                    // For a widget, a dropped file whose name ends with the current widget's
                    // nickname plus .dll, compared without case, counts as the same widget and is
                    // ignored; for example nickname Clock matches a name ending in clock.dll.
                    if (isWidget)
                    {
                        string nickname = Utils.widgetFromConfig(CConfigs.projectWidgetsDir + media.file, false);
                        if (!string.IsNullOrEmpty(nickname))
                        {
                            if (fileName.ToLower().EndsWith(nickname.ToLower() + ".dll"))
                            {
                                return;
                            }
                        }
                    }
                    else
                    {
                        // For plain media, dropping the file already assigned, compared by base
                        // filename, does nothing.
                        if (media.file == Utils.baseFilename(fileName))
                        {
                            return;
                        }
                    }

                    // The confirmation is shown only when the media already has a file; an empty
                    // media item takes the drop without asking.
                    if (!string.IsNullOrEmpty(media.file))
                    {
                        if (HintBox.Show("Replace the existing media?", "Replace media", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                        {
                            return;
                        }
                    }

                    // A dropped widget gets a new config file of its own, which is opened for
                    // editing with the name of the item three parent levels up.
                    if (isWidget)
                    {
                        fileName = Utils.newWidgetConfig(fileName);
                        CConfigs.editWidgetConfig(Utils.baseFilename(fileName), media.parent.parent.parent.name);
                    }

                    media.file = Utils.baseFilename(fileName);
                    SetFile(fileName);

                    // The undo history entry is added only after the file has been set, and the
                    // media is then selected again on the canvas.
                    workCanvas.editorScreen.history.add();
                    workCanvas.selectOverlayPoly(media);
                }),
                System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Writes the rounded geometry and the angle into the media, then tries snapping when Ctrl
        /// is held on a whole-body drag or a side grip.
        /// </summary>
        public override void onChanged(GripType gripType)
        {
            if (media != null)
            {
                media.x = (int)Math.Round(getTopLeft().X);
                media.y = (int)Math.Round(getTopLeft().Y);
                media.w = (int)Math.Round(getSize().Width);
                media.h = (int)Math.Round(getSize().Height);
                media.rotate = getAngle();

                if (Utils.controlPressed())
                {
                    if (gripType == GripType.gripNone || Utils.GripIsSide(gripType))
                    {
                        // Snapping to other media is tried first; snapping to outputs is tried
                        // only when that fails.
                        bool snappedToMedia = workCanvas.editorScreen.overlay.snapMedia(media, workCanvas.getScale(), gripType);

                        bool snappedToOutput = false;
                        if (!snappedToMedia)
                        {
                            snappedToOutput = Utils.controlPressed() && workCanvas.editorScreen.overlay.snapMediaToOutput(media, workCanvas.editorScreen.playerData.outputs, workCanvas.getScale(), gripType);
                        }

                        if (snappedToMedia || snappedToOutput)
                        {
                            setPosition(media.x, media.y, media.w, media.h, media.rotate, false, false);
                            // A side-grip snap changes the size, so the controller overlay is
                            // resized to match this poly instead of being fully rebuilt.
                            if (Utils.GripIsSide(gripType))
                            {
                                // For left or top grips the far edge must stay put, so the
                                // controller is first moved by how much it shrank; a width drop
                                // from 200 to 190 passes 10.
                                if (gripType == GripType.gripL || gripType == GripType.gripT)
                                {
                                    if (workCanvas.controllerPoly != null)
                                    {
                                        workCanvas.controllerPoly.Move((workCanvas.controllerPoly.Width - Width), (workCanvas.controllerPoly.Height - Height));
                                    }
                                }

                                if (workCanvas.controllerPoly != null)
                                {
                                    workCanvas.controllerPoly.SetSize(Width, Height);
                                }
                            }
                            else
                            {
                                workCanvas.updateControllerPoly();
                            }
                        }
                    }
                }

                // As with outputs, the center is kept fixed during a rotation and recomputed for
                // every other kind of change.
                if (!Utils.GripIsRotate(gripType))
                {
                    media.center = GeometryUtils.GetCenterOfRotatedRect(new Rect(getTopLeft().X, getTopLeft().Y, getSize().Width, getSize().Height), getAngle());
                }
            }

            base.onChanged(gripType);
        }

        /// <summary>
        /// Only clicks inside the icon image count; the icon bounds are shrunk by 10 on each side,
        /// so a 100x100 icon gives an 80x80 target.
        /// </summary>
        public void OnDoubleClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;

            var imageBounds = imgIcon.TransformToAncestor(this).TransformBounds(new Rect(imgIcon.RenderSize));
            imageBounds.Inflate(-10, -10);

            if (imageBounds.Contains(Mouse.GetPosition(this)))
            {
                if (Utils.IsWidgetConfig(media.file))
                {
                    bool editSettings = true;
                    // A widget config shared with other media triggers a three-way question: Yes
                    // edits the shared config, No gives this media a new config of its own, Cancel
                    // edits nothing.
                    if (media.parent.MediaFileUsedElsewhere(media))
                    {
                        MessageBoxResult result = HintBox.Show("This widget is used in multiple media.\r\nWould you like to edit settings for all, or just this instance?", "Edit Widget", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning,
                            "", "All Media", "  This Media Only  ");
                        if (result == MessageBoxResult.No)
                        {
                            // The new config is created from the widget in the repository folder,
                            // found through the current config, and this media is pointed at it.
                            string filename = Utils.newWidgetConfig(CConfigs.acquireWidgetsRepo + Utils.widgetFromConfig(CConfigs.projectWidgetsDir + media.file, false) + Utils.widgetExt);
                            media.file = Utils.baseFilename(filename);
                        }

                        editSettings = result == MessageBoxResult.Yes || result == MessageBoxResult.No;
                    }

                    if (editSettings)
                    {
                        CConfigs.editWidgetConfig(media.file, media.parent.parent.parent.name);
                    }
                }
                else
                {
                    // Files that are not widget configs are previewed from the project media
                    // folder.
                    Utils.PreviewMedia(CConfigs.projectMediaDir + media.file);
                }
            }
        }

        public COverlayMedia getMedia()
        {
            return media;
        }

        /// <summary>
        /// Bounds are the unrotated media box turned by the media's angle.
        /// </summary>
        public override Bounds getDataBounds()
        {
            Bounds textBounds = new(media.x,
                            media.y,
                            media.x + media.w,
                            media.y + media.h);

            return textBounds.rotate(media.rotate);
        }

        /// <summary>
        /// The lock state is saved on the media before the base class applies it.
        /// </summary>
        public override void setLocked(bool _locked)
        {
            if (media != null)
            {
                media.cmsLocked = _locked;
            }

            base.setLocked(_locked);
        }
    }
}
