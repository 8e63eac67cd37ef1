/*
 * Runs the main editor window. It signs a user in and selects a project, then loads that project's
 * groups, overlays, playlists, schedule and shortcuts. After that it exchanges playlist and status
 * messages with players over either TCP or UDP. The constructor performs start-up in a fixed order
 * and ends the process with Environment.Exit(-1) whenever editing cannot continue, such as no
 * licence, an aborted sign-in, no project or a missing project folder. Network callbacks only
 * append raw message strings to a locked list. A BackgroundWorker loop drains that list one
 * message at a time, pushes UI work through the Dispatcher, and, whenever the list is empty, runs
 * timed checks for out-of-contact players and unset group playlists. Every save path goes through
 * SaveAll, which decides whether to prompt, writes each data set and prepares the player playlist
 * file for deploy-style callers.
 */
using BraraRia;
using BraraRia.Classes;
using BraraRia.Configuration;
using BraraRia.Playlist;
using BraraRia.Shared;
using TorriTro.Controls.Grouplist;
using TorriTro.Dialogues;
using TorriTro.Editors;
using TorriTro.ThirdParties;
using GalmeVex;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using static BraraRia.Configuration.CConfigs;
using static TorriTro.Controls.Grouplist.GrouplistCellControl;

namespace TorriTro
{
  public partial class AdvancedEditorMainWindow : Window
  {
    #region Members
    /// <summary>
    /// WM_SETTINGCHANGE and WM_COPYDATA are the standard Win32 message ids; the other values are
    /// matched against message ids or wParam in WndProc, or used as the wParam of the theme
    /// broadcast in btnTheme_Click.
    /// </summary>
    private const int WM_SETTINGCHANGE = 0x001A;
    private const int WM_COPYDATA = 0x004A;
    private const int WM_ACQUIRE_BROADCAST = 0x0464;
    private const int ACQUIRE_BROADCAST_SHUTDOWN = 1002;
    /// <summary>
    /// WndProc reloads themes only for THEME_CHANGED_WPFMODE, while btnTheme_Click broadcasts
    /// THEME_CHANGED_FROM_EDITOR, so this window's own broadcast does not trigger a second reload
    /// here.
    /// </summary>
    private const int THEME_CHANGED_WPFMODE = 1001;
    private const int THEME_CHANGED_FROM_EDITOR = 1000;
    /// <summary>
    /// Compared with CThemes.mode in WndProc: only in this mode do Windows setting-change messages
    /// cause the themes to be reloaded.
    /// </summary>
    private const int THEME_MODE_WINDOWS = 2;

    /// <summary>
    /// Null until the constructor loads the project's groups file; only this class can replace it.
    /// </summary>
    public CGroups? groups { get; private set; }
    public CUsers users;
    public CUser user;
    /// <summary>
    /// True when a default user let the editor start without credentials; btnNav_Click then demands
    /// a sign-in before the Users screen is shown, and clears the flag after one successful
    /// sign-in.
    /// </summary>
    private bool userEditLoginRequired;
    /// <summary>
    /// Runs BackgroundDoWork for the life of the process; it is started in the constructor before
    /// the TCP or UDP object exists, which is harmless because messages only arrive once one of
    /// them is created.
    /// </summary>
    private System.ComponentModel.BackgroundWorker backgroundWorker;
    /// <summary>
    /// FIFO queue of raw network messages: receiveStatusMessageData appends and
    /// BackgroundProcessNextMessage removes from the front, so messages are handled in arrival
    /// order.
    /// </summary>
    private List<string> MessageDataList = new List<string>();
    /// <summary>
    /// Every access to MessageDataList happens under this lock, because the network callback and
    /// the background loop touch the list independently.
    /// </summary>
    private readonly object MessageDataListLock = new object();
    /// <summary>
    /// Serialises SwitchPlaylist, which is reached from UI handlers and from Dispatcher.Invoke
    /// calls made by the background loop, so the live playlist and the send lists are updated as
    /// one step.
    /// </summary>
    private readonly object SwitchPlaylistLock = new object();
    /// <summary>
    /// Held while a control message is built and queued on the active transport.
    /// </summary>
    private readonly object PlayerControlLock = new object();
    /// <summary>
    /// Tick count of the last non-empty PLAYLIST_STATUS; in UDP mode the background loop takes the
    /// transmitter role once this is older than transmitCheckSecs.
    /// </summary>
    private int lastTransmitterStatusReceived = Environment.TickCount;
    /// <summary>
    /// Int32.MinValue means status-driven switching is never paused at start; SwitchPlaylist from
    /// the switcher moves it to now plus PausePlaylistSwitchOnPlayerStatusSecs, and until then
    /// player status only confirms the group's current live playlist.
    /// </summary>
    private int pausePlaylistSwitchOnPlayerStatusUntil = Int32.MinValue;
    /// <summary>
    /// Next due times in Environment.TickCount milliseconds; for example a frequency of 30 secs
    /// makes the first check due 30000 ms after the window is constructed.
    /// </summary>
    private int nextCheckOutOfContact = Environment.TickCount + (CConfigs.CheckOutOfContactFrequecySecs * 1000);
    private int nextCheckGroupActivePlaylists = Environment.TickCount + (CConfigs.CheckGroupActivePlaylistsFrequecySecs * 1000);
    /// <summary>
    /// Both values are passed, quoted with QuoteArg, as arguments to the PLUS Network and Manual
    /// deployment tools.
    /// </summary>
    private string ACQUsername = "";
    private string ACQPassword = "";
    /// <summary>
    /// When non-empty, Window_Closing shows it as an error and skips the save prompt.
    /// </summary>
    private string _criticalError = "";
    private CConfigs configs;
    public CEventKeyboardShortcuts eventKeyboardShortcuts;
    public AlertsEditorManager alertsManager;
    public COverlays overlays;
    private CPlaylistGroups? playlistGroups;
    private CMediaDownscaler mediaDownscaler;
    /// <summary>
    /// Set from the project selector; a null result ends the process, so later code treats it as
    /// present.
    /// </summary>
    private ProjectData? _projectData = null;
    /// <summary>
    /// Number of .exe files in the project's helper folder; a non-zero count adds a line to
    /// getProWarningSummary for non-Pro licences.
    /// </summary>
    private int projectAppCount = 0;
    /// <summary>
    /// Only one transport is created, chosen by groups.tcpMode; the other stays null, which is why
    /// later code checks tcpMode or null before using either.
    /// </summary>
    private UDP udp;
    private TCP tcp;
    public BraraRia.Classes.Logger m_logger;
    public Acquire.Licence m_licence;
    public ThirdPartySettings thirdPartySettings;
    public BraraRia.Classes.ThirdPartExporter? thirdPartyExporter;
    /// <summary>
    /// Fires hourly; LicenceTimer_Tick decides whether a full licence check is due.
    /// </summary>
    private System.Windows.Forms.Timer m_licenceTimer = new System.Windows.Forms.Timer();
    private BraraRia.Classes.CSchedule? m_schedule;
    private BraraRia.Shared.CUpdates? m_updates;
    /// <summary>
    /// Fires first after 1000 ms and then daily; only started for admins.
    /// </summary>
    private System.Windows.Forms.Timer m_updatesTimer = new System.Windows.Forms.Timer();
    public CRemoteScreenManager? m_RSManager;
    public string AppName;
    public Acquire.P2P pointToPoint;
    #endregion
    #region Constructuctor

    /// <summary>
    /// Performs the whole start-up in order: logger, configs, command-line switches, UI, licence,
    /// users and sign-in, project selection, project paths and folders, the sync-file claim, data
    /// loading, networking, screens and optional features. The order matters: users must be loaded
    /// before any sign-in dialog, and the project paths in CConfigs must be set before groups,
    /// playlists and screens read them. Any step that makes editing impossible ends the process
    /// with exit code -1.
    /// </summary>
    public AdvancedEditorMainWindow()
    {
      // Must be before others e.g. m_Schedule creation so log shows ok
      AppName = Acquire.Utils.GetAppName(Acquire.Utils.AppType.TorriTro);
      string error = "";
      string acquireFolder = Acquire.ExternalEvents.findAcquireFolder();
      var loggerOps = new BraraRia.Classes.LoggerOps();
      // The Acquire folder path is concatenated directly with the subfolder name, so it is
      // expected to end with a separator.
      loggerOps.logDir = acquireFolder + "logs\\";
      loggerOps.registryPath = Registry_PathBraraRia;
      loggerOps.newFilePerDay = false;
      loggerOps.debugMode = BraraRia.Shared.CShared.DebugMode;
      // The process id is only written to log lines in debug mode.
      loggerOps.logPID = BraraRia.Shared.CShared.DebugMode;
      m_logger = new BraraRia.Classes.Logger(ref loggerOps);
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "* Editor starting up - initialising *");

      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Loading editor configs");
      // Configs are loaded before the switches are read and before the window state and project
      // paths are taken from CConfigs.
      BraraRia.Configuration.CConfigs.Load();

      // When checking licence called from installer we don't show ui
      string[] args = Environment.GetCommandLineArgs();
      // Stays empty unless the first argument is not one of the recognised switches, in which case
      // it becomes the project id that is passed to the project selector.
      string projectId = "";
      // Only args[1] is inspected, since GetCommandLineArgs puts the program path in args[0]; each
      // recognised switch performs one task and exits with 0 on success or 1 on failure before any
      // window is created.
      if (args.Length > 1)
      {
        if (args[1] == "CHECKLICENCE")
        {
          Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Checking licnece from from cmd switch...");
          // The callback maps the licence's error flag to the error or info log code, so licence
          // messages reach the same log file.
          Acquire.Licence licence = new Acquire.Licence(Acquire.Licence.ApplicationType.Editor, (bool error, string msg) =>
          {
            Log(error ? BraraRia.Classes.Logger.LOG_GENERIC_ERROR : BraraRia.Classes.Logger.LOG_GENERIC_INFO, msg);
          });
          string licenceReason = "";
          Environment.Exit(licence.CheckLicence(ref licenceReason) ? 0 : 1);
        }
        else if (args[1] == "INSTALLLICENCE")
        {
          Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Installing licence from cmd switch...");
          Acquire.Licence licence = new Acquire.Licence(Acquire.Licence.ApplicationType.Editor, (bool error, string msg) =>
          {
            Log(error ? BraraRia.Classes.Logger.LOG_GENERIC_ERROR : BraraRia.Classes.Logger.LOG_GENERIC_INFO, msg);
          });
          Environment.Exit(licence.InstallLicence(Acquire.Utils.GetAppName(Acquire.Utils.AppType.TorriTro)) ? 0 : 1);
        }
        else if (args[1] == "INSTALLFEATURES")
        {
          Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Installing features from cmd switch...");
          Acquire.Licence licence = new Acquire.Licence(Acquire.Licence.ApplicationType.Editor, (bool error, string msg) =>
          {
            Log(error ? BraraRia.Classes.Logger.LOG_GENERIC_ERROR : BraraRia.Classes.Logger.LOG_GENERIC_INFO, msg);
          });
          Environment.Exit(licence.InstallFeatures(Acquire.Utils.GetAppName(Acquire.Utils.AppType.TorriTro)) ? 0 : 1);
        }
        else if (args[1] == "PREVIS")
        {
          bool ok = BraraRia.Classes.CVisualisation.RunPrevisStandAlone();
          Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Running previs from cmd switch: " + (ok ? "Success" : "Fail"));
          Environment.Exit(ok ? 0 : 1);
        }
        else
        {
          // Any other first argument is taken as a project id to preselect in the project
          // selector.
          projectId = args[1];
        }
      }

      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Initialising");
      // Named controls such as BusyPanel and the screens exist only after InitializeComponent.
      InitializeComponent();

      // Stretch busy panel over the whole window
      BusyPanel.HorizontalAlignment = HorizontalAlignment.Stretch;
      BusyPanel.VerticalAlignment = VerticalAlignment.Stretch;
      // NaN sizes make WPF auto-size the panel, so together with Stretch it covers the whole
      // window.
      BusyPanel.Width = Double.NaN;
      BusyPanel.Height = Double.NaN;
      // An empty text collapses the busy panel (see SetBusyPanel).
      SetBusyPanel("");

      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Creating licence checker");
      // Kept for the whole session so that the hourly timer can recheck the same licence object.
      m_licence = new Acquire.Licence(Acquire.Licence.ApplicationType.Editor, (bool error, string msg) =>
      {
        Log(error ? BraraRia.Classes.Logger.LOG_GENERIC_ERROR : BraraRia.Classes.Logger.LOG_GENERIC_INFO, msg);
      });

      // Restore window state/pos
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Applying window state");
      // A saved minimised state is restored as Normal so that the window is not hidden at start.
      WindowState = BraraRia.Configuration.CConfigs.windowState;
      if (WindowState == WindowState.Minimized)
        WindowState = WindowState.Normal;
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Applying window position");
      // The saved area is applied only when both dimensions are positive; otherwise the XAML size
      // and startup location are kept.
      if ((BraraRia.Configuration.CConfigs.windowArea.Width > 0) && (BraraRia.Configuration.CConfigs.windowArea.Height > 0))
      {
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = BraraRia.Configuration.CConfigs.windowArea.X;
        Top = BraraRia.Configuration.CConfigs.windowArea.Y;
        Width = BraraRia.Configuration.CConfigs.windowArea.Width;
        Height = BraraRia.Configuration.CConfigs.windowArea.Height;
      }

