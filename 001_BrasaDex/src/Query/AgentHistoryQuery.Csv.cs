/*
 * Writes an agent history report as CSV in three parts, split by "<SEPARATOR>" lines. The first
 * part is a header block with the agent's name and the start and end times in the server time
 * zone. The second is a table from GetStatisticsTable whose columns follow the
 * AgentHistoryTableColumns enum. The third lists the raw Execute results, limited to the visible
 * columns from GetColumns. Cells are wrapped in double quotes with embedded quotes doubled, and a
 * failure while writing either table becomes one text line rather than an exception.
 */
using BrasaDex.DataAccess;
using MelbeRa;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;

namespace BrasaDex.Query
{
    public partial class AgentHistoryQuery : BaseQuery
    {
        public override string WriteCSV(StreamWriter writer)
        {
            FBEntities entities = UnitTestAware.FBEntities();
            // VALUE_STRING is comma-separated, and its second field is the user id. Fewer than two
            // fields throws IndexOutOfRangeException before anything is written. With no spec the
            // id is 0.
            String[] intro = _reportSpec?.VALUE_STRING.Split(',');
            long id_extension = intro == null ? 0 : Convert.ToInt64(intro[1]);
            // FirstOrDefault gives null when no user has this id, so "Agent," is followed by empty
            // text and the report name shows an empty user.
            var temp = entities.FENSATIX_USER.Where(e => e.FENSATIX_USER_ID == id_extension).Select(e => e.USER_NAME).FirstOrDefault();

            var reportName = GetType().Name;

            if (_reportSpec != null)
            {
                // This name is the method's return value; without a spec it stays the bare type
                // name.
                reportName = GetType().Name + ", User " + temp + ", Interval " + _reportSpec.INTERVAL;
            }

            // With no spec the ?. yields null, which Convert.ToInt64 turns into 0.
            TimeZoneInfo tzi = TimeZoneHelper.FensatixServerTZ(Convert.ToInt64(_reportSpec?.USER_ID));

            writer.Write("Agent History <SEPARATOR>");
            writer.Write(writer.NewLine);
            writer.Write("Agent," + temp);
            writer.Write(writer.NewLine);
            // _startTime and _endTime are treated as UTC and shown in the server zone chosen
            // above.
            writer.Write("Start Time," + TimeZoneInfo.ConvertTimeFromUtc(_startTime, tzi).ToString(XSL_TransformUtilities.DATE_TIME_FORMAT));
            writer.Write(writer.NewLine);
            writer.Write("End Time," + TimeZoneInfo.ConvertTimeFromUtc(_endTime, tzi).ToString(XSL_TransformUtilities.DATE_TIME_FORMAT));
            writer.Write(writer.NewLine);
            writer.Write("<SEPARATOR>");
            writer.Write(writer.NewLine);

            // The enum names serve both as header text and as keys into each row's dictionary.
            // Each name must match a serialized property of the row type, or values[name] throws
            // inside the try below.
            String[] names = Enum.GetNames(typeof(AgentHistoryTableColumns));
            bool first = true;
            foreach (String name in names)
            {
                if (first)
                {
                    writer.Write("\"" + Jsonify(name).Replace("\"", "\"\"") + "\"");
                    first = false;
                }
                else
                {
                    writer.Write(",\"" + Jsonify(name).Replace("\"", "\"\"") + "\"");
                }
            }
            writer.Write(writer.NewLine);

            try
            {
                var stats = Execute();
                // stats is kept for the third part, so Execute runs only once per report.
                List<AgentHistoryTableString> rows = GetStatisticsTable(stats, id_extension);

                foreach (var row in rows)
                {
                    //serialize row object into json string, then deserialize into dictionary.  This should convert row values into strings if they are not already.
                    string json = JsonConvert.SerializeObject(row);
                    Dictionary<string, dynamic> values = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(json);

                    first = true;
                    foreach (String name in names)
                    {
                        if (first)
                        {
                            // The first cell gets no leading comma, and a null value becomes an
                            // empty quoted cell.
                            if (values[name] == null)
                            {
                                writer.Write("\"\"");
                            }
                            else
                            {
                                writer.Write("\"" + values[name].ToString().Replace(@"""", @"""""") + "\"");
                            }
                            first = false;
                        }
                        else
                        {
                            if (values[name] == null)
                            {
                                writer.Write(",\"\"");
                            }
                            else if (name == "User")
                            {
                                writer.Write(",\"" + Jsonify(values[name]).ToString().Replace(@"""", @"""""") + "\"");
                            }
                            else
                            {
                                writer.Write(",\"" + values[name].ToString().Replace(@"""", @"""""") + "\"");
                            }
                        }
                    }
                    writer.Write(writer.NewLine);
                }
                // A blank line and a separator open the third part.
                writer.Write(writer.NewLine);
                writer.Write("<SEPARATOR>");
                writer.Write(writer.NewLine);

                var columns = GetColumns();
                first = true;
                foreach (ColumnDetail column in columns)
                {
                    // Hidden columns are skipped in both the header and the rows, which keeps
                    // cells aligned with titles; a missing hidden flag makes the cast throw.
                    if (!(bool)column.hidden)
                    {
                        if (first)
                        {
                            writer.Write("\"" + column.title.Replace("\"", "\"\"") + "\"");
                            first = false;
                        }
                        else
                        {
                            writer.Write(",\"" + column.title.Replace("\"", "\"\"") + "\"");
                        }
                    }
                }

                writer.Write(writer.NewLine);

                foreach (dynamic data in stats)
                {
                    // Each stats item must be an ExpandoObject, and it is read as a dictionary
                    // keyed by the column's field name.
                    ExpandoObject temporary = data;
                    var rowValues = (IDictionary<string, object>)temporary;

                    first = true;
                    foreach (ColumnDetail columndetail in columns)
                    {
                        if (!(bool)columndetail.hidden)
                        {
                            if (first)
                            {
                                // A comma goes before every visible cell except the first.
                                first = false;
                            }
                            else
                            {
                                writer.Write(",");
                            }

                            if (columndetail.field == "firstCallDateTime")
                            {
                                // The stored first call time is taken as UTC and shifted into the
                                // server zone.
                                DateTime value = TimeZoneInfo.ConvertTimeFromUtc(Convert.ToDateTime(rowValues[columndetail.field]), tzi);
                                writer.Write("\"" + value.ToString(XSL_TransformUtilities.DATE_TIME_FORMAT) + "\"");
                            }
                            else if (columndetail.field == "talkTime")
                            {
                                TimeSpan value = (TimeSpan)rowValues[columndetail.field];
                                // The value prints as days:hours:minutes:seconds; for example, 1
                                // day, 2 hours, 3 minutes and 4 seconds gives "01:02:03:04".
                                writer.Write("\"" + value.ToString(@"dd\:hh\:mm\:ss") + "\"");
                            }
                            else if (rowValues[columndetail.field] == null)
                            {
                                writer.Write("\"\"");
                            }
                            else
                            {
                                writer.Write("\"" + rowValues[columndetail.field].ToString().Replace(@"""", @"""""") + "\"");
                            }
                        }
                    }
                    writer.Write(writer.NewLine);
                }
            }
            catch (Exception e)
            {
                // Rows written before the failure stay in the output, followed by this message.
                writer.WriteLine("Exception while writing report: {0}", e.Message);
            }

            // Flushes the buffered text to the stream but does not close the writer, which stays
            // with the caller.
            writer.Flush();
            return reportName;
        }
    }
}
