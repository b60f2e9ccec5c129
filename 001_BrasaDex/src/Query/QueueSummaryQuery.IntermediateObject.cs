/*
 * Holds a plain record of per-queue call counts and times, plus static helpers that sort dynamic
 * rows into two categories and read each row's amount. A row's category comes from chaining two
 * parameterless method calls by reflection on its event-type cell and comparing the final result
 * with a category text. Amounts are the row's value cell converted to double.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using BrasaDex;

namespace BrasaDex.Query
{
    public partial class QueueSummaryQuery : BaseQuery
    {
        private const string InnerMemberName = "";
        private const string OuterMemberName = "";
        private const string FirstCategoryText = "";
        private const string SecondCategoryText = "";

        public class IntermediateObject
        {
            public DateTime datetime;
            public string queueName;
            public int callsWaiting;
            public int callsHandled;
            public double waitTime;
            public double talkTime;
            public int abandonCalls;
            public int outCalls;
            public int outAnsweredCalls;
            public int inCalls;
            public int inAnsweredCalls;
            public double inTalkTime;
            public double outTalkTime;
            public int incompleteCalls;
            public int inIncompleteCalls;
            public int outIncompleteCalls;
        }

        /// <summary>
        /// Invokes a public, parameterless instance method by name on target's runtime type; a null
        /// target fails at GetType, and a missing method throws MissingMethodException.
        /// </summary>
        private static object CallMember(object target, string memberName)
        {
            return target.GetType().InvokeMember(memberName, BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, null, target, null);
        }

        private static bool IsFirstCategoryRow(dynamic row)
        {
            // The comparison is bound at runtime, so a string result is compared by value with the
            // text.
            return (bool)((dynamic)CallMember(CallMember(row[IndexEventType], InnerMemberName), OuterMemberName) == FirstCategoryText);
        }

        private static double GetRowAmount(dynamic row)
        {
            // The cast follows the cell's runtime type, so an int cell such as 42 converts to
            // 42.0.
            return (double)row[IndexValue];
        }

        private static bool IsFirstCategoryRowForTotals(dynamic row)
        {
            // Same test as IsFirstCategoryRow.
            return (bool)((dynamic)CallMember(CallMember(row[IndexEventType], InnerMemberName), OuterMemberName) == FirstCategoryText);
        }

        private static double GetRowAmountForTotals(dynamic row)
        {
            return (double)row[IndexValue];
        }

        private static bool IsSecondCategoryRow(dynamic row)
        {
            // Same two-call chain, matched against the second category text.
            return (bool)((dynamic)CallMember(CallMember(row[IndexEventType], InnerMemberName), OuterMemberName) == SecondCategoryText);
        }

        private static double GetSecondCategoryAmount(dynamic row)
        {
            return (double)row[IndexValue];
        }
    }
}
