/*
 * Builds a lines-in-use report for a set of line groups over a report interval, split into time
 * periods. The constructor reads the report spec: the interval, the grouping, the group ids and
 * the display flags. ExecuteInternal builds one GroupUseHistory per group that is found. It then
 * yields one ExpandoObject row per period, holding either the average or the maximum for each
 * group, plus optional per-line usage fractions. GetColumnsInternal describes the same fields by
 * the same "line_{id}_..." names, and WriteHtml joins the columns and rows into an HTML table, so
 * those field names must stay in step across all three methods.
 */
using System;
using MelbeRa;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using BrasaDex.DataAccess;
using FirebirdSql.Data.FirebirdClient;

namespace BrasaDex.Query
{
    public class LinesInUseQuery : BaseQuery
    {
        /// <summary>
        /// Set when SELECT_STRING holds "includeLineDetail". It adds one "_usage_n" value and one
        /// column per line of each group.
        /// </summary>
        private bool _shouldInclLines;
        /// <summary>
        /// True selects the "_avg" fields and false selects the "_max" fields, in rows, columns and
        /// titles alike. "onlyLineDetail" sets it and "includeTotals" clears it, so whichever of
        /// the two tokens comes last in SELECT_STRING wins.
        /// </summary>
        private bool _shouldShowTotals;
        /// <summary>
        /// Ids parsed from VALUE_STRING in their given order, with duplicates kept. A repeated id
        /// makes the Dictionary.Add in ExecuteInternal throw.
        /// </summary>
        private IEnumerable<long> _groupIds; 
        #region Ctor
        /// <summary>
        /// With a null spec every field keeps its default, and ExecuteInternal then returns no
        /// rows.
        /// </summary>
        public LinesInUseQuery(REPORT reportSpec)
            : base(reportSpec)
        {
            if (reportSpec != null)
            {
                // Resolves the spec's INTERVAL into a concrete start and end for this user; the
                // hour case below may widen them.
                ReportInterval interval = reportSpec.INTERVAL.GetInterval(DateTimeExtensions.MinDateFrom.call, reportSpec.USER_ID.Value);
                _startTime = interval.Start;
                _endTime = interval.End;
                // The grouping name is lowercased before each comparison, so the case of GROUP_BY
                // does not matter for these two branches.
                var periodType = _reportSpec.GROUP_BY.ToString(CultureInfo.InvariantCulture);

                if (periodType.ToLower() == "day of week")
                {
                    // A day-of-week grouping reaches TimePeriod as "Day of Week 2", whose rows are
                    // the seven days.
                    periodType += " 2";
                }
                else if (periodType.ToLower() == "hour")
                {
                    // Hour grouping widens the range to whole weeks, from Sunday (DayOfWeek 0)
                    // through Saturday (6), keeping the time of day. Example: a Wednesday start
                    // (3) moves back 3 days to Sunday, and a Thursday end (4) moves forward 6 - 4
                    // = 2 days to Saturday.
                    var diffDays = -(int)_startTime.DayOfWeek;
                    _startTime = _startTime.AddDays(diffDays);
                    var diffrem = 6 - (int)_endTime.DayOfWeek;
                    _endTime = _endTime.AddDays(diffrem);
                }

                // The period type that TimePeriod derives from this string picks every later
                // branch in ExecuteInternal, GetColumnsInternal, WriteHtml and GetColumnTitle.
                _period = new TimePeriod(periodType);
                List<long> tmpLineGroupIds = new List<long>();
                // Each comma-separated token that Int64.TryParse accepts becomes a group id, and
                // the rest are dropped without error. Example: "12, 15,x" gives 12 and 15, because
                // the default integer style allows surrounding white space.
                var strSplit = _reportSpec.VALUE_STRING.Split(',');
                long iTmpLineGroupId;
                foreach (var s in strSplit)
                {
                    if (Int64.TryParse(s, out iTmpLineGroupId))
                    {
                        tmpLineGroupIds.Add(iTmpLineGroupId);
                    }
                }
                _groupIds = tmpLineGroupIds;

                _shouldInclLines = false;
                _shouldShowTotals = false;

                // Tokens are matched exactly and case-sensitively with no trimming, so "
                // includeLineDetail" with a leading space matches nothing. Unknown tokens are
                // ignored.
                strSplit = _reportSpec.SELECT_STRING.Split(',');
                foreach (var s in strSplit)
                {
                    switch (s)
                    {
                        case "includeLineDetail":
                            _shouldInclLines = true;
                            break;
                        case "onlyLineDetail":
                            _shouldShowTotals = true;
                            break;
                        case "includeTotals":
                            _shouldShowTotals = false;
                            break;
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Returns one dynamic row per period. Each row has "periodName" and, for each group,
        /// "line_{id}_avg" or "line_{id}_max", plus "line_{id}_usage_{n}" when line detail is on.
        /// </summary>
        protected override IEnumerable<object> ExecuteInternal()
        {
            if (_reportSpec == null)
            {
                return new List<object>();
            }

            // The server time zone is handed to each GroupUseHistory. Row keys and labels are
            // built later with the user's zone, _usertz.
            var tz = TimeZoneHelper.FensatixServerTZ(_reportSpec.USER_ID.Value);
            var groupHistories = new Dictionary<long, GroupUseHistory>();
            foreach (var l in _groupIds)
            {
                // Each group gets its own context. Ids with no LINE_GROUP row are skipped here,
                // and GetColumnsInternal skips them in the same way, so no column is made for
                // them.
                using (var ent = UnitTestAware.ExclusiveEntities())
                {
                    var group = ent.LINE_GROUP.Find(l);
                    if (group == null)
                    {
                        continue;
                    }

                    var grouphist = new GroupUseHistory(ent, group, _startTime, _endTime, _period, tz, null);
                    groupHistories.Add(l, grouphist);
                }
            }

            var results = new List<object>();

            // Every type except DayOfWeek2 walks the period starts as tick values s. DayOfWeek2
            // takes the fixed seven-row path below.
            if (_period.Type != TimePeriodType.DayOfWeek2)
            {
                foreach (var s in _period.GetEnumerable(_startTime, _endTime, _usertz))
                {
                    dynamic exobj = new ExpandoObject();
                    results.Add(exobj);
                    DateTime tmpConvert;
                    // For Month, s is used as unspecified local ticks for both the label and the
                    // lookup key. Plain DayOfWeek throws, because day-of-week grouping is expected
                    // here only as DayOfWeek2. Every other type treats s as UTC and converts it to
                    // the user's local time.
                    switch (_period.Type)
                    {
                        case TimePeriodType.Month:
                            exobj.periodName = (new DateTime(s, DateTimeKind.Unspecified)).ToGridDateTime();
                            tmpConvert = new DateTime(s, DateTimeKind.Unspecified);
                            break;
                        case TimePeriodType.DayOfWeek:
                            throw new Exception("Shouldn't be reachable.");
                        default:
                            tmpConvert = new DateTime(s, DateTimeKind.Utc).ToUserLocal(_usertz); 
                            
                            exobj.periodName = tmpConvert.ToGridDateTime();
                            break;
                    }

                    // For each group the lookup key is tmpConvert.Ticks, or s when tmpConvert is
                    // DateTime.MinValue. For Month the two are the same tick value.
                    foreach (var groups in groupHistories)
                    {
                        var group = groups.Value;
                        if (_shouldShowTotals)
                        {
                            // A period with no entry in the history makes the indexer throw, and
                            // the catch records 0 under the same field name. The row therefore
                            // always carries the field, and WriteHtml shows the 0 as a blank cell.
                            try
                            {
                                ((IDictionary<string, object>)exobj).Add("line_" + group.LINE_GROUP_ID + "_avg", group.AvgLinesInUseByLocalTime[tmpConvert == DateTime.MinValue ? s : tmpConvert.Ticks]);
                            }
                            catch
                            {
                                ((IDictionary<string, object>)exobj).Add("line_" + group.LINE_GROUP_ID + "_avg", 0);
                            }
                        }
                        else
                        {
                            try
                            {
                                ((IDictionary<string, object>)exobj).Add("line_" + group.LINE_GROUP_ID + "_max",
                                                          group.MaxLinesInUseByLocalTime[tmpConvert == DateTime.MinValue ? s : tmpConvert.Ticks]);
                            }
                            catch
                            {
                                ((IDictionary<string, object>)exobj).Add("line_" + group.LINE_GROUP_ID + "_max", 0);
                            }
                        }

                        // The per-line loop runs to LINE_COUNT. GetColumnsInternal may declare
                        // more "_usage_" columns (see GroupMaxLines), and those extra fields are
                        // missing from the row, so WriteHtml prints them blank.
                        if (_shouldInclLines)
                        {
                            for(int i = 0; i < group.LINE_COUNT; i++)
                            {
                                // Month and DayOfWeek key the line usage by the raw period value.
                                // Other types key it by the local ticks also used for the group
                                // totals.
                                var val = 0L;
                                switch (_period.Type)
                                {
                                    case TimePeriodType.Month:
                                        val = s;
                                        break;
                                    case TimePeriodType.DayOfWeek:
                                        val = s;
                                        break;
                                    default:
                                        val = tmpConvert.Ticks;
                                        break;
                                }
                                LineUseHistory.LineUsage ue = null;
                                // When the key is absent, ue stays null and the usage written is
                                // 0.
                                var found = group.LineHistories[i].LineUsageByLocal.TryGetValue(val, out ue);
                                double avg = 0;
                                // The NPeriods check keeps the division below from dividing by
                                // zero.
                                if (ue != null && ue.NPeriods > 0)
                                {

                                    // The length of one period in ticks. Month and the default
                                    // case ask TicksInPeriod for the actual length in the user's
                                    // zone, so months of different lengths divide differently.
                                    // DayOfWeek uses a fixed 24 hours.
                                    double periodTicks = 0;
                                    switch (_period.Type)
                                    {
                                        case TimePeriodType.Month:
                                            periodTicks = (new DateTime(s, DateTimeKind.Unspecified)).TicksInPeriod(_period, _usertz);
                                            break;
                                        case TimePeriodType.DayOfWeek:
                                            var tmpMaxVal = TimeSpan.FromHours(24);
                                            periodTicks = tmpMaxVal.Ticks;
                                            break;
                                        default:
                                            periodTicks = (new DateTime(s, DateTimeKind.Utc).ToUserLocal(_usertz).TicksInPeriod(_period, _usertz)); 
                                            break;
                                    }

                                    // Fraction of the available time the line was busy, averaged
                                    // over NPeriods. Example: an hour is 36,000,000,000 ticks;
                                    // with TotalTicks 36,000,000,000 and NPeriods 2, avg = 36e9 /
                                    // (36e9 × 2) = 0.5.
                                    avg = ue.TotalTicks / (periodTicks * ue.NPeriods);
                                }
                                ((IDictionary<string, object>)exobj).Add("line_" + group.LINE_GROUP_ID + "_usage_" + (i+1), avg);
                            }
                        }
                    }
                }
            }
            else
            {
                // The seven rows are created and labelled from TimePeriod.Days first, so the loop
                // below can fill each one by its index.
                for (int i = 0; i < 7; i++)
                {
                    dynamic exobj = new ExpandoObject();
                    exobj.periodName = TimePeriod.Days[i];
                    results.Add(exobj);
                }

                foreach (var i in new[] { 0, 1, 2, 3, 4, 5, 6 })
                {
                    // The day index 0–6 is both the history lookup key and the position in
                    // results, so the rows stay in TimePeriod.Days order.
                    var dayKey = (long)i;
                    var idx = (int)dayKey;
                    foreach (var groups in groupHistories)
                    {
                        var group = groups.Value;
                        if (_shouldShowTotals)
                        {
                            try
                            {
                                ((IDictionary<string, object>)results[idx]).Add("line_" + group.LINE_GROUP_ID + "_avg", group.AvgLinesInUseByLocalTime[dayKey]);
                            }
                            catch
                            {
                                ((IDictionary<string, object>)results[idx]).Add("line_" + group.LINE_GROUP_ID + "_avg", 0);
                            }
                        }
                        else
                        {
                            try
                            {
                                ((IDictionary<string, object>)results[idx]).Add("line_" + group.LINE_GROUP_ID + "_max",
                                                                 group.MaxLinesInUseByLocalTime[dayKey]);
                            }
                            catch
                            {
                                ((IDictionary<string, object>)results[idx]).Add("line_" + group.LINE_GROUP_ID + "_max", 0);
                            }
                        }

                        if (_shouldInclLines)
                        {
                            for (int j = 0; j < group.LINE_COUNT; j++)
                            {
                                LineUseHistory.LineUsage ue = null;
                                var found = group.LineHistories[j].LineUsageByLocal.TryGetValue(dayKey, out ue);
                                double avg = 0;
                                if (ue != null && ue.NPeriods > 0)
                                {
                                    double periodTicks = 0;
                                    // Each day-of-week bucket counts as a fixed 864,000,000,000
                                    // ticks. Example: TotalTicks 432,000,000,000 over NPeriods 3
                                    // gives 432e9 / (864e9 × 3) ≈ 0.1667.
                                    var tmpMaxVal = TimeSpan.FromHours(24);
                                    periodTicks = tmpMaxVal.Ticks;

                                    avg = ue.TotalTicks / (periodTicks * ue.NPeriods);
                                }
                                ((IDictionary<string, object>)results[idx]).Add("line_" + group.LINE_GROUP_ID + "_usage_" + (j + 1), avg);
                            }
                        }
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Counts the distinct line_slot_id values recorded for the group on its server and returns
        /// the larger of that count and LINE_COUNT. Example: 5 distinct slots with LINE_COUNT 8
        /// gives 8, and 10 slots with LINE_COUNT 8 gives 10.
        /// </summary>
        public static long GroupMaxLines(LINE_GROUP group)
        {
            long val = 0;
            using (var ent = UnitTestAware.FBEntities())
            {
                // The query runs as raw Firebird SQL on the context's own connection, which must
                // be opened by hand here.
                var conn = (FbConnection)ent.Database.Connection;
                conn.Open();
                var cmd = new FbCommand("select count(*) from " +
                                                     "(select distinct line_slot_id from lines" +
                                                     " where line_group_id=@GroupId and fensatix_server_id=@FensatixId) as derived",
                                                     conn);

                // The ids are bound as parameters rather than joined into the SQL text.
                cmd.Parameters.Add("@GroupId", group.LINE_GROUP_ID);
                cmd.Parameters.Add("@FensatixId", group.FENSATIX_SERVER_ID);
                var result = cmd.ExecuteScalar();
                // A DBNull result leaves val at 0, so the result then falls back to LINE_COUNT.
                if (!(result is DBNull))
                {
                    val = (long)cmd.ExecuteScalar();
                }
            }

            val = Math.Max(val, group.LINE_COUNT);

            return val;
        }


        /// <summary>
        /// Describes the grid columns: one period column first, then, for each found group, a total
        /// column and optionally one column per line. Field names must match the keys that
        /// ExecuteInternal writes.
        /// </summary>
        protected override IEnumerable<ColumnDetail> GetColumnsInternal()
        {
            var result = new List<ColumnDetail>();

            string format;
            string dateFormatTemplate;
            // Sub-daily periods show date and time, Day and Week show the date, and Month shows
            // month and year. Every other type, day-of-week included, gets no date format.
            switch (_period.Type)
            {
                case TimePeriodType.Sec1:
                case TimePeriodType.Min1:
                case TimePeriodType.Min15:
                case TimePeriodType.Min30:
                case TimePeriodType.Hour:
                    {
                        dateFormatTemplate = "MM/dd/yyyy hh:mm tt";
                        format = "{0:" + dateFormatTemplate + "}";
                        break;
                    }
                case TimePeriodType.Day:
                case TimePeriodType.Week:
                    {
                        dateFormatTemplate = "MM/dd/yyyy";
                        format = "{0:" + dateFormatTemplate + "}";
                        break;
                    }

                case TimePeriodType.Month:
                    dateFormatTemplate = "MM/yyyy";
                    format = "{0:" + dateFormatTemplate + "}";
                    break;
                default:
                    dateFormatTemplate = string.Empty;
                    format = "{0}";
                    break;
            }

            // Only date-formatted periods get a Kendo template. Without one, WriteHtml writes the
            // period value as is rather than parsing it as a date.
            if (!string.IsNullOrEmpty(format) && !string.IsNullOrEmpty(dateFormatTemplate))
            {
                result.Add(new ColumnDetail
                {
                    field = "periodName",
                    title = GetColumnTitle("periodName"),
                    width = 200,
                    format = format,
                    template = string.Format("#= Globalize.format(periodName, \"{0}\") #", dateFormatTemplate)
                });
            }
            else
            {
                result.Add(new ColumnDetail
                {
                    @field = "periodName",
                    title = GetColumnTitle("periodName"),
                    width = 200,
                });
            }

            if (_reportSpec == null)
            {
                return result;
            }

            foreach (var i in _groupIds)
            {
                using (var ent = UnitTestAware.ExclusiveEntities())
                {
                    var group = ent.LINE_GROUP.Find(i);
                    if (group == null) continue;

                    // The site name of the group's server goes into the column title.
                    var siteId = ent.FENSATIX_SERVER.Find(group.FENSATIX_SERVER_ID).SITE_NAME;

                    // Totals render as a percent of a fraction ("p"). Maxima render as a number
                    // followed by a literal "%" ("{0:n}%").
                    var fieldName = "line_" + group.LINE_GROUP_ID + (_shouldShowTotals ? "_avg" : "_max");
                    result.Add(new ColumnDetail()
                                    {
                                        field = fieldName,
                                        width = 150,
                                        title = (_shouldShowTotals ? "Average " : "Usage ") + group.DESCRIPTION + " on " + siteId + " as a %",
                                        format = _shouldShowTotals ? "{0:p}" : "{0:n}%",
                                        template =
                                            "#= kendo.toString((" + fieldName + "), \"" + (_shouldShowTotals ? "p" : "n") +
                                            "\") #"
                                    });
                    if (_shouldInclLines)
                    {
                        // The limit comes from GroupMaxLines, which queries the database once for
                        // each group and can exceed the LINE_COUNT used when rows are built.
                        for (long k = 0, limit = GroupMaxLines(group); k < limit; k++)
                        {
                            fieldName = "line_" + group.LINE_GROUP_ID + "_usage_" + (k + 1);
                            result.Add(new ColumnDetail()
                                            {
                                                field = fieldName,
                                                width = 50,
                                                title = (k+1).ToString(),
                                                format = "{0:p}",
                                                template =
                                                    "#= kendo.toString((" + fieldName + "), \"" + "p" +
                                                    "\") #"
                                            });
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Renders the report as one XHTML document in a MemoryStream, rewound for the caller. Page
        /// orientation follows the total width of the visible columns.
        /// </summary>
        protected override Stream WriteHtml(out bool landscape, string headerQuery)
        {
            MemoryStream memStream = new MemoryStream();
            // The writer is flushed but not disposed, because disposing it would also close
            // memStream before the caller can read it.
            StreamWriter sWriter = new StreamWriter(memStream, Encoding.UTF8);

            sWriter.Write("<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Strict//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-strict.dtd\">");
            sWriter.Write("\r\n");
            sWriter.Write("<html xmlns=\"http://www.w3.org/1999/xhtml\">");
            sWriter.Write("<head>");
            sWriter.Write("<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\" />");
            sWriter.Write("<title>Lines In Use Report</title>");
            sWriter.Write("<style type=\"text/css\">");
            sWriter.Write("table.GridReport {");
            sWriter.Write("color: #222;");
            sWriter.Write("overflow:scroll;");
            sWriter.Write("width:100%");
            sWriter.Write("}");
            sWriter.Write("</style>");
            sWriter.Write("</head>");
            sWriter.Write("<body>");

            sWriter.Write(headerQuery);

            sWriter.Write("<table class=\"GridReport\" border=\"1\" cellspacing=\"0\" cellpadding=\"3\">");
            var allColumns = GetColumns();
            Int32 totalTableWidth = 0;
            sWriter.Write("<colgroup>");
            sWriter.WriteLine();
            foreach (ColumnDetail column in allColumns)
            {
                if (!column.hidden)
                {
                    switch (column.format)
                    {
                        default:
                            sWriter.Write("<col style=\"width:{0}px;\" />", column.width);
                            break;
                    }
                    sWriter.WriteLine();
                    totalTableWidth += column.width;
                }
            }
            sWriter.Write("</colgroup>");
            sWriter.WriteLine();

            // Landscape is chosen when the visible widths add up past 1000 pixels. Example: period
            // 200 + two groups × (150 + 10 lines × 50) = 1500 gives landscape, while 200 + 2 × 150
            // = 500 gives portrait.
            if (totalTableWidth <= 1000) { landscape = false; }
            else { landscape = true; }

            sWriter.Write("<thead>");
            sWriter.Write("<tr>");
            foreach (ColumnDetail column in allColumns)
            {
                if (!column.hidden)
                {
                    // Field names and titles are HTML-encoded because titles include group
                    // descriptions and site names read from the database.
                    sWriter.Write("<th data-field=\"{0}\" data-title=\"{1}\">{1}</th>", WebUtility.HtmlEncode(column.field), WebUtility.HtmlEncode(column.title));
                    sWriter.WriteLine();
                }
            }
            sWriter.Write("</tr>");
            sWriter.Write("</thead>");
            sWriter.Write("<tbody>");
            try
            {
                // Any exception while rows are built or written is reported inside the table body,
                // and the closing tags below are still written, so the stream always holds a whole
                // document.
                var results = Execute();
                foreach (dynamic r in results)
                {
                    sWriter.Write("<tr>");
                    IDictionary<string, object> row = (ExpandoObject)r;
                    foreach (ColumnDetail column in allColumns)
                    {
                        if (!column.hidden)
                        {
                            if (!String.IsNullOrEmpty(column.template))
                            {
                                if (column.template.Contains("#=") && column.field == "periodName")
                                {
                                    // The period column with a "#=" template is read as a date
                                    // string here, before the numeric branch. Value columns carry
                                    // "#=" templates too and go on to the numeric branch.
                                    var dt = DateTime.Parse((string)row[column.field]);
                                    // A format that already holds a "{0:...}" placeholder is used
                                    // as a composite format as it stands, for example
                                    // "{0:MM/yyyy}".
                                    if (column.format.Contains("{0:"))
                                    {
                                        sWriter.Write("<td>" + column.format + "</td>", dt);
                                    } 
                                    else
                                    {
                                        sWriter.Write("<td>{0:" + column.format + "}</td>", dt);
                                    }
                                   
                                    continue;
                                }
                            }
                            // Day-of-week labels are plain day names from TimePeriod.Days. They
                            // have no template, so they are written unformatted here.
                            if (_period.Type == TimePeriodType.DayOfWeek || _period.Type == TimePeriodType.DayOfWeek2)
                            {
                                if (column.field == "periodName")
                                {
                                    sWriter.Write("<td>{0}</td>", row[column.field]);
                                    continue;
                                }
                            }
                            // A field missing from the row, such as a "_usage_" column past
                            // LINE_COUNT, produces an empty cell.
                            if (row.ContainsKey(column.field))
                            {
                                var rslt = Convert.ToDouble(row[column.field]);

                                // A zero value is printed as an empty cell, so zero usage and a
                                // period with no history look the same.
                                if (rslt != 0)
                                {
                                    sWriter.Write("<td>" + column.format + "</td>", (row[column.field]));
                                }
                                else
                                {
                                    sWriter.Write("<td>{0}</td>", "");
                                }
                            }
                            else
                            {
                                sWriter.Write("<td>{0}</td>", "");
                            }
                        }
                    }
                    sWriter.Write("</tr>");
                    sWriter.WriteLine();
                }
            }
            catch (Exception ex)
            {
                sWriter.WriteLine("Something unexpected happened! \n" + ex.Message + "/n");
            }

            sWriter.Write("</tbody>");
            sWriter.Write("</table>");
            sWriter.Write("</body>");
            sWriter.Write("</html>");
            
            sWriter.Flush();

            // Rewinding the stream lets the caller read the document from its first byte.
            memStream.Position = 0;

            return memStream;
        }

        /// <summary>
        /// Titles the period column by the grouping: DayOfWeek, Week, Month, or Date for all other
        /// types. Every other field name is returned unchanged as its own title.
        /// </summary>
        protected override string GetColumnTitle(string fieldName)
        {
            switch (fieldName)
            {
                case "periodName":
                    {
                        if (_period.Type == TimePeriodType.DayOfWeek || _period.Type == TimePeriodType.DayOfWeek2)
                        {
                            return @"DayOfWeek";
                        }
                        else if (_period.Type == TimePeriodType.Week)
                        {
                            return @"Week";
                        }
                        else if (_period.Type == TimePeriodType.Month)
                        {
                            return @"Month";
                        }

                        return @"Date";
                    }
            }

            return fieldName;
        }
    }
}
