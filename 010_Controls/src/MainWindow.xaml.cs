/*
 * Runs the editor's main window. The constructor sets up logging, licensing, peer-to-peer
 * settings, user sign-in, access checks and project selection, and exits the process if any of
 * these fails. It then builds the project data and managers and shows the group list screen. The
 * window switches between a group list screen and a player edit screen, and sends saves, keyboard
 * shortcuts, theme changes and live preview state to whichever screen is visible. On closing it
 * asks about running live preview and unsaved changes, while a Windows Forms timer re-checks the
 * licence hourly. Bounds, at the end, is a mutable rectangle built from edges or points, with
 * corner, size, move and rotate helpers.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using BraraRia;
using BraraRia.Classes;
using BraraRia.Dialogues;
using BraraRia.Shared;
using Acquire;
using Utils = Acquire.Utils;
using BraraRia.Configuration;
using ZenmeLio.Data;
using ZenmeLio.Editors;
using static ZenmeLio.Data.CPlayerData;
using GalmeVex;
using System.IO;
using System.Net.Sockets;
using ProjectManagement;
using ZenmeLio.Dialogues;
using TorriTro;
using TorriTro.Dialogues;
using System.Diagnostics;
using ZenmeLio.Properties;

namespace ZenmeLio
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The two screens the window can show; switchScreen keeps screenType, the screens'
        /// visibility and the edit-only controls in step.
        /// </summary>
        public enum ScreenType { stGroupList, stEditPlayer };

        /// <summary>
        /// Starts on the group list; save, close and key handling read it to decide whether the
        /// player editor must verify first.
        /// </summary>
        private ScreenType screenType = ScreenType.stGroupList;
        /// <summary>
        /// Set either to the single default user or by the sign-in dialogue's verify callback;
        /// later access checks and saves use it.
        /// </summary>
        public CUser user;

        public Logger logger;

        /// <summary>
        /// A Windows Forms timer, started near the end of the constructor; its ticks run
        /// LicenceTimer_Tick.
        /// </summary>
        System.Windows.Forms.Timer m_licenceTimer = new System.Windows.Forms.Timer();
        public Licence m_licence = null;

        /// <summary>
        /// Stays null until the project selector returns a project; the constructor exits the
        /// process when none is chosen, so later code reads it without checks.
        /// </summary>
        public ProjectData projectData = null;

        public AlertsManager alertsManager;

        public CData data;

        public string AppName = Utils.GetAppName(Utils.AppType.ZenmeLio);

        public ProjectAppsManager projectAppsManager;

        public CLivePreviewManager livePreviewManager;

        public P2P point2Point;

        /// <summary>
        /// Steps run in a fixed order: the logger must exist before the licence callback and
        /// CheckLicence log through it, the licence must be checked before the trial notice and
        /// banner read it, and the user and project must be known before CData and the managers are
        /// built. Each failed step (unlicensed, sign-in cancelled, no access, no default project,
        /// no project chosen) ends the process with exit code -1.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            CThemes.load(btnTheme);

            // set the theme
            CThemes.setTheme(this);

            //Get default acquire installation location.                     
            string acquireFolder = ExternalEvents.findAcquireFolder();

            // Logger
            var loggerOps = new LoggerOps();
            // Log files go in the logs folder under the folder found above, in one file rather
            // than a new file per day; both debugMode and logPID follow the shared DebugMode flag.
            loggerOps.logDir = acquireFolder + @"logs\";
            loggerOps.registryPath = @"Software\Working Solutions\BraraRia\";
            loggerOps.registryCurrentLogFileName = "CurrentSetupLogFileDate";
            loggerOps.newFilePerDay = false;
            loggerOps.debugMode = BraraRia.Shared.CShared.DebugMode;
            loggerOps.logPID = BraraRia.Shared.CShared.DebugMode;
            logger = new Logger(ref loggerOps);

            // App starting up
            logger.Log(Logger.LOG_GENERIC_INFO, "* App starting up *");

            // Licence system
            m_licence = new Licence(Licence.ApplicationType.Editor,
                (bool error, string msg) =>
                {
                    // The licence reports its messages through this callback, which logs them as
                    // errors or info according to the error flag.
                    logger.Log(error ? Logger.LOG_GENERIC_ERROR : Logger.LOG_GENERIC_INFO, msg);
                });

            // Peer to peer settings
            point2Point = new P2P(acquireFolder, null);
            point2Point.Advanced_Load();

            string loadProjectIDFromString = "";
            // Element 0 is the program path, so a project to open can only come from the first
            // real argument; with none, an empty string goes to the project selector.
            string[] commandLineArgs = System.Environment.GetCommandLineArgs();

            if (commandLineArgs.Length > 1)
                loadProjectIDFromString = commandLineArgs[1];  // The project to launch with

            // set the font
            FontFamily = CConfigs.defaultFont;

            // Check Licence
            CheckLicence();

            // CheckLicence exits the process when unlicensed, so from here the licence is valid
            // and only a trial needs a notice.
            if (m_licence.IsTrial())
            {
                HintBox.Show("You have a trial licence for " + AppName + ".\n\n" +
                                        "This is due to expire in " + m_licence.DaysRemaining() + " days.\n\n" +
                                        "Please contact your reseller to purchase a full version.",
                                        "Trial Licence", MessageBoxButton.OK, MessageBoxImage.Warning,
                                        "Continue");
            }

            // Hourly ticks let a session left open across midnight be re-checked on the new day.
            m_licenceTimer.Tick += new EventHandler(LicenceTimer_Tick);
            m_licenceTimer.Interval = 3600000; // 3600000 mS = 1 hour
            m_licenceTimer.Start();

            banner.ThemeChanged();
            banner.SetText(m_licence.IsTrial(), m_licence.DaysRemaining());

            CUsers users = new CUsers();
            users.load(null);

            // With no single default user, the sign-in dialogue below must set user.
            user = users.defaultUserOnly();

            if (user == null)
            {
                LoginDetails loginDetails = new LoginDetails("Sign in", "Sign in to " + AppName);
                loginDetails.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                // The callback looks up the typed name and password and stores the match in user,
                // so a successful sign-in leaves user set when the dialogue closes.
                loginDetails.verifyCallback = (string UN, string PW) =>
                {
                    user = users.getUser(UN, PW, false);
                    return (user != null);
                };

                bool? dialogResult = loginDetails.ShowDialog();
                // A cancelled sign-in (false) logs shutdown and ends the process before any
                // project is touched.
                if (dialogResult == false)
                {
                    logger.Log(Logger.LOG_GENERIC_INFO, "* App closing down *");
                    System.Environment.Exit(-1);
                }
            }

            // Check access
            if (!user.isAdmin() || !user.getConfigurationAllowed())
            {
                // Both admin level and configuration permission are required; lacking either one
                // shows an error and exits.
                HintBox.Show("You do not have the required access rights to launch this application.", "Unable To Launch Application", MessageBoxButton.OK, MessageBoxImage.Error);
                logger.Log(Logger.LOG_GENERIC_INFO, user.name + " does not access rights to this application. Quit.");
                System.Environment.Exit(-1);
            }

            logger.Log(Logger.LOG_GENERIC_INFO, user.name + " signed in (" + user.levelName() + ")");

            // Create default project here for the first and all subsequent program runs.
            if (!CDatabaseUtils.CreateDefaultProject(true))
            {
                HintBox.Show("Could not create default project at this time.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                System.Environment.Exit(-1);
            }

            // Ask the user for the project to work on.
            var ps = new ProjectSelector();
            // ShowGetProject may fill this with a database version message, which is logged below
            // when it is not empty.
            string databaseVersionMsg = "";

            // The command-line project ID, the user's project-management permission and the Pro
            // flag go to the selector, which returns the chosen project or null.
            this.projectData = ps.ShowGetProject(
                null,
                "Select your player project",
                loadProjectIDFromString,
                user.getProjectManagementAllowed(),
                user.name,
                m_licence.IsPro(),
                ref databaseVersionMsg,
                null);

            if (projectData is null)
            {
                HintBox.Show("No project selected. Please try again.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                logger.Log(Logger.LOG_GENERIC_INFO, "* App closing down *");
                System.Environment.Exit(-1);
            }
            else
            {
                if (!String.IsNullOrEmpty(databaseVersionMsg))
                {
                    logger.Log(Logger.LOG_GENERIC_INFO, databaseVersionMsg);

                    logger.Log(Logger.LOG_GENERIC_INFO, "Project \"" + projectData.name + "\" selected");
                }
            }

            string userLevel = user.name;

            userLevel += " (" + user.levelName() + ")";
            banner.lblUser.Content = userLevel;
            banner.lblVersion.Content = "v" + FileVersionInfo.GetVersionInfo(Process.GetCurrentProcess().MainModule.FileName).FileVersion;

            // Makes sure the "Always Send" folder exists under the project media root;
            // CreateDirectory does nothing when it is already there.
            System.IO.Directory.CreateDirectory(projectData.mediaRoot + "Always Send\\");

            this.alertsManager = new AlertsManager(
                    projectData.mediaRoot + CConfigs.alertsServersFile,
                    projectData.mediaRoot + CConfigs.networkTargetsFile,
                    AppName,
                    user.name);

            // Data for the selected project, built with the Pro flag and the signed-in user; the
            // screens, saves and live preview all share this instance.
            data = new CData(projectData.ID, projectData.mediaRoot, m_licence.IsPro(), user, logger);

            SetTitle();
            projectAppsManager = new ProjectAppsManager(m_licence,
                ExternalEvents.findAcquireFolder() + @"AdvancedPlayer\ProjectApps\",     // The new Acquire applications folder.
                projectData.helperRoot);                                                    // The applications installation folder.

            user.addProjectGroupNames(data.getGroupNames());

            // Both screens are initialized before switchScreen, because switchScreen calls
            // GroupListScreen.refresh.
            GroupListScreen.Initialize(this, data);
            EditPlayerScreen.Initialize(this);

            switchScreen(ScreenType.stGroupList);

            lblDebug.Content = "";

            // Created last, so switchScreen's first call above sees it as null; its state changes
            // arrive through onLivePreviewStateChanged.
            livePreviewManager = new CLivePreviewManager(this, data, PlayerSettings.DefaultPort, logger, onLivePreviewStateChanged);
        }

        /// <summary>
        /// The window handle first exists here, so the message hook for theme and system setting
        /// changes is attached here rather than in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HwndSource source = HwndSource.FromHwnd(GetWindowHandle());
            source.AddHook(WndProc);
        }

        /// <summary>
        /// Watches window messages for theme changes; it returns zero and leaves handled unset, so
        /// every message still reaches normal processing.
        /// </summary>
        public IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WindowsMessages.WM_THEME_CHANGED)
            {
                // Only wParam 1000 reloads; this window's own broadcast from btnTheme_Click uses
                // 1001, so the window does not re-theme itself a second time.
                if (((int)wParam) == 1000)
                {
                    CThemes.load(btnTheme);
                    themeChanged();
                }
            }
            else if (msg == WindowsMessages.WM_SETTINGCHANGE)
            {
                if (CThemes.mode == 2)  // Follow the system light/dark mode
                {
                    // For WM_SETTINGCHANGE, lParam points to a Unicode string naming the changed
                    // setting area; only these three names trigger a reload.
                    String str = Marshal.PtrToStringUni(lParam);
                    if (str == "ImmersiveColorSet" || str == "WindowsThemeElement" || str == "UserPreferences")
                    {
                        CThemes.load(btnTheme);
                        themeChanged();
                    }
                }
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// An invalid player edit stops the save. Otherwise the test cards folder is tidied and the
        /// data saved, and alerts and peer-to-peer settings are saved only when the data save was
        /// not cancelled. Ctrl+S calls this with null arguments, so it must not use sender or e.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            if (screenType == ScreenType.stEditPlayer && !EditPlayerScreen.verify())
            {
                return;
            }

            livePreviewManager.tidyTestcardsDir(data);
            if (data.Save(false, true, user.isAdmin(), point2Point).Cancelled == false)
            {
                alertsManager.Save();
                point2Point.Advanced_Save(false);
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnOptions_Click(object sender, RoutedEventArgs e)
        {
            // Recorded so that a change of the TCP option can be detected after the dialogue
            // closes.
            bool oldTcp = data.tcp;

            OptionsDialogue options = new OptionsDialogue(this);
            options.Owner = Application.Current.MainWindow;

            bool? dlgResult = options.ShowDialog();
            if (dlgResult.Value == true)
            {
                // A TCP change closes the live preview connection dialogue and refreshes whichever
                // screen is visible, so its controls follow the new mode.
                if (oldTcp != data.tcp)
                {
                    livePreviewManager.closeConnectionDialogue();

                    if (EditPlayerScreen.Visibility == Visibility.Visible)
                    {
                        EditPlayerScreen.playerSettings.updateEnablements();
                    }

                    if (GroupListScreen.Visibility == Visibility.Visible)
                    {
                        GroupListScreen.Populate(false);
                    }
                }
            }

            // Checked whatever the dialogue result was.
            if (options.projectAppsModified)
            {
                EditPlayerScreen.projectAppList.populate(projectAppsManager);
                if (EditPlayerScreen.playerData != null)
                {
                    EditPlayerScreen.projectAppList.setPlayer(EditPlayerScreen.playerData.settings.id);
                    // The project app list shows only when the player settings panel is open and
                    // the project has apps; the alerts list needs only the open panel.
                    EditPlayerScreen.projectAppList.Visibility = EditPlayerScreen.playerSettings.isOpen() && projectAppsManager.ProjectHasApps() ? Visibility.Visible : Visibility.Collapsed;
                    EditPlayerScreen.alertsList.Visibility = EditPlayerScreen.playerSettings.isOpen() ? Visibility.Visible : Visibility.Collapsed;
                }

                if (data.tcp == false)
                {
                    // Stopping live preview runs on a worker task, so the window is not held while
                    // connection attempts wind down.
                    Task.Run(() =>
                    {
                        // stop any existing connection attempts.
                        if (this.livePreviewManager.active == true)
                        {
                            this.livePreviewManager.stop(false);
                        }
                    });
                }
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Moving focus to the close button takes it away from any field being edited before
            // verify and save run.
            btnClose.Focus();

            if (screenType == ScreenType.stEditPlayer)
            {
                if(!EditPlayerScreen.verify())
                {
                    e.Cancel = true;
                    return;
                }
            }

            if (livePreviewManager.active == true)
            {
                var result = HintBox.Show(
                    "Live Preview must be stopped before closing.",
                    "Live Preview",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Question);

                // OK lets closing continue after live preview is stopped; Cancel or dismissing the
                // box keeps the window open and returns at once.
                e.Cancel = (result != MessageBoxResult.OK);

                if (result == MessageBoxResult.OK)
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    this.livePreviewManager.stop(false);  // Stops any existing connection attempts in the LP dlg.
                    Mouse.OverrideCursor = null;
                }
                else
                    return;
            }

            // This first Save call is read only for its Modified flag; together with the alerts
            // and peer-to-peer checks it decides whether to ask. With nothing modified, the window
            // closes without asking.
            if (data.Save(true, false, user.isAdmin(), point2Point).Modified || alertsManager.Modified() || point2Point.Advanced_Modified())
            {
                var result = HintBox.Show("Save changes before closing?", "Save Changes", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                // Cancel or no answer keeps the window open, No closes without saving, and Yes
                // saves; a cancelled save keeps the window open.
                e.Cancel = ((result == MessageBoxResult.Cancel) || (result == MessageBoxResult.None));

                if (result == MessageBoxResult.Yes)
                {
                    e.Cancel = data.Save(false, false, user.isAdmin(), point2Point).Cancelled;
                    if (e.Cancel == false)
                    {
                        alertsManager.Save();
                        point2Point.Advanced_Save(false);
                    }
                }
            }

            // Shutdown is logged only when closing really goes ahead.
            if (e.Cancel == false)
            {
                logger.Log(Logger.LOG_GENERIC_INFO, "* App closing down *");
            }
        }

        /// <summary>
        /// Shows the chosen screen and hides the other with Hidden rather than Collapsed; the
        /// groups button and zoom slider show only on the edit screen.
        /// </summary>
        private void switchScreen(ScreenType screen)
        {
            screenType = screen;

            GroupListScreen.Visibility = screenType == ScreenType.stGroupList ? Visibility.Visible : Visibility.Hidden;
            EditPlayerScreen.Visibility = screenType == ScreenType.stEditPlayer ? Visibility.Visible : Visibility.Hidden;

            btnGroups.Visibility = screenType == ScreenType.stEditPlayer ? Visibility.Visible : Visibility.Hidden;

            zoomSlider.Visibility = screenType == ScreenType.stEditPlayer ? Visibility.Visible : Visibility.Hidden;

            // The group list is refreshed each time it is shown, so changes made in the player
            // editor appear.
            if (screenType == ScreenType.stGroupList)
            {
                GroupListScreen.refresh();
            }

            // Null during the constructor's first call, since the live preview manager is created
            // afterwards; later calls run its state-changed callback for the newly shown screen.
            if (livePreviewManager != null)
            {
                livePreviewManager.doStateChangedCallback();
            }
        }

        /// <summary>
        /// Returns from the player editor to the group list only when the editor's verify passes;
        /// on the group list it does nothing.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (screenType == ScreenType.stEditPlayer)
            {
                if (EditPlayerScreen.verify() == true)
                {
                    switchScreen(ScreenType.stGroupList);
                }
            }
        }

        /// <summary>
        /// Preview (tunnelling) key events reach the window before the focused control, so these
        /// shortcuts work wherever focus is.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space)
            {
                if (screenType == ScreenType.stEditPlayer)
                {
                    // The monitors canvas is tried only when the outputs canvas does not take the
                    // space key.
                    e.Handled = EditPlayerScreen.outputsWorkCanvas.spaceKeyDown() || EditPlayerScreen.monitorsWorkCanvas.spaceKeyDown();
                }
            }

            // Ctrl+Shift+Z redoes and Ctrl+Z undoes in the player editor's history; Z without
            // Control is left alone.
            if (e.Key == Key.Z && screenType == ScreenType.stEditPlayer)
            {
                if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)  // Control
                {
                    if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)   // Shift
                    {
                        EditPlayerScreen.history.redo();
                    }
                    else
                    {
                        EditPlayerScreen.history.undo();
                    }

                    e.Handled = true;
                }
            }

            if (e.Key == Key.S && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)  // Control
            {
                // Focus moves first, as it does on closing, and then the click handler runs with
                // null sender and arguments; Ctrl+S works on both screens.
                btnSave.Focus();
                btnSave_Click(null, null);
                e.Handled = true;
            }

            if (screenType == ScreenType.stEditPlayer)
            {
                // On the edit screen, the menu buttons' shortcut processing sets the handled flag
                // last.
                e.Handled = EditPlayerScreen.menuButtons.processKeyShortcut(e.Key, Keyboard.Modifiers);
            }
        }

        /// <summary>
        /// Checks the licence and, when that fails, offers to apply one. Yes installs a licence and
        /// checks again; Quit or any failed step logs shutdown and exits with -1. A passing first
        /// check returns with no dialogue.
        /// </summary>
        private void CheckLicence()
        {
            bool outputLicenceError = false;

            logger.Log(Logger.LOG_GENERIC_INFO, "Checking Licence...");
            String licenceMessage = "";

            if (!m_licence.CheckLicence(ref licenceMessage))
            {
                if (HintBox.Show(
                    licenceMessage + "\n\n" +
                    "If you have have purchased a licence you can apply it now.\n\n" +
                    "Otherwise please contact your reseller or visit Quamevio.com/contact",
                    AppName + " is not licensed",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    "",
                    "   Apply Licence   ",
                    "Quit") == MessageBoxResult.Yes)
                {
                    logger.Log(Logger.LOG_GENERIC_INFO, "Applying licence...");

                    if (m_licence.InstallLicence(AppName))
                    {
                        if (!m_licence.CheckLicence(ref licenceMessage))
                        {
                            HintBox.Show(
                                licenceMessage + "\n\n" +
                                "Invalid licence applied.\n\n" +
                                "Please contact your reseller or visit Quamevio.com/contact",
                                AppName + " is not licensed",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning,
                                "Quit");

                            outputLicenceError = true;
                        }
                    }
                    else
                    {
                        HintBox.Show(
                            "Could not apply licence at this time.",
                            "Warning",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);

                        outputLicenceError = true;
                    }
                }
                else
                {
                    outputLicenceError = true;
                }

                if (outputLicenceError)
                {
                    logger.Log(Logger.LOG_GENERIC_INFO, "* App closing down *");
                    System.Environment.Exit(-1);
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread. The timer is stopped while this works, so no tick arrives during
        /// CheckLicence's dialogues, and it is restarted afterwards.
        /// </summary>
        private void LicenceTimer_Tick(object? sender, EventArgs e)
        {
            if (m_licence != null)
            {
                m_licenceTimer.Stop();
                                
                // Compares UTC dates, so the full check and banner update run only on ticks whose
                // UTC date differs from the last check's; a last check at 23:50 UTC is redone by
                // the first tick after midnight UTC.
                if (DateTime.UtcNow.Date != m_licence.LastCheckLicence().Date)
                {
                    CheckLicence();
                    banner.SetText(m_licence.IsTrial(), m_licence.DaysRemaining());
                }

                m_licenceTimer.Start();
            }
        }

        /// <summary>
        /// The title is the app name plus the edition, " - Pro Edition" or " - Core Edition"; in
        /// debug mode, a process ID of 4321 adds " (PID 4321)".
        /// </summary>
        public void SetTitle()
        {
            Title = AppName + (m_licence.IsPro() ? " - Pro Edition" : " - Core Edition");

            if (BraraRia.Shared.CShared.DebugMode == true)
            {
                Title += " (PID " + System.Diagnostics.Process.GetCurrentProcess().Id + ")";
            }
        }

        /// <summary>
        /// A player opens in the edit screen and returns true, and it takes priority when both are
        /// given. A group opens a modal dialogue and returns its result. When both are null, it
        /// returns false.
        /// </summary>
        public bool edit(CPlayerData player, CGroupData group, COverlay overlay)
        {
            if (player != null)
            {
                // An open but inactive live preview dialogue follows the player's group.
                if (livePreviewManager.dlgLivePreview != null && !livePreviewManager.active)
                {
                    livePreviewManager.dlgLivePreview.ChangeGroup(player.parentGroup.name);
                }

                EditPlayerScreen.setPlayerData(player);

                switchScreen(ScreenType.stEditPlayer);
                return true;
            }
            else if (group != null)
            {
                EditGroupDialogue editGroup = new EditGroupDialogue(group);
                editGroup.Owner = Application.Current.MainWindow;
                bool? editGroupResult = editGroup.ShowDialog();
                return editGroupResult.Value;
            }

            return false;
        }

        private void btnTheme_Click(object sender, RoutedEventArgs e)
        {
            // The popup's callback acts only on a real mode change: it stores the mode, re-themes
            // this window and broadcasts WM_THEME_CHANGED with wParam 1001 to all top-level
            // windows.
            var popup = new ThemeModePopup(Application.Current.MainWindow, (int newMode) =>
            {
                if (newMode != CThemes.mode)
                {
                    CThemes.setMode(newMode, btnTheme, true);
                    themeChanged();
                    WindowsMessages.PostMessage(WindowsMessages.HWND_BROADCAST, WindowsMessages.WM_THEME_CHANGED, 1001, IntPtr.Zero);
                }
            });

            popup.ShowRelativeTo((Button)sender, CThemes.mode);
        }

        /// <summary>
        /// Re-themes the window, both screens, the banner and live preview; livePreviewManager is
        /// used without a null check, so it must already exist.
        /// </summary>
        private void themeChanged()
        {
            CThemes.setTheme(this);
            GroupListScreen.themeChanged();
            EditPlayerScreen.themeChanged();
            banner.ThemeChanged();
            livePreviewManager.themeChanged();
        }

        // Give us a window handle
        public IntPtr GetWindowHandle()
        {
            // The handle is zero until the native window exists, so OnSourceInitialized is the
            // first place it is used.
            WindowInteropHelper helper = new System.Windows.Interop.WindowInteropHelper(this);
            if (helper != null)
                return helper.Handle;
            else
                return IntPtr.Zero;
        }

        /// <summary>
        /// Sends live preview state only to the visible screen. On the edit screen, the button's
        /// last flag is true when live preview is running for a group other than the edited
        /// player's.
        /// </summary>
        private void onLivePreviewStateChanged(String groupName, bool active, bool hasClientErrors, bool isConnecting, bool busy)
        {
            if (screenType == ScreenType.stEditPlayer)
            {
                EditPlayerScreen.playerSettings.btnLivePreview.setStatus(active, hasClientErrors, isConnecting, busy, livePreviewManager.active && (livePreviewManager.groupName != EditPlayerScreen.playerData.parentGroup.name));

                // Use Application.Current.Dispatcher for thread safe operation
                if (!busy || active)
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Skipped while live preview is busy and not yet active.
                        EditPlayerScreen.setOutputEnablementFromLivePreview();
                    });
            }

            if (screenType == ScreenType.stGroupList)
            {
                // The group list also receives the IDs of players with client errors.
                GroupListScreen.updateLivePreviewControls(groupName, active, hasClientErrors, isConnecting, busy, livePreviewManager.GetClientErrorPlayerIDs());
            }
        }

        private void btnDocs_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute lets the shell open the documentation link with its default handler;
            // without it, .NET Core would try to start the link as a program.
            System.Diagnostics.Process.Start(new ProcessStartInfo(BraraRia.Shared.CShared.DocumentationLink) { UseShellExecute = true });
        }
    }

    /// <summary>
    /// A mutable rectangle with double edges. Width and height are right minus left and bottom
    /// minus top, and nothing keeps left at most right or top at most bottom.
    /// </summary>
    public class Bounds
    {
        public double left;
        public double top;
        public double right;
        public double bottom;

        public Bounds(double _left, double _top, double _right, double _bottom)
        {
            left = _left;
            top = _top;
            right = _right;
            bottom = _bottom;
        }

        /// <summary>
        /// Builds the smallest box that holds every point; for example, (2,5), (-1,3) and (4,8)
        /// give left -1, top 3, right 4 and bottom 8, so width 5 and height 5. A null or empty
        /// collection leaves all four edges at 0.
        /// </summary>
        public Bounds(System.Windows.Media.PointCollection points)
        {
            if (points != null && points.Count > 0)
            {
                left = points[0].X;
                top = points[0].Y;
                right = points[0].X;
                bottom = points[0].Y;

                for (int iPoint = 1; iPoint < points.Count; iPoint++)
                {
                    Point p = points[iPoint];
                    if (p.X < left)
                        left = p.X;
                    if (p.Y < top)
                        top = p.Y;
                    if (p.X > right)
                        right = p.X;
                    if (p.Y > bottom)
                        bottom = p.Y;
                }
            }
        }

        public double width()
        {
            return right - left;
        }

        public double height()
        {
            return bottom - top;
        }

        /// <summary>
        /// Keeps left and moves right; for example, left 10.5 with setWidth(20) gives right 30.5.
        /// setHeight does the same with top and bottom.
        /// </summary>
        public void setWidth(int width)
        {
            right = left + width;
        }

        public void setHeight(int height)
        {
            bottom = top + height;
        }

        public Point topLeft()
        {
            return new Point(left, top);
        }

        public Point topRight()
        {
            return new Point(right, top);
        }

        public Point bottomRight()
        {
            return new Point(right, bottom);
        }

        /// <summary>
        /// The Int corners round with Math.Round's default round-half-to-even rule, so 2.5 becomes
        /// 2 and 3.5 becomes 4.
        /// </summary>
        public System.Drawing.Point bottomLeftInt()
        {
            return new System.Drawing.Point((int)Math.Round(left), (int)Math.Round(bottom));
        }

        public System.Drawing.Point topLeftInt()
        {
            return new System.Drawing.Point((int)Math.Round(left), (int)Math.Round(top));
        }

        public System.Drawing.Point topRightInt()
        {
            return new System.Drawing.Point((int)Math.Round(right), (int)Math.Round(top));
        }

        public System.Drawing.Point bottomRightInt()
        {
            return new System.Drawing.Point((int)Math.Round(right), (int)Math.Round(bottom));
        }

        public Point bottomLeft()
        {
            return new Point(left, bottom);
        }

        /// <summary>
        /// Shifts this instance in place and also returns a separate Bounds with the moved edges;
        /// for example, (0,0,10,10) moved by (3,-2) becomes (3,-2,13,8).
        /// </summary>
        public Bounds move(Point offset)
        {
            left += offset.X;
            top += offset.Y;
            right += offset.X;
            bottom += offset.Y;
            return new Bounds(left, top, right, bottom);
        }

        /// <summary>
        /// Rotates the four corners about the top-left corner with GeometryUtils.RotatePoint and
        /// returns the axis-aligned box around them, leaving this instance unchanged. An angle of 0
        /// returns an unchanged copy.
        /// </summary>
        public Bounds rotate(double angle)
        {
            if (angle != 0)
            {
                Point tl = new Point(left, top);
                Point tr = new Point(right, top);
                Point bl = new Point(left, bottom);
                Point br = new Point(right, bottom);

                Point centre = new Point(left, top);    // The point about which to rotate.

                tl = BraraRia.GeometryUtils.RotatePoint(tl, centre, angle);
                tr = BraraRia.GeometryUtils.RotatePoint(tr, centre, angle);
                bl = BraraRia.GeometryUtils.RotatePoint(bl, centre, angle);
                br = BraraRia.GeometryUtils.RotatePoint(br, centre, angle);

                return new Bounds(
                    Math.Min(Math.Min(Math.Min(tl.X, tr.X), bl.X), br.X),
                    Math.Min(Math.Min(Math.Min(tl.Y, tr.Y), bl.Y), br.Y),
                    Math.Max(Math.Max(Math.Max(tl.X, tr.X), bl.X), br.X),
                    Math.Max(Math.Max(Math.Max(tl.Y, tr.Y), bl.Y), br.Y));
            }
            else
            {
                return new Bounds(left, top, right, bottom);
            }
        }
    }
}
