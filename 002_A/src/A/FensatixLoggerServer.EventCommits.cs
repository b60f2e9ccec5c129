/*
 * Moves buffered queue and line events from in-memory pending sets into the database, skipping
 * events already stored, and keeps per-object maps from event type id to Redis historical data
 * key. Each commit method copies and clears its pending set under the lock on this instance. It
 * then loads stored rows from the earliest new event time on, filters out matches and inserts the
 * rest in batches of 100. The same lock guards the pending sets, serverState and both key maps.
 * Queue event values reach Redis only when a key for that queue and event type was registered with
 * AddQueueRedisHistoricalDataKey before the commit; events without a key are stored in the
 * database only.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using MelbeRa;
using BrasaDex;
using BrasaDex.Objects;
using BrasaDex.DataAccess;

namespace A
{
    public sealed partial class FensatixLoggerServer : IDisposable
    {
        /// <summary>
        /// Get-only auto property, so it can be assigned only in a constructor or initializer of
        /// this class.
        /// </summary>
        internal string ErrorLogIdentifier { get; }
        
        /// <summary>
        /// Commits queue events to the server in a batch transaction.
        /// </summary>
        private void CommitQueueEvents()
        {
            // Copy and Clear run under one lock, so any code that also adds under this lock cannot
            // slip an event in between them.
            HashSet<QUEUE_EVENT> newEvents;
            lock (this)
            {
                if (pendingQueueEvents.Any())
                {
                    // The logged count is the pending set's size before any check against the
                    // database.
                    ErrorLog.LogInfo("{0} Queue events retrieved at {1} for server {2})", pendingQueueEvents.Count, DateTime.UtcNow, Server.ADDRESS);
                    newEvents = new HashSet<QUEUE_EVENT>(pendingQueueEvents);
                    pendingQueueEvents.Clear();
                }
                else
                {
                    ErrorLog.LogInfo("No updated Queue events retrieved at {0} for server {1}", DateTime.UtcNow, Server.ADDRESS);
                    // With nothing pending, the method logs and returns without opening a database
                    // context.
                    return;
                }
            }

            // newEvents is non-empty here, so Min cannot throw. For example, new events at 10:00
            // and 10:05 give a cutoff of 10:00, so only stored rows at or after 10:00 are loaded
            // for comparison.
            DateTime eventCutoffTime = newEvents.Min(o => o.EVENT_TIME);

            List<QUEUE_EVENT> existingEvents;
            // ToList runs the query before the context is disposed, leaving a plain in-memory list
            // for the duplicate checks.
            using (var _db = new ExclusiveEntities())
            {
                // Filtering through QUEUE.FENSATIX_SERVER_ID limits comparison to this server's
                // queues, so an identical event on another server's queue does not block an
                // insert.
                existingEvents = _db.QUEUE_EVENT
                    .Where(o => o.EVENT_TIME >= eventCutoffTime && o.QUEUE.FENSATIX_SERVER_ID == Server.FENSATIX_SERVER_ID)
                    .ToList();
            }

            // Build the set of events we're going to actually commit. We can't just take the set
            // since we can't be sure that the events are in time order.
            var eventsToCommit = new HashSet<QUEUE_EVENT>();
            // An event counts as already stored when time, queue, VENDOR_ID and event
            // type all match. Any other difference, such as value or sequence, does not make it
            // new. Each check scans the whole existing list, so cost grows with new times
            // existing.
            foreach (var newEvent in newEvents)
            {
                // If no event exists with the same time/offsets
                if (!existingEvents.Where(o => o.EVENT_TIME == newEvent.EVENT_TIME
                    && o.QUEUE_ID == newEvent.QUEUE_ID
                    && o.VENDOR_ID == newEvent.VENDOR_ID
                    && o.QUEUE_EVENT_TYPE_ID == newEvent.QUEUE_EVENT_TYPE_ID).Any())
                {
                    // Two new events that match each other but no stored row are both added,
                    // unless QUEUE_EVENT equality makes the HashSet treat them as one.
                    eventsToCommit.Add(newEvent);
                }
            }

            // When every event is already stored, the method returns before the Redis step, so
            // values reach Redis only for events inserted here.
            if (!eventsToCommit.Any())
            {
                return;
            }

            // Do the work in batched transactions so that we don't hit too many db locks or overrun buffers.
            const int batchSize = 100;

            // The array gives index access for slicing into batches; its order follows HashSet
            // enumeration, not event time.
            var events = eventsToCommit.ToArray();

            int i = 0;
            while (i < events.Length)
            {
                int iStart = i;
                // With 250 events, the batches cover [0,100), [100,200) and [200,250), and the
                // loop ends with i equal to 250.
                int iEnd = Math.Min(i + batchSize, events.Length);

                // A fresh context per batch means each SaveChanges commits only that batch, and no
                // context keeps tracking earlier batches. If SaveChanges throws, batches already
                // saved stay stored and the exception leaves the method. The unsaved events are
                // not put back into the pending set.
                using (var _db = new ExclusiveEntities())
                {
                    for (int j = iStart; j < iEnd; j++)
                    {
                        _db.QUEUE_EVENT.Add(events[j]);
                    }
                    var nRecordsChanged = _db.SaveChanges();
                }

                i = iEnd;

                // Lets other ready threads run between batches.
                System.Threading.Thread.Yield();
            }

            string message = "{0} Queue events processed at {1} for server {2})";
            // i equals events.Length here, so the logged count is the number of rows inserted.
            ErrorLog.LogInfo(message, i, DateTime.UtcNow, Server.ADDRESS);
            // Reached only after every batch has saved, and only with the events that were
            // inserted.
            AddQueueEventRedisHistoricalData(eventsToCommit);
        }

        /// <summary>
        /// Adds queue event values to their designated historical data records.
        /// </summary>
        private void AddQueueEventRedisHistoricalData(IEnumerable<QUEUE_EVENT> queueEvents)
        {
            // The lock is taken once per event rather than around the loop. Key registrations and
            // removals from other threads can therefore run between events, and each lookup sees
            // the key map as it is at that moment.
            foreach (var queueEvent in queueEvents)
            {
                lock (this)
                {
                    Dictionary<long, RedisHistoricalDataKey> rhdkDictionary;
                    // The outer key is the queue id, matched against the ObjectID used when keys
                    // are registered; the inner key is the event type id. Events with no
                    // registered key are skipped without any log.
                    if (queueHistoricalDataKeys.TryGetValue(queueEvent.QUEUE_ID, out rhdkDictionary))
                    {
                        RedisHistoricalDataKey historicalDataKey;
                        if (rhdkDictionary.TryGetValue(queueEvent.QUEUE_EVENT_TYPE_ID, out historicalDataKey))
                        {
                            var historicalDate = new NumericEventValue()
                            {
                                EventTime = queueEvent.EVENT_TIME,
                                Value = queueEvent.EVENT_VALUE,
                                Sequence = queueEvent.SEQUENCE_NUMBER
                            };
                            // Store runs while the lock is held, so other locked members of this
                            // instance wait until it returns.
                            RedisAccessServer.Store(historicalDataKey, historicalDate);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds agent event values to their designated historical data records.
        /// </summary>
        private void AddUserEventRedisHistoricalData(IEnumerable<AGENT_EVENT> userEvents)
        {
            // Works the same way as the queue version, but is keyed by USER_ID and
            // AGENT_EVENT_TYPE_ID through agentHistoricalDataKeys.
            foreach (var userEvent in userEvents)
            {
                lock (this)
                {
                    Dictionary<long, RedisHistoricalDataKey> rhdkDictionary;
                    // USER_ID is matched against the ObjectID passed to
                    // AddAgentRedisHistoricalDataKey.
                    if (agentHistoricalDataKeys.TryGetValue(userEvent.USER_ID, out rhdkDictionary))
                    {
                        RedisHistoricalDataKey historicalDataKey;
                        if (rhdkDictionary.TryGetValue(userEvent.AGENT_EVENT_TYPE_ID, out historicalDataKey))
                        {
                            var historicalDate = new NumericEventValue()
                            {
                                EventTime = userEvent.EVENT_TIME,
                                Value = userEvent.EVENT_VALUE,
                                Sequence = userEvent.SEQUENCE_NUMBER
                            };

                            RedisAccessServer.Store(historicalDataKey, historicalDate);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds a historical data key for a queue's data to its designated historical data record.
        /// </summary>
        public void AddQueueRedisHistoricalDataKey(RedisHistoricalDataKey historicalDataKey)
        {
            // The inner dictionary for an ObjectID is created with its first key and is kept
            // afterwards, even when the channel name matches no case or later removals empty it.
            lock (this)
            {
                Dictionary<long, RedisHistoricalDataKey> rhdkDictionary;
                if (!queueHistoricalDataKeys.TryGetValue(historicalDataKey.ObjectID, out rhdkDictionary))
                {
                    rhdkDictionary = new Dictionary<long, RedisHistoricalDataKey>();
                    queueHistoricalDataKeys.Add(historicalDataKey.ObjectID, rhdkDictionary);
                }

                // Indexer assignment replaces any key already stored for the same event type, so
                // the latest registration wins. A channel name not listed here adds nothing beyond
                // the inner dictionary.
                switch (historicalDataKey.HistoricalDataName)
                {
                    case HistoricalDataChannels.RHDC_SINGLETON_PVQ:
                        rhdkDictionary[hs] = historicalDataKey;
                        break;
                    case HistoricalDataChannels.RHDC_SINGLETON_THR:
                        rhdkDictionary[ht] = historicalDataKey;
                        break;
                    // This channel fills two event-type entries with the same key, so values of
                    // both event types go to one historical record.
                    case HistoricalDataChannels.RHDC_SINGLETON_CQR:
                        rhdkDictionary[hw] = historicalDataKey;
                        rhdkDictionary[hx] = historicalDataKey;
                        break;
                    case HistoricalDataChannels.RHDC_SINGLETON_CQW:
                        rhdkDictionary[hu] = historicalDataKey;
                        break;
                    case HistoricalDataChannels.RHDC_SINGLETON_EC:
                        rhdkDictionary[hv] = historicalDataKey;
                        break;
                    case HistoricalDataChannels.RHDC_SINGLETON_FREE_PHYSICAL_MEMORY_BYTES:
                        rhdkDictionary[il] = historicalDataKey;
                        break;
                    case HistoricalDataChannels.RHDC_SINGLETON_FREE_VIRTUAL_MEMORY_BYTES:
                        rhdkDictionary[hy] = historicalDataKey;
                        break;
                    case HistoricalDataChannels.RHDC_SINGLETON_AVG_FENSATIX_HOLD_TIME:
                        rhdkDictionary[ig] = historicalDataKey;
                        break;
                    case HistoricalDataChannels.RHDC_SINGLETON_AVG_AA_PROMPT_TIME:
                        rhdkDictionary[ij] = historicalDataKey;
                        break;
                    case HistoricalDataChannels.RHDC_SINGLETON_AVG_AA_HOLD_TIME:
                        rhdkDictionary[ic] = historicalDataKey;
                        break;
                    case HistoricalDataChannels.RHDC_SINGLETON_LINES_IN_USE:
                        rhdkDictionary[ii] = historicalDataKey;
                        break;
                    case HistoricalDataChannels.RHDC_SINGLETON_AVG_DEFAULT_AA_INTERACTION_TIME:
                        rhdkDictionary[ih] = historicalDataKey;
                        break;
                    // Also fills two entries with one shared key.
                    case HistoricalDataChannels.RHDC_PERSONAL_QUEUE_WAIT_TIME:
                        rhdkDictionary[id] = historicalDataKey;
                        rhdkDictionary[ie] = historicalDataKey;
                        break;
                }
            }
        }

        /// <summary>
        /// Adds a historical data key for a user's data to its designated historical data record.
        /// </summary>
        public void AddAgentRedisHistoricalDataKey(RedisHistoricalDataKey historicalDataKey)
        {
            // Same rules as the queue version: the inner dictionary is created on first use and
            // the last registration wins, keyed by the agent's ObjectID.
            lock (this)
            {
                Dictionary<long, RedisHistoricalDataKey> rhdkDictionary;
                if (!agentHistoricalDataKeys.TryGetValue(historicalDataKey.ObjectID, out rhdkDictionary))
                {
                    rhdkDictionary = new Dictionary<long, RedisHistoricalDataKey>();
                    agentHistoricalDataKeys.Add(historicalDataKey.ObjectID, rhdkDictionary);
                }

                switch (historicalDataKey.HistoricalDataName)
                {
                    case HistoricalDataChannels.RHDC_AGENT_AVAILABLE:
                        rhdkDictionary[callAbandonedEventTypeId] = historicalDataKey;
                        break;
                    case HistoricalDataChannels.RHDC_AGENT_LOGGED_IN:
                        rhdkDictionary[callEndedEventTypeId] = historicalDataKey;
                        break;
                    case HistoricalDataChannels.RHDC_AGENT_ON_PHONE:
                        rhdkDictionary[callTransferredInEventTypeId] = historicalDataKey;
                        break;
                    case HistoricalDataChannels.RHDC_AGENT_ON_WEBPHONE:
                        rhdkDictionary[callTransferredOutEventTypeId] = historicalDataKey;
                        break;
                    case HistoricalDataChannels.RHDC_AGENT_ON_MOBILE:
                        rhdkDictionary[automaticRecordingEventTypeId] = historicalDataKey;
                        break;
                }
            }
        }

        /// <summary>
        /// Removes a historical data key for a queue's data from its designated historical data record.
        /// </summary>
        public void RemoveQueueRedisHistoricalDataKey(RedisHistoricalDataKey historicalDataKey)
        {
            // For an unknown ObjectID there is nothing to remove, and no entry is created.
            lock (this)
            {
                Dictionary<long, RedisHistoricalDataKey> rhdkDictionary;
                if (!queueHistoricalDataKeys.TryGetValue(historicalDataKey.ObjectID, out rhdkDictionary))
                {
                    return;
                }

                // Remove drops whatever key is stored under the event type, without checking that
                // it is the key passed in. Removing an absent entry does nothing.
                switch (historicalDataKey.HistoricalDataName)
                {
                    case HistoricalDataChannels.RHDC_SINGLETON_PVQ:
                        rhdkDictionary.Remove(hs);
                        break;
                    case HistoricalDataChannels.RHDC_SINGLETON_THR:
                        rhdkDictionary.Remove(ht);
                        break;
                    // The two entries set together by the add method are removed together.
                    case HistoricalDataChannels.RHDC_SINGLETON_CQR:
                        rhdkDictionary.Remove(hw);
                        rhdkDictionary.Remove(hx);
                        break;
                    case HistoricalDataChannels.RHDC_SINGLETON_CQW:
                        rhdkDictionary.Remove(hu);
                        break;
                    case HistoricalDataChannels.RHDC_SINGLETON_EC:
                        rhdkDictionary.Remove(hv);
                        break;
                    case HistoricalDataChannels.RHDC_SINGLETON_FREE_PHYSICAL_MEMORY_BYTES:
                        rhdkDictionary.Remove(il);
                        break;
                    case HistoricalDataChannels.RHDC_SINGLETON_FREE_VIRTUAL_MEMORY_BYTES:
                        rhdkDictionary.Remove(hy);
                        break;
                    case HistoricalDataChannels.RHDC_SINGLETON_AVG_FENSATIX_HOLD_TIME:
                        rhdkDictionary.Remove(ig);
                        break;
                    case HistoricalDataChannels.RHDC_SINGLETON_AVG_AA_PROMPT_TIME:
                        rhdkDictionary.Remove(ij);
                        break;
                    case HistoricalDataChannels.RHDC_SINGLETON_AVG_AA_HOLD_TIME:
                        rhdkDictionary.Remove(ic);
                        break;
                    case HistoricalDataChannels.RHDC_SINGLETON_LINES_IN_USE:
                        rhdkDictionary.Remove(ii);
                        break;
                    case HistoricalDataChannels.RHDC_SINGLETON_AVG_DEFAULT_AA_INTERACTION_TIME:
                        rhdkDictionary.Remove(ih);
                        break;
                    case HistoricalDataChannels.RHDC_PERSONAL_QUEUE_WAIT_TIME:
                        rhdkDictionary.Remove(id);
                        rhdkDictionary.Remove(ie);
                        break;
                }
            }
        }

        /// <summary>
        /// Removes a historical data key for a user's data from its designated historical data record.
        /// </summary>
        public void RemoveAgentRedisHistoricalDataKey(RedisHistoricalDataKey historicalDataKey)
        {
            // Mirrors the queue removal, working on agentHistoricalDataKeys.
            lock (this)
            {
                Dictionary<long, RedisHistoricalDataKey> rhdkDictionary;
                if (!agentHistoricalDataKeys.TryGetValue(historicalDataKey.ObjectID, out rhdkDictionary))
                {
                    return;
                }

                switch (historicalDataKey.HistoricalDataName)
                {
                    case HistoricalDataChannels.RHDC_AGENT_AVAILABLE:
                        rhdkDictionary.Remove(callAbandonedEventTypeId);
                        break;
                    case HistoricalDataChannels.RHDC_AGENT_LOGGED_IN:
                        rhdkDictionary.Remove(callEndedEventTypeId);
                        break;
                    case HistoricalDataChannels.RHDC_AGENT_ON_PHONE:
                        rhdkDictionary.Remove(callTransferredInEventTypeId);
                        break;
                    case HistoricalDataChannels.RHDC_AGENT_ON_WEBPHONE:
                        rhdkDictionary.Remove(callTransferredOutEventTypeId);
                        break;
                    case HistoricalDataChannels.RHDC_AGENT_ON_MOBILE:
                        rhdkDictionary.Remove(automaticRecordingEventTypeId);
                        break;
                }
            }
        }

        #region Line event processing
        /// <summary>
        /// History notifications are buffered for CommitLineEvents; live notifications only update
        /// the in-use line count.
        /// </summary>
        private void QueueInstanceHandleEvent(object sender, LinesEventArgs eventData)
        {
            if (eventData.IsHistory)
            {
                lock (this)
                {
                    // A line event already pending is not added twice if LineEvent equality
                    // matches it.
                    foreach (var lgi in eventData.Lines)
                    {
                        pendingLineEvents.Add(lgi);
                    }
                }
            }
            else
            {
                // The count is computed outside the lock so that the lock covers only the
                // compare-and-set on serverState.
                var linesInUse = LineGroups.GetLinesInUse(eventData.Lines);

                // Stays null unless the count changed, so a repeat of the same value raises no
                // notification.
                ServerStateEventArgs serverStateChangeData = null;
                lock (this)
                {
                    // Compare and set happen in one locked step, so two concurrent notifications
                    // cannot both see the old value and both raise a change for the same new
                    // value.
                    if (serverState.LinesInUse != linesInUse)
                    {
                        serverState.LinesInUse = linesInUse;
                        serverStateChangeData = new ServerStateEventArgs(serverState);
                    }
                }
                if (serverStateChangeData != null)
                {
                    // Raised after the lock is released, so handlers run without holding the lock
                    // on this instance.
                    ServerStatusChanged(serverStateChangeData);
                }
            }
        }

        /// <summary>
        /// Commits line events to the server in a batch transaction.
        /// </summary>
        private void CommitLineEvents()
        {
            // Uses the same copy-and-clear pattern as CommitQueueEvents, on pendingLineEvents.
            HashSet<LineEvent> toProcess;
            lock (this)
            {
                if (pendingLineEvents.Any())
                {
                    string message = "{0} Line events retrieved at {1} for server {2})";
                    ErrorLog.LogInfo(message, pendingLineEvents.Count, DateTime.UtcNow, Server.ADDRESS);

                    toProcess = new HashSet<LineEvent>(pendingLineEvents);
                    pendingLineEvents.Clear();
                }
                else
                {
                    string message = "No updated Line events retrieved at {0} for server {1}";
                    ErrorLog.LogInfo(message, DateTime.UtcNow, Server.ADDRESS);
                    return;
                }
            }

            // GetLineEvents turns the buffered LineEvent objects into LINE_EVENT rows; the check
            // below handles an empty result.
            LineStateTracker converter = LineGroups;
            // Sets are ordered by EVENT_TIME before conversion, so the converter sees them in time
            // order.
            IEnumerable<LINE_EVENT> lineEvents = converter.GetLineEvents((from e in toProcess orderby e.EVENT_TIME select e).ToList());

            // An empty result logs a warning and returns. The snapshot was already cleared from
            // the pending set, so those line events are not retried.
            if (lineEvents.Count() == 0)
            {
                string message = "No Line events retrieved at {0} for server {1}";
                ErrorLog.LogWarning(message, DateTime.UtcNow, Server.ADDRESS);
                return;
            }
            else
            {
                string message = "Processing {2} Line events retrieved at {0} for server {1}";
                // The format puts the count in {2}, after the time {0} and the server {1},
                // matching the argument order.
                ErrorLog.LogInfo(message, DateTime.UtcNow, Server.ADDRESS, lineEvents.Count());
            }

            // Determine the new cutoff threshold.
            DateTime eventCutoffTime = lineEvents.Min(o => o.EVENT_TIME);

            // lineEvents is non-empty here, so Min cannot throw. The query loads stored rows of
            // this server's line groups from the cutoff on.
            List<LINE_EVENT> existingEvents;
            using (var _db = new ExclusiveEntities())
            {
                existingEvents = _db.LINE_EVENT
                    .Where(o => o.EVENT_TIME >= eventCutoffTime && o.LINE_GROUP.FENSATIX_SERVER_ID == Server.FENSATIX_SERVER_ID)
                    .ToList();
            }

            // Build the set of events we're going to actually commit. We can't just take the set
            // since we can't be sure that the events are in time order.
            var eventsToCommit = new HashSet<LINE_EVENT>();
            // Duplicate means the same time, line group, VENDOR_ID and event type.
            // Each check is a linear scan of existingEvents.
            foreach (var lineEvent in lineEvents)
            {
                // If no event exists with the same time/offsets
                if (!existingEvents.Where(o => o.EVENT_TIME == lineEvent.EVENT_TIME
                    && o.LINE_GROUP_ID == lineEvent.LINE_GROUP_ID
                    && o.VENDOR_ID == lineEvent.VENDOR_ID
                    && o.LINE_EVENT_TYPE_ID == lineEvent.LINE_EVENT_TYPE_ID).Any())
                {
                    eventsToCommit.Add(lineEvent);
                }
            }

            // With nothing new, the method returns without opening a context for inserts.
            if (!eventsToCommit.Any())
            {
                return;
            }

            // Do the work in batched transactions so that we don't hit too many db locks.
            const int batchSize = 100;

            var events = eventsToCommit.ToArray();

            int i = 0;
            while (i < events.Length)
            {
                int iStart = i;
                int iEnd = Math.Min(i + batchSize, events.Length);

                // One context per batch of up to 100 rows, as in CommitQueueEvents. A failing
                // SaveChanges leaves earlier batches stored and the rest unsaved.
                using (var _db = new ExclusiveEntities())
                {
                    for (int j = iStart; j < iEnd; j++)
                    {
                        _db.LINE_EVENT.Add(events[j]);
                    }
                    var nRecordsChanged = _db.SaveChanges();
                }

                i = iEnd;

                System.Threading.Thread.Yield();
            }

            string processedMessage = "{0} Line events processed at {1} for server {2})";
            // i ends at events.Length, the number of rows inserted. Line events have no Redis step
            // after the insert.
            ErrorLog.LogInfo(processedMessage, i, DateTime.UtcNow, Server.ADDRESS);
        }
        #endregion Line event processing
    }
}
