/*
 * Tracks one agent's live status. The constructor copies identity fields from a user record into a
 * real-time state object and creates the empty collections that other code fills with the agent's
 * events, queues and timing history. The static helper turns the user's status period into a
 * TimeSpan, falling back to a stored configuration value.
 */
#region

using System;
using System.Collections.Generic;
using MelbeRa;
using BrasaDex;
using BrasaDex.DataAccess;
using BrasaDex.Objects;
using RealTimeAgentState = BrasaDex.Objects.AgentState;

#endregion

namespace RenveTec
{
    sealed class AgentState
    {
        public AgentState(FENSATIX_USER user, long statusID, string status)
        {
            // Period comes from AgentStatusPeriod, which may open a database context and write a
            // default setting, so constructing an AgentState can touch the database.
            var state = new RealTimeAgentState { Period = AgentStatusPeriod(user) };

            state.USER_ID = user.FENSATIX_USER_ID;
            state.USER_NAME = user.USER_NAME;
            // The server ID is copied only when the user has one; otherwise the state keeps
            // whatever value RealTimeAgentState starts with.
            if (user.FENSATIX_SERVER_ID.HasValue)
                state.FENSATIX_SERVER_ID = user.FENSATIX_SERVER_ID.Value;
            state.EXTENSION = user.EXTENSION;
            state.TimeOfStatus = DateTime.MinValue;
            state.TimeOfCall = DateTime.MinValue;
            state.STATUS = status;
            State = state;
            StatusID = statusID;

            // Every collection starts empty rather than null, so callers can add to them straight
            // away.
            OccupiedIntervals = new Dictionary<DateTime, TimeSpan>();
            NewEvents = new List<AGENT_EVENT>();
            ProcessedEvents = new HashSet<AGENT_EVENT>();
            QueuesServed = new HashSet<long>();
            StatusIdByQueueID = new Dictionary<long, long>();
            ServiceTimeHistory = new HashSet<AGENT_EVENT>();
            HoldTimeHistory = new HashSet<AGENT_EVENT>();
            TimeToAnswerHistory = new HashSet<AGENT_EVENT>();
        }

        public static TimeSpan AgentStatusPeriod(FENSATIX_USER agent)
        {
            var statusPeriod = agent.STATUS_PERIOD;
            // Only -1 triggers the lookup; any other value, including 0, is used as given.
            if (statusPeriod == -1) // using basic local default
            {
                using (var localContext = new ExclusiveEntities())
                {
                    if (
                        !ConfigParameters.TryGetParamNumeric(
                            localContext, "AGENT_STATUS_PERIOD",
                            out statusPeriod)) // set to fixed default if not set up properly
                    {
                        // Storing 30 back means later calls find the parameter and skip this
                        // branch. For example, STATUS_PERIOD -1 with no stored parameter yields 30
                        // minutes, while 15 yields 15 minutes directly.
                        statusPeriod = 30;
                        ConfigParameters.SetParamNumeric(
                            localContext, "AGENT_STATUS_PERIOD", statusPeriod);
                    }
                }
            }
            return TimeSpan.FromMinutes(statusPeriod);
        }

        public RealTimeAgentState State { get; set; }
        public long StatusID { get; set; }

        /// <summary>
        /// Non-null if an "occupied" status in under way
        /// </summary>
        public AGENT_EVENT LastOccupiedEvent { get; set; }

        public Dictionary<DateTime, TimeSpan> OccupiedIntervals { get; set; } // all intervals must be limited by end time of the event, which may change
        public HashSet<long> QueuesServed { get; set; }
        public Dictionary<long, long> StatusIdByQueueID { get; set; }
        public List<AGENT_EVENT> NewEvents { get; set; }
        /// <summary>
        /// Hash sets hold each event once under AGENT_EVENT's equality, so adding the same event
        /// again changes nothing.
        /// </summary>
        public HashSet<AGENT_EVENT> ProcessedEvents { get; set; }
        public HashSet<AGENT_EVENT> ServiceTimeHistory { get; set; }
        public HashSet<AGENT_EVENT> HoldTimeHistory { get; set; }
        public HashSet<AGENT_EVENT> TimeToAnswerHistory { get; set; }
    }
}
