/*
 * Converts saved report rows (REPORT) to the ReportView form model and back again. Stored
 * INTERVAL, GROUP_BY, WHERE_STRING, OPERATOR_STRING and VALUE_STRING are comma-joined lists. The
 * readers split these into separate fields and, depending on REPORT_TYPE_ID, move entries into
 * AGENT_ID, LINE_ID, SERVER_ID or QUEUE_ID. ProcessCallStateSelectString then extends the where,
 * operator and value lists in step, one entry each per selected call field, and the two writers
 * rebuild a REPORT with the ordering fields cleared.
 */
namespace BrasaDex.BusinessLogic
{
    using BrasaDex;
    using BrasaDex.Model;
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Security.Policy;

    public class ReportViewQuery
    {
        /// <summary>
        /// GetReportView
        /// </summary>
        public static ReportView GetReportView(REPORT report)
        {
            // A null report yields an empty ReportView instead of an exception. INTERVAL must not
            // be null, and the type branches below expect VALUE_STRING to hold the parts they
            // index. Unlike GetQueryReportView, this keeps the stored where string and adds
            // call-state conditions only for type 1.
            ReportView reportView = new ReportView();

            if (report != null)
            {
                if (report.USER_ID != null)
                {
                    reportView.USER_ID = Convert.ToString(report.USER_ID);
                }
                // The test is for a colon, not for the range name: any INTERVAL containing ':' is
                // read as "range,start,end". For example "Custom Days,08:00,17:00" gives RANGE
                // "Custom Days", START_TIME "08:00" and END_TIME "17:00". Fewer than three comma
                // parts throws IndexOutOfRangeException.
                if (report.INTERVAL.Contains(":"))
                {
                    string[] interval = report.INTERVAL.Split(',');

                    reportView.INTERVAL = interval[0];
                    reportView.RANGE = interval[0];
                    reportView.START_TIME = interval[1];      // when the interval has both date and time get the time 
                    reportView.END_TIME = interval[2];        // when the interval has both date and time get the time 
                }
                else
                {
                    reportView.INTERVAL = report.INTERVAL;
                    reportView.RANGE = report.INTERVAL;            // clone report save it to a different field. we are going to change INTERVAL so we can reconstruct the report. 
                }

                // GROUP_BY holds up to two groupings: "a,b" sets GROUPBY to "a" and GROUPBY_X to
                // "b", and any third entry is ignored. A blank value leaves both fields as
                // ReportView initializes them.
                if (!string.IsNullOrWhiteSpace(report.GROUP_BY))
                {
                    string[] group = report.GROUP_BY.Split(',');

                    reportView.GROUPBY = group[0];

                    if (group.Length > 1 )
                    {
                        reportView.GROUPBY_X = group[1];
                    }
                }
                // WHERE_STRING_ORIGINAL keeps the stored where string before the type branches
                // below overwrite or trim WHERE_STRING.
                reportView.WHERE_STRING_ORIGINAL = report.WHERE_STRING;
                reportView.WHERE_STRING = report.WHERE_STRING;                                        // FOR EDIT INSERT OPERATOR AND VALUE
                reportView.OPERATOR_STRING = string.IsNullOrEmpty(report.OPERATOR_STRING)? "" : report.OPERATOR_STRING;
                reportView.VALUE_STRING = string.IsNullOrEmpty(report.VALUE_STRING) ? "" : report.VALUE_STRING;


                // This runs before SELECT_STRING is copied onto the view at the end, so the select
                // list is passed in from the report. WHERE_STRING and SELECT_STRING must both be
                // non-null for this call.
                if (report.REPORT_TYPE_ID == 1)                // DETAIL CALL  REPORTS GET CALL SELECT STRING AND HANDLE DST_STATE AND SRC_STATE.
                {
                    ReportViewQuery.ProcessCallStateSelectString(report.SELECT_STRING, reportView);
                }
                // Types 5 and 9 replace the where list with the single word AGENT and treat the
                // whole VALUE_STRING as the agent id. Types 3 and 7 below do the same with LINE
                // and LINE_ID, while VALUE_STRING keeps the copied value.
                if (report.REPORT_TYPE_ID == 5 || report.REPORT_TYPE_ID == 9)
                {
                    reportView.WHERE_STRING = "AGENT";
                    reportView.AGENT_ID = report.VALUE_STRING;
                }
                if (report.REPORT_TYPE_ID == 3 || report.REPORT_TYPE_ID == 7)
                {
                    reportView.WHERE_STRING = "LINE";
                    reportView.LINE_ID = report.VALUE_STRING;
                }
                if (report.REPORT_TYPE_ID == 4 || report.REPORT_TYPE_ID == 8)
                {
                    string[] splitItems;

                    // VALUE_STRING is expected as "server,queue". With no comma, reading index 1
                    // throws IndexOutOfRangeException, and entries after the second are ignored.
                    splitItems = report.VALUE_STRING.Split(',');
                    reportView.SERVER_ID = splitItems[0];
                    reportView.QUEUE_ID = splitItems[1];

                }
                if (report.REPORT_TYPE_ID == 10)   // INDIVIDUAL AGENT IN EACH QUEUE
                {
                    string[] splitItems;

                    splitItems = report.VALUE_STRING.Split(',');
                    reportView.SERVER_ID = splitItems[0];
                    reportView.AGENT_ID = splitItems[1];

                }

                // Type 11 keeps conditions and agent ids in one value list: the first n values
                // pair with the n operators, and any values after them are agent ids. With WHERE
                // "w1,w2", OPERATOR "o1,o2" and VALUE "v1,v2,7,8", n is 2, so VALUE_STRING becomes
                // "v1,v2", WHERE_STRING "w1,w2" and AGENT_ID "7,8". Where or value lists shorter
                // than n make String.Join throw ArgumentOutOfRangeException.
                if (report.REPORT_TYPE_ID == 11)
                {
                    // With no operators there are no conditions, so every stored value is an agent
                    // id and the where and value lists are emptied.
                    if (string.IsNullOrEmpty(report.OPERATOR_STRING))
                    {
                        reportView.WHERE_STRING_ORIGINAL = string.Empty;
                        reportView.WHERE_STRING = string.Empty;
                        reportView.VALUE_STRING = string.Empty;
                        reportView.AGENT_ID = report.VALUE_STRING;
                    }
                    else
                    {
                        string[] whereWords = report.WHERE_STRING.Split(',');
                        string[] valueWords = report.VALUE_STRING.Split(',');
                        string[] operatorWords = report.OPERATOR_STRING.Split(',');
                        reportView.VALUE_STRING = String.Join(",", valueWords, 0, operatorWords.Length);
                        reportView.WHERE_STRING = String.Join(",", whereWords, 0, operatorWords.Length);
                        reportView.AGENT_ID = String.Join(",", valueWords, operatorWords.Length, valueWords.Length - operatorWords.Length);

                    }

                }
                
                reportView.SELECT_STRING = report.SELECT_STRING;
                reportView.REPORT_NAME = report.REPORT_NAME;
                reportView.REPORT_TYPE_ID = report.REPORT_TYPE_ID;
            }

            return reportView;
        }

