/*
 * Lookup row of an id and a description, holding the calls that reference it in a set the
 * constructor starts empty.
 */
using System.Collections.Generic;

namespace BrasaDex
{
    public class CALL_TERMINATOR
    {
        public CALL_TERMINATOR()
        {
            this.CALL = new HashSet<CALL>();
        }

        public long CALL_TERMINATOR_ID { get; set; }
        public string DESCRIPTION { get; set; }
    
        public virtual ICollection<CALL> CALL { get; set; }
    }
}
