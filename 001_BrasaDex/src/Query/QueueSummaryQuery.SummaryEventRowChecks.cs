/*
 * Sorts query result rows by their trimmed event-type text and reads numbers from them. Three
 * predicate and getter pairs each match a string returned by VG.A, and their getters all read the
 * same value column. Rows matching the literal queue-count type are turned into NumericEventValue
 * objects.
 */
using A;
using System;
using System.Data;
using System.Linq;

namespace BrasaDex.Query
{
    public partial class QueueSummaryQuery : BaseQuery
    {
        private static bool isFirstSummaryEvent(dynamic row)
        {
            return row[IndexEventType].ToString().Trim() == VG.A(6211);
        }

        /// <summary>
        /// This getter does not check the event type, so it should only be called on rows its
        /// predicate accepted.
        /// </summary>
        private static double getFirstSummaryValue(dynamic row)
        {
            return (double)row[IndexValue];
        }

        private static bool isSecondSummaryEvent(dynamic row)
        {
            return row[IndexEventType].ToString().Trim() == VG.A(6398);
        }

        private static double getSecondSummaryValue(dynamic row)
        {
            return (double)row[IndexValue];
        }

        private static bool isThirdSummaryEvent(dynamic row)
        {
            return row[IndexEventType].ToString().Trim() == VG.A(6424);
        }

        private static double getThirdSummaryValue(dynamic row)
        {
            return (double)row[IndexValue];
        }

        private static bool isEventForQueue(DataRow row)
        {
            // Matching is exact and case-sensitive after trimming, so trailing padding in the
            // column still matches.
            return row[IndexEventType].ToString().Trim() == "QUEUE_COUNT";
        }

        /// <summary>
        /// Converts DataRow to NumericEventValue
        /// </summary>
        /// <param name="row">DataRow to read from</param>
        /// <returns>Converted object</returns>
        private static Objects.NumericEventValue convertToNumericEventValue(DataRow row)
        {
            Objects.NumericEventValue ret = new Objects.NumericEventValue();

            // SpecifyKind relabels the time without shifting it, so 10:00 stays 10:00 and is
            // marked UTC.
            ret.EventTime = DateTime.SpecifyKind((DateTime)row[IndexEventTime], DateTimeKind.Utc);
            ret.Sequence = (long)row[IndexSequence];
            // Unboxing needs a stored double; the cast to long then truncates toward zero, so 3.9
            // becomes 3 and -3.9 becomes -3.
            ret.Value = (long)((double)row[IndexValue]);
            return ret;
        }

    }
}