        /// <summary>
        /// GetQueryReportView
        /// </summary>
        public static ReportView GetQueryReportView(REPORT report)
        {
            // Follows GetReportView with three differences. A blank GROUP_BY sets GROUPBY to an
            // empty string, and no WHERE_STRING_ORIGINAL is kept. ProcessCallStateSelectString
            // also runs for every report type, after the type branches, so for types 3, 5, 7 and 9
            // the conditions are appended after the single LINE or AGENT entry.
            ReportView reportView = new ReportView();

            if (report != null)
            {
                if (report.USER_ID != null)
                {
                    reportView.USER_ID = Convert.ToString(report.USER_ID);
                }
                if (report.INTERVAL.Contains(":"))
                {
                    string[] interval = report.INTERVAL.Split(',');

                    reportView.INTERVAL = interval[0];
                    reportView.RANGE = interval[0];
                    reportView.START_TIME = interval[1];      // when the interval has both date and time get the time 
                    reportView.END_TIME = interval[2];        // when the interval has both date and time get the time 
                }
                else
                {
                    reportView.INTERVAL = report.INTERVAL;
                    reportView.RANGE = report.INTERVAL;            // clone report save it to a different field. we are going to change INTERVAL so we can reconstruct the report. 
                }

                if (string.IsNullOrWhiteSpace(report.GROUP_BY))
                {
                    reportView.GROUPBY = "";
                }
                else
                {
                    string[] group = report.GROUP_BY.Split(',');

                    reportView.GROUPBY = group[0];

                    if (group.Length > 1)
                    {
                        reportView.GROUPBY_X = group[1];
                    }
                }
                reportView.WHERE_STRING = report.WHERE_STRING;                                         // FOR EDIT INSERT OPERATOR AND VALUE
                reportView.OPERATOR_STRING = string.IsNullOrEmpty(report.OPERATOR_STRING)? "" : report.OPERATOR_STRING;
                reportView.VALUE_STRING = string.IsNullOrEmpty(report.VALUE_STRING) ? "" : report.VALUE_STRING;

                if (report.REPORT_TYPE_ID == 5 || report.REPORT_TYPE_ID == 9)
                {
                    reportView.WHERE_STRING = "AGENT";
                    reportView.AGENT_ID = report.VALUE_STRING;
                }
                if (report.REPORT_TYPE_ID == 3 || report.REPORT_TYPE_ID == 7)
                {
                    reportView.WHERE_STRING = "LINE";
                    reportView.LINE_ID = report.VALUE_STRING;
                }
                if (report.REPORT_TYPE_ID == 4 || report.REPORT_TYPE_ID == 8)
                {
                    string[] splitItems;

                    splitItems = report.VALUE_STRING.Split(',');
                    reportView.SERVER_ID = splitItems[0];
                    reportView.QUEUE_ID = splitItems[1];

                }
                if (report.REPORT_TYPE_ID == 10)
                {
                    string[] splitItems;

                    splitItems = report.VALUE_STRING.Split(',');
                    reportView.SERVER_ID = splitItems[0];
                    reportView.AGENT_ID = splitItems[1];

                }

                if (report.REPORT_TYPE_ID == 11)
                {
                    if (string.IsNullOrEmpty(report.OPERATOR_STRING))
                    {
                        reportView.WHERE_STRING = string.Empty;
                        reportView.VALUE_STRING = string.Empty;
                        reportView.AGENT_ID = report.VALUE_STRING;
                    }
                    else
                    {
                        string[] whereWords = report.WHERE_STRING.Split(',');
                        string[] valueWords = report.VALUE_STRING.Split(',');
                        string[] operatorWords = report.OPERATOR_STRING.Split(',');
                        reportView.VALUE_STRING = String.Join(",", valueWords, 0, operatorWords.Length);
                        reportView.WHERE_STRING = String.Join(",", whereWords, 0, operatorWords.Length);
                        reportView.AGENT_ID = String.Join(",", valueWords, operatorWords.Length, valueWords.Length - operatorWords.Length);

                    }
                }

                reportView.SELECT_STRING = report.SELECT_STRING;
                reportView.REPORT_NAME = report.REPORT_NAME;
                reportView.REPORT_TYPE_ID = report.REPORT_TYPE_ID;

                // Running last means conditions are added to the lists as left by the type
                // branches. WHERE_STRING and SELECT_STRING must be non-null here, or the call
                // throws NullReferenceException.
                ProcessCallStateSelectString(report.SELECT_STRING, reportView);
            }

            return reportView;
        }

