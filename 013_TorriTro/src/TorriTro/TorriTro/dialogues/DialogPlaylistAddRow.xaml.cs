/*
 * Modal dialog that offers a choice between adding a new row and taking rows from another playlist
 * of the same parent. The constructor fills a combo box with the "New Row" entry, a disabled
 * "Playlist..." header and one entry per eligible sibling playlist. It removes the header when no
 * sibling qualifies. After the dialog closes, isAddRowSelected and getSelected report the choice
 * by reading back the label text of the selected item.
 */
using BraraRia;
using BraraRia.Playlist;
using BraraRia.Shared;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace TorriTro.Dialogues
{
    /// <summary>
    /// Interaction logic for PlaylistAddRow.xaml
    /// </summary>
    public partial class DialogPlaylistAddRow : Window
    {
        /// <summary>
        /// The same caption builds the first entry and is later matched by isAddRowSelected, so
        /// changing it affects both.
        /// </summary>
        public static string NewRowText = "New Row";

        public DialogPlaylistAddRow(CPlaylist addToPlaylist, bool isPro)
        {
            InitializeComponent();

            CThemes.setTheme(this);

            lblPro.Visibility = isPro ? Visibility.Collapsed : Visibility.Visible;

            AddComboItem(NewRowText);

            // Header entry is disabled and padded so it reads as a group title rather than a
            // choice.
            ComboBoxItem playlist = AddComboItem("Playlist...", false, new double[] { 0, 3, 0, 3 });

            uint n = 0;
            foreach (CPlaylist dropFromPlaylist in addToPlaylist.parent)
            {
                // A sibling qualifies when it is a different object, is not a test-card playlist
                // and has the same sync setting as the target.
                if (!Object.ReferenceEquals(dropFromPlaylist, addToPlaylist) && dropFromPlaylist.type != CShared.PlaylistType.ptTestCards && dropFromPlaylist.enableSync == addToPlaylist.enableSync)
                {
                    // Sibling entries are selectable only for pro users; otherwise only "New Row"
                    // can be chosen.
                    AddComboItem(dropFromPlaylist.name,isPro);
                    n++;
                }
            }

            cbPlaylists.SelectedIndex = 0;

            // With no qualifying sibling, for example when this is the parent's only playlist, the
            // header is dropped and just "New Row" remains.
            if (n == 0)
            {
                cbPlaylists.Items.Remove(playlist);
            }
        }

        public ComboBoxItem AddComboItem(String content, bool enabled = true, double[] padding = null)
        {
            ComboBoxItem newPlaylist = new ComboBoxItem();

            Label lbl = new Label();

            lbl.Content = content;

            // When given, padding is read as left, top, right, bottom and must hold at least four
            // values.
            lbl.Padding = padding != null ? new Thickness(padding[0], padding[1], padding[2], padding[3]) : new Thickness(0, 0, 0, 0);

            newPlaylist.Content = lbl;
            newPlaylist.IsEnabled = enabled;
            // Hit testing follows the enabled flag, so disabled entries also ignore the mouse.
            newPlaylist.IsHitTestVisible = enabled;
            cbPlaylists.Items.Add(newPlaylist);
            return (newPlaylist);
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public bool isAddRowSelected()
        {
            ComboBoxItem selected = cbPlaylists.SelectedItem as ComboBoxItem;
            // The choice is recognised by its caption text, not by its position in the list.
            return (selected != null && ((selected.Content as Label).Content).ToString() == NewRowText);
        }

        public string getSelected()
        {
            ComboBoxItem selected = cbPlaylists.SelectedItem as ComboBoxItem;

            if (selected != null)
            {
                return ((selected.Content as Label).Content).ToString();
            }

            // Empty string when nothing is selected.
            return ("");
        }
    }
}
