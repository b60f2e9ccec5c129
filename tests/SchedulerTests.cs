using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BrasaDex;
using BrasaDex.DataAccess;
using BrasaDex.Objects;
using BrasaDex.Query;
using FirebirdSql.Data.FirebirdClient;
using ReportScheduling;
using Xunit;
using ReportTypes = Resources.Resources_BrasaDex_Model_ACD.Default;

// ReportScheduler follows the Redis system state (restore mode stops it), which other test
// classes publish too, and QueryTests freezes the clock (UnitTestAware.SetNow), which the other
// classes must not see; run the classes one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// ReportScheduler against the test database and Redis: SCHEDULED_EVENT rows are written as the
    /// web front end writes them and announced with RedisAccess.PublishScheduledEventID.
    /// </summary>
    public class SchedulerTests : IClassFixture<SchedulerTests.Running>, IDisposable
    {
        /// <summary>
        /// One scheduler for the class: its constructor subscribes to the system-state event for good,
        /// so each further instance would follow restore mode as well.
        /// </summary>
        public sealed class Running : IDisposable
        {
            public readonly ReportScheduler Scheduler;

            public Running()
            {
                // A restore run by another test class leaves dead connections in the pool.
                FbConnection.ClearAllPools();
                // Events a broken earlier run left behind (DESCRIPTION holds when they were written)
                // would be due before the ones the tests add.
                using (var db = new ExclusiveEntities())
                {
                    DateTime written;
                    foreach (var ev in db.SCHEDULED_EVENT.ToList().Where(e => e.NAME.StartsWith("sched-")
                        && !(DateTime.TryParse(e.DESCRIPTION, null, DateTimeStyles.RoundtripKind, out written) && written > DateTime.UtcNow.AddMinutes(-10))))
                    {
                        Delete(ev.SCHEDULED_EVENT_ID);
                    }
                }
                RedisAccessServer.Store(new SystemState { RestoreModeActive = false });
                Scheduler = new ReportScheduler();
                Scheduler.Start();
            }

            public void Dispose()
            {
                Scheduler.Stop();
                // A stopped scheduler still follows the system state; the service's test must not
                // have it start again and run the service's due events too.
                var follow = typeof(ReportScheduler).GetMethod("RedisAccess_SystemStateEvent", BindingFlags.NonPublic | BindingFlags.Instance);
                RedisAccess.SystemStateEvent -= (RedisAccess.SystemStateEventHandler)Delegate.CreateDelegate(typeof(RedisAccess.SystemStateEventHandler), Scheduler, follow);
            }
        }

        private readonly ReportScheduler scheduler;
        private readonly List<long> events = new List<long>();

        public SchedulerTests(Running running)
        {
            scheduler = running.Scheduler;
        }

        public void Dispose()
        {
            foreach (var id in events)
            {
                Delete(id);
            }
        }

        private T Field<T>(string name)
        {
            return (T)typeof(ReportScheduler).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(scheduler);
        }

        private DateTime NextRun { get { return Field<DateTime>("LastRun"); } }

        private bool Scheduled(long id)
        {
            lock (scheduler)
            {
                return Field<IDictionary>("EventById").Contains(id);
            }
        }

        private static void Until(Func<bool> done, int seconds = 15)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                Thread.Sleep(100);
            }
        }

        /// <summary>Now (UTC, as the scheduler counts) plus the given minutes, in whole seconds.</summary>
        private static DateTime InMinutes(double minutes)
        {
            var t = DateTime.UtcNow.AddMinutes(minutes);
            return new DateTime(t.Ticks - t.Ticks % System.TimeSpan.TicksPerSecond);
        }

        private long Add(string categories, DateTime start, string rrule = null)
        {
            using (var db = new ExclusiveEntities())
            {
                var ev = new SCHEDULED_EVENT { USER_ID = 1, NAME = "sched-test " + categories, DESCRIPTION = DateTime.UtcNow.ToString("o"), DTSTART = start, DTEND = start.AddMinutes(1), LOCAL_TIME_ID = 1, CATEGORIES = categories, RRULE = rrule };
                db.SCHEDULED_EVENT.Add(ev);
                db.SaveChanges();
                events.Add(ev.SCHEDULED_EVENT_ID);
                RedisAccess.PublishScheduledEventID(ev.SCHEDULED_EVENT_ID);
                return ev.SCHEDULED_EVENT_ID;
            }
        }

        private static void Delete(long id)
        {
            using (var db = new ExclusiveEntities())
            {
                var reports = db.SCHEDULED_REPORT.Where(r => r.SCHEDULED_EVENT_ID == id).ToList();
                var contacts = db.SCHEDULED_EVENT_CONTACT.Where(c => c.SCHEDULED_EVENT_ID == id).ToList();
                db.REPORT.RemoveRange(reports.Select(r => db.REPORT.Find(r.REPORT_ID)).ToList());
                db.CONTACT.RemoveRange(contacts.Select(c => db.CONTACT.Find(c.CONTACT_ID)).ToList());
                db.SCHEDULED_REPORT.RemoveRange(reports);
                db.SCHEDULED_EVENT_CONTACT.RemoveRange(contacts);
                var ev = db.SCHEDULED_EVENT.Find(id);
                if (ev != null) db.SCHEDULED_EVENT.Remove(ev);
                db.SaveChanges();
            }
            RedisAccess.PublishScheduledEventID(id);
        }

        private static readonly string[] Days = { "SU", "MO", "TU", "WE", "TH", "FR", "SA" };

        [Fact]
        public void WeeklyAndMonthlySchedules_ArmTheTimerForTheirNextRun()
        {
            // Monthly on the day of the month 50 minutes from now; DTSTART is two months back.
            var monthly = InMinutes(50);
            var first = monthly.AddDays(1 - monthly.Day).AddMonths(-2);
            Add("None", first, "FREQ=MONTHLY;BYMONTHDAY=" + monthly.Day);
            Until(() => NextRun == monthly);

            // Weekly on the weekday 20 minutes from now; DTSTART is 15 days back, on another weekday.
            var weekly = InMinutes(20);
            Add("None", weekly.AddDays(-15), "FREQ=WEEKLY;BYDAY=" + Days[(int)weekly.DayOfWeek]);
            Until(() => NextRun == weekly);
        }

        [Fact]
        public void ScheduleEventMessage_AddsChangesAndRemovesTheEvent()
        {
            var later = InMinutes(30);
            var id = Add("None", later);
            Until(() => NextRun == later);

            var sooner = InMinutes(10);
            using (var db = new ExclusiveEntities())
            {
                db.SCHEDULED_EVENT.Find(id).DTSTART = sooner;
                db.SaveChanges();
            }
            RedisAccess.PublishScheduledEventID(id);
            Until(() => NextRun == sooner);

            Delete(id);
            Until(() => !Scheduled(id));
            Assert.NotEqual(sooner, NextRun);
        }

        [Fact]
        public void RestoreMode_StopsTheSchedulerAndItsEndStartsItAgain()
        {
            try
            {
                RedisAccessServer.Store(new SystemState { RestoreModeActive = true });
                Until(() => Field<bool>("IsOnShutdown"));
                // Written while stopped: not followed, but loaded when the scheduler starts again.
                var id = Add("None", InMinutes(15));
                Thread.Sleep(1000);
                Assert.False(Scheduled(id));
            }
            finally
            {
                RedisAccessServer.Store(new SystemState { RestoreModeActive = false });
            }
            Until(() => !Field<bool>("IsOnShutdown") && Scheduled(events.Last()));
        }

        [Fact]
        public void DueConfigBackup_RunsTheBackupOnce()
        {
            var dir = ConfigurationManager.AppSettings["backupPath"];
            var since = DateTime.UtcNow.AddSeconds(-1);
            using (var log = new TraceLog())
            {
                var due = InMinutes(0).AddSeconds(3);
                var mine = "ProcessConfigBackupEvent: Processing SCHEDULED_EVENT_ID: " + Add("ConfigBackup", due) + ",";
                Until(() => log.Has(TraceEventType.Information, "Status:", mine) || log.Has(TraceEventType.Error, "Status:", mine), 60);
                Assert.False(log.Has(TraceEventType.Error, "Status:", mine), log.Text);
                Assert.Contains(Directory.GetFiles(dir, "*.fbk"), f => File.GetLastWriteTimeUtc(f) >= since && new FileInfo(f).Length > 0);
                // The occurrence just fired is not searched again; it would be due at once, over and over.
                Assert.NotEqual(due, NextRun);
            }
        }

        [Fact]
        public void DueReportEvent_RunsItsReportToCsvAndMailsIt()
        {
            var name = "sched-report " + Guid.NewGuid();
            using (var log = new TraceLog())
            {
                try
                {
                    SetMail(true);
                    using (var db = new ExclusiveEntities())
                    {
                        var type = ReportType.LinesInUse;
                        db.Database.ExecuteSqlCommand("UPDATE OR INSERT INTO REPORT_TYPE (REPORT_TYPE_ID, DESCRIPTION) VALUES (@p0, @p1) MATCHING (REPORT_TYPE_ID)",
                            (long)type, ReportTypes.ReportType_LinesInUse);
                        var report = new REPORT { REPORT_TYPE_ID = (long)type, REPORT_NAME = name, INTERVAL = "Yesterday", GROUP_BY = "Hour", VALUE_STRING = "", SELECT_STRING = "", WHERE_STRING = "", OPERATOR_STRING = "" };
                        var contact = new CONTACT { FENSATIX_USER_ID = 1, EMAIL = "ops@localhost" };
                        var ev = new SCHEDULED_EVENT { USER_ID = 1, NAME = name, DESCRIPTION = DateTime.UtcNow.ToString("o"), DTSTART = InMinutes(0).AddSeconds(3), DTEND = InMinutes(5), LOCAL_TIME_ID = 1, CATEGORIES = "Backup" };
                        db.SCHEDULED_EVENT.Add(ev);
                        db.SCHEDULED_REPORT.Add(new SCHEDULED_REPORT { SCHEDULED_EVENT = ev, REPORT = report, WRITE_CSV = true });
                        db.SCHEDULED_EVENT_CONTACT.Add(new SCHEDULED_EVENT_CONTACT { SCHEDULED_EVENT = ev, CONTACT = contact });
                        db.SaveChanges();
                        events.Add(ev.SCHEDULED_EVENT_ID);
                        RedisAccess.PublishScheduledEventID(ev.SCHEDULED_EVENT_ID);
                    }
                    // The mail is queued only after the CSV is written; the SMTP client then stops at
                    // its hidden strings.
                    Until(() => log.Has(TraceEventType.Error, "[" + name + "] Message Not Sent"), 60);
                }
                finally
                {
                    SetMail(false);
                }
            }
        }

        private static void SetMail(bool enabled)
        {
            using (var db = new ExclusiveEntities())
            {
                ConfigParameters.SetParamBool(db, "EmailNotificationsEnabled", enabled);
                ConfigParameters.SetParamString(db, "EmailNotificationsSMTP", "127.0.0.1");
                ConfigParameters.SetParamNumeric(db, "EmailNotificationsPort", 1);
                ConfigParameters.SetParamString(db, "EmailNotificationsFrom", "reports@localhost");
                ConfigParameters.SetParamString(db, "EmailNotificationsSecureType", "NONE");
                ConfigParameters.SetParamBool(db, "EmailNotificationsRequiresAuth", false);
            }
            RedisAccess.PublishConfigParamGroup(RedisAccess.ConfigParamGroup.EmailNotifications);
            Thread.Sleep(500);
        }

        /// <summary>The ErrorLog entries written while it is open.</summary>
        private sealed class TraceLog : TraceListener
        {
            private readonly List<KeyValuePair<TraceEventType, string>> entries = new List<KeyValuePair<TraceEventType, string>>();

            public TraceLog() { Trace.Listeners.Add(this); }

            /// <summary>Whether an entry of the type holds the text, at or after the first entry holding after.</summary>
            public bool Has(TraceEventType type, string text, string after = "")
            {
                lock (entries) return entries.SkipWhile(e => !e.Value.Contains(after)).Any(e => e.Key == type && e.Value.Contains(text));
            }

            public string Text
            {
                get { lock (entries) return string.Join(Environment.NewLine, entries.Select(e => e.Key + ": " + e.Value)); }
            }

            public override void TraceEvent(TraceEventCache cache, string source, TraceEventType type, int id, string message)
            {
                lock (entries) entries.Add(new KeyValuePair<TraceEventType, string>(type, message ?? ""));
            }

            public override void TraceEvent(TraceEventCache cache, string source, TraceEventType type, int id, string format, params object[] args)
            {
                TraceEvent(cache, source, type, id, args == null ? format : string.Format(format, args));
            }

            public override void Write(string message) { }
            public override void WriteLine(string message) { }

            protected override void Dispose(bool disposing)
            {
                Trace.Listeners.Remove(this);
                base.Dispose(disposing);
            }
        }
    }
}
