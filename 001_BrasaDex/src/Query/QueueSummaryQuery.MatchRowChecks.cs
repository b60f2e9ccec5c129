/*
 * Static helpers test a query result row's trimmed event-type column against a fixed literal and
 * read its value column as a double, in three match/value pairs over the same two columns.
 */
using System;

namespace BrasaDex.Query
{
    public partial class QueueSummaryQuery:BaseQuery
    {
        private static bool IsFirstMatch(dynamic row)
        {
            // A null event-type cell makes the ToString call throw instead of failing the match.
            return row[IndexEventType].ToString().Trim() == "";
        }

        private static double GetFirstValue(dynamic row)
        {
            // The cast is bound at runtime, so a cell with no conversion to double throws.
            return (double)row[IndexValue];
        }

        private static bool IsSecondMatch(dynamic row)
        {
            return row[IndexEventType].ToString().Trim() == "";
        }

        private static double GetSecondValue(dynamic row)
        {
            return (double)row[IndexValue];
        }

        private static bool IsThirdMatch(dynamic row)
        {
            return row[IndexEventType].ToString().Trim() == "";
        }

        private static double GetThirdValue(dynamic row)
        {
            return (double)row[IndexValue];
        }
    }
}
