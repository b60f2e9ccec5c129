/*
 * Builds a matrix report of one queue's events over the report interval. Rows and columns are time
 * buckets along two periods, and each cell aggregates the selected metric over the events in its
 * bucket. ExecuteInternal reads the server and queue ids from the report's value string and checks
 * the user's queue membership. It then queries the events between the UTC-converted bounds, loads
 * them into a DataTable and has the base class's OrganizeData split them into a sorted
 * outer-to-inner bucket map; the Organize overrides here build such maps for particular period
 * pairs. Each bucket goes through CalcAggregate, which picks sum, count, maximum, average or a
 * calculated value by metric name, and replays ENT event values through NumericalStateHistory for
 * queue-level metrics. GetColumnsInternal emits the matching column definitions, and the
 * parameters field set during execution is later read by GetInitialNumericEvent.
 */
using System;
using MelbeRa;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using BrasaDex.DataAccess;
using BrasaDex.Objects;

namespace BrasaDex.Query
{
    /// <summary>
    /// Each grid row is a dynamic object holding the "date" label plus numbered data fields, and
    /// the column definitions must name the same fields in the same order.
    /// </summary>
    public class QueueSummaryMatrixQuery : BaseMatrixQuery
    {
        /// <summary>
        /// The queue's events in the window, in time order: time, sequence, value, server, the
        /// event type's description and the value as a number.
        /// </summary>
        private const string REPORT_QUEUE_SUMMARY = @"SELECT QE.EVENT_TIME, QE.SEQUENCE_NUMBER, QE.EVENT_VALUE, Q.FENSATIX_SERVER_ID,
    QET.DESCRIPTION, CAST(QE.EVENT_VALUE AS DOUBLE PRECISION)
FROM QUEUE_EVENT QE
JOIN QUEUE_EVENT_TYPE QET ON QET.QUEUE_EVENT_TYPE_ID = QE.QUEUE_EVENT_TYPE_ID
JOIN QUEUE Q ON Q.QUEUE_ID = QE.QUEUE_ID
WHERE QE.QUEUE_ID = @QUEUEID AND Q.FENSATIX_SERVER_ID = @DNID
    AND QE.EVENT_TIME >= @START_TIME AND QE.EVENT_TIME <= @END_TIME
ORDER BY QE.EVENT_TIME, QE.SEQUENCE_NUMBER";
        /// <summary>
        /// These keys must match the @ names in REPORT_QUEUE_SUMMARY exactly, because they are
        /// handed to ReportReader together with the SQL.
        /// </summary>
        private const string START_TIME = "@START_TIME";
        private const string END_TIME = "@END_TIME";
        private const string QUEUEID = "@QUEUEID";
        private const string DNID = "@DNID";

        // Row keys and formats of the grid.
        private const string COL_DATETIME = "date";
        /// <summary>
        /// Data fields are this prefix plus a zero-based index (col0, col1, ...), counted the same
        /// way in ExecuteInternal and GetColumnsInternal, so a grid value lands under the header at
        /// the same position.
        /// </summary>
        private const string COL_NUMERIC_PREFIX = "col";
        private const string CUST_LABEL_ENT_TIME = "Time";
        /// <summary>
        /// Whole-number format for most metrics; the two-decimal format is used only when
        /// SELECT_STRING starts with Entered Count, whose cells are averages.
        /// </summary>
        private const string NUMBER_FORMAT = "{0:n0}";
        private const string TWO_NUMBER_FORMAT = "{0:n2}";

        // The metrics a report can select (SELECT_STRING); a metric read from events is the
        // description of their QUEUE_EVENT_TYPE.
        private const string SERVICED_COL = "Calls Serviced";
        private const string TO_QUEUE_COL = "Queued Calls";
        /// <summary>
        /// Queued Calls sums the values of "Queued Calls" events, while Queued Calls Count counts
        /// the same events' rows.
        /// </summary>
        private const string TO_QUEUE_COUNT = "Queued Calls Count";
        private const string ENDED_COL = "Calls Ended";
        private const string ENDED_RATIO = "Ended Ratio";
        private const string CB_COL = "Callbacks";
        private const string VM_COL = "Voicemails";
        private const string HOLD_TIME_COL = "Hold Time";
        private const string AVG_HOLD_TIME_COL = "Average Hold Time";
        private const string HOLD_COUNT = "Hold Count";
        private const string ENTERED_COUNT = "Entered Count";
        /// <summary>
        /// Reported as the highest replayed queue level from ENT events, not as a maximum of raw
        /// row values.
        /// </summary>
        private const string IN_QUEUE_MAX = "In Queue Max";
        private const string ENTERED_COL = "Entered";
        private const string AVG_RINGS_COL = "Average Rings";
        private const string MAX_RINGS_COL = "Max Rings";
        private const string RINGS_COL = "Rings";
        private const string ABANDONED_COL = "Calls Abandoned";
        private const string MAX_ABANDONED_COL = "Max Abandoned";
        private const string ABANDONED_COUNT = "Abandoned Count";
        private const string ANSWERED_COL = "Calls Handled";
        /// <summary>
        /// Unlike the other names ending in Count, Answer Count is summed, and it filters on its
        /// own description rather than on Calls Handled.
        /// </summary>
        private const string ANSWER_COUNT = "Answer Count";
        private const string LEFT_MM_RATIO = "Left Main Menu Ratio";
        private const string LEFT_MM_COL = "Left Main Menu";
        private const string POST_RING_COL = "Post Ring";

        /// <summary>
        /// Filled in ExecuteInternal; GetInitialNumericEvent reads the queue id from it, so
        /// slot-bounded aggregation only works after execution has built it.
        /// </summary>
        private Dictionary<string, object> parameters;

        /// <summary>
        /// The constructor resolves the report's INTERVAL into _startTime and _endTime; a spec
        /// without USER_ID uses 0 for that lookup.
        /// </summary>
        public QueueSummaryMatrixQuery(REPORT reportSpec)
            : base(reportSpec)
        {            
            var interval = DateTimeExtensions.GetInterval(_reportSpec.INTERVAL, DateTimeExtensions.MinDateFrom.queueevent, _reportSpec.USER_ID.HasValue ? _reportSpec.USER_ID.Value : 0);

            _startTime = interval.Start;
            _endTime = interval.End;
        }

