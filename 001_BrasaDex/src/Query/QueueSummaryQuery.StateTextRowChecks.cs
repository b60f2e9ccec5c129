/*
 * Tests whether a row's event-type cell matches one of three state strings, and reads the row's
 * value cell as a double. The cell is turned into text by calling two argument-less members in
 * turn, each through a lazily built dynamic call site cached in a static field.
 */
using BrasaDex.Model;
using BrasaDex.Query.DTOModels;
using BrasaDex.Query.ExtensionClasses;
using BrasaDex.Services;
using System;
using System.Runtime.CompilerServices;
using MelbeRa;
using BrasaDex.Services.Redis;
using Microsoft.CSharp.RuntimeBinder;

namespace BrasaDex.Query
{
    /// <summary>
    /// Queries relevant to Queues.
    /// </summary>
    public partial class QueueSummaryQuery: BaseQuery
    {
        /// <summary>
        /// Null until the first InvokeMember call on it, then reused for every row.
        /// </summary>
        private static CallSite<Func<CallSite, object, object>> innerTextSite;
        private static CallSite<Func<CallSite, object, object>> outerTextSite;

        private static bool IsFirstState(object row)
        {
            return StateTextEquals(row, global::A.VG.A(6229));
        }

        private static double FirstStateValue(object row)
        {
            dynamic data = row;
            // Runtime conversion to double; throws if the cell's value cannot be converted.
            return (double)data[IndexValue];
        }

        private static bool IsSecondState(object row)
        {
            return StateTextEquals(row, global::A.VG.A(6236));
        }

        private static double SecondStateValue(object row)
        {
            dynamic data = row;
            return (double)data[IndexValue];
        }

        private static bool IsThirdState(object row)
        {
            return StateTextEquals(row, global::A.VG.A(6267));
        }

        private static double ThirdStateValue(object row)
        {
            dynamic data = row;
            return (double)data[IndexValue];
        }

        private static bool StateTextEquals(object row, string expected)
        {
            dynamic data = row;
            object cell = data[IndexEventType];
            // The inner member is invoked on the cell, then the outer member on its result.
            dynamic text = InvokeMember(ref outerTextSite, global::A.VG.A(139232), InvokeMember(ref innerTextSite, global::A.VG.A(127222), cell));
            // When both sides are strings at runtime, this compares their contents.
            return text == expected;
        }

        private static object InvokeMember(ref CallSite<Func<CallSite, object, object>> site, string memberName, object target)
        {
            if (site == null)
            {
                // The member name only matters here, so a site built once keeps binding its first
                // name.
                site = CallSite<Func<CallSite, object, object>>.Create(Binder.InvokeMember(CSharpBinderFlags.None, memberName, null, typeof(QueueSummaryQuery), new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
            }
            return site.Target(site, target);
        }
    }
}
