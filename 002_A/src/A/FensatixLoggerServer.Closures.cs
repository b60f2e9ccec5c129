/*
 * Small sealed holder classes carry fields that their predicate methods read, so the predicates
 * can be passed as single-argument filters over agent events, queue events and Redis history keys.
 * AgentEventSave writes a batch to the database and then hands the full batch to its owning
 * server. The other classes only hold values or compare an argument against stored fields.
 */
using BrasaDex;
using BrasaDex.DataAccess;
using System;

namespace A
{
	public sealed partial class FensatixLoggerServer : IDisposable
	{
		private sealed partial class AgentEventSave
		{
			/// <summary>
			/// Saves the batch in agentEvents to the event store, skipping placeholder events, then passes
			/// the whole batch to owner. Forwarding happens only after the save and dispose finish; if
			/// SaveChanges throws, owner is never called.
			/// </summary>
			public void SaveAndForward()
			{
				// A fresh context per call keeps each batch in its own unit of work, and the
				// finally block disposes it even when SaveChanges throws.
				ExclusiveEntities context = new ExclusiveEntities();
				try
				{
					AGENT_EVENT agentEvent;
					foreach (AGENT_EVENT current in this.agentEvents)
					{
						agentEvent = current;
						if (agentEvent.SEQUENCE_NUMBER != -1L)
						{
							AGENT_EVENT addedEvent = context.AGENT_EVENT.Add(agentEvent);
						}
					}
					int savedCount = context.SaveChanges();
				}
				finally
				{
					if (context != null)
					{
						((IDisposable)context).Dispose();
					}
				}
				this.owner.AddUserEventRedisHistoricalData(this.agentEvents);
			}
		}

		private sealed class YE
		{
			public YE()
			{
			}

			public DateTime A;

			public FensatixLoggerServer qx;
		}

		private sealed class ZE
		{
			public ZE()
			{
			}

			public bool A(AGENT_EVENT agentEvent)
			{
				// An event matches only when sequence number, event time and type all equal those
				// of qz; for example, the same sequence and time with a different type returns
				// false.
				if (agentEvent.SEQUENCE_NUMBER == this.qz.SEQUENCE_NUMBER && agentEvent.EVENT_TIME == this.qz.EVENT_TIME)
				{
					return agentEvent.AGENT_EVENT_TYPE_ID == this.qz.AGENT_EVENT_TYPE_ID;
				}
				return false;
			}

			public YE qy;

			public AGENT_EVENT qz;
		}

		private sealed class AF
		{
			public AF()
			{
			}

			public FENSATIX_SERVER A;
		}

		private sealed class AgentEventCutoff
		{
			public AgentEventCutoff()
			{
			}

			public bool IsBeforeCutoff(AGENT_EVENT agentEvent)
			{
				// Strictly earlier than cutoff; events at exactly cutoff are excluded.
				return agentEvent.EVENT_TIME < this.cutoff;
			}

			public DateTime cutoff;
		}

		private sealed class CF
		{
			public CF()
			{
			}

			public bool A(QUEUE_EVENT queueEvent)
			{
				// A and B split the events before rb by whether their type equals rc.ig, so such
				// an event satisfies exactly one of them, and an event at or after rb satisfies
				// neither.
				return queueEvent.EVENT_TIME < this.rb && queueEvent.QUEUE_EVENT_TYPE_ID != this.rc.ig;
			}

			public bool B(QUEUE_EVENT queueEvent)
			{
				return queueEvent.EVENT_TIME < this.rb && queueEvent.QUEUE_EVENT_TYPE_ID == this.rc.ig;
			}

			public DateTime rb;

			public FensatixLoggerServer rc;
		}

		private sealed class DF
		{
			public DF()
			{
			}

			public QUEUE A;
		}

		private sealed class EF
		{
			public EF()
			{
			}

			public DF A;

			public DateTime rd;
		}

		private sealed class FF
		{
			public FF()
			{
			}

			public bool A(RedisHistoricalDataKey key)
			{
				// Matches a key only when its ObjectID equals the queue's ID.
				return key.ObjectID == this.re.QUEUE_ID;
			}

			public QUEUE re;
		}

		private sealed class GF
		{
			public GF()
			{
			}

			public bool A(RedisHistoricalDataKey key)
			{
				// Matches a key only when its ObjectID equals the user's ID.
				return key.ObjectID == this.rf.FENSATIX_USER_ID;
			}

			public FENSATIX_USER rf;
		}
	}
}
