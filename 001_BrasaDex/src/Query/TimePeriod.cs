/*
 * Turns a period label into a bucket length and a calendar kind. It generates the bucket keys that
 * cover a query range, as DateTime ticks for most kinds and as weekday ordinals for DayOfWeek, and
 * it also steps, counts and compares periods. Fixed-length kinds step by Span, and their ranges
 * are walked in UTC. DayOfWeek, DayOfWeek2 and Month carry Seconds = -1 and use calendar
 * arithmetic. GetEnumerable dispatches on Type and stores the produced sequence in EnumUsed, which
 * the SetEnumUsedFromDictionary overloads can fill from existing data keys instead. Next,
 * GetHourlyBased and LongPeriodToLocalPeriod map single values onto the same key scheme.
 */
using System;
using MelbeRa;
using System.Collections.Generic;
using System.Linq;

namespace BrasaDex.Query
{
    public class TimePeriod
    {
        /// <summary>
        /// Bucket length in seconds for fixed-length kinds, or -1 for the calendar kinds. Span
        /// converts it for stepping, and operator &gt; relies on the -1 marker to separate calendar
        /// kinds from fixed ones.
        /// </summary>
        private long Seconds { get; set; }
        public TimePeriodType Type { get; set; }
        /// <summary>
        /// Last key sequence produced by GetEnumerable or taken from a dictionary. The values come
        /// from iterators or LINQ, so they are deferred and are recomputed each time the sequence
        /// is enumerated.
        /// </summary>
        public IEnumerable<long> EnumUsed { get; private set; }

        /// <summary>
        /// Prefix of the numbered value fields of a matrix row; field n holds column n.
        /// </summary>
        public const string AggregateFieldByNumber = "Aggregate_";
        
        /// <summary>
        /// Keys follow System.DayOfWeek numbering, with Sunday = 0. GetDayOfWeekEnumerable yields
        /// these keys in ascending order because the dictionary is sorted.
        /// </summary>
        public static SortedDictionary<int, string> Days = new SortedDictionary<int, string>() 
        {
            {0, "Sunday"},
            {1, "Monday"},
            {2, "Tuesday"},
            {3, "Wednesday"},
            {4, "Thursday"},
            {5, "Friday"},
            {6, "Saturday"},
        };
        /// <summary>
        /// Keys match DateTime.Month, which runs from 1 to 12.
        /// </summary>
        public static SortedDictionary<int, string> Months = new SortedDictionary<int, string>()
        {
            {1, "January"},
            {2, "February"},
            {3, "March"},
            {4, "April"},
            {5, "May"},
            {6, "June"},
            {7, "July"},
            {8, "August"},
            {9, "September"},
            {10, "October"},
            {11, "November"},
            {12, "December"},
        };

        /// <summary>
        /// Matches the label exactly and is case-sensitive; for example, "Hour" gives Seconds =
        /// 3600 and Type = Hour. Any other label throws ArgumentOutOfRangeException, so no instance
        /// exists with an unset Type.
        /// </summary>
        public TimePeriod(string timePeriod)
        {
            switch (timePeriod)
            {
                case "1 Second":
                    Seconds = 1;
                    Type = TimePeriodType.Sec1;
                    break;

                case "1 Minute":
                    Seconds = 60;
                    Type = TimePeriodType.Min1;
                    break;

                case "15 Minutes":
                    Seconds = 15 * 60;
                    Type = TimePeriodType.Min15;
                    break;

                case "30 Minutes":
                    Seconds = 30 * 60;
                    Type = TimePeriodType.Min30;
                    break;

                case "Hour":
                    Seconds = 60 * 60;
                    Type = TimePeriodType.Hour;
                    break;

                case "Day":
                    Seconds = 60 * 60 * 24;
                    Type = TimePeriodType.Day;
                    break;

                case "Week":
                    Seconds = 60 * 60 * 24 * 7;
                    Type = TimePeriodType.Week;
                    break;

                case "Day of Week":
                    Seconds = -1;
                    Type = TimePeriodType.DayOfWeek;
                    break;

                case "Day of Week 2":
                    Seconds = -1;
                    Type = TimePeriodType.DayOfWeek2;
                    break;

                case "Month":
                    Seconds = -1;
                    Type = TimePeriodType.Month;
                    break;

                default:
                    throw new ArgumentOutOfRangeException("Invalid time period.");
            }
        }

