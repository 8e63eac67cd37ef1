/*
 * Holds the settings of a text-scroller widget and the shared folder paths its file browser uses.
 * The constructor builds the static directory paths from the media root and the Acquire install
 * folder, then loads the settings element's attributes and its font and text children into the
 * fields and the two lists. Save rebuilds the whole document from the fields, using the same
 * attribute names the loader reads. Texts refer to fonts by id, and GetFontById and UniqueFontName
 * compare ids without regard to case.
 */
using Acquire;
using Microsoft.WindowsAPICodePack.Shell;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml;

namespace BraraRia.Configuration {
    /// <summary>
    /// One instance carries one widget's settings. The static fields below are shared by all
    /// instances and are reset each time an instance is constructed.
    /// </summary>
    public class CConfigs {
        // Directories
        public static String projectMediaDir = "",      // My Documents\Acquire\Project\Always Send\PlaylistData\Media\
                             projectWidgetsDir = "",    // My Documents\Acquire\Project\Always Send\PlaylistData\Widgets\
                             acquireWidgetsRepo = "",   // C:\Program Files (x86)\Acquire\AdvancedPlayer\Widgets\
                             acquireTransitionsRepo = "",   // ..\Transitions\
                             configFile = "";

        /// <summary>
        /// Both extensions include the leading dot.
        /// </summary>
        public static String widgetExt = ".dll",       // Widget extension
                            widgetConfigExt = ".xml";  // Widget config file extension

        // File browser
        public static String[] ViewModeNames = { "View List", "View Icons" };
        /// <summary>
        /// Entries line up by index with ViewModeNames, as SortModeIcons do with SortModeNames.
        /// Each one is a single-character string written as a hex escape.
        /// </summary>
        public static String[] ViewModeIcons = { "\xE14C", "\xE138" };
        public static String[] SortModeNames = { "Sort by Date", "Sort by Name" };   // description of how to sort
        public static String[] SortModeIcons = { "\xE163", "\xE185" };   // icon code 
        public enum MediaUsage { muAll, muNormal, muTransition };
        public enum ViewMode { vmIcons, vmList };
        public enum SortMode { smAlpha, smDate };

        //--------------------------------------------------------------
        public int duration;                // = Forced duration (0 = Ignore)
        public int startEarly;              // = Time to start early
        /// <summary>
        /// These initial values hold only when no settings element is read. After a load, missing
        /// attributes take the defaults passed to XmlHelper.GetValue in the constructor, and those
        /// differ for colour, pixelsPerSecond and vPosition.
        /// </summary>
        public String colour = "#FFFFFF";
        public String background = "";
        public double pixelsPerSecond = 10.0;
        /// <summary>
        /// Saved and loaded as its integer value, so top is 0 and absolute is 3. Reordering the
        /// members changes the meaning of existing files.
        /// </summary>
        public enum ScrollerVPosition { top, middle, bottom, absolute };
        public ScrollerVPosition vPosition = ScrollerVPosition.middle;
        public int vPixels;
        public String externalSource = "";    // use instead of fonts/texts
        public bool showBaseline;             // draw baseline on screen
        /// <summary>
        /// Texts name a font by its id, not by its position in this list.
        /// </summary>
        public List<CSettingsFont> fonts;
        public List<CSettingsText> texts;

