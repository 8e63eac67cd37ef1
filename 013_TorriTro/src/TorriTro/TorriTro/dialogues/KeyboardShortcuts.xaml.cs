// =====================================================================================================
// Name: KeyboardShortcuts.xaml.cs
// Desc: Edits the editor's keyboard shortcuts for switching playlists: each has a name, up to two
//       modifiers and a key, play once, and the playlist each group switches to. The list is edited in
//       place and saved with Save All; on Cancel the caller reloads it from its file.
// =====================================================================================================

using BraraRia;
using BraraRia.Classes;
using BraraRia.Dialogues;
using BraraRia.Playlist;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TorriTro.Dialogues
{
    public partial class KeyboardShortcuts : Window
    {
        /// <summary>
        /// The owner provides the shortcut list and the user whose groups are shown.
        /// </summary>
        private AdvancedEditorMainWindow m_owner;
        private CGroups m_groups;
        private CPlaylistGroups m_playlistGroups;
        /// <summary>
        /// This is the owner's own list object, so adding, deleting and applying change it
        /// directly.
        /// </summary>
        private CEventKeyboardShortcuts m_shortcuts;
        /// <summary>
        /// The shortcut whose values the edit panel shows. Populate sets it to null while it
        /// rebuilds the list, so selection changes raised during the rebuild do not apply the panel
        /// to a shortcut.
        /// </summary>
        private CEventKeyboardShortcut m_editing;

        public KeyboardShortcuts(AdvancedEditorMainWindow owner, CGroups groups, CPlaylistGroups playlistGroups)
        {
            InitializeComponent();
            CThemes.setTheme(this);
            m_owner = owner;
            m_groups = groups;
            m_playlistGroups = playlistGroups;
            m_shortcuts = owner.eventKeyboardShortcuts;

            // Modifier names are added in order, so an index is cast directly to and from
            // Utils.KeyModifier in Edit and Apply.
            foreach (string modifier in Utils.KeyModifierName)
            {
                cbModifier1.Items.Add(modifier);
                cbModifier2.Items.Add(modifier);
            }
            foreach (Key key in CEventKeyboardShortcut.Keys)
            {
                cbKey.Items.Add(key);
            }
            // The first shortcut is selected, or none when the list is empty.
            Populate(m_shortcuts.Count > 0 ? m_shortcuts[0] : null);
        }

        private void Populate(CEventKeyboardShortcut select)
        {
            m_editing = null;
            lbShortcuts.Items.Clear();
            foreach (CEventKeyboardShortcut shortcut in m_shortcuts)
            {
                // Each item shows the key combination, then the name, with the actions as its tool
                // tip. Tag holds the shortcut for lookups.
                lbShortcuts.Items.Add(new ListBoxItem { Content = shortcut.ShortcutStr() + "   " + shortcut.name, Tag = shortcut, ToolTip = shortcut.ActionsStr() });
                if (shortcut == select)
                {
                    lbShortcuts.SelectedIndex = lbShortcuts.Items.Count - 1;
                }
            }
            Edit(select);
        }

        private void Edit(CEventKeyboardShortcut shortcut)
        {
            m_editing = shortcut;
            // With no shortcut, the edit panel and Delete are disabled.
            gridEdit.IsEnabled = shortcut != null;
            btnDelete.IsEnabled = shortcut != null;
            edName.Text = shortcut?.name ?? "";
            // With no shortcut, both modifiers show NONE.
            cbModifier1.SelectedIndex = (int)(shortcut?.modifiers[0] ?? Utils.KeyModifier.NONE);
            cbModifier2.SelectedIndex = (int)(shortcut?.modifiers[1] ?? Utils.KeyModifier.NONE);
            cbKey.SelectedItem = shortcut?.key;
            cbPlayOnce.IsChecked = shortcut?.playOnce ?? false;
            // Groups with no action for this shortcut show the blank item.
            DialogueEventAdd.PopulateActions(gridActions, m_groups, m_playlistGroups, m_owner.user, group => shortcut?.getActionPlaylist(group) ?? "");
        }

        // Takes what is shown into the shortcut being edited; false when its name is taken
        private bool Apply()
        {
            // With nothing being edited there is nothing to check, so any caller may go on.
            if (m_editing == null)
            {
                return true;
            }
            string name = edName.Text.Trim();
            // The name must be non-empty and differ from every other shortcut's name, ignoring
            // case.
            if (string.IsNullOrEmpty(name) || m_shortcuts.Exists(s => s != m_editing && s.name.ToLower() == name.ToLower()))
            {
                HintBox.Show("Please enter a name that no other shortcut has.", "Keyboard Shortcuts", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            m_editing.name = name;
            // Math.Max turns a missing selection (-1) into the modifier with value 0.
            m_editing.modifiers[0] = (Utils.KeyModifier)Math.Max(cbModifier1.SelectedIndex, 0);
            m_editing.modifiers[1] = (Utils.KeyModifier)Math.Max(cbModifier2.SelectedIndex, 0);
            // With no key chosen, the shortcut keeps its old key.
            if (cbKey.SelectedItem != null)
            {
                m_editing.key = (Key)cbKey.SelectedItem;
            }
            m_editing.playOnce = cbPlayOnce.IsChecked == true;
            m_editing.actions = DialogueEventAdd.ReadActions(gridActions, m_editing.actions);
            return true;
        }

        private void lbShortcuts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CEventKeyboardShortcut selected = (lbShortcuts.SelectedItem as ListBoxItem)?.Tag as CEventKeyboardShortcut;
            // With nothing being edited, or the same shortcut chosen again, nothing is applied. If
            // nothing was being edited and a shortcut is now chosen, it is shown.
            if (m_editing == null || selected == m_editing)
            {
                if (m_editing == null && selected != null)
                {
                    Edit(selected);
                }
                return;
            }
            // previous is saved because Populate clears m_editing.
            CEventKeyboardShortcut previous = m_editing;
            // The shown values are applied before switching. If Apply refuses them, the list is
            // rebuilt with the old shortcut selected again so the user can correct it.
            Populate(Apply() ? selected : previous);
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            // A new shortcut is added only after the current edit applies. It gets a unique name
            // and the first listed key.
            if (Apply())
            {
                CEventKeyboardShortcut shortcut = new CEventKeyboardShortcut(m_shortcuts.GetUniqueName());
                shortcut.key = CEventKeyboardShortcut.Keys[0];
                m_shortcuts.Add(shortcut);
                Populate(shortcut);
            }
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            // After a Yes, the shortcut is removed from the shared list and the first remaining
            // one is shown.
            if (m_editing != null && HintBox.Show("Delete the shortcut \"" + m_editing.name + "\"?", "Keyboard Shortcuts", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                m_shortcuts.Remove(m_editing);
                Populate(m_shortcuts.Count > 0 ? m_shortcuts[0] : null);
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // The dialog closes with OK only after the shown values apply; a refused name keeps it
            // open.
            if (Apply())
            {
                DialogResult = true;
            }
        }
    }
}
