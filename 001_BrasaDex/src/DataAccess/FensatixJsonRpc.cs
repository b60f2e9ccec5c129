/*
 * Builds JsonRpcRequest objects. Each static method creates a request from one of the method names
 * below and, when input is needed, adds it under a single property named object. Scalar inputs
 * such as a user name, password string, ticket or URL go in as plain values. History requests
 * instead wrap a start and end date pair in a nested object. Nothing is sent or parsed here; the
 * string members give the envelope names callers use to read replies.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrasaDex.DataAccess
{
    public class FensatixJsonRpc
    {
        /// <summary>
        /// The values are set explicitly, so reordering or inserting members leaves 101 and 102
        /// unchanged.
        /// </summary>
        public enum FensatixJsonRpcError
        {
            NotInitialized = 101,
            AuthorizationFailure = 102
        }

	/// <summary>
	/// Method names sent in requests. They are static readonly rather than const, so other
	/// assemblies read the current value at run time instead of a copy fixed when they were
	/// compiled.
	/// </summary>
	public static readonly string MethodUser = "user";
	public static readonly string MethodPassword = "password";
	public static readonly string MethodTicket = "ticket";
	public static readonly string MethodDisconnect = "disconnect";
	public static readonly string MethodCallHistory = "call_history";
	public static readonly string MethodCallDetails = "call_details";
	public static readonly string MethodActiveCallList = "active_call_list";
	public static readonly string MethodAgentHistory = "agent_history";
	public static readonly string MethodAgentStats = "agent_stats";
	public static readonly string MethodQueueHistory = "queue_history";
	public static readonly string MethodQueueStats = "queue_stats";
	public static readonly string MethodQueueList = "queue_list";
	public static readonly string MethodQueue = "queue";
	public static readonly string MethodServer = "server";
	public static readonly string MethodServerStatus = "server_status";
	public static readonly string MethodMultisiteList = "multisite_list";
	public static readonly string MethodMultisiteConfig = "multisite_config";
	public static readonly string MethodUserList = "user_list";
	public static readonly string MethodKeepAlive = "keepalive";
	public static readonly string MethodPortReconfig = "port_reconfig";
	public static readonly string MethodShutdown = "shutdown";
	public static readonly string MethodKeyInfo = "key_info";
	public static readonly string MethodAuthenticateUser = "auth_user";
	public static readonly string MethodAuthenticatePassword = "auth_password";
	public static readonly string MethodLinesInUse = "lines_in_use";
	public static readonly string MethodLinesInUseHistory = "line_use_history";
	public static readonly string MethodEnterRestoreMode = "enter_restore_mode";
	public static readonly string MethodExitRestoreMode = "exit_restore_mode";
	public static readonly string MethodAppUrl = "app_url";

        /// <summary>
        /// Parameter names used inside request bodies; they are private, so callers go through the
        /// Request methods. Every argument in this class is placed under ParamObject.
        /// </summary>
        private static readonly string ParamObject = "object";
        private static readonly string ParamStart = "start";
        private static readonly string ParamEnd = "end";
        private static readonly string ParamRespectEnd = "respect_end";

        /// <summary>
        /// Member names of the envelope, the same ones JsonRpc writes: the result, the error
        /// object, its message, and the method. CRA is the admin flag inside an auth_password
        /// result.
        /// </summary>
        public static string RESULT { get { return A.VG.A(7829); } }
        public static string ERROR { get { return A.VG.A(7842); } }
        public static string MESSAGE { get { return A.VG.A(7853); } }
        /// <summary>
        /// An alias for RESULT, so success and result lookups always use the same member name;
        /// changing RESULT changes both.
        /// </summary>
        public static string SuccessPropertyName { get { return RESULT; } }
        public static string MethodPropertyName { get { return A.VG.A(9561); } }
        public static readonly string SuccessText = "success";
        public static readonly string CRA = "cra";

        /// <summary>
        /// The user name goes in as the object value with no trimming or null check; a null name
        /// becomes a JSON null property.
        /// </summary>
        public static JsonRpcRequest RequestUser(string userName)
        {
            JsonRpcRequest request = new JsonRpcRequest(MethodUser);
            request.Add(new JProperty(ParamObject, userName));
            return request;
        }

        /// <summary>
        /// Same body as RequestUser; only the method name differs, auth_user instead of user.
        /// </summary>
        public static JsonRpcRequest RequestAuthenticateUser(string userName)
        {
            JsonRpcRequest request = new JsonRpcRequest(MethodAuthenticateUser);
            request.Add(new JProperty(ParamObject, userName));
            return request;
        }

        /// <summary>
        /// The string is sent exactly as given and no hashing happens here, so any digest has to be
        /// computed by the caller.
        /// </summary>
        public static JsonRpcRequest RequestPassword(string md5Password)
        {
            JsonRpcRequest request = new JsonRpcRequest(MethodPassword);
            request.Add(new JProperty(ParamObject, md5Password));
            return request;
        }

        /// <summary>
        /// Mirrors RequestPassword and differs only in the method name.
        /// </summary>
        public static JsonRpcRequest RequestAuthenticatePassword(string md5Password)
        {
            JsonRpcRequest request = new JsonRpcRequest(MethodAuthenticatePassword);
            request.Add(new JProperty(ParamObject, md5Password));
            return request;
        }

        /// <summary>
        /// Passes the ticket string through unchanged as the object value.
        /// </summary>
        public static JsonRpcRequest RequestTicket(string ticket)
        {
            JsonRpcRequest request = new JsonRpcRequest(MethodTicket);
            request.Add(new JProperty(ParamObject, ticket));
            return request;
        }

        /// <summary>
        /// Parameterless request: only the method name is set and no object property is added.
        /// </summary>
        public static JsonRpcRequest RequestKeys()
        {
            JsonRpcRequest request = new JsonRpcRequest(MethodKeyInfo);
            return request;
        }

        public static JsonRpcRequest RequestUserList()
        {
            JsonRpcRequest request = new JsonRpcRequest(MethodUserList);
            return request;
        }

        public static JsonRpcRequest RequestQueueList()
        {
            JsonRpcRequest request = new JsonRpcRequest(MethodQueueList);
            return request;
        }

        public static JsonRpcRequest RequestServerInfo()
        {
            JsonRpcRequest request = new JsonRpcRequest(MethodServer);
            return request;
        }

        public static JsonRpcRequest RequestMultisiteList()
        {
            JsonRpcRequest request = new JsonRpcRequest(MethodMultisiteList);
            return request;
        }

        public static JsonRpcRequest RequestActiveCallList()
        {
            JsonRpcRequest request = new JsonRpcRequest(MethodActiveCallList);
            return request;
        }

        public static JsonRpcRequest RequestLinesInUse()
        {
            JsonRpcRequest request = new JsonRpcRequest(MethodLinesInUse);
            return request;
        }

        /// <summary>
        /// The window runs from startTime to DateTime.UtcNow, read when this request is built, so a
        /// request built early and sent later misses events in between. startTime keeps its own
        /// DateTimeKind, so a local or unspecified value beside the UTC end gives a mixed window.
        /// Example: a start of 08:00 UTC and a build at 09:30 UTC give a 90-minute range.
        /// </summary>
        public static JsonRpcRequest RequestCallHistory(System.DateTime startTime)
        {
            JsonRpcRequest request = new JsonRpcRequest(MethodCallHistory);

            // Start and end sit in a nested object, which becomes the single object parameter.
            JObject dates = new JObject();
            dates.Add(new JProperty(ParamStart, startTime));
            dates.Add(new JProperty(ParamEnd, System.DateTime.UtcNow));

            request.Add(new JProperty(ParamObject, dates));
            return request;
        }

        /// <summary>
        /// Same date window as RequestCallHistory, under the queue_history method.
        /// </summary>
        public static JsonRpcRequest RequestQueueHistory(System.DateTime startTime)
        {
            JsonRpcRequest request = new JsonRpcRequest(MethodQueueHistory);

            JObject dates = new JObject();
            dates.Add(new JProperty(ParamStart, startTime));
            dates.Add(new JProperty(ParamEnd, System.DateTime.UtcNow));

            request.Add(new JProperty(ParamObject, dates));
            return request;
        }

        /// <summary>
        /// Same window again, for agent_history.
        /// </summary>
        public static JsonRpcRequest RequestAgentHistory(System.DateTime startTime)
        {
            JsonRpcRequest request = new JsonRpcRequest(MethodAgentHistory);

            JObject dates = new JObject();
            dates.Add(new JProperty(ParamStart, startTime));
            dates.Add(new JProperty(ParamEnd, System.DateTime.UtcNow));

            request.Add(new JProperty(ParamObject, dates));
            return request;
        }

        /// <summary>
        /// Uses line_use_history, a name unlike the lines_in_use method that RequestLinesInUse
        /// sends.
        /// </summary>
        public static JsonRpcRequest RequestLineUseHistory(System.DateTime startTime)
        {
            JsonRpcRequest request = new JsonRpcRequest(MethodLinesInUseHistory);

            JObject dates = new JObject();
            dates.Add(new JProperty(ParamStart, startTime));
            dates.Add(new JProperty(ParamEnd, System.DateTime.UtcNow));

            request.Add(new JProperty(ParamObject, dates));
            return request;
        }

        /// <summary>
        /// Restore mode is entered and left through two separate parameterless requests; nothing
        /// here tracks which one was sent last.
        /// </summary>
        public static JsonRpcRequest RequestEnterRestoreMode()
        {
            JsonRpcRequest request = new JsonRpcRequest(MethodEnterRestoreMode);
            return request;
        }

        public static JsonRpcRequest RequestExitRestoreMode()
        {
            JsonRpcRequest request = new JsonRpcRequest(MethodExitRestoreMode);
            return request;
        }

        /// <summary>
        /// The URL string is passed unchanged as the object value, with no format check.
        /// </summary>
        public static JsonRpcRequest RequestAppUrl(string url)
        {
            JsonRpcRequest request = new JsonRpcRequest(MethodAppUrl);
            request.Add(new JProperty(ParamObject, url));
            return request;
        }
    }
}
