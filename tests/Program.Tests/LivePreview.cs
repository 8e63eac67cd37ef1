extern alias ZenmeLio;

using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using BraraRia.Classes;
using Player;
using Xunit;
using LivePreviewClient = ZenmeLio::BraraRia.Classes.CLivePreviewClient;
using ConnectionState = ZenmeLio::BraraRia.Classes.ConnectionState;
using TestCardInfo = ZenmeLio::BraraRia.Classes.TestCardInfo;

namespace Program.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each gets its own player, folder and list of
    /// states.
    /// </summary>
    public class LivePreviewTests : IDisposable
    {
        private readonly TempDir m_dir = new TempDir();
        private readonly StringWriter m_playerLog = new StringWriter();
        private readonly LivePreviewReceiver m_player;
        private readonly ConcurrentQueue<ConnectionState> m_states = new ConcurrentQueue<ConnectionState>();
        private readonly Logger m_logger;

        public LivePreviewTests()
        {
            // The id "7" has to match the id the client sends in Connect and the player id in the
            // mapping XML.
            m_player = new LivePreviewReceiver("7", IPAddress.Loopback, 0, m_dir.File("player"), m_playerLog);
            m_player.Start();
            var ops = new LoggerOps { logDir = m_dir.Path + "/", appName = "ZenmeLio" };
            m_logger = new Logger(ref ops);
        }

        public void Dispose()
        {
            m_dir.Dispose();
        }

        private LivePreviewClient Connect(int port, Dictionary<string, TestCardInfo> testCards)
        {
            // Every state change is queued in arrival order so the tests can check the exact
            // sequence.
            return new LivePreviewClient("127.0.0.1", port, (id, name, state) => m_states.Enqueue(state), () => { },
                                         "7", "Wall", m_logger, m_dir.Path, testCards);
        }

        /// <summary>
        /// The number of cards sent is read from the player's log, one "received test card" line
        /// per card.
        /// </summary>
        private int Received() => m_playerLog.ToString().Split('\n').Count(l => l.Contains("received test card"));

        [Fact]
        public void OnlyTheTestCardsThePlayerLacksAreSentAndASecondConnectSendsNone()
        {
            var cards = new Dictionary<string, TestCardInfo>();
            foreach (string name in new[] { "testcard_A_1920_1080.png", "testcard_B_1280_720.png" })
            {
                File.WriteAllText(m_dir.File(name), name + " picture");
                cards.Add(name, new TestCardInfo { name = name });
            }
            // Card A already sits on the player unchanged and card B differs, so only B should be
            // sent.
            File.Copy(m_dir.File("testcard_A_1920_1080.png"), Path.Combine(m_player.TestCardsFolder, "testcard_A_1920_1080.png"));
            File.WriteAllText(Path.Combine(m_player.TestCardsFolder, "testcard_B_1280_720.png"), "an older card");

            LivePreviewClient first = Connect(m_player.Port, cards);
            // Both cards count as processed, the one skipped as well as the one sent.
            Assert.True(SpinWait.SpinUntil(() => first.getTestCardsProcessed() == 2 && first.allTestCardsProcessed(), 10000));
            first.stop();
            Assert.Equal(2, first.getRequiredTestCardCount());
            Assert.Equal(1, Received());
            // The player's older B is replaced by the client's copy.
            Assert.Equal("testcard_B_1280_720.png picture", File.ReadAllText(Path.Combine(m_player.TestCardsFolder, "testcard_B_1280_720.png")));

            // The player now holds both cards unchanged, so a second connection must send none and
            // the count stays at 1.
            LivePreviewClient second = Connect(m_player.Port, cards);
            Assert.True(SpinWait.SpinUntil(() => second.allTestCardsProcessed() && second.getTestCardsProcessed() == 2, 10000));
            second.stop();
            Assert.Equal(1, Received());
        }

        [Fact]
        public void TheMappingArrivesAgainAfterAnEdit()
        {
            LivePreviewClient client = Connect(m_player.Port, null);
            var doc = new XmlDocument();
            doc.LoadXml("<mapping><player id=\"7\"><output name=\"Wall\" x=\"0\"/></player></mapping>");
            client.setMappingXMLString(doc);
            // The player keeps the last mapping as its OuterXml text, so equality shows the
            // document arrived whole.
            Assert.True(SpinWait.SpinUntil(() => m_player.Mapping == doc.OuterXml, 10000));

            ((XmlElement)doc.SelectSingleNode("//output")).SetAttribute("x", "40");
            client.setMappingXMLString(doc);
            Assert.True(SpinWait.SpinUntil(() => m_player.Mapping?.Contains("x=\"40\"") == true, 10000));
            client.stop();
            // A healthy session reports only these two states, and stop() adds none to the queue.
            Assert.Equal(new[] { ConnectionState.csConnecting, ConnectionState.csConnected }, m_states);
        }

        [Fact]
        public void APlayerThatDoesNotAnswerIsReportedAsAnError()
        {
            // A port that was just released, so nothing answers on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            LivePreviewClient client = Connect(closedPort, null);
            Assert.True(SpinWait.SpinUntil(() => m_states.Contains(ConnectionState.csError), 10000));
            client.stop();
            // Even an attempt that fails reports csConnecting first.
            Assert.Equal(ConnectionState.csConnecting, m_states.First());
        }
    }
}
