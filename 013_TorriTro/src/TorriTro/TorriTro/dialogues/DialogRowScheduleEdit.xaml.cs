// =====================================================================================================
// Name: DialogRowScheduleEdit.xaml.cs
// Desc: Edits when a playlist row plays: its daily time span (HH:mm - HH:mm) and its days of the week.
// =====================================================================================================

using BraraRia;
using BraraRia.Configuration;
using BraraRia.Playlist;
using System;
using System.Windows;
using System.Windows.Controls;

namespace TorriTro.Dialogues
{
    public partial class DialogRowScheduleEdit : Window
    {
        /// <summary>
        /// The schedule is written in place, and only on OK.
        /// </summary>
        private CRowSchedule m_schedule;
        /// <summary>
        /// Index 0 to 6 matches both schedule.days and CConfigs.DaysShort.
        /// </summary>
        private CheckBox[] m_days = new CheckBox[7];

        public DialogRowScheduleEdit(CRowSchedule schedule, string title)
        {
            InitializeComponent();
            CThemes.setTheme(this);
            Title = title;
            m_schedule = schedule;

            // Hours are kept in 0 to 23 and minutes in 0 to 59, both shown with two digits.
            edStartHour.SetRange(0, 23);
            edStartHour.SetDigits(2);
            edStartMin.SetRange(0, 59);
            edStartMin.SetDigits(2);
            edEndHour.SetRange(0, 23);
            edEndHour.SetDigits(2);
            edEndMin.SetRange(0, 59);
            edEndMin.SetDigits(2);
            // A time that fails to parse leaves both edits at their starting values.
            SetTime(schedule.startTime, edStartHour, edStartMin);
            SetTime(schedule.endTime, edEndHour, edEndMin);

            for (int day = 0; day < 7; day++)
            {
                m_days[day] = new CheckBox { Content = CConfigs.DaysShort[day], IsChecked = schedule.days[day], Margin = new Thickness(0, 0, 8, 3) };
                panelDays.Children.Add(m_days[day]);
            }
        }

        private static void SetTime(string time, BraraRia.Controls.NumberEdit hour, BraraRia.Controls.NumberEdit min)
        {
            // "07:30" parses to Hours 7 and Minutes 30.
            if (TimeSpan.TryParse(time, out TimeSpan span))
            {
                hour.SetValue(span.Hours);
                min.SetValue(span.Minutes);
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Each part is padded to two digits, so hour 7 and minute 5 give "07:05".
            string start = ((int)edStartHour.GetValue()).ToString("00") + ":" + ((int)edStartMin.GetValue()).ToString("00");
            string end = ((int)edEndHour.GetValue()).ToString("00") + ":" + ((int)edEndMin.GetValue()).ToString("00");
            m_schedule.startTime = start;
            m_schedule.endTime = end;
            for (int day = 0; day < 7; day++)
            {
                // An unchecked box, or one with a null state, stores false.
                m_schedule.days[day] = m_days[day].IsChecked == true;
            }
            DialogResult = true;
            Close();
        }
    }
}
