namespace BrasaDex
{
    using System;

    /// <summary>
    /// Each long ID is paired with a navigation property below, so one foreign key can be set
    /// without loading the related entity.
    /// </summary>
    public class AGENT_EVENT
    {
        public long AGENT_EVENT_ID { get; set; }
        public long USER_ID { get; set; }
        public long QUEUE_ID { get; set; }
        public long LOCAL_TIME_ID { get; set; }
        public System.DateTime EVENT_TIME { get; set; }
        public long UNIX_TIME { get; set; }
        public long SEQUENCE_NUMBER { get; set; }
        public long AGENT_EVENT_TYPE_ID { get; set; }
        public long EVENT_VALUE { get; set; }
        public string EVENT_TEXT { get; set; }
    
        /// <summary>
        /// These are virtual so Entity Framework can override them in proxies and load related rows
        /// lazily on first access.
        /// </summary>
        public virtual AGENT_EVENT_TYPE AGENT_EVENT_TYPE { get; set; }
        public virtual LOCAL_TIME LOCAL_TIME { get; set; }
        public virtual QUEUE QUEUE { get; set; }
        public virtual FENSATIX_USER FENSATIX_USER { get; set; }
    }
}
