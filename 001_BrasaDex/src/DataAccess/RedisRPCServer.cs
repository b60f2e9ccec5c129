/*
 * Serves JSON-RPC requests arriving on the Redis channel RedisRPC and publishes each reply on the
 * channel named by the request's Guid, which is where RedisRPCClient waits. The static constructor
 * opens one shared connection and subscribes, so serving starts with the first use of the class.
 * Request handlers are registered per numeric channel, at most one each. MessageHandler decodes
 * the protobuf envelope, parses the JSON request, calls the handler for its channel and sends back
 * the response the handler leaves in the event args.
 */
using MelbeRa;
using Newtonsoft.Json.Linq;
using ProtoBuf;
using StackExchange.Redis;
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.IO;

namespace BrasaDex.DataAccess
{
    public class RedisRPCServer
    {
        public delegate void JsonRpcRequestHandler(object sender, JsonRpcRequestEventArgs e);

        /// <summary>
        /// One handler per channel number; the number comes from RedisJsonRpcRequest.Channel, not
        /// from a Redis channel name.
        /// </summary>
        private static ConcurrentDictionary<long, JsonRpcRequestHandler> mJsonRpcRequestHandlersByChannel;
        private static ConnectionMultiplexer mConnection;

        static RedisRPCServer()
        {
            mJsonRpcRequestHandlersByChannel = new ConcurrentDictionary<long, JsonRpcRequestHandler>();

            var redisConnection = ConfigurationManager.AppSettings["RedisConnection"];
            if (redisConnection == null) redisConnection = "localhost";
            var options = ConfigurationOptions.Parse(redisConnection);
            // With AbortOnConnectFail off, Connect returns even while Redis is unreachable and
            // keeps retrying in the background, so the static constructor does not throw just
            // because Redis is down.
            options.AbortOnConnectFail = false;
            options.ConnectRetry = 10;
            options.ConnectTimeout = 5000;
            mConnection = ConnectionMultiplexer.Connect(options);

            mConnection.GetSubscriber().Subscribe("RedisRPC", MessageHandler);
        }

        /// <summary>
        /// Throws if the channel already has a handler, so replacing one means unregistering first.
        /// </summary>
        public static void RegisterRequestHandler(long channel, JsonRpcRequestHandler handler)
        {
            // Just one handler per channel at this time
            if (!mJsonRpcRequestHandlersByChannel.TryAdd(channel, handler)) throw new Exception("Duplicate Request Handler!");
        }

        /// <summary>
        /// Throws if the channel has no handler, so unregistering the same channel twice fails the
        /// second time.
        /// </summary>
        public static void UnregisterRequestHandler( long channel )
        {
            // Unregister the event handler for the specified channel
            JsonRpcRequestHandler discard;
            if (!mJsonRpcRequestHandlersByChannel.TryRemove(channel, out discard)) throw new Exception("No request handler for channel");
        }

        private static void MessageHandler(RedisChannel channel, RedisValue value)
        {
            var subscriptionName = (string)channel;
            var message = (byte[])value;

            try
            {
                // Ignores messages on any channel other than RedisRPC.
                if (subscriptionName.Equals("RedisRPC"))
                {
                    // Decodes the protobuf envelope written by RedisRPCClient; the JSON request
                    // inside is parsed in a second step.
                    var redisRequest = Serializer.Deserialize<RedisJsonRpcRequest>(new MemoryStream(message));
                    var request = JsonRpcRequest.Parse(redisRequest.Request);

                    JsonRpcResponse response;

                    JsonRpcRequestHandler handler = null;

                    if (mJsonRpcRequestHandlersByChannel.TryGetValue(redisRequest.Channel, out handler))
                    {
                        var e = new JsonRpcRequestEventArgs(request);
                        // Whatever the handler leaves in e.Response is sent; if it is null, the
                        // ToString call below throws, the exception is logged, and the client gets
                        // no reply.
                        handler(null, e);
                        response = e.Response;
                    }
                    else
                    {
                        ErrorLog.LogError("No JsonRpcRequestHandler for: {0}, {1}, {2}", DateTime.UtcNow, redisRequest.ID, redisRequest.Channel);
                        // An unregistered channel still gets a MethodNotFound reply, so the client
                        // does not have to wait out its timeout.
                        response = new JsonRpcResponse(request, JsonRpcError.MethodNotFound, "Not found");
                    }

                    // Publish to the client
                    mConnection.GetSubscriber().Publish(redisRequest.ID.ToString(), response.ToString( Newtonsoft.Json.Formatting.None), CommandFlags.FireAndForget);
                }
            }
            catch (Exception ex)
            {
                // A failure before publishing means no reply is sent, and the client returns its
                // 60-second timeout response.
                ErrorLog.Log(ex);
            }
        }
    }
}
