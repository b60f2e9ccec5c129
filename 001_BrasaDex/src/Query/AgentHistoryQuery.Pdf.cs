/*
 * Renders the agent history report as HTML in memory and converts it to a PDF. WritePDF takes the
 * title and header text from the report spec, then WriteHtml writes two tables into a
 * MemoryStream. The first is a statistics table from GetStatisticsTable, with one column per
 * AgentHistoryTableColumns name. The second is a detail table with one row per Execute() result
 * and the columns from GetColumns. Statistics rows go through AgentHistoryTableString and a JSON
 * round trip so cells can be looked up by column name. Failures after the header are written into
 * the page rather than thrown, and the page orientation comes from the detail column widths.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using System.Dynamic;
using System.IO;
using MelbeRa;
using BrasaDex.Model;
using TimeSpan = System.TimeSpan;
using BrasaDex.BusinessLogic;

namespace BrasaDex.Query
{
    public partial class AgentHistoryQuery : BaseQuery
    {
        /// <summary>
        /// Builds the title and header text, renders the HTML and passes it with the orientation
        /// chosen by WriteHtml to WriteHtmlToPdf, which writes the PDF to output.
        /// </summary>
        public override string WritePDF(string tempPath, Stream output)
        {
            // The class name is the fallback title. It is replaced only when a spec exists and its
            // REPORT_NAME is not null.
            string title = this.GetType().Name;
            string query = "";
            if (_reportSpec != null)
            {
                if (_reportSpec.REPORT_NAME != null)
                {
                    title = _reportSpec.REPORT_NAME;
                }
                ReportView reportView = ReportViewQuery.GetReportView(_reportSpec);
                // The view's where string is cleared before the header text is built from it, so
                // the header describes the view without that filter text.
                reportView.WHERE_STRING = "";
                // Without a spec, query stays empty and the header cell written by WriteHtml has
                // no text.
                query = BaseQueryString.BuildQueryDetailPdfHtml(reportView);
            }
            bool landscape;
            Stream html = WriteHtml(out landscape, query);

            WriteHtmlToPdf(tempPath, title, landscape, html, output);

            // Returns the title that was actually used, so the caller gets either REPORT_NAME or
            // the class name.
            return title;
        }

        /// <summary>
        /// Holds one event row's values as settable properties, with no logic of its own.
        /// </summary>
        public class AgentHistory
        {
            private long _CALL_ID;
            private long _AGENT_EVENT_ID;
            private long _USER_ID;
            private long _QUEUE_ID;
            private DateTime _EVENT_TIME;
            private long _AGENT_EVENT_TYPE_ID;
            private long _EVENT_VALUE;
            private string _EVENT_TEXT;
            private TimeSpan _TIME_IN_STATUS;
            private string _BUSY_REASON;

            public AgentHistory() { }

            public long CALL_ID
            {
                get { return _CALL_ID; }
                set { _CALL_ID = value; }
            }
            public long AGENT_EVENT_ID
            {
                get { return _AGENT_EVENT_ID; }
                set { _AGENT_EVENT_ID = value; }
            }
            public long USER_ID
            {
                get { return _USER_ID; }
                set { _USER_ID = value; }
            }
            public long QUEUE_ID
            {
                get { return _QUEUE_ID; }
                set { _QUEUE_ID = value; }
            }
            public DateTime EVENT_TIME
            {
                get { return _EVENT_TIME; }
                set { _EVENT_TIME = value; }
            }
            public long AGENT_EVENT_TYPE_ID
            {
                get { return _AGENT_EVENT_TYPE_ID; }
                set { _AGENT_EVENT_TYPE_ID = value; }
            }
            public long EVENT_VALUE
            {
                get { return _EVENT_VALUE; }
                set { _EVENT_VALUE = value; }
            }
            public string EVENT_TEXT
            {
                get { return _EVENT_TEXT; }
                set { _EVENT_TEXT = value; }
            }
            public TimeSpan TIME_IN_STATUS
            {
                get { return _TIME_IN_STATUS; }
                set { _TIME_IN_STATUS = value; }
            }
            public string BUSY_REASON
            {
                get { return _BUSY_REASON; }
                set { _BUSY_REASON = value; }
            }
        }

        /// <summary>
        /// Holds statistics totals as TimeSpan values; START_TIME is nullable while END_TIME and
        /// LOGGEDOUT are not.
        /// </summary>
        public class AgentHistoryTable
        {

            private long _TOTAL_CALLS;
            private DateTime? _START_TIME;
            private DateTime _END_TIME;
            private string _QUEUE_ID;
            private DateTime _LOGGEDOUT;
            private TimeSpan _IDLE;
            private TimeSpan _BUSY;
            private TimeSpan _ONCALL;
            private TimeSpan _WRAPUP;

            public AgentHistoryTable() { }

            public long TOTAL_CALLS
            {
                get { return _TOTAL_CALLS; }
                set { _TOTAL_CALLS = value; }
            }
            public DateTime? START_TIME
            {
                get { return _START_TIME; }
                set { _START_TIME = value; }
            }
            public DateTime END_TIME
            {
                get { return _END_TIME; }
                set { _END_TIME = value; }
            }
            public string QUEUE_ID
            {
                get { return _QUEUE_ID; }
                set { _QUEUE_ID = value; }
            }
            public DateTime LOGGEDOUT
            {
                get { return _LOGGEDOUT; }
                set { _LOGGEDOUT = value; }
            }
            public TimeSpan IDLE
            {
                get { return _IDLE; }
                set { _IDLE = value; }
            }
            public TimeSpan BUSY
            {
                get { return _BUSY; }
                set { _BUSY = value; }
            }
            public TimeSpan ONCALL
            {
                get { return _ONCALL; }
                set { _ONCALL = value; }
            }
            public TimeSpan WRAPUP
            {
                get { return _WRAPUP; }
                set { _WRAPUP = value; }
            }
        }

        /// <summary>
        /// Writes a header block, the statistics table and the detail table into a UTF-8
        /// MemoryStream. The stream is rewound and returned for the PDF step, and landscape is set
        /// on both the success and error paths.
        /// </summary>
        protected override Stream WriteHtml(out bool landscape, string headerQuery)
        {
            MemoryStream ms = new MemoryStream();
            // The writer is flushed but not disposed, because disposing a StreamWriter closes the
            // underlying stream that this method returns.
            StreamWriter sw = new StreamWriter(ms, Encoding.UTF8);

            int totalWidth;
            // This reads USER_ID (0 without a spec) before the try, so a failure here isn't
            // turned into an error message on the page.
            TimeZoneInfo ServerTimeZone = TimeZoneHelper.FensatixServerTZ(Convert.ToInt64(_reportSpec?.USER_ID));
            // headerQuery is inserted as-is inside the font tag. The outer table's cell stays open
            // until the closing markup at the end of the method, which wraps both inner tables.
            sw.Write(@"
					<table style=""font-family:Segoe UI;color:#6f6f6f;border-collapse:collapse;width:100%;height:90px; background-color:#f2f2f2"">
						<tr>
                            <td width=""20px""><img src=""Agent-wht.png"" width=""20px""></td>
							<td><font size=""2"">" + headerQuery);
            sw.Write(@"
					<br />
					");

			#region  -- Stats Table --

			// The enum names set both the order and the number of statistics columns, and the same
			// names later key each row's values.
			string[] names = Enum.GetNames(typeof(AgentHistoryTableColumns));
			totalWidth = 0;
			sw.Write(@"<colgroup>
					");
			sw.WriteLine();

			for (int i = 0; i < names.Length; i++)
			{
				// Every statistics column gets a fixed width of 200; for example, 8 names give a
				// total of 1600.
				sw.WriteLine(@"<col width=""{0}"">", 200);
				totalWidth += 200;
			}

			sw.Write(@"</colgroup>
						");
			sw.WriteLine();

			sw.Write(@"
					<table style=""font-family:Segoe UI;font-size:9px;color:#6f6f6f;border-collapse:collapse;width:100%;"">
						");
			sw.Write(@"
						<tr style=""font-size:11px;"">
						");

			foreach (string propertyName in names)
			{
		        // Only argument {1}, the localized title, appears in the output; propertyName
		        // fills {0}, which the format string does not use.
		        sw.WriteLine(@"			<th style=""vertical-align: middle; padding-top: 5px; padding-bottom:5px"">{1}</th>", propertyName, GetTitle_AgentHistoryReport(propertyName));
			}

			sw.Write(@"
						</tr>
						");

			#endregion

			// Everything that queries or parses runs inside this block, so a failure ends the
			// tables early and shows the exception message instead of aborting the PDF.
			try
			{
				IEnumerable<dynamic> querythingie = Execute();

				// The second comma-separated field of VALUE_STRING is read as the user id, so
				// "x,42" gives 42. Fewer than two fields, a non-numeric value or a null spec
				// throws here and is caught below.
				string[] Values = _reportSpec.VALUE_STRING.Split(',');
				long UserId = Convert.ToInt64(Values[1]);

				List<AgentHistoryTableString> statsTable = GetStatisticsTable(querythingie, UserId);

				foreach (var statsRow in statsTable)
                {
                    sw.Write(@"
						<tr style=""font-size:11px;"">
						");

                    // Serializing the row and reading it back as a dictionary lets each cell be
                    // fetched by its enum name. An enum name with no matching property throws
                    // KeyNotFoundException, which the catch turns into the error text.
                    string json = JsonConvert.SerializeObject(statsRow);

                    var data = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(json);
                    foreach (string name in names)
                    {
                        if (name == "QUEUE_ID")
                        {
                            // QUEUE_ID always goes through GetQueueList, even when it is null,
                            // instead of being printed directly.
                            sw.Write(@"<td style=""text-align: center"">{0}</td>", GetQueueList(data[name]));
                        }
                        else
                        {
                            // A null value becomes an empty cell, so every row keeps one cell per
                            // column.
                            if (data[name] != null)
                            {
                                sw.Write(@"<td style=""text-align: center"">{0}</td>", data[name]);
                            }
                            else
                            {
                                sw.Write(@"<td style=""text-align: center"">{0}</td>", "");
                            }
                        }
                    }
                    sw.Write(@"
						</tr>
						");
                    sw.WriteLine();
                }

				#region Print html footer

				// Closes the statistics table before the detail section starts.
				sw.Write(@"
					</table>
					<br/>
					");


				#endregion

				sw.Write(@"
					<br />
					");

				IEnumerable<ColumnDetail> columns = GetColumns();

				// The width is recounted from zero, so only visible detail columns decide the
				// orientation.
				totalWidth = 0;

				sw.Write(@"<colgroup>
					");
				sw.WriteLine();

				foreach (ColumnDetail column in columns)
				{
					if (!column.hidden)
					{
						sw.WriteLine(@"<col width=""{0}"">", column.width);
						totalWidth += column.width;
					}
				}

				sw.Write(@"</colgroup>
						");
				sw.WriteLine();

				// For example, four visible columns of 250 total 1000 and stay portrait, while
				// five of 250 total 1250 and switch to landscape.
				if (totalWidth <= 1000)
				{
					landscape = false;
				}
				else
				{
					landscape = true;
				}
				sw.Write(@"
					<table style=""font-family:Segoe UI;font-size:9px;color:#6f6f6f;border-collapse:collapse;width:100%;"">
						");
				sw.Write(@"
						<tr style=""font-size:11px;"">
						");

				foreach (ColumnDetail column in columns)
				{
					if (!column.hidden)
					{
						sw.WriteLine(@"			<th style=""vertical-align: middle; padding-top: 5px; padding-bottom:5px"">{1}</th>", column.field, column.title);
					}
				}

				sw.Write(@"
						</tr>
						");

				// The Execute() result is enumerated a second time here, after GetStatisticsTable
				// has received it.
				foreach (dynamic detailRow in querythingie)
				{
					sw.Write(@"
						<tr style=""font-size:11px;"">
						");

					// Each row must be an ExpandoObject so its fields can be read by name. Any
					// other row type throws InvalidCastException, which the catch handles.
					ExpandoObject jitter = detailRow;
					IDictionary<string, object> jitterblue = jitter;

					foreach (var col in columns)
					{
						if (!col.hidden)
						{
							if (col.field == "IDLE")
							{
								// IDLE must hold a TimeSpan; 1 day, 2 hours, 5 minutes and 7
								// seconds prints as "1.02:5:07", because minutes are not
								// zero-padded.
								TimeSpan theTimeSpan = (TimeSpan)jitterblue[col.field];
								sw.Write(@"<td style=""text-align: center"">{0}</td>", theTimeSpan.ToString(@"%d\.hh\:m\:ss"));
							}
							else if (col.field == "START_TIME")
							{
								// START_TIME is treated as UTC and shifted to the server time zone
								// found at the top, then printed on a 12-hour clock, such as 14:05
								// showing as "02:05:00 PM".
								DateTime dt = TimeZoneInfo.ConvertTimeFromUtc(Convert.ToDateTime(jitterblue[col.field]), ServerTimeZone);
								sw.Write(@"<td style=""text-align: center"">{0}</td>", dt.ToString("MM/dd/yyyy hh:mm:ss tt"));
							}
							else
							{
								// Other fields print with their default text. A visible column
								// whose field is missing from the row throws KeyNotFoundException,
								// which is caught.
								sw.Write(@"<td style=""text-align: center"">{0}</td>", jitterblue[col.field]);
							}
						}
					}
					sw.Write(@"
						</tr>
						");
					sw.WriteLine();
				}
			}
			catch (Exception ex)
			{
				sw.WriteLine(@"
					</table>
					<br />
					" + Resources.Resources.FailedToExecute + ": " + ex.Message + @"
					</br>");
				// landscape is only assigned after the detail columns are read, so the error path
				// must also set it to satisfy the out parameter.
				landscape = true;
			}

			#region Print html footer

			// Closes the detail table on the success path.
			sw.Write(@"
					</table>
					<br/>
					");


			#endregion

			// Closes the cell, row and outer table opened by the header block.
			sw.Write(@"
						</td>
				  </tr>
			</table>");

			sw.Flush();
			// Rewinds the stream so WriteHtmlToPdf reads the HTML from its start.
			ms.Position = 0;
			return ms;
		}

        /// <summary>
        /// Maps statistics column names to localized headings; any name without a case falls back
        /// to the raw name.
        /// </summary>
        private static string GetTitle_AgentHistoryReport(string propertyName)
        {
            switch (propertyName)
            {
                case "TOTAL_CALLS":
                    return Resources.Resources.Total_Calls;
                case "START_TIME":
                    return Resources.Resources.Logged_In;
                case "END_TIME":
                    return Resources.Resources.Logged_Out;
                case "QUEUE_ID":
                    return Resources.Resources.Logged_In_Queues;
                case "IDLE":
                    return Resources.Resources.Total_Idle;
                case "BUSY":
                    return Resources.Resources.Total_Busy;
                case "ONCALL":
                    return Resources.Resources.Total_On_Call;
                case "WRAPUP":
                    return Resources.Resources.Total_Wrapup;
                default:
                    return propertyName;
            }
        }

        /// <summary>
        /// Statistics row whose durations are already text. Its property names must match the
        /// AgentHistoryTableColumns names, because WriteHtml looks up each enum name in this
        /// object's JSON.
        /// </summary>
        public class AgentHistoryTableString
        {

            private long _TOTAL_CALLS;
            private DateTime? _START_TIME;
            private DateTime? _END_TIME;
            private string _QUEUE_ID;
            private string _IDLE;
            private string _BUSY;
            private string _ONCALL;
            private string _WRAPUP;

            public AgentHistoryTableString() { }

            public long TOTAL_CALLS
            {
                get { return _TOTAL_CALLS; }
                set { _TOTAL_CALLS = value; }
            }
            public DateTime? START_TIME
            {
                get { return _START_TIME; }
                set { _START_TIME = value; }
            }
            public DateTime? END_TIME
            {
                get { return _END_TIME; }
                set { _END_TIME = value; }
            }
            public string QUEUE_ID
            {
                get { return _QUEUE_ID; }
                set { _QUEUE_ID = value; }
            }
            public string IDLE
            {
                get { return _IDLE; }
                set { _IDLE = value; }
            }
            public string BUSY
            {
                get { return _BUSY; }
                set { _BUSY = value; }
            }
            public string ONCALL
            {
                get { return _ONCALL; }
                set { _ONCALL = value; }
            }
            public string WRAPUP
            {
                get { return _WRAPUP; }
                set { _WRAPUP = value; }
            }
        }
    }
}
