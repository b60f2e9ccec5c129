/*
 * Builds usage statistics for one line group over the window from StartTime up to EndTime. The
 * constructor takes each line's starting in-use state from its latest event in the 24 hours before
 * StartTime and creates one LineUseHistory per line. UpdateHistoryProperties then replays the
 * window's events one period at a time into those shared LineHistories, recording the peak number
 * of lines in use per local period. AvgLinesInUseByLocalTime is computed lazily from each line's
 * LineUsageByUTC on first read, so it depends on that replay having finished inside the
 * constructor.
 */
using System;
using MelbeRa;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;

namespace BrasaDex.Query
{
    public class GroupUseHistory
    {
        /// <summary>
        /// Wraps one line event with the period and time zone needed to work out its bucket key in
        /// BucketKey.
        /// </summary>
        internal class BucketedLineEvent
        {
            /// <summary>
            /// Read only by BucketKey, where its Type chooses how the event time is rounded.
            /// </summary>
            private readonly TimePeriod period;

            private LINE_EVENT lineEvent;

            private TimeZoneInfo tzi;

            public BucketedLineEvent(LINE_EVENT lineEvent, TimePeriod period, TimeZoneInfo tzi)
            {
                this.period = period;
                LineEvent = lineEvent;
                Tzi = tzi;
            }

            public LINE_EVENT LineEvent
            {
                get
                {
                    return lineEvent;
                }

                private set
                {
                    lineEvent = value;
                }
            }

            public TimeZoneInfo Tzi
            {
                get
                {
                    return tzi;
                }

                private set
                {
                    tzi = value;
                }
            }

            /// <summary>
            /// The stored EVENT_TIME ticks are relabelled as UTC without shifting, then converted
            /// to the user's zone. Month rounds down to local midnight on day 1, so a local time on
            /// the 17th of a month maps to the 1st at 00:00. DayOfWeek keeps the unrounded local
            /// ticks. Every other type returns the raw UTC ticks, so only Month and DayOfWeek
            /// produce keys on the local clock.
            /// </summary>
            public long BucketKey
            {
                get
                {
                    DateTime utcTime;
                    DateTime eventTime = LineEvent.EVENT_TIME;
                    // Whatever Kind EVENT_TIME carried is discarded here and only its tick count
                    // is kept.
                    utcTime = new DateTime(eventTime.Ticks, DateTimeKind.Utc);
                    DateTime localTime = TimeZoneHelper.ToUserLocal(utcTime, Tzi);
                    switch (period.Type)
                    {
                        case TimePeriodType.Month:
                            return new DateTime(localTime.Year, localTime.Month, 1, 0, 0, 0, 0, localTime.Kind).Ticks;
                        case TimePeriodType.DayOfWeek:
                            return localTime.Ticks;
                        default:
                            return utcTime.Ticks;
                    }
                }
            }
        }

        /// <summary>
        /// Null until AvgLinesInUseByLocalTime is first read, then reused as a cache, so later
        /// reads never recompute it.
        /// </summary>
        private Dictionary<long, double> avgLinesInUse;

        private long lineGroupId;

        private long lineCount;

        private string groupName;

        private string groupType;

        private DateTime startTime;

        private DateTime endTime;

        private TimePeriod period;

        private TimePeriod outerPeriod;

        private TimeZoneInfo tzInfo;

        private LineUseHistory[] lineHistories;

        /// <summary>
        /// Filled by UpdateHistoryProperties and keyed by local period, or by day index 0 to 6 when
        /// Period is DayOfWeek2.
        /// </summary>
        private Dictionary<long, double> maxLinesInUse;

        public long LINE_GROUP_ID
        {
            get
            {
                return lineGroupId;
            }

            protected set
            {
                lineGroupId = value;
            }
        }

        public long LINE_COUNT
        {
            get
            {
                return lineCount;
            }

            protected set
            {
                lineCount = value;
            }
        }

        public string GROUP_NAME
        {
            get
            {
                return groupName;
            }

            protected set
            {
                groupName = value;
            }
        }

        public string GROUP_TYPE
        {
            get
            {
                return groupType;
            }

            protected set
            {
                groupType = value;
            }
        }

        public DateTime StartTime
        {
            get
            {
                return startTime;
            }

            protected set
            {
                startTime = value;
            }
        }

