// =====================================================================================================
// Name: DialogEditNetworkMessage.xaml.cs
// Desc: Edits one message preset of a group's network target: its name (unique within the target) and
//       the message text, where %0D, %0A and %09 stand for CR, LF and tab.
// =====================================================================================================

using BraraRia;
using BraraRia.Dialogues;
using BraraRia.Playlist;
using System;
using System.Windows;
using System.Windows.Controls;

namespace TorriTro.Dialogues
{
    public partial class DialogEditNetworkMessage : Window
    {
        /// <summary>
        /// The messages of this target are checked for name clashes.
        /// </summary>
        private GroupNetworkTargetSettings target;
        /// <summary>
        /// The preset is edited in place, and only on OK; Cancel leaves it untouched.
        /// </summary>
        private GroupNetworkTargetMessage targetMessage;

        public DialogEditNetworkMessage(GroupNetworkTargetSettings _target, GroupNetworkTargetMessage _targetMessage, String title)
        {
            InitializeComponent();
            CThemes.setTheme(this);
            Title = title;
            target = _target;
            targetMessage = _targetMessage;

            lblTarget.Content = target.name;
            // A null name shows as empty text.
            tbName.Text = targetMessage.name ?? "";
            tbMessage.Text = targetMessage.message;
            // The handler runs once by hand so that OK starts disabled when the name is blank.
            tbName_TextChanged(null, null);
            tbName.Focus();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // The trimmed name is both checked and stored, so "  Start " is saved as "Start".
            string name = tbName.Text.Trim();
            // The comparison ignores case and skips this preset itself, so renaming "start" to
            // "Start" is allowed, while "START" is refused if another preset is named "start".
            if (target.messages.Exists(m => m != targetMessage && string.Equals(m.name, name, StringComparison.OrdinalIgnoreCase)))
            {
                HintBox.Show("That preset name already exists. Please choose another.", "Preset name", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            targetMessage.name = name;
            targetMessage.message = tbMessage.Text;
            DialogResult = true;
            Close();
        }

        private void tbName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Names that are empty or only whitespace keep OK disabled.
            btnOK.IsEnabled = !string.IsNullOrWhiteSpace(tbName.Text);
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The three-character token is inserted literally at the caret. Each menu item's Name
            // picks its token, and an unknown name inserts nothing.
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
