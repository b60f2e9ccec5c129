using System;
using System.Collections.Generic;
using System.Linq;
using MelbeRa;
using BrasaDex;
using BrasaDex.Objects;

namespace A
{
    public sealed partial class FensatixLoggerServer : IDisposable
    {
        private static Func<KeyValuePair<DateTime, TimeSpan>, double> intervalSecondsSelector;
        private static Func<AGENT_EVENT, long> timeToAnswerSelector;
        private static Func<AGENT_EVENT, long> serviceTimeSelector;
        private static Func<AGENT_EVENT, long> holdTimeSelector;

        /// <summary>
        /// Starts the phone-system client for Server with this monitor's handlers, or wakes it when
        /// it runs already, and starts the periodic job that writes the buffered history. A stopped
        /// client is replaced, so a changed address or port takes effect.
        /// </summary>
        private void WaitForConnection()
        {
            lock (this)
            {
                if (pbxClient == null || !pbxClient.Running)
                {
                    pbxClient = new PbxClient(Server);
                    pbxClient.Connecting += OnConnecting;
                    pbxClient.LoggedOn += OnConnected;
                    pbxClient.Initialize += SetEventWindow;
                    pbxClient.ServiceStarted += OnServiceStarted;
                    pbxClient.Call += OnCall;
                    pbxClient.QueueEvents += OnQueueEvent;
                    pbxClient.AgentEvents += OnAgentEvents;
                    pbxClient.Lines += QueueInstanceHandleEvent;
                    pbxClient.ServerInfo += OnServerInfo;
                    pbxClient.TimeOffset += OnTimeOffset;
                    pbxClient.Sites += OnServerList;
                    pbxClient.Users += callMonitorPBX_ActiveUsersChanged;
                    pbxClient.RealtimeQueues += callMonitorPBX_QueueCallsChanged;
                    pbxClient.ActiveCalls += OnActiveCalls;
                    pbxClient.PbxStarted += callMonitorPBX_PBXStarted;
                    pbxClient.ExpirationChanged += callMonitorPBX_ExpirationChanged;
                    pbxClient.PortChanged += callMonitorPBX_PortChanged;
                }
                pbxClient.Start(Server);
                if (bufferedEventsJob == null)
                {
                    bufferedEventsJob = new PeriodicJob(new Action(WriteBufferedEvents), bufferedEventsInterval, true);
                }
                bufferedEventsJob.Start();
            }
        }

        /// <summary>
        /// Stops the phone-system client and the periodic history job. Buffered history stays for
        /// the next start.
        /// </summary>
        public void StopMonitoring()
        {
            lock (this)
            {
                if (pbxClient != null)
                {
                    pbxClient.Stop();
                }
                if (bufferedEventsJob != null)
                {
                    bufferedEventsJob.Stop();
                }
            }
        }

        /// <summary>
        /// The job bufferedEventsJob: writes the buffered agent, queue and line history and ages the statistics.
        /// </summary>
        private void WriteBufferedEvents()
        {
            WriteHistoryEvents();
            CommitQueueEvents();
            CommitLineEvents();
            PurgeEvents();
        }

        private void LoadQueues()
        {
            Queues = new QueueCache(Server.FENSATIX_SERVER_ID);
        }

        /// <summary>
        /// Full reload after a change of the CallCenter settings: queue statistics first, because
        /// the agents are replayed into them.
        /// </summary>
        private void Reload()
        {
            LoadQueueData();
            LoadAgents();
        }

        private void SetQueueStateEventIfNewer(QueueHistory history, DateTime eventTime)
        {
            if (eventTime > history.State.UpdateTime)
            {
                history.State.UpdateTime = eventTime;
            }
        }

        private void logUserLogoutEvent(IEnumerable<UserInfo> users)
        {
            foreach (UserInfo user in users)
            {
                ErrorLog.LogInfo("User {0} logged out of {1}", user.USER_NAME, Server.ADDRESS);
            }
        }

        private static double IntervalSeconds(KeyValuePair<DateTime, TimeSpan> interval)
        {
            return interval.Value.TotalSeconds;
        }

        private static long TimeToAnswerValue(AGENT_EVENT agentEvent)
        {
            return agentEvent.EVENT_VALUE;
        }

        private static long ServiceTimeValue(AGENT_EVENT agentEvent)
        {
            return agentEvent.EVENT_VALUE;
        }

        private static long HoldTimeValue(AGENT_EVENT agentEvent)
        {
            return agentEvent.EVENT_VALUE;
        }

        /// <summary>
        /// The log of live queue events (OnQueueEvent): saves them, then hands them to the Redis
        /// history channels, as AgentEventSave.SaveAndForward does for agent events.
        /// </summary>
        private QueueEventLog ServerCallEventLog
        {
            get { return new QueueEventLog(this); }
        }

        private sealed class QueueEventLog
        {
            private readonly FensatixLoggerServer owner;

            public QueueEventLog(FensatixLoggerServer owner)
            {
                this.owner = owner;
            }

            public void AddRange(List<QUEUE_EVENT> queueEvents)
            {
                using (ExclusiveEntities context = new ExclusiveEntities())
                {
                    foreach (QUEUE_EVENT queueEvent in queueEvents)
                    {
                        context.QUEUE_EVENT.Add(queueEvent);
                    }
                    context.SaveChanges();
                }
                owner.AddQueueEventRedisHistoricalData(queueEvents);
            }
        }

        private sealed partial class AgentEventSave
        {
            public List<AGENT_EVENT> agentEvents;

            public FensatixLoggerServer owner;
        }
    }
}
