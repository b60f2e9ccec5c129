/*
 * Builds a call-count matrix report. It reads each call's time, direction, extension and dialed
 * number from cdr_raw for the report interval, groups the rows into a two-level time grid, and
 * counts the calls in each cell. ExecuteInternal runs the query and makes the larger of the two
 * periods the outer axis. OrganizeData turns the loaded rows into a sorted dictionary of outer
 * keys to inner-keyed row sets, the same shape the OrganizeOuter* overrides return. CalcAggregate
 * reduces each cell to an EventCount_N value, and GetColumnsInternal emits EventCount_N columns
 * numbered the same way. ExecuteInternal and OrganizeOuterSecondsInnerDow both move _startTime in
 * place, so later steps see the shifted value.
 */
using System;
using MelbeRa;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Web;

namespace BrasaDex.Query
{
    public class CallTotalsMatrixQuery : BaseMatrixQuery
    {
        /// <summary>
        /// Resolves the report interval once, using the report user's id, and stores its bounds in
        /// _startTime and _endTime. With a null spec the bounds are left as they are, and
        /// ExecuteInternal and GetColumnsInternal then return empty lists.
        /// </summary>
        public CallTotalsMatrixQuery(REPORT reportSpec) : base(reportSpec)
        {
            if (reportSpec != null)
            {
                ReportInterval _rDate = _reportSpec.INTERVAL.GetInterval(DateTimeExtensions.MinDateFrom.call, _reportSpec.USER_ID.Value);
                _startTime = _rDate.Start;
                _endTime = _rDate.End;
            }
        }

        /// <summary>
        /// These positions match the column order of the select list in BuildQueryString, so
        /// reordering that select list breaks every lookup of c[index] below.
        /// </summary>
        static readonly int _dateTimeIndex = 0;
        static readonly int _directionIndex = 1;
        static readonly int _extensionIndex = 2;

        protected string BuildQueryString(string reportType,
                                          IEnumerable<FilterQueryBuilder.Filter> filters,
                                          out Dictionary<string, object> queryParams)
        {
            queryParams = new Dictionary<string, object>();
            string query = null;
            // The CASE expression returns '-1' in place of any extension that try_cast cannot turn
            // into an int, so the extension column always holds an integer-like value.
            string selectFrom = "select [CDR_TIME], " +
                                    "[CDR_DIRECTION], " +
                                    ///////////////////////////////////////////////////
                                    /// emergency hack
                                    ///////////////////////////////////////////////////
                                    "CDR_EXT_NO = (CASE WHEN (try_cast ([CDR_EXT_NO] as int) IS NULL) THEN '-1' ELSE CDR_EXT_NO END), " +
                                    "[CDR_DIALED_NO] " +
                                 "from [cdr_raw] " + "";
            string joins = "";
            // Both date bounds are inclusive. The caller converts them to UTC before binding.
            string wheres = "where [CDR_TIME] >= @p1 " +
                              "and [CDR_TIME] <= @p2 ";

            // These four pieces are set only by the first sub-query filter. Later sub-query
            // filters extend whereWith and, if needed, joins.
            string _withSubQuery = null, joinWith = null, whereWith = null, groupWith = null;
            // 1) Build filter query strings
            //
            if (filters != null)
            {
                int filterArgCount = 1;
                foreach (var filter in filters)
                {
                    string filterArg = "@p" + filterArgCount;
                    // A plain filter adds an AND term to the main where clause. A sub-query filter
                    // goes into the WITH block instead.
                    if (!filter.SubQuery)
                    {
                        wheres += "and " + filter.SubSelectField + " " + filter.Op + " " + filterArg;
                    }
                    else if (string.IsNullOrEmpty(_withSubQuery))
                    {
                        // The first sub-query filter opens the WITH block and supplies its join
                        // clause and first condition.
                        _withSubQuery = "WITH data AS ( ";
                        joinWith = "    " + filter.JoinClause;
                        whereWith = "WHERE " + filter.SubSelectField + " " + filter.Op + " " + filterArg;
                        groupWith = ")";
                    }
                    else
                    {
                        // A later sub-query filter's join is appended to the main joins only if it
                        // is not empty and the first filter's join text does not already contain
                        // it. This keeps the same join from being added twice.
                        if (!string.IsNullOrEmpty(filter.JoinClause) && !joinWith.Contains(filter.JoinClause))
                        {
                            joins += " " + filter.JoinClause;
                        }
                        whereWith += "and " + filter.SubSelectField + " " + filter.Op + " " + filterArg;
                    }
                    // Date filter values are read as unspecified-kind times and converted to UTC
                    // with the report user's id. Other values are bound as given.
                    queryParams.Add(filterArg, filter.IsDate ? TimeZoneHelper.ToUTC(new DateTime(Convert.ToDateTime(filter.Value).Ticks, DateTimeKind.Unspecified), Convert.ToInt64(_reportSpec.USER_ID)) : filter.Value);
                    ++filterArgCount;
                }
            }

            // 2) Concatenate query pieces
            //
            query = selectFrom + Environment.NewLine +
                    joins + Environment.NewLine;
            string extensionQuery = string.Empty;
            // The WITH block is inserted between the joins and the main where clause only when
            // some filter was a sub-query filter.
            if (!string.IsNullOrEmpty(_withSubQuery))
            {
                extensionQuery = _withSubQuery + Environment.NewLine +
                                                joinWith + Environment.NewLine +
                                                whereWith + Environment.NewLine +
                                                groupWith + Environment.NewLine;
                query = query + extensionQuery + Environment.NewLine;
            }
            query = query + wheres + Environment.NewLine;
            return query;
        }

