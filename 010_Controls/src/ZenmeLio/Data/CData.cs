/*
 * Loads a project's groups, mappings and alerts XML files into memory, lets the UI edit them, and
 * writes them back. The object is itself the list of groups, and each group yields its players.
 * The constructor loads groups first, because mappings and alerts are then attached to players
 * found by ID. Save builds all three documents in memory and compares their hashes with those
 * recorded at load or at the last save, either to report unsaved changes or to write the files.
 * When group names, player IDs or output names have changed, it also patches the editor playlist
 * and overlay files, using the "original" values that SetOriginalIdsAsCurrent resets after each
 * save.
 */
using BraraRia;
using BraraRia.Controls;
using BraraRia.Dialogues;
using BraraRia.Shared;
using BraraRia.Classes;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Globalization;
using BraraRia.Configuration;
using Acquire;

using WF = System.Windows.Forms;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Linq;
using System.Configuration;

namespace ZenmeLio.Data
{
    /// <summary>
    /// data is set up here and referenced in CSettings 
    /// </summary>

    public class CData : List<CGroupData>
	{
        //------------------------------------------------------------
        #region variables

        public string cmsDatetimeFormat = "MMM dd, yyyy HH:mm";
        /// <summary>
        /// Group list cell size, read from and written to the root of groups.xml; these defaults
        /// apply when the file or attribute is missing.
        /// </summary>
        public int cmsGroupListCellWidth = 180;
        public int cmsGroupListCellHeight = 120;

        /// <summary>
        /// Screenshot options kept in groups.xml; quality defaults to 50 when the attribute is
        /// absent.
        /// </summary>
        public bool cms_screenshotAllScreens = false;
        public int cms_screenshotQuality = 50;

        /// <summary>
        /// Project-wide player options stored as attributes of the groups.xml root; bitDepth uses
        /// the "depth" attribute.
        /// </summary>
        public bool tcp = false;
        public int bitDepth = 8;
        /// <summary>
        /// LoadMappings overwrites this with an empty string if the mappings file has a playlist
        /// node without a "filename" attribute, so this default only applies when that node is
        /// absent.
        /// </summary>
        public string playlistFilename = "playlists.xml";
        public string playlistEditorFilename = "playlists_editor.xml";
        /// <summary>
        /// Loaded from groups.xml and also copied into CShared.DebugMode during load.
        /// </summary>
        public bool debug = false;
        /// <summary>
        /// Read from and written to the "transitionslippage" attribute of the mappings playlist
        /// node.
        /// </summary>
        public double transitionSlippage = 0F;
        /// <summary>
        /// Set only from the constructor argument; no load or write step in this class reads or
        /// stores it.
        /// </summary>
        public bool isPro = false;

        /// <summary>
        /// Kept from the constructor and not read elsewhere in this class.
        /// </summary>
        public string projectID = "";

        /// <summary>
        /// Stored as "cms_addplayerstop2p" on the groups.xml root and defaults to true when
        /// missing.
        /// </summary>
        public bool cmsAddPlayersToOldP2P = true;

        /// <summary>
        /// The user running this app; Save compares this user's name with the user recorded in the
        /// sync file.
        /// </summary>
        CUser user;

        /// <summary>
        /// Folder holding groups.xml, mappings.xml and the alerts file; built by appending to the
        /// media root.
        /// </summary>
        private string m_dataDir = "";
        /// <summary>
        /// Backup folder passed to DataFilePatcher when playlists are patched after renames.
        /// </summary>
        private string m_backupDir = "";
        /// <summary>
        /// Test card and colour swatch images live here; WriteGroups deletes any file in it that no
        /// current output still refers to.
        /// </summary>
        private string m_testCardsDir = "";
        /// <summary>
        /// Per-monitor and per-player PNG previews produced by makeMonitorCards are written here.
        /// </summary>
        private string m_monitorCardsDir = "";
        /// <summary>
        /// The three hash strings hold the XmlHash of each document as last loaded or saved. Save
        /// compares freshly written documents with them to decide whether anything changed. A load
        /// that throws leaves its hash empty.
        /// </summary>
        private string m_groupsHashString = "";
        private string m_mappingsHashString = "";
        private string m_alertsHashString = "";
        private string m_syncFile = "";

        /// <summary>
        /// Receives the informational messages Save writes about sync conflicts and playlist
        /// updates.
        /// </summary>
        private Logger logger;

        #endregion variables
        //------------------------------------------------------------
        #region constructor

        public CData(string _projectID, string _mediaRoot, bool _isPro, CUser _user, Logger _logger)
		{
            // The order of steps matters: paths are set before the loaders run, and LoadGroups
            // must run before LoadMappings and LoadAlerts, because both look players up by ID in
            // the groups already added to this list.
            projectID = _projectID;
            isPro = _isPro;
            user = _user;
            logger = _logger;

            m_syncFile = _mediaRoot + "sync.xml";                                                   // shared across the editor, configuration and monitor apps

            // _mediaRoot is joined by plain string concatenation, so it needs a trailing path
            // separator for these folders to land inside it.
            m_dataDir     = _mediaRoot + "Always Send\\";
            m_backupDir   = _mediaRoot + "Never Send\\Backups\\";
            // CreateDirectory also creates any missing parent folders and does nothing if the
            // folder exists, so the backup, test card and monitor card folders always exist after
            // construction.
            Directory.CreateDirectory(m_backupDir);

            m_testCardsDir = m_dataDir + "\\PlaylistData\\Media\\" + CShared.testCardsFolder;
            // Creating the test cards folder also creates m_dataDir as one of its parents, so the
            // data folder exists even for a new project.
            Directory.CreateDirectory(m_testCardsDir);

            m_monitorCardsDir = _mediaRoot + "Never Send\\MonitorCards\\";
            Directory.CreateDirectory(m_monitorCardsDir);

            // Each loader returns an empty string on success or one "- ..." line per issue, and
            // never throws. All three always run, and their notes are shown together in one
            // warning box only when at least one is non-empty.
            string s1 = LoadGroups();
            string s2 = LoadMappings();
            string s3 = LoadAlerts();
            if (!string.IsNullOrEmpty(s1) || !string.IsNullOrEmpty(s2) || !string.IsNullOrEmpty(s3))
            {
                HintBox.Show(
                    s1 + s2 + s3,
                    "Data Load Notes",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning, "", "", "", "");
            }
        }

        #endregion constructor
        //------------------------------------------------------------
        #region Save

