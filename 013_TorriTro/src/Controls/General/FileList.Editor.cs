// =====================================================================================================
// Name: FileList.Editor.cs
// Desc: The Advanced Editor's part of the shared FileList (007_TransparentVideo/src/TransparentVideo/
//       Shared/Controls/FileList.xaml.cs, built by MediaSelector.targets): the media library of the
//       playlist editor and of the transition media presets editor. It shows the chosen file in the
//       playlist editor's details panel, imports with the editor's file filter, removes media dropped
//       back from a cell, and deletes media used in playlists only after asking (delete, replace, skip).
//       Taken from the editor's own copy, FileList.xaml.cs beside this file, which stays out of the build.
// =====================================================================================================

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BraraRia.Classes;
using BraraRia.Configuration;
using BraraRia.Dialogues;
using TorriTro;
using TorriTro.Editors;

namespace BraraRia.Controls.General
{
    public partial class FileList
    {
        /// <summary>
        /// Either a PlaylistEditor or a TransitionMediaPresetsEditor. The editor-specific behaviour
        /// below checks which one.
        /// </summary>
        public ContentControl owner;
        private Logger logger;
        private string userName = "";

        public Action MediaImported { get; set; }

        public void Initialize(ContentControl _owner, string _dir, Action<string, int> _DirChanged, Action _MediaImported, CConfigs.ViewMode _viewMode, CConfigs.SortMode _sortMode, Boolean _updateList, Logger _logger, string _userName, ushort _allowedTypes = 0)
        {
            owner = _owner;
            // A bit mask of file types; 0 allows every type.
            allowedTypes = _allowedTypes;
            DirChanged = _DirChanged;
            MediaImported = _MediaImported;
            FileSelected = ShowSelectedFile;
            SetViewMode(_viewMode, false);
            SetSortMode(_sortMode, false);
            if (_updateList)
            {
                ChangeDir(_dir);
            }
            logger = _logger;
            userName = _userName;
        }

        public void Refresh(Boolean updateThumbs, Boolean refreshPlaylist)
        {
            Refresh(updateThumbs);
            // Only a PlaylistEditor has a playlist to repopulate.
            if (refreshPlaylist && owner is PlaylistEditor)
            {
                ((PlaylistEditor)owner).PopulatePlaylist(-1);
            }
        }

        public void Import(string filters, List<string> files)
        {
            ImportMedia(files, filters);
        }

        partial void OnImported()
        {
            // The callback runs first, then the playlist is repopulated so imported media shows at
            // once.
            MediaImported?.Invoke();
            if (owner is PlaylistEditor)
            {
                ((PlaylistEditor)owner).PopulatePlaylist(-1);
            }
        }

        // The playlist editor's details panel shows the folder, the file or how many are chosen
        private void ShowSelectedFile(UserControl file, int selectedCount, string fileName)
        {
            if (!(owner is PlaylistEditor))
            {
                return;
            }
            FileDetailsPanel panel = ((PlaylistEditor)owner).fileDetailsPanel;
            switch (selectedCount)
            {
                case 0:
                    // The trailing separator is trimmed so GetFileName returns the folder's own
                    // name, e.g. "Media\Clips\" gives "Clips".
                    panel.setDir(Path.GetFileName(directory.TrimEnd(Path.DirectorySeparatorChar)), dirFileCount);
                    break;
                case 1:
                    if (string.IsNullOrEmpty(fileName))
                    {
                        // When no name is passed, it is taken from the selected icon or detail
                        // row.
                        fileName = (file as FileIcon)?.fileName ?? (file as FileDetail)?.fileName ?? "";
                    }
                    if (Directory.Exists(fileName))
                    {
                        panel.setDir(Path.GetFileName(fileName.TrimEnd(Path.DirectorySeparatorChar)), 0);
                    }
                    else
                    {
                        panel.setFile(fileName);
                    }
                    break;
                default:
                    panel.setSelected(selectedCount);
                    break;
            }
        }

