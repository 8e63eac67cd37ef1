/*
 * Declares a delegate type that takes an XML element and returns a bool.
 */
namespace Acquire
{
    public delegate bool GetNodeCallback(System.Xml.XmlElement node);
}
