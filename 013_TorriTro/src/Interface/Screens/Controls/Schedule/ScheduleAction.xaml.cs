/*
 * Fills a combo box with a "< No Change >" entry followed by each playlist name in the group, and
 * selects the first entry. A null group leaves only that entry.
 */
using BraraRia;
using BraraRia.Playlist;
using TorriTro.Editors;
using System.Windows;
using System.Windows.Controls;

namespace TorriTro.Controls.Schedule
{
    /// <summary>
    /// Interaction logic for ScheduleAction.xaml
    /// </summary>
    public partial class ScheduleAction : UserControl
    {
        public ScheduleAction(string groupName, CPlaylistGroup playlistGroup)
        {
            InitializeComponent();
            
            lblGroupName.Text = groupName;

            cbPlaylists.Items.Add("< No Change >");

            if(playlistGroup != null)
            {
                foreach (CPlaylist playlist in playlistGroup)
                {
                    cbPlaylists.Items.Add(playlist.name);
                }
            }

            // Index 0 is always "< No Change >", so playlist number i of the group sits at index i
            // + 1.
            cbPlaylists.SelectedIndex = 0;
        }

    }
}
