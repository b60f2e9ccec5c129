/*
 * Sends a JSON-RPC request over Redis pub/sub and blocks the calling thread until the matching
 * reply arrives or 60 seconds pass. ExecuteJsonRpc gives each call a new Guid, subscribes to a
 * channel named by that Guid, and parks an AutoResetEvent under the Guid. It then publishes the
 * protobuf-encoded request to RedisRPC. MessageHandler runs when a reply lands on the Guid
 * channel; it moves the reply into a second dictionary and signals the event, after which
 * ExecuteJsonRpc takes the reply out and parses it. The two static dictionaries are shared by all
 * concurrent callers and keyed only by Guid.
 */
using MelbeRa;
using Newtonsoft.Json.Linq;
using ProtoBuf;
using StackExchange.Redis;
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.IO;
using System.Threading;

namespace BrasaDex.DataAccess
{
    public class RedisRPCClient
    {
        public const string RPC_MSG_MISSING_RESPONSE = "Missing Response";
        public const string RPC_MSG_TIME_OUT = "Time-out waiting for response";
        public const string RPC_MSG_FROM_SERVER_NOT_AUTHORIZED = "not authorized";

        private static string RedisConnectionConfiguration;
        /// <summary>
        /// Per-call wait handles, added by ExecuteJsonRpc and removed by MessageHandler when a
        /// reply arrives.
        /// </summary>
        private static ConcurrentDictionary<Guid, AutoResetEvent> mThreadingBlockedAutoResetEventsByGuid;
        /// <summary>
        /// Replies handed from MessageHandler to the waiting caller; the caller removes each entry
        /// as it reads it.
        /// </summary>
        private static ConcurrentDictionary<Guid, RedisValue> mRedisResponsesByGuid;

        static RedisRPCClient()
        {
            mThreadingBlockedAutoResetEventsByGuid = new ConcurrentDictionary<Guid, AutoResetEvent>();
            mRedisResponsesByGuid = new ConcurrentDictionary<Guid, RedisValue>();

            RedisConnectionConfiguration = ConfigurationManager.AppSettings["RedisConnection"];
            if (RedisConnectionConfiguration == null) RedisConnectionConfiguration = "localhost";
        }

        public static JsonRpcResponse ExecuteJsonRpc(long channel, JsonRpcRequest request)
        {
            var redisRequest = new RedisJsonRpcRequest();
            redisRequest.ID = System.Guid.NewGuid();
            redisRequest.Channel = channel;
            redisRequest.Request = request.ToString(Newtonsoft.Json.Formatting.None);

            byte[] message;
            using (var ms = new MemoryStream())
            {
                Serializer.Serialize(ms, redisRequest);
                message = ms.ToArray();
            }

            // Subscribing before publishing matters: Redis pub/sub does not keep messages for
            // later subscribers, so a reply sent before the subscription would be lost and the
            // call would time out.
            RedisAccessClient.Subscribe(redisRequest.ID.ToString(), MessageHandler);

            var autoResetEvent = new AutoResetEvent(false);
            // Registered before the request is published so that a reply arriving right after the
            // publish finds the event.
            mThreadingBlockedAutoResetEventsByGuid[redisRequest.ID] = autoResetEvent;

            // Send the request
            try
            {
                // With FireAndForget the call does not wait for Redis to report how many
                // subscribers got the message, so a request that no server hears only shows up as
                // the timeout below.
                RedisAccessClient.Publish("RedisRPC", message, CommandFlags.FireAndForget);

            }
            catch (Exception ex)
            {
                ErrorLog.Log(ex);
                return new JsonRpcResponse(request, JsonRpcError.InternalError, "RPC Client exception");
            }

            // Wait for the response or until timeout
            var responded = autoResetEvent.WaitOne(TimeSpan.FromSeconds(60));

            // Unsubscribed on both the reply path and the timeout path, so a reply arriving after
            // a timeout is not handled.
            RedisAccessClient.Unsubscribe(redisRequest.ID.ToString(), MessageHandler);

            // Process response
            if (!responded)
            {
                ErrorLog.LogError("RPC Client Timeout: {0}, {1}, {2}", DateTime.UtcNow, request.ID, channel);
                return new JsonRpcResponse(request, JsonRpcError.InternalError, "RPC Client Time out");
            }

            RedisValue resultString;
            // MessageHandler stores the reply before setting the event, so a signal normally finds
            // the entry; an absent entry still becomes an error response instead of an exception.
            if(!mRedisResponsesByGuid.TryRemove( redisRequest.ID, out resultString))
            {
                ErrorLog.LogError("Missing Response for Guid: {0}, {1}, {2}", DateTime.UtcNow, request.ID, channel);
                return new JsonRpcResponse(request, JsonRpcError.InternalError, "Missing response");
            }

            // The stored value is the compact JSON text RedisRPCServer publishes on the Guid
            // channel.
            return JsonRpcResponse.Parse(((string)resultString));
        }

        /// <summary>
        /// Runs once per message on a Guid channel. The channel name is the request ID, so parsing
        /// it recovers the key used in both dictionaries.
        /// </summary>
        private static void MessageHandler(RedisChannel channel, RedisValue value)
        {
            try
            {
                var guidValue = System.Guid.Parse((string)channel);
                AutoResetEvent element;
                // TryRemove lets only the first reply through: a duplicate or late message for the
                // same Guid finds no event and is only logged.
                if (!mThreadingBlockedAutoResetEventsByGuid.TryRemove(guidValue, out element))
                {
                    ErrorLog.LogError("Missing AutoResetEvent for Guid: {0}, {1}", DateTime.UtcNow, guidValue);
                    return;
                }

                // Stored before Set so that the woken caller finds it when it calls TryRemove.
                mRedisResponsesByGuid[guidValue] = value;
                element.Set();
            }
            catch (Exception ex)
            {
                // A channel name that is not a Guid ends up here, and the waiting caller runs into
                // its timeout.
                ErrorLog.Log(ex);
            }
        }
    }
}
