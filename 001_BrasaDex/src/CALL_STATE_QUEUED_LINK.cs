/*
 * Joins one call state to a queue and also carries the call id; each of these ids has a matching
 * navigation property.
 */
namespace BrasaDex
{
    public class CALL_STATE_QUEUED_LINK
    {
        public long LINK_ID { get; set; }
        public long CALL_STATE_ID { get; set; }
        public long CALL_ID { get; set; }
        public long QUEUE_ID { get; set; }
    
        public virtual CALL CALL { get; set; }
        public virtual CALL_STATE CALL_STATE { get; set; }
        public virtual QUEUE QUEUE { get; set; }
    }
}
