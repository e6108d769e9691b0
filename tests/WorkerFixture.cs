using System.Net;
using System.Net.Sockets;
using Lantelin.Cloud.Worker;
using Microsoft.Extensions.Hosting;
using Stubs.Servers;

namespace Lantelin.Cloud.Tests
{
    /// <summary>The worker's own host, started once against PostgreSQL and the stand-in servers on free loopback ports.</summary>
    public class WorkerFixture : IAsyncLifetime
    {
        public IHost Host { get; private set; }

        public async Task InitializeAsync()
        {
            int t2 = FreePort();
            new T2ProvServer(t2).Start();
            Host = WorkerHost.Build($"--AppSettings:T2ProvUrl=http://127.0.0.1:{t2}/mobsoap/v1/DeliverServiceWS");
            await Host.StartAsync();
        }

        public async Task DisposeAsync()
        {
            await Host.StopAsync();
            Host.Dispose();
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    [CollectionDefinition("worker")]
    public class WorkerCollection : ICollectionFixture<WorkerFixture> { }
}
