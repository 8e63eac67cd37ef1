/*
 * Loads the web-page widget's settings when constructed and writes them back in Save. The
 * constructor calls SetProject first because configFile, which both methods use, is only meant to
 * be read after that call. Any failure while loading is swallowed, so a missing or unreadable file
 * leaves the defaults in place. Save builds a fresh document through NewSettings and writes every
 * field, replacing the whole file.
 */
using System.Xml;

namespace BraraRia.Configuration
{
    // The web-page widget's settings, kept as attributes of the config file's <settings> root.
    public partial class CConfigs
    {
        public string url = "";
        public int duration = 10000;
        public int startEarly = 0;
        public string colour = "#FFFFFF";
        public string backgroundMedia = "";
        public bool abortOnError = false;
        public bool noCaching = false;

        public CConfigs(string _mediaRoot, string _configFile)
        {
            SetProject(_mediaRoot, _configFile);

            var doc = new XmlDocument();
            try
            {
                // If Load throws, the catch skips all reads below; if a later read throws, the
                // fields before it keep their loaded values and the rest keep their defaults.
                doc.Load(configFile);
                var settings = doc["settings"];
                url = Acquire.XmlHelper.GetValue(settings, "url", "");
                duration = Acquire.XmlHelper.GetValue(settings, "duration", 10000);
                startEarly = Acquire.XmlHelper.GetValue(settings, "startearly", 0);
                colour = Acquire.XmlHelper.GetValue(settings, "colour", "#FFFFFF");
                backgroundMedia = Acquire.XmlHelper.GetValue(settings, "backgroundmedia", "");
                abortOnError = Acquire.XmlHelper.GetValue(settings, "abortonerror", false);
                noCaching = Acquire.XmlHelper.GetValue(settings, "nocaching", false);
            }
            catch { }
        }

        public void Save()
        {
            var doc = new XmlDocument();
            XmlElement root = NewSettings(doc, "Browser", "Web Page");
            root.SetAttribute("url", url);
            // XmlConvert writes in invariant form, so booleans become lowercase "true"/"false" and
            // numbers carry no culture-specific separators.
            root.SetAttribute("duration", XmlConvert.ToString(duration));
            root.SetAttribute("startearly", XmlConvert.ToString(startEarly));
            root.SetAttribute("colour", colour);
            root.SetAttribute("backgroundmedia", backgroundMedia);
            root.SetAttribute("abortonerror", XmlConvert.ToString(abortOnError));
            root.SetAttribute("nocaching", XmlConvert.ToString(noCaching));

            // Only the attributes set above are written, so anything else the old file held is
            // dropped.
            doc.Save(configFile);
        }
    }
}
