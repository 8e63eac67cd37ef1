// =====================================================================================================
// Name: UDP.cs
// Desc: The editor's UDP side, used when groups.xml is not in TCP mode: every player and editor
//       broadcasts on the player port. It hands on what others send (PLAYER_STATUS from players,
//       PLAYLIST_STATUS from a transmitting editor) and, while this editor is the transmitter, broadcasts
//       the live playlists every transmitFrequencySecs, with the same message strings as TCP. Each
//       message starts with a {{ProcessId}} line, so the editor drops its own broadcasts. Broadcasts go
//       to CConfigs.broadcastAddress (255.255.255.255 unless set).
// =====================================================================================================

using BraraRia.Configuration;
using BraraRia.Shared;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BraraRia.Classes
{
    /// <summary>
    /// Sends and receives on one port with two background threads. A receive thread passes other
    /// processes' messages to the callback, and a send thread drains queued control messages and
    /// resends the playlists on a timer.
    /// </summary>
    class UDP
    {
        /// <summary>
        /// Receives the message text after stripProcessId has been applied.
        /// </summary>
        public delegate void MessageDataCallback(string messageData);

        /// <summary>
        /// Read by the send thread on every pass without a lock; switching it off stops playlist
        /// broadcasts from the next period on.
        /// </summary>
        public bool transmitter { get; set; } = false;

        private readonly int port;
        private readonly MessageDataCallback? messageDataCallback;
        private readonly bool statusOnlyMode;
        private readonly int transmitFrequencySecs;
        private readonly Logger logger;
        private readonly UdpClient client;
        /// <summary>
        /// Tag plus this process's id plus a newline, placed before every sent message; a receive
        /// that starts with it is this process's own broadcast.
        /// </summary>
        private readonly string processIdLine = CShared.PROCESS_ID_TAG + Environment.ProcessId.ToString() + "\n";

        private string playlistsToSend = "";
        private string playlistsToSend_PlayOnce = "";
        /// <summary>
        /// The last play-once set that broadcast successfully, so an unchanged set is sent only
        /// once.
        /// </summary>
        private string lastSentPlaylists_PlayOnce = "";
        /// <summary>
        /// Environment.TickCount in milliseconds at the last playlist pass.
        /// </summary>
        private int playlistsLastSent;
        private readonly List<string> playerControlMessages = new List<string>();
        private readonly object sendPlaylistsLock = new object();
        private readonly object PlayerControlLock = new object();

        public UDP(int _port, MessageDataCallback? _messageDataCallback, bool _statusOnlyMode, int _transmitFrequencySecs, int _transmitCheckSecs, Logger _logger)
        {
            port = _port;
            messageDataCallback = _messageDataCallback;
            statusOnlyMode = _statusOnlyMode;
            transmitFrequencySecs = _transmitFrequencySecs;
            logger = _logger;

            client = new UdpClient();
            // ReuseAddress is set before Bind so more than one process on the machine can bind the
            // same port, and EnableBroadcast allows sending to a broadcast address.
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            client.EnableBroadcast = true;
            client.Client.Bind(new IPEndPoint(IPAddress.Any, port));

            // Both threads are background threads, so they do not keep the process alive when it
            // exits.
            Thread receiveThread = new Thread(new ThreadStart(receiveThreadProc));
            receiveThread.IsBackground = true;
            receiveThread.Start();
            Thread sendThread = new Thread(new ThreadStart(sendThreadProc));
            sendThread.IsBackground = true;
            sendThread.Start();
        }

        public void setPlaylistsToSend(string playlists, string playlists_PlayOnce)
        {
            lock (sendPlaylistsLock)
            {
                // Only a change resets the timer. Back-dating the last send by one full period
                // makes the send thread broadcast on its next passes instead of waiting. Example:
                // with a 5 s period at tick 100000, lastSent becomes 95000, and at 100010 the
                // difference 5010 exceeds 5000.
                if (playlistsToSend != playlists || playlistsToSend_PlayOnce != playlists_PlayOnce)
                {
                    playlistsToSend = playlists;
                    playlistsToSend_PlayOnce = playlists_PlayOnce;
                    playlistsLastSent = Environment.TickCount - (transmitFrequencySecs * 1000);
                }
            }
        }

        public void addPlayerControlMessage(string controlMessage)
        {
            lock (PlayerControlLock)
            {
                playerControlMessages.Add(controlMessage);
            }
        }

        /// <summary>
        /// Returns false when sending throws; the play-once logic uses this to retry.
        /// </summary>
        private bool broadcast(string message)
        {
            try
            {
                // Encoding.ASCII turns every non-ASCII character into '?', so only ASCII text
                // arrives intact.
                byte[] data = Encoding.ASCII.GetBytes(processIdLine + message);
                // The broadcast address is parsed on every send, so a change applies to the next
                // message, and an unparsable address shows up as a logged send failure.
                client.Send(data, data.Length, new IPEndPoint(IPAddress.Parse(CConfigs.broadcastAddress), port));
                logger.DebugLog(Logger.LOG_GENERIC_INFO, "UDP SENT: \"" + message + "\" - port " + port.ToString());
                return true;
            }
            catch (Exception e)
            {
                logger.DebugLog(Logger.LOG_GENERIC_ERROR, "UDP SEND FAILED: \"" + message + "\": " + e.Message);
                return false;
            }
        }

        private void receiveThreadProc()
        {
            IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
            while (true)
            {
                try
                {
                    string data = Encoding.ASCII.GetString(client.Receive(ref from));
                    // Only this process's own id is skipped; another editor or player on the same
                    // machine has a different id and is handled normally.
                    if (data.StartsWith(processIdLine))
                    {
                        continue; // our own broadcast
                    }
                    CShared.stripProcessId(ref data);
                    messageDataCallback?.Invoke(data);
                }
                catch (Exception e)
                {
                    logger.DebugLog(Logger.LOG_GENERIC_ERROR, "UDP receive exception: " + e.Message);
                    // The pause keeps a failing socket from spinning the loop at full speed.
                    Thread.Sleep(500);
                }
            }
        }

        private void sendThreadProc()
        {
            // Back-dated so the first playlist check passes after a loop or two.
            playlistsLastSent = Environment.TickCount - (transmitFrequencySecs * 1000);
            while (true)
            {
                string controlMessage = null;
                lock (PlayerControlLock)
                {
                    // At most one control message leaves per 10 ms pass, in the order it was
                    // queued.
                    if (playerControlMessages.Count > 0)
                    {
                        controlMessage = playerControlMessages[0];
                        playerControlMessages.RemoveAt(0);
                    }
                }
                if (controlMessage != null)
                {
                    broadcast(controlMessage);
                }

                // Subtracting tick counts gives elapsed milliseconds even across TickCount
                // wraparound, under C#'s default unchecked arithmetic.
                if (Environment.TickCount - playlistsLastSent > (transmitFrequencySecs * 1000))
                {
                    string playlists, playlists_PlayOnce;
                    // The strings are copied under the lock and broadcast outside it, so
                    // setPlaylistsToSend never waits on the network.
                    lock (sendPlaylistsLock)
                    {
                        playlists = playlistsToSend;
                        playlists_PlayOnce = playlistsToSend_PlayOnce;
                    }
                    // When this editor is not the transmitter, or is in status-only mode, nothing
                    // is sent, but the timer is still reset below.
                    if (transmitter && !statusOnlyMode)
                    {
                        if (!string.IsNullOrEmpty(playlists))
                        {
                            // The regular playlists are resent every period, even when unchanged.
                            broadcast(CShared.PLAYLIST_STATUS + ":" + playlists);
                        }
                        // A play-once set goes out only when it differs from the last one sent
                        // successfully. A failed send leaves lastSentPlaylists_PlayOnce as it was,
                        // so the set is tried again next period.
                        if (!string.IsNullOrEmpty(playlists_PlayOnce) && playlists_PlayOnce != lastSentPlaylists_PlayOnce &&
                            broadcast(CShared.PLAYLIST_STATUS_ONCE + ":" + playlists_PlayOnce))
                        {
                            lastSentPlaylists_PlayOnce = playlists_PlayOnce;
                        }
                    }
                    playlistsLastSent = Environment.TickCount;
                }

                // The 10 ms sleep bounds how long a queued control message waits.
                Thread.Sleep(10);
            }
        }
    }
}
