/*
 * Builds chart rows for a queue summary, one per period bucket between _startTime and _endTime.
 * Each bucket takes the rows whose FirstDateTime falls inside it and computes sums, averages and
 * maxima of calls, invites, waits and handle times from them. Most figures use only non-botched
 * rows with Target_Type "Agent", compared case-insensitively. A NumericalStateHistory built once
 * from queue-filtered Agents_Invite values supplies each bucket's average and maximum. Each
 * bucket's figures go into an ExpandoObject, and the list keeps bucket order.
 */
using System;
using MelbeRa;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using BrasaDex.Objects;

namespace BrasaDex.Query
{
    public partial class QueueSummaryQuery : BaseQuery
    {
        List<object> GraphData(ref EnumerableRowCollection<DataRow> currentResult, TimeZoneInfo tz)
        {
            var phoneParsedData = new List<object>();
            var date = string.Empty;

            var eventTs = 0L;
            var agentsInviteTs = 0L;
            var agentsAnsweredTs = 0L;
            var invitePercent = 0L;

            var avg = 0D;
            var longestQueueTime = 0L;
            var queued = 0;
            var maximum = 0L;
            var avgByBucket = 0D;

            var sumAbandoned = 0L;
            var sumAnswered = 0L;
            var countInvited = 0L;

            var talkTime = 0L;
            var avgHandleTime = 0D;
            var maxHandleTime = 0L;
            var countSearch = 0L;
            var countIVR = 0L;
            var avgTalkTime = 0D;
            var avgSearch = 0D;

            // Each bucket is a tick count that becomes a DateTime. The sequence is enumerated
            // twice: once to build dateBuckets and again in the main loop.
            var buckets = _period.GetEnumerable(_startTime, _endTime, tz);
            var dateBuckets = new List<DateTime>();

            foreach (var bucket in buckets) dateBuckets.Add(new DateTime(bucket));

            // This queue filter applies only to the rows fed to ns. The per-bucket figures below
            // read currentResult without it.
            var parsedLines = from q in currentResult
                              where
                                  q.Field<string>(Column.Queue) != null &&
                                  (!Filter.ContainsKey(Column.Queue) || Filter[Column.Queue].Contains(q.Field<string>(Column.Queue)))
                              select new NumericEventValue
                              {
                                  EventTime =
                                      q.Field<DateTime>(Column.Last_Event_Timestamp),
                                  Value = q.Field<int?>(Column.Agents_Invite) ?? 0
                              };

            // Built once before the loop and then queried with each bucket's start stamp for
            // avgByBucket and longestQueueTime.
            var ns = new NumericalStateHistory(parsedLines, dateBuckets);

            foreach (var bucket in buckets)
            {
                // Setup our Date and Grid keys
                var partialStamp = new DateTime(bucket, DateTimeKind.Utc);
                // The period length is added through TimeZoneHelper with tz rather than as a plain
                // TimeSpan.
                var bucketEnd = TimeZoneHelper.AddPeriodToTime(partialStamp, tz, _period.Span.TotalSeconds);
                // The period includes its start and excludes its end, so a row stamped exactly at
                // bucketEnd belongs to the next period only.
                var summaryResults = currentResult.Where(row => partialStamp <= row.Field<DateTime>(Column.FirstDateTime) && bucketEnd > row.Field<DateTime>(Column.FirstDateTime));
                // The stamp used for matching rows stays in UTC, while the grid label is converted
                // to the user's zone.
                date = TimeZoneHelper.ToUserLocal(partialStamp, tz).ToGridDateTime();

                // Botched rows count toward eventTs and agentsInviteTs only when _showBotched is
                // set.
                eventTs = summaryResults.Where(row => _showBotched || !row.Field<string>(Column.Botched).ToBool()).Sum(row => row.Field<int?>(Column.Calls) ?? 0);
                // Always excludes botched rows, so it can differ from agentsInviteTs when
                // _showBotched is true.
                countInvited = summaryResults.Where(row => !row.Field<string>(Column.Botched).ToBool()).Sum(row => row.Field<int?>(Column.Agents_Invite) ?? 0);
                agentsInviteTs = summaryResults.Where(row => _showBotched || !row.Field<string>(Column.Botched).ToBool()).Sum(row => row.Field<int?>(Column.Agents_Invite) ?? 0);
                // The result is truncated to a whole percent: 7 invites over 30 calls gives 23.33,
                // stored as 23. Zero calls gives 0 instead of dividing by zero.
                invitePercent = Convert.ToInt64(eventTs) != 0 ? (long)(100d * Convert.ToInt64(agentsInviteTs) / Convert.ToInt64(eventTs)) : 0;
                // Sums Total_Wait over botched rows only.
                sumAbandoned = summaryResults.Where(row => row.Field<string>(Column.Botched).ToBool()).Sum(row => row.Field<int?>(Column.Total_Wait) ?? 0);
                agentsAnsweredTs = summaryResults.Where(row => row.Field<string>(Column.Botched).ToBool() == false && String.Compare(row.Field<string>(Column.Target_Type), "Agent", StringComparison.OrdinalIgnoreCase) == 0).Sum(row => row.Field<int?>(Column.Agents_Answered) ?? 0);
                // This is the counterpart of agentsAnsweredTs: non-botched rows whose Target_Type
                // is not "Agent", summing their Total_Wait.
                var missedSum = summaryResults.Where(row => row.Field<string>(Column.Botched).ToBool() == false && String.Compare(row.Field<string>(Column.Target_Type), "Agent", StringComparison.OrdinalIgnoreCase) != 0).Sum(row => row.Field<int?>(Column.Total_Wait) ?? 0);

                // The numerator covers only "Agent" rows, while countInvited covers invites from
                // every non-botched row.
                if (countInvited == 0)
                    avg = 0d;
                else
                    avg = (double)summaryResults.Where(row => row.Field<string>(Column.Botched).ToBool() == false && String.Compare(row.Field<string>(Column.Target_Type), "Agent", StringComparison.OrdinalIgnoreCase) == 0).Sum(row => row.Field<int?>(Column.Total_Wait) ?? 0) / countInvited;
                avgByBucket = ns.GetAvgByBucket(partialStamp);
                longestQueueTime = (long)ns.GetMaxByBucket(partialStamp);
                queued = summaryResults.Where(row => row.Field<string>(Column.Botched).ToBool() == false && String.Compare(row.Field<string>(Column.Target_Type), "Agent", StringComparison.OrdinalIgnoreCase) == 0).Count();
                // Average and Max throw on an empty sequence, so a bucket with no such rows
                // reports 0.
                avgHandleTime = queued == 0 ? 0 : summaryResults.Where(row => row.Field<string>(Column.Botched).ToBool() == false && String.Compare(row.Field<string>(Column.Target_Type), "Agent", StringComparison.OrdinalIgnoreCase) == 0).Average(row => row.Field<int?>(Column.ACD_Call_Handle_Time) ?? 0);
                maximum = queued == 0 ? 0 : summaryResults.Where(row => row.Field<string>(Column.Botched).ToBool() == false && String.Compare(row.Field<string>(Column.Target_Type), "Agent", StringComparison.OrdinalIgnoreCase) == 0).Max(row => row.Field<int?>(Column.Total_Wait) ?? 0);
                talkTime = summaryResults.Where(row => row.Field<string>(Column.Botched).ToBool() == false && String.Compare(row.Field<string>(Column.Target_Type), "Agent", StringComparison.OrdinalIgnoreCase) == 0).Sum(row => row.Field<int?>(Column.ACD_Call_Handle_Time) ?? 0);
                // Divides by countInvited, not by queued. For example, 600 seconds of handle time
                // over 4 invites gives 150.
                avgTalkTime = Convert.ToInt64(countInvited) != 0 ? (double)talkTime / (double)countInvited : 0;
                // A nonzero talkTime implies at least one matching row, so Max cannot see an empty
                // sequence here.
                maxHandleTime = Convert.ToInt64(talkTime) == 0 ? 0 : summaryResults.Where(row => row.Field<string>(Column.Botched).ToBool() == false && String.Compare(row.Field<string>(Column.Target_Type), "Agent", StringComparison.OrdinalIgnoreCase) == 0).Max(row => row.Field<int?>(Column.ACD_Call_Handle_Time) ?? 0);
                sumAnswered = summaryResults.Where(row => row.Field<string>(Column.Botched).ToBool() == false && String.Compare(row.Field<string>(Column.Target_Type), "Agent", StringComparison.OrdinalIgnoreCase) == 0).Sum(row => row.Field<int?>(Column.Total_Wait) ?? 0);
                countSearch = summaryResults.Where(row => row.Field<string>(Column.Botched).ToBool() == false && String.Compare(row.Field<string>(Column.Target_Type), "Agent", StringComparison.OrdinalIgnoreCase) == 0).Sum(x => x.Field<int?>(Column.Agents_Invite) ?? 0);
                countIVR = summaryResults.Where(row => row.Field<string>(Column.Botched).ToBool() == false && String.Compare(row.Field<string>(Column.Target_Type), "Agent", StringComparison.OrdinalIgnoreCase) != 0).Sum(x => x.Field<int?>(Column.Agents_Invite) ?? 0);
                // For example, 6 invites on "Agent" rows out of an agentsInviteTs of 8 gives 0.75.
                // Zero gives 0.
                avgSearch = agentsInviteTs != 0 ? (double)countSearch / (double)agentsInviteTs : 0;

                // Send the Couning Data
                dynamic details = new ExpandoObject();
                details.date = date;
                details.eventTs = eventTs;
                details.countInvited = countInvited;
                details.agentsInviteTs = agentsInviteTs;
                details.invitePercent = invitePercent;
                details.sumAbandoned = sumAbandoned;
                details.agentsAnsweredTs = agentsAnsweredTs;
                details.missedSum = missedSum;
                details.avg = avg;
                details.avgByBucket = avgByBucket;
                details.longestQueueTime = longestQueueTime;
                details.avgHandleTime = avgHandleTime;
                details.maximum = maximum;
                details.talkTime = talkTime;
                details.avgTalkTime = avgTalkTime;
                details.maxHandleTime = maxHandleTime;
                details.sumAnswered = sumAnswered;
                details.avgSearch = avgSearch;
                details.countSearch = countSearch;
                details.countIVR = countIVR;
                // One entry per bucket, even when no rows fall in it, in which case every figure
                // is 0 except those read from ns.
                phoneParsedData.Add(details);
            }

            // Returns the list in bucket order.
            return phoneParsedData;
        }
    }
}