        /// <summary>
        /// Positions in the SELECT list of REPORT_QUEUE_SUMMARY. SQL_COLUMN_GROUP (4) is the event
        /// type description used to filter rows, and SQL_COLUMN_QUEUEID (5) is the event value cast
        /// to double, which every aggregate reads.
        /// </summary>
        private static readonly string SQL = REPORT_QUEUE_SUMMARY;
        private static readonly int SQL_COLUMN_TIME = 0;
        private static readonly int SQL_COLUMN_SEQUENCE = 1;
        private static readonly int SQL_COLUMN_VALUE = 2;
        private static readonly int SQL_COLUNN_DNID = 3;
        private static readonly int SQL_COLUMN_GROUP = 4;
        private static readonly int SQL_COLUMN_QUEUEID = 5;

        /// <summary>
        /// Returns one dynamic row per grid line. Depending on which period is outer, outer buckets
        /// are rows and inner buckets columns, or the reverse. A null spec yields an empty list.
        /// </summary>
        protected override IEnumerable<dynamic> ExecuteInternal()
        {
            if (_reportSpec == null)
                return new List<dynamic>();

            var select = _reportSpec.SELECT_STRING;
            // VALUE_STRING is split into at least two parts: the first is the server id and the
            // second the queue id. Fewer parts throw on indexing, and non-numeric parts make
            // Convert.ToInt64 throw.
            var values = _reportSpec.VALUE_STRING.Split(',');
            var groups = _reportSpec.GROUP_BY.Split(',');
            long dnid = Convert.ToInt64(values[0]);
            long queueid = Convert.ToInt64(values[1]);


            // The cast of the nullable USER_ID needs a value here, unlike the constructor, which
            // falls back to 0.
            AccessHelper.CheckQueueMembership((long)_reportSpec.USER_ID, queueid);

            // The window bounds go to the database in UTC, and the Organize methods later treat
            // row times as UTC when they convert them to the user's zone.
            parameters = new Dictionary<string, object> 
            {
                { START_TIME, TimeZoneHelper.ToUTC(_startTime, Convert.ToInt64(_reportSpec.USER_ID)) },
                { END_TIME, TimeZoneHelper.ToUTC(_endTime, Convert.ToInt64(_reportSpec.USER_ID)) },
                { QUEUEID, queueid },
                { DNID, dnid },
            };

            //Work out the values for the rows and columns in the matrix report , we use x for columns and y fo rows
            var results = new List<dynamic>();

            // The period that compares greater becomes the outer key of the organized data; when
            // that is _periodY, outer buckets are rows, otherwise they are columns.
            TimePeriod outer;
            TimePeriod inner;
            if (_periodY > _periodX)
            {
                outer = _periodY;
                inner = _periodX;
            }
            else
            {
                outer = _periodX;
                inner = _periodY;
            }

            // The table is disposed in the finally block even if reading or aggregation throws;
            // the rows hold copies made by LocalTimeCopies.
            DataTable table = new DataTable();
            try
            {
                using (var reader = ReportReader(SQL, parameters))
                {
                    table.Load(reader);

                    // outer and inner are passed by ref, so the layout check that follows sees
                    // outer as OrganizeData leaves it.
                    var data = OrganizeData(ref outer, ref inner, table);
                    if (outer == _periodY)
                    {
                        var _results = new List<dynamic>();
                        foreach (var year in data)
                        {
                            var bucketDays = year.Value;
                            // Row label: for a day-of-week outer key the key indexes
                            // TimePeriod.Days, otherwise it is a tick count shown through
                            // ToGridDateTime.
                            dynamic row = new ExpandoObject();
                            // Counts inner buckets within the row, so the n-th inner bucket of
                            // every row fills col{n}.
                            int days = 0;
                            ((IDictionary<String, Object>)row)[COL_DATETIME] = 
                                (outer.Type == TimePeriodType.DayOfWeek) ? TimePeriod.Days[(int)year.Key] : new DateTime(year.Key).ToGridDateTime();

                            foreach (var day in bucketDays)
                            {
                                var dataset = day.Value;

                                dynamic outerValue = null;
                                // Entered Count needs the slot bounds. val is the slot end and
                                // lastVal the slot start, passed to CalcAggregate as innerNext and
                                // innerCurrent in that order. For example, outer day D with inner
                                // Min30 slot 14:30 gives val = D+15:00 and lastVal = D+14:30.
                                if (select == ENTERED_COUNT)
                                {
                                    long val = CalcInitialValue(day.Key, inner, year.Key, outer);
                                    long lastVal = CalcFinalValue(day.Key, inner, year.Key, outer);
                                    outerValue = CalcAggregate(dataset, select, val, lastVal);
                                }
                                else
                                    outerValue = CalcAggregate(dataset, select);

                                var colName = COL_NUMERIC_PREFIX + days.ToString();

                                // If the field already holds a value, the new one is added to it
                                // as a long, so the earlier value must be a boxed long for the
                                // cast to work.
                                if (((IDictionary<String, Object>)row).ContainsKey(colName))
                                {
                                    var lastVal = ((IDictionary<String, Object>)row)[colName];
                                    ((IDictionary<String, Object>)row)[colName] = (long)lastVal + outerValue;
                                }
                                else
                                    ((IDictionary<String, Object>)row).Add(colName, outerValue);


                                days++;
                            }
                            _results.Add(row);
                        }
                        results = _results.ToList();
                    }
                    else
                    {
                        // Put the inner values in the rows and the outer values as the columns
                        dynamic[] _results = null;
                        // Row count and row labels come from the inner keys of the first outer
                        // bucket, so the layout assumes every outer bucket has the same inner keys
                        // in the same order.
                        var rows = data.Values.FirstOrDefault();

                        _results = new ExpandoObject[rows.Count];
                        int i = 0;
                        foreach (var day in rows)
                        {
                            dynamic row = new ExpandoObject();

                            ((IDictionary<String, Object>)row)[COL_DATETIME] = (inner.Type == TimePeriodType.DayOfWeek) ? TimePeriod.Days[(int)day.Key] : new DateTime(day.Key).ToGridDateTime();
                            _results[i] = row;
                            i++;
                        }
                        // Index of the current outer bucket, which names the data field
                        // (col{outerNumber}) that its values fill across the rows.
                        int outerNumber = 0;
                        foreach (var year in data)
                        {
                            var bucketDays = year.Value;

                            int days = 0;
                            foreach (var day in bucketDays)
                            {
                                var dataset = day.Value;

                                dynamic outerValue = null;
                                if (select == ENTERED_COUNT)
                                {
                                    long val = CalcInitialValue(day.Key, inner, year.Key, outer);
                                    long lastVal = CalcFinalValue(day.Key, inner, year.Key, outer);
                                    outerValue = CalcAggregate(dataset, select, val, lastVal);
                                }
                                else 
                                    outerValue = CalcAggregate(dataset, select);

                                // A bucket's position, not its key, picks the row; inner buckets
                                // beyond the rows fixed from the first outer bucket are dropped.
                                if (_results.Length > days)
                                {
                                    var row = _results[days];

                                    var colName = COL_NUMERIC_PREFIX + outerNumber.ToString();

                                    if (((IDictionary<String, Object>)row).ContainsKey(colName))
                                    {
                                        var lastVal = ((IDictionary<String, Object>)row)[colName];
                                        // An existing value is combined as long, so this works
                                        // only for metrics whose cells are long.
                                        long total = (long)lastVal + outerValue;
                                        ((IDictionary<String, Object>)row)[colName] = total;
                                    }
                                    else
                                        ((IDictionary<String, Object>)row).Add(colName, outerValue);

                                }

                                days++;
                            }
                            outerNumber++;
                        }

                        results = _results.ToList();
                    }
                }
            }
            finally
            {
                if (table != null)
                    table.Dispose();
            }
            return results;
        }

