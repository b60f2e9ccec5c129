/*
 * Builds a per-agent call summary report from the CALL and MEMBERS tables. ExecuteInternal turns
 * the comma-separated member ids in VALUE_STRING into an IN list, runs one grouped SQL query over
 * the report window, and loads the whole result into a DataTable. For each member and each
 * distinct calling user in its rows, ProcessPeriod chooses month, weekday or fixed-span bucketing
 * from _period. It then emits one dynamic row per bucket, with counts and ratios per display
 * state. The constructor sets _startTime, _endTime and _period, which ExecuteInternal and
 * GetColumnsInternal both read, and GetColumnsInternal describes the grid columns those dynamic
 * rows fill.
 */
using MelbeRa;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Text;
using System.Collections;
using System.Globalization;

namespace BrasaDex.Query
{
    /// <summary>
    /// Overrides the BaseQuery hooks ExecuteInternal, GetColumnsInternal and GetColumnTitle, and
    /// reads _reportSpec, _usertz and ReportReader from the base class.
    /// </summary>
    public class AgentSummaryQuery : BaseQuery
    {
        /// <summary>
        /// The inner SELECT keeps calls in the window for the listed members and sets TOTALCALLS to
        /// 1 only when CALL_DISPLAY is 10; otherwise it is NULL, so COUNT skips it. A missing
        /// caller is labelled RTRIM(CALLING_NAME) or 'EXTERNAL'. The outer level groups by time,
        /// member, caller and display state, and its CASE avoids dividing by a zero count. {0} is
        /// filled by string.Format with the ids, so the text must hold no other braces.
        /// </summary>
        private static readonly string _query = @"SELECT GROUP_TIME, MEMBERID, CALLING_USERID, CALLING_USER, CALL_DISPLAY_STATE, COUNT(TOTALCALLS), SUM(TIMETOTALCALLS), SUM(AVGTIMETOTALCALLS)
,CASE 
WHEN COUNT(TOTALCALLS) = 0 THEN 0
ELSE SUM(AVGTIMETOTALCALLS)/COUNT(TOTALCALLS)  
END
FROM (
SELECT GROUP_TIME
     , MEMBERID
     , CALLING_USERID
     , COALESCE(CALLING_USER,RTRIM(CALLING_NAME), 'EXTERNAL') AS CALLING_USER
     , CALL_DISPLAY_STATE
     , CASE CALL_DISPLAY
       WHEN 10 THEN 1
       ELSE NULL
       END TOTALCALLS
     , CASE CALL_DISPLAY
       WHEN 10 THEN TALK_TIME
       ELSE 0
       END AS TIMETOTALCALLS
     , CASE CALL_DISPLAY
       WHEN 10 THEN TALK_TIME
       ELSE 0
       END AS AVGTIMETOTALCALLS
     , INTBOUND
  FROM CALL JOIN MEMBERS ON CALL.MEMBERID = MEMBERS.ID 
 WHERE GROUP_TIME >= @START_TIME AND GROUP_TIME <= @END_TIME AND MEMBERS.ID IN ({0}) AND CALLING_USER_ID != 1
) X
GROUP BY X.GROUP_TIME, MEMBERID, CALLING_USERID, COALESCE(CALLING_USER,RTRIM(CALLING_NAME), 'EXTERNAL'), CALL_DISPLAY_STATE ORDER BY MAX(X.INTBOUND) ASC";

        /// <summary>
        /// Ordinals into the outer SELECT list: 0 GROUP_TIME, 1 MEMBERID, 2 CALLING_USERID, 3
        /// CALLING_USER, 4 CALL_DISPLAY_STATE, 5 COUNT(TOTALCALLS). The member id, member name and
        /// member ordinals all point at 1, so any reordering of the SELECT must be mirrored in
        /// every one of these fields.
        /// </summary>
        private static readonly int _memberIdColumn = 1;
        private static readonly int _memberNameColumn = 1;
        private static readonly int _memberColumn = 1;
        private static readonly int _callingUserIdColumn = 2;
        private static readonly int _callingUserColumn = 3;
        private static readonly int _grouptimeColumn = 0;
        private static readonly int _callDisplayStateColumn = 4;
        private static readonly int _totalCallsColumn = 5;
       
