extern alias FadeThrough;

using System.IO;
using System.Xml;
using Xunit;
using FadeConfigs = FadeThrough::TorriTro.CConfigs;

namespace Program.Tests
{
    public class FadeThroughTests
    {
        [Fact]
        public void ConfigGivenAsCfLoadsDefaultsSavesAndReloads()
        {
            using var dir = new TempDir();
            string configFile = dir.File("fade.xml");
            string mediaDir = dir.File("media");

            // The constructor creates the media folder, and with no config file present it gives
            // the defaults.
            var configs = new FadeConfigs(mediaDir, configFile);
            Assert.True(Directory.Exists(mediaDir));
            Assert.Equal(500, configs.duration);
            Assert.False(configs.overlap);
            Assert.Equal("#000000", configs.colour);

            configs.duration = 3000;
            configs.overlap = true;
            configs.colour = "#12AB34";
            configs.Save();

            var doc = new XmlDocument();
            doc.Load(configFile);
            // The widget name is written on the root settings element, while the values go on
            // config.
            Assert.Equal("FadeThrough", doc.DocumentElement.GetAttribute("widget"));
            XmlElement node = doc["settings"]["config"];
            Assert.Equal("3000", node.GetAttribute("duration"));
            Assert.Equal("true", node.GetAttribute("overlap"));
            Assert.Equal("#12AB34", node.GetAttribute("colour"));

            var reloaded = new FadeConfigs(mediaDir, configFile);
            Assert.Equal(3000, reloaded.duration);
            Assert.True(reloaded.overlap);
            Assert.Equal("#12AB34", reloaded.colour);
        }
    }
}
