/*
 * Turns a time-ordered stream of in-use and idle events for one line into used ticks per time
 * bucket. ProcessEvent opens a use interval on an in-use event and closes it on the next idle
 * event. Each closed interval is stored in InUseIntervalsByUTC, keyed by its UTC start.
 * NoMoreEvents must then be called once: it closes any open interval, walks Period-sized buckets
 * from StartTime to EndTime, and writes each bucket's usage into LineUsageByUTC under a key from
 * Period.GetHourlyBased. LineUsageByLocal re-keys that result to local periods when it is first
 * read.
 */
using System;
using MelbeRa;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

using BrasaDex;
using BrasaDex.DataAccess;
using System.Data.Entity;
using Newtonsoft.Json;
using System.Diagnostics.Contracts;

namespace BrasaDex.Query {
    public class LineUseHistory {
        /// <summary>
        /// Cache behind LineUsageByLocal; it is null until the first read, then built from
        /// LineUsageByUTC.
        /// </summary>
        private Dictionary<long, LineUsage> _LineUsageByLocal;
        /// <summary>
        /// Start of the period that the latest use began in; ProcessEvent moves it forward by whole
        /// periods.
        /// </summary>
        private DateTime _CurrentIntervalStart;
        /// <summary>
        /// UTC start of the open use interval, or DateTime.MinValue when no interval is open;
        /// NoMoreEvents checks for this sentinel.
        /// </summary>
        private DateTime _UseStartTimeUTC;

        private long _LINE_NUMBER;
        private long _LINE_GROUP_ID;
        private DateTime _StartTime;
        private DateTime _EndTime;
        private TimePeriod _Period;
        private TimePeriod _OuterPeriod;
        private TimeZoneInfo _TZInfo;
        private bool _InUse;

        /// <summary>
        /// Closed intervals: the key is the UTC start and the value is the duration; a later
        /// interval with the same start is dropped.
        /// </summary>
        private Dictionary<DateTime, TimeSpan> _InUseIntervalsByUTC;
        /// <summary>
        /// Filled only by NoMoreEvents, one entry per distinct bucket key.
        /// </summary>
        private Dictionary<long, LineUsage> _LineUsageByUTC;

        public LineUseHistory(long lineNumber, long groupID, bool inUse, DateTime startTime, DateTime endTime, TimePeriod period, TimeZoneInfo tzInfo, TimePeriod outerPeriod = null) {
            LINE_NUMBER = lineNumber;
            LINE_GROUP_ID = groupID;
            InUse = inUse;
            StartTime = startTime;
            EndTime = endTime;
            _CurrentIntervalStart = startTime;
            Period = period;
            OuterPeriod = outerPeriod;
            TZInfo = tzInfo;
            InUseIntervalsByUTC = new Dictionary<DateTime, TimeSpan>();
            LineUsageByUTC = new Dictionary<long,LineUsage>();

            _LineUsageByLocal = null;

            // A line already in use at startTime counts its use from startTime, so time before the
            // window is not counted.
            if (inUse) {
                _UseStartTimeUTC = startTime;
            } else {
                _UseStartTimeUTC = DateTime.MinValue;
            }
        }

        public long LINE_NUMBER {
            get { return _LINE_NUMBER; }
            private set { _LINE_NUMBER = value; }
        }

        public long LINE_GROUP_ID {
            get { return _LINE_GROUP_ID; }
            private set { _LINE_GROUP_ID = value; }
        }

        public DateTime StartTime {
            get { return _StartTime; }
            private set { _StartTime = value; }
        }

        public DateTime EndTime {
            get { return _EndTime; }
            private set { _EndTime = value; }
        }

        public TimePeriod Period {
            get { return _Period; }
            private set { _Period = value; }
        }

        public TimePeriod OuterPeriod {
            get { return _OuterPeriod; }
            private set { _OuterPeriod = value; }
        }

        public TimeZoneInfo TZInfo {
            get { return _TZInfo; }
            private set { _TZInfo = value; }
        }

        public bool InUse {
            get  { return _InUse; }
            private set { _InUse = value; }
        }

        public Dictionary<DateTime, TimeSpan> InUseIntervalsByUTC {
            get { return _InUseIntervalsByUTC; }
            private set { _InUseIntervalsByUTC = value; }
        }

