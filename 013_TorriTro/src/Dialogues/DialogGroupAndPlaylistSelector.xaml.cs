/*
 * A selection dialog in which the caller fills the group list with PopulateGroupsCombo, shows the
 * window, and then reads GetSelectedGroup and GetSelectedPlaylist once DialogResult is true.
 * Choosing a group fills the playlist list with that group's playlists and preselects the first
 * one.
 */
using BraraRia;
using BraraRia.Playlist;
using System.Windows;
using System.Windows.Controls;

namespace TorriTro.Dialogues;

public partial class DialogGroupAndPlaylistSelector : Window
{
    public DialogGroupAndPlaylistSelector(string title, string prompt, string OKText = "OK", string OKIcon = "", string CancelText = "Cancel")
    {
        InitializeComponent();
        CThemes.setTheme(this);

        Title = title;
        lblPrompt.Content = prompt;
        btnOKText.Text = OKText;
        btnOKIcon.Text = OKIcon;
        // Collapsing the icon when it is empty means it takes up no space beside the button text.
        btnOKIcon.Visibility = string.IsNullOrEmpty(OKIcon) ? Visibility.Collapsed : Visibility.Visible;
        btnCancel.Content = CancelText;
    }

	private void btnOK_Click(object sender, RoutedEventArgs e)
	{
		DialogResult = true;
		Close();
	}

	private void btnCancel_Click(object sender, RoutedEventArgs e)
	{
		// DialogResult stays unset here, so ShowDialog returns false.
		Close();
	}

    public void PopulateGroupsCombo(CPlaylistGroups playlistGroups)
    {
        cbGroups.ItemsSource = playlistGroups;

        if (cbGroups.Items.Count > 0)
        {
            // Setting this raises cbGroups_SelectionChanged, so the playlist list is filled as
            // well.
            cbGroups.SelectedIndex = 0;
        }
    }

    public CPlaylistGroup GetSelectedGroup()
    {
        if (cbGroups.Items.Count <= 0) return null;

        CPlaylistGroup? playlistGroup = cbGroups.SelectedItem as CPlaylistGroup;
        return playlistGroup;
    }

    public CPlaylist GetSelectedPlaylist()
    {
        if (cbPlaylists.Items.Count <= 0) return null;

        CPlaylist? playlist = cbPlaylists.SelectedItem as CPlaylist;
        return playlist;
    }

    private void cbGroups_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        CPlaylistGroup? playlistGroup = GetSelectedGroup();
        if (playlistGroup != null)
        {
            // The group itself is the item source, so its playlists become the choices.
            cbPlaylists.ItemsSource = playlistGroup;

            if (cbPlaylists.Items.Count > 0)
            {
                cbPlaylists.SelectedIndex = 0;
            }
        }
        else
        {
            cbPlaylists.Items.Clear();
        }
    }
}
