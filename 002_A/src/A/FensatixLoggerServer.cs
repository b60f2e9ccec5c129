/*
 * Keeps one monitored telephony server's live call and queue state in line with what the server
 * reports. The constructor loads lookup tables, queues, line groups and agents, then subscribes to
 * config changes and RPC requests before running UpdateServerMonitorConfiguration once. That
 * method picks a status, restarts monitoring when the address, port, ticket or monitored flag
 * calls for it, and waits for a connection. OnActiveCalls takes each reported list of active call
 * IDs and drops IDs older than 24 hours. It then trims each queue history and activeCallStartTimes
 * to that list and raises ActiveCallIdsChanged. Shared state is guarded by lock(this), while event
 * subscription uses lock-free compare-exchange loops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using MelbeRa;
using BrasaDex.Objects;
using BrasaDex.DataAccess;
using BrasaDex;
using Newtonsoft.Json.Linq;
using DebugLog = RenveTec.DebugLog;

namespace A
{
    using Agent = global::RenveTec.AgentState;

    public sealed partial class FensatixLoggerServer : IDisposable
	{
		/// <summary>
		/// Backing delegates for the public events below; the custom add/remove accessors update
		/// them atomically.
		/// </summary>
		private event EventHandler<ServerStateEventArgs> serverDataChanged;
		private event EventHandler<CallQueueEventArgs> activeCallIdsChanged;
		private event EventHandler<CallEventArgs> queueHistoryChanged;
		private event EventHandler monitoringStarted;
		private event EventHandler monitoringStopped;

		/// <summary>
		/// Aggregate state for this server; UserCount and QueueCount are filled in by the
		/// constructor.
		/// </summary>
		private readonly ServerState serverState;
		/// <summary>
		/// Set to true by the constructor, so its own call to UpdateServerMonitorConfiguration does
		/// not restart threads for an unmonitored server. Volatile so reads from other threads see
		/// the latest write.
		/// </summary>
		private volatile bool notReady = false;
		private PbxClient pbxClient;
		private Dictionary<string, long> localTimeIdsByTz;
		private Dictionary<string, long> localTimeIdsByIanaTz;
		public Dictionary<long, long> localTimeIdsByServerId;
		/// <summary>
		/// Keyed by call ID string; entries whose IDs are missing from a reported active list are
		/// removed in OnActiveCalls.
		/// </summary>
		private readonly Dictionary<string, DateTime> activeCallStartTimes;
		/// <summary>
		/// Starts at DateTime.MaxValue, so any real start time compares as older.
		/// </summary>
		private DateTime storedOldestActiveStart;
		private volatile bool initialLoadDone;
		private PeriodicJob initialLoadJob;
		private PeriodicJob bufferedEventsJob;
		/// <summary>
		/// Fixed one-minute period, set by the field initializer on both constructors.
		/// </summary>
		private readonly TimeSpan bufferedEventsInterval = TimeSpan.FromMinutes(1);
		private Dictionary<long, QueueHistory> queueHistories;
		/// <summary>
		/// Maps call ID strings to a long key.
		/// </summary>
		private readonly Dictionary<string, long> queueIdsByCallId;
		private Dictionary<string, long> queueEventTypeIds;
		private long hs;
		private long ht;
		private long hu;
		private long hv;
		private long hw;
		private long hx;
		private long hy;
		private long hz;
		private long ia;
		private long ib;
		private long ic;
		private long id;
		private long ie;
		private long ig;
		private long ih;
		private long ii;
		private long ij;
		private long ik;
		private long il;
		/// <summary>
		/// Pending event sets; they are created near the end of the constructor, after
		/// LoadQueueData and LoadAgents.
		/// </summary>
		private readonly HashSet<QUEUE_EVENT> pendingQueueEvents;
		/// <summary>
		/// Two-level lookup: outer long key, then inner long key, to a historical data key.
		/// </summary>
		private readonly Dictionary<long, Dictionary<long, RedisHistoricalDataKey>> queueHistoricalDataKeys;
		private Dictionary<long, Agent> agentsByUserId;
		private Dictionary<string, long> agentEventTypeIds;
		private long statusChangeEventTypeId;
		private long callAnsweredEventTypeId;
		private long callAbandonedEventTypeId;
		private long callEndedEventTypeId;
		private long callTransferredInEventTypeId;
		private long callTransferredOutEventTypeId;
		private long automaticRecordingEventTypeId;
		private Dictionary<string, long> agentStatusIds;
		private Dictionary<long, string> agentStatusNames;
		private long loginStatusId;
		private long logoutStatusId;
		private long idleStatusId;
		private long courtesy6StatusId;
		private long readyStatusId;
		private readonly HashSet<AGENT_EVENT> pendingAgentEvents;
		private readonly Dictionary<long, Dictionary<long, RedisHistoricalDataKey>> agentHistoricalDataKeys;
		private readonly HashSet<LineEvent> pendingLineEvents;
		private bool disposed;
		private FENSATIX_SERVER server;
		private QueueCache queues;
		private LineStateTracker lineGroups;
		private RenveTec.RenveTec callMonitor;
		/// <summary>
		/// Counts calls to RemoveOldActiveCallIds and throttles its info logging.
		/// </summary>
		private int removeOldActiveCallIDsEntryCount;

		/// <summary>
		/// Runs no setup: serverState and the readonly collections stay null. Only
		/// bufferedEventsInterval is set, by its field initializer.
		/// </summary>
		public FensatixLoggerServer()
		{
		}

		public FensatixLoggerServer(
		  FENSATIX_SERVER server,
		  RenveTec.RenveTec callMonitor)
		{
			// Must be set before UpdateServerMonitorConfiguration runs at the end of this
			// constructor. For an unmonitored or ticketless server, that keeps
			// restartServerThreads false.
			notReady = true;
			CallMonitor = callMonitor;
			Server = server;
			__removeOldActiveCallIDsEntryCount = 0;
			serverState = new ServerState(server);
			// The user count is the number of active users the call monitor reports for this
			// server's ID.
			serverState.UserCount = (long)CallMonitor.ActiveUsers.GetPBXServerUsers(server.FENSATIX_SERVER_ID).Count<FENSATIX_USER>();
			using (ExclusiveEntities exclusiveEntities = new ExclusiveEntities())
			{
				// Looks up DialPlan alarms by field name and passes only the first match of each
				// kind to ModifyAlarm. With no match, nothing happens.
				IQueryable<ALARM> dirtyFlagAlarms = exclusiveEntities.ALARM.Where<ALARM>(alarm => alarm.OBJECT_TYPE == "DialPlan" && alarm.FIELD_NAME == "dirty_flag");
				if (dirtyFlagAlarms.Any<ALARM>())
					ModifyAlarm(dirtyFlagAlarms.First<ALARM>());
				IQueryable<ALARM> enableValidationFlagAlarms = exclusiveEntities.ALARM.Where<ALARM>(alarm => alarm.OBJECT_TYPE == "DialPlan" && alarm.FIELD_NAME == "enable_validation_flag");
				if (enableValidationFlagAlarms.Any<ALARM>())
					ModifyAlarm(enableValidationFlagAlarms.First<ALARM>());
			}
			// These collections are created before the Load* calls that follow, which run against
			// the initialized fields.
			activeCallStartTimes = new Dictionary<string, DateTime>();
			storedOldestActiveStart = DateTime.MaxValue;
			initialLoadDone = false;
			queueHistories = new Dictionary<long, QueueHistory>();
			queueIdsByCallId = new Dictionary<string, long>();
			queueHistoricalDataKeys = new Dictionary<long, Dictionary<long, RedisHistoricalDataKey>>();
			agentsByUserId = new Dictionary<long, Agent>();
			agentHistoricalDataKeys = new Dictionary<long, Dictionary<long, RedisHistoricalDataKey>>();
			LoadLocalTimeZones();
			LoadServerTimeZones();
			LoadEventTypes();
			LoadAgentStatuses();
			LoadQueueEventTypes();
			Queues = new QueueCache(server.FENSATIX_SERVER_ID);
			// QueueCount is taken from the freshly built QueueCache, so it reflects the queues
			// loaded for this server ID.
			serverState.QueueCount = (long)Queues.GetQueues().Count<QUEUE>();
			LineGroups = new LineStateTracker(server.FENSATIX_SERVER_ID);
			LoadQueueData();
			LoadAgents();
			pendingAgentEvents = new HashSet<AGENT_EVENT>();
			pendingQueueEvents = new HashSet<QUEUE_EVENT>();
			pendingLineEvents = new HashSet<LineEvent>();
			// Handlers are hooked up before the first registration pass, so a config change or RPC
			// request can arrive while UpdateServerMonitorConfiguration(server) is still running.
			RedisAccess.ConfigParamEvent += new RedisAccess.ConfigParamEventHandler(OnConfigParamsChanged);
			RedisRPCServer.RegisterRequestHandler(server.FENSATIX_SERVER_ID, new RedisRPCServer.JsonRpcRequestHandler(OnCallStart));
			UpdateServerMonitorConfiguration(server);
			// Logs the exit through an encoded message key.
			DebugLog.Write(EncodedStrings.Get(1650), "Exit", new object[0]);
		}

		public FENSATIX_SERVER Server
		{
			get
			{
				return server;
			}
			protected set
			{
				server = value;
			}
		}

		public QueueCache Queues
		{
			get
			{
				return queues;
			}
			protected set
			{
				queues = value;
			}
		}

		public LineStateTracker LineGroups
		{
			get
			{
				return lineGroups;
			}
			protected set
			{
				lineGroups = value;
			}
		}

		/// <summary>
		/// Held privately; the constructor uses it to count active users for the server.
		/// </summary>
		private RenveTec.RenveTec CallMonitor
		{
			get
			{
				return callMonitor;
			}
			set
			{
				callMonitor = value;
			}
		}

		public event EventHandler<ServerStateEventArgs> ServerDataChanged
		{
			add
			{
				// Lock-free add: read the current delegate, build the combined one, and publish it
				// only if the field still holds what was read. If another thread changed it in
				// between, CompareExchange returns the new value and the loop retries.
				EventHandler<ServerStateEventArgs> eventHandler = serverDataChanged;
				EventHandler<ServerStateEventArgs> comparand;
				do
				{
					comparand = eventHandler;
					EventHandler<ServerStateEventArgs> updatedHandler = (EventHandler<ServerStateEventArgs>)Delegate.Combine(comparand, value);
					eventHandler = Interlocked.CompareExchange<EventHandler<ServerStateEventArgs>>(ref serverDataChanged, updatedHandler, comparand);
				}
				while (eventHandler != comparand);
			}
			remove
			{
				// Same compare-exchange retry as add, using Delegate.Remove; removing a handler
				// that is not present leaves the list unchanged.
				EventHandler<ServerStateEventArgs> eventHandler = serverDataChanged;
				EventHandler<ServerStateEventArgs> comparand;
				do
				{
					comparand = eventHandler;
					EventHandler<ServerStateEventArgs> updatedHandler = (EventHandler<ServerStateEventArgs>)Delegate.Remove(comparand, value);
					eventHandler = Interlocked.CompareExchange<EventHandler<ServerStateEventArgs>>(ref serverDataChanged, updatedHandler, comparand);
				}
				while (eventHandler != comparand);
			}
		}

		public event EventHandler<CallQueueEventArgs> ActiveCallIdsChanged
		{
			add
			{
				EventHandler<CallQueueEventArgs> eventHandler = activeCallIdsChanged;
				EventHandler<CallQueueEventArgs> comparand;
				do
				{
					comparand = eventHandler;
					EventHandler<CallQueueEventArgs> updatedHandler = (EventHandler<CallQueueEventArgs>)Delegate.Combine(comparand, value);
					eventHandler = Interlocked.CompareExchange<EventHandler<CallQueueEventArgs>>(ref activeCallIdsChanged, updatedHandler, comparand);
				}
				while (eventHandler != comparand);
			}
			remove
			{
				EventHandler<CallQueueEventArgs> eventHandler = activeCallIdsChanged;
				EventHandler<CallQueueEventArgs> comparand;
				do
				{
					comparand = eventHandler;
					EventHandler<CallQueueEventArgs> updatedHandler = (EventHandler<CallQueueEventArgs>)Delegate.Remove(comparand, value);
					eventHandler = Interlocked.CompareExchange<EventHandler<CallQueueEventArgs>>(ref activeCallIdsChanged, updatedHandler, comparand);
				}
				while (eventHandler != comparand);
			}
		}

		public event EventHandler<CallEventArgs> QueueHistoryChanged
		{
			add
			{
				EventHandler<CallEventArgs> eventHandler = queueHistoryChanged;
				EventHandler<CallEventArgs> comparand;
				do
				{
					comparand = eventHandler;
					EventHandler<CallEventArgs> updatedHandler = (EventHandler<CallEventArgs>)Delegate.Combine(comparand, value);
					eventHandler = Interlocked.CompareExchange<EventHandler<CallEventArgs>>(ref queueHistoryChanged, updatedHandler, comparand);
				}
				while (eventHandler != comparand);
			}
			remove
			{
				EventHandler<CallEventArgs> eventHandler = queueHistoryChanged;
				EventHandler<CallEventArgs> comparand;
				do
				{
					comparand = eventHandler;
					EventHandler<CallEventArgs> updatedHandler = (EventHandler<CallEventArgs>)Delegate.Remove(comparand, value);
					eventHandler = Interlocked.CompareExchange<EventHandler<CallEventArgs>>(ref queueHistoryChanged, updatedHandler, comparand);
				}
				while (eventHandler != comparand);
			}
		}

		public event EventHandler MonitoringStarted
		{
			add
			{
				EventHandler eventHandler = monitoringStarted;
				EventHandler comparand;
				do
				{
					comparand = eventHandler;
					EventHandler updatedHandler = (EventHandler)Delegate.Combine(comparand, value);
					eventHandler = Interlocked.CompareExchange<EventHandler>(ref monitoringStarted, updatedHandler, comparand);
				}
				while (eventHandler != comparand);
			}
			remove
			{
				EventHandler eventHandler = monitoringStarted;
				EventHandler comparand;
				do
				{
					comparand = eventHandler;
					EventHandler updatedHandler = (EventHandler)Delegate.Remove(comparand, value);
					eventHandler = Interlocked.CompareExchange<EventHandler>(ref monitoringStarted, updatedHandler, comparand);
				}
				while (eventHandler != comparand);
			}
		}

		public event EventHandler MonitoringStopped
		{
			add
			{
				EventHandler eventHandler = monitoringStopped;
				EventHandler comparand;
				do
				{
					comparand = eventHandler;
					EventHandler updatedHandler = (EventHandler)Delegate.Combine(comparand, value);
					eventHandler = Interlocked.CompareExchange<EventHandler>(ref monitoringStopped, updatedHandler, comparand);
				}
				while (eventHandler != comparand);
			}
			remove
			{
				EventHandler eventHandler = monitoringStopped;
				EventHandler comparand;
				do
				{
					comparand = eventHandler;
					EventHandler updatedHandler = (EventHandler)Delegate.Remove(comparand, value);
					eventHandler = Interlocked.CompareExchange<EventHandler>(ref monitoringStopped, updatedHandler, comparand);
				}
				while (eventHandler != comparand);
			}
		}

		/// <summary>
		/// Decides whether monitoring must restart, installs the new server record, sets a status
		/// from the monitored flag and ADD_TIME, and waits for a connection when monitoring is due.
		/// Any exception is logged and swallowed, and the exit log still runs.
		/// </summary>
		public void UpdateServerMonitorConfiguration(FENSATIX_SERVER server)
		{
			// The lambda defers string formatting until the debug log actually writes.
			DebugLog.Write("FeatureMonitor.RegisterMonitoringServer", () => string.Format("server.JID={0}, server.ADDRESS={1}, server.MONITORED={2}, server.TICKET={3} base.he={4}", server.JID, server.ADDRESS, server.MONITORED, server.TICKET, notReady));
			try
			{
				bool restartServerThreads = false;
				bool restartMonitoringThread = false;
				// The first lock reads the flags and compares the new record with the stored
				// Server before anything is replaced.
				lock (this)
				{
					// A server that is unmonitored or has no ticket forces a thread restart only
					// while notReady is false. The constructor sets notReady to true.
					if (!server.MONITORED || string.IsNullOrEmpty(server.TICKET))
					{
						if (!notReady)
							restartServerThreads = true;
					}
					if (server.MONITORED && !string.IsNullOrEmpty(server.TICKET))
						restartMonitoringThread = true;
					// Address or port changes force a restart only when monitoring will run. For
					// example, a port change on a monitored server with a ticket restarts; the
					// same change on an unmonitored server does not.
					if (Server.ADDRESS != server.ADDRESS || Server.PORT != server.PORT)
					{
						if (restartMonitoringThread)
							restartServerThreads = true;
					}
				}
				if (restartServerThreads)
				{
					DebugLog.Write("FeatureMonitor.RegisterMonitoringServer", () => "Restarting monitoring threads.");
					// Monitoring is stopped and the status is set to Restarting before the final
					// status is set below.
					StopMonitoring();
					SetServerStatus(ServerStatus.Restarting, DateTime.UtcNow);
					DebugLog.Write("FeatureMonitor.RegisterMonitoringServer", () => "Done restarting monitoring threads.");
				}
				// Each branch inside the next lock assigns serverStatus, so Removed is not what
				// gets stored.
				ServerStatus serverStatus = ServerStatus.Removed;
				DebugLog.Write("FeatureMonitor.RegisterMonitoringServer", () => string.Format("add.restartServerThreads={0}, add.restartMonitoringThread={1}, add.JID={2}", restartServerThreads, restartMonitoringThread, server.JID));
				lock (this)
				{
					// The stored server is replaced before the status is chosen.
					Server = server;
					if (!server.MONITORED)
					{
						serverStatus = ServerStatus.Unmonitored;
						DebugLog.Write("FeatureMonitor.RegisterMonitoringServer", () => string.Format("add.serverStatus={0}", serverStatus));
					}
					else
					{
						DateTime utcNow = DateTime.UtcNow;
						// A server added under 20 seconds ago is Registering; otherwise it is
						// Monitoring. E.g. ADD_TIME 5 s ago gives Registering, 30 s ago gives
						// Monitoring. An ADD_TIME in the future gives a negative span, which also
						// counts as Registering.
						if (utcNow.Subtract(server.ADD_TIME) < TimeSpan.FromSeconds(20.0))
						{
							serverStatus = ServerStatus.Registering;
							DebugLog.Write("FeatureMonitor.RegisterMonitoringServer", () => string.Format("add.serverStatus={0}", serverStatus));
						}
						else
						{
							serverStatus = ServerStatus.Monitoring;
							DebugLog.Write("FeatureMonitor.RegisterMonitoringServer", () => string.Format("add.serverStatus={0}", serverStatus));
						}
					}
				}
				SetServerStatus(serverStatus, DateTime.UtcNow);
				if (restartMonitoringThread)
				{
					DebugLog.Write("FeatureMonitor.RegisterMonitoringServer", () => string.Format("restartMonitoringThread.WakeUp(JID={0})", server.JID));
					// Runs outside the lock, so other locked handlers can proceed while waiting
					// for the connection.
					WaitForConnection();
					DebugLog.Write("FeatureMonitor.RegisterMonitoringServer", () => string.Format("Done with restartMonitoringThread.WakeUp(JID={0})", server.JID));
				}
			}
			catch (Exception ex)
			{
				ErrorLog.Log(ex);
				DebugLog.Write("FeatureMonitor.RegisterMonitoringServer", () => string.Format("Exception={0}", ex.Message));
			}
			DebugLog.Write("FeatureMonitor.RegisterMonitoringServer", "Exit", new object[0]);
		}

		/// <summary>
		/// The disposed flag makes repeat calls no-ops. Teardown undoes the constructor's RPC
		/// registration and config subscription after stopping monitoring.
		/// </summary>
		public void Dispose()
		{
			if (disposed)
				return;
			disposed = true;
			StopMonitoring();
			RedisRPCServer.UnregisterRequestHandler(Server.FENSATIX_SERVER_ID);
			// A new delegate instance can unsubscribe because delegate equality compares target
			// and method.
			RedisAccess.ConfigParamEvent -= new RedisAccess.ConfigParamEventHandler(OnConfigParamsChanged);
		}

		public void RequestCallHistory()
		{
			// Without a client, or while it is not monitoring, the request is silently skipped.
			if (pbxClient == null || !pbxClient.Monitoring)
				return;
			pbxClient.RequestActiveCalls();
		}

		private int __removeOldActiveCallIDsEntryCount
		{
			get
			{
				return removeOldActiveCallIDsEntryCount;
			}
			set
			{
				removeOldActiveCallIDsEntryCount = value;
			}
		}

		/// <summary>
		/// Returns a new set that leaves out call IDs whose latest CALL_STATE start is more than 24
		/// hours from now in either direction. IDs with no CALL row, or no CALL_STATE row yet, are
		/// always kept.
		/// </summary>
		private StringListEventArgs RemoveOldActiveCallIds(StringListEventArgs activeCallIds)
		{
			// Removal happens on a copy, so enumerating activeCallIds.Values is not disturbed.
			List<string> remainingCallIds = activeCallIds.Values.ToList<string>();
			foreach (string callId in activeCallIds.Values)
			{
				// Opens a separate entity context for each call ID.
				using (FBEntities fbEntities = UnitTestAware.FBEntities())
				{
					CALL call = fbEntities.CALL.Where<CALL>(storedCall => storedCall.CALL_ID_STRING == callId).FirstOrDefault<CALL>();
					if (call != null && call.CALL_STATE.Any())
					{
						DateTime maxStartTime = call.CALL_STATE.Max<CALL_STATE, DateTime>(state => state.START_TIME);
						// Duration makes the check symmetric: a latest start 30 hours ago, or 30
						// hours ahead, is removed; one 2 hours ago is kept.
						TimeSpan endTime = DateTime.UtcNow - maxStartTime;
						if (endTime.Duration().TotalHours > 24.0)
						{
							// Only logs on calls where the counter is 0, 120, 240 and so on. On
							// those calls every removed ID is logged.
							if (__removeOldActiveCallIDsEntryCount % 120 == 0)
								ErrorLog.LogInfo("Removing CallID string '{0}', from server state after 24 hours have passed.", callId);
							remainingCallIds.Remove(callId);
						}
					}
				}
			}
			// The counter rises once per call, not once per removed ID.
			++__removeOldActiveCallIDsEntryCount;
			return new StringListEventArgs((IEnumerable<string>)remainingCallIds);
		}

		private void OnActiveCalls(object sender, StringListEventArgs reportedCallIds)
		{
			DebugLog.Write("FeatureMonitor.HandleClusterConfig", "Enter", new object[0]);
			lock (this)
			{
				// The parameter is reassigned, so the filtered list is used both for trimming and
				// for the event raised below.
				reportedCallIds = RemoveOldActiveCallIds(reportedCallIds);
				foreach (QueueHistory history in queueHistories.Values)
				{
					bool callIdsByStartOfWaitChanged = false;
					// Works on a snapshot, so entries can be removed from the live collection
					// while looping.
					KeyValuePair<DateTime, string>[] callIdsByStartOfWait = history.CallIdsByStartOfWait.ToArray<KeyValuePair<DateTime, string>>();
					for (int index = 0; index < callIdsByStartOfWait.Length; ++index)
					{
						KeyValuePair<DateTime, string> entry = callIdsByStartOfWait[index];
						// Any waiting entry whose call ID is missing from the reported list is
						// dropped. E.g. reported {A,B} with waiting {A,C} removes C.
						if (!reportedCallIds.Values.Contains<string>(entry.Value))
						{
							DebugLog.Write("FeatureMonitor.HandleClusterConfig", () => "ActiveStateIDS changed, updating to new server copy.");
							history.CallIdsByStartOfWait.Remove(entry.Key);
							callIdsByStartOfWaitChanged = true;
						}
					}
					bool serverStateActiveCallIdChanged = false;
					// Same snapshot-and-remove approach for the history's active call IDs.
					string[] activeCallIds = history.State.ActiveCallIds.ToArray<string>();
					for (int index = 0; index < activeCallIds.Length; ++index)
					{
						string callId = activeCallIds[index];
						if (!reportedCallIds.Values.Contains<string>(callId))
						{
							DebugLog.Write("FeatureMonitor.HandleClusterConfig", () => "ActiveCallIds changed, updating to new server copy.");
							history.State.ActiveCallIds.Remove(callId);
							serverStateActiveCallIdChanged = true;
						}
					}
					DebugLog.Write("FeatureMonitor.HandleClusterConfig", () => string.Format("serverStateActiveCallIdChanged={0}, callIdsByStartOfWaitChanged={1}", serverStateActiveCallIdChanged, callIdsByStartOfWaitChanged));
					// && binds tighter than ||: a change to active IDs always stores the state,
					// while a change only in wait order stores it only when ParseQueueEventQueue(history, null,
					// false) returns true.
					if (serverStateActiveCallIdChanged || callIdsByStartOfWaitChanged && ParseQueueEventQueue(history, null, false))
					{
						DebugLog.Write("FeatureMonitor.HandleClusterConfig", () => string.Format("Storing Server State: Current={0}", history.State.ToString()));
						RedisAccessServer.Store(history.State);
					}
				}
				// Trims activeCallStartTimes down to the IDs that are still active; keys are copied first so they
				// can be removed during the loop.
				foreach (string callId in activeCallStartTimes.Keys.ToArray<string>())
				{
					if (!reportedCallIds.Values.Contains<string>(callId))
						activeCallStartTimes.Remove(callId);
				}
			}
			// Copying the delegate to a local means a concurrent unsubscribe cannot null it
			// between the check and the call. The event is raised outside the lock.
			EventHandler<CallQueueEventArgs> eventHandler = activeCallIdsChanged;
			if (eventHandler != null)
				eventHandler(this, new CallQueueEventArgs(Server.FENSATIX_SERVER_ID, reportedCallIds.Values));
			DebugLog.Write("FeatureMonitor.HandleClusterConfig", "Exit", new object[0]);
		}
    }
}
