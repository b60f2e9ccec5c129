/*
 * Names a scope and gathers the calls that refer to it. The set starts empty instead of null.
 */
using System.Collections.Generic;

namespace BrasaDex
{
    public class SCOPE
    {
        public SCOPE()
        {
            this.CALL = new HashSet<CALL>();
        }
    
        public long SCOPE_ID { get; set; }
        public string DESCRIPTION { get; set; }
    
        public virtual ICollection<CALL> CALL { get; set; }
    }
}
