/*
 * Holds one queue's current QueueState together with the event collections and running totals kept
 * beside it, all created empty by the constructor so callers can add to them without null checks.
 */
using System;
using System.Collections.Generic;

namespace BrasaDex.Objects
{
	[ProtoBuf.ProtoContract]
	public class QueueHistory
	{
		public QueueState State { get; set; }
		public int CallsAbandoned { get; set; }
		public int ServiceTime { get; set; }
		public int HoldTime { get; set; }
		public int TimeToAnswer { get; set; }

		public HashSet<QUEUE_EVENT> NewEvents { get; set; }
		public HashSet<QUEUE_EVENT> ProcessedEvents { get; set; }
		public HashSet<QUEUE_EVENT> CallsWaitingHistory { get; set; }
		public HashSet<QUEUE_EVENT> WaitTimeHistory { get; set; }
		public Dictionary<QUEUE_EVENT, long> ServiceLevelAchievedHistory { get; set; }
		/// <summary>
		/// SortedDictionary keeps keys in ascending time order, so the first entry is the earliest
		/// start; keys are unique, so two calls with the same start time cannot both be stored.
		/// </summary>
		public SortedDictionary<DateTime, string> CallIdsByStartOfWait { get; set; }

		/// <summary>
		/// The given id, description and period seed the state, and every call and agent set in it
		/// starts empty.
		/// </summary>
		public QueueHistory(long queueID, string description, TimeSpan period)
		{
			State = new QueueState
			{
				QueueID = queueID,
				DESCRIPTION = description,
				Period = period,
				ActiveCallIds = new HashSet<string>(),
				AgentsLoggedIn = new HashSet<string>(),
				AgentsAvailable = new HashSet<string>(),
				AgentsBusy = new HashSet<string>(),
				AgentsOnCall = new HashSet<string>(),
				AgentsInWrapUp = new HashSet<string>()
			};
			NewEvents = new HashSet<QUEUE_EVENT>();
			ProcessedEvents = new HashSet<QUEUE_EVENT>();
			CallsWaitingHistory = new HashSet<QUEUE_EVENT>();
			WaitTimeHistory = new HashSet<QUEUE_EVENT>();
			ServiceLevelAchievedHistory = new Dictionary<QUEUE_EVENT, long>();
			CallIdsByStartOfWait = new SortedDictionary<DateTime, string>();
		}
	}
}
