#region Using directives

using AcwSettings;
using Rage.Bootstrap.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;

#endregion

namespace BrasaDex.Query
{
    public partial class QueueSummaryQuery : BaseQuery
    {
        public QueueSummaryQuery(REPORT reportSpec)
            : base(reportSpec)
        {
            // With a null spec the times and period stay unset. ExecuteInternal then returns an
            // empty list without querying.
            if (reportSpec != null)
            {
                ReportInterval interval = _reportSpec.INTERVAL.GetInterval(DateTimeExtensions.MinDateFrom.queueevent, _reportSpec.USER_ID ?? 0);
                _startTime = interval.Start;
                _endTime = interval.End;
                _period = new TimePeriod(_reportSpec.GROUP_BY.ToString(CultureInfo.InvariantCulture));
            }            
        }

        private static readonly string CMD = @"Content/Queue/QueueSummary.sql";

        #region Report Data Index
        private static readonly int IndexLabel = 0;
        private static readonly int IndexOfferedCallDirectPeakIn = 1;
        private static readonly int IndexOfferedCallDirectPeakOut = 2;
        private static readonly int IndexOfferedCallOverflowPeakIn = 3;
        private static readonly int IndexOfferedCallOverflowPeakOut = 4;
        private static readonly int IndexAnsweredCallsDirectPeakIn = 5;
        #endregion

        protected override IEnumerable<object> ExecuteInternal()
        {
            // An empty SELECT_STRING yields an empty result rather than an error.
            if (_reportSpec == null || string.IsNullOrEmpty(_reportSpec.SELECT_STRING))
                return new List<object>();
            var flag = _reportSpec.SELECT_STRING;
            var second = _reportSpec.VALUE_STRING;
            // VALUE_STRING is read as "groupID,queueID". Fewer than two parts or non-numeric parts
            // throw here, before any data is read.
            var strArray = second.Split(',');
            var groupID = Convert.ToInt64(strArray[0]);
            var queueID = Convert.ToInt64(strArray[1]);
            // The membership check runs before the query, so a user outside the queue gets no rows
            // loaded.
            AccessHelper.CheckQueueMembership((long)_reportSpec.USER_ID,queueID);

            // The query window opens two hours before the report start, so rows from just before
            // the period are also loaded.
            var queryStart = _startTime.Subtract(TimeSpan.FromHours(2));

            // Both bounds are converted from the user's local time to UTC using the report's user
            // id. The same id is used for the access check above.
            var procParameterDictionary = new Dictionary<string, object>
            {
                {"start_time", TimeZoneHelper.ToUTC(queryStart, Convert.ToInt64(_reportSpec.USER_ID))},
                {"end_time", TimeZoneHelper.ToUTC(_endTime, Convert.ToInt64(_reportSpec.USER_ID))},
                {"queueidlist", queueID},
                {"locationidlist",groupID}

            };
            var nlist = new List<object>();
            using (var dt = new DataTable())
            {
                using (var queryResult = ReportReader(CMD, procParameterDictionary))
                {
                    dt.Load(queryResult);

                    var enumerable = from a in dt.AsEnumerable()
                                         select a;

                    nlist.AddRange(QueryByGraphType(ref enumerable, _usertz));
                }
            }
            return nlist;
        }

        private List<object> QueryByGraphType(ref EnumerableRowCollection<DataRow> enumerable, TimeZoneInfo info)
        {
            switch (_period.Type)
            {
                case TimePeriodType.Month:
                    return QueryByMonth(ref enumerable,info);
                case TimePeriodType.DayOfWeek:
                    return QueryByDayOFWeek(ref enumerable,info);
                // DayOfWeek2 and any unlisted period type share the default grouping.
                case TimePeriodType.DayOfWeek2:
                default:
                    return QueryByDefault(ref enumerable, info);
            }
        }
    }
}
