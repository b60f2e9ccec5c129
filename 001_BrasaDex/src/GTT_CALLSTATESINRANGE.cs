namespace BrasaDex
{
    using System;

    /// <summary>
    /// Row of a working table holding the call states selected for a report range; the columns
    /// are those of CALL_STATE.
    /// </summary>
    public class GTT_CALLSTATESINRANGE
    {
        public long CALL_STATE_ID { get; set; }
        public long FENSATIX_SERVER_ID { get; set; }
        public long CALL_ID { get; set; }
        public long LOCAL_TIME_ID { get; set; }
        public System.DateTime START_TIME { get; set; }
        public long UNIX_TIME { get; set; }
        public long SEQUENCE_NUMBER { get; set; }
        public long DURATION { get; set; }
        public long STATE_ID { get; set; }
        public Nullable<long> QUEUE_ID { get; set; }
        public Nullable<long> CONFERENCE_ID { get; set; }
        public string DST_DEVICE { get; set; }
        public string DST_DESCRIPTION { get; set; }
        public string CALLED_NAME { get; set; }
        public string CALLED_NUMBER { get; set; }
        public Nullable<long> CALLED_USER_ID { get; set; }
        public string DTMF { get; set; }
    }
}
