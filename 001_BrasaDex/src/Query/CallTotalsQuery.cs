/*
 * Builds a call-totals report that counts calls per time bucket and call scope and returns them as
 * grid rows, together with matching column definitions. The constructor fixes the reporting window
 * from the report spec. ExecuteInternal converts that window to UTC and fills temporary tables
 * inside one Firebird transaction. It then reads the totals back through ReportReader, re-buckets
 * each timestamp by GROUP_BY in the server time zone, and pivots the counts by scope into one
 * ExpandoObject per bucket. GetFilters rewrites the spec's WHERE filters, while GetColumnsInternal
 * and GetColumnTitle describe the same row keys for the grid.
 */
using BrasaDex.DataAccess;
using MelbeRa;
using static BrasaDex.Query.FilterQueryBuilder;
using System.Collections.Generic;
using System.Linq;
using System.Dynamic;
using System;
using BrasaDex.BusinessLogic;
using FirebirdSql.Data.FirebirdClient;
using System.Data;
using System.Data.Entity;
using BrasaDex.Query;
using System.Data.Common;

namespace BrasaDex.Query
{
    /// <summary>
    /// The window (_startTime, _endTime) is set once in the constructor and read on each execution.
    /// ExecuteInternal and GetColumnsInternal both branch on GROUP_BY being "Hour", "Date" or
    /// "Month". Any other value keeps exact timestamps in the rows and falls back to the
    /// hour-and-minute format in the columns.
    /// </summary>
    public class CallTotalsQuery : BaseQuery
    {
        // Row keys of the totals (as ExecuteInternal writes them), their formats and templates.
        private const string FIELD_HOUR = "Hour";
        private const string FIELD_CNT_REC = "CALL_SCOPE_REC";
        private const string FIELD_CNT_INT = "CALL_SCOPE_INT";
        private const string FIELD_CNT_OUT = "CALL_SCOPE_OUT";
        private const string FIELD_DIRECTION = "DIRECTION";
        private const string FIELD_STATE_QUEUED = "STATE_QUEUED";
        /// <summary>
        /// .NET composite format strings for the Hour column, one per grouping; hh with tt gives a
        /// 12-hour clock with an AM/PM marker.
        /// </summary>
        private const string FORMAT_HOUR_DATE = "{0:MM/dd/yyyy hh:mm tt}";
        private const string FORMAT_DATE = "{0:MM/dd/yyyy}";
        private const string FORMAT_MONTH = "{0:MM/yyyy}";
        /// <summary>
        /// Pieces of a Kendo UI template. TEMPLATE_HOUR, then the field name, then one of the *_END
        /// parts yields, for field Hour with Date grouping, "#=
        /// kendo.toString(kendo.parseDate(Hour), 'MM/dd/yyyy') #", which parses the cell value and
        /// reprints it in the grouping's format.
        /// </summary>
        private const string TEMPLATE_HOUR = "#= kendo.toString(kendo.parseDate(";
        private const string TEMPLATE_HOUR_END = "), 'MM/dd/yyyy hh:mm tt') #";
        private const string TEMPLATE_DATE_END = "), 'MM/dd/yyyy') #";
        private const string TEMPLATE_MONTH_END = "), 'MM/yyyy') #";

        /// <summary>
        /// With a null spec nothing is computed here, and ExecuteInternal returns an empty list for
        /// a null spec anyway.
        /// </summary>
        public CallTotalsQuery(REPORT reportSpec) : base(reportSpec)
        {
            if (reportSpec != null)
            {
                // USER_ID is read with .Value, so a spec without a user id throws here. The same
                // id is passed to GetInterval and later to the UTC and server time-zone
                // conversions.
                var utime = _reportSpec.USER_ID.Value;
                var range = DateTimeExtensions.GetInterval(_reportSpec.INTERVAL, DateTimeExtensions.MinDateFrom.call, utime);
                _startTime = range.Start;
                _endTime = range.End;
            }
        }

