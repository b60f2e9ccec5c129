/*
 * Runs the service's user, queue and line-state caches against the test database, each test on a
 * fresh server row, and then runs the whole service as a mono-service daemon. The daemon runs
 * beside a separate portal process and is watched through its log file, the published Redis system
 * state and Redis history keys. The run test starts the portal, writes a server row and a due
 * backup event, and starts the service. It then waits on log lines, stops the service with kill,
 * and in its finally block undoes each change it made to the database and Redis.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using A;
using BrasaDex;
using BrasaDex.DataAccess;
using BrasaDex.Objects;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The service's caches (002_A) against the test database and Redis. Each test works on a server
    /// row of its own. The server monitor FensatixLoggerServer stops at a hidden resource (README), so its jobs are not
    /// run here; the call monitor runs in ServiceRunTests.
    /// </summary>
    [Collection("Database")]
    public class ServiceTests
    {
        /// <summary>
        /// Eight hex characters of a new GUID, appended to user names and site names so each run's
        /// rows never match rows left by earlier runs.
        /// </summary>
        private static readonly string Run = Guid.NewGuid().ToString("N").Substring(0, 8);

        private static long NewServer()
        {
            using (var db = new ExclusiveEntities())
            {
                // Inactive and unmonitored, so the row only gives the caches a server id of its
                // own.
                var server = db.FENSATIX_SERVER.Add(new FENSATIX_SERVER
                {
                    ADDRESS = "127.0.0.1", PORT = 0, NAME = "", SITE_NAME = "test " + Run, MODEL = "", VERSION = "",
                    LOCATION = "", LOCAL_TIME_ID = 1, IS_ACTIVE = false, MONITORED = false, ADD_TIME = DateTime.UtcNow
                });
                db.SaveChanges();
                return server.FENSATIX_SERVER_ID;
            }
        }

        private static UserInfo User(long serverId, string name, bool admin = false)
        {
            return new UserInfo { FENSATIX_SERVER_ID = serverId, USER_NAME = name + Run, DISPLAY_NAME = name, EXTENSION = "100", IS_ADMIN = admin, TIME = DateTime.UtcNow };
        }

        private static FENSATIX_USER Stored(long serverId, string name)
        {
            string userName = name + Run;
            using (var db = new ExclusiveEntities())
                return db.FENSATIX_USER.Single(u => u.FENSATIX_SERVER_ID == serverId && u.USER_NAME == userName);
        }

        [Fact]
        public void UsersCache_AddsUsers_FullListDeactivatesTheMissing_AndRemovedUsersAreDeleted()
        {
            long serverId = NewServer();
            var users = new UserCache();
            users.LoginUserToPBX(new[] { User(serverId, "ann", admin: true), User(serverId, "bob") });
            var ann = Stored(serverId, "ann");
            Assert.True(ann.IS_ACTIVE && ann.HAS_CALL_ACCESS);
            Assert.Equal(-1, ann.STATUS_PERIOD);
            // The name must carry the same Run suffix as at login, since the cache keys users by
            // the stored USER_NAME.
            Assert.Equal(ann.FENSATIX_USER_ID, users.GetPBXServerUser("ann" + Run, serverId).FENSATIX_USER_ID);

            // The whole list of the server: ann is renamed, bob is no longer on it.
            var renamed = User(serverId, "ann", admin: true);
            renamed.DISPLAY_NAME = "Ann B";
            users.LogoutUserFromPBX(new[] { renamed }, true, serverId);
            Assert.Equal("Ann B", Stored(serverId, "ann").DISPLAY_NAME);
            var bob = Stored(serverId, "bob");
            Assert.False(bob.IS_ACTIVE);
            Assert.NotNull(bob.DELETE_TIME);
            Assert.Null(users.GetPBXServerUser("bob" + Run, serverId));

            var removed = User(serverId, "ann");
            // A fixed time, so the assertion below can show that DELETE_TIME is copied from the
            // user's TIME and not from the clock.
            removed.TIME = new DateTime(2020, 1, 2, 3, 4, 5);
            users.FailLoginUserFromOnlyPBX(new[] { removed });
            Assert.Equal(removed.TIME, Stored(serverId, "ann").DELETE_TIME);
            Assert.Empty(users.GetPBXServerUsers(serverId));
            // carl was never logged in, so there is no stored row to mark removed, and the call
            // throws.
            Assert.ThrowsAny<Exception>(() => users.FailLoginUserFromOnlyPBX(new[] { User(serverId, "carl") }));
        }

        [Fact]
        public void UsersCache_NameAloneFindsAUserOnlyWhenItIsUniqueAcrossServers()
        {
            long first = NewServer(), second = NewServer();
            var users = new UserCache();
            users.LoginUserToPBX(new[] { User(first, "dan"), User(second, "dan") });
            // The name alone matches dan on both servers, so the lookup without a server id gives
            // null.
            Assert.Null(users.GetPBXServerUser("dan" + Run));
            Assert.Equal(second, users.GetPBXServerUser("dan" + Run, second).FENSATIX_SERVER_ID);
        }

        [Fact]
        public void QueueCache_AddsAQueueOnce_AndAFreshCacheReadsItBack()
        {
            long serverId = NewServer();
            var cache = new QueueCache(serverId);
            var sales = cache.AddQueue(new QUEUE { QID = 7, DESCRIPTION = "Sales", FENSATIX_SERVER_ID = serverId });
            Assert.True(sales.QUEUE_ID > 0);
            Assert.Equal(30, sales.STATUS_PERIOD);
            // Assert.Throws needs exactly System.Exception, so a derived exception type would fail
            // this check.
            Assert.Throws<Exception>(() => cache.AddQueue(new QUEUE { QID = 7, DESCRIPTION = "again", FENSATIX_SERVER_ID = serverId }));

            // A new cache on the same server reads the queue back from the database and not from
            // the first cache's memory.
            var fresh = new QueueCache(serverId);
            Assert.Equal("Sales", fresh.GetQueue(7).DESCRIPTION);
            Assert.Single(fresh.GetQueues());
            Assert.Equal(sales.QUEUE_ID, fresh.ReloadQueue(sales.QUEUE_ID).QUEUE_ID);
        }

        [Fact]
        public void QueueCache_SyncMakesLoggedInAgentsMembers_AndDropsAgentsNoLongerReported()
        {
            long serverId = NewServer();
            var users = new UserCache();
            users.LoginUserToPBX(new[] { User(serverId, "eve") });
            var cache = new QueueCache(serverId);
            var info = new QueueRealtimeInfo { QID = 3, DESCRIPTION = "Support" };
            info.AgentInfo.Add(new AgentEvent("eve" + Run, 3, DateTime.UtcNow, "UTC", 1, "Login", 0L));
            // A login reported twice makes one membership.
            info.AgentInfo.Add(new AgentEvent("eve" + Run, 3, DateTime.UtcNow, "UTC", 2, "Login", 0L));
            // Single() in member below would throw if the doubled login had made two QUEUE_MEMBER
            // rows.
            cache.SyncQueues(new[] { info }, users);
            // Copied into a local so the query in member compares against a plain value.
            long queueId = cache.GetQueue(3).QUEUE_ID;
            Func<QUEUE_MEMBER> member = () =>
            {
                using (var db = new ExclusiveEntities())
                    return db.QUEUE_MEMBER.Single(m => m.QUEUE_ID == queueId);
            };
            Assert.True(member().IS_AGENT);

            // The queue is reported with no agents: its description is updated and eve's row
            // stays, only with IS_AGENT cleared.
            cache.SyncQueues(new[] { new QueueRealtimeInfo { QID = 3, DESCRIPTION = "Help desk" } }, users);
            Assert.Equal("Help desk", cache.GetQueue(3).DESCRIPTION);
            Assert.False(member().IS_AGENT);
        }

        [Fact]
        public void LineStateTracker_LogsOnlyTheLinesThatChangeState()
        {
            long serverId = NewServer();
            using (var db = new ExclusiveEntities())
            {
                if (!db.LINE_TYPE.Any(t => t.DESCRIPTION == "Analog"))
                {
                    // A new id is one above the largest present, or 1 when the table is empty,
                    // through DefaultIfEmpty(0).
                    long id = db.LINE_TYPE.Select(t => t.LINE_TYPE_ID).DefaultIfEmpty(0).Max() + 1;
                    db.LINE_TYPE.Add(new LINE_TYPE { LINE_TYPE_ID = id, DESCRIPTION = "Analog" });
                    db.SaveChanges();
                }
            }
            var tracker = new LineStateTracker(serverId);
            var start = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);

            var first = tracker.GetLineEvents(new[] { new LineEvent("Analog", "Trunk", 4, start, "UTC", 1, new[] { 1, 2 }) });
            Assert.Equal(new[] { "1:True", "2:True" }, first.Select(e => e.LINE_NUMBER + ":" + e.IN_USE).OrderBy(s => s));
            // UNIX_TIME is the UTC start counted in seconds since 1970.
            Assert.Equal(1714564800, first.First().UNIX_TIME);

            var second = tracker.GetLineEvents(new[] { new LineEvent("Analog", "Trunk", 4, start.AddMinutes(1), "UTC", 2, new[] { 2, 3 }) });
            Assert.Equal(new[] { "1:False", "3:True" }, second.Select(e => e.LINE_NUMBER + ":" + e.IN_USE).OrderBy(s => s));
        }
    }

    /// <summary>
    /// The service as its README starts and stops it, beside the portal stand-in: mono-service runs
    /// A.exe's Main, which runs RenveTec.Program, whose StartStopJob runs Async and SaveLogsToDb.
    /// Async's call monitor publishes restore mode, then ManageState ends it and starts the monitors
    /// and the periodic jobs; the report scheduler follows the published state.
    /// </summary>
    public class ServiceRunTests
    {
        /// <summary>
        /// Whether the process runs. WaitForExit does not see a process that is not a child of
        /// this one, and an ended process may stay a zombie (Z) until it is reaped.
        /// </summary>
        private static bool Running(string pid)
        {
            // Field 2 of /proc/<pid>/stat is the process state letter; a missing directory means
            // the process is gone.
            try
            {
                return File.ReadAllText("/proc/" + pid + "/stat").Split(' ')[2] != "Z";
            }
            catch (IOException)
            {
                return false;
            }
        }

        [Fact]
        public void Service_LeavesRestoreMode_PublishesServersAndUpgrade_RunsDueBackup_AndStopsOnKill()
        {
            // Trimmed so the -d argument and the paths built from it name the directory without a
            // trailing separator.
            string bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            string log = Path.Combine(bin, "A.log");
            string lockFile = Path.Combine(Path.GetTempPath(), "A." + Guid.NewGuid().ToString("N") + ".lock");
            // Deleted first, so every line read later was written by this run.
            File.Delete(log);
            // Gathers every system state published during the run; a concurrent queue lets the
            // handler add while the assertions read.
            var states = new System.Collections.Concurrent.ConcurrentQueue<SystemState>();
            RedisAccess.SystemStateEventHandler published = states.Enqueue;
            // The portal gets 99.0 as its version, which the upgrade assertions below expect to
            // see published.
            var portal = Process.Start(new ProcessStartInfo("mono", Path.Combine(bin, "Portal.exe") + " http://127.0.0.1:8095/ 99.0 next") { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the portal writes its first output line, before the service is started.
            portal.StandardOutput.ReadLine();
            long serverId, eventId;
            using (var db = new ExclusiveEntities())
            {
                var server = db.FENSATIX_SERVER.Add(new FENSATIX_SERVER
                {
                    ADDRESS = "127.0.0.1", PORT = 0, NAME = "", SITE_NAME = "service run", MODEL = "", VERSION = "",
                    LOCATION = "", LOCAL_TIME_ID = 1, IS_ACTIVE = true, MONITORED = true, ADD_TIME = DateTime.UtcNow
                });
                var due = DateTime.UtcNow.AddSeconds(20);
                // DTSTART is cut to whole seconds: a due time of 12.7 s past the minute becomes 12
                // s past it.
                var backup = db.SCHEDULED_EVENT.Add(new SCHEDULED_EVENT { USER_ID = 1, NAME = "service backup", DTSTART = due.AddTicks(-(due.Ticks % TimeSpan.TicksPerSecond)), DTEND = due.AddMinutes(1), LOCAL_TIME_ID = 1, CATEGORIES = "ConfigBackup" });
                db.SaveChanges();
                serverId = server.FENSATIX_SERVER_ID;
                eventId = backup.SCHEDULED_EVENT_ID;
            }
            // History requests older than an hour whose queue and agent are gone.
            var redis = StackExchange.Redis.ConnectionMultiplexer.Connect(System.Configuration.ConfigurationManager.AppSettings["RedisServer"]).GetDatabase();
            var stale = new[] { "Queue:HD_CallsServiced:7799991", "Agent:HD_WaitTime:7799992" };
            foreach (var key in stale)
                redis.HashSet("HistoryDataKeys_", key, DateTime.UtcNow.AddHours(-2).Ticks);
            string pid = null;
            // Subscribed before the service starts, so no published state is missed.
            RedisAccess.SystemStateEvent += published;
            try
            {
                int active;
                using (var db = new ExclusiveEntities())
                    active = db.FENSATIX_SERVER.Count(s => s.IS_ACTIVE);
                // The launcher exits once the daemon is started, so WaitForExit returns while the
                // service runs; the lock file then holds its pid.
                Process.Start(new ProcessStartInfo("mono-service", "-l:" + lockFile + " -d:" + bin + " " + Path.Combine(bin, "A.exe")) { UseShellExecute = false }).WaitForExit();
                Func<string> logText = () => File.Exists(log) ? File.ReadAllText(log) : "";
                // Waits up to 60 seconds, 600 steps of 100 ms, for the backup's status line.
                for (int i = 0; i < 600 && !logText().Contains("Backup: Status:"); i++) Thread.Sleep(100);
                pid = File.ReadAllText(lockFile).Trim();
                string text = logText();
                string[] lines = text.Split('\n');
                Assert.Contains("Manage state setup complete", text);
                // Each active server's monitor stops at its hidden queue-event names; the service goes on.
                Assert.Equal(active, lines.Count(l => l.Contains("Exception for RenveTec.AddServer > The type initializer for 'A.EncodedStrings' threw")));
                Assert.Contains("Database maintenance complete", text);
                Assert.Contains("Upgrade available: True, version 99.0", text);
                Assert.Contains(states, s => !s.RestoreModeActive && s.ServerCount == active);
                Assert.Contains(states, s => !s.RestoreModeActive && s.UpgradeAvailable && s.UpgradeVersion == "99.0");
                Assert.Contains("ProcessConfigBackupEvent: Processing SCHEDULED_EVENT_ID: " + eventId + ",", text);
                // Single requires exactly one backup to have been created; the path is the text
                // after the marker.
                string created = lines.Select(l => l.Trim()).Single(l => l.Contains("Backup: Created backup file ")).Split(new[] { "Created backup file " }, StringSplitOptions.None)[1];
                Assert.True(new FileInfo(created).Length > 0);
                // The status line is logged at Information level, so the backup did not end in an
                // error.
                Assert.Contains("Information: 0 : Backup: Status:", text);
                // The minute's history pass clears both.
                for (int i = 0; i < 900 && stale.Any(key => redis.HashExists("HistoryDataKeys_", key)); i++) Thread.Sleep(100);
                Assert.False(stale.Any(key => redis.HashExists("HistoryDataKeys_", key)));

                // kill with no signal sends SIGTERM, the normal stop.
                Process.Start("kill", pid).WaitForExit();
                // Up to 15 seconds for the process to end or become a zombie.
                for (int i = 0; i < 150 && Running(pid); i++) Thread.Sleep(100);
                Assert.False(Running(pid), "the service did not stop");
                Assert.Contains("Fensatix Reporting Service 0.0.0.0 stopped", logText());
                // After the stop, the published state shows restore mode active again.
                Assert.True(RedisAccessClient.GetSystemState().RestoreModeActive);
            }
            finally
            {
                RedisAccess.SystemStateEvent -= published;
                // A service that ignored SIGTERM is killed with SIGKILL so it cannot go on running
                // events.
                if (pid != null && Running(pid)) Process.Start("kill", "-9 " + pid).WaitForExit();
                portal.Kill();
                using (var db = new ExclusiveEntities())
                {
                    // Deactivated instead of deleted, so later runs neither start a monitor for it
                    // nor count it as active.
                    db.FENSATIX_SERVER.Find(serverId).IS_ACTIVE = false;
                    db.SCHEDULED_EVENT.Remove(db.SCHEDULED_EVENT.Find(eventId));
                    db.SaveChanges();
                }
                // Leaves restore mode off, so the scheduler in other test classes does not stop.
                RedisAccessServer.Store(new SystemState { RestoreModeActive = false });
                foreach (var key in stale)
                    redis.HashDelete("HistoryDataKeys_", key);
            }
        }
    }
}
