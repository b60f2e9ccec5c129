/*
 * Holds .NET date format patterns and column title texts. "d" and "g" are standard specifiers
 * whose output follows the current culture.
 */
namespace BrasaDex.Query
{
    /// <summary>
    /// Date formats and title texts of the lines-in-use matrix columns.
    /// </summary>
    public static class NativeQueryStrings
    {
        /// <summary>
        /// "hh" with "tt" gives 12-hour time, so 14:05 prints as "02:05 PM". The next pattern's
        /// "HH" prints it as "14:05".
        /// </summary>
        public const string DateTimeFormatTypeHoursMinutesAmPm = "hh:mm tt";
        public const string DateTimeFormatTypeHoursMinutes = "HH:mm";
        public const string DateTimeFormatTypeMinutesSeconds = "mm:ss";
        public const string DateTimeFormatTypeMonthDayYear = "d";
        public const string DateTimeFormatTypeMonthDayYearHoursMinutes = "g";
        public const string DateTimeFormatTypeMonthYear = "MMMM yyyy";
        public const string DateTimeFormatTypeSeconds = "hh:mm:ss tt";
        public const string WeekOf = "Wk of {0}";
        public const string MinuteNumberLeadingZero = ":0";
        public const string MinuteNumber = ":";
        public const string TimeContained = "Time";
    }
}
