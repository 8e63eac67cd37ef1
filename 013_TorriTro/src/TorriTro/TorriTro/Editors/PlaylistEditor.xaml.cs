/*
 * Drives the playlist editing panel: a group combo feeds a playlist combo, which feeds a player
 * combo, and together they pick the rows that PopulatePlaylist turns into row controls above a
 * footer row. The shared state is currentGroup, currentPlaylist and currentPlayer. An empty player
 * id from getCurrentPlayerId means every edit goes to row-level settings; a real id means edits go
 * to that player's settings. Three thread-pool timers handle row drag polling, a delayed
 * widget-config editor and media filter text, and each marshals its work back through the
 * Dispatcher. Initialize must run first because it creates the timers, binds the groups and sets
 * up the media selector beside the playlist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.IO;
using System.Timers;
using System.Runtime.InteropServices;

using BraraRia;
using BraraRia.Classes;
using BraraRia.Configuration;
using BraraRia.Controls.General;
using BraraRia.Playlist;
using BraraRia.Shared;
using TorriTro.Controls.Playlist;
using BraraRia.Dialogues;
using Acquire;
using TorriTro.Dialogues;
using Utils = BraraRia.Utils;

namespace TorriTro.Editors
{
    /// <summary>
    /// Interaction logic for PlaylistEditor.xaml
    /// </summary>
    public partial class PlaylistEditor : UserControl
    {
        public CConfigs configs;
        public CGroups groups;
        public AdvancedEditorMainWindow owner;
        public CPlaylistGroups playlistGroups;
        /// <summary>
        /// Current selection shared by every handler; changing the group clears the playlist, and
        /// selecting a different playlist clears the player, so each stays consistent with the
        /// level above it.
        /// </summary>
        public CGroup currentGroup;
        public CPlaylist currentPlaylist;
        public CGroupPlayer currentPlayer;

        /// <summary>
        /// Win32 call used by the drag timer to poll the mouse button from a thread-pool thread,
        /// where WPF input state cannot be read.
        /// </summary>
        [DllImport("user32.dll")]
        static extern short GetAsyncKeyState(int VirtualKeyPressed);
        /// <summary>
        /// Win32 virtual-key code of the left mouse button, passed to GetAsyncKeyState.
        /// </summary>
        int VK_LBUTTON = 0x01;

        /// <summary>
        /// Row and cell controls report hover and click here; the Delete key acts on
        /// selectedControl first and falls back to highlightedControl.
        /// </summary>
        public UserControl highlightedControl;
        public UserControl selectedControl;

        /// <summary>
        /// One-shot permission consumed by panelPlaylist_RequestBringIntoView; while false, every
        /// bring-into-view request from the playlist panel is swallowed.
        /// </summary>
        private bool allowNextBringIntoView;

        private PlaylistFooterRow m_playlistFooterRow;

        /// <summary>
        /// Polled every 100 ms during a row drag; draggedRowFrom is set when the drag starts and
        /// draggedRowTo follows the row under the mouse.
        /// </summary>
        System.Timers.Timer timerRowDrag;
        private PlaylistRowControl draggedRowFrom;
        private PlaylistRowControl draggedRowTo;

        /// <summary>
        /// Clipboard for row duration and start/end values; -1 means nothing has been copied, and
        /// the canPaste methods test exactly that.
        /// </summary>
        public int copyDurationValue = -1;
        public long copyStartValue = -1;
        public long copyEndValue = -1;
        public CRow editingRow;
        /// <summary>
        /// Copied transition settings, plus the group name and player id that were current when
        /// copying, so pasting can warn about a group or sync mode mismatch.
        /// </summary>
        public CRow copyTransitionRow;
        public string copyTransitionGroup = "";
        public string copyTransitionPlayer = "";

        /// <summary>
        /// Used as a 100 ms one-shot delay: its tick stops it, then opens the config editor for
        /// timerConfigFilename on the UI thread.
        /// </summary>
        System.Timers.Timer timerOpenWidgetConfig;
        private string timerConfigFilename = "";

        /// <summary>
        /// Delays applying the media filter text; each tick stops the timer and pushes the text the
        /// search box holds at that moment.
        /// </summary>
        System.Timers.Timer timerFilter;

        /// <summary>
        /// Filename stored by Ctrl+C on a selected file icon and written to the selected icons by
        /// Ctrl+V.
        /// </summary>
        public string copiedFileName = "";

        /// <summary>
        /// colPlayer toggles between the zero-width gridClosed and the width captured from the
        /// layout in the constructor.
        /// </summary>
        GridLength gridClosed = new GridLength(0, GridUnitType.Pixel);
        GridLength playerColumnWidthOpen;

        /// <summary>
        /// Rows placed in spHeaders: a player headers row, and an overlay row that exists only for
        /// pro licences with overlay controls enabled; null means that row is absent.
        /// </summary>
        private PlaylistRowControl playerHeadersRow;
        private PlaylistRowControl playerOverlaysRow;

        /// <summary>
        /// Set when the theme changes while the control is hidden, so the rebuild waits until it
        /// becomes visible.
        /// </summary>
        private bool repopulateWhenShown = false;

        public PlaylistEditor()
        {
            InitializeComponent();

            // Captures the designed width before SetEnablements can collapse the column, so it can
            // be restored later.
            playerColumnWidthOpen = colPlayer.Width;

            // With a null background these panels draw nothing behind their children and are not
            // hit-tested in their empty areas.
            spHeaders.Background = null;
            panelPlaylist.Background = null;
        }

        /// <summary>
        /// Recalculates each row control's duration, then refreshes the footer total; any other
        /// kinds of children, such as the footer, are skipped in the loop.
        /// </summary>
        public void updateAllDurations()
        {
            foreach (object child in panelPlaylist.Children)
            {
                if (child is PlaylistRowControl)
                {
                    (child as PlaylistRowControl).updateDuration();
                }
            }
            updatePlaylistDuration();
        }

        /// <summary>
        /// The footer exists only after PopulatePlaylist has run and is nulled by
        /// ClearPlaylistControls, so the null check covers an empty panel.
        /// </summary>
        public void updatePlaylistDuration()
        {
            if (m_playlistFooterRow != null)
            {
                m_playlistFooterRow.updatePlaylistDuration();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread every 100 ms while a row drag is active. While the button
        /// is held it auto-scrolls; once released it completes the move on the UI thread.
        /// </summary>
        private void timerRowDragEllapse()
        {
            // A nonzero result is treated as the left button still being down.
            if (GetAsyncKeyState(VK_LBUTTON) != 0)
            {
                // Scrolling touches WPF controls, so it has to run on the UI thread; a mouse above
                // the viewer (negative Y) scrolls up one line, and one below its height scrolls
                // down.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Point p = System.Windows.Input.Mouse.GetPosition(scrollPlaylist);
                    if (p.Y < 0)
                    {
                        scrollPlaylist.LineUp();
                    }
                    else
                    if (p.Y > scrollPlaylist.ActualHeight)
                    {
                        scrollPlaylist.LineDown();
                    }
                });
            }

            // Checked again rather than using else, so the tick can both scroll and finish if the
            // button is released between the two calls.
            if (GetAsyncKeyState(VK_LBUTTON) == 0)
            {
                Dispatcher.Invoke(() =>
                {
                    // The move cursor marks an active drag; if something else has replaced the
                    // cursor, the drop is ignored and the timer keeps polling.
                    if (System.Windows.Input.Mouse.OverrideCursor == CConfigs.MoveRowCursor)
                    {
                        timerRowDrag.Stop();

                        if (draggedRowTo != null && draggedRowFrom != null)
                        {
                            // Both ends must be known, so releasing without passing over any row
                            // moves nothing; isInsertAbove picks which side of the target the data
                            // lands on.
                            currentPlaylist.MovePlayerData(currentGroup, draggedRowFrom.playlistRow, draggedRowTo.playlistRow, getCurrentPlayerId(), draggedRowTo.isInsertAbove());
                            // Rebuilding is needed because moving player data changes the order of
                            // the rows the controls were built from.
                            PopulatePlaylist(-1);
                            updateAllDurations();
                        }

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

                        // Clearing the override cursor also stops overDragRow from recording
                        // further targets.
                        System.Windows.Input.Mouse.OverrideCursor = null;
                    }
                });
            }
        }

        /// <summary>
        /// The filename is stored before the timer starts because the tick reads it later.
        /// </summary>
        public void startOpenWidgetConfigTimer(string _configFilename)
        {
            timerConfigFilename = _configFilename;
            timerOpenWidgetConfig.Start();
        }

        private void timerOpenWidgetConfigEvent()
        {
            // Stopping on the first tick turns the repeating timer into a single delayed call.
            timerOpenWidgetConfig.Stop();

            Dispatcher.Invoke(() =>
            {
                editWidgetConfig(timerConfigFilename, false, owner.GetWindowHandle());
            });
        }

        /// <summary>
        /// Begins a row drag. The move cursor is the flag the other drag methods test, and the
        /// timer is what finishes the drag once the mouse button is released.
        /// </summary>
        public void startDragRow(PlaylistRowControl row)
        {
            System.Windows.Input.Mouse.OverrideCursor = CConfigs.MoveRowCursor;
            draggedRowFrom = row;
            timerRowDrag.Start();
            row.showInsertLine(true);
        }

        /// <summary>
        /// Records the hovered row as the drop target only while a drag is running.
        /// </summary>
        public void overDragRow(PlaylistRowControl row)
        {
            if (System.Windows.Input.Mouse.OverrideCursor == CConfigs.MoveRowCursor)
            {
                draggedRowTo = row;
            }
        }

        /// <summary>
        /// Must be called once before the control is used: it stores the shared collections,
        /// creates the timers, binds the group combo, and sets up the media selector and its view
        /// and sort buttons.
        /// </summary>
        public void Initialize(AdvancedEditorMainWindow _owner, CConfigs _configs, CGroups _groups, CPlaylistGroups _playlistGroups)
        {
            owner = _owner;
            groups = _groups;
            configs = _configs;
            playlistGroups = _playlistGroups;

            // System.Timers.Timer repeats by default and fires on a thread-pool thread, which is
            // why each handler marshals to the Dispatcher.
            timerRowDrag = new System.Timers.Timer(100);
            timerRowDrag.Elapsed += (sender, e) => timerRowDragEllapse();

            timerOpenWidgetConfig = new System.Timers.Timer(100);
            timerOpenWidgetConfig.Elapsed += (sender, e) => timerOpenWidgetConfigEvent();

            // One second between filter updates, compared with 100 ms for drag polling and the
            // widget-config delay.
            timerFilter = new System.Timers.Timer(1000);
            timerFilter.Elapsed += (sender, e) => timerFilterEvent();

            // Playlist controls are emptied first, since no playlist is selected yet.
            ClearPlaylistControls();

            // Only admin users get the delete-media button.
            btnDeleteMedia.Visibility = owner.user.isAdmin() ? Visibility.Visible : Visibility.Collapsed;

            cbGroups.ItemsSource = groups;
            cbGroups.Items.Filter = FilterGroupItems;
            // Selecting index 0 fires cbGroups_SelectionChanged, which sets currentGroup and fills
            // the playlist combo.
            cbGroups.SelectedIndex = 0;

            // DirChanged and MediaImported are passed as callbacks the media selector invokes on
            // folder changes and imports.
            mediaSelector.Initialize(this, CConfigs.projectMediaDir, DirChanged, MediaImported, CConfigs.fileViewMode, CConfigs.fileSortMode, true, owner.m_logger, owner.user.name, 7);
            btnView.ToolTip = CConfigs.ViewModeNames[(int)CConfigs.fileViewMode];
            btnView.Content = CConfigs.ViewModeIcons[(int)CConfigs.fileViewMode];
            btnSort.ToolTip = CConfigs.SortModeNames[(int)CConfigs.fileSortMode];
            btnSort.Content = CConfigs.SortModeIcons[(int)CConfigs.fileSortMode];

            SetEnablements();
        }

        /// <summary>
        /// Called by the media selector after an import, so the new media is announced with a
        /// stage-only deploy message.
        /// </summary>
        private void MediaImported()
        {
            owner.pointToPoint.Advanced_SendStageOnlyDeployMessage();
        }

        /// <summary>
        /// Shows the current folder relative to the selector's root. With root C:\Media\ and dir
        /// C:\Media\Clips\, folder becomes Clips and dir becomes Clips\ before the path helper
        /// runs. At the root, dir ends up empty and the Up button is hidden.
        /// </summary>
        private void DirChanged(string dir, int fileCount)
        {
            var folder = System.IO.Path.GetFileName(dir.TrimEnd(System.IO.Path.DirectorySeparatorChar));
            if (dir.StartsWith(mediaSelector.RootDir()))
            {
                dir = dir.Remove(0, mediaSelector.RootDir().Length);
            }
            if (!string.IsNullOrEmpty(dir))
            {
                dir = Utils.IncludeTrailingPathDelimiter(dir);
            }
            lblFolder.Content = dir;
            fileDetailsPanel.setDir(folder, fileCount);
            btnUp.Visibility = string.IsNullOrEmpty(dir) ? Visibility.Hidden : Visibility.Visible;
        }

        /// <summary>
        /// Group combo filter: a group is listed only if the current user is allowed to see it by
        /// name.
        /// </summary>
        private bool FilterGroupItems(object data)
        {
            return owner.user.groupAllowed((data as CGroup).name);
        }

        /// <summary>
        /// Binds the combo to the current group's players, sorted live by name. It restores
        /// currentPlayer if one is set, otherwise selects the first player; each selection fires
        /// cbPlayers_SelectionChanged.
        /// </summary>
        public void PopulatePlayersCombo()
        {
            if (currentGroup != null)
            {
                cbPlayers.ItemsSource = currentGroup;
                // Clearing the selection first makes the later assignment register as a change
                // even when it picks the same item.
                cbPlayers.SelectedIndex = -1;
                if (cbPlayers.ItemsSource != null)
                {
                    System.ComponentModel.SortDescription sd = new System.ComponentModel.SortDescription("name", System.ComponentModel.ListSortDirection.Ascending);
                    cbPlayers.Items.SortDescriptions.Clear();
                    cbPlayers.Items.SortDescriptions.Add(sd);
                    // Live sorting keeps the order right if a player's name changes while bound.
                    cbPlayers.Items.IsLiveSorting = true;
                }
                if (cbPlayers.Items.Count > 0)
                {
                    if (currentPlayer != null)
                    {
                        cbPlayers.SelectedItem = currentPlayer;
                    }
                    else
                    {
                        cbPlayers.SelectedIndex = 0;
                    }
                }
            }
            else
            {
                cbPlayers.ItemsSource = null;
            }
        }

        /// <summary>
        /// Rebinds the playlist combo to the current group's playlists. It reselects
        /// currentPlaylist, or the first entry, and that selection drives
        /// cbPlaylists_SelectionChanged and so the whole rebuild.
        /// </summary>
        public void PopulatePlaylistsCombo()
        {
            Mouse.OverrideCursor = Cursors.Wait;

            if (currentGroup != null && playlistGroups != null)
            {
                // Setting null first forces a full rebind even when the same collection object is
                // assigned again.
                cbPlaylists.ItemsSource = null;
                cbPlaylists.ItemsSource = playlistGroups.PlaylistGroup(currentGroup.name);

                cbPlaylists.SelectedIndex = -1;
                if (cbPlaylists.ItemsSource != null)
                {
                    if (!owner.user.isAdmin())
                    {
                        // Non-admin users do not see test card playlists.
                        cbPlaylists.Items.Filter = (de) =>
                        {
                            return !(de as CPlaylist).isTestCardPlaylist();
                        };
                    }
                }
                if (currentPlaylist != null)
                {
                    // If currentPlaylist is not in the list, such as after deletion set it to
                    // null, the else branch picks the first playlist.
                    cbPlaylists.SelectedItem = currentPlaylist;
                }
                else
                {
                    cbPlaylists.SelectedIndex = 0;
                }
            } else
            {
                cbPlaylists.ItemsSource = null;
            }
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Creates a playlist in the current group, adding a playlist group entry named after the
        /// group if none exists yet. The new playlist is given one row, sorted into place and then
        /// selected.
        /// </summary>
        private void btnAddPlaylist_Click(object sender, RoutedEventArgs e)
        {
            if (currentGroup != null)
            {
                CPlaylistGroup group = playlistGroups.PlaylistGroup(currentGroup.name);
                // The entry is created here, so the following null check always passes.
                if (group == null)
                {
                    group = new CPlaylistGroup(playlistGroups, null);
                    group.Name = currentGroup.name;
                    playlistGroups.Add(group);
                }
                if (group != null)
                {
                    DialogAddPlaylist dialog = new DialogAddPlaylist("Add Playlist", group.NewPlaylistName(), CConfigs.defaultDefaultRowDuration, true, owner.m_licence.IsPro(), currentGroup.getSyncPlayerId(), currentGroup.Count, owner.m_licence.IsPro());
                    dialog.Owner = App.Current.MainWindow;
                    if ((bool)dialog.ShowDialog())
                    {
                        string playlistName = dialog.edName.Text;
                        int defaultDuration = (int)dialog.neDefaultDuration.GetValue();
                        bool repeatMedia = dialog.cbRepeatMedia.IsChecked.Value;
                        bool enableSync = dialog.cbEnableSync.IsChecked.Value;

                        // Comparison ignores case, so any casing of the reserved test playlist
                        // name is rejected.
                        if (playlistName.ToLower() == CShared.TestPlaylistName.ToLower())
                        {
                            HintBox.Show("That playlist name is reserved.\n\nPlease choose a different name.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }

                        // Duplicate names within the group are refused; group.FindPlaylist decides
                        // what counts as the same name.
                        if (group.FindPlaylist(playlistName) != null)
                        {
                            HintBox.Show("A playlist with that name already exists in this group.\n\nPlease choose a different name.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }

                        owner.Log(Logger.LOG_GENERIC_INFO, owner.user.name + " has created a new playlist '" + playlistName + "' in group '" + group.Name + "'");
                        currentPlaylist = group.AddPlaylist(playlistName, defaultDuration, repeatMedia, enableSync);
                        // A null atRow creates the playlist's first row for the current player id,
                        // or at row level in sync mode.
                        currentPlaylist.InsertPlayerData(currentGroup, null, false, getCurrentPlayerId());

                        group.sort();

                        // currentPlaylist is already the new playlist, so the combo rebuild
                        // selects it.
                        PopulatePlaylistsCombo();
                        SetEnablements();
                    }
                }
            }
        }

        /// <summary>
        /// Empty string means row-level editing; this is returned whenever the playlist is synced,
        /// no playlist is selected, or no player is chosen.
        /// </summary>
        private string getCurrentPlayerId()
        {
            if (GetSyncMode() || currentPlayer == null)
            {
                return "";
            }
            return currentPlayer.id;
        }

        /// <summary>
        /// Applies changes from the edit dialog. The old values are saved so they can be restored
        /// if expansion detects a loop, and renaming is passed on to the group's default and filler
        /// settings, which refer to playlists by name.
        /// </summary>
        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            if (currentPlaylist != null)
            {
                bool wasDefault = currentPlaylist.isDefault();
                bool wasFiller = currentPlaylist.isFiller();

                DialogAddPlaylist dialog = new DialogAddPlaylist("Edit Playlist", currentPlaylist.name, currentPlaylist.defaultRowDuration, currentPlaylist.repeatMedia, currentPlaylist.enableSync, currentGroup.getSyncPlayerId(), currentGroup.Count, owner.m_licence.IsPro());
                dialog.Owner = App.Current.MainWindow;
                if ((bool)dialog.ShowDialog())
                {
                    string playlistName = dialog.edName.Text;
                    int defaultDuration = (int)dialog.neDefaultDuration.GetValue();
                    bool repeatMedia = dialog.cbRepeatMedia.IsChecked.Value;
                    bool enableSync = dialog.cbEnableSync.IsChecked.Value;

                    // Nothing happens unless at least one of the four fields differs.
                    if (playlistName != currentPlaylist.name || currentPlaylist.defaultRowDuration != defaultDuration || currentPlaylist.repeatMedia != repeatMedia || currentPlaylist.enableSync != enableSync)
                    {
                        if (playlistName.ToLower() == CShared.TestPlaylistName.ToLower())
                        {
                            HintBox.Show("That playlist name is reserved.\n\nPlease choose a different name.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }

                        CPlaylist otherPlaylist = currentPlaylist.parent.FindPlaylist(playlistName);
                        // Finding itself under the new name is allowed, such as when only the
                        // duration changes.
                        if (otherPlaylist != null && otherPlaylist != currentPlaylist)
                        {
                            HintBox.Show("A playlist with that name already exists in this group.\n\nPlease choose a different name.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }

                        // Other playlists embed this one, so the user must confirm with Yes before
                        // the settings change.
                        if (currentPlaylist.isSubPlaylistOfAnotherPlaylist())
                        {
                            if (HintBox.Show("This playlist is being used in other playlists. Change settings anyway?", "Warning",
                                 MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                            {
                                return;
                            }
                        }

                        bool renamed = currentPlaylist.name != playlistName;
                        bool durationChanged = currentPlaylist.defaultRowDuration != defaultDuration;
                        bool syncChanged = currentPlaylist.enableSync != enableSync;

                        owner.Log(Logger.LOG_GENERIC_INFO, owner.user.name + " has renamed playlist '" + currentPlaylist.name + "' to '" + playlistName + "' in group '" + currentPlaylist.parent.Name + "'");

                        // Snapshot taken before assignment so that a failed expand can restore
                        // every field.
                        string oldPlaylistName = currentPlaylist.name;
                        int oldDefaultRowDuration = currentPlaylist.defaultRowDuration;
                        bool oldRepeatMedia = currentPlaylist.repeatMedia;
                        bool oldEnableSync = currentPlaylist.enableSync;

                        currentPlaylist.name = playlistName;
                        currentPlaylist.defaultRowDuration = defaultDuration;
                        currentPlaylist.repeatMedia = repeatMedia;
                        currentPlaylist.enableSync = enableSync;

                        // Expanding with the new settings is the loop check; false means the
                        // playlist would include itself through sub-playlists.
                        if (!currentPlaylist.expand(currentGroup, getCurrentPlayerId(), true, currentPlaylist.IsSync()))
                        {
                            HintBox.Show("Could not edit playlist as it would result in an infinite loop.", "Playlist Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                            currentPlaylist.name = oldPlaylistName;
                            currentPlaylist.defaultRowDuration = oldDefaultRowDuration;
                            currentPlaylist.repeatMedia = oldRepeatMedia;
                            currentPlaylist.enableSync = oldEnableSync;
                        }

                        if (renamed)
                        {
                            currentPlaylist.parent.sort();
                            // Default and filler settings store the playlist name, so after a
                            // rename they would no longer match unless rewritten here.
                            if (wasDefault || wasFiller)
                            {
                                CPlaylistGroup settings = playlistGroups.PlaylistGroup(currentGroup.name);
                                if (settings != null)
                                {
                                    if (wasDefault)
                                    {
                                        settings.settings.defaultPlaylist = playlistName;
                                    }
                                    if (wasFiller)
                                    {
                                        settings.settings.fillerPlaylist = playlistName;
                                    }
                                }
                            }
                        }

                        PopulatePlaylistsCombo();

                        // The default row duration feeds into rows without their own duration, so
                        // all totals are recalculated.
                        if (durationChanged)
                        {
                            updateAllDurations();
                        }

                        // Toggling sync switches between row-level and per-player data, so row
                        // utilization is recomputed for the new player id before the rows are
                        // rebuilt.
                        if (syncChanged)
                        {
                            SetEnablements();
                            currentPlaylist.setRowUtilizations(getCurrentPlayerId());
                            PopulatePlaylist(-1);
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Reacts to a new playlist selection: clears the player when the playlist changes, gives
        /// an empty playlist one row, then fills the player combo and rebuilds the rows.
        /// </summary>
        private void cbPlaylists_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index -1 happens while the combo is rebound; the player is cleared and nothing else
            // is done.
            if (cbPlaylists.SelectedIndex == -1)
            {
                currentPlayer = null;
                return;
            }

            Mouse.OverrideCursor = Cursors.Wait;
            // Keeping currentPlayer when the same playlist is reselected lets PopulatePlayersCombo
            // restore the player choice.
            if (currentPlaylist != (cbPlaylists.SelectedItem as CPlaylist))
            {
                currentPlayer = null;
            }

            currentPlaylist = cbPlaylists.SelectedItem as CPlaylist;
            // An empty playlist gets a starting row, so there is always at least one row to show.
            if (currentPlaylist != null && currentPlaylist.Count == 0)
            {
                currentPlaylist.InsertPlayerData(currentGroup, null, false, getCurrentPlayerId());
            }
            // SelectedItem may be null here, so the panel is cleared and the method returns.
            if (cbPlaylists.SelectedItem == null)
            {
                ClearPlaylistControls();
                return;
            }
            else
            {
                PopulatePlayersCombo();
                PopulatePlaylist(-1);
            }

            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Deletes the current playlist after a Yes answer. The wording warns when other playlists
        /// use it. Default and filler names pointing at it are cleared before removal.
        /// </summary>
        private void btnDeletePlaylist_Click(object sender, RoutedEventArgs e)
        {
            if (currentPlaylist != null)
            {
                MessageBoxResult res = MessageBoxResult.No;
                if (currentPlaylist.isSubPlaylistOfAnotherPlaylist())
                {
                    res = HintBox.Show("This playlist is being used in other playlists. Delete anyway?", "Delete Playlist",
                        MessageBoxButton.YesNo, MessageBoxImage.Question);
                }
                else
                {
                    res = HintBox.Show("\"" + currentPlaylist.name + "\"\n\nDelete this playlist from the current group?", "Delete Playlist", 
                        MessageBoxButton.YesNo, MessageBoxImage.Question);
                }

                if (res == MessageBoxResult.Yes)
                {
                    try
                    {
                        // Settings refer to playlists by name, so a deleted default or filler
                        // playlist would otherwise leave a stale name behind.
                        if (currentPlaylist.isDefault() || currentPlaylist.isFiller())
                        {
                            CPlaylistGroup settings = playlistGroups.PlaylistGroup(currentGroup.name);
                            if (settings != null)
                            {
                                if (currentPlaylist.isDefault())
                                {
                                    settings.settings.defaultPlaylist = "";
                                }
                                if (currentPlaylist.isFiller())
                                {
                                    settings.settings.fillerPlaylist = "";
                                }
                            }
                        }

                        // The playlist is removed from its parent group, and the combo is then
                        // rebuilt with no current playlist so it falls back to the first remaining
                        // one.
                        currentPlaylist.DeleteFromParent();
                        owner.Log(Logger.LOG_GENERIC_INFO, owner.user.name + " has deleted playlist '" + currentPlaylist.name + "' from group '" + currentPlaylist.parent.Name + "'");
                        currentPlaylist = null;
                        PopulatePlaylistsCombo();
                        SetEnablements();
                    }
                    catch
                    {

                    }
                }
            }
        }

        /// <summary>
        /// Recomputes enabled state and visibility from the current group, playlist, sync mode and
        /// licence, and fills the hint label. It runs after every selection or structural change.
        /// </summary>
        private void SetEnablements()
        {
            cbGroups.IsEnabled = cbGroups.Items.Count > 0;
            btnAddPlaylist.IsEnabled = cbGroups.IsEnabled;

            bool syncMode = GetSyncMode();
            bool playlistSelected = currentPlaylist != null;
            cbPlaylists.IsEnabled = playlistSelected;
            // Test card playlists can be viewed but not deleted, edited or flagged as default or
            // filler.
            btnDeletePlaylist.IsEnabled = playlistSelected && !currentPlaylist.isTestCardPlaylist();
            btnEditPlaylist.IsEnabled = playlistSelected && !currentPlaylist.isTestCardPlaylist();
            cbDefaultPlaylist.IsEnabled = playlistSelected && !currentPlaylist.isTestCardPlaylist();
            cbFillerPlaylist.IsEnabled = playlistSelected && !currentPlaylist.isTestCardPlaylist();

            if (playlistSelected)
            {
                // playerHeadersRow is rebuilt for every populated playlist, so it is only touched
                // when a playlist is selected.
                playerHeadersRow.Visibility = syncMode ? Visibility.Visible : Visibility.Collapsed;
            }

            // The header strip shows when the player headers apply in sync mode or when an overlay
            // row exists; the splitter follows it.
            spHeaders.Visibility = syncMode || playerOverlaysRow != null ? Visibility.Visible : Visibility.Collapsed;
            spHeadersSplitter.Visibility = spHeaders.Visibility;
            scrollPlaylist.Visibility = playlistSelected ? Visibility.Visible : Visibility.Hidden;
            // A player column appears only outside sync mode and only when the group has more than
            // one player to choose from.
            colPlayer.Width = !syncMode && currentGroup.Count > 1 ? playerColumnWidthOpen : gridClosed;

            // Non-pro licences see the pro labels, and the previs button is disabled and greyed.
            lblPrevisPro.Visibility = owner.m_licence.IsPro() ? Visibility.Collapsed : Visibility.Visible;
            if (!owner.m_licence.IsPro())
            {
                btnPrevis.IsEnabled = false;
                btnPrevis.Foreground = CThemes.getTextDisabledColour();
            }
            lblWidgetsPro.Visibility = owner.m_licence.IsPro() ? Visibility.Collapsed : Visibility.Visible;

            // Hint precedence: no groups, then no group selected, then no playlist; an empty hint
            // hides the label.
            string hint = "";
            if (!cbGroups.IsEnabled)
            {
                hint = "No groups found. These can be created in " + Acquire.Utils.GetAppName(Acquire.Utils.AppType.ZenmeLio) + ".";
            }
            else
            if (currentGroup == null)
            {
                hint = "Select a group to manage its playlists.";
            }
            else
            if (!playlistSelected)
            {
                hint = "Press the Add button to create a playlist for the \"" + currentGroup.name + "\" group.";
            }
            lblHint.Visibility = string.IsNullOrEmpty(hint) ? Visibility.Hidden : Visibility.Visible;
            if (lblHint.Visibility == Visibility.Visible)
            {
                lblHint.Text = hint;
            }
        }

        /// <summary>
        /// True when no playlist is selected or the playlist is synced, so callers fall back to
        /// row-level data in both cases.
        /// </summary>
        public bool GetSyncMode()
        {
            return currentPlaylist == null || currentPlaylist.IsSync();
        }

        /// <summary>
        /// Rebuilds the header strip and a row control per playlist row, then adds the footer.
        /// showIndex picks a shown row to scroll to by its position among the added controls; -1
        /// scrolls nowhere.
        /// </summary>
        public void PopulatePlaylist(int showIndex = -1)
        {
            // Selection refers to controls that are about to be discarded, so it is dropped first.
            selectedControl = null;

            // Returning early leaves the previous controls in place.
            if (currentPlaylist == null)
            {
                return;
            }
            Mouse.OverrideCursor = Cursors.Wait;

            ClearPlaylistControls();

            if (currentPlaylist != null && currentGroup != null)
            {
                //INSERT HEADERS HERE
                playerHeadersRow = new PlaylistRowControl(this, currentGroup, getCurrentPlayerId(), CConfigs.playlistHeadersRowHeight, null);
                // The headers row takes a null instead of the overlay collection that the overlay
                // row receives.
                spHeaders.Children.Add(playerHeadersRow);
                CPlaylistGroup group = playlistGroups.PlaylistGroup(currentGroup.name);
                // The overlay row needs a pro licence and the group setting; otherwise the field
                // is set to null, which SetEnablements reads.
                if (owner.m_licence.IsPro())
                {
                    if (group != null && group.settings.cmsShowOverlayControls == true)
                    {
                        playerOverlaysRow = new PlaylistRowControl(this, currentGroup, getCurrentPlayerId(), CConfigs.playlistHeadersRowHeight, owner.overlays);
                        spHeaders.Children.Add(playerOverlaysRow);
                    }
                    else
                    {
                        playerOverlaysRow = null;
                    }
                } else
                {
                    playerOverlaysRow = null;
                }

                // rowIndex counts every playlist row, while rowControlIndex counts only the rows
                // actually added, which is what showIndex is compared with.
                int rowIndex = 0;
                int rowControlIndex = 0;
                PlaylistRowControl scrollIntoViewRow = null;
                string playerId = getCurrentPlayerId();
                foreach (CRow row in currentPlaylist)
                {
                    // A control is built for every row, even ones that are not shown, so rowIndex
                    // stays aligned with the playlist.
                    PlaylistRowControl rowControl = new PlaylistRowControl(this, rowIndex++, row, currentGroup, playerId);
                    // In row debug mode unutilized rows are shown, but marked disabled.
                    if (!row.utilized && CConfigs.DebugRows)
                    {
                        rowControl.debugDisable();
                    }
                    //ARP5034: Filter Sync Off - Always create row controls; only show matching rows
                    if (row.utilized || CConfigs.DebugRows)
                    {
                        // Only utilized rows are shown, unless debug mode shows all rows. With
                        // rows utilized, unutilized, utilized and showIndex 1, the third row
                        // becomes the scroll target.
                        panelPlaylist.Children.Add(rowControl);
                        if (showIndex == rowControlIndex)
                        {
                            scrollIntoViewRow = rowControl;
                        }
                        rowControlIndex++;
                    }
                }

                // The footer is always the last child, after every row control.
                m_playlistFooterRow = new PlaylistFooterRow(this, currentGroup);
                panelPlaylist.Children.Add(m_playlistFooterRow);

                if (scrollIntoViewRow != null)
                {
                    // Lets exactly one bring-into-view request through, which the panel handler
                    // would otherwise cancel.
                    allowNextBringIntoView = true;
                    scrollIntoViewRow.BringIntoView();
                }
            }

            // Test card playlists do not accept drops.
            scrollPlaylist.AllowDrop = !currentPlaylist.isTestCardPlaylist();

            SetEnablements();
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Sums the calculated durations of utilized rows. Precision is only ever lowered to
        /// approximate, never raised, so the caller sets the starting value. Rows of 10000 and
        /// 5000, the second approximate, give 15000 with dpApprox.
        /// </summary>
        public long GetPlaylistDuration(ref CConfigs.DurationPrecision durationPrecision)
        {
            long ts = 0;
            if (currentPlaylist != null)
            {
                foreach (CRow row in currentPlaylist)
                {
                    if (row.utilized)
                    {
                        ts += row.calculatedDuration;
                        // Unknown precision also makes the total approximate.
                        if (row.calculatedDurationPrecision == CConfigs.DurationPrecision.dpUnknown || row.calculatedDurationPrecision == CConfigs.DurationPrecision.dpApprox)
                        {
                            durationPrecision = CConfigs.DurationPrecision.dpApprox;
                        }
                    }
                }
            }
            return ts;
        }

        /// <summary>
        /// Empties both panels; the footer reference is nulled so updatePlaylistDuration does not
        /// reach a detached control.
        /// </summary>
        private void ClearPlaylistControls()
        {
            spHeaders.Children.Clear();
            panelPlaylist.Children.Clear();
            m_playlistFooterRow = null;
        }

        /// <summary>
        /// Keeps the header strip horizontally aligned with the scrolled rows.
        /// </summary>
        private void scrollPlaylist_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            scrollHeaders.ScrollToHorizontalOffset(scrollPlaylist.HorizontalOffset);
        }

        private void btnUp_Click(object sender, RoutedEventArgs e)
        {
            mediaSelector.Up();
        }

        /// <summary>
        /// Creates a subfolder named by the user under the selector's current directory, then
        /// refreshes the listing.
        /// </summary>
        private void btnNewFolder_Click(object sender, RoutedEventArgs e)
        {
            InputBox dialog = new InputBox("New Folder", "Enter a new folder name", "", true, false);
            dialog.Owner = App.Current.MainWindow;
            if ((bool)dialog.ShowDialog())
            {
                string dir = Utils.IncludeTrailingPathDelimiter(mediaSelector.directory) + Utils.IncludeTrailingPathDelimiter(dialog.edInput.Text);
                // Directory.CreateDirectory succeeds when the folder already exists too, so an
                // existing name simply refreshes the listing.
                if (System.IO.Directory.CreateDirectory(dir).Exists)
                {
                    mediaSelector.Refresh();
                }
            }
        }

        private void btnDeleteMedia_Click(object sender, RoutedEventArgs e)
        {
            mediaSelector.Delete();
        }

        /// <summary>
        /// Filter pairs for the file dialog: all media types, videos and audio, pictures, and all
        /// files.
        /// </summary>
        private void btnImportMedia_Click(object sender, RoutedEventArgs e)
        {
            const string mediaFilter = @"Media (*.*)|*.mkv;*.mk3d;*.mka;*.mks;*.m4v;*.m2v;*.mfp;*.mpa;*.mpg;*.mpeg;*.mp4;*.m4p;*.mpe;*.mpv;*.mp2;*.avi;*.vob;*.divx;*.ts;*.tsv;*.tsa;*.wmv;*.wma;*.asx;*.asf;*.fpx;*.wav;*.mid;*.midi;*.aiff;*.mp3;*.mov;*.qt;*.flc;*.ogg;*.webm;*.ogm;*.ogv;*.dv;*.3g2;*.3gpp;*.mj2;*.dvb;*.dcf;*.m21;*.flv;*.f4v;*.f4p;*.f4a;*.f4b;*.jpg;*.jpeg;*.png|Video (*.avi;*.mov;*.mp4;...)|*.mkv;*.mk3d;*.mka;*.mks;*.m4v;*.m2v;*.mfp;*.mpa;*.mpg;*.mpeg;*.mp4;*.m4p;*.mpe;*.mpv;*.mp2;*.avi;*.vob;*.divx;*.ts;*.tsv;*.tsa;*.wmv;*.wma;*.asx;*.asf;*.fpx;*.wav;*.mid;*.midi;*.aiff;*.mp3;*.mov;*.qt;*.flc;*.ogg;*.webm;*.ogm;*.ogv;*.dv;*.3g2;*.3gpp;*.mj2;*.dvb;*.dcf;*.m21;*.flv;*.f4v;*.f4p;*.f4a;*.f4b|Pictures|*.jpg;*.jpeg;*.png|All|*.*";
            
            mediaSelector.Import(mediaFilter, null);
        }

        /// <summary>
        /// A new group invalidates the playlist, so the playlist is cleared before the combo is
        /// rebuilt for that group.
        /// </summary>
        private void cbGroups_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbGroups.SelectedIndex == -1)
            {
                return;
            }

            ClearPlaylistControls();

            currentGroup = cbGroups.SelectedItem as CGroup;
            // Clearing currentPlaylist makes PopulatePlaylistsCombo select the group's first
            // playlist.
            currentPlaylist = null;
            PopulatePlaylistsCombo();
            SetEnablements();
        }

        /// <summary>
        /// Keyboard shortcuts for the rows: Delete removes media, Ctrl+C and Ctrl+V copy a filename
        /// between selected icons, and Ctrl+F5 reloads both the media listing and the rows.
        /// </summary>
        private void UserControl_KeyUp(object sender, KeyEventArgs e)
        {
            // Test card playlists are read-only, so no shortcut applies.
            if (currentPlaylist != null && currentPlaylist.isTestCardPlaylist())
            {
                return;
            }

            if (e.Key == Key.Delete)
            {
                // Selection takes priority over hover when choosing what to clear.
                if (selectedControl != null || highlightedControl != null)
                {
                    RemoveMediaFromControl(selectedControl != null ? selectedControl : highlightedControl);
                }
            }

            // Ctrl is read from the live keyboard state, since KeyUp reports only the released
            // key.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) //copy key down
            {
                if (e.Key == Key.C)
                {
                    copiedFileName = getSelectedFilename();
                }
                if (e.Key == Key.V)
                {
                    if (!string.IsNullOrEmpty(copiedFileName))
                    {
                        setSelectedFilename(copiedFileName);
                    }
                }
            }
            // F5 without Ctrl does nothing here.
            if (e.Key == Key.F5)
            {
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    mediaSelector.Refresh(true);
                    PopulatePlaylist(-1);
                }
            }
        }

        /// <summary>
        /// Clears media from a cell (all of its output icons) or from a single file icon, after a
        /// Yes. Then it refreshes the owning row's duration and the playlist total.
        /// </summary>
        public void RemoveMediaFromControl(UserControl control)
        {
            List<FileIcon> iconsToRemove = new List<FileIcon>();

            PlaylistRowControl rowControl = null;
            // A cell gives its own row; an icon reaches its row through its owning cell, if it has
            // one.
            if (control is PlaylistCellControl)
            {
                rowControl = (control as PlaylistCellControl).owner;
                foreach (FileIcon icon in (control as PlaylistCellControl).Outputs.Children)
                {
                    iconsToRemove.Add(icon);
                }
            }
            else if (control is FileIcon)
            {
                if ((control as FileIcon).owner is PlaylistCellControl)
                {
                    rowControl = ((control as FileIcon).owner as PlaylistCellControl).owner;
                }
                // Icons without a player output are not part of a row, so there is nothing to
                // clear.
                if ((control as FileIcon).playerOutput != null)
                {
                    iconsToRemove.Add(control as FileIcon);
                }
            }
            if (iconsToRemove.Count > 0)
            {
                // The label says "Transition Media" only when exactly one icon is removed and it
                // is a transition.
                string label = (iconsToRemove.Count == 1 && iconsToRemove[0].usage == CConfigs.MediaUsage.muTransition) ? "Transition Media" : "Media";
                if (HintBox.Show("Are you sure you want to remove this " + label.ToLower() + "?", "Remove " + label, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }
                foreach (FileIcon icon in iconsToRemove)
                {
                    if (icon.usage == CConfigs.MediaUsage.muTransition)
                    {
                        // Transition files live in row settings in sync mode and in player
                        // settings otherwise, matching getCurrentPlayerId.
                        if (string.IsNullOrEmpty(getCurrentPlayerId()))
                        {
                            icon.playerOutput.rowTransitionFilename = "";
                        }
                        else
                        {
                            icon.playerOutput.playerTransitionFilename = "";
                        }
                        icon.SetIcon(null, CConfigs.DropTransitionMediaHere, false);
                    }
                    else
                    {
                        icon.playerOutput.clear();
                        icon.SetIcon(null, CConfigs.DropMediaHere, false);
                    }
                }
                // rowControl stays null for icons outside a cell, and then durations are left
                // unchanged.
                if (rowControl != null)
                {
                    rowControl.updateDuration();
                    updatePlaylistDuration();
                }
            }
        }

        /// <summary>
        /// Suppresses the automatic scrolling WPF does when a child gains focus, except for the one
        /// request PopulatePlaylist enables.
        /// </summary>
        private void panelPlaylist_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            e.Handled = !allowNextBringIntoView;
            allowNextBringIntoView = false;
        }

        /// <summary>
        /// Adds rows for files dropped from Windows Explorer, from file icons or from file detail
        /// rows. Each is handled by AddRow, and the rows are rebuilt only if at least one file
        /// produced a row.
        /// </summary>
        private void scrollPlaylist_Drop(object sender, DragEventArgs e)
        {
            int lastAddedIndex = -1;

            // Places one file: it reuses the first unutilized row if the media fits there,
            // otherwise it inserts a new row. The index of the last success is recorded for
            // scrolling.
            void AddRow(string fileName)
            {
                // A widget file is replaced by a newly created widget config, and the rest of the
                // method works with that config's name.
                if (Utils.IsWidget(fileName)) //turn the xml or component into a new xml
                {
                    fileName = Utils.newWidgetConfig(fileName);
                }
                string newRowMediaFile = Utils.baseFilename(fileName);
                string playerId = getCurrentPlayerId();
                // -1 means every row is utilized and a new row must be inserted.
                int rowIndex = currentPlaylist.getFirstUnutilzedRowIndex();
                if (rowIndex > -1)
                {
                    currentPlaylist[rowIndex].ResetWidthMedia(newRowMediaFile, playerId);
                    // ResetWidthMedia may not keep the media, such as when it does not fit the
                    // outputs; the row then stays unused and the drop counts as failed, with no
                    // insert tried.
                    if (currentPlaylist[rowIndex].hasMedia(playerId, false, true))
                    {
                        currentPlaylist[rowIndex].utilized = true;
                    } else
                    {
                        rowIndex = -1;
                    }
                }
                else
                {
                    // Inserting returns the new row's index, or -1 on failure.
                    rowIndex = currentPlaylist.InsertPlayerData(currentGroup, null, false, playerId, newRowMediaFile);
                }
                if (rowIndex > -1)
                {
                    currentPlaylist[rowIndex].setNameFromFileIfEmpty(fileName, playerId);
                    lastAddedIndex = rowIndex;
                    // The config editor opens through the timer, so it starts after the drop
                    // handler has returned.
                    if (Utils.IsWidgetConfig(fileName))
                    {
                        startOpenWidgetConfigTimer(fileName);
                    }
                }
            }

            if (currentPlaylist != null)
            {
                { //dnd from file explorer
                    // Each data format is checked separately, so one drop may feed more than one
                    // path.
                    string[] draggedFilesArray = (string[])e.Data.GetData(DataFormats.FileDrop);
                    if (draggedFilesArray != null)
                    {
                        Mouse.OverrideCursor = Cursors.Wait;
                        foreach (string fileName in draggedFilesArray)
                        {
                            AddRow(fileName);
                        }
                        Mouse.OverrideCursor = null;
                    }
                }

                { //fileicon
                    // Icon dragged from the media selector.
                    FileIcon draggedFile = (FileIcon)e.Data.GetData(typeof(FileIcon));
                    if (draggedFile != null)
                    {
                        Mouse.OverrideCursor = Cursors.Wait;
                        AddRow(draggedFile.fileName);
                        Mouse.OverrideCursor = null;
                    }
                }

                { //filedetail
                    // Row dragged from the selector's detail view.
                    FileDetail draggedGridRow = (FileDetail)e.Data.GetData(typeof(FileDetail));
                    if (draggedGridRow != null)
                    {
                        Mouse.OverrideCursor = Cursors.Wait;
                        AddRow(draggedGridRow.fileName);
                        Mouse.OverrideCursor = null;
                    }
                }

                // lastAddedIndex holds the index of the last file placed.
                if (lastAddedIndex > -1)
                {
                    PopulatePlaylist(lastAddedIndex);
                    updateAllDurations();
                }
                else
                {
                    // Shown whenever no dropped item produced a row, including drops carrying none
                    // of the three formats.
                    HintBox.Show("Unable to add row because the media is not correct for the " + SharedResources.Strings.OutputsL + ".", "Error", MessageBoxButton.OK, MessageBoxImage.Stop);
                }
            }
            // Marked handled even with no playlist, so the drop goes no further.
            e.Handled = true;
        }

        /// <summary>
        /// Opens the external widget config editor while an overlay blocks the main window. If the
        /// editor reports a copied or new file, the media listing is refreshed, a deploy message is
        /// sent unless a callback was given, and for non-transitions the cache and rows are
        /// refreshed.
        /// </summary>
        public void editWidgetConfig(string widgetConfigFilename, bool isTransition, IntPtr ownerHandle = default, EventHandler exitCallback = null)
        {
            // The overlay stops input to the main window while the editor call runs.
            owner.InteractionBlocker.Visibility = Visibility.Visible;
            try
            {
                bool copiedOrNewFile = Utils.editWidgetConfig(CConfigs.projectMediaRoot,
                    CConfigs.playlistDataFolder + CConfigs.mediaFolder,
                    widgetConfigFilename, owner.GetWindowHandle(), currentGroup.name, isTransition, ownerHandle, exitCallback);

                if (copiedOrNewFile)
                {
                    mediaSelector.Refresh();
                    // Callers that pass exitCallback skip the deploy message here.
                    if (exitCallback == null)
                    {
                        owner.pointToPoint.Advanced_SendStageOnlyDeployMessage();
                    }
                    // Transition configs do not change row display, so only row widgets refresh
                    // the cache and rebuild.
                    if (!isTransition)
                    {
                        Utils.updateWidgetConfigDataCache(widgetConfigFilename);
                        PopulatePlaylist(-1);
                    }
                }
            }
            finally
            {
                // The overlay is hidden at ApplicationIdle priority, after the dispatcher has
                // worked through higher-priority items, even if the edit throws.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    owner.InteractionBlocker.Visibility = Visibility.Collapsed;
                }),
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
        }

        /// <summary>
        /// Switches the selector to the widgets folder, when it exists; filtering, folders, import
        /// and delete are hidden in that view.
        /// </summary>
        private void btnWidgets_Checked(object sender, RoutedEventArgs e)
        {
            if (System.IO.Directory.Exists(CConfigs.acquireWidgetsRepo))
            {
                sbFilter.Visibility = Visibility.Collapsed;
                btnNewFolder.Visibility = Visibility.Collapsed;
                btnImportMedia.Visibility = Visibility.Collapsed;
                btnDeleteMedia.Visibility = Visibility.Collapsed;
                mediaSelector.allowFolders = false;
                mediaSelector.ChangeRootDir(CConfigs.acquireWidgetsRepo);
            }
        }

        /// <summary>
        /// Restores the project media folder and its tools; delete stays admin-only, and the owner
        /// null check allows this to fire before Initialize.
        /// </summary>
        private void btnMedia_Checked(object sender, RoutedEventArgs e)
        {
            if (System.IO.Directory.Exists(CConfigs.projectMediaDir))
            {
                sbFilter.Visibility = Visibility.Visible;
                btnNewFolder.Visibility = Visibility.Visible;
                btnImportMedia.Visibility = Visibility.Visible;
                btnDeleteMedia.Visibility = owner != null && owner.user.isAdmin() ? Visibility.Visible : Visibility.Collapsed;
                mediaSelector.allowFolders = true;
                mediaSelector.ChangeRootDir(CConfigs.projectMediaDir);
            }
        }

        /// <summary>
        /// Clears selected from every file icon in the rows except keepSelected. The walk assumes
        /// each cell child is a PlaylistCellControl and each output child is a FileIcon.
        /// </summary>
        public void ClearAllSelected(UserControl keepSelected)
        {
            selectedControl = null;
            foreach (object child in panelPlaylist.Children)
            {
                if (child is PlaylistRowControl)
                {
                    foreach (object cell in (child as PlaylistRowControl).panelCell.Children)
                    {
                        foreach (object icon in (cell as PlaylistCellControl).Outputs.Children)
                        {
                            // Comparing with keepSelected lets a newly clicked icon stay selected
                            // while all others are cleared.
                            if (keepSelected != icon && (icon as FileIcon).Selected())
                            {
                                (icon as FileIcon).deselect();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the filename of the first selected icon in row, cell, output order, or an empty
        /// string if none is selected.
        /// </summary>
        public string getSelectedFilename()
        {
            foreach (object child in panelPlaylist.Children)
            {
                if (child is PlaylistRowControl)
                {
                    foreach (object cell in (child as PlaylistRowControl).panelCell.Children)
                    {
                        foreach (object icon in (cell as PlaylistCellControl).Outputs.Children)
                        {
                            if ((icon as FileIcon).Selected())
                            {
                                return (icon as FileIcon).fileName;
                            }
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Every selected icon gets the file, so a multi-selection is pasted into all at once.
        /// </summary>
        public void setSelectedFilename(string fileName)
        {
            foreach (object child in panelPlaylist.Children)
            {
                if (child is PlaylistRowControl)
                {
                    foreach (object cell in (child as PlaylistRowControl).panelCell.Children)
                    {
                        foreach (object icon in (cell as PlaylistCellControl).Outputs.Children)
                        {
                            if ((icon as FileIcon).Selected())
                            {
                                (icon as FileIcon).replaceFile(fileName);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A click on the scroll area clears every selection.
        /// </summary>
        private void scrollPlaylist_MouseUp(object sender, MouseButtonEventArgs e)
        {
            ClearAllSelected(null);
        }
        /// <summary>
        /// Opens the group settings dialog, creating a playlist group entry if none exists. The
        /// previs button calls this with itself as sender to open the previsualisation tab.
        /// </summary>
        private void btnGroupSettings_Click(object sender, RoutedEventArgs e)
        {
            if (currentGroup != null)
            {
                CPlaylistGroup group = playlistGroups.PlaylistGroup(currentGroup.name);
                // Same lazy creation as adding a playlist, so settings can be edited before any
                // playlist exists.
                if (group == null)
                {
                    group = new CPlaylistGroup(playlistGroups, null);
                    group.Name = currentGroup.name;
                    playlistGroups.Add(group);
                }
                if (group != null)
                {
                    GroupSettings dialog = new GroupSettings(owner, group);
                    dialog.Owner = App.Current.MainWindow;
                    if (sender == btnPrevis)
                    {
                        dialog.tabControl.SelectedItem = dialog.tabPrevisualisation;
                    }
                    dialog.ShowDialog();

                    // The dialog flags when third-party export changes need a save, and the user
                    // is asked to save.
                    if (dialog.showSaveNowMessage)
                    {
                        owner.SaveAll(CConfigs.SaveFrom.sfThirdPartyChange, "Save now to enabled or disable third party exports?", "Save");
                    }

                    // Group settings such as overlay controls change the header rows, so the
                    // dialog can request a rebuild.
                    if (dialog.repopulatePlaylist)
                    {
                        PopulatePlaylist(-1);
                    }
                }
            }
        }

        /// <summary>
        /// Wraps a value in double quotes for a Windows command line. Backslashes before a quote
        /// are doubled and the quote escaped, so a\"b becomes a\\\"b; trailing backslashes are
        /// doubled so the closing quote stays a delimiter.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            // Null is treated as empty, giving "".
            string escaped = Regex.Replace(value ?? "", "(\\\\*)\"", "$1$1\\\"");
            // Without this, a value ending in \ would escape the closing quote that is added next.
            escaped = Regex.Replace(escaped, "(\\\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }

        /// <summary>
        /// Validates the playlist, picks a player, saves, then launches the external player in
        /// preview mode. The preview buttons stay disabled until that process exits.
        /// </summary>
        private void btnPreviewPlaylist_Click(object sender, RoutedEventArgs e)
        {
            if (currentPlaylist != null)
            {
                // Validation problems can be overridden by choosing Preview Anyway, which returns
                // OK.
                string summary = playlistGroups.Validate(owner.getProWarningSummary(), currentPlaylist.parent.Name, currentPlaylist.name);
                if (!string.IsNullOrEmpty(summary))
                {
                    if (HintBox.Show(summary, "Playlist Issues", MessageBoxButton.OKCancel, MessageBoxImage.Warning, "   Preview Anyway   ", "", "", "", true) != MessageBoxResult.OK)
                    {
                        return;
                    }
                }

                // Disabled before any dialog, so every exit path below must re-enable them.
                EnablePreviewButtons(false);

                // Player choice: the current player outside sync mode, the only player in a group
                // of one, otherwise the user picks one.
                CGroupPlayer player = null;
                if (!GetSyncMode() && currentPlayer != null)
                {
                    player = currentPlayer;
                }
                else
                if (currentGroup.Count == 1)
                {
                    player = currentGroup[0];
                }
                else
                {
                    // Cancelling leaves player null, which falls through to re-enabling the
                    // buttons.
                    DialogPlayerSelector dialog = new DialogPlayerSelector("Preview Playlist", 
                        "Select a player to preview the playlist.\n\nAll changes will be saved before previewing.\n", "Preview", "\uE102", "Cancel");
                    dialog.Owner = App.Current.MainWindow;
                    dialog.PopulatePlayersCombo(currentGroup);
                    if ((bool)dialog.ShowDialog())
                    {
                        player = dialog.GetSelected();
                    }
                }
                if (player != null)
                {
                    // Cancel in the save prompt aborts the preview.
                    if (owner.SaveAll(CConfigs.SaveFrom.sfPreview, "Save changes before Preview?", "Save") == MessageBoxResult.Cancel)
                    {
                        EnablePreviewButtons(true);
                        return;
                    }
                    string projectId = CConfigs.projectId;
                    string playerId = player.id;
                    string playlist = currentPlaylist.name;

                    string previewExe = ExternalEvents.findAcquireFolder() + "advancedplayer.exe";
                    if (File.Exists(previewExe))
                    {
                        // Arguments are PREVIEW, project id, player id and the quoted playlist
                        // name; the callback re-enables the buttons on the UI thread when the
                        // process exits, and the last argument is 0 for the primary monitor.
                        if (Utils.execute(previewExe, "PREVIEW " + projectId + " " + playerId + " " + QuoteArgument(playlist), false, (object _sender, EventArgs _e) =>
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                EnablePreviewButtons(true);
                            });
                        }, 0)) //ARP5121 / ARP4919 (we want to preview on the primary monitor so pass 0)
                        {
                            // On a successful launch local media preview is paused and the buttons
                            // are left disabled for the exit callback to restore.
                            Utils.PreviewMediaPause();
                            return;
                        }
                    }
                }
                // Reached when no player was chosen, the executable is missing or launching
                // failed.
                EnablePreviewButtons(true);
            }
        }

        /// <summary>
        /// Each text change starts the filter timer; the text is applied from the timer tick.
        /// </summary>
        private void sbFilter_OnTextChanged(string text)
        {
            timerFilter.Start();
        }

        /// <summary>
        /// Stops the timer and reads the search box on the UI thread, since the tick runs on a
        /// thread-pool thread.
        /// </summary>
        private void timerFilterEvent()
        {
            timerFilter.Stop();

            Dispatcher.Invoke(() =>
            {
                mediaSelector.SetFilterText(sbFilter.GetText());
            });
        }

        /// <summary>
        /// Switches view mode between values 0 and 1: 0 becomes 1 and any other value becomes 0.
        /// The saved mode then refreshes the button and the selector.
        /// </summary>
        private void btnView_Click(object sender, RoutedEventArgs e)
        {
            int enum1 = (int)CConfigs.fileViewMode;
            int enum2 = enum1 == 0 ? 1 : 0; //toggle
            CConfigs.SaveFileViewMode((CConfigs.ViewMode)enum2);
            btnView.ToolTip = CConfigs.ViewModeNames[(int)CConfigs.fileViewMode];
            btnView.Content = CConfigs.ViewModeIcons[(int)CConfigs.fileViewMode];
            mediaSelector.SetViewMode(CConfigs.fileViewMode, true);
        }

        /// <summary>
        /// Same two-value toggle for sort mode.
        /// </summary>
        private void btnSort_Click(object sender, RoutedEventArgs e)
        {
            int enum1 = (int)CConfigs.fileSortMode;
            int enum2 = enum1 == 0 ? 1 : 0; //toggle
            CConfigs.SaveFileSortMode((CConfigs.SortMode)enum2);
            btnSort.ToolTip = CConfigs.SortModeNames[(int)CConfigs.fileSortMode];
            btnSort.Content = CConfigs.SortModeIcons[(int)CConfigs.fileSortMode];
            mediaSelector.SetSortMode(CConfigs.fileSortMode, true);
        }

        /// <summary>
        /// For a new player, recomputes which rows apply and their durations under that player id
        /// before rebuilding. It also syncs the default and filler checkboxes with the group
        /// settings.
        /// </summary>
        private void cbPlayers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbPlayers.SelectedIndex == -1)
            {
                return;
            }
            Mouse.OverrideCursor = Cursors.Wait;
            currentPlayer = cbPlayers.SelectedItem as CGroupPlayer;

            // Order matters: utilization decides which rows are counted, so it runs before
            // calculateDurations and PopulatePlaylist.
            currentPlaylist.setRowUtilizations(getCurrentPlayerId());
            currentPlaylist.calculateDurations(getCurrentPlayerId());
            PopulatePlaylist(-1);

            // Checkbox state comes from the stored names, so it matches after the combo is rebuilt
            // too.
            CPlaylistGroup group = playlistGroups.PlaylistGroup(currentGroup.name);
            if (group != null)
            {
                cbDefaultPlaylist.IsChecked = (group.settings.defaultPlaylist == currentPlaylist.name);
                cbFillerPlaylist.IsChecked = (group.settings.fillerPlaylist == currentPlaylist.name);
            }

            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Rebuilds the rows and media listing right away when visible; otherwise the rebuild is
        /// deferred until IsVisibleChanged.
        /// </summary>
        public void themeChanged()
        {
            if (this.IsVisible)
            {
                btnPreviewPlaylist.Foreground = CThemes.getOKColour();
                PopulatePlaylist(-1);
                mediaSelector.Refresh();
            } else
            {
                repopulateWhenShown = true;
            }
        }

        /// <summary>
        /// Launches a 3D previsualisation of the playlist for the whole group after validation and
        /// saving. If the group's model file is missing, it offers to open the previsualisation
        /// settings instead.
        /// </summary>
        private void btnPrevis_Click(object sender, RoutedEventArgs e)
        {
            if (currentGroup != null && currentPlaylist != null)
            {
                string summary = playlistGroups.Validate(owner.getProWarningSummary(), currentGroup.name, currentPlaylist.name);
                if (!string.IsNullOrEmpty(summary))
                {
                    if (HintBox.Show(summary, "Playlist Issues", MessageBoxButton.OKCancel, MessageBoxImage.Warning, "   Preview Anyway   ", "", "", "", true) != MessageBoxResult.OK)
                    {
                        return;
                    }
                }

                if (owner.SaveAll(CConfigs.SaveFrom.sfPrevis, "Save changes before Previs?", "Save") == MessageBoxResult.Cancel)
                {
                    return;
                }

                // The model path is relative to the project media root; an empty path or missing
                // file both count as not found.
                if (string.IsNullOrEmpty(currentGroup.visualisation.model) || !File.Exists(CConfigs.projectMediaRoot + currentGroup.visualisation.model))
                {
                    if (HintBox.Show("Previs model not found. Configure previsualisation now?", "Previsualisation", 
                        MessageBoxButton.OKCancel, MessageBoxImage.Warning, null, "Configure", "", "", false) == MessageBoxResult.OK)
                    {
                        // Passing btnPrevis as sender opens the settings dialog on its
                        // previsualisation tab.
                        btnGroupSettings_Click(btnPrevis, null);
                    }
                }
                else
                {
                    EnablePreviewButtons(false);

                    // The positions file is written before launch, since the external player reads
                    // the group layout from it.
                    currentGroup.visualisation.CreatePositionsFile();

                    string previsExe2 = ExternalEvents.findAcquireFolder() + "advancedplayer.exe";
                    if (File.Exists(previsExe2))
                    {
                        string projectId = CConfigs.projectId;
                        string groupName = currentGroup.name;
                        string playlist = currentPlaylist.name;
                        // Arguments are PREVIEW, project id, 3D, quoted group name and quoted
                        // playlist name; the exit callback re-enables the buttons as in playlist
                        // preview.
                        if (Utils.execute(previsExe2, "PREVIEW " + projectId + " 3D " + QuoteArgument(groupName) + " " + QuoteArgument(playlist), false, (object _sender, EventArgs _e) =>
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                EnablePreviewButtons(true);
                            });
                        }, 0)) //ARP5121 / ARP4919 (we want to preview on the primary monitor so pass 0)
                        {
                            Utils.PreviewMediaPause();
                            return;
                        }
                    }
                    EnablePreviewButtons(true);
                }
            }
        }

        /// <summary>
        /// Toggles both preview buttons together; previs is enabled only when enabled is true and
        /// the licence is pro.
        /// </summary>
        private void EnablePreviewButtons(bool enabled)
        {
            btnPreviewPlaylist.IsEnabled = enabled;
            btnPreviewPlaylist.Foreground = enabled ? CThemes.getOKColour() : CThemes.getTextDisabledColour();

            btnPrevis.IsEnabled = enabled && owner.m_licence.IsPro();
            btnPrevis.Foreground = enabled && owner.m_licence.IsPro() ? CThemes.getOKColour() : CThemes.getTextDisabledColour();
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Exits unless the running application is this program's App class, as when the
            // control is hosted elsewhere.
            if (!(Application.Current is App)) return;
            if (this.IsVisible)
            {
                if (repopulateWhenShown)
                {
                    PopulatePlaylist(-1);
                    mediaSelector.Refresh();
                    repopulateWhenShown = false;
                }
            }
        }

        /// <summary>
        /// Adds a row below atRow. With Ctrl held, it duplicates atRow's data for the player.
        /// Otherwise it adds an empty row or a row holding another playlist, and the latter is
        /// removed again if expanding reveals a loop.
        /// </summary>
        public void addRowBelow (CRow atRow, string playerId)
        {
            int rowIndex = -1;
            string insertPlaylist = "";
            // Ctrl is read from the live keyboard state at click time.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                rowIndex = currentPlaylist.InsertPlayerData(currentGroup, atRow, false, playerId);
                if (rowIndex > -1)
                {
                    currentPlaylist[rowIndex].CopyPlayerDataFrom(atRow, playerId, false);
                }
            }
            else
            {
                DialogPlaylistAddRow dialog = new DialogPlaylistAddRow(currentPlaylist, owner.m_licence.IsPro());
                dialog.Owner = App.Current.MainWindow;
                // With only one entry in the dialog's playlist list there is nothing to choose, so
                // the dialog is not shown and its default choice is used.
                if (dialog.cbPlaylists.Items.Count == 1 || (bool)dialog.ShowDialog())
                {
                    if (dialog.isAddRowSelected())
                    {
                        rowIndex = currentPlaylist.InsertPlayerData(currentGroup, atRow, false, playerId);
                    }
                    else
                    {
                        insertPlaylist = dialog.getSelected();
                        // Only a playlist found in the same group is inserted; otherwise rowIndex
                        // stays -1 and nothing changes.
                        if (currentPlaylist.parent.FindPlaylist(insertPlaylist) != null)
                        {
                            rowIndex = currentPlaylist.InsertPlayerData(currentGroup, atRow, false, playerId, "", insertPlaylist);
                        }
                    }
                }
            }

            if (rowIndex > -1)
            {
                // Expansion only matters for inserted playlists; a failed one removes the row just
                // added, and the rows are still rebuilt.
                if (!string.IsNullOrEmpty(insertPlaylist) && !currentPlaylist.expand(currentGroup, playerId, true, currentPlaylist.IsSync()))
                {
                    HintBox.Show("Could not insert that playlist row as it would result in an infinite loop.", "Playlist Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    currentPlaylist.DeletePlayerData(currentPlaylist[rowIndex], playerId);
                }
                PopulatePlaylist(rowIndex);
                updateAllDurations();
            }
        }

        /// <summary>
        /// Copies the duration from row settings in sync mode or from the current player's settings
        /// otherwise; canPasteRowDuration then returns true.
        /// </summary>
        public void setCopyDurationFromRow(CRow fromRow)
        {
            string playerId = getCurrentPlayerId();
            if (string.IsNullOrEmpty(playerId))
            {
                copyDurationValue = fromRow.rowSettings.duration;
            } else
            {
                copyDurationValue = fromRow.GetPlayer(playerId).rowSettings.duration;
            }
        }

        /// <summary>
        /// -1 is the never-copied marker, so a real duration of -1 could not be pasted.
        /// </summary>
        public bool canPasteRowDuration()
        {
            return copyDurationValue > -1;
        }

        /// <summary>
        /// Writes the copied duration to the same level it would be read from under the current
        /// sync mode; returns false if nothing was copied.
        /// </summary>
        public bool pasteRowDuration(CRow toRow)
        {
            if (canPasteRowDuration())
            {
                string playerId = getCurrentPlayerId();
                if (string.IsNullOrEmpty(playerId))
                {
                    toRow.rowSettings.duration = copyDurationValue;
                }
                else
                {
                    toRow.GetPlayer(playerId).rowSettings.duration = copyDurationValue;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Start and end are copied together from row or player settings, chosen by sync mode as
        /// for duration.
        /// </summary>
        public void setCopyStartEndFromRow(CRow fromRow)
        {
            string playerId = getCurrentPlayerId();
            if (string.IsNullOrEmpty(playerId))
            {
                copyStartValue = fromRow.rowSettings.start;
                copyEndValue = fromRow.rowSettings.end;
            }
            else
            {
                copyStartValue = fromRow.GetPlayer(playerId).rowSettings.start;
                copyEndValue = fromRow.GetPlayer(playerId).rowSettings.end;
            }
        }

        /// <summary>
        /// Both values must have been copied.
        /// </summary>
        public bool canPasteRowStartEnd()
        {
            return copyStartValue > -1 && copyEndValue > -1;
        }

        /// <summary>
        /// Pastes start and end together at the current sync level; returns false when nothing was
        /// copied.
        /// </summary>
        public bool pasteRowStartEnd(CRow toRow)
        {
            if (canPasteRowStartEnd())
            {
                string playerId = getCurrentPlayerId();
                if (string.IsNullOrEmpty(playerId))
                {
                    toRow.rowSettings.start = copyStartValue;
                    toRow.rowSettings.end = copyEndValue;
                }
                else
                {
                    toRow.GetPlayer(playerId).rowSettings.start = copyStartValue;
                    toRow.GetPlayer(playerId).rowSettings.end = copyEndValue;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stores a new CRow filled from the source row with CopyPlayerDataFrom, along with the
        /// group name and player id current at copy time, which pasting compares against.
        /// </summary>
        public void setCopyTransitionFromRow(CRow fromRow)
        {
            copyTransitionGroup = currentGroup.name;
            copyTransitionRow = new CRow(fromRow.parent, currentGroup, "", "");
            copyTransitionRow.CopyPlayerDataFrom(fromRow, "", true);
            copyTransitionPlayer = getCurrentPlayerId();
        }

        public bool canPasteRowTransition()
        {
            return copyTransitionRow != null;
        }

        /// <summary>
        /// Applies the copied transition widget, config and file requirements to toRow at the
        /// current sync level. When files are needed and the group or sync mode differs from the
        /// copy, the user must confirm first.
        /// </summary>
        public bool pasteRowTransition(CRow toRow)
        {
            if (canPasteRowTransition())
            {
                string playerId = getCurrentPlayerId();
                // True when one side is synced (empty id) and the other is not.
                bool playerSyncMismatch = string.IsNullOrEmpty(copyTransitionPlayer) != string.IsNullOrEmpty(playerId);
                CRowSettings copyFromSettings = string.IsNullOrEmpty(copyTransitionPlayer) ? copyTransitionRow.rowSettings : copyTransitionRow.GetPlayer(copyTransitionPlayer).rowSettings;
                // Settings come from the level they were copied at: row settings for an empty
                // copied player id, player settings otherwise.
                if (copyFromSettings.transitionFilesRequired && (copyTransitionGroup != currentGroup.name | playerSyncMismatch))
                {
                    if (HintBox.Show((copyTransitionGroup != currentGroup.name ? "Copying to a different group may not copy the transition's media as expected." : "Copying to a playlist with a different sync mode may not copy the transition's\nmedia as expected.")
                        + "\n\nContinue anyway?", "Copy Transition", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        return false;
                    }
                }

                if (string.IsNullOrEmpty(playerId))
                {
                    toRow.rowSettings.transitionWidget = copyFromSettings.transitionWidget;
                    // The config file name is blanked first, and CopyTransitionConfigFile then
                    // sets it from the source config.
                    toRow.rowSettings.transitionConfigFile = "";
                    toRow.rowSettings.CopyTransitionConfigFile(copyFromSettings.transitionConfigFile);
                    toRow.rowSettings.transitionFilesRequired = copyFromSettings.transitionFilesRequired;
                    toRow.rowSettings.transitionFileTypes = copyFromSettings.transitionFileTypes;
                }
                else
                {
                    toRow.GetPlayer(playerId).rowSettings.transitionWidget = copyFromSettings.transitionWidget;
                    toRow.GetPlayer(playerId).rowSettings.transitionConfigFile = "";
                    toRow.GetPlayer(playerId).rowSettings.CopyTransitionConfigFile(copyFromSettings.transitionConfigFile);
                    toRow.GetPlayer(playerId).rowSettings.transitionFilesRequired = copyFromSettings.transitionFilesRequired;
                    toRow.GetPlayer(playerId).rowSettings.transitionFileTypes = copyFromSettings.transitionFileTypes;
                    
                }
                // Media files are copied only when the transition needs them, using the current
                // player id.
                if (copyFromSettings.transitionFilesRequired)
                {
                    toRow.CopyTransitionFiles(copyTransitionRow, playerId);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// The group's default playlist is stored by name; unchecking clears it, and the combo is
        /// rebuilt to show the change.
        /// </summary>
        private void cbDefaultPlaylist_Click(object sender, RoutedEventArgs e)
        {
            CPlaylistGroup group = playlistGroups.PlaylistGroup(currentGroup.name);
            if (group != null)
            {
                group.settings.defaultPlaylist = cbDefaultPlaylist.IsChecked.Value ? currentPlaylist.name : "";
                PopulatePlaylistsCombo();
            }
        }

        /// <summary>
        /// Same as the default flag, for the filler playlist.
        /// </summary>
        private void cbFillerPlaylist_Click(object sender, RoutedEventArgs e)
        {
            CPlaylistGroup group = playlistGroups.PlaylistGroup(currentGroup.name);
            if (group != null)
            {
                group.settings.fillerPlaylist = cbFillerPlaylist.IsChecked.Value ? currentPlaylist.name : "";
                PopulatePlaylistsCombo();
            }
        }

        /// <summary>
        /// Counts uses of a file across every row of every playlist in every group, compared by
        /// base filename.
        /// </summary>
        public int PlaylistMediaCount(string fileName)
        {
            int c = 0;
            foreach (CPlaylistGroup group in playlistGroups)
            {
                foreach (CPlaylist playlist in group)
                {
                    foreach (CRow row in playlist)
                    {
                        c += row.MediaCount(Utils.baseFilename(fileName));
                    }
                }
            }
            return c;
        }

        /// <summary>
        /// Replaces one file with another in every row of every playlist in every group, comparing
        /// and writing base filenames.
        /// </summary>
        public void PlaylistRaplaceMedia (string oldFile, string newFile)
        {
            foreach (CPlaylistGroup group in playlistGroups)
            {
                foreach (CPlaylist playlist in group)
                {
                    foreach (CRow row in playlist)
                    {
                        row.ReplaceMedia(Utils.baseFilename(oldFile), Utils.baseFilename(newFile));
                    }
                }
            }
        }
    }
}
