/*
 * Holds one playlist of a group as an ordered list of rows, where each row carries data for
 * several players, and edits that data one player at a time. Inserting, deleting and moving an
 * entry shifts only that player's data between rows, reusing unutilized trailing rows, appending a
 * row at the end, or removing an empty last row. Rows can name a sub-playlist, at row level for
 * synced playlists and per player otherwise. expand resolves these recursively through the parent
 * group and inlines the referenced rows with AddPlaylist; it drops references that are missing or
 * have a different sync mode, and clears all names afterwards. setRowUtilizations must run before
 * insertions, because InsertPlayerData decides whether to reuse a trailing row from the utilized
 * flags.
 */
using Acquire;
using BraraRia.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using BraraRia.Classes;
using BraraRia.Configuration;
using static BraraRia.Shared.CShared;
using System.Windows.Input;

namespace BraraRia.Playlist
{
    public class CPlaylist : List<CRow>
    {
        /// <summary>
        /// Owning group. It resolves sub-playlist names, default and filler names and new names,
        /// and through its own parent it supplies the pro flag and the player and sync lookups. The
        /// constructor dereferences it, so it must not be null.
        /// </summary>
        public CPlaylistGroup parent;

        public string name { get; set; }

        /// <summary>
        /// Display name with tags appended. For example, "Main" as both default and filler gives
        /// "Main [D\F]", as filler only gives "Main [F]", and with neither it stays "Main".
        /// </summary>
        public string listName
        {
            get
            {
                var tags = "";
                if (isDefault())
                {
                    tags += "D";
                }

                if (isFiller())
                {
                    tags += string.IsNullOrEmpty(tags) ? "F" : "\\F";
                }
                return name + (string.IsNullOrEmpty(tags) ? "" : " [" + tags + "]");
            }
        }

        public PlaylistType type { get; set; }

        public int defaultRowDuration = 0;
        public bool repeatMedia = false;
        public bool enableSync = false;
        public bool ignoreValidation = false;

        public Dictionary<string, CPlaylistPlayerOverlay> overlays = new Dictionary<string, CPlaylistPlayerOverlay>();

        /// <summary>
        /// With a node, reads the settings, the overlays and one CRow per "row" element. Without a
        /// node, starts empty and takes the type from _type.
        /// </summary>
        public CPlaylist(CPlaylistGroup _parent, XmlNode node, PlaylistType _type = PlaylistType.ptNormal)
        {
            parent = _parent;

            if (node != null)
            {
                this.name = XmlHelper.GetValue(node, "name", "");
                this.type = (PlaylistType)XmlHelper.GetValue(node, "type", 0);
                // An unspecified type is inferred from the name: only a playlist named
                // TestPlaylistName becomes a test-card playlist.
                if (this.type == PlaylistType.ptUnspecified)
                {
                    this.type = (this.name == TestPlaylistName) ? PlaylistType.ptTestCards : PlaylistType.ptNormal;
                }
                this.defaultRowDuration = XmlHelper.GetValue(node, "defaultduration", CConfigs.defaultDefaultRowDuration);
                this.repeatMedia = XmlHelper.GetValue(node, "repeatmedia", true);
                // Sync can only be switched on for a pro owner; otherwise the stored value is
                // ignored and sync stays off.
                this.enableSync = parent.parent.m_isPro ? XmlHelper.GetValue(node, "enableSync", true) : false;
                this.ignoreValidation = XmlHelper.GetValue(node, "cms_ignoreValidation", false);

                // Overlays are kept only for players of the group whose name matches this
                // playlist's group, so entries for players outside it are not loaded.
                var overlaysNode = node.SelectSingleNode("overlays");
                if (overlaysNode != null)
                {
                    var group = _parent.parent.m_groups.FindGroup(_parent.Name);
                    if (group != null)
                    {
                        foreach (var player in group)
                        {
                            // Matches the player element by its id attribute.
                            var overlay = overlaysNode.SelectSingleNode("player[@id='" + player.id + "']");
                            if (overlay != null)
                            {
                                this.overlays[player.id] = new CPlaylistPlayerOverlay()
                                {
                                    id = XmlHelper.GetValue(overlay, "overlay", ""),
                                    ignoreOverlay = XmlHelper.GetValue(overlay, "ignoreoverlay", false),
                                };
                            }
                            else
                            {
                                // Players with no stored element still get a default entry, so
                                // every player in the group has one whenever an overlays element
                                // exists.
                                this.overlays[player.id] = new CPlaylistPlayerOverlay();
                            }
                        }
                    }
                }

                var nodeList = node.SelectNodes("row");
                foreach (XmlNode rowNode in nodeList)
                {
                    var row = new CRow(this, rowNode);
                    this.Add(row);
                }
            }
            else
            {
                this.type = _type;
                // New playlists get the next free "Playlist N" name from the group; a test-card
                // playlist gets the fixed test name.
                this.name = type == PlaylistType.ptTestCards ? TestPlaylistName : _parent.NewPlaylistName();
            }
        }

