/*
 * Builds the grid column definitions for queue data and maps field keys to display titles.
 * GetColumnsInternal picks one of two layouts. When a report spec is set, it emits a time column
 * whose format depends on the period, then one column per name in the spec's select list.
 * Otherwise it emits a fixed set of real-time columns. Every title comes from GetColumnTitle,
 * which reads _period for the time column, so _period must be set before columns are built in
 * either mode. Private static helpers classify data rows by the trimmed text in column
 * IndexEventType and read their numeric cells.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BrasaDex.Objects;

namespace BrasaDex.Query
{
    /// <summary>
    /// <para>Fetches queue data. Handles real-time and report data.</para>
    /// </summary>
    public partial class QueueSummaryQuery : BaseQuery
    {
        /// <summary>
        /// Builds a new list on each call, so callers can change the result without affecting later
        /// calls. The column order in the list is the order it is added here, and the last step
        /// removes any entry whose title starts with Strings.Timestamp.
        /// </summary>
        protected override IEnumerable<ColumnDetail> GetColumnsInternal()
        {
            var result = new List<ColumnDetail>();

            // Change formatting depending on timestep
            if (_reportSpec != null)
            {
                // Both locals are assigned on every path of the switch below, so the compiler
                // accepts their use afterwards. The default branch leaves both empty, and the
                // plain time column is then chosen.
                string timeFormat;
                string timeField;
                // Min15, Min30 and Hour use the date field; Day and Week use the day field; Month
                // uses the month field. Any other period type, such as DayOfWeek, takes the
                // default branch.
                switch (_period.Type)
                {
                    case TimePeriodType.Min15:
                    case TimePeriodType.Min30:
                    case TimePeriodType.Hour:
                        timeField = Strings.DateField;
                        // The doubled braces are escapes, so a field value of "abc" yields the
                        // format string "{0:abc}", which wraps the value as the format specifier
                        // for argument zero.
                        timeFormat = string.Format("{{0:{0}}}", timeField);
                        break;
                    case TimePeriodType.Day:
                    case TimePeriodType.Week:
                        timeField = Strings.DayField;
                        timeFormat = string.Format("{{0:{0}}}", timeField);
                        break;
                    case TimePeriodType.Month:
                        timeField = Strings.MonthField;
                        timeFormat = string.Format("{{0:{0}}}", timeField);
                        break;
                    default:
                        timeField = string.Empty;
                        timeFormat = string.Empty;
                        break;
                }
                // Only the default branch leaves these strings empty, so this test separates
                // periods with a known time field from all others.
                if (!string.IsNullOrEmpty(timeFormat) && !string.IsNullOrEmpty(timeField))
                {
                    // The client template calls get24Value with the time field twice, once bare
                    // and once quoted, together with requestId, inside a "#: ... #" expression. If
                    // the field were "abc", the call reads get24Value(abc, requestId, 'abc').
                    result.Add(new ColumnDetail
                    {
                        field = Strings.DateTimeField,
                        title = GetColumnTitle(Strings.DateTimeField),
                        width = 200,
                        format = timeFormat,
                        template = string.Format("#: get24Value({0}, requestId, '{0}'); #", timeField)
                    });
                }
                else
                {
                    // Without a usable time field, the column carries no format or template, and
                    // the grid shows the raw value.
                    result.Add(new ColumnDetail
                    {
                        field = Strings.DateTimeField,
                        title = GetColumnTitle(Strings.DateTimeField),
                        width = 200
                    });
                }

                // A null select list adds no metric columns, leaving only the time column. Split
                // does not trim, so "a, b" yields " b" with its leading space kept in both the
                // field and the title lookup, and an empty list string yields one empty field
                // name.
                foreach (var field in _reportSpec.SELECT_STRING != null ? _reportSpec.SELECT_STRING.Split(',') : new string[0])
                {
                    // Metric names starting with AvgColPrefix get the medium-decimal format, and
                    // all others get the plain number format. For example, an average column shows
                    // decimals while a count does not.
                    result.Add(new ColumnDetail
                        {
                            field = field,
                            title = GetColumnTitle(field),
                            width = 150,
                            format = field.StartsWith(Strings.AvgColPrefix) ? Strings.MedDecimalNumberFormat :
                                     Strings.NumberFormat
                        });
                }
            }
            else
            {
                // The real-time layout is fixed. Only the time column gets a format and the link
                // template, and the remaining columns carry no format.
                result.Add(new ColumnDetail
                    {
                        field = Strings.DateTimeField,
                        title = GetColumnTitle(Strings.DateTimeField),
                        width = 200,
                        format = Strings.DateTimeFormat,
                        template = Strings.DateTimeLinkTemplate
                    });
                result.Add(new ColumnDetail
                    {
                        field = Strings.QueueId,
                        title = GetColumnTitle(Strings.QueueId),
                        width = 150
                    });
                result.Add(new ColumnDetail
                    {
                        field = Strings.QueueName,
                        title = GetColumnTitle(Strings.QueueName),
                        width = 150
                    });
                result.Add(new ColumnDetail
                    {
                        field = Strings.AvgCallsInQueue,
                        title = GetColumnTitle(Strings.AvgCallsInQueue),
                        width = 150
                    }); 
                result.Add(new ColumnDetail
                    {
                        field = Strings.AvgWaitInQueue,
                        title = GetColumnTitle(Strings.AvgWaitInQueue),
                        width = 150
                    }); 
                result.Add(new ColumnDetail
                    {
                        field = Strings.QCalls,
                        title = GetColumnTitle(Strings.QCalls),
                        width = 150
                    }); 
                result.Add(new ColumnDetail
                    {
                        field = Strings.RemCalls,
                        title = GetColumnTitle(Strings.RemCalls),
                        width = 150
                    });
                result.Add(new ColumnDetail
                    {
                        field = Strings.CallsInProgress,
                        title = GetColumnTitle(Strings.CallsInProgress),
                        width = 150
                    });
                result.Add(new ColumnDetail
                    {
                        field = Strings.QCallsAnswered,
                        title = GetColumnTitle(Strings.QCallsAnswered),
                        width = 150
                    });
                result.Add(new ColumnDetail
                    {
                        field = Strings.QCallsAbandoned,
                        title = GetColumnTitle(Strings.QCallsAbandoned),
                        width = 150
                    });
                result.Add(new ColumnDetail
                    {
                        field = Strings.QCallsOverflowed,
                        title = GetColumnTitle(Strings.QCallsOverflowed),
                        width = 150
                    });
                result.Add(new ColumnDetail
                    {
                        field = Strings.QueueMadeCalls,
                        title = GetColumnTitle(Strings.QueueMadeCalls),
                        width = 150
                    });
                result.Add(new ColumnDetail
                    {
                        field = Strings.AI_QCallsAnswered,
                        title = GetColumnTitle(Strings.AI_QCallsAnswered),
                        width = 150
                    });
                result.Add(new ColumnDetail
                    {
                        field = Strings.AI_QCallsAgentOptedOut,
                        title = GetColumnTitle(Strings.AI_QCallsAgentOptedOut),
                        width = 150
                    });
                result.Add(new ColumnDetail
                    {
                        field = Strings.AI_Unqueued_QCallsAirtimeExceeded,
                        title = GetColumnTitle(Strings.AI_Unqueued_QCallsAirtimeExceeded),
                        width = 150
                    });
                result.Add(new ColumnDetail
                    {
                        field = Strings.AI_QCallsGeneralAgentResult,
                        title = GetColumnTitle(Strings.AI_QCallsGeneralAgentResult),
                        width = 150
                    });
                result.Add(new ColumnDetail
                    {
                        field = Strings.AI_Unqueued_QCallsOverflowFailed,
                        title = GetColumnTitle(Strings.AI_Unqueued_QCallsOverflowFailed),
                        width = 150
                    });
                result.Add(new ColumnDetail
                    {
                        field = Strings.AI_Unqueued_QCallsTransferFailed,
                        title = GetColumnTitle(Strings.AI_Unqueued_QCallsTransferFailed),
                        width = 150
                    });
                result.Add(new ColumnDetail
                    {
                        field = Strings.QTRespCustWaitToCustHangWithin5s,
                        title = GetColumnTitle(Strings.QTRespCustWaitToCustHangWithin5s),
                        width = 150
                    });
                result.Add(new ColumnDetail
                    {
                        field = Strings.QTRespCustWaitToCustHang,
                        title = GetColumnTitle(Strings.QTRespCustWaitToCustHang),
                        width = 150
                    });
                result.Add(new ColumnDetail
                    {
                        field = Strings.QTAbandCustWaitToCustHang,
                        title = GetColumnTitle(Strings.QTAbandCustWaitToCustHang),
                        width = 150
                    });
            }

            // The filter keeps columns with a null title and drops those whose title begins with
            // Strings.Timestamp. A select-list field that falls through GetColumnTitle's default
            // keeps its own name as the title, so such a field with that prefix is removed here.
            return result.Where(c => c.title == null || !c.title.StartsWith(Strings.Timestamp)).ToList();
        }

        /// <summary>
        /// Known field keys map to their label strings, and any other key is returned unchanged, so
        /// a report field with no label shows its raw name. A null key reaches the default branch
        /// and returns null.
        /// </summary>
        protected override string GetColumnTitle(string fieldName)
        {
            switch (fieldName)
            {
                // The time column's title follows the period rather than the field. DayOfWeek,
                // Month and Week each have their own title, while all other types, including Day
                // and Hour, share Intervals. Week is formatted with the day field but still titled
                // Weeks.
                case Strings.DateTimeField:
                {
                    if (_period.Type == TimePeriodType.DayOfWeek)
                    {
                        return Strings.DayOfWeek;
                    }
                    if (_period.Type == TimePeriodType.Month)
                    {
                        return Strings.Months;
                    }
                    if (_period.Type == TimePeriodType.Week)
                    {
                        return Strings.Weeks;
                    }
                    return Strings.Intervals;
                }
                    // Each case pairs a field key with its label constant. Because switch cases
                    // must be constants, every key here must be a const member of Strings.
                    case Strings.QueueId:
                    return Strings.QueueIdLabel;
                case Strings.QueueName:
                    return Strings.QueueNameLabel;
                case Strings.AvgCallsInQueue:
                    return Strings.AvgCallsInQueueLabel;
                case Strings.AvgWaitInQueue:
                    return Strings.AvgWaitInQueueLabel;
                case Strings.QCalls:
                    return Strings.QCallsLabel;
                case Strings.RemCalls:
                    return Strings.RemCallsLabel;
                case Strings.CallsInProgress:
                    return Strings.CallsInProgressLabel;
                case Strings.QCallsAnswered:
                    return Strings.QCallsAnsweredLabel;
                case Strings.QCallsAbandoned:
                    return Strings.QCallsAbandonedLabel;
                case Strings.QCallsOverflowed:
                    return Strings.QCallsOverflowedLabel;
                case Strings.QueueMadeCalls:
                    return Strings.QueueMadeCallsLabel;
                case Strings.AI_QCallsAnswered:
                    return Strings.AI_QCallsAnsweredLabel;
                case Strings.AI_QCallsAgentOptedOut:
                    return Strings.AI_QCallsAgentOptedOutLabel;
                case Strings.AI_Unqueued_QCallsAirtimeExceeded:
                    return Strings.AI_Unqueued_QCallsAirtimeExceededLabel;
                case Strings.AI_QCallsGeneralAgentResult:
                    return Strings.AI_QCallsGeneralAgentResultLabel;
                case Strings.AI_Unqueued_QCallsOverflowFailed:
                    return Strings.AI_Unqueued_QCallsOverflowFailedLabel;
                case Strings.AI_Unqueued_QCallsTransferFailed:
                    return Strings.AI_Unqueued_QCallsTransferFailedLabel;
                case Strings.QTRespCustWaitToCustHangWithin5s:
                    return Strings.QTRespCustWaitToCustHangWithin5sLabel;
                case Strings.QTRespCustWaitToCustHang:
                    return Strings.QTRespCustWaitToCustHangLabel;
                case Strings.QTAbandCustWaitToCustHang:
                    return Strings.QTAbandCustWaitToCustHangLabel;
                // These three keys have labels but are not among the real-time columns, so they
                // get a label only when they appear in a report's select list.
                case Strings.QTFlowThroughCustWaitToCustHang:
                    return Strings.QTFlowThroughCustWaitToCustHangLabel;
                case Strings.QTAirtimeCustWaitToCustHang:
                    return Strings.QTAirtimeCustWaitToCustHangLabel;
                case Strings.QTProcCustWaitToCustHang:
                    return Strings.QTProcCustWaitToCustHangLabel;
                default:
                    return fieldName;
            }
        }

        /// <summary>
        /// Matches the summary row by the trimmed text in column IndexEventType; surrounding whitespace in the
        /// stored name does not block the match.
        /// </summary>
        private static bool IsSummaryQueueRow(DataRow o)
        {
            // ToString is applied to the cell before trimming, so any cell type is compared by its
            // text. The match is exact and case-sensitive after trimming.
            return o[IndexEventType].ToString().Trim() == Strings.SummaryQueueName;
        }

        /// <summary>
        /// SpecifyKind only relabels the time as UTC and does not shift the clock, so the stored
        /// value must already be in UTC. The direct casts unbox, so the sequence cell must hold a
        /// long and the value cell a double. The double is truncated toward zero, so 3.9 becomes 3
        /// and -2.5 becomes -2.
        /// </summary>
        private static NumericEventValue MakeNumericEventValue(DataRow o)
        {
            return new NumericEventValue
            {
                EventTime = DateTime.SpecifyKind((DateTime)o[IndexEventTime], DateTimeKind.Utc),
                Sequence = (long)o[IndexSequence],
                Value = (long)(double)o[IndexValue],
            };
        }

        /// <summary>
        /// Because the parameter is dynamic, the indexer and ToString are bound at run time, so any
        /// indexable row object is accepted. A row type without a suitable indexer fails only when
        /// this method is called.
        /// </summary>
        private static bool IsQueueIdRow(dynamic o)
        {
            // The same trimmed, case-sensitive text test as the summary row, but against the
            // QueueId key.
            return o[IndexEventType].ToString().Trim() == Strings.QueueId;
        }

        private static double GetQueueIdRowValue(dynamic o)
        {
            // Column IndexValue must hold a double for this cast to succeed.
            return (double)o[IndexValue];
        }

        /// <summary>
        /// Queue-name rows are recognised by the same test shape, against the QueueName key.
        /// </summary>
        private static bool IsQueueNameRow(dynamic o)
        {
            return o[IndexEventType].ToString().Trim() == Strings.QueueName;
        }

        /// <summary>
        /// The cast is a dynamic conversion, so it is resolved against the run-time type of the
        /// cell.
        /// </summary>
        private static double GetQueueNameRowValue(dynamic o)
        {
            // Reads the same value column IndexValue as the id row and returns it as a double.
            return (double)o[IndexValue];
        }
    }
}
