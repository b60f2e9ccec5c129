/*
 * Unit tests that need no database. They check round trips of the AES, RC4 and password-hash
 * helpers, the time-span tables of the model, how a report view extends a report's filter lists,
 * the search for a call's queued states, the bucketing of numeric event histories and the protobuf
 * form of a fresh queue state. Each test builds its own inputs. Where a test needs a protected
 * member, it reaches it through a small subclass, as QueuedStates does for CallDetailsQuery.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BrasaDex;
using BrasaDex.BusinessLogic;
using BrasaDex.Model;
using BrasaDex.Objects;
using BrasaDex.Query;
using IxlaVan.Backup.Encryption;
using Xunit;
using TimeSpan = System.TimeSpan;

namespace Tests
{
    public class BrasaDexCoreTests
    {
        [Fact]
        public void AesCryptoUtility_RoundTripsAConfigParamValueUnderItsGuidKey()
        {
            // ConfigParameters.Encrypt/DecryptParamString key the text with the bytes of a Guid.
            var key = Guid.NewGuid().ToByteArray();
            var stored = AesCryptoUtility.EncryptToString("smtp-pa55word", key);
            Assert.NotEqual(stored, AesCryptoUtility.EncryptToString("smtp-pa55word", key)); // fresh IV each time
            // Only the key is passed back in, so whatever else decryption needs, such as the fresh
            // IV, has to travel inside the stored string.
            Assert.Equal("smtp-pa55word", AesCryptoUtility.DecryptFromString(stored, key));
        }

        [Fact]
        public void AesCryptoUtility_WrongKeyFailsToDecrypt()
        {
            // Keys 1..16 and 2..17 are both 16 bytes long and differ at every byte position.
            var key = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            var wrong = Enumerable.Range(2, 16).Select(i => (byte)i).ToArray();
            var iv = new byte[16];
            var cipher = AesCryptoUtility.Encrypt("smtp-pa55word", key, iv);
            // ThrowsAny also accepts any subclass of CryptographicException: the test expects a
            // wrong key to fail, not to give back garbage text.
            Assert.ThrowsAny<CryptographicException>(() => AesCryptoUtility.Decrypt(cipher, wrong, iv));
        }

        [Fact]
        public void PasswordHash_VerifiesOnlyTheHashedPassword()
        {
            var stored = PasswordHash.PasswordHash.CreateHash("s3cret");
            Assert.True(PasswordHash.PasswordHash.ValidatePassword("s3cret", stored));
            // A trailing space makes a different password, so validation is expected to compare
            // the input exactly, without trimming it.
            Assert.False(PasswordHash.PasswordHash.ValidatePassword("s3cret ", stored));
        }

        [Fact]
        public void RC4_StreamRoundTripAcrossTheChunkBoundary()
        {
            // Backup encrypts the gbak stream in 1 MiB chunks; restore must undo it byte for byte.
            var key = Guid.NewGuid().ToByteArray();
            // 1048576 + 100 bytes is one full 1 MiB chunk plus 100 bytes in a second chunk; seed 7
            // gives the same data on every run.
            var plain = new byte[1048576 + 100];
            new Random(7).NextBytes(plain);
            var cipher = new MemoryStream();
            RC4.Encrypt(key, new MemoryStream(plain), cipher);
            // Only the first 100 bytes are compared, which checks just that the output is not a
            // plain copy of the input.
            Assert.NotEqual(plain.Take(100), cipher.ToArray().Take(100));
            var back = new MemoryStream();
            // Decryption reads a new stream over the finished cipher bytes, with the same key.
            RC4.Decrypt(key, new MemoryStream(cipher.ToArray()), back);
            Assert.Equal(plain, back.ToArray());
        }

        [Fact]
        public void Model_TimeSpanRules()
        {
            Assert.Equal(900d, TimeSpanExtensions.GetTimeSpan("MIN_1_HOUR").Span);
            Assert.Equal(0d, TimeSpanExtensions.GetTimeSpan("MAX_WEEK").Span);
            Assert.Equal("GMT_TIME", BrasaDex.Model.TimeSpan.GetColumnNames("MAX_1_HOUR"));
            Assert.Equal("GMT_DATE", BrasaDex.Model.TimeSpan.GetColumnNames("MAX_DAY"));
            Assert.Equal("MIN_WEEK", BrasaDex.Model.TimeSpan.GetTimeSpan("MAX_WEEK"));
            Assert.Equal("MIN_1_HOUR", BrasaDex.Model.TimeSpan.GetTimeSpan("MAX_DAY"));
            // Inputs and expected codes pair by position: 1 gives 2, 900 gives 3, and both 3000
            // and 0 give 10.
            Assert.Equal(new[] { 2, 3, 10, 5, 6, 8, 9, 10 },
                new[] { 1, 900, 3000, 3600, 86340, 604800, 2419200, 0 }.Select(BrasaDex.Model.TimeSpan.GetRangeSpan));
            // An interval name the method does not know, such as "nope", is expected to give 9.
            Assert.Equal(new[] { 5, 6, 9 }, new[] { "WEEK", "CUMULATIVE", "nope" }.Select(BrasaDex.Model.TimeSpan.GetRangeSpanByInterval));
        }

        [Fact]
        public void ReportView_OfACallDetailReport_KeepsEachFilterValueWithItsField()
        {
            // Report type 1 with one filter, UnitID = 1.
            var view = ReportViewQuery.GetReportView(new REPORT { REPORT_TYPE_ID = 1, INTERVAL = "Today", SELECT_STRING = "SOURCE_DEVICE,DST_DEVICE", WHERE_STRING = "UnitID", OPERATOR_STRING = "=", VALUE_STRING = "1" });
            // Two filter fields are appended, and VALUE_STRING gets one entry per field at the
            // same position. UnitID keeps 1, SRC_STATE gets an empty value and DST_STATE gets
            // CALL_JOIN, so splitting both strings on commas pairs each field with its value.
            Assert.Equal("UnitID,SRC_STATE,DST_STATE", view.WHERE_STRING);
            Assert.Equal("1,,CALL_JOIN", view.VALUE_STRING);
        }

        /// <summary>
        /// Exposes FindAllQueuedStates of CallDetailsQuery. The test builds it with a null report
        /// and fills only the queued-state list.
        /// </summary>
        private class QueuedStates : CallDetailsQuery
        {
            public QueuedStates() : base((REPORT)null) { }

            public int Count(long callId, params long[] sortedCallIds)
            {
                // Replaces the list with one entry per call id, in the given order, with the index
                // as the second argument and fixed values elsewhere, so only the ids decide the
                // count.
                _queuedStates = sortedCallIds.Select((id, i) => new InternalQueuedStates(id, i, DateTime.MinValue, 0, "")).ToList();
                return FindAllQueuedStates(callId).Count;
            }
        }

        [Fact]
        public void CallDetail_FindsEveryQueuedStateOfACall_TheLastOfTheListToo()
        {
            var states = new QueuedStates();
            // Among 5,7,7,7 the three matches run to the last element; in 7,7,7,9 they sit at the
            // start; 6 does not occur in 5,7.
            Assert.Equal(3, states.Count(7, 5, 7, 7, 7));
            Assert.Equal(2, states.Count(7, 7, 7, 9));
            Assert.Equal(0, states.Count(6, 5, 7));
        }

        [Fact]
        public void NumericalStateHistory_BucketsMaxAndTimeWeightedAverage()
        {
            var start = DateTime.UtcNow.AddHours(-2);
            // The events are listed out of time order, while their sequences follow time; the
            // results below hold only if they are taken in time order.
            var events = new[]
            {
                new NumericEventValue { EventTime = start.AddMinutes(45), Value = 4, Sequence = 2 },
                new NumericEventValue { EventTime = start.AddMinutes(30), Value = 2, Sequence = 1 },
                new NumericEventValue { EventTime = start.AddMinutes(75), Value = 1, Sequence = 3 },
            };
            var history = new NumericalStateHistory(events, start, TimeSpan.FromHours(1));

            // First hour: 0 until the first event (filler), then 2 for 15 min, then 4 for 15 min.
            Assert.Equal(4d, history.GetMaxByBucket(start));
            // (0·30 + 2·15 + 4·15) / 60 = 90 / 60 = 1.5, compared to 6 decimal places.
            Assert.Equal(1.5d, history.GetAvgByBucket(start), 6);
            // Second hour: the 4 carries over for 15 min, then 1 for 45 min.
            Assert.Equal(4d, history.GetMaxByBucket(start.AddHours(1)));
            // (4·15 + 1·45) / 60 = 105 / 60 = 1.75.
            Assert.Equal(1.75d, history.GetAvgByBucket(start.AddHours(1)), 6);
            // A bucket before the start has no events and is expected to average 0.
            Assert.Equal(0d, history.GetAvgByBucket(start.AddHours(-1)));
        }

        [Fact]
        public void NumericalStateHistory_QueueEventsAtOneInstantTakeTheLastSequence()
        {
            var start = DateTime.UtcNow.AddHours(-1);
            var at = start.AddMinutes(10);
            var events = new[]
            {
                new QUEUE_EVENT { EVENT_TIME = at, SEQUENCE_NUMBER = 2, EVENT_VALUE = 3 },
                new QUEUE_EVENT { EVENT_TIME = at, SEQUENCE_NUMBER = 1, EVENT_VALUE = 9 },
            };
            var history = new NumericalStateHistory(events, start, TimeSpan.FromHours(1));
            // A max of 3 shows that sequence 2 wins over sequence 1, although it is listed first,
            // and the 9 is not counted even for an instant.
            Assert.Equal(3d, history.GetMaxByBucket(start));
        }

        [Fact]
        public void QueueHistory_StartsWithAStateTheServerCanStoreAndPrint()
        {
            var history = new QueueHistory(7, "Sales", TimeSpan.FromMinutes(30));
            var stream = new MemoryStream();
            // A round trip through protobuf-net: the fresh state must serialise, and its QueueID
            // and Period are expected to survive.
            ProtoBuf.Serializer.Serialize(stream, history.State);
            stream.Position = 0;
            var state = ProtoBuf.Serializer.Deserialize<QueueState>(stream);
            Assert.Equal(7, state.QueueID);
            Assert.Equal(TimeSpan.FromMinutes(30), state.Period);
            // The text form starts with the queue id and name, separated by commas.
            Assert.StartsWith("7,Sales,", state.ToString());
            // A new history has no events waiting.
            Assert.Empty(history.NewEvents);
        }
    }
}