        public DateTime EndTime
        {
            get
            {
                return endTime;
            }

            protected set
            {
                endTime = value;
            }
        }

        public TimePeriod Period
        {
            get
            {
                return period;
            }

            private set
            {
                period = value;
            }
        }

        public TimePeriod OuterPeriod
        {
            get
            {
                return outerPeriod;
            }

            private set
            {
                outerPeriod = value;
            }
        }

        public TimeZoneInfo TZInfo
        {
            get
            {
                return tzInfo;
            }

            private set
            {
                tzInfo = value;
            }
        }

        public LineUseHistory[] LineHistories
        {
            get
            {
                return lineHistories;
            }

            private set
            {
                lineHistories = value;
            }
        }

        public Dictionary<long, double> MaxLinesInUseByLocalTime
        {
            get
            {
                return maxLinesInUse;
            }

            private set
            {
                maxLinesInUse = value;
            }
        }

        public Dictionary<long, double> AvgLinesInUseByLocalTime
        {
            get
            {
                // For every type except DayOfWeek2, this steps one Period at a time from StartTime
                // while the step is before EndTime. For each step it adds each line's average use
                // under the UTC-based key and stores the total under the key for that step's local
                // time. Every line must hold an entry for each UTC key, because the dictionary
                // indexer throws KeyNotFoundException when one is missing.
                if (avgLinesInUse == null)
                {
                    avgLinesInUse = new Dictionary<long, double>();
                    DateTime periodStart = StartTime;
                    DateTime periodEnd = QueryExtensions.IncrementByPeriods(StartTime, Period, 1, TZInfo);
                    if (Period.Type != TimePeriodType.DayOfWeek2)
                    {
                        while (periodStart < EndTime)
                        {
                            double total = 0.0;
                            LineUseHistory[] lineHistories = LineHistories;
                            foreach (LineUseHistory lineUseHistory in lineHistories)
                            {
                                long utcPeriod = Period.GetHourlyBased(periodStart, OuterPeriod);
                                total += AvgLinesInPeriod(utcPeriod, lineUseHistory.LineUsageByUTC[utcPeriod]);
                            }
                            DateTime localTime = TimeZoneInfo.ConvertTimeFromUtc(periodStart, TZInfo);
                            avgLinesInUse[Period.GetHourlyBased(localTime, OuterPeriod)] = total;
                            periodStart = QueryExtensions.IncrementByPeriods(periodStart, Period, 1, TZInfo);
                            periodEnd = QueryExtensions.IncrementByPeriods(periodEnd, Period, 1, TZInfo);
                        }
                    }
                    else
                    {
                        // One accumulator per day index 0 to 6, matching the DayOfWeek values used
                        // as keys in UpdateHistoryProperties.
                        dynamic[] days = new dynamic[7]
                        {
                            new ExpandoObject(),
                            new ExpandoObject(),
                            new ExpandoObject(),
                            new ExpandoObject(),
                            new ExpandoObject(),
                            new ExpandoObject(),
                            new ExpandoObject()
                        };
                        foreach (dynamic day in days)
                        {
                            day.Sum = 0.0;
                            day.Count = 0L;
                        }
                        for (long dayIndex = 0L; dayIndex < 7L; dayIndex++)
                        {
                            LineUseHistory[] lineHistories = LineHistories;
                            foreach (LineUseHistory lineUseHistory in lineHistories)
                            {
                                // A line with no usage recorded for a day adds nothing to that
                                // day's sum.
                                if (lineUseHistory.LineUsageByUTC.ContainsKey(dayIndex))
                                {
                                    double value = AvgLinesInPeriod(dayIndex, lineUseHistory.LineUsageByUTC[dayIndex]);
                                    days[dayIndex].Sum += value;
                                }
                                else
                                {
                                    days[dayIndex].Sum += 0;
                                }
                            }
                            // Count rises once per day, not once per line, so every Count ends at
                            // 1 and the stored value is the sum across lines. For example, lines
                            // averaging 0.5 and 0.2, plus a line with no entry, give 0.7 / 1 =
                            // 0.7.
                            days[dayIndex].Count++;
                        }
                        for (int i = 0; i < days.Length; i++)
                            avgLinesInUse[i] = days[i].Sum / (double)days[i].Count;
                    }
                }
                return avgLinesInUse;
            }
        }

