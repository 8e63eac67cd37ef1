/*
 * Exercises the Advanced Editor's data classes, taken from the TorriTro assembly through an extern
 * alias, the way its dialogues drive them. Most tests build a fresh copy of the shared project in
 * their own TempDir through AdvancedEditorTests.Project and load its playlists, so edits never
 * carry over between tests. The Collection attribute puts the class in xUnit's "Advanced Editor
 * project" collection, whose tests do not run in parallel. One test swaps the current culture and
 * restores it in finally, because the event texts it checks are culture-formatted.
 */
extern alias TorriTro;

using System.Globalization;
using System.IO;
using System.Windows.Input;
using System.Xml;
using BraraRia.Classes;
using Xunit;
using CConfigs = TorriTro::BraraRia.Configuration.CConfigs;
using CEvent = TorriTro::BraraRia.Classes.CEvent;
using CEventKeyboardShortcuts = TorriTro::BraraRia.CEventKeyboardShortcuts;
using CGroup = TorriTro::BraraRia.Classes.CGroup;
using CGroups = TorriTro::BraraRia.Classes.CGroups;
using CPlaylistGroup = TorriTro::BraraRia.Playlist.CPlaylistGroup;
using CPlaylistGroups = TorriTro::BraraRia.Playlist.CPlaylistGroups;
using CRow = TorriTro::BraraRia.Playlist.CRow;
using CRowSchedule = TorriTro::BraraRia.Playlist.CRowSchedule;
using CRowSettings = TorriTro::BraraRia.Playlist.CRowSettings;
using CTransitionPresetsGroup = TorriTro::BraraRia.CTransitionPresetsGroup;
using GroupNetworkTargetMessage = TorriTro::BraraRia.Playlist.GroupNetworkTargetMessage;
using GroupNetworkTargetSettings = TorriTro::BraraRia.Playlist.GroupNetworkTargetSettings;
using TransitionConfigsUpdater = TorriTro::BraraRia.Playlist.TransitionConfigsUpdater;
using Utils = TorriTro::BraraRia.Utils;

namespace Program.Tests
{
    // The Advanced Editor's editing (013) through its data classes, as its dialogues use them. Not reached
    // on Linux (their methods name a WPF window or the keyboard): the playlist name's illegal characters
    // (DialogAddPlaylist), inserting rows (Ctrl held), the schedule's and presets' saves (a HintBox on failure)
    // and the shortcuts' ProcessKey.
    [Collection("Advanced Editor project")]
    public class AdvancedEditorEditingTests
    {
        /// <summary>
        /// Builds and loads the project, then returns the Lobby group's configuration with its
        /// matching playlist group; the loaded flag is only there for LoadPlaylists' ref parameter.
        /// </summary>
        private static (CGroup, CPlaylistGroup) Lobby(TempDir dir)
        {
            CGroups groups = AdvancedEditorTests.Project(dir);
            bool loaded = false;
            CPlaylistGroups playlistGroups = AdvancedEditorTests.LoadPlaylists(groups, ref loaded);
            return (groups.FindGroup("Lobby"), playlistGroups.FindGroup("Lobby"));
        }

        [Fact]
        public void PlaylistsAreAddedRenamedAndDeletedInNameOrder()
        {
            using var dir = new TempDir();
            var (_, group) = Lobby(dir);

            // The new playlist goes in by name, after Adverts and Morning. Once "Playlist" is
            // taken, NewPlaylistName offers "Playlist 1". FindPlaylist finds "PLAYLIST" in any
            // case.
            var added = group.AddPlaylist(group.NewPlaylistName(), 10, true, false);
            Assert.Equal(new[] { "Adverts", "Morning", "Playlist" }, group.Select(p => p.name));
            Assert.Equal(("Playlist 1", added), (group.NewPlaylistName(), group.FindPlaylist("PLAYLIST")));
            // In the project fixture, Adverts is used as a sub-playlist of another playlist, while
            // the new playlist is not.
            Assert.True(group.FindPlaylist("Adverts").isSubPlaylistOfAnotherPlaylist());
            Assert.False(added.isSubPlaylistOfAnotherPlaylist());

            added.name = "Breakfast";
            // Renaming alone leaves the order as it was; sort() is needed to put Breakfast between
            // Adverts and Morning.
            group.sort();
            Assert.Equal(new[] { "Adverts", "Breakfast", "Morning" }, group.Select(p => p.name));
            added.DeleteFromParent();
            Assert.Null(group.FindPlaylist("Breakfast"));
        }

