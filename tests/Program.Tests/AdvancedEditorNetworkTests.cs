extern alias TorriTro;

using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using BraraRia;
using BraraRia.Classes;
using BraraRia.Shared;
using Player;
using Xunit;
using CConfigs = TorriTro::BraraRia.Configuration.CConfigs;
using CGroupPlayer = TorriTro::BraraRia.Classes.CGroupPlayer;
using CGroups = TorriTro::BraraRia.Classes.CGroups;
using CellStyle = TorriTro::TorriTro.Controls.Grouplist.GrouplistCellControl.CellStyle;
using COverlays = TorriTro::BraraRia.Classes.COverlays;
using NetworkAlert = TorriTro::BraraRia.Classes.NetworkAlert;
using NetworkAlerts = TorriTro::BraraRia.Classes.NetworkAlerts;
using CPlaylistGroups = TorriTro::BraraRia.Playlist.CPlaylistGroups;
using CUpdates = TorriTro::BraraRia.Shared.CUpdates;
using TCP = TorriTro::BraraRia.Classes.TCP;
using ThirdPartExporter = TorriTro::BraraRia.Classes.ThirdPartExporter;
using ThirdPartySettings = TorriTro::TorriTro.ThirdParties.ThirdPartySettings;
using UDP = TorriTro::BraraRia.Classes.UDP;
using EditorUtils = TorriTro::BraraRia.Utils;

namespace Program.Tests
{
    // The Advanced Editor's (013) live side through its own network classes, against the Player stand-in on
    // 127.0.0.1. The editor's window turns what its transports hand on into the status screen (PLAYER_STATUS
    // into CGroups.SetStatus); its handlers name the window's Dispatcher and cells, so the tests do that step.
    // CConfigs' ports, broadcast address and updates address are its settings, pointed here at this machine.
    // What names the window's type does not load on Linux (WPF's C++ module): the alert sender
    // (AlertsEditorManager, whose owner is the window), the StreamDeck server's socket handler (it logs
    // through the window) and the deploy (the window and Acquire.P2P's user32 calls) are tested up to there.
    [Collection("Advanced Editor project")]
    public class AdvancedEditorNetworkTests : IDisposable
    {
        private readonly TempDir m_dir = new TempDir();
        private readonly StringWriter m_playerLog = new StringWriter();
        private readonly BlockingCollection<string> m_received = new BlockingCollection<string>();
        private readonly Logger m_logger;

        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own folder. CConfigs is
        /// static; the collection keeps these tests from running in parallel over it.
        /// </summary>
        public AdvancedEditorNetworkTests()
        {
            var ops = new LoggerOps { logDir = m_dir.Path + "/", appName = "TorriTro" };
            m_logger = new Logger(ref ops);
            CConfigs.projectMediaRoot = m_dir.Path + "/";
            CConfigs.projectXMLDir = CConfigs.projectMediaRoot;
        }

        private CGroups Groups(bool tcp, int port)
        {
            File.WriteAllText(m_dir.File("groups.xml"), "<groups tcp=\"" + (tcp ? "true" : "false") + "\"><group name=\"Lobby\" cms_updatedbyeditor=\"true\">"
                + "<player name=\"Left\" id=\"P1\" server=\"127.0.0.1\" port=\"" + port + "\"/></group></groups>");
            string error = "";
            return new CGroups(m_dir.File("groups.xml"), ref error);
        }

        private PlayerServer Player(int udpPort = 0)
        {
            var player = new PlayerServer("P1", IPAddress.Loopback, 0, 0, m_playerLog, "Lobby", udpPort);
            player.Start();
            return player;
        }

        // The next message the editor's transport handed on that starts with the text, as the window takes them.
        private string Received(string start)
        {
            var watch = Stopwatch.StartNew();
            // One 10-second budget covers the whole wait. Max(0, …) keeps the timeout from going
            // negative, since -1 would mean wait forever. Messages that don't match are dropped,
            // so a later call cannot see them.
            while (m_received.TryTake(out string message, Math.Max(0, 10000 - (int)watch.ElapsedMilliseconds)))
            {
                if (message.StartsWith(start))
                {
                    return message;
                }
            }
            throw new TimeoutException("Nothing starting " + start);
        }

