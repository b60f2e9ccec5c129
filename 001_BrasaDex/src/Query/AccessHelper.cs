/*
 * Guards actions a user takes against an agent or a queue. Each check returns normally when the
 * user may act and otherwise throws QueryException with a localized reason. Each method opens its
 * own exclusive entities context, disposes it on exit, and decides from FENSATIX_USER,
 * QUEUE_MEMBER and QUEUE rows.
 */
using System.Linq;
using BrasaDex.Objects;
using Resources;
using System.Linq.Expressions;
using System.Data.Entity;
using BrasaDex.DataAccess;

namespace BrasaDex.Query {
	public class AccessHelper {
		public static void CheckAgentMembership(long userID, long agentID) {
			using(var entities = UnitTestAware.ExclusiveEntities()) {
				 var user = entities.FENSATIX_USER.Find( userID );
				var errorMessage = string.Empty;
				if(user != null) {
					// Admins, and anyone flagged supervisor in at least one queue, pass for every
					// agent without the shared-queue test.
					if(user.IS_ADMIN || (user.QUEUE_MEMBER.Where( qm => qm.IS_SUPERVISOR ).Any())) return;
					var memberszColla = from qm in entities.QUEUE_MEMBER
					where qm.USER_ID == agentID
					select qm;
					// Passes if the user belongs to any queue the agent is in. With the agent in
					// queues 3 and 7 and the user only in 7, the second pass returns.
					foreach(var queueMember in memberszColla) {
						var query = from qm in entities.QUEUE_MEMBER
						where qm.QUEUE_ID == queueMember.QUEUE_ID && qm.USER_ID == userID
						select qm;
						if (query.Any()) return;
					}
					var agent = entities.FENSATIX_USER.Find( agentID );
					if(agent == null) {
						errorMessage = string.Format(Resources.Resources.AccessHelper_Agent_ID_not_found, agentID);
					} else {
						// The name is shown bare when the agent is active and the agent's server
						// has no DELETE_TIME. A deleted server adds a "deleted on" suffix built as
						// month/day/year without zero padding. An inactive agent on a server that
						// is not deleted gets no suffix.
						errorMessage = string.Format(Resources.Resources.AccessHelper_You_do_not_have_permission_to_perform_the_requested_action_against_the_agent_1, user.USER_NAME, agent.IS_ACTIVE && !agent.FENSATIX_SERVER.DELETE_TIME.HasValue ? agent.USER_NAME :(agent.USER_NAME + (agent.FENSATIX_SERVER.DELETE_TIME.HasValue ? " (deleted on " + agent.FENSATIX_SERVER.DELETE_TIME.Value.Month.ToString() + "/" + agent.FENSATIX_SERVER.DELETE_TIME.Value.Day.ToString() + "/" + agent.FENSATIX_SERVER.DELETE_TIME.Value.Year.ToString() + ")" : string.Empty)));
					}
				} else {
					errorMessage = string.Format(Resources.Resources.AccessHelper_Supervisor_ID_not_found_0, userID);
				}
				throw new QueryException(errorMessage);
			}
		}
		public static void CheckQueueMembership(long userID, long queueID) {
			using(var entities = UnitTestAware.ExclusiveEntities()) {
				 var user = entities.FENSATIX_USER.Find( userID );
				var errorMessage = string.Empty;
				if(user != null) {
					// Supervisor status grants nothing here, so a non-admin needs a QUEUE_MEMBER
					// row for this exact queue.
					if(user.IS_ADMIN) {
						return;
					} else {
						var query = from qm in entities.QUEUE_MEMBER
						where qm.USER_ID == userID && qm.QUEUE_ID == queueID
						select qm;
						if (query.Any()) return;
						var queue = entities.QUEUE.Find( queueID );
						if(queue == null) {
							errorMessage = string.Format(Resources.Resources.AccessHelper_Queue_ID_not_found_0, queueID);
						} else {
							errorMessage = string.Format(Resources.Resources.AccessHelper_You_do_not_have_permission_to_perform_the_requested_action_against_the_queue_1, user.USER_NAME, queue.DESCRIPTION);
						}
					}
				} else {
					errorMessage = string.Format(Resources.Resources.AccessHelper_Supervisor_ID_not_found_0, userID);
				}
				throw new QueryException(errorMessage);
			}
		}
	}
}
