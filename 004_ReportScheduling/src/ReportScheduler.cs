using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using BrasaDex.DataAccess;
using BrasaDex;
using BrasaDex.Query;
using BrasaDex.Model;
using BrasaDex.Backup;

using MelbeRa;
using DDay.iCal;
using System.Threading.Tasks;
using BrasaDex.Objects;
using BrasaDex.BusinessLogic;
using System.IO;
using TimeSpan = System.TimeSpan;

namespace ReportScheduling
{
    public sealed class ReportScheduler
    {
        private sealed class ScheduledTodo
        {

            private SCHEDULED_EVENT _ev;
            private Todo _todoEv;

            public ScheduledTodo(SCHEDULED_EVENT ev)
            {
                Event = ev;
                TodoEntry = new Todo();
                TodoEntry.Start = new iCalDateTime(ev.DTSTART);
                TodoEntry.Description = ev.NAME;
                if (!string.IsNullOrEmpty(ev.RRULE))
                {
                    RecurrencePattern pattern = new RecurrencePattern(ev.RRULE);
                    TodoEntry.RecurrenceRules.Add(pattern);
                }
            }

            public SCHEDULED_EVENT Event
            {
                get { return _ev; }
                set { _ev = value; }
            }

            public Todo TodoEntry
            {
                get { return _todoEv; }
                set { _todoEv = value; }
            }
        }

        /// <summary>
        /// True while stopped; it starts out true so the first Start call proceeds, and Start and
        /// Stop check it to ignore repeated calls.
        /// </summary>
        private bool IsOnShutdown;
        private SystemState SystemState;
        private iCalendar ReportSchedule;
        private Dictionary<long, ScheduledTodo> EventById;
        private Dictionary<Todo, ScheduledTodo> EventByTodo;
        /// <summary>
        /// Start time of the occurrences held in WhatIsNow, or the time of the last empty search;
        /// the timer callback resumes searching one tick after it.
        /// </summary>
        private DateTime LastRun;
        /// <summary>
        /// Jobs whose occurrence starts at LastRun and which the armed timer will run.
        /// </summary>
        private HashSet<ScheduledTodo> WhatIsNow;
        private System.Threading.Timer SchedulerTimer;
        private EmailNotifier EmailQueueHandler;

        /// <summary>
        /// Only subscribes to system-state changes and reads the current state; scheduling begins
        /// with Start or with a state event that leaves restore mode.
        /// </summary>
        public ReportScheduler()
        {
            lock (this)
            {
                IsOnShutdown = true;
                RedisAccess.SystemStateEvent += RedisAccess_SystemStateEvent;
                SystemState = RedisAccessClient.GetSystemState();
            }
        }
        public void Start()
        {
            lock (this)
            {

                if (!IsOnShutdown)
                {
                    ErrorLog.LogWarning("ReportScheduler.StartUp() has already been Launched. Ticks: {0}", DateTime.UtcNow);
                    return;
                }
                if (SystemState != null && SystemState.RestoreModeActive)
                {
                    ErrorLog.LogWarning("ReportScheduler.StartUp() is in Restore mode and will not launch. Ticks: {0}", DateTime.UtcNow);
                    return;
                }
                ReportSchedule = new iCalendar();
                EventById = new Dictionary<long, ScheduledTodo>();
                EventByTodo = new Dictionary<Todo, ScheduledTodo>();
                WhatIsNow = new HashSet<ScheduledTodo>();
                // Created without a due time, so it does not fire until CheckForReportingEvents
                // below sets one.
                SchedulerTimer = new Timer(RedisSchedulerStartupEvent);
                EmailQueueHandler = new EmailNotifier();
                EmailQueueHandler.Start();
                // Subscribed before the initial load, so notices that arrive during it are still
                // handled; their list updates wait on the lock until Start completes.
                RedisAccess.ScheduleEventIdEvent += ProcessReportingMessage;
                using (var context = new ExclusiveEntities())
                {
                    foreach (var schedEvent in context.SCHEDULED_EVENT)
                    {
                        // AddUpdateEvent locks this instance again; Monitor locks are reentrant,
                        // so this does not block while Start holds the lock.
                        this.AddUpdateEvent(schedEvent);
                    }
                }
                // IsOnShutdown is cleared only after loading and planning finish, so an exception
                // along the way leaves the scheduler marked stopped.
                CheckForReportingEvents(DateTime.UtcNow);
                IsOnShutdown = false;
                ErrorLog.LogInfo("ReportScheduler.StartUp() loaded ICalendar. Ticks: {0}", DateTime.UtcNow);
            }
        }

