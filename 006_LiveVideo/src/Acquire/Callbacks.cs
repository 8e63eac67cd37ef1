/*
 * Declares a callback type that receives an XML element and returns a Boolean.
 */
using System;
using System.Xml;

namespace Acquire
{
    public delegate Boolean GetNodeCallback(XmlElement node);
}
