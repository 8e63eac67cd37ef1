/*
 * Lists the events of a schedule as ScheduleEvent rows and routes their add, edit and delete
 * actions. Initialize must run before Populate, because the permission check reads owner.user.
 * Every change goes through the schedule object first; Populate then rebuilds all rows from
 * scratch.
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
    /// Interaction logic for ScheduleList.xaml
    /// </summary>
    public partial class SheduleList : UserControl
    {
        /// <summary>
        /// Null until Populate is given a schedule; NewOrEdit does nothing while it is null.
        /// </summary>
        CSchedule _schedule = null;
        AdvancedEditorMainWindow owner;
        public SheduleList()
        {
            InitializeComponent();
        }

        public void Initialize(AdvancedEditorMainWindow _owner)
        {
            owner = _owner;
        }

        public void Populate(CSchedule schedule)
        {
            _schedule = schedule;

            // Clear also removes lblNoEvents. With a null schedule the panel is left completely
            // empty, without even that label.
            panelEvents.Children.Clear();

            if (_schedule != null)
            {
                int lineNumber = 0;
                foreach (CEvent ev in _schedule)
                {
                    bool bAllowed = true;

                    // Does the user have permission to see this event?
                    foreach (var item in ev.actions)
                    {
                        if(!owner.user.groupAllowed(item.Key))
                        {
                            bAllowed = false;
                            break;
                        }
                    }

                    ScheduleEvent scheduleEvent = new ScheduleEvent(this, lineNumber++, ev, bAllowed);
                    panelEvents.Children.Add(scheduleEvent);
                }

                // Only an empty schedule reaches this, because every event adds one row.
                if(panelEvents.Children.Count == 0)
                {
                    panelEvents.Children.Add(lblNoEvents);
                }
            }
        }

        private void btnAddEvent_Click(object sender, RoutedEventArgs e)
        {
            NewOrEdit(null);
        }

        public void NewOrEdit(CEvent scheduledEvent)
        {
            if (_schedule != null && _schedule.NewOrEdit(owner, scheduledEvent))
            {
                // The count includes the "no events" label. Adding the first event to an empty
                // schedule goes from 1 child to 1 child, so no scroll happens. Going from 3 rows
                // to 4 scrolls to the bottom.
                int numRows = panelEvents.Children.Count;
                Populate(_schedule);

                if(panelEvents.Children.Count > numRows)
                {
                    scrollPlaylist.ScrollToBottom();
                }
            }
        }

        public void Delete(CEvent scheduledEvent)
        {
            // Deletion needs a Yes in the confirmation box, and it is logged with the user's name
            // and the event name before the schedule changes.
            if (HintBox.Show(scheduledEvent.name + "\n\nAre you sure you want to delete this event?", "Confirm Delete",
                            MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                owner.Log(Logger.LOG_GENERIC_INFO, owner.user.name + " has deleted scheduled event '" + scheduledEvent.name + "'");

                _schedule.Delete(scheduledEvent);

                Populate(_schedule);
            }
        }
    }
}
