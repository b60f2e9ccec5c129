/*
 * Splits an agent's status history into sessions at each LOGOUT row, then totals idle, busy,
 * on-call and wrap-up time and a call count for each session. All timestamps are shifted from UTC
 * into the user's time zone. Rows are read dynamically through their i, START_TIME, QUEUE_ID and
 * DURATION members. One accumulator fills until a LOGOUT closes it and a fresh one takes its
 * place. The finished sessions are then copied into AgentHistoryTableString rows.
 */
using System;
using MelbeRa;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data.Entity.Infrastructure;

namespace BrasaDex.Query
{
  public partial class AgentHistoryQuery : BaseQuery
  {
    public static List<AgentHistoryTableString> GetStatisticsTable(IEnumerable<dynamic> query, long userID)
    {
      // The zone is looked up from the user ID and applied to every timestamp below.
      TimeZoneInfo tzInfo = TimeZoneHelper.FensatixServerTZ(Convert.ToInt64(userID));
      List<AgentHistoryTable> qList = new List<AgentHistoryTable>();
      // With no rows nothing is accumulated, so an empty list is returned.
      if (query.Count() > 0)
      {
        AgentHistoryQuery.AgentHistoryTable totals = new AgentHistoryQuery.AgentHistoryTable();

        // Only the first session starts at the first row's time; later sessions start with a null
        // START_TIME.
        totals.START_TIME = TimeZoneInfo.ConvertTimeFromUtc(query.First().START_TIME, tzInfo);
        totals.END_TIME = TimeZoneInfo.ConvertTimeFromUtc(query.Last().START_TIME, tzInfo);
        totals.QUEUE_ID = query.First().QUEUE_ID;

        AgentHistoryQuery.AgentHistoryTable agentQuery = totals;
        foreach (dynamic o in query)
        {
          if (o.i == "LOGOUT")
          {
            agentQuery.LOGGEDOUT = TimeZoneInfo.ConvertTimeFromUtc(o.START_TIME, tzInfo);
            agentQuery.QUEUE_ID = o.QUEUE_ID;
            // The closed session is stored, and its replacement gets a null START_TIME that the
            // next IDLE row fills in.
            qList.Add(agentQuery);

            AgentHistoryQuery.AgentHistoryTable ah = new AgentHistoryQuery.AgentHistoryTable();
            ah.START_TIME = null;
            ah.END_TIME = TimeZoneInfo.ConvertTimeFromUtc(query.Last().START_TIME, tzInfo);
            agentQuery = ah;
          }
          if (o.i == "IDLE")
          {
            if (agentQuery.START_TIME == null) // happens when logging in and then immediately becoming idle
              agentQuery.START_TIME = TimeZoneInfo.ConvertTimeFromUtc(o.START_TIME, tzInfo);

            // Each duration is cut to whole seconds before summing, so 00:01:05.250 adds 00:01:05.
            agentQuery.IDLE = agentQuery.IDLE + o.DURATION.Add(-TimeSpan.FromMilliseconds(o.DURATION.Milliseconds));
          }
          if (o.i == "BUSY")
          {
            agentQuery.BUSY = agentQuery.BUSY + o.DURATION.Add(-TimeSpan.FromMilliseconds(o.DURATION.Milliseconds));
          }
          if (o.i == "ONCALL")
          {
            // Each ONCALL row counts as one call.
            agentQuery.TOTAL_CALLS = agentQuery.TOTAL_CALLS + 1;
            agentQuery.ONCALL = agentQuery.ONCALL + o.DURATION.Add(-TimeSpan.FromMilliseconds(o.DURATION.Milliseconds));
          }
          if (o.i == "WRAPUP")
          {
            agentQuery.WRAPUP = agentQuery.WRAPUP + o.DURATION.Add(-TimeSpan.FromMilliseconds(o.DURATION.Milliseconds));
          }
        }
        // The open session is always added, so a trailing LOGOUT still yields one extra row with
        // no activity.
        agentQuery.QUEUE_ID = query.Last().QUEUE_ID;
        agentQuery.END_TIME = TimeZoneInfo.ConvertTimeFromUtc(query.Last().START_TIME, tzInfo);
        qList.Add(agentQuery);
      }
      
      List<AgentHistoryTableString> retList = new List<AgentHistoryTableString>();
      foreach (AgentHistoryQuery.AgentHistoryTable table in qList)
      {
        AgentHistoryQuery.AgentHistoryTable agentQuery = table;

        AgentHistoryQuery.AgentHistoryTableString agentQueryString = new AgentHistoryTableString();
        agentQueryString.TOTAL_CALLS = agentQuery.TOTAL_CALLS;
        agentQueryString.START_TIME = agentQuery.START_TIME;
        // A LOGGEDOUT left at its default value (year 1) means the session never reached a LOGOUT,
        // so the output END_TIME is null. The accumulator's own END_TIME is not copied.
        agentQueryString.END_TIME = agentQuery.LOGGEDOUT.Year == 1 ? (DateTime?) null : agentQuery.LOGGEDOUT;
        agentQueryString.QUEUE_ID = agentQuery.QUEUE_ID;
        agentQueryString.IDLE = RemoveMilliseconds(agentQuery.IDLE);
        agentQueryString.BUSY = RemoveMilliseconds(agentQuery.BUSY);
        agentQueryString.ONCALL = RemoveMilliseconds(agentQuery.ONCALL);
        agentQueryString.WRAPUP = RemoveMilliseconds(agentQuery.WRAPUP);
        retList.Add(agentQueryString);
      }
      return retList;
    }

  }
}
