/*
 * Builds a time-matrix report of agent call figures. It runs one SQL query over VQ_PERM for the
 * agent ids in the report's VALUE_STRING, between the start and end of the report interval. It
 * then buckets the returned rows by an outer and an inner time period, and reduces each bucket to
 * one number. The constructor fixes _startTime and _endTime. ExecuteInternal then loads the rows
 * into a DataTable, passes them to the base OrganizeData, and lays the nested dictionaries out as
 * grid rows. The Organize* overrides here each produce those dictionaries, keyed by period-start
 * ticks or day-of-week numbers. GetColumnsInternal supplies the headers whose field names match
 * the cells ExecuteInternal fills.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Dynamic;
using System.Linq;
using System.Text;
using System.Web.UI.WebControls;
using MelbeRa;

namespace BrasaDex.Query
{
    public class AgentSummaryMatrixQuery : BaseMatrixQuery
    {
        // Columns of the query below, by the names it gives them.
        private const string AGENT = "PARTY";
        private const string NAME = "NAME";
        private const string START_TIME = "START_TIME";
        private const string ANSWER_TIME = "ANSWER_TIME";
        private const string END_TIME = "END_TIME";
        private const string INCOMING_ANSWER = "INCOMING_ANSWER";
        private const string OUTGOING_ANSWER = "OUTGOING_ANSWER";
        private const string TOTAL_ANSWER = "TOTAL_ANSWER";
        private const string INCOMING_NA = "INCOMING_NA";
        private const string OUTGOING_FAIL = "OUTGOING_FAIL";
        private const string TRANSFERED_NA = "TRANSFERED_NA";
        private const string DURATION = "DURATION";

        /// <summary>
        /// Takes the report window from the spec's INTERVAL for its user, with a missing USER_ID
        /// passed as 0. Every query and bucket in this class is bounded by the resulting _startTime
        /// and _endTime.
        /// </summary>
        public AgentSummaryMatrixQuery(REPORT reportSpec)
            : base(reportSpec)
        {
            var interval = DateTimeExtensions.GetInterval(_reportSpec.INTERVAL, 0, _reportSpec.USER_ID ?? 0);

            _startTime = interval.Start;
            _endTime = interval.End;
        }

        /// <summary>
        /// The {0} placeholder receives the comma-joined agent ids from GetListString, and the two
        /// times are bound parameters. NAME comes from a correlated subquery over VQ_AGENT plus
        /// USERS at the level value shown, and falls back to GROUP_DESCR. DURATION coalesces each
        /// of its four parts to 0 before adding: talk 120, hold null, conference 30 gives 150.
        /// </summary>
        private static readonly string _sqlTemplate = @"SELECT AGENT AS PARTY, (SELECT COALESCE(A.FULLNAME, T.GROUP_DESCR, '') FROM (SELECT AGENT, FULLNAME FROM VQ_AGENT
	                                    UNION SELECT SPCEXT, EMAIL FROM USERS WHERE USERS.LEVELID = 4) A WHERE A.AGENT = VQ_PERM.AGENT) AS NAME,
START_TIME, ANSWER_TIME, END_TIME,
COALESCE(INCOMING_ANSWER, 0) AS INCOMING_ANSWER,
COALESCE(OUTGOING_ANSWER, 0) AS OUTGOING_ANSWER,
COALESCE(INCOMING_ANSWER + OUTGOING_ANSWER, 0) AS TOTAL_ANSWER,
COALESCE(INCOMING_NA, 0) AS INCOMING_NA,
COALESCE(OUTGOING_FAIL, 0) AS OUTGOING_FAIL,
COALESCE(TRANSFERED_NA, 0) AS TRANSFERED_NA,
COALESCE(TALK, 0) + COALESCE(CUST_HOLD_L_TIME, 0) + COALESCE(HOLD_L_TIME, 0) + COALESCE(CONF_L_TIME, 0) AS DURATION
FROM VQ_PERM
WHERE AGENT IN ({0}) AND START_TIME >= :startTime AND START_TIME < :endTime
ORDER BY AGENT";

        /// <summary>
        /// START_TIME is the third item of the SELECT list (after PARTY and NAME), so this index
        /// must follow any change to the column order in _sqlTemplate.
        /// </summary>
        private static readonly int _startTimeColumn = 2;
        /// <summary>
        /// Positional indices read by CalcAggregate: the cell at _keyColumn is compared as text
        /// with getFormatKey, and the cell at _valueColumn is aggregated.
        /// </summary>
        private static readonly int _keyColumn = 6;
        private static readonly int _valueColumn = 7;

        /// <summary>
        /// Joins the ids with CommonStrings.comma and no trailing separator, e.g. 101, 102 becomes
        /// "101" + comma + "102". The ids are longs, so the text is built only from digits, a minus
        /// sign and separators.
        /// </summary>
        private string GetListString(IEnumerable<long> agents)
        {
            StringBuilder sb = new StringBuilder();

            bool first = true;
            foreach (long agent in agents)
            {
                if (first)
                    first = false;
                else
                    sb.Append(CommonStrings.comma);
                sb.Append(agent);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Outer buckets are days of the week and inner buckets are time-of-day slices. A row lands
        /// in a slice when its user-local weekday equals the outer key and its user-local time of
        /// day falls between the slice start and start plus span, with both bounds inclusive.
        /// </summary>
        protected override SortedDictionary<long, SortedDictionary<long, IEnumerable<object>>> OrganizeOuterDowInnerSeconds(
            ref TimePeriod outer, ref TimePeriod inner, ref DataTable data)
        {
            var result = new SortedDictionary<long, SortedDictionary<long, IEnumerable<Object>>>();
            foreach (var dowStart in outer.GetEnumerable(_startTime, _endTime, _usertz))
            {
                var innerData = new SortedDictionary<long, IEnumerable<Object>>();

                // The day window is anchored on the time of day of _startTime, placed on a dummy
                // date and converted to user local. The window ends 24 hours minus 1 ms later, so
                // the inner enumeration covers exactly one day of slices.
                var dayStart = TimeZoneHelper.ToUserLocal(new DateTime(1, 1, 1, _startTime.Hour, _startTime.Minute, _startTime.Second, DateTimeKind.Utc), _usertz);
                var dayEnd = TimeZoneHelper.AddPeriodToTime(dayStart, _usertz, TimeSpan.FromHours(24).Add(-TimeSpan.FromMilliseconds(1)).TotalSeconds);

                foreach (var innerStart in inner.GetEnumerable(dayStart, dayEnd, _usertz))
                {
                    // Only the time of day of the slice start is kept, so the slice matches rows
                    // from any date that share that weekday.
                    TimeSpan startTime = new DateTime(innerStart, DateTimeKind.Unspecified).TimeOfDay;
                    TimeSpan endTime = startTime.Add(inner.Span);

                    var rows = data.AsEnumerable().Where(row => !(row[_startTimeColumn] is DBNull) && ((int) dowStart == BaseMatrixQuery.LocalDayOfWeek((DateTime) row[_startTimeColumn], _usertz)) &&
                                                                ((DateTime)row[_startTimeColumn]).Let(it => TimeZoneHelper.ToUserLocal(new DateTime(it.Ticks, DateTimeKind.Utc), _usertz).TimeOfDay >= startTime) &&
                                                                ((DateTime)row[_startTimeColumn]).Let(it => TimeZoneHelper.ToUserLocal(new DateTime(it.Ticks, DateTimeKind.Utc), _usertz).TimeOfDay <= endTime)).ToList();

                    foreach (var row in rows)
                    {
                        // Overwrites the start-time cell in the shared DataTable with its
                        // user-local value. Any later code reading these rows sees local time, not
                        // the UTC value the query returned.
                        row[_startTimeColumn] = TimeZoneHelper.ToUserLocal(new DateTime(((DateTime) row[_startTimeColumn]).Ticks, DateTimeKind.Utc), _usertz);
                    }

                    // Inner key is the slice start in ticks; the outer key is the day-of-week
                    // number.
                    innerData.Add(innerStart, rows);
                }

                result.Add((long) dowStart, innerData);
            }

            return result;
        }

        /// <summary>
        /// Outer buckets are months and inner buckets are day-of-week values enumerated over the
        /// whole report window. A row belongs to a cell when its user-local weekday matches the
        /// inner key and its user-local month and year both equal those of the outer month start.
        /// </summary>
        protected override SortedDictionary<long, SortedDictionary<long, IEnumerable<object>>> OrganizeOuterMonthInnerDow(
            ref TimePeriod outer, ref TimePeriod inner, ref DataTable data)
        {
            var result = new SortedDictionary<long, SortedDictionary<long, IEnumerable<Object>>>();
            foreach (var monthStart in outer.GetEnumerable(_startTime, _endTime, _usertz))
            {
                DateTime monthStartDate = new DateTime(monthStart, DateTimeKind.Unspecified);
                var innerData = new SortedDictionary<long, IEnumerable<Object>>();
                foreach (var innerStart in inner.GetEnumerable(_startTime, _endTime, _usertz))
                {
                    var rows = data.AsEnumerable().Where(row => !(row[_startTimeColumn] is DBNull) && ((int) innerStart == BaseMatrixQuery.LocalDayOfWeek((DateTime) row[_startTimeColumn], _usertz)) &&
                                                                (BaseMatrixQuery.LocalMonth((DateTime) row[_startTimeColumn], _usertz) == monthStartDate.Month) &&
                                                                (BaseMatrixQuery.LocalYear((DateTime) row[_startTimeColumn], _usertz) == monthStartDate.Year)).ToList();

                    foreach (var row in rows)
                    {
                        row[_startTimeColumn] = TimeZoneHelper.ToUserLocal(new DateTime(((DateTime) row[_startTimeColumn]).Ticks, DateTimeKind.Utc), _usertz);
                    }

                    innerData.Add(innerStart, rows);
                }

                // The outer key is the month start converted to user local, in ticks.
                // ExecuteInternal later formats this value as the row or column name.
                result.Add(TimeZoneHelper.ToUserLocal(monthStartDate, _usertz).Ticks, innerData);
            }

            return result;
        }

        /// <summary>
        /// Outer buckets are months, and inner buckets are time-of-day slices of one representative
        /// day. That day is the first of the month at _startTime's time of day. Matching is
        /// delegated to the base CompareMonthTimeOfDay with the slice start and end.
        /// </summary>
        protected override SortedDictionary<long, SortedDictionary<long, IEnumerable<object>>> OrganizeOuterMonthInnerSeconds(
            ref TimePeriod outer, ref TimePeriod inner, ref DataTable data)
        {
            var result = new SortedDictionary<long, SortedDictionary<long, IEnumerable<Object>>>();
            foreach (var monthStart in outer.GetEnumerable(_startTime, _endTime, _usertz))
            {
                var innerData = new SortedDictionary<long, IEnumerable<Object>>();
                DateTime monthStartDate = new DateTime(monthStart, DateTimeKind.Unspecified);

                var dayStart = TimeZoneHelper.ToUserLocal(new DateTime(monthStartDate.Year, monthStartDate.Month, 1, _startTime.Hour, _startTime.Minute, _startTime.Second, DateTimeKind.Utc), _usertz);
                var dayEnd = TimeZoneHelper.AddPeriodToTime(dayStart, _usertz, TimeSpan.FromHours(24).Add(-TimeSpan.FromMilliseconds(1)).TotalSeconds);

                foreach (var innerStart in inner.GetEnumerable(dayStart, dayEnd, _usertz))
                {
                    DateTime innerStartDate = new DateTime(innerStart, DateTimeKind.Unspecified);
                    // The slice end is the start plus span minus 1 ms, so a 1-hour slice at 09:00
                    // ends at 09:59:59.999.
                    var innerEnd = TimeZoneHelper.AddPeriodToTime(innerStartDate, _usertz, inner.Span.Add(-TimeSpan.FromMilliseconds(1)).TotalSeconds);

                    var rows = data.AsEnumerable().Where(row => !(row[_startTimeColumn] is DBNull) && CompareMonthTimeOfDay((DateTime)row[_startTimeColumn], innerStartDate, innerEnd)).ToList();

                    foreach (var row in rows)
                    {
                        row[_startTimeColumn] = TimeZoneHelper.ToUserLocal(new DateTime(((DateTime) row[_startTimeColumn]).Ticks, DateTimeKind.Utc), _usertz);
                    }

                    // Slice starts that map to the same user-local ticks keep only the first
                    // slice's rows. The check avoids the exception that SortedDictionary.Add
                    // throws on a duplicate key.
                    if (!innerData.ContainsKey(TimeZoneHelper.ToUserLocal(innerStartDate, _usertz).Ticks))
                        innerData.Add(TimeZoneHelper.ToUserLocal(innerStartDate, _usertz).Ticks, rows);
                }

                result.Add(TimeZoneHelper.ToUserLocal(monthStartDate, _usertz).Ticks, innerData);
            }

            return result;
        }

        /// <summary>
        /// Outer buckets are fixed-length time slices and inner buckets are weekdays. A row
        /// qualifies when its stored start time lies between the slice start and start plus outer
        /// span (bounds inclusive), and its user-local weekday equals the inner key.
        /// </summary>
        protected override SortedDictionary<long, SortedDictionary<long, IEnumerable<object>>> OrganizeOuterSecondsInnerDow(
            ref TimePeriod outer, ref TimePeriod inner, ref DataTable data)
        {
            var result = new SortedDictionary<long, SortedDictionary<long, IEnumerable<Object>>>();
            foreach (var secondsInnerStart in outer.GetEnumerable(_startTime, _endTime, _usertz))
            {
                // The slice start is marked as UTC and compared directly with the stored start
                // time, without converting that value first.
                DateTime secondsInnerStartDate = new DateTime(secondsInnerStart, DateTimeKind.Utc);
                var secondsInnerEnd = TimeZoneHelper.AddPeriodToTime(secondsInnerStartDate, _usertz, outer.Span.TotalSeconds);
                var innerData = new SortedDictionary<long, IEnumerable<Object>>();

                foreach (var innerStart in inner.GetEnumerable(_startTime, _endTime, _usertz))
                {
                    var rows = data.AsEnumerable().Where(row => !(row[_startTimeColumn] is DBNull) && ((DateTime) row[_startTimeColumn] >= secondsInnerStartDate) && ((DateTime) row[_startTimeColumn] <= secondsInnerEnd) &&
                                                                ((BaseMatrixQuery.LocalDayOfWeek((DateTime) row[_startTimeColumn], _usertz)) == (int) innerStart)).ToList();

                    foreach (var row in rows)
                    {
                        row[_startTimeColumn] = TimeZoneHelper.ToUserLocal(new DateTime(((DateTime) row[_startTimeColumn]).Ticks, DateTimeKind.Utc), _usertz);
                    }

                    innerData.Add(innerStart, rows);
                }

                // The outer key is stored as user-local ticks even though matching used the
                // UTC-marked slice.
                result.Add(TimeZoneHelper.ToUserLocal(secondsInnerStartDate, _usertz).Ticks, innerData);
            }

            return result;
        }

        /// <summary>
        /// Outer and inner buckets are both time slices. When the outer period is a Week or Day,
        /// the inner slices cover one 24-hour day, and a row matches by falling inside the outer
        /// slice with a time of day inside the inner slice. This gathers, say, every 14:00 hour
        /// across the week. For any other outer type, inner slices span the whole outer slice and
        /// rows match on absolute local time.
        /// </summary>
        protected override SortedDictionary<long, SortedDictionary<long, IEnumerable<object>>> OrganizeOuterSecondsInnerSeconds(
            ref TimePeriod outer, ref TimePeriod inner, ref DataTable data)
        {
            var result = new SortedDictionary<long, SortedDictionary<long, IEnumerable<Object>>>();

            DateTime userStartTime; 
            // For Week and Day, _startTime is rebuilt with the UTC kind before conversion, so the
            // enumeration starts from a local time derived as if the stored value were UTC.
            if (outer.Type == TimePeriodType.Week || outer.Type == TimePeriodType.Day)
                userStartTime = TimeZoneHelper.ToUserLocal(new DateTime(_startTime.Year, _startTime.Month, _startTime.Day, _startTime.Hour, _startTime.Minute, _startTime.Second,
                    DateTimeKind.Utc), _usertz);
            else
                userStartTime = TimeZoneHelper.ToUserLocal(_startTime, _usertz);

            foreach (var secondsInnerStart in outer.GetEnumerable(userStartTime, _endTime, _usertz))
            {
                DateTime secondsInnerStartDate = new DateTime(secondsInnerStart, DateTimeKind.Unspecified);
                var secondsInnerEnd = TimeZoneHelper.AddPeriodToTime(secondsInnerStartDate, _usertz, outer.Span.TotalSeconds);
                var innerData = new SortedDictionary<long, IEnumerable<Object>>();

                // Week or Day outer slices enumerate inner slices over only the first 24 hours.
                // Other outer types enumerate across the outer slice's full span.
                var innerRangeEnd = (outer.Type == TimePeriodType.Week || outer.Type == TimePeriodType.Day)
                    ? TimeZoneHelper.AddPeriodToTime(secondsInnerStartDate, _usertz, TimeSpan.FromHours(24).TotalSeconds)
                    : TimeZoneHelper.AddPeriodToTime(secondsInnerStartDate, _usertz, outer.Span.TotalSeconds);

                foreach (var innerStart in inner.GetEnumerable(secondsInnerStartDate, innerRangeEnd, _usertz))
                {
                    DateTime innerStartDate = new DateTime(innerStart, DateTimeKind.Unspecified);
                    var innerEnd = TimeZoneHelper.AddPeriodToTime(innerStartDate, _usertz, inner.Span.TotalSeconds);
                    // Slices starting at hour 23 end 60 seconds sooner than the others. A 1-hour
                    // slice at 23:00 ends at 00:59:00 less an hour, i.e. 23:59:00, rather than
                    // 00:00:00.
                    if (innerStartDate.Hour == 23)
                        innerEnd = TimeZoneHelper.AddPeriodToTime(innerStartDate, _usertz, inner.Span.TotalSeconds - 60);

                    var rows = ((outer.Type == TimePeriodType.Week || outer.Type == TimePeriodType.Day)
                        ? data.AsEnumerable().Where(row => !(row[_startTimeColumn] is DBNull) &&
                                                           TimeZoneHelper.ToUserLocal(new DateTime(((DateTime) row[_startTimeColumn]).Ticks, DateTimeKind.Utc), _usertz) >= secondsInnerStartDate &&
                                                           TimeZoneHelper.ToUserLocal(new DateTime(((DateTime) row[_startTimeColumn]).Ticks, DateTimeKind.Utc), _usertz) <= secondsInnerEnd &&
                                                           TimeZoneHelper.ToUserLocal(new DateTime(((DateTime) row[_startTimeColumn]).Ticks, DateTimeKind.Utc), _usertz).TimeOfDay >= innerStartDate.TimeOfDay &&
                                                           TimeZoneHelper.ToUserLocal(new DateTime(((DateTime) row[_startTimeColumn]).Ticks, DateTimeKind.Utc), _usertz).TimeOfDay <= innerEnd.TimeOfDay)
                        : data.AsEnumerable().Where(row => !(row[_startTimeColumn] is DBNull) &&
                                                           TimeZoneHelper.ToUserLocal(new DateTime(((DateTime) row[_startTimeColumn]).Ticks, DateTimeKind.Utc), _usertz) >= innerStartDate &&
                                                           TimeZoneHelper.ToUserLocal(new DateTime(((DateTime) row[_startTimeColumn]).Ticks, DateTimeKind.Utc), _usertz) <= innerEnd))
                        .ToList();

                    foreach (var row in rows)
                    {
                        row[_startTimeColumn] = TimeZoneHelper.ToUserLocal(new DateTime(((DateTime) row[_startTimeColumn]).Ticks, DateTimeKind.Utc), _usertz);
                    }

                    // Week/Day keys use the local slice start, and a repeated key keeps its first
                    // rows. The other branch uses Add directly, so a repeated key there throws
                    // ArgumentException.
                    if (outer.Type == TimePeriodType.Week || outer.Type == TimePeriodType.Day)
                    {
                        if (!innerData.ContainsKey(TimeZoneHelper.ToUserLocal(innerStartDate, _usertz).Ticks))
                            innerData.Add(TimeZoneHelper.ToUserLocal(innerStartDate, _usertz).Ticks, rows);
                    }
                    else
                    {
                        // The key is the local slice start moved back by its own hour count in
                        // hours. For example, a slice at 14:00 is keyed 14 hours earlier.
                        innerData.Add(
                            TimeZoneHelper.AddPeriodToTime(TimeZoneHelper.ToUserLocal(innerStartDate, _usertz)
                                                                          , _usertz,
                                                           -TimeSpan.FromHours(innerStartDate.Hour).TotalSeconds)
                                          .Ticks, rows);
                    }
                }

                result.Add(TimeZoneHelper.ToUserLocal(secondsInnerStartDate, _usertz).Ticks, innerData);
            }

            return result;
        }

        /// <summary>
        /// Returns an empty list when there is no report spec. Otherwise it produces one dynamic
        /// row per grid line, with a name cell plus positional value cells whose field names match
        /// GetColumnsInternal.
        /// </summary>
        protected override IEnumerable<object> ExecuteInternal()
        {
            if (_reportSpec == null)
                return new List<object>();

            var groups = _reportSpec.GROUP_BY;
            string[] groupIds = groups.Split(',');
            string colsString = _reportSpec.SELECT_STRING;
            string[] cols;

            var colsTemp = _reportSpec.VALUE_STRING;
            // VALUE_STRING holds the agent ids as comma-separated numbers. Convert.ToInt64 throws
            // on a non-numeric entry before any SQL runs.
            cols = colsTemp.Split(',');

            var colsArray = new long[cols.Length];
            for (int i = 0; i < cols.Length; i++)
            {
                var c = Convert.ToInt64(cols[i]);
                // Each agent id goes through the membership check for the report's user before it
                // is used in the query. USER_ID.Value throws InvalidOperationException when
                // USER_ID is null.
                AccessHelper.CheckAgentMembership(_reportSpec.USER_ID.Value, c);
                colsArray[i] = c;
            }


            var parmList = new Dictionary<string, object>();
            // The window is converted to UTC for the query parameters, matching the UTC stored
            // times that the Organize* methods later convert back to user local.
            parmList.Add(CommonDBParameterTags.startTime, TimeZoneHelper.ToUTC(_startTime, Convert.ToInt64(_reportSpec.USER_ID)));
            parmList.Add(CommonDBParameterTags.endTime, TimeZoneHelper.ToUTC(_endTime, Convert.ToInt64(_reportSpec.USER_ID)));

            List<Object> result = new List<object>();

            TimePeriod outerPeriod;
            TimePeriod innerPeriod;
            // Whichever period compares greater becomes outer and drives the grouping. On a tie, X
            // is outer.
            if (_periodY > _periodX)
            {
                outerPeriod = _periodY;
                innerPeriod = _periodX;
            }
            else
            {
                outerPeriod = _periodX;
                innerPeriod = _periodY;
            }

            DataTable reportData = new DataTable();
            try
            {
                var sql = _sqlTemplate;
                var actualSql = string.Format(sql, GetListString(colsArray.AsEnumerable()));
                using (DbDataReader reportReader = ReportReader(actualSql, parmList))
                {
                    reportData.Load(reportReader);

                    var organizedData = OrganizeData(ref outerPeriod, ref innerPeriod, reportData);

                    // When Y is outer, each outer bucket becomes a grid row and its inner buckets
                    // become cells col-prefix 0, 1, 2… in key order.
                    if (outerPeriod == _periodY)
                    {
                        List<Object> rows = new List<object>();
                        foreach (var outerItem in organizedData)
                        {
                            SortedDictionary<long, IEnumerable<Object>> outerValue = outerItem.Value;

                            dynamic row = new ExpandoObject();
                            int index = 0;
                            // Day-of-week keys are looked up in TimePeriod.Days; any other key is
                            // treated as ticks and formatted as a grid date.
                            row.name = outerPeriod.Type == TimePeriodType.DayOfWeek
                                           ? TimePeriod.Days[(int) outerItem.Key]
                                           : new DateTime(outerItem.Key, DateTimeKind.Unspecified).ToGridDateTime();

                            foreach (var innerItem in outerValue)
                            {
                                IEnumerable<Object> innerValue = innerItem.Value;

                                // SELECT_STRING names the single measure aggregated in every cell.
                                dynamic value = CalcAggregate(innerValue, colsString);

                                var colName = CommonDBColumnTags.columnPrefix + index;
                                if (((IDictionary<String, Object>)row).ContainsKey(colName))
                                {
                                    var curVal = ((IDictionary<String, Object>)row)[colName];
                                    ((IDictionary<String, Object>)row)[colName] = (long)curVal + value;
                                }
                                else
                                    ((IDictionary<String, Object>)row).Add(colName, value);
                                index++;
                            }

                            rows.Add(row);
                        }

                        result = rows.ToList();
                    }
                    else
                    {
                        // When X is outer, rows come from the inner keys of the first outer
                        // bucket, and each outer bucket fills one column named by its position.
                        // Inner buckets are matched to rows by position only, so inner entries
                        // beyond the first bucket's count are dropped.
                        dynamic[] rows = null;

                        var firstColumns = organizedData.Values.FirstOrDefault();

                        rows = new ExpandoObject[firstColumns.Count];

                        int rowIndex = 0;
                        foreach (var item in firstColumns)
                        {
                            dynamic row = new ExpandoObject();
                            row.name = innerPeriod.Type == TimePeriodType.DayOfWeek
                                ? TimePeriod.Days[(int)item.Key]
                                : new DateTime(item.Key, DateTimeKind.Unspecified).ToGridDateTime();
                            rows[rowIndex] = row;
                            rowIndex++;
                        }

                        int outerIndex = 0;
                        foreach (var outerItem in organizedData)
                        {
                            SortedDictionary<long, IEnumerable<Object>> outerValue = outerItem.Value;
                            
                            rowIndex = 0;
                            foreach (var innerItem in outerValue)
                            {
                                IEnumerable<Object> innerValue = innerItem.Value;

                                dynamic value = CalcAggregate(innerValue, colsString);
                                if (rows.Length > rowIndex)
                                {
                                    dynamic row = rows[rowIndex];

                                    var colName = CommonDBColumnTags.columnPrefix + outerIndex;
                                    if (((IDictionary<String, Object>)row).ContainsKey(colName))
                                    {
                                        var curVal = ((IDictionary<String, Object>)row)[colName];
                                        long newVal = (long)curVal + value;
                                        ((IDictionary<String, Object>)row)[colName] = newVal;
                                    }
                                    else
                                        ((IDictionary<String, Object>)row).Add(colName, value);

                                    rowIndex++;
                                }
                            }

                            outerIndex++;
                        }
                        result = rows.ToList();
                    }
                }
            }
            finally
            {
                // The DataTable is disposed even if the query or aggregation throws. The result
                // holds only computed values, not DataRows.
                reportData.Dispose();
            }

            return result;
        }

        /// <summary>
        /// Returns the name column first, then one numeric column per X title. Their fields
        /// col-prefix 0, 1, … must line up with the positional cell names ExecuteInternal writes.
        /// </summary>
        protected override IEnumerable<ColumnDetail> GetColumnsInternal()
        {
            var columns = new List<ColumnDetail>();
            if (_reportSpec == null)
                return columns;
            // SetDateFormats runs before GetYFmtAndTemplate, which supplies the format and
            // template for the name column.
            SetDateFormats();
            string xFmt, fmt;
            GetYFmtAndTemplate(out xFmt, out fmt);

            columns.Add(new ColumnDetail { field = CommonDBColumnTags.name, width = 160, title = LocalText.string_Name, format = xFmt, template = fmt});
            var titles = GetXDateTitles();
            var index = 0;
            foreach (string title in titles)
            {
                columns.Add(new ColumnDetail() { field = CommonDBColumnTags.columnPrefix + index++, width = 150, title = title, format = CommonStrings.numberFmtCommas });
            }
            return columns;
        }
        /// <summary>
        /// Maps a query column name to its localized title; an unknown name is returned unchanged.
        /// </summary>
        protected override String GetColumnTitle(string fieldName)
        {
            switch (fieldName)
            {
                case AGENT: return CommonStrings.PartyAbbrev;
                case NAME: return LocalText.dbColNameAgentName;
                case START_TIME: return LocalText.dbColNameInbound;
                case ANSWER_TIME: return LocalText.dbColNameAvgTalkTime;
                case END_TIME: return LocalText.dbColNameAvgCallsPerAgent;
                case INCOMING_ANSWER: return LocalText.dbColNameIncomingAnswer;
                case OUTGOING_ANSWER: return LocalText.dbColNameOutgoingAnswer;
                case TOTAL_ANSWER: return LocalText.dbColNameTotalAnswer;
                case INCOMING_NA: return LocalText.dbColNameIncomingNa;
                case OUTGOING_FAIL: return LocalText.dbColNameOutgoingFailed;
                case TRANSFERED_NA: return LocalText.dbColNameTransferNa;
                case DURATION: return LocalText.dbColNameAvgTalkTime;
            }
            return fieldName;
        }

        /// <summary>
        /// Picks the aggregation from colName and filters the bucket's rows to those whose key
        /// cell, as text, equals getFormatKey(colName). It then aggregates the value cell. Average
        /// yields a double and the other shown cases yield a boxed long. An empty match returns 0.0
        /// or 0L first, because Enumerable.Average and Max throw InvalidOperationException on an
        /// empty sequence.
        /// </summary>
        protected override object CalcAggregate(IEnumerable<object> dataset, string colName)
		{
            object result = null;
		    long recordCount = -1;
            var agg = AggregateFromColumnName(colName);
            switch (agg)
            {
                case AggregateType.Average:
                    {
                        recordCount = dataset.Where(_ => ((dynamic)_)[_keyColumn].ToString() == getFormatKey(colName)).Count();
                        result = recordCount <= 0 ? 0.0 : (double)dataset.Where(_ => ((dynamic)_)[_keyColumn].ToString() == getFormatKey(colName)).Average(_ => (double)((dynamic)_)[_valueColumn]);
                        break;
                    }
                case AggregateType.Calculate:
                    {
                        // The Calculate case returns this fixed constant without reading the
                        // dataset.
                        result = -9.999e-99;
                        break;
                    }
                case AggregateType.Count:
                    {
                        recordCount = dataset.Where(_ => ((dynamic)_)[_keyColumn].ToString() == getFormatKey(colName)).Count();
                        // Count returns an int, but the conditional's type is long because of the
                        // 0L branch, so the boxed result is a long in both branches.
                        result = recordCount <= 0 ? 0L : dataset.Where(_ => ((dynamic)_)[_keyColumn].ToString() == getFormatKey(colName)).Count();
                        break;
                    }
                case AggregateType.Maximum:
                    {
                        recordCount = dataset.Where(_ => ((dynamic)_)[_keyColumn].ToString() == getFormatKey(colName)).Count();
                        result = recordCount <= 0 ? 0L : dataset.Where(_ => ((dynamic)_)[_keyColumn].ToString() == getFormatKey(colName)).Max(_ => (long)((dynamic)_)[_valueColumn]);
                        break;
                    }
                case AggregateType.Sum:
                    {
                        recordCount = dataset.Where(_ => ((dynamic)_)[_keyColumn].ToString() == getFormatKey(colName)).Count();
                        result = recordCount <= 0 ? 0L : dataset.Where(_ => ((dynamic)_)[_keyColumn].ToString() == getFormatKey(colName)).Sum(_ => (long)((dynamic)_)[_valueColumn]);
                        break;
                    }
            }

            return result;
		}

        /// <summary>
        /// Gives the localized text that CalcAggregate compares with each row's key cell. The
        /// mapping covers only the names listed in this switch.
        /// </summary>
        string getFormatKey(string colName)
        {
            switch (colName)
            {
                case INCOMING_ANSWER: return LocalText.dbColNameIncomingAnswer;
                case OUTGOING_ANSWER: return LocalText.dbColNameOutgoingAnswer;
                case INCOMING_NA: return LocalText.dbColNameIncomingNa;
                case OUTGOING_FAIL: return LocalText.dbColNameOutgoingFailed;
                case TRANSFERED_NA: return LocalText.dbColNameTransferNa;
                case DURATION: return LocalText.dbColNameAvgTalkTime;
                case ANSWER_TIME: return LocalText.dbColNameAvgTalkTime;
                case END_TIME: return LocalText.dbColNameAvgCallsPerAgent;
            }
            return "";
        }
        /// <summary>
        /// Decides how CalcAggregate reduces a column: DURATION is averaged, ANSWER_TIME takes the
        /// maximum, and the other listed names, like any unlisted name, are summed.
        /// </summary>
        protected override AggregateType AggregateFromColumnName(string colName)
        {
            switch (colName)
            {
                case INCOMING_ANSWER: return AggregateType.Sum;
                case OUTGOING_ANSWER: return AggregateType.Sum;
                case INCOMING_NA: return AggregateType.Sum;
                case OUTGOING_FAIL: return AggregateType.Sum;
                case TRANSFERED_NA: return AggregateType.Sum;
                case DURATION: return AggregateType.Average;
                case ANSWER_TIME: return AggregateType.Maximum;
                case END_TIME: return AggregateType.Sum;
            }
            return AggregateType.Sum;
        }
    }
}
