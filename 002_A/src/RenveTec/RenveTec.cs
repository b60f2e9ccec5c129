/*
 * Keeps one monitor object per active server row in the database, turns the call events those
 * monitors report into per-call ActiveCallState records, and writes finished calls with their
 * CALL_STATE rows to the database, while mirroring live calls and the overall system state into
 * redis. The service starts in restore mode. ManageState builds every shared collection,
 * subscribes to configuration-change events and starts four periodic jobs; CacheStateJobs stops
 * them, stores every completed call and disposes the monitors. All shared collections are guarded
 * by the static Lock. Historic events for calls not yet tracked are cached and replayed by
 * NewCheckCalls once no server is still initiating a connection, and a per-minute check-in asks
 * monitoring servers for their active call ids so that calls no server reports are marked dead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using FirebirdSql.Data.FirebirdClient;
using MelbeRa;
using Fensatix.Interact.Portal;
using Fensatix.Interact.Server;
using BrasaDex;
using BrasaDex.Objects;
using BrasaDex.DataAccess;
using BrasaDex.BusinessLogic;
using BrasaDex.Query;
using A;

namespace RenveTec
{
    public sealed partial class RenveTec
    {
        // Lock around all collections that attempt to remain in sync with one another.
        public static Object Lock = new Object();

        // A collection of Fensatix Server Monitor objects for each monitored Fensatix Server.
        private Dictionary<long, FensatixLoggerServer> mFensatixServers;

        // List of servers in process of adding a connection.
        private HashSet<long> mInitiatingConnection;

        // List of servers waiting for a call list response.
        private HashSet<long> mOnlineWaitLogin;

        // Active call lists received from the servers, keyed by server id.
        private Dictionary<long, IEnumerable<string>> mServerResponses;

        // List of CDR events to process when the response handler checks in.
        private HashSet<CallEventArgs> mCachedCDREvents;

        // A collection of active call objects keyed by call ID.
        private Dictionary<string, ActiveCallState> mActiveCalls;

        // An lookup table for fensatix STATE TIME_ZONEs.
        private Dictionary<string, LOCAL_TIME> mLocalTimeZones;

        // An lookup table to STATE table id's by state description.
        private Dictionary<string, long> mStates;

        // An lookup table to SCOPE table id's by scope description.
        private Dictionary<string, long> mScopes;

        // An lookup table to CALL_TERMINATOR table id's by terminator description.
        private Dictionary<string, long> mTerminators;

        // The current state of all monitored Fensatix Servers. 
        private SystemState mSystemState;

        // An accessor to Fensatix firmware latest version information.
        private LatestVersionRequest.JSONResult mCurrentUpgrade;

        // Boolean indicating monitoring should stop.
        private bool mShuttingDown;
        
        // Periodic Jobs
 
        // Process cached data.
        private PeriodicJob mProcessCachedData;

        // Process waiting servers and historic data.
        private PeriodicJob mServerCheckIn;

        // Update latest firmware version. 
        private PeriodicJob mUpdateFirmwareVersion;

        // Database maintenance.
        private PeriodicJob mDatabaseMaintenance;

        // Lookup for captured active user objects.
        private UserCache mActiveUsers;

        /// <summary>
        /// Every collection stays null here and is only created by ManageState, so the other
        /// methods that use them depend on restore mode having been exited first. The initial
        /// state, with restore mode active, is pushed to redis at once. The handler registered
        /// under id 0 receives the enter and exit restore-mode requests that drive CacheStateJobs
        /// and ManageState.
        /// </summary>
        public RenveTec() {

            // Monitoring counts as stopped until ManageState clears this flag; CacheStateJobs sets
            // it again.
            mShuttingDown = true; 
            mCurrentUpgrade = null;
            mSystemState = new SystemState();

            // During service startup we remain in restore mode until the state is managed.
            mSystemState.RestoreModeActive = true;
            bool DidStore = RedisAccessServer.Store(mSystemState);

            // Restore mode requests are serviced from the redis server event queue. 
            RedisRPCServer.RegisterRequestHandler(0, 
                new RedisRPCServer.JsonRpcRequestHandler(ManageStateJobRequest));
        }

        /// <summary>
        /// ManageState sets this to a new UserCache each time restore mode ends; before that it is
        /// null, so AddServerMonitor and AddAgentProbe rely on ManageState having run.
        /// </summary>
        public UserCache ActiveUsers {
            get {
                return mActiveUsers;
            }
            protected set {
                mActiveUsers = value;
            }
        }

        /// <summary>
        /// Builds the lookup keyed by TZ from every LOCAL_TIME row. When several rows share one TZ
        /// value, the first one enumerated is kept and later ones are skipped instead of throwing
        /// on the duplicate key. UpdateActiveCall and BuildCallFromActiveCallState fall back to
        /// this table whenever Globals.FensatixTimeZones is empty. It runs from ManageState with
        /// Lock held.
        /// </summary>
        void CacheLocalTimeZones() {
            mLocalTimeZones = new Dictionary<string,LOCAL_TIME>();
            using (var FensatixEntities = new ExclusiveEntities()) {
                foreach (var stateTimeZone in FensatixEntities.LOCAL_TIME) {
                    if (!mLocalTimeZones.ContainsKey(stateTimeZone.TZ)) {
                        mLocalTimeZones.Add(stateTimeZone.TZ, stateTimeZone);
                    }
                }
            }
        }

        /// <summary>
        /// Handles a monitor announcing that its server was added. If the server id is already
        /// marked as initiating, cached historic events from that id are dropped first, since the
        /// server may carry a new id or be restored from a backup. The id is then marked as
        /// initiating, which holds back NewCheckCalls and CheckWaitingServers until CheckCalls
        /// removes it.
        /// </summary>
        private void OMServerAdded(object sender, EventArgs e) {
            var server = sender as FensatixLoggerServer;
            lock (Lock) {

                // Remove old cached calls when a server is added again, may have new server id or be restored from backup.
                if (mInitiatingConnection.Contains(server.Server.FENSATIX_SERVER_ID)) {
                    mInitiatingConnection.Remove(server.Server.FENSATIX_SERVER_ID);
                    // The set is rebuilt through a filter rather than edited in place; e.g. cached
                    // events from servers 3, 5 and 5 with server 5 re-added leave only the event
                    // from server 3.
                    mCachedCDREvents = new HashSet<CallEventArgs>(
                        mCachedCDREvents.Where(x => (x.Call.ServerID != server.Server.FENSATIX_SERVER_ID)));
                }

                // The server was added, update state.
                mInitiatingConnection.Add(server.Server.FENSATIX_SERVER_ID);
            }
        }

        /// <summary>
        /// Answers a JSON-RPC request to enter or exit restore mode. Entering runs CacheStateJobs
        /// and exiting runs ManageState, both while this method holds Lock; Lock is a plain
        /// monitor, so those methods re-enter it on the same thread, and the outer lock stays held
        /// for the whole of either method, including the three-second pause in CacheStateJobs.
        /// Entering while already in restore mode, exiting while not in it, or any other method
        /// name replaces the response with an InvalidRequest error and changes nothing.
        /// </summary>
        private void ManageStateJobRequest(object sender, JsonRpcRequestEventArgs e) {
            
            // Assume success.
            var Request = e.Request;
            // The success property is added to the incoming request object itself, so the same
            // JObject carries it into the default response built next.
            Request.Add(new JProperty(FensatixJsonRpc.SuccessPropertyName, FensatixJsonRpc.SuccessText));
            var Response = new JsonRpcResponse(Request);

            // Extract Request information.
            string RequestMethod = (string)(Request)[FensatixJsonRpc.MethodPropertyName];

            lock (Lock) {
                if (RequestMethod == FensatixJsonRpc.MethodEnterRestoreMode) {
                    if (!mSystemState.RestoreModeActive) {
                        CacheStateJobs();
                    }
                    else {
                        Response = new JsonRpcResponse(
                            Request, JsonRpcError.InvalidRequest, "Restore mode is already active");
                    }
                }
                else if (RequestMethod == FensatixJsonRpc.MethodExitRestoreMode) {
                    if (mSystemState.RestoreModeActive) {
                        ManageState();
                    }
                    else {
                        Response = new JsonRpcResponse(
                            Request, JsonRpcError.InvalidRequest, "Restore mode is not active");
                    }
                }
                else {
                    Response = new JsonRpcResponse(
                        Request, JsonRpcError.InvalidRequest, "Unknown restore mode request");
                }
            }
            // Response to client.
            e.Response = Response;
        }

        /// <summary>
        /// Logs the status change and recomputes the stored system state. When the sender is a
        /// monitor, the closing log line names its status and the method returns early, so the
        /// "End" line is only written for other senders.
        /// </summary>
        private void OMServerStatusChanged(object sender, ServerStateEventArgs e) {
            if (sender is FensatixLoggerServer) {
                var server = (FensatixLoggerServer)sender;
                DebugLog.Write("OMServerStatusChanged",
                    () => string.Format("Server status {0}: {1}", server.ConnectionStatus, e.ToString()));
            }
            else {
                DebugLog.Write("OMServerStatusChanged", "Begin");
            }
            UpdateSystemState();
            if (sender is FensatixLoggerServer) {
                var server = (FensatixLoggerServer)sender;
                DebugLog.Write("OMServerStatusChanged",
                    () => string.Format("System state updated for server status {0}", server.ConnectionStatus));
                return;
            }
            DebugLog.Write("OMServerStatusChanged", "End");
        }

        /// <summary>
        /// Recalculates the server counts from the current monitor dictionary, copies upgrade
        /// details and writes the whole state to redis. Connected and Monitoring both count as
        /// connected; e.g. three monitors with statuses Connected, Monitoring and any other status
        /// give ConnectedServerCount 2, while MonitoredServerCount counts rows flagged MONITORED
        /// regardless of status. Requires mFensatixServers to have been created by ManageState.
        /// </summary>
        private void UpdateSystemState() {
            DebugLog.Write("UpdateSystemState", "Begin");
            lock (Lock) {
                mSystemState.ServerCount = mFensatixServers.Count;
                mSystemState.MonitoredServerCount = mFensatixServers.Values.Where(x => x.Server.MONITORED).Count();
                mSystemState.ConnectedServerCount = 0;
                foreach (var Monitor in mFensatixServers.Values) {
                    if (Monitor.ConnectionStatus == ServerStatus.Connected || Monitor.ConnectionStatus == ServerStatus.Monitoring) mSystemState.ConnectedServerCount++;
                }
                // Upgrade fields are filled only after a version check has returned a result that
                // reports an upgrade; otherwise they are reset to empty strings so no earlier
                // upgrade stays visible.
                if (mCurrentUpgrade != null && mCurrentUpgrade.UpgradeAvailable) {
                    mSystemState.UpgradeAvailable = true;
                    mSystemState.UpgradeVersion = mCurrentUpgrade.UpgradeVersion;
                    mSystemState.UpgradeDescription = mCurrentUpgrade.Description;
                    mSystemState.UpgradeAdditionalInfo = mCurrentUpgrade.AdditionalInfo;
                }
                else {
                    mSystemState.UpgradeAvailable = false;
                    mSystemState.UpgradeVersion = string.Empty;
                    mSystemState.UpgradeDescription = string.Empty;
                    mSystemState.UpgradeAdditionalInfo = string.Empty;
                }
                bool DidStore = RedisAccessServer.Store(mSystemState);
            }
            DebugLog.Write("UpdateSystemState", "End");
        }
        #region Managing Server Monitors

        /// <summary>
        /// Stops and disposes a monitor, either the one passed in or the one found by id, then
        /// drops the id from the connection and response bookkeeping and deletes its redis state.
        /// Callers hold Lock. A monitor passed in is disposed even if it is not in the dictionary,
        /// and the redis deletion runs even when no monitor exists, so an id missing from the
        /// database still has its stored state cleared.
        /// </summary>
        void RemoveServerMonitor(long serverID, FensatixLoggerServer Monitor = null) {

            // Stop and remove the server monitor.
            if (Monitor != null || mFensatixServers.TryGetValue(serverID, out Monitor)) {
                Monitor.StopMonitoring();
                Monitor.Dispose();
                if (mFensatixServers.ContainsKey(serverID)) {
                    bool removed = mFensatixServers.Remove(serverID);
                }
            }

            // Remove cached event handling data.
            if (mInitiatingConnection.Contains(serverID)) {
                bool removed = mInitiatingConnection.Remove(serverID);
            }

            // An id still waiting for a call list is removed from the wait set; only when it was
            // not waiting is a list it already sent discarded from mServerResponses, so
            // CheckServerResponses no longer counts it.
            if (mOnlineWaitLogin.Contains(serverID)) {
                bool removed = mOnlineWaitLogin.Remove(serverID);
            }
            else if (mServerResponses.ContainsKey(serverID)) {
                bool removed = mServerResponses.Remove(serverID);
                DebugLog.Write("RemoveServerMonitor",
                    () => string.Format("Server {0} cache removed while waiting for response", serverID));
            }

            // Remove redis collected data.
            RedisAccessServer.DeleteServerState(serverID);
        }

        /// <summary>
        /// Reacts to a server-id change event by reloading that FENSATIX_SERVER row and reconciling
        /// its monitor. A missing row removes any monitor; an inactive server's existing monitor is
        /// removed; an active server gets a new monitor through AddServer or an updated
        /// configuration on its existing one. A database exception is logged and then treated like
        /// a missing row. After releasing Lock it replays cached events through NewCheckCalls and
        /// republishes the system state.
        /// </summary>
        void AddServerMonitor(long serverID) {

            DebugLog.Write("AddServerMonitor", "Start");

            lock (Lock) {
                FENSATIX_SERVER currentServer = null;
                try
                {
                    // Uses the FensatixEntitiesAccessConnection form of the context, as
                    // ManageState does when it loads the monitored servers.
                    using (var FensatixEntities = new ExclusiveEntities(RenveTec.FensatixEntitiesAccessConnection))
                    {
                        currentServer = FensatixEntities.FENSATIX_SERVER.Find(serverID);
                    }
                }
                catch (Exception Ex)
                {
                    ErrorLog.LogInfo("Exception for {0}.{1} > {2}", "RenveTec", "AddServerMonitor", Ex.Message);
                }

                // Must be a monitored server, not necessarily still in the database.
                if (currentServer == null)
                {
                    ErrorLog.LogError("Server {0} not found", serverID);
                    RemoveServerMonitor(serverID, null);
                }
                else {

                    // An inactive server's monitor is removed.
                    FensatixLoggerServer mFensatixServer = null;
                    // An existing monitor is removed only when the row is now inactive; for an
                    // active row it is kept and its configuration updated below.
                    if (mFensatixServers.TryGetValue(serverID, out mFensatixServer)) {
                        if (!currentServer.IS_ACTIVE) {
                            RemoveServerMonitor(serverID, mFensatixServer);
                            mFensatixServer = null;
                        }
                    }

                    // Add or update the monitor.
                    if (currentServer.IS_ACTIVE) {
                        DebugLog.Write("AddServerMonitor", () => string.Format("Add Server {0} ({1})",
                            currentServer.SITE_NAME, currentServer.ADDRESS));
                        if (mFensatixServer == null)
                        {
                            DebugLog.Write("AddServerMonitor", () => string.Format("No server monitor for {0} ({1}), adding",
                                currentServer.SITE_NAME, currentServer.ADDRESS));
                            AddServer(currentServer);
                        }
                        else {
                            DebugLog.Write("AddServerMonitor", () => string.Format("Have server monitor for {0} ({1}), updating",
                                currentServer.SITE_NAME, currentServer.ADDRESS));
                            mFensatixServer.UpdateServerMonitorConfiguration(currentServer);
                        }                
                    }
                    else {
                        DebugLog.Write("AddServerMonitor", () => string.Format("Server {0} ({1}) is not active",
                            currentServer.SITE_NAME, currentServer.ADDRESS));
                        // An inactive server gets no monitor; only the user cache is refreshed.
                        ActiveUsers.Refresh();
                    }
                }
            }
            // Runs after Lock is released because NewCheckCalls takes Lock itself in short
            // sections and does its database work between them.
            NewCheckCalls();
            UpdateSystemState();
            DebugLog.Write("AddServerMonitor", "Complete");
        }

        /// <summary>
        /// Routes a changed alarm by its object type: agent alarms go to every monitored server,
        /// queue alarms only to the monitored server that owns the queue, and server alarms to
        /// AlarmModified. A missing alarm is logged and ignored, a queue alarm whose queue no
        /// longer exists does nothing, and other object types are ignored.
        /// </summary>
        void OMAlarmModified(long alarmID) {
            using (var FensatixEntities = new ExclusiveEntities()) {
                ALARM Alarm = FensatixEntities.ALARM.Find(alarmID);
                if (Alarm == null) {
                    ErrorLog.LogError("Alarm {0} not found", alarmID);
                    return;
                }
                if (Alarm.OBJECT_TYPE == AlarmObjectType.AGENT) {
                    lock (Lock) {
                        foreach (var monitor in mFensatixServers.Values.Where(x => x.Server.MONITORED)) {
                            monitor.ModifyAgentAlarm(Alarm);
                        }
                    }
                }
                else if (Alarm.OBJECT_TYPE == AlarmObjectType.QUEUE) {
                    QUEUE TheQueue = FensatixEntities.QUEUE.Find(Alarm.OBJECT_ID);
                    if (TheQueue != null) {
                        lock (Lock) {
                            FensatixLoggerServer server;
                            if (mFensatixServers.TryGetValue(TheQueue.FENSATIX_SERVER_ID, out server)) {
                                if (server.Server.MONITORED) {
                                    server.ModifyQueueAlarm(Alarm);
                                }
                            }
                        }
                    }
                }
                else if (Alarm.OBJECT_TYPE == AlarmObjectType.SERVER) {
                    AlarmModified(Alarm);
                }
            }
        }

        /// <summary>
        /// Runs every five seconds from mProcessCachedData; it stores calls that completed more
        /// than five seconds ago.
        /// </summary>
        private void ProcessCachedData() {
            DebugLog.Write("ProcessCachedData", "Start");
            ProcessCompleteAndOldCalls();
            DebugLog.Write("ProcessCachedData", "Complete");
        }

        /// <summary>
        /// Runs every minute from mServerCheckIn: first a new round of active-call requests for
        /// dead-call detection, then upkeep of the historic data keys.
        /// </summary>
        private void ServerCheckIn() {
            CheckWaitingServers();
            CheckForHistoricData();
        }

        /// <summary>
        /// Runs hourly from mUpdateFirmwareVersion.
        /// </summary>
        private void UpdateFirmwareVersion() {
            CheckLatestVersion();
        }

        /// <summary>
        /// Runs every twelve hours from mDatabaseMaintenance.
        /// </summary>
        private void DatabaseMaintenance() {
            RunDatabaseMaintenance();
        }

        /// <summary>
        /// Joins the DatabaseMaintenanceSql lines with newlines into one command text and runs it
        /// on the underlying Firebird connection of an FBEntities context, logging the returned row
        /// count. Any exception, including a failure to open the connection, is logged and not
        /// rethrown.
        /// </summary>
        private void RunDatabaseMaintenance() {
            try {
                using (var FensatixEntities = new FBEntities()) {
                    var connection = (FbConnection)FensatixEntities.Database.Connection;
                    connection.Open();
                    // Maintenance runs only when Open has left the connection in the Open state;
                    // otherwise nothing is executed or logged.
                    if (connection.State == System.Data.ConnectionState.Open) {
                        ErrorLog.LogInfo("Database maintenance started");
                        string sql = string.Join(Environment.NewLine, RenveTec.DatabaseMaintenanceSql);
                        int rows = 0;
                        using (var command = new FbCommand(sql, connection)) {
                            // The returned count is only used in the completion log line.
                            rows = command.ExecuteNonQuery();
                        }
                        ErrorLog.LogInfo("Database maintenance complete, result {0}", rows);
                    }
                }
            }
            catch (Exception Ex) {
                ErrorLog.LogError("Database maintenance failed: {0}", Ex.Message);
            }
        }

        /// <summary>
        /// Maps a historical data key to the id of the server that owns its queue or user. Throws
        /// when the queue is missing, when the user is missing or has no server id, or when the key
        /// type is neither Queue nor Agent; only the expired-request branch of CheckForHistoricData
        /// catches this.
        /// </summary>
        private long GetCDRData(RedisHistoricalDataKey HistoricDataKey) {
            if (HistoricDataKey.TheObjectType == RedisHistoricalDataKey.ObjectType.Queue)
            {
                using (var TheEntities = new ExclusiveEntities()) {
                    QUEUE TheQueue = TheEntities.QUEUE.Find(HistoricDataKey.ObjectID);
                    if (TheQueue != null) {
                        return TheQueue.FENSATIX_SERVER_ID;
                    }
                    throw new Exception("GetCDRData: Can't find queue");
                }
            }
            else if (HistoricDataKey.TheObjectType == RedisHistoricalDataKey.ObjectType.Agent)
            {
                using (var TheEntities = new ExclusiveEntities()) {
                    FENSATIX_USER TheUser = TheEntities.FENSATIX_USER.Find(HistoricDataKey.ObjectID);
                    if (TheUser != null && TheUser.FENSATIX_SERVER_ID.HasValue) {
                        return TheUser.FENSATIX_SERVER_ID.Value;
                    }
                    throw new Exception("GetCDRData: Can't find fensatix user");
                }
            }
            else throw new Exception("GetCDRData: Unknown history item type");
        }

        /// <summary>
        /// Walks every history request read from redis and treats each in one of three ways. A
        /// request older than an hour is detached from its monitor and deleted together with its
        /// events; a request whose history key exists has events older than the cutoff trimmed; any
        /// other request is attached to its server's monitor and seeded with the last 24 hours of
        /// queue or agent data. The value of each request is compared as a UTC time.
        /// </summary>
        private void CheckForHistoricData() {
            var Requests = RedisAccessServer.GetHistoryRequests();

            // 1441 minutes is one day plus one minute; e.g. at 12:00 UTC, events before 11:59 UTC
            // on the previous day are trimmed, so the kept window is slightly longer than the 24
            // hours loaded for a new request.
            DateTime cutoffTime = DateTime.UtcNow.Subtract(TimeSpan.FromMinutes(1441));

            // A request whose time is more than an hour in the past expires; e.g. a request
            // stamped 10:30 is cleared at the first check-in after 11:30.
            DateTime griptime = DateTime.UtcNow.Subtract(TimeSpan.FromHours(1));
            foreach (var Request in Requests) {
                var requestKey = Request.Key;
                if (Request.Value < griptime) { // clear the request - 1 hour has elapsed
                    // GetCDRData throws when the queue or user is gone; such a request has no
                    // monitor to tell, and is cleared all the same.
                    long serverID = 0;
                    try {
                        serverID = GetCDRData(requestKey);
                    }
                    catch (Exception) {
                    }
                    lock (Lock) {
                        FensatixLoggerServer Monitor;
                        // When GetCDRData failed, serverID is still 0, and the request is detached
                        // only if some monitor is keyed by 0.
                        if (mFensatixServers.TryGetValue(serverID, out Monitor)) {
                            if (requestKey.TheObjectType == RedisHistoricalDataKey.ObjectType.Queue)
                            {
                                Monitor.RemoveQueueRedisHistoricalDataKey(requestKey);
                            }
                            else if (requestKey.TheObjectType == RedisHistoricalDataKey.ObjectType.Agent)
                            {
                                Monitor.RemoveAgentRedisHistoricalDataKey(requestKey);
                            }
                        }
                    }
                    // The request key and its stored events are removed from redis whether or not
                    // a monitor was found.
                    RedisAccessServer.RemoveRequestKey(requestKey);
                    bool Result = RedisAccessServer.RemoveHistoricEvents(requestKey);
                }                
                else if (RedisAccessServer.HistoryKeyExists(requestKey))
                {
                    var CurrentEvents = RedisAccessServer.GetHistoricalEvents(requestKey);
                    // Only events older than the cutoff are removed, so the stored series moves
                    // forward by one check-in at a time.
                    foreach (var el in CurrentEvents)
                    {
                        if (el.EventTime < cutoffTime)
                        {
                            bool Result = RedisAccessServer.RemoveNumericEventValue(requestKey, el);
                        }
                    }
                }
                else {
                    // GetCDRData exceptions are not caught in this branch; one propagates out of
                    // CheckForHistoricData and the remaining requests in this pass are not
                    // visited.
                    long serverID = GetCDRData(requestKey);
                    lock (Lock) {
                        FensatixLoggerServer Monitor;
                        if (mFensatixServers.TryGetValue(serverID, out Monitor)) {
                            if (requestKey.TheObjectType == RedisHistoricalDataKey.ObjectType.Queue)
                            {
                                Monitor.AddQueueRedisHistoricalDataKey(requestKey);
                            }
                            else if (requestKey.TheObjectType == RedisHistoricalDataKey.ObjectType.Agent)
                            {
                                Monitor.AddAgentRedisHistoricalDataKey(requestKey);
                            }
                        }
                    }
                    // The loaded data covers the 24 hours before now; e.g. a check-in at 09:00 UTC
                    // loads from 09:00 UTC on the previous day.
                    if (requestKey.TheObjectType == RedisHistoricalDataKey.ObjectType.Queue) {
                        var CallData = HistoryWidgetQuery.GetQueueHistoryData(requestKey.HistoricalDataName,
                            requestKey.ObjectID, DateTime.UtcNow.Subtract(TimeSpan.FromHours(24)), DateTime.UtcNow);
                        var Result = RedisAccessServer.Store(requestKey, CallData);
                    }
                    else if (requestKey.TheObjectType == RedisHistoricalDataKey.ObjectType.Agent)
                    {
                        var CallData = HistoryWidgetQuery.GetAgentHistoryData(requestKey.HistoricalDataName,
                            requestKey.ObjectID, DateTime.UtcNow.Subtract(TimeSpan.FromHours(24)), DateTime.UtcNow);
                        RedisAccessServer.Store(requestKey, CallData);
                    }
                }
            }
        }
        
        // Queries the portal for the latest available version.
        private void CheckLatestVersion() {
            // Sends the product name and this assembly's version. Only a successful Invoke updates
            // anything, so a failed request keeps the previous upgrade information.
            var Request = new LatestVersionRequest();
            Request.UpgradeProduct = RenveTec.UpgradeProduct;
            Request.Version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            if (Request.Invoke()) {
                var accessResults = Request.Results;
                bool infoHasChanged = false;
                lock (Lock) {
                    // The cached result is replaced, and the system state republished, only for
                    // the first result or when availability, version or description differ; a
                    // change in AdditionalInfo alone is not compared.
                    if (mCurrentUpgrade == null || accessResults.UpgradeAvailable != mCurrentUpgrade.UpgradeAvailable ||
                        accessResults.UpgradeVersion != mCurrentUpgrade.UpgradeVersion ||
                        accessResults.Description != mCurrentUpgrade.Description)
                    {
                        if (accessResults.UpgradeAvailable) {
                            ErrorLog.LogInfo("Upgrade available: {0}, version {1}, {2}", 
                                accessResults.UpgradeAvailable, accessResults.UpgradeVersion, accessResults.Description);
                        }
                        else {
                            ErrorLog.LogInfo("Upgrade available: {0}", accessResults.UpgradeAvailable);
                        }
                        mCurrentUpgrade = accessResults;
                        infoHasChanged = true;
                    }
                }
                // UpdateSystemState takes Lock itself and is called after the block above has
                // released it.
                if (infoHasChanged) UpdateSystemState();
            }
        }

        /// <summary>
        /// Leaves restore mode. Inside one Lock section it creates fresh collections, deletes the
        /// server, agent, queue and active-call state in redis, subscribes to configuration events,
        /// caches the STATE, SCOPE and CALL_TERMINATOR ids, applies the connection alarm, adds a
        /// monitor for each active server, stores the system state and starts the four periodic
        /// jobs. Event handlers that take Lock wait until all of this is done.
        /// </summary>
        public void ManageState() {
            DebugLog.Write("ManageState", "Start");

            lock (Lock) {
                mShuttingDown = false;
                mSystemState.RestoreModeActive = false;

                // All shared collections are created here; every other method that touches them
                // relies on ManageState having run first.
                mFensatixServers = new Dictionary<long,FensatixLoggerServer>();
                mInitiatingConnection = new HashSet<long>();
                mOnlineWaitLogin = new HashSet<long>();
                mServerResponses = new Dictionary<long, IEnumerable<string>>();
                mActiveCalls = new Dictionary<string, ActiveCallState>();
                mCachedCDREvents = new HashSet<CallEventArgs>();
                mStates = new Dictionary<string, long>();
                mScopes = new Dictionary<string, long>();
                mTerminators = new Dictionary<string, long>();
                CacheLocalTimeZones();
                ActiveUsers = new UserCache();

                // Make sure the redis version of memory state is initialized with current server, empty call queues.
                bool DeletedServers = RedisAccessServer.DeleteServerStates();
                bool DeletedAgents = RedisAccessServer.DeleteAgentStates();
                bool DeletedQueues = RedisAccessServer.DeleteQueueStates();
                bool DeletedCalls = RedisAccessServer.DeleteActiveCalls();

                // Receive callback on server, alarm, queue and user changes.
                RedisAccess.FensatixServerIdEvent += new RedisAccess.FensatixServerIdEventHandler(AddServerMonitor);
                RedisAccess.AlarmIdEvent += new RedisAccess.AlarmIdEventHandler(OMAlarmModified);
                RedisAccess.QueueIdEvent += new RedisAccess.QueueIdEventHandler(AddQueueProbe);
                RedisAccess.FensatixUserIdEvent += new RedisAccess.FensatixUserIdEventHandler(AddAgentProbe);

                // Existing STATE, SCOPE, and CALL_TERMINATOR objects are cached for fast search.
                using (var FensatixEntities = new ExclusiveEntities()) {
                    // Dictionary.Add throws on a duplicate key, so each STATE description must be
                    // unique; the same holds for SCOPE and CALL_TERMINATOR descriptions below.
                    foreach (var StateRow in FensatixEntities.STATE)
                    {
                        mStates.Add(StateRow.DESCRIPTION, StateRow.STATE_ID);
                    }
                    foreach (var ScopeRow in FensatixEntities.SCOPE)
                    {
                        mScopes.Add(ScopeRow.DESCRIPTION, ScopeRow.SCOPE_ID);
                    }
                    foreach (var TerminatorRow in FensatixEntities.CALL_TERMINATOR)
                    {
                        mTerminators.Add(TerminatorRow.DESCRIPTION, TerminatorRow.CALL_TERMINATOR_ID);
                    }
                    // This counts the active rows; UpdateSystemState later overwrites ServerCount
                    // with the number of monitors.
                    mSystemState.ServerCount = (from entry in FensatixEntities.FENSATIX_SERVER
                                                where entry.IS_ACTIVE == true
                                                select entry).Count();
                    var connectionAlarms = from alarm in FensatixEntities.ALARM
                                           where alarm.OBJECT_TYPE == AlarmObjectType.SERVER
                                           && alarm.FIELD_NAME == AlarmName.ConnectionAlarm
                                           select alarm;
                    // Only the first server connection alarm found is applied; through
                    // AlarmModified it sets ConnectionAlarmIsEnabled.
                    if (connectionAlarms.Any()) AlarmModified(connectionAlarms.First());
                }

                // Active FENSATIX_SERVER objects found in the database will be monitored.
                var monitoredServers = new List<FENSATIX_SERVER>();
                // If loading fails, the exception is logged and the list stays empty, so no
                // monitors exist until server-id events add them.
                try {
                    using (var FensatixEntities = new ExclusiveEntities(RenveTec.FensatixEntitiesAccessConnection)) {
                        monitoredServers = (from entry in FensatixEntities.FENSATIX_SERVER
                                            where entry.IS_ACTIVE == true
                                            select entry).ToList<FENSATIX_SERVER>();
                        mSystemState.MonitoredServerCount = monitoredServers.Count;
                    }
                }
                catch (Exception Ex) {
                    ErrorLog.LogInfo("Exception for {0}.{1} > {2}", "RenveTec", "ManageState", Ex.Message);
                }
                foreach (var server in monitoredServers) {
                    AddServer(server);
                }
                bool DidStore = RedisAccessServer.Store(mSystemState);
                // Intervals: five seconds for completed calls, one minute for server check-in, one
                // hour for the firmware version and twelve hours for database maintenance.
                mProcessCachedData = new PeriodicJob(new Action(ProcessCachedData), TimeSpan.FromSeconds(5), true);
                mProcessCachedData.Start();
                mServerCheckIn = new PeriodicJob(new Action(ServerCheckIn), TimeSpan.FromMinutes(1), true);
                mServerCheckIn.Start();
                mUpdateFirmwareVersion = new PeriodicJob(new Action(UpdateFirmwareVersion), TimeSpan.FromHours(1), false);
                mUpdateFirmwareVersion.Start();
                mDatabaseMaintenance = new PeriodicJob(new Action(DatabaseMaintenance), TimeSpan.FromHours(12), false);
                mDatabaseMaintenance.Start();
            }

            ErrorLog.LogInfo("Manage state setup complete at {0}", DateTime.UtcNow);
            DebugLog.Write("ManageState", "Complete");
        }

        /// <summary>
        /// Enters restore mode: stops the periodic jobs, publishes a fresh state with restore mode
        /// active, unsubscribes the configuration events and stops every monitor; then, after a
        /// three-second pause, stores every completed call and disposes and clears all monitors.
        /// Any exception is logged and the method returns normally. Calls not yet completed stay in
        /// mActiveCalls, and mCachedCDREvents is not cleared.
        /// </summary>
        public void CacheStateJobs() {
            DebugLog.Write("CacheStateJobs", "Start");
            try {
                lock (Lock) {
                    mShuttingDown = true;

                    // The jobs exist only after ManageState has run once, hence the null checks.
                    if (mProcessCachedData != null) mProcessCachedData.Stop();
                    if (mServerCheckIn != null) mServerCheckIn.Stop();
                    if (mUpdateFirmwareVersion != null) mUpdateFirmwareVersion.Stop();
                    if (mDatabaseMaintenance != null) mDatabaseMaintenance.Stop();

                    // A new SystemState drops the counts and upgrade details, so the stored state
                    // shows only restore mode until ManageState rebuilds it.
                    mSystemState = new SystemState();
                    mSystemState.RestoreModeActive = true;

                    // Mark the application is in restore mode.
                    bool DidStore = RedisAccessServer.Store(mSystemState);

                    // Don't process config changes.
                    RedisAccess.FensatixServerIdEvent -= new RedisAccess.FensatixServerIdEventHandler(AddServerMonitor);
                    RedisAccess.AlarmIdEvent -= new RedisAccess.AlarmIdEventHandler(OMAlarmModified);
                    RedisAccess.QueueIdEvent -= new RedisAccess.QueueIdEventHandler(AddQueueProbe);
                    RedisAccess.FensatixUserIdEvent -= new RedisAccess.FensatixUserIdEventHandler(AddAgentProbe);

                    foreach (var monitor in mFensatixServers.Values) {
                        monitor.StopMonitoring();
                    }
                }
                // Allow each Fensatix Server Monitor done before proceeding.
                Thread.Sleep(3000);
                DebugLog.Write("CacheStateJobs", "Monitoring suspended");

                // Every completed call is stored here, however recently it completed.
                ProcessCompleteAndOldCalls(true);
                DebugLog.Write("CacheStateJobs", "Completed calls stored");

                lock (Lock) {
                    foreach (var monitor in mFensatixServers.Values) {
                        monitor.Dispose();
                    }
                    mFensatixServers.Clear();
                }
            }
            catch (Exception Ex) {
                ErrorLog.Log(Ex);
            }
            DebugLog.Write("CacheStateJobs", "Complete");
        }

        #endregion


        #region Managing Calls

        /// <summary>
        /// Returns the cached STATE id for a description, or inserts a new STATE row whose id is
        /// one more than the largest cached id and caches it; e.g. cached ids 1 to 7 and a
        /// description not yet cached insert id 8. Depends on mStates having been loaded by
        /// ManageState. The scope and terminator methods below follow the same pattern against
        /// their own tables.
        /// </summary>
        private long CallStateIDForDescription(string CallStateDescription)
        {
            long CallStateID;
            if (!mStates.TryGetValue(CallStateDescription, out CallStateID)) {
                var NewState = new STATE();
                NewState.DESCRIPTION = CallStateDescription;
                NewState.STATE_ID = mStates.Values.Max() + 1;
                using (var FensatixEntities = new ExclusiveEntities()) {
                    NewState = FensatixEntities.STATE.Add(NewState);
                    int Result = FensatixEntities.SaveChanges();
                }
                mStates.Add(NewState.DESCRIPTION, NewState.STATE_ID);
                CallStateID = NewState.STATE_ID;
            }
            return CallStateID;
        }

        /// <summary>
        /// Same lookup-or-insert rule as CallStateIDForDescription, applied to SCOPE rows and
        /// mScopes.
        /// </summary>
        private long CallScopeIDForDescription(string CallScopeDescription)
        {
            long CallScopeID;
            if (!mScopes.TryGetValue(CallScopeDescription, out CallScopeID))
            {
                var NewScope = new SCOPE();
                NewScope.DESCRIPTION = CallScopeDescription;
                NewScope.SCOPE_ID = mScopes.Values.Max() + 1;
                using (var FensatixEntities = new ExclusiveEntities()) {
                    NewScope = FensatixEntities.SCOPE.Add(NewScope);
                    int Result = FensatixEntities.SaveChanges();
                }
                mScopes.Add(NewScope.DESCRIPTION, NewScope.SCOPE_ID);
                CallScopeID = NewScope.SCOPE_ID;
            }
            return CallScopeID;
        }

        /// <summary>
        /// Same lookup-or-insert rule as CallStateIDForDescription, applied to CALL_TERMINATOR rows
        /// and mTerminators.
        /// </summary>
        private long CallTerminatorIDForDescription(string TerminatorDescription)
        {
            long CallTerminatorID;
            if (!mTerminators.TryGetValue(TerminatorDescription, out CallTerminatorID))
            {
                var NewTerminator = new CALL_TERMINATOR();
                NewTerminator.DESCRIPTION = TerminatorDescription;
                NewTerminator.CALL_TERMINATOR_ID = mTerminators.Values.Max() + 1;
                using (var FensatixEntities = new ExclusiveEntities()) {
                    NewTerminator = FensatixEntities.CALL_TERMINATOR.Add(NewTerminator);
                    int Result = FensatixEntities.SaveChanges();
                }
                mTerminators.Add(NewTerminator.DESCRIPTION, NewTerminator.CALL_TERMINATOR_ID);
                CallTerminatorID = NewTerminator.CALL_TERMINATOR_ID;
            }
            return CallTerminatorID;
        }

        // Called from a server instance - cache for later update.
        public void CacheCDREventReceived(object sender, CallEventArgs EventEntry) {
            // Live events, and historic events for a call already tracked, update mActiveCalls at
            // once and mirror the call to redis; historic events for unknown calls go to
            // mCachedCDREvents for NewCheckCalls to replay. The sender must be a monitor,
            // otherwise the cast throws and the exception is logged like any other failure.
            try {
                var DatabaseEvent = EventEntry.Call;
                var server = (FensatixLoggerServer)sender;
                DebugLog.Write("CacheCDREventReceived", () => string.Format("{0} ({1}) event {2}",
                    server.Server.SITE_NAME, server.Server.ADDRESS, DatabaseEvent.ToString()));
                lock (Lock) {
                    DebugLog.Write("CacheCDREventReceived", () => string.Format("{0} ({1}) historic event: {2}",
                        server.Server.SITE_NAME, server.Server.ADDRESS, EventEntry.IsHistory.ToString()));
                    DebugLog.Write("CacheCDREventReceived", () => string.Format("{0} ({1}) active call known: {2}",
                        server.Server.SITE_NAME, server.Server.ADDRESS, mActiveCalls.ContainsKey(DatabaseEvent.CALL_ID).ToString()));

                    // Historic events of unknown calls are cached for later processing.
                    if (!EventEntry.IsHistory || mActiveCalls.ContainsKey(DatabaseEvent.CALL_ID))
                    {
                        DebugLog.Write("CacheCDREventReceived", () => string.Format("{0} ({1}) updating active call",
                            server.Server.SITE_NAME, server.Server.ADDRESS));

                        // Create the active call state if necessary.
                        ActiveCallState CurrentActiveCallState;
                        // The first accepted event for a call id creates its tracking entry; e.g.
                        // a live event for an id not in mActiveCalls adds an empty ActiveCallState
                        // before UpdateActiveCall fills it.
                        if (!mActiveCalls.TryGetValue(DatabaseEvent.CALL_ID, out CurrentActiveCallState))
                        {
                            DebugLog.Write("CacheCDREventReceived", () => string.Format(
                                "{0} ({1}) server {2} new active call from server {3}",
                                server.Server.SITE_NAME, server.Server.ADDRESS,
                                server.Server.FENSATIX_SERVER_ID, DatabaseEvent.ServerID));
                            CurrentActiveCallState = new ActiveCallState();
                            mActiveCalls.Add(DatabaseEvent.CALL_ID, CurrentActiveCallState);
                        }

                        DebugLog.Write("CacheCDREventReceived", () => string.Format("{0} ({1}) applying event",
                            server.Server.SITE_NAME, server.Server.ADDRESS));
                        UpdateActiveCall(EventEntry, CurrentActiveCallState);
                        DebugLog.Write("CacheCDREventReceived", () => string.Format("{0} ({1}) active call {2}",
                            server.Server.SITE_NAME, server.Server.ADDRESS, CurrentActiveCallState.ToString()));
                        // A completed call is removed from redis at once but stays in mActiveCalls
                        // until ProcessCompleteAndOldCalls stores it more than five seconds later;
                        // a call still in progress is rewritten to redis on every event.
                        if (CurrentActiveCallState.Completed)
                        {
                            DebugLog.Write("CacheCDREventReceived", () => string.Format("{0} ({1}) call completed",
                                server.Server.SITE_NAME, server.Server.ADDRESS));
                            bool Removed = RedisAccessServer.RemoveActiveCall(CurrentActiveCallState.Active_Call);
                        }
                        else if (CurrentActiveCallState.Active_Call != null)
                        {
                            DebugLog.Write("CacheCDREventReceived", () => string.Format("{0} ({1}) storing active call",
                                server.Server.SITE_NAME, server.Server.ADDRESS));
                            bool DidStore = RedisAccessServer.Store(CurrentActiveCallState.Active_Call);
                        }
                    }
                    else
                    {
                        DebugLog.Write("CacheCDREventReceived", () => string.Format("{0} ({1}) caching historic event",
                            server.Server.SITE_NAME, server.Server.ADDRESS));
                        bool Added = mCachedCDREvents.Add(EventEntry);
                    }
                }
            }
            catch (Exception Ex) {
                ErrorLog.Log(Ex);
            }
        }

        /// <summary>
        /// Folds one event into a call's state: the first accepted event creates the ActiveCall,
        /// the wait start is tracked, the current state, server and state start time are copied,
        /// caller-side fields are filled only while empty, called-side fields are overwritten
        /// whenever the event carries them, an idle event marks completion, and the event is
        /// recorded. An exception is logged and leaves the state partly updated. The server row is
        /// read only to build debug text, and only while debug logging is enabled.
        /// </summary>
        private void UpdateActiveCall(CallEventArgs EventEntry, ActiveCallState CallState) {
            FENSATIX_SERVER server = null;
            Func<string> serverText = () => (DebugLog.Enabled && server != null) ?
                string.Format("{0} ({1})", server.SITE_NAME, server.ADDRESS) : "";
            try {
                var cdrEvent = EventEntry.Call;
                if (DebugLog.Enabled) {
                    if (cdrEvent.ServerID > 0) {
                        using (var FensatixEntities = new FBEntities()) {
                            server = FensatixEntities.FENSATIX_SERVER
                                .Where(x => x.FENSATIX_SERVER_ID == cdrEvent.ServerID).FirstOrDefault();
                        }
                    }
                }
                DebugLog.Write("UpdateActiveCall", () => string.Format("{0} event {1}", serverText(), cdrEvent.ToString()));
                // Abandonment only ever turns on; later events never clear it. It is recorded even
                // for an event that is ignored by the next check.
                if (cdrEvent.ABANDONED.HasValue && cdrEvent.ABANDONED.Value) {
                    DebugLog.Write("UpdateActiveCall", () => string.Format("{0} call abandoned", serverText()));
                    CallState.Abandoned = true;
                }
                // An idle event explicitly marked as not owned is ignored entirely: the call is
                // not completed and the event is not added to CDREvents. A null owner flag does
                // not count as not owned.
                if (cdrEvent.STATE == RenveTec.IDLE_STATE &&
                    cdrEvent.IS_MS_OWNER.HasValue && !cdrEvent.IS_MS_OWNER.Value) {
                    DebugLog.Write("UpdateActiveCall", () => string.Format("{0} idle event not owned, ignored", serverText()));
                    return;
                }
                if (CallState.Active_Call == null) {
                    DebugLog.Write("UpdateActiveCall", () => string.Format("{0} new active call", serverText()));
                    CallState.Active_Call = new ActiveCall();
                    CallState.Active_Call.START_TIME = cdrEvent.START_TIME;
                    LOCAL_TIME localTime;
                    // The zone comes from the per-server table when it has any entries, otherwise
                    // from the zone named in the event; an unknown key throws
                    // KeyNotFoundException, which the catch below logs.
                    if (Globals.FensatixTimeZones.Count != 0) {
                        localTime = Globals.FensatixTimeZones[cdrEvent.ServerID];
                    }
                    else {
                        localTime = mLocalTimeZones[cdrEvent.TIME_ZONE];
                    }
                    CallState.Active_Call.LOCAL_TIME_ID = localTime.LOCAL_TIME_ID;
                    CallState.Active_Call.LOCAL_TIME_ZONE_NAME = localTime.WINDOWS_ID;
                    CallState.Active_Call.START_TIME_LOCAL = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(
                        cdrEvent.START_TIME, localTime.WINDOWS_ID);
                    CallState.Active_Call.WAIT_START_TIME = cdrEvent.START_TIME;
                }
                // WAIT_START_TIME follows the current wait: a connected or idle event clears it to
                // DateTime.MinValue, and the first other event after a connected one restarts it.
                // E.g. events at 10:00 (another state), 10:01 (connected) and 10:05 (another
                // state) give 10:00, MinValue, then 10:05.
                if (cdrEvent.STATE == RenveTec.CONNECTED_STATE || cdrEvent.STATE == RenveTec.IDLE_STATE) {
                    CallState.Active_Call.WAIT_START_TIME = DateTime.MinValue;
                }
                else if (CallState.LatestCDR != null && CallState.LatestCDR.STATE == RenveTec.CONNECTED_STATE) {
                    CallState.Active_Call.WAIT_START_TIME = cdrEvent.START_TIME;
                }
                CallState.Active_Call.STATE = cdrEvent.STATE;
                CallState.Active_Call.FENSATIX_SERVER_ID = cdrEvent.ServerID;
                CallState.Active_Call.STATE_START_TIME = cdrEvent.START_TIME;
                // The call id string is set once and never replaced by later events.
                if (string.IsNullOrEmpty(CallState.Active_Call.CALL_ID_STRING)) {
                    CallState.Active_Call.CALL_ID_STRING = cdrEvent.CALL_ID;
                }
                if (cdrEvent.SCOPE != null) {
                    // An invalid scope is rewritten on the event object itself, so later users of
                    // the event see the default scope too. The call takes the event's scope while
                    // its own is empty or still the default; e.g. default followed by a specific
                    // scope ends with the specific one, but a specific scope is not replaced by a
                    // later different one.
                    if (cdrEvent.SCOPE.Equals(RenveTec.INVALID_SCOPE)) {
                        ErrorLog.LogWarning("Call scope " + cdrEvent.SCOPE + " replaced with the default scope");
                        cdrEvent.SCOPE = RenveTec.DEFAULT_SCOPE;
                    }
                    if (string.IsNullOrEmpty(CallState.Active_Call.SCOPE) ||
                        CallState.Active_Call.SCOPE.Equals(RenveTec.DEFAULT_SCOPE)) {
                        CallState.Active_Call.SCOPE = cdrEvent.SCOPE;
                    }
                }
                // Source, calling, PIN and DNIS fields keep the first non-null value seen for the
                // call.
                if (string.IsNullOrEmpty(CallState.Active_Call.SRC_DEVICE) && cdrEvent.SRC_DEVICE != null) {
                    CallState.Active_Call.SRC_DEVICE = cdrEvent.SRC_DEVICE;
                }
                if (string.IsNullOrEmpty(CallState.Active_Call.SRC_DESCRIPTION) && cdrEvent.SRC_DESCRIPTION != null) {
                    CallState.Active_Call.SRC_DESCRIPTION = cdrEvent.SRC_DESCRIPTION;
                }
                if (string.IsNullOrEmpty(CallState.Active_Call.CALLING_NAME) && cdrEvent.CALLING_NAME != null) {
                    CallState.Active_Call.CALLING_NAME = cdrEvent.CALLING_NAME;
                }
                if (string.IsNullOrEmpty(CallState.Active_Call.CALLING_NUMBER) && cdrEvent.CALLING_NUMBER != null) {
                    CallState.Active_Call.CALLING_NUMBER = cdrEvent.CALLING_NUMBER;
                }
                if (string.IsNullOrEmpty(CallState.Active_Call.CALLING_USER_NAME) && cdrEvent.CALLING_USER != null) {
                    CallState.Active_Call.CALLING_USER_NAME = cdrEvent.CALLING_USER;
                }
                if (string.IsNullOrEmpty(CallState.Active_Call.PIN) && cdrEvent.PIN != null) {
                    CallState.Active_Call.PIN = cdrEvent.PIN;
                }
                if (string.IsNullOrEmpty(CallState.Active_Call.DNIS_NAME) && cdrEvent.DNIS_NAME != null) {
                    CallState.Active_Call.DNIS_NAME = cdrEvent.DNIS_NAME;
                }
                if (string.IsNullOrEmpty(CallState.Active_Call.DNIS_NUMBER) && cdrEvent.DNIS_NUMBER != null) {
                    CallState.Active_Call.DNIS_NUMBER = cdrEvent.DNIS_NUMBER;
                }
                // Queue fields follow the latest event: an event without a queue resets them to 0
                // and an empty description.
                if (EventEntry.Queue != null) {
                    CallState.Active_Call.QUEUE_ID = EventEntry.Queue.QUEUE_ID;
                    CallState.Active_Call.QUEUE_DESCRIPTION = EventEntry.Queue.DESCRIPTION;
                }
                else {
                    CallState.Active_Call.QUEUE_ID = 0;
                    CallState.Active_Call.QUEUE_DESCRIPTION = string.Empty;
                }
                // Destination, called and DTMF fields take the latest non-null value, so an event
                // without them keeps the earlier values.
                if (cdrEvent.DST_DEVICE != null) {
                    CallState.Active_Call.DST_DEVICE = cdrEvent.DST_DEVICE;
                }
                if (cdrEvent.DST_DESCRIPTION != null) {
                    CallState.Active_Call.DST_DESCRIPTION = cdrEvent.DST_DESCRIPTION;
                }
                if (cdrEvent.CALLED_NAME != null) {
                    CallState.Active_Call.CALLED_NAME = cdrEvent.CALLED_NAME;
                }
                if (cdrEvent.CALLED_NUMBER != null) {
                    CallState.Active_Call.CALLED_NUMBER = cdrEvent.CALLED_NUMBER;
                }
                if (cdrEvent.CALLED_USER != null) {
                    CallState.Active_Call.CALLED_USER_NAME = cdrEvent.CALLED_USER;
                }
                if (cdrEvent.DTMF != null) {
                    CallState.Active_Call.DTMF = cdrEvent.DTMF;
                }
                // Completion time is the idle event's own start time; ProcessCompleteAndOldCalls
                // compares it against DateTime.UtcNow.
                if (cdrEvent.STATE == RenveTec.IDLE_STATE) {
                    CallState.Completed = true;
                    CallState.CompletionTime = cdrEvent.START_TIME;
                }
                CallState.LatestCDR = cdrEvent;
                // CDREvents is a HashSet, so an event already present by the event type's equality
                // is not added again.
                bool Added = CallState.CDREvents.Add(EventEntry);
                if (EventEntry.IsHistory) {
                    CallState.ContainsHistoricEvents = true;
                }
            }
            catch (Exception Ex) {
                ErrorLog.Log(Ex);
            }
            DebugLog.Write("UpdateActiveCall", () => string.Format("{0} update complete", serverText()));
        }

        /// <summary>
        /// Adds to a stored call every CALL_STATE of NewCall not already present, matching on start
        /// time, sequence number and server, and sets IS_ABANDONED if the new call is abandoned.
        /// After saving the added states it recalculates each state's duration as the gap to the
        /// next state and the call duration as first-to-last start plus the last state's duration,
        /// saving again only if a value changed. Only added states trigger the SaveChanges calls in
        /// this method.
        /// </summary>
        private void MergeCallStates(ExclusiveEntities FensatixEntities, CALL ExistingCall, CALL NewCall) {
            DebugLog.Write("MergeCallStates", "Start");
            DebugLog.Write("MergeCallStates", () => string.Format("Existing call: {0}", DescribeCall(ExistingCall)));
            DebugLog.Write("MergeCallStates", () => string.Format("New call: {0}", DescribeCall(NewCall)));
            bool changed = false;
            foreach (var newState in NewCall.CALL_STATE) {
                var matchingStates = ExistingCall.CALL_STATE.Where(x => x.START_TIME == newState.START_TIME &&
                    x.SEQUENCE_NUMBER == newState.SEQUENCE_NUMBER && x.FENSATIX_SERVER_ID == newState.FENSATIX_SERVER_ID);
                if (!matchingStates.Any()) {
                    DebugLog.Write("MergeCallStates", () => string.Format("Adding state: {0}", DescribeCallState(newState)));
                    ExistingCall.CALL_STATE.Add(newState);
                    FensatixEntities.Entry(newState).State = System.Data.Entity.EntityState.Added;
                    changed = true;
                }
            }
            if (!ExistingCall.IS_ABANDONED && NewCall.IS_ABANDONED) {
                ExistingCall.IS_ABANDONED = NewCall.IS_ABANDONED;
                DebugLog.Write("MergeCallStates", () => string.Format("Call abandoned: {0}", DescribeCall(ExistingCall)));
            }
            if (changed) {
                DebugLog.Write("MergeCallStates", "Saving added states");
                int resultCount = FensatixEntities.SaveChanges();
                changed = false;
                DebugLog.Write("MergeCallStates", "Recalculating state durations");
                var orderedStates = ExistingCall.CALL_STATE.OrderBy(x => x.START_TIME);
                CALL_STATE previousState = null;
                CALL_STATE firstState = null;
                DebugLog.Write("MergeCallStates", "Checking state durations");
                foreach (var callState in orderedStates) {
                    if (firstState == null) {
                        firstState = callState;
                    }
                    if (previousState != null) {
                        // Durations are whole seconds, truncated; e.g. states at 10:00:00,
                        // 10:00:30.7 and 10:02:00 give the first two durations 30 and 89, while
                        // the last keeps its own.
                        long duration = (long)callState.START_TIME.Subtract(previousState.START_TIME).TotalSeconds;
                        if (previousState.DURATION != duration) {
                            var state = previousState;
                            DebugLog.Write("MergeCallStates", () => DescribeDurationChange(state, duration));
                            previousState.DURATION = duration;
                            FensatixEntities.Entry(previousState).State = System.Data.Entity.EntityState.Modified;
                            changed = true;
                        }
                    }
                    previousState = callState;
                }
                // Continuing that example, a last-state duration of 0 gives a call duration of 120
                // seconds.
                long callDuration = (long)previousState.START_TIME.Subtract(firstState.START_TIME).TotalSeconds + previousState.DURATION;
                if (ExistingCall.DURATION != callDuration) {
                    DebugLog.Write("MergeCallStates", () => string.Format("Call {0} started {1} duration {2} changed to {3}",
                        ExistingCall.CALL_ID_STRING, ExistingCall.START_TIME, ExistingCall.DURATION, callDuration));
                    ExistingCall.DURATION = callDuration;
                    FensatixEntities.Entry(ExistingCall).State = System.Data.Entity.EntityState.Modified;
                    changed = true;
                }
                if (changed) {
                    DebugLog.Write("MergeCallStates", "Saving durations");
                    int durationCount = FensatixEntities.SaveChanges();
                }
            }
            DebugLog.Write("MergeCallStates", "Complete");
        }

        /// <summary>
        /// Decides how a call state reaches the database. If a CALL with the same id string is
        /// already stored, it merges into that row: first a state kept under the same id in
        /// mActiveCalls, which is removed from memory and redis, then this state; null is returned.
        /// A new completed call returns a built CALL for the caller to insert. A new call not yet
        /// completed is merged into mActiveCalls and null is returned. A state without Active_Call
        /// also returns null.
        /// </summary>
        private CALL DatabaseCallForActiveCallState(ActiveCallState ActiveCall) {
            DebugLog.Write("DatabaseCallForActiveCallState", () => string.Format("Active call {0}", ActiveCall.ToString()));
            if (ActiveCall.Active_Call == null) {
                DebugLog.Write("DatabaseCallForActiveCallState", "No active call information");
                return null;
            }
            CALL NewCall = null;
            lock (Lock) {
                using (var FensatixEntities = new ExclusiveEntities()) {
                    var existingCalls = FensatixEntities.CALL.Where(x => x.CALL_ID_STRING == ActiveCall.Active_Call.CALL_ID_STRING);
                    if (existingCalls.Any()) {
                        DebugLog.Write("DatabaseCallForActiveCallState", () => string.Format("Call {0} already stored",
                            ActiveCall.Active_Call.CALL_ID_STRING));
                        // Single requires exactly one stored row per id string; more than one
                        // throws out of this method.
                        CALL existingCall = existingCalls.Single();
                        DebugLog.Write("DatabaseCallForActiveCallState", () => string.Format("Existing call: {0}", DescribeCall(existingCall)));
                        ActiveCallState cachedCall;
                        if (mActiveCalls.TryGetValue(ActiveCall.Active_Call.CALL_ID_STRING, out cachedCall)) {
                            DebugLog.Write("DatabaseCallForActiveCallState", () => string.Format("Cached call {0}", cachedCall.ToString()));
                            DebugLog.Write("DatabaseCallForActiveCallState", () => string.Format("Removing cached call {0}",
                                cachedCall.Active_Call.CALL_ID_STRING));
                            bool RemovedActive = RedisAccessServer.RemoveActiveCall(ActiveCall.Active_Call);
                            bool Removed = mActiveCalls.Remove(ActiveCall.Active_Call.CALL_ID_STRING);
                            DebugLog.Write("DatabaseCallForActiveCallState", () => string.Format("Building cached call {0}",
                                cachedCall.Active_Call.CALL_ID_STRING));
                            CALL cachedDatabaseCall = BuildCallFromActiveCallState(cachedCall);
                            if (cachedDatabaseCall != null) {
                                DebugLog.Write("DatabaseCallForActiveCallState", () => string.Format("Merging cached call {0}",
                                    cachedCall.Active_Call.CALL_ID_STRING));
                                MergeCallStates(FensatixEntities, existingCall, cachedDatabaseCall);
                            }
                        }
                        DebugLog.Write("DatabaseCallForActiveCallState", () => string.Format("Building call {0}",
                            ActiveCall.Active_Call.CALL_ID_STRING));
                        CALL updatedCall = BuildCallFromActiveCallState(ActiveCall);
                        if (updatedCall != null) {
                            DebugLog.Write("DatabaseCallForActiveCallState", () => string.Format("Merging call {0}",
                                ActiveCall.Active_Call.CALL_ID_STRING));
                            MergeCallStates(FensatixEntities, existingCall, updatedCall);
                        }
                    }
                    else if (ActiveCall.Completed) {
                        DebugLog.Write("DatabaseCallForActiveCallState", () => string.Format("Building completed call {0}",
                            ActiveCall.Active_Call.CALL_ID_STRING));
                        NewCall = BuildCallFromActiveCallState(ActiveCall);
                        if (NewCall == null) {
                            ErrorLog.LogError("Call {0} could not be built", ActiveCall.Active_Call.CALL_ID_STRING);
                        }
                    }
                    else {
                        DebugLog.Write("DatabaseCallForActiveCallState", () => string.Format("Call {0} still active",
                            ActiveCall.Active_Call.CALL_ID_STRING));
                        MergeActiveCallState(ActiveCall);
                    }
                }
            }
            if (NewCall != null) {
                DebugLog.Write("DatabaseCallForActiveCallState", () => string.Format("New call: {0}", DescribeCall(NewCall)));
            }
            return NewCall;
        }

        /// <summary>
        /// Merges a call not yet completed into mActiveCalls; called with Lock held from
        /// DatabaseCallForActiveCallState. For an id already tracked, events not matched by start
        /// time, sequence number and server are added, and an added idle event completes the
        /// tracked call. An untracked id adds the state as it is and stores its call in redis.
        /// </summary>
        private void MergeActiveCallState(ActiveCallState CallState) {
            DebugLog.Write("MergeActiveCallState", () => string.Format("Active call {0}", CallState.ToString()));
            ActiveCallState existingCall;
            if (mActiveCalls.TryGetValue(CallState.Active_Call.CALL_ID_STRING, out existingCall)) {
                DebugLog.Write("MergeActiveCallState", () => string.Format("Merging {0} into call {1}",
                    CallState.ToString(), existingCall.Active_Call.CALL_ID_STRING));
                DebugLog.Write("MergeActiveCallState", () => string.Format("{0} events for call {1}",
                    CallState.CDREvents.Count, CallState.Active_Call.CALL_ID_STRING));
                foreach (var EventEntry in CallState.CDREvents) {
                    var cdrEvent = EventEntry.Call;
                    DebugLog.Write("MergeActiveCallState", () => string.Format("Event {0}", cdrEvent.ToString()));
                    var matchingEvents = existingCall.CDREvents.Where(x => x.Call.START_TIME == cdrEvent.START_TIME &&
                        x.Call.SEQUENCE_NUMBER == cdrEvent.SEQUENCE_NUMBER && x.Call.ServerID == cdrEvent.ServerID);
                    if (!matchingEvents.Any()) {
                        DebugLog.Write("MergeActiveCallState", "Adding missing event");
                        bool Added = existingCall.CDREvents.Add(EventEntry);
                        if (cdrEvent.STATE == RenveTec.IDLE_STATE && !existingCall.Completed) {
                            DebugLog.Write("MergeActiveCallState", () => string.Format("Completing call {0}", existingCall.ToString()));
                            existingCall.Completed = true;
                            // Unlike UpdateActiveCall, completion time here is the current UTC
                            // time, so ProcessCompleteAndOldCalls stores the call at a run more
                            // than five seconds from now.
                            existingCall.CompletionTime = DateTime.UtcNow;
                            existingCall.LatestCDR = cdrEvent;
                            DebugLog.Write("MergeActiveCallState", () => string.Format("Completed call {0}", existingCall.ToString()));
                        }
                    }
                }
            }
            else {
                DebugLog.Write("MergeActiveCallState", "Adding active call");
                mActiveCalls.Add(CallState.Active_Call.CALL_ID_STRING, CallState);
                bool DidStore = RedisAccessServer.Store(CallState.Active_Call);
            }
            DebugLog.Write("MergeActiveCallState", "Complete");
        }

        /// <summary>
        /// Receives one server's list of active call ids. The list is recorded only while that
        /// server is still awaited, moving its id from the wait set to mServerResponses, so a
        /// second list from the same server in one round is ignored. CheckServerResponses then acts
        /// once no server is left waiting.
        /// </summary>
        private void AddCallQueue(object sender, CallQueueEventArgs args)
        {
            lock (Lock) {
                if (mOnlineWaitLogin.Contains(args.ServerID)) 
                {
                    mServerResponses.Add(args.ServerID, args.ResponseCallIDs);
                    bool removed = mOnlineWaitLogin.Remove(args.ServerID);
                }
                CheckServerResponses();
            }
            DebugLog.Write("AddCallQueue", () => string.Format("Call list received from server {0}", args.ServerID));
        }

        #endregion

        /// <summary>
        /// Starts a new round of active-call checks. It is skipped entirely while any server is
        /// still initiating a connection; otherwise it clears the previous round and asks each
        /// monitored server in Monitoring status for its call list, recording it as awaited.
        /// Dead-call marking only runs from AddCallQueue, so a round in which no server qualifies
        /// marks nothing.
        /// </summary>
        void CheckWaitingServers() {
            lock (Lock) {
                if (mInitiatingConnection.Any()) return;

                // Ask each monitoring server for its active calls.
                mOnlineWaitLogin.Clear();
                mServerResponses.Clear();
                foreach (var Monitor in mFensatixServers.Values.Where(x => x.Server.MONITORED)) {
                    if (Monitor.ConnectionStatus == ServerStatus.Monitoring) {
                        // Each id is recorded while Lock is held; AddCallQueue needs the same
                        // lock, so if a reply arrives on another thread it is only processed after
                        // the whole round has been registered.
                        bool Added = mOnlineWaitLogin.Add(Monitor.Server.FENSATIX_SERVER_ID);
                        Monitor.RequestCallHistory();
                        DebugLog.Write("CheckWaitingServers", () => string.Format("Requested calls from server {0}",
                            Monitor.Server.FENSATIX_SERVER_ID));
                    }
                }
            }
        }

        // Called with the lock held. Active calls not reported by any server are marked dead.
        private void CheckServerResponses() {
            // Acts only after every awaited server has replied. The union of all lists is the set
            // of live call ids, and a null list from any server skips marking for this round. E.g.
            // lists {a, b} and {c} with tracked calls a, c and d mark only d as dead, provided d
            // is not already completed.
            if (!mOnlineWaitLogin.Any()) {
                IEnumerable<string> activeCallIDs = new List<string>();
                foreach (var responses in mServerResponses.Values) {
                    if (responses != null) {
                        activeCallIDs = activeCallIDs.Union(responses);
                    }
                    else {
                        activeCallIDs = null;
                        break;
                    }
                }
                DebugLog.Write("CheckServerResponses", () => string.Format("Active calls: {0}",
                    string.Join(", ", activeCallIDs.ToArray())));
                if (activeCallIDs != null) {
                    foreach (var call in mActiveCalls) {
                        if (!activeCallIDs.Contains(call.Key) && !call.Value.Completed) {
                            // A dead call is completed with the current time and removed from
                            // redis; ProcessCompleteAndOldCalls stores it later, and
                            // BuildCallFromActiveCallState gives it the unknown terminator.
                            call.Value.Completed = true;
                            call.Value.DeadCall = true;
                            call.Value.CompletionTime = DateTime.UtcNow;
                            if (call.Value.Active_Call != null) {
                                bool Removed = RedisAccessServer.RemoveActiveCall(call.Value.Active_Call);
                            }
                            else {
                                // Without call data, the redis entry is removed by its id string
                                // alone.
                                bool Removed = RedisAccessServer.RemoveActiveCall(call.Key);
                            }
                            var callKey = call.Key;
                            DebugLog.Write("CheckServerResponses", () => string.Format("Call {0} marked dead", callKey));
                        }
                    }
                }
                // Responses are cleared after each evaluation; the wait set is already empty here.
                mServerResponses.Clear();
            }
        }

        /// <summary>
        /// Replays cached historic events once no server is still initiating. The cache is taken
        /// and cleared under Lock, events are grouped by call id into new states in start-time
        /// order, each state goes through DatabaseCallForActiveCallState, and the new CALL rows it
        /// returns are inserted in batches. Afterwards every monitored server runs
        /// UpdateMemoryState. Any exception is logged, and events already taken from the cache are
        /// not put back.
        /// </summary>
        private void NewCheckCalls() {
            try {
                HashSet<CallEventArgs> cachedEvents = null;
                lock (Lock) {

                    // Wait for connecting servers before processing cached events.
                    if (!mInitiatingConnection.Any()) {
                        ErrorLog.LogInfo("Cached CDR events: {0} <{1}>", 
                            mCachedCDREvents.Count, DateTime.UtcNow);
                        // Copying the set lets the long work below run without Lock while new
                        // events keep arriving in mCachedCDREvents.
                        cachedEvents = new HashSet<CallEventArgs>(mCachedCDREvents);
                        mCachedCDREvents.Clear();
                    }
                }
                if (cachedEvents != null) {
                    var cachedCalls = new Dictionary<string, ActiveCallState>();
                    int Count = 0;
                    foreach (var cdrEvent in cachedEvents.OrderBy(x => x.Call.START_TIME)) {
                        ActiveCallState acs;
                        if (!cachedCalls.TryGetValue(cdrEvent.Call.CALL_ID, out acs)) {
                            acs = new ActiveCallState();
                            cachedCalls.Add(cdrEvent.Call.CALL_ID, acs);
                        }
                        UpdateActiveCall(cdrEvent, acs);
                        // Count++ > 50 compares before incrementing, so the thread yields after
                        // every 52 events: the test is true when Count was 51, and Count then
                        // restarts at 0.
                        if (Count++ > 50) {
                            Count = 0;
                            Thread.Yield();
                        }
                    }
                    int Inserts = 0;
                    int Index = 0;
                    var newActiveCalls = new List<CALL>();
                    var activeCalls = cachedCalls.Values.ToArray();
                    while (Index < activeCalls.Length) {
                        CALL newMasterCallUpdate = DatabaseCallForActiveCallState(activeCalls[Index++]);
                        if (newMasterCallUpdate != null) {
                            newActiveCalls.Add(newMasterCallUpdate);

                            // Save 30 at a time.
                            if (Index % 30 == 0 || Index == activeCalls.Length) {
                                using (var FensatixEntities = new ExclusiveEntities()) {
                                    foreach (var call in newActiveCalls) {
                                        Inserts++;
                                        FensatixEntities.CALL.Add(call);
                                    }
                                    FensatixEntities.SaveChanges();
                                }
                                newActiveCalls.Clear();
                                Thread.Yield();
                            }
                        }
                    }
                    if (newActiveCalls.Any()) {
                        using (var FensatixEntities = new ExclusiveEntities()) {
                            foreach (var call in newActiveCalls) {
                                Inserts++;
                                FensatixEntities.CALL.Add(call);
                            }
                            int resultCount = FensatixEntities.SaveChanges();
                        }
                    }
                    // Every monitored server's UpdateMemoryState runs only after all inserts have
                    // been saved.
                    lock (Lock) {
                        foreach (var Monitor in mFensatixServers.Values.Where(x => x.Server.MONITORED)) {
                            Monitor.UpdateMemoryState();
                        }
                    }
                    ErrorLog.LogInfo("{0} calls Inserted: <{1}>", 
                        Inserts, DateTime.UtcNow);
                }
            }
            catch (Exception Ex) {
                ErrorLog.Log(Ex);
            }
        }

        // Called when a server checks in with its call history.
        public void CheckCalls(object sender, EventArgs e) {
            // A sender still marked as initiating is cleared from that set and asked for its call
            // history again; then cached events are replayed, which only proceeds once no server
            // at all is initiating.
            FensatixLoggerServer Monitor;
            lock (Lock) {
                if ((Monitor = (sender as FensatixLoggerServer)) != null) {
                    if (mInitiatingConnection.Contains(Monitor.Server.FENSATIX_SERVER_ID)) {
                        bool removed = mInitiatingConnection.Remove(Monitor.Server.FENSATIX_SERVER_ID);
                        Monitor.RequestCallHistory();
                    }
                }
            }
            NewCheckCalls();
        }

        /// <summary>
        /// Builds an unsaved CALL with one CALL_STATE per distinct event. Events are ordered by
        /// start time, server and sequence, and repeats of the same triple are collapsed. The first
        /// state creates the CALL with caller-side data from Active_Call; each later state sets the
        /// previous state's duration to the gap in whole seconds. An idle event sets the terminator
        /// once, a dead call gets the unknown terminator, and the call duration is last state start
        /// minus call start plus the last state's duration. Any exception is logged and null
        /// returned; no events also returns null.
        /// </summary>
        private CALL BuildCallFromActiveCallState(ActiveCallState ActiveCall) {

            DebugLog.Write("BuildCallFromActiveCallState", () => string.Format("Active call {0}", ActiveCall.ToString()));
            CALL TheCall = null;
            try {
                if (ActiveCall.ContainsHistoricEvents) {

                    // Cached calls can hold historic duplicates of live events.
                    DebugLog.Write("BuildCallFromActiveCallState", "Looking for live events");
                    var DuplicateCheck = from entry in ActiveCall.CDREvents
                                         where entry.IsHistory == false
                                         select entry;
                    // When live events exist, a historic event is kept only if no live event has
                    // the same start time, sequence and server; e.g. live sequences 1 and 2 plus
                    // historic sequences 2 and 3 keep live 1, live 2 and historic 3. With no live
                    // events, every historic event is kept.
                    if (DuplicateCheck.Any()) {
                        DebugLog.Write("BuildCallFromActiveCallState", () => string.Format("Found {0} live events",
                            DuplicateCheck.Count()));
                        var newCDREvents = new HashSet<CallEventArgs>(DuplicateCheck);
                        var OldEvents = from entry in ActiveCall.CDREvents
                                            where entry.IsHistory == true
                                            select entry;
                        DebugLog.Write("BuildCallFromActiveCallState", "Looking for historic events missing in live events");
                        foreach (var oldEvent in OldEvents) {
                            var matchingEvents = from entry in newCDREvents
                                                 where entry.Call.START_TIME == oldEvent.Call.START_TIME
                                                 && entry.Call.SEQUENCE_NUMBER == oldEvent.Call.SEQUENCE_NUMBER
                                                 && entry.Call.ServerID == oldEvent.Call.ServerID
                                                 select entry;
                            if (!matchingEvents.Any()) {
                                DebugLog.Write("BuildCallFromActiveCallState", () => string.Format("Adding historic event {0}",
                                    oldEvent.Call.ToString()));
                                bool Added = newCDREvents.Add(oldEvent);
                            }
                        }
                        // The filtered set replaces CDREvents on the state object itself, so the
                        // dropped duplicates are gone for any later use of this state.
                        ActiveCall.CDREvents = newCDREvents;
                    }
                }
                if (ActiveCall.CDREvents.Any()) {
                    DebugLog.Write("BuildCallFromActiveCallState", "Ordering events");
                    var orderedEvents = ActiveCall.CDREvents.OrderBy(x => x.Call.START_TIME)
                        .ThenBy(y => y.Call.ServerID).ThenBy(x => x.Call.SEQUENCE_NUMBER);

                    AcdLogEntry previousEvent = null;
                    CALL_STATE previousState = null;
                    DebugLog.Write("BuildCallFromActiveCallState", "Building call states");

                    foreach (var entry in orderedEvents) {
                        var cdrEvent = entry.Call;
                        // Process event if it is not a duplicate of the previous one.
                        if (previousEvent == null || previousEvent.START_TIME != cdrEvent.START_TIME ||
                            previousEvent.SEQUENCE_NUMBER != cdrEvent.SEQUENCE_NUMBER ||
                            previousEvent.ServerID != cdrEvent.ServerID)
                        {
                            CALL_STATE NextCallState = new CALL_STATE();
                            NextCallState.FENSATIX_SERVER_ID = cdrEvent.ServerID;
                            NextCallState.START_TIME = cdrEvent.START_TIME;
                            // Same zone rule as UpdateActiveCall: the per-server table when it has
                            // entries, otherwise the event's zone; an unknown key throws, and the
                            // whole build returns null.
                            NextCallState.LOCAL_TIME_ID =
                                (Globals.FensatixTimeZones.Count != 0) ?
                                Globals.FensatixTimeZones[cdrEvent.ServerID].LOCAL_TIME_ID :
                                    mLocalTimeZones[cdrEvent.TIME_ZONE].LOCAL_TIME_ID;
                            NextCallState.UNIX_TIME = UnixTime.FromDateTime(cdrEvent.START_TIME);
                            NextCallState.SEQUENCE_NUMBER = cdrEvent.SEQUENCE_NUMBER;
                            NextCallState.STATE_ID = CallStateIDForDescription(cdrEvent.STATE);
                            // A queue id on the event with no resolved queue object logs an error
                            // and leaves QUEUE_ID null instead of failing the build.
                            if (cdrEvent.QID.HasValue) {
                                if (entry.Queue != null) {
                                    NextCallState.QUEUE_ID = entry.Queue.QUEUE_ID;
                                }
                                if (!NextCallState.QUEUE_ID.HasValue) ErrorLog.LogError(
                                    "Queue {0} not found for call {1} on server {2}",
                                    cdrEvent.QID.Value, cdrEvent.CALL_ID, NextCallState.FENSATIX_SERVER_ID);
                            }
                            if (cdrEvent.CONFERENCE_ID.HasValue) {
                                NextCallState.CONFERENCE_ID = cdrEvent.CONFERENCE_ID;
                            }
                            NextCallState.DST_DEVICE = cdrEvent.DST_DEVICE;
                            NextCallState.DST_DESCRIPTION = cdrEvent.DST_DESCRIPTION;
                            NextCallState.CALLED_NAME = cdrEvent.CALLED_NAME;
                            NextCallState.CALLED_NUMBER = cdrEvent.CALLED_NUMBER;
                            // CALLED_USER_ID is only set when the event names a called user; a
                            // name with no resolved user leaves it null.
                            if (cdrEvent.CALLED_USER != null) {
                                if (entry.CalledUser != null) {
                                    NextCallState.CALLED_USER_ID = entry.CalledUser.FENSATIX_USER_ID;
                                }
                                else {
                                    NextCallState.CALLED_USER_ID = null;
                                }
                            }
                            NextCallState.DTMF = cdrEvent.DTMF;
                            DebugLog.Write("BuildCallFromActiveCallState", () => string.Format("Next state: {0}",
                                DescribeCallState(NextCallState)));
                            if (TheCall == null) {
                                DebugLog.Write("BuildCallFromActiveCallState", "Building new call");
                                TheCall = new CALL();
                                TheCall.CALL_ID_STRING = ActiveCall.Active_Call.CALL_ID_STRING;
                                TheCall.START_TIME = ActiveCall.Active_Call.START_TIME;
                                // In either case this equals the first state's LOCAL_TIME_ID.
                                TheCall.LOCAL_TIME_ID = (Globals.FensatixTimeZones.Count != 0) ? 
                                    Globals.FensatixTimeZones[NextCallState.FENSATIX_SERVER_ID].LOCAL_TIME_ID :
                                    NextCallState.LOCAL_TIME_ID;
                                TheCall.UNIX_TIME = UnixTime.FromDateTime(TheCall.START_TIME);
                                TheCall.IS_ABANDONED = ActiveCall.Abandoned;
                                if (!string.IsNullOrEmpty(ActiveCall.Active_Call.SCOPE)) {
                                    TheCall.SCOPE_ID = CallScopeIDForDescription(ActiveCall.Active_Call.SCOPE);
                                }
                                else {
                                    ErrorLog.LogError("No scope for call {0}, using the default scope", 
                                        ActiveCall.Active_Call.CALL_ID_STRING);
                                    TheCall.SCOPE_ID = CallScopeIDForDescription(
                                        RenveTec.DEFAULT_SCOPE);
                                }

                                TheCall.SRC_DEVICE = ActiveCall.Active_Call.SRC_DEVICE;
                                TheCall.SRC_DESCRIPTION = ActiveCall.Active_Call.SRC_DESCRIPTION;
                                TheCall.CALLING_NAME = ActiveCall.Active_Call.CALLING_NAME;
                                TheCall.CALLING_NUMBER = ActiveCall.Active_Call.CALLING_NUMBER;
                                TheCall.PIN = ActiveCall.Active_Call.PIN;
                                TheCall.DNIS_NAME = ActiveCall.Active_Call.DNIS_NAME;
                                TheCall.DNIS_NUMBER = ActiveCall.Active_Call.DNIS_NUMBER;
                                TheCall.CALL_STATE.Add(NextCallState);
                                var builtCall = TheCall;
                                DebugLog.Write("BuildCallFromActiveCallState", () => string.Format("Partial call: {0}",
                                    DescribeCall(builtCall)));
                            }
                            else {
                                DebugLog.Write("BuildCallFromActiveCallState", () => string.Format("State update: {0}",
                                    DescribeCallState(NextCallState)));
                                // E.g. states at 10:00:00 and 10:00:45 give the first a duration
                                // of 45; the last state keeps the DURATION a new CALL_STATE starts
                                // with.
                                previousState.DURATION = (long)(NextCallState.START_TIME - previousState.START_TIME).TotalSeconds;
                                var lastState = previousState;
                                DebugLog.Write("BuildCallFromActiveCallState", () => string.Format("Previous state duration {0}",
                                    lastState.DURATION));
                                var builtCall = TheCall;
                                DebugLog.Write("BuildCallFromActiveCallState", () => string.Format("Call: {0}",
                                    DescribeCall(builtCall)));
                                TheCall.CALL_STATE.Add(NextCallState);
                            }
                            // The calling user comes from the first event in order that names one;
                            // a name with no resolved user sets null, and a later event may still
                            // fill it.
                            if (!TheCall.CALLING_USER_ID.HasValue) {
                                if (cdrEvent.CALLING_USER != null) {
                                    DebugLog.Write("BuildCallFromActiveCallState", "Setting calling user");
                                    if (entry.CallingUser != null) {
                                        TheCall.CALLING_USER_ID = entry.CallingUser.FENSATIX_USER_ID;
                                    }
                                    else {
                                        TheCall.CALLING_USER_ID = null;
                                    }
                                }
                            }
                            if (cdrEvent.STATE == RenveTec.IDLE_STATE)
                            {
                                DebugLog.Write("BuildCallFromActiveCallState", "Idle state");
                                // Only the first idle event seen while TERMINATOR_ID is still 0
                                // sets the terminator; an empty terminator text uses the unknown
                                // terminator.
                                if (TheCall.TERMINATOR_ID == 0)
                                {
                                    if (!string.IsNullOrEmpty(cdrEvent.TERMINATOR)) {
                                        DebugLog.Write("BuildCallFromActiveCallState", "Setting terminator");
                                        TheCall.TERMINATOR_ID = CallTerminatorIDForDescription(cdrEvent.TERMINATOR);
                                    }
                                    else {
                                        DebugLog.Write("BuildCallFromActiveCallState", "No terminator");
                                        ErrorLog.LogError("No terminator for call {0}, using unknown terminator", 
                                            ActiveCall.Active_Call.CALL_ID_STRING);
                                        TheCall.TERMINATOR_ID = 
                                            CallTerminatorIDForDescription(RenveTec.UNKNOWN_TERMINATOR);
                                    }
                                }
                            }
                            previousState = NextCallState;
                        }
                        // previousEvent advances on every event, and the sort places equal start
                        // time, server and sequence next to each other, so every repeat of a
                        // triple is collapsed.
                        previousEvent = cdrEvent;
                    }                
                    // A dead call's terminator is overwritten with the unknown terminator even if
                    // an idle event already set one.
                    if (ActiveCall.DeadCall) {
                        DebugLog.Write("BuildCallFromActiveCallState", "Dead call");
                        TheCall.TERMINATOR_ID = CallTerminatorIDForDescription(RenveTec.UNKNOWN_TERMINATOR);
                    }
                    // E.g. a call start of 10:00:00 and a last state at 10:03:10 with duration 0
                    // give 190 seconds. The call start is Active_Call.START_TIME, taken from the
                    // first event UpdateActiveCall applied, which can differ from the earliest
                    // sorted state.
                    TheCall.DURATION = (long)(previousState.START_TIME.Subtract(TheCall.START_TIME).TotalSeconds) +
                        previousState.DURATION;
                    var finishedCall = TheCall;
                    DebugLog.Write("BuildCallFromActiveCallState", () => string.Format("Call duration {0}", finishedCall.DURATION));
                }
            }
            catch (Exception e)
            {
                ErrorLog.Log(e);
                TheCall = null;
            }
            DebugLog.Write("BuildCallFromActiveCallState", "Complete");
            return TheCall;
        }

        /*
         * Stores and forgets calls that completed more than five seconds ago, or every completed
         * call when allCompleted is set.
         */
        private void ProcessCompleteAndOldCalls(bool allCompleted = false) {
            // Selection and removal from mActiveCalls happen under Lock, while storage happens
            // outside it, with DatabaseCallForActiveCallState taking Lock again per call. E.g.
            // with the five-second sample, a call completed at 12:00:00 is left alone at 12:00:04
            // and taken by the first run after 12:00:05.
            DebugLog.Write("ProcessCompleteAndOldCalls", "Start");
            var Now = DateTime.UtcNow;
            DebugLog.Write("ProcessCompleteAndOldCalls", () => string.Format("Processing completed calls at {0}", Now));
            var Sample = TimeSpan.FromSeconds(5);
            var completedCalls = new Dictionary<string, ActiveCallState>();

            lock (Lock) {
                foreach (var call in mActiveCalls) {
                    if (call.Value.Completed) {
                        if (allCompleted || (Now - call.Value.CompletionTime) > Sample) {
                            var completedCall = call.Value;
                            DebugLog.Write("ProcessCompleteAndOldCalls", () => string.Format("Completed call {0}",
                                completedCall.ToString()));
                            // Calls are gathered first and removed in a second loop because a
                            // Dictionary cannot be changed while it is being enumerated.
                            completedCalls.Add(call.Key, call.Value);
                        }
                    }
                }
                foreach (var key in completedCalls.Keys) {
                    DebugLog.Write("ProcessCompleteAndOldCalls", () => string.Format("Removing call {0}", key));
                    bool Removed = mActiveCalls.Remove(key);
                }
            }

            // Save any calls we are being asked to forget.
            foreach (var call in completedCalls.Values) {
                DebugLog.Write("ProcessCompleteAndOldCalls", () => string.Format("Storing call {0}", call.ToString()));
                // Calls already stored are merged inside DatabaseCallForActiveCallState and return
                // null; only new completed calls are inserted here, each with its own context and
                // SaveChanges.
                CALL newMasterCallUpdate = DatabaseCallForActiveCallState(call);
                if (newMasterCallUpdate != null) {
                    using (var FensatixEntities = new ExclusiveEntities()) {
                        newMasterCallUpdate = FensatixEntities.CALL.Add(newMasterCallUpdate);
                        int resultCount = FensatixEntities.SaveChanges();
                        var storedCall = newMasterCallUpdate;
                        DebugLog.Write("ProcessCompleteAndOldCalls", () => string.Format("Stored call {0}",
                            storedCall.CALL_ID_STRING));
                    }
                    Thread.Yield();
                }
            }
            DebugLog.Write("ProcessCompleteAndOldCalls", "Complete");
        }

        /// <summary>
        /// Formats a call for debug logs, using loaded navigation objects and falling back to ids
        /// when they are null; a PIN is shown only as asterisks.
        /// </summary>
        private static string DescribeCall(CALL call) {
            return string.Format(
                "User: {0}, Call: {1}, Terminator: {2}, Calling: {3} {4}, DNIS: {5} {6}, Duration: {7}, " +
                "Abandoned: {8}, Time zone: {9}, PIN: {10}, Scope: {11}, Source: {12} {13}, Start: {14}",
                call.FENSATIX_USER != null ? call.FENSATIX_USER.USER_NAME :
                    (call.CALLING_USER_ID.HasValue ? call.CALLING_USER_ID.Value.ToString() : ""),
                call.CALL_ID_STRING,
                call.CALL_TERMINATOR == null ? call.TERMINATOR_ID.ToString() : call.CALL_TERMINATOR.DESCRIPTION,
                call.CALLING_NAME == null ? "" : call.CALLING_NAME,
                call.CALLING_NUMBER == null ? "" : call.CALLING_NUMBER,
                call.DNIS_NAME == null ? "" : call.DNIS_NAME,
                call.DNIS_NUMBER == null ? "" : call.DNIS_NUMBER,
                call.DURATION,
                call.IS_ABANDONED.ToString(),
                call.LOCAL_TIME == null ? call.LOCAL_TIME_ID.ToString() : call.LOCAL_TIME.IANA_TZ,
                call.PIN == null ? "" : "****",
                call.SCOPE == null ? call.SCOPE_ID.ToString() : call.SCOPE.DESCRIPTION,
                call.SRC_DESCRIPTION == null ? "" : call.SRC_DESCRIPTION,
                call.SRC_DEVICE == null ? "" : call.SRC_DEVICE,
                call.START_TIME);
        }

        /// <summary>
        /// Formats one call state the same way: names from loaded navigation properties, otherwise
        /// ids, and empty text for missing values.
        /// </summary>
        private static string DescribeCallState(CALL_STATE state) {
            return string.Format(
                "Server: {0} ({1}), Call: {2}, Called: {3} {4}, Called user: {5}, Conference: {6}, " +
                "Destination: {7} {8}, DTMF: {9}, Duration: {10}, Time zone: {11}, Queue: {12}, " +
                "Sequence: {13}, Start: {14}, State: {15}",
                state.FENSATIX_SERVER != null ? state.FENSATIX_SERVER.SITE_NAME : state.FENSATIX_SERVER_ID.ToString(),
                state.FENSATIX_SERVER == null ? "unknown" : state.FENSATIX_SERVER.ADDRESS,
                state.CALL == null ? "" : state.CALL.CALL_ID_STRING,
                state.CALLED_NAME == null ? "" : state.CALLED_NAME,
                state.CALLED_NUMBER == null ? "" : state.CALLED_NUMBER,
                state.FENSATIX_USER == null ?
                    (state.CALLED_USER_ID.HasValue ? state.CALLED_USER_ID.Value.ToString() : "") :
                    state.FENSATIX_USER.USER_NAME,
                state.CONFERENCE_ID.HasValue ? state.CONFERENCE_ID.Value.ToString() : "",
                state.DST_DESCRIPTION == null ? "" : state.DST_DESCRIPTION,
                state.DST_DEVICE == null ? "" : state.DST_DEVICE,
                state.DTMF == null ? "" : state.DTMF,
                state.DURATION,
                state.LOCAL_TIME == null ? state.LOCAL_TIME_ID.ToString() : state.LOCAL_TIME.IANA_TZ,
                state.QUEUE == null ?
                    (state.QUEUE_ID.HasValue ? state.QUEUE_ID.Value.ToString() : "") :
                    state.QUEUE.DESCRIPTION,
                state.SEQUENCE_NUMBER,
                state.START_TIME,
                state.STATE == null ? state.STATE_ID.ToString() : state.STATE.DESCRIPTION);
        }

        /// <summary>
        /// Builds the log line for a recalculated duration; it is used from MergeCallStates on
        /// states of the stored call, showing the old and the new value.
        /// </summary>
        private static string DescribeDurationChange(CALL_STATE state, long duration) {
            return string.Format(
                "Call {0} state at {1} on {2} ({3}) state {4} sequence {5} duration {6} changed to {7}",
                state.CALL.CALL_ID_STRING,
                state.START_TIME,
                state.FENSATIX_SERVER == null ? state.FENSATIX_SERVER_ID.ToString() : state.FENSATIX_SERVER.SITE_NAME,
                state.FENSATIX_SERVER != null ? state.FENSATIX_SERVER.ADDRESS : "",
                state.STATE != null ? state.STATE.DESCRIPTION : state.CALL_STATE_ID.ToString(),
                state.SEQUENCE_NUMBER,
                state.DURATION,
                duration);
        }

        /*
         * These functions manage alarms to and from the service.
         */

        private void AlarmModified(ALARM Alarm) {
            // The connection alarm only sets a system-state flag and republishes the state; any
            // other server alarm is passed to every monitor, whether monitored or not.
            lock (Lock) {
                if (Alarm.FIELD_NAME == AlarmName.ConnectionAlarm) {
                    mSystemState.ConnectionAlarmIsEnabled = Alarm.IS_ACTIVE;
                    bool DidStore = RedisAccessServer.Store(mSystemState);
                }
                else {
                    foreach (var monitor in mFensatixServers.Values) {
                        monitor.ModifyAlarm(Alarm);
                    }
                }
            }
        }

        /*
         * These functions manage historic data collection for queue and user activity.
         */

        private void AddQueueProbe(long queueID) {
            // A missing queue leaves monitorID at 0 and nothing happens; only the monitor of a
            // monitored server receives the probe.
            long monitorID = 0;
            using (var FensatixEntities = new ExclusiveEntities()) {
                var theNewQueue = FensatixEntities.QUEUE.Find(queueID);
                if (theNewQueue != null) {
                    monitorID = theNewQueue.FENSATIX_SERVER_ID;
                }
            }

            if (monitorID != 0) {
                lock (Lock) {
                    FensatixLoggerServer server;
                    if (mFensatixServers.TryGetValue(monitorID, out server) && server.Server.MONITORED) {
                        server.CacheQueueProbe(queueID);
                    }
                }
            }
        }

        private void AddAgentProbe(long userID) {
            // The user cache updates the user's activity time and returns the user; a null user or
            // one without a server id is ignored.
            FENSATIX_USER fensatixUser = ActiveUsers.UpdateTimeActiveAndReturnUser(userID);

            if (fensatixUser != null && fensatixUser.FENSATIX_SERVER_ID.HasValue) {
                lock (Lock) {
                    FensatixLoggerServer server;
                    if (mFensatixServers.TryGetValue(fensatixUser.FENSATIX_SERVER_ID.Value, out server)) {
                        if (server.Server.MONITORED) {
                            server.CacheAgentProbe(fensatixUser);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// In-memory record of one call assembled from events. Active_Call is what goes to redis,
        /// CDREvents holds the raw events later turned into CALL_STATE rows, and LatestCDR is the
        /// last event applied. Completed and CompletionTime decide when ProcessCompleteAndOldCalls
        /// stores the call, DeadCall marks calls no server reported and gives them the unknown
        /// terminator, and ContainsHistoricEvents turns on duplicate filtering in
        /// BuildCallFromActiveCallState.
        /// </summary>
        public sealed class ActiveCallState {
            public ActiveCallState() {
                Completed = false;
                DeadCall = false;
                Abandoned = false;
                CDREvents = new HashSet<CallEventArgs>();
                ContainsHistoricEvents = false;
                LatestCDR = null;
                Active_Call = null;
            }

            public ActiveCall Active_Call { get; set; }

            public AcdLogEntry LatestCDR { get; set; }

            public HashSet<CallEventArgs> CDREvents { get; set; }

            public bool ContainsHistoricEvents { get; set; }

            public bool Completed { get; set; }

            /// <summary>
            /// Stays at the DateTime default until completion; ProcessCompleteAndOldCalls compares
            /// it with DateTime.UtcNow.
            /// </summary>
            public DateTime CompletionTime { get; set; }

            public bool DeadCall { get; set; }

            public bool Abandoned { get; set; }

            public override string ToString() {
                return string.Format(
                    "Completed: {0}, Dead: {1}, Abandoned: {2}, Events: {3}, Historic: {4}, Latest event: {5}",
                    Completed.ToString(),
                    DeadCall.ToString(),
                    Abandoned.ToString(),
                    CDREvents.Count.ToString(),
                    ContainsHistoricEvents.ToString(),
                    LatestCDR == null ? "none" : LatestCDR.ToString());
            }
        }
    }
}
