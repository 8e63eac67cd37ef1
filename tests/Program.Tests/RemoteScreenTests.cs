extern alias RemoteScreenViewer;

using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using BraraRia.Classes;
using Player;
using RemoteScreen;
using SkiaSharp;
using Xunit;
using ViewerSettings = RemoteScreenViewer::RemoteScreen.CSettings;

namespace Program.Tests
{
    /// <summary>
    /// Shares the collection with P2PSenderTests because both write a settings file beside the test
    /// program.
    /// </summary>
    [Collection("Settings beside the program")]
    public class RemoteScreenTests
    {
        private readonly StringWriter m_playerLog = new StringWriter();
        private readonly PlayerServer m_player;

        public RemoteScreenTests()
        {
            // The ports in use are read back from ScreenPort and ControlPort after Start.
            m_player = new PlayerServer("7", IPAddress.Loopback, 0, 0, m_playerLog);
            m_player.Start();
        }

        private RSClient NewClient(int port)
        {
            return new RSClient("127.0.0.1", port, "7", (code, msg) => { });
        }

        [Fact]
        public void AScreenshotArrivesFittingTheAskedSize()
        {
            var images = new BlockingCollection<byte[]>();
            var finished = new BlockingCollection<bool>();
            // Returning false after the first image ends the stream; the last callback gets the
            // error flag.
            NewClient(m_player.ScreenPort).GetScreenshot(false, 400, 300, 80, 0, false,
                (ref MemoryStream ms) => { images.Add(ms.ToArray()); return false; }, error => finished.Add(error));

            Assert.True(images.TryTake(out byte[] jpeg, 10000));
            using SKBitmap bitmap = SKBitmap.Decode(jpeg);
            // The picture keeps its shape within the asked 400 by 300 box: a 16:9 screen at 400
            // wide gives 225 high.
            Assert.Equal((400, 225), (bitmap.Width, bitmap.Height));
            Assert.True(finished.TryTake(out bool error, 10000));
            Assert.False(error);
        }

        [Fact]
        public void AChangeOfQualityTakesEffectOnTheNextScreenshot()
        {
            var sizes = new BlockingCollection<int>();
            RSClient client = NewClient(m_player.ScreenPort);
            client.GetScreenshot(false, 640, 360, 100, 200, true,
                (ref MemoryStream ms) => { sizes.Add((int)ms.Length); return sizes.Count < 6; }, error => { });

            Assert.True(sizes.TryTake(out int full, 10000));
            client.ChangeQuality(10);
            int low = full;
            // Frames already under way may still use the old quality, so up to four more are
            // allowed before the size must fall below half.
            for (int i = 0; i < 4 && low >= full / 2; i++)
            {
                Assert.True(sizes.TryTake(out low, 10000));
            }
            Assert.True(low < full / 2, "quality 10 " + low + " bytes, quality 100 " + full + " bytes");
        }

        [Fact]
        public void ARestartReachesThePlayersControlPort()
        {
            RSClient client = NewClient(m_player.ScreenPort);
            // true sends a forced restart and false a plain one, as the two log lines show.
            client.Restart(true, m_player.ControlPort);
            client.Restart(false, m_player.ControlPort);

            var watch = Stopwatch.StartNew();
            // Waits for the second message; the first was sent earlier and is checked afterwards.
            while (!m_playerLog.ToString().Contains("control: PLAYER_RESTART:7") && watch.ElapsedMilliseconds < 10000)
            {
                Thread.Sleep(20);
            }
            Assert.Contains("control: PLAYER_FORCE_RESTART:7", m_playerLog.ToString());
            Assert.Contains("control: PLAYER_RESTART:7", m_playerLog.ToString());
        }

        [Fact]
        public void ADroppedConnectionEndsTheStreamWithAnError()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var finished = new BlockingCollection<bool>();
            var logged = new ConcurrentQueue<string>();
            var client = new RSClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, "7", (code, msg) => logged.Enqueue(code + " " + msg));
            // Returning true keeps asking for frames, so only the dropped connection can end the
            // stream.
            client.GetScreenshot(false, 0, 0, 80, 0, true, (ref MemoryStream ms) => true, error => finished.Add(error));
            listener.AcceptTcpClient().Close();

            Assert.True(finished.TryTake(out bool error, 10000));
            Assert.True(error);
            // The error is logged under LOG_GENERIC_ERROR with the remote address.
            Assert.Contains(logged, line => line.StartsWith(Logger.LOG_GENERIC_ERROR + " Remote screen 127.0.0.1:"));
            listener.Stop();
        }

        [Fact]
        public void ViewSettingsAreKeptBesideTheProgram()
        {
            // The viewer keeps its settings beside the program, in the main module's path with
            // ".xml"; the file is deleted afterwards so it does not leak into other runs.
            string file = Path.ChangeExtension(Process.GetCurrentProcess().MainModule.FileName, "xml");
            try
            {
                var settings = new ViewerSettings();
                settings.allScreens = true;
                settings.fullMode = true;
                settings.quality = Quality.low;
                settings.speed = Speed.slow;
                settings.Save();

                var loaded = new ViewerSettings();
                Assert.Equal((true, true, Quality.low, Speed.slow), (loaded.allScreens, loaded.fullMode, loaded.quality, loaded.speed));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void LogLinesGoToTheLogFolder()
        {
            using var dir = new TempDir();
            var ops = new LoggerOps { logDir = dir.Path + "/", appName = "RemoteScreenViewer" };
            var logger = new Logger(ref ops);
            logger.Log(Logger.LOG_GENERIC_INFO, "App started");

            Assert.Contains("991|App started", File.ReadAllText(logger.currentLogFile()));
        }
    }
}
