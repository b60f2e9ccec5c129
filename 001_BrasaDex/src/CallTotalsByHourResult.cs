namespace BrasaDex
{
    /// <summary>
    /// One row of the stored function "CallTotalsByHourQuery": the start of one hour and the number
    /// of incoming, outgoing and internal calls that started in it.
    /// </summary>
    public class CallTotalsByHourResult
    {
        public System.DateTime CALL_HOUR { get; set; }
        public long INCOMING { get; set; }
        public long OUTGOING { get; set; }
        public long INTERNAL { get; set; }
    }
}
