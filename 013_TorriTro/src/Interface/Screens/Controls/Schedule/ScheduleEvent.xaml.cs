/*
 * Shows one scheduled event as a tinted row with its type name and icon, its name, its group text
 * and its action text. The edit and delete buttons pass the event back to the owning SheduleList,
 * which does the work and rebuilds the rows. When canEdit is false, both buttons are hidden.
 */
using BraraRia;
using BraraRia.Classes;
using BraraRia.Configuration;
using BraraRia.Dialogues;
using BraraRia.Playlist;
using TorriTro.Editors;
using System.Windows;
using System.Windows.Controls;

namespace TorriTro.Controls.Schedule
{
    /// <summary>
    /// Interaction logic for ScheduleEvent.xaml
    /// </summary>
    public partial class ScheduleEvent : UserControl
    {
        SheduleList _owner;
        CEvent _scheduledEvent;

        public ScheduleEvent(SheduleList owner, int lineNumber, CEvent scheduledEvent, bool canEdit)
        {
            InitializeComponent();

            _owner = owner;
            _scheduledEvent = scheduledEvent;
            Background = CThemes.getRowColour(lineNumber);

            string groups = "";
            string actions = "";
            // GetText fills both strings through ref: the group text goes in the description label
            // and the action text in the actions label.
            scheduledEvent.GetText( ref groups, ref actions);

            // The type enum's integer value indexes two parallel arrays, so every event type needs
            // an entry in both the names and the icons.
            lblType.Content = CConfigs.EventTypeNames[(int)scheduledEvent.type];
            iconType.Content = CConfigs.EventTypeIcons[(int)scheduledEvent.type];
            lblName.Content = scheduledEvent.name;
            lblDescription.Content = groups;
            lblActions.Content = actions;

            // Hidden rather than Collapsed keeps the buttons' layout space, so read-only rows keep
            // the same column widths as editable rows.
            btnDelete.Visibility = canEdit ? Visibility.Visible : Visibility.Hidden;
            btnEdit.Visibility = canEdit ? Visibility.Visible : Visibility.Hidden;
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            _owner.Delete(_scheduledEvent);
        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            _owner.NewOrEdit(_scheduledEvent);
        }
    }
}