        internal Dictionary<long, LineUsage> LineUsageByUTC {
            get { return _LineUsageByUTC; }
            private set { _LineUsageByUTC = value; }
        }

        /// <summary>
        /// Read this only after NoMoreEvents, since the map is built once on the first read and
        /// never rebuilt.
        /// </summary>
        internal Dictionary<long, LineUsage> LineUsageByLocal {
            get {
                if (_LineUsageByLocal == null)
                    CalcLineUsageByLocal();
                return _LineUsageByLocal;
            }
        }

        private void CalcLineUsageByLocal() {
            _LineUsageByLocal = new Dictionary<long, LineUsage>();
             foreach (KeyValuePair<long, LineUsage> pair in LineUsageByUTC) {
                 // Several UTC keys that map to one local key collapse into one entry, and the
                 // last one enumerated wins.
                 long newLongPeriod = Period.LongPeriodToLocalPeriod(pair.Key, TZInfo);
                 _LineUsageByLocal[newLongPeriod] = pair.Value;
             }
        }

        /// <summary>
        /// Used ticks and period count for a bucket; NoMoreEvents creates each with NPeriods 1, and
        /// + adds both fields so buckets can be merged.
        /// </summary>
        internal class LineUsage {
            public LineUsage() {
                TotalTicks = 0;
                NPeriods = 0;
            }

            public long TotalTicks { get; set; }
            public long NPeriods { get; set; }

            public static LineUsage operator +(LineUsage v1, LineUsage v2) {
                LineUsage returnVal = new LineUsage();
                returnVal.TotalTicks = v1.TotalTicks + v2.TotalTicks;
                returnVal.NPeriods = v1.NPeriods + v2.NPeriods;
                return returnVal;
            }
        }