        public void Stop()
        {
            lock (this)
            {
                if (IsOnShutdown)
                {
                    return;
                }
                if (EmailQueueHandler != null)
                {
                    EmailQueueHandler.Shutdown();
                }
                // Unsubscribing stops id notices, the empty calendar leaves nothing to find, and
                // Change(-1, -1) disarms the timer; the id dictionaries keep their entries until
                // the next Start replaces them.
                RedisAccess.ScheduleEventIdEvent -= ProcessReportingMessage;
                ReportSchedule = new iCalendar();
                var timerIsShutdown = SchedulerTimer.Change(-1, -1);
                IsOnShutdown = true;
                ErrorLog.LogInfo("ReportScheduler.ShutDown() has been initiated. Ticks: {0}", DateTime.UtcNow);
            }
        }

        void RedisAccess_SystemStateEvent(SystemState state)
        {
            bool doStart = false;
            lock (this)
            {
                // Start or Stop is chosen only when no state was known yet or restore mode differs
                // from the last state; for example, a first event with restore mode off calls
                // Start.
                if (SystemState == null || SystemState.RestoreModeActive != state.RestoreModeActive)
                {
                    doStart = true;
                }
                SystemState = state;
            }
            // Start and Stop are called after the lock is released; each takes the lock itself.
            if (doStart)
            {
                if (state.RestoreModeActive)
                {
                    Stop();
                }
                else
                {
                    Start();
                }
            }
       }

        /// <summary>
        /// Called by the one-shot timer when the planned occurrence time arrives.
        /// </summary>
        private void RedisSchedulerStartupEvent(object state)
        {
            DateTime dayTime;
            HashSet<ScheduledTodo> wnn = null;
            lock (this)
            {
                // LastRun holds the start of the occurrences now due, and the next search begins
                // just after it, so they are not found and fired again. WhatIsNow is copied and
                // cleared under the lock so the jobs can run outside it.
                dayTime = LastRun.AddTicks(1);
                wnn = new HashSet<ScheduledTodo>(WhatIsNow);
                WhatIsNow.Clear();
            }
            // Planning the next timer clears WhatIsNow again, which is why the due set was copied
            // first.
            CheckForReportingEvents(dayTime);
            HandleReportingEvents(wnn);
        }

        void HandleReportingEvents(IEnumerable<ScheduledTodo> wni)
        {
            // The jobs run on a thread-pool task that is not awaited, so the timer thread returns
            // at once; each job has its own try, so one failure is logged and the rest still run.
            Task t = Task.Run(() =>
            {
                foreach (var ev in wni)
                {
                    try
                    {
                        // ConfigBackup is tested first, so an event carrying it never takes the
                        // report path; events with neither category are skipped.
                        if (ev.Event.CATEGORIES.Contains("ConfigBackup"))
                        {
                            ProcessConfigBackupEvent(ev.Event);
                        }
                        else if (ev.Event.CATEGORIES.Contains("Backup"))
                        {
                            ProcessReportingEvent(ev.Event);
                        }
                    }
                    catch (Exception e)
                    {
                        ErrorLog.Log(e);
                    }

                }
            });            
        }


