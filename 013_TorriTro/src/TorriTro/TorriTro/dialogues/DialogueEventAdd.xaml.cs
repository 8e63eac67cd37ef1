// =====================================================================================================
// Name: DialogueEventAdd.xaml.cs
// Desc: Adds or edits a scheduled playlist event: its name, one time / daily / weekly (with its days),
//       the date it starts, the time, play once, and which playlist each group the user may use
//       switches to. Also gives the group/playlist choices to the keyboard shortcuts dialogue.
// =====================================================================================================

using BraraRia;
using BraraRia.Classes;
using BraraRia.Configuration;
using BraraRia.Dialogues;
using BraraRia.Playlist;
using BraraRia.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TorriTro.Dialogues
{
    public partial class DialogueEventAdd : Window
    {
        /// <summary>
        /// The event is edited in place, and only on OK.
        /// </summary>
        private CEvent m_event;
        /// <summary>
        /// One box per day, indexed 0 to 6 like m_event.days and CConfigs.DaysShort.
        /// </summary>
        private CheckBox[] m_days = new CheckBox[7];

        public DialogueEventAdd(string title, CEvent scheduledEvent, CGroups groups, CPlaylistGroups playlistGroups, CUser user)
        {
            InitializeComponent();
            CThemes.setTheme(this);
            Title = title;
            m_event = scheduledEvent;

            edName.Text = m_event.name;
            // Names are added in list order, so an item's index is used directly as the
            // (int)EventType value here, in cbType_SelectionChanged and in btnOK_Click.
            foreach (string typeName in CConfigs.EventTypeNames)
            {
                cbType.Items.Add(typeName);
            }
            edDate.SelectedDate = m_event.fromDate.Date;
            edHour.SetRange(0, 23);
            edHour.SetDigits(2);
            edMin.SetRange(0, 59);
            edMin.SetDigits(2);
            // Only the hour and minute of time are shown. btnOK_Click rebuilds the date part from
            // the chosen date.
            edHour.SetValue(m_event.time.Hour);
            edMin.SetValue(m_event.time.Minute);
            for (int day = 0; day < 7; day++)
            {
                // m_event.days may hold fewer than seven entries; days past its end start
                // unchecked. With Count 0, all seven start unchecked.
                m_days[day] = new CheckBox { Content = CConfigs.DaysShort[day], IsChecked = day < m_event.days.Count && m_event.days[day], Margin = new Thickness(0, 0, 8, 3) };
                panelDays.Children.Add(m_days[day]);
            }
            cbPlayOnce.IsChecked = m_event.playOnce;
            // Setting the type after the day boxes exist fires cbType_SelectionChanged, which sets
            // the days panel's visibility and the date label.
            cbType.SelectedIndex = (int)m_event.type;

            // getActionPlaylist supplies the playlist each group currently switches to.
            PopulateActions(gridActions, groups, playlistGroups, user, m_event.getActionPlaylist);
        }

        // =================================================================================================
        //! A row for each group the user may use: its name and its playlists, the current one chosen
        //! ("" leaves the group as it is).
        // =================================================================================================
        public static void PopulateActions(Grid grid, CGroups groups, CPlaylistGroups playlistGroups, CUser user, Func<string, string> currentPlaylist)
        {
            // Old rows and controls are cleared first so the same grid can be filled again, as
            // KeyboardShortcuts does for each shortcut.
            grid.Children.Clear();
            grid.RowDefinitions.Clear();
            foreach (CGroup group in groups)
            {
                CPlaylistGroup playlistGroup = playlistGroups?.FindGroup(group.name);
                // Groups the user may not use, and groups with no playlist group (including when
                // playlistGroups is null), get no row.
                if (!user.groupAllowed(group.name) || playlistGroup == null)
                {
                    continue;
                }
                ComboBox combo = new ComboBox { Tag = group.name, Margin = new Thickness(0, 2, 0, 2) };
                // The blank first item means the event leaves that group as it is.
                combo.Items.Add("");
                foreach (CPlaylist playlist in playlistGroup)
                {
                    // The test playlist is offered only to admins.
                    if (user.isAdmin() || playlist.name != CShared.TestPlaylistName)
                    {
                        combo.Items.Add(playlist.name);
                    }
                }
                // A playlist that is not among the items leaves SelectedItem null, so the blank
                // item is chosen instead. For example, a non-admin whose group points at the test
                // playlist sees blank.
                combo.SelectedItem = currentPlaylist(group.name);
                if (combo.SelectedItem == null)
                {
                    combo.SelectedIndex = 0;
                }
                // Each group gets one auto-height row: the label in column 0 and the combo box in
                // column 1.
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Label label = new Label { Content = group.name, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetRow(label, grid.RowDefinitions.Count - 1);
                Grid.SetRow(combo, grid.RowDefinitions.Count - 1);
                Grid.SetColumn(combo, 1);
                grid.Children.Add(label);
                grid.Children.Add(combo);
            }
        }

        // The chosen group/playlist pairs, after those of the groups not shown (the user may not use them)
        public static List<KeyValuePair<string, string>> ReadActions(Grid grid, List<KeyValuePair<string, string>> previous)
        {
            // Previous actions for groups with no combo box in the grid are kept, so editing as a
            // limited user does not drop them. With previous [A→P1, B→P2] and only A shown, set to
            // blank, the result is [B→P2].
            List<KeyValuePair<string, string>> actions = previous.FindAll(a => !grid.Children.OfType<ComboBox>().Any(c => (string)c.Tag == a.Key));
            foreach (UIElement element in grid.Children)
            {
                // A blank selection drops that group's action.
                if (element is ComboBox combo && !string.IsNullOrEmpty(combo.SelectedItem as string))
                {
                    actions.Add(new KeyValuePair<string, string>((string)combo.Tag, (string)combo.SelectedItem));
                }
            }
            return actions;
        }

        private void cbType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Day boxes show only for weekly events. The date label reads "Date:" for one-time
            // events and "From:" for the others.
            bool weekly = cbType.SelectedIndex == (int)CConfigs.EventType.etWeekly;
            lblDays.Visibility = weekly ? Visibility.Visible : Visibility.Collapsed;
            panelDays.Visibility = lblDays.Visibility;
            lblDate.Content = cbType.SelectedIndex == (int)CConfigs.EventType.etOneTime ? "Date:" : "From:";
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(edName.Text))
            {
                HintBox.Show("Please enter a name for the event.", "Scheduled Event", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            m_event.name = edName.Text.Trim();
            m_event.type = (CConfigs.EventType)cbType.SelectedIndex;
            // With no date picked, today is used.
            m_event.fromDate = edDate.SelectedDate ?? DateTime.Today;
            // The time combines the chosen date with the edited hour and minute; hour 2 and minute
            // 30 give that date at 02:30.
            m_event.time = m_event.fromDate.Date + new TimeSpan((int)edHour.GetValue(), (int)edMin.GetValue(), 0);
            // days is rebuilt to exactly seven entries, whatever length it had before.
            m_event.days.Clear();
            for (int day = 0; day < 7; day++)
            {
                m_event.days.Add(m_days[day].IsChecked == true);
            }
            m_event.playOnce = cbPlayOnce.IsChecked == true;
            m_event.actions = ReadActions(gridActions, m_event.actions);
            DialogResult = true;
        }
    }
}
