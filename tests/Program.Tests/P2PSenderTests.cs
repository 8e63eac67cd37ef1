extern alias P2PSender;

using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using GalmeVex;
using Player;
using Xunit;
using DeployPlayer = P2PSender::P2P.P2PShared.P2PPlayer;
using IDeployStatus = P2PSender::P2P.IDeployStatus;
using P2PShared = P2PSender::P2P.P2PShared;
using Sender = P2PSender::P2P.P2PSender;
using SenderGroups = P2PSender::P2P.CGroups;
using SenderSettings = P2PSender::P2P.CSettings;

namespace Program.Tests
{
    // Records what the sender reports, one line per callback: "<player id> <callback> <details>".
    public class DeployStatusLog : IDeployStatus
    {
        /// <summary>
        /// The sender calls back from its own threads, so the lines go into a concurrent queue.
        /// </summary>
        public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();

        /// <summary>
        /// Returns one player's lines without the "&lt;id&gt; " prefix, e.g. "101 FileStart
        /// helper.txt" gives "FileStart helper.txt"; lines not about a player are found under
        /// "all".
        /// </summary>
        public List<string> For(string id) => Lines.Where(l => l.StartsWith(id + " ")).Select(l => l.Substring(id.Length + 1)).ToList();

        public void QueuedCallback(DeployPlayer p) => Lines.Enqueue(p.id + " Queued");
        public void ConnectingCallback(DeployPlayer p) => Lines.Enqueue(p.id + " Connecting");
        public void ConnectFailedCallback(DeployPlayer p, string m) => Lines.Enqueue(p.id + " ConnectFailed");
        public void UpToDateCallback(DeployPlayer p, string m) => Lines.Enqueue(p.id + " UpToDate " + m);
        public void AllDeployCompleteCallback(bool commit) => Lines.Enqueue("all AllDeployComplete " + commit);
        public void FileStartCallback(DeployPlayer p, string f) => Lines.Enqueue(p.id + " FileStart " + f);
        public void FileCompleteCallback(DeployPlayer p, string f) => Lines.Enqueue(p.id + " FileComplete " + f);
        public void FileRetryCallback(DeployPlayer p, string f, long a) => Lines.Enqueue(p.id + " FileRetry " + f);
        public void DiskFullCallback(DeployPlayer p) => Lines.Enqueue(p.id + " DiskFull");
        public void ErrorCallback(DeployPlayer p, string f, string m) => Lines.Enqueue(p.id + " Error " + f + " " + m);
        public void StagedCallback(DeployPlayer p) => Lines.Enqueue(p.id + " Staged");
        public void StagingErrorCallback(DeployPlayer p, string m) => Lines.Enqueue(p.id + " StagingError " + m);
        public void CommittingCallback(DeployPlayer p) => Lines.Enqueue(p.id + " Committing");
        public void CompletedWithRebootCallback(DeployPlayer p, string m) => Lines.Enqueue(p.id + " CompletedWithReboot");
        public void CompletedWithIssuesCallback(DeployPlayer p, string m) => Lines.Enqueue(p.id + " CompletedWithIssues " + m);
        public void ProgressCallback(DeployPlayer p, int pct, string text) => Lines.Enqueue(p.id + " Progress " + pct);
    }

    /// <summary>
    /// This class and RemoteScreenTests both write a settings file beside the test program, so they
    /// share a collection and never run at the same time.
    /// </summary>
    [Collection("Settings beside the program")]
    public class P2PSenderTests : IDisposable
    {
        private readonly TempDir m_dir = new TempDir();
        private readonly ProjectData m_project;
        private readonly List<P2PReceiver> m_receivers = new List<P2PReceiver>();
        private readonly List<DeployPlayer> m_players = new List<DeployPlayer>();
        private readonly List<string> m_folders = new List<string> { P2PShared.P2P_DIR_ALWAYS_SEND, P2PShared.P2P_DIR_HELPERS };

        public P2PSenderTests()
        {
            // Each root ends in "/" and gets its files from WriteProjectFile.
            m_project = new ProjectData { ID = "1", GUID = "G", name = "Lobby", mediaRoot = m_dir.File("media") + "/", helperRoot = m_dir.File("helpers") + "/" };
            WriteProjectFile(P2PShared.P2P_DIR_ALWAYS_SEND, "groups.xml", "<groups/>");
            // A larger file whose length is checked on arrival.
            WriteProjectFile(P2PShared.P2P_DIR_ALWAYS_SEND, "PlaylistData/Media/clip.mp4", new string('v', 50000));
            WriteProjectFile(P2PShared.P2P_DIR_HELPERS, "helper.txt", "help");
            foreach (string id in new[] { "101", "102" })
            {
                // The receiver's log is discarded here; its files are checked on disk instead.
                var receiver = new P2PReceiver(id, IPAddress.Loopback, 0, m_dir.File("player" + id), TextWriter.Null);
                receiver.Start();
                m_receivers.Add(receiver);
                // Every player starts selected; a test clears selected to leave a player out.
                m_players.Add(new DeployPlayer { id = id, name = "P" + id, server = "127.0.0.1", portP2P = receiver.Port, selected = true });
            }
        }

