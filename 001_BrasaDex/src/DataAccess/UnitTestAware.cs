using BrasaDex;
using MelbeRa;
using System;
using System.Configuration;
using System.Data.Entity.Core.EntityClient;
using System.Linq;

namespace BrasaDex.DataAccess
{
    /// <summary>
    /// UnitTestAware Entities for Unit Testing
    /// </summary>
    public static class UnitTestAware
    {
        /// <summary>
        /// If utctest is not set, return DateTime.UtcNow. Otherwise, return the test time.  
        /// </summary>
        public static DateTime UtcNow
        {
            get
            {
                // A frozen test time does not advance; every read returns the same value until
                // SetNow or ClearNow.
                if (!useTestTime)
                {
                    return DateTime.UtcNow;
                }
                else
                {
                    return utcTestTime;
                }
            }
        }
        /// <summary>
        /// Clear the test time currently being used.
        /// </summary>
        public static void ClearNow()
        {
            // Resetting to default is what makes useTestTime false again, so UtcNow returns the
            // system clock.
            utcTestTime = default(DateTime);
        }
        /// <summary>
        /// Clear the test timezone currently being used.
        /// </summary>
        public static void ClearTimeZone()
        {
            // The empty string is the value that UserTimeZone and UserIANATimeZone treat as "no
            // test zone".
            unitTestTimeZone = string.Empty;
        }

        /// <summary>
        /// Enters the DB restore mode
        /// </summary>
        /// <returns>bool return value that can be checked to validate whether the operations went through or not</returns>
        public static bool EnterDbRestoreMode()
        {
            // In test mode, entering or leaving restore mode is reported as success without
            // calling FensatixRedisRPC.
            if (runningUnitTests)
            {
                return true;
            }
            else
            {
                return FensatixRedisRPC.EnterDbRestoreMode();
            }
        }

        /// <summary>
        /// Return the Entities object which will generate SQL queries
        /// </summary>
        public static ExclusiveEntities ExclusiveEntities()
        {
            var entityBuilder = new ExclusiveEntities();

            if (runningUnitTests)
            {
                // Both context factories start from the provider part of the "FBEntities"
                // connection string. Each override that is set replaces one field, and the
                // rest keep their configured values. For example, an override of only DBPort =
                // 3051 changes just the port.
                var builder = new EntityConnectionStringBuilder(ConfigurationManager.ConnectionStrings["FBEntities"].ConnectionString);
                var providerConnectionStringBuilder = new FirebirdSql.Data.FirebirdClient.FbConnectionStringBuilder(builder.ProviderConnectionString);

                if (!string.IsNullOrEmpty(DBInitialCatalog))
                {
                    providerConnectionStringBuilder.Database = DBInitialCatalog; 
                }

                if (!string.IsNullOrEmpty(DBDataSource))
                {
                    providerConnectionStringBuilder.DataSource = DBDataSource;
                }

                if (!string.IsNullOrEmpty(DBUserID))
                {
                    providerConnectionStringBuilder.UserID = DBUserID;
                }

                if (!String.IsNullOrEmpty(DBPassword))
                {
                    providerConnectionStringBuilder.Password = DBPassword;
                }

                if (DBPort != -1)
                {
                    providerConnectionStringBuilder.Port = DBPort;
                }
                // The context receives the provider (store) connection string, not the entity
                // connection string parsed above.
                entityBuilder.Database.Connection.ConnectionString = providerConnectionStringBuilder.ConnectionString;
            }
            return entityBuilder;
        }

        /// <summary>
        /// Exits the DB restore mode
        /// </summary>
        /// <returns>bool return value that can be checked to validate whether the operations went through or not</returns>
        public static bool ExitDbRestoreMode()
        {
            if (runningUnitTests)
            {
                return true;
            }
            else
            {
                return FensatixRedisRPC.ExitDbRestoreMode();
            }
        }

