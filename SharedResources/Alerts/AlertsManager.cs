// =====================================================================================================
// Name: AlertsManager.cs
// Desc: The alerts' e-mail server and network targets (loaded from and saved to their files), and the
//       sends: an e-mail through SMTP or Microsoft Graph mail, a message to a TCP or UDP target. Each
//       send runs in the background and then calls back with (address, subject or message, error), the
//       error empty when it was sent. The setup editor edits the settings; the Advanced Editor's
//       AlertsEditorManager sends the alerts.
// =====================================================================================================

using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Xml;
using TorriTro.Classes.Network;

namespace BraraRia
{
    /// <summary>
    /// Keeps the alert settings and sends the alerts. The constructor loads both files into servers
    /// and networkTargets and records a combined hash of their XML. Modified compares a fresh hash
    /// against that record, and Save writes both files and records a new hash. Every send goes
    /// through Run, which does the work on a thread-pool task and then passes the callback an empty
    /// string or the base exception's message. Callbacks therefore run off the UI thread.
    /// SendTestEmail chooses SMTP or Graph by the given settings' emailType; the Graph path fetches
    /// a token before it posts the mail.
    /// </summary>
    public class AlertsManager
    {
        /// <summary>
        /// Limits only the wait for a TCP connection; UDP, SMTP and HTTP sends keep their own
        /// limits.
        /// </summary>
        private const int NetworkTimeoutMs = 5000;
        /// <summary>
        /// A single static client is shared by all instances and reused for every Graph request.
        /// </summary>
        private static readonly HttpClient m_http = new HttpClient();

        private readonly string m_serverSettingsFile;
        private readonly string m_networkTargetsFile;
        /// <summary>
        /// Holds the two XML hashes joined together, as they were at load or at the last save.
        /// </summary>
        private string m_savedHash = "";

        /// <summary>
        /// appName and userName are used only in the test e-mail's subject and body.
        /// </summary>
        public string appName;
        public string userName;
        public AlertsServers servers = new AlertsServers();
        public AlertNetworkTargets networkTargets = new AlertNetworkTargets();

        // Where Microsoft Graph mail signs in (<address><tenant>/oauth2/v2.0/token) and sends (<address>v1.0/...).
        public string graphLoginAddress = "https://login.microsoftonline.com/";
        /// <summary>
        /// Both addresses need a trailing slash, because the paths are appended directly.
        /// </summary>
        public string graphAddress = "https://graph.microsoft.com/";

        public AlertsManager(string serverSettingsFile, string networkTargetsFile, string _appName, string _userName)
        {
            m_serverSettingsFile = serverSettingsFile;
            m_networkTargetsFile = networkTargetsFile;
            appName = _appName;
            userName = _userName;
            // A missing or malformed file gives a null root, so servers keep their defaults and
            // the targets start empty.
            servers.Load(LoadRoot(serverSettingsFile));
            networkTargets.Load(LoadRoot(networkTargetsFile));
            // Hashing right after loading means a manager nobody has edited reports Modified as
            // false.
            m_savedHash = Hash();
        }

        /// <summary>
        /// Any load failure returns null instead of throwing.
        /// </summary>
        private static XmlNode LoadRoot(string fileName)
        {
            var doc = new XmlDocument();
            try
            {
                doc.Load(fileName);
            }
            catch
            {
                return null;
            }
            return doc.DocumentElement;
        }

        private string Hash()
        {
            // Hashes the canonical form of what Save would write, so the hash follows field values
            // rather than the file's layout on disk.
            return Acquire.Crypto.XmlHash(servers.ToXml()) + Acquire.Crypto.XmlHash(networkTargets.ToXml());
        }

        // =================================================================================================
        //! Whether the servers or the targets changed since they were loaded or saved.
        // =================================================================================================
        public bool Modified()
        {
            return Hash() != m_savedHash;
        }

