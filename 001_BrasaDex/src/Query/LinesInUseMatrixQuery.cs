/*
 * Builds a two-axis lines-in-use grid for a report. The constructor reads the report's interval,
 * its two GROUP_BY periods, the line-group IDs in VALUE_STRING and Max or Avg from SELECT_STRING.
 * ExecuteInternal cuts the range into steps of the larger, outer period and loads a
 * GroupUseHistory for each group in each step. It sums their per-slot values into ExpandoObject
 * rows whose cells are named TimePeriod.AggregateFieldByNumber plus an index, and divides weekday
 * layouts by per-index counts. ExecuteInternal also fills _periodX.EnumUsed, which GetXDateTitles
 * reads, so data must be built before columns; WriteHtml keeps that order when it renders a Kendo
 * grid script.
 */
using System;
using MelbeRa;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using BrasaDex.DataAccess;

using Newtonsoft.Json;

namespace BrasaDex.Query
{
    /// <summary>
    /// Unlike the SQL-based matrices, this query takes its numbers from GroupUseHistory objects
    /// built per line group and per outer period, so the base-class organize and aggregate hooks
    /// are overridden only to throw.
    /// </summary>
    public class LinesInUseMatrixQuery : BaseMatrixQuery
    {
        #region Variables

        /// <summary>
        /// True when the last recognized SELECT_STRING token is Avg: rows then sum
        /// AvgLinesInUseByLocalTime and value columns use FORMAT_DOUBLE; false sums
        /// MaxLinesInUseByLocalTime and uses FORMAT.
        /// </summary>
        private bool _bAvgData;
        /// <summary>
        /// Time zone of the report's user; it steps the outer periods, is passed to each
        /// GroupUseHistory and turns the UTC step keys into local labels.
        /// </summary>
        private TimeZoneInfo _tzUserLocal;
        /// <summary>
        /// Line-group IDs parsed from VALUE_STRING; each ID is looked up once per outer step, and
        /// IDs with no LINE_GROUP row are skipped.
        /// </summary>
        private IEnumerable<long> _enumGroups;

        #endregion Variables

        #region Constructors

