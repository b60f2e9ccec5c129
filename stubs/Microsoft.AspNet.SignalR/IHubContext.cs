// Stands in for Microsoft.AspNet.SignalR.IHubContext (ASP.NET SignalR 2, not served): a hub's
// view of its connected clients from outside a hub call.
using Microsoft.AspNet.SignalR.Hubs;

namespace Microsoft.AspNet.SignalR
{
    public interface IHubContext
    {
        HubConnectionContext Clients { get; }
    }
}
