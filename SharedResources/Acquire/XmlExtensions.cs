// =====================================================================================================
// Name: XmlExtensions.cs
// Desc: node.GetValue(attribute, default) as a call on the node itself; hands on to XmlHelper.GetValue.
// =====================================================================================================

using System.Xml;

namespace Acquire
{
    /// <summary>
    /// Lets a node read an attribute through GetValue called on the node itself, with a string, int
    /// or bool default that chooses the overload. Each overload hands straight on to
    /// XmlHelper.GetValue, so missing and unparsable attributes behave as they do there.
    /// </summary>
    public static class XmlExtensions
    {
        public static string GetValue(this XmlNode node, string attrName, string defaultValue)
        {
            return XmlHelper.GetValue(node, attrName, defaultValue);
        }

        public static int GetValue(this XmlNode node, string attrName, int defaultValue)
        {
            return XmlHelper.GetValue(node, attrName, defaultValue);
        }

        public static bool GetValue(this XmlNode node, string attrName, bool defaultValue)
        {
            return XmlHelper.GetValue(node, attrName, defaultValue);
        }
    }
}
