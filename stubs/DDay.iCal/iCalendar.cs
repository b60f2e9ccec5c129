// Stand-in for DDay.iCal's iCalendar (the DDay.iCal library is not to be had): a calendar of to-dos
// that lists the occurrences of its components within a range, earliest first.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DDay.iCal
{
    public sealed class iCalendar
    {
        public iCalendar()
        {
            Todos = new List<Todo>();
        }

        public IList<Todo> Todos { get; private set; }

        public IList<Occurrence> GetOccurrences<T>(DateTime startTime, DateTime endTime)
        {
            return Todos.Where(t => t is T)
                .SelectMany(t => t.GetOccurrenceStarts(startTime, endTime)
                    .Select(s => new Occurrence(t, new Period(new iCalDateTime(s)))))
                .OrderBy(o => o.Period.StartTime.Value)
                .ToList();
        }
    }
}
