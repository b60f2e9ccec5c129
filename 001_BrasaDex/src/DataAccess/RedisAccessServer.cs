/*
 * Stores protobuf-serialized state objects in Redis and publishes the same bytes on a pub/sub
 * channel named after the hash or key they were written to, so subscribers see each change. Queue
 * and agent states go through a per-id WriteState that writes at most once per _MaxWriteDelta,
 * keeping only the newest bytes until a one-shot timer flushes them. Calls, server states, system
 * state and line counts are written and published at once. Deleting a call or a line count also
 * publishes a message. Historical numeric events are kept as members of Redis sets, and pending
 * history requests are read from a hash as key/time pairs.
 */
using BrasaDex.Objects;
using ProtoBuf;
using StackExchange.Redis;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BrasaDex.DataAccess
{
	public class RedisAccessServer : RedisAccess
	{
		/// <summary>
		/// Throttle for one hash field: it holds the latest serialized value, the time of the last
		/// real write and at most one pending timer.
		/// </summary>
		private class WriteState
		{
			public byte[] SerializedObject { get; set; }
			public System.Threading.Timer WriteTimer { get; set; }
			public DateTime WriteTime { get; set; }
			public string Key { get; set; }
			public string PublishKey { get; set; }

			public WriteState(string key, string publishKey)
			{
				// MinValue makes the first delta larger than _MaxWriteDelta, so the first Write
				// for an id goes to Redis at once.
				WriteTime = DateTime.MinValue;
				this.Key = key;
				this.PublishKey = publishKey;
				this.WriteTimer = null;
			}

			/// <summary>
			/// Returns false only when the bytes equal the value already held; otherwise true,
			/// whether the value was written now or deferred.
			/// </summary>
			public bool Write(ConnectionMultiplexer conn, byte[] data)
			{
				lock (this)
				{
					// SequenceEqual compares byte by byte, so an unchanged state causes neither a
					// write nor a publish.
					if (this.SerializedObject != null)
					{
						// data passed in is all we have and are overwriting.. why bother?
						if (data.SequenceEqual(this.SerializedObject)) return false;
					}

					// The new bytes are stored before the timing check so that a pending timer
					// flushes this newest value rather than the one that scheduled it.
					this.SerializedObject = data;
					var now = DateTime.UtcNow;
					var delta = now.Subtract(this.WriteTime);
					// Example: the last write was 300 ms ago, so delta is 300 ms and is under 1 s,
					// and the else branch arms a timer due in 700 ms.
					if (delta > _MaxWriteDelta)
					{
						// time for a new write!
						this.WriteTime = now;
						conn.GetDatabase().HashSet(this.PublishKey, this.Key, data);
						conn.GetSubscriber().Publish(this.PublishKey, data, CommandFlags.FireAndForget);
					}
					else
					{
						// we just write the value very soon
						if (this.WriteTimer == null)
						{
							// The period of -1 ms makes the timer fire once; later calls inside
							// the window only replace SerializedObject and reuse this timer.
							this.WriteTimer = 
								new System.Threading.Timer(Write, this, _MaxWriteDelta.Subtract(delta), TimeSpan.FromMilliseconds(-1));
						}
					}
					return true;
				}
			}

			/// <summary>
			/// Timer callback: it takes the same lock as the instance Write, so a flush and a new
			/// value never interleave, and it writes through the shared _redisConn.
			/// </summary>
			private static void Write(object objState)
			{
				var state = objState as WriteState;
				// completely lock on state
				lock(state)
				{
					state.WriteTime = DateTime.UtcNow;
					_redisConn.GetDatabase().HashSet(state.PublishKey, state.Key, state.SerializedObject);
					_redisConn.GetSubscriber().Publish(state.PublishKey, state.SerializedObject, CommandFlags.FireAndForget);
					// get rid of our timer as we've now written our last state
					state.WriteTimer.Dispose();
					// Clearing WriteTimer lets the next call inside a throttle window arm a new
					// timer.
					state.WriteTimer = null;
				}
			}
		}

		/// <summary>
		/// Minimum interval between Redis writes for one queue or agent id.
		/// </summary>
		static TimeSpan _MaxWriteDelta = TimeSpan.FromSeconds(1);
		/// <summary>
		/// Agent states keyed by USER_ID; each dictionary is guarded by locking on the dictionary
		/// itself.
		/// </summary>
		static Dictionary<Int64, WriteState> _durationWriteStates = new Dictionary<Int64, WriteState>();
		static Dictionary<Int64, WriteState> _queueStateWriteStates = new Dictionary<Int64, WriteState>();
		static Dictionary<string, WriteState> _callStateWriteState = new Dictionary<string, WriteState>();

		/// <summary>
		/// Runs MakeNewConnection only when RedisAccess._initialized is not yet set, so the
		/// connection is opened just once.
		/// </summary>
		static RedisAccessServer()
		{
			if (!RedisAccess._initialized)
			{
				RedisAccess._initialized = true;
				MakeNewConnection();
			}
		}

		public RedisAccessServer()
		{

		}

		/// <summary>
		/// Finds or creates the WriteState for QueueID under the dictionary lock. The lock is
		/// released before the Redis call, so a slow write does not block other ids.
		/// </summary>
		public static bool Store(QueueState qState)
		{
			byte[] data;
			WriteState swState;
			bool fLocked = false;
			bool rv;
			using (var mem = new MemoryStream())
			{
				Serializer.Serialize<QueueState>(mem, qState);
				data = mem.ToArray();

				// see if it exists
				try
				{
					// The ref flag tells the finally block whether the lock was really taken, so
					// Exit is never called without a matching Enter.
					System.Threading.Monitor.Enter(_queueStateWriteStates, ref fLocked);
					if (!_queueStateWriteStates.TryGetValue(qState.QueueID, out swState))
					{
						swState = new WriteState(qState.QueueID.ToString(), Literals.RedisKeys.QueueStates);
						_queueStateWriteStates.Add(qState.QueueID, swState);
					}
				}
				finally
				{
					if (fLocked) System.Threading.Monitor.Exit(_queueStateWriteStates);
				}
				// The result is false when the serialized queue state is unchanged.
				rv = swState.Write(_redisConn, data);
			}
			return rv;
		}

		public static bool DeleteQueueStates()
		{
			// Removes the whole hash; the KeyDelete result is not passed on, and the method
			// returns true.
			bool rv = _redisConn.GetDatabase().KeyDelete(Literals.RedisKeys.QueueStates);
			return true;
		}

		/// <summary>
		/// Same find-or-create and throttled write as the QueueState overload, but keyed by USER_ID
		/// in the agent dictionary and hash.
		/// </summary>
		public static bool Store(AgentState aState)
		{
			byte[] data;
			WriteState swState;
			bool fLocked = false;
			bool rv;
			using (var mem = new MemoryStream())
			{
				Serializer.Serialize<AgentState>(mem, aState);
				data = mem.ToArray();

				// see if it exists
				try
				{
					System.Threading.Monitor.Enter(_durationWriteStates, ref fLocked);

					// check for an existing one
					if (!_durationWriteStates.TryGetValue(aState.USER_ID, out swState))
					{
						swState = new WriteState(aState.USER_ID.ToString(), Literals.RedisKeys.AgentStates);
						_durationWriteStates.Add(aState.USER_ID, swState);
					}
				}
				finally
				{
					if (fLocked) System.Threading.Monitor.Exit(_durationWriteStates);
				}
				rv = swState.Write(_redisConn, data);
			}
			return rv;
		}

		public static bool DeleteAgentStates()
		{
			bool rv = _redisConn.GetDatabase().KeyDelete(Literals.RedisKeys.AgentStates);
			return true;
		}

		/// <summary>
		/// Writes without throttling: the call is set under CALL_ID_STRING in the ActiveCalls hash
		/// and the same bytes are published.
		/// </summary>
		public static bool Store(ActiveCall aCall)
		{
			byte[] data = null;
			using (var ms = new MemoryStream())
			{
				Serializer.Serialize<ActiveCall>(ms, aCall);
				data = ms.ToArray();

				// The before and after counts each come from a full HashGetAll of the hash,
				// supplied to Debug.WriteLine as lambdas.
				Debug.WriteLine(Literals.Debugging.RedisState, () =>
				{
					var oldValues = _redisConn.GetDatabase().HashGetAll(Literals.RedisPublishKeys.ActiveCalls);
					return string.Format(Literals.Debugging.RedisStateActiveCallBefore, oldValues.Count());
				});

				_redisConn.GetDatabase().HashSet(Literals.RedisPublishKeys.ActiveCalls, aCall.CALL_ID_STRING, data);
				
				var x = _redisConn.GetSubscriber().Publish(Literals.RedisPublishKeys.ActiveCalls, data, CommandFlags.FireAndForget);

				Debug.WriteLine(Literals.Debugging.RedisState, () =>
				{
					var newValues = _redisConn.GetDatabase().HashGetAll(Literals.RedisPublishKeys.ActiveCalls);
					return string.Format(Literals.Debugging.RedisStateActiveCallAfter, newValues.Count());
				});
			}
			return true;
		}

		public static bool DeleteActiveCalls()
		{
			Debug.WriteLine(Literals.Debugging.Deleting, Literals.Debugging.ActiveCalls);
			bool rv = _redisConn.GetDatabase().KeyDelete(Literals.RedisPublishKeys.ActiveCalls);
			return true;
		}

		public static bool Store(ServerState state)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				Serializer.Serialize<ServerState>(ms, state);
				byte[] data = ms.ToArray();
				// One hash field per server, named by FENSATIX_SERVER_ID.
				var x = _redisConn.GetDatabase().HashSet(Literals.RedisPublishKeys.ServerStates, state.FENSATIX_SERVER_ID.ToString(), data);
				var y = _redisConn.GetSubscriber().Publish(Literals.RedisPublishKeys.ServerStates, data, CommandFlags.FireAndForget);
			}
			return true;
		}

		public static bool DeleteServerStates()
		{
			_redisConn.GetDatabase().KeyDelete(Literals.RedisPublishKeys.ServerStates);
			return true;
		}

		/// <summary>
		/// Removes one server's field without publishing anything.
		/// </summary>
		public static bool DeleteServerState(Int64 id)
		{
			_redisConn.GetDatabase().HashDelete(Literals.RedisPublishKeys.ServerStates, id.ToString());
			return true;
		}

		public static bool Store(SystemState state)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				Serializer.Serialize<SystemState>(ms, state);
				byte[] data = ms.ToArray();
				// A single string key holds the whole system state, so each store replaces the
				// previous value.
				var x = _redisConn.GetDatabase().StringSet(Literals.RedisPublishKeys.SystemState, data);
				var y = _redisConn.GetSubscriber().Publish(Literals.RedisPublishKeys.SystemState, data, CommandFlags.FireAndForget);
			}
			return true;
		}

		/// <summary>
		/// Deletes the hash field, then publishes the call with STATE set to Ended so subscribers
		/// learn it is gone. The caller's object is changed.
		/// </summary>
		public static bool RemoveActiveCall(ActiveCall aCall)
		{

			Debug.WriteLine(Literals.Debugging.RedisState, () =>
			{
				var oldValues = _redisConn.GetDatabase().HashGetAll(Literals.RedisPublishKeys.ActiveCalls);
				return string.Format(Literals.Debugging.RedisStateActiveCallBeforeNamed, 
					oldValues.Count(),
					aCall.CALL_ID_STRING);
			});

			_redisConn.GetDatabase().HashDelete(Literals.RedisPublishKeys.ActiveCalls, aCall.CALL_ID_STRING);

			using (var ms = new MemoryStream())
			{
				aCall.STATE = Literals.CallState.Ended;
				Serializer.Serialize<ActiveCall>(ms, aCall);
				byte[] data = ms.ToArray();
				var x = _redisConn.GetSubscriber().Publish(Literals.RedisPublishKeys.ActiveCalls, data, CommandFlags.FireAndForget);

				Debug.WriteLine(Literals.Debugging.RedisState, () =>
				{
					var newValues = _redisConn.GetDatabase().HashGetAll(Literals.RedisPublishKeys.ActiveCalls);
					return string.Format(Literals.Debugging.RedisStateActiveCallAfterNamed,
						newValues.Count(),
						aCall.CALL_ID_STRING);
				});
			}
			return true;
		}

		public static bool RemoveActiveCall(string callIDString)
		{
			_redisConn.GetDatabase().HashDelete(Literals.RedisPublishKeys.ActiveCalls, callIDString);

			using (var ms = new MemoryStream())
			{
				// Only the id and the Ended state are filled in; every other field of the
				// published call keeps its default value.
				var aCall = new ActiveCall();
				aCall.CALL_ID_STRING = callIDString;
				aCall.STATE = Literals.CallState.Ended;
				Serializer.Serialize<ActiveCall>(ms, aCall);
				byte[] data = ms.ToArray();
				var x = _redisConn.GetSubscriber().Publish(Literals.RedisPublishKeys.ActiveCalls, data, CommandFlags.FireAndForget);

				Debug.WriteLine(Literals.Debugging.RedisState, () =>
				{
					var newValues = _redisConn.GetDatabase().HashGetAll(Literals.RedisPublishKeys.ActiveCalls);
					return string.Format(Literals.Debugging.RedisStateActiveCallAfterNamed,
						newValues.Count(),
						aCall.CALL_ID_STRING);
				});
			}
			return true;
		}

		/// <summary>
		/// The hash holds the line count per server, but the channel message carries only serverId,
		/// so a subscriber must read the count from the hash.
		/// </summary>
		public static void UpdateLinesInUse(Int64 serverId, Int64 numLines)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				Serializer.Serialize<Int64>(ms, numLines);
				byte[] data = ms.ToArray();
				var x = _redisConn.GetDatabase().HashSet(Literals.RedisPublishKeys.LinesInUse, serverId.ToString(), data);
				// Resetting the length is required because ToArray returns the whole stream;
				// without it the second message would carry numLines followed by serverId.
				ms.SetLength(0);      // no partial rewrites

				Serializer.Serialize<Int64>(ms, serverId);
				data = ms.ToArray();
				var y = _redisConn.GetSubscriber().Publish(Literals.RedisPublishKeys.LinesInUse, data, CommandFlags.FireAndForget);
			}
		}

		/// <summary>
		/// Publishes the same serverId message as UpdateLinesInUse; after this call the server's
		/// field is missing from the hash.
		/// </summary>
		public static bool RemoveLinesInUse(Int64 serverId)
		{
			bool rv = _redisConn.GetDatabase().HashDelete(Literals.RedisPublishKeys.LinesInUse, serverId.ToString());
			using (var ms = new System.IO.MemoryStream())
			{
				Serializer.Serialize<Int64>(ms, serverId);
				byte[] data = ms.ToArray();
				var x = _redisConn.GetSubscriber().Publish(Literals.RedisPublishKeys.LinesInUse, data, CommandFlags.FireAndForget);
			}
			return true;
		}

		/// <summary>
		/// Returns null, not an empty list, when the set is missing or has no members.
		/// </summary>
		public static IEnumerable<NumericEventValue> GetHistoricalEvents(RedisHistoricalDataKey key)
		{
			List<NumericEventValue> rv = null;
			var set = _redisConn.GetDatabase().SetMembers(key.RedisKey);
			if (set != null && set.Length > 0)
			{
				rv = new List<NumericEventValue>();
				foreach (var member in set)
				{
					using (var ms = new System.IO.MemoryStream((byte[])member))
					{
						rv.Add(Serializer.Deserialize<NumericEventValue>(ms));
					}
				}
			}
			return rv;
		}

		public static bool HistoryKeyExists(RedisHistoricalDataKey key)
		{
			return _redisConn.GetDatabase().KeyExists(key.RedisKey);
		}

		/// <summary>
		/// A set member is removed only if the serialized bytes match the stored member exactly.
		/// </summary>
		public static bool RemoveNumericEventValue(RedisHistoricalDataKey key, NumericEventValue numericEvent)
		{
			bool rv;
			using (var ms = new System.IO.MemoryStream())
			{
				Serializer.Serialize<NumericEventValue>(ms, numericEvent);
				byte[] data = ms.ToArray();
				rv = _redisConn.GetDatabase().SetRemove(key.RedisKey, data);
			}
			return rv;
		}

		public static bool RemoveHistoricEvents(RedisHistoricalDataKey key)
		{
			bool rv = _redisConn.GetDatabase().KeyDelete(key.RedisKey);
			return rv;
		}

		public static bool Store(RedisHistoricalDataKey key, NumericEventValue numericEvent)
		{
			bool rv;
			using (var mem = new MemoryStream())
			{
				Serializer.Serialize<NumericEventValue>(mem, numericEvent);
				byte[] data = mem.ToArray();
				// SetAdd returns false when identical bytes are already a member.
				rv = _redisConn.GetDatabase().SetAdd(key.RedisKey, data);
			}
			return rv;
		}

		public static Int64 Store(RedisHistoricalDataKey key, IEnumerable<NumericEventValue> numericEvents)
		{
			// An empty sequence returns 0 without a Redis call. The sequence is then enumerated
			// again by Count and foreach, so it must yield the same items each time.
			if (!numericEvents.Any()) return 0;
			Int64 rv;
			using (var mem = new MemoryStream())
			{
				int cIndex = 0;
				var bResults = new RedisValue[numericEvents.Count()];
				foreach(var nEvent in numericEvents)
				{
					Serializer.Serialize<NumericEventValue>(mem, nEvent);
					byte[] data = mem.ToArray();
					bResults[cIndex++] = data;
					// The stream is cleared after each event so that each array holds a single
					// serialized event.
					mem.SetLength(0);
				}
				// Returns how many members were newly added; events already in the set are not
				// counted.
				rv = _redisConn.GetDatabase().SetAdd(key.RedisKey, bResults);
			}
			return rv;
		}

		/// <summary>
		/// Each field name is parsed into a key, and each value is read as DateTime ticks, with
		/// Kind Unspecified.
		/// </summary>
		public static IEnumerable<KeyValuePair<RedisHistoricalDataKey, DateTime>> GetHistoryRequests()
		{
			List<KeyValuePair<RedisHistoricalDataKey, DateTime>> rv = new List<KeyValuePair<RedisHistoricalDataKey, DateTime>>();
			var hash = _redisConn.GetDatabase().HashGetAll(Literals.RedisPublishKeys.HistoryRequests);
			RedisHistoricalDataKey key;
			DateTime requestTime;
			foreach(var item in hash)
			{
				key = new RedisHistoricalDataKey((string)(item.Name));
				requestTime = new DateTime(((long)(item.Value)));
				rv.Add(new KeyValuePair<RedisHistoricalDataKey, DateTime>(key, requestTime));
			}
			return rv;
		}

		/// <summary>
		/// The KeyDelete-style result of HashDelete is not returned.
		/// </summary>
		public static void RemoveRequestKey(RedisHistoricalDataKey key)
		{
			bool rv = _redisConn.GetDatabase().HashDelete(Literals.RedisPublishKeys.HistoryRequests, key.RedisKey);
		}

		/// <summary>
		/// Reads only the field names of the history request hash, without the times that
		/// GetHistoryRequests also returns.
		/// </summary>
		public static IEnumerable<RedisHistoricalDataKey> GetHistoryDataKeys()
		{
			var data = _redisConn.GetDatabase().HashKeys(Literals.RedisPublishKeys.HistoryRequests);
			List<RedisHistoricalDataKey> rKeys = new List<RedisHistoricalDataKey>();
			RedisHistoricalDataKey key;
			foreach(RedisValue rv in data)
			{
				key = new RedisHistoricalDataKey((string)rv);
				rKeys.Add(key);
			}
			return rKeys;
		}
	}
}
