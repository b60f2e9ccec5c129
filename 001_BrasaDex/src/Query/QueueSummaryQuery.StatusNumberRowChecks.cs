/*
 * Pairs a status test with a value reader for three fixed labels on dynamically typed rows; tests
 * compare the event-type column, readers cast the value column to double.
 */
using System;

namespace BrasaDex.Query
{
    public partial class QueueSummaryQuery : BaseQuery
    {
        private static bool MatchesFirstStatus(dynamic row)
        {
            // Surrounding whitespace is ignored but case is not: " STATUS_1 " matches, "status_1"
            // does not.
            return row[IndexEventType].ToString().Trim() == "STATUS_1";
        }

        private static double FirstStatusValue(dynamic row)
        {
            // Reads the shared value column with no event-type check.
            return (double)row[IndexValue];
        }

        private static bool MatchesSecondStatus(dynamic row)
        {
            return row[IndexEventType].ToString().Trim() == "STATUS_2";
        }

        private static double SecondStatusValue(dynamic row)
        {
            return (double)row[IndexValue];
        }

        private static bool MatchesThirdStatus(dynamic row)
        {
            return row[IndexEventType].ToString().Trim() == "STATUS_3";
        }

        private static double ThirdStatusValue(dynamic row)
        {
            return (double)row[IndexValue];
        }
    }
}
