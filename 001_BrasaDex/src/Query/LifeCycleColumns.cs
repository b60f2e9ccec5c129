namespace BrasaDex.Query
{
    /// <summary>
    /// Columns of the lifecycle rows of CallLifeCycleQuery, in display order.
    /// </summary>
    public enum LifeCycleColumns
    {
        query_reportdatetime,
        query_starttime,
        query_endtime,
        query_roundtriptime,
        query_rowsaffected,
        query_error
    }
}
