using System;

namespace DataMigration.Helper
{
    /// <summary>
    /// Remaining-time text for the transfer views.
    /// </summary>
    public static class TimeHelper
    {
        /// <summary>
        /// Formats a count of seconds with DateTimeFormatter (hours fold in the days); narrator gets
        /// the spoken form of the same time. Negative counts are taken as 0, and counts beyond
        /// int range are capped.
        /// </summary>
        public static string Int64ToRemainingTime(long seconds, out string narrator)
        {
            narrator = string.Empty;
            int secs = (int)Math.Max(0, Math.Min(seconds, int.MaxValue));
            return DateTimeFormatter.secondsToFormatterString(secs, ref narrator);
        }
    }
}
