/*
 * Holds the settings of one transition effect and moves them to and from an XML file. The
 * constructor sets static project and Acquire directory paths, creates the media directory, and
 * reads the settings/config element and its effect child, with a default for each value. Any
 * exception during loading is swallowed, so fields that were not reached keep their initializer
 * values. Save builds a new document from the fields and overwrites the static configFile path. It
 * writes effect attributes only where SettingRequired returns true for the current effect. The
 * paths and configFile are static, so the most recently constructed instance decides where every
 * instance saves.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using Acquire;


namespace BraraRia.Configuration
{
    public class CConfigs
    {
        public enum ViewMode { vmIcons, vmList }
        public static string[] ViewModeNames = { "View List", "View Icons" };
        public static string[] ViewModeIcons = { "\uE14C", "\uE138" };

        public enum SortMode { smAlpha, smDate }
        public enum MediaUsage {  muAll, muNormal, muTransition }
        public static string[] SortModeNames = { "Sort by Date", "Sort by Name" };
        public static string[] SortModeIcons = { "\uE163", "\uE185" };

        public static string projectMediaDir = "";
        public static string projectWidgetsDir = "";
        public static string acquireWidgetsRepo = "";
        public static string acquireTransitionsRepo = "";
        public static string configFile = "";
        /// <summary>
        /// The initializers apply only when loading fails before a field is read. Several of them
        /// differ from the load defaults: cols, rows and numberOfSegments default to 10, 10 and 1
        /// when loaded but start at 1, and maxDelay defaults to 0.2 when loaded but starts at 1.0.
        /// </summary>
        public int duration = 500;
        public string colour = "#000000";
        public int msaa = 1;
        public int fxaa = 1;
        public bool overlap;
        public bool fullScreen;
        public string effect = "";
        public string direction = "";
        public double zoomOut;
        public string halfSideImage = "";
        public string segmentSideImage = "";
        public string segmentSideColour = "#000000";
        public int numberOfSegments = 1;
        public int cols = 1;
        public int rows = 1;
        public double maxDelay = 1.0;
        public int swings = 3;


        public CConfigs(string _mediaRoot, string _configFile)
        {
            // The subfolder suffixes use literal backslashes, and only the root is normalised by
            // IncludeTrailingPathDelimiter.
            projectMediaDir = IncludeTrailingPathDelimiter(_mediaRoot) + @"Always Send\PlaylistData\Media\";
            projectWidgetsDir = IncludeTrailingPathDelimiter(_mediaRoot) + @"Always Send\PlaylistData\Widgets\";
            // The returned Acquire folder is joined to the suffix directly, so it must already end
            // with a separator.
            acquireWidgetsRepo = Acquire.ExternalEvents.findAcquireFolder() + @"AdvancedPlayer\Widgets\";
            acquireTransitionsRepo = Acquire.ExternalEvents.findAcquireFolder() + @"AdvancedPlayer\Transitions\";

            // Only the media directory is created; an existing directory is left as it is.
            Directory.CreateDirectory(projectMediaDir);

            configFile = _configFile;
            XmlDocument doc = new XmlDocument();
            // If loading throws partway through, for example because the file or the settings
            // element is missing, the fields already read keep the file's values and the rest keep
            // their initializers.
            try
            {
                doc.Load(configFile);
                XmlElement config = doc["settings"]["config"];
                duration = XmlHelper.GetValue(config, "duration", 500);
                colour = XmlHelper.GetValue(config, "colour", "#000000");
                msaa = XmlHelper.GetValue(config, "msaa", 1);
                fxaa = XmlHelper.GetValue(config, "fxaa", 1);
                overlap = XmlHelper.GetValue(config, "overlap", false);
                fullScreen = XmlHelper.GetValue(config, "fullscreen", false);
                config?.SetAttribute("fullscreen", XmlConvert.ToString(fullScreen));
                // When config is null, effectNode is also null, and every effect value comes from
                // XmlHelper.GetValue with a null element.
                XmlElement effectNode = config?["effect"];
                effect = XmlHelper.GetValue(effectNode, "name", "");
                direction = XmlHelper.GetValue(effectNode, "direction", "");
                zoomOut = XmlHelper.GetValue(effectNode, "zoomout", 2.5);
                halfSideImage = XmlHelper.GetValue(effectNode, "halfside", "");
                segmentSideImage = XmlHelper.GetValue(effectNode, "segmentside", "");
                segmentSideColour = XmlHelper.GetValue(effectNode, "segmentsidecolor", "#000000");
                numberOfSegments = XmlHelper.GetValue(effectNode, "numsegments", 1);
                cols = XmlHelper.GetValue(effectNode, "cols", 10);
                rows = XmlHelper.GetValue(effectNode, "rows", 10);
                maxDelay = XmlHelper.GetValue(effectNode, "maxdelay", 0.2);
                swings = XmlHelper.GetValue(effectNode, "swings", 3);

            }
            catch { }
        }

        /// <summary>
        /// Each save writes a complete new file, so elements or attributes in the old file that are
        /// not listed here are dropped. XmlConvert formats numbers and booleans without regard to
        /// culture; for example, maxDelay 0.2 is written as "0.2" and overlap as "true" or "false".
        /// </summary>
        public void Save()
        {
            XmlDocument doc = new XmlDocument();

            XmlDeclaration newChild = doc.CreateXmlDeclaration("1.0", null, null);
            doc.AppendChild(newChild);
            XmlElement settings = doc.CreateElement("settings");
            doc.AppendChild(settings);
            settings.SetAttribute("widget", "AdvancedTransitions");
            settings.SetAttribute("hint", "Advanced Transitions");
            XmlElement config = doc.CreateElement("config");
            settings.AppendChild(config);
            config.SetAttribute("duration", XmlConvert.ToString(duration));
            config.SetAttribute("colour", colour);
            config.SetAttribute("msaa", XmlConvert.ToString(msaa));
            config.SetAttribute("fxaa", XmlConvert.ToString(fxaa));
            config.SetAttribute("overlap", XmlConvert.ToString(overlap));
            config.SetAttribute("fullscreen", XmlConvert.ToString(fullScreen));
            XmlElement effectElement = doc.CreateElement("effect");
            config.AppendChild(effectElement);
            effectElement.SetAttribute("name", effect);
            if (SettingRequired("direction", effect))
            {
                effectElement.SetAttribute("direction", direction);
            }
            if (SettingRequired("zoomout", effect))
            {
                effectElement.SetAttribute("zoomout", XmlConvert.ToString(zoomOut));
            }
            if (SettingRequired("halfside", effect))
            {
                effectElement.SetAttribute("halfside", halfSideImage);
            }
            if (SettingRequired("segmentside", effect))
            {
                effectElement.SetAttribute("segmentside", segmentSideImage);
            }
            if (SettingRequired("segmentsidecolor", effect))
            {
                effectElement.SetAttribute("segmentsidecolor", segmentSideColour);
            }
            if(SettingRequired("numsegments", effect))
            {
                effectElement.SetAttribute("numsegments", XmlConvert.ToString(numberOfSegments));
            }
            if (SettingRequired("cols", effect))
            {
                effectElement.SetAttribute("cols", XmlConvert.ToString(cols));
            }
            if (SettingRequired("rows", effect))
            {
                effectElement.SetAttribute("rows", XmlConvert.ToString(rows));
            }
            if (SettingRequired("maxdelay", effect))
            {
                effectElement.SetAttribute("maxdelay", XmlConvert.ToString(maxDelay));
            }
            if (SettingRequired("swings", effect))
            {
                effectElement.SetAttribute("swings", XmlConvert.ToString(swings));
            }
            doc.Save(configFile);
        }

        /// <summary>
        /// Appends the platform separator only when it is missing. On Windows, "C:\Media" becomes
        /// "C:\Media\", a path already ending in a separator is returned unchanged, and "" becomes
        /// "\".
        /// </summary>
        public static string IncludeTrailingPathDelimiter(string path)
        {
            string delimiter = Path.DirectorySeparatorChar.ToString();
            if (!path.EndsWith(delimiter))
            {
                path += delimiter;
            }
            return path;
        }

        /// <summary>
        /// Comparisons are exact and case-sensitive, so "flip3d" matches but "FLIP3D" does not.
        /// Direction is required for every effect except FLOP and GLITCH, including an empty or
        /// unknown name. Every other setting is required only for the effects listed, and an
        /// unknown setting returns false. For example, ("rows", "GLITCH") is true and ("cols",
        /// "GLITCH") is false.
        /// </summary>
        public static bool SettingRequired(string setting, string effect)
        {
            if ((setting == "direction") && (effect != "FLOP") && (effect != "GLITCH")) return true;
            if(setting == "zoomout")
            {
                if(effect == "flip3d" || effect == "spinbox" || effect == "spinsplitbox" || effect == "ROLLERS")
                {
                    return true;
                }
            }
            if(setting == "halfside")
            {
                if(effect == "spinbox" || effect == "spinsplitbox")
                {
                    return true;
                }
            }
            if(setting == "segmentside")
            {
                if(effect == "spinsplitbox") return true;
            }
            if(setting == "segmentsidecolor")
            {
                if(effect == "spinsplitbox") return true;
            }
            if(setting == "numsegments")
            {
                if(effect == "spinsplitbox" || effect == "ROLLERS") return true;
            }
            if(setting == "cols")
            {
                if(effect == "BLOWAWAY" || effect == "FLOP") return true;
            }
            if(setting == "rows")
            {
                if(effect == "BLOWAWAY" || effect == "FLOP" || effect == "GLITCH") return true;
            }
            if(setting == "maxdelay")
            {
                if(effect == "BLOWAWAY") return true;
            }
            if(setting == "swings")
            {
                if(effect == "FLOP") return true;
            }
            return false;
        }
    }
}