        public string SelectFile(string filters = "Media (*.*)|*.mkv;*.mk3d;*.mka;*.mks;*.m4v;*.m2v;*.mfp;*.mpa;*.mpg;*.mpeg;*.mp4;*.m4p;*.mpe;*.mpv;*.mp2;*.avi;*.vob;*.divx;*.ts;*.tsv;*.tsa;*.wmv;*.wma;*.asx;*.asf;*.fpx;*.wav;*.mid;*.midi;*.aiff;*.mp3;*.mov;*.qt;*.flc;*.ogg;*.webm;*.ogm;*.ogv;*.dv;*.3g2;*.3gpp;*.mj2;*.dvb;*.dcf;*.m21;*.flv;*.f4v;*.f4p;*.f4a;*.f4b;*.jpg;*.jpeg;*.png|Video (*.avi;*.mov;*.mp4;...)|*.mkv;*.mk3d;*.mka;*.mks;*.m4v;*.m2v;*.mfp;*.mpa;*.mpg;*.mpeg;*.mp4;*.m4p;*.mpe;*.mpv;*.mp2;*.avi;*.vob;*.divx;*.ts;*.tsv;*.tsa;*.wmv;*.wma;*.asx;*.asf;*.fpx;*.wav;*.mid;*.midi;*.aiff;*.mp3;*.mov;*.qt;*.flc;*.ogg;*.webm;*.ogm;*.ogv;*.dv;*.3g2;*.3gpp;*.mj2;*.dvb;*.dcf;*.m21;*.flv;*.f4v;*.f4p;*.f4a;*.f4b|Pictures|*.jpg;*.jpeg;*.png|All|*.*")
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Filter = filters;
            dialog.Multiselect = false;
            dialog.CheckFileExists = true;
            if (dialog.ShowDialog() == true)
            {
                // A type outside the mask returns "", the same as a cancelled dialog.
                if (allowedTypes != 0 && (allowedTypes & Utils.GetFileType(dialog.FileName)) == 0)
                {
                    return ""; // Not allowed
                }
                return dialog.FileName;
            }
            return "";
        }

        // Media dragged from a playlist cell, a preset cell or one of their icons back to the library is removed there
        partial void OnDrop(DragEventArgs e, ref bool handled)
        {
            // The first matching payload wins, so the cell types are checked before a plain icon.
            TorriTro.Controls.Playlist.PlaylistCellControl removeCell = (TorriTro.Controls.Playlist.PlaylistCellControl)e.Data.GetData(typeof(TorriTro.Controls.Playlist.PlaylistCellControl));
            if (removeCell != null && owner is PlaylistEditor)
            {
                ((PlaylistEditor)owner).RemoveMediaFromControl(removeCell);
                handled = true;
                return;
            }
            CTransitionPresetsCellControl removeCell2 = (CTransitionPresetsCellControl)e.Data.GetData(typeof(CTransitionPresetsCellControl));
            if (removeCell2 != null && owner is TransitionMediaPresetsEditor)
            {
                ((TransitionMediaPresetsEditor)owner).RemoveMediaFromControl(removeCell2);
                handled = true;
                return;
            }
            FileIcon fileIcon = (FileIcon)e.Data.GetData(typeof(FileIcon));
            if (fileIcon != null)
            {
                if (owner is PlaylistEditor)
                {
                    ((PlaylistEditor)owner).RemoveMediaFromControl(fileIcon);
                }
                else if (owner is TransitionMediaPresetsEditor)
                {
                    ((TransitionMediaPresetsEditor)owner).RemoveMediaFromControl(fileIcon);
                }
                handled = true;
            }
        }

