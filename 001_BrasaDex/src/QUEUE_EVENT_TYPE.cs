using System.Collections.Generic;

namespace BrasaDex
{
    /// <summary>
    /// Lookup row naming a kind of queue event; each QUEUE_EVENT row points back to one of these.
    /// </summary>
    public class QUEUE_EVENT_TYPE
    {
        public QUEUE_EVENT_TYPE()
        {
            this.QUEUE_EVENT = new HashSet<QUEUE_EVENT>();
        }
    
        public long QUEUE_EVENT_TYPE_ID { get; set; }
        public string DESCRIPTION { get; set; }
    
        public virtual ICollection<QUEUE_EVENT> QUEUE_EVENT { get; set; }
    }
}
