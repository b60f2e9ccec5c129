/*
 * Dashboard settings: a name and description, an optional owner, three area sizes with their own
 * cycle times in seconds, a marquee cycle time, home and shared flags, and its widgets.
 */
using System;
using System.Collections.Generic;

namespace BrasaDex
{
    public class DASHBOARD
    {
        public DASHBOARD()
        {
            // The widget set starts empty so widgets can be added without a null check.
            this.WIDGET = new HashSet<WIDGET>();
        }

        public long DASHBOARD_ID { get; set; }
        public string NAME { get; set; }
        public string DESCRIPTION { get; set; }
        /// <summary>
        /// Nullable owner; the FENSATIX_USER navigation is null when no user is set.
        /// </summary>
        public Nullable<long> USER_ID { get; set; }
        public long AREA_ONE_SIZE { get; set; }
        public long AREA_TWO_SIZE { get; set; }
        public long AREA_THREE_SIZE { get; set; }
        /// <summary>
        /// No range is enforced here, so zero or negative cycle times are stored as given.
        /// </summary>
        public long MARQUEE_CYCLE_SECONDS { get; set; }
        public long AREA_ONE_CYCLE_SECONDS { get; set; }
        public long AREA_TWO_CYCLE_SECONDS { get; set; }
        public long AREA_THREE_CYCLE_SECONDS { get; set; }
        public bool HOME { get; set; }
        public bool IS_SHARED { get; set; }
    
        public virtual FENSATIX_USER FENSATIX_USER { get; set; }
        public virtual ICollection<WIDGET> WIDGET { get; set; }
    }
}
