/*
 * Builds a queue summary entry from call-center detail records. CreateQueueSummaryDatamodel and
 * GetQueueSummaryDatamodel each open a SystemDba for the config's cluster, create a
 * QueueSummaryEntry, fill it through SetCommonQueueSummaryDatamodel and then call doCalcStatistics
 * on it. SetCommonQueueSummaryDatamodel fetches an hourly call summary through ExtensionInfoQuery
 * and walks its records. It adds answered, abandoned, overflowed and unanswered counts and queue
 * times into the entry and into an index-addressed accumulator, then queries the real-time status
 * of every agent it saw. GetQueueCallSummary, GetUserCallStatusSummary and
 * GetQueueUserStatusSummary wrap GetExtensionDetailedInfo with different filters and keep at most
 * its first result. The static call sites and Record helpers read fields of a dynamically typed
 * record.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Entity.SqlServer;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Transactions;
using Fensatix.Web.DAL.Model.Cdr;
using System.Linq.Expressions;
using System.Reflection;
using BrasaDex.Database;
using BrasaDex.Helper;
using BrasaDex.Mapper;
using BrasaDex.Mapper.Json;
using BrasaDex.Mapper.Json.Datamodel.Cra;
using BrasaDex.Mapper.SysDB;
using BrasaDex.Mapper.SysDB.Model;
using Microsoft.CSharp.RuntimeBinder;
using Resources;
using ArrayList = BrasaDex.Database.ArrayList;

namespace BrasaDex.Query
{
    public partial class QueueSummaryQuery : BaseQuery
    {
        /// <summary>
        /// Cached binder for the dynamic expression record[int]. The int argument is bound by its
        /// compile-time type, so an integer indexer is looked up on the record's runtime type.
        /// </summary>
        private static readonly CallSite<Func<CallSite, object, int, object>> RecordIndexSite =
            CallSite<Func<CallSite, object, int, object>>.Create(
                Microsoft.CSharp.RuntimeBinder.Binder.GetIndex(CSharpBinderFlags.None, typeof(QueueSummaryQuery),
                    new[]
                    {
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null)
                    }));

        /// <summary>
        /// Invokes a parameterless member, named by the given string, on the indexed field.
        /// RecordKeyEquals applies this site first.
        /// </summary>
        private static readonly CallSite<Func<CallSite, object, object>> InnerMemberSite = CreateMemberSite(global::A.VG.A(127222));

        /// <summary>
        /// Applied to the result of InnerMemberSite; its result is the value compared with the key
        /// string.
        /// </summary>
        private static readonly CallSite<Func<CallSite, object, object>> OuterMemberSite = CreateMemberSite(global::A.VG.A(139232));

        /// <summary>
        /// Binds == between a dynamic left operand and a constant string. The result is itself
        /// dynamic, so ToBoolSite turns it into a bool.
        /// </summary>
        private static readonly CallSite<Func<CallSite, object, string, object>> EqualsSite =
            CallSite<Func<CallSite, object, string, object>>.Create(
                Microsoft.CSharp.RuntimeBinder.Binder.BinaryOperation(CSharpBinderFlags.None, ExpressionType.Equal, typeof(QueueSummaryQuery),
                    new[]
                    {
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.Constant, null)
                    }));

        /// <summary>
        /// Implicit conversion to bool, used only on the result of EqualsSite.
        /// </summary>
        private static readonly CallSite<Func<CallSite, object, bool>> ToBoolSite =
            CallSite<Func<CallSite, object, bool>>.Create(
                Microsoft.CSharp.RuntimeBinder.Binder.Convert(CSharpBinderFlags.None, typeof(bool), typeof(QueueSummaryQuery)));

        /// <summary>
        /// Explicit conversion, so a numeric field such as a long is converted as a (double) cast
        /// would convert it.
        /// </summary>
        private static readonly CallSite<Func<CallSite, object, double>> ToDoubleSite =
            CallSite<Func<CallSite, object, double>>.Create(
                Microsoft.CSharp.RuntimeBinder.Binder.Convert(CSharpBinderFlags.ConvertExplicit, typeof(double), typeof(QueueSummaryQuery)));

        /// <summary>
        /// The single argument info describes the receiver, so the bound member is called with no
        /// further arguments.
        /// </summary>
        private static CallSite<Func<CallSite, object, object>> CreateMemberSite(string memberName)
        {
            return CallSite<Func<CallSite, object, object>>.Create(
                Microsoft.CSharp.RuntimeBinder.Binder.InvokeMember(CSharpBinderFlags.None, memberName, null, typeof(QueueSummaryQuery),
                    new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
        }

        /// <summary>
        /// Evaluates record[IndexEventType], then the two member calls, then == value, all bound at
        /// run time. If any step cannot bind on the record's actual type, a RuntimeBinderException
        /// is thrown instead of returning false.
        /// </summary>
        private static bool RecordKeyEquals(object record, string value)
        {
            var field = RecordIndexSite.Target(RecordIndexSite, record, IndexEventType);
            var inner = InnerMemberSite.Target(InnerMemberSite, field);
            var outer = OuterMemberSite.Target(OuterMemberSite, inner);
            var isEqual = EqualsSite.Target(EqualsSite, outer, value);
            return ToBoolSite.Target(ToBoolSite, isEqual);
        }

        /// <summary>
        /// Reads record[IndexValue] and converts it to double through the explicit-conversion site.
        /// </summary>
        private static double ReadRecordField(object record)
        {
            var field = RecordIndexSite.Target(RecordIndexSite, record, IndexValue);
            return ToDoubleSite.Target(ToDoubleSite, field);
        }

        /// <summary>
        /// Compares the record's key with the first fixed key string.
        /// </summary>
        private static bool RecordKeyMatchesFirst(object record)
        {
            return RecordKeyEquals(record, global::A.VG.A(6245));
        }

        /// <summary>
        /// Same result as ReadRecordField on the same record.
        /// </summary>
        private static double ReadRecordValue(object record)
        {
            return ReadRecordField(record);
        }

        /// <summary>
        /// Compares the record's key with the second fixed key string.
        /// </summary>
        private static bool RecordKeyMatchesSecond(object record)
        {
            return RecordKeyEquals(record, global::A.VG.A(6254));
        }

        /// <summary>
        /// Same result as ReadRecordField and ReadRecordValue.
        /// </summary>
        private static double ReadRecordValueAlt(object record)
        {
            return ReadRecordField(record);
        }

        /// <summary>
        /// Same comparison and key string as RecordKeyMatchesSecond.
        /// </summary>
        private static bool RecordKeyMatchesSecondAlt(object record)
        {
            return RecordKeyEquals(record, global::A.VG.A(6254));
        }

        /// <summary>
        /// Builds the summary for one array list. The entry carries the list's id and name, and the
        /// same id is passed on, so that list's composite members drive the agent and
        /// auto-attendant calculations. A non-null queueStatsInventory is used as given instead of
        /// fetching the group queue summary.
        /// </summary>
        public RealTimeStatusDatamodel.QueueSummaryEntry CreateQueueSummaryDatamodel(DTE config, Mapper.SysDB.Model.ArrayList arrayList, DateTime fromDateTime, DateTime toDateTime, bool isHistoricCall, AwInventoryCraqmodel queueStatsInventory)
        {
            // Every lookup in SetCommonQueueSummaryDatamodel runs while this SystemDba is open; it
            // is disposed only after doCalcStatistics.
            using (var sysDba = new SystemDba(clusterId: config.cluster_id))
            {
                var entry = new RealTimeStatusDatamodel.QueueSummaryEntry(CraConst.queryCategory_Queue, arrayList.arrayListId,
                   arrayList.arrayListName);
                SetCommonQueueSummaryDatamodel(config, sysDba, entry, fromDateTime, toDateTime, isHistoricCall, queueStatsInventory, arrayList.arrayListId);
                // Runs after all records are added, so the derived statistics see the final
                // totals.
                entry.doCalcStatistics(config);

                return entry;
            }
        }


        /// <summary>
        ///     Gets the general status for all queues
        /// </summary>
        /// <returns>The queue array status.</returns>
        public RealTimeStatusDatamodel.QueueSummaryEntry GetQueueSummaryDatamodel(DTE config, bool allQueues, int arrayId, DateTime fromDateTime, DateTime toDateTime, bool isHistoricCall)
        {
            // The SystemDba is created before the read-uncommitted scope, so the scope is disposed
            // first when the block ends.
            using (var sysDba = new SystemDba(clusterId: config.cluster_id))
            using (var systemTransactionScope = TransactionScopeBuilder.CreateReadUncommitted())
            {
                var response = new RealTimeStatusDatamodel.QueueSummaryEntry(CraConst.queryCategory_Queue);

                // Passes a null inventory, so the group queue summary is always fetched, and -1 as
                // array list id instead of a real list.
                SetCommonQueueSummaryDatamodel(config, sysDba, response, fromDateTime, toDateTime, isHistoricCall, null,-1);
                response.doCalcStatistics(config);

                // Complete is reached only after the statistics are computed. If an exception
                // escapes earlier, the scope is disposed without Complete and the transaction is
                // not committed.
                systemTransactionScope.Complete();
                return response;
            }
        }

        /// <summary>
        /// Fills statisticEntry in place. It seeds an accumulator and loads one hourly call
        /// summary. The first result's records are folded into the entry and the accumulator,
        /// auto-attendant groups are remapped, and each user agent's real-time status is read last.
        /// It returns early without filling anything if no inventory is available or the summary
        /// has no buckets.
        /// </summary>
        private void SetCommonQueueSummaryDatamodel(
            DTE config,
            SystemDba sysDba,
            RealTimeStatusDatamodel.QueueSummaryEntry statisticEntry,
            DateTime fromDateTime,
            DateTime toDateTime,
            bool isHistoricCall,
            AwInventoryCraqmodel queueStatsInventory,
            int arrayListId
            )
        {
            var extensionInfoQuery = new ExtensionInfoQuery();

            // ht is seeded from the entry and then addressed by fixed slots. 1, 14, 17, 18 and 20
            // take answered figures; 2, 23 and 24 take abandoned figures; 45 takes a per-member
            // share of answered calls.
            var ht = extensionInfoQuery.GetInitialEmptySummaryInfo(statisticEntry);
            // When no inventory is passed in, the group queue summary for the range is fetched. If
            // both are null the entry keeps only its seeded values.
            var qsi = queueStatsInventory ?? extensionInfoQuery.GetEqGroupQueueSummary(fromDateTime, toDateTime);
            if (qsi != null)
            {
                // Uses customerId -1 and non-optimized mode. Only the first item of the returned
                // list is read below, and only when its bucketCount is positive.
                IList<RealTimeStatusDatamodel.CraInfoExtensionDetailedResponseInfo> craExtInfo = extensionInfoQuery.GetQueueCallSummary(config, fromDateTime, toDateTime, -1,false);

                // if there is one data record we need to process it, analaze it and incorp

                if (craExtInfo.Count > 0 && craExtInfo[0].bucketCount > 0)
                {
                    // list stays null for historic calls unless the array list exists and its
                    // historic filter property is on. For live calls it is the composite whenever
                    // the array list exists.
                    ReadOnlyCollection<AwCompositeLineCraQmodel> list = null;
                    var arrayList = sysDba.GetArrayListDtoM(arrayListId);

                    if (isHistoricCall)
                    {
                        if (arrayList != null)
                        {
                            var crraCallHistoricProperties = arrayList.ArrayListProperties.ToList().GetCustomProperties(CraConst.programElementId_CallHistoricFilterConfiguration);
                            // The property is converted with false as the fallback, so a missing
                            // or unconvertible value means no filtering for historic calls.
                            var shouldFilter = Converters.ToBool(crraCallHistoricProperties.Get(CraConst.propertyName_IsCallHistoricFilterConfigurationFilterCallCenterEnabled), false);

                            if (shouldFilter)
                            {
                                list = arrayList.ArrayListComposite;
                            }
                        }
                    }
                    else
                    {
                        if (arrayList != null)
                        {
                            list = arrayList.ArrayListComposite;
                        }
                    }

                    Dictionary<string, HashSet<string>> userExtByAlwGroupMap = null;
                    Dictionary<string, HashSet<string>> calcUserExtByAlwGrpMap = null;

                    // Without a list both maps stay null, and the null-conditional calls below
                    // skip all group remapping.
                    if (list != null)
                    {
                        userExtByAlwGroupMap = Utilities.GetAllwGroupToUserExtensions(list);
                        // The copy has its own keys but shares the HashSet values with
                        // userExtByAlwGroupMap, so only key changes are independent.
                        calcUserExtByAlwGrpMap = new Dictionary<string, HashSet<string>>(userExtByAlwGroupMap);
                    }

                    // go through all the records combine them by queue, agent and results

                    var extensioninfo = craExtInfo[0];
                    // Holds the distinct names of user-type records. These names feed the IN
                    // clause of the status query after the loop.
                    HashSet<string> agents = new HashSet<string>();
                    foreach (var record in extensioninfo.records)
                    {
                        // Column 4 holds the endpoint group type and column 5 its name. The casts
                        // throw if a record holds other types there.
                        string type = (string)record[4];
                        string name = (string)record[5];
                        DWS endpoints = DWS.None;

                        if (type == CraConst.epGroupTypeUser)
                        {
                            endpoints = (DWS) record[8];
                            agents.Add(name);
                        }
                        if (type == CraConst.epGroupTypeAutoAttendant)
                        {
                            // Sums column 2 over every record whose name equals this record's
                            // name, so the total covers all results of this attendant. For
                            // example, rows for the attendant with counts 3 and 2 give 5. The sum
                            // is recomputed for each such record.
                            var aaCounts = (from q in extensioninfo.records where (string) record[5] == (string)q[5] select (long)q[2]).Sum();
                            // Only attendants whose total count reaches
                            // CraConst.defaultQueueCountForGroupReporting get their allowed group
                            // moved to their own name.
                            if (aaCounts >= CraConst.defaultQueueCountForGroupReporting)
                            {
                                KeyValuePair<string, HashSet<string>> pairList;
                                var autoAttendant = sysDba.GetAutoAttendant(name);
                                if (autoAttendant == null)
                                {
                                    // continue leaves the loop body, so this record adds nothing
                                    // to the datum totals, the entry or ht.
                                    continue;
                                }

                                var ext = autoAttendant.autoAttdOutboundExts?.outpbExtension1;
                                if (ext != null)
                                {
                                    // Takes the first allowed group whose extension set contains
                                    // the outbound extension. With a null map or no match, the
                                    // default pair with a null key and null value results.
                                    pairList = userExtByAlwGroupMap?.Where(f => f.Value.Contains(ext)).Select(k => k)
                                        .FirstOrDefault() ?? new KeyValuePair<string, HashSet<string>>();
                                    // The default pair means no group was found, so nothing is
                                    // moved.
                                    if (pairList.Equals(new KeyValuePair<string, HashSet<string>>()) == false)
                                    {
                                        calcUserExtByAlwGrpMap?.Remove(pairList.Key);
                                        // The indexer replaces the entry if name is already a key. That happens if a
                                        // second outbound extension, or a later record for the
                                        // same attendant, maps again after this one. Remove only
                                        // clears the old group key, not name.
                                        if (calcUserExtByAlwGrpMap != null)
                                        {
                                            calcUserExtByAlwGrpMap[name] = pairList.Value;
                                        }
                                    }
                                }

                                // Repeats the remapping for the second outbound extension, which
                                // may move a second group under the same attendant name.
                                ext = autoAttendant.autoAttdOutboundExts?.outpbExtension2;
                                if (ext != null)
                                {
                                    pairList = userExtByAlwGroupMap?.Where(f => f.Value.Contains(ext)).Select(k => k)
                                        .FirstOrDefault() ?? new KeyValuePair<string, HashSet<string>>();
                                    if (pairList.Equals(new KeyValuePair<string, HashSet<string>>()) == false)
                                    {
                                        calcUserExtByAlwGrpMap?.Remove(pairList.Key);
                                        if (calcUserExtByAlwGrpMap != null)
                                        {
                                            calcUserExtByAlwGrpMap[name] = pairList.Value;
                                        }
                                    }
                                }
                            }
                        }

                        // These columns are read for every result type. In the abandoned branch,
                        // answered_in_q_time is also added to the abandoned queue-time totals.
                        var answered_in_q_time = (long)record[14];
                        var weighted_total_max_q_time = (long)record[17];
                        var vq_time = (long)record[18];
                        var q_max_time = (long)record[20];

                        var reportGroup = new RealTimeStatusDatamodel.ReportGroup(type, name);
                        // Only the first datum that matches the record's type and name gets its
                        // totals raised, because of the break.
                        foreach (var datum in statisticEntry.data)
                        {
                            if (datum.IsMatch(reportGroup) == true)
                            {
                                datum.total_count_in_vq_and_avail_users_q += (long)record[17];
                                datum.total_count_in_vq_and_avail_users_q_time += (long)record[21];
                                datum.total_count_in_vq_and_unavail_users_time += (long)record[22];
                                break;
                            }
                        }

                        // Column 3 holds the call result. Any value other than the four cases adds
                        // no count to the entry.
                        switch (record[3])
                        {
                            case "answered":
                                // Column 2 is the call count. Columns 10 to 13 feed the four
                                // in-queue bands, and columns 19 and 23 feed the total queue
                                // times.
                                statisticEntry.answered += (long)record[2];
                                statisticEntry.answered_in_q0 += (long)record[10];
                                statisticEntry.answered_in_q1 += (long)record[11];
                                statisticEntry.answered_in_q2 += (long)record[12];
                                statisticEntry.answered_in_q3 += (long)record[13];
                                statisticEntry.answered_in_q_time += answered_in_q_time;
                                statisticEntry.weighted_total_answered_in_q_time += weighted_total_max_q_time;

                                statisticEntry.total_vq_and_q_time += (long)record[19];
                                statisticEntry.total_q_time += (long)record[23];
                                switch (type)
                                {
                                    case "user":
                                        // User-type answered figures go into the answered slots of
                                        // ht.
                                        ht[1] += (long)record[2];
                                        ht[14] += answered_in_q_time;
                                        ht[17] += weighted_total_max_q_time;
                                        ht[18] += vq_time;
                                        ht[20] += q_max_time;
                                        if (arrayList != null)
                                        {
                                            // Reads the array list's full composite rather than
                                            // the filtered list, so this share is taken even for
                                            // historic calls with filtering off.
                                            List<AwCompositeLineCraQmodel> compositeList = arrayList.ArrayListComposite.Where(user => user.MemberName == name).ToList();
                                            if (compositeList.Count > 0 )
                                            {
                                                // Spreads the count evenly over the composite rows
                                                // named after this user. For example, a count of 10
                                                // with 4 matching rows adds 2.5 to slot 45. No rows
                                                // means nothing is added.
                                                ht[45] += ((double)(long)record[2] / compositeList.Count);
                                            }
                                            
                                        }
                                        break;
                                    case "aa":
                                        {
                                            // An unknown attendant triggers continue. The entry's
                                            // answered totals and the datum totals for this record
                                            // were already added above, but ht gets nothing.
                                            var autoAttendant = sysDba.GetAutoAttendant(name);
                                            if (autoAttendant == null)
                                            {
                                                continue;
                                            }

                                            // extsFallShortOfMax counts the outbound extensions
                                            // found on fewer composite rows than
                                            // statisticEntry.totalUsers; numberOfLinesInAA counts
                                            // the non-null outbound extensions.
                                            var extsFallShortOfMax = 0;
                                            string ext;
                                            var numberOfLinesInAA = 0;
                                            if ((ext = autoAttendant.autoAttdOutboundExts?.outpbExtension1) != null)
                                            {
                                                numberOfLinesInAA++;
                                                // list is only non-null when the array list exists
                                                // and, for historic calls, the filter property is
                                                // on. A null list is counted as empty.
                                                var cntUserExtInArchitectArrayforAA =
                                                    (from f in (list ?? Enumerable.Empty<AwCompositeLineCraQmodel>()) where f.MemberExtension == ext select f)
                                                    .Count();

                                                if (cntUserExtInArchitectArrayforAA < (int)statisticEntry.totalUsers)
                                                {
                                                    extsFallShortOfMax++;
                                                }
                                            }

                                            if ((ext = autoAttendant.autoAttdOutboundExts?.outpbExtension2) != null)
                                            {
                                                numberOfLinesInAA++;
                                                var cntUserExtInArchitectArrayforAA =
                                                    (from f in (list ?? Enumerable.Empty<AwCompositeLineCraQmodel>()) where f.MemberExtension == ext select f)
                                                    .Count();
                                                if (cntUserExtInArchitectArrayforAA < (int)statisticEntry.totalUsers)
                                                {
                                                    extsFallShortOfMax++;
                                                }
                                            }

                                            // With no outbound extension, slot 45 is left
                                            // unchanged but the time slots below are still added.
                                            if (numberOfLinesInAA > 0)
                                            {
                                                var val = (double)(long)record[2] / numberOfLinesInAA;
                                                var avgVal = Math.Round(val, MidpointRounding.AwayFromZero);
                                                // For example, a count of 7 over 2 extensions gives
                                                // 3.5, which rounds to 4. If one extension falls
                                                // short, 4 + 4 × (1 / 2.0) = 6 is added.
                                                ht[45] += avgVal + avgVal * (extsFallShortOfMax / (double)numberOfLinesInAA);
                                            }

                                            ht[17] += weighted_total_max_q_time;
                                            ht[18] += vq_time;
                                            ht[20] += q_max_time;
                                            ht[14] += answered_in_q_time;
                                        }
                                        break;
                                    case "exclude":
                                        // don't do anything but not put it into the switch as unknown
                                        break;
                                    default:
                                        break;
                                }
                                break;
                            case "abandoned":
                                // Same column layout as the answered case, but the totals go to
                                // the abandoned fields.
                                statisticEntry.abandoned += (long)record[2];
                                statisticEntry.abandoned_in_q0 += (long)record[10];
                                statisticEntry.abandoned_in_q1 += (long)record[11];
                                statisticEntry.abandoned_in_q2 += (long)record[12];
                                statisticEntry.abandoned_in_q3 += (long)record[13];
                                statisticEntry.total_abandoned_in_q_time += answered_in_q_time;
                                statisticEntry.weighted_total_abandoned_in_q_time += weighted_total_max_q_time;
                                switch (type)
                                {
                                    case "user":
                                        // User-type abandoned figures go into slots 2, 23 and 24.
                                        // The attendant case adds only the time slots.
                                        ht[2] += (long)record[2];
                                        ht[24] += answered_in_q_time;
                                        ht[23] += weighted_total_max_q_time;
                                        break;
                                    case "aa":
                                        {
                                            ht[23] += weighted_total_max_q_time;
                                            ht[24] += answered_in_q_time;
                                        }
                                        break;
                                    case "exclude":
                                        // don't do anything but not put it into the switch as unknown
                                        break;
                                }
                                break;
                            case "overflow":
                                // Overflowed and unanswered records only add their column 2 count;
                                // they touch neither ht nor the time totals.
                                statisticEntry.overflowed += (long)record[2];
                                break;
                            case "unanswered":
                                statisticEntry.unanswered += (long)record[2];
                                break;
                        }
                    }
                    // The largest queue depth is taken from the summary as a whole, not from the
                    // records.
                    statisticEntry.largestQueueDepth = extensioninfo.cqmax;


                    using (var connexion = new DsnConnection(conf: config, cluster: config.cluster_id))
                    using (var command = connexion.Builder.Create())
                    {
                        // AddInSqlClause receives the agent names, and its return value is placed
                        // into the IN template. The same ArrayList then becomes the command's
                        // parameters, so the clause and its values stay together.
                        var parametersForInQuery = new ArrayList();
                        string sqlIN = string.Format(CultureInfo.CurrentCulture, global::A.VG.A(183394), parametersForInQuery.AddInSqlClause(agents.ToArray()));
                        command.ConnectionType = Database.IConnection.ConnectionType.CR;
                        command.SelectStatementOrProcedureName = string.Format(CultureInfo.CurrentCulture, global::A.VG.A(183404), sqlIN);
                        command.Parameters = parametersForInQuery;


                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read() == true)
                            {
                                // Each row gives a name and an int status count to the entry. The
                                // casts throw if a column is DBNull or of another type.
                                statisticEntry.GetUserStatusCountRealTime((string)reader[0], (int)reader[1]);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        ///     Query Call records by queue with result and date filters. Expect 2-4 rows
        /// </summary>
        /// <param name="fromDateTime">From date time.</param>
        /// <param name="toDateTime">To date time.</param>
        /// <returns>Rows by queue with earliestCallStart, latestCallStart</returns>
        public IList<RealTimeStatusDatamodel.CraInfoExtensionDetailedResponseInfo> GetQueueCallSummary(DTE config, DateTime fromDateTime, DateTime toDateTime, int customerId, bool isOptimized)
        {
            // Returns a list with at most one element, the first response of
            // GetExtensionDetailedInfo. It is empty when there is no response.
            var queueDataResult = new List<RealTimeStatusDatamodel.CraInfoExtensionDetailedResponseInfo>();
            var extInfoQuery = new ExtensionInfoQuery();
            // Only these three call types are included in the summary.
            CallCenterTypes.CallTypes[] callType = { CallCenterTypes.CallTypes.queuetransfer, CallCenterTypes.CallTypes.queue, CallCenterTypes.CallTypes.call };

            var calcResolutions = new[] { ReportingConst.detailedResolutionHour };

            // double hack here for a bug.
            // we are going to lie to the DB and tell it that the fromdate to is for hour averging.
            var fromDateTimeAdjusted = fromDateTime.AddDays(-1).Date;
            // The range is widened to whole days. A from time on day D moves to midnight of day
            // D−1. A to time on day D moves to midnight of D+1, then back one day and one second,
            // ending at 23:59:59 on day D−1.
            var toDateTimeAdjusted = toDateTime.AddDays(1).Date.AddDays(-1).AddSeconds(-1);

            // Requests hourly resolution under the CRA info group. It adds a filter on the call
            // type field built from the three types joined by a separator, a qualifier that
            // excludes on call result, and a single Windows TSPI phone endpoint mapping for queue
            // call-center data.
            var response = extInfoQuery.GetExtensionDetailedInfo(config, fromDateTimeAdjusted, toDateTimeAdjusted, isOptimized,
                                    ReportingConst.infoGroupIdCra, -1, 0, true, calcResolutions, null,
                                    new[] { string.Format(CultureInfo.InvariantCulture, global::A.VG.A(183411), CallCenterTypes.CallDataFields.callType, string.Join(global::A.VG.A(13903), callType, global::A.VG.A(125766)), string.Empty) },
                                    new[] { new RealTimeStatusDatamodel.CraInfoExtensionDetailedResponseQualifier(-1, CallCenterTypes.CallDataFields.callResult, CraConst.filterType_Exclude) },
                                    new[] { new UserInfoForMapping(-1, CustomerViewInformation.EndpointGroupType.EpGroupTypePhoneWinTspi, -1, false, CraConst.queueCallCenterDataType) });

            // Any responses after the first are dropped.
            if (response.Count > 0)
                queueDataResult.Add(response[0]);

            return queueDataResult;
        }

        /// <summary>
        ///     Query Call records by Call Center Status. Expect 2 rows
        /// </summary>
        /// <param name="fromDateTime">From date time.</param>
        /// <param name="toDateTime">To date time.</param>
        /// <returns>Rows by queue with earliestCallStart, latestCallStart</returns>
        public IList<RealTimeStatusDatamodel.CraInfoExtensionDetailedResponseInfo> GetUserCallStatusSummary(DTE config, DateTime fromDateTime, DateTime toDateTime, int customerId)
        {
            var queueDataResult = new List<RealTimeStatusDatamodel.CraInfoExtensionDetailedResponseInfo>();
            var extInfoQuery = new ExtensionInfoQuery();
            // Builds a SQL fragment that restricts R to queue call-center data and groups by
            // extended data, forward target, final attendant group id, final endpoint group name
            // and queue position. It is concatenated directly from the field names and the data
            // type constant.
            string queueClause = " and R." + CallCenterTypes.CallDataFields.callType + " = " + CraConst.queueCallCenterDataType + " " +
                                       "group by R." + CallCenterTypes.CallDataFields.extendedData + " , " +
                                       "R." + CallCenterTypes.CallDataFields.fwdTarget1 + ", R." + CallCenterTypes.CallDataFields.finalUcdAAGrpId + "," +
                                       "R." + CallCenterTypes.CallDataFields.finalEpGroupName + ", R." + CallCenterTypes.CallDataFields.ucdQPosition;

            var calcResolutions = new[] { ReportingConst.detailedResolutionHour };

            // Uses the call range as given, with no day widening, and passes the grouping fragment
            // as the only extra filter and no qualifier.
            var response = extInfoQuery.GetExtensionDetailedInfo(config, fromDateTime, toDateTime, CraConst.infoGroupIdCra, -1, 0, true, calcResolutions, null,
                new[] { queueClause }, null,
                new[] { new UserInfoForMapping(-1, CustomerViewInformation.EndpointGroupType.EpGroupTypePhoneWinTspi, -1, false, CraConst.queueCallCenterDataType) });

            // Keeps only the first response, as the other wrappers do.
            if (response.Count > 0)
                queueDataResult.Add(response[0]);

            return queueDataResult;
        }

        /// <summary>
        ///     Query Call records by Call Center Status. Expect 2 rows
        /// </summary>
        /// <param name="fromDateTime">From date time.</param>
        /// <param name="toDateTime">To date time.</param>
        /// <returns>Rows by queue with earliestCallStart, latestCallStart</returns>
        public IList<RealTimeStatusDatamodel.CraInfoExtensionDetailedResponseInfo> GetQueueUserStatusSummary(DTE config, DateTime fromDateTime, DateTime toDateTime, int customerId, int id)
        {
            var queueDataResult = new List<RealTimeStatusDatamodel.CraInfoExtensionDetailedResponseInfo>();
            var extInfoQuery = new ExtensionInfoQuery();

            var calcResolutions = new[] { ReportingConst.detailedResolutionHour };

            // Unlike the other wrappers, it passes id where they pass 0, and it sets no filter or
            // qualifier, so only the range and mapping restrict the query.
            var response = extInfoQuery.GetExtensionDetailedInfo(config, fromDateTime, toDateTime, CraConst.infoGroupIdCra, -1, id, true, calcResolutions, null,
            null, null,
                new[] { new UserInfoForMapping(-1,  CustomerViewInformation.EndpointGroupType.EpGroupTypePhoneWinTspi, -1, false, CraConst.queueCallCenterDataType) });

            // An empty list results when GetExtensionDetailedInfo returns nothing.
            if (response.Count > 0)
                queueDataResult.Add(response[0]);

            return queueDataResult;
        }
    }
}
