/*
 * Callback type taking an XmlElement and returning a bool.
 */
using System.Xml;

namespace Acquire
{
    public delegate bool GetNodeCallback(XmlElement node);
}
