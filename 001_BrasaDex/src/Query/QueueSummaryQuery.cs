/*
 * Builds a queue report with one row per call, for a single queue on one server, over a time
 * window. The constructor turns the report spec's interval and grouping into a start time, an end
 * time and a period. ExecuteInternal reads the group and queue ids from VALUE_STRING and passes
 * them with the user id to AccessHelper.CheckQueueMembership. It then runs CMD with UTC bounds,
 * loads the rows into a DataTable and adds two alias columns. QueryByGraphType then hands the rows
 * to the formatter that matches the period type.
 */
#region Using directives

using System;
using MelbeRa;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;

#endregion

namespace BrasaDex.Query
{
    public partial class QueueSummaryQuery : BaseQuery
    {
        public QueueSummaryQuery(REPORT reportSpec)
            : base(reportSpec)
        {
            if (reportSpec != null)
            {
                // A null USER_ID is passed as 0. The resulting Start and End are the bounds that
                // ExecuteInternal later converts to UTC.
                ReportInterval interval = _reportSpec.INTERVAL.GetInterval(DateTimeExtensions.MinDateFrom.queueevent, _reportSpec.USER_ID ?? 0);
                _startTime = interval.Start;
                _endTime = interval.End;
                // GROUP_BY is formatted with the invariant culture, so the text given to
                // TimePeriod does not depend on the server's locale.
                _period = new TimePeriod(_reportSpec.GROUP_BY.ToString(CultureInfo.InvariantCulture));
            }            
        }

        /// <summary>
        /// One row per call that was in the queue within the window: when it entered
        /// (FirstDateTime), how long it waited there (the durations of its states in the queue
        /// other than talking), how long it talked, and whether it was abandoned; each view reads
        /// its own columns of the row.
        /// </summary>
        private static readonly string CMD = @"SELECT
    Y.QUEUE_NAME AS QUEUE,
    Y.FIRSTDATETIME,
    DATEADD(SECOND, Y.WAIT, Y.FIRSTDATETIME) AS LAST_EVENT_TIMESTAMP,
    CAST(1 AS INTEGER) AS CALLS,
    CAST(Y.IS_ABANDONED AS VARCHAR(5)) AS BOTCHED,
    CAST(IIF(Y.IS_ABANDONED, 0, 1) AS INTEGER) AS AGENTS_INVITE,
    CAST(IIF(Y.IS_ABANDONED, 0, 1) AS INTEGER) AS AGENTS_ANSWERED,
    IIF(Y.IS_ABANDONED, CAST(@queue_target AS VARCHAR(20)), CAST(@agent_target AS VARCHAR(20))) AS TARGET_TYPE,
    CAST(Y.WAIT AS INTEGER) AS TOTAL_WAIT,
    CAST(Y.TALK AS INTEGER) AS ACD_CALL_HANDLE_TIME,
    CAST(DATEDIFF(MILLISECOND FROM TIMESTAMP '0001-01-01 00:00:00' TO Y.FIRSTDATETIME) * 10000 AS BIGINT) AS QSTARTTIME,
    Y.WAIT AS QCOUNT,
    CAST(IIF(Y.IS_ABANDONED, 0, DATEDIFF(MILLISECOND FROM TIMESTAMP '0001-01-01 00:00:00' TO DATEADD(SECOND, Y.WAIT, Y.FIRSTDATETIME)) * 10000) AS BIGINT) AS QEND,
    EXTRACT(WEEKDAY FROM Y.FIRSTDATETIME) AS DAY_OF_WEEK,
    Y.FIRSTDATETIME AS STAT_TIME_BEGIN,
    CAST(NULL AS BIGINT) AS STAT_VALUE_BEGIN,
    IIF(Y.IS_ABANDONED, 0, 1) AS KEPT_CALLS,
    0 AS TRANSFERRED_OUT_CALLS,
    0 AS HOLD_ABANDONED_CALLS,
    IIF(Y.IS_ABANDONED, 1, 0) AS QUEUE_ABANDONED_CALLS,
    0 AS RING_ABANDONED_CALLS,
    0 AS RING_NO_ANSWER_STAT_CALLS,
    1 AS ENTERED_GATE_CALLS,
    0 AS LESS_WAIT_CALLS,
    0 AS TIME_CLOSED,
    Y.WAIT AS WAIT_TIME,
    Y.TALK AS TALK_TIME,
    0 AS CALLS_IN_QUEUE,
    IIF(Y.IS_ABANDONED, 0, Y.WAIT) AS HELD_CALL_WAIT_TIME_SEC,
    0 AS CONSULT_CALLS
FROM (
    SELECT Q.DESCRIPTION AS QUEUE_NAME, C.IS_ABANDONED,
        MIN(IIF(CS.QUEUE_ID = Q.QUEUE_ID, CS.START_TIME, NULL)) AS FIRSTDATETIME,
        SUM(IIF(CS.QUEUE_ID = Q.QUEUE_ID AND LOWER(S.DESCRIPTION) <> @talking_state, CS.DURATION, 0)) AS WAIT,
        SUM(IIF(LOWER(S.DESCRIPTION) = @talking_state, CS.DURATION, 0)) AS TALK
    FROM QUEUE Q
    JOIN CALL_STATE QS ON QS.QUEUE_ID = Q.QUEUE_ID
    JOIN CALL C ON C.CALL_ID = QS.CALL_ID
    JOIN CALL_STATE CS ON CS.CALL_ID = C.CALL_ID
    JOIN STATE S ON S.STATE_ID = CS.STATE_ID
    WHERE Q.QUEUE_ID = @queueidlist AND Q.FENSATIX_SERVER_ID = @locationidlist
        AND QS.START_TIME >= @start_time AND QS.START_TIME <= @end_time
        AND QS.CALL_STATE_ID = (SELECT MIN(F.CALL_STATE_ID) FROM CALL_STATE F WHERE F.CALL_ID = C.CALL_ID AND F.QUEUE_ID = Q.QUEUE_ID)
    GROUP BY C.CALL_ID, C.IS_ABANDONED, Q.DESCRIPTION
) Y
ORDER BY Y.FIRSTDATETIME";

