/*
 * Builds one summary record per reporting interval from queue rows, each record an ExpandoObject
 * holding sums, counts, averages and ratios of the "qcount" column. Rows whose start time,
 * converted from the user zone to the reference zone, lies in the query range go into a
 * NumericalStateHistory that supplies per-month average and maximum figures. Each interval from
 * _period then selects its own rows by raw "qstarttime" ticks. Most figures split those rows on
 * whether "qend" is zero and on whether "qcount" is one or above one.
 */
using System;
using MelbeRa;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using BrasaDex.Objects;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
namespace BrasaDex.Query
{
    public partial class QueueSummaryQuery : BaseQuery
    {
        /// <summary>
        /// The row collection is only read here. Interval times use the usertz parameter, while the
        /// history filter uses the _usertz field.
        /// </summary>
        private List<dynamic> FormatQueueData(ref EnumerableRowCollection<DataRow> agentQueueRows, TimeZoneInfo usertz)
        {
            List<dynamic> result = new List<dynamic>();
            // Overwritten on every pass of the loop, so it only holds the current interval's
            // label.
            string timeInterval = string.Empty;

            // Each interval value is a tick count, cast to long below.
            var intervals = _period.GetEnumerable(_startTime, _endTime, _usertz);

            // Month steps from _startTime up to but not including _endTime, e.g. Jan 15 to Apr 1
            // gives Jan 15, Feb 15 and Mar 15; the list is empty when _startTime is not before
            // _endTime.
            List<DateTime> MonthIntervals = new List<DateTime>();
            for (DateTime i = _startTime; i < _endTime; i = i.AddMonths(1))
                MonthIntervals.Add(i);

            // The same time conversion is written three times per row, so a change to it must be
            // made in all three places.
            NumericalStateHistory states = new NumericalStateHistory(
                    from a in agentQueueRows
                    where TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(new DateTime(a.Field<long>("qstarttime")), DateTimeKind.Unspecified), _usertz, _reftz) >= _startTime && TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(new DateTime(a.Field<long>("qstarttime")), DateTimeKind.Unspecified), _usertz, _reftz) < _endTime
                    select new NumericEventValue
                    {
                        EventTime = TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(new DateTime(a.Field<long>("qstarttime")), DateTimeKind.Unspecified), _usertz, _reftz),
                        Value = a.Field<long>("qcount")
                    },
                MonthIntervals);

            foreach (var interval in intervals)
            {
                // The tick value is treated as unspecified kind and then converted with the usertz
                // parameter.
                var intervalTime = TimeZoneHelper.ToUserLocal(new DateTime((long)interval, DateTimeKind.Unspecified), usertz);

                // A deferred query, run again by every aggregate below. It skips rows with a zero
                // start and compares raw ticks, not the converted times used for the history.
                var queueRows = from a in agentQueueRows
                                where a.Field<long>("qstarttime") != 0 &&
                                a.Field<long>("qstarttime") >= intervalTime.Ticks &&
                                a.Field<long>("qstarttime") < _period.Next(intervalTime.Ticks)
                                select a;

                timeInterval = intervalTime.ToGridDateTime();

                // totalQueued, totalQueueDuration, totalWaitTime and totalQueuedDuration use this
                // same filter and so hold the same value.
                long totalCalls = (from row in queueRows
                                    where row.Field<long>("qend") != 0
                                    select row.Field<long>("qcount")).Sum();

                // Same filter as accepted below.
                long timedOutCalls = (from row in queueRows
                                        where row.Field<long>("qend") != 0 && row.Field<long>("qcount") > 1
                                        select row.Field<long>("qcount")).Sum();

                long totalQueued = (from row in queueRows
                                     where row.Field<long>("qend") != 0
                                     select row.Field<long>("qcount")).Sum();

                var accepted = (from row in queueRows where row.Field<long>("qend") != 0 && row.Field<long>("qcount") > 1 select row.Field<long>("qcount")).Sum();
                // Each matching row adds exactly 1, so this equals the number of such rows, e.g. 3
                // rows give 3.
                var overflowed = (from row in queueRows where row.Field<long>("qend") != 0 && row.Field<long>("qcount") == 1 select row.Field<long>("qcount")).Sum();
                // The overflowed share of totalCalls. The division only runs when totalCalls is
                // non-zero, and the cast truncates the result, e.g. 3 of 4 gives 75.
                var percOverflow = Convert.ToInt64(totalCalls) != 0 ? (long)(100.0 * Convert.ToInt64(overflowed) / Convert.ToInt64(totalCalls)) : 0;
                var droppedCalls = (from row in queueRows where row.Field<long>("qend") == 0 && row.Field<long>("qcount") == 1 select row.Field<long>("qcount")).Sum();
                // Zero when timedOutCalls is zero; otherwise the same sum as totalCalls, widened
                // to double.
                double avgCallsQuQ = timedOutCalls == 0 ? 0 : (from row in queueRows
                                                             where row.Field<long>("qend") != 0
                                                             select row.Field<long>("qcount")).Sum();

                // Only the month number (1 to 12) of the raw interval ticks is passed, not the
                // year.
                var avgQueDurMonth = states.GetAvgByMonth(new DateTime(interval).Month, usertz);
                var maxQueDurMonth = (long)states.GetMaxByMonth(new DateTime(interval).Month, usertz);
                // Guards Average and Max below, which throw on an empty sequence.
                int recsCount = (from row in queueRows where row.Field<long>("qend") != 0 select row).Count();
                double avgQueueDuration = recsCount == 0 ? 0 : (from row in queueRows
                                                                where row.Field<long>("qend") != 0
                                                                select row.Field<long>("qcount")).Average();

                long maxQueueDuration = recsCount == 0 ? 0 : (from row in queueRows
                                                              where row.Field<long>("qend") != 0
                                                              select row.Field<long>("qcount")).Max();

                long totalQueueDuration = (from row in queueRows
                                          where row.Field<long>("qend") != 0
                                          select row.Field<long>("qcount")).Sum();

                // A non-zero sum means at least one row matched, so Max cannot run on an empty
                // sequence.
                long maxWaitTime = totalQueueDuration == 0 ? 0 : (from row in queueRows
                                                                  where row.Field<long>("qend") != 0
                                                                  select row.Field<long>("qcount")).Max();

                long totalWaitTime = (from row in queueRows
                                       where row.Field<long>("qend") != 0
                                       select row.Field<long>("qcount")).Sum();

                // A ratio rather than a percentage, e.g. a duration total of 10 over 4 timed-out
                // calls gives 2.5.
                var percAccepted = Convert.ToInt64(timedOutCalls) != 0 ? (double)totalQueueDuration / (double)timedOutCalls : 0;

                long exitedCalls = (from row in queueRows
                                    where row.Field<long>("qend") == 0
                                    select row.Field<long>("qcount")).Sum();

                // A fraction between exited and queued totals, e.g. 1 exited of 4 queued gives
                // 0.25.
                var percDropped = totalQueued != 0 ? (double)exitedCalls / (double)totalQueued : 0;

                var totalQueuedDuration = (from row in queueRows
                                        where row.Field<long>("qend") != 0
                                        select row.Field<long>("qcount")).Sum();

                // Each property name set below becomes a key of the record the caller receives.
                dynamic queueRow = new ExpandoObject();
                queueRow.date = timeInterval;
                queueRow.totalCalls = totalCalls;
                queueRow.qlMonthTimedOut = timedOutCalls;
                queueRow.totalQueued = totalQueued;
                queueRow.percOverflowedCalls = percOverflow;
                queueRow.totalAccepted = accepted;
                queueRow.totalOverflowedCalls = overflowed;
                queueRow.totalDroppedCalls = droppedCalls;
                queueRow.avgCallsQueued = avgCallsQuQ;
                queueRow.qlMonthAvgDuration = avgQueDurMonth;
                queueRow.qlMonthMaxDuration = maxQueDurMonth;
                queueRow.avgQueueDuration = avgQueueDuration;
                queueRow.maxQueueDuration = maxQueueDuration;
                // Both branches yield the same value.
                queueRow.totalQueueDuration = totalQueueDuration == 0 ? 0 : (long)(totalQueueDuration);
                queueRow.percAccepted = percAccepted;
                queueRow.maxWaitTime = maxWaitTime;
                queueRow.totalWaitTime = totalWaitTime;
                queueRow.percDropped = percDropped;
                queueRow.qlMonthExited = exitedCalls;
                queueRow.qlMonthTotalDuration = totalQueuedDuration;

                result.Add(queueRow);
            }
            return result;
        }
    }
}
