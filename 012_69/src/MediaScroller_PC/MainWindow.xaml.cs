/*
 * Edits a scrolling-media widget's settings: it reads its data file and media folders from the
 * command line, loads a CConfigs, and copies its values into the controls. The ordered media list
 * lives in m_configs.mediaFiles, and every change to it (drops, moves, deletes) edits that list
 * and then rebuilds the rows through PopulateMedialist. A side media browser supplies files to
 * drag in. OK copies the controls back and saves, and closing without OK asks whether to save.
 * While a row is dragged, a 100 ms timer polls the mouse to auto-scroll the list.
 */
using BraraRia;
using BraraRia.Configuration;
using BraraRia.Controls;
using BraraRia.Controls.General;
using BraraRia.Dialogues;
using MediaScroller.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MessageBox = System.Windows.MessageBox;
using Microsoft.WindowsAPICodePack.Shell;
using System.ComponentModel.Design;
using Control = System.Windows.Controls.Control;
using Panel = System.Windows.Controls.Panel;

namespace MediaScroller
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// GetAsyncKeyState returns 0 for a key that is not held, which the drag timer uses to
        /// detect the mouse button's release.
        /// </summary>
        [DllImport("user32.dll")]
        static extern short GetAsyncKeyState(int VirtualKeyPressed);

        private CConfigs m_configs;
        /// <summary>
        /// 0x1 is the Win32 virtual-key code for the left mouse button.
        /// </summary>
        private int VK_LBUTTON = 0x1;
        /// <summary>
        /// Set by a successful OK, so that Window_Closing skips its save prompt.
        /// </summary>
        private bool okPressed = false;
        private System.Timers.Timer timerRowDrag;

        public MainWindow()
        {
            InitializeComponent();
            BraraRia.CThemes.load(null);     // Load the themes from the Advanced Player Editor, if possible.
            CThemes.setTheme(this);
            btnDeleteMedia.Visibility = Visibility.Collapsed;
            panelMediaList.Background = null;

            // The timer ticks every 0.1 seconds.
            timerRowDrag = new System.Timers.Timer(100);
            // Elapsed runs on a thread-pool thread, not the UI thread, which is why
            // timerRowDragEllapse marshals UI work through Dispatcher.Invoke.
            timerRowDrag.Elapsed += (sender, e) => { timerRowDragEllapse(); };

            foreach (string dir in CConfigs.Directions)
                cbDirection.Items.Add(dir);
            neSpeed.SetRange(0, 100);

            string gadgetRoot = "";
            string gadgetDataFile = "";
            string gadgetCurrentDir = "";
            string[] args = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                // Each option takes the following argument, and the i < Length - 1 check stops a
                // trailing option from reading past the array.
                if (args[i] == "-mr" && i < args.Length - 1)                            // -mr <mediaRoot> - The root path for the media.
                    gadgetRoot = args[i + 1];

                if (args[i] == "-cf" && i < args.Length - 1)                            // -cf <Configuration File name> The gadget data information in XML format.
                    gadgetDataFile = args[i + 1];

                // gadgetRoot is read at this point, so -mr must come before -md on the command
                // line, or the directory is built from an empty root.
                if (args[i] == "-md" && i < args.Length - 1)                            // -md <Current media directory> The current selected directory for media.
                    gadgetCurrentDir = CConfigs.IncludeTrailingPathDelimiter(gadgetRoot) + args[i + 1];

                if (args[i] == "-mw" && i < args.Length - 1)                            // -mw <media width> The width of the area available for display, in pixels
                    int.Parse(args[i + 1]);

                if (args[i] == "-gn" && i < args.Length - 1)           // -gn <Gadget Name> The name of the gadget being edited; can be blank. Used as a title.
                {
                    string gName = args[i + 1];
                }
            }

            // Both the current media directory and the data file are required; without them the
            // process exits with code 1 before any settings are loaded.
            if (string.IsNullOrEmpty(gadgetCurrentDir) || string.IsNullOrEmpty(gadgetDataFile))
            {
                MessageBox.Show("This Widget App can only be run from within the Advanced Player Editor.", "Error");
                Environment.Exit(1);
                return;
            }

            m_configs = new CConfigs(gadgetRoot, gadgetDataFile);

            cbDirection.SelectedIndex = m_configs.direction;
            neSpeed.SetValue(m_configs.speed);
            cbStartOffscreen.IsChecked = m_configs.startOffscreen;
            cbLoop.IsChecked = m_configs.loop;
            neEdge.SetValue(m_configs.edge);
            neGap.SetValue(m_configs.gap);
            // The stored background is a bare file name; it is joined to the project media
            // directory here and stripped back to a base name in btnOK_Click.
            if (!string.IsNullOrEmpty(m_configs.background))
                backgroundFile.setFile(CConfigs.projectMediaDir + m_configs.background);

            PopulateMedialist();

            // The callback is set before the first ChangeDir call, so the folder label and Up
            // button can follow the browser from its first directory on.
            mediaSelector.DirChanged = DirChanged;
            mediaSelector.SetFileFilter(false, 3);
            mediaSelector.ChangeDir(CConfigs.projectMediaDir, false);
        }

        private void DirChanged(string dir, int count)
        {
            // Cuts the root prefix so the label shows a relative folder; at the root the result is
            // empty, the label is blank and Up is hidden.
            if (dir.StartsWith(mediaSelector.RootDir()))
                dir = dir.Remove(0, mediaSelector.RootDir().Length);
            if (!string.IsNullOrEmpty(dir))
                dir = Utils.IncludeTrailingPathDelimiter(dir);
            lblFolder.Content = dir;
            btnUp.Visibility = !string.IsNullOrEmpty(dir) ? Visibility.Visible : Visibility.Hidden;
        }

        private void btnUp_Click(object sender, RoutedEventArgs e)
        {
            mediaSelector.Up();
        }

        private void btnDeleteMedia_Click(object sender, RoutedEventArgs e)
        {
            mediaSelector.Delete();
        }

        private void btnImportMedia_Click(object sender, RoutedEventArgs e)
        {
            mediaSelector.ImportMedia();
        }

        private void btnNewFolder_Click(object sender, RoutedEventArgs e)
        {
            InputBox inputBox = new InputBox("New Folder", "Enter a new folder name", "");
            inputBox.Owner = this;
            if (inputBox.ShowDialog().Value)
            {
                // The new folder is created inside the browser's current directory, and the view
                // refreshes only if the directory now exists.
                DirectoryInfo info = Directory.CreateDirectory(Utils.IncludeTrailingPathDelimiter(mediaSelector.directory) + Utils.IncludeTrailingPathDelimiter(inputBox.edInput.Text));
                if (info.Exists)
                    mediaSelector.Refresh();
            }
        }

        public void PopulateMedialist()
        {
            // Every row is rebuilt from mediaFiles, so child index i matches list index i; Drop
            // relies on this to turn a target row into an insert position.
            Mouse.OverrideCursor = Cursors.Wait;
            panelMediaList.Children.Clear();
            int rowNum = 0;

            foreach (MediaFile mediaFile in m_configs.mediaFiles)
            {
                MediaItem mediaItem = new MediaItem(this, rowNum, mediaFile);
                panelMediaList.Children.Add(mediaItem);
                rowNum++;
            }

            // An extra row with no media file follows the last entry, giving drops a target after
            // the final item; its index equals mediaFiles.Count.
            MediaItem mediaItemEnd = new MediaItem(this, rowNum, null);
            panelMediaList.Children.Add(mediaItemEnd);
            rowNum++;

            // With an empty list the panel collapses and the hint label shows instead;
            // lblDragHint_Drop sends drops on it to Drop.
            panelMediaList.Visibility = m_configs.mediaFiles.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            lblDragHint.Visibility = m_configs.mediaFiles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Puts src directly after dst. Example [A,B,C,D]: moving A onto C, remove at 0, insert at
        /// 2 gives [B,C,A,D]; moving D onto A, 0 becomes 1, remove at 3, insert at 1 gives
        /// [A,D,B,C].
        /// </summary>
        public void MoveRow(MediaFile src, MediaFile dst)
        {
            int srcRow = m_configs.mediaFiles.IndexOf(src);
            int dstRow = m_configs.mediaFiles.IndexOf(dst);
            if (srcRow > dstRow)
                dstRow++;
            if (srcRow != dstRow)
            {
                m_configs.mediaFiles.RemoveAt(srcRow);
                m_configs.mediaFiles.Insert(dstRow, src);
                PopulateMedialist();
            }
        }

        // dropped src at end of the list.
        public void MoveRowToEnd(MediaFile src)
        {
            int srcRow = m_configs.mediaFiles.IndexOf(src);
            m_configs.mediaFiles.RemoveAt(srcRow);
            m_configs.mediaFiles.Add(src);
            PopulateMedialist();
        }

        private void scrollMediaList_Drop(object sender, DragEventArgs e)
        {
            Drop(sender, e, null);
        }

        /// <summary>
        /// row is the target row's child index, or -1 for a drop on the list background or hint.
        /// Each of the three data formats is checked on its own, and the rows are rebuilt once at
        /// the end if any of them changed the list.
        /// </summary>
        public void Drop(object sender, DragEventArgs e, MediaItem mediaItem = null)
        {
            bool changed = false;
            int row = -1;
            if (mediaItem != null)
            {
                int i = 0;
                foreach (var item in panelMediaList.Children)
                {
                    if ((MediaItem)item == mediaItem)
                    {
                        row = i;
                        break;
                    }
                    i++;
                }
            }

            MediaFile? mediaFile = (MediaFile?)e.Data.GetData(typeof(MediaFile));
            if (mediaFile != null)
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // A dragged existing row is always moved to the end here, whatever the target row.
                MoveRowToEnd(mediaFile);
                changed = true;
                Mouse.OverrideCursor = null;
            }

            string[]? srcFiles = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (srcFiles != null)
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // offset keeps a multi-file drop in order: two files dropped on row 1 go in at 1
                // and 2, pushing the old row 1 down to 3.
                int offset = 0;
                foreach (string file in srcFiles)
                {
                    MediaFile media = new MediaFile();
                    // Only the base file name is stored, the same form as the saved background
                    // name.
                    media.filename = Utils.baseFilename(file);
                    if (row > -1)
                    {
                        m_configs.mediaFiles.Insert(row + offset, media);
                        offset++;
                    }
                    else
                        m_configs.mediaFiles.Add(media);
                    changed = true;
                }
                Mouse.OverrideCursor = null;
            }

            FileIcon? fileIcon = (FileIcon?)e.Data.GetData(typeof(FileIcon));
            if (fileIcon != null)
            {
                Mouse.OverrideCursor = Cursors.Wait;
                MediaFile media = new MediaFile();
                media.filename = Utils.baseFilename(fileIcon.fileName);
                if (row > -1)
                    m_configs.mediaFiles.Insert(row, media);
                else
                    m_configs.mediaFiles.Add(media);
                changed = true;
                Mouse.OverrideCursor = null;
            }

            if (changed)
                PopulateMedialist();
        }

        /// <summary>
        /// A row already at the top (up) or at the bottom (down) is left in place, but the rows are
        /// still rebuilt; a file not in the list changes nothing.
        /// </summary>
        public void MoveMediaRow(MediaFile mediaFile, bool up)
        {
            int row = m_configs.mediaFiles.IndexOf(mediaFile);
            if (row > -1)
            {
                if (up)
                {
                    if (row > 0)
                    {
                        m_configs.mediaFiles.RemoveAt(row);
                        m_configs.mediaFiles.Insert(row - 1, mediaFile);
                    }
                }
                else
                {
                    if (row < m_configs.mediaFiles.Count - 1)
                    {
                        m_configs.mediaFiles.RemoveAt(row);
                        m_configs.mediaFiles.Insert(row + 1, mediaFile);
                    }
                }
                PopulateMedialist();
            }
        }

        public void DeleteMediaRow(MediaFile mediaFile)
        {
            m_configs.mediaFiles.Remove(mediaFile);
            PopulateMedialist();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            m_configs.direction = cbDirection.SelectedIndex;
            m_configs.speed = (int)neSpeed.GetValue();
            m_configs.startOffscreen = cbStartOffscreen.IsChecked.Value;
            m_configs.loop = cbLoop.IsChecked.Value;
            m_configs.edge = (int)neEdge.GetValue();
            m_configs.gap = (int)neGap.GetValue();
            // The background is saved as a base file name, matching how the constructor joins it
            // to projectMediaDir when loading.
            m_configs.background = Utils.baseFilename(backgroundFile.getFile());
            m_configs.Save();
            okPressed = true;
            // Window_Closing calls this with a null sender while the window is already closing, so
            // Close is skipped then.
            if (sender != null)
                Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void lblDragHint_Drop(object sender, DragEventArgs e)
        {
            Drop(sender, e, null);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!okPressed)
            {
                // Yes saves through btnOK_Click, No closes without saving, and Cancel (or
                // dismissing the box) keeps the window open.
                MessageBoxResult result = HintBox.Show("Do you want to save any changes before closing?", "Close", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                    btnOK_Click(null, null);
                if (result != MessageBoxResult.Yes && result != MessageBoxResult.No)
                    e.Cancel = true;
            }
        }

        public void startDragRow()
        {
            timerRowDrag.Start();
        }

        // It's not possible to get a DragOver event while dragging a row. So start a timer to do the hit test.
        private void timerRowDragEllapse()
        {
            // Once the left button is released the timer stops, which ends the drag polling begun
            // by startDragRow.
            if (GetAsyncKeyState(VK_LBUTTON) == 0)
            {
                timerRowDrag.Stop();
                return;
            }
            Dispatcher.Invoke(new Action(() =>
            {
                System.Drawing.Point cursorPos = System.Windows.Forms.Cursor.Position;
                Point point = new Point(cursorPos.X, cursorPos.Y);
                MediaItem item = null;
                if (panelMediaList.Children.Count > 0 && panelMediaList.Children[0] is MediaItem)
                {
                    item = panelMediaList.Children[0] as MediaItem;
                    // The first row's insert marker moves to its top edge when the cursor is
                    // within that row's top quarter, else to its bottom edge.
                    item.rctInsert.VerticalAlignment = (item.PointFromScreen(point).Y < item.Height / 4 ? VerticalAlignment.Top : VerticalAlignment.Bottom);
                }
                // A cursor above or below the scroll viewer scrolls the list 20 units toward it on
                // every 100 ms tick, for as long as the button is held.
                if (scrollMediaList.PointFromScreen(point).Y < 0.0)
                    scrollMediaList.ScrollToVerticalOffset(scrollMediaList.VerticalOffset - 20);
                if (scrollMediaList.PointFromScreen(point).Y > scrollMediaList.ActualHeight)
                    scrollMediaList.ScrollToVerticalOffset(scrollMediaList.VerticalOffset + 20);
            }));
        }
    }
}
