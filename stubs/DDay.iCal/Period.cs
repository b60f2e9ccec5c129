// Stand-in for DDay.iCal's Period (the DDay.iCal library is not to be had): the time span of one
// occurrence; ReportScheduler reads only its start.
namespace DDay.iCal
{
    public sealed class Period
    {
        public Period(iCalDateTime startTime)
        {
            StartTime = startTime;
        }

        public iCalDateTime StartTime { get; private set; }
    }
}
