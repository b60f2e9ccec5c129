/*
 * Every value is a compile-time constant, so another assembly that reads one keeps the old text
 * until it is rebuilt.
 */
namespace BrasaDex.Query
{
    /// <summary>
    /// Column titles of the agent history report and the separator of its queue lists.
    /// </summary>
    public static class Lang
    {
        public const string AgentHistoryDateTime = "Date/Time";
        public const string AgentHistoryLoginNumber = "Login Number";
        public const string AgentHistoryAgentNumber = "Agent Number";
        public const string AgentHistoryRingDuration = "Ring Duration";
        public const string AgentHistoryRecorded = "Recorded";
        public const string AgentHistoryDuration = "Duration";
        public const string AgentHistoryNumber = "Number";
        public const string AgentHistoryQueueID = "Queue";
        public const string AgentHistoryTransferred = "Transferred";
        public const string AgentHistoryTalking = "Talking";
        /// <summary>
        /// The separator is a comma followed by one space, so queues 3 and 7 joined with it read
        /// "3, 7".
        /// </summary>
        public const string CommaSpace = ", ";
    }
}
