/*
 * Lets the user split a 24-hour day into three side-by-side grid columns (morning, day and
 * evening) and shows the day column's span as an "HH:MM - HH:MM" label. One scale ties widths to
 * minutes: 1440 divided by the combined width of the three columns, giving minutes per pixel.
 * bdrDay_SizeChanged turns the current column widths into m_dayStart and m_dayEnd. SetDayStartEnd
 * and setDimensions go the other way, turning stored minutes back into star widths. GetDayStart
 * and GetDayEnd format the two stored minute counts.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BraraRia.Controls.General
{
    /// <summary>
    /// Interaction logic for DayPartition.xaml
    /// </summary>
    public partial class DayPartition : UserControl
    {
        /// <summary>
        /// Start and end of the day band, in minutes after midnight; the defaults are 01:00 and
        /// 23:00.
        /// </summary>
        double m_dayStart = 60;
        double m_dayEnd = 23 * 60;

        const int MinsInDay=24*60;
        /// <summary>
        /// Each outer column is held to at least this many minutes, and the same 60 also serves as
        /// minutes per hour when formatting.
        /// </summary>
        const int MinimumDayStartEnd=60;
        
        /// <summary>
        /// Boundaries are rounded up to multiples of this many minutes.
        /// </summary>
        const int MinuteResolution=5;

        public DayPartition()
        {
            InitializeComponent();
        }

        private void bdrDay_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            double width = colMorning.ActualWidth + colDay.ActualWidth + colEvening.ActualWidth;
            // Despite the name this is minutes per pixel. For example, 720 px in total gives 2
            // minutes per pixel, so the 60-minute minimum becomes 30 px.
            double pixMin=MinsInDay/width;
            if ((double)colMorning.MinWidth != MinimumDayStartEnd / pixMin)
            {
                colMorning.MinWidth = MinimumDayStartEnd / pixMin;
            }

            if ((double)colEvening.MinWidth != MinimumDayStartEnd / pixMin)
            {
                colEvening.MinWidth = MinimumDayStartEnd / pixMin;
            }

            // Each outer column may grow only until the other outer column plus 60 minutes' worth
            // of pixels are left, so the day column keeps at least an hour.
            colMorning.MaxWidth = (int)(Math.Ceiling(width - colEvening.ActualWidth - MinimumDayStartEnd / pixMin));
            colEvening.MaxWidth = (int)(Math.Ceiling(width - colMorning.ActualWidth - MinimumDayStartEnd / pixMin));
            // Centres the range label over the day column, offset by lblA's width and the morning
            // column.
            lblDayRange.Margin = new Thickness(lblA.ActualWidth + colMorning.ActualWidth + (colDay.ActualWidth - lblDayRange.ActualWidth) / 2, 0, 0, 0);

            // Example at 2 minutes per pixel: a 213 px morning column gives 426 minutes, rounded
            // up to 430 (07:10). The end adds the day width in minutes to the unrounded 426 before
            // its own rounding.
            double _dayStart=(int)(colMorning.ActualWidth*pixMin);
            m_dayStart = (int)(Math.Ceiling(_dayStart / MinuteResolution) * MinuteResolution);
            double _dayEnd = _dayStart + (int)(colDay.ActualWidth * pixMin);
            m_dayEnd = (int)(Math.Ceiling(_dayEnd / MinuteResolution) * MinuteResolution);
            // A day column reaching the right edge would round to 1440, shown as 24:00, so it is
            // clamped to 1439 (23:59).
            if (m_dayEnd == MinsInDay)
            {
                m_dayEnd--;
            }
            lblDayRange.Content = GetDayStart() + " - " + GetDayEnd();
        }

        public string GetDayStart()
        {
            // Hours are the minutes divided by 60 and minutes are the remainder. Prefixing "00"
            // and keeping the last two characters pads each part, so 430 becomes "07:10".
            int hh = (int)(m_dayStart / MinimumDayStartEnd);
            int mm = (int)m_dayStart % MinimumDayStartEnd;
            string s1 = "00" + hh.ToString();
            string s2 = "00" + mm.ToString();
            return s1.Substring(s1.Length - 2) + ":" + s2.Substring(s2.Length - 2);
        }

        public string GetDayEnd()
        {
            int hh = (int)(m_dayEnd / MinimumDayStartEnd);
            int mm = (int)m_dayEnd % MinimumDayStartEnd;
            string s1 = "00" + hh.ToString();
            string s2 = "00" + mm.ToString();
            return s1.Substring(s1.Length - 2) + ":" + s2.Substring(s2.Length - 2);
        }

        /// <summary>
        /// Expects both strings as "HH:MM", reading hours from characters 0-1 and minutes from 3-4.
        /// Any parse error or short string is swallowed. If the end fails after the start was
        /// parsed, m_dayStart keeps its new value and the columns are not resized.
        /// </summary>
        public void SetDayStartEnd(string dayStart, string dayEnd)
        {
            try
            {
                double u,v;
                u = double.Parse(dayStart.Substring(0, 2));
                v = double.Parse(dayStart.Substring(3, 2));
                m_dayStart = u * 60 + v;
                u = double.Parse(dayEnd.Substring(0, 2));
                v = double.Parse(dayEnd.Substring(3, 2));
                m_dayEnd = u * 60 + v;
                setDimensions();
            }
            catch
            {
            }
        }

        /// <summary>
        /// When enabled, the outer bands are black with white text and the day band uses theme
        /// colours. When disabled, all three bands take the panel colour with grey text.
        /// </summary>
        private void UserControl_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsEnabled)
            {
                bdrMorning.Background = Brushes.Black;
                bdrDay.Background = CThemes.getSelectedColour();
                bdrEvening.Background = Brushes.Black;
                lblMorning.Foreground = Brushes.White;
                lblDay.Foreground = CThemes.getTextColour();
                lblEvening.Foreground = Brushes.White;
            }
            else
            {
                bdrMorning.Background = CThemes.getPanelColour();
                bdrDay.Background = CThemes.getPanelColour();
                bdrEvening.Background = CThemes.getPanelColour();
                lblMorning.Foreground = SystemColors.GrayTextBrush;
                lblDay.Foreground = SystemColors.GrayTextBrush;
                lblEvening.Foreground = SystemColors.GrayTextBrush;
            }
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            setDimensions();
        }

        /// <summary>
        /// Skipped until the control is initialized. Sets only the two outer columns, as star
        /// widths equal to the pixels their minutes take at the current scale: minutes before the
        /// start for morning, minutes after the end for evening.
        /// </summary>
        private void setDimensions()
        {
            if (IsInitialized)
            {
                double width = colMorning.ActualWidth + colDay.ActualWidth + colEvening.ActualWidth;
                double pixMin = MinsInDay / width;
                colMorning.Width = new GridLength(m_dayStart / pixMin, GridUnitType.Star);
                colEvening.Width = new GridLength((MinsInDay - m_dayEnd) / pixMin, GridUnitType.Star);
            }
        }
    }
}
