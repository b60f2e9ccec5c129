namespace BrasaDex.Query
{
    public partial class QueueSummaryQuery : BaseQuery
    {
        /// <summary>Reads the column at index IndexValue of a dynamic row as a double.</summary>
        /// <param name="row">Result row</param>
        /// <returns>Column value</returns>
        private static double ReadDouble(object row)
        {
            // The indexer and cast bind at run time, so a missing column or non-numeric value
            // throws here rather than at compile time.
            return (double)((dynamic)row)[IndexValue];
        }

        /// <summary>Reads the column at index IndexValue of a dynamic row as a double.</summary>
        /// <param name="row">Result row</param>
        /// <returns>Column value</returns>
        private static double ReadDoubleValue(object row)
        {
            // A null cell cannot convert to double and throws; callers must ensure the column is
            // populated.
            return (double)((dynamic)row)[IndexValue];
        }
    }
}
