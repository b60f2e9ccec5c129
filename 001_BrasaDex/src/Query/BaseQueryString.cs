/*
 * Turns a saved report's filter settings (a ReportView) into a readable summary and renders it as
 * HTML, HTML for PDF, CSV rows or a single log line. BuildQueryDetail picks a builder by report
 * type. Each builder splits the comma-separated key, operator and value strings and looks ids up
 * in the database to get names and site names. It fills up to three labelled filter slots, plus
 * user, group-by and selected-field text, in one QueryDetail. The four public render methods each
 * write the date range first, then call BuildQueryDetail and append only the QueryDetail fields
 * that are non-empty.
 */
using BrasaDex.DataAccess;
using BrasaDex.Helpers;
using BrasaDex.Model;
using FirebirdSql.Data.FirebirdClient;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Resources;

namespace BrasaDex.Query
{
    /// <summary>
    /// Produces readable filter summaries for saved reports in several output forms. All members
    /// are static. HTML encoding goes through System.Net.WebUtility: under Mono, HttpUtility's
    /// encoder starts System.Web's configuration, which can leave appSettings empty afterwards.
    /// </summary>
    public abstract class BaseQueryString
    {
        /// <summary>
        /// The class is abstract with an empty protected constructor, so it cannot be created
        /// directly; every member is static and is called through the type name.
        /// </summary>
        protected BaseQueryString()
        {
        }

        /// <summary>
        /// Dispatches on the report type id to the builder that understands that type's filter
        /// layout. It then adds the group-by text and, for matrix types, the X-axis grouping and
        /// the selected-field list. An unmatched type id falls through and returns the empty
        /// QueryDetail made on the first line, so the renderers print only the date range. GROUPBY
        /// and GROUPBY_X are turned into display column names with the GetColumnNames extension.
        /// </summary>
        public static QueryDetail BuildQueryDetail(ReportView reportView)
        {
            QueryDetail result = new QueryDetail();
            switch (reportView.REPORT_TYPE_ID)
            {
                // Call detail shows filter slots only when the report has a WHERE_STRING;
                // otherwise the empty result is kept and only the range is rendered.
                case (int)ReportType.CallDetail:
                    if (!string.IsNullOrEmpty(reportView.WHERE_STRING)) result = BuildQueryWhere(reportView);
                    break;
                case (int)ReportType.CallTotals:
                    if (!string.IsNullOrEmpty(reportView.WHERE_STRING)) result = BuildQueryWhere(reportView);
                    // GROUPBY takes priority over CALL_TOTAL_TYPE. CALL_TOTAL_TYPE is copied
                    // exactly as stored, without column-name mapping.
                    if (!string.IsNullOrEmpty(reportView.GROUPBY))
                    {
                        result.GROUP_BY = reportView.GROUPBY.GetColumnNames();
                    }
                    else if(!string.IsNullOrEmpty(reportView.CALL_TOTAL_TYPE))
                    {
                        result.GROUP_BY = reportView.CALL_TOTAL_TYPE;
                    }
                    break;
                // Lines in use and agent summary describe one list of agent, queue or line-group
                // ids rather than key/operator/value filters, so they use BuildLimitedId. GROUPBY
                // is mapped here without an emptiness check.
                case (int)ReportType.LinesInUse:
                    result = BuildLimitedId(reportView);
                    result.GROUP_BY = reportView.GROUPBY.GetColumnNames();
                    break;
                // Queue summary filters are plain server, agent and queue equality filters,
                // described by BuildQueryScope.
                case (int)ReportType.QueueSummary:
                    result = BuildQueryScope(reportView);
                    result.GROUP_BY = reportView.GROUPBY.GetColumnNames();
                    break;
                case (int)ReportType.AgentSummary:
                    result = BuildLimitedId(reportView);
                    result.GROUP_BY = reportView.GROUPBY.GetColumnNames();
                    break;
                // The call totals matrix fills no filter slots: result stays the fresh
                // QueryDetail, and only the two groupings and the selected fields are set.
                case (int)ReportType.CallTotalsMatrix:
                    result.GROUP_BY = reportView.GROUPBY.GetColumnNames();
                    result.GROUP_BY_X = reportView.GROUPBY_X.GetColumnNames();
                    // SELECT_STRING is passed through Utils.Decrypt before it becomes the Selected
                    // Fields text. Every matrix type does this.
                    result.SELECT = Utils.Decrypt(reportView.SELECT_STRING);
                    break;
                case (int)ReportType.LinesInUseMatrix:
                    result = BuildLimitedId(reportView);
                    result.GROUP_BY = reportView.GROUPBY.GetColumnNames();
                    result.GROUP_BY_X = reportView.GROUPBY_X.GetColumnNames();
                    result.SELECT = Utils.Decrypt(reportView.SELECT_STRING);
                    break;
                case (int)ReportType.QueueSummaryMatrix:
                    result = BuildQueryScope(reportView);
                    result.GROUP_BY = reportView.GROUPBY.GetColumnNames();
                    result.GROUP_BY_X = reportView.GROUPBY_X.GetColumnNames();
                    result.SELECT = Utils.Decrypt(reportView.SELECT_STRING);
                    break;
                case (int)ReportType.AgentSummaryMatrix:
                    result = BuildLimitedId(reportView);
                    result.GROUP_BY = reportView.GROUPBY.GetColumnNames();
                    result.GROUP_BY_X = reportView.GROUPBY_X.GetColumnNames();
                    result.SELECT = Utils.Decrypt(reportView.SELECT_STRING);
                    break;
                // Agent history shows only its scope filters, with no grouping line.
                case (int)ReportType.AgentHistory:
                    result = BuildQueryScope(reportView);
                    break;
                // The user call totals builder sets its own GROUP_BY, so nothing is added here.
                case (int)ReportType.UserCallTotals:
                    result = BuildUserCallTotals(reportView);
                    break;
                // Multi-call lifecycle reports follow the same rule as call detail.
                case (int)ReportType.MultiCallLifecycle:
                    if(!string.IsNullOrEmpty(reportView.WHERE_STRING)) result = BuildQueryWhere(reportView);
                    break;
            }
            return result;
        }

