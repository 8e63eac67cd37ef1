extern alias TorriTro;

using System.IO;
using System.Xml;
using BraraRia.Classes;
using Xunit;
using CConfigs = TorriTro::BraraRia.Configuration.CConfigs;
using CGroups = TorriTro::BraraRia.Classes.CGroups;
using COverlays = TorriTro::BraraRia.Classes.COverlays;
using CSchedule = TorriTro::BraraRia.Classes.CSchedule;
using CPlaylistGroups = TorriTro::BraraRia.Playlist.CPlaylistGroups;
using CEventKeyboardShortcuts = TorriTro::BraraRia.CEventKeyboardShortcuts;
using ThirdPartySettings = TorriTro::TorriTro.ThirdParties.ThirdPartySettings;

namespace Program.Tests
{
    // The Advanced Editor (013): its project files through its data classes, as its start and Save All use
    // them. A method that names a WPF window or the keyboard does not compile on Linux (PresentationCore
    // starts a Windows-only module): the playlists', schedule's, groups' and shortcuts' Save (a HintBox
    // when it fails) and the playlists' expansion (Ctrl held) run only on Windows, so of Save All only the
    // third-party settings are saved here.
    [Collection("Advanced Editor project")]
    public class AdvancedEditorTests
    {
        /// <summary>
        /// Left has sync="true", so it is the group's sync player, and Right names the backup id
        /// P2B; tcp="true" sets tcpMode.
        /// </summary>
        private const string Groups = "<groups tcp=\"true\"><group name=\"Lobby\" cms_updatedbyeditor=\"true\">"
            + "<player name=\"Left\" id=\"P1\" sync=\"true\" server=\"127.0.0.1\"><output name=\"Screen 1\" width=\"1920\" height=\"1080\"/></player>"
            + "<player name=\"Right\" id=\"P2\" backupplayerid=\"P2B\"><output name=\"Screen 1\" width=\"1920\" height=\"1080\"/></player>"
            + "</group></groups>";

        /// <summary>
        /// groupPlayers is read back as playersHash. Adverts has no defaultduration, so it gets the
        /// default row duration of 10 checked below.
        /// </summary>
        private const string Playlists = "<groups groupPlayers=\"abc\"><group name=\"Lobby\"><settings defaultPlaylist=\"Morning\"/>"
            + "<playlist name=\"Morning\" defaultduration=\"12\" enableSync=\"false\">"
            + "<row><settings name=\"Welcome\" duration=\"15\"><networkMessages><message targetName=\"Lights\" message=\"ON%0D\"/></networkMessages>"
            + "<schedules><schedule startTime=\"08:00\" endTime=\"12:00\" day0=\"false\"/></schedules></settings>"
            + "<player id=\"P1\"><settings playlist=\"Adverts\"/></player>"
            + "<player id=\"P2\"><settings/><output name=\"Screen 1\" filename=\"logo.png\"/></player></row>"
            + "<row><settings/><player id=\"P2\"><settings/><output name=\"Screen 1\" filename=\"advert.jpg\"/></player></row>"
            + "</playlist>"
            + "<playlist name=\"Adverts\" enableSync=\"false\"><row><settings/><player id=\"P1\"><settings/><output name=\"Screen 1\" filename=\"advert.jpg\"/></player></row></playlist>"
            + "</group></groups>";

        // A project as the editor sets it up once the project is chosen: its folders, media and groups.xml
        internal static CGroups Project(TempDir dir)
        {
            // The folder fields are joined by plain string concatenation, so the root needs its
            // trailing separator.
            CConfigs.projectMediaRoot = dir.Path + "/";
            CConfigs.projectXMLDir = CConfigs.projectMediaRoot + CConfigs.xmlFolder;
            CConfigs.projectPlaylistDataDir = CConfigs.projectMediaRoot + CConfigs.playlistDataFolder;
            CConfigs.projectTransitionsDir = CConfigs.projectPlaylistDataDir + CConfigs.transitionsFolder;
            CConfigs.projectWidgetsDir = CConfigs.projectPlaylistDataDir + CConfigs.widgetsFolder;
            CConfigs.projectMediaDir = CConfigs.projectPlaylistDataDir + CConfigs.mediaFolder;
            // Every project folder is created so that GetMissingProjectFolder starts out returning
            // "".
            foreach (string folder in new[] { CConfigs.projectXMLDir, CConfigs.projectPlaylistDataDir, CConfigs.projectTransitionsDir, CConfigs.projectWidgetsDir, CConfigs.projectMediaDir })
            {
                Directory.CreateDirectory(folder);
            }
            // These are the media files the playlists refer to by name; their content is not read.
            File.WriteAllText(CConfigs.projectMediaDir + "logo.png", "");
            File.WriteAllText(CConfigs.projectMediaDir + "advert.jpg", "");
            // groups.xml is written before the CGroups below reads it, and the playlists load
            // against those groups.
            File.WriteAllText(CConfigs.projectXMLDir + "groups.xml", Groups);
            File.WriteAllText(CConfigs.projectXMLDir + CConfigs.playlistsEditorFile, Playlists);
            string error = "";
            return new CGroups(CConfigs.projectXMLDir + "groups.xml", ref error);
        }

        internal static CPlaylistGroups LoadPlaylists(CGroups groups, ref bool loaded)
        {
            string error = "";
            var overlays = new COverlays(CConfigs.projectXMLDir + "overlays.xml");
            return new CPlaylistGroups(CConfigs.projectXMLDir, groups, overlays, true, ref error, ref loaded);
        }