        /// <summary>
        /// ProcessCallStateSelectString
        /// </summary>
        public static ReportView ProcessCallStateSelectString(string selectString, ReportView rV)
        {
            // Appends one entry to each of WHERE_STRING, OPERATOR_STRING and VALUE_STRING per
            // condition added, so the three lists stay aligned by position. It changes rV in place
            // and returns that same object.
            ReportView rView;

            rView = rV;
            // whereString is a snapshot taken before any append, so the Contains checks below test
            // only the original where list, never entries added during this loop.
            string whereString = rV.WHERE_STRING;
            string selectS = selectString;
            // convector is the separator placed before the next appended entry. It is empty only
            // while nothing precedes it in an empty where list, and becomes "," after the first
            // select field not found in the where string, whether or not that field appended
            // anything.
            string convector = "";

            if (whereString.Length > 0)
            {
                convector = ",";
            }
            foreach (var s in selectS.Split(','))
            {
                // This is a substring test on the whole where text, not a match against its
                // comma-separated entries. A field is skipped whenever its text occurs anywhere
                // inside the original where string.
                if (!whereString.Contains(s))
                {
                    switch (s)
                    {
                        // DST_DEVICE adds DST_STATE equal to CALL_JOIN only when DST_STATE is not
                        // already in the original where string. The other cases check only the
                        // selected field itself.
                        case Y.ReportFields.DST_DEVICE:

                            if (!whereString.Contains(Y.ReportFields.DST_STATE))
                            {
                                rView.WHERE_STRING += (convector + Y.ReportFields.DST_STATE);
                                rView.OPERATOR_STRING += (convector + Y.ReportOperators.EQUAL);
                                rView.VALUE_STRING += (convector + Y.ReportFields.CALL_JOIN);
                            }
                            convector = ",";

                            break;

                        case Y.ReportFields.DST_DESC:

                            rView.WHERE_STRING += convector + Y.ReportFields.DST_STATE;
                            rView.OPERATOR_STRING += convector + Y.ReportOperators.IS_NOT_NULL;
                            rView.VALUE_STRING += convector + Y.ReportFields.CALL_JOIN;
                            convector = ",";

                            break;

                        case Y.ReportFields.SOURCE_DEVICE:

                            rView.WHERE_STRING += convector + Y.ReportFields.SRC_STATE;
                            rView.OPERATOR_STRING += convector + Y.ReportOperators.IS_NOT_NULL;
                            // Source cases append an operator and an empty value, so VALUE_STRING
                            // keeps as many entries as OPERATOR_STRING.
                            rView.VALUE_STRING += convector + string.Empty;
                            convector = ",";
                            break;

                        case Y.ReportFields.SOURCE_DESC:

                            rView.WHERE_STRING += convector + Y.ReportFields.SRC_STATE;
                            rView.OPERATOR_STRING += convector + Y.ReportOperators.IS_NOT_NULL;
                            rView.VALUE_STRING += convector + string.Empty;
                            convector =  ",";
                            break;
                        // CN, CD, CALLED_USER and MAX_HOLD_TIME each require their own column to
                        // be non-null, with an empty value entry.
                        case Y.ReportFields.CN:

                            rView.WHERE_STRING += convector + Y.ReportFields.CN;
                            rView.OPERATOR_STRING += convector + Y.ReportOperators.IS_NOT_NULL;
                            rView.VALUE_STRING += convector + string.Empty;

                            break;

                        case Y.ReportFields.CD:

                            rView.WHERE_STRING += convector + Y.ReportFields.CD;
                            rView.OPERATOR_STRING += convector + Y.ReportOperators.IS_NOT_NULL;
                            rView.VALUE_STRING += convector + string.Empty;

                            break;

                        case Y.ReportFields.CALLED_USER:

                            rView.WHERE_STRING += convector + Y.ReportFields.CALLED_USER;
                            rView.OPERATOR_STRING += convector + Y.ReportOperators.IS_NOT_NULL;
                            rView.VALUE_STRING += convector + string.Empty;

                            break;

                        case Y.ReportFields.MAX_HOLD_TIME:

                            rView.WHERE_STRING += convector + Y.ReportFields.MAX_HOLD_TIME;
                            rView.OPERATOR_STRING += convector + Y.ReportOperators.IS_NOT_NULL;
                            rView.VALUE_STRING += convector + string.Empty;

                            break;

                        case Y.ReportFields.STATE:
                            rView.WHERE_STRING += convector + Y.ReportFields.STATE;
                            rView.OPERATOR_STRING += convector + Y.ReportOperators.EQUAL;
                            rView.VALUE_STRING += convector + Y.ReportFields.ANSWERED;
                            convector = ",";
                            break;

                        default:
                            break;
                    }
                    convector = ",";
                }
            }

            return rView;
        }

