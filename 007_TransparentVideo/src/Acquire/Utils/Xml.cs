/*
 * Static helpers read typed values from XML nodes and attributes. Each takes a fallback that is
 * returned when the node is null, the attribute is missing, or reading or converting throws, so
 * these reads never pass an exception to the caller. The value overloads differ by the type of the
 * default, which also sets the return type. GetNode builds on the string attribute reader, and
 * makeBasicWidgetXML writes a starting settings document for a named widget.
 */
using System.Windows;
using System.Windows.Forms;
using System.Drawing;
using System.Xml;

namespace Acquire
{
    public class XmlHelper
    {
        /// <summary>
        /// Returns InnerText, which joins the text of all descendants, so for an element with
        /// children the result is their text run together.
        /// </summary>
        public static string GetValue(System.Xml.XmlNode node, string defaultValue)
        {
            if (node == null) {return defaultValue;}
            try
            {
                return node.InnerText;
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Attributes is null for nodes that are not elements, so indexing it throws and the catch
        /// returns defaultValue. An attribute that is present but empty returns "" rather than the
        /// default.
        /// </summary>
        public static string GetValue(System.Xml.XmlNode node, string attrName, string defaultValue)
        {
            if (node == null) {return defaultValue;}
            try
            {
                System.Xml.XmlNode attr = node.Attributes[attrName];
                if (attr != null) return attr.Value;
                else return defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// This overload is chosen only when the default is an int, e.g. GetValue(n, "w", 0). Text
        /// such as "12.5" or "abc" makes XmlConvert.ToInt32 throw and yields defaultValue.
        /// </summary>
        public static int GetValue(System.Xml.XmlNode node, string attrName, int defaultValue)
        {
            if (node == null) {return defaultValue;}
            try
            {
                System.Xml.XmlNode attr = node.Attributes[attrName];
                if (attr != null) return XmlConvert.ToInt32(attr.Value);
                else return defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// XmlConvert parses without regard to culture, so "1.5" reads as 1.5 on every machine, and
        /// "1,5" falls back to defaultValue.
        /// </summary>
        public static double GetValue(System.Xml.XmlNode node, string attrName, double defaultValue)
        {
            if (node == null) {return defaultValue;}
            try
            {
                System.Xml.XmlNode attr = node.Attributes[attrName];
                if (attr != null) return XmlConvert.ToDouble(attr.Value);
                else return defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// XmlConvert.ToBoolean accepts only "true", "false", "1" and "0", so "True" or "yes"
        /// throws and yields defaultValue.
        /// </summary>
        public static bool GetValue(System.Xml.XmlNode node, string attrName, bool defaultValue)
        {
            if (node == null) {return defaultValue;}
            try
            {
                System.Xml.XmlNode attr = node.Attributes[attrName];
                if (attr != null) return XmlConvert.ToBoolean(attr.Value);
                else return defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Double defaults select this WPF Point overload. Parsing is left to Utils.ParsePoint with
        /// the same defaults, and anything it throws yields the default point.
        /// </summary>
        public static System.Windows.Point GetValue(System.Xml.XmlNode node, string attrName, double defaultX, double defaultY)
        {
            if (node == null) {return new System.Windows.Point(defaultX, defaultY);}
            try
            {
                System.Xml.XmlNode attr = node.Attributes[attrName];
                if (attr != null) return Utils.ParsePoint(attr.Value, defaultX, defaultY);
                else return new System.Windows.Point(defaultX, defaultY);
            }
            catch
            {
                return new System.Windows.Point(defaultX, defaultY);
            }
        }

        /// <summary>
        /// Int defaults such as GetValue(n, "pos", 0, 0) select this System.Drawing.Point overload,
        /// while 0.0 defaults select the WPF one.
        /// </summary>
        public static System.Drawing.Point GetValue(System.Xml.XmlNode node, string attrName, int defaultX, int defaultY)
        {
            if (node == null) {return new System.Drawing.Point(defaultX, defaultY);}
            try
            {
                System.Xml.XmlNode attr = node.Attributes[attrName];
                if (attr != null) return Utils.ParsePoint(attr.Value, defaultX, defaultY);
                else return new System.Drawing.Point(defaultX, defaultY);
            }
            catch
            {
                return new System.Drawing.Point(defaultX, defaultY);
            }
        }
        /// <summary>
        /// A missing attribute reads as "", so an empty attrValue also matches the first node that
        /// lacks the attribute. A null list ends in the catch and returns null.
        /// </summary>
        public static System.Xml.XmlNode GetNode(System.Xml.XmlNodeList nodeList, string attrName, string attrValue)
        {
            try
            {
                foreach (System.Xml.XmlNode node in nodeList)
                {
                    if (GetValue(node, attrName, "") == attrValue) return node;
                }
            }
            catch
            {
                return null;
            }
            return null;
        }

        public static System.Xml.XmlNodeList GetChildNodes(System.Xml.XmlNode node)
        {
            try
            {
                return node.ChildNodes;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null both when node is null and when index has no child, so callers check a
        /// single failure value.
        /// </summary>
        public static System.Xml.XmlNode GetChildNode(System.Xml.XmlNode node, int index)
        {
            try
            {
                return node.ChildNodes[index];
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The document must start empty, because appending a second root element throws. The
        /// declaration is appended first so it comes before the settings root. Only
        /// TransparentVideo and Browser get extra defaults; any other name gets a bare settings
        /// element with the widget attribute.
        /// </summary>
        public static void makeBasicWidgetXML(System.Xml.XmlDocument emptyDoc, string widgetName)
        {
            XmlDeclaration xmldecl = emptyDoc.CreateXmlDeclaration("1.0", null, null);
            emptyDoc.AppendChild(xmldecl);

            XmlElement settings = emptyDoc.CreateElement("", "settings", "");
            emptyDoc.AppendChild(settings);
            settings.SetAttribute("widget", widgetName);

            if (widgetName == "TransparentVideo")
            {
                XmlElement config = emptyDoc.CreateElement("", "config", "");
                settings.AppendChild(config);
                config.SetAttribute("filename", "");
                config.SetAttribute("forcealpha", "true");
                config.SetAttribute("transitionpoint", "50");
            }

            if (widgetName == "Browser")
            {
                settings.SetAttribute("duration", "10000");
            }
        }
    }
}
