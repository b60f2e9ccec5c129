using System;
using MelbeRa;
using System.Linq;
using System.Linq.Expressions;
using System.Data.Entity;

namespace BrasaDex.Query
{
    public static class QueryExtensions
    {
        public static bool Between(this DateTime date, DateTime dFrom, DateTime dTo)
        {
            // The range includes dFrom and excludes dTo.
            if (date >= dFrom)
            { return date < dTo; }

            return false;
        }

        public static string TimeZoneOffsetString(this TimeSpan ts)
        {
            // The sign comes from TotalSeconds because the "hh" and "mm" formats drop it. For
            // example, -5:30 gives "-0530".
            return (ts.TotalSeconds < 0 ? "-" : "+") + ts.ToString(@"hh") + "" + ts.ToString(@"mm");
        }
        public static string ToGridDateTime(this DateTime dt)
        {
            return dt.ToString("MM/dd/yyyy hh:mm:ss tt");
        }

        /// <summary>
        /// Requires UTC input, so the month lengths are free of daylight-saving shifts. When n is
        /// zero or negative it returns zero.
        /// </summary>
        private static double SecondsInMonthsFrom(this DateTime dt, int n)
        {
            if (dt.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("Must be UTC", "dt");
            }
            double ticks = 0;

            DateTime dtFrom = dt;
            for (int i = n; i > 0; --i)
            {
                // Each month is measured from where the previous one ended, so lengths follow the
                // calendar. From 31 Jan, one month reaches 28 or 29 Feb; the next step starts
                // there.
                ticks += (dtFrom.AddMonths(1) - dtFrom).TotalSeconds;
                dtFrom = dtFrom.AddMonths(1);
            }

            return ticks;
        }

        public static long TicksInPeriod(this DateTime dt, TimePeriod period, TimeZoneInfo tzi)
        {
            switch (period.Type)
            {
                case TimePeriodType.Month:
                    // A month's length depends on its start, so it is measured from this moment
                    // converted to UTC.
                    DateTime dtUTC = TimeZoneHelper.ToUTC(dt, tzi);
                    TimeSpan ts = dtUTC.IncrementByPeriods(period, 1, tzi) - dtUTC;
                    return ts.Ticks;
                case TimePeriodType.DayOfWeek:
                case TimePeriodType.DayOfWeek2:
                    TimeSpan tsDay = TimeSpan.FromHours(24);
                    return tsDay.Ticks;

                default:
                    return period.Span.Ticks;
            }
        }

        public static DateTime IncrementByPeriods(this DateTime dt, TimePeriod period, int nPeriods, TimeZoneInfo tzi)
        {
            switch (period.Type)
            {
                case TimePeriodType.Month:
                    return TimeZoneHelper.AddPeriodToTime(dt, tzi, dt.SecondsInMonthsFrom(nPeriods));
                case TimePeriodType.DayOfWeek:
                case TimePeriodType.DayOfWeek2:
                    return TimeZoneHelper.AddPeriodToTime(dt, tzi, TimeSpan.FromHours(24).TotalSeconds * nPeriods);

                default:
                    return TimeZoneHelper.AddPeriodToTime(dt, tzi, period.Span.TotalSeconds * nPeriods);
            }
        }
        /// <summary>
        /// An extension method that looks for the longest tail of the prefix contained in the string
        /// and replaces it with the same text stripped of the marker characters
        /// </summary>
        /// <param name="thestr">The string parameter that we will act apon</param>
        /// <param name="prefix">The string prefix to check for in the string</param>
        /// <returns> String</returns>
        public static string CheckForPrefix(this String thestr, string prefix)
        {
            string tmp = thestr;
            // Tries the whole prefix, then ever shorter tails, stopping at the first tail found in
            // the string. If no tail matches, the loop ends on the exact tail "-". A prefix
            // with no such tail stops at the empty string, which is never tried.
            for (string s = prefix; s != "-" && s != ""; s = s.Substring(1))
            {
                if (thestr.Contains(s))
                {
                    tmp = thestr.Replace(s, s.Replace("-", ""));
                    break;
                }
            }
            return tmp;
        }
    }
}
