/*
 * Keeps database records in step with events from a connected server. SyncQueueAlarms creates or
 * updates per-queue ALARM rows from realtime queue data. OnServerInfo and OnServerList update
 * FENSATIX_SERVER rows from server and site reports, and OnTimeOffset tracks the clock offset in
 * memory only. Each database change is saved before its id is published through RedisAccess, so
 * the published id always refers to a committed row. OnServerInfo and OnTimeOffset change the
 * shared serverState while holding the lock on this instance, and raise ServerStatusChanged only
 * after releasing it.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using MelbeRa;
using System.Configuration.Install;
using System.Collections;
using System.Threading;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using BrasaDex;
using A;
using Newtonsoft.Json;
using System.Timers;
using BrasaDex.Objects;
using BrasaDex.DataAccess;
using DebugLog = RenveTec.DebugLog;

namespace A
{
	public sealed partial class FensatixLoggerServer : System.IDisposable
	{
		/// <summary>
		/// A get-only auto-property can be assigned only in a constructor or initializer, so Key
		/// stays fixed for the life of the instance.
		/// </summary>
		internal string Key { get; }
		
		/// <summary>
		/// For each queue, keeps the total-calls and wait-time alarms matched to the queue's yellow
		/// and red thresholds, and seeds seven more default alarms when the queue is new. All
		/// changes share one context and one SaveChanges, and every alarm touched is published
		/// afterwards.
		/// </summary>
		private void SyncQueueAlarms(System.Collections.Generic.IEnumerable<QueueRealtimeInfo> queueInfos)
		{
			System.Collections.Generic.HashSet<BrasaDex.ALARM> alarmIds = new System.Collections.Generic.HashSet<BrasaDex.ALARM>();
			using (BrasaDex.ExclusiveEntities db = new BrasaDex.ExclusiveEntities())
			{
				bool changed = false;
				foreach (QueueRealtimeInfo queueInfo in queueInfos)
				{
					bool created = false;
					// Maps the realtime QID to the stored queue, whose QUEUE_ID keys every alarm
					// row for that queue.
					var queue = Queues.GetQueue(queueInfo.QID);
					string objectType = EncodedStrings.Get(2400);
					string totalCallsField = EncodedStrings.Get(25474);
					// The query is deferred, so Any and Single below each run it against the
					// database. Alarms added earlier in this loop but not yet saved are therefore
					// not seen by it.
					var alarms = System.Linq.Queryable.Where<BrasaDex.ALARM>(((BrasaDex.FBEntities)db).ALARM,
						e => e.OBJECT_TYPE == objectType && 
							e.OBJECT_ID == queue.QUEUE_ID && 
							e.FIELD_NAME == totalCallsField);
					if (alarms.Any())
					{
						// Single throws if more than one row matches the object type, queue and
						// field. The exception leaves the method before anything is saved.
						BrasaDex.ALARM totalCallsAlarm = alarms.Single();
						// Only a differing threshold marks the alarm modified. For example, stored
						// 5/10 against incoming 5/12 updates both fields and publishes the alarm,
						// while stored 5/10 against incoming 5/10 leaves it out of the save and
						// the publish list.
						if (((totalCallsAlarm.THRESHOLD_LOWER != queueInfo.DEPTH_THRESHOLD_YELLOW) || 
							(totalCallsAlarm.THRESHOLD_UPPER != queueInfo.DEPTH_THRESHOLD_RED)))
						{
							totalCallsAlarm.THRESHOLD_LOWER = queueInfo.DEPTH_THRESHOLD_YELLOW;
							totalCallsAlarm.THRESHOLD_UPPER = queueInfo.DEPTH_THRESHOLD_RED;
							((System.Data.Entity.DbContext)db).Entry<BrasaDex.ALARM>(totalCallsAlarm).State = System.Data.Entity.EntityState.Modified;
							alarmIds.Add(totalCallsAlarm);
							changed = true;
						}
					}
					else
					{
						// A new total-calls alarm starts inactive and read-only, with its
						// thresholds taken from the queue's depth values.
						BrasaDex.ALARM totalCallsAlarm = new BrasaDex.ALARM() {OBJECT_TYPE = objectType, OBJECT_ID = queue.QUEUE_ID, FIELD_NAME = totalCallsField, THRESHOLD_LOWER = queueInfo.DEPTH_THRESHOLD_YELLOW, THRESHOLD_UPPER = queueInfo.DEPTH_THRESHOLD_RED, THRESHOLD_UNITS = EncodedStrings.Get(25499), IS_ACTIVE = false, IS_READONLY = true};
						totalCallsAlarm = ((BrasaDex.FBEntities)db).ALARM.Add(totalCallsAlarm);
						// A newly added alarm has no key assigned until SaveChanges runs, so the
						// alarm itself is kept and its id is read after the save.
						alarmIds.Add(totalCallsAlarm);
						// Setting created records that this queue lacked at least one of the two
						// tracked alarms.
						created = true;
					}
					string waitTimeField = EncodedStrings.Get(25510);
					alarms = System.Linq.Queryable.Where<BrasaDex.ALARM>(((BrasaDex.FBEntities)db).ALARM,
						e => e.OBJECT_TYPE == objectType && 
							e.OBJECT_ID == queue.QUEUE_ID && 
							e.FIELD_NAME == waitTimeField);
					if (alarms.Any())
					{
						BrasaDex.ALARM waitTimeAlarm = alarms.Single();
						if (((waitTimeAlarm.THRESHOLD_LOWER != queueInfo.WAIT_THRESHOLD_YELLOW) || 
							(waitTimeAlarm.THRESHOLD_UPPER != queueInfo.WAIT_THRESHOLD_RED)))
						{
							waitTimeAlarm.THRESHOLD_LOWER = queueInfo.WAIT_THRESHOLD_YELLOW;
							waitTimeAlarm.THRESHOLD_UPPER = queueInfo.WAIT_THRESHOLD_RED;
							((System.Data.Entity.DbContext)db).Entry<BrasaDex.ALARM>(waitTimeAlarm).State = System.Data.Entity.EntityState.Modified;
							alarmIds.Add(waitTimeAlarm);
							changed = true;
						}
					}
					else
					{
						BrasaDex.ALARM waitTimeAlarm = new BrasaDex.ALARM() {OBJECT_TYPE = objectType, OBJECT_ID = queue.QUEUE_ID, FIELD_NAME = waitTimeField, THRESHOLD_LOWER = queueInfo.WAIT_THRESHOLD_YELLOW, THRESHOLD_UPPER = queueInfo.WAIT_THRESHOLD_RED, THRESHOLD_UNITS = EncodedStrings.Get(25533), IS_ACTIVE = false, IS_READONLY = true};
						waitTimeAlarm = ((BrasaDex.FBEntities)db).ALARM.Add(waitTimeAlarm);
						alarmIds.Add(waitTimeAlarm);
						created = true;
					}
					// When either tracked alarm was missing, the queue is treated as new. Seven
					// inactive, editable alarms are then added with fixed default thresholds; for
					// example, the wait-average alarm gets 300 and 600, in the same units as the
					// wait-time alarm.
					if (created)
					{
						var speedOfAnswerAlarm = new BrasaDex.ALARM() {OBJECT_TYPE = objectType, OBJECT_ID = queue.QUEUE_ID, FIELD_NAME = EncodedStrings.Get(25548), THRESHOLD_LOWER = 10, THRESHOLD_UPPER = 30, THRESHOLD_UNITS = EncodedStrings.Get(25533), IS_ACTIVE = false, IS_READONLY = false};
						speedOfAnswerAlarm = ((BrasaDex.FBEntities)db).ALARM.Add(speedOfAnswerAlarm);
						alarmIds.Add(speedOfAnswerAlarm);
						var serviceLevelAlarm = new BrasaDex.ALARM() {OBJECT_TYPE = objectType, OBJECT_ID = queue.QUEUE_ID, FIELD_NAME = EncodedStrings.Get(25575), THRESHOLD_LOWER = 80, THRESHOLD_UPPER = 50, THRESHOLD_UNITS = EncodedStrings.Get(25600), IS_ACTIVE = false, IS_READONLY = false};
						serviceLevelAlarm = ((BrasaDex.FBEntities)db).ALARM.Add(serviceLevelAlarm);
						alarmIds.Add(serviceLevelAlarm);
						var abandonRateAlarm = new BrasaDex.ALARM() {OBJECT_TYPE = objectType, OBJECT_ID = queue.QUEUE_ID, FIELD_NAME = EncodedStrings.Get(25603), THRESHOLD_LOWER = 20, THRESHOLD_UPPER = 50, THRESHOLD_UNITS = EncodedStrings.Get(25600), IS_ACTIVE = false, IS_READONLY = false};
						abandonRateAlarm = ((BrasaDex.FBEntities)db).ALARM.Add(abandonRateAlarm);
						alarmIds.Add(abandonRateAlarm);
						var waitAverageAlarm = new BrasaDex.ALARM() {OBJECT_TYPE = objectType, OBJECT_ID = queue.QUEUE_ID, FIELD_NAME = EncodedStrings.Get(25626), THRESHOLD_LOWER = 300, THRESHOLD_UPPER = 600, THRESHOLD_UNITS = EncodedStrings.Get(25533), IS_ACTIVE = false, IS_READONLY = false};
						waitAverageAlarm = ((BrasaDex.FBEntities)db).ALARM.Add(waitAverageAlarm);
						alarmIds.Add(waitAverageAlarm);
						var waitMaximumAlarm = new BrasaDex.ALARM() {OBJECT_TYPE = objectType, OBJECT_ID = queue.QUEUE_ID, FIELD_NAME = EncodedStrings.Get(25649), THRESHOLD_LOWER = 120, THRESHOLD_UPPER = 300, THRESHOLD_UNITS = EncodedStrings.Get(25533), IS_ACTIVE = false, IS_READONLY = false};
						waitMaximumAlarm = ((BrasaDex.FBEntities)db).ALARM.Add(waitMaximumAlarm);
						alarmIds.Add(waitMaximumAlarm);
						var callsWaitingAverageAlarm = new BrasaDex.ALARM() {OBJECT_TYPE = objectType, OBJECT_ID = queue.QUEUE_ID, FIELD_NAME = EncodedStrings.Get(25672), THRESHOLD_LOWER = 5, THRESHOLD_UPPER = 10, THRESHOLD_UNITS = EncodedStrings.Get(25499), IS_ACTIVE = false, IS_READONLY = false};
						callsWaitingAverageAlarm = ((BrasaDex.FBEntities)db).ALARM.Add(callsWaitingAverageAlarm);
						alarmIds.Add(callsWaitingAverageAlarm);
						var callsWaitingMaximumAlarm = new BrasaDex.ALARM() {OBJECT_TYPE = objectType, OBJECT_ID = queue.QUEUE_ID, FIELD_NAME = EncodedStrings.Get(25711), THRESHOLD_LOWER = 10, THRESHOLD_UPPER = 20, THRESHOLD_UNITS = EncodedStrings.Get(25499), IS_ACTIVE = false, IS_READONLY = false};
						callsWaitingMaximumAlarm = ((BrasaDex.FBEntities)db).ALARM.Add(callsWaitingMaximumAlarm);
						alarmIds.Add(callsWaitingMaximumAlarm);
						// Setting changed here is what makes the inserts get saved, even when no
						// existing alarm was modified.
						changed = true;
					}
				}
				// One SaveChanges commits the updates and inserts for all queues together. With no
				// changes, the context is disposed without a database write.
				if (changed)
				{
					((System.Data.Entity.DbContext)db).SaveChanges();
				}
				// Publishing runs after the save so that new alarms carry their database-assigned
				// ALARM_ID. alarmIds is filled only on paths that also set changed, so every
				// published alarm has been saved.
				foreach (BrasaDex.ALARM alarm in alarmIds)
				{
					BrasaDex.DataAccess.RedisAccess.PublishAlarmID(alarm.ALARM_ID);
				}
			}
		}
		/// <summary>
		/// Applies the reported name, model, MAC, version, extension count and time zone to this
		/// server's row, saving and republishing it when anything differs. Model, version and site
		/// name are also mirrored into serverState.
		/// </summary>
		private void OnServerInfo(object sender, SystemShowEventArgs e)
		{
			SystemInfo info = e.Info;
			ServerStateEventArgs stateChange = null;
			bool changed = false;
			bool lockTaken = false;
			try
			{
				// Monitor.Enter with lockTaken lets the finally block release the lock only if it
				// was actually acquired.
				System.Threading.Monitor.Enter(this, ref lockTaken);
				changed = false;
				try
				{
					using (BrasaDex.ExclusiveEntities db = new BrasaDex.ExclusiveEntities(EncodedStrings.Get(1942)))
					{
						// If the row is not found, nothing is changed and no event is raised.
						BrasaDex.FENSATIX_SERVER server = ((BrasaDex.FBEntities)db).FENSATIX_SERVER.Find(Server.FENSATIX_SERVER_ID);
						if (server != null)
						{
							// Null strings and a non-positive extension count are treated as
							// absent, so a partial report leaves the stored values as they are.
							if ((info.NAME != null))
							{
								if ((server.NAME != info.NAME))
								{
									server.NAME = info.NAME;
									changed = true;
								}
							}
							if ((info.MODEL != null))
							{
								if ((server.MODEL != info.MODEL))
								{
									server.MODEL = info.MODEL;
									serverState.Model = info.MODEL;
									changed = true;
								}
							}
							if ((info.MAC != null))
							{
								if ((server.MAC != info.MAC))
								{
									server.MAC = info.MAC;
									changed = true;
								}
							}
							if ((info.VERSION != null))
							{
								if ((server.VERSION != info.VERSION))
								{
									server.VERSION = info.VERSION;
									serverState.Version = info.VERSION;
									changed = true;
								}
							}
							if ((info.EXTENSION_COUNT > 0))
							{
								if ((server.EXTENSION_COUNT != info.EXTENSION_COUNT))
								{
									server.EXTENSION_COUNT = info.EXTENSION_COUNT;
									changed = true;
								}
							}
							// A server with no site name takes its device name, which may be the
							// one set just above.
							if (System.String.IsNullOrEmpty(server.SITE_NAME))
							{
								server.SITE_NAME = server.NAME;
								serverState.SiteName = server.NAME;
								changed = true;
							}
							// The IANA time zone name is preferred over LOCAL_TIME_ZONE, and a
							// name missing from the lookup falls back to a fixed default key. If
							// that key is missing too, the exception reaches the outer catch and
							// nothing is saved. This branch sets changed even when LOCAL_TIME_ID
							// ends up the same, so any report carrying a time zone triggers a save
							// and publish.
							if (!System.String.IsNullOrEmpty(info.DISPLAY_NAME_TZ) && (localTimeIdsByIanaTz.Count > 0))
							{
								try
								{
									server.LOCAL_TIME_ID = localTimeIdsByIanaTz[info.DISPLAY_NAME_TZ];
								}
								catch
								{
									server.LOCAL_TIME_ID = localTimeIdsByIanaTz[EncodedStrings.Get(25750)];
								}
								changed = true;
							}
							else if (!System.String.IsNullOrEmpty(info.LOCAL_TIME_ZONE) && (localTimeIdsByTz.Count > 0))
							{
								try
								{
									server.LOCAL_TIME_ID = localTimeIdsByTz[info.LOCAL_TIME_ZONE];
								}
								catch
								{
									server.LOCAL_TIME_ID = localTimeIdsByTz[EncodedStrings.Get(10368)];
								}
								changed = true;
							}
						}
						if (changed)
						{
							((System.Data.Entity.DbContext)db).Entry<BrasaDex.FENSATIX_SERVER>(server).State = System.Data.Entity.EntityState.Modified;
							((System.Data.Entity.DbContext)db).SaveChanges();
							// After the save, time zone data is reloaded and Server is replaced
							// with the saved entity before its id is published.
							LoadServerTimeZones();
							Server = server;
							BrasaDex.DataAccess.RedisAccess.PublishFensatixServerID(Server.FENSATIX_SERVER_ID);
						}
					}
				}
				catch (System.Exception ex)
				{
					MelbeRa.ErrorLog.LogInfo(EncodedStrings.Get(1971), EncodedStrings.Get(24860), EncodedStrings.Get(25837), ex.Message);
				}
				// A database failure after serverState was updated can still raise a change here, because
				// serverState.Model or serverState.Version was set before the save was attempted.
				if (changed)
				{
					stateChange = new ServerStateEventArgs(serverState);
				}
			}
			finally
			{
				if (lockTaken)
				{
					System.Threading.Monitor.Exit(this);
				}
			}
			// The event is raised after the lock is released, so handlers never run while this
			// instance's lock is held.
			if (stateChange != null)
			{
				this.ServerStatusChanged(stateChange);
			}
		}
		/// <summary>
		/// Records a new clock offset in serverState and raises ServerStatusChanged only when it
		/// differs from the stored one. Nothing is written to the database.
		/// </summary>
		private void OnTimeOffset(object sender, System.TimeSpan offset)
		{
			ServerStateEventArgs stateChange = null;
			bool lockTaken = false;
			try
			{
				System.Threading.Monitor.Enter(this, ref lockTaken);
				if ((serverState.TimeOffset != offset))
				{
					serverState.TimeOffset = offset;
					stateChange = new ServerStateEventArgs(serverState);
				}
			}
			finally
			{
				if (lockTaken)
				{
					System.Threading.Monitor.Exit(this);
				}
			}
			if (stateChange != null)
			{
				this.ServerStatusChanged(stateChange);
			}
		}
		/// <summary>
		/// Makes sure each reported site has an active server row, matched by address, inserting
		/// new rows and updating changed site names. It then applies e.ServerName to this server's
		/// own row. Any exception, such as Single finding two active rows for one address, is
		/// logged and skips all remaining sites.
		/// </summary>
		private void OnServerList(object sender, SitesEventArgs e)
		{
			try
			{
				using (BrasaDex.ExclusiveEntities db = new BrasaDex.ExclusiveEntities(EncodedStrings.Get(1942)))
				{
					foreach (SiteInfo item in e.Sites)
					{
						var servers = System.Linq.Queryable.Where<BrasaDex.FENSATIX_SERVER>(((BrasaDex.FBEntities)db).FENSATIX_SERVER,
							s => s.ADDRESS == item.ADDRESS && s.IS_ACTIVE == true);
						if (!System.Linq.Queryable.Any<BrasaDex.FENSATIX_SERVER>(servers))
						{
							// A new row gets empty descriptive fields, LOCAL_TIME_ID 1 and the
							// current UTC time. It is saved at once so FENSATIX_SERVER_ID is
							// assigned before publishing.
							var newServer = new BrasaDex.FENSATIX_SERVER();
							newServer.ADDRESS = item.ADDRESS;
							newServer.PORT = item.PORT;
							newServer.SITE_NAME = item.SITE_NAME;
							newServer.NAME = "";
							newServer.MODEL = "";
							newServer.VERSION = "";
							newServer.LOCATION = "";
							newServer.LOCAL_TIME_ID = 1;
							newServer.IS_ACTIVE = true;
							newServer.MONITORED = true;
							newServer.ADD_TIME = System.DateTime.UtcNow;
							newServer = ((BrasaDex.FBEntities)db).FENSATIX_SERVER.Add(newServer);
							((System.Data.Entity.DbContext)db).SaveChanges();
							
							BrasaDex.DataAccess.RedisAccess.PublishFensatixServerID(newServer.FENSATIX_SERVER_ID);
						}
						else
						{
							BrasaDex.FENSATIX_SERVER fensatixServer = System.Linq.Queryable.Single<BrasaDex.FENSATIX_SERVER>(servers);
							if ((fensatixServer.SITE_NAME != item.SITE_NAME))
							{
								fensatixServer.SITE_NAME = item.SITE_NAME;
								((System.Data.Entity.DbContext)db).Entry<BrasaDex.FENSATIX_SERVER>(fensatixServer).State = System.Data.Entity.EntityState.Modified;
								((System.Data.Entity.DbContext)db).SaveChanges();
								
								BrasaDex.DataAccess.RedisAccess.PublishFensatixServerID(fensatixServer.FENSATIX_SERVER_ID);
							}
						}
					}
					// This runs after the loop, so if this server's address is also in the site
					// list, a site name set from that entry is overwritten here by a non-empty
					// e.ServerName. Single throws if no row has this server's id, and that
					// exception is logged.
					BrasaDex.FENSATIX_SERVER currentServer = System.Linq.Queryable.Single<BrasaDex.FENSATIX_SERVER>(System.Linq.Queryable.Where<BrasaDex.FENSATIX_SERVER>(((BrasaDex.FBEntities)db).FENSATIX_SERVER,
						s => s.FENSATIX_SERVER_ID == Server.FENSATIX_SERVER_ID));
					if (!System.String.IsNullOrEmpty(e.ServerName))
					{
						if ((currentServer.SITE_NAME != e.ServerName))
						{
							currentServer.SITE_NAME = e.ServerName;
							((System.Data.Entity.DbContext)db).Entry<BrasaDex.FENSATIX_SERVER>(currentServer).State = System.Data.Entity.EntityState.Modified;
							((System.Data.Entity.DbContext)db).SaveChanges();
							Server = currentServer;
							BrasaDex.DataAccess.RedisAccess.PublishFensatixServerID(currentServer.FENSATIX_SERVER_ID);
						}
					}
				}
			}
			catch (System.Exception ex)
			{
				MelbeRa.ErrorLog.LogInfo(EncodedStrings.Get(1971), EncodedStrings.Get(24860), EncodedStrings.Get(25871), ex.Message);
			}
		}
		/// <summary>
		/// Starts RestoreQueueStatesFromRedis on the thread pool and returns at once, so the second log entry marks the
		/// launch, not completion. Its exceptions stay on the discarded task.
		/// </summary>
		public void UpdateMemoryState()
		{
			DebugLog.Write(EncodedStrings.Get(25904), EncodedStrings.Get(1925), new System.Object[] {});
			System.Threading.Tasks.Task task = System.Threading.Tasks.Task.Run(delegate ()
					{
						this.RestoreQueueStatesFromRedis();
					});
			DebugLog.Write(EncodedStrings.Get(25904), EncodedStrings.Get(1776), new System.Object[] {});
		}
	}
}
