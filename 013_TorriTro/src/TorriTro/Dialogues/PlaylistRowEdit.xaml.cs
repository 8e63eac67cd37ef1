/*
 * Dialog for editing one playlist row's settings for a given player: name, duration, start and end
 * date/time, transition widget, schedules and network messages. The constructor loads the row's
 * settings into the controls and into the public schedules and networkMessages lists. It also
 * writes a temporary config file for each transition widget, so the owner editor can edit that
 * temp file instead of the project copy. Schedules and network messages are changed in those lists
 * through child dialogs, and the list boxes are rebuilt from the lists after every change, so a
 * list box index always matches a list index. After OK, the caller reads the results back through
 * the get methods.
 */
using BraraRia;
using BraraRia.Configuration;
using BraraRia.Controls.General;
using BraraRia.Dialogues;
using BraraRia.Playlist;
using TorriTro.Editors;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Xml;

namespace TorriTro.Dialogues
{
    /// <summary>
    /// Interaction logic for PlaylistRowEdit.xaml
    /// </summary>
    public partial class PlaylistRowEdit : Window
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool EnableWindow(IntPtr hWnd, bool bEnable);

        /// <summary>
        /// Owning editor; here it is used only to launch the config editor for the selected
        /// transition widget.
        /// </summary>
        private PlaylistEditor m_owner;
        /// <summary>
        /// Row being edited; its settings seed the dialog, and its parent's parent supplies the
        /// network targets checked before a message is added.
        /// </summary>
        private CRow m_playlistRow;

        /// <summary>
        /// Lists the dialog edits; filled from the row's settings in the constructor and handed
        /// back through getSchedules and getNetworkMessages.
        /// </summary>
        public List<CRowSchedule> schedules = new List<CRowSchedule>();
        public List<CRowNetworkMessage> networkMessages = new List<CRowNetworkMessage>();