        /// <summary>
        /// Overrides the length set by the constructor. Span and the comparison operators read the
        /// new value, and passing -1 makes a fixed kind compare like a calendar kind in operator
        /// &gt;.
        /// </summary>
        public void SetSeconds(long seconds)
        {
            Seconds = seconds;
        }
        /// <summary>
        /// Stores the dictionary's live key collection, so keys added to or removed from dict later
        /// show up in EnumUsed.
        /// </summary>
        public void SetEnumUsedFromDictionary(Dictionary<long,double> dict)
        {
            EnumUsed = dict.Keys;
        }

        /// <summary>
        /// For DayOfWeek, reduces the date keys to distinct weekday ordinals sorted ascending; keys
        /// falling on a Monday, a Friday and another Monday give 1, 5. Every other kind keeps one
        /// tick value per key, in dictionary order.
        /// </summary>
        public void SetEnumUsedFromDictionary(Dictionary<DateTime, Dictionary<Int64,GroupUseHistory>> dict)
        {
            if (Type != TimePeriodType.DayOfWeek)
            {
                EnumUsed = dict.Keys.Select(u => u.Ticks);
            }
            else
            {
                EnumUsed = dict.Keys.Select(u => (long)u.DayOfWeek).Distinct().OrderBy(u => u);
            }
        }
        /// <summary>
        /// Each branch both returns the sequence and stores it in EnumUsed. The branch iterators
        /// run lazily, so argument checks and exceptions surface on the first enumeration, not on
        /// this call.
        /// </summary>
        public IEnumerable<long> GetEnumerable(DateTime dtStart, DateTime dtEnd, TimeZoneInfo tzi)
        {
            switch (Type)
            {
                    
                case TimePeriodType.Month:
                    return EnumUsed = GetMonthsEnumerable(dtStart.Month, dtStart.Year, dtEnd.Month, dtEnd.Year, tzi);
                case TimePeriodType.DayOfWeek:
                    return EnumUsed = GetDayOfWeekEnumerable();
                case TimePeriodType.DayOfWeek2:
                    return EnumUsed = GetDayOfWeek2Enumerable(dtStart, dtEnd, tzi);
                case TimePeriodType.Day:
                    return EnumUsed = GetDayEnumerable(dtStart, dtEnd,tzi);
                case TimePeriodType.Week:
                    return EnumUsed = GetWeekEnumerable(dtStart, dtEnd, tzi);
                default:
                    return EnumUsed = GetDefaultEnumerable(dtStart, dtEnd, tzi);
            }
        }
        /// <summary>
        /// Serves Sec1, Min1, Min15, Min30 and Hour. It walks from start (inclusive) to end
        /// (exclusive) in UTC ticks, so each step is exactly one Span even across a DST change.
        /// Local inputs are converted back to the user's zone before each value is yielded.
        /// </summary>
        private IEnumerable<long> GetDefaultEnumerable(DateTime dtStart, DateTime dtEnd, TimeZoneInfo tzi)
        {           
            long ticks = dtStart.Ticks;
            var span = Span.Ticks;                        
            // Span is read before this guard, so for Month the Span getter throws first; both
            // throws happen only once enumeration begins.
            if (Type == TimePeriodType.Month || Type == TimePeriodType.DayOfWeek)
            {
                throw new Exception("Wrong enumerable provider.");
            }


            long ticksUtc = 0;
            long ticksUtcEnd = 0;

            bool inUtc = dtStart.Kind == DateTimeKind.Utc;          
            if (!inUtc) // so they are in user's local
            {
                // since it's not UTC, it may not be a monotonic series if we enumerate these things
                ticksUtc = TimeZoneHelper.ToUTC(dtStart, tzi).Ticks;
                ticksUtcEnd = TimeZoneHelper.ToUTC(dtEnd, tzi).Ticks;
            }
            else
            {
                ticksUtc = dtStart.Ticks;
                ticksUtcEnd = dtEnd.Ticks;
            }            

            // For example, Hour from 00:00 to 03:00 UTC yields 00:00, 01:00 and 02:00; 03:00 is
            // excluded by the < test.
            for(; ticksUtc < ticksUtcEnd; ticksUtc += span)
            {
                if (!inUtc)
                {
                    ticks = TimeZoneHelper.ToUserLocal(new DateTime(ticksUtc, System.DateTimeKind.Utc), tzi).Ticks;
                    yield return ticks;
                }
                else
                {
                    yield return ticksUtc;
                }

            }
        }
        /// <summary>
        /// Like the default walk, but weeks are aligned to Sunday and the yielded values are
        /// shifted when the start lies in daylight time and a later week does not.
        /// </summary>
        private IEnumerable<long> GetWeekEnumerable(DateTime dtStart, DateTime dtEnd, TimeZoneInfo tzi)
        {
            long ticks = dtStart.Ticks;
            var span = Span.Ticks;
            if (Type == TimePeriodType.Month || Type == TimePeriodType.DayOfWeek)
            {
                throw new Exception("Wrong enumerable provider.");
            }


            long ticksUtc = 0;
            long ticksUtcEnd = 0;

            bool inUtc = dtStart.Kind == DateTimeKind.Utc;
            // Moves the start back to the preceding Sunday; a Wednesday (3) has 3 days subtracted,
            // and a Sunday stays as it is.
            int daysToEnd = (-1) * (int)dtStart.DayOfWeek;
            dtStart = dtStart.AddDays(daysToEnd);
            if (!inUtc) // so they are in user's local
            {
                // since it's not UTC, it may not be a monotonic series if we enumerate these things
                ticksUtc = TimeZoneHelper.ToUTC(dtStart, tzi).Ticks;
                ticksUtcEnd = TimeZoneHelper.ToUTC(dtEnd, tzi).Ticks;
            }
            else
            {
                ticksUtc = dtStart.Ticks;
                ticksUtcEnd = dtEnd.Ticks;
            }
            for (; ticksUtc < ticksUtcEnd; ticksUtc += span)
            {
                DateTime InUtc = new DateTime(ticksUtc, DateTimeKind.Utc);
                // Only the yielded copy is shifted, while ticksUtc keeps stepping unshifted, so
                // the correction does not accumulate. The shift is |base offset| minus |offset at
                // start|, taken per component: base -5h with daylight -4h gives +1h, while base
                // +1h with daylight +2h gives -1h.
                if (tzi.IsDaylightSavingTime(dtStart) && !tzi.IsDaylightSavingTime(InUtc))
                {
                    TimeSpan baseTimeSpan = tzi.BaseUtcOffset.Duration();
                    TimeSpan utcOffset = tzi.GetUtcOffset(dtStart);
                    int hours = Math.Abs(baseTimeSpan.Hours) - Math.Abs(utcOffset.Hours), minutes = Math.Abs(baseTimeSpan.Minutes) - Math.Abs(utcOffset.Minutes), seconds = Math.Abs(baseTimeSpan.Seconds) - Math.Abs(utcOffset.Seconds);
                    InUtc = InUtc.Add(new TimeSpan(hours, minutes, seconds));
                }

                if (!inUtc)
                {
                    DateTime Local = TimeZoneHelper.ToUserLocal(new DateTime(InUtc.Ticks,
                        System.DateTimeKind.Utc), tzi);

                    ticks = Local.Ticks;
                    yield return ticks;
                }
                else
                {
                    yield return InUtc.Ticks;
                }

            }
        }
        /// <summary>
        /// Counts days between the UTC-converted bounds but builds each key by adding whole days to
        /// the original start. Local inputs therefore keep their time of day on every step, and UTC
        /// inputs get the same daylight shift as weeks.
        /// </summary>
        private IEnumerable<long> GetDayEnumerable(DateTime dtStart, DateTime dtEnd, TimeZoneInfo tzi)
        {
            if (Type == TimePeriodType.Month || Type == TimePeriodType.DayOfWeek)
            {
                throw new Exception("Wrong enumerable provider.");
            }


            long ticksUtc = 0;
            DateTime dtStartUtc;
            DateTime dtEndUtc;

            bool inUtc = dtStart.Kind == DateTimeKind.Utc;
            if (!inUtc) // so they are in user's local
            {
                dtStartUtc = TimeZoneHelper.ToUTC(dtStart, tzi);
                dtEndUtc = TimeZoneHelper.ToUTC(dtEnd, tzi);
            }
            else
            {
                dtStartUtc = dtStart;
                dtEndUtc = dtEnd;
            }
            // Rounding to one decimal absorbs a DST hour: local midnights a week apart across
            // spring-forward span 6.958 days, which rounds to 7.0 and gives seven keys. Any
            // remaining fraction adds a day, since 2.5 runs i = 0, 1, 2.
            double numberOfdaysToDestination = Math.Round((dtEndUtc - dtStartUtc).TotalDays, 1);
            for(long i = 0; i < numberOfdaysToDestination; i++)
            {
                // AddDays on the local start keeps calendar days aligned, so the yielded ticks are
                // local-day keys even though the variable is named ticksUtc.
                DateTime dtNew = dtStart.AddDays(i);
                if (!inUtc) // so they are in user's local
                {
                    // since it's not UTC, it may not be a monotonic series if we enumerate these things
                    ticksUtc = dtNew.Ticks;
                    yield return ticksUtc;
                }
                else
                {
                    if (tzi.IsDaylightSavingTime(dtStart) && !tzi.IsDaylightSavingTime(dtNew))
                    {
                        TimeSpan baseTimeSpan = tzi.BaseUtcOffset.Duration();
                        TimeSpan utcOffset = tzi.GetUtcOffset(dtStart);
                        int hours = Math.Abs(baseTimeSpan.Hours) - Math.Abs(utcOffset.Hours), minutes = Math.Abs(baseTimeSpan.Minutes) - Math.Abs(utcOffset.Minutes), seconds = Math.Abs(baseTimeSpan.Seconds) - Math.Abs(utcOffset.Seconds);
                        dtNew = dtNew.Add(new TimeSpan(hours,minutes,seconds));
                    }
                    ticksUtc = dtNew.Ticks;
                    yield return ticksUtc;
                }
                
            }

        }