        /// <summary>
        /// This is a strange report.  It's actually a report group consisting of multiple reports forming 1 report.  Let's examine:
        /// - We have 2 "dimensions" of data: OuterX and InnerX.
        /// - If OuterX is set to "days of week", there are N inner axis, where N is determined by the Inner Axis field.
        /// - If OuterX is set to "months", there are MxN total axis representing each month in the report interval times
        ///     the inner axis only if inner is other than "days of week".  if Inner is "days of week",
        ///     there are only M axis, where M is the number of months in the report interval.
        ///
        /// In short, if Inner is "days of week" return a set where each element is a unique month in the report interval.
        /// Otherwise, return a set where each element is back-to-back (O * I) group by member counts in the report interval.
        /// </summary>
        /// <returns></returns>
        protected override IEnumerable<object> ExecuteInternal()
        {
            // With no report spec there is nothing to query, so an empty result is returned before
            // any database work.
            if (_reportSpec == null) { return new List<object>(); }

            string queryType = _reportSpec.GROUP_BY;
            string[] fields = _reportSpec.GROUP_BY.Split(',');
            string select = _reportSpec.SELECT_STRING;

            Dictionary<string, object> queryParameters = null;
            // When either axis is in weeks, the range is widened to whole Sunday-to-Saturday
            // weeks. For example, a Wednesday start (DayOfWeek 3) moves back 3 days to Sunday, and
            // a Thursday end (4) moves forward 6 - 4 = 2 days to Saturday.
            if (_periodY.Type == TimePeriodType.Week || _periodX.Type == TimePeriodType.Week)
            {
                int startDayOffset = -(int)_startTime.DayOfWeek;
                _startTime = _startTime.AddDays(startDayOffset);

                int endDayOffset = 6 - (int)_endTime.DayOfWeek;
                _endTime = _endTime.AddDays(endDayOffset);
            }
            // No filters are passed, so the only parameters are @p1 and @p2, added next as UTC
            // bounds.
            string query = BuildQueryString(queryType, null, out queryParameters);
            queryParameters.Add("@p1", TimeZoneHelper.ToUTC(_startTime, Convert.ToInt64(_reportSpec.USER_ID)));
            queryParameters.Add("@p2", TimeZoneHelper.ToUTC(_endTime, Convert.ToInt64(_reportSpec.USER_ID)));

            //Get all the data that fits the date range and other filters
            var result = new List<object>();

            TimePeriod outer, inner;
            {
                // The larger period becomes the outer grouping and the smaller the inner one. The
                // comparison uses TimePeriod's own > operator.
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
            }

            using (DataTable data = new DataTable())
            {
                using (var reader = ReportReader(query, queryParameters))
                {
                    // The whole result set is loaded into memory. All later grouping filters this
                    // DataTable with LINQ rather than SQL.
                    data.Load(reader);

                    var dict = OrganizeData(ref outer, ref inner, data);
                    // If the Y period became outer, each outer key becomes one grid row and each
                    // inner group becomes a column. Otherwise the grid is transposed: inner keys
                    // become rows and outer keys become columns.
                    if (ReferenceEquals(outer, _periodY))
                    {
                        var timeGrouping = new List<dynamic>();

                        foreach (var o in dict)
                        {
                            var group = o.Value;
                            dynamic gridRow = new ExpandoObject();
                            int ind = 0;
                            // Day-of-week keys are used as an index into TimePeriod.Days. Any
                            // other key is read as DateTime ticks and formatted for the grid.
                            gridRow.Aggregate = outer.Type == TimePeriodType.DayOfWeek ? TimePeriod.Days[(int)o.Key] : new DateTime(o.Key, DateTimeKind.Unspecified).ToGridDateTime();
                            foreach (var z in group)
                            {
                                var subGroup = z.Value;

                                // this is the evaluator.  it specifies the type of aggregation to run. (sum, count, average, max, or min)
                                dynamic evaluator = CalcAggregate(subGroup, Aggregation(select));
                                // Column numbering follows the sorted order of the inner keys, so
                                // EventCount_0 is the earliest inner slot. This must match the
                                // column numbering in GetColumnsInternal.
                                string key = "EventCount_" + ind;
                                // If a value already exists under the key, the new count is added
                                // to it as Int64. Otherwise the evaluator result is stored as is.
                                if (((IDictionary<string, object>)gridRow).ContainsKey(key))
                                {
                                    object oldVal = ((IDictionary<string, object>)gridRow)[key];
                                    ((IDictionary<string, object>)gridRow)[key] = (Int64)oldVal + evaluator;
                                }
                                else
                                {
                                    ((IDictionary<string, object>)gridRow).Add(key, evaluator);
                                }
                                ind++;
                            }
                            timeGrouping.Add(gridRow);
                        }
                        result = timeGrouping.ToList();
                    }
                    else
                    {
                        object gridRows = null;

                        // The row set comes from the first outer group's inner keys only. Every
                        // other outer group is assumed to have the same inner slots in the same
                        // order.
                        var count = dict.FirstOrDefault().Value;
                        gridRows = new ExpandoObject[count.Count];
                        int row = 0;
                        foreach (var o in count)
                        {
                            dynamic gridRow = new ExpandoObject();
                            // Each row is labelled by its inner key, the same way as in the branch
                            // above: a day name for day-of-week keys, otherwise a formatted date.
                            gridRow.Aggregate = inner.Type == TimePeriodType.DayOfWeek ? TimePeriod.Days[(int)o.Key] : new DateTime(o.Key, DateTimeKind.Unspecified).ToGridDateTime();
                            ((dynamic[])gridRows)[row] = gridRow;
                            row++;
                        }
                        int group_index = 0;
                        foreach (var o in dict)
                        {
                            var group = o.Value;
                            int ind = 0;
                            foreach (var z in group)
                            {
                                var subGroup = z.Value;
                                dynamic evaluator = CalcAggregate(subGroup, Aggregation(select));
                                // Cells are matched by position, not by key: the ind-th inner slot
                                // of every outer group lands on the ind-th row. Slots beyond the
                                // first group's count are dropped. For example, outer months with
                                // a 7-day inner axis give 7 rows, each holding EventCount_0 for
                                // the first month and EventCount_1 for the second.
                                if (((dynamic[])gridRows).Length > ind)
                                {
                                    object gridRow = ((dynamic[])gridRows)[ind];
                                    // Here the column index is the outer group's position, so
                                    // columns run across outer periods.
                                    string key = "EventCount_" + group_index;
                                    if (((IDictionary<string, object>)gridRow).ContainsKey(key))
                                    {

                                        object oldVal = ((IDictionary<string, object>)gridRow)[key];
                                        Int64 newVal = (Int64)oldVal + evaluator;
                                        ((IDictionary<string, object>)gridRow)[key] = newVal;
                                    }
                                    else
                                    {
                                        ((IDictionary<string, object>)gridRow).Add(key, evaluator);
                                    }

                                }

                                ind++;
                            }
                            group_index++;
                        }
                        result = ((dynamic[])gridRows).ToList();
                    }
                }
            }
            return result;
        }