        public SaveResult Save(bool justChecking, bool showSuccess, bool saveMonitorCards, Acquire.P2P pointToPoint)
        {
            // Saved, Modified and Cancelled all start false. Each exit path sets at most one of
            // them, so the caller can tell a check, a completed save, a user cancel and a failed
            // write apart.
            SaveResult result = new SaveResult();
            result.Saved = false;
            result.Modified = false;
            result.Cancelled = false;

            // Name of the editor application, used only in the warning texts below.
            string editorName = Acquire.Utils.GetAppName(Acquire.Utils.AppType.TorriTro);

            DataFilePatcher dfPatcher = null;
            // Renames are gathered before anything is written, comparing current values with the
            // originals recorded at load or at the last save. These dictionaries feed
            // DataFilePatcher, which rewrites references in the playlist editor and overlay files.
            Dictionary<string, CGroupData> changedGroupNames = getChangedGroupNames();
            Dictionary<string, CPlayerData> changedPlayerIds = getChangedPlayerIds();
            Dictionary<string, CPlayerData> changedPlayerNames = getChangedPlayerNames();
            Dictionary<string, COutputData> changedOutputNames = getChangedOutputNames();

            // All user prompts and playlist patching are skipped when only checking for
            // modifications, so a check never shows a dialog.
            if (!justChecking)
            {
                // GetSyncUser gets the shared sync file and a fresh user object. When it returns
                // true, that object names the user recorded as editing the project, and the user
                // is asked whether to continue.
                CUser userInQuestion = new CUser(null);
                if (CUsers.GetSyncUser(m_syncFile, userInQuestion))
                {
                    logger.Log(Logger.LOG_GENERIC_INFO, "Warning " + this.user.displayName() + " that " + userInQuestion.displayName() + " is currently editing project");

                    // If the recorded user has the same name as the current user, the text says
                    // this user has the project open in the editor; otherwise it names the other
                    // user.
                    string message = (userInQuestion.name == this.user.name) ? 
                        "You are editing this project in " + editorName + ".":
                        "This project is being edited in " + editorName + " by:" + "\n\n" + userInQuestion.displayName();
                    if (HintBox.Show
                    (
                        message + "\n\nPlease close " + editorName + " before continuing, so changes saved here will load correctly next time you open it.",
                        "Warning",
                        MessageBoxButton.OKCancel,
                        MessageBoxImage.Warning,
                        "Continue",
                        "", "", "") != MessageBoxResult.OK)
                    {
                        // Cancelling here returns before any document is built or written, so
                        // nothing on disk changes.
                        result.Cancelled = true;
                        return result;
                    }
                    logger.Log(Logger.LOG_GENERIC_INFO, this.user.displayName() + " has elected save the project being edited by " + userInQuestion.displayName());
                }
            
                // Only group name, player ID and output name changes trigger playlist patching;
                // changedPlayerNames does not take part in this test.
                if (changedGroupNames.Count > 0 || changedPlayerIds.Count > 0 || changedOutputNames.Count > 0)
                {
                    logger.Log(Logger.LOG_GENERIC_INFO, "Warning " + this.user.displayName() + " that editors need closing to update playlists.");

                    if (HintBox.Show
                    (
                        "Names or IDs have been changed.\n\n" +
                        "Playlists will now be reviewed and updated if needed.\n\n" +
                        "To avoid conflicts please make sure all " + editorName + " applications are closed before proceeding.",
                        "Update Playlists",
                        MessageBoxButton.OKCancel,
                        MessageBoxImage.Warning,
                        "Continue",
                        "", "", "") != MessageBoxResult.OK)
                    {
                        result.Cancelled = true;
                        return result;
                    }
                    logger.Log(Logger.LOG_GENERIC_INFO, this.user.displayName() + " has elected to update playlists.");

                    // The patcher works on the playlist editor file and the overlays file inside
                    // the data folder and uses the backup folder. Its changes are held until
                    // dfPatcher.Save is called below.
                    dfPatcher = new DataFilePatcher(m_dataDir + playlistEditorFilename, m_dataDir + CConfigs.overlaysFile, m_backupDir);
                    // If ChangeNamesAndIds reports false, the patcher is dropped so nothing is
                    // patched when the data files are saved.
                    if (!dfPatcher.ChangeNamesAndIds(changedGroupNames, changedPlayerIds, changedOutputNames))
                    {
                        dfPatcher = null;
                    }
                }
            }

            XmlDocument groupsDoc = new XmlDocument();
            XmlDocument mappingsDoc = new XmlDocument();
            XmlDocument alertsDoc = new XmlDocument();

            // The documents are built even when only checking, because their hashes decide
            // Modified. WriteGroups also creates missing test cards and deletes unreferenced ones
            // as a side effect, so a check can still touch the test cards folder.
            string s = WriteGroups(groupsDoc);
            string m = WriteMappings(mappingsDoc);
            string n = WriteAlerts(alertsDoc);

            if (!justChecking)
            {
                // Only group or mapping write errors stop the save for confirmation. Alert errors
                // are listed in the box but never trigger it on their own.
                if (!string.IsNullOrEmpty(s) || !string.IsNullOrEmpty(m))
                {
                    if (HintBox.Show(
                        s + m + n,
                        "Data Save Issues",
                        MessageBoxButton.OKCancel,
                        MessageBoxImage.Warning,
                        "Save Anyway", 
                        "", "", "") != MessageBoxResult.OK)
                    {
                        result.Cancelled = true;
                        return result;
                    }
                }
            }

            // From here on, every exit resets OverrideCursor to null: the check return, the
            // success path and the catch block.
            Mouse.OverrideCursor = Cursors.Wait;

            // writing monitor cards takes time...
            if (saveMonitorCards)
            {
                // Monitor cards are drawn only for a real save with saveMonitorCards set. This
                // runs before the XML is written, so an exception while drawing escapes Save with
                // the wait cursor still set.
                if (!justChecking)
                {
                    makeMonitorCards();
                }
            }

            string nStr = BraraRia.Utils.XmlHash(groupsDoc);
            string mStr = BraraRia.Utils.XmlHash(mappingsDoc);
            string pStr = BraraRia.Utils.XmlHash(alertsDoc);

            // For a check, Modified is true when any of the three hashes differs from the one
            // recorded at load or at the last save. Example: a load that failed left its hash
            // empty, so any document built now counts as modified.
            if (justChecking)
            {
                Mouse.OverrideCursor = null;
                result.Modified =
                    nStr != m_groupsHashString ||
                    mStr != m_mappingsHashString ||
                    pStr != m_alertsHashString;
                return result;
            }

            // The write order is groups, then the patched playlist and overlay files, then
            // mappings, then alerts. If one throws, the files before it are already on disk, but
            // the recorded hashes and originals are not updated, so a later check still reports
            // changes.
            try
            {
                groupsDoc.Save(m_dataDir + CConfigs.groupsFile);
                if (dfPatcher != null)
                {
                    dfPatcher.Save();
                }
                mappingsDoc.Save(m_dataDir + CConfigs.mappingsFile);
                alertsDoc.Save(m_dataDir + CConfigs.alertsFile);

                // The reset message is sent only when the groups document differs from the last
                // recorded state. Mapping or alert changes alone do not send it.
                if (m_groupsHashString != nStr)
                {
                    pointToPoint.Advanced_SendResetMessage();
                }

                m_groupsHashString = nStr;
                m_mappingsHashString = mStr;
                m_alertsHashString = pStr;

                // Resetting the originals makes the saved names and IDs the new baseline, so the
                // next Save does not patch the same renames again.
                SetOriginalIdsAsCurrent();
            
                Mouse.OverrideCursor = null;

                if (showSuccess)
                {
                    HintBox.Show(
                        "All data successfully saved.",
                        "Data Saved",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information,
                        "", "", "", "");
                }

                // Saved is set only on this path. The catch below returns with Saved false,
                // showing just a generic error box.
                result.Saved = true;
                return result;
            }
            catch
            {
                Mouse.OverrideCursor = null;
                HintBox.Show(
                    "An error occurred while saving data.",
                    "Data Save Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error,
                    "", "", "", "");
                return result;
            }
        }

        #endregion Save
        //------------------------------------------------------------
        #region Load

        private string LoadGroups()
		{
            // Reads groups.xml if present. Root attributes fill the project settings, and each
            // "group" child becomes a CGroupData built from that node with this list as its
            // parent.
            string errors = "";
            XmlDocument xmlDoc = new XmlDocument();
            try
            {
		        // A missing file is not an error: the defaults stay in place, no groups are added,
		        // and the hash of the empty document becomes the baseline.
		        if (File.Exists(m_dataDir + CConfigs.groupsFile))
                {
                    xmlDoc.Load(m_dataDir + CConfigs.groupsFile);
                    XmlElement nodeGroups = xmlDoc.DocumentElement;

                    cmsDatetimeFormat = XmlHelper.GetValue(nodeGroups, "cms_datetimeformat", "MMM dd, yyyy HH:mm");
                    cmsGroupListCellWidth = XmlHelper.GetValue(nodeGroups, "cms_grouplistcellwidth", 180);
                    cmsGroupListCellHeight = XmlHelper.GetValue(nodeGroups, "cms_grouplistcellheight", 120);
                    cms_screenshotAllScreens = XmlHelper.GetValue(nodeGroups, "cms_screenshotallscreens", false);
                    cms_screenshotQuality = XmlHelper.GetValue(nodeGroups, "cms_screenshotquality", 50);

                    tcp = XmlHelper.GetValue(nodeGroups, "tcp", false);
                    bitDepth = XmlHelper.GetValue(nodeGroups, "depth", 8);
                    debug = XmlHelper.GetValue(nodeGroups, "debug", false);
                    // The debug flag is mirrored into CShared.DebugMode at load time; later edits
                    // to the debug field do not update it here.
                    CShared.DebugMode = debug;
                
                    cmsAddPlayersToOldP2P = XmlHelper.GetValue(nodeGroups, "cms_addplayerstop2p", true);

                    // Groups are appended in file order. If a group constructor throws part way,
                    // the groups already added stay in the list and the catch reports a single
                    // load error.
                    foreach (XmlNode nodeGroup in nodeGroups.SelectNodes("group"))
                    {
                        CGroupData gd = new CGroupData(this, nodeGroup);
                        this.Add(gd);
                    }
                }

                // The hash is taken only after a successful parse, and it covers the document as
                // read from disk.
                m_groupsHashString = BraraRia.Utils.XmlHash(xmlDoc);
            }
            catch
            {
                // On any exception one generic line is returned and m_groupsHashString keeps its
                // previous value, which is empty on first load.
                errors += "- An error occurred while loading groups.xml\n";
                return errors;
            }

            return errors;
        }

