/*
 * Shows the playlist's total duration in the footer of a playlist editor, with its height taken
 * from the group's row height. The text is built at construction, and updatePlaylistDuration can
 * be called again to refresh it.
 */
using BraraRia;
using BraraRia.Classes;
using BraraRia.Configuration;
using BraraRia.Playlist;
using TorriTro.Editors;
using System;
using System.Windows;
using System.Windows.Controls;

namespace TorriTro.Controls.Playlist
{
    /// <summary>
    /// Interaction logic for PlaylistFooterRow.xaml
    /// </summary>
    public partial class PlaylistFooterRow : UserControl
    {
        public TorriTro.Editors.PlaylistEditor owner;

        public PlaylistFooterRow(TorriTro.Editors.PlaylistEditor _owner, CGroup group)
        {
            InitializeComponent();
            Width = Double.NaN;  // To stop us from creating a massive footer
            Height = group.cmsRowHeight;
            owner = _owner;

            updatePlaylistDuration();
        }

        public void updatePlaylistDuration()
        {
            // Starts as accurate and is passed by ref; GetPlaylistDuration can lower it to
            // approximate, and the note below is added only in that case.
            CConfigs.DurationPrecision durationPrecision = CConfigs.DurationPrecision.dpAccurate;

            long durationMs = owner.GetPlaylistDuration(ref durationPrecision);
            string durationStr = "Playlist Duration: " + Utils.durationString(durationMs);

            if (durationPrecision == CConfigs.DurationPrecision.dpApprox)
            {
                durationStr += " (approximate - could not get duration of all media)";
            }

            lblDuration.Content = durationStr;
        }

    }
}
