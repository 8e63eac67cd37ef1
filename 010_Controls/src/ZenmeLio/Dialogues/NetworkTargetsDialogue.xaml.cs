/*
 * Edits network targets and their preset messages on deep field-by-field copies, so nothing
 * reaches the alerts manager until OK. Changing the target selection cascades through
 * targetToControls, populateMessages and messageToControls, ending in setEnablements, which
 * validates every target. The ignoreChanges flag mutes handlers while controls are filled in code.
 * OK swaps the copies into the manager's list in place; closing any other way discards them.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using BraraRia;
using BraraRia.Configuration;
using TorriTro.Classes.Network;

namespace ZenmeLio.Dialogues
{
    /// <summary>
    /// Edits the network targets alerts are sent to: each a name, an address, a port, TCP or UDP, and its
    /// preset messages. Works on copies; OK puts them into the alerts manager, saved with the rest.
    /// </summary>
    public partial class NetworkTargetsDialogue : Window
    {
        private MainWindow owner;
        /// <summary>
        /// Copies of the manager's targets, in the same order as the lbTargets rows.
        /// </summary>
        private List<AlertNetworkTarget> targets = new List<AlertNetworkTarget>();
        private bool ignoreChanges;

        public NetworkTargetsDialogue(MainWindow _owner)
        {
            InitializeComponent();
            CThemes.setTheme(this);
            FontFamily = CConfigs.defaultFont;

            owner = _owner;
            foreach (AlertNetworkTarget target in owner.alertsManager.networkTargets.networkTargets)
            {
                // Preset messages are copied as new objects too, so editing one here leaves the
                // originals unchanged until OK.
                AlertNetworkTarget copy = new AlertNetworkTarget { name = target.name, IPAddress = target.IPAddress, port = target.port, udp = target.udp };
                foreach (AlertNetworkMessage message in target.presetMessages)
                {
                    copy.presetMessages.Add(new AlertNetworkMessage { name = message.name, message = message.message });
                }
                targets.Add(copy);
            }

            nePort.SetRange(0, 65535);
            populateTargets(0);
        }

        private AlertNetworkTarget selectedTarget()
        {
            return lbTargets.SelectedIndex >= 0 ? targets[lbTargets.SelectedIndex] : null;
        }

        private AlertNetworkMessage selectedMessage()
        {
            AlertNetworkTarget target = selectedTarget();
            // The message row index is an index into the selected target's presetMessages.
            return (target != null && lbMessages.SelectedIndex >= 0) ? target.presetMessages[lbMessages.SelectedIndex] : null;
        }

        private void populateTargets(int select)
        {
            ignoreChanges = true;
            lbTargets.Items.Clear();
            foreach (AlertNetworkTarget target in targets)
            {
                lbTargets.Items.Add(target.name);
            }
            // An empty list gives -1, so no target is selected and the fields below are blanked
            // and disabled.
            lbTargets.SelectedIndex = System.Math.Min(select, targets.Count - 1);
            ignoreChanges = false;
            targetToControls();
        }

        private void targetToControls()
        {
            AlertNetworkTarget target = selectedTarget();
            ignoreChanges = true;
            gridTarget.IsEnabled = (target != null);
            tbName.Text = target?.name ?? "";
            tbAddress.Text = target?.IPAddress ?? "";
            nePort.SetValue(target?.port ?? 0);
            // With no target selected, TCP is shown checked.
            rbUDP.IsChecked = (target != null && target.udp);
            rbTCP.IsChecked = !rbUDP.IsChecked;
            ignoreChanges = false;
            // Switching targets always selects the new target's first message, if any.
            populateMessages(0);
        }

        private void populateMessages(int select)
        {
            AlertNetworkTarget target = selectedTarget();
            ignoreChanges = true;
            lbMessages.Items.Clear();
            if (target != null)
            {
                foreach (AlertNetworkMessage message in target.presetMessages)
                {
                    lbMessages.Items.Add(message.name);
                }
                lbMessages.SelectedIndex = System.Math.Min(select, target.presetMessages.Count - 1);
            }
            ignoreChanges = false;
            messageToControls();
        }

        private void messageToControls()
        {
            AlertNetworkMessage message = selectedMessage();
            ignoreChanges = true;
            tbMessageName.Text = message?.name ?? "";
            tbMessage.Text = message?.message ?? "";
            tbMessageName.IsEnabled = (message != null);
            tbMessage.IsEnabled = (message != null);
            btnDeleteMessage.IsEnabled = (message != null);
            ignoreChanges = false;
            setEnablements();
        }

        /// <summary>
        /// Checks all targets, not just the selected one. error keeps the last target-level problem
        /// found, and a message-name problem is recorded only while error is still empty. For
        /// example, if target A lacks an address and target B is fine, the address error for A is
        /// shown.
        /// </summary>
        private void setEnablements()
        {
            string error = "";
            HashSet<string> names = new HashSet<string>();
            foreach (AlertNetworkTarget target in targets)
            {
                // HashSet.Add returns false for a repeat; the default comparer is case-sensitive,
                // so "Target 1" and "target 1" are both allowed.
                if (string.IsNullOrEmpty(target.name) || !names.Add(target.name))
                {
                    error = "Each target needs a name of its own.";
                }
                else if (string.IsNullOrEmpty(target.IPAddress))
                {
                    error = "Target \"" + target.name + "\" needs an IP address.";
                }
                // Message names only need to be unique within their own target.
                HashSet<string> messageNames = new HashSet<string>();
                foreach (AlertNetworkMessage message in target.presetMessages)
                {
                    if (error == "" && (string.IsNullOrEmpty(message.name) || !messageNames.Add(message.name)))
                    {
                        error = "Each of target \"" + target.name + "\"'s messages needs a name of its own.";
                    }
                }
            }
            lblError.Content = error;
            btnOK.IsEnabled = (error == "");
            btnDeleteTarget.IsEnabled = (selectedTarget() != null);
        }

        private void lbTargets_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!ignoreChanges)
            {
                targetToControls();
            }
        }

        private void lbMessages_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!ignoreChanges)
            {
                messageToControls();
            }
        }

        private void tbName_TextChanged(object sender, TextChangedEventArgs e)
        {
            AlertNetworkTarget target = selectedTarget();
            if (!ignoreChanges && target != null)
            {
                // The name is stored untrimmed, while the address below is trimmed.
                target.name = tbName.Text;
                int index = lbTargets.SelectedIndex;
                ignoreChanges = true;
                // Replacing the row text can clear the selection, so it is restored with handlers
                // muted.
                lbTargets.Items[index] = target.name;
                lbTargets.SelectedIndex = index;
                ignoreChanges = false;
                setEnablements();
            }
        }

        private void tbAddress_TextChanged(object sender, TextChangedEventArgs e)
        {
            AlertNetworkTarget target = selectedTarget();
            if (!ignoreChanges && target != null)
            {
                target.IPAddress = tbAddress.Text.Trim();
                setEnablements();
            }
        }

        private void nePort_OnValueChanged(double value)
        {
            AlertNetworkTarget target = selectedTarget();
            if (!ignoreChanges && target != null)
            {
                // The control's double value is truncated to an int; SetRange keeps it within
                // 0..65535.
                target.port = (int)nePort.GetValue();
            }
        }

        private void rbProtocol_Checked(object sender, RoutedEventArgs e)
        {
            AlertNetworkTarget target = selectedTarget();
            if (!ignoreChanges && target != null)
            {
                // Reading UDP's state works whichever radio raised the event, since the two are
                // exclusive.
                target.udp = rbUDP.IsChecked.Value;
            }
        }

        private void tbMessageName_TextChanged(object sender, TextChangedEventArgs e)
        {
            AlertNetworkMessage message = selectedMessage();
            if (!ignoreChanges && message != null)
            {
                message.name = tbMessageName.Text;
                int index = lbMessages.SelectedIndex;
                ignoreChanges = true;
                lbMessages.Items[index] = message.name;
                lbMessages.SelectedIndex = index;
                ignoreChanges = false;
                setEnablements();
            }
        }

        private void tbMessage_TextChanged(object sender, TextChangedEventArgs e)
        {
            AlertNetworkMessage message = selectedMessage();
            if (!ignoreChanges && message != null)
            {
                message.message = tbMessage.Text;
            }
        }

        private void btnAddTarget_Click(object sender, RoutedEventArgs e)
        {
            // Starts at count + 1 and skips taken names: with "Target 1" and "Target 2" the new
            // one is "Target 3"; if "Target 3" already exists, it becomes "Target 4".
            int n = targets.Count + 1;
            while (targets.Exists(t => t.name == "Target " + n))
            {
                n++;
            }
            // The new target has no address, so OK stays disabled until one is entered.
            targets.Add(new AlertNetworkTarget { name = "Target " + n });
            populateTargets(targets.Count - 1);
        }

        private void btnDeleteTarget_Click(object sender, RoutedEventArgs e)
        {
            int index = lbTargets.SelectedIndex;
            if (index >= 0)
            {
                targets.RemoveAt(index);
                // Keeps the same position, clamped when the last row was deleted.
                populateTargets(index);
            }
        }

        private void btnAddMessage_Click(object sender, RoutedEventArgs e)
        {
            AlertNetworkTarget target = selectedTarget();
            if (target != null)
            {
                // Named the same way as new targets, but unique only within this target.
                int n = target.presetMessages.Count + 1;
                while (target.presetMessages.Exists(m => m.name == "Message " + n))
                {
                    n++;
                }
                target.presetMessages.Add(new AlertNetworkMessage { name = "Message " + n });
                populateMessages(target.presetMessages.Count - 1);
            }
        }

        private void btnDeleteMessage_Click(object sender, RoutedEventArgs e)
        {
            AlertNetworkTarget target = selectedTarget();
            int index = lbMessages.SelectedIndex;
            if (target != null && index >= 0)
            {
                target.presetMessages.RemoveAt(index);
                populateMessages(index);
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // The manager's list is cleared and refilled rather than replaced, so anything holding
            // that list sees the new contents.
            owner.alertsManager.networkTargets.networkTargets.Clear();
            owner.alertsManager.networkTargets.networkTargets.AddRange(targets);
            DialogResult = true;
            Close();
        }
    }
}