        /// <summary>
        /// Return the FBEntities object which will generate SQL queries
        /// </summary>
        public static FBEntities FBEntities()
        {
            var entityBuilder = new FBEntities();

            if (runningUnitTests)
            {
                var builder = new EntityConnectionStringBuilder(ConfigurationManager.ConnectionStrings["FBEntities"].ConnectionString);
                var providerConnectionStringBuilder = new FirebirdSql.Data.FirebirdClient.FbConnectionStringBuilder(builder.ProviderConnectionString);

                if (!string.IsNullOrEmpty(DBInitialCatalog))
                {
                    providerConnectionStringBuilder.Database = DBInitialCatalog;
                }

                if (!string.IsNullOrEmpty(DBDataSource))
                {
                    providerConnectionStringBuilder.DataSource = DBDataSource;
                }

                if (!string.IsNullOrEmpty(DBUserID))
                {
                    providerConnectionStringBuilder.UserID = DBUserID;
                }

                if (!String.IsNullOrEmpty(DBPassword))
                {
                    providerConnectionStringBuilder.Password = DBPassword;
                }

                if (DBPort != -1)
                {
                    providerConnectionStringBuilder.Port = DBPort;
                }
                entityBuilder.Database.Connection.ConnectionString = providerConnectionStringBuilder.ConnectionString;
            }
            return entityBuilder;
        }

        /// <summary>
        /// Looks up the SystemId Identifier for the parameter Agent
        /// </summary>
        public static long GetAgentId(string agent)
        {
            // Agents are users, so agent names follow the same lookup and the same 0 result.
            return UnitTestAware.GetUserId(agent);
        }

