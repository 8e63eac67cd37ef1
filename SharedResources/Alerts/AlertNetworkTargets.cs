// =====================================================================================================
// Name: AlertNetworkTargets.cs
// Desc: The network targets alerts are sent to, each an address, a port, TCP or UDP, and its preset
//       messages, kept in the targets file (<media root>Never Send\networktargets.xml):
//         <networkTargets><target name IPAddress port udp><messages><message name message/>...
// =====================================================================================================

using System.Xml;

namespace TorriTro.Classes.Network
{
    /// <summary>
    /// Holds the alert network targets in memory. Load fills AlertNetworkTargets' list from the
    /// targets file's root element, and ToXml writes the same element shape back. As a result,
    /// saving and reloading keeps names, addresses, ports, the udp flag and preset messages. The
    /// two smaller classes are plain holders; GetNetworkTaget looks targets up in the list that
    /// Load fills.
    /// </summary>
    public class AlertNetworkMessage
    {
        public string name { get; set; } = "";
        public string message = "";
    }

    public class AlertNetworkTarget
    {
        public string name { get; set; } = "";
        public string IPAddress = "";
        public int port = 0;
        public bool udp = false;
        public List<AlertNetworkMessage> presetMessages = new List<AlertNetworkMessage>();
    }

    public class AlertNetworkTargets
    {
        public List<AlertNetworkTarget> networkTargets = new List<AlertNetworkTarget>();

        /// <summary>
        /// Returns the first target whose name matches exactly, case-sensitively, or null. A target
        /// that shares a name with an earlier one is never returned.
        /// </summary>
        public AlertNetworkTarget GetNetworkTaget(string name)
        {
            return networkTargets.Find(t => t.name == name);
        }

        public void Load(XmlNode root)
        {
            // Clearing first makes a reload replace the list rather than add to it. A null root,
            // as for a missing or unreadable file, leaves the list empty.
            networkTargets.Clear();
            if (root == null)
            {
                return;
            }
            // Only direct target children are read; each target's messages come from its
            // messages/message elements.
            foreach (XmlNode node in root.SelectNodes("target"))
            {
                var target = new AlertNetworkTarget();
                target.name = Acquire.XmlHelper.GetValue(node, "name", "");
                target.IPAddress = Acquire.XmlHelper.GetValue(node, "IPAddress", "");
                target.port = Acquire.XmlHelper.GetValue(node, "port", 0);
                target.udp = Acquire.XmlHelper.GetValue(node, "udp", false);
                foreach (XmlNode messageNode in node.SelectNodes("messages/message"))
                {
                    target.presetMessages.Add(new AlertNetworkMessage { name = Acquire.XmlHelper.GetValue(messageNode, "name", ""), message = Acquire.XmlHelper.GetValue(messageNode, "message", "") });
                }
                networkTargets.Add(target);
            }
        }

        public XmlDocument ToXml()
        {
            var doc = new XmlDocument();
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", null, null));
            XmlElement root = doc.CreateElement("networkTargets");
            doc.AppendChild(root);
            foreach (AlertNetworkTarget target in networkTargets)
            {
                XmlElement node = doc.CreateElement("target");
                root.AppendChild(node);
                node.SetAttribute("name", target.name);
                node.SetAttribute("IPAddress", target.IPAddress);
                // XmlConvert writes culture-independent text, for example port 5000 as "5000" and
                // udp as "true" or "false", which Load reads back.
                node.SetAttribute("port", XmlConvert.ToString(target.port));
                node.SetAttribute("udp", XmlConvert.ToString(target.udp));
                XmlElement messagesNode = doc.CreateElement("messages");
                // The messages element is written even when a target has no presets, so every
                // target has the same shape.
                node.AppendChild(messagesNode);
                foreach (AlertNetworkMessage message in target.presetMessages)
                {
                    XmlElement messageNode = doc.CreateElement("message");
                    messagesNode.AppendChild(messageNode);
                    messageNode.SetAttribute("name", message.name);
                    messageNode.SetAttribute("message", message.message);
                }
            }
            return doc;
        }
    }
}
