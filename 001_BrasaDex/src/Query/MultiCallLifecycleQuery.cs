/*
 * Builds and runs a call-lifecycle report against a Firebird database, returning one dynamic row
 * per call that holds only the columns named in the report's SELECT_STRING. ExecuteInternal opens
 * one transaction, calls base-class helpers that fill temp tables for the report window and
 * filters, then runs the SQL from BuildQueryString on that same transaction and reads each column
 * back by position. BuildQueryString and ExecuteInternal test SELECT_STRING with the same checks
 * in the same order, which keeps the column index in step between the two. GetColumnsInternal and
 * GetColumnTitle describe the grid columns. GetFilters rewrites the report's where filters into
 * Firebird LIKE and SIMILAR TO forms before they are handed to the filtered-calls step.
 */
using BrasaDex.DataAccess;
using BrasaDex.Model;
using MelbeRa;
using FirebirdSql.Data.FirebirdClient;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Dynamic;
using System.Linq;

namespace BrasaDex.Query
{
    /// <summary>
    /// State shared across calls: the constructors set _startTime, _endTime and
    /// _specialFilterFields. ExecuteInternal reads the two times, and SetToDoubleQuote reads the
    /// dictionary.
    /// </summary>
    public class MultiCallLifecycleQuery : CallDetailQuerySupportBase
    {

        /// <summary>
        /// With a spec, the report window comes from its INTERVAL, resolved for the spec's USER_ID
        /// or for 0 when that is null. The window is stored as local times, which ExecuteInternal
        /// later converts to UTC. With a null spec the times keep whatever the base set, and
        /// ExecuteInternal returns an empty list anyway.
        /// </summary>
        public MultiCallLifecycleQuery(REPORT reportSpec)
            : base(reportSpec)
        {
            if (reportSpec != null)
            {
                ReportInterval range = _reportSpec.INTERVAL.GetInterval(DateTimeExtensions.MinDateFrom.call, _reportSpec.USER_ID ?? 0);
                _startTime = range.Start;
                _endTime = range.End;
            }

            // A fresh empty dictionary, so SetToDoubleQuote finds no key until entries are added
            // to it.
            _specialFilterFields = new Dictionary<string, Tuple<EvaluateFilterDelegate, List<Tuple<string, string>>>>();
        }


        /// <summary>
        /// Same setup as the other constructor, except that a ReportView is also passed to the
        /// base.
        /// </summary>
        public MultiCallLifecycleQuery(REPORT reportSpec, ReportView reportView)
            : base(reportSpec, reportView)
        {
            if (reportSpec != null)
            {
                ReportInterval range = _reportSpec.INTERVAL.GetInterval(DateTimeExtensions.MinDateFrom.call, _reportSpec.USER_ID ?? 0);
                _startTime = range.Start;
                _endTime = range.End;
            }
            _specialFilterFields = new Dictionary<string, Tuple<EvaluateFilterDelegate, List<Tuple<string, string>>>>();
        }

