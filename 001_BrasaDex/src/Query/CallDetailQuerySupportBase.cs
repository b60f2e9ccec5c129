/*
 * Supports call-detail report queries by loading a call's queued states into a list sorted by call
 * id, finding every state of one call in that list, and dividing report filters between the SQL
 * query and per-row checks. StripFilters copies the report spec and moves each filter whose field
 * is a key of _specialFilterFields into that field's compare list, setting __processQueuedStates
 * when @RING_TIME is one of them. RemoveRowSpecialFiltering then runs each field's delegate on a
 * data row. GetQueuedStates must run before FindAllQueuedStates, which reads _queuedStates without
 * a null check.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace BrasaDex.Query
{
	public abstract class CallDetailQuerySupportBase : BaseQuery
	{
		
		/// <summary>
		/// One queued interval of a call; CompareTo looks only at CALL_ID, so a binary search with
		/// it matches any state of the same call.
		/// </summary>
		public sealed class InternalQueuedStates : IComparable
		{

			public InternalQueuedStates(long cid, long csid, DateTime st, long qid, string qd)
			{
				CALL_ID = cid;
				CALL_STATE_ID = csid;
				START_TIME = st;
				// Open-ended until GetQueuedStates closes the interval at the next state's start.
				END_TIME = DateTime.MaxValue;
				QUEUE_ID = qid;
				QUEUE_DESC = qd;
			}

			public InternalQueuedStates(CALL_STATE_QUEUED_LINK csql)
			{
				CALL_ID = csql.CALL_ID;
				CALL_STATE_ID = csql.CALL_STATE_ID;
				START_TIME = csql.CALL_STATE.START_TIME;
				END_TIME = DateTime.MaxValue;
				QUEUE_ID = csql.QUEUE_ID;
				QUEUE_DESC = csql.QUEUE.DESCRIPTION;
			}

			public long CALL_ID { get; private set; }

			public long CALL_STATE_ID { get; private set; }

			public DateTime END_TIME { get; set; }

			public string QUEUE_DESC { get; private set; }
			public long QUEUE_ID { get; private set; }
			public DateTime START_TIME { get; private set; }

			public int CompareTo(object obj)
			{
				return CALL_ID.CompareTo(((InternalQueuedStates) obj).CALL_ID);
			}
		}
		
		/// <summary>
		/// A delegate returns true when the row passes the operator/value pairs in compareValues;
		/// RemoveRowSpecialFiltering treats false as a reason to drop the row.
		/// </summary>
		protected delegate bool EvaluateFilterDelegate(DbDataReader rdr, List<Tuple<string, string>> compareValues,
			params object[] p);

		protected List<InternalQueuedStates> _queuedStates;
		protected Dictionary<string, Tuple<EvaluateFilterDelegate, List<Tuple<string, string>>>> _specialFilterFields;
		protected bool __processQueuedStates;

		protected CallDetailQuerySupportBase(REPORT _spec) : base(_spec)
		{
		}
		protected CallDetailQuerySupportBase(REPORT _spec, Model.ReportView _view) : base(_spec, _view)
		{
		}
		
		protected List<InternalQueuedStates> FindAllQueuedStates(long call_id)
		{
			// Only CALL_ID matters here, because comparison ignores the other fields.
			var target = new InternalQueuedStates(call_id, 0, DateTime.MinValue, 0, string.Empty);

			// BinarySearch can land on any matching entry, not necessarily the first, so the loops
			// below widen the match to the full run of that call.
			var idx = _queuedStates.BinarySearch(target);

			var ret = new List<InternalQueuedStates>();

			if (idx < 0)
				return ret;

			var lb = idx;
			var ub = idx;

			// Searches [0, lb) again until no match is left; for call ids [5,7,7,7,9] a hit at 2
			// finds 1, then [0,1) fails, giving lb = 1.
			var test = lb;
			do
			{
				if (test < 0)
					break;

				lb = test;
				test = _queuedStates.BinarySearch(0, lb, target, null);

			} while (test >= 0);

			// Searches (ub, Count) in the same way; from 2 it finds 3, then [4,5) fails, giving ub
			// = 3, so entries 1 to 3 are returned.
			test = ub;
			do
			{
				ub = test;
				if (test + 1 >= _queuedStates.Count)
					break;

				test = _queuedStates.BinarySearch(ub + 1, _queuedStates.Count - ub - 1, target, null);
			} while (test >= 0);


			for (var i = lb; i <= ub; ++i)
			{
				ret.Add(_queuedStates[i]);
			}

			return ret;
		}

		protected void GetQueuedStates(Dictionary<string, object> parms)
		{
			// Both @CALL_ID and @NOW must be present, and a missing key also raises
			// ArgumentNullException.
			if (parms == null || parms.Count <= 0 || !parms.ContainsKey("@CALL_ID") || !parms.ContainsKey("@NOW"))
				throw new ArgumentNullException("CallDetailQuerySupportBase.GetQueuedStates");

			var got = new List<InternalQueuedStates>();
			var tmp = new List<dynamic>();

			// Selects the queued states of @CALL_ID with their queue descriptions, ordered by
			// CALL_STATE_ID (column 2), so consecutive rows follow state order.
			string ivrStates = "SELECT CALL_ID, CALL_STATE_ID, START_TIME, CALL_STATE_QUEUED_LINK.QUEUE_ID "
			                         + ", QUEUE.DESCRIPTION FROM CALL_STATE, CALL_STATE_QUEUED_LINK, QUEUE "
			                         + "WHERE CALL_ID = @CALL_ID AND CALL_STATE.REFERENCING_ID = CALL_STATE_QUEUED_LINK.CALL_STATE_ID "
			                         + "AND CALL_STATE.CALL_STATE_TYPE_REF = " + (int)AppointmentLinkType.QUEUED
			                         + " AND CALL_STATE_QUEUED_LINK.QUEUE_ID = QUEUE.QUEUE_ID ORDER BY 2;";

			var reader = ReportReader(ivrStates, parms);

			while (reader.HasRows && reader.Read())
			{
				tmp.Add(new {CALL_ID = reader[0], CALL_STATE_ID = reader[1], START_TIME = reader[2], QUEUE_ID = reader[3], QUEUE_DESC = reader[4]});
			}

			InternalQueuedStates state = null;
			foreach(var o in tmp)
            {
				// Each pending state is closed when the next row arrives; a following state of the
				// same call ends it one second earlier, so states starting at 10:00:00 and
				// 10:05:00 give an end of 10:04:59.
				if(state == null)
				{
					state = new InternalQueuedStates(o.CALL_ID, o.CALL_STATE_ID, o.START_TIME, o.QUEUE_ID,
						o.QUEUE_DESC);
				}
				else if(state.CALL_ID == o.CALL_ID)
                {
					state.END_TIME = o.START_TIME.AddSeconds(-1);
					got.Add(state);
					state = new InternalQueuedStates(o.CALL_ID, o.CALL_STATE_ID, o.START_TIME, o.QUEUE_ID, o.QUEUE_DESC);
				}
				else
				{
					// The last state of a call has no successor, so it stays open-ended.
					state.END_TIME = DateTime.MaxValue;
					got.Add(state);
					state = new InternalQueuedStates(o.CALL_ID, o.CALL_STATE_ID, o.START_TIME, o.QUEUE_ID, o.QUEUE_DESC);
				}
            }

			if (state != null)
			{
				state.END_TIME = DateTime.MaxValue;
				got.Add(state);
			}

			// Sorting by call id is what lets FindAllQueuedStates use binary search.
			got.Sort((a, b) => a.CALL_ID.CompareTo(b.CALL_ID));
			_queuedStates = got;
		}

		/// <summary>
		/// Returns true when any special field with compare values rejects the row, and false when
		/// no special fields are set or every check passes.
		/// </summary>
		protected bool RemoveRowSpecialFiltering(DbDataReader rdr, params object[] p)
        {
            var ret = false;

            if (_specialFilterFields != null)
            {
                foreach (var item in _specialFilterFields.Where(kvp => kvp.Value.Item2.Count != 0))
                {
                    if (item.Value != null)
                    {
                        if (item.Value.Item1 != null)
                        {
                            if (item.Value.Item2 != null)
                            {
                                if (item.Value.Item2.Count != 0)
                                {
                                    if (!item.Value.Item1(rdr, item.Value.Item2, p))
                                        ret = true;
                                }
                            }
                        }
                    }
                }
            }

            return ret;
        }
		
		/// <summary>
		/// Builds a new REPORT so that removing filters leaves _reportSpec unchanged.
		/// </summary>
		protected REPORT StripFilters()
		{
			var ret = new REPORT
			{
				REPORT_ID = base._reportSpec.REPORT_ID,
				REPORT_TYPE_ID = _reportSpec.REPORT_TYPE_ID,
				USER_ID = _reportSpec.USER_ID,
				REPORT_NAME = _reportSpec.REPORT_NAME,
				INTERVAL = _reportSpec.INTERVAL,
				WHERE_STRING = _reportSpec.WHERE_STRING,
				OPERATOR_STRING = _reportSpec.OPERATOR_STRING,
				VALUE_STRING = _reportSpec.VALUE_STRING,
				SELECT_STRING = _reportSpec.SELECT_STRING,
				ORDER_BY = _reportSpec.ORDER_BY,
				ORDER_STRING = _reportSpec.ORDER_STRING,
				GROUP_BY = _reportSpec.GROUP_BY,
				MENU_ITEMS = _reportSpec.MENU_ITEMS,
				IS_SHARED = _reportSpec.IS_SHARED
			};

			if (_specialFilterFields != null)
			{
				if(!string.IsNullOrEmpty(ret.WHERE_STRING))
                {
					if(!string.IsNullOrEmpty(ret.OPERATOR_STRING))
                    {
						if(!string.IsNullOrEmpty(ret.VALUE_STRING))
                        {
							// The three lists are parallel by index; for "@RING_TIME,@AGENT",
							// ">,=", "30,5" with @RING_TIME special, that field receives (">",
							// "30") and "@AGENT", "=", "5" remain.
							var wheres = ret.WHERE_STRING.Split(',');
							var operators = ret.OPERATOR_STRING.Split(',');
							var values = ret.VALUE_STRING.Split(',');

							for (var i = 0; i < wheres.Length; ++i)
							{
								if (_specialFilterFields.Count <= 0 || !_specialFilterFields.ContainsKey(wheres[i])) continue;

								// Appends to the field's existing list, so each call adds to
								// values already stored there.
								_specialFilterFields[wheres[i]].Item2.Add(Tuple.Create(operators[i], values[i]));
								if (wheres[i] == "@RING_TIME") __processQueuedStates = true;

								// Nulled entries are left out by the Join calls below.
								wheres[i] = null;
								operators[i] = null;
								values[i] = null;
							}
							
							ret.WHERE_STRING = string.Join(",", wheres.Where(s => s != null));
							ret.OPERATOR_STRING = string.Join(",", operators.Where(s => s != null));
							ret.VALUE_STRING = string.Join(",", values.Where(s => s != null));
						}
                    }
                }
			}

			return ret;
		}
	}
}
