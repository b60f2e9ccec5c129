/*
 * Pairs each queue summary measure's field key with its display label, next to the date patterns,
 * number formats and grid titles the summary grid uses. Rows are read by key text, so the string
 * value, not the constant's name, is what must stay stable when renaming.
 */
namespace BrasaDex.Query
{
    /// <summary>
    /// Field keys, titles and formats of the queue summary grid. Each key is its own name; the
    /// date column's key is the one every summary row carries its period label under.
    /// </summary>
    public static class Strings
    {
        /// <summary>
        /// This value must match the field name inside DateTimeLinkTemplate. Renaming one without
        /// the other leaves the template pointing at a field that no longer exists.
        /// </summary>
        public const string DateTimeField = "date";
        /// <summary>
        /// Despite their names, these three hold custom date patterns, not field keys: date with
        /// 12-hour time and AM/PM, date only, and month with year.
        /// </summary>
        public const string DateField = "MM/dd/yyyy hh:mm tt";
        public const string DayField = "MM/dd/yyyy";
        public const string MonthField = "MM/yyyy";
        /// <summary>
        /// This is a composite format with a {0:...} slot, meant for string.Format rather than
        /// DateTime.ToString. In it, "/" and ":" are replaced by the culture's separators.
        /// </summary>
        public const string DateTimeFormat = "{0:MM/dd/yyyy hh:mm:ss tt}";
        public const string DateTimeLinkTemplate = "#= date #";
        /// <summary>
        /// "n0" rounds to a whole number with group separators, so 1234.6 shows as "1,235" in
        /// en-US. The next format, "n2", keeps two decimals, so 1234.567 shows as "1,234.57".
        /// </summary>
        public const string NumberFormat = "{0:n0}";
        public const string MedDecimalNumberFormat = "{0:n2}";
        public const string AvgColPrefix = "avg";
        /// <summary>
        /// These are titles of the time column for each grouping: timestamps, intervals, day of
        /// week, month and week.
        /// </summary>
        public const string Timestamp = "Timestamp";
        public const string Intervals = "Intervals";
        public const string DayOfWeek = "Day of Week";
        public const string Months = "Month";
        public const string Weeks = "Week";
        public const string SummaryQueueName = "Summary";

        /// <summary>
        /// From here on, each key's value equals its constant's name, and the matching Label
        /// constant holds its column title. Adding a measure therefore takes both a key and a
        /// label.
        /// </summary>
        public const string QueueId = "QueueId";
        public const string QueueIdLabel = "Queue ID";
        public const string QueueName = "QueueName";
        public const string QueueNameLabel = "Queue";
        public const string AvgCallsInQueue = "AvgCallsInQueue";
        public const string AvgCallsInQueueLabel = "Average Calls In Queue";
        public const string AvgWaitInQueue = "AvgWaitInQueue";
        public const string AvgWaitInQueueLabel = "Average Wait In Queue";
        public const string QCalls = "QCalls";
        public const string QCallsLabel = "Queued Calls";
        public const string RemCalls = "RemCalls";
        public const string RemCallsLabel = "Remaining Calls";
        public const string CallsInProgress = "CallsInProgress";
        public const string CallsInProgressLabel = "Calls In Progress";
        public const string QCallsAnswered = "QCallsAnswered";
        public const string QCallsAnsweredLabel = "Queued Calls Answered";
        public const string QCallsAbandoned = "QCallsAbandoned";
        public const string QCallsAbandonedLabel = "Queued Calls Abandoned";
        public const string QCallsOverflowed = "QCallsOverflowed";
        public const string QCallsOverflowedLabel = "Queued Calls Overflowed";
        public const string QueueMadeCalls = "QueueMadeCalls";
        public const string QueueMadeCallsLabel = "Calls Made By Queue";
        /// <summary>
        /// The AI_ and AI_Unqueued_ prefixes are part of the key text itself, so row fields must
        /// carry exactly these prefixed names.
        /// </summary>
        public const string AI_QCallsAnswered = "AI_QCallsAnswered";
        public const string AI_QCallsAnsweredLabel = "Answered By Agent";
        public const string AI_QCallsAgentOptedOut = "AI_QCallsAgentOptedOut";
        public const string AI_QCallsAgentOptedOutLabel = "Agent Opted Out";
        public const string AI_Unqueued_QCallsAirtimeExceeded = "AI_Unqueued_QCallsAirtimeExceeded";
        public const string AI_Unqueued_QCallsAirtimeExceededLabel = "Unqueued, Airtime Exceeded";
        public const string AI_QCallsGeneralAgentResult = "AI_QCallsGeneralAgentResult";
        public const string AI_QCallsGeneralAgentResultLabel = "General Agent Result";
        public const string AI_Unqueued_QCallsOverflowFailed = "AI_Unqueued_QCallsOverflowFailed";
        public const string AI_Unqueued_QCallsOverflowFailedLabel = "Unqueued, Overflow Failed";
        public const string AI_Unqueued_QCallsTransferFailed = "AI_Unqueued_QCallsTransferFailed";
        public const string AI_Unqueued_QCallsTransferFailedLabel = "Unqueued, Transfer Failed";
        /// <summary>
        /// The Within5s key and its "Within 5 s" label describe one bucket. The key must stay
        /// exactly as written, with its digit and case, for rows to match it.
        /// </summary>
        public const string QTRespCustWaitToCustHangWithin5s = "QTRespCustWaitToCustHangWithin5s";
        public const string QTRespCustWaitToCustHangWithin5sLabel = "Responded, Hung Up Within 5 s";
        public const string QTRespCustWaitToCustHang = "QTRespCustWaitToCustHang";
        public const string QTRespCustWaitToCustHangLabel = "Responded, Wait To Hang Up";
        public const string QTAbandCustWaitToCustHang = "QTAbandCustWaitToCustHang";
        public const string QTAbandCustWaitToCustHangLabel = "Abandoned, Wait To Hang Up";
        public const string QTFlowThroughCustWaitToCustHang = "QTFlowThroughCustWaitToCustHang";
        public const string QTFlowThroughCustWaitToCustHangLabel = "Flowed Through, Wait To Hang Up";
        public const string QTAirtimeCustWaitToCustHang = "QTAirtimeCustWaitToCustHang";
        public const string QTAirtimeCustWaitToCustHangLabel = "Airtime, Wait To Hang Up";
        public const string QTProcCustWaitToCustHang = "QTProcCustWaitToCustHang";
        public const string QTProcCustWaitToCustHangLabel = "Processed, Wait To Hang Up";
    }
}
