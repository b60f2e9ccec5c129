/*
 * Tracks which numbered lines in each of one server's line groups are in use, and turns each new
 * snapshot into records of lines that became in use or were released. The constructor loads three
 * lookups from the database: time zone names, line type descriptions, and this server's line
 * groups, each group with an empty last-state map. SaveLineEvents and GetLineEvents walk a batch
 * of snapshots under the write lock. For each snapshot they resolve or create the group through
 * GetLineGroupID, compare it with the stored state and replace that state. SaveLineEvents also
 * stores the records on a background task and returns a count of lines in use; GetLineEvents
 * returns the records instead. Every cache is shared between calls and guarded by one
 * ReaderWriterLockSlim.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BrasaDex;
using BrasaDex.BusinessLogic;

namespace A
{
    public sealed class LineStateTracker
    {
        /// <summary>
        /// Guards all four caches; GetLineGroupID takes no lock itself and reads and writes them on
        /// the assumption that its caller holds the write lock.
        /// </summary>
        private readonly ReaderWriterLockSlim _cacheLock;
        /// <summary>
        /// The comparer makes two groups with the same LINE_TYPE_ID and DESCRIPTION count as one
        /// entry whatever their LINE_GROUP_ID, so a second such group is not added.
        /// </summary>
        private readonly HashSet<LINE_GROUP> _lineGroupCache;
        /// <summary>
        /// Maps a line type description to its ID; it is filled with Add, so two LINE_TYPE rows
        /// with the same description make the constructor throw ArgumentException.
        /// </summary>
        private readonly Dictionary<string, long> _lineTypesCache;
        /// <summary>
        /// Maps LINE_GROUP_ID to line number and state. Only the value 1 is ever stored, since a
        /// snapshot map holds only lines in use, so summing a map's values counts its in-use lines.
        /// </summary>
        private readonly Dictionary<long, Dictionary<int, int>> _lastLineStatesCache;
        /// <summary>
        /// Maps a TZ name to LOCAL_TIME_ID; when names repeat, the first row read wins and later
        /// ones are skipped.
        /// </summary>
        private readonly Dictionary<string, long> _timeZoneCache;

        public LineStateTracker(long serverID)
        {
            this.ServerID = serverID;
            this._cacheLock = new ReaderWriterLockSlim();
            this._lineGroupCache = new HashSet<LINE_GROUP>(new LineGroupEqualityComparer());
            this._lineTypesCache = new Dictionary<string, long>();
            this._lastLineStatesCache = new Dictionary<long, Dictionary<int, int>>();
            this._timeZoneCache = new Dictionary<string, long>();

            try
            {
                this._cacheLock.EnterWriteLock();

                using (ExclusiveEntities entities = new ExclusiveEntities())
                {
                    /* Load the Caches */
                    foreach (LOCAL_TIME timeZone in entities.LOCAL_TIME)
                    {
                        //------------------------------------------------------
                        // Build the 'TimeZone' cache
                        //------------------------------------------------------
                        if (!this._timeZoneCache.ContainsKey(timeZone.TZ))
                        {
                            // The ContainsKey check above keeps a repeated TZ name from throwing,
                            // unlike the line type cache.
                            this._timeZoneCache.Add(timeZone.TZ, timeZone.LOCAL_TIME_ID);
                        }
                    }

                    foreach (LINE_TYPE lineType in entities.LINE_TYPE)
                    {
                        //---------------------------------------------------------
                        // Build the 'LineType' cache
                        //---------------------------------------------------------
                        this._lineTypesCache.Add(lineType.DESCRIPTION, lineType.LINE_TYPE_ID);
                    }

                    // Only this server's groups are loaded. A snapshot for another server's group
                    // therefore finds no match in GetLineGroupID, and a new group row is created.
                    foreach (LINE_GROUP group in entities.LINE_GROUP.Where(g => g.FENSATIX_SERVER_ID == this.ServerID))
                    {
                        //---------------------------------------------------------
                        // Build the 'LineGroup' cache and the 'LastLineStates'
                        // cache.  Load them in the same pass since we need the
                        // LineGroupID to build the 'LastLineStates' cache.
                        //---------------------------------------------------------
                        bool success = this._lineGroupCache.Add(group);

                        // LINE_COUNT is only a capacity hint; Convert.ToInt32 throws
                        // OverflowException for a count outside the int range, and a negative
                        // count makes the Dictionary constructor throw.
                        this._lastLineStatesCache[group.LINE_GROUP_ID] = new Dictionary<int, int>(Convert.ToInt32(group.LINE_COUNT));
                    }
                }
            }
            finally
            {
                // Sits in finally so the lock is released even when a query or a duplicate key
                // throws partway through loading.
                this._cacheLock.ExitWriteLock();
            }
        }

        /* properties */
        public long ServerID { get; protected set; }

        /* private methods */
        private LINE_GROUP GetLineGroupID(LineEvent logEvent)
        {
            LINE_GROUP lineGroup = null;
            // Throws KeyNotFoundException when the snapshot names a line type that was not in the
            // table at construction, because this cache is never refreshed.
            long lineTypeID = this._lineTypesCache[logEvent.LINE_TYPE];

            //this assumes the caching lock is already obtained
            var entries = from g in this._lineGroupCache
                          where g.LINE_TYPE_ID == lineTypeID &&
                                g.DESCRIPTION == logEvent.DESCRIPTION
                          select g;

            // Matching uses the same two fields as the comparer, so at most one cached group can
            // match.
            if (entries.Any())
            {
                lineGroup = entries.First();

                // The stored count only grows: a snapshot that reports fewer lines leaves the
                // group and the database row unchanged.
                if (lineGroup.LINE_COUNT < logEvent.LINE_COUNT)
                {
                    //-----------------------------------------------------
                    // Update the FDB's LINE_GROUP table with the 
                    // updated number of analog lines
                    //-----------------------------------------------------
                    lineGroup.LINE_COUNT = logEvent.LINE_COUNT;

                    // The database row is updated through a fresh context, found by primary key,
                    // after the cached object has already been changed.
                    using (ExclusiveEntities entities = new ExclusiveEntities())
                    {
                        var lineGroupEntry = entities.LINE_GROUP.Find(lineGroup.LINE_GROUP_ID);
                        lineGroupEntry.LINE_COUNT = logEvent.LINE_COUNT;
                        entities.Entry(lineGroupEntry).State = EntityState.Modified;

                        entities.SaveChanges();
                    }

                    //-----------------------------------------------------
                    // We need to copy the current cache item into a new one
                    //-----------------------------------------------------
                    Dictionary<int, int> existingEntries = this._lastLineStatesCache[lineGroup.LINE_GROUP_ID];
                    // The copy keeps every known line state. Callers read the state map only after
                    // this method returns, so they get the new object and never the one being
                    // replaced.
                    Dictionary<int, int> updatedEntries = new Dictionary<int, int>(existingEntries);
                    this._lastLineStatesCache[lineGroup.LINE_GROUP_ID] = updatedEntries;

                    //-----------------------------------------------------
                    // Discard the existing cache.  This should be safe
                    // to do since this routine is handling the cache and
                    // its called in a _cacheLock.EnterWrite() context
                    //-----------------------------------------------------
                }
            }
            else
            {
                // A snapshot whose type and description match no cached group gets a new row for
                // this server, with the snapshot's line count.
                lineGroup = new LINE_GROUP();
                lineGroup.FENSATIX_SERVER_ID = this.ServerID;
                lineGroup.LINE_TYPE_ID = lineTypeID;
                lineGroup.DESCRIPTION = logEvent.DESCRIPTION;
                lineGroup.LINE_COUNT = logEvent.LINE_COUNT;

                using (ExclusiveEntities entities = new ExclusiveEntities())
                {
                    lineGroup = entities.LINE_GROUP.Add(lineGroup);
                    // The caches are updated only after SaveChanges succeeds, so a failed insert
                    // leaves them as they were and the exception reaches the caller inside the
                    // lock.
                    entities.SaveChanges();
                }

                this._lineGroupCache.Add(lineGroup);

                // A new group starts with no known line states, so every line in its first
                // snapshot produces an in-use record.
                this._lastLineStatesCache[lineGroup.LINE_GROUP_ID] = new Dictionary<int, int>(Convert.ToInt32(lineGroup.LINE_COUNT));
            }

            return (lineGroup);
        }

        /// <summary>
        /// Lines in use across the given line group snapshots, e.g. two groups with 3 and 2 lines in
        /// use give 5.
        /// </summary>
        public long GetLinesInUse(IEnumerable<LineEvent> events)
        {
            return events.Sum(evt => (long)evt.LINES_IN_USE.Count());
        }

        public long SaveLineEvents(IEnumerable<LineEvent> events)
        {
            long timeZoneID = 1;

            using (ExclusiveEntities entities = new ExclusiveEntities())
            {
                // FirstOrDefault gives 0 when this server has no row, so the initial value 1 is
                // always overwritten. A result below 1 is later replaced from the snapshot's own
                // zone.
                timeZoneID = (from s in entities.FENSATIX_SERVER
                              where s.FENSATIX_SERVER_ID == this.ServerID
                              select s.LOCAL_TIME_ID).FirstOrDefault();
            }

            // Collects the records from every snapshot in the batch so they can be stored together
            // after the lock is released.
            HashSet<LINE_EVENT> sqlEntries = new HashSet<LINE_EVENT>();

            try
            {
                // The write lock covers the whole batch, including any database writes
                // GetLineGroupID makes, so snapshots are compared in the order given.
                this._cacheLock.EnterWriteLock();

                foreach (var evt in events)
                {
                    var group = GetLineGroupID(evt);

                    if (timeZoneID < 1)
                    {
                        // The snapshot's zone is used only when the server has none. Once found it
                        // stays for the rest of the batch, and a zone name missing from the cache
                        // throws KeyNotFoundException.
                        if (!string.IsNullOrEmpty(evt.LOCAL_TIME_ZONE))
                        {
                            timeZoneID = this._timeZoneCache[evt.LOCAL_TIME_ZONE];
                        }
                    }

                    // Read after GetLineGroupID because that call may have replaced this group's
                    // map with a copy.
                    var lastStateCache = this._lastLineStatesCache[group.LINE_GROUP_ID];
                    var lastStates = new Dictionary<int, int>(Convert.ToInt32(group.LINE_COUNT));

                    foreach (int lineNumber in evt.LINES_IN_USE)
                    {
                        // Marks each listed line as in use; a line listed twice gives one entry.
                        lastStates[lineNumber] = 1;
                    }

                    //-----------------------------------------------------
                    // Log transition events for all lines that are in
                    // use and are in a new state
                    //-----------------------------------------------------
                    foreach (KeyValuePair<int, int> current in lastStates)
                    {
                        // A line already known yields a record only when its stored state differs
                        // from the new one.
                        if (lastStateCache.ContainsKey(current.Key))
                        {
                            if (current.Value != lastStateCache[current.Key])
                            {
                                /* Log the transition */
                                var transitionEntry = new LINE_EVENT
                                {
                                    EVENT_TIME = evt.EVENT_TIME,
                                    LOCAL_TIME_ID = timeZoneID,
                                    UNIX_TIME = UnixTime.FromDateTime(evt.EVENT_TIME),
                                    SEQUENCE_NUMBER = evt.SEQUENCE_NUMBER,
                                    LINE_GROUP_ID = group.LINE_GROUP_ID,
                                    LINE_NUMBER = current.Key,
                                    IN_USE = (current.Value == 0) ? false : true
                                };

                                bool transitionAdded = sqlEntries.Add(transitionEntry);
                            }
                        }
                        else
                        {
                            /* There is no last known state for this line */
                            var firstStateEntry = new LINE_EVENT
                            {
                                EVENT_TIME = evt.EVENT_TIME,
                                LOCAL_TIME_ID = timeZoneID,
                                UNIX_TIME = UnixTime.FromDateTime(evt.EVENT_TIME),
                                SEQUENCE_NUMBER = evt.SEQUENCE_NUMBER,
                                LINE_GROUP_ID = group.LINE_GROUP_ID,
                                LINE_NUMBER = current.Key,
                                IN_USE = true
                            };

                            sqlEntries.Add(firstStateEntry);
                        }
                    }

                    //-----------------------------------------------------
                    // Log transition events for all lines that are no
                    // longer in use
                    //-----------------------------------------------------
                    foreach (KeyValuePair<int, int> current in lastStateCache)
                    {
                        // A line stored before but missing from this snapshot is recorded as
                        // released and then drops out, because the new map replaces the stored
                        // one.
                        if (!lastStates.ContainsKey(current.Key))
                        {
                            var roger = new LINE_EVENT
                            {
                                EVENT_TIME = evt.EVENT_TIME,
                                LOCAL_TIME_ID = timeZoneID,
                                UNIX_TIME = UnixTime.FromDateTime(evt.EVENT_TIME),
                                SEQUENCE_NUMBER = evt.SEQUENCE_NUMBER,
                                LINE_GROUP_ID = group.LINE_GROUP_ID,
                                LINE_NUMBER = current.Key,
                                IN_USE = false,
                            };

                            bool success = sqlEntries.Add(roger);
                        }
                    }

                    //--------------------------------------------------------
                    // Update and cache the last known state of the lines
                    //--------------------------------------------------------
                    this._lastLineStatesCache[group.LINE_GROUP_ID] = lastStates;
                }
            }
            finally
            {
                // The lock is released before any records are stored, so the slow insert does not
                // hold other callers back.
                this._cacheLock.ExitWriteLock();
            }

            //-------------------------------------------------------------
            // Save any difference entries that were logged to our
            // Central Repository. 
            //-------------------------------------------------------------
            if (sqlEntries.Any())
            {
                // The closure captures sqlEntries and opens its own context on the pool thread,
                // and all records go in one SaveChanges.
                Action saveToFDB = () =>
                    {
                        using (ExclusiveEntities entities = new ExclusiveEntities())
                        {
                            foreach (LINE_EVENT logEntry in sqlEntries)
                            {
                                var added = entities.LINE_EVENT.Add(logEntry);
                            }

                            entities.SaveChanges();
                        }
                    };

                // The task is not awaited; a failing save is logged but not reported to the caller,
                // and the returned total does not wait for it.
                var saveTask = Task.Run(saveToFDB);
                saveTask.ContinueWith(t => MelbeRa.ErrorLog.Log(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
            }

            long totalLines = 0;
            try
            {
                // A read lock is enough because this loop only sums values.
                this._cacheLock.EnterReadLock();

                // The total covers every cached group of this server, not just those in this
                // batch. Maps {1, 2} and {5} give 3.
                foreach (Dictionary<int, int> groupLines in this._lastLineStatesCache.Values)
                {
                    totalLines += groupLines.Values.Sum();
                }
            }
            finally
            {
                this._cacheLock.ExitReadLock();
            }

            return (totalLines);
        }

        /// <summary>
        /// Runs the same comparison as SaveLineEvents and returns the records without storing them.
        /// It still replaces the stored states, so a later call with the same snapshots finds no
        /// changes.
        /// </summary>
        public HashSet<LINE_EVENT> GetLineEvents(IEnumerable<LineEvent> events)
        {
            HashSet<LINE_EVENT> sqlChangeRecords = new HashSet<LINE_EVENT>();

            long timeZoneID = 1;

            using (ExclusiveEntities entities = new ExclusiveEntities())
            {
                timeZoneID = (from s in entities.FENSATIX_SERVER
                              where s.FENSATIX_SERVER_ID == this.ServerID
                              select s.LOCAL_TIME_ID).FirstOrDefault();
            }


            try
            {
                // The same write lock as in SaveLineEvents, so the two methods never update the
                // state maps at the same time.
                this._cacheLock.EnterWriteLock();

                foreach (var evt in events)
                {
                    var group = GetLineGroupID(evt);

                    if (timeZoneID < 1)
                    {
                        if (!string.IsNullOrEmpty(evt.LOCAL_TIME_ZONE))
                        {
                            // As in SaveLineEvents, an unknown zone name throws
                            // KeyNotFoundException and an empty one leaves the ID below 1.
                            timeZoneID = this._timeZoneCache[evt.LOCAL_TIME_ZONE];
                        }
                    }

                    var lastStateCache = this._lastLineStatesCache[group.LINE_GROUP_ID];
                    var lastStates = new Dictionary<int, int>(Convert.ToInt32(group.LINE_COUNT));

                    foreach (int lineNumber in evt.LINES_IN_USE)
                    {
                        lastStates[lineNumber] = 1;
                    }

                    //-----------------------------------------------------
                    // Log transition events for all lines that are in
                    // use and are in a new state
                    //-----------------------------------------------------
                    foreach (KeyValuePair<int, int> current in lastStates)
                    {
                        if (lastStateCache.ContainsKey(current.Key))
                        {
                            if (current.Value != lastStateCache[current.Key])
                            {
                                /* Log the transition */
                                LINE_EVENT transitionEntry = new LINE_EVENT
                                  {
                                      EVENT_TIME = evt.EVENT_TIME,
                                      LOCAL_TIME_ID = timeZoneID,
                                      UNIX_TIME = UnixTime.FromDateTime(evt.EVENT_TIME),
                                      SEQUENCE_NUMBER = evt.SEQUENCE_NUMBER,
                                      LINE_GROUP_ID = group.LINE_GROUP_ID,
                                      LINE_NUMBER = current.Key,
                                      IN_USE = (current.Value == 0) ? false : true
                                  };

                                bool transitionAdded = sqlChangeRecords.Add(transitionEntry);
                            }
                        }
                        else
                        {
                            /* There is no last known state for this line */
                            var firstStateEntry = new LINE_EVENT
                            {
                                EVENT_TIME = evt.EVENT_TIME,
                                LOCAL_TIME_ID = timeZoneID,
                                UNIX_TIME = UnixTime.FromDateTime(evt.EVENT_TIME),
                                SEQUENCE_NUMBER = evt.SEQUENCE_NUMBER,
                                LINE_GROUP_ID = group.LINE_GROUP_ID,
                                LINE_NUMBER = current.Key,
                                IN_USE = true
                            };

                            sqlChangeRecords.Add(firstStateEntry);
                        }
                    }

                    //-----------------------------------------------------
                    // Log transition events for all lines that are no
                    // longer in use
                    //-----------------------------------------------------
                    foreach (KeyValuePair<int, int> current in lastStateCache)
                    {
                        if (!lastStates.ContainsKey(current.Key))
                        {
                            var releasedEntry = new LINE_EVENT
                            {
                                EVENT_TIME = evt.EVENT_TIME,
                                LOCAL_TIME_ID = timeZoneID,
                                UNIX_TIME = UnixTime.FromDateTime(evt.EVENT_TIME),
                                SEQUENCE_NUMBER = evt.SEQUENCE_NUMBER,
                                LINE_GROUP_ID = group.LINE_GROUP_ID,
                                LINE_NUMBER = current.Key,
                                IN_USE = false,
                            };

                            bool success = sqlChangeRecords.Add(releasedEntry);
                        }
                    }

                    //--------------------------------------------------------
                    // Update and cache the last known state of the lines
                    //--------------------------------------------------------
                    this._lastLineStatesCache[group.LINE_GROUP_ID] = lastStates;
                }
            }
            finally
            {
                this._cacheLock.ExitWriteLock();
            }

            // Every record in the set is new; a caller that wants them stored must do so itself.
            return (sqlChangeRecords);
        }

        /* line groups are equal when they share the line type and description */
        private sealed class LineGroupEqualityComparer : EqualityComparer<LINE_GROUP>
        {
            public override bool Equals(LINE_GROUP g1, LINE_GROUP g2)
            {
                // The two fields compared here are the ones GetLineGroupID matches on, so the set
                // and the lookup agree on which groups are the same.
                if (g1.LINE_TYPE_ID == g2.LINE_TYPE_ID)
                {
                    if (g1.DESCRIPTION == g2.DESCRIPTION)
                    {
                        return true;
                    }
                }

                return false;
            }

            public override int GetHashCode(LINE_GROUP lineGroup)
            {
                // Combines the same two fields that Equals compares, so equal groups hash alike.
                // Adding a group with a null DESCRIPTION throws NullReferenceException here.
                int hashCode = lineGroup.LINE_TYPE_ID.GetHashCode() ^ lineGroup.DESCRIPTION.GetHashCode();
                return hashCode;
            }
        }
    }
}
