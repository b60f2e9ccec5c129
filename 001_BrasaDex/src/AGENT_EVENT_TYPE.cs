namespace BrasaDex
{
    using System;
    using System.Collections.Generic;

    public class AGENT_EVENT_TYPE
    {
        /// <summary>
        /// The collection is created up front so code can add events to a new type without a null
        /// check. Entity Framework replaces it when loading.
        /// </summary>
        public AGENT_EVENT_TYPE()
        {
            this.AGENT_EVENT = new HashSet<AGENT_EVENT>();
        }
    
        public long AGENT_EVENT_TYPE_ID { get; set; }
        public string DESCRIPTION { get; set; }
    
        public virtual ICollection<AGENT_EVENT> AGENT_EVENT { get; set; }
    }

    public class AGENT_STATUS
    {
        public AGENT_STATUS()
        {
        }
    
        public long AGENT_STATUS_ID { get; set; }
        public string DESCRIPTION { get; set; }
    }

    public class ALARM
    {
        public ALARM()
        {
            this.ALARM_EMAIL_LIST = new HashSet<ALARM_EMAIL_LIST>();
        }
    
        public long ALARM_ID { get; set; }
        public long THRESHOLD_UPPER { get; set; }
        public long THRESHOLD_LOWER { get; set; }
        public string THRESHOLD_UNITS { get; set; }
        public string OBJECT_TYPE { get; set; }
        /// <summary>
        /// This is null when the alarm is not tied to a single object of OBJECT_TYPE.
        /// </summary>
        public Nullable<long> OBJECT_ID { get; set; }
        public string FIELD_NAME { get; set; }
        public bool IS_ACTIVE { get; set; }
        public bool IS_READONLY { get; set; }
        public string SUBJECT { get; set; }
        public string MESSAGE { get; set; }
        public string ACTIVATE_ALARM { get; set; }
    
        /// <summary>
        /// These are the contacts to e-mail for this alarm. Each entry links one ALARM_ID to one
        /// CONTACT_ID.
        /// </summary>
        public virtual ICollection<ALARM_EMAIL_LIST> ALARM_EMAIL_LIST { get; set; }
    }

    public class ALARM_EMAIL_LIST
    {
        public ALARM_EMAIL_LIST()
        {
        }
    
        public long ALARM_EMAIL_LIST_ID { get; set; }
        public long ALARM_ID { get; set; }
        public long CONTACT_ID { get; set; }
    
        public virtual ALARM ALARM { get; set; }
        public virtual CONTACT CONTACT { get; set; }
    }

    public class FENSATIX_SERVER
    {
        /// <summary>
        /// All child collections start empty rather than null, so new servers can take related rows
        /// right away.
        /// </summary>
        public FENSATIX_SERVER()
        {
            this.QUEUE = new HashSet<QUEUE>();
            this.CALL_STATE = new HashSet<CALL_STATE>();
            this.LINE_GROUP = new HashSet<LINE_GROUP>();
            this.FENSATIX_USER = new HashSet<FENSATIX_USER>();
        }
    
        public long FENSATIX_SERVER_ID { get; set; }
        public string NAME { get; set; }
        public string SITE_NAME { get; set; }
        public string MODEL { get; set; }
        public string VERSION { get; set; }
        public long EXTENSION_COUNT { get; set; }
        public string LOCATION { get; set; }
        public string ADDRESS { get; set; }
        public long PORT { get; set; }
        public long LOCAL_TIME_ID { get; set; }
        public bool MONITORED { get; set; }
        public string TICKET { get; set; }
        /// <summary>
        /// These date fields are nullable, so a server can be stored before they are known.
        /// DELETE_TIME stays null while the server exists.
        /// </summary>
        public Nullable<System.DateTime> OLDEST_ACTIVE_START { get; set; }
        public Nullable<System.DateTime> KEY_EXPIRATION_BASE { get; set; }
        public Nullable<System.DateTime> KEY_EXPIRATION_ACD { get; set; }
        public bool IS_ACTIVE { get; set; }
        public System.DateTime ADD_TIME { get; set; }
        public Nullable<System.DateTime> DELETE_TIME { get; set; }
        public string MAC { get; set; }
        public string JID { get; set; }
    
        public virtual LOCAL_TIME LOCAL_TIME { get; set; }
        public virtual ICollection<QUEUE> QUEUE { get; set; }
        public virtual ICollection<CALL_STATE> CALL_STATE { get; set; }
        public virtual ICollection<LINE_GROUP> LINE_GROUP { get; set; }
        public virtual ICollection<FENSATIX_USER> FENSATIX_USER { get; set; }
    }
}
