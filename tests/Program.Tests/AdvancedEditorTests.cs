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
    // The Advanced Editor (013): its project files through its data classes, as the editor's start and
    // Save All use them.
    public class AdvancedEditorTests
    {
        private const string Groups = "<groups tcp=\"true\"><group name=\"Lobby\" cms_updatedbyeditor=\"true\">"
            + "<player name=\"Left\" id=\"P1\" sync=\"true\" server=\"127.0.0.1\"><output name=\"Screen 1\" width=\"1920\" height=\"1080\"/></player>"
            + "<player name=\"Right\" id=\"P2\" backupplayerid=\"P2B\"><output name=\"Screen 1\" width=\"1920\" height=\"1080\"/></player>"
            + "</group></groups>";

        private const string Playlists = "<groups groupPlayers=\"\"><group name=\"Lobby\"><settings defaultPlaylist=\"Morning\"/>"
            + "<playlist name=\"Morning\" defaultduration=\"12\" enableSync=\"false\">"
            + "<row><settings name=\"Welcome\" duration=\"15\"><networkMessages><message targetName=\"Lights\" message=\"ON%0D\"/></networkMessages>"
            + "<schedules><schedule startTime=\"08:00\" endTime=\"12:00\" day0=\"false\"/></schedules></settings>"
            + "<player id=\"P1\"><settings playlist=\"Adverts\"/></player>"
            + "<player id=\"P2\"><settings/><output name=\"Screen 1\" filename=\"logo.png\"/></player></row>"
            + "</playlist>"
            + "<playlist name=\"Adverts\"><row><settings/><player id=\"P1\"><settings/><output name=\"Screen 1\" filename=\"advert.jpg\"/></player></row></playlist>"
            + "</group></groups>";

        // A project as the editor sets it up after the project is chosen (folders made, media present)
        private static void Project(TempDir dir)
        {
            CConfigs.projectMediaRoot = dir.Path + "/";
            CConfigs.projectXMLDir = CConfigs.projectMediaRoot + CConfigs.xmlFolder;
            CConfigs.projectPlaylistDataDir = CConfigs.projectMediaRoot + CConfigs.playlistDataFolder;
            CConfigs.projectTransitionsDir = CConfigs.projectPlaylistDataDir + CConfigs.transitionsFolder;
            CConfigs.projectWidgetsDir = CConfigs.projectPlaylistDataDir + CConfigs.widgetsFolder;
            CConfigs.projectMediaDir = CConfigs.projectPlaylistDataDir + CConfigs.mediaFolder;
            CConfigs.projectTestCardsDir = CConfigs.projectMediaDir + "~TestCards\\";
            CConfigs.projectBackupDir = CConfigs.projectMediaRoot + CConfigs.backupDir;
            CConfigs.acquireTransitionsRepo = CConfigs.acquireWidgetsRepo = CConfigs.acquireTestCardsRepo = dir.Path + "/repo/";
            foreach (string folder in new[] { CConfigs.projectTransitionsDir, CConfigs.projectWidgetsDir, CConfigs.projectMediaDir, CConfigs.projectTestCardsDir, CConfigs.projectBackupDir, CConfigs.acquireWidgetsRepo })
            {
                Directory.CreateDirectory(folder);
            }
            File.WriteAllText(CConfigs.projectMediaDir + "logo.png", "");
            File.WriteAllText(CConfigs.projectMediaDir + "advert.jpg", "");
            File.WriteAllText(CConfigs.projectXMLDir + "groups.xml", Groups);
        }

        private static CPlaylistGroups LoadPlaylists(CGroups groups, ref bool loaded)
        {
            string error = "";
            var overlays = new COverlays(CConfigs.projectXMLDir + "overlays.xml");
            return new CPlaylistGroups(CConfigs.projectXMLDir, groups, overlays, true, ref error, ref loaded);
        }

        [Fact]
        public void SaveAllWritesTheLoadedProjectFilesBackWithTheirHashes()
        {
            using var dir = new TempDir();
            Project(dir);
            File.WriteAllText(CConfigs.projectXMLDir + CConfigs.playlistsEditorFile, Playlists);
            File.WriteAllText(CConfigs.projectXMLDir + "playlist.sched", "<events><event name=\"Evening\" type=\"1\" time=\"64800\" playOnce=\"true\">"
                + "<actions><action group=\"Lobby\" playlist=\"Adverts\"/></actions></event></events>");
            string shortcutsDir = CConfigs.projectMediaRoot + "Never Send\\";
            File.WriteAllText(shortcutsDir + CConfigs.eventsKeyboardShortcutsFile, "<shortcuts><shortcut name=\"Ads\" modifier1=\"1\" modifier2=\"0\" key=\"44\" playonce=\"false\">"
                + "<action group=\"Lobby\" playlist=\"Adverts\"/></shortcut></shortcuts>");
            File.WriteAllText(CConfigs.projectMediaRoot + CConfigs.thirdPartiesFile, "<groups><group name=\"Lobby\"><party id=\"0\"/></group></groups>");

            string error = "";
            var groups = new CGroups(CConfigs.projectXMLDir + "groups.xml", ref error);
            bool loaded = false;
            CPlaylistGroups playlistGroups = LoadPlaylists(groups, ref loaded);
            var user = new CUser(null) { name = "Ann", level = CUser.TUserLevel.ulAdmin };
            var schedule = new CSchedule(groups, user, playlistGroups, "");
            var shortcuts = new CEventKeyboardShortcuts(shortcutsDir, null, "");
            var thirdParties = new ThirdPartySettings();
            thirdParties.Initialise(CConfigs.projectMediaRoot + CConfigs.thirdPartiesFile, groups, ref error);

            Assert.True(loaded);
            Assert.True(groups.tcpMode);
            var morning = playlistGroups.FindGroup("Lobby").FindPlaylist("Morning");
            Assert.Equal(("Welcome", 15, "Lights", "08:00", false), (morning[0].rowSettings.name, morning[0].rowSettings.duration,
                morning[0].rowSettings.networkMessages[0].targetName, morning[0].rowSettings.schedules[0].startTime, morning[0].rowSettings.schedules[0].days[0]));
            Assert.Equal(("Adverts", "logo.png"), (morning[0].GetPlayer("P1").rowSettings.subPlaylistName, morning[0].GetOutput("P2", "Screen 1").filename));
            Assert.Equal(("Evening", true, "Adverts"), (schedule[0].name, schedule[0].playOnce, schedule[0].getActionPlaylist("Lobby")));
            Assert.Equal("Ctrl+A", shortcuts[0].ShortcutStr());
            Assert.True(thirdParties.AllowedDataAccess(CConfigs.ThirdPartyId.idStreamDeck, "Lobby"));

            // Save All, in the editor's order
            Assert.True(playlistGroups.Save(CConfigs.projectXMLDir + CConfigs.playlistsEditorFile) && schedule.Save(false) && groups.save(true, true, true, false, "")
                && shortcuts.save(false) && thirdParties.save(false));
            Assert.False(playlistGroups.Modified() || schedule.Modified() || groups.Modified() || shortcuts.Modified() || thirdParties.Modified());

            var saved = new XmlDocument();
            saved.Load(CConfigs.projectXMLDir + CConfigs.playlistsEditorFile);
            Assert.Equal(groups.PlayersHash(), saved.DocumentElement.GetAttribute("groupPlayers"));
            XmlNode row = saved.SelectSingleNode("/groups/group/playlist[@name='Morning']/row");
            Assert.Equal(("Welcome", "ON%0D", "false"), (row["settings"].GetAttribute("name"), ((XmlElement)row.SelectSingleNode("settings/networkMessages/message")).GetAttribute("message"),
                ((XmlElement)row.SelectSingleNode("settings/schedules/schedule")).GetAttribute("day0")));
            Assert.Equal("logo.png", ((XmlElement)row.SelectSingleNode("player[@id='P2']/output")).GetAttribute("filename"));

            // What is saved loads as it was; a change shows as modified
            bool reloaded = false;
            CPlaylistGroups again = LoadPlaylists(new CGroups(CConfigs.projectXMLDir + "groups.xml", ref error), ref reloaded);
            Assert.False(again.Modified());
            again.FindGroup("Lobby").FindPlaylist("Adverts")[0].rowSettings.name = "Spring";
            Assert.True(again.Modified());
            schedule[0].playOnce = false;
            shortcuts[0].playOnce = true;
            Assert.True(schedule.Modified() && shortcuts.Modified());
        }

        [Fact]
        public void PlayerPlaylistIsExpandedAndLeavesOutTheEditorsOwnAttributes()
        {
            using var dir = new TempDir();
            Project(dir);
            File.WriteAllText(CConfigs.projectXMLDir + CConfigs.playlistsEditorFile, Playlists);
            string error = "";
            var groups = new CGroups(CConfigs.projectXMLDir + "groups.xml", ref error);
            bool loaded = false;

            // as SavePlayerPlaylist does
            CPlaylistGroups forPlayer = LoadPlaylists(groups, ref loaded);
            forPlayer.expand();
            Assert.True(forPlayer.Save(CConfigs.projectXMLDir + CConfigs.playlistsPlayerFile, false));

            var doc = new XmlDocument();
            doc.Load(CConfigs.projectXMLDir + CConfigs.playlistsPlayerFile);
            Assert.False(doc.DocumentElement.HasAttribute("groupPlayers"));
            XmlElement morning = (XmlElement)doc.SelectSingleNode("/groups/group/playlist[@name='Morning']");
            Assert.False(morning.HasAttribute("cms_ignoreValidation"));
            XmlNodeList rows = morning.SelectNodes("row");
            Assert.Equal("advert.jpg", ((XmlElement)rows[0].SelectSingleNode("player[@id='P1']/output")).GetAttribute("filename"));
            Assert.Equal("", ((XmlElement)rows[0].SelectSingleNode("player[@id='P1']/settings")).GetAttribute("playlist"));
        }

        [Fact]
        public void ProjectFoldersAreCheckedAndTheThirdPartyFileIsInTheProject()
        {
            using var dir = new TempDir();
            Project(dir);
            Assert.Equal("", CConfigs.GetMissingProjectFolder());
            Directory.Delete(CConfigs.projectWidgetsDir);
            Assert.Equal(CConfigs.projectWidgetsDir, CConfigs.GetMissingProjectFolder());
            Assert.Equal(CConfigs.projectMediaRoot + @"Never Send\ThirdParty\streamdeck.xpt", CConfigs.GetThirdPartyJsonFile(CConfigs.ThirdPartyId.idStreamDeck));
        }
    }
}
