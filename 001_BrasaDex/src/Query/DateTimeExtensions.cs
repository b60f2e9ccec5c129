/*
 * Turns a comma-separated report interval string into a UTC start and end pair held in a
 * ReportInterval, working out calendar periods such as today, last week or last month in a given
 * time zone. GetInterval snaps most bounds to whole hours and then pulls the end back by one
 * millisecond. GetIntervalForQueryString works out the same periods mostly without rounding or
 * trimming. For "All", the start comes from FromDateFrom, which reads the earliest timestamp of
 * one table. StartOfWeek, FirstDayOfMonth and FirstDayOfLastMonth take a wall-clock time in the
 * zone and return the matching local midnight as UTC.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Linq.Expressions;
using MelbeRa;
using BrasaDex.DataAccess;
using BrasaDex.Query;

namespace BrasaDex.Query
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Chooses which table's earliest timestamp starts the "All" range.
        /// </summary>
        public enum MinDateFrom { agentevent, queueevent, call };
        /// <summary>
        /// Returns one tick before the earliest timestamp in the chosen table, marked as UTC and
        /// rounded down to the hour. The tick makes a value that already sits on the hour drop to
        /// the hour before: a minimum of 09:00:00 becomes 08:59:59.9999999 and then 08:00.
        /// </summary>
        static DateTime FromDateFrom(MinDateFrom mdf)
        {
            // Fallback returned when the query throws, with DateTimeKind.Unspecified. Any
            // exception is logged and swallowed.
            DateTime MinDate = new DateTime(2014, 1, 1);
            try {
                using (FBEntities fb = UnitTestAware.FBEntities())
                {
                    switch (mdf)
                    {
                        case MinDateFrom.agentevent:
                            // The stored time's kind is ignored and forced to Utc, so the stored
                            // values are read as UTC instants.
                            MinDate = new DateTime(fb.AGENT_EVENT.Min(t => t.EVENT_TIME).Ticks - 1, DateTimeKind.Utc);
                            MinDate = RoundDown(MinDate, TimeSpan.FromMinutes(60));
                            break;
                        case MinDateFrom.call:
                            MinDate = new DateTime(fb.CALL.Min(t => t.START_TIME).Ticks - 1, DateTimeKind.Utc);
                            MinDate = RoundDown(MinDate, TimeSpan.FromMinutes(60));
                            break;
                        case MinDateFrom.queueevent:
                            MinDate = new DateTime(fb.QUEUE_EVENT.Min(t => t.EVENT_TIME).Ticks - 1, DateTimeKind.Utc);
                            MinDate = RoundDown(MinDate, TimeSpan.FromMinutes(60));
                            break;
                        default:
                            // Reached only by an enum value outside the three named members, for
                            // example a cast integer.
                            MinDate = UnitTestAware.UtcNow;
                            break;
                    }
                }

            }
            catch (Exception e){ ErrorLog.Log(e); }
            return MinDate;
        }

        // Rounds a time to a nice offset
        public static DateTime RoundDown(DateTime dt, TimeSpan d)
        {
            // Integer division cuts the tick count down to a multiple of d, counted from
            // DateTime.MinValue, and the original Kind is kept. With one hour, 10:37 becomes
            // 10:00. A zero TimeSpan causes a division by zero.
            return new DateTime((dt.Ticks / d.Ticks) * d.Ticks, dt.Kind);
        }
        public static DateTime RoundUp(DateTime dt, TimeSpan d)
        {
            // Adding d minus one tick before dividing lifts any value off a boundary up to the
            // next one. 10:00 stays 10:00, but 10:00:00.0000001 becomes 11:00.
            return new DateTime(((dt.Ticks + d.Ticks - 1) / d.Ticks) * d.Ticks, dt.Kind);
        }

        /// <summary>
        /// Defaults to the call table and UTC.
        /// </summary>
        public static ReportInterval GetInterval(this string reportinterval)
        {
            return (GetInterval( reportinterval, MinDateFrom.call, TimeZoneInfo.Utc));
        }
        /// <summary>
        /// Uses the machine's local time zone.
        /// </summary>
        public static ReportInterval GetInterval(this string reportinterval,MinDateFrom mdf)
        {
            return GetInterval(reportinterval, mdf, TimeZoneInfo.Local);
        }

        public static ReportInterval GetInterval(this string reportinterval,TimeZoneInfo tzi)
        {
            return GetInterval( reportinterval, MinDateFrom.call, tzi);
        }

        /// <summary>
        /// Looks up the user's zone id and resolves it with FindSystemTimeZoneById, which throws if
        /// the id is unknown.
        /// </summary>
        public static ReportInterval GetInterval(this string reportinterval, MinDateFrom mdf, long userid)
        {
            return GetInterval(reportinterval, mdf, TimeZoneInfo.FindSystemTimeZoneById(UnitTestAware.UserTimeZone(userid)));
        }
        public static ReportInterval GetIntervalForQueryString(string reportinterval, MinDateFrom mdf, long userid)
        {
            return GetIntervalForQueryString(reportinterval, mdf, TimeZoneInfo.FindSystemTimeZoneById(UnitTestAware.UserTimeZone(userid)));
        }
        /// <summary>
        /// The first comma field names the period. "Custom Days" also needs a start field and an
        /// end field that DateTime.Parse can read. An unknown name matches no case, so Start and
        /// End keep whatever a new ReportInterval holds.
        /// </summary>
        public static ReportInterval GetInterval(this string reportinterval, MinDateFrom mdf, TimeZoneInfo tzi)
        {
            string[] args = reportinterval.Split(',');
            var ret = new ReportInterval();
            var nowstamp = UnitTestAware.UtcNow;
            // now is the wall-clock time in tzi and is used for calendar-day periods. nowstamp is
            // the UTC instant.
            var now = TimeZoneInfo.ConvertTimeFromUtc(nowstamp, tzi);
            switch (args[0])
            {
                case "Custom Days":
                    {
                        DateTime customStart = DateTime.Parse(args[1]);
                        // The parsed ticks are marked Unspecified so that ConvertTimeToUtc reads
                        // them as wall time in tzi. A Utc or Local kind paired with another zone
                        // would make the conversion throw.
                        ret.Start = TimeZoneInfo.ConvertTimeToUtc(new DateTime(customStart.Ticks, DateTimeKind.Unspecified), tzi);
                        DateTime customEnd = DateTime.Parse(args[2]);
                        ret.End = TimeZoneInfo.ConvertTimeToUtc(new DateTime(customEnd.Ticks, DateTimeKind.Unspecified), tzi);

                        break;
                    }

                case "All":
                    ret.Start = FromDateFrom(mdf);
                    // The end is the next whole UTC hour after now.
                    ret.End = RoundUp(nowstamp, TimeSpan.FromMinutes(60));
                    break;
                case "Today":
                    // Local midnight is converted to UTC and then rounded down. In a UTC+5:30
                    // zone, midnight is 18:30 UTC, so the start becomes 18:00 and covers half an
                    // hour before the local day.
                    ret.Start = RoundDown(TimeZoneInfo.ConvertTimeToUtc(now.Date, tzi), TimeSpan.FromMinutes(60));
                    // Needs to round to an even time.
                    // This forces the report to load report data data from crq
                    // since we do not pull data that is not start/end in cralookup.
                    ret.End = RoundUp(TimeZoneInfo.ConvertTimeToUtc(now, tzi), TimeSpan.FromMinutes(60));
                    break;
                case "Yesterday":
                    ret.Start = RoundDown(TimeZoneInfo.ConvertTimeToUtc(now.AddDays(-1).Date, tzi), TimeSpan.FromMinutes(60));
                    // The end is one day after the rounded start, rounded up. For whole-hour
                    // offsets it is already on the hour.
                    ret.End = RoundUp(ret.Start.AddDays(1), TimeSpan.FromMinutes(60));
                    break;
                case "thisWeek":
                    // StartOfWeek already returns UTC, so the rounding acts on the UTC value.
                    ret.Start = RoundDown(StartOfWeek(TimeZoneInfo.ConvertTimeFromUtc(nowstamp, tzi), tzi), TimeSpan.FromMinutes(60));
                    ret.End = RoundUp(nowstamp, TimeSpan.FromMinutes(60));
                    break;
                case "lastWeek":
                    now = TimeZoneInfo.ConvertTimeFromUtc(nowstamp, tzi);
                    // Runs from seven days before this week's start up to this week's start.
                    // AddDays works on the UTC value, so a DST change inside that week shifts the
                    // local start by the DST difference.
                    ret.Start = RoundDown(StartOfWeek(now, tzi).AddDays(-7), TimeSpan.FromMinutes(60));
                    ret.End = RoundUp(StartOfWeek(now, tzi), TimeSpan.FromMinutes(60));
                    break;

                case "thisMonth":
                    ret.End = RoundUp(nowstamp, TimeSpan.FromMinutes(60));
                    // Unlike the other calendar cases, the month start is not rounded here.
                    ret.Start = TimeZoneInfo.ConvertTimeFromUtc(nowstamp, tzi).FirstDayOfMonth(tzi);
                    break;
                case "lastMonth":
                    // get the first day of this month - subtract a day
                    now = TimeZoneInfo.ConvertTimeFromUtc(nowstamp, tzi);
                    ret.Start = now.FirstDayOfLastMonth(tzi);
                    ret.End = RoundUp(now.FirstDayOfMonth(tzi), TimeSpan.FromMinutes(60));
                    break;

                case "Last Hour + Current":
                    ret.End = RoundUp(nowstamp, TimeSpan.FromMinutes(60));
                    // Truncates to the current UTC hour. At 14:37 the range is 14:00 to 15:00.
                    ret.Start = new DateTime(nowstamp.Year, nowstamp.Month, nowstamp.Day, nowstamp.Hour, 0, 0, 0, DateTimeKind.Utc);
                    break;
                case "Prev Hour":
                    {
                        // now is reused as a UTC value here, not as local time. At 14:37 the range
                        // is 13:00 to 14:00.
                        now = nowstamp.AddHours(-1);
                        var d = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, 0, DateTimeKind.Utc);
                        ret.Start = d;
                        ret.End = RoundUp(d.AddHours(1), TimeSpan.FromMinutes(60));
                        break;
                    }
                case "Rolling 1 Hour":
                    ret.Start = nowstamp.AddHours(-1);
                    // Only the end is rounded, up to the next minute. The start is exactly one
                    // hour before now.
                    ret.End = RoundUp(nowstamp, TimeSpan.FromMinutes(1));
                    break;

                case "Rolling 24 Hours":
                    // These 1 hour boundaries are impossible, so ramp data is not reloaded
                    // ExceutiveReo doens't use the exact ranges - so you can always round down
                    ret.Start = RoundDown(nowstamp.AddHours(-24), TimeSpan.FromMinutes(60));
                    ret.End = RoundUp(nowstamp, TimeSpan.FromMinutes(60));
                    break;
            }

            // The Get Query, somehow is missing the last millisecond of filtered data. (Get query has >= end_time, end_time  <  )
            // that, so lets just remove that millisecond.
            ret.End = ret.End.AddMilliseconds(-1);
            // The millisecond trim runs after the switch, so it applies to every case, including
            // Custom Days. For example, 15:00 becomes 14:59:59.999.
            return (ret);
        }

        /// <summary>
        /// Recognizes the same period names as GetInterval. Open periods end at the exact current
        /// instant, there is no millisecond trim, and rounding is kept only for the Today and
        /// Yesterday starts and both "Last Hour + Current" bounds.
        /// </summary>
        public static ReportInterval GetIntervalForQueryString(string reportinterval, MinDateFrom mdf, TimeZoneInfo tzi)
        {
            string[] args = reportinterval.Split(',');
            var ret = new ReportInterval();
            var nowstamp = UnitTestAware.UtcNow;
            var now = TimeZoneInfo.ConvertTimeFromUtc(nowstamp, tzi);
            switch (args[0])
            {
                case "Custom Days":
                    {
                        DateTime customStart = DateTime.Parse(args[1]);
                        ret.Start = TimeZoneInfo.ConvertTimeToUtc(new DateTime(customStart.Ticks, DateTimeKind.Unspecified), tzi);
                        DateTime customEnd = DateTime.Parse(args[2]);
                        ret.End = TimeZoneInfo.ConvertTimeToUtc(new DateTime(customEnd.Ticks, DateTimeKind.Unspecified), tzi);

                        break;
                    }

                case "All":
                    ret.Start = FromDateFrom(mdf);
                    ret.End = nowstamp;
                    break;
                case "Today":
                    ret.Start = RoundDown(TimeZoneInfo.ConvertTimeToUtc(now.Date, tzi), TimeSpan.FromMinutes(60));
                    // Converting the wall-clock now back through tzi gives the current UTC instant
                    // again.
                    ret.End = TimeZoneInfo.ConvertTimeToUtc(now,tzi);
                    break;
                case "Yesterday":
                    ret.Start = RoundDown(TimeZoneInfo.ConvertTimeToUtc(now.AddDays(-1).Date, tzi), TimeSpan.FromMinutes(60));
                    // Exactly 24 hours after the rounded start, with no rounding applied.
                    ret.End = ret.Start.AddDays(1);
                    break;
                case "thisWeek":
                    ret.Start = StartOfWeek(TimeZoneInfo.ConvertTimeFromUtc(nowstamp, tzi), tzi);
                    ret.End = nowstamp;
                    break;
                case "lastWeek":
                    now = TimeZoneInfo.ConvertTimeFromUtc(nowstamp, tzi);
                    ret.Start = StartOfWeek(now, tzi).AddDays(-7);
                    ret.End = StartOfWeek(now, tzi);
                    break;

                case "thisMonth":
                    ret.End = nowstamp;
                    ret.Start = TimeZoneInfo.ConvertTimeFromUtc(nowstamp, tzi).FirstDayOfMonth(tzi);
                    break;
                case "lastMonth":
                    // get the first day of this month - subtract a day
                    now = TimeZoneInfo.ConvertTimeFromUtc(nowstamp, tzi);
                    ret.Start = now.FirstDayOfLastMonth(tzi);
                    ret.End = now.FirstDayOfMonth(tzi);
                    break;

                case "Last Hour + Current":
                    // This case keeps the hour rounding used by GetInterval.
                    ret.End = RoundUp(nowstamp, TimeSpan.FromMinutes(60));
                    ret.Start = new DateTime(nowstamp.Year, nowstamp.Month, nowstamp.Day, nowstamp.Hour, 0, 0, 0, DateTimeKind.Utc);
                    break;
                case "Prev Hour":
                    {
                        now = nowstamp.AddHours(-1);
                        var d = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, 0, DateTimeKind.Utc);
                        ret.Start = d;
                        ret.End = d.AddHours(1);
                        break;
                    }

                case "Rolling 1 Hour":
                    ret.Start = nowstamp.AddHours(-1);
                    ret.End = nowstamp;
                    break;


                case "Rolling 24 Hours":
                    ret.Start = nowstamp.AddHours(-24);
                    ret.End = nowstamp;
                    break;
            }


            return (ret);
        }


        /// <summary>
        /// diff is the number of days since the current culture's first day of the week. Wednesday
        /// with Sunday first gives 3. Sunday with Monday first gives -1, which is corrected to 6.
        /// The result therefore depends on the thread's culture, and dt must be a wall-clock time
        /// in tzi.
        /// </summary>
        public static DateTime StartOfWeek(this DateTime dt, TimeZoneInfo tzi)
        {

            int diff = dt.DayOfWeek - System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
            if (diff < 0)
                diff += 7;
            return TimeZoneInfo.ConvertTimeToUtc(dt.AddDays(-1 * diff).Date, tzi);
        }
        public static DateTime FirstDayOfMonth(this DateTime dt, TimeZoneInfo tzi)
        {
            // The Unspecified kind makes the conversion read the first of the month as midnight in
            // tzi.
            var ret = new DateTime(dt.Year, dt.Month, 1, 0, 0 , 0,0 ,DateTimeKind.Unspecified);
            return TimeZoneInfo.ConvertTimeToUtc(ret,tzi);
        }

        public static DateTime FirstDayOfLastMonth(this DateTime dt, TimeZoneInfo tzi)
        {
            // Stepping back one day from this month's first day (as UTC) lands in the previous
            // month, because zone offsets are under a day. For March in UTC+2, Feb 28 22:00
            // becomes Feb 27. In UTC-5, Mar 1 05:00 becomes Feb 28.
            var iter = dt.FirstDayOfMonth(tzi).AddDays(-1);
            var ret = new DateTime(iter.Year, iter.Month, 1, 0, 0, 0, 0, DateTimeKind.Unspecified);
            return TimeZoneInfo.ConvertTimeToUtc(ret, tzi);
            
        }
        /// <summary>
        /// Maps short column keys to display labels. Any key not listed, including null, is
        /// returned unchanged by the default branch.
        /// </summary>
        public static string GetRealNames(this string col)
        {
            switch (col)
            {
                case "Connected":
                    return ("Connected");
                case "Missed":
                    return ("Missed");
                case "Busy":
                    return ("Busy");
                case "Failed":
                    return ("Failed");
                case "Saturation":
                    return ("Saturation Ratio");
                case "AvailableTime":
                    return ("Available Time");
                case "BusyTime":
                    return ("Busy Time");
                case "HoldTime":
                    return ("Hold Time");
                case "AfterCallTime":
                    return ("After Call Time");
                case "OfflineTime":
                    return ("Offline Time");
                case "NamedonSkillTime":
                    return ("Named On Skill Time");
                default:
                    return (col);
            }
        }
       
    }

}
