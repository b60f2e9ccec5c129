/*
 * Rebuilds this server's queue and agent state from the active calls held in Redis and writes each
 * updated state back to Redis. Active calls are read first; then, under a lock on this instance,
 * each call is matched to a loaded queue. The call is added to that queue's history and wait
 * ordering, and the queue's longest-wait start may move. If the call names a user known on this
 * server, that agent's state takes the caller details and is stored as well.
 */
using System;
using System.Data;
using System.Data.Entity;
using Fensatix.Utilities;
using System.Linq;
using BrasaDex;
using DebugLog = RenveTec.DebugLog;

namespace A
{
    public sealed partial class FensatixLoggerServer : IDisposable
    {
        /// <summary>
        /// Label used in diagnostics, built from the site name, address and runtime type name; for
        /// SITE_NAME Main and ADDRESS X it reads "(Main at X) FensatixLoggerServer".
        /// </summary>
        internal string DiagnosticsUnitName { get { return "(" + Server.SITE_NAME + " at " + Server.ADDRESS + ") " + GetType().Name; } }

        void RestoreQueueStatesFromRedis()
        {
            DebugLog.Write("RestoreQueueStatesFromRedis", "Reading active calls from Redis.");
            var activeCalls = BrasaDex.DataAccess.RedisAccessClient.GetActiveCalls();
            DebugLog.Write("RestoreQueueStatesFromRedis", () => "Read {0} active calls from Redis.".FormatWith(activeCalls.Count()));
            // The Redis read above happens before taking the lock, so the lock covers only the
            // queue lookups, in-memory updates and stores.
            lock (this)
            {
                DebugLog.Write("RestoreQueueStatesFromRedis", "Reading queues.");
                var queues = Queues.GetQueues();
                DebugLog.Write("RestoreQueueStatesFromRedis", () => "Read {0} queues.".FormatWith(queues.Count()));
                // Restore the queue states from Redis. This does not restore all of the in-queue calls to the new state.
                foreach (var activeCall in activeCalls)
                {
                    DebugLog.Write("RestoreQueueStatesFromRedis", () => "Examining active call {0}.".FormatWith(activeCall.ToString()));
                    // Calls with QUEUE_ID 0 and calls owned by another server are skipped, so only
                    // this server's queued calls are restored.
                    if (activeCall.QUEUE_ID == 0 || activeCall.FENSATIX_SERVER_ID != Server.FENSATIX_SERVER_ID)
                    {
                        DebugLog.Write("RestoreQueueStatesFromRedis", () => "Skipping call {0} on server {1}.".FormatWith(activeCall.CALL_ID_STRING, activeCall.FENSATIX_SERVER_ID));
                        continue;
                    }
                    // A call whose queue id is absent from the loaded queues is dropped; if
                    // several queues share the id, the first one wins.
                    var matchingQueues = queues.Where(x => x.QUEUE_ID == activeCall.QUEUE_ID);
                    if (!matchingQueues.Any()) continue;
                    var matchingQueue = matchingQueues.First();
                    DebugLog.Write("RestoreQueueStatesFromRedis", () => "Call belongs to queue {0}.".FormatWith(matchingQueue.DESCRIPTION));
                    var queueHistory = GetQueueHistory(matchingQueue.QID, matchingQueue);
                    DebugLog.Write("RestoreQueueStatesFromRedis", () => "Adding call {0} to the active calls of the queue.".FormatWith(activeCall.CALL_ID_STRING));
                    queueHistory.State.ActiveCallIds.Add(activeCall.CALL_ID_STRING);
                    if (activeCall.WAIT_START_TIME != DateTime.MinValue)
                    {
                        // Skips a call already present, so it is not listed twice. The map is
                        // keyed by wait start, so a second call with the identical WAIT_START_TIME
                        // replaces the first.
                        if (!queueHistory.CallIdsByStartOfWait.ContainsValue(activeCall.CALL_ID_STRING))
                        {
                            DebugLog.Write("RestoreQueueStatesFromRedis", () => "Adding call {0} with start of wait {1}.".FormatWith(activeCall.CALL_ID_STRING, activeCall.WAIT_START_TIME.ToString("yyyy-MM-dd HH:mm:ss")));
                            queueHistory.CallIdsByStartOfWait[activeCall.WAIT_START_TIME] = activeCall.CALL_ID_STRING;
                            // The first key in the map's own order is taken as the longest wait;
                            // with ascending keys and waits at 10:00 and 10:05, StartOfLongestWait
                            // becomes 10:00.
                            var newestStartOfWait = queueHistory.CallIdsByStartOfWait.First().Key;
                            DebugLog.Write("RestoreQueueStatesFromRedis", () => "First start of wait is {0} (call {1}).".FormatWith(newestStartOfWait.ToString("yyyy-MM-dd HH:mm:ss"), activeCall.CALL_ID_STRING));
                            if (queueHistory.State.StartOfLongestWait != newestStartOfWait)
                            {
                                DebugLog.Write("RestoreQueueStatesFromRedis", () => "Setting start of longest wait of queue {0} to {1}.".FormatWith(matchingQueue.DESCRIPTION, newestStartOfWait.ToString("yyyy-MM-dd HH:mm:ss")));
                                queueHistory.State.StartOfLongestWait = newestStartOfWait;
                            }
                        }
                    }
                    DebugLog.Write("RestoreQueueStatesFromRedis", () => "Storing state of queue {0}: {1}".FormatWith(matchingQueue.DESCRIPTION, queueHistory.State.ToString()));
                    // The queue state is stored once per restored call, so a queue with three
                    // calls is written three times, each time with the state built so far.
                    var storeQueueStateForNewCallResult = BrasaDex.DataAccess.RedisAccessServer.Store(queueHistory.State);

                    // Restore this caller to their user's history
                    if (string.IsNullOrEmpty(activeCall.CALLED_USER_NAME)) continue;
                    var user = CallMonitor.ActiveUsers.GetPBXServerUser(activeCall.CALLED_USER_NAME, Server.FENSATIX_SERVER_ID);
                    if (user == null) continue;
                    var userHistory = GetAgent(user.FENSATIX_USER_ID, user);
                    // Each matching call overwrites the agent's single active-call fields, so with
                    // several calls for one user the last one read from Redis remains.
                    userHistory.State.ActiveCallId = activeCall.CALL_ID_STRING;
                    userHistory.State.CallerName = activeCall.CALLING_NAME;
                    userHistory.State.CallerNumber = activeCall.CALLING_NUMBER;
                    var storeUserStatusForNewCallResult = BrasaDex.DataAccess.RedisAccessServer.Store(userHistory.State);
                }
                DebugLog.Write("RestoreQueueStatesFromRedis", "Restored queue states.");
            }
            DebugLog.Write("RestoreQueueStatesFromRedis", "Queue state restore complete.");
        }
    }
}
