/*
 * A tile that shows one file, directory or widget as an image with an optional name; its owner may
 * be a FileList or any other object. Each mouse handler, and DragLeave, first offers the event to
 * the OnCellMouse hook, and stops if the hook marks it handled. Otherwise selection, hover
 * highlighting and dragging run only when the owner is a FileList, through calls such as
 * PreIconSelected, IconSelected, SelectionChanged and ClearAllSelected. A static timestamp set on
 * a directory double-click makes mouse down and up be ignored for the system double-click time
 * plus 150 ms.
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
    public partial class FileIcon : UserControl
    {
        const uint WM_COPYDATA = 0x004A;

        /// <summary>
        /// Mirrors the Win32 COPYDATASTRUCT layout. lpData is marshalled as a pointer to an ANSI
        /// string.
        /// </summary>
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpData;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr FindWindow(
            string lpClassName, 
            string lpWindowName);

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern IntPtr SendMessage(IntPtr hWnd, UInt32 Msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

        public String fileName = "";                
        /// <summary>
        /// Set from the canDrag constructor argument. When false, a mouse down never arms a drag.
        /// </summary>
        private bool _dragEnabled = true;

        /// <summary>
        /// Typed as Object; the handlers test it with "is FileList" before any list behaviour.
        /// </summary>
        public Object _owner;
        private bool _selected = false,
            _startDragOnMove = false;        

        public bool isDirectory, isWidget, isWidgetConfig;

        [DllImport("user32.dll")]
        private static extern uint GetDoubleClickTime();

        /// <summary>
        /// Static, so a directory double-click on any FileIcon suppresses clicks on every FileIcon
        /// until the window has passed. For example, a 500 ms system setting gives 650 ms.
        /// </summary>
        private static DateTime LastDoubleClickTime = DateTime.MinValue;
        private static readonly int DoubleClickWindowMs = (int)GetDoubleClickTime() + 150;
        
        /// <summary>
        /// Shows no image and no border until SetIcon is called.
        /// </summary>
        public FileIcon()
        {
            InitializeComponent();
            border.BorderBrush = null;
        }

        public FileIcon(Object owner, String source, String _fileName, bool isDirectory, bool canDrag = true)
        {
            InitializeComponent();
            _dragEnabled = canDrag;
            _owner = owner;
            SetIcon(source, _fileName, isDirectory);
        }

        // The Advanced Editor handles the mouse on the icons of its playlist cells (its FileIcon.Editor.cs)
        partial void OnCellMouse(string handler, MouseEventArgs e, ref bool handled);
        partial void SetIconEditor(string source);

        /// <summary>
        /// If the partial OnCellMouse has no implementing declaration, the language drops the call,
        /// so handled stays false and the normal path runs.
        /// </summary>
        private bool CellMouse(string handler, MouseEventArgs e)
        {
            bool handled = false;
            OnCellMouse(handler, e, ref handled);
            return handled;
        }

        /// <summary>
        /// Only FileList-owned tiles leave the hover look; for other owners the background is left
        /// as it is.
        /// </summary>
        private void UserControl_DragLeave(object sender, DragEventArgs e)
        {
            if (CellMouse("MouseLeave", null))
                return;
            if (! (_owner is FileList))
                return;
            UserControl_MouseLeave(sender,null);
        }

        /// <summary>
        /// Goes through MouseEnter, so the hook and the FileList check apply to drags as well.
        /// </summary>
        private void UserControl_DragEnter(object sender, DragEventArgs e)
        {
            UserControl_MouseEnter(sender, null);
        }

        /// <summary>
        /// Chooses the image in a fixed order: the resource in source for a missing file, the
        /// repository widget thumbnail for a widget config, a sidecar thumbnail, and otherwise a
        /// shell icon. Existing files use their associated icon, and directories use
        /// GetIconClass.GetLargeIcon.
        /// </summary>
        public void SetIcon(String source, String _fileName, bool _isDirectory = false)
        {            
            fileName = _fileName;
            isDirectory = _isDirectory;
            // The comparison ignores case because both sides are lower-cased. A name with no
            // extension leaves both flags false.
            String extension = Path.GetExtension(fileName).ToLower();
            isWidget = extension == Utils.widgetExt.ToLower();
            isWidgetConfig = extension == Utils.widgetConfigExt.ToLower();

            // Border color setup
            border.BorderBrush = CThemes.getLineColour();
            
            // Set the icon source            
            ImageSource img = null;
            // A non-directory path with no file behind it uses the relative resource URI in
            // source. When source is null, the image stays empty.
            if (!isDirectory && !File.Exists(fileName))
            {
                // source
                if (source != null)
                {
                    img = new System.Windows.Media.Imaging.BitmapImage(new Uri(source, UriKind.Relative));
                }
                imgIcon.Stretch = Stretch.None;
            }
            else if (isWidgetConfig && File.Exists(CConfigs.acquireWidgetsRepo + Utils.widgetFromConfig(fileName) + Utils.widgetExt + Utils.thumbExt) )
            {                
                // load from associated widget                
                img = Utils.loadBitmap(CConfigs.acquireWidgetsRepo + Utils.widgetFromConfig(fileName) + Utils.widgetExt + Utils.thumbExt);
                imgIcon.Stretch = Stretch.Uniform;
            }
            else if (File.Exists(fileName + Utils.thumbExt))
            {
                // Get associated thumbnail
                img = Utils.loadBitmap(fileName + Utils.thumbExt);
                // Widgets keep their natural size only inside a FileList. Elsewhere, and for every
                // other file, the image is scaled uniformly.
                imgIcon.Stretch = _owner is FileList && isWidget ? Stretch.None : Stretch.Uniform;
            }
            else
            {
                // associated icon
                System.Drawing.Icon sysicon;
                if (File.Exists(fileName))
                {
                    sysicon = System.Drawing.Icon.ExtractAssociatedIcon(fileName);
                }
                else
                {
                    sysicon = GetIconClass.GetLargeIcon(fileName);
                }
                img = Imaging.CreateBitmapSourceFromHIcon(
                    sysicon.Handle,
                    System.Windows.Int32Rect.Empty,
                    System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                imgIcon.Stretch = _owner is FileList && isWidget ? Stretch.None : Stretch.Uniform;
            }
            imgIcon.Source = img;

            if (isWidget)
                lblName.Text = Path.GetFileNameWithoutExtension(fileName);
            else
                lblName.Text = Path.GetFileName(fileName);

            this.ToolTip = lblName.Text;            
            // The tooltip repeats the label for 2000 ms, and is disabled when the label is empty.
            ToolTipService.SetIsEnabled(this, !String.IsNullOrEmpty(lblName.Text));
            ToolTipService.SetShowDuration(this, 2000);
            border.BorderBrush = null;
            // Called last, so the hook sees the final image, label and flags.
            SetIconEditor(source);
        }

        /// <summary>
        /// With the name shown, the 29-unit bottom margin keeps the image clear of the label.
        /// Hidden, the image gets an even 4-unit margin.
        /// </summary>
        public void setShowFilename(bool show)
        {
            if (show)
            {
                lblName.Visibility = Visibility.Visible;
                imgIcon.Margin = new Thickness(4, 4, 4, 29);
            }
            else
            {
                lblName.Visibility = Visibility.Collapsed;
                imgIcon.Margin = new Thickness(4, 4, 4, 4);
            }
        }

        private void UserControl_MouseEnter(object sender, MouseEventArgs e)
        {
            if (CellMouse("MouseEnter", e))
                return;
            // Hover highlighting applies only inside a FileList.
            if (! (_owner is FileList))
                return;
            this.Background = CThemes.getFileIconSelectedColour();
        }

        /// <summary>
        /// Clears the flag, then reuses the leave logic to reset the background.
        /// </summary>
        public void deselect()
        {
            _selected = false;
            UserControl_MouseLeave(this, null);
        }

        /// <summary>
        /// Unlike the other handlers, this runs for any owner once the hook declines the event.
        /// </summary>
        private void UserControl_MouseLeave(object sender, MouseEventArgs e)
        {
            if (CellMouse("MouseLeave", e))
                return;
            if (_selected)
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
            if (CellMouse("MouseMove", e))
                return;
            if (!(_owner is FileList))
                return;
            // Only files in a FileList can be dragged, and only after mouse down has armed it.
            // StartMultiDrag is tried first; when it returns true, no single-tile drag starts.
            if (_startDragOnMove && !isDirectory )
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    if ((_owner as FileList).StartMultiDrag())
                        return;
                    // Blocks until the drop ends. The tile itself is the data object.
                    DragDrop.DoDragDrop(this,this,System.Windows.DragDropEffects.Move);
                    _startDragOnMove = false;
                }
            }
        }

        private void UserControl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        { 
            if (CellMouse("MouseDoubleClick", e))
                return;
            if (isDirectory)
            {
                // Stamped before ChangeDir, so the following down and up fall inside the
                // suppression window. For a non-FileList owner, the ?. makes the call a no-op.
                LastDoubleClickTime = DateTime.Now;
                (_owner as FileList)?.ChangeDir(fileName,false);
            }
            else
            {
                // A FileList can claim a file double-click through FileDoubleClick returning true.
                // Otherwise, and for any other owner, non-widget files are previewed.
                if (!(_owner is FileList) || ! (_owner as FileList).FileDoubleClick(fileName))
                    if (!isWidgetConfig && !isWidget) {
                        Utils.PreviewMedia(fileName);
                    }
            }
        }

        private void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
        { 
            if (CellMouse("MouseDown", e))
                return;
            if ((DateTime.Now - LastDoubleClickTime).TotalMilliseconds < DoubleClickWindowMs)
                return;

            if (!(_owner is FileList))
                return;
            // This local shadows the field; this._selected is the stored state. Ctrl-click on a
            // selected tile turns it off, and every other press selects it.
            bool _selected;
            if (this._selected && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
                _selected = false;
            else
                _selected = true;

            (_owner as FileList).PreIconSelected(this,_selected);
            // Updated after PreIconSelected, so the owner sees the old state during that call.
            // SelectionChanged runs after IconSelected.
            this._selected = _selected;            
            
            this.Background = CThemes.getFileIconSelectedColour();
            (_owner as FileList).IconSelected(this);
            (_owner as FileList).SelectionChanged();
            // Arms a drag only when the tile was built with canDrag true.
            _startDragOnMove = _dragEnabled;
            e.Handled = true; 
        }

        private void UserControl_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (CellMouse("MouseUp", e))
                return;
            if ((DateTime.Now - LastDoubleClickTime).TotalMilliseconds < DoubleClickWindowMs)
                return;
            if (!(_owner is FileList))
                return;
            // A plain click with no Shift or Ctrl passes this tile to the owner's
            // ClearAllSelected.
            if (!Keyboard.IsKeyDown(Key.LeftShift) &&
                !Keyboard.IsKeyDown(Key.RightShift) &&
                !Keyboard.IsKeyDown(Key.LeftCtrl) &&
                !Keyboard.IsKeyDown(Key.RightCtrl))
            {
                (_owner as FileList).ClearAllSelected(this);
            }
            
            _startDragOnMove = false;
            e.Handled = true; 
        }

        public bool Selected()
        {
            return _selected;
        }

        /// <summary>
        /// Sets the flag and background together, without notifying the owner.
        /// </summary>
        public void SetSelected(bool selected)
        {
            _selected = selected;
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