        /// <summary>
        /// Turns an edited ReportView back into a new REPORT for saving. USER_ID goes through
        /// Convert.ToInt64, so a null id becomes 0, while an empty or non-numeric one throws
        /// FormatException. Null or empty where, operator and value lists are stored as empty
        /// strings.
        /// </summary>
        public static REPORT GetReportFromReportViewCallDetail(ReportView reportView)
        {
            REPORT report = new REPORT();

            report.REPORT_NAME = reportView.REPORT_NAME;
            report.USER_ID = Convert.ToInt64(reportView.USER_ID);

            // Start and end times are stored only for a "Custom Days" range, giving
            // "Custom Days,start,end", which GetReportView splits back apart.
            if (reportView.RANGE == "Custom Days")
            {
                report.INTERVAL = reportView.RANGE + "," + reportView.START_TIME + "," + reportView.END_TIME;
            }
            else
            {
                report.INTERVAL = reportView.RANGE;
            }
            report.WHERE_STRING = string.IsNullOrEmpty(reportView.WHERE_STRING) ? "" : reportView.WHERE_STRING;         
            report.OPERATOR_STRING = string.IsNullOrEmpty(reportView.OPERATOR_STRING) ? "" : reportView.OPERATOR_STRING;
            report.VALUE_STRING = string.IsNullOrEmpty(reportView.VALUE_STRING) ? "" : reportView.VALUE_STRING;

            report.SELECT_STRING = reportView.SELECT_STRING;

            // Only GROUPBY is stored; the GROUPBY_X part that the readers split from a second
            // GROUP_BY entry is not joined back in here.
            report.GROUP_BY = reportView.GROUPBY;
            report.ORDER_BY = "";
            report.ORDER_STRING = "";
            report.REPORT_TYPE_ID = reportView.REPORT_TYPE_ID;

            return report;
        }

