// Stand-in for DDay.iCal's Todo (the DDay.iCal library is not to be had): a VTODO with a start,
// a description and recurrence rules; it yields the starts of its occurrences within a range.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DDay.iCal
{
    public sealed class Todo
    {
        public Todo()
        {
            RecurrenceRules = new List<RecurrencePattern>();
        }

        public iCalDateTime Start { get; set; }
        public string Description { get; set; }
        public IList<RecurrencePattern> RecurrenceRules { get; private set; }

        // DTSTART is always the first occurrence; each rule adds its own, and a start produced by
        // more than one rule is returned once. Both ends of the range are inclusive.
        internal IEnumerable<DateTime> GetOccurrenceStarts(DateTime startTime, DateTime endTime)
        {
            if (Start == null)
            {
                return Enumerable.Empty<DateTime>();
            }
            var starts = new SortedSet<DateTime> { Start.Value };
            foreach (var rule in RecurrenceRules)
            {
                starts.UnionWith(rule.GetStarts(Start.Value, endTime));
            }
            return starts.Where(s => s >= startTime && s <= endTime);
        }
    }
}
