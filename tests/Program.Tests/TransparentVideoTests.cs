extern alias TransparentVideo;

using System.Xml;
using Acquire;
using Xunit;
using PresetsGroup = TransparentVideo::BraraRia.CTransitionPresetsGroup;

namespace Program.Tests
{
    // TransparentVideo's CConfigs makes WPF brushes when it loads, so no test on Linux can load it or
    // CTransitionMediaPresets, which reads it: these tests take the parts that the preset list rests on.
    public class TransparentVideoTests
    {
        [Fact]
        public void GroupPresetsAreListedSortedByName()
        {
            var doc = new XmlDocument();
            doc.LoadXml("<group name=\"Lobby\"><preset name=\"Zoom\"/><preset name=\"Fade\"/><preset name=\"Preset 2\"/></group>");

            var group = new PresetsGroup(doc.DocumentElement);
            Assert.Equal("Lobby", group.name);
            // Names sort as plain text, so "Preset 2" falls between "Fade" and "Zoom".
            Assert.Equal(new[] { "Fade", "Preset 2", "Zoom" }, group.GetSortedNamesList());
            // The first free "Preset N" is offered: 1 is unused here even though 2 is taken.
            Assert.Equal("Preset 1", group.GetUniquePresetName());
        }

        [Fact]
        public void DocumentHashTellsAChangedDocumentFromAnEqualOne()
        {
            var doc = new XmlDocument();
            doc.LoadXml("<groups><group name=\"Lobby\"/></groups>");
            var same = new XmlDocument();
            // Only the spacing and the quote marks differ, so the hash must come from the parsed
            // document, not its text.
            same.LoadXml("<groups><group  name='Lobby' /></groups>");
            string hash = Crypto.XmlHash(doc);

            Assert.Equal(hash, Crypto.XmlHash(same));
            ((XmlElement)doc.DocumentElement.FirstChild).SetAttribute("name", "Foyer");
            Assert.NotEqual(hash, Crypto.XmlHash(doc));
        }

        [Fact]
        public void SubCipherRoundTripsAndHidesTheText()
        {
            // The space, '@', '=', ';' and '~' check that punctuation survives the round trip.
            string secret = "user=admin;pw=P@ss w0rd~";
            string cipher = Crypto.SubCipher(secret, true);
            Assert.NotEqual(secret, cipher);
            Assert.Equal(secret, Crypto.SubCipher(cipher, false));
        }
    }
}