        [Fact]
        public void RowsMoveAndCopyPerPlayerAndEmptyRowsGo()
        {
            using var dir = new TempDir();
            var (lobby, group) = Lobby(dir);
            var morning = group.FindPlaylist("Morning");

            // Only player P2's data moves: the second row's P2 output ends up in the first row,
            // while the first row's own settings, such as its name, stay where they were.
            morning.MovePlayerData(lobby, morning[1], true, "P2");
            Assert.Equal(("advert.jpg", "logo.png", "Welcome"), (morning[0].GetOutput("P2", "Screen 1").filename, morning[1].GetOutput("P2", "Screen 1").filename, morning[0].rowSettings.name));
            // The playlist has two rows (one remains after a delete below), so moving the last row
            // the other way leaves its P2 output unchanged.
            morning.MovePlayerData(lobby, morning[1], false, "P2");
            Assert.Equal("logo.png", morning[1].GetOutput("P2", "Screen 1").filename);

            var copy = new CRow(morning, lobby, "", "");
            // The copy takes the row settings as well, including network messages, and editing the
            // copy's schedule must leave the source's schedule unchanged, so the schedules are
            // separate objects.
            copy.CopyPlayerDataFrom(morning[0], "", true);
            copy.rowSettings.schedules[0].days[0] = true;
            Assert.Equal(("Welcome", "Lights", "advert.jpg"), (copy.rowSettings.name, copy.rowSettings.networkMessages[0].targetName, copy.GetOutput("P2", "Screen 1").filename));
            Assert.False(morning[0].rowSettings.schedules[0].days[0]);
            // A row made without a group configuration starts with the playlist's default row
            // duration.
            Assert.Equal(morning.defaultRowDuration, new CRow(morning, null, "", "").calculatedDuration);

            // Removing the first row's only P2 data leaves that row empty, so the row itself is
            // deleted and the logo row moves up to index 0.
            morning.DeletePlayerData(morning[0], "P2");
            Assert.Equal(("logo.png", 1), (morning[0].GetOutput("P2", "Screen 1").filename, morning.Count));
        }

        [Fact]
        public void RowDatesAndSchedulesAreKeptAsTheRowEditorSetsThem()
        {
            // Start and end go in as Unix times and are expected to come back as the same minute
            // after the write and read below.
            var settings = new CRowSettings(false) { start = Utils.DateTimeToUnix(new DateTime(2025, 3, 1, 8, 30, 0)), end = Utils.DateTimeToUnix(new DateTime(2025, 3, 31, 23, 59, 0)) };
            var schedule = new CRowSchedule { startTime = "08:00", endTime = "12:30" };
            // Index 0 is Sunday and 6 is Saturday: clearing both leaves the weekdays Mon to Fri,
            // and the read-back array below shows the same.
            schedule.days[0] = schedule.days[6] = false;
            settings.schedules.Add(schedule);
            Assert.Equal(("08:00 - 12:30", "Mon, Tue, Wed, Thu, Fri"), (schedule.timeString(), schedule.daysString()));

            var doc = new XmlDocument();
            XmlElement node = doc.CreateElement("settings");
            var transitions = new HashSet<string>();
            // The transitions set is passed by ref and starts empty; the later arguments stay at
            // false, false and null.
            settings.write(node, ref transitions, false, false, null);
            var read = new CRowSettings(false, node);
            Assert.Equal(new DateTime(2025, 3, 1, 8, 30, 0), Utils.UnixToDateTime(read.start));
            Assert.Equal(new DateTime(2025, 3, 31, 23, 59, 0), Utils.UnixToDateTime(read.end));
            Assert.Equal("12:30", read.schedules[0].endTime);
            Assert.Equal(new[] { false, true, true, true, true, true, false }, read.schedules[0].days);
        }

