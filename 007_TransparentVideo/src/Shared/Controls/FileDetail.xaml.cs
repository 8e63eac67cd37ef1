/*
 * A list row that shows one file, directory or widget for a FileList owner. SetIcon chooses the
 * image and label text from the path, and the mouse handlers turn clicks into selection calls on
 * the owner. A mouse down selects the row (Ctrl turns an already selected row off) and arms a
 * drag, and a later move with the left button held starts it. A mouse up without Shift or Ctrl
 * calls the owner's ClearAllSelected. Double-clicking a directory calls ChangeDir and stamps a
 * shared time, so the down and up events that follow are ignored for a short window.
 */
using BraraRia.Configuration;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.IO;
using System.Windows.Media;
using System.Runtime.InteropServices;

#nullable disable

namespace BraraRia.Controls.General
{    
    public partial class FileDetail : UserControl
    {
        /// <summary>
        /// Path as given by the caller; SetIcon tests it with File.Exists and takes the label from
        /// it.
        /// </summary>
        public String fileName = "";
        public FileList owner;
        public CConfigs.MediaUsage usage = CConfigs.MediaUsage.muNormal;

        /// <summary>
        /// selected survives hover changes. startDragOnMove is set by mouse down and cleared by
        /// mouse up or once a drag finishes.
        /// </summary>
        private bool selected = false,
            startDragOnMove = false;

        public ushort allowedTypes;
        /// <summary>
        /// Set by SetIcon from the extension and the directory flag, and read by the mouse
        /// handlers.
        /// </summary>
        public bool isDirectory,
            isWidget,
            isWidgetConfig;

        [DllImport("user32.dll")]
        private static extern uint GetDoubleClickTime();

        /// <summary>
        /// Static, so a directory double-click on any row suppresses clicks on every FileDetail row
        /// until the window has passed.
        /// </summary>
        private static DateTime LastDoubleClickTime = DateTime.MinValue;
        /// <summary>
        /// Computed once per process; for example a system double-click time of 500 ms gives a 650
        /// ms window.
        /// </summary>
        private static readonly int DoubleClickWindowMs = (int)GetDoubleClickTime() + 150;

