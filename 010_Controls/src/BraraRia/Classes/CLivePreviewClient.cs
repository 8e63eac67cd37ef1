// =====================================================================================================
// Name: CLivePreviewClient.cs
// Desc: The live preview connection to one player (main or backup): connects to the player's port,
//       reports connecting / connected / error, sends the test cards the player lacks (by size and MD5),
//       then sends the mapping XML each time it changes, and pings the player in between. A lost
//       connection is retried until stop().
//       Frames both ways: a 4-byte little-endian length and the bytes; commands are UTF-8 text:
//         TESTCARDS                        -> TESTCARDS, then "\n<size> <md5> <file name>" per card it has
//         TESTCARD <size> <md5> <name>, a frame of the file's bytes -> OK | ERROR <message>
//         MAPPING <mapping XML>            -> OK
//         PING                             -> PONG
// =====================================================================================================

using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;

namespace BraraRia.Classes
{
    /// <summary>
    /// The work thread starts in the constructor and runs until stop(). Both callbacks run on it,
    /// not on the UI thread.
    /// </summary>
    public class CLivePreviewClient
    {
        // As CConfigs.LivePreviewPingMS and LivePreviewFilelistRequestTimeout: how often to ping the
        // player (and retry a lost connection), and how long to wait for its reply.
        private const int PingMS = 5000;
        /// <summary>
        /// Bounds the connect and each read; writes have no timeout.
        /// </summary>
        private const int ReplyTimeoutMS = 10000;

        public CLivePreviewClient(string _server, int _port, ConnectionCallback _onConnection, TestCardProgressCallback _onTestCardProgress,
                                  string _playerId, string _playerName, Logger _logger, string _testCardsDir, Dictionary<string, TestCardInfo> _testCards)
        {
            server = _server;
            port = _port;
            onConnection = _onConnection;
            onTestCardProgress = _onTestCardProgress;
            playerId = _playerId;
            playerName = _playerName;
            logger = _logger;
            testCardsDir = _testCardsDir;
            testCards = _testCards ?? new Dictionary<string, TestCardInfo>();
            testCardStage = testCards.Count > 0 ? TestCardStage.tcsRequestList : TestCardStage.tcsNone;

            workThread = new Thread(workThreadProc);
            workThread.Name = "LivePreviewClient " + playerId;
            workThread.IsBackground = true;
            workThread.Start();
        }

        public void stop()
        {
            // Closing the socket breaks a read in progress so the thread sees stopped. The thread
            // is not joined.
            stopped.Set();
            connection?.Close();
        }

        public void setMappingXMLString(XmlDocument doc)
        {
            // Only the latest XML is kept; one replaced before it was sent is never sent.
            mappingXML = doc.OuterXml;
            mappingChanged.Set();
        }

        public int getRequiredTestCardCount()
        {
            return testCards.Count;
        }

        public int getTestCardsProcessed()
        {
            return testCardsProcessed;
        }

        // All cards are on the player, or none are being processed (none asked for, or the connection failed).
        public bool allTestCardsProcessed()
        {
            return testCardStage == TestCardStage.tcsSentFiles || testCardStage == TestCardStage.tcsNone;
        }

