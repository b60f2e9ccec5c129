/*
 * Carries a queue's snapshot as a protobuf-net contract. It holds identity, update time and
 * period, counts and averages, and the sets of active calls and agents by status. For each of nine
 * metrics it also holds an IsActive flag with Upper and Lower long values. The constructor leaves
 * every set non-null and DESCRIPTION empty, and ToString flattens all fifty members into one
 * comma-separated line in ProtoMember order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;

namespace BrasaDex.Objects
{
	[ProtoContract]
	public class QueueState
	{
		/// <summary>
		/// ProtoMember numbers are the wire field tags; renumbering or reusing one makes previously
		/// serialized snapshots read into the wrong members.
		/// </summary>
		[ProtoMember(1)]
		public long QueueID { get; set; }
		[ProtoMember(2)]
		public string DESCRIPTION { get; set; }
		[ProtoMember(3)]
		public DateTime UpdateTime { get; set; }
		/// <summary>
		/// Period is a TimeSpan; ToString writes it as TotalMilliseconds, so a 5-minute period
		/// prints as 300000.
		/// </summary>
		[ProtoMember(4)]
		public TimeSpan Period { get; set; }
		[ProtoMember(5)]
		public long CallsWaiting { get; set; }
		[ProtoMember(6)]
		public int CallsArriving { get; set; }
		[ProtoMember(7)]
		public int CallsServiced { get; set; }
		[ProtoMember(8)]
		public int SpeedOfAnswer { get; set; }
		[ProtoMember(9)]
		public int ServiceLevel { get; set; }
		[ProtoMember(10)]
		public int AbandonRate { get; set; }
		[ProtoMember(11)]
		public int WaitAverage { get; set; }
		[ProtoMember(12)]
		public int WaitMaximum { get; set; }
		[ProtoMember(13)]
		public int CallsWaitingAverage { get; set; }
		[ProtoMember(14)]
		public int CallsWaitingMaximum { get; set; }
		[ProtoMember(15)]
		public int TalkTimeAverage { get; set; }
		[ProtoMember(16)]
		public int HoldTimeAverage { get; set; }
		/// <summary>
		/// Ids are kept in HashSets, so any id appears at most once per set.
		/// </summary>
		[ProtoMember(17)]
		public HashSet<string> ActiveCallIds { get; set; }
		[ProtoMember(18)]
		public DateTime StartOfLongestWait { get; set; }
		[ProtoMember(19)]
		public HashSet<string> AgentsLoggedIn { get; set; }

		/// <summary>
		/// From here to tag 46 each metric has three members in the same order: flag, Upper, Lower;
		/// ToString keeps that order.
		/// </summary>
		[ProtoMember(20)]
		public bool SpeedOfAnswerIsActive { get; set; }
		[ProtoMember(21)]
		public long SpeedOfAnswerUpper { get; set; }
		[ProtoMember(22)]
		public long SpeedOfAnswerLower { get; set; }

		[ProtoMember(23)]
		public bool ServiceLevelIsActive { get; set; }
		[ProtoMember(24)]
		public long ServiceLevelUpper { get; set; }
		[ProtoMember(25)]
		public long ServiceLevelLower { get; set; }

		[ProtoMember(26)]
		public bool AbandonRateIsActive { get; set; }
		[ProtoMember(27)]
		public long AbandonRateUpper { get; set; }
		[ProtoMember(28)]
		public long AbandonRateLower { get; set; }

		[ProtoMember(29)]
		public bool WaitAverageIsActive { get; set; }
		[ProtoMember(30)]
		public long WaitAverageUpper { get; set; }
		[ProtoMember(31)]
		public long WaitAverageLower { get; set; }
		[ProtoMember(32)]
		public bool WaitMaximumIsActive { get; set; }
		[ProtoMember(33)]
		public long WaitMaximumUpper { get; set; }
		[ProtoMember(34)]
		public long WaitMaximumLower { get; set; }

		[ProtoMember(35)]
		public bool CallsWaitingAverageIsActive { get; set; }
		[ProtoMember(36)]
		public long CallsWaitingAverageUpper { get; set; }
		[ProtoMember(37)]
		public long CallsWaitingAverageLower { get; set; }

		[ProtoMember(38)]
		public bool CallsWaitingMaximumIsActive { get; set; }
		[ProtoMember(39)]
		public long CallsWaitingMaximumUpper { get; set; }
		[ProtoMember(40)]
		public long CallsWaitingMaximumLower { get; set; }

		[ProtoMember(41)]
		public bool CallsWaitingIsActive { get; set; }
		[ProtoMember(42)]
		public long CallsWaitingUpper { get; set; }
		[ProtoMember(43)]
		public long CallsWaitingLower { get; set; }

		[ProtoMember(44)]
		public bool LongestWaitIsActive { get; set; }
		[ProtoMember(45)]
		public long LongestWaitUpper { get; set; }
		[ProtoMember(46)]
		public long LongestWaitLower { get; set; }
		/// <summary>
		/// The four agent status sets come last, tags 47 to 50, after LongestWaitLower.
		/// </summary>
		[ProtoMember(47)]
		public HashSet<string> AgentsAvailable { get; set; }
		[ProtoMember(48)]
		public HashSet<string> AgentsBusy { get; set; }
		[ProtoMember(49)]
		public HashSet<string> AgentsOnCall { get; set; }
		[ProtoMember(50)]
		public HashSet<string> AgentsInWrapUp { get; set; }

		/// <summary>
		/// Every collection is created here so ToString's string.Join calls and callers adding ids
		/// get empty sets rather than null.
		/// </summary>
		public QueueState()
		{
			DESCRIPTION = string.Empty;
			ActiveCallIds = new HashSet<string>();
			AgentsLoggedIn = new HashSet<string>();
			AgentsAvailable = new HashSet<string>();
			AgentsBusy = new HashSet<string>();
			AgentsOnCall = new HashSet<string>();
			AgentsInWrapUp = new HashSet<string>();
		}

		/// <summary>
		/// Format indices 0 to 49 map one-to-one onto the fifty arguments, which follow the
		/// ProtoMember tags 1 to 50.
		/// </summary>
		public override string ToString()
		{
			// Sets are joined with the same comma as the outer separator, so the field count
			// varies: ActiveCallIds {"a","b"} fills two fields and an empty set leaves one blank
			// field; booleans print as True or False, and DateTimes use the current culture
			// format.
			return string.Format("{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10},{11},{12},{13},{14},{15},{16},{17},{18},{19},{20}," +
				"{21},{22},{23},{24},{25},{26},{27},{28},{29},{30},{31},{32},{33},{34},{35},{36},{37},{38},{39},{40},{41},{42}," +
				"{43},{44},{45},{46},{47},{48},{49}",
				QueueID, DESCRIPTION, UpdateTime, Period.TotalMilliseconds, CallsWaiting, CallsArriving, CallsServiced, SpeedOfAnswer,
				ServiceLevel, AbandonRate, WaitAverage, WaitMaximum, CallsWaitingAverage, CallsWaitingMaximum, TalkTimeAverage,
				HoldTimeAverage, string.Join(",", ActiveCallIds), StartOfLongestWait, string.Join(",", AgentsLoggedIn),
				SpeedOfAnswerIsActive.ToString(), SpeedOfAnswerUpper, SpeedOfAnswerLower, ServiceLevelIsActive.ToString(),
				ServiceLevelUpper, ServiceLevelLower, AbandonRateIsActive.ToString(), AbandonRateUpper, AbandonRateLower,
				WaitAverageIsActive.ToString(), WaitAverageUpper, WaitAverageLower, WaitMaximumIsActive.ToString(), WaitMaximumUpper,
				WaitMaximumLower, CallsWaitingAverageIsActive.ToString(), CallsWaitingAverageUpper, CallsWaitingAverageLower,
				CallsWaitingMaximumIsActive.ToString(), CallsWaitingMaximumUpper, CallsWaitingMaximumLower, CallsWaitingIsActive.ToString(),
				CallsWaitingUpper, CallsWaitingLower, LongestWaitIsActive.ToString(), LongestWaitUpper, LongestWaitLower,
				string.Join(",", AgentsAvailable), string.Join(",", AgentsBusy), string.Join(",", AgentsOnCall), string.Join(",", AgentsInWrapUp));
		}
	}
}