        /// <summary>
        /// Returns the tick at which the inner slot ends, built from the outer key (nextTime) plus
        /// the inner slot's offset. Only Min30 and Min15 inner periods use nextTime and throw
        /// without it; every other inner type ends one inner span after the inner key.
        /// </summary>
        private long CalcInitialValue(long currentTime, TimePeriod inner, long? nextTime, TimePeriod outer)
        {
            DateTime current, _current;
            switch (inner.Type)
            {
                case TimePeriodType.Min30:
                    if (!nextTime.HasValue)
                        throw new Exception("nextTime not defined");
                    _current = new DateTime(currentTime);
                    if (outer.Type == TimePeriodType.Day)
                    {
                        // With a day outer, the offset is the inner key's hour plus whole spans up
                        // to and including the slot. For inner 09:30 with a 30-minute span: 9h +
                        // 30min * (30/30 + 1) = 10:30 past the day start.
                        return ((long)nextTime) + TimeSpan.FromHours(_current.Hour).Ticks + inner.Span.Ticks * ((_current.Minute / (long)inner.Span.TotalMinutes) + 1);
                    }
                    // Other outer types add only the minute-based spans, without the hour term.
                    return (long)nextTime + inner.Span.Ticks * ((_current.Minute / (long)inner.Span.TotalMinutes) + 1); ;
                case TimePeriodType.Min15:
                    if (!nextTime.HasValue)
                        throw new Exception("nextTime not defined");
                    _current = new DateTime(currentTime);
                    if (outer.Type == TimePeriodType.Day)
                        return ((long)nextTime) + TimeSpan.FromHours(_current.Hour).Ticks + inner.Span.Ticks * ((_current.Minute / (long)inner.Span.TotalMinutes) + 1);
                    else if (outer.Type == TimePeriodType.Min30)
                    {
                        current = new DateTime(nextTime.Value);
                        if (current.Minute == 0)
                        {
                            // For a Min30 outer starting on the hour, the formula is the same as
                            // for a day outer: for inner 10:15, hour 10 plus 15min * (15/15 + 1) =
                            // 10:30 past nextTime.
                            return ((long)nextTime) + TimeSpan.FromHours(_current.Hour).Ticks + inner.Span.Ticks * ((_current.Minute / (long)inner.Span.TotalMinutes) + 1);
                        }
                        else
                        {
                            // When the outer half hour does not start on the hour, 30 is taken off
                            // the inner minute first. For inner minute 45 with a 15-minute span:
                            // (45-30)/15 + 1 = 2 spans, plus the inner hour.
                            return ((long)nextTime) + TimeSpan.FromHours(_current.Hour).Ticks + inner.Span.Ticks * (((_current.Minute - 30) / (long)inner.Span.TotalMinutes) + 1);
                        }
                    }
                    return (long)nextTime + inner.Span.Ticks * ((_current.Minute / (long)inner.Span.TotalMinutes) + 1);
                default:

                    // Default: the slot spans one inner period starting at the inner key.
                    return currentTime + inner.Span.Ticks;
            }
        }

        /// <summary>
        /// Returns the tick at which the inner slot starts, using the same terms as
        /// CalcInitialValue but without the +1 span. For a day outer D and inner Min30 slot 14:30:
        /// D + 14h + 30min * (30/30) = D+14:30.
        /// </summary>
        private long CalcFinalValue(long currentTime, TimePeriod inner, long? nextTime, TimePeriod outer)
        {
            DateTime current;
            switch (inner.Type)
            {
                case TimePeriodType.Min30:
                    if (!nextTime.HasValue)
                        throw new Exception("nextTime not defined");

                    current = new DateTime(currentTime);
                    if (outer.Type == TimePeriodType.Day)
                        return (long)nextTime + TimeSpan.FromHours(current.Hour).Ticks + inner.Span.Ticks * (current.Minute / (long)inner.Span.TotalMinutes);

                    return (long)nextTime + inner.Span.Ticks * (current.Minute / (long)inner.Span.TotalMinutes);
                case TimePeriodType.Min15:
                    if (!nextTime.HasValue)
                        throw new Exception("nextTime not defined");

                    current = new DateTime(currentTime);
                    if (outer.Type == TimePeriodType.Day)
                        return (long)nextTime + TimeSpan.FromHours(current.Hour).Ticks + inner.Span.Ticks * (current.Minute / (long)inner.Span.TotalMinutes);
                    else if (outer.Type == TimePeriodType.Min30)
                    {
                        var nexttime = new DateTime((long)nextTime);
                        if (nexttime.Minute == 0)
                        {
                            return (long)nextTime + TimeSpan.FromHours(current.Hour).Ticks + inner.Span.Ticks * (current.Minute / (long)inner.Span.TotalMinutes);
                        }
                        else
                        {
                            // Like the matching branch of CalcInitialValue, the minute is shifted
                            // down by 30 when the outer half hour does not start on the hour;
                            // inner minute 45 with span 15 gives one span.
                            return (long)nextTime + TimeSpan.FromHours(current.Hour).Ticks + inner.Span.Ticks * ((current.Minute - 30) / (long)inner.Span.TotalMinutes);
                        }
                    }
                    return (long)nextTime + inner.Span.Ticks * (current.Minute / (long)inner.Span.TotalMinutes);
                default:
                    // Default: the slot starts at the inner key itself.
                    return currentTime;
            }
        }