        /// <summary>
        /// Reads everything it needs from the report spec up front; with a null spec nothing is
        /// read and the fields keep their defaults.
        /// </summary>
        public LinesInUseMatrixQuery(REPORT reportSpec)
            : base(reportSpec)
        {
            _columns = null;
            _result = null;
            if (reportSpec != null)
            {
                // The interval is resolved for the report's user; its Start and End bound the
                // outer-step loop in ExecuteInternal, which runs while a step start is before
                // _endTime.
                ReportInterval interval = DateTimeExtensions.GetInterval(_reportSpec.INTERVAL, DateTimeExtensions.MinDateFrom.call, (long)_reportSpec.USER_ID);
                _startTime = interval.Start;
                _endTime = interval.End;
                // Later period stepping and label conversion use this zone rather than the
                // machine's.
                _tzUserLocal = TimeZoneHelper.FensatixServerTZ((long)_reportSpec.USER_ID);

                // GROUP_BY must hold at least two comma-separated names: the first is the Y (row)
                // period and the second the X (column) period; with only one entry, groups[1]
                // throws IndexOutOfRangeException.
                string[] groups = _reportSpec.GROUP_BY.Split(',');

                //Need to set report start date to Sunday...
                if (groups[0].ToLower() == "day of week")
                {
                    // Widens the range to whole weeks, matched case-insensitively: Sunday is 0 and
                    // Saturday 6, so a Wednesday start moves back 3 days and a Thursday end moves
                    // forward 2.
                    int DaysBeforeSunday = 0 - ((int)_startTime.DayOfWeek);
                    _startTime = _startTime.AddDays(DaysBeforeSunday);
                    int DaysAfterSaturday = 6 - ((int)_endTime.DayOfWeek);
                    _endTime = _endTime.AddDays(DaysAfterSaturday);
                }
                _periodY = new TimePeriod(groups[0]);
                //Need to set report start date to Sunday...
                if (groups[1].ToLower() == "day of week")
                {
                    int DaysBeforeSunday = 0 - ((int)_startTime.DayOfWeek);
                    _startTime = _startTime.AddDays(DaysBeforeSunday);
                    int DaysAfterSaturday = 6 - ((int)_endTime.DayOfWeek);
                    _endTime = _endTime.AddDays(DaysAfterSaturday);
                }
                // Both periods are given concrete spans later by CheckPeriod, before
                // ExecuteInternal decides which is outer.
                _periodX = new TimePeriod(groups[1]);

                List<long> temp = new List<long>();
                // Entries that don't parse as long are dropped, so "12,abc,7" yields 12 and 7.
                string[] values = _reportSpec.VALUE_STRING.Split(',');
                long outlong;
                foreach (string val in values)
                {
                    if (long.TryParse(val, out outlong))
                        temp.Add(outlong);
                }
                _enumGroups = temp;

                _bAvgData = false;
                // Matching is exact and case-sensitive, and a later token overrides an earlier
                // one: "Avg,Max" ends as Max, "Max,Avg" as Avg, and no match leaves Max.
                string[] selects = _reportSpec.SELECT_STRING.Split(',');
                foreach (string select in selects)
                {
                    switch (select)
                    {
                        case "Max":
                            _bAvgData = false;
                            break;

                        case "Avg":
                            _bAvgData = true;
                            break;

                        default:
                            break;
                    }
                }
            }
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Builds the grid rows. The larger period becomes the outer one and sets the step of the
        /// data load; the inner one splits each step into slots. When Y is outer each row is an
        /// outer step or a weekday and columns are inner slots; otherwise rows are inner slots and
        /// columns are outer steps. Cell values are sums over all groups.
        /// </summary>
        protected override IEnumerable<object> ExecuteInternal()
        {
            var ret = new List<object>();
            // Per-index counters used as divisors when the outer period is a weekday; they are
            // filled while the rows are summed.
            var dictDaysOfWeek = new Dictionary<Int32, Int32>();

            // With no spec there is nothing to query, so an empty row list is returned.
            if (_reportSpec == null)
                return ret;

            // Unlike the constructor, these comparisons are case-sensitive and also accept "Day of
            // Week 2".
            string[] columns = _reportSpec.GROUP_BY.Split(',');

            //Need to set report start date to Sunday...
            if (columns[0] == "Day of Week" ||
                columns[0] == "Day of Week 2" ||
                columns[1] == "Day of Week" ||
                columns[1] == "Day of Week 2")
            {
                // The start moves back to Sunday unless the first column is exactly "Day of Week",
                // in which case the constructor has already moved it; a start that is already a
                // Sunday moves zero days.
                if (columns[0] != "Day of Week" || columns[0] != "Day of Week")
                {
                    _startTime = _startTime.AddDays(0 - ((int)_startTime.DayOfWeek));
                }
            }
            // Gives weekday and month periods a concrete span before the > comparison below, which
            // picks the outer period.
            _periodY = CheckPeriod(_periodY);
            _periodX = CheckPeriod(_periodX);
            TimePeriod OuterPeriod;
            TimePeriod InnerPeriod;
            bool OuterPeriodIsDayOfWeek;
            bool InnerPeriodIsDayOfWeek;

            // Ties go to X: when Y is not greater, X is outer and Y inner.
            if (_periodY > _periodX)
            {
                OuterPeriod = _periodY;
                InnerPeriod = _periodX;
                OuterPeriodIsDayOfWeek = _yIsDayOfWeek;
                InnerPeriodIsDayOfWeek = _xIsDayOfWeek;
            }
            else
            {
                OuterPeriod = _periodX;
                InnerPeriod = _periodY;
                OuterPeriodIsDayOfWeek = _xIsDayOfWeek;
                InnerPeriodIsDayOfWeek = _yIsDayOfWeek;
            }

            // Gather GroupUseHistory objects into an IEnumerable pulled by the date
            Dictionary<DateTime, Dictionary<long, GroupUseHistory>> queryData = new Dictionary<DateTime, Dictionary<long, GroupUseHistory>>();

            // Walks the range in outer-period steps in the user's zone, each step start becoming a
            // key. For a Monday 00:00 start, a Wednesday 00:00 end and an outer Day, the keys are
            // Monday and Tuesday, since the loop stops once a start reaches _endTime.
            DateTime dtStart = _startTime;
            DateTime dtEnd = dtStart.IncrementByPeriods(OuterPeriod, 1, _tzUserLocal);
            while (dtStart < _endTime)
            {
                Dictionary<long, GroupUseHistory> groups = new Dictionary<long, GroupUseHistory>();
                queryData.Add(dtStart, groups);
                // Each group gets its own exclusive context for each step, and its history is
                // built while that context is open.
                foreach (var thisID in _enumGroups)
                {
                    using (var Entities = BrasaDex.DataAccess.UnitTestAware.ExclusiveEntities())
                    {
                        var group = Entities.LINE_GROUP.Find(thisID);
                        // A missing group is skipped, so a step may hold fewer groups than
                        // _enumGroups, or none.
                        if (group == null)
                            continue;
                        // The history covers dtStart to dtEnd broken into InnerPeriod slots; its
                        // Avg and Max dictionaries are what the grid reads below.
                        var history = new GroupUseHistory(Entities, group, dtStart, dtEnd, InnerPeriod, _tzUserLocal, OuterPeriod);
                        groups.Add(thisID, history);
                    }
                }
                dtStart = dtStart.IncrementByPeriods(OuterPeriod, 1, _tzUserLocal);
                dtEnd = dtEnd.IncrementByPeriods(OuterPeriod, 1, _tzUserLocal);
            }

            // Y is outer: rows are outer steps or weekdays, and each row gets one cell per inner
            // slot.
            if (OuterPeriod == _periodY)
            {
                // We want the hours of the day to be along the x-axis and the days of the week along the y-axis...
                int iCols = 7;
                int iRows = 0;
                ExpandoObject[] arrRetDayofWeeks = null;
                // Weekday rows are Sunday through Saturday, except that a range under seven days
                // trims them to end on the end date's weekday: an end on Wednesday (3) gives 4
                // rows, Sunday to Wednesday, while an end on Sunday keeps all 7.
                if (OuterPeriodIsDayOfWeek)
                {
                    //Modified this so Outer DayOfWeeks don't cause a LiuHistory breakdown.
                    //While GroupUseHistory never gets all the way to DayOfWeek as "Outer Period" because
                    //Its gotten converted to Day, we can handle that and not return empty LIUHeaders.
                    if ((_endTime - _startTime).TotalDays < 7)
                    {
                        if ((int)_endTime.DayOfWeek > 0)
                        {
                            iCols = (int)_endTime.DayOfWeek + 1;
                        }
                    }
                    arrRetDayofWeeks = new ExpandoObject[iCols];
                    for (int iDOW = 0; iDOW < iCols; iDOW++)
                    {
                        dynamic eoDayofWeeks = new ExpandoObject();
                        // The cast treats 0 as Sunday, so row labels run from Sunday onward.
                        eoDayofWeeks.FirstColumn = ((DayOfWeek)iDOW).ToString();
                        arrRetDayofWeeks[iDOW] = eoDayofWeeks;
                    }
                }
                else
                {
                    //Added an array assignment with the start of each date period to fix this last case. Avoids LiuHistory being empty.
                    arrRetDayofWeeks = new ExpandoObject[queryData.Count];
                    // Otherwise there is one row per outer step, in the dictionary's enumeration
                    // order; with a weekday inner period all seven cells start at zero so every
                    // weekday column exists.
                    iCols = 0;
                    foreach (var DayofWeek in queryData.Keys)
                    {
                        dynamic eoDayofWeeks = new ExpandoObject();
                        // Step keys are UTC and are converted to the user's zone for the row
                        // label.
                        DateTime dateLocal = TimeZoneInfo.ConvertTimeFromUtc(DayofWeek, _tzUserLocal);
                        eoDayofWeeks.FirstColumn = dateLocal.ToGridDateTime();
                        if (InnerPeriodIsDayOfWeek)
                        {
                            iRows = 0;
                            while (iRows < 7)
                            {
                                string strKey = TimePeriod.AggregateFieldByNumber + iRows;
                                ((IDictionary<string, Object>)eoDayofWeeks).Add(strKey, (long)0);
                                iRows++;
                            }
                        }
                        arrRetDayofWeeks[iCols] = eoDayofWeeks;
                        iCols++;
                    }
                }
                // iCols now serves as the row index for sequential rows; weekday rows take it from
                // each key's DayOfWeek instead.
                iCols = 0;
                // Number of inner slots read per group; it is taken from the Max dictionary of a
                // group met while the row index is 0, and reused for every later row.
                long iAggCount = 0;

                // For each date give me a dictionary of groups...
                foreach (var ztDateGroups in queryData)
                {
                    DateTime currentDate = ztDateGroups.Key;
                    Dictionary<long, GroupUseHistory> dictGroupDateHistory = ztDateGroups.Value;
                    if (OuterPeriodIsDayOfWeek)
                    {
                        // The key is the step start in UTC, and its DayOfWeek is read without
                        // conversion to the user's zone.
                        iCols = (int)currentDate.DayOfWeek;
                    }
                    ExpandoObject DayOfWeek = arrRetDayofWeeks[iCols];
                    foreach (var group in dictGroupDateHistory)
                    {
                        GroupUseHistory groupLineInUse = group.Value;
                        Dictionary<long, double> values = _bAvgData ?
                            groupLineInUse.AvgLinesInUseByLocalTime :
                            groupLineInUse.MaxLinesInUseByLocalTime;

                        // On row 0 the X period's used keys and the slot count both come from the
                        // Max dictionary, even in Avg mode, so the column titles follow those
                        // keys.
                        if (iCols == 0)
                        {
                            _periodX.SetEnumUsedFromDictionary(groupLineInUse.MaxLinesInUseByLocalTime);
                            iAggCount = groupLineInUse.MaxLinesInUseByLocalTime.Count;
                        }
                        iRows = 0;
                        long llLastKey = 0;

                        // Slots are read by position: ElementAt(i) is the i-th entry in
                        // enumeration order. When values runs short, the slot gets 0 under the
                        // last key seen, so every row still writes iAggCount cells.
                        for (int i = 0; i < iAggCount; i++)
                        {
                            //Protecting against empty dictionaries and 
                            //Keeps LIU Groups with numerous historical entries from
                            //Falling off their iAggCount purges
                            //Caused by RetainHistoricalEntries optimization
                            //Somewhere, somehow, CollectionChanged is holding onto 
                            //the _avgLinesInUse Dictionary and emptying it somehow,
                            //Before the query runs.
                            KeyValuePair<long, double> ztTimeCount = new KeyValuePair<long, double>(llLastKey, 0);
                            if (values.Count > i)
                                if (i < values.Count)
                                {
                                    ztTimeCount = values.ElementAt(i);
                                   llLastKey = ztTimeCount.Key;
                                }
                            //Modified to run off InnerPeriod so that InnerPeriod DayOfWeek works
                            if (InnerPeriodIsDayOfWeek)
                            {
                                // With a weekday inner period the key is the weekday number and
                                // picks the cell, so key 2 adds into cell index 2 whatever its
                                // position.
                                iRows = (int)ztTimeCount.Key;
                            }
                            DayOfWeek = arrRetDayofWeeks[iCols];
                            string strKey = TimePeriod.AggregateFieldByNumber + iRows;
                            if (((IDictionary<string, Object>)DayOfWeek).ContainsKey(strKey))
                            {
                                double dPrevious = Convert.ToDouble(((IDictionary<string, Object>)DayOfWeek)[strKey]);
                                double dCurent = dPrevious + ztTimeCount.Value;
                                ((IDictionary<string, Object>)DayOfWeek)[strKey] = dCurent;
                            }
                            else
                            {
                                ((IDictionary<string, Object>)DayOfWeek).Add(strKey, ztTimeCount.Value);
                            }
                            // Counts, per cell index, how often a slot's key, read as ticks, falls
                            // on the row's weekday; the first sighting stores 0 and only later
                            // matches add 1. These counts divide the weekday rows below.
                            if (dictDaysOfWeek.ContainsKey(iRows))
                            {
                                if ((int)(new DateTime(llLastKey, DateTimeKind.Unspecified)).DayOfWeek == iCols)
                                    dictDaysOfWeek[iRows] = dictDaysOfWeek[iRows] + 1;
                            }
                            else
                            {
                                dictDaysOfWeek.Add(iRows, 0);
                            }
                            iRows++;
                        }
                    }
                    iCols++;
                }
                // Weekday rows hold sums, so each present cell up to the last iRows reached is
                // divided by its index's count; a sum of 9.0 with a count of 3 becomes 3.0.
                if (OuterPeriodIsDayOfWeek)
                {
                    for (int iCol = 0; iCol < arrRetDayofWeeks.Length; iCol++)
                    {
                        var DayOfWeek = arrRetDayofWeeks[iCol];
                        for (int iRow = 0; iRow < iRows; iRow++)
                        {
                            string strKey = TimePeriod.AggregateFieldByNumber + iRow;
                            if (((IDictionary<string, Object>)DayOfWeek).ContainsKey(strKey))
                            {
                                double dPrevious = Convert.ToDouble(((IDictionary<string, Object>)DayOfWeek)[strKey]);
                                ((IDictionary<string, Object>)DayOfWeek)[strKey] = (dPrevious / dictDaysOfWeek[iRow]);
                            }
                        }
                    }
                }
                // The rows' FirstColumn and indexed cell names match the fields built in
                // GetColumnsInternal.
                ret = arrRetDayofWeeks.ToList<object>();
            }
            else
            {
                // X is outer: rows are inner slots or weekdays, and each outer step writes one
                // column.
                ExpandoObject[] arrRetHours = null;
                // A weekday inner period gives seven rows, Sunday to Saturday, indexed by weekday
                // number.
                if (InnerPeriodIsDayOfWeek)
                {
                    arrRetHours = new ExpandoObject[7];
                    int iHours = 0;
                    while (iHours < 7)
                    {
                        dynamic eoHours = new ExpandoObject();
                        eoHours.FirstColumn = ((DayOfWeek)iHours).ToString();
                        arrRetHours[iHours] = eoHours;
                        iHours++;
                    }
                }
                else
                {
                    // Row labels come from the first step's first group; First throws
                    // InvalidOperationException if there are no steps or that step found no group.
                    // Its Avg keys are read as ticks for the labels, and a weekday outer period
                    // pre-fills seven zero cells.
                    GroupUseHistory firstEntry = queryData.First().Value.Values.First();
                    arrRetHours = new ExpandoObject[firstEntry.AvgLinesInUseByLocalTime.Count];
                    int i = 0;
                    foreach (long key in firstEntry.AvgLinesInUseByLocalTime.Keys)
                    {
                        dynamic eoHours = new ExpandoObject();
                        eoHours.FirstColumn = (new DateTime(key, DateTimeKind.Unspecified)).ToGridDateTime();
                        if (OuterPeriodIsDayOfWeek)
                        {
                            for (int iDay = 0; iDay < 7; iDay++)
                            {
                                string strKey = TimePeriod.AggregateFieldByNumber + iDay;
                                ((IDictionary<string, Object>)eoHours).Add(strKey, (long)0);
                            }
                        }
                        arrRetHours[i] = eoHours;
                        i++;
                    }
                }
                int iDayOfWeek = 0;
                int iChildCount = arrRetHours.Length;
                // Here the X period's used keys are set from the step dictionary rather than from
                // a group's slots, so the column titles follow the outer steps.
                _periodX.SetEnumUsedFromDictionary(queryData);
                foreach (var ztDateGroups in queryData)
                {
                    DateTime dTestUtc = ztDateGroups.Key;
                    DateTime dtDate = TimeZoneInfo.ConvertTimeFromUtc(dTestUtc, _tzUserLocal);
                    Dictionary<long, GroupUseHistory> dictGroupDateHistory = ztDateGroups.Value;
                    // For a weekday outer period the column is the step's local weekday, and the
                    // counter records how many steps fall on each weekday: a 14-day range counts 2
                    // for every weekday.
                    if (OuterPeriodIsDayOfWeek)
                    {
                        iDayOfWeek = (int)dtDate.DayOfWeek;
                        if (dictDaysOfWeek.ContainsKey(iDayOfWeek))
                        {
                            if ((int)dtDate.DayOfWeek == iDayOfWeek)
                                dictDaysOfWeek[iDayOfWeek] = dictDaysOfWeek[iDayOfWeek] + 1;
                        }
                        else
                        {
                            dictDaysOfWeek.Add(iDayOfWeek, (int)1);
                        }
                    }

                    foreach (var group in dictGroupDateHistory)
                    {
                        GroupUseHistory groupLineInUse = group.Value;
                        Dictionary<long, double> values = _bAvgData ? groupLineInUse.AvgLinesInUseByLocalTime : groupLineInUse.MaxLinesInUseByLocalTime;

                        // Each group restarts at row 0, so groups in the same step add into the
                        // same cells.
                        iChildCount = 0;
                        //Plan tells you the age of a summary entry DataHistory is using.
                        //If it exceeds the query range, set InnerLoop to the amount of time in query range
                        double iInnerLoop = 0;
                        // Slots per step: a month step uses the history's own start-to-end time
                        // over the inner span, and other steps the outer span over the inner span.
                        // An outer Day with inner Hour gives 86400 / 3600 = 24; a 30-day month
                        // with inner Hour gives 720.
                        if (groupLineInUse.OuterPeriod.Type == TimePeriodType.Month)
                        {
                            TimeSpan ResidualTime = group.Value.EndTime - group.Value.StartTime;
                            iInnerLoop = ResidualTime.TotalSeconds / groupLineInUse.Period.Span.TotalSeconds;
                        }
                        else
                        {
                            iInnerLoop = groupLineInUse.OuterPeriod.Span.TotalSeconds / groupLineInUse.Period.Span.TotalSeconds;
                        }

                        // The slot count is then capped to 24 when the first group-by is "Hour",
                        // and to the row count; since iInnerLoop is a double, 2.5 runs slots 0, 1
                        // and 2.
                        if (columns[0] == "Hour" && iInnerLoop > (double)24)
                            iInnerLoop = (double)24;
                        if (arrRetHours.Length < iInnerLoop)
                        {
                            iInnerLoop = arrRetHours.Length;
                        }
                        long lKeyNotInUse = 0;
                        for (int i = 0; i < iInnerLoop; i++)
                        {
                            // Same positional read as the other branch: a short dictionary yields
                            // 0 under the last key seen.
                            KeyValuePair<long, double> ztTimeCount = new KeyValuePair<long, double>(lKeyNotInUse, 0);
                            //General Safety precaution
                            if (values.Count > i)
                                if (i < values.Count)
                                {
                                    ztTimeCount = values.ElementAt(i);
                                    lKeyNotInUse = ztTimeCount.Key;
                                }
                            //Modified to run off InnerPeriod so that InnerPeriod DayOfWeek works
                            if (InnerPeriodIsDayOfWeek)
                            {
                                // A weekday inner period routes by the key's weekday number rather
                                // than by position.
                                iChildCount = (int)lKeyNotInUse;
                            }
                            var HourOfDay = arrRetHours[iChildCount];
                            // The column index is the weekday for weekday steps and the step's
                            // sequence number otherwise.
                            string strKey = TimePeriod.AggregateFieldByNumber + iDayOfWeek;
                            if (((IDictionary<string, Object>)HourOfDay).ContainsKey(strKey))
                            {
                                double dPrevious = Convert.ToDouble(((IDictionary<string, Object>)HourOfDay)[strKey]);
                                double dCurent = dPrevious + ztTimeCount.Value;
                                ((IDictionary<string, Object>)HourOfDay)[strKey] = dCurent;
                            }
                            else
                            {
                                ((IDictionary<string, Object>)HourOfDay).Add(strKey, ztTimeCount.Value);
                            }
                            iChildCount++;
                        }
                    }
                    // Advances the column for sequential steps; weekday steps overwrite it from
                    // the date at the top of the loop.
                    iDayOfWeek++;
                }
                // Weekday columns hold sums over all steps on that weekday, so each present cell
                // in rows up to the last iChildCount is divided by that weekday's step count; cell
                // indexes 0 to 7 are checked, and only those present are changed.
                if (OuterPeriodIsDayOfWeek)
                {
                    for (int iCol = 0; iCol < iChildCount; iCol++)
                    {
                        var HourOfDay = arrRetHours[iCol];
                        for (int iRow = 0; iRow < 8; iRow++)
                        {
                            string strKey = TimePeriod.AggregateFieldByNumber + iRow;
                            if (((IDictionary<string, Object>)HourOfDay).ContainsKey(strKey))
                            {
                                double dPrevious = Convert.ToDouble(((IDictionary<string, Object>)HourOfDay)[strKey]);
                                ((IDictionary<string, Object>)HourOfDay)[strKey] = (dPrevious / dictDaysOfWeek[iRow]);
                            }
                        }
                    }
                }
                ret = arrRetHours.ToList<object>();
            }
            return ret;
        }

        /// <summary>
        /// Gives the period a concrete span before comparison and slot counting: one day (86400 s)
        /// for both weekday types, and for a month the length of the month starting at _startTime,
        /// so 1 February in a non-leap year gives 28 days, 2,419,200 s. Other types are returned
        /// without a change.
        /// </summary>
        public TimePeriod CheckPeriod(TimePeriod thisPeriod)
        {
            switch (thisPeriod.Type)
            {
                case TimePeriodType.DayOfWeek2:
                    thisPeriod.SetSeconds(86400);
                    break;

                case TimePeriodType.DayOfWeek:
                    thisPeriod.SetSeconds(86400);
                    break;

                case TimePeriodType.Month:
                    thisPeriod.SetSeconds((long)(_startTime.AddMonths(1) - _startTime).TotalSeconds);
                    break;
            }
            return thisPeriod;
        }

        /// <summary>
        /// Checks that the outer and inner pair is supported and picks their display formats.
        /// Unless the outer compares greater than the inner, QueryException with PeriodInvalidSize
        /// is thrown; an unlisted inner type throws PeriodNotRecognized, Sec1 as outer throws
        /// SecondsNotAllowedAsOuterPeriod, and any outer type not listed, DayOfWeek2 included,
        /// throws OuterPeriodFail. Outer Day with inner Hour gives MonthDayYear and
        /// HoursMinutesAmPm.
        /// </summary>
        protected override void SetDateFormats(TimePeriod outerPeriod, TimePeriod innerPeriod, out DateTimeFormat outerDTFmt, out DateTimeFormat innerDTFmt)
        {
            if (!(outerPeriod > innerPeriod))
            {
                throw new QueryException(Errors.PeriodInvalidSize);
            }
            outerDTFmt = DateTimeFormat.None;
            innerDTFmt = DateTimeFormat.None;

            switch (outerPeriod.Type)
            {
                // Month accepts weekday, day, week and 15-minute to hourly inner periods, but not
                // Min1 or Sec1.
                case TimePeriodType.Month:
                    outerDTFmt = DateTimeFormat.MonthYear;
                    switch (innerPeriod.Type)
                    {
                        case TimePeriodType.DayOfWeek:
                            innerDTFmt = DateTimeFormat.DayOfWeek;
                            break;

                        case TimePeriodType.Day:
                            innerDTFmt = DateTimeFormat.MonthDayYear;
                            break;

                        case TimePeriodType.Week:
                            innerDTFmt = DateTimeFormat.WeekOfMonthDayYear;
                            break;

                        case TimePeriodType.Min15:
                        case TimePeriodType.Min30:
                        case TimePeriodType.Hour:
                            innerDTFmt = DateTimeFormat.HoursMinutesAmPm;
                            break;

                        default:
                            throw new Exception(Errors.PeriodNotRecognized);
                    }
                    break;

                case TimePeriodType.Week:
                    outerDTFmt = DateTimeFormat.WeekOfMonthDayYear;
                    switch (innerPeriod.Type)
                    {
                        case TimePeriodType.DayOfWeek:
                            innerDTFmt = DateTimeFormat.DayOfWeek;
                            break;

                        case TimePeriodType.Min15:
                        case TimePeriodType.Min30:
                        case TimePeriodType.Hour:
                            innerDTFmt = DateTimeFormat.HoursMinutesAmPm;
                            break;

                        case TimePeriodType.Day:
                            innerDTFmt = DateTimeFormat.MonthDayYear;
                            break;

                        default:
                            throw new Exception(Errors.PeriodNotRecognized);
                    }
                    break;

                // A weekday outer period allows only 15-minute, 30-minute and hourly slots.
                case TimePeriodType.DayOfWeek:
                    outerDTFmt = DateTimeFormat.DayOfWeek;
                    switch (innerPeriod.Type)
                    {
                        case TimePeriodType.Min15:
                        case TimePeriodType.Min30:
                        case TimePeriodType.Hour:
                            innerDTFmt = DateTimeFormat.HoursMinutesAmPm;
                            break;

                        default:
                            throw new Exception(Errors.PeriodNotRecognized);
                    }
                    break;

                // From Day downward, Sec1 is accepted as an inner period and is shown as Seconds.
                case TimePeriodType.Day:
                    outerDTFmt = DateTimeFormat.MonthDayYear;
                    switch (innerPeriod.Type)
                    {
                        case TimePeriodType.Min1:
                        case TimePeriodType.Min15:
                        case TimePeriodType.Min30:
                        case TimePeriodType.Hour:
                            innerDTFmt = DateTimeFormat.HoursMinutesAmPm;
                            break;

                        case TimePeriodType.Sec1:
                            innerDTFmt = DateTimeFormat.Seconds;
                            break;

                        default:
                            throw new Exception(Errors.PeriodNotRecognized);
                    }
                    break;

                // Sub-day outer periods label each step with date and time, and their minute slots
                // drop the AM/PM form.
                case TimePeriodType.Hour:
                    outerDTFmt = DateTimeFormat.MonthDayYearHoursMinutes;
                    switch (innerPeriod.Type)
                    {
                        case TimePeriodType.Min1:
                        case TimePeriodType.Min15:
                        case TimePeriodType.Min30:
                            innerDTFmt = DateTimeFormat.HoursMinutes;
                            break;

                        case TimePeriodType.Sec1:
                            innerDTFmt = DateTimeFormat.Seconds;
                            break;

                        default:
                            throw new Exception(Errors.PeriodNotRecognized);
                    }
                    break;

                case TimePeriodType.Min30:
                    outerDTFmt = DateTimeFormat.MonthDayYearHoursMinutes;
                    switch (innerPeriod.Type)
                    {
                        case TimePeriodType.Min1:
                        case TimePeriodType.Min15:
                            innerDTFmt = DateTimeFormat.Minutes;
                            break;

                        case TimePeriodType.Sec1:
                            innerDTFmt = DateTimeFormat.Seconds;
                            break;

                        default:
                            throw new Exception(Errors.PeriodNotRecognized);
                    }
                    break;

                case TimePeriodType.Min15:
                    outerDTFmt = DateTimeFormat.MonthDayYearHoursMinutes;
                    switch (innerPeriod.Type)
                    {
                        case TimePeriodType.Min1:
                            innerDTFmt = DateTimeFormat.Minutes;
                            break;

                        case TimePeriodType.Sec1:
                            innerDTFmt = DateTimeFormat.Seconds;
                            break;

                        default:
                            throw new Exception(Errors.PeriodNotRecognized);
                    }
                    break;

                case TimePeriodType.Min1:
                    outerDTFmt = DateTimeFormat.MonthDayYearHoursMinutes;
                    switch (innerPeriod.Type)
                    {
                        case TimePeriodType.Sec1:
                            innerDTFmt = DateTimeFormat.Seconds;
                            break;

                        default:
                            throw new Exception(Errors.PeriodNotRecognized);
                    }
                    break;

                case TimePeriodType.Sec1:
                    throw new Exception(Errors.SecondsNotAllowedAsOuterPeriod);

                default:
                    throw new Exception(Errors.OuterPeriodFail);
            }
        }

        /// <summary>
        /// Builds one title per key in _periodX.EnumUsed, which in this class is set only by
        /// ExecuteInternal, so data must be built first; a null EnumUsed gives no titles. The X
        /// format picks the pattern: Minutes uses the minutes-seconds pattern and
        /// WeekOfMonthDayYear the month-day-year one.
        /// </summary>
        protected override IEnumerable<string> GetXDateTitles()
        {
            string dtTitle = string.Empty;
            switch (_xDTFmt)
            {
                case DateTimeFormat.HoursMinutesAmPm:
                    dtTitle = NativeQueryStrings.DateTimeFormatTypeHoursMinutesAmPm;
                    break;

                case DateTimeFormat.HoursMinutes:
                    dtTitle = NativeQueryStrings.DateTimeFormatTypeHoursMinutes;
                    break;

                case DateTimeFormat.Minutes:
                    dtTitle = NativeQueryStrings.DateTimeFormatTypeMinutesSeconds;
                    break;

                case DateTimeFormat.MonthDayYear:
                    dtTitle = NativeQueryStrings.DateTimeFormatTypeMonthDayYear;
                    break;

                case DateTimeFormat.MonthDayYearHoursMinutes:
                    dtTitle = NativeQueryStrings.DateTimeFormatTypeMonthDayYearHoursMinutes;
                    break;

                case DateTimeFormat.MonthYear:
                    dtTitle = NativeQueryStrings.DateTimeFormatTypeMonthYear;
                    break;

                case DateTimeFormat.Seconds:
                    dtTitle = NativeQueryStrings.DateTimeFormatTypeSeconds;
                    break;

                case DateTimeFormat.WeekOfMonthDayYear:
                    dtTitle = NativeQueryStrings.DateTimeFormatTypeMonthDayYear;
                    break;

                case DateTimeFormat.None:
                    break;
            }

            IEnumerable<long> enumUsed = _periodX.EnumUsed;

            var titles = new List<string>();
            if (enumUsed != null)
            {
                int i = 0;
                foreach (long key in enumUsed)
                {
                    string curTitle = string.Empty;
                    // Weekday keys index TimePeriod.Days, week keys are UTC ticks shown as the
                    // local start date inside the WeekOf text, and minute columns are numbered by
                    // position, with the leading-zero text below 10, so 5 uses it and 12 does not.
                    switch (_periodX.Type)
                    {
                        case TimePeriodType.DayOfWeek:
                            curTitle = TimePeriod.Days[(int)key];
                            break;

                        case TimePeriodType.Week:
                            string strWeekRange = NativeQueryStrings.WeekOf;
                            var dtLocal = TimeZoneHelper.ToUserLocal(new DateTime(key, DateTimeKind.Utc), _tzUserLocal);
                            curTitle = string.Format(strWeekRange, dtLocal.ToString(dtTitle));
                            break;

                        case TimePeriodType.Min1:
                            curTitle = i < 10 ? NativeQueryStrings.MinuteNumberLeadingZero + i : NativeQueryStrings.MinuteNumber + i;
                            break;

                        default:
                            // Other keys are UTC ticks shown in the user's zone; for HoursMinutes
                            // the hours are taken off first so only minutes remain, and 14:30 is
                            // shifted back 14 hours to 00:30. That shift uses _usertz, not
                            // _tzUserLocal.
                            var dtUserLocal = TimeZoneHelper.ToUserLocal(new DateTime(key, DateTimeKind.Utc), _tzUserLocal);
                            curTitle = _xDTFmt == DateTimeFormat.HoursMinutes ? TimeZoneHelper.AddPeriodToTime(dtUserLocal, _usertz, -TimeSpan.FromHours(dtUserLocal.Hour).TotalSeconds).ToString(dtTitle) : dtUserLocal.ToString(dtTitle);
                            break;
                    }
                    i++;
                    titles.Add(curTitle);
                }
            }
            return titles;
        }

        /// <summary>
        /// Builds the column list: FirstColumn for row labels, then one column per X title named
        /// TimePeriod.AggregateFieldByNumber plus its position, matching the cell names
        /// ExecuteInternal writes. It must run after ExecuteInternal, since the titles come from
        /// EnumUsed.
        /// </summary>
        protected override IEnumerable<ColumnDetail> GetColumnsInternal()
        {
            var ret = new List<ColumnDetail>();

            // get the timezone
            TimeZoneInfo userTz;
            if(_reportSpec == null)
            {
                userTz = TimeZoneInfo.Local;
            }
            else
            {
                userTz = TimeZoneHelper.FensatixServerTZ(Convert.ToInt64(_reportSpec.USER_ID));
            }

            // With no spec no columns are built.
            if (_reportSpec == null)
                return ret;

            SetDateFormats();

            string yFmt, yTempl;
            GetYFmtAndTemplate(out yFmt, out yTempl);
            ret.Add(new ColumnDetail()
            {
                field = "FirstColumn",
                width = 200,
                title = "",
                format = yFmt,
                template = yTempl
            });

            IEnumerable<string> titles = GetXDateTitles();

            int i = 0;
            foreach (string dateTitle in titles)
            {
                // Position i matches the cell index in each row, so the third title gets field
                // index 2.
                string dateField = TimePeriod.AggregateFieldByNumber + i++;
                // The template prints positive values in the chosen Kendo format followed by a
                // non-breaking space and leaves zero or negative cells blank; Avg uses
                // FORMAT_DOUBLE and Max uses FORMAT.
                ret.Add(new ColumnDetail()
                {
                    field = dateField,
                    width = 150,
                    title = dateTitle,
                    format = _bAvgData ? _reportSpec.FORMAT_DOUBLE : _reportSpec.FORMAT,
                    template = "#if (" + dateField + " > 0) { #" + "#=(kendo.toString(" + dateField + ", '" + (_bAvgData ? _reportSpec.FORMAT_DOUBLE : _reportSpec.FORMAT) + "') + \"&nbsp\")#" + "# } else { #" + "" + "# } #"
                });
            }

            return ret;
        }

        /// <summary>
        /// Writes a scoped style and a kendoGrid script into a UTF-8 memory stream: the caller's
        /// headerQuery, an excelExport handler that pushes sheet column widths, then the columns
        /// and inline data rows. Execute runs before GetColumns so the X titles exist. Any
        /// exception is caught and its message written into the output.
        /// </summary>
        protected override Stream WriteHtml(out bool landscape, string headerQuery)
        {
            var stream = new MemoryStream();
            var sw = new StreamWriter(stream, Encoding.UTF8);
            landscape = false;

            sw.Write("    <style scoped>");
            sw.Write("      .k-grid table { width:0px !important } ");
            sw.Write("      .k-grid th {background-position:left center;background-repeat:no-repeat;padding-left:7px; } ");
            sw.Write("      .arrowdesc .k-link {background-image:url(\"../Content/MenuArrow.png\");} ");
            sw.Write("      .arrowasc .k-link {background-image:url(\"../Content/MenuArrowUp.png\");} ");

            sw.Write("    </style>");

            sw.Write(@"<script>");
            sw.Write("  $(" + "\"" + "#" + "grid" + "\").kendoGrid({");
            sw.Write(headerQuery);
            sw.Write(@"excelExport: function(e) { ");

            try
            {
                IEnumerable<object> data = Execute();
                IEnumerable<ColumnDetail> columns = GetColumns();

                // Sum of the visible column widths; above 1000 the page is landscape. FirstColumn
                // at 200 plus six 150 columns gives 1100, so landscape; with five columns it gives
                // 950, so portrait.
                int totalWidth = 0;
                sw.Write(@"var sheet = e.workbook.sheets[0];");
                sw.Write(sw.NewLine);
                foreach (ColumnDetail column in columns)
                {
                    if (!column.hidden)
                    {
                        sw.Write(@"sheet.columns.push({ width: ");
                        sw.Write(column.width);
                        sw.Write(@" }); ");
                        sw.Write(sw.NewLine);
                        totalWidth += column.width;
                    }
                }
                sw.Write(@" },");
                sw.Write(sw.NewLine);
                //1000 is a hard coded number, it is the width for a column in the grid
                if (totalWidth <= 1000)
                {
                    landscape = false;
                }
                else
                {
                    landscape = true;
                }
                sw.Write(@"columns: [");
                sw.Write(@"{");

                foreach (ColumnDetail column in columns)
                {
                    if (!column.hidden)
                    {
                        sw.Write(@"{{field: ""{0}"",title: ""{1} "" }},", column.field, column.title);
                        sw.Write(sw.NewLine);
                    }
                }

                sw.Write(@"},");
                sw.Write(@"],");
                sw.Write(@"dataSource: {data: [");

                // Each row is written cell by cell for every visible column; the checks below
                // decide whether a cell is a date, a raw label or a formatted number.
                foreach (object dataRow in data)
                {
                    sw.Write(@"{");
                    IDictionary<string, object> eoDataRow = (dataRow as ExpandoObject);
                    foreach (ColumnDetail column in columns)
                    {
                        if (!column.hidden)
                        {
                            if (!string.IsNullOrEmpty(column.template))
                            {
                                // A template containing "##" makes the cell be read as a date
                                // string and written through the column format.
                                if (column.template.Contains("##"))
                                {
                                    DateTime strDate = DateTime.Parse((string)eoDataRow[column.field]);
                                    if (column.format.Contains("#"))
                                    {
                                        sw.Write("\": \'" + column.format + "\'", strDate);
                                    }
                                    else
                                    {
                                        sw.Write(@""": """ + column.format + @"""", strDate);
                                    }
                                    continue;
                                }
                            }
                            // For a weekday X the TimeContained column, and for a weekday Y the
                            // FirstColumn label, are written as quoted raw text.
                            if (_periodX.Type == TimePeriodType.DayOfWeek)
                            {
                                if (column.title.ToLower() == NativeQueryStrings.TimeContained.ToLower())
                                {
                                    sw.Write(@"""{0}""", eoDataRow[column.field]);
                                    continue;
                                }
                            }
                            if (_periodY.Type == TimePeriodType.DayOfWeek)
                            {
                                if (column.field == "FirstColumn")
                                {
                                    sw.Write(@"""{0}""", eoDataRow[column.field]);
                                    continue;
                                }
                            }

                            // Numeric cells: a non-zero value is written as field and format
                            // through composite formatting with the value as its argument, while
                            // zero and missing cells become an empty string.
                            if (eoDataRow.ContainsKey(column.field))
                            {
                                double dlon = Convert.ToDouble(eoDataRow[column.field]);
                                if (dlon != 0)
                                {
                                    sw.Write("\"" + column.field + "\": \'" + column.format + "\',", eoDataRow[column.field]);
                                }
                                else
                                {
                                    sw.Write(@"""{0}""", "");
                                }
                            }
                            else
                            {
                                sw.Write(@"""{0}""", "");
                            }
                        }
                    }
                    sw.Write(@"},");
                    sw.Write(sw.NewLine);
                }
            }
            catch (Exception e)
            {
                // The message lands inside the script block, after whatever part of the grid had
                // already been emitted.
                sw.WriteLine(@"<big><big><big><center>" + e.Message + @"</center></big></big></big>");
            }

            // The closing brackets are written whether or not an exception occurred.
            sw.Write(@"]");
            sw.Write(@"}");
            sw.Write(@"});");
            sw.Write(@"</script>");

            // Flushed but not disposed, since disposing the writer would also close the stream;
            // position 0 lets the caller read from the start.
            sw.Flush();
            stream.Position = 0;

            return stream;
        }

        #endregion Methods

        #region Abstract methods
        /// <summary>
        /// Titles come from GetXDateTitles when columns are built; this hook returns the field name
        /// unchanged, so "FirstColumn" stays "FirstColumn".
        /// </summary>
        protected override string GetColumnTitle(string fieldName)
        {
            return fieldName;
        }

        // The lines-in-use grid is built from GroupUseHistory in ExecuteInternal; OrganizeData and
        // the row aggregates of the SQL-based matrices are never reached from this class.
        protected override object CalcAggregate(IEnumerable<object> dataset, string colName)
        {
            throw new NotSupportedException();
        }

        protected override AggregateType AggregateFromColumnName(string colName)
        {
            throw new NotSupportedException();
        }

        protected override SortedDictionary<long, SortedDictionary<long, IEnumerable<object>>> OrganizeOuterDowInnerSeconds(ref TimePeriod outerPeriod, ref TimePeriod innerPeriod, ref System.Data.DataTable data)
        {
            throw new NotSupportedException();
        }

        protected override SortedDictionary<long, SortedDictionary<long, IEnumerable<object>>> OrganizeOuterMonthInnerDow(ref TimePeriod outerPeriod, ref TimePeriod innerPeriod, ref System.Data.DataTable data)
        {
            throw new NotSupportedException();
        }

        protected override SortedDictionary<long, SortedDictionary<long, IEnumerable<object>>> OrganizeOuterMonthInnerSeconds(ref TimePeriod outerPeriod, ref TimePeriod innerPeriod, ref System.Data.DataTable data)
        {
            throw new NotSupportedException();
        }

        protected override SortedDictionary<long, SortedDictionary<long, IEnumerable<object>>> OrganizeOuterSecondsInnerDow(ref TimePeriod outerPeriod, ref TimePeriod innerPeriod, ref System.Data.DataTable data)
        {
            throw new NotSupportedException();
        }

        protected override SortedDictionary<long, SortedDictionary<long, IEnumerable<object>>> OrganizeOuterSecondsInnerSeconds(ref TimePeriod outerPeriod, ref TimePeriod innerPeriod, ref System.Data.DataTable data)
        {
            throw new NotSupportedException();
        }

        #endregion Abstract methods
    }
}
