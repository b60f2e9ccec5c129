/*
 * Abstract base for two-axis (matrix) report queries that bucket rows by a pair of time periods.
 * The constructor reads the Y and X periods from the report's GROUP_BY text and checks that pair
 * against the report's interval, throwing when the combination is rejected. Subclasses supply the
 * row bucketing and aggregation: OrganizeData checks that the outer period is larger and hands the
 * table to one of five abstract organizers, each returning outer key → inner key → rows.
 * SetDateFormats stores a display format for each axis in _yDTFmt and _xDTFmt, which
 * GetYFmtAndTemplate and GetXDateTitles read later, so it must run before them. The static and
 * instance helpers reinterpret stored times as UTC and convert them to a user time zone.
 */
using System;
using MelbeRa;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrasaDex.DataAccess;
using System.Data.Common;
using System.Data;
namespace BrasaDex.Query
{
    public abstract class BaseMatrixQuery : BaseQuery
    {
        #region members

        /// <summary>
        /// Row (Y) axis period, built from the first comma-separated entry of GROUP_BY; the
        /// validators read its Type first, and SetDateFormats compares it with _periodX.
        /// </summary>
        protected TimePeriod _periodY;
        /// <summary>
        /// Column (X) axis period, built from the second GROUP_BY entry; its EnumUsed values become
        /// the column titles in GetXDateTitles.
        /// </summary>
        protected TimePeriod _periodX;

        #region Date Formats Used
        /// <summary>
        /// Display choices that SetDateFormats assigns per axis and the formatting methods turn
        /// into .NET format patterns; None is the default value of the enum and yields empty
        /// patterns.
        /// </summary>
        protected enum DateTimeFormat
        {
            None,
            HoursMinutesAmPm,
            HoursMinutes,
            Seconds,
            Minutes,
            MonthDayYear,
            MonthYear,
            MonthDayYearHoursMinutes,
            DayOfWeek,
            DayOfWeek2,
            WeekOfMonthDayYear
        }
        #endregion

        #region Aggregate Methods

        /// <summary>
        /// Kinds of aggregation a subclass reports for a column through AggregateFromColumnName.
        /// </summary>
        protected enum AggregateType
        {
            Sum,
            Count,
            Average,
            Maximum,
            Calculate
        }

        #endregion

        /// <summary>
        /// Written only through SetDateFormats; until it runs both fields hold None, so
        /// GetYFmtAndTemplate returns empty strings and GetXDateTitles formats with an empty
        /// pattern.
        /// </summary>
        protected DateTimeFormat _yDTFmt;
        protected DateTimeFormat _xDTFmt;

        /// <summary>
        /// True for either day-of-week variant; a null _periodY gives false rather than an
        /// exception.
        /// </summary>
        protected bool _yIsDayOfWeek
        {
            get
            {
                return _periodY != null && (_periodY.Type == TimePeriodType.DayOfWeek || _periodY.Type == TimePeriodType.DayOfWeek2);
            }
        }

        /// <summary>
        /// Same test as _yIsDayOfWeek, applied to the column period.
        /// </summary>
        protected bool _xIsDayOfWeek
        {
            get
            {
                return _periodX != null && (_periodX.Type == TimePeriodType.DayOfWeek || _periodX.Type == TimePeriodType.DayOfWeek2);
            }
        }

        /// <summary>
        /// Only the Month type counts; false when _periodY is null.
        /// </summary>
        protected bool _yIsMonth
        {
            get
            {
                return _periodY != null && _periodY.Type == TimePeriodType.Month;
            }
        }

        /// <summary>
        /// Same test as _yIsMonth, applied to the column period.
        /// </summary>
        protected bool _xIsMonth
        {
            get
            {
                return _periodX != null && _periodX.Type == TimePeriodType.Month;
            }
        }
        #endregion

        #region BaseMatrixQuery

