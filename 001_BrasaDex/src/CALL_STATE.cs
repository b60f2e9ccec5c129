/*
 * Holds one recorded state of a call: the server, call, local time and state it belongs to, an
 * optional queue and called user, and destination and DTMF strings. Each id sits beside its
 * navigation object, and the queued links start as an empty set.
 */
using System;
using System.Collections.Generic;

namespace BrasaDex
{
    public class CALL_STATE
    {
        public CALL_STATE()
        {
            // Starting the set empty lets links be added without a null check; the link type does
            // not override Equals, so the set compares links by reference.
            this.CALL_STATE_QUEUED_LINK = new HashSet<CALL_STATE_QUEUED_LINK>();
        }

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
        /// <summary>
        /// No navigation property matches this id, so only the raw value is held.
        /// </summary>
        public Nullable<long> CONFERENCE_ID { get; set; }
        public string DST_DEVICE { get; set; }
        public string DST_DESCRIPTION { get; set; }
        public string CALLED_NAME { get; set; }
        public string CALLED_NUMBER { get; set; }
        /// <summary>
        /// Nullable user link; the FENSATIX_USER navigation is null when no called user is
        /// recorded.
        /// </summary>
        public Nullable<long> CALLED_USER_ID { get; set; }
        public string DTMF { get; set; }
    
        public virtual FENSATIX_SERVER FENSATIX_SERVER { get; set; }
        public virtual FENSATIX_USER FENSATIX_USER { get; set; }
        public virtual CALL CALL { get; set; }
        public virtual LOCAL_TIME LOCAL_TIME { get; set; }
        public virtual QUEUE QUEUE { get; set; }
        public virtual ICollection<CALL_STATE_QUEUED_LINK> CALL_STATE_QUEUED_LINK { get; set; }
        public virtual STATE STATE { get; set; }
    }
}
