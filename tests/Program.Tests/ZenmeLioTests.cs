/*
 * Checks the setup editor's model classes, taken from the ZenmeLio assembly through an extern
 * alias, wherever they run without WPF's PresentationCore. The tests cover snapping one output
 * rectangle onto another and resizing freeform bounds from their top left, encrypting a value with
 * a password and decrypting it, reading a player's network alert from XML and copying it, and
 * copying player settings for undo. Each test builds its own inputs in memory and touches no
 * files.
 */
extern alias ZenmeLio;

using System.Windows;
using System.Xml;
using BraraRia;
using Xunit;
using Bounds = ZenmeLio::ZenmeLio.Bounds;
using CNetworkAlertData = ZenmeLio::ZenmeLio.Data.CNetworkAlertData;
using GeometryUtils = ZenmeLio::BraraRia.GeometryUtils;
using PlayerSettings = ZenmeLio::ZenmeLio.Data.CPlayerData.PlayerSettings;

namespace Program.Tests
{
    // The setup editor's model classes read BraraRia.Configuration.CConfigs, whose brushes, cursors and
    // font need WPF's PresentationCore, which does not load on Linux; these tests take what runs without it.
    public class ZenmeLioTests
    {
        [Fact]
        public void OutputSnapsToNearestSideOfAnotherAndFreeformMatchesSize()
        {
            // As CPlayerData.snapOutput: find the nearest side within the tolerance, then snap onto it.
            Rect moved = new Rect(205, 10, 100, 100);
            Rect other = new Rect(0, 0, 200, 100);
            double distance = 0;
            Side side = Side.left;
            // The moved rectangle's left edge (205) lies 5 from the other's right edge (200),
            // within the tolerance of 30, so the right side is the one found.
            Assert.True(GeometryUtils.ShortestSnapRect(ref distance, ref side, moved, other, true, 30));
            Assert.Equal((Side.right, 5.0), (side, distance));
            // Snapping puts the left edge at 200 and also lines the top up, moving it from 10 to
            // 0; the size stays 100 by 100.
            GeometryUtils.SnapRect(ref moved, other, side, 30, true, true);
            Assert.Equal(new Rect(200, 0, 100, 100), moved);

            distance = 0;
            // The last argument restricts the search to the left side, where nothing lies within
            // the tolerance.
            Assert.False(GeometryUtils.ShortestSnapRect(ref distance, ref side, new Rect(205, 10, 100, 100), other, true, 30, Side.left));
            // A gap of 40 exceeds the tolerance of 30, so nothing snaps.
            Assert.False(GeometryUtils.ShortestSnapRect(ref distance, ref side, new Rect(240, 10, 100, 100), other, true, 30));

            // "Match size to 'from'" on a freeform slice: its bounds take the source's size from the top left.
            Bounds bounds = new Bounds(10, 20, 50, 90);
            // The top left stays at (10, 20), so the bottom right becomes (10 + 640, 20 + 360) =
            // (650, 380).
            bounds.setWidth(640);
            bounds.setHeight(360);
            Assert.Equal(new[] { new System.Drawing.Point(10, 20), new System.Drawing.Point(650, 380) }, new[] { bounds.topLeftInt(), bounds.bottomRightInt() });
        }

        [Fact]
        public void AValueEncryptedWithAPasswordDiffersEachTimeAndDecrypts()
        {
            string once = ZenmeLio::BraraRia.Utils.encrypt("Foyer screen", "pw");
            // The same text and password encrypt differently on each call, yet both results
            // decrypt.
            Assert.NotEqual(once, ZenmeLio::BraraRia.Utils.encrypt("Foyer screen", "pw"));
            Assert.Equal("Foyer screen", ZenmeLio::BraraRia.Utils.decrypt(once, "pw"));
            // A fixed ciphertext must keep decrypting, so any change to the encryption's format or
            // key derivation breaks values already stored.
            Assert.Equal("Foyer screen", ZenmeLio::BraraRia.Utils.decrypt("d7bwaCKOm1jtue7K0jfdSQ==", "pw"));
        }

        [Fact]
        public void PlayerAlertLoadsFromNetworkAlertsXmlAndCopies()
        {
            var doc = new XmlDocument();
            doc.LoadXml("<players><player id=\"7\"><alert alerttype=\"1\" playertype=\"2\">"
                + "<message targetname=\"Desk\" message=\"Wake\"/><message targetname=\"Panel\" message=\"Hello %0D\"/></alert></player></players>");

            var alert = new CNetworkAlertData(doc.SelectSingleNode("players/player/alert"));
            // The copy gets its own message settings: changing its first message leaves the
            // alert's own unchanged.
            var copy = new CNetworkAlertData(alert);
            copy.settings[0].message = "Sleep";

            Assert.Equal("File Error - Main or Backup", alert.ToString());
            Assert.Equal(new[] { "Desk:Wake", "Panel:Hello %0D" }, alert.settings.Select(m => m.targetName + ":" + m.message));
            // serialize concatenates the alert's type text, without spaces, with each target name
            // and message, with no separators.
            Assert.Equal("FileErrorMainOrBackupDeskWakePanelHello %0D", alert.settings.serialize());
            Assert.Equal("FileErrorMainOrBackupDeskSleepPanelHello %0D", copy.settings.serialize());
        }

        [Fact]
        public void UndoSnapshotOfAPlayerKeepsItsP2PPorts()
        {
            // HistoryUnit and CPlayerData.copy take a player's settings through PlayerSettings.copy.
            var edited = new PlayerSettings { id = "7", portP2P = 2067, backupPortP2P = 2068 };
            var snapshot = new PlayerSettings();
            // The undo snapshot must carry the main and backup P2P ports along with the rest of
            // the settings.
            snapshot.copy(edited);
            Assert.Equal((2067, 2068), (snapshot.portP2P, snapshot.backupPortP2P));
        }
    }
}
