/*
 * Handles events from the call-monitoring client and the service for a partial server class. It
 * holds back JSON-RPC call-start requests until the service is ready, tracks active calls and
 * which queues they are on, and records queue events. OnServiceStarted schedules
 * ProcessIntialiseCallQueue, which loads lookup data, starts monitoring and clears notReady. Until
 * then OnCallStart refuses every request except the user and password methods, which wait on this
 * object's monitor for OnConnecting to pulse it. SetEventWindow points history replay at the
 * stored oldest active start and clears initialLoadDone, so OnCall persists that start only after
 * loading finishes. OnCall and OnQueueEvent share queueHistories, queueIdsByCallId, agentsByUserId
 * and pendingQueueEvents under lock(this), and pass changed queue and user state to
 * RedisAccessServer.Store.
 */
using System;
using System.Configuration.Install;
using System.Linq;
using System.Threading;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Data;
using System.Data.Entity;
using System.Collections.Generic;
using BrasaDex;
using BrasaDex.BusinessLogic;
using BrasaDex.DataAccess;
using BrasaDex.Objects;
using MelbeRa;
using Newtonsoft.Json.Linq;
using DebugLog = RenveTec.DebugLog;

namespace A
{
    using Agent = global::RenveTec.AgentState;

    public sealed partial class FensatixLoggerServer : IDisposable
    {
        /// <summary>
        /// Forwards a JSON-RPC request to pbxClient and puts the reply in args.Response, unless a
        /// readiness or connection check fills in an error response first. Requests for MethodUser
        /// or MethodPassword count as a login. A login sets the status to Reconnecting, may wait
        /// for the connection while the service is not ready, and turns an "error" property in the
        /// reply into LoginFailed. Other requests are refused while notReady is set.
        /// </summary>
        private void OnCallStart(object _, JsonRpcRequestEventArgs args)
        {
            var request = (JObject)args.Request;
            var method  = (string)request["method"];
            bool isLogin = false;

            if (method == FensatixJsonRpc.MethodUser || method == FensatixJsonRpc.MethodPassword)
            {
                isLogin = true;
                this.SetServerStatus(ServerStatus.Reconnecting, DateTime.UtcNow);
            }

            bool serviceNotReady;

            // notReady is copied to a local under the lock, so the branch below uses the same
            // value that decided whether to refuse the request.
            lock (this)
            {
                serviceNotReady = notReady;

                if (serviceNotReady && !isLogin)
                {
                    // A non-login request made during initialisation gets InvalidRequest and is
                    // never sent to pbxClient.
                    args.Response = new JsonRpcResponse(args.Request, JsonRpcError.InvalidRequest, "Service not ready");
                    ErrorLog.LogError("Call start request during service initialization: {0}", method);
                    return;
                }
            }

            // serviceNotReady can be true here only for a login request, because every other
            // request returned above.
            if (serviceNotReady)
            {
                this.WaitForConnection();

                bool connected;

                lock (this)
                {
                    connected = this.pbxClient.Connected;

                    if (!connected)
                    {
                        // Monitor.Wait releases the lock while it waits. It returns true if
                        // OnConnecting pulses this object within 10 seconds and false on timeout.
                        // A true result is taken as connected without checking pbxClient.Connected
                        // again.
                        connected = Monitor.Wait(this, TimeSpan.FromSeconds(10));
                    }
                }

                // On timeout, monitoring is stopped and an InternalError response is returned
                // without sending the request.
                if (!connected)
                {
                    if (isLogin)
                    {
                        this.SetServerStatus(ServerStatus.LoginFailed, DateTime.UtcNow);
                    }
                    else
                    {
                        this.SetServerStatus(ServerStatus.Connected, DateTime.UtcNow);
                    }

                    this.StopMonitoring();
                    args.Response = new JsonRpcResponse(args.Request, JsonRpcError.InternalError, "Server not connected");
                    ErrorLog.LogError("Call start request received while offline: {0}", method);
                    return;
                }
            }

            // When the service is ready, control comes straight here with no connection check.
            var response = this.pbxClient.Send(args.Request);

            if (isLogin)
            {
                // The reply is cast to JObject and searched for a top-level "error" property.
                // Finding one marks the login failed and stops monitoring, but the reply still
                // goes back to the caller unchanged.
                foreach (var property in ((JObject)response).Properties())
                {
                    if (property.Name == "error")
                    {
                        this.SetServerStatus(ServerStatus.LoginFailed, DateTime.UtcNow);
                        this.StopMonitoring();
                        ErrorLog.LogError("Call start request rejected as invalid while connecting: {0}", method);
                        break;
                    }
                }
            }

            args.Response = response;
        }

