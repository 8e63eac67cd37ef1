extern alias MediaScroller;

using System.IO;
using Xunit;
using ScrollerConfigs = MediaScroller::BraraRia.Configuration.CConfigs;
using MediaFile = MediaScroller::BraraRia.Configuration.MediaFile;

namespace Program.Tests
{
    public class MediaScrollerTests
    {
        [Fact]
        public void ConfigWithItsMediaListIsSavedInItsFormAndReloadedInOrder()
        {
            using var dir = new TempDir();
            string configFile = dir.File("scroller.xml");
            var configs = new ScrollerConfigs(dir.Path, configFile);
            configs.direction = 2;
            configs.speed = 75;
            configs.startOffscreen = true;
            configs.loop = false;
            configs.edge = 10;
            configs.gap = 20;
            configs.background = "sky.png";
            // The files are added out of alphabetical order and loop is set only on the first, to
            // show that order and the default survive.
            configs.mediaFiles.Add(new MediaFile { filename = "b.mp4", loop = true });
            configs.mediaFiles.Add(new MediaFile { filename = "a.png" });
            configs.Save();

            // Attribute order is fixed, and a.png's unset loop is still written as "false".
            Assert.Equal("<?xml version=\"1.0\"?><settings widget=\"MediaScroller\" hint=\"Media Scroller\" direction=\"2\" speed=\"75\""
                + " startoffscreen=\"true\" loop=\"false\" edge=\"10\" gap=\"20\" background=\"sky.png\">"
                + "<media filename=\"b.mp4\" loop=\"true\" /><media filename=\"a.png\" loop=\"false\" /></settings>",
                TempDir.OneLine(configFile));

            var reloaded = new ScrollerConfigs(dir.Path, configFile);
            Assert.Equal((2, 75, true, false, 10, 20, "sky.png"),
                (reloaded.direction, reloaded.speed, reloaded.startOffscreen, reloaded.loop, reloaded.edge, reloaded.gap, reloaded.background));
            // The list reloads in saved order, not sorted.
            Assert.Equal(new[] { ("b.mp4", true), ("a.png", false) }, reloaded.mediaFiles.ConvertAll(m => (m.filename, m.loop)));
        }
    }
}