        /// <summary>
        /// Alerts are stored per player ID. Each "alert" child of a matching player node becomes a
        /// CNetworkAlertData appended to that player's alert list.
        /// </summary>
        private string LoadAlerts()
        {
            string errors = "";
            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                if (File.Exists(m_dataDir + CConfigs.alertsFile))
                {
                    xmlDoc.Load(m_dataDir + CConfigs.alertsFile);

                    foreach (XmlNode nodePlayer in xmlDoc.DocumentElement.SelectNodes("player"))
                    {
                        string id = XmlHelper.GetValue(nodePlayer, "id", "");

                        // Both lookups are case-insensitive. The primary ID decides where the
                        // alerts go; the backup lookup only keeps a note out when the ID belongs
                        // to a backup player.
                        CPlayerData player = playerFromId(id, false, null);
                        CPlayerData backupPlayer = playerFromId(id, true, null);

                        // A node whose ID matches only some player's backup ID is skipped
                        // silently, since WriteAlerts writes alerts under primary IDs only.
                        if (player != null)
                        {    
                            foreach (XmlNode nodeAlert in nodePlayer.SelectNodes("alert"))
                            {
                                CNetworkAlertData alert = new CNetworkAlertData(nodeAlert);
                                player.alerts.Add(alert);
                            }
                        }
                        else if (backupPlayer == null)
                        {
                            // Example: a node with id "12" while no player has "12" as primary or
                            // backup ID adds this note and its alerts are dropped.
                            errors += "- Alerts found for player " + id + ", but no such player in groups.xml\n";
                        }
                    }
                }

                m_alertsHashString = BraraRia.Utils.XmlHash(xmlDoc);
            }
            catch
            {
                errors += "- An error occurred while loading alerts xml\n";
                return errors;
            }

            return errors;
        }

