// =====================================================================================================
// Name: AlertsServers.cs
// Desc: The e-mail server the alerts are sent through, SMTP or Microsoft Graph mail, kept in the
//       servers file (<media root>Never Send\servers.xml):
//         <servers emailType><smtp host userName password senderEmail port enabledSSL/>
//         <graphMail senderEmail tenantID clientID clientSecret/></servers>
// =====================================================================================================

using System.Xml;

namespace BraraRia
{
    /// <summary>
    /// Holds the alert e-mail settings: which kind of sender is used, plus one settings object for
    /// SMTP and one for Graph mail, both kept whichever is selected. Load reads them from the
    /// servers file's root, and ToXml writes the same shape, with emailType stored as an integer.
    /// Each nested class's SettingsReady checks whether its required text fields are filled in.
    /// AlertsManager serializes this class to decide whether anything changed.
    /// </summary>
    public class AlertsServers
    {
        public class SmtpServer
        {
            public string host = "";
            public string userName = "";
            public string password = "";
            public string senderEmail = "";
            /// <summary>
            /// 587 is the usual SMTP submission port; Load falls back to this port and to SSL on
            /// when the attributes are missing.
            /// </summary>
            public int port = 587;
            public bool enabledSSL = true;

            public bool SettingsReady()
            {
                // Port and SSL are not checked, since both always have a value.
                return !string.IsNullOrEmpty(host) && !string.IsNullOrEmpty(userName) && !string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(senderEmail);
            }
        }

        public class GraphMailServer
        {
            public string senderEmail = "";
            public string tenantID = "";
            public string clientID = "";
            public string clientSecret = "";

            public bool SettingsReady()
            {
                // All four values feed the client-credentials sign-in and the sendMail path, so an
                // empty one would make the send fail.
                return !string.IsNullOrEmpty(senderEmail) && !string.IsNullOrEmpty(tenantID) && !string.IsNullOrEmpty(clientID) && !string.IsNullOrEmpty(clientSecret);
            }
        }

        public EmailType emailType = EmailType.SMTP;
        public SmtpServer smtpServer = new SmtpServer();
        public GraphMailServer graphMailServer = new GraphMailServer();

        // =================================================================================================
        //! Reads the settings from the servers file's root; what is missing keeps its default.
        // =================================================================================================
        public void Load(XmlNode root)
        {
            // Read as an int and cast, which matches ToXml writing (int)emailType.
            emailType = (EmailType)Acquire.XmlHelper.GetValue(root, "emailType", (int)EmailType.SMTP);
            // root?[...] gives null when the root or the element is missing, and GetValue is then
            // handed that null node.
            XmlNode smtp = root?["smtp"];
            smtpServer.host = Acquire.XmlHelper.GetValue(smtp, "host", "");
            smtpServer.userName = Acquire.XmlHelper.GetValue(smtp, "userName", "");
            smtpServer.password = Acquire.XmlHelper.GetValue(smtp, "password", "");
            smtpServer.senderEmail = Acquire.XmlHelper.GetValue(smtp, "senderEmail", "");
            smtpServer.port = Acquire.XmlHelper.GetValue(smtp, "port", 587);
            smtpServer.enabledSSL = Acquire.XmlHelper.GetValue(smtp, "enabledSSL", true);
            XmlNode graph = root?["graphMail"];
            graphMailServer.senderEmail = Acquire.XmlHelper.GetValue(graph, "senderEmail", "");
            graphMailServer.tenantID = Acquire.XmlHelper.GetValue(graph, "tenantID", "");
            graphMailServer.clientID = Acquire.XmlHelper.GetValue(graph, "clientID", "");
            graphMailServer.clientSecret = Acquire.XmlHelper.GetValue(graph, "clientSecret", "");
        }

        public XmlDocument ToXml()
        {
            var doc = new XmlDocument();
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", null, null));
            XmlElement root = doc.CreateElement("servers");
            doc.AppendChild(root);
            // Written as the enum's integer, so Load's int read gets the same value back.
            root.SetAttribute("emailType", XmlConvert.ToString((int)emailType));
            // The smtp and graphMail elements are always both written, so a saved file holds both
            // sets of settings.
            XmlElement smtp = doc.CreateElement("smtp");
            root.AppendChild(smtp);
            smtp.SetAttribute("host", smtpServer.host);
            smtp.SetAttribute("userName", smtpServer.userName);
            smtp.SetAttribute("password", smtpServer.password);
            smtp.SetAttribute("senderEmail", smtpServer.senderEmail);
            smtp.SetAttribute("port", XmlConvert.ToString(smtpServer.port));
            // XmlConvert writes "true" or "false" and plain digits, the form Load reads back.
            smtp.SetAttribute("enabledSSL", XmlConvert.ToString(smtpServer.enabledSSL));
            XmlElement graph = doc.CreateElement("graphMail");
            root.AppendChild(graph);
            graph.SetAttribute("senderEmail", graphMailServer.senderEmail);
            graph.SetAttribute("tenantID", graphMailServer.tenantID);
            graph.SetAttribute("clientID", graphMailServer.clientID);
            graph.SetAttribute("clientSecret", graphMailServer.clientSecret);
            return doc;
        }
    }
}
