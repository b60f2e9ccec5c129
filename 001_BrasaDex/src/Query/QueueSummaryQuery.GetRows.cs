/*
 * Builds one summary row per day of the week from queue-statistics data rows. It reads the
 * instance fields _period, _startTime, _endTime and _usertz. Each calendar day in the report
 * window, together with every row that has a STAT_VALUE_BEGIN, goes into a NumericalStateHistory.
 * The rows are then grouped by DAY_OF_WEEK, and counts, times, averages and maxima are aggregated
 * for each group. Each result is an ExpandoObject, so its property names become the output field
 * names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using BrasaDex.Objects;
using System.Linq;

namespace BrasaDex.Query
{
    public partial class QueueSummaryQuery : BaseQuery
    {
        private List<object> GetRows(ref System.Data.EnumerableRowCollection<System.Data.DataRow> dr, TimeZoneInfo tzi)
        {
            var rows = new List<object>();
            var dayOfWeek = string.Empty;

            // Each value t from this range is matched against DAY_OF_WEEK, and the returned list
            // follows the order of the range.
            var range = _period.GetEnumerable(_startTime, _endTime, _usertz);
            var days = new List<DateTime>();
            var day = _startTime;
            // The window is half-open. A start on Monday at 00:00 and an end on Wednesday at 00:00
            // give Monday and Tuesday. If _endTime is not after _startTime, the list is empty.
            while (day < _endTime)
            {
                days.Add(day);
                day = day + TimeSpan.FromDays(1);
            }

            // Rows whose STAT_VALUE_BEGIN is null are left out of the state history only. They
            // still count in every per-day aggregate below.
            var nvs = dr.Where(d => d["STAT_VALUE_BEGIN"] != DBNull.Value).Select(d => d.ToNumericEventValue()).ToArray();

            var nsh = new NumericalStateHistory(nvs, days);

            foreach (var t in range)
            {
                // This query is deferred, so it is re-run for each aggregate. Sum over an empty
                // group gives 0.
                var tmp = dr.Where(d => d.GetInt32Value("DAY_OF_WEEK") == t);
                dayOfWeek = TimePeriod.Days[(int)t];

                // Totals the six outcome columns for every row regardless of sign, then truncates
                // to long.
                var totalCalls = (long)tmp.Sum(d => d.Double("KEPT_CALLS") + d.Double("TRANSFERRED_OUT_CALLS")
                                 + d.Double("HOLD_ABANDONED_CALLS") + d.Double("QUEUE_ABANDONED_CALLS") +
                                           d.Double("RING_ABANDONED_CALLS") + d.Double("RING_NO_ANSWER_STAT_CALLS"));

                var inQueueCount = (long)tmp.Sum(d => d.Double("ENTERED_GATE_CALLS"));

                // Only positive values contribute here, unlike the unfiltered total above.
                var abandonedCnt = (long)tmp.Where(d => d.Double("ABANDONED_CALLS_EDG_SIDE_INCL_TIMEOUTS") > 0).Sum(d => d.Double("ABANDONED_CALLS_EDG_SIDE_INCL_TIMEOUTS"));

                var callsLessWait = (long)tmp.Where(d => d.Double("LESS_WAIT_CALLS") > 0).Sum(d => d.Double("LESS_WAIT_CALLS"));

                var keptCalls = (long)tmp.Where(d => d.Double("KEPT_CALLS") > 0).Sum(d => d.Double("KEPT_CALLS"));

                // Truncated integer percentage, so 2 kept out of 3 total gives 66.
                var percentAnswered = System.Convert.ToInt64(totalCalls) == 0 ? 0 : (long)(100d * System.Convert.ToInt64(keptCalls) / System.Convert.ToInt64(totalCalls));

                var timeClosed = (long)tmp.Where(d => d.Double("TIME_CLOSED") > 0).Sum(d => d.Double("TIME_CLOSED"));

                var waitTime = (long)tmp.Where(d => d.Double("WAIT_TIME") > 0).Sum(d => d.Double("WAIT_TIME"));

                var talkTime = (long)tmp.Where(d => d.Double("TALK_TIME") > 0).Sum(d => d.Double("TALK_TIME"));

                var avgAgentBusyAskable = nsh.GetAvgByDoW(t, tzi);

                var maxAgentBusyAskable = (long)nsh.GetMaxByDoW(t, tzi);

                // Counts rows, not calls. The zero guards below matter because Average and Max
                // throw on an empty sequence.
                var agentCalls = tmp.Count(d => d.Double("ACTIVE_AGENT_HANDLING_CALL_COUNT") > 0);

                var avgAgentsHandlingCall = agentCalls == 0 ? 0 :
                    tmp.Where(d => d.Double("ACTIVE_AGENT_HANDLING_CALL_COUNT") > 0).Average(d => d.Double("ACTIVE_AGENT_HANDLING_CALL_COUNT"));

                var maxAgentsHandlingCall = agentCalls == 0 ? 0 :
                    (long)tmp.Where(d => d.Double("ACTIVE_AGENT_HANDLING_CALL_COUNT") > 0).Max(d => d.Double("ACTIVE_AGENT_HANDLING_CALL_COUNT"));

                // Divides the summed queue counts by the entered-gate total rather than by the row
                // count.
                var avgNumCallsInQueue = inQueueCount == 0 ? 0 : (double)tmp.Where(d => d.Double("CALLS_IN_QUEUE") > 0).Sum(d => d.Double("CALLS_IN_QUEUE")) / inQueueCount;

                // Held wait time is summed only from rows that have kept calls.
                var heldCallWaitTimeSec = (long)tmp.Where(d => d.Double("KEPT_CALLS") > 0).Sum(d => d.Double("HELD_CALL_WAIT_TIME_SEC"));

                // Gives a fraction, not a percentage: 30 of 40 kept calls gives 0.75.
                var avgLessThanTargetWait = keptCalls != 0 ? (double)callsLessWait / (double)keptCalls : 0;

                var consultCalls = (long)tmp.Where(d => d.Double("CONSULT_CALLS") > 0).Sum(d => d.Double("CONSULT_CALLS"));
                var avgNumTransfers = inQueueCount != 0 ? (double)consultCalls / (double)inQueueCount : 0;

                // The guard on the consult total avoids calling Max when no row has a positive
                // CONSULT_CALLS value.
                var maxNumTransferred = System.Convert.ToInt64(consultCalls) == 0 ? 0 : (long)tmp.Where(d => d.Double("CONSULT_CALLS") > 0).Max(d => d.Double("CONSULT_CALLS"));

                // Properties are created when they are assigned, so renaming one changes the shape
                // of the output.
                dynamic row = new System.Dynamic.ExpandoObject();

                row.date = dayOfWeek;
                row.TotalCalls = totalCalls;
                row.InQueueCount = inQueueCount;
                row.CallsAnswered = keptCalls;
                row.PercentAnswered = percentAnswered;
                row.TotalTimeClosedSec = timeClosed;
                row.TotalWaitTimeSec = waitTime;
                row.TotalTalkTimeSec = talkTime;
                row.AvgNumCallsInQueue = avgNumCallsInQueue;
                row.AvgPercentAgentsBusyAskable = avgAgentBusyAskable;
                row.MaxPercentAgentsBusyAskable = maxAgentBusyAskable;
                row.AvgAgentsHandlingCall = avgAgentsHandlingCall;
                row.MaxAgentsHandlingCall = maxAgentsHandlingCall;
                row.NumTransfers = consultCalls;
                row.AvgNumTransfers = avgNumTransfers;
                row.MaxNumTransferred = maxNumTransferred;
                row.HeldCallWaitTimeSec = heldCallWaitTimeSec;
                row.AvgLessThanTargetWait = avgLessThanTargetWait;
                row.LessThanTargetWaitCount = callsLessWait;
                row.AbandonedCalls = abandonedCnt;

                rows.Add(row);
            }

            return rows;
        }
    }
}