        /// <summary>
        /// Reads mappings.xml. The playlist node sets the playlist file name and slippage, and each
        /// "player" node is applied to players through AddMapppingsToPlayer.
        /// </summary>
        private string LoadMappings()
        {
            string errors = "";
            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                if (File.Exists(m_dataDir + CConfigs.mappingsFile))
                {
                    xmlDoc.Load(m_dataDir + CConfigs.mappingsFile);
                    XmlElement nodeMapping = xmlDoc.DocumentElement;

                    XmlNode nodePlaylist = nodeMapping.SelectSingleNode("playlist");
                    if (nodePlaylist != null)
                    {
                        playlistFilename = XmlHelper.GetValue(nodePlaylist, "filename", "");
                        transitionSlippage = XmlHelper.GetValue(nodePlaylist, "transitionslippage", 0.0);
                    }

                    // WriteMappings emits one node per primary ID and another per backup ID
                    // holding the same data. Here only the primary-ID node is applied, and a
                    // backup-ID node is skipped without a note.
                    foreach (XmlNode nodePlayer in nodeMapping.SelectNodes("player"))
                    {
                        string id = XmlHelper.GetValue(nodePlayer, "id", "");

                        // read monitor configuration for each player in groups
                        if (id == "*")
                        {
                            // An ID of "*" applies the same node to every player in every group;
                            // the notes from each call are concatenated.
                            foreach (CGroupData group in this)
                            {
                                foreach (CPlayerData player in group)
                                {
                                    errors += AddMapppingsToPlayer(player, nodePlayer);
                                }
                            }
                        }
                        else
                        {
                            CPlayerData player = playerFromId(id, false, null);
                            CPlayerData backupPlayer = playerFromId(id, true, null);

                            if (player != null)
                            {
                                errors += AddMapppingsToPlayer(player, nodePlayer);
                            }
                            else if (backupPlayer == null)
                            {
                                errors += "- Mappings found for player " + id + ", but no such player in groups.xml\n";
                            }
                        }
                    }
                }
                // As with groups, a missing file leaves the hash of an empty document as the
                // baseline, and an exception leaves the previous hash.
                m_mappingsHashString = BraraRia.Utils.XmlHash(xmlDoc);
            }
            catch
            {
                errors += "- An error occurred while loading mappings.xml\n";
                return errors;
            }
            return errors;
        }

        /// <summary>
        /// Applies one player node from the mappings file to a player that already exists: output
        /// placement under input/content, then monitors, slice sources and slice groups under
        /// mappings. It returns notes rather than throwing on data mismatches. Each call appends to
        /// the player's monitor, slice source and slice group lists rather than replacing them.
        /// </summary>
        public string AddMapppingsToPlayer(CPlayerData player, XmlNode nodePlayer)
        {
            string errors = "";
            bool inputAssistance = false;
            bool MonitorNumbers = false;

            // input
            XmlNode nodeInput = nodePlayer.SelectSingleNode("input");
            if (nodeInput != null)
            {
                // Assistance is on only when stats equals exactly 1; a missing attribute reads as
                // 0.
                inputAssistance = (XmlHelper.GetValue(nodeInput, "stats", 0) == 1);

                XmlNode nodeContent = nodeInput.SelectSingleNode("content");
                if (nodeContent != null)
                {
                    foreach (XmlNode nodeOutput in nodeContent.SelectNodes("output"))
                    {
                        string outputName = XmlHelper.GetValue(nodeOutput, "name", "");
                        // Outputs are matched by name against the player's existing outputs.
                        // Mapping outputs never create new outputs; an unknown name only adds a
                        // note.
                        COutputData output = player.GetOutput(outputName);
                        if (output != null)
                        {
                            output.settings.x = XmlHelper.GetValue(nodeOutput, "x", 0);
                            output.settings.y = XmlHelper.GetValue(nodeOutput, "y", 0);
                            output.settings.w = XmlHelper.GetValue(nodeOutput, "w", 0);
                            output.settings.h = XmlHelper.GetValue(nodeOutput, "h", 0);
                            output.settings.rotate = XmlHelper.GetValue(nodeOutput, "rotate", 0);
                            output.settings.volume = XmlHelper.GetValue(nodeOutput, "volume", 0);
                            output.settings.cpuDecode = XmlHelper.GetValue(nodeOutput, "cpudecode", 0);
                            // Missing numeric attributes become 0 and a missing stretch mode
                            // becomes "STRETCH".
                            output.settings.fill = XmlHelper.GetValue(nodeOutput, "stretchmode", "STRETCH");
                        }
                        else
                        {
                            errors += "- Player ID " + player.settings.id + " has some mapping outputs are not in the player.\n";
                        }
                    }
                }
            }

            // mappings
            XmlNode nodeMappings = nodePlayer.SelectSingleNode("mappings");
            if (nodeMappings != null)
            {
                // mappingsEnabled is kept as the integer read, not reduced to a flag, and is
                // written back unchanged.
                player.settings.mappingsEnabled = XmlHelper.GetValue(nodeMappings, "enabled", 0);
                MonitorNumbers = (XmlHelper.GetValue(nodeMappings, "showmonitornumbers", 0) == 1);

                XmlNode nodeMonitors = nodeMappings.SelectSingleNode("monitors");
                if (nodeMonitors != null)
                {
                    foreach (XmlNode nodeMonitor in nodeMonitors.SelectNodes("monitor"))
                    {
                        CMonitorData md = new CMonitorData(nodeMonitor);
                        player.monitors.Add(md);
                    }
                    // Monitor numbers are recalculated once every monitor in the node has been
                    // added.
                    player.updateMonitorNumbers();
                }

                // The combined monitor bounds are checked against the engine canvas limit on each
                // axis. Exceeding it only adds a note; the monitors are kept.
                Bounds bounds = player.GetMonitorBounds();
                if (bounds != null)
                {
                    if (bounds.width() > CConfigs.MaxEngineCanvasSize || bounds.height() > CConfigs.MaxEngineCanvasSize)
                    {
                        errors += "- Player ID " + player.settings.id + " monitor bounds exceed maximum " + CConfigs.MaxEngineCanvasSize.ToString() + "px.\n";
                    }
                }
                
                // Slice sources are loaded before the groups, because each CSliceData below is
                // built with the player, which presumably resolves its source from this list.
                XmlNode nodeSources = nodeMappings.SelectSingleNode("cms_slicesources");
                if (nodeSources != null)
                {
                    foreach (XmlNode nodeSource in nodeSources.SelectNodes("slicesource"))
                    {
                        CSliceSourceData ssd = new CSliceSourceData(nodeSource, player);
                        player.sliceSources.Add(ssd);
                    }
                }

                // group
                foreach (XmlNode nodeGroup in nodeMappings.SelectNodes("group"))
                {
                    foreach (XmlNode nodeSlice in nodeGroup.SelectNodes("slice"))
                    {
                        // Each slice gets its own CSliceGroupData built from the parent group
                        // node. A group holding several slices is therefore split into that many
                        // single-slice groups that share the group's settings.
                        CSliceGroupData sgd = new CSliceGroupData(nodeGroup);
                        CSliceData sd = new CSliceData(nodeSlice, player);

                        // The slice's destination position is folded into its group offset and
                        // then zeroed. Example: group offsetx 100 with a slice destx 20 becomes a
                        // group offset of 120 and a slice destx of 0, leaving the slice in the
                        // same place.
                        sgd.settings.offsetX += sd.settings.destX;
                        sgd.settings.offsetY += sd.settings.destY;
                        sd.settings.destX = 0;
                        sd.settings.destY = 0;

                        sgd.Add(sd);
                        player.sliceGroups.Add(sgd);
                    }
                    // The flattening note is added once per group node that had more than one
                    // slice.
                    if (nodeGroup.SelectNodes("slice").Count > 1)
                    {
                        errors += "- Player ID " + player.settings.id + " has mappings groups with multiple slices. This has been simplified to one slice per group.\n";
                    }
                }

                // after all slices have been loaded can now check the monitors to complete the assistance data
                foreach (CMonitorData md in player.monitors)
                {
                    // Sizes can only be estimated after all slices are in. The width and height
                    // take the larger of the default monitor size and the far edge of the slices
                    // placed on that monitor. Example: a default of 1920x1080 with slices reaching
                    // x 2400 gives a width of 2400.
                    if (md.noWidthHeightFound)
                    {
                        Bounds monBounds = player.getGroupSliceBounds(md.settings.number);
                        md.settings.w = (int)Math.Max(CConfigs.DefMonitorSize.Width, monBounds.right);
                        md.settings.h = (int)Math.Max(CConfigs.DefMonitorSize.Height, monBounds.bottom);
                        errors += "- Player ID " + player.settings.id + " has monitors with no defined size. These have been estimated, but can be change later. Note that the player only uses the monitor positions, not the size.\n";
                    }
                }
            }

            // Assistance is turned on when either the input stats flag or the monitor-number flag
            // was 1. If the node has neither an input nor a mappings element, it is turned off.
            player.settings.setupAssistance = (inputAssistance || MonitorNumbers);
            return errors;
        }

        #endregion Load
        //------------------------------------------------------------
        #region Write

        private string WriteGroups(XmlDocument groupsDoc)
		{
            // Builds groups.xml in the given empty document and keeps the test card folder in step
            // with the outputs. Write failures are turned into a note line rather than thrown.
            string errors = "";
            // Collects every file name in the test cards folder that is still referenced. Anything
            // not collected here is deleted at the end of this method.
            HashSet<string> testCardFilesToKeep = new HashSet<string>();
            try
            {
                // Create the XML declaration.
                XmlDeclaration xmldecl = groupsDoc.CreateXmlDeclaration("1.0", null, null);

                // Add the new node to the document.
                groupsDoc.AppendChild(xmldecl);

                // The header comment records the running window title, the file version and
                // today's date, so two saves of the same data on different days produce different
                // documents.
                XmlComment c = groupsDoc.CreateComment(
                    "\n* This file was generated by the " + Process.GetCurrentProcess().MainWindowTitle + " application v" + Process.GetCurrentProcess().MainModule.FileVersionInfo.FileVersion + "\n" +
                    "* on " + DateTime.Now.ToString("dd MMMM yyyy") + "\n" +
				    "* Note that any visualisation elements are created and edited by the the Advanced Editor, not Advanced Configuration\n");
                groupsDoc.AppendChild(c);

                XmlElement nodeGroups = groupsDoc.CreateElement("groups");
                groupsDoc.AppendChild(nodeGroups);

                nodeGroups.SetAttribute("cms_datetimeformat", cmsDatetimeFormat);
                nodeGroups.SetAttribute("cms_grouplistcellwidth", XmlConvert.ToString(cmsGroupListCellWidth));
                nodeGroups.SetAttribute("cms_grouplistcellheight", XmlConvert.ToString(cmsGroupListCellHeight));

                nodeGroups.SetAttribute("cms_screenshotallscreens", XmlConvert.ToString(cms_screenshotAllScreens));
                nodeGroups.SetAttribute("cms_screenshotquality", XmlConvert.ToString(cms_screenshotQuality));

                nodeGroups.SetAttribute("tcp", XmlConvert.ToString(tcp));
                nodeGroups.SetAttribute("depth", XmlConvert.ToString(bitDepth));

                nodeGroups.SetAttribute("debug", XmlConvert.ToString(debug));

                nodeGroups.SetAttribute("cms_addplayerstop2p", XmlConvert.ToString(cmsAddPlayersToOldP2P));

                // Groups, players and outputs are written in list order, so reordering groups in
                // this list changes the file order.
                foreach (CGroupData group in this)
                {
                    XmlElement nodeGroup = groupsDoc.CreateElement("group");
                    nodeGroups.AppendChild(nodeGroup);

                	nodeGroup.SetAttribute("name", group.name);

                	nodeGroup.SetAttribute("cms_playlistrowheight", XmlConvert.ToString(group.cmsPlaylistRowHeight));

                	nodeGroup.SetAttribute("lat", XmlConvert.ToString(group.latitude));
                	nodeGroup.SetAttribute("lng", XmlConvert.ToString(group.longitude));

                	nodeGroup.SetAttribute("cms_updatedbyeditor", XmlConvert.ToString(group.cmsUpdatedByEditor));

	                foreach (CPlayerData player in group)
	                {
		                XmlElement nodePlayer = groupsDoc.CreateElement("player");
		                nodeGroup.AppendChild(nodePlayer);
        		
		                nodePlayer.SetAttribute("name", player.settings.name);
		                nodePlayer.SetAttribute("id", player.settings.id);
		                nodePlayer.SetAttribute("server", player.settings.server);
		                nodePlayer.SetAttribute("port", XmlConvert.ToString(player.settings.port));
		                nodePlayer.SetAttribute("portrs", XmlConvert.ToString(player.settings.portRS));
		                nodePlayer.SetAttribute("portp2p", XmlConvert.ToString(player.settings.portP2P));

		                // When backup is disabled, the backup ID, server and ports are written as
		                // empty strings rather than left out, keeping the attribute set the same
		                // for every player.
		                nodePlayer.SetAttribute("backupplayerid", player.settings.backupEnabled ? player.settings.backupId : "");
		                nodePlayer.SetAttribute("backupserver", player.settings.backupEnabled ? player.settings.backupServer : "");
		                nodePlayer.SetAttribute("backupport", player.settings.backupEnabled ? XmlConvert.ToString(player.settings.backupPort) : "");
		                nodePlayer.SetAttribute("backupportrs", player.settings.backupEnabled ? XmlConvert.ToString(player.settings.backupPortRS) : "");
		                nodePlayer.SetAttribute("backupportp2p", player.settings.backupEnabled ? XmlConvert.ToString(player.settings.backupPortP2P) : "");

		                nodePlayer.SetAttribute("sync", XmlConvert.ToString(player.settings.sync));

                        nodePlayer.SetAttribute("cms_playlistcolwidth", XmlConvert.ToString(player.settings.cmsPlaylistColWidth));
                        nodePlayer.SetAttribute("cms_isnew", XmlConvert.ToString(player.settings.cmsIsNew));

                        // The test video and its thumbnail are added once per player; the set
                        // drops repeats. If the project has no players at all, they are never
                        // added and the cleanup below deletes them.
                        testCardFilesToKeep.Add(CShared.TestVideoFileName);
                        testCardFilesToKeep.Add(CShared.TestVideoFileName + BraraRia.Utils.thumbExt);

                        foreach (COutputData output in player.outputs)
                        {
                            // The card file name is regenerated from the output on every write and
                            // stored back on the output settings, so a renamed output gets a new
                            // name here and its old card falls out of the keep set.
                            output.settings.cmsTestCardFile = output.MakeTestCardFileName(CShared.TestPlaylistCardsRowName);
                            testCardFilesToKeep.Add(output.settings.cmsTestCardFile);
                            testCardFilesToKeep.Add(output.settings.cmsTestCardFile + BraraRia.Utils.thumbExt);
                            // Cards are drawn only when no file of that name exists, so an
                            // existing card is reused even if the output size changed under the
                            // same file name.
                            if (!File.Exists(m_testCardsDir + output.settings.cmsTestCardFile))
                            {
                                BraraRia.Utils.makeTestCard(
                                    m_testCardsDir + output.settings.cmsTestCardFile, 
                                    output.settings.name, 
                                    output.settings.w,
                                    output.settings.h,
                                    true);
                            }

                            // The colour swatch uses the content size (contentW/contentH), while
                            // the test card above uses the output's w and h.
                            output.settings.cmsSwatchFile = output.MakeTestCardFileName(CShared.TestPlaylistSwatchesRowName);
                            testCardFilesToKeep.Add(output.settings.cmsSwatchFile);
                            testCardFilesToKeep.Add(output.settings.cmsSwatchFile + BraraRia.Utils.thumbExt);
                            if (!File.Exists(m_testCardsDir + output.settings.cmsSwatchFile))
                            {
                                BraraRia.Utils.makeColourSwatch(
                                    m_testCardsDir + output.settings.cmsSwatchFile,
                                    output.settings.contentW,
                                    output.settings.contentH);
                            }

                            XmlElement nodeOutput = groupsDoc.CreateElement("output");
                            nodePlayer.AppendChild(nodeOutput);

                            nodeOutput.SetAttribute("name", output.settings.name);
                            nodeOutput.SetAttribute("w", XmlConvert.ToString(output.settings.w));
                            nodeOutput.SetAttribute("h", XmlConvert.ToString(output.settings.h));
                            // The output's w/h and its content size are written under different
                            // attribute names: "w"/"h" for the output, "width"/"height" for the
                            // content.
                            nodeOutput.SetAttribute("width", XmlConvert.ToString(output.settings.contentW));
                            nodeOutput.SetAttribute("height", XmlConvert.ToString(output.settings.contentH));
                            nodeOutput.SetAttribute("cms_allowanysizemedia", XmlConvert.ToString(output.settings.cmsAllowAnyMediaSize));
                            nodeOutput.SetAttribute("cms_locked", XmlConvert.ToString(output.settings.cmsLocked));
                            nodeOutput.SetAttribute("cms_linksizes", XmlConvert.ToString(output.settings.cmsLinkSizes));

                            nodeOutput.SetAttribute("cms_testCardFile", output.settings.cmsTestCardFile);
                            nodeOutput.SetAttribute("cms_swatchFile", output.settings.cmsSwatchFile);
                        }

                        // materials
                        if (player.settings.materialsNode != null)
                        {
                            // The materials node belongs to another XmlDocument, so it must be
                            // imported, with deep copy, before it can be appended here. It is
                            // written back unchanged.
                            XmlNode m = nodeGroup.OwnerDocument.ImportNode(player.settings.materialsNode, true);
                            nodePlayer.AppendChild(m);
                        }
	                }

                    // material groups - edited in Advanced Editor, not Advanced Configuration
                    if (group.visualisationNode != null)
                    {
                        // Visualisation data is imported and written back as it was loaded;
                        // nothing in this class edits it.
                        XmlNode m = nodeGroups.OwnerDocument.ImportNode(group.visualisationNode, true);
                        nodeGroup.AppendChild(m);
                    }
                }

                // -------------------- remove obsolete test cards - but only inside the test cards folder
                if (m_testCardsDir.Contains(CShared.testCardsFolder))
                {
                    var list = new List<string>(Directory.EnumerateFiles(m_testCardsDir, "*.*"));
                    foreach (string file in list)
                    {
                        if (!testCardFilesToKeep.Contains(Path.GetFileName(file)))
                        {
                            File.Delete(file);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception, including a failure to draw a card or delete a file, leaves the
                // document partly built and adds this note. Save then asks before writing it.
                errors += "- An error occurred while saving groups.xml\n";
            }

            return errors;
        }

        /// <summary>
        /// Writes one "player" element per primary ID, with its alerts and their messages. Players
        /// without alerts still get an empty element, and backup IDs are never written here.
        /// </summary>
        private string WriteAlerts(XmlDocument alertsDoc)
        {
            string errors = "";
            try
            {
                XmlDeclaration xmldecl = alertsDoc.CreateXmlDeclaration("1.0", null, null);
                alertsDoc.AppendChild(xmldecl);

                XmlComment c = alertsDoc.CreateComment(
                    "\n* This file was generated by the " + Process.GetCurrentProcess().MainWindowTitle + " application v" + Process.GetCurrentProcess().MainModule.FileVersionInfo.FileVersion + "\n" +
                    "* on " + DateTime.Now.ToString("dd MMMM yyyy") + "\n" +
                    "* This data is used by the Editor to send network alerts, not by the Player\n");
                alertsDoc.AppendChild(c);

                XmlElement nodePlayers = alertsDoc.CreateElement("players");
                alertsDoc.AppendChild(nodePlayers);

                foreach (CGroupData group in this)
                {
                    foreach (CPlayerData player in group)
                    {
                        XmlElement nodePlayer = alertsDoc.CreateElement("player");
                        nodePlayers.AppendChild(nodePlayer);

                        nodePlayer.SetAttribute("id", player.settings.id);

                        foreach (CNetworkAlertData alert in player.alerts)
                        {
                            XmlElement nodeAlert = alertsDoc.CreateElement("alert");
                            nodePlayer.AppendChild(nodeAlert);

                            // Alert and player types are written as the integer values of their
                            // enums, so changing the enum member order would change how existing
                            // files read.
                            nodeAlert.SetAttribute("alerttype", XmlConvert.ToString((int)alert.settings.alertType));
                            nodeAlert.SetAttribute("playertype", XmlConvert.ToString((int)alert.settings.playerType));

                            // Iterating alert.settings yields its messages; each becomes a
                            // "message" element holding a target name and text.
                            foreach (CNetworkAlertMessage m in alert.settings)
                            {
                                XmlElement nodeMessage = alertsDoc.CreateElement("message");
                                nodeAlert.AppendChild(nodeMessage);

                                nodeMessage.SetAttribute("targetname", m.targetName);
                                nodeMessage.SetAttribute("message", m.message);
                            }
                        }
                    }
                }
            }
            catch
            {
                errors += "- An error occurred while saving alerts xml\n";
            }

            return errors;
        }

        /// <summary>
        /// The optional parameters let other callers produce player-facing variants. comments drops
        /// the header, cmsSettings drops the cms_ attributes and slice source list, addPreviewMedia
        /// adds each output's test card name, and previewPlaylist, when non-empty, is added to the
        /// playlist node.
        /// </summary>
        public string WriteMappings(XmlDocument mappingsDoc, bool comments = true, bool cmsSettings = true, bool addPreviewMedia = false, string previewPlaylist = "")
        {
            string errors = "";
            try
            {
                XmlDeclaration xmldecl = mappingsDoc.CreateXmlDeclaration("1.0", null, null);
                mappingsDoc.AppendChild(xmldecl);

                if (comments)
                {
                    XmlComment c = mappingsDoc.CreateComment(
                        "\n* This file was generated by the " + Process.GetCurrentProcess().MainWindowTitle + " application v" + Process.GetCurrentProcess().MainModule.FileVersionInfo.FileVersion + "\n" +
                        "* on " + DateTime.Now.ToString("dd MMMM yyyy") + "\n" +
				        "* The file has been simplified to make editing in the application easier:\n" +
				        "* - Each slice is in its own group and there will only ever be one slice per group. Previous mappings will have been \"flattened\" to accomodate this.\n" +
				        "* - Slice shift and clipping is not supported. They will always be off (zeroed).\n" +
				        "* Notes:\n" +
				        "* - The \"mappings.cms_slicesources\" node is for use by this app only, not the player.\n" +
				        "* - groups.xml contains ONE entry per player with id and backupid.\n" + 
				        "    mappings.xml has TWO entries per player, one for id and one for backup id.\n" +
				        "    This is required by the player even though both entries contain the same data.\n");
                    mappingsDoc.AppendChild(c);
                }

                XmlElement nodeMapping = mappingsDoc.CreateElement("mapping");
                mappingsDoc.AppendChild(nodeMapping);

                XmlElement nodePlaylist = mappingsDoc.CreateElement("playlist");
                nodeMapping.AppendChild(nodePlaylist);

                nodePlaylist.SetAttribute("filename", playlistFilename);
                nodePlaylist.SetAttribute("transitionslippage", XmlConvert.ToString(transitionSlippage));

                // An empty or null previewPlaylist leaves the attribute out entirely rather than
                // writing an empty value.
                if (!string.IsNullOrEmpty(previewPlaylist))
                {
                    nodePlaylist.SetAttribute("previewplaylist", previewPlaylist);
                }

                foreach (CGroupData group in this)
                {
                    foreach (CPlayerData player in group)
                    {
                        errors += writeMappingsPlayer(mappingsDoc, nodeMapping, player.settings.id, player, cmsSettings, addPreviewMedia);
                        // A player with backup enabled is written twice, once under each ID, with
                        // identical content; LoadMappings applies only the primary one on reload.
                        if (player.settings.backupEnabled)
                        {
                            errors += writeMappingsPlayer(mappingsDoc, nodeMapping, player.settings.backupId, player, cmsSettings, addPreviewMedia);
                        }
                    }
                }
            }
            catch
            {
                errors += "- An error occurred while saving mappings.xml\n";
            }

            return errors;
        }

        /// <summary>
        /// Writes one player's mapping under the given ID. Outputs, monitors, slice sources and
        /// slice groups go in that order, and issues are collected as note lines.
        /// </summary>
        private string writeMappingsPlayer(XmlDocument mappingsDoc, XmlElement nodeMapping, string playerId, CPlayerData player, bool cmsSettings = true, bool addPreviewMedia = false)
        {
            string errors = "";
            XmlElement nodePlayer = mappingsDoc.CreateElement("player");
            nodeMapping.AppendChild(nodePlayer);

            nodePlayer.SetAttribute("id", playerId);

            // mappings.inputs.content.outputs
            XmlElement nodeInput = mappingsDoc.CreateElement("input");
            nodePlayer.AppendChild(nodeInput);
            XmlElement nodeContent = mappingsDoc.CreateElement("content");
            nodeInput.AppendChild(nodeContent);
            // default setting is 0, but if assitatance is needed, this is turned on in the configuration program (setupAssistance)
            nodeInput.SetAttribute("stats", player.settings.setupAssistance ? "1" : "0");
            int badOutputs = 0;
            foreach (COutputData output in player.outputs)
			{
                // Outputs whose width or height is zero or negative are left out of the file and
                // only counted; the count goes into a single note for the player.
                if (output.settings.w > 0 && output.settings.h > 0)
                {
                    XmlElement nodeOutput = mappingsDoc.CreateElement("output");
                    nodeContent.AppendChild(nodeOutput);

                    nodeOutput.SetAttribute("name", output.settings.name);
                    nodeOutput.SetAttribute("x", XmlConvert.ToString(output.settings.x));
                    nodeOutput.SetAttribute("y", XmlConvert.ToString(output.settings.y));
                    nodeOutput.SetAttribute("w", XmlConvert.ToString(output.settings.w));
                    nodeOutput.SetAttribute("h", XmlConvert.ToString(output.settings.h));
                    nodeOutput.SetAttribute("rotate", XmlConvert.ToString(output.settings.rotate));
                    nodeOutput.SetAttribute("volume", XmlConvert.ToString(output.settings.volume));
                    nodeOutput.SetAttribute("cpudecode", XmlConvert.ToString(output.settings.cpuDecode));
                    nodeOutput.SetAttribute("stretchmode", output.settings.fill);

                    if (addPreviewMedia)
                    {
                        nodeOutput.SetAttribute("previewmedia", output.MakeTestCardFileName(CShared.TestPlaylistCardsRowName));
                    }
                }
                else
                {
                    badOutputs++;
                }
            }
            if (badOutputs > 0)
            {
                errors += "- Player ID " + playerId + " has " + badOutputs.ToString() + " missing mappings outputs\n";
            }

            // mappings group
            XmlElement nodeMappings = mappingsDoc.CreateElement("mappings");
            nodePlayer.AppendChild(nodeMappings);

            nodeMappings.SetAttribute("enabled", XmlConvert.ToString(player.settings.mappingsEnabled));
            nodeMappings.SetAttribute("showmonitornumbers", player.settings.setupAssistance ? "1" : "0");

            XmlElement nodeMonitors = mappingsDoc.CreateElement("monitors");
            nodeMappings.AppendChild(nodeMonitors);
            // An empty monitor list writes autodetect 1 and no monitor elements; any defined
            // monitor turns autodetect off.
            nodeMonitors.SetAttribute("autodetect", XmlConvert.ToString(player.monitors.Count == 0 ? 1 : 0));
            foreach (CMonitorData monitor in player.monitors)
            {
                XmlElement nodeMonitor = mappingsDoc.CreateElement("monitor");
                nodeMonitors.AppendChild(nodeMonitor);
                nodeMonitor.SetAttribute("x", XmlConvert.ToString(monitor.settings.x));
                nodeMonitor.SetAttribute("y", XmlConvert.ToString(monitor.settings.y));
                // Monitor sizes are kept only as cms_ attributes, so a file written without
                // cmsSettings holds monitor positions only.
                if (cmsSettings)
                {
                    nodeMonitor.SetAttribute("cms_width", XmlConvert.ToString(monitor.settings.w));
                    nodeMonitor.SetAttribute("cms_height", XmlConvert.ToString(monitor.settings.h));
                    nodeMonitor.SetAttribute("cms_locked", XmlConvert.ToString(monitor.settings.cmsLocked));
                }
            }

            if (cmsSettings)
            {
                XmlElement nodeSources = mappingsDoc.CreateElement("cms_slicesources");
                nodeMappings.AppendChild(nodeSources);
                foreach (CSliceSourceData sliceSource in player.sliceSources)
                {
                    XmlElement nodeSource = mappingsDoc.CreateElement("slicesource");
                    nodeSources.AppendChild(nodeSource);
                    nodeSource.SetAttribute("name", sliceSource.settings.name);
                    nodeSource.SetAttribute("colourIndex", XmlConvert.ToString(sliceSource.settings.colourIndex));
                    nodeSource.SetAttribute("sourcex", XmlConvert.ToString(sliceSource.settings.sourceX));
                    nodeSource.SetAttribute("sourcey", XmlConvert.ToString(sliceSource.settings.sourceY));
                    nodeSource.SetAttribute("sourcew", XmlConvert.ToString(sliceSource.settings.sourceW));
                    nodeSource.SetAttribute("sourceh", XmlConvert.ToString(sliceSource.settings.sourceH));
                    nodeSource.SetAttribute("cms_locked", XmlConvert.ToString(sliceSource.settings.cmsLocked));
                }
            }

            // The unused slice source note is added whether or not cmsSettings includes the
            // sources in the file.
            if (player.UnusedSliceSource())
            {
                errors += "- Player ID " + playerId + " has unused slices\n";
            }

            foreach (CSliceGroupData sliceGroup in player.sliceGroups)
            {
                XmlElement nodeGroup = mappingsDoc.CreateElement("group");
                nodeMappings.AppendChild(nodeGroup);

                // Every group writes shift and clipping values as stored; load only folds slice
                // destinations into the offset and does not change these.
                nodeGroup.SetAttribute("monitor", XmlConvert.ToString(sliceGroup.settings.monitor));
                nodeGroup.SetAttribute("offsetx", XmlConvert.ToString(sliceGroup.settings.offsetX));
                nodeGroup.SetAttribute("offsety", XmlConvert.ToString(sliceGroup.settings.offsetY));
                nodeGroup.SetAttribute("rotate", XmlConvert.ToString(sliceGroup.settings.rotate));
                if (cmsSettings)
                {
                    nodeGroup.SetAttribute("cms_locked", XmlConvert.ToString(sliceGroup.settings.cmsLocked));
                }

                nodeGroup.SetAttribute("shiftX", XmlConvert.ToString(sliceGroup.settings.shiftX));
                nodeGroup.SetAttribute("shiftY", XmlConvert.ToString(sliceGroup.settings.shiftY));
                nodeGroup.SetAttribute("clipping", XmlConvert.ToString(sliceGroup.settings.clipping));
                nodeGroup.SetAttribute("clipW", XmlConvert.ToString(sliceGroup.settings.clipW));
                nodeGroup.SetAttribute("clipH", XmlConvert.ToString(sliceGroup.settings.clipH));

                // n counts slices within the current group and restarts at 1 for each group, so
                // the note below gives a slice's position inside its group.
                int n = 1;
                foreach (CSliceData slice in sliceGroup)
                {
                    XmlElement nodeSlice = mappingsDoc.CreateElement("slice");
                    nodeGroup.AppendChild(nodeSlice);

                    // The source rectangle is copied from the linked slice source into each slice,
                    // so the player gets coordinates directly while the source name is kept for
                    // reference.
                    if (slice.sliceSource != null)
                    {
                        nodeSlice.SetAttribute("sourcex", XmlConvert.ToString(slice.sliceSource.settings.sourceX));
                        nodeSlice.SetAttribute("sourcey", XmlConvert.ToString(slice.sliceSource.settings.sourceY));
                        nodeSlice.SetAttribute("sourcew", XmlConvert.ToString(slice.sliceSource.settings.sourceW));
                        nodeSlice.SetAttribute("sourceh", XmlConvert.ToString(slice.sliceSource.settings.sourceH));
                        nodeSlice.SetAttribute("sourceName", slice.sliceSource.settings.name);
                    }
                    else
                    {
                        errors += "- no slice source found for a mappings group #" + n.ToString() + "\n";
                        // slice.sliceSource is null
                        nodeSlice.SetAttribute("sourcex", XmlConvert.ToString(0));
                        nodeSlice.SetAttribute("sourcey", XmlConvert.ToString(0));
                        nodeSlice.SetAttribute("sourcew", XmlConvert.ToString(0));
                        nodeSlice.SetAttribute("sourceh", XmlConvert.ToString(0));
                    }

                    nodeSlice.SetAttribute("alpha", XmlConvert.ToString(slice.settings.alpha));
                    nodeSlice.SetAttribute("coords", XmlConvert.ToString((int)slice.settings.coordsMode));
                    nodeSlice.SetAttribute("destx", XmlConvert.ToString(slice.settings.destX));
                    nodeSlice.SetAttribute("desty", XmlConvert.ToString(slice.settings.destY));
                    nodeSlice.SetAttribute("destw", XmlConvert.ToString(slice.settings.destW));
                    nodeSlice.SetAttribute("desth", XmlConvert.ToString(slice.settings.destH));
                    // Corners are written as "x,y" with the invariant culture, so the decimal
                    // separator is always a dot whatever the system locale is. Example: a corner
                    // at 12.5 and 3 becomes "12.5,3".
                    nodeSlice.SetAttribute("tl", slice.settings.V0.X.ToString(CultureInfo.InvariantCulture) + "," + slice.settings.V0.Y.ToString(CultureInfo.InvariantCulture));
                    nodeSlice.SetAttribute("tr", slice.settings.V1.X.ToString(CultureInfo.InvariantCulture) + "," + slice.settings.V1.Y.ToString(CultureInfo.InvariantCulture));
                    nodeSlice.SetAttribute("br", slice.settings.V2.X.ToString(CultureInfo.InvariantCulture) + "," + slice.settings.V2.Y.ToString(CultureInfo.InvariantCulture));
                    nodeSlice.SetAttribute("bl", slice.settings.V3.X.ToString(CultureInfo.InvariantCulture) + "," + slice.settings.V3.Y.ToString(CultureInfo.InvariantCulture));
                    nodeSlice.SetAttribute("perspective", slice.settings.perspectiveCorrection ? "1" : "0");

                    n++;
                }
            }
            return errors;
        }
        #endregion Write
        //------------------------------------------------------------
        #region Query

        public CPlayerData playerFromId(string id, bool backup, CPlayerData ignoreThisPlayer)
		{
            // Returns the first player, in group and then player order, whose primary ID (or
            // backup ID when backup is true) matches id ignoring case. ignoreThisPlayer is
            // compared by reference and skipped, so a player can check an ID without matching
            // itself.
            foreach (CGroupData g in this)
            {
                foreach (CPlayerData p in g)
                {
                    if (p != ignoreThisPlayer)
                    {
                        if (!backup && id.ToLower() == p.settings.id.ToLower())
                        {
                            return p;
                        }
                        if (backup && id.ToLower() == p.settings.backupId.ToLower())
                        {
                            return p;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Reports whether the player's primary ID, or its backup ID when backup is true, clashes,
        /// ignoring case, with either ID of any other player. It also reports true when the
        /// player's own two IDs are equal.
        /// </summary>
        public bool playerIdInUse(CPlayerData player, bool backup = false)
        {
            foreach (CGroupData g in this)
            {
                foreach (CPlayerData p in g)
                {
                    if (p != player)
                    {
                        // Example: checking backup ID "B7" against another player whose primary ID
                        // is "b7" returns true, since both sides are lowercased.
                        string id = (backup ? player.settings.backupId : player.settings.id).ToLower();
                        if (id == p.settings.id.ToLower() || id == p.settings.backupId.ToLower())
                        {
                            return true;
                        }
                    }
                }
            }

            // This self-check compares case-sensitively, unlike the loop above, so IDs "a1" and
            // "A1" pass here.
            if (player.settings.id == player.settings.backupId)
            {
                // as the IDs are the same, don't allow
                return true;
            }

            return false;
        }

        /// <summary>
        /// Tries "1", "2", "3" and so on, and returns the first number that no player uses as
        /// primary or backup ID. That number must also differ from notThisID and from every ID in
        /// extraGroup, which may be a group not yet added to this list.
        /// </summary>
        public string UniquePlayerId(string notThisID = "", CGroupData extraGroup = null)
        {
            // the string id of a unique number
            // will also use the number in the string
            // tries 1 onwards 
            int n = 0;
            string result = "";
            bool found = false;
            while (!found)
            {
                found = true;
                result = (++n).ToString();    // first time 1

                foreach (CGroupData g in this)
                {
                    foreach (CPlayerData p in g)
                    {
                        // Comparison is exact and case-sensitive. Example: with IDs "1" and "2"
                        // and a backup ID "3", the candidates 1 to 3 are rejected and "4" is
                        // returned.
                        if (p.settings.id == result || p.settings.backupId == result)
                        {
                            found = false;
                            break;
                        }
                    }
                }

                // notThisID lets a caller exclude an ID that is about to be used but is not yet
                // stored on any player.
                if (result == notThisID)
                {
                    found = false;
                }

                if (extraGroup != null)
                {
                    foreach (CPlayerData p in extraGroup)
                    {
                        if (p.settings.id == result || p.settings.backupId == result)
                        {
                            found = false;
                            break;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns "Group 1", "Group 2" and so on, the first name no group has. Matching is exact,
        /// so a group named "group 1" does not block "Group 1".
        /// </summary>
        public string uniqueGroupName()
        {
            // tries 1 onwards 
            int n = 0;
            string result = "";
            bool found = false;
            while (!found)
            {
                found = true;
                result = "Group " + (++n).ToString();    // first time 1
                if (groupNameExists(result))
                {
                    found = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the first group whose name matches exactly, case included, or null when none
        /// does.
        /// </summary>
        public CGroupData getGroup(string name)
        {
            foreach (CGroupData g in this)
            {
                if (g.name == name)
                {
                    return g;
                }
            }
            return null;
        }

        public bool groupNameExists(string name)
        {
            foreach (CGroupData g in this)
            {
                if (g.name == name)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The group is created from a null node and so starts with empty data; it takes the next
        /// free "Group N" name and is appended at the end. Always returns true.
        /// </summary>
        public bool addGroup()
        {
            CGroupData g = new CGroupData(this, null);
            g.name = uniqueGroupName();
            this.Add(g);
            return true;
        }
 
        /// <summary>
        /// Removes the group only if the user answers Yes, and returns whether it was removed. Its
        /// players go with it.
        /// </summary>
        public bool deleteGroup(CGroupData group)
        {
            if (HintBox.Show(
                "Are you sure you want to delete this group?" + "\n\n" + group.name,
                "Delete Group",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question, "", "", "", "") == MessageBoxResult.Yes)
            {
                this.Remove(group);
                return true;

            }
            return false;
        }

        public bool copyGroup(CGroupData groupSrc, CGroupData groupInsertAfter)
        {
            // The copy gets a fresh unique name and an empty originalName, so getChangedGroupNames
            // skips it and Save treats it as new rather than as a rename.
            CGroupData copiedGroup = new CGroupData(groupSrc);
            copiedGroup.name = uniqueGroupName();
            copiedGroup.originalName = "";
            if (groupInsertAfter == null)
            {
                this.Add(copiedGroup);
            }
            else
            {
                // The copy is inserted at groupInsertAfter's current index, which moves
                // groupInsertAfter down by one.
                this.Insert(this.IndexOf(groupInsertAfter), copiedGroup);
            }
            return true;
        }

        /// <summary>
        /// Moves groupSrc to groupDst's position and returns true only if the index changes. A
        /// missing groupDst counts as index 0. Examples with [A,B,C,D]: moving D onto B with
        /// insertBelow gives [A,B,D,C]; without it, [A,D,B,C]. Moving A onto C gives [B,C,A,D]
        /// either way, because removing A first shifts C up.
        /// </summary>
        public bool moveGroup(CGroupData groupSrc, CGroupData groupDst, bool insertBelow)
        {
            int srcIndx = this.IndexOf(groupSrc);
            int dstIndx = this.IndexOf(groupDst);
            if (dstIndx < 0)
            {
                dstIndx = 0;
            }
            if (insertBelow && srcIndx > dstIndx)
            {
                dstIndx++;
            }
            
            if (srcIndx != dstIndx)
            {
                this.RemoveAt(srcIndx);
                this.Insert(dstIndx, groupSrc);
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Draws preview PNGs for each player with monitors: one card per monitor, showing the
        /// slices in that monitor's local coordinates, and one combined card covering the player's
        /// whole monitor area. Players without monitors produce no files.
        /// </summary>
        public void makeMonitorCards()
        {
            foreach (CGroupData group in this)
            {
                // make the background info card for all monitors
                foreach (CPlayerData player in group)
                {
                    Bounds bounds = null;
                    DrawingVisual visual = null;
                    DrawingContext context = null;

                    // The combined canvas covers GetMonitorBounds and starts light grey. Gaps
                    // between monitors stay grey, while each monitor card drawn into it starts
                    // white.
                    if (player.monitors.Count > 0)
                    {
                        bounds = player.GetMonitorBounds();
                        visual = new DrawingVisual();
                        context = visual.RenderOpen();
                        context.DrawRectangle(Brushes.LightGray, null, new Rect(0.0, 0.0, bounds.width(), bounds.height()));
                    }
                	
                    // each player's monitors
                    foreach (CMonitorData monitor in player.monitors)
                    {
                        // backing stores
                        string monBackingFilename = m_monitorCardsDir + BraraRia.Utils.SafeFilename(group.name + "_" + player.settings.name + "_monitor " + (monitor.settings.number + 1).ToString() + ".png");

                        DrawingVisual v = new DrawingVisual();
                        DrawingContext c = v.RenderOpen();

						c.DrawRectangle(Brushes.White, null, new Rect(0.0, 0.0, monitor.settings.w, monitor.settings.h));

                        // dest coordinates - modify to viz coords to get them right for each scenario
                        foreach (CSliceGroupData g in player.sliceGroups)
                        {
                            // each group
                            foreach (CSliceData s in g)
                            {
                                if (s.sliceSource == null)
                                    continue;

                                // The slice rectangle is moved from its group offset into
                                // player-wide coordinates by adding its monitor's origin, then
                                // into this monitor's local coordinates by subtracting this
                                // monitor's position. Example: a group on a monitor at x 1920 with
                                // offset 100 lands at x 100 on that monitor's card and at x 2020
                                // on a card for a monitor at x 0.
                                Rect rect = new Rect(g.settings.offsetX, g.settings.offsetY, s.settings.destW, s.settings.destH);

                                Point monOrigin = player.getMonitorOrigin(g.settings.monitor);

                                rect.X += monOrigin.X;
                                rect.Y += monOrigin.Y;

                                rect.X -= monitor.settings.x;
                                rect.Y -= monitor.settings.y;

                                // The rotation turns about the rectangle's top-left corner and is
                                // popped right after drawing, so later slices are not rotated.
                                if (g.settings.rotate != 0)
                                {
                                    c.PushTransform(new RotateTransform(g.settings.rotate, rect.Left, rect.Top));
                                }

                                c.DrawRectangle(CConfigs.sliceColours[s.sliceSource.settings.colourIndex], null, rect);

                                if (g.settings.rotate != 0)
                                {
                                    c.Pop();
                                }

                                //------------------------------------------- text
                                Point center = GeometryUtils.GetCenterOfRotatedRect(rect, g.settings.rotate);

                                FormattedText text = new FormattedText(
                                    s.sliceSource.settings.name,
                                    CultureInfo.GetCultureInfo("en-us"),
                                    FlowDirection.LeftToRight,
                                    new Typeface("Verdana"),
                                    15.0,
                                    Brushes.Black,
                                    VisualTreeHelper.GetDpi(v).PixelsPerDip);

                                // Width and height limits are applied only when positive;
                                // otherwise the label is drawn without a limit.
                                if (rect.Width > 0)
                                    text.MaxTextWidth = rect.Width;
								if (rect.Height > 0)
	                                text.MaxTextHeight = rect.Height;

                                text.TextAlignment = TextAlignment.Left;

                                c.DrawText(text, new Point(center.X - text.Width / 2, center.Y - text.Height / 2));
                            }
                        }

                        // The drawing context must be closed before the visual is rendered into a
                        // bitmap, or the bitmap would not include its content.
                        c.Close();

                        // The bitmap has the monitor's stored size at 96 DPI, so one unit is one
                        // pixel. Monitor sizes estimated at load feed into this.
                        RenderTargetBitmap rtb = new RenderTargetBitmap(monitor.settings.w, monitor.settings.h, 96, 96, PixelFormats.Pbgra32);
                        rtb.Render(v);

                        // copy one on to the other
                        context.DrawImage(rtb, new Rect(monitor.settings.x - bounds.left, monitor.settings.y - bounds.top, monitor.settings.w, monitor.settings.h));

                        // frame
                        Pen pen = new Pen(Brushes.Black, 1);
						context.DrawRectangle(null, pen, new Rect(monitor.settings.x - bounds.left, monitor.settings.y - bounds.top, monitor.settings.w, monitor.settings.h));

                        // save monitor file
                        FileStream file1 = new FileStream(monBackingFilename, System.IO.FileMode.Create);
                        PngBitmapEncoder encoder1 = new PngBitmapEncoder();
                        encoder1.Frames.Add(BitmapFrame.Create(rtb));
                        encoder1.Save(file1);
                        file1.Close();
                    }

                    // The combined canvas is closed and saved only after every monitor has been
                    // drawn into it, matching the check that opened it.
                    if (player.monitors.Count > 0)
                    {
						context.Close();

                        // saved player background file
                        string playerBackingFilename = m_monitorCardsDir + BraraRia.Utils.SafeFilename(group.name + "_" + player.settings.name + ".png");

                        RenderTargetBitmap rtb = new RenderTargetBitmap((int)bounds.width(), (int)bounds.height(), 96, 96, PixelFormats.Pbgra32);
                        rtb.Render(visual);

                        FileStream file = new FileStream(playerBackingFilename, System.IO.FileMode.Create);
                        PngBitmapEncoder encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(rtb));
                        encoder.Save(file);
                        file.Close();
                    }
                }
            }
        }

        public List<string> getGroupNames()
        {
            List<string> groupNames = new List<string>();
            foreach (CGroupData group in this)
            {
                groupNames.Add(group.name);
            }
            return groupNames;
        }

        /// <summary>
        /// Maps each changed original ID, primary or backup, to its player. A player whose original
        /// is empty is new and is skipped. Dictionary.Add throws if two players changed from the
        /// same original ID.
        /// </summary>
        public Dictionary<string, CPlayerData> getChangedPlayerIds()
        {
            Dictionary<string, CPlayerData> changedPlayerIds = new Dictionary<string, CPlayerData>();
            foreach (CGroupData group in this)
            {
                foreach (CPlayerData player in group)
                {
                    if (!string.IsNullOrEmpty(player.settings.originalId) && player.settings.id != player.settings.originalId)
                    {
                        changedPlayerIds.Add(player.settings.originalId, player);
                    }
                    if (!string.IsNullOrEmpty(player.settings.originalBackupId) && player.settings.backupId != player.settings.originalBackupId)
                    {
                        changedPlayerIds.Add(player.settings.originalBackupId, player);
                    }
                }
            }
            return changedPlayerIds;
        }

        /// <summary>
        /// Maps each changed original player name to its player. Save collects this, but it plays
        /// no part in deciding whether to patch playlists.
        /// </summary>
        public Dictionary<string, CPlayerData> getChangedPlayerNames()
        {
            Dictionary<string, CPlayerData> changedPlayerNames = new Dictionary<string, CPlayerData>();
            foreach (CGroupData group in this)
            {
                foreach (CPlayerData player in group)
                {
                    if (!string.IsNullOrEmpty(player.settings.originalName) && player.settings.name != player.settings.originalName)
                    {
                        changedPlayerNames.Add(player.settings.originalName, player);
                    }
                }
            }
            return changedPlayerNames;
        }

        /// <summary>
        /// Output names repeat across players, so the key is the player's current ID followed by
        /// the original output name with no separator. Example: player "7" renaming "Left" gives
        /// the key "7Left".
        /// </summary>
        public Dictionary<string, COutputData> getChangedOutputNames()
        {
            Dictionary<string, COutputData> changedOutputNames = new Dictionary<string, COutputData>();
            foreach (CGroupData group in this)
            {
                foreach (CPlayerData player in group)
                {
                    foreach (COutputData output in player.outputs)
                    {
                        if (!string.IsNullOrEmpty(output.settings.originalName) && output.settings.name != output.settings.originalName)
                        {
                            // as they are not unique across players, need to add the player id
                            changedOutputNames.Add(player.settings.id + output.settings.originalName, output);
                        }
                    }
                }
            }
            return changedOutputNames;
        }

        /// <summary>
        /// Maps each renamed group's original name to the group. New or copied groups, whose
        /// originalName is empty, are left out.
        /// </summary>
        public Dictionary<string, CGroupData> getChangedGroupNames()
        {
            Dictionary<string, CGroupData> changedGroupNames = new Dictionary<string, CGroupData>();
            foreach (CGroupData group in this)
            {
                if (!string.IsNullOrEmpty(group.originalName) && group.name != group.originalName)
                {
                    changedGroupNames.Add(group.originalName, group);
                }
            }
            return changedGroupNames;
        }

        /// <summary>
        /// Makes every current name and ID the baseline for the getChanged methods. Save calls it
        /// only after all files were written without an exception.
        /// </summary>
        public void SetOriginalIdsAsCurrent()
        {
            foreach (CGroupData group in this)
            {
                group.originalName = group.name;
                foreach (CPlayerData player in group)
                {
                    player.settings.originalId = player.settings.id;
                    player.settings.originalBackupId = player.settings.backupId;
                    foreach (COutputData output in player.outputs)
                    {
                        output.settings.originalName = output.settings.name;
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the destination list's contents with deep copies of every group, so editing the
        /// copies does not alter this data.
        /// </summary>
        public void CopyGroupData(ref List<CGroupData> dstGroupData)
        {
            dstGroupData.Clear();
            foreach (CGroupData group in this)
            {
                CGroupData groupCopy = new CGroupData(group); // deep copy
                dstGroupData.Add(groupCopy);
            }
        }

        /// <summary>
        /// Gives callers the folder where WriteGroups keeps test card and swatch files.
        /// </summary>
        public string testCardsDir()
        {
            return m_testCardsDir;
        }

        #endregion Query
        //------------------------------------------------------------
    }
}