        /// <summary>
        /// Ignores the range and always yields 0 through 6 for DayOfWeek. Any other Type throws on
        /// enumeration.
        /// </summary>
        private IEnumerable<long> GetDayOfWeekEnumerable()
        {
            switch(Type)
            {
                case TimePeriodType.DayOfWeek:
                    {
                        foreach (int day in TimePeriod.Days.Keys)
                        {
                            yield return day;
                        }
                        break;
                    }
                default:
                    {
                        throw new Exception("Wrong enumerable provider.Day of Week enumerator enumerates integers 0-7. not");
                    }
            }
        }

        /// <summary>
        /// Truncates both bounds to midnight with Unspecified kind. It yields the start and then
        /// each value QueryExtensions.IncrementByPeriods returns, for as long as it stays at or
        /// before the truncated end.
        /// </summary>
        private IEnumerable<long> GetDayOfWeek2Enumerable(DateTime dtStart, DateTime dtEnd, TimeZoneInfo tzi)
        {
            if (Type == TimePeriodType.DayOfWeek2)
            {
                DateTime dtStrt = new DateTime(dtStart.Year, dtStart.Month, dtStart.Day, 0, 0, 0, 0, System.DateTimeKind.Unspecified);
                dtEnd = new DateTime(dtEnd.Year, dtEnd.Month, dtEnd.Day, 0, 0, 0, 0, System.DateTimeKind.Unspecified);
                // The <= test makes the end day inclusive, unlike the half-open default and week
                // walks.
                while (dtStrt.Ticks <= dtEnd.Ticks)
                {
                    yield return dtStrt.Ticks;
                    dtStrt = QueryExtensions.IncrementByPeriods(dtStrt, this, 1, tzi);
                }
                
            }
            else
            {
                throw new Exception("Wrong enumerable provider.");
            }           
        }
        /// <summary>
        /// Calendar kinds are already local keys or ordinals and pass through unchanged. Other
        /// kinds treat period as UTC ticks and convert them into tzi's local time.
        /// </summary>
        public long LongPeriodToLocalPeriod(long period, TimeZoneInfo tzi)
        {
            switch (Type)
            {
                case TimePeriodType.DayOfWeek:
                case TimePeriodType.DayOfWeek2:
                case TimePeriodType.Month:
                    return period;
                default:
                    return (TimeZoneInfo.ConvertTimeFromUtc(new DateTime(period, DateTimeKind.Utc), tzi).Ticks);
            }
        }
        /// <summary>
        /// Yields the first day of each month at midnight (Unspecified) from the start month to the
        /// end month inclusive. The day and time of the inputs are dropped.
        /// </summary>
        private IEnumerable<long> GetMonthsEnumerable(int start, int startYear, int end, int endYear, TimeZoneInfo tzi)
        {
            if (Type == TimePeriodType.Month)
            {
                var dtStrt = new DateTime(startYear, start, 1, 0, 0, 0, 0, DateTimeKind.Unspecified);
                var dtEnd = new DateTime(endYear, end, 1, 0, 0, 0, 0, DateTimeKind.Unspecified);
                // The count is month difference + 1; November of one year through February of the
                // next gives 1*12 + 2 - 11 + 1 = 4. An end month before the start makes the count
                // negative, and Enumerable.Range then throws ArgumentOutOfRangeException.
                IEnumerable<DateTime> range = Enumerable.Range(0, ((dtEnd.Year - dtStrt.Year) * 12) + (dtEnd.Month) - dtStrt.Month + 1).Select(dtStrt.AddMonths);
                
                foreach (var m in range)
                {
                    long ticks = m.Ticks;
                    yield return ticks;
                }
            }
            else
            {
                throw new Exception("Wrong enumerable provider.");
            }
        }

