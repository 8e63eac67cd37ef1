/*
 * Holds the widget's settings and the static paths and UI values that the rest of the program
 * reads. The constructor computes the project media and widget directories from a media root,
 * creates the media directory, and loads three settings from a small XML file. Save writes those
 * settings back to the same file and creates any missing structure first. Because the paths and
 * configFile are static, building a new instance replaces them for every reader.
 */
using System.IO;
using System.Windows.Media;
using System.Xml;
using Acquire;

// ReSharper disable InconsistentNaming
namespace BraraRia.Configuration;

public class CConfigs
{
    private XmlDocument doc;
    private XmlElement nodeSettings;
    private XmlElement nodeConfig;

    public static string WidgetName = "TransparentVideo";
    public static string projectMediaDir = "";
    public static string projectWidgetsDir = "";
    public static string acquireWidgetsRepo = "";
    public static string acquireTransitionsRepo = "";
    public static string configFile = "";
    /// <summary>
    /// In these hex colours the first byte is alpha, so the hover brush is a translucent form of
    /// the same RGB as the selected brush.
    /// </summary>
    public static SolidColorBrush colourHover = (SolidColorBrush) new BrushConverter().ConvertFrom("#66B0E0E6");
    public static SolidColorBrush colourSelected = (SolidColorBrush) new BrushConverter().ConvertFrom("#FFB0E0E6");
    public static SolidColorBrush colourBorder = (SolidColorBrush) new BrushConverter().ConvertFrom("#FFDDDDDD");

    public static string transitionMediaPresetsFile = "transitionMediaPresets.xml";

    public static string DropMediaHere = "Drop media here";
    public static string playlistDataFolder = @"Always Send\PlaylistData\";

    /// <summary>
    /// The name and icon arrays are parallel: index i of ViewModeNames pairs with index i of
    /// ViewModeIcons, and the same holds for the sort arrays.
    /// </summary>
    public static string[] ViewModeNames = { "View List", "View Icons" };
    public static string[] ViewModeIcons = { "\xE14C", "\xE138" };
    public static string[] SortModeNames = { "Sort by Date", "Sort by Name" };
    public static string[] SortModeIcons = { "\xE163", "\xE185" };


    public enum MediaUsage
    {
        muAll,    
        muNormal,    
        muTransition
    }

    public enum ViewMode
    {
        vmIcons,
        vmList
    }
    
    public enum SortMode
    {
        smAlpha,
        smDate
    }

    /// <summary>
    /// These three instance fields keep their defaults unless the constructor finds matching
    /// attributes under settings/config, and Save writes them back as attributes.
    /// </summary>
    public string fileName = "";
    public bool forceAlpha = true;
    public int transitionPoint = 50;

    public CConfigs(string _mediaRoot, string _configFile)
    {
        // IncludeTrailingPathDelimiter is applied first so that "D:\Show" and "D:\Show\" both give
        // "D:\Show\Always Send\PlaylistData\Media\".
        projectMediaDir = IncludeTrailingPathDelimiter(_mediaRoot) + @"Always Send\PlaylistData\Media\";
        projectWidgetsDir = IncludeTrailingPathDelimiter(_mediaRoot) + @"Always Send\PlaylistData\Widgets\";
        acquireWidgetsRepo = ExternalEvents.findAcquireFolder() + @"AdvancedPlayer\Widgets\";
        acquireTransitionsRepo = ExternalEvents.findAcquireFolder() + @"AdvancedPlayer\Transitions\";
        Directory.CreateDirectory(projectMediaDir);
        configFile = _configFile;
        doc = new XmlDocument();
        // Any failure to load or read the file is swallowed, so a missing or malformed file leaves
        // the defaults above in place and the node fields null.
        try
        {
            doc.Load(configFile);
            nodeSettings = doc["settings"];
            if (nodeSettings != null)
            {
                nodeConfig = nodeSettings["config"];
                if (nodeConfig != null)
                {
                    fileName = nodeConfig.GetValue("filename", "");
                    forceAlpha = nodeConfig.GetValue("forcealpha", true);
                    transitionPoint = nodeConfig.GetValue("transitionpoint", 50);
                }
            }
        }
        catch
        {
            // ignored
        }
    }

    public void Save()
    {
        // The pattern fails when FirstChild is null or is not a declaration, so a document built
        // from nothing gets a declaration prepended before its root.
        if (doc.FirstChild is { NodeType: XmlNodeType.XmlDeclaration } == false)
        {
            var decl = doc.CreateXmlDeclaration("1.0", null, null);
            doc.PrependChild(decl);
        }

        // When nothing was loaded, both nodes are null, so the document structure is built here
        // and the values are then written below.
        if (nodeSettings == null)
        {
            nodeSettings = doc.CreateElement("settings");
            doc.AppendChild(nodeSettings);
            nodeSettings.SetAttribute("widget", WidgetName);
            nodeSettings.SetAttribute("hint", "Transparent Video Transition");
        }

        if (nodeConfig == null)
        {
            nodeConfig = doc.CreateElement("config");
            nodeSettings.AppendChild(nodeConfig);
        }

        nodeConfig.SetAttribute("filename", fileName);
        nodeConfig.SetAttribute("forcealpha", XmlConvert.ToString(forceAlpha));
        nodeConfig.SetAttribute("transitionpoint", XmlConvert.ToString(transitionPoint));
        doc.Save(configFile);
    }

    /// <summary>
    /// The path is compared with the platform separator, so on Windows "C:\Media" becomes
    /// "C:\Media\" and "C:\Media\" is returned unchanged.
    /// </summary>
    public static string IncludeTrailingPathDelimiter(string path)
    {
        var delimiter = Path.DirectorySeparatorChar.ToString();
        if (path.EndsWith(delimiter) == false)
        {
            path += delimiter;
        }

        return path;
    }
}
