/*
 * Builds the rows and grid columns of a per-user call totals report. The constructor derives the
 * UTC time range and the optional grouping period from the report spec, and every later method
 * reads these fields. ExecuteInternal stages the calls in range into temporary tables inside one
 * Firebird transaction. It then reads the call-state segments of each call and files each call
 * under exactly one scope per time interval. Finally it emits one dynamic row per user per
 * interval. GetIntervals and GetNearestInterval bucket times in the user's local time, and
 * GetColumnsInternal describes the grid columns that match the row fields.
 */
using BrasaDex.DataAccess;
using MelbeRa;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Dynamic;
using System.Linq;

namespace BrasaDex.Query
{
    /// <summary>
    /// Special query class to provide the totals required by the User Call Totals tab page
    /// </summary>
    public class UserCallTotalsQuery : CallDetailQuerySupportBase
    {
        /// <summary>
        /// With a null spec the range and period fields keep their defaults. Only the
        /// special-filter dictionary is set, and it is always empty.
        /// </summary>
        public UserCallTotalsQuery(REPORT reportSpec)
            : base(reportSpec)
        {
            if (null != reportSpec)
            {
                // USER_ID is a nullable read through .Value, so a spec without a user ID throws
                // here. The resulting start and end are later converted with ToUTC and
                // ToUserLocal.
                var interval = _reportSpec.INTERVAL.GetInterval(DateTimeExtensions.MinDateFrom.call, _reportSpec.USER_ID.Value);
                _startTime = interval.Start;
                _endTime = interval.End;

                // A null _period means no grouping. GetIntervals then yields a single interval,
                // and no Time value or column is produced.
                if (string.IsNullOrEmpty(_reportSpec.GROUP_BY) || _reportSpec.GROUP_BY == "None")
                {
                    _period = null;
                }
                else
                {
                    _period = new TimePeriod(_reportSpec.GROUP_BY.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }

            _specialFilterFields = new Dictionary<string, Tuple<EvaluateFilterDelegate, List<Tuple<string, string>>>>();
        }

        /// <summary>
        /// Build the query string used to select the required data
        /// </summary>
        /// <param name="queryParams">An output parameter that returns an optional set of parameter in the statement.</param>
        /// <returns>The query statement.</returns>
        protected string BuildQueryString(out Dictionary<string, object> queryParams)
        {
            // The returned dictionary starts empty. ExecuteInternal later sets @objectID in it
            // before each reader run.
            queryParams = new Dictionary<string, object>();

            string query = null;
            string select = string.Empty;
            string from = string.Empty;
            string filter = string.Empty;

            string orderby = string.Empty;

            // The column positions 0 to 8 must stay in this order, because ExecuteInternal reads
            // rdr[0], rdr[1], rdr[2], rdr[3], rdr[5] and rdr[8] by index. The coalesce calls
            // replace null connected IDs with -1 and a null old state with an empty string.
            select += "SELECT sm.ID, " +
                             "sm.START_TIME, " +
                             "sm.DURATION, " +
                             "cs.NEW_STATE, " +
                             "coalesce(cs.OLD_STATE, '') as OLD_STATE, " +
                             "coalesce(cs.CONNECTED_ID, -1) as CONNECTED_ID, " +
                             "sm.CALL_TYPE, " +
                             "sm.CONNECTION_GROUP_ID, " +
                             "coalesce(cs.CONNECTION_GROUP_ID, -1) as CONNECTED_CG_ID ";

            // Sorting by call ID keeps all segments of one call together. The descending segment
            // order feeds the newest segment first, which is the first row of a call to reach the
            // scope-filing logic.
            orderby += "ORDER BY sm.ID, cs.CALL_SEGMENT_ID desc ";

            from += "FROM TEMP_CALLS sm, TEMP_CALL_STATES cs ";

            // Each row is one call joined to one of its state segments, both read from the
            // temporary tables filled earlier in the same transaction.
            filter += "WHERE sm.ID = cs.CALL_ID ";

            query = select + Environment.NewLine + from + Environment.NewLine;
            query = query + filter + Environment.NewLine + orderby;

            return query;
        }

        protected IEnumerable<FilterQueryBuilder.Filter> GetFilters()
        {
            // With no operators the list stays empty, so no filter terms are produced.
            var filters = new List<FilterQueryBuilder.Filter>();

            if (!string.IsNullOrEmpty(_reportSpec.OPERATOR_STRING))
            {
                var spec = StripFilters();
                // After parsing, the filter terms are rewritten in place to match this query's
                // column alias and its LIKE syntax.
                filters = FilterQueryBuilder.GetFilterQuery(spec, true);
                UpdateNullFilterTerms(filters);
                UpdateSubstringFilterTerms(filters);
            }

            return filters;
        }

        protected override IEnumerable<object> ExecuteInternal()
        {
            var rows = new List<object>();

            // Without selected fields there is nothing to show, so an empty result is returned
            // before any database work.
            if (_reportSpec == null || string.IsNullOrEmpty(_reportSpec.SELECT_STRING))
            {
                return rows;
            }

            var filters = GetFilters();

            using (var ctx = UnitTestAware.FBEntities())
            {
                if (null != ctx)
                {
                    var qParams = new Dictionary<string, object>();
                    // The range bounds are converted back to UTC for the user ID before they are
                    // used to select calls into the temporary tables.
                    qParams.Add("@startTime", _startTime.ToUTC(Convert.ToInt64(_reportSpec.USER_ID)));
                    qParams.Add("@endTime", _endTime.ToUTC(Convert.ToInt64(_reportSpec.USER_ID)));

                    ctx.Database.Connection.Open();
                    // The three inserts and the report reader all receive this one transaction.
                    // That is how the reader sees the staged rows in TEMP_CALLS and
                    // TEMP_CALL_STATES.
                    var tx = (FirebirdSql.Data.FirebirdClient.FbTransaction)ctx.Database.Connection.BeginTransaction();

                    // create the temporary tables needed to get our data
                    InsertCallsInRangeToTemp(tx, qParams);
                    InsertCallStatesInRangeToTemp(tx);

                    // The filtered-call staging step receives the parsed filter terms, so operator
                    // filtering happens at this point and not in BuildQueryString.
                    InsertCallIDIntoFilteredCallsTemp(tx, filters);

                    Dictionary<string, object> queryParams = null;
                    string q = BuildQueryString(out queryParams);

                    var scopeNames = new string[] { };

                    using (var scopeContext = UnitTestAware.FBEntities())
                    {
                        // Scope descriptions, sorted, become the keys of the per-interval scope
                        // map. A row's NEW_STATE is looked up among them.
                        scopeNames = scopeContext.SCOPE.OrderBy(t => t.DESCRIPTION).Select(t => t.DESCRIPTION).ToArray();
                    }

                    // VALUE_STRING holds the filter values first and the user IDs after them. For
                    // example, operators "eq,contains" with values "Inbound,abc,12,15" skip two
                    // entries and leave the users "12" and "15".
                    var opList = string.IsNullOrEmpty(_reportSpec.OPERATOR_STRING) ? new string[] { } : _reportSpec.OPERATOR_STRING.Split(',');
                    var itemList = _reportSpec.VALUE_STRING.Split(',');
                    string[] items;
                    if (string.IsNullOrEmpty(_reportSpec.OPERATOR_STRING))
                    {
                        items = itemList;
                    }
                    else
                    {
                        items = itemList.Skip(opList.Length).ToArray();
                    }

                    // The interval list is computed once and shared by every user, by
                    // GetNearestInterval and by the output loop.
                    var intervals = GetIntervals();
                    foreach (var user in items)
                    {
                        // Each remaining value must parse as a long, or long.Parse throws and the
                        // whole report fails.
                        long userID = long.Parse(user);
                        queryParams["@objectID"] = userID;

                        const string OUTGOING = "Outgoing";
                        const string OUT_OF_SCOPE = "Out of Scope";
                        const string INTERNAL = "Internal";
                        const string INBOUND = "Inbound";

                        // interval start -> scope -> task id -> total time

                        // task id -> scope id
                        var lastScopeForTask = new Dictionary<long, string>();
                        // task id -> interval the task is filed under
                        var intervalForTask = new Dictionary<long, DateTime>();
                        // The map is keyed by interval start, then by scope name, then by call ID,
                        // and holds the summed duration. The two dictionaries above remember, per
                        // call, the interval and scope it is already filed under.
                        var intervalTaskScopeIdTotalTime = new Dictionary<DateTime, Dictionary<string, Dictionary<long, long>>>();
                        foreach (var interval in intervals)
                        {
                            var scopeTimeMap = new Dictionary<string, Dictionary<long, long>>();

                            // find the call total for un-scoped outgoing calls
                            scopeTimeMap.Add(OUTGOING, new Dictionary<long, long>());

                            foreach (var scope in scopeNames)
                            {
                                // Dictionary.Add throws if two scopes share a description, or if a
                                // description equals "Outgoing", which is already a key.
                                scopeTimeMap.Add(scope, new Dictionary<long, long>());
                            }

                            intervalTaskScopeIdTotalTime.Add(interval, scopeTimeMap);
                        }

                        using (var rdr = BaseQuery.ReportReader(q, queryParams, tx))
                        {
                            while (rdr.Read())
                            {
                                // Rows rejected by the base class's special filtering contribute
                                // neither time nor scope.
                                if (RemoveRowSpecialFiltering(rdr)) continue;

                                var taskID = (long)rdr[0];
                                var startTime = DateTime.SpecifyKind((DateTime)rdr[1], DateTimeKind.Utc);
                                var state = (string)rdr[3];
                                var duration = (long)rdr[2];
                                var connectedCGID = System.Convert.IsDBNull(rdr[8]) ? null : (long?)rdr[8];
                                var connectedID = System.Convert.IsDBNull(rdr[5]) ? null : (long?)rdr[5];

                                DateTime interval;
                                // A call's interval is fixed by the first of its rows read, so
                                // every later segment of that call lands in the same bucket.
                                if (!intervalForTask.TryGetValue(taskID, out interval))
                                {
                                    interval = GetNearestInterval(startTime, intervals);
                                    intervalForTask.Add(taskID, interval);
                                }
                                var intervalTasks = intervalTaskScopeIdTotalTime[interval];

                                string lastScope;
                                // For a call not seen before, lastScope stays null.
                                lastScopeForTask.TryGetValue(taskID, out lastScope);

                                string scopeName = null;

                                // Once a call is filed as Outgoing it stays there for all of its
                                // remaining segments.
                                if (lastScope == OUTGOING)
                                {
                                    scopeName = lastScope;
                                }
                                else if (connectedID.HasValue && connectedID.Value == userID && connectedCGID.HasValue)
                                {
                                    // A segment connected to the reported user turns the whole
                                    // call into Outgoing. For example, call 7 first adds 20 to
                                    // "Inbound", then a segment connected to the user moves those
                                    // 20 into Outgoing and adds its own 30, giving 50.
                                    scopeName = OUTGOING;

                                    if (lastScope != null)
                                    {
                                        // move the time already filed under the previous scope
                                        var previous = intervalTasks[lastScope];
                                        // The entry must exist, because lastScope is recorded only
                                        // after the call's time has been added under that scope.
                                        long previousTime = previous[taskID];
                                        previous.Remove(taskID);
                                        intervalTasks[scopeName].Add(taskID, previousTime);
                                    }
                                }
                                else
                                {
                                    // Any other segment is filed under its NEW_STATE, which must
                                    // equal "Outgoing" or a scope description, or the lookup below
                                    // throws KeyNotFoundException.
                                    scopeName = state;

                                    if (lastScope != null && scopeName != lastScope)
                                    {
                                        // All non-outgoing segments of one call must share one
                                        // NEW_STATE, since a call may sit under only one scope.
                                        throw new Exception("UserCallTotalsByScopeQuery - cannot figure out how to file this away");
                                    }
                                }

                                // add task to total we are aggregating
                                var subrow = intervalTasks[scopeName];

                                // The count of keys per scope is later the call count, and the
                                // summed values are the total duration.
                                if (subrow.ContainsKey(taskID))
                                {
                                    subrow[taskID] += duration;
                                }
                                else
                                {
                                    subrow.Add(taskID, duration);
                                }
                                lastScopeForTask[taskID] = scopeName;
                            }
                        }

                        string userName;

                        using (var userContext = UnitTestAware.FBEntities())
                        {
                                // The name is null when no user with that ID exists.
                                userName = userContext.FENSATIX_USER.Find(userID)?.USER_NAME;
                        }

                        // generate tab totals per interval
                        foreach (var interval in intervals)
                        {
                            IDictionary<string, Dictionary<long, long>> tasks = intervalTaskScopeIdTotalTime[interval];

                            // construct output row
                            dynamic row = new ExpandoObject();

                            // The Name value appears only for multi-user reports, matching the
                            // same test in GetColumnsInternal.
                            if (items.Length > 1)
                            {
                                row.Name = userName;
                            }

                            if (null != _period)
                            {
                                // Interval keys are already in user local time, so the Time value
                                // is the start of each interval as it is.
                                var localStart = interval;

                                if (_period.Type == TimePeriodType.DayOfWeek)
                                {
                                    row.Time = localStart.DayOfWeek.ToString();
                                }
                                else
                                {
                                    row.Time = localStart.ToGridDateTime();
                                }
                            }

                            // Each count is the number of distinct calls. A constant matches only
                            // when a scope description uses exactly that text, and otherwise it
                            // contributes 0.
                            row.OutOfScope = tasks.ContainsKey(OUT_OF_SCOPE) ? tasks[OUT_OF_SCOPE].Count : 0;
                            row.Internal = tasks.ContainsKey(INTERNAL) ? tasks[INTERNAL].Count : 0;
                            row.Inbound = tasks.ContainsKey(INBOUND) ? tasks[INBOUND].Count : 0;
                            row.Outgoing = tasks.ContainsKey(OUTGOING) ? tasks[OUTGOING].Count : 0;

                            // TotOut adds the Outgoing calls to the sum of the three scoped
                            // categories.
                            long totalCalls = row.OutOfScope + row.Internal + row.Inbound;
                            row.TotOut = totalCalls + row.Outgoing;

                            // Durations are treated as seconds by the TimeSpan.FromSeconds calls
                            // that follow.
                            long allOut = (tasks.ContainsKey(OUT_OF_SCOPE) ? tasks[OUT_OF_SCOPE].Values.Sum() : 0)
                                          + (tasks.ContainsKey(INTERNAL) ? tasks[INTERNAL].Values.Sum() : 0)
                                          + (tasks.ContainsKey(INBOUND) ? tasks[INBOUND].Values.Sum() : 0);

                            row.AvgOut = TimeSpan.FromSeconds(allOut).ToString();
                            // The average is rounded half up with integer arithmetic. For example,
                            // 125 seconds over 2 calls gives 1250/2 = 625, plus 5 is 630, divided
                            // by 10 is 63, so 00:01:03. No calls gives zero.
                            row.ScoreCallTotal = TimeSpan.FromSeconds(totalCalls != 0 ? ((allOut * 10 / totalCalls) + 5) / 10 : 0).ToString();

                            // total time of the un-scoped outgoing calls
                            long scopedOut = tasks.ContainsKey(OUTGOING) ? tasks[OUTGOING].Values.Sum() : 0;

                            // ScoreCallAvg holds the summed Outgoing seconds.
                            row.ScoreCallAvg = TimeSpan.FromSeconds(scopedOut).ToString();
                            // ScoreCallPctUsage holds the Outgoing seconds per Outgoing call,
                            // rounded the same way, for example 100 seconds over 3 calls gives
                            // 1000/3 = 333, plus 5 is 338, divided by 10 is 33.
                            row.ScoreCallPctUsage = TimeSpan.FromSeconds(row.Outgoing != 0 ? ((scopedOut * 10) / row.Outgoing + 5) / 10 : 0).ToString();
                            rows.Add(row);

                        }

                    }

                    // The commit runs only after every user has been processed. An exception
                    // anywhere above skips the commit.
                    tx.Commit();
                    tx.Dispose();
                }
            }
            return rows;
        }

        protected override IEnumerable<ColumnDetail> GetColumnsInternal()
        {
            var columns = new List<ColumnDetail>();

            // With a spec, the columns follow the spec. Without one, a fixed full column set is
            // returned.
            if (null != _reportSpec)
            {
                // The operator count splits VALUE_STRING the same way ExecuteInternal does, so the
                // difference is the number of user IDs.
                int numIntClauses = string.IsNullOrEmpty(_reportSpec.OPERATOR_STRING) ? 0 : _reportSpec.OPERATOR_STRING.Split(',').Length;

                int extClauses = _reportSpec.VALUE_STRING.Split(',').Length;

                if (extClauses - numIntClauses > 1)
                {
                    columns.Add(new ColumnDetail
                    {
                        field = "Name",
                        title = GetColumnTitle("Name"),
                        width = 100,
                    });
                }

                if (null != _period)
                {
                    int columnWidth = 100;
                    string format = string.Empty;
                    string template = string.Empty;

                    // Only the minute, hour, day, week and month groupings get a Kendo display
                    // format. Day-of-week falls to the default case, because its Time value is a
                    // weekday name.
                    switch(_period.Type)
                    {
                        case TimePeriodType.Min15:
                        case TimePeriodType.Min30:
                        case TimePeriodType.Hour:
                            columnWidth = 120;
                            template = "UserDateTime";
                            format = "{0:" + template + "}";
                            break;

                        case TimePeriodType.Day:
                        case TimePeriodType.Week:
                            columnWidth = 100;
                            template = "UserShortDate";
                            format = "{0:" + template + "}";
                            break;

                        case TimePeriodType.Month:
                            columnWidth = 100;
                            template = "UserMonthFull";
                            format = "{0:" + template + "}";
                            break;

                        default:
                            columnWidth = 100;
                            template = string.Empty;
                            format = string.Empty;
                            break;

                    }
                    if (!string.IsNullOrEmpty(format) && !string.IsNullOrEmpty(template))
                    {
                    columns.Add(new ColumnDetail
                    {
                        field = "Time",
                        title = GetColumnTitle("Time"),
                        width = columnWidth,
                            format = format, 
                            template = string.Format("#= kendo.toString(Time, '{0}') #", template),
                        });
                    }
                    else
                    {
                        // no format available, set field format as detail
                        columns.Add(new ColumnDetail
                        {
                            field = "Time",
                            title = GetColumnTitle("Time"),
                            width = columnWidth,
                        });
                    }
                }

                var fieldNames = _reportSpec.SELECT_STRING != null ? _reportSpec.SELECT_STRING.Split(',') : new string[] { };
                foreach (var fieldName in fieldNames)
                {
                    // Fields whose name contains "TIME", and the TotOut field, get the narrower
                    // width.
                    int columnWidth = fieldName.Contains("TIME") || fieldName == "TotOut" ? 80 : 100;

                    columns.Add(new ColumnDetail
                    {
                        field = fieldName,
                        title = GetColumnTitle(fieldName),
                        width = columnWidth,
                    });
                }
            }
            else
            {
                // This set lists the same fields that ExecuteInternal writes, without Time,
                // because no period exists here.
                columns.Add(new ColumnDetail
                {
                    field = "Name",
                    title = GetColumnTitle("Name"),
                    width = 100,
                });
                columns.Add(new ColumnDetail
                {
                    field = "OutOfScope",
                    title = GetColumnTitle("OutOfScope"),
                    width = 80,
                });
                columns.Add(new ColumnDetail
                {
                    field = "Internal",
                    title = GetColumnTitle("Internal"),
                    width = 80,
                });
                columns.Add(new ColumnDetail
                {
                    field = "Inbound",
                    title = GetColumnTitle("Inbound"),
                    width = 80,
                });
                columns.Add(new ColumnDetail
                {
                    field = "Outgoing",
                    title = GetColumnTitle("Outgoing"),
                    width = 80,
                });
                columns.Add(new ColumnDetail
                {
                    field = "TotOut",
                    title = GetColumnTitle("TotOut"),
                    width = 80,
                });
                columns.Add(new ColumnDetail
                {
                    field = "AvgOut",
                    title = GetColumnTitle("AvgOut"),
                    width = 100,
                });
                columns.Add(new ColumnDetail
                {
                    field = "ScoreCallTotal",
                    title = GetColumnTitle("ScoreCallTotal"),
                    width = 100,
                });
                columns.Add(new ColumnDetail
                {
                    field = "ScoreCallAvg",
                    title = GetColumnTitle("ScoreCallAvg"),
                    width = 100,
                });
                columns.Add(new ColumnDetail
                {
                    field = "ScoreCallPctUsage",
                    title = GetColumnTitle("ScoreCallPctUsage"),
                    width = 100,
                });
            }

            return columns;
        }

        protected override string GetColumnTitle(string fieldName)
        {
            switch (fieldName)
            {
                case "Name":
                    return FensatixResource.NAME;
                case "Time":
                    // This case reads _period, so it is only reached from the Time column, which
                    // is added only when _period is set.
                    switch (_period.Type)
                    {
                        case TimePeriodType.DayOfWeek:
                            return FensatixResource.REPORT_COLUMN_DAY;
                        case TimePeriodType.Day:
                        case TimePeriodType.Week:
                        case TimePeriodType.Month:
                            return FensatixResource.START_DATE;
                        default:
                            return FensatixResource.START_TIME;
                    }
                case "OutOfScope":
                    return FensatixResource.REPORT_COLUMN_OUT_SCOPE;
                case "Internal":
                    return FensatixResource.REPORT_COLUMN_INTERNAL;
                case "Inbound":
                    return FensatixResource.REPORT_COLUMN_INBOUND;
                case "Outgoing":
                    return FensatixResource.REPORT_COLUMN_OUTGOING;
                case "TotOut":
                    return FensatixResource.REPORT_COLUMN_TOTAL;
                case "AvgOut":
                    return FensatixResource.REPORT_COLUMN_AVERAGETIME;
                case "ScoreCallTotal":
                    return FensatixResource.REPORT_COLUMN_SCORECALLTOTAL;
                case "ScoreCallAvg":
                    return FensatixResource.REPORT_COLUMN_SCORECALLAVERAGE;
                case "ScoreCallPctUsage":
                    return FensatixResource.REPORT_COLUMN_SCORECALLPCT;
            }

            // Unknown field names are used as their own title.
            return fieldName;
        }

        private void UpdateNullFilterTerms(List<FilterQueryBuilder.Filter> filters)
        {
            foreach (var filter in filters)
            {
                // A bare NEW_STATE column is prefixed with the cs. alias, the alias this class's
                // query gives to the call-state table.
                if (filter.Where == "NEW_STATE")
                {
                    filter.Where = "cs.NEW_STATE";
                }
            }
        }

        private void UpdateSubstringFilterTerms(List<FilterQueryBuilder.Filter> filters)
        {
            foreach (var filter in filters)
            {
                // The operator is compared case-insensitively. For example, "contains" with value
                // "abc" becomes LIKE '%abc%', and an empty value becomes "%". The value must be a
                // string or null, or the cast throws.
                if (filter.Op.ToLower() == "contains".ToLower())
                {
                    filter.Op = "like";
                    filter.Value = string.IsNullOrEmpty((string)filter.Value) ? "%" : "%" + (string)filter.Value + "%";
                }
                else if (filter.Op.ToLower() == "doesnotcontain".ToLower())
                {
                    filter.Op = "not like";
                    filter.Value = string.IsNullOrEmpty((string)filter.Value) ? "%" : "%" + (string)filter.Value + "%";
                }
            }
        }

        private IEnumerable<DateTime> GetIntervals()
        {
            // Interval keys are in the user's local time. They must equal what GetNearestInterval
            // returns, because that result is used as a dictionary key.
            var intervals = new List<DateTime>();
            var start = TimeZoneHelper.ToUserLocal(_startTime, _usertz);
            var end = TimeZoneHelper.ToUserLocal(_endTime, _usertz);

            if (_period == null)
            {
                // Without grouping, the range start is the only key, and GetNearestInterval
                // returns the same value.
                intervals.Add(start);
            }
            else if (_period.Type == TimePeriodType.Month)
            {
                // Month steps keep the start's day and time. For example, a start of 15 January
                // and an end of 1 April yield 15 January, 15 February and 15 March.
                intervals.Add(start);
                var current = start.AddMonths(1);
                while (current < end)
                {
                    intervals.Add(current);
                    current = current.AddMonths(1);
                }
            }
            else if (_period.Type == TimePeriodType.DayOfWeek)
            {
                var diff = (end - start);

                // A span over six days yields exactly seven midnights starting at the first Sunday
                // on or after the start date, so every weekday appears once.
                if (diff.Ticks > TimeSpan.FromDays(6).Ticks)
                {
                    // if the range spans more than six days
                    // just return one week of interval starting on Sunday
                    var interval = new DateTime(start.Year, start.Month, start.Day);
                    while (interval.DayOfWeek != DayOfWeek.Sunday)
                    {
                        interval = interval.AddDays(1);
                    }

                    while (intervals.Count < 7)
                    {
                        intervals.Add(interval);
                        interval = interval.AddDays(1);
                    }
                }
                else
                {
                    // A shorter span yields each midnight from the start date while it is before
                    // the end. For example, Wednesday 10:00 to Friday 00:00 yields Wednesday and
                    // Thursday.
                    var interval = new DateTime(start.Year, start.Month, start.Day);
                    while (interval < end)
                    {
                        intervals.Add(interval);
                        interval = interval.AddDays(1);
                    }
                }
            }
            else if (_period.Type == TimePeriodType.Day)
            {
                var interval = start.Date;

                // Unlike the other branches, this loop includes the end date. For example, 1 March
                // 00:00 to 3 March 00:00 yields 1, 2 and 3 March.
                for (; interval <= end.Date; interval = interval.AddDays(1))
                {
                    intervals.Add(DateTime.SpecifyKind(interval, DateTimeKind.Unspecified));
                }
            }
            else
            {
                // Minute, hour and week groupings step by the period's span from the exact start,
                // while the value stays before the end.
                var interval = start;
                while (interval < end)
                {
                    intervals.Add(interval);
                    interval = interval.Add(_period.Span);
                }
            }

            return intervals;
        }

        private DateTime GetNearestInterval(DateTime time, IEnumerable<DateTime> intervals)
        {
            // The call time is converted with the same time zone as the interval keys, so that
            // comparisons of date, weekday and order line up.
            var localTime = time.ToUserLocal(_usertz);
            var start = _startTime.ToUserLocal(_usertz);

            if (_period == null)
            {
                return start;
            }
            else if (_period.Type == TimePeriodType.DayOfWeek)
            {
                // Weekday grouping matches on the day name only, so calls from different weeks
                // share one bucket.
                foreach (var d in intervals)
                {
                    if (localTime.DayOfWeek == d.DayOfWeek)
                        return d;
                }

                // somehow we can't match the incoming time with anything
                return start;
            }
            else if (_period.Type == TimePeriodType.Day)
            {
                foreach (var d in intervals)
                {
                    if (localTime.Date == d.Date)
                        return d;
                }

                // somehow we can't match the incoming time with anything
                return start;
            }
            else
            {
                // for other goupings, we expect the date interval to be specific and represent the start of the group
                foreach (var interval in intervals)
                {
                    // The intervals are ascending, so the loop keeps the last start not later than
                    // the call time. For example, with hourly keys 08:00, 09:00 and 10:00, a time
                    // of 09:40 returns 09:00, and a time before 08:00 returns the range start.
                    if (localTime < interval)
                        break;

                    start = interval;
                }
            }

            return start;
        }
    }
}
