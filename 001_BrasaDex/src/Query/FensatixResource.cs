/*
 * Holds plain English column headers as const strings, so they are not looked up per culture.
 * Callers compile the texts in, so changing a title means rebuilding them.
 */
namespace BrasaDex.Query
{
    /// <summary>
    /// Column titles of the user call totals report.
    /// </summary>
    public static class FensatixResource
    {
        public const string NAME = "Name";
        public const string START_DATE = "Start Date";
        public const string START_TIME = "Start Time";
        public const string REPORT_COLUMN_DAY = "Day";
        public const string REPORT_COLUMN_INBOUND = "Inbound";
        public const string REPORT_COLUMN_INTERNAL = "Internal";
        public const string REPORT_COLUMN_OUTGOING = "Outgoing";
        public const string REPORT_COLUMN_OUT_SCOPE = "Out of Scope";
        public const string REPORT_COLUMN_TOTAL = "Total";
        public const string REPORT_COLUMN_AVERAGETIME = "Average Time";
        public const string REPORT_COLUMN_SCORECALLTOTAL = "Total Score";
        public const string REPORT_COLUMN_SCORECALLAVERAGE = "Average Score";
        /// <summary>
        /// The percent sign is literal title text, not a format specifier.
        /// </summary>
        public const string REPORT_COLUMN_SCORECALLPCT = "Score %";
    }
}