        /// <summary>
        /// Builds the final SELECT from fragments: selected columns, a fixed FROM with inner joins,
        /// the optional LEFT JOINs those columns need, then the always-present queue joins. The out
        /// dictionary comes back empty, so the SQL uses no bound parameters. It reads only temp
        /// tables that must already be filled on the caller's transaction.
        /// </summary>
        protected string BuildQueryString(out Dictionary<string, object> queryParams)
        {
            queryParams = new Dictionary<string, object>();
            
            string workingQuery = null;
            string queryFields = string.Empty;
            string joinClause = string.Empty;
            string queueJoinClause = string.Empty;
            string whereClause = string.Empty;
            string groupByClause = string.Empty;
            string orderByClause = string.Empty;
            string limitClause = string.Empty;
            string fromClause = string.Empty;

            // Each flag stands for one optional temp table needed by a selected column and adds
            // exactly one LEFT JOIN block further down.
            bool hasStatusDetail = false;
            bool hasOfferedPackets = false;
            bool hasLastOnHold = false;
            bool hasConnectedPackets = false;
            bool hasTransferred = false;
            bool hasCallIdMapping = false;
            bool hasParkingSlot = false;
            bool hasUnpark = false;
            bool hasMonitorJoin = false;

            // callid is always column 0, and ExecuteInternal reads it first without any check.
            queryFields += @"
SELECT c.callid";
            // Contains is a substring test on the whole comma-separated SELECT_STRING, so
            // "a,offeredstart,b" selects this column. The order of these checks must stay
            // identical to the read order in ExecuteInternal, or values land in the wrong row
            // properties.
            if (_reportSpec.SELECT_STRING.Contains("offeredstart"))
            {
                queryFields += @", CAST(allcallswithparkeddata.offeredstart as TIMESTAMP)";
            }
            if (_reportSpec.SELECT_STRING.Contains("alertduration"))
            {
                queryFields += @", allcallswithparkeddata.alertduration";
            }
            if (_reportSpec.SELECT_STRING.Contains("clearedstart"))
            {
                queryFields += @", CAST(allcallswithparkeddata.clearedstart as TIMESTAMP)";
            }
            if (_reportSpec.SELECT_STRING.Contains("offeredorigin"))
            {
                queryFields += @", allcallswithparkeddata.offeredorigin";
            }
            if (_reportSpec.SELECT_STRING.Contains("offeredrecipient"))
            {
                queryFields += @", allcallswithparkeddata.offeredrecipient";
            }
            if (_reportSpec.SELECT_STRING.Contains("queuegroup"))
            {
                queryFields += @", allcallswithparkeddata.queuegroup";
            }
            // Only the qualified spelling selects this column; a bare "unparked" entry in
            // SELECT_STRING does not. GetColumnsInternal maps the qualified name to the grid field
            // "unparked".
            if (_reportSpec.SELECT_STRING.Contains("allcallswithparkeddata.unparked"))
            {
                queryFields += @", allcallswithparkeddata.unparked";
            }
            if (_reportSpec.SELECT_STRING.Contains("spannedstart"))
            {
                // Columns taken from sd set hasStatusDetail, which adds the sd join. The CAST to
                // TIMESTAMP lets the reader return a DateTime for the UTC conversion.
                queryFields += @", CAST(sd.spannedstart as TIMESTAMP)";
                hasStatusDetail = true;
            }
            if (_reportSpec.SELECT_STRING.Contains("callduration"))
            {
                queryFields += @", sd.callduration";
                hasStatusDetail = true;
            }
            if (_reportSpec.SELECT_STRING.Contains("bridgestart"))
            {
                queryFields += @", CAST(sd.bridgestart as TIMESTAMP)";
                hasStatusDetail = true;
            }
            if (_reportSpec.SELECT_STRING.Contains("disconnectreason"))
            {
                // This column is read from sd, so it also needs the status detail join.
                queryFields += @", sd.disconnectreason";
                hasStatusDetail = true;
            }
            // This column also sets hasLastOnHold, which adds the sd1 join in addition to sd.
            if (_reportSpec.SELECT_STRING.Contains("lastonholdrecipient"))
            {
                queryFields += @", sd.lastonholdrecipient";
                hasLastOnHold = true;
                hasStatusDetail = true;
            }
            if (_reportSpec.SELECT_STRING.Contains("lastonholdorigin"))
            {
                queryFields += @", sd.lastonholdorigin";
                hasStatusDetail = true;
            }
            if (_reportSpec.SELECT_STRING.Contains("isdisconnectclear"))
            {
                queryFields += @", sd.isdisconnectclear";
                hasStatusDetail = true;
            }
            if (_reportSpec.SELECT_STRING.Contains("controllingrecipient"))
            {
                // controllingrecipient is read from connectedpktstotemp (cpd), so it needs that
                // join rather than sd.
                queryFields += @", cpd.controllingrecipient";
                hasConnectedPackets = true;
            }
            if (_reportSpec.SELECT_STRING.Contains("forwardedfrom"))
            {
                // forwardedfrom comes from transferedtotemp, joined on the original call id.
                queryFields += @", ttemp.forwardedfrom";
                hasTransferred = true;
            }
            if (_reportSpec.SELECT_STRING.Contains("callername"))
            {
                queryFields += @", allcallswithparkeddata.callername";
            }
            if (_reportSpec.SELECT_STRING.Contains("dnis"))
            {
                // dnis needs two joins, from callidmappingtotemp to sourcecallstotemp (alias scd),
                // added under hasCallIdMapping.
                queryFields += @", scd.dnis";
                hasCallIdMapping = true;
            }
            if (_reportSpec.SELECT_STRING.Contains("callerid"))
            {
                queryFields += @", allcallswithparkeddata.callerid";
            }
            if (_reportSpec.SELECT_STRING.Contains("organization"))
            {
                queryFields += @", allcallswithparkeddata.organization";
            }
            if (_reportSpec.SELECT_STRING.Contains("unparkstart"))
            {
                // unparkstart is read from receptionistdatatotemp (rdt), so it sets hasUnpark. It
                // also sets hasStatusDetail.
                queryFields += @", rdt.unparkstart";
                hasUnpark = true;
                hasStatusDetail = true;
            }
            if (_reportSpec.SELECT_STRING.Contains("controllingparty"))
            {
                queryFields += @", sd.controllingparty";
                hasStatusDetail = true;
            }
            if (_reportSpec.SELECT_STRING.Contains("controllinggroup"))
            {
                queryFields += @", sd.controllinggroup";
                hasStatusDetail = true;
            }
            if (_reportSpec.SELECT_STRING.Contains("parkingslot"))
            {
                // The cast to INTEGER makes the slot numeric in SQL, but ExecuteInternal still
                // turns it into a string. The flag adds the scdTemp join.
                queryFields += @", CAST(sd.parkingslot as INTEGER)";
                hasParkingSlot = true;
                hasStatusDetail = true;
            }
            if (_reportSpec.SELECT_STRING.Contains("peerchain"))
            {
                queryFields += @", sd.peerchain";
                hasStatusDetail = true;
            }

            // Inner joins: a call yields rows only if it is present in callstotemp,
            // allcallswithparkeddata and dispatchedcallstotemp.
            fromClause += @"FROM callstotemp c
INNER JOIN allcallswithparkeddata
ON (c.callid = allcallswithparkeddata.callid)
INNER JOIN dispatchedcallstotemp d
ON (allcallswithparkeddata.callid = d.callid)
";

            // Always appended, even though no selected column comes from these tables. Being LEFT
            // JOINs, they keep calls that have no pull-group row. A call with several matching
            // pull-group or acd rows produces one result row per match.
            queueJoinClause +=
@"LEFT JOIN pullgroupcallstotemp pullgroupcalls
ON d.id = pullgroupcalls.fromid
LEFT JOIN acdpktstotemp 
ON (acdpktstotemp.lifecycleid = pullgroupcalls.lifecycleid)
";

            orderByClause = orderByClause ?? "";

            if (hasMonitorJoin)
            {
                joinClause +=
@"LEFT JOIN monitorpktstotemp m
ON (d.id = m.id)
";
            }
            // Joining on lastrecordid gives sd at most one status record per call: the one the
            // call row points to as its last.
            if (hasStatusDetail)
            {
                joinClause +=
@"LEFT JOIN statusdetailtotemp sd
ON (sd.recordid = allcallswithparkeddata.lastrecordid)
";
            }
            if (hasOfferedPackets)
            {
                joinClause +=
@"LEFT JOIN offeredpktstotemp opd
ON (allcallswithparkeddata.callid = opd.callid)
";
            }
            // sd1 keeps, for each call, only the state 4 row with the latest offeredstartdt, with
            // ties broken by the higher recordid. NOT EXISTS rejects any candidate that has a
            // later row. Example: rows (t1,r5), (t2,r3) and (t2,r7) leave only (t2,r7).
            if (hasLastOnHold)
            {
                joinClause +=
@"LEFT JOIN statusdetailtotemp sd1
ON (sd1.callid = allcallswithparkeddata.callid)
AND sd1.state = 4
AND NOT EXISTS (SELECT 1
                FROM statusdetailtotemp sdttemp
                WHERE sdttemp.callid = allcallswithparkeddata.callid
                AND (sdttemp.offeredstartdt > sd1.offeredstartdt OR (sdttemp.offeredstartdt = sd1.offeredstartdt AND sdttemp.recordid > sd1.recordid)) 
                AND sdttemp.state = 4)
";
            }
            // cpd joins on callid, so each connected-packet row for a call gives its own result
            // row.
            if (hasConnectedPackets)
            {
                joinClause +=
@"LEFT JOIN connectedpktstotemp cpd
ON (allcallswithparkeddata.callid = cpd.callid)
";
            }
            if (hasTransferred)
            {
                joinClause +=
@"LEFT JOIN transferedtotemp ttemp
ON c.callid = ttemp.originalcallid
";
            }
            // The mapping table turns callid into originalid, which is then used to find the
            // source-call row scd that supplies dnis.
            if (hasCallIdMapping)
            {
                joinClause +=
@"LEFT JOIN callidmappingtotemp cmt
ON c.callid = cmt.originalcallid
LEFT JOIN sourcecallstotemp scd
ON cmt.originalid = scd.originalid
";
            }
            // The CASE rewrites callidchain1 before comparing it with callidchain. The longer
            // prefixes are tested first, so their order matters: "88001" matches "8800" and
            // becomes "8001", "8805" matches "880" and becomes "805", "881" becomes "81", and any
            // plain four digits stay as they are. Anything else yields NULL, which never matches.
            if (hasParkingSlot)
            {
                joinClause +=
@"LEFT JOIN sourcecallstotemp scdTemp
ON scdTemp.callidchain = 
--end result while still in varchar needs to equate to 8xxx as PS is 8xxx
	 CASE WHEN SUBSTRING(scdTemp.callidchain1 FROM 1 FOR 4)= '8800' THEN  SUBSTRING(scdTemp.callidchain1 FROM 2 FOR 4)
		   WHEN SUBSTRING(scdTemp.callidchain1 FROM 1 FOR 3)= '880' THEN  SUBSTRING(scdTemp.callidchain1 FROM 2 FOR 3)	
		   WHEN SUBSTRING(scdTemp.callidchain1 FROM 1 FOR 2)= '88' THEN  SUBSTRING(scdTemp.callidchain1 FROM 2 FOR 2)
		   WHEN scdTemp.callidchain1 SIMILAR TO '[0-9]{4}' THEN  scdTemp.callidchain1
		END
";
            }
            if (hasUnpark)
            {
                joinClause +=
@"LEFT JOIN receptionistdatatotemp rdt
ON (rdt.callid = allcallswithparkeddata.callid)
";
            }

            // Layout: SELECT list, FROM, optional joins, queue joins, where, optional group by,
            // order by, limit, each separated by Environment.NewLine.
            workingQuery = string.Format(
               @"{0}{1}{2}{3}
"
           , queryFields, Environment.NewLine, fromClause, Environment.NewLine
           );
            string retValue = workingQuery;
            // whereClause is empty here. The report filters are handed to
            // InsertCallIDIntoFilteredCallsTemp in ExecuteInternal, and rows can also be dropped
            // by RemoveRowSpecialFiltering.
            workingQuery = retValue + string.Format(@"{0}{1}{2}{3}{4}", joinClause, Environment.NewLine, queueJoinClause, Environment.NewLine, whereClause);
            // GROUP BY is only added when non-empty, so no blank clause keyword is emitted.
            if (!string.IsNullOrEmpty(groupByClause))
            {
                workingQuery += string.Format(@"{0}{1}", Environment.NewLine, groupByClause);
            }
            workingQuery += Environment.NewLine;
            workingQuery += string.Format(@"{0}{1}{2}", orderByClause, Environment.NewLine, limitClause);
            return workingQuery;
        }

