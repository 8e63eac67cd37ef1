/*
 * Models a network alert as an alert type, a player type and a list of per-target messages, each
 * pairing a target name with text. Alerts are created with defaults, deep-copied from another
 * alert, or read from an XML node whose message children become the list. The settings object is
 * itself the message list, and its serialize and copy methods walk those messages in order.
 */
using System.Windows;
using System.Collections.Generic;
using System.Xml;
using Acquire;
using System.Net.Sockets;


using BraraRia;
using BraraRia.Classes;
using BraraRia.Configuration;
using BraraRia.Shared;

namespace ZenmeLio.Data
{
    public class CNetworkAlertMessage
    {
        public string serialize()
        {
            // The target name and text are joined with no separator.
            return targetName + message;
        }

        //==============================================================================
        public void copy(CNetworkAlertMessage alertMessage)
        {
            targetName = alertMessage.targetName;
            message = alertMessage.message;
        }

        //==============================================================================
        public override string ToString()
        {
            // Only the target name is shown, not the message text.
            return targetName;
        }

        // public members
        public string targetName = "";
        public string message = "";
    }

    public class CNetworkAlertData
    {
        //==============================================================================
        public CNetworkAlertData()
        {
            // A new alert starts with type Other, player Main and no messages.
            settings.Clear();
            settings.alertType = AlertTypes.Alert.Other;
            settings.playerType = AlertTypes.Player.Main;
        }

        //==============================================================================
        public CNetworkAlertData(CNetworkAlertData alertData)
        {
            // The copy is deep: messages are recreated through AlertDataSettings.copy rather than
            // shared.
            settings.copy(alertData.settings);
        }

        //==============================================================================
        public CNetworkAlertData(XmlNode node)
        {
            settings.Clear();
            // The stored integer is cast straight to the enum without a range check, so whatever
            // value is read reaches ToString as is.
            settings.alertType = (AlertTypes.Alert)Acquire.XmlHelper.GetValue(node, "alerttype", (int)AlertTypes.Alert.Other);
            settings.playerType = (AlertTypes.Player)Acquire.XmlHelper.GetValue(node, "playertype", (int)AlertTypes.Player.Main);

            // Message children are added in document order, and a missing targetname or message
            // falls back to "".
            foreach (XmlNode messageNode in node.SelectNodes("message"))
            {
                var alertMessage = new CNetworkAlertMessage();
                alertMessage.targetName = Acquire.XmlHelper.GetValue(messageNode, "targetname", "");
                alertMessage.message = Acquire.XmlHelper.GetValue(messageNode, "message", "");
                settings.Add(alertMessage);
            }
        }

        //==============================================================================
        public override string ToString()
        {
            // AlertNames and PlayerNames are indexed by the enum's integer value, so those arrays
            // must hold an entry for every value in use, in enum order.
            return AlertTypes.AlertNames[(int)settings.alertType] + " - " + AlertTypes.PlayerNames[(int)settings.playerType];
        }

        public class AlertDataSettings : List<CNetworkAlertMessage>
        {
            //==============================================================================
            public string serialize()
            {
                // The enum names come first, followed by each message's serialize in list order,
                // all with no separators.
                string json = alertType.ToString() + playerType.ToString();
                foreach (CNetworkAlertMessage message in this)
                {
                    json += message.serialize();
                }
                return json;
            }

            //==============================================================================
            public void copy(AlertDataSettings settings)
            {
                alertType = settings.alertType;
                playerType = settings.playerType;
                // The list is cleared and rebuilt with new message objects, so the two alerts
                // never share message instances.
                Clear();
                foreach (CNetworkAlertMessage message in settings)
                {
                    var alertMessage = new CNetworkAlertMessage();
                    alertMessage.copy(message);
                    Add(alertMessage);
                }
            }

            // public members
            public AlertTypes.Alert alertType = AlertTypes.Alert.Other;
            public AlertTypes.Player playerType;
        }

        public AlertDataSettings settings = new AlertDataSettings();
    }
}