        protected override IEnumerable<ColumnDetail> GetColumnsInternal()
        {
            var columns = new List<ColumnDetail>();
            TimeZoneInfo tz = _reportSpec == null ? TimeZoneInfo.Local : TimeZoneHelper.FensatixServerTZ(Convert.ToInt64(_reportSpec.USER_ID));

            // The time zone lookup above runs before this null check, so it tests _reportSpec for
            // null itself.
            if (_reportSpec == null) { return columns; }

            SetDateFormats();
            string yFmt, yTemplate;
            GetYFmtAndTemplate(out yFmt, out yTemplate);

            // The first column holds each row's time label. Every other column is a count named
            // EventCount_i.
            columns.Add(new ColumnDetail { field = "Aggregate", width = 160, title = "Call Time", format = yFmt, template = yTemplate });

            var aaa = GetXDateTitles();
            int i = 0;
            foreach (var a in aaa)
            {
                // i follows the order of GetXDateTitles. It has to match the group or slot order
                // ExecuteInternal uses, or titles and counts will be mismatched.
                columns.Add(new ColumnDetail { field = "EventCount_" + (i++), width = 150, title = a, format = "{0:n0}" });
            }

            return columns;
        }

        /// <summary>
        /// Reduces one grid cell's rows to a single value. colName is the text returned by
        /// Aggregation, not a database column name.
        /// </summary>
        protected override object CalcAggregate(IEnumerable<dynamic> dataset, string colName)
        {

            object retval = null;
            long rowCount = -1;
            // AggregateFromColumnName in this class always returns Count, so only the Count case
            // runs here.
            var agg = AggregateFromColumnName(colName);
            switch (agg)
            {
                case AggregateType.Average:
                    retval = -9.999e-99;
                    break;
                case AggregateType.Calculate:
                    retval = -9.999e-99;
                    break;
                case AggregateType.Count:
                    // The Queued selection adds up the values at index 2, the extension column,
                    // across the cell's rows instead of counting rows. The result is 0L when the
                    // total is zero or negative.
                    if (colName == Resources.Resources.Queued)
                    {
                        rowCount = dataset.Sum(c => c[_extensionIndex]);
                        retval = rowCount <= 0 ? 0L : dataset.Sum(c => c[_extensionIndex]);
                    }
                    else if (colName != Resources.Resources.Total)
                    {
                        // Other selections count rows whose direction text equals colName,
                        // ignoring case. Any result of zero or less is replaced by 0L, so an empty
                        // cell gives a long zero. A non-empty cell gives the int from Count.
                        rowCount = dataset.Where(c => c[_directionIndex].ToString().ToLower() == colName.ToLower()).Count();
                        retval = rowCount <= 0 ? 0L : dataset.Where(c => c[_directionIndex].ToString().ToLower() == colName.ToLower()).Count();
                    }
                    else
                    {
                        // Total counts every row in the cell, whatever its direction.
                        rowCount = dataset.Count();
                        retval = rowCount <= 0 ? 0L : dataset.Count();
                    }
                    break;
                case AggregateType.Maximum:
                    retval = -999999999L;
                    break;
                case AggregateType.Sum:
                    retval = -999999999L;
                    break;
            }
            return retval;
        }

