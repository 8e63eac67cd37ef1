extern alias AdvancedTransitions;

using System.IO;
using System.Linq;
using System.Xml;
using Xunit;
using AdvancedConfigs = AdvancedTransitions::BraraRia.Configuration.CConfigs;
using AdvancedUtils = AdvancedTransitions::BraraRia.Utils;

namespace Program.Tests
{
    public class AdvancedTransitionsTests
    {
        /// <summary>
        /// Every effect is saved with direction "up". The effect element is returned so a test can
        /// check which attributes that effect writes.
        /// </summary>
        private static XmlElement SaveEffect(TempDir dir, string effect)
        {
            string configFile = dir.File("advanced.xml");
            // Besides loading, the constructor sets the static projectMediaDir that baseFilename
            // uses.
            var configs = new AdvancedConfigs(dir.Path, configFile);
            configs.effect = effect;
            configs.direction = "up";
            configs.Save();
            var doc = new XmlDocument();
            doc.Load(configFile);
            return doc["settings"]["config"]["effect"];
        }

        [Fact]
        public void ConfigIsSavedInItsFormAndReloaded()
        {
            using var dir = new TempDir();
            string configFile = dir.File("advanced.xml");
            var configs = new AdvancedConfigs(dir.Path, configFile);
            configs.duration = 4000;
            configs.colour = "#102030";
            configs.msaa = 8;
            configs.fxaa = 3;
            configs.fullScreen = true;
            configs.effect = "spinsplitbox";
            configs.direction = "left";
            configs.zoomOut = 1.5;
            configs.halfSideImage = "half.png";
            configs.segmentSideImage = "seg.png";
            configs.segmentSideColour = "#FFFFFF";
            configs.numberOfSegments = 4;
            configs.Save();

            // This is an exact text comparison, so attribute order and spacing are part of the
            // format. overlap is written as false although it was never set.
            Assert.Equal("<?xml version=\"1.0\"?><settings widget=\"AdvancedTransitions\" hint=\"Advanced Transitions\">"
                + "<config duration=\"4000\" colour=\"#102030\" msaa=\"8\" fxaa=\"3\" overlap=\"false\" fullscreen=\"true\">"
                + "<effect name=\"spinsplitbox\" direction=\"left\" zoomout=\"1.5\" halfside=\"half.png\" segmentside=\"seg.png\""
                + " segmentsidecolor=\"#FFFFFF\" numsegments=\"4\" /></config></settings>",
                TempDir.OneLine(configFile));

            var reloaded = new AdvancedConfigs(dir.Path, configFile);
            Assert.Equal((4000, "#102030", 8, 3, false, true), (reloaded.duration, reloaded.colour, reloaded.msaa, reloaded.fxaa, reloaded.overlap, reloaded.fullScreen));
            Assert.Equal(("spinsplitbox", "left", 1.5, "half.png", "seg.png", "#FFFFFF", 4),
                (reloaded.effect, reloaded.direction, reloaded.zoomOut, reloaded.halfSideImage, reloaded.segmentSideImage, reloaded.segmentSideColour, reloaded.numberOfSegments));
        }

        [Fact]
        public void ConfigWithoutItsConfigNodeLoadsTheDefaults()
        {
            using var dir = new TempDir();
            string configFile = dir.File("advanced.xml");
            // A file without a config node must still load, with these defaults.
            File.WriteAllText(configFile, "<settings widget=\"AdvancedTransitions\"/>");

            var configs = new AdvancedConfigs(dir.Path, configFile);
            Assert.Equal((2.5, 10, 10, 0.2), (configs.zoomOut, configs.cols, configs.rows, configs.maxDelay));
        }

        /// <summary>
        /// Only the effect's own settings are written: for BLOWAWAY, zoomout and the side images
        /// are left out.
        /// </summary>
        [Theory]
        [InlineData("BLOWAWAY", "name direction cols rows maxdelay")]
        public void OnlyTheEffectsOwnSettingsAreSaved(string effect, string attributes)
        {
            using var dir = new TempDir();
            XmlElement node = SaveEffect(dir, effect);
            Assert.Equal(attributes, string.Join(" ", node.Attributes.Cast<XmlAttribute>().Select(a => a.Name)));
        }

        [Fact]
        public void PickedMediaIsNamedRelativeToTheProjectMediaFolder()
        {
            using var dir = new TempDir();
            // Constructed only to set projectMediaDir.
            new AdvancedConfigs(dir.Path, dir.File("advanced.xml"));

            // A file inside the project media folder is named by its relative path, a file outside
            // keeps its full path, and a .dll is reduced to its file name.
            Assert.Equal("pictures" + Path.DirectorySeparatorChar + "half.png", AdvancedUtils.baseFilename(AdvancedConfigs.projectMediaDir + "pictures" + Path.DirectorySeparatorChar + "half.png"));
            Assert.Equal(dir.File("half.png"), AdvancedUtils.baseFilename(dir.File("half.png")));
            Assert.Equal("clock.dll", AdvancedUtils.baseFilename(dir.File("clock.dll")));
        }
    }
}
