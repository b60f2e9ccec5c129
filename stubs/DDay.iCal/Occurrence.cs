// Stand-in for DDay.iCal's Occurrence (the DDay.iCal library is not to be had): one occurrence of a
// recurring component, with the component it came from and its period.
namespace DDay.iCal
{
    public sealed class Occurrence
    {
        public Occurrence(Todo source, Period period)
        {
            Source = source;
            Period = period;
        }

        public Todo Source { get; private set; }
        public Period Period { get; private set; }
    }
}
