/*
 * Turns string keys such as MIN_HOUR or MAX_WEEK into other strings or small integer codes, and
 * carries a numeric Span with a GroupByTimeSpan Type. Each static lookup builds its own private
 * dictionary from key to case number on its first call with a non-null argument, keeps it in a
 * static field, and then switches on that number. The dictionaries hold only case numbers, so the
 * actual result for a key lives in the switch. A key added to a dictionary without a matching case
 * falls through to the method's default. GetRangeSpan works on integers instead, and its band
 * edges 900, 1800, 3600 and 604800 are values that TimeSpanExtensions.GetTimeSpan stores in Span.
 */
using System.Collections.Generic;

namespace BrasaDex.Model
{
    /// <summary>
    /// Inside BrasaDex.Model, an unqualified TimeSpan names this class rather than System.TimeSpan,
    /// so code there that needs the framework type must qualify it.
    /// </summary>
    public class TimeSpan
    {
        /// <summary>
        /// Key-to-case tables, one per lookup method; each stays null until its method first gets a
        /// non-null argument, and is then reused by every later call.
        /// </summary>
        private static Dictionary<string, int> _columnNamesMap;

        private static Dictionary<string, int> _rangeSpanByIntervalMap;

        private static Dictionary<string, int> _timeSpanMap;

        private double _Span;

        private GroupByTimeSpan _Type;

        public TimeSpan()
        {
        }

        public double Span
        {
            get
            {
                return this._Span;
            }
            set
            {
                this._Span = value;
            }
        }

        public GroupByTimeSpan Type
        {
            get
            {
                return this._Type;
            }
            set
            {
                this._Type = value;
            }
        }

        /// <summary>
        /// Gives the column name for a key: the two minute keys and the two one-hour keys all give
        /// GMT_TIME, MAX_DAY gives GMT_DATE and MAX_WEEK gives GMT_WEEK, while MIN_HOUR, MAX_HOUR,
        /// MIN_DAY and MIN_WEEK come back unchanged. A null or unmatched argument is returned as
        /// given rather than raising an error. Matching uses the dictionary's default comparer,
        /// which is case-sensitive, so min_day is not found and is returned as is.
        /// </summary>
        public static string GetColumnNames(string col)
        {
            string name = col;
            string lookupName = name;
            if (name != null)
            {
                // The capacity of 10 equals the number of keys in the initializer.
                if (_columnNamesMap == null)
                {
                    _columnNamesMap = new Dictionary<string, int>(10)
                    {
                        { "MIN_MINUTE", 0 },
                        { "MAX_MINUTE", 1 },
                        { "MIN_1_HOUR", 2 },
                        { "MAX_1_HOUR", 3 },
                        { "MIN_HOUR", 4 },
                        { "MAX_HOUR", 5 },
                        { "MIN_DAY", 6 },
                        { "MAX_DAY", 7 },
                        { "MIN_WEEK", 8 },
                        { "MAX_WEEK", 9 }
                    };
                }
                int caseNumber = 0;
                // TryGetValue leaves caseNumber at 0 on a miss, but the switch runs only on a hit,
                // so a miss can't be taken for MIN_MINUTE.
                if (_columnNamesMap.TryGetValue(lookupName, out caseNumber))
                {
                    switch (caseNumber)
                    {
                        case 0:
                        {
                            return "GMT_TIME";
                        }
                        case 1:
                        {
                            return "GMT_TIME";
                        }
                        case 2:
                        {
                            return "GMT_TIME";
                        }
                        case 3:
                        {
                            return "GMT_TIME";
                        }
                        case 4:
                        {
                            return "MIN_HOUR";
                        }
                        case 5:
                        {
                            return "MAX_HOUR";
                        }
                        case 6:
                        {
                            return "MIN_DAY";
                        }
                        case 7:
                        {
                            return "GMT_DATE";
                        }
                        case 8:
                        {
                            return "MIN_WEEK";
                        }
                        case 9:
                        {
                            return "GMT_WEEK";
                        }
                    }
                }
            }
            // Reached for null, for unmatched keys and for any case number without a branch.
            return col;
        }

