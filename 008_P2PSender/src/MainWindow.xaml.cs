/*
 * Runs a window, started by an editor with command-line arguments, that deploys a project's files
 * to players listed in a groups file and shows each player's progress. The constructor checks the
 * arguments and the project and sets up logging. Initialize then loads the settings and groups,
 * and ReloadPlayersFromGroups builds one cell per group and one per main or backup player.
 * Deploying runs DoDeploy, which restarts a P2PSender through Start and Stop and broadcasts a
 * manifest built from the project files. The sender reports back through the IDeployStatus
 * callbacks, each of which moves to the UI dispatcher, updates the player's cell, adds a
 * recent-log entry and may post a status to the editor. isCancelling is checked before and inside
 * each dispatched callback, so updates queued during a cancel are dropped.
 */
using System;
using System.CodeDom;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Collections;
using GalmeVex;
using Acquire;
using Path = System.IO.Path;
using System.Security.Cryptography.Xml;
using System.Text.RegularExpressions;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.ConstrainedExecution;
using BraraRia;
using static System.Formats.Asn1.AsnWriter;
using System.Windows.Markup;

namespace P2P
{
    public partial class MainWindow : Window, IDeployStatus
    {
        /// <summary>
        /// Controls whether Initialize shows the three debug buttons. It starts false and nothing
        /// in this class sets it.
        /// </summary>
        private bool DevMode = false;
        /// <summary>
        /// Created near the end of the constructor with the editor's window handle. Until then it
        /// is null, so the ?. calls that post status to the editor do nothing.
        /// </summary>
        private MessageWindow? messageWindow = null;
        /// <summary>
        /// Loaded by GUID in the constructor, and the process exits if it is not found. After the
        /// constructor, members use it without null checks.
        /// </summary>
        private ProjectData project = null!;   // Internal 
        /// <summary>
        /// Built by Initialize from groups.xml under the project's media root. If that file is
        /// missing it keeps its old value, which is null on first load, and ReloadPlayersFromGroups
        /// then builds no rows.
        /// </summary>
        private CGroups groups = null!;             // Internal - List of group names and items
        /// <summary>
        /// Null until the logging setup in the constructor runs, so the exit taken when the install
        /// folder is missing writes no log line.
        /// </summary>
        public BraraRia.Classes.Logger? logger = null;
        private string projectGUID = "";           // Input - project Id
        /// <summary>
        /// Flat list of every main and backup player built by ReloadPlayersFromGroups. It is passed
        /// whole to the sender, anyPlayerSelected scans it, and its Count is the total
        /// SelectionHandler compares against for the select-all box.
        /// </summary>
        private List<P2PShared.P2PPlayer> players = new List<P2PShared.P2PPlayer>();
        /// <summary>
        /// The sender currently running, if any. Start replaces it only after Stop has stopped and
        /// awaited the previous one.
        /// </summary>
        private P2PSender? sender = null;
        /// <summary>
        /// Task returned by the sender's Start. It is kept so Stop can wait for the run to end
        /// before clearing the sender.
        /// </summary>
        private static Task? startTask = null;
        /// <summary>
        /// Created in the constructor and filled by settings.Load in Initialize. It supplies
        /// concurrency, connections per player, deleteAfterDays, sendPlayer, onlyNewerPlayer and
        /// backgroundStaging.
        /// </summary>
        private CSettings settings = null!;
        /// <summary>
        /// Taken from -un. It is required, and it is written into the manifest and the deploy log
        /// line.
        /// </summary>
        private string userName = "";               // Parameter passed from the editor
        /// <summary>
        /// Install folder returned by Utils.FindAcquireFolder. It is the base for the logs folder
        /// and for the codec and chromium folder checks.
        /// </summary>
        private string acquireDir = "";
        /// <summary>
        /// True from DoDeploy until AllDeployCompleteCallback or Cancel clears it. OnDeployClick
        /// uses it to decide whether a click starts a deploy or cancels one.
        /// </summary>
        private bool isDeploying = false;
        /// <summary>
        /// True only while Cancel is running. Every status callback drops its update while it is
        /// set, and OnDeployClick ignores clicks.
        /// </summary>
        private bool isCancelling = false;
        /// <summary>
        /// Set by any callback that reports a failed player. AllDeployCompleteCallback uses it to
        /// choose the summary wording and icon.
        /// </summary>
        private bool deployIssues = false;
        /// <summary>
        /// Environment.TickCount in milliseconds when a deploy starts, used to compute the elapsed
        /// time in the completion summary.
        /// </summary>
        private int startDeploy = 0;
        /// <summary>
        /// Fetched from the icon's resources on first use by SetDeployButton and reused after that.
        /// </summary>
        private Storyboard? deployButtonSpin = null;    // The animation of the button


