/*
 * Static helpers that read a row's numeric value and check a column's field against one column
 * number.
 */
using Newtonsoft.Json.Linq;

namespace BrasaDex.Query
{
    public partial class QueueSummaryQuery : BaseQuery
    {
        static double ValueOf(dynamic row)
        {
            // The dynamic cast to double is resolved at runtime, so a cell that cannot convert
            // throws.
            return (double)row[IndexValue];
        }

        static bool IsQueue(ColumnDetail d)
        {
            // The field is compared as text, so the enum's integer value is turned into its
            // decimal string first.
            return d.field != ((int)CallColumnsExtended.service_monitoring_queue).ToString();
        }
    }
}