        /// <summary>
        /// A null reportSpec skips all setup and leaves both periods null; the null-checking
        /// properties above tolerate that, but the validators and formatting methods read the
        /// periods' Type directly.
        /// </summary>
        public BaseMatrixQuery(
            REPORT reportSpec)
            : base(reportSpec)
        {
            if (reportSpec != null)
            {
                // GROUP_BY must hold at least two comma-separated entries, or the indexing below
                // throws IndexOutOfRangeException; entries after the second are ignored. Example:
                // "Day,Hour" gives Y = Day and X = Hour.
                string[] periodsUsed = _reportSpec.GROUP_BY.Split(',');
                // Calling ToString on a string returns the same text, so the culture argument has
                // no effect here.
                _periodY = new TimePeriod(periodsUsed[0].ToString(CultureInfo.InvariantCulture));
                _periodX = new TimePeriod(periodsUsed[1].ToString(CultureInfo.InvariantCulture));

                //Ensure this is a query that handles intervals now
                using (var fbEntities = DataAccess.UnitTestAware.FBEntities())
                {
                    // Looks up the report type's description by id; the comparison below
                    // lowercases it, so "Matrix" and "MATRIX" both take the interval-aware path.
                    var reportType = fbEntities.REPORT_TYPE.Where(rt => rt.REPORT_TYPE_ID == _reportSpec.REPORT_TYPE_ID).Select(rt => rt.DESCRIPTION).FirstOrDefault();
                    if (reportType.ToLower() == "matrix")
                    {
                        // The interval text is resolved to start and end times in the server zone
                        // for the report's user; the validator reads these times only when the
                        // interval type is Manual.
                        var i = _reportSpec.INTERVAL.GetInterval(MelbeRa.TimeZoneHelper.FensatixServerTZ(_reportSpec.USER_ID.Value));
                        // Interval text beginning with "manual" in any case is not validated here.
                        // Any other text must parse case-insensitively as a ReportIntervalType
                        // name, or Enum.Parse throws.
                        if (!_reportSpec.INTERVAL.ToLower().StartsWith("manual"))
                        {
                            var t = (ReportIntervalType)Enum.Parse(typeof(ReportIntervalType), _reportSpec.INTERVAL, true);
                            ValidateIntervalAndPeriod(t, new[] {i.Start, i.End});
                        }
                    }
                    else
                    {
                        // Non-matrix report types get only the period-pair check, which ignores
                        // the interval.
                        ValidateIntervalAndPeriod();
                    }
                }
            }
        }

