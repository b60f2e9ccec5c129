using System.Collections.Generic;

namespace BrasaDex
{
    /// <summary>
    /// Lookup row naming a kind of queue event; each QUEUE_EVENT row points back to one of these.
    /// </summary>
    public class QUEUE_EVENT_TYPE
    {
        /// <summary>
        /// Descriptions of the event types the queue reports look for by name.
        /// </summary>
        public const string ENT = "ENT";
        public const string RING = "RING";

        public QUEUE_EVENT_TYPE()
        {
            this.QUEUE_EVENT = new HashSet<QUEUE_EVENT>();
        }
    
        public long QUEUE_EVENT_TYPE_ID { get; set; }
        public string DESCRIPTION { get; set; }
    
        public virtual ICollection<QUEUE_EVENT> QUEUE_EVENT { get; set; }
    }
}