        /// <summary>
        /// Assembles the statement that ExecuteInternal runs through ReportReader: a call to
        /// REPORT_CALL_TOTALS whose argument list ends with a SELECT over REPORT_CALL_TOTALS_TEMP.
        /// That temp table must therefore already be filled in the same transaction. The out
        /// dictionary is always returned empty.
        /// </summary>
        private string ConstructEngineQueryString(out Dictionary<string, object> qp)
        {
            qp = new Dictionary<string, object>
            {                
            };

            string sql = null;

            var part1 =
                        @"call REPORT_CALL_TOTALS(
                                START_TIME => @StartTime1, 
                                END_TIME => @EndTime1, 
                        ";
            var part2 =
                        @"  SELECT BY_OPTION, DIRECTION, STATE, CALL_SCOPE
                            FROM REPORT_CALL_TOTALS_TEMP
                        ";
            var partTail = string.Empty;
            var part3 =
                        @"));";

            // The parts are joined with newlines; partTail is empty, so it adds only a blank line
            // before the closing "));".
            sql = part1 + Environment.NewLine + part2 + Environment.NewLine;
            sql = sql + partTail + Environment.NewLine;
            sql += part3;

            return sql;
        }

        /// <summary>
        /// Returns an empty list when WHERE_STRING is null or empty; otherwise the parsed filters
        /// are rewritten in place before InsertCallIDIntoFilteredCallsTemp receives them.
        /// </summary>
        protected IEnumerable<Filter> GetFilters()
        {
            var filters = new List<Filter>();

            if (!string.IsNullOrEmpty(_reportSpec.WHERE_STRING))
            {
                filters = FilterQueryBuilder.GetFilterQuery(_reportSpec, true);

                // Both passes mutate the same Filter objects: the first renames the STATE field to
                // CALL_SCOPE, and the second turns LIKE and NOT LIKE into CONTAINING forms with
                // quoted values.
                ReplaceFilterListWithAQueryableFieldName(filters);
                WrapBadOpsWithAQueryableOp(filters);
            }            

            return filters;
        }

