/*
 * Runs a report query at most once, caches its rows and columns, and renders them as CSV, as an
 * HTML page, or as a PDF made from that HTML by an external converter process. Subclasses supply
 * the data through ExecuteInternal and GetColumnsInternal; Execute and GetColumns call them lazily
 * and keep the results in _result and _columns, so all writers share one execution. Every writer
 * prints a header built from the report's ReportView, taken from _reportView or fetched through
 * ReportViewQuery. The class also holds Firebird helpers that open readers, fill the
 * FilteredCallSourceTemp and FilteredCalls tables inside a caller's transaction, and turn
 * FilterQueryBuilder filters into SQL conditions. InsertCallIDIntoFilteredCallsTemp clears and
 * refills the shared _spanIds set, and its size becomes the row limit of the final insert.
 */
using MelbeRa;
using BrasaDex.BusinessLogic;
using BrasaDex.DataAccess;
using BrasaDex.Model;
using FirebirdSql.Data.FirebirdClient;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace BrasaDex.Query
{
    public abstract partial class BaseQuery: IQuery
    {
        /// <summary>
        /// Inline style block that WriteHtml places in the head of every page; it collapses table
        /// borders, shades even rows and left-aligns the first column.
        /// </summary>
        protected const string _htmlTableCSS = "<style> body { font-family: 'Roboto', sans-serif; font-size: 14px; color: #000; } table { border-collapse: collapse; text-align: center; border: 1px solid #dddddd; width: 100%; } th { background: #E0E0E0; color: #333; } tr:nth-child(even) { background-color: #F5F5F5; } td, th { padding-bottom: 5px; padding-top: 5px; } td:first-child, th:first-child { padding-left: 5px; text-align: left; } </style> ";
        
        /// <summary>
        /// Cache for GetColumns; null means the subclass has not been asked yet.
        /// </summary>
        protected IEnumerable<ColumnDetail> _columns;
        protected DateTime _endTime;
        protected TimePeriod _period;
        /// <summary>
        /// Report row that drives names, type lookup and logging; Execute, LogReportElmah and
        /// WriteHTMLFile dereference it directly, so they need a non-null spec even though the
        /// constructors accept null.
        /// </summary>
        protected REPORT _reportSpec;
        /// <summary>
        /// Optional view passed in by the second constructor; when null, the writers and
        /// LogReportElmah fetch one through ReportViewQuery.GetReportView.
        /// </summary>
        protected ReportView _reportView;
        /// <summary>
        /// Cache for Execute; null until the first run. Entries may be Exception objects, which
        /// ContainsExecError and the WriteAllErrors helpers look for.
        /// </summary>
        protected IEnumerable<Object> _result;
        protected DateTime _startTime;
        /// <summary>
        /// Time zone resolved from the report's USER_ID at construction; it stays null when the
        /// spec or its USER_ID is null.
        /// </summary>
        protected TimeZoneInfo _usertz;

        /// <summary>
        /// Each subclass supplies the display title for a result field name.
        /// </summary>
        protected abstract string GetColumnTitle(string fieldName);

        /// <summary>
        /// Markers for the span conditions built by InsertCallIDIntoFilteredCallsTemp.
        /// SetTmpCallSpan adds the running rowCount, which grows by one per filter, and the two
        /// span generators add fixed values, so the count is one per filter plus one per span
        /// statement. Being a set, a repeated marker is counted once.
        /// </summary>
        private readonly HashSet<int> _spanIds = new HashSet<int>();

        readonly string SelectPartitionIdsSQL = "/* temp values */SELECT FIRST @maxReportRows PARTITION_T.PARTITION_ID FROM PARTITION_TYPE PARTITION_T WHERE FIRST @maxReportRows PARTITION_T.PARTITION_ID IN ({0});";
        /// <summary>
        /// {0} takes a CALL column expression. The ? placeholders are positional: partition list,
        /// column values, then inclusive start and end time.
        /// </summary>
        readonly string InsertSpanCallsInRangeSQL = "/* temp values */INSERT INTO FilteredCallSourceTemp (CALL_ID, START_TIME) SELECT DISTINCT CALL.CALL_ID, CALL_TABLE.START_TIME FROM CALL JOIN CALL_TABLE ON (CALL.CALL_TABLE_ID = CALL_TABLE.CALL_TABLE_ID) WHERE CALL.PARTITION_ID IN (?) AND CALL.{0} IN (?) AND CALL_TABLE.START_TIME >= ? AND CALL_TABLE.START_TIME <= ?";
        /// <summary>
        /// Same insert as InsertSpanCallsInRangeSQL without the column condition: partition list,
        /// then inclusive start and end time.
        /// </summary>
        readonly string InsertNameSpanCallsInRangeSQL = "/* temp values */INSERT INTO FilteredCallSourceTemp (CALL_ID, START_TIME) SELECT DISTINCT CALL.CALL_ID, CALL_TABLE.START_TIME FROM CALL JOIN CALL_TABLE ON (CALL.CALL_TABLE_ID = CALL_TABLE.CALL_TABLE_ID) WHERE CALL.PARTITION_ID IN (?) AND CALL_TABLE.START_TIME >= ? AND CALL_TABLE.START_TIME <= ?";

        /// <summary>
        /// Stores the spec and resets both caches so the first Execute and GetColumns call reach
        /// the subclass; the user's time zone is looked up only when a USER_ID is present.
        /// </summary>
        public BaseQuery(REPORT reportSpec)
        {
            _reportSpec = reportSpec;
            _columns = null;
            _result = null;

            if (reportSpec != null)
            {
                if (reportSpec.USER_ID.HasValue)
                {
                    _usertz = TimeZoneHelper.FensatixServerTZ(reportSpec.USER_ID.Value);
                }
            }            
        }

        /// <summary>
        /// Same as the single-argument constructor, but also keeps a ready view so the writers and
        /// logging skip the ReportViewQuery lookup.
        /// </summary>
        public BaseQuery(REPORT reportSpec, ReportView reportView)
        {
            _reportSpec = reportSpec;
            _reportView = reportView;
            _columns = null;
            _result = null;

            if (reportSpec != null)
            {
                if (reportSpec.USER_ID.HasValue)
                {
                    _usertz = TimeZoneHelper.FensatixServerTZ(reportSpec.USER_ID.Value);
                }
            }                        
        }

        /// <summary>
        /// Copies each distinct call whose partition is in the list and whose CALL_TABLE start time
        /// lies in the inclusive range into FilteredCallSourceTemp; the three ? values come from
        /// InsertCallsInRangeToTemp in dictionary order.
        /// </summary>
        private static readonly string InsertCallsInRangeSQL = @"INSERT INTO FilteredCallSourceTemp (CALL_ID, START_TIME)
SELECT DISTINCT CALL.CALL_ID, CALL_TABLE.START_TIME
FROM CALL
JOIN CALL_TABLE ON (CALL.CALL_TABLE_ID = CALL_TABLE.CALL_TABLE_ID)
WHERE CALL.PARTITION_ID IN (?) AND CALL_TABLE.START_TIME >= ? AND CALL_TABLE.START_TIME <= ?";
        /// <summary>
        /// Has no WHERE clause, so every agent call state that has a DICT_AGENT_STATE row is
        /// copied, with its STATE_TIME standing in as START_TIME; it takes no parameters.
        /// </summary>
        private static readonly string InsertCallStatesInRangeSQL = @"/* temp values */ INSERT INTO FilteredCallSourceTemp (CALL_ID, START_TIME)
SELECT DISTINCT AGENT_CALL_STATE.CALL_ID, AGENT_CALL_STATE.STATE_TIME
FROM AGENT_CALL_STATE
JOIN DICT_AGENT_STATE ON (DICT_AGENT_STATE.DICT_AGENT_STATE_ID = AGENT_CALL_STATE.DICT_AGENT_STATE_ID)";
        private static readonly string InsertFilteredCallsSQL = @"/* TEMP FinalFilteredCalls */
INSERT INTO FilteredCalls (CALL_ID)
SELECT FilteredCallSourceTemp.CALL_ID
FROM FilteredCallSourceTemp
ORDER BY START_TIME DESC ROWS @rowCount;";

        /// <summary>
        /// Compares the exact runtime type, so an instance of a class derived from Exception does
        /// not count; a null result throws from LINQ.
        /// </summary>
        public bool ContainsExecError(IEnumerable<Object> result) => (result.Where(x => x.GetType() == typeof(Exception)).Count() > 0);

        /// <summary>
        /// Runs the subclass query only when nothing is cached, so repeated calls, including those
        /// made by each writer, return the same list. Logging through LogReportElmah happens on
        /// every call, cached or not.
        /// </summary>
        public IEnumerable<Object> Execute()
        {
            // The type description is used only in the start and end log lines; FirstOrDefault
            // yields null when no REPORT_TYPE row matches, for example a custom report with type
            // id 0.
            var type = UnitTestAware.FBEntities().REPORT_TYPE.Where(t => t.REPORT_TYPE_ID == _reportSpec.REPORT_TYPE_ID).Select(_ => _.DESCRIPTION).FirstOrDefault();
            
            // An empty list from ExecuteInternal is non-null and is cached like any other result.
            if (_result == null)
            {
                ErrorLog.LogInfo("Start {0} query execution at {1} {2}", type, DateTime.Now, DateTime.UtcNow);
                _result = this.ExecuteInternal();
                ErrorLog.LogInfo("End {0} query execution at {1} {2}", type, DateTime.Now, DateTime.UtcNow);
            }

            LogReportElmah();

            return _result;
        }

        /// <summary>
        /// Lazily asks the subclass for its columns once; an empty list is cached too.
        /// </summary>
        public IEnumerable<ColumnDetail> GetColumns()
        {
            if (_columns == null)
            {
                _columns = this.GetColumnsInternal();
            }

            return _columns;
        }

        /// <summary>
        /// Writes the header lines (type name, report name, view details, a blank line), then a
        /// title row and one line per result row, every cell in double quotes. Returns the report
        /// name if set, otherwise the type's real name when the type id is non-zero, otherwise the
        /// class name. The writer is flushed but left open for the caller.
        /// </summary>
        public virtual string WriteCSV(StreamWriter writer)
        {
            String name = GetType().Name;

            if (_reportSpec != null)
            {
                if (_reportSpec.REPORT_TYPE_ID != 0)
                {
                    // This name is overwritten below when REPORT_NAME is set, so the report name
                    // wins in the returned value.
                    name = BaseQueryString.GetTypeRealName(_reportSpec.REPORT_TYPE_ID);

                    writer.Write("\"{0}\"", name);
                    writer.Write(writer.NewLine);
                }

                if (_reportSpec.REPORT_NAME != null)
                {
                    name = _reportSpec.REPORT_NAME;

                    writer.Write("\"{0}\"", name);
                    writer.Write(writer.NewLine);
                }

                // The empty view is only a default; it is replaced by the stored view or by one
                // fetched for the spec.
                ReportView reportView = new ReportView();
                if (_reportView != null) reportView = _reportView;
                else reportView = ReportViewQuery.GetReportView(_reportSpec);

                String queryDetailCSV = BaseQueryString.BuildQueryDetailCSV(reportView);
                writer.Write(queryDetailCSV);
                writer.Write(writer.NewLine);
                writer.Write(writer.NewLine);
            }

            // Anything thrown by Execute, GetColumns or a cell conversion ends the data part with
            // one ERROR line, after whatever rows were already written.
            try
            {
                IEnumerable<Object> result = Execute();
                IEnumerable<ColumnDetail> columns = GetColumns();

                bool first = true;

                // Hidden columns are skipped here and in every data row so cells stay under their
                // titles; the first flag keeps a comma off the start of the line.
                foreach (ColumnDetail column in columns)
                {
                    if (!column.hidden)
                    {
                        if (first)
                        {
                            // Embedded quotes are doubled as CSV requires, e.g. the title Avg "x"
                            // becomes "Avg ""x""".
                            writer.Write("\"{0}\"", column.title.Replace("\"", "\"\""));
                            first = false;
                        }
                        else
                        {
                            writer.Write(",\"{0}\"", column.title.Replace("\"", "\"\""));
                        }
                    }
                }
                writer.Write(writer.NewLine);

                // Each row has to be an ExpandoObject; any other type fails the assignment below
                // and lands in the ERROR line.
                foreach (dynamic row in result)
                {
                    ExpandoObject expando = row;
                    IDictionary<String, Object> set = expando;

                    first = true;

                    foreach (ColumnDetail column in columns)
                    {
                        if (!column.hidden)
                        {
                            if (first)
                            {
                                first = false;
                            }
                            else
                            {
                                writer.Write(",");
                            }

                            // For date template columns the stored value must be a string
                            // DateTime.Parse accepts; it is rewritten with the default DateTime
                            // format of the current culture. A missing field here throws
                            // KeyNotFoundException rather than writing an empty cell.
                            if (!String.IsNullOrEmpty(column.template) && column.template.Contains("date"))
                            {
                                DateTime time = DateTime.Parse((String)set[column.field]);

                                writer.Write("\"{0}\"", time);
                            }
                            else if(set.ContainsKey(column.field))
                            {
                                // A field that is present but null throws on ToString and ends the
                                // output with the ERROR line.
                                writer.Write("\"{0}\"", set[column.field].ToString().Replace("\"", "\"\""));
                            }
                            else
                            {
                                // A field absent from the row still gets an empty quoted cell so
                                // the column count stays fixed.
                                writer.Write("\"\"");
                            }
                        }
                    }

                    writer.Write(writer.NewLine);
                }
            }
            catch (Exception ex)
            {
                // The error is written as a two-cell row so spreadsheet tools still read it as
                // CSV.
                writer.WriteLine("\"ERROR\",\"{0}\"", ex.Message);
            }

            writer.Flush();

            return name;
        }

        /// <summary>
        /// Always fetches the view from ReportViewQuery, builds the PDF-style header and copies the
        /// rendered HTML into output; the landscape flag from WriteHtml is discarded. Returns
        /// REPORT_NAME, which may be null.
        /// </summary>
        public string WriteHTMLFile(Stream output)
        {
            bool landscape = false;
            ReportView reportView = ReportViewQuery.GetReportView(_reportSpec);
            String queryDetailHtml = BaseQueryString.BuildQueryDetailPdfHtml(reportView);

            Stream stream = WriteHtml(out landscape, queryDetailHtml);
            stream.CopyTo(output);
            return _reportSpec.REPORT_NAME;
        }

        /// <summary>
        /// Uses the same naming order as WriteCSV; with a null spec the header is empty and the
        /// class name is used for the name and PDF footer.
        /// </summary>
        public virtual string WritePDF(string tempPath, Stream output)
        {
            String name = GetType().Name;
            String queryDetailHtml = "";
            
            if (_reportSpec != null)
            {
                if (_reportSpec.REPORT_TYPE_ID != 0) name = BaseQueryString.GetTypeRealName(_reportSpec.REPORT_TYPE_ID);
                if (_reportSpec.REPORT_NAME != null) name = _reportSpec.REPORT_NAME;

                ReportView reportView = new ReportView();
                if (_reportView != null) reportView = _reportView;
                else reportView = ReportViewQuery.GetReportView(_reportSpec);

                queryDetailHtml = BaseQueryString.BuildQueryDetailPdfHtml(reportView);

            }

            bool landscape;
            // The landscape flag is decided inside WriteHtml from the column widths, so the HTML
            // has to be rendered before the converter is started.
            Stream htmlStream = WriteHtml(out landscape, queryDetailHtml);

            WriteHtmlToPdf(tempPath, name, landscape, htmlStream, output);

            return name;
        }

        /// <summary>
        /// Runs without a transaction, so the reader owns a fresh connection and closes it when
        /// disposed.
        /// </summary>
        protected static DbDataReader ReportReader(String sql, Dictionary<String, Object> sqlParams)
        {
            return ReportReader(sql, sqlParams, null);
        }

        /// <summary>
        /// With no transaction the entities' connection is opened here and the reader is created
        /// with CloseConnection, so the caller must dispose the reader to release it. With a
        /// transaction its open connection is used and stays open after the reader closes.
        /// </summary>
        protected static DbDataReader ReportReader(String sql, Dictionary<String, Object> sqlParams, FbTransaction transaction)
        {
            List<FbParameter> paramArray = ToFbParameterArray(sqlParams);

            FbDataReader data = null;

            FbConnection conn = null;

            if (transaction == null)
            {
                FBEntities entities = UnitTestAware.FBEntities();
                conn = (FbConnection)entities.Database.Connection;
                conn.Open();
            }
            else
            {
                conn = transaction.Connection;
            }

            // The command is tied to the transaction so it runs inside it; Firebird commands on a
            // connection with an active transaction need it set.
            FbCommand reportInfo = transaction == null ? new FbCommand(sql, conn) : new FbCommand(sql, conn, transaction);

            reportInfo.Parameters.AddRange(paramArray);
            data = reportInfo.ExecuteReader(transaction == null ? CommandBehavior.CloseConnection : CommandBehavior.Default);

            return data;
        }

        /// <summary>
        /// Turns one filter into a SQL condition by field type. Numeric "=" is a plain comparison,
        /// and "!=" with -1 or "=*" with 0 become an IS NULL test. String "!*" tests IS NULL, "="
        /// with an empty value matches null or blank, "!=" with an empty value matches non-blank,
        /// and the other string forms add null and blank alternatives. Boolean ops other than "="
        /// also accept NULL. Example: string "!=" with "" gives (((CHARACTER_LENGTH(TRIM(F)) &gt;
        /// 0))).
        /// </summary>
        protected String BuildFilterWhereClauseUsingWhereField(FilterQueryBuilder.Filter filter, String parameter)
        {
            if (filter.IsFieldTypeNumeric)
            {
                if (filter.Op == "=")
                {
                    return WhereFromFilterWhereField(filter, parameter);
                }
                else if (filter.Op == "!=")
                {
                    // Value is converted with ToString, so a null Value throws here.
                    if (filter.Value.ToString() == "-1")
                    {
                        return OrIsNullFilterWhereField(filter, true);
                    }
                }
                else if (filter.Op == "=*")
                {
                    if (filter.Value.ToString() == "0")
                    {
                        return OrIsNullFilterWhereField(filter, true);
                    }
                }

                // Numeric ops not matched above, including "!=" and "=*" with other values, join
                // the comparison and a null check inside one parenthesised group.
                return String.Format("({0} {1})", WhereFromFilterWhereField(filter, parameter), NullCheckFromFilterWhereField(filter, true));
            }
            else if (filter.IsFieldTypeString)
            {
                if (filter.Op == "!*")
                {
                    return OrIsNullFilterWhereField(filter, false);
                }
                else if (filter.Op == "=")
                {
                    // The cast requires Value to be a string or null; any other type throws
                    // InvalidCastException.
                    if (String.IsNullOrEmpty((string)filter.Value))
                    {
                        return String.Format("({0} {1})", NullCheckFromFilterWhereField(filter, true), EmptyCheckFromFilterWhereField(filter, true));
                    }

                    return WhereFromFilterWhereField(filter, parameter);
                }
                else if (filter.Op == "!=")
                {
                    if (String.IsNullOrEmpty((string)filter.Value))
                    {
                        return String.Format("({0})", EmptyCheckFromFilterWhereField(filter, false));
                    }

                    return String.Format("(({0} {1}) OR ({2}))", WhereFromFilterWhereField(filter, parameter), NullCheckFromFilterWhereField(filter, true), EmptyCheckFromFilterWhereField(filter, true));
                }
                else if (filter.Op == "=*")
                {
                    if ((string)filter.Value == "-1")
                    {
                        return String.Format("({0} {1})", NullCheckFromFilterWhereField(filter, true), EmptyCheckFromFilterWhereField(filter, true));
                    }

                    return WhereFromFilterWhereField(filter, parameter);
                }
                else if (filter.Op == "!=*")
                {
                    // Both -1 and 0 are treated as "no value", so the condition reduces to a
                    // non-blank check.
                    if ((string)filter.Value == "-1" || (string)filter.Value == "0")
                    {
                        return String.Format("({0})", EmptyCheckFromFilterWhereField(filter, false));
                    }

                    return String.Format("(({0} {1}) OR ({2}))", WhereFromFilterWhereField(filter, parameter), NullCheckFromFilterWhereField(filter, true), EmptyCheckFromFilterWhereField(filter, true));
                }
                else
                {
                    return WhereFromFilterWhereField(filter, parameter);
                }
            }
            else if (filter.IsFieldTypeBool)
            {
                if (filter.Op == "=")
                {
                    return WhereFromFilterWhereField(filter, parameter);
                }
                else
                {
                    return String.Format("({0} OR {1})", WhereFromFilterWhereField(filter, parameter), NullCheckFromFilterWhereField(filter, true));
                }
            }
            else
            {
                return WhereFromFilterWhereField(filter, parameter);
            }
        }

        /// <summary>
        /// Lazily yields start, then each step from TimeZoneHelper.AddPeriodToTime, while the time
        /// is not after end, so end itself is included when a step lands on it. A start after end
        /// yields nothing; a step that does not move forward never ends.
        /// </summary>
        protected IEnumerable<DateTime> EachTime(DateTime start, DateTime end, TimeZoneInfo tzi, double timespan)
        {
            for (var time = start; time <= end; time = TimeZoneHelper.AddPeriodToTime(time, tzi, timespan))
            {
                yield return time;
            }
        }

        /// <summary>
        /// The number flag only adds an extra pair of parentheses: true gives ((F IS NULL)), false
        /// gives (F IS NULL).
        /// </summary>
        protected String OrIsNullFilterWhereField(FilterQueryBuilder.Filter filter, bool number)
        {
            String innerWhere = String.Empty;

            if (number)
            {
                innerWhere = String.Format("({0} IS NULL)", filter.WhereField);
            }
            else
            {
                innerWhere = String.Format("{0} IS NULL", filter.WhereField);
            }

            return String.Format("({0})", innerWhere);
        }

        /// <summary>
        /// TRIM runs before CHARACTER_LENGTH, so a value of only spaces counts as empty; true gives
        /// ((CHARACTER_LENGTH(TRIM(F)) = 0)), false uses &gt; 0.
        /// </summary>
        protected String EmptyCheckFromFilterWhereField(FilterQueryBuilder.Filter filter, bool emptyCheck)
        {
            string innerWhere = string.Empty;
            if (emptyCheck)
            {
                innerWhere = string.Format("(CHARACTER_LENGTH(TRIM({0})) = 0)", filter.WhereField);
            }
            else {
                innerWhere = string.Format("(CHARACTER_LENGTH(TRIM({0})) > 0)", filter.WhereField);
            }

            return String.Format("({0})", innerWhere);
        }

        /// <summary>
        /// Default returns an empty list, which Execute caches, so a query without an override
        /// renders only headers.
        /// </summary>
        protected virtual IEnumerable<Object> ExecuteInternal()
        {
            return new List<Object>();
        }

        /// <summary>
        /// Default returns no columns, so the CSV title row and HTML header are empty.
        /// </summary>
        protected virtual IEnumerable<ColumnDetail> GetColumnsInternal()
        {
            return new List<ColumnDetail>();
        }

        /// <summary>
        /// Sorts the filters into groups by the lowercase prefix of WhereField: dsa_, dict_sipd_
        /// and dsc_ feed the per-filter conditions and ds_ feeds the two span statements. Each
        /// condition is placed in an even slot of SQLparts with "AND" in the odd slot before it,
        /// its parameters are appended in creation order, and the insert into FilteredCalls runs in
        /// trans. Returns the affected row count, or -1 for a null transaction or a logged database
        /// error; failures in sorting or condition building are thrown to the caller.
        /// </summary>
        protected int InsertCallIDIntoFilteredCallsTemp(FbTransaction trans,
            IEnumerable<FilterQueryBuilder.Filter> filters)
        {   
            int result = 0;
            // ds_ filters never match here, since "dsa_", "dsc_" and "dict_sipd_" do not begin
            // with "ds_", so the two groups are disjoint.
            var equalFilters = filters.Where(_ => _.WhereField.ToLower().StartsWith("dsa_") ||
                                                  _.WhereField.ToLower().StartsWith("dict_sipd_") ||
                                                  _.WhereField.ToLower().StartsWith("dsc_")).ToArray();

            // Text filters are those on dict_agent_state.state_id; only they can receive the time
            // condition and the talking-state merge.
            var textFilters = equalFilters.Where(_ => _.WhereField.ToLower().Contains("dict_agent_state.state_id")).ToArray();
            FilterQueryBuilder.Filter timeFilter = null;
            // Looks up the STATE row described "talking" once per text filter. If no such row
            // exists the lookup is null and this throws; Value must be a boxed long or the cast
            // throws.
            var stateFilter = textFilters.Where(_ => (long)_.Value == UnitTestAware.FBEntities().STATE.FirstOrDefault(s => s.DESCRIPTION.ToLower() == "talking").STATE_ID).FirstOrDefault();
            
            // Matches "dict_agent_state.state" as a substring, so state_id filters are included in
            // this group too.
            var agentStateSpan = equalFilters.Where(_ => _.WhereField.ToLower().Contains("dict_agent_state.state")).ToArray();
            var nonEqualFilters = equalFilters.Where(_ => !_.WhereField.ToLower().Contains("time") &&
                                                       !_.WhereField.ToLower().Contains("dict_agent_state.state") &&
                                                       !_.WhereField.ToLower().Contains("dict_agent_state.state_id")).ToArray();
            var spanDictFilters = filters.Where(_ => _.WhereField.ToLower().StartsWith("ds_")).ToArray();


            // A time filter is used only when at least one text filter exists; the first time
            // filter is then added to every text filter's condition.
            if (equalFilters.Any(_ => _.WhereField.ToLower().Contains("time")) && textFilters.Length > 0)
            {
                timeFilter = equalFilters.First(_ => _.WhereField.ToLower().Contains("time"));
            }

            // When the talking filter and agent state filters are both present, the state filters
            // are merged into the talking filter's condition and skipped in the separate loop
            // further down.
            var hasTextFilter = stateFilter != null && agentStateSpan.Length > 0;

            var dictAgentFilters = new List<FbParameter>();
            _spanIds.Clear();

            // 27 slots: condition and joiner pairs for up to 12 filters in slots 0 to 22, then
            // joiner and statement for value spans (23, 24) and for name spans (25, 26).
            String[] SQLparts = { "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "" };

            // paramNum numbers the parameter names (@SPAN1_VALUE, @SPAN2_VALUE, …) and picks the
            // slot; rowCount grows by filterSet, always 1, so each filter adds a distinct marker
            // to _spanIds.
            var paramNum = 1;
            var rowCount = 1;
            var filterSet = 0;

            foreach (FilterQueryBuilder.Filter filter in textFilters)
            {
                // The joiner goes in the slot just before the current condition, e.g. paramNum 2
                // writes "AND" into slot 1 between conditions in slots 0 and 2. From the 13th
                // filter on, no joiner is written; the 13th and 14th land in slots 24 and 26,
                // which are overwritten below, and a 15th indexes past the array and throws.
                if(paramNum == 2) SQLparts[1] = "AND";
                if(paramNum == 3) SQLparts[3] = "AND";
                if(paramNum == 4) SQLparts[5] = "AND";
                if(paramNum == 5) SQLparts[7] = "AND";
                if(paramNum == 6) SQLparts[9] = "AND";
                if(paramNum == 7) SQLparts[11] = "AND";
                if(paramNum == 8) SQLparts[13] = "AND";
                if(paramNum == 9) SQLparts[15] = "AND";
                if(paramNum == 10) SQLparts[17] = "AND";
                if(paramNum == 11) SQLparts[19] = "AND";
                if(paramNum == 12) SQLparts[21] = "AND";

                String paramNameText = null;
                String paramNameTime = null;
                String paramNameState = null;
                String paramNameUnused = null;

                // Reference comparison picks out the exact filter chosen as the talking filter,
                // even if another filter carries an equal value.
                if (!object.ReferenceEquals(filter, stateFilter))
                {
                    SQLparts[(paramNum - 1) * 2] = this.SetTmpCallSpan(filter, paramNum, timeFilter, null, out paramNameText, out paramNameTime, out paramNameUnused, rowCount, out filterSet);

                    if (paramNameText != null)
                    {
                        dictAgentFilters.Add(new FbParameter(paramNameText, filter.Value));
                    }

                    if (paramNameTime != null)
                    {
                        dictAgentFilters.Add(new FbParameter(paramNameTime, timeFilter.Value));
                    }
                }
                else if (hasTextFilter)
                {
                    // Each agent state filter is combined with the talking filter as its state
                    // condition, and the text, time and state parameters are added in that order.
                    foreach (FilterQueryBuilder.Filter otherTextFilter in agentStateSpan)
                    {
                        SQLparts[(paramNum - 1) * 2] = this.SetTmpCallSpan(filter, paramNum, timeFilter, otherTextFilter, out paramNameText, out paramNameTime, out paramNameState, rowCount, out filterSet);

                        if (paramNameText != null)
                        {
                            dictAgentFilters.Add(new FbParameter(paramNameText, filter.Value)); // note: order of added parameters really matters here
                        }

                        if (paramNameTime != null)
                        {
                            dictAgentFilters.Add(new FbParameter(paramNameTime, timeFilter.Value));
                        }

                        if (paramNameState != null)
                        {
                            dictAgentFilters.Add(new FbParameter(paramNameState, otherTextFilter.Value));
                        }

                    }
                }
                else
                {
                    // Reached when this filter is the talking filter but no agent state filter
                    // exists; it is handled like any other text filter.
                    SQLparts[(paramNum - 1) * 2] = this.SetTmpCallSpan(filter, paramNum, timeFilter, null, out paramNameText, out paramNameTime, out paramNameUnused, rowCount, out filterSet);

                    if (paramNameText != null)
                    {
                        dictAgentFilters.Add(new FbParameter(paramNameText, filter.Value));
                    }

                    if (paramNameTime != null)
                    {
                        dictAgentFilters.Add(new FbParameter(paramNameTime, timeFilter.Value));
                    }
                }

                paramNum++;
                rowCount = rowCount + filterSet;

            }

            // Remaining dsa_-style filters without time or state in the field get a plain
            // condition with no time or state part.
            foreach (FilterQueryBuilder.Filter filter in nonEqualFilters)
            {
                if(paramNum == 2) SQLparts[1] = "AND";
                if(paramNum == 3) SQLparts[3] = "AND";
                if(paramNum == 4) SQLparts[5] = "AND";
                if(paramNum == 5) SQLparts[7] = "AND";
                if(paramNum == 6) SQLparts[9] = "AND";
                if(paramNum == 7) SQLparts[11] = "AND";
                if(paramNum == 8) SQLparts[13] = "AND";
                if(paramNum == 9) SQLparts[15] = "AND";
                if(paramNum == 10) SQLparts[17] = "AND";
                if(paramNum == 11) SQLparts[19] = "AND";
                if(paramNum == 12) SQLparts[21] = "AND";

                String paramNameValue = null;
                String paramNameName = null;

                // Both optional filters are null, so only the value parameter name is returned;
                // the same variable receives the two null names.
                SQLparts[(paramNum - 1) * 2] = this.SetTmpCallSpan(filter, paramNum, null, null, out paramNameValue, out paramNameName, out paramNameName, rowCount, out filterSet);


                if (paramNameValue != null)
                {
                    dictAgentFilters.Add(new FbParameter(paramNameValue, filter.Value));
                }

                paramNum++;
                rowCount = rowCount + filterSet;
            }

            // Agent state filters get conditions of their own only when they were not already
            // merged into the talking filter above.
            if (!hasTextFilter)
            {
                foreach (FilterQueryBuilder.Filter filter in agentStateSpan)
                {
                    if(paramNum == 2) SQLparts[1] = "AND";
                    if(paramNum == 3) SQLparts[3] = "AND";
                    if(paramNum == 4) SQLparts[5] = "AND";
                    if(paramNum == 5) SQLparts[7] = "AND";
                    if(paramNum == 6) SQLparts[9] = "AND";
                    if(paramNum == 7) SQLparts[11] = "AND";
                    if(paramNum == 8) SQLparts[13] = "AND";
                    if(paramNum == 9) SQLparts[15] = "AND";
                    if(paramNum == 10) SQLparts[17] = "AND";
                    if(paramNum == 11) SQLparts[19] = "AND";
                    if(paramNum == 12) SQLparts[21] = "AND";

                    String paramNameValue = null;
                    String paramNameName = null;

                    SQLparts[(paramNum - 1) * 2] = this.SetTmpCallSpan(filter, paramNum, null, null, out paramNameValue, out paramNameName, out paramNameName, rowCount, out filterSet);

                    if (paramNameValue != null)
                    {
                        dictAgentFilters.Add(new FbParameter(paramNameValue, filter.Value));
                    }

                    paramNum++;
                    rowCount = rowCount + filterSet;
                }
            }

            // ds_ filters are split by whether the field name contains "name", each half producing
            // its own insert statement with its own parameter prefix.
            var nameSpanFilters = spanDictFilters.Where(_ => _.WhereField.ToLower().Contains("name")).ToArray();
            var valueSpanFilters = spanDictFilters.Where(_ => !_.WhereField.ToLower().Contains("name")).ToArray();

            // The value span statement gets a leading "AND" only when some dsa_-style filter
            // exists and at least one value span filter exists.
            SQLparts[23] = valueSpanFilters.Length >= 1 && equalFilters.Length >= 1 ? "AND" : "";
            SQLparts[24] = this.GenerateSQLForSpan(valueSpanFilters, dictAgentFilters);
            // The name span statement gets "AND" when name span filters exist and either the value
            // span joiner was set or dsa_-style filters exist.
            SQLparts[25] = nameSpanFilters.Length >= 1 && (!String.IsNullOrEmpty(SQLparts[23]) || equalFilters.Length >= 1) ? "AND" : "";
            SQLparts[26] = this.GetSQLForNameSpan(nameSpanFilters, dictAgentFilters);

            // Normalises prefixes across every slot: dict_sipd_ and dsc_ become dsa_, and ds_ is
            // removed.
            for (int i = 0; i < SQLparts.Length; i++)
            {
                SQLparts[i] = SQLparts[i].Replace("dict_sipd_", "dsa_")
                                           .Replace("dsc_", "dsa_")
                                           .Replace("ds_", "");
            }

            try
            {
                if (trans != null)
                {
                    // The SQLparts array is passed as the format argument array for
                    // InsertFilteredCallsSQL.
                    using (FbCommand command = new FbCommand(String.Format(InsertFilteredCallsSQL, SQLparts), trans.Connection, trans))
                    {
                        command.Parameters.AddRange(dictAgentFilters);
                        // The row limit equals the number of distinct markers gathered in
                        // _spanIds, one per condition or span statement built above.
                        command.Parameters.Add(new FbParameter("@rowCount", _spanIds.Count()));
                        result = command.ExecuteNonQuery();
                    }
                }
                else
                {
                    // Without a transaction nothing is run and -1 is returned.
                    result = -1;
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Log(ex);
                result = -1;
            }

            return result;
        }

        /// <summary>
        /// Condition of one span filter, with the names of the parameters it takes (a time and a
        /// state filter add their own); records the row it adds and reports one row set.
        /// </summary>
        private string SetTmpCallSpan(FilterQueryBuilder.Filter filter, int paramNum, FilterQueryBuilder.Filter timeFilter, FilterQueryBuilder.Filter stateFilter,
            out string paramNameText, out string paramNameTime, out string paramNameState, int rowCount, out int filterSet)
        {
            // Names carry paramNum, so filter 3 yields @SPAN3_VALUE and, when present, @SPAN3_TIME
            // and @SPAN3_STATE; the caller must add values in the same text, time, state order.
            paramNameText = String.Format("@SPAN{0}_VALUE", paramNum);
            paramNameTime = timeFilter == null ? null : String.Format("@SPAN{0}_TIME", paramNum);
            paramNameState = stateFilter == null ? null : String.Format("@SPAN{0}_STATE", paramNum);

            // The filter's own condition comes first, then the time and state conditions joined
            // with AND, all wrapped in one pair of parentheses.
            String condition = BuildFilterWhereClauseUsingWhereField(filter, paramNameText);
            if (timeFilter != null)
            {
                condition += " AND " + BuildFilterWhereClauseUsingWhereField(timeFilter, paramNameTime);
            }
            if (stateFilter != null)
            {
                condition += " AND " + BuildFilterWhereClauseUsingWhereField(stateFilter, paramNameState);
            }

            _spanIds.Add(rowCount);
            filterSet = 1;
            return String.Format("({0})", condition);
        }

        /// <summary>
        /// Builds parameters from parms in enumeration order, so the caller's dictionary must list
        /// partition ids, start and end time in the order of the ? placeholders. Returns the
        /// inserted row count, or -1 for a null transaction or a logged error.
        /// </summary>
        protected int InsertCallsInRangeToTemp(FbTransaction trans, Dictionary<String, Object> parms)
        {
            int result = 0;

            List<FbParameter> paramArray = ToFbParameterArray(parms);

            try
            {
                if (trans != null)
                {
                    using (FbCommand command = new FbCommand(InsertCallsInRangeSQL, trans.Connection, trans))
                    {
                        command.Parameters.AddRange(paramArray);
                        result = command.ExecuteNonQuery();
                    }
                }
                else
                {
                    result = -1;
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Log(ex);
                result = -1;
            }

            return result;
        }

        /// <summary>
        /// Runs the unfiltered call state copy in trans; returns the row count, or -1 for a null
        /// transaction or a logged error.
        /// </summary>
        protected int InsertCallStatesInRangeToTemp(FbTransaction trans)
        {
            int result = 0;

            try
            {
                if (trans != null)
                {
                    using (FbCommand command = new FbCommand(InsertCallStatesInRangeSQL, trans.Connection, trans))
                    {
                        result = command.ExecuteNonQuery();
                    }
                }
                else
                {
                    result = -1;
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Log(ex);
                result = -1;
            }

            return result;
        }

        /// <summary>
        /// Logs one info line per Execute call with user name, query type, report name and view
        /// details. Without a USER_ID the user, type and detail fields stay empty. SingleOrDefault
        /// returns null when no user matches and throws if more than one row shares the id.
        /// </summary>
        protected void LogReportElmah()
        {
            String username = "";
            String queryType = "";
            String queryDetail = "";

            if (_reportSpec.USER_ID.HasValue)
            {
                using (FBEntities entities = UnitTestAware.FBEntities())
                {
                    username = entities.FENSATIX_USER.Where(_=>_.FENSATIX_USER_ID == (long?)_reportSpec.USER_ID).Select(_=>_.USER_NAME).SingleOrDefault();
                    // Type id 0 marks a custom query; only the report id is logged, and no view is
                    // fetched.
                    if(_reportSpec.REPORT_TYPE_ID == 0)
                    {
                        queryType = "Custom Query Type ID";
                        queryDetail = String.Format("REPORT_ID={0}",_reportSpec.REPORT_ID);
                    }
                    else
                    {
                        queryType = entities.REPORT_TYPE.Where(re => re.REPORT_TYPE_ID == _reportSpec.REPORT_TYPE_ID).Select(ret => ret.DESCRIPTION).SingleOrDefault();

                        ReportView reportView = new ReportView();
                        if (_reportView != null) reportView = _reportView;
                        else reportView = ReportViewQuery.GetReportView(_reportSpec);

                        queryDetail = BaseQueryString.BuildQueryDetailElmah(reportView);
                    }   
                }
            }

            ErrorLog.LogInfo("username:{0} queryType:{1} reportName:{2} {3}", username, queryType, _reportSpec.REPORT_NAME, queryDetail);
        }

        /// <summary>
        /// true gives "F IS NULL", false gives "F IS NOT NULL", with no parentheses.
        /// </summary>
        protected String NullCheckFromFilterWhereField(FilterQueryBuilder.Filter filter, bool nullCheck)
        {
            return String.Format("{0} IS {1}NULL", filter.WhereField, nullCheck ? "" : "NOT ");
        }

        protected String WhereFromFilterWhereField(FilterQueryBuilder.Filter filter, String parameter)
        {
            if (filter.IsFieldTypeString)
            {
                return String.Format("{0} {1} {2}", filter.WhereField, filter.Op, parameter);
            }
            else
            {
                // A null MultiUserId passes this test and then throws on Split.
                if (filter.MultiUserId != String.Empty)
                {
                    string[] multiuserIds = filter.MultiUserId.Split(':');

                    if (multiuserIds.Length > 1)
                    {
                        string whereClauses = "";

                        foreach (string userId in multiuserIds)
                        {
                            whereClauses += String.Format("{0} {1} {2} OR ", filter.WhereField, filter.Op, userId);
                        }

                        // Removes the trailing " OR " (four characters) left by the loop.
                        whereClauses = whereClauses.Substring(0, whereClauses.Length - 4);

                        return whereClauses;
                    }
                }
                return String.Format("{0} {1} {2}", filter.WhereField, filter.Op, parameter);
            }
        }

        /// <summary>
        /// Converts dictionary of generic objects into a parameter array for FbCommands
        /// </summary>
        /// <param name="parms">Dictionary của param có dạng {'paramName', 'paramValue'}</param>
        /// <returns>Array of FbParameter</returns>
        private static List<FbParameter> ToFbParameterArray(Dictionary<String, Object> parms)
        {
            List<FbParameter> parameters = new List<FbParameter>();

            // One parameter per entry in the dictionary's enumeration order; a null dictionary
            // throws.
            foreach (KeyValuePair<String, Object> param in parms)
            {
                parameters.Add(new FbParameter(param.Key, param.Value));
            }

            return parameters;
        }
    

        #region ExecuteQueryInternal helpers

        /// <summary>
        /// For each non-null filter whose Where mentions partition_id, appends its partition
        /// subselect and a comma, so the result ends with a comma when any filter matched and is
        /// empty when none did.
        /// </summary>
        private string PartTable(FilterQueryBuilder.Filter filter1, FilterQueryBuilder.Filter filter2, FilterQueryBuilder.Filter filter3)
        {
            String tempTable = String.Empty;

            if (filter1 != null)
            {
                if (filter1.Where.ToLower().Contains("partition_id"))
                {
                    tempTable += this.GetSQLforPartition(filter1) + ",";
                }
            }

            if (filter2 != null)
            {
                if (filter2.Where.ToLower().Contains("partition_id"))
                {
                    tempTable += this.GetSQLforPartition(filter2) + ",";
                }
            }

            if (filter3 != null)
            {
                if (filter3.Where.ToLower().Contains("partition_id"))
                {
                    tempTable += this.GetSQLforPartition(filter3) + ",";
                }
            }

            return tempTable;
        }

        /// <summary>
        /// Maps four known Where values to a subselect with one ? placeholder and records on the
        /// filter which column the subselect returns; the filter passed in is mutated. An unknown
        /// Where returns an empty string and leaves SubSelectField untouched.
        /// </summary>
        private string GetSQLforPartition(FilterQueryBuilder.Filter filt)
        {
            string result = string.Empty;

            if (filt != null)
            {
                switch (filt.Where.ToLower())
                {
                    case "dict_agent_state.state":
                        result = "SELECT PARTITION_T.PARTITION_ID FROM PARTITION_TYPE PARTITION_T WHERE PARTITION_T." + filt.Where + " = ?";
                        filt.SubSelectField = "PARTITION_T.PARTITION_ID";
                        break;
                    case "dict_agent_state.state_id":
                        result = "SELECT DISTINCT CALL_SPAN.PARTITION_ID FROM CALL_SPAN WHERE CALL_SPAN." + filt.Where + " = ?";
                        filt.SubSelectField = "CALL_SPAN.PARTITION_ID";
                        break;
                    case "dict_sipd.ext_num":
                        result = "SELECT DISTINCT CALL_SPAN.PARTITION_ID FROM DICT_SIPD JOIN CALL_SIPD ON (CALL_SIPD.DICT_SIPD_ID = DICT_SIPD.DICT_SIPD_ID) JOIN CALL_SPAN ON (CALL_SPAN.CALL_SIPD_ID = CALL_SIPD.CALL_SIPD_ID) WHERE " + filt.Where + " = ?";
                        filt.SubSelectField = "CALL_SPAN.PARTITION_ID";
                        break;
                    case "caller_id.caller_id":
                        result = "SELECT DISTINCT CALL_SPAN.PARTITION_ID FROM CALLER_ID JOIN CALL_SPAN ON (CALL_SPAN.CALLER_ID_ID = CALLER_ID.CALLER_ID_ID) WHERE " + filt.Where + " = ?";
                        filt.SubSelectField = "CALL_SPAN.PARTITION_ID";
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Thin wrapper over BuildFilterWhereClauseUsingWhereField that returns the condition
        /// unchanged.
        /// </summary>
        private string GetSQLforSpan(FilterQueryBuilder.Filter filter, string parameter)
        {
            string result = string.Empty;

            result = BuildFilterWhereClauseUsingWhereField(filter, parameter);

            return result;
        }

        /// <summary>
        /// Builds the value span insert from ds_ filters, naming parameters SP0_VALUE, SP1_VALUE, …
        /// and appending them to the shared list after those already added. With no filters and an
        /// empty parameter list, a SPANTEMP exclusion is used instead. Returns an empty string when
        /// every slot is empty.
        /// </summary>
        private string GenerateSQLForSpan(FilterQueryBuilder.Filter[] filters, List<FbParameter> parameters)
        {
            string[] theSQLStatements = { string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty,
                                          string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty };

            // An empty filter list with parameters already present leaves every slot empty, so no
            // statement is produced.
            if (filters.Length == 0 && parameters.Count() == 0)
            {
                theSQLStatements[0] = "CALL_SPAN.CALL_SPAN_ID NOT IN (SELECT SPANTEMP.CALL_SPAN_ID FROM SPANTEMP)";
            }
            else
            {
                if (filters.Length > 1)
                {
                    theSQLStatements[1] = "AND";
                }

                if (filters.Length > 2)
                {
                    theSQLStatements[3] = "AND";
                }

                if (filters.Length > 3)
                {
                    theSQLStatements[4] = "AND";
                }

                if (filters.Length > 4)
                {
                    theSQLStatements[5] = "AND";
                }

                if (filters.Length > 5)
                {
                    theSQLStatements[6] = "AND";
                }

                if (filters.Length > 6)
                {
                    theSQLStatements[7] = "AND";
                }

                if (filters.Length > 7)
                {
                    theSQLStatements[8] = "AND";
                }

                if (filters.Length > 8)
                {
                    theSQLStatements[9] = "AND";
                }

                if (filters.Length > 9)
                {
                    theSQLStatements[10] = "AND";
                }

                if (filters.Length > 10)
                {
                    theSQLStatements[11] = "AND";
                }

                if (filters.Length > 11)
                {
                    theSQLStatements[12] = "AND";
                }

                var paramNum = 0;

                // Conditions go into even slots; with 16 slots a ninth filter indexes slot 16 and
                // throws.
                foreach (FilterQueryBuilder.Filter filter in filters)
                {
                    string paramName = string.Format(@"SP{0}_VALUE", paramNum);
                    theSQLStatements[(paramNum * 2)] = BuildFilterWhereClauseUsingWhereField(filter, paramName);
                    parameters.Add(new FbParameter(paramName, filter.Value));
                    ++paramNum;
                }
            }


            // Formats the template only when at least one slot has text.
            string theSQL = theSQLStatements.Count(s => string.IsNullOrEmpty(s)) != theSQLStatements.Length ? string.Format(InsertSpanCallsInRangeSQL, theSQLStatements) : String.Empty;

            if (!string.IsNullOrEmpty(theSQL))
            {
                // A fixed marker counts this statement once in _spanIds, raising the final row
                // limit by one.
                _spanIds.Add(9999);
            }

            return theSQL;
        }

        /// <summary>
        /// Same as GenerateSQLForSpan for name filters, with SPN-prefixed parameter names and no
        /// SPANTEMP fallback: no filters gives an empty string and no marker.
        /// </summary>
        private string GetSQLForNameSpan(FilterQueryBuilder.Filter[] filters, List<FbParameter> parameters)
        {
            string[] theSQLStatements = { string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty,
                                          string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty };


            if (filters.Length > 1)
            {
                theSQLStatements[1] = "AND";
            }

            if (filters.Length > 2)
            {
                theSQLStatements[3] = "AND";
            }

            if (filters.Length > 3)
            {
                theSQLStatements[4] = "AND";
            }

            if (filters.Length > 4)
            {
                theSQLStatements[5] = "AND";
            }

            if (filters.Length > 5)
            {
                theSQLStatements[6] = "AND";
            }

            if (filters.Length > 6)
            {
                theSQLStatements[7] = "AND";
            }

            if (filters.Length > 7)
            {
                theSQLStatements[8] = "AND";
            }

            if (filters.Length > 8)
            {
                theSQLStatements[9] = "AND";
            }

            if (filters.Length > 9)
            {
                theSQLStatements[10] = "AND";
            }

            if (filters.Length > 10)
            {
                theSQLStatements[11] = "AND";
            }

            if (filters.Length > 11)
            {
                theSQLStatements[12] = "AND";
            }

            var paramNum = 0;
            foreach (FilterQueryBuilder.Filter filter in filters)
            {
                string paramName = string.Format(@"SPN{0}_VALUE", paramNum);
                theSQLStatements[(paramNum * 2)] = BuildFilterWhereClauseUsingWhereField(filter, paramName);
                parameters.Add(new FbParameter(paramName, filter.Value));

                ++paramNum;
            }

            string theSQL = theSQLStatements.Count(s => string.IsNullOrEmpty(s)) != theSQLStatements.Length ? string.Format(InsertNameSpanCallsInRangeSQL, theSQLStatements) : String.Empty;

            if (!string.IsNullOrEmpty(theSQL))
            {
                _spanIds.Add(99);
            }

            return theSQL;
        }
        #endregion

        #region WriteHTMLFile helpers

        /// <summary>
        /// Opens a red-bordered paragraph and writes every Exception entry's message followed by
        /// its inner exceptions, outermost first; only entries of exactly type Exception are
        /// included.
        /// </summary>
        protected void WriteAllErrors(StreamWriter w, IEnumerable<Object> result)
        {
            w.WriteLine(@"<p style=""font-size: 18px; color: #D30007; padding: 20px 30px; border: 2px solid #D30007;"">");
            var errors = result.Where(_ => _.GetType() == typeof(Exception));
                
            foreach (var ex in errors)
            {
                var innerEx = (Exception)ex;
                do
                {
                    w.WriteLine(innerEx.Message);
                    innerEx = innerEx.InnerException;
                } while (innerEx != null);
            }
        }

        /// <summary>
        /// Table form of WriteAllErrors: a header row, then one row per message in each exception's
        /// inner chain.
        /// </summary>
        protected void WriteAllErrorsHTML(StreamWriter w, IEnumerable<Object> result)
        {
            w.WriteLine("<table><tr><th colspan=\"3\">Report Errors</th></tr>");
            foreach (var ex in result.Where(_ => _.GetType() == typeof(Exception)))
            {
                var innerEx = (Exception)ex;
                do
                {
                    w.WriteLine(string.Format("<tr><td width=\"*\">{0}</td></tr>", innerEx.Message));
                    innerEx = innerEx.InnerException;
                } while (innerEx != null);
            }
        }
        
        /// <summary>
        /// Builds the whole HTML document in a MemoryStream and returns it rewound to position 0.
        /// The StreamWriter is flushed but not disposed, since disposing it would also close the
        /// returned stream. landscape becomes true when the visible column widths sum to more than
        /// 1000, e.g. 400 + 350 + 300 = 1050.
        /// </summary>
        protected virtual Stream WriteHtml(out Boolean landscape, String headerQuery)
        {
            MemoryStream htmlStream = new MemoryStream();
            StreamWriter w = new StreamWriter(htmlStream, Encoding.UTF8);

            w.Write("<html>");
            w.Write("<head>");
            w.Write("<meta charset=\"utf-8\">");
            w.Write("<link href=\"https://fonts.googleapis.com/css?family=Noto+Sans:400,700\" rel=\"stylesheet\">");
            w.Write("<link href=\"https://fonts.googleapis.com/css?family=Roboto:300,400,700\" rel=\"stylesheet\">");
            w.Write(_htmlTableCSS);
            w.Write("</head>");
            w.Write("<body style=\"width: 100%;\">");
            w.Write(headerQuery);
            w.Write("<table style=\"width: 100%\">");

            landscape = false;

            try
            {
                IEnumerable<Object> result = Execute();
                IEnumerable<ColumnDetail> columns = GetColumns();

                int totalWidthColumns = 0;

                // The first row holds empty width-only header cells that fix column sizes; the
                // visible titles follow in thead.
                w.Write("<tr>");
                w.Write(w.NewLine);

                foreach (ColumnDetail column in columns)
                {
                    if (!column.hidden)
                    {
                        w.Write("<th style=\"width: {0}px;\">", column.width);
                        w.Write(w.NewLine);
                        totalWidthColumns += column.width;
                    }
                }

                w.Write("</tr>");
                w.Write(w.NewLine);

                if (totalWidthColumns > 1000)
                {
                    landscape = true;
                }

                w.Write("<thead>");
                w.Write("<tr>");

                foreach (ColumnDetail column in columns)
                {
                    if (!column.hidden)
                    {
                        // Only argument {1}, the title, is written.
                        w.Write("<th>{1}</th>", column.field, column.title);
                        w.Write(w.NewLine);
                    }
                }

                w.Write("</tr>");
                w.Write("</thead>");
                w.Write("<tbody>");

                foreach (dynamic row in result)
                {
                    w.Write("<tr>");

                    ExpandoObject expando = row;
                    IDictionary<String, Object> set = expando;

                    foreach (ColumnDetail column in columns)
                    {
                        if (!column.hidden)
                        {
                            // Date template values must be strings that DateTime.Parse accepts;
                            // column.format is wrapped as a composite format, so "yyyy-MM-dd
                            // HH:mm" becomes "{0:yyyy-MM-dd HH:mm}". A null format throws and ends
                            // the table with the error row.
                            if (!String.IsNullOrEmpty(column.template) && column.template.Contains("date"))
                            {
                                DateTime time = DateTime.Parse((String)set[column.field]);

                                if (column.format.Contains("time"))
                                {
                                    w.Write("<td>{0}</td>", WebUtility.HtmlEncode(string.Format(string.Format("{{0:{0}}}", column.format), time)));
                                }
                                else
                                {
                                    w.Write("<td>{0}</td>", WebUtility.HtmlEncode(string.Format(string.Format("{{0:{0}}}", column.format), time)));
                                }
                            }
                            else
                            {
                                if (set.ContainsKey(column.field))
                                {
                                    // An empty format becomes "{0:}", which uses the value's
                                    // default formatting; a null value prints as empty text.
                                    w.Write("<td>{0}</td>", WebUtility.HtmlEncode(string.Format(string.Format("{{0:{0}}}", String.IsNullOrEmpty(column.format) ? "" : column.format), set[column.field])));
                                }
                                else
                                {
                                    w.Write("<td>{0}</td>", "");
                                }
                            }
                        }
                    }

                    w.Write("</tr>");
                    w.Write(w.NewLine);
                }
            }
            catch (Exception ex)
            {
                // The error row follows any rows already written, and the closing tags below are
                // still written so the page stays well-formed.
                w.WriteLine("<tr><td>ERROR: {0}</td></tr>", WebUtility.HtmlEncode(ex.Message));
            }

            w.Write("</tbody>");
            w.Write("</table>");
            w.Write("</body>");
            w.Write("</html>");

            w.Flush();

            // Rewinding lets callers read or copy the stream from its start.
            htmlStream.Position = 0;

            return htmlStream;
        }

        /// <summary>
        /// Writes the HTML to a GUID-named file under tempPath, runs the converter set by the
        /// CrModelWKHTMLTOPDF_EXE app setting to turn it into a PDF of the same base name, copies
        /// the PDF into pdfStream and deletes both files. pdfStream must be seekable, since its
        /// position is reset to 0.
        /// </summary>
        protected void WriteHtmlToPdf(String tempPath, String reportName, Boolean landscape, Stream htmlStream, Stream pdfStream)
        {
            String localHtmlName = Guid.NewGuid().ToString();
            // Paths are joined with a backslash, so tempPath is expected without a trailing
            // separator.
            String htmlPath = String.Format(@"{0}\{1}.html", tempPath, localHtmlName);
            String pdfPath = String.Format(@"{0}\{1}.pdf", tempPath, localHtmlName);

            using (FileStream fs = new FileStream(htmlPath, FileMode.Create, FileAccess.Write))
            {
                htmlStream.CopyTo(fs);
            }

            using (System.Diagnostics.Process pr = new System.Diagnostics.Process())
            {
                String exeLocation = System.Configuration.ConfigurationManager.AppSettings["CrModelWKHTMLTOPDF_EXE"];
                if (exeLocation == null)
                {
                    // This check runs after the HTML file is written, so that file remains when
                    // the setting is missing.
                    throw new Exception("Missing Web.Config Key: CrModelWKHTMLTOPDF_EXE");
                }

                String arguments = "-q -n --viewport-size 1024 --encoding utf-8";

                if (landscape)
                {
                    arguments += " --orientation Landscape";
                }
                else
                {
                    arguments += " --orientation Portrait";
                }

                arguments += " --page-size Letter";
                arguments += " --margin-top 1cm --margin-left 0.5cm --margin-right 0.5cm";
                arguments += " --margin-bottom 0.5cm";

                // Double quotes are removed so the name cannot end the quoted footer argument
                // early; a null name becomes empty.
                String safeReportName = (reportName ?? String.Empty).Replace("\"", String.Empty);

                arguments += String.Format(@" --footer-center ""{0}"" --footer-right ""Page [page] of [topage]""", safeReportName);
                arguments += String.Format(@" ""{0}"" ", htmlPath);
                arguments += String.Format("\"{0}\"", pdfPath);

                pr.StartInfo.FileName = exeLocation;
                pr.StartInfo.Arguments = arguments;
                pr.StartInfo.UseShellExecute = false;

                pr.Start();
                // Blocks until the converter exits; its exit code is not read, so a run that
                // writes no PDF shows up as a FileNotFoundException on the open below.
                pr.WaitForExit();
            }

            using (FileStream fs = File.OpenRead(pdfPath))
            {
                fs.CopyTo(pdfStream);

                pdfStream.Flush();
                // Rewinds so the caller can read the PDF from its start.
                pdfStream.Position = 0;
            }

            File.Delete(htmlPath);
            File.Delete(pdfPath);
        }

        #endregion
    }
}
