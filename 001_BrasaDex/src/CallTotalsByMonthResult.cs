namespace BrasaDex
{
    /// <summary>
    /// One row of the stored function "CallTotalsByMonthQuery": the start of one month and the number
    /// of incoming, outgoing and internal calls that started in it.
    /// </summary>
    public class CallTotalsByMonthResult
    {
        public System.DateTime CALL_MONTH { get; set; }
        public long INCOMING { get; set; }
        public long OUTGOING { get; set; }
        public long INTERNAL { get; set; }
    }
}
