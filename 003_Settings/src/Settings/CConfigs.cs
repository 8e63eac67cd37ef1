/*
 * Loads the DeckLink live-input widget's settings from the config file in the constructor and
 * writes them back in Save. The constructor calls SetProject before anything touches configFile.
 * An exception anywhere in loading is caught and ignored, leaving the remaining fields at their
 * initial values. Save starts from an empty document built by NewSettings and overwrites the file
 * with every field.
 */
using System.Xml;

namespace BraraRia.Configuration
{
    // The DeckLink live-input widget's settings, kept as attributes of the config file's <settings> root.
    public partial class CConfigs
    {
        public const int MIN_STARTEARLY = 0;

        public string source = "SDI";
        public string mode = "AUTO";
        public string format = "NTSC";
        public string background = "";
        public int startEarly = 0;
        public bool aspect = true;

        public CConfigs(string _mediaRoot, string _configFile)
        {
            SetProject(_mediaRoot, _configFile);

            var doc = new XmlDocument();
            try
            {
                // A missing file makes Load throw, so every field keeps the default set on its
                // declaration.
                doc.Load(configFile);
                var settings = doc["settings"];
                source = Acquire.XmlHelper.GetValue(settings, "source", "SDI");
                mode = Acquire.XmlHelper.GetValue(settings, "mode", "AUTO");
                format = Acquire.XmlHelper.GetValue(settings, "format", "NTSC");
                background = Acquire.XmlHelper.GetValue(settings, "background", "");
                startEarly = Acquire.XmlHelper.GetValue(settings, "startearly", 0);
                aspect = Acquire.XmlHelper.GetValue(settings, "aspect", true);
            }
            catch { }
        }

        public void Save()
        {
            var doc = new XmlDocument();
            // The two strings passed here name the widget type in the saved root, which the
            // loading code does not read back.
            XmlElement root = NewSettings(doc, "DeckLink", "DeckLink Live Input");
            root.SetAttribute("source", source);
            root.SetAttribute("mode", mode);
            root.SetAttribute("format", format);
            root.SetAttribute("background", background);
            root.SetAttribute("startearly", XmlConvert.ToString(startEarly));
            // XmlConvert gives "true" or "false", which the matching GetValue call in the
            // constructor reads back into aspect.
            root.SetAttribute("aspect", XmlConvert.ToString(aspect));

            doc.Save(configFile);
        }
    }
}