        /// <summary>
        /// Builds the grid columns: first the "date" label column, formatted with the Y format and
        /// template from the base class, then one numbered column per X title, in title order.
        /// </summary>
        protected override IEnumerable<ColumnDetail> GetColumnsInternal()
        {
            List<ColumnDetail> columns = new List<ColumnDetail>();
            TimeZoneInfo tz = _reportSpec != null ? TimeZoneHelper.FensatixServerTZ(Convert.ToInt64(_reportSpec.USER_ID)) : TimeZoneInfo.Local;
           
            if (_reportSpec == null)
                return columns;

            SetDateFormats();
            string yFmt, template;
            GetYFmtAndTemplate(out yFmt, out template);

            columns.Add(new ColumnDetail()
            {
                field = COL_DATETIME,
                width = 160,
                title = CUST_LABEL_ENT_TIME,
                format = "{0:" + yFmt + "}",
                template = template
            });

            // Set X axis titles
            IEnumerable<string> colheaders = GetXDateTitles();
            // Incremented as each column is added, so the fields run col0, col1, ... in the same
            // order ExecuteInternal counts buckets.
            int cnt = 0;
            foreach (var txt in colheaders)
            {
                columns.Add(new ColumnDetail()
                {
                    field = COL_NUMERIC_PREFIX + cnt++,
                    width = 150,
                    title = txt,
                    format = _reportSpec.SELECT_STRING.StartsWith(ENTERED_COUNT) ? TWO_NUMBER_FORMAT : NUMBER_FORMAT
                });
            }

            return columns;
        }

        /// <summary>
        /// Titles pass through CustomerLabelReplace, so the displayed text may differ from the
        /// field or metric name.
        /// </summary>
        protected override string GetColumnTitle(string fieldName)
        {
            return fieldName.CustomerLabelReplace();
        }

        #region comment out with calculated column agg.

        /// <summary>
        /// Gives a zero typed for the metric's aggregate: a double for Average, a long for Sum,
        /// Count, Maximum and Calculate, and an int for any other type.
        /// </summary>
        private object InitialValueFromColumnName(string col)
        {
            return (AggregateFromColumnName(col) == AggregateType.Average) ? (object)0.0 :
                ((AggregateFromColumnName(col) == AggregateType.Sum || AggregateFromColumnName(col) == AggregateType.Count ||
                    AggregateFromColumnName(col) == AggregateType.Maximum || AggregateFromColumnName(col) == AggregateType.Calculate)) ? (object)(long)0 : (object)0;
        }

        /// <summary>
        /// Converts a value to the same type that InitialValueFromColumnName picks for the metric,
        /// so starting values and converted values can be combined.
        /// </summary>
        private object CastValueFromColumnName(string col, object value)
        {
            // Types copied form above. 
            return (AggregateFromColumnName(col) == AggregateType.Average) ? (object)Convert.ToDouble(value) :
                ((AggregateFromColumnName(col) == AggregateType.Sum || AggregateFromColumnName(col) == AggregateType.Count ||
                    AggregateFromColumnName(col) == AggregateType.Maximum || AggregateFromColumnName(col) == AggregateType.Calculate)) ? (object)Convert.ToInt64(value) : Convert.ToInt32(value);
        }

        #endregion comment out with calculated column agg.

        /// <summary>
        /// Without slot bounds, Entered Count yields 0.0, and In Queue Max is computed without an
        /// end time.
        /// </summary>
        protected override object CalcAggregate(IEnumerable<dynamic> dataset, string colName)
        {
            return CalcAggregate(dataset, colName, null, null);
        }