        /// <summary>
        /// Describes one list of ids as the single filter slot WHERE_1. The source is chosen in
        /// priority order: WHERE_STRING with VALUE_STRING, then AGENT_ID, then QUEUE_ID, and
        /// LINE_ID last. When WHERE_STRING is used, its whole text becomes the switch key. A slot
        /// is filled only if that text is exactly AgentID, QueueID or LineGroupID; any other text,
        /// including several keys, leaves the result empty.
        /// </summary>
        private static QueryDetail BuildLimitedId(ReportView reportView)
        {
            var result = new QueryDetail();
            string where;
            string[] id;

            if (!string.IsNullOrEmpty(reportView.WHERE_STRING))
            {
                where = reportView.WHERE_STRING;
                // With WHERE_STRING, the ids come from VALUE_STRING, one comma-separated id per
                // entry.
                id = reportView.VALUE_STRING.Split(',');
            }
            else if (!string.IsNullOrEmpty(reportView.AGENT_ID))
            {
                where = "AgentID";
                id = reportView.AGENT_ID.Split(',');
            }
            else if (!string.IsNullOrEmpty(reportView.QUEUE_ID))
            {
                where = "QueueID";
                id = reportView.QUEUE_ID.Split(',');
            }
            else
            {
                where = "LineGroupID";
                id = reportView.LINE_ID.Split(',');
            }
            // w collects one entry per id, each starting with ", ".
            var w = "";
            // This context serves the name lookups. GetDeletedString opens a separate context of
            // its own for each id.
            using (var db = UnitTestAware.FBEntities())
            {
                switch (where)
                {
                    case "AgentID":
                        result.WHERE_DESCRIPTION_1 = "Agent";
                        foreach (var s in id)
                        {
                            // Each piece must be a whole number, or Convert.ToInt64 throws
                            // FormatException. Find is called twice with the same key; DbSet.Find
                            // returns the already tracked entity on the second call instead of
                            // querying again.
                            long a = Convert.ToInt64(s);
                            w = w + ", " + db.FENSATIX_USER.Find(a).USER_NAME + " @ " + db.FENSATIX_USER.Find(a).FENSATIX_SERVER.SITE_NAME + ")" + GetDeletedString(a, "Agent") + "";
                        }
                        // Trim(',') removes the leading comma but not the space after it. For ids
                        // "5,7", w is ", <entry 5>, <entry 7>", and WHERE_1 becomes " <entry 5>,
                        // <entry 7>" with one leading space.
                        result.WHERE_1 = w.Trim(',');
                        break;
                    case "LineGroupID":
                        // Line groups are named by DESCRIPTION, and their deleted note comes from
                        // the server the line group belongs to.
                        result.WHERE_DESCRIPTION_1 = "LineGroup";
                        foreach (var s in id)
                        {
                            long a = Convert.ToInt64(s);
                            w = w + ", " + db.LINE_GROUP.Find(a).DESCRIPTION + " @ " + db.LINE_GROUP.Find(a).FENSATIX_SERVER.SITE_NAME + ")" + GetDeletedString(a, "LineGroup") + "";
                        }
                        result.WHERE_1 = w.Trim(',');
                        break;
                    case "QueueID":
                        // Queues use the same layout as line groups, with the queue's DESCRIPTION
                        // as the name.
                        result.WHERE_DESCRIPTION_1 = "Queue";
                        foreach (var s in id)
                        {
                            long a = Convert.ToInt64(s);
                            w = w + ", " + db.QUEUE.Find(a).DESCRIPTION + " @ " + db.QUEUE.Find(a).FENSATIX_SERVER.SITE_NAME + ")" + GetDeletedString(a, "Queue") + "";
                        }
                        result.WHERE_1 = w.Trim(',');
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// Reads WHERE_STRING, OPERATOR_STRING and VALUE_STRING as parallel comma lists: item i of
        /// each describes one filter, so all three need the same count and order. WHERE_STRING is
        /// split without a null check. Each filter becomes a label plus a text made of the operator
        /// followed directly by the looked-up name. The first three filters fill the WHERE slots,
        /// AGENT_ID adds a separate user list, and GROUPBY adds an optional grouping.
        /// </summary>
        private static QueryDetail BuildUserCallTotals(ReportView reportView)
        {
            var result = new QueryDetail();
            IEnumerable<string> keys = reportView.WHERE_STRING.Split(',');
            IEnumerable<string> ops = reportView.OPERATOR_STRING.Split(',');
            IEnumerable<string> value = reportView.VALUE_STRING.Split(',');
            List<KeyValuePair<string, string>> where = new List<KeyValuePair<string, string>>();

            KeyValuePair<string, string> WHERE = new KeyValuePair<string, string>();

            using (FBEntities db = UnitTestAware.FBEntities())
            {
                // The position in the three lists is the only thing that pairs a key with its
                // operator and value. Count and ElementAt walk the split arrays again on each
                // pass.
                for (int i = 0; keys.Count() > i; i++)
                {
                    switch (keys.ElementAt(i))
                    {
                        // UnitID holds a server id and is labelled Server, with a deleted note
                        // when that server is marked deleted. Key UnitID, operator "=" and value
                        // "4" give ("Server", "=" + site name of server 4).
                        case "UnitID":
                            long unit = Convert.ToInt64(value.ElementAt(i));
                            WHERE = new KeyValuePair<string, string>("Server", "" + ops.ElementAt(i) + "" + db.FENSATIX_SERVER.Find(unit).SITE_NAME + GetDeletedString(unit, "Server"));
                            where.Add(WHERE);
                            break;
                        // Terminator causes, scopes and states are shown by DESCRIPTION only, with
                        // no deleted note.
                        case "TerminatorID":
                            long TerminatorId = Convert.ToInt64(value.ElementAt(i));
                            WHERE = new KeyValuePair<string, string>("Terminator Cause",
                                "" + ops.ElementAt(i) + "" +
                                db.CALL_TERMINATOR.Find(TerminatorId).DESCRIPTION);
                            where.Add(WHERE);
                            break;
                        case "ScopeID":
                            long ScopeId = Convert.ToInt64(value.ElementAt(i));
                            WHERE = new KeyValuePair<string, string>("Scope",
                                "" + ops.ElementAt(i) + "" + db.SCOPE.Find(ScopeId).DESCRIPTION);
                            where.Add(WHERE);
                            break;
                        case "StateID":
                            long stateId = Convert.ToInt64(value.ElementAt(i));
                            // The call state label comes from the localized resources, unlike the
                            // fixed English labels of the other cases.
                            WHERE = new KeyValuePair<string, string>(Resources.Resources.Call_State,
                                "" + ops.ElementAt(i) + "" + db.STATE.Find(stateId).DESCRIPTION);
                            where.Add(WHERE);
                            break;
                        case "QueueID":
                            var QueueId = Convert.ToInt64(value.ElementAt(i));
                            WHERE = new KeyValuePair<string, string>("Queue",
                                "" + ops.ElementAt(i) + "" + db.QUEUE.Find(QueueId).DESCRIPTION + GetDeletedString(QueueId, "Queue"));
                            where.Add(WHERE);
                            break;
                        // Only the exact value string 108324 shows as Login. Every other value,
                        // including one with surrounding spaces, shows as Logout.
                        case "AgentStateID":
                            var AgentState = "";
                            AgentState = value.ElementAt(i) == "108324" ? "Login" : "Logout";
                            WHERE = new KeyValuePair<string, string>("Agent State",
                                "" + ops.ElementAt(i) + "" + AgentState + "");
                            where.Add(WHERE);
                            break;
                        // Any other key is treated as a plain column. Its label comes from
                        // CallDetail.GetColumnNames. Its value is URL-decoded, so %2C becomes a
                        // comma and + a space, and then HTML-encoded; HtmlText later decodes and
                        // re-encodes it, so it is not encoded twice.
                        default:
                            string where_descriptor = CallDetail.GetColumnNames(keys.ElementAt(i));
                            WHERE = new KeyValuePair<string, string>(where_descriptor,
                                "" + ops.ElementAt(i) + "" +
                                System.Net.WebUtility.HtmlEncode(System.Web.HttpUtility.UrlDecode(value.ElementAt(i))) + "");
                            where.Add(WHERE);
                            break;
                    }
                }
            }

            // add_where is the next free slot, from 1 to 3. Once it reaches 4, later filters are
            // passed over without error, so a fourth filter never reaches any output.
            int add_where = 1;
            foreach (KeyValuePair<string, string> kvp in where)
            {
                if (add_where == 1)
                {
                    result.WHERE_DESCRIPTION_1 = kvp.Key;
                    result.WHERE_1 = kvp.Value;
                    add_where += 1;
                }
                else if (add_where == 2)
                {
                    result.WHERE_DESCRIPTION_2 = kvp.Key;
                    result.WHERE_2 = kvp.Value;
                    add_where += 1;
                }
                else if (add_where == 3)
                {
                    result.WHERE_DESCRIPTION_3 = kvp.Key;
                    result.WHERE_3 = kvp.Value;
                    add_where += 1;
                }
            }
            // The agent list is separate from the WHERE slots and goes to USERS, which the
            // renderers print before the filters.
            if (!string.IsNullOrEmpty(reportView.AGENT_ID))
            {
                string[] users = reportView.AGENT_ID.Split(',');
                // user has one cell per id. Cells for ids not found stay null and are filtered out
                // before the join, so for "5,9" with 9 missing only the entry for 5 remains.
                string[] user = new string[users.Length];

                using (FBEntities db = UnitTestAware.FBEntities())
                {
                    for (int i = 0; i < users.Length; i++)
                    {
                        long a = Convert.ToInt64(users[i]);
                        FENSATIX_USER userFind = db.FENSATIX_USER.Find(a);
                        // A user that is no longer found is left out, as in BuildQueryWhere.
                        if (userFind == null) continue;
                        // Each entry is the user name, " @ ", the site name of the user's server,
                        // and any deleted note.
                        user[i] = "" + userFind.USER_NAME +
                                 " @ " + userFind.FENSATIX_SERVER.SITE_NAME + ")" + GetDeletedString(a, "Agent");
                    }
                }

                result.USERS_DESCRIPTION = "Agent(s)";
                result.USERS = string.Join(", ", user.Where(u => u != null));
            }
            // Here GROUPBY is optional; when it is empty, GROUP_BY stays unset and no grouping
            // line is rendered.
            if (!string.IsNullOrEmpty(reportView.GROUPBY))
            {
                result.GROUP_BY = reportView.GROUPBY.GetColumnNames();
            }
            return result;
        }

        /// <summary>
        /// Describes server, agent and queue filters for queue summary, queue summary matrix and
        /// agent history. Every value gets an "=" in front, since no operator string is read here.
        /// With WHERE_STRING, its keys and VALUE_STRING are parallel lists and the slots fill in
        /// order of appearance. Without it, SERVER_ID, AGENT_ID and QUEUE_ID go to the fixed slots
        /// 1, 2 and 3.
        /// </summary>
        private static QueryDetail BuildQueryScope(ReportView reportView)
        {
            var result = new QueryDetail();

            using (var db = UnitTestAware.FBEntities())
            {
                if (!string.IsNullOrEmpty(reportView.WHERE_STRING))
                {
                    string[] key = reportView.WHERE_STRING.Split(',');
                    string[] value = reportView.VALUE_STRING.Split(',');
                    var where = new List<KeyValuePair<string, string>>();

                    KeyValuePair<string, string> WHERE = new KeyValuePair<string, string>();
                    for (int i = 0; key.Count() > i; i++)
                    {
                        // Only ServerID, AgentID and QueueID are described. Any other key is
                        // skipped and does not take a slot.
                        switch (key[i])
                        {
                            case "ServerID":
                                var Unit = Convert.ToInt64(value[i]);
                                WHERE = new KeyValuePair<string, string>("Server", db.FENSATIX_SERVER.Find(Unit).SITE_NAME + GetDeletedString(Unit, "Server"));
                                where.Add(WHERE);
                                break;
                            case "AgentID":
                                Unit = Convert.ToInt64(value[i]);
                                WHERE = new KeyValuePair<string, string>("Agent", db.FENSATIX_USER.Find(Unit).USER_NAME + GetDeletedString(Unit, "Agent"));
                                where.Add(WHERE);
                                break;
                            case "QueueID":
                                Unit = Convert.ToInt64(value[i]);
                                WHERE = new KeyValuePair<string, string>("Queue", db.QUEUE.Find(Unit).DESCRIPTION + GetDeletedString(Unit, "Queue"));
                                where.Add(WHERE);
                                break;
                        }
                    }
                    // The "=" is added when a slot is filled, not when the pair is built. At most
                    // three slots are filled; later pairs are dropped.
                    int add_where = 1;

                    foreach (KeyValuePair<string, string> kvp in where)
                    {
                        if (add_where == 1)
                        {
                            result.WHERE_DESCRIPTION_1 = kvp.Key;
                            result.WHERE_1 = "=" + kvp.Value;
                            add_where += 1;
                        }
                        else if (add_where == 2)
                        {
                            result.WHERE_DESCRIPTION_2 = kvp.Key;
                            result.WHERE_2 = "=" + kvp.Value;
                            add_where += 1;
                        }
                        else if (add_where == 3)
                        {
                            result.WHERE_DESCRIPTION_3 = kvp.Key;
                            result.WHERE_3 = "=" + kvp.Value;
                            add_where += 1;
                        }
                    }
                }
                else
                {
                    // Fixed slots allow gaps: with only QUEUE_ID set, slots 1 and 2 stay empty and
                    // only WHERE_3 is filled. The renderers test each slot on its own, so a gap
                    // simply produces no line.
                    if (!string.IsNullOrEmpty(reportView.SERVER_ID))
                    {
                        result.WHERE_DESCRIPTION_1 = "Server";
                        var Unit = Convert.ToInt64(reportView.SERVER_ID);
                        result.WHERE_1 = "=" + db.FENSATIX_SERVER.Find(Unit).SITE_NAME + GetDeletedString(Unit, "Server");
                    }
                    if (!string.IsNullOrEmpty(reportView.AGENT_ID))
                    {
                        result.WHERE_DESCRIPTION_2 = "Agent";
                        // AGENT_ID is parsed here as one id, while BuildLimitedId and
                        // BuildUserCallTotals split it on commas. In this branch a value such as
                        // "5,7" makes Convert.ToInt64 throw FormatException.
                        var Unit = Convert.ToInt64(reportView.AGENT_ID);
                        result.WHERE_2 = "=" + db.FENSATIX_USER.Find(Unit).USER_NAME + GetDeletedString(Unit, "Agent");
                    }
                    if (!string.IsNullOrEmpty(reportView.QUEUE_ID))
                    {
                        result.WHERE_DESCRIPTION_3 = "Queue";
                        var Unit = Convert.ToInt64(reportView.QUEUE_ID);
                        result.WHERE_3 = "=" + db.QUEUE.Find(Unit).DESCRIPTION + GetDeletedString(Unit, "Queue");
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Builds filter slots for call detail, call totals and multi-call lifecycle reports from
        /// the parallel key, operator and value lists, as BuildUserCallTotals does, but with two
        /// extra gates. A key is described only if WHERE_STRING_ORIGINAL is set and contains it. A
        /// finished pair is kept only if SELECT_STRING is set and does not contain its value text.
        /// It also handles AgentIDs lists and zero ids that stand for no group, no queue or no
        /// call.
        /// </summary>
        private static QueryDetail BuildQueryWhere(ReportView reportView)
        {
            var result = new QueryDetail();
            IEnumerable<string> keys = reportView.WHERE_STRING.Split(',');
            IEnumerable<string> ops = reportView.OPERATOR_STRING.Split(',');
            IEnumerable<string> value = reportView.VALUE_STRING.Split(',');
            List<KeyValuePair<string, string>> where = new List<KeyValuePair<string, string>>();

            KeyValuePair<string, string> WHERE = new KeyValuePair<string, string>();

            using (FBEntities db = UnitTestAware.FBEntities())
            {
                for (int i = 0; keys.Count() > i; i++)
                {
                    // When WHERE_STRING_ORIGINAL is null, no key passes: where stays empty and
                    // every slot is left unset.
                    if (reportView.WHERE_STRING_ORIGINAL != null)
                    {
                        // Contains is a substring test on the whole string, so a key passes if it
                        // appears anywhere in it. For example, StateID passes whenever
                        // AgentStateID is present.
                        if (reportView.WHERE_STRING_ORIGINAL.Contains(keys.ElementAt(i)))
                        {
                            switch (keys.ElementAt(i))
                            {
                                // UnitID is a server id shown under the label Line Group. Zero
                                // gives the fixed text Not In A Group, with no operator in front
                                // and no database lookup.
                                case "UnitID":
                                    long unit = Convert.ToInt64(value.ElementAt(i));
                                    WHERE = unit == 0
                                        ? new KeyValuePair<string, string>("Line Group", "Not In A Group")
                                        : new KeyValuePair<string, string>("Line Group",
                                            "" + ops.ElementAt(i) + "" +
                                            db.FENSATIX_SERVER.Find(unit).SITE_NAME + "" +
                                            GetDeletedString(unit, "Server"));
                                    where.Add(WHERE);
                                    break;
                                // AgentIDs holds one or more agent ids joined by ':' inside one
                                // comma-separated item. For value "5:7", ids 5 and 7 are looked up
                                // in turn. Each agent found adds its name, " @ ", its site, any
                                // deleted note and ", "; ids not found are skipped.
                                case "AgentIDs":
                                    string agentString = "";
                                    string[] agentArray = value.ElementAt(i).Split(':');
                                    // A single id takes the else branch. It gives the same entry
                                    // format but has no trailing separator to strip, and a missing
                                    // agent adds nothing.
                                    if (agentArray.Length > 1)
                                    {
                                        for (int j = 0; j < agentArray.Length; j++)
                                        {
                                            var agentId = Convert.ToInt64(agentArray[j]);
                                            FENSATIX_USER agentFind = db.FENSATIX_USER.Find(agentId);
                                            if (agentFind != null)
                                            {
                                                // GetDeletedString receives "Agents", which it
                                                // handles exactly like "Agent".
                                                agentString += agentFind.USER_NAME + " @ " + agentFind.FENSATIX_SERVER.SITE_NAME + ")" + GetDeletedString(agentId, "Agents") + ", ";
                                            }
                                        }
                                        // Strips the trailing ", ". If none of the ids were found,
                                        // no entry is added, as with a single agent.
                                        if (agentString.Length == 0) break;
                                        agentString = agentString.Substring(0, agentString.Length - 2);
                                        WHERE = new KeyValuePair<string, string>("Agents",
                                            "" + ops.ElementAt(i) + "" + agentString);
                                        where.Add(WHERE);
                                    }
                                    else
                                    {
                                        var agentId = Convert.ToInt64(value.ElementAt(i));
                                        FENSATIX_USER agentFind = db.FENSATIX_USER.Find(agentId);
                                        if (agentFind != null)
                                        {
                                            agentString = agentFind.USER_NAME + " @ " + agentFind.FENSATIX_SERVER.SITE_NAME + ")" +
                                                          GetDeletedString(agentId, "Agents");
                                            WHERE = new KeyValuePair<string, string>("Agents",
                                                "" + ops.ElementAt(i) + "" + agentString);
                                            where.Add(WHERE);
                                        }
                                    }
                                    break;
                                case "TerminatorID":
                                    // Terminator and scope ids are looked up without a zero case.
                                    unit = Convert.ToInt64(value.ElementAt(i));
                                    WHERE = new KeyValuePair<string, string>("Terminator Cause",
                                        "" + ops.ElementAt(i) + "" +
                                        db.CALL_TERMINATOR.Find(unit).DESCRIPTION);
                                    where.Add(WHERE);
                                    break;
                                case "ScopeID":
                                    unit = Convert.ToInt64(value.ElementAt(i));
                                    WHERE = new KeyValuePair<string, string>("Scope",
                                        "" + ops.ElementAt(i) + "" + db.SCOPE.Find(unit).DESCRIPTION);
                                    where.Add(WHERE);
                                    break;
                                case "StateID":
                                    unit = Convert.ToInt64(value.ElementAt(i));
                                    // A StateID of zero shows the operator followed by No Call.
                                    // The UnitID and QueueID zero cases drop the operator instead.
                                    WHERE = unit == 0
                                        ? new KeyValuePair<string, string>(Resources.Resources.Call_State,
                                            "" + ops.ElementAt(i) + "" + "No Call")
                                        : new KeyValuePair<string, string>(Resources.Resources.Call_State,
                                            "" + ops.ElementAt(i) + "" + db.STATE.Find(unit).DESCRIPTION);
                                    where.Add(WHERE);
                                    break;
                                case "QueueID":
                                    unit = Convert.ToInt64(value.ElementAt(i));
                                    // A queue id of zero gives the fixed text Not In A Queue;
                                    // other ids give the operator, the queue name and any deleted
                                    // note.
                                    WHERE = unit == 0
                                        ? new KeyValuePair<string, string>("Queue", "Not In A Queue")
                                        : new KeyValuePair<string, string>("Queue",
                                            "" + ops.ElementAt(i) + "" +
                                            db.QUEUE.Find(unit).DESCRIPTION + "" +
                                            GetDeletedString(unit, "Queue"));
                                    where.Add(WHERE);
                                    break;
                                case "AgentStateID":
                                    var AgentState = "";
                                    // Same rule as in BuildUserCallTotals: only the exact string
                                    // 108324 maps to Login.
                                    AgentState = value.ElementAt(i) == "108324"
                                        ? "Login"
                                        : "Logout";
                                    WHERE = new KeyValuePair<string, string>("Agent State", "" + ops.ElementAt(i) + "" + AgentState + "");
                                    where.Add(WHERE);
                                    break;
                                default:
                                    // Plain columns get the same label lookup and URL-decode then
                                    // HTML-encode treatment as in BuildUserCallTotals.
                                    string where_descriptor = CallDetail.GetColumnNames(keys.ElementAt(i));
                                    WHERE = new KeyValuePair<string, string>(where_descriptor, "" + ops.ElementAt(i) + "" + System.Net.WebUtility.HtmlEncode(System.Web.HttpUtility.UrlDecode(value.ElementAt(i))) + "");
                                    where.Add(WHERE);
                                    break;
                            }
                        }
                    }
                }
            }

            // When SELECT_STRING is null, nothing is copied into the slots and the list built
            // above is discarded. Otherwise, a pair whose value text is found anywhere in
            // SELECT_STRING is left out and does not use up a slot. For example, "=Sales" is
            // skipped when SELECT_STRING contains "=Sales".
            if (reportView.SELECT_STRING != null)
            {
                int add_where = 1;
                foreach (var kvp in where)
                {
                    if (!reportView.SELECT_STRING.Contains(kvp.Value))
                    {
                        if (add_where == 1)
                        {
                            result.WHERE_DESCRIPTION_1 = kvp.Key;
                            result.WHERE_1 = kvp.Value;
                            add_where += 1;
                        }
                        else if (add_where == 2)
                        {
                            result.WHERE_DESCRIPTION_2 = kvp.Key;
                            result.WHERE_2 = kvp.Value;
                            add_where += 1;
                        }
                        else if (add_where == 3)
                        {
                            result.WHERE_DESCRIPTION_3 = kvp.Key;
                            result.WHERE_3 = kvp.Value;
                            add_where += 1;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Decodes, then encodes, so text that is already entity-encoded is not encoded twice: both
        /// "a &amp; b" and "a &amp;amp; b" come out as "a &amp;amp; b". It is used for the WHERE
        /// values, which hold encoded text from the plain-column cases and raw text from name
        /// lookups.
        /// </summary>
        private static string HtmlText(string value)
        {
            return System.Net.WebUtility.HtmlEncode(System.Net.WebUtility.HtmlDecode(value));
        }

        /// <summary>
        /// Renders the summary for the report page: a line break, the date-range block, then one
        /// QueryInformation block per non-empty QueryDetail field. The fixed order is users, the
        /// three filter slots, group-by, X-axis group-by, then selected fields. Every stored or
        /// looked-up string is HTML-encoded before it is written.
        /// </summary>
        public static string BuildQueryDetailHtml(ReportView rV)
        {
            string query = "<br />";
            // For named ranges the dates are recomputed from the range name at render time. For
            // "Custom Days", the stored start and end strings are shown as they are.
            if (rV.RANGE != "Custom Days")
            {
                // For named ranges the interval is computed from the range name and the user id
                // and comes back in UTC. USER_ID must be numeric for Convert.ToInt64.
                ReportInterval interval = DateTimeExtensions.GetIntervalForQueryString(rV.RANGE, DateTimeExtensions.MinDateFrom.agentevent, Convert.ToInt64(rV.USER_ID));
                // The user's stored time zone id must be known to the system; otherwise
                // FindSystemTimeZoneById throws TimeZoneNotFoundException.
                TimeZoneInfo zone = TimeZoneInfo.FindSystemTimeZoneById(UnitTestAware.UserTimeZone(Convert.ToInt64(rV.USER_ID)));
                DateTime Start = TimeZoneInfo.ConvertTimeFromUtc(interval.Start, zone);
                DateTime End = TimeZoneInfo.ConvertTimeFromUtc(interval.End, zone);
                // The "00 : 00" and "23 : 59" labels are fixed text. The converted start and end
                // follow them, formatted with the current culture's short date and time patterns.
                query +=
                    "<div id=\"QueryInformation\"> <span style =\"font-weight:700px; color:#801f1f\">" + System.Net.WebUtility.HtmlEncode(rV.RANGE.GetRealNames()) +
                    "</span><span style=\"font-size:16px; color: #000;\">&nbsp;&nbsp;&nbsp;&nbsp;00 : 00&nbsp;&nbsp;-&nbsp;&nbsp;" +
                    Start.ToShortDateString() + " " + Start.ToShortTimeString() +
                    "&nbsp;-&nbsp;&nbsp;23 : 59&nbsp;&nbsp;-&nbsp;&nbsp;" + End.ToShortDateString() + " " + End.ToShortTimeString() +
                    " </span> </div >";
            }
            else
            {
                // Custom start and end are stored strings, so they are HTML-encoded instead of
                // being formatted.
                query +=
                    "<div id=\"QueryInformation\"> <span style =\"font-weight:700px; color:#801f1f\">" + System.Net.WebUtility.HtmlEncode(rV.RANGE.GetRealNames()) +
                    "</span><span style=\"font-size:16px; color: #000;\">&nbsp;&nbsp;&nbsp;&nbsp;00 : 00&nbsp;&nbsp;-&nbsp;&nbsp;" +
                    System.Net.WebUtility.HtmlEncode(rV.START_TIME) +
                    "&nbsp;-&nbsp;&nbsp;23 : 59&nbsp;&nbsp;-&nbsp;&nbsp;" + System.Net.WebUtility.HtmlEncode(rV.END_TIME) +
                    " </span> </div >";
            }

            // BuildQueryDetail runs database lookups on each call, so each renderer calls it once
            // and reads all fields from that one result.
            QueryDetail result = BuildQueryDetail(rV);
            if (!string.IsNullOrEmpty(result.USERS_DESCRIPTION))
            {
                // USERS is already a joined, readable list, so a plain encode is enough here.
                query += "<div id=\"QueryInformation\">" +
                         "<span style=\"font-weight:700px; color:#801f1f\">" + System.Net.WebUtility.HtmlEncode(result.USERS_DESCRIPTION) + "&nbsp;</span>" +
                         "<span style=\"font-size:16px; color: #000;\"> " + System.Net.WebUtility.HtmlEncode(result.USERS);
            }

            // WHERE values go through HtmlText instead of a plain encode, because some of them
            // already hold entities.
            if (!string.IsNullOrEmpty(result.WHERE_DESCRIPTION_1))
            {
                query += "<div id=\"QueryInformation\"><span style=\"font-weight:700px; color:#801f1f\">" +
                         System.Net.WebUtility.HtmlEncode(result.WHERE_DESCRIPTION_1) + "&nbsp;</span>" +
                         "<span style=\"font-size:16px; color: #000;\"> " + HtmlText(result.WHERE_1);
            }

            if (!string.IsNullOrEmpty(result.WHERE_DESCRIPTION_2))
            {
                query += "<div id=\"QueryInformation\"><span style=\"font-weight:700px; color:#801f1f\">" +
                         System.Net.WebUtility.HtmlEncode(result.WHERE_DESCRIPTION_2) + "&nbsp;</span>" +
                         "<span style=\"font-size:16px; color: #000;\"> " + HtmlText(result.WHERE_2);
            }

            if (!string.IsNullOrEmpty(result.WHERE_DESCRIPTION_3))
            {
                query += "<div id=\"QueryInformation\"><span style=\"font-weight:700px; color:#801f1f\">" +
                         System.Net.WebUtility.HtmlEncode(result.WHERE_DESCRIPTION_3) + "&nbsp;</span>" +
                         "<span style=\"font-size:16px; color: #000;\"> " + HtmlText(result.WHERE_3);
            }

            if (!string.IsNullOrEmpty(result.GROUP_BY))
            {
                query += "<div id=\"QueryInformation\">" +
                         "<span style=\"font-weight:700px; color:#801f1f\">" +
                         "Group By&nbsp;</span>" +
                         "<span style=\"font-size:16px; color: #000;\"> " + System.Net.WebUtility.HtmlEncode(result.GROUP_BY);
            }

            // The X-axis grouping of matrix reports gets the same Group By label as the row
            // grouping, so the two lines differ only in their text and their order.
            if (!string.IsNullOrEmpty(result.GROUP_BY_X))
            {
                query += "<div id=\"QueryInformation\">" +
                         "<span style=\"font-weight:700px; color:#801f1f\">" +
                         "Group By&nbsp;</span>" +
                         "<span style=\"font-size:16px; color: #000;\"> " + System.Net.WebUtility.HtmlEncode(result.GROUP_BY_X);
            }

            if (!string.IsNullOrEmpty(result.SELECT))
            {
                query += "<div id=\"QueryInformation\">" +
                         "<span style=\"font-weight:700px; color:#801f1f\">" +
                         "Selected Fields&nbsp;</span>" +
                         "<span style=\"font-size:16px; color: #000;\"> " + System.Net.WebUtility.HtmlEncode(result.SELECT);
            }

            return query;
        }

        /// <summary>
        /// Renders the summary as CSV rows of the form "label,:,value". It starts with two newlines
        /// and then a range row holding the range name, start and end. For named ranges, the dates
        /// come from DateTime.ToString in the current culture. The range name and the custom start
        /// and end strings are written without quoting.
        /// </summary>
        public static string BuildQueryDetailCSV(ReportView rV)
        {
            string query = "\n";
            if (rV.RANGE != "Custom Days")
            {
                // The interval and time-zone conversion are the same as in BuildQueryDetailHtml;
                // only the date formatting differs.
                ReportInterval interval = DateTimeExtensions.GetIntervalForQueryString(rV.RANGE, DateTimeExtensions.MinDateFrom.agentevent, Convert.ToInt64(rV.USER_ID));
                TimeZoneInfo zone = TimeZoneInfo.FindSystemTimeZoneById(UnitTestAware.UserTimeZone(Convert.ToInt64(rV.USER_ID)));
                DateTime Start = TimeZoneInfo.ConvertTimeFromUtc(interval.Start, zone);
                DateTime End = TimeZoneInfo.ConvertTimeFromUtc(interval.End, zone);
                query +=
                    "\n" + rV.RANGE.GetRealNames() +
                    "," + Start.ToString() +
                    "," + End.ToString() +
                    "\n";
            }
            else
            {
                query +=
                    "\n" + rV.RANGE.GetRealNames() +
                    "," + rV.START_TIME +
                    "," + rV.END_TIME +
                    "\n";
            }

            if (rV.VALUE_STRING == null) rV.VALUE_STRING = System.Net.WebUtility.HtmlEncode(rV.VALUE_STRING);

            QueryDetail result = BuildQueryDetail(rV);
            if (!string.IsNullOrEmpty(result.USERS_DESCRIPTION))
            {
                // Replacing ", " with "," puts each agent in its own cell: "A, B" becomes "A,B",
                // so the row has four cells: the label, ":", A and B.
                query += "" + result.USERS_DESCRIPTION + ",:," + result.USERS.Replace(", ", ",") + "\n";
            }

            if (!string.IsNullOrEmpty(result.WHERE_DESCRIPTION_1))
            {
                // Agents rows are not quoted. The " @ " between name and site is removed, and the
                // ", " between agents stays, so the list spreads over several cells instead of
                // forming one quoted value.
                if(result.WHERE_DESCRIPTION_1 == "Agents"){
                    query += "" + result.WHERE_DESCRIPTION_1 + ",:," + System.Net.WebUtility.HtmlDecode(result.WHERE_1.Replace(" @ ", "")) + "\n";
                } else { 
                    // Other values are HTML-decoded, because the stored text may contain
                    // entities, and then quoted for CSV with their quotes doubled.
                    query += "" + result.WHERE_DESCRIPTION_1 + ",:," + System.Net.WebUtility.HtmlDecode(result.WHERE_1).CsvQuote() + "\n";
                }
            }

            if (!string.IsNullOrEmpty(result.WHERE_DESCRIPTION_2))
            {
                if (result.WHERE_DESCRIPTION_2 == "Agents")
                {
                    query += "" + result.WHERE_DESCRIPTION_2 + ",:," + System.Net.WebUtility.HtmlDecode(result.WHERE_2.Replace(" @ ", "")) + "\n";
                }
                else
                {
                     query += "" + result.WHERE_DESCRIPTION_2 + ",:," + System.Net.WebUtility.HtmlDecode(result.WHERE_2).CsvQuote() + "\n";
                }
            }

            if (!string.IsNullOrEmpty(result.WHERE_DESCRIPTION_3))
            {
                if (result.WHERE_DESCRIPTION_3 == "Agents")
                {
                    query += "" + result.WHERE_DESCRIPTION_3 + ",:," + System.Net.WebUtility.HtmlDecode(result.WHERE_3.Replace(" @ ", "")) + "\n";
                }
                else
                {
                    query += "" + result.WHERE_DESCRIPTION_3 + ",:," + System.Net.WebUtility.HtmlDecode(result.WHERE_3).CsvQuote() + "\n";
                }
            }

            // GROUP_BY, GROUP_BY_X and SELECT are written without quoting, so a comma inside them
            // starts a new cell.
            if (!string.IsNullOrEmpty(result.GROUP_BY))
            {
                query += "Group By,:," + result.GROUP_BY + "\n";
            }

            if (!string.IsNullOrEmpty(result.GROUP_BY_X))
            {
                query += "Group By,:," + result.GROUP_BY_X + "\n";
            }

            if (!string.IsNullOrEmpty(result.SELECT))
            {
                query += "Selected Fields,:," + result.SELECT + "\n";
            }

            return query;
        }

        /// <summary>
        /// Renders the summary as one line of text for logging. Parts are first joined with " || ",
        /// and at the end every " || " is turned into " : ". Before a user or WHERE value is
        /// appended, any " || " inside it is cut to " | ", so the final replace changes only the
        /// separators this method adds.
        /// </summary>
        public static string BuildQueryDetailElmah(ReportView rV)
        {
            string query = "";
            if (rV.RANGE != "Custom Days")
            {
                ReportInterval interval = DateTimeExtensions.GetIntervalForQueryString(rV.RANGE, DateTimeExtensions.MinDateFrom.agentevent, Convert.ToInt64(rV.USER_ID));
                TimeZoneInfo zone = TimeZoneInfo.FindSystemTimeZoneById(UnitTestAware.UserTimeZone(Convert.ToInt64(rV.USER_ID)));
                DateTime Start = TimeZoneInfo.ConvertTimeFromUtc(interval.Start, zone);
                DateTime End = TimeZoneInfo.ConvertTimeFromUtc(interval.End, zone);
                // The named-range form begins with "|| " and no leading space. The final replace
                // does not match that prefix, so the output starts with "|| "; the custom form has
                // no such prefix.
                query =
                    "|| " + rV.RANGE.GetRealNames() +
                    " || " + Start.ToString() +
                    " || " + End.ToString() +
                    " || ";
            }
            else
            {
                query =
                    rV.RANGE.GetRealNames() +
                    " || " + rV.START_TIME +
                    " || " + rV.END_TIME +
                    " || ";
            }

            QueryDetail result = BuildQueryDetail(rV);
            if (!string.IsNullOrEmpty(result.USERS_DESCRIPTION))
            {
                query += " || " + result.USERS_DESCRIPTION + " || " + result.USERS.Replace(" || ", " | ");
            }

            if (!string.IsNullOrEmpty(result.WHERE_DESCRIPTION_1))
            {
                // WHERE values are HTML-decoded so the log shows plain characters instead of
                // entities; the labels are written as they are.
                query += " || " + result.WHERE_DESCRIPTION_1 + " || " + System.Net.WebUtility.HtmlDecode(result.WHERE_1.Replace(" || ", " | "));
            }

            if (!string.IsNullOrEmpty(result.WHERE_DESCRIPTION_2))
            {
                query += " || " + result.WHERE_DESCRIPTION_2 + " || " + System.Net.WebUtility.HtmlDecode(result.WHERE_2.Replace(" || ", " | "));
            }

            if (!string.IsNullOrEmpty(result.WHERE_DESCRIPTION_3))
            {
                query += " || " + result.WHERE_DESCRIPTION_3 + " || " + System.Net.WebUtility.HtmlDecode(result.WHERE_3.Replace(" || ", " | "));
            }

            if (!string.IsNullOrEmpty(result.GROUP_BY))
            {
                // Group-by and selected-field parts start with ">>" and no separator, so they
                // attach directly to the previous text. ">> Group By || X" ends up as ">> Group By
                // : X".
                query += ">> Group By || " + result.GROUP_BY;
            }

            if (!string.IsNullOrEmpty(result.GROUP_BY_X))
            {
                query += ">> Group By X Axis || " + result.GROUP_BY_X;
            }

            if (!string.IsNullOrEmpty(result.SELECT))
            {
                query += ">> Selected Fields || " + result.SELECT;
            }
            // This single replace turns every separator built above into " : ".
            query = query.Replace(" || ", " : ");
            return query;
        }

        /// <summary>
        /// Uses the same blocks, order and encoding as BuildQueryDetailHtml, but without the
        /// leading &lt;br /&gt;, so the first block starts at the very beginning of the returned
        /// string.
        /// </summary>
        public static string BuildQueryDetailPdfHtml(ReportView rV)
        {
            string query = "";
            if (rV.RANGE != "Custom Days")
            {
                ReportInterval interval = DateTimeExtensions.GetIntervalForQueryString(rV.RANGE, DateTimeExtensions.MinDateFrom.agentevent, Convert.ToInt64(rV.USER_ID));
                TimeZoneInfo zone = TimeZoneInfo.FindSystemTimeZoneById(UnitTestAware.UserTimeZone(Convert.ToInt64(rV.USER_ID)));
                DateTime Start = TimeZoneInfo.ConvertTimeFromUtc(interval.Start, zone);
                DateTime End = TimeZoneInfo.ConvertTimeFromUtc(interval.End, zone);
                query += 
                    "<div id=\"QueryInformation\"> <span style =\"font-weight:700px; color:#801f1f\">" + System.Net.WebUtility.HtmlEncode(rV.RANGE.GetRealNames())+
                    "</span><span style=\"font-size:16px; color: #000;\">&nbsp;&nbsp;&nbsp;&nbsp;00 : 00&nbsp;&nbsp;-&nbsp;&nbsp;" +
                    Start.ToShortDateString() +" "+ Start.ToShortTimeString() +
                    "&nbsp;-&nbsp;&nbsp;23 : 59&nbsp;&nbsp;-&nbsp;&nbsp;" + End.ToShortDateString() + " " + End.ToShortTimeString() +
                    " </span> </div >";
            }
            else
            {
                query +=
                    "<div id=\"QueryInformation\"> <span style =\"font-weight:700px; color:#801f1f\">" + System.Net.WebUtility.HtmlEncode(rV.RANGE.GetRealNames()) +
                    "</span><span style=\"font-size:16px; color: #000;\">&nbsp;&nbsp;&nbsp;&nbsp;00 : 00&nbsp;&nbsp;-&nbsp;&nbsp;" +
                    System.Net.WebUtility.HtmlEncode(rV.START_TIME) +
                    "&nbsp;-&nbsp;&nbsp;23 : 59&nbsp;&nbsp;-&nbsp;&nbsp;" + System.Net.WebUtility.HtmlEncode(rV.END_TIME) +
                    " </span> </div >";
            }

            QueryDetail result = BuildQueryDetail(rV);
            if (!string.IsNullOrEmpty(result.USERS_DESCRIPTION))
            {
                query += "<div id=\"QueryInformation\">" +
                         "<span style=\"font-weight:700px; color:#801f1f\">" + System.Net.WebUtility.HtmlEncode(result.USERS_DESCRIPTION) + "&nbsp;</span>" +
                         "<span style=\"font-size:16px; color: #000;\"> " + System.Net.WebUtility.HtmlEncode(result.USERS);
            }

            if (!string.IsNullOrEmpty(result.WHERE_DESCRIPTION_1))
            {
                query += "<div id=\"QueryInformation\"><span style=\"font-weight:700px; color:#801f1f\">" + System.Net.WebUtility.HtmlEncode(result.WHERE_DESCRIPTION_1) + "&nbsp;</span>" +
                         "<span style=\"font-size:16px; color: #000;\"> " + HtmlText(result.WHERE_1);
            }

            if (!string.IsNullOrEmpty(result.WHERE_DESCRIPTION_2))
            {
                query += "<div id=\"QueryInformation\"><span style=\"font-weight:700px; color:#801f1f\">" + System.Net.WebUtility.HtmlEncode(result.WHERE_DESCRIPTION_2) + "&nbsp;</span>" +
                         "<span style=\"font-size:16px; color: #000;\"> " + HtmlText(result.WHERE_2);
            }

            if (!string.IsNullOrEmpty(result.WHERE_DESCRIPTION_3))
            {
                query += "<div id=\"QueryInformation\"><span style=\"font-weight:700px; color:#801f1f\">" + System.Net.WebUtility.HtmlEncode(result.WHERE_DESCRIPTION_3) + "&nbsp;</span>" +
                         "<span style=\"font-size:16px; color: #000;\"> " + HtmlText(result.WHERE_3);
            }

            if (!string.IsNullOrEmpty(result.GROUP_BY))
            {
                query += "<div id=\"QueryInformation\">" +
                         "<span style=\"font-weight:700px; color:#801f1f\">"+
                         "Group By&nbsp;</span>" +
                         "<span style=\"font-size:16px; color: #000;\"> " + System.Net.WebUtility.HtmlEncode(result.GROUP_BY);
            }

            if (!string.IsNullOrEmpty(result.GROUP_BY_X))
            {
                query += "<div id=\"QueryInformation\">" +
                         "<span style=\"font-weight:700px; color:#801f1f\">" +
                         "Group By&nbsp;</span>" +
                         "<span style=\"font-size:16px; color: #000;\"> " + System.Net.WebUtility.HtmlEncode(result.GROUP_BY_X);
            }

            if (!string.IsNullOrEmpty(result.SELECT))
            {
                query += "<div id=\"QueryInformation\">" +
                         "<span style=\"font-weight:700px; color:#801f1f\">" +
                         "Selected Fields&nbsp;</span>" +
                         "<span style=\"font-size:16px; color: #000;\"> " + System.Net.WebUtility.HtmlEncode(result.SELECT);
            }

            return query;
        }

        /// <summary>
        /// Maps a report type id to its localized display name from the resources. Ids not in the
        /// list return a single space, not an empty string.
        /// </summary>
        public static string GetTypeRealName(long typeID)
        {
            switch (typeID)
            {
                case (long)ReportType.CallDetail:
                    return Resources.Resources.Call_Detail;
                case (long)ReportType.CallTotals:
                    return Resources.Resources.Call_Totals;
                case (long)ReportType.LinesInUse:
                    return Resources.Resources.Lines_In_Use;
                case (long)ReportType.QueueSummary:
                    return Resources.Resources.Queue_Summary;
                case (long)ReportType.AgentSummary:
                    return Resources.Resources.Agent_Summary;
                case (long)ReportType.CallTotalsMatrix:
                    return Resources.Resources.Call_Totals_Matrix;
                case (long)ReportType.LinesInUseMatrix:
                    return Resources.Resources.Lines_In_Use_Matrix;
                case (long)ReportType.QueueSummaryMatrix:
                    return Resources.Resources.Queue_Summary_Matrix;
                case (long)ReportType.AgentSummaryMatrix:
                    return Resources.Resources.Agent_Summary_Matrix;
                case (long)ReportType.AgentHistory:
                    return Resources.Resources.Agent_History;
                case (long)ReportType.UserCallTotals:
                    return Resources.Resources.User_Call_Totals;
                case (long)ReportType.MultiCallLifecycle:
                    return Resources.Resources.Multi_Call_Lifecycle_Reports;
            }
            // The single space is returned for any id the switch does not match.
            return " ";
        }

        public static long GetTypeID(string type)
        {
            // Delegates the name-to-id lookup to UnitTestAware, the same class that supplies the
            // database contexts used here.
            return UnitTestAware.GetReportTypeId(type);
        }

        /// <summary>
        /// Returns " (deleted on month/day/year)" when the entity, or the server it belongs to, is
        /// marked deleted. It returns an empty string otherwise, and for any type not named in the
        /// switch. Each call opens its own database context, so the builders open one extra context
        /// per id they describe. The month, day and year come from DELETE_TIME without zero padding
        /// or culture formatting.
        /// </summary>
        public static string GetDeletedString(long id, string type)
        {
            string response = "";
            using (var db = UnitTestAware.FBEntities())
            {
                switch (type)
                {
                    case "Server":
                        {
                            // A server counts as deleted only when MAC is set and DELETE_TIME has
                            // a value; a server with a delete time but no MAC gives no note.
                            FENSATIX_SERVER srv = db.FENSATIX_SERVER.FirstOrDefault(s => s.FENSATIX_SERVER_ID == id && s.MAC != null && s.DELETE_TIME != default(DateTime?));
                            if (srv != null)
                            {
                                var date = srv.DELETE_TIME.Value.Month + "/" + srv.DELETE_TIME.Value.Day + "/" +srv.DELETE_TIME.Value.Year;
                                response = " (deleted on " + date + ")";
                            }
                            break;
                        }
                    case "Agent":
                    case "Agents":
                    {
                        // Agent and Agents share this branch. The user's server is found through
                        // the FENSATIX_SERVER navigation property and then checked with the same
                        // deleted test as above.
                        FENSATIX_USER usr = db.FENSATIX_USER.FirstOrDefault(u => u.FENSATIX_USER_ID == id);
                        var serverID = usr.FENSATIX_SERVER.FENSATIX_SERVER_ID;
                        FENSATIX_SERVER srv = db.FENSATIX_SERVER.FirstOrDefault(s => s.FENSATIX_SERVER_ID == serverID && s.MAC!=null && s.DELETE_TIME != default(DateTime?));
                        // The server's deletion takes priority. The agent's own DELETE_TIME is
                        // used only when its server is not marked deleted.
                        if (srv != null)
                        {
                            var date = srv.DELETE_TIME.Value.Month + "/" + srv.DELETE_TIME.Value.Day + "/" +srv.DELETE_TIME.Value.Year;
                            response = " (deleted on " + date + ")";
                        }
                        else if (usr.DELETE_TIME.HasValue)
                        {
                            var date = usr.DELETE_TIME.Value.Month + "/" + usr.DELETE_TIME.Value.Day + "/" + usr.DELETE_TIME.Value.Year;
                            response = " (deleted on " + date + ")";
                        }
                        break;
                    }
                    case "Queue":
                        {
                            // For queues and line groups, only the owning server's deletion
                            // produces a note; their own delete time is not read here.
                            QUEUE usr = db.QUEUE.FirstOrDefault(u => u.QUEUE_ID == id);
                            var serverID = usr.FENSATIX_SERVER.FENSATIX_SERVER_ID;
                            FENSATIX_SERVER srv = db.FENSATIX_SERVER.FirstOrDefault(s => s.FENSATIX_SERVER_ID == serverID && s.MAC!=null && s.DELETE_TIME != default(DateTime?));
                            if (srv != null)
                            {
                                var date = srv.DELETE_TIME.Value.Month + "/" + srv.DELETE_TIME.Value.Day + "/" +srv.DELETE_TIME.Value.Year;
                                response = " (deleted on " + date + ")";
                            }
                            break;
                        }
                    case "LineGroup":
                        {
                            LINE_GROUP usr = db.LINE_GROUP.FirstOrDefault(u => u.LINE_GROUP_ID == id);
                            var serverID = usr.FENSATIX_SERVER.FENSATIX_SERVER_ID;
                            FENSATIX_SERVER srv = db.FENSATIX_SERVER.FirstOrDefault(s => s.FENSATIX_SERVER_ID == serverID && s.MAC!=null && s.DELETE_TIME != default(DateTime?));
                            if (srv != null)
                            {
                                var date = srv.DELETE_TIME.Value.Month + "/" + srv.DELETE_TIME.Value.Day + "/" +srv.DELETE_TIME.Value.Year;
                                response = " (deleted on " + date + ")";
                            }
                            break;
                        }
                }
                // The result is returned from inside the using block, so the context is disposed
                // only after the response is built.
                return response;
            }
        }
    }
}
