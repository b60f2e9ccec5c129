/*
 * Pulls the value column out of a dynamic result row as a double.
 */
namespace BrasaDex.Query
{
    public partial class QueueSummaryQuery : BaseQuery
    {
        private static double RowValueToDouble(dynamic row)
        {
            // The cast is bound at run time, since row is dynamic.
            return (double)row[IndexValue];
        }

        private static double RowValueAsDouble(dynamic row)
        {
            return (double)row[IndexValue];
        }
    }
}