        // gets the type of call for the report based on the Select dropdown
        // On report:
        //    "Incoming,Internal"
        // turns into:
        //     "Incoming"
        // This method returns "Incoming"
        private string Aggregation(string colName)
        {
            // The select string must match one of these cases exactly. It is not split on commas,
            // and any other value maps to an empty string.
            switch (colName)
            {
                case "CDR_DIRECTION" :
                    return Resources.Resources.Incoming;
                case "CDR_DIRECTION = 256":
                    return Resources.Resources.Internal;
                case "CDR_DIRECTION = 3":
                    return Resources.Resources.Outgoing;
                case "CDR_DIRECTION = 512":
                    return Resources.Resources.Queued;
                case "CDR_DIRECTION = -1":
                    return Resources.Resources.Total;
                default:
                    return "";
            }
        }

        protected override string GetColumnTitle(string fieldName)
        {
            // Field names are used unchanged as titles.
            return fieldName;
        }

        protected override AggregateType AggregateFromColumnName(string colName)
        {
            // Every column is treated as a count. This is what limits CalcAggregate to its Count
            // branch.
            return AggregateType.Count;
        }

        protected override SortedDictionary<long, SortedDictionary<long, IEnumerable<object>>> OrganizeOuterDowInnerSeconds(ref TimePeriod outer, ref TimePeriod inner, ref DataTable data)
        {
            // Result keys: the outer key is the day-of-week value o, and the inner key is the slot
            // tick value z from inner.GetEnumerable.
            var ddict = new SortedDictionary<long, SortedDictionary<long, IEnumerable<object>>>();
            foreach (var o in outer.GetEnumerable(_startTime, _endTime, _usertz))
            {
                var sdict = new SortedDictionary<long, IEnumerable<object>>();
                // The window start uses only the time of day of _startTime, on year 1, and does
                // not depend on o. Every weekday is therefore split into the same local time
                // slots.
                var outerStart = TimeZoneHelper.ToUserLocal(
                        new DateTime(1, 1, 1, _startTime.Hour, _startTime.Minute, _startTime.Second, 0, DateTimeKind.Utc), _usertz);
                {
                    // 24 hours minus 1 ms, or 86399.999 seconds, so the window covers one day
                    // without reaching the next midnight.
                    DateTime outerEnd = TimeZoneHelper.AddPeriodToTime(outerStart, _usertz, TimeSpan.FromHours(24).Add(-TimeSpan.FromMilliseconds(1)).TotalSeconds);
                    foreach (var z in inner.GetEnumerable(outerStart, outerEnd, _usertz))
                    {
                        var innerStart = new DateTime(z, DateTimeKind.Unspecified).TimeOfDay;
                        var innerEnd = innerStart.Add(inner.Span);
                        // A row belongs to the cell when its user-local day of week equals o and
                        // its user-local time of day lies between the slot's start and start plus
                        // Span. Both bounds are inclusive, so a call exactly on a boundary matches
                        // two adjacent slots.
                        var subPoints = data.AsEnumerable()
                                              .Where(
                                                  c =>
                                                  LocalDayOfWeek((DateTime)c[_dateTimeIndex], _usertz) == o &&
                                                  TimeZoneHelper.ToUserLocal(
                                                      new DateTime(((DateTime)c[_dateTimeIndex]).Ticks,
                                                                   DateTimeKind.Utc), _usertz).
                                                      TimeOfDay >= innerStart &&
                                                  TimeZoneHelper.ToUserLocal(
                                                      new DateTime(((DateTime)c[_dateTimeIndex]).Ticks,
                                                                   DateTimeKind.Utc), _usertz).
                                                      TimeOfDay <= innerEnd).ToList();
                        sdict.Add(z, subPoints);
                    }

                }
                ddict.Add(o, sdict);
            }
            return ddict;
        }
        protected override SortedDictionary<long, SortedDictionary<long, IEnumerable<object>>> OrganizeOuterMonthInnerDow(ref TimePeriod outer, ref TimePeriod inner, ref DataTable data)
        {
            var ddict = new SortedDictionary<long, SortedDictionary<long, IEnumerable<object>>>();
            // Outer keys enumerate months in the report range. Inner keys enumerate days of week
            // over the whole range, not per month.
            foreach (var o in outer.GetEnumerable(_startTime, _endTime, _usertz))
            {
                DateTime outerStart = new DateTime(o, DateTimeKind.Unspecified);
                var sdict = new SortedDictionary<long, IEnumerable<object>>();
                foreach (var z in inner.GetEnumerable(_startTime, _endTime, _usertz))
                {
                    // A row matches when its user-local day of week, month and year all equal the
                    // inner day and the outer month and year.
                    var subPoints = data.AsEnumerable()
                                          .Where(
                                              c =>
                                              LocalDayOfWeek((DateTime)c[_dateTimeIndex], _usertz) ==
                                              z &&
                                              LocalMonth((DateTime)c[_dateTimeIndex], _usertz) ==
                                              outerStart.Month && LocalYear((DateTime)c[_dateTimeIndex], _usertz) == outerStart.Year).ToList();
                    sdict.Add(z, subPoints);
                }
                // The outer key is the month start converted to user-local time. ExecuteInternal
                // reads these ticks back as a date label.
                ddict.Add(TimeZoneHelper.ToUserLocal(outerStart, _usertz).Ticks, sdict);
            }
            return ddict;
        }
        protected override SortedDictionary<long, SortedDictionary<long, IEnumerable<object>>> OrganizeOuterMonthInnerSeconds(ref TimePeriod outer, ref TimePeriod inner, ref DataTable data)
        {
            var ddict = new SortedDictionary<long, SortedDictionary<long, IEnumerable<object>>>();
            foreach (var o in outer.GetEnumerable(_startTime, _endTime, _usertz))
            {
                var sdict = new SortedDictionary<long, IEnumerable<object>>();
                DateTime outerStart = new DateTime(o, DateTimeKind.Unspecified);
                // Slots are laid out over one day, starting on the first of the month at the outer
                // key's time of day, converted to user-local time. That day's slots are then used
                // to test rows from the whole month.
                var outerActualStart = TimeZoneHelper.ToUserLocal(new DateTime(outerStart.Year, outerStart.Month, 1, outerStart.Hour, outerStart.Minute, outerStart.Second, 0, DateTimeKind.Unspecified), _usertz);
                {
                    var outerEnd = TimeZoneHelper.AddPeriodToTime(outerActualStart, _usertz, TimeSpan.FromHours(24).Add(-TimeSpan.FromMilliseconds(1)).TotalSeconds);
                    foreach (var q in inner.GetEnumerable(outerActualStart, outerEnd, _usertz))
                    {

                        long innerStart = q;
                        var innerActualStart = new DateTime(innerStart, DateTimeKind.Unspecified);
                        // Each slot runs from its start to start plus Span minus 1 ms, so
                        // consecutive slots do not share an end point.
                        var innerActualEnd = TimeZoneHelper.AddPeriodToTime(innerActualStart, _usertz, inner.Span.Add(-TimeSpan.FromMilliseconds(1)).TotalSeconds);
                        var subPoints = data.AsEnumerable()
                                              .Where(c => CompareMonthTimeOfDay((DateTime)c[_dateTimeIndex], innerActualStart, innerActualEnd)).ToList();
                        // Converting a slot start to local time can give the same key for two
                        // slots. Only the first slot with a given key is kept.
                        if (!sdict.ContainsKey(TimeZoneHelper.ToUserLocal(innerActualStart, _usertz).Ticks))
                        {
                            sdict.Add(TimeZoneHelper.ToUserLocal(innerActualStart, _usertz).Ticks, subPoints);
                        }
                    }
                }
                ddict.Add(TimeZoneHelper.ToUserLocal(outerStart, _usertz).Ticks, sdict);
            }
            return ddict;
        }

