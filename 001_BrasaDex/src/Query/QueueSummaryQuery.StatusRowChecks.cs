/*
 * Sorts raw rows by their trimmed event-type cell and reads each row's value cell as a double,
 * using dynamic indexing resolved at run time.
 */
using System;
using System.Collections.Concurrent;
using BrasaDex.Report.Resources;
using MelbeRa;
using static BrasaDex.Report.Resources.QueueSummaryResource;
using static BrasaDex.Report.Resources.CallTotal;
using static BrasaDex.Report.Resources.QueueOverResource;
namespace BrasaDex.Query
{
    public partial class QueueSummaryQuery : BaseQuery
    {
        private static bool IsFirstStatus(dynamic row)
        {
            // Surrounding whitespace is ignored, but the match is case-sensitive, so "status_a"
            // fails.
            return row[IndexEventType].ToString().Trim() == "STATUS_A";
        }

        private static double GetNumericValue(dynamic row)
        {
            // The cast binds at run time and throws if the cell has no conversion to double.
            return (double)row[IndexValue];
        }

        private static bool IsSecondStatus(dynamic row)
        {
            return row[IndexEventType].ToString().Trim() == "STATUS_B";
        }

        private static double GetOtherNumericValue(dynamic row)
        {
            return (double)row[IndexValue];
        }

        private static bool IsSecondStatusOther(dynamic row)
        {
            // Same test as IsSecondStatus.
            return row[IndexEventType].ToString().Trim() == "STATUS_B";
        }
    }
}
