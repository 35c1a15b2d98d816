using System;

namespace SyleLioClassLib.Extensions
{
    /// <summary>
    /// Dates of the portal: a database time is the server's local time; an administrator sees it
    /// in the time zone of the session (a TimeZoneInfo id). An empty or unknown zone leaves the
    /// time as it is.
    /// </summary>
    public static class DateTimeExtensions
    {
        /// <summary>Midnight of the Sunday that starts the current week (server time).</summary>
        public static DateTime GetStartOfWeekDate()
        {
            DateTime today = DateTime.Now.Date;
            return today.AddDays(-(int)today.DayOfWeek);
        }

        /// <summary>Midnight of the first day of the current month (server time).</summary>
        public static DateTime GetStartOfMonthDate()
        {
            DateTime today = DateTime.Now.Date;
            return new DateTime(today.Year, today.Month, 1);
        }

        /// <summary>A server time as the clock of the time zone shows it.</summary>
        public static DateTime ConvertServerTimeToLocalTime(this DateTime serverTime, string timeZoneId)
        {
            TimeZoneInfo timeZone = FindTimeZone(timeZoneId);
            if (timeZone == null)
            {
                return serverTime;
            }
            return TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(serverTime, DateTimeKind.Unspecified), TimeZoneInfo.Local, timeZone);
        }

        /// <summary>A time on the clock of the time zone as server time.</summary>
        public static DateTime ConvertLocalTimeToServerTime(this DateTime localTime, string timeZoneId)
        {
            TimeZoneInfo timeZone = FindTimeZone(timeZoneId);
            if (timeZone == null)
            {
                return localTime;
            }
            return TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(localTime, DateTimeKind.Unspecified), timeZone, TimeZoneInfo.Local);
        }

        private static TimeZoneInfo FindTimeZone(string timeZoneId)
        {
            if (string.IsNullOrEmpty(timeZoneId))
            {
                return null;
            }
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            }
            catch (TimeZoneNotFoundException)
            {
                return null;
            }
            catch (InvalidTimeZoneException)
            {
                return null;
            }
        }
    }
}
