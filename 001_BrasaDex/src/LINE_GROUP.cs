using System.Collections.Generic;

namespace BrasaDex
{
    /// <summary>
    /// A group of lines of one type on one server; LINE_COUNT is the number of lines in it.
    /// </summary>
    public class LINE_GROUP
    {
        public LINE_GROUP()
        {
            this.LINE_EVENT = new HashSet<LINE_EVENT>();
        }

        public long LINE_GROUP_ID { get; set; }
        public long FENSATIX_SERVER_ID { get; set; }
        public long LINE_TYPE_ID { get; set; }
        public string DESCRIPTION { get; set; }
        public long LINE_COUNT { get; set; }
        public long RELATIVE_ID { get; set; }

        public virtual FENSATIX_SERVER FENSATIX_SERVER { get; set; }
        public virtual LINE_TYPE LINE_TYPE { get; set; }
        public virtual ICollection<LINE_EVENT> LINE_EVENT { get; set; }
    }
}
