// =====================================================================================================
// Name: CConfigs.Project.cs
// Desc: The project part of a widget editor's own CConfigs: the folders that the media selector,
//       FileList, FileIcon and BraraRia.Utils read. Each widget editor without these compiles this file
//       into its own CConfigs (it is not part of SharedResources.dll).
// =====================================================================================================

using System.IO;
using System.Xml;

namespace BraraRia.Configuration
{
    public partial class CConfigs
    {
        public enum ViewMode { vmIcons, vmList };
        public enum SortMode { smAlpha, smDate };
        public enum MediaUsage { muAll, muNormal, muTransition };

        public static string projectMediaDir = "";
        public static string projectWidgetsDir = "";
        public static string acquireWidgetsRepo = "";
        public static string acquireTransitionsRepo = "";
        public static string configFile = "";

        // =================================================================================================
        //! Sets the project's folders from the media root, creates its media folder, and keeps the config file.
        // =================================================================================================
        private static void SetProject(string _mediaRoot, string _configFile)
        {
            projectMediaDir = IncludeTrailingPathDelimiter(_mediaRoot) + @"Always Send\PlaylistData\Media\";
            projectWidgetsDir = IncludeTrailingPathDelimiter(_mediaRoot) + @"Always Send\PlaylistData\Widgets\";
            acquireWidgetsRepo = Acquire.ExternalEvents.findAcquireFolder() + @"AdvancedPlayer\Widgets\";
            acquireTransitionsRepo = Acquire.ExternalEvents.findAcquireFolder() + @"AdvancedPlayer\Transitions\";

            Directory.CreateDirectory(projectMediaDir);

            configFile = _configFile;
        }

        // =================================================================================================
        //! Starts a config document: its declaration and the <settings> root naming the widget.
        // =================================================================================================
        private static XmlElement NewSettings(XmlDocument doc, string widget, string hint)
        {
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", null, null));
            XmlElement root = doc.CreateElement("settings");
            doc.AppendChild(root);
            root.SetAttribute("widget", widget);
            root.SetAttribute("hint", hint);
            return root;
        }

        public static string IncludeTrailingPathDelimiter(string path)
        {
            string delimiter = Path.DirectorySeparatorChar.ToString();
            if (!path.EndsWith(delimiter))
                path += delimiter;
            return path;
        }
    }
}
