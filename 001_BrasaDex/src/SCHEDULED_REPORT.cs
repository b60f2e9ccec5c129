/*
 * Ties one report to one scheduled event. The two flags choose which file forms, CSV and PDF, are
 * written for it.
 */
namespace BrasaDex
{
    public class SCHEDULED_REPORT
    {
        public long SCHEDULED_REPORT_ID { get; set; }
        public long SCHEDULED_EVENT_ID { get; set; }
        public long REPORT_ID { get; set; }
        public bool WRITE_CSV { get; set; }
        public bool WRITE_PDF { get; set; }
    
        public virtual REPORT REPORT { get; set; }
        public virtual SCHEDULED_EVENT SCHEDULED_EVENT { get; set; }
    }
}
