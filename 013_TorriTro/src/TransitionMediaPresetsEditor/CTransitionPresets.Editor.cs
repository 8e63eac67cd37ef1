// =====================================================================================================
// Name: CTransitionPresets.Editor.cs
// Desc: The Advanced Editor's parts of the transition media presets (007_TransparentVideo/src/BraraRia/
//       Data/Classes): a group's presets are added for the group's players and outputs, and reordered;
//       a preset's output is made for an output of groups.xml.
// =====================================================================================================

using System.IO;
using BraraRia.Classes;
using BraraRia.Configuration;

namespace BraraRia
{
    public partial class CTransitionPresetsGroup
    {
        // =================================================================================================
        //! Adds a preset with an output for each output of the group's players, each showing the file
        //! (or none), after the given preset (null: at the end). An empty name is taken from the file.
        //! Returns the new preset's index.
        // =================================================================================================
        public int AddPreset(CGroup group, CTransitionPresetsPreset after, string presetName, string fileName)
        {
            if (string.IsNullOrEmpty(presetName))
            {
                presetName = Path.GetFileNameWithoutExtension(fileName ?? "");
            }
            if (string.IsNullOrEmpty(presetName) || !IsUniqueName(presetName))
            {
                presetName = GetUniquePresetName();
            }
            CTransitionPresetsPreset preset = new CTransitionPresetsPreset(this, null);
            preset.name = presetName;
            foreach (CGroupPlayer groupPlayer in group)
            {
                CTransitionPresetsPlayer player = new CTransitionPresetsPlayer(null);
                player.id = groupPlayer.id;
                foreach (CGroupOutput groupOutput in groupPlayer)
                {
                    player.Add(new CTransitionPresetsOutput(groupOutput, string.IsNullOrEmpty(fileName) ? CConfigs.DropMediaHere : fileName));
                }
                preset.Add(player);
            }
            int index = (after == null || !Contains(after)) ? Count : IndexOf(after) + 1;
            Insert(index, preset);
            return index;
        }

        // One place up or down
        public void MovePreset(CTransitionPresetsPreset preset, bool up)
        {
            int index = IndexOf(preset);
            int newIndex = up ? index - 1 : index + 1;
            if (index > -1 && newIndex > -1 && newIndex < Count)
            {
                RemoveAt(index);
                Insert(newIndex, preset);
            }
        }

        // Next to another preset: above or below it
        public void MovePreset(CTransitionPresetsPreset preset, CTransitionPresetsPreset to, bool insertAbove)
        {
            if (preset == to || !Contains(preset) || !Contains(to))
            {
                return;
            }
            Remove(preset);
            Insert(IndexOf(to) + (insertAbove ? 0 : 1), preset);
        }
    }

    public partial class CTransitionPresetsOutput
    {
        // An output named as the group's output; "Drop media here" stands for no media
        public CTransitionPresetsOutput(CGroupOutput groupOutput, string fileName)
        {
            name = groupOutput.name;
            filename = (fileName == CConfigs.DropMediaHere) ? "" : fileName;
        }
    }
}
