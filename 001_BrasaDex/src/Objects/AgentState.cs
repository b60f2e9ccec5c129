/*
 * Holds one agent's snapshot as a protobuf-net message: identity and server, current status and
 * busy reason, the active call and caller, counters and averages over a Period, the queues the
 * agent is logged into, and an IsActive/Upper/Lower trio for each of several metrics. The class
 * has no logic beyond setting defaults in its constructor and formatting every field in ToString.
 * The field order in ToString's format string and argument list must match the ProtoMember order
 * for the output to read correctly.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace BrasaDex.Objects
{
    /// <summary>
    /// ProtoContract makes protobuf-net serialize only the members that carry a ProtoMember tag;
    /// here that is every property.
    /// </summary>
    [ProtoContract]
    public class AgentState
    {
        /// <summary>
        /// Starts every string as empty and the queue list as an empty list rather than null.
        /// ToString passes QueuesLoggedIn to string.Join, which needs a non-null list.
        /// </summary>
        public AgentState()
        {
            USER_NAME = string.Empty;
            EXTENSION = string.Empty;
            STATUS = string.Empty;
            BUSY_REASON = string.Empty;
            STATION = string.Empty;
            ActiveCallId = string.Empty;
            CallerName = string.Empty;
            CallerNumber = string.Empty;
            // Redundant with the long default of zero; it records that a fresh state carries no
            // server offset.
            ServerOffset = 0;

            // ToString's string.Join would see this list; an empty list formats as an empty
            // string.
            QueuesLoggedIn = new List<string>();
        }

        /// <summary>
        /// Each ProtoMember number is the wire field number for that property. Renumbering or
        /// reusing a number makes data written under the old numbers decode into the wrong property
        /// or be dropped.
        /// </summary>
        [ProtoMember(1)]
        public long USER_ID { get; set; }
        [ProtoMember(2)]
        public string USER_NAME { get; set; }
        [ProtoMember(3)]
        public long FENSATIX_SERVER_ID { get; set; }
        [ProtoMember(4)]
        public string EXTENSION { get; set; }
        [ProtoMember(5)]
        public DateTime UpdateTime { get; set; }
        [ProtoMember(6)]
        public string STATUS { get; set; }
        [ProtoMember(7)]
        public string BUSY_REASON { get; set; }
        [ProtoMember(8)]
        public DateTime TimeOfStatus { get; set; }
        [ProtoMember(9)]
        public DateTime TimeOfCall { get; set; }
        [ProtoMember(10)]
        public string STATION { get; set; }
        [ProtoMember(11)]
        public string ActiveCallId { get; set; }
        [ProtoMember(12)]
        public string CallerName { get; set; }
        [ProtoMember(13)]
        public string CallerNumber { get; set; }
        /// <summary>
        /// ToString prints this as TotalMilliseconds, so a 90-second Period appears as 90000.
        /// </summary>
        [ProtoMember(14)]
        public TimeSpan Period { get; set; }
        [ProtoMember(15)]
        public long CallsServiced { get; set; }
        [ProtoMember(16)]
        public long CallsMissed { get; set; }
        [ProtoMember(17)]
        public long AverageServiceTime { get; set; }
        [ProtoMember(18)]
        public long AverageTimeToAnswer { get; set; }
        [ProtoMember(19)]
        public long AverageHoldTime { get; set; }
        [ProtoMember(20)]
        public long Occupancy { get; set; }
        /// <summary>
        /// ToString joins these with newlines, so two queues "A" and "B" print as "A" and "B" on
        /// separate lines and the output spans several lines.
        /// </summary>
        [ProtoMember(21)]
        public List<string> QueuesLoggedIn { get; set; }
        /// <summary>
        /// From here to ServerOffset, fields come in trios of IsActive, Upper and Lower, one trio
        /// per metric. TimeInStatus has a trio but no matching metric property in this class.
        /// </summary>
        [ProtoMember(22)]
        public bool CallsServicedIsActive { get; set; }
        [ProtoMember(23)]
        public long CallsServicedUpper { get; set; }
        [ProtoMember(24)]
        public long CallsServicedLower { get; set; }
        [ProtoMember(25)]
        public bool CallsMissedIsActive { get; set; }
        [ProtoMember(26)]
        public long CallsMissedUpper { get; set; }
        [ProtoMember(27)]
        public long CallsMissedLower { get; set; }
        [ProtoMember(28)]
        public bool AverageServiceTimeIsActive { get; set; }
        [ProtoMember(29)]
        public long AverageServiceTimeUpper { get; set; }
        [ProtoMember(30)]
        public long AverageServiceTimeLower { get; set; }
        [ProtoMember(31)]
        public bool AverageTimeToAnswerIsActive { get; set; }
        [ProtoMember(32)]
        public long AverageTimeToAnswerUpper { get; set; }
        [ProtoMember(33)]
        public long AverageTimeToAnswerLower { get; set; }
        [ProtoMember(34)]
        public bool OccupancyIsActive { get; set; }
        [ProtoMember(35)]
        public long OccupancyUpper { get; set; }
        [ProtoMember(36)]
        public long OccupancyLower { get; set; }
        [ProtoMember(37)]
        public bool TimeInStatusIsActive { get; set; }
        [ProtoMember(38)]
        public long TimeInStatusUpper { get; set; }
        [ProtoMember(39)]
        public long TimeInStatusLower { get; set; }
        [ProtoMember(40)]
        public bool TimeOfCallIsActive { get; set; }
        [ProtoMember(41)]
        public long TimeOfCallUpper { get; set; }
        [ProtoMember(42)]
        public long TimeOfCallLower { get; set; }
        /// <summary>
        /// The constructor sets this to zero explicitly, even though zero is already the default
        /// for a long.
        /// </summary>
        [ProtoMember(43)]
        public long ServerOffset { get; set; }

        #region ToString
        /// <summary>
        /// Produces a single diagnostic string that starts with "AgentState|" and lists every field
        /// as "Name: value" in tag order.
        /// </summary>
        public override string ToString()
        {
            // The 43 placeholders {0} to {42} map to the arguments by position. A new field needs
            // both a placeholder and an argument in the same place, or the labels shift. A missing
            // argument makes string.Format throw a FormatException.
            return string.Format(
                "AgentState|USER_ID: {0}, USER_NAME: {1}, FENSATIX_SERVER_ID: {2}, EXTENSION: {3}, UpdateTime: {4}, STATUS: {5}, BUSY_REASON: {6}, TimeOfStatus: {7}, TimeOfCall: {8}, STATION: {9}, ActiveCallId: {10}, CallerName: {11}, CallerNumber: {12}, Period: {13}, CallsServiced: {14}, CallsMissed: {15}, AverageServiceTime: {16}, AverageTimeToAnswer: {17}, AverageHoldTime: {18}, Occupancy: {19}, QueuesLoggedIn: {20}, CallsServicedIsActive: {21}, CallsServicedUpper: {22}, CallsServicedLower: {23}, CallsMissedIsActive: {24}, CallsMissedUpper: {25}, CallsMissedLower: {26}, AverageServiceTimeIsActive: {27}, AverageServiceTimeUpper: {28}, AverageServiceTimeLower: {29}, AverageTimeToAnswerIsActive: {30}, AverageTimeToAnswerUpper: {31}, AverageTimeToAnswerLower: {32}, OccupancyIsActive: {33}, OccupancyUpper: {34}, OccupancyLower: {35}, TimeInStatusIsActive: {36}, TimeInStatusUpper: {37}, TimeInStatusLower: {38}, TimeOfCallIsActive: {39}, TimeOfCallUpper: {40}, TimeOfCallLower: {41}, ServerOffset: {42}",
                this.USER_ID,
                this.USER_NAME,
                this.FENSATIX_SERVER_ID,
                this.EXTENSION,
                this.UpdateTime,
                this.STATUS,
                this.BUSY_REASON,
                this.TimeOfStatus,
                this.TimeOfCall,
                this.STATION,
                this.ActiveCallId,
                this.CallerName,
                this.CallerNumber,
                this.Period.TotalMilliseconds,
                this.CallsServiced,
                this.CallsMissed,
                this.AverageServiceTime,
                this.AverageTimeToAnswer,
                this.AverageHoldTime,
                this.Occupancy,
                string.Join("\n", this.QueuesLoggedIn),
                this.CallsServicedIsActive.ToString(),
                this.CallsServicedUpper,
                this.CallsServicedLower,
                this.CallsMissedIsActive.ToString(),
                this.CallsMissedUpper,
                this.CallsMissedLower,
                this.AverageServiceTimeIsActive.ToString(),
                this.AverageServiceTimeUpper,
                this.AverageServiceTimeLower,
                this.AverageTimeToAnswerIsActive,
                this.AverageTimeToAnswerUpper,
                this.AverageTimeToAnswerLower,
                this.OccupancyIsActive,
                this.OccupancyUpper,
                this.OccupancyLower,
                this.TimeInStatusIsActive,
                this.TimeInStatusUpper,
                this.TimeInStatusLower,
                this.TimeOfCallIsActive,
                this.TimeOfCallUpper,
                this.TimeOfCallLower,
                this.ServerOffset
            );
        }
        #endregion
    }
}