        /// <summary>
        /// Builds one email per event from the linked contacts' addresses and, for each scheduled
        /// report, a CSV and/or PDF attachment as its WRITE flags ask, then hands both to the email
        /// queue with the event name.
        /// </summary>
        private void ProcessReportingEvent(SCHEDULED_EVENT ev)
        {
            ErrorLog.LogInfo("ProcessReportingEvent: Processing SCHEDULED_EVENT_ID: {0}, USER_ID: {1}, NAME: {2}",
                             ev.SCHEDULED_EVENT_ID, ev.USER_ID, ev.NAME);
            using (ExclusiveEntities context = new ExclusiveEntities())
            {
                var emails = from c in context.SCHEDULED_EVENT_CONTACT
                             where c.SCHEDULED_EVENT_ID == ev.SCHEDULED_EVENT_ID
                             join con in context.CONTACT on c.CONTACT_ID equals con.CONTACT_ID
                             select con.EMAIL;

                var reports = from sr in context.SCHEDULED_REPORT
                              where sr.SCHEDULED_EVENT_ID == ev.SCHEDULED_EVENT_ID
                              join rpt in context.REPORT on sr.REPORT_ID equals rpt.REPORT_ID
                              select new { sr, rpt };

                var jobs = from srr in reports
                           join se in context.SCHEDULED_EVENT on srr.sr.SCHEDULED_EVENT_ID equals se.SCHEDULED_EVENT_ID
                           select new { ssr = srr, se = se };

                var attachments = new Dictionary<string, Stream>();

                foreach (var job in jobs)
                {
                    // The report runs as the event's owner: the owner's USER_ID is copied onto the
                    // report before its view and query are built.
                    job.ssr.rpt.USER_ID = job.se.USER_ID;
                    var viewReport = ReportViewQuery.GetReportView(job.ssr.rpt);
                    var query = QueryFactory.MakeQuery(job.ssr.rpt, viewReport);

                    if (job.ssr.sr.WRITE_CSV)
                    {
                        var csvStream = new MemoryStream();
                        var csvFile = new StreamWriter(csvStream, Encoding.UTF8);
                        string csvFileName = query.WriteCSV(csvFile);
                        // Rewound so the attachment is read from its start; Dictionary.Add throws
                        // on a repeated file name, which the caller's catch logs, and the event's
                        // email is then not sent.
                        csvStream.Position = 0;
                        attachments.Add(csvFileName + ".csv", csvStream);
                    }
                    if (job.ssr.sr.WRITE_PDF)
                    {
                        var pdfFileStream = new MemoryStream();
                        var pdfTempDir = Path.GetTempPath();
                        // WritePDF gets the system temp directory and the stream, and the name it
                        // returns plus .pdf keys the attachment.
                        var pdfFileName = query.WritePDF(pdfTempDir, pdfFileStream);
                        pdfFileStream.Position = 0;
                        attachments.Add(pdfFileName + ".pdf", pdfFileStream);
                    }
                }
                EmailQueueHandler.SendMessage(ev.NAME, ev.NAME, emails, attachments);
            }
        }

        /// <summary>
        /// Runs a backup and emails a one-line text attachment that says where the backup went or
        /// where it failed to write.
        /// </summary>
        private void ProcessConfigBackupEvent(SCHEDULED_EVENT ev)
        {
            ErrorLog.LogInfo("ProcessConfigBackupEvent: Processing SCHEDULED_EVENT_ID: {0}, USER_ID: {1}, NAME: {2}",
                             ev.SCHEDULED_EVENT_ID, ev.USER_ID, ev.NAME);
            using (ExclusiveEntities context = new ExclusiveEntities())
            {
                var emails = from c in context.SCHEDULED_EVENT_CONTACT
                             where c.SCHEDULED_EVENT_ID == ev.SCHEDULED_EVENT_ID
                             join con in context.CONTACT on c.CONTACT_ID equals con.CONTACT_ID
                             select con.EMAIL;
                var attachments = new Dictionary<string, Stream>();
                IBackup backup = new Backup();
                var backupStream = new MemoryStream();
                StreamWriter backupFileWriter = new StreamWriter(backupStream, Encoding.UTF8);
                string backupFile = string.Empty;
                if (backup.ExecuteBackup(out backupFile))
                {
                    backupFile = "Backup up to: " + backupFile;
                }
                else
                {
                    backupFile = "Backup failed writing to: " + backupFile;
                }
                backupFileWriter.WriteLine(backupFile);
                // StreamWriter buffers its output, so Flush must push the line into the memory
                // stream before it is rewound, or the attachment could be empty.
                backupFileWriter.Flush();

                backupStream.Position = 0;
                attachments.Add("PBXConfigBackup.txt", backupStream);

                EmailQueueHandler.SendMessage(ev.NAME, ev.NAME, emails, attachments);
            }
        }


        /// <summary>
        /// Handles a change notice for one event id: a row that still exists is added or replaced,
        /// a missing row is treated as deleted, and the timer is re-planned from now.
        /// </summary>
        private void ProcessReportingMessage(long Id)
        {
            using (ExclusiveEntities context = new ExclusiveEntities())
            {
                var evs = context.SCHEDULED_EVENT.Find(Id);
                if (evs != null)
                {
                    AddUpdateEvent(evs);
                }
                else
                {
                    HandleDeletedEvent(Id);
                }
            }
            // Re-planning from now rebuilds WhatIsNow, so the pending set reflects the changed or
            // deleted event.
            CheckForReportingEvents(DateTime.UtcNow);
        }