        //--------------------------------------------------------------
        public CConfigs(String _mediaRoot, String _configFile) {
            // Directories
            projectMediaDir = IncludeTrailingPathDelimiter(_mediaRoot) + @"Always Send\PlaylistData\Media\";
            projectWidgetsDir = IncludeTrailingPathDelimiter(_mediaRoot) + @"Always Send\PlaylistData\Widgets\";
            // Relies on findAcquireFolder returning a path that already ends with a separator,
            // since none is added here.
            acquireWidgetsRepo = Acquire.ExternalEvents.findAcquireFolder() + @"AdvancedPlayer\Widgets\";
            acquireTransitionsRepo = Acquire.ExternalEvents.findAcquireFolder() + @"AdvancedPlayer\Transitions\";

            // Only the media folder is created. CreateDirectory also creates any missing parent
            // folders and does nothing if the folder already exists.
            Directory.CreateDirectory(projectMediaDir);

            // Config values
            configFile = _configFile;
            // The lists are created before loading, so they are empty rather than null when the
            // file is missing or unreadable.
            fonts = new List<CSettingsFont>();
            texts = new List<CSettingsText>();

            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            // Any exception while loading, including a missing or malformed file, is swallowed.
            // The fields then keep their initial values or whatever was read before the failure.
            try {
                xmlDoc.Load(configFile);
                // Only a root element named settings is read. The indexer returns null when there
                // is none.
                System.Xml.XmlElement xmlSettings = xmlDoc["settings"];
                if(xmlSettings != null) {
                    duration = XmlHelper.GetValue(xmlSettings, "duration", 0);
                    startEarly = XmlHelper.GetValue(xmlSettings, "startearly", 0);
                    colour = XmlHelper.GetValue(xmlSettings, "colour", "#FFFFFFFF");
                    background = XmlHelper.GetValue(xmlSettings, "background", "");
                    pixelsPerSecond = XmlHelper.GetValue(xmlSettings, "pixelspersecond", 1.0);
                    // The stored integer is cast without a range check, so a value such as 7 gives
                    // an enum value that matches no named member.
                    vPosition = (ScrollerVPosition)XmlHelper.GetValue(xmlSettings, "vposition", (int)ScrollerVPosition.bottom);
                    vPixels = XmlHelper.GetValue(xmlSettings, "vpixels", 0);
                    externalSource = XmlHelper.GetValue(xmlSettings, "externalsource", "");
                    showBaseline = XmlHelper.GetValue(xmlSettings, "showbaseline", false);
                }

                System.Xml.XmlElement xmlFonts = xmlSettings["fonts"];
                if(xmlFonts != null)
                    foreach(System.Xml.XmlNode node in xmlFonts.SelectNodes("font")) {
                        CSettingsFont font = new CSettingsFont();
                        // A loaded font gets the defaults given here for missing attributes. A
                        // font with no name attribute therefore ends up with an empty name, not
                        // the Arial set by CSettingsFont.
                        font.id = XmlHelper.GetValue(node, "id", "");
                        font.name = XmlHelper.GetValue(node, "name", "");
                        font.size = XmlHelper.GetValue(node, "size", 0);
                        font.bold = XmlHelper.GetValue(node, "bold", false);
                        font.italic = XmlHelper.GetValue(node, "italic", false);
                        fonts.Add(font);
                    }

                System.Xml.XmlElement xmlTexts = xmlSettings["texts"];
                if(xmlTexts != null)
                    foreach(System.Xml.XmlNode node in xmlTexts.SelectNodes("text")) {
                        CSettingsText text = new CSettingsText();
                        text.font = XmlHelper.GetValue(node, "font", "");
                        text.colour = XmlHelper.GetValue(node, "colour", "");
                        text.endspace = XmlHelper.GetValue(node, "endspace", 0);
                        // Save writes the content as the element's inner text, and this call reads
                        // it back without an attribute name.
                        text.content = XmlHelper.GetValue(node, "");
                        texts.Add(text);
                    }
            } catch {
            }
        }

