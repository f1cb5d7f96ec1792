/*
 * Turns a DateTime or a count of seconds into display text. Every seconds-based method splits the
 * count with a TimeSpan and folds whole days into the hour figure. It then passes hours, minutes
 * and seconds to localized format strings from the resources. The estimate overloads share one
 * format, and they can raise a zero duration to one second when a file size is given. The result
 * method picks among many resource strings by the values of the parts, and it hands the
 * zero-seconds case back to the first estimate overload.
 */
using System;
using DataMigration.Properties;

namespace DataMigration.Helper
{
    class DateTimeFormatter
    {
        public static string dateTimeToFormatterString(DateTime dateTime)
        {
            // In a custom format, '/' and ':' stand for the current culture's date and time
            // separators, so on some cultures the output does not use slashes and colons.
            return dateTime.ToString("yyyy/MM/dd HH:mm:ss");
        }

        public static string secondsToFormatterString(int seconds, long filesize = 0)
        {
            TimeSpan ts = new TimeSpan(0, 0, seconds);
            // Days are folded into hours so that durations over a day are not cut short: 90000
            // seconds gives Days 1 and Hours 1, so hourAll is 25.
            int hourAll = ts.Days * 24 + ts.Hours;
            int minute = ts.Minutes;
            int second = ts.Seconds;
            // A nonzero size with a zero-second estimate shows as 1 second, so a small file never
            // reads as taking no time. With the default size of 0, the zero stays.
            if(hourAll == 0 && minute == 0 && second == 0 && filesize > 0) {
                second = 1;
            }
            return String.Format(Properties.Resources.NewPCFileChoose_EstimatedTimeFormatter, hourAll, minute, second);
        }

        /// <summary>
        /// Gives the same estimate as the overload above, and also writes a second rendering of the
        /// same parts into narrator, built from the DateTimeFormatter16 resource with integer
        /// arguments.
        /// </summary>
        public static string secondsToFormatterString(int seconds, ref string narrator, long filesize = 0)
        {
            TimeSpan ts = new TimeSpan(0, 0, seconds);
            int hourAll = ts.Days * 24 + ts.Hours;
            int minute = ts.Minutes;
            int second = ts.Seconds;

            if (hourAll == 0 && minute == 0 && second == 0 && filesize > 0)
            {
                second = 1;
            }
            var timeReminder = String.Format(Properties.Resources.NewPCFileChoose_EstimatedTimeFormatter, hourAll, minute, second);
            narrator = String.Format(Properties.Resources.DateTimeFormatter16, hourAll, minute, second);
            return timeReminder;
        }

        public static string secondsToFormatterStringInResult(int seconds)
        {
            string retStr = null;
            string hourST, minuteST, secondST;
            TimeSpan ts = new TimeSpan(0, 0, seconds);
            int hourAll = ts.Days * 24 + ts.Hours;
            int minute = ts.Minutes;
            int second = ts.Seconds;

            hourST = hourAll.ToString();
            minuteST = minute.ToString();
            secondST = second.ToString();
            // Whole minutes go to the estimate overload with no file size, so 0 seconds comes out
            // as zeros rather than 1 second.
            if (second == 0)
            {
                return secondsToFormatterString(seconds);
            }
            else if (second == 1)
            {
                // Each branch below chooses its own resource entry by whether hours and minutes
                // are 0, exactly 1 or more than 1. Here the seconds value is 1, and it is not
                // passed to any of them.
                if (hourAll > 1 && minute > 1)
                {
                    retStr = String.Format(Properties.Resources.DateTimeFormatter8, hourST, minuteST);
                }
                else if (hourAll > 1 && minute == 1)
                {
                    retStr = String.Format(Properties.Resources.DateTimeFormatter9, hourST);
                }
                else if (hourAll > 1 && minute == 0)
                {
                    retStr = String.Format(Properties.Resources.DateTimeFormatter10, hourST);
                }
                else if (hourAll == 1 && minute > 1)
                {
                    retStr = String.Format(Properties.Resources.DateTimeFormatter11, minuteST);
                }
                else if (hourAll == 1 && minute == 1)
                {
                    retStr = Properties.Resources.DateTimeFormatter12;
                }
                else if (hourAll == 1 && minute == 0)
                {
                    retStr = Properties.Resources.DateTimeFormatter13;
                }
                else if (hourAll == 0 && minute > 1)
                {
                    retStr = String.Format(Properties.Resources.DateTimeFormatter14, minuteST);
                }
                else if (hourAll == 0 && minute == 1)
                {
                    retStr = Properties.Resources.DateTimeFormatter15;
                }
                else
                {
                    // Reached only at 0 hours and 0 minutes, so the duration is exactly 1 second.
                    retStr = Properties.Resources.DateTimeFormatter24;
                }
            }
            else
            {
                // Seconds other than 0 and 1 reach here, and the parts are passed as strings.
                // Example: 3725 seconds is 1 h 2 min 5 s, which takes the hourAll == 1 && minute >
                // 1 branch and uses DateTimeFormatter19 with "2" and "5".
                if (hourAll > 1 && minute > 1)
                {
                    retStr = String.Format(Properties.Resources.DateTimeFormatter16, hourST, minuteST, secondST);
                }
                else if (hourAll > 1 && minute == 1)
                {
                    retStr = String.Format(Properties.Resources.DateTimeFormatter17, hourST, secondST);
                }
                else if (hourAll > 1 && minute == 0)
                {
                    retStr = String.Format(Properties.Resources.DateTimeFormatter18, hourST, secondST);
                }
                else if (hourAll == 1 && minute > 1)
                {
                    retStr = String.Format(Properties.Resources.DateTimeFormatter19, minuteST, secondST);
                }
                else if (hourAll == 1 && minute == 1)
                {
                    retStr = String.Format(Properties.Resources.DateTimeFormatter20, secondST);
                }
                else if (hourAll == 1 && minute == 0)
                {
                    retStr = String.Format(Properties.Resources.DateTimeFormatter21, secondST);
                }
                else if (hourAll == 0 && minute > 1)
                {
                    retStr = String.Format(Properties.Resources.DateTimeFormatter22, minuteST, secondST);
                }
                else if (hourAll == 0 && minute == 1)
                {
                    retStr = String.Format(Properties.Resources.DateTimeFormatter23, secondST);
                }
                else
                {
                    // Covers 0 hours and 0 minutes, so the duration is under a minute.
                    retStr = String.Format(Properties.Resources.DateTimeFormatter25, secondST);
                }
            }

            return retStr;
        }
    }
}
