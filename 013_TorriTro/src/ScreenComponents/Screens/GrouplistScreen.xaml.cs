/*
 * Builds a two-part grid of groups: a fixed column of group header cells in panelGroups and,
 * beside it, one row per group in panelGroupItems. In status mode each row holds a cell for each
 * player and backup, and in playlist-switch mode a cell for each playlist. Initialize must run
 * first, because it supplies the owner, data and cell sizes and sets which buttons show, and it
 * ends by calling Populate. Populate clears and rebuilds every cell, and runs again whenever the
 * control becomes visible or the theme changes while visible. Later updates to styles, screenshots
 * and deploy status locate cells by object id within the built rows, and the two scroll viewers
 * are kept in step vertically.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

using BraraRia;
using BraraRia.Classes;
using BraraRia.Playlist;

using TorriTro.Dialogues;
using TorriTro.Controls.Grouplist;

using System.Windows.Media.Animation;
using SharedResources;
using static Acquire.P2P;
using TorriTro.Controls.Schedule;
using BraraRia.Dialogues;
using System.Security.Cryptography.X509Certificates;

namespace TorriTro.Editors
{
    public partial class GroupListScreen : UserControl
    {
        public enum GroupListType
        {
            gltStatus,
            gltSwitchPlaylist,
            /// <summary>
            /// Aliases gltStatus, so a screen set up as gltOverview takes every gltStatus branch
            /// below.
            /// </summary>
            gltOverview = gltStatus

        }

        /// <summary>
        /// Stays at status mode until Initialize assigns the real mode.
        /// </summary>
        private GroupListType groupListType = GroupListType.gltStatus;

        /// <summary>
        /// Initialize sets all four references; groups is read in both modes, playlistGroups only
        /// when building playlist rows, and schedule only by the schedule list.
        /// </summary>
        public AdvancedEditorMainWindow owner;
        public CGroups groups;
        CPlaylistGroups playlistGroups;
        CSchedule schedule;

        /// <summary>
        /// Every cell is built with these sizes, and the header column width is set to cellWidth so
        /// header cells line up with the row cells.
        /// </summary>
        float cellWidth, cellHeight;

        public GroupListScreen()
        {
            InitializeComponent();

            // Needed for alt-tab to redraw correctly in edit mode
            panelGroups.Background = null;
            panelGroupItems.Background = null;
        }

        /// <summary>
        /// Call order matters: the fields and cell sizes are assigned before setAlertsButton and
        /// Populate read them, and scheduleList is initialised before it is populated.
        /// </summary>
        public void Initialize(
            AdvancedEditorMainWindow _owner, 
            GroupListType _groupListType, 
            CGroups _groups, 
            CPlaylistGroups _playlistGroups,
            CSchedule _schedule,
            float _cellWidth, 
            float _cellHeight)
        {
            owner = _owner;
            groupListType = _groupListType;
            groups = _groups;
            playlistGroups = _playlistGroups;
            schedule = _schedule;

            scheduleList.Initialize(owner);

            // The schedule list appears only in playlist-switch mode and only when at least one
            // group exists; otherwise it is collapsed and Populate skips it.
            if (groups.Count > 0 && groupListType == GroupListType.gltSwitchPlaylist)
            {
                scheduleList.Visibility = Visibility.Visible;

                scheduleList.Populate(schedule);
            }
            else
            {
                scheduleList.Visibility = Visibility.Collapsed;
            }

            cellWidth = _cellWidth;
            cellHeight = _cellHeight;


            lblGroupItems.Content = ((groupListType == GroupListType.gltStatus) ? "Players" : "Playlists");
            // The shortcuts button needs the same conditions as the schedule list, plus an admin
            // user.
            if (groups.Count > 0 && groupListType == GroupListType.gltSwitchPlaylist && owner.user.isAdmin())
            {
                btnShortcuts.Visibility = Visibility.Visible;
            }
            else
            {
                btnShortcuts.Visibility = Visibility.Collapsed;
            }

            setAlertsButton();

            Populate();
        }

        /// <summary>
        /// Whichever viewer scrolled pushes its offset to the other; the echo event from the other
        /// viewer then asks for the offset this one already has, which is what keeps the two from
        /// bouncing back and forth.
        /// </summary>
        private void ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e.VerticalChange != 0)
            {
                if (sender == scrollGroupItems)
                {
                    scrollGroups.ScrollToVerticalOffset(scrollGroupItems.VerticalOffset);
                }

                if (sender == scrollGroups)
                {
                    scrollGroupItems.ScrollToVerticalOffset(scrollGroups.VerticalOffset);
                }
            }

            // Runs on every scroll event, including ones with no vertical change, so the header
            // column is always exactly as tall as the visible part of the rows, e.g. shorter when
            // a horizontal scrollbar takes up room under the rows.
            scrollGroups.Height = scrollGroupItems.ViewportHeight;
        }

        private void Grid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Skipped while the header column is hidden; the next scroll event resets its height.
            if (scrollGroups.IsVisible)
            {
                scrollGroups.Height = scrollGroupItems.ViewportHeight;
            }
        }

        /// <summary>
        /// Rebuilds the rows for the current mode and then refreshes the schedule list if it is
        /// shown. Any cell styles set earlier through SetCellStyle are lost unless the underlying
        /// data still yields them.
        /// </summary>
        public void Populate()
        {
            if (groupListType == GroupListType.gltStatus)
            {
                PopulateStatus();
            }
            else
            if (groupListType == GroupListType.gltSwitchPlaylist)
            {
                PopulateSwitchPlaylist();
            }

            if (scheduleList.Visibility == Visibility.Visible)
            {
                scheduleList.Populate(schedule);
            }
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Does nothing unless the running application object is of type App, so the rebuild on
            // becoming visible happens only inside that application.
            if (!(Application.Current is App))
            {
                return;
            }

            if (IsVisible)
            {
                Populate();
            }
        }

        public void themeChanged()
        {
            // A hidden screen is not rebuilt here; it is rebuilt by the visibility handler when it
            // is next shown.
            if (IsVisible)
            {
                Populate();

                if (scheduleList.Visibility == Visibility.Visible)
                {
                    scheduleList.Populate(schedule);
                }
            }
        }

        public void SetCellStyle(
            GrouplistCellControl.CellStyle style, 
            string objectId, 
            string caption, 
            string content, 
            string footer)
        {
            // Only row cells are searched, so header cells in panelGroups can never be restyled
            // through this method.
            GrouplistCellControl cell = FindCell(objectId);
            if (cell != null)
            {
                cell.SetStyle(style, caption, content, footer);
                // After the cell changes, the row recalculates its group header error state so the
                // header reflects the new cell style.
                cell.row.SetGroupCellErrorState();
            }
        }

        public void SetCellScreenshot(string objectId, BitmapImage bitmap)
        {
            // Marshals onto the control's UI thread, so callers on background threads may use
            // this; Invoke blocks the caller until the lookup and update finish.
            Dispatcher.Invoke(() =>
            {
                GrouplistCellControl cell = FindCell(objectId);
                if (cell != null)
                {
                    cell.SetScreenshot(bitmap);
                }
            });
        }

        /// <summary>
        /// Compares lower-cased ids, so "ABC" finds a cell created with "abc"; the first match in
        /// row then cell order wins. Padding cells carry an empty id, so an empty objectId returns
        /// the first padding cell. Every child of panelGroupItems is cast to GrouplistRowControl,
        /// so that panel must hold only rows.
        /// </summary>
        public GrouplistCellControl FindCell(string objectId)
        {
            foreach (GrouplistRowControl rows in panelGroupItems.Children)
            {
                foreach (GrouplistCellControl cells in rows.panel.Children)
                {
                    if (cells.objectId.ToLower() == objectId.ToLower())
                    {
                        return cells;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Unlike FindCell, this compares group names exactly, including case.
        /// </summary>
        public GrouplistRowControl FindRowByGroup(string groupName)
        {
            foreach (GrouplistRowControl rows in panelGroupItems.Children)
            {
                if (rows.groupName == groupName)
                {
                    return rows;
                }
            }

            return null;
        }

        /// <summary>
        /// The first pass finds the largest player count among the groups this user may see. The
        /// second pass builds one header cell and one row per allowed group, then pads each row
        /// with empty cells up to that count so all rows are the same length.
        /// </summary>
        private void PopulateStatus()
        {
            Mouse.OverrideCursor = Cursors.Wait;

            panelGroups.Children.Clear();
            panelGroupItems.Children.Clear();

            // Fixes the header column to the width of one cell.
            grid.ColumnDefinitions[0].Width = new GridLength(cellWidth, GridUnitType.Pixel);

            // find the longest group
            int longest = 0;
            foreach (CGroup group in groups)
            {
                if (owner.user.groupAllowed(group.name))
                {
                    int n = group.GetPlayerCount();
                    if (n > longest) 
                    {
                        longest = n;
                    }
                }
            }

            // now populate the groups
            int index = 0;
            // index counts only the groups that are shown, so skipped groups leave no gap; every
            // cell in a row receives the same index.
            foreach (CGroup group in groups)
            {
                if (owner.user.groupAllowed(group.name))
                {

                    // create the group row header cell
                    GrouplistCellControl groupCell = new GrouplistCellControl(
                        GroupListType.gltStatus,
                        group,
                        null,
                        index,
                        "",
                        cellWidth,
                        cellHeight,
                        owner.user.isViewer() == true,
                        false,
                        false,
                        true);

                    // The header cell shows the group name as its content, with no caption or
                    // footer.
                    groupCell.SetStyle(GrouplistCellControl.CellStyle.sGroup, "", group.name, "");

                    panelGroups.Children.Add(groupCell);

                    // create the group row
                    GrouplistRowControl rowControl = new GrouplistRowControl(
                        this,
                        cellHeight,
                        group.name,
                        groupCell);

                    // Links the header to its row so row-level error updates can reach it.
                    groupCell.row = rowControl;

                    panelGroupItems.Children.Add(rowControl);

                    // populate the player/backup cells
                    foreach (CGroupPlayer p in group)
                    {
                        // A player entry can produce zero, one or two cells, added main first and
                        // then backup, and each is added only when its id is non-empty.
                        if (!String.IsNullOrEmpty(p.id))
                        {
                            GrouplistCellControl playerControl = new GrouplistCellControl(
                                GroupListType.gltStatus,
                                group,
                                rowControl,
                                index,
                                p.id,
                                cellWidth,
                                cellHeight,
                                owner.user.isViewer() == true,
                                false,
                                p.sync,
                                false);

                            playerControl.SetStyle(
                                p.liveMain.Status.style,
                                p.name,
                                "",
                                p.liveMain.displayStatusText()
                                );

                            rowControl.panel.Children.Add(playerControl);
                        }

                        if (!String.IsNullOrEmpty(p.backupId))
                        {
                            // The true argument after the viewer flag marks this as the backup
                            // cell, and its style comes from liveBackup rather than liveMain.
                            GrouplistCellControl backupControl = new GrouplistCellControl(
                                GroupListType.gltStatus,
                                group,
                                rowControl,
                                index,
                                p.backupId,
                                cellWidth,
                                cellHeight,
                                owner.user.isViewer() == true,
                                true,
                                p.sync,
                                false);


                            backupControl.SetStyle(
                                p.liveBackup.Status.style,
                                p.name,
                                "",
                                p.liveBackup.displayStatusText());

                            rowControl.panel.Children.Add(backupControl);
                        }
                    }

                    // pad the length of the row
                    int remainder = longest - rowControl.panel.Children.Count;
                    for (int remainderIndex = 0; remainderIndex < remainder; remainderIndex++)
                    {
                        GrouplistCellControl emptyControl = new GrouplistCellControl(
                            GroupListType.gltStatus,
                            group,
                            rowControl,
                            index,
                            "",
                            cellWidth,
                            cellHeight,
                            owner.user.isViewer() == true,
                            false,
                            false,
                            false);

                        emptyControl.SetStyle(GrouplistCellControl.CellStyle.sEmpty, "", "", "");
                        // Status padding cells are disabled so they cannot be used; the
                        // playlist-mode padding below is left enabled.
                        emptyControl.IsEnabled = false;
                        rowControl.panel.Children.Add(emptyControl);
                    }

                    // set the groupcell to reflect any errors  
                    rowControl.SetGroupCellErrorState();

                    // increment indeces
                    index++;
                }
            }

            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Follows the same two-pass layout as PopulateStatus, but each cell is a playlist. Its
        /// header and cells look up the matching CGroup by the playlist group's name.
        /// </summary>
        private void PopulateSwitchPlaylist()
        {
            Mouse.OverrideCursor = Cursors.Wait;

            panelGroups.Children.Clear();
            panelGroupItems.Children.Clear();

            grid.ColumnDefinitions[0].Width = new GridLength(cellWidth, GridUnitType.Pixel);

            // find the longest group
            int longest = 0;
            foreach (CPlaylistGroup pg in playlistGroups)
            {
                if (owner.user.groupAllowed(pg.Name))
                {
                    int n = pg.Count;

                    if ((pg.FindTestCardPlaylist() != null) && (!owner.user.isAdmin()))
                    {
                        n--;
                    }

                    if (n > longest)
                    {
                        longest = n;
                    }
                }
            }

            // now populate the groups
            int index = 0;
            foreach (CPlaylistGroup group in playlistGroups)
            {
                if (owner.user.groupAllowed(group.Name))
                {
                    // create the group row header cell
                    GrouplistCellControl groupCell = new GrouplistCellControl(
                        GroupListType.gltSwitchPlaylist,
                        groups.FindGroup(group.Name),
                        null,
                        index,
                        "",
                        cellWidth,
                        cellHeight,
                        owner.user.isViewer() == true,
                        false,
                        false,
                        false);

                    groupCell.SetStyle(GrouplistCellControl.CellStyle.sGroup, "", group.Name, "");
                    // The header background comes from the theme, chosen by the header cell's line
                    // number.
                    groupCell.border.Background = CThemes.getRowColourDk(groupCell.lineNumber);

                    panelGroups.Children.Add(groupCell);

                    // create the group row
                    GrouplistRowControl rowControl = new GrouplistRowControl(
                        this,
                        cellHeight,
                        group.Name,
                        groupCell);

                    panelGroupItems.Children.Add(rowControl);

                    // populate the playlist cells
                    foreach (CPlaylist p in group)
                    {
                        // Test card playlists get a cell only for admins.
                        if ((!p.isTestCardPlaylist()) || owner.user.isAdmin())
                        {
                            GrouplistCellControl playlistControl = new GrouplistCellControl(
                                GroupListType.gltSwitchPlaylist,
                                groups.FindGroup(group.Name),
                                rowControl,
                                index,
                                p.name,
                                cellWidth,
                                cellHeight,
                                owner.user.isViewer() == true,
                                false,
                                false,
                                false);

                            bool liveCell = false;
                            // liveCell is filled by the call but not read here. selected marks the
                            // playlist that the group is currently running.
                            string livePlaylist = groups.GetGroupLivePlaylist(group.Name, ref liveCell);
                            playlistControl.selected = (livePlaylist == p.name);

                            // The style is picked in this order of priority: selected, then
                            // pending, then pending error, otherwise unselected. Each check asks
                            // groups which cell id currently holds that style for this group.
                            if (groups.GetGroupCellIdByStyle(group.Name, GrouplistCellControl.CellStyle.sSelected) == p.name)
                            {
                                playlistControl.SetStyle(GrouplistCellControl.CellStyle.sSelected, "", p.name, "");
                            }
                            else
                                if (groups.GetGroupCellIdByStyle(group.Name, GrouplistCellControl.CellStyle.sPending) == p.name)
                            {
                                playlistControl.SetStyle(GrouplistCellControl.CellStyle.sPending, "", p.name, "");
                            }
                            else
                                if (groups.GetGroupCellIdByStyle(group.Name, GrouplistCellControl.CellStyle.sPendingError) == p.name)
                            {
                                playlistControl.SetStyle(GrouplistCellControl.CellStyle.sPendingError, "", p.name, "");
                            }
                            else
                            {
                                playlistControl.SetStyle(GrouplistCellControl.CellStyle.sUnSelected, "", p.name, "");
                            }
                            playlistControl.IsEnabled = true;

                            rowControl.panel.Children.Add(playlistControl);
                        }
                    }

                    // pad the length of the row
                    int remainder = longest - rowControl.panel.Children.Count;
                    for (int remainderIndex = 0; remainderIndex < remainder; remainderIndex++)
                    {
                        // Playlist padding cells are built with no group.
                        GrouplistCellControl emptyControl = new GrouplistCellControl(
                            GroupListType.gltSwitchPlaylist,
                            null,
                            rowControl,
                            index,
                            "",
                            cellWidth,
                            cellHeight,
                            owner.user.isViewer() == true,
                            false,
                            false,
                            false);

                        emptyControl.SetStyle(GrouplistCellControl.CellStyle.sEmpty, "", "", "");
                        rowControl.panel.Children.Add(emptyControl);
                    }

                    // increment indeces
                    index++;
                }
            }

            Mouse.OverrideCursor = null;
        }

        private void btnShortcuts_Click(object sender, RoutedEventArgs e)
        {
            KeyboardShortcuts dlg = new KeyboardShortcuts(owner, groups, playlistGroups);
            dlg.Owner = Application.Current.MainWindow;
            // ShowDialog returns a nullable bool, so this branch runs only on an explicit false
            // result. Shortcuts are reloaded then, and a non-empty filename returned by load is
            // logged as an error.
            if (dlg.ShowDialog() == false)
            {
                string filename = "";
                owner.eventKeyboardShortcuts.load(ref filename);

                if (!String.IsNullOrEmpty(filename))
                {
                    owner.Log(Logger.LOG_GENERIC_ERROR, "Error loading updated shortcuts: " + filename);
                }
            }
        }

        private void setAlertsButton()
        {
            // The button text is a glyph that switches with the alerts state, and the tooltip
            // names the action a click will take.
            btnAlerts.Content = (owner.alertsManager.enabled ? "\uEA8F" : "\uE7ED"); ;
            btnAlerts.ToolTip = (owner.alertsManager.enabled ? "Disable Alerts" : "Enable Alerts");

            // Shown only in status mode to admins, and enabled only with a Pro licence; the Pro
            // label appears exactly when the button is visible but disabled.
            btnAlerts.Visibility = ((groupListType == GroupListType.gltStatus) && owner.user.isAdmin() ? Visibility.Visible : Visibility.Collapsed);
            btnAlerts.IsEnabled = owner.m_licence.IsPro();

            lblAlertsPro.Visibility = (((btnAlerts.Visibility == Visibility.Visible) && (!btnAlerts.IsEnabled)) ? Visibility.Visible : Visibility.Collapsed);
        }

        private void btnAlerts_Click(object sender, RoutedEventArgs e)
        {
            // The message, title and OK label all describe the opposite of the current state, i.e.
            // the change that would be made.
            string message = (owner.alertsManager.enabled ? "Disabling alerts will prevent this editor sending warnings to users and sending\nplayer network warning messages" : "Enabling alerts will allow this editor to send warnings to users and send\nplayer network warning messages.\n\nTo avoid message duplications please ensure only one editor on the network has\nalerts enabled.");
            string title = (owner.alertsManager.enabled ? "Disable Alerts" : "Enable Alerts");
            string okButton = (owner.alertsManager.enabled ? "Disable" : "Enable");

            MessageBoxResult result = HintBox.Show(
                message,
                title,
                MessageBoxButton.OKCancel,
                MessageBoxImage.Question,
                null,
                okButton,
                "",
                "",
                false);

            // The state toggles only on OK, and the button is refreshed afterwards so its glyph,
            // tooltip and visibility match.
            if (result == MessageBoxResult.OK)
            {
                owner.alertsManager.enabled = !owner.alertsManager.enabled;
                setAlertsButton();
            }
        }

        public void RefreshPlayerControls()
        {
            // Each row refreshes its own player cells.
            foreach (GrouplistRowControl row in panelGroupItems.Children)
            {
                row.RefreshPlayerControls();
            }
        }

        public void SetDeployStatus(string playerId, EditorDeployStatus status)
        {
            // FindGroupPlayer sets this through the ref parameter to say whether playerId is the
            // main or the backup id, and GetLive then picks the matching live status.
            bool isMainPlayer = true;

            CGroupPlayer player = groups.FindGroupPlayer(playerId, ref isMainPlayer);
            if (player != null)
            {
                // A cancelled deploy records Success only if nothing was recorded yet
                // (NoInformation); otherwise the earlier result is kept. Any other status is
                // stored as given.
                if (status == EditorDeployStatus.Cancelled)
                {
                    if (player.GetLive(isMainPlayer).Status.lastDeployStatus == EditorDeployStatus.NoInformation)
                    {
                        player.GetLive(isMainPlayer).SetLastDeployStatus(EditorDeployStatus.Success);
                    }                    
                }
                else
                {
                    player.GetLive(isMainPlayer).SetLastDeployStatus(status);
                }

                // An unknown playerId changes nothing, and a player without a visible cell still
                // gets its status stored.
                GrouplistCellControl cell = FindCell(playerId);
                if (cell != null)
                {
                    cell.RefreshDeployStatus();

                    // On an error the failure is also logged on the cell's group, when it has one.
                    if ((status == EditorDeployStatus.Error) && (cell.group != null))
                    {
                        cell.group.LogStatus("Player " + playerId + " deployment failed. See Point2Point logs.");
                    }
                }
            }
        }
    }
}
