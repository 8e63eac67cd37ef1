// Stand-in for a player's control and status port (see Program.cs), the one the Advanced Editor talks to
// over TCP (a 2-byte little-endian length, then ASCII text, both ways) or UDP (one datagram a message,
// broadcast on the port; an editor's datagram starts with a "{{ProcessId}}<pid>" line).
// Taken: PLAYLIST_STATUS:<group>=<playlist>\n... and PLAYLIST_STATUS_ONCE:... (the line for the player's
// group switches its playlist), PLAYER_SET_BRIGHTNESS:<id>=<n>, PLAYER_RESTORE_BRIGHTNESS:<id>,
// PLAYER_SET_VOLUME:<id>=<n>, PLAYER_RESTORE_VOLUME:<id>, PLAYER_PLAYBACK_<PLAY|PAUSE|STOP|RESTART>:<id>\n[<id>\n...],
// PLAYER_RESTART:<id> and PLAYER_FORCE_RESTART:<id> (only logged).
// Sent every second and after each change, to every TCP client and as UDP broadcasts on this machine:
//   PLAYER_STATUS:<id>,OK,<playlist>   (empty until a playlist for its group arrives)
//   PLAYER_STATUS:<id>,INFO,<brightness>,<Auto|Editor>,<volume>,<Auto|Editor>,<Playing|Paused|Stopped>

using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Player
{
    public class PlayerControl
    {
        private const int StatusMilliseconds = 1000;
        private const int AutoLevel = 100;
        private const string ProcessIdTag = "{{ProcessId}}";

        // The loopback network's broadcast address: editors on this machine hear it, and nothing leaves it.
        private static readonly IPAddress LoopbackBroadcast = IPAddress.Parse("127.255.255.255");

        private readonly string m_id;
        private readonly string m_group;
        private readonly TextWriter m_log;
        private readonly object m_lock = new object();
        private readonly List<NetworkStream> m_clients = new List<NetworkStream>();
        private UdpClient m_udp;

        public int UdpPort { get; private set; }
        public string Playlist { get; private set; } = "";
        public int Brightness { get; private set; } = AutoLevel;
        public int Volume { get; private set; } = AutoLevel;
        public string Playback { get; private set; } = "Playing";
        private string m_brightnessMode = "Auto", m_volumeMode = "Auto";

        public PlayerControl(string id, string group, TextWriter log)
        {
            m_id = id;
            m_group = group;
            m_log = log;
        }

        // Listens for broadcasts on the UDP port (on every address: a socket bound to 127.0.0.1 hears none),
        // shared with the editors and other players on this machine, and starts the status reports.
        public void Start(int udpPort)
        {
            m_udp = new UdpClient();
            m_udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            m_udp.EnableBroadcast = true;
            m_udp.Client.Bind(new IPEndPoint(IPAddress.Any, udpPort));
            UdpPort = ((IPEndPoint)m_udp.Client.LocalEndPoint).Port;
            new Thread(() =>
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                while (true)
                {
                    try
                    {
                        Handle(Encoding.ASCII.GetString(m_udp.Receive(ref from)));
                    }
                    catch (SocketException)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
            new Thread(() =>
            {
                while (true)
                {
                    SendStatus();
                    Thread.Sleep(StatusMilliseconds);
                }
            }) { IsBackground = true }.Start();
        }

        // A TCP client of the control port: its messages are handled, and the status reports go back to it.
        public void Serve(NetworkStream stream, Func<Stream, string> readFrame)
        {
            lock (m_lock)
            {
                m_clients.Add(stream);
            }
            try
            {
                string message;
                while ((message = readFrame(stream)) != null)
                {
                    Handle(message);
                }
            }
            finally
            {
                lock (m_lock)
                {
                    m_clients.Remove(stream);
                }
            }
        }

        private void Handle(string message)
        {
            if (message.StartsWith(ProcessIdTag))
            {
                message = message.Substring(message.IndexOf('\n') + 1);
            }
            int colon = message.IndexOf(':');
            string word = colon < 0 ? message : message.Substring(0, colon);
            string[] lines = colon < 0 ? new string[0] : message.Substring(colon + 1).Split('\n', StringSplitOptions.RemoveEmptyEntries);
            bool changed = false;
            lock (m_lock)
            {
                if (word == "PLAYLIST_STATUS" || word == "PLAYLIST_STATUS_ONCE")
                {
                    foreach (string[] pair in lines.Select(line => line.Split('=')).Where(pair => pair.Length == 2 && pair[0] == m_group))
                    {
                        changed |= Playlist != pair[1];
                        Playlist = pair[1];
                    }
                    if (changed)
                    {
                        m_log.WriteLine("Player " + m_id + " playlist: " + Playlist + (word == "PLAYLIST_STATUS_ONCE" ? " (once)" : ""));
                    }
                }
                else if (word != "PLAYER_STATUS")
                {
                    string[] mine = lines.Select(line => line.Split('=')).FirstOrDefault(target => target[0] == m_id);
                    if (mine == null)
                    {
                        return;
                    }
                    m_log.WriteLine("Player " + m_id + " control: " + word + ":" + string.Join("=", mine));
                    int value = mine.Length == 2 && int.TryParse(mine[1], out int n) ? n : AutoLevel;
                    changed = true;
                    switch (word)
                    {
                        case "PLAYER_SET_BRIGHTNESS": Brightness = value; m_brightnessMode = "Editor"; break;
                        case "PLAYER_RESTORE_BRIGHTNESS": Brightness = AutoLevel; m_brightnessMode = "Auto"; break;
                        case "PLAYER_SET_VOLUME": Volume = value; m_volumeMode = "Editor"; break;
                        case "PLAYER_RESTORE_VOLUME": Volume = AutoLevel; m_volumeMode = "Auto"; break;
                        case "PLAYER_PLAYBACK_PLAY":
                        case "PLAYER_PLAYBACK_RESTART": Playback = "Playing"; break;
                        case "PLAYER_PLAYBACK_PAUSE": Playback = "Paused"; break;
                        case "PLAYER_PLAYBACK_STOP": Playback = "Stopped"; break;
                        default: changed = false; break;
                    }
                }
            }
            if (changed)
            {
                SendStatus();
            }
        }

        private void SendStatus()
        {
            lock (m_lock)
            {
                foreach (string status in new[] { m_id + ",OK," + Playlist,
                    m_id + ",INFO," + Brightness + "," + m_brightnessMode + "," + Volume + "," + m_volumeMode + "," + Playback })
                {
                    byte[] text = Encoding.ASCII.GetBytes("PLAYER_STATUS:" + status);
                    byte[] frame = BitConverter.GetBytes((ushort)text.Length).Concat(text).ToArray();
                    foreach (NetworkStream client in m_clients.ToList())
                    {
                        try
                        {
                            client.Write(frame);
                        }
                        catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                        {
                            m_clients.Remove(client);
                        }
                    }
                    try
                    {
                        m_udp.Send(text, text.Length, new IPEndPoint(LoopbackBroadcast, UdpPort));
                    }
                    catch (SocketException)
                    {
                        // No editor hears it this time.
                    }
                }
            }
        }
    }
}