        public PlaylistRowEdit(PlaylistEditor owner, CRow playlistRow, string playerId)
        {
            InitializeComponent();
            CThemes.setTheme(this);
            m_owner = owner;
            m_playlistRow = playlistRow;

            // The row's settings for playerId seed every control and list below.
            BraraRia.Playlist.CRowSettings settings = m_playlistRow.getSettings(playerId);

            foreach (BraraRia.Playlist.CRowSchedule g in settings.schedules)
            {
                // A new schedule object is built from each stored one, so adding or deleting here
                // changes only this dialog's list until the caller reads it back.
                CRowSchedule gs = new CRowSchedule(g);
                schedules.Add(gs);
            }

            foreach (BraraRia.Playlist.CRowNetworkMessage gp in settings.networkMessages)
            {
                CRowNetworkMessage gps = new CRowNetworkMessage(gp);
                networkMessages.Add(gps);
            }

            //transitions
            cbTransitions.Items.Add("< None >");
            //copy the set up transition widgets and get them into the temp config files
            string[] transitions = Directory.GetFiles(CConfigs.acquireTransitionsRepo, "*" + Utils.widgetExt);
            string s = "";
            // Index 0 is the "< None >" entry, so each widget found here lands at index 1 or
            // later, which getTransition relies on. For every widget, a fresh temp config named
            // name + "_temp" + the config extension replaces any existing one, so editing starts
            // from a basic config unless the row's own config is copied over it below.
            foreach (string transition in transitions)
            {
                string name = System.IO.Path.GetFileNameWithoutExtension(transition);
                cbTransitions.Items.Add(name);
                s = CConfigs.acquireTransitionsRepo + name + "_temp" + Utils.widgetConfigExt;
                if (File.Exists(s))
                {
                    File.Delete(s);
                }
                XmlDocument xml = new XmlDocument();
                Acquire.XmlHelper.makeBasicWidgetXML(xml, name);
                xml.Save(s);
            }
            // Defaults to no transition; the loop below selects the row's widget if one matches.
            cbTransitions.SelectedIndex = 0;

            // Time editors accept 0–23 hours and 0–59 minutes and show two digits, e.g. 09:05.
            edStartHour.SetRange(0, 23);
            edStartHour.SetDigits(2);
            edStartMin.SetRange(0, 59);
            edStartMin.SetDigits(2);
            edEndHour.SetRange(0, 23);
            edEndHour.SetDigits(2);
            edEndMin.SetRange(0, 59);
            edEndMin.SetDigits(2);

            // 2147483647 is int.MaxValue, so the int cast in getDuration stays in range.
            edDuration.SetRange(0, 2147483647);

            tbName.Text = settings.name;
            edDuration.SetValue(settings.duration);
            setDateTimes(settings.start, settings.end);

            // The match ignores case; if nothing matches, "< None >" stays selected.
            foreach (string n in cbTransitions.Items)
            {
                if (n.ToLower() == settings.transitionWidget.ToLower())
                {
                    cbTransitions.SelectedItem = n;
                }
            }
            // copy the row config to the temp versions
            if (!string.IsNullOrEmpty(settings.transitionWidget))
            {
                // Overwrites the temp config of the row's widget with the row's saved config, so
                // the editor opens the row's current setup; if the saved file is missing, the
                // basic config written above stays.
                string src = CConfigs.projectTransitionsDir + settings.transitionConfigFile;
                string dst = CConfigs.acquireTransitionsRepo + settings.transitionWidget + "_temp" + Utils.widgetConfigExt;
                if (File.Exists(src))
                {
                    File.Copy(src, dst, true);
                }
            }

            // Called directly here because the change handlers skip their work until the window is
            // loaded.
            CheckDateTimeControls();
        }
        /// <summary>
        /// Puts Unix times into the date pickers and time editors. A value of 0 or less leaves that
        /// date picker as it is, meaning no date, but the hour and minute editors are still set
        /// from the converted value.
        /// </summary>
        private void setDateTimes(long _start, long _end)
        {
            DateTime start = BraraRia.Utils.UnixToDateTime(_start);
            DateTime end = BraraRia.Utils.UnixToDateTime(_end);
            if (_start > 0)
            {
                edStartDate.SelectedDate = start;
            }
            if (_end > 0)
            {
                edEndDate.SelectedDate = end;
            }
            edStartHour.SetValue(start.Hour);
            edStartMin.SetValue(start.Minute);
            edEndHour.SetValue(end.Hour);
            edEndMin.SetValue(end.Minute);
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {            
            // Setting DialogResult to true makes ShowDialog return true; the caller then reads the
            // values through the get methods.
            DialogResult = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closing without setting DialogResult makes ShowDialog return false, so the caller
            // does not take the edits.
            Close();
        }

        private void btnClearDateFrom_Click(object sender, RoutedEventArgs e)
        {
            // Shared by both clear buttons, with sender choosing the side; an empty date picker
            // makes getStart or getEnd return 0.
            if (sender == btnStartClear)
            {
                edStartDate.SelectedDate = null;
                edStartHour.SetValue(0);
                edStartMin.SetValue(0);
            }

            if (sender == btnEndClear)
            {
                edEndDate.SelectedDate = null;
                edEndHour.SetValue(0);
                edEndMin.SetValue(0);
            }
        }

        private void SetEnablements()
        {
            // Edit and delete buttons show only while their list has a selected item; Hidden
            // rather than Collapsed keeps the layout from shifting.
            CListItem listItem = lbSchedules.SelectedItem as CListItem;
            btnEditSchedule.Visibility = listItem != null ? Visibility.Visible : Visibility.Hidden;
            btnDeleteSchedule.Visibility = listItem != null ? Visibility.Visible : Visibility.Hidden;

            listItem = lbNetworkMessages.SelectedItem as CListItem;
            btnEditNetworkMessage.Visibility = listItem != null ? Visibility.Visible : Visibility.Hidden;
            btnDeleteNetworkMessage.Visibility = listItem != null ? Visibility.Visible : Visibility.Hidden;
        }

        private void cbIterative_Click(object sender, RoutedEventArgs e)
        {
            SetEnablements();
        }

        private void cbSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SetEnablements();
        }


        public long getStart()
        {
            // Returns midnight of the selected day plus the hour and minute editors, as a Unix
            // time; e.g. hours 14 and minutes 30 give that day at 14:30:00. Returns 0 when no
            // start date is picked.
            if (edStartDate.SelectedDate.HasValue)
            {
                DateTime d = edStartDate.SelectedDate.Value.Date;
                TimeSpan t = new TimeSpan((int)edStartHour.GetValue(), (int)edStartMin.GetValue(), 0);
                return Utils.DateTimeToUnix((d + t));
            }
            return 0;
        }

        public long getEnd()
        {
            // Same as getStart for the end controls; 0 means no end date.
            if (edEndDate.SelectedDate.HasValue)
            {
                DateTime d = edEndDate.SelectedDate.Value.Date;
                TimeSpan t = new TimeSpan((int)edEndHour.GetValue(), (int)edEndMin.GetValue(), 0);
                return Utils.DateTimeToUnix((d + t));
            }
            return 0;
        }

        public string getName() { return tbName.Text; }
        public string getTransition()
        {
            // Index 0 is "< None >" and returns an empty string; any other entry returns the
            // widget name.
            if (cbTransitions.SelectedIndex != 0)
            {
                return cbTransitions.SelectedItem.ToString();
            }
            return "";
        }
        public int getDuration() {  return (int)edDuration.GetValue(); }