      // Themes
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Applying themes");
      BraraRia.CThemes.load(null);
      BraraRia.CThemes.setTheme(this);
      BraraRia.CThemes.setToggleButton(btnTheme);

      // initial screens
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Setting screens");
      PlaylistEditor.Visibility = Visibility.Visible;
      PlayerStatus.Visibility = Visibility.Hidden;
      PlaylistSwitcher.Visibility = Visibility.Hidden;
      UserList.Visibility = Visibility.Hidden;

      // Check for Licence and show feasures
      CheckLicence();
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, m_licence.IsPro() ? "Pro Licence" : "Core Licence");
      // The trial warning, with the days remaining, is shown on every start-up.
      if (m_licence.IsTrial())
      {
        Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Trial Licence");
        BraraRia.Dialogues.HintBox.Show("You have a trial licence for " + AppName + ".\n\nThis is due to expire in " + m_licence.DaysRemaining().ToString() + " days.\n\nPlease contact your reseller to purchase a full version.",
                                                "Trial Licence", MessageBoxButton.OK, MessageBoxImage.Warning,
                                                 null, "Continue", "", "", false);
      }
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Setting title");
      this.Title = AppName + (m_licence.IsPro() ? " - Pro Edition" : " - Core Edition");
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Setting banner");
      banner.ThemeChanged();
      banner.SetText(m_licence.IsTrial(), m_licence.DaysRemaining());

      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Setting licence timer");
      m_licenceTimer.Tick += new EventHandler(LicenceTimer_Tick);
      m_licenceTimer.Interval = 3600000; // check each hour, but only do stuff each day
      m_licenceTimer.Start();

      string AdvancedSharedFolder = Acquire.ExternalEvents.findAdvancedSharedFolder();
      if (!String.IsNullOrEmpty(AdvancedSharedFolder))
      {
        Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Shared Folder: " + AdvancedSharedFolder);
      }

