/*
 * Shows a live screen feed from a remote player and lets the user tune it. The constructor reads
 * connection data from override.xml beside the executable, or else from command-line flags, and
 * exits if a required value is missing. A one-shot two-second timer then opens an RSClient stream.
 * Every finish of that stream, failed or not, calls startConnection again, so the window keeps
 * reconnecting. Frames arrive on the UI thread and replace the image. Settings buttons and window
 * resizes push changes into the running stream through the same client, and the settings are saved
 * on close.
 */
using System.IO;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml;
using BraraRia.Classes;
using RemoteScreen;

namespace RemoteScreenViewer;
public partial class MainWindow : Window
{

    private string playerName = "";
    private string playerId = "";
    private string server = "";
    /// <summary>
    /// Player control port, used only for restart requests; 0 hides the player-control button.
    /// </summary>
    private int port;
    /// <summary>
    /// Remote screen port; 0 makes the constructor exit.
    /// </summary>
    private int portRS;
    /// <summary>
    /// Size sent with each screenshot request: 0 in full mode, otherwise the scroll viewport's size
    /// truncated to whole pixels.
    /// </summary>
    private int maxWidth;
    private int maxHeight;
    /// <summary>
    /// Width in device-independent pixels that the settings panel slides open to.
    /// </summary>
    private const int SettingsWidth = 150;
    /// <summary>
    /// Records the direction of the last slide animation; it flips when the slide starts, not when
    /// it ends.
    /// </summary>
    private bool settingsVisible = false;

    private CSettings settings = new CSettings();
    /// <summary>
    /// Starts true so no radio button handler acts until SettingsToControls has copied the settings
    /// into the controls; it is set true again whenever code, not the user, changes them.
    /// </summary>
    private bool ignoreChanges = true;
    /// <summary>
    /// Replaced on every connection attempt and null before the first one, hence the null checks in
    /// the handlers.
    /// </summary>
    private RSClient client;

    /// <summary>
    /// One-shot: its Tick stops it, and startConnection starts it again for each attempt.
    /// </summary>
    private DispatcherTimer connectionTimer = new DispatcherTimer();
    /// <summary>
    /// Fires once, 15 seconds after an attempt starts, to warn if the window is still connecting.
    /// </summary>
    private DispatcherTimer connectionWarningTimer = new DispatcherTimer();

    /// <summary>
    /// Win32 ids; WndProc uses only WM_SIZING and WM_EXITSIZEMOVE.
    /// </summary>
    private const int WM_SYSCOMMAND = 0x112;
    private const int WM_SIZING = 0x214;
    private const int WM_EXITSIZEMOVE = 0x0232;

    private const int SC_MAXIMIZE = 0xF030;
    private const int SC_RESTORE = 0xF120;
    private const int SC_MINIMIZE = 0xF020;

    /// <summary>
    /// True from the first WM_SIZING of a drag until WM_EXITSIZEMOVE.
    /// </summary>
    private static bool resizing;
    /// <summary>
    /// Pending request to send the viewport size to the stream. A mode change, the end of a
    /// drag-resize, or maximize/restore sets it, and Window_LayoutUpdated clears it once a client
    /// exists.
    /// </summary>
    private bool resized;

    public Logger m_logger;

