// =====================================================================================================
// Name: CConfigs.Editor.cs
// Desc: The Advanced Editor's part of BraraRia.Configuration.CConfigs. The other part is the setup
//       editor's 010_Controls/src/Configuration/CConfigs.cs (project folders, window state, view and
//       sort modes, registry hive), compiled into TorriTro with TORRITRO defined, which leaves out the
//       setup editor's own drawing members.
// =====================================================================================================

using System.IO;
using System.Windows.Input;
using Microsoft.Win32;

namespace BraraRia.Configuration
{
    public partial class CConfigs
    {
        public enum SaveFrom { sfStart, sfSaveButton, sfClose, sfDeploy, sfPreview, sfPrevis, sfThirdPartyChange, sfOverlays, sfExport }
        /// <summary>
        /// GetThirdPartyJsonFile indexes ThirdPartyNames by this enum's value, so the two must keep
        /// the same order: idStreamDeck is 0 and maps to "Stream Deck".
        /// </summary>
        public enum ThirdPartyId { idStreamDeck, idCompanion }
        public enum DurationPrecision { dpUnknown, dpApprox, dpAccurate }
        /// <summary>
        /// EventTypeNames and EventTypeIcons each list three entries, in the same order as these
        /// values.
        /// </summary>
        public enum EventType { etOneTime, etDaily, etWeekly }

        // Project, set when the project is chosen
        public static string projectName = "";
        /// <summary>
        /// Each of these stays "" until a project is chosen.
        /// </summary>
        public static string projectGUID = "";
        public static string projectXMLDir = "";
        public static string projectPlaylistDataDir = "";
        public static string projectTransitionsDir = "";
        public static string projectTestCardsDir = "";

        // Folders of a project, from its media root
        public static string xmlFolder = @"Always Send\";
        public static string playlistDataFolder = @"Always Send\PlaylistData\";
        public static string transitionsFolder = @"Transitions\";
        public static string widgetsFolder = @"Widgets\";
        public static string mediaFolder = @"Media\";
        public static string mediaDownscaledFolder = @"Never Send\MediaDownscaled\";
        /// <summary>
        /// Used by GetThirdPartyJsonFile for each third party's export file.
        /// </summary>
        public static string thirdPartFolder = @"Never Send\ThirdParty\";

        // The player's folders, from the Acquire folder
        public static string braraRiaPlayerDir = "";
        public static string advancedPlayerFolder = @"AdvancedPlayer\";
        public static string transitionsRepoFolder = @"Transitions\";
        public static string widgetsRepoFolder = @"Widgets\";
        public static string testCardsRepoFolder = @"TestCards\";
        public static string previsDayDomesRepoFolder = @"Previs\DayDomes\";
        public static string previsNightDomesRepoFolder = @"Previs\NightDomes\";
        public static string previsCloudsRepoFolder = @"Previs\Clouds\";
        /// <summary>
        /// These four stay "" until assigned.
        /// </summary>
        public static string acquireTestCardsRepo = "";
        public static string acquirePrevisDayDomesRepo = "";
        public static string acquirePrevisNightDomesRepo = "";
        public static string acquirePrevisCloudsRepo = "";

        // Files
        public static string thirdPartiesFile = @"Never Send\thirdparties.xml";
        public static string playlistsEditorFile = "playlists_editor.xml";
        public static string playlistsPlayerFile = "playlists.xml";
        public static string lastSaveFile = "lastsave.xml";
        public static string syncFile = "sync.xml";
        public static string networkAlertsFile = @"Always Send\networkalerts.xml";
        public static string eventsKeyboardShortcutsFile = "eventkeyboardshortcuts.xml";
        public static string transitionMediaPresetsFile = "transitionMediaPresets.xml";

