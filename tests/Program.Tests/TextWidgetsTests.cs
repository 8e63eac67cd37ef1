extern alias Text;
extern alias TextScroller;

using System.IO;
using Xunit;
using ScrollerConfigs = TextScroller::BraraRia.Configuration.CConfigs;
using ScrollerFont = TextScroller::BraraRia.Configuration.CSettingsFont;
using ScrollerText = TextScroller::BraraRia.Configuration.CSettingsText;
using TextConfigs = Text::BraraRia.Configuration.CConfigs;
using TextFont = Text::BraraRia.Configuration.CSettingsFont;
using TextText = Text::BraraRia.Configuration.CSettingsText;
using TextUtils = Text::BraraRia.Utils;

namespace Program.Tests
{
    public class TextWidgetsTests
    {
        [Fact]
        public void TextConfigWithFontsAndTextsIsSavedInItsFormAndReloaded()
        {
            using var dir = new TempDir();
            string configFile = dir.File("text.xml");
            var configs = new TextConfigs(dir.Path, configFile);
            configs.duration = 5000;
            configs.startEarly = 250;
            configs.colour = "#101010";
            configs.background = "back.png";
            configs.fonts.Add(new TextFont { id = "Title", name = "Verdana", size = 40, bold = true });
            // The "<" and ">" in the content must be escaped when saved and restored on reload.
            configs.texts.Add(new TextText
            {
                content = "Hello <world>", font = "Title", colour = "#FF0000",
                hAlign = Text::BraraRia.Configuration.HAlign.haRight, vAlign = Text::BraraRia.Configuration.VAlign.vaBottom,
                wrap = true, left = 10, top = 20, width = 300, height = 40, paddingLeft = 2, paddingBottom = 3,
                shadowEnabled = true, shadowColour = "#00FF00", shadowX = 5, shadowY = 6, shadowBlur = Text::BraraRia.Configuration.ShadowBlur.sbHigh,
            });
            configs.Save();

            // Alignments are saved as numbers (haRight and vaBottom as 2, sbHigh blur as 3), and
            // unset fields such as padding top and right, ellipses and italic are still written
            // with their defaults.
            Assert.Equal("<?xml version=\"1.0\"?><settings widget=\"Text\" hint=\"Text\" duration=\"5000\" startearly=\"250\" colour=\"#101010\" background=\"back.png\" externalsource=\"\">"
                + "<fonts><font id=\"Title\" name=\"Verdana\" size=\"40\" bold=\"true\" italic=\"false\" /></fonts>"
                + "<texts><text font=\"Title\" colour=\"#FF0000\" halign=\"2\" valign=\"2\" wrap=\"true\" ellipses=\"false\"><content>Hello &lt;world&gt;</content>"
                + "<position left=\"10\" top=\"20\" width=\"300\" height=\"40\" /><padding left=\"2\" top=\"0\" right=\"0\" bottom=\"3\" />"
                + "<shadow enabled=\"true\" colour=\"#00FF00\" x=\"5\" y=\"6\" blur=\"3\" /></text></texts></settings>",
                TempDir.OneLine(configFile));

            var reloaded = new TextConfigs(dir.Path, configFile);
            Assert.Equal((5000, 250, "#101010", "back.png"), (reloaded.duration, reloaded.startEarly, reloaded.colour, reloaded.background));
            TextFont font = Assert.Single(reloaded.fonts);
            Assert.Equal(("Title", "Verdana", 40, true, false), (font.id, font.name, font.size, font.bold, font.italic));
            TextText text = Assert.Single(reloaded.texts);
            // The enums are compared as numbers so they match the values in the saved XML.
            Assert.Equal(("Hello <world>", "Title", "#FF0000", 2, 2, true, false), (text.content, text.font, text.colour, (int)text.hAlign, (int)text.vAlign, text.wrap, text.ellipses));
            Assert.Equal((10, 20, 300, 40, 2, 0, 0, 3), (text.left, text.top, text.width, text.height, text.paddingLeft, text.paddingTop, text.paddingRight, text.paddingBottom));
            Assert.Equal((true, "#00FF00", 5, 6, 3), (text.shadowEnabled, text.shadowColour, text.shadowX, text.shadowY, (int)text.shadowBlur));
        }

        [Fact]
        public void TextScrollerConfigIsSavedAndReloaded()
        {
            using var dir = new TempDir();
            string configFile = dir.File("scroller.xml");
            var configs = new ScrollerConfigs(dir.Path, configFile);
            configs.duration = 60000;
            configs.startEarly = 100;
            configs.colour = "#202020";
            configs.background = "strip.png";
            // A fractional speed and a negative vertical offset must survive the round trip.
            configs.pixelsPerSecond = 12.5;
            configs.vPosition = ScrollerConfigs.ScrollerVPosition.absolute;
            configs.vPixels = -40;
            configs.fonts.Add(new ScrollerFont { id = "Body", name = "Arial", size = 30, italic = true });
            configs.texts.Add(new ScrollerText { font = "Body", colour = "#FFFF00", endspace = 200, content = "Breaking news" });
            configs.Save();

            var reloaded = new ScrollerConfigs(dir.Path, configFile);
            Assert.Equal((60000, 100, "#202020", "strip.png", 12.5, ScrollerConfigs.ScrollerVPosition.absolute, -40),
                (reloaded.duration, reloaded.startEarly, reloaded.colour, reloaded.background, reloaded.pixelsPerSecond, reloaded.vPosition, reloaded.vPixels));
            ScrollerFont font = Assert.Single(reloaded.fonts);
            // bold was not set and reads back false.
            Assert.Equal(("Body", "Arial", 30, false, true), (font.id, font.name, font.size, font.bold, font.italic));
            ScrollerText text = Assert.Single(reloaded.texts);
            Assert.Equal(("Body", "#FFFF00", 200, "Breaking news"), (text.font, text.colour, text.endspace, text.content));
        }

        [Fact]
        public void NewFontNamesAreUniqueAndIdsMatchWhateverTheirCase()
        {
            using var dir = new TempDir();
            var configs = new TextConfigs(dir.Path, dir.File("text.xml"));
            configs.fonts.Add(new TextFont { id = "Font 1" });
            configs.fonts.Add(new TextFont { id = "Font 2" });

            // After "Font 1" and "Font 2" the next free name is "Font 3".
            Assert.Equal("Font 3", configs.UniqueFontName());
            // Ids match whatever their case and return the same instance; an unknown id gives
            // null.
            Assert.Same(configs.fonts[1], configs.GetFontById("FONT 2"));
            Assert.Null(configs.GetFontById("Font 4"));
        }

        [Fact]
        public void LongContentIsCutToItsLengthWithAnEllipsis()
        {
            // Text shorter than the limit is returned unchanged.
            Assert.Equal("short", TextUtils.EllipseString("short", 10));
            // The dots count toward the limit: 7 letters plus "..." make 10.
            Assert.Equal("abcdefg...", TextUtils.EllipseString("abcdefghijklmnop", 10));
        }
    }
}
