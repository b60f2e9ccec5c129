namespace BrasaDex.Query
{
    /// <summary>
    /// Columns of the history table of CallLifeCycleQuery, in display order.
    /// </summary>
    public enum CallHistoryColumns
    {
        log_time,
        domain_sn,
        query_data,
        query_queryid,
        query_querygroupid,
        query_reportid,
        query_querymetaid,
        query_schedulegroupid,
        query_rowexecutemetaid
    }
}
