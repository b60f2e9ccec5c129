namespace BrasaDex.Query
{
    /// <summary>
    /// REPORT.REPORT_TYPE_ID values, as ReportViewQuery splits the filter lists by them.
    /// </summary>
    public enum ReportType
    {
        CallDetail = 1,
        CallTotals = 2,
        LinesInUse = 3,
        QueueSummary = 4,
        AgentSummary = 5,
        CallTotalsMatrix = 6,
        LinesInUseMatrix = 7,
        QueueSummaryMatrix = 8,
        AgentSummaryMatrix = 9,
        AgentHistory = 10,
        UserCallTotals = 11,
        MultiCallLifecycle = 12
    }
}
