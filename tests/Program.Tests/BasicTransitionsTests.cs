extern alias BasicTransitions;

using System.IO;
using System.Xml;
using BraraRia.Dialogues;
using Xunit;
using BasicConfigs = BasicTransitions::TorriTro.CConfigs;

namespace Program.Tests
{
    public class BasicTransitionsTests
    {
        [Fact]
        public void ConfigIsSavedInItsFormAndReloaded()
        {
            using var dir = new TempDir();
            string configFile = dir.File("basic.xml");
            // The media folder is only a path here; the test does not create it.
            var configs = new BasicConfigs(dir.File("media"), configFile);
            configs.effect = 2;
            configs.direction = 3;
            configs.easingMode = 5;
            configs.easingDirection = 1;
            configs.duration = 2000;
            configs.colour = "#FF0000";
            configs.overlap = true;
            configs.fadeOut = true;
            configs.fullScreen = true;
            configs.Save();

            // fadein is written as false although it was never set.
            Assert.Equal("<?xml version=\"1.0\"?><settings widget=\"BasicTransitions\" hint=\"Perform Basic Transitions\">"
                + "<config duration=\"2000\" colour=\"#FF0000\" effect=\"2\" direction=\"3\" easingMode=\"5\" easingDirection=\"1\""
                + " overlap=\"true\" fadein=\"false\" fadeout=\"true\" fullscreen=\"true\" /></settings>",
                TempDir.OneLine(configFile));

            var reloaded = new BasicConfigs(dir.File("media"), configFile);
            Assert.Equal((2, 3, 5, 1, 2000, "#FF0000"), (reloaded.effect, reloaded.direction, reloaded.easingMode, reloaded.easingDirection, reloaded.duration, reloaded.colour));
            Assert.Equal((true, false, true, true), (reloaded.overlap, reloaded.fadeIn, reloaded.fadeOut, reloaded.fullScreen));
        }

        [Fact]
        public void UnreadableValuesFallBackToTheirDefaults()
        {
            using var dir = new TempDir();
            string configFile = dir.File("basic.xml");
            // "long" and "maybe" cannot be parsed, so they fall back to 500 and false, and the
            // missing colour gives "#000000". The valid effect is still read.
            File.WriteAllText(configFile, "<settings><config duration=\"long\" effect=\"1\" overlap=\"maybe\"/></settings>");

            var configs = new BasicConfigs(dir.File("media"), configFile);
            Assert.Equal(500, configs.duration);
            Assert.Equal(1, configs.effect);
            Assert.False(configs.overlap);
            Assert.Equal("#000000", configs.colour);
        }

        [Fact]
        public void ColourMustBeHashRRGGBB()
        {
            Assert.True(CColourPicker.IsValidColour("#a0B1c2"));
            // The three-digit short form is rejected, while mixed-case digits are accepted.
            Assert.False(CColourPicker.IsValidColour("#FFF"));
        }
    }
}
