/*
 * Holds one row of the GTT_CALLSINRANGE set exposed by FBEntities, carrying a call's identifiers,
 * timing, scope, terminator and caller and dialed-number details.
 */
namespace BrasaDex
{
    using System;
    
    public class GTT_CALLSINRANGE
    {
        public long CALL_ID { get; set; }
        public string CALL_ID_STRING { get; set; }
        public long LOCAL_TIME_ID { get; set; }
        public System.DateTime START_TIME { get; set; }
        public long UNIX_TIME { get; set; }
        public long DURATION { get; set; }
        public long SCOPE_ID { get; set; }
        public long TERMINATOR_ID { get; set; }
        /// <summary>
        /// IS_ABANDONED is a short rather than a bool, so callers test it numerically.
        /// </summary>
        public short IS_ABANDONED { get; set; }
        public string SRC_DEVICE { get; set; }
        public string SRC_DESCRIPTION { get; set; }
        public string CALLING_NAME { get; set; }
        public string CALLING_NUMBER { get; set; }
        /// <summary>
        /// This is the only nullable value-type column, so a row may have no calling user.
        /// </summary>
        public Nullable<long> CALLING_USER_ID { get; set; }
        public string PIN { get; set; }
        public string DNIS_NAME { get; set; }
        public string DNIS_NUMBER { get; set; }
    }
}