        #region Report Data Index
        private static readonly int IndexLabel = 0;
        private static readonly int IndexOfferedCallDirectPeakIn = 1;
        private static readonly int IndexOfferedCallDirectPeakOut = 2;
        private static readonly int IndexOfferedCallOverflowPeakIn = 3;
        private static readonly int IndexOfferedCallOverflowPeakOut = 4;
        private static readonly int IndexAnsweredCallsDirectPeakIn = 5;
        #endregion

        protected override IEnumerable<object> ExecuteInternal()
        {
            // With no spec or an empty SELECT_STRING, an empty list comes back and no query runs.
            if (_reportSpec == null || string.IsNullOrEmpty(_reportSpec.SELECT_STRING))
                return new List<object>();
            var selectString = _reportSpec.SELECT_STRING;
            var valueString = _reportSpec.VALUE_STRING;
            // VALUE_STRING must hold at least two comma-separated integers, group first. For
            // example, "3,17" gives groupID 3 and queueID 17. A single part throws an
            // IndexOutOfRangeException.
            var idParts = valueString.Split(',');
            var groupID = Convert.ToInt64(idParts[0]);
            var queueID = Convert.ToInt64(idParts[1]);
            // The explicit cast throws if USER_ID is null, so this step needs a user even though
            // the constructor tolerated a missing one.
            AccessHelper.CheckQueueMembership((long)_reportSpec.USER_ID,queueID);

            // The lower bound is moved two hours earlier than the report start. For a window
            // starting at 08:00, calls whose first queue state began from 06:00 on are read.
            var queryStart = _startTime.Subtract(TimeSpan.FromHours(2));

            // Each key matches an @ parameter in CMD. talking_state is lowercase because the SQL
            // compares it with LOWER(S.DESCRIPTION). The two targets fill TARGET_TYPE for
            // abandoned and handled calls.
            var procParameterDictionary = new Dictionary<string, object>
            {
                {"start_time", TimeZoneHelper.ToUTC(queryStart, Convert.ToInt64(_reportSpec.USER_ID))},
                {"end_time", TimeZoneHelper.ToUTC(_endTime, Convert.ToInt64(_reportSpec.USER_ID))},
                {"queueidlist", queueID},
                {"locationidlist",groupID},
                {"talking_state", "talking"},
                {"agent_target", "Agent"},
                {"queue_target", "Queue"}

            };
            var nlist = new List<object>();
            using (var dt = new DataTable())
            {
                // CMD joins each call only through its lowest CALL_STATE_ID in the queue, so a
                // call that re-enters still yields one row. QSTARTTIME is the milliseconds since
                // 0001-01-01 times 10000, which is .NET ticks.
                using (var queryResult = ReportReader(CMD, procParameterDictionary))
                {
                    dt.Load(queryResult);
                    // Firebird names have at most 31 characters: the two longer columns of the
                    // day-of-week view are the abandoned and the answered (agent-handled) calls.
                    dt.Columns.Add("ABANDONED_CALLS_EDG_SIDE_INCL_TIMEOUTS", typeof(int), "QUEUE_ABANDONED_CALLS");
                    // Both added columns are expression columns, so their values are computed from
                    // QUEUE_ABANDONED_CALLS and KEPT_CALLS rather than stored.
                    dt.Columns.Add("ACTIVE_AGENT_HANDLING_CALL_COUNT", typeof(int), "KEPT_CALLS");

                    var dataRows = from a in dt.AsEnumerable()
                                         select a;

                    // QueryByGraphType returns a materialized List, so the rows are copied out
                    // before the DataTable and the reader are disposed.
                    nlist.AddRange(QueryByGraphType(ref dataRows, _usertz));
                }
            }
            return nlist;
        }

        private List<object> QueryByGraphType(ref EnumerableRowCollection<DataRow> dataRows, TimeZoneInfo info)
        {
            // Month goes to FormatQueueData and DayOfWeek goes to GetRows. DayOfWeek2 and any
            // other period type fall through to GraphData.
            switch (_period.Type)
            {
                case TimePeriodType.Month:
                    return FormatQueueData(ref dataRows,info);
                case TimePeriodType.DayOfWeek:
                    return GetRows(ref dataRows,info);
                case TimePeriodType.DayOfWeek2:
                default:
                    return GraphData(ref dataRows, info);
            }
        }
    }
}
