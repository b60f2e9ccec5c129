using System.Web;


namespace BrasaDex.Query
{
    public partial class AgentHistoryQuery : BaseQuery
    {
		/// <summary>
		/// Holds the columns for each row in the AgentEvent data set returned by the Advanced Call Routing report
		/// </summary>
		public enum AgentHistoryColumns {CALL_ID=0, AGENT_EVENT_ID, USER_ID, QUEUE_ID, AGENT_EVENT_TYPE_ID, EVENT_VALUE, EVENT_TEXT, EVENT_TIME, TIME_IN_STATUS, BUSY_REASON}

		/// <summary>
		/// Holds the columns for each row in the AgentEvent data table, created during the processing of the ACR report
		/// </summary>
		public enum AgentHistoryTableColumns {TOTAL_CALLS=0, START_TIME, END_TIME, QUEUE_ID, IDLE, BUSY, ONCALL, WRAPUP}
    }
}