        /// <summary>
        /// Reads serverState.Status without taking lock(this).
        /// </summary>
        public ServerStatus ConnectionStatus
        {
            get
            {
                return this.serverState.Status;
            }
        }

        /// <summary>
        /// Wakes a login request blocked in OnCallStart's Monitor.Wait. Pulse must be called while
        /// holding the lock on the same object, and it wakes just one waiting thread. If no thread
        /// is waiting yet, the pulse is lost, and a later login then depends on pbxClient.Connected
        /// or waits out its 10 seconds.
        /// </summary>
        private void OnConnecting(object _, EventArgs __)
        {
            DebugLog.Write("OnConnecting", () => "Call monitor connecting");

            lock (this)
            {
                DebugLog.Write("Connection", "Notified of {0}", this.ConnectionStatus);

                Monitor.Pulse(this);
            }

            DebugLog.Write("OnConnecting", () => "Call monitor connecting complete");
        }

        /// <summary>
        /// Only sets the status. It does not pulse the monitor, so only OnConnecting wakes waiting
        /// logins.
        /// </summary>
        private void OnConnected(object _, EventArgs __)
        {
            DebugLog.Write("OnConnected", "Call monitor connected");

            this.SetServerStatus(ServerStatus.Connected, DateTime.UtcNow);

            DebugLog.Write("OnConnected", () => "Call monitor connected complete");
        }