        /// DATE/TIMES
        private void HourMinChanged(double value)
        {
            // IsLoaded is false while the constructor sets values, so the range check runs only
            // for changes made after load.
            if (IsLoaded)
            {
                CheckDateTimeControls();
            }
        }

        private void DateTimeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoaded)
            {
                // When an end date is picked while its time is 00:00, the time moves to 23:59 so
                // the range covers that whole day.
                if (sender == edEndDate)
                {
                    if (edEndHour.GetValue() == 0 && edEndMin.GetValue() == 0)
                    {
                        edEndHour.SetValue(23);
                        edEndMin.SetValue(59);
                    }
                }
                CheckDateTimeControls();
            }
        }

        private void CheckDateTimeControls()
        {
            // Keeps start from being later than end: when both dates are set and start is later,
            // end is set to start and both sets of controls are rewritten. E.g. start 18:00 and
            // end 09:00 on the same day give end 18:00.
            long start = getStart();
            long end = getEnd();

            if (start > 0 && end > 0 && start > end)
            {
                end = start;
                setDateTimes(start, end);
            }
        }

        private async void btnEditTransition_Click(object sender, RoutedEventArgs e)
        {
            //launch the widget exe in edit mode
            string name = cbTransitions.SelectedItem.ToString();

            // Opens the temp config of the selected widget, not the project file, and passes this
            // window's native handle to the owner's editor.
            string source = CConfigs.acquireTransitionsRepo + name + "_temp" + Utils.widgetConfigExt;
            m_owner.editWidgetConfig(source, true, GetWindowHandle(), null);
        }

        public IntPtr GetWindowHandle()
        {
            // The native handle is IntPtr.Zero until the window has been shown.
            System.Windows.Interop.WindowInteropHelper helper = new System.Windows.Interop.WindowInteropHelper(this);
            if (helper != null)
            {
                return helper.Handle;
            }
            return IntPtr.Zero;
        }

        private void cbTransitions_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Editing is allowed only if the widget's executable exists, either as name.exe
            // directly in the transitions repository or as name.exe inside a folder named after
            // the widget.
            btnEditTransition.IsEnabled = File.Exists(CConfigs.acquireTransitionsRepo + cbTransitions.SelectedItem.ToString() + ".exe") ||
                                          File.Exists(CConfigs.acquireTransitionsRepo + cbTransitions.SelectedItem.ToString() + System.IO.Path.DirectorySeparatorChar + cbTransitions.SelectedItem.ToString() + ".exe");        
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // The lists are filled only after rendering because item sizes come from ActualWidth,
            // which is 0 before layout.
            populateSchedules();
            populateNetworkMessages();
            SetEnablements();
        }
        
        private void populateSchedules()
        {
            lbSchedules.Items.Clear();
            foreach (BraraRia.Playlist.CRowSchedule schedule in schedules)
            {
                // Items are added in the same order as schedules, so a list box index equals a
                // schedules index, which edit and delete rely on. Sizes follow the list width;
                // e.g. a 400 px list gives 400 and 400 / 2 − 65 = 135.
                CListItem item = new CListItem(schedule.timeString(), schedule.daysString(), (int)lbSchedules.ActualWidth, 22, (int)lbSchedules.ActualWidth / 2 - 65);
                lbSchedules.Items.Add(item);
            }
        }
        private void populateNetworkMessages()
        {
            lbNetworkMessages.Items.Clear();
            foreach (BraraRia.Playlist.CRowNetworkMessage message in networkMessages)
            {
                // As with schedules, but the second width is half the list, e.g. 200 for a 400 px
                // list.
                CListItem item = new CListItem(message.targetName, message.message, (int)lbNetworkMessages.ActualWidth, 22, (int)lbNetworkMessages.ActualWidth / 2);
                lbNetworkMessages.Items.Add(item);
            }
        }

        private void btnAddNetworkMessage_Click(object sender, RoutedEventArgs e)
        {
            // A message needs a network target in the settings of the row's parent's parent;
            // without one, a hint is shown and nothing is added.
            if (m_playlistRow.parent.parent.settings.networkTargetSettings.Count == 0)
            {
                HintBox.Show("There are currently no Network Targets to send messages to.\n\nPlease create a Network Target and add message presets in the group settings\nbefore adding a Target and Message here.", "Unable To Add Network Message", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            BraraRia.Playlist.CRowNetworkMessage networkMessage = new BraraRia.Playlist.CRowNetworkMessage();
            DialogSelectNetworkMessage dlg = new DialogSelectNetworkMessage(m_playlistRow, networkMessage, "Add Network Message") { Owner = Application.Current.MainWindow };
            if (dlg.ShowDialog() == true)
            {
                // The new message joins the list only when the dialog ends with OK.
                networkMessages.Add(networkMessage);
                populateNetworkMessages();
                SetEnablements();
            }
        }

        private void btnEditNetworkMessage_Click(object sender, RoutedEventArgs e)
        {
            // The index must lie inside networkMessages; e.g. SelectedIndex −1 with nothing
            // selected is skipped.
            if (lbNetworkMessages.SelectedIndex > -1 && lbNetworkMessages.SelectedIndex < networkMessages.Count)
            {
                // The dialog gets the list entry itself; after OK the list box is rebuilt to show
                // its current values.
                DialogSelectNetworkMessage dlg = new DialogSelectNetworkMessage(m_playlistRow, networkMessages[lbNetworkMessages.SelectedIndex], "Edit Network Message") { Owner = Application.Current.MainWindow };
                if (dlg.ShowDialog() == true)
                {
                    populateNetworkMessages();
                    SetEnablements();
                }
            }
        }

        private void btnDeleteNetworkMessage_Click(object sender, RoutedEventArgs e)
        {
            int index = lbNetworkMessages.SelectedIndex;
            if (index > -1 && index < networkMessages.Count)
            {
                // Asks for confirmation, showing the target and message; only Yes removes the
                // entry at the same index in the list.
                if (HintBox.Show("Delete this Network Message?\n\nTarget: " + networkMessages[index].targetName + "\nMessage: " + networkMessages[index].message, "Delete Network Message", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    networkMessages.RemoveAt(index);
                    populateNetworkMessages();
                    SetEnablements();
                }
            }
        }

        private void lbNetworkMessages_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-click reuses the edit handler, which does not read its event arguments, so
            // null is passed.
            btnEditNetworkMessage_Click(sender, null);
        }

        public void getNetworkMessages(ref List<BraraRia.Playlist.CRowNetworkMessage> _networkMessages)
        {
            // Clears the caller's list and fills it with new objects built from this dialog's
            // messages, so it ends with exactly these entries in the same order.
            _networkMessages.Clear();
            foreach (BraraRia.Playlist.CRowNetworkMessage message in networkMessages)
            {
                BraraRia.Playlist.CRowNetworkMessage gm = new BraraRia.Playlist.CRowNetworkMessage(message);
                _networkMessages.Add(gm);
            }
        }

        public void getSchedules(ref List<BraraRia.Playlist.CRowSchedule> _schedules)
        {
            // Same as getNetworkMessages, for schedules.
            _schedules.Clear();
            foreach (BraraRia.Playlist.CRowSchedule schedule in schedules)
            {
                BraraRia.Playlist.CRowSchedule gs = new BraraRia.Playlist.CRowSchedule(schedule);
                _schedules.Add(gs);
            }
        }

        private void lbNetworkMessages_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SetEnablements();
        }

        private void btnAddSchedule_Click(object sender, RoutedEventArgs e)
        {
            BraraRia.Playlist.CRowSchedule schedule = new BraraRia.Playlist.CRowSchedule();
            DialogRowScheduleEdit dlg = new DialogRowScheduleEdit(schedule, "Add Schedule") { Owner = Application.Current.MainWindow };
            // The new schedule is added only when the dialog ends with OK; otherwise it is
            // dropped.
            if (dlg.ShowDialog() == true)
            {
                schedules.Add(schedule);
                populateSchedules();
                SetEnablements();
            }
        }

        private void btnEditSchedule_Click(object sender, RoutedEventArgs e)
        {
            if (lbSchedules.SelectedIndex > -1 && lbSchedules.SelectedIndex < schedules.Count)
            {
                // Edits the selected entry through the dialog, then rebuilds the list box after
                // OK.
                DialogRowScheduleEdit dlg = new DialogRowScheduleEdit(schedules[lbSchedules.SelectedIndex], "Edit Schedule") { Owner = Application.Current.MainWindow };
                if (dlg.ShowDialog() == true)
                {
                    populateSchedules();
                    SetEnablements();
                }
            }
        }

        private void btnDeleteSchedule_Click(object sender, RoutedEventArgs e)
        {
            int index = lbSchedules.SelectedIndex;
            if (index > -1 && index < schedules.Count)
            {
                // Asks for confirmation, showing time and days; Yes removes the entry at the same
                // index from schedules and rebuilds the list.
                if (HintBox.Show("Delete this Schedule?\n\nTime: " + schedules[index].timeString() + "\nDays: " + schedules[index].daysString(), "Delete Schedule", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    schedules.RemoveAt(index);
                    populateSchedules();
                    SetEnablements();
                }
            }
        }

        private void lbSchedules_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            btnEditSchedule_Click(sender, null);
        }

        private void lbSchedules_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SetEnablements();
        }

    }
}
