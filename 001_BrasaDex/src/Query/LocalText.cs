namespace BrasaDex.Query
{
    /// <summary>
    /// Titles of the agent summary matrix; the dbColName texts also name the row kinds its
    /// aggregates pick.
    /// </summary>
    public static class LocalText
    {
        public const string string_Name = "Name";
        public const string dbColNameAgentName = "Agent Name";
        public const string dbColNameInbound = "Inbound";
        public const string dbColNameAvgTalkTime = "Average Talk Time";
        public const string dbColNameAvgCallsPerAgent = "Average Calls per Agent";
        public const string dbColNameIncomingAnswer = "Incoming Answered";
        public const string dbColNameOutgoingAnswer = "Outgoing Answered";
        public const string dbColNameTotalAnswer = "Total Answered";
        public const string dbColNameIncomingNa = "Incoming Not Answered";
        public const string dbColNameOutgoingFailed = "Outgoing Failed";
        public const string dbColNameTransferNa = "Transferred Not Answered";
    }
}
