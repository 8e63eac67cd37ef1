/*
 * Keeps one TCP connection per configured player endpoint and exchanges length-framed ASCII
 * messages over it. Each TCP_CLIENT runs its own background thread that connects, retries every
 * 500 ms after a drop, and reads frames. It passes each frame, along with connected and dropped
 * notices, to the shared MessageDataCallback on that thread. TCP builds the clients from the group
 * configuration and runs one background send thread, which drains queued control messages and
 * regularly pushes the latest playlist text to every client. Other threads feed it only through
 * setPlaylistsToSend and addPlayerControlMessage, which update locked shared fields.
 */
using BraraRia.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BraraRia.Classes
{
    /// <summary>
    /// Receives either a decoded frame, or a TCP_CONNECTED or TCP_CONNECTION_DROPPED notice
    /// followed by a colon and the player id. It is called on the client's background thread.
    /// </summary>
    public delegate void MessageDataCallback(string messageData);

    class TCP_CLIENT
    {
        private readonly int port;
        private TcpClient? client;
        private readonly MessageDataCallback? messageDataCallback;
        private Logger logger;
        private string playerid = "";
        private readonly string hostName = "";
        private readonly object _lock = new object();
        private readonly object _connectionLock = new object();
        /// <summary>
        /// The last playlist texts that were written successfully; sendPlaylists compares against
        /// them to decide whether to include the payload again.
        /// </summary>
        private string? lastSentPlaylists = "";
        private string? lastSentPlaylists_PlayOnce = "";

        public TCP_CLIENT(string _hostName, int _port, MessageDataCallback? _messageDataCallback, string _playerid, Logger _logger)
        {
            hostName = _hostName;
            port = _port;
            messageDataCallback = _messageDataCallback;
            playerid = _playerid;
            logger = _logger;
            // The thread starts last so it sees every field already assigned. It is a background
            // thread that loops forever, so it does not keep the process alive.
            Thread TCPThread = new Thread(new ThreadStart(threadProc));
            TCPThread.IsBackground = true;
            TCPThread.Start();
        }

        /// <summary>
        /// Disposes any previous client first. The TcpClient constructor then connects
        /// synchronously, blocking the caller until it succeeds or fails, and any failure gives
        /// null and false. threadProc calls this under _connectionLock.
        /// </summary>
        public bool connect(string logString)
        {
            if (client != null)
            {
                client.Dispose();
                client = null;
            }

            try
            {
                client = new TcpClient(hostName, port);
            }
            catch
            {
                client = null;
            }

            return client != null && client.Connected;
        }

        public string PlayerID()
        { 
            return playerid; 
        }

        public void threadProc()
        {
            while (true)
            {
                try
                {
                    //***************** connect ******************
                    try
                    {
                        lock(_connectionLock)
                        {
                            if (client == null || !client.Connected)
                            {
                                // The connected notice follows every successful connect, including
                                // each reconnect after a drop. A failed attempt skips the read
                                // loop and waits 500 ms.
                                if (connect("read thread"))
                                {
                                    // Tell main thread that we are (re)connecting
                                    if (messageDataCallback != null)
                                        messageDataCallback(CShared.TCP_CONNECTED + ":" + playerid);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        logger.DebugLog( Logger.LOG_GENERIC_ERROR, "TCP (" + playerid + ") exception 1: " + e.Message);
                    }

                    //***************** loop data reads ******************
                    while (client != null && client.Connected)
                    {
                        try
                        {
                            NetworkStream stream = null;
                            stream = client.GetStream();
                            // First 2 bytes define length of rest of data
                            byte[] buf = new byte[2];
                            // Read can return fewer than 2 bytes; 0 means the peer closed the
                            // stream, and any short header is handled the same way.
                            if (stream.Read(buf, 0, buf.Length) == buf.Length)
                            {
                                // The length is little-endian: bytes 0x2C, 0x01 give 0x01 << 8 |
                                // 0x2C = 300, because << binds tighter than |.
                                int bytesToReceive = buf[1] << 8 | buf[0];

                                byte[] buffer = new byte[bytesToReceive];
                                string data = String.Empty;

                                int bytesRead = 0;
                                int n = 0;
                                // Keeps reading until the buffer is full or Read returns 0, since
                                // a single Read may return only part of the frame.
                                while (bytesRead < buffer.Length && (n = stream.Read(buffer, bytesRead, buffer.Length - bytesRead)) > 0)
                                    bytesRead += n;

                                // Only a complete frame is delivered. A frame cut short by a close
                                // is dropped, and a zero-length frame delivers nothing.
                                if (bytesRead > 0 && bytesRead == buffer.Length)
                                {
                                    data = Encoding.ASCII.GetString(buffer, 0, bytesToReceive);
                                    if (messageDataCallback != null)
                                    {
                                        // The text passes by reference through
                                        // CShared.stripProcessId before the callback sees it.
                                        CShared.stripProcessId(ref data);
                                        messageDataCallback(data);
                                    }
                                }
                            }
                            else
                            {
                                // The player closed the connection: reconnect
                                client.Close();
                                // Thrown so the catch below logs it and reports a drop. Close ends
                                // the connection, so the read loop stops and the outer loop
                                // reconnects.
                                throw new System.IO.IOException("connection closed by the player");
                            }
                        }
                        catch (Exception e)
                        {
                            // Any exception in this pass, including one thrown from the callback,
                            // is logged and reported as a drop. The loop continues only while the
                            // client still reports Connected.
                            logger.DebugLog(Logger.LOG_GENERIC_ERROR, "TCP (" + playerid + ") exception 2: " + e.Message);
                            if (messageDataCallback != null)
                                messageDataCallback(CShared.TCP_CONNECTION_DROPPED + ":" + playerid);
                        }
                        //***************** sleep ******************
                        Thread.Sleep(1);
                    }
                }
                catch (Exception e)
                {
                    logger.DebugLog(Logger.LOG_GENERIC_ERROR, "TCP (" + playerid + ") exception 3: " + e.Message);
                    if (messageDataCallback != null)
                        messageDataCallback(CShared.TCP_CONNECTION_DROPPED + ":" + playerid);
                }
                // The pause between connect attempts, so an unreachable player is retried at most
                // twice a second rather than in a tight loop.
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Always writes one status frame. Its payload is included only when statusOnlyMode is off
        /// and the text differs from the last successful send. The play-once frame is sent only
        /// when it is non-empty, not status-only and changed. A failed write leaves the last-sent
        /// value alone, so the next call retries it. Returns false if any write failed.
        /// </summary>
        public bool sendPlaylists(string playlists, string playlists_PlayOnce, bool statusOnlyMode)
        {
            bool retValue = true;

            string xferPlaylists = CShared.PLAYLIST_STATUS + ":"; ;
            // For example, with statusOnlyMode off, sending A and then A again writes <status
            // prefix>:A and then just <status prefix>:.
            if (!statusOnlyMode && playlists != lastSentPlaylists)
            {
                // playlists has changed, send 
                xferPlaylists += playlists;
            }
            if (write(xferPlaylists))
            {
                lastSentPlaylists = playlists;
                logger.DebugLog(Logger.LOG_GENERIC_INFO, "TCP SENT: \"" + xferPlaylists + "\" - " + hostName + ":" + port.ToString());
            }
            else
            {
                logger.DebugLog(Logger.LOG_GENERIC_INFO, "TCP SEND FAILED: \"" + xferPlaylists + "\" - " + hostName + ":" + port.ToString());
                retValue = false;
            }

            if (!string.IsNullOrEmpty(playlists_PlayOnce))
            {
                if( !statusOnlyMode && playlists_PlayOnce != lastSentPlaylists_PlayOnce)
                {
                    // playlists has changed, send 
                    xferPlaylists = CShared.PLAYLIST_STATUS_ONCE + ":" + playlists_PlayOnce;
                    if (write(xferPlaylists))
                    {
                        lastSentPlaylists_PlayOnce = playlists_PlayOnce;
                        logger.DebugLog(Logger.LOG_GENERIC_INFO, "TCP SENT: \"" + xferPlaylists + "\" - " + hostName + ":" + port.ToString());
                    }
                    else
                    {
                        logger.DebugLog(Logger.LOG_GENERIC_INFO, "TCP SEND FAILED: \"" + xferPlaylists + "\" - " + hostName + ":" + port.ToString());
                        retValue = false;
                    }
                }
            }
            return retValue;
        }

        /// <summary>
        /// Writes the message as one frame. True means only that the stream write did not fail.
        /// </summary>
        public bool sendPlayerControlMessage(string controlMessage)
        {
            if (write(controlMessage))
            {
                logger.DebugLog(Logger.LOG_GENERIC_INFO, "TCP SENT: \"" + controlMessage + "\" - " + hostName + ":" + port.ToString());
                return true;
            }

            logger.DebugLog(Logger.LOG_GENERIC_INFO, "TCP SEND FAILED: \"" + controlMessage + "\" - " + hostName + ":" + port.ToString());
            return false;
        }

        /// <summary>
        /// Frames data as a 2-byte little-endian length followed by the ASCII bytes; the character
        /// count serves as the byte count because ASCII encoding gives one byte per character. A
        /// 300-character string gets the header 0x2C, 0x01. Returns false without writing when not
        /// connected, and false after logging any exception from the stream.
        /// </summary>
        public bool write(string data)
        {
            try
            {
                if (client != null && client.Connected)
                {
                    byte[] buf = new byte[2];
                    buf[0] = (byte)data.Length;
                    buf[1] = (byte)(data.Length >> 8);
                    byte[] byData = System.Text.Encoding.ASCII.GetBytes(data);
                    byte[] byDataFinal = buf.Concat(byData).ToArray();

                    client.GetStream().Write(byDataFinal, 0, byDataFinal.Length);
                }
                else
                {
                    return false; // not connected: nothing was sent
                }
            }
            catch (Exception e)
            {
                logger.DebugLog(Logger.LOG_GENERIC_ERROR, "TCP (" + playerid + ") exception 4: " + e.Message);
                return false;
            }
            return true;
        }

    }

    class TCP
    {
        /// <summary>
        /// Environment.TickCount at the last playlist push. setPlaylistsToSend also moves it back
        /// to force an early push.
        /// </summary>
        private int playlistsLastSent;
        private readonly int sendPlaylistsFrequencySecs;
        private bool statusOnlyMode;
        private Logger logger;
        private readonly MessageDataCallback? messageDataCallback;

        private string playlistsToSend = "";
        private string playlistsToSend_PlayOnce = "";

        /// <summary>
        /// Both main and backup clients are keyed by the main player id. sendThreadProc matches
        /// control messages through each client's PlayerID instead, which is backupId for a backup
        /// client.
        /// </summary>
        public List<KeyValuePair<string,TCP_CLIENT>> clients = new List<KeyValuePair<string, TCP_CLIENT>>();
        /// <summary>
        /// A first-in, first-out queue of (player id or {{ALL}}, message) pairs, guarded by
        /// PlayerControlLock.
        /// </summary>
        public List<KeyValuePair<string, string>> playerControlMessages = new List<KeyValuePair<string, string>>();

        private readonly object sendPlaylistsLock = new object();
        private readonly object sendPlaylistsLock_PlayOnce = new object();
        private readonly object PlayerControlLock = new object();

        /// <summary>
        /// Creates a client, and with it a reader thread, for every player with a main server, and
        /// another for every player with a backup server. A negative configured port selects
        /// _defaultPort: port -1 with a default of 5000 connects to 5000.
        /// </summary>
        public TCP(CGroups groups, int _defaultPort, MessageDataCallback? _messageDataCallback,
            bool _statusOnlyMode, int _sendPlaylistsFrequencySecs, int _delaySendingPlaylistsSecs, Logger _logger)
        {
            messageDataCallback = _messageDataCallback;
            statusOnlyMode = _statusOnlyMode;
            sendPlaylistsFrequencySecs = _sendPlaylistsFrequencySecs;
            logger = _logger;
            foreach (CGroup cg in groups)
            {
                foreach (CGroupPlayer cgp in cg)
                {
                    if (!string.IsNullOrEmpty(cgp.server))
                    {
                        int port = cgp.port > -1 ? cgp.port : _defaultPort;
                        TCP_CLIENT tcp_client = new TCP_CLIENT(cgp.server, port, messageDataCallback, cgp.id, logger);
                        clients.Add(new KeyValuePair<string, TCP_CLIENT>(cgp.id, tcp_client));
                        if (CShared.DebugMode)
                            logger.Log(Logger.LOG_GENERIC_INFO, "Create TCP Client for player " + cgp.id + " @ " + cgp.server + ":" + port.ToString());
                    }
                    if (!string.IsNullOrEmpty(cgp.backupServer))
                    {
                        int port = cgp.backupPort > -1 ? cgp.backupPort : _defaultPort;
                        TCP_CLIENT tcp_client = new TCP_CLIENT(cgp.backupServer, port, messageDataCallback, cgp.backupId, logger);
                        clients.Add(new KeyValuePair<string, TCP_CLIENT>(cgp.id, tcp_client));
                        if (CShared.DebugMode)
                            logger.Log(Logger.LOG_GENERIC_INFO, "Create TCP Client for player " + cgp.id + "(B) @ " + cgp.backupServer + ":" + port.ToString());
                    }
                }
            }

            // The send thread starts only after clients has been filled.
            Thread TCPThread = new Thread(new ThreadStart(sendThreadProc));
            TCPThread.IsBackground = true;
            TCPThread.Start();
        }

        /// <summary>
        /// Only a change to either text wakes the send thread, by setting playlistsLastSent one
        /// full period in the past so the next check fires. With a 5 s period, lastSent becomes now
        /// - 5000, and 10 ms later the difference is 5010, which exceeds 5000.
        /// </summary>
        public void setPlaylistsToSend(string playlists, string playlists_PlayOnce)
        {
            bool wakeSendThread = false;

            lock (sendPlaylistsLock)
            {
                if (playlistsToSend != playlists)
                {
                    playlistsToSend = playlists;
                    wakeSendThread = true;
                }
            }

            lock (sendPlaylistsLock_PlayOnce) 
            {
                if (playlistsToSend_PlayOnce != playlists_PlayOnce)
                {
                    playlistsToSend_PlayOnce = playlists_PlayOnce;
                    wakeSendThread = true;
                }
            }

            if (wakeSendThread)
                playlistsLastSent = System.Environment.TickCount - (sendPlaylistsFrequencySecs * 1000);
        }

        /// <summary>
        /// Pass {{ALL}} as playerId to reach every client. Otherwise the id must equal a client's
        /// PlayerID, which is the backup id for backup clients.
        /// </summary>
        public void addPlayerControlMessage(string playerId, string controlMessage)
        {
            lock (PlayerControlLock)
            {
                playerControlMessages.Add(new KeyValuePair<string, string>(playerId, controlMessage));
            }
        }

        public void sendThreadProc()
        { 
            // Starts one period in the past so the first pass pushes playlists almost at once.
            // TickCount subtraction runs unchecked, so the differences stay correct when the
            // counter wraps.
            playlistsLastSent = System.Environment.TickCount - (sendPlaylistsFrequencySecs * 1000);

            while (true)
            {
                // ******* player control messages
                if (playerControlMessages.Count > 0)
                {
                    // At most one control message is sent per pass, so n queued messages take
                    // about n passes of at least 10 ms each. The sends run while PlayerControlLock
                    // is held, so addPlayerControlMessage blocks until they finish.
                    lock (PlayerControlLock)
                    {
                        var playerControlMessage = playerControlMessages[0];
                        playerControlMessages.RemoveAt(0);
                        foreach (var client in clients)
                        {
                            if (client.Value != null)
                            {
                                if (client.Value.PlayerID() == playerControlMessage.Key || "{{ALL}}" == playerControlMessage.Key)
                                    client.Value.sendPlayerControlMessage(playerControlMessage.Value);
                            }
                        }
                    }
                }

                // ******* playlists
                if (System.Environment.TickCount - playlistsLastSent > (sendPlaylistsFrequencySecs * 1000))
                {
                    // Both texts are copied under their locks, so every client gets the same
                    // snapshot even if setPlaylistsToSend changes the fields meanwhile.
                    string sendPlaylists = "";
                    lock (sendPlaylistsLock)
                    {
                        sendPlaylists = playlistsToSend;
                    }

                    string sendPlaylists_PlayOnce = "";
                    lock (sendPlaylistsLock_PlayOnce)
                    {
                        sendPlaylists_PlayOnce = playlistsToSend_PlayOnce;
                    }

                    foreach (var client in clients)
                    {
                        if (client.Value != null)
                        {
                            client.Value.sendPlaylists(sendPlaylists, sendPlaylists_PlayOnce, statusOnlyMode);
                        }
                    }
                    // The timestamp is taken after all clients were tried, so the next period
                    // counts from the end of this push.
                    playlistsLastSent = System.Environment.TickCount;
                }

                // The fixed poll interval of the send loop, for both control messages and playlist
                // checks.
                Thread.Sleep(10);
            }
        }
    }
}
