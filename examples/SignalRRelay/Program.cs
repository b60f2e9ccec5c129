using System;
using System.Threading;
using BrasaDex.DataAccess;
using BrasaDex.Objects;
using Microsoft.AspNet.SignalR;

namespace SignalRRelay
{
    /// <summary>
    /// The SignalR relay as its web host uses it: a browser is connected to craEventHub,
    /// Redis2SignalR is started, a monitoring service stores a server's new state through
    /// RedisAccessServer, and the hub call that reaches the browser is printed.
    /// </summary>
    internal class Program
    {
        private static int Main()
        {
            var received = new ManualResetEventSlim();
            var clients = GlobalHost.ConnectionManager.GetHubContext<craEventHub>().Clients;
            var connectionId = clients.Connect(message =>
            {
                Console.WriteLine("client received: " + message);
                received.Set();
            });

            Redis2SignalR.Start();
            try
            {
                var state = new ServerState
                {
                    FENSATIX_SERVER_ID = 1,
                    SiteName = "Example site",
                    Status = ServerStatus.Connected,
                    TimeOfStatus = DateTime.UtcNow
                };
                Console.WriteLine("stored: " + state);
                RedisAccessServer.Store(state);

                if (!received.Wait(TimeSpan.FromSeconds(10)))
                {
                    Console.WriteLine("no hub call reached the client");
                    return 1;
                }
                return 0;
            }
            finally
            {
                Redis2SignalR.Shutdown();
                clients.Disconnect(connectionId);
            }
        }
    }
}
