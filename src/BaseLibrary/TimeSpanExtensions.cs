using System;

namespace BaseLibrary
{
    public static class TimeSpanExtensions
    {
        /// <summary>
        /// The time in the largest units that fit, e.g. "850 ms", "12.3 seconds", "4 min 5 sec"
        /// or "2 h 10 min".
        /// </summary>
        public static string ToHumanReadableString(this TimeSpan timeSpan)
        {
            if (timeSpan.TotalSeconds < 1)
            {
                return string.Format("{0} ms", (int)timeSpan.TotalMilliseconds);
            }

            if (timeSpan.TotalMinutes < 1)
            {
                return string.Format("{0:0.0} seconds", timeSpan.TotalSeconds);
            }

            if (timeSpan.TotalHours < 1)
            {
                return string.Format("{0} min {1} sec", (int)timeSpan.TotalMinutes, timeSpan.Seconds);
            }

            return string.Format("{0} h {1} min", (int)timeSpan.TotalHours, timeSpan.Minutes);
        }
    }
}