        /// <summary>
        /// Runs the whole report inside one connection and transaction: fill temp tables, run the
        /// built SELECT, then map each surviving row to an ExpandoObject in the order the columns
        /// were selected.
        /// </summary>
        protected override IEnumerable<dynamic> ExecuteInternal()
        {
            // Returns early because GetFilters and everything below dereference _reportSpec.
            if (_reportSpec == null)
            {
                return new List<dynamic>();
            }

            // Filters are built before the connection opens. They only reach the database through
            // InsertCallIDIntoFilteredCallsTemp.
            IEnumerable<FilterQueryBuilder.Filter> filters = GetFilters();

            var retValue = new List<dynamic>();

            // If the factory yields null, nothing runs and the empty list is returned.
            using (FBEntities dbInfo = UnitTestAware.FBEntities())
            {
                if (dbInfo != null)
                {
                    // open connection so it stays open throughout the whole method call
                    Dictionary<string, object> queryParams = new Dictionary<string, object>();
                    // The window bounds are converted from the user's local time to UTC for the
                    // temp-table fill. A null USER_ID becomes 0 through Convert.ToInt64, matching
                    // the ?? 0 in the constructors.
                    queryParams.Add("startTime", TimeZoneHelper.ToUTC(_startTime, Convert.ToInt64(_reportSpec.USER_ID)));
                    queryParams.Add("endTime", TimeZoneHelper.ToUTC(_endTime, Convert.ToInt64(_reportSpec.USER_ID)));

                    dbInfo.Database.Connection.Open();
                    // The temp-table inserts and the final SELECT all use this one transaction, so
                    // the SELECT sees the rows those inserts wrote.
                    var trans = (FbTransaction)dbInfo.Database.Connection.BeginTransaction();

                    // These fill steps must run before the final SELECT, which reads the temp
                    // tables. Keep them in this order on this transaction.
                    InsertCallsInRangeToTemp(trans, queryParams);
                    InsertCallStatesInRangeToTemp(trans);
                    InsertCallIDIntoFilteredCallsTemp(trans, filters);

                    // build final query
                    Dictionary<string, object> queryParamsNew = null;
                    // queryParamsNew comes back empty. It is passed both to the reader and to
                    // RemoveRowSpecialFiltering.
                    string queryString = BuildQueryString(out queryParamsNew);

                    using (DbDataReader rdr = BaseQuery.ReportReader(queryString, queryParamsNew, trans))
                    {
                        // Every timestamp read below is converted from UTC into this per-user zone
                        // before formatting.
                        var tz = TimeZoneHelper.FensatixServerTZ(Convert.ToInt64(_reportSpec.USER_ID));

                        while (rdr.Read())
                        {
                            // Rejected rows are skipped before any column is read, so they never
                            // reach retValue.
                            if (RemoveRowSpecialFiltering(rdr, queryParamsNew))
                            {
                                continue;
                            }

                            dynamic row = new ExpandoObject();
                            // The row is added to the list first and filled afterwards; because it
                            // is a reference, the later property assignments still show up in
                            // retValue.
                            retValue.Add(row);
                            // current is the next column index, and each selected branch below
                            // advances it exactly once. Example: for "offeredstart,callername",
                            // callid is 0, offeredstart is 1 and callername is 2.
                            int current = 0;

                            row.callid = Convert.ToInt64(rdr[current++]);

                            DateTime dt;

                            if (_reportSpec.SELECT_STRING.Contains("offeredstart"))
                            {
                                // The UTC value is shifted into tz and formatted with
                                // ToGridDateTime. This branch and clearedstart have no DBNull
                                // check, unlike spannedstart and bridgestart.
                                dt = TimeZoneInfo.ConvertTimeFromUtc(Convert.ToDateTime(rdr[current++]), tz);
                                row.offeredstart = dt.ToGridDateTime();
                            }

                            if (_reportSpec.SELECT_STRING.Contains("alertduration"))
                            {
                                row.alertduration = Convert.ToInt64(rdr[current++]);
                            }

                            if (_reportSpec.SELECT_STRING.Contains("clearedstart"))
                            {
                                dt = TimeZoneInfo.ConvertTimeFromUtc(Convert.ToDateTime(rdr[current++]), tz);
                                row.clearedstart = dt.ToGridDateTime();
                            }

                            if (_reportSpec.SELECT_STRING.Contains("offeredorigin"))
                            {
                                // The DBNull test runs before current is advanced, so the same
                                // index is read twice and then moved on.
                                row.offeredorigin = rdr[current] is DBNull ? "" : rdr[current].ToString();
                                current++;
                            }

                            if (_reportSpec.SELECT_STRING.Contains("offeredrecipient"))
                            {
                                row.offeredrecipient = rdr[current] is DBNull ? "" : rdr[current].ToString();
                                current++;
                            }

                            if (_reportSpec.SELECT_STRING.Contains("queuegroup"))
                            {
                                row.queuegroup = rdr[current] is DBNull ? "" : rdr[current].ToString();
                                current++;
                            }

                            if (_reportSpec.SELECT_STRING.Contains("allcallswithparkeddata.unparked"))
                            {
                                // Stored as the text "True" or "False", not as a bool.
                                row.unparked = Convert.ToBoolean(rdr[current++]).ToString();
                            }

                            if (_reportSpec.SELECT_STRING.Contains("spannedstart"))
                            {
                                // A null spannedstart becomes an empty string; otherwise it is
                                // converted and formatted like offeredstart.
                                row.spannedstart = rdr[current] is DBNull ? "" : TimeZoneInfo.ConvertTimeFromUtc(Convert.ToDateTime(rdr[current]), tz).ToGridDateTime();
                                current++;
                            }

                            if (_reportSpec.SELECT_STRING.Contains("callduration"))
                            {
                                // The cast to object lets the conditional mix types, so
                                // callduration is either "" or a long, depending on the row.
                                row.callduration = rdr[current] is DBNull ? (object)"" : Convert.ToInt64(rdr[current]);
                                current++;
                            }

                            if (_reportSpec.SELECT_STRING.Contains("bridgestart"))
                            {
                                row.bridgestart = rdr[current] is DBNull ? "" : TimeZoneInfo.ConvertTimeFromUtc(Convert.ToDateTime(rdr[current]), tz).ToGridDateTime();
                                current++;
                            }

                            if (_reportSpec.SELECT_STRING.Contains("disconnectreason"))
                            {
                                // No DBNull check here, but DBNull.ToString() returns an empty
                                // string, so a null gives the same "" as in the checked branches.
                                row.disconnectreason = rdr[current++].ToString();
                            }

                            if (_reportSpec.SELECT_STRING.Contains("lastonholdrecipient"))
                            {
                                row.lastonholdrecipient = rdr[current] is DBNull ? "" : rdr[current].ToString();
                                current++;
                            }

                            if (_reportSpec.SELECT_STRING.Contains("lastonholdorigin"))
                            {
                                row.lastonholdorigin = rdr[current] is DBNull ? "" : rdr[current].ToString();
                                current++;
                            }

                            if (_reportSpec.SELECT_STRING.Contains("isdisconnectclear"))
                            {
                                row.isdisconnectclear = rdr[current] is DBNull ? "" : rdr[current].ToString();
                                current++;
                            }

                            if (_reportSpec.SELECT_STRING.Contains("controllingrecipient"))
                            {
                                // Same as disconnectreason: a null becomes "" through
                                // DBNull.ToString().
                                row.controllingrecipient = rdr[current++].ToString();
                            }

                            if (_reportSpec.SELECT_STRING.Contains("forwardedfrom"))
                            {
                                row.forwardedfrom = rdr[current++].ToString();
                            }

                            if (_reportSpec.SELECT_STRING.Contains("callername"))
                            {
                                row.callername = rdr[current] is DBNull ? "" : rdr[current].ToString();
                                current++;
                            }

                            if (_reportSpec.SELECT_STRING.Contains("dnis"))
                            {
                                row.dnis = rdr[current] is DBNull ? "" : rdr[current].ToString();
                                current++;
                            }

                            if (_reportSpec.SELECT_STRING.Contains("callerid"))
                            {
                                row.callerid = rdr[current] is DBNull ? "" : rdr[current].ToString();
                                current++;
                            }

                            if (_reportSpec.SELECT_STRING.Contains("organization"))
                            {
                                row.organization = rdr[current] is DBNull ? "" : rdr[current].ToString();
                                current++;
                            }

                            if (_reportSpec.SELECT_STRING.Contains("unparkstart"))
                            {
                                // unparkstart is passed on as the provider's string form, without
                                // the time zone conversion used for the other timestamps.
                                row.unparkstart = rdr[current++].ToString();
                            }

                            if (_reportSpec.SELECT_STRING.Contains("controllingparty"))
                            {
                                row.controllingparty = rdr[current] is DBNull ? "" : rdr[current].ToString();
                                current++;
                            }

                            if (_reportSpec.SELECT_STRING.Contains("controllinggroup"))
                            {
                                row.controllinggroup = rdr[current] is DBNull ? "" : rdr[current].ToString();
                                current++;
                            }

                            if (_reportSpec.SELECT_STRING.Contains("parkingslot"))
                            {
                                // The value arrives as an INTEGER from the cast in the query and
                                // is stored as its text.
                                row.parkingslot = rdr[current] is DBNull ? "" : rdr[current].ToString();
                                current++;
                            }

                            if (_reportSpec.SELECT_STRING.Contains("peerchain"))
                            {
                                row.peerchain = rdr[current] is DBNull ? "" : rdr[current].ToString();
                                current++;
                            }
                        }

                        // The commit runs only after every row has been read, while the reader is
                        // still open on this transaction.
                        trans.Commit();

                        rdr.Dispose();
                    }
                }
            }
            return retValue;
        }


