/*
 * Declares a callback that takes an XML element and returns a boolean.
 */
using System.Windows;
using System.Windows.Controls;

namespace Acquire
{
    public delegate bool GetNodeCallback(System.Xml.XmlElement node);
}
