/*
 * Defines a protobuf-serializable timestamped long value and a comparer that orders such values by
 * EventTime, then by Sequence.
 */
using System;
using System.Collections.Generic;

namespace BrasaDex.Objects
{
	[ProtoBuf.ProtoContract]
	public class NumericEventValue
	{
		[ProtoBuf.ProtoMember(1)]
		public DateTime EventTime { get; set; }
		[ProtoBuf.ProtoMember(2)]
		public long Value { get; set; }
		[ProtoBuf.ProtoMember(3)]
		public long Sequence { get; set; }
	}

	public class NumericEventValueComparer : IComparer<NumericEventValue>
	{
		/// <summary>
		/// Earlier EventTime sorts first; equal times fall back to the lower Sequence, and only
		/// identical time and Sequence give 0.
		/// </summary>
		public int Compare(NumericEventValue x, NumericEventValue y)
		{
			var timeMethod = (x.EventTime - y.EventTime).Ticks;
			if(timeMethod < 0) return -1;
			if(timeMethod > 0) return +1;
			var count = x.Sequence - y.Sequence;
			if(count < 0) return -1;
			if(count > 0) return +1;
			return 0;
		}
	}
}