        /// <summary>
        /// Describes grid columns. With a spec they follow SELECT_STRING order; without one a fixed
        /// default layout is used.
        /// </summary>
        protected override IEnumerable<ColumnDetail> GetColumnsInternal()
		{
			var columnDetails = new List<ColumnDetail>();

			if (_reportSpec != null)
			{
				// Split on ',' with exact, untrimmed comparisons: "a, offeredstart" yields "
				// offeredstart", which falls into the generic branch with the raw name as its
				// title. A null SELECT_STRING gives a single callid column.
				foreach (var field in (_reportSpec.SELECT_STRING ?? "callid").Split(','))
				{
					if (field == "callid")
					{
						// Unlike the default layout, callid is shown here, not hidden.
						columnDetails.Add(new ColumnDetail { field = field, hidden = false, title = GetColumnTitle(field), width = 100 });
					}
					else if (field == "offeredstart" || field == "clearedstart"
                        || field == "spannedstart" || field == "bridgestart")
					{
						// Date columns use the resource date format. The Kendo template parses and
						// formats the value when it is not null, and shows new Date(0), the Unix
						// epoch, when it is null.
						columnDetails.Add(new ColumnDetail
						{
							field = field,
							width = 150,
							format = "{0:" + Resources.CallDetailReport.DateTimeFormat + "}",
							template = string.Format("#= {0} != null ? kendo.toString(kendo.parseDate({0}), '{1}') : kendo.toString(new Date(0), '{1}') #", field, Resources.CallDetailReport.DateTimeFormat),
							title = GetColumnTitle(field)
						});
					}
					else if (field == "allcallswithparkeddata.unparked")
					{
						// The qualified select name is exposed as "unparked" so it matches the
						// row.unparked property set in ExecuteInternal.
						columnDetails.Add(new ColumnDetail
						{
							field = "unparked",
							width = 100,
							title = GetColumnTitle("unparked")
						});
					}
					else
					{
						// All other fields, alertduration included, get width 100 and a looked-up
						// title.
						columnDetails.Add(new ColumnDetail { field = field, width = 100, title = GetColumnTitle(field) });
					}
				}
			}
            else
            {
                // Default layout without a spec: every field ExecuteInternal can produce, with
                // callid hidden.
                columnDetails.Add(new ColumnDetail { field = "callid", hidden = true });
                columnDetails.Add(new ColumnDetail { field = "offeredstart", width = 200, title = GetColumnTitle("offeredstart") });
                columnDetails.Add(new ColumnDetail { field = "alertduration", width = 150, title = GetColumnTitle("alertduration") });
                columnDetails.Add(new ColumnDetail { field = "clearedstart", width = 200, title = GetColumnTitle("clearedstart") });
                columnDetails.Add(new ColumnDetail { field = "controllingrecipient", width = 150, title = GetColumnTitle("controllingrecipient") });
                columnDetails.Add(new ColumnDetail { field = "forwardedfrom", width = 150, title = GetColumnTitle("forwardedfrom") });
                columnDetails.Add(new ColumnDetail { field = "callername", width = 150, title = GetColumnTitle("callername") });
                columnDetails.Add(new ColumnDetail { field = "offeredorigin", width = 150, title = GetColumnTitle("offeredorigin") });
                columnDetails.Add(new ColumnDetail { field = "offeredrecipient", width = 150, title = GetColumnTitle("offeredrecipient") });
                columnDetails.Add(new ColumnDetail { field = "dnis", width = 150, title = GetColumnTitle("dnis") });
                columnDetails.Add(new ColumnDetail { field = "callerid", width = 150, title = GetColumnTitle("callerid") });
                columnDetails.Add(new ColumnDetail { field = "organization", width = 150, title = GetColumnTitle("organization") });
                columnDetails.Add(new ColumnDetail { field = "queuegroup", width = 150, title = GetColumnTitle("queuegroup") });
                columnDetails.Add(new ColumnDetail { field = "unparked", width = 150, title = GetColumnTitle("unparked") });
                columnDetails.Add(new ColumnDetail { field = "unparkstart", width = 150, title = GetColumnTitle("unparkstart") });
                columnDetails.Add(new ColumnDetail { field = "lastonholdrecipient", width = 150, title = GetColumnTitle("lastonholdrecipient") });
                columnDetails.Add(new ColumnDetail { field = "disconnectreason", width = 150, title = GetColumnTitle("disconnectreason") });
                columnDetails.Add(new ColumnDetail { field = "spannedstart", width = 150, title = GetColumnTitle("spannedstart") });
                columnDetails.Add(new ColumnDetail { field = "callduration", width = 150, title = GetColumnTitle("callduration") });
                columnDetails.Add(new ColumnDetail { field = "bridgestart", width = 150, title = GetColumnTitle("bridgestart") });
                columnDetails.Add(new ColumnDetail { field = "controllingparty", width = 150, title = GetColumnTitle("controllingparty") });
                columnDetails.Add(new ColumnDetail { field = "lastonholdorigin", width = 150, title = GetColumnTitle("lastonholdorigin") });
                columnDetails.Add(new ColumnDetail { field = "isdisconnectclear", width = 150, title = GetColumnTitle("isdisconnectclear") });
                columnDetails.Add(new ColumnDetail { field = "controllinggroup", width = 150, title = GetColumnTitle("controllinggroup") });
                columnDetails.Add(new ColumnDetail { field = "parkingslot", width = 150, title = GetColumnTitle("parkingslot") });
                columnDetails.Add(new ColumnDetail { field = "peerchain", width = 150, title = GetColumnTitle("peerchain") });
            }

            return columnDetails;
        }

