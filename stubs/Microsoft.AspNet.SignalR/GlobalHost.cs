// Stands in for Microsoft.AspNet.SignalR.GlobalHost (ASP.NET SignalR 2, not served): the
// process-wide connection manager that hands out hub contexts.
using Microsoft.AspNet.SignalR.Infrastructure;

namespace Microsoft.AspNet.SignalR
{
    public static class GlobalHost
    {
        private static readonly ConnectionManager connectionManager = new ConnectionManager();

        public static ConnectionManager ConnectionManager
        {
            get { return connectionManager; }
        }
    }
}
