/*
 * Modal dialog that edits a row's network message: which configured network target it goes to and
 * what it sends. Targets come from the settings reached through the row's parent chain. Each
 * target's named messages fill a second combo box, followed by a final "Custom..." entry that
 * enables free-text editing. The ignoreChanges flag silences the selection handlers while the
 * constructor sets up both combo boxes. OK writes the target name and message back into the passed
 * message object, while Cancel leaves it untouched.
 */
using BraraRia;
using BraraRia.Playlist;
using System;
using System.Windows;
using System.Windows.Controls;

namespace TorriTro.Dialogues
{
    /// <summary>
    /// Interaction logic for NetworkMessageSelector.xaml
    /// </summary>
    public partial class DialogSelectNetworkMessage : Window
    {
        private CRow row;               // Row that the editor is currently refering to
        /// <summary>
        /// Object edited in place; only OK writes to it.
        /// </summary>
        private CRowNetworkMessage networkMessage;
        private bool ignoreChanges;   // Set to ignore combo and edit box changes

        public DialogSelectNetworkMessage(CRow _row, CRowNetworkMessage _networkMessage, String title)
        {
            InitializeComponent();

            // Raised before any combo box is touched, so that binding and preselecting do not fire
            // the handlers midway through setup.
            ignoreChanges = true;

            CThemes.setTheme(this);
            
            row = _row;

            networkMessage = _networkMessage;

            this.Title = title;

            cbTargets.ItemsSource = null;
            cbTargets.ItemsSource = row.parent.parent.settings.networkTargetSettings;

            // Targets are matched by name; when none matches, the first target is used instead.
            cbTargets.SelectedItem = row.parent.parent.settings.networkTargetSettings.Find(q => q.name == networkMessage.targetName);
            if (cbTargets.SelectedItem == null)
            {
                cbTargets.SelectedIndex = 0;
            }

            // Order matters: the messages depend on the chosen target, the text box on the chosen
            // message, and the enablements on both.
            populateTargetMessages();

            setMessageBox();
            
            setEnablements();

            ignoreChanges = false;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            GroupNetworkTargetSettings target = (GroupNetworkTargetSettings)cbTargets.SelectedItem;
            if (target != null)
            {
                networkMessage.targetName = target.name;
            }

            // When a target exists, the last entry is always "Custom...", so its index marks free
            // text.
            if (cbMessages.SelectedIndex == cbMessages.Items.Count-1)
            {
                // Custom message has been selected so set new message
                networkMessage.message = tbMessage.Text;
            }
            else
            {
                // A predefined choice stores the message's name, not its text;
                // populateTargetMessages later matches the stored value against these names.
                string message = (string)cbMessages.SelectedItem;
                if (message != null)
                {
                    networkMessage.message = message;
                }
            }

            DialogResult = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void populateTargetMessages()
        {
            GroupNetworkTargetSettings target = (GroupNetworkTargetSettings)cbTargets.SelectedItem;

            cbMessages.Items.Clear();

            if (target != null)
            {
                foreach (GroupNetworkTargetMessage msg in target.messages)
                {
                    cbMessages.Items.Add(msg.name);
                }

                cbMessages.Items.Add("Custom...");

                // A stored value that is not one of the target's names, such as custom text,
                // leaves nothing selected, so "Custom..." is chosen.
                cbMessages.SelectedItem = networkMessage.message;
                if (cbMessages.SelectedItem == null)
                {
                    cbMessages.SelectedIndex = cbMessages.Items.Count - 1;
                }
            }
        }

        private void setMessageBox()
        {
            GroupNetworkTargetSettings target = (GroupNetworkTargetSettings)cbTargets.SelectedItem;
            if (target != null)
            {
                string message = (string)cbMessages.SelectedItem;
                if (message != null)
                {
                    // A named message shows its text; with "Custom..." selected, no name matches
                    // and the currently stored message is shown instead.
                    GroupNetworkTargetMessage msg = target.messages.Find(q => q.name == message);
                    if (msg != null)
                    {
                        tbMessage.Text = msg.message;
                    }
                    else
                    {
                        tbMessage.Text = networkMessage.message;
                    }
                }
            }

            setEnablements();
        }

        private void cbTargets_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!ignoreChanges)
            {
                // With ignoreChanges false, clearing and reselecting messages inside
                // populateTargetMessages also runs cbMessages_SelectionChanged, which refreshes
                // the text box.
                populateTargetMessages();

                setEnablements();
            }
        }

        private void cbMessages_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!ignoreChanges)
            {
                setMessageBox();

                // Switching to "Custom..." after setup starts from an empty box, overwriting the
                // stored text that setMessageBox just put there.
                if (cbMessages.SelectedIndex == cbMessages.Items.Count - 1)
                {
                    tbMessage.Text = "";
                }

                setEnablements();
            }
        }

        private void setEnablements()
        {
            // OK requires both a target and a message entry to be selected.
            btnOK.IsEnabled = ((GroupNetworkTargetSettings)cbTargets.SelectedItem != null &&
                               (string)cbMessages.SelectedItem != null);

            // The text box is editable only for the "Custom..." entry and then takes focus for
            // typing.
            tbMessage.IsEnabled = (cbMessages.SelectedIndex == cbMessages.Items.Count - 1);
            if (tbMessage.IsEnabled)
            {
                tbMessage.Focus();
            }
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Menu items are told apart by Name; each inserts a percent-encoded control-character
            // escape as literal text at the caret.
            if ((sender as MenuItem).Name == "InsertCR")
            {
                tbMessage.Text = tbMessage.Text.Insert(tbMessage.CaretIndex, "%0D");
            }
            if ((sender as MenuItem).Name == "InsertLF")
            {
                tbMessage.Text = tbMessage.Text.Insert(tbMessage.CaretIndex, "%0A");
            }
            if ((sender as MenuItem).Name == "InsertTab")
            {
                tbMessage.Text = tbMessage.Text.Insert(tbMessage.CaretIndex, "%09");
            }
        }
    }
}
