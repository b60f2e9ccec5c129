/*
 * Keeps rolling per-queue call statistics over a time window and publishes the resulting state
 * through RedisAccessServer. BuildQueueHistory reads a queue's alarms and recent events from the
 * database and passes them to LoadHistoricalData, which adds each new event to running totals and
 * history collections. On later calls, LoadHistoricalData subtracts events that have fallen out of
 * the window. LoadQueueData builds every queue outside the instance lock and swaps the whole set
 * in under it. PurgeEvents re-runs the aggregation on the stored histories under the same lock, so
 * both methods share queueHistories only through that lock. The file also derives the log message
 * templates from LogFormat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaDex;
using BrasaDex.Objects;
using MelbeRa;
using System.Timers;
using FirebirdSql.Data.FirebirdClient;
using BrasaDex.DataAccess;

namespace A
{
    public sealed partial class FensatixLoggerServer : IDisposable
    {
        #region Members
        /// <summary>
        /// Get-only auto property, so it can be assigned only in a constructor or initializer;
        /// every format string below is built from it on each read.
        /// </summary>
        internal string LogFormat { get; }
        #endregion // Members


        #region Local Methods
        /// <summary>
        /// Moves History.NewEvents into the running totals, removes anything older than now minus
        /// State.Period, then recomputes the derived rates and, when allowed, the wait, service
        /// level and calls-waiting figures.
        /// </summary>
        void LoadHistoricalData(QueueHistory History, DateTime UpdateTime)
        {
            bool Update = true;

            // A real timestamp comes only from BuildQueueHistory when events were loaded; it is
            // stored as the state's update time and turns Update off, so the heavy recompute below
            // then depends only on the interval check.
            if (UpdateTime != DateTime.MinValue)
            {
                Update = false;
                History.State.UpdateTime = UpdateTime;
            }

            // Window start: with a 30 minute Period at 12:00 UTC, events before 11:30 are treated
            // as aged.
            DateTime QueueStart = DateTime.UtcNow.Subtract(History.State.Period);
            foreach(QUEUE_EVENT e in History.NewEvents)
            {
                // Each type id field picks the total an event feeds; events of unlisted types
                // still end up in ProcessedEvents but change no total.
                if (e.QUEUE_EVENT_TYPE_ID == hs)
                {
                    History.State.CallsArriving += (int)e.EVENT_VALUE;
                }
                else if (e.QUEUE_EVENT_TYPE_ID == ht)
                {
                    History.State.CallsServiced += (int)e.EVENT_VALUE;
                }
                else if (e.QUEUE_EVENT_TYPE_ID == hw)
                {
                    History.CallsAbandoned += (int)e.EVENT_VALUE;
                }
                else if (e.QUEUE_EVENT_TYPE_ID == hx)
                {
                    History.CallsAbandoned += (int)e.EVENT_VALUE;
                }
                else if (e.QUEUE_EVENT_TYPE_ID == hy)
                {
                    History.ServiceTime += (int)e.EVENT_VALUE;
                }
                else if (e.QUEUE_EVENT_TYPE_ID == hz)
                {
                    // These three event types enter the service level set with value 0, so they
                    // lower the achieved percentage.
                    History.ServiceLevelAchievedHistory.Add(e, 0);
                }
                else if (e.QUEUE_EVENT_TYPE_ID == ia)
                {
                    History.ServiceLevelAchievedHistory.Add(e, 0);
                }
                else if (e.QUEUE_EVENT_TYPE_ID == ib)
                {
                    History.ServiceLevelAchievedHistory.Add(e, 0);
                }
                else if (e.QUEUE_EVENT_TYPE_ID == ic)
                {
                    bool Added = History.WaitTimeHistory.Add(e);
                    // Only this type can count as achieved: with WaitAverageLower 20, a wait of 15
                    // stores 1 and a wait of 25 stores 0.
                    History.ServiceLevelAchievedHistory.Add(e, e.EVENT_VALUE <= History.State.WaitAverageLower ? 1 : 0);
                }
                else if (e.QUEUE_EVENT_TYPE_ID == id || e.QUEUE_EVENT_TYPE_ID == ie)
                {
                    // Recorded as processed but not aggregated
                }
                else if (e.QUEUE_EVENT_TYPE_ID == ig)
                {
                    // The current waiting count is overwritten by the latest event, while the
                    // history keeps every sample for the bucketed max and average.
                    History.State.CallsWaiting = (int)e.EVENT_VALUE;
                    History.CallsWaitingHistory.Add(e);
                }
                else if (e.QUEUE_EVENT_TYPE_ID == ij)
                {
                    History.TimeToAnswer += (int)e.EVENT_VALUE;
                }
                else if (e.QUEUE_EVENT_TYPE_ID == ik)
                {
                    History.HoldTime += (int)e.EVENT_VALUE;
                }

                // Added only after aggregation, so the aging pass can find the event later and
                // reverse exactly what it contributed.
                bool Success = History.ProcessedEvents.Add(e);
            }
            // Clearing is required, or the same events would be counted again on the next call.
            History.NewEvents.Clear();

            IEnumerable<QUEUE_EVENT> AgedEvents = History.ProcessedEvents.Where(e => e.EVENT_TIME < QueueStart);
            if (AgedEvents.Any())
            {
                // Materialised first because the Where over ProcessedEvents is lazy, and removing
                // from the set while enumerating it would fail.
                List<QUEUE_EVENT> OldEvents = AgedEvents.ToList();
                foreach (QUEUE_EVENT e in OldEvents)
                {
                    // Each branch mirrors the adding branch above with the opposite sign, so
                    // totals stay limited to events inside the window.
                    if (e.QUEUE_EVENT_TYPE_ID == hs)
                    {
                        History.State.CallsArriving -= (int)e.EVENT_VALUE;
                    }
                    else if (e.QUEUE_EVENT_TYPE_ID == ht)
                    {
                        History.State.CallsServiced -= (int)e.EVENT_VALUE;
                    }
                    else if (e.QUEUE_EVENT_TYPE_ID == hw)
                    {
                        History.CallsAbandoned -= (int)e.EVENT_VALUE;
                    }
                    else if (e.QUEUE_EVENT_TYPE_ID == hx)
                    {
                        History.CallsAbandoned -= (int)e.EVENT_VALUE;
                    }
                    else if (e.QUEUE_EVENT_TYPE_ID == hy)
                    {
                        History.ServiceTime -= (int)e.EVENT_VALUE;
                    }
                    else if (e.QUEUE_EVENT_TYPE_ID == hz)
                    {
                        bool Removed = History.ServiceLevelAchievedHistory.Remove(e);
                    }
                    else if (e.QUEUE_EVENT_TYPE_ID == ia)
                    {
                        History.ServiceLevelAchievedHistory.Remove(e);
                    }
                    else if (e.QUEUE_EVENT_TYPE_ID == ib)
                    {
                        History.ServiceLevelAchievedHistory.Remove(e);
                    }
                    else if (e.QUEUE_EVENT_TYPE_ID == ic)
                    {
                        bool Removed = History.WaitTimeHistory.Remove(e);
                        Removed = History.ServiceLevelAchievedHistory.Remove(e);
                    }
                    else if (e.QUEUE_EVENT_TYPE_ID == id || e.QUEUE_EVENT_TYPE_ID == ie)
                    {
                        // Recorded as processed but not aggregated
                    }
                    else if (e.QUEUE_EVENT_TYPE_ID == ij)
                    {
                        History.TimeToAnswer -= (int)e.EVENT_VALUE;
                    }
                    else if (e.QUEUE_EVENT_TYPE_ID == ik)
                    {
                        History.HoldTime -= (int)e.EVENT_VALUE;
                    }
                    // Runs for every aged event whatever its type, so calls-waiting samples leave
                    // the history together with the event itself.
                    History.CallsWaitingHistory.Remove(e);
                    History.ProcessedEvents.Remove(e);
                }
            }

            // Second pass over the same cutoff: any events still older than the window after the
            // first pass are dropped from CallsWaitingHistory and ProcessedEvents.
            AgedEvents = History.ProcessedEvents.Where(e => e.EVENT_TIME < QueueStart);
            if (AgedEvents.Any())
            {
                List<QUEUE_EVENT> OldEvents = AgedEvents.ToList();
                foreach(QUEUE_EVENT e in OldEvents)
                {
                    bool RemovedCalls = History.CallsWaitingHistory.Remove(e);
                    bool RemovedEvent = History.ProcessedEvents.Remove(e);
                }
            }

            // Percentage from running totals: 3 abandoned of 40 arriving gives 300 / 40, which is
            // 7 with integer fields; zero arrivals yields 0 instead of dividing by zero.
            History.State.AbandonRate = (History.State.CallsArriving > 0) ? History.CallsAbandoned * 100 / History.State.CallsArriving : 0;
            // Average answer time per serviced call, e.g. 600 total over 12 calls gives 50; the
            // guard keeps zero serviced calls at 0.
            History.State.SpeedOfAnswer = (History.State.CallsServiced > 0) ? History.TimeToAnswer / History.State.CallsServiced : 0;
            History.State.TalkTimeAverage = (History.State.CallsServiced > 0) ? History.ServiceTime / History.State.CallsServiced : 0;
            History.State.HoldTimeAverage = (History.State.CallsServiced > 0) ? History.HoldTime / History.State.CallsServiced : 0;

            // If this is the first calculation or it has been greater than 1/10 of a revolution of the statistics cycle.
            if (Update || bufferedEventsInterval.Ticks * 10 > History.State.Period.Ticks)
            {
                // Wait statistics come from the surviving wait-time events only, and an empty
                // history resets them to 0 rather than keeping stale values.
                if (History.WaitTimeHistory.Any())
                {
                    History.State.WaitMaximum = (int)History.WaitTimeHistory.Max(e => e.EVENT_VALUE);
                    History.State.WaitAverage = (int)History.WaitTimeHistory.Average(e => e.EVENT_VALUE);
                }
                else
                {
                    History.State.WaitMaximum = 0;
                    History.State.WaitAverage = 0;
                }

                if (History.ServiceLevelAchievedHistory.Any())
                {
                    // Average of the stored 0/1 values: entries 1, 0, 1, 1 give 0.75, published as
                    // 75.
                    History.State.ServiceLevel = (int)(History.ServiceLevelAchievedHistory.Values.Average() * 100);
                }
                else
                {
                    History.State.ServiceLevel = 0;
                }

                if (History.CallsWaitingHistory.Any())
                {
                    // A fresh cutoff is taken because time has passed since QueueStart; the
                    // snapshot splits the window into buckets from this point.
                    DateTime QueueBeginning = DateTime.UtcNow.Subtract(History.State.Period);
                    NumericalStateHistory Snapshot = new NumericalStateHistory(History.CallsWaitingHistory, QueueBeginning, History.State.Period);
                    double MaxValue = Snapshot.GetMaxByBucket(QueueBeginning);
                    double AvgValue = Snapshot.GetAvgByBucket(QueueBeginning);
                    // Bucket figures are doubles and are rounded to the nearest whole call before
                    // being stored.
                    History.State.CallsWaitingMaximum = (int)Math.Round(MaxValue);
                    History.State.CallsWaitingAverage = (int)Math.Round(AvgValue);
                }
                else
                {
                    History.State.CallsWaitingAverage = 0;
                    History.State.CallsWaitingMaximum = 0;
                }
            }
        }

        /// <summary>
        /// Creates a history for one queue, applies its stored alarms, queues up its recent events
        /// and aggregates them once before returning.
        /// </summary>
        QueueHistory BuildQueueHistory(QUEUE Queue)
        {

            // STATUS_PERIOD is in minutes and becomes the statistics window.
            QueueHistory History = new QueueHistory(Queue.QUEUE_ID, Queue.DESCRIPTION, TimeSpan.FromMinutes(Queue.STATUS_PERIOD));
            using (BrasaDex.ExclusiveEntities Context = new BrasaDex.ExclusiveEntities())
            {
                IEnumerable<BrasaDex.ALARM> alarms = Context.ALARM.Where(a => a.OBJECT_ID == Queue.QUEUE_ID && a.OBJECT_TYPE == global::RenveTec.AlarmObjectType.QUEUE);
                foreach (BrasaDex.ALARM alarm in alarms)
                {
                    ApplyQueueAlarm(History, alarm);
                }
                // Reads one day more than the window: with STATUS_PERIOD 60 the limit is now minus
                // 1500 minutes, and LoadHistoricalData then ages out whatever lies before the
                // window.
                DateTime Limit = DateTime.UtcNow.Subtract(TimeSpan.FromMinutes(Queue.STATUS_PERIOD + 1440));
                IQueryable<QUEUE_EVENT> Events = Context.QUEUE_EVENT.Where(e => e.EVENT_TIME >= Limit && e.QUEUE_ID == Queue.QUEUE_ID);
                

                // Loading latest statistics
                IOrderedQueryable<QUEUE_EVENT> SortedEvents = Events.OrderBy(e => e.EVENT_TIME);
                // Events are added in time order; Any and Max below run as separate queries on the
                // same IQueryable.
                foreach (QUEUE_EVENT e in SortedEvents)
                {
                    History.NewEvents.Add(e);
                }
                DateTime UpdateTime = DateTime.MinValue;
                if ( SortedEvents.Any() )
                {
                    // The newest event time becomes the state's update time and marks this as the
                    // initial load.
                    UpdateTime = SortedEvents.Max(e => e.EVENT_TIME);
                }
                LoadHistoricalData(History, UpdateTime);
            }
            return History;
        }

        /// <summary>
        /// Everything is built outside the lock so that database reads do not block PurgeEvents;
        /// only the swap of queueHistories and the publishing happen under the lock.
        /// </summary>
        void LoadQueueData()
        {
            // Data.Add throws if two queues share a QUEUE_ID.
            IEnumerable<QUEUE> AllQueues = Queues.GetQueues();
            Dictionary<long, QueueHistory> Data = new Dictionary<long, QueueHistory>();
            foreach (QUEUE q in AllQueues)
            {
                QueueHistory History = BuildQueueHistory(q);
                Data.Add(q.QUEUE_ID, History);
            }

            lock (this)
            {
                // The whole dictionary is replaced, so PurgeEvents never sees a half-built set.
                queueHistories = Data;
                foreach (QueueHistory History in Data.Values)
                {
                    bool Stored = RedisAccessServer.Store(History.State);
                }
            }
        }

        /// <summary>
        /// Re-aggregates every stored queue and agent with no update time, so Update is true and
        /// all averages are recomputed before each state is stored.
        /// </summary>
        void PurgeEvents()
        {
            lock (this)
            {
                foreach (QueueHistory History in queueHistories.Values)
                {
                    LoadHistoricalData(History, DateTime.MinValue);
                    bool Published = RedisAccessServer.Store(History.State);
                }

                foreach (global::RenveTec.AgentState History in agentsByUserId.Values)
                {
                    LoadHistoricalData(History, DateTime.MinValue);
                    bool Published = RedisAccessServer.Store(History.State);
                }
            }
        }

        /// <summary>
        /// Only a change notification carrying exactly "CallCenter" triggers a reload; null, empty
        /// and other values are ignored.
        /// </summary>
        void OnConfigParamsChanged(RedisAccess.ConfigParamGroup Group, string e)
        {
            if (!string.IsNullOrEmpty(e))
            {
                if (e == "CallCenter")
                {
                    Reload();
                }
            }
        }

        /// <summary>
        /// For each queue that Queues.GetQueues currently returns and each user of this server,
        /// deletes the matching history keys and their stored events.
        /// </summary>
        void RemoveUnusedStatistics()
        {
            IEnumerable<RedisHistoricalDataKey> Keys = RedisAccessServer.GetHistoryDataKeys();
            // Lazy filter, re-evaluated for every queue in the loop below.
            IEnumerable<RedisHistoricalDataKey> HistoryQueues = Keys.Where(k => k.TheObjectType == RedisHistoricalDataKey.ObjectType.Queue);
            foreach (QUEUE q in Queues.GetQueues())
            {
                foreach (BrasaDex.DataAccess.RedisHistoricalDataKey RemovedKey in HistoryQueues.Where(h => h.ObjectID == q.QUEUE_ID))
                {
                    RemoveQueueRedisHistoricalDataKey(RemovedKey);
                    //Remove events
                    bool RemoveEvents = BrasaDex.DataAccess.RedisAccessServer.RemoveHistoricEvents(RemovedKey);
                }
            }
            IEnumerable<RedisHistoricalDataKey> HistoryChannels = Keys.Where(k => k.TheObjectType == RedisHistoricalDataKey.ObjectType.Agent);
            IEnumerable<FENSATIX_USER> Users = CallMonitor.ActiveUsers.GetPBXServerUsers(Server.FENSATIX_SERVER_ID);
            foreach (FENSATIX_USER User in Users)
            {
                foreach (RedisHistoricalDataKey RemovedKey in HistoryChannels.Where(h => h.ObjectID == User.FENSATIX_USER_ID))
                {
                    RemoveAgentRedisHistoricalDataKey(RemovedKey);
                    //Remove events
                    bool RemoveEvents = BrasaDex.DataAccess.RedisAccessServer.RemoveHistoricEvents(RemovedKey);
                }
            }
        }
        #endregion // Local Methods

        #region Queue Formatting
        /// <summary>
        /// The doubled braces leave a literal {0} in the result, e.g. LogFormat "X" gives "X Queue
        /// {0}", ready for a later string.Format.
        /// </summary>
        string Host_Str => $"FensatixEventLogger_{LogFormat}";
        string QueueLogFormat => $"{LogFormat} Queue {{0}}";
        #endregion
        #region Call Formatting
        string CallLogFormat => $"{LogFormat} Call {{0}}";
        #endregion
        #region Agent Formatting
        string UserLogFormat => $"{LogFormat} Agent {{0}}";
        #endregion
        #region Conference Formatting
        string ConfLogFormat => $"{LogFormat} Conference {{0}}";
        #endregion
        #region Other
        
        /// <summary>
        /// Returns only the call state's start time.
        /// </summary>
        static DateTime GetStart(CALL_STATE state) { return state.START_TIME; }
        #endregion
        #region CallLog Formatting

        /// <summary>
        /// Same pattern as above; the trailing + or - is literal text in the template.
        /// </summary>
        private string CallTypeUpFormat => $"{LogFormat} Call {{0}} Type Participant +";
        private string CallTypeDownFormat => $"{LogFormat} Call {{0}} Type Participant -";
        private string CallFromUpFormat => $"{LogFormat} Call {{0}} From Participant +";
        private string CallFromDownFormat => $"{LogFormat} Call {{0}} From Participant -";
        private string CallWithUpFormat => $"{LogFormat} Call {{0}} With Participant +";
        #endregion
    }
}