        // Network and timings
        public static int playerPort = 1969;
        public static int exportPort = 1971;
        /// <summary>
        /// The limited-broadcast address; UDP parses it on every send, so a new value applies to
        /// the next message.
        /// </summary>
        public static string broadcastAddress = "255.255.255.255";
        /// <summary>
        /// Seconds between the transmitter's playlist broadcasts, which UDP converts to
        /// milliseconds.
        /// </summary>
        public static int transmitFrequencySecs = 5;
        public static int transmitCheckSecs = 20;
        public static int CheckOutOfContactFrequecySecs = 5;
        public static int CheckGroupActivePlaylistsFrequecySecs = 10;
        public static int OutOfContactSecs = 60;
        public static int PausePlaylistSwitchOnPlayerStatusSecs = 10;
        public static string UpdatesURL = "https://updates.quamevio.com/check";
        public static int ProductNumber = 13;

        // Playlists and screens
        public static int defaultDefaultRowDuration = 10;
        public static double rowNumberCellWidth = 40;
        public static double playlistHeadersRowHeight = 60;
        public static int GroupListMinCellWidth = 180;
        public static int GroupListMinCellHeight = 120;
        public static bool DebugRows = false;
        public static bool ignoreValidation = false;
        public static bool switchToDefaultPlaylistOnDeploy = true;
        public static string lastDeployedHash = "";
        /// <summary>
        /// An expression-bodied property, so each read returns Cursors.SizeNS.
        /// </summary>
        public static Cursor MoveRowCursor => Cursors.SizeNS;

        // Registry
        public static string Registry_PathAcquire = @"Software\Working Solutions\Acquire\";
        public static string Registry_ReleaseNumber = "ReleaseNumber";
        public static string Registry_ReleaseNumberUpdatesDlgShown = "ReleaseNumberUpdatesDlgShown";
        public static string Registry_AlertsEnabled = "AlertsEnabled";
        public static string Registry_LastDeployedHash = "LastDeployedHash";
        public static string Registry_SwitchToDefaultPlaylistOnDeploy = "SwitchToDefaultPlaylistOnDeploy";
        /// <summary>
        /// Value names under Registry_PathBraraRia that Load reads and the Save methods write.
        /// </summary>
        public static string Registry_PlayerPort = "PlayerPort";
        public static string Registry_ExportPort = "ExportPort";
        public static string Registry_BroadcastAddress = "BroadcastAddress";
        public static string Registry_UpdatesURL = "UpdatesURL";