        private static int FreePort(SocketType type)
        {
            // The socket closes on return, which leaves the port free for the caller to bind.
            using var socket = new Socket(AddressFamily.InterNetwork, type, type == SocketType.Stream ? ProtocolType.Tcp : ProtocolType.Udp);
            socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)socket.LocalEndPoint).Port;
        }

        [Fact]
        public void OverTcpStatusReachesTheGroupsAndASwitchedPlaylistAndBrightnessComeBack()
        {
            PlayerServer player = Player();
            CGroups groups = Groups(true, player.ControlPort);
            var tcp = new TCP(groups, CConfigs.playerPort, m_received.Add, false, 1, 1, m_logger);

            Assert.Equal(CShared.TCP_CONNECTED + ":P1", Received(CShared.TCP_CONNECTED));
            bool changed = false;
            // SetStatus takes the text after the colon, here "P1,OK…".
            CGroupPlayer p1 = groups.SetStatus(Received("PLAYER_STATUS:P1,OK").Split(':')[1], ref changed);
            Assert.Equal((CellStyle.sOK, ""), (p1.liveMain.Status.style, p1.liveMain.Status.text));

            groups.SetGroupLivePlaylist("Lobby", "Adverts", false);
            tcp.setPlaylistsToSend(groups.getLivePlaylists(false, false), groups.getLivePlaylists(true, false));
            groups.SetStatus(Received("PLAYER_STATUS:P1,OK,Adverts").Split(':')[1], ref changed);
            Assert.Equal(("Adverts", "Adverts"), (player.Control.Playlist, p1.liveMain.Status.text));

            tcp.addPlayerControlMessage("P1", "PLAYER_SET_BRIGHTNESS:P1=40\n");
            // The brightness of 40 comes back as the first value of P1's INFO status.
            Assert.Equal("PLAYER_STATUS:P1,INFO,40,Editor,100,Auto,Playing", Received("PLAYER_STATUS:P1,INFO,40"));
        }

        [Fact]
        public void OverUdpTheTransmitterSwitchesThePlaylistAndAGroupPauseComesBack()
        {
            CConfigs.broadcastAddress = "127.255.255.255";
            CConfigs.playerPort = FreePort(SocketType.Dgram);
            PlayerServer player = Player(CConfigs.playerPort);
            CGroups groups = Groups(false, 0);
            var udp = new UDP(CConfigs.playerPort, m_received.Add, false, 1, 20, m_logger);

            bool changed = false;
            CGroupPlayer p1 = groups.SetStatus(Received("PLAYER_STATUS:P1,OK").Split(':')[1], ref changed);
            Assert.Equal(CellStyle.sOK, p1.liveMain.Status.style);

            groups.SetGroupLivePlaylist("Lobby", "Adverts", false);
            udp.setPlaylistsToSend(groups.getLivePlaylists(false, false), groups.getLivePlaylists(true, false));
            udp.transmitter = true;
            groups.SetStatus(Received("PLAYER_STATUS:P1,OK,Adverts").Split(':')[1], ref changed);
            Assert.Equal(("Adverts", "Adverts"), (player.Control.Playlist, p1.liveMain.Status.text));

            // Played once, the group's playlist is in no ordinary list: the once list goes on its own.
            groups.SetGroupLivePlaylist("Lobby", "Morning", true);
            udp.setPlaylistsToSend(groups.getLivePlaylists(false, false), groups.getLivePlaylists(true, false));
            Received("PLAYER_STATUS:P1,OK,Morning");

            // The pause command is built from the editor's PlaybackCommands table; its answer
            // shows "Paused".
            udp.addPlayerControlMessage(EditorUtils.PlaybackCommands[(int)EditorUtils.Playback.Pause] + ":P1\nP1B\n");
            Received("PLAYER_STATUS:P1,INFO,100,Auto,100,Auto,Paused");
        }

        [Fact]
        public void APlayerThatClosesItsConnectionIsReportedDroppedAndReconnected()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var tcp = new TCP(Groups(true, ((IPEndPoint)listener.LocalEndpoint).Port), CConfigs.playerPort, m_received.Add, false, 1, 1, m_logger);
            // The player side accepts and closes at once. The editor must report the drop and then
            // connect again by itself, which the second accept waits for.
            listener.AcceptTcpClient().Close();

            Assert.Equal(CShared.TCP_CONNECTED + ":P1", Received(CShared.TCP_CONNECTED));
            Assert.Equal(CShared.TCP_CONNECTION_DROPPED + ":P1", Received(CShared.TCP_CONNECTION_DROPPED));
            using TcpClient again = listener.AcceptTcpClient();
            Assert.Equal(CShared.TCP_CONNECTED + ":P1", Received(CShared.TCP_CONNECTED));
            listener.Stop();
        }

        [Fact]
        public void AMessageSplitAcrossTwoReadsArrivesWhole()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var tcp = new TCP(Groups(true, ((IPEndPoint)listener.LocalEndpoint).Port), CConfigs.playerPort, m_received.Add, false, 1, 1, m_logger);
            using TcpClient player = listener.AcceptTcpClient();
            byte[] text = Encoding.ASCII.GetBytes("PLAYER_STATUS:P1,INFO,100,Auto,100,Auto,Playing");
            // The length is 2 bytes little-endian; the 47-byte text fits in the low byte. The
            // pause makes the last 37 bytes arrive in a later read, so the editor must join them.
            player.GetStream().Write([(byte)text.Length, 0, .. text[..10]]);
            Thread.Sleep(300);
            player.GetStream().Write(text, 10, text.Length - 10);

            Assert.Equal(Encoding.ASCII.GetString(text), Received("PLAYER_STATUS"));
            listener.Stop();
        }

        [Fact]
        public void APlaylistSwitchedWhileThePlayerIsAwayReachesItWhenItComesUp()
        {
            int port = FreePort(SocketType.Stream);
            CGroups groups = Groups(true, port);
            var tcp = new TCP(groups, CConfigs.playerPort, m_received.Add, false, 1, 1, m_logger);
            groups.SetGroupLivePlaylist("Lobby", "Adverts", false);
            tcp.setPlaylistsToSend(groups.getLivePlaylists(false, false), groups.getLivePlaylists(true, false));
            Thread.Sleep(300);

            new PlayerServer("P1", IPAddress.Loopback, 0, port, m_playerLog, "Lobby").Start();
            Received("PLAYER_STATUS:P1,OK,Adverts");
        }

        [Fact]
        public void AnAlertIsFoundForItsStatusCodeAndWhichPlayerReportedIt()
        {
            File.WriteAllText(m_dir.File("networkalerts.xml"), "<players><player id=\"P1\">"
                + "<alert alerttype=\"3\" playertype=\"0\"><message targetname=\"Lights\" message=\"Red\"/></alert>"
                + "<alert alerttype=\"0\" playertype=\"3\"><message targetname=\"Pager\" message=\"Both down\"/></alert></player></players>");
            var alerts = new NetworkAlerts(m_dir.File("networkalerts.xml"));

            // Which alert is found depends on the two flags: (true, false) gave the playertype 0
            // alert, (false, true) the playertype 3 one, and (false, false) gave none.
            NetworkAlert error = Assert.Single(alerts.FindAlerts("P1", AlertTypes.CodeToType("ERROR"), true, false));
            Assert.Equal(("Lights", "Red"), (error[0].targetName, error[0].message));
            Assert.Empty(alerts.FindAlerts("P1", AlertTypes.CodeToType("ERROR"), false, false));
            Assert.Empty(alerts.FindAlerts("P1", AlertTypes.CodeToType(AlertTypes.AlertCodes[0]), true, false));
            Assert.Equal("Pager", Assert.Single(alerts.FindAlerts("P1", AlertTypes.CodeToType(AlertTypes.AlertCodes[0]), false, true))[0].targetName);
        }

        [Fact]
        public void TheStreamDeckExportIsTheReplyToGetPlayerData()
        {
            // Nothing listens on port 1969; it only has to reappear in the export.
            CGroups groups = Groups(true, 1969);
            File.WriteAllText(m_dir.File(CConfigs.playlistsEditorFile), "<groups><group name=\"Lobby\"><playlist name=\"Morning\"/><playlist name=\"Adverts\"/></group></groups>");
            bool notFound = false;
            string error = "";
            var playlists = new CPlaylistGroups(CConfigs.projectXMLDir, groups, new COverlays(m_dir.File("overlays.xml")), true, ref error, ref notFound);
            var settings = new ThirdPartySettings();
            settings.Initialise(CConfigs.projectMediaRoot + CConfigs.thirdPartiesFile, groups, ref error);
            settings.AddToGroup("Lobby", CConfigs.ThirdPartyId.idStreamDeck);
            CConfigs.projectName = "Foyer";
            var exporter = new ThirdPartExporter(null, settings, groups, playlists);

            exporter.ExportJson(CConfigs.ThirdPartyId.idStreamDeck);
            JsonNode project = Assert.Single(JsonNode.Parse(settings.CollateExportJson(CConfigs.ThirdPartyId.idStreamDeck)).AsArray());

            Assert.Equal(("Foyer", true, "Lobby"), ((string)project["name"], (bool)project["tcp"], (string)project["groups"][0]["name"]));
            JsonNode player = Assert.Single(project["groups"][0]["players"].AsArray());
            Assert.Equal(("P1", "127.0.0.1", 1969), ((string)player["id"], (string)player["server"], (int)player["port"]));
            // Playlists are exported in name order, although the file lists Morning first.
            Assert.Equal(new[] { "Adverts", "Morning" }, project["groups"][0]["playlists"].AsArray().Select(p => (string)p["name"]));
            Assert.True(File.Exists(CConfigs.GetThirdPartyJsonFile(CConfigs.ThirdPartyId.idStreamDeck)));
        }

        [Fact]
        public async Task TheUpdateCheckAsksWithKeyAndProductAndComparesTheRelease()
        {
            int port = FreePort(SocketType.Stream);
            using var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            CConfigs.UpdatesURL = "http://127.0.0.1:" + port + "/check";
            var queries = new ConcurrentQueue<string>();
            // One answer for each of the four checks, in order: an update to release 7, expired
            // support, a 404, and a body that is not JSON.
            var answers = new Queue<(int code, string body)>(new[] { (200, "{\"status\":0,\"url\":\"http://127.0.0.1/setup\",\"releasenumber\":7}"),
                (200, "{\"status\":3,\"url\":\"\",\"releasenumber\":7}"), (404, ""), (200, "<html>") });
            _ = Task.Run(() =>
            {
                while (answers.Count > 0)
                {
                    HttpListenerContext context = http.GetContext();
                    queries.Enqueue(context.Request.Url.PathAndQuery);
                    (int code, string body) = answers.Dequeue();
                    context.Response.StatusCode = code;
                    context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
                    context.Response.Close();
                }
            });
            // The number given here is sent as k= in the query, next to the product number as p=.
            var updates = new CUpdates(4321);

            CUpdates.UpdateCheckResult result = await updates.check();
            // No release is installed here, which reads as -1, so server release 7 counts as an
            // update.
            Assert.Equal((true, "", -1, 7), (result.updatesAvaiable, result.error, result.installedReleaseNumber, result.serverReleaseNumber));
            Assert.Equal("/check?k=4321&p=" + CConfigs.ProductNumber, queries.First());
            Assert.Equal("Support has expired", (await updates.check()).error);
            CUpdates.UpdateCheckResult missing = await updates.check();
            Assert.Equal((false, "Licence key not found [404]"), (missing.updatesAvaiable, missing.error));
            Assert.StartsWith("Exception: ", (await updates.check()).error);
        }

        public void Dispose()
        {
            // Runs after every test and removes that test's folder.
            m_dir.Dispose();
        }
    }
}
