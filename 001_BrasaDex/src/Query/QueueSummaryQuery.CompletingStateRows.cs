/*
 * Helpers for the queue summary that pick out rows with the completing queue state event type and
 * turn such rows into numeric event values.
 */
using BrasaDex.Objects;
using BrasaDex.Schemas.CraReporting;
using BrasaDex.Schemas.LogData;
using Resources;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace BrasaDex.Query
{
    public partial class QueueSummaryQuery : BaseQuery
    {
        /// <summary>
        /// Queue state log event value that indicates the start of being in the completing queue state 
        /// </summary>
        private static readonly int LOG_EVENT_VALUE_START_COMPLETING = (int)FensatixQueueState.COMPLETING;

        /// <summary>
        /// Tests one row: its event type column, trimmed, must equal the decimal text of the
        /// completing state's integer value.
        /// </summary>
        private static bool DATA_TABLE_CONTAINS_COMPLETING_QUEUE_STATE_EVENTS(DataRow d)
        {
            return d[IndexEventType].ToString().Trim().Equals("" + LOG_EVENT_VALUE_START_COMPLETING);
        }

        private static NumericEventValue CREATE_NUMERIC_EVENT_VALUE_FROM_DATA_ROW(DataRow d)
        {
            NumericEventValue n = new NumericEventValue();
            // Marks the stored time as UTC without shifting it.
            n.EventTime = DateTime.SpecifyKind((DateTime)d[IndexEventTime], DateTimeKind.Utc);
            n.Sequence = (long)d[IndexSequence];
            // The value column must hold a boxed double, and the cast truncates toward zero, so
            // 2.9 becomes 2.
            n.Value = (long)(double)d[IndexValue];
            return n;
        }
    }
}