        private void workThreadProc()
        {
            while (!stopped.WaitOne(0))
            {
                // A retry after an error stays in error until it connects.
                if (connectionState != ConnectionState.csError)
                {
                    setState(ConnectionState.csConnecting, "");
                }
                try
                {
                    using (TcpClient tcp = new TcpClient())
                    {
                        connection = tcp;
                        // Wait wraps a connect failure in an AggregateException, hence the
                        // InnerException message used below.
                        if (!tcp.ConnectAsync(server, port).Wait(ReplyTimeoutMS))
                        {
                            throw new TimeoutException("no answer");
                        }
                        NetworkStream stream = tcp.GetStream();
                        // A player silent for 10 s makes a read throw, which takes the retry path.
                        stream.ReadTimeout = ReplyTimeoutMS;
                        setState(ConnectionState.csConnected, "");

                        sendTestCards(stream);

                        // This is null on every new connection, so the current mapping is sent
                        // again after a reconnect. Nothing is sent before a mapping is set.
                        string sentMappingXML = null;
                        long nextPing = Environment.TickCount64 + PingMS;
                        while (!stopped.WaitOne(0))
                        {
                            string mapping = mappingXML;
                            // A changed mapping goes ahead of a due ping and does not move the
                            // ping time.
                            if (mapping != sentMappingXML)
                            {
                                request(stream, "MAPPING " + mapping, "OK");
                                sentMappingXML = mapping;
                            }
                            else if (Environment.TickCount64 >= nextPing)
                            {
                                request(stream, "PING", "PONG");
                                nextPing = Environment.TickCount64 + PingMS;
                            }
                            else
                            {
                                // At least 1 ms, because WaitAny rejects negative timeouts other
                                // than -1 and 0 would spin. Wakes early on stop() or a new
                                // mapping.
                                WaitHandle.WaitAny(new WaitHandle[] { stopped, mappingChanged }, (int)Math.Max(1, nextPing - Environment.TickCount64));
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    if (!stopped.WaitOne(0))
                    {
                        // Cards not all sent: the stage drops to none so allTestCardsProcessed
                        // stops waiting, and the whole exchange starts again on the next connect.
                        if (testCardStage != TestCardStage.tcsSentFiles && testCardStage != TestCardStage.tcsNone)
                        {
                            testCardStage = TestCardStage.tcsNone;
                            onTestCardProgress?.Invoke();
                        }
                        setState(ConnectionState.csError, (e.InnerException ?? e).Message);
                        stopped.WaitOne(PingMS);
                    }
                }
                connection = null;
            }
        }

        // Asks the player which test cards it has and sends those it lacks or holds in another form.
        private void sendTestCards(NetworkStream stream)
        {
            // Cards sent in full on an earlier connection are not offered again after a reconnect.
            if (testCards.Count == 0 || testCardStage == TestCardStage.tcsSentFiles)
            {
                return;
            }

            testCardStage = TestCardStage.tcsRequestList;
            testCardsProcessed = 0;
            writeFrame(stream, Encoding.UTF8.GetBytes("TESTCARDS"));
            testCardStage = TestCardStage.tcsAwaitList;
            string[] lines = readReply(stream).Split('\n');
            if (lines[0] != "TESTCARDS")
            {
                throw new IOException("unexpected reply " + lines[0]);
            }
            Dictionary<string, TestCardData> onPlayer = new Dictionary<string, TestCardData>();
            for (int i = 1; i < lines.Length; i++)
            {
                // At most 3 fields, so a card name may hold spaces. A shorter line throws and the
                // connection is retried.
                string[] fields = lines[i].Split(' ', 3);
                onPlayer[fields[2]] = new TestCardData { size = int.Parse(fields[0]), md5 = fields[1] };
            }

            testCardStage = TestCardStage.tcsSendingFiles;
            onTestCardProgress?.Invoke();
            int sent = 0;
            foreach (KeyValuePair<string, TestCardInfo> card in testCards)
            {
                string file = Path.Combine(testCardsDir, card.Key);
                if (!File.Exists(file))
                {
                    // A card missing from the folder is drawn first, without a thumbnail.
                    BraraRia.Utils.makeTestCard(file, card.Value.name, (int)card.Value.size.Width, (int)card.Value.size.Height, false);
                }
                byte[] data = File.ReadAllBytes(file);
                TestCardData ours = new TestCardData { size = data.Length, md5 = Acquire.Crypto.MD5(data) };
                // Sent when the player lacks the card or its size or MD5 differ. A match counts as
                // processed without sending.
                if (!onPlayer.TryGetValue(card.Key, out TestCardData theirs) || theirs.size != ours.size || theirs.md5 != ours.md5)
                {
                    writeFrame(stream, Encoding.UTF8.GetBytes("TESTCARD " + ours.size + " " + ours.md5 + " " + card.Key));
                    writeFrame(stream, data);
                    expect(readReply(stream), "OK");
                    sent++;
                }
                testCardsProcessed++;
                // The callback for the last card is left to the stage change below.
                if (testCardsProcessed < testCards.Count)
                {
                    onTestCardProgress?.Invoke();
                }
            }
            logger?.Log(Logger.LOG_GENERIC_INFO, "Live preview: sent " + sent + " of " + testCards.Count + " test cards to " + playerName + " (" + playerId + ")");
            testCardStage = TestCardStage.tcsSentFiles;
            onTestCardProgress?.Invoke();
        }

        private void setState(ConnectionState state, string error)
        {
            // The callback and log fire only on a change, so retries that fail again report
            // nothing new.
            if (state != connectionState)
            {
                connectionState = state;
                if (state == ConnectionState.csError)
                {
                    logger?.Log(Logger.LOG_GENERIC_ERROR, "Live preview: cannot reach " + playerName + " (" + playerId + ") @ " + server + ":" + port + ": " + error);
                }
                onConnection?.Invoke(playerId, playerName, state);
            }
        }

        private static void request(NetworkStream stream, string command, string reply)
        {
            writeFrame(stream, Encoding.UTF8.GetBytes(command));
            expect(readReply(stream), reply);
        }

        private static void expect(string reply, string expected)
        {
            if (reply != expected)
            {
                throw new IOException("player answered " + reply);
            }
        }

        private static string readReply(NetworkStream stream)
        {
            byte[] length = new byte[4];
            stream.ReadExactly(length);
            byte[] data = new byte[BitConverter.ToInt32(length, 0)];
            stream.ReadExactly(data);
            return Encoding.UTF8.GetString(data);
        }

        private static void writeFrame(NetworkStream stream, byte[] data)
        {
            stream.Write(BitConverter.GetBytes(data.Length));
            stream.Write(data);
        }

        public string playerId;
        private string playerName;
        private string server;
        private int port;
        private Logger logger;
        private ConnectionCallback onConnection;
        private TestCardProgressCallback onTestCardProgress;
        private string testCardsDir;
        private Dictionary<string, TestCardInfo> testCards;

        private Thread workThread;
        private volatile TcpClient connection = null;
        private readonly ManualResetEvent stopped = new ManualResetEvent(false);
        private readonly AutoResetEvent mappingChanged = new AutoResetEvent(false);
        /// <summary>
        /// Shared between the caller's thread and the work thread.
        /// </summary>
        private volatile string mappingXML = null;
        private ConnectionState connectionState = ConnectionState.csNone;
        private volatile TestCardStage testCardStage;
        private volatile int testCardsProcessed = 0;
    }
}
