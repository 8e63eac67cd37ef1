using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BraraRia;
using GraphMail;
using netDumbster.smtp;
using TorriTro.Classes.Network;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// Disposal removes the temporary folder the alert files are written to.
    /// </summary>
    public class AlertsTests : IDisposable
    {
        private readonly TempDir m_dir = new TempDir();
        /// <summary>
        /// Sends report through the Done callback. The collection lets a test wait for each result
        /// in turn.
        /// </summary>
        private readonly BlockingCollection<(string to, string what, string error)> m_results = new BlockingCollection<(string, string, string)>();

        private AlertsManager NewManager()
        {
            // Neither file exists at first, so a new manager starts out unmodified.
            return new AlertsManager(m_dir.File("Never Send/servers.xml"), m_dir.File("Never Send/networktargets.xml"), "Advanced Editor", "Ann");
        }

        private void Done(string to, string what, string error)
        {
            m_results.Add((to, what, error));
        }

        private (string to, string what, string error) Result()
        {
            // Waits at most 20 seconds, so a send that never reports fails the test rather than
            // hanging it.
            Assert.True(m_results.TryTake(out var result, 20000));
            return result;
        }

        /// <summary>
        /// Nothing listens on the returned port once the listener stops.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void ServersAndTargetsAreKeptAndTellWhetherTheyChanged()
        {
            AlertsManager alerts = NewManager();
            Assert.False(alerts.Modified());
            alerts.servers.emailType = EmailType.Graph;
            alerts.servers.smtpServer.host = "mail.example.com";
            alerts.servers.smtpServer.port = 25;
            alerts.servers.graphMailServer.tenantID = "tenant";
            var target = new AlertNetworkTarget { name = "Crestron", IPAddress = "10.0.0.9", port = 5000, udp = true };
            target.presetMessages.Add(new AlertNetworkMessage { name = "Lights up", message = "LIGHTS 100\r\n" });
            alerts.networkTargets.networkTargets.Add(target);
            Assert.True(alerts.Modified());
            alerts.Save();
            Assert.False(alerts.Modified());

            AlertsManager loaded = NewManager();
            Assert.False(loaded.Modified());
            // enabledSSL was never set, yet it reloads as true, its default.
            Assert.Equal((EmailType.Graph, "mail.example.com", 25, true, "tenant"), (loaded.servers.emailType, loaded.servers.smtpServer.host,
                loaded.servers.smtpServer.port, loaded.servers.smtpServer.enabledSSL, loaded.servers.graphMailServer.tenantID));
            AlertNetworkTarget kept = loaded.networkTargets.GetNetworkTaget("Crestron");
            Assert.Equal(("10.0.0.9", 5000, true), (kept.IPAddress, kept.port, kept.udp));
            Assert.Equal("LIGHTS 100\r\n", Assert.Single(kept.presetMessages).message);
            Assert.Null(loaded.networkTargets.GetNetworkTaget("Other"));
            // Changing a nested preset message counts as a modification.
            kept.presetMessages[0].message = "LIGHTS 0";
            Assert.True(loaded.Modified());
        }

        [Fact]
        public void ATestEmailGoesThroughSmtp()
        {
            using SimpleSmtpServer smtp = Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build();
            var servers = new AlertsServers();
            // SSL is off because the local test SMTP server is plain.
            servers.smtpServer = new AlertsServers.SmtpServer { host = "127.0.0.1", port = smtp.Configuration.Port, enabledSSL = false, userName = "editor", password = "pw", senderEmail = "editor@example.com" };

            NewManager().SendTestEmail("ops@example.com", servers, Done);

            Assert.Equal(("ops@example.com", "Test email from Advanced Editor", ""), Result());
            SmtpMessage mail = Assert.Single(smtp.ReceivedEmail);
            Assert.Equal(("editor@example.com", "ops@example.com"), (mail.FromAddress.Address, mail.ToAddresses[0].Address));
            Assert.Contains("logged in user Ann", mail.MessageParts[0].BodyData);
        }

        [Fact]
        public void ATestEmailGoesThroughGraphMail()
        {
            var graph = new GraphMailServer(FreePort(), TextWriter.Null);
            graph.Start();
            AlertsManager alerts = NewManager();
            alerts.graphLoginAddress = alerts.graphAddress = graph.Address;
            var servers = new AlertsServers { emailType = EmailType.Graph };
            servers.graphMailServer = new AlertsServers.GraphMailServer { senderEmail = "editor@example.com", tenantID = "t1", clientID = "app", clientSecret = "secret" };

            alerts.SendTestEmail("ops@example.com", servers, Done);

            Assert.Equal(("ops@example.com", "Test email from Advanced Editor", ""), Result());
            GraphMailServer.Mail mail = Assert.Single(graph.Mails);
            Assert.Equal(("editor@example.com", "ops@example.com", "Test email from Advanced Editor"), (mail.sender, mail.to, mail.subject));
            Assert.Contains("logged in user Ann", mail.body);

            // With an empty client secret, the send is expected to fail with an error starting
            // "400".
            servers.graphMailServer.clientSecret = "";
            alerts.SendTestEmail("ops@example.com", servers, Done);
            Assert.StartsWith("400", Result().error);
        }

        [Fact]
        public void ANetworkMessageReachesTcpAndUdpTargets()
        {
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            AlertsManager alerts = NewManager();

            alerts.SendNetwork("127.0.0.1", ((IPEndPoint)tcp.LocalEndpoint).Port, false, "LIGHTS 100", Done);
            // ReadToEnd returns only once the sender closes the connection, so the message must
            // arrive with nothing appended.
            using (TcpClient client = tcp.AcceptTcpClient())
            {
                Assert.Equal("LIGHTS 100", new StreamReader(client.GetStream()).ReadToEnd());
            }
            Assert.Equal(("127.0.0.1", "LIGHTS 100", ""), Result());
            tcp.Stop();

            // Receive blocks until the datagram arrives.
            alerts.SendNetwork("127.0.0.1", ((IPEndPoint)udp.Client.LocalEndPoint).Port, true, "ALARM", Done);
            var from = new IPEndPoint(IPAddress.Any, 0);
            Assert.Equal("ALARM", Encoding.UTF8.GetString(udp.Receive(ref from)));
            Assert.Equal("", Result().error);
        }

        [Fact]
        public void ASendToAClosedPortReportsItsError()
        {
            AlertsManager alerts = NewManager();
            int closed = FreePort();

            alerts.SendNetwork("127.0.0.1", closed, false, "LIGHTS 100", Done);
            Assert.NotEqual("", Result().error);
            // SMTP to a port with no listener must also report an error.
            alerts.SendSMTP("127.0.0.1", "editor", "pw", "editor@example.com", "ops@example.com", "Alert", "Body", closed, false, Done);
            Assert.NotEqual("", Result().error);
        }

        [Fact]
        public void AStatusCodeNamesItsAlert()
        {
            // The first three codes map to their alerts, and an unknown code maps to Other.
            Assert.Equal(new[] { AlertTypes.Alert.OOC, AlertTypes.Alert.FileError, AlertTypes.Alert.PlaylistError, AlertTypes.Alert.Other },
                new[] { AlertTypes.AlertCodes[0], AlertTypes.AlertCodes[1], AlertTypes.AlertCodes[2], "ERROR" }.Select(AlertTypes.CodeToType));
        }

        public void Dispose()
        {
            m_dir.Dispose();
        }
    }
}
