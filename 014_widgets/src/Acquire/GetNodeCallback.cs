/*
 * Declares a callback type that takes an XML element and returns a boolean.
 */
using System.Xml;
using System.Xml.XPath;

namespace Acquire
{
    public delegate bool GetNodeCallback(XmlElement node);

}
