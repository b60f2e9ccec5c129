/*
 * Keeps an in-memory copy of one server's QUEUE rows, keyed by QID and guarded by a reader-writer
 * lock, and keeps that copy in step with the database as queues are added, synced or reloaded. The
 * constructor loads every QUEUE whose FENSATIX_SERVER_ID matches the server. Each write opens its
 * own ExclusiveEntities context, saves, publishes the queue's ID through RedisAccess and only then
 * updates the dictionary, so a failed save leaves the cache untouched. SyncQueues also works out
 * which users' agent membership changed and publishes those user IDs once the whole batch has been
 * handled. GetAgentQueues is the one query that reads the database directly instead of the cache.
 */
using BrasaDex;
using BrasaDex.DataAccess;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using A;

namespace A
{
    public sealed class QueueCache
    {
        // Fields
        private const long StatusPeriod = 30L;
        /// <summary>
        /// Taken for reading by GetQueue and GetQueues and for writing by every method that changes
        /// the dictionary; GetAgentQueues does not take it.
        /// </summary>
        private ReaderWriterLockSlim cacheLock;
        /// <summary>
        /// Keyed by QID, not QUEUE_ID, so ReloadQueue, which receives a QUEUE_ID, has to scan the
        /// values to find the entry.
        /// </summary>
        private Dictionary<long, QUEUE> queues;
        private long serverId;

        // Methods
        public QueueCache(long serverId)
        {
            this.cacheLock = new ReaderWriterLockSlim();
            this.queues = new Dictionary<long, QUEUE>();
            this.ServerID = serverId;
            try
            {
                this.cacheLock.EnterWriteLock();
                using (ExclusiveEntities entities = new ExclusiveEntities())
                {
                    // Dictionary.Add throws if two rows for this server share a QID, which stops
                    // the constructor.
                    foreach (QUEUE queue in entities.QUEUE.Where<QUEUE>(p => p.FENSATIX_SERVER_ID == this.ServerID))
                    {
                        this.queues.Add(queue.QID, queue);
                    }
                }
            }
            finally
            {
                this.cacheLock.ExitWriteLock();
            }
        }

        public long ServerID
        {
            get
            {
                return this.serverId;
            }
            protected set
            {
                this.serverId = value;
            }
        }

        /// <summary>
        /// Throws before touching the database if the QID is already cached, and sets STATUS_PERIOD
        /// to 30 whatever the caller passed.
        /// </summary>
        public QUEUE AddQueue(QUEUE queue)
        {
            QUEUE result;
            try
            {
                this.cacheLock.EnterWriteLock();
                if (this.queues.ContainsKey(queue.QID))
                {
                    throw new Exception("Queue Existed");
                }
                using (ExclusiveEntities entities = new ExclusiveEntities())
                {
                    queue.STATUS_PERIOD = 30L;
                    queue = entities.QUEUE.Add(queue);
                    entities.SaveChanges();
                    // Publishing happens after SaveChanges, so the QUEUE_ID it sends is the one
                    // held by the saved entity.
                    RedisAccess.PublishQueueID(queue.QUEUE_ID);
                }
                this.queues.Add(queue.QID, queue);
                result = queue;
            }
            finally
            {
                this.cacheLock.ExitWriteLock();
            }
            return result;
        }

