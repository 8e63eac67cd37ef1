/*
 * Modal dialog that asks the user to pick one player of a group, with a caller-supplied title,
 * prompt and button captions. PopulatePlayersCombo binds the combo box to the group and preselects
 * the first entry. After the dialog closes, GetSelected returns the chosen player, and
 * DialogResult is true only when OK was pressed.
 */
using BraraRia;
using BraraRia.Classes;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TorriTro.Dialogues
{
    /// <summary>
    /// Interaction logic for PlayerSelector.xaml
    /// </summary>
    public partial class DialogPlayerSelector : Window
    {
        public DialogPlayerSelector(String title, String prompt, String OKText = "OK", String OKIcon = "", string CancelText = "Cancel")
        {
            InitializeComponent();

            CThemes.setTheme(this);

            this.Title = title;
            lblPrompt.Content = prompt;
            btnOKText.Text    = OKText;
            btnOKIcon.Text    = OKIcon;
            // The icon element is collapsed when no icon text is given, so the OK button shows
            // only its caption.
            btnOKIcon.Visibility = String.IsNullOrEmpty(OKIcon) ? Visibility.Collapsed : Visibility.Visible;
            btnCancel.Content = CancelText;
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

        public void PopulatePlayersCombo(CGroup group)
        {
            // The group itself is the items source, so the combo box lists exactly what
            // enumerating the group yields.
            cbPlayers.ItemsSource = group;

            if (cbPlayers.Items.Count > 0)
            {
                cbPlayers.SelectedIndex = 0;
            }
        }

        public CGroupPlayer GetSelected()
        {
             // Returns null when the group is empty or the combo box was never populated.
             if (cbPlayers.Items.Count <= 0)
            {
                return null;
            }

            // The as-cast also yields null if the selected item is not a CGroupPlayer.
            return cbPlayers.SelectedItem as CGroupPlayer;
        }
    }
}
