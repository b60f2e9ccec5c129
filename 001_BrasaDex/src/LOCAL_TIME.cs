using System.Collections.Generic;

namespace BrasaDex
{
    /// <summary>
    /// Lookup row for a time zone: TZ as the phone system names it, and the ids the time zone
    /// lookups of the code take.
    /// </summary>
    public class LOCAL_TIME
    {
        public LOCAL_TIME()
        {
            this.AGENT_EVENT = new HashSet<AGENT_EVENT>();
            this.CALL = new HashSet<CALL>();
            this.CALL_STATE = new HashSet<CALL_STATE>();
            this.FENSATIX_SERVER = new HashSet<FENSATIX_SERVER>();
            this.SCHEDULED_EVENT = new HashSet<SCHEDULED_EVENT>();
        }

        public long LOCAL_TIME_ID { get; set; }
        public string TZ { get; set; }
        public string IANA_TZ { get; set; }
        public string WINDOWS_ID { get; set; }
        public string IANA_KENDO { get; set; }

        public virtual ICollection<AGENT_EVENT> AGENT_EVENT { get; set; }
        public virtual ICollection<CALL> CALL { get; set; }
        public virtual ICollection<CALL_STATE> CALL_STATE { get; set; }
        public virtual ICollection<FENSATIX_SERVER> FENSATIX_SERVER { get; set; }
        public virtual ICollection<SCHEDULED_EVENT> SCHEDULED_EVENT { get; set; }
    }
}