        /// <summary>
        /// The endTime argument closes an open use, while the EndTime property bounds the bucket
        /// walk.
        /// </summary>
        public void NoMoreEvents(DateTime endTime) {
            if (_UseStartTimeUTC != DateTime.MinValue)
                    RecordTimePending(endTime);

            DateTime BucketStart = StartTime;
            DateTime BucketEnd = StartTime.IncrementByPeriods(Period, 1, TZInfo);
            DateTime OuterBucket = DateTime.MinValue;

            TimeSpan ts = new TimeSpan();

            // Sorting by start lets the loop below advance buckets in step with the intervals, and
            // the LastOrDefault lookups depend on this order.
            KeyValuePair<DateTime, TimeSpan>[] inUseKeyValPairs = InUseIntervalsByUTC.OrderBy(s => s.Key).ToArray();
            for (int i = 0; i < inUseKeyValPairs.Length; i++) {
                // Emits every bucket that ends at or before this interval's start; the bucket that
                // holds the interval is emitted later, or by the final loop.
                while (inUseKeyValPairs[i].Key >= BucketEnd) {
                    // For these period types the key comes from the bucket start in user local
                    // time; once set, OuterBucket is updated for every later bucket.
                    if (Period.Type == TimePeriodType.Month || Period.Type == TimePeriodType.DayOfWeek || Period.Type == TimePeriodType.DayOfWeek2) {
                        OuterBucket = BucketStart.ToUserLocal(TZInfo);
                    }

                    // Different buckets can yield the same key; only the first one is stored, and
                    // the others are skipped without raising NPeriods.
                    long Bucket = Period.GetHourlyBased((OuterBucket == DateTime.MinValue ? BucketStart : OuterBucket), OuterPeriod);

                    if (!LineUsageByUTC.ContainsKey(Bucket)) { //required because leap years lead to a double cycling if we just used last year

                        // Adds the full durations of the intervals that start inside the bucket,
                        // inclusive at both ends; the zero seed ts gives zero when there are none.
                        TimeSpan usedInCurrBucket = inUseKeyValPairs.Where(s => s.Key >= BucketStart && s.Key <= BucketEnd)
                                        .Aggregate(ts, (total, next) => {
                                            return total + next.Value;
                                        });

                        // When no interval starts at or before BucketStart, the default pair has
                        // key MinValue and zero duration, so the partial is 0.
                        KeyValuePair<DateTime, TimeSpan> beforeWithinBucketWindow = inUseKeyValPairs.Where(s => s.Key <= BucketStart)
                                                .LastOrDefault();

                        long partialBucketWindowBefore = GetPartialBucketWindow(BucketStart, BucketEnd, beforeWithinBucketWindow.Key, beforeWithinBucketWindow.Value.Ticks);

                        // The last interval starting by BucketEnd was added in full above, so its
                        // overrun past BucketEnd is subtracted, unless it is the same interval as
                        // the one before the start.
                        KeyValuePair<DateTime, TimeSpan> afterWithinBucketWindow = inUseKeyValPairs.Where(s => s.Key <= BucketEnd)
                                                .LastOrDefault();

                        long partialBucketWindowAfter = 0;
                        if (beforeWithinBucketWindow.Key != afterWithinBucketWindow.Key)
                            partialBucketWindowAfter = GetPartialBucketWindow_After(BucketStart, BucketEnd, afterWithinBucketWindow.Key, afterWithinBucketWindow.Value.Ticks);

                        // Example: in bucket 10:00-11:00, intervals at 09:30 for 45 min and at
                        // 10:50 for 20 min give 20 + 15 - 10 = 25 minutes.
                        long totalTicksUsed = usedInCurrBucket.Ticks + partialBucketWindowBefore - partialBucketWindowAfter;

                        long ColumnTicks = BucketEnd.Ticks - BucketStart.Ticks;
                        if (totalTicksUsed > ColumnTicks) {
                            //correction when usage was left on past end of schedule.
                            totalTicksUsed = ColumnTicks;
                        }

                        LineUsageByUTC.Add(Bucket, new LineUsage() { TotalTicks = totalTicksUsed, NPeriods = 1 });
                    }

                    BucketStart = BucketStart.IncrementByPeriods(Period, 1, TZInfo);
                    BucketEnd = BucketStart.IncrementByPeriods(Period, 1, TZInfo);
                }
            }

            // Covers the remaining buckets up to EndTime, including empty ones, which are stored
            // with zero ticks.
            while (BucketStart < EndTime) {
                if (Period.Type == TimePeriodType.Month || Period.Type == TimePeriodType.DayOfWeek || Period.Type == TimePeriodType.DayOfWeek2) {
                    OuterBucket = BucketStart.ToUserLocal(TZInfo);
                }

                long Bucket = Period.GetHourlyBased((OuterBucket == DateTime.MinValue ? BucketStart : OuterBucket), OuterPeriod);

                if (!LineUsageByUTC.ContainsKey(Bucket)) { //required because leap years lead to a double cycling if we just used last year

                    TimeSpan usedInCurrBucket = inUseKeyValPairs.Where(s => s.Key >= BucketStart && s.Key <= BucketEnd)
                                    .Aggregate(ts, (total, next) => {
                                        return total + next.Value;
                                    });

                    KeyValuePair<DateTime, TimeSpan> beforeWithinBucketWindow = inUseKeyValPairs.Where(s => s.Key <= BucketStart)
                                            .LastOrDefault();

                    long partialBucketWindowBefore = GetPartialBucketWindow(BucketStart, BucketEnd, beforeWithinBucketWindow.Key, beforeWithinBucketWindow.Value.Ticks);

                    KeyValuePair<DateTime, TimeSpan> afterWithinBucketWindow = inUseKeyValPairs.Where(s => s.Key <= BucketEnd)
                                            .LastOrDefault();

                    long partialBucketWindowAfter = 0;
                    if (beforeWithinBucketWindow.Key != afterWithinBucketWindow.Key)
                        partialBucketWindowAfter = GetPartialBucketWindow_After(BucketStart, BucketEnd, afterWithinBucketWindow.Key, afterWithinBucketWindow.Value.Ticks);

                    long totalTicksUsed = usedInCurrBucket.Ticks + partialBucketWindowBefore - partialBucketWindowAfter;

                    long ColumnTicks = BucketEnd.Ticks - BucketStart.Ticks;
                    if (totalTicksUsed > ColumnTicks) {
                        //correction when usage was left on past end of schedule.
                        totalTicksUsed = ColumnTicks;
                    }

                    LineUsageByUTC.Add(Bucket, new LineUsage() { TotalTicks = totalTicksUsed, NPeriods = 1 });
                }

                BucketStart = BucketStart.IncrementByPeriods(Period, 1, TZInfo);
                BucketEnd = BucketEnd.IncrementByPeriods(Period, 1, TZInfo);
            }
        }

