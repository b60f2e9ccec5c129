/*
 * Turns timestamped numeric values into step-function intervals, each value holding until the next
 * change, then slices those intervals into time buckets for max and time-weighted average queries.
 * Each constructor walks the events newest first, merging runs of equal value and stopping once it
 * reaches the first bucket start. It then pads any gap before the earliest change with a zero
 * interval and clips every interval at bucket boundaries into intervalsByBucket. Two constructors
 * use fixed-width buckets capped at the current UTC time; the other uses caller-supplied
 * boundaries. The query methods only read intervalsByBucket, while SetLastEndTime edits one stored
 * interval in place.
 */
using MelbeRa;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace BrasaDex.Objects {
	public class NumericalStateHistory {
		/// <summary>
		/// Maps each bucket start to the clipped intervals inside it; StateInterval has no equality
		/// override, so each set holds distinct objects even when their fields match.
		/// </summary>
		Dictionary<DateTime, HashSet<StateInterval>> intervalsByBucket;
		/// <summary>
		/// Example with start 00:00, one-hour buckets, value 5 at 00:30, value 0 at 02:15, built at
		/// 03:00: bucket 00:00 gets 00:00–00:30 at 0 and 00:30–01:00 at 5; bucket 01:00 gets
		/// 01:00–02:00 at 5; bucket 02:00 gets 02:00–02:15 at 5 and 02:15–now at 0.
		/// </summary>
		public NumericalStateHistory(IEnumerable<NumericEventValue> events, DateTime start, TimeSpan bucketSize) {
			var sdict = new SortedDictionary<DateTime, StateInterval>();
			StateInterval curr;
			if (events.Any()) {
				var sortedevents = new SortedSet<NumericEventValue>(events, new NumericEventValueComparer());
				// A MaxValue end marks that no event has been taken yet; the first, newest event
				// replaces it with an open interval ending now.
				curr = new StateInterval() { StartTime = DateTime.MaxValue, EndTime = DateTime.MaxValue, Value = 0 };
				// Walks newest to oldest, so each new interval ends where the previously built one
				// starts.
				foreach (var ev in sortedevents.Reverse()) {
					var e = (NumericEventValue)ev;
					if (curr.EndTime == DateTime.MaxValue) {
						curr.Value = e.Value;
						curr.StartTime = e.EventTime;
						curr.EndTime = DateTime.UtcNow;
					} else if (curr.Value != e.Value && e.EventTime != curr.StartTime) {
						var oldstart = curr.StartTime;
						sdict[curr.StartTime] = curr;
						curr = new StateInterval() { StartTime = e.EventTime, EndTime = oldstart, Value = e.Value };
					} else
						curr.StartTime = e.EventTime;

					// Older events are skipped once the interval reaches start; this last interval
					// may begin before start and is clipped to the first bucket later.
					if (curr.StartTime <= start)
						break;
				}
			} else {
				// With no events, a single zero interval covers just the first bucket.
				curr = new StateInterval() { StartTime = start, EndTime = start + bucketSize, Value = 0 };
			}
			sdict[curr.StartTime] = curr;
			// Zero filler covers the time between start and the earliest known change.
			if (curr.StartTime > start) {
				var filler = new StateInterval() { StartTime = start, EndTime = curr.StartTime, Value = 0 };
				sdict[filler.StartTime] = filler;
			}

			intervalsByBucket = new Dictionary<DateTime, HashSet<StateInterval>>();
			var h = start;
			var t = h + bucketSize;

			intervalsByBucket[h] = new HashSet<StateInterval>();
			// sdict is ordered by start time, so buckets are filled in time order.
			foreach (var kvp in sdict) {
				curr = kvp.Value;
				// Creates empty sets for buckets this interval skips over, but opens none beyond
				// the one containing the current time.
				while (curr.StartTime >= t && t < DateTime.UtcNow) {
					h += bucketSize;
					t += bucketSize;
					intervalsByBucket[h] = new HashSet<StateInterval>();
				}

				while (true) {
					// Clips the interval to the current bucket [h, t].
					var tstart = curr.StartTime < h ? h : curr.StartTime;
					var tend = curr.EndTime > t ? t : curr.EndTime;
					intervalsByBucket[h].Add(new StateInterval() { StartTime = tstart, EndTime = tend, Value = curr.Value });
					if (curr.EndTime <= t)
						break;
					// No bucket after the one holding the current time is opened, even for
					// intervals still running.
					if (t >= DateTime.UtcNow)
						break;
					h += bucketSize;
					t += bucketSize;
					intervalsByBucket[h] = new HashSet<StateInterval>();
				}
			}
		}
		/// <summary>
		/// Each sorted timestamp starts a bucket ending at the next one, and the last ends at
		/// DateTime.MaxValue; arr.First throws if timeBuckets is empty.
		/// </summary>
		public NumericalStateHistory(IEnumerable<NumericEventValue> events, IEnumerable<DateTime> timeBuckets) {
			var sdict = new SortedDictionary<DateTime, StateInterval>();
			var arr = timeBuckets.OrderBy(x => x).ToArray();
			var first = arr.First();
			StateInterval curr;
			if (events.Any()) {
				var sortedevents = new SortedSet<NumericEventValue>(events, new NumericEventValueComparer());
				curr = new StateInterval() { StartTime = DateTime.MaxValue, EndTime = DateTime.MaxValue, Value = 0 };
				foreach (var _ev in sortedevents.Reverse()) {
					var ev = (NumericEventValue)_ev;
					if (curr.EndTime == DateTime.MaxValue) {
						curr.Value = ev.Value;
						curr.StartTime = ev.EventTime;
						curr.EndTime = DateTime.UtcNow;
					} else if (curr.Value != ev.Value && ev.EventTime != curr.StartTime) {
						var oldstart = curr.StartTime;
						sdict[curr.StartTime] = curr;
						curr = new StateInterval() { StartTime = ev.EventTime, EndTime = oldstart, Value = ev.Value };
					} else
						curr.StartTime = ev.EventTime;

					if (curr.StartTime <= first)
						break;
				}
			} else {
				// With no events, a zero interval from the first boundary to MaxValue is split
				// into every bucket.
				curr = new StateInterval() { StartTime = first, EndTime = DateTime.MaxValue, Value = 0 };
			}
			sdict[curr.StartTime] = curr;
			if (curr.StartTime > first) {
				var filler = new StateInterval() { StartTime = first, EndTime = curr.StartTime, Value = 0 };
				sdict[filler.StartTime] = filler;
			}
			
			intervalsByBucket = new Dictionary<DateTime, HashSet<StateInterval>>();
			var cnt = arr.Count();
			var i = 0;
			var h = arr[i];
			var t = cnt > 1 ? arr[i + 1] : DateTime.MaxValue;

			intervalsByBucket[h] = new HashSet<StateInterval>();
			foreach (var kvp in sdict) {
				curr = kvp.Value;
				// Unlike the fixed-width constructors, there is no cap at the current time here.
				while (curr.StartTime >= t) {
					i++;
					// Past the last boundary both h and t become MaxValue, so the final piece is
					// keyed by MaxValue.
					h = i < cnt ? arr[i] : DateTime.MaxValue;
					t = i < cnt - 1 ? arr[i + 1] : DateTime.MaxValue;
					intervalsByBucket[h] = new HashSet<StateInterval>();
				}

				while (true) {
					var tstart = curr.StartTime < h ? h : curr.StartTime;
					var tend = curr.EndTime > t ? t : curr.EndTime;
					intervalsByBucket[h].Add(new StateInterval() { StartTime = tstart, EndTime = tend, Value = curr.Value });
					if (curr.EndTime <= t)
						break;
					i++;
					h = i < cnt ? arr[i] : DateTime.MaxValue;
					t = i < cnt - 1 ? arr[i + 1] : DateTime.MaxValue;
					intervalsByBucket[h] = new HashSet<StateInterval>();
				}
			}
		}

		/// <summary>
		/// Same as the first constructor, reading EVENT_TIME and EVENT_VALUE and ordering by
		/// QueueEventComparer.
		/// </summary>
		public NumericalStateHistory(IEnumerable<QUEUE_EVENT> events, DateTime start, TimeSpan bucketSize) {
			var sdict = new SortedDictionary<DateTime, StateInterval>();
			StateInterval curr;
			if (events.Any()) {
				var sortedevents = new SortedSet<QUEUE_EVENT>(events, new QueueEventComparer());
				curr = new StateInterval() { StartTime = DateTime.MaxValue, EndTime = DateTime.MaxValue, Value = 0 };
				foreach (var e in sortedevents.Reverse()) {
					if (curr.EndTime == DateTime.MaxValue) {
						curr.Value = e.EVENT_VALUE;
						curr.StartTime = e.EVENT_TIME;
						curr.EndTime = DateTime.UtcNow;
					} else if (curr.Value != e.EVENT_VALUE && e.EVENT_TIME != curr.StartTime) {
						var oldstart = curr.StartTime;
						sdict[curr.StartTime] = curr;
						curr = new StateInterval() { StartTime = e.EVENT_TIME, EndTime = oldstart, Value = e.EVENT_VALUE };
					} else
						curr.StartTime = e.EVENT_TIME;

					if (curr.StartTime <= start)
						break;
				}
			} else {
				curr = new StateInterval() { StartTime = start, EndTime = start + bucketSize, Value = 0 };
			}
			sdict[curr.StartTime] = curr;
			if (curr.StartTime > start) {
				
				var filler = new StateInterval() { StartTime = start, EndTime = curr.StartTime, Value = 0 };
				sdict[filler.StartTime] = filler;
			}

			intervalsByBucket = new Dictionary<DateTime, HashSet<StateInterval>>();
			var h = start;
			var t = h + bucketSize;

			intervalsByBucket[h] = new HashSet<StateInterval>();
			foreach (var kvp in sdict) {
				curr = kvp.Value;
				while (curr.StartTime >= t && t < DateTime.UtcNow) {
					h += bucketSize;
					t += bucketSize;
					intervalsByBucket[h] = new HashSet<StateInterval>();
				}

				while (true) {
					
					var tstart = curr.StartTime < h ? h : curr.StartTime;
					var tend = curr.EndTime > t ? t : curr.EndTime;
					intervalsByBucket[h].Add(new StateInterval() { StartTime = tstart, EndTime = tend, Value = curr.Value });
					
					if (curr.EndTime <= t)
						break;
					if (t >= DateTime.UtcNow)
						break;
					h += bucketSize;
					t += bucketSize;
					intervalsByBucket[h] = new HashSet<StateInterval>();
				}
			}
		}
		//finds the interval of the given bucket with the latest end time
		//then sets the end time of that interval to the given ticks
		public void SetLastEndTime(DateTime dt, long endTime) {
			// A missing bucket is left alone; on a tie, Find takes the first match in the set's
			// enumeration order, and the set is rebuilt from those same objects.
			if (intervalsByBucket.TryGetValue(dt, out HashSet<StateInterval> intervals)) {
				var intervalList = intervals.ToList();
				var latestEndTime = intervalList.Max(x => x.EndTime);
				intervalList.Find(x => x.EndTime == latestEndTime).EndTime = new DateTime(endTime);
				intervalsByBucket[dt] = new HashSet<StateInterval>(intervalList);
			}

		}
		/// <summary>
		/// Returns the highest Value in the bucket regardless of duration, or 0 when the bucket is
		/// absent or empty.
		/// </summary>
		public double GetMaxByBucket(DateTime bucketStart) {
			var ret = 0d;
			if (intervalsByBucket.TryGetValue(bucketStart, out var bkt))
				if (bkt.Any())
					ret = bkt.Max(b => b.Value);
			return ret;
		}
		public double GetMaxByMonth(long month, TimeZoneInfo tzi) {
			var ret = 0d;
			HashSet <StateInterval>hs = new HashSet <StateInterval>();
			// Each key is marked Unspecified and passed through TimeZoneHelper.ToUTC with tzi
			// before its Month is compared; intervals of all matching buckets are pooled.
			foreach (var bucketIntervals in intervalsByBucket.Where(kvp => TimeZoneHelper.ToUTC(DateTime.SpecifyKind(kvp.Key, DateTimeKind.Unspecified), tzi).Month == month).Select(kvp => kvp.Value))
				hs.UnionWith(bucketIntervals);

			if (hs.Any())
				ret = hs.Max(b => b.Value);
			return ret;
		}
		public double GetMaxByDoW(long dow, TimeZoneInfo tzi) {
			var ret = 0d;
			HashSet<StateInterval> hs = new HashSet<StateInterval>();
			// The DayOfWeek cast runs from Sunday as 0 to Saturday as 6.
			foreach (var bucketIntervals in intervalsByBucket.Where(kvp =>
				(int)TimeZoneHelper.ToUTC(DateTime.SpecifyKind(kvp.Key, DateTimeKind.Unspecified), tzi).DayOfWeek == dow)
				.Select(kvp => kvp.Value))
				hs.UnionWith(bucketIntervals);

			if (hs.Any())
				ret = hs.Max(b => b.Value);
			return ret;
		}
		public double GetMaxByDoWandToD(long dow, TimeSpan timeOfDay) {
			var ret = 0d;
			HashSet<StateInterval> hs = new HashSet<StateInterval>();
			// Keys are used as stored with no time-zone step, and TimeOfDay must match exactly, so
			// only buckets starting at that time of day count.
			foreach (var bucketIntervals in intervalsByBucket.Where(kvp => {
				var t = kvp.Key;
				return (int)t.DayOfWeek == dow && kvp.Key.TimeOfDay == timeOfDay;
			}).Select(kvp => kvp.Value))
				hs.UnionWith(bucketIntervals);

			if (hs.Any())
				ret = hs.Max(b => b.Value);
			return ret;
		}
		public double GetMaxByToD(TimeSpan timeOfDay) {
			var ret = 0d;
			HashSet<StateInterval> hs = new HashSet<StateInterval>();
			// Matches across all days, again by exact bucket start time of day.
			foreach (var bucketIntervals in intervalsByBucket.Where(kvp => kvp.Key.TimeOfDay == timeOfDay).Select(kvp => kvp.Value))
				hs.UnionWith(bucketIntervals);

			if (hs.Any())
				ret = hs.Max(b => b.Value);
			return ret;
		}
		/// <summary>
		/// Time-weighted mean, the sum of Value times ticks divided by total ticks; for bucket
		/// 00:00 in the example above, (0×30 min + 5×30 min) / 60 min = 2.5.
		/// </summary>
		public double GetAvgByBucket(DateTime bucketStart) {
			var ret = 0d;
			if (intervalsByBucket.TryGetValue(bucketStart, out var bkt)) {
				long ticks = 0;
				double total = 0;
				foreach (var b in bkt) {
					var t = (b.EndTime - b.StartTime).Ticks;
					total += (b.Value * t);
					ticks += t;
				}
				// Returns 0 unless the weighted total is positive, which also avoids dividing by
				// zero ticks for an empty bucket.
				if (total > 0)
					ret = total / ticks;
			}
			return ret;
		}
		/// <summary>
		/// Same weighting pooled over every bucket whose converted key falls in the month.
		/// </summary>
		public double GetAvgByMonth(long month, TimeZoneInfo tzi) {
			var ret = 0d;
			var bkts = intervalsByBucket.Where(kvp => TimeZoneHelper.ToUTC(DateTime.SpecifyKind(kvp.Key, DateTimeKind.Unspecified), tzi).Month == month).Select(
				kvp => kvp.Value);
			long ticks = 0;
			double total = 0;
			foreach (var bkt in bkts)
				foreach (var b in bkt) {
					var t = (b.EndTime - b.StartTime).Ticks;
					total += (b.Value * t);
					ticks += t;
				}
			if (total > 0)
				ret = total / ticks;
			return ret;
		}
		/// <summary>
		/// Same pooled weighting for buckets whose converted key falls on the given weekday.
		/// </summary>
		public double GetAvgByDoW(long dow, TimeZoneInfo tzi) {
			var ret = 0d;
			var bkts = intervalsByBucket.Where(kvp =>
				(int)TimeZoneHelper.ToUTC(DateTime.SpecifyKind(kvp.Key, DateTimeKind.Unspecified), tzi).DayOfWeek == dow).Select(
				kvp => kvp.Value);
			long ticks = 0;
			double total = 0;
			foreach (var bkt in bkts)
				foreach (var b in bkt) {
					var t = (b.EndTime - b.StartTime).Ticks;
					total += (b.Value * t);
					ticks += t;
				}
			if (total > 0)
				ret = total / ticks;
			return ret;
		}
		/// <summary>
		/// Pools buckets by raw weekday and exact start time of day, without time-zone conversion.
		/// </summary>
		public double GetAvgByDoWandToD(long dow, TimeSpan timeOfDay) {
			var ret = 0d;
			var bkts = intervalsByBucket.Where(kvp => {
				var t = kvp.Key;
				return (int)t.DayOfWeek == dow && kvp.Key.TimeOfDay == timeOfDay;
			}).Select(
				kvp => kvp.Value);
			long ticks = 0;
			double total = 0;
			foreach (var bkt in bkts)
				foreach (var b in bkt) {
					var t = (b.EndTime - b.StartTime).Ticks;
					total += (b.Value * t);
					ticks += t;
				}
			if (total > 0)
				ret = total / ticks;
			return ret;
		}
		/// <summary>
		/// Pools every bucket starting at the given time of day, whatever the date.
		/// </summary>
		public double GetAvgByToD(TimeSpan timeOfDay) {
			var ret = 0d;
			var bkts = intervalsByBucket.Where(kvp => kvp.Key.TimeOfDay == timeOfDay).Select(
				kvp => kvp.Value);
			long ticks = 0;
			double total = 0;
			foreach (var bkt in bkts)
				foreach (var b in bkt) {
					var t = (b.EndTime - b.StartTime).Ticks;
					total += (b.Value * t);
					ticks += t;
				}
			if (total > 0)
				ret = total / ticks;
			return ret;
		}

		/// <summary>
		/// One stretch of constant value; Value is a whole number that the queries widen to double.
		/// </summary>
		class StateInterval {
			public DateTime StartTime { get; set; }
			public DateTime EndTime { get; set; }
			public long Value { get; set; }
		}
	}
}
