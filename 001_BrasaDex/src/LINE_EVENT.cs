namespace BrasaDex
{
    /// <summary>
    /// One line of a line group going in or out of use at EVENT_TIME.
    /// </summary>
    public class LINE_EVENT
    {
        public long LINE_EVENT_ID { get; set; }
        public long LINE_GROUP_ID { get; set; }
        public long LINE_NUMBER { get; set; }
        public long LOCAL_TIME_ID { get; set; }
        public System.DateTime EVENT_TIME { get; set; }
        public long UNIX_TIME { get; set; }
        public long SEQUENCE_NUMBER { get; set; }
        public bool IN_USE { get; set; }
        public long VENDOR_ID { get; set; }
        public long LINE_EVENT_TYPE_ID { get; set; }

        public virtual LINE_GROUP LINE_GROUP { get; set; }
    }
}
