/*
 * Describes one calendar entry owned by a user, with start and end times, a local time reference,
 * recurrence text and exclusion text.
 */
using System;
using System.Collections.Generic;

namespace BrasaDex
{
    public class SCHEDULED_EVENT
    {
        /// <summary>
        /// Both sets start empty, so contacts and scheduled reports can be added to a new event
        /// without null checks.
        /// </summary>
        public SCHEDULED_EVENT()
        {
            this.SCHEDULED_EVENT_CONTACT = new HashSet<SCHEDULED_EVENT_CONTACT>();
            this.SCHEDULED_REPORT = new HashSet<SCHEDULED_REPORT>();
        }
    
        public long SCHEDULED_EVENT_ID { get; set; }
        public long USER_ID { get; set; }
        public string NAME { get; set; }
        public string DESCRIPTION { get; set; }
        public System.DateTime DTSTART { get; set; }
        public System.DateTime DTEND { get; set; }
        public long LOCAL_TIME_ID { get; set; }
        public string CATEGORIES { get; set; }
        public string RRULE { get; set; }
        /// <summary>
        /// Nullable, unlike the other ids here, so an event may carry no value in this field.
        /// </summary>
        public Nullable<long> RECURRENCE_ID { get; set; }
        public string EXDATE { get; set; }
    
        public virtual FENSATIX_USER FENSATIX_USER { get; set; }
        public virtual LOCAL_TIME LOCAL_TIME { get; set; }
        public virtual ICollection<SCHEDULED_EVENT_CONTACT> SCHEDULED_EVENT_CONTACT { get; set; }
        public virtual ICollection<SCHEDULED_REPORT> SCHEDULED_REPORT { get; set; }
    }
}