        /// <summary>
        /// Player cells keyed by player id. Every callback and SelectionHandler index into it
        /// without checking, so ids from the sender must match ids built by
        /// ReloadPlayersFromGroups.
        /// </summary>
        public Dictionary<string, ListCellControl> playerCellList = new Dictionary<string, ListCellControl>();
        /// <summary>
        /// Group name cells keyed by group name. SelectionHandler uses them to set each group's
        /// checkbox.
        /// </summary>
        public Dictionary<string, ListCellControl> groupCellList = new Dictionary<string, ListCellControl>();
        /// <summary>
        /// Every cell, including the disabled filler cells, so OnShowMessage can refresh the theme
        /// of all of them.
        /// </summary>
        public List<ListCellControl> allCellsList = new List<ListCellControl>();
        /// <summary>
        /// Per-player queue of timestamped messages, capped at P2PShared.MAX_RECENT_LOGS, shown by
        /// showPlayerLogs.
        /// </summary>
        public Dictionary<string, Queue<string>> playerRecentLogs = new Dictionary<string, Queue<string>>();

        // Window Init ////////////////////////////////////////////////////////////////////

        public MainWindow()
        {
            // Shows an error box, logs and ends the process with exit code 0. Each argument check
            // below that fails ends here, so the code after the checks runs only with the required
            // arguments present.
            void NotRunFromEditor()
            {
                HintBox.Show("This application can only be launched from the Editor.","Point2Point",MessageBoxButton.OK,MessageBoxImage.Error,HintBox.MessageBoxIcon.None,"","","","");
                logger?.Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO,"App closed");
                Environment.Exit(0);
            }



            // Make sure we are run from an Acquire installation
            acquireDir = Utils.FindAcquireFolder(false);
            // A missing install folder is treated the same as not being launched from the editor.
            if (!Directory.Exists(acquireDir))
                NotRunFromEditor();

            // Init logging
            BraraRia.Classes.LoggerOps props = new BraraRia.Classes.LoggerOps();
            // Logs go into a logs subfolder of the install folder. The logger is also given a
            // registry path and value name, and newFilePerDay starts a new file each day.
            props.logDir = acquireDir + "logs\\";
            props.registryPath = "Software\\Example Vendor\\BraraRia\\";
            props.registryCurrentLogFileName = "CurrentP2PSenderLogFileDate";
            props.newFilePerDay = true;
            props.logPID = false;           // Don't show PID. All rows would be this application.
            logger = new BraraRia.Classes.Logger(ref props);
            logger?.Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO,"App started");

