/*
 * Loads time-stamped numeric history for one queue or one agent, filtered by id and an inclusive
 * time window and narrowed to one event type picked by a widget data name. Each public method
 * opens its own ExclusiveEntities context and builds a base query. It then picks the event-type
 * description through a switch on dataName, projects matching rows into NumericEventValue and
 * materializes them with ToList before the context is disposed. An unrecognized data name yields
 * an empty list rather than an error, and no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using BrasaDex.Objects;

namespace BrasaDex.Query
{
    /// <summary>
    /// Holds only static query methods, so there is no instance state and each call is independent
    /// of any other.
    /// </summary>
    public class HistoryWidgetQuery
    {

        /// <summary>
        /// Returns queue events whose EVENT_TIME lies between startTime and queryEndTime, both ends
        /// included. For example, dataName "QueueCount" with a one-hour window returns every
        /// "Queued Calls" row for that queue in that hour. No OrderBy is applied, so row order is
        /// whatever the database returns.
        /// </summary>
        public static IEnumerable<NumericEventValue> GetQueueHistoryData(String dataName, Int64 queueId, DateTime startTime, DateTime queryEndTime)
        {
            var retVal = new List<NumericEventValue>();
            // The context is disposed when this block ends, which is why every branch calls ToList
            // inside it; returning the unexecuted query would fail once the caller enumerated it.
            using (var db = new ExclusiveEntities())
            {
                // Deferred: the queue and time filters run only when a branch calls ToList,
                // combined with that branch's type filter into a single database query. If no case
                // matches, no query is sent.
                var querry = db.QUEUE_EVENT.Where(e =>
                    e.QUEUE_ID == queueId &&
                    e.EVENT_TIME >= startTime &&
                    e.EVENT_TIME <= queryEndTime);
                // Matching is exact and case-sensitive. A null dataName matches no case and falls
                // through to default without throwing.
                switch (dataName)
                {
                    case "CallsAbandoned":
                        retVal = querry.Where(e => e.QUEUE_EVENT_TYPE.DESCRIPTION == "Calls Abandoned")
                        .Select(e => new NumericEventValue
                        {
                            EventTime = e.EVENT_TIME,
                            Value = e.EVENT_VALUE,
                            Sequence = e.SEQUENCE_NUMBER
                        }).ToList();
                        break;
                    // The widget name and the stored description differ here: abandoned-call wait
                    // time is read from "Max Wait Time" rows.
                    case "AbandonedCallWaitTime":
                        retVal = querry.Where(e => e.QUEUE_EVENT_TYPE.DESCRIPTION == "Max Wait Time")
                        .Select(e => new NumericEventValue
                        {
                            EventTime = e.EVENT_TIME,
                            Value = e.EVENT_VALUE,
                            Sequence = e.SEQUENCE_NUMBER
                        }).ToList();
                        break;
                    // The only queue case that accepts two descriptions. Rows of both types come
                    // back mixed in one list, and nothing in NumericEventValue records which type
                    // each row was.
                    case "CallsInQueueOrAssigningToAgent":
                        retVal = querry.Where(e =>
                            e.QUEUE_EVENT_TYPE.DESCRIPTION == "Q_ASSIGNING_TO_AGENT" || e.QUEUE_EVENT_TYPE.DESCRIPTION == "WAITING_CALLS")
                        .Select(e => new NumericEventValue
                        {
                            EventTime = e.EVENT_TIME,
                            Value = e.EVENT_VALUE,
                            Sequence = e.SEQUENCE_NUMBER
                        }).ToList();
                        break;
                    // The same data name exists in GetAgentHistoryData with the same "Calls
                    // Handled" description, but this branch reads queue events rather than agent
                    // events.
                    case "CallsAnsweredByAgent":
                        retVal = querry.Where(e => e.QUEUE_EVENT_TYPE.DESCRIPTION == "Calls Handled")
                        .Select(e => new NumericEventValue
                        {
                            EventTime = e.EVENT_TIME,
                            Value = e.EVENT_VALUE,
                            Sequence = e.SEQUENCE_NUMBER
                        }).ToList();
                        break;
                    case "QueueCount":
                        retVal = querry.Where(e => e.QUEUE_EVENT_TYPE.DESCRIPTION == "Queued Calls")
                        .Select(e => new NumericEventValue
                        {
                            EventTime = e.EVENT_TIME,
                            Value = e.EVENT_VALUE,
                            Sequence = e.SEQUENCE_NUMBER
                        }).ToList();
                        break;
                    case "SatisfactionSurveyResults":
                        retVal = querry.Where(e => e.QUEUE_EVENT_TYPE.DESCRIPTION == "Surveyed")
                        .Select(e => new NumericEventValue
                        {
                            EventTime = e.EVENT_TIME,
                            Value = e.EVENT_VALUE,
                            Sequence = e.SEQUENCE_NUMBER
                        }).ToList();
                        break;
                    case "UnsatisfactorySurveyResults":
                        retVal = querry.Where(e => e.QUEUE_EVENT_TYPE.DESCRIPTION == "Unsatisfactory")
                        .Select(e => new NumericEventValue
                        {
                            EventTime = e.EVENT_TIME,
                            Value = e.EVENT_VALUE,
                            Sequence = e.SEQUENCE_NUMBER
                        }).ToList();
                        break;
                    case "LongestWaitTime":
                        retVal = querry.Where(e => e.QUEUE_EVENT_TYPE.DESCRIPTION == "Longest Wait Time")
                        .Select(e => new NumericEventValue
                        {
                            EventTime = e.EVENT_TIME,
                            Value = e.EVENT_VALUE,
                            Sequence = e.SEQUENCE_NUMBER
                        }).ToList();
                        break;
                    case "AverageCallTime":
                        retVal = querry.Where(e => e.QUEUE_EVENT_TYPE.DESCRIPTION == "Average Talk Time")
                        .Select(e => new NumericEventValue
                        {
                            EventTime = e.EVENT_TIME,
                            Value = e.EVENT_VALUE,
                            Sequence = e.SEQUENCE_NUMBER
                        }).ToList();
                        break;
                    // Reads "Average Wait Time" rows, although the data name refers to abandoned
                    // calls.
                    case "AverageAbandonedCallWaitTime":
                        retVal = querry.Where(e => e.QUEUE_EVENT_TYPE.DESCRIPTION == "Average Wait Time")
                        .Select(e => new NumericEventValue
                        {
                            EventTime = e.EVENT_TIME,
                            Value = e.EVENT_VALUE,
                            Sequence = e.SEQUENCE_NUMBER
                        }).ToList();
                        break;
                    case "LongestCallTime":
                        retVal = querry.Where(e => e.QUEUE_EVENT_TYPE.DESCRIPTION == "Longest Talk Time")
                        .Select(e => new NumericEventValue
                        {
                            EventTime = e.EVENT_TIME,
                            Value = e.EVENT_VALUE,
                            Sequence = e.SEQUENCE_NUMBER
                        }).ToList();
                        break;
                    case "ConnectedCalls":
                        retVal= querry.Where(e => e.QUEUE_EVENT_TYPE.DESCRIPTION == "Q_CONNECTED")
                        .Select(e => new NumericEventValue
                        {
                            EventTime = e.EVENT_TIME,
                            Value = e.EVENT_VALUE,
                            Sequence = e.SEQUENCE_NUMBER
                        }).ToList();
                        break;
                    // Unknown names produce an empty list, so callers cannot tell a bad name from
                    // a window with no events.
                    default:
                        retVal = new List<NumericEventValue>();
                        break;
                }

            }
            // Declared as IEnumerable, but the value is a fully loaded List, so no database work
            // happens after this method returns.
            return retVal;
        }

        /// <summary>
        /// Follows the same pattern as GetQueueHistoryData, but reads AGENT_EVENT rows and
        /// recognizes only four data names.
        /// </summary>
        public static IEnumerable<NumericEventValue> GetAgentHistoryData(String dataName, Int64 agentId, DateTime startTime, DateTime queryEndTime)
        {
            var retVal = new List<NumericEventValue>();
            using (var db = new ExclusiveEntities())
            {
                // The agent id is compared against the USER_ID column; the time bounds are
                // inclusive at both ends, as in the queue query.
                var querry = db.AGENT_EVENT.Where(e =>
                    e.USER_ID == agentId &&
                    e.EVENT_TIME >= startTime &&
                    e.EVENT_TIME <= queryEndTime);
                switch (dataName)
                {
                    // Shares its data name and "Calls Handled" description with the queue method,
                    // but counts events recorded for this agent only.
                    case "CallsAnsweredByAgent":
                        retVal = querry.Where(e => e.AGENT_EVENT_TYPE.DESCRIPTION == "Calls Handled")
                        .Select(e => new NumericEventValue
                        {
                            EventTime = e.EVENT_TIME,
                            Value = e.EVENT_VALUE,
                            Sequence = e.SEQUENCE_NUMBER
                        }).ToList();
                        break;
                    // The data names do not match the stored descriptions: "AgentReady" reads
                    // "Login" rows, "AgentPaused" reads "Unready" and "AgentBusy" reads "Agent
                    // Active".
                    case "AgentReady":
                        retVal = querry.Where(e => e.AGENT_EVENT_TYPE.DESCRIPTION == "Login")
                        .Select(e => new NumericEventValue
                        {
                            EventTime = e.EVENT_TIME,
                            Value = e.EVENT_VALUE,
                            Sequence = e.SEQUENCE_NUMBER
                        }).ToList();
                        break;
                    case "AgentPaused":
                        retVal = querry.Where(e => e.AGENT_EVENT_TYPE.DESCRIPTION == "Unready")
                        .Select(e => new NumericEventValue
                        {
                            EventTime = e.EVENT_TIME,
                            Value = e.EVENT_VALUE,
                            Sequence = e.SEQUENCE_NUMBER
                        }).ToList();
                        break;
                    case "AgentBusy":
                        retVal = querry.Where(e => e.AGENT_EVENT_TYPE.DESCRIPTION == "Agent Active")
                        .Select(e => new NumericEventValue
                        {
                            EventTime = e.EVENT_TIME,
                            Value = e.EVENT_VALUE,
                            Sequence = e.SEQUENCE_NUMBER
                        }).ToList();
                        break;
                    // Any other name, including queue-only names such as "QueueCount", returns an
                    // empty list here.
                    default:
                        retVal = new List<NumericEventValue>();
                        break;
                }
            }
            // The list is already materialized, so the disposed context above is never touched
            // again.
            return retVal;
        }
    }
}
