/*
 * Links one user to one queue by their ids, with three role flags and references to both sides.
 */
namespace BrasaDex
{
    public class QUEUE_MEMBER
    {
        public long QUEUE_ID { get; set; }
        public long USER_ID { get; set; }
        public bool IS_SUPERVISOR { get; set; }
        public bool IS_AGENT { get; set; }
        public bool IS_MONITOR { get; set; }
    
        public virtual FENSATIX_USER FENSATIX_USER { get; set; }
        public virtual QUEUE QUEUE { get; set; }
    }
}
