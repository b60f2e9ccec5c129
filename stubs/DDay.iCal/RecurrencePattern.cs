// Stand-in for DDay.iCal's RecurrencePattern (the DDay.iCal library is not to be had): an RRULE
// (RFC 5545) parsed from its text and expanded from DTSTART. Parts understood: FREQ (DAILY, WEEKLY,
// MONTHLY, YEARLY), INTERVAL, COUNT, UNTIL, BYDAY (with ordinals), BYMONTHDAY, BYMONTH, WKST;
// any other part is rejected, so a rule is never silently evaluated wrong.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DDay.iCal
{
    public sealed class RecurrencePattern
    {
        private enum Frequency { Daily, Weekly, Monthly, Yearly }

        private static readonly string[] DayNames = { "SU", "MO", "TU", "WE", "TH", "FR", "SA" };

        private readonly Frequency _freq;
        private readonly int _interval = 1;
        private readonly int? _count;
        private readonly DateTime? _until;
        private readonly List<KeyValuePair<int, DayOfWeek>> _byDay = new List<KeyValuePair<int, DayOfWeek>>();
        private readonly List<int> _byMonthDay = new List<int>();
        private readonly List<int> _byMonth = new List<int>();
        private readonly DayOfWeek _weekStart = DayOfWeek.Monday;

        public RecurrencePattern(string value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            var text = value.Trim();
            if (text.StartsWith("RRULE:", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(6);
            }
            bool hasFreq = false;
            foreach (var part in text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = part.Split('=');
                if (kv.Length != 2)
                {
                    throw new ArgumentException("Invalid RRULE part: " + part, "value");
                }
                var name = kv[0].Trim().ToUpperInvariant();
                var val = kv[1].Trim().ToUpperInvariant();
                switch (name)
                {
                    case "FREQ":
                        switch (val)
                        {
                            case "DAILY": _freq = Frequency.Daily; break;
                            case "WEEKLY": _freq = Frequency.Weekly; break;
                            case "MONTHLY": _freq = Frequency.Monthly; break;
                            case "YEARLY": _freq = Frequency.Yearly; break;
                            // HOURLY, MINUTELY and SECONDLY throw NotSupportedException in this
                            // stub, while DDay.iCal parses and evaluates those frequencies.
                            default: throw new NotSupportedException("RRULE FREQ not supported: " + val);
                        }
                        hasFreq = true;
                        break;
                    case "INTERVAL":
                        _interval = int.Parse(val, CultureInfo.InvariantCulture);
                        if (_interval < 1)
                        {
                            throw new ArgumentException("Invalid RRULE INTERVAL: " + val, "value");
                        }
                        break;
                    case "COUNT":
                        _count = int.Parse(val, CultureInfo.InvariantCulture);
                        break;
                    case "UNTIL":
                        _until = ParseUntil(val);
                        break;
                    case "BYDAY":
                        foreach (var d in val.Split(','))
                        {
                            _byDay.Add(ParseDay(d.Trim()));
                        }
                        break;
                    case "BYMONTHDAY":
                        _byMonthDay.AddRange(val.Split(',').Select(d => int.Parse(d, CultureInfo.InvariantCulture)));
                        break;
                    case "BYMONTH":
                        _byMonth.AddRange(val.Split(',').Select(m => int.Parse(m, CultureInfo.InvariantCulture)));
                        break;
                    case "WKST":
                        _weekStart = ParseDay(val).Value;
                        break;
                    default:
                        // BYSETPOS, BYYEARDAY, BYWEEKNO, BYHOUR, BYMINUTE and BYSECOND throw in
                        // this stub, whereas DDay.iCal accepts them as rule parts.
                        throw new NotSupportedException("RRULE part not supported: " + name);
                }
            }
            if (!hasFreq)
            {
                throw new ArgumentException("RRULE without FREQ: " + value, "value");
            }
        }

        // The starts this rule gives from dtStart up to and including endTime, earliest first.
        // DTSTART counts as the first occurrence for COUNT; every start keeps the time of day of DTSTART.
        internal IEnumerable<DateTime> GetStarts(DateTime dtStart, DateTime endTime)
        {
            int found = 1;
            for (int k = 0; ; k++)
            {
                var periodStart = PeriodStart(dtStart, k);
                if (periodStart > endTime || (_until.HasValue && periodStart > _until.Value))
                {
                    yield break;
                }
                foreach (var day in PeriodDays(dtStart, periodStart))
                {
                    var start = day + dtStart.TimeOfDay;
                    if (start <= dtStart)
                    {
                        continue;
                    }
                    if (start > endTime || (_until.HasValue && start > _until.Value)
                        || (_count.HasValue && found >= _count.Value))
                    {
                        yield break;
                    }
                    found++;
                    yield return start;
                }
            }
        }

        private DateTime PeriodStart(DateTime dtStart, int k)
        {
            var date = dtStart.Date;
            switch (_freq)
            {
                case Frequency.Daily:
                    return date.AddDays((long)k * _interval);
                case Frequency.Weekly:
                    var weekStart = date.AddDays(-(((int)date.DayOfWeek - (int)_weekStart + 7) % 7));
                    return weekStart.AddDays(7L * k * _interval);
                case Frequency.Monthly:
                    return date.AddDays(1 - date.Day).AddMonths(k * _interval);
                default:
                    return new DateTime(date.Year, 1, 1, 0, 0, 0, date.Kind).AddYears(k * _interval);
            }
        }

        private IEnumerable<DateTime> PeriodDays(DateTime dtStart, DateTime periodStart)
        {
            IEnumerable<DateTime> days;
            switch (_freq)
            {
                case Frequency.Daily:
                    days = new[] { periodStart }
                        .Where(d => !_byMonthDay.Any() || _byMonthDay.Any(md => MonthDay(d, md) == d.Day))
                        .Where(d => !_byDay.Any() || _byDay.Any(bd => bd.Value == d.DayOfWeek));
                    break;
                case Frequency.Weekly:
                    var weekDays = _byDay.Any() ? _byDay.Select(bd => bd.Value).Distinct() : new[] { dtStart.DayOfWeek };
                    days = weekDays.Select(wd => periodStart.AddDays(((int)wd - (int)_weekStart + 7) % 7));
                    break;
                case Frequency.Monthly:
                    days = MonthDays(dtStart, periodStart);
                    break;
                default:
                    if (_byMonth.Any() || _byMonthDay.Any())
                    {
                        var months = _byMonth.Any() ? _byMonth.Distinct() : Enumerable.Range(1, 12);
                        days = months.SelectMany(m => MonthDays(dtStart, periodStart.AddMonths(m - 1)));
                    }
                    else if (_byDay.Any())
                    {
                        days = WeekdaysIn(periodStart, periodStart.AddYears(1));
                    }
                    else
                    {
                        days = ValidDay(periodStart.AddMonths(dtStart.Month - 1), dtStart.Day);
                    }
                    break;
            }
            if (_byMonth.Any())
            {
                days = days.Where(d => _byMonth.Contains(d.Month));
            }
            return days.Distinct().OrderBy(d => d);
        }

        // Days of the month that begins at monthStart: BYMONTHDAY and BYDAY expand, and limit each
        // other when both are given; with neither, the day of the month of DTSTART.
        private IEnumerable<DateTime> MonthDays(DateTime dtStart, DateTime monthStart)
        {
            if (!_byMonthDay.Any() && !_byDay.Any())
            {
                return ValidDay(monthStart, dtStart.Day);
            }
            IEnumerable<DateTime> days = null;
            if (_byMonthDay.Any())
            {
                days = _byMonthDay.SelectMany(md => ValidDay(monthStart, MonthDay(monthStart, md)));
            }
            if (_byDay.Any())
            {
                var weekdays = WeekdaysIn(monthStart, monthStart.AddMonths(1));
                days = days == null ? weekdays : days.Intersect(weekdays);
            }
            return days;
        }

        // Dates from first (inclusive) to last (exclusive) that BYDAY names; an ordinal n picks the
        // n-th such weekday in that span, a negative one counts from its end.
        private IEnumerable<DateTime> WeekdaysIn(DateTime first, DateTime last)
        {
            var result = new List<DateTime>();
            foreach (var bd in _byDay)
            {
                var all = new List<DateTime>();
                for (var d = first; d < last; d = d.AddDays(1))
                {
                    if (d.DayOfWeek == bd.Value) all.Add(d);
                }
                if (bd.Key == 0) result.AddRange(all);
                else if (bd.Key > 0 && bd.Key <= all.Count) result.Add(all[bd.Key - 1]);
                else if (bd.Key < 0 && -bd.Key <= all.Count) result.Add(all[all.Count + bd.Key]);
            }
            return result;
        }

        // The day number that BYMONTHDAY value md names in the month of date; negatives count from the end.
        private static int MonthDay(DateTime date, int md)
        {
            return md > 0 ? md : DateTime.DaysInMonth(date.Year, date.Month) + md + 1;
        }

        private static IEnumerable<DateTime> ValidDay(DateTime monthStart, int day)
        {
            if (day >= 1 && day <= DateTime.DaysInMonth(monthStart.Year, monthStart.Month))
            {
                yield return monthStart.AddDays(day - 1);
            }
        }

        private static KeyValuePair<int, DayOfWeek> ParseDay(string text)
        {
            var name = text.Length >= 2 ? text.Substring(text.Length - 2) : text;
            int index = Array.IndexOf(DayNames, name);
            if (index < 0)
            {
                throw new ArgumentException("Invalid RRULE weekday: " + text, "value");
            }
            var ordinal = text.Substring(0, text.Length - 2);
            return new KeyValuePair<int, DayOfWeek>(
                ordinal.Length == 0 ? 0 : int.Parse(ordinal, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture),
                (DayOfWeek)index);
        }

        // A date-only UNTIL includes that whole day. A trailing Z is read on the same clock as DTSTART.
        private static DateTime ParseUntil(string text)
        {
            var value = text.TrimEnd('Z');
            if (value.Length == 8)
            {
                return DateTime.ParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture).AddDays(1).AddTicks(-1);
            }
            return DateTime.ParseExact(value, "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture);
        }
    }
}
