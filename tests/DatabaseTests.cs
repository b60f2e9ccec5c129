/*
 * Integration tests that run the data access, configuration parameters, migration, report filters
 * and backup against a live Firebird test database, through EF contexts and raw FbConnections.
 * Rows they write stay in that database, so names get a random suffix from Unique, and the
 * call-totals test works inside a transaction that it rolls back. Tests that change process-wide
 * settings, such as the database password override or the stored schema version, put them back in
 * a finally block, because later tests read them. Writes and reads use separate contexts, so
 * values are read back from the database rather than from tracked entities.
 */
using System;
using System.Configuration;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Data.Entity.Core.EntityClient;
using System.IO;
using System.Linq;
using BrasaDex;
using BrasaDex.DataAccess;
using FirebirdSql.Data.FirebirdClient;
using Xunit;
using DatabaseBackup = BrasaDex.Backup.Backup;

namespace Tests
{
    /// <summary>
    /// Runs alone, after the other collections: the restore test shuts the database down and
    /// replaces it.
    /// </summary>
    [CollectionDefinition("Database", DisableParallelization = true)]
    public class DatabaseCollection
    {
    }

    /// <summary>
    /// The database jobs against the test database that setup.sh creates from Schema.sql, through
    /// the EF model, the Firebird provider stand-in and the code's own raw SQL.
    /// </summary>
    [Collection("Database")]
    public class DatabaseTests
    {
        private static string Unique(string prefix)
        {
            // The prefix plus the first 12 hex digits of a dash-free Guid; "srv" gives a
            // 15-character name that differs on each call.
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        [Fact]
        public void Entities_SaveWithDatabaseKeys_AndQueryThroughNavigations()
        {
            var name = Unique("srv");
            long queueId;
            using (var db = new ExclusiveEntities("QUEUE"))
            {
                // The viewadmin user has to exist in the test database; ToLower makes the match
                // ignore case.
                var admin = db.FENSATIX_USER.Single(u => u.USER_NAME.ToLower() == "viewadmin");
                var server = new FENSATIX_SERVER { NAME = name, ADDRESS = "127.0.0.1", LOCAL_TIME_ID = 1, ADD_TIME = DateTime.UtcNow, IS_ACTIVE = true };
                var queue = new QUEUE { FENSATIX_SERVER = server, QID = 7, DESCRIPTION = name, STATUS_PERIOD = 30 };
                queue.QUEUE_MEMBER.Add(new QUEUE_MEMBER { USER_ID = admin.FENSATIX_USER_ID, IS_AGENT = true });
                db.QUEUE.Add(queue);
                // The server is saved only through the queue's navigation, so one SaveChanges has
                // to insert the server, the queue and the member in an order that satisfies their
                // foreign keys.
                db.SaveChanges();
                // Keys come from the database, and the member's QUEUE_ID has to be set from the
                // queue's new key.
                Assert.True(server.FENSATIX_SERVER_ID > 0 && queue.QUEUE_ID > 0);
                Assert.Equal(queue.QUEUE_ID, queue.QUEUE_MEMBER.Single().QUEUE_ID);
                queueId = queue.QUEUE_ID;

                queue.DESCRIPTION = name + " renamed";
                db.Entry(queue).State = EntityState.Modified;
                // Exactly one row is expected to be written: the renamed queue.
                Assert.Equal(1, db.SaveChanges());
            }

            using (var db = new FBEntities())
            {
                // The filter goes through the server navigation and a subquery over the members,
                // so the query needs both translated to SQL.
                var queue = db.QUEUE.Where(q => q.FENSATIX_SERVER.NAME == name && q.QUEUE_MEMBER.Where(m => m.IS_AGENT).Any())
                    .OrderBy(q => q.QID).First();
                Assert.Equal(queueId, queue.QUEUE_ID);
                Assert.Equal(name + " renamed", queue.DESCRIPTION);
                Assert.Equal("viewadmin", queue.QUEUE_MEMBER.Single().FENSATIX_USER.USER_NAME);
            }
            // A queue not in the live state is described from its row.
            Assert.Equal(name + " renamed", RedisAccessClient.GetQState(queueId).DESCRIPTION);
        }

        private static void QueryDetailOfAgentsNoLongerFound()
        {
            // The agent filter lists two ids, separated by a colon, that no agent has.
            var gone = new BrasaDex.Model.ReportView { REPORT_TYPE_ID = 1, WHERE_STRING = "AgentIDs", WHERE_STRING_ORIGINAL = "AgentIDs", OPERATOR_STRING = "=", VALUE_STRING = "99999998:99999999", SELECT_STRING = "CALLING_NAME" };
            // With none of the listed agents found, the filter is expected to be dropped, leaving
            // WHERE_1 null.
            Assert.Null(BrasaDex.Query.BaseQueryString.BuildQueryDetail(gone).WHERE_1);
        }

        /// <summary>
        /// The filter builder uses System.Web, which under Mono empties the appSettings of the
        /// domain that runs it: what reaches it runs in a domain of its own.
        /// </summary>
        internal static void InOwnDomain(CrossAppDomainDelegate callback)
        {
            // The new domain is named after the callback and gets the current domain's setup, so
            // it reads the same configuration file.
            var domain = AppDomain.CreateDomain(callback.Method.Name, null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(callback);
            }
            finally
            {
                // The domain is unloaded even when the callback throws.
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void QueryDetail_SkipsAgentsNoLongerFound_AndQuotesAFilterValueForCsv()
        {
            // The agent check runs in its own domain; the CSV check below runs in this one.
            InOwnDomain(QueryDetailOfAgentsNoLongerFound);
            long serverId;
            using (var db = new ExclusiveEntities())
            {
                // The site name holds a comma and double quotes, the two characters that force CSV
                // quoting.
                var server = db.FENSATIX_SERVER.Add(new FENSATIX_SERVER { ADDRESS = "127.0.0.1", NAME = "", SITE_NAME = "Main, \"East\"", MODEL = "", VERSION = "", LOCATION = "", LOCAL_TIME_ID = 1, ADD_TIME = DateTime.UtcNow });
                db.SaveChanges();
                serverId = server.FENSATIX_SERVER_ID;
            }
            var site = new BrasaDex.Model.ReportView { REPORT_TYPE_ID = 10, RANGE = "Today", USER_ID = "1", SERVER_ID = serverId.ToString() };
            // The value is written as =Main, "East" and then quoted: the whole field is wrapped in
            // quotes and each inner quote doubled, giving "=Main, ""East""".
            Assert.Contains("Server,:,\"=Main, \"\"East\"\"\"\n", BrasaDex.Query.BaseQueryString.BuildQueryDetailCSV(site));
        }

        [Fact]
        public void ConfigParameters_StoreAndReadBack_PlainNumericAndEncrypted()
        {
            var name = Unique("Test");
            using (var db = new ExclusiveEntities())
            {
                ConfigParameters.SetParamString(db, name + "S", "first");
                // A second write to the same name has to replace the value, not add a row; the
                // count below checks for a single row.
                ConfigParameters.SetParamString(db, name + "S", "second");
                ConfigParameters.SetParamNumeric(db, name + "N", 42);
                ConfigParameters.SetParamBool(db, name + "B", true);
                ConfigParameters.EncryptParamString(db, name + "E", "secret");
            }
            using (var db = new ExclusiveEntities())
            {
                var plain = name + "S";
                var encrypted = name + "E";
                Assert.Equal("second", ConfigParameters.GetParamString(db, plain));
                Assert.Equal(1, db.CONFIG_PARAM.Count(p => p.NAME == plain));
                Assert.Equal(42, ConfigParameters.GetParamNumeric(db, name + "N"));
                Assert.True(ConfigParameters.GetParamBool(db, name + "B"));
                Assert.Equal("secret", ConfigParameters.DecryptParamString(db, encrypted));
                // The encrypted value is read back through DecryptParamString, while the raw
                // stored text must not contain the plain value.
                Assert.DoesNotContain("secret", db.CONFIG_PARAM.Single(p => p.NAME == encrypted).STRING_VALUE);
            }
        }

        [Fact]
        public void ConfigParameters_RawConnectionForms_InsertThenUpdate()
        {
            var name = Unique("Raw");
            // The EF connection string wraps the provider's own string, which the raw overloads
            // need.
            var entity = new EntityConnectionStringBuilder(ConfigurationManager.ConnectionStrings["FBEntities"].ConnectionString);
            using (var connection = new FbConnection(entity.ProviderConnectionString))
            {
                connection.Open();
                ConfigParameters.SetParamNumeric(connection, name, 1);
                // The first call inserts the row and the second updates it, so the value read back
                // is 2.
                ConfigParameters.SetParamNumeric(connection, name, 2);
                Assert.True(ConfigParameters.TryGetParamNumeric(connection, name, out long value));
                Assert.Equal(2, value);
                Assert.True(ConfigParameters.TryGetParamNumeric(connection, ConfigParameters.NAME_SchemaVersion, out value));
                Assert.Equal(ConfigParameters.VALUE_SchemaVersion_Current, value);
                // A name with no row gives false instead of throwing.
                Assert.False(ConfigParameters.TryGetParamNumeric(connection, Unique("Missing"), out value));
            }
        }

        [Fact]
        public void Migration_LeavesADatabaseOfANewerReleaseAsItIs()
        {
            var entity = new EntityConnectionStringBuilder(ConfigurationManager.ConnectionStrings["FBEntities"].ConnectionString);
            using (var connection = new FbConnection(entity.ProviderConnectionString))
            {
                connection.Open();
                // Marks the database as one schema version newer than this code knows.
                ConfigParameters.SetParamNumeric(connection, ConfigParameters.NAME_SchemaVersion, ConfigParameters.VALUE_SchemaVersion_Current + 1);
                try
                {
                    // The migration runs on a task with a 20-second limit, so a hang fails the
                    // test instead of blocking the run.
                    Assert.True(System.Threading.Tasks.Task.Run(() => Migration.Migrate(entity.ProviderConnectionString)).Wait(TimeSpan.FromSeconds(20)));
                    Assert.True(ConfigParameters.TryGetParamNumeric(connection, ConfigParameters.NAME_SchemaVersion, out long value));
                    Assert.Equal(ConfigParameters.VALUE_SchemaVersion_Current + 1, value);
                }
                finally
                {
                    // Restores the current version, which later tests, the restore test among
                    // them, expect to find.
                    ConfigParameters.SetParamNumeric(connection, ConfigParameters.NAME_SchemaVersion, ConfigParameters.VALUE_SchemaVersion_Current);
                }
            }
        }

        [Fact]
        public void ConfigParameters_MissingParameter_AndWrongDatabasePassword()
        {
            var name = Unique("Missing");
            using (var db = new ExclusiveEntities())
            {
                // For a missing name the readers give null, false or a failed try, but
                // GetParamNumeric throws.
                Assert.Null(ConfigParameters.GetParamString(db, name));
                Assert.Null(ConfigParameters.DecryptParamString(db, name));
                Assert.False(ConfigParameters.GetParamBool(db, name));
                Assert.False(ConfigParameters.TryGetParamNumeric(db, name, out long value));
                // Assert.Throws checks the exact type, so this expects a plain Exception, not a
                // subclass of it.
                Assert.Throws<Exception>(() => ConfigParameters.GetParamNumeric(db, name));
            }

            // The override makes the following contexts log in with a wrong password.
            UnitTestAware.SetUnitTestOverrides(DBPassword: "wrong");
            try
            {
                using (var db = UnitTestAware.ExclusiveEntities())
                {
                    // The login failure is expected to surface as an EntityException on the first
                    // query.
                    Assert.Throws<EntityException>(() => ConfigParameters.GetParamString(db, ConfigParameters.NAME_SchemaVersion));
                }
            }
            finally
            {
                // Calling it with no arguments clears the override for the tests after this one.
                UnitTestAware.SetUnitTestOverrides();
            }
        }

        [Fact]
        public void CallTotalsByDayHourMonth_CountIncomingOutgoingInternalCallsInRange()
        {
            using (var db = new FBEntities())
            using (var transaction = db.Database.BeginTransaction())
            {
                // Scopes of their own, so calls of other tests never count.
                long incoming = db.SCOPE.Max(s => s.SCOPE_ID) + 1, outgoing = incoming + 1, internalCall = incoming + 2;
                // Three new scope ids directly above the current maximum: incoming, outgoing,
                // internal.
                for (var id = incoming; id <= internalCall; id++)
                {
                    db.SCOPE.Add(new SCOPE { SCOPE_ID = id, DESCRIPTION = Unique("Scope") });
                }
                var start = new DateTime(2001, 2, 3, 10, 0, 0);
                // The calls fall at Feb 3 10:00 and 10:30 (incoming), 11:00 (outgoing), Feb 4
                // 10:00 (internal), and Mar 15 10:00 (internal), which equals the range end.
                foreach (var call in new[] { Tuple.Create(start, incoming), Tuple.Create(start.AddMinutes(30), incoming), Tuple.Create(start.AddHours(1), outgoing),
                    Tuple.Create(start.AddDays(1), internalCall), Tuple.Create(start.AddDays(40), internalCall) })
                {
                    db.CALL.Add(new CALL { CALL_ID_STRING = Unique("c"), LOCAL_TIME_ID = 1, START_TIME = call.Item1, SCOPE_ID = call.Item2, TERMINATOR_ID = 1 });
                }
                db.SaveChanges();

                // TODATE itself is outside the range.
                DateTime from = new DateTime(2001, 2, 1), to = start.AddDays(40);
                // By day: Feb 3 has 2 incoming and 1 outgoing, Feb 4 has 1 internal; the Mar 15
                // call is excluded.
                Assert.Equal(new[] { "2001-02-03T00:00:00 2/1/0", "2001-02-04T00:00:00 0/0/1" },
                    db.CallTotalsByDayQuery(incoming, outgoing, internalCall, from, to).Select(r => r.CALL_DATE.ToString("s") + " " + r.INCOMING + "/" + r.OUTGOING + "/" + r.INTERNAL));
                // By hour: the two incoming calls share the 10:00 hour, and the outgoing call at
                // 11:00 gets its own row.
                Assert.Equal(new[] { "2001-02-03T10:00:00 2/0/0", "2001-02-03T11:00:00 0/1/0", "2001-02-04T10:00:00 0/0/1" },
                    db.CallTotalsByHourQuery(incoming, outgoing, internalCall, from, to).Select(r => r.CALL_HOUR.ToString("s") + " " + r.INCOMING + "/" + r.OUTGOING + "/" + r.INTERNAL));
                // By month, all four calls in range fall in February, counted 2/1/1.
                Assert.Equal(new[] { "2001-02-01T00:00:00 2/1/1" },
                    db.CallTotalsByMonthQuery(incoming, outgoing, internalCall, from, to).Select(r => r.CALL_MONTH.ToString("s") + " " + r.INCOMING + "/" + r.OUTGOING + "/" + r.INTERNAL));
                // Rolling back removes the scopes and calls, so nothing is left for other tests.
                transaction.Rollback();
            }
        }

        [Fact]
        public void Backup_ThenRestore_BringsBackTheSavedRows()
        {
            var name = Unique("Backup");
            // Test mode: the restore enters and leaves restore mode without the service.
            UnitTestAware.SetUnitTestOverrides(DBPassword: "masterkey");
            try
            {
                using (var db = new ExclusiveEntities())
                {
                    ConfigParameters.SetParamString(db, name, "before");
                }
                var backup = new DatabaseBackup();
                // The file name doubles as the assertion message, so it is shown on failure.
                Assert.True(backup.ExecuteBackup(out string file), file);
                using (var db = new ExclusiveEntities())
                {
                    // Changed after the backup, so only a real restore can bring back "before".
                    ConfigParameters.SetParamString(db, name, "after");
                }

                Assert.True(backup.ExecuteRestore(file, out string message), message);
                using (var db = new ExclusiveEntities())
                {
                    Assert.Equal("before", ConfigParameters.GetParamString(db, name));
                }
            }
            finally
            {
                UnitTestAware.SetUnitTestOverrides();
            }
        }

        [Fact]
        public void Restore_RefusesNoFileAndABrokenFile_AndLeavesTheDatabaseOnline()
        {
            UnitTestAware.SetUnitTestOverrides(DBPassword: "masterkey");
            // GetTempFileName creates an empty file and returns its path; the finally block
            // deletes it.
            var broken = Path.GetTempFileName();
            try
            {
                var backup = new DatabaseBackup();
                Assert.False(backup.ExecuteRestore(null, out string message));
                // A null file is refused with this exact message.
                Assert.Equal("No database file specified.", message);

                // A header of this file format with a database version the code does not know.
                File.WriteAllBytes(broken, new byte[16].Concat(new byte[] { 1, 0, 0xFF, 0xFF }).Concat(new byte[200]).ToArray());
                Assert.False(backup.ExecuteRestore(broken, out message));
                Assert.Contains("Failed to complete restore", message);
                using (var db = new FBEntities())
                {
                    // After the failed restore the database still answers, and its schema version
                    // is unchanged.
                    Assert.Equal(ConfigParameters.VALUE_SchemaVersion_Current, db.CONFIG_PARAM.Single(p => p.NAME == ConfigParameters.NAME_SchemaVersion).NUMERIC_VALUE);
                }
            }
            finally
            {
                // The overrides are reset before the file is deleted, so a failed delete cannot
                // leave the password override in place.
                UnitTestAware.SetUnitTestOverrides();
                File.Delete(broken);
            }
        }
    }
}
