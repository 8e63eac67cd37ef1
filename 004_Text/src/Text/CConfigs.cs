/*
 * Loads the Text widget's settings from an XML file into plain fields and lists, and writes them
 * back in the same shape. The constructor derives the folder paths from the media root, creates
 * the media folder, then parses the file. Save rebuilds the whole document from the current fields
 * and overwrites the same file. Fonts are looked up by ID without regard to case, and that lookup
 * also drives the generation of fresh font names. The folder and file paths are static, so each
 * construction replaces them for all code that reads them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;
using System.Xml;
using static BraraRia.Configuration.CConfigs;

namespace BraraRia.Configuration
{
    public class CConfigs
    {
        public enum ViewMode { vmIcons, vmList };
        public enum SortMode { smAlpha, smDate };
        public enum MediaUsage { muAll, muNormal, muTransition };

        //----------------------------------------------- Static Items ------------------------------------

        public static string projectMediaDir = "";
        public static string projectWidgetsDir = "";
        public static string acquireWidgetsRepo = "";
        public static string acquireTransitionsRepo = "";
        public static string configFile = "";

        public static string widgetExt = ".dll";
        public static string widgetConfigExt = ".xml";

        /// <summary>
        /// Parallel arrays: each display name sits at the same index as its icon string.
        /// </summary>
        public static string[] ViewModeNames = { "View List", "View Icons" };
        public static string[] ViewModeIcons = { "\ue14c", "\ue138" };

        public static string[] SortModeNames = { "Sort by Date", "Sort by Name" };
        public static string[] SortModeIcons = { "\ue163", "\ue185" };

        //------------------------------------------- Instance Items --------------------------------------

        public int duration = 0;
        /// <summary>
        /// These initializers remain when the file cannot be loaded; when the settings element is
        /// present, the fallbacks passed in the constructor apply instead.
        /// </summary>
        public int startEarly = 0;
        public string colour = "#FFFFFF";
        public string background = "";
        public string externalSource = "";

        /// <summary>
        /// Filled in file order by the constructor and written back in list order by Save; a text
        /// refers to a font by its ID string.
        /// </summary>
        public List<CSettingsFont> fonts;
        public List<CSettingsText> texts;

        //------------------------------------------------ Constructor ------------------------------------

        public CConfigs(string _mediaRoot, string _configFile)
        {
            // Both paths are built from the same root through IncludeTrailingPathDelimiter, so a
            // root given with or without a final separator yields the same path.
            projectMediaDir = IncludeTrailingPathDelimiter(_mediaRoot) + @"Always Send\PlaylistData\Media\";
            projectWidgetsDir = IncludeTrailingPathDelimiter(_mediaRoot) + @"Always Send\PlaylistData\Widgets\";
            acquireWidgetsRepo = Acquire.ExternalEvents.findAcquireFolder() + @"AdvancedPlayer\Widgets\";
            acquireTransitionsRepo = Acquire.ExternalEvents.findAcquireFolder() + @"AdvancedPlayer\Transitions\";

            // Only the media folder is created, and creating a folder that already exists does not
            // fail, so repeated construction does not fail here.
            System.IO.Directory.CreateDirectory(projectMediaDir);

            configFile = _configFile;

            fonts = new List<CSettingsFont>();
            texts = new List<CSettingsText>();

            // Any exception from loading or parsing lands in the empty catch below, so a missing
            // or malformed file leaves the defaults set above, plus whatever was read before the
            // failure.
            var doc = new XmlDocument();
            try
            {
                doc.Load(configFile);

                // The root element must be named settings; the attribute names read here match the
                // ones Save writes, so a file written by Save loads back into the same values.
                var settings = doc["settings"];
                if (settings != null)
                {
                    duration = Acquire.XmlHelper.GetValue(settings, "duration", 0);
                    startEarly = Acquire.XmlHelper.GetValue(settings, "startearly", 0);
                    colour = Acquire.XmlHelper.GetValue(settings, "colour", "#FFFFFFFF");
                    background = Acquire.XmlHelper.GetValue(settings, "background", "");
                    externalSource = Acquire.XmlHelper.GetValue(settings, "externalsource", "");
                }

                // This line is reached even when settings is null; the indexer call then throws,
                // and loading ends in the catch with both lists empty.
                var fonts_node = settings["fonts"];
                if (fonts_node != null)
                {
                    var font_nodes = fonts_node.SelectNodes("font");
                    foreach (XmlNode node in font_nodes)
                    {
                        var font = new CSettingsFont();
                        font.id = Acquire.XmlHelper.GetValue(node, "id", "");
                        font.name = Acquire.XmlHelper.GetValue(node, "name", "");
                        font.size = Acquire.XmlHelper.GetValue(node, "size", 0);
                        font.bold = Acquire.XmlHelper.GetValue(node, "bold", false);
                        font.italic = Acquire.XmlHelper.GetValue(node, "italic", false);
                        fonts.Add(font);
                    }
                }

                var texts_node = settings["texts"];
                if (texts_node != null)
                {
                    var txt_nodes = texts_node.SelectNodes("text");
                    foreach (XmlNode txt in txt_nodes)
                    {
                        var text = new CSettingsText();

                        // Content is kept as element text rather than an attribute, as Save writes
                        // it, so it can span lines; a text with no content element keeps an empty
                        // string.
                        var content = txt.SelectSingleNode("content");
                        if (content != null)
                            text.content = Acquire.XmlHelper.GetValue(content, "");

                        text.font = Acquire.XmlHelper.GetValue(txt, "font", "");
                        text.colour = Acquire.XmlHelper.GetValue(txt, "colour", "#000000");
                        // Alignments are stored as integers and cast straight to the enum; the
                        // fallback 1 maps to haCentre and vaCentre, matching the CSettingsText
                        // defaults. The cast does not reject a number outside the enum's range.
                        text.hAlign = (HAlign)Acquire.XmlHelper.GetValue(txt, "halign", 1);
                        text.vAlign = (VAlign)Acquire.XmlHelper.GetValue(txt, "valign", 1);
                        text.wrap = Acquire.XmlHelper.GetValue(txt, "wrap", false);
                        text.ellipses = Acquire.XmlHelper.GetValue(txt, "ellipses", false);

                        // A missing position, padding or shadow element leaves the CSettingsText
                        // defaults in place, for example a shadow offset of 4,4 and blur sbLow.
                        var pos = txt.SelectSingleNode("position");
                        if (pos != null)
                        {
                            text.left = Acquire.XmlHelper.GetValue(pos, "left", 0);
                            text.top = Acquire.XmlHelper.GetValue(pos, "top", 0);
                            text.width = Acquire.XmlHelper.GetValue(pos, "width", 0);
                            text.height = Acquire.XmlHelper.GetValue(pos, "height", 0);
                        }

                        var padding = txt.SelectSingleNode("padding");
                        if (padding != null)
                        {
                            text.paddingLeft = Acquire.XmlHelper.GetValue(padding, "left", 0);
                            text.paddingTop = Acquire.XmlHelper.GetValue(padding, "top", 0);
                            text.paddingRight = Acquire.XmlHelper.GetValue(padding, "right", 0);
                            text.paddingBottom = Acquire.XmlHelper.GetValue(padding, "bottom", 0);
                        }

                        var shadow = txt.SelectSingleNode("shadow");
                        if (shadow != null)
                        {
                            text.shadowEnabled = Acquire.XmlHelper.GetValue(shadow, "enabled", false);
                            text.shadowColour = Acquire.XmlHelper.GetValue(shadow, "colour", "#000000");
                            text.shadowX = Acquire.XmlHelper.GetValue(shadow, "x", 4);
                            text.shadowY = Acquire.XmlHelper.GetValue(shadow, "y", 4);
                            text.shadowBlur = (ShadowBlur)Acquire.XmlHelper.GetValue(shadow, "blur", 1);
                        }

                        texts.Add(text);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds a fresh document every time instead of editing the loaded one, so anything in the
        /// old file that is not modelled by these fields is dropped when the file is rewritten.
        /// </summary>
        public void Save()
        {
            var doc = new XmlDocument();
            var xmlDeclaration = doc.CreateXmlDeclaration("1.0", null, null);
            doc.AppendChild(xmlDeclaration);

            var root = doc.CreateElement("settings");
            doc.AppendChild(root);

            // widget and hint are written here but the constructor does not read them back.
            root.SetAttribute("widget", "Text");
            root.SetAttribute("hint", "Text");
            // XmlConvert produces culture-independent text, for example true and false for
            // booleans, so the file reads the same under any locale.
            root.SetAttribute("duration", XmlConvert.ToString(duration));
            root.SetAttribute("startearly", XmlConvert.ToString(startEarly));
            root.SetAttribute("colour", colour);
            root.SetAttribute("background", background);
            root.SetAttribute("externalsource", externalSource);

            var fonts_node = doc.CreateElement("fonts");
            root.AppendChild(fonts_node);
            foreach (var font in fonts)
            {
                var font_node = doc.CreateElement("font");
                fonts_node.AppendChild(font_node);

                font_node.SetAttribute("id", font.id);
                font_node.SetAttribute("name", font.name);
                font_node.SetAttribute("size", XmlConvert.ToString(font.size));
                font_node.SetAttribute("bold", XmlConvert.ToString(font.bold));
                font_node.SetAttribute("italic", XmlConvert.ToString(font.italic));
            }

            var texts_node = doc.CreateElement("texts");
            root.AppendChild(texts_node);
            foreach (var text in texts)
            {
                // Each text element gets content first, then position, padding and shadow
                // children; all three are written even when hasPosition or hasPadding would return
                // false.
                var text_node = doc.CreateElement("text");
                var content_node = doc.CreateElement("content");
                text_node.AppendChild(content_node);
                content_node.InnerText = text.content;

                texts_node.AppendChild(text_node);

                text_node.SetAttribute("font", text.font);
                text_node.SetAttribute("colour", text.colour);
                // Enums are written as their int values, so reordering HAlign, VAlign or
                // ShadowBlur would change the meaning of files that already exist.
                text_node.SetAttribute("halign", XmlConvert.ToString((int)text.hAlign));
                text_node.SetAttribute("valign", XmlConvert.ToString((int)text.vAlign));
                text_node.SetAttribute("wrap", XmlConvert.ToString(text.wrap));
                text_node.SetAttribute("ellipses", XmlConvert.ToString(text.ellipses));

                var pos_node = doc.CreateElement("position");
                text_node.AppendChild(pos_node);
                pos_node.SetAttribute("left", XmlConvert.ToString(text.left));
                pos_node.SetAttribute("top", XmlConvert.ToString(text.top));
                pos_node.SetAttribute("width", XmlConvert.ToString(text.width));
                pos_node.SetAttribute("height", XmlConvert.ToString(text.height));

                var padding_node = doc.CreateElement("padding");
                text_node.AppendChild(padding_node);
                padding_node.SetAttribute("left", XmlConvert.ToString(text.paddingLeft));
                padding_node.SetAttribute("top", XmlConvert.ToString(text.paddingTop));
                padding_node.SetAttribute("right", XmlConvert.ToString(text.paddingRight));
                padding_node.SetAttribute("bottom", XmlConvert.ToString(text.paddingBottom));

                var shadow_node = doc.CreateElement("shadow");
                text_node.AppendChild(shadow_node);
                shadow_node.SetAttribute("enabled", XmlConvert.ToString(text.shadowEnabled));
                shadow_node.SetAttribute("colour", text.shadowColour);
                shadow_node.SetAttribute("x", XmlConvert.ToString(text.shadowX));
                shadow_node.SetAttribute("y", XmlConvert.ToString(text.shadowY));
                shadow_node.SetAttribute("blur", XmlConvert.ToString((int)text.shadowBlur));
            }

            // Overwrites configFile, the static path set by the most recent construction.
            doc.Save(configFile);
        }

        //------------------------------------------------- Utilities -------------------------------------

        public static string IncludeTrailingPathDelimiter(string path)
        {
            // Uses the platform separator; on Windows C:\Media becomes C:\Media\, and C:\Media\ is
            // returned unchanged.
            string delimiter = Path.DirectorySeparatorChar.ToString();
            if (!path.EndsWith(delimiter))
                path += delimiter;
            return path;
        }   

        /// <summary>
        /// Counts up from 1 until an ID is free: with fonts Font 1 and font 2 present, it tries
        /// Font 1, then Font 2 (matched despite case), and returns Font 3. The loop ends because
        /// the list is finite.
        /// </summary>
        public string UniqueFontName()
        {
            int idx = 1;
            string result;
            do
            {
                result = "Font " + idx++;
            } while (GetFontById(result) != null);

            return result;
        }

        /// <summary>
        /// Compares lower-cased forms, so IDs that differ only in case count as the same; returns
        /// the first match in list order, or null when none matches.
        /// </summary>
        public CSettingsFont GetFontById(string id)
        {
            foreach (var font in fonts)
            {
                if (font.id.ToLower() == id.ToLower())
                    return font;
            }

            return null;
        }
    }
}
