using Acquire;
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace RemoteScreen
{
    public class CSettings
    {
        /// <summary>
        /// Any field the file omits keeps the default set here, and so does every field when the
        /// file is absent or unreadable.
        /// </summary>
        public bool allScreens=false;
        public bool fullMode = false;
        public Quality quality = Quality.high;
        public Speed speed = Speed.fast;

        private string fileName = "";

        /// <summary>
        /// Constructor
        /// Reads settings from .xml file with same name and path as this exe.
        /// </summary>
        public CSettings()
        {
            // The settings file sits beside the running executable with its extension changed,
            // e.g. C:\Apps\viewer.exe gives C:\Apps\viewer.xml.
            fileName = Path.ChangeExtension(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName, "xml");
            XmlDocument doc = new XmlDocument();
            // A missing file or malformed XML throws inside this block and is swallowed, so
            // construction never fails.
            try
            {
                doc.Load(fileName);
                XmlElement? root = doc["settings"];
                if (root != null)
                {
                    allScreens = XmlHelper.GetValue(root, "allscreens", false);
                    // The stored integer is cast straight to the enum with no range check, so any
                    // number in the file is accepted.
                    quality = (Quality)XmlHelper.GetValue(root, "quality", 80);
                    speed = (Speed)XmlHelper.GetValue(root, "speed", 100);
                    fullMode = XmlHelper.GetValue(root, "fullmode", false);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Save settings to the .xml file with same name and path as this exe
        /// </summary>
        public void Save()
        {
            XmlDocument doc = new XmlDocument();
            XmlDeclaration decl = doc.CreateXmlDeclaration("1.0", null, null);
            doc.AppendChild(decl);
            try
            {
                XmlElement root = doc.CreateElement("settings");
                doc.AppendChild(root);
                root.SetAttribute("allscreens", XmlConvert.ToString(allScreens));
                root.SetAttribute("quality", XmlConvert.ToString((int)quality));
                root.SetAttribute("speed", XmlConvert.ToString((int)speed));
                root.SetAttribute("fullmode", XmlConvert.ToString(fullMode));
                // The file name comes from the constructor only, and write errors are ignored, so
                // Save never throws.
                doc.Save(fileName);
            }
            catch
            {
            }
        }
    }
}
