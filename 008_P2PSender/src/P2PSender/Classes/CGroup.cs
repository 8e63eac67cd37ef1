/*
 * Builds an in-memory model of player groups from an XML file. CGroups loads each group element
 * that CSettings allows, each CGroup holds its player elements as CGroupPlayer entries, and each
 * player has a main id, server and port plus an optional backup set. Lookups scan in list order
 * and often match an id against either the main or the backup id. When nothing matches they return
 * an empty string, null, 0 or the default port. GetP2PPlayers flattens main and backup endpoints
 * into separate P2PPlayer entries.
 */
using Acquire;
using System;
using System.Collections.Generic;
using System.Xml;
using System.Windows;
using static System.Net.Mime.MediaTypeNames;

namespace P2P
{
    /// <summary>
    /// One player element; the backup fields describe a second endpoint shown under the same name.
    /// </summary>
    public class CGroupPlayer
    {
        public String name { get; set; }
        public String id = "";
        public bool sync;

        public string backupId = "";
        public string server = "";
        public string backupServer = "";
        public int portP2P = -1;
        public int backupPortP2P = -1;

        /// <summary>
        /// Back-reference to the group that created this player.
        /// </summary>
        public CGroup group;

        /// <summary>
        /// The -1 port initialisers are replaced here by the values read, with 1967 passed as the
        /// fallback for both ports.
        /// </summary>
        public CGroupPlayer(CGroup _group, XmlNode node) 
        {
            group = _group;

            name = XmlHelper.GetValue(node, "name", "");
            id = XmlHelper.GetValue(node, "id", "").ToString();
            backupId = XmlHelper.GetValue(node, "backupplayerid", "").ToString();

            sync = XmlHelper.GetValue(node, "sync", false);

            server = XmlHelper.GetValue(node, "server", "");
            backupServer = XmlHelper.GetValue(node, "backupserver", "");

            portP2P = XmlHelper.GetValue(node, "portp2p", 1967);
            backupPortP2P = XmlHelper.GetValue(node, "backupportp2p", 1967);
        }

    }

    public class CGroup : List<CGroupPlayer>
    {
        public String name { get; set; }

        public CGroup(XmlNode node) 
        {
            name = XmlHelper.GetValue(node, "name", "");

            XmlNodeList playerList = node.SelectNodes("player");

            foreach (XmlNode nd in playerList) 
            {
                CGroupPlayer newPlayer = new CGroupPlayer(this, nd);
                Add(newPlayer);
            }
        }

        /// <summary>
        /// Counts endpoints, not entries: a player with both an id and a backupId counts 2, and one
        /// with only an id counts 1.
        /// </summary>
        public int GetPlayerCount()
        {
            int r = 0;

            foreach (var player in this)
            {
                if (!String.IsNullOrEmpty(player.id)) r++;
                if (!String.IsNullOrEmpty(player.backupId)) r++;
            }

            return r;
        }

        /// <summary>
        /// Returns the id of the first player flagged sync, or an empty string when none is
        /// flagged.
        /// </summary>
        public string getSyncPlayerId() 
        {
            foreach (var item in this) 
            {
                if (item.sync) return item.id;
            }

            return "";
        }

        /// <summary>
        /// Matches only the main id, so a backup id returns null here.
        /// </summary>
        public CGroupPlayer findPlayer(string playerId) 
        {  
            foreach (var item in this) 
            {
                if (item.id == playerId) return item;
            }

            return null;
        }

        public string getPlayerName(string playerId) 
        {
            foreach (var item in this) 
            {
                if (item.id == playerId || item.backupId == playerId) return item.name;
            }

            return "";
        }

        /// <summary>
        /// Each player's main id is checked before its backup id, and the first player in list
        /// order wins.
        /// </summary>
        public string getPlayerServer(string playerId)
        {
            foreach (var item in this)
            {
                if (item.id == playerId) return item.server;
                if (item.backupId == playerId) return item.backupServer;
            }

            return "";
        }

        /// <summary>
        /// An id that matches nothing falls back to P2PShared.DEFAULT_PORT rather than -1.
        /// </summary>
        public int getPlayerPortP2P(string playerId)
        {
            foreach (var item in this)
            {
                if (item.id == playerId) return item.portP2P;
                if (item.backupId == playerId) return item.backupPortP2P;
            }

            return P2PShared.DEFAULT_PORT;
        }
    }

    public class CGroups : List<CGroup>
    {
        /// <summary>
        /// Any load or parse error is swallowed. The list is left empty, or holding the groups
        /// added before the error.
        /// </summary>
        public CGroups(string fileName, CSettings settings)
        {
            XmlDocument xmlF = new XmlDocument();

            try
            {
                xmlF.Load(fileName);

                XmlNodeList groupList = xmlF.DocumentElement.SelectNodes("group");

                foreach (XmlNode nd in groupList)
                {
                    CGroup newGroup = new CGroup(nd);
                    // Groups outside the settings allow-list are dropped here, so every lookup
                    // below sees only allowed groups.
                    if (settings.GroupAllowed(newGroup.name)) Add(newGroup);
                }
            }
            catch (Exception)
            {
            }
        }

        public List<string> getGroupNames() 
        {
            List<string> res = new List<string>();

            foreach (var item in this)
            {
                res.Add(item.name);
            }

            return res;
        }

        public CGroup FindGroup(string groupName)
        {
            foreach (var item in this)
            {
                if (item.name == groupName) return item;
            }

            return null;
        }

        public int playersInGroup(string groupName) 
        {
            foreach (var item in this)
            {
                if (item.name == groupName) return item.Count;
            }

            return 0;
        }

        /// <summary>
        /// Sets isMain to true for a main-id match and false for a backup-id match. When nothing
        /// matches, it returns null and leaves isMain unchanged.
        /// </summary>
        public CGroupPlayer FindGroupPlayer(string playerId, ref bool isMain)
        {
            foreach (var group in this)
            {
                foreach (var item in group)
                {
                    if (item.id == playerId || item.backupId == playerId)
                    {
                        isMain = (item.id == playerId);
                        return item;
                    }
                }
            }

            return null;
        }

        public List<P2PShared.P2PPlayer> GetP2PPlayers()
        {
            List<P2PShared.P2PPlayer> res = new List<P2PShared.P2PPlayer>();

            foreach (var group in this)
            {
                foreach (var item in group)
                {
                    // An endpoint is added only when its server is not blank and its port is 0 or
                    // more. A backup entry gets the player name with a (B) suffix and the backup
                    // id.
                    if (!String.IsNullOrWhiteSpace(item.server) && item.portP2P > -1)
                    {
                        P2PShared.P2PPlayer newPlayer = new P2PShared.P2PPlayer();
                        newPlayer.name = item.name;
                        newPlayer.id = item.id;
                        newPlayer.server = item.server;
                        newPlayer.portP2P = item.portP2P;
                        res.Add(newPlayer);
                    }

                    if (!String.IsNullOrWhiteSpace(item.backupServer) && item.backupPortP2P > -1)
                    {
                        P2PShared.P2PPlayer newPlayer = new P2PShared.P2PPlayer();
                        newPlayer.name = item.name + " (B)";
                        newPlayer.id = item.backupId;
                        newPlayer.server = item.backupServer;
                        newPlayer.portP2P = item.backupPortP2P;
                        res.Add(newPlayer);
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// The first group with that exact name decides; an unknown name gives an empty string.
        /// </summary>
        public string getSyncPlayerId(string groupName) 
        {
            foreach (CGroup group in this) 
            {
                if (group.name == groupName) 
                {
                    return group.getSyncPlayerId();
                }
            }

            return "";
        }
    }
}
