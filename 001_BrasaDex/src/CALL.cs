using System;
using System.Collections.Generic;

namespace BrasaDex
{
    /// <summary>
    /// One call as a whole; its steps are the CALL_STATE rows. CALL_ID_STRING is the phone
    /// system's own call id.
    /// </summary>
    public class CALL
    {
        /// <summary>
        /// States and queue links start empty so a new call can take its states before it is
        /// saved.
        /// </summary>
        public CALL()
        {
            this.CALL_STATE = new HashSet<CALL_STATE>();
            this.CALL_STATE_QUEUED_LINK = new HashSet<CALL_STATE_QUEUED_LINK>();
        }

        public long CALL_ID { get; set; }
        public string CALL_ID_STRING { get; set; }
        public long LOCAL_TIME_ID { get; set; }
        public System.DateTime START_TIME { get; set; }
        public long UNIX_TIME { get; set; }
        public long DURATION { get; set; }
        public long SCOPE_ID { get; set; }
        public long TERMINATOR_ID { get; set; }
        public bool IS_ABANDONED { get; set; }
        public string SRC_DEVICE { get; set; }
        public string SRC_DESCRIPTION { get; set; }
        public string CALLING_NAME { get; set; }
        public string CALLING_NUMBER { get; set; }
        /// <summary>
        /// Null when the calling party is not a known user.
        /// </summary>
        public Nullable<long> CALLING_USER_ID { get; set; }
        public string PIN { get; set; }
        public string DNIS_NAME { get; set; }
        public string DNIS_NUMBER { get; set; }

        public virtual ICollection<CALL_STATE> CALL_STATE { get; set; }
        public virtual ICollection<CALL_STATE_QUEUED_LINK> CALL_STATE_QUEUED_LINK { get; set; }
        public virtual CALL_TERMINATOR CALL_TERMINATOR { get; set; }
        public virtual FENSATIX_USER FENSATIX_USER { get; set; }
        public virtual LOCAL_TIME LOCAL_TIME { get; set; }
        public virtual SCOPE SCOPE { get; set; }
    }
}