        //--------------------------------------------------------------
        public void Save() {
            // Builds a fresh document instead of editing the loaded one, so anything in the file
            // that these fields don't hold is lost on save.
            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            System.Xml.XmlDeclaration xmldecl = xmlDoc.CreateXmlDeclaration("1.0", null, null);
            xmlDoc.AppendChild(xmldecl);

            System.Xml.XmlElement xmlSettings = xmlDoc.CreateElement("settings");
            xmlDoc.AppendChild(xmlSettings);
            // The widget and hint attributes are written with fixed values, and the constructor
            // does not read them back.
            xmlSettings.SetAttribute("widget", "TextScroller");
            xmlSettings.SetAttribute("hint", "Text Scroller");
            // XmlConvert writes culture-independent text, for example true for a bool and 10.5 for
            // a double.
            xmlSettings.SetAttribute("duration", XmlConvert.ToString(duration));
            xmlSettings.SetAttribute("startearly", XmlConvert.ToString(startEarly));
            xmlSettings.SetAttribute("colour", colour);
            xmlSettings.SetAttribute("background", background);
            xmlSettings.SetAttribute("pixelspersecond", XmlConvert.ToString(pixelsPerSecond));
            xmlSettings.SetAttribute("vposition", XmlConvert.ToString((int)vPosition));
            xmlSettings.SetAttribute("vpixels", XmlConvert.ToString(vPixels));
            xmlSettings.SetAttribute("externalsource", externalSource);
            xmlSettings.SetAttribute("showbaseline", XmlConvert.ToString(showBaseline));

            System.Xml.XmlElement xmlFonts = xmlDoc.CreateElement("fonts");
            xmlSettings.AppendChild(xmlFonts);
            foreach(CSettingsFont font in fonts) {
                System.Xml.XmlElement xmlFont = xmlDoc.CreateElement("font");
                xmlFonts.AppendChild(xmlFont);
                xmlFont.SetAttribute("id", font.id);
                xmlFont.SetAttribute("name", font.name);
                xmlFont.SetAttribute("size", XmlConvert.ToString(font.size));
                xmlFont.SetAttribute("bold", XmlConvert.ToString(font.bold));
                xmlFont.SetAttribute("italic", XmlConvert.ToString(font.italic));
            }

            System.Xml.XmlElement xmlTexts = xmlDoc.CreateElement("texts");
            xmlSettings.AppendChild(xmlTexts);
            foreach(CSettingsText text in texts) {
                System.Xml.XmlElement xmlText = xmlDoc.CreateElement("text");
                xmlTexts.AppendChild(xmlText);
                xmlText.SetAttribute("font", text.font);
                xmlText.SetAttribute("colour", text.colour);
                xmlText.SetAttribute("endspace", XmlConvert.ToString(text.endspace));
                xmlText.InnerText = text.content;
            }
            // Overwrites configFile. An I/O failure here is not caught and reaches the caller.
            xmlDoc.Save(@configFile);
        }

        /// <summary>
        /// Appends the platform separator only when it is missing: C:\Media becomes C:\Media\, and
        /// C:\Media\ is returned unchanged.
        /// </summary>
        static public String IncludeTrailingPathDelimiter(String path) {
            String end = System.IO.Path.DirectorySeparatorChar.ToString();

            if(!path.EndsWith(end))
                path += end;
            return path;
        }

        /// <summary>
        /// Tries Font 1, Font 2 and so on, and returns the first id not already used. With ids font
        /// 1 and Font 2 present, the result is Font 3, because the lookup ignores case.
        /// </summary>
        public String UniqueFontName() {
            int suffix = 1;
            String result;
            while(GetFontById(result = "Font " + suffix++) != null) ;
            return result;
        }

        /// <summary>
        /// Compares lower-cased ids and returns the first match, so any later duplicates are never
        /// found. Returns null when nothing matches.
        /// </summary>
        public CSettingsFont GetFontById(String id) {
            foreach(CSettingsFont font in fonts)
                if(font.id.ToLower() == id.ToLower())
                    return font;
            return null;
        }
    }

    public class CSettingsFont {
        public String id = "";
        public String name = "Arial";
        public int size = 20;
        public bool bold = false;
        public bool italic = false;
    }

    /// <summary>
    /// One scrolled text item. Its font field holds the id of an entry in CConfigs.fonts.
    /// </summary>
    public class CSettingsText {
        public String font = "";
        public String colour = "#000000";
        public int endspace = 0;
        public String content = "";
    }
}
