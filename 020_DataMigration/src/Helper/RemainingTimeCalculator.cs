using System;
using System.Diagnostics;

namespace DataMigration.Helper
{
    /// <summary>
    /// Remaining-time text for a running transfer: the bytes left divided by the average rate
    /// since the last Restart (the elapsed clock stops during Stop, for a pause or a lost
    /// connection), falling back to the current speed until a second has passed. The text is smoothed so it does not jump upward by small amounts
    /// from one progress message to the next.
    /// </summary>
    public class RemainingTimeCalculator
    {
        private readonly Stopwatch elapsed = new Stopwatch();
        private double startTransferred = -1;
        private double lastSeconds = -1;

        public RemainingTimeCalculator()
        {
            elapsed.Start();
        }

        /// <summary>
        /// Starts a new averaging window, e.g. after a resume or reconnect.
        /// </summary>
        public void Restart()
        {
            startTransferred = -1;
            lastSeconds = -1;
            elapsed.Restart();
        }

        public void Stop()
        {
            elapsed.Stop();
        }

        /// <summary>
        /// interval: the sender's refresh interval or counter (callers pass different values; not
        /// used for the estimate); totalSize and transferredSize in bytes; speed in bytes per
        /// second; percent 0..100. At 100 percent or nothing left the text is empty.
        /// </summary>
        public string GetFormattedRemainingTime(double interval, double totalSize, double transferredSize, double speed, int percent)
        {
            double left = totalSize - transferredSize;
            if (percent >= 100 || left <= 0)
            {
                return string.Empty;
            }
            if (!elapsed.IsRunning)
            {
                elapsed.Start();
            }
            if (startTransferred < 0 || transferredSize < startTransferred)
            {
                startTransferred = transferredSize;
            }

            double secs = elapsed.Elapsed.TotalSeconds;
            double average = secs > 1 ? (transferredSize - startTransferred) / secs : 0;
            double rate = average > 0 ? average : speed;
            double seconds = rate > 0 ? left / rate : -1;
            if (seconds < 0 || double.IsNaN(seconds) || double.IsInfinity(seconds))
            {
                return lastSeconds >= 0 ? Format(lastSeconds, (long)left) : string.Empty;
            }

            // A rise of less than 10 % keeps the previous figure; a fall is always shown.
            if (lastSeconds >= 0 && seconds > lastSeconds && seconds < lastSeconds * 1.1)
            {
                seconds = lastSeconds;
            }
            lastSeconds = seconds;
            return Format(seconds, (long)left);
        }

        private static string Format(double seconds, long left)
        {
            int secs = (int)Math.Min(Math.Ceiling(seconds), int.MaxValue);
            return DateTimeFormatter.secondsToFormatterString(secs, left);
        }
    }
}
