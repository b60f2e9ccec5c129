/*
 * Entity row that hangs one timed value off a queue: QUEUE_ID ties it to the QUEUE whose
 * QUEUE_EVENT collection holds it, and QUEUE_EVENT_TYPE_ID to its type row.
 */
namespace BrasaDex
{
    /// <summary>
    /// One timed value of a queue, of the kind QUEUE_EVENT_TYPE names.
    /// </summary>
    public class QUEUE_EVENT
    {
        public long QUEUE_EVENT_ID { get; set; }
        /// <summary>
        /// The queue row's database key (QUEUE.QUEUE_ID), not the server's queue number QID.
        /// </summary>
        public long QUEUE_ID { get; set; }
        public long LOCAL_TIME_ID { get; set; }
        public System.DateTime EVENT_TIME { get; set; }
        public long UNIX_TIME { get; set; }
        public long SEQUENCE_NUMBER { get; set; }
        public long QUEUE_EVENT_TYPE_ID { get; set; }
        public long EVENT_VALUE { get; set; }
        public long VENDOR_ID { get; set; }

        public virtual QUEUE QUEUE { get; set; }
        public virtual QUEUE_EVENT_TYPE QUEUE_EVENT_TYPE { get; set; }
    }
}