        /// <summary>
        /// Precomputes the report window and bucket size from the spec. With a null spec these
        /// fields are not assigned here, which is why GetColumnsInternal reads _period only after
        /// checking _reportSpec.
        /// </summary>
        public AgentSummaryQuery(REPORT reportSpec)
            : base(reportSpec)
        {
            if (reportSpec != null)
            {
                // GetInterval receives the spec's INTERVAL, the call-table minimum-date setting
                // and the user id, with 0 passed when USER_ID has no value.
                var interval = DateTimeExtensions.GetInterval(_reportSpec.INTERVAL, DateTimeExtensions.MinDateFrom.call, _reportSpec.USER_ID.HasValue ? _reportSpec.USER_ID.Value : 0);
                _startTime = interval.Start;
                _endTime = interval.End;
                // GROUP_BY is turned into text with the invariant culture, so the string
                // TimePeriod parses does not vary with the current culture.
                _period = new TimePeriod(_reportSpec.GROUP_BY.ToString(CultureInfo.InvariantCulture));
            }
        }
        
        #region Private methods
        /// <summary>
        /// Joins ids with commas and no trailing separator; for example 4, 7, 9 gives "4,7,9", and
        /// an empty sequence gives an empty string. The first flag suppresses the comma before the
        /// first id.
        /// </summary>
        string CommaSeparateIds(IEnumerable<long> ids)
        {
            StringBuilder sb = new StringBuilder();
            var first = true;
            foreach (long id in ids)
            {
                if (!first)
                    sb.Append(",");
                else
                    first = false;

                sb.Append(id);
            }
            return sb.ToString();
        }
        #endregion
        #region BaseQuery methods

