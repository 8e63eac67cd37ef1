/*
 * Holds a row's daily time window as text and seven day flags, defaulting to every day from 00:00
 * to 23:59. The copy constructor clones the days array so copies do not share it.
 */
namespace BraraRia.Playlist
{
	using System;
	using BraraRia.Configuration;
	using Acquire;

	public class CRowSchedule
    {
		public string startTime = "00:00";
		public string endTime = "23:59";
		public bool[] days = new bool[7] { true, true, true, true, true, true, true };

		// Constructors
		public CRowSchedule()
		{
		}
		public CRowSchedule(CRowSchedule schedule)
		{
			startTime = schedule.startTime;
			endTime = schedule.endTime;
			days = (bool[])schedule.days.Clone();
		}

		// Functions.
		public string timeString()
        {
            return startTime + " - " + endTime;
        }
        public string daysString()
        {
            string str = "";
            int index = 0;
            foreach (bool day in days)
            {
                if (day)
                {
                    str += CConfigs.DaysShort[index] + ", ";
                }
                index++;
            }
            // Strips the trailing separator; with no days enabled the result is an empty string.
            return str.TrimEnd(new char[] { ',', ' ' });
        }
    }
}