        [Fact]
        public void ProjectFilesLoadAsTheEditorStarts()
        {
            using var dir = new TempDir();
            CGroups groups = Project(dir);
            File.WriteAllText(CConfigs.projectXMLDir + "playlist.sched", "<events><event name=\"Evening\" type=\"1\" time=\"64800\" playOnce=\"true\">"
                + "<actions><action group=\"Lobby\" playlist=\"Adverts\"/></actions></event></events>");
            // The shortcuts file sits in the media root, not the XML folder. These modifier and
            // key codes are expected to show as "Ctrl+A".
            File.WriteAllText(CConfigs.projectMediaRoot + CConfigs.eventsKeyboardShortcutsFile, "<shortcuts><shortcut name=\"Ads\" modifier1=\"1\" modifier2=\"0\" key=\"44\">"
                + "<action group=\"Lobby\" playlist=\"Adverts\"/></shortcut></shortcuts>");

            bool loaded = false;
            CPlaylistGroups playlistGroups = LoadPlaylists(groups, ref loaded);
            string error = "";
            var schedule = new CSchedule(groups, new CUser(null) { name = "Ann" }, playlistGroups, ref error);
            var shortcuts = new CEventKeyboardShortcuts(CConfigs.projectMediaRoot, null, ref error);

            // The schedule and shortcuts constructors share one error string, so this checks that
            // both loaded without an error.
            Assert.True(groups.tcpMode && loaded && error == "");
            Assert.Equal(("P1", "P2B"), (groups.getSyncPlayerId("Lobby"), groups.FindGroup("Lobby")[1].backupId));
            Assert.Equal("abc", playlistGroups.playersHash);
            var morning = playlistGroups.FindGroup("Lobby").FindPlaylist("Morning");
            var settings = morning[0].rowSettings;
            Assert.Equal(("Welcome", 15, "Lights", "ON%0D"), (settings.name, settings.duration, settings.networkMessages[0].targetName, settings.networkMessages[0].message));
            // day0 is false in the file and day1 is absent, so an unset day reads as true.
            Assert.Equal(("08:00", "12:00", false, true), (settings.schedules[0].startTime, settings.schedules[0].endTime, settings.schedules[0].days[0], settings.schedules[0].days[1]));
            Assert.Equal(("Adverts", "logo.png"), (morning[0].GetPlayer("P1").rowSettings.subPlaylistName, morning[0].GetOutput("P2", "Screen 1").filename));
            Assert.Equal("Morning", playlistGroups.FindGroup("Lobby").settings.defaultPlaylist);
            // Morning takes its defaultduration of 12, and Adverts falls back to 10.
            Assert.Equal((12, 10), (morning.defaultRowDuration, playlistGroups.FindGroup("Lobby").FindPlaylist("Adverts").defaultRowDuration));
            Assert.Equal(("Evening", true, "Adverts"), (schedule[0].name, schedule[0].playOnce, schedule[0].getActionPlaylist("Lobby")));
            Assert.Equal(("Ads", "Ctrl+A", "Lobby = Adverts"), (shortcuts[0].name, shortcuts[0].ShortcutStr(), shortcuts[0].ActionsStr()));

            // A truncated file must report an error. error is still "" here, as asserted above.
            File.WriteAllText(CConfigs.projectXMLDir + "playlist.sched", "<events>");
            new CSchedule(groups, new CUser(null), playlistGroups, ref error);
            Assert.NotEqual("", error);
        }

        [Fact]
        public void ThirdPartyMembershipIsSavedWithItsHashAndChangesShowAsModified()
        {
            using var dir = new TempDir();
            CGroups groups = Project(dir);
            string file = CConfigs.projectMediaRoot + CConfigs.thirdPartiesFile;
            string error = "";
            var thirdParties = new ThirdPartySettings();
            thirdParties.Initialise(file, groups, ref error);
            // A fresh settings file has no members, so access is refused before the add.
            Assert.False(thirdParties.AllowedDataAccess(CConfigs.ThirdPartyId.idStreamDeck, "Lobby"));

            thirdParties.AddToGroup("Lobby", CConfigs.ThirdPartyId.idStreamDeck);
            Assert.True(thirdParties.Modified());
            // A successful save resets Modified, so the saved state becomes the baseline.
            Assert.True(thirdParties.save(false));
            Assert.False(thirdParties.Modified());

            var doc = new XmlDocument();
            doc.Load(file);
            var party = (XmlElement)doc.SelectSingleNode("/groups/group[@name='Lobby']/party");
            Assert.Equal(("0", "Stream Deck"), (party.GetAttribute("id"), party.GetAttribute("name")));
            var reloaded = new ThirdPartySettings();
            reloaded.Initialise(file, groups, ref error);
            Assert.True(reloaded.AllowedDataAccess(CConfigs.ThirdPartyId.idStreamDeck, "Lobby"));
            reloaded.RemoveFromGroup("Lobby", CConfigs.ThirdPartyId.idStreamDeck);
            // A removal after reloading counts as a change, so the loaded state is the baseline.
            Assert.True(reloaded.Modified());
        }

        [Fact]
        public void ProjectFoldersAreCheckedAndTheExportFileIsInTheProject()
        {
            using var dir = new TempDir();
            Project(dir);
            Assert.Equal("", CConfigs.GetMissingProjectFolder());
            // Project puts nothing in the widgets folder, so a non-recursive delete succeeds.
            Directory.Delete(CConfigs.projectWidgetsDir);
            Assert.Equal(CConfigs.projectWidgetsDir, CConfigs.GetMissingProjectFolder());
            // The export path uses backslashes on every platform.
            Assert.Equal(CConfigs.projectMediaRoot + @"Never Send\ThirdParty\streamdeck.xpt", CConfigs.GetThirdPartyJsonFile(CConfigs.ThirdPartyId.idStreamDeck));
        }
    }
}