        /// <summary>
        /// Returns rows grouped by member, in the order the ids appear in VALUE_STRING. Within a
        /// member, rows follow the order in which its calling users first appear in the sorted
        /// result.
        /// </summary>
        protected override IEnumerable<object> ExecuteInternal()
        {
            // An empty SELECT_STRING yields no rows; GetColumnsInternal then lists only the four
            // fixed columns.
            if (_reportSpec == null || string.IsNullOrEmpty(_reportSpec.SELECT_STRING))
                return new List<object>();

            // VALUE_STRING must be a comma-separated list of integers, because Convert.ToInt64
            // throws FormatException on an empty or non-numeric entry, so "5,,6" fails. Duplicate
            // ids are kept, and each copy adds that member's rows again.
            var value_string = _reportSpec.VALUE_STRING;
            var members = value_string.Split(',');
            var ids = new long[members.Length];

            for (int i = 0; i < members.Length; i++)
            {
                long MembersIdperAgent = Convert.ToInt64(members[i]);
                // Each id goes through the membership check before use. USER_ID.Value throws
                // InvalidOperationException when USER_ID is null, so a user id is needed here.
                AccessHelper.CheckAgentMembership(_reportSpec.USER_ID.Value, MembersIdperAgent);
                ids[i] = MembersIdperAgent;
            }

            var parameters = new Dictionary<string, object>();
            // The window bounds are converted to UTC for the user, matching the GROUP_TIME values
            // that the period methods treat as UTC.
            parameters.Add("START_TIME", TimeZoneHelper.ToUTC(_startTime , Convert.ToInt64(_reportSpec.USER_ID)));
            parameters.Add("END_TIME", TimeZoneHelper.ToUTC(_endTime, Convert.ToInt64(_reportSpec.USER_ID)));

            var sql = _query;
            // The IN list is built only from the formatted long values and commas.
            var query = string.Format(sql,CommaSeparateIds(ids.AsEnumerable()));
            var previousName = string.Empty;
            var previousmember = string.Empty;
            var results = new List<object>();
            // The reader is drained into the DataTable with Load, so the rows can be filtered many
            // times in memory per member, caller and bucket.
            using (var dt = new DataTable())
            {
                using (var r = ReportReader(query, parameters))
                {
                    // The server time zone is fetched once and passed to every period method as
                    // usertZ to convert GROUP_TIME. The bucket enumeration itself uses the base
                    // field _usertz.
                    var serverTZ = TimeZoneHelper.FensatixServerTZ(Convert.ToInt64(_reportSpec.USER_ID));
                    dt.Load(r);

                    // Iterating ids rather than the table keeps output in request order and adds
                    // nothing for members with no rows in the window.
                    foreach (var member in ids)
                    {
                        // qualified is a deferred query, so Count, FirstOrDefault and every later
                        // filter scan the table again. The cast requires MEMBERID to arrive as a
                        // 64-bit integer, otherwise it throws InvalidCastException.
                        var qualified = from DataRow d in dt.AsEnumerable() where ((long)d[_memberIdColumn] == member) select d;
                        if (qualified.Count() > 0)
                        {
                            // Both strings are read from ordinal 1, so previousName and
                            // previousmember hold the same member id text. They are reassigned for
                            // each member that has rows.
                            previousName = qualified.FirstOrDefault()[_memberNameColumn].ToString();
                            previousmember = qualified.FirstOrDefault()[_memberColumn].ToString();
                            // Anonymous types compare by value, so Distinct yields one key per
                            // pair of caller id and caller label. A NULL id becomes -1 and a NULL
                            // label becomes an empty string. One id seen with two labels gives two
                            // keys, and each key produces its own full set of bucket rows.
                            var agentSummaryKeys = qualified.Select(c => new { CallingUserId = c[_callingUserIdColumn] is DBNull ? -1L : (long)c[_callingUserIdColumn], CallingUserString = c[_callingUserColumn] is DBNull ? "" : (string)c[_callingUserColumn] }).Distinct();

                            foreach (var key in agentSummaryKeys)
                            {
                                // Keys whose id was NULL are skipped, so no output row is produced
                                // for a caller without an id.
                                if (key.CallingUserId != -1)
                                {
                                    // previousmember is passed as strtotalcalls and previousName
                                    // as strcallusers. The period methods store them under
                                    // memberid and group_time respectively.
                                    results.AddRange(ProcessPeriod(key.CallingUserId, previousmember, previousName, key.CallingUserString, ref qualified, serverTZ));
                                }
                            }
                        }

                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Dispatches on the period type. Month and DayOfWeek have their own matching rules, and
        /// every other type goes to TimeSpanPeriod, including Min15, Min30, Hour, Day and Week. The
        /// ref parameter is only passed through.
        /// </summary>
        private List<object> ProcessPeriod(
          long callingUserId,
          string strtotalcalls,
          string strcallusers,
          string strcallinguser,
          ref EnumerableRowCollection<DataRow> qualified,
          TimeZoneInfo usertZ)
        {

            switch (_period.Type)
            {
                case TimePeriodType.Month:
                    return MonthlyPeriod(callingUserId, strtotalcalls, strcallusers,strcallinguser, ref qualified, usertZ);
                case TimePeriodType.DayOfWeek:
                    return WeekDaysPeriod(callingUserId, strtotalcalls, strcallusers, strcallinguser, ref qualified, usertZ);
                default:

                    return TimeSpanPeriod(callingUserId, strtotalcalls, strcallusers, strcallinguser, ref qualified ,usertZ);
            }
        }

        /// <summary>
        /// Emits one row for each month that _period enumerates, even when the month has no calls,
        /// in which case every count is 0. A row belongs to a month when its GROUP_TIME, read as
        /// UTC and converted with usertZ, falls in the same calendar month and year.
        /// </summary>
        private List<object> MonthlyPeriod(
          long callingUserId,
          string strtotalcalls,
          string strcallusers,
          string strcallingUser,
          ref EnumerableRowCollection<DataRow> qualified,
          TimeZoneInfo usertZ)
        {
            // The -1 starting values are overwritten on every iteration before being stored, so
            // they never reach the output.
            var thismonth = new List<object>();
            var strdate = DateTime.Now.ToGridDateTime();
            var tcalls = -1L;
            var ndial = -1L;
            var ncalls = -1L;
            long rrings = -1;
            double prcholdtime = -1;
            long ndp = -1;
            long dp = -1;
            double icqs = -1;
            // An empty enumeration returns an empty list.
            foreach (var ms in _period.GetEnumerable(_startTime, _endTime, _usertz))
            {
                // ms is used as a tick count. The month value is built with Unspecified kind, and
                // only its Month, Year and grid label are used.
                var month = new DateTime(ms, DateTimeKind.Unspecified);
                // The Year test keeps out rows from the same month of another year, which matters
                // for windows longer than twelve months.
                var q = from DataRow d in qualified where ((TimeZoneHelper.ToUserLocal(DateTime.SpecifyKind((DateTime)d[_grouptimeColumn], DateTimeKind.Utc), usertZ).Month == month.Month && TimeZoneHelper.ToUserLocal(DateTime.SpecifyKind((DateTime)d[_grouptimeColumn], DateTimeKind.Utc), usertZ).Year == month.Year)) && callingUserId == (long)d[_callingUserIdColumn] select d;
                strdate = month.ToGridDateTime();

                // Rows are split by their trimmed CALL_DISPLAY_STATE text, and states other than
                // these four are ignored. ndial gets a sum but no max or ratio.
                var query = from DataRow d in q where d[_callDisplayStateColumn].ToString().Trim() == "tquequed" select d;
                var dialingquery = from DataRow d in q where d[_callDisplayStateColumn].ToString().Trim() == "ndial" select d;
                var ringingquery = from DataRow d in q where d[_callDisplayStateColumn].ToString().Trim() == "ncalls" select d;
                var dialtimesquery = from DataRow d in q where d[_callDisplayStateColumn].ToString().Trim() == "ndp" select d;
                // Each metric sums ordinal 5, the grouped count of CALL_DISPLAY 10 calls. The
                // Count guards matter for Max, which throws on an empty sequence, whereas Sum
                // alone would return 0.
                tcalls = query.Count() == 0 ? 0 : query.Sum(d => (long)d[_totalCallsColumn]);
                ndial = dialingquery.Count() == 0 ? 0 : dialingquery.Sum(d => (long)d[_totalCallsColumn]);
                ncalls = ringingquery.Count() == 0 ? 0 : ringingquery.Sum(d => (long)d[_totalCallsColumn]);
                // rrings is the largest single grouped count among the ncalls rows, not a total;
                // dp below does the same for the ndp rows.
                rrings = ringingquery.Count() == 0 ? 0 : ringingquery.Max(d => (long)d[_totalCallsColumn]);
                // A ratio is 0 when there are no rows of that state or tquequed is 0, which avoids
                // division by zero. For example, tquequed totalling 8 and ncalls rows with counts
                // 3 and 1 give ncalls 4, rrings 3 and prcholdtime 0.5.
                prcholdtime = ringingquery.Count() == 0 || tcalls == 0 ? 0 : Convert.ToDouble(ncalls) / Convert.ToDouble(tcalls);
                ndp = dialtimesquery.Count() == 0 ? 0 : dialtimesquery.Sum(d => (long)d[_totalCallsColumn]);
                dp = dialtimesquery.Count() == 0 ? 0 : dialtimesquery.Max(d => (long)d[_totalCallsColumn]);
                // icqs follows the same rule using the ndp total; ndp 6 over tquequed 8 gives
                // 0.75.
                icqs = dialtimesquery.Count() == 0 || tcalls == 0 ? 0 : Convert.ToDouble(ndp) / Convert.ToDouble(tcalls);

                // group_time and memberid carry the member id text, callingUserId carries the
                // caller label, and callingUser carries the bucket label, which GetColumnTitle
                // shows under Time.
                dynamic r = new ExpandoObject();
                r.group_time = strcallusers;
                r.memberid = strtotalcalls;
                r.callingUserId = strcallingUser;
                r.callingUser = strdate;
                r.tquequed = tcalls;
                r.ndial = ndial;
                r.ncalls = ncalls;
                r.rrings = rrings;
                r.prcholdtime = prcholdtime;
                r.ndp = ndp;
                r.dp = dp;
                r.icqs = icqs;

                thismonth.Add(r);
            }

            return thismonth;
        }

        /// <summary>
        /// Groups by weekday instead of by date. All rows from the same weekday anywhere in the
        /// window add into one row, labelled from TimePeriod.Days.
        /// </summary>
        private List<object> WeekDaysPeriod(
          long callingUserId,
          string strtotalcalls,
          string strcallusers,
          string strcallinguser,
          ref EnumerableRowCollection<DataRow> qualified,
          TimeZoneInfo usertZ)
        {

            var thisday = new List<object>();
            var strdate = DateTime.Now.ToGridDateTime();
            var tcalls = -1L;
            var ndial = -1L;
            var ncalls = -1L;
            long rrings = -1;
            double prcholdtime = -1;
            long ndp = -1;
            long dp = -1;
            double icqs = -1;
            foreach (var ms in _period.GetEnumerable(_startTime, _endTime, _usertz))
            {
                // ms is compared with the integer DayOfWeek of the row's local time, where Sunday
                // is 0 and Saturday is 6.
                var q = from DataRow d in qualified where ((int)(TimeZoneHelper.ToUserLocal(DateTime.SpecifyKind((DateTime)d[_grouptimeColumn], DateTimeKind.Utc), usertZ).DayOfWeek) == ms) && callingUserId == (long)d[_callingUserIdColumn] select d;
                // TimePeriod.Days is indexed by ms, so the enumeration must yield values within
                // that array's range.
                strdate = TimePeriod.Days[(int)ms];

                var query = from DataRow d in q where d[_callDisplayStateColumn].ToString().Trim() == "tquequed" select d;
                var dialingquery = from DataRow d in q where d[_callDisplayStateColumn].ToString().Trim() == "ndial" select d;
                var ringingquery = from DataRow d in q where d[_callDisplayStateColumn].ToString().Trim() == "ncalls" select d;
                var dialtimesquery = from DataRow d in q where d[_callDisplayStateColumn].ToString().Trim() == "ndp" select d;
                tcalls = query.Count() == 0 ? 0 : query.Sum(d => (long)d[_totalCallsColumn]);
                ndial = dialingquery.Count() == 0 ? 0 : dialingquery.Sum(d => (long)d[_totalCallsColumn]);
                ncalls = ringingquery.Count() == 0 ? 0 : ringingquery.Sum(d => (long)d[_totalCallsColumn]);
                rrings = ringingquery.Count() == 0 ? 0 : ringingquery.Max(d => (long)d[_totalCallsColumn]);
                prcholdtime = ringingquery.Count() == 0 || tcalls == 0 ? 0 : Convert.ToDouble(ncalls) / Convert.ToDouble(tcalls);

                ndp = dialtimesquery.Count() == 0 ? 0 : dialtimesquery.Sum(d => (long)d[_totalCallsColumn]);
                dp = dialtimesquery.Count() == 0 ? 0 : dialtimesquery.Max(d => (long)d[_totalCallsColumn]);
                icqs = dialtimesquery.Count() == 0 || tcalls == 0 ? 0 : Convert.ToDouble(ndp) / Convert.ToDouble(tcalls);

                dynamic r = new ExpandoObject();
                r.group_time = strcallusers;
                r.memberid = strtotalcalls;
                r.callingUserId = strcallinguser;
                r.callingUser = strdate;
                r.tquequed = tcalls;
                r.ndial = ndial;
                r.ncalls = ncalls;
                r.rrings = rrings;
                r.prcholdtime = prcholdtime;
                r.ndp = ndp;
                r.dp = dp;
                r.icqs = icqs;

                thisday.Add(r);
            }

            return thisday;
        }

        /// <summary>
        /// Treats the period as consecutive fixed spans. Each ms is a bucket start in ticks, and
        /// the end comes from AddPeriodToTime with usertZ and the span length in seconds; a
        /// 15-minute span passes 900.
        /// </summary>
        private List<object> TimeSpanPeriod(
       long callingUserId,
       string strtotalcalls,
       string strcallusers,
       string strcallinguser,
       ref EnumerableRowCollection<DataRow> qualified,
       TimeZoneInfo usertZ)
        {
            var thischannel = new List<object>();
            var strdate = DateTime.Now.ToGridDateTime();
            var tcalls = -1L;
            var ndial = -1L;
            var ncalls = -1L;
            long rrings = -1;
            double prcholdtime = -1;
            long ndp = -1;
            long dp = -1;
            double icqs = -1;
            foreach (var ms in _period.GetEnumerable(_startTime, _endTime, _usertz))
            {
                // The tick value is given UTC kind before it is passed to AddPeriodToTime and
                // ToUTC.
                var start = new DateTime(ms, DateTimeKind.Utc);
                var end = TimeZoneHelper.AddPeriodToTime(start, usertZ, _period.Span.TotalSeconds);
                // Bucket bounds are local times converted to UTC for comparison with the stored
                // UTC GROUP_TIME. The start is inclusive and the end exclusive, so a row falling
                // exactly on a boundary matches only the span it starts.
                var q = qualified.Where(d => ((DateTime)d[_grouptimeColumn] >= TimeZoneHelper.ToUTC(start, usertZ)
                    && (DateTime)d[_grouptimeColumn] < TimeZoneHelper.ToUTC(end, usertZ)
                    && callingUserId == (long)d[_callingUserIdColumn]));
                // The label is the bucket start converted to user local time. GetColumnsInternal
                // sets the date format used to display it for each period type.
                strdate = TimeZoneHelper.ToUserLocal(start, usertZ).ToGridDateTime();

                var query = from DataRow d in q where d[_callDisplayStateColumn].ToString().Trim() == "tquequed" select d;
                var dialingquery = from DataRow d in q where d[_callDisplayStateColumn].ToString().Trim() == "ndial" select d;
                var ringingquery = from DataRow d in q where d[_callDisplayStateColumn].ToString().Trim() == "ncalls" select d;
                var dialtimesquery = from DataRow d in q where d[_callDisplayStateColumn].ToString().Trim() == "ndp" select d;
                tcalls = query.Count() == 0 ? 0 : query.Sum(d => (long)d[_totalCallsColumn]);
                ndial = dialingquery.Count() == 0 ? 0 : dialingquery.Sum(d => (long)d[_totalCallsColumn]);
                ncalls = ringingquery.Count() == 0 ? 0 : ringingquery.Sum(d => (long)d[_totalCallsColumn]);
                rrings = ringingquery.Count() == 0 ? 0 : ringingquery.Max(d => (long)d[_totalCallsColumn]);
                prcholdtime = ringingquery.Count() == 0 || tcalls == 0 ? 0 : Convert.ToDouble(ncalls) / Convert.ToDouble(tcalls);

                ndp = dialtimesquery.Count() == 0 ? 0 : dialtimesquery.Sum(d => (long)d[_totalCallsColumn]);
                dp = dialtimesquery.Count() == 0 ? 0 : dialtimesquery.Max(d => (long)d[_totalCallsColumn]);
                icqs = dialtimesquery.Count() == 0 || tcalls == 0 ? 0 : Convert.ToDouble(ndp) / Convert.ToDouble(tcalls);

                dynamic r = new ExpandoObject();
                r.group_time = strcallusers;
                r.memberid = strtotalcalls;
                r.callingUserId = strcallinguser;
                r.callingUser = strdate;
                r.tquequed = tcalls;
                r.ndial = ndial;
                r.ncalls = ncalls;
                r.rrings = rrings;
                r.prcholdtime = prcholdtime;
                r.ndp = ndp;
                r.dp = dp;
                r.icqs = icqs;

                thischannel.Add(r);
            }

            return thischannel;
        }

        /// <summary>
        /// Describes the grid as four fixed columns followed by metric columns. With a spec, the
        /// metrics are those named in SELECT_STRING, in their listed order. Without a spec, the
        /// full fixed set is listed with no formats. _period is read only in the spec branch
        /// because the constructor assigns it only when a spec is given.
        /// </summary>
        protected override IEnumerable<ColumnDetail> GetColumnsInternal()
        {
            var columns = new List<ColumnDetail>();

            if (_reportSpec != null)
            {
                var strFormat = string.Empty;
                var dateFormat = string.Empty;

                // The date format depends on bucket size; for example, Month gives "{0:MMM yyyy}".
                // DayOfWeek falls to the default, which leaves both strings empty so the day-name
                // labels get a plain column.
                switch (_period.Type)
                {
                    case TimePeriodType.Min15:
                    case TimePeriodType.Min30:
                    case TimePeriodType.Hour: dateFormat = "MMM d, yyyy hh:mm tt"; strFormat = "{0:" + dateFormat + "}"; break;
                    case TimePeriodType.Day:
                    case TimePeriodType.Week: dateFormat = "MMM d, yyyy"; strFormat = "{0:" + dateFormat + "}"; break;
                    case TimePeriodType.Month: dateFormat = "MMM yyyy"; strFormat = "{0:" + dateFormat + "}"; break;
                    default: dateFormat = string.Empty; strFormat = string.Empty; break;
                }

                columns.Add(new ColumnDetail
                {
                    field = "group_time",
                    title = GetColumnTitle("group_time"),
                    width = 150
                });
                columns.Add(new ColumnDetail
                {
                    field = "memberid",
                    title = GetColumnTitle("memberid"),
                    width = 100
                });
                columns.Add(new ColumnDetail
                {
                    field = "callingUserId",
                    title = GetColumnTitle("callingUserId"),
                    width = 100
                });
                
                if (!String.IsNullOrEmpty(strFormat) && !String.IsNullOrEmpty(dateFormat))
                {
                    // format and template carry the same pattern, because the doubled braces in
                    // String.Format produce literal braces around 0: and the date format.
                    columns.Add(new ColumnDetail
                    {
                        field = "callingUser",
                        title = GetColumnTitle("callingUser"),
                        width = 150,
                        format = strFormat,
                        template = String.Format("{{0:{0}}}", dateFormat)
                    });
                }
                else
                {
                    columns.Add(new ColumnDetail
                    {
                        field = "callingUser",
                        title = GetColumnTitle("callingUser"),
                        width = 150
                    });
                }

                // SELECT_STRING entries are used verbatim as field names, so they must match the
                // members set on the ExpandoObject rows. A space after a comma gives a name that
                // matches none of them.
                var selectedString = _reportSpec.SELECT_STRING == null ? new string[0] : _reportSpec.SELECT_STRING.Split(',');
                foreach (var column in selectedString)
                {
                    // prcholdtime and icqs are the two ratio fields and get two decimals, while
                    // the count fields use the N format.
                    if (column == "prcholdtime")
                    {
                        columns.Add(new ColumnDetail
                        {
                            field = column,
                            title = GetColumnTitle(column),
                            width = 100,
                            format = "{0:N2}"
                        });
                    }
                    else if (column == "icqs")
                    {
                        columns.Add(new ColumnDetail
                        {
                            field = column,
                            title = GetColumnTitle(column),
                            width = 100,
                            format = "{0:N2}"
                        });
                    }
                    else
                    {
                        columns.Add(new ColumnDetail
                        {
                            field = column,
                            title = GetColumnTitle(column),
                            width = 100,
                            format = "{0:N}"
                        });
                    }
                }
            }
            else
            {
                // Without a spec every metric column is listed, in the same order the period
                // methods set them.
                columns.Add(new ColumnDetail
                {
                    field = "group_time",
                    title = GetColumnTitle("group_time"),
                    width = 150
                });
                columns.Add(new ColumnDetail
                {
                    field = "memberid",
                    title = GetColumnTitle("memberid"),
                    width = 100
                });
                columns.Add(new ColumnDetail
                {
                    field = "callingUserId",
                    title = GetColumnTitle("callingUserId"),
                    width = 100
                });
                columns.Add(new ColumnDetail
                {
                    field = "callingUser",
                    title = GetColumnTitle("callingUser"),
                    width = 150
                });
                columns.Add(new ColumnDetail
                {
                    field = "tquequed",
                    title = GetColumnTitle("tquequed"),
                    width = 100
                });
                columns.Add(new ColumnDetail
                {
                    field = "ndial",
                    title = GetColumnTitle("ndial"),
                    width = 100
                });
                columns.Add(new ColumnDetail
                {
                    field = "ncalls",
                    title = GetColumnTitle("ncalls"),
                    width = 100
                });
                columns.Add(new ColumnDetail
                {
                    field = "rrings",
                    title = GetColumnTitle("rrings"),
                    width = 100
                });
                columns.Add(new ColumnDetail
                {
                    field = "prcholdtime",
                    title = GetColumnTitle("prcholdtime"),
                    width = 100
                });
                columns.Add(new ColumnDetail
                {
                    field = "ndp",
                    title = GetColumnTitle("ndp"),
                    width = 100
                });
                columns.Add(new ColumnDetail
                {
                    field = "dp",
                    title = GetColumnTitle("dp"),
                    width = 100
                });
                columns.Add(new ColumnDetail
                {
                    field = "icqs",
                    title = GetColumnTitle("icqs"),
                    width = 100
                });
            }

            return columns;
        }

        /// <summary>
        /// Maps field names to column headings. group_time is titled User and callingUser is titled
        /// Time, matching the values the period methods store in those fields.
        /// </summary>
        protected override string GetColumnTitle(string fieldName)
        {
            switch (fieldName)
            {
                case "group_time": return "User";
                case "callingUser": return "Time";
                case "callingUserId": return "CallingUserId";
                case "memberid": return "Members";
                case "tquequed": return "Total calls quequed";
                case "ncalls": return "Number of calls";
                case "ndp": return "Number of dial times";
                case "dp": return "Dial time";
                case "icqs": return "Inbound calls per second";
                case "rrings": return "Number of ringtimes";
                case "ndial": return "Number of dialing times";
            }
            // Names with no case, such as prcholdtime, come back unchanged and serve as their own
            // title.
            return fieldName;
        }

        #endregion
    }
}
