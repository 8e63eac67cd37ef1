/*
 * Builds an in-memory model of a group XML node: a CGroup is a list of CGroupPlayer, and each
 * CGroupPlayer is a list of CGroupOutput. Each level is filled by its constructor, which reads
 * values through Acquire.XmlHelper.GetValue with a default for anything missing. The CGroup
 * constructor creates its players, handing each a back-reference to the group; each player then
 * creates its outputs, and the group finishes by setting up its own logger. Lookups by player id
 * walk the list in order and return the first match, testing a player's main id before its backup
 * id. Each player holds two LiveStatus structs, for the main and backup machines, which GetLive
 * returns by reference so that updates land in the stored value.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using BraraRia.Configuration;

namespace BraraRia.Classes
{
    /// <summary>
    /// Represents an output (node) of a player in group XML
    /// </summary>
    public class CGroupOutput
    {
        /// <summary>
        /// findOutput matches this name with an exact, case-sensitive string comparison.
        /// </summary>
        public string name = "";
        public double w, h;     // Orientated dims, i.e. may be swapped from original dims
        public double width, height;     // Original dims

        public string testCardFile = "";
        public string swatchFile = "";
        public bool allowAnySizeMedia = false;

        /// <summary>
        /// Each value falls back to the default given when the node lacks it; w/h and width/height
        /// are read independently, and neither pair is derived from the other here.
        /// </summary>
        public CGroupOutput(XmlNode node)
        {
            name = Acquire.XmlHelper.GetValue(node, "name", "");
            w = Acquire.XmlHelper.GetValue(node, "w", 0);
            h = Acquire.XmlHelper.GetValue(node, "h", 0);
            width = Acquire.XmlHelper.GetValue(node, "width", 0);
            height = Acquire.XmlHelper.GetValue(node, "height", 0);
            allowAnySizeMedia = Acquire.XmlHelper.GetValue(node, "cms_allowanysizemedia", false);
            testCardFile = Acquire.XmlHelper.GetValue(node, "cms_testCardFile", "");
            swatchFile = Acquire.XmlHelper.GetValue(node, "cms_swatchFile", "");
        }

        /// <summary>
        /// Checks a file against output dimensions (used for testcard and swatch files only, regular media files are resized in the player)
        /// Returns an empty string if file doesn't match dimensions/allowed types
        /// </summary>
        public string verifyFile(string fileName, ushort fileTypes)
        {
            // A null or empty name skips every check and is returned unchanged.
            if (!string.IsNullOrEmpty(fileName))
            {
                // When allowAnySizeMedia is set, 0 is passed for both dimensions instead of the
                // original width and height; the oriented w/h are not used here.
                double _width = allowAnySizeMedia ? 0 : width;
                double _height = allowAnySizeMedia ? 0 : height;
                string newFilename = null;
                // Widget config files bypass the dimension and type check and are returned as
                // given.
                if (!Utils.IsWidgetConfig(fileName))
                {
                    // The check runs on the full path under the project media folder, but only the
                    // bare name is returned; a failed check blanks it, so the caller gets "".
                    if (!Utils.CheckFileDimsAndType(CConfigs.projectMediaDir + fileName, _width, _height, fileTypes, ref newFilename))
                    {
                        fileName = "";
                    }
                }
            }
            return fileName;
        }
    }

    /// <summary>
    /// Represents a player program (node) in group XML
    /// </summary>
    public class CGroupPlayer : List<CGroupOutput>
    {
        public string name { get; set; }     // Plain name (without tags added to disambiguate)
        public string id = "";
        public string server = "";
        /// <summary>
        /// These -1 starting values are always overwritten by the constructor, with either the XML
        /// value or its default.
        /// </summary>
        public int port = -1;
        public int portRS = -1;
        public int portP2P = -1;

        // Backup player - used if main id/server aren't available
        public string backupId = "";
        public string backupServer = "";
        public int backupPort = -1;
        public int backupPortRS = -1;
        public int backupPortP2P = -1;

        /// <summary>
        /// getSyncPlayerId returns the main id of the first player with this flag set.
        /// </summary>
        public bool sync;
        public float cmsColWidth;
        /// <summary>
        /// Back-reference to the owning group, assigned before any output is read.
        /// </summary>
        public CGroup group;

        // Live status
        public LiveStatus liveMain = new LiveStatus();
        /// <summary>
        /// LiveStatus is a struct, so these fields hold the values themselves; copying one out and
        /// changing the copy leaves the player's status unchanged.
        /// </summary>
        public LiveStatus liveBackup = new LiveStatus();

        public CGroupPlayer(CGroup _group, XmlNode node)
        {
            group = _group;
            // Both statuses start as not connected, which also stamps their last-set time with the
            // current tick count.
            liveMain.SetStatus(TorriTro.Controls.Grouplist.GrouplistCellControl.CellStyle.sNotConnected, CConfigs.NotConnected);
            liveBackup.SetStatus(TorriTro.Controls.Grouplist.GrouplistCellControl.CellStyle.sNotConnected, CConfigs.NotConnected);
            name = Acquire.XmlHelper.GetValue(node, "name", "");
            id = Acquire.XmlHelper.GetValue(node, "id", "").ToString();
            backupId = Acquire.XmlHelper.GetValue(node, "backupplayerid", "").ToString();
            sync = Acquire.XmlHelper.GetValue(node, "sync", false);
            cmsColWidth = Acquire.XmlHelper.GetValue(node, "cms_playlistcolwidth", 100);
            server = Acquire.XmlHelper.GetValue(node, "server", "");
            backupServer = Acquire.XmlHelper.GetValue(node, "backupserver", "");
            // Main and backup ports share the same defaults when their attributes are missing.
            port = Acquire.XmlHelper.GetValue(node, "port", 1969);
            portRS = Acquire.XmlHelper.GetValue(node, "portrs", RemoteScreen.RSClient.DEFAULT_PORT);
            portP2P = Acquire.XmlHelper.GetValue(node, "portp2p", 1967);
            backupPort = Acquire.XmlHelper.GetValue(node, "backupport", 1969);
            backupPortRS = Acquire.XmlHelper.GetValue(node, "backupportrs", RemoteScreen.RSClient.DEFAULT_PORT);
            backupPortP2P = Acquire.XmlHelper.GetValue(node, "backupportp2p", 1967);
            // Only direct child elements named output are read, in document order, so output order
            // follows the XML.
            foreach (XmlNode nodeOutput in node.SelectNodes("output"))
            {
                CGroupOutput output = new CGroupOutput(nodeOutput);
                Add(output);
            }
        }

        /// <summary>
        /// Calculates total outputs widths, with a specified ratio
        /// </summary>
        public double TotalOutputWidth(double ratio = 1d)
        {
            // The sum starts at 1, not 0: outputs 1920 and 1280 wide at ratio 0.5 give 1 + 960 +
            // 640 = 1601, and a player with no outputs gives 1.
            double totalW = 1;
            foreach (CGroupOutput output in this)
            {
                totalW += output.width * ratio;
            }
            return totalW;
        }

        /// <summary>
        /// Calculates max outputs heights, with a specified ratio
        /// </summary>
        public double MaxOutputHeight(double ratio = 1d)
        {
            // The result never drops below 1: heights 1080 and 720 at ratio 0.5 give 540, and no
            // outputs, or all scaled heights of 1 or less, give 1.
            double totalH = 1;
            foreach (CGroupOutput output in this)
            {
                double outputHeight = output.height * ratio;
                if (outputHeight > totalH)
                {
                    totalH = outputHeight;
                }
            }
            return totalH;
        }

        public override string ToString()
        {
            return name;
        }

        /// <summary>
        /// Returns the first output whose name equals the argument exactly, or null when none does.
        /// </summary>
        public CGroupOutput findOutput(string name)
        {
            foreach (CGroupOutput output in this)
            {
                if (output.name == name)
                {
                    return output;
                }
            }
            return null;
        }

        /// <summary>
        /// Gets reference to main or backup liveStatus
        /// </summary>
        public ref LiveStatus GetLive(bool main)
        {
            // Returns a reference to the field itself, so calling a setter on the result, or on a
            // ref local, changes the player's stored status; assigning the result to a plain
            // variable would copy it.
            if (main)
            {
                return ref liveMain;
            }
            return ref liveBackup;
        }
    }

    /// <summary>
    /// Represents a group in group xml
    /// </summary>
    public class CGroup : List<CGroupPlayer>
    {
        public string name { get; set; }     // Not required to be unique in any way
        /// <summary>
        /// Every assignment stamps the tick count, even when the value is unchanged, so
        /// lastLivePlaylistUpdate records the last set rather than the last change.
        /// </summary>
        public string LivePlaylist { get => livePlaylist; set
            {
                livePlaylist = value;
                lastLivePlaylistUpdate = Environment.TickCount;
            }
        }
        public float cmsRowHeight;
        public bool cmsUpdatedByEditor;     // Not currently used, but could be used by editor to make decisions about PosterFrame. Not used by player.

        public string selectedCellId { get; set; }      // Currently selected cell in editor
        public string pendingCellId { get; set; }       // Cell the editor is "pending" updates for
        public string pendingErrorCellId { get; set; }  // Error cell that needs to be paroceessed next

        public double latitude, longtitude;

        public CVisualisation visualisation;
        
        private string livePlaylist = "";

        Logger logger;

        public int lastLivePlaylistUpdate = 0;   // Time of last update to LivePlaylist string (not found value)
        public bool livePlaylistIsPlayOnce = false;
        public bool livePlaylistIsPlaying = false;

        public CGroup(XmlNode node)
        {
            name = Acquire.XmlHelper.GetValue(node, "name", "");
            cmsRowHeight = Acquire.XmlHelper.GetValue(node, "cms_playlistrowheight", 100);
            cmsUpdatedByEditor = Acquire.XmlHelper.GetValue(node, "cms_updatedbyeditor", false);
            latitude = Acquire.XmlHelper.GetValue(node, "lat", 0d);
            longtitude = Acquire.XmlHelper.GetValue(node, "lng", 0d);
            // SelectSingleNode gives null when there is no visualisation child, and that null is
            // passed on to CVisualisation as it is.
            XmlNode visualisationNode = node.SelectSingleNode("visualisation");
            visualisation = new CVisualisation(visualisationNode, name);
            foreach (XmlNode nodePlayer in node.SelectNodes("player"))
            {
                // Each player receives this group as its owner while the group's list is still
                // being filled.
                CGroupPlayer player = new CGroupPlayer(this, nodePlayer);
                Add(player);
            }
            // The logger is set up last; its registry value name and app name both derive from the
            // group name through SafeFilename, so groups whose names map to the same safe name get
            // the same registry value name.
            LoggerOps loggerOps = new LoggerOps();
            loggerOps.logDir = Acquire.ExternalEvents.findAcquireFolder() + @"logs\";
            loggerOps.registryPath = CConfigs.Registry_PathBraraRia;
            loggerOps.registryCurrentLogFileName = "CurrentLogFileDate_" + Utils.SafeFilename(name);
            loggerOps.newFilePerDay = false;    // We want one log file per Editor launch for a group - not daily
            loggerOps.appName = Utils.SafeFilename(name);
            loggerOps.logCode = false;
            loggerOps.dateFormat = "yy-MM-dd HH:mm:ss ";
            loggerOps.appendedLocalDateFormat = "(Local yy-MM-dd HH:mm:ss) ";
            loggerOps.logStartEnd = false;
            // Both debug output and logging of the process id follow the shared debug flag.
            loggerOps.debugMode = BraraRia.Shared.CShared.DebugMode;
            loggerOps.logPID = BraraRia.Shared.CShared.DebugMode;
            logger = new Logger(ref loggerOps);
        }

        /// <summary>
        /// Main and backup ids are counted separately and blank ones are skipped: two players, one
        /// of which has a backup id, give 3.
        /// </summary>
        public int GetPlayerCount()
        {
            int playerCount = 0;
            foreach (CGroupPlayer player in this)
            {
                if (!string.IsNullOrEmpty(player.id))
                {
                    playerCount++;
                }
                if (!string.IsNullOrEmpty(player.backupId))
                {
                    playerCount++;
                }
            }
            return playerCount;
        }

        public void LogStatus(string status)
        {
            if (logger != null)
            {
                logger.Log(Logger.LOG_GENERIC_INFO, status);
            }
        }

        public string LogFile()
        {
            return logger.currentLogFile();
        }

        /// <summary>
        /// Returns the main id of the first sync player, even if that id is empty, and "" when no
        /// player has sync set.
        /// </summary>
        public string getSyncPlayerId()
        {
            // sync
            foreach (CGroupPlayer player in this)
            {
                if (player.sync)
                {
                    return player.id;
                }
            }
            return "";
        }

        /// <summary>
        /// Matches the main id only, unlike the lookups below, which also accept backup ids.
        /// </summary>
        public CGroupPlayer findPlayer(string playerId)
        {
            foreach (CGroupPlayer player in this)
            {
                if (player.id == playerId)
                {
                    return player;
                }
            }
            return null;
        }

        /// <summary>
        /// Search for matching main or backup id
        /// </summary>
        public string getPlayerName(string playerId)
        {
            // The first player whose main or backup id equals playerId wins, so an empty playerId
            // matches a player with an empty backupId.
            foreach (CGroupPlayer player in this)
            {
                if (player.id == playerId || player.backupId == playerId)
                {
                    return player.name;
                }
            }
            return "";
        }

        /// <summary>
        /// Search for matching main or backup id
        /// </summary>
        public string getPlayerServer(string playerId)
        {
            // Within each player the main id is tested first, so the server returned belongs to
            // whichever side matched.
            foreach (CGroupPlayer player in this)
            {
                if (player.id == playerId)
                {
                    return player.server;
                }
                else if (player.backupId == playerId)
                {
                    return player.backupServer;
                }
            }
            return "";
        }

        /// <summary>
        /// Search for matching main or backup id
        /// </summary>
        public int getPlayerPort(string playerId)
        {
            foreach (CGroupPlayer player in this)
            {
                if (player.id == playerId)
                {
                    return player.port;
                }
                else if (player.backupId == playerId)
                {
                    return player.backupPort;
                }
            }
            // With no matching player, returns the same 1969 default the constructor uses for a
            // missing port.
            return 1969;
        }

        /// <summary>
        /// Search for matching main or backup id
        /// </summary>
        public int getPlayerPortRS(string playerId)
        {
            foreach (CGroupPlayer player in this)
            {
                if (player.id == playerId)
                {
                    return player.portRS;
                }
                else if (player.backupId == playerId)
                {
                    return player.backupPortRS;
                }
            }
            // An unmatched id falls back to the same remote-screen default the constructor uses.
            return RemoteScreen.RSClient.DEFAULT_PORT;
        }
    }

}
