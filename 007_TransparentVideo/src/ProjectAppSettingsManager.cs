/*
 * Keeps per-player settings in an XML file whose root "players" holds "player" elements with an
 * "id" attribute and a "settings" child. GetPlayerSettingsNode loads the file, finds or creates
 * the settings element for one id, hands it to a callback, and saves the file only if the callback
 * returns true; IsPlayerEnabled and SetPlayerEnabled are thin callbacks over it. DeletePlayer and
 * GetEnabledPlayers load the file themselves. Each call rereads the file, and every error is
 * swallowed, so failures show up only as default results or skipped saves.
 */
using System.Xml;

namespace Acquire
{
    public class ProjectAppSettingsManager
    {
        public ProjectAppSettingsManager(string settingsFileName)
        {
            m_settingsFileName = settingsFileName;
        }

        /// <summary>
        /// The first player whose id equals playerID wins; when none matches, a new player is added
        /// only for a non-empty id, otherwise the callback never runs. A missing "players" root is
        /// created in memory and written only if the callback asks for a save.
        /// </summary>
        public void GetPlayerSettingsNode(string playerID, GetNodeCallback callback)
        {
            var doc = new XmlDocument();
            try
            {
                try
                {
                    // An unreadable or missing file leaves doc empty; if the callback then asks to
                    // save, the file is rewritten holding only the elements built here.
                    doc.Load(m_settingsFileName);
                }
                catch
                {
                    // do nothing: file has invalid contents probably
                }

                var players = doc["players"];
                if (players == null)
                {
                    players = doc.CreateElement("players");
                    doc.AppendChild(players);
                }

                foreach (XmlElement player in players.SelectNodes("player"))
                {
                    if (XmlHelper.GetValue(player, "id", "").ToString() == playerID)
                    {
                        var settings = player["settings"];
                        if (settings == null)
                        {
                            settings = doc.CreateElement("settings");
                            player.AppendChild(settings);
                        }

                        if (callback(settings))
                        {
                            doc.Save(m_settingsFileName);
                        }

                        // Returning here stops the loop, so a duplicate id further down the file
                        // is never seen.
                        return;
                    }
                }

                // player missing, create it
                if (!string.IsNullOrEmpty(playerID))
                {
                    var newPlayer = doc.CreateElement("player");
                    newPlayer.SetAttribute("id", playerID);

                    var settings = doc.CreateElement("settings");
                    newPlayer.AppendChild(settings);
                    players.AppendChild(newPlayer);

                    if (callback(settings))
                    {
                        doc.Save(m_settingsFileName);
                    }
                }
            }
            catch
            {
                // do nothing
            }
        }

        /// <summary>
        /// An empty id returns false without opening the file. The callback returns false, so a
        /// player created in memory for an unknown id is discarded and the result stays false.
        /// </summary>
        public bool IsPlayerEnabled(string playerID)
        {
            bool enabled = false;
            if (!string.IsNullOrEmpty(playerID))
            {
                GetPlayerSettingsNode(playerID, nodePlayerSettings =>
                {
                    // Reads the same "enabled" key that SetPlayerEnabled writes; the default false
                    // applies when it is absent.
                    enabled = XmlHelper.GetValue(nodePlayerSettings, "enabled", false);
                    return false;   // don't save the document
                });
            }
            return enabled;
        }

        /// <summary>
        /// Creates the player and settings elements if needed and always saves, since the callback
        /// returns true.
        /// </summary>
        public void SetPlayerEnabled(string playerID, bool enabled)
        {
            GetPlayerSettingsNode(playerID, nodePlayerSettings =>
            {
                // XmlConvert writes lowercase "true" or "false".
                nodePlayerSettings.SetAttribute("enabled", XmlConvert.ToString(enabled));
                return true;    // save the document
            });
        }

        /// <summary>
        /// Removes the first player with a matching id and saves; with no file, no root or no match
        /// the file is left unchanged. The return right after RemoveChild stops the loop once the
        /// tree has changed.
        /// </summary>
        public void DeletePlayer(string playerID)
        {
            var doc = new XmlDocument();
            try
            {
                doc.Load(m_settingsFileName);

                var players = doc["players"];
                if (players != null)
                {
                    foreach (XmlElement player in players.SelectNodes("player"))
                    {
                        if (XmlHelper.GetValue(player, "id", "").ToString() == playerID)
                        {
                            players.RemoveChild(player);
                            doc.Save(m_settingsFileName);
                            return;
                        }
                    }
                }
            }
            catch
            {
                // do nothing
            }
        }

        /// <summary>
        /// Ids are returned in document order; players without a settings element are skipped. An
        /// error partway through keeps the ids already collected.
        /// </summary>
        public List<string> GetEnabledPlayers()
        {
            var list = new List<string>();
            var doc = new XmlDocument();
            try
            {
                doc.Load(m_settingsFileName);

                var players = doc["players"];
                if (players != null)
                {
                    foreach (XmlElement player in players.SelectNodes("player"))
                    {
                        var settings = player["settings"];
                        if (settings != null)
                        {
                            if (XmlHelper.GetValue(settings, "enabled", false))
                            {
                                list.Add(XmlHelper.GetValue(player, "id", "").ToString());
                            }
                        }
                    }
                }
            }
            catch
            {
                // do nothing
            }
            return list;
        }

        string m_settingsFileName = "";
    }
}