        /// <summary>
        /// Keeps the active-call map (activeCallStartTimes: call ID to start time) and the oldest active start (storedOldestActiveStart)
        /// up to date. It then moves the call between queues and stores the changed queue and user
        /// state. Any exception is logged, and the state handler is still notified afterwards.
        /// </summary>
        private void OnCall(object _, CallEventArgs args)
        {
            const string traceCategory = "OnCall";

            try
            {
                var call = args.Call;

                DebugLog.Write(traceCategory, () => string.Format("Call monitor processing {0} event for call ID {1}", call.STATE, call.CALL_ID));
                DebugLog.Write(traceCategory, () => string.Format("Call monitor has {0} active calls", activeCallStartTimes.Count));

                // Works on a copy of storedOldestActiveStart. The stored value changes only when the copy differs and
                // monitoring has started.
                var oldestActiveStart = storedOldestActiveStart;

                DebugLog.Write(traceCategory, () => string.Format("Current oldest active call: {0} ({1} UTC)", oldestActiveStart.ToLocalTime(), oldestActiveStart));

                // Four cases follow. A known call going idle is removed. A known call still active
                // changes nothing here. An unknown call that is not idle is added. An unknown idle
                // call is ignored.
                if (activeCallStartTimes.ContainsKey(call.CALL_ID))
                {
                    DebugLog.Write(traceCategory, () => "Call is already active");

                    if (call.STATE == global::RenveTec.RenveTec.IDLE_STATE)
                    {
                        DebugLog.Write(traceCategory, () => "Active call hung up");

                        activeCallStartTimes.Remove(call.CALL_ID);

                        // When the last active call hangs up, the copy keeps its old value. So storedOldestActiveStart
                        // and OLDEST_ACTIVE_START are not changed when the map becomes empty.
                        if (activeCallStartTimes.Any())
                        {
                            DebugLog.Write(traceCategory, () => "Other calls are still active");

                            // Works out the earliest start among the remaining calls. For example,
                            // starts of 09:00 (hung up), 09:10 and 09:05 leave 09:05 as the new
                            // oldest.
                            oldestActiveStart = activeCallStartTimes.Values.OrderBy(x => x).First();

                            DebugLog.Write(traceCategory, () => string.Format("New oldest active call: {0} ({1} UTC)", oldestActiveStart.ToLocalTime(), oldestActiveStart));
                        }
                    }
                }
                else
                {
                    DebugLog.Write(traceCategory, () => "Call is not yet active");

                    if (call.STATE != global::RenveTec.RenveTec.IDLE_STATE)
                    {
                        DebugLog.Write(traceCategory, () => string.Format("Call monitor adding new active call ID {0}", call.CALL_ID));

                        if (!activeCallStartTimes.Any())
                        {
                            DebugLog.Write(traceCategory, () => "First active call");

                            // With no other active calls, the new call's start becomes the oldest,
                            // even if it is later than the previous stored value.
                            oldestActiveStart = call.START_TIME;

                            DebugLog.Write(traceCategory, () => string.Format("Call monitor sees first active call at {0} ({1} UTC) for call ID {2}", oldestActiveStart.ToLocalTime(), oldestActiveStart, call.CALL_ID));

                            activeCallStartTimes.Add(call.CALL_ID, call.START_TIME);
                        }
                        else
                        {
                            // There are other calls still....
                            DebugLog.Write(traceCategory, () => "There are other calls still active");

                            activeCallStartTimes.Add(call.CALL_ID, call.START_TIME);
                            // A newer call leaves the minimum unchanged. For example, an active
                            // 09:05 plus a new 09:20 keeps 09:05, so the comparison below finds no
                            // change.
                            oldestActiveStart = activeCallStartTimes.Values.OrderBy(x => x).First();

                            DebugLog.Write(traceCategory, () => string.Format("Oldest active call: {0} ({1} UTC)", oldestActiveStart.ToLocalTime(), oldestActiveStart));
                        }
                    }
                }

                if (oldestActiveStart != storedOldestActiveStart)
                {
                    DebugLog.Write(traceCategory, () => "Oldest active call changed");

                    // initialLoadDone is false from SetEventWindow until ProcessIntialiseCallQueue finishes.
                    // While it is false, a change in the oldest start is neither stored in storedOldestActiveStart nor
                    // persisted.
                    if (initialLoadDone)
                    {
                        DebugLog.Write(traceCategory, () => "Store CallServer State");

                        // The in-memory values are updated before the database write, so they stay
                        // changed even if the write fails.
                        storedOldestActiveStart = oldestActiveStart;
                        Server.OLDEST_ACTIVE_START = oldestActiveStart;

                        // for efficiency however we don't write the whole FENSATIX_SERVER record
                        // just load the Server and adjust the field value.
                        try
                        {
                            // A new context is opened for each change. Only OLDEST_ACTIVE_START of
                            // the row that is found gets set before SaveChanges, and a missing row
                            // is skipped without logging.
                            using (var entities = new ExclusiveEntities(global::RenveTec.RenveTec.FensatixEntitiesAccessConnection))
                            {
                                var local_server = entities.FENSATIX_SERVER.Find(Server.FENSATIX_SERVER_ID);

                                if (local_server != null)
                                {
                                    local_server.OLDEST_ACTIVE_START = oldestActiveStart;
                                    entities.Entry(local_server).State = EntityState.Modified;

                                    entities.SaveChanges();

                                    DebugLog.Write(traceCategory, () => "Stored oldest active call");
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // A failed write is logged as info and not retried. The next change of
                            // the oldest start writes again.
                            ErrorLog.LogInfo("{0} {1} {2}", "[Server State]", "Exception :", e.Message);
                        }
                    }
                }

                // -1 means the call is on no known queue. The same marker is used for entries that
                // are missing from queueIdsByCallId.
                long queueId = -1;

                // The queue, calling user and called user are resolved onto args so the state
                // handler notified at the end sees them. A value that doesn't resolve leaves that
                // args field as it was.
                if (call.QID != null)
                {
                    var queue = Queues.GetQueue(call.QID.Value);
                    if (queue != null)
                    {
                        queueId    = queue.QUEUE_ID;
                        args.Queue = queue;
                    }
                }

                if (call.CALLING_USER != null)
                {
                    var caller = CallMonitor.ActiveUsers.GetPBXServerUser(call.CALLING_USER, Server.FENSATIX_SERVER_ID);
                    if (caller != null)
                    {
                        args.CallingUser = caller;
                    }
                }

                if (call.CALLED_USER != null)
                {
                    var callee = CallMonitor.ActiveUsers.GetPBXServerUser(call.CALLED_USER, Server.FENSATIX_SERVER_ID);
                    if (callee != null)
                    {
                        args.CalledUser = callee;
                    }
                }

                // Replayed history events update the active-call map above but skip queue
                // membership and agent state below.
                if (!args.IsHistory)
                {
                    DebugLog.Write(traceCategory, () => "StoreState Call Server");

                    lock (this)
                    {
                        long previousQueueId;

                        // queueIdsByCallId maps a call ID to the queue it was last assigned to. Comparing that
                        // queue with the current one decides whether the call is unassigned,
                        // assigned or only updated.
                        if (!queueIdsByCallId.TryGetValue(call.CALL_ID, out previousQueueId))
                        {
                            previousQueueId = -1;
                        }

                        // For example, a call that was on queue 4 and is now reported on queue 7
                        // is taken out of queue 4's ActiveCallIds and wait list, then added to
                        // queue 7's. A call with no previous entry and no current queue (both -1)
                        // changes nothing.
                        if (previousQueueId != queueId)
                        {
                            DebugLog.Write(traceCategory, () => string.Format("Call ID {0} moved from queue {1} to queue {2}", call.CALL_ID, previousQueueId, queueId));

                            if (previousQueueId != -1)
                            {
                                // Unassigning call from queue due to this call updating.
                                QueueHistory previousQueue = null;

                                DebugLog.Write(traceCategory, () => string.Format("Unassigning call ID {0} from queue {1}", call.CALL_ID, previousQueueId));

                                // The call is unassigned from the previous queue before it is
                                // assigned to the new one, so queueIdsByCallId.Add below does not meet a
                                // duplicate key.
                                queueIdsByCallId.Remove(call.CALL_ID);

                                if (queueHistories.TryGetValue(previousQueueId, out previousQueue))
                                {
                                    DebugLog.Write(traceCategory, () => string.Format("Removing call ID {0} from active queue {1}", call.CALL_ID, previousQueueId));

                                    previousQueue.State.ActiveCallIds.Remove(call.CALL_ID);
                                    // ParseQueueEventQueue recalculates the old queue's longest
                                    // wait. Its return value is not used here, because the state
                                    // is stored either way.
                                    ParseQueueEventQueue(previousQueue, args, false);

                                    DebugLog.Write(traceCategory, () => string.Format("[calls] store ActiveCallIds - remove: {0} {1}", call.CALL_ID, previousQueue.State.StartOfLongestWait));

                                    RedisAccessServer.Store(previousQueue.State);
                                }
                            }

                            if (queueId != -1)
                            {
                                // Assigning call to new queue due to this call updating.
                                if (call.STATE != global::RenveTec.RenveTec.IDLE_STATE)
                                {
                                    QueueHistory activeQueue = null;

                                    DebugLog.Write(traceCategory, () => string.Format("Assigning call ID {0} to queue {1}", call.CALL_ID, queueId));

                                    // The call is recorded in queueIdsByCallId even when the queue has no loaded
                                    // history. The call then counts as on that queue for later
                                    // events.
                                    queueIdsByCallId.Add(call.CALL_ID, queueId);

                                    if (queueHistories.TryGetValue(queueId, out activeQueue))
                                    {
                                        DebugLog.Write(traceCategory, () => string.Format("Adding call ID {0} to active queue {1}", call.CALL_ID, queueId));

                                        activeQueue.State.ActiveCallIds.Add(call.CALL_ID);

                                        // With stillInQueue true, the call's START_TIME is
                                        // recorded in the wait list if its ID is not already
                                        // there. The state is stored whether or not that changed
                                        // anything.
                                        var stateChanged = ParseQueueEventQueue(activeQueue, args, true);

                                        DebugLog.Write(traceCategory, () => string.Format("[calls] store ActiveCallIds - add: {0} {1}", call.CALL_ID, activeQueue.State.StartOfLongestWait));

                                        RedisAccessServer.Store(activeQueue.State);
                                    }
                                }
                            }
                        }
                        else if (previousQueueId != -1)
                        {
                            // The call changed, but the queue didn't.
                            QueueHistory activeQueue = null;

                            DebugLog.Write(traceCategory, () => string.Format("Call ID {0} updated on queue {1}", call.CALL_ID, previousQueueId));

                            // The queue is the same as before. The wait list is checked again with
                            // stillInQueue false, so only an idle call's entry is removed here.
                            if (queueHistories.TryGetValue(previousQueueId, out activeQueue))
                            {
                                var stateChanged = ParseQueueEventQueue(activeQueue, args, false);

                                if (call.STATE == global::RenveTec.RenveTec.IDLE_STATE)
                                {
                                    //Was on a queue but hung up.
                                    DebugLog.Write(traceCategory, () => string.Format("Call ID {0} hung up on queue {1}", call.CALL_ID, previousQueueId));

                                    queueIdsByCallId.Remove(call.CALL_ID);
                                    activeQueue.State.ActiveCallIds.Remove(call.CALL_ID);
                                    // Forced to true because ActiveCallIds changed, even when the
                                    // longest wait did not.
                                    stateChanged = true;
                                }

                                if (stateChanged)
                                {
                                    DebugLog.Write(traceCategory, () => string.Format("[calls] store ActiveCallIds : {0} {1}", call.CALL_ID, activeQueue.State.StartOfLongestWait));

                                    RedisAccessServer.Store(activeQueue.State);
                                }
                            }
                        }
                    }

                    // Set called user active call state if the call is on a queue.
                    if (queueId != -1)
                    {
                        // The called user's record is updated only for calls on a queue, and only
                        // if that user is loaded in agentsByUserId.
                        if (args.CalledUser != null)
                        {
                            // agentsByUserId is read under lock(this), like the queue maps above.
                            lock (this)
                            {
                                Agent user;

                                if (agentsByUserId.TryGetValue(args.CalledUser.FENSATIX_USER_ID, out user))
                                {
                                    // The agent record is overwritten with this call's ID and
                                    // caller details on every event for a call on a queue,
                                    // including when the call goes idle.
                                    user.State.ActiveCallId  = call.CALL_ID;
                                    user.State.CallerName    = call.CALLING_NAME;
                                    user.State.CallerNumber  = call.CALLING_NUMBER;

                                    RedisAccessServer.Store(user.State);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Any exception in the processing above is logged and swallowed, so the handler
                // below still runs.
                ErrorLog.Log(exception);
            }

            // The event delegate is read once into a local, so an unsubscribe between the null
            // check and the call cannot leave it null.
            var stateHandler = queueHistoryChanged;
            if (stateHandler != null)
            {
                DebugLog.Write(traceCategory, () => "Notifying call monitor state changed");
                stateHandler(this, args);
            }
        }

        /// <summary>
        /// Updates history.State.StartOfLongestWait from CallIdsByStartOfWait, which maps a wait
        /// start time to a call ID, and returns true only when that value changed. stillInQueue
        /// adds an entry for the call's START_TIME, and an idle call has its entry removed. For
        /// example, entries 09:00→A and 09:05→B, with A going idle, leave 09:05→B, so
        /// StartOfLongestWait moves from 09:00 to 09:05 and true is returned. With args null, only
        /// the recalculation runs.
        /// </summary>
        private bool ParseQueueEventQueue(QueueHistory history, CallEventArgs args = null, bool stillInQueue = false)
        {
            const string traceCategory = "ParseQueueEventQueue";

            DebugLog.Write(traceCategory, () => "Parsing queue call state");

            var stateChanged = false;

            if (args != null)
            {
                var call = args.Call;

                DebugLog.Write(traceCategory, () => string.Format("[call] CallId {0} state {1}", call.CALL_ID, call.STATE));
                DebugLog.Write(traceCategory, () => string.Format("[call] still in queue {0}", stillInQueue));

                if (stillInQueue)
                {
                    // if new call then add it to the waiting calls.
                    if (!history.CallIdsByStartOfWait.ContainsValue(call.CALL_ID))
                    {
                        DebugLog.Write(traceCategory, () => string.Format("[call] store CallId {0}", call.START_TIME));
                        // The entry is keyed by START_TIME through the indexer, so a second call
                        // with the same start time replaces the first call's entry instead of
                        // throwing.
                        history.CallIdsByStartOfWait[call.START_TIME] = call.CALL_ID;
                    }
                }

                // A hung-up call no longer waits, so its wait entry is removed.
                if (call.STATE == global::RenveTec.RenveTec.IDLE_STATE)
                {
                    DebugLog.Write(traceCategory, () => string.Format("[call] remove CallId {0}", call.CALL_ID));

                    var activeCalls = history.CallIdsByStartOfWait
                                               .Where(_ => _.Value == call.CALL_ID)
                                               .ToArray();

                    if (activeCalls.Any())
                    {
                        // Single throws if the same call ID appears under two start times. The
                        // ContainsValue check above keeps insertions from this method to one per
                        // call ID, and any exception would reach OnCall's catch.
                        var first = activeCalls.Single();

                        var removed = history.CallIdsByStartOfWait.Remove(first.Key);
                    }
                }
            }

            if (history.CallIdsByStartOfWait.Any())
            {
                // The key of the first enumerated entry is taken as the start of the longest wait.
                var longestWait = history.CallIdsByStartOfWait.First().Key;

                DebugLog.Write(traceCategory, () => string.Format("[call] longest wait {0}", longestWait));

                if (history.State.StartOfLongestWait != longestWait)
                {
                    DebugLog.Write(traceCategory, () => string.Format("[call] set state {0}", longestWait));

                    history.State.StartOfLongestWait = longestWait;
                    stateChanged = true;
                }
            }
            else if (history.State.StartOfLongestWait != DateTime.MinValue)
            {
                DebugLog.Write(traceCategory, () => "[call] reset state");

                // An empty wait list resets StartOfLongestWait to DateTime.MinValue, which stands
                // for no waiting call. A value already at MinValue reports no change.
                history.State.StartOfLongestWait = DateTime.MinValue;
                stateChanged = true;
            }

            DebugLog.Write(traceCategory, () => string.Format("[call] state changed {0}", stateChanged));

            return stateChanged;
        }

        /// <summary>
        /// Sets every history window to begin at the last stored oldest active start, so calls
        /// still active are replayed. If none is stored, the full history from DateTime.MinValue is
        /// requested. initialLoadDone stays false during replay so replayed calls do not persist the oldest
        /// start.
        /// </summary>
        private void SetEventWindow(object _, HistoryStartEventArgs args)
        {
            initialLoadDone = false;

            var OldestActiveStart = Server.OLDEST_ACTIVE_START ?? DateTime.MinValue;

            args.CallHistoryStartTime   = OldestActiveStart;
            args.QueueHistoryStartTime  = OldestActiveStart;
            args.AgentHistoryStartTime  = OldestActiveStart;
            args.LineHistoryStartTime   = OldestActiveStart;
        }

        /// <summary>
        /// Lookup data (queues, event types, time zones) is loaded before active queues. Monitoring
        /// begins only after that, so events can resolve their IDs. The Monitoring state is set
        /// only when pbxClient exists.
        /// </summary>
        private void ProcessIntialiseCallQueue()
        {
            try
            {
                LoadQueues();
                LoadEventTypes();
                LoadLocalTimeZones();

                LoadQueueData();

                // Without pbxClient, initialLoadDone and notReady keep their values, so
                // OnCallStart goes on refusing non-login requests.
                if (pbxClient != null)
                {
                    pbxClient.StartMonitoring();
                    var started = this.monitoringStarted;
                    if (started != null)
                    {
                        // monitoringStarted is raised after StartMonitoring returns but before
                        // initialLoadDone and notReady change.
                        started(this, new EventArgs());
                    }

                    initialLoadDone = true;
                    notReady = false;
                    this.SetServerStatus(ServerStatus.Monitoring, DateTime.UtcNow);
                }

            }
            catch (Exception e)
            {
                // A failure in any load step skips StartMonitoring and the flag changes, which
                // leaves the service not ready.
                ErrorLog.Log(e);
            }
        }

        private void OnServiceStarted(object _, EventArgs __)
        {
            // Initial loading runs through a PeriodicJob held in initialLoadJob, not inside this
            // handler.
            initialLoadJob = new PeriodicJob(this.ProcessIntialiseCallQueue, TimeSpan.Zero, true);
            initialLoadJob.Start();
        }

        /// <summary>
        /// Turns a batch of queue events into QUEUE_EVENT rows. With a known Qid every event uses
        /// that queue; otherwise each event resolves its own QID. History events go to
        /// pendingQueueEvents. Live events are added to the matching QueueHistory.NewEvents, update
        /// the queue state, and are appended to ServerCallEventLog on a task. Any exception is
        /// logged and the rest of the batch is dropped.
        /// </summary>
        private void OnQueueEvent(object _, QueueEventsEventArgs args)
        {
            try
            {
                QUEUE queue = null;
                // Defaults to time zone ID 1. The server's own entry in localTimeIdsByServerId
                // takes precedence over args.LocalTimeZone.
                long timeZoneId = 1;

                if(args.Qid >= 0)
                    queue = Queues.GetQueue(args.Qid);

                if (localTimeIdsByServerId.Count != 0 && localTimeIdsByServerId.ContainsKey(Server.FENSATIX_SERVER_ID))
                {
                    timeZoneId = localTimeIdsByServerId[Server.FENSATIX_SERVER_ID];
                }
                else if (!string.IsNullOrEmpty(args.LocalTimeZone))
                {
                    timeZoneId = localTimeIdsByTz[args.LocalTimeZone];
                }

                var newLocalQueueEvents = new List<QUEUE_EVENT>();
                // eventQueues keeps each resolved QUEUE by its ID, so the live-event loop below
                // can look up histories without resolving the queue again.
                var eventQueues = new Dictionary<long, QUEUE>();

                foreach (var eventInfo in args.Events)
                {
                    var eventQueue = queue;
                    if (eventQueue == null)
                    {
                        eventQueue = Queues.GetQueue(eventInfo.QID);
                    }
                    // An event of a queue that is not loaded is skipped; the rest of the batch is kept.
                    if (eventQueue == null)
                        continue;

                    var queueEvent = new QUEUE_EVENT();
                    queueEvent.EVENT_TIME      = eventInfo.EVENT_TIME;
                    queueEvent.LOCAL_TIME_ID   = timeZoneId;
                    queueEvent.UNIX_TIME       = UnixTime.FromDateTime(eventInfo.EVENT_TIME);
                    queueEvent.SEQUENCE_NUMBER = eventInfo.SEQUENCE_NUMBER;
                    queueEvent.EVENT_VALUE     = eventInfo.EVENT_VALUE;
                    queueEvent.QUEUE_ID        = eventQueue.QUEUE_ID;
                    eventQueues[eventQueue.QUEUE_ID] = eventQueue;
                    queueEvent.QUEUE_EVENT_TYPE_ID = queueEventTypeIds[eventInfo.EVENT_TYPE];

                    // Local-only events go only into pendingQueueEvents. They are never added to the queue history
                    // or the event log.
                    if (args.IsHistory)
                    {
                        lock(this)
                        {
                            // pendingQueueEvents is shared with other handlers, so it is changed
                            // under lock(this). The result of Add is not used.
                            var isNew = pendingQueueEvents.Add(queueEvent);
                        }
                    }
                    else
                    {
                        newLocalQueueEvents.Add(queueEvent);
                    }
                }

                if (newLocalQueueEvents.Any())
                {
                    lock (this)
                    {
                        QueueHistory history = null;

                        if (queue != null)
                        {
                            // With a single Qid, every event in the batch shares one history.
                            history = GetQueueHistory(args.Qid, queue);
                        }

                        foreach (var queueEvent in newLocalQueueEvents)
                        {
                            QueueHistory eventHistory = null;

                            if (history == null)
                            {
                                // args.Qid is passed but not used here, because the queue argument
                                // is not null.
                                eventHistory = GetQueueHistory(args.Qid, eventQueues[queueEvent.QUEUE_ID]);
                            }
                            else
                            {
                                eventHistory = history;
                            }

                            var isNew = eventHistory.NewEvents.Add(queueEvent);

                            if (queue == null)
                            {
                                // Without a fixed queue, each event updates and stores its own
                                // queue's state using that event's time.
                                SetQueueStateEventIfNewer(eventHistory, queueEvent.EVENT_TIME);

                                RedisAccessServer.Store(eventHistory.State);
                            }
                        }

                        if (queue != null)
                        {
                            // With a fixed queue, the state is updated once using the batch's
                            // args.EventTime.
                            SetQueueStateEventIfNewer(history, args.EventTime);

                            RedisAccessServer.Store(history.State);
                        }
                    }

                    // The log write is put off to a task that takes the same lock.
                    // newLocalQueueEvents is not touched after this point, so the task can read
                    // it.
                    Task.Run(() =>
                    {
                        lock (this)
                        { 
                            ServerCallEventLog.AddRange(newLocalQueueEvents);
                        }
                    });
                }
            }
            catch (Exception e)
            {
                ErrorLog.Log(e);
            }

        }

        /// <summary>
        /// Returns the cached QueueHistory for the queue, building one with BuildQueueHistory and
        /// caching it on first use. queueId is used only when queue is null. Callers in this class
        /// hold lock(this) while calling it, because queueHistories is also read in OnCall under
        /// that lock.
        /// </summary>
        private QueueHistory GetQueueHistory(long queueId, QUEUE queue = null)
        {
            // Prepare state for the current event processing so it can change based on the event,
            if (queue == null)
            {
                queue = Queues.GetQueue(queueId);
            }

            QueueHistory eventHistory = null;

            if (!queueHistories.TryGetValue(queue.QUEUE_ID, out eventHistory))
            {
                eventHistory = BuildQueueHistory(queue);
                queueHistories.Add(queue.QUEUE_ID, eventHistory);
            }

            return eventHistory;
        }

    }


}
