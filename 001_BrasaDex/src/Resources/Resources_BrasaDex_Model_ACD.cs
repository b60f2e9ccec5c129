/*
 * Gathers the report type names as string constants under the nested Default class; each value is
 * the exact text of a REPORT_TYPE.DESCRIPTION entry.
 */
namespace Resources
{
    /// <summary>
    /// Names of the report types as REPORT_TYPE.DESCRIPTION holds them; QueryFactory picks the
    /// query class by them.
    /// </summary>
    public class Resources_BrasaDex_Model_ACD
    {
        public static class Default
        {
            public const string ReportType_CallDetail = "Call Detail";
            public const string ReportType_CallTotals = "Call Totals";
            public const string ReportType_LinesInUse = "Lines In Use";
            public const string ReportType_QueueSummary = "Queue Summary";
            public const string ReportType_AgentSummary = "Agent Summary";
            public const string ReportType_CallTotalsMatrix = "Call Totals Matrix";
            public const string ReportType_LinesInUseMatrix = "Lines In Use Matrix";
            public const string ReportType_QueueSummaryMatrix = "Queue Summary Matrix";
            public const string ReportType_AgentSummaryMatrix = "Agent Summary Matrix";
            public const string ReportType_AgentHistory = "Agent History";
            /// <summary>
            /// The constant names and their values do not match word for word here. This one has
            /// Prompt only in its name, and the next value ends in Reports. The value, not the
            /// name, is what a stored description must equal.
            /// </summary>
            public const string ReportType_UserCallTotalsPrompt = "User Call Totals";
            public const string ReportType_MultiCallLifecycleReport = "Multi Call Lifecycle Reports";
        }
    }
}