        /// <summary>
        /// Throws when the Y/X period pair is not allowed for the interval. Each interval group
        /// below lists, for each Y type, the X types it rejects. X types not listed pass, Y types
        /// not listed fall to default and fail, and interval types with no case at all pass with
        /// any pair. Example: Today with Y = Day and X = Hour passes, because Hour is not in Day's
        /// list.
        /// </summary>
        private void ValidateIntervalAndPeriod(
            ReportIntervalType intervalType,
            DateTime[] manual = null)
        {
            bool okay = true;
            // A manual range is checked under the named interval whose length it reaches, so
            // manual must then hold the start first and the end second. Example: a 10-day span is
            // under 28 days but at least 7, so it is checked as ThisWeek; a 3-hour span is checked
            // as ThisHour.
            if (intervalType == ReportIntervalType.Manual)
            {
                var span = manual[1]-manual[0];

                // The tests run from the longest span to the shortest, so exactly 28 days counts
                // as a month and exactly 24 hours as a day.
                if (span.TotalDays >= 28)
                {
                    intervalType = ReportIntervalType.ThisMonth;
                }
                else if (span.TotalDays >= 7)
                {
                    intervalType = ReportIntervalType.ThisWeek;
                }
                else if (span.TotalHours >= 24)
                {
                    intervalType = ReportIntervalType.Today;
                }
                else
                {
                    intervalType = ReportIntervalType.ThisHour;
                }
            }
            switch (intervalType)
            {
                // Hour-long ranges: Y must be Hour or shorter. X is never Day, Week, Month or a
                // day-of-week type, nor Y's own type. Example: Y = Min15 with X = Min1 passes,
                // while Y = Hour with X = Sec1 fails.
                case ReportIntervalType.ThisHour:
                case ReportIntervalType.LastHour:
                case ReportIntervalType.Past60Minutes:
                    switch (_periodY.Type)
                    {
                        case TimePeriodType.Day:
                        case TimePeriodType.Week:
                        case TimePeriodType.DayOfWeek:
                        case TimePeriodType.DayOfWeek2:
                        case TimePeriodType.Month:
                            okay = false;
                            break;

                        case TimePeriodType.Hour:
                            switch (_periodX.Type)
                            {
                                case TimePeriodType.Sec1:
                                case TimePeriodType.Hour:
                                case TimePeriodType.Day:
                                case TimePeriodType.Week:
                                case TimePeriodType.DayOfWeek:
                                case TimePeriodType.DayOfWeek2:
                                case TimePeriodType.Month:
                                    okay = false;
                                    break;
                            }
                            break;
                        case TimePeriodType.Min30:
                            switch (_periodX.Type)
                            {
                                case TimePeriodType.Sec1:
                                case TimePeriodType.Min30:
                                case TimePeriodType.Day:
                                case TimePeriodType.Week:
                                case TimePeriodType.DayOfWeek:
                                case TimePeriodType.DayOfWeek2:
                                case TimePeriodType.Month:
                                    okay = false;
                                    break;
                            }
                            break;
                        case TimePeriodType.Min15:
                            switch (_periodX.Type)
                            {
                                case TimePeriodType.Sec1:
                                case TimePeriodType.Min15:
                                case TimePeriodType.Day:
                                case TimePeriodType.Week:
                                case TimePeriodType.DayOfWeek:
                                case TimePeriodType.DayOfWeek2:
                                case TimePeriodType.Month:
                                    okay = false;
                                    break;
                            }
                            break;
                        case TimePeriodType.Min1:
                            switch (_periodX.Type)
                            {
                                case TimePeriodType.Min1:
                                case TimePeriodType.Day:
                                case TimePeriodType.Week:
                                case TimePeriodType.DayOfWeek:
                                case TimePeriodType.DayOfWeek2:
                                case TimePeriodType.Month:
                                    okay = false;
                                    break;
                            }
                            break;
                        case TimePeriodType.Sec1:
                            switch (_periodX.Type)
                            {
                                case TimePeriodType.Sec1:
                                case TimePeriodType.Day:
                                case TimePeriodType.Week:
                                case TimePeriodType.DayOfWeek:
                                case TimePeriodType.DayOfWeek2:
                                case TimePeriodType.Month:
                                    okay = false;
                                    break;
                            }
                            break;
                        default:
                            okay = false;
                            break;
                    }
                    break;

                // Month-long ranges: Y may not be Sec1 or Min1. For the Min15, Min30 and Hour Y
                // types, X must be Day or longer. For Day, Week, day-of-week and Month as Y, X may
                // not be shorter than an hour, and Month also rejects Hour. Example: Y = Hour with
                // X = Day passes, while Y = Day with X = Min30 fails.
                case ReportIntervalType.ThisMonth:
                case ReportIntervalType.LastMonth:
                    switch (_periodY.Type)
                    {
                        case TimePeriodType.Sec1:
                        case TimePeriodType.Min1:
                            okay = false;
                            break;
                        case TimePeriodType.Min30:
                        case TimePeriodType.Min15:
                        case TimePeriodType.Hour:
                            switch (_periodX.Type)
                            {
                                case TimePeriodType.Sec1:
                                case TimePeriodType.Min1:
                                case TimePeriodType.Min15:
                                case TimePeriodType.Min30:
                                case TimePeriodType.Hour:
                                    okay = false;
                                    break;
                            }
                            break;
                        case TimePeriodType.Day:
                            switch (_periodX.Type)
                            {
                                case TimePeriodType.Sec1:
                                case TimePeriodType.Min1:
                                case TimePeriodType.Min15:
                                case TimePeriodType.Min30:
                                case TimePeriodType.Day:
                                case TimePeriodType.DayOfWeek:
                                case TimePeriodType.DayOfWeek2:
                                    okay = false;
                                    break;
                            }
                            break;
                        case TimePeriodType.Week:
                            switch (_periodX.Type)
                            {
                                case TimePeriodType.Sec1:
                                case TimePeriodType.Min1:
                                case TimePeriodType.Min15:
                                case TimePeriodType.Min30:
                                case TimePeriodType.Week:
                                    okay = false;
                                    break;
                            }
                            break;
                        case TimePeriodType.DayOfWeek:
                        case TimePeriodType.DayOfWeek2:
                            switch (_periodX.Type)
                            {
                                case TimePeriodType.Sec1:
                                case TimePeriodType.Min1:
                                case TimePeriodType.Min15:
                                case TimePeriodType.Min30:
                                case TimePeriodType.Day:
                                case TimePeriodType.DayOfWeek:
                                case TimePeriodType.DayOfWeek2:
                                    okay = false;
                                    break;
                            }
                            break;
                        case TimePeriodType.Month:
                            switch (_periodX.Type)
                            {
                                case TimePeriodType.Sec1:
                                case TimePeriodType.Min1:
                                case TimePeriodType.Min15:
                                case TimePeriodType.Min30:
                                case TimePeriodType.Hour:
                                case TimePeriodType.Month:
                                    okay = false;
                                    break;
                            }
                            break;
                        default:
                            okay = false;
                            break;
                    }
                    break;
                // Week-long ranges: Y may not be Sec1 or Month, X may never be Month, and X may
                // never have Y's own type (a day-of-week Y rejects both day-of-week X variants).
                // Example: Y = Min30 with X = Week passes, while Y = Day with X = Month fails.
                case ReportIntervalType.ThisWeek:
                case ReportIntervalType.LastWeek:
                    switch (_periodY.Type)
                    {
                        case TimePeriodType.Sec1:
                        case TimePeriodType.Month:
                            okay = false;
                            break;
                        case TimePeriodType.Min1:
                            switch (_periodX.Type)
                            {
                                case TimePeriodType.Min1:
                                case TimePeriodType.Day:
                                case TimePeriodType.Week:
                                case TimePeriodType.DayOfWeek:
                                case TimePeriodType.DayOfWeek2:
                                case TimePeriodType.Month:
                                    okay = false;
                                    break;
                            }
                            break;
                        case TimePeriodType.Min15:
                            switch (_periodX.Type)
                            {
                                case TimePeriodType.Sec1:
                                case TimePeriodType.Min15:
                                case TimePeriodType.Week:
                                case TimePeriodType.Month:
                                    okay = false;
                                    break;
                            }
                            break;
                        case TimePeriodType.Min30:
                            switch (_periodX.Type)
                            {
                                case TimePeriodType.Sec1:
                                case TimePeriodType.Min30:
                                case TimePeriodType.Month:
                                    okay = false;
                                    break;
                            }
                            break;
                        case TimePeriodType.Hour:
                            switch (_periodX.Type)
                            {
                                case TimePeriodType.Sec1:
                                case TimePeriodType.Hour:
                                case TimePeriodType.Month:
                                    okay = false;
                                    break;
                            }
                            break;
                        case TimePeriodType.Day:
                            switch (_periodX.Type)
                            {
                                case TimePeriodType.Sec1:
                                case TimePeriodType.Min1:
                                case TimePeriodType.Day:
                                case TimePeriodType.Month:
                                    okay = false;
                                    break;
                            }
                            break;
                        case TimePeriodType.Week:
                            switch (_periodX.Type)
                            {
                                case TimePeriodType.Sec1:
                                case TimePeriodType.Min1:
                                case TimePeriodType.Min15:
                                case TimePeriodType.Min30:
                                case TimePeriodType.Week:
                                case TimePeriodType.Month:
                                    okay = false;
                                    break;
                            }
                            break;
                        case TimePeriodType.DayOfWeek:
                        case TimePeriodType.DayOfWeek2:
                            switch (_periodX.Type)
                            {
                                case TimePeriodType.Sec1:
                                case TimePeriodType.Min1:
                                case TimePeriodType.Day:
                                case TimePeriodType.DayOfWeek:
                                case TimePeriodType.DayOfWeek2:
                                case TimePeriodType.Month:
                                    okay = false;
                                    break;
                            }
                            break;
                        default:
                            okay = false;
                            break;
                    }
                    break;
                // Day-long ranges: Y must be Day or shorter. X is never Week, Month or a
                // day-of-week type, nor Y's own type. Example: Y = Hour with X = Day passes, while
                // Y = Day with X = Day fails.
                case ReportIntervalType.Today:
                case ReportIntervalType.Yesterday:
                case ReportIntervalType.Past24Hours:
                    switch (_periodY.Type)
                    {
                        case TimePeriodType.Sec1:
                            switch (_periodX.Type)
                            {
                                case TimePeriodType.Sec1:
                                case TimePeriodType.Min1:
                                case TimePeriodType.Week:
                                case TimePeriodType.DayOfWeek:
                                case TimePeriodType.DayOfWeek2:
                                case TimePeriodType.Month:
                                    okay = false;
                                    break;
                            }
                            break;
                        case TimePeriodType.Min1:
                            switch (_periodX.Type)
                            {
                                case TimePeriodType.Min1:
                                case TimePeriodType.Week:
                                case TimePeriodType.DayOfWeek:
                                case TimePeriodType.DayOfWeek2:
                                case TimePeriodType.Month:
                                    okay = false;
                                    break;
                            }
                            break;
                        case TimePeriodType.Min15:
                            switch (_periodX.Type)
                            {
                                case TimePeriodType.Sec1:
                                case TimePeriodType.Min15:
                                case TimePeriodType.Week:
                                case TimePeriodType.DayOfWeek:
                                case TimePeriodType.DayOfWeek2:
                                case TimePeriodType.Month:
                                    okay = false;
                                    break;
                            }
                            break;
                        case TimePeriodType.Min30:
                            switch (_periodX.Type)
                            {
                                case TimePeriodType.Sec1:
                                case TimePeriodType.Min30:
                                case TimePeriodType.Week:
                                case TimePeriodType.DayOfWeek:
                                case TimePeriodType.DayOfWeek2:
                                case TimePeriodType.Month:
                                    okay = false;
                                    break;
                            }
                            break;
                        case TimePeriodType.Hour:
                            switch (_periodX.Type)
                            {
                                case TimePeriodType.Sec1:
                                case TimePeriodType.Hour:
                                case TimePeriodType.Week:
                                case TimePeriodType.DayOfWeek:
                                case TimePeriodType.DayOfWeek2:
                                case TimePeriodType.Month:
                                    okay = false;
                                    break;
                            }
                            break;
                        case TimePeriodType.Day:
                            switch (_periodX.Type)
                            {
                                case TimePeriodType.Sec1:
                                case TimePeriodType.Min1:
                                case TimePeriodType.Day:
                                case TimePeriodType.Week:
                                case TimePeriodType.DayOfWeek:
                                case TimePeriodType.DayOfWeek2:
                                case TimePeriodType.Month:
                                    okay = false;
                                    break;
                            }
                            break;
                        default:
                            okay = false;
                            break;
                    }
                    break;
            }
            // Every rejected pair gets the same message, which does not say which axis or interval
            // caused it.
            if (!okay)
            {
                throw new Exception("Chart cannot be built with the information and interval arguments provided");
            }
        }
        /// <summary>
        /// Period-pair check with no interval. For Day, Week, Month and DayOfWeek as Y, X may not
        /// be Sec1, Min1 or Day, plus further types per case. For the shorter Y types, only an X
        /// equal to Y fails. A Y of DayOfWeek2, or of any unlisted type, reaches default and fails.
        /// Example: Y = Week with X = Hour passes, while Y = Min15 with X = Min15 fails.
        /// </summary>
        private void ValidateIntervalAndPeriod()
        {
            bool okay = true;
            switch (_periodY.Type)
            {
                case TimePeriodType.Week:
                case TimePeriodType.Month:
                    switch (_periodX.Type)
                    {
                        case TimePeriodType.Sec1:
                        case TimePeriodType.Min1:
                        case TimePeriodType.Day:
                        case TimePeriodType.Week:
                        case TimePeriodType.Month:
                            okay = false;
                            break;
                    }
                    break;
                case TimePeriodType.DayOfWeek:
                    switch (_periodX.Type)
                    {
                        case TimePeriodType.Sec1:
                        case TimePeriodType.Min1:
                        case TimePeriodType.Day:
                        case TimePeriodType.DayOfWeek:
                            okay = false;
                            break;
                    }
                    break;
                case TimePeriodType.Day:
                    switch (_periodX.Type)
                    {
                        case TimePeriodType.Sec1:
                        case TimePeriodType.Min1:
                        case TimePeriodType.Day:
                        case TimePeriodType.Week:
                        case TimePeriodType.DayOfWeek:
                        case TimePeriodType.Month:
                            okay = false;
                            break;
                    }
                    break;
                case TimePeriodType.Hour:
                    switch (_periodX.Type)
                    {
                        case TimePeriodType.Hour:
                            okay = false;
                            break;
                    }
                    break;
                case TimePeriodType.Min30:
                    switch (_periodX.Type)
                    {
                        case TimePeriodType.Min30:
                            okay = false;
                            break;
                    }
                    break;
                case TimePeriodType.Min15:
                    switch (_periodX.Type)
                    {
                        case TimePeriodType.Min15:
                            okay = false;
                            break;
                    }
                    break;
                case TimePeriodType.Min1:
                    switch (_periodX.Type)
                    {
                        case TimePeriodType.Min1:
                            okay = false;
                            break;
                    }
                    break;
                case TimePeriodType.Sec1:
                    switch (_periodX.Type)
                    {
                        case TimePeriodType.Sec1:
                            okay = false;
                            break;
                    }
                    break;
                default:
                    okay = false;
                    break;
            };
            if (!okay)
            {
                throw new Exception("Chart cannot be built with the information and interval arguments provided");
            }
        }
        #endregion

