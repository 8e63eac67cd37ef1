/*
 * Runs the live preview for one group of players. It creates a CLivePreviewClient for each
 * player's main and backup server, tracks which clients are connected, failing or still unknown,
 * and pushes mapping XML to the client of the player being edited. Client callbacks arrive on
 * their own threads and are moved onto the dispatcher that owns the one-second state timer, which
 * reports changes through onStateChanged and the dialogue. A background thread clears the busy
 * flag after a timeout and samples mapping data from liveData, throttled while editing and with
 * one final sample afterwards. threadLock guards the client list and the shared XmlDocument.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Windows.Threading;

namespace BraraRia.Classes
{
    using Configuration;
    using BraraRia.Shared;
    using ZenmeLio;
    using ZenmeLio.Data;
    using ZenmeLio.Dialogues;
    using Dialogues;

    public class CLivePreviewManager
    {
        /// <summary>
        /// The DispatcherTimer ticks on the dispatcher of the thread that constructs this object,
        /// and client callbacks are moved to that same dispatcher. The work thread is a background
        /// thread, so it does not keep the process alive.
        /// </summary>
        public CLivePreviewManager(MainWindow _owner, CData _liveData, int _defaultPort, Logger _logger, StateChangedCallback _OnStateChanged)
        {
            owner = _owner;
            defaultPort = _defaultPort;
            logger = _logger;
            liveData = _liveData;
            onStateChanged = _OnStateChanged;

            // The playlist's write time is remembered so that onStateTimer can notice edits and
            // refresh the dialogue's display list.
            playlistFile = owner.projectData.mediaRoot + "Always Send\\" + owner.data.playlistFilename;
            if (File.Exists(playlistFile)) {
                playlistFileLastWriteTime = File.GetLastWriteTime(playlistFile);
            }
            lastCheckPlaylistFile = Environment.TickCount;

            testCardsDir = _owner.projectData.mediaRoot + CConfigs.livePreviewCardsFolder;
            Directory.CreateDirectory(testCardsDir);

            workThread = new Thread(workThreadProc);
            workThread.Name = "LivePreviewManager";
            workThread.IsBackground = true;
            workThread.Start();
            
            stateTimer = new DispatcherTimer();
            stateTimer.Interval = TimeSpan.FromSeconds(1);
            stateTimer.Tick += onStateTimer;
            stateTimer.Start();
        }

        /// <summary>
        /// Runs on the dispatcher once a second. The tuple order is (active, errors, unknownState,
        /// busy), matching lastState, and listeners and the dialogue are told only when one of the
        /// four values changes.
        /// </summary>
        private void onStateTimer(object sender, EventArgs e) 
        {
            bool errors = anyClientHasConnectionError();
            bool unknownState = !allClientsHaveKnownState();

            // Check if thing have changed, if so, report this...
            (bool, bool, bool, bool) state = (active, errors, unknownState, busy);
            if(state.Item1 != lastState.Item1 || state.Item2 != lastState.Item2 || state.Item3 != lastState.Item3 || state.Item4 != lastState.Item4) {
                lastState = state;
                if(dlgLivePreview != null){
                    dlgLivePreview.setClientErrors(errors);
                }
                onStateChanged?.Invoke(groupName, active, errors, unknownState, busy);
            }
            
            // Check play list file for changed...
            if (dlgLivePreview != null && Environment.TickCount64 - lastCheckPlaylistFile > 5000) 
            {
                // Playlist polling happens at most every 5000 ms and only while the dialogue is
                // open, since only its display combo uses the file.
                if (File.Exists(playlistFile)) {
                    var fileWriteTime = File.GetLastWriteTime(playlistFile);
                    if (fileWriteTime != playlistFileLastWriteTime) {
                        playlistFileLastWriteTime = fileWriteTime;
                        dlgLivePreview.populateDisplayCombo();
                    }
                }
                lastCheckPlaylistFile = Environment.TickCount64;
            }
        }

        /// <summary>
        /// Reports the current state unconditionally, for callers that need a notification even
        /// when nothing changed since the last timer tick.
        /// </summary>
        public void doStateChangedCallback()
        {
            onStateChanged?.Invoke(groupName, active, anyClientHasConnectionError(), !allClientsHaveKnownState(), busy);
        }

        void clientConnectionStateCallback(string playerID, string playerName, ConnectionState connectionState)
        {
            // The clients report from their own threads: take it on the dialogue's thread.
            if (!stateTimer.Dispatcher.CheckAccess()) {
                stateTimer.Dispatcher.BeginInvoke(() => clientConnectionStateCallback(playerID, playerName, connectionState));
                return;
            }
            // Any state other than csConnecting counts as known. Connected moves the id from the
            // error set to the connected set, and anything else does the reverse. Ids are those
            // given to each client, so a player's main and backup are tracked separately.
            if (connectionState != ConnectionState.csConnecting) {
                string outResult;
                if (connectionState == ConnectionState.csConnected) {
                    clientsConnected.TryAdd(playerID, playerName);
                    clientsWithConnectionErrors.TryRemove(playerID, out outResult);
                    clientsWithKnownState.TryAdd(playerID, playerName);
                    onStateChanged?.Invoke(groupName, active, anyClientHasConnectionError(), !allClientsHaveKnownState(), busy);
                    dlgLivePreview?.setText();
                }
                else {
                    clientsWithConnectionErrors.TryAdd(playerID, playerName);
                    clientsConnected.TryRemove(playerID, out outResult);
                    clientsWithKnownState.TryAdd(playerID, playerName);
                    onStateChanged?.Invoke(groupName, active, anyClientHasConnectionError(), !allClientsHaveKnownState(), busy);
                    dlgLivePreview?.setText();
                }
            }
        }

        /// <summary>
        /// Each progress report restarts busyStart, so busy stays set while test cards keep
        /// arriving and clears only after LivePreviewBusyMS without one. The editing player id is
        /// read on the dispatcher before the totals are summed on the thread pool.
        /// </summary>
        void clientTestCardProgressCallback()
        {
            if (!stateTimer.Dispatcher.CheckAccess()) {
                stateTimer.Dispatcher.BeginInvoke(() => clientTestCardProgressCallback());
                return;
            }
            busyStart = Environment.TickCount64;
            string editingPlayerID = owner.EditPlayerScreen.getEditingPlayerID();

            Task.Run(async () => {
                int required = 0;
                int processed = 0;
                int playersProcessed = 0;

                foreach(var c in clients) {
                    int req = c.getRequiredTestCardCount();
                    int proc = c.getTestCardsProcessed();
                    required += req;
                    processed += proc;
                    // playersProcessed counts clients rather than players, so the completion flag
                    // passed to the dialogue means every client, main and backup alike, has
                    // finished.
                    if (c.allTestCardsProcessed()) {
                        playersProcessed++;
                    }
                    // When the edited player's client has processed all its cards, the data is
                    // marked ready so that the work thread sends mappings to it.
                    if (req == proc && editingPlayerID == c.playerId) {
                        setDataReady(c.playerId);
                    }
                }

                if (dlgLivePreview != null) {
                    dlgLivePreview.setTestCardProgress(processed, required, playersProcessed == clients.Count);
                }
            });
        }
        
        /// <summary>
        /// An inactive manager reports no errors even if the error set still holds entries.
        /// </summary>
        public bool anyClientHasConnectionError()
        {
            return active && clientsWithConnectionErrors.Count > 0;
        }

        /// <summary>
        /// stop(true) tears down the previous clients but leaves active set. The display tag
        /// decides the mode. Test-card names are gathered only in test-card mode, and only for
        /// players with at least one server address.
        /// </summary>
        public void start(CGroupData groupData, string _display)
        {
            stop(true);
            setBusy(true);

            lock (threadLock) {
                active = true;
                display = _display;
                groupName = groupData.name;
                clientsWithKnownState.Clear();
                clientsConnected.Clear();
                clientsWithConnectionErrors.Clear();
                Interlocked.Exchange(ref clientCount, 0);

                foreach (CPlayerData pd in  groupData.getPlayers()) 
                {
                    Dictionary<string, TestCardInfo> testCards = null;
                    if (display == CConfigs.LivePreviewTestCardsTag) {
                        if (string.IsNullOrEmpty(pd.settings.server) == false ||
                            string.IsNullOrEmpty(pd.settings.backupServer) == false) {
                            // One dictionary per player, keyed by each output's test-card file
                            // name, is passed to both that player's main and backup clients.
                            testCards = new Dictionary<string, TestCardInfo>();
                            foreach(COutputData od in pd.outputs) {
                                testCards.Add(od.MakeTestCardFileName(CShared.TestPlaylistCardsRowName), new TestCardInfo {
                                                                                                             name = od.settings.name,
                                                                                                             size = new Size(od.settings.w, od.settings.h)
                                                                                                            });
                            }
                        }
                    }

                    if (string.IsNullOrEmpty(pd.settings.server) == false) 
                    {
                        // A negative port setting means the manager's default port is used.
                        int port = (pd.settings.port > -1) ? pd.settings.port : defaultPort;
                        CLivePreviewClient newClient = new CLivePreviewClient(pd.settings.server, port, clientConnectionStateCallback, clientTestCardProgressCallback, pd.settings.id, pd.settings.name, logger, testCardsDir, testCards);
                        clients.Add(newClient);
                        Interlocked.Increment(ref clientCount);
                        if(CShared.DebugMode){
                            logger.Log(Logger.LOG_GENERIC_INFO, "Create Live preview Client for player " + pd.settings.id + " @ " + pd.settings.server + ":" + port);
                        }
                    }

                    if (string.IsNullOrEmpty(pd.settings.backupServer) == false) 
                    {
                        int port = (pd.settings.backupPort > -1) ? pd.settings.backupPort : defaultPort;
                        // The backup client uses backupId, so its connection state is kept under a
                        // different key from the main client. It gets its card directory from
                        // liveData rather than testCardsDir.
                        CLivePreviewClient newClient = new CLivePreviewClient(pd.settings.backupServer, port, clientConnectionStateCallback, clientTestCardProgressCallback, pd.settings.backupId, pd.settings.name + " [B]", logger, liveData.testCardsDir(), testCards);
                        Interlocked.Increment(ref clientCount);
                        clients.Add(newClient);
                        if(CShared.DebugMode){
                            logger.Log(Logger.LOG_GENERIC_INFO, "Create Live preview Client for player " + pd.settings.id + "(B) @ " + pd.settings.backupServer + ":" + port);
                        }
                    }
                }

                // With no server address in the group nothing can connect, so the manager returns
                // to inactive.
                if (clients.Count == 0) {
                    active = false;
                    if(CShared.DebugMode){
                        logger.Log(Logger.LOG_GENERIC_INFO, "Live Preview. No players in " + groupName + " have IP adresses.");
                    }
                }
            }
        }

        /// <summary>
        /// _active chooses the state left after stopping: start passes true, and a user disconnect
        /// passes false. The sets and count are cleared before the clients are stopped.
        /// </summary>
        public void stop(bool _active)
        {
            setBusy(true);
            active = _active;

            clientsWithKnownState.Clear();
            clientsConnected.Clear();
            clientsWithConnectionErrors.Clear();
            Interlocked.Exchange(ref clientCount, 0);
            
            lock(threadLock) {
                foreach(CLivePreviewClient c in clients) {
                    c.stop();
                }
                clients.Clear();
            }
        }

        public int getClientCount()
        {
            // CompareExchange with equal value and comparand never changes clientCount and returns
            // its current value, giving an atomic read.
            return Interlocked.CompareExchange(ref clientCount, 0, 0);
        }

        public int getClientsConnectedCount()
        {
            return clientsConnected.Count();
        }

        public bool allClientsHaveKnownState()
        {
            // Also true when there are no clients, since 0 >= 0.
            return clientsWithKnownState.Count() >= clientCount;
        }

        /// <summary>
        /// Called when the edited player's data is ready. The work thread uses the time to throttle
        /// sampling and the flag to send one last sample once the calls stop.
        /// </summary>
        public void setDataReady(string playerId)
        {
            if (active && liveData != null) {
                lastSetDataReady = Environment.TickCount64;
                doFinalSampleData = true;
                editingPlayerId = playerId;
            }
        }

        /// <summary>
        /// Never returns: it polls roughly every millisecond for the life of the process.
        /// </summary>
        public void workThreadProc()
        {
            while (true) {
                // busyStart is 0 when not busy, so the timeout runs only after setBusy(true) or a
                // progress report. Clearing busy also forces one sample.
                if (busy && busyStart > 0 && Environment.TickCount64 - busyStart > CConfigs.LivePreviewBusyMS) {
                    setBusy(false);
                }

                if (active && liveData != null) {
                    long now = Environment.TickCount64;
                    // With a LivePreviewSampleMS of 100, setDataReady calls at 0 and 250 give
                    // samples at 0 and 100 (the final one after the first call), then at 250 and
                    // at 350 (the final one after the second call).
                    bool isEditing = (now - lastSetDataReady) < CConfigs.LivePreviewSampleMS;
                    bool doSampleData = false;

                    if (isEditing && now >= nextSampleData) {
                        doSampleData = true;
                        nextSampleData = now + CConfigs.LivePreviewSampleMS;
                    }
                    else if(!isEditing && doFinalSampleData) {
                        doSampleData = true;
                        doFinalSampleData = false;
                    }

                    if (doSampleData || forceSampleData) {
                        forceSampleData = false;
                        // Get data into xml...
                        lock(threadLock) {
                            // The single XmlDocument is cleared and refilled each time, which is
                            // why it is filled and handed to clients only under threadLock.
                            mappingsDoc.RemoveAll();
                            bool isTestCardMode = (display == CConfigs.LivePreviewTestCardsTag);
                            bool isCurrentPlaylistMode = (display == CConfigs.LivePreviewCurrentPlaylistTag);
                            // The last argument is empty in test-card and current-playlist modes
                            // and is the selected display otherwise.
                            liveData.WriteMappings(mappingsDoc, false, false, isTestCardMode, isTestCardMode || isCurrentPlaylistMode ? "" : display);
                            foreach(var c in clients) {
                                // Only updated the client whose player has the Edit panel open (main or backup)...
                                if(c.playerId == editingPlayerId || liveData.playerFromId(c.playerId, true, null)?.settings.id == editingPlayerId)
                                    c.setMappingXMLString(mappingsDoc);
                            }
                        }
                    }
                }
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// One bullet line per failing client, showing the name and then the id in brackets. The
        /// result is empty when there are no errors.
        /// </summary>
        public string getClientErrorsString()
        {
            return string.Join("\n", clientsWithConnectionErrors.Select(kvp => $"• {kvp.Value} ({kvp.Key})"));
        }

        /// <summary>
        /// Returns a copy, so callers can keep it while the error set changes.
        /// </summary>
        public HashSet<string> GetClientErrorPlayerIDs()
        {
            var hashSet = new HashSet<string>(clientsWithConnectionErrors.Count);
            foreach (var id in clientsWithConnectionErrors.Keys)
            {
                hashSet.Add(id);
            }
            return hashSet;
        }

        /// <summary>
        /// Resetting lastState makes the next timer tick re-report any state with a true component.
        /// If another group is live, the user must confirm disconnecting, and cancelling leaves
        /// everything unchanged. The stop runs on the thread pool so the UI does not wait for
        /// clients to shut down. An open dialogue is switched to the new group instead of a second
        /// one being opened.
        /// </summary>
        public async void openConnectionDialogue(string newGroupName, bool isTCP, string playerID)
        {
            lastState = (false, false, false, false);

            if(owner.livePreviewManager.active && newGroupName != owner.livePreviewManager.groupName) {
                if (HintBox.Show("Do you want to disconnect from group \"" + groupName + "\" before proceeding?","Live Preview",MessageBoxButton.OKCancel,MessageBoxImage.Question) == MessageBoxResult.OK) {
                    await Task.Run(() => 
                    {
                        owner.livePreviewManager.stop(false);
                    });
                }
                else {
                    return;
                }
            }

            if (dlgLivePreview != null) {
                dlgLivePreview.ChangeGroup(newGroupName);
            }
            else {
                // The close callback clears the field, so the null checks elsewhere tell whether
                // the dialogue is open.
                dlgLivePreview = new LivePreviewDialogue(owner, newGroupName, isTCP, () => { dlgLivePreview = null; });
                dlgLivePreview.Owner = Application.Current.MainWindow;
                dlgLivePreview.Show();
            }
        }

        public async void closeConnectionDialogue()
        {
            if (dlgLivePreview != null) {
                dlgLivePreview.Close();
            }
        }

        /// <summary>
        /// busyStart is set only while busy, which arms the work thread's timeout. Leaving busy
        /// forces a fresh sample, so clients get current data once start or stop settles.
        /// </summary>
        private void setBusy(bool _busy)
        {
            busy = _busy;
            busyStart = busy ? Environment.TickCount64 : 0;
            if (dlgLivePreview != null) {
                dlgLivePreview.setBusy(busy);
            }
            onStateChanged?.Invoke(groupName, active, anyClientHasConnectionError(), !allClientsHaveKnownState(), busy);
            if(!busy)
                forceSampleData = true;
        }

        public void themeChanged()
        {
            if(dlgLivePreview != null)
            {
                CThemes.setTheme(dlgLivePreview); 
            }
        }

        /// <summary>
        /// Deletes every file in testCardsDir whose name is not the test-card file name of some
        /// output in data. The path check limits deletion to a directory containing the configured
        /// cards folder name. The listing is copied first, so deleting files does not disturb the
        /// enumeration.
        /// </summary>
        public void tidyTestcardsDir(CData data) 
        {
            if(testCardsDir.Contains(CConfigs.livePreviewCardsFolder)) {
                HashSet<string> keepFiles = new HashSet<string>();
                foreach (CGroupData gd in data) {
                    foreach (CPlayerData pd in gd) {
                        foreach (COutputData od in pd.outputs) {
                            keepFiles.Add(od.MakeTestCardFileName(CShared.TestPlaylistCardsRowName));
                        }
                    }
                }

                var filesInDir = new List<string>(Directory.EnumerateFiles(testCardsDir, "*.*"));
                foreach (string file in filesInDir) {
                    if (!keepFiles.Contains(Path.GetFileName(file))) {
                        File.Delete(file);
                    }
                }
            }
        }

        private MainWindow owner;
        private Logger logger;
        private XmlDocument mappingsDoc = new XmlDocument();
        private int defaultPort;
        private Thread workThread;
        private CData liveData;
        private int clientCount = 0;
        private long busyStart = 0;
        /// <summary>
        /// Set when busy clears: the work thread then samples once even if nobody is editing.
        /// </summary>
        private bool forceSampleData = false;
        private string editingPlayerId = "";
        /// <summary>
        /// Guards clients, display and mappingsDoc across the dispatcher, the thread pool and the
        /// work thread.
        /// </summary>
        private readonly object threadLock = new object();
        public bool active = false;
        public bool busy = false; // Wait for all stop commands to filter down through all threads...
        public string groupName = "";
        public (bool, bool, bool, bool) lastState = (false, false, false, false);
        public string display = CConfigs.LivePreviewCurrentPlaylistTag;

        // MRU Time of last setData call
        private long lastSetDataReady = 0;
        // MRU setData time we sample preuiew data
        private long nextSampleData = 0;
        // true iff we need to sample preuiew data after (and pretty soon) the last setData call. 
        // If links is scrubbed continuously, relying on time will miss the latest time stamp. This forces the last sample after last setData call
        private bool doFinalSampleData = false;

        // Check if playlist file has changed
        private long lastCheckPlaylistFile = 0;

        public List<CLivePreviewClient> clients = new List<CLivePreviewClient>();
        /// <summary>
        /// All three map client id to display name. An id joins the known set once it has reported
        /// connected or failed.
        /// </summary>
        readonly ConcurrentDictionary<string, string> clientsWithKnownState = new ConcurrentDictionary<string, string>();
        readonly ConcurrentDictionary<string, string> clientsConnected = new ConcurrentDictionary<string, string>();
        readonly ConcurrentDictionary<string, string> clientsWithConnectionErrors = new ConcurrentDictionary<string, string>();

        public LivePreviewDialogue dlgLivePreview = null;
        private StateChangedCallback onStateChanged;
        private readonly DispatcherTimer stateTimer;

        private string testCardsDir = "";
        public string playlistFile = "";
        private DateTime playlistFileLastWriteTime = DateTime.MinValue;
    }
}
