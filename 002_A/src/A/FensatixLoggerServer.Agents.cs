/*
 * Keeps an in-memory map of agent state objects keyed by user id, built from database rows and
 * updated from incoming event batches. LoadEventTypes and LoadAgentStatuses fill the lookup
 * dictionaries and special ids that CreateAgent and OnAgentEvents read, so they have to run before
 * agents are built or events arrive. CreateAgent seeds each agent with alarm rows and recent
 * stored events, and LoadAgents swaps in a freshly built map. Live events are routed to agents,
 * passed to LoadHistoricalData, stored to Redis and saved on a background task. History events
 * wait in pendingAgentEvents until WriteHistoryEvents removes duplicates, inserts the rest and
 * rebuilds the agents. Shared maps and the pending set are guarded by lock(this).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelbeRa;
using BrasaDex;
using BrasaDex.BusinessLogic;
using BrasaDex.DataAccess;
using System.Threading;
using System.Data;

namespace A {
    using Agent = global::RenveTec.AgentState;

    public sealed partial class FensatixLoggerServer : IDisposable {
        /// <summary>
        /// Builds an agent in the status held in loginStatusId, so LoadAgentStatuses must already
        /// have run. Every alarm row whose OBJECT_TYPE is "TH" is applied before agent.State.Period
        /// is read for the lookback window.
        /// </summary>
        Agent CreateAgent(FENSATIX_USER user) {
            Agent agent = new Agent(user, loginStatusId, "Login");
            using (BrasaDex.ExclusiveEntities db = new BrasaDex.ExclusiveEntities()) {
                foreach (BrasaDex.ALARM alarm in db.ALARM.Where(item => item.OBJECT_TYPE == "TH")) {
                    ApplyAgentAlarm(agent, alarm);
                }

                // The lookback is 1440 minutes, one day, plus the agent's period. For example, a
                // 30-minute period at 12:00 UTC reaches back to 11:30 UTC the previous day.
                var since = DateTime.UtcNow - TimeSpan.FromMinutes(1440) - agent.State.Period;

                // The query is deferred. Any, the foreach and Max each run it against the database
                // again. The ordering makes NewEvents receive events oldest first.
                var recentEvents = db.AGENT_EVENT.Where(e => (e.EVENT_TIME >= since) && e.USER_ID == user.FENSATIX_USER_ID).OrderBy(e => e.EVENT_TIME);
                // When the user has no events in the window, lastTime stays DateTime.MinValue and
                // that value goes to LoadHistoricalData.
                DateTime lastTime = DateTime.MinValue;
                if (recentEvents.Any()) {
                    foreach (AGENT_EVENT agentEvent in recentEvents) {
                        agent.NewEvents.Add(agentEvent);
                    }
                    lastTime = recentEvents.Max(e => e.EVENT_TIME);
                }

                LoadHistoricalData(agent, lastTime);
            }
            return agent;
        }
        void LoadAgents() {
            // Rebuilds the whole map. Only users with at least one QUEUE_MEMBER row flagged
            // IS_AGENT get an agent; the others are skipped.
            IEnumerable<FENSATIX_USER> users = CallMonitor.ActiveUsers.GetPBXServerUsers(Server.FENSATIX_SERVER_ID);
            Dictionary<long, Agent> agents = new Dictionary<long, Agent>();
            foreach (FENSATIX_USER user in users) {
                using (BrasaDex.ExclusiveEntities db = new BrasaDex.ExclusiveEntities()) {
                    var memberships = db.QUEUE_MEMBER.Where(m => (m.USER_ID == user.FENSATIX_USER_ID) && (m.IS_AGENT == true));

                    if (!memberships.Any()) continue;
                }

                // The new dictionary is local and not yet shared. The lock is still held while
                // CreateAgent runs.
                lock (this) {
                    Agent agent = CreateAgent(user);
                    agents.Add(user.FENSATIX_USER_ID, agent);
                }
            }
            // Swapping the reference drops any agent whose user is no longer returned. Every agent
            // that was kept has its state stored to Redis.
            lock (this) {
                agentsByUserId = agents;
                foreach (Agent agent in agents.Values) {
                    RedisAccessServer.Store(agent.State);
                }
            }
        }
        /// <summary>
        /// Converts one batch of raw events into AGENT_EVENT rows, then either queues them as
        /// history or applies them to agents right away. Any exception is logged and ends the rest
        /// of the batch.
        /// </summary>
        void OnAgentEvents(object sender, AgentEventsEventArgs args) {
            try {
                FENSATIX_USER sourceUser = null;
                QUEUE sourceQueue = null;
                // A batch-level user name, or a queue id of 0 or more, overrides the values on
                // each item. Without them, each item is resolved by its own USER_NAME and QID.
                if (!string.IsNullOrEmpty(args.UserName)) {
                    sourceUser = CallMonitor.ActiveUsers.GetPBXServerUser(args.UserName, Server.FENSATIX_SERVER_ID);
                }

                if (args.Qid >= 0) {
                    sourceQueue = Queues.GetQueue(args.Qid);
                }

                // A mapping for this server wins. If there is none, the batch's LocalTimeZone is
                // looked up, otherwise the id stays 0. An unknown zone name makes the indexer
                // throw, and the catch then drops the whole batch.
                long localTimeId = 0;
                if (localTimeIdsByServerId.Count != 0 && localTimeIdsByServerId.ContainsKey(Server.FENSATIX_SERVER_ID)) {
                    localTimeId = localTimeIdsByServerId[Server.FENSATIX_SERVER_ID];
                }
                else if (!string.IsNullOrEmpty(args.LocalTimeZone)) {
                    localTimeId = localTimeIdsByTz[args.LocalTimeZone];
                }

                List<AGENT_EVENT> liveEvents = new List<AGENT_EVENT>();
                foreach (AgentEvent item in args.Events) {
                    FENSATIX_USER eventUser = null;
                    QUEUE eventQueue = null;
                    if (sourceUser == null) {
                        eventUser = CallMonitor.ActiveUsers.GetPBXServerUser(item.USER_NAME, Server.FENSATIX_SERVER_ID);
                    }
                    else {
                        eventUser = sourceUser;
                    }

                    if (sourceQueue == null) {
                        eventQueue = Queues.GetQueue(item.QID);
                    }
                    else {
                        eventQueue = sourceQueue;
                    }
                    // An item of a queue that is not loaded is skipped; the rest of the batch is kept.
                    if (eventQueue == null) {
                        continue;
                    }

                    AGENT_EVENT agentEvent = new AGENT_EVENT();
                    agentEvent.EVENT_TIME = item.EVENT_TIME;
                    agentEvent.LOCAL_TIME_ID = localTimeId;
                    agentEvent.UNIX_TIME = UnixTime.FromDateTime(item.EVENT_TIME);
                    agentEvent.SEQUENCE_NUMBER = item.SEQUENCE_NUMBER;
                    agentEvent.QUEUE_ID = eventQueue.QUEUE_ID;
                    agentEvent.USER_ID = eventUser.FENSATIX_USER_ID;
                    // An item whose type text is not in agentEventTypeIds is logged and skipped,
                    // and the batch goes on.
                    if (agentEventTypeIds.TryGetValue(item.EVENT_TYPE, out long eventTypeId)) {
                        agentEvent.AGENT_EVENT_TYPE_ID = eventTypeId;
                    }
                    else {
                        ErrorLog.LogError("Error: Unrecognized event type: {0} ({1}, {2})", item.EVENT_TYPE, Server.ADDRESS, item.USER_NAME);
                        continue;
                    }

                    // For status changes, EVENT_VALUE holds the status id rather than the raw
                    // value. A reason text is kept only when the new status matches the one stored
                    // in idleStatusId.
                    if (agentEvent.AGENT_EVENT_TYPE_ID == statusChangeEventTypeId) {
                        // A status text missing from agentStatusIds is logged and the item
                        // skipped.
                        if (agentStatusIds.TryGetValue(item.EVENT_TEXT, out long statusId)) {
                            agentEvent.EVENT_VALUE = statusId;
                        }
                        else {
                            ErrorLog.LogError("Error: Unrecognized event text: {0} ({1}, {2})", item.EVENT_TEXT, Server.ADDRESS, item.USER_NAME);
                            continue;
                        }

                        if (agentEvent.EVENT_VALUE == idleStatusId) {
                            agentEvent.EVENT_TEXT = item.REASON;
                        }

                    }
                    else {
                        agentEvent.EVENT_VALUE = item.EVENT_VALUE;
                        agentEvent.EVENT_TEXT = item.EVENT_TEXT;
                    }

                    // History items are only collected here for WriteHistoryEvents, and never
                    // reach an agent in this handler. Live items are applied below.
                    if (args.IsHistory) {
                        lock (this) {
                            pendingAgentEvents.Add(agentEvent);
                        }
                    }
                    else {
                        liveEvents.Add(agentEvent);
                    }

                }
                // With a batch user, all live events go to one agent, and LoadHistoricalData and
                // Store run once with args.EventTime. Without one, each event is routed by USER_ID
                // and its agent is reloaded and stored after every single event.
                if (liveEvents.Any()) {
                    lock (this) {
                        Agent sourceAgent = null;
                        if (sourceUser != null) {
                            sourceAgent = GetAgent(sourceUser.FENSATIX_USER_ID, sourceUser);
                        }

                        foreach (AGENT_EVENT agentEvent in liveEvents) {
                            Agent agent = null;
                            if (sourceAgent == null) {
                                agent = GetAgent(agentEvent.USER_ID);
                            }
                            else {
                                agent = sourceAgent;
                            }

                            // GetAgent creates an agent on first use, so an event for a user
                            // missing from the map still lands in a new agent.
                            agent.NewEvents.Add(agentEvent);
                            if (sourceUser == null) {
                                LoadHistoricalData(agent, agentEvent.EVENT_TIME);
                                RedisAccessServer.Store(agent.State);
                            }

                        }
                        if (sourceUser != null) {
                            LoadHistoricalData(sourceAgent, args.EventTime);
                            RedisAccessServer.Store(sourceAgent.State);
                        }
                    }
                    // The save runs on a thread-pool task after the lock is released, so the
                    // handler does not wait for the database.
                    AgentEventSave closure = new AgentEventSave { agentEvents = liveEvents, owner = this };
                    Task.Run(new Action(closure.SaveAndForward));
                }
            }
            catch (Exception ex) {
                ErrorLog.Log(ex);
            }
        }
        /// <summary>
        /// Callers must hold lock(this) because this method may add to agentsByUserId. When no user
        /// is given, it is taken from CallMonitor.ActiveUsers.tr(userId). That user is only used if
        /// the agent does not exist yet.
        /// </summary>
        Agent GetAgent(long userId, FENSATIX_USER user = null) {
            Agent agent = null;
            if (user == null) {
                user = CallMonitor.ActiveUsers.tr(userId);
            }

            if (!agentsByUserId.TryGetValue(userId, out agent)) {
                agent = CreateAgent(user);
                agentsByUserId.Add(userId, agent);
            }

            return agent;
        }
        /// <summary>
        /// Takes a snapshot of pendingAgentEvents and clears it inside the lock, so new history
        /// events can keep arriving while the database writes run. An empty set logs and returns at
        /// once.
        /// </summary>
        void WriteHistoryEvents() {
            HashSet<AGENT_EVENT> pending;
            lock (this) {
                if (pendingAgentEvents.Any()) {
                    ErrorLog.LogInfo("Writing {0} Call History events as of {1} UTC ({2})", pendingAgentEvents.Count, DateTime.UtcNow, Server.ADDRESS);
                    pending = new HashSet<AGENT_EVENT>(pendingAgentEvents);
                    pendingAgentEvents.Clear();
                }
                else {
                    ErrorLog.LogInfo("Writing no Call History events as of {0} UTC ({1})", DateTime.UtcNow, Server.ADDRESS);
                    return;
                }
            }

            // The earliest pending time limits the query to stored rows of this server's users
            // from that moment on.
            DateTime earliest = pending.Min(e => e.EVENT_TIME);
            List<AGENT_EVENT> stored;
            using (BrasaDex.ExclusiveEntities db = new BrasaDex.ExclusiveEntities()) {
                stored = db.AGENT_EVENT.Where(e => e.EVENT_TIME >= earliest && e.FENSATIX_USER.FENSATIX_SERVER_ID == Server.FENSATIX_SERVER_ID).ToList();
            }

            var added = new HashSet<AGENT_EVENT>();
            foreach (var agentEvent in pending) {
                // Two events count as duplicates when user, event time and sequence number all
                // match. Each pending event is checked against the whole stored list.
                Func<AGENT_EVENT, bool> matches = existing => existing.USER_ID == agentEvent.USER_ID && existing.EVENT_TIME == agentEvent.EVENT_TIME && existing.SEQUENCE_NUMBER == agentEvent.SEQUENCE_NUMBER;
                if (!stored.Where(matches).Any()) {
                    added.Add(agentEvent);
                }
            }

            // When every pending event already exists, nothing is written and the agents are not
            // reloaded.
            if (!added.Any()) return;

            // Rows are inserted in chunks of 100, each with its own context and SaveChanges. For
            // example, 250 events are written as 0–99, 100–199 and 200–249. Afterwards start
            // equals the count that was written, and that count is logged.
            var batch = added.ToArray();
            int start = 0;
            for (int count = batch.Length; start < count; ) {
                var end = Math.Min(start + 100, count);
                using (BrasaDex.ExclusiveEntities db = new BrasaDex.ExclusiveEntities()) {
                    for (int index = start; index < end; index++) {
                        db.AGENT_EVENT.Add(batch[index]);
                    }

                    db.SaveChanges();
                }
                start = end;
                Thread.Yield();
            }

            ErrorLog.LogInfo("Writing {0} Call History events as of {1} UTC ({2})", start, DateTime.UtcNow, Server.ADDRESS);
            // Rebuilds every agent so that CreateAgent picks up the newly stored events.
            LoadAgents();
        }
        /// <summary>
        /// Maps each type description to its id. A duplicate description makes Add throw. A special
        /// id whose description is missing keeps whatever value it had before.
        /// </summary>
        void LoadEventTypes() {
            agentEventTypeIds = new Dictionary<string, long>();
            using (BrasaDex.ExclusiveEntities db = new BrasaDex.ExclusiveEntities()) {
                foreach (AGENT_EVENT_TYPE eventType in db.AGENT_EVENT_TYPE) {
                    agentEventTypeIds.Add(eventType.DESCRIPTION, eventType.AGENT_EVENT_TYPE_ID);
                    if (eventType.DESCRIPTION == "Status Change") {
                        statusChangeEventTypeId = eventType.AGENT_EVENT_TYPE_ID;
                        continue;
                    }
                    else if (eventType.DESCRIPTION == "Call Ended") {
                        callEndedEventTypeId = eventType.AGENT_EVENT_TYPE_ID;
                        continue;
                    }
                    else if (eventType.DESCRIPTION == "Call Abandoned") {
                        callAbandonedEventTypeId = eventType.AGENT_EVENT_TYPE_ID;
                        continue;
                    }
                    else if (eventType.DESCRIPTION == "Call Answered") {
                        callAnsweredEventTypeId = eventType.AGENT_EVENT_TYPE_ID;
                        continue;
                    }
                    else if (eventType.DESCRIPTION == "Call Transferred In") {
                        callTransferredInEventTypeId = eventType.AGENT_EVENT_TYPE_ID;
                        continue;
                    }
                    else if (eventType.DESCRIPTION == "Call Transferred Out") {
                        callTransferredOutEventTypeId = eventType.AGENT_EVENT_TYPE_ID;
                        continue;
                    }
                    else if (eventType.DESCRIPTION == "Automatic Recording") {
                        automaticRecordingEventTypeId = eventType.AGENT_EVENT_TYPE_ID;
                        continue;
                    }
                }
            }
        }
        /// <summary>
        /// Fills both directions of the status mapping. A duplicate description or id makes Add
        /// throw. idleStatusId decides in OnAgentEvents whether a status change keeps its reason
        /// text.
        /// </summary>
        void LoadAgentStatuses() {
            agentStatusIds = new Dictionary<string, long>();
            agentStatusNames = new Dictionary<long, string>();
            using (BrasaDex.ExclusiveEntities db = new BrasaDex.ExclusiveEntities()) {
                foreach (AGENT_STATUS status in db.AGENT_STATUS) {
                    agentStatusIds.Add(status.DESCRIPTION, status.AGENT_STATUS_ID);
                    agentStatusNames.Add(status.AGENT_STATUS_ID, status.DESCRIPTION);
                    if (status.DESCRIPTION == "Login") {
                        loginStatusId = status.AGENT_STATUS_ID;
                    }
                    else if (status.DESCRIPTION == "Logout") {
                        logoutStatusId = status.AGENT_STATUS_ID;
                    }
                    else if (status.DESCRIPTION == "Courtesy 6") {
                        courtesy6StatusId = status.AGENT_STATUS_ID;
                    }
                    else if (status.DESCRIPTION == "Idle") {
                        idleStatusId = status.AGENT_STATUS_ID;
                    }
                    else if (status.DESCRIPTION == "Ready") {
                        readyStatusId = status.AGENT_STATUS_ID;
                    }
                }
            }
        }
    }
}
