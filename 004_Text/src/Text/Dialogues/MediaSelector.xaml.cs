/*
 * A modal picker for a single media file, built on the embedded mediaSelector control. The
 * constructor limits the control to one selection of the allowed types, wires DirChanged and
 * OnSelectionChanged as callbacks and opens CConfigs.projectMediaDir. The callbacks keep the
 * folder label, the Up button and the OK button in step with the control. OK closes with
 * DialogResult true, and the toolbar buttons forward delete (shown only when isAdmin is true),
 * import, new-folder and up actions to the control.
 */
using System;
using System.Windows;
using BraraRia.Configuration;
using BraraRia.Controls.General;

namespace BraraRia.Dialogues
{
    /// <summary>
    /// Interaction logic for MediaSelector.xaml
    /// </summary>
    public partial class MediaSelectorDialogue : Window
    {
        /// <summary>
        /// Passed unchanged to the selector's file filter.
        /// </summary>
        private ushort allowedTypes;

        public MediaSelectorDialogue(string title, ushort _allowedTypes, bool isAdmin = false)
        {
            InitializeComponent();
            CThemes.setTheme(this);

            allowedTypes = _allowedTypes;
            this.Title = title;
            this.btnDeleteMedia.Visibility =  isAdmin ? System.Windows.Visibility.Visible: System.Windows.Visibility.Collapsed;
            this.btnOK.IsEnabled = false;

            mediaSelector.SetMultiSelectEnabled(false);
            mediaSelector.SetFileFilter(false, allowedTypes);
            mediaSelector.DirChanged = DirChanged;
            mediaSelector.OnSelectionChanged = OnSelectionChanged;
            mediaSelector.ChangeDir(CConfigs.projectMediaDir, false);
        }

        #region handlers FileList
        void OnSelectionChanged(bool doubleClicked)
        {
            // OK is enabled only while something is selected, and a double-click with a selection
            // acts as pressing OK.
            this.btnOK.IsEnabled = mediaSelector.SelectionCount(false) > 0;
            if (this.btnOK.IsEnabled & doubleClicked)
            {
                btnOK_Click(null, null);
            }
        }

        void DirChanged(string dir, int count)
        {
            // Shows the folder relative to the selector's root. With root C:\Media\ and dir
            // C:\Media\Clips, the label gets Clips after IncludeTrailingPathDelimiter. At the root
            // itself dir becomes empty, the label is blank and Up is hidden.
            if (dir.StartsWith(mediaSelector.RootDir()))
            {
                dir = dir.Remove(0, mediaSelector.RootDir().Length);
            }
            if (!string.IsNullOrEmpty(dir))
            {
                dir = Utils.IncludeTrailingPathDelimiter(dir);
            }
            lblFolder.Content = dir;
            // Hidden rather than Collapsed, so the button keeps its space in the layout.
            btnUp.Visibility = string.IsNullOrEmpty(dir) ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;
        }
        #endregion

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnDeleteMedia_Click(object sender, RoutedEventArgs e)
        {
            mediaSelector.Delete();
        }

        private void btnImportMedia_Click(object sender, RoutedEventArgs e)
        {
            mediaSelector.ImportMedia(null);
        }

        private void btnNewFolder_Click(object sender, RoutedEventArgs e)
        {
            // fileCharsOnly is true, so the name cannot contain invalid file-name characters. An
            // empty name is accepted, and it resolves to the current folder.
            var inputDlg = new InputBox("New Folder", "Enter a new folder name", "", true);
            inputDlg.Owner = this;
            if ((bool)inputDlg.ShowDialog())
            {
                var nfolder = Utils.IncludeTrailingPathDelimiter(mediaSelector.directory) + Utils.IncludeTrailingPathDelimiter(inputDlg.edInput.Text);

                // CreateDirectory also succeeds when the folder already exists. The list is then
                // refreshed so the new folder appears.
                var tmpDir = System.IO.Directory.CreateDirectory(nfolder);
                if (tmpDir.Exists)
                {
                    mediaSelector.Refresh(false);
                }
            }
        }

        private void btnUp_Click(object sender, RoutedEventArgs e)
        {
            mediaSelector.Up();
        }
    }
}
