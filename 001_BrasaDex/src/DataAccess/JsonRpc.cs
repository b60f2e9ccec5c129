using System;
using Newtonsoft.Json.Linq;

namespace BrasaDex.DataAccess
{
	public class JsonRpcObject : JObject
	{
		/// <summary>
		/// Every object starts with one fixed key and value pair, the same pair the parsing
		/// constructor below checks, so objects built here pass that check.
		/// </summary>
		public JsonRpcObject() : base(new JProperty(A.VG.A(9483), A.VG.A(9498)))
		{
		}

		public JsonRpcObject(JObject jObject) : base(jObject)
		{
			// The parsed object is accepted only if that key holds exactly the expected string;
			// any other value throws.
			if (base[A.VG.A(9483)].Value<string>() != A.VG.A(9498))
			{
				throw new Exception(A.VG.A(9505));
			}
		}
		public static JsonRpcObject Parse(string json)
		{
			JsonRpcObject jsonRpcObject = new JsonRpcObject(JObject.Parse(json));
			return jsonRpcObject;
		}
	}
	public class JsonRpcRequest : JsonRpcObject
	{
		/// <summary>
		/// Each new request takes the next number from the shared counter in JsonRpc, so requests
		/// built one after another get 1, 2, 3 and so on.
		/// </summary>
		public JsonRpcRequest(string method)
		{
			ID = JsonRpc.NextJsonRpcRequestId();
			Add(new JProperty(A.VG.A(9561), method));
			Add(new JProperty(A.VG.A(9556), ID));
		}
		public JsonRpcRequest(JsonRpcObject jsonRpcObject) : base(jsonRpcObject)
		{
			ID = base[A.VG.A(9556)].Value<int>();
			// Only an exactly empty method string is rejected; other values, whitespace included,
			// pass.
			if (base[A.VG.A(9561)].Value<string>() == string.Empty)
			{
				throw new Exception(A.VG.A(9574));
			}
		}
		public static JsonRpcRequest Parse(string json)
		{
			JsonRpcRequest jsonRpcRequest = new JsonRpcRequest(JsonRpcObject.Parse(json));
			return jsonRpcRequest;
		}

		private int id;

		public int ID
		{
			get
			{
				return id;
			}
			protected set
			{
				id = value;
			}
		}

		/// <summary>
		/// Sets both the field and the JSON property, so the id that is read and the id that is
		/// serialized stay the same.
		/// </summary>
		public void SetID(int newId)
		{
			ID = newId;
			base[A.VG.A(9556)] = new JValue(ID);
		}
	}
	public class JsonRpcResponse : JsonRpcObject
	{
		/// <summary>
		/// The base constructor copies the request's properties, its id among them, and then one
		/// nested object holding the error and its message is added.
		/// </summary>
		public JsonRpcResponse(JsonRpcRequest request, JsonRpcError error, string errorMessage) : base(request)
		{
			ID = base[A.VG.A(9556)].Value<int>();
			Add(new JProperty(A.VG.A(7842), new JObject(
				new JProperty(A.VG.A(7842), error),
				new JProperty(A.VG.A(7853), errorMessage))));
		}

		public JsonRpcResponse(JsonRpcRequest request, JObject result) : base(request)
		{
			ID = request[A.VG.A(9556)].Value<int>();
			Add(new JProperty(A.VG.A(7829), result));
		}

		public JsonRpcResponse(JsonRpcObject jsonRpcObject) : base(jsonRpcObject)
		{
			ID = base[A.VG.A(9556)].Value<int>();
			JToken jToken;
			// Passes if either of the two keys is present and throws only when both are absent.
			if (!TryGetValue(A.VG.A(7842), out jToken) && !TryGetValue(A.VG.A(7829), out jToken))
			{
				throw new Exception(A.VG.A(9641));
			}
		}
		public static JsonRpcResponse Parse(string json)
		{
			JsonRpcResponse jsonRpcResponse = new JsonRpcResponse(JsonRpcObject.Parse(json));
			return jsonRpcResponse;
		}

		private int id;

		public int ID
		{
			get
			{
				return id;
			}
			protected set
			{
				id = value;
			}
		}

		/// <summary>
		/// As in the request, the field and the JSON property are updated together.
		/// </summary>
		public void SetID(int newId)
		{
			ID = newId;
			base[A.VG.A(9556)] = new JValue(ID);
		}
	}
	public class JsonRpcRequestEventArgs : EventArgs
	{
		public JsonRpcRequestEventArgs(string request)
		{
			// Parsing happens here, so text that fails any of the checks throws from this
			// constructor.
			Request = JsonRpcRequest.Parse(request);
		}
		public JsonRpcRequestEventArgs(JsonRpcRequest request)
		{
			Request = request;
		}

		public readonly JsonRpcRequest Request;

		public JsonRpcResponse Response
		{
			get
			{
				return response;
			}
			set
			{
				response = value;
			}
		}

		private JsonRpcResponse response;
	}
	public class JsonRpc
	{

		/// <summary>
		/// Starts at 1, so the first ids handed out are 1, 2, 3 and never the 0 held in
		/// NullJsonRpcRequestId.
		/// </summary>
		private static int nextId = 1;
		public static readonly int NullJsonRpcRequestId = 0;
		public static int NextJsonRpcRequestId()
		{
			// Returns the value before incrementing.
			int result = nextId;
			nextId++;
			return result;
		}
	}
}
