/*
 * Loads the live-stream widget's settings from its config file in the constructor and saves them
 * back in Save. SetProject runs first because configFile is used afterwards. A failure while
 * loading is silently caught, so fields not yet read stay at the defaults given on their
 * declarations. Save rebuilds the document from scratch via NewSettings and writes all six fields,
 * overwriting the file.
 */
using System.Xml;

namespace BraraRia.Configuration
{
    // The live-stream widget's settings, kept as attributes of the config file's <settings> root.
    public partial class CConfigs
    {
        public const int MIN_TIMEOUT = 1000;

        public string url = "";
        public string bufferingMedia = "";
        public string backgroundMedia = "";
        public bool aspect = true;
        public int startEarly = 0;
        public int timeout = 10000;

        public CConfigs(string _mediaRoot, string _configFile)
        {
            SetProject(_mediaRoot, _configFile);

            var doc = new XmlDocument();
            try
            {
                // Reads stop at the first exception; fields after that point stay at their
                // declared defaults, which match the fallbacks passed to GetValue.
                doc.Load(configFile);
                var settings = doc["settings"];
                url = Acquire.XmlHelper.GetValue(settings, "url", "");
                bufferingMedia = Acquire.XmlHelper.GetValue(settings, "bufferingmedia", "");
                backgroundMedia = Acquire.XmlHelper.GetValue(settings, "backgroundmedia", "");
                aspect = Acquire.XmlHelper.GetValue(settings, "aspect", true);
                startEarly = Acquire.XmlHelper.GetValue(settings, "startearly", 0);
                timeout = Acquire.XmlHelper.GetValue(settings, "timeout", 10000);
            }
            catch { }
        }

        public void Save()
        {
            var doc = new XmlDocument();
            // The second argument is the human-readable widget name stored with the settings; the
            // loading code above never reads either value.
            XmlElement root = NewSettings(doc, "LiveVideo", "Live Video");
            root.SetAttribute("url", url);
            root.SetAttribute("bufferingmedia", bufferingMedia);
            root.SetAttribute("backgroundmedia", backgroundMedia);
            root.SetAttribute("aspect", XmlConvert.ToString(aspect));
            root.SetAttribute("startearly", XmlConvert.ToString(startEarly));
            root.SetAttribute("timeout", XmlConvert.ToString(timeout));

            // The whole file is replaced, so attributes not written above are lost.
            doc.Save(configFile);
        }
    }
}