        /// <summary>
        /// Gives the key that follows current under the same scheme GetEnumerable produces: month
        /// and day steps use calendar arithmetic, and other kinds add one Span.
        /// </summary>
        public long Next(long current)
        {
            switch (Type)
            {
                case TimePeriodType.Month:
                    {
                        var end = new DateTime(current, DateTimeKind.Unspecified);
                        var next = end.AddMonths(1);
                        return next.Ticks;
                    }
                case TimePeriodType.DayOfWeek:
                    {
                        // Traces as current % 7 + 1: 2 gives 3, 6 gives 7, and 7 gives 1.
                        long next = current % 7;
                        return next + 1;
                    }
                case TimePeriodType.DayOfWeek2:
                    {
                        var end = new DateTime(current, DateTimeKind.Unspecified);
                        var next = end.AddDays(1);
                        return next.Ticks;
                    }
                default:
                    {
                        // Day and Week add a fixed 86400 or 604800 seconds of ticks here, with no
                        // daylight adjustment.
                        return current + Span.Ticks;
                    }
            }
        }
        /// <summary>
        /// Both dates go through TimeZoneHelper.ToUTC and are ordered first, so the argument order
        /// does not matter and the result is never negative.
        /// </summary>
        public int NumberOfPeriodsBetween(DateTime dtA, DateTime dtB, TimeZoneInfo tzi)
        {

            DateTime dtLower, dtHigher;
            DateTime dtAUtc = TimeZoneHelper.ToUTC(dtA, tzi);
            DateTime dtBUtc = TimeZoneHelper.ToUTC(dtB, tzi);
            if (dtAUtc > dtBUtc)
            {
                dtHigher = dtAUtc;
                dtLower = dtBUtc;
            }
            else
            {
                dtHigher = dtBUtc;
                dtLower = dtAUtc;
            }
            switch (Type)
            {
                case TimePeriodType.Month:
                    {
                        // Only year and month count, so the 31st of one month to the 1st of the
                        // next gives 1.
                        return (dtHigher.Year - dtLower.Year) * 12 + dtHigher.Month - dtLower.Month;
                    }
                case TimePeriodType.DayOfWeek:
                case TimePeriodType.DayOfWeek2:
                    {
                        return (int)(((dtHigher - dtLower).Ticks) / (TimeSpan.FromHours(24).Ticks));
                    }
                default:
                    {
                        // Integer division truncates partial periods: 90 minutes with Hour gives
                        // 1. The result is cast to int.
                        return (int)((dtHigher - dtLower).Ticks / Span.Ticks);
                    }
            }
        }