        /// <summary>
        /// Removes one player's entry by shifting that player's data up from every later row into
        /// its predecessor. Other players' data in the same rows is untouched.
        /// </summary>
        public void DeletePlayerData(CRow row, string playerId)
        {
            for (int i = IndexOf(row) + 1; i < Count; i++)
            {
                this[i - 1].CopyPlayerDataFrom(this[i], playerId, true);
            }

            // After the shift the last row holds a duplicate of the entry above it, so that
            // player's data is cleared and the row marked unutilized.
            this[Count - 1].ClearPlayerData(playerId);
            this[Count - 1].utilized = false;

            // The last row is removed only when no media at all is left in it, so other players'
            // data there keeps the row alive.
            if (!this[Count - 1].hasMedia("", true, true))
            {
                base.Remove(this[Count - 1]);
            }
        }

        /// <summary>
        /// Opens a slot for one player's entry next to atRow and returns its index, or -1 when a
        /// filename is given but yields neither media nor a sub-playlist. When a row is added, it
        /// is always appended at the end, and the player's data is then shifted down to free the
        /// slot.
        /// </summary>
        public int InsertPlayerData(CGroup group, CRow atRow, bool above, string playerId, string filename = "", string playlistName = "")
        {
            int atIndex = IndexOf(atRow);

            // Inserting below a row followed by an unutilized row reuses that row instead of
            // adding one, so no shifting is needed.
            if (!above && atIndex + 1 < Count && !this[atIndex + 1].utilized)
            {
                this[atIndex + 1].utilized = true;
                this[atIndex + 1].clearSettings(playerId);
                this[atIndex + 1].setSubPlaylist(playerId, playlistName);
                return atIndex + 1;
            }

            var add = new CRow(this, group, filename, playerId);

            if (!string.IsNullOrEmpty(filename) && !add.hasMedia(playerId, false, true) && string.IsNullOrEmpty(add.getSettings(playerId).subPlaylistName))
            {
                return -1;
            }

            // The new row always goes to the end; the shift below moves data, not rows.
            base.Add(add);

            if (atRow != null)
            {
                // Decrementing makes atIndex the row after which the slot opens, so both
                // directions use atIndex + 1 as the slot.
                if (above)
                {
                    atIndex--;
                }
                // For example, with rows 0 to 3 and atRow at 1 below, row 4 is appended, then 4←3,
                // 3←2 and 2←1 are copied, and slot 2 is returned. Above, atIndex is 0 and slot 1
                // is returned.
                if (atIndex >= -1)
                {
                    // Move current down.
                    for (int i = Count - 1; i > atIndex; i--)
                    {
                        // The guard only matters when atIndex is -1: row 0 then has no predecessor
                        // and keeps its data.
                        if (i - 1 >= 0)
                        {
                            this[i].CopyPlayerDataFrom(this[i - 1], playerId, true);
                        }
                    }

                    // Immediately clear playlist and new filename that might've been copied.
                    if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    {
                        // With Ctrl held, the slot is not cleared, so it keeps the copy of the row
                        // above and the entry is duplicated.
                        this[atIndex + 1].rowSettings.CopyTransitionConfigFile(this[atIndex + 1].rowSettings.transitionConfigFile);
                    }
                    else
                    {
                        // Otherwise the copied-in data is wiped and only the requested
                        // sub-playlist name is set.
                        this[atIndex + 1].ClearPlayerData(playerId);
                        this[atIndex + 1].setSubPlaylist(playerId, playlistName);
                    }
                    return atIndex + 1;
                }
            }
            // Reached when atRow is null: the appended row itself is the new entry.
            return Count - 1;
        }

