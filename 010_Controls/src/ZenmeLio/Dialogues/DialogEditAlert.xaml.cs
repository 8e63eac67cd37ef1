/*
 * Edits an alert held in alertData, a copy of the one passed in, so nothing reaches the original
 * unless the caller takes alertData after OK. The ignoreChanges flag is raised while controls are
 * filled in code, so the selection and text handlers only react to the user. Selecting a message
 * row flows through messageToControls into populateTargetMessages and then setEnablements. Each
 * message's text is either a preset's name, when a preset is chosen, or its own custom text. In
 * the message combo the last entry always means custom, and only then is the text box editable.
 */
using System.Windows;
using System.Windows.Controls;
using BraraRia;
using BraraRia.Configuration;
using TorriTro.Classes.Network;
using ZenmeLio.Data;

namespace TorriTro.Dialogues
{
    /// <summary>
    /// Edits one of a player's network alerts: what it is about, which of the player's main and backup it
    /// watches, and the messages it sends, each to a network target, a preset message of the target's
    /// (kept by name) or a message of its own. Works on a copy, alertData.
    /// </summary>
    public partial class DialogEditAlert : Window
    {
        /// <summary>
        /// Always added last to cbMessages, so index Items.Count - 1 means the custom choice
        /// throughout this class.
        /// </summary>
        private const string CustomMessage = "Custom...";

        /// <summary>
        /// Public so the caller can read the edited alert after the dialog closes.
        /// </summary>
        public CNetworkAlertData alertData;
        private AlertsManager alertsManager;
        private bool ignoreChanges;

        public DialogEditAlert(AlertsManager _alertsManager, CNetworkAlertData existing, string title)
        {
            InitializeComponent();
            CThemes.setTheme(this);
            FontFamily = CConfigs.defaultFont;
            Title = title;

            alertsManager = _alertsManager;
            alertData = (existing != null) ? new CNetworkAlertData(existing) : new CNetworkAlertData();

            ignoreChanges = true;
            foreach (string name in AlertTypes.AlertNames)
            {
                cbAlert.Items.Add(name);
            }
            foreach (string name in AlertTypes.PlayerNames)
            {
                cbPlayer.Items.Add(name);
            }
            foreach (AlertNetworkTarget target in alertsManager.networkTargets.networkTargets)
            {
                cbTargets.Items.Add(target.name);
            }
            // The enum values are used as combo indexes, so AlertNames and PlayerNames must list
            // names in enum order.
            cbAlert.SelectedIndex = (int)alertData.settings.alertType;
            cbPlayer.SelectedIndex = (int)alertData.settings.playerType;
            ignoreChanges = false;

            populateMessages(0);
        }

        private CNetworkAlertMessage selectedMessage()
        {
            // lbMessages rows are kept in the same order as alertData.settings, so the row index
            // is the message index.
            return lbMessages.SelectedIndex >= 0 ? alertData.settings[lbMessages.SelectedIndex] : null;
        }

        private void populateMessages(int select)
        {
            ignoreChanges = true;
            lbMessages.Items.Clear();
            foreach (CNetworkAlertMessage message in alertData.settings)
            {
                lbMessages.Items.Add(message.targetName + ": " + message.message);
            }
            // Clamps the wanted row: with no messages this gives -1 and no selection; deleting the
            // third of three (index 2) selects the new last row, 1.
            lbMessages.SelectedIndex = System.Math.Min(select, alertData.settings.Count - 1);
            ignoreChanges = false;
            messageToControls();
        }

        private void refreshMessageLine()
        {
            CNetworkAlertMessage message = selectedMessage();
            int index = lbMessages.SelectedIndex;
            ignoreChanges = true;
            // Replacing the item text can drop the selection, so it is reselected with handlers
            // muted.
            lbMessages.Items[index] = message.targetName + ": " + message.message;
            lbMessages.SelectedIndex = index;
            ignoreChanges = false;
            setEnablements();
        }

        private void messageToControls()
        {
            CNetworkAlertMessage message = selectedMessage();
            ignoreChanges = true;
            cbTargets.SelectedItem = message?.targetName;
            ignoreChanges = false;
            populateTargetMessages();
        }

