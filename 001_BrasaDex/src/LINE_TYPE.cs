using System.Collections.Generic;

namespace BrasaDex
{
    /// <summary>
    /// Lookup row for a kind of line; LINE_GROUP rows reference it.
    /// </summary>
    public class LINE_TYPE
    {
        public LINE_TYPE()
        {
            this.LINE_GROUP = new HashSet<LINE_GROUP>();
        }

        public long LINE_TYPE_ID { get; set; }
        public string DESCRIPTION { get; set; }

        public virtual ICollection<LINE_GROUP> LINE_GROUP { get; set; }
    }
}
