/*
 * Keeps in-memory agent and queue monitoring state in step with database reference tables and
 * alarm settings, and pushes each changed state object to RedisAccessServer. The Load methods read
 * tables through ExclusiveEntities into dictionaries that later code uses to turn descriptions and
 * time zone names into ids. The server time zone map is also published to
 * Globals.FensatixTimeZones. The public Cache and Modify methods take lock(this), rebuild or
 * update entries in agentsByUserId and queueHistories, and store the result, except ModifyAlarm,
 * which raises ServerStatusChanged after releasing the lock. LoadHistoricalData folds an agent's
 * new events into its counters, histories, status and queue membership, then drops anything older
 * than the agent's Period and recomputes occupancy and the averages.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BrasaDex;
using BrasaDex.DataAccess;
using BrasaDex.Objects;
using MelbeRa;

namespace A
{
    using Agent = global::RenveTec.AgentState;

    public sealed partial class FensatixLoggerServer : IDisposable
    {
        /// <summary>
        /// Get-only auto-property, so it can be assigned only from a constructor or initializer of
        /// this class.
        /// </summary>
        internal string Name
        {
            get;
        }

        //
        // Run through each queue event type record and map its description to its id.
        //
        private void LoadQueueEventTypes()
        {
            // A new map replaces the previous one on each call. Dictionary.Add throws
            // ArgumentException if two records share a description, so descriptions must be unique
            // in the table.
            this.queueEventTypeIds = new Dictionary<string, long>();

            using (var entities = new ExclusiveEntities())
            {
                foreach (var eventType in entities.QUEUE_EVENT_TYPE)
                {
                    this.queueEventTypeIds.Add(eventType.DESCRIPTION, eventType.QUEUE_EVENT_TYPE_ID);

                    // Every record goes into the map above, and a record whose description matches
                    // one of the fixed strings also has its id copied into the matching field. A
                    // record that matches none of them is only in the map.
                    if (eventType.DESCRIPTION == EncodedStrings.Get(17513))
                    {
                        this.hs = eventType.QUEUE_EVENT_TYPE_ID;
                    }
                    else if (eventType.DESCRIPTION == EncodedStrings.Get(17316))
                    {
                        this.ht = eventType.QUEUE_EVENT_TYPE_ID;
                    }
                    else if (eventType.DESCRIPTION == EncodedStrings.Get(17522))
                    {
                        this.hu = eventType.QUEUE_EVENT_TYPE_ID;
                    }
                    else if (eventType.DESCRIPTION == EncodedStrings.Get(17531))
                    {
                        this.hv = eventType.QUEUE_EVENT_TYPE_ID;
                    }
                    else if (eventType.DESCRIPTION == EncodedStrings.Get(17540))
                    {
                        this.hw = eventType.QUEUE_EVENT_TYPE_ID;
                    }
                    else if (eventType.DESCRIPTION == EncodedStrings.Get(17549))
                    {
                        this.hx = eventType.QUEUE_EVENT_TYPE_ID;
                    }
                    else if (eventType.DESCRIPTION == EncodedStrings.Get(17336))
                    {
                        this.hy = eventType.QUEUE_EVENT_TYPE_ID;
                    }
                    else if (eventType.DESCRIPTION == EncodedStrings.Get(17558))
                    {
                        this.hz = eventType.QUEUE_EVENT_TYPE_ID;
                    }
                    else if (eventType.DESCRIPTION == EncodedStrings.Get(17567))
                    {
                        this.ia = eventType.QUEUE_EVENT_TYPE_ID;
                    }
                    else if (eventType.DESCRIPTION == EncodedStrings.Get(17576))
                    {
                        this.ib = eventType.QUEUE_EVENT_TYPE_ID;
                    }
                    else if (eventType.DESCRIPTION == EncodedStrings.Get(17585))
                    {
                        this.ic = eventType.QUEUE_EVENT_TYPE_ID;
                    }
                    else if (eventType.DESCRIPTION == EncodedStrings.Get(17590))
                    {
                        this.id = eventType.QUEUE_EVENT_TYPE_ID;
                    }
                    else if (eventType.DESCRIPTION == EncodedStrings.Get(17599))
                    {
                        this.ie = eventType.QUEUE_EVENT_TYPE_ID;
                    }
                    else if (eventType.DESCRIPTION == EncodedStrings.Get(17608))
                    {
                        this.ig = eventType.QUEUE_EVENT_TYPE_ID;
                    }
                    else if (eventType.DESCRIPTION == EncodedStrings.Get(17613))
                    {
                        this.ih = eventType.QUEUE_EVENT_TYPE_ID;
                    }
                    else if (eventType.DESCRIPTION == EncodedStrings.Get(17622))
                    {
                        this.ii = eventType.QUEUE_EVENT_TYPE_ID;
                    }
                    else if (eventType.DESCRIPTION == EncodedStrings.Get(17343))
                    {
                        this.ij = eventType.QUEUE_EVENT_TYPE_ID;
                    }
                    else if (eventType.DESCRIPTION != EncodedStrings.Get(30153))
                    {
                        if (eventType.DESCRIPTION == EncodedStrings.Get(17352))
                        {
                            this.ik = eventType.QUEUE_EVENT_TYPE_ID;
                        }
                        else if (eventType.DESCRIPTION == EncodedStrings.Get(17631))
                        {
                            this.il = eventType.QUEUE_EVENT_TYPE_ID;
                        }
                    }
                }
            }
        }

        //
        // Run through each time zone record and populate the name-to-id maps.
        //
        private void LoadLocalTimeZones()
        {
            // Both maps are rebuilt from scratch, so a name removed from the table disappears from
            // the lookups after the next call.
            this.localTimeIdsByTz = new Dictionary<string, long>();
            this.localTimeIdsByIanaTz = new Dictionary<string, long>();

            using (var entities = new ExclusiveEntities())
            {
                foreach (var localTime in entities.LOCAL_TIME)
                {
                    // Unlike the queue event type load, duplicates do not throw here: the first
                    // record seen for a name keeps its id. For example, rows with the same TZ and
                    // ids 4 then 9 leave that TZ mapped to 4.
                    if (!this.localTimeIdsByTz.ContainsKey(localTime.TZ))
                    {
                        this.localTimeIdsByTz.Add(localTime.TZ, localTime.LOCAL_TIME_ID);
                    }

                    // The IANA map is filled independently, so one record can win for its TZ name
                    // and another for its IANA name.
                    if (!this.localTimeIdsByIanaTz.ContainsKey(localTime.IANA_TZ))
                    {
                        this.localTimeIdsByIanaTz.Add(localTime.IANA_TZ, localTime.LOCAL_TIME_ID);
                    }
                }
            }
        }

        //
        // Run through each server record and populate the server-to-timezone map
        //
        private void LoadServerTimeZones()
        {
            // A new map is built on each call, and a server id already added is skipped, so the
            // first record for an id wins.
            localTimeIdsByServerId = new Dictionary<long, long>();

            Dictionary<long, LOCAL_TIME> serverTzId = new Dictionary<long, LOCAL_TIME>();
            using (var entities = new ExclusiveEntities())
            {
                foreach (var server in entities.FENSATIX_SERVER)
                {
                    if (!localTimeIdsByServerId.ContainsKey(server.FENSATIX_SERVER_ID))
                    {
                        localTimeIdsByServerId.Add(server.FENSATIX_SERVER_ID, server.LOCAL_TIME_ID);

                        // One extra query runs per new server. FirstOrDefault yields null when no
                        // LOCAL_TIME row has that id, and that null is what goes into serverTzId
                        // for the server.
                        LOCAL_TIME localTime = entities.LOCAL_TIME.Where(m => m.LOCAL_TIME_ID == server.LOCAL_TIME_ID).FirstOrDefault();
                        serverTzId.Add(server.FENSATIX_SERVER_ID, localTime);
                    }
                }
            }
            // The whole map is replaced in one assignment, so readers of Globals.FensatixTimeZones see either the old
            // map or the new one.
            global::RenveTec.Globals.FensatixTimeZones = serverTzId;
        }

        /// <summary>
        /// Copies the thresholds and active flag of a server-level alarm into serverState, then
        /// notifies ServerStatusChanged with a snapshot of that state.
        /// </summary>
        public void ModifyAlarm(ALARM alarm)
        {
            ServerStateEventArgs job = null;

            // The thresholds are updated under the lock, but the resulting job is handed off after
            // the lock is released. The job captures serverState as it is at that moment.
            lock (this)
            {
                // Alarms whose field name matches neither key leave serverState unchanged and queue no job.
                if (alarm.FIELD_NAME == EncodedStrings.Get(30160))
                {
                    serverState.BaseFeatureKeyAlarmIsEnabled = alarm.IS_ACTIVE;
                    serverState.BaseFeatureKeyThresholdLower = alarm.THRESHOLD_LOWER;
                    serverState.BaseFeatureKeyThresholdUpper = alarm.THRESHOLD_UPPER;
                    job = new ServerStateEventArgs(serverState);
                }
                else if (alarm.FIELD_NAME == EncodedStrings.Get(30189))
                {
                    serverState.ACDFeatureKeyAlarmIsEnabled = alarm.IS_ACTIVE;
                    serverState.ACDFeatureKeyThresholdLower = alarm.THRESHOLD_LOWER;
                    serverState.ACDFeatureKeyThresholdUpper = alarm.THRESHOLD_UPPER;
                    job = new ServerStateEventArgs(serverState);
                }
            }

            if (job != null)
            {
                this.ServerStatusChanged(job);
            }
        }

        /// <summary>
        /// Rebuilds the cached agent for a user from scratch. Any existing entry is removed first,
        /// because Dictionary.Add throws on a duplicate key. CreateAgent then builds a fresh agent,
        /// so counters and histories held by the old entry are dropped, not merged.
        /// </summary>
        public void CacheAgentProbe(FENSATIX_USER user)
        {
            Agent agent;

            lock (this)
            {
                if (agentsByUserId.TryGetValue(user.FENSATIX_USER_ID, out agent))
                {
                    agentsByUserId.Remove(user.FENSATIX_USER_ID);
                }

                agent = this.CreateAgent(user);
                agentsByUserId.Add(user.FENSATIX_USER_ID, agent);
                // The store happens inside the lock, so the stored state is the one now held in
                // agentsByUserId.
                RedisAccessServer.Store(agent.State);
            }
        }

        /// <summary>
        /// The alarm is applied to every cached agent, whichever object the alarm names, and each
        /// agent's state is stored again. With no cached agents, nothing is stored.
        /// </summary>
        public void ModifyAgentAlarm(ALARM alarm)
        {
            lock (this)
            {
                foreach (var agent in agentsByUserId.Values)
                {
                    this.ApplyAgentAlarm(agent, alarm);
                    RedisAccessServer.Store(agent.State);
                }
            }
        }

        /// <summary>
        /// Maps the alarm's field name to one of seven agent metrics and copies the alarm's lower
        /// and upper thresholds and active flag into that metric's fields on the agent state.
        /// </summary>
        private void ApplyAgentAlarm(Agent agent, ALARM alarm)
        {
            var fieldName = alarm.FIELD_NAME;
            // A null field name is skipped here, because TryGetValue below throws
            // ArgumentNullException on a null key.
            if (fieldName != null)
            {
                int index;
                // The name-to-index table is built on first use and reused after that. Lookups use
                // the default string comparer, so names must match exactly, including case.
                if (AlarmFieldIndexes.AgentFields == null)
                {
                    var fieldIndexes = new Dictionary<string, int>(7)
                    {
                        {
                            EncodedStrings.Get(30216),
                            0
                        },
                        {
                            EncodedStrings.Get(30253),
                            1
                        },
                        {
                            EncodedStrings.Get(30280),
                            2
                        },
                        {
                            EncodedStrings.Get(30303),
                            3
                        },
                        {
                            EncodedStrings.Get(30328),
                            4
                        },
                        {
                            EncodedStrings.Get(30367),
                            5
                        },
                        {
                            EncodedStrings.Get(30386),
                            6
                        }
                    };
                    AlarmFieldIndexes.AgentFields = fieldIndexes;
                }

                // A field name not in the table leaves the agent state unchanged.
                if (AlarmFieldIndexes.AgentFields.TryGetValue(fieldName, out index))
                {
                    switch (index)
                    {
                        case 0:
                            agent.State.AverageServiceTimeLower = alarm.THRESHOLD_LOWER;
                            agent.State.AverageServiceTimeUpper = alarm.THRESHOLD_UPPER;
                            agent.State.AverageServiceTimeIsActive = alarm.IS_ACTIVE;
                            break;
                        case 1:
                            agent.State.CallsServicedLower = alarm.THRESHOLD_LOWER;
                            agent.State.CallsServicedUpper = alarm.THRESHOLD_UPPER;
                            agent.State.CallsServicedIsActive = alarm.IS_ACTIVE;
                            break;
                        case 2:
                            agent.State.CallsMissedLower = alarm.THRESHOLD_LOWER;
                            agent.State.CallsMissedUpper = alarm.THRESHOLD_UPPER;
                            agent.State.CallsMissedIsActive = alarm.IS_ACTIVE;
                            break;
                        case 3:
                            agent.State.TimeInStatusLower = alarm.THRESHOLD_LOWER;
                            agent.State.TimeInStatusUpper = alarm.THRESHOLD_UPPER;
                            agent.State.TimeInStatusIsActive = alarm.IS_ACTIVE;
                            break;
                        case 4:
                            agent.State.AverageTimeToAnswerLower = alarm.THRESHOLD_LOWER;
                            agent.State.AverageTimeToAnswerUpper = alarm.THRESHOLD_UPPER;
                            agent.State.AverageTimeToAnswerIsActive = alarm.IS_ACTIVE;
                            break;
                        case 5:
                            agent.State.OccupancyLower = alarm.THRESHOLD_LOWER;
                            agent.State.OccupancyUpper = alarm.THRESHOLD_UPPER;
                            agent.State.OccupancyIsActive = alarm.IS_ACTIVE;
                            break;
                        case 6:
                            agent.State.TimeOfCallLower = alarm.THRESHOLD_LOWER;
                            agent.State.TimeOfCallUpper = alarm.THRESHOLD_UPPER;
                            agent.State.TimeOfCallIsActive = alarm.IS_ACTIVE;
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Folds the agent's NewEvents into its state, expires events and occupied time older than
        /// the agent's Period, and recomputes Occupancy and the three averages. Queue states
        /// touched by status changes are stored to RedisAccessServer, but the agent state itself is
        /// not stored here.
        /// </summary>
        private void LoadHistoricalData(Agent agent, DateTime time)
        {
            var closure = new FensatixLoggerServer.AgentEventCutoff();
            // DateTime.MinValue means no time was supplied, and UpdateTime keeps its previous
            // value.
            if (time != DateTime.MinValue)
            {
                agent.State.UpdateTime = time;
            }

            // Everything before the cutoff falls outside the rolling window. For example, with a
            // Period of one hour and a current time of 12:00 UTC, the cutoff is 11:00.
            closure.cutoff = DateTime.UtcNow.Subtract(agent.State.Period);
            // A set is used so each queue touched by several events in this batch is stored only
            // once, after the loop.
            var changedQueues = new HashSet<QueueHistory>();
            foreach (var agentEvent in agent.NewEvents)
            {
                // Counter events add their EVENT_VALUE to a running total. History events are kept
                // whole so their values can be averaged and later removed when they expire.
                if (agentEvent.AGENT_EVENT_TYPE_ID == callAbandonedEventTypeId)
                {
                    agent.State.CallsServiced += agentEvent.EVENT_VALUE;
                }
                else if (agentEvent.AGENT_EVENT_TYPE_ID == callEndedEventTypeId)
                {
                    agent.State.CallsMissed += agentEvent.EVENT_VALUE;
                }
                else if (agentEvent.AGENT_EVENT_TYPE_ID == callTransferredInEventTypeId)
                {
                    agent.ServiceTimeHistory.Add(agentEvent);
                }
                else if (agentEvent.AGENT_EVENT_TYPE_ID == callTransferredOutEventTypeId)
                {
                    agent.TimeToAnswerHistory.Add(agentEvent);
                }
                else if (agentEvent.AGENT_EVENT_TYPE_ID == automaticRecordingEventTypeId)
                {
                    agent.HoldTimeHistory.Add(agentEvent);
                }
                else if (agentEvent.AGENT_EVENT_TYPE_ID == callAnsweredEventTypeId)
                {
                    // The station comes from the text of an event of type callAnsweredEventTypeId,
                    // and the latest such event wins.
                    agent.State.STATION = agentEvent.EVENT_TEXT;
                }
                else if (agentEvent.AGENT_EVENT_TYPE_ID == statusChangeEventTypeId)
                {
                    // statusId is the agent's overall status before this event. The checks below
                    // compare the new value against it, and StatusID is only updated further down.
                    var eventValue = agentEvent.EVENT_VALUE;
                    var statusId = agent.StatusID;
                    if (eventValue == courtesy6StatusId)
                    {
                        // TimeOfCall keeps the first courtesy6StatusId time. It is reset to MinValue only when
                        // the status moves to readyStatusId from another status, just below.
                        if (agent.State.TimeOfCall == DateTime.MinValue)
                        {
                            agent.State.TimeOfCall = agentEvent.EVENT_TIME;
                        }
                    }

                    // Call details are cleared only on the transition into readyStatusId. A repeated readyStatusId event
                    // for an agent already in readyStatusId leaves them unchanged.
                    if (eventValue == readyStatusId && eventValue != statusId)
                    {
                        agent.State.ActiveCallId = string.Empty;
                        agent.State.CallerName = string.Empty;
                        agent.State.CallerNumber = string.Empty;
                        agent.State.TimeOfCall = DateTime.MinValue;
                    }

                    if (eventValue == idleStatusId)
                    {
                        if (agentEvent.EVENT_TEXT != null)
                        {
                            agent.State.BUSY_REASON = agentEvent.EVENT_TEXT;
                        }
                    }

                    // Only the first courtesy6StatusId event opens an interval. Later courtesy6StatusId events are ignored until
                    // the interval is closed, so the interval runs from the earliest one.
                    if (eventValue == courtesy6StatusId)
                    {
                        if (agent.LastOccupiedEvent == null)
                        {
                            agent.LastOccupiedEvent = agentEvent;
                        }
                    }

                    // Leaving the readyStatusId status closes the occupied interval that started at the first
                    // courtesy6StatusId event. Intervals of zero or negative length are not stored, but the open
                    // marker is still cleared.
                    if (statusId == readyStatusId && eventValue != readyStatusId)
                    {
                        if (agent.LastOccupiedEvent != null)
                        {
                            var occupiedLength = agentEvent.EVENT_TIME - agent.LastOccupiedEvent.EVENT_TIME;
                            var ticks = occupiedLength.Ticks;
                            if (ticks > 0L)
                            {
                                agent.OccupiedIntervals[agent.LastOccupiedEvent.EVENT_TIME] = occupiedLength;
                            }

                            agent.LastOccupiedEvent = null;
                        }
                    }

                    // The indexer throws KeyNotFoundException if an event names a queue that has
                    // no entry in queueHistories.
                    QueueHistory queueHistory = queueHistories[agentEvent.QUEUE_ID];
                    long queueStatusId;
                    // A queue with no recorded status for this agent is treated as loginStatusId, so the
                    // first event on that queue counts as a transition from loginStatusId.
                    if (!agent.StatusIdByQueueID.TryGetValue(agentEvent.QUEUE_ID, out queueStatusId))
                    {
                        queueStatusId = loginStatusId;
                    }

                    // On a real change for this queue, the branch for the old status runs first
                    // and then the branch for the new status. For example, moving from
                    // idleStatusId to courtesy6StatusId removes the user name from AgentsBusy and
                    // adds it to AgentsOnCall. A repeated status on the same queue changes no set
                    // and does not mark the queue as changed.
                    if (eventValue != queueStatusId)
                    {
                        if (queueStatusId == loginStatusId)
                        {
                            queueHistory.State.AgentsLoggedIn.Add(agent.State.USER_NAME);
                        }
                        else if (queueStatusId == logoutStatusId)
                        {
                            queueHistory.State.AgentsAvailable.Remove(agent.State.USER_NAME);
                        }
                        else if (queueStatusId == idleStatusId)
                        {
                            queueHistory.State.AgentsBusy.Remove(agent.State.USER_NAME);
                        }
                        else if (queueStatusId == courtesy6StatusId)
                        {
                            queueHistory.State.AgentsOnCall.Remove(agent.State.USER_NAME);
                        }
                        else if (queueStatusId == readyStatusId)
                        {
                            queueHistory.State.AgentsInWrapUp.Remove(agent.State.USER_NAME);
                        }

                        if (eventValue == loginStatusId)
                        {
                            queueHistory.State.AgentsLoggedIn.Remove(agent.State.USER_NAME);
                        }
                        else if (eventValue == logoutStatusId)
                        {
                            queueHistory.State.AgentsAvailable.Add(agent.State.USER_NAME);
                        }
                        else if (eventValue == idleStatusId)
                        {
                            queueHistory.State.AgentsBusy.Add(agent.State.USER_NAME);
                        }
                        else if (eventValue == courtesy6StatusId)
                        {
                            queueHistory.State.AgentsOnCall.Add(agent.State.USER_NAME);
                        }
                        else if (eventValue == readyStatusId)
                        {
                            queueHistory.State.AgentsInWrapUp.Add(agent.State.USER_NAME);
                        }

                        // Only queues whose sets were modified are queued for storing.
                        changedQueues.Add(queueHistory);
                    }

                    // A loginStatusId event drops the agent from that queue. The overall status falls back to
                    // loginStatusId only once no logged-in queues remain, so an agent still in other queues
                    // keeps its current status.
                    if (eventValue == loginStatusId)
                    {
                        // Removing from a set that does not hold the value is harmless, so a
                        // loginStatusId event on a queue the agent never served still runs these
                        // lines.
                        agent.QueuesServed.Remove(agentEvent.QUEUE_ID);
                        agent.State.QueuesLoggedIn.Remove(queueHistory.State.DESCRIPTION);
                        if (!agent.State.QueuesLoggedIn.Any())
                        {
                            if (agent.StatusID != loginStatusId)
                            {
                                agent.StatusID = loginStatusId;
                                agent.State.STATUS = agentStatusNames[loginStatusId];
                                agent.State.TimeOfStatus = agentEvent.EVENT_TIME;
                            }
                        }
                    }
                    else
                    {
                        // The first non-login event on a queue adds it to both served lists, and
                        // later events on the same queue skip this.
                        if (!agent.QueuesServed.Contains(agentEvent.QUEUE_ID))
                        {
                            agent.State.QueuesLoggedIn.Add(queueHistory.State.DESCRIPTION);
                            agent.QueuesServed.Add(agentEvent.QUEUE_ID);
                        }

                        // TimeOfStatus is set only when the overall status actually changes, so
                        // repeated events with the same status keep the earlier time.
                        if (agent.StatusID != eventValue)
                        {
                            agent.StatusID = eventValue;
                            // The indexer throws if agentStatusNames has no label for the event value.
                            agent.State.STATUS = agentStatusNames[eventValue];
                            agent.State.TimeOfStatus = agentEvent.EVENT_TIME;
                        }
                    }

                    // The per-queue status is recorded after the transitions, so the next event on
                    // this queue is compared against it.
                    agent.StatusIdByQueueID[agentEvent.QUEUE_ID] = eventValue;
                }

                // Every event, whatever its type, is kept in ProcessedEvents so the expiry pass
                // below can reverse its contribution.
                agent.ProcessedEvents.Add(agentEvent);
            }

            // NewEvents is emptied so a later call processes only events added after this one.
            agent.NewEvents.Clear();
            foreach (var changedQueue in changedQueues)
            {
                RedisAccessServer.Store(changedQueue.State);
            }

            // The events that closure.IsBeforeCutoff selects are copied into a list first, because
            // ProcessedEvents is modified inside the loop and enumerating it while removing would
            // throw.
            var expiredEvents = agent.ProcessedEvents.Where(new Func<AGENT_EVENT, bool>(closure.IsBeforeCutoff)).ToList();
            foreach (var expiredEvent in expiredEvents)
            {
                // Each expired event undoes exactly what the first loop did for its type. For
                // example, an event that added 3 to CallsServiced subtracts 3 here.
                if (expiredEvent.AGENT_EVENT_TYPE_ID == callAbandonedEventTypeId)
                {
                    agent.State.CallsServiced -= expiredEvent.EVENT_VALUE;
                }
                else if (expiredEvent.AGENT_EVENT_TYPE_ID == callEndedEventTypeId)
                {
                    agent.State.CallsMissed -= expiredEvent.EVENT_VALUE;
                }
                else if (expiredEvent.AGENT_EVENT_TYPE_ID == callTransferredInEventTypeId)
                {
                    agent.ServiceTimeHistory.Remove(expiredEvent);
                }
                else if (expiredEvent.AGENT_EVENT_TYPE_ID == callTransferredOutEventTypeId)
                {
                    agent.TimeToAnswerHistory.Remove(expiredEvent);
                }
                else if (expiredEvent.AGENT_EVENT_TYPE_ID == automaticRecordingEventTypeId)
                {
                    agent.HoldTimeHistory.Remove(expiredEvent);
                }

                agent.ProcessedEvents.Remove(expiredEvent);
            }

            // An interval that is still open is recorded up to now, keyed by its start time. Later
            // calls overwrite the same key with a longer length, so the open interval grows in
            // place rather than being added twice.
            if (agent.LastOccupiedEvent != null)
            {
                var occupiedLength = DateTime.UtcNow - agent.LastOccupiedEvent.EVENT_TIME;
                var ticks = occupiedLength.Ticks;
                if (ticks > 0L)
                {
                    agent.OccupiedIntervals[agent.LastOccupiedEvent.EVENT_TIME] = occupiedLength;
                }
            }

            // The sorted copy gives start-time order and lets the loop remove and add keys in
            // OccupiedIntervals without disturbing the enumeration.
            var sortedIntervals = new SortedDictionary<DateTime, TimeSpan>(agent.OccupiedIntervals);
            foreach (var interval in sortedIntervals)
            {
                // Because keys are in ascending order, the first interval starting at or after the
                // cutoff means every later one does too.
                if (interval.Key >= closure.cutoff)
                {
                    break;
                }

                agent.OccupiedIntervals.Remove(interval.Key);
                var intervalEnd = interval.Key.Add(interval.Value);
                // An interval that straddles the cutoff is kept only from the cutoff on. For
                // example, with a cutoff of 11:00, an interval starting 10:50 and lasting 15
                // minutes ends at 11:05, so it is replaced by one keyed 11:00 lasting 5 minutes.
                // The new key is not revisited, because the loop runs over the copy.
                if (!(intervalEnd <= closure.cutoff))
                {
                    var remainingLength = intervalEnd.Subtract(closure.cutoff);
                    var remainingTicks = remainingLength.Ticks;
                    if (remainingTicks > 0L)
                    {
                        agent.OccupiedIntervals[closure.cutoff] = remainingLength;
                    }
                }
            }

            var occupiedIntervals = agent.OccupiedIntervals;
            // The selector delegates are created once and cached in fields, so later calls reuse
            // them.
            if (intervalSecondsSelector == null)
            {
                intervalSecondsSelector = new Func<KeyValuePair<DateTime, TimeSpan>, double>(FensatixLoggerServer.IntervalSeconds);
            }

            // Occupancy is the occupied share of the window as a whole percent, truncated by the
            // cast. For example, 900 occupied seconds in a 3600-second Period gives 25.
            var occupiedTotal = occupiedIntervals.Sum(intervalSecondsSelector);
            agent.State.Occupancy = (long) ((occupiedTotal * 100.0) / agent.State.Period.TotalSeconds);
            // Enumerable.Average throws InvalidOperationException on an empty sequence, so each
            // average falls back to 0 when its history is empty. The cast to long truncates the
            // fractional part.
            if (agent.TimeToAnswerHistory.Any())
            {
                if (timeToAnswerSelector == null)
                {
                    timeToAnswerSelector = new Func<AGENT_EVENT, long>(TimeToAnswerValue);
                }

                agent.State.AverageTimeToAnswer = (long) agent.TimeToAnswerHistory.Average(timeToAnswerSelector);
            }
            else
            {
                agent.State.AverageTimeToAnswer = 0L;
            }

            if (agent.ServiceTimeHistory.Any())
            {
                if (serviceTimeSelector == null)
                {
                    serviceTimeSelector = new Func<AGENT_EVENT, long>(FensatixLoggerServer.ServiceTimeValue);
                }

                agent.State.AverageServiceTime = (long) agent.ServiceTimeHistory.Average(serviceTimeSelector);
            }
            else
            {
                agent.State.AverageServiceTime = 0L;
            }

            if (agent.HoldTimeHistory.Any())
            {
                if (holdTimeSelector == null)
                {
                    holdTimeSelector = new Func<AGENT_EVENT, long>(FensatixLoggerServer.HoldTimeValue);
                }

                agent.State.AverageHoldTime = (long) agent.HoldTimeHistory.Average(holdTimeSelector);
            }
            else
            {
                agent.State.AverageHoldTime = 0L;
            }

            // A busy reason is kept only while the agent's overall status is idleStatusId.
            if (agent.StatusID != idleStatusId)
            {
                agent.State.BUSY_REASON = string.Empty;
            }
        }

        /// <summary>
        /// Reloads the queue through Queues.ReloadQueue and replaces any cached QueueHistory for it
        /// with a fresh one from BuildQueueHistory. The old entry is removed first, because
        /// Dictionary.Add throws on a duplicate key, and its state is not carried over.
        /// </summary>
        public void CacheQueueProbe(long queueId)
        {
            lock (this)
            {
                var queue = Queues.ReloadQueue(queueId);
                QueueHistory queueHistory;
                if (queueHistories.TryGetValue(queueId, out queueHistory))
                {
                    queueHistories.Remove(queueId);
                }

                queueHistory = this.BuildQueueHistory(queue);
                queueHistories.Add(queueId, queueHistory);
                RedisAccessServer.Store(queueHistory.State);
            }
        }

        public void ModifyQueueAlarm(ALARM alarm)
        {
            QueueHistory queueHistory;

            lock (this)
            {
                // OBJECT_ID.Value throws InvalidOperationException when the alarm has no object
                // id, and the indexer throws KeyNotFoundException when the queue has no cached
                // history. In either case nothing is applied or stored.
                queueHistory = queueHistories[alarm.OBJECT_ID.Value];
                this.ApplyQueueAlarm(queueHistory, alarm);
                RedisAccessServer.Store(queueHistory.State);
            }
        }

        /// <summary>
        /// Maps the alarm's field name to one of nine queue metrics and copies the alarm's active
        /// flag and lower and upper thresholds into that metric's fields on the queue state.
        /// </summary>
        private void ApplyQueueAlarm(QueueHistory queueHistory, ALARM alarm)
        {
            var fieldName = alarm.FIELD_NAME;
            // A null field name is skipped here, because TryGetValue below throws
            // ArgumentNullException on a null key.
            if (fieldName != null)
            {
                int index;
                // Like the agent table, this table is built on first use, reused afterwards and
                // matched with the default, case-sensitive string comparer.
                if (AlarmFieldIndexes.QueueFields == null)
                {
                    var fieldIndexes = new Dictionary<string, int>(9)
                    {
                        {
                            EncodedStrings.Get(25548),
                            0
                        },
                        {
                            EncodedStrings.Get(25575),
                            1
                        },
                        {
                            EncodedStrings.Get(25603),
                            2
                        },
                        {
                            EncodedStrings.Get(25626),
                            3
                        },
                        {
                            EncodedStrings.Get(25649),
                            4
                        },
                        {
                            EncodedStrings.Get(25672),
                            5
                        },
                        {
                            EncodedStrings.Get(25711),
                            6
                        },
                        {
                            EncodedStrings.Get(25474),
                            7
                        },
                        {
                            EncodedStrings.Get(25510),
                            8
                        }
                    };
                    AlarmFieldIndexes.QueueFields = fieldIndexes;
                }

                // An unknown field name leaves the queue state unchanged, but ModifyQueueAlarm
                // still stores it.
                if (AlarmFieldIndexes.QueueFields.TryGetValue(fieldName, out index))
                {
                    switch (index)
                    {
                        case 0:
                            queueHistory.State.SpeedOfAnswerIsActive = alarm.IS_ACTIVE;
                            queueHistory.State.SpeedOfAnswerLower = alarm.THRESHOLD_LOWER;
                            queueHistory.State.SpeedOfAnswerUpper = alarm.THRESHOLD_UPPER;
                            break;
                        case 1:
                            queueHistory.State.ServiceLevelIsActive = alarm.IS_ACTIVE;
                            queueHistory.State.ServiceLevelLower = alarm.THRESHOLD_LOWER;
                            queueHistory.State.ServiceLevelUpper = alarm.THRESHOLD_UPPER;
                            break;
                        case 2:
                            queueHistory.State.AbandonRateIsActive = alarm.IS_ACTIVE;
                            queueHistory.State.AbandonRateLower = alarm.THRESHOLD_LOWER;
                            queueHistory.State.AbandonRateUpper = alarm.THRESHOLD_UPPER;
                            break;
                        case 3:
                            queueHistory.State.WaitAverageIsActive = alarm.IS_ACTIVE;
                            queueHistory.State.WaitAverageLower = alarm.THRESHOLD_LOWER;
                            queueHistory.State.WaitAverageUpper = alarm.THRESHOLD_UPPER;
                            break;
                        case 4:
                            queueHistory.State.WaitMaximumIsActive = alarm.IS_ACTIVE;
                            queueHistory.State.WaitMaximumLower = alarm.THRESHOLD_LOWER;
                            queueHistory.State.WaitMaximumUpper = alarm.THRESHOLD_UPPER;
                            break;
                        case 5:
                            queueHistory.State.CallsWaitingAverageIsActive = alarm.IS_ACTIVE;
                            queueHistory.State.CallsWaitingAverageLower = alarm.THRESHOLD_LOWER;
                            queueHistory.State.CallsWaitingAverageUpper = alarm.THRESHOLD_UPPER;
                            break;
                        case 6:
                            queueHistory.State.CallsWaitingMaximumIsActive = alarm.IS_ACTIVE;
                            queueHistory.State.CallsWaitingMaximumLower = alarm.THRESHOLD_LOWER;
                            queueHistory.State.CallsWaitingMaximumUpper = alarm.THRESHOLD_UPPER;
                            break;
                        case 7:
                            queueHistory.State.CallsWaitingIsActive = alarm.IS_ACTIVE;
                            queueHistory.State.CallsWaitingLower = alarm.THRESHOLD_LOWER;
                            queueHistory.State.CallsWaitingUpper = alarm.THRESHOLD_UPPER;
                            break;
                        case 8:
                            queueHistory.State.LongestWaitIsActive = alarm.IS_ACTIVE;
                            queueHistory.State.LongestWaitLower = alarm.THRESHOLD_LOWER;
                            queueHistory.State.LongestWaitUpper = alarm.THRESHOLD_UPPER;
                            break;
                        default:
                            break;
                    }
                }
            }
        }
    }
}
