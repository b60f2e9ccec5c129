/*
 * Classifies queue rows by call state: GetCallState reads the waiting-call column and invokes two
 * parameterless members on it in turn through cached dynamic call sites. Each Is…CallState method
 * then compares that result with its own fixed value. The wait-time getters all read the same
 * wait-time column as a double, whatever the state.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;

namespace BrasaDex.Query
{
    public partial class QueueSummaryQuery : BaseQuery
    {
        #region private fields
        /// <summary>
        /// Caches one call site per member name, so binding is reused across rows and threads.
        /// </summary>
        private static readonly ConcurrentDictionary<string, CallSite<Func<CallSite, object, object>>> memberCallSites =
            new ConcurrentDictionary<string, CallSite<Func<CallSite, object, object>>>();
        #endregion

        #region private methods
        private static dynamic CallMember(object target, string memberName)
        {
            // Binds a zero-argument method call on the receiver; typeof(QueueSummaryQuery) sets
            // the accessibility context for binding.
            CallSite<Func<CallSite, object, object>> site = memberCallSites.GetOrAdd(memberName, name =>
                CallSite<Func<CallSite, object, object>>.Create(Binder.InvokeMember(
                    CSharpBinderFlags.None,
                    name,
                    null,
                    typeof(QueueSummaryQuery),
                    new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) })));
            return site.Target(site, target);
        }

        private static dynamic GetCallState(dynamic row)
        {
            // The inner call's result becomes the receiver of the outer call.
            return CallMember(CallMember(row[WAITING_CALL_COL], global::A.VG.A(127222)), global::A.VG.A(139232));
        }

        private static bool IsFirstCallState(dynamic row)
        {
            return GetCallState(row) == global::A.VG.A(6391);
        }

        private static double GetFirstStateWaitTime(dynamic row)
        {
            return (double)row[WAIT_TIME_COL];
        }

        private static bool IsSecondCallState(dynamic row)
        {
            return GetCallState(row) == global::A.VG.A(6220);
        }

        private static double GetSecondStateWaitTime(dynamic row)
        {
            return (double)row[WAIT_TIME_COL];
        }

        private static bool IsThirdCallState(dynamic row)
        {
            return GetCallState(row) == global::A.VG.A(6211);
        }

        private static double GetThirdStateWaitTime(dynamic row)
        {
            return (double)row[WAIT_TIME_COL];
        }
        #endregion
    }
}
