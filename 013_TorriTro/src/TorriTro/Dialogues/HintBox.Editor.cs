// =====================================================================================================
// Name: HintBox.Editor.cs
// Desc: The Advanced Editor's part of the shared HintBox (004_Text/src/Text/Dialogues/HintBox.xaml.cs,
//       built by MediaSelector.targets): after the box closes, the playlist or transition preset cell
//       that was asked about (or that holds the asked-about icon) is deselected. Taken from the editor's
//       own copy, HintBox.xaml.cs beside this file, which stays out of the build.
// =====================================================================================================

using System.Windows.Controls;
using BraraRia.Controls.General;
using TorriTro.Controls.Playlist;

namespace BraraRia.Dialogues
{
    public partial class HintBox
    {
        static partial void DeselectOwner(UserControl deselectControl)
        {
            object cell = (deselectControl is FileIcon icon) ? icon.owner : deselectControl;
            if (cell is PlaylistCellControl playlistCell)
            {
                playlistCell.deselect();
            }
            if (cell is CTransitionPresetsCellControl presetCell)
            {
                presetCell.deselect();
            }
        }
    }
}