        /// <summary>
        /// Fixed kinds return Seconds, and DayOfWeek is treated as 24 hours. DayOfWeek2 and Month
        /// throw, so callers must route those kinds through calendar arithmetic instead.
        /// </summary>
        public TimeSpan Span
        {
            get
            {
                switch (Type)
                {
                    case TimePeriodType.Sec1:
                    case TimePeriodType.Min1:
                    case TimePeriodType.Min15:
                    case TimePeriodType.Min30:
                    case TimePeriodType.Hour:
                    case TimePeriodType.Day:
                    case TimePeriodType.Week:
                        {
                            return TimeSpan.FromSeconds(Seconds);
                        }
                    case TimePeriodType.DayOfWeek:
                        {
                            return TimeSpan.FromSeconds(86400);
                        }                   
                    default:
                        throw new Exception("Span not supported for TimePeriod type = " + Type.ToString());
                }

            }
        }

        /// <summary>
        /// Ranks periods by size. A null on either side gives false. Two fixed kinds compare
        /// Seconds, and mixed or calendar pairs follow the type rules below.
        /// </summary>
        public static bool operator >(TimePeriod tp1, TimePeriod tp2)
        {
            bool gr = false;
            if (tp1 == null || tp2 == null)
            {
                gr = false;
            }
            else
            {
                if ((tp1.Seconds != -1) && (tp2.Seconds != -1))
                {
                    gr = tp1.Seconds > tp2.Seconds;
                }
                else if ((tp1.Seconds == -1) && (tp2.Seconds != -1))
                {
                    // && binds tighter than ||: Month beats every fixed kind, and the day-of-week
                    // kinds beat fixed kinds other than Week and Day. So DayOfWeek > Hour is true,
                    // while DayOfWeek > Day is false.
                    gr = (tp1.Type == TimePeriodType.DayOfWeek || tp1.Type == TimePeriodType.DayOfWeek2) && !(tp2.Type == TimePeriodType.Week || tp2.Type == TimePeriodType.Day ) || tp1.Type == TimePeriodType.Month; // this with any other time span
                }
                else if ((tp1.Seconds != -1) && (tp2.Seconds == -1))
                {
                    gr = (tp1.Type == TimePeriodType.Week) && (tp2.Type == TimePeriodType.DayOfWeek  || tp2.Type == TimePeriodType.DayOfWeek2); // week is bigger than day of week
                }
                else
                {
                    gr = ((tp1.Type == TimePeriodType.Month) && (tp2.Type == TimePeriodType.DayOfWeek || tp2.Type == TimePeriodType.DayOfWeek2)); // this with daystep  based,  which is small
                }
            }
            return gr;
        }
        /// <summary>
        /// Traced example: Hour &lt; Day has differing types and Hour &gt; Day is false, so it
        /// returns true. Day &lt; Day matches in both fields and returns false.
        /// </summary>
        public static bool operator <(TimePeriod tp1, TimePeriod tp2)
        {
            // Defined as "not equal in type and length and not greater", comparing values
            // because no equality operator is declared.
            return (tp1?.Type != tp2?.Type || tp1?.Seconds != tp2?.Seconds) && !(tp1 > tp2);
        }

