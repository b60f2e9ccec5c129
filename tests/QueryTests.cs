/*
 * Runs the report library's queries against a Firebird test database and checks their rows,
 * columns and exports against numbers worked out from a fixed data set. The fixture Rows first
 * deletes every row in its id range and then inserts servers, users, queues, calls, queue, agent
 * and line events, so each run starts from the same data. Run builds a REPORT as the web front end
 * would, lets QueryFactory pick the query for the report's view, and returns the rows as
 * dictionaries keyed by column name. Tests that change the time zone or the current time through
 * UnitTestAware restore it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Entity.Core.EntityClient;
using System.IO;
using System.Linq;
using BrasaDex;
using BrasaDex.BusinessLogic;
using BrasaDex.DataAccess;
using BrasaDex.Query;
using FirebirdSql.Data.FirebirdClient;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The report library against the test database, on rows these tests insert (ids 7100-7199):
    /// two days of data in March 2023 plus rows outside the reported range.
    /// </summary>
    public class QueryTests : IClassFixture<QueryTests.Rows>
    {
        /// <summary>
        /// Queue is the Sales queue and OtherQueue the Support queue, as inserted by the fixture;
        /// Lines is the line group whose id the line reports take as their value string.
        /// </summary>
        const long Server = 7100, Admin = 7101, Agent = 7102, Clerk = 7103, Queue = 7104, OtherQueue = 7105, Lines = 7106;
        /// <summary>
        /// Report interval as a name followed by a start and an end bound; the end bound is
        /// exclusive, so only 1 and 2 March fall inside it and the rows placed on later days must
        /// never show up.
        /// </summary>
        const string TwoDays = "Custom Days,2023-03-01 00:00:00,2023-03-03 00:00:00";

        /// <summary>
        /// xUnit creates one instance of this class per test class, so the constructor seeds the
        /// database once before any test here runs.
        /// </summary>
        public class Rows
        {
            public Rows()
            {
                // Deletes rows that reference others before the rows they reference, so leftovers
                // from a run that stopped midway are cleared without breaking foreign keys.
                Sql("DELETE FROM LINE_EVENT WHERE LINE_GROUP_ID = 7106", "DELETE FROM LINES WHERE LINE_GROUP_ID = 7106",
                    "DELETE FROM LINE_GROUP WHERE LINE_GROUP_ID = 7106", "DELETE FROM LINE_TYPE WHERE LINE_TYPE_ID = 7100",
                    "DELETE FROM AGENT_EVENT WHERE USER_ID = 7102", "DELETE FROM QUEUE_EVENT WHERE QUEUE_ID IN (7104, 7105)",
                    "DELETE FROM CALL_STATE WHERE CALL_ID BETWEEN 7100 AND 7199", "DELETE FROM CALL WHERE CALL_ID BETWEEN 7100 AND 7199",
                    "DELETE FROM QUEUE_MEMBER WHERE QUEUE_ID IN (7104, 7105)", "DELETE FROM QUEUE WHERE QUEUE_ID IN (7104, 7105)",
                    "DELETE FROM FENSATIX_USER WHERE FENSATIX_USER_ID BETWEEN 7101 AND 7103", "DELETE FROM FENSATIX_SERVER WHERE FENSATIX_SERVER_ID = 7100");
                // The agent is the only member of Sales and the clerk the only member of Support;
                // the admin belongs to no queue, which the access test relies on.
                Sql("INSERT INTO FENSATIX_SERVER (FENSATIX_SERVER_ID, NAME, SITE_NAME, EXTENSION_COUNT, PORT, LOCAL_TIME_ID, IS_ACTIVE, ADD_TIME) VALUES (7100, 'qsrv', 'Query Site', 0, 0, 1, TRUE, '2023-01-01')",
                    "INSERT INTO FENSATIX_USER (FENSATIX_USER_ID, FENSATIX_SERVER_ID, USER_NAME, EXTENSION, IS_ADMIN, STATUS_PERIOD, IS_ACTIVE, ADD_TIME) VALUES (7101, 7100, 'qadmin', '100', TRUE, -1, TRUE, '2023-01-01')",
                    "INSERT INTO FENSATIX_USER (FENSATIX_USER_ID, FENSATIX_SERVER_ID, USER_NAME, EXTENSION, IS_ADMIN, STATUS_PERIOD, IS_ACTIVE, ADD_TIME) VALUES (7102, 7100, 'qagent', '201', FALSE, -1, TRUE, '2023-01-01')",
                    "INSERT INTO FENSATIX_USER (FENSATIX_USER_ID, FENSATIX_SERVER_ID, USER_NAME, EXTENSION, IS_ADMIN, STATUS_PERIOD, IS_ACTIVE, ADD_TIME) VALUES (7103, 7100, 'qclerk', '202', FALSE, -1, TRUE, '2023-01-01')",
                    "INSERT INTO QUEUE (QUEUE_ID, FENSATIX_SERVER_ID, QID, DESCRIPTION, STATUS_PERIOD) VALUES (7104, 7100, 1, 'Sales', 30)",
                    "INSERT INTO QUEUE (QUEUE_ID, FENSATIX_SERVER_ID, QID, DESCRIPTION, STATUS_PERIOD) VALUES (7105, 7100, 2, 'Support', 30)",
                    "INSERT INTO QUEUE_MEMBER (QUEUE_ID, USER_ID, IS_AGENT) VALUES (7104, 7102, TRUE)",
                    "INSERT INTO QUEUE_MEMBER (QUEUE_ID, USER_ID, IS_AGENT) VALUES (7105, 7103, TRUE)");

                // Queue Sales: on 1 March a call answered after 30 s (70 s talk) and one abandoned
                // after 40 s; at midnight of 2 March one answered after 20 s (50 s talk); one call on 5 March.
                Call(7110, "2023-03-01 10:00:00", false, 30, 70);
                // An abandoned call gets only its 40-second waiting state; QueueSummary reports
                // this wait as sumAbandoned 40 for 1 March.
                Call(7111, "2023-03-01 11:00:00", true, 40, 0);
                // Starts exactly at midnight, so it belongs to 2 March and tests the day boundary.
                Call(7112, "2023-03-02 00:00:00", false, 20, 50);
                // Lies outside the interval; its values of 99 would show up in a total if the
                // range leaked.
                Call(7113, "2023-03-05 09:00:00", false, 99, 99);

                // Abandoned-call counts of Sales: 3 and 2 in hour 10 of 1 March, 4 in hour 14 of 2
                // March, 9 on 6 March; one in the other queue.
                QueueEvent(Queue, "2023-03-01 10:05:00", 3);
                // Falls in the same hour as the 3 above, so hour 10 of 1 March totals 5.
                QueueEvent(Queue, "2023-03-01 10:40:00", 2);
                QueueEvent(Queue, "2023-03-02 14:10:00", 4);
                QueueEvent(Queue, "2023-03-06 10:00:00", 9);
                // Belongs to Support and must never be counted for Sales.
                QueueEvent(OtherQueue, "2023-03-01 10:05:00", 7);
                // Two callers waiting in Sales from 09:30 of 1 March.
                QueueEvent(Queue, "2023-03-01 09:30:00", 2, "ENT");

                // The agent: logged in, a call, wrap-up, logged out - on each of the two days and
                // once on 5 March.
                foreach (var day in new[] { "2023-03-01", "2023-03-02", "2023-03-05" })
                {
                    // Gives 10 minutes idle, then 15 on the call, 5 in wrap-up; logout lasts from
                    // 09:30 until the next login.
                    AgentEvent(day + " 09:00:00", "Status Change", "Login");
                    AgentEvent(day + " 09:10:00", "Call Answered", null);
                    AgentEvent(day + " 09:25:00", "Call Ended", null);
                    AgentEvent(day + " 09:30:00", "Status Change", "Logout");
                }

                // Three lines: on 1 March lines 1 and 2 overlap (10:30-11:00), on 2 March only
                // line 3 is used, on 4 March all three.
                Sql("INSERT INTO LINE_TYPE (LINE_TYPE_ID, DESCRIPTION) VALUES (7100, 'Query Trunk')",
                    "INSERT INTO LINE_GROUP (LINE_GROUP_ID, FENSATIX_SERVER_ID, LINE_TYPE_ID, DESCRIPTION, LINE_COUNT) VALUES (7106, 7100, 7100, 'Trunks', 3)");
                LineEvent(1, "2023-03-01 10:00:00", true);
                LineEvent(2, "2023-03-01 10:30:00", true);
                LineEvent(1, "2023-03-01 11:00:00", false);
                LineEvent(2, "2023-03-01 12:00:00", false);
                LineEvent(3, "2023-03-02 09:00:00", true);
                LineEvent(3, "2023-03-02 09:30:00", false);
                LineEvent(1, "2023-03-04 10:00:00", true);
                LineEvent(2, "2023-03-04 10:00:01", true);
                LineEvent(3, "2023-03-04 10:00:02", true);
            }

            /// <summary>
            /// Inserts the call with DURATION = wait + talk and a waiting state in Sales lasting
            /// wait seconds; a talking state follows it. For call 7110 that gives duration 100,
            /// waiting from 10:00:00 for 30 s and talking from 10:00:30 for 70 s.
            /// </summary>
            static void Call(long id, string start, bool abandoned, long wait, long talk)
            {
                Sql(string.Format("INSERT INTO CALL (CALL_ID, LOCAL_TIME_ID, START_TIME, UNIX_TIME, DURATION, SCOPE_ID, TERMINATOR_ID, IS_ABANDONED) VALUES ({0}, 1, '{1}', 0, {2}, 1, 1, {3})", id, start, wait + talk, abandoned),
                    string.Format("INSERT INTO CALL_STATE (FENSATIX_SERVER_ID, CALL_ID, LOCAL_TIME_ID, START_TIME, UNIX_TIME, SEQUENCE_NUMBER, DURATION, STATE_ID, QUEUE_ID) SELECT 7100, {0}, 1, '{1}', 0, 1, {2}, STATE_ID, 7104 FROM STATE WHERE LOWER(DESCRIPTION) <> 'talking' ROWS 1", id, start, wait));
                // An abandoned call, passed with talk 0, gets no talking state.
                if (talk > 0)
                    Sql(string.Format("INSERT INTO CALL_STATE (FENSATIX_SERVER_ID, CALL_ID, LOCAL_TIME_ID, START_TIME, UNIX_TIME, SEQUENCE_NUMBER, DURATION, STATE_ID) SELECT 7100, {0}, 1, DATEADD(SECOND, {1}, TIMESTAMP '{2}'), 0, 2, {3}, STATE_ID FROM STATE WHERE LOWER(DESCRIPTION) = 'talking'", id, wait, start, talk));
            }

            /// <summary>
            /// The event type is looked up by its description; if no type matches, the INSERT ...
            /// SELECT inserts nothing and raises no error.
            /// </summary>
            static void QueueEvent(long queue, string time, long value, string type = "Calls Abandoned")
            {
                Sql(string.Format("INSERT INTO QUEUE_EVENT (QUEUE_ID, LOCAL_TIME_ID, EVENT_TIME, UNIX_TIME, SEQUENCE_NUMBER, QUEUE_EVENT_TYPE_ID, EVENT_VALUE) SELECT {0}, 1, '{1}', 0, 1, QUEUE_EVENT_TYPE_ID, {2} FROM QUEUE_EVENT_TYPE WHERE DESCRIPTION = '{3}'", queue, time, value, type));
            }

            static void AgentEvent(string time, string type, string status)
            {
                // When no AGENT_STATUS row has the given description, as for the call events,
                // COALESCE stores 0 as the event value.
                Sql(string.Format("INSERT INTO AGENT_EVENT (USER_ID, QUEUE_ID, LOCAL_TIME_ID, EVENT_TIME, UNIX_TIME, SEQUENCE_NUMBER, AGENT_EVENT_TYPE_ID, EVENT_VALUE, EVENT_TEXT) SELECT 7102, 7104, 1, '{0}', 0, 1, T.AGENT_EVENT_TYPE_ID, COALESCE((SELECT AGENT_STATUS_ID FROM AGENT_STATUS WHERE DESCRIPTION = '{2}'), 0), '5551234' FROM AGENT_EVENT_TYPE T WHERE T.DESCRIPTION = '{1}'", time, type, status));
            }

            /// <summary>
            /// One row per change: true starts a line's use and false ends it.
            /// </summary>
            static void LineEvent(long line, string time, bool inUse)
            {
                Sql(string.Format("INSERT INTO LINE_EVENT (LINE_GROUP_ID, LINE_NUMBER, LOCAL_TIME_ID, EVENT_TIME, UNIX_TIME, SEQUENCE_NUMBER, IN_USE) VALUES (7106, {0}, 1, '{1}', 0, 1, {2})", line, time, inUse));
            }
        }

        /// <summary>
        /// Reads the Entity Framework connection string FBEntities and connects with its inner
        /// provider string. Statements run in order on one connection; an exception stops at the
        /// failing statement, and the ones before it stay executed.
        /// </summary>
        static void Sql(params string[] statements)
        {
            var entity = new EntityConnectionStringBuilder(ConfigurationManager.ConnectionStrings["FBEntities"].ConnectionString);
            using (var connection = new FbConnection(entity.ProviderConnectionString))
            {
                connection.Open();
                foreach (var statement in statements)
                {
                    using (var command = new FbCommand(statement, connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// What the web front end does: the saved report, its view, the query for its type, the rows.
        /// </summary>
        static List<IDictionary<string, object>> Run(ReportType type, string groupBy, string values, string select, out BaseQuery query)
        {
            // Uses the admin as owner and the two-day interval, with empty where and operator
            // strings so that no filter applies.
            var report = new REPORT { REPORT_TYPE_ID = (long)type, USER_ID = Admin, REPORT_NAME = "q", INTERVAL = TwoDays, GROUP_BY = groupBy, VALUE_STRING = values, SELECT_STRING = select, WHERE_STRING = "", OPERATOR_STRING = "" };
            // The view comes from the saved report and selects the query class for the report's
            // type.
            query = QueryFactory.MakeQuery(report, ReportViewQuery.GetReportView(report));
            return query.Execute().Cast<IDictionary<string, object>>().ToList();
        }

        [Fact]
        public void LinesInUse_MaxLinesPerDay()
        {
            BaseQuery query;
            // The value string is the line group id, which names the column line_7106_max.
            var rows = Run(ReportType.LinesInUse, "Day", Lines.ToString(), "", out query);
            // 1 March peaks at 2 lines in use (10:30-11:00), and 2 March at 1.
            Assert.Equal(new[] { 2.0, 1.0 }, rows.Select(r => Convert.ToDouble(r["line_7106_max"])));
            Assert.Equal(new[] { "periodName", "line_7106_max" }, query.GetColumns().Select(c => c.field));
            var csv = new MemoryStream();
            // WriteCSV returns the report name.
            Assert.Equal("q", query.WriteCSV(new StreamWriter(csv)));
            var text = System.Text.Encoding.UTF8.GetString(csv.ToArray());
            Assert.Contains("\"Lines In Use\"", text);
            Assert.Contains("Custom Days,2023-03-01 00:00:00,2023-03-03 00:00:00", text);
            Assert.Contains("\"03/01/2023 12:00:00 AM\",\"2\"", text);
            // The HTML export writes the value cells, and a day-of-week report its day names.
            var html = new MemoryStream();
            query.WriteHTMLFile(html);
            Assert.Contains("<tr><td>03/01/2023</td><td>2.00%</td></tr>", System.Text.Encoding.UTF8.GetString(html.ToArray()));
            Run(ReportType.LinesInUse, "Day of Week", Lines.ToString(), "", out query);
            html = new MemoryStream();
            query.WriteHTMLFile(html);
            // 1 March 2023 is a Wednesday, so the day-of-week row carries 1 March's maximum of 2.
            Assert.Contains("<tr><td>Wednesday</td><td>2.00%</td></tr>", System.Text.Encoding.UTF8.GetString(html.ToArray()));
        }

        [Fact]
        public void CallLifeCycle_HistoryCsvOfAnEmptyHistory_HasOneRowOfEmptyCells()
        {
            var csv = new MemoryStream();
            var writer = new StreamWriter(csv);
            // A REPORT with no data gives an empty history.
            new CallLifeCycleQuery(new REPORT()).WriteCSVHistoryTable(writer);
            writer.Flush();
            var lines = System.Text.Encoding.UTF8.GetString(csv.ToArray()).Split(new[] { writer.NewLine }, StringSplitOptions.None);
            Assert.Equal("History Table", lines[0]);
            // The third line is one row of empty quoted cells, one for each CallHistoryColumns
            // name.
            Assert.Equal(string.Join(",", Enum.GetNames(typeof(CallHistoryColumns)).Select(c => "\"\"")), lines[2]);
        }

        [Fact]
        public void LinesInUseMatrix_MaxLinesPerDayAndHour()
        {
            BaseQuery query;
            var rows = Run(ReportType.LinesInUseMatrix, "Day,Hour", Lines.ToString(), "Max", out query);
            Assert.Equal(2, rows.Count);
            // A line counts for each hour it is in use at some moment of; hour 11 starts with both.
            Assert.Equal(new[] { 0.0, 2.0, 2.0, 1.0, 0.0 }, Enumerable.Range(9, 5).Select(h => Convert.ToDouble(rows[0][TimePeriod.AggregateFieldByNumber + h])));
            Assert.Equal(1.0, Convert.ToDouble(rows[1][TimePeriod.AggregateFieldByNumber + 9]));
        }

        [Fact]
        public void QueueSummary_CallsPerDay()
        {
            BaseQuery query;
            // For a queue report the value string is server id and queue id.
            var rows = Run(ReportType.QueueSummary, "Day", Server + "," + Queue, "eventTs,sumAbandoned,avg,talkTime", out query);
            Assert.Equal(2, rows.Count);
            // On 1 March avg is the 30-second wait of the answered call 7110 and talkTime its 70
            // s; 40 is the wait of the abandoned call 7111.
            Assert.Equal(new object[] { 1L, 40L, 30.0, 70L }, new[] { rows[0]["eventTs"], rows[0]["sumAbandoned"], rows[0]["avg"], rows[0]["talkTime"] });
            // 2 March holds only call 7112, with a 20 s wait and 50 s of talk.
            Assert.Equal(new object[] { 1L, 0L, 20.0, 50L }, new[] { rows[1]["eventTs"], rows[1]["sumAbandoned"], rows[1]["avg"], rows[1]["talkTime"] });
            // The date-time column comes first and every row has it.
            Assert.Equal(Strings.DateTimeField, query.GetColumns().First().field);
            Assert.True(rows.All(r => r.ContainsKey(Strings.DateTimeField)));
            // By month: no call of March waited exactly one second, so none overflowed.
            rows = Run(ReportType.QueueSummary, "Month", Server + "," + Queue, "percOverflowedCalls", out query);
            Assert.Equal(0L, rows[0]["percOverflowedCalls"]);
        }

        /// <summary>
        /// Sets the New York zone and never clears it; the test below runs it only through
        /// DatabaseTests.InOwnDomain.
        /// </summary>
        static void UserCallTotalsInNewYorkWithAUserGone()
        {
            UnitTestAware.SetTimeZone("America/New_York");
            BaseQuery query;
            // The second user no longer exists: its rows have no name.
            var rows = Run(ReportType.UserCallTotals, "Day", Agent + ",7199", "TotOut", out query);
            // Day rows carry New York local midnights as their times.
            Assert.Equal(new[] { "03/01/2023 12:00:00 AM", "03/02/2023 12:00:00 AM" }, rows.Take(2).Select(r => (string)r["Time"]));
            Assert.Equal("qagent", rows[0]["Name"]);
            Assert.Null(rows.Last()["Name"]);
        }

        [Fact]
        public void UserCallTotals_RowPerUserAndDay()
        {
            // Its logged filter summary goes through the filter builder.
            DatabaseTests.InOwnDomain(UserCallTotalsInNewYorkWithAUserGone);
        }

        [Fact]
        public void QueueSummary_CallsPerDayOfWeek()
        {
            BaseQuery query;
            var rows = Run(ReportType.QueueSummary, "Day of Week", Server + "," + Queue, "TotalCalls,CallsAnswered,AbandonedCalls", out query);
            // 1 March 2023 is a Wednesday.
            var wednesday = rows.Single(r => (string)r["date"] == "Wednesday");
            var thursday = rows.Single(r => (string)r["date"] == "Thursday");
            // Wednesday 1 March has the answered call 7110 and the abandoned call 7111; Thursday
            // has only 7112.
            Assert.Equal(new object[] { 1L, 1L }, new[] { wednesday["CallsAnswered"], wednesday["AbandonedCalls"] });
            Assert.Equal(new object[] { 1L, 0L }, new[] { thursday["CallsAnswered"], thursday["AbandonedCalls"] });
        }

        [Fact]
        public void QueueSummaryMatrix_AbandonedPerDayAndHour()
        {
            BaseQuery query;
            var rows = Run(ReportType.QueueSummaryMatrix, "Day,Hour", Server + "," + Queue, "Calls Abandoned", out query);
            Assert.Equal(2, rows.Count);
            // Hour 10 of 1 March sums the events of 3 and 2; the 7 of Support is excluded.
            Assert.Equal(5L, Convert.ToInt64(rows[0]["col10"]));
            Assert.Equal(0L, Convert.ToInt64(rows[0]["col14"]));
            // The 4 at 14:10 lands in hour 14 of the second day.
            Assert.Equal(4L, Convert.ToInt64(rows[1]["col14"]));
            // The callers waiting since 09:30 fill hour 11 too, where nothing happens.
            rows = Run(ReportType.QueueSummaryMatrix, "Day,Hour", Server + "," + Queue, "Entered Count", out query);
            Assert.Equal(2.0, Convert.ToDouble(rows[0]["col11"]));
            // For a user east of UTC each day starts at local midnight and each event counts once, in its local hour.
            UnitTestAware.SetTimeZone("Europe/Berlin");
            try
            {
                rows = Run(ReportType.QueueSummaryMatrix, "Day,Hour", Server + "," + Queue, "Calls Abandoned", out query);
                Assert.Equal("03/01/2023 12:00:00 AM", rows[0]["date"]);
                Assert.Equal(new[] { 0L, 5L, 0L, 0L }, Enumerable.Range(10, 4).Select(h => Convert.ToInt64(rows[0]["col" + h])));
                Assert.Equal(4L, Convert.ToInt64(rows[1]["col15"]));
                Assert.Equal(0L, Convert.ToInt64(rows[1]["col16"]));
            }
            finally
            {
                // Restores the default zone so later tests do not see Berlin times.
                UnitTestAware.ClearTimeZone();
            }
        }

        [Fact]
        public void AgentHistory_StatesOfTheAgent()
        {
            BaseQuery query;
            // No grouping; the value string is server id and agent id.
            var rows = Run(ReportType.AgentHistory, null, Server + "," + Agent, "DATE_TIME,DURATION", out query);
            // Each of the two days in range gives four states; the events of 5 March are outside
            // the interval.
            Assert.Equal(new[] { "IDLE", "ONCALL", "WRAPUP", "LOGOUT", "IDLE", "ONCALL", "WRAPUP", "LOGOUT" }, rows.Select(r => (string)r["i"]));
            Assert.Equal(new[] { 10, 15, 5 }, rows.Take(3).Select(r => (int)((TimeSpan)r["DURATION"]).TotalMinutes));
            // The logout of 1 March at 09:30 lasts until the login of 2 March at 09:00, which is
            // 23.5 hours.
            Assert.Equal(TimeSpan.FromHours(23.5), rows[3]["DURATION"]);
            Assert.Equal("7104", rows[0]["QUEUE_ID"]);
            // With no report, WriteCSV returns the query's class name.
            Assert.Equal("AgentHistoryQuery", new AgentHistoryQuery(null).WriteCSV(new StreamWriter(new MemoryStream())));
        }

        [Theory]
        [InlineData("Today", "2023-03-15 00:00:00", "2023-03-15 15:00:00")]
        [InlineData("Yesterday", "2023-03-14 00:00:00", "2023-03-15 00:00:00")]
        [InlineData("thisMonth", "2023-03-01 00:00:00", "2023-03-15 15:00:00")]
        [InlineData("lastMonth", "2023-02-01 00:00:00", "2023-03-01 00:00:00")]
        [InlineData("Prev Hour", "2023-03-15 13:00:00", "2023-03-15 14:00:00")]
        [InlineData("Last Hour + Current", "2023-03-15 14:00:00", "2023-03-15 15:00:00")]
        [InlineData("Rolling 24 Hours", "2023-03-14 14:00:00", "2023-03-15 15:00:00")]
        [InlineData("Custom Days,2023-01-02 08:00:00,2023-01-03 08:00:00", "2023-01-02 08:00:00", "2023-01-03 08:00:00")]
        public void GetInterval_Names(string name, string start, string end)
        {
            // Fixes now at 14:20 UTC. Intervals that reach the present end at the next full hour,
            // 15:00; Prev Hour is 13:00 to 14:00, and Rolling 24 Hours starts at 14:00 the day
            // before.
            UnitTestAware.SetNow(new DateTimeOffset(2023, 3, 15, 14, 20, 0, TimeSpan.Zero));
            try
            {
                // A Custom Days name carries its own bounds, which pass through unchanged.
                var interval = name.GetInterval(DateTimeExtensions.MinDateFrom.call, TimeZoneInfo.Utc);
                Assert.Equal(DateTime.Parse(start), interval.Start);
                // The end is one millisecond short of the bound.
                Assert.Equal(DateTime.Parse(end).AddMilliseconds(-1), interval.End);
                Assert.Equal(DateTimeKind.Utc, interval.Start.Kind);
            }
            finally
            {
                UnitTestAware.ClearNow();
            }
        }

        [Fact]
        public void GetInterval_UnknownNameFails()
        {
            // A name that matches no interval throws rather than falling back to a default.
            Assert.Throws<ArgumentOutOfRangeException>(() => "Next Week".GetInterval(DateTimeExtensions.MinDateFrom.call, TimeZoneInfo.Utc));
        }

        [Fact]
        public void TimePeriod_Rules()
        {
            Assert.Equal(TimeSpan.FromMinutes(15), new TimePeriod("15 Minutes").Span);
            Assert.Equal(TimeSpan.FromDays(1), new TimePeriod("Day of Week").Span);
            // A month has no fixed length, so asking for its span throws.
            Assert.Throws<Exception>(() => new TimePeriod("Month").Span);
            // Periods order by size; Day of Week ranks above Hour, but Day is not above Day of
            // Week, and an equal pair is not less than itself.
            Assert.True(new TimePeriod("Month") > new TimePeriod("Week"));
            Assert.True(new TimePeriod("Week") > new TimePeriod("Day of Week"));
            Assert.True(new TimePeriod("Day of Week") > new TimePeriod("Hour"));
            Assert.False(new TimePeriod("Day") > new TimePeriod("Day of Week"));
            Assert.False(new TimePeriod("Hour") < new TimePeriod("Hour"));
            // Days of a range in the user's local time are keyed by their local midnights.
            Assert.Equal(new[] { new DateTime(2023, 3, 1).Ticks, new DateTime(2023, 3, 2).Ticks },
                new TimePeriod("Day").GetEnumerable(new DateTime(2023, 3, 1), new DateTime(2023, 3, 3), TimeZoneInfo.FindSystemTimeZoneById("America/New_York")));
            // Day of Week yields the seven day numbers 0 to 6 whatever the range.
            Assert.Equal(new long[] { 0, 1, 2, 3, 4, 5, 6 }, new TimePeriod("Day of Week").GetEnumerable(DateTime.UtcNow, DateTime.UtcNow, TimeZoneInfo.Utc));
            // An unknown period name throws when the period is constructed.
            Assert.Throws<ArgumentOutOfRangeException>(() => new TimePeriod("Fortnight"));
        }

        [Fact]
        public void AccessHelper_RefusesAUserOutsideTheQueue()
        {
            // The clerk may read Support, its own queue, and the admin may read Sales without
            // being a member.
            AccessHelper.CheckQueueMembership(Clerk, OtherQueue);
            AccessHelper.CheckQueueMembership(Admin, Queue);
            // The refusal message names both the user and the queue.
            var refused = Assert.Throws<QueryException>(() => AccessHelper.CheckQueueMembership(Clerk, Queue));
            Assert.Contains("qclerk", refused.Message);
            Assert.Contains("Sales", refused.Message);
            // The clerk is not a member of the agent's queue, Sales, so access to the agent is
            // refused too.
            Assert.Throws<QueryException>(() => AccessHelper.CheckAgentMembership(Clerk, Agent));
        }

        [Fact]
        public void HistoryWidgetQuery_SeriesOfOneQueueInTheRange()
        {
            // Only the three Sales abandoned events inside the range come back; the 6 March event
            // and the Support event do not.
            var series = HistoryWidgetQuery.GetQueueHistoryData("CallsAbandoned", Queue, new DateTime(2023, 3, 1), new DateTime(2023, 3, 3)).OrderBy(v => v.EventTime);
            Assert.Equal(new long[] { 3, 2, 4 }, series.Select(v => v.Value));
            // An unknown widget name yields an empty series rather than an error.
            Assert.Empty(HistoryWidgetQuery.GetQueueHistoryData("NoSuchWidget", Queue, new DateTime(2023, 3, 1), new DateTime(2023, 3, 3)));
        }
    }
}
