using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using BrasaDex.DataAccess;
using MelbeRa;

namespace BrasaDex.Query
{
    public partial class AgentHistoryQuery : BaseQuery
    {
        private const string DfltDateFormat = "MM/dd/yyyy hh:mm:ss tt";

        /// <summary>
        /// The agent's events in the window, in the order they happened, with the event type, the
        /// status a status change set, and the agent's name and extension.
        /// </summary>
        private const string AgentEventsSql = @"SELECT E.EVENT_TIME, T.DESCRIPTION, S.DESCRIPTION, E.QUEUE_ID, E.EVENT_TEXT, U.USER_NAME, U.EXTENSION
FROM AGENT_EVENT E
JOIN AGENT_EVENT_TYPE T ON T.AGENT_EVENT_TYPE_ID = E.AGENT_EVENT_TYPE_ID
JOIN FENSATIX_USER U ON U.FENSATIX_USER_ID = E.USER_ID
LEFT JOIN AGENT_STATUS S ON S.AGENT_STATUS_ID = E.EVENT_VALUE AND T.DESCRIPTION = @status_change
WHERE E.USER_ID = @agent_id AND E.EVENT_TIME >= @start_time AND E.EVENT_TIME <= @end_time
ORDER BY E.EVENT_TIME, E.SEQUENCE_NUMBER";

        /// <summary>
        /// One row per state the agent was in, in time order: the state (i) - LOGOUT, IDLE
        /// (logged in or ready, waiting for a call), BUSY (any other status), ONCALL (from a call
        /// answered or transferred in) or WRAPUP (from the end of a call) - its UTC start, the
        /// queue of the event, and how long it lasted (until the next state, the last one until
        /// the end of the window or now). The selected columns a row has no value for are null.
        /// </summary>
        protected override IEnumerable<object> ExecuteInternal()
        {
            var rows = new List<object>();
            if (_reportSpec == null)
            {
                return rows;
            }

            long agentId = Convert.ToInt64(_reportSpec.VALUE_STRING.Split(',')[1]);
            TimeZoneInfo tzi = TimeZoneHelper.FensatixServerTZ(_reportSpec.USER_ID ?? 0);
            var parameters = new Dictionary<string, object>
            {
                { "status_change", "Status Change" },
                { "agent_id", agentId },
                { "start_time", _startTime },
                { "end_time", _endTime }
            };

            using (var data = new DataTable())
            {
                using (var reader = ReportReader(AgentEventsSql, parameters))
                {
                    data.Load(reader);
                }

                foreach (DataRow ev in data.Rows)
                {
                    string state = AgentState((string)ev[1], ev[2] as string);
                    if (state == null)
                    {
                        continue;
                    }

                    DateTime start = DateTime.SpecifyKind((DateTime)ev[0], DateTimeKind.Utc);
                    dynamic row = new ExpandoObject();
                    row.i = state;
                    row.START_TIME = start;
                    row.DATE_TIME = start.ToUserLocal(tzi);
                    row.QUEUE_ID = Convert.ToString(ev[3]);
                    row.NUMBER = ev[4] as string;
                    row.AGENT_NUMBER = ev[5] as string;
                    row.LOGIN_NUMBER = ev[6] as string;
                    rows.Add(row);
                }
            }

            DateTime windowEnd = _endTime < UnitTestAware.UtcNow ? _endTime : UnitTestAware.UtcNow;
            string[] selected = _reportSpec.SELECT_STRING?.Split(',') ?? new string[0];
            for (int i = 0; i < rows.Count; i++)
            {
                var row = (IDictionary<string, object>)rows[i];
                DateTime end = i + 1 < rows.Count ? (DateTime)((IDictionary<string, object>)rows[i + 1])["START_TIME"] : windowEnd;
                DateTime start = (DateTime)row["START_TIME"];
                row["DURATION"] = end > start ? end - start : TimeSpan.Zero;
                foreach (string field in selected.Where(f => !row.ContainsKey(f)))
                {
                    row[field] = null;
                }
            }

            return rows;
        }

        /// <summary>
        /// The agent-history state an event puts the agent in; null for events that change no
        /// state (recordings, statistics).
        /// </summary>
        private static string AgentState(string eventType, string status)
        {
            switch (eventType)
            {
                case "Status Change":
                    switch (status)
                    {
                        case "Logout":
                            return "LOGOUT";
                        case "Login":
                        case "Ready":
                            return "IDLE";
                        default:
                            return "BUSY";
                    }
                case "Call Answered":
                case "Call Transferred In":
                    return "ONCALL";
                case "Call Ended":
                case "Call Abandoned":
                case "Call Transferred Out":
                    return "WRAPUP";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Header text of a statistics column: its name with spaces for the underscores.
        /// </summary>
        private static string Jsonify(string name)
        {
            return name.Replace('_', ' ');
        }
    }
}
