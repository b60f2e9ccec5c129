// Stands in for Microsoft.AspNet.SignalR.Hubs.ClientProxy (ASP.NET SignalR 2, not served): any
// method called on it becomes a hub invocation message sent to each connected client.
using System;
using System.Collections.Concurrent;
using System.Dynamic;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Microsoft.AspNet.SignalR.Hubs
{
    public class ClientProxy : DynamicObject
    {
        private readonly string hubName;
        private readonly ConcurrentDictionary<string, Action<string>> connections;

        public ClientProxy(string hubName, ConcurrentDictionary<string, Action<string>> connections)
        {
            this.hubName = hubName;
            this.connections = connections;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            result = Invoke(binder.Name, args);
            return true;
        }

        public Task Invoke(string method, params object[] args)
        {
            var message = JsonConvert.SerializeObject(new { H = hubName, M = method, A = args });
            // Callbacks run in turn on the calling thread and a finished task is returned, where
            // SignalR sends through its message bus.
            foreach (var client in connections.Values)
            {
                client(message);
            }
            return Task.FromResult<object>(null);
        }
    }
}
