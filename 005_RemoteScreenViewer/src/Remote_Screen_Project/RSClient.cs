using System.IO;
using System.Net.Sockets;
using System.Windows.Interop;
using System.Windows;

namespace RemoteScreen;

public enum Quality
{
    /// <summary>
    /// Sent to the service as the quality number, on the same 10–100 scale.
    /// </summary>
    low = 10,
    medium = 50,
    high = 80,
    full = 100
}
public enum Speed
{
    /// <summary>
    /// Milliseconds the service waits between frames of a continuous stream.
    /// </summary>
    slow = 1000,
    medium = 500,
    fast = 100,
    fastest = 0
}

/// <summary>
/// Client of a player's remote screen service. Requests and commands are frames of a 2-byte little-endian
/// length and ASCII text, as on the player's control port; each screenshot comes back as a 4-byte
/// little-endian length and the JPEG's bytes.
///   SCREENSHOT:&lt;player id&gt;,&lt;all screens 0|1&gt;,&lt;max width&gt;,&lt;max height&gt;,&lt;quality&gt;,&lt;delay ms&gt;,&lt;continuous 0|1&gt;
///   SIZE:&lt;w&gt;,&lt;h&gt;  SCREENS:&lt;0|1&gt;  QUALITY:&lt;q&gt;  DELAY:&lt;ms&gt;   (change a running stream)
/// A continuous stream sends a screenshot, waits the delay and sends the next until the client closes it;
/// otherwise one is sent. Restarts go to the player's control port as PLAYER_RESTART:&lt;id&gt; or
/// PLAYER_FORCE_RESTART:&lt;id&gt;.
/// </summary>
public class RSClient
{
    public const int DEFAULT_PORT = 1970;
    private const int TIMEOUT_MS = 10000;

    public delegate void LogCallback(ushort code, string msg);
    public delegate bool ScreenshotCallback(ref MemoryStream memoryStream);

    private readonly string m_server;
    private readonly int m_port;
    private readonly string m_playerId;
    private readonly LogCallback m_log;
    private readonly object m_sendLock = new object();
    private NetworkStream m_stream;

    public RSClient(string server, int port, string playerId, LogCallback log)
    {
        m_server = server;
        m_port = port;
        m_playerId = playerId;
        m_log = log;
    }

    /// <summary>
    /// Gets screenshots on a background thread, once or as a stream. Both callbacks are raised on the
    /// caller's dispatcher; the stream stops when onScreenshot returns false. onFinished(error) is called last.
    /// </summary>
    public void GetScreenshot(bool allScreens, int maxWidth, int maxHeight, int quality, int delay, bool continuous,
        ScreenshotCallback onScreenshot, Action<bool> onFinished)
    {
        // Captured on the calling thread. If it is null, for example when the caller is not a UI
        // thread, the callbacks run on the worker thread instead.
        SynchronizationContext context = SynchronizationContext.Current;
        string request = "SCREENSHOT:" + m_playerId + "," + (allScreens ? 1 : 0) + "," + maxWidth + "," + maxHeight + "," + quality + "," + delay + "," + (continuous ? 1 : 0);
        new Thread(() =>
        {
            bool error = false;
            try
            {
                using (var client = new TcpClient())
                {
                    // The wait between frames is added to the timeout so a long delay does not
                    // trip it; for example, slow (1000) gives 11000 ms. Math.Max keeps at least 10
                    // s for a negative delay.
                    client.ReceiveTimeout = Math.Max(TIMEOUT_MS, delay + TIMEOUT_MS);
                    client.Connect(m_server, m_port);
                    // Published so the Change* calls can write into the running stream from other
                    // threads.
                    m_stream = client.GetStream();
                    Send(m_stream, request);
                    bool more = true;
                    while (more)
                    {
                        byte[] length = new byte[4];
                        m_stream.ReadExactly(length);
                        // BitConverter uses the machine's byte order. A negative length throws
                        // here, which ends the stream as an error.
                        byte[] image = new byte[BitConverter.ToInt32(length, 0)];
                        m_stream.ReadExactly(image);
                        var memoryStream = new MemoryStream(image);
                        // Raise waits until the callback has run, so the next frame is read only
                        // after the current one is handled.
                        more = Raise(context, () => onScreenshot(ref memoryStream)) && continuous;
                    }
                }
            }
            catch (Exception e)
            {
                error = true;
                m_log?.Invoke(BraraRia.Classes.Logger.LOG_GENERIC_ERROR, "Remote screen " + m_server + ":" + m_port + ": " + e.Message);
            }
            // Cleared before onFinished, so changes sent after the stream has ended are dropped
            // quietly.
            m_stream = null;
            Raise(context, () => { onFinished?.Invoke(error); return true; });
        }) { IsBackground = true }.Start();
    }

    public void ChangeMaxSize(int maxWidth, int maxHeight)
    {
        SendChange("SIZE:" + maxWidth + "," + maxHeight);
    }

    public void ChangeAllScreens(bool allScreens)
    {
        SendChange("SCREENS:" + (allScreens ? 1 : 0));
    }

    public void ChangeQuality(int quality)
    {
        SendChange("QUALITY:" + quality);
    }

    public void ChangeDelay(int delay)
    {
        SendChange("DELAY:" + delay);
    }

    /// <summary>
    /// Asks the player, on its control port, to restart (or to restart by force).
    /// </summary>
    public void Restart(bool force, int playerPort)
    {
        try
        {
            using (var client = new TcpClient())
            {
                client.Connect(m_server, playerPort);
                Send(client.GetStream(), (force ? "PLAYER_FORCE_RESTART:" : "PLAYER_RESTART:") + m_playerId);
            }
            m_log?.Invoke(BraraRia.Classes.Logger.LOG_GENERIC_INFO, (force ? "Force restart" : "Restart") + " sent to " + m_server + ":" + playerPort);
        }
        catch (Exception e)
        {
            m_log?.Invoke(BraraRia.Classes.Logger.LOG_GENERIC_ERROR, "Restart " + m_server + ":" + playerPort + ": " + e.Message);
        }
    }

    private void SendChange(string change)
    {
        try
        {
            // Read into a local once, since the worker thread may set m_stream to null at any
            // moment.
            NetworkStream stream = m_stream;
            if (stream != null)
            {
                Send(stream, change);
            }
        }
        catch (Exception e)
        {
            m_log?.Invoke(BraraRia.Classes.Logger.LOG_GENERIC_ERROR, "Remote screen change: " + e.Message);
        }
    }

    private void Send(Stream stream, string text)
    {
        byte[] data = System.Text.Encoding.ASCII.GetBytes(text);
        // Keeps the length and text of concurrent sends together, so frames are never interleaved.
        lock (m_sendLock)
        {
            stream.Write(BitConverter.GetBytes((ushort)data.Length));
            stream.Write(data);
        }
    }

    private static bool Raise(SynchronizationContext context, Func<bool> callback)
    {
        if (context == null)
        {
            return callback();
        }
        bool result = false;
        // Send runs the callback synchronously, so result is already set when it returns.
        context.Send(_ => result = callback(), null);
        return result;
    }
}