        [Fact]
        public void ScheduledEventsSayWhenTheyRunByType()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // The invariant culture fixes the day, month and time words in the expected texts;
            // finally restores the caller's culture even when an assertion fails.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                var scheduled = new CEvent { fromDate = new DateTime(2025, 3, 1), time = new DateTime(2025, 3, 1, 18, 0, 0) };
                scheduled.days[1] = scheduled.days[3] = true;
                string when = "", actions = "";
                // With the type as the object is built, the text is a single "On ..." date, and an
                // event without actions reads "No Actions Set".
                scheduled.GetText(ref when, ref actions);
                Assert.Equal(("On Saturday, 01 March 2025 at 06:00 PM", "No Actions Set"), (when, actions));

                scheduled.type = CConfigs.EventType.etDaily;
                scheduled.actions.Add(new KeyValuePair<string, string>("Lobby", "Adverts"));
                scheduled.GetText(ref when, ref actions);
                // Each action is a (group, playlist) pair, shown as "Change <group> to
                // <playlist>".
                Assert.Equal(("From Saturday, 01 March 2025 every day at 06:00 PM", "Change Lobby to Adverts"), (when, actions));

                scheduled.type = CConfigs.EventType.etWeekly;
                scheduled.GetText(ref when, ref actions);
                // Weekly lists the ticked days, indexes 1 and 3 giving Monday and Wednesday,
                // joined by " & ".
                Assert.Equal("From Saturday, 01 March 2025 every Monday & Wednesday at 06:00 PM", when);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        // The presets editor adds and moves presets; TransparentVideo's chosen preset then fills the row being edited
        [Fact]
        public void TransitionPresetsAreAddedForEachOutputMovedAndAppliedToARow()
        {
            using var dir = new TempDir();
            var (lobby, group) = Lobby(dir);
            var presets = new CTransitionPresetsGroup(null) { name = "Lobby" };

            // A preset added with a file takes its name from the file without the extension
            // ("wipe"), and that file fills the same output on P1 and P2. A preset added without a
            // file or a name gets a numbered "Preset n" name.
            presets.AddPreset(lobby, null, "", "wipe.mp4");
            presets.AddPreset(lobby, null, "", "");
            // Passing presets[0] inserts the new preset just after it, at the returned index 1.
            // The requested "WIPE" differs from "wipe" only in case, and the preset is listed as
            // "Preset 2".
            Assert.Equal(1, presets.AddPreset(lobby, presets[0], "WIPE", "fade.mp4"));
            Assert.Equal(new[] { "wipe", "Preset 2", "Preset 1" }, presets.Select(p => p.name));
            Assert.Equal(("wipe.mp4", "wipe.mp4", ""), (presets[0].GetOutput("P1", "Screen 1").filename, presets[0].GetOutput("P2", "Screen 1").filename, presets[2].GetOutput("P2", "Screen 1").filename));

            // false moves wipe down one place. Moving the new top preset up with true then leaves
            // the order unchanged.
            presets.MovePreset(presets[0], false);
            presets.MovePreset(presets[0], true);
            Assert.Equal(new[] { "Preset 2", "wipe", "Preset 1" }, presets.Select(p => p.name));
            // With a target, the preset is moved to sit just before it, so Preset 1 goes from last
            // to first.
            presets.MovePreset(presets[2], presets[0], true);
            Assert.Equal(new[] { "Preset 1", "Preset 2", "wipe" }, presets.Select(p => p.name));

            var row = group.FindPlaylist("Morning")[0];
            // GetPreset matches "wipe" in any case. Applying the preset sets the output's player
            // transition file and leaves its row transition file empty.
            row.ApplyTransitionPreset(presets.GetPreset("WIPE"));
            Assert.Equal(("wipe.mp4", ""), (row.GetOutput("P2", "Screen 1").playerTransitionFilename, row.GetOutput("P2", "Screen 1").rowTransitionFilename));
        }

