/*
 * Reads typed values out of XML nodes and their attributes, and builds a starting settings
 * document for a widget. Each reader returns the caller's default when the node is null, the
 * attribute is missing, or reading or converting throws, so callers never need their own error
 * handling. The node lookups follow the same pattern and return null instead of throwing. GetNode
 * uses the string reader, so a missing attribute compares as an empty string there.
 */
using System;
using System.Xml;
using System.Windows;  
using System.Windows.Controls;

namespace Acquire
{
    public class XmlHelper
    {
        /// <summary>
        /// Returns the node's whole InnerText, which includes the text of all descendants, not one
        /// attribute.
        /// </summary>
        static public string GetValue(XmlNode node, string defaultValue)
        {
            if (node == null)
                return defaultValue;
            try
            {
                return node.InnerText;
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Reads a raw attribute string. If the node has no attribute collection, as with
        /// non-element nodes where Attributes is null, the indexer throws and the catch returns the
        /// default.
        /// </summary>
        static public string GetValue(XmlNode node, string attrName, string defaultValue)
        {
            if (node == null)
                return defaultValue;
            try
            {
                XmlNode attribute = node.Attributes[attrName];
                if (attribute != null)
                    return attribute.Value;
                return defaultValue;
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Converts with XmlConvert, which uses XML invariant rules. For example, "42" gives 42,
        /// while "4.2", "abc" or a value beyond Int32 range throws and falls through to
        /// defaultValue.
        /// </summary>
        static public Int32 GetValue(XmlNode node, string attrName, Int32 defaultValue)
        {
            if (node == null)
                return defaultValue;
            try
            {
                XmlNode attribute = node.Attributes[attrName];
                if (attribute != null)
                    return XmlConvert.ToInt32(attribute.Value);
                return defaultValue;
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        static public double GetValue(XmlNode node, string attrName, double defaultValue)
        {
            if (node == null)
                return defaultValue;
            try
            {
                XmlNode attribute = node.Attributes[attrName];
                if (attribute != null)
                    return XmlConvert.ToDouble(attribute.Value);
                return defaultValue;
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// XmlConvert.ToBoolean accepts only "true", "false", "1" and "0" (surrounding whitespace
        /// allowed). "True" or "yes" throw, so defaultValue is returned.
        /// </summary>
        static public bool GetValue(XmlNode node, string attrName, bool defaultValue)
        {
            if (node == null)
                return defaultValue;
            try
            {
                XmlNode attribute = node.Attributes[attrName];
                if (attribute != null)
                    return XmlConvert.ToBoolean(attribute.Value);
                return defaultValue;
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// WPF Point overload: the defaults become the point when the node or attribute is absent
        /// or anything throws. Parsing of a present value is left to Utils.ParsePoint.
        /// </summary>
        static public Point GetValue(XmlNode node, string attrName, double defaultX, double defaultY)
        {
            if (node == null)
                return new Point(defaultX, defaultY);
            try
            {
                XmlNode attribute = node.Attributes[attrName];
                if (attribute != null)
                    return Utils.ParsePoint(attribute.Value, defaultX, defaultY);
                return new Point(defaultX, defaultY);
            }
            catch (Exception)
            {
                return new Point(defaultX, defaultY);
            }
        }

        /// <summary>
        /// Integer System.Drawing.Point counterpart of the WPF overload. Overload resolution picks
        /// this one only when both defaults are Int32.
        /// </summary>
        static public System.Drawing.Point GetValue(XmlNode node, string attrName, Int32 defaultX, Int32 defaultY)
        {
            if (node == null)
                return new System.Drawing.Point(defaultX, defaultY);
            try
            {
                XmlNode attribute = node.Attributes[attrName];
                if (attribute != null)
                    return Utils.ParsePoint(attribute.Value, defaultX, defaultY);
                return new System.Drawing.Point(defaultX, defaultY);
            }
            catch (Exception)
            {
                return new System.Drawing.Point(defaultX, defaultY);
            }
        }

        /// <summary>
        /// Returns the first node in list order whose attrName attribute equals attrValue, or null.
        /// Because a missing attribute reads as "", passing attrValue "" matches the first node
        /// lacking the attribute, and a null nodeList throws inside the try and returns null.
        /// </summary>
        static public System.Xml.XmlNode GetNode(XmlNodeList nodeList, string attrName, string attrValue)
        {
            try
            {
                foreach (System.Xml.XmlNode node in nodeList)
                {
                    if (GetValue(node, attrName, "") == attrValue)
                        return node;
                }
            }
            catch (Exception)
            {
                return null;
            }
            return null;
        }

        /// <summary>
        /// Returns null instead of throwing when node is null.
        /// </summary>
        public static System.Xml.XmlNodeList GetChildNodes(System.Xml.XmlNode node)
        {
            try
            {
                return (node.ChildNodes);
            }
            catch(Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// A null node, or an index outside the list, gives null instead of an exception.
        /// </summary>
        public static System.Xml.XmlNode GetChildNode(System.Xml.XmlNode node, int index)
        {
            try
            {
                return (node.ChildNodes[index]);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes a declaration and a "settings" root into emptyDoc. The document must have no root
        /// yet, since XmlDocument allows only one document element and a second AppendChild of an
        /// element would throw.
        /// </summary>
        public static void makeBasicWidgetXML(System.Xml.XmlDocument emptyDoc, string widgetName)
        {
            System.Xml.XmlDeclaration xmldecl;
            xmldecl = emptyDoc.CreateXmlDeclaration("1.0", null, null);
            emptyDoc.AppendChild(xmldecl);

            // <settings widget="HTMLText">
            // <config textFileName="texts/HTMLText/HTMLText_part1.html"/>
            // <setting... />
            // </settings>

            System.Xml.XmlElement xdRoot = emptyDoc.CreateElement("settings");
            emptyDoc.AppendChild(xdRoot);
            xdRoot.SetAttribute("widget", widgetName);

            // Only these two widget names get extra defaults. Any other name yields the bare root
            // with just its widget attribute.
            if (widgetName == "TransparentVideo")
            {
                System.Xml.XmlElement xdConfig = emptyDoc.CreateElement("config");
                xdRoot.AppendChild(xdConfig);
                xdConfig.SetAttribute("filename", "");
                xdConfig.SetAttribute("forcealpha", "true");
                xdConfig.SetAttribute("transitionpoint", "50");
            }

            if (widgetName == "Browser")
            {
                xdRoot.SetAttribute("duration", "10000");
            }
        }

    }
}
