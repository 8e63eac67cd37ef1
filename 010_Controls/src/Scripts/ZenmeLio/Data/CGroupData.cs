/*
 * Holds one group of players as an ordered list, loaded from a group XML node or cloned from
 * another group, together with group-level values such as name, map position, playlist row height
 * and CMS flags. Each player is built with this group passed as its owner. The editing methods
 * reorder, add, clone and delete players in place, and the two that remove or override something
 * ask the user through HintBox first. When changes go through setPlayerSync, at most one player in
 * the group has settings.sync equal to 1.
 */
using System.Windows;
using System.Collections.Generic;
using BraraRia.Dialogues;
using System.Xml;


namespace ZenmeLio.Data
{
    /// <summary>
    /// Deriving from List&lt;CPlayerData&gt; makes the group itself the player collection, so Add,
    /// Remove and indexing change the group directly and list order is player order.
    /// </summary>
    public class CGroupData : List<CPlayerData>
    {
        /// <summary>
        /// Group values are copied from the source, and each player is rebuilt as a new CPlayerData
        /// in the same order with the new group as owner. parentData and visualisationNode are
        /// assigned by reference, so they are shared with the source.
        /// </summary>
        public CGroupData(CGroupData group)
        {
            parentData = group.parentData;
            name = group.name;
            // originalName is taken from the copied name, not from the source's originalName, so a
            // copy of a renamed group treats its current name as the original.
            originalName = name;
            cmsPlaylistRowHeight = group.cmsPlaylistRowHeight;
            latitude = group.latitude;
            longitude = group.longitude;
            cmsUpdatedByEditor = group.cmsUpdatedByEditor;
            visualisationNode = group.visualisationNode;
            foreach (CPlayerData _playerData in group)
            {
                CPlayerData playerData;
                playerData = new CPlayerData(this, _playerData);
                Add(playerData);
            }
        }

        //==============================================================================
        public CGroupData(CData data, XmlNode node)
        {
            parentData = data;

            // With a null node the group keeps its field defaults (name "", row height 90,
            // latitude and longitude 0) and has no players.
            if (node != null)
            {
                name = Acquire.XmlHelper.GetValue(node, "name", "");
                originalName = name;

                // 100 is passed to GetValue here while the field starts at 90, so a loaded group
                // and a group built from a null node can differ in row height.
                cmsPlaylistRowHeight = Acquire.XmlHelper.GetValue(node, "cms_playlistrowheight", 100);
                latitude = Acquire.XmlHelper.GetValue(node, "lat", 0.0);
                longitude = Acquire.XmlHelper.GetValue(node, "lng", 0.0);

                cmsUpdatedByEditor = Acquire.XmlHelper.GetValue(node, "cms_updatedbyeditor", false);
                // SelectSingleNode returns null when there is no visualisation child, and the node
                // is kept by reference rather than copied.
                visualisationNode = node.SelectSingleNode("visualisation");

                // Players within this group
                foreach (XmlNode playerNode in node.SelectNodes("player"))
                {
                    CPlayerData playerData = new CPlayerData(this, playerNode);
                    Add(playerData);
                }
            }
        }

        //==============================================================================
        public bool movePlayer(CPlayerData playerSrc, CPlayerData playerDst)
        {
            // The move is done in two steps, removing the source and then inserting it at the
            // adjusted destination index.
            int indexSrc = IndexOf(playerSrc);
            int indexDst = IndexOf(playerDst);

            // Bumping the destination when moving backwards makes the source end up just after
            // playerDst in both directions. In [A,B,C,D], moving D onto B gives indexDst 2, then
            // RemoveAt(3) and Insert(2) produce [A,B,D,C]. Moving A onto C keeps indexDst 2, then
            // RemoveAt(0) and Insert(2) produce [B,C,A,D].
            if (indexSrc > indexDst)
            {
                ++indexDst;
            }

            // Equal indexes mean the source is the destination or already sits directly after it,
            // so the list is left unchanged and false is returned.
            if (indexSrc != indexDst)
            {
                RemoveAt(indexSrc);
                Insert(indexDst, playerSrc);

                return true;
            }

            return false;
        }

        //==============================================================================
        public bool addPlayer()
        {
            var playerData = new CPlayerData(this);
            Add(playerData);

            return true;
        }

        //==============================================================================
        public bool copyPlayer(CPlayerData playerSrc, CPlayerData playerInsertAfter)
        {
            CPlayerData playerNew = new CPlayerData(this, playerSrc);
            if (playerInsertAfter == null)
            {
                // Add the new player
                Add(playerNew);
            }
            else
            {
                // IndexOf returns -1 when the anchor is not in this group, so Insert(0) then puts
                // the copy at the front.
                int index = IndexOf(playerInsertAfter);
                Insert(index + 1, playerNew);
            }

            return true;
        }

        //==============================================================================
        public bool deletePlayer(CPlayerData player)
        {
            // The message shows the player's own parentGroup name and settings.name. The player is
            // removed only on Yes; otherwise the list is unchanged and false is returned.
            MessageBoxResult result = HintBox.Show("Are you sure you want to delete this player?\n\n" + player.parentGroup.name + ", " + player.settings.name, "Delete Player", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                // Yes
                Remove(player);
                return true;
            }

            return false;
        }

        //==============================================================================
        public bool hasPlayerSync()
        {
            // Returns true at the first player whose sync is 1. An empty group returns false.
            foreach (CPlayerData player in this)
            {
                if (player.settings.sync == 1)
                {
                    return true;
                }
            }

            return false;
        }

        //==============================================================================
        public List<CPlayerData> getPlayers()
        {
            // The result is a new list holding the same player objects, so adding or removing
            // entries in it leaves the group unchanged, but edits to the players themselves are
            // shared.
            var players = new List<CPlayerData>();
            foreach (CPlayerData player in this)
            {
                players.Add(player);
            }
            return players;
        }

        //==============================================================================
        public bool setPlayerSync(CPlayerData player, bool sync)
        {
            if (sync == false)
            {
                player.settings.sync = 0;
            }
            else
            {
                // Only one sync player per group so clear any others
                foreach (CPlayerData pl in this)
                {
                    if (pl.settings.sync == 1 && pl != player)
                    {
                        MessageBoxResult result = HintBox.Show("Another player in this group is already set as Sync Master.\n\nSet this player to Sync Master instead?", "Sync Master", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                        if (result != MessageBoxResult.Yes)
                        {
                            return false;
                        }
                        foreach (CPlayerData p in this)
                        {
                            p.settings.sync = 0;
                        }
                        break;
                    }
                }

                player.settings.sync = 1;
            }
            // The return value reports whether this player ended up as master: true after a
            // successful set, and false after clearing or after the user declines.
            return player.settings.sync == 1;
        }

        // public members
        public CData parentData;

        public string name = "";
        // track the original (so we know if it changed and to store the original name so that even if we change the name we can link back)
        public string originalName = "";
        /// <summary>
        /// The initializer 90 only survives when the XML constructor gets a null node; the copy
        /// constructor takes the source's value.
        /// </summary>
        public int cmsPlaylistRowHeight = 90;
        public double latitude;
        public double longitude;
        // Has the CMS updated this group in the editor?
        public bool cmsUpdatedByEditor;
        public XmlNode visualisationNode;
    }
}
