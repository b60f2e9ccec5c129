/*
 * Holds one user record as settable values, one server reference and eight collections of related
 * records. The constructor gives every collection an empty HashSet, so callers can add items
 * without null checks, while the server reference starts null.
 */
namespace BrasaDex
{
    using System;
    using System.Collections.Generic;
    
    public class FENSATIX_USER
    {
        /// <summary>
        /// Only the collections are set here; the other properties keep their defaults, such as
        /// false, 0, null strings and DateTime.MinValue for ADD_TIME.
        /// </summary>
        public FENSATIX_USER()
        {
            this.AGENT_EVENT = new HashSet<AGENT_EVENT>();
            this.CALL_STATE = new HashSet<CALL_STATE>();
            this.CALL = new HashSet<CALL>();
            this.CONTACT = new HashSet<CONTACT>();
            this.DASHBOARD = new HashSet<DASHBOARD>();
            this.QUEUE_MEMBER = new HashSet<QUEUE_MEMBER>();
            this.REPORT = new HashSet<REPORT>();
            this.SCHEDULED_EVENT = new HashSet<SCHEDULED_EVENT>();
        }
    
        public long FENSATIX_USER_ID { get; set; }
        /// <summary>
        /// Nullable, so a user may carry no server ID at all.
        /// </summary>
        public Nullable<long> FENSATIX_SERVER_ID { get; set; }
        public string USER_NAME { get; set; }
        public string DISPLAY_NAME { get; set; }
        public string EXTENSION { get; set; }
        public bool IS_ADMIN { get; set; }
        public bool HAS_ACCESS { get; set; }
        public long STATUS_PERIOD { get; set; }
        public bool IS_ACTIVE { get; set; }
        public System.DateTime ADD_TIME { get; set; }
        public Nullable<System.DateTime> DELETE_TIME { get; set; }
        public string PASSWORD { get; set; }
        public bool HAS_CALL_ACCESS { get; set; }
        public long USER_MAILBOX { get; set; }
    
        /// <summary>
        /// The setters let callers swap in any ICollection, so a collection need not stay a HashSet
        /// after construction.
        /// </summary>
        public virtual ICollection<AGENT_EVENT> AGENT_EVENT { get; set; }
        public virtual FENSATIX_SERVER FENSATIX_SERVER { get; set; }
        public virtual ICollection<CALL_STATE> CALL_STATE { get; set; }
        public virtual ICollection<CALL> CALL { get; set; }
        public virtual ICollection<CONTACT> CONTACT { get; set; }
        public virtual ICollection<DASHBOARD> DASHBOARD { get; set; }
        public virtual ICollection<QUEUE_MEMBER> QUEUE_MEMBER { get; set; }
        public virtual ICollection<REPORT> REPORT { get; set; }
        public virtual ICollection<SCHEDULED_EVENT> SCHEDULED_EVENT { get; set; }
    }
}
