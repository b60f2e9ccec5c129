using BrasaDex;
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
namespace BrasaDex.Query
{
    public partial class QueueSummaryQuery : BaseQuery
    {
        /// <summary>
        /// One cached call site per member name, so each name is bound once per process and reused
        /// across rows and threads; GetOrAdd may build a site twice under a race, but only one is
        /// kept.
        /// </summary>
        private static readonly ConcurrentDictionary<string, CallSite<Func<CallSite, object, object>>> memberCallSites =
            new ConcurrentDictionary<string, CallSite<Func<CallSite, object, object>>>();

        private static object InvokeMemberByName(object target, string memberName)
        {
            CallSite<Func<CallSite, object, object>> site = memberCallSites.GetOrAdd(memberName, name =>
                CallSite<Func<CallSite, object, object>>.Create(Binder.InvokeMember(CSharpBinderFlags.None, name, null, typeof(QueueSummaryQuery),
                    new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) })));
            // Binding is against the runtime type of target, so a member missing on that type
            // throws RuntimeBinderException here rather than returning null.
            return site.Target(site, target);
        }

        private static bool AB(object row)
        {
            object cell = ((dynamic)row)[IndexEventType];
            // Calls two parameterless members in turn on the IndexEventType cell and compares the result as
            // text; a null cell throws before the comparison.
            object text = InvokeMemberByName(InvokeMemberByName(cell, global::A.VG.A(127222)), global::A.VG.A(139232));
            return (dynamic)text == global::A.VG.A(139225);
        }

        private static double bmp(object row)
        {
            // The explicit double conversion is done at run time, so a IndexValue value that is null or
            // cannot convert to double throws instead of counting as zero.
            return (double)((dynamic)row)[IndexValue];
        }

        private static bool BB(object row)
        {
            object cell = ((dynamic)row)[IndexEventType];
            object text = InvokeMemberByName(InvokeMemberByName(cell, global::A.VG.A(127222)), global::A.VG.A(139232));
            return (dynamic)text == global::A.VG.A(139225);
        }

        private static double bmq(object row)
        {
            return (double)((dynamic)row)[IndexValue];
        }

        private static bool CB(object row)
        {
            object cell = ((dynamic)row)[IndexEventType];
            object text = InvokeMemberByName(InvokeMemberByName(cell, global::A.VG.A(127222)), global::A.VG.A(139232));
            // Same test as AB and BB but against a different string, so CB selects a different set
            // of rows.
            return (dynamic)text == global::A.VG.A(6391);
        }

        private static double bmr(object row)
        {
            return (double)((dynamic)row)[IndexValue];
        }
    }
}
