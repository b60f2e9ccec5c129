/*
 * Tests BrasaDex's Redis layer. State is written through RedisAccessServer and read back through
 * RedisAccessClient, and its change notifications arrive through RedisAccess events. The table
 * lock and the historical-data keys are checked too. WaitFor hands a setter to code that both
 * subscribes and then triggers the write, and blocks until the event fires or the timeout passes.
 * Each handler filters on its own id so traffic from elsewhere is ignored. Each test uses its own
 * offset from Id so the tests do not share keys.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BrasaDex;
using BrasaDex.DataAccess;
using BrasaDex.Objects;
using StackExchange.Redis;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The Redis layer of BrasaDex against the real Redis named by the RedisServer setting. Ids are
    /// far from anything a running service uses.
    /// </summary>
    public class RedisTests
    {
        private const long Id = 7700000;

        /// <summary>
        /// The value is written before Set and read after Wait, so the waiting thread sees it. A
        /// timeout fails the test with "no event" instead of returning a default.
        /// </summary>
        private static T WaitFor<T>(Action<Action<T>> run, TimeSpan timeout)
        {
            var got = new ManualResetEventSlim();
            T value = default(T);
            run(v => { value = v; got.Set(); });
            Assert.True(got.Wait(timeout), "no event");
            return value;
        }

        [Fact]
        public void QueueState_StoredByServer_IsReadByClient_AndChangesWithinASecondAreHeldBack()
        {
            var state = new QueueState { QueueID = Id + 1, DESCRIPTION = "first" };
            // Store returns true when it writes the state.
            Assert.True(RedisAccessServer.Store(state));
            Assert.Equal("first", RedisAccessClient.GetQState(Id + 1).DESCRIPTION);

            // Storing the same state again returns false. A changed state returns true, but the
            // client still reads the old description until about a second has passed; after 1.5 s
            // the change is visible.
            Assert.False(RedisAccessServer.Store(state));
            Assert.True(RedisAccessServer.Store(new QueueState { QueueID = Id + 1, DESCRIPTION = "second" }));
            Assert.Equal("first", RedisAccessClient.GetQState(Id + 1).DESCRIPTION);
            Thread.Sleep(1500);
            Assert.Equal("second", RedisAccessClient.GetQState(Id + 1).DESCRIPTION);
        }

        [Fact]
        public void ServerAndAgentState_StoredByServer_AreReadByClientAndPublished()
        {
            long serverId = Id + 2, agentId = Id + 3;
            RedisAccess.ServerStateEventHandler handler = null;
            var published = WaitFor<ServerState>(set =>
            {
                // The handler is kept in a variable so it can be removed afterwards and no longer
                // fire in later tests.
                handler = s => { if (s.FENSATIX_SERVER_ID == serverId) set(s); };
                RedisAccess.ServerStateEvent += handler;
                RedisAccessServer.Store(new ServerState { FENSATIX_SERVER_ID = serverId, Status = ServerStatus.Monitoring, TimeOffset = TimeSpan.FromSeconds(90.7) });
            }, TimeSpan.FromSeconds(5));
            RedisAccess.ServerStateEvent -= handler;
            Assert.Equal(ServerStatus.Monitoring, published.Status);
            Assert.Equal(ServerStatus.Monitoring, RedisAccessClient.GetServerState(serverId).Status);
            Assert.Contains(RedisAccessClient.GetAllServerState(), s => s.FENSATIX_SERVER_ID == serverId);

            RedisAccessServer.Store(new AgentState { USER_ID = agentId, FENSATIX_SERVER_ID = serverId, STATUS = "Login" });
            var agent = RedisAccessClient.GetAState(agentId);
            Assert.Equal("Login", agent.STATUS);
            // The agent takes the offset of its server: 90.7 s gives 91, rounded and not
            // truncated.
            Assert.Equal(91, agent.ServerOffset);

            RedisAccessServer.DeleteServerState(serverId);
            // After the delete, the client returns an empty state whose id is 0, not null.
            Assert.Equal(0, RedisAccessClient.GetServerState(serverId).FENSATIX_SERVER_ID);
        }

        [Fact]
        public void LinesInUse_StoredAndPublishedByServerId_AndRemoved()
        {
            long serverId = Id + 4;
            RedisAccess.LinesInUseEventHandler handler = null;
            WaitFor<long>(set =>
            {
                handler = id => { if (id == serverId) set(id); };
                RedisAccess.LinesInUseEvent += handler;
                RedisAccessServer.UpdateLinesInUse(serverId, 12);
            }, TimeSpan.FromSeconds(5));
            RedisAccess.LinesInUseEvent -= handler;
            Assert.Equal(12, RedisAccessClient.GetLinesInUse(serverId));
            Assert.Equal(12, RedisAccessClient.GetAllLinesInUse()[serverId]);

            RedisAccessServer.RemoveLinesInUse(serverId);
            // Once removed, the client reads -1 for the server's lines in use.
            Assert.Equal(-1, RedisAccessClient.GetLinesInUse(serverId));
        }

        [Fact]
        public void ActiveCall_StoredAndPublishedByServer_AndRemovedAsEnded()
        {
            string callId = "redis-test-" + Id;
            var call = new ActiveCall { CALL_ID_STRING = callId, CALLING_NUMBER = "100", STATE = "Talking" };
            // Subscribes, runs the given action and waits for this call's event. The handler is
            // removed in finally even when the wait times out.
            Func<Action, ActiveCall> published = act =>
            {
                RedisAccess.ActiveCallEventHandler handler = null;
                try
                {
                    return WaitFor<ActiveCall>(set =>
                    {
                        handler = c => { if (c.CALL_ID_STRING == callId) set(c); };
                        RedisAccess.ActiveCallEvent += handler;
                        act();
                    }, TimeSpan.FromSeconds(5));
                }
                finally
                {
                    RedisAccess.ActiveCallEvent -= handler;
                }
            };
            Assert.Equal("Talking", published(() => RedisAccessServer.Store(call)).STATE);
            Assert.Equal("100", RedisAccessClient.GetActiveCall(callId).CALLING_NUMBER);

            // Removal publishes the call once more with STATE "Ended", after which the client
            // finds no call under that id.
            Assert.Equal("Ended", published(() => RedisAccessServer.RemoveActiveCall(call)).STATE);
            Assert.Null(RedisAccessClient.GetActiveCall(callId));
        }

        [Fact]
        public void PublishedIds_ReachRedisAccessSubscribers()
        {
            var server = WaitFor<long>(set => { RedisAccess.FensatixServerIdEvent += id => { if (id == Id + 5) set(id); }; RedisAccess.PublishFensatixServerID(Id + 5); }, TimeSpan.FromSeconds(5));
            var alarm = WaitFor<long>(set => { RedisAccess.AlarmIdEvent += id => { if (id == Id + 6) set(id); }; RedisAccess.PublishAlarmID(Id + 6); }, TimeSpan.FromSeconds(5));
            var queue = WaitFor<long>(set => { RedisAccess.QueueIdEvent += id => { if (id == Id + 7) set(id); }; RedisAccess.PublishQueueID(Id + 7); }, TimeSpan.FromSeconds(5));
            var user = WaitFor<long>(set => { RedisAccess.FensatixUserIdEvent += id => { if (id == Id + 8) set(id); }; RedisAccess.PublishFensatixUserID(Id + 8); }, TimeSpan.FromSeconds(5));
            var scheduled = WaitFor<long>(set => { RedisAccess.ScheduleEventIdEvent += id => { if (id == Id + 9) set(id); }; RedisAccess.PublishScheduledEventID(Id + 9); }, TimeSpan.FromSeconds(5));
            var name = WaitFor<string>(set => { RedisAccess.ConfigParamEvent += (g, n) => { if (g == RedisAccess.ConfigParamGroup.Group_Other && n == "RedisTests") set(n); }; RedisAccess.PublishConfigParamGroup(RedisAccess.ConfigParamGroup.Group_Other, "RedisTests"); }, TimeSpan.FromSeconds(5));
            Assert.Equal(new[] { Id + 5, Id + 6, Id + 7, Id + 8, Id + 9 }, new[] { server, alarm, queue, user, scheduled });
            Assert.Equal("RedisTests", name);
        }

        [Fact]
        public void ExclusiveEntities_HoldsTheTableLockUntilDisposed_AndWaitsForAnotherHolder()
        {
            // A fresh table name per run keeps this lock apart from any other.
            var table = "RedisTests" + Guid.NewGuid().ToString("N");
            var key = table + "{13A8F0F5-4EC4-424B-95BC-300F1AAFA795}";
            // A direct connection checks the lock key itself, independent of the layer under test.
            var db = ConnectionMultiplexer.Connect(ConfigurationManager.AppSettings["RedisServer"]).GetDatabase();

            using (new ExclusiveEntities(table))
            {
                Assert.True(db.KeyExists(key));
                // Unlocking with another holder's Guid leaves the key in place; only the holder
                // that took the lock can release it.
                RedisAccess.Unlock(key, Guid.NewGuid());
                Assert.True(db.KeyExists(key));
            }
            Assert.False(db.KeyExists(key));

            var holder = Guid.NewGuid();
            // This holder takes the lock and frees it after 500 ms. The constructor must block
            // until then, so inside the block the release has completed.
            Assert.True(RedisAccess.Lock(key, holder));
            var release = Task.Delay(500).ContinueWith(t => RedisAccess.Unlock(key, holder));
            using (new ExclusiveEntities(table))
            {
                Assert.True(release.IsCompleted);
            }
            Assert.False(db.KeyExists(key));
        }

        [Fact]
        public void HistoricalEvents_StoredUnderTheirKey_AndAClientReadIsSeenAsARequest()
        {
            var key = new RedisHistoricalDataKey(RedisHistoricalDataKey.ObjectType.Queue, RedisHistoricalDataKey.HD_CallsServiced, Id + 10);
            Assert.Equal("Queue:HD_CallsServiced:" + (Id + 10), key.RedisKey);
            // Clears any events left under this key by an earlier run.
            RedisAccessServer.RemoveHistoricEvents(key);
            var first = new NumericEventValue { EventTime = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc), Value = 4, Sequence = 1 };
            var second = new NumericEventValue { EventTime = first.EventTime.AddMinutes(1), Value = 6, Sequence = 2 };
            // The batch Store returns how many values were written, and storing a value already
            // present returns false.
            Assert.Equal(2, RedisAccessServer.Store(key, new[] { first, second }));
            Assert.False(RedisAccessServer.Store(key, first));

            // A client read also records a request for the key, stamped with the time of the read.
            var read = RedisAccessClient.GetHistoricalEvents(key).OrderBy(e => e.Sequence).ToList();
            Assert.Equal(new long[] { 4, 6 }, read.Select(e => e.Value));
            Assert.Equal(first.EventTime, read[0].EventTime);
            var request = RedisAccessServer.GetHistoryRequests().Single(r => r.Key.RedisKey == key.RedisKey);
            Assert.True(DateTime.UtcNow - request.Value < TimeSpan.FromMinutes(1));
            Assert.Equal(RedisHistoricalDataKey.ObjectType.Queue, RedisAccessServer.GetHistoryDataKeys().Single(k => k.RedisKey == key.RedisKey).TheObjectType);
            // Removing the request key also takes the key out of the list of history data keys.
            RedisAccessServer.RemoveRequestKey(key);
            Assert.DoesNotContain(RedisAccessServer.GetHistoryDataKeys(), k => k.RedisKey == key.RedisKey);

            Assert.True(RedisAccessServer.RemoveNumericEventValue(key, first));
            Assert.Equal(6, RedisAccessServer.GetHistoricalEvents(key).Single().Value);
            Assert.True(RedisAccessServer.RemoveHistoricEvents(key));
            Assert.False(RedisAccessServer.HistoryKeyExists(key));
            // Once the events are removed, the server read gives null, not an empty list.
            Assert.Null(RedisAccessServer.GetHistoricalEvents(key));
        }

        [Fact]
        public void HistoricalDataKey_ParsesItsOwnKeys_AndRejectsOthers()
        {
            var parsed = new RedisHistoricalDataKey("Agent:HD_WaitTime:12");
            Assert.Equal(RedisHistoricalDataKey.ObjectType.Agent, parsed.TheObjectType);
            Assert.Equal(12, parsed.ObjectID);
            // A field without the HD_ prefix, or a key without an id, throws Exception. An unknown
            // object type throws ArgumentException instead.
            Assert.Throws<Exception>(() => new RedisHistoricalDataKey("Agent:WaitTime:12"));
            Assert.Throws<Exception>(() => new RedisHistoricalDataKey("Agent:HD_WaitTime"));
            Assert.Throws<ArgumentException>(() => new RedisHistoricalDataKey("Channel:HD_WaitTime:12"));
            Assert.Throws<Exception>(() => new RedisHistoricalDataKey(RedisHistoricalDataKey.ObjectType.Queue, "CallsServiced", 1));
            // AverageTimeServiced is derived from two stored series, time and calls serviced, so
            // it has no single data key.
            Assert.Equal(new[] { RedisHistoricalDataKey.HD_TimeServiced, RedisHistoricalDataKey.HD_CallsServiced }, RedisHistoricalDataKey.HistoricalFieldToDataKeys(RedisHistoricalDataKey.AverageTimeServiced));
            Assert.Null(RedisHistoricalDataKey.HistoricalFieldToDataKey(RedisHistoricalDataKey.AverageTimeServiced));
        }
    }
}
