/*
 * Row helpers for QueueSummaryQuery: the state checks compare a row's trimmed event-type column
 * with a fixed string, and the readers return its value column as a double, using the class's
 * IndexEventType and IndexValue.
 */
using System;
using BrasaDex;
using BrasaDex.Controllers;
using FirebirdSql.Data.FirebirdClient;

namespace BrasaDex.Query
{
    public partial class QueueSummaryQuery : BaseQuery
    {
        private static bool HasFirstState(dynamic row)
        {
            // Trim removes surrounding spaces, so padded column text can still match.
            return row[IndexEventType].ToString().Trim() == "";
        }

        private static bool HasSecondState(dynamic row)
        {
            return row[IndexEventType].ToString().Trim() == "";
        }

        private static double GetSummaryValue(dynamic row)
        {
            // The cast from dynamic is resolved at runtime from the column's actual type.
            return (double)row[IndexValue];
        }

        private static bool HasThirdState(dynamic row)
        {
            return row[IndexEventType].ToString().Trim() == "";
        }

        private static double GetSummaryTotal(dynamic row)
        {
            return (double)row[IndexValue];
        }
    }
}
