/*
 * Chooses and builds the query object for a report. MakeQuery reads the description of the
 * report's type from the database and matches it against the resource text for each report type.
 * Call-detail and multi-call lifecycle queries are built from a report derived from the report
 * view, and the other types use the report passed in.
 */
using System;
using System.Data.SqlClient;

using BrasaDex;
using BrasaDex.DataAccess;
using BrasaDex.BusinessLogic;

using VxAcd = Resources.Resources_BrasaDex_Model_ACD;

namespace BrasaDex.Query {
    public class QueryFactory {
        public QueryFactory() {
        }

        public static BaseQuery MakeQuery(REPORT report, Model.ReportView reportView)
        {
            string reportTypeDescription = String.Empty;
            // The context is disposed before any query is built, and only the description is taken
            // from it; if no type row is found the description stays empty.
            using (var exclusiveEntity = UnitTestAware.ExclusiveEntities())
            {
                var reportType = exclusiveEntity.REPORT_TYPE.Find(report.REPORT_TYPE_ID);
                if (reportType != null)
                {
                    reportTypeDescription = reportType.DESCRIPTION;
                }
            }

            // C# requires case labels to be compile-time constants, so each resource member
            // compared here is a constant string.
            switch (reportTypeDescription)
            {
                case VxAcd.Default.ReportType_CallDetail:
                    REPORT detailReport = ReportViewQuery.GetReportFromReportViewCallDetail(reportView);
                    return new CallDetailsQuery(detailReport, reportView);

                case VxAcd.Default.ReportType_CallTotals:
                    return new CallTotalsQuery(report);

                case VxAcd.Default.ReportType_LinesInUse:
                    return new LinesInUseQuery(report);

                case VxAcd.Default.ReportType_QueueSummary:
                    return new QueueSummaryQuery(report);

                case VxAcd.Default.ReportType_AgentSummary:
                    return new AgentSummaryQuery(report);

                case VxAcd.Default.ReportType_CallTotalsMatrix:
                    return new CallTotalsMatrixQuery(report);

                case VxAcd.Default.ReportType_LinesInUseMatrix:
                    return new LinesInUseMatrixQuery(report);

                case VxAcd.Default.ReportType_QueueSummaryMatrix:
                    return new QueueSummaryMatrixQuery(report);

                case VxAcd.Default.ReportType_AgentSummaryMatrix:
                    return new AgentSummaryMatrixQuery(report);

                case VxAcd.Default.ReportType_AgentHistory:
                    return new AgentHistoryQuery(report);

                case VxAcd.Default.ReportType_UserCallTotalsPrompt:
                    return new UserCallTotalsQuery(report);

                case VxAcd.Default.ReportType_MultiCallLifecycleReport:
                    REPORT tempReport = ReportViewQuery.GetReportFromReportViewMultiCallLifeCycle(reportView);
                    return new MultiCallLifecycleQuery(tempReport, reportView);

                default:
                    // An empty or unmatched description throws, with the description passed as the
                    // parameter name.
                    throw new ArgumentOutOfRangeException(reportTypeDescription);
            }
        }
    }
}
