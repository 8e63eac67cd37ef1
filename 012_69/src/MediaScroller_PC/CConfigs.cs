/*
 * Loads and saves a media scroller widget's settings as one XML file. The constructor reads the
 * root's attributes and each <media> child into fields, and Save writes the same fields back. The
 * constructor calls SetProject with both paths before it reads configFile, and Save writes to that
 * same configFile. The attribute names read and written are the same, so a file written by Save
 * reads back with the same values. MediaFile holds one <media> entry, and mediaFiles keeps
 * document order.
 */
using System.Collections.Generic;
using System.Xml;

namespace BraraRia.Configuration
{
    // One file of the scroller's media list.
    public class MediaFile
    {
        public string filename = "";
        /// <summary>
        /// A media entry without a loop attribute gets false, while the widget-level loop defaults
        /// to true.
        /// </summary>
        public bool loop = false;
    }

    // The media scroller widget's settings: attributes of the config file's <settings> root, and one
    // <media> child per file of the list, in order.
    public partial class CConfigs
    {
        public static string[] Directions = { "Left", "Right", "Up", "Down" };

        public int direction = 0;
        public int speed = 50;
        public bool startOffscreen = false;
        public bool loop = true;
        public int edge = 0;
        public int gap = 0;
        public string background = "";
        public List<MediaFile> mediaFiles = new List<MediaFile>();

        public CConfigs(string _mediaRoot, string _configFile)
        {
            SetProject(_mediaRoot, _configFile);

            var doc = new XmlDocument();
            // Any exception while loading or reading ends the load silently. Fields read before it
            // keep their file values, the rest keep their defaults, and mediaFiles holds the
            // entries added up to that point.
            try
            {
                doc.Load(configFile);
                var settings = doc["settings"];
                direction = Acquire.XmlHelper.GetValue(settings, "direction", 0);
                speed = Acquire.XmlHelper.GetValue(settings, "speed", 50);
                startOffscreen = Acquire.XmlHelper.GetValue(settings, "startoffscreen", false);
                loop = Acquire.XmlHelper.GetValue(settings, "loop", true);
                edge = Acquire.XmlHelper.GetValue(settings, "edge", 0);
                gap = Acquire.XmlHelper.GetValue(settings, "gap", 0);
                background = Acquire.XmlHelper.GetValue(settings, "background", "");
                // SelectNodes("media") returns only direct children of the root, in document
                // order, so the list order on screen follows the file.
                foreach (XmlNode node in settings.SelectNodes("media"))
                {
                    var mediaFile = new MediaFile();
                    mediaFile.filename = Acquire.XmlHelper.GetValue(node, "filename", "");
                    mediaFile.loop = Acquire.XmlHelper.GetValue(node, "loop", false);
                    mediaFiles.Add(mediaFile);
                }
            }
            catch { }
        }

        public void Save()
        {
            // A fresh document is built on every save, so the file ends up holding only what
            // NewSettings adds plus the fields written below.
            var doc = new XmlDocument();
            XmlElement root = NewSettings(doc, "MediaScroller", "Media Scroller");
            // XmlConvert writes culture-independent text, e.g. a bool as "true" or "false" and 50
            // with no grouping, so the values read back the same on any locale.
            root.SetAttribute("direction", XmlConvert.ToString(direction));
            root.SetAttribute("speed", XmlConvert.ToString(speed));
            root.SetAttribute("startoffscreen", XmlConvert.ToString(startOffscreen));
            root.SetAttribute("loop", XmlConvert.ToString(loop));
            root.SetAttribute("edge", XmlConvert.ToString(edge));
            root.SetAttribute("gap", XmlConvert.ToString(gap));
            root.SetAttribute("background", background);
            foreach (MediaFile mediaFile in mediaFiles)
            {
                var node = doc.CreateElement("media");
                root.AppendChild(node);
                node.SetAttribute("filename", mediaFile.filename);
                node.SetAttribute("loop", XmlConvert.ToString(mediaFile.loop));
            }

            doc.Save(configFile);
        }
    }
}