        #region Utility Methods

        /// <summary>
        /// Reads dt's ticks as UTC whatever its Kind, then converts to the tzi zone and takes the
        /// month of that local time. A value near a UTC month boundary can therefore report the
        /// neighbouring month.
        /// </summary>
        protected static int LocalMonth(DateTime dt, TimeZoneInfo tzi)
        {
            DateTime time = new DateTime(dt.Ticks, DateTimeKind.Utc); 
            return TimeZoneHelper.ToUserLocal(time, tzi).Month;
        }

        /// <summary>
        /// Same UTC reinterpretation as LocalMonth, returning the local calendar year, which can
        /// differ from the stored year near a year boundary.
        /// </summary>
        protected static int LocalYear(DateTime dt, TimeZoneInfo tzi)
        {
            DateTime time = new DateTime(dt.Ticks, DateTimeKind.Utc); 
            return TimeZoneHelper.ToUserLocal(time, tzi).Year;
        }

        /// <summary>
        /// Returns the local DayOfWeek enum value as an int: 0 for Sunday through 6 for Saturday.
        /// </summary>
        protected static int LocalDayOfWeek(DateTime dt, TimeZoneInfo tzi)
        {
            DateTime time = new DateTime(dt.Ticks, DateTimeKind.Utc); 
            return (int)TimeZoneHelper.ToUserLocal(time, tzi).DayOfWeek;
        }

