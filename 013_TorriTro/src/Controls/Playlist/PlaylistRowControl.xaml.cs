/*
 * Draws one playlist row as a strip of cells: a row-number cell, then one cell per shown player,
 * each holding file icons scaled to fit the group's output sizes. A second constructor builds a
 * header row with no playlist row behind it, showing player names or overlay combo boxes. Dropped
 * cells, file icons and file details write media names into the row's outputs, then recalculate
 * the row duration and refresh the summary labels. The row's buttons, context menu and row-drag
 * mouse handlers call back into the owning PlaylistEditor, which usually rebuilds the whole
 * playlist afterwards. Handlers use the shared owner, playlistRow and playerId fields, so a header
 * row (playlistRow null) skips most row actions.
 */
using BraraRia;
using BraraRia.Configuration;
using BraraRia.Controls.General;
using BraraRia.Dialogues;
using BraraRia.Playlist;
using BraraRia.Shared;
using TorriTro.Dialogues;
using TorriTro.Editors;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace TorriTro.Controls.Playlist
{
    public partial class PlaylistRowControl : UserControl
    {
        /// <summary>
        /// Editor that hosts this row. Delete, move, paste and edit handlers call back into it to
        /// rebuild rows and durations.
        /// </summary>
        public PlaylistEditor owner;
        /// <summary>
        /// Row model this control edits. It is null for the header row made by the second
        /// constructor, and several handlers test for that before acting.
        /// </summary>
        public CRow playlistRow;
        /// <summary>
        /// Zero-based position of the row. The label shows it plus one, it picks the alternating
        /// row colour, and only row 0 can move its insert line to the top.
        /// </summary>
        public int lineNumber;
        public string playerId = "";

        /// <summary>
        /// Builds cells from the group's players and the row's player and output data. Row height
        /// and icon layout depend on whether the row needs transition files, so any change to that
        /// needs a full rebuild.
        /// </summary>
        public PlaylistRowControl(PlaylistEditor _owner, int _lineNumber, CRow _playlistRow, BraraRia.Classes.CGroup group, string _playerId)
        {
            InitializeComponent();
            owner = _owner;
            playlistRow = _playlistRow;
            lineNumber = _lineNumber;
            playerId = _playerId;
            // May be null when the group has no playlist group entry. It is only read for the
            // overlay-controls setting below.
            CPlaylistGroup playlistGroup = owner.playlistGroups.PlaylistGroup(group.name);

            // In test-card playlists all row-changing buttons are hidden. Sub-playlist rows also
            // lose Edit and the start/end and transition summaries, because those settings are not
            // edited here.
            btnEdit.Visibility = playlistRow.isSubPlaylist(playerId) || playlistRow.parent.isTestCardPlaylist() ? Visibility.Collapsed : Visibility.Visible;
            btnDelete.Visibility = playlistRow.parent.isTestCardPlaylist() ? Visibility.Collapsed : Visibility.Visible;
            btnUp.Visibility = playlistRow.parent.isTestCardPlaylist() ? Visibility.Collapsed : Visibility.Visible;
            btnDown.Visibility = playlistRow.parent.isTestCardPlaylist() ? Visibility.Collapsed : Visibility.Visible;
            btnAddBelow.Visibility = playlistRow.parent.isTestCardPlaylist() ? Visibility.Collapsed : Visibility.Visible;
            icnStartEnd.Visibility = playlistRow.isSubPlaylist(playerId) ? Visibility.Collapsed : Visibility.Visible;
            icnTransition.Visibility = playlistRow.isSubPlaylist(playerId) ? Visibility.Collapsed : Visibility.Visible;
            lblStartEnd.Visibility = playlistRow.isSubPlaylist(playerId) ? Visibility.Collapsed : Visibility.Visible;
            lblTransition.Visibility = playlistRow.isSubPlaylist(playerId) ? Visibility.Collapsed : Visibility.Visible;

            // Settings are per player when playerId is set, and row-level when it is empty.
            CRowSettings rowSettings = _playlistRow.getSettings(playerId);

            // Example: cmsRowHeight 60 with MinHeight 40 gives 60. When transition files are
            // needed it becomes 120, so the top half holds transition icons and the bottom half
            // holds main icons.
            this.Height = Math.Max(MinHeight, group.cmsRowHeight);
            if (rowSettings != null && rowSettings.transitionFilesRequired)
            {
                this.Height *= 2;
            }
            // The insert line stays hidden until a row drag passes over this row.
            rctInsert.Visibility = Visibility.Hidden;
            rctInsert.Fill = CThemes.getInsertColour();
            this.Background = CThemes.getRowColour(lineNumber);

            // The row-number cell accepts no drops and cannot be dragged, so it takes no part in
            // media copying.
            PlaylistCellControl rowIndex = new PlaylistCellControl(this);
            rowIndex.transRect.Visibility = Visibility.Hidden;
            rowIndex.Width = CConfigs.rowNumberCellWidth;
            rowIndex.Height = this.Height;
            rowIndex.border.BorderThickness = new Thickness(0, 0, 1, 0);
            rowIndex.lblPlaylists.Visibility = Visibility.Hidden;
            panelCell.Children.Add(rowIndex);

            TextBlock tb = new TextBlock();
            tb.Style = this.FindResource("TextBlockNormal") as Style;
            tb.HorizontalAlignment = HorizontalAlignment.Center;
            tb.TextTrimming = TextTrimming.WordEllipsis;
            tb.FontSize = 11;
            tb.LineHeight = this.Height;
            // Top padding centres the number vertically. Example: height 60 and font size 11 give
            // (60 - 11) / 2 = 24.5.
            tb.Padding = new Thickness(0, (this.Height - tb.FontSize) / 2, 0, 0);
            tb.Text = (lineNumber+1).ToString();
            rowIndex.border.Child = tb;
            rowIndex.border.AllowDrop = false;
            rowIndex.canDrag = false;
            rowIndex.isRowIndexCell = true;

            foreach (BraraRia.Classes.CGroupPlayer player in group)
            {
                // A cell is built for every player when playerId is empty, only for the matching
                // player otherwise, or for all players when DebugRows is on. In debug mode the
                // non-matching cells are disabled further down.
                if (string.IsNullOrEmpty(playerId) || playerId == player.id || CConfigs.DebugRows)
                {
                    PlaylistCellControl cell = new PlaylistCellControl(this, playlistRow.GetPlayer(player.id));
                    cell.Width = player.cmsColWidth;
                    cell.Height = this.Height;
                    cell.border.BorderThickness = new Thickness(0, 0, 1, 0);
                    panelCell.Children.Add(cell);

                    cell.overlays.Visibility = Visibility.Collapsed;
                    // Overlay controls are shown only with a Pro licence and when the group's
                    // settings ask for them.
                    if (owner.owner.m_licence.IsPro() && playlistGroup != null && playlistGroup.settings.cmsShowOverlayControls)
                    {
                        cell.overlays.Visibility = Visibility.Visible;
                    }

                    cell.transRect.Visibility = (rowSettings.transitionFilesRequired) ? Visibility.Visible : Visibility.Hidden;
                    if (cell.overlays.Visibility == Visibility.Visible)
                    {
                        // Pushes the transition strip below the overlay bar so the two do not
                        // overlap.
                        cell.transRect.Margin = new Thickness(0, cell.overlays.Height, 0, 0);
                    }
                    cell.transRect.Height = cell.OutputsHeight()/2;
                    // Cells in test-card playlists or sub-playlist rows accept no drops and cannot
                    // be dragged.
                    cell.AllowDrop = (!playlistRow.parent.isTestCardPlaylist() && !playlistRow.isSubPlaylist(playerId));
                    cell.border.AllowDrop = cell.AllowDrop;
                    cell.canDrag = cell.AllowDrop;
                    if (!playlistRow.parent.isTestCardPlaylist())
                    {
                         // The shared Drop handler is attached to the cell here and to each file
                         // icon in AddFileIcon, so both whole-cell and single-icon drops reach it.
                         cell.Drop += Drop;
                    }
                    if (CConfigs.DebugRows && !string.IsNullOrEmpty(playerId) && playerId != player.id)
                    {
                        cell.debugDisable();
                    }
                    // Set up ratio calc.
                    int gap = 10;
                    // When transition files are needed, each icon row gets half the outputs area.
                    double rowHeight = rowSettings.transitionFilesRequired ? cell.OutputsHeight() / 2 : cell.OutputsHeight();
                    double maxOutputWidth = player.TotalOutputWidth(1);
                    // First fits all outputs across the width, leaving one 10-unit gap per output
                    // plus one. Example: width 300, two outputs, TotalOutputWidth(1) of 3840 gives
                    // (300 - 30) / 3840 ≈ 0.070.
                    double ratio = (cell.Width - (gap + (player.Count * gap))) / maxOutputWidth;
                    // If the widths give icons too tall for the row, less a 10-unit margin top and
                    // bottom, the ratio is taken from height instead. Example: row height 100 and
                    // MaxOutputHeight(1) of 1080 give 80 / 1080 ≈ 0.074.
                    if (player.MaxOutputHeight(ratio) > rowHeight - (gap * 2))
                    {
                        ratio = (rowHeight - (gap * 2)) / player.MaxOutputHeight(1);
                    }
                    // Starting x centres the icons: the cell width minus the gaps between icons
                    // and the scaled widths, halved.
                    double xpos = (cell.Width - ((player.Count - 1) * gap) - player.TotalOutputWidth(ratio)) / 2;
                    // Sub-playlist rows show a label instead of per-output icons.
                    if (playlistRow.isSubPlaylist(playerId))
                    {
                        cell.lblPlaylists.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        cell.lblPlaylists.Visibility = Visibility.Hidden;
                        // Add controls for each output.
                        foreach (BraraRia.Classes.CGroupOutput output in player)
                        {
                            // Placeholder names are used while an output has no file. The drop
                            // code treats these values as empty slots.
                            string filename = CConfigs.DropMediaHere;
                            string transFilename = CConfigs.DropTransitionMediaHere;
                            COutput playlistOutput = _playlistRow.GetOutput(player.id, output.name);
                            // Adds an empty output for any group output that the row lacks, so
                            // later drops have an output object to write into.
                            if (playlistOutput == null)
                            {
                                BraraRia.Playlist.CPlayer playerOutput = playlistRow.GetPlayer(player.id);
                                if (playerOutput != null)
                                {
                                    playlistOutput = new BraraRia.Playlist.COutput(playerOutput, output, "", "", "", 0);
                                    playerOutput.Add(playlistOutput);
                                }
                            }
                            if (playlistOutput != null)
                            {
                                if (!string.IsNullOrEmpty(playlistOutput.filename))
                                {
                                    // Widget configs are resolved from the widgets folder and all
                                    // other files from the media folder.
                                    filename = (Utils.IsWidgetConfig(playlistOutput.filename) ? CConfigs.projectWidgetsDir : CConfigs.projectMediaDir) + playlistOutput.filename;
                                }
                                // Row-level views use the row transition file and single-player
                                // views use the player transition file.
                                if (string.IsNullOrEmpty(playerId) && !string.IsNullOrEmpty(playlistOutput.rowTransitionFilename))
                                {
                                    transFilename = (Utils.IsWidgetConfig(playlistOutput.rowTransitionFilename) ? CConfigs.projectWidgetsDir : CConfigs.projectMediaDir) + playlistOutput.rowTransitionFilename;
                                }
                                if (!string.IsNullOrEmpty(playerId) && !string.IsNullOrEmpty(playlistOutput.playerTransitionFilename))
                                {
                                    transFilename = (Utils.IsWidgetConfig(playlistOutput.playerTransitionFilename) ? CConfigs.projectWidgetsDir : CConfigs.projectMediaDir) + playlistOutput.playerTransitionFilename;
                                }
                            }
                            // Show transition files.
                            if (rowSettings.transitionFilesRequired)
                            {
                                // The transition icon uses the same x as the main icon, so the two
                                // stack vertically in the same column.
                                FileIcon row = AddFileIcon(xpos, ratio, gap, cell, transFilename, playlistOutput, output, true);
                                row.AllowDrop = !playlistRow.parent.isTestCardPlaylist();
                                row.canDrag = !playlistRow.parent.isTestCardPlaylist();
                            }
                            // Show main files.
                            FileIcon main = AddFileIcon(xpos, ratio, gap, cell, filename, playlistOutput, output, false);
                            main.AllowDrop = !playlistRow.parent.isTestCardPlaylist();
                            main.canDrag = !playlistRow.parent.isTestCardPlaylist();
                            // Only the main icon advances x. The cast truncates the step to a
                            // whole number.
                            xpos += (int)(main.Width + gap);
                        }
                    }
                }
            }

            // Must run after all cells are added, because updateSummary scans panelCell for
            // warnings.
            updateSummary();
        }

        /// <summary>
        /// Create dummy row, for editing sync and overlays.
        /// </summary>
        public PlaylistRowControl(PlaylistEditor _owner, BraraRia.Classes.CGroup group, string playerId, double height, BraraRia.Classes.COverlays overlays)
        {
            // This header row has no playlist row. Its cells cannot be hovered, dragged or dropped
            // on, and the RequestBringIntoView handler stops it from scrolling into view.
            InitializeComponent();

            this.MinHeight = height;
            this.Height = height;
            rctInsert.Visibility = Visibility.Hidden;

            // An empty playerId means the sync view: headers for every player, with the sync
            // player marked as master.
            bool isSync = string.IsNullOrEmpty(playerId);
            owner = _owner;
            playlistRow = null;
            btnEdit.Visibility = Visibility.Collapsed;
            btnDelete.Visibility = Visibility.Collapsed;
            btnUp.Visibility = Visibility.Collapsed;
            btnDown.Visibility = Visibility.Collapsed;
            btnAddBelow.Visibility = Visibility.Collapsed;
            tbName.Visibility = Visibility.Hidden;
            summaryIcons.Visibility = Visibility.Hidden;
            summaryLabels.Visibility = Visibility.Hidden;

            // Add row number cell.
            PlaylistCellControl rowIndex = new PlaylistCellControl(this);
            rowIndex.canHover = false;
            rowIndex.transRect.Visibility = Visibility.Hidden;
            rowIndex.Width = CConfigs.rowNumberCellWidth;
            rowIndex.Height = height;
            rowIndex.border.BorderThickness = new Thickness(0, 0, 1, 0);
            rowIndex.lblPlaylists.Visibility = Visibility.Hidden;
            rowIndex.canDrag = false;
            panelCell.Children.Add(rowIndex);
            // Without overlays, the row-number cell shows '#' and the player cells show names.
            // With overlays, it shows an edit button and the player cells show selectors.
            if (overlays == null)
            {
                // Add a '#' symbol
                TextBlock tb = new TextBlock();
                tb.Style = this.FindResource("TextBlockNormal") as Style;
                tb.HorizontalAlignment = HorizontalAlignment.Center;
                tb.TextTrimming = TextTrimming.WordEllipsis;
                tb.FontSize = 11;
                tb.LineHeight = height;
                tb.Padding = new Thickness(0, (height - tb.FontSize) / 2, 0, 0);
                tb.Text = "#";
                rowIndex.border.Child = tb;
            }
            else
            {
                // Add edit overlays button.
                Button btnEditOverlays = new Button();
                btnEditOverlays.Background = null;
                btnEditOverlays.BorderBrush = null;
                btnEditOverlays.HorizontalAlignment = HorizontalAlignment.Stretch;
                btnEditOverlays.VerticalAlignment = VerticalAlignment.Stretch;
                btnEditOverlays.FontFamily = new FontFamily("Segoe MDL2 Assets");
                btnEditOverlays.FontSize = 12;
                btnEditOverlays.Margin = new Thickness(4, 3, 4, 3);
                btnEditOverlays.ToolTip = "Edit Overlays";
                btnEditOverlays.Content = "\xE74C";
                // When the overlays editor reports a change, overlays are reloaded before the
                // playlist is rebuilt, so the new rows see the updated list.
                btnEditOverlays.Click += async (object s, RoutedEventArgs e) =>
                {
                    if (await owner.owner.runOverlaysEditor(group.name))
                    {
                        overlays.Load();
                        owner.PopulatePlaylist();
                    }
                };
                rowIndex.border.Child = btnEditOverlays;
            }
            rowIndex.border.AllowDrop = false;
            rowIndex.canDrag = false;

            // Add headers for each player.
            foreach (BraraRia.Classes.CGroupPlayer player in group)
            {
                if (isSync || playerId == player.id)
                {
                    PlaylistCellControl cell = new PlaylistCellControl(this);
                    cell.canHover = false;
                    cell.transRect.Visibility = Visibility.Hidden;
                    cell.Width = player.cmsColWidth;
                    cell.Height = height;
                    cell.border.BorderThickness = new Thickness(0, 0, 1, 0);
                    cell.lblPlaylists.Visibility = Visibility.Hidden;
                    panelCell.Children.Add(cell);
                    if (overlays == null)
                    {
                        TextBlock tb = new TextBlock();
                        tb.Style = this.FindResource("TextBlockNormal") as Style;
                        tb.HorizontalAlignment = HorizontalAlignment.Center;
                        tb.TextTrimming = TextTrimming.WordEllipsis;
                        tb.FontSize = 11;
                        // Unlike the '#' cell, this padding centres on the font's line spacing
                        // rather than the raw font size.
                        double ideaLineHeight = Math.Ceiling(tb.FontSize * tb.FontFamily.LineSpacing);
                        tb.LineHeight = height;
                        tb.Padding = new Thickness(0, (height - ideaLineHeight) / 2, 0, 0);
                        tb.Text = player.name;
                        if (isSync && player.sync)
                        {
                            tb.Text = tb.Text + " " + CConfigs.Master;
                        }
                        cell.border.Child = tb;
                    }
                    else
                    {
                        // add combo box
                        ComboBox cb = new ComboBox();
                        cb.FontSize = 11;
                        cb.HorizontalAlignment = HorizontalAlignment.Stretch;
                        cb.VerticalAlignment = VerticalAlignment.Stretch;
                        cb.ToolTip = "Select overlay";
                        cb.SelectedValuePath = "id";
                        // Template parts exist only after the template is applied. Each lookup is
                        // type-tested and skipped when a part is missing.
                        cb.Loaded += (object s, RoutedEventArgs e) =>
                        {
                            cb.ApplyTemplate();
                            if (cb.Template.FindName("ContentSite", cb) is FrameworkElement contentPresenter)
                            {
                                contentPresenter.Margin = new Thickness(5, 0, 23, 0);
                            }
                            // Remove border from ToggleButton to prevent double lines
                            if (cb.Template.FindName("ToggleButton", cb) is ToggleButton arrowToggle)
                            {
                                arrowToggle.ApplyTemplate();
                                if (arrowToggle.Template.FindName("Border", arrowToggle) is Border border)
                                {
                                    // Only the sync view keeps a top border on the arrow button.
                                    border.BorderThickness = new Thickness(0, isSync ? 1 : 0, 0, 0);
                                    border.Background = Brushes.Transparent;
                                }
                            }

                            // Widen the dropdown and keep left alignment under the combo
                            if (cb.Template.FindName("Popup", cb) is Popup popup)
                            {
                                popup.ApplyTemplate();
                                if (popup.Child is Grid g)
                                {
                                    g.Margin = new Thickness(-1, 0, 0, 0);
                                    g.MinWidth = 210;
                                }
                            }
                        };
                        // The combo is filled before SelectionChanged is attached, so selections
                        // made while filling do not write back to the playlist.
                        overlays.PopulateCombo(cb, group.name, player.id, owner.currentPlaylist);
                        cb.SelectionChanged += (object s, SelectionChangedEventArgs e) =>
                        {
                            BraraRia.Classes.COverlay overlay = cb.SelectedItem as BraraRia.Classes.COverlay;
                            // No selected overlay is stored as an empty id. The third argument
                            // tells whether the first entry is selected.
                            owner.currentPlaylist.setPlayerOverlay(player.id, overlay == null ? "" : overlay.id, cb.SelectedIndex == 0);
                        };
                        cell.border.Child = cb;
                    }
                    cell.border.AllowDrop = false;
                    cell.canDrag = false;
                }
            }
        }

        /// <summary>
        /// Adds a media file.
        /// </summary>
        public FileIcon AddFileIcon(double x, double ratio, double gap, PlaylistCellControl rowCell, string fileName, COutput playlistOutput, BraraRia.Classes.CGroupOutput output, bool isTransition)
        {
            // Uses this row's settings, so it needs a non-null playlistRow. Size limits are 0 when
            // the output allows any size, and file-type limits apply only to transition icons.
            CRowSettings rowSettings = playlistRow.getSettings(playerId);
            FileIcon row = new FileIcon(rowCell, null, fileName, false, playlistOutput, output.allowAnySizeMedia ? 0 : output.width, output.allowAnySizeMedia ? 0 : output.height, isTransition ? rowSettings.transitionFileTypes : (ushort)0);
            row.usage = isTransition ? CConfigs.MediaUsage.muTransition : CConfigs.MediaUsage.muMain;
            row.Width = Math.Max(0, output.width * ratio);
            // Negative scaled sizes are clamped to zero.
            row.Height = Math.Max(0, output.height * ratio);
            double rowHeight = rowSettings.transitionFilesRequired ? rowCell.OutputsHeight()/2 : rowCell.OutputsHeight();
            // Example: OutputsHeight 200 with transitions gives a 100 strip. A 60-high icon sits
            // at y 20 when it is a transition icon and at y 120 when it is a main icon.
            double yPos = (rowHeight - row.Height) / 2;
            if (rowSettings.transitionFilesRequired)
            {
                yPos += isTransition ? 0 : rowHeight;
            }
            row.Margin = new Thickness(x, yPos, 0, 0);
            x += (int)(row.Width + gap);
            row.AllowDrop = playlistRow.parent.isTestCardPlaylist();
            if (!playlistRow.parent.isTestCardPlaylist())
            {
                row.Drop += Drop;
            }
            // Children of Outputs are read back by index order in Drop, so the order icons are
            // added sets the slot order.
            rowCell.Outputs.Children.Add(row);
            return row;
        }

        /// <summary>
        /// Rebuilds warning icons and the summary labels from current settings. Drops, edits and
        /// duration changes call it again.
        /// </summary>
        public void updateSummary()
        {
            CRowSettings rowSettings = playlistRow.getSettings(playerId);

            if (!playlistRow.parent.isTestCardPlaylist())
            {
                // Check for sync issues and no space
                foreach (PlaylistCellControl cell in panelCell.Children)
                {
                    // Lack of space takes priority over a duration mismatch. The mismatch check
                    // runs only in sync playlists for cells with player data.
                    if (!cell.allOutputsVisible())
                    {
                        cell.btnMediaWarning.ToolTip = "No space to show all outputs.\nPlease increase column width in the setup app.";
                        cell.btnMediaWarning.Visibility = Visibility.Visible;
                    }
                    else if (playlistRow.parent.IsSync() && cell.playlistPlayer != null && !cell.playlistPlayer.checkOutputMediaDuration(playlistRow.calculatedDuration))
                    {
                        cell.btnMediaWarning.ToolTip = "Some media does not match the row duration.";
                        cell.btnMediaWarning.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        cell.btnMediaWarning.Visibility = Visibility.Collapsed;
                    }
                }
            }

            // Summary
            tbName.Text = rowSettings.displayName();
            lblDuration.Content = playlistRow.calculatedDurationString;
            // A value of zero or less means no date. Start and end are joined in two steps with "
            // - " between them, using the group's date format.
            if (rowSettings.start > 0)
            {
                lblStartEnd.Content = Utils.UnixToDateTime(rowSettings.start).ToString(owner.groups.cmsDateTimeFormat) + " - ";
            }
            else
            {
                lblStartEnd.Content = "No start date - ";
            }
            if (rowSettings.end > 0)
            {
                lblStartEnd.Content = lblStartEnd.Content?.ToString() + Utils.UnixToDateTime(rowSettings.end).ToString(owner.groups.cmsDateTimeFormat);
            }
            else
            {
                lblStartEnd.Content = lblStartEnd.Content?.ToString() + "No end date";
            }
            if (string.IsNullOrEmpty(rowSettings.transitionWidget))
            {
                lblTransition.Content = "No Transition";
            }
            else
            {
                lblTransition.Content = rowSettings.transitionWidget;
            }
        }
       
        /// <summary>
        /// Refuses to delete the last used row, then asks for confirmation. Only this row's data
        /// for the current playerId is removed, after which rows and durations are rebuilt.
        /// </summary>
        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (playlistRow != null)
            {
                CRowSettings rowSettings = playlistRow.getSettings(playerId);
                if (owner.currentPlaylist.NumberOfUtilizedRows() == 1)
                {
                    HintBox.Show("The playlist must contain at least one row.", "Delete Playlist Row", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                if (HintBox.Show("\"" + rowSettings.displayName() + "\"\n\nAre you sure you want to delete this playlist row?", "Delete Playlist Row", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    owner.currentPlaylist.DeletePlayerData(playlistRow, playerId);
                    owner.PopulatePlaylist();
                    owner.updateAllDurations();
                }
            }
        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            // editingRow is set only while the dialog is open and is cleared afterwards, even when
            // the dialog is cancelled.
            owner.editingRow = playlistRow;
            PlaylistRowEdit ple = new PlaylistRowEdit(owner, playlistRow, playerId);
            ple.Owner = Application.Current.MainWindow;
            if (ple.ShowDialog() == true)
            {
                CRowSettings rowSettings = playlistRow.getSettings(playerId);
                // Both flags capture the old values before the settings are overwritten, so
                // changes can be detected after copying.
                bool needRebuild = rowSettings.transitionFilesRequired;
                bool recalcRequired = (rowSettings.duration != ple.getDuration());

                rowSettings.name = ple.getName();
                rowSettings.duration = ple.getDuration();
                rowSettings.start = ple.getStart();
                rowSettings.end = ple.getEnd();
                rowSettings.transitionWidget = ple.getTransition();
                // The transition widget decides whether output files are needed and fills in the
                // allowed file types.
                rowSettings.transitionFilesRequired = Utils.TransitionRequiresOutputFiles(rowSettings.transitionWidget, ref rowSettings.transitionFileTypes);
                ple.getSchedules(ref rowSettings.schedules);
                ple.getNetworkMessages(ref rowSettings.networkMessages);
                if (!string.IsNullOrEmpty(rowSettings.transitionWidget))
                {
                    // Also copy transition widget config.    
                    string srcFilename = CConfigs.acquireTransitionsRepo + rowSettings.transitionWidget + "_temp" + Utils.widgetConfigExt;
                    // A new unique config name is made when the current file is missing or belongs
                    // to another widget. Otherwise the existing file is overwritten from the temp
                    // copy.
                    if (!File.Exists(CConfigs.projectTransitionsDir + rowSettings.transitionConfigFile) || !rowSettings.transitionConfigFile.StartsWith(rowSettings.transitionWidget + "_"))
                    {
                        // Make a unique filename for the widget.
                        rowSettings.transitionConfigFile = rowSettings.transitionWidget + "_" + Utils.MakeUID() + Utils.widgetConfigExt;
                    }
                    string destFilename = CConfigs.projectTransitionsDir + rowSettings.transitionConfigFile;
                    File.Copy(srcFilename, destFilename, true);
                }
                else
                {
                    rowSettings.transitionConfigFile = "";
                }
                // A change in whether transition files are needed changes row height and icon
                // layout, so the whole playlist is rebuilt. Otherwise only this row's summary and
                // the playlist duration are refreshed.
                if (needRebuild != rowSettings.transitionFilesRequired)
                {
                    if (recalcRequired)
                    {
                        playlistRow.calculateDuration(playerId);
                    }
                    owner.PopulatePlaylist();
                }
                else
                {
                    if (recalcRequired)
                    {
                        playlistRow.calculateDuration(playerId);
                        owner.updatePlaylistDuration();
                    }
                    updateSummary();
                }
            }
            owner.editingRow = null;
        }

        /// <summary>
        /// Handles three sources: a whole cell, one FileIcon, or a FileDetail. It handles two
        /// targets: one file icon or a whole cell.
        /// </summary>
        private void Drop(object sender, System.Windows.DragEventArgs e)
        {
            // Just ignore files from explorer.
            if (e.Data.GetData(DataFormats.FileDrop) != null)
            {
                // Marking file-explorer drops as handled stops them here without changing the row.
                e.Handled = true;
                return;
            }

            PlaylistCellControl dragCell = (PlaylistCellControl)e.Data.GetData(typeof(PlaylistCellControl));
            UserControl dragUC = null;
            string dragName = "";
            bool isWidget = false;
            if (dragCell == null)
            {
                dragUC = (FileIcon)e.Data.GetData(typeof(FileIcon));
                if (dragUC != null)
                {
                    dragName = (dragUC as FileIcon).fileName;
                    isWidget = (dragUC as FileIcon).isWidget;
                }
                else
                {
                    dragUC = (FileDetail)e.Data.GetData(typeof(FileDetail));
                    if (dragUC != null)
                    {
                        dragName = (dragUC as FileDetail).fileName;
                        isWidget = (dragUC as FileDetail).isWidget;                        
                    }
                }
            }
            if (dragUC != null && isWidget)
            {
                // For widgets, the name is replaced with the result of Utils.newWidgetConfig. That
                // name is also used at the end to open the config editor.
                dragName = Utils.newWidgetConfig(dragName);
            }

            // Check allowed file types here for dropping onto a file
            FileIcon dropFile = (sender as FileIcon);
            // Icon drops set Handled, which stops WPF routing the same drop up to the cell's
            // handler. Each drop is therefore handled once.
            if (dropFile != null && dropFile.playerOutput != null)
            {
                e.Handled = true;
                string dropName = "";
                if (dragCell != null)
                {
                    // When a whole cell is dropped on an icon, both cells must have the same
                    // number of icons. The source icon with the same output name supplies the
                    // file, and the last match wins.
                    if ((dropFile.owner is PlaylistCellControl) && dragCell.Outputs.Children.Count != (dropFile.owner as PlaylistCellControl).Outputs.Children.Count)
                    {
                        HintBox.ShowWithDeselectControl("Cell must be the same format.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, dropFile);
                        return;
                    }
                    foreach (FileIcon fi in dragCell.Outputs.Children)
                    {
                        if (fi.playerOutput.name == dropFile.playerOutput.name)
                        {
                            dropName = fi.fileName;
                        }
                    }
                }
                else if (dragUC != null)
                {
                    dropName = dragName;
                }
                if (!string.IsNullOrEmpty(dropName))
                {
                    // When replaceFile returns false, duration and selection are left unchanged.
                    if (!dropFile.replaceFile(dropName))
                    {
                        return;
                    }
                    playlistRow.calculateDuration(playerId);
                    updateSummary();
                    owner.updatePlaylistDuration();
                }
                // Selection is cleared unless the icon was dropped onto itself.
                if (dragUC != dropFile)
                {
                    owner.ClearAllSelected(null);
                }
            }

            // Check if dropping over a whole cell
            PlaylistCellControl dropCell = sender as PlaylistCellControl;
            if (dropCell != null && dropCell.playlistPlayer != null)
            {
                e.Handled = true;
                // Build a list of file names to copy
                List<string> fileNamesToCopy = new List<string>();
                // An empty target cell ends the drop without changes.
                if (dropCell.Outputs.Children.Count == 0)
                {
                    // Dropped cell won't have outputs if it is a transition row
                    return;
                }
                CConfigs.MediaUsage copyUsage = CConfigs.MediaUsage.muAll;
                if (dragCell != null)
                {
                    // Cell-to-cell copies need matching icon counts, because names are paired with
                    // target slots by position.
                    if (dragCell.Outputs.Children.Count != dropCell.Outputs.Children.Count)
                    {
                        HintBox.ShowWithDeselectControl("Cell must be the same format.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, dropCell);
                        return;
                    }
                    foreach (FileIcon fi in dragCell.Outputs.Children)
                    {
                        fileNamesToCopy.Add(fi.fileName);
                    }
                }
                else if (dragUC != null)
                {
                    if (playlistRow.getSettings(playerId).transitionFilesRequired)
                    {
                        // Limit copy to main or transition if appropriate.
                        copyUsage = e.GetPosition(dropCell).Y > dropCell.OutputsVertCenter() ? CConfigs.MediaUsage.muMain : CConfigs.MediaUsage.muTransition;
                    }
                    foreach (FileIcon fi in dropCell.Outputs.Children)
                    {
                        // One copy of the dragged name per slot keeps the indexes aligned with the
                        // target's children.
                        fileNamesToCopy.Add(dragName);
                    }
                }
                // Check existing media slots are not being moved to an empty slot
                if (fileNamesToCopy.Count > 0)
                {
                    // The first pass counts matching slots that already hold the same file and
                    // matching slots that hold some other real file. srcCounter advances for every
                    // child so that indexes stay aligned.
                    int srcCounter = 0;
                    int destEmptyCounter = 0;
                    int destCounter = 0;
                    foreach (FileIcon fi in dropCell.Outputs.Children)
                    {
                        if (copyUsage == CConfigs.MediaUsage.muAll || copyUsage == fi.usage)
                        {
                            if (fi.fileName == fileNamesToCopy[srcCounter])
                            {
                                destEmptyCounter++;
                            }
                            else if (!string.IsNullOrEmpty(fi.fileName) && fi.fileName != CConfigs.DropMediaHere && fi.fileName != CConfigs.DropTransitionMediaHere)
                            {
                                destCounter++;
                            }
                        }
                        srcCounter++;
                    }
                    // When every name already matches its slot, nothing is copied.
                    if (fileNamesToCopy.Count == destEmptyCounter)
                    {
                        return;
                    }
                    // Asks before overwriting when any matching slot holds a different real file.
                    if (destCounter > 0)
                    {
                        string dropType = copyUsage == CConfigs.MediaUsage.muTransition ? "Transition Media" : "Media";
                        if (HintBox.ShowWithDeselectControl("Replace all of the existing " + dropType.ToLower() + "?", "Replace " + dropType, MessageBoxButton.YesNo, MessageBoxImage.Question, dropCell) != MessageBoxResult.Yes)
                        {
                            return;
                        }
                    }
                    // Copy validated files.
                    srcCounter = 0;
                    int mediaNotCompatible = 0;
                    string failedType = "";
                    foreach (FileIcon fi in dropCell.Outputs.Children)
                    {
                        if (copyUsage == CConfigs.MediaUsage.muAll || copyUsage == fi.usage)
                        {
                            // Each file is checked against the slot's size and type limits. On a
                            // failure, failedType takes the kind of mismatch and the last one is
                            // reported.
                            if (Utils.CheckFileDimsAndType(fileNamesToCopy[srcCounter], fi.allowedMediaSize.Width, fi.allowedMediaSize.Height, fi.allowedTypes, ref failedType))
                            {
                                string filename = Utils.baseFilename(fileNamesToCopy[srcCounter]);
                                if (fi.usage == CConfigs.MediaUsage.muTransition)
                                {
                                    // Transition files go to the row-level or player-level field
                                    // depending on playerId, the same split used when drawing.
                                    if (string.IsNullOrEmpty(playerId))
                                    {
                                        fi.playerOutput.rowTransitionFilename = filename;
                                    }
                                    else
                                    {
                                        fi.playerOutput.playerTransitionFilename = filename;
                                    }
                                }
                                else
                                {
                                    fi.playerOutput.replaceFile(filename);
                                }
                                // If the row has no name, try setting 
                                // and update the summary line.
                                if (playlistRow != null && playlistRow.setNameFromFileIfEmpty(fileNamesToCopy[srcCounter], playerId))
                                {
                                    updateSummary();
                                }
                                fi.SetIcon(null, fileNamesToCopy[srcCounter]);
                            }
                            else
                            {
                                mediaNotCompatible++;
                            }
                        }
                        srcCounter++;
                    }
                    // Duration and summary are refreshed even when some slots failed, before the
                    // error is shown.
                    updateDuration();
                    owner.updatePlaylistDuration();
                    if (mediaNotCompatible > 0)
                    {
                        HintBox.ShowWithDeselectControl("Media is not the correct " + failedType +" for one or more of the " + SharedResources.Strings.OutputsL +".", "Error", MessageBoxButton.OK, MessageBoxImage.Error, dropCell);
                        return;
                    }
                }
            }
            // A dropped widget config opens in the editor through the owner's timer, after this
            // handler has finished.
            if (dragUC != null && isWidget && Utils.IsWidgetConfig(dragName))
            {
                // Run outputs editor afterwards.
                owner.startOpenWidgetConfigTimer(dragName);
            }
        }

        /// <summary>
        /// Updates the duration for this row and updates the summary.
        /// </summary>
        public void updateDuration()
        {
            // Does nothing for the header row.
            if (playlistRow != null)
            {
                playlistRow.calculateDuration(playerId);
                updateSummary();
            }
        }

        private void btnUp_Click(object sender, RoutedEventArgs e)
        {
            if (playlistRow != null)
            {
                // Passing true moves the row up and false moves it down, for this playerId only.
                // Rows are then rebuilt, so this control is replaced.
                owner.currentPlaylist.MovePlayerData(owner.currentGroup, playlistRow, true, playerId);
                owner.PopulatePlaylist();
                owner.updateAllDurations();
            }
        }

        private void btnDown_Click(object sender, RoutedEventArgs e)
        {
            if (playlistRow != null)
            {
                owner.currentPlaylist.MovePlayerData(owner.currentGroup, playlistRow, false, playerId);
                owner.PopulatePlaylist();
                owner.updateAllDurations();
            }
        }

        private void btnAddBelow_Click(object sender, RoutedEventArgs e)
        {
            // The owner adds the new row relative to this row and player.
            owner.addRowBelow(playlistRow, playerId);
        }

        private void UserControl_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            // Override need to bring into view after insert new row.
            e.Handled = (playlistRow == null);
        }

        #region Drag and Drop rows.

        /// <summary>
        /// Mouse has moved over this control during a row drag.
        /// </summary>
        private void Grid_MouseEnter(object sender, MouseEventArgs e)
        {
            // A row drag is recognised by the move-row cursor being set. The header row never
            // takes part.
            if (playlistRow != null && Mouse.OverrideCursor == CConfigs.MoveRowCursor)
            {
                // Ignore rows that are not visible due to a offset.
                if (playlistRow == null && owner.scrollPlaylist.VerticalOffset > 0)
                {
                    return;
                }
                // The owner keeps this row as the current drop target until MouseLeave clears it.
                owner.overDragRow(this); // Tell editor we have the row we need to drag.
                rctInsert.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Mouse has left this control during a row drag.
        /// </summary>
        private void Grid_MouseLeave(object sender, MouseEventArgs e)
        {
            if (playlistRow != null && Mouse.OverrideCursor == CConfigs.MoveRowCursor)
            {
                owner.overDragRow(null); // Clear editors drag reference.
                rctInsert.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Mouse has moved while over this control during a row drag.
        /// </summary>
        private void grid_MouseMove(object sender, MouseEventArgs e)
        {
            // Only the first row can place its insert line at the top, chosen by which half of the
            // row the pointer is over. The owner reads the choice through isInsertAbove.
            if (lineNumber == 0 && playlistRow != null && Mouse.OverrideCursor == CConfigs.MoveRowCursor)
            {
                rctInsert.VerticalAlignment = Mouse.GetPosition(this).Y < this.Height / 2 ? VerticalAlignment.Top : VerticalAlignment.Bottom;
            }
        }

        /// <summary>
        /// Show or hide the insert line on this control.
        /// </summary>
        public void showInsertLine(bool show)
        {
            rctInsert.Visibility = show ? Visibility.Visible : Visibility.Hidden;
            // Uses the same first-row top or bottom rule as grid_MouseMove, so a line shown by the
            // owner matches the pointer.
            if (show && lineNumber == 0 && playlistRow != null && Mouse.OverrideCursor == CConfigs.MoveRowCursor)
            {
                rctInsert.VerticalAlignment = Mouse.GetPosition(this).Y < this.Height / 2 ? VerticalAlignment.Top : VerticalAlignment.Bottom;
            }
        }

        /// <summary>
        /// Returns true if insert line is above this control.
        /// </summary>
        public bool isInsertAbove()
        {
            // True when the line is at the top edge, as only row 0 can set it. The dropped row
            // then goes before this one.
            return rctInsert.VerticalAlignment == VerticalAlignment.Top;
        }

        #endregion

        /// <summary>
        /// Disables the row and each cell. The constructor uses the cell version on cells that do
        /// not match playerId in debug mode.
        /// </summary>
        public void debugDisable()
        {
            this.IsEnabled = false;
            foreach (PlaylistCellControl c in panelCell.Children)
            {
                c.debugDisable();
            }
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            // One shared context menu serves several labels. PlacementTarget tells which label
            // opened it, and so which setting is copied or pasted.
            Label menuOwner = ((sender as MenuItem).Parent as ContextMenu).PlacementTarget as Label;
            if ((sender as MenuItem).Name == "miCopy")
            {
                if ((menuOwner == icnDuration) || (menuOwner == lblDuration))
                {
                    owner.setCopyDurationFromRow(playlistRow);
                }
                if ((menuOwner == icnStartEnd) || (menuOwner == lblStartEnd))
                {
                    owner.setCopyStartEndFromRow(playlistRow);
                }
                if ((menuOwner == icnTransition) || (menuOwner == lblTransition))
                {
                    owner.setCopyTransitionFromRow(playlistRow);
                }
            }
            if ((sender as MenuItem).Name == "miPaste")
            {
                if ((menuOwner == icnDuration) || (menuOwner == lblDuration))
                {
                    // A successful paste changes row settings, so rows and durations are rebuilt.
                    if (owner.pasteRowDuration(playlistRow))
                    {
                        owner.PopulatePlaylist();
                        owner.updateAllDurations();
                    }
                }
                if ((menuOwner == icnStartEnd) || (menuOwner == lblStartEnd))
                {
                    if (owner.pasteRowStartEnd(playlistRow))
                    {
                        owner.PopulatePlaylist();
                        owner.updateAllDurations();
                    }
                }
                if ((menuOwner == icnTransition) || (menuOwner == lblTransition))
                {
                    if (owner.pasteRowTransition(playlistRow))
                    {
                        owner.PopulatePlaylist();
                        owner.updateAllDurations();
                    }
                }
            }
        }

        /// <summary>
        /// Handles context menu opening for duration and start\end summary.
        /// </summary>
        private void ContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
        {
            // Sets the titles of the shared menu's first two items, copy then paste, for the label
            // clicked. Marking the event handled stops the menu for the test playlist or when the
            // menu or its items are missing.
            ContextMenu cm = (TryFindResource("CopyPasteMenu") as ContextMenu);
            if ((cm != null) && (owner.currentPlaylist.name != CShared.TestPlaylistName))
            {
                MenuItem miCopy = cm.Items[0] as MenuItem;
                MenuItem miPaste = cm.Items[1] as MenuItem;
                if ((miCopy != null) && (miPaste != null))
                {
                    if ((sender as Label == icnDuration) || (sender as Label == lblDuration))
                    {
                        miCopy.Header = "Copy Duration";
                        miPaste.Header = "Paste Duration";
                        // Paste is enabled only when the owner already holds a value of that kind.
                        miPaste.IsEnabled = owner.canPasteRowDuration();
                    }
                    if ((sender as Label == icnStartEnd) || (sender as Label == lblStartEnd))
                    {
                        miCopy.Header = "Copy Start\\End";
                        miPaste.Header = "Paste Start\\End";
                        miPaste.IsEnabled = owner.canPasteRowStartEnd();
                    }
                    if ((sender as Label == icnTransition) || (sender as Label == lblTransition))
                    {
                        miCopy.Header = "Copy Transition";
                        miPaste.Header = "Paste Transition";
                        miPaste.IsEnabled = owner.canPasteRowTransition();
                    }
                    return;
                }
            }
            e.Handled = true;
        }

        private void icnTransition_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Opens this row's transition widget config in the owner's widget editor, then sends
            // the owner's stage-only deploy message.
            string filename = CConfigs.projectTransitionsDir + playlistRow.getSettings(playerId).transitionConfigFile;
            owner.editWidgetConfig(filename, true, owner.owner.GetWindowHandle());
            owner.owner.pointToPoint.Advanced_SendStageOnlyDeployMessage();
        }
    }
}
