/*
 * Edits the transition media presets of one named group, shown as rows of cells next to a media
 * browser. The constructor loads the presets from a fixed subfolder of the project media root and
 * adds a preset group for each configured group. It then sets up the media selector and calls
 * Populate, which rebuilds every row from the data; later edits call it again. Row reordering runs
 * across three calls: startDragRow records the source and starts a polling timer, overDragRow
 * records the target, and the timer applies the move once the left button is released. Dropped
 * files or media icons become new presets, and closing with unsaved changes asks whether to save.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using BraraRia.Configuration;
using BraraRia.Dialogues;
using BraraRia.Classes;
using BraraRia.Controls.General;
using System.IO;
using Microsoft.Win32;

using static BraraRia.Utils;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Timers;
using Timer = System.Timers.Timer;
using System.ComponentModel;

using BraraRia;

namespace TorriTro
{
    /// <summary>
    /// Interaction logic for TransitionMediaPresetsEditor.xaml
    /// </summary>
    public partial class TransitionMediaPresetsEditor : Window
    {
        /// <summary>
        /// Supplies the logger, the user name and the deploy message used after imports.
        /// </summary>
        AdvancedEditorMainWindow m_mainWindow;
        private CTransitionMediaPresets m_presets;
        private CGroups m_groups;
        /// <summary>
        /// The same name picks both the configured group and the matching preset group, and lookups
        /// go through both.
        /// </summary>
        private string m_groupName = "";

        /// <summary>
        /// Whatever control is stored here is what the Delete key acts on in Window_KeyUp.
        /// </summary>
        public UserControl highlightedControl = null;

        /// <summary>
        /// Checked from the timer thread, because no mouse-up event arrives when the button is
        /// released outside the rows.
        /// </summary>
        [DllImport("user32.dll")]
        static extern short GetAsyncKeyState(int VirtualKeyPressed);

        int VK_LBUTTON = 0x01;
        Timer timerRowDrag;
        /// <summary>
        /// The drag state holds source and target rows while the move cursor is set; both are
        /// cleared once the drag ends.
        /// </summary>
        CTransitionPresetsRowControl draggedRowFrom = null;
        CTransitionPresetsRowControl draggedRowTo = null;

        /// <summary>
        /// One-shot permit that lets exactly one bring-into-view request through; see
        /// panelRows_RequestBringIntoView.
        /// </summary>
        bool allowNextBringIntoView = false;

        CTransitionPresetsFooterRowControl m_footerRow = null;

        CConfigs.ViewMode viewMode = CConfigs.ViewMode.vmLargeIcons;

        public TransitionMediaPresetsEditor(AdvancedEditorMainWindow _mainWindow, CGroups _groups, string _groupName)
        {
            InitializeComponent();
            CThemes.setTheme(this);

            panelHeaders.Background = null;
            panelRows.Background = null;

            m_mainWindow = _mainWindow;
            m_groups = _groups;
            m_groupName = _groupName;

            m_presets = new CTransitionMediaPresets(CConfigs.projectMediaRoot + @"Never Send\");

            foreach (var group in m_groups)
                m_presets.AddGroup(group.name);
            
            // Polls every 100 ms while a row drag is active; it is started by startDragRow and
            // stopped by its own handler.
            timerRowDrag = new Timer(100);
            timerRowDrag.Elapsed += (sender, e) =>
            {
                timerRowDragEllapse();
            };
  
            mediaSelector.Initialize(this, CConfigs.projectMediaDir, DirChanged, MediaImported, viewMode, CConfigs.SortMode.smAlpha, true, m_mainWindow.m_logger, m_mainWindow.user.name, 1);

            // The name and icon tables are indexed by the view mode's integer value, so they must
            // have an entry for each mode used.
            btnView.ToolTip = CConfigs.ViewModeNames[(int)viewMode];
            btnView.Content = CConfigs.ViewModeIcons[(int)viewMode];

            // -1 matches no row index, so the first build scrolls nowhere.
            Populate(-1);
        }

        private void timerRowDragEllapse()
        {
            // A result of zero means the button is neither down nor pressed since the last poll.
            // The handler runs on a thread-pool thread, so the UI work is marshalled with
            // Dispatcher.Invoke.
            if (GetAsyncKeyState(VK_LBUTTON) == 0)
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    // The move cursor is what marks a drag as live; if something else has replaced
                    // it, the timer keeps polling.
                    if (Mouse.OverrideCursor == CConfigs.MoveRowCursor)
                    {
                        timerRowDrag.Stop();

                        if (draggedRowTo != null && draggedRowFrom != null)
                        {
                            // The move happens only when a target row was hovered; afterwards
                            // Populate rebuilds the rows from the reordered data.
                            draggedRowTo.preset.parent.MovePreset(draggedRowFrom.preset, draggedRowTo.preset, draggedRowTo.isInsertAbove());
                            Populate(-1);
                        }

                        // Insert lines are hidden and references dropped whether or not a move
                        // took place.
                        if (draggedRowTo != null)
                        {
                            draggedRowTo.showInsertLine(false);
                            draggedRowTo = null;
                        }

                        if (draggedRowFrom != null)
                        {
                            draggedRowFrom.showInsertLine(false);
                            draggedRowFrom = null;
                        }

                        Mouse.OverrideCursor = null;
                    }
                }));
            }
        }

        /// <summary>
        /// Ignored unless a drag is in progress, so ordinary hovering never sets a target.
        /// </summary>
        public void overDragRow(CTransitionPresetsRowControl row)
        {
            if (Mouse.OverrideCursor == CConfigs.MoveRowCursor)
                draggedRowTo = row;
        }

        private void scrollRows_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Keeps the header strip aligned horizontally with the scrolled rows.
            scrollHeaders.ScrollToHorizontalOffset(scrollRows.HorizontalOffset);
        }

        private void scrollRows_MouseUp(object sender, MouseButtonEventArgs e)
        {
            ClearAllSelected(null);
        }

        public void startDragRow(CTransitionPresetsRowControl row)
        {
            Mouse.OverrideCursor = CConfigs.MoveRowCursor;

            draggedRowFrom = row;

            timerRowDrag.Start();

            row.showInsertLine(true);
        }

        /// <summary>
        /// Deselects every selected FileIcon in the preset rows except keepSelected; passing null
        /// deselects them all. Header and footer rows are skipped by the type check. Every cell
        /// child must be a CTransitionPresetsCellControl, and every output a FileIcon.
        /// </summary>
        public void ClearAllSelected(UserControl keepSelected)
        {
            foreach (UIElement controlRow in panelRows.Children)
            {
                if (controlRow is CTransitionPresetsRowControl)
                {
                    foreach (UIElement controlCell in (controlRow as CTransitionPresetsRowControl).panelCell.Children)
                        foreach (FileIcon fileIcon in (controlCell as CTransitionPresetsCellControl).Outputs.Children)
                            if (keepSelected != fileIcon)
                                if (fileIcon.Selected())
                                    fileIcon.deselect();
                }
            }
        }

        private void scrollRows_Drop(object sender, DragEventArgs e)
        {
            // Holds the index of the last preset that was added successfully. For example, if
            // three files are dropped and only the first and third succeed, it ends as the third
            // one's index.
            int lastAddedIndex = -1;

            void processDropped(string filePath)
            {
                string fileName = filePath;

                fileName = baseFilename(fileName);

                CTransitionPresetsGroup group = m_presets.GetGroup(m_groupName);
                if (group != null)
                {
                    var cmgroup = m_groups.FindGroup(m_groupName);
                    if (cmgroup != null)
                    {
                        // Each dropped item becomes a preset with an empty name; a negative result
                        // means the media was refused.
                        int i = group.AddPreset(cmgroup, null, "", fileName);
                        if (i > -1)
                        {
                            lastAddedIndex = i;
                        }
                    }
                }
            }

            // All three data formats are checked in turn, so one drop can contribute from more
            // than one of them.
            var files = (string[])e.Data.GetData(DataFormats.FileDrop);

            if (files != null)
            {
                Mouse.OverrideCursor = Cursors.Wait;
                foreach (string filePath in files)
                    processDropped(filePath);
                Mouse.OverrideCursor = null;
            }

            var fileIcon = (FileIcon)e.Data.GetData(typeof(FileIcon));

            if (fileIcon != null)
            {
                Mouse.OverrideCursor = Cursors.Wait;
                processDropped(fileIcon.fileName);
                Mouse.OverrideCursor = null;
            }

            var fileDetail = (FileDetail)e.Data.GetData(typeof(FileDetail));

            if (fileDetail != null)
            {
                Mouse.OverrideCursor = Cursors.Wait;
                processDropped(fileDetail.fileName);
                Mouse.OverrideCursor = null;
            }

            if (lastAddedIndex > -1)
            {
                Populate(lastAddedIndex);
            }
            else
            {
                // Also shown when the drop carried none of the three formats, because nothing was
                // added.
                HintBox.Show($"Unable to add row because the media is not correct for the {SharedResources.Strings.OutputsL}.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            e.Handled = true;
        }

        private void panelRows_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            // Blocks every bring-into-view request except the one Populate permits, so clicking
            // into a cell does not make the rows jump. The flag resets after any request.
            e.Handled = !allowNextBringIntoView;

            allowNextBringIntoView = false;
        }

        /// <summary>
        /// Discards all controls and rebuilds them. Nothing appears if either the configured group
        /// or the preset group is missing. showIndex is the preset's position in the group and
        /// selects the row to scroll to.
        /// </summary>
        public void Populate(int showIndex)
        {
            Mouse.OverrideCursor = Cursors.Wait;

            ClearControls();

            var cmGroup = m_groups.FindGroup(m_groupName);
            if (cmGroup != null)
            {
                CTransitionPresetsRowControl header = new CTransitionPresetsRowControl(this, cmGroup, CConfigs.playlistHeadersRowHeight);
                panelHeaders.Children.Add(header);

                CTransitionPresetsGroup group = m_presets.GetGroup(m_groupName);
                if (group != null)
                {
                    int r = 0;
                    CTransitionPresetsRowControl bringIntoView = null;

                    int index = 0;

                    foreach (CTransitionPresetsPreset preset in group)
                    {
                        // r numbers the rows in the same order as the presets, starting at 0.
                        var row = new CTransitionPresetsRowControl(this, r++, preset, cmGroup);
                        panelRows.Children.Add(row);
                        if (showIndex == index)
                            bringIntoView = row;

                        index++;
                    }

                    // The footer goes after the preset rows, so it always stays last.
                    m_footerRow = new CTransitionPresetsFooterRowControl(this, cmGroup);
                    panelRows.Children.Add(m_footerRow);

                    if (bringIntoView != null)
                    {
                        // Set just before BringIntoView so the request handler lets this one
                        // request through.
                        allowNextBringIntoView = true;
                        bringIntoView.BringIntoView();
                    }
                }
            }

            Mouse.OverrideCursor = null;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // Confirmation is shown only when save reports success.
            if (m_presets.save(false))
                HintBox.Show("Transition media presets saved OK.", "Save", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void ClearControls()
        {
            panelHeaders.Children.Clear();
            panelRows.Children.Clear();
        }

        private void MediaImported()
        {
            m_mainWindow.pointToPoint!.Advanced_SendStageOnlyDeployMessage();
        }

        private void DirChanged(string dir, int fileCount)
        {
            // Shows the folder relative to the selector's root. A directory equal to the root
            // becomes empty, which clears the label and hides the Up button.
            if (dir.StartsWith(mediaSelector.RootDir()))
                dir = dir.Remove(0, mediaSelector.RootDir().Length);
            if (!string.IsNullOrEmpty(dir))
                dir = IncludeTrailingPathDelimiter(dir);
            lblFolder.Content = dir;
            btnUp.Visibility = string.IsNullOrEmpty(dir) ? Visibility.Hidden : Visibility.Visible;
        }

        private void btnUp_Click(object sender, RoutedEventArgs e)
        {
            mediaSelector.Up();
        }

        /// <summary>
        /// Accepts either a cell, which takes all of its icons, or a single FileIcon that has a
        /// playerOutput. Any other control does nothing. After confirmation, each output is cleared
        /// and its icon is reset to the drop placeholder.
        /// </summary>
        public void RemoveMediaFromControl(UserControl control)
        {
            List<FileIcon> fileIcons = new List<FileIcon>();

            if (control is CTransitionPresetsCellControl)
            {
                foreach (FileIcon fileIcon in (control as CTransitionPresetsCellControl).Outputs.Children)
                    fileIcons.Add(fileIcon);
            }
            else if (control is FileIcon && (control as FileIcon).playerOutput != null)
            {
                fileIcons.Add(control as FileIcon);
            }

            if (fileIcons.Count > 0)
            {
                if (HintBox.Show("Are you sure you want to remove this media?", "Remove Media", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;

                foreach (FileIcon fileIcon in fileIcons)
                {
                    fileIcon.playerOutput!.clear();
                    fileIcon.SetIcon(null, CConfigs.DropMediaHere);
                }
            }
        }

        private void btnDeleteMedia_Click(object sender, RoutedEventArgs e)
        {
            mediaSelector.Delete();
        }

        private void btnView_Click(object sender, RoutedEventArgs e)
        {
            // Toggles between large icons and icons only; any other starting mode switches to
            // large icons.
            viewMode = viewMode == CConfigs.ViewMode.vmLargeIcons ? CConfigs.ViewMode.vmIcons : CConfigs.ViewMode.vmLargeIcons;

            btnView.ToolTip = CConfigs.ViewModeNames[(int)viewMode];
            btnView.Content = CConfigs.ViewModeIcons[(int)viewMode];

            mediaSelector.SetViewMode(viewMode, true);
        }

        private void btnNewFolder_Click(object sender, RoutedEventArgs e)
        {
            var input = new BraraRia.Dialogues.InputBox("New Folder", "Enter a new folder name", "");
            input.Owner = Application.Current.MainWindow;
            if ((bool)input.ShowDialog())
            {
                // Creates the folder inside the directory the selector is currently showing, and
                // refreshes the selector only if the folder now exists.
                var dirInfo = Directory.CreateDirectory(IncludeTrailingPathDelimiter(mediaSelector.directory) + IncludeTrailingPathDelimiter(input.edInput.Text));
                if (dirInfo.Exists)
                    mediaSelector.Refresh(false);
            }
        }

        private void btnImportMedia_Click(object sender, RoutedEventArgs e)
        {
            string filter = "Video (*.avi;*.mov;*.mp4;...)|*.mkv;*.mk3d;*.mka;*.mks;*.m4v;*.m2v;*.mfp;*.mpa;*.mpg;*.mpeg;*.mp4;*.m4p;*.mpe;*.mpv;*.mp2;*.avi;*.vob;*.divx;*.ts;*.tsv;*.tsa;*.wmv;*.wma;*.asx;*.asf;*.fpx;*.wav;*.mid;*.midi;*.aiff;*.mp3;*.mov;*.qt;*.flc;*.ogg;*.webm;*.ogm;*.ogv;*.dv;*.3g2;*.3gpp;*.mj2;*.dvb;*.dcf;*.m21;*.flv;*.f4v;*.f4p;*.f4a;*.f4b";
            mediaSelector.Import(filter, null);
        }

        /// <summary>
        /// Keeps asking until a unique name is entered, which returns true, or the dialog is
        /// cancelled, which returns false. On cancel, name keeps the last text that was entered, or
        /// the original if none was.
        /// </summary>
        public bool EditPresetName(CTransitionPresetsGroup group, ref string name)
        {
            while (true)
            {
                var input = new BraraRia.Dialogues.InputBox("Preset name", "Enter a unique preset name", name, false, true);
                input.Owner = Application.Current.MainWindow;
                if (input.ShowDialog() != true)
                    break;

                name = input.edInput.Text;

                if (group.IsUniqueName(name))
                    return true;

                HintBox.Show("That preset name already exists. Please choose another.", "Preset name", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            return false;
        }

        private void btnAddPreset_Click(object sender, RoutedEventArgs e)
        {
            var group = m_presets.GetGroup(m_groupName);
            if (group != null)
            {
                var cmgroup = m_groups.FindGroup(m_groupName);
                if (cmgroup != null)
                {
                    // The suggested unique name is the dialog's starting text.
                    string name = group.GetUniquePresetName();

                    if (EditPresetName(group, ref name))
                    {
                        // The new preset starts with no media; Populate then scrolls to it.
                        int i = group.AddPreset(cmgroup, null, name, "");
                        if (i > -1)
                            Populate(i);
                    }
                }
            }
        }

        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
                if (highlightedControl != null)
                    RemoveMediaFromControl(highlightedControl);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Yes saves and lets the window close; No closes without saving; Cancel, or any other
            // result, keeps the window open.
            if (m_presets.Modified())
            {
                MessageBoxResult result = HintBox.Show("Preset changes will be lost.\n\nSave preset changes before closing?", "Save", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                    m_presets.save(false);
                else if (result != MessageBoxResult.No)
                    e.Cancel = true;
            }
        }
    }
}
