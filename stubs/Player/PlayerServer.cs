// Stand-in for a player's network side (see Program.cs).
// Frames from clients: a 2-byte little-endian length, then ASCII text. A screenshot goes back as a
// 4-byte little-endian length and the JPEG's bytes. The control port is PlayerControl's.

using System.Net;
using System.Net.Sockets;
using System.Text;
using SkiaSharp;

namespace Player
{
    public class PlayerServer
    {
        private const int ScreenWidth = 1920, ScreenHeight = 1080, Screens = 2;

        private readonly string m_id;
        private readonly TcpListener m_screenListener;
        private readonly TcpListener m_controlListener;
        private readonly TextWriter m_log;
        private readonly int m_udpPort;

        public int ScreenPort => ((IPEndPoint)m_screenListener.LocalEndpoint).Port;
        public int ControlPort => ((IPEndPoint)m_controlListener.LocalEndpoint).Port;
        public PlayerControl Control { get; }

        // group: the player's group, whose line in PLAYLIST_STATUS it plays; udpPort: where it hears and
        // sends broadcasts, 0 for the control port's number.
        public PlayerServer(string id, IPAddress address, int screenPort, int controlPort, TextWriter log, string group = "", int udpPort = 0)
        {
            m_id = id;
            m_screenListener = new TcpListener(address, screenPort);
            m_controlListener = new TcpListener(address, controlPort);
            m_log = TextWriter.Synchronized(log);
            m_udpPort = udpPort;
            Control = new PlayerControl(id, group, m_log);
        }

        public void Start()
        {
            m_screenListener.Start();
            m_controlListener.Start();
            Control.Start(m_udpPort > 0 ? m_udpPort : ControlPort);
            Accept(m_screenListener, ServeScreen);
            Accept(m_controlListener, stream => Control.Serve(stream, ReadFrame));
        }

        // Serves each client that connects on a thread of its own, until it goes away.
        internal static void Accept(TcpListener listener, Action<NetworkStream> serve)
        {
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() =>
                    {
                        using (client)
                        {
                            try
                            {
                                serve(client.GetStream());
                            }
                            catch (IOException)
                            {
                                // The client went away.
                            }
                        }
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private class ScreenRequest
        {
            public volatile bool allScreens;
            public volatile int maxWidth, maxHeight, quality, delay;
        }

        // SCREENSHOT:<id>,<all 0|1>,<max width>,<max height>,<quality>,<delay>,<continuous 0|1>, then changes.
        private void ServeScreen(NetworkStream stream)
        {
            string[] fields = Fields(ReadFrame(stream), "SCREENSHOT");
            if (fields == null || fields.Length != 7)
            {
                return;
            }
            var request = new ScreenRequest
            {
                allScreens = fields[1] == "1",
                maxWidth = int.Parse(fields[2]),
                maxHeight = int.Parse(fields[3]),
                quality = int.Parse(fields[4]),
                delay = int.Parse(fields[5]),
            };
            bool continuous = fields[6] == "1";
            m_log.WriteLine("Player " + m_id + " remote screen: " + (continuous ? "streaming" : "one screenshot"));
            if (continuous)
            {
                new Thread(() => ReadChanges(stream, request)) { IsBackground = true }.Start();
            }

            int frame = 0;
            do
            {
                byte[] jpeg = Draw(request, frame++);
                stream.Write(BitConverter.GetBytes(jpeg.Length));
                stream.Write(jpeg);
                Thread.Sleep(request.delay);
            }
            while (continuous);
        }

        private static void ReadChanges(NetworkStream stream, ScreenRequest request)
        {
            try
            {
                string change;
                while ((change = ReadFrame(stream)) != null)
                {
                    string[] f;
                    if ((f = Fields(change, "SIZE")) != null)
                    {
                        request.maxWidth = int.Parse(f[0]);
                        request.maxHeight = int.Parse(f[1]);
                    }
                    else if ((f = Fields(change, "SCREENS")) != null)
                    {
                        request.allScreens = f[0] == "1";
                    }
                    else if ((f = Fields(change, "QUALITY")) != null)
                    {
                        request.quality = int.Parse(f[0]);
                    }
                    else if ((f = Fields(change, "DELAY")) != null)
                    {
                        request.delay = int.Parse(f[0]);
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        // The screen (or all screens side by side), scaled down to fit the maximum size (0 = full size),
        // drawn with moving bands and encoded as a JPEG of the asked quality.
        private static byte[] Draw(ScreenRequest request, int frame)
        {
            int width = ScreenWidth * (request.allScreens ? Screens : 1);
            int height = ScreenHeight;
            if (request.maxWidth > 0 && request.maxHeight > 0)
            {
                double scale = Math.Min(1.0, Math.Min((double)request.maxWidth / width, (double)request.maxHeight / height));
                width = Math.Max(1, (int)(width * scale));
                height = Math.Max(1, (int)(height * scale));
            }
            using var bitmap = new SKBitmap(width, height);
            using (var canvas = new SKCanvas(bitmap))
            {
                using var paint = new SKPaint
                {
                    Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(width, height),
                        new[] { SKColors.DarkBlue, SKColors.Teal, SKColors.Orange }, SKShaderTileMode.Mirror)
                };
                canvas.DrawRect(0, 0, width, height, paint);
                using var band = new SKPaint { Color = SKColors.White.WithAlpha(160), IsAntialias = true };
                for (int i = 0; i < 12; i++)
                {
                    float x = (i * width / 12f + frame * 7) % width;
                    canvas.DrawCircle(x, height * (i + 1) / 13f, height / 20f + i, band);
                }
            }
            using SKData data = bitmap.Encode(SKEncodedImageFormat.Jpeg, request.quality);
            return data.ToArray();
        }

        // The comma-separated fields after "<name>:", or null when the text is another command.
        private static string[] Fields(string text, string name)
        {
            return text != null && text.StartsWith(name + ":") ? text.Substring(name.Length + 1).TrimEnd('\n').Split(',') : null;
        }

        private static string ReadFrame(Stream stream)
        {
            byte[] length = new byte[2];
            if (stream.ReadAtLeast(length, 2, false) < 2)
            {
                return null;
            }
            byte[] data = new byte[BitConverter.ToUInt16(length, 0)];
            stream.ReadExactly(data);
            return Encoding.ASCII.GetString(data);
        }
    }
}