      //Load shared users before any login dialogue
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Loading users");
      // Users must be loaded before login, because the dialog's verify callback looks credentials
      // up in this collection.
      users = new CUsers();
      users.load(null);
      if (!File.Exists(users.fileName()))
      {
        Log(BraraRia.Classes.Logger.LOG_GENERIC_ERROR, "ERROR: File not found '" + users.fileName() + "' [1]");
      }
      else
      {
        Log(BraraRia.Classes.Logger.LOG_GENERIC_ERROR, "Users loaded from: " + System.IO.Path.GetDirectoryName(users.fileName()));
      }

      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Logging in");
      // Check for a defaultUser that allows access without login
      user = users.defaultUserOnly();
      // A default user skips the start-up sign-in, but the flag still forces credentials before
      // user profiles can be edited.
      userEditLoginRequired = user != null;
      if (user == null)
      {
        // User login is in database and requires security calcs.  DB thread later
        user = login("Sign in to " + AppName, null);
        if (user == null)
        {
          // user has aborted so quit
          Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "* Editor closing down *");
          Environment.Exit(-1);
          return;
        }
      }
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, user.name + " signed in (" + user.levelName() + ")");
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Creating default project if required");
      // The default project must exist or be creatable; otherwise the editor exits with only a
      // warning.
      if (!GalmeVex.CDatabaseUtils.CreateDefaultProject(true))
      {
        // User must know what they are doing if default project has been deleted
        // so not going to produce an error message
        BraraRia.Dialogues.HintBox.Show("Could not create default project at this time.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, "", "", "", "", false);
        Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "* Editor closing down *");
        Environment.Exit(-1);
      }

      // PERFORMANCE WARNING - nothing in ThirdPartySettings must be slow to create e.g. internet calls
      thirdPartySettings = new ThirdPartySettings();

      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Selecting project");
      ProjectManagement.ProjectSelector projectSelector = new ProjectManagement.ProjectSelector();
      string reason = "";
      _projectData = projectSelector.ShowGetProject(null, "Select your player project", projectId,
          user.getProjectManagementAllowed(), user.name, m_licence.IsPro(), ref reason, (project) =>
          {
            thirdPartySettings.AddExportFiles(project.mediaRoot);
          });
      // Without a project nothing else can be set up, so the process exits.
      if (_projectData == null)
      {
        BraraRia.Dialogues.HintBox.Show("No project selected. Please try again.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, "", "", "", "", false);
        Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "* Editor closing down *");
        Environment.Exit(-1);
      }
      if (!String.IsNullOrEmpty(reason))
      {
        Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Project Selector: " + reason);
      }
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Setting user label");
      banner.lblUser.Content = user.displayName();
      banner.lblVersion.Content = "v" + System.Diagnostics.Process.GetCurrentProcess().MainModule.FileVersionInfo.FileVersion;

      // NB possible exceptions if folder does not exist, non accessible etc.
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Getting project app (helper) count from: " + _projectData.helperRoot);
      // The helper folder may be missing or inaccessible; the catch leaves projectAppCount at 0,
      // so no project-app warning is produced.
      try
      {
        var projectApps = new List<string>(Directory.EnumerateFiles(_projectData.helperRoot, "*.exe"));
        projectAppCount = projectApps.Count;
      }
      catch (Exception) { Log(BraraRia.Classes.Logger.LOG_GENERIC_ERROR, "Getting project app (helper) count"); }

      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Creating udp message worker");
      // Started before any transport exists; the loop only checks timers until messages arrive,
      // and its checks test groups and the transports for null.
      backgroundWorker = new System.ComponentModel.BackgroundWorker();
      backgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(BackgroundDoWork);
      backgroundWorker.RunWorkerAsync();

      // Database is checked to be queried OK by login
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Database details: " + CDatabaseUtils.GetDatabaseDetails());

      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Setting project variables...");
      // After login so won't clash with all the default ones, before init so they are availible in init
      // Add project specific stuff

      // Setup common strings used all over
      BraraRia.Configuration.CConfigs.projectMediaRoot = _projectData.mediaRoot;
      BraraRia.Configuration.CConfigs.projectName = _projectData.name;
      BraraRia.Configuration.CConfigs.projectId = _projectData.ID;
      BraraRia.Configuration.CConfigs.projectGUID = _projectData.GUID;
      BraraRia.Configuration.CConfigs.projectXMLDir = BraraRia.Configuration.CConfigs.projectMediaRoot + BraraRia.Configuration.CConfigs.xmlFolder;
      BraraRia.Configuration.CConfigs.projectPlaylistDataDir = BraraRia.Configuration.CConfigs.projectMediaRoot + BraraRia.Configuration.CConfigs.playlistDataFolder;
      BraraRia.Configuration.CConfigs.projectTransitionsDir = BraraRia.Configuration.CConfigs.projectPlaylistDataDir + BraraRia.Configuration.CConfigs.transitionsFolder;
      BraraRia.Configuration.CConfigs.projectWidgetsDir = BraraRia.Configuration.CConfigs.projectPlaylistDataDir + BraraRia.Configuration.CConfigs.widgetsFolder;
      BraraRia.Configuration.CConfigs.projectMediaDir = BraraRia.Configuration.CConfigs.projectPlaylistDataDir + BraraRia.Configuration.CConfigs.mediaFolder;
      BraraRia.Configuration.CConfigs.projectTestCardsDir = BraraRia.Configuration.CConfigs.projectMediaDir + BraraRia.Shared.CShared.testCardsFolder;
      BraraRia.Configuration.CConfigs.projectBackupDir = BraraRia.Configuration.CConfigs.projectMediaRoot + BraraRia.Configuration.CConfigs.backupDir;
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Project name = " + _projectData.name);
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Project media root = " + BraraRia.Configuration.CConfigs.projectMediaRoot);
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Project id = " + BraraRia.Configuration.CConfigs.projectId);
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Project xml dir = " + BraraRia.Configuration.CConfigs.projectXMLDir);
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Project playlist data dir = " + BraraRia.Configuration.CConfigs.projectPlaylistDataDir);
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Project transitions dir = " + BraraRia.Configuration.CConfigs.projectTransitionsDir);
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Project widgets dir = " + BraraRia.Configuration.CConfigs.projectWidgetsDir);
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Project media dir = " + BraraRia.Configuration.CConfigs.projectMediaDir);
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Project test cards dir = " + BraraRia.Configuration.CConfigs.projectTestCardsDir);
      // Some of these will be father paths on project creation in database (i.e. a child folder of 2 or more)
      // so we make sure.
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Creating project folders if required");
      // CreateDirectory also creates missing parent folders and does nothing for existing ones;
      // one try covers all of them, so the first failure skips the remaining folders and
      // GetMissingProjectFolder then decides whether the editor can continue.
      try
      {
        Directory.CreateDirectory(BraraRia.Configuration.CConfigs.projectMediaRoot);
        Directory.CreateDirectory(BraraRia.Configuration.CConfigs.projectPlaylistDataDir);
        Directory.CreateDirectory(BraraRia.Configuration.CConfigs.projectTransitionsDir);
        Directory.CreateDirectory(BraraRia.Configuration.CConfigs.projectWidgetsDir);
        Directory.CreateDirectory(BraraRia.Configuration.CConfigs.projectMediaDir);
        Directory.CreateDirectory(BraraRia.Configuration.CConfigs.projectTestCardsDir);
        Directory.CreateDirectory(BraraRia.Configuration.CConfigs.projectMediaDir);
        Directory.CreateDirectory(BraraRia.Configuration.CConfigs.projectBackupDir);
      }
      catch (Exception ex)
      {
        Log(BraraRia.Classes.Logger.LOG_GENERIC_ERROR, "Failed to create dir: " + ex.Message);
      }

      // If we use media in the editors then the user needs to be able to select a project, and that project needs to be on the network
      string missingFolder = BraraRia.Configuration.CConfigs.GetMissingProjectFolder();
      if (!String.IsNullOrEmpty(missingFolder))
      {
        Log(BraraRia.Classes.Logger.LOG_GENERIC_ERROR, "Project folder does not exist: " + missingFolder);
        BraraRia.Dialogues.HintBox.Show("Unable to use project because the following critical folder could not be found.\n\n" + missingFolder,
                                   "Error", MessageBoxButton.OK, MessageBoxImage.Error, "", "", "", "", false);
        Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "* Editor closing down *");
        Environment.Exit(-1);
      }

      // Not project specific, and user specific
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Setting Acquire variables...");
      // These repository folders depend on the Acquire folder, not on the project, and are shared
      // by all projects.
      BraraRia.Configuration.CConfigs.braraRiaPlayerDir = acquireFolder + BraraRia.Configuration.CConfigs.advancedPlayerFolder;
      BraraRia.Configuration.CConfigs.acquireTransitionsRepo = BraraRia.Configuration.CConfigs.braraRiaPlayerDir + BraraRia.Configuration.CConfigs.transitionsRepoFolder;
      BraraRia.Configuration.CConfigs.acquireWidgetsRepo = BraraRia.Configuration.CConfigs.braraRiaPlayerDir + BraraRia.Configuration.CConfigs.widgetsRepoFolder;
      BraraRia.Configuration.CConfigs.acquireTestCardsRepo = BraraRia.Configuration.CConfigs.braraRiaPlayerDir + BraraRia.Configuration.CConfigs.testCardsRepoFolder;
      BraraRia.Configuration.CConfigs.acquirePrevisDayDomesRepo = BraraRia.Configuration.CConfigs.braraRiaPlayerDir + BraraRia.Configuration.CConfigs.previsDayDomesRepoFolder;
      BraraRia.Configuration.CConfigs.acquirePrevisNightDomesRepo = BraraRia.Configuration.CConfigs.braraRiaPlayerDir + BraraRia.Configuration.CConfigs.previsNightDomesRepoFolder;
      BraraRia.Configuration.CConfigs.acquirePrevisCloudsRepo = BraraRia.Configuration.CConfigs.braraRiaPlayerDir + BraraRia.Configuration.CConfigs.previsCloudsRepoFolder;
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Acquire transitions repo = " + BraraRia.Configuration.CConfigs.acquireTransitionsRepo);
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Acquire widgets repo = " + BraraRia.Configuration.CConfigs.acquireWidgetsRepo);
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Acquire test cards repo = " + BraraRia.Configuration.CConfigs.acquireTestCardsRepo);
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Acquire day domes repo = " + BraraRia.Configuration.CConfigs.acquirePrevisDayDomesRepo);
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Acquire night domes repo = " + BraraRia.Configuration.CConfigs.acquirePrevisNightDomesRepo);
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Acquire clouds repo = " + BraraRia.Configuration.CConfigs.acquirePrevisCloudsRepo);
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Creating Acquire folders if required");
      // As above, one failure stops the rest of this block and is only logged.
      try
      {
        Directory.CreateDirectory(BraraRia.Configuration.CConfigs.braraRiaPlayerDir);
        Directory.CreateDirectory(BraraRia.Configuration.CConfigs.acquireTransitionsRepo);
        Directory.CreateDirectory(BraraRia.Configuration.CConfigs.acquireWidgetsRepo);
        Directory.CreateDirectory(BraraRia.Configuration.CConfigs.acquireTestCardsRepo);
        Directory.CreateDirectory(BraraRia.Configuration.CConfigs.acquirePrevisDayDomesRepo);
        Directory.CreateDirectory(BraraRia.Configuration.CConfigs.acquirePrevisNightDomesRepo);
        Directory.CreateDirectory(BraraRia.Configuration.CConfigs.acquirePrevisCloudsRepo);
      }
      catch (Exception ex)
      {
        Log(BraraRia.Classes.Logger.LOG_GENERIC_ERROR, "Failed to create dir: " + ex.Message);
      }

      // create a sync file that is used to notify other users that the project is being edited
      if (!user.isViewer())
      {
        CUser sync = new CUser(null);
        if (BraraRia.Classes.CUsers.GetSyncUser(projectMediaRoot + syncFile, sync))
        {
          if (sync.name != user.name)
          {
            Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Warning " + user.displayName() + " that " + sync.displayName() + " is currently editing project");
            if (BraraRia.Dialogues.HintBox.Show("This project is currently being edited by:\n\n" + sync.displayName() + "\n\nIf you proceed, you will take control and may overwrite any changes they've made.",
                                "Warning", MessageBoxButton.OKCancel, MessageBoxImage.Warning, "Continue", null, null, "Quit",
                                true) == MessageBoxResult.OK)
            {
              Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, user.displayName() + " has elected to take control of the project from " + sync.displayName());
            }
            else
            {
              Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, user.displayName() + " has elected not to take control of the project from " + sync.displayName());
              Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "* Editor closing down *");
              Environment.Exit(-1);
            }
          }
        }
        // Rewritten even when the same user already holds it, so the file always names the current
        // editor.
        BraraRia.Classes.CUsers.SetSyncUser(projectMediaRoot + syncFile, user);
      }

      // Any widgets without a thumbnail get a default one
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Create widget thumbnails if required");
      // Runs after the widgets repo folder was created above, so the enumeration finds an existing
      // folder or an empty one.
      var widgets = new List<string>(Directory.EnumerateFiles(BraraRia.Configuration.CConfigs.acquireWidgetsRepo, "*" + BraraRia.Utils.widgetExt));
      foreach (string widget in widgets)
      {
        // A thumbnail is generated from the widget's icon only when the widget file plus thumbExt
        // does not exist, so existing thumbnails are kept.
        if (!File.Exists(widget + BraraRia.Utils.thumbExt))
          BraraRia.Utils.thumbFromIcon(widget, widget);
      }

      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Load groups from: " + BraraRia.Configuration.CConfigs.projectXMLDir + "groups.xml");
      error = "";
      // Load errors are only logged; the groups object is still created and used from here on.
      groups = new BraraRia.Classes.CGroups(BraraRia.Configuration.CConfigs.projectXMLDir + "groups.xml", ref error);
      if (!String.IsNullOrEmpty(error))
      {
        Log(BraraRia.Classes.Logger.LOG_GENERIC_ERROR, "Group loading error: " + error);
      }
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Load overlays from: " + BraraRia.Configuration.CConfigs.projectXMLDir + "overlays.xml");
      error = "";
      overlays = new COverlays(BraraRia.Configuration.CConfigs.projectXMLDir + "overlays.xml");
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Load third parties from: " + BraraRia.Configuration.CConfigs.projectMediaRoot + BraraRia.Configuration.CConfigs.thirdPartiesFile);
      error = "";
      // Third-party settings are initialised against the loaded groups, so they must be loaded
      // after them.
      thirdPartySettings.Initialise(BraraRia.Configuration.CConfigs.projectMediaRoot + BraraRia.Configuration.CConfigs.thirdPartiesFile, groups, ref error);
      if (!String.IsNullOrEmpty(error))
      {
        Log(BraraRia.Classes.Logger.LOG_GENERIC_ERROR, "Group loading third parties: " + error);
      }

      // Captured now, before any save could clear it; together with the playlist checks below it
      // decides whether a save is forced at start-up.
      bool saveToNormalizeGroups = groups.saveRequired;
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Applying user groups");
      user.addProjectGroupNames(groups.getGroupNames());

      // Sync routine will select desired playlists when live playlists not set
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Check if group playlists have been set every " + BraraRia.Configuration.CConfigs.CheckGroupActivePlaylistsFrequecySecs.ToString() + " secs. Auto-select if not.");
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Check if PCs have contacted in every " + BraraRia.Configuration.CConfigs.CheckOutOfContactFrequecySecs.ToString() + " secs. If not contacted in for " + BraraRia.Configuration.CConfigs.OutOfContactSecs.ToString() + " secs, mark as out-of-contact.");
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "When user switches playlist pause status message playlist switching for " + BraraRia.Configuration.CConfigs.PausePlaylistSwitchOnPlayerStatusSecs.ToString() + " secs.");

      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Editing Project ID " + BraraRia.Configuration.CConfigs.projectId);
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, (groups.tcpMode ? "TCP" : "UDP") + " mode");

      // Both transports receive the same status callback, viewer flag and transmit/check
      // intervals; TCP also gets the groups, which the UDP constructor does not take.
      if (groups.tcpMode)
      {
        Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Creating TCP sender/listener: " +
             " port=" + BraraRia.Configuration.CConfigs.playerPort.ToString() +
             ". Transmit playlists every " + BraraRia.Configuration.CConfigs.transmitFrequencySecs.ToString() + " secs." +
             " Check for other transmitter editors every " + BraraRia.Configuration.CConfigs.transmitCheckSecs.ToString() + " secs");
        tcp = new TCP(groups, BraraRia.Configuration.CConfigs.playerPort,
                      new BraraRia.Classes.MessageDataCallback(receiveStatusMessageData), user.isViewer(),
                      BraraRia.Configuration.CConfigs.transmitFrequencySecs, BraraRia.Configuration.CConfigs.transmitCheckSecs, m_logger);
        Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "TCP sender/listener created");
      }
      else
      {
        Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Creating UPD sender/listener: " +
             " port=" + BraraRia.Configuration.CConfigs.playerPort.ToString() +
             ". Transmit playlists every " + BraraRia.Configuration.CConfigs.transmitFrequencySecs.ToString() + " secs." +
             " Check for other transmitter editors every " + BraraRia.Configuration.CConfigs.transmitCheckSecs.ToString() + " secs");
        udp = new UDP(BraraRia.Configuration.CConfigs.playerPort,
                      new BraraRia.Classes.UDP.MessageDataCallback(receiveStatusMessageData), user.isViewer(),
                      BraraRia.Configuration.CConfigs.transmitFrequencySecs, BraraRia.Configuration.CConfigs.transmitCheckSecs, m_logger);
        Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "UPD sender/listener created");
      }

      // Both stay false for viewers, so a viewer's start-up save is driven only by
      // saveToNormalizeGroups and the missing-playlist case.
      bool playlistsLoaded = false;
      bool playersHashDiffers = false;
      if (!user.isViewer())
      {
        Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Creating playlist groups");
        error = "";
        // playlistsLoaded is set by ref and stays false when no saved playlists were found.
        playlistGroups = new CPlaylistGroups(BraraRia.Configuration.CConfigs.projectXMLDir, groups, overlays, m_licence.IsPro(), ref error, ref playlistsLoaded);
        if (!String.IsNullOrEmpty(error))
        {
          Log(BraraRia.Classes.Logger.LOG_GENERIC_ERROR, "Playlist group creation error: " + error);
        }
        // Only a stored hash that differs counts; for example an empty stored hash gives false
        // even if groups exist.
        playersHashDiffers = (!String.IsNullOrEmpty(playlistGroups.playersHash) && playlistGroups.playersHash != groups.PlayersHash());
      }

      // The schedule, like the playlist groups and shortcuts, stays null for viewers; Modified and
      // the key handler check for null for this reason.
      if (!user.isViewer())
      {
        Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Creating schedule");
        error = "";
        m_schedule = new BraraRia.Classes.CSchedule(groups, user, playlistGroups, ref error);
        if (!String.IsNullOrEmpty(error))
        {
          Log(BraraRia.Classes.Logger.LOG_GENERIC_ERROR, "Schedule creation error: " + error);
        }
      }

      if (!user.isViewer())
      {
        Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Creating Event keyboard shortcuts");
        error = "";
        eventKeyboardShortcuts = new CEventKeyboardShortcuts(projectMediaRoot + "Never Send\\", this, ref error);
        if (!String.IsNullOrEmpty(error))
        {
          Log(BraraRia.Classes.Logger.LOG_GENERIC_ERROR, "Event keyboard shortcuts creation error: " + error);
        }
      }

      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Creating Alerts Manager");
      // Critical/fatal error to logger and maybe send alerts to status screen
      // For failures prior to Initialize of file data e.g. date format invalid
      // Can fail badly so will also use txt file log ouput
      alertsManager = new AlertsEditorManager(
                                             projectMediaRoot + alertsServersFile, projectMediaRoot + networkTargetsFile, projectMediaRoot + networkAlertsFile,
                                             AppName, user.name, this
                                            );

      // Save on some conditions only (i.e. if groups are different)
      if (groups.Count > 0)
      {
        if ((saveToNormalizeGroups || playersHashDiffers || !playlistsLoaded))
        {
          if (!playlistsLoaded)
          {
            Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Save required at start due to no playlists found");
          }
          if (playersHashDiffers)
          {
            Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Save required at start due to groups different from pne used to save playlists");
          }
          if (saveToNormalizeGroups)
          {
            Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Save required at start due to groups being edited in setup");
          }
          // promptForSave is true when no last-save file exists (for example on the first run);
          // prompt2 then stays empty and SaveAll saves without asking and returns Yes.
          bool promptForSave = !File.Exists(projectMediaRoot + BraraRia.Configuration.CConfigs.lastSaveFile);
          string prompt2 = "";
          if (promptForSave)
          {
            Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Saving without warning user as no previous save e.g. at 1st run");
          }
          else
          {
            // Prompt priority: missing playlists first, then a changed groups hash, otherwise a
            // groups edit made in setup.
            if (!playlistsLoaded)
            {
              prompt2 = "No playlists found. Would you like to save the default playlists and continue?";
            }
            else
            {
              if (playersHashDiffers)
              {
                prompt2 = "Groups have changed. Would you like to update playlists with the new groups?";
              }
              else
              {
                prompt2 = "Groups have changed. Apply changes to all files?";
              }
            }
          }
          // Start-up uses Yes/No buttons; any answer other than Yes, including declining to take
          // over from another editor, ends the process.
          if (SaveAll(CConfigs.SaveFrom.sfStart, prompt2, "Data Update Required") != MessageBoxResult.Yes)
          {
            Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "* Editor closing down *");
            Environment.Exit(-1);
          }
          if (!String.IsNullOrEmpty(prompt2))
          {
            Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "User " + user.displayName() + " confirm this warning: \"" + prompt2 + "\"");
          }
        }
      }

      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Initialising Status Screen");
      // The status screen is the only screen initialised for viewers; it gets no schedule.
      PlayerStatus.Initialize(this, GroupListScreen.GroupListType.gltStatus, groups, playlistGroups, null,
                                groups.cmsGroupListCellWidth, groups.cmsGroupListCellHeight);
      if (!user.isViewer())
      {
        Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Initialising Playlist Editor Screen");
        PlaylistEditor.Initialize(this, configs, groups, playlistGroups);
        Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Initialising Playlist Switcher Screen");
        PlaylistSwitcher.Initialize(this, GroupListScreen.GroupListType.gltSwitchPlaylist, groups, playlistGroups, m_schedule,
                                   groups.cmsGroupListCellWidth, groups.cmsGroupListCellHeight);
        // Only admins get the Users screen; other editors have the button collapsed.
        if (user.isAdmin())
        {
          Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Initialising Users Screen");
          UserList.Initialize(this, groups);
        }
        else
        {
          btnUsers.Visibility = Visibility.Collapsed;
        }
      }

      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Switching to Status Screen");
      // Raising Click runs btnNav_Click with btnStatus as the sender, which shows the status
      // screen; raising the event does not toggle the button, so IsChecked is set separately.
      btnStatus.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
      btnStatus.IsChecked = true;

      // Make read only if required
      if (user.isViewer())
      {
        Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Hiding buttons in Status Only mode");
        btnStatus.Visibility = Visibility.Collapsed;
        btnPlaylistSwitcher.Visibility = Visibility.Collapsed;
        btnPlaylists.Visibility = Visibility.Collapsed;
        btnUsers.Visibility = Visibility.Collapsed;
        btnSave.Visibility = Visibility.Collapsed;
        btnDeploy.Visibility = Visibility.Collapsed;
      }
      // With no groups there is nothing to save or deploy, so both buttons are disabled.
      btnSave.IsEnabled = groups.Count > 0;
      btnDeploy.IsEnabled = groups.Count > 0;

      // Further help in debugging
      if (BraraRia.Shared.CShared.DebugMode)
      {
        Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Showing version and pid in debug mode");
        Title += " (PID " + System.Diagnostics.Process.GetCurrentProcess().Id.ToString() + ")";
      }

      // Setup thirdpartexporter listeners etc. before they can export
      btnExport.Visibility = Visibility.Collapsed;
      // Export is available only to Pro admins, and the listener and button are enabled only when
      // the third-party id is allowed data access; SaveAll re-evaluates this after each save.
      if ((m_licence.IsPro()) && (user.isAdmin()))
      {
        thirdPartyExporter = new BraraRia.Classes.ThirdPartExporter(this, thirdPartySettings, groups, playlistGroups);
        if (thirdPartySettings.AllowedDataAccessAnyProject(BraraRia.Configuration.CConfigs.ThirdPartyId.idStreamDeck))
        {
          thirdPartyExporter.StartListener();
          btnExport.Visibility = Visibility.Visible;
        }
        // Export json will happen on quit or save
      }

      // New update available
      btnUpdate.Visibility = Visibility.Collapsed;
      if (user.isAdmin())
      {
        Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Creating updates checker in Admin mode");
        // The first check runs about a second after start-up; UpdatesTimer_Tick then resets the
        // interval to one day.
        m_updates = new BraraRia.Shared.CUpdates(m_licence.KeyNumber());
        m_updatesTimer.Tick += new EventHandler(UpdatesTimer_Tick);
        m_updatesTimer.Interval = 1000; // soon after start up
        m_updatesTimer.Start();  // External console log must be setup, so we wait til after
      }

      // Remote screens are managed only in TCP mode with a Pro licence, and use the helper folder
      // plus the status screen.
      if ((groups != null) && (groups.tcpMode) && (m_licence.IsPro()))
      {
        Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Creating remote screen manager");
        m_RSManager = new CRemoteScreenManager(_projectData.helperRoot, groups, PlayerStatus, user,
                                                new CRemoteScreenManager.LogCallback(Log));
      }

      // Setup Point/2/Point
      pointToPoint = new Acquire.P2P(acquireFolder, user);

      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "* Editor starting up  - complete *");
    }

    #endregion
    #region Events

    /// <summary>
    /// The window handle exists only once the source is initialised, so the message hook is added
    /// here. After that, every message to this window passes through WndProc. Advanced P2P is then
    /// started with the project GUID, user name and window handle, so it can post messages back to
    /// this window.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
      // Must be done for the legacy point/to/point
      base.OnSourceInitialized(e);
      // NB. We do our own using interop - not the managed class version - so we can have proper enums for WM_'s etc
      HwndSource source = HwndSource.FromHwnd(GetWindowHandle());
      source.AddHook(new HwndSourceHook(WndProc));

      if (pointToPoint.isAdvancedAvailable)
      {
        Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Running, and keeping alive, Advanced P2P");
        pointToPoint.Advanced_Run(projectGUID, user.name, (int)GetWindowHandle());
      }
    }

    /// <summary>
    /// Shows the sign-in dialog and returns the user that the verify callback last matched, or null
    /// when the dialog is not accepted. Each attempt in the dialog calls the callback, which
    /// overwrites _user, so the result is the user from the accepted attempt. With no owner
    /// (start-up, before the main window is shown) the dialog is centred on the screen instead.
    /// </summary>
    public BraraRia.Classes.CUser login(string prompt, Window owner)
    {
      BraraRia.Classes.CUser _user = null;

      // We still use the xml users if we move to database
      TorriTro.Dialogues.LoginDetails login = new TorriTro.Dialogues.LoginDetails("Sign in", prompt);
      if (owner != null)
      {
        login.Owner = owner;
        login.WindowStartupLocation = WindowStartupLocation.CenterOwner;
      }
      else
      {
        login.WindowStartupLocation = WindowStartupLocation.CenterScreen;
      }

      login.verifyCallback = (string UN, string PW) =>
      {
        _user = users.getUser(UN, PW, false);
        return (_user != null);
      };

      bool? dialogOk = login.ShowDialog();

      if (!dialogOk.Value)
      {
        return null;
      }

      return _user;
    }

    // Received messages from self/others
    public IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref Boolean handled)
    {
      // On the shutdown broadcast the busy panel is cleared and the window hidden, without closing
      // it.
      if ((msg == WM_ACQUIRE_BROADCAST) && (wParam == ACQUIRE_BROADCAST_SHUTDOWN))
      {
        // A previous device deploy might be ongoing where we would have disabled the UI and but not stopped the download on the player
        // So we must hide the editor and wait for the app to properly commit suicide
        SetBusyPanel("");
        Hide();
      }
      // A theme broadcast from another process reloads themes from disk and reapplies them to
      // every screen.
      if ((msg == WindowsMessages.WM_THEME_CHANGED) && (wParam == THEME_CHANGED_WPFMODE))
      {
        // Themes require changes to app and icons plus thumbnails loaded from the file system
        BraraRia.CThemes.load(btnTheme);
        themeChanged();
      }

      // We also check for a windows theme change like PlayerEngineRouter and PointToPoint
      if ((msg == WM_SETTINGCHANGE) && (BraraRia.CThemes.mode == THEME_MODE_WINDOWS))
      {
        string paramString = Marshal.PtrToStringUni(lParam);
        // Theme changed
        if ((paramString == "ImmersiveColorSet") || (paramString == "WindowsThemeElement") ||
            (paramString == "UserPreferences"))
        {
          // OK, in WindowsMode we also need to reload thumbs and icons etc.
          BraraRia.CThemes.load(btnTheme);
          themeChanged();
        }
      }

      // lParam points to a COPYDATASTRUCT; the data is used only while a playlist row is being
      // edited and dwData carries the expected identifier.
      if (msg == WM_COPYDATA)
      {
        WindowsMessages.COPYDATASTRUCT cds = (WindowsMessages.COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(WindowsMessages.COPYDATASTRUCT));

        // Drag 2 Trans Editor - add transition to preset
        if (((PlaylistEditor.editingRow != null) && (cds.dwData == 0xB16B17D)))
        {
          // The cbData bytes are copied out of the sender's buffer and decoded with
          // Encoding.Default to get the name of the dropped item.
          byte[] byteStr = new byte[cds.cbData];
          Marshal.Copy(cds.lpData, byteStr, 0, cds.cbData);
          string widgetName = System.Text.Encoding.Default.GetString(byteStr);
          if (!String.IsNullOrEmpty(widgetName))
          {
            // Presets are read fresh from the project's Never Send folder on each drop; nothing is
            // applied when the current group or the named preset is not found.
            CTransitionMediaPresets presets = new CTransitionMediaPresets(CConfigs.projectMediaRoot + @"Never Send" + @"\");
            CTransitionPresetsGroup? group = presets.GetGroup(PlaylistEditor.currentGroup.name);
            if (group != null)
            {
              CTransitionPresetsPreset? preset = group.GetPreset(widgetName);
              if (preset != null)
              {
                PlaylistEditor.editingRow.ApplyTransitionPreset(preset);
                // @[00035] Reformat playlist parameters if widget selected
                PlaylistEditor.PopulatePlaylist(-1);
              }
            }
          }
        }
      }

      // Deploy status will be interpreted on all screens, but only current screen will mark updates with spinner
      if (msg == WindowsMessages.WM_ACQUIRE_P2P_DEPLOY_STATUS)
      {
        // Passes wParam's numeric text and lParam cast to the deploy-status enum to the status
        // screen.
        PlayerStatus.SetDeployStatus(wParam.ToString(), (Acquire.P2P.EditorDeployStatus)(lParam.ToInt32()));
      }

      return IntPtr.Zero;
    }

    public void Log(ushort code, string message)
    {
      // Output to log file only
      m_logger.Log(code, message);
    }

    public void DebugLog(ushort code, string message)
    {
      // Output to log file only
      m_logger.DebugLog(code, message);
    }

    /// <summary>
    /// Runs in the transport's callback; it only enqueues under the lock, so the callback returns
    /// quickly and the background loop does the parsing and UI work.
    /// </summary>
    private void receiveStatusMessageData(string messageData)
    {
      // We will process all available messages, though may only work with the most recent one
      lock (MessageDataListLock)
      {
        MessageDataList.Add(messageData);
      }
    }
    #endregion
    #region Menu Commands

    private void btnClose_Click(object sender, RoutedEventArgs e)
    {
      Close();
    }

    /// <summary>
    /// Validates the playlists and lets the user deploy despite warnings. It then asks for a deploy
    /// type, blocks the UI, saves, and runs the chosen deploy tool. The hash of the deployed
    /// playlists is recorded only when a tool actually ran. The blocker is collapsed in finally at
    /// ApplicationIdle priority, so it clears after pending UI work, on every exit path including a
    /// cancelled save.
    /// </summary>
    private async void btnDeploy_Click(object sender, RoutedEventArgs e)
    {
      if (_projectData != null)
      {
        Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, user.name + " pressed Deploy.");
        // The Pro warning summary is passed in, so features a non-Pro licence lacks appear among
        // the deploy warnings.
        string warnings = playlistGroups.Validate(getProWarningSummary(), "", "");
        if (!String.IsNullOrEmpty(warnings))
        {
          Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Deploy: Warned " + user.name + " of missing content and/or recursion errors prior to deploy");
          if (BraraRia.Dialogues.HintBox.Show(warnings, "Playlist Issues", MessageBoxButton.OKCancel, MessageBoxImage.Warning,
                        "   Deploy Anyway   ", "", "", "", true) != MessageBoxResult.OK)
          {
            return;
          }
        }

        TorriTro.Dialogues.DeploySelector selector = new TorriTro.Dialogues.DeploySelector();
        selector.lblProject.Content = _projectData.name;
        selector.Owner = Application.Current.MainWindow;
        if (selector.ShowDialog().Value)
        {
          InteractionBlocker.Visibility = Visibility.Visible;
          try
          {
            // Remember whether to switch to the default playlist on deploy
            CConfigs.SaveSwitchToDefaultPlaylistOnDeploy(selector.cbSwitchToDefault.IsChecked.Value);
            bool deployAppRan = false;
            // Only Cancel aborts; answering No deploys without saving the editor files, and
            // SaveAll's finally still writes the player playlist for sfDeploy.
            if (SaveAll(CConfigs.SaveFrom.sfDeploy, "Save changes before Deploy?", "Save") == MessageBoxResult.Cancel)
            {
              return;
            }
            if (selector.deployType == TorriTro.Dialogues.DeploySelector.DeployType.P2P)
            {
              // @[00085]
              if (pointToPoint.isAdvancedAvailable)
              {
                if (pointToPoint.Advanced_SendShowMessage())
                {
                  Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Deploy: " + user.name + " selected P2P. Showing " + Acquire.P2P.AdvancedEXE);
                  deployAppRan = true;
                  await pointToPoint.Advanced_WaitForExit();
                }
                else
                {
                  deployAppRan = false;
                  Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Deploy: Failed to find running instance of " + Acquire.P2P.AdvancedEXE);
                }
              }
              else if (pointToPoint.isLegacyAvailable)
              {
                Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Deploy: " + user.name + " selected P2P. Running RDServer.");
                pointToPoint.Legacy_RunAndWait(_projectData.ID, null);
              }
            }
            // The following is still used as a backup especially in serious failures (e.g. missing services)
            if (selector.deployType == TorriTro.Dialogues.DeploySelector.DeployType.PlusNetwork)
            {
              // Requires scripteditorplus.exe in the Acquire folder and a separate PLUS Network
              // sign-in; each credential is passed through QuoteArg so spaces and quotes stay
              // inside one argument.
              string editor = Acquire.ExternalEvents.findAcquireFolder() + @"scripteditorplus.exe";
              if (File.Exists(editor))
              {
                TorriTro.Dialogues.LoginDetails login = new TorriTro.Dialogues.LoginDetails("Sign in", "Sign in to the PLUS! Network");
                login.Owner = Application.Current.MainWindow;
                if (login.ShowDialog().Value)
                {
                  string SUN = login.edUserName.Text;
                  string SPW = login.edPassword.Password;

                  Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Deploy: " + user.name + " selected PLUS Network Scheduler. Running scripteditorplus.");
                  deployAppRan = BraraRia.Utils.execute(editor, "SCHED " + _projectData.ID + " " + QuoteArg(SUN) + " " + QuoteArg(SPW) + " " + QuoteArg(ACQUsername) + " " + QuoteArg(ACQPassword), true, null, 0);
                }
              }
            }
            if (selector.deployType == TorriTro.Dialogues.DeploySelector.DeployType.Manual)
            {
              string deployment = Acquire.ExternalEvents.findAcquireFolder() + @"DeploymentCreatorPremier.exe";
              if (File.Exists(deployment))
              {
                Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Deploy: " + user.name + " selected Manual Deployment Maker. Running DeploymentCreatorPremier.");
                deployAppRan = BraraRia.Utils.execute(deployment, _projectData.ID + " " + QuoteArg(ACQUsername) + " " + QuoteArg(ACQPassword), true, null, 0);
              }
            }
            // The stored hash is later compared in ConfirmSwitchPlaylist to warn when playlists
            // changed since the last deployment.
            if (deployAppRan)
            {
              CConfigs.SaveLastDeployHash(playlistGroups.hashString());
            }
          }
          finally
          {
            // Enable the UI again
            Dispatcher.BeginInvoke(() =>
            {
              InteractionBlocker.Visibility = Visibility.Collapsed;
            }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
          }
        }
      }
    }

    /// <summary>
    /// Runs the external overlays editor for one group, and only after SaveAll returns Yes. For
    /// sfOverlays SaveAll asks only when something is modified and otherwise returns Yes without a
    /// dialog. The process runs on the thread pool so the busy panel stays drawn, and a successful
    /// run is followed by a stage-only deploy message through P2P. Any exception is logged and
    /// yields false.
    /// </summary>
    public async Task<bool> runOverlaysEditor(string groupName)
    {
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, user.name + " pressed Overlays Editor");
      if (_projectData != null)
      {
        if (SaveAll(CConfigs.SaveFrom.sfOverlays, "Save changes before editing overlays?", "Save") != MessageBoxResult.Yes)
        {
          return false;
        }
        // This is called from one of the 2 grouplist screens so there is no direct access to application IsBusy
        SetBusyPanel("Loading Overlays...");
        // Fetched on the UI thread before Task.Run, since the window object belongs to that
        // thread.
        IntPtr windowHandle = GetWindowHandle();
        bool ok = await Task.Run(() =>
        {
          try
          {
            if (BraraRia.Utils.execute(Acquire.ExternalEvents.findAcquireFolder() + @"StudioDXOverlays.exe",
                            QuoteArg(Acquire.Crypto.SubCipher(user.name + ":" + user.passwordHash, true)) + " " +
                            "\"" + BraraRia.Configuration.CConfigs.projectId + "\"" + " " +
                            QuoteArg(groupName) + " " +
                            "\"" + windowHandle.ToString() + "\"",
                            true, null, 0))
            {
              // Send via point2point on EDIT_DEPLOY message in StageOnly mode
              pointToPoint.Advanced_SendStageOnlyDeployMessage();
              return true;
            }
          }
          catch { Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Unable to run Overlays Editor"); }
          return false;
        });
        SetBusyPanel("");
        Show(); // we hide the main window when running P2P
        return ok;
      }
      else
      {
        BraraRia.Dialogues.HintBox.Show("Unable to edit overlays at this time", "Overlays Error", MessageBoxButton.OK, MessageBoxImage.Warning, "", "", "", "", false);
        return false;
      }
    }

    private void btnSave_Click(object sender, RoutedEventArgs e)
    {
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, user.name + " pressed Save.");
      // With sfSaveButton there is no question unless another user holds the project, and a
      // confirmation listing any save warnings follows a successful save.
      SaveAll(CConfigs.SaveFrom.sfSaveButton, "Save now?", "Save");
    }

    /// <summary>
    /// Shows exactly the screen that matches the sender and hides the other three; any other sender
    /// hides all of them. When a default user opens Users, a sign-in is required first. A failed or
    /// cancelled sign-in resets the toggle buttons from the current visibility, so they match the
    /// screen still shown.
    /// </summary>
    public void btnNav_Click(object sender, RoutedEventArgs e)
    {
      // Login if user does not have to login on application startup
      if ((userEditLoginRequired) && (sender == btnUsers))
      {
        // Prompt to login to edit
        if (login("Sign in to edit User Profiles", Application.Current.MainWindow) == null)
        {
          btnPlaylists.IsChecked = PlaylistEditor.Visibility == Visibility.Visible;
          btnStatus.IsChecked = PlayerStatus.Visibility == Visibility.Visible;
          btnPlaylistSwitcher.IsChecked = PlaylistSwitcher.Visibility == Visibility.Visible;
          return;
        }
        userEditLoginRequired = false;
      }

      PlaylistEditor.Visibility = sender == btnPlaylists ? Visibility.Visible : Visibility.Hidden;
      PlayerStatus.Visibility = sender == btnStatus ? Visibility.Visible : Visibility.Hidden;
      PlaylistSwitcher.Visibility = sender == btnPlaylistSwitcher ? Visibility.Visible : Visibility.Hidden;
      UserList.Visibility = sender == btnUsers ? Visibility.Visible : Visibility.Hidden;

      // Reset remote screens whenever the status screen is shown
      if ((m_RSManager != null) && (PlayerStatus.Visibility == Visibility.Visible))
      {
        m_RSManager.reset();
      }
    }

    /// <summary>
    /// Blocks closing while the close button is disabled, then saves the window position and
    /// exports third-party data. It offers a save only for non-viewers with groups and unsaved
    /// changes. The sync file is removed only when the window really closes, so other editors stop
    /// seeing this user as the holder.
    /// </summary>
    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
      // User pressed close - respond appropriately
      if (!btnClose.IsEnabled)
      {
        e.Cancel = true; // forced shutdown not allowed
        return;
      }

      BraraRia.Configuration.CConfigs.SaveWindowState(WindowState, Left, Top, Width, Height);

      // json export happens on save
      if (thirdPartyExporter != null)
      {
        thirdPartyExporter.ExportJson(BraraRia.Configuration.CConfigs.ThirdPartyId.idStreamDeck);
      }

      // ExitCode is -1 when shut down using this.Close() because of fail to init
      if (Environment.ExitCode == -1)
      {
        BraraRia.Classes.CUsers.DeleteSyncUser(projectMediaRoot + syncFile, user);
        Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "* Editor closing down *");
        return;
      }
      else if (!String.IsNullOrEmpty(_criticalError))
      {
        BraraRia.Dialogues.HintBox.Show("Unable to run the TorriTro.\n\n" + _criticalError,
                                    "TorriTro - Error", MessageBoxButton.OK, MessageBoxImage.Warning, "", "", "", "", false);
        Log(BraraRia.Classes.Logger.LOG_GENERIC_ERROR, "Unable to run the TorriTro" + _criticalError);
        BraraRia.Classes.CUsers.DeleteSyncUser(projectMediaRoot + syncFile, user);
        return;
      }
      if ((groups.Count > 0) && (!user.isViewer()) && Modified())
      {
        MessageBoxResult result = SaveAll(CConfigs.SaveFrom.sfClose, "Save changes before Close?", "Save");
        // Close uses Yes/No/Cancel; both Cancel and None (no choice made) keep the window open,
        // while No closes without saving.
        e.Cancel = (result == MessageBoxResult.Cancel || result == MessageBoxResult.None);
      }
      if (!e.Cancel)
      {
        BraraRia.Classes.CUsers.DeleteSyncUser(projectMediaRoot + syncFile, user);
        Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "* Editor closing down *");
      }

    }

    #endregion
    #region Public Methods

    /// <summary>
    /// Asks the user to confirm a playlist switch; the dialog's check box writes the play-once
    /// choice back through playOnce. After a Yes, a second warning appears when the playlists have
    /// unsaved edits or their hash differs from the last deployed hash, because players may not
    /// have the edited playlists. Returns true only when every dialog shown was answered Yes.
    /// </summary>
    public bool ConfirmSwitchPlaylist(string groupName, string playlistName, ref bool playOnce)
    {
      // If user switches playlist from either playlist switcher (button) or player status editor (right-click on playlist)
      MessageBoxResult result = BraraRia.Dialogues.HintBox.Show("Are you sure you want to switch to this playlist?\n\n\"" + playlistName + "\"",
                                            "Switch Playlist", MessageBoxButton.YesNo, MessageBoxImage.Question, ref playOnce,
                                            "Play Once");
      if (result == MessageBoxResult.Yes)
      {
        Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, user.name + " has confirmed to switch group '" + groupName + "' to playlist '" + playlistName + "'" + (playOnce ? " (Play Once)" : ""));
        // User has been prompted to get confirmation they want to play warning - but modified playlost
        // checked every time to be safe on screens
        bool doWarn = false;

        // Modified in editor
        if (playlistGroups.Modified())
        {
          doWarn = true;
        }
        else
        {
          // From last deployment, in case player also uses editor
          doWarn = (lastDeployedHash != playlistGroups.hashString());
        }

        if (doWarn)
        {
          Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Switching Playlist: Warned " + user.name + " that playlists need deploying.");
          if (BraraRia.Dialogues.HintBox.Show("Playlists have been edited since the last deployment.\n\nSwitch the playlist anyway?",
                                      "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning, "", "", "", "", false) != MessageBoxResult.Yes)
          {
            return false;
          }
        }

        return true;
      }

      return false;
    }

    // Can be called to switch playlist from either screen. Cells may be passed or null if playlist switched with keyboard shortcut etc.
    // Called from group screens to set playlist at same time as setting image - ok so long as not called from thread

    public bool SwitchPlaylist(string groupName, string playlistName,
                               GrouplistRowControl row, bool fromPlaylistSwitcher, bool pending, bool playOnce)
    {
      lock (SwitchPlaylistLock)
      {
        // Highlight new cell as ok - also get cell on playlist switcher if null
        if (row == null)
        {
          // Calls from status messages or shortcuts pass no row; the switcher row is looked up,
          // and if none is found only the data is updated.
          row = PlaylistSwitcher.FindRowByGroup(groupName);
        }
        if (row != null)
        {
          if (pending)
          {
            row.SelectCellPending(playlistName);
          }
          else
          {
            row.SelectCell(playlistName);
          }
          // MemCellStyles stores the new cell styles on the row after the selection change.
          row.MemCellStyles();
        }

        // switch playlist to dest
        bool playlistOnceSet_notUsed = false;
        // Only the playlist name decides whether a switch is needed; the play-once flag returned
        // by ref is ignored.
        if (groups.GetGroupLivePlaylist(groupName, ref playlistOnceSet_notUsed) != (playlistName))
        {
          groups.SetGroupLivePlaylist(groupName, playlistName, playOnce);
          if (fromPlaylistSwitcher)
          {
            if (!groups.tcpMode)
            {
              if (!udp.transmitter)
              {
                Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Switching to transmitter mode because user selected a new playlist.");
              }
              udp.transmitter = true;
            }
            // Both deadlines move forward: for example with PausePlaylistSwitchOnPlayerStatusSecs
            // = 10, status messages reporting a different playlist cannot switch this group for
            // the next 10000 ms.
            nextCheckGroupActivePlaylists = Environment.TickCount + CConfigs.CheckGroupActivePlaylistsFrequecySecs * 1000;
            pausePlaylistSwitchOnPlayerStatusUntil = Environment.TickCount + CConfigs.PausePlaylistSwitchOnPlayerStatusSecs * 1000;
          }
          if (fromPlaylistSwitcher)
          {
            DebugLog(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "User Set Playlists to Send: " + groups.getLivePlaylists(playOnce, false) + (playOnce ? " (Play Once)" : ""));
          }
          // Both variants of the live playlist list are handed to whichever transport is active.
          if (groups.tcpMode)
          {
            tcp.setPlaylistsToSend(groups.getLivePlaylists(false, false), groups.getLivePlaylists(true, false));
          }
          else
          {
            udp.setPlaylistsToSend(groups.getLivePlaylists(false, false), groups.getLivePlaylists(true, false));
          }
          return true;
        }

        return false;
      }
    }

    /// <summary>
    /// Builds "PLAYER_SET_BRIGHTNESS:&lt;id&gt;=&lt;value&gt;\n", or
    /// "PLAYER_RESTORE_BRIGHTNESS:&lt;id&gt;\n" when restoring; for example id P1 and brightness 80
    /// give "PLAYER_SET_BRIGHTNESS:P1=80\n". TCP queues it per player id, while UDP queues it
    /// without the id key. An empty id sends nothing.
    /// </summary>
    public void AddPlayerBrightnessControlMessage(string playerID, int brightness, bool restore)
    {
      if (!String.IsNullOrEmpty(playerID))
      {
        lock (PlayerControlLock)
        {
          string message = restore ? "PLAYER_RESTORE_BRIGHTNESS:" + playerID + "\n" :
                                     "PLAYER_SET_BRIGHTNESS:" + playerID + "=" + brightness.ToString() + "\n";
          if (groups.tcpMode)
          {
            tcp.addPlayerControlMessage(playerID, message);
          }
          else
          {
            udp.addPlayerControlMessage(message);
          }
        }
      }
    }

    /// <summary>
    /// Same pattern as brightness: for example id P1 and volume 50 give
    /// "PLAYER_SET_VOLUME:P1=50\n", and restore sends the PLAYER_RESTORE_VOLUME form. TCP queues
    /// per player, UDP queues the bare message, and an empty id sends nothing.
    /// </summary>
    public void AddPlayerVolumeControlMessage(string playerID, int volume, bool restore)
    {
      if (!String.IsNullOrEmpty(playerID))
      {
        lock (PlayerControlLock)
        {
          string message = restore ? "PLAYER_RESTORE_VOLUME:" + playerID + "\n" :
                                     "PLAYER_SET_VOLUME:" + playerID + "=" + volume.ToString() + "\n";
          if (groups.tcpMode)
          {
            tcp.addPlayerControlMessage(playerID, message);
          }
          else
          {
            udp.addPlayerControlMessage(message);
          }
        }
      }
    }

    /// <summary>
    /// The command text is PlaybackCommands indexed by the enum's integer value, followed by
    /// ":&lt;id&gt;\n". Playback.Unknown and empty ids send nothing.
    /// </summary>
    public void AddPlayerPlaybackControlMessage(string playerID, BraraRia.Utils.Playback playback)
    {
      if (!String.IsNullOrEmpty(playerID) && (playback != BraraRia.Utils.Playback.Unknown))
      {
        lock (PlayerControlLock)
        {
          string message = BraraRia.Utils.PlaybackCommands[(int)playback] + ":" + playerID + "\n";
          if (groups.tcpMode)
          {
            tcp.addPlayerControlMessage(playerID, message);
          }
          else
          {
            udp.addPlayerControlMessage(message);
          }
        }
      }
    }

    /// <summary>
    /// Sends one playback command to every player of a group. In TCP mode each main and backup id
    /// is queued separately through AddPlayerPlaybackControlMessage, which drops empty ids. In UDP
    /// mode one message is built: the command and a colon, then each non-empty id on its own line.
    /// For example, main A and backup B give "&lt;command&gt;:A\nB\n".
    /// </summary>
    public void AddGroupPlaybackControlMessage(string groupName, BraraRia.Utils.Playback playback)
    {
      var group = groups.FindGroup(groupName);
      if ((group != null) && (group.Count > 0))
      {
        string command = BraraRia.Utils.PlaybackCommands[(int)playback] + ":";
        foreach (var groupPlayer in group)
        {
          if (groups.tcpMode)
          {
            AddPlayerPlaybackControlMessage(groupPlayer.id, playback);
            AddPlayerPlaybackControlMessage(groupPlayer.backupId, playback);
          }
          else
          {
            if (!String.IsNullOrEmpty(groupPlayer.id))
            {
              command += groupPlayer.id + "\n";
            }
            if (!String.IsNullOrEmpty(groupPlayer.backupId))
            {
              command += groupPlayer.backupId + "\n";
            }
          }
        }
        if (!groups.tcpMode)
        {
          udp.addPlayerControlMessage(command);
        }
      }
    }
    #endregion
    #region Background Loop

    /// <summary>
    /// Never returns. While messages are queued they are processed back to back without sleeping.
    /// Only when a pass handles no status or playlist message do the timed checks run and the
    /// thread sleep 100 ms, so those checks can be delayed during a burst of messages.
    /// </summary>
    private void BackgroundDoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
    {
      while (true)
      {
        if (!BackgroundProcessNextMessage())
        {
          // Groups' playlists are auto-selected only by an editor that sends playlists: always in
          // TCP mode, and in UDP mode only as the transmitter.
          if ((tcp != null) || ((udp != null) && (udp.transmitter)))
          {
            BackgroundCheckGroupsActivePlaylist();
          }
          BackgroundCheckOutOfContact();
          // if we don't receive any playlist status messages from another transmitter editor a certain amount of time we become the transmitter
          if ((udp != null) && (!udp.transmitter) && (Environment.TickCount - lastTransmitterStatusReceived) > (CConfigs.transmitCheckSecs * 1000))
          {
            Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Switching to transmitter mode because no PLAYLIST_STATUS received from a transmitter editor for " + CConfigs.transmitCheckSecs.ToString() + " seconds");
            udp.transmitter = true;
          }
          Thread.Sleep(100);
        }
      }
    }

    /// <summary>
    /// Removes at most one message under the lock and parses it outside the lock. Returns true
    /// after a PLAYER_STATUS or PLAYLIST_STATUS(_ONCE) message. TCP connect and drop messages,
    /// unknown types and an empty queue return false, which lets the loop run its timed checks.
    /// </summary>
    private bool BackgroundProcessNextMessage()
    {
      string messageData = "";
      lock (MessageDataListLock)
      {
        if (MessageDataList.Count > 0)
        {
          messageData = MessageDataList[0];
          MessageDataList.RemoveAt(0);
        }
      }
      if (!String.IsNullOrEmpty(messageData))
      {
        // Only the text between the first and second colon is used as the payload; for example
        // "TYPE:P1,a,b" gives the type and "P1,a,b", and anything after a second colon is dropped.
        string[] message = messageData.Split(':');
        if (message.Length > 0)
        {
          // Connection message and all shared messages are same except for prediction of 'B' members between tcp/udp
          // and spec of playergroup contact status and timeout constraints
          if ((message[0] == BraraRia.Shared.CShared.TCP_CONNECTED) && (message.Length > 1) && (message[1].Length > 0))
          {
            bool isMain = false;
            // isMain is set by ref and tells whether the id matched the player's main id or its
            // backup id, shown as "(B)" in logs.
            CGroupPlayer groupPlayer = groups.FindGroupPlayer(message[1], ref isMain);
            if (groupPlayer != null)
            {
              SetConnected(groupPlayer.group, groupPlayer, isMain);
              groupPlayer.group.LogStatus("Connected to player " + message[1] + (isMain ? "" : " (B)") + " with TCP");
            }
          }
          if ((message[0] == BraraRia.Shared.CShared.TCP_CONNECTION_DROPPED) && (message.Length > 1) && (message[1].Length > 0))
          {
            bool isMain = false;
            CGroupPlayer groupPlayer = groups.FindGroupPlayer(message[1], ref isMain);
            if (groupPlayer != null)
            {
              // The out-of-contact state is read before it is set, so the alert is sent only on
              // the transition into that state.
              bool wasOutOfContact = (isMain ? groupPlayer.liveMain : groupPlayer.liveBackup).Status.style == CellStyle.sOutOfContact;
              SetOutOfContact(groupPlayer.group, groupPlayer, isMain);
              groupPlayer.group.LogStatus("Player " + message[1] + (isMain ? "" : " (B)") + " is " + BraraRia.Configuration.CConfigs.OutOfContact + " (TCP connection lost)");
              // As the timeout check, which skips a player already out of contact: the alert goes once.
              if (!wasOutOfContact)
              {
                Dispatcher.Invoke(() => alertsManager.SendAlert(message[1] + "," + BraraRia.AlertTypes.AlertCodes[0] + ",Out of contact"));
              }
            }
          }
          if ((message[0] == BraraRia.Shared.CShared.PLAYER_STATUS) && (message.Length > 1) && (message[1].Length > 0))
          {
            // The point of this call is to update the status cell values and styles etc.
            Dispatcher.Invoke(() =>
            {
              // P2P INFO messages only update player controls and skip the alert and status
              // processing below.
              if (ProcessStatusInfo(message[1]))
                return;

              // Also Critical PC and Editor Generic Errors are sent on the alert module as per the info in BE_AdvancedDefines::ProcessAlertItem
              alertsManager.SendAlert(message[1]);

              DebugLog(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Status Received = " + messageData);
              bool didUpdate = false;
              // SetStatus parses the payload, returns the owning player or null, and reports by
              // ref whether any stored status changed; cells and the group log are updated only on
              // a change.
              CGroupPlayer groupPlayer = groups.SetStatus(message[1], ref didUpdate);
              // only log player status change when writing to file
              if (groupPlayer != null)
              {
                if (didUpdate)
                {
                  PlayerStatus.SetCellStyle(groupPlayer.liveMain.Status.style, groupPlayer.id, null, "", groupPlayer.liveMain.displayStatusText());
                  PlayerStatus.SetCellStyle(groupPlayer.liveBackup.Status.style, groupPlayer.backupId, null, "", groupPlayer.liveBackup.displayStatusText());
                  // Group level only
                  groupPlayer.group.LogStatus(messageData);
                }

                // Is the packet for a reported playlist?
                string[] components = message[1].Split(',');
                if (components.Length == 3)
                {
                  // Get playlist associated with this message
                  string playlistName = "";
                  CellStyle cellStyle = CellStyle.sNotConnected;
                  if (groupPlayer.id == components[0])
                  {
                    playlistName = groupPlayer.liveMain.Status.text;
                    cellStyle = groupPlayer.liveMain.Status.style;
                  }
                  if (groupPlayer.backupId == components[0])
                  {
                    playlistName = groupPlayer.liveBackup.Status.text;
                    cellStyle = groupPlayer.liveBackup.Status.style;
                  }
                  if (!String.IsNullOrEmpty(playlistName))
                  {
                    // Handle sync - the editor switches to the same playlist as the sync player
                    bool playOnce = false;
                    // A reported playlist is adopted only when it is already the group's live
                    // playlist or when the pause set by a manual switch has expired.
                    if ((groups.GetGroupLivePlaylist(groupPlayer.group.name, ref playOnce) == playlistName) ||
                         (Environment.TickCount > pausePlaylistSwitchOnPlayerStatusUntil))
                    {
                      // Make sure that the playlist is ready on the player
                      if (cellStyle == CellStyle.sOK)
                      {
                        DebugLog(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Switching Playlist for group " + groupPlayer.group.name + " to " + playlistName + " on status message " + messageData);
                        // For a sync player reporting the group's live playlist,
                        // livePlaylistIsPlaying is set; the send lists are rebuilt with the second
                        // flag true only when it was false before this message and the group is in
                        // play-once mode.
                        if (groupPlayer.sync && (playlistName == groupPlayer.group.LivePlaylist))
                        {
                          // We reset playlist transmit states when playlist does not exist
                          bool doReset = groupPlayer.group.livePlaylistIsPlaying;
                          groupPlayer.group.livePlaylistIsPlaying = true;
                          // Editor always plays playlist on player
                          if (!doReset && playOnce)
                          {
                            if (udp != null)
                            {
                              udp.setPlaylistsToSend(groups.getLivePlaylists(false, false), groups.getLivePlaylists(true, true));
                            }
                            if (tcp != null)
                            {
                              tcp.setPlaylistsToSend(groups.getLivePlaylists(false, false), groups.getLivePlaylists(true, true));
                            }
                          }
                        }
                        // SwitchPlaylist returns false when the playlist is already live, so the
                        // log records only real changes.
                        if (SwitchPlaylist(groupPlayer.group.name, playlistName, null, false, false, false))
                        {
                          Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Switched Playlist: Sync main PC Status OK received, so switched to its playlist: " + groupPlayer.group.name + "=" + groupPlayer.liveMain.Status.text);
                        }
                      }
                    }
                    // Any issue with player or playlist makes GroupRow ignored
                    if (cellStyle != CellStyle.sOK)
                    {
                      GrouplistRowControl? groupRow = PlaylistSwitcher.FindRowByGroup(groupPlayer.group.name);
                      if (groupRow != null)
                      {
                        groupRow.ChangePendingToPendingError();
                        groupRow.MemCellStyles();
                      }
                    }
                  }
                }
              }
            });
            return true;
          }
          if ((message[0] == BraraRia.Shared.CShared.PLAYLIST_STATUS) || (message[0] == BraraRia.Shared.CShared.PLAYLIST_STATUS_ONCE))
          {
            // The _ONCE variant carries play-once to every switch made from this message.
            bool playOnce = (message[0] == BraraRia.Shared.CShared.PLAYLIST_STATUS_ONCE);
            if ((message.Length > 1) && (message[1].Length > 0))
            {
              // another transmitter editor is transmitting
              lastTransmitterStatusReceived = Environment.TickCount;
              if ((udp != null) && (udp.transmitter))
              {
                Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Switching to receiver mode because PLAYLIST_STATUS received, with playlists, from a transmitter editor");
                udp.transmitter = false;
              }
              // The payload is one "group=playlist" pair per line; for example
              // "Lobby=Morning\nHall=Loop" switches two groups, and a line without exactly one '='
              // is skipped.
              string[] groupPlaylistPairs = message[1].Split('\n');
              foreach (string groupPlaylistPair in groupPlaylistPairs)
              {
                string[] groupPlaylist = groupPlaylistPair.Split('=');
                if (groupPlaylist.Length == 2)
                {
                  Dispatcher.Invoke(() =>
                  {
                    if (SwitchPlaylist(groupPlaylist[0], groupPlaylist[1], null, false, false, playOnce))
                    {
                      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Switched Playlist: Switching to playlist from received from a transmitter editor: " + groupPlaylist[0] + "=" + groupPlaylist[1]);
                    }
                  });
                }
              }
            }
            return true;
          }
        }
      }
      return false;
    }

    /// <summary>
    /// When due, picks a playlist for each group from the players currently reporting OK. A sync
    /// main player's playlist wins, then a sync backup's, otherwise the most common playlist among
    /// all OK reports. Groups with no OK player are left alone. The next due time is set from the
    /// end of the pass.
    /// </summary>
    private void BackgroundCheckGroupsActivePlaylist()
    {
      if (Environment.TickCount > nextCheckGroupActivePlaylists)
      {
        if (groups != null)
        {
          // Find if any group has no playlist and contains playing PC(s) and select a playlist in the groug
          foreach (var group in groups)
          {
            List<string> playlists = new List<string>();
            string modePlaylist = "";
            string syncMainPlaylist = "";
            string syncBackupPlaylist = "";
            foreach (var groupPlayer in group)
            {
              if (groupPlayer.liveMain.Status.style == CellStyle.sOK)
              {
                playlists.Add(groupPlayer.liveMain.Status.text);
                if (groupPlayer.sync)
                {
                  // With several sync players in a group, the last one iterated wins.
                  syncMainPlaylist = groupPlayer.liveMain.Status.text;
                }
              }
              if (groupPlayer.liveBackup.Status.style == CellStyle.sOK)
              {
                playlists.Add(groupPlayer.liveBackup.Status.text);
                if (groupPlayer.sync)
                {
                  syncBackupPlaylist = groupPlayer.liveBackup.Status.text;
                }
              }
            }
            if (playlists.Count > 0)
            {
              // Mode of the reported names: ["A","B","A"] groups to A=2 and B=1, the ascending
              // sort puts A last, and A is chosen. For a tie such as ["A","B"], the stable sort
              // keeps first-seen order, so the later group, B, is chosen.
              modePlaylist = playlists.GroupBy(i=>i).OrderBy(g=>g.Count()).Last().Key;
            }

            Dispatcher.Invoke(() =>
            {
              // @[00005] Pending+OK status not determined by launcher playlist (over NTP) but direct editor screen selection
              // Because we cannot display off-line (green) and online (white) Primary and Backup playlists in each cell in the status screen
              // So don't alter selection based on actual/reported component playlist

              // Sync group players must always take priority
              if (!String.IsNullOrEmpty(syncMainPlaylist))
              {
                // fromPlaylistSwitcher is false here, so automatic switches neither claim the
                // transmitter role nor pause status-driven switching.
                if (SwitchPlaylist(group.name, syncMainPlaylist, null, false, false, false))
                {
                  Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Switched Playlist: Auto-switched (when sync PC not checked in) to sync main PC's playlist: " + group.name + "=" + syncMainPlaylist);
                }
              }
              else
              {
                if (!String.IsNullOrEmpty(syncBackupPlaylist))
                {
                  if (SwitchPlaylist(group.name, syncBackupPlaylist, null, false, false, false))
                  {
                    Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Switched Playlist: Auto-switched (when sync PC not checked in) to sync backup PC's playlist: " + group.name + "=" + syncBackupPlaylist);
                  }
                }
                // Mode of all current playlist states
                else
                {
                  if (!String.IsNullOrEmpty(modePlaylist))
                  {
                    if (SwitchPlaylist(group.name, modePlaylist, null, false, false, false))
                    {
                      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Switched Playlist: Auto-switched (when sync PC not checked in) to groups most common playlist: " + group.name + "=" + modePlaylist);
                    }
                  }
                }
              }
            });
          }
        }
        nextCheckGroupActivePlaylists = Environment.TickCount + CConfigs.CheckGroupActivePlaylistsFrequecySecs * 1000;
      }
    }

    /// <summary>
    /// Sets the main or backup live status to out-of-contact and restyles the matching status cell.
    /// When called from code already on the UI thread, Dispatcher.Invoke runs the work inline.
    /// </summary>
    private void SetOutOfContact(CGroup group, CGroupPlayer groupPlayer, bool main)
    {
      Dispatcher.Invoke(() =>
      {
        if (main)
        {
          groupPlayer.liveMain.SetStatus(CellStyle.sOutOfContact, OutOfContact);
          PlayerStatus.SetCellStyle(groupPlayer.liveMain.Status.style, groupPlayer.id, null, "", groupPlayer.liveMain.displayStatusText());
        }
        else
        {
          groupPlayer.liveBackup.SetStatus(CellStyle.sOutOfContact, OutOfContact);
          PlayerStatus.SetCellStyle(groupPlayer.liveBackup.Status.style, groupPlayer.backupId, null, "", groupPlayer.liveBackup.displayStatusText());
        }
      });
    }

    /// <summary>
    /// Mirror of SetOutOfContact for the connected state, used when a TCP connection to a player
    /// opens.
    /// </summary>
    private void SetConnected(CGroup group, CGroupPlayer groupPlayer, bool main)
    {
      Dispatcher.Invoke(() =>
      {
        if (main)
        {
          groupPlayer.liveMain.SetStatus(CellStyle.sConnected, Connected);
          PlayerStatus.SetCellStyle(groupPlayer.liveMain.Status.style, groupPlayer.id, null, "", groupPlayer.liveMain.displayStatusText());
        }
        else
        {
          groupPlayer.liveBackup.SetStatus(CellStyle.sConnected, Connected);
          PlayerStatus.SetCellStyle(groupPlayer.liveBackup.Status.style, groupPlayer.backupId, null, "", groupPlayer.liveBackup.displayStatusText());
        }
      });
    }

    /// <summary>
    /// When due, marks each main or backup player with a non-empty id as out of contact. A player
    /// is marked when its last status is older than OutOfContactSecs and it is not already in that
    /// state. For example, with OutOfContactSecs = 60, a player last heard at T is marked after T +
    /// 60000 ms. Skipping players already marked means each lapse logs and alerts only once.
    /// </summary>
    private void BackgroundCheckOutOfContact()
    {
      if (Environment.TickCount > nextCheckOutOfContact)
      {
        if (groups != null)
        {
          // Find if any PlayerGroup PCs have contacted clients for maximum OutOfContactSecs
          foreach (var group in groups)
          {
            foreach (var groupPlayer in group)
            {
              if ((!String.IsNullOrEmpty(groupPlayer.id)) && ((Environment.TickCount - groupPlayer.liveMain.LastStatusSet) > CConfigs.OutOfContactSecs * 1000))
              {
                if (groupPlayer.liveMain.Status.style != CellStyle.sOutOfContact)
                {
                  Dispatcher.Invoke(() =>
                  {
                    SetOutOfContact(group, groupPlayer, true);
                    groupPlayer.group.LogStatus("Player " + groupPlayer.id + " is " + OutOfContact + " (timeout)");
                    alertsManager.SendAlert(groupPlayer.id + "," + BraraRia.AlertTypes.AlertCodes[0] + ",Out of contact");
                  });
                }
              }
              if ((!String.IsNullOrEmpty(groupPlayer.backupId)) && ((Environment.TickCount - groupPlayer.liveBackup.LastStatusSet) > CConfigs.OutOfContactSecs * 1000))
              {
                if (groupPlayer.liveBackup.Status.style != CellStyle.sOutOfContact)
                {
                  Dispatcher.Invoke(() =>
                  {
                    SetOutOfContact(group, groupPlayer, false);
                    groupPlayer.group.LogStatus("Player " + groupPlayer.id + " (B) is " + OutOfContact + " (timeout)");
                    alertsManager.SendAlert(groupPlayer.backupId + "," + BraraRia.AlertTypes.AlertCodes[0] + ",Out of contact");
                  });
                }
              }
            }
          }
        }
        nextCheckOutOfContact = Environment.TickCount + CConfigs.CheckOutOfContactFrequecySecs * 1000;
      }
    }
    #endregion
    #region Save
    /// <summary>
    /// True if any loaded data set has unsaved changes; components that are null (for viewers)
    /// count as unmodified.
    /// </summary>
    public bool Modified()
    {
      return ((playlistGroups != null && playlistGroups.Modified()) ||
              (m_schedule != null && m_schedule.Modified()) ||
              (groups != null && groups.Modified()) ||
              (eventKeyboardShortcuts != null && eventKeyboardShortcuts.Modified()) ||
              (thirdPartySettings != null && thirdPartySettings.Modified()));
    }
    /// <summary>
    /// Builds a second CPlaylistGroups from the project XML folder, separate from the editor's
    /// instance, expands it and writes the player playlist file. Because the editor's object is
    /// never expanded, editing continues on the unexpanded version. Returns false when creating the
    /// groups reports an error or the save fails. It reads what is in the XML folder, so it
    /// reflects the editor's changes only after they have been saved.
    /// </summary>
    public bool SavePlayerPlaylist()
    {
      // Now save playlist version for player only writing all files
      // As 2 separate routinss we still working with the editor version
      string error = "";
      bool playlistsLoaded = false;
      CPlaylistGroups playlistGroupsForPlayer = new CPlaylistGroups(projectXMLDir, groups, overlays, m_licence.IsPro(), ref error, ref playlistsLoaded);
      bool isOk = String.IsNullOrEmpty(error);
      if (isOk)
      {
        playlistGroupsForPlayer.expand();
        isOk = playlistGroupsForPlayer.Save(projectXMLDir + playlistsPlayerFile, false);
      }
      else
      {
        Log(BraraRia.Classes.Logger.LOG_GENERIC_ERROR, "Error creating playlist groups on save for player: " + error);
      }

      return isOk;
    }
    /// <summary>
    /// Returns the user's answer, or Yes when no question was asked. Viewers return Yes without
    /// saving. An editor first checks the sync file; when another user holds it, a take-over
    /// warning is always shown and accepting it rewrites the file. Otherwise a question appears
    /// only for a non-empty prompt from a caller other than the Save button. Preview, previs,
    /// deploy and overlays ask only when something is modified. Any answer other than Yes or OK
    /// returns before saving.
    /// </summary>
    public MessageBoxResult SaveAll(CConfigs.SaveFrom from, string prompt, string caption = "Save")
    {
      MessageBoxResult dialogResult = MessageBoxResult.Yes;

      // do not show to Viewer users
      if (user.level == CUser.TUserLevel.ulViewer)
      {
        return dialogResult;
      }

      bool savedPlaylist = false;
      try
      {
        // Has someone else taken control?
        bool isMultiEditor = false;
        CUser syncUser = new CUser(null);
        if (BraraRia.Classes.CUsers.GetSyncUser(projectMediaRoot + syncFile, syncUser))
        {
          isMultiEditor = syncUser.name != user.name;
        }
        MessageBoxButton messageBoxButton = MessageBoxButton.YesNo;
        // sfExport has no case, so it keeps the initial Yes/No buttons.
        switch (from)
        {
          case CConfigs.SaveFrom.sfStart:
            messageBoxButton = MessageBoxButton.YesNo;
            break;
          case CConfigs.SaveFrom.sfSaveButton:
            if (isMultiEditor)
            {
              messageBoxButton = MessageBoxButton.YesNo;
            }
            else
            {
              messageBoxButton = MessageBoxButton.OK;
            }
            break;
          case CConfigs.SaveFrom.sfClose:
            messageBoxButton = MessageBoxButton.YesNoCancel;
            break;
          case CConfigs.SaveFrom.sfDeploy:
            messageBoxButton = MessageBoxButton.YesNoCancel;
            break;
          case CConfigs.SaveFrom.sfPreview:
            messageBoxButton = MessageBoxButton.YesNoCancel;
            break;
          case CConfigs.SaveFrom.sfPrevis:
            messageBoxButton = MessageBoxButton.YesNoCancel;
            break;
          case CConfigs.SaveFrom.sfThirdPartyChange:
            messageBoxButton = MessageBoxButton.YesNo;
            break;
          case CConfigs.SaveFrom.sfOverlays:
            messageBoxButton = MessageBoxButton.YesNo;
            break;
        }

        bool isModified = Modified();

        if (isMultiEditor)
        {
          dialogResult = BraraRia.Dialogues.HintBox.Show("This project is being edited by: " + syncUser.displayName() + "\n\nBy saving the project, you will take control and may overwrite any changes\nthey've made.\n\n" + prompt,
                                      "Warning", messageBoxButton, MessageBoxImage.Warning, null, "", "", "", false);
          if ((dialogResult == MessageBoxResult.OK) || (dialogResult == MessageBoxResult.Yes))
          {
            Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, user.displayName() + " has elected to take control of the project from " + syncUser.displayName());
            BraraRia.Classes.CUsers.SetSyncUser(projectMediaRoot + syncFile, user);
          }
          else
          {
            return dialogResult;
          }
        }
        else if ((!String.IsNullOrEmpty(prompt)) && (from != CConfigs.SaveFrom.sfSaveButton))
        {
          if ((from != CConfigs.SaveFrom.sfPreview) || (isModified))
          {
            if (((from != CConfigs.SaveFrom.sfPrevis) || (isModified)))
            {
              if ((from != CConfigs.SaveFrom.sfDeploy) || (isModified))
              {
                if ((from != CConfigs.SaveFrom.sfOverlays) || (isModified))
                {
                  dialogResult = BraraRia.Dialogues.HintBox.Show(prompt,
                                     caption, messageBoxButton, MessageBoxImage.Question, null, "", "", "", false);
                  if ((dialogResult != MessageBoxResult.OK) && (dialogResult != MessageBoxResult.Yes))
                  {
                    return dialogResult;
                  }
                }
              }
            }
          }
        }

        // Export and the listener state are re-evaluated on each save, since third-party access
        // may have been changed in the data just edited.
        if (thirdPartyExporter != null)
        {
          thirdPartyExporter.ExportJson(BraraRia.Configuration.CConfigs.ThirdPartyId.idStreamDeck);
          if (thirdPartySettings.AllowedDataAccessAnyProject(BraraRia.Configuration.CConfigs.ThirdPartyId.idStreamDeck))
          {
            btnExport.Visibility = Visibility.Visible;
            thirdPartyExporter.StartListener();
          }
          else
          {
            btnExport.Visibility = Visibility.Collapsed;
            thirdPartyExporter.StopListener();
          }
        }

        bool isOk = false;
        Mouse.OverrideCursor = Cursors.Wait;
        // The && chain stops at the first failure, so the data sets after it are not saved; for
        // example a failed schedule save also skips groups, shortcuts and third-party settings.
        isOk = (playlistGroups.Save(projectXMLDir + playlistsEditorFile, false) && m_schedule.Save(false) && groups.save(true, true, true, false, "") &&
                eventKeyboardShortcuts.save(false) && thirdPartySettings.save(false));
        Mouse.OverrideCursor = null;

        if (isOk)
        {
          // Only needed when these are deployed for player
          if ((from == CConfigs.SaveFrom.sfDeploy) || (from == CConfigs.SaveFrom.sfPreview) || (from == CConfigs.SaveFrom.sfPrevis) || (from == CConfigs.SaveFrom.sfOverlays))
          {
            savedPlaylist = SavePlayerPlaylist();
            // A failure here cancels the success message, the screen refresh and the last-save
            // record below.
            isOk = savedPlaylist; // failure caught at end of routine
          }
        }
        if ((isOk) && (from == CConfigs.SaveFrom.sfSaveButton))
        {
          string message = "All data saved OK.";
          if (!String.IsNullOrEmpty(playlistGroups.lastSaveWarnings))
          {
            message += "\n\nNotes\n\n" + playlistGroups.lastSaveWarnings;
          }
          BraraRia.Dialogues.HintBox.Show(message, "Save", MessageBoxButton.OK, MessageBoxImage.Information, "", "", "", "", false);
        }
        // after any save, we refresh the playlist switcher and playle editor playlist combo
        if ((isOk) && (from != CConfigs.SaveFrom.sfClose))
        {
          if (PlaylistSwitcher.Visibility == Visibility.Visible)
          {
            PlaylistSwitcher.Populate();
          }
          PlaylistEditor.PopulatePlaylistsCombo();
        }
        // store a file with the save details (i.e. for viewer lock files
        if (isOk)
        {
          // Once this file exists, later start-up saves ask before saving rather than saving
          // silently.
          user.SaveLastSave(projectMediaRoot + lastSaveFile);
        }
      }
      finally
      {
        // Runs on early returns too: for deploy, preview or overlays, answering No or finding
        // nothing to save still writes the player playlist, so the tool that follows has a current
        // file; only Cancel skips it.
        if ((dialogResult != MessageBoxResult.Cancel) && (!savedPlaylist) 
            && ((from == CConfigs.SaveFrom.sfDeploy) || (from == CConfigs.SaveFrom.sfPreview) || (from == CConfigs.SaveFrom.sfOverlays)))
        {
          savedPlaylist = SavePlayerPlaylist(); // dupe - responds to not saving normal one above due to no changes, but ensures player version is ready to go
        }
      }
      return dialogResult;
    }
    #endregion
    #region Misc

    /// <summary>
    /// Opens the mode popup; choosing a different mode applies it here, reapplies it to all
    /// screens, then broadcasts WM_THEME_CHANGED to all top-level windows with the editor's own
    /// wParam.
    /// </summary>
    private void btnTheme_Click(object sender, RoutedEventArgs e)
    {
      ThemeModePopup themeModePopup = new ThemeModePopup(Application.Current.MainWindow,
        (int newMode) =>
        {
          if (newMode != BraraRia.CThemes.mode)
          {
            // Themes require changes to app and icons plus thumbnails loaded from the file system
            BraraRia.CThemes.setMode(newMode, btnTheme, true);
            themeChanged();
            BraraRia.Shared.WindowsMessages.PostMessage(BraraRia.Shared.WindowsMessages.HWND_BROADCAST,
                                BraraRia.Shared.WindowsMessages.WM_THEME_CHANGED,
                                THEME_CHANGED_FROM_EDITOR, IntPtr.Zero);
          }
        });

      themeModePopup.ShowRelativeTo((Button)sender, BraraRia.CThemes.mode);
    }
    /// <summary>
    /// Reapplies the current theme to the window, each screen and the banner; remote screens are
    /// reset only while the status screen is visible.
    /// </summary>
    public void themeChanged()
    {
      BraraRia.CThemes.setTheme(this);
      PlayerStatus.themeChanged();
      PlaylistSwitcher.themeChanged();
      PlaylistEditor.themeChanged();
      UserList.themeChanged();
      banner.ThemeChanged();

      // Hack for 4k problem of QR Codes being wrong position after theme change
      if ((m_RSManager != null) && (PlayerStatus.Visibility == Visibility.Visible))
      {
        m_RSManager.reset();
      }
    }
    #endregion
    #region Utils
    /// <summary>
    /// Returns IntPtr.Zero until the window's handle has been created, so callers must run after
    /// source initialisation.
    /// </summary>
    public IntPtr GetWindowHandle()
    {
      // Fetch the Window handle.
      WindowInteropHelper helper = new WindowInteropHelper(this);
      return ((helper != null) ? helper.Handle : IntPtr.Zero);
    }

    /// <summary>
    /// Shortcuts are null for viewers, so their key presses are ignored.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
      if (eventKeyboardShortcuts != null)
      {
        eventKeyboardShortcuts.ProcessKey(e.Key);
      }
    }

    /// <summary>
    /// Quotes an argument so a Windows command-line parser reads it back unchanged. Backslashes are
    /// counted and only doubled when a quote or the end follows. Examples: a"b gives "a\"b";
    /// C:\dir\ gives "C:\dir\\"; x followed by a backslash and a quote gives "x\\\"" (one backslash
    /// becomes 1*2+1 = 3). Null becomes "".
    /// </summary>
    private static string QuoteArg(string value)
    {
      // Quote per Windows command line rules so embedded quotes cannot split arguments
      string text = value ?? "";
      StringBuilder quoted = new StringBuilder("\"");
      int backslashes = 0;
      foreach (char c in text)
      {
        if (c == '\\')
        {
          backslashes++;
          continue;
        }
        if (c == '"')
        {
          quoted.Append('\\', backslashes * 2 + 1);
        }
        else
        {
          quoted.Append('\\', backslashes);
        }
        quoted.Append(c);
        backslashes = 0;
      }
      quoted.Append('\\', backslashes * 2);
      quoted.Append('"');
      return quoted.ToString();
    }
    #endregion
    #region Updates

    /// <summary>
    /// Only reachable after a check found updates, so m_updates exists (admins only).
    /// </summary>
    private void btnUpdate_Click(object sender, RoutedEventArgs e)
    {
      m_updates.ShowDlg(true);
    }

    /// <summary>
    /// The timer is stopped while the async check runs so ticks cannot overlap. The code after
    /// await continues on the UI thread, so the button can be changed directly and
    /// Dispatcher.Invoke runs inline. The timer is restarted with a one-day interval (86,400,000
    /// ms) whatever the result, and the dialog is shown again on each check that finds updates.
    /// </summary>
    private async void UpdatesTimer_Tick(object sender, EventArgs e)
    {
      if (m_updates != null)
      {
        m_updatesTimer.Stop(); // no overlapping ticks
        BraraRia.Shared.CUpdates.UpdateCheckResult result = await m_updates.check();
        if (result.updatesAvaiable)
        {
          Dispatcher.Invoke(() =>
          {
            // no higher priority otherwise it never gets processed
            // Show dialog each start up
            m_updates.ShowDlg(false);
          });
          // Show Updates Available button
          btnUpdate.Visibility = Visibility.Visible;
        }
        if (!String.IsNullOrEmpty(result.error))
        {
          Log(BraraRia.Classes.Logger.LOG_GENERIC_ERROR, "Updates Checker: " + result.error);
        }
        else if (result.serverReleaseNumber > result.installedReleaseNumber)
        {
          Log(BraraRia.Classes.Logger.LOG_GENERIC_ERROR, "Updates Checker: Updates available. Installed Release=" + result.installedReleaseNumber.ToString() + ". Server Release=" + result.serverReleaseNumber.ToString());
        }
        else
        {
          Log(BraraRia.Classes.Logger.LOG_GENERIC_ERROR, "Updates Checker: Update not required. Installed Release=" + result.installedReleaseNumber.ToString() + ". Server Release=" + result.serverReleaseNumber.ToString());
        }
        m_updatesTimer.Interval = (int)TimeSpan.FromDays(1).TotalMilliseconds; // each day. Editor can stay on for days in some cases
        m_updatesTimer.Start();
      }
    }
    #endregion
    #region Licnece

    /// <summary>
    /// Runs hourly, but rechecks only when today's UTC date differs from the date of the last
    /// check; for example a check at 23:30 UTC is repeated at the first tick after midnight.
    /// CheckLicence may end the process.
    /// </summary>
    private void LicenceTimer_Tick(object sender, EventArgs e)
    {
      if (m_licence != null)
      {
        m_licenceTimer.Stop(); // no overlapping ticks
        if (DateTime.UtcNow.Date != m_licence.LastCheckLicence().Date)
        {
          // New day so recheck for new licence
          CheckLicence();
          banner.SetText(m_licence.IsTrial(), m_licence.DaysRemaining());
        }
        m_licenceTimer.Start();
      }
    }

    /// <summary>
    /// Does nothing more when the licence is valid. Otherwise it offers to apply a licence or quit.
    /// An install that fails, or an installed licence that still fails the check, ends the process,
    /// as does choosing Quit. Because the timer also calls it, a licence that lapses during a
    /// session can close the editor.
    /// </summary>
    private void CheckLicence()
    {
      bool quit = false;
      Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Checking Licence...");
      string reason = "";
      if (!m_licence.CheckLicence(ref reason))
      {
        if (BraraRia.Dialogues.HintBox.Show(reason + "\n\nIf you have have purchased a licence you can apply it now.\n\nOtherwise please contact your reseller or visit Quamevio.com/contact",
                                    Acquire.Utils.GetAppName(Acquire.Utils.AppType.TorriTro) + " is not licensed", MessageBoxButton.YesNo, MessageBoxImage.Warning, null, "", "   Apply Licence   ", "Quit", false) == MessageBoxResult.Yes)
        {
          Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Applying licence...");
          if (m_licence.InstallLicence(Acquire.Utils.GetAppName(Acquire.Utils.AppType.TorriTro)))
          {
            if (!m_licence.CheckLicence(ref reason))
            {
              BraraRia.Dialogues.HintBox.Show(reason + "\n\nInvalid licence applied.\n\nPlease contact your reseller or visit Quamevio.com/contact",
                                          Acquire.Utils.GetAppName(Acquire.Utils.AppType.TorriTro) + " is not licensed", MessageBoxButton.OK, MessageBoxImage.Warning, null, "Quit", "", "", false);
              quit = true;
            }
          }
          else
          {
            BraraRia.Dialogues.HintBox.Show("Could not apply licence at this time.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, "", "", "", "", false);
            quit = true;
          }
        }
        else
        {
          quit = true;
        }
        if (quit)
        {
          Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "* Editor closing down *");
          Environment.Exit(-1);
        }
      }
    }

    /// <summary>
    /// Empty for Pro licences. For other licences it lists Pro-only features in use: a bit depth
    /// above 8 and any project apps. For example, a 10-bit project with two helper executables
    /// gives two bullet lines.
    /// </summary>
    public string getProWarningSummary()
    {
      string ret = "";
      if (!m_licence.IsPro())
      {
        if (groups.bitDepth > 8)
        {
          ret += "    ● " + groups.bitDepth.ToString() + "bit depth per channel\n";
        }
        if (projectAppCount > 0) ret += "    ● Project Apps\n";
      }
      return ret;
    }
    #endregion
    #region General User Prompts
    /// <summary>
    /// Asks to save first when anything is modified, then opens the export dialog only if the
    /// button is visible. SaveAll uses Yes/No buttons for sfExport, so only a Cancel result stops
    /// here.
    /// </summary>
    private void btnExport_Click(object sender, RoutedEventArgs e)
    {
      if (Modified())
      {
        if (BraraRia.Dialogues.HintBox.Show("All changes must be saved before exporting.\n\nSave now and export?", "Export", MessageBoxButton.YesNo, MessageBoxImage.Question, "", "", "", "", false) != MessageBoxResult.Yes)
        {
          return;
        }
        if (SaveAll(CConfigs.SaveFrom.sfExport, "Save changes before Export?", "Save") == MessageBoxResult.Cancel)
        {
          return;
        }
      }
      // Control to allow export is button visibility
      if (btnExport.Visibility == Visibility.Visible)
      {
        // Button visibility is the permission gate, set in the constructor and after each save.
        thirdPartyExporter.StartListener(); // As user action (e.g. Save) can turn off listener in previous step
        thirdPartyExporter.ShowDlg(ThirdPartyId.idStreamDeck);
      }
    }
    #endregion
    #region Advanced P2P

    /// <summary>
    /// Handles the comma-separated player info form with exactly seven fields and INFO second, as
    /// the code reads it. Field 0 is the player id, 2 is the brightness, 3 its mode, 4 the volume,
    /// 5 its mode and 6 the playback state. For example "P1,INFO,80,m,50,m,p" sets brightness 80
    /// and volume 50 on P1's main or backup state. Values that fail to parse are left unchanged.
    /// Any such message returns true even for an unknown player, so the caller skips alert
    /// handling. Other forms, or an exception, return false.
    /// </summary>
    public bool ProcessStatusInfo(string statusMessage)
    {
      // From Advanced P2P
      //  STATUS_P2A<group_player_id>,P2P_INFO,%1%,%2%,%3%,%4% //		brightness,brightnessSetId(host id of requestor or 'auto'),volume,volumeSetId(host id of requestor or 'auto')
      //  STATUS_P2A<group_player_id>,P2P_STATUS,%1%,%2%,%3%,%4% // OK,Unknown,OK,Playing (paused, stopped)

      // From Legacy P2P
      //  STATUS_P2A<group_player_id>,INFO,%1%,%2%,%3%,%4%,%5% status message from player - %1%= playback state, %2%= brightness, 3%=brightnessSet[Auto, Editor], $4%= volume, %5%=volumeSet[Auto,Editor]

      try
      {
        string[] split = statusMessage.Split(",");
        if (split.Count() == 7 && split[1] == "INFO")
        {
          bool isMain = false;
          CGroupPlayer groupPlayer = groups.FindGroupPlayer(split[0], ref isMain);
          if (groupPlayer != null)
          {
            int brightness;
            if (int.TryParse(split[2], out brightness))
            {
              groupPlayer.GetLive(isMain).SetBrightness(brightness, BraraRia.Utils.StrToPlayerStatusMode(split[3]));
            }
            int volume;
            if (int.TryParse(split[4], out volume))
            {
              groupPlayer.GetLive(isMain).SetVolume(volume, BraraRia.Utils.StrToPlayerStatusMode(split[5]));
            }
            groupPlayer.GetLive(isMain).SetPlayback(BraraRia.Utils.StrToPlayback(split[6]), BraraRia.Utils.PlayerStatusMode.Unknown);

            // This is called after we switch playlists, so we might alrwady have started the refresh
            PlayerStatus.RefreshPlayerControls();
          }
          return true;
        }
      }
      catch { }

      return false;
    }
    #endregion
    #region Busy Overlay
    /// <summary>
    /// An empty text collapses the overlay; any other text shows it with that text.
    /// </summary>
    private void SetBusyPanel(string text)
    {
      BusyText.Text = text;
      BusyPanel.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }
    #endregion
    #region Docs
    /// <summary>
    /// UseShellExecute must be true for the shell to open the documentation link.
    /// </summary>
    private void btnDocs_Click(object sender, RoutedEventArgs e)
    {
      // This is compatible with .NetCore
      System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
      {
        FileName = BraraRia.Shared.CShared.DocumentationLink,
        UseShellExecute = true
      });
    }
    #endregion
  }
}