        #region OrganizeData
        /// <summary>
        /// Buckets the table's rows into outer key → inner key → rows by calling one subclass
        /// organizer, chosen by the two period types. The periods go to the organizer by ref, so
        /// after the call they hold whatever the organizer leaves in them. Example: outer Month
        /// with inner DayOfWeek goes to OrganizeOuterMonthInnerDow, and outer Month with inner Hour
        /// goes to OrganizeOuterMonthInnerSeconds.
        /// </summary>
        protected SortedDictionary<long, SortedDictionary<long, IEnumerable<object>>> OrganizeData(
            ref TimePeriod outerPeriod,
            ref TimePeriod innerPeriod,
            DataTable data)
        {
            // Equal or reversed periods are rejected by TimePeriod's > operator before any work,
            // so callers must pass the larger period as outer.
            if (!(outerPeriod > innerPeriod))
            {
                throw new QueryException("Outer Period Must Be Greater Than Inner Period");
            }
            // This empty map is replaced in every branch below, so the method always returns the
            // organizer's own map.
            SortedDictionary<long, SortedDictionary<long, IEnumerable<object>>> retval = new SortedDictionary<long, SortedDictionary<long, IEnumerable<object>>>();
            // Only DayOfWeek is matched here; an outer DayOfWeek2 reaches the final branch and
            // goes to the seconds-based organizer.
            if (outerPeriod.Type == TimePeriodType.DayOfWeek)
            {
                retval = OrganizeOuterDowInnerSeconds(ref outerPeriod, ref innerPeriod, ref data);
            }
            else if (outerPeriod.Type == TimePeriodType.Month)
            {
                if (innerPeriod.Type == TimePeriodType.DayOfWeek)
                {
                    retval = OrganizeOuterMonthInnerDow(ref outerPeriod, ref innerPeriod, ref data);
                }
                else
                {
                    retval = OrganizeOuterMonthInnerSeconds(ref outerPeriod, ref innerPeriod, ref data);
                }
            }
            else if (outerPeriod.Type == TimePeriodType.Week)
            {
                // A Week outer uses the same organizers as the shorter outer periods, chosen only
                // by whether the inner period is DayOfWeek.
                if (innerPeriod.Type == TimePeriodType.DayOfWeek)
                {
                    retval = OrganizeOuterSecondsInnerDow(ref outerPeriod, ref innerPeriod, ref data);
                }
                else
                {
                    retval = OrganizeOuterSecondsInnerSeconds(ref outerPeriod, ref innerPeriod, ref data);
                }
            }
            else
            {
                // Day, Hour, the minute and second types, and any other outer type share this
                // organizer.
                retval = OrganizeOuterSecondsInnerSeconds(ref outerPeriod, ref innerPeriod, ref data);
            }
            return retval;
        }

