/*
 * Fills name and filename from the node's attributes. The transition file names and duration keep
 * the base defaults, and a null node leaves every field empty.
 */
using System.Windows.Forms;
using System.Xml;
using BraraRia.Configuration;

namespace BraraRia
{
    public partial class CTransitionPresetsOutput : COutputBase
	{
        public CTransitionPresetsOutput(System.Xml.XmlNode node)
        {
            if (node != null)
            {
                name = Acquire.XmlHelper.GetValue(node, "name", "");
                filename = Acquire.XmlHelper.GetValue(node, "filename", "");
            }
        }
	}
}