        // The selected target's preset messages and "Custom...", the message's own text.
        private void populateTargetMessages()
        {
            CNetworkAlertMessage message = selectedMessage();
            // Returns null when no target is selected or the name is not found, leaving only the
            // custom entry.
            AlertNetworkTarget target = alertsManager.networkTargets.GetNetworkTaget((string)cbTargets.SelectedItem);
            ignoreChanges = true;
            cbMessages.Items.Clear();
            if (target != null)
            {
                foreach (AlertNetworkMessage preset in target.presetMessages)
                {
                    cbMessages.Items.Add(preset.name);
                }
            }
            cbMessages.Items.Add(CustomMessage);
            // A message whose text is not one of this target's preset names (custom text or empty)
            // selects nothing, so the next step falls back to custom.
            cbMessages.SelectedItem = message?.message;
            if (cbMessages.SelectedItem == null)
            {
                cbMessages.SelectedIndex = cbMessages.Items.Count - 1;
            }
            AlertNetworkMessage selectedPreset = target?.presetMessages.Find(q => q.name == (string)cbMessages.SelectedItem);
            // A preset shows its stored text; custom shows the message's own text, or empty for
            // none.
            tbMessage.Text = (selectedPreset != null) ? selectedPreset.message : (message?.message ?? "");
            ignoreChanges = false;
            setEnablements();
        }

        private void setEnablements()
        {
            bool anyMessage = (selectedMessage() != null);
            cbTargets.IsEnabled = anyMessage;
            cbMessages.IsEnabled = anyMessage;
            tbMessage.IsEnabled = anyMessage && (cbMessages.SelectedIndex == cbMessages.Items.Count - 1);
            btnDelete.IsEnabled = anyMessage;
            // OK needs at least one message, and every message must have a target.
            btnOK.IsEnabled = alertData.settings.Count > 0 && alertData.settings.TrueForAll(q => !string.IsNullOrEmpty(q.targetName));
        }

        private void cbAlert_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!ignoreChanges)
            {
                // Both values are read from their combos together, so the stored alert and player
                // types always match what is shown.
                alertData.settings.alertType = (AlertTypes.Alert)cbAlert.SelectedIndex;
                alertData.settings.playerType = (AlertTypes.Player)cbPlayer.SelectedIndex;
            }
        }

        private void lbMessages_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!ignoreChanges)
            {
                messageToControls();
            }
        }

        private void cbTargets_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CNetworkAlertMessage message = selectedMessage();
            if (!ignoreChanges && message != null)
            {
                message.targetName = (string)cbTargets.SelectedItem;
                // Presets are reloaded from the new target; the message text stays, so if it is
                // not one of the new target's preset names the custom entry is selected.
                populateTargetMessages();
                refreshMessageLine();
            }
        }

        private void cbMessages_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CNetworkAlertMessage message = selectedMessage();
            if (!ignoreChanges && message != null)
            {
                AlertNetworkTarget target = alertsManager.networkTargets.GetNetworkTaget(message.targetName);
                AlertNetworkMessage preset = target?.presetMessages.Find(q => q.name == (string)cbMessages.SelectedItem);
                // Choosing a preset stores its name, not its text; choosing custom clears both the
                // stored text and the box, so the user starts typing from empty.
                message.message = (preset != null) ? preset.name : "";
                ignoreChanges = true;
                tbMessage.Text = (preset != null) ? preset.message : "";
                ignoreChanges = false;
                refreshMessageLine();
            }
        }

        private void tbMessage_TextChanged(object sender, TextChangedEventArgs e)
        {
            CNetworkAlertMessage message = selectedMessage();
            // Typing is stored only while the custom entry is selected.
            if (!ignoreChanges && message != null && cbMessages.SelectedIndex == cbMessages.Items.Count - 1)
            {
                message.message = tbMessage.Text;
                refreshMessageLine();
            }
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            CNetworkAlertMessage message = new CNetworkAlertMessage();
            // A new message starts on the first target; with no targets it has none, which keeps
            // OK disabled.
            if (cbTargets.Items.Count > 0)
            {
                message.targetName = (string)cbTargets.Items[0];
            }
            alertData.settings.Add(message);
            // Rebuilds the list with the new last row selected.
            populateMessages(alertData.settings.Count - 1);
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            int index = lbMessages.SelectedIndex;
            if (index >= 0)
            {
                alertData.settings.RemoveAt(index);
                // Reselects the same position, clamped to the shortened list.
                populateMessages(index);
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