        public void Save()
        {
            // Creates each file's folder before writing; GetFullPath lets a bare or relative file
            // name resolve to a folder.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_serverSettingsFile)));
            servers.ToXml().Save(m_serverSettingsFile);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_networkTargetsFile)));
            networkTargets.ToXml().Save(m_networkTargetsFile);
            // Hashing again after writing keeps Modified false until the next edit.
            m_savedHash = Hash();
        }

        // =================================================================================================
        //! Sends a test e-mail to email through the server s names; without a callback the result is shown.
        // =================================================================================================
        public void SendTestEmail(string email, AlertsServers s, Action<string, string, string> callback = null)
        {
            // Without a callback, the result is shown in a message box.
            callback ??= ShowTestResult;
            string subject = "Test email from " + appName;
            string body = $"This is a test message sent by {appName} with logged in user {userName}.";
            // The s argument decides the server, not the loaded servers field, so settings not yet
            // saved can be tested.
            if (s.emailType == EmailType.Graph)
            {
                SendGraphEmail(s.graphMailServer.senderEmail, email, subject, body, s.graphMailServer.clientID, s.graphMailServer.clientSecret, s.graphMailServer.tenantID, callback);
            }
            else
            {
                SendSMTP(s.smtpServer.host, s.smtpServer.userName, s.smtpServer.password, s.smtpServer.senderEmail, email, subject, body, s.smtpServer.port, s.smtpServer.enabledSSL, callback);
            }
        }

        private static void ShowTestResult(string email, string subject, string error)
        {
            string text = string.IsNullOrEmpty(error) ? "The test email was sent to " + email + "." : "Could not send the test email to " + email + ". " + error;
            // The callback runs on a pool thread, so the box is shown through the dispatcher. With
            // no current Application, nothing is shown.
            System.Windows.Application.Current?.Dispatcher.Invoke(() => System.Windows.MessageBox.Show(text, "Send Test Email"));
        }

        // =================================================================================================
        //! Sends message's text to ipAddress:port, over UDP or TCP.
        // =================================================================================================
        public void SendNetwork(string ipAddress, int port, bool udp, string message, Action<string, string, string> callback)
        {
            Run(() =>
            {
                byte[] data = Encoding.UTF8.GetBytes(message);
                if (udp)
                {
                    using var client = new UdpClient();
                    // UDP needs no connection and gives no sign that the message arrived; an error
                    // is reported only if the send itself throws.
                    client.Send(data, data.Length, ipAddress, port);
                }
                else
                {
                    using var client = new TcpClient();
                    // Waits at most NetworkTimeoutMs, that is 5000 ms, for the connection; on
                    // timeout it throws, and Run reports the message.
                    if (!client.ConnectAsync(ipAddress, port).Wait(NetworkTimeoutMs))
                    {
                        throw new TimeoutException("No answer from " + ipAddress + ":" + port + ".");
                    }
                    client.GetStream().Write(data, 0, data.Length);
                }
            }, error => callback?.Invoke(ipAddress, message, error));
        }

        public void SendSMTP(string host, string user, string password, string senderEmail, string to, string subject, string body, int port, bool enableSSL, Action<string, string, string> callback)
        {
            Run(() =>
            {
                // Credentials are always set from user and password, even when both are empty.
                using var client = new SmtpClient(host, port) { EnableSsl = enableSSL, Credentials = new NetworkCredential(user, password) };
                using var mail = new MailMessage(senderEmail, to, subject, body);
                client.Send(mail);
            }, error => callback?.Invoke(to, subject, error));
        }

        // =================================================================================================
        //! Signs in to Microsoft Graph as the app (client credentials) and sends the mail as senderEmail.
        // =================================================================================================
        public void SendGraphEmail(string senderEmail, string to, string subject, string body, string clientID, string clientSecret, string tenantID, Action<string, string, string> callback)
        {
            // Copies the addresses before the task starts, so changing the fields later does not
            // affect a send already under way.
            string loginAddress = graphLoginAddress, address = graphAddress;
            Run(() =>
            {
                // Client-credentials grant: the scope is the Graph address plus ".default", which
                // asks for the permissions already granted to the app.
                var form = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["client_id"] = clientID,
                    ["client_secret"] = clientSecret,
                    ["scope"] = address + ".default",
                    ["grant_type"] = "client_credentials",
                });
                // tenantID is escaped so it forms a single path segment of the token address.
                string reply = Post(new HttpRequestMessage(HttpMethod.Post, loginAddress + Uri.EscapeDataString(tenantID) + "/oauth2/v2.0/token") { Content = form });
                // Throws if the reply has no access_token, and Run reports that error.
                string token = JsonDocument.Parse(reply).RootElement.GetProperty("access_token").GetString();

                // System.Text.Json serializes the anonymous object with member names as written,
                // which gives sendMail's JSON shape.
                var mail = new
                {
                    message = new
                    {
                        subject,
                        body = new { contentType = "Text", content = body },
                        toRecipients = new[] { new { emailAddress = new { address = to } } },
                    },
                    saveToSentItems = true,
                };
                // The mail is sent from the senderEmail mailbox, escaped into the users path.
                var request = new HttpRequestMessage(HttpMethod.Post, address + "v1.0/users/" + Uri.EscapeDataString(senderEmail) + "/sendMail")
                {
                    Content = new StringContent(JsonSerializer.Serialize(mail), Encoding.UTF8, "application/json"),
                };
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // Only the status of sendMail's reply matters; its body is ignored.
                Post(request);
            }, error => callback?.Invoke(to, subject, error));
        }

        private static string Post(HttpRequestMessage request)
        {
            // Disposes the request and its content once the response has been read.
            using (request)
            using (HttpResponseMessage response = m_http.Send(request))
            {
                // Reads the body before checking the status, so the error message can include it,
                // for example "401 Unauthorized: {...}".
                string text = new StreamReader(response.Content.ReadAsStream()).ReadToEnd();
                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpRequestException((int)response.StatusCode + " " + response.ReasonPhrase + ": " + text);
                }
                return text;
            }
        }

        // Runs send in the background, then done with its error ("" when it was sent).
        private static void Run(Action send, Action<string> done)
        {
            // The task is not returned, so callers learn the outcome only through done.
            Task.Run(() =>
            {
                string error = "";
                try
                {
                    send();
                }
                catch (Exception ex)
                {
                    // GetBaseException unwraps wrappers such as the AggregateException from a
                    // Wait, so the callback receives the inner message.
                    error = ex.GetBaseException().Message;
                }
                // done runs on the pool thread after both success and failure.
                done(error);
            });
        }
    }
}
