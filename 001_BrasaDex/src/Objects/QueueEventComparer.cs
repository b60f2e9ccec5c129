/*
 * Orders QUEUE_EVENT items by EVENT_TIME and breaks ties on SEQUENCE_NUMBER, so events at the same
 * instant still get a repeatable order.
 */
using System.Collections.Generic;

namespace BrasaDex.Objects
{
	public class QueueEventComparer : IComparer<QUEUE_EVENT>
	{
		public int Compare(QUEUE_EVENT x, QUEUE_EVENT y)
		{
			var timeMethod = (x.EVENT_TIME - y.EVENT_TIME).Ticks;
			if(timeMethod < 0) return -1;
			if(timeMethod > 0) return +1;
			var count = x.SEQUENCE_NUMBER - y.SEQUENCE_NUMBER;
			if(count < 0) return -1;
			if(count > 0) return +1;
			return 0;
		}
	}
}