        /// <summary>
        /// Swaps one player's entry with its neighbour above or below.
        /// </summary>
        public void MovePlayerData(CGroup group, CRow row, bool up, string playerID)
        {
            int atIndex = IndexOf(row);

            int swapIndex = -1;


            if (up)
            {
                if (atIndex > 0)
                {
                    swapIndex = atIndex - 1;
                }
            }
            else
            {
                if (atIndex < Count - 1)
                {
                    swapIndex = atIndex + 1;

                    if (swapIndex < Count)
                    {
                        // Moving down into an unutilized row is refused, so an entry cannot be
                        // pushed into the empty tail.
                        if (!this[swapIndex].utilized)
                        {
                            return;
                        }
                    }
                }
            }

            if (swapIndex > -1)
            {
                // A scratch row with no file and no player acts as the temporary for a three-way
                // copy swap.
                var newRow = new CRow(this, group, "", "");
                newRow.CopyPlayerDataFrom(this[swapIndex], playerID, true);
                this[swapIndex].CopyPlayerDataFrom(row, playerID, true);
                row.CopyPlayerDataFrom(newRow, playerID, true);
            }
        }

        /// <summary>
        /// Moves one player's entry from rowFrom to a new slot beside rowTo by inserting, copying
        /// and then deleting the original.
        /// </summary>
        public void MovePlayerData(CGroup group, CRow rowFrom, CRow rowTo, string playerId, bool above = false)
        {
            var atIndex = IndexOf(rowFrom);
            var toIndex = IndexOf(rowTo);

            // When the source lies after the target, the insertion shifts its data down one row,
            // so the index is advanced to follow it. For example, moving from 3 to below 1 inserts
            // at 2 and then reads the entry from 4.
            if (atIndex > toIndex)
            {
                atIndex += 1;
            }

            if (atIndex != toIndex)
            {
                // DeletePlayerData afterwards closes the gap left by the source, so the moved
                // entry lands at its final index.
                var newIndex = InsertPlayerData(group, this[toIndex], above, playerId);
                this[newIndex].CopyPlayerDataFrom(this[atIndex], playerId, true);
                DeletePlayerData(this[atIndex], playerId);
            }
        }

        /// <summary>
        /// Inlines a sub-playlist's rows for one player in place of the entry at atRow. Each source
        /// row is inserted directly below atRow, going from last to first, so the original order is
        /// kept.
        /// </summary>
        public int AddPlaylist(CGroup group, CPlaylist playlistFrom, CRow atRow, string playerId)
        {
            for (int i = playlistFrom.Count - 1; i >= 0; i--)
            {
                var newIndex = InsertPlayerData(group, atRow, false, playerId);
                this[newIndex].CopyPlayerDataFrom(playlistFrom[i], playerId, true);
            }

            // Delete the sub playlist entry now it has been expanded.
            DeletePlayerData(atRow, playerId);

            // For example, with source rows A, B and C and atRow at 2, C, B and A each go into
            // slot 3, giving A, B, C at 3 to 5. Deleting row 2 then moves them to 2 to 4.
            // expandPlayer uses the returned count to skip past them.
            return playlistFrom.Count;
        }

        public void DeleteFromParent()
        {
            parent.Remove(this);
        }

