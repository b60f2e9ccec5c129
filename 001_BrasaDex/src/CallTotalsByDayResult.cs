namespace BrasaDex
{
    /// <summary>
    /// One row of the stored function "CallTotalsByDayQuery": the start of one day and the number
    /// of incoming, outgoing and internal calls that started in it.
    /// </summary>
    public class CallTotalsByDayResult
    {
        public System.DateTime CALL_DATE { get; set; }
        public long INCOMING { get; set; }
        public long OUTGOING { get; set; }
        public long INTERNAL { get; set; }
    }
}
