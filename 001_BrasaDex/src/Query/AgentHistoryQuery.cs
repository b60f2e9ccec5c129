/*
 * Builds the column layout and an HTML table view for an agent history report. The constructor
 * fixes the start and end times from the report's interval. GetColumnsInternal turns the report's
 * comma-separated select list into column details, taking titles from GetColumnTitle. GetHtmlTable
 * writes a header row from the AgentHistoryTableColumns enum names, then one row per entry
 * returned by GetStatisticsTable, swapping each row's queue IDs for queue descriptions through
 * GetQueueList.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Net;
using MelbeRa;
using BrasaDex.DataAccess;
using Newtonsoft.Json;

namespace BrasaDex.Query
{
    public partial class AgentHistoryQuery : BaseQuery
    {
        #region Methods:

        public AgentHistoryQuery(REPORT reportSpec)
            : base(reportSpec)
        {
            // With a null report spec the base is still built, but _startTime and _endTime are not
            // assigned here.
            if (reportSpec != null)
            {
                // A missing USER_ID is passed to GetInterval as 0.
                ReportInterval reportInterval = reportSpec.INTERVAL.GetInterval(DateTimeExtensions.MinDateFrom.agentevent, reportSpec.USER_ID ?? 0);
                _startTime = reportInterval.Start;
                _endTime = reportInterval.End;
            }
        }

        protected override IEnumerable<ColumnDetail> GetColumnsInternal()
        {
            List<ColumnDetail> result = new List<ColumnDetail>();

            if (_reportSpec != null)
            {
                // A null select list yields no columns. Pieces are not trimmed, so "DATE_TIME,
                // TALKING" produces " TALKING", which matches no named case and falls through to
                // the default branch.
                String[] columns = _reportSpec.SELECT_STRING?.Split(',') ?? new string[] { };
                foreach (String column in columns)
                {
                    // NUMBER and TRANSFERRED are the only selected columns given a display
                    // template; both are 200 wide.
                    if (column == "NUMBER")
                    {
                        result.Add(new ColumnDetail { field = "NUMBER", title = GetColumnTitle("NUMBER"), width = 200, template = "#=showNUMBER#" });
                    }
                    else if (column == "TRANSFERRED")
                    {
                        result.Add(new ColumnDetail { field = "TRANSFERRED", title = GetColumnTitle("TRANSFERRED"), width = 200, template = "#=showTRANSFERRED#" });
                    }
                    else if (column == "QUEUE_ID" || column == "DATE_TIME" || column == "AGENT_NUMBER" || column == "TALKING" || column == "RECORDED_YN" || column == "LOGIN_NUMBER")
                    {
                        // These columns are still emitted, so their values reach the grid, but
                        // they are hidden from view.
                        result.Add(new ColumnDetail { field = column, hidden = true });
                    }
                    else
                    {
                        // Every other selected column is shown 100 wide with a format built as
                        // "{0:" + DfltDateFormat + "}", whether or not it holds a date.
                        result.Add(new ColumnDetail { field = column, title = GetColumnTitle(column), width = 100, format = "{0:" + DfltDateFormat + "}" });
                    }
                }
            }
            else
            {
                // Without a report spec, a fixed set of ten visible columns is returned in this
                // order, with no templates or formats.
                result.Add(new ColumnDetail { field = "DATE_TIME", title = GetColumnTitle("DATE_TIME"), width = 150 });
                result.Add(new ColumnDetail { field = "LOGIN_NUMBER", title = GetColumnTitle("LOGIN_NUMBER"), width = 150 });
                result.Add(new ColumnDetail { field = "AGENT_NUMBER", title = GetColumnTitle("AGENT_NUMBER"), width = 100 });
                result.Add(new ColumnDetail { field = "QUEUE_ID", title = GetColumnTitle("QUEUE_ID"), width = 100 });
                result.Add(new ColumnDetail { field = "NUMBER", title = GetColumnTitle("NUMBER"), width = 200 });
                result.Add(new ColumnDetail { field = "RECORDED_YN", title = GetColumnTitle("RECORDED_YN"), width = 100 });
                result.Add(new ColumnDetail { field = "TALKING", title = GetColumnTitle("TALKING"), width = 100 });
                result.Add(new ColumnDetail { field = "DURATION", title = GetColumnTitle("DURATION"), width = 100 });
                result.Add(new ColumnDetail { field = "TRANSFERRED", title = GetColumnTitle("TRANSFERRED"), width = 100 });
                result.Add(new ColumnDetail { field = "RING_DURATION", title = GetColumnTitle("RING_DURATION"), width = 100 });
            }

            return result;
        }

        protected override string GetColumnTitle(string fieldName)
        {
            // A null or unrecognised field name falls through and is returned unchanged, so the
            // title defaults to the raw field name.
            if (fieldName != null)
            {
                switch (fieldName)
                {
                    case "DATE_TIME":
                        return Lang.AgentHistoryDateTime;
                    case "LOGIN_NUMBER":
                        return Lang.AgentHistoryLoginNumber;
                    case "AGENT_NUMBER":
                        return Lang.AgentHistoryAgentNumber;
                    case "RING_DURATION":
                        return Lang.AgentHistoryRingDuration;
                    case "RECORDED_YN":
                        return Lang.AgentHistoryRecorded;
                    case "DURATION":
                        return Lang.AgentHistoryDuration;
                    case "NUMBER":
                        return Lang.AgentHistoryNumber;
                    case "QUEUE_ID":
                        return Lang.AgentHistoryQueueID;
                    case "TRANSFERRED":
                        return Lang.AgentHistoryTransferred;
                    case "TALKING":
                        return Lang.AgentHistoryTalking;
                }
            }

            return fieldName;
        }

        // helper to display the Queue name rather than the Queue ID, which is all that the AGENTEVENT table stores 
        public static String GetQueueList(String queueId)
        {
            FBEntities fbEntity = UnitTestAware.FBEntities();
            String queueList = "";

            // Each comma-separated piece must parse as an Int64. Convert.ToInt64 throws
            // FormatException on an empty or non-numeric piece, and a null queueId fails at Split.
            foreach (string _queue in queueId.Split(','))
            {
                long _queue2 = Convert.ToInt64(_queue);

                // Runs one query per ID. An ID with no matching queue gives a null description,
                // which concatenates as empty, leaving only the separator for that entry.
                queueList += (fbEntity.QUEUE.Where(a => a.QUEUE_ID == _queue2).Select(a => a.DESCRIPTION).FirstOrDefault()) + Lang.CommaSpace;
            }

            // Drops the last two characters of the built string. Every entry, the last included,
            // is followed by Lang.CommaSpace, so the string ends free of that separator only when
            // it is two characters long.
            return queueList.Remove(queueList.Length - 2);
        }

        public static String GetHtmlTable(IEnumerable<Object> query, Int64 userID)
        {
            String returnValue = "<div style=\"width: 100%\"><table id=\"report-signalr-result-table\" style=\"width: 100%\" class=\"flat-table flat-table-1 k-grid\"><tr>";
            // The enum names set both the header order and the keys read from each row below, so
            // the enum and the row type's property names must stay in step.
            String[] columns = Enum.GetNames(typeof(AgentHistoryTableColumns));

            foreach (String column in columns)
            {
                returnValue += "<th>" + GetTitle_AgentHistoryReport(column) + "</th>";
            }

            returnValue += "</tr>";

            List<AgentHistoryTableString> alertHistoryTable = GetStatisticsTable(query, userID);

            foreach (AgentHistoryTableString alert in alertHistoryTable)
            {
                // Serialising and then deserialising turns the row object into a name-keyed
                // dictionary, so cells can be read by enum name. A column with no matching
                // property throws KeyNotFoundException.
                String json = JsonConvert.SerializeObject(alert);
                Dictionary<String, dynamic> values = JsonConvert.DeserializeObject<Dictionary<String, dynamic>>(json);

                returnValue += "<tr>";

                foreach (String column in columns)
                {
                    if (column == "QUEUE_ID")
                    {
                        // The queue cell shows the descriptions resolved by GetQueueList instead
                        // of the stored IDs, then HTML-encodes the result.
                        returnValue = returnValue + "<td>" + WebUtility.HtmlEncode(Convert.ToString((object)GetQueueList(values[column]))) + "</td>";
                    }
                    else
                    {
                        // Other cells are converted to text and HTML-encoded as they stand.
                        returnValue = returnValue + "<td>" + WebUtility.HtmlEncode(Convert.ToString((object)values[column])) + "</td>";
                    }
                }

                returnValue += "</tr>";
            }

            return returnValue + "</table></div>";
        }
        #endregion
    }
}