            // Process command line
            string[] args = Environment.GetCommandLineArgs();
            // Stays 0 if -eh is missing or its value does not parse, and 0 triggers the exit
            // below.
            int editorHwnd = 0;
            // Each flag takes the next argument as its value. The i < args.Length-1 guard skips a
            // flag given as the last argument, and if a flag repeats, the last value wins.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-pid" && (i < args.Length-1))    
                    projectGUID = args[i + 1];
                if (args[i] == "-un" && (i < args.Length-1))            // User name
                    userName = args[i + 1];
                // A non-numeric value fails TryParse and leaves editorHwnd at 0.
                if (args[i] == "-eh" && (i < args.Length-1) && int.TryParse(args[i + 1],out int h))          // Editor handle
                    editorHwnd = h;     // Sent as -eh 
            }

            // Check the user name
            if (editorHwnd == 0)
            {
                logger?.Log(BraraRia.Classes.Logger.LOG_GENERIC_ERROR,"No editor window found");
                NotRunFromEditor();
            }
            if (string.IsNullOrEmpty(userName))
            {
                logger?.Log(BraraRia.Classes.Logger.LOG_GENERIC_ERROR, "No user found");
                NotRunFromEditor();
            }
            logger?.Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO,$"Logged in Editor user={userName}");

            // Get the project
            if (string.IsNullOrEmpty(projectGUID))
            {
                logger?.Log(BraraRia.Classes.Logger.LOG_GENERIC_ERROR,$"No Project Id");
                NotRunFromEditor();
            }
            // The first argument passed to GetProject is an empty string; the lookup uses the GUID
            // from -pid.
            project = GalmeVex.CDatabaseUtils.GetProject("", projectGUID);
            // Exits directly instead of through NotRunFromEditor, so no message box is shown for
            // an unknown project.
            if (project == null)
            {
                logger?.Log(BraraRia.Classes.Logger.LOG_GENERIC_ERROR,$"Project not found: {projectGUID}");
                logger?.Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO,"App closed");
                Environment.Exit(0);
            }
 
            // Get the groups
            string filename = project.mediaRoot + P2PShared.ALWAYS_SEND_FOLDER + "groups.xml";
            // This check only logs. Initialize builds the same path again and checks for the file
            // before loading groups.
            if (!File.Exists(filename))
            {
                logger?.Log(BraraRia.Classes.Logger.LOG_GENERIC_ERROR, $"Groups file not found ({filename})");
                logger?.Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO,"App closed");
            }

            // Get settings that might have been preveiously stored for this project (such as the number of concurrent players)
            settings = new CSettings();

            // Must run before the theme calls and Initialize, which use the named controls from
            // the XAML.
            InitializeComponent();

            // Set the window theme
            BraraRia.CThemes.load(null);
            // The theme is loaded first and then applied to this window. OnShowMessage repeats the
            // same pair.
            BraraRia.CThemes.setTheme(this);

            // Load settings and players from Nuke
            this.Initialize(true);

            // Window and messages
            this.Title = P2PShared.WINDOW_TITLE + " - v" + Process.GetCurrentProcess().MainModule!.FileVersionInfo.FileVersion;
            // Created after Initialize, so editor posts only start once this handle exists.
            messageWindow = new MessageWindow(this, editorHwnd);

            // Init UI
            lblUser.Content = userName;
            lblProject.Content = "Project: " + project.name;
            panelGroups.Background = null;
            panelGroupItems.Background = null;
        }

        // Window Handling ////////////////////////////////////////////////////////////////

        // Close the app

        private async void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // While a deploy is running, the user must confirm. Choosing Cancel sets e.Cancel
            // before any await, so the window stays open.
            if (isDeploying)
            {
                MessageBoxResult result = HintBox.Show("Closing will cancel current deployments.\n\nContinue?",
                    P2PShared.WINDOW_TITLE,
                    MessageBoxButton.OKCancel, MessageBoxImage.Warning, HintBox.MessageBoxIcon.None, "", "", "", "");
                if (result != MessageBoxResult.OK)
                {
                    e.Cancel = true;
                    return;
                }
                else
                {
                    logger?.Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "User chose to close the app while deploying. Current deployments will be cancelled.");
                }
            }
            // Stops the sender and waits for its task before shutting the application down.
            await Stop();
            logger?.Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "App closed");
            Application.Current.Shutdown();
        }

        // Start and stop the sender task

        private async Task Start(IEnumerable<P2PShared.P2PPlayer> players, bool isCommitting)
        {
            // Any earlier sender is stopped and awaited first, so only one sender runs at a time.
            await Stop();

            // The full player list is passed. Which players take part is carried by each player
            // object's selected flag.
            sender = new P2PSender(this, players, settings.concurrentPlayers, settings.connectionsPerPlayer, project);
            // The sender was just created, so this check always passes here.
            if (sender != null)
            {
                // The run task is not awaited here. DoDeploy goes on to broadcast the manifest
                // while it runs, and Stop awaits it later.
                startTask = sender.Start(isCommitting);
                logger?.Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Sender Started");
            }
        }

        /// <summary>
        /// Does nothing when no sender exists. Exceptions from stopping and from the awaited task
        /// are swallowed, so both fields are always cleared and close or cancel can carry on.
        /// </summary>
        private async Task Stop()
        {
            if (sender != null)
            {
                try
                {
                    sender.Stop();
                }
                catch (Exception)
                {
                }

                try
                {
                    if (startTask != null)
                        await startTask;
                }
                catch (Exception)
                {
                }

                sender = null;
                startTask = null;
                logger?.Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Sender Stopped");
            }
        }

        // Start deployment. Staging or Committing.

        private async Task BroadcastManifestAsync(bool commit, bool rebootAfterCommit, int deleteAfterDays, bool sendPlayer, bool onlyNewerPlayer)
        {
            // Logs the user before anything else, even when no sender exists.
            logger?.Log(BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Deploy Started. Logged in Editor user=" + userName);

            // Does nothing if Start left no sender.
            if (sender != null)
            {
                // Get the folders to send
                List<string> folders = new List<string>(){P2PShared.P2P_DIR_ALWAYS_SEND, P2PShared.P2P_DIR_HELPERS};
                if (sendPlayer)
                {
                    if (Directory.Exists(acquireDir + P2PShared.CODECS_FOLDER))
                        folders.Add(P2PShared.P2P_DIR_CODECS);
                    if (Directory.Exists(acquireDir + P2PShared.CHROMIUM_FOLDER))
                        folders.Add(P2PShared.P2P_DIR_CHROMIUM);
                }

                // Get the files to send
                List<P2PShared.P2PFileInfo> files = P2PShared.GetProjectFiles(acquireDir, project, sendPlayer, folders);
                
                // Generate a JSON manifest file from the file list
                string manifest = P2PShared.MakeManifest(commit, rebootAfterCommit, deleteAfterDays, userName, project, onlyNewerPlayer, folders, files);

                // Send the manifest to all players
                sender.ResetProgress();
                await sender.BroadcastManifestAsync(manifest);
            }
        }
        public async void OnDeployClick(object _sender, RoutedEventArgs e)
        {
            // Clicks are ignored while a cancel is in progress.
            if (!isCancelling)      // Non-reentrant, in case double clicked
            {
                // The same button starts a deploy or cancels the running one, depending on
                // isDeploying.
                if (!isDeploying)
                {
                    // Start
                    foreach (var playerCell in playerCellList)
                        playerCell.Value.InitStatusAndProgress();

                    // The button always commits. Rebooting after the commit follows the checkbox.
                    await DoDeploy(true, cbRebootAfterCommit.IsChecked == true);
                }
                else
                {
                    // Cancel
                    Cancel(true);
                }
            }
        }

        /// <summary>
        /// async void, so callers such as Initialize continue as soon as it reaches its first
        /// pending await.
        /// </summary>
        private async void Cancel(bool sendToEditor)
        {
            if (!isCancelling)      // Non-reentrant, button is probably already disabled
            {
                // isDeploying is cleared first, and isCancelling blocks both new clicks and
                // callback updates while the sender is torn down.
                isDeploying = false;
                isCancelling = true; // Suppress future messages
                SetDeployButton(false);

                // Waits for the sender and its task to finish so no new callbacks are raised for
                // this run.
                await Stop();

                // Flush message queue
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);

                // Reset all status    
                foreach (var playerCell in playerCellList)
                {
                    // Each player cell is reset. With sendToEditor, the editor is also told that
                    // each player was cancelled.
                    playerCell.Value.InitStatusAndProgress();
                    if (sendToEditor)
                        messageWindow?.PostDeployStatusToEditor(playerCell.Value.player!.id, MessageWindow.EditorDeployStatus.Cancelled);
                }
                // Updates are allowed again only after the reset is done.
                isCancelling = false;
            }
        }

        public async Task DoDeploy(bool commit, bool rebootAfterCommit)
        {
            // Does nothing when no player is selected.
            if (anyPlayerSelected())
            {
                // Staging, where commit is false, proceeds only when backgroundStaging is on.
                // settings is checked for null here but dereferenced with ! below.
                if (!commit && settings != null && !settings.backgroundStaging)
                    return;                 // Nothing to do, no background staging
 
                isDeploying = true;
                // TickCount is in milliseconds. AllDeployCompleteCallback divides the difference
                // by 1000.
                startDeploy = Environment.TickCount;
                deployIssues = false;
                SetDeployButton(true);

                // Resets every cell, not only the selected ones.
                foreach (var playerCell in playerCellList)
                    playerCell.Value.InitStatusAndProgress();                   //  Initialize status and progress bar for all the players

                // Create a p2p sender and start the broadcasting tasks
                await Start(players, commit);
                await BroadcastManifestAsync(commit, rebootAfterCommit, settings!.deleteAfterDays, commit && settings.sendPlayer, settings.onlyNewerPlayer);
            }
        }
        /// <summary>
        /// Each callback checks isCancelling on the calling thread and again inside the dispatched
        /// action, because a cancel can start between posting and running.
        /// </summary>
        public void QueuedCallback(P2PShared.P2PPlayer player)
        {
            if (isCancelling) return;
            Dispatcher.BeginInvoke(() =>
            {
                if (isCancelling) return;
                playerCellList[player.id].SetStatus("Queued...");
                // A value of 100 with the indeterminate flag shows a busy bar while waiting for a
                // slot.
                playerCellList[player.id].SetProgress(100, "", true);       // Indeterminate progress bar
                // The editor is told the player is deploying as soon as it is queued.
                messageWindow?.PostDeployStatusToEditor(player.id, MessageWindow.EditorDeployStatus.Deploying);
                playerLog(player.id, BraraRia.Classes.Logger.LOG_GENERIC_INFO, $"Queued...");
            });
        }

        public void ConnectingCallback(P2PShared.P2PPlayer player)
        {
            if (isCancelling) return;
            Dispatcher.BeginInvoke(() =>
            {
                if (isCancelling) return;
                // The log line records the player's server and P2P port, for example
                // "Connecting... host:port".
                playerLog(player.id, BraraRia.Classes.Logger.LOG_GENERIC_INFO, $"Connecting... {player.server}:{player.portP2P}");
                playerCellList[player.id].SetStatus("Connecting...");
                playerCellList[player.id].SetProgress(100, "", true);
            });
        }
            
        /// <summary>
        /// Marks the run as having issues and reports Error to the editor. The message goes only to
        /// the player log.
        /// </summary>
        public void ConnectFailedCallback(P2PShared.P2PPlayer player, string message)
        {
            if (isCancelling) return;
            Dispatcher.BeginInvoke(() =>
            {
                if (isCancelling) return;
                playerCellList[player.id].SetStatus("Failed to connect");
                playerCellList[player.id].SetProgress(-1,"", false);
                messageWindow?.PostDeployStatusToEditor(player.id, MessageWindow.EditorDeployStatus.Error);
                deployIssues = true;
                playerLog(player.id, BraraRia.Classes.Logger.LOG_GENERIC_ERROR, $"Failed to connect. {message}");     // May not get this one as the editor could stop listening before our message arrives
            });
        }
        
        /// <summary>
        /// The extra message is appended only when it is non-empty, for example "Up to date.
        /// reason".
        /// </summary>
        public void UpToDateCallback(P2PShared.P2PPlayer player, string message)
        {
            if (isCancelling) return;
            Dispatcher.BeginInvoke(() =>
            {
                if (isCancelling) return;
                playerCellList[player.id].SetStatus(Path.GetFileName("Up to date"));
                playerCellList[player.id].SetProgress(-1, "", false);
                messageWindow?.PostDeployStatusToEditor(player.id, MessageWindow.EditorDeployStatus.Success);
                playerLog(player.id, BraraRia.Classes.Logger.LOG_GENERIC_INFO, $"Up to date" + ((string.IsNullOrEmpty(message)?"":$". {message}")));
            });
        }

        /// <summary>
        /// Ends the deploying state and restores the button. The summary dialog is shown only for
        /// commits, not for staging.
        /// </summary>
        public void AllDeployCompleteCallback(bool isCommitting)
        {
            if (isCancelling) return;
            Dispatcher.BeginInvoke(() => 
            {
                if (isCancelling) return;
                isDeploying = false;
                SetDeployButton(false);
                if (isCommitting)
                {
                    // Example: 135000 ms elapsed gives seconds 135, minutes 2 and secs 15, shown
                    // as "2m 15s." 42000 ms gives "42 seconds."
                    int seconds = (Environment.TickCount - startDeploy)/1000;
                    int minutes = seconds/60;
                    int secs = seconds%60;
                    HintBox.Show((deployIssues?"One or more players failed to deploy the project.\n\n":"All players have finished deploying the project.\n\n") +
                        (deployIssues?"Finished with errors in ":"Completed in ") + (minutes>0?$"{minutes}m {secs}s.":$"{secs} seconds."),
                        P2PShared.WINDOW_TITLE,
                        MessageBoxButton.OK, deployIssues?MessageBoxImage.Warning:MessageBoxImage.Information, deployIssues?HintBox.MessageBoxIcon.Error:HintBox.MessageBoxIcon.Information,
                        "", "", "", "");
                }
            });
        }

        /// <summary>
        /// These callbacks use Application.Current?.Dispatcher, so nothing is posted when there is
        /// no current application. The status shows only the file name, not its path.
        /// </summary>
        public void FileStartCallback(P2PShared.P2PPlayer player, string file)
        {
            if (isCancelling) return;
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                if (isCancelling) return;
                file = Path.GetFileName(file);
                playerCellList[player.id].SetStatus(Path.GetFileName(file));
            });
        }

        /// <summary>
        /// Each completed file is written to the player log and shown as "&lt;name&gt; complete".
        /// </summary>
        public void FileCompleteCallback(P2PShared.P2PPlayer player, string file)
        {
            if (isCancelling) return;
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                if (isCancelling) return;
                file = Path.GetFileName(file);
                playerLog(player.id, BraraRia.Classes.Logger.LOG_GENERIC_INFO, $"File Sent: {Path.GetFileName(file)}");
                playerCellList[player.id].SetStatus($"{Path.GetFileName(file)} complete");  
            });
        }

        /// <summary>
        /// The attempt count goes only to the log. The cell just shows "File retry".
        /// </summary>
        public void FileRetryCallback(P2PShared.P2PPlayer player, string file, long attempt)
        {
            if (isCancelling) return;
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                if (isCancelling) return;
                file = Path.GetFileName(file);
                playerLog(player.id, BraraRia.Classes.Logger.LOG_GENERIC_INFO, $"File Send Retry ({attempt}): {Path.GetFileName(file)}");
                playerCellList[player.id].SetStatus($"File retry");
            });
        }

        /// <summary>
        /// Treated as a failed player: the bar stops, Error goes to the editor and deployIssues is
        /// set.
        /// </summary>
        public void DiskFullCallback(P2PShared.P2PPlayer player)
        {
            if (isCancelling) return;
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                if (isCancelling) return;
                playerCellList[player.id].SetStatus("Disk full");
                playerCellList[player.id].SetProgress(-1, "", false);
                messageWindow?.PostDeployStatusToEditor(player.id, MessageWindow.EditorDeployStatus.Error);
                deployIssues = true;
                playerLog(player.id, BraraRia.Classes.Logger.LOG_GENERIC_ERROR, "Disk full");
            });
        }

        /// <summary>
        /// A file-level error is only logged and shown, without setting deployIssues or notifying
        /// the editor. An error with no file sets deployIssues, yet still reports Deploying to the
        /// editor because the deploy continues.
        /// </summary>
        public void ErrorCallback(P2PShared.P2PPlayer player, string file, string message)
        {
            if (isCancelling) return;
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                if (isCancelling) return;
                if (!string.IsNullOrEmpty(file))
                {
                    playerLog(player.id, BraraRia.Classes.Logger.LOG_GENERIC_ERROR, $"File Send Error: {Path.GetFileName(file)} ({message})");
                    playerCellList[player.id].SetStatus($"File error");
                }
                else
                {
                    playerCellList[player.id].SetStatus($"Error: {message}");
                    messageWindow?.PostDeployStatusToEditor(player.id, MessageWindow.EditorDeployStatus.Deploying);              // Despite the error, we can continue deploying. 
                    deployIssues = true;
                    playerLog(player.id, BraraRia.Classes.Logger.LOG_GENERIC_ERROR, $"Error. {message}");
                }
            });
        }

        /// <summary>
        /// End state of a staging run: the player has the files and awaits a commit, and the editor
        /// is told Success.
        /// </summary>
        public void StagedCallback(P2PShared.P2PPlayer player)
        {
            if (isCancelling) return;
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                if (isCancelling) return;
                playerCellList[player.id].SetStatus("Ready to commit");
                playerCellList[player.id].SetProgress(-1, "", false);
                messageWindow?.PostDeployStatusToEditor(player.id, MessageWindow.EditorDeployStatus.Success);
                playerLog(player.id, BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Ready to commit");
            });
        }

        /// <summary>
        /// A staging failure is reported to the editor as Error and counts toward deployIssues.
        /// </summary>
        public void StagingErrorCallback(P2PShared.P2PPlayer player, string message)
        {
            if (isCancelling) return;
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                if (isCancelling) return;
                playerCellList[player.id].SetStatus("Download failed");
                playerCellList[player.id].SetProgress(-1, "", false);
                messageWindow?.PostDeployStatusToEditor(player.id, MessageWindow.EditorDeployStatus.Error);
                deployIssues = true;
                playerLog(player.id, BraraRia.Classes.Logger.LOG_GENERIC_ERROR, $"Download failed. {message}");
            });
        }

        /// <summary>
        /// Switches the bar back to indeterminate while the player applies the staged files.
        /// </summary>
        public void CommittingCallback(P2PShared.P2PPlayer player)
        {
            if (isCancelling) return;
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                if (isCancelling) return;
                playerLog(player.id, BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Committing...");
                playerCellList[player.id].SetStatus("Committing...");
                playerCellList[player.id].SetProgress(100, "", true);
            });
        }

        /// <summary>
        /// Counted as a success. Any extra message is appended to the log line.
        /// </summary>
        public void CompletedWithRebootCallback(P2PShared.P2PPlayer player, string message)
        {
            if (isCancelling) return;
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                if (isCancelling) return;
                playerCellList[player.id].SetStatus("Completed with reboot");
                playerCellList[player.id].SetProgress(-1, "", false);
                messageWindow?.PostDeployStatusToEditor(player.id, MessageWindow.EditorDeployStatus.Success);
                playerLog(player.id, BraraRia.Classes.Logger.LOG_GENERIC_INFO, "Completed with reboot" + ((string.IsNullOrEmpty(message)?"":$". {message}")));
            });
        }

        /// <summary>
        /// Reported to the editor as Error and counted toward deployIssues, even though the player
        /// completed.
        /// </summary>
        public void CompletedWithIssuesCallback(P2PShared.P2PPlayer player, string message)
        {
            if (isCancelling) return;
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                if (isCancelling) return;
                playerCellList[player.id].SetStatus("Completed with issues");
                playerCellList[player.id].SetProgress(-1, "", false);
                messageWindow?.PostDeployStatusToEditor(player.id, MessageWindow.EditorDeployStatus.Error);
                deployIssues = true;
                playerLog(player.id, BraraRia.Classes.Logger.LOG_GENERIC_ERROR, "Completed with issues" + ((string.IsNullOrEmpty(message)?"":$". {message}")));
            });
        }

        /// <summary>
        /// Progress can arrive often, so posting is skipped once the dispatcher has begun or
        /// finished shutting down, for example during close.
        /// </summary>
        public void ProgressCallback(P2PShared.P2PPlayer player, int pct, string text)
        {
            if (isCancelling) return;
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                return;

            // A pct of -1 turns the bar indeterminate. Other values are passed through with the
            // text.
            dispatcher.BeginInvoke(() =>
            {
                if (isCancelling) return;
                playerCellList[player.id].SetProgress(pct, text, pct == -1);
            });
        }

        // Player row and group column

        public void ReloadPlayersFromGroups()
        {
            // Adds the cell to its group row and to both lookups. Dictionary.Add throws on a
            // repeated key, so player ids must be unique across all main and backup players.
            void AddPlayerCell(GrouplistRowControl groupRow, int lineNumber, CGroup group, P2PShared.P2PPlayer player)
            {
                ListCellControl cell = new ListCellControl(this, lineNumber, group, player, P2PShared.PlayerCellWidth, P2PShared.CellHeight);
                groupRow.panel.Children.Add(cell);

                playerCellList.Add(player.id, cell);        // For quick cell access
                allCellsList.Add(cell);                     // To do things on all cells at once
            }

            // Group names must be unique for the same reason.
            void AddGroupCell(int lineNumber, CGroup group)
            {
                // Add a cell on the left side
                ListCellControl cell = new ListCellControl(this, lineNumber, group, null, P2PShared.GroupCellWidth, P2PShared.CellHeight);
                panelGroups.Children.Add(cell);

                groupCellList.Add(group.name, cell);        // For quick cell access
                allCellsList.Add(cell);                     // To do things on all cells at once
            }

            // Everything is cleared so the rows are rebuilt from scratch from the current groups.
            Mouse.OverrideCursor = Cursors.Wait;
            panelGroups.Children.Clear();
            panelGroupItems.Children.Clear();
            playerCellList.Clear();
            playerCellList.Clear();
            allCellsList.Clear();
            players.Clear();
            groupCellList.Clear();

            // Update the group column width
            grid.ColumnDefinitions[0].Width = new GridLength(P2PShared.GroupCellWidth);     

            // Find the longest list of players in any group
            int maxPlayers = 0;
            if (groups != null)
            {
                foreach (CGroup group in groups)
                {
                    int c = group.Count;
                    if (c > maxPlayers)
                        maxPlayers = c;
                }

                // List of group names in a list control
                int lineNumber = 0;
                foreach (CGroup group in groups)
                {
                    AddGroupCell(lineNumber, group);

                    // Add the players for this group

                    GrouplistRowControl groupRow = new GrouplistRowControl(P2PShared.CellHeight);
                    panelGroupItems.Children.Add(groupRow);

                    foreach (CGroupPlayer groupPlayer in group)
                    {
                        // An entry with an empty id gets no main cell. The backup cell is added
                        // only when backupId is set, and both share the entry's name and sync.
                        if (!string.IsNullOrEmpty(groupPlayer.id))
                        {
                            P2PShared.P2PPlayer player = new P2PShared.P2PPlayer
                            {
                                name = groupPlayer.name,
                                id = groupPlayer.id,
                                sync = groupPlayer.sync,
                                backup = false,               // Main player
                                server = groupPlayer.server,
                                portP2P = groupPlayer.portP2P
                            };
                            players.Add(player);
                            AddPlayerCell(groupRow, lineNumber, group, player);
                        }

                        if (!string.IsNullOrEmpty(groupPlayer.backupId))
                        {
                            P2PShared.P2PPlayer player = new P2PShared.P2PPlayer
                            {
                                name = groupPlayer.name,
                                id = groupPlayer.backupId,
                                sync = groupPlayer.sync,
                                backup = true,      // Backup player
                                server = groupPlayer.backupServer,
                                portP2P = groupPlayer.backupPortP2P
                            };
                            players.Add(player);
                            AddPlayerCell(groupRow, lineNumber, group, player);
                        }
                    }

                    // Add empty cell so all groups have the same number of cells for column alignment
                    int emptyCount = maxPlayers - groupRow.panel.Children.Count;
                    for (int n = 0; n < emptyCount; n++)
                    {
                        // Filler cells have no owner window, group or player. They go into
                        // allCellsList only, so selection and callbacks never see them.
                        ListCellControl cell = new ListCellControl(null, lineNumber, null, null, P2PShared.PlayerCellWidth, P2PShared.CellHeight);
                        cell.IsEnabled = false;     // Can't be selected
                        groupRow.panel.Children.Add(cell);
                        allCellsList.Add(cell);
                    }
                    lineNumber++;
                }
            }

            // After a reload every player starts selected, and SelectionHandler also sets the
            // group boxes to match.
            cbSelectAll.IsChecked = true;
            SelectionHandler(true, true, "", "");
            Mouse.OverrideCursor = null;
        }

        // When debugger or other program sends us a message to wake up

        public void OnShowMessage()
        {
            // Reloads and reapplies the theme, then refreshes every cell, because the cells were
            // created with the previous theme.
            BraraRia.CThemes.load(null);

            // Ack the theme change (adjust all cells)
            BraraRia.CThemes.setTheme(this);
            foreach (var cell in allCellsList)
                cell.RefreshTheme();
            // Passing false means any running deploy is cancelled with Cancelled posted to the
            // editor, and the groups are reloaded.
            Initialize(false);

            // Show
            if (Visibility != Visibility.Visible)
            {
                ShowInTaskbar = true;
                Show();
                WindowState = WindowState.Normal;
                Activate();
            }
        }

        /// <summary>
        /// Keeps the group-name column and the player rows at the same vertical offset, whichever
        /// side scrolled.
        /// </summary>
        private void ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e.VerticalChange != 0)
            {
                if (sender == scrollGroupItems)         // Player list side
                    scrollGroups.ScrollToVerticalOffset(scrollGroupItems.VerticalOffset);
                if (sender == scrollGroups)             // Group name side
                    scrollGroupItems.ScrollToVerticalOffset(scrollGroups.VerticalOffset);
            }
            // Sizes the group column to the player side's viewport so both areas show the same
            // rows.
            scrollGroups.Height = scrollGroupItems.ViewportHeight;
        }

        public async void Initialize(bool fromConstructor)
        {
            // Cancel is not awaited and returns at its first pending await, so the reload below
            // can run before Cancel resets the cells.
            Cancel(!fromConstructor);		// if fromConstructor, we don't want to post back cancels because the user might be logging in

            // Settings are loaded before CGroups, which receives them.
            settings.Load();

            // Reload groups
            string filename = project.mediaRoot + P2PShared.ALWAYS_SEND_FOLDER + "groups.xml";
            if (File.Exists(filename))
                groups = new CGroups(filename, settings);
            else
            {
                logger?.Log(BraraRia.Classes.Logger.LOG_GENERIC_ERROR, $"Groups file not found ({filename})");
            }

            // The three debug buttons are shown only when DevMode is set.
            cbDebugReset.Visibility = DevMode ? Visibility.Visible : Visibility.Collapsed;
            cbDebugStage.Visibility = DevMode ? Visibility.Visible : Visibility.Collapsed;
            cbDebugShow.Visibility = DevMode ? Visibility.Visible : Visibility.Collapsed;

            ReloadPlayersFromGroups();
        }

        void DebugButtonClick(object sender, RoutedEventArgs e)
        {
            // Each debug button posts one message id (reset, stage-only deploy or show) through
            // messageWindow.DebugPostToSelf.
            if (sender == cbDebugReset)
                messageWindow?.DebugPostToSelf(MessageWindow.WM_ACQUIRE_P2P_RESET);
            if (sender == cbDebugStage)
                messageWindow?.DebugPostToSelf(MessageWindow.WM_ACQUIRE_P2P_STAGE_ONLY_DEPLOY);
            if (sender == cbDebugShow)
                messageWindow?.DebugPostToSelf(MessageWindow.WM_ACQUIRE_P2P_SHOW);
        }

        private void cbClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        // Methods ////////////////////////////////////////////////////////////////////

        // Selecting players, groups or the select all button.
        // all: all players will be checked or unchecked
        // if all is false, then:
        //   If playerId is not null, the given player is checked or unchecked
        //   Else, all players in groupName are checked or unchecked
        private void OnSelectAllClick(object sender, RoutedEventArgs e)
        {
            SelectionHandler(cbSelectAll.IsChecked == true, true, "", "");
        }

        /// <summary>
        /// After applying the selection, each group's checkbox and the select-all box are
        /// recomputed from the players' selected flags.
        /// </summary>
        public void SelectionHandler(bool selected, bool all, string groupName, string playerId)
        {
            // Select players
            if (all)
            {
                // All
                foreach (var pc in playerCellList)
                {
                    // The checkbox and the player's selected flag are both set, because deploy and
                    // anyPlayerSelected read the flag.
                    pc.Value.cbSelected.IsChecked = selected;
                    if (pc.Value.player != null)
                    pc.Value.player.selected = selected;
                }
            }
            else if (!string.IsNullOrEmpty(groupName) && string.IsNullOrEmpty(playerId))
            {
                // All in group
                foreach (var pc in playerCellList.Where(pc=>pc.Value?.group?.name==groupName))
                {
                    pc.Value.cbSelected.IsChecked = selected;
                    if (pc.Value.player != null)
                        pc.Value.player.selected = selected;
                }
            }
            else if (!string.IsNullOrEmpty(playerId))
            {
                // Individual player
                playerCellList[playerId].cbSelected.IsChecked = selected;
                if (playerCellList[playerId].player != null)
                    playerCellList[playerId].player!.selected = selected;
            }

            // Update group selected checkboxes and total selected players count
            int totalSelected = 0;
            foreach (var groupCell in groupCellList)
            {
                // A group with no player cells keeps allSelected true, so its box shows as
                // checked.
                bool allSelected = true;
                foreach (var pc in playerCellList.Where(pc => pc.Value?.group?.name == groupCell.Value?.group?.name))
                {
                    if (pc.Value.player != null && pc.Value.player.selected)
                        totalSelected++;
                    else
                        allSelected = false;
                }
                groupCell.Value.cbSelected.IsChecked = allSelected;
            }

            // update global selected checkbox
            cbSelectAll.IsChecked = (totalSelected == players.Count);
        }

        public void playerLog(string playerId, ushort code, string message)
        {
            // The queue for a player is created the first time that player logs.
            if (!playerRecentLogs.TryGetValue(playerId, out Queue<string>? q))
            {
                q = new();
                playerRecentLogs[playerId] = q;
            }
            q.Enqueue(DateTime.Now.ToString("yy-MM-dd  HH:mm:ss - ") + message);
            // Only the newest MAX_RECENT_LOGS entries are kept, because the oldest is dropped
            // after each add that goes past the limit.
            if (q.Count > P2PShared.MAX_RECENT_LOGS)
                q.Dequeue();

            // The main log line is prefixed with the id, for example "P7|Queued..." for id "7".
            logger?.Log(code, $"P{playerId}|" + message);
        }

        public void showPlayerLogs(P2PShared.P2PPlayer player)
        {
            // Entries are joined oldest first, one per line. A player with no entries gets an
            // empty text.
            string logs = playerRecentLogs.ContainsKey(player.id) ? string.Join("\n", playerRecentLogs[player.id]) : "";
            var dlg = new LogViewerDlg(P2PShared.WINDOW_TITLE, $"Recent activity for {player.name} {player.type()}", logs)
            {
                Owner = this
            };
            // Modal and owned by this window, so it stays in front until closed.
            dlg.ShowDialog();
        }
 
        private bool anyPlayerSelected()
        {
            // True as soon as one player, main or backup, is selected.
            foreach (P2PShared.P2PPlayer player in players)
            {
                if (player.selected)
                    return true;
            }
            return false;
        }


        private void SetDeployButton(bool isDeploying)
        {
            if (isDeploying)
            {
                btnDeployText.Content = "Cancel";

                // Looked up once and cached in deployButtonSpin.
                if (deployButtonSpin == null)       // Until it's set
                    deployButtonSpin = (Storyboard)btnDeployIcon.Resources["SpinStoryboard"];
                // Begin is called with the controllable flag set to true, so the later Stop call
                // on the same icon can halt the animation.
                deployButtonSpin.Begin(btnDeployIcon, true);
            }
            else
            {
                btnDeployText.Content = "Deploy";
                // The storyboard is stopped only if it was ever started.
                deployButtonSpin?.Stop(btnDeployIcon);
                rt.Angle = 0;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Keeps the window above other windows from the time it loads.
            this.Topmost=true;
            this.Activate();
        }

        private void btnLogs_Click(object sender, RoutedEventArgs e)
        {
            // Opens the same logs folder the logger writes to, and only if it exists.
            string logDir = Utils.FindAcquireFolder(false) + "logs\\";
            if (Directory.Exists(logDir))
                Process.Start("explorer.exe",logDir);
        }
    }
}
