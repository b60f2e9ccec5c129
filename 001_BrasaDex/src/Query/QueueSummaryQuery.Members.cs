using System;
using System.Collections.Generic;

namespace BrasaDex.Query
{
    public partial class QueueSummaryQuery : BaseQuery
    {
        /// <summary>
        /// Positions in a queue event row: event-type text, numeric value, event time, sequence.
        /// </summary>
        private static readonly int IndexEventType = 4;
        private static readonly int IndexValue = 5;
        private static readonly int IndexEventTime = 0;
        private static readonly int IndexSequence = 1;

        /// <summary>
        /// Zone the stored times are kept in.
        /// </summary>
        private readonly TimeZoneInfo _reftz = TimeZoneInfo.Utc;

        /// <summary>
        /// Abandoned (botched) calls count in the call totals of the interval view only when set.
        /// </summary>
        private bool _showBotched = false;

        /// <summary>
        /// Optional filter on row columns (by Column name); no entry means every value passes.
        /// </summary>
        private IDictionary<string, ICollection<string>> Filter = new Dictionary<string, ICollection<string>>();
    }
}