        /// <summary>
        /// Filters the bucket's rows to the metric's event description (trimmed) and aggregates
        /// column 5, the event value as double. Calculated metrics are built from other metrics or
        /// from replaying ENT events. Empty matches give 0 of the aggregate's type.
        /// </summary>
        protected override object CalcAggregate(IEnumerable<dynamic> dataset, string colName, long? innerNext, long? innerCurrent)
        {
            object retVal = null;
            long count;
            switch (AggregateFromColumnName(colName))
            {
                case AggregateType.Average:
                    // Average over matching rows; the conditional makes the result a double, so no
                    // matches gives 0.0.
                    count = (long)dataset.Where(r => r[SQL_COLUMN_GROUP].Trim() == GetColEventType(colName)).Count();
                    retVal = (count > 0) ? (double)dataset.Where(r => r[SQL_COLUMN_GROUP].Trim() == GetColEventType(colName)).Average(q =>
                        (double)q[SQL_COLUMN_QUEUEID]) : 0;
                    break;

                case AggregateType.Calculate:
                    if (colName == ENDED_RATIO)
                    {
                        // Both parts are Sum metrics and come back as boxed longs. Percentage of
                        // ended over serviced, truncated: 3 ended of 8 serviced gives 300/8 =
                        // 37.5, stored as 37.
                        long servicedReal = (long)CalcAggregate(dataset, SERVICED_COL);
                        long endedReal = (long)CalcAggregate(dataset, ENDED_COL);
                        retVal = (servicedReal != 0) ? (long)((100.0 * endedReal) / servicedReal) : 0;
                    }
                    else if (colName == "Missed")
                    {
                        // A plain fraction, not a percentage: 2 abandoned of 8 queued gives 0.25,
                        // and no queued calls gives 0.
                        long toQueueREAL = (long)CalcAggregate(dataset, TO_QUEUE_COL);
                        long abandonedREAL = (long)CalcAggregate(dataset, ABANDONED_COL);
                        retVal = (toQueueREAL != 0) ? (double)abandonedREAL / (double)toQueueREAL : 0;
                    }
                    else if (colName == LEFT_MM_RATIO)
                    {
                        // Left Main Menu divided by Calls Ended as a double, for example 1 of 4
                        // gives 0.25.
                        long leftMMREAL = (long)CalcAggregate(dataset, LEFT_MM_COL);
                        long endedREAL = (long)CalcAggregate(dataset, ENDED_COL);
                        retVal = (endedREAL != 0) ? (double)leftMMREAL / (double)endedREAL : 0;
                    }
                    else if (colName == ENTERED_COUNT)
                    {
                        // The seed event carries the queue level from the latest ENT event in the
                        // 24 hours before the slot start (innerCurrent), timestamped at the slot
                        // start, so a slot with no events still has a level.
                        var endedEvents = new List<NumericEventValue>();
                        endedEvents.Add(GetInitialNumericEvent(innerCurrent));
                        // Values are read as double and truncated to long, and the description is
                        // compared after ToString and Trim.
                        var oneEvents = dataset.Where(r => r[SQL_COLUMN_GROUP].ToString().Trim() == QUEUE_EVENT_TYPE.ENT)
                            .Select(q => new NumericEventValue()
                            {
                                EventTime = DateTime.SpecifyKind((DateTime)q[SQL_COLUMN_TIME], DateTimeKind.Unspecified),
                                Sequence = (long)q[SQL_COLUMN_SEQUENCE],
                                Value = (long)(double)q[SQL_COLUMN_QUEUEID]
                            });

                        // Without slot bounds there is no seed, and the cell is 0.0.
                        if (endedEvents.First() != null)
                        {
                            var startTime = new DateTime[] { endedEvents.First().EventTime };
                            // The history starts at the seed's time, which is the slot start; when
                            // innerNext (the slot end) is given, it also bounds the last state, so
                            // the average covers the whole slot.
                            var s = new NumericalStateHistory(endedEvents.Concat(oneEvents), startTime);
                            if (innerNext != null)
                                s.SetLastEndTime(startTime.First(), (long)innerNext);

                            retVal = s.GetAvgByBucket(startTime.FirstOrDefault());
                        }
                        else
                            retVal = 0.0;
                    }
                    else if (colName == IN_QUEUE_MAX)
                    {
                        // In ExecuteInternal's calls this metric gets no slot bounds, because only
                        // Entered Count is passed them, so there the maximum runs from the
                        // bucket's first row with no set end time.
                        var oneEvents = dataset.Where(r => r[SQL_COLUMN_GROUP].ToString().Trim() == QUEUE_EVENT_TYPE.ENT)
                            .Select(q => new NumericEventValue()
                            {
                                EventTime = DateTime.SpecifyKind((DateTime)q[SQL_COLUMN_TIME], DateTimeKind.Unspecified),
                                Sequence = (long)q[SQL_COLUMN_SEQUENCE],
                                Value = (long)(double)q[SQL_COLUMN_QUEUEID]
                            });

                        // The test is on all rows of the bucket, not only ENT rows, and the start
                        // time is the earliest row of any type.
                        if (dataset.Count() > 0)
                        {
                            var startTime = new DateTime[] { dataset.Select(r => DateTime.SpecifyKind((DateTime)r[SQL_COLUMN_TIME], DateTimeKind.Unspecified)).Min() };
                            var s = new NumericalStateHistory(oneEvents, startTime);
                            if (innerNext != null)
                            {
                                // An innerNext below 7 is replaced by the last tick of the
                                // calendar day of the latest ENT event, 23:59:59.999; this uses
                                // Max over the ENT events, so it needs at least one.
                                if ((long)innerNext < 7)
                                {
                                    var d = oneEvents.Max(r => r.EventTime);
                                    innerNext = new DateTime(d.Year, d.Month, d.Day, 23, 59, 59, 999).Ticks;
                                }
                                s.SetLastEndTime(startTime.First(), (long)innerNext);
                            }

                            retVal = s.GetMaxByBucket(startTime.FirstOrDefault());
                        }
                        else
                            retVal = (long)0;
                    }
                    break;

                // Counts matching rows; the conditional makes the result a long, and so do the
                // Maximum and Sum branches.
                case AggregateType.Count:
                    count = (long)dataset.Where(r => r[SQL_COLUMN_GROUP].Trim() == GetColEventType(colName)).Count();
                    retVal = (count > 0) ? (long)dataset.Where(r => r[SQL_COLUMN_GROUP].Trim() == GetColEventType(colName)).Count() : 0;
                    break;

                case AggregateType.Maximum:
                    count = (long)dataset.Where(r => r[SQL_COLUMN_GROUP].Trim() == GetColEventType(colName)).Count();
                    // Maximum of the event values, cast to long from the double column.
                    retVal = (count > 0) ? dataset.Where(r => r[SQL_COLUMN_GROUP].Trim() == GetColEventType(colName)).Max(q =>
                        (long)q[SQL_COLUMN_QUEUEID]) : 0;
                    break;

                case AggregateType.Sum:
                    count = (long)dataset.Where(r => r[SQL_COLUMN_GROUP].Trim() == GetColEventType(colName)).Count();
                    // Sum of event values truncated to long per row, so fractions are lost one row
                    // at a time.
                    retVal = (count > 0) ? dataset.Where(r => r[SQL_COLUMN_GROUP].Trim() == GetColEventType(colName)).Sum(q =>
                        (long)q[SQL_COLUMN_QUEUEID]) : 0;
                    break;
            }
            return retVal;
        }

        // For the cases where no events happen - but we need to show all the data on the grid
        private NumericEventValue GetInitialNumericEvent(long? innerCurrent)
        {
            // Looks up the latest ENT event for the queue in the 24 hours before the slot start
            // and returns its sequence and value stamped at the slot start. A null slot start
            // gives null.
            if (innerCurrent == null)
                return null;

            var c = new DateTime(innerCurrent.Value);

            // Window ends 1 ms before the slot start: for a slot starting at 10:00, it covers
            // 09:59:59.999 back to 09:59:59.999 the day before.
            var endTime = c.AddMilliseconds(-1);
            var startTime = endTime.AddHours(-24);

            // The window is built in the user's local frame and converted to UTC with _usertz
            // before querying.
            endTime = TimeZoneHelper.ToUTC(endTime, _usertz);
            startTime = TimeZoneHelper.ToUTC(startTime, _usertz);

            using (var db = UnitTestAware.FBEntities())
            {
                // The queue id comes from the dictionary built in ExecuteInternal; the query
                // filters on queue id, the "ENT" description and the window only.
                long queueId = (long)parameters[QUEUEID];
                var q = db.QUEUE_EVENT.Where(r => r.QUEUE_ID == queueId && r.QUEUE_EVENT_TYPE.DESCRIPTION == "ENT" && r.EVENT_TIME >= startTime && r.EVENT_TIME <= endTime)
                    .OrderByDescending(r => r.EVENT_TIME).ToList();

                // Results are sorted newest first, so the first item is the latest event before
                // the slot.
                if (q.Count > 0)
                    return new NumericEventValue()
                    {
                        EventTime = c,
                        Sequence = q.First().SEQUENCE_NUMBER,
                        Value = q.First().EVENT_VALUE
                    };
                else
                {
                    // With no ENT event in the window, the seed level is 0 with sequence 0.
                    return new NumericEventValue()
                    {
                        EventTime = c,
                        Sequence = 0,
                        Value = 0
                    };
                }
            }
        }

