extern alias Browser;
extern alias DeckLink;
extern alias LiveVideo;

using System.IO;
using Xunit;
using BrowserConfigs = Browser::BraraRia.Configuration.CConfigs;
using DeckLinkConfigs = DeckLink::BraraRia.Configuration.CConfigs;
using LiveVideoConfigs = LiveVideo::BraraRia.Configuration.CConfigs;

namespace Program.Tests
{
    public class WidgetEditorsTests
    {
        [Fact]
        public void BrowserConfigIsSavedInItsFormAndReloaded()
        {
            using var dir = new TempDir();
            string configFile = dir.File("browser.xml");
            var configs = new BrowserConfigs(dir.Path, configFile);
            // Building the configs creates the static project media folder.
            Assert.True(Directory.Exists(BrowserConfigs.projectMediaDir));
            configs.url = "http://127.0.0.1/page";
            configs.duration = 30000;
            configs.startEarly = 500;
            configs.colour = "#000000";
            configs.backgroundMedia = "error.png";
            configs.noCaching = true;
            configs.Save();

            // The file is compared as one line, so the attribute names, their order and the fixed
            // widget and hint values are all part of the format; abortonerror is written even
            // though it was never set.
            Assert.Equal("<?xml version=\"1.0\"?><settings widget=\"Browser\" hint=\"Web Page\" url=\"http://127.0.0.1/page\""
                + " duration=\"30000\" startearly=\"500\" colour=\"#000000\" backgroundmedia=\"error.png\" abortonerror=\"false\" nocaching=\"true\" />",
                TempDir.OneLine(configFile));

            var reloaded = new BrowserConfigs(dir.Path, configFile);
            // abortOnError was never set and reads back from the file as false.
            Assert.Equal(("http://127.0.0.1/page", 30000, 500, "#000000", "error.png", false, true),
                (reloaded.url, reloaded.duration, reloaded.startEarly, reloaded.colour, reloaded.backgroundMedia, reloaded.abortOnError, reloaded.noCaching));
        }

        [Fact]
        public void DeckLinkConfigIsSavedAndReloaded()
        {
            using var dir = new TempDir();
            string configFile = dir.File("decklink.xml");
            // Every field is set before saving, so the reload checks that each one is both written
            // and read.
            var configs = new DeckLinkConfigs(dir.Path, configFile);
            configs.source = "HDMI";
            configs.mode = "MANUAL";
            configs.format = "1080p25";
            configs.background = "bg.mp4";
            configs.startEarly = 2000;
            configs.aspect = false;
            configs.Save();

            var reloaded = new DeckLinkConfigs(dir.Path, configFile);
            Assert.Equal(("HDMI", "MANUAL", "1080p25", "bg.mp4", 2000, false),
                (reloaded.source, reloaded.mode, reloaded.format, reloaded.background, reloaded.startEarly, reloaded.aspect));
        }

        [Fact]
        public void LiveVideoConfigIsSavedAndReloaded()
        {
            using var dir = new TempDir();
            string configFile = dir.File("live.xml");
            // As with DeckLink, every field is set so that a field dropped on save or load fails
            // the check.
            var configs = new LiveVideoConfigs(dir.Path, configFile);
            configs.url = "rtsp://127.0.0.1/stream";
            configs.bufferingMedia = "buffering.png";
            configs.backgroundMedia = "bg.png";
            configs.aspect = false;
            configs.startEarly = 100;
            configs.timeout = 5000;
            configs.Save();

            var reloaded = new LiveVideoConfigs(dir.Path, configFile);
            Assert.Equal(("rtsp://127.0.0.1/stream", "buffering.png", "bg.png", false, 100, 5000),
                (reloaded.url, reloaded.bufferingMedia, reloaded.backgroundMedia, reloaded.aspect, reloaded.startEarly, reloaded.timeout));
        }
    }
}