		/// <summary>
		/// Maps a field name to its localized column title. Any name not listed, such as a value
		/// with stray spaces, is returned unchanged as its own title.
		/// </summary>
		protected override string GetColumnTitle(string fieldName)
		{
			switch (fieldName)
			{
				case "callid":
					return Resources.CallDetailReport.CallIDColumnTitle;
				case "offeredstart":
					return Resources.CallDetailReport.OfferedStartColumnTitle;
				case "acknowledgedstart":
					return Resources.CallDetailReport.AcknowledgedStartColumnTitle;
                case "clearedstart":
                    return Resources.CallDetailReport.ClearedStartColumnTitle;
                case "wrapupexpires":
                    return Resources.CallDetailReport.WrapupExpiresColumnTitle;
                case "spannedstart":
                    return Resources.CallDetailReport.SpannedStartColumnTitle;
                case "bridgestart":
                    return Resources.CallDetailReport.BridgeStartColumnTitle;
                case "imrstart":
                    return Resources.CallDetailReport.ImrStartColumnTitle;
                case "disconnectstart":
                    return Resources.CallDetailReport.DisconnectStartTitle;
                case "disconnectreason":
                    return Resources.CallDetailReport.DisconnectReasonTitle;
                case "isdisconnectclear":
                    return Resources.CallDetailReport.IsDisconnectTitle;
                case "parkingslot":
                    return Resources.CallDetailReport.PSColumnTitle;
                case "dnis":
                    return Resources.CallDetailReport.DNISColumnTitle;
                case "callerid":
                    return Resources.CallDetailReport.CallerIdColumnTitle;
                case "callername":
                    return Resources.CallDetailReport.CallerNameColumnTitle;
                case "organization":
                    return Resources.CallDetailReport.OrganizationColumnTitle;
                case "controllingparty":
                    return Resources.CallDetailReport.ControllingPartyColumnTitle;
                case "controllinggroup":
                    return Resources.CallDetailReport.ControllingGroupColumnTitle;
                case "controllingrecipient":
                    return Resources.CallDetailReport.ControllingRecipientColumnTitle;
                case "lastonholdrecipient":
                    return Resources.CallDetailReport.LastOnHoldRecipientColumnTitle;
                case "lastonholdorigin":
                    return Resources.CallDetailReport.LastOnHoldOriginColumnTitle;
                case "queuegroup":
                    return Resources.CallDetailReport.QueueGroupColumnTitle;
                case "forwardedfrom":
                    return Resources.CallDetailReport.ForwardedFromColumnTitle;
                case "originalstate":
                    return Resources.CallDetailReport.OriginalStateColumnTitle;
                case "linestate":
                    return Resources.CallDetailReport.LineStateColumnTitle;
                case "ports":
                    return Resources.CallDetailReport.PortsColumnTitle;
                case "direction":
                    return Resources.CallDetailReport.DirectionColumnTitle;
                case "offeredorigin":
                    return Resources.CallDetailReport.OfferedOriginColumnTitle;
                case "offeredrecipient":
                    return Resources.CallDetailReport.OfferedRecipientColumnTitle;
                case "alertduration":
                    return Resources.CallDetailReport.AlertDurationColumnTitle;
                case "callduration":
                    return Resources.CallDetailReport.CallDurationColumnTitle;
                case "peerchain":
                    return Resources.CallDetailReport.PeerChainColumnTitle;
                case "unparked":
                    return Resources.CallDetailReport.UnparkedColumnTitle;
                case "unparkstart":
                    return Resources.CallDetailReport.UnparkStartColumnTitle;
                default:
					return fieldName;
			}
		}
        /// <summary>
        /// Returns the report's where filters after three in-place rewrites, applied in order:
        /// SetToDoubleQuote, SetContainsWhere, then the LIKE conversion. With an empty WHERE_STRING
        /// the builder is not called and an empty list is returned.
        /// </summary>
        protected IEnumerable<FilterQueryBuilder.Filter> GetFilters()
        {
            List<FilterQueryBuilder.Filter> filters = new List<FilterQueryBuilder.Filter>();

            if (!string.IsNullOrEmpty(_reportSpec.WHERE_STRING))
            {
                // The list comes from FilterQueryBuilder, and each rewrite below changes its
                // Filter objects in place.
                filters = FilterQueryBuilder.GetFilterQuery(_reportSpec, true);
                SetToDoubleQuote(filters);
                SetContainsWhere(filters);
                SetNotLikeToProperBracketFormat(filters);
            }
            return filters;
        }