    public MainWindow()
    {
        LoggerOps Ops = new LoggerOps();
        // Log files go in a logs subfolder of the folder FindAcquireFolder returns, with a new
        // file each day.
        Ops.logDir = Acquire.Utils.FindAcquireFolder(true) + "logs\\";
        Ops.registryPath = @"Software\MiveDor\BraraRia\";
        Ops.registryCurrentLogFileName = "CurrentRemoteScreenLogFileDate";
        Ops.newFilePerDay = true;
        Ops.logPID = false;
        this.m_logger = new Logger(ref Ops);
        this.m_logger.Log(Logger.LOG_GENERIC_INFO, "App started");
        // When override.xml exists beside the executable, the command-line flags are ignored
        // entirely.
        string overridePath = System.IO.Path.GetDirectoryName(Environment.ProcessPath) + "\\override.xml";
        if (System.IO.File.Exists(overridePath))
        {
            XmlDocument overrideConfig = new XmlDocument();
            // A load or parse failure is swallowed and leaves the fields unset, so the
            // missing-data check below exits.
            try
            {
                overrideConfig.Load(overridePath);
                // Values are read only if the root element is named overrides; otherwise every
                // field stays empty or 0.
                XmlElement setupData = overrideConfig["overrides"];
                if (setupData != null)
                {
                    playerName = Acquire.XmlHelper.GetValue(setupData, "playername", "");
                    playerId = Acquire.XmlHelper.GetValue(setupData, "playerid", "");
                    server = Acquire.XmlHelper.GetValue(setupData, "server", "");
                    // The XML key port fills portRS and playerport fills port, matching the -p and
                    // -pp flags.
                    portRS = Acquire.XmlHelper.GetValue(setupData, "port", 0);
                    port = Acquire.XmlHelper.GetValue(setupData, "playerport", 0);
                }
            }
            catch
            {
            }
        }
        else
        {
            // Index 0 is the executable path, and each flag takes the next argument; i <
            // args.Length - 1 skips a flag with nothing after it. Example: "-n Lobby -s host1 -p
            // 1970" gives playerName "Lobby", server "host1", portRS 1970 and port 0. A repeated
            // flag keeps its last value.
            var args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-n" && i < args.Length - 1)
                {
                    playerName = args[i + 1];
                }
                if (args[i] == "-i" && i < args.Length - 1)
                {
                    playerId = args[i + 1];
                }
                if (args[i] == "-s" && i < args.Length - 1)
                {
                    server = args[i + 1];
                }
                if (args[i] == "-p" && i < args.Length - 1)
                {
                    portRS = Int32.Parse(args[i + 1]);
                }
                if (args[i] == "-pp" && i < args.Length - 1)
                {
                    port = Int32.Parse(args[i + 1]);
                }
            }
        }
        this.m_logger.Log(Logger.LOG_GENERIC_INFO, "PlayerName = " + playerName);
        this.m_logger.Log(Logger.LOG_GENERIC_INFO, "PlayerId = " + playerId);
        this.m_logger.Log(Logger.LOG_GENERIC_INFO, "Server = " + server);
        this.m_logger.Log(Logger.LOG_GENERIC_INFO, "Port = " + port);
        this.m_logger.Log(Logger.LOG_GENERIC_INFO, "PortRS = " + portRS);
        // The player port is optional; only name, id, server and the remote screen port are
        // required. The exit happens before InitializeComponent, so no window is shown.
        if (string.IsNullOrEmpty(playerName) ||
            string.IsNullOrEmpty(playerId) ||
            string.IsNullOrEmpty(server) ||
            portRS == 0)
        {
            this.m_logger.Log(Logger.LOG_GENERIC_ERROR, "Invalid\\server  data");
            this.m_logger.Log(Logger.LOG_GENERIC_INFO, "App closed");
            Environment.Exit(0);
        }
        this.InitializeComponent();

        lblName.Content = playerName;
        lblAddress.Content = server + ":" + portRS;
        // Sets resized, but nothing is sent until a client exists.
        setFullMode(settings.fullMode);
        SettingsToControls();
        // The panel starts collapsed, matching settingsVisible being false.
        svSettings.Width = 0;

        connectionTimer.Interval = TimeSpan.FromSeconds(2);
        connectionTimer.Tick += ConnectionTimer_Tick;

        connectionWarningTimer.Interval = TimeSpan.FromSeconds(15);
        connectionWarningTimer.Tick += ConnectionWarningTimer_Tick;

