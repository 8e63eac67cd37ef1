/*
 * Shows one file, folder or widget as an icon tile in a FileList and reports mouse actions back to
 * that owner. SetIcon picks the picture and labels from the path: a widget repository thumbnail
 * first, then a thumbnail file next to the item, then a shell icon. A mouse press selects the tile
 * through owner.PreIconSelected and IconSelected and arms dragging. Moving the mouse then starts
 * either the owner's multi-item drag or a single-item copy drag. Releasing the button asks the
 * owner to clear the selection unless Ctrl or Shift is held. A shared timestamp of the last folder
 * double-click makes every tile ignore presses that arrive just after a folder is opened.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BraraRia.Classes;
using BraraRia.Configuration;

namespace BraraRia.Controls.General
{
    /// <summary>
    /// Interaction logic for FileDetail.xaml
    /// </summary>
    public partial class FileDetail : UserControl
    {
        public FileList owner;
        public string fileName = "";

        /// <summary>
        /// Decides which background MouseLeave restores: the theme's selected colour, or none.
        /// </summary>
        private bool selected = false;

        // Dragging
        bool startDragOnMove = false;

        // File or folder?
        public ushort allowedTypes = 0;   // Used by CConfigMedia to determine what can be seleted in FileDetail. Copied from owner
        /// <summary>
        /// SetIcon sets the widget flags from the file extension, lowering both sides so the
        /// comparison ignores case.
        /// </summary>
        public bool isDirectory = false;
        public bool isWidget = false;
        public bool isWidgetConfig = false;
        public CConfigs.MediaUsage usage = CConfigs.MediaUsage.muNormal;

        // Used to prevent drag and drop giving a mouse down event
        private static DateTime LastDoubleClickTime = DateTime.MinValue;
        /// <summary>
        /// The window is the system double-click time plus 150 ms; it is static, so it applies to
        /// every tile, including tiles created after the folder change.
        /// </summary>
        private static readonly int DoubleClickWindowMs =
            (int)GetDoubleClickTime() + 150;

        [DllImport("user32.dll")]
        private static extern uint GetDoubleClickTime();

        /// <summary>
        /// _maxNameWidth is passed by ref and only ever raised, so when the owner passes one
        /// variable to every tile it ends up holding the widest name.
        /// </summary>
        public FileDetail(FileList _owner, string source, string _fileName, bool _isDirectory, ushort _allowedTypes, ref double _maxNameWidth)
        {
            InitializeComponent();

            this.owner = _owner;
            this.allowedTypes = _allowedTypes;

            SetIcon(source, _fileName, _isDirectory);

            this.Background = null;

            // Measures lblName after SetIcon has filled it, using the label's own font and the
            // current DPI scale.
            FormattedText Ftext = new(lblName.Text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(lblName.FontFamily, lblName.FontStyle, lblName.FontWeight, lblName.FontStretch), lblName.FontSize, Brushes.Black,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            if (Ftext.WidthIncludingTrailingWhitespace > _maxNameWidth)
            {
                _maxNameWidth = Ftext.WidthIncludingTrailingWhitespace;
            }
        }

        private void UserControl_DragLeave(object sender, DragEventArgs e)
        {
            // Dragging over and out reuses the hover handlers; the null event args are never read
            // by them.
            UserControl_MouseLeave(sender, null);
        }

        private void UserControl_DragEnter(object sender, DragEventArgs e)
        {
            UserControl_MouseEnter(sender, null);
        }

        /// <summary>
        /// Leaves owner null, so only tiles built with the other constructor can use the mouse
        /// handlers that call owner.
        /// </summary>
        public FileDetail()
        {
            InitializeComponent();
        }

        public void SetIcon(string source, string _fileName, bool _isDirectory)
        {
            fileName = _fileName;
            isDirectory = _isDirectory;
            // Path.GetExtension returns an empty string for a name with no extension, so neither
            // widget flag is set for it.
            string Ext = Path.GetExtension(fileName).ToLower();
            isWidget = Ext == Utils.widgetExt.ToLower();
            isWidgetConfig = Ext == Utils.widgetConfigExt.ToLower();

            ImageSource p;
            // A missing non-directory falls back to the image at source as a relative URI, or to
            // no image when source is null.
            if (!isDirectory && !File.Exists(fileName))
            {
                // File has been deleted in another thread, so don't worry
                if (source != null)
                {
                    p = new BitmapImage(new Uri(source, UriKind.Relative));
                }
                else
                {
                    p = null;
                }
                imgIcon.Stretch = System.Windows.Media.Stretch.None;
            }
            else if (isWidgetConfig && File.Exists(CConfigs.acquireWidgetsRepo + Utils.widgetFromConfig(fileName, false) + Utils.widgetExt + Utils.thumbExt))
            {
                // A widget config shows the thumbnail of the widget it refers to, taken from the
                // shared widget repository and scaled uniformly.
                p = Utils.loadBitmap(CConfigs.acquireWidgetsRepo + Utils.widgetFromConfig(fileName, false) + Utils.widgetExt + Utils.thumbExt);
                imgIcon.Stretch = Stretch.Uniform;
            }
            else if (File.Exists(fileName + Utils.thumbExt))
            {
                // Any other item with a file of the same name plus the thumbnail extension uses
                // that file; widget thumbnails keep their natural size.
                p = Utils.loadBitmap(fileName + Utils.thumbExt);
                imgIcon.Stretch = isWidget ? Stretch.None : Stretch.Uniform;
            }
            else
            {
                // get icon otherwise
                System.Drawing.Icon icon;
                // Existing files without a thumbnail get their shell-associated icon; everything
                // else, including directories, for which File.Exists is false, goes to
                // GetIconClass.GetLargeIcon.
                if (File.Exists(fileName))
                {
                    icon = System.Drawing.Icon.ExtractAssociatedIcon(fileName);
                }
                else
                {
                    icon = GetIconClass.GetLargeIcon(fileName);
                }
                // Converts the icon handle into a WPF image at its natural size.
                p = Imaging.CreateBitmapSourceFromHIcon(icon.Handle,
                       Int32Rect.Empty,
                       BitmapSizeOptions.FromEmptyOptions());
                imgIcon.Stretch = Stretch.None;
            }
            imgIcon.Source = p;
            // Widgets show their name without the extension, and widget configs show the resolved
            // widget name, trying true first and then false when that gives nothing. Other items
            // show the file name, and files also show their last write time.
            if (isWidget)
            {
                lblName.Text = Path.GetFileNameWithoutExtension(fileName);
                lblDate.Text = "";
            }
            else if (isWidgetConfig)
            {
                string fileFromRepo = Utils.widgetFromConfig(fileName, true);
                if (string.IsNullOrEmpty(fileFromRepo))
                {
                    fileFromRepo = Utils.widgetFromConfig(fileName, false);
                }
                lblName.Text = fileFromRepo;
                lblDate.Text = "";
            }
            else
            {
                lblName.Text = Path.GetFileName(fileName);
                lblDate.Text = isDirectory ? "" : File.GetLastWriteTime(fileName).ToString();
            }
            // The tooltip repeats the label and stays up for 5 seconds.
            ToolTip = lblName.Text;
            ToolTipService.SetShowDuration(this, 5000);
        }

        private void UserControl_MouseEnter(object sender, MouseEventArgs e)
        {
            SolidColorBrush Brush = CThemes.getFileIconSelectedColour();
            Brush X = Brush;
            this.Background = Brush;
            this.Background = X;   // Seems to be needed to get a single repaint that doesn't interfere with rect selection
        }
        public void deselect()
        {
            // The flag is cleared first so that the MouseLeave call removes the background.
            selected = false;
            UserControl_MouseLeave(this, null);
        }
        private void UserControl_MouseLeave(object sender, MouseEventArgs e)
        {
            if (selected)
            {
                this.Background = CThemes.getFileIconSelectedColour();
            }
            else
            {
                this.Background = null;
            }
        }

        private void UserControl_MouseMove(object sender, MouseEventArgs e)
        {
            // A drag needs an earlier press on this tile, which sets the flag, a file rather than
            // a folder, and the left button still held down.
            if (startDragOnMove && !isDirectory && e.LeftButton == MouseButtonState.Pressed)
            {
                // Are multiple items selected?
                if (owner.StartMultiDrag())
                {
                    // When the owner starts a drag for several selected items, the single drag is
                    // skipped and the flag stays set.
                    return;
                }

                // Single file
                DragDrop.DoDragDrop(this, this, DragDropEffects.Copy);
                // DoDragDrop blocks until the drop ends, so the flag is cleared only after the
                // drag; the tile itself is the drag data, offered as a Copy.
                startDragOnMove = false;
            }
        }

        private void UserControl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Opening a folder records the time, so the presses that follow are ignored by
            // whichever tile ends up under the pointer; files other than widgets and widget
            // configs are previewed instead.
            if (isDirectory)
            {
                LastDoubleClickTime = DateTime.Now;
                owner.ChangeDir(fileName, false);
            }
            else
            {
                if (!isWidgetConfig && !isWidget)
                {
                    Utils.PreviewMedia(fileName);
                }
            }
        }

        private void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if ((DateTime.Now - LastDoubleClickTime).TotalMilliseconds < DoubleClickWindowMs)
            {
                return;
            }

            // left click
            bool reselect = selected && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl));
            // Ctrl-clicking an already selected tile toggles it off: reselect is true, the owner
            // is passed false and selected becomes false. Any other press selects the tile.
            owner.PreIconSelected(this, !reselect);

            selected = !reselect;
            // The selected colour is set either way; MouseLeave later shows the real state.
            this.Background = CThemes.getFileIconSelectedColour();
            owner.IconSelected(this);
            startDragOnMove = true;  // Allow drag and drop and copy to group list
            // Marking the event handled stops the press from bubbling up to parent elements.
            e.Handled = true;
        }

        private void UserControl_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if ((DateTime.Now - LastDoubleClickTime).TotalMilliseconds < DoubleClickWindowMs)
            {
                return;
            }

            // A plain release, with no Ctrl or Shift held, asks the owner to clear the selection,
            // passing this tile; modified clicks keep building a multi-selection.
            if (!Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl)
               && !Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
            {
                owner.ClearAllSelected(this);
            }
            startDragOnMove = false;
            e.Handled = true;
        }

        public bool Selected()
        {
            return selected;
        }

        /// <summary>
        /// Used to restore selected state after enter or exit pressed
        /// </summary>
        public void SetSelected(bool _selected)
        {
            // Unlike deselect, sets the background directly instead of going through MouseLeave.
            selected = _selected;
            if (_selected)
            {
                this.Background = CThemes.getFileIconSelectedColour();
            }
            else
            {
                this.Background = null;
            }
        }
    }
}