        /// <summary>
        /// Sorts range into a code by bands tested in order, where the first match returns: 1–899
        /// gives 2, 900–1799 gives 3, 1800–2699 gives 4, 3600–86339 gives 5, 86340–604799 gives 6
        /// and 604800–2419199 gives 8. For example, 3600 fails the first three tests and returns 5
        /// from the fourth.
        /// </summary>
        public static int GetRangeSpan(int range)
        {
            if (range > 0 && range < 900)
            {
                return 2;
            }
            if (range > 899 && range < 1800)
            {
                return 3;
            }
            if (range > 1799 && range < 2700)
            {
                return 4;
            }
            if (range > 3599 && range < 86340)
            {
                return 5;
            }
            if (range > 86339 && range < 604800)
            {
                return 6;
            }
            if (range > 604799 && range < 2419200)
            {
                return 8;
            }
            // Catches every value up to 2419199 that no band above took, such as zero and
            // negatives, and returns 10.
            if (range <= 2419199)
            {
                return 10;
            }
            // Only values of 2419200 or more get here.
            return 9;
        }

        /// <summary>
        /// Maps an interval name to a code: SECOND, HOUR and HOUR_4 give 9; MINUTE, MINUTE_5 and
        /// CUMULATIVE give 6; MINUTE_15 and MINUTE_30 give 8; DAY, DAY_BY_HOUR and WEEK give 5.
        /// Null and unknown names also give 9, so a result of 9 does not tell the caller whether
        /// the name was recognised.
        /// </summary>
        public static int GetRangeSpanByInterval(string interval)
        {
            string name = interval;
            string lookupName = name;
            if (name != null)
            {
                if (_rangeSpanByIntervalMap == null)
                {
                    _rangeSpanByIntervalMap = new Dictionary<string, int>(11)
                    {
                        { "SECOND", 0 },
                        { "MINUTE", 1 },
                        { "MINUTE_5", 2 },
                        { "MINUTE_15", 3 },
                        { "MINUTE_30", 4 },
                        { "HOUR", 5 },
                        { "HOUR_4", 6 },
                        { "DAY", 7 },
                        { "DAY_BY_HOUR", 8 },
                        { "WEEK", 9 },
                        { "CUMULATIVE", 10 }
                    };
                }
                int caseNumber = 0;
                if (_rangeSpanByIntervalMap.TryGetValue(lookupName, out caseNumber))
                {
                    switch (caseNumber)
                    {
                        case 0:
                        {
                            return 9;
                        }
                        case 1:
                        {
                            return 6;
                        }
                        case 2:
                        {
                            return 6;
                        }
                        case 3:
                        {
                            return 8;
                        }
                        case 4:
                        {
                            return 8;
                        }
                        case 5:
                        {
                            return 9;
                        }
                        case 6:
                        {
                            return 9;
                        }
                        case 7:
                        {
                            return 5;
                        }
                        case 8:
                        {
                            return 5;
                        }
                        case 9:
                        {
                            return 5;
                        }
                        case 10:
                        {
                            return 6;
                        }
                    }
                }
            }
            return 9;
        }

        /// <summary>
        /// Normalises a key to one this table knows: most keys return themselves and MAX_WEEK
        /// returns MIN_WEEK. Null, unknown keys and keys outside this table, such as MAX_DAY or
        /// MIN_WEEK, fall back to MIN_1_HOUR. Because MIN_WEEK is not itself a key here, feeding
        /// the result for MAX_WEEK back in gives MIN_1_HOUR, not MIN_WEEK.
        /// </summary>
        public static string GetTimeSpan(string col)
        {
            string name = col;
            string lookupName = name;
            if (name != null)
            {
                if (_timeSpanMap == null)
                {
                    _timeSpanMap = new Dictionary<string, int>(8)
                    {
                        { "MIN_MINUTE", 0 },
                        { "MAX_MINUTE", 1 },
                        { "MIN_1_HOUR", 2 },
                        { "MAX_1_HOUR", 3 },
                        { "MIN_HOUR", 4 },
                        { "MAX_HOUR", 5 },
                        { "MIN_DAY", 6 },
                        { "MAX_WEEK", 7 }
                    };
                }
                int caseNumber = 0;
                if (_timeSpanMap.TryGetValue(lookupName, out caseNumber))
                {
                    switch (caseNumber)
                    {
                        case 0:
                        {
                            return "MIN_MINUTE";
                        }
                        case 1:
                        {
                            return "MAX_MINUTE";
                        }
                        case 2:
                        {
                            return "MIN_1_HOUR";
                        }
                        case 3:
                        {
                            return "MAX_1_HOUR";
                        }
                        case 4:
                        {
                            return "MIN_HOUR";
                        }
                        case 5:
                        {
                            return "MAX_HOUR";
                        }
                        case 6:
                        {
                            return "MIN_DAY";
                        }
                        case 7:
                        {
                            return "MIN_WEEK";
                        }
                    }
                }
            }
            return "MIN_1_HOUR";
        }
    }
}
