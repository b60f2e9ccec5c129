// Stands in for Microsoft.AspNet.SignalR.Hubs.IHubConnectionContext<dynamic> (ASP.NET SignalR 2,
// not served). It keeps the connected clients of one hub; a client is the callback that its
// transport would write to, and it receives each hub call as SignalR's JSON invocation message
// {"H":hub,"M":method,"A":[args]}.
using System;
using System.Collections.Concurrent;

namespace Microsoft.AspNet.SignalR.Hubs
{
    public class HubConnectionContext
    {
        private readonly string hubName;
        private readonly ConcurrentDictionary<string, Action<string>> connections = new ConcurrentDictionary<string, Action<string>>();

        public HubConnectionContext(string hubName)
        {
            this.hubName = hubName;
        }

        /// <summary>
        /// Every connected client: a call such as All.QueueState(state) is sent to each of them.
        /// </summary>
        public dynamic All
        {
            get { return new ClientProxy(hubName, connections); }
        }

        /// <summary>
        /// Connects a client and returns its connection id.
        /// </summary>
        public string Connect(Action<string> client)
        {
            var connectionId = Guid.NewGuid().ToString();
            connections[connectionId] = client;
            return connectionId;
        }

        public void Disconnect(string connectionId)
        {
            Action<string> client;
            connections.TryRemove(connectionId, out client);
        }
    }
}
