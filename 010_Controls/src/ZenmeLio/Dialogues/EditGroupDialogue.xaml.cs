/*
 * Edits a group's name and location, writing them to the group only when OK is pressed. Each name
 * change is validated: the trimmed name must be non-empty and not used by another group, with the
 * group's current name allowed. OK stays disabled while an error is shown.
 */
using System.Windows;
using System.Windows.Controls;
using BraraRia;
using BraraRia.Configuration;
using ZenmeLio.Data;

namespace ZenmeLio.Dialogues
{
    /// <summary>
    /// Edits a group's name, which must be unique, and its location.
    /// </summary>
    public partial class EditGroupDialogue : Window
    {
        private CGroupData group;

        public EditGroupDialogue(CGroupData _group)
        {
            InitializeComponent();
            CThemes.setTheme(this);
            FontFamily = CConfigs.defaultFont;

            group = _group;
            tbName.Text = group.name;
            // Latitude is limited to -90..90 and longitude to -180..180 degrees.
            neLatitude.SetRange(-90, 90);
            neLatitude.SetValue(group.latitude);
            neLongitude.SetRange(-180, 180);
            neLongitude.SetValue(group.longitude);
            tbName.Focus();
        }

        private void tbName_TextChanged(object sender, TextChangedEventArgs e)
        {
            string name = tbName.Text.Trim();
            string error = "";
            if (name.Length == 0)
            {
                error = "Please enter a name for the group.";
            }
            else if (name != group.name && group.parentData.groupNameExists(name))
            {
                error = "Another group already has this name.";
            }
            lblError.Content = error;
            btnOK.IsEnabled = (error == "");
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Trimmed exactly as in validation, so the saved name is the one that was checked.
            group.name = tbName.Text.Trim();
            group.latitude = neLatitude.GetValue();
            group.longitude = neLongitude.GetValue();
            DialogResult = true;
            Close();
        }
    }
}