        /// <summary>
        /// For each incoming QID, either creates the queue with a member for each "Login" agent, or
        /// reconciles the stored members. A member whose user name appears nowhere in AgentInfo
        /// loses IS_AGENT, whatever the event types. A "Login" event sets IS_AGENT again or adds a
        /// new member. For example, with members A and B and events A "Logout" and C "Login": B is
        /// demoted, A is left alone because it is listed, and C is added, so users B and C are
        /// published.
        /// </summary>
        public void SyncQueues(IEnumerable<QueueRealtimeInfo> queueInfos, UserCache users)
        {
            try
            {
                HashSet<long> changedUserIds = new HashSet<long>();
                this.cacheLock.EnterWriteLock();
                foreach (QueueRealtimeInfo info in queueInfos)
                {
                    if (!this.queues.ContainsKey(info.QID))
                    {
                        using (ExclusiveEntities entities = new ExclusiveEntities())
                        {
                            QUEUE queue = new QUEUE
                            {
                                QID = info.QID,
                                DESCRIPTION = info.DESCRIPTION,
                                FENSATIX_SERVER_ID = this.ServerID,
                                QUEUE_MEMBER = new HashSet<QUEUE_MEMBER>(),
                                STATUS_PERIOD = 30L
                            };
                            foreach (AgentEvent agent in info.AgentInfo)
                            {
                                if (agent.EVENT_TYPE == "Login")
                                {
                                    FENSATIX_USER user = users.GetPBXServerUser(agent.USER_NAME, this.ServerID);
                                    if (user == null)
                                    {
                                        // Throwing here leaves the queues saved earlier in the
                                        // batch saved, and skips publishing the collected user
                                        // IDs.
                                        throw new Exception("User is not in configuration.");
                                    }
                                    QUEUE_MEMBER item = new QUEUE_MEMBER {
                                        IS_AGENT = true,
                                        IS_SUPERVISOR = false,
                                        IS_MONITOR = false,
                                        USER_ID = user.FENSATIX_USER_ID
                                    };
                                    // Skips a second member for the same user when one info
                                    // carries several Login events for that user, although the
                                    // user ID is still recorded as changed.
                                    if (!queue.QUEUE_MEMBER.Any<QUEUE_MEMBER>(m => m.USER_ID == item.USER_ID))
                                    {
                                        queue.QUEUE_MEMBER.Add(item);
                                    }
                                    changedUserIds.Add(user.FENSATIX_USER_ID);
                                }
                            }
                            queue = entities.QUEUE.Add(queue);
                            entities.SaveChanges();
                            RedisAccess.PublishQueueID(queue.QUEUE_ID);
                            this.queues.Add(queue.QID, queue);
                        }
                    }
                    else
                    {
                        using (ExclusiveEntities entities = new ExclusiveEntities())
                        {
                            bool changed = false;
                            // Single throws if the cache knows this QID but the database holds no
                            // matching row, or more than one.
                            QUEUE existing = (from p in entities.QUEUE
                                where (p.FENSATIX_SERVER_ID == this.ServerID) && (p.QID == info.QID)
                                select p).Single<QUEUE>();
                            if (existing.DESCRIPTION != info.DESCRIPTION)
                            {
                                existing.DESCRIPTION = info.DESCRIPTION;
                                changed = true;
                            }
                            using (IEnumerator<QUEUE_MEMBER> enumerator = existing.QUEUE_MEMBER.GetEnumerator())
                            {
                                while (enumerator.MoveNext())
                                {
                                    QUEUE_MEMBER member = enumerator.Current;
                                    // Matches on the member's FENSATIX_USER.USER_NAME, while the
                                    // Login pass below matches on USER_ID from
                                    // users.GetPBXServerUser.
                                    if (!info.AgentInfo.Where<AgentEvent>(d => d.USER_NAME == member.FENSATIX_USER.USER_NAME).Any<AgentEvent>())
                                    {
                                        member.IS_AGENT = false;
                                        entities.Entry<QUEUE_MEMBER>(member).State = EntityState.Modified;
                                        changed = true;
                                        changedUserIds.Add(member.USER_ID);
                                    }
                                }
                            }
                            foreach (AgentEvent agent in info.AgentInfo)
                            {
                                if (agent.EVENT_TYPE == "Login")
                                {
                                    FENSATIX_USER user = users.GetPBXServerUser(agent.USER_NAME, this.ServerID);
                                    if (user == null)
                                    {
                                        throw new Exception("User is not in configuration.");
                                    }
                                    // Deferred query that Any and Single each enumerate. Single
                                    // throws if the queue holds two members for the same user.
                                    IEnumerable<QUEUE_MEMBER> members = from p in existing.QUEUE_MEMBER
                                        where p.USER_ID == user.FENSATIX_USER_ID
                                        select p;
                                    if (members.Any<QUEUE_MEMBER>())
                                    {
                                        QUEUE_MEMBER member = members.Single<QUEUE_MEMBER>();
                                        if (!member.IS_AGENT)
                                        {
                                            member.IS_AGENT = true;
                                            entities.Entry<QUEUE_MEMBER>(member).State = EntityState.Modified;
                                            changed = true;
                                            changedUserIds.Add(member.USER_ID);
                                        }
                                    }
                                    else
                                    {
                                        QUEUE_MEMBER newMember = new QUEUE_MEMBER {
                                            IS_AGENT = true,
                                            IS_SUPERVISOR = false,
                                            IS_MONITOR = false,
                                            USER_ID = user.FENSATIX_USER_ID
                                        };
                                        existing.QUEUE_MEMBER.Add(newMember);
                                        changed = true;
                                        changedUserIds.Add(user.FENSATIX_USER_ID);
                                    }
                                }
                            }
                            // When nothing differs, nothing is saved or published and the cache
                            // keeps its earlier instance.
                            if (changed)
                            {
                                entities.Entry<QUEUE>(existing).State = EntityState.Modified;
                                entities.SaveChanges();
                                RedisAccess.PublishQueueID(existing.QUEUE_ID);
                                // Remove followed by Add replaces the cached entry with the entity
                                // from this context.
                                this.queues.Remove(existing.QID);
                                this.queues.Add(existing.QID, existing);
                            }
                        }
                    }
                }
                // Reached only when every info was handled without an exception. The HashSet
                // publishes each user once, even if several queues changed that user.
                foreach (long userId in changedUserIds)
                {
                    RedisAccess.PublishFensatixUserID(userId);
                }
            }
            finally
            {
                this.cacheLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Returns null when the QID is not cached.
        /// </summary>
        public QUEUE GetQueue(long qid)
        {
            QUEUE queue = null;
            try
            {
                this.cacheLock.EnterReadLock();
                this.queues.TryGetValue(qid, out queue);
            }
            finally
            {
                this.cacheLock.ExitReadLock();
            }
            return queue;
        }

        public IEnumerable<QUEUE> GetQueues()
        {
            try
            {
                this.cacheLock.EnterReadLock();
                // The list is built under the read lock, so callers can enumerate it after the
                // lock is released. The QUEUE objects in it are the same instances the cache
                // holds.
                return this.queues.Values.ToList<QUEUE>();
            }
            finally
            {
                this.cacheLock.ExitReadLock();
            }
        }

        public IEnumerable<QUEUE> GetAgentQueues()
        {
            IEnumerable<QUEUE> agentQueues;
            using (ExclusiveEntities entities = new ExclusiveEntities())
            {
                // ToList runs the query before the context is disposed. The result is this
                // server's queues that have at least one member with IS_AGENT set.
                agentQueues = entities.QUEUE.Where<QUEUE>(p => (p.FENSATIX_SERVER_ID == this.ServerID) && p.QUEUE_MEMBER.Where<QUEUE_MEMBER>(c => c.IS_AGENT).Any<QUEUE_MEMBER>()).ToList<QUEUE>();
            }
            return agentQueues;
        }

        /// <summary>
        /// Takes a QUEUE_ID. It drops any cached entry with that ID and then reads the row again by
        /// key, so a row that no longer exists leaves the queue out of the cache and returns null.
        /// </summary>
        public QUEUE ReloadQueue(long queueId)
        {
            QUEUE queue;
            try
            {
                this.cacheLock.EnterWriteLock();
                IEnumerable<QUEUE> cachedMatches = from p in this.queues.Values
                    where p.QUEUE_ID == queueId
                    select p;
                if (cachedMatches.Any<QUEUE>())
                {
                    // Single throws if two cached queues share the QUEUE_ID.
                    this.queues.Remove(cachedMatches.Single<QUEUE>().QID);
                }
                using (ExclusiveEntities entities = new ExclusiveEntities())
                {
                    queue = entities.QUEUE.Find(new object[] { queueId });
                    if (queue != null)
                    {
                        // Throws if a different cached queue already uses this QID.
                        this.queues.Add(queue.QID, queue);
                    }
                }
            }
            finally
            {
                this.cacheLock.ExitWriteLock();
            }
            return queue;
        }
    }
}