        protected override SortedDictionary<long, SortedDictionary<long, IEnumerable<object>>> OrganizeOuterSecondsInnerDow(ref TimePeriod outer, ref TimePeriod inner, ref DataTable data)
        {
            var ddict = new SortedDictionary<long, SortedDictionary<long, IEnumerable<object>>>();
            // Moves the shared _startTime back to the Sunday of its week. The change remains for
            // any later use of the field, and it does nothing if ExecuteInternal already aligned
            // it.
            int dayOffset = -(int)_startTime.DayOfWeek;
            _startTime = _startTime.AddDays(dayOffset);
            foreach (var o in outer.GetEnumerable(_startTime, _endTime, _usertz))
            {
                // Outer keys are treated as UTC times. Each outer window spans outer.Span seconds
                // from that start.
                DateTime outerStart = new DateTime(o, DateTimeKind.Utc);
                DateTime outerEnd = TimeZoneHelper.AddPeriodToTime(outerStart, _usertz, outer.Span.TotalSeconds);
                var sdict = new SortedDictionary<long, IEnumerable<object>>();
                foreach (var z in inner.GetEnumerable(_startTime, _endTime, _usertz))
                {
                    // The day-of-week test uses user-local time, but the window bounds are
                    // compared with the stored row time without conversion.
                    var subPoints = data.AsEnumerable()
                                          .Where(
                                              c =>
                                              LocalDayOfWeek((DateTime)c[_dateTimeIndex], _usertz) == z &&
                                              ((DateTime)c[_dateTimeIndex]) >= outerStart &&
                                              ((DateTime)c[_dateTimeIndex]) <= outerEnd).ToList();
                    sdict.Add(z, subPoints);
                }
                ddict.Add(TimeZoneHelper.ToUserLocal(outerStart, _usertz).Ticks, sdict);
            }
            return ddict;
        }
        protected override SortedDictionary<long, SortedDictionary<long, IEnumerable<object>>> OrganizeOuterSecondsInnerSeconds(ref TimePeriod outer, ref TimePeriod inner, ref DataTable data)
        {
            var ddict = new SortedDictionary<long, SortedDictionary<long, IEnumerable<object>>>();
            // For day and week outers, the start keeps _startTime's clock fields but is marked UTC
            // before conversion. Other outers convert _startTime as it is.
            DateTime dt = outer.Type == TimePeriodType.Week || outer.Type == TimePeriodType.Day ? TimeZoneHelper.ToUserLocal(new DateTime(_startTime.Year, _startTime.Month, _startTime.Day, _startTime.Hour, _startTime.Minute, _startTime.Second, 0, DateTimeKind.Utc), _usertz) : TimeZoneHelper.ToUserLocal(_startTime, _usertz);
            foreach (var o in outer.GetEnumerable(dt, TimeZoneHelper.ToUserLocal(_endTime, _usertz), _usertz))
            {
                var outerStart = new DateTime(o, DateTimeKind.Unspecified);
                var outerEnd = TimeZoneHelper.AddPeriodToTime(outerStart, _usertz, outer.Span.TotalSeconds);
                var sdict = new SortedDictionary<long, IEnumerable<object>>();
                // For day and week outers, inner slots cover only the first 24 hours of the outer
                // period, and their time of day is then matched across the whole period. Other
                // outers lay slots over their full span.
                foreach (var z in inner.GetEnumerable(outerStart, outer.Type == TimePeriodType.Day || outer.Type == TimePeriodType.Week ? TimeZoneHelper.AddPeriodToTime(outerStart, _usertz, TimeSpan.FromHours(24).TotalSeconds) : TimeZoneHelper.AddPeriodToTime(outerStart, _usertz, outer.Span.TotalSeconds), _usertz))
                {
                    var start = new DateTime(z, DateTimeKind.Unspecified);
                    var end = TimeZoneHelper.AddPeriodToTime(start, _usertz, inner.Span.TotalSeconds);
                    // A slot starting at 23:00 gets its end pulled back 60 seconds. With an hour
                    // span, the end becomes 23:59 instead of 00:00. This keeps the time-of-day
                    // test below from running from 23:00 to 00:00, a range that would match
                    // nothing.
                    if (start.Hour == 23)
                    {
                        end = TimeZoneHelper.AddPeriodToTime(start, _usertz, inner.Span.TotalSeconds - 60);
                    }
                    var subPoints = new List<DataRow>();
                    // For longer outers, a row matches when its local time lies in the slot's
                    // absolute range. For day and week outers it must lie in the outer window and
                    // within the slot's time-of-day range, so each column sums one hour of the day
                    // across every day of the period.
                    if (outer.Type != TimePeriodType.Week && outer.Type != TimePeriodType.Day)
                    {
                        subPoints = data.AsEnumerable()
                                             .Where(c =>
                                                        TimeZoneHelper.ToUserLocal(new DateTime(((DateTime)c[_dateTimeIndex]).Ticks, DateTimeKind.Utc), _usertz) >= start
                                                        &&
                                                        TimeZoneHelper.ToUserLocal(new DateTime(((DateTime)c[_dateTimeIndex]).Ticks, DateTimeKind.Utc), _usertz) <= end)
                                             .ToList();
                    }
                    else
                    {
                        subPoints = data.AsEnumerable()
                                             .Where(c =>
                                                        TimeZoneHelper.ToUserLocal(new DateTime(((DateTime)c[_dateTimeIndex]).Ticks, DateTimeKind.Utc), _usertz) >= outerStart
                                                        &&
                                                        TimeZoneHelper.ToUserLocal(new DateTime(((DateTime)c[_dateTimeIndex]).Ticks, DateTimeKind.Utc), _usertz) <= outerEnd
                                                        &&
                                                        TimeZoneHelper.ToUserLocal(new DateTime(((DateTime)c[_dateTimeIndex]).Ticks, DateTimeKind.Utc), _usertz).TimeOfDay >= start.TimeOfDay
                                                        &&
                                                        TimeZoneHelper.ToUserLocal(new DateTime(((DateTime)c[_dateTimeIndex]).Ticks, DateTimeKind.Utc), _usertz).TimeOfDay <= end.TimeOfDay)
                                             .ToList();
                    }
                    // Matched rows are copied and the copies rewritten to user-local time. The
                    // rows in data keep their stored times for every later slot and outer group.
                    if (outer.Type != TimePeriodType.Week)
                    {
                        subPoints = LocalTimeCopies(subPoints, _dateTimeIndex);
                    }
                    // Day and week slots are keyed by their local start. Other outers key each
                    // slot by its local start minus start.Hour hours, which moves a slot starting
                    // exactly on the hour back to midnight of its day.
                    if (outer.Type == TimePeriodType.Week || outer.Type == TimePeriodType.Day)
                    {
                        if (!sdict.ContainsKey(TimeZoneHelper.ToUserLocal(start, _usertz).Ticks)) // Some wacky daylight savings time crud.  point is...don't add same point twice.
                        {
                            sdict.Add(TimeZoneHelper.ToUserLocal(start, _usertz).Ticks, subPoints);
                        }
                    }
                    else
                    {
                        // With the hour removed, every slot of the same day gets the same key.
                        // Only the first one is stored.
                        if (!sdict.ContainsKey(TimeZoneHelper.AddPeriodToTime(TimeZoneHelper.ToUserLocal(start, _usertz), _usertz, -(TimeSpan.FromHours(start.Hour).TotalSeconds)).Ticks)) // Some wacky daylight savings time crud.  point is...don't add same point twice.
                        {
                            sdict.Add(TimeZoneHelper.AddPeriodToTime(TimeZoneHelper.ToUserLocal(start, _usertz), _usertz, -(TimeSpan.FromHours(start.Hour).TotalSeconds)).Ticks, subPoints);
                        }
                    }
                }
                // The outer key is added once. A later outer start that converts to the same local
                // ticks is skipped along with its slots.
                if (!ddict.ContainsKey(TimeZoneHelper.ToUserLocal(outerStart, _usertz).Ticks))
                {
                    ddict.Add(TimeZoneHelper.ToUserLocal(outerStart, _usertz).Ticks, sdict);
                }
            }
            return ddict;
        }

    }
}