        /// <summary>
        /// Implemented by subclasses; OrganizeData calls exactly one of these five per call and
        /// returns its map unchanged. Because SortedDictionary orders its keys, both levels come
        /// back in ascending key order.
        /// </summary>
        protected abstract SortedDictionary<long, SortedDictionary<long, IEnumerable<object>>>
            OrganizeOuterDowInnerSeconds(ref TimePeriod outerPeriod,
                                             ref TimePeriod innerPeriod,
                                             ref DataTable data);
        protected abstract SortedDictionary<long, SortedDictionary<long, IEnumerable<object>>>
            OrganizeOuterMonthInnerDow(ref TimePeriod outerPeriod, 
                                             ref TimePeriod innerPeriod, 
                                             ref DataTable data);
        protected abstract SortedDictionary<long, SortedDictionary<long, IEnumerable<object>>>
            OrganizeOuterMonthInnerSeconds(ref TimePeriod outerPeriod, 
                                             ref TimePeriod innerPeriod, 
                                             ref DataTable data);
        protected abstract SortedDictionary<long, SortedDictionary<long, IEnumerable<object>>>
            OrganizeOuterSecondsInnerDow(ref TimePeriod outerPeriod, 
                                             ref TimePeriod innerPeriod, 
                                             ref DataTable data);
        protected abstract SortedDictionary<long, SortedDictionary<long, IEnumerable<object>>>
            OrganizeOuterSecondsInnerSeconds(ref TimePeriod outerPeriod,
                                             ref TimePeriod innerPeriod,
                                             ref DataTable data);

        /// <summary>
        /// Calculate an aggregate value for the given data set on the column
        /// </summary>
        /// <param name="dataset">Data Points (rows)</param>
        /// <param name="colName">Column to calc on</param>
        /// <param name="innerNext">The X index of the next element being aggregated</param>
        /// <param name="innerCurrent">The X index of the current element being aggregated</param>
        /// <returns>Aggregate value; null in the base implementation</returns>
        protected virtual object CalcAggregate(IEnumerable<object> dataset, 
            string colName, 
            long? innerNext, 
            long? innerCurrent)
        {
            return null;
        }
        /// <summary>
        /// Two-argument aggregate that each concrete subclass must supply; unlike the four-argument
        /// overload it has no base body.
        /// </summary>
        protected abstract object CalcAggregate(IEnumerable<object> dataset, string colName);

        /// <summary>
        /// Maps a column name to the aggregation applied to it; the mapping is defined entirely by
        /// the concrete subclass.
        /// </summary>
        protected abstract AggregateType AggregateFromColumnName(string colName);

        /// <summary>
        /// Copies of the rows with their time column rewritten from UTC to user-local time, which
        /// later consumers such as CalcAggregate read. The rows themselves keep their stored UTC
        /// times for every later slot and outer group.
        /// </summary>
        protected List<DataRow> LocalTimeCopies(IEnumerable<DataRow> rows, int timeColumn)
        {
            // NewRow gives a row with the table's schema that is not in its Rows collection, and
            // assigning ItemArray copies the source row's field values into it, so later edits
            // touch only the copies.
            var copies = rows.Select(r => { var copy = r.Table.NewRow(); copy.ItemArray = r.ItemArray; return copy; }).ToList();
            foreach (var copy in copies)
                copy[timeColumn] = TimeZoneHelper.ToUserLocal(new DateTime(((DateTime)copy[timeColumn]).Ticks, DateTimeKind.Utc), _usertz);
            return copies;
        }

