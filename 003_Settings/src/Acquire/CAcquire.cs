/*
 * Declares a callback delegate that receives an XML element and returns a bool.
 */
using BraraRia.Configuration;
using System.Net.Sockets;
using System.Xml;

namespace Acquire
{
	public delegate bool GetNodeCallback(XmlElement node);
}
