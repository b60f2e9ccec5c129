/*
 * Builds the call-details report for a REPORT spec by querying a Firebird database and shaping the
 * rows for a grid. The constructors set the report's time window from the spec's interval.
 * ExecuteInternal then works inside a single transaction: it runs the inherited
 * InsertCallsInRangeToTemp, InsertCallStatesInRangeToTemp and InsertCallIDIntoFilteredCallsTemp
 * steps in that order, builds the SELECT text with BuildQueryString, and turns each reader row
 * into an ExpandoObject keyed by grid field names. GetFilters parses the spec's WHERE_STRING once
 * and caches it, and both execution and column layout read that cache. GetColumnsInternal derives
 * the grid columns from SELECT_STRING plus the filtered columns, and GetColumnTitle supplies their
 * titles.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Dynamic;
using System.Linq;
using BrasaDex;
using BrasaDex.DataAccess;
using MelbeRa;
using System.Data.Entity;
using FirebirdSql.Data.FirebirdClient;
using BrasaDex.Model;

namespace BrasaDex.Query
{
    /// <summary>
    /// Call-details report query. It fills the inherited _startTime, _endTime and
    /// _specialFilterFields, and overrides row execution, column layout and titles.
    /// </summary>
    public class CallDetailsQuery : CallDetailQuerySupportBase
    {
        /// <summary>
        /// Null until GetFilters first runs, then the cached filter list. It is never rebuilt, so a
        /// WHERE_STRING changed later on the same spec is not picked up.
        /// </summary>
        private List<FilterQueryBuilder.Filter> _filters;

        /// <summary>
        /// Builds the query from the spec alone. The time window is resolved here once, not on each
        /// execution.
        /// </summary>
        public CallDetailsQuery(REPORT reportSpec) : base(reportSpec)
        {
            // A null spec skips interval resolution. ExecuteInternal returns an empty list in that
            // case, so the window is never used.
            if (reportSpec != null)
            {
                // The interval is resolved for the spec's user so relative intervals follow that
                // user's settings. A spec without USER_ID passes 0.
                var interval = DateTimeExtensions.GetInterval(_reportSpec.INTERVAL, DateTimeExtensions.MinDateFrom.call, _reportSpec.USER_ID.HasValue ? _reportSpec.USER_ID.Value : 0);
                _startTime = interval.Start;
                _endTime = interval.End;
            }
            // Starts with an empty map from field name to evaluator delegate and string pairs, so
            // this query registers no special filter fields of its own.
            _specialFilterFields = new Dictionary<string, Tuple<EvaluateFilterDelegate, List<Tuple<string, string>>>>();
        }

        /// <summary>
        /// Same setup as the other constructor, but also hands the ReportView to the base class.
        /// </summary>
        public CallDetailsQuery(REPORT reportSpec, ReportView reportView) : base(reportSpec, reportView)
        {
            if (reportSpec != null)
            {
                var interval = DateTimeExtensions.GetInterval(_reportSpec.INTERVAL, DateTimeExtensions.MinDateFrom.call, _reportSpec.USER_ID.HasValue ? _reportSpec.USER_ID.Value : 0);
                _startTime = interval.Start;
                _endTime = interval.End;
            }
            _specialFilterFields = new Dictionary<string, Tuple<EvaluateFilterDelegate, List<Tuple<string, string>>>>();
        }

        /// <summary>
        /// Rewrites the CALL_TIME_SECTION alias in each filter's Where to the real column
        /// c.CALL_TIME, because SQL conditions cannot refer to a report-only field name. The match
        /// is exact and case-sensitive, and the filters are changed in place.
        /// </summary>
        private void RemoveSectionFromFilterWhere(List<FilterQueryBuilder.Filter> rq)
        {
            foreach (var filter in rq)
            {
                if (filter.Where == "CALL_TIME_SECTION")
                {
                    filter.Where = "c.CALL_TIME";
                }
            }
        }

        /// <summary>
        /// Turns the UI operators "contains" and "does not contain" (compared case-insensitively)
        /// into LIKE and NOT LIKE, and wraps the value as a quoted SQL pattern. Filters are changed
        /// in place, and any other operator is left alone.
        /// </summary>
        private void ModifyFilterOps(List<FilterQueryBuilder.Filter> rq)
        {
            foreach (var filter in rq)
            {
                if (filter.Op.ToLower() == "contains")
                {
                    filter.Op = "LIKE";
                    // The value must be a string, because the cast throws otherwise. Single quotes
                    // are doubled so the literal stays closed: O'Neil becomes '%O''Neil%'. An
                    // empty or null value becomes '%%', which matches every non-null value.
                    filter.Value = string.IsNullOrEmpty((string)filter.Value) ? "'%%'" : "'%" + ((string)filter.Value).Replace("'", "''") + "%'";
                }
                else if (filter.Op.ToLower() == "does not contain")
                {
                    filter.Op = "NOT LIKE";
                    // Same pattern building as the LIKE branch. An empty value gives NOT LIKE
                    // '%%', which excludes every non-null value.
                    filter.Value = string.IsNullOrEmpty((string)filter.Value) ? "'%%'" : "'%" + ((string)filter.Value).Replace("'", "''") + "%'";
                }
            }
        }

        /// <summary>
        /// Builds the select-list text in three pieces: subSelect, finalSelect and ctStateSelect,
        /// joined in that order with newlines. The out dictionary is always returned empty, so the
        /// text has no parameters for ExecuteInternal to bind.
        /// </summary>
        protected string BuildQueryString(out Dictionary<string, object> queryParams)
        {
            queryParams = new Dictionary<string, object>();
            string baseQueryString = null;
            string subSelect = string.Empty;
            string ctStateSelect = string.Empty;
            string finalSelect = string.Empty;

            // Inbound calls (CALL_DIRECTION = 1) report the external caller as originalDialed and
            // the called number as modifiedDialed. For other calls these flip to the called number
            // and xbr.external_number. The display name takes the first non-null of external_name,
            // display_name and call_back_number.
            subSelect += @" SELECT

                            FC.CALL_ID,

                            CONT.USER_ID,
                            CONT.START_TIME as PRIMARY_TIME,

                            CONT.SESSION_START_TIME,
                            CONT.SESSION_END_TIME,

                            EXT_START.USER_ID,
                            EXT_START.SOFT_USER_NAME as START_USER_NAME,
                            EXT_START.START_TIME AS EXT_START_TIME,
                            extension_func.USER_ID AS EXT_END_USER_ID,
                            extension_func.EXT_END_TIME,
                            extension_func.SOFT_USER_NAME AS END_USER_NAME,
                            ( CASE WHEN FC.CALL_DIRECTION = 1 THEN FC.EXTERNAL_CALLER_NUMBER ELSE FC.CALLED_NUMBER END) as originalDialed,
                            COALESCE(xbr.external_name, pc.display_name, pc.call_back_number) as dialedDisplayName,

                            ( CASE WHEN FC.CALL_DIRECTION = 1 THEN FC.CALLED_NUMBER ELSE xbr.external_number END) as modifiedDialed,";

            // PREFIX_RULE and PREFIX_RULE_ID use identical WHERE and ORDER BY clauses, so they
            // describe the same rule: the highest ORDER_ID non-wildcard dialing rule whose prefix
            // pattern the called number matches. Both apply only to inbound calls and are null
            // otherwise. CONTEXT_NAME and CONTEXT_ID match by prefix. A null or empty caller
            // context has length 0 and so matches any extension; a context '12' matches extension
            // '1234'. CONTEXT_NAME accepts called numbers up to the prepend length, while
            // CONTEXT_ID needs the length to be exactly DIALED_DISPLAY_LENGTH. RECORD_STATUS codes
            // are compared as strings.
            subSelect +=
                     @" (SELECT FIRST 1                COM.DISPLAY_NAME
                        FROM                          V_DIALING_RULE_TBL VDR
                        INNER JOIN                    CALL_ORIGINATION_METHOD COM
                        ON                            COM.ID = VDR.ORIGINATION_METHOD
                        WHERE
                        FC.CALL_DIRECTION = 1 and
                        FC.CALLED_NUMBER SIMILAR TO SET_REGEXP(VDR.MATCH_PREFIX) and COM.DISPLAY_NAME IS NOT NULL
                        and VDR.WILDCARD IS NULL ORDER BY VDR.ORDER_ID DESC) AS PREFIX_RULE,

                        (SELECT FIRST 1                 VDR.DIALING_RULE_ID
                        FROM                          V_DIALING_RULE_TBL VDR
                        INNER JOIN                    CALL_ORIGINATION_METHOD COM
                        ON                            COM.ID = VDR.ORIGINATION_METHOD
                        WHERE
                        FC.CALL_DIRECTION = 1 and
                        FC.CALLED_NUMBER SIMILAR TO SET_REGEXP(VDR.MATCH_PREFIX) and COM.DISPLAY_NAME IS NOT NULL
                        and VDR.WILDCARD IS NULL ORDER BY VDR.ORDER_ID DESC) AS PREFIX_RULE_ID,

                        (SELECT FIRST 1                 COM.DISPLAY_NAME
                        FROM                          CALL_ORIGINATION_METHOD COM
                        INNER JOIN                    V_DIALING_RULE_TBL DR
                        ON                            DR.ORIGINATION_METHOD = COM.ID
                        WHERE SUBSTRING(EXT_START.EXTENSION_NUMBER FROM 1 FOR CHAR_LENGTH(COALESCE(DR.INTERNAL_CALLER_CONTEXT, ''))) = COALESCE(DR.INTERNAL_CALLER_CONTEXT, '')
                        AND
                        (SUBSTRING(FC.CALLED_NUMBER FROM 1 FOR CHAR_LENGTH(COALESCE(DR.INTERNAL_CONTEXT_PREPEND, ''))) = COALESCE(DR.INTERNAL_CONTEXT_PREPEND, '') OR
                         SUBSTRING(FC.CALLED_NUMBER FROM 1 FOR CHAR_LENGTH(DR.INTERNAL_CONTEXT_PREPEND_ALT)) = COALESCE(DR.INTERNAL_CONTEXT_PREPEND_ALT, '')) AND
                        CHAR_LENGTH(COALESCE(FC.CALLED_NUMBER, '')) <= (COALESCE(DR.INTERNAL_CONTEXT_PREPEND_LENGTH, 0))
                        ORDER BY DR.ORDER_ID DESC) AS CONTEXT_NAME,

                        (SELECT FIRST 1                 VCC.CALLING_CONTEXT_ID
                        FROM                          v_calling_context_tbl VCC
                        WHERE SUBSTRING(EXT_START.EXTENSION_NUMBER FROM 1 FOR CHAR_LENGTH(COALESCE(VCC.CALLING_CONTEXT_EXTENSION_NUMBER, ''))) = COALESCE(VCC.CALLING_CONTEXT_EXTENSION_NUMBER, '')
                        AND
                        (SUBSTRING(FC.CALLED_NUMBER FROM 1 FOR CHAR_LENGTH(COALESCE(VCC.CONTEXT_PREPEND, ''))) = COALESCE(VCC.CONTEXT_PREPEND, '') OR
                         SUBSTRING(FC.CALLED_NUMBER FROM 1 FOR CHAR_LENGTH(VCC.CONTEXT_PREPEND_ALT)) = COALESCE(VCC.CONTEXT_PREPEND_ALT, '')) AND
                        CHAR_LENGTH(COALESCE(FC.CALLED_NUMBER, '')) = COALESCE(VCC.DIALED_NUMBER_LENGTH, 0)
                        ORDER BY VCC.SEQUENCE DESC) AS CONTEXT_ID,
                        
                        FC.CONF_DIRECT,

                        (case when (FC.CALL_DIRECTION = 1 and FC.EXTERNAL_CALLER_NUMBER = 'park_retrieval') then 1 else 0 end) as PARK_RETRIEVAL,


                        FC.CALL_DIRECTION,

                        FC.ELAPSED_TIME,

                        FC.CODEC,

                        cast (FC.CODEC as varchar(36)) as CODECT,

                        FC.BILLED_SECONDS,

                        FC.RECORD_STATUS,

                        (case 
                        when FC.RECORD_STATUS = '10' then 'Unknown Call Type' 
                        when FC.RECORD_STATUS = '9' then 'Call Active' 
                        when FC.RECORD_STATUS = '0' then 'Call Not Recorded' 
                        when FC.RECORD_STATUS = '1' then 'Call Recorded' 
                        when FC.RECORD_STATUS = '2' then 'Call Deleted'
                        else 'Unknown Call Record Status'
                        end) as RECORD_STATUSD,

                        FC.ANSWERED,

                        (case when FC.ANSWERED = 1 then 'Answered' else 'Not Answered' end) as ANSWEREDD,

                        (case when (FC.CALL_DIRECTION = 1) then FC.EXTERNAL_CALLER_NUMBER else EXT_START.EXTENSION_NUMBER end) as EXTENSION_NUMBER,";

              // TRANSFER_START_TIME keeps the state's ring time but never earlier than the call's
              // reference time. The reference is FIRST_RING_TIME for INTERNAL/OUTGOING calls and
              // for ATTENDANT calls with direction 0, and CONN_TIME for everything else. For
              // example, a ring time of 10:00:05 against a first ring of 10:00:08 yields 10:00:08.
              // A null STATE_RING_TIME makes the comparison unknown, so the else branch returns
              // null. SET_START_TIME is 1 for connected, held or terminated states at or after
              // that reference, and for transfer states whose ring time equals it exactly.
              ctStateSelect += @"
                         CT.CALL_TYPE,
                         CTST.CALL_STATE,
                         CTST.START_TIME AS CALL_TYPE_START_TIME,
                         CTST.STATE_RING_TIME,

                         FC.FIRST_RING_TIME,
                         FC.CONN_TIME,

                        (case when CTST.CALL_TYPE in ('INTERNAL', 'OUTGOING') or (CTST.CALL_TYPE = 'ATTENDANT' and FC.CALL_DIRECTION = 0) then
                        (
                        case when CTST.STATE_RING_TIME < FC.FIRST_RING_TIME then FC.FIRST_RING_TIME
                        else CTST.STATE_RING_TIME
                        end
                        )
                        else 
                        (
                        case when CTST.STATE_RING_TIME < FC.CONN_TIME then FC.CONN_TIME
                        else CTST.STATE_RING_TIME
                        end
                        )
                        end
                        ) TRANSFER_START_TIME,

                        (case when CTST.CALL_TYPE in ('INTERNAL', 'OUTGOING') or (CTST.CALL_TYPE = 'ATTENDANT' and FC.CALL_DIRECTION = 0) then
                         (
                         case when CTST.CALL_STATE in ('CONNECTED', 'ON_HOLD', 'CONNECTED_TO', 'HELD_FROM', 'TERMINATED') and 
                         (
                         (CTST.STATE_RING_TIME = FC.FIRST_RING_TIME AND CTST.START_TIME >= FC.FIRST_RING_TIME) OR 
                         (CTST.STATE_RING_TIME != FC.FIRST_RING_TIME AND CTST.STATE_RING_TIME >= FC.FIRST_RING_TIME) OR 
                         (CTST.STATE_RING_TIME IS NULL AND CTST.START_TIME >= FC.FIRST_RING_TIME)
                         )  then 1
                         when CTST.CALL_STATE in ('TRANSFERRED_TO', 'TRANSFERRED_FROM') and CTST.STATE_RING_TIME = FC.FIRST_RING_TIME then 1
                         else 0
                         end
                         )
                        else
                        (case when CTST.CALL_STATE in ('CONNECTED', 'ON_HOLD', 'CONNECTED_TO', 'HELD_FROM', 'TERMINATED') and 
                        (
                        (CTST.STATE_RING_TIME = FC.CONN_TIME AND CTST.START_TIME >= FC.CONN_TIME) OR 
                        (CTST.STATE_RING_TIME != FC.CONN_TIME AND CTST.STATE_RING_TIME >= FC.CONN_TIME) OR 
                        (CTST.STATE_RING_TIME IS NULL AND CTST.START_TIME >= FC.CONN_TIME)
                        )
                        then 1 
                        when CTST.CALL_STATE in ('TRANSFERRED_TO', 'TRANSFERRED_FROM') and CTST.STATE_RING_TIME = FC.CONN_TIME then 1
                        else 0
                        end
                        )
                        end
                        ) SET_START_TIME,

                        CTST.CALL_TYPE_STATE_ID,

                        FC.CALL_ID CALL_ID_JOIN,

                        CONT.USER_ID USER_ID_JOIN,

                        EXT_START.USER_ID AS EXT_START_USER_ID_JOIN,

                        extension_func.USER_ID AS EXT_END_ID_JOIN";

            // Deliberately empty middle piece. It still takes a newline-separated slot between the
            // two select parts.
            finalSelect += @"";

            // The order subSelect, finalSelect, ctStateSelect fixes the column order the reader
            // sees. ExecuteInternal reads columns by position, so any reordering here must be
            // mirrored there.
            baseQueryString = string.Concat(subSelect, Environment.NewLine, finalSelect, Environment.NewLine);
            baseQueryString = string.Concat(baseQueryString, ctStateSelect, Environment.NewLine);

            return baseQueryString;
        }

        /// <summary>
        /// Lazily parses the filters. It assumes _reportSpec is non-null, and both callers check
        /// that before calling. An empty WHERE_STRING caches an empty list, so later calls return
        /// it without reparsing.
        /// </summary>
        protected IEnumerable<FilterQueryBuilder.Filter> GetFilters()
        {
            if (_filters == null)
            {
                _filters = new List<FilterQueryBuilder.Filter>();
                if (!string.IsNullOrEmpty(_reportSpec.WHERE_STRING))
                {
                    // query the filter where clause from the spec
                    _filters = FilterQueryBuilder.GetFilterQuery(_reportSpec, true);
                    // The alias rewrite and the operator rewrite both run once per cached list.
                    // That keeps the pattern wrapping from being applied twice to the same value.
                    this.RemoveSectionFromFilterWhere(_filters);
                    this.ModifyFilterOps(_filters);
                }
            }
            return _filters;
        }

        /// <summary>
        /// Returns one ExpandoObject per surviving reader row. A null spec returns an empty list
        /// without touching the database, and a null entity context also yields an empty list.
        /// </summary>
        protected override IEnumerable<object> ExecuteInternal()
        {
            if (_reportSpec == null)
            {
                return new List<dynamic>();
            }

            // Filters are fetched before the connection opens. The same list drives the
            // filtered-call step and the extra filter columns added to each row.
            var filters = GetFilters();

            var records = new List<dynamic>();

            // UnitTestAware.FBEntities may return null; in that case no query runs and the empty
            // list is returned.
            using (var fbRep = UnitTestAware.FBEntities())
            {
                if (fbRep != null)
                {
                    // set output query parameters - only used in intitial select of calls wihin range
                    var outputParams = new Dictionary<string, object>()
                    {
                        { "@StartDate", TimeZoneHelper.ToUTC(_startTime, Convert.ToInt64(_reportSpec.USER_ID))},
                        { "@EndDate", TimeZoneHelper.ToUTC(_endTime, Convert.ToInt64(_reportSpec.USER_ID))}
                    };
                    // The connection is opened explicitly so BeginTransaction can be called on it.
                    // The three insert steps and the report reader all share this one transaction.
                    fbRep.Database.Connection.Open();
                    using (var trans = (FbTransaction)fbRep.Database.Connection.BeginTransaction())
                    {

                        // Order matters here: calls in range come first, then their states, then
                        // the filtered call IDs. Each step runs on the same transaction, so its
                        // rows are visible to the next step and to the final SELECT.
                        InsertCallsInRangeToTemp(trans, outputParams);
                        int callsInRangeInserted = InsertCallStatesInRangeToTemp(trans);
                        int callsInRangeIdsInserted = InsertCallIDIntoFilteredCallsTemp(trans, filters);
                        Dictionary<string, object> queryParams = null;
                        // queryParams comes back empty. It is passed to the reader and to the
                        // per-row special filtering as is.
                        string exQuery = this.BuildQueryString(out queryParams);
                        using (var re = BaseQuery.ReportReader(exQuery, queryParams, trans))
                        {
                            // The server time zone is resolved once per execution. It is used to
                            // convert every UTC timestamp read from the rows.
                            var serverTimeZone = TimeZoneHelper.FensatixServerTZ(Convert.ToInt64(_reportSpec.USER_ID));
                            while (re.Read())
                            {
                                // A row is kept only when the inherited special filtering does not
                                // reject it.
                                if (!RemoveRowSpecialFiltering(re, queryParams))
                                {
                                    dynamic reco = new ExpandoObject();
                                    // The record is added before it is filled; because it is a
                                    // reference, the fields set below still end up in the list.
                                    records.Add(reco);
                                    
                                    // idx walks the columns by ordinal position, so each field
                                    // gets whatever column sits at that position in the SELECT.
                                    // Convert.ToInt64 and Convert.ToBoolean throw on DBNull, so
                                    // those positions must never be null. Positions guarded with
                                    // "is DBNull" become "" instead.
                                    int idx = 0;
                                    reco.USER_ID = Convert.ToInt64(re[idx++]).ToString();

                                    //convert the primary timestamp
                                    var callDateTime = TimeZoneInfo.ConvertTimeFromUtc(Convert.ToDateTime(re[idx++]), serverTimeZone);

                                    // Timestamps are stored as UTC and converted to the server
                                    // zone. ToGridDateTime then formats them for the grid.
                                    reco.TIMESTAMP = callDateTime.ToGridDateTime();
                                    reco.CALL_TYPED = Convert.ToInt64(re[idx++]);

                                    reco.CALL_STATE = re[idx] is DBNull ? "" : re[idx].ToString();
                                    idx++;
                                    reco.CALL_TYPE_START_TIME = re[idx] is DBNull ? "" : re[idx].ToString();
                                    idx++;
                                    reco.ACTUAL_TRANSFER_START_TIMED = re[idx] is DBNull ? "" : re[idx].ToString();
                                    idx++;
                                    reco.STATE_RING_TIMED = re[idx] is DBNull ? "" : re[idx].ToString();
                                    idx++;
                                    reco.FIRST_RING_TIME = re[idx] is DBNull ? "" : re[idx].ToString();
                                    idx++;
                                    reco.STATE_RING_TIME = re[idx] is DBNull ? "" : re[idx].ToString();
                                    idx++;
                                    reco.EXCEPTIOND = Convert.ToBoolean(re[idx++]).ToString();

                                    //convert the call time section timestamp
                                    var sectionDateTime = TimeZoneInfo.ConvertTimeFromUtc(Convert.ToDateTime(re[idx++]), serverTimeZone);

                                    reco.CALL_TIME_SECTION = sectionDateTime.ToGridDateTime();

                                    reco.FC_D = re[idx++].ToString();
                                    reco.PRSTRANS_ID = re[idx++].ToString();
                                    reco.CALL_TYPE_STATE_ID = Convert.ToBoolean(re[idx++]).ToString();
                                    reco.CALL_STATED = re[idx++].ToString();
                                    reco.USER_NAME = re[idx++].ToString();
                                    reco.ACTUAL_TRANSFER_END_TIMED = re[idx] is DBNull ? "" : re[idx].ToString();
                                    idx++;

                                    // Adds extra fields for filters whose ColumnName has the form
                                    // "label/COLUMN". The part after the slash is read by name
                                    // from the reader and used as the field key, so
                                    // "Caller/EXTENSION_NUMBER" sets reco.EXTENSION_NUMBER.
                                    // Filters without a slash add nothing here.
                                    foreach (var col in filters)
                                    {
                                        // skip filters that have no column name
                                        if (col.ColumnName == null) { continue; }

                                        if (col.ColumnName.Contains("/"))
                                        {
                                            // the part after the slash names the actual column being read
                                            string actualCol = col.ColumnName.Substring(col.ColumnName.IndexOf('/') + 1);
                                            ((IDictionary<string, object>)reco)[actualCol] = re[actualCol] is DBNull ? "" : re[actualCol].ToString();
                                            idx++;
                                        }
                                    }
                                }
                            }

                            // Commit happens only after every row has been read. An exception
                            // earlier leaves the transaction uncommitted when it is disposed.
                            trans.Commit();
                            re.Dispose();
                        } // output reader/recordset

                    } // output transaction
                } // FBRep context not null
            } // using output context

            return records;
        }

        /// <summary>
        /// Builds the grid columns. With a spec, they come from SELECT_STRING and then from the
        /// filter columns. Without a spec, a fixed default layout is used.
        /// </summary>
        protected override IEnumerable<ColumnDetail> GetColumnsInternal()
        {
            List<ColumnDetail> columns = new List<ColumnDetail>();
            if (_reportSpec != null)
            {
                // split the selected columns from the spec
                var SQL_ID = _reportSpec.SELECT_STRING != null ? _reportSpec.SELECT_STRING.Split(',') : new string[] {};

                // iterate each selected column
                foreach (var col in SQL_ID)
                {
                    // The name matching is exact: SELECT_STRING is split on commas without
                    // trimming, so " TIMESTAMP" with a leading space falls through to the generic
                    // branch. These identifier columns are kept but hidden.
                    if (col == "USER_ID" || col == "FC_D" || col == "PRSTRANS_ID" || col == "CALL_TYPE_STATE_ID")
                    {
                        columns.Add(new ColumnDetail() { field = col, hidden = true });
                    }
                    else if (col == "EXTENSION_NUMBER" || col == "TIMESTAMP" || col == "CALL_TIME_SECTION")
                    {
                        // These columns get a wider cell and a template that renders null as an
                        // empty string instead of the word null.
                        columns.Add(new ColumnDetail() { field = col, width = 150, format = "{0:#######}", template = "<div>#= (" + col + " == null) ? '' : " + col + " #</div>", title = GetColumnTitle(col) });
                    }
                    else if (col == "EXCEPTION_TYPED")
                    {
                        // The selected EXCEPTION_TYPED is shown through the EXCEPTIOND field,
                        // which is the name ExecuteInternal fills.
                        columns.Add(new ColumnDetail() { field = "EXCEPTIOND", width = 100, title = GetColumnTitle("EXCEPTIOND") });
                    }
                    else if (col != "USER_NAMED" && col != "CALL_TYPE" && col != "FIRST_RING_TIMED" && col != "CALL_ID" && col != "MODIFIED_DIALED" && col != "RECORD_STATUSD" && col != "ANSWEREDD" && col != "TRANSFER_START_TIME" && col != "TRANSFER_END_TIME")
                    {
                        // Any name in the exclusion list gets no column at all. Every other
                        // selected name gets a default 100-wide column.
                        columns.Add(new ColumnDetail() { field = col, width = 100, title = GetColumnTitle(col) });
                    }
                }

                // iterate each filter and try to add whatever column it's filtering on to the columns array so the filter columns are automatically loaded in the report
                var filters = GetFilters();
                // A filter column is added even if the same field was already selected, because
                // nothing here checks for duplicates.
                foreach (var filter in filters)
                {
                    if (filter.ColumnName != null)
                    {
                        // For "label/COLUMN" the field is the part after the slash and the title
                        // comes from the part before it. For "Caller/EXTENSION_NUMBER", the field
                        // is EXTENSION_NUMBER and the title is GetColumnTitle("Caller"), which is
                        // "Caller" by the default case.
                        columns.Add(new ColumnDetail() { field = filter.ColumnName.Contains("/") ? filter.ColumnName.Substring(filter.ColumnName.IndexOf('/') + 1) : filter.ColumnName, width = 150, title = GetColumnTitle(filter.ColumnName.Contains("/") ? filter.ColumnName.Substring(0, filter.ColumnName.IndexOf('/')) : filter.ColumnName) });
                    }
                }
            }
            else
            {
                // Default layout used when no spec exists. The four identifier fields are hidden
                // and the rest get fixed widths.
                columns.Add(new ColumnDetail() { field = "USER_ID", hidden = true });
                columns.Add(new ColumnDetail() { field = "FC_D", hidden = true });
                columns.Add(new ColumnDetail() { field = "PRSTRANS_ID", hidden = true });
                columns.Add(new ColumnDetail() { field = "CALL_TYPE_STATE_ID", hidden = true });
                columns.Add(new ColumnDetail() { field = "TIMESTAMP", width = 200, title = GetColumnTitle("TIMESTAMP") });
                columns.Add(new ColumnDetail() { field = "CALL_TYPED", width = 150, title = GetColumnTitle("CALL_TYPED") });
                columns.Add(new ColumnDetail() { field = "CALL_TIME_SECTION", width = 200, title = GetColumnTitle("CALL_TIME_SECTION") });
                columns.Add(new ColumnDetail() { field = "USER_NAME", width = 150, title = GetColumnTitle("USER_NAME") });
                columns.Add(new ColumnDetail() { field = "CALL_STATED", width = 150, title = GetColumnTitle("CALL_STATED") });
                columns.Add(new ColumnDetail() { field = "CALL_STATE", width = 150, title = GetColumnTitle("CALL_STATE") });
                columns.Add(new ColumnDetail() { field = "CALL_TYPE_START_TIMED", width = 150, title = GetColumnTitle("CALL_TYPE_START_TIMED") });
                columns.Add(new ColumnDetail() { field = "CALL_TYPE_START_TIME", width = 150, title = GetColumnTitle("CALL_TYPE_START_TIME") });
                columns.Add(new ColumnDetail() { field = "ACTUAL_TRANSFER_START_TIMED", width = 150, title = GetColumnTitle("ACTUAL_TRANSFER_START_TIMED") });
                columns.Add(new ColumnDetail() { field = "ACTUAL_TRANSFER_END_TIMED", width = 150, title = GetColumnTitle("ACTUAL_TRANSFER_END_TIMED") });
                columns.Add(new ColumnDetail() { field = "STATE_RING_TIMED", width = 150, title = GetColumnTitle("STATE_RING_TIMED") });
                columns.Add(new ColumnDetail() { field = "STATE_RING_TIME", width = 150, title = GetColumnTitle("STATE_RING_TIME") });
                columns.Add(new ColumnDetail() { field = "EXCEPTIOND", width = 150, title = GetColumnTitle("EXCEPTIOND") });
            }
            return columns;
        }

        /// <summary>
        /// Maps a field name to its grid title. Display variants ending in D share the base title,
        /// so CALL_TYPED becomes CALL_TYPE and RECORD_STATUSD becomes RECORD_STATUS. The transfer
        /// display fields shorten to TRANSFER_START and TRANSFER_END. Names not listed, including
        /// EXCEPTIOND, are returned unchanged by the default case.
        /// </summary>
        protected override string GetColumnTitle(string fieldName)
        {
            switch (fieldName)
            {
                case "CALL_ID":
                    return "CALL_ID";
                case "EXTENSION_NUMBER":
                    return "EXTENSION_NUMBER";
                case "USER_ID":
                    return "USER_ID";
                case "FC_D":
                    return "FC_D";
                case "PRSTRANS_ID":
                    return "PRSTRANS_ID";
                case "EXCEPTION_TYPED":
                    return "EXCEPTION_TYPE";
                case "CALL_TYPED":
                    return "CALL_TYPE";
                case "CALL_TYPE":
                    return "CALL_TYPE";
                case "CALL_STATED":
                    return "CALL_STATE";
                case "CALL_STATE":
                    return "CALL_STATE";
                case "CALL_TYPE_START_TIMED":
                    return "CALL_TYPE_START_TIME";
                case "CALL_TYPE_START_TIME":
                    return "CALL_TYPE_START_TIME";
                case "STATE_RING_TIME":
                    return "STATE_RING_TIME";
                case "STATE_RING_TIMED":
                    return "STATE_RING_TIME";
                case "FIRST_RING_TIME":
                    return "FIRST_RING_TIME";
                case "FIRST_RING_TIMED":
                    return "FIRST_RING_TIME";
                case "USER_NAMED":
                    return "USER_NAME";
                case "USER_NAME":
                    return "USER_NAME";
                case "ACTUAL_TRANSFER_START_TIMED":
                    return "TRANSFER_START";
                case "ACTUAL_TRANSFER_END_TIMED":
                    return "TRANSFER_END";
                case "TIMESTAMP":
                    return "TIMESTAMP";
                case "SESSION_START_TIME":
                    return "SESSION_START_TIME";
                case "SESSION_END_TIME":
                    return "SESSION_END_TIME";
                case "EXT_START_USER_ID":
                    return "EXT_START_USER_ID";
                case "USER_NAME2":
                    return "USER_NAME2";
                case "ORIGINAL_DIALED":
                    return "ORIGINAL_DIALED";
                case "DIALED_DISPLAY_NAME":
                    return "DIALED_DISPLAY_NAME";
                case "MODIFIED_DIALED":
                    return "MODIFIED_DIALED";
                case "PREFIX_RULE":
                    return "PREFIX_RULE";
                case "PREFIX_RULE_ID":
                    return "PREFIX_RULE_ID";
                case "CONTEXT_NAME":
                    return "CONTEXT_NAME";
                case "CONTEXT_ID":
                    return "CONTEXT_ID";
                case "CONF_DIRECT":
                    return "CONF_DIRECT";
                case "TRANSFER_START_TIME":
                    return "TRANSFER_START_TIME";
                case "TRANSFER_END_TIME":
                    return "TRANSFER_END_TIME";
                case "PARK_RETRIEVAL":
                    return "PARK_RETRIEVAL";
                case "CALL_DIRECTION":
                    return "CALL_DIRECTION";
                case "ELAPSED_TIME":
                    return "ELAPSED_TIME";
                case "CODEC":
                    return "CODEC";
                case "BILLED_SECONDS":
                    return "BILLED_SECONDS";
                case "RECORD_STATUS":
                    return "RECORD_STATUS";
                case "RECORD_STATUSD":
                    return "RECORD_STATUS";
                case "ANSWERED":
                    return "ANSWERED";
                case "ANSWEREDD":
                    return "ANSWERED";
                case "EXTENSION_NUM":
                    return "EXTENSION_NUM";
                default:
                    return fieldName;
            }
        }
    }
}
