/*
 * Modal dialog that edits a playlist's name, default duration, repeat flag and sync flag, starting
 * from the constructor's arguments. It leaves the edited values in its controls and signals
 * acceptance through DialogResult. Characters listed in the configuration's illegal playlist set
 * are blocked as they are typed, and OK is refused while the name holds any character the platform
 * rejects in file names.
 */
using BraraRia;
using BraraRia.Configuration;
using BraraRia.Dialogues;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using IODirectory = System.IO.Path;

namespace TorriTro.Dialogues
{
    /// <summary>
    /// Interaction logic for PlaylistAdd.xaml
    /// </summary>
    public partial class DialogAddPlaylist : Window
    {
        public DialogAddPlaylist(String title, String name, int defaultDuration, bool repeatMedia, bool enableSync, string syncPlayerId, int playerCount, bool isPro)
        {
            InitializeComponent();

            CThemes.setTheme(this);

            this.Title = title;
            edName.Text = name;

            // Durations below 1 are not accepted, so a playlist default can never be zero.
            neDefaultDuration.SetRange(1, 999999);
            neDefaultDuration.SetValue(defaultDuration);

            cbRepeatMedia.IsChecked = repeatMedia;

            cbEnableSync.IsChecked = enableSync;
            // Only pro users can toggle sync; for others the checkbox keeps its passed value and
            // the pro label is shown instead.
            cbEnableSync.IsEnabled = isPro;
            lblEnableSyncPro.Visibility = isPro ? Visibility.Collapsed : Visibility.Visible;
            // The reason text is picked before visibility is decided: one player or fewer gives
            // the shortage message, otherwise the missing-master message.
            if (playerCount <= 1)
            {
                tbSyncDisabled.Text = "Synchronisation not available because there are not enough players.";
            }
            else
            {
                tbSyncDisabled.Text = "Synchronisation not available because there is no master player.";
            }
            // Sync needs more than one player and a sync player id; for example, 3 players with an
            // empty id collapse the row and show the "no master player" text.
            spEnableSync.Visibility = playerCount <= 1 || String.IsNullOrEmpty(syncPlayerId) ? Visibility.Collapsed : Visibility.Visible;
            // Exactly one of the sync row and the explanation is visible at any time.
            tbSyncDisabled.Visibility = spEnableSync.Visibility == Visibility.Collapsed ? Visibility.Visible : Visibility.Collapsed;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Checks the whole final name rather than single keystrokes, against the platform's
            // invalid file name set rather than the configured list.
            if (edName.Text.IndexOfAny(IODirectory.GetInvalidFileNameChars()) != -1)
            {
                HintBox.Show("Name can not indlude these characters: " + "<" + ">" + ":" + "\"" + "/" + "\\" + "|" + "?" + "*",
                                     "Warning",
                                     MessageBoxButton.OK,
                                     MessageBoxImage.Warning);
                return;
            }
            DialogResult = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult stays unset here, so ShowDialog reports false.
            Close();
        }

        private void edName_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Black out illigal characters for files
            if (e.Text.IndexOfAny(CConfigs.IllegalPlaylistCharacters.ToCharArray()) != -1)
            { 
                // Marking the event handled stops the typed text from reaching the box.
                e.Handled = true;
            }
        }
    }
}
