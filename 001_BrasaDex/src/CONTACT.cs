/*
 * Person record of first name, last name and email that belongs to a user, plus the alarm email
 * and scheduled event entries that point to it.
 */
using System.Collections.Generic;

namespace BrasaDex
{
    /// <summary>
    /// Contact owned by one user, since FENSATIX_USER_ID is not nullable.
    /// </summary>
    public class CONTACT
    {
        public CONTACT()
        {
            // Both sets start empty so entries can be added at once; neither element type
            // overrides equality, so membership is by reference.
            this.ALARM_EMAIL_LIST = new HashSet<ALARM_EMAIL_LIST>();
            this.SCHEDULED_EVENT_CONTACT = new HashSet<SCHEDULED_EVENT_CONTACT>();
        }

        public long CONTACT_ID { get; set; }
        public long FENSATIX_USER_ID { get; set; }
        public string FIRST_NAME { get; set; }
        public string LAST_NAME { get; set; }
        public string EMAIL { get; set; }
    
        public virtual ICollection<ALARM_EMAIL_LIST> ALARM_EMAIL_LIST { get; set; }
        public virtual FENSATIX_USER FENSATIX_USER { get; set; }
        public virtual ICollection<SCHEDULED_EVENT_CONTACT> SCHEDULED_EVENT_CONTACT { get; set; }
    }
}
