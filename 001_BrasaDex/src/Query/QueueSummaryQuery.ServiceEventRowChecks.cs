/*
 * Row tests and readers for the summary query, each indexing a row dynamically: trimmed event-type
 * cells are compared with a marker, and value cells are converted to double.
 */
using MelbeRa;

namespace BrasaDex.Query
{
    public partial class QueueSummaryQuery : BaseQuery
    {
        private static bool MatchesServiceEvent(object row)
        {
            // Trimming lets padded cells still match; a null cell fails at runtime.
            return ((dynamic)row)[IndexEventType].ToString().Trim() == Defs.SERV;
        }

        private static double ReadNumber(object row)
        {
            // The conversion binds to the cell's runtime type, so numeric cells convert and others
            // fail.
            return (double)((dynamic)row)[IndexValue];
        }

        private static bool MatchesEvent(object row)
        {
            return ((dynamic)row)[IndexEventType].ToString().Trim() == "EVENT";
        }

        private static bool MatchesEventForTotals(object row)
        {
            return ((dynamic)row)[IndexEventType].ToString().Trim() == "EVENT";
        }

        private static double ReadNumberForTotals(object row)
        {
            return (double)((dynamic)row)[IndexValue];
        }
    }
}