        public void Dispose()
        {
            m_dir.Dispose();
        }

        private void WriteProjectFile(string folder, string path, string text)
        {
            // Writes where GetProjectFiles, called with the same arguments, will list the file.
            string file = Path.Combine(P2PShared.FolderRoot("", m_project, folder), path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }

        private DeployStatusLog Deploy(bool commit, bool reboot = false)
        {
            var log = new DeployStatusLog();
            var sender = new Sender(log, m_players, 5, 2, m_project);
            sender.Start(commit);
            var files = P2PShared.GetProjectFiles("", m_project, false, m_folders);
            string manifest = P2PShared.MakeManifest(commit, reboot, 30, "tester", m_project, true, m_folders, files);
            sender.ResetProgress();
            // The wait is bounded so a hung deploy fails the test instead of blocking the run.
            Assert.True(sender.BroadcastManifestAsync(manifest).Wait(30000));
            return log;
        }

        private string Received(int player, string folder, string path)
        {
            // Files the player has applied end up under CurrentFolder, in the same folder and path
            // as in the project.
            string file = Path.Combine(m_receivers[player].CurrentFolder, folder, path);
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }

        [Fact]
        public void ADeployBringsTheFilesToEveryPlayerAndASecondSendsOnlyWhatChanged()
        {
            DeployStatusLog first = Deploy(true);
            foreach (int player in new[] { 0, 1 })
            {
                Assert.Equal("help", Received(player, P2PShared.P2P_DIR_HELPERS, "helper.txt"));
                Assert.Equal(50000, Received(player, P2PShared.P2P_DIR_ALWAYS_SEND, "PlaylistData/Media/clip.mp4").Length);
                List<string> status = first.For(m_players[player].id);
                // Three files per player: groups.xml, clip.mp4 and helper.txt.
                Assert.Equal(3, status.Count(s => s.StartsWith("FileComplete ")));
                // Apart from file and progress lines, a committed deploy to a player reports
                // exactly this sequence.
                Assert.Equal(new[] { "Queued", "Connecting", "Committing", "UpToDate Committed" }, status.Where(s => !s.StartsWith("File") && !s.StartsWith("Progress")));
                Assert.Equal("Progress 100", status.Last(s => s.StartsWith("Progress")));
            }
            Assert.Contains("all AllDeployComplete True", first.Lines);

            WriteProjectFile(P2PShared.P2P_DIR_HELPERS, "helper.txt", "more help");
            File.Delete(Path.Combine(P2PShared.FolderRoot("", m_project, P2PShared.P2P_DIR_ALWAYS_SEND), "groups.xml"));
            DeployStatusLog second = Deploy(true);
            // Only the changed helper is sent again.
            Assert.Equal(new[] { "FileStart helper.txt", "FileComplete helper.txt" }, second.For("101").Where(s => s.StartsWith("File")));
            Assert.Equal("more help", Received(1, P2PShared.P2P_DIR_HELPERS, "helper.txt"));
            // A file removed from the project is removed from the player too.
            Assert.Null(Received(1, P2PShared.P2P_DIR_ALWAYS_SEND, "groups.xml"));

            DeployStatusLog third = Deploy(true);
            // With nothing changed there is no Committing step, and UpToDate carries an empty
            // message, which leaves a trailing space.
            Assert.Equal(new[] { "Queued", "Connecting", "UpToDate " }, third.For("102"));
        }

        [Fact]
        public void StagingHoldsTheFilesUntilACommitWithRebootAppliesThem()
        {
            // An unselected player gets neither files nor callbacks.
            m_players[1].selected = false;
            DeployStatusLog staged = Deploy(false);
            Assert.Contains("Staged", staged.For("101"));
            Assert.Empty(staged.For("102"));
            // A deploy without commit leaves staged files out of CurrentFolder.
            Assert.Null(Received(0, P2PShared.P2P_DIR_HELPERS, "helper.txt"));
            Assert.Contains("all AllDeployComplete False", staged.Lines);

            DeployStatusLog committed = Deploy(true, true);
            // A commit after staging sends no files again; Skip(2) passes over Queued and
            // Connecting.
            Assert.DoesNotContain(committed.For("101"), s => s.StartsWith("FileStart"));
            Assert.Equal(new[] { "Committing", "CompletedWithReboot" }, committed.For("101").Skip(2));
            Assert.Equal("help", Received(0, P2PShared.P2P_DIR_HELPERS, "helper.txt"));
        }

        [Fact]
        public void APlayerThatCannotBeReachedIsReportedAndACancelledDeployStopsQuietly()
        {
            // Player 101 points at a closed port and fails to connect, while 102 points at a
            // listener that accepts but never answers, so it stays at Connecting.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            int closedPort = FreePort();
            m_players[0].portP2P = closedPort;
            m_players[1].portP2P = ((IPEndPoint)silent.LocalEndpoint).Port;

            var log = new DeployStatusLog();
            var sender = new Sender(log, m_players, 5, 2, m_project);
            sender.Start(true);
            var files = P2PShared.GetProjectFiles("", m_project, false, m_folders);
            Task deploy = sender.BroadcastManifestAsync(P2PShared.MakeManifest(true, false, 30, "tester", m_project, true, m_folders, files));
            // Blocks until the sender has reached 102, so Stop comes while that connection is
            // open.
            silent.AcceptTcpClient();
            SpinWait.SpinUntil(() => log.For("101").Contains("ConnectFailed"), 10000);
            sender.Stop();

            // After Stop the deploy task must still finish, without reporting a completed commit.
            Assert.True(deploy.Wait(10000));
            Assert.Contains("ConnectFailed", log.For("101"));
            Assert.Equal(new[] { "Queued", "Connecting" }, log.For("102"));
            Assert.DoesNotContain("all AllDeployComplete True", log.Lines);
            silent.Stop();
        }

        [Fact]
        public void APlayerThatDropsTheConnectionMidDeployEndsWithAnError()
        {
            var dropping = new TcpListener(IPAddress.Loopback, 0);
            dropping.Start();
            m_players[0].portP2P = ((IPEndPoint)dropping.LocalEndpoint).Port;
            m_players[1].selected = false;
            Task drop = Task.Run(() =>
            {
                using TcpClient client = dropping.AcceptTcpClient();
                // Reading 4 bytes and then disposing the client drops the connection partway
                // through the deploy.
                client.GetStream().ReadExactly(new byte[4]);
            });

            DeployStatusLog log = Deploy(true);
            Assert.True(drop.Wait(10000));
            // The drop shows up as the player's final callback, a StagingError.
            Assert.StartsWith("StagingError ", log.For("101").Last());
            dropping.Stop();
        }

        [Fact]
        public void OnlyTheGroupsThatTheSettingsAllowAreListed()
        {
            // The sender reads its settings from the test program's path with ".xml"; the finally
            // block deletes the file so no other test sees it.
            string settingsFile = Path.ChangeExtension(Environment.ProcessPath, ".xml");
            string groupsFile = m_dir.File("groups.xml");
            File.WriteAllText(groupsFile, "<groups><group name=\"Lobby\"><player name=\"Wall\" id=\"101\" server=\"127.0.0.1\" backupplayerid=\"102\" backupserver=\"127.0.0.2\" backupportp2p=\"1968\"/></group>"
                + "<group name=\"Foyer\"><player name=\"Door\" id=\"103\"/></group></groups>");
            try
            {
                File.WriteAllText(settingsFile, "<settings concurrentPlayers=\"2\"><allowedGroups><group name=\"Lobby\"/></allowedGroups></settings>");
                var settings = new SenderSettings();
                var groups = new SenderGroups(groupsFile, settings);

                var group = Assert.Single(groups);
                // Foyer is left out by allowedGroups, and Wall with its backup counts as two
                // players.
                Assert.Equal(("Lobby", 2, 2), (group.name, group.GetPlayerCount(), settings.concurrentPlayers));
                // A player with no P2P port gets 1967, and the backup fields come from the backup
                // attributes.
                Assert.Equal(("101", 1967, "102", "127.0.0.2", 1968), (group[0].id, group[0].portP2P, group[0].backupId, group[0].backupServer, group[0].backupPortP2P));

                // Without allowedGroups every group is listed.
                File.WriteAllText(settingsFile, "<settings/>");
                settings.Load();
                Assert.Equal(2, new SenderGroups(groupsFile, settings).Count);
            }
            finally
            {
                File.Delete(settingsFile);
            }
        }

        /// <summary>
        /// Returns a port that was free a moment ago and now has no listener.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
