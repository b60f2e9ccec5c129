/*
 * Carries change notifications between processes over Redis publish/subscribe and provides a
 * simple distributed lock on top of Redis keys. One static connection is shared by the whole
 * class. The static constructor builds it through MakeNewConnection, which subscribes a handler to
 * every channel and swaps in the new connection. Publish methods serialize a value with
 * protobuf-net and send it fire-and-forget on a channel named by one of the key constants. Each
 * handler decodes incoming bytes into the matching type and raises the matching static event. Any
 * failed Redis call rebuilds the connection and its subscriptions.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using BrasaDex.Objects;
using ProtoBuf;
using StackExchange.Redis;
using MelbeRa;

namespace BrasaDex.DataAccess
{
    public class RedisAccess
    {
        #region Alarms

        /// <summary>
        /// Raised with the decoded id when a message arrives on the AlarmKey channel;
        /// PublishAlarmID in this class publishes to that channel.
        /// </summary>
        public delegate void AlarmIdEventHandler(long id);

        /// <summary>
        /// Static events fire on the Redis library's message-delivery threads, not on the
        /// publisher's thread. They fire for every subscribed message, including messages this same
        /// process published, because Redis delivers to all subscribers of a channel.
        /// </summary>
        public static event QueueStateEventHandler QueueStateEvent;
        public static event AgentStateEventHandler AgentStateEvent;
        public static event ActiveCallEventHandler ActiveCallEvent;
        public static event FensatixServerIdEventHandler FensatixServerIdEvent;
        public static event AlarmIdEventHandler AlarmIdEvent;
        public static event QueueIdEventHandler QueueIdEvent;
        public static event FensatixUserIdEventHandler FensatixUserIdEvent;
        public static event LinesInUseEventHandler LinesInUseEvent;
        public static event ServerStateEventHandler ServerStateEvent;
        public static event SystemStateEventHandler SystemStateEvent;
        public static event ScheduledEventIdHandler ScheduleEventIdEvent;
        public static event ConfigParamEventHandler ConfigParamEvent;

        public delegate void QueueStateEventHandler(QueueState state);
        public delegate void AgentStateEventHandler(AgentState state);
        public delegate void ActiveCallEventHandler(ActiveCall call);
        public delegate void FensatixServerIdEventHandler(long id);
        public delegate void QueueIdEventHandler(long id);
        public delegate void FensatixUserIdEventHandler(long id);
        public delegate void ServerStateEventHandler(ServerState state);
        public delegate void SystemStateEventHandler(SystemState state);
        public delegate void ScheduledEventIdHandler(long id);
        public delegate void LinesInUseEventHandler(long serverId);
        public delegate void ConfigParamEventHandler(ConfigParamGroup group, string name);

        /// <summary>
        /// Each constant is used verbatim as a channel name, so every process must use the same
        /// string to see a message. QueueState, AgentState, ActiveCall, LinesInUse, ServerState and
        /// SystemState channels are only subscribed to in this class.
        /// </summary>
        protected internal const string QueueStateKey = "QueueState_";
        protected internal const string AgentStateKey = "AgentState_";
        protected internal const string ActiveCallKey = "ActiveCall_";
        protected const string FensatixServerKey = "FensatixServerID_";
        protected const string AlarmKey = "AlarmID_";
        protected const string QueueKey = "QueueID_";
        protected const string UserKey = "UserID_";
        protected internal const string LinesInUseKey = "LinesInUseChanged_";
        protected internal const string ServerStateKey = "ServerState_";
        protected internal const string SystemStateKey = "SystemState_";
        protected const string ConfigParamKey = "ConfigParam_";
        protected const string ScheduledEventKey = "ScheduledEventID_";

        /// <summary>
        /// Not referenced anywhere in this class.
        /// </summary>
        protected internal const string HistoryDataKeysKey = "HistoryDataKeys_";
        #endregion

        /// <summary>
        /// Replaced wholesale by MakeNewConnection; every other method reads it without taking
        /// _connectionLock.
        /// </summary>
        protected static ConnectionMultiplexer _redisConn = null;
        protected static string _serverAddress;
        /// <summary>
        /// Serializes MakeNewConnection so that two failing callers cannot both build connections
        /// and subscriptions at the same time.
        /// </summary>
        protected static object _connectionLock = new object();
        /// <summary>
        /// Guards the static constructor. The runtime runs that constructor once per AppDomain
        /// anyway, so the flag is only ever seen as false there.
        /// </summary>
        protected static bool _initialized = false;

        /// <summary>
        /// Maximum number of SET attempts in Lock. With the 100 ms delay before every attempt after
        /// the first, a caller can block for roughly 349 × 100 ms, about 35 seconds, before giving
        /// up.
        /// </summary>
        private const int _redisLockMaxWait = 350;
        private const int _redisLockDelay = 100;

        private const int _redisTimeout = 30;

        /// <summary>
        /// Runs on first use of any static member, so the first access to RedisAccess blocks until
        /// the connection attempt in MakeNewConnection returns.
        /// </summary>
        static RedisAccess()
        {
            if (_initialized == false)
            {
                _initialized = true;
                MakeNewConnection();
            }
        }

        #region Publish methods
        /// <summary>
        /// The id is protobuf-encoded as a bare long; subscribers decode it with
        /// Deserialize&lt;long&gt; and raise FensatixServerIdEvent. Because publishing is
        /// fire-and-forget, no delivery confirmation or subscriber count is observed.
        /// </summary>
        public static void PublishFensatixServerID(long id)
        {
            try
            {
                using (var dataStream = new System.IO.MemoryStream())
                {
                    Serializer.Serialize(dataStream, id);
                    var data = dataStream.ToArray();
                    _redisConn.GetSubscriber().Publish(@FensatixServerKey, data, CommandFlags.FireAndForget);
                    ErrorLog.LogInfo(@"RedisAccess.PublishFensatixServer added ID {0}", () => string.Format(@"Published to channel {0}", FensatixServerKey));
                }
            }
            catch (Exception ex)
            {
                // A failed publish is logged and the connection is rebuilt, but this message is
                // not resent, so the notification is lost.
                ErrorLog.Log(ex);
                ErrorLog.LogInfo(@"RedisAccess.PublishFensatixServer added ID {0}", () => string.Format(@"Failed to add ID {0}, exception thrown={1}", id, ex));
                MakeNewConnection();
            }
        }

        /// <summary>
        /// Same encoding and failure handling as the other id publishers; receivers raise
        /// AlarmIdEvent with the decoded id.
        /// </summary>
        public static void PublishAlarmID(long id)
        {
            try
            {
                using (var dataStream = new System.IO.MemoryStream())
                {
                    Serializer.Serialize(dataStream, id);
                    var data = dataStream.ToArray();
                    _redisConn.GetSubscriber().Publish(@AlarmKey, data, CommandFlags.FireAndForget);
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Log(ex);
                MakeNewConnection();
            }
        }

        /// <summary>
        /// With FireAndForget the value returned by Publish does not reflect real subscribers, so
        /// ret carries no information.
        /// </summary>
        public static void PublishQueueID(long id)
        {
            try
            {
                using (var dataStream = new System.IO.MemoryStream())
                {
                    Serializer.Serialize(dataStream, id);
                    var data = dataStream.ToArray();
                    var @ret = _redisConn.GetSubscriber().Publish(@QueueKey, data, CommandFlags.FireAndForget);
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Log(ex);
                MakeNewConnection();
            }
        }

        /// <summary>
        /// Receivers raise FensatixUserIdEvent with the decoded id.
        /// </summary>
        public static void PublishFensatixUserID(long id)
        {
            try
            {
                using (var dataStream = new System.IO.MemoryStream())
                {
                    Serializer.Serialize(dataStream, id);
                    var data = dataStream.ToArray();
                    var ret = _redisConn.GetSubscriber().Publish(@UserKey, data, CommandFlags.FireAndForget);
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Log(ex);
                MakeNewConnection();
            }
        }

        /// <summary>
        /// Receivers raise ScheduleEventIdEvent with the decoded id.
        /// </summary>
        public static void PublishScheduledEventID(long id)
        {
            try
            {
                using (var dataStream = new System.IO.MemoryStream())
                {
                    Serializer.Serialize(dataStream, id);
                    var data = dataStream.ToArray();
                    var ret = _redisConn.GetSubscriber().Publish(@ScheduledEventKey, data, CommandFlags.FireAndForget);
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Log(ex);
                MakeNewConnection();
            }
        }

        /// <summary>
        /// Wire envelope for config-change messages. Field numbers 1 and 2 must match on both the
        /// publishing and the subscribing side, because the ConfigParamKey handler deserializes the
        /// same type.
        /// </summary>
        [ProtoContract]
        private class M
        {
            [ProtoMember(1)]
            public ConfigParamGroup Group { get; set; }
            [ProtoMember(2)]
            public string Name { get; set; }
        }

        /// <summary>
        /// Groups travel as their integer values, so Group_SMTP is 0 and Group_Other is 1.
        /// Reordering or inserting values changes their meaning for other processes.
        /// EmailNotifications is the name the mail notifier uses for the SMTP group.
        /// </summary>
        public enum ConfigParamGroup {Group_SMTP, Group_Other, EmailNotifications = Group_SMTP };
        /// <summary>
        /// Name is optional. protobuf-net does not write a null string, so receivers see Name as
        /// null in that case. The group is written as its integer value, as the enum comment
        /// describes.
        /// </summary>
        public static void PublishConfigParamGroup(ConfigParamGroup group, string name = null)
        {
            try
            {
                using (var dataStream = new System.IO.MemoryStream())
                {
                    var m = new M { Group = group, Name=name };
                    Serializer.Serialize(dataStream, m);
                    var data = dataStream.ToArray();
                    _redisConn.GetSubscriber().Publish(@ConfigParamKey, data, CommandFlags.FireAndForget);
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Log(ex);
                MakeNewConnection();
            }
        }
#endregion
        /// <summary>
        /// Acquires a named lock by setting key name to the caller's Guid only if the key does not
        /// already exist (SET NX). The first attempt runs immediately and later attempts wait 100
        /// ms each. It returns true once the key was created by this call and false after all
        /// attempts fail. The key is written with no expiry, so it stays until Unlock removes it.
        /// </summary>
        public static bool Lock(string name, Guid id)
        {
            bool retval = false;
            var i = 0;
            while (!retval && i < _redisLockMaxWait)
            {
                try
                {
                    // i is incremented even on the first pass, so only attempts 2 through 350 are
                    // delayed.
                    if (i++ > 0)
                        Task.Delay(_redisLockDelay).Wait();
                    // StringSet with When.NotExists returns false when another holder already owns
                    // the key, and the loop then retries.
                    retval = _redisConn.GetDatabase().StringSet(name, id.ToString(), null, When.NotExists);
                }
                catch (Exception ex)
                {
                    ErrorLog.Log(ex);
                    ErrorLog.LogError(@"Error locking resource {0}", name);
                    // An exception counts as a failed attempt: the loop continues on the rebuilt
                    // connection until the attempt budget runs out.
                    retval = false;
                    MakeNewConnection();
                }
            }

            return retval;
        }

        /// <summary>
        /// Releases the lock only if it is still held by this id, so a caller cannot delete a lock
        /// taken by someone else. Failures are logged and swallowed, and the caller is not told
        /// whether the key was deleted.
        /// </summary>
        public static void Unlock(string name, Guid id)
        {
            try
            {
                // The compare and delete run as one Lua script, which Redis executes atomically,
                // so no other client can take the lock between the check and the delete. If the
                // stored value differs or the key is missing, the script returns 0 and nothing
                // happens.
                _redisConn.GetDatabase().ScriptEvaluate(@"if redis.call(""get"",KEYS[1]) == ARGV[1] then return redis.call(""del"",KEYS[1]) else return 0 end", new RedisKey[] { name }, new RedisValue[] { id.ToString() });
            }
            catch (Exception ex)
            {
                ErrorLog.Log(ex);
                ErrorLog.LogError(@"Error unlocking resource {0}", name);
            }
        }

        #region Private methods
        /// <summary>
        /// Builds a new multiplexer, drops the old connection's subscriptions, publishes the new
        /// one through _redisConn, and then re-subscribes all twelve channels. Because publishers
        /// read _redisConn without the lock, they may use the new connection before its
        /// subscriptions are in place.
        /// </summary>
        protected static void MakeNewConnection()
        {
            bool lockTaken = false;
            try
            {
                // The lockTaken overload lets the finally block release the monitor only if it was
                // actually acquired.
                System.Threading.Monitor.Enter(_connectionLock, ref lockTaken);

                // The setting is parsed as a StackExchange.Redis configuration string, so it may
                // hold a host, a host:port pair, or extra options.
                _serverAddress = ConfigurationManager.AppSettings["RedisServer"];

                // Without the RedisServer app setting, a built-in default address is used.
                if (_serverAddress == null)
                    _serverAddress = @"192.168.2.250";

                ErrorLog.LogInfo(@"In MakeNewConnection, ip= {0}", () => string.Format(@"In MakeNewConnection, ip= {0}", _serverAddress));

                var cfgops = StackExchange.Redis.ConfigurationOptions.Parse(_serverAddress);
                // With AbortOnConnectFail off, Connect returns a multiplexer even when the server
                // is unreachable and keeps reconnecting in the background. Up to 10 retries are
                // made, with a 5000 ms timeout for each connect.
                cfgops.AbortOnConnectFail = false;
                cfgops.ConnectRetry = 10;
                cfgops.ConnectTimeout = 5000;

                var rc = StackExchange.Redis.ConnectionMultiplexer.Connect(cfgops);
                // Turning off order preservation lets subscription handlers run concurrently, so
                // two messages on the same channel may be handled in parallel or out of order.
                rc.PreserveAsyncOrder = false;

                // Null only on the first call, from the static constructor. Later calls clear the
                // old connection's handlers so events are not raised twice.
                if (_redisConn != null)
                {
                    ErrorLog.LogInfo("Unsubscribing all from previous connection");
                    _redisConn.GetSubscriber().UnsubscribeAll();
                }

                ErrorLog.LogInfo(@"Redis connection created: {0}", DateTime.UtcNow);
                _redisConn = rc;
                // Each handler follows the same pattern: cast the message to byte[], deserialize
                // the channel's type, copy the event to a local so a handler removed between the
                // null check and the call cannot cause a NullReferenceException, and then invoke
                // it.
                _redisConn.GetSubscriber().Subscribe(@QueueStateKey, (from, to) =>
                {
                    try
                    {
                        var state = (QueueState)ProtoBuf.Serializer.Deserialize<QueueState>(new System.IO.MemoryStream((byte[])to));
                        var OnEvent = RedisAccess.QueueStateEvent;
                        if (OnEvent != null)
                            OnEvent(state);
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.Log(ex);
                    }
                });

                _redisConn.GetSubscriber().Subscribe(@AgentStateKey, (from, to) =>
                {
                    try
                    {
                        var state = (AgentState)ProtoBuf.Serializer.Deserialize<AgentState>(new System.IO.MemoryStream((byte[])to));
                        var OnEvent = RedisAccess.AgentStateEvent;
                        if (OnEvent != null)
                            OnEvent(state);
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.Log(ex);
                    }
                });

                _redisConn.GetSubscriber().Subscribe(@ActiveCallKey, (from, to) =>
                {
                    try
                    {
                        var state = (ActiveCall)ProtoBuf.Serializer.Deserialize<ActiveCall>(new System.IO.MemoryStream((byte[])to));
                        var OnEvent = RedisAccess.ActiveCallEvent;
                        if (OnEvent != null)
                            OnEvent(state);
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.Log(ex);
                    }
                });

                _redisConn.GetSubscriber().Subscribe(@FensatixServerKey, (from, to) =>
                {
                    try
                    {
                        // The payload is the bare protobuf long written by
                        // PublishFensatixServerID.
                        var id = (long)ProtoBuf.Serializer.Deserialize<long>(new System.IO.MemoryStream((byte[])to));
                        var OnEvent = RedisAccess.FensatixServerIdEvent;
                        if (OnEvent != null)
                            OnEvent(id);
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.Log(ex);
                    }
                });

                _redisConn.GetSubscriber().Subscribe(@AlarmKey, (from, to) =>
                {
                    try
                    {
                        var id = (long)ProtoBuf.Serializer.Deserialize<long>(new System.IO.MemoryStream((byte[])to));
                        var OnEvent = RedisAccess.AlarmIdEvent;
                        if (OnEvent != null)
                            OnEvent(id);
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.Log(ex);
                    }
                });

                _redisConn.GetSubscriber().Subscribe(@QueueKey, (from, to) =>
                {
                    try
                    {
                        var id = (long)ProtoBuf.Serializer.Deserialize<long>(new System.IO.MemoryStream((byte[])to));
                        var OnEvent = RedisAccess.QueueIdEvent;
                        if (OnEvent != null)
                            OnEvent(id);
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.Log(ex);
                    }
                });

                _redisConn.GetSubscriber().Subscribe(@UserKey, (from, to) =>
                {
                    try
                    {
                        var id = (long)ProtoBuf.Serializer.Deserialize<long>(new System.IO.MemoryStream((byte[])to));
                        var OnEvent = RedisAccess.FensatixUserIdEvent;
                        if (OnEvent != null)
                            OnEvent(id);
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.Log(ex);
                    }
                });

                // The decoded long is passed to LinesInUseEvent as a server id.
                _redisConn.GetSubscriber().Subscribe(@LinesInUseKey, (from, to) =>
                {
                    try
                    {
                        var id = (long)(ProtoBuf.Serializer.Deserialize<long>(new System.IO.MemoryStream((byte[])to)));
                        var OnEvent = RedisAccess.LinesInUseEvent;
                        if (OnEvent != null)
                            OnEvent(id);
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.Log(ex);
                    }
                });

                _redisConn.GetSubscriber().Subscribe(@ServerStateKey, (from, to) =>
                {
                    try
                    {
                        var state = (ServerState)(ProtoBuf.Serializer.Deserialize<ServerState>(new System.IO.MemoryStream((byte[])to)));
                        var OnEvent = RedisAccess.ServerStateEvent;
                        if (OnEvent != null)
                            OnEvent(state);
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.Log(ex);
                    }
                });

                _redisConn.GetSubscriber().Subscribe(@SystemStateKey, (from, to) =>
                {
                    try
                    {
                        var state = (SystemState)(ProtoBuf.Serializer.Deserialize<SystemState>(new System.IO.MemoryStream((byte[])to)));
                        var OnEvent = RedisAccess.SystemStateEvent;
                        if (OnEvent != null)
                            OnEvent(state);
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.Log(ex);
                    }
                });

                _redisConn.GetSubscriber().Subscribe(@ConfigParamKey, (from, to) =>
                {
                    try
                    {
                        // Decodes the M envelope written by PublishConfigParamGroup and passes its
                        // group and name as two separate event arguments.
                        var m = (M)(ProtoBuf.Serializer.Deserialize<M>(new System.IO.MemoryStream((byte[])to)));
                        var OnEvent = RedisAccess.ConfigParamEvent;
                        if (OnEvent != null)
                            OnEvent(m.Group, m.Name);
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.Log(ex);
                    }
                });

                // The decoded long is passed to ScheduleEventIdEvent as a scheduled-event id.
                _redisConn.GetSubscriber().Subscribe(@ScheduledEventKey, (from, to) =>
                {
                    try
                    {
                        var state = (long)(ProtoBuf.Serializer.Deserialize<long>(new System.IO.MemoryStream((byte[])to)));
                        var OnEvent = RedisAccess.ScheduleEventIdEvent;
                        if (OnEvent != null)
                            OnEvent(state);
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.Log(ex);
                    }
                });
            }
            finally
            {
                // Released even when Connect or a Subscribe call throws, so later reconnect
                // attempts are not blocked.
                if (lockTaken) System.Threading.Monitor.Exit(_connectionLock);
            }
        }
        #endregion
    }
}