        [Fact]
        public void ShortcutsReloadFromTheirFileAndMatchDigitsOnEitherKeypad()
        {
            using var dir = new TempDir();
            string error = "";
            // The folder has no shortcuts file yet, so loading reports an error; the path passed
            // must end with a separator.
            var shortcuts = new CEventKeyboardShortcuts(dir.Path + "/", null, ref error);
            Assert.NotEqual("", error);

            // Keys are stored as WPF Key integers. Modifier value 2 is shown as Shift in
            // ShortcutStr.
            File.WriteAllText(dir.File(CConfigs.eventsKeyboardShortcutsFile), "<shortcuts><shortcut name=\"Ads\" modifier1=\"0\" modifier2=\"0\" key=\"" + (int)Key.D1 + "\"/>"
                + "<shortcut name=\"Off\" modifier1=\"2\" modifier2=\"0\" key=\"" + (int)Key.A + "\"/></shortcuts>");
            error = "";
            shortcuts.load(ref error);
            Assert.Equal(("", "D1", "Shift+A"), (error, shortcuts[0].ShortcutStr(), shortcuts[1].ShortcutStr()));
            // A top-row digit shortcut also matches the same digit on the numeric keypad, but not
            // a different digit.
            Assert.True(shortcuts[0].KeyMatch(Key.D1) && shortcuts[0].KeyMatch(Key.NumPad1) && shortcuts[1].KeyMatch(Key.A));
            Assert.False(shortcuts[0].KeyMatch(Key.NumPad2) || shortcuts[1].KeyMatch(Key.B));
        }

        [Fact]
        public void TransitionConfigMediaIsRewrittenForThePlayersOutputs()
        {
            using var dir = new TempDir();
            string file = dir.File("TransparentVideo_1.xml");
            // The existing media lists a player, OLD, that is not added below; the config's other
            // attributes must survive the rewrite.
            File.WriteAllText(file, "<settings widget=\"TransparentVideo\"><config filename=\"in.mov\" transitionpoint=\"50\">"
                + "<media><player id=\"OLD\"><output name=\"Screen 1\" filename=\"old.mp4\"/></player></media></config></settings>");

            var updater = new TransitionConfigsUpdater();
            updater.load(file);
            updater.addPlayer("P2");
            updater.addOutput("P2", "Screen 1", "wipe.mp4");
            // P9 was never added, so its output is dropped.
            updater.addOutput("P9", "Screen 1", "lost.mp4");
            updater.save();

            // After the save, the media holds only P2 with its one output; OLD's entry is gone.
            Assert.Equal("<settings widget=\"TransparentVideo\"><config filename=\"in.mov\" transitionpoint=\"50\">"
                + "<media><player id=\"P2\"><output name=\"Screen 1\" filename=\"wipe.mp4\" /></player></media></config></settings>", TempDir.OneLine(file));
        }

        // Group settings edit copies of the network targets: Cancel leaves the group's message presets as they were
        [Fact]
        public void NetworkTargetCopiesHaveTheirOwnMessagePresets()
        {
            // The copy constructor gives the copy its own message objects, so editing or adding
            // messages in the dialogue's copy leaves the original's list and texts unchanged;
            // copying the copy again keeps the edited text.
            var target = new GroupNetworkTargetSettings { name = "Lights" };
            target.messages.Add(new GroupNetworkTargetMessage { name = "On", message = "ON%0D" });

            var edited = new GroupNetworkTargetSettings(target);
            edited.messages[0].message = "OFF%0D";
            edited.messages.Add(new GroupNetworkTargetMessage { name = "Dim" });
            Assert.Equal(("ON%0D", 1, "OFF%0D"), (target.messages[0].message, target.messages.Count, new GroupNetworkTargetSettings(edited).messages[0].message));
        }
    }
}
