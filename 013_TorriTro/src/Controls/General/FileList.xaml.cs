/*
 * Shows the subfolders and media files of one directory as either icon tiles or detail rows, and
 * lets the user select, drag, import and delete them. ChangeDir rebuilds everything: the filter,
 * view-mode and sort-mode setters, Refresh, Up and ChangeRootDir all go through it. It clears both
 * panels, reads the disk again and reports the number of media files shown through DirChanged.
 * Selection lives on the FileIcon and FileDetail children, with lastSelectedFile as the anchor for
 * shift-range selection, and IconSelected writes a summary into a PlaylistEditor owner's details
 * panel. Import and Delete change files on disk, ask HintBox questions about conflicts and then
 * call Refresh. Initialize supplies the owner, callbacks, modes and logger that the other methods
 * read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

using BraraRia.Configuration;
using BraraRia.Classes;
using BraraRia.Dialogues;
using TorriTro;
using TorriTro.Editors;

namespace BraraRia.Controls.General
{
    /// <summary>
    /// Interaction logic for FileList.xaml
    /// </summary>
    public partial class FileList : UserControl
    {
        /// <summary>
        /// Lower bound for navigation and deletion. Up will not move above it, and Delete removes
        /// only folders whose path starts with it. It is set by ChangeRootDir, or by the first
        /// ChangeDir call while it is still empty.
        /// </summary>
        private string _rootDirectory = "";

        /// <summary>
        /// Behaviour branches on whether this is a PlaylistEditor or a
        /// TransitionMediaPresetsEditor; other owners get only listing, import and plain delete.
        /// </summary>
        public ContentControl owner;
        /// <summary>
        /// The directory passed to the last ChangeDir, stored as given, so it may or may not end
        /// with a separator.
        /// </summary>
        public string directory = "";
        /// <summary>
        /// When false, ChangeDir skips folder enumeration and lists files only.
        /// </summary>
        public bool allowFolders = true;
        /// <summary>
        /// Matched case-insensitively against the full path, not just the name. For example,
        /// "clips" matches every file inside a folder called Clips.
        /// </summary>
        private string filterText = "";
        /// <summary>
        /// Decides which of iconsPanel or listPanel ChangeDir fills.
        /// </summary>
        private CConfigs.ViewMode viewMode;
        /// <summary>
        /// Any value other than smNameAsc lists files newest first by last write time.
        /// </summary>
        private CConfigs.SortMode sortMode;
        private Logger? logger;
        private string userName = "";
        /// <summary>
        /// Anchor for shift-click ranges. ChangeDir resets it to null because the child controls it
        /// pointed at are discarded.
        /// </summary>
        private UserControl? lastSelectedFile;
        /// <summary>
        /// Bit mask tested against Utils.GetFileType, and zero means no restriction. For example,
        /// mask 3 and file type 4 give 3 &amp; 4 = 0, so the file is skipped.
        /// </summary>
        private ushort allowedTypes = 0;
        /// <summary>
        /// Number of media files given an icon or row by the last ChangeDir. Folders and
        /// unrecognised files are not counted.
        /// </summary>
        private int dirFileCount = 0;

        /// <summary>
        /// Called at the end of every ChangeDir that gets past folder enumeration, with the
        /// directory and dirFileCount.
        /// </summary>
        public Action<string, int> DirChanged { get; set; }

        /// <summary>
        /// Called once after an import finishes copying, before the list is rebuilt.
        /// </summary>
        public Action MediaImported { get; set; }

        public FileList()
        {
            InitializeComponent();
            // Kept hidden until Import shows progress.
            lblProgress.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// The modes are applied with updateList false, so at most one directory scan happens, and
        /// only when _updateList is true. Otherwise _dir is ignored and nothing is listed until
        /// ChangeDir or ChangeRootDir is called.
        /// </summary>
        public void Initialize(ContentControl _owner, string _dir, Action<string, int> _DirChanged, Action _MediaImported, CConfigs.ViewMode _viewMode, CConfigs.SortMode _sortMode, Boolean _updateList, Logger _logger, string _userName, ushort _allowedTypes = 0)
        {
            owner = _owner;
            allowedTypes = _allowedTypes;
            DirChanged = _DirChanged;
            MediaImported = _MediaImported;
            SetViewMode(_viewMode, false);
            SetSortMode(_sortMode, false);
            if (_updateList)
            {
                ChangeDir(_dir);
            }
            logger = _logger;
            userName = _userName;
        }

        public void Up()
        {
            // The trailing separator is stripped first so that GetParent returns the real parent
            // and not the same folder. For example, "C:\Media\Clips\" becomes "C:\Media\Clips",
            // whose parent "C:\Media" becomes "C:\Media\".
            string newFolder = Utils.IncludeTrailingPathDelimiter(Directory.GetParent(Utils.ExcludeTrailingPathDelimiter(directory)).FullName);
            // Case-insensitive prefix test against the root. If the parent lies above the root,
            // nothing changes.
            if (newFolder.ToLower().StartsWith(_rootDirectory.ToLower()))
            {
                ChangeDir(newFolder);
            }
        }

        public void Refresh(Boolean updateThumbs = false, Boolean refreshPlaylist = false)
        {
            // updateThumbs makes ChangeDir delete and regenerate the thumbnail of every listed
            // file.
            ChangeDir(directory, updateThumbs);
            // The playlist is repopulated only when asked for and when the owner is a
            // PlaylistEditor.
            if (refreshPlaylist && owner is PlaylistEditor)
            {
                ((PlaylistEditor)owner).PopulatePlaylist(-1);
            }
        }

        public void SetFilterText(string _filterText)
        {
            filterText = _filterText;
            // A new filter takes effect at once by rebuilding the list.
            ChangeDir(directory);
        }

        public void SetViewMode(CConfigs.ViewMode _viewMode, Boolean updateList = true)
        {
            viewMode = _viewMode;
            if (updateList)
            {
                ChangeDir(directory);
            }
        }

        public void SetSortMode(CConfigs.SortMode _sortMode, Boolean updateList = true)
        {
            sortMode = _sortMode;
            if (updateList)
            {
                ChangeDir(directory);
            }
        }

        /// <summary>
        /// Deselects every child in both panels except keepSelected, which becomes the new anchor.
        /// Passing null deselects everything and clears the anchor.
        /// </summary>
        public void ClearAllSelected(UserControl keepSelected)
        {
            foreach (object file in iconsPanel.Children)
            {
                if (file is FileIcon)
                {
                    if ((FileIcon)file != keepSelected)
                    {
                        ((FileIcon)file).SetSelected(false);
                    }
                }
            }
            foreach (object file in listPanel.Children)
            {
                if (file is FileDetail)
                {
                    if ((FileDetail)file != keepSelected)
                    {
                        ((FileDetail)file).SetSelected(false);
                    }
                }
            }
            lastSelectedFile = keepSelected;
        }

        public void PreIconSelected(UserControl file, Boolean selected)
        {
            // With no Ctrl or Shift held, clicking an item that is already selected leaves a
            // multi-selection as it is. Clicking an unselected item clears all others.
            if (!Keyboard.IsKeyDown(Key.RightCtrl) && !Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightShift) && !Keyboard.IsKeyDown(Key.LeftShift))
            {
                if (file is FileIcon && ((FileIcon)file).Selected())
                {
                    return;
                }
                if (file is FileDetail && ((FileDetail)file).Selected())
                {
                    return;
                }
                ClearAllSelected(file);
            }
            int numSelected = 0;
            // Range selection needs both Shift and an existing anchor. Ctrl alone only skips the
            // clearing above and leaves toggling to the child.
            if (lastSelectedFile != null)
            {
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    // inBetween becomes non-null at the first endpoint met in panel order and
                    // returns to null after the second. Trace with A B C D E, anchor B and click
                    // D: A is deselected, B opens the range (count 1), C gives count 2, D gives
                    // count 3 and closes the range, and E is deselected.
                    UserControl inBetween = null;
                    foreach (object selectedFile in iconsPanel.Children)
                    {
                        if (selectedFile is FileIcon)
                        {
                            // Shift-clicking the anchor itself selects only that item and
                            // deselects the rest.
                            if (file == lastSelectedFile)
                            {
                                ((FileIcon)selectedFile).SetSelected(selectedFile == file);
                                numSelected = 1;
                            }
                            else
                            {
                                if (inBetween == null)
                                {
                                    if (selectedFile == lastSelectedFile || selectedFile == file)
                                    {
                                        inBetween = (UserControl)selectedFile;
                                    }
                                }
                                ((FileIcon)selectedFile).SetSelected(inBetween != null);
                                if (inBetween != null)
                                {
                                    numSelected++;
                                }
                                if (inBetween != null && selectedFile != inBetween)
                                {
                                    if (selectedFile == lastSelectedFile || selectedFile == file)
                                    {
                                        inBetween = null;
                                    }
                                }
                            }
                        }
                    }
                    // Same walk over the detail rows. ChangeDir fills only one of the two panels,
                    // so only one of these loops finds children.
                    foreach (object selectedFile in listPanel.Children)
                    {
                        if (selectedFile is FileDetail)
                        {
                            if (file == lastSelectedFile)
                            {
                                ((FileDetail)selectedFile).SetSelected(selectedFile == file);
                                numSelected = 1;
                            }
                            else
                            {
                                if (inBetween == null)
                                {
                                    if (selectedFile == lastSelectedFile || selectedFile == file)
                                    {
                                        inBetween = (UserControl)selectedFile;
                                    }
                                }
                                ((FileDetail)selectedFile).SetSelected(inBetween != null);
                                if (inBetween != null)
                                {
                                    numSelected++;
                                }
                                if (inBetween != null && selectedFile != inBetween)
                                {
                                    if (selectedFile == lastSelectedFile || selectedFile == file)
                                    {
                                        inBetween = null;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // The anchor moves to the clicked item only for a PlaylistEditor owner, only when the
            // item became selected, and only when no multi-item range was just made. Later
            // shift-clicks therefore still extend from the same starting item.
            if (((owner is PlaylistEditor) && !(numSelected > 1)) && selected)
            {
                lastSelectedFile = file;
            }
        }

        /// <summary>
        /// Summarises the selection in the PlaylistEditor details panel. No selection shows the
        /// current folder and its media count, one shows that folder or file, and more shows just
        /// the count.
        /// </summary>
        public void IconSelected(UserControl file)
        {
            if (owner is PlaylistEditor)
            {
                string fileName = "";
                int selectedCount = SelectedCount(ref fileName);
                switch (selectedCount)
                {
                    case 0:
                        ((PlaylistEditor)(owner)).fileDetailsPanel.setDir(Path.GetFileName(directory.TrimEnd(Path.DirectorySeparatorChar)), dirFileCount);
                        break;
                    case 1:
                        if (string.IsNullOrEmpty(fileName))
                        { // I don't know why this happens but trap it in case it does
                            if (file is FileIcon)
                            {
                                fileName = ((FileIcon)file).fileName;
                            }
                            if (file is FileDetail)
                            {
                                fileName = ((FileDetail)file).fileName;
                            }
                        }
                        // A single selected folder is shown with a count of 0 because its contents
                        // are not scanned here.
                        if (Directory.Exists(fileName))
                        {
                            ((PlaylistEditor)(owner)).fileDetailsPanel.setDir(Path.GetFileName(fileName.TrimEnd(Path.DirectorySeparatorChar)), 0);
                        }
                        else
                        {
                            ((PlaylistEditor)(owner)).fileDetailsPanel.setFile(fileName);
                        }
                        break;
                    default:
                        ((PlaylistEditor)(owner)).fileDetailsPanel.setSelected(selectedCount);
                        break;
                }
            }
        }

        public void ChangeRootDir(string rootDir)
        {
            // Replacing the root also navigates to it, so the listing and the deletion bound
            // change together.
            _rootDirectory = rootDir;
            ChangeDir(_rootDirectory);
        }

        /// <summary>
        /// Returned by reference, so a caller can assign the root through it without a rebuild.
        /// </summary>
        public ref string RootDir()
        {
            return ref _rootDirectory;
        }

        public void ChangeDir(string dir, Boolean updateThumbs = false)
        {
            // The first directory listed becomes the root if none was set.
            if (_rootDirectory == "")
            {
                _rootDirectory = dir;
            }
            // Passed by ref to each new FileDetail, which may widen it. Afterwards every row gets
            // the same name column width.
            double fileNameWidth = 0;
            directory = dir;
            // Old selections and the anchor go away with the cleared children.
            lastSelectedFile = null;
            iconsPanel.Children.Clear();
            listPanel.Children.Clear();
            scrollViewer.ScrollToTop();
            if (allowFolders)
            {
                try
                {
                    // The loop variable shadows the directory field, so inside this loop it is the
                    // full path of each subfolder. The enumeration is copied into a list before
                    // the loop starts.
                    foreach (string directory in new List<string>(Directory.EnumerateDirectories(dir)))
                    {
                        // Folders whose name starts with '~' are hidden.
                        if (Path.GetFileName(directory)[0] != '~')
                        {
                            if ((string.IsNullOrEmpty(filterText)) || (directory.ToLower().Contains(filterText.ToLower())))
                            {
                                if (viewMode == CConfigs.ViewMode.vmIcons)
                                {
                                    FileIcon newFile = new FileIcon(this, "/TorriTro;component/Images/folder.png", directory, true);
                                    iconsPanel.Children.Add(newFile);
                                }
                                if (viewMode == CConfigs.ViewMode.vmList)
                                {
                                    FileDetail newFile = new FileDetail(this, "/TorriTro;component/Images/folder.png", directory, true, 0, ref fileNameWidth);
                                    listPanel.Children.Add(newFile);
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // If folders cannot be enumerated, for example because the directory is
                    // missing, the panels stay empty, no files are listed and DirChanged is not
                    // raised.
                    return;
                }
            }
            List<string> files;
            // Only the newest-first order is sorted explicitly. smNameAsc keeps whatever order the
            // file system enumeration returns.
            if (sortMode != CConfigs.SortMode.smNameAsc)
            {
                files = new List<string>(Directory.EnumerateFiles(dir, "*.*").OrderByDescending(f => File.GetLastWriteTime(f)));
            }
            else
            {
                files = new List<string>(Directory.EnumerateFiles(dir, "*.*"));
            }
            dirFileCount = 0;
            foreach (string file in files)
            {
                // Same bit-mask test as Import and SelectFile, applied before the text filter.
                if (allowedTypes != 0)
                { // We have restriction
                    int fileType = Utils.GetFileType(file);
                    if ((allowedTypes & fileType) == 0)
                    {
                        continue; // skip arround - not allowed
                    }
                }

                if ((string.IsNullOrEmpty(filterText)) || (file.ToLower().Contains(filterText.ToLower())))
                {
                    // File.Delete does not throw for a missing file, so the old thumbnail is
                    // removed unconditionally. Widgets get a thumbnail made from their icon, and
                    // pictures and videos one made from their media.
                    if (updateThumbs)
                    {
                        File.Delete(file + Utils.thumbExt);
                        if (Utils.IsWidget(file))
                        {
                            Utils.thumbFromIcon(file, file);
                        }
                        if (Utils.IsPicture(file) || Utils.IsVideo(file))
                        {
                            Utils.thumbFromMedia(file, true);
                        }
                    }
                    // Later checks override earlier ones, so a file matching both a picture and a
                    // widget test gets the widget image. Files matching none get no control and
                    // are not counted.
                    string image = "";
                    if (Utils.IsPicture(file))
                    {
                        image = "picture.png";
                    }
                    if (Utils.IsVideo(file))
                    {
                        image = "video.png";
                    }
                    if (Utils.IsWidget(file) || Utils.IsWidgetConfig(file))
                    {
                        image = "widget.png";
                    }
                    if (!string.IsNullOrEmpty(image))
                    {
                        dirFileCount++;
                        if (viewMode == CConfigs.ViewMode.vmIcons)
                        {
                            FileIcon newFile = new FileIcon(this, "/TorriTro;component/Images/" + image, file, false);
                            iconsPanel.Children.Add(newFile);
                        }
                        if (viewMode == CConfigs.ViewMode.vmList)
                        {
                            FileDetail newFile = new FileDetail(this, "/TorriTro;component/Images/" + image, file, false, 0, ref fileNameWidth);
                            listPanel.Children.Add(newFile);
                        }
                    }
                }
            }
            // Applying the widest name width to every row lines up the columns. The loop cast
            // holds because listPanel only ever receives FileDetail rows here.
            if ((viewMode == CConfigs.ViewMode.vmList) && (fileNameWidth > 0))
            {
                foreach (FileDetail fd in listPanel.Children)
                {
                    fd.lblName.Width = fileNameWidth;
                }
            }
            // Listeners hear the new directory and its media count only after both panels are
            // rebuilt.
            if (DirChanged != null)
            {
                DirChanged(dir, dirFileCount);
            }
        }

        // Used to start a multi drag and drop
        public Boolean StartMultiDrag()
        {
            // Gathers the full paths of selected files from both panels, leaving folders out.
            List<string> fileList = new List<string>();
            foreach (object file in iconsPanel.Children)
            {
                FileIcon? fileIcon = file as FileIcon;
                if (fileIcon != null)
                {
                    if (!fileIcon.isDirectory)
                    {
                        if (fileIcon.Selected())
                        {
                            fileList.Add(fileIcon.fileName);
                        }
                    }
                }
            }
            foreach (object file in listPanel.Children)
            {
                FileDetail? fileDetail = file as FileDetail;
                if (fileDetail != null)
                {
                    if (!fileDetail.isDirectory)
                    {
                        if (fileDetail.Selected())
                        {
                            fileList.Add(fileDetail.fileName);
                        }
                    }
                }
            }
            // A drag is started only for two or more files, offered as a copy in FileDrop format.
            // With zero or one file nothing is dragged and false is returned.
            if (fileList.Count > 1)
            {
                DataObject dataObject = new DataObject(DataFormats.FileDrop, fileList.ToArray());
                DragDrop.DoDragDrop(this, dataObject, DragDropEffects.Copy);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies files into the current directory. Without a files list it asks through an open
        /// dialog, and with one, as from an external drop, the filter text is not used.
        /// </summary>
        public async void Import(string filters = "Media (*.*)|*.mkv;*.mk3d;*.mka;*.mks;*.m4v;*.m2v;*.mfp;*.mpa;*.mpg;*.mpeg;*.mp4;*.m4p;*.mpe;*.mpv;*.mp2;*.avi;*.vob;*.divx;*.ts;*.tsv;*.tsa;*.wmv;*.wma;*.asx;*.asf;*.fpx;*.wav;*.mid;*.midi;*.aiff;*.mp3;*.mov;*.qt;*.flc;*.ogg;*.webm;*.ogm;*.ogv;*.dv;*.3g2;*.3gpp;*.mj2;*.dvb;*.dcf;*.m21;*.flv;*.f4v;*.f4p;*.f4a;*.f4b;*.jpg;*.jpeg;*.png|Video (*.avi;*.mov;*.mp4;...)|*.mkv;*.mk3d;*.mka;*.mks;*.m4v;*.m2v;*.mfp;*.mpa;*.mpg;*.mpeg;*.mp4;*.m4p;*.mpe;*.mpv;*.mp2;*.avi;*.vob;*.divx;*.ts;*.tsv;*.tsa;*.wmv;*.wma;*.asx;*.asf;*.fpx;*.wav;*.mid;*.midi;*.aiff;*.mp3;*.mov;*.qt;*.flc;*.ogg;*.webm;*.ogm;*.ogv;*.dv;*.3g2;*.3gpp;*.mj2;*.dvb;*.dcf;*.m21;*.flv;*.f4v;*.f4p;*.f4a;*.f4b|Pictures|*.jpg;*.jpeg;*.png|All|*.*", List<string>? files = null)
        {
            if (files == null)
            { // No drag and drop
                Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
                dialog.Filter = filters;
                dialog.Multiselect = true;
                dialog.CheckFileExists = true;
                if (dialog.ShowDialog() == true)
                {
                    files = new List<string>();
                    foreach (string file in dialog.FileNames)
                    {
                        files.Add(file);
                    }
                }
                else
                {
                    return;
                }
            }

            // Counts how many targets already exist, so the prompt below knows whether to ask and
            // which question fits.
            int numExisting = 0;
            List<CImportFile> importFiles = new List<CImportFile>();
            foreach (string file in files)
            {
                if (allowedTypes != 0)
                { // We have restriction
                    int fileType = Utils.GetFileType(file);
                    if ((allowedTypes & fileType) == 0)
                    {
                        continue; // skip arround - not allowed
                    }
                }

                CImportFile iFile = new CImportFile();
                iFile.source = file;
                // The target keeps only the source file name, so two sources with the same name
                // map to one target and the later copy overwrites the earlier.
                iFile.dest = Utils.IncludeTrailingPathDelimiter(directory) + Path.GetFileName(file);
                if (File.Exists(iFile.dest))
                {
                    numExisting++;
                }
                importFiles.Add(iFile);
            }
            // Returns without any message when the type mask rejected every file.
            if (importFiles.Count == 0)
            { // Bail
                return;
            }

            Boolean skipExisting = false;
            // With one file, No abandons the import. With several, Yes replaces all existing
            // files, No (labelled Skip) keeps them, and any other answer cancels.
            if (numExisting > 0)
            {
                if (importFiles.Count == 1)
                { // Simple YES/NO
                    if (HintBox.Show("That file already exists. Do you want to replace it?", "Confirm Import", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    { // Want to skip/bail when only one file?
                        return;
                    }
                }
                else
                { // Multiple so allow 3 way select
                    MessageBoxResult messageBoxResult = HintBox.Show("Do you want to replace all existing files?", "Confirm Import", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, "", "Yes", "Skip", "Cancel");
                    if ((messageBoxResult != MessageBoxResult.Yes) && (messageBoxResult != MessageBoxResult.No))
                    {
                        return;
                    }
                    skipExisting = messageBoxResult == MessageBoxResult.No;
                }
            }

            // The wait cursor and the ProgressOn storyboard stay on until every copy has finished.
            Mouse.OverrideCursor = Cursors.Wait;
            lblProgress.Visibility = Visibility.Visible;
            ((Storyboard)this.FindResource("ProgressOn")).Begin();
            Boolean error = false;
            int cnt = 1;
            // Each copy runs on the thread pool and is awaited in turn, so the UI keeps responding
            // and the label advances between files. cnt starts at 1, so the first label reads
            // "Importing 1 of N files".
            foreach (CImportFile importFile in importFiles)
            {
                lblProgress.Content = "Importing " + cnt.ToString() + " of " + importFiles.Count.ToString() + " files";
                cnt++;
                await Task.Run(() => {
                    try
                    {
                        // skipExisting is checked again at copy time, so a file keeps its place in
                        // the count but is left alone when it exists.
                        if (!skipExisting || !File.Exists(importFile.dest))
                        {
                            // Overwrites the target, then replaces its thumbnail. A thumbnail
                            // failure is swallowed and does not count as an import error.
                            File.Copy(importFile.source, importFile.dest, true);
                            try
                            {
                                if (File.Exists(importFile.dest + Utils.thumbExt))
                                {
                                    File.Delete(importFile.dest + Utils.thumbExt);
                                }
                                Utils.thumbFromMedia(importFile.dest, true);
                            }
                            catch { }
                        }
                    }
                    catch
                    {
                        // Any copy failure sets the flag and the loop moves on to the next file.
                        // The flag is read only after all awaits have finished.
                        error = true;
                    }
                    return;
                });
            }
            Mouse.OverrideCursor = null;

            // One second after the copies finish, the ProgressOff storyboard starts, and the label
            // is hidden when it completes.
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += (s, e2) =>
            {
                timer.Stop();
                Storyboard sb = (Storyboard)this.FindResource("ProgressOff");
                sb.Completed += (a, c) => { lblProgress.Visibility = Visibility.Hidden; };
                sb.Begin();
            };
            timer.Start();
            if (MediaImported != null)
            {
                MediaImported();
            }
            // Rebuilds the list and repopulates a playlist owner so that the new files appear.
            Refresh(false, true);
            if (error)
            {
                HintBox.Show("Unable to import all files.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Single-file picker. Returns an empty string when the dialog is cancelled or the type
        /// mask rejects the file, and Delete reads that as no replacement chosen.
        /// </summary>
        public string SelectFile(string filters = "Media (*.*)|*.mkv;*.mk3d;*.mka;*.mks;*.m4v;*.m2v;*.mfp;*.mpa;*.mpg;*.mpeg;*.mp4;*.m4p;*.mpe;*.mpv;*.mp2;*.avi;*.vob;*.divx;*.ts;*.tsv;*.tsa;*.wmv;*.wma;*.asx;*.asf;*.fpx;*.wav;*.mid;*.midi;*.aiff;*.mp3;*.mov;*.qt;*.flc;*.ogg;*.webm;*.ogm;*.ogv;*.dv;*.3g2;*.3gpp;*.mj2;*.dvb;*.dcf;*.m21;*.flv;*.f4v;*.f4p;*.f4a;*.f4b;*.jpg;*.jpeg;*.png|Video (*.avi;*.mov;*.mp4;...)|*.mkv;*.mk3d;*.mka;*.mks;*.m4v;*.m2v;*.mfp;*.mpa;*.mpg;*.mpeg;*.mp4;*.m4p;*.mpe;*.mpv;*.mp2;*.avi;*.vob;*.divx;*.ts;*.tsv;*.tsa;*.wmv;*.wma;*.asx;*.asf;*.fpx;*.wav;*.mid;*.midi;*.aiff;*.mp3;*.mov;*.qt;*.flc;*.ogg;*.webm;*.ogm;*.ogv;*.dv;*.3g2;*.3gpp;*.mj2;*.dvb;*.dcf;*.m21;*.flv;*.f4v;*.f4p;*.f4a;*.f4b|Pictures|*.jpg;*.jpeg;*.png|All|*.*")
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Filter = filters;
            dialog.Multiselect = false;
            dialog.CheckFileExists = true;
            if (dialog.ShowDialog() == true)
            {
                if (allowedTypes != 0)
                { // We have restriction
                    int fileType = Utils.GetFileType(dialog.FileName);
                    if ((allowedTypes & fileType) == 0)
                    {
                        return ""; // Not allowed
                    }
                }
                return dialog.FileName;
            }
            else
            {
                return "";
            }
        }

        public void Delete()
        {
            // Take a copy of the files selected as we will not be able to iterate over the panel children when we are removing files
            List<UserControl> filesToDelete = new List<UserControl>();
            foreach (object file in iconsPanel.Children)
            {
                FileIcon? fileIcon = file as FileIcon;
                if (fileIcon != null)
                {
                    if (fileIcon.Selected())
                    {
                        filesToDelete.Add(fileIcon);
                    }
                }
            }
            foreach (object file in listPanel.Children)
            {
                FileDetail? fileDetail = file as FileDetail;
                if (fileDetail != null)
                {
                    if (fileDetail.Selected())
                    {
                        filesToDelete.Add(fileDetail);
                    }
                }
            }

            // Maps every path to be deleted to the number of playlist uses it has. A selected
            // folder expands recursively: subfolders map to 0, and files map to the
            // PlaylistMediaCount from a PlaylistEditor owner, otherwise 0.
            Dictionary<string, int> missingFiles = new Dictionary<string, int>();
            foreach (UserControl file in filesToDelete)
            {
                string curFile = (file is FileIcon) ? ((FileIcon)file).fileName : ((FileDetail)file).fileName;
                if (Directory.Exists(curFile))
                {
                    missingFiles.Add(curFile, 0);
                    foreach (string file2 in new List<string>(Directory.EnumerateFileSystemEntries(curFile, "", SearchOption.AllDirectories)))
                    {
                        if (Directory.Exists(file2))
                        {
                            missingFiles.Add(file2, 0);
                        }
                        if (File.Exists(file2))
                        {
                            int cnt = (owner is PlaylistEditor) ? ((PlaylistEditor)(owner)).PlaylistMediaCount(file2) : 0;
                            missingFiles.Add(file2, cnt);
                        }
                    }

                }
                else
                {
                    int cnt = (owner is PlaylistEditor) ? ((PlaylistEditor)(owner)).PlaylistMediaCount(curFile) : 0;
                    missingFiles.Add(curFile, cnt);
                }
            }

            List<string> confirmedFiles = new List<string>();
            List<string> skippedFiles = new List<string>();
            Dictionary<string, CImportFile> replacementFiles = new Dictionary<string, CImportFile>();
            // Only entries used in playlists get a prompt. Delete confirms the entry, and Replace
            // confirms it only if a file was picked. Skip drops it and its thumbnail, while Cancel
            // leaves before anything on disk changes.
            foreach (var item in missingFiles)
            {
                if (item.Value > 0)
                {   // Used in one or more playlists !!
                    HintBox.MessageBoxButtonPressed messageBoxResult = HintBox.Show("This file is being used in one or more playlists.\n\n" + Path.GetFileName(item.Key), "Confirm Delete", "Delete", "Replace", "Skip", "Cancel", MessageBoxImage.Question);
                    if (messageBoxResult == HintBox.MessageBoxButtonPressed.ButtonA)
                    {
                        confirmedFiles.Add(item.Key);
                    }
                    else
                    {
                        if (messageBoxResult == HintBox.MessageBoxButtonPressed.ButtonB)
                        {
                            string file = SelectFile();
                            if (!string.IsNullOrEmpty(file))
                            {
                                CImportFile iFile = new CImportFile();
                                iFile.source = file;
                                iFile.dest = Utils.IncludeTrailingPathDelimiter(Path.GetDirectoryName(item.Key)) + Path.GetFileName(file);
                                replacementFiles.Add(item.Key, iFile);
                                confirmedFiles.Add(item.Key);
                            }
                        }
                        else
                        {
                            if (messageBoxResult == HintBox.MessageBoxButtonPressed.ButtonC)
                            {
                                skippedFiles.Add(item.Key);
                                skippedFiles.Add(item.Key + Utils.thumbExt);
                                foreach (var item2 in missingFiles)
                                {
                                    // Skipping a file also removes every listed folder that is a
                                    // prefix of its path. Otherwise the recursive folder delete
                                    // would take the kept file with it.
                                    if (Directory.Exists(item2.Key) && item.Key.StartsWith(item2.Key))
                                    {
                                        skippedFiles.Add(item2.Key);
                                    }
                                }
                            }
                            else
                            {
                                return; // Cancel
                            }
                        }
                    }
                }
            }

            // Removal waits until the prompt loop ends because missingFiles is enumerated there.
            // Keys that are absent are ignored by Remove.
            foreach (string skippedFile in skippedFiles)
            {
                missingFiles.Remove(skippedFile);
            }

            // Each replacement is copied into the folder of the item it replaces, given a fresh
            // thumbnail, and then written into the playlist under its new path through
            // PlaylistRaplaceMedia.
            foreach (var item in replacementFiles)
            {
                File.Copy(item.Value.source, item.Value.dest, true);
                try
                {
                    if (File.Exists(item.Value.dest + Utils.thumbExt))
                    {
                        File.Delete(item.Value.dest + Utils.thumbExt);
                    }
                    Utils.thumbFromMedia(item.Value.dest, true);
                }
                catch { }
                // If the new file has the same name, its target equals the old key. For example,
                // replacing "x.mp4" with another "x.mp4" overwrites it in place, and this removal
                // stops the new copy from being deleted.
                missingFiles.Remove(item.Value.dest);            
                missingFiles.Remove(item.Value.dest + Utils.thumbExt);
                // Containing folders are dropped from the list so the replacement is not removed
                // by a recursive folder delete.
                foreach (var item2 in missingFiles)
                {
                    if (Directory.Exists(item2.Key) && item.Value.dest.StartsWith(item2.Key))
                    {
                        missingFiles.Remove(item2.Key);
                    }
                }
                ((PlaylistEditor)(owner)).PlaylistRaplaceMedia(item.Key, item.Value.dest);
            }

            Boolean errors = false;
            Boolean deleteAll = false;
            if (missingFiles.Count() > 0)
            {
                // The general question appears only when some entries were not confirmed one by
                // one. Yes deletes everything left, No with earlier confirmations sets deleteAll
                // so that only confirmed entries go, and No with none cancels.
                if (missingFiles.Count > confirmedFiles.Count)
                {   // Confirm all
                    if (HintBox.Show((confirmedFiles.Count > 0) ? "Delete all other selected media and folders?" : "Are you sure you want to delete all selected media and folders?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        deleteAll = (confirmedFiles.Count > 0);
                        if (!deleteAll)
                        { // NO, cancel
                            return;
                        }
                    }
                }
                foreach (var item in missingFiles)
                {
                    // When deleteAll is true, only entries confirmed in the playlist prompts are
                    // deleted. When it is false, every remaining entry is deleted.
                    if (!deleteAll || confirmedFiles.Contains(item.Key))
                    {
                        try
                        {
                            string value = item.Key;
                            if (Directory.Exists(value))
                            {
                                // Folders need more than two separators and the root prefix. For
                                // example, "C:\Media\Clips" has two separators and is left alone,
                                // while "C:\Media\Clips\Sub" has three and is deleted recursively.
                                if (value.ToCharArray().Where(c => c == Path.DirectorySeparatorChar).Count() > 2)
                                {   // Check this is not the root!
                                    if (value.ToLower().StartsWith(_rootDirectory.ToLower()))
                                    {
                                        Directory.Delete(value, true);
                                        if (logger != null)
                                        {
                                            logger.Log(Logger.LOG_GENERIC_INFO, userName + " has deleted directory '" + Path.GetFileName(value) + "'");
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // A file may already be gone through a recursive folder delete.
                                // The log line is written either way, and then any thumbnail
                                // beside it is removed.
                                if (File.Exists(value))
                                {
                                    File.Delete(value);
                                }
                                if (logger != null)
                                {
                                    logger.Log(Logger.LOG_GENERIC_INFO, userName + " has deleted file '" + Path.GetFileName(value) + "'");
                                }
                                if (File.Exists(value + Utils.thumbExt))
                                {
                                    File.Delete(value + Utils.thumbExt);
                                }
                            }
                        }
                        catch
                        {
                            // A failure on one entry marks the run and the loop continues with the
                            // rest, so one warning covers all failures.
                            errors = true;
                        }
                    }
                }
            }
            // Rebuilds the listing and the playlist whether or not anything failed.
            Refresh(false, true);
            if (errors)
            {
                HintBox.Show("Unable to delete all files and folders.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Handles drops onto the panels or scroll area. Dragging a playlist or transition-preset
        /// cell here, or one of this list's own icons, asks the owner to remove that media.
        /// </summary>
        private void panelMedia_Drop(object sender, DragEventArgs e)
        {
            if ((sender == iconsPanel) || (sender == listPanel) || (sender == scrollViewer))
            {
                e.Handled = true;
                TorriTro.Controls.Playlist.PlaylistCellControl? removeCell = (TorriTro.Controls.Playlist.PlaylistCellControl?)(e.Data.GetData(typeof(TorriTro.Controls.Playlist.PlaylistCellControl)));
                if (removeCell != null)
                {
                    (owner as PlaylistEditor).RemoveMediaFromControl(removeCell);
                    return;
                }
                // Transition-preset cells are removed through the owner cast as
                // TransitionMediaPresetsEditor.
                CTransitionPresetsCellControl? removeCell2 = (CTransitionPresetsCellControl?)(e.Data.GetData(typeof(CTransitionPresetsCellControl)));
                if (removeCell2 != null)
                {
                    (owner as TransitionMediaPresetsEditor).RemoveMediaFromControl(removeCell2);
                    return;
                }
                // A FileIcon dragged back onto its own list is passed to whichever editor type the
                // owner is, and nothing happens for other owners.
                FileIcon? fileIcon = (FileIcon?)(e.Data.GetData(typeof(FileIcon)));
                if (fileIcon != null)
                {
                    if (owner is PlaylistEditor)
                    {
                        ((PlaylistEditor)owner).RemoveMediaFromControl(fileIcon);
                    }
                    else 
                    {
                        if (owner is TransitionMediaPresetsEditor)
                        {
                            ((TransitionMediaPresetsEditor)owner).RemoveMediaFromControl(fileIcon);
                        }
                    }
                    return;
                }

                // The "Shell IDList Array" format marks a drop from outside the application, and
                // its FileDrop paths go to Import.
                if (e.Data.GetDataPresent("Shell IDList Array"))
                { // Drag n drop from external
                    string[] files = (string[])(e.Data.GetData(DataFormats.FileDrop));
                    if (files != null)
                    {
                        Mouse.OverrideCursor = Cursors.Wait;
                        List<string> externalFiles = new List<string>();
                        foreach (string file in files)
                        {
                            externalFiles.Add(file);
                        }
                        Mouse.OverrideCursor = null;
                        // Import uses the passed list and never reads the empty filter.
                        Import("", externalFiles);
                    }
                }
            }
        }

        private void panelMedia_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // A click on empty space clears every selection and the anchor, and a PlaylistEditor
            // owner shows the folder summary.
            ClearAllSelected(null);
            if (owner is PlaylistEditor)
            {
                ((PlaylistEditor)(owner)).fileDetailsPanel.setDir(Path.GetFileName(directory.TrimEnd(Path.DirectorySeparatorChar)), dirFileCount);
            }
            // Marked handled so the click goes no further up the element tree.
            e.Handled = true;
        }

        /// <summary>
        /// Counts selected items in both panels, icons first. The ref argument gets the first
        /// selected name in that order, or "" when nothing is selected.
        /// </summary>
        private int SelectedCount(ref string firstSelectedFileName)
        {
            int selected = 0;
            firstSelectedFileName = "";
            foreach (object file in iconsPanel.Children)
            {
                FileIcon fileIcon = file as FileIcon;
                if (fileIcon != null)
                {
                    if (fileIcon.Selected())
                    {
                        if (string.IsNullOrEmpty(firstSelectedFileName))
                        {
                            firstSelectedFileName = fileIcon.fileName;
                        }
                        selected++;
                    }
                }
            }
            foreach (object file in listPanel.Children)
            {
                FileDetail? fileDetail = file as FileDetail;
                if (fileDetail != null)
                {
                    if (fileDetail.Selected())
                    {
                        if (string.IsNullOrEmpty(firstSelectedFileName))
                        {
                            firstSelectedFileName = fileDetail.fileName;
                        }
                        selected++;
                    }
                }
            }
            return selected;
        }
    }
}