        /// <summary>
        /// Gives the fraction of the period a line was busy, averaged over the NPeriods occurrences
        /// merged into usage. For example, 30 minutes in use across two one-hour occurrences gives
        /// 30 / (60 × 2) = 0.25. The divisor is a double, so a zero NPeriods yields Infinity or NaN
        /// instead of throwing.
        /// </summary>
        private double AvgLinesInPeriod(long periodTicks, LineUseHistory.LineUsage usage)
        {
            return usage.TotalTicks / ((double)QueryExtensions.TicksInPeriod(new DateTime(periodTicks, DateTimeKind.Utc), Period, TZInfo) * (double)usage.NPeriods);
        }

        public GroupUseHistory(ExclusiveEntities db, LINE_GROUP group, DateTime startTime, DateTime endTime, TimePeriod period, TimeZoneInfo tzInfo, TimePeriod outerPeriod = null)
        {
            LINE_GROUP_ID = group.LINE_GROUP_ID;
            LINE_COUNT = LinesInUseQuery.GroupMaxLines(group);
            GROUP_NAME = group.DESCRIPTION;
            GROUP_TYPE = group.LINE_TYPE.DESCRIPTION;
            StartTime = startTime;
            EndTime = endTime;
            Period = period;
            OuterPeriod = outerPeriod;
            TZInfo = tzInfo;
            // Lines are numbered from 1 to LINE_COUNT, and line n is stored in slot n − 1.
            LineHistories = new LineUseHistory[LINE_COUNT];
            MaxLinesInUseByLocalTime = new Dictionary<long, double>();
            avgLinesInUse = null;
            // A 24-hour look-back fixes the state each line has when the window opens. A line with
            // no event in that day starts as not in use.
            DateTime oneDayPrev = StartTime.Subtract(TimeSpan.FromHours(24.0));
            // ToList runs the database query once, so the per-line filtering below works on memory
            // only.
            List<LINE_EVENT> priorEvents = db.LINE_EVENT.Where((LINE_EVENT lineEvent) => lineEvent.LINE_GROUP_ID == LINE_GROUP_ID && lineEvent.EVENT_TIME < StartTime && lineEvent.EVENT_TIME >= oneDayPrev).ToList();
            IEnumerable<BucketedLineEvent> kEventsPreExtras = from lineEvent in priorEvents
                                               select new BucketedLineEvent(lineEvent, Period, TZInfo);
            for (long lineNumber = 1L; lineNumber <= LINE_COUNT; lineNumber++)
            {
                // The lambda captures lineNumber, but it is run by Any and First in the same
                // iteration, so it always sees the current line.
                IEnumerable<BucketedLineEvent> lineEvents = kEventsPreExtras.Where((BucketedLineEvent ke) => ke.LineEvent.LINE_NUMBER == lineNumber);
                // With Month periods, all events in a month share one key. The "latest" event
                // among those ties is then whichever comes first in the list order, since
                // OrderByDescending keeps that order for equal keys.
                IOrderedEnumerable<BucketedLineEvent> newestFirst = lineEvents.OrderByDescending((BucketedLineEvent ke) => ke.BucketKey);
                bool inUse = false;
                if (newestFirst.Any())
                {
                    LINE_EVENT lastEvent = newestFirst.First().LineEvent;
                    inUse = lastEvent.IN_USE;
                }
                LineUseHistory lineUseHistory = new LineUseHistory(lineNumber, LINE_GROUP_ID, inUse, StartTime, EndTime, Period, TZInfo, OuterPeriod);
                LineHistories[lineNumber - 1] = lineUseHistory;
            }
            // Must run after every slot of LineHistories is filled, since it reads InUse and calls
            // ProcessEvent on each line.
            UpdateHistoryProperties();
        }

