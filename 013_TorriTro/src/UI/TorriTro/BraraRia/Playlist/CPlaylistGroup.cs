/*
 * Holds the playlists of one named group together with the group settings, loading them from XML
 * and keeping the list sorted with the test-card playlist last. It looks up playlists by name
 * without regard to case and generates free names for new ones. It also rebuilds the test-card
 * playlist from whichever test rows have outputs, adding or removing that playlist from the group
 * as it gains or loses rows.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Acquire;
using BraraRia.Shared;
using static BraraRia.Shared.CShared;
using System.IO;
using BraraRia.Configuration;
using static BraraRia.Configuration.CConfigs;

namespace BraraRia.Playlist
{
    /// <summary>
    /// Pairs a player id with a row index.
    /// </summary>
    public struct MissingMedia
    {
        public string playerId;
        public int rowIndex;
        public MissingMedia(string _playerId, int _rowIndex)
        {
            this.playerId = _playerId;
            this.rowIndex = _rowIndex;
        }
    }

    public class CPlaylistGroup : List<CPlaylist>
    {
        public CPlaylistGroups parent;

        public string Name { get; set; }

        public CPlaylistGroupSettings settings;

        /// <summary>
        /// Playlists are built with this group as parent while loading, so their overlay lookups go
        /// through _parent. The list is sorted once all are read.
        /// </summary>
        public CPlaylistGroup(CPlaylistGroups _parent, XmlNode node)
        {
            this.parent = _parent;

            if (node != null)
            {
                this.Name = XmlHelper.GetValue(node, "name", "");
                this.settings = new CPlaylistGroupSettings(node["settings"]);

                var nodeList = node.SelectNodes("playlist");

                foreach (XmlNode playlist in nodeList)
                {
                    var pl = new CPlaylist(this, playlist);
                    this.Add(pl);
                }
            }
            else
            {
                this.settings = new CPlaylistGroupSettings(null);
            }

            sort();
        }

        /// <summary>
        /// Sorts test-card playlists after all others and null names first, then orders names with
        /// string.CompareTo, which is culture-sensitive and case-aware.
        /// </summary>
        public void sort()
        {
            this.Sort(delegate (CPlaylist x, CPlaylist y)
            {
                if (x.isTestCardPlaylist())
                {
                    return 1;
                }
                else if (y.isTestCardPlaylist())
                {
                    return -1;
                }
                else if (x.name == null && y.name == null)
                {
                    return 0;
                }
                else if (x.name == null)
                {
                    return -1;
                }
                else if (y.name == null)
                {
                    return 1;
                }
                else
                {
                    return x.name.CompareTo(y.name);
                }
            });
        }

        /// <summary>
        /// Lookup ignores case; a null or empty name always gives null.
        /// </summary>
        public CPlaylist FindPlaylist(string name)
        {
            if(!string.IsNullOrEmpty(name))
            {
                foreach (var playlist in this)
                {
                    if (playlist.name.ToLower() == name.ToLower())
                    {
                        return playlist;
                    }
                }
            }
            return null;
        }

        public CPlaylist FindTestCardPlaylist()
        {
            foreach (var playlist in this)
            {
                if (playlist.type == PlaylistType.ptTestCards)
                {
                    return playlist;
                }
            }
            return null;
        }

        /// <summary>
        /// For example, with "Playlist" and "Playlist 1" taken, returns "Playlist 2". After 10000
        /// attempts it gives up and returns an empty string.
        /// </summary>
        public string NewPlaylistName()
        {
            var newName = "Playlist";
            var name = newName;
            var count = 0;
            while (FindPlaylist(name) != null && count < 10000)
            {
                name = newName + " " + (++count);
            }
            if (count >= 10000)
            {
                return "";
            }
            else
            {
                return name;
            }
        }

        public CPlaylist AddPlaylist(string _name, int _defaultduration, bool _repeatMedia, bool _enableSync)
        {
            // The constructor first assigns a generated name, which is then replaced by _name.
            var playlist = new CPlaylist(this, null);
            playlist.name = _name;
            playlist.defaultRowDuration = _defaultduration;
            playlist.repeatMedia = _repeatMedia;
            playlist.enableSync = _enableSync;

            this.Add(playlist);
            sort();

            return playlist;
        }

        /// <summary>
        /// Rebuilds the test-card rows. missingMedia is true when the card or swatch row was added
        /// but lacks media.
        /// </summary>
        public void AddTestPlaylist(ref bool missingMedia)
        {
            missingMedia = false;
            var playlist = FindTestCardPlaylist();
            var playlistCreated = false;
            if (playlist == null)
            {
                playlistCreated = true;
                playlist = new CPlaylist(this, null, PlaylistType.ptTestCards);
                playlist.defaultRowDuration = 10;
                playlist.repeatMedia = true;
                playlist.enableSync = true;
            }

            // An existing test playlist is emptied, so it is rebuilt rather than appended to.
            playlist.Clear();

            var row = new CRow(playlist, TestCardType.tctTestCard, CShared.TestPlaylistCardsRowName);
            if (row.hasOutputs())
            {
                playlist.Add(row);
                if (row.isMissingMedia())
                {
                    missingMedia = true;
                }
            }

            var row2 = new CRow(playlist, TestCardType.tctColourSwatch, CShared.TestPlaylistSwatchesRowName);
            if (row2.hasOutputs())
            {
                playlist.Add(row2);
                if (row2.isMissingMedia())
                {
                    missingMedia = true;
                }
            }

            // Copies the test video from the repository folder into the project, and makes its
            // thumbnail, only when the project lacks it.
            if (!File.Exists(CConfigs.projectTestCardsDir + TestVideoFileName) && File.Exists(CConfigs.acquireTestCardsRepo + TestVideoFileName))
            {
                File.Copy(CConfigs.acquireTestCardsRepo + TestVideoFileName, CConfigs.projectTestCardsDir + TestVideoFileName);
                Utils.thumbFromMedia(CConfigs.projectTestCardsDir + TestVideoFileName, true);
            }

            if (File.Exists(CConfigs.projectTestCardsDir + TestVideoFileName))
            {
                var row3 = new CRow(playlist, TestCardType.tctVideo, CShared.TestPlaylistVideoRowName);
                if (row3.hasOutputs())
                {
                    playlist.Add(row3);
                }
            }

            // A newly made playlist joins the group only if at least one row had outputs; an
            // existing one that ends up empty is removed.
            if (playlistCreated && playlist.Count > 0)
            {
                this.Add(playlist);
            }

            if (!playlistCreated && playlist.Count == 0)
            {
                this.Remove(playlist);
            }

            sort();
        }
    }
}