        /// <summary>
        /// Produces one row per time bucket with counts per scope. The three Insert steps and the
        /// final read share one connection and one transaction, so the temp tables are filled
        /// before the REPORT_CALL_TOTALS call reads them.
        /// </summary>
        protected override IEnumerable<object> ExecuteInternal()
        {
            // Without a spec or a SELECT_STRING, no database work is done and the grid gets an
            // empty list.
            if (_reportSpec == null || string.IsNullOrEmpty(_reportSpec.SELECT_STRING))
                return new List<object>();

            var groupBy = _reportSpec.GROUP_BY;
            var filters = GetFilters();

            //run the query

            var result = new List<dynamic>();

            using (var db = BrasaDex.DataAccess.UnitTestAware.FBEntities())
            {
                // If the context factory yields null, the method returns the empty result list.
                if (db != null)
                {
                    // The window is converted to UTC for the requesting user before it goes to the
                    // range insert.
                    var qp = new Dictionary<string, object>
                    {
                       { "@StartTime", TimeZoneHelper.ToUTC(_startTime, Convert.ToInt64(_reportSpec.USER_ID)) },
                       { "@EndTime", TimeZoneHelper.ToUTC(_endTime, Convert.ToInt64(_reportSpec.USER_ID)) },
                    };

                    // The connection is opened explicitly because BeginTransaction on an ADO.NET
                    // connection needs an open connection; the cast requires the Firebird
                    // provider.
                    db.Database.Connection.Open();
                    var trans = (FbTransaction)db.Database.Connection.BeginTransaction();

                    //stored procedure: calcTmp
                    //1) calc totals based on date range
                    InsertCallsInRangeToTemp(trans, qp);

                    //2) calc call states based on date range
                    InsertCallStatesInRangeToTemp(trans);

                    //3) get matching callids based on filter selection
                    InsertCallIDIntoFilteredCallsTemp(trans, filters);

                    //query: execSP
                    var queryPrams = new Dictionary<string, object>();
                    var orignalSqlString = ConstructEngineQueryString(out queryPrams);

                    // This server time zone turns the UTC timestamps read back into local times
                    // before bucketing.
                    TimeZoneInfo serverTZ = TimeZoneHelper.FensatixServerTZ(Convert.ToInt64(_reportSpec.USER_ID));

                    //column headings
                    string[] colheadings = null;
                    // Scope descriptions, read through a separate context and sorted by
                    // DESCRIPTION, become the matrix column headings.
                    using (var fensatixConn = BrasaDex.DataAccess.UnitTestAware.FBEntities())
                    {
                        colheadings =
                            fensatixConn.SCOPE
                                .OrderBy(it => it.DESCRIPTION)
                                .Select(it => it.DESCRIPTION)
                                .ToArray();
                    }

                    var report = new ResizeableMatrix<dynamic, dynamic, dynamic>();

                    report.ColumnHeadings = colheadings;

                    var rawdata = new List<dynamic>();

                    // Each record yields one raw entry. Column 0 is cast to DateTime and treated
                    // as UTC, and column 1 is cast to string as the scope key, so a DBNull in
                    // either throws.
                    using (var dr = ReportReader(orignalSqlString, queryPrams, trans))
                    {
                        while (dr.Read())
                        {
                            var hour = dr[0];
                            var scope = dr[1];

                            var plainTimeZoneHour = TimeZoneInfo.ConvertTimeFromUtc((DateTime)hour, serverTZ);

                            DateTime normalizedHour;
                            // Truncates the server-local time to the bucket start. A time of 14:37
                            // becomes 14:00 for Hour, midnight of that day for Date, and midnight
                            // on the first of the month for Month. Any other GROUP_BY keeps the
                            // exact timestamp, so each distinct time becomes its own bucket.
                            if (groupBy == "Hour")
                            {
                                normalizedHour = new DateTime(plainTimeZoneHour.Year, plainTimeZoneHour.Month,
                         plainTimeZoneHour.Day, plainTimeZoneHour.Hour, 0, 0);
                            }
                            else if (groupBy == "Date")
                            {
                                normalizedHour = new DateTime(plainTimeZoneHour.Year, plainTimeZoneHour.Month,
                                                           plainTimeZoneHour.Day);
                            }
                            else if (groupBy == "Month")
                            {
                                normalizedHour = new DateTime(plainTimeZoneHour.Year, plainTimeZoneHour.Month,
                                                           1);
                            }
                            else
                                normalizedHour = plainTimeZoneHour;


                            // The scope sits in a nested anonymous object; its Key is what the
                            // GroupBy below reads.
                            rawdata.Add(
                                new
                                {
                                    Key = normalizedHour,
                                    CALL_SCOPE = new { Key = (string)scope }
                                });
                        }
                    }

                    // Counts rows per bucket and scope, sorted by bucket then scope. With Hour
                    // grouping, rows at 14:05 and 14:40 in scope X and one at 15:10 in scope X
                    // give (14:00, X, 2) and (15:00, X, 1).
                    var groupedByHourAndScope =
                           rawdata
                           .GroupBy(it => new { it.Key, CALL_SCOPE = it.CALL_SCOPE.Key })
                           .OrderBy(it => it.Key.Key)
                           .ThenBy(it => it.Key.CALL_SCOPE);

                    var pivotTabledGroupedByHourAndScope =
                            groupedByHourAndScope
                            .Select(it => new { Key = it.Key.Key, CALL_SCOPE = it.Key.CALL_SCOPE, Count = it.Count() });

                    foreach (var g in pivotTabledGroupedByHourAndScope)
                    {
                        // The count is stored as Item1 of a tuple whose Item2 is always 0; only
                        // Item1 is read back below.
                        report.AddColumnValue(g.Key, g.CALL_SCOPE, Tuple.Create(g.Count, (int)0));
                    }

                    report.AddTotalsColumn();

                    // RowHeadings hold the bucket keys, and ValueArray is indexed [row, column] in
                    // the same row order.
                    var hoursFound = report.RowHeadings;
                    var data = report.ValueArray;
                    //[hour, call_scope]

                    for (int i = 0; i < hoursFound.Length; ++i)
                    {
                        dynamic row = new System.Dynamic.ExpandoObject();

                        // A DateTime key is formatted by ToGridDateTime; any other key falls back
                        // to ToString.
                        if (hoursFound[i] is DateTime)
                        {
                            DateTime hour = (DateTime)hoursFound[i];
                            row.Hour = hour.ToGridDateTime();
                        }
                        else
                            row.Hour = hoursFound[i].ToString();

                        // Missing cells stay 0. The first four matrix columns are read in order
                        // and written as CALL_SCOPE_REC, CALL_SCOPE_INT, CALL_SCOPE_OUT and
                        // DIRECTION, and each non-null cell must be a Tuple<int, int> or the cast
                        // throws.
                        long call_scope_rec = 0, call_scope_int = 0, call_scope_out = 0, direction = 0;

                        if (data[i, 0] != null)
                            call_scope_rec = (long)((Tuple<int, int>)data[i, 0]).Item1;
                        if (data[i, 1] != null)
                            call_scope_int = (long)((Tuple<int, int>)data[i, 1]).Item1;
                        if (data[i, 2] != null)
                            call_scope_out = (long)((Tuple<int, int>)data[i, 2]).Item1;
                        if (data[i, 3] != null)
                            direction = (long)((Tuple<int, int>)data[i, 3]).Item1;


                        // These property names are the row keys that GetColumnsInternal uses as
                        // field names.
                        row.CALL_SCOPE_REC = call_scope_rec;
                        row.CALL_SCOPE_INT = call_scope_int;
                        row.CALL_SCOPE_OUT = call_scope_out;
                        row.DIRECTION = direction;

                        result.Add(row);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Only an exact, case-sensitive "STATE" is renamed; other fields pass through unchanged.
        /// </summary>
        private void ReplaceFilterListWithAQueryableFieldName(List<Filter> filters)
        {
            foreach (var filter in filters)
            {
                if (filter.Where == "STATE")
                    filter.Where = "CALL_SCOPE";
            }
        }

        /// <summary>
        /// Op is lower-cased for the comparison, so a null Op throws, and Value must be a string or
        /// null for the casts to succeed.
        /// </summary>
        private void WrapBadOpsWithAQueryableOp(List<Filter> filters)
        {
            foreach (var filter in filters)
            {
                if (filter.Op.ToLower() == FilterOperators.Like.ToLower())
                {
                    filter.Op = "CONTAINING";
                    // Single quotes are doubled and the whole value is wrapped in quotes, so it's
                    // becomes 'it''s'; a null or empty value becomes the literal ''.
                    filter.Value = string.IsNullOrEmpty((string)filter.Value) ? "''" : "'" + ((string)filter.Value).Replace("'", "''") + "'";
                }
                else if (filter.Op.ToLower() == FilterOperators.NotLike.ToLower())
                {
                    filter.Op = "NOT CONTAINING";
                    filter.Value = string.IsNullOrEmpty((string)filter.Value) ? "''" : "'" + ((string)filter.Value).Replace("'", "''") + "'";
                }
            }
        }

        /// <summary>
        /// Without a spec, a fixed default column set is returned. With one, columns follow
        /// SELECT_STRING order, split on commas without trimming, so "Hour, CALL_SCOPE_REC" yields
        /// the field " CALL_SCOPE_REC" with its leading space.
        /// </summary>
        protected override IEnumerable<ColumnDetail> GetColumnsInternal()
        {
            var columns = new List<ColumnDetail>();

            string[] splits;

            if (_reportSpec != null)
            {
                splits = (_reportSpec.SELECT_STRING != null) ? _reportSpec.SELECT_STRING.Split(',') : new string[0];

                foreach (var split in splits)
                {
                    if (split == FIELD_HOUR)
                    {
                        ColumnDetail column = new ColumnDetail();
                        // Picks the format and Kendo template for the grouping. An unrecognised
                        // GROUP_BY uses the hourly format, matching the exact timestamps
                        // ExecuteInternal keeps in that case.
                        if (_reportSpec.GROUP_BY == "Hour")
                        {
                            column.format = FORMAT_HOUR_DATE;
                            column.template = TEMPLATE_HOUR + split + TEMPLATE_HOUR_END;
                        }
                        else if (_reportSpec.GROUP_BY == "Date")
                        {
                            column.format = FORMAT_DATE;
                            column.template = TEMPLATE_HOUR + split + TEMPLATE_DATE_END;
                        }
                        else if (_reportSpec.GROUP_BY == "Month")
                        {
                            column.format = FORMAT_MONTH;
                            column.template = TEMPLATE_HOUR + split + TEMPLATE_MONTH_END;
                        }
                        else {
                            column.format = FORMAT_HOUR_DATE;
                            column.template = TEMPLATE_HOUR + split + TEMPLATE_HOUR_END;
                        }
                        column.field = split;
                        // The Hour column is 200 wide; every other column is 100.
                        column.width = 200;
                        column.title = GetColumnTitle(split);
                        columns.Add(column);
                    }
                    else
                    {
                        // Keeps STATE_QUEUED last: once it has been added, later fields are
                        // inserted before it, so "Hour,STATE_QUEUED,CALL_SCOPE_REC" yields Hour,
                        // CALL_SCOPE_REC, STATE_QUEUED.
                        var  index = columns.FindIndex(p => p.field.Equals(FIELD_STATE_QUEUED));

                        if (index == -1)
                        {
                            columns.Add(new ColumnDetail() { field = split, title = GetColumnTitle(split), width = 100 });
                        }
                        else
                        {
                            columns.Insert(index, new ColumnDetail() { field = split, title = GetColumnTitle(split), width = 100 });
                        }
                    }
                }


            }
            else
            {
                //No Select String going the default
                columns.Add(new ColumnDetail() { field = FIELD_HOUR, title = GetColumnTitle(FIELD_HOUR), width = 100 });
                columns.Add(new ColumnDetail() { field = FIELD_CNT_REC, title = GetColumnTitle(FIELD_CNT_REC), width = 100 });
                columns.Add(new ColumnDetail() { field = FIELD_CNT_INT, title = GetColumnTitle(FIELD_CNT_INT), width = 100 });
                columns.Add(new ColumnDetail() { field = FIELD_CNT_OUT, title = GetColumnTitle(FIELD_CNT_OUT), width = 100 });
                columns.Add(new ColumnDetail() { field = FIELD_DIRECTION, title = GetColumnTitle(FIELD_DIRECTION), width = 100 });
                columns.Add(new ColumnDetail() { field = FIELD_STATE_QUEUED, title = GetColumnTitle(FIELD_STATE_QUEUED), width = 100 });
            }

            return columns;
        }

        /// <summary>
        /// Maps the known row keys to localized resource strings; only the Hour title reads
        /// _reportSpec.GROUP_BY.
        /// </summary>
        protected override string GetColumnTitle(string fieldName)
        {
            switch (fieldName)
            {
                case FIELD_CNT_REC:
                    return Resources.Resources.Incoming;
                case FIELD_CNT_INT:
                    return Resources.Resources.Internal;
                case FIELD_CNT_OUT:
                    return Resources.Resources.Outgoing;
                case FIELD_DIRECTION:
                    return Resources.Resources.Total;
                case FIELD_STATE_QUEUED:
                    return Resources.Resources.Queued;
                case FIELD_HOUR:
                    if (_reportSpec.GROUP_BY == "Hour")
                        return Resources.Resources.Hour;
                    else if (_reportSpec.GROUP_BY == "Date")
                        return Resources.Resources.Date;
                    else if (_reportSpec.GROUP_BY == "Month")
                        return Resources.Resources.Month;
                    else
                        return Resources.Resources.Hour_Month_Date;
                // Unknown fields are titled with their own name.
                default:
                    return fieldName;
            }
        }
    }
}