        /// <summary>
        /// Sync applies only when enabled, when the group has a sync player, and when the group has
        /// more than one player.
        /// </summary>
        public bool IsSync()
        {
            if (this.enableSync && !string.IsNullOrEmpty(parent.parent.m_groups.getSyncPlayerId(parent.Name)) && parent.parent.m_groups.playersInGroup(parent.Name) > 1)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Walks from the last row upward. A row counts as utilized once it, or any row after it,
        /// has media for the player, so only the trailing rows without media stay unutilized. For
        /// example, with rows 0 to 4 and media at 1 and 3, row 4 is false and rows 1 to 3 are true.
        /// </summary>
        public void setRowUtilizations(string playerID)
        {
            var lastUtilized = false;
            // The loop stops at index 1, so row 0's flag is never changed here.
            for (int i = Count - 1; i > 0; i--)
            {
                if (this[i].hasMedia(playerID, false, true))
                {
                    lastUtilized = true;
                }
                this[i].utilized = lastUtilized;
            }
        }

        public void calculateDurations(string playerId)
        {
            foreach (var row in this)
            {
                row.calculateDuration(playerId);
            }
        }

        /// <summary>
        /// Returns -1 when the list is empty or every row is utilized.
        /// </summary>
        public int getFirstUnutilzedRowIndex()
        {
            var index = -1;
            foreach (var row in this)
            {
                index++;
                if (!row.utilized)
                {
                    return index;
                }
            }
            return -1;
        }

        public int NumberOfUtilizedRows()
        {
            var count = 0;
            foreach (var row in this)
            {
                if (row.utilized)
                {
                    count++;
                }
            }

            return count;
        }

        public bool isTestCardPlaylist()
        {
            return this.type == PlaylistType.ptTestCards;
        }

        /// <summary>
        /// Recursively resolves sub-playlist entries for one player, or for row-level settings when
        /// playerId is empty. parentPlaylists holds the lowercase names on the current path, for
        /// cycle detection. Returns false on a cycle or a failed nested expansion; in check-only
        /// mode nothing is changed and it returns at the first failure.
        /// </summary>
        private bool expandPlayer(CGroup group, ref List<string> parentPlaylists, string playerId, bool justCheckRecursion, bool baseIsSync)
        {
            var ok = true;

            // Set the utilizations of the rows first, so the later insertion will work correctly.
            if (!justCheckRecursion)
            {
                setRowUtilizations(playerId);
            }

            for (int i = 0; i < this.Count; i++)
            {
                if (!justCheckRecursion)
                {
                    // Utilization is recomputed before every row because the inserts and deletes
                    // of earlier iterations change it.
                    setRowUtilizations(playerId);
                }

                // Each row works on its own copy of the path, so names added for one row do not
                // leak into its siblings.
                var playlists = new List<string>(parentPlaylists);

                var player = this[i].GetPlayer(playerId);

                // With an empty playerId the row-level name is read; otherwise only rows with an
                // entry for that player are considered.
                if (string.IsNullOrEmpty(playerId) || player != null && player.id == playerId)
                {
                    string playlistName;

                    if (player != null)
                    {
                        playlistName = player.rowSettings.subPlaylistName;
                    }
                    else
                    {
                        playlistName = this[i].rowSettings.subPlaylistName;
                    }

                    if (!string.IsNullOrEmpty(playlistName))
                    {
                        var playlist = parent.FindPlaylist(playlistName);
                        if (playlist == null)
                        {
                            if (!justCheckRecursion)
                            {
                                // The reference cannot be resolved, so it is removed; i-- revisits
                                // the row that shifted up into this index.
                                this.DeletePlayerData(this[i], playerId);
                                i--;
                            }
                        }
                        else if (playlists.Contains(playlist.name.ToLower()))
                        {
                            // A name already on the path is a cycle. In modify mode the entry is
                            // left and later cleared by expand's reset, and the failure is still
                            // reported.
                            ok = false;

                            // Just return if only checking for recursion.
                            if (justCheckRecursion)
                            {
                                return false;
                            }
                        }
                        else
                        {
                            playlists.Add(playlist.name.ToLower());
                            // Only sub-playlists with the same sync mode as the base may be
                            // inlined; others are removed.
                            if (playlist.IsSync() != baseIsSync)
                            {
                                // Only allow baseIsSync types to be expanded, remove the entry if different.
                                if (!justCheckRecursion)
                                {
                                    this.DeletePlayerData(this[i], playerId);
                                    i--;
                                }
                            }
                            else if (!playlist.expandPlayer(group, ref playlists, playerId, justCheckRecursion, baseIsSync))
                            {
                                // Just return if only checking for recursion.
                                if (justCheckRecursion)
                                {
                                    return false;
                                }
                                // A nested failure removes the referencing entry rather than
                                // inlining a partial result.
                                this.DeletePlayerData(this[i], playerId);
                                i--;
                            }
                            else if (!justCheckRecursion)
                            {
                                // The sub-playlist has just been expanded in place, so the rows
                                // copied in are already flat, and i skips them. For example, 3
                                // rows inlined at i = 2 occupy 2 to 4, i becomes 4, and the loop
                                // continues at 5. An empty sub-playlist gives i - 1, which
                                // revisits the same index.
                                i += this.AddPlaylist(group, playlist, this[i], playerId) - 1;
                                if (player != null)
                                {
                                    player.expanded = true;
                                }
                            }
                        }
                    }
                }
            }
            return ok;
        }

        /// <summary>
        /// Entry point for expansion. It only acts for a pro owner with a group and at least one
        /// row, and returns false if any cycle or nested failure was found.
        /// </summary>
        public bool expand(CGroup group, string playerID, bool justCheckRecursion, bool baseIsSync)
        {
            var ok = true;

            if (parent.parent.m_isPro && group != null && this.Count > 0)
            {
                // A synced playlist is expanded once through the row-level names. Check-only runs
                // always take the per-player path.
                if (!justCheckRecursion && IsSync())
                {
                    // If syncing we only need to check the editing playlist of the group.
                    var playlists = new List<string>();
                    if (!expandPlayer(group, ref playlists, "", justCheckRecursion, baseIsSync))
                    {
                        ok = false;
                        // Just return if only checking for recursion.
                        if (justCheckRecursion)
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    // If not syncing we need to check all the players in group.
                    foreach (var pair in group)
                    {
                        // An empty playerID expands every player in the group; otherwise only the
                        // matching one is expanded.
                        if (string.IsNullOrEmpty(playerID) || pair.id == playerID)
                        {
                            var playlists = new List<string>();
                            if (!expandPlayer(group, ref playlists, pair.id, justCheckRecursion, baseIsSync))
                            {
                                ok = false;
                                // Just return if only checking for recursion.
                                if (justCheckRecursion)
                                {
                                    return false;
                                }
                            }
                        }
                    }
                }

                // reset sub playlists after being expanded
                if (!justCheckRecursion)
                {
                    // All names are cleared afterwards, so references left unresolved, such as
                    // cycles, do not survive expansion.
                    foreach (var row in this)
                    {
                        row.rowSettings.subPlaylistName = "";
                        foreach (var player in row)
                        {
                            player.rowSettings.subPlaylistName = "";
                        }
                    }
                }
            }

            return ok;
        }

        /// <summary>
        /// Looks through the other playlists of the group for a reference to this one's name,
        /// ignoring case. Synced playlists are checked through row-level names and the rest through
        /// player-level names.
        /// </summary>
        public bool isSubPlaylistOfAnotherPlaylist()
        {
            if (!string.IsNullOrEmpty(this.name))
            {
                foreach (var playlist in this.parent)
                {
                    if (playlist.name.ToLower() != this.name.ToLower())
                    {
                        foreach (var row in playlist)
                        {
                            if (playlist.IsSync())
                            {
                                if (!string.IsNullOrEmpty(row.rowSettings.subPlaylistName) && row.rowSettings.subPlaylistName.ToLower() == this.name.ToLower())
                                {
                                    return true;
                                }
                            }
                            else
                            {
                                foreach (var player in row)
                                {
                                    if (!string.IsNullOrEmpty(player.rowSettings.subPlaylistName) && player.rowSettings.subPlaylistName.ToLower() == this.name.ToLower())
                                    {
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Depth-first search over both row-level and player-level references. Returns true if any
        /// reachable playlist's sync mode differs from baseIsSync. checkedPlaylists stops cycles,
        /// and a revisited playlist reports false.
        /// </summary>
        public bool containsDifferentSyncModeSubPlaylists(bool baseIsSync, ref List<string> checkedPlaylists)
        {
            if (!checkedPlaylists.Contains(this.name.ToLower()))
            {
                checkedPlaylists.Add(this.name.ToLower());
                foreach (var row in this)
                {
                    if (!string.IsNullOrEmpty(row.rowSettings.subPlaylistName))
                    {
                        var playlist = this.parent.FindPlaylist(row.rowSettings.subPlaylistName);
                        if (playlist != null)
                        {
                            if (playlist.IsSync() != baseIsSync || playlist.containsDifferentSyncModeSubPlaylists(baseIsSync, ref checkedPlaylists))
                            {
                                return true;
                            }
                        }
                    }

                    foreach (var player in row)
                    {
                        if (!string.IsNullOrEmpty(player.rowSettings.subPlaylistName))
                        {
                            var playlist = this.parent.FindPlaylist(player.rowSettings.subPlaylistName);
                            if (playlist != null)
                            {
                                if (playlist.IsSync() != baseIsSync || playlist.containsDifferentSyncModeSubPlaylists(baseIsSync, ref checkedPlaylists))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Exact, case-sensitive match with the group's stored default name, unlike FindPlaylist.
        /// </summary>
        public bool isDefault()
        {
            return this.name == this.parent.settings.defaultPlaylist;
        }

        public bool isFiller()
        {
            return this.name == this.parent.settings.fillerPlaylist;
        }

        /// <summary>
        /// Creates the player's entry on first use, then overwrites both values.
        /// </summary>
        public void setPlayerOverlay(string playerId, string overlayId, bool ignoreOverlay)
        {
            if (!this.overlays.ContainsKey(playerId))
            {
                this.overlays[playerId] = new CPlaylistPlayerOverlay();
            }

            this.overlays[playerId].id = overlayId;
            this.overlays[playerId].ignoreOverlay = ignoreOverlay;
        }

        /// <summary>
        /// Returns null rather than a default when the player has no entry.
        /// </summary>
        public CPlaylistPlayerOverlay getPlayerOverlay(string playerID)
        {
            if (!this.overlays.ContainsKey(playerID))
            {
                return null;
            }
            return this.overlays[playerID];
        }
    }
}
