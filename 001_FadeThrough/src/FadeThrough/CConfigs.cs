/*
 * Holds a transition's duration, overlap flag and colour, and moves them to and from an XML file.
 * The constructor stores the media and config paths in static fields, creates the media folder,
 * then reads the three values from the settings/config element. Save writes the same layout back
 * to the remembered config file.
 */
using System;
using System.IO;
using System.Xml;

namespace TorriTro
{
    public class CConfigs
    {
        public bool overlap = false;
        /// <summary>
        /// Stored in milliseconds; MainWindow shows it rounded to whole seconds.
        /// </summary>
        public int duration = 500;
        public String colour = "#000000";
        /// <summary>
        /// These paths are static, so each new instance overwrites them for all instances, and Save
        /// always uses the latest configFile.
        /// </summary>
        public static string projectMediaDir = "";
        public static string configFile = "";
        public CConfigs(String _mediaRoot, String _configFile)
        {
            projectMediaDir = IncludeTrailingPathDelimiter(_mediaRoot);
            Directory.CreateDirectory(projectMediaDir);
            configFile = _configFile;
            XmlDocument xml = new XmlDocument();
            // Any failure, such as a missing file or element, is swallowed, so each field keeps
            // its default or whatever was read before the failure.
            try
            {
                xml.Load(configFile);
                XmlElement node = xml["settings"]["config"];
                duration = Acquire.XmlHelper.GetValue(node, "duration", 500);
                overlap = Acquire.XmlHelper.GetValue(node, "overlap", false);
                colour = Acquire.XmlHelper.GetValue(node, "colour", "#000000");
            }
            catch
            {

            }
        }
        public void Save()
        {
            XmlDocument doc = new XmlDocument();
            XmlDeclaration xmlDeclaration = doc.CreateXmlDeclaration("1.0", null, null);
            doc.AppendChild(xmlDeclaration);
            XmlElement root = doc.CreateElement("settings");
            doc.AppendChild(root);
            root.SetAttribute("widget", "FadeThrough");
            root.SetAttribute("hint", "Perform a cross fade");
            XmlElement node = doc.CreateElement("config");
            root.AppendChild(node);

            node.SetAttribute("duration", XmlConvert.ToString(duration));
            node.SetAttribute("overlap", XmlConvert.ToString(overlap));
            node.SetAttribute("colour", colour);

            doc.Save(configFile);
        }
        /// <summary>
        /// Appends the platform separator only when it is absent, so "media" becomes "media\" on
        /// Windows and "media\" stays unchanged; a null path throws.
        /// </summary>
        public static String IncludeTrailingPathDelimiter(String path)
        {
            String pd = System.IO.Path.DirectorySeparatorChar.ToString();
            if (!path.EndsWith(pd))
            {
                path += pd;
            }
            return path;
        }
    }
}
