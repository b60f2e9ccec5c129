// Stands in for the hub context of ASP.NET SignalR 2 (not served): one per hub type, holding
// that hub's connected clients.
using Microsoft.AspNet.SignalR.Hubs;

namespace Microsoft.AspNet.SignalR
{
    internal class HubContext : IHubContext
    {
        private readonly HubConnectionContext clients;

        public HubContext(string hubName)
        {
            clients = new HubConnectionContext(hubName);
        }

        public HubConnectionContext Clients
        {
            get { return clients; }
        }
    }
}
