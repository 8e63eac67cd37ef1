/*
 * Shows the folders and media files of one directory, either as icons or as list rows, and manages
 * selection, import, delete and drag for them. ChangeDir is the single rebuild path: Refresh, Up,
 * SetViewMode, SetSortMode, SetFilterText and SetFileFilter all end in it, and it clears both
 * panels before refilling exactly one of them according to viewMode. Selection lives on the
 * FileIcon and FileDetail children, and lastSelectedFile is the anchor for shift-click ranges. The
 * host learns about changes through DirChanged, FileSelected and OnSelectionChanged. The partial
 * hooks let another part of the class take over delete and drop, and react after an import.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using BraraRia.Configuration;
using BraraRia.Dialogues;
using BraraRia.Shared;
using Microsoft.Win32;

namespace BraraRia.Controls.General;

public partial class FileList
{
    /// <summary>
    /// Counts only the files that ChangeDir actually added (files with a picture, video or widget
    /// icon), not directories. It is reported through DirChanged.
    /// </summary>
    public int dirFileCount;
    /// <summary>
    /// This is the upper bound for navigation and deletion. Up will not leave it, and Delete
    /// removes folders only beneath it. The first ChangeDir call sets it if it is still empty.
    /// </summary>
    private string _rootDirectory = "";
    /// <summary>
    /// The anchor for shift-click ranges. It is reset to null on every rebuild because the controls
    /// it referred to are discarded.
    /// </summary>
    private UserControl lastSelectedFile;
    private CConfigs.ViewMode viewMode = CConfigs.ViewMode.vmIcons;
    private CConfigs.SortMode sortMode = CConfigs.SortMode.smAlpha;
    public string directory = "";
    public bool allowFolders = true;

    private string filterText = "";
    /// <summary>
    /// A bitmask ANDed with Utils.GetFileType in both ChangeDir and ImportMedia. A value of 0 turns
    /// type filtering off.
    /// </summary>
    private ushort allowedTypes = 7;

    public FileList()
    {
        InitializeComponent();
        lblProgress.Visibility = Visibility.Hidden;
    }

    private bool dragEnabled = true;

    public void SetDragEnabled(bool enabled)
    {
        dragEnabled = enabled;
        iconsPanel.AllowDrop = dragEnabled;
        scrollViewer.AllowDrop = dragEnabled;
    }

    private bool multiSelectEnabled = true;

    public void SetMultiSelectEnabled(bool enabled)
    {
        multiSelectEnabled = enabled;
    }

    /// <summary>
    /// The parameter defaults to 0, so calling this without a mask removes type filtering rather
    /// than keeping the current mask.
    /// </summary>
    public void SetFileFilter(bool refresh, ushort _allowedTypes = 0)
    {
        allowedTypes = _allowedTypes;
        if (refresh)
        {
            Refresh();
        }
    }

    public Action<string, int> DirChanged { get; set; }
    public Action<UserControl, int, string> FileSelected { get; set; }
    public Action<bool> OnSelectionChanged { get; set; }

    /// <summary>
    /// The parent path is accepted only if it starts with _rootDirectory, compared
    /// case-insensitively. Otherwise the call does nothing, so the view cannot climb above the
    /// root.
    /// </summary>
    public void Up()
    {
        var dir = Utils.IncludeTrailingPathDelimiter(Directory.GetParent(Utils.ExcludeTrailingPathDelimiter(directory)).FullName);
        if (dir.ToLower().StartsWith(_rootDirectory.ToLower()))
        {
            ChangeDir(dir);
        }
    }

    public void Refresh(bool updateThumbs = false)
    {
        ChangeDir(directory, updateThumbs);
    }

    /** MULTI SELECTION **/
    public void ClearAllSelected(UserControl keepSelected)
    {
        foreach (var child in iconsPanel.Children)
        {
            if (child is FileIcon && child as FileIcon != keepSelected)
            {
                (child as FileIcon)!.SetSelected(false);
            }
        }

        foreach (var child in listPanel.Children)
        {
            if (child is FileDetail && child as FileDetail != keepSelected)
            {
                (child as FileDetail)!.SetSelected(false);
            }
        }

        lastSelectedFile = keepSelected;
        SelectionChanged();
    }

    public void SelectionChanged()
    {
        // The argument is false for an ordinary selection change, while FileDoubleClick passes
        // true.
        OnSelectionChanged?.Invoke(false);
    }

    public void PreIconSelected(UserControl file, bool selected)
    {
        // With no Shift or Ctrl key held, or with multi-select off, a click on an item that is
        // already selected returns and leaves the existing selection as it is. Any other plain
        // click reduces the selection to the clicked item.
        if (!multiSelectEnabled || (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift) &&
                                    !Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl)))
        {
            if (file is FileIcon && (file as FileIcon)!.Selected())
            {
                return;
            }

            if (file is FileDetail && (file as FileDetail)!.Selected())
            {
                return;
            }

            ClearAllSelected(file);
        }

        var selectedCount = 0;
        if (multiSelectEnabled && lastSelectedFile != null)
        {
            // A Shift range walks the children in panel order. Selection switches on at whichever
            // of the anchor or the clicked item comes first and switches off after the other one,
            // inclusive. For example, with A,B,C,D, anchor B and a click on D, A ends deselected
            // and B,C,D selected, so selectedCount is 3. Clicking the anchor itself selects only
            // that item.
            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            {
                UserControl startSelection = null;
                foreach (var child in iconsPanel.Children)
                {
                    if (child is FileIcon)
                    {
                        if (file == lastSelectedFile)
                        {
                            (child as FileIcon)!.SetSelected(child == file);
                            selectedCount = 1;
                        }
                        else
                        {
                            if (startSelection == null)
                            {
                                if (child as FileIcon == lastSelectedFile || child as FileIcon == file)
                                {
                                    startSelection = child as FileIcon;
                                }
                            }

                            (child as FileIcon)!.SetSelected(startSelection != null);
                            if (startSelection != null)
                            {
                                selectedCount++;
                            }

                            if (startSelection != null && child as FileIcon != startSelection)
                            {
                                if (child as FileIcon == lastSelectedFile || child as FileIcon == file)
                                {
                                    startSelection = null;
                                }
                            }
                        }
                    }
                }

                // ChangeDir fills only one panel, so in practice only one of these two loops finds
                // children. startSelection carries over between them.
                foreach (var child in listPanel.Children)
                {
                    if (child is FileDetail)
                    {
                        if (file == lastSelectedFile)
                        {
                            (child as FileDetail)!.SetSelected(child == file);
                            selectedCount = 1;
                        }
                        else
                        {
                            if (startSelection == null)
                            {
                                if (child as FileDetail == lastSelectedFile || child as FileDetail == file)
                                {
                                    startSelection = child as FileDetail;
                                }
                            }

                            (child as FileDetail)!.SetSelected(startSelection != null);
                            if (startSelection != null)
                            {
                                selectedCount++;
                            }

                            if (startSelection != null && child as FileDetail != startSelection)
                            {
                                if (child as FileDetail == lastSelectedFile || child as FileDetail == file)
                                {
                                    startSelection = null;
                                }
                            }
                        }
                    }
                }
            }
        }

        // The anchor moves only when at most one item ended up selected and the item reports
        // itself as selected. A Shift range therefore keeps its original anchor for the next
        // extension.
        if (selectedCount <= 1 & selected)
        {
            lastSelectedFile = file;
        }
    }

    /// <summary>
    /// Counts selected children in both panels. When includeDirs is false, folder entries are left
    /// out of the count.
    /// </summary>
    public int SelectionCount(bool includeDirs)
    {
        var selectedCount = 0;
        foreach (var child in iconsPanel.Children)
        {
            var t = child as FileIcon;
            if (t != null && t.Selected())
            {
                if (includeDirs || !includeDirs && !t.isDirectory)
                {
                    selectedCount++;
                }
            }
        }

        foreach (var child in listPanel.Children)
        {
            var t = child as FileDetail;
            if (t != null && t.Selected())
            {
                if (includeDirs || !includeDirs && !t.isDirectory)
                {
                    selectedCount++;
                }
            }
        }

        return selectedCount;
    }

    /// <summary>
    /// Returns the first selected name in panel order, or "" when nothing is selected.
    /// </summary>
    public string GetSelectedFileName()
    {
        foreach (var child in iconsPanel.Children)
        {
            var t = child as FileIcon;
            if (t != null && t.Selected())
            {
                return t.fileName;
            }
        }

        foreach (var child in listPanel.Children)
        {
            var t = child as FileDetail;
            if (t != null && t.Selected())
            {
                return t.fileName;
            }
        }

        return "";
    }

    /** BASIC - SINGLE DIR **/
    public void ChangeRootDir(string rootDir)
    {
        _rootDirectory = rootDir;
        ChangeDir(_rootDirectory);
    }

    /// <summary>
    /// The root is returned by reference, so a caller can reassign _rootDirectory directly without
    /// going through ChangeRootDir or triggering a rebuild.
    /// </summary>
    public ref string RootDir()
    {
        return ref _rootDirectory;
    }

    /// <summary>
    /// The double-click is passed on only when the left Ctrl key is up and a handler is attached.
    /// In that case the result is true; otherwise the handler is not called and false is returned.
    /// </summary>
    public bool FileDoubleClick(string fileName)
    {
        if (!Keyboard.IsKeyDown(Key.LeftCtrl) && OnSelectionChanged != null)
        {
            OnSelectionChanged(true);
            return OnSelectionChanged != null;
        }

        return false;
    }

    public void ChangeDir(string dir, bool updateThumbs = false)
    {
        if (_rootDirectory == "")
        {
            _rootDirectory = dir;
        }

        // lastWidth starts at 0 for each rebuild and the same variable is passed by ref to every
        // FileDetail created here.
        double lastWidth = 0;
        this.directory = dir;
        lastSelectedFile = null;
        iconsPanel.Children.Clear();
        listPanel.Children.Clear();
        scrollViewer.ScrollToTop();

        if (allowFolders)
        {
            foreach (var thing in new List<string>(Directory.EnumerateDirectories(dir)))
            {
                // Folders whose names start with '~' are never listed, for example a "~TestCards"
                // folder. The filter text is a case-insensitive substring test on the name.
                if (Path.GetFileName(thing)[0] != '~')
                {
                    if (string.IsNullOrEmpty(filterText) || Path.GetFileName(thing).ToLower().Contains(filterText.ToLower()))
                    {
                        if (viewMode != CConfigs.ViewMode.vmList)
                        {
                            var aFile = new FileIcon(this, "/TorriTro;component/Images/folder.png", thing, isDirectory: true, canDrag: dragEnabled);
                            iconsPanel.Children.Add(aFile);
                        }

                        if (viewMode == CConfigs.ViewMode.vmList)
                        {
                            var aFile = new FileDetail(this, "/TorriTro;component/Images/folder.png", thing, true, 0, ref lastWidth);
                            listPanel.Children.Add(aFile);
                        }
                    }
                }
            }
        }

        List<string> list;
        // Date mode orders files newest first by last write time. Otherwise the files keep the
        // order that Directory.EnumerateFiles yields, with no explicit sort.
        if (sortMode == CConfigs.SortMode.smDate)
        {
            list = new List<string>(
                from f in Directory.EnumerateFiles(dir, "*.*")
                orderby File.GetLastWriteTime(f) descending
                select f);
        }
        else
        {
            list = new List<string>(Directory.EnumerateFiles(dir, "*.*"));
        }

        this.dirFileCount = 0;
        foreach (var thing in list)
        {
            // Files whose type bits do not overlap allowedTypes are skipped before the text filter
            // is checked, and they do not count toward dirFileCount.
            if (allowedTypes != 0)
            {
                var fileType = Utils.GetFileType(thing);
                if ((allowedTypes & fileType) == 0)
                {
                    continue;
                }
            }

            if (string.IsNullOrEmpty(filterText) || Path.GetFileName(thing).ToLower().Contains(filterText.ToLower()))
            {
                // Rebuilding thumbnails deletes the side file at name + thumbExt first and then
                // regenerates it from the icon for widgets, or from the media for pictures and
                // videos.
                if (updateThumbs)
                {
                    File.Delete(thing + Utils.thumbExt);
                    if (Utils.IsWidget(thing))
                    {
                        Utils.thumbFromIcon(thing, thing);
                    }

                    if (Utils.IsPicture(thing) || Utils.IsVideo(thing))
                    {
                        Utils.thumbFromMedia(thing, true);
                    }
                }

                // The checks run in sequence, so a later match overrides an earlier one and a
                // widget match wins. A file that matches none of them gets no control and is not
                // counted.
                var thumbUrl = "";
                if (Utils.IsPicture(thing))
                {
                    thumbUrl = "picture.png";
                }

                if (Utils.IsVideo(thing))
                {
                    thumbUrl = "video.png";
                }

                if (Utils.IsWidget(thing) || Utils.IsWidgetConfig(thing))
                {
                    thumbUrl = "widget.png";
                }

                if (!string.IsNullOrEmpty(thumbUrl))
                {
                    dirFileCount++;
                    if (viewMode != CConfigs.ViewMode.vmList)
                    {
                        var aFile = new FileIcon(this, "/TorriTro;component/Images/" + thumbUrl, thing, isDirectory: false, canDrag: dragEnabled);
                        iconsPanel.Children.Add(aFile);
                    }

                    if (viewMode == CConfigs.ViewMode.vmList)
                    {
                        var aFile = new FileDetail(this, "/TorriTro;component/Images/" + thumbUrl, thing, false, 0, ref lastWidth);
                        listPanel.Children.Add(aFile);
                    }
                }
            }
        }

        // Both callbacks fire after every rebuild because the old selection was discarded along
        // with the controls.
        DirChanged?.Invoke(dir, dirFileCount);
        SelectionChanged();
    }

    /// <summary>
    /// A drag starts only when more than one non-folder item is selected. A return of false tells
    /// the caller to handle a single-item drag itself. DoDragDrop does not return until the drag
    /// operation ends.
    /// </summary>
    public bool StartMultiDrag()
    {
        var files = new List<string>();
        foreach (var child in iconsPanel.Children)
        {
            var t = child as FileIcon;
            if (t != null && !t.isDirectory && t.Selected())
            {
                files.Add(t.fileName);
            }
        }

        foreach (var child in listPanel.Children)
        {
            var t = child as FileDetail;
            if (t != null && !t.isDirectory && t.Selected())
            {
                files.Add(t.fileName);
            }
        }

        if (files.Count > 1)
        {
            var data = new DataObject(DataFormats.FileDrop, files.ToArray());
            DragDrop.DoDragDrop(this, data, DragDropEffects.Copy);
            return true;
        }

        return false;
    }

    /// <summary>
    /// This is async void, so callers such as panelMedia_Drop continue as soon as the first await
    /// is reached. When files is null, a multi-select file dialog is shown, and cancelling it ends
    /// the import. Each destination is the current directory plus the source file name.
    /// </summary>
    public async void ImportMedia(List<string> files = null, string filters = null)
    {
        if (files == null)
        {
            var openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = filters ?? Utils.GetFileTypeFilter(allowedTypes);
            openFileDialog.Multiselect = true;
            openFileDialog.CheckFileExists = true;
            if (openFileDialog.ShowDialog() == true)
            {
                files = new List<string>();
                foreach (string thing in openFileDialog.FileNames)
                {
                    files.Add(thing);
                }
            }
            else
            {
                return;
            }
        }

        int existingCount = 0;
        var importFiles = new List<CImportFile>();
        foreach (var file in files)
        {
            if (allowedTypes != 0)
            {
                var fileType = Utils.GetFileType(file);
                if ((allowedTypes & fileType) == 0)
                {
                    continue;
                }
            }

            var impFile = new CImportFile();
            impFile.source = file;
            impFile.dest = Utils.IncludeTrailingPathDelimiter(directory) + Path.GetFileName(file);
            if (File.Exists(impFile.dest))
            {
                existingCount++;
            }

            importFiles.Add(impFile);
        }

        if (importFiles.Count == 0)
        {
            return;
        }

        if (importFiles.Count == 0)
        {
            return;
        }

        // Replace existing
        var skipExisting = false;
        // A single existing file gets a Yes/No prompt, where No aborts. With several files, Yes
        // overwrites, the "Skip" button (returned as No) copies only the files that are missing,
        // and Cancel or a closed dialog aborts.
        if (existingCount > 0)
        {
            if (importFiles.Count == 1)
            {
                if (HintBox.Show("That file already exists. Do you want to replace it?", "Confirm Import",
                        MessageBoxButton.YesNo, MessageBoxImage.Question, "",
                        "", "", "", false) != MessageBoxResult.Yes)
                {
                    return;
                }
            }
            else
            {
                var result = HintBox.Show("Do you want to replace all existing files?", "Confirm Import",
                    MessageBoxButton.YesNoCancel, MessageBoxImage.Question, "",
                    "Yes", "Skip", "Cancel", false);
                if (result != MessageBoxResult.Yes && result != MessageBoxResult.No)
                {
                    return;
                }

                skipExisting = result == MessageBoxResult.No;
            }
        }

        // Let's get to work
        Mouse.OverrideCursor = Cursors.Wait;
        lblProgress.Visibility = Visibility.Visible;

        var pOn = (Storyboard)FindResource("ProgressOn");
        pOn.Begin();
        bool error = false;

        // The label shows "Importing 1 of 3 files" before the first copy. Each copy is awaited on
        // a worker thread in turn, so the UI keeps updating between files. A thumbnail failure is
        // swallowed and does not count as a copy error.
        var count = 1;
        foreach (CImportFile importFile in importFiles)
        {
            lblProgress.Content = @"Importing " + count + @" of " + importFiles.Count + @" files";
            count++;
            await Task.Run(() =>
            {
                try
                {
                    if (!skipExisting || !File.Exists(importFile.dest))
                    {
                        File.Copy(importFile.source, importFile.dest, overwrite: true);

                        try
                        {
                            if (File.Exists(importFile.dest + Utils.thumbExt))
                            {
                                File.Delete(importFile.dest + Utils.thumbExt);
                            }

                            Utils.thumbFromMedia(importFile.dest, true);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception)
                {
                    //The file could not be copied.
                    error = true;
                }
            });
        }

        Mouse.OverrideCursor = null; // Restore default cursor

        // The progress label stays visible for one more second. Then the ProgressOff storyboard
        // runs and hides the label when it completes, while the list is refreshed straight away.
        var timer = new DispatcherTimer();
        timer.Interval = TimeSpan.FromSeconds(1);
        timer.Tick += (s, e2) =>
        {
            timer.Stop();
            var pOff = (Storyboard)FindResource("ProgressOff");
            pOff.Completed += (a, c) =>
            {
                lblProgress.Visibility = Visibility.Hidden;
            };
            pOff.Begin();
        };
        timer.Start();
        Refresh();
        OnImported();

        if (error)
        {
            HintBox.Show("Unable to import all files.", "Warning",
                MessageBoxButton.OK, MessageBoxImage.Warning, "", "", "", "", false);
        }
    }

    // The Advanced Editor deletes, drops and imports with its playlists in mind (its FileList.Editor.cs)
    partial void OnDelete(List<UserControl> selected, ref bool handled);
    /// <summary>
    /// Under C# rules, a partial method with no implementing declaration is not called, so handled
    /// stays false and the default delete or drop code runs.
    /// </summary>
    partial void OnDrop(DragEventArgs e, ref bool handled);
    partial void OnImported();

    /// <summary>
    /// Collects selected files and folders from both panels. If OnDelete sets handled, it returns
    /// without any prompt or refresh.
    /// </summary>
    public void Delete()
    {
        var deleteThese = new List<UserControl>();
        foreach (var child in iconsPanel.Children)
        {
            var t = child as FileIcon;
            if (t != null && t.Selected())
            {
                deleteThese.Add(t);
            }
        }

        foreach (var child in listPanel.Children)
        {
            var t = child as FileDetail;
            if (t != null && t.Selected())
            {
                deleteThese.Add(t);
            }
        }

        bool handled = false;
        OnDelete(deleteThese, ref handled);
        if (handled)
        {
            return;
        }

        var hasErrors = false;
        if (deleteThese.Count() > 0)
        {
            var result = HintBox.Show("Are you sure you want to delete all selected media and folders?", "Confirm Delete",
                MessageBoxButton.YesNo, MessageBoxImage.Question, "",
                "", "", "", false);
            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            foreach (var toDelete in deleteThese)
            {
                try
                {
                    var fileName = toDelete is FileIcon ? (toDelete as FileIcon)!.fileName : (toDelete as FileDetail)!.fileName;
                    if (Directory.Exists(fileName))
                    {
                        // A folder is deleted recursively only if its path has more than two
                        // separator characters and lies under the root, compared
                        // case-insensitively. "C:\Media\Clips" has two separators and is silently
                        // kept, while "C:\Media\Clips\Sub" under that root is removed.
                        if (fileName.ToCharArray().Count(c => c == Path.DirectorySeparatorChar) > 2 &&
                            fileName.ToLower().StartsWith(_rootDirectory.ToLower()))
                        {
                            Directory.Delete(fileName, true);
                        }
                    }
                    else
                    {
                        // A file's thumbnail side file is removed as well. Any exception marks
                        // hasErrors, and the loop continues with the remaining items.
                        File.Delete(fileName);
                        if (File.Exists(fileName + Utils.thumbExt))
                        {
                            File.Delete(fileName + Utils.thumbExt);
                        }
                    }
                }
                catch (Exception)
                {
                    hasErrors = true;
                }
            }
        }

        // The list is rebuilt even when nothing was selected, so the view and selection callbacks
        // are always refreshed.
        Refresh();
        if (hasErrors)
        {
            HintBox.Show("Unnable to delete all files and folders.", "Warning",
                MessageBoxButton.OK, MessageBoxImage.Warning, "", "", "", "", false);
        }
    }

    private void panelMedia_Drop(object sender, DragEventArgs e)
    {
        // Drops are accepted only on the two panels or the scroll viewer. The event is marked
        // handled before the OnDrop hook gets a chance to take it over.
        if (sender == iconsPanel || sender == listPanel || sender == scrollViewer)
        {
            e.Handled = true;
            bool handled = false;
            OnDrop(e, ref handled);
            if (handled)
            {
                return;
            }

            // Only data that offers the "Shell IDList Array" format is imported. The paths
            // themselves are read from FileDrop, and a null array is ignored.
            if (e.Data.GetDataPresent("Shell IDList Array"))
            {
                var files = (string[]) e.Data.GetData(DataFormats.FileDrop);
                if (files != null)
                {
                    Mouse.OverrideCursor = Cursors.Wait;

                    var list = new List<string>();
                    foreach (var s in files)
                    {
                        list.Add(s);
                    }

                    Mouse.OverrideCursor = null;
                    ImportMedia(list);
                }
            }
        }
    }

    /// <summary>
    /// A mouse-up on the panel clears every selection and reports an empty selection to the host.
    /// </summary>
    private void panelMedia_MouseUp(object sender, MouseButtonEventArgs e)
    {
        ClearAllSelected(null);
        FileSelected?.Invoke(null, 0, "");
    }

    /// <summary>
    /// Passing updateList false only stores the mode. The panels change at the next ChangeDir.
    /// </summary>
    public void SetViewMode(CConfigs.ViewMode _viewMode, bool updateList = true)
    {
        viewMode = _viewMode;
        if (updateList)
        {
            ChangeDir(directory);
        }
    }

    public void SetSortMode(CConfigs.SortMode _sortMode, bool updateList = true)
    {
        sortMode = _sortMode;
        if (updateList)
        {
            ChangeDir(directory);
        }
    }

    /// <summary>
    /// Reports the clicked control together with the total selected count and the first selected
    /// name. Unlike SelectionCount(false), this count includes folders.
    /// </summary>
    public void IconSelected(UserControl file)
    {
        var firstSelected = "";
        var selectedCount = SelectedCount(ref firstSelected);
        FileSelected?.Invoke(file, selectedCount, firstSelected);
    }

    public void SetFilterText(string _filterText)
    {
        this.filterText = _filterText;
        ChangeDir(directory);
    }

    /// <summary>
    /// The first selected name is taken in panel order. It stays "" when the count is 0.
    /// </summary>
    private int SelectedCount(ref string firstSelectedFileName)
    {
        var selectedCount = 0;
        firstSelectedFileName = "";
        foreach (var child in iconsPanel.Children)
        {
            var t = child as FileIcon;
            if (t != null && t.Selected())
            {
                if (string.IsNullOrEmpty(firstSelectedFileName))
                {
                    firstSelectedFileName = t.fileName;
                }

                selectedCount++;
            }
        }

        foreach (var child in listPanel.Children)
        {
            var t = child as FileDetail;
            if (t != null && t.Selected())
            {
                if (string.IsNullOrEmpty(firstSelectedFileName))
                {
                    firstSelectedFileName = t.fileName;
                }

                selectedCount++;
            }
        }

        return selectedCount;
    }
}
