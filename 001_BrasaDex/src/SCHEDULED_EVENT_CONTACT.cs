/*
 * Links one contact to one scheduled event by their ids, with a virtual reference to each side.
 */
namespace BrasaDex
{
    public class SCHEDULED_EVENT_CONTACT
    {
        public long SCHEDULED_EVENT_CONTACT_ID { get; set; }
        public long SCHEDULED_EVENT_ID { get; set; }
        public long CONTACT_ID { get; set; }
    
        public virtual CONTACT CONTACT { get; set; }
        public virtual SCHEDULED_EVENT SCHEDULED_EVENT { get; set; }
    }
}
