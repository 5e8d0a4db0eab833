using System;

namespace TalmeZa.Globals
{
    public static class ViewConstants
    {
        /// <summary>
        /// A duration as hh:mm:ss; hours go past 24.
        /// </summary>
        public static string formatTimeHoursMinutesSeconds(long ms)
        {
            TimeSpan time = TimeSpan.FromMilliseconds(ms);
            return string.Format("{0:00}:{1:00}:{2:00}", (int)time.TotalHours, time.Minutes, time.Seconds);
        }
    }
}
