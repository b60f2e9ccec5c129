/*
 * Names a state and gathers its CALL_STATE records. The constructor starts the collection empty
 * instead of null.
 */
using System.Collections.Generic;

namespace BrasaDex
{
    public class STATE
    {
        public STATE()
        {
            this.CALL_STATE = new HashSet<CALL_STATE>();
        }
    
        public long STATE_ID { get; set; }
        public string DESCRIPTION { get; set; }
    
        public virtual ICollection<CALL_STATE> CALL_STATE { get; set; }
    }
}
