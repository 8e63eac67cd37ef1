// =====================================================================================================
// Name: UserListScreen.xaml.cs
// Desc: The Users screen of the Advanced Editor (administrators): the users of users.xml, one
//       UserListItem each, and adding, editing and deleting them (name, e-mail, password, level, rights
//       and allowed groups), saved to the users file at once.
// =====================================================================================================

using BraraRia;
using BraraRia.Classes;
using BraraRia.Dialogues;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TorriTro.Controls.Users;

namespace TorriTro.Editors
{
    public partial class UserListScreen : UserControl
    {
        /// <summary>
        /// Supplies the users list, the signed-in user and Log; it stays null until Initialize,
        /// which is why themeChanged tests it.
        /// </summary>
        private AdvancedEditorMainWindow owner;
        private CGroups groups;
        /// <summary>
        /// The user shown in the edit panel, or null while adding. btnOK_Click uses it to choose
        /// between add and edit, and to leave this user out of the duplicate-name check.
        /// </summary>
        private CUser editingUser;

        public UserListScreen()
        {
            InitializeComponent();
            // Level names are added in order so that SelectedIndex equals the TUserLevel value;
            // the casts in NewOrEdit, cbLevel_SelectionChanged and btnOK_Click depend on that.
            foreach (string levelName in CUser.TUserLevelNames)
            {
                cbLevel.Items.Add(levelName);
            }
        }

        /// <summary>
        /// Must run before Populate, NewOrEdit or Delete, since each of them reads owner or groups.
        /// </summary>
        public void Initialize(AdvancedEditorMainWindow _owner, CGroups _groups)
        {
            owner = _owner;
            groups = _groups;
            Populate();
        }

        public void Populate()
        {
            panelUsers.Children.Clear();
            // Each item gets its row index 0, 1, 2… in the order of owner.users.
            int lineNumber = 0;
            foreach (CUser user in owner.users)
            {
                panelUsers.Children.Add(new UserListItem(lineNumber++, this, user));
            }
        }

        /// <summary>
        /// Does nothing before Initialize; afterwards it recolours the edit border and rebuilds
        /// every row.
        /// </summary>
        public void themeChanged()
        {
            if (owner != null)
            {
                borderEdit.Background = CThemes.getWindowColour();
                Populate();
            }
        }

        // =================================================================================================
        //! Shows the user's details to edit; null adds a new user.
        // =================================================================================================
        public void NewOrEdit(CUser user)
        {
            editingUser = user;
            lblEditTitle.Content = user == null ? "Add User" : "Edit User";
            edName.Text = user?.name ?? "";
            edEmail.Text = user?.email ?? "";
            // The password box always starts empty; leaving it blank on OK keeps the user's
            // existing hash.
            edPassword.Password = "";
            // A new user starts at ulEditor.
            cbLevel.SelectedIndex = (int)(user?.level ?? CUser.TUserLevel.ulEditor);
            cbConfiguration.IsChecked = user?.configurationAllowed ?? false;
            cbProjectManagement.IsChecked = user?.projectManagementAllowed ?? false;
            lbGroups.Items.Clear();
            // The group list is rebuilt from every group name and ticked where the user already
            // has that group; a new user starts with none ticked.
            foreach (string groupName in groups.getGroupNames())
            {
                lbGroups.Items.Add(new CheckBox { Content = groupName, IsChecked = user != null && user.Contains(groupName) });
            }
            borderEdit.Background = CThemes.getWindowColour();
            panelEdit.Visibility = Visibility.Visible;
            edName.Focus();
        }

        public void Delete(CUser user)
        {
            // Compared by name with ordinal, case-sensitive equality, so the signed-in user cannot
            // remove their own account here.
            if (user.name == owner.user.name)
            {
                HintBox.Show("You cannot delete the user you are signed in as.", "Delete User", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (HintBox.Show("Delete the user \"" + user.name + "\"?", "Delete User", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // The removal is saved to the users file at once, before the list is rebuilt.
                owner.users.Remove(user);
                owner.users.save();
                owner.Log(Logger.LOG_GENERIC_INFO, owner.user.name + " deleted user '" + user.name + "'");
                Populate();
            }
        }

        private void btnAddUser_Click(object sender, RoutedEventArgs e)
        {
            NewOrEdit(null);
        }

        private void cbLevel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Administrators have every group
            lbGroups.IsEnabled = cbLevel.SelectedIndex != (int)CUser.TUserLevel.ulAdmin;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            string name = edName.Text.Trim();
            // The trimmed name must be non-empty and must not match another user's name ignoring
            // case. Example: with "Alice" present, adding "alice" is refused, while re-saving
            // Alice under her own name passes because u != editingUser leaves her out.
            if (string.IsNullOrEmpty(name) || owner.users.Any(u => u != editingUser && string.Equals(u.name, name, System.StringComparison.OrdinalIgnoreCase)))
            {
                HintBox.Show("Please enter a name that no other user has.", "User", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            CUser user = editingUser ?? new CUser(null);
            // Kept so the log entry for an edit names the user as they were before a rename.
            string oldName = user.name;
            user.name = name;
            user.email = edEmail.Text.Trim();
            if (!string.IsNullOrEmpty(edPassword.Password))
            {
                user.passwordHash = CUser.HashPassword(edPassword.Password);
            }
            user.level = (CUser.TUserLevel)cbLevel.SelectedIndex;
            user.configurationAllowed = cbConfiguration.IsChecked == true;
            user.projectManagementAllowed = cbProjectManagement.IsChecked == true;
            // Groups are cleared and rebuilt from the ticks. The disabled list shown for
            // administrators is still read, so their ticks are stored as left.
            user.Clear();
            foreach (CheckBox group in lbGroups.Items)
            {
                if (group.IsChecked == true)
                {
                    user.Add((string)group.Content);
                }
            }
            // An edit changes the object already in owner.users, so only a new user has to be
            // added.
            if (editingUser == null)
            {
                owner.users.Add(user);
            }
            owner.users.save();
            owner.Log(Logger.LOG_GENERIC_INFO, owner.user.name + (editingUser == null ? " added user '" + name + "'" : " edited user '" + oldName + "'"));
            panelEdit.Visibility = Visibility.Collapsed;
            Populate();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel only hides the panel; the user object is changed only in btnOK_Click, so
            // nothing typed here is applied.
            panelEdit.Visibility = Visibility.Collapsed;
        }
    }
}