        /// <summary>
        /// Only a Where exactly equal to "clearedstart" is rewritten to "LOWER(clearedstart)".
        /// Other spellings or casings are left unchanged.
        /// </summary>
        private void SetContainsWhere(List<FilterQueryBuilder.Filter> filters)
        {
            foreach (var filter in filters)
            {
                if (filter.Where == "clearedstart")
                {
                    filter.Where = "LOWER(clearedstart)";
                }
            }
        }

        /// <summary>
        /// Compares Op case-insensitively and rewrites LIKE as SIMILAR TO, wrapping the value as
        /// %(value)%. Example: "abc|def" becomes "%(abc|def)%", which under SIMILAR TO matches text
        /// containing either alternative anywhere.
        /// </summary>
        private void SetNotLikeToProperBracketFormat(List<FilterQueryBuilder.Filter> filters)
        {
            foreach (var filter in filters)
            {
                if (filter.Op.ToLower() == "not like")
                {
                    filter.Op = "NOT SIMILAR TO";
                    // A null or empty value is replaced by the literal text "NULL" instead of a
                    // pattern.
                    filter.Value = String.IsNullOrEmpty((string)filter.Value) ? "NULL" : String.Format(@"%({0})%", (string)filter.Value);
                }
                else if (filter.Op.ToLower() == "like")
                {
                    filter.Op = "SIMILAR TO";
                    filter.Value = String.IsNullOrEmpty((string)filter.Value) ? "NULL" : String.Format(@"%({0})%", (string)filter.Value);
                }
            }
            
        }

        /// <summary>
        /// Tests each filter's Where against _specialFilterFields, which the constructors leave
        /// empty.
        /// </summary>
        private void SetToDoubleQuote(List<FilterQueryBuilder.Filter> filters)
        {
            foreach (var filter in filters)
            {
                if (_specialFilterFields.ContainsKey(filter.Where))
                {
                }
            }
            
        }
    }
}
