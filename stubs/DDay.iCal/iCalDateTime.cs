// Stand-in for DDay.iCal's iCalDateTime (the DDay.iCal library is not to be had): a date-time value
// as ReportScheduler sets it on Todo.Start and reads it from Occurrence.Period.StartTime.
using System;

namespace DDay.iCal
{
    public sealed class iCalDateTime
    {
        public iCalDateTime(DateTime value)
        {
            Value = value;
        }

        public DateTime Value { get; set; }
    }
}
