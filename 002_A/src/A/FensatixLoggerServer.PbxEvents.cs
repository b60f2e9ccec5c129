/*
 * Handles events from the telephony monitor for one logger server: PBX start, license key
 * expiration, port changes, active-user changes and realtime queue data. Handlers that touch the
 * server record reload the FENSATIX_SERVER row by the current Server id and save only when a value
 * differs. Most of them then replace the cached Server, and each publishes the server id through
 * RedisAccess after a write. Status requests pass through SetServerStatus, which filters
 * transitions, and then ServerStatusChanged, which stores the status and raises serverDataChanged.
 * Shared fields such as serverState, the pending event lists and queueHistories are read and
 * updated inside lock(this) blocks, while notifications are sent after those blocks end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelbeRa;
using BrasaDex.DataAccess;
using BrasaDex;
using BrasaDex.Objects;
using DebugLog = RenveTec.DebugLog;

namespace A
{
    public sealed partial class FensatixLoggerServer : IDisposable
    {
        /// <summary>
        /// Runs when the PBX reports a start. Listeners of monitoringStopped are told first, then
        /// queued queue and agent events are dropped and the status is advanced. Last, the server
        /// ticket is stored if it changed.
        /// </summary>
        private void callMonitorPBX_PBXStarted(object sender, NC e)
        {
            if (monitoringStopped != null)
            {
                monitoringStopped(this, new EventArgs());
            }
            // Both lists are cleared inside one lock(this) block, so the two clears happen
            // together with respect to other code locking this instance.
            lock (this)
            {
                pendingQueueEvents.Clear();
                pendingAgentEvents.Clear();
            }
            // InitialStart picks TelephonyStarted, otherwise TelephonyRebooted. SetServerStatus
            // may still ignore either: from ServerStarted only Connected is accepted, so a
            // TelephonyStarted request leaves the status at ServerStarted.
            if (e.InitialStart)
            {
                SetServerStatus(ServerStatus.TelephonyStarted,DateTime.UtcNow);
            }
            else
            {
                SetServerStatus(ServerStatus.TelephonyRebooted,DateTime.UtcNow);
            }

            try
            {
                // A new context is opened per event, and the row is looked up by the id of the
                // cached Server; a null Server throws inside the try and ends in the catch log.
                using (var dbUpdate = new ExclusiveEntities(
                    global::RenveTec.RenveTec.FensatixEntitiesAccessConnection))
                {
                    var newServer =
                        dbUpdate.FENSATIX_SERVER.Find(
                            Server.FENSATIX_SERVER_ID);


                    // If the row is gone, the handler returns without touching Server or
                    // publishing.
                    if (null == newServer)
                    {
                        ErrorLog.LogError("Could not find server with ID {0}", Server.FENSATIX_SERVER_ID);
                        return;
                    }

                    // Example: ConfigChanged false, ServerTicket "T2", stored "T1" gives a save;
                    // an empty ServerTicket writes nothing. With ConfigChanged true, the ticket is
                    // written as received, even when empty.
                    if (e.ConfigChanged || (!e.ConfigChanged && !String.IsNullOrEmpty(e.ServerTicket) && newServer.TICKET != e.ServerTicket))
                    {
                        newServer.TICKET = e.ServerTicket;
                        dbUpdate.Entry(newServer).State =
                            System.Data.Entity.EntityState.Modified;
                        dbUpdate.SaveChanges();
                        // Server is replaced with the saved entity so later reads see the new
                        // ticket, and the id is published only after the save.
                        Server = newServer;
                        RedisAccess.PublishFensatixServerID(newServer.FENSATIX_SERVER_ID);
                    }
                }
            }
            catch (Exception ex)
            {
                // Database failures are logged at info level and swallowed, so the status change
                // made above stands even when the ticket write fails.
                ErrorLog.LogInfo("{0} program error in {1}: database issue {2}", EncodedStrings.Get(24860), "updating telephony system ticket", ex.Message);
            }
        }

        /// <summary>
        /// Records a key expiration for ExpirationType BASE or ACD; any other type changes nothing,
        /// and the else-if handles only one type per event.
        /// </summary>
        private void callMonitorPBX_ExpirationChanged(object sender, TC e)
        {
            bool changed = false;
            try
            {
                using (var dbUpdate = new ExclusiveEntities(
                    global::RenveTec.RenveTec.FensatixEntitiesAccessConnection))
                {
                    var newServer =
                        dbUpdate.FENSATIX_SERVER.Find(
                            Server.FENSATIX_SERVER_ID);


                    if (null != newServer)
                    {
                        // The branch is taken when the stored date is null or differs. Example:
                        // stored null with ExpirationSet false writes null again, sets changed,
                        // saves and publishes.
                        if (e.ExpirationType == "BASE" && (null == newServer.KEY_EXPIRATION_BASE || e.Expiration != (DateTime)newServer.KEY_EXPIRATION_BASE))
                        {
                            // ExpirationSet false clears the column instead of storing
                            // e.Expiration.
                            if (e.ExpirationSet)
                            {
                                newServer.KEY_EXPIRATION_BASE = e.Expiration;
                            }
                            else
                            {
                                newServer.KEY_EXPIRATION_BASE = null;
                            }
                            changed = true;
                        }
                        else if (e.ExpirationType == "ACD" && (null == newServer.KEY_EXPIRATION_ACD || e.Expiration != (DateTime)newServer.KEY_EXPIRATION_ACD))
                        {
                            if (e.ExpirationSet)
                            {
                                newServer.KEY_EXPIRATION_ACD = e.Expiration;
                            }
                            else
                            {
                                newServer.KEY_EXPIRATION_ACD = null;
                            }
                            changed = true;
                        }
                        // The row is saved only when a value moved, so repeated identical events
                        // cause no write.
                        if (changed)
                        {
                            dbUpdate.Entry(newServer).State =
                                System.Data.Entity.EntityState.Modified;
                            int countBillingRecords = dbUpdate.SaveChanges();
                            Server = newServer;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.LogInfo("{0} program error in {1}: database issue {2}", EncodedStrings.Get(24860), "callMonitorPBX_ExpirationChanged", ex.Message);
            }
            // Publishing happens outside the try, after the context is disposed, using the Server
            // replaced above.
            if (changed)
            {
                RedisAccess.PublishFensatixServerID(Server.FENSATIX_SERVER_ID);
            }
        }

        /// <summary>
        /// Follows the same find, compare, save and publish steps for the PBX port. Equal ports
        /// cause neither a write nor a publish.
        /// </summary>
        private void callMonitorPBX_PortChanged(object sender, PortChangedEventArgs e)
        {
            {
                bool changed = false;
                try
                {
                    using (var dbUpdate = new ExclusiveEntities(
                        global::RenveTec.RenveTec.FensatixEntitiesAccessConnection))
                    {
                        var newServer =
                            dbUpdate.FENSATIX_SERVER.Find(
                                Server.FENSATIX_SERVER_ID);

                        if (null != newServer)
                        {
                            if (e.Port != newServer.PORT)
                            {
                                newServer.PORT = e.Port;
                                changed = true;

                                dbUpdate.Entry(newServer).State =
                                    System.Data.Entity.EntityState.Modified;
                                dbUpdate.SaveChanges();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ErrorLog.LogInfo("{0} program error in {1}: database issue {2}", EncodedStrings.Get(24860), "callMonitorPBX_PortChanged", ex.Message);
                }
                if (changed)
                {
                    RedisAccess.PublishFensatixServerID(Server.FENSATIX_SERVER_ID);
                }
            }
        }

        /// <summary>
        /// Builds a label of the form "&lt;address&gt; name" from the cached Server, or returns a
        /// fixed text when Server is null.
        /// </summary>
        internal String ServerIdString
        {
            get
            {
                String name = String.Empty;
                String ipOrNameString = String.Empty;

                if (null != Server)
                {
                    // An empty ADDRESS falls back to a text from Literals.
                    if (String.IsNullOrEmpty(Server.ADDRESS))
                    {
                        ipOrNameString = Literals.A252EaWewfVqw;
                    }
                    else
                    {
                        ipOrNameString = Server.ADDRESS;
                    }
                    // If we have a name, use it
                    if (!String.IsNullOrEmpty(Server.NAME))
                    {
                        // If we have a site name along with the server name, show that as well
                        if (!String.IsNullOrEmpty(Server.SITE_NAME))
                        {
                            name = Server.NAME + " <" + Server.SITE_NAME;
                        }
                        else
                        {
                            name = Server.NAME;
                        }
                    }
                    // Otherwise use the site name if specified
                    else if (!String.IsNullOrEmpty(Server.SITE_NAME))
                    {
                        name = Server.SITE_NAME;
                    }
                    // NO Site name set in DB
                    else
                    {
                        name = Literals.bf3K3uquNXRSa;
                    }

                    // Example: ADDRESS "pbx1", NAME "Main" and no SITE_NAME give "<pbx1> Main";
                    // with no NAME, SITE_NAME alone is used.
                    return String.Format("<{0}> {1}", ipOrNameString, name);
                }
                return "<Server Not Set>";
            }
        }

        /// <summary>
        /// Moves serverState to serverStatus only when the pair of old and requested states is
        /// allowed. Any other request is ignored, and then nothing is stored, logged or sent.
        /// </summary>
        private void SetServerStatus(BrasaDex.Objects.ServerStatus serverStatus,DateTime time)
        {
            DebugLog.Write(Literals.a232C9iIuZQhk, delegate { return "Start SetServerStatus"; });
            BrasaDex.Objects.ServerStatus oldStatus;
            lock (this)
            {
                // The current status is read under the lock, but the decision is made outside it.
                // The time argument is stored only when the status changes.
                oldStatus = serverState.Status;
            }
            // To handle the issue that on a server restart we may not detect the telephony coming back online before the
            // status is set to disconnected (race condition)
            BrasaDex.Objects.ServerStatus newStatus = oldStatus;
            // ServerStarted is accepted from any other state. A ServerStarted request while
            // already ServerStarted goes to the switch, where it is ignored.
            if (serverStatus == BrasaDex.Objects.ServerStatus.ServerStarted && oldStatus != BrasaDex.Objects.ServerStatus.ServerStarted)
            {
                newStatus = serverStatus;
            }
            else
            {
                // Old states without a case here, and requests not listed under their case, keep
                // oldStatus. Example: old TelephonyOffline with request Connected stays
                // TelephonyOffline, while request TelephonyRebooted becomes TelephonyRebooted.
                switch (oldStatus)
                {
                    // An expired license gives way to any requested status.
                    case ServerStatus.TelephonyLicenseExpired:
                        newStatus = serverStatus;
                        break;
                    case ServerStatus.Connected:
                    case ServerStatus.TelephonyRestarted:
                        if (serverStatus == ServerStatus.TelephonyOffline || serverStatus == ServerStatus.TelephonyFactoryReset
                            || serverStatus == ServerStatus.TelephonyRebooted || serverStatus == ServerStatus.TelephonyStarted)
                        {
                            newStatus = serverStatus;
                        }
                        break;
                    case ServerStatus.ServerStarted:
                        // When we detect the pbx starting, it means it came online long after we started, so go ahead and mark it as connected
                        if (serverStatus == ServerStatus.Connected)
                        {
                            newStatus = serverStatus;
                        }
                        break;
                    // After a log arrives, only TelephonyOffline replaces it, so Connected or
                    // TelephonyStarted requests are ignored until the PBX goes offline.
                    case ServerStatus.LogReceived:
                        if (serverStatus == ServerStatus.TelephonyOffline)
                        {
                            newStatus = serverStatus;
                        }
                        break;
                    case ServerStatus.TelephonyOffline:
                        if (serverStatus == ServerStatus.TelephonyFactoryReset || serverStatus == ServerStatus.TelephonyRebooted
                            || serverStatus == ServerStatus.TelephonyRestarted || serverStatus == ServerStatus.TelephonyStarted)
                        {
                            newStatus = serverStatus;
                        }
                        break;
                    case ServerStatus.TelephonyFactoryReset:
                        if (serverStatus == ServerStatus.TelephonyStarted)
                        {
                            newStatus = serverStatus;
                        }
                        break;
                    case ServerStatus.TelephonyRebooted:
                        if (serverStatus == ServerStatus.TelephonyFactoryReset || serverStatus == ServerStatus.TelephonyStarted)
                        {
                            newStatus = serverStatus;
                        }
                        break;
                    // TelephonyStarted only leaves for Disconnected or TelephonyRestarted; a later
                    // Connected request keeps TelephonyStarted.
                    case ServerStatus.TelephonyStarted:
                        if (serverStatus == ServerStatus.Disconnected || serverStatus == ServerStatus.TelephonyRestarted)
                        {
                            newStatus = serverStatus;
                        }
                        break;
                    case ServerStatus.Disconnected:
                        if (serverStatus == ServerStatus.TelephonyRestarted)
                        {
                            newStatus = serverStatus;
                        }
                        break;
                }
            }
            // Status, time and the event args are set inside one lock block, and the args are sent
            // after the block ends.
            if (newStatus != oldStatus)
            {
                // We are changing state, so see if we need to broadcast that
                ServerStateEventArgs stateEvent = null;
                lock (this)
                {
                    serverState.Status = newStatus;
                    serverState.TimeOfStatus = time;
                    stateEvent = new ServerStateEventArgs(serverState);
                }

                if (null != stateEvent)
                {
                    ServerStatusChanged(stateEvent);
                }

                ErrorLog.LogInfo(Literals.WIEvIk1CINLX, Server.ADDRESS, DateTime.UtcNow, oldStatus.ToString(), newStatus.ToString());

                DebugLog.Write(Literals.a232C9iIuZQhk, delegate { return String.Format("Changed Status to {0}", newStatus); });
            }
            DebugLog.Write(Literals.a232C9iIuZQhk, delegate { return "End SetServerStatus"; });
        }

        // So we can push status changes to the browser pages

        private void ServerStatusChanged(ServerStateEventArgs state)
        {
            DebugLog.Write(Literals.a3kQ7h2YR6nJn, delegate { return "Start ServerStatusChanged"; });
            // When the site name is empty and the server is not Disconnected, placeholder text is
            // written into the status itself before it is stored.
            if (String.IsNullOrEmpty(state.Status.SiteName))
            {
                if (state.Status.Status != ServerStatus.Disconnected)
                {
                    state.Status.SiteName = "Recalculating site name";
                }
            }
            // The status is written through RedisAccessServer before serverDataChanged listeners
            // run.
            RedisAccessServer.Store(state.Status);

            // Fire the event too
            if (null != serverDataChanged)
            {
                serverDataChanged(this, state);
            }
            DebugLog.Write(Literals.a3kQ7h2YR6nJn, delegate { return "End ServerStatusChanged"; });
        }

        // Handle Active Users
        private void callMonitorPBX_ActiveUsersChanged(object sender, UsersEventArgs calls)
        {
            // Each non-null list is applied in turn: added users go to LoginUserToPBX, changed
            // users to LogoutUserFromPBX, and removed users to FailLoginUserFromOnlyPBX. The full
            // list goes to LogoutUserFromPBX with this server id, and the last three lists are
            // also passed to logUserLogoutEvent.
            if (null != calls.AddedUsers)
            {
                CallMonitor.ActiveUsers.LoginUserToPBX(calls.AddedUsers);
            }
            if (null != calls.ChangedUsers)
            {
                CallMonitor.ActiveUsers.LogoutUserFromPBX(calls.ChangedUsers, false, 0);
                logUserLogoutEvent(calls.ChangedUsers);
            }
            if (null != calls.RemovedUsers)
            {
                CallMonitor.ActiveUsers.FailLoginUserFromOnlyPBX(calls.RemovedUsers);
                logUserLogoutEvent(calls.RemovedUsers);
            }
            if (null != calls.AllUsers)
            {
                // Only the full list is used to refresh queue supervisor rows through
                // updateMonitors.
                CallMonitor.ActiveUsers.LogoutUserFromPBX(calls.AllUsers, true, Server.FENSATIX_SERVER_ID);
                logUserLogoutEvent(calls.AllUsers);

                // update any monitors that are logged in
                updateMonitors(calls.AllUsers);
            }

            // Now set the number
            ServerStateEventArgs updateInfo = null;
            // The count is taken after the updates above, so it reflects this event.
            // ServerStatusChanged is sent only when the count differs from serverState.UserCount.
            long online = CallMonitor.ActiveUsers.GetPBXServerUsers(Server.FENSATIX_SERVER_ID).Count();
            lock (this)
            {
                if (serverState.UserCount != online)
                {
                    serverState.UserCount = online;
                    updateInfo = new ServerStateEventArgs(serverState);
                }
            }

            // Blast if we have to
            if (null != updateInfo)
            {
                ServerStatusChanged(updateInfo);
            }
        }

        /// <summary>
        /// For each user known on this server, brings database queue rows in line with the user's
        /// QueueIds. Example: the user is supervisor of QIDs 5 and 7, and QueueIds is {7, 9}; the
        /// flag for 5 is cleared, 7 is kept, and 9 gets a supervisor flag, or a new row with
        /// IS_AGENT and IS_MONITOR false.
        /// </summary>
        private void updateMonitors(IEnumerable<UserInfo> calls)
        {
            foreach (UserInfo call in calls)
            {
                // Users not found for this server id are skipped with no database work.
                FENSATIX_USER phoneUser = CallMonitor.ActiveUsers.GetPBXServerUser(call.USER_NAME, Server.FENSATIX_SERVER_ID);
                if (null != phoneUser)
                {
                    // Clean up the supervisor list for Queues
                    using (var exist = new ExclusiveEntities())
                    {
                        var match = exist.QUEUE_MEMBER.Where(a => a.USER_ID == phoneUser.FENSATIX_USER_ID);
                        foreach (QUEUE_MEMBER member in match)
                        {
                            if (member.IS_SUPERVISOR)
                            {
                                // The queue's QID, not its QUEUE_ID, is compared with the ids from
                                // the PBX, and each changed row is saved on its own.
                                if (!call.QueueIds.Contains(member.QUEUE.QID))
                                {
                                    member.IS_SUPERVISOR = false;
                                    exist.Entry(member).State =
                                        System.Data.Entity.EntityState.Modified;
                                    int countChanged = exist.SaveChanges();
                                }
                            }
                        }
                    }


                    // Create the queue monitors
                    foreach (long queueID in call.QueueIds)
                    {
                        QUEUE queueMonitor = Queues.GetQueue(queueID);
                        // A queue the cache has not seen is added with an empty description and
                        // the PBX id. The object returned by AddQueue is kept because its QUEUE_ID
                        // is used below.
                        if (null == queueMonitor)
                        {
                            // Only possibility we haven't seen a queue before during a run is if the system just reset
                            // so check for these by blind statistics (3009 only)
                            // Might want to check the DB but we will wait and see if it happens in real life
                            queueMonitor = new QUEUE();
                            // The count will be added as soon as a statistics log comes in
                            queueMonitor.DESCRIPTION = String.Empty;
                            queueMonitor.QID = queueID;
                            queueMonitor.FENSATIX_SERVER_ID = call.FENSATIX_SERVER_ID;
                            queueMonitor = Queues.AddQueue(queueMonitor);
                        }
                        using (var exist = new ExclusiveEntities())
                        {
                            var match = exist.QUEUE_MEMBER.Where(x => x.USER_ID == phoneUser.FENSATIX_USER_ID && x.QUEUE_ID == queueMonitor.QUEUE_ID);
                            if (match.Any())
                            {
                                // Single throws if more than one row exists for this user and
                                // queue, so the code relies on at most one row per pair.
                                QUEUE_MEMBER member = match.Single();
                                // Prohibit supervisor flapping.  We will not check this in the DB with every client, only
                                // on startup (server start / service start)
                                if (!member.IS_SUPERVISOR)
                                {
                                    member.IS_SUPERVISOR = true;
                                    exist.Entry(member).State =
                                        System.Data.Entity.EntityState.Modified;
                                    int countChangedM = exist.SaveChanges();
                                }
                            }
                            else
                            {
                                QUEUE_MEMBER newMember = new QUEUE_MEMBER();
                                newMember.QUEUE_ID = queueMonitor.QUEUE_ID;
                                newMember.USER_ID = phoneUser.FENSATIX_USER_ID;
                                newMember.IS_SUPERVISOR = true;
                                newMember.IS_AGENT = false;
                                newMember.IS_MONITOR = false;
                                newMember = exist.QUEUE_MEMBER.Add(newMember);
                                int countChanged = exist.SaveChanges();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Queues must be registered before the lookup below runs, because it uses
        /// Queues.GetQueue.
        /// </summary>
        private void callMonitorPBX_QueueCallsChanged(object sender, RealtimeEventArgs newCalls)
        {
            // Get any new queues and be sure we know about the current state of things from the start
            Queues.SyncQueues(newCalls.Queues, CallMonitor.ActiveUsers);

            ServerStateEventArgs updateEvent = null;

            // Histories, call depths and agent events are handled inside one lock(this) block. Any
            // status update is only prepared there and sent after the block ends.
            lock (this)
            {
                foreach (QueueRealtimeInfo queue in newCalls.Queues)
                {
                    QUEUE queueData = Queues.GetQueue(queue.QID);
                    BrasaDex.Objects.QueueHistory history;
                    // The first time a queue is seen, its history is created with a TimeSpan of
                    // STATUS_PERIOD minutes (15 gives 00:15:00). The queue's ALARM rows are then
                    // loaded into that history through ApplyQueueAlarm, and later events reuse it.
                    if (!queueHistories.TryGetValue(queueData.QUEUE_ID, out history))
                    {
                        // Novel queue since start so a direct lookup should work
                        history = new BrasaDex.Objects.QueueHistory(queueData.QUEUE_ID, queueData.DESCRIPTION, TimeSpan.FromMinutes(queueData.STATUS_PERIOD));
                        queueHistories.Add(queueData.QUEUE_ID, history);

                        // Now see if we have any targets
                        using (var exist = new ExclusiveEntities())
                        {
                            var match = exist.ALARM.Where(a => a.OBJECT_ID == queueData.QUEUE_ID && a.OBJECT_TYPE == global::RenveTec.AlarmObjectType.QUEUE);
                            foreach (ALARM alarm in match)
                            {
                                ApplyQueueAlarm(history, alarm);
                            }
                        }
                    }
                    // CallsWaiting is overwritten with the latest depth, and the queue's AgentInfo
                    // is passed to OnAgentEvents with false while still inside the lock.
                    history.State.CallsWaiting = queue.QueueDepth;
                    OnAgentEvents(this, new AgentEventsEventArgs(queue.AgentInfo, false));
                }

                // Now calculate if the queue count changed -- need to get rid of spurious events
                long numQueues = Queues.GetQueues().Count();
                if (serverState.QueueCount != numQueues)
                {
                    serverState.QueueCount = numQueues;
                    updateEvent = new ServerStateEventArgs(serverState);
                }
            }

            // Blast if we have to
            if (null != updateEvent)
            {
                ServerStatusChanged(updateEvent);
            }

            // Alarm syncing runs last, after the lock is released and any status update has been
            // sent.
            SyncQueueAlarms(newCalls.Queues);
        }
    }
}