        /// <summary>
        /// True when dbTime, converted from UTC to _usertz, falls in startDT's month and year and
        /// its time of day lies between the two time-of-day values, both ends inclusive. endDT's
        /// date is never read. Example: with start 09:00 and end 09:15, a local 09:15 in the same
        /// month matches and 09:16 does not. If the start time is later than the end time, nothing
        /// matches.
        /// </summary>
        protected bool CompareMonthTimeOfDay(DateTime dbTime, DateTime startDT, DateTime endDT)
        {
            bool retval = false;
            // Only dbTime is converted; startDT and endDT are compared as passed, with no zone
            // conversion.
            DateTime lDBTime = TimeZoneHelper.ToUserLocal(new DateTime(dbTime.Ticks, DateTimeKind.Utc), _usertz);
            TimeSpan startTS = startDT.TimeOfDay;
            TimeSpan endTS = endDT.TimeOfDay;
            retval = lDBTime.Month == startDT.Month && lDBTime.Year == startDT.Year && lDBTime.TimeOfDay >= startTS && lDBTime.TimeOfDay <= endTS;
            return retval;
        }
        #endregion Utility Methods

        #region Formatting Displays and Date Formats
        /// <summary>
        /// Makes the larger period outer and writes each result to its own axis field. Example: Y =
        /// Day with X = Hour makes Y outer, giving _yDTFmt = MonthDayYear and _xDTFmt =
        /// HoursMinutesAmPm. Equal periods take the else branch, where the overload's size check
        /// throws.
        /// </summary>
        protected void SetDateFormats()
        {
            if (_periodY > _periodX)
            {
                SetDateFormats(_periodY, _periodX, out _yDTFmt, out _xDTFmt);
            }
            else
            {
                SetDateFormats(_periodX, _periodY, out _xDTFmt, out _yDTFmt);
            }
        }
        /// <summary>
        /// Maps an outer/inner period pair to display formats. Any pair not listed throws, and a
        /// Min15 outer always throws. Subclasses may override this to support other pairs.
        /// </summary>
        protected virtual void SetDateFormats(TimePeriod outerPeriod, TimePeriod innerPeriod, out DateTimeFormat outerDTFmt, out DateTimeFormat innerDTFmt)
        {
            if (!(outerPeriod > innerPeriod))
            {
                throw new QueryException("Outer Period Must Be Greater Than Inner Period");
            }
            outerDTFmt = DateTimeFormat.None;
            innerDTFmt = DateTimeFormat.None;
            switch (outerPeriod.Type)
            {
                // Month and Week outers accept the same inner types: DayOfWeek gives day names,
                // and 15-minute, 30-minute or hourly inners give clock times.
                case TimePeriodType.Month:
                    outerDTFmt = DateTimeFormat.MonthYear;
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
                        default:
                            throw new Exception("Unsupported Inner Period Type");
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
                        default:
                            throw new Exception("Unsupported Inner Period Type");
                    }
                    break;
                // A day-of-week outer accepts only 15-minute, 30-minute or hourly inners.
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
                            throw new Exception("Unsupported Inner Period Type");
                    }
                    break;
                case TimePeriodType.Day:
                    outerDTFmt = DateTimeFormat.MonthDayYear;
                    switch (innerPeriod.Type)
                    {
                        case TimePeriodType.Min15:
                        case TimePeriodType.Min30:
                        case TimePeriodType.Hour:
                            innerDTFmt = DateTimeFormat.HoursMinutesAmPm;
                            break;
                        default:
                            throw new Exception("Unsupported Inner Period Type");
                    }
                    break;
                // An Hour outer accepts only 15- and 30-minute inners, and these use the
                // HoursMinutes choice rather than the AM/PM one.
                case TimePeriodType.Hour:
                    outerDTFmt = DateTimeFormat.MonthDayYearHoursMinutes;
                    switch (innerPeriod.Type)
                    {
                        case TimePeriodType.Min15:
                        case TimePeriodType.Min30:
                            innerDTFmt = DateTimeFormat.HoursMinutes;
                            break;
                        default:
                            throw new Exception("Unsupported Inner Period Type");
                    }
                    break;
                // A 30-minute outer accepts only a 15-minute inner.
                case TimePeriodType.Min30:
                    outerDTFmt = DateTimeFormat.MonthDayYearHoursMinutes;
                    switch (innerPeriod.Type)
                    {
                        case TimePeriodType.Min15:
                            innerDTFmt = DateTimeFormat.HoursMinutes;
                            break;
                        default:
                            throw new Exception("Unsupported Inner Period Type");
                    }
                    break;
                case TimePeriodType.Min15:
                    throw new Exception("No Currently Supported Inners");
                default:
                    throw new Exception("Unsupported Outer Period Type");
            }
        }
        /// <summary>
        /// Turns _yDTFmt into a .NET format pattern and a composite-format template around it. The
        /// doubled braces escape literal braces, so format "d" gives the template "{0:d}". None or
        /// an unlisted value leaves both strings empty.
        /// </summary>
        protected void GetYFmtAndTemplate(out string format, out string template)
        {
            format = string.Empty;
            template = string.Empty;
            switch (_yDTFmt)
            {
                // Day-of-week rows get a fixed template with no {0} placeholder and an empty
                // format.
                case DateTimeFormat.DayOfWeek:
                    template = "EEEE";
                    break;
                // Both hour-minute choices produce the same 24-hour "HH:mm" pattern for the Y
                // axis.
                case DateTimeFormat.HoursMinutesAmPm:
                    format = "HH:mm";
                    template = string.Format("{{0:{0}}}", format);
                    break;
                case DateTimeFormat.HoursMinutes:
                    format = "HH:mm";
                    template = string.Format("{{0:{0}}}", format);
                    break;
                case DateTimeFormat.MonthDayYear:
                    format = "d";
                    template = string.Format("{{0:{0}}}", format);
                    break;
                case DateTimeFormat.MonthDayYearHoursMinutes:
                    format = "g";
                    template = string.Format("{{0:{0}}}", format);
                    break;
                // Precision depends on the X period: the long-time "T" pattern when X is Day,
                // whole seconds with AM/PM for Hour, Min30 or Min15, and milliseconds for any
                // other X.
                case DateTimeFormat.Seconds:
                    if (_periodX.Type == TimePeriodType.Day)
                    {
                        format = "T";
                    }
                    else if (_periodX.Type == TimePeriodType.Hour || _periodX.Type == TimePeriodType.Min30 || _periodX.Type == TimePeriodType.Min15)
                    {
                        format = "hh:mm:ss tt";
                    }
                    else
                    {
                        format = "hh:mm:ss.fff tt";
                    }
                    template = string.Format("{{0:{0}}}", format);
                    break;
                case DateTimeFormat.Minutes:
                    format = "hh:mm:ss tt";
                    template = string.Format("{{0:{0}}}", format);
                    break;
                case DateTimeFormat.MonthYear:
                    format = "MMMM yyyy";
                    template = string.Format("{{0:{0}}}", format);
                    break;
                // Week rows prefix the short date pattern, giving the template "Week {0:d}".
                case DateTimeFormat.WeekOfMonthDayYear:
                    format = "d";
                    template = string.Format("Week {{0:{0}}}", format);
                    break;
                case DateTimeFormat.None:
                default:
                    break;
            }
        }
        /// <summary>
        /// Builds one title per distinct index in _periodX.EnumUsed, in first-seen order, formatted
        /// by _xDTFmt and the X period type. A null EnumUsed gives an empty list.
        /// </summary>
        protected virtual IEnumerable<string> GetXDateTitles()
        {
            string retval = string.Empty;
            List<string> retVals = new List<string>();
            // Format choices with no case here, DayOfWeek among them, leave retval empty.
            // DateTime.ToString with an empty pattern uses the general "G" format.
            switch (_xDTFmt)
            {
                case DateTimeFormat.HoursMinutesAmPm:
                    retval = "hh:mm tt";
                    break;
                case DateTimeFormat.HoursMinutes:
                    retval = "HH:mm";
                    break;
                case DateTimeFormat.MonthDayYear:
                    retval = "d";
                    break;
                case DateTimeFormat.MonthDayYearHoursMinutes:
                    retval = "g";
                    break;
                case DateTimeFormat.MonthYear:
                    retval = "MMMM yyyy";
                    break;
                case DateTimeFormat.WeekOfMonthDayYear:
                    retval = "d";
                    break;
                case DateTimeFormat.None:
                default:
                    break;
            }
            IEnumerable<long> enums = _periodX.EnumUsed;
            HashSet<long> usedIndices = new HashSet<long>();
            if (enums != null)
            {
                foreach (long index in enums)
                {
                    string val = string.Empty;
                    // Repeated indices are skipped, so each column title appears once and in the
                    // order first seen.
                    if (!usedIndices.Contains(index))
                    {
                        usedIndices.Add(index);
                        switch (_periodX.Type)
                        {
                            case TimePeriodType.DayOfWeek:
                                // For day-of-week columns the index is a position in
                                // TimePeriod.Days, not a tick count.
                                val = TimePeriod.Days[(int)index];
                                break;
                            case TimePeriodType.Week:
                                // For every other type the index is read as DateTime ticks; a week
                                // column gets "Wk of " followed by its date in the chosen pattern.
                                val = string.Format("Wk of {0}", (new DateTime(index)).ToString(retval));
                                break;
                            default:
                                DateTime xDT = new DateTime(index);
                                // With HoursMinutes, the time, the user zone and minus the hour
                                // component in seconds are passed to AddPeriodToTime before
                                // formatting; for a 05:30 tick value that offset is -18000. Other
                                // formats print the tick value directly, with no zone conversion.
                                val = _xDTFmt == DateTimeFormat.HoursMinutes ? TimeZoneHelper.AddPeriodToTime(xDT, _usertz,
                                    -TimeSpan.FromHours(xDT.Hour).TotalSeconds).ToString(retval) : xDT.ToString(retval);
                                break;
                        }
                        retVals.Add(val);
                    }
                }
            }
            // The list holds exactly one entry for each distinct index kept above, in the order
            // EnumUsed yields them.
            return retVals;
        }
        #endregion Formatting Displays

        #endregion
    }
}
