/*
 * Holds one transition's settings, loaded in the constructor from an XML file and written back by
 * Save. The constructor also records the media directory with a trailing separator and creates it.
 * Both paths are static, so the most recently constructed instance decides where every Save
 * writes. The attribute names read and written match, so a saved file reloads into the same
 * values.
 */
using System;
using System.IO;
using System.Xml;
using Acquire;

namespace TorriTro
{
    public class CConfigs
    {
        public static string projectMediaDir = "";
        public static string configFile = "";

        /// <summary>
        /// These initial values are the defaults used when the file is absent or cannot be read.
        /// </summary>
        public int effect = 0;
        public int direction = 0;
        public int easingMode = 0;
        public int easingDirection = 0;
        public int duration = 500;
        public string colour = "#000000";
        public bool overlap = false;
        public bool fadeIn = false;
        public bool fadeOut = false;
        public bool fullScreen = false;

        public CConfigs(string _mediaRoot, string _configFile)
        {
            projectMediaDir = IncludeTrailingPathDelimiter(_mediaRoot);
            Directory.CreateDirectory(projectMediaDir);
            configFile = _configFile;

            XmlDocument document = new XmlDocument();
            // Any exception, such as a missing file or no settings/config element, is swallowed.
            // Fields assigned before the failure keep their loaded values, and the rest keep their
            // initial values.
            try
            {
                document.Load(configFile);

                XmlElement config = document["settings"]["config"];
                duration = config.GetValue("duration", 500);
                colour = config.GetValue("colour", "#000000");
                effect = config.GetValue("effect", 0);
                direction = config.GetValue("direction", 0);
                easingMode = config.GetValue("easingMode", 0);
                easingDirection = config.GetValue("easingDirection", 0);
                overlap = config.GetValue("overlap", false);
                fadeIn = config.GetValue("fadein", false);
                fadeOut = config.GetValue("fadeout", false);
                fullScreen = config.GetValue("fullscreen", false);
            }
            catch { }
        }

        public void Save()
        {
            // Builds a fresh document instead of editing the loaded one, so the file is replaced
            // with exactly this settings/config structure. Errors from saving are not caught here
            // and pass to the caller.
            XmlDocument document = new XmlDocument();
            XmlDeclaration Xmldecl;
            Xmldecl = document.CreateXmlDeclaration("1.0", null, null);
            document.AppendChild(Xmldecl);
            XmlElement settings = document.CreateElement("settings");
            document.AppendChild(settings);
            settings.SetAttribute("widget", "BasicTransitions");
            settings.SetAttribute("hint", "Perform Basic Transitions");

            XmlElement config = document.CreateElement("config");
            settings.AppendChild(config);
            config.SetAttribute("duration", XmlConvert.ToString(duration));
            config.SetAttribute("colour", colour);
            config.SetAttribute("effect", XmlConvert.ToString(effect));
            config.SetAttribute("direction", XmlConvert.ToString(direction));
            config.SetAttribute("easingMode", XmlConvert.ToString(easingMode));
            config.SetAttribute("easingDirection", XmlConvert.ToString(easingDirection));
            config.SetAttribute("overlap", XmlConvert.ToString(overlap));
            config.SetAttribute("fadein", XmlConvert.ToString(fadeIn));
            config.SetAttribute("fadeout", XmlConvert.ToString(fadeOut));
            config.SetAttribute("fullscreen", XmlConvert.ToString(fullScreen));
            document.Save(configFile);
        }

        public static string IncludeTrailingPathDelimiter(string path)
        {
            string PathDelimiter = System.IO.Path.DirectorySeparatorChar.ToString();
            // Appends the platform separator only when it is absent: on Windows "C:\media" becomes
            // "C:\media\", and "C:\media\" is left unchanged.
            if(false == path.EndsWith(PathDelimiter))
                path += PathDelimiter;
            return path;
        }
    }
}