        btnPlayerControl.Visibility = port > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Hidden first so that startConnection sees it hidden and sets the first message and the
        // spinner.
        grdConnecting.Visibility = Visibility.Hidden;
        startConnection(false);
    }

    /// <summary>
    /// After a repeated failure the overlay is already visible, so only the timers restart and the
    /// spinner keeps turning. The restart message appears only when the overlay is shown anew, e.g.
    /// after frames had been arriving.
    /// </summary>
    private void startConnection(bool restart)
    {
        this.m_logger.Log(Logger.LOG_GENERIC_INFO, "Starting connection");
        if (grdConnecting.Visibility != Visibility.Visible)
        {
            imgOutput.Source = null;
            lblConnecting.Content = restart ? "Connection lost. Reconnecting." : "Connecting.";
            lblWarning.Text = "";
            grdConnecting.Visibility = Visibility.Visible;
            DoubleAnimation animation = new DoubleAnimation();
            animation.From = 0;
            animation.To = 359;
            animation.Duration = TimeSpan.FromSeconds(2);
            animation.RepeatBehavior = RepeatBehavior.Forever;
            // The spinner runs until hideConnectingGrid replaces the animation with null.
            rndSpinner.BeginAnimation(RotateTransform.AngleProperty, animation);
        }
        connectionTimer.Start();
        connectionWarningTimer.Start();
    }

    private void hideConnectingGrid()
    {
        // Called for every frame, so after the first one this check makes it a no-op.
        if (grdConnecting.Visibility == Visibility.Visible)
        {
            rndSpinner.BeginAnimation(RotateTransform.AngleProperty, null);
            grdConnecting.Visibility = Visibility.Hidden;
            connectionWarningTimer.Stop();
        }
    }

    /// <summary>
    /// Stopped first so only one attempt runs. The onFinished callback schedules the next attempt
    /// and ignores its error flag, so a failed connect and any end of the stream both reconnect.
    /// RSClient waits up to the delay plus 10 seconds for each frame.
    /// </summary>
    private void ConnectionTimer_Tick(object? sender, EventArgs e)
    {
        connectionTimer.Stop();
        client = new RSClient(server, portRS, playerId, (code,msg) => {
            this.m_logger.Log(code, msg);
        });
        // Truncation drops the fraction, e.g. a 1203.6-wide viewport sends 1203.
        maxWidth = settings.fullMode ? 0 : (int)scrollOutput.ViewportWidth;
        maxHeight = settings.fullMode ? 0 : (int)scrollOutput.ViewportHeight;
        // Enums go as their ints, e.g. Quality.medium sends 50 and Speed.fast a 100 ms delay; true
        // asks for a continuous stream.
        client.GetScreenshot(settings.allScreens, maxWidth, maxHeight, (int)settings.quality, (int)settings.speed, true, OnScreenshotReceived, (error) => {
            startConnection(true);
        });
    }

    private void ConnectionWarningTimer_Tick(object? sender, EventArgs e)
    {
        connectionWarningTimer.Stop();
        // Does nothing if a frame arrived in the meantime.
        if (grdConnecting.Visibility == Visibility.Visible)
        {
            this.m_logger.Log(Logger.LOG_GENERIC_INFO, "Connection taking longer than expected");
            lblWarning.Text = "The connection is taking longer than expected.\nPlease ensure the Remote Screen project app is running on the player.";
        }
    }

    private void SettingsToControls()
    {
        // Guards the handlers below, which can fire as IsChecked is set.
        ignoreChanges = true;
        rbScreensMain.IsChecked = !settings.allScreens;
        rbScreensAll.IsChecked = settings.allScreens;
        rbQualityLow.IsChecked = (settings.quality == Quality.low);
        rbQualityMedium.IsChecked = (settings.quality == Quality.medium);
        rbQualityHigh.IsChecked = (settings.quality == Quality.high);
        rbQualityFull.IsChecked = (settings.quality == Quality.full);
        rbSpeedSlow.IsChecked = (settings.speed == Speed.slow);
        rbSpeedMedium.IsChecked = (settings.speed == Speed.medium);
        rbSpeedFast.IsChecked = (settings.speed == Speed.fast);
        rbSpeedFastest.IsChecked = (settings.speed == Speed.fastest);
        ignoreChanges = false;
    }

    private void setFullMode(bool full)
    {
        settings.fullMode = full;
        // Full mode shows both scrollbars and sends no size limit, while scaled mode hides them.
        // The tooltip names the mode a click switches to.
        if (settings.fullMode)
        {
            scrollOutput.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
            scrollOutput.HorizontalScrollBarVisibility = ScrollBarVisibility.Visible;
            btnScreenMode.ToolTip = "Scaled";
            btnScreenMode.Content = "\uE73F";
        }
        else
        {
            scrollOutput.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
            scrollOutput.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
            btnScreenMode.ToolTip = "Original Size";
            btnScreenMode.Content = "\uE740";
        }
        // The next layout pass sends the new limits, which are 0,0 in full mode.
        resized = true;
    }

    private void btnScreenMode_Click(object sender, RoutedEventArgs e)
    {
        setFullMode(!settings.fullMode);
    }


    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // The window handle exists only once the window is loaded, so the hook is added here
        // rather than in the constructor.
        nint hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        
        System.Windows.Interop.HwndSource? source = System.Windows.Interop.HwndSource.FromHwnd(hwnd);
        source.AddHook(WndProc);
    }

    /// <summary>
    /// Only sets flags and returns zero without setting handled, so every message still reaches
    /// normal processing.
    /// </summary>
    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WM_SIZING)
        {
            resizing = true;
        }
        // WM_EXITSIZEMOVE also ends a plain move; requiring resizing means only a drag that
        // resized the window sets resized.
        if (msg == WM_EXITSIZEMOVE && resizing)
        {
            resizing = false;
            resized = true;
        }
        return IntPtr.Zero;
    }

    private void Window_StateChanged(object sender, EventArgs e)
    {
        // Minimizing is ignored, so no size change goes out then.
        if (this.WindowState == WindowState.Maximized || this.WindowState == WindowState.Normal)
        {
            resized = true;
        }
    }


    private void Window_LayoutUpdated(object sender, EventArgs e)
    {
        // LayoutUpdated fires often, and the flag limits the send to once per change. Running
        // after layout means the viewport already has its new size. With no client the flag stays
        // set, and the size goes out on the first layout pass after a client exists.
        if (resized && client!=null)
        {
            resized = false;
            client.ChangeMaxSize(settings.fullMode ? 0 : (int)scrollOutput.ViewportWidth, settings.fullMode ? 0 : (int)scrollOutput.ViewportHeight);
        }
    }

    private void btnsettings_Click(object sender, RoutedEventArgs e)
    {
        DoubleAnimation animation = new DoubleAnimation();
        // Example: when closed it animates 0 to 150, when open 150 to 0. A click mid-slide
        // restarts from the far end rather than from the current width.
        animation.From = settingsVisible ? SettingsWidth : 0;
        animation.To = settingsVisible ? 0 : SettingsWidth;
        animation.Duration = TimeSpan.FromSeconds(0.25);
        svSettings.BeginAnimation(WidthProperty, animation);
        settingsVisible = !settingsVisible;
    }

    private void grdOutput_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (settingsVisible)
        {
            // The handler ignores its arguments, so nulls are passed.
            btnsettings_Click(null, null);
        }
    }

    private void rbScreens_Checked(object sender, RoutedEventArgs e)
    {
        // Both screen buttons share this handler and the value is read from rbScreensAll. A change
        // goes to the running stream now and to later requests through settings.
        if (!ignoreChanges)
        {
            bool bval = (bool)rbScreensAll.IsChecked;
            if (bval != settings.allScreens)
            {
                settings.allScreens = bval;
                client?.ChangeAllScreens(bval);
            }
        }
    }

    private void rbQualityClick(object sender, RoutedEventArgs e)
    {
        if (!ignoreChanges)
        {
            // Falls back to high if no button is checked; if more than one were checked, the last
            // check below would win. Example: Low gives 10, sent as QUALITY:10.
            Quality quality = Quality.high;
            if ((bool)rbQualityLow.IsChecked)
            {
                quality = Quality.low;
            }
            if ((bool)rbQualityMedium.IsChecked)
            {
                quality = Quality.medium;
            }
            if ((bool)rbQualityHigh.IsChecked)
            {
                quality = Quality.high;
            }
            if ((bool)rbQualityFull.IsChecked)
            {
                quality = Quality.full;
            }
            if (quality != settings.quality)
            {
                settings.quality = quality;
                client?.ChangeQuality((int)settings.quality);
            }
        }
    }

    private void rbSpeedClick(object sender, RoutedEventArgs e)
    {
        if (!ignoreChanges)
        {
            // Same scheme as quality, defaulting to fast; fastest is a 0 ms delay between frames.
            Speed speed = Speed.fast;
            if ((bool)rbSpeedSlow.IsChecked)
            {
                speed = Speed.slow;
            }
            if ((bool)rbSpeedMedium.IsChecked)
            {
                speed = Speed.medium;
            }
            if ((bool)rbSpeedFast.IsChecked)
            {
                speed = Speed.fast;
            }
            if ((bool)rbSpeedFastest.IsChecked)
            {
                speed = Speed.fastest;
            }
            if (speed != settings.speed)
            {
                settings.speed = speed;
                client?.ChangeDelay((int)settings.speed);
            }
        }
    }

    private void btnSave_Click(object sender, RoutedEventArgs e)
    {
        // Saves only while a frame is shown.
        if (imgOutput.Source != null && grdOutput.Visibility == Visibility.Visible)
        {
            // Renders what is on screen at its displayed size and 96 DPI, then JPEG-encodes it
            // before the dialog opens.
            RenderTargetBitmap rtb = new RenderTargetBitmap((int)imgOutput.ActualWidth, (int)imgOutput.ActualHeight, 96d, 96d, PixelFormats.Pbgra32);
            rtb.Render(imgOutput);

            BitmapFrame outputFrame = BitmapFrame.Create(rtb);
            JpegBitmapEncoder encoder = new JpegBitmapEncoder();
            encoder.Frames.Add(outputFrame);

            System.Windows.Forms.SaveFileDialog sfd = new System.Windows.Forms.SaveFileDialog();
            sfd.Filter = "JPeg Image|*.jpg";
            sfd.Title = "Save the Screenshot";
            sfd.ShowDialog();
            // Cancelling leaves FileName empty, so nothing is written; File.Create overwrites an
            // existing file.
            if (sfd.FileName != "")
            {
                using (FileStream ms = System.IO.File.Create(sfd.FileName))
                {
                    encoder.Save(ms);
                };
            }
        }
    }

    private void Window_Closed(object sender, EventArgs e)
    {
        this.m_logger.Log(Logger.LOG_GENERIC_INFO, "App closed");
        // Settings are saved only here.
        settings.Save();
    }

    private void btnPlayerControl_Click(object sender, RoutedEventArgs e)
    {
        // Restart connects on the UI thread, so the window waits while it connects. It targets the
        // player port, not portRS, and does nothing before the first client exists.
        PlayerControlPopup popup = new PlayerControlPopup(this, (tag) =>
        {
            if (tag == "PLAYER_RESTART")
            {
                client?.Restart(false, port);
            }
            if (tag == "PLAYER_FORCE_RESTART")
            {
                client?.Restart(true, port);
            }
        });
        popup.ShowRelativeTo((FrameworkElement)sender, true);
    }

    /// <summary>
    /// Raised on the UI thread for each frame; returning true keeps the continuous stream going.
    /// </summary>
    private bool OnScreenshotReceived(ref System.IO.MemoryStream memoryStream)
    {
        hideConnectingGrid();
        BitmapImage bitmapImage = new BitmapImage();
        bitmapImage.BeginInit();
        bitmapImage.StreamSource = memoryStream;
        // OnLoad decodes the whole stream at EndInit, so the MemoryStream is not needed
        // afterwards.
        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
        bitmapImage.EndInit();
        imgOutput.Source = bitmapImage;
        return true;
    }
}
