using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using BrasaDex.Objects;

namespace BrasaDex.Query
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Quotes and escapes a string value already formatted properly for a CSV line.
        /// You should call this method on each CSV value, then concat them with commas.
        /// </summary>
        /// <seealso cref="http://stackoverflow.com/questions/4617935/is-there-a-way-to-include-commas-in-csv-columns-without-breaking-the-formatting"/>
        /// <param name="text">Value that may need quoting to be valid CSV.</param>
        /// <returns>Properly quoted and escaped CSV value.</returns>
        public static string CsvQuote(this string text)
        {
            if (text == null)
                return string.Empty;

            // The value is enclosed in quotes, and each quote inside it is doubled.
            return "\"" + text.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Applies the test to the value, so a condition on a computed value can stay inline.
        /// </summary>
        public static bool Let<T>(this T value, Func<T, bool> test)
        {
            return test(value);
        }

        /// <summary>
        /// True for a text that reads as true ("True", "TRUE"); false for anything else, null
        /// included.
        /// </summary>
        public static bool ToBool(this string text)
        {
            bool value;
            return bool.TryParse(text, out value) && value;
        }

        /// <summary>
        /// Title of a metric: its name as the report stores it.
        /// </summary>
        public static string CustomerLabelReplace(this string text)
        {
            return text;
        }

        /// <summary>
        /// The column's value as a double; an empty (NULL) value counts as 0.
        /// </summary>
        public static double Double(this DataRow row, string column)
        {
            return row[column] == DBNull.Value ? 0d : Convert.ToDouble(row[column]);
        }

        public static int GetInt32Value(this DataRow row, string column)
        {
            return Convert.ToInt32(row[column]);
        }

        /// <summary>
        /// The statistic value that holds from the row's begin time on.
        /// </summary>
        public static NumericEventValue ToNumericEventValue(this DataRow row)
        {
            return new NumericEventValue
            {
                EventTime = DateTime.SpecifyKind((DateTime)row["STAT_TIME_BEGIN"], DateTimeKind.Utc),
                Value = Convert.ToInt64(row["STAT_VALUE_BEGIN"])
            };
        }

        public static string HttpStatusSanitize(this string text)
        {
            // Null becomes an empty string rather than an exception.
            if (text == null)
                return string.Empty;
            
            text = text.Replace("<", "&lt");  
            text = text.Replace(">", "");
            text = text.Replace("&", "");

            return text;
        }

        /// <summary>
        /// Returns the same sequence it was given, so the call can sit inside a chain. Enumerating
        /// it here runs a deferred query once, and it runs again if the caller enumerates the
        /// result.
        /// </summary>
        public static IEnumerable<CallDetailQuerySupportBase.InternalQueuedStates> AddToQueuesOnCall(this IEnumerable<CallDetailQuerySupportBase.InternalQueuedStates> iqs, ref Dictionary<long, string> qocDict)
        {
            var inIQS = iqs;

            // The dictionary is passed by ref, so one created here reaches the caller and later
            // calls keep adding to the same one.
            if (qocDict == null)
                qocDict = new Dictionary<long, string>();

            if (qocDict != null)
            {
                foreach (var iq in iqs)
                {
                    // Keyed by call ID. Each further row for a call is appended in enumeration
                    // order, e.g. rows (7,"Sales"), (7,"Billing") give 7 => "Sales,\r\nBilling".
                    if (qocDict.ContainsKey(iq.CALL_ID))
                    {
                        qocDict[iq.CALL_ID] += ",\r\n" + iq.QUEUE_DESC; // comma delimit into dictionary
                    }
                    else
                    {
                        qocDict.Add(iq.CALL_ID, iq.QUEUE_DESC); //first in add goes to dict
                    }
                }
            }
            else
            {
                throw new Exception("QueuesOnCall() must use a provided dict. Provide Dictionary<long, string>()");
            }
            return inIQS;
        }
    }
}
