/*
 * Builds the Call Lifecycle report for a report spec and renders it as CSV, HTML and PDF. Two
 * column sets come from enum member names: a history table whose output shows only the first held
 * row, and a lifecycle table with one line per row. Every writer turns each row object into a
 * name-keyed dictionary by round-tripping it through JSON, then reads cells by column field, so
 * each row must carry a property named exactly like each column. The PDF path first builds an HTML
 * document in memory, picks page orientation from the summed column widths, and hands that stream
 * to WriteHtmlToPdf.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using System.Data.Entity;
using System.IO;
using System.Net;


namespace BrasaDex.Query
{
    public class CallLifeCycleQuery : BaseQuery
    {
        /// <summary>
        /// Rows behind both tables, returned as-is by ExecuteInternal, CallHistoryTableQuery and
        /// the CSV writer.
        /// </summary>
        private IEnumerable<object> m_query;
        private IEnumerable<ColumnDetail> m_columns;

        /// <summary>
        /// Passes the report spec to the base and starts with an empty row list.
        /// </summary>
        public CallLifeCycleQuery(REPORT reportSpec)
            : base(reportSpec)
        {
            m_query = new List<object>();
        }

        /// <summary>
        /// The rows of the history table: the same rows the query holds.
        /// </summary>
        private IEnumerable<object> CallHistoryTableQuery()
        {
            return m_query;
        }

        /// <summary>
        /// Hands back the held rows directly, with no filtering or copying.
        /// </summary>
        protected override IEnumerable<object> ExecuteInternal()
        {
            return m_query;
        }

        /// <summary>
        /// Builds the history table's columns, one per CallHistoryColumns member, each titled
        /// through GetColumnTitle.
        /// </summary>
        public IEnumerable<ColumnDetail> GetColumnsHistoryTable() {
            var columns = new List<ColumnDetail>();


            // Enum.GetNames returns member names in order of their underlying values, so the
            // enum's order sets the column order of every table built from it.
            string[] callHistoryColumns = Enum.GetNames(typeof(CallHistoryColumns));

            foreach (string column in callHistoryColumns)
            {
                // The SQL text column is wider and gets a client-side template: an empty value
                // shows a dash, otherwise a link that reveals the text in a hidden textarea. Every
                // other column gets width 150 and only a title.
                if (column == "query_data") {
                    columns.Add(new ColumnDetail()
                    {
                        field = column,
                        width = 200,
                        format = "{0:c}",
                        template = "## if (!data." + column + ") {##-##} else {## <div style='max-width:1000px'> <a class='sqlTooltipShow' tooltipVal='#:" + column + "#' href='javascript:void(0);' prefix='${' suffix='}'>Click here to view SQL Statement</a><textarea cols=100 rows =50 id='txtTooltip' class='sqlTooltip' style='display:none; font-size: 10px'>#show_placeholders(" + column + ")#</textarea></div> ##}##",
                        title = GetColumnTitle(column)
                    });
                } else {
                    columns.Add(new ColumnDetail()
                    {
                        field = column,
                        width = 150,
                        title = GetColumnTitle(column)
                    });
                }
            }

            return columns;
        }

        /// <summary>
        /// Writes a History Table heading, a quoted header row of column titles, and one data row
        /// built from the first held row only.
        /// </summary>
        public void WriteCSVHistoryTable(StreamWriter writer)
        {
            IEnumerable<ColumnDetail> columns = GetColumnsHistoryTable();
            writer.Write("History Table");
            writer.Write(writer.NewLine);


            bool firstColumn = true;
            foreach (var column in columns)
            {
                if (firstColumn) {
                    writer.Write("\"" + column.title + "\"");
                    firstColumn = false;
                }
                else
                {
                    writer.Write("," + "\"" + column.title + "\"");
                }                
            }
            writer.Write(writer.NewLine);

            var query = CallHistoryTableQuery();

            // FirstOrDefault gives null when there are no rows; JSON.NET serializes that as the
            // text null, which deserializes back to a null dictionary, so the ?? fallback maps
            // every column field to null and the row comes out as empty quoted cells, e.g. three
            // columns give "","","".
            var loop_query = query.FirstOrDefault();
                  
            var json = JsonConvert.SerializeObject(loop_query);
            // Indexing by column.field throws KeyNotFoundException when the row object has no
            // property with that exact name, since the keys are the serialized property names and
            // the default dictionary comparer is case-sensitive.
            var loc_row = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(json) ?? columns.ToDictionary(c => c.field, c => (dynamic)null);

     

            firstColumn = true;
            foreach (var column in columns)
            {

                if (firstColumn)
                {
                    writer.Write("\"" + loc_row[column.field] + "\"");
                    firstColumn = false;
                }
                else
                {
                    writer.Write("," + "\"" + loc_row[column.field] + "\"");
                }

            }            

            writer.Write(writer.NewLine);
        }

        /// <summary>
        /// Maps a column name to its localized resource title; any name not listed comes back
        /// unchanged, so a new enum member still gets a header, just untranslated.
        /// </summary>
        protected override string GetColumnTitle(string col)
        {
            switch (col)
            {
                case "log_time":
                    return Resources.Resources.lifecycle_log_time;
                case "domain_sn":
                    return Resources.Resources.lifecycle_domain_sn;
                case "query_data":
                    return Resources.Resources.lifecycle_query_data;
                case "query_queryid":
                    return Resources.Resources.lifecycle_query_queryid;
                case "query_querygroupid":
                    return Resources.Resources.lifecycle_query_querygroupid;
                case "query_reportid":
                    return Resources.Resources.lifecycle_query_reportid;
                case "query_querymetaid":
                    return Resources.Resources.lifecycle_query_querymetaid;
                case "query_schedulegroupid":
                    return Resources.Resources.lifecycle_query_schedulegroupid;
                case "query_rowexecutemetaid":
                    return Resources.Resources.lifecycle_query_rowexecutemetaid;
                case "query_reportdatetime":
                    return Resources.Resources.lifecycle_query_reportdatetime;
                case "query_starttime":
                    return Resources.Resources.lifecycle_query_starttime;
                case "query_endtime":
                    return Resources.Resources.lifecycle_query_endtime;
                case "query_roundtriptime":
                    return Resources.Resources.lifecycle_query_roundtrip;
                case "query_rowsaffected":
                    return Resources.Resources.lifecycle_query_affected;
                case "query_error":
                    return Resources.Resources.lifecycle_query_error;
                default:
                    return col;
            }
        }

        /// <summary>
        /// Returns row markup meant to sit inside a table element: one header row whose cells all
        /// use width 150 whatever the column's width, then cells for the first row of the given
        /// query. Titles go in unencoded, while cell values pass through HtmlText.
        /// </summary>
        public string GetHtmlHistoryTable(IEnumerable<object> query)
        {
            IEnumerable<ColumnDetail> columns = GetColumnsHistoryTable();

            string html = "<tr>";
            foreach (var column in columns) {
                html += "<th width='150'>" + column.title + "</th>";
            }
            html += "</tr>";

            var loop_query = query.FirstOrDefault();

            var json = JsonConvert.SerializeObject(loop_query);
            // Same null fallback as the CSV writer: with no rows every cell comes out empty.
            var loc_row = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(json) ?? columns.ToDictionary(c => c.field, c => (dynamic)null);
            foreach (var column in columns)
            {
                html = html + "<td>" + HtmlText((object)loc_row[column.field]) + "</td>";               
            }            

            html += "</tr>";
            return html;
        }

        /// <summary>
        /// Null becomes an empty string; anything else is converted with ToString and HTML-encoded,
        /// so a value like a&lt;b is written as a&amp;lt;b.
        /// </summary>
        private static string HtmlText(object value)
        {
            return value == null ? string.Empty : WebUtility.HtmlEncode(value.ToString());
        }

        /// <summary>
        /// Same layout rules as the history columns, but the names come from LifeCycleColumns.
        /// </summary>
        protected override IEnumerable<ColumnDetail> GetColumnsInternal()
        {
            var columns = new List<ColumnDetail>();

            string[] query_report_columns = Enum.GetNames(typeof(LifeCycleColumns));

            foreach (string column in query_report_columns)
            {
                if (column == "query_data")
                {
                    columns.Add(new ColumnDetail()
                    {
                        field = column,
                        width = 200,
                        format = "{0:c}",
                        template = "## if (!data." + column + ") {##-##} else {## <div style='max-width:1000px'> <a class='sqlTooltipShow' tooltipVal='#:" + column + "#' href='javascript:void(0);' prefix='${' suffix='}'>Click here to view SQL Statement</a><textarea cols=100 rows =50 id='txtTooltip' class='sqlTooltip' style='display:none; font-size: 10px'>#show_placeholders(" + column + ")#</textarea></div> ##}##",
                        title = GetColumnTitle(column)
                    });
                }
                else {
                    columns.Add(new ColumnDetail()
                    {
                        field = column,
                        width = 150,
                        title = GetColumnTitle(column)
                    });
                }
            }
    
            return columns;
        }
        /// <summary>
        /// Writes the lifecycle section: a blank line, a Call Lifecycle heading, a header row, then
        /// one line per held row. Quotes inside titles and values are doubled, so He said "hi"
        /// becomes "He said ""hi""". Returns the section title.
        /// </summary>
        public override string WriteCSV(StreamWriter writer)
        {
            IEnumerable<ColumnDetail> columns = GetColumns();
            writer.Write(writer.NewLine);
            writer.Write("Call Lifecycle");
            writer.Write(writer.NewLine);

            bool firstColumn = true;
            foreach (var column in columns)
            {
                if (firstColumn)
                {
                    writer.Write("\"" + column.title.Replace("\"", "\"\"") + "\"");
                    firstColumn = false;
                }
                else
                {
                    writer.Write("," + "\"" + column.title.Replace("\"", "\"\"") + "\"");
                }
            }
            writer.Write(writer.NewLine);

            foreach (var item in m_query)
            {

                var json = JsonConvert.SerializeObject(item);
                var row = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(json);
                firstColumn = true;
                foreach (var column in columns)
                {
                    if (firstColumn)
                    {
                        // A null value is written as an empty quoted field in the first column and
                        // as a bare comma in later ones; both read as an empty field, and the
                        // comma keeps the later cells in their places.
                        if (row[column.field] == null)
                        {
                            writer.Write("\"\"");
                        }
                        else
                        {
                            writer.Write("\"" + row[column.field].ToString().Replace("\"", "\"\"") + "\"");
                        }
                        firstColumn = false;
                    }
                    else
                    {
                        if (row[column.field] == null)
                        {
                            writer.Write(",");
                        }
                        else
                        {
                            writer.Write("," + "\"" + row[column.field].ToString().Replace("\"", "\"\"") + "\"");
                        }
                    }
                }
                writer.Write(writer.NewLine);
            }
            return "Call Lifecycle";
        }

        /// <summary>
        /// Builds the HTML document and passes it, with the orientation WriteHtml chose, to
        /// WriteHtmlToPdf. The returned name is CallLifecycle followed by the report ID, or just
        /// CallLifecycle without a spec; e.g. ID 42 gives CallLifecycle42.
        /// </summary>
        public override string WritePDF(string tempPath, Stream output)
        {
            string reportname;
            if (_reportSpec != null) {
                reportname = "CallLifecycle" + _reportSpec.REPORT_ID;
            } else {
                reportname = "CallLifecycle";
            }

            // The starting value is always replaced, since WriteHtml must assign its out parameter
            // on every path.
            bool isLandscape = true;
            Stream inputStream = WriteHtml(out isLandscape);
            WriteHtmlToPdf(tempPath, reportname, isLandscape, inputStream, output);
            return reportname;       
        }

        /// <summary>
        /// Writes a full HTML page into a memory stream: styles, the history table from the held
        /// rows, then the lifecycle table from Execute(). Columns marked hidden are left out of the
        /// column group, the header and the body alike.
        /// </summary>
        protected Stream WriteHtml(out bool landscape)
        {
            var inputStream = new MemoryStream();
            StreamWriter writer = new StreamWriter(inputStream, System.Text.Encoding.UTF8);

            writer.Write("<!DOCTYPE html>");
            writer.Write("<html>");
            writer.Write("<head>");
            writer.Write("<style>");

            // Style the Tooltip
            writer.Write("a.sqlTooltipShow {color:blue;}");  
            writer.Write("textarea.sqlTooltip {display: none;font-family: 'Courier New', Courier, 'Lucida Sans Typewriter', 'Lucida Typewriter', monospace; min-height: 300px;}");   
   
            writer.Write("table { border-collapse: collapse; width: 100% }");
            writer.Write("tr { page-break-inside:avoid; page-break-after:auto }");
            writer.Write("th, td { padding: 5px; border: thin solid black; }");

            // The history markup is built here but only written after the head closes, inside its
            // own table.
            var query_table_Html = GetHtmlHistoryTable(CallHistoryTableQuery());

            writer.Write("</style>");
            writer.Write("</head>");

            writer.Write("<body>");

            writer.Write("<table>" + query_table_Html + "</table>");

            try
            {
                // Running the query and writing every row both sit inside the try, so any failure
                // replaces the rest of the table with a message instead of ending the export.
                var query = Execute();

                writer.Write("<table>");

                var columns = GetColumns();

                int totalWidth = 0;

                writer.Write("<colgroup>");
                writer.Write(writer.NewLine);
                foreach (var column in columns)
                {
                    if (!column.hidden)
                    {
                        writer.Write("<col width='{0}' />", column.width);
                        writer.Write(writer.NewLine);

                        totalWidth += column.width;
                    }
                }

                writer.Write("</colgroup>");
                writer.Write(writer.NewLine);

                // Orientation follows the summed widths of visible columns: six columns at 150
                // total 900 and stay portrait, seven total 1050 and switch to landscape, and
                // exactly 1000 is still portrait.
                if (totalWidth <= 1000)
                {
                    landscape = false;
                }
                else
                {
                    landscape = true;
                }

                //header row
                writer.Write("<thead>");
                writer.Write("<tr>");
                foreach (var column in columns)
                {
                    if (!column.hidden)
                    {
                        // This Write overload formats like string.Format, filling {0} with the
                        // field and {1} with the title; titles are written without encoding.
                        writer.Write("<th align='left' id='{0}'>{1}</th>", column.field, column.title);
                        writer.Write(writer.NewLine);
                    }
                }
                writer.Write("</tr>");
                writer.Write("</thead>");
                writer.Write("<tbody>");



                //content
                foreach (var item in query)
                {
                    writer.Write("<tr>");
                    var json = JsonConvert.SerializeObject(item);
                    var row = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(json);
                    foreach (var column in columns)
                    {
                        if (!column.hidden)
                        {
                            // The round-trip column is cast to TimeSpan and shown as hours,
                            // minutes, seconds and milliseconds, e.g. one minute 5.25 seconds
                            // prints as 00:01:05.250.
                            if (column.field == "roundtrip_time")
                            {
                                var ts = (TimeSpan)row[column.field];
                                writer.Write("<td>{0}</td>", ts.ToString(@"hh\:mm\:ss\.fff"));
                            }
                            else {
                                if (row[column.field] != null)
                                {
                                    writer.Write("<td>{0}</td>", HtmlText((object)row[column.field]));                                    
                                }
                                else
                                {
                                    // A null value gets a non-breaking space so the cell holds
                                    // content rather than being empty.
                                    writer.Write("<td>{0}</td>", "&nbsp;");
                                }
                            }
                        }
                    }
                    writer.Write("</tr>");
                    writer.Write(writer.NewLine);
                }
            }
            catch (System.Exception ex)
            {
                writer.WriteLine("PDF table not created. " + HtmlText(ex.Message) + " Refer to CSV or XLS file for report.");
                // The out parameter must be set on every path, and the exception can come before
                // the width check assigns it, so the catch sets it too.
                landscape = true; //for error messages
            }


            // These closing tags are written whether or not the try finished, so a table opened
            // before an error still gets closed.
            writer.Write("</tbody>");
            writer.Write("</table>");
            writer.Write("</body>");
            writer.Write("</html>");

            // Flush pushes the writer's buffer into the memory stream; the writer is not disposed,
            // since disposing it would also close the stream being returned.
            writer.Flush();

            // Rewinding lets the caller read the page from its first byte.
            inputStream.Position = 0;

            return inputStream;
        }
    }
}