        // Labels
        public static string Master = "(Sync)";
        public static string MasterBackup = "(Sync B)";
        public static string Backup = "(B)";
        public static string NotConnected = "Not Connected";
        public static string Connected = "Connected";
        public static string OutOfContact = "Out of Contact";
        public static string DropMediaHere = "Drop media here";
        public static string DropTransitionMediaHere = "Drop transition media here";
        /// <summary>
        /// The backslash, / : * ? " &lt; &gt; | = and the comma.
        /// </summary>
        public static string IllegalPlaylistCharacters = "\\/:*?\"<>|=,";
        /// <summary>
        /// Starts on Sunday, like .NET's DayOfWeek, so (int)DayOfWeek indexes Days and DaysShort
        /// directly.
        /// </summary>
        public static string[] Days = { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" };
        public static string[] DaysShort = { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };
        public static string[] EventTypeNames = { "One Time", "Daily", "Weekly" };
        /// <summary>
        /// One glyph string per EventType, in enum order.
        /// </summary>
        public static string[] EventTypeIcons = { "\xE787", "\xE8BF", "\xE8C0" };
        public static string[] ThirdPartyNames = { "Stream Deck", "Companion" };

        // =================================================================================================
        //! Reads the editor's stored settings: window, file view and sort, the last deploy, and the ports,
        //! broadcast address and updates address, each kept unless the registry holds one.
        // =================================================================================================
        public static void Load()
        {
            // These window key names are set before LoadWindowState runs.
            Registry_WindowState = "EditorState";
            Registry_WindowDims = "EditorDims";
            LoadWindowState();
            // The stored integer is cast straight to the enum; when the value is absent, the
            // defaults are icons and alphabetical sorting.
            fileViewMode = (ViewMode)Acquire.RegistryUtils.GetRegistryInt(Registry_Hive, Registry_PathBraraRia, Registry_FileViewMode, (int)ViewMode.vmIcons, RegistryView.Registry32);
            fileSortMode = (SortMode)Acquire.RegistryUtils.GetRegistryInt(Registry_Hive, Registry_PathBraraRia, Registry_FileSortMode, (int)SortMode.smAlpha, RegistryView.Registry32);
            lastDeployedHash = Acquire.RegistryUtils.GetRegistryString(Registry_Hive, Registry_PathBraraRia, Registry_LastDeployedHash, "", RegistryView.Registry32);
            // Stored as an integer: only 1 reads as true, and a missing value defaults to 1, so
            // the switch is on until it is saved as 0.
            switchToDefaultPlaylistOnDeploy = Acquire.RegistryUtils.GetRegistryInt(Registry_Hive, Registry_PathBraraRia, Registry_SwitchToDefaultPlaylistOnDeploy, 1, RegistryView.Registry32) == 1;
            // The current field is passed as the default, so the registry overrides a port or
            // address only when it holds a value.
            playerPort = Acquire.RegistryUtils.GetRegistryInt(Registry_Hive, Registry_PathBraraRia, Registry_PlayerPort, playerPort, RegistryView.Registry32);
            exportPort = Acquire.RegistryUtils.GetRegistryInt(Registry_Hive, Registry_PathBraraRia, Registry_ExportPort, exportPort, RegistryView.Registry32);
            broadcastAddress = Acquire.RegistryUtils.GetRegistryString(Registry_Hive, Registry_PathBraraRia, Registry_BroadcastAddress, broadcastAddress, RegistryView.Registry32);
            // Read from the Acquire path, unlike the values above.
            UpdatesURL = Acquire.RegistryUtils.GetRegistryString(Registry_Hive, Registry_PathAcquire, Registry_UpdatesURL, UpdatesURL, RegistryView.Registry32);
        }

        /// <summary>
        /// Updates the field and the registry together, so later reads in this session match the
        /// stored value.
        /// </summary>
        public static void SaveLastDeployHash(string hash)
        {
            lastDeployedHash = hash;
            Acquire.RegistryUtils.SetRegistryValue(Registry_Hive, Registry_PathBraraRia, Registry_LastDeployedHash, hash, RegistryView.Registry32);
        }

        public static void SaveSwitchToDefaultPlaylistOnDeploy(bool value)
        {
            switchToDefaultPlaylistOnDeploy = value;
            // Writes 1 or 0, which Load's == 1 test turns back into the same bool.
            Acquire.RegistryUtils.SetRegistryValue(Registry_Hive, Registry_PathBraraRia, Registry_SwitchToDefaultPlaylistOnDeploy, value ? 1 : 0, RegistryView.Registry32);
        }

        // =================================================================================================
        //! The first of the project's folders that does not exist, or "" when all do.
        // =================================================================================================
        public static string GetMissingProjectFolder()
        {
            // Checked in this order, starting with the media root, and the first folder that does
            // not exist is returned.
            foreach (string folder in new[] { projectMediaRoot, projectXMLDir, projectPlaylistDataDir, projectTransitionsDir, projectWidgetsDir, projectMediaDir })
            {
                if (!Directory.Exists(folder))
                {
                    return folder;
                }
            }
            return "";
        }

        // =================================================================================================
        //! The project's export file for a third party, e.g. <media root>Never Send\ThirdParty\streamdeck.xpt.
        // =================================================================================================
        public static string GetThirdPartyJsonFile(ThirdPartyId id)
        {
            // Example: idStreamDeck picks "Stream Deck", which becomes "streamdeck" once the
            // spaces are removed and it is lower-cased, giving projectMediaRoot + "Never
            // Send\ThirdParty\streamdeck.xpt".
            return projectMediaRoot + thirdPartFolder + ThirdPartyNames[(int)id].Replace(" ", "").ToLower() + ".xpt";
        }
    }
}
