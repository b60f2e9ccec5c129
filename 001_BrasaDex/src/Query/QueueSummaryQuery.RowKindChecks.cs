/*
 * Sorts query rows into three kinds and reads each row's IndexValue cell as a double, all through
 * late binding. GetRowKind runs two member calls through InvokeByName, and each kind check
 * compares that result with a different key.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;
using BrasaDex.Models;

namespace BrasaDex.Query
{
    public partial class QueueSummaryQuery : BaseQuery
    {
        private static object InvokeByName(object target, string memberName)
        {
            // A new call site is built on each call. It binds a zero-argument member by name on
            // the target's runtime type, and a missing member throws RuntimeBinderException.
            CallSite<Func<CallSite, object, object>> site = CallSite<Func<CallSite, object, object>>.Create(
                Binder.InvokeMember(CSharpBinderFlags.None, memberName, null, typeof(QueueSummaryQuery),
                    new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
            return site.Target(site, target);
        }

        private static dynamic GetRowKind(object row)
        {
            // Reads the category cell by the indexer key IndexEventType; the method names applied to it come
            // from global::A.VG.A lookups.
            object cell = ((dynamic)row)[IndexEventType];
            // The first named member is called on the cell, and the second is called on that
            // result.
            return InvokeByName(InvokeByName(cell, global::A.VG.A(127222)), global::A.VG.A(139232));
        }

        private static bool IsRowOfFirstKind(object row)
        {
            // Since GetRowKind is dynamic, this == is resolved at runtime.
            return GetRowKind(row) == global::A.VG.A(6220);
        }

        private static double GetFirstKindValue(object row)
        {
            // The explicit cast throws if the cell under IndexValue is null or not convertible to double.
            return (double)((dynamic)row)[IndexValue];
        }

        private static bool IsRowOfSecondKind(object row)
        {
            return GetRowKind(row) == global::A.VG.A(6211);
        }

        private static double GetSecondKindValue(object row)
        {
            // This is the same read as GetFirstKindValue and does not check the row's kind.
            return (double)((dynamic)row)[IndexValue];
        }

        private static bool IsRowOfThirdKind(object row)
        {
            return GetRowKind(row) == global::A.VG.A(6398);
        }

        private static double GetThirdKindValue(object row)
        {
            return (double)((dynamic)row)[IndexValue];
        }
    }
}
