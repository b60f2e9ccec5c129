/*
 * Gathers the cache writer's Redis hash keys, publish channel names, debug log texts and one call
 * state text into nested static classes. Every value is a const, so each use compiles the text in
 * directly.
 */
namespace BrasaDex.DataAccess
{
    /// <summary>
    /// Names and texts the cache writer uses. The hash and channel names are the channel
    /// constants of RedisAccess, which the subscribers listen on.
    /// </summary>
    internal static class Literals
    {
        /// <summary>
        /// These aliases point at the RedisAccess constants instead of repeating their text, so the
        /// writer and RedisAccess always name the same hashes and channels.
        /// </summary>
        public static class RedisKeys
        {
            public const string QueueStates = RedisAccess.QueueStateKey;
            public const string AgentStates = RedisAccess.AgentStateKey;
        }

        public static class RedisPublishKeys
        {
            public const string ActiveCalls = RedisAccess.ActiveCallKey;
            public const string ServerStates = RedisAccess.ServerStateKey;
            public const string SystemState = RedisAccess.SystemStateKey;
            public const string LinesInUse = RedisAccess.LinesInUseKey;
            public const string HistoryRequests = RedisAccess.HistoryDataKeysKey;
        }

        public static class Debugging
        {
            public const string RedisState = "RedisState";
            public const string RedisStateActiveCallBefore = "Active calls before store: {0}";
            public const string RedisStateActiveCallAfter = "Active calls after store: {0}";
            /// <summary>
            /// Slot {1} comes first in the text. For example, string.Format with arguments 3 and
            /// "x" yields "Active calls before removing x: 3".
            /// </summary>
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
