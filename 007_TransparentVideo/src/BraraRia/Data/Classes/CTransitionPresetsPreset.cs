/*
 * Represents one preset as the list of its players, built from the player child elements of an XML
 * node, with a reference to the owning group. Lookups walk players and their outputs in document
 * order and return the first match or null. hasMedia checks whether any output names a file that
 * exists on disk.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using BraraRia.Configuration;

namespace BraraRia
{
    public class CTransitionPresetsPreset : List<CTransitionPresetsPlayer>
	{
        public string name = "";
        public CTransitionPresetsGroup parent;

        public CTransitionPresetsPreset(CTransitionPresetsGroup _parent, System.Xml.XmlNode node)
        {
            parent = _parent;
            if (node != null)
            {
                name = Acquire.XmlHelper.GetValue(node, "name", "");
                foreach (System.Xml.XmlNode itemNode in node.SelectNodes("player"))
                {
                    CTransitionPresetsPlayer item = new CTransitionPresetsPlayer(itemNode);
                    this.Add(item);
                }
            }
        }

        /// <summary>
        /// Unlike the group's name lookups, ids are compared with exact case.
        /// </summary>
        public CTransitionPresetsPlayer GetPlayer(string id)
        {
            foreach (CTransitionPresetsPlayer item in this)
            {
                if (item.id == id)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Every player with a matching id is scanned, so if two players share an id, the second is
        /// still searched when the first lacks outputName.
        /// </summary>
        public CTransitionPresetsOutput GetOutput(string playerId, string outputName)
        {
            foreach (CTransitionPresetsPlayer item in this)
            {
                if (playerId == item.id)
                {
                    foreach (CTransitionPresetsOutput output in item)
                    {
                        if (outputName == output.name)
                        {
                            return output;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// An output counts only if its filename is non-empty, differs from CConfigs.DropMediaHere,
        /// and exists when appended to a directory: the widgets directory for widget configs, the
        /// media directory otherwise. The first such file returns true.
        /// </summary>
        public bool hasMedia()
        {
            foreach (CTransitionPresetsPlayer presetPlayer in this)
            {
                foreach (CTransitionPresetsOutput output in presetPlayer)
                {
                    if (!string.IsNullOrEmpty(output.filename) && output.filename != Configuration.CConfigs.DropMediaHere)
                    {
                        string dir = (Utils.IsWidgetConfig(output.filename) ? CConfigs.projectWidgetsDir : CConfigs.projectMediaDir);
                        if (File.Exists(dir + output.filename))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
	}
}