        // =================================================================================================
        //! Deletes the chosen media and folders. Media used in playlists is deleted, replaced by another
        //! file (in the playlists too) or skipped, as the user says; the rest after one confirmation.
        // =================================================================================================
        partial void OnDelete(List<UserControl> filesToDelete, ref bool handled)
        {
            // Without an owner, handled is left as it came.
            if (owner == null)
            {
                return;
            }
            handled = true;

            // Maps every path to be deleted to its playlist use count. Folders and everything
            // under them are listed. Add throws if a path is listed twice, for example a file
            // selected along with its folder.
            Dictionary<string, int> missingFiles = new Dictionary<string, int>();
            foreach (UserControl file in filesToDelete)
            {
                string curFile = (file is FileIcon) ? ((FileIcon)file).fileName : ((FileDetail)file).fileName;
                if (Directory.Exists(curFile))
                {
                    missingFiles.Add(curFile, 0);
                    // Recursive, so files at any depth are counted. Use counts come only from a
                    // PlaylistEditor; otherwise everything counts 0.
                    foreach (string file2 in new List<string>(Directory.EnumerateFileSystemEntries(curFile, "", SearchOption.AllDirectories)))
                    {
                        if (Directory.Exists(file2))
                        {
                            missingFiles.Add(file2, 0);
                        }
                        if (File.Exists(file2))
                        {
                            missingFiles.Add(file2, (owner is PlaylistEditor) ? ((PlaylistEditor)owner).PlaylistMediaCount(file2) : 0);
                        }
                    }
                }
                else
                {
                    missingFiles.Add(curFile, (owner is PlaylistEditor) ? ((PlaylistEditor)owner).PlaylistMediaCount(curFile) : 0);
                }
            }

            List<string> confirmedFiles = new List<string>();
            List<string> skippedFiles = new List<string>();
            Dictionary<string, CImportFile> replacementFiles = new Dictionary<string, CImportFile>();
            foreach (var item in missingFiles)
            {
                if (item.Value > 0)
                {   // Used in one or more playlists !!
                    HintBox.MessageBoxButtonPressed messageBoxResult = HintBox.Show("This file is being used in one or more playlists.\n\n" + Path.GetFileName(item.Key), "Confirm Delete", "Delete", "Replace", "Skip", "Cancel", MessageBoxImage.Question);
                    if (messageBoxResult == HintBox.MessageBoxButtonPressed.ButtonA)
                    {
                        confirmedFiles.Add(item.Key);
                    }
                    else if (messageBoxResult == HintBox.MessageBoxButtonPressed.ButtonB)
                    {
                        string file = SelectFile();
                        // An empty pick, whether cancelled or a disallowed type, leaves the file
                        // unconfirmed. It then goes to the general confirmation below.
                        if (!string.IsNullOrEmpty(file))
                        {
                            CImportFile iFile = new CImportFile();
                            iFile.source = file;
                            // The replacement goes into the deleted file's folder under the picked
                            // file's name.
                            iFile.dest = Utils.IncludeTrailingPathDelimiter(Path.GetDirectoryName(item.Key)) + Path.GetFileName(file);
                            replacementFiles.Add(item.Key, iFile);
                            confirmedFiles.Add(item.Key);
                        }
                    }
                    else if (messageBoxResult == HintBox.MessageBoxButtonPressed.ButtonC)
                    {
                        skippedFiles.Add(item.Key);
                        // Skipping also keeps the thumbnail and every listed folder that contains
                        // the file, so no recursive folder delete removes it.
                        skippedFiles.Add(item.Key + Utils.thumbExt);
                        foreach (var item2 in missingFiles)
                        {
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

            // Removed after the loop because a dictionary cannot change while it is enumerated.
            foreach (string skippedFile in skippedFiles)
            {
                missingFiles.Remove(skippedFile);
            }

            foreach (var item in replacementFiles)
            {
                // The copy overwrites, and copy errors are not caught. Only the thumbnail rebuild
                // is allowed to fail silently.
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
                // The copied file is kept. If the picked file has the old file's name, the
                // destination equals the old path, which is overwritten and not deleted.
                missingFiles.Remove(item.Value.dest);
                missingFiles.Remove(item.Value.dest + Utils.thumbExt);
                foreach (var item2 in missingFiles)
                {
                    if (Directory.Exists(item2.Key) && item.Value.dest.StartsWith(item2.Key))
                    {
                        missingFiles.Remove(item2.Key);
                    }
                }
                ((PlaylistEditor)owner).PlaylistRaplaceMedia(item.Key, item.Value.dest);
            }

            Boolean errors = false;
            Boolean deleteAll = false;
            if (missingFiles.Count() > 0)
            {
                // Asked only when some entries were not confirmed one by one. Cancelling here
                // leaves any replacements already copied and substituted in the playlists.
                if (missingFiles.Count > confirmedFiles.Count)
                {   // Confirm all
                    if (HintBox.Show((confirmedFiles.Count > 0) ? "Delete all other selected media and folders?" : "Are you sure you want to delete all selected media and folders?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        // On No, a true value limits the loop to the entries confirmed one by one.
                        // With none confirmed, nothing is deleted.
                        deleteAll = (confirmedFiles.Count > 0);
                        if (!deleteAll)
                        { // NO, cancel
                            return;
                        }
                    }
                }
                foreach (var item in missingFiles)
                {
                    if (!deleteAll || confirmedFiles.Contains(item.Key))
                    {
                        try
                        {
                            string value = item.Key;
                            if (Directory.Exists(value))
                            {
                                // Check this is not the root!
                                if (value.ToCharArray().Where(c => c == Path.DirectorySeparatorChar).Count() > 2 && value.ToLower().StartsWith(RootDir().ToLower()))
                                {
                                    Directory.Delete(value, true);
                                    logger?.Log(Logger.LOG_GENERIC_INFO, userName + " has deleted directory '" + Path.GetFileName(value) + "'");
                                }
                            }
                            else
                            {
                                if (File.Exists(value))
                                {
                                    File.Delete(value);
                                }
                                // Logged even when the file was already gone.
                                logger?.Log(Logger.LOG_GENERIC_INFO, userName + " has deleted file '" + Path.GetFileName(value) + "'");
                                if (File.Exists(value + Utils.thumbExt))
                                {
                                    File.Delete(value + Utils.thumbExt);
                                }
                            }
                        }
                        catch
                        {
                            // A failure marks an error and the loop carries on. A single warning
                            // follows at the end.
                            errors = true;
                        }
                    }
                }
            }
            // Reached after deleting, errors or not. Only the cancel paths return earlier without
            // refreshing.
            Refresh(false, true);
            if (errors)
            {
                HintBox.Show("Unable to delete all files and folders.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