        #region Stuff that hsould be enums

        /// <summary>
        /// Maps a metric name to the event description its rows are filtered on. Several metrics
        /// share one description; for example, Average Hold Time and Hold Count both read "Hold
        /// Time" events, and the three entry metrics read ENT. Unknown names return an empty
        /// string, which matches only rows whose trimmed description is empty.
        /// </summary>
        private string GetColEventType(string columnName)
        {
            switch (columnName)
            {
                case SERVICED_COL: return SERVICED_COL;
                case TO_QUEUE_COL: return TO_QUEUE_COL;
                case TO_QUEUE_COUNT: return TO_QUEUE_COL;
                case ENDED_COL: return ENDED_COL;
                case ENDED_RATIO: return ENDED_RATIO;
                case CB_COL: return CB_COL;
                case VM_COL: return VM_COL;
                case HOLD_TIME_COL: return HOLD_TIME_COL;
                case AVG_HOLD_TIME_COL: return HOLD_TIME_COL;
                case HOLD_COUNT: return HOLD_TIME_COL;
                case ENTERED_COUNT: return QUEUE_EVENT_TYPE.ENT;
                case IN_QUEUE_MAX: return QUEUE_EVENT_TYPE.ENT;
                case ENTERED_COL: return QUEUE_EVENT_TYPE.ENT;
                case AVG_RINGS_COL: return QUEUE_EVENT_TYPE.RING;
                case MAX_RINGS_COL: return QUEUE_EVENT_TYPE.RING;
                case RINGS_COL: return QUEUE_EVENT_TYPE.RING;
                case ABANDONED_COL: return ABANDONED_COL;
                case "Missed": return ABANDONED_COL;
                case MAX_ABANDONED_COL: return ABANDONED_COL;
                case ABANDONED_COUNT: return ABANDONED_COL;
                case ANSWERED_COL: return ANSWERED_COL;
                case ANSWER_COUNT: return ANSWER_COUNT;
                case LEFT_MM_RATIO: return LEFT_MM_COL;
                case LEFT_MM_COL: return LEFT_MM_COL;
                case POST_RING_COL: return POST_RING_COL;
                default: return "";
            }
        }

        #endregion

        /// <summary>
        /// Chooses how CalcAggregate combines a metric's rows; an unknown name is summed, which,
        /// together with GetColEventType's empty description, usually gives 0.
        /// </summary>
        protected override AggregateType AggregateFromColumnName(string colName)
        {
            switch (colName)
            {
                case SERVICED_COL: return AggregateType.Sum;
                case TO_QUEUE_COL: return AggregateType.Sum;
                case TO_QUEUE_COUNT: return AggregateType.Count;
                case ENDED_COL: return AggregateType.Sum;
                case ENDED_RATIO: return AggregateType.Calculate;
                case CB_COL: return AggregateType.Sum;
                case VM_COL: return AggregateType.Sum;
                case HOLD_TIME_COL: return AggregateType.Sum;
                case AVG_HOLD_TIME_COL: return AggregateType.Average;
                case HOLD_COUNT: return AggregateType.Count;
                case ENTERED_COUNT: return AggregateType.Calculate;
                case IN_QUEUE_MAX: return AggregateType.Calculate;
                case ENTERED_COL: return AggregateType.Count;
                case AVG_RINGS_COL: return AggregateType.Average;
                case MAX_RINGS_COL: return AggregateType.Maximum;
                case RINGS_COL: return AggregateType.Count;
                case ABANDONED_COL: return AggregateType.Sum;
                case "Missed": return AggregateType.Calculate;
                case MAX_ABANDONED_COL: return AggregateType.Maximum;
                case ABANDONED_COUNT: return AggregateType.Count;
                case ANSWERED_COL: return AggregateType.Sum;
                case ANSWER_COUNT: return AggregateType.Sum;
                case LEFT_MM_RATIO: return AggregateType.Calculate;
                case LEFT_MM_COL: return AggregateType.Sum;
                case POST_RING_COL: return AggregateType.Sum;
                default: return AggregateType.Sum;
            }
        }
        #region Custom organization functions