        /// <summary>
        /// _maxNameWidth is passed by ref so the caller can carry the widest measured label across
        /// all rows it creates.
        /// </summary>
        public FileDetail(FileList _owner, string source, String _fileName, bool _isDirectory, ushort _allowedTypes, ref double _maxNameWidth)
        {
            InitializeComponent();
            owner = _owner;
            allowedTypes = _allowedTypes;
            // SetIcon must run before the measurement below, because it fills lblName.Text.
            SetIcon(source, _fileName, _isDirectory);

            // set the background to null when defaulting as the control holds the default ListBoxItem thick border
            this.Background = null;

            // Fit the titles if they are bigger
            FormattedText _formattedText = new FormattedText(lblName.Text, System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, new Typeface(lblName.FontFamily, lblName.FontStyle, lblName.FontWeight, lblName.FontStretch), lblName.FontSize, Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // Only ever grows; for example, a label 120 wide against a running maximum of 100
            // raises it to 120, and one 80 wide leaves it unchanged.
            if (_formattedText.WidthIncludingTrailingWhitespace > _maxNameWidth)
            {
                _maxNameWidth = _formattedText.WidthIncludingTrailingWhitespace;
            }
        }

        /// <summary>
        /// Drag enter and leave reuse the hover handlers, so a row lights up while something is
        /// dragged over it. The event args are not used, so null is passed.
        /// </summary>
        private void UserControl_DragLeave(object sender, DragEventArgs e)
        {
            UserControl_MouseLeave(sender, null);
        }

        private void UserControl_DragEnter(object sender, DragEventArgs e)
        {
            UserControl_MouseEnter(sender, null);
        }

        /// <summary>
        /// Leaves owner null and shows no image until SetIcon is called.
        /// </summary>
        public FileDetail()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chooses the image from the first source that applies: the resource named by source for a
        /// missing file; the widget thumbnail in the repository for a widget config; a sidecar
        /// thumbnail next to the file; or else a shell icon.
        /// </summary>
        public void SetIcon(String source, String _fileName, bool _isDirectory)
        {            
            fileName = _fileName;
            isDirectory = _isDirectory;
            // Both sides are lower-cased, so the comparison ignores case. A name with no extension
            // gives an empty string, and both flags are false.
            String extension = Path.GetExtension(fileName).ToLower();
            isWidget = extension == Utils.widgetExt.ToLower();
            isWidgetConfig = extension == Utils.widgetConfigExt.ToLower();

            // Set the icon source            
            ImageSource img = null;
            // A non-directory path with no file behind it falls back to the resource URI in
            // source, resolved as a relative URI. When source is null, no image is set.
            if (!isDirectory && !File.Exists(fileName))
            {
                // source
                if (source != null)
                {
                    img = new System.Windows.Media.Imaging.BitmapImage(new Uri(source, UriKind.Relative));
                }
                imgIcon.Stretch = Stretch.None;
            }
            else if (isWidgetConfig && File.Exists(CConfigs.acquireWidgetsRepo + Utils.widgetFromConfig(fileName) + Utils.widgetExt + Utils.thumbExt))
            {
                // load from associated widget
                img = Utils.loadBitmap(CConfigs.acquireWidgetsRepo + Utils.widgetFromConfig(fileName) + Utils.widgetExt + Utils.thumbExt);
                imgIcon.Stretch = Stretch.Uniform;
            }
            else if (File.Exists(fileName + Utils.thumbExt))
            {
                // Get associated thumbnail
                img = Utils.loadBitmap(fileName + Utils.thumbExt);
                imgIcon.Stretch = isWidget ? Stretch.None : Stretch.Uniform;
            }
            else
            {
                // associated icon
                System.Drawing.Icon sysicon;
                // Only existing files and directories reach this branch. File.Exists is false for
                // a directory, so directories get their icon from GetIconClass.GetLargeIcon.
                if (File.Exists(fileName))
                {
                    sysicon = System.Drawing.Icon.ExtractAssociatedIcon(fileName);
                }
                else
                {
                    sysicon = GetIconClass.GetLargeIcon(fileName);
                }
                // Converts the Win32 icon handle into a WPF BitmapSource. Int32Rect.Empty takes
                // the whole icon.
                img = Imaging.CreateBitmapSourceFromHIcon(
                    sysicon.Handle,
                    System.Windows.Int32Rect.Empty,
                    System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                imgIcon.Stretch = Stretch.None;
            }
            imgIcon.Source = img;

            if (isWidget)
            {
                lblName.Text = Path.GetFileNameWithoutExtension(fileName);
                lblDate.Text = "";
            }
            else if (isWidgetConfig)
            {
                // The call with true is tried first for a title. When it yields null or an empty
                // string, the plain widgetFromConfig result is used.
                string _title = Utils.widgetFromConfig(fileName, true);
                if (String.IsNullOrEmpty(_title))
                {
                    _title = Utils.widgetFromConfig(fileName);
                }
                lblName.Text = _title;
                lblDate.Text = "";
            }
            else
            {                
                lblName.Text = Path.GetFileName(fileName);                
                // Directories show no date. Files show their last write time in the current
                // culture's format.
                lblDate.Text = isDirectory ? "" : File.GetLastWriteTime(fileName).ToString();
            }

            this.ToolTip = lblName.Text;            
            // The tooltip repeats the label and stays for 5000 ms (5 s).
            ToolTipService.SetShowDuration(this, 5000);
        }

        /// <summary>
        /// Hover uses the same brush as selection.
        /// </summary>
        private void UserControl_MouseEnter(object sender, MouseEventArgs e)
        {
            SolidColorBrush _brush = CThemes.getFileIconSelectedColour();
            Brush haClone = _brush;
            this.Background = _brush;
            this.Background = haClone;
        }

        /// <summary>
        /// Clears the flag, then reuses the leave logic, which sets the background to null.
        /// </summary>
        public void deselect()
        {
            selected = false;
            UserControl_MouseLeave(this, null);
        }

        /// <summary>
        /// Restores the resting look: the selection brush if selected, otherwise no background.
        /// </summary>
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

        /// <summary>
        /// Only files can be dragged, and only after a mouse down on this row armed it. The owner's
        /// StartMultiDrag is offered the drag first; when it returns true, no single-row drag
        /// starts.
        /// </summary>
        private void UserControl_MouseMove(object sender, MouseEventArgs e)
        {
            if (startDragOnMove && !isDirectory)
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    if (owner.StartMultiDrag())
                        return;
                    // DoDragDrop blocks until the drop ends. The row itself is the data object, so
                    // a drop target receives this FileDetail.
                    DragDrop.DoDragDrop(this, this, System.Windows.DragDropEffects.Move);
                    startDragOnMove = false;
                }
            }
        }

        private void UserControl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (isDirectory)
            {
                // Stamped before ChangeDir, so the mouse down and up that follow the double-click
                // fall inside the suppression window.
                LastDoubleClickTime = DateTime.Now;

                owner.ChangeDir(fileName, false);
                
            }
            else
            {
                // Widgets and widget configs are not previewed. Other files go to
                // Utils.PreviewMedia.
                if (!isWidgetConfig && !isWidget) 
                {
                    Utils.PreviewMedia(fileName);
                }
            }
        }

        private void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Ignored until the window after the last directory double-click has passed. For
            // example, with a 650 ms window, a press 400 ms later returns here.
            if ((DateTime.Now - LastDoubleClickTime).TotalMilliseconds < DoubleClickWindowMs)
                return;
            bool _selected;
            // Ctrl-click on a selected row turns it off. Every other press selects it.
            if (selected && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
                _selected = false;
            else
                _selected = true;

            // The owner is told the new state before the field changes, so at that point
            // Selected() still returns the old value.
            owner.PreIconSelected(this, _selected);
            selected = _selected;            
            
            // The pointer is over the row, so the highlight brush is shown either way; MouseLeave
            // later restores the look that matches selected.
            this.Background = CThemes.getFileIconSelectedColour();
            owner.IconSelected(this);
            startDragOnMove = true;
            e.Handled = true;
        }

        private void UserControl_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if ((DateTime.Now - LastDoubleClickTime).TotalMilliseconds < DoubleClickWindowMs)
                return;
            // A plain click with no Shift or Ctrl passes this row to the owner's ClearAllSelected.
            if (!Keyboard.IsKeyDown(Key.LeftShift) &&
                !Keyboard.IsKeyDown(Key.RightShift) &&
                !Keyboard.IsKeyDown(Key.LeftCtrl) &&
                !Keyboard.IsKeyDown(Key.RightCtrl))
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
        /// Sets the flag and the background together, without calling the owner.
        /// </summary>
        public void SetSelected(bool _selected)
        {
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
