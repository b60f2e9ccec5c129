/*
 * Names a kind of report and gathers the reports of that kind. The set starts empty, so a new type
 * can take reports without a null check.
 */
using System.Collections.Generic;

namespace BrasaDex
{
    public class REPORT_TYPE
    {
        public REPORT_TYPE()
        {
            this.REPORT = new HashSet<REPORT>();
        }
    
        public long REPORT_TYPE_ID { get; set; }
        public string DESCRIPTION { get; set; }
    
        public virtual ICollection<REPORT> REPORT { get; set; }
    }
}
