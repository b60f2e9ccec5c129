/*
 * Gathers every report field key in one place as a compile-time string constant, with no logic and
 * no state. Because the keys are const, each use is replaced by its literal when the code is
 * compiled. Because each value equals its name, the text held in a stored report names the
 * constant that spells it.
 */
namespace Y
{
    /// <summary>
    /// Report field keys as stored in REPORT.SELECT_STRING and WHERE_STRING; each key is its own
    /// name.
    /// </summary>
    internal class ReportFields
    {
        /// <summary>
        /// Keys are listed in ordinal (culture-free) order of their names. In that order a shorter
        /// name comes before any name it is the start of, so DNIS comes before DNIS_NAME. A letter
        /// also sorts ahead of the underscore, which puts CALLED_USER before CALL_JOIN.
        /// </summary>
        public const string ANSWERED = "ANSWERED";
        public const string ASSIGNED = "ASSIGNED";
        public const string ASSISTED_SERVICE = "ASSISTED_SERVICE";
        public const string AVAILABLE = "AVAILABLE";
        public const string AVG_AVAILABLE = "AVG_AVAILABLE";
        public const string AVG_CALL_SERVICED = "AVG_CALL_SERVICED";
        public const string AVG_HOLD_TIME = "AVG_HOLD_TIME";
        public const string AVG_LOGIN_TIME = "AVG_LOGIN_TIME";
        public const string AVG_TIME_TO_ABANDON = "AVG_TIME_TO_ABANDON";
        public const string BUSY = "BUSY";
        public const string C = "C";
        public const string CALLED_USER = "CALLED_USER";
        public const string CALL_JOIN = "CALL_JOIN";
        public const string CD = "CD";
        public const string CN = "CN";
        public const string CONFERENCE_ID = "CONFERENCE_ID";
        public const string CU = "CU";
        public const string DNIS = "DNIS";
        public const string DNIS_NAME = "DNIS_NAME";
        /// <summary>
        /// These three DST_ keys share their suffixes with SOURCE_DESC, SOURCE_DEVICE and SRC_STATE
        /// further down. The last of those is spelt SRC_STATE, not SOURCE_STATE, and stored text
        /// has to use that exact spelling.
        /// </summary>
        public const string DST_DESC = "DST_DESC";
        public const string DST_DEVICE = "DST_DEVICE";
        public const string DST_STATE = "DST_STATE";
        public const string DTMF = "DTMF";
        public const string ELAPSED_DURATION = "ELAPSED_DURATION";
        public const string END_TIME = "END_TIME";
        public const string EVENT_DURATION = "EVENT_DURATION";
        public const string EVENT_STATE = "EVENT_STATE";
        public const string EVENT_TIME = "EVENT_TIME";
        public const string EXIT_KEY = "EXIT_KEY";
        public const string IS_DST = "IS_DST";
        public const string MAX_CALL_SERVICED = "MAX_CALL_SERVICED";
        public const string MAX_HOLD_TIME = "MAX_HOLD_TIME";
        public const string MAX_LOGIN_TIME = "MAX_LOGIN_TIME";
        public const string MAX_TIME_TO_ABANDON = "MAX_TIME_TO_ABANDON";
        public const string PIN = "PIN";
        public const string QUEUE_ID = "QUEUE_ID";
        public const string QUEUE_SERIAL = "QUEUE_SERIAL";
        public const string SCOPE = "SCOPE";
        public const string SERVER_TZ = "SERVER_TZ";
        public const string SOURCE_DESC = "SOURCE_DESC";
        public const string SOURCE_DEVICE = "SOURCE_DEVICE";
        public const string SRC_STATE = "SRC_STATE";
        public const string START_TIME = "START_TIME";
        public const string STATE = "STATE";
        public const string TELEPHONE_CALL = "TELEPHONE_CALL";
        public const string TELEPHONE_INTERNAL = "TELEPHONE_INTERNAL";
        public const string TELEPHONE_OUTGOING = "TELEPHONE_OUTGOING";
        public const string TELEPHONE_QUEUED = "TELEPHONE_QUEUED";
        public const string TERMINATOR = "TERMINATOR";
        public const string TOTAL_AGENT_LOGIN_TIME = "TOTAL_AGENT_LOGIN_TIME";
        public const string TOTAL_AGENT_SERVICE_TIME = "TOTAL_AGENT_SERVICE_TIME";
        public const string TOTAL_CALLS_ABANDONED = "TOTAL_CALLS_ABANDONED";
        public const string TOTAL_CALLS_EXIT_KEY = "TOTAL_CALLS_EXIT_KEY";
        public const string TOTAL_CALLS_NO_AGENT_AVAIL = "TOTAL_CALLS_NO_AGENT_AVAIL";
        public const string TOTAL_CALLS_RECEIVED = "TOTAL_CALLS_RECEIVED";
        public const string TOTAL_CALLS_SERVICED = "TOTAL_CALLS_SERVICED";
        public const string TOTAL_CALLS_TIMED_OUT = "TOTAL_CALLS_TIMED_OUT";
        public const string TOTAL_HOLD_TIME = "TOTAL_HOLD_TIME";
        /// <summary>
        /// TOTAL_MAX_HOLD_TIME is a separate key from MAX_HOLD_TIME, with a different value, so one
        /// cannot stand in for the other in a stored select or where string. The same holds for the
        /// other AVG_, MAX_ and TOTAL_ keys that share a suffix.
        /// </summary>
        public const string TOTAL_MAX_HOLD_TIME = "TOTAL_MAX_HOLD_TIME";
        public const string TOTAL_MAX_SERVICED_TIME = "TOTAL_MAX_SERVICED_TIME";
        public const string TOTAL_MAX_TIME_TO_ANSWER = "TOTAL_MAX_TIME_TO_ANSWER";
        public const string TOTAL_SERVICED_TIME = "TOTAL_SERVICED_TIME";
        public const string TOTAL_TELEPHONE_CALLS_MISSED = "TOTAL_TELEPHONE_CALLS_MISSED";
        public const string TOTAL_TIME_TO_ANSWER = "TOTAL_TIME_TO_ANSWER";
        public const string TOTAL_WAIT_TIME = "TOTAL_WAIT_TIME";
        public const string TOTAL_WAIT_UNTIL_ABANDON = "TOTAL_WAIT_UNTIL_ABANDON";
        /// <summary>
        /// Used as it stands. It is a distinct string of its own and matches none of the TOTAL_
        /// keys above.
        /// </summary>
        public const string TUTAL = "TUTAL";
        public const string WIN32_TZ = "WIN32_TZ";
    }
}