        /// <summary>
        /// Removes any existing entry for the id from all three structures before adding the new
        /// one; without that removal Dictionary.Add would throw on the repeated id.
        /// </summary>
        private void AddUpdateEvent(SCHEDULED_EVENT ev)
        {
            const string lFunc = "ReportScheduler.AddUpdateEvent: Scheduling Event Id: {0}";
            ErrorLog.LogInfo(lFunc, ev.SCHEDULED_EVENT_ID);

			bool taken = false;
            try
            {
                Monitor.Enter(this, ref taken);
                var eid = ev.SCHEDULED_EVENT_ID;
                ScheduledTodo existingEvent;
                if (EventById.ContainsKey(eid))
                {
                    existingEvent = EventById[eid];
                    ReportSchedule.Todos.Remove(existingEvent.TodoEntry);
                    EventByTodo.Remove(existingEvent.TodoEntry);
                    EventById.Remove(eid);
                }
                var newEvent = new ScheduledTodo(ev);
                EventById.Add(eid, newEvent);
                EventByTodo.Add(newEvent.TodoEntry, newEvent);
                ReportSchedule.Todos.Add(newEvent.TodoEntry);
            }
            finally
            {
                if (taken) Monitor.Exit(this);
            }
        }


        /// <summary>
        /// Removes the id from all three structures; an id that is not present is ignored.
        /// </summary>
        private void HandleDeletedEvent(long Id)
        {
            ErrorLog.LogInfo("HandleDeletedEvent: Event Id: {0}  has been Deleted from the database.", Id);
            bool taken = false;
            try
            {
                Monitor.Enter(this, ref taken);
                if (EventById.ContainsKey(Id))
                {
                    var existingEvent = EventById[Id];
                    ReportSchedule.Todos.Remove(existingEvent.TodoEntry);
                    EventByTodo.Remove(existingEvent.TodoEntry);
                    EventById.Remove(Id);
                }
            }
            finally
            {
                if (taken) Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Disarms the timer, searches occurrences from currentTime to two hours later, and keeps
        /// as WhatIsNow only those starting at the first listed start time. Example: called at
        /// 10:00 with A and B at 10:30 and C at 11:00, WhatIsNow becomes {A, B}, LastRun 10:30, and
        /// the timer fires in about 30 minutes; that callback searches from 10:30 plus one tick and
        /// finds C.
        /// </summary>
        private void CheckForReportingEvents(DateTime currentTime)
        {
            DateTime desiredEndTime = currentTime.AddHours(2);
            bool taken = false;
            try
            {
                Monitor.Enter(this, ref taken);
                SchedulerTimer.Change(-1, -1);
                WhatIsNow.Clear();
                var eventsStart = ReportSchedule.GetOccurrences<Todo>(currentTime, desiredEndTime);
                LastRun = currentTime;
                foreach (var evOccurrence in eventsStart)
                {
                    Todo todo = evOccurrence.Source as Todo;
                    if (!WhatIsNow.Any())
                    {
                        var discard = WhatIsNow.Add(EventByTodo[todo]);
                        LastRun = evOccurrence.Period.StartTime.Value;
                    }
                    else if (evOccurrence.Period.StartTime.Value == LastRun)
                    {
                        var discard = WhatIsNow.Add(EventByTodo[todo]);
                    }
                }

                TimeSpan dueTime;
                if (WhatIsNow.Any())
                {
                    dueTime = (LastRun - DateTime.UtcNow);
                    // An occurrence already past gives a negative wait, clamped to zero so the
                    // timer fires at once.
                    if (dueTime < TimeSpan.Zero) dueTime = TimeSpan.Zero;
                }
                else
                {
                    // With nothing due within two hours, the timer wakes an hour later and
                    // searches from about then, so each two-hour window overlaps the one already
                    // searched.
                    dueTime = TimeSpan.FromHours(1);
                    LastRun = DateTime.UtcNow;
                }
                // A period of -1 ms makes the timer one-shot; each firing is followed by a fresh
                // plan.
                var success = SchedulerTimer.Change(dueTime, TimeSpan.FromMilliseconds(-1));
            }
            finally
            {
                if (taken) Monitor.Exit(this);
            }
        }


    }
}