        /// <summary>
        /// Looks up the SystemId Identifier for the parameter Line
        /// </summary>
        public static long GetLineId(string line)
        {
            using (FBEntities entities = UnitTestAware.FBEntities())
            {
                try
                {
                    // Matching ignores case. Single throws when no row or more than one row
                    // matches, so 0 means "not found or ambiguous", and it also covers any other
                    // failure in the query.
                    return entities.LINE_GROUP.Where(x => x.DESCRIPTION.ToLower() == line.ToLower()).Select(x => x.LINE_GROUP_ID).Single();
                }
                catch
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Looks up the SystemId Identifier for the parameter Queue
        /// </summary>
        public static long GetQueueId(string queue)
        {
            using (FBEntities entities = UnitTestAware.FBEntities())
            {
                try
                {
                    return entities.QUEUE.Where(x => x.DESCRIPTION.ToLower() == queue.ToLower()).Select(x => x.QUEUE_ID).Single();
                }
                catch
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Looks up the SystemId Identifier for the parameter Server
        /// </summary>
        public static long GetServerId(string server)
        {
            using (FBEntities entities = UnitTestAware.FBEntities())
            {
                try
                {
                    return entities.FENSATIX_SERVER.Where(x => x.NAME.ToLower() == server.ToLower()).Select(x => x.FENSATIX_SERVER_ID).Single();
                }
                catch
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Looks up the SystemId Identifier for the parameter description
        /// </summary>
        public static long GetReportTypeId(string description)
        {
            using (FBEntities entities = UnitTestAware.FBEntities())
            {
                try
                {
                    return entities.REPORT_TYPE.Where(x => x.DESCRIPTION.ToLower() == description.ToLower()).Select(x => x.REPORT_TYPE_ID).Single();
                }
                catch
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Looks up the SystemId Identifier for the parameter User
        /// </summary>
        public static long GetUserId(string user)
        {
            using (FBEntities entities = UnitTestAware.FBEntities())
            {
                try
                {
                    return entities.FENSATIX_USER
                                   .Where(x => x.USER_NAME.ToLower() == user.ToLower())
                                   .Select(x => x.FENSATIX_USER_ID)
                                   .Single(); ;
                }
                catch
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Set the current UTC DateTime we will report as .   All subsequent calls 
        /// to UtcNow subsequently will return this time, until explictly over-ridden.
        /// </summary>
        public static void SetNow(DateTimeOffset dtoNow)
        {
            // The offset is folded into UTC before it is stored. For example, 10:00 +02:00 is
            // stored as 08:00 UTC.
            utcTestTime = (DateTime)dtoNow.UtcDateTime;
        }
        /// <summary>
        ///  Set the current timezone that we will return the time as. All subsequent calls 
        /// to the methods that rely on timezone will treat the input as in the given time zone.
        /// </summary>
        public static void SetTimeZone(string windowsTimeZoneString)
        {
            unitTestTimeZone = windowsTimeZoneString;
        }
        /// <summary>
        /// Override which Db we use for unit testing
        /// </summary>
        public static void SetUnitTestOverrides(string DBDataSource = "", int DBPort = -1, string DBInitialCatalog = "", string DBUserID = "", string DBPassword = "")
        {
            // All five fields are replaced on every call, so an argument left out resets that
            // setting to its default rather than keeping an earlier value.
            UnitTestAware.DBDataSource = DBDataSource;
            UnitTestAware.DBPort = DBPort;
            UnitTestAware.DBPassword = DBPassword;
            UnitTestAware.DBInitialCatalog = DBInitialCatalog;
            UnitTestAware.DBUserID = DBUserID;

            // Test mode is on when any override differs from its default, so a port of 0 alone
            // switches it on. Calling with no arguments switches back to the configured database
            // and the real restore-mode calls.
            runningUnitTests = (!String.IsNullOrEmpty(UnitTestAware.DBDataSource) ||
                                 (UnitTestAware.DBPort != -1) ||
                                 !String.IsNullOrEmpty(UnitTestAware.DBInitialCatalog) ||
                                 !String.IsNullOrEmpty(UnitTestAware.DBUserID) ||
                                 !String.IsNullOrEmpty(UnitTestAware.DBPassword));
        }

        /// <summary>
        /// Retrieve the current timezone that we will return the time as. All subsequent calls 
        /// to the methods that rely on timezone will treat the input as in the given time zone.
        /// </summary>
        public static string UserIANATimeZone(long userId)
        {         
            // Only the empty string selects the real lookup, so a null time zone counts as a set
            // test zone.
            if (unitTestTimeZone == string.Empty)
            {
                return TimeZoneHelper.UserIANATimeZone(userId);
            }
            else
            {
                string result;
                using (FBEntities entities = FBEntities())
                {
                    // In test mode the Windows zone id is mapped to its IANA name through
                    // LOCAL_TIME, and userId is not used. FirstOrDefault returns null when no row
                    // has that Windows id.
                    result = entities.LOCAL_TIME.Where(x => x.WINDOWS_ID == unitTestTimeZone).Select(x => x.IANA_KENDO).FirstOrDefault();
                }

                return result;
            }
        }

        /// <summary>
        /// Retrieve the current timezone that we will return the time as. All subsequent calls 
        /// to the methods that rely on timezone will treat the input as in the given time zone.
        /// </summary>
        public static string UserTimeZone(long userId)
        {
            if (unitTestTimeZone == string.Empty)
            {
                return TimeZoneHelper.UserTimeZone(userId);
            }
            else
            {
                // This returns the Windows id exactly as it was given to SetTimeZone, while
                // UserIANATimeZone maps it first.
                return unitTestTimeZone;
            }
        }

        /// <summary>
        /// Helper to determine if we are using a test date down below
        /// </summary>
        private static bool useTestTime
        {
            get
            {
                // The test clock counts as set only when utcTestTime differs from
                // default(DateTime), so freezing the clock at exactly DateTime.MinValue cannot be
                // told apart from having no test time.
                return utcTestTime != default(DateTime);
            }
        }

        /// <summary>
        /// "" and -1 mean "no override" and must match the parameter defaults of
        /// SetUnitTestOverrides, or test mode would be detected wrongly.
        /// </summary>
        private static string DBDataSource = "", DBInitialCatalog = "", DBPassword = "", DBUserID = "";
        private static int DBPort = -1;
        private static string unitTestTimeZone = string.Empty;
        private static bool runningUnitTests = false;
        private static DateTime utcTestTime = default(DateTime);
    }
}
