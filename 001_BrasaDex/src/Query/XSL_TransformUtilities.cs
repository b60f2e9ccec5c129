/*
 * Keeps a month-day-year pattern with 12-hour time, seconds and AM/PM.
 */
namespace BrasaDex.Query
{
    public static class XSL_TransformUtilities
    {
        public const string DATE_TIME_FORMAT = "MM/dd/yyyy hh:mm:ss tt";
    }
}
