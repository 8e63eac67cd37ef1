/*
 * Loads per-player network alert definitions from an XML file into a three-level structure.
 * NetworkAlerts holds one NetworkAlertPlayer per player element, each of those holds NetworkAlert
 * entries, and each alert holds target-name and message pairs. All parsing happens during
 * construction. FindAlerts then filters the loaded alerts for one player by alert type and by
 * whether the caller is the main or the backup player.
 */
using Acquire;
using System.Collections.Generic;
using System.Windows;
using System.Xml;

namespace BraraRia.Classes
{
    public class NetworkAlertMessage
    {
        public string targetName = "";
        public string message = "";
        public NetworkAlertMessage() {
        }
    }

    /// <summary>
    /// An alert is the list of its messages, plus the alert type and the player role it applies to.
    /// </summary>
    public class NetworkAlert : List<NetworkAlertMessage>
    {
        public AlertTypes.Player playerType = AlertTypes.Player.Main;
        public AlertTypes.Alert alertType = AlertTypes.Alert.Other;

        public NetworkAlert() {
            Clear();
            alertType = AlertTypes.Alert.Other;
            playerType = AlertTypes.Player.Main;
        }

        /// <summary>
        /// The alerttype and playertype integers are cast straight to the enums, with 3 and 0
        /// passed as defaults. There is no range check, so a playertype number outside the switch
        /// in FindAlerts is never returned.
        /// </summary>
        public NetworkAlert(XmlNode node) {
            Clear();
            alertType = (AlertTypes.Alert)XmlHelper.GetValue(node, "alerttype", 3);
            playerType = (AlertTypes.Player)XmlHelper.GetValue(node, "playertype", 0);
            // Messages are added in document order; an alert element without message children
            // gives an empty alert.
            foreach(XmlNode msgNode in node.SelectNodes("message"))
            {
                NetworkAlertMessage alertMessage = new NetworkAlertMessage();
                alertMessage.targetName = XmlHelper.GetValue(msgNode, "targetname", "");
                alertMessage.message = XmlHelper.GetValue(msgNode, "message", "");
                Add(alertMessage);
            }
        }
    }

    public class NetworkAlertPlayer : List<NetworkAlert>
    {
        public string id = "";
        public NetworkAlertPlayer() {
            Clear();
        }

        public NetworkAlertPlayer(XmlNode node) {
            Clear();
            id = XmlHelper.GetValue(node, "id", "");
            foreach(XmlNode alertNode in node.SelectNodes("alert"))
            {
                NetworkAlert alert = new NetworkAlert(alertNode);
                Add(alert);
            }
        }
    }

    public class NetworkAlerts : List<NetworkAlertPlayer>
    {
        private string fileName = "";

        /// <summary>
        /// A missing or malformed file is swallowed and leaves the list empty. An exception while
        /// parsing a later player element keeps the players already added. The root element must be
        /// named players, otherwise nothing is loaded.
        /// </summary>
        public NetworkAlerts(string _fileName)
        {
            fileName = _fileName;

            XmlDocument doc = new XmlDocument();
            try
            {
                doc.Load(fileName);

                XmlElement? playerRoot = doc["players"];
                if(playerRoot != null)
                {
                    foreach(XmlNode node in playerRoot.SelectNodes("player"))
                    {
                        NetworkAlertPlayer playerAlert = new NetworkAlertPlayer(node);
                        Add(playerAlert);
                    }
                }
            }
            catch{ }
        }

        /// <summary>
        /// Every player entry whose id equals playerID, compared ordinally and case-sensitively, is
        /// searched, so duplicate ids contribute all their alerts in file order. isMain selects
        /// between Main and Backup alerts, and MainOrBackup alerts always match. MainAndBackup
        /// alerts match only for the OOC type when bothOOC is set. For example, a Backup alert is
        /// skipped when isMain is true.
        /// </summary>
        public List<NetworkAlert> FindAlerts(string playerID, AlertTypes.Alert alertType,
            bool isMain, bool bothOOC)
        {
            List<NetworkAlert> returnAlerts = new List<NetworkAlert>();
            foreach(NetworkAlertPlayer alert in this)
            {
                if(alert.id == playerID)
                {
                    foreach(NetworkAlert alert2 in alert)
                    {
                        if(alert2.alertType == alertType)
                        {
                            switch(alert2.playerType)
                            {
                                case AlertTypes.Player.Main:
                                if(isMain)
                                    returnAlerts.Add(alert2);
                                break;

                                case AlertTypes.Player.Backup:
                                if(!isMain)
                                    returnAlerts.Add(alert2);
                                break;

                                case AlertTypes.Player.MainOrBackup:
                                returnAlerts.Add(alert2);
                                break;

                                case AlertTypes.Player.MainAndBackup:
                                if(alert2.alertType == AlertTypes.Alert.OOC && bothOOC)
                                    returnAlerts.Add(alert2);
                                break;
                            }
                        }
                    }
                }
            }
            return returnAlerts;
        }
    }
}
