// Stands in for Microsoft.AspNet.SignalR.Hub (ASP.NET SignalR 2, not served): the base class of a
// hub. Hubs here only name a hub context; nothing is called on the hub itself.
namespace Microsoft.AspNet.SignalR
{
    public abstract class Hub
    {
    }
}