        /// <summary>
        /// Returns the part of an interval begun before BucketStart that lies inside the bucket,
        /// capped at the bucket length. For 10:00-11:00, 09:30 plus 45 min gives 15 min, and 09:00
        /// plus 3 h gives 60 min.
        /// </summary>
        long GetPartialBucketWindow(DateTime BucketStart, DateTime BucketEnd, DateTime EventTime, long EventDuration) {
            if (EventTime < BucketStart && (EventTime.AddTicks(EventDuration) > BucketStart)) {
                //only the last part of the callevent has usage in the current window
                long SortARoundTheCurrentWindow = BucketEnd.Ticks - BucketStart.Ticks;
                long SepByDurBeforeEndOfWindow = EventTime.AddTicks(EventDuration).Ticks - BucketStart.Ticks;

                if (SortARoundTheCurrentWindow < SepByDurBeforeEndOfWindow)
                    return SortARoundTheCurrentWindow;
                else
                    return SepByDurBeforeEndOfWindow;
            }

            return 0;
        }

        /// <summary>
        /// Returns how far an interval starting at or before BucketEnd runs past it: 10:50 plus 20
        /// min against an 11:00 end gives 10 min, and 0 if the interval ends by BucketEnd.
        /// </summary>
        long GetPartialBucketWindow_After(DateTime BucketStart, DateTime BucketEnd, DateTime EventTime, long EventDuration) {
            if ((EventTime <= BucketEnd) && (EventTime.AddTicks(EventDuration) > BucketEnd)) {
                //only the first part of the callevent has usage inside the current window.
                return EventTime.AddTicks(EventDuration).Ticks - BucketEnd.Ticks;
            }

            return 0;
        }

        /// <summary>
        /// Repeated states, such as in-use while already in use, are ignored. The event time keeps
        /// its ticks but is tagged as UTC.
        /// </summary>
        internal void ProcessEvent(GroupUseHistory.BucketedLineEvent N) {
            if (!N.LineEvent.IN_USE) {
                //InUse interval was ended.
                if (InUse) {

                    InUse = false;
                    RecordTimePending(new DateTime(N.LineEvent.EVENT_TIME.Ticks, DateTimeKind.Utc));
                }

            }
            
            else if (N.LineEvent.IN_USE) {
                //InUse interval started.
                if (!InUse) {
                    InUse = true;
                    _UseStartTimeUTC = new DateTime(N.LineEvent.EVENT_TIME.Ticks, DateTimeKind.Utc);
                    // If the new use starts more than one period after _CurrentIntervalStart, that
                    // start jumps forward by the whole number of periods between them.
                    var compareTime = _CurrentIntervalStart.IncrementByPeriods(Period, 1, TZInfo);
                    if (_UseStartTimeUTC > compareTime) {

                        var numberOfIncrements = Period.NumberOfPeriodsBetween(_UseStartTimeUTC, _CurrentIntervalStart, TZInfo);
                        _CurrentIntervalStart = _CurrentIntervalStart.IncrementByPeriods(Period, numberOfIncrements, TZInfo);
                    }
                }
            }
        }

        /// <summary>
        /// The EndTime parameter hides the property of the same name, and the duration stored is
        /// EndTime minus the use start.
        /// </summary>
        void RecordTimePending(DateTime EndTime) {
            // A use starting at or after the current UTC time is not stored, and an existing entry
            // with the same start is kept.
            if (_UseStartTimeUTC < UnitTestAware.UtcNow) {
                if (!InUseIntervalsByUTC.ContainsKey(_UseStartTimeUTC)) {
                    InUseIntervalsByUTC.Add(_UseStartTimeUTC, EndTime - _UseStartTimeUTC);
                }
            }

            // Cleared whether or not the interval was stored, so NoMoreEvents does not close it
            // again.
            _UseStartTimeUTC = DateTime.MinValue;
        }
    }
}