        /// <summary>
        /// Outer keys are days of the week and inner keys are time-of-day slots; each slot gathers
        /// the events, from any date in the window, whose local time of day falls in it and whose
        /// local weekday equals the outer key.
        /// </summary>
        protected override SortedDictionary<long, SortedDictionary<long, IEnumerable<dynamic>>> OrganizeOuterDowInnerSeconds(
            ref TimePeriod outer, ref TimePeriod inner, ref DataTable data)
        {
            var outerInner = new SortedDictionary<long, SortedDictionary<long, IEnumerable<dynamic>>>();
            // Each outer tick, there will be an inner SortedDictionary of seconds
            foreach (long outerTick in outer.GetEnumerable(_startTime, _endTime, _usertz))
            {
                var innerSeconds = new SortedDictionary<long, IEnumerable<dynamic>>();
                // The slot range is one day starting at _startTime's time of day on a fixed date
                // (1 January of year 1), converted to the user's zone, so only the time of day of
                // the inner keys matters.
                DateTime testStart = TimeZoneHelper.ToUserLocal(
                    new DateTime(1, 1, 1, _startTime.Hour, _startTime.Minute, _startTime.Second, DateTimeKind.Utc), _usertz);
                var testEnd = TimeZoneHelper.AddPeriodToTime(testStart, _usertz, TimeSpan.FromHours(24).Add(-TimeSpan.FromMilliseconds(1)).TotalSeconds);
                foreach (long innerTick in inner.GetEnumerable(testStart, testEnd, _usertz))
                {
                    var currentTimeSpan = new DateTime(innerTick).TimeOfDay;
                    var currentEndSpan = currentTimeSpan.Add(inner.Span);

                    // Both slot bounds are inclusive: a 60-minute slot from 09:00 picks events
                    // from 09:00 through 10:00 inclusive, so an event exactly on a boundary is
                    // placed in two neighbouring slots.
                    var pickedOut = data.AsEnumerable().Where(_r => TimeZoneHelper.ToUserLocal(new DateTime(((DateTime)_r[SQL_COLUMN_TIME]).Ticks, DateTimeKind.Utc), _usertz).TimeOfDay >= currentTimeSpan
                        && TimeZoneHelper.ToUserLocal(new DateTime(((DateTime)_r[SQL_COLUMN_TIME]).Ticks, DateTimeKind.Utc), _usertz).TimeOfDay <= currentEndSpan
                        && LocalDayOfWeek((DateTime)_r[SQL_COLUMN_TIME], _usertz) == (int)outerTick).ToList();

                    // Matched rows are taken as copies in user local time, which later consumers
                    // such as CalcAggregate read.
                    pickedOut = LocalTimeCopies(pickedOut, SQL_COLUMN_TIME);

                    innerSeconds.Add(innerTick, pickedOut);
                }
                outerInner.Add(outerTick, innerSeconds);
            }
            return outerInner;
        }

        /// <summary>
        /// Outer keys are months and inner keys days of the week; each cell holds the events whose
        /// local weekday equals the inner key and whose local month and year equal the outer month.
        /// </summary>
        protected override SortedDictionary<long, SortedDictionary<long, IEnumerable<dynamic>>> OrganizeOuterMonthInnerDow(
            ref TimePeriod outer, ref TimePeriod inner, ref DataTable data)
        {
            var outerInner = new SortedDictionary<long, SortedDictionary<long, IEnumerable<dynamic>>>();
            // Each outer tick, there will be an inner SortedDictionary of seconds
            foreach (long outerTick in outer.GetEnumerable(_startTime, _endTime, _usertz))
            {
                var time = new DateTime(outerTick);
                var innerSeconds = new SortedDictionary<long, IEnumerable<dynamic>>();

                foreach (long innerTick in inner.GetEnumerable(_startTime, _endTime, _usertz))
                {
                    var pickedOut = data.AsEnumerable().Where(_r => ((LocalDayOfWeek((DateTime)_r[SQL_COLUMN_TIME], _usertz)) == (int)innerTick)
                        && LocalMonth((DateTime)_r[SQL_COLUMN_TIME], _usertz) == time.Month
                        && LocalYear((DateTime)_r[SQL_COLUMN_TIME], _usertz) == time.Year).ToList();

                    pickedOut = LocalTimeCopies(pickedOut, SQL_COLUMN_TIME);

                    innerSeconds.Add(innerTick, pickedOut);
                }
                outerInner.Add(time.Ticks, innerSeconds);
            }
            return outerInner;
        }

        /// <summary>
        /// Outer keys are months, and inner keys are time-of-day slots over one day starting on the
        /// 1st of each month at _startTime's time of day; matching by month and time of day is left
        /// to CompareMonthTimeOfDay.
        /// </summary>
        protected override SortedDictionary<long, SortedDictionary<long, IEnumerable<dynamic>>> OrganizeOuterMonthInnerSeconds(
            ref TimePeriod outer, ref TimePeriod inner, ref DataTable data)
        {
            var outerInner = new SortedDictionary<long, SortedDictionary<long, IEnumerable<dynamic>>>();
            // Each outer tick, there will be an inner SortedDictionary of seconds
            foreach (long outerTick in outer.GetEnumerable(_startTime, _endTime, _usertz))
            {
                var innerSeconds = new SortedDictionary<long, IEnumerable<dynamic>>();
                var time = new DateTime(outerTick);
                var testStart = TimeZoneHelper.ToUserLocal(
                              new DateTime(time.Year, time.Month, 1, _startTime.Hour, _startTime.Minute, _startTime.Second, DateTimeKind.Utc), _usertz);
                var testEnd = TimeZoneHelper.AddPeriodToTime(testStart, _usertz, TimeSpan.FromHours(24).Add(-TimeSpan.FromMilliseconds(1)).TotalSeconds);
                foreach (long innerTick in inner.GetEnumerable(testStart, testEnd, _usertz))
                {
                    var start = new DateTime(innerTick);
                    // The slot end is one millisecond short of a full span, so for a 30-minute
                    // slot from 14:00 the end is 14:29:59.999.
                    var end = TimeZoneHelper.AddPeriodToTime(start, _usertz, inner.Span.Add(-TimeSpan.FromMilliseconds(1)).TotalSeconds);
                    var pickedOut = data.AsEnumerable().Where(_r => CompareMonthTimeOfDay((DateTime)_r[SQL_COLUMN_TIME], start, end)).ToList();

                    pickedOut = LocalTimeCopies(pickedOut, SQL_COLUMN_TIME);

                    // If two slots map to the same start tick, only the first is kept.
                    if (!innerSeconds.ContainsKey(start.Ticks))
                        innerSeconds.Add(start.Ticks, pickedOut);
                }

                outerInner.Add(time.Ticks, innerSeconds);
            }
            return outerInner;
        }

        /// <summary>
        /// Outer keys are period starts treated as UTC, and inner keys days of the week; rows are
        /// compared with the raw UTC window, while the weekday is taken in the user's zone.
        /// </summary>
        protected override SortedDictionary<long, SortedDictionary<long, IEnumerable<dynamic>>> OrganizeOuterSecondsInnerDow(
            ref TimePeriod outer, ref TimePeriod inner, ref DataTable data)
        {
            var outerInner = new SortedDictionary<long, SortedDictionary<long, IEnumerable<dynamic>>>();
            // Each outer tick, there will be an inner SortedDictionary of seconds
            foreach (long outerTick in outer.GetEnumerable(_startTime, _endTime, _usertz))
            {
                var startTime = new DateTime(outerTick, DateTimeKind.Utc);
                var endTime = TimeZoneHelper.AddPeriodToTime(startTime, _usertz, outer.Span.TotalSeconds);

                var innerSeconds = new SortedDictionary<long, IEnumerable<dynamic>>();
                foreach (long innerTick in inner.GetEnumerable(_startTime, _endTime, _usertz))
                {
                    var pickedOut = data.AsEnumerable().Where(_r => (DateTime)_r[SQL_COLUMN_TIME] >= startTime
                        && (DateTime)_r[SQL_COLUMN_TIME] <= endTime
                        && BaseMatrixQuery.LocalDayOfWeek((DateTime)_r[SQL_COLUMN_TIME], _usertz) == (int)innerTick).ToList();

                    pickedOut = LocalTimeCopies(pickedOut, SQL_COLUMN_TIME);

                    innerSeconds.Add(innerTick, pickedOut);
                }

                // The outer key is the period start converted to user local, so row labels show
                // local times.
                outerInner.Add(TimeZoneHelper.ToUserLocal(startTime, _usertz).Ticks, innerSeconds);
            }
            return outerInner;
        }

