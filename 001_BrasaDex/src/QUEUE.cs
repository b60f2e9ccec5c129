using System.Collections.Generic;

namespace BrasaDex
{
    /// <summary>
    /// One phone-system queue of a server; QID is the queue number the server uses, QUEUE_ID the
    /// key the database gives the row.
    /// </summary>
    public class QUEUE
    {
        /// <summary>
        /// Child collections start empty, so members can be added to a new queue before it is
        /// saved.
        /// </summary>
        public QUEUE()
        {
            this.AGENT_EVENT = new HashSet<AGENT_EVENT>();
            this.CALL_STATE = new HashSet<CALL_STATE>();
            this.CALL_STATE_QUEUED_LINK = new HashSet<CALL_STATE_QUEUED_LINK>();
            this.QUEUE_EVENT = new HashSet<QUEUE_EVENT>();
            this.QUEUE_MEMBER = new HashSet<QUEUE_MEMBER>();
        }

        public long QUEUE_ID { get; set; }
        public long FENSATIX_SERVER_ID { get; set; }
        public long QID { get; set; }
        public string DESCRIPTION { get; set; }
        /// <summary>
        /// Status period in minutes.
        /// </summary>
        public long STATUS_PERIOD { get; set; }
        public long RELATIVE_ID { get; set; }

        public virtual FENSATIX_SERVER FENSATIX_SERVER { get; set; }
        public virtual ICollection<AGENT_EVENT> AGENT_EVENT { get; set; }
        public virtual ICollection<CALL_STATE> CALL_STATE { get; set; }
        public virtual ICollection<CALL_STATE_QUEUED_LINK> CALL_STATE_QUEUED_LINK { get; set; }
        public virtual ICollection<QUEUE_EVENT> QUEUE_EVENT { get; set; }
        public virtual ICollection<QUEUE_MEMBER> QUEUE_MEMBER { get; set; }
    }
}
