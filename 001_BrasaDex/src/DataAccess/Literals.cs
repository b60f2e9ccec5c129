namespace BrasaDex.DataAccess
{
    /// <summary>
    /// Names and texts the cache writer uses. The hash and channel names must equal the channel
    /// constants of RedisAccess, which the subscribers listen on.
    /// </summary>
    internal static class Literals
    {
        public static class RedisKeys
        {
            public const string QueueStates = "QueueState_";
            public const string AgentStates = "AgentState_";
        }

        public static class RedisPublishKeys
        {
            public const string ActiveCalls = "ActiveCall_";
            public const string ServerStates = "ServerState_";
            public const string SystemState = "SystemState_";
            public const string LinesInUse = "LinesInUseChanged_";
            public const string HistoryRequests = "HistoryDataKeys_";
        }

        public static class Debugging
        {
            public const string RedisState = "RedisState";
            public const string RedisStateActiveCallBefore = "Active calls before store: {0}";
            public const string RedisStateActiveCallAfter = "Active calls after store: {0}";
            public const string RedisStateActiveCallBeforeNamed = "Active calls before removing {1}: {0}";
            public const string RedisStateActiveCallAfterNamed = "Active calls after removing {1}: {0}";
            public const string Deleting = "Deleting";
            public const string ActiveCalls = "Active calls";
        }

        public static class CallState
        {
            public const string Ended = "Ended";
        }
    }
}