        /// <summary>
        /// Outer and inner keys are both times. For a week or day outer, each inner slot is a time
        /// of day inside one local day and collects matching events across the outer period; for
        /// other outers, each slot is an absolute local time range.
        /// </summary>
        protected override SortedDictionary<long, SortedDictionary<long, IEnumerable<dynamic>>> OrganizeOuterSecondsInnerSeconds(
            ref TimePeriod outer, ref TimePeriod inner, ref DataTable data)
        {
            var outerInner = new SortedDictionary<long, SortedDictionary<long, IEnumerable<dynamic>>>();

            DateTime newStart;
            // For week or day outers, the start is rebuilt from its date and time parts as UTC,
            // without fractions of a second, before conversion; otherwise _startTime is converted
            // as is.
            if (outer.Type == TimePeriodType.Week || outer.Type == TimePeriodType.Day)
                newStart = TimeZoneHelper.ToUserLocal(new DateTime(_startTime.Year, _startTime.Month, _startTime.Day, _startTime.Hour, _startTime.Minute, _startTime.Second, DateTimeKind.Utc), _usertz);
            else
                newStart = TimeZoneHelper.ToUserLocal(_startTime, _usertz);



            // Each outer tick, there will be an inner SortedDictionary of seconds
            foreach (long outerTick in outer.GetEnumerable(newStart, _endTime, _usertz))
            {
                var startTime = new DateTime(outerTick);
                var endTime = TimeZoneHelper.AddPeriodToTime(startTime, _usertz, outer.Span.TotalSeconds);

                var innerSeconds = new SortedDictionary<long, IEnumerable<dynamic>>();
                // Week and day outers always lay their inner slots over 24 hours from the outer
                // start, so a week's slots describe one day's clock times.
                var innerEnd = (outer.Type == TimePeriodType.Week || outer.Type == TimePeriodType.Day) ?
                    TimeZoneHelper.AddPeriodToTime(startTime, _usertz, TimeSpan.FromHours(24).TotalSeconds) :
                    TimeZoneHelper.AddPeriodToTime(startTime, _usertz, outer.Span.TotalSeconds);
                foreach (long innerTick in inner.GetEnumerable(startTime, innerEnd, _usertz))
                {
                    var newInnerStart = new DateTime(innerTick);
                    var newInnerEnd = TimeZoneHelper.AddPeriodToTime(newInnerStart, _usertz, inner.Span.TotalSeconds);


                    // A slot starting in hour 23 is cut 60 seconds short, so a one-hour slot from
                    // 23:00 ends at 23:59 instead of 00:00. Otherwise its end time of day would be
                    // midnight, 0, and the time-of-day test would match nothing.
                    if (newInnerStart.Hour == 23)
                        newInnerEnd = TimeZoneHelper.AddPeriodToTime(newInnerStart, _usertz, inner.Span.TotalSeconds - 60);


                    var pickedOut = (outer.Type == TimePeriodType.Week || outer.Type == TimePeriodType.Day) ?
                        data.AsEnumerable().Where(_r => TimeZoneHelper.ToUserLocal(new DateTime(((DateTime)_r[SQL_COLUMN_TIME]).Ticks, DateTimeKind.Utc), _usertz) >= startTime
                            && TimeZoneHelper.ToUserLocal(new DateTime(((DateTime)_r[SQL_COLUMN_TIME]).Ticks, DateTimeKind.Utc), _usertz) <= endTime
                            && TimeZoneHelper.ToUserLocal(new DateTime(((DateTime)_r[SQL_COLUMN_TIME]).Ticks, DateTimeKind.Utc), _usertz).TimeOfDay >= newInnerStart.TimeOfDay
                            && TimeZoneHelper.ToUserLocal(new DateTime(((DateTime)_r[SQL_COLUMN_TIME]).Ticks, DateTimeKind.Utc), _usertz).TimeOfDay <= newInnerEnd.TimeOfDay).ToList() :
                        data.AsEnumerable().Where(_r => TimeZoneHelper.ToUserLocal(new DateTime(((DateTime)_r[SQL_COLUMN_TIME]).Ticks, DateTimeKind.Utc), _usertz) >= newInnerStart
                            && TimeZoneHelper.ToUserLocal(new DateTime(((DateTime)_r[SQL_COLUMN_TIME]).Ticks, DateTimeKind.Utc), _usertz) <= newInnerEnd).ToList();

                    pickedOut = LocalTimeCopies(pickedOut, SQL_COLUMN_TIME);

                    // With week or day outers a repeated slot start keeps the first slot.
                    // Otherwise the key is the slot start moved back by its hour count, for
                    // example 14:30 becomes 00:30 on that date, and a repeated key makes Add
                    // throw.
                    if (outer.Type == TimePeriodType.Week || outer.Type == TimePeriodType.Day)
                    {
                        if (!innerSeconds.ContainsKey(newInnerStart.Ticks))
                            innerSeconds.Add(newInnerStart.Ticks, pickedOut);
                    }
                    else
                        innerSeconds.Add(TimeZoneHelper.AddPeriodToTime(
                                newInnerStart, _usertz, -TimeSpan.FromHours(newInnerStart.Hour).TotalSeconds).Ticks, pickedOut);
                }
                // The outer key is the local start of the outer period, which ExecuteInternal
                // formats as a row or column label.
                outerInner.Add(startTime.Ticks, innerSeconds);
            }
            return outerInner;
        }
        #endregion Custom organizations functions
    }
}