        /// <summary>
        /// Maps a timestamp onto a grouping key. Month gives the first of its month, the
        /// day-of-week kinds give the weekday ordinal, and the remaining kinds give ticks,
        /// optionally reduced to time of day.
        /// </summary>
        internal long GetHourlyBased(DateTime dtIn, TimePeriod tp = null)
        {
            if (Type == TimePeriodType.Month)
            {
                DateTime n = new DateTime(dtIn.Year, dtIn.Month, 1, 0, 0, 0, 0, System.DateTimeKind.Unspecified);
                return n.Ticks;
            }
            else if (Type == TimePeriodType.DayOfWeek || Type == TimePeriodType.DayOfWeek2)
            {
                return ((int)dtIn.DayOfWeek);
            }
            else if (Type == TimePeriodType.Day)
            {
                // Rebuilding from whole components keeps the Kind but drops ticks below one
                // millisecond.
                DateTime n = new DateTime(dtIn.Year, dtIn.Month, dtIn.Day, dtIn.Hour, dtIn.Minute, dtIn.Second, dtIn.Millisecond,  dtIn.Kind);
                return n.Ticks;
            }
            else if (tp == null)
            {
                return dtIn.Ticks;
            }
            else
            {
                // Placing the time of day on a fixed calendar date makes equal clock times from
                // different days give the same key; any non-null tp selects this branch.
                var dt = new DateTime(2000, 1, 31, dtIn.Hour, dtIn.Minute, dtIn.Second, dtIn.Millisecond, dtIn.Kind);
                return dt.Ticks;
            }
        }
    }
}
