// Stands in for Microsoft.AspNet.SignalR.Infrastructure.IConnectionManager (ASP.NET SignalR 2,
// not served): one hub context per hub type, so every caller of GetHubContext<T> reaches the
// same connected clients.
using System.Collections.Concurrent;

namespace Microsoft.AspNet.SignalR.Infrastructure
{
    public class ConnectionManager
    {
        private readonly ConcurrentDictionary<string, IHubContext> hubContexts = new ConcurrentDictionary<string, IHubContext>();

        public IHubContext GetHubContext<T>() where T : Hub
        {
            return hubContexts.GetOrAdd(typeof(T).Name, name => new HubContext(name));
        }
    }
}
