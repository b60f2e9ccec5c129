/*
 * Holds a stored report: its type, an optional owner, query parts kept as plain strings, display
 * formats and a sharing flag. REPORT_TYPE and FENSATIX_USER are reached through virtual references
 * next to their ids.
 */
using System;
using System.Collections.Generic;

namespace BrasaDex
{
    public class REPORT
    {
        public REPORT()
        {
            // Starts empty rather than null, so schedules can be added to a new report at once.
            this.SCHEDULED_REPORT = new HashSet<SCHEDULED_REPORT>();
        }
    
        public long REPORT_ID { get; set; }
        public long REPORT_TYPE_ID { get; set; }
        /// <summary>
        /// Nullable, so FENSATIX_USER can be absent.
        /// </summary>
        public Nullable<long> USER_ID { get; set; }
        public string REPORT_NAME { get; set; }
        public string INTERVAL { get; set; }
        /// <summary>
        /// WHERE_STRING, OPERATOR_STRING and VALUE_STRING are plain text with no parsing or checks
        /// in this class.
        /// </summary>
        public string WHERE_STRING { get; set; }
        public string OPERATOR_STRING { get; set; }
        public string VALUE_STRING { get; set; }
        public string SELECT_STRING { get; set; }
        public string ORDER_BY { get; set; }
        public string ORDER_STRING { get; set; }
        public string GROUP_BY { get; set; }
        public string MENU_ITEMS { get; set; }
        public bool IS_SHARED { get; set; }
        /// <summary>
        /// Display formats of the report's whole and fractional values.
        /// </summary>
        public string FORMAT { get; set; }
        public string FORMAT_DOUBLE { get; set; }
    
        public virtual FENSATIX_USER FENSATIX_USER { get; set; }
        public virtual REPORT_TYPE REPORT_TYPE { get; set; }
        public virtual ICollection<SCHEDULED_REPORT> SCHEDULED_REPORT { get; set; }
    }
}
