/*
 * Reads shared telephony state from Redis and wraps Redis pub/sub, using the connection, the
 * `_initialized` flag and `MakeNewConnection` inherited from `RedisAccess`. Stored values are
 * protobuf bytes held in hashes, one string key or sets, and each read deserializes them into
 * `QueueState`, `AgentState`, `ActiveCall`, `ServerState`, `SystemState`, `NumericEventValue` or
 * plain longs. Every public method catches all exceptions, logs them, calls `MakeNewConnection`
 * and returns a fallback instead of throwing. `StartUp` ensures a connection and starts a polling
 * thread, and `Shutdown` stops that thread and closes the connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelbeRa;
using BrasaDex.Objects;
using ProtoBuf;
using StackExchange.Redis;

namespace BrasaDex.DataAccess
{
    public class RedisAccessClient : RedisAccess
    {
        /// <summary>
        /// Volatile so the polling thread sees a value set by `Shutdown` on another thread without
        /// a stale cached read.
        /// </summary>
        private static volatile bool _shutdown = false;
        /// <summary>
        /// Holds the thread most recently started by `StartUp`; `Shutdown` interrupts only this
        /// one.
        /// </summary>
        private static Thread _history;

        /// <summary>
        /// Runs before the first use of any static member, so a connection exists even if `StartUp`
        /// is never called; the `_initialized` guard then stops `StartUp` from opening a second
        /// one.
        /// </summary>
        static RedisAccessClient()
        {
            _shutdown = false;

            if (!_initialized)
            {
                _initialized = true;
                MakeNewConnection();
            }
        }

        public RedisAccessClient() { }

        public static void StartUp()
        {
            // Clearing the flag lets the polling loop run again when `StartUp` follows an earlier
            // `Shutdown`.
            _shutdown = false;

            if (!_initialized)
            {
                _initialized = true;
                MakeNewConnection();
            }

            // A new `Thread` is foreground by default, so this loop keeps the process alive until
            // `Shutdown` ends it.
            _history = new Thread(LookAtHistory);
            _history.Start();
        }

        public static void Shutdown()
        {
            _shutdown = true;
            // Interrupt wakes the thread out of `Thread.Sleep` with a
            // `ThreadInterruptedException`; the loop then sees `_shutdown` set and exits instead
            // of waiting out the minute.
            if (_history != null) _history.Interrupt();

            if (_redisConn != null)
            {
                Logger.Debug(Resources.Resources.LOG_SHUTTING_DOWN_REDIS);
                _redisConn.GetSubscriber().UnsubscribeAll();
                // Passing true lets pending commands complete; the returned task is not awaited,
                // so `Shutdown` can return before the close finishes.
                _redisConn.CloseAsync(true);
            }
        }

        /// <summary>
        /// On failure the subscription is not retried after reconnecting, and the caller gets no
        /// signal that it was dropped.
        /// </summary>
        public static void Subscribe(RedisChannel channel, Action<RedisChannel, RedisValue> handler, CommandFlags flags = CommandFlags.None)
        {
            try
            {
                _redisConn.GetSubscriber().Subscribe(channel, handler, flags);
            }
            catch (Exception e)
            {
                ErrorLog.Log(e);
                MakeNewConnection();
            }
        }

        public static void Unsubscribe(RedisChannel channel, Action<RedisChannel, RedisValue> handler = null, CommandFlags flags = CommandFlags.None)
        {
            try
            {
                _redisConn.GetSubscriber().Unsubscribe(channel, handler, flags);
            }
            catch (Exception e)
            {
                ErrorLog.Log(e);
                MakeNewConnection();
            }
        }

        /// <summary>
        /// With the default `FireAndForget` flag the server reply is not awaited and the receiver
        /// count comes back as 0, so 0 cannot tell success from failure.
        /// </summary>
        public static long Publish(RedisChannel channel, RedisValue message, CommandFlags flags = CommandFlags.FireAndForget)
        {
            long retVal = 0;
            try
            {
                retVal = _redisConn.GetSubscriber().Publish(channel, message, flags);
            }
            catch (Exception e)
            {
                ErrorLog.Log(e);
                MakeNewConnection();
            }

            return retVal;
        }

        public static QueueState GetQState(long queueID)
        {
            QueueState retVal = null;

            try
            {
                var redisdb = _redisConn.GetDatabase();

                // Casting a missing hash field yields a null array, which selects the database
                // fallback below.
                byte[] value = (byte[])redisdb.HashGet(Resources.Resources.REDIS_Q_HASH_KEY, queueID.ToString());

                if(value != null)
                {
                    using (MemoryStream ms = new MemoryStream(value))
                    {
                        retVal = Serializer.Deserialize<QueueState>(ms);
                    }
                }
                else
                {
                    // Builds the state from the database only when Redis lacks the entry; the
                    // result is returned but not written back to Redis.
                    retVal = new QueueState();
                    retVal.QueueID = queueID;

                    //Get from database
                    FBEntities context = new FBEntities();
                    // If `Find` returns null for an unknown queue, the dereference throws and the
                    // catch block returns a state holding only `QueueID`.
                    var dbserver = context.QUEUE.Find(queueID).FENSATIX_SERVER;
                    var dbq = context.QUEUE.Find(queueID);

                    // The deleted suffix depends only on the queue's server having a DELETE_TIME.
                    if(dbserver.DELETE_TIME != null)
                    {
                        retVal.DESCRIPTION = dbq.DESCRIPTION + Resources.Resources.VAL_DELETED;
                    }
                    else
                    {
                        retVal.DESCRIPTION = dbq.DESCRIPTION;
                    }
                }
            }
            catch(Exception e)
            {
                ErrorLog.Log(e);
                MakeNewConnection();
                // Error fallback, so the method never returns null.
                retVal = new QueueState();
                retVal.QueueID = queueID;
            }

            return retVal;
        }

        public static AgentState GetAState(long agentID)
        {
            AgentState retVal = null;

            try
            {
                var redisdb = _redisConn.GetDatabase();

                byte[] value = (byte[])redisdb.HashGet(Resources.Resources.REDIS_AGENT_HASH_KEY, agentID.ToString());

                if(value != null)
                {
                    using (MemoryStream ms = new MemoryStream(value))
                    {
                        retVal = Serializer.Deserialize<AgentState>(ms);
                    }

                    // The offset is taken from the current server state on each read.
                    // `Convert.ToInt64` rounds to nearest even, so 90.5 seconds gives 90 and 91.5
                    // gives 92. A missing server entry yields a fresh `ServerState` from
                    // `GetServerState`.
                    var serverState = GetServerState(retVal.FENSATIX_SERVER_ID);
                    retVal.ServerOffset = System.Convert.ToInt64(serverState.TimeOffset.TotalSeconds);
                }
                else
                {
                    retVal = new AgentState();
                    retVal.USER_ID = agentID;

                    //Get from database
                    FBEntities context = new FBEntities();
                    var dbserver = context.FENSATIX_USER.Find(agentID).FENSATIX_SERVER;
                    var dbagent = context.FENSATIX_USER.Find(agentID);

                    // Unlike queues, an agent is shown as deleted if either the agent or its
                    // server has a `DELETE_TIME`.
                    if(dbagent.DELETE_TIME != null || dbserver.DELETE_TIME != null)
                    {
                        retVal.USER_NAME = dbagent.USER_NAME + Resources.Resources.VAL_DELETED;
                    }
                    else
                    {
                        retVal.USER_NAME = dbagent.USER_NAME;
                    }

                    retVal.FENSATIX_SERVER_ID = dbserver.FENSATIX_SERVER_ID;
                    // Agents absent from Redis are reported as logged out with no server offset.
                    retVal.STATUS = Resources.Resources.AGENT_STATE_LOGOUT;
                    retVal.ServerOffset = 0;
                }
            }
            catch(Exception e)
            {
                ErrorLog.Log(e);
                MakeNewConnection();
                retVal = new AgentState();
                retVal.USER_ID = agentID;
            }

            return retVal;
        }

        /// <summary>
        /// Returns null when the call is absent from the hash but a stub with only `CALL_ID_STRING`
        /// set on error, so callers see two different "not found" results.
        /// </summary>
        public static ActiveCall GetActiveCall(string id)
        {
            ActiveCall retVal = null;

            try
            {
                var redisdb = _redisConn.GetDatabase();

                byte[] value = (byte[])redisdb.HashGet(Resources.Resources.REDIS_ACTIVECALL_HASH_KEY, id);

                if (value != null)
                {
                    using (MemoryStream ms = new MemoryStream(value))
                    {
                        retVal = Serializer.Deserialize<ActiveCall>(ms);
                    }
                }
            }
            catch (Exception e)
            {
                ErrorLog.Log(e);
                MakeNewConnection();
                retVal = new ActiveCall();
                retVal.CALL_ID_STRING = id;
            }

            return retVal;
        }

        public static ICollection<ActiveCall> GetActiveCalls()
        {
            List<ActiveCall> retVal = new List<ActiveCall>();

            try
            {
                var redisdb = _redisConn.GetDatabase();

                HashEntry[] active = redisdb.HashGetAll(Resources.Resources.REDIS_ACTIVECALL_HASH_KEY);

                // The lambda defers building the message until trace logging is enabled.
                Logger.Trace(() => string.Format( "GetActiveCalls() - got {0} calls from redis. ", active.Count()));

                if(active != null)
                {
                    foreach (var h in active)
                    {
                        byte[] value = (byte[])h.Value;

                        using (MemoryStream ms = new MemoryStream(value))
                        {
                            retVal.Add(Serializer.Deserialize<ActiveCall>(ms));
                        }
                    }
                }
            }
            catch(Exception e)
            {
                // Calls deserialized before the failure stay in the list, so an error can return a
                // partial result.
                ErrorLog.Log(e);
                MakeNewConnection();
            }

            return retVal;
        }

        public static long GetLinesInUse(long id)
        {
            // -1 marks both a missing entry and a failed read.
            long retVal = -1;

            try
            {
                var redisdb = _redisConn.GetDatabase();

                byte[] value = (byte[])redisdb.HashGet(Resources.Resources.REDIS_LINES_IN_USE, id.ToString());

                if (value != null)
                {
                    using (MemoryStream ms = new MemoryStream(value))
                    {
                        // The count is stored as a protobuf-encoded long, not as a Redis integer.
                        retVal = Serializer.Deserialize<long>(ms);
                    }
                }
            }
            catch(Exception e)
            {
                ErrorLog.Log(e);
                MakeNewConnection();
            }

            return retVal;
        }

        public static IDictionary<long, long> GetAllLinesInUse()
        {
            Dictionary<long, long> retVal = new Dictionary<long, long>();
            try
            {
                var redisdb = _redisConn.GetDatabase();

                HashEntry[] lines = redisdb.HashGetAll(Resources.Resources.REDIS_LINES_IN_USE);
                if (lines != null)
                {
                    foreach (var l in lines)
                    {
                        byte[] value = (byte[])l.Value;

                        using (MemoryStream ms = new MemoryStream(value))
                        {
                            // Field names must parse as longs; a non-numeric name throws
                            // `FormatException`, which is caught and leaves only the entries added
                            // before it.
                            retVal.Add(long.Parse(l.Name), Serializer.Deserialize<long>(ms));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ErrorLog.Log(e);
                MakeNewConnection();
            }

            return retVal;
        }

        public static ServerState GetServerState(long id)
        {
            ServerState retVal = null;

            try
            {
                var redisdb = _redisConn.GetDatabase();

                byte[] value = (byte[])redisdb.HashGet(Resources.Resources.REDIS_SERVER_HASH_KEY, id.ToString());

                if( value != null)
                {
                    using (MemoryStream ms = new MemoryStream(value))
                    {
                        retVal = Serializer.Deserialize<ServerState>(ms);
                    }
                }
                else
                {
                    // A missing server yields a default `ServerState` rather than null, which
                    // `GetAState` relies on when reading `TimeOffset`.
                    retVal = new ServerState();
                }
            }
            catch(Exception e)
            {
                ErrorLog.Log(e);
                MakeNewConnection();
                retVal = new ServerState();
            }

            return retVal;
        }

        public static IEnumerable<ServerState> GetAllServerState()
        {
            List<ServerState> retVal = new List<ServerState>();

            try
            {
                var redisdb = _redisConn.GetDatabase();

                HashEntry[] servers = redisdb.HashGetAll(Resources.Resources.REDIS_SERVER_HASH_KEY);

                if (servers != null)
                {
                    foreach (var s in servers)
                    {
                        byte[] value = (byte[])s.Value;

                        using (MemoryStream ms = new MemoryStream(value))
                        {
                            retVal.Add(Serializer.Deserialize<ServerState>(ms));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ErrorLog.Log(e);
                MakeNewConnection();
            }

            return retVal;
        }

        /// <summary>
        /// Returns null when the key is absent but a state with `ServerCount` -1 on error, so -1
        /// marks a failed read.
        /// </summary>
        public static SystemState GetSystemState()
        {
            SystemState retVal = null;

            try
            {
                var redisdb = _redisConn.GetDatabase();

                byte[] value = (byte[])redisdb.StringGet(Resources.Resources.REDIS_SYSTEM_STATE_KEY);

                if (value != null)
                {
                    using (MemoryStream ms = new MemoryStream(value))
                    {
                        retVal = Serializer.Deserialize<SystemState>(ms);
                    }
                }
            }
            catch(Exception e)
            {
                ErrorLog.Log(e);
                MakeNewConnection();

                retVal = new SystemState();
                retVal.ServerCount = -1;
            }

            return retVal;
        }

        public static IEnumerable<NumericEventValue> GetHistoricalEvents(RedisHistoricalDataKey key)
        {
            List<NumericEventValue> retVal = null;

            try
            {
                var redisdb = _redisConn.GetDatabase();

                // Each read records the key in the watched-keys hash with the current UTC ticks,
                // before the set is fetched.
                bool success = redisdb.HashSet(Resources.Resources.REDIS_WATCHED_KEYS, key.RedisKey, DateTime.UtcNow.Ticks, When.Always, CommandFlags.None);

                //get all
                RedisValue[] values = redisdb.SetMembers(key.RedisKey);

                // Both a missing set and an empty set return null rather than an empty list. Set
                // members come back in no defined order.
                if(values != null)
                {
                    if(values.Length > 0)
                    {
                        retVal = new List<NumericEventValue>();

                        foreach(var val in values)
                        {
                            using (MemoryStream ms = new MemoryStream((byte[])val))
                            {
                                retVal.Add(Serializer.Deserialize<NumericEventValue>(ms));
                            }
                        }
                    }
                }


            }
            catch(Exception e)
            {
                ErrorLog.Log(e);
                // Values added before the failure are still returned, so an error can also yield a
                // partial list.
                MakeNewConnection();
            }

            return retVal;
        }

        /// <summary>
        /// Sleeps first, so the first read happens one minute after `StartUp`. The returned state
        /// is discarded; the only effect is that a failed read inside `GetSystemState` triggers
        /// `MakeNewConnection`, so a broken connection is replaced at most a minute later.
        /// </summary>
        private static void LookAtHistory()
        {
            while (!_shutdown)
            {
                try
                {
                    Thread.Sleep(60000);
                    GetSystemState();
                }
                catch(ThreadInterruptedException tie)
                {
                    // An interrupt caused by `Shutdown` is expected and not logged; an interrupt
                    // from elsewhere is logged and the loop keeps running.
                    if(!_shutdown) ErrorLog.Log(tie);
                }
                catch(Exception e)
                {
                    // Any other error is logged and the loop continues, so only `_shutdown` ends
                    // the thread.
                    ErrorLog.Log(e);
                }
            }
        }
    }
}
