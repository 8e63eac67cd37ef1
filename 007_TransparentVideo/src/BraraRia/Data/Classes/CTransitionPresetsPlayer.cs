/*
 * Reads the player's id attribute and turns each output child element into an output, in document
 * order. A null node yields an empty player whose id is "".
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using BraraRia.Configuration;

namespace BraraRia
{
    public class CTransitionPresetsPlayer : List<CTransitionPresetsOutput>
	{
        public string id = "";

        public CTransitionPresetsPlayer(System.Xml.XmlNode node)
		{
            if (node != null)
            {
                id = Acquire.XmlHelper.GetValue(node, "id", "");
                foreach (System.Xml.XmlNode itemNode in node.SelectNodes("output"))
                {
                    CTransitionPresetsOutput item = new CTransitionPresetsOutput(itemNode);
                    this.Add(item);
                }
            }
		}
	}
}