        /// <summary>
        /// Builds the REPORT exactly as GetReportFromReportViewCallDetail does, statement for
        /// statement. A change to how one stores a field reaches the other only if made in both.
        /// </summary>
        public static REPORT GetReportFromReportViewMultiCallLifeCycle(ReportView reportView)
        {
            REPORT report = new REPORT();

            report.REPORT_NAME = reportView.REPORT_NAME;
            report.USER_ID = Convert.ToInt64(reportView.USER_ID);

            // The "Custom Days" match is exact and case-sensitive; any other RANGE is stored
            // alone, dropping START_TIME and END_TIME.
            if (reportView.RANGE == "Custom Days")
            {
                report.INTERVAL = reportView.RANGE + "," + reportView.START_TIME + "," + reportView.END_TIME;
            }
            else
            {
                report.INTERVAL = reportView.RANGE;
            }
            report.WHERE_STRING = string.IsNullOrEmpty(reportView.WHERE_STRING) ? "" : reportView.WHERE_STRING;
            report.OPERATOR_STRING = string.IsNullOrEmpty(reportView.OPERATOR_STRING) ? "" : reportView.OPERATOR_STRING;
            report.VALUE_STRING = string.IsNullOrEmpty(reportView.VALUE_STRING) ? "" : reportView.VALUE_STRING;

            report.SELECT_STRING = reportView.SELECT_STRING;

            report.GROUP_BY = reportView.GROUPBY;
            report.ORDER_BY = "";
            report.ORDER_STRING = "";
            report.REPORT_TYPE_ID = reportView.REPORT_TYPE_ID;

            return report;
        }
    }
}