        private void UpdateHistoryProperties()
        {
            // Queries through its own context from DataAccess.UnitTestAware instead of the
            // constructor's db, and disposes it at the end of the block.
            using (ExclusiveEntities exclusiveEntities = DataAccess.UnitTestAware.ExclusiveEntities())
            {
                // Only the query result is materialized. The Select is lazy, so the
                // BucketedLineEvent wrappers, and their BucketKey values, are rebuilt each time
                // events is enumerated, which happens once per period.
                IEnumerable<BucketedLineEvent> events = exclusiveEntities.LINE_EVENT.Where((LINE_EVENT lineEvent) => lineEvent.LINE_GROUP_ID == LINE_GROUP_ID && lineEvent.EVENT_TIME >= StartTime && lineEvent.EVENT_TIME < EndTime).ToList().Select((LINE_EVENT ke) => new BucketedLineEvent(ke, Period, TZInfo));
                foreach (long utcPeriod in Period.GetEnumerable(StartTime, EndTime, TZInfo))
                {
                    // The peak starts at the number of lines already in use when the period
                    // begins, which is the state left by the previous period's events.
                    long maxInUse = LineHistories.Count((LineUseHistory ouh) => ouh.InUse);
                    long nextPeriod = Period.Next(utcPeriod);
                    // Takes the events whose key falls in [utcPeriod, nextPeriod) and replays them
                    // in key order, so each line's state changes in time order.
                    IOrderedEnumerable<BucketedLineEvent> periodEvents = from ke in events
                                                    where ke.BucketKey >= utcPeriod && ke.BucketKey < nextPeriod
                                                    orderby ke.BucketKey
                                                    select ke;
                    foreach (BucketedLineEvent item in periodEvents)
                    {
                        // LINE_NUMBER must lie between 1 and LINE_COUNT, or the array access
                        // throws IndexOutOfRangeException.
                        LineHistories[item.LineEvent.LINE_NUMBER - 1].ProcessEvent(item);
                        // Only an event that turns a line on can raise the count, so a recount is
                        // needed only then. For example, two lines in use followed by on, on, off
                        // events gives counts 3 and 4, so the peak is 4.
                        if (item.LineEvent.IN_USE)
                        {
                            long inUseCount = LineHistories.Count((LineUseHistory ouh) => ouh.InUse);
                            if (inUseCount > maxInUse)
                                maxInUse = inUseCount;
                        }
                    }
                    // Picks the key the peak is stored under. Without an outer period, this is the
                    // local form of the period. With one, it is the hourly-based key of that local
                    // time, except for DayOfWeek, which keeps the local period unchanged.
                    long localPeriod = -1L;
                    if (OuterPeriod == null)
                    {
                        localPeriod = Period.LongPeriodToLocalPeriod(utcPeriod, TZInfo);
                    }
                    else if (Period.Type != TimePeriodType.DayOfWeek)
                    {
                        long ticks = Period.LongPeriodToLocalPeriod(utcPeriod, TZInfo);
                        DateTime localTime = new DateTime(ticks, DateTimeKind.Unspecified);
                        localPeriod = Period.GetHourlyBased(localTime, OuterPeriod);
                    }
                    else
                    {
                        localPeriod = Period.LongPeriodToLocalPeriod(utcPeriod, TZInfo);
                    }
                    // For day-of-week types, many periods collapse onto one key, so only the
                    // highest peak is kept. For DayOfWeek2, the local period's day becomes 0
                    // (Sunday) to 6 (Saturday).
                    if (Period.Type == TimePeriodType.DayOfWeek || Period.Type == TimePeriodType.DayOfWeek2)
                    {
                        long key = -1L;
                        if (Period.Type == TimePeriodType.DayOfWeek2)
                        {
                            DateTime localDate = new DateTime(localPeriod, DateTimeKind.Unspecified);
                            key = (int)localDate.DayOfWeek;
                        }
                        else
                        {
                            key = localPeriod;
                        }
                        if (!MaxLinesInUseByLocalTime.ContainsKey(key))
                        {
                            MaxLinesInUseByLocalTime[key] = maxInUse;
                        }
                        else if (MaxLinesInUseByLocalTime.ContainsKey(key) && maxInUse > MaxLinesInUseByLocalTime[key])
                        {
                            MaxLinesInUseByLocalTime[key] = maxInUse;
                        }
                    }
                    else
                    {
                        // For all other types, a later period with the same key overwrites the
                        // earlier peak.
                        MaxLinesInUseByLocalTime[localPeriod] = maxInUse;
                    }
                }
                if (OuterPeriod != null)
                    Period.SetEnumUsedFromDictionary(MaxLinesInUseByLocalTime);
            }
            // Runs after the context is disposed and closes every line's history at EndTime once
            // all events have been replayed.
            LineUseHistory[] lineHistories = LineHistories;
            foreach (LineUseHistory lineUseHistory in lineHistories)
            {
                lineUseHistory.NoMoreEvents(EndTime);
            }
        }
    }
}
