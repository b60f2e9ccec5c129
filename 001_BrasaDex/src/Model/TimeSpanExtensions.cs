/*
 * Builds a TimeSpan model from a key name by setting only its Span to a fixed value for that key:
 * MIN_MINUTE 1, MAX_MINUTE 60, MIN_1_HOUR 900, MAX_1_HOUR 1800, MIN_HOUR 3600, MAX_HOUR 86400,
 * MIN_DAY 604800. Like the lookups in TimeSpan, it builds a key-to-case dictionary lazily on the
 * first non-null call and switches on the case number. Type is never set here, so it keeps its
 * default.
 */
using System.Collections.Generic;

namespace BrasaDex.Model
{
    public static class TimeSpanExtensions
    {
        private static Dictionary<string, int> _timeSpanMap;

        public static TimeSpan GetTimeSpan(string timespan)
        {
            // The result is created before the lookup so that every path returns an object; null,
            // unknown keys such as MAX_WEEK, or a case without a branch all give Span 0.
            TimeSpan result = new TimeSpan();
            string name = timespan;
            string lookupName = name;
            if (name != null)
            {
                if (_timeSpanMap == null)
                {
                    // Seven keys, matching the capacity; MAX_DAY, MIN_WEEK and MAX_WEEK, which
                    // TimeSpan.GetColumnNames accepts, are absent here.
                    _timeSpanMap = new Dictionary<string, int>(7)
                    {
                        { "MIN_MINUTE", 0 },
                        { "MAX_MINUTE", 1 },
                        { "MIN_1_HOUR", 2 },
                        { "MAX_1_HOUR", 3 },
                        { "MIN_HOUR", 4 },
                        { "MAX_HOUR", 5 },
                        { "MIN_DAY", 6 }
                    };
                }
                int caseNumber = 0;
                if (_timeSpanMap.TryGetValue(lookupName, out caseNumber))
                {
                    switch (caseNumber)
                    {
                        case 0:
                        {
                            result.Span = 1;
                            return result;
                        }
                        case 1:
                        {
                            result.Span = 60;
                            return result;
                        }
                        case 2:
                        {
                            result.Span = 900;
                            return result;
                        }
                        case 3:
                        {
                            result.Span = 1800;
                            return result;
                        }
                        case 4:
                        {
                            result.Span = 3600;
                            return result;
                        }
                        case 5:
                        {
                            result.Span = 86400;
                            return result;
                        }
                        case 6:
                        {
                            result.Span = 604800;
                            return result;
                        }
                    }
                }
            }
            return result;
        }
    }
}
