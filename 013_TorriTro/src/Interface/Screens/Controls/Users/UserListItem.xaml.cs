/*
 * Shows one user as a tinted row with the name, level icon, level name and a summary of group
 * access. The edit and delete buttons pass the user back to the owning UserListScreen.
 */
using BraraRia;
using BraraRia.Classes;
using BraraRia.Playlist;
using TorriTro.Editors;
using System.Windows;
using System.Windows.Controls;

namespace TorriTro.Controls.Users
{
    /// <summary>
    /// Interaction logic for UserListItem.xaml
    /// </summary>
    public partial class UserListItem : UserControl
    {
        UserListScreen _owner;
        CUser _user;

        public UserListItem(int lineNumber, UserListScreen owner, CUser user)
        {
            InitializeComponent();
            _owner = owner;
            _user = user;

            Background = CThemes.getRowColour(lineNumber);

            lblName.Content = _user.name;
            iconLevel.Content = _user.levelIcon();
            lblLevel.Content = _user.levelName();

            // Admins always show "All groups", whatever their group list holds.
            if(_user.isAdmin())
            {
                lblGroups.Content = "All groups";
            }
            else
            {
                lblGroups.Content = user.allowedGroupsStr();

                string groupList = Utils.StringListToCommaString(user);

                // A null or empty group string from allowedGroupsStr is shown as "No groups".
                if(string.IsNullOrEmpty((string)lblGroups.Content))
                {
                    lblGroups.Content = "No groups";
                }
            }
        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            _owner.NewOrEdit(_user);
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            _owner.Delete(_user);
        }
    }
}
