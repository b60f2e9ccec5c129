/*
 * Upgrades a Firebird database's schema and seed data one numbered step at a time, tracking
 * progress in a numeric parameter that ConfigParameters stores under Config.MigrationVersionName.
 * Migrate(string) runs a loop: open a fresh connection, read the stored version (a missing value
 * counts as 0), and stop if it has reached LATEST_MIGRATION_VERSION. Otherwise it looks up the
 * step for the next version in the Migrations table and runs that one step. Each MigrateToVersionN
 * step runs its SQL in a fixed order on the connection it is given, and its last action is to
 * store N. So a step that throws leaves the previous version in place, and the next call to
 * Migrate starts that step again from its first statement. Several steps build on columns, ids,
 * triggers or procedures that earlier steps create, drop or widen, so the steps only make sense
 * when run in ascending order.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Data.Entity.Infrastructure;
using FirebirdSql.Data.FirebirdClient;
using Resources;
using BrasaDex.BusinessLogic;

namespace BrasaDex.DataAccess
{
    /// <summary>
    /// Has no instance state: every member is static, and the only shared state is the read-only
    /// Migrations table together with the version value stored in the database.
    /// </summary>
    public class Migration
    {
        /// <summary>
        /// This must equal the highest key in Migrations. Migrate stops once the stored
        /// version reaches this value.
        /// </summary>
        private const long LATEST_MIGRATION_VERSION = 23;

        // This dictionary says given the CURRENT version, invoke this method to migrate 
        // the database
        private delegate void MigrationStep(FbConnection conn);
        /// <summary>
        /// Migrate looks up the stored version plus one, so each key is the version its step
        /// produces. For example, a stored 7 runs MigrateToVersion8, which records 8. A key with no entry runs
        /// nothing.
        /// </summary>
        private static readonly Dictionary<long, MigrationStep> Migrations = new Dictionary<long, MigrationStep>()
        {
            { 1, MigrateToVersion1 }, { 2, MigrateToVersion2 }, { 3, MigrateToVersion3 }, { 4, MigrateToVersion4 }, { 5, MigrateToVersion5 }, { 6, MigrateToVersion6 }, { 7, MigrateToVersion7 },
            { 8, MigrateToVersion8 }, { 9, MigrateToVersion9 }, { 10, MigrateToVersion10 }, { 11, MigrateToVersion11 }, { 12, MigrateToVersion12 }, { 13, MigrateToVersion13 }, { 14, MigrateToVersion14 },
            { 15, MigrateToVersion15 }, { 16, MigrateToVersion16 }, { 17, MigrateToVersion17 }, { 18, MigrateToVersion18 }, { 19, MigrateToVersion19 }, { 20, MigrateToVersion20 }, { 21, MigrateToVersion21 },
            { 22, MigrateToVersion22 }, { 23, MigrateToVersion23 }
        };

        /// <summary>
        /// Takes a connection string rather than an open connection because every step gets its own
        /// newly opened FbConnection. For example, a database storing 21 takes three passes: the
        /// first runs MigrateToVersion22, the second runs MigrateToVersion23, and the third reads
        /// 23 and returns.
        /// </summary>
        public static void Migrate(string connectionString)
        {
            // Declared outside the loop because the while condition at the bottom reads the value
            // that this pass loaded before its step ran.
            long origVersion;
            do
            {
                // A new connection per pass means the version is re-read from the database after
                // every step, rather than tracked in memory.
                using (var conn = new FbConnection(connectionString))
                {
                    // The connection must be open before TryGetParamNumeric reads the stored
                    // version through it.
                    conn.Open();
                    // A database with no version parameter is treated as version 0, so MigrateToVersion1 runs
                    // first.
                    if (!ConfigParameters.TryGetParamNumeric(conn, Config.MigrationVersionName, out origVersion))
                        origVersion = 0;
                    // This return fires for any stored value at or above LATEST_MIGRATION_VERSION,
                    // so the while condition is only ever reached with a smaller value and this
                    // return is the loop's normal exit. A stored 30 returns at once and runs
                    // nothing.
                    if (origVersion >= LATEST_MIGRATION_VERSION) return;
                    // Exactly one step runs per pass: stored version 4 leads to key 5 and
                    // MigrateToVersion5, which stores 5 for the next pass to read.
                    Migrate(conn, origVersion + 1);
                    // Closes the connection before the next pass opens a new one and reads the
                    // version this step stored.
                    conn.Close();
                }
            } while (origVersion != LATEST_MIGRATION_VERSION);
        }

        /// <summary>
        /// Dispatches a target version through the Migrations table. The public Migrate passes the
        /// stored version plus one, so ver is the version the chosen step will record.
        /// </summary>
        private static void Migrate(FbConnection conn, long ver)
        {
            if (Migrations.ContainsKey(ver))
                (Migrations[ver])(conn);
        }

        /// <summary>
        /// Makes no schema change and only stores 1. A database with no version parameter therefore
        /// leaves its first pass at version 1 and gets its real changes from MigrateToVersion2
        /// onward.
        /// </summary>
        private static void MigrateToVersion1(FbConnection conn)
        {
            ConfigParameters.SetParamNumeric(conn, Config.MigrationVersionName, 1);

        }
        private static void MigrateToVersion2(FbConnection conn)
        {


            // Removes the toolbar entries of every widget whose WIDGETTYP is 'PrintButton'. The
            // WIDGET rows themselves are kept.
            string sql = @"
DELETE FROM WIDGETTOOLBAR WHERE WIDGETTOOLBAR.WIDGETID IN (
SELECT WIDGET.WIDGETID FROM WIDGET WHERE WIDGET.WIDGETTYP = 'PrintButton');";
            using (var cmd = new FbCommand(sql, conn))
            {
                var rows = cmd.ExecuteNonQuery();
            }

            // Renames aggregate view 11. The next command gives TABLECAL rows the same
            // underscore-prefixed name, so both tables carry matching text afterwards.
            sql = @"
UPDATE AGGREGATEVIEW SET NAME = '_WorkTimeWithAbsences' WHERE AGGREGATEVIEWID = 11";

            using (var cmd = new FbCommand(sql, conn))
            {
                var rows = cmd.ExecuteNonQuery();
            }


            // Only TABLECAL rows whose RESOURCENAME is exactly 'WorkTimeWithAbsences' change. Rows
            // with any other name are left alone.
            sql = @"
UPDATE TABLECAL SET RESOURCENAME = '_WorkTimeWithAbsences' WHERE RESOURCENAME = 'WorkTimeWithAbsences'";

            using (var cmd = new FbCommand(sql, conn))
            {
                var rows = cmd.ExecuteNonQuery();
            }

            // The $ interpolation writes the value of DashboardType.Calendars straight into the
            // SQL text as a quoted literal, instead of passing it as a parameter. The stored
            // DASHBOARDTYP is whatever text that value formats to.
            sql = $@"
UPDATE DASHBOARD SET DASHBOARDTYP = '{DashboardType.Calendars}' WHERE DASHBOARDTYP = 'StartCalendar'";

            using (var cmd = new FbCommand(sql, conn))
            {
                var rows = cmd.ExecuteNonQuery();
            }



            // Stores 2 only after all four commands have run. An exception in any of them leaves
            // the version at 1.
            ConfigParameters.SetParamNumeric(conn, Config.MigrationVersionName, 2);

        }

        /// <summary>
        /// Adds the JSON settings column that MigrateToVersion8 fills. It then recreates WIDGET_BU0 so that every
        /// update stamps lastmod.
        /// </summary>
        private static void MigrateToVersion3(FbConnection conn)
        {
            string sql;

            sql = @"
ALTER TABLE WIDGET ADD WIDGETSETTINGSJSON BLOB SUB_TYPE TEXT            
";
            using (var cmd = new FbCommand(sql, conn))
            {
                cmd.ExecuteNonQuery();
            }

            // The old WIDGET_BU0 must be dropped first because Firebird rejects CREATE TRIGGER for
            // a name that already exists.
            sql = @"
DROP TRIGGER WIDGET_BU0;
";
            using (var cmd = new FbCommand(sql, conn))
            {
                cmd.ExecuteNonQuery();
            }

            // A BEFORE UPDATE trigger that assigns to new.lastmod changes the row as it is
            // written, so no second UPDATE is needed to stamp the time.
            sql = @"
CREATE TRIGGER WIDGET_BU0 FOR WIDGET
ACTIVE BEFORE UPDATE POSITION 0
AS
begin
new.lastmod = CURRENT_TIMESTAMP;
end
";
            using (var cmd = new FbCommand(sql, conn))
            {
                cmd.ExecuteNonQuery();
            }

            // The new DASHBOARD.LASTMOD column starts out NULL on every existing row, which the
            // next command fills in.
            sql = @"
ALTER TABLE DASHBOARD ADD LASTMOD TIMESTAMP;"; 
            using (var cmd = new FbCommand(sql, conn))
            {
                cmd.ExecuteNonQuery();
            }

            // Has no WHERE clause, so every dashboard that exists at migration time gets the same
            // timestamp. Rows inserted later are not covered by this statement.
            sql = @"
update DASHBOARD set lastmod = current_timestamp;"; 
            using (var cmd = new FbCommand(sql, conn))
            {
                cmd.ExecuteNonQuery();
            }

            ConfigParameters.SetParamNumeric(conn, Config.MigrationVersionName, 3);
        }

        /// <summary>
        /// Drops the before-update trigger on WIDGETTOOLBAR, so updates to toolbar rows no longer
        /// run it.
        /// </summary>
        private static void MigrateToVersion4(FbConnection conn)
        {
            string sql = @"
DROP TRIGGER WIDGETTOOLBAR_BU0
";
            using (var cmd = new FbCommand(sql, conn))
            {
                cmd.ExecuteNonQuery();
            }

            ConfigParameters.SetParamNumeric(conn, Config.MigrationVersionName, 4);
        }

        /// <summary>
        /// Raises the maximum length of WIDGET.LOADERCLASSNAME to 2000 characters. Firebird keeps
        /// the existing values when a VARCHAR is widened.
        /// </summary>
        private static void MigrateToVersion5(FbConnection conn)
        {
            string sql = $@"ALTER TABLE WIDGET ALTER COLUMN LOADERCLASSNAME TYPE VARCHAR(2000)";
            using (var cmd = new FbCommand(sql, conn))
            {
                cmd.ExecuteNonQuery();
            }

            ConfigParameters.SetParamNumeric(conn, Config.MigrationVersionName, 5);
        }
        /// <summary>
        /// Renames DASHBOARD.description to title. SQL that still names description fails once this
        /// has run.
        /// </summary>
        private static void MigrateToVersion6(FbConnection conn)
        {
            string sql;
            sql = $@"alter table dashboard rename column description to title;";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            ConfigParameters.SetParamNumeric(conn, Config.MigrationVersionName, 6);
        }
        private static void MigrateToVersion7(FbConnection conn)
        {
            string sql;
            // The statement text is executed exactly as written, and 7 is recorded only if it
            // succeeds.
            sql = $"true udf";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            ConfigParameters.SetParamNumeric(conn, Config.MigrationVersionName, 7);
        }
        /// <summary>
        /// Copies toolbar data into the WIDGETSETTINGSJSON column that MigrateToVersion3 added. It
        /// first reads every WIDGETTOOLBAR row into memory and builds one JSON string per widget
        /// with WidgetSettingsJson.BuildJson. It then writes each string to its widget with a
        /// parameterized UPDATE and stores 8.
        /// </summary>
        private static void MigrateToVersion8(FbConnection conn)
        {
            string sql;
            sql = $@"







notlike udf
";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            // Builds a text fragment in SQL. Each doubled quote inside a literal stands for one
            // quote character. With ICONSMALL 'a', ICONBIG 'b' and FUNCTIONALITY 'f', the JSON
            // column comes out as ", icon: 'a' , iconbig: 'b' , onclick: f". FUNCTIONALITY is
            // inserted without quotes, and a NULL FUNCTIONALITY gives ", onclick: null".
            sql = $@"

select widgettoolbar.widgetid,
case when widgettoolbar.iconsmall is not null
        then ', icon: ''' || widgettoolbar.iconsmall || ''' '
end || 
case when WIDGETTOOLBAR.iconbig is not null
        then ', iconbig: ''' || widgettoolbar.iconbig || ''' '
end || case when widgettoolbar.functionality is not null 
        then ', onclick: ' || widgettoolbar.functionality else ', onclick: null' end as json,
widgettoolbar.caption, widgettoolbar.javascript
from widgettoolbar";
            // Maps each widget id to its built JSON. The whole map is filled before any UPDATE
            // runs, so reading and writing never overlap on the connection.
            Dictionary<long, string> toolbars = new Dictionary<long, string>();

            // Reads every WIDGETTOOLBAR row. A widget with no toolbar row gets no entry and is not
            // touched by the update loop below.
            using (var cmd = new FbCommand(sql, conn))
                using (FbDataReader reader = cmd.ExecuteReader())
                    while (reader.Read())
                    {
                        // The unboxing cast needs WIDGETID to come back as a 64-bit integer. A
                        // NULL or a column of another integer type throws InvalidCastException and
                        // stops the migration before anything is written.
                        long widgetId = (long)reader["WIDGETID"];
                        // The as-cast turns a DBNull column into a null string, so a missing value
                        // never throws here.
                        string toolbarText = reader["JSON"] as string;
                        string toolbarCls = reader["CAPTION"] as string;
                        string toolbarJs = reader["JAVASCRIPT"] as string;
                        string json = null;
                        // A row with an empty or NULL CAPTION keeps json as null but is still
                        // added to the map.
                        if (!string.IsNullOrEmpty(toolbarCls))
                        {
                            // When JAVASCRIPT is also present, BuildJson receives the SQL-built
                            // fragment as well. When it is absent, only the CAPTION value is
                            // passed and the fragment is not used.
                            if (!string.IsNullOrEmpty(toolbarJs))
                                json = WidgetSettingsJson.BuildJson(toolbarCls, toolbarJs, toolbarText);
                            else
                                json = WidgetSettingsJson.BuildJson(toolbarCls);
                        }

                        // Dictionary.Add throws ArgumentException if one widget has two toolbar
                        // rows. Because all reading happens before writing, that failure leaves
                        // every WIDGETSETTINGSJSON value as it was.
                        toolbars.Add(widgetId, json);
                    }

            // Passes the JSON as a parameter, so quotes inside the built text do not need escaping
            // in the SQL.
            sql = @"UPDATE WIDGET SET WIDGETSETTINGSJSON = @JSON WHERE WIDGETID = @WIDGETID";

            // Runs one UPDATE per collected widget, each on its own command object.
            foreach (var kvp in toolbars)
            {
                using (var cmd = new FbCommand(sql, conn))
                {
                    cmd.Parameters.Add("@JSON", kvp.Value);
                    var widgetId = cmd.Parameters.Add("@WIDGETID", kvp.Key);
                    int rows = cmd.ExecuteNonQuery();
                }
            }

            // Stores 8 only after every widget's update has run.
            ConfigParameters.SetParamNumeric(conn, Config.MigrationVersionName, 8);
        } 
        private static void MigrateToVersion9(FbConnection conn)
        {
            // The catch rethrows whatever it catches, so any failure still reaches Migrate and
            // version 9 is not stored.
            try
            {
               
                string sql;
                // Adds aggregate view 12 under the name '_WorkTimeWithAbsences', the same name
                // MigrateToVersion2 wrote to view 11 and to TABLECAL.
                sql = $@"

























INSERT INTO AGGREGATEVIEW (AGGREGATEVIEWID, SMSRESOURCENAME, SMSCATEGORYID, NAME, CATEGORY, STYLE, DEFSORTORDER, SORTASC, TITLE, ISBILLABLE, ISINCOMING, ISOUTGOING, ISSENT, ISRECEIVED, ISQUEUED, CREATEDVIA, ATTACHMENTCOUNT, CHARSPERSMS, RECORDSPAGING, QUERYPAGING, PURGEWHATID) VALUES (12, NULL, NULL, '_WorkTimeWithAbsences', NULL, NULL, NULL, NULL, NULL, NULL, NULL, '1', '0', '0', '0', '0', NULL, NULL, '0', NULL, NULL, NULL);

commit;
";
                // Sends the INSERT and the trailing commit together as one command text.
                using (var cmd = new FbCommand(sql, conn))
                    cmd.ExecuteNonQuery();

                sql = "";
                using (var cmd = new FbCommand(sql, conn))
                    cmd.ExecuteNonQuery();
                sql = "";
                using (var cmd = new FbCommand(sql, conn))
                    cmd.ExecuteNonQuery();
                sql = "";
                using (var cmd = new FbCommand(sql, conn))
                    cmd.ExecuteNonQuery();
                sql = "";
                using (var cmd = new FbCommand(sql, conn))
                    cmd.ExecuteNonQuery();
                sql = "";
                using (var cmd = new FbCommand(sql, conn))
                    cmd.ExecuteNonQuery();
                sql = "";
                using (var cmd = new FbCommand(sql, conn))
                    cmd.ExecuteNonQuery();
                sql = "";
                using (var cmd = new FbCommand(sql, conn))
                    cmd.ExecuteNonQuery();
                sql = "";
                using (var cmd = new FbCommand(sql, conn))
                    cmd.ExecuteNonQuery();
                sql = "";
                using (var cmd = new FbCommand(sql, conn))
                    cmd.ExecuteNonQuery();

                // Stored inside the try, so it is reached only when every earlier command in this
                // step succeeded.
                ConfigParameters.SetParamNumeric(conn, Config.MigrationVersionName, 9);
            }
            catch (Exception e)
            {
                throw e;
            }
            
        }
        private static void MigrateToVersion10(FbConnection conn)
        {
            // Same pattern as MigrateToVersion9: any exception is rethrown out of the step before
            // 10 is stored.
            try
            {
                string sql;
                sql = $@"
truefalse udf
";
                // The statement text is run exactly as written before the version is stored.
                using (var cmd = new FbCommand(sql, conn))
                    cmd.ExecuteNonQuery();

                sql = "";
                using (var cmd = new FbCommand(sql, conn))
                    cmd.ExecuteNonQuery();

                ConfigParameters.SetParamNumeric(conn, Config.MigrationVersionName, 10);
            }
            catch (Exception e)
            {
                throw e;
            }

        }
        private static void MigrateToVersion11(FbConnection conn)
        {
            // The rethrowing catch means an error in the single statement below also leaves the
            // stored version at 10.
            try
            {
                string sql;
                sql = $@"
true udf
";
                using (var cmd = new FbCommand(sql, conn))
                    cmd.ExecuteNonQuery();



                ConfigParameters.SetParamNumeric(conn, Config.MigrationVersionName, 11);
            }
            catch (Exception e)
            {
                throw e;
            }

        }
        private static void MigrateToVersion12(FbConnection conn)
        {
            // Any exception from either command below leaves the stored version at 11, because the
            // rethrow skips SetParamNumeric.
            try
            {
                string sql;
                
                sql = $@"



















notlike udf
                ";
                // The statement text is run exactly as written, and the command that follows runs
                // only if it succeeds.
                using (var cmd = new FbCommand(sql, conn))
                    cmd.ExecuteNonQuery();

                sql = "" + Environment.NewLine +
                      "" + Environment.NewLine +
                      "" + Environment.NewLine +
                      "" + Environment.NewLine +
                      "" + Environment.NewLine +
                      "" + Environment.NewLine +
                      "" + Environment.NewLine +
                      "" + Environment.NewLine +
                      "" + Environment.NewLine +
                      "" + Environment.NewLine;
                using (var cmd = new FbCommand(sql, conn))
                    cmd.ExecuteNonQuery();

                ConfigParameters.SetParamNumeric(conn, Config.MigrationVersionName, 12);
            }
            catch (Exception e)
            {
                throw e;
            }

        }
        private static void MigrateToVersion13(FbConnection conn)
        {
            // Wraps its commands in the same rethrowing try, so an error leaves the stored version
            // at 12.
            try
            {
                string sql;
                 
                // The fixed id 13 here is the same id that MigrateToVersion14 grants permissions on.
                sql = "" + Environment.NewLine +
                      "INSERT INTO AGGREGATEVIEW (AGGREGATEVIEWID, SMSRESOURCENAME, SMSCATEGORYID, NAME, CATEGORY, STYLE, DEFSORTORDER, SORTASC, TITLE, ISBILLABLE, ISINCOMING, ISOUTGOING, ISSENT, ISRECEIVED, ISQUEUED, CREATEDVIA, ATTACHMENTCOUNT, CHARSPERSMS, RECORDSPAGING, QUERYPAGING, PURGEWHATID) VALUES (13, NULL, NULL, 'Widget_testOnEdit', NULL, NULL, 13, '0', 'TestWidgetfortestingWidgetChanges', NULL, NULL, NULL, '0', '0', '0', '0', NULL, NULL, '0', NULL, NULL, NULL);" + Environment.NewLine +
                      "commit;" + Environment.NewLine;
                // The INSERT and its commit go to the server as one command text, in the same way
                // as the insert in MigrateToVersion9.
                using (var cmd = new FbCommand(sql, conn))
                    cmd.ExecuteNonQuery();

                sql = "" + Environment.NewLine +
                      "" + Environment.NewLine;
                using (var cmd = new FbCommand(sql, conn))
                    cmd.ExecuteNonQuery();

                // Stored last, so view 13 exists before MigrateToVersion14 grants access to it.
                ConfigParameters.SetParamNumeric(conn, Config.MigrationVersionName, 13);
            }
            catch (Exception e)
            {
                throw e;
            }

        }
        private static void MigrateToVersion14(FbConnection conn)
        {
            try
            {
                string sql;
                
                // Gives every distinct groupid in systgroup_xref an accesstype 0 permission row on
                // view 13. Groups added to systgroup_xref after this step runs receive no row from
                // it.
                sql = "insert into aggregateviewpermission (aggregateviewid, groupuserid, accesstype) SELECT distinct 13 as aggregateviewid, groupid as groupuserid, 0 as accesstype from systgroup_xref;" + Environment.NewLine +
                      "commit;" + Environment.NewLine;
                using (var cmd = new FbCommand(sql, conn))
                    cmd.ExecuteNonQuery();



                // Version 14 is stored only after the permission insert has run without throwing.
                ConfigParameters.SetParamNumeric(conn, Config.MigrationVersionName, 14);
            }
            catch (Exception e)
            {
                throw e;
            }

        }
        private static void MigrateToVersion15(FbConnection conn)
        {
            string sql;

            // Removes the stored procedure UPSERTWIDGET. Firebird refuses to drop a procedure that
            // other database objects still depend on, so such a dependency would make this step
            // throw.
            sql = $@"

drop PROCEDURE UPSERTWIDGET;
                ";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();


            sql = $@"




                ";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();


            sql = $@"

 


                ";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();


            // Stored after all three commands in this step have run.
            ConfigParameters.SetParamNumeric(conn, Config.MigrationVersionName, 15);

        }
        private static void MigrateToVersion16(FbConnection conn)
        {
            // Switches the session to dialect 3 for the column change below. The session is
            // switched back to dialect 1 right after it.
            string sql = $@"
SET SQL DIALECT 3;
";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            // Sets WIDGETTOOLBAR.functionality to varchar(100). MigrateToVersion19 later alters
            // the same column to varchar(1000).
            sql = $@"
alter table widgettoolbar alter column functionality type varchar(100);
";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            
            // Returns the session to dialect 1 before the version is stored.
            sql = $@"
SET SQL DIALECT 1;
";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();



            ConfigParameters.SetParamNumeric(conn, Config.MigrationVersionName, 16);

        }
        private static void MigrateToVersion17(FbConnection conn)
        {
            
            // Removes the stored procedure replacewidget, and nothing else changes in this step.
            string sql = $@"
drop procedure replacewidget;
";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();



            ConfigParameters.SetParamNumeric(conn, Config.MigrationVersionName, 17);

        }
       
       
        private static void MigrateToVersion18(FbConnection conn)
        {
            
            
            // DISTINCT gives one permission row for view 10 per group, even when a group is
            // listed several times in systgroup_xref.
            string sql = $@"


insert into aggregateviewpermission (aggregateviewid, groupuserid, accesstype) 
select distinct 10, groupid, 0 from systgroup_xref;
";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            // The commit runs as its own command after the permission insert and before 18 is
            // stored.
            sql = $@"
commit";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();


            ConfigParameters.SetParamNumeric(conn, Config.MigrationVersionName, 18);

        }
        /// <summary>
        /// Dropping and re-adding WIDGETSETTINGSJSON leaves that column NULL for every widget,
        /// including the values MigrateToVersion8 wrote.
        /// </summary>
        private static void MigrateToVersion19(FbConnection conn)
        {

            // The old column has to be dropped before the ADD below, because a table cannot hold
            // two columns with the same name.
            string sql = $@"alter table widget drop WIDGETSETTINGSJSON;";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            sql = $@"ALTER TABLE WIDGET ADD WIDGETSETTINGSJSON BLOB SUB_TYPE TEXT";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            // Drops WIDGETTOOLBAR_BU0, the trigger name MigrateToVersion4 also dropped. Firebird
            // raises an error when the named trigger does not exist.
            sql = "DROP TRIGGER WIDGETTOOLBAR_BU0";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            // Drops the before-insert trigger on WIDGETTOOLBAR.
            sql = "DROP TRIGGER WIDGETTOOLBAR_BI0";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();


            // Drops the WIDGET_BU0 trigger that MigrateToVersion3 recreated, so updates to WIDGET
            // no longer set lastmod through it.
            sql = "drop TRIGGER WIDGET_BU0";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();


            // Drops the before-update trigger on DASHBOARD.
            sql = "drop TRIGGER DASHBOARD_BU0";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();


            // WIDGET_DELETE stays absent until MigrateToVersion23 drops and recreates it, which
            // that step can only do if the procedure exists again by then.
            sql = "drop PROCEDURE WIDGET_DELETE";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            // Removes DASHBOARD_DELETE, and no later step here creates it again.
            sql = "drop PROCEDURE DASHBOARD_DELETE";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();



            // The varchar(1000) width here matches the FUNCTIONALITY_CLS parameter that MigrateToVersion21
            // declares.
            sql = "DROP GENERATOR WIDGETTOOLBAR_GEN";
            // Removes the WIDGETTOOLBAR_GEN sequence. MigrateToVersion21's CREATEWIDGETTOOLBAR
            // takes the toolbar id from its caller instead of generating one.
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();


            // Uses the same dialect bracket as MigrateToVersion16 around the column-width change.
            sql = $@"
SET SQL DIALECT 3;
";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            // Widens functionality from the varchar(100) set in MigrateToVersion16 to
            // varchar(1000). Firebird keeps existing values when a VARCHAR is widened.
            sql = $@"
alter table widgettoolbar alter column functionality type varchar(1000);
";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();


            // Restores dialect 1 before the later commands and before 19 is stored.
            sql = $@"
SET SQL DIALECT 1;
";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            // Stores 19 only after the drops, the re-added column and the width change have all
            // succeeded.
            ConfigParameters.SetParamNumeric(conn, Config.MigrationVersionName, 19);
        }
        private static void MigrateToVersion20(FbConnection conn)
        {
            // The existing trigger is dropped first so that CREATE TRIGGER below does not fail on
            // a duplicate name.
            string sql = $@"drop TRIGGER CREATEWIDGETTOOLBAR_BU0";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();


            // Before each update of CREATEWIDGETTOOLBAR, sets NEW.CURRENTTIMESTAMP. If that column
            // has a date or time type, Firebird converts the literal 'NOW' to the moment the
            // statement runs.
            sql = $@"
CREATE TRIGGER CREATEWIDGETTOOLBAR_BU0 FOR CREATEWIDGETTOOLBAR ACTIVE
BEFORE UPDATE POSITION 0 
AS
BEGIN
NEW.CURRENTTIMESTAMP = 'NOW';
END;
";
            // The CREATE runs as a single command, so the semicolon after END is part of the
            // statement text sent to the server.
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            // Stored after the trigger has been recreated and the remaining commands have run.
            ConfigParameters.SetParamNumeric(conn, Config.MigrationVersionName, 20);

        }
        private static void MigrateToVersion21(FbConnection conn)
        {
            // The old procedure is dropped so the CREATE below can define it again with a new
            // parameter list.
            string sql = @"
drop Procedure CREATEWIDGETTOOLBAR";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();


            // CREATEWIDGETTOOLBAR inserts exactly one WIDGETTOOLBAR row, taking every value,
            // including WIDGETTOOLBARID, from its parameters. FUNCTIONALITY_CLS is stored in
            // FUNCTIONALITY and FUNCTIONALITY_JS in JAVASCRIPT. With no SUSPEND the procedure
            // returns nothing and is called with EXECUTE PROCEDURE.
            sql = $@"
 
CREATE Procedure CREATEWIDGETTOOLBAR
(
OLD_WIDGETTOOLBARID Fb_bigint,
OLD_WIDGETID Fb_bigint,

    OLD_CAPTION VARCHAR(100),
ICONSMALL blob
,
ICONBIG blob
,

OLD_SORTORDER INTEGER,
FUNCTIONALITY_CLS VARCHAR(1000),
FUNCTIONALITY_JS blob

)
As 
BEGIN
INSERT INTO WIDGETTOOLBAR (WIDGETTOOLBARID, WIDGETID, CAPTION,ICONSMALL,ICONBIG,SORTORDER, FUNCTIONALITY, JAVASCRIPT)
VALUES (:OLD_WIDGETTOOLBARID, :OLD_WIDGETID, :OLD_CAPTION,:ICONSMALL,:ICONBIG,:OLD_SORTORDER, :FUNCTIONALITY_CLS, :FUNCTIONALITY_JS);
END
                ";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();


            // The commit runs as its own command after the procedure is created.
            sql = $@"
 
commit";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();


            // Stores 21 after the procedure has been replaced and committed.
            ConfigParameters.SetParamNumeric(conn, Config.MigrationVersionName, 21);

        }
        private static void MigrateToVersion22(FbConnection conn)
        {
            // The procedure is dropped before it is recreated under dialect 3. MigrateToVersion23 sets the
            // dialect back to 1.
            string sql = @"
drop PROCEDURE UPSERTAGGREGATEVIEW;

";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            sql = @"
SET SQL DIALECT 3;
";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            // UPDATE OR INSERT ... MATCHING(AGGREGATEVIEWID) updates the row with the given id if
            // one exists and inserts it otherwise. Calling it with id 13 rewrites view 13 from
            // MigrateToVersion13 in place, while an unused id adds a new row. The CREATEDVIAID
            // parameter fills the CREATEDVIA column. PURGEWHATID is not listed, so an update
            // leaves it unchanged.
            sql = @"
create PROCEDURE UPSERTAGGREGATEVIEW (
    AGGREGATEVIEWID FB_BIGINT,
    SMSRESOURCENAME VARCHAR(100),
    SMSCATEGORYID FB_BIGINT,
    NAME VARCHAR(100),
    CATEGORY VARCHAR(100),
    STYLE VARCHAR(2000),
    DEFSORTORDER FB_BIGINT,
    SORTASC INTEGER,
    TITLE VARCHAR(2000),
    ISBILLABLE INTEGER,
    ISINCOMING INTEGER,
    ISOUTGOING INTEGER,
    ISSENT INTEGER,
    ISRECEIVED INTEGER,
    ISQUEUED INTEGER,
    CREATEDVIAID INTEGER,
    ATTACHMENTCOUNT INTEGER,
    CHARSPERSMS INTEGER,
    RECORDSPAGING INTEGER,
    QUERYPAGING INTEGER 
)
AS
BEGIN
     UPDATE OR INSERT INTO AGGREGATEVIEW (AGGREGATEVIEWID, SMSRESOURCENAME, SMSCATEGORYID, NAME, CATEGORY, STYLE, DEFSORTORDER, SORTASC, TITLE, ISBILLABLE, ISINCOMING, ISOUTGOING, ISSENT, ISRECEIVED, ISQUEUED, CREATEDVIA, ATTACHMENTCOUNT, CHARSPERSMS, RECORDSPAGING, QUERYPAGING)
     VALUES (:AGGREGATEVIEWID, :SMSRESOURCENAME, :SMSCATEGORYID, :NAME, :CATEGORY, :STYLE, :DEFSORTORDER, :SORTASC, :TITLE, :ISBILLABLE, :ISINCOMING, :ISOUTGOING, :ISSENT, :ISRECEIVED, :ISQUEUED, :CREATEDVIAID, :ATTACHMENTCOUNT, :CHARSPERSMS, :RECORDSPAGING, :QUERYPAGING)
     MATCHING(AGGREGATEVIEWID);
END;
";
            // Sent as one command, so the whole procedure body, semicolons included, reaches the
            // server as a single CREATE statement.
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();



            // Stores 22 while the session is still in dialect 3. The next step switches it back.
            ConfigParameters.SetParamNumeric(conn, Config.MigrationVersionName, 22);
        }
        private static void MigrateToVersion23(FbConnection conn)
        {
            // The existing procedure must be gone before the CREATE below, because Firebird
            // rejects CREATE PROCEDURE for a name that is already defined.
            string sql = @"
drop PROCEDURE WIDGET_DELETE;
";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            // Deletes the rows in WIDGETTOOLBAR, WIDGETOPTION and DASHBOARD_WIDGET that carry the
            // widget's id before it deletes the WIDGET row itself. For example, passing 5 clears
            // widget 5's toolbar, option and dashboard-link rows, then removes widget 5.
            sql = @"
CREATE PROCEDURE WIDGET_DELETE (
    OLD_WIDGETID FB_BIGINT )
AS
BEGIN
	delete from WIDGETTOOLBAR where WIDGETTOOLBAR.WIDGETID = OLD_WIDGETID;
	delete from WIDGETOPTION where WIDGETOPTION.WIDGETID = OLD_WIDGETID;
    DELETE FROM DASHBOARD_WIDGET WHERE DASHBOARD_WIDGET.WIDGETID = OLD_WIDGETID;
    DELETE FROM WIDGET WHERE (WIDGET.WIDGETID = :OLD_WIDGETID);
  
    SUSPEND;
END;
";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            // Restores the dialect that MigrateToVersion22 switched to 3.
            sql = @"
SET SQL DIALECT 1;
";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            // The commit runs as its own command, after the procedure is recreated and the dialect
            // restored, and before the WIDGETOPTION update.
            sql = @"
commit
                ";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            // Has no WHERE clause, so every WIDGETOPTION row gets a new PARENTOPTIONVALUEID. For
            // example, a row whose PARENTOPTIONNAME is 'X' and PARENTOPTIONVALUE is 'Y' gets the
            // OPTIONVALUEID of the OPTIONVALUE row with OPTIONNAME 'X' and VALUE 'Y'. With no
            // match the value becomes NULL. If more than one OPTIONVALUE row matches, Firebird
            // raises a singleton-select error and the step fails.
            sql = @"
UPDATE WIDGETOPTION SET PARENTOPTIONVALUEID = (SELECT OPTIONVALUEID FROM OPTIONVALUE OV WHERE OV.OPTIONNAME = WIDGETOPTION.PARENTOPTIONNAME AND WIDGETOPTION.PARENTOPTIONVALUE = OV.VALUE);
";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();

            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();
            sql = "";
            using (var cmd = new FbCommand(sql, conn))
                cmd.ExecuteNonQuery();



            // Stores 23, which equals LATEST_MIGRATION_VERSION, so the next pass of Migrate
            // returns without running any further step.
            ConfigParameters.SetParamNumeric(conn, Config.MigrationVersionName, 23);

        }
    }
}
