/*
 * Builds a named group of presets from an XML node, making one preset for each preset child
 * element and giving each a reference back to this group. Name lookups and the uniqueness check
 * compare lowercase forms, so names that differ only in case count as the same.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using BraraRia.Configuration;

namespace BraraRia
{
    public partial class CTransitionPresetsGroup : List<CTransitionPresetsPreset>
	{
        public string name = "";

        public CTransitionPresetsGroup(System.Xml.XmlNode node)
		{
            if (node != null)
            {
                name = Acquire.XmlHelper.GetValue(node, "name", "");
                foreach (System.Xml.XmlNode presetNode in node.SelectNodes("preset"))
                {
                    CTransitionPresetsPreset preset = new CTransitionPresetsPreset(this, presetNode);
                    this.Add(preset);
                }
            }
		}

        public bool IsUniqueName(string name)
        {
            foreach (CTransitionPresetsPreset preset in this)
            {
                if (preset.name.ToLower() == name.ToLower())
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Counts up from 1 until a name is free. For example, if "Preset 1" and "preset 2" exist,
        /// it returns "Preset 3".
        /// </summary>
        public string GetUniquePresetName()
        {
            int i = 1;
            string nameStr;
            do
            {
                nameStr = "Preset " + (i++).ToString();
            } while (IsUniqueName(nameStr) == false);
            return nameStr;
        }

        /// <summary>
        /// Sorts with the default string comparer and keeps duplicate names.
        /// </summary>
        public List<string> GetSortedNamesList()
		{
            List<string> nameList = new List<string>();
            foreach (CTransitionPresetsPreset preset in this)
            {
                nameList.Add(preset.name);
            }
            nameList.Sort();
            return nameList;
		}

        public CTransitionPresetsPreset GetPreset(string name)
        {
            foreach (CTransitionPresetsPreset item in this)
            {
                if (item.name.ToLower() == name.ToLower())
                {
                    return item;
                }
            }
            return null;
        }
	}
}
