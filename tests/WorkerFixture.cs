/*
 * Starts the servers the worker talks to on free loopback ports, then builds and starts the worker
 * host with settings pointing at those ports. The host is shared by every test class in the
 * "worker" collection. Tests reach its container through Job<T> and Insert, and Drain polls
 * Hangfire statistics until queued work is done.
 */
using System.Net;
using System.Net.Sockets;
using Hangfire;
using Lantelin.Cloud.Lib.MsSql;
using Lantelin.Cloud.Worker;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SD.LLBLGen.Pro.ORMSupportClasses;
using Stubs.Servers;

namespace Lantelin.Cloud.Tests
{
    /// <summary>The worker's own host, started once against PostgreSQL, Mosquitto and the stand-in servers on loopback ports.</summary>
    public class WorkerFixture : IAsyncLifetime
    {
        public IHost Host { get; private set; }
        public T2ProvServer T2 { get; private set; }
        public SmscServer Smsc { get; private set; }
        public SmtpSink Smtp { get; private set; }
        public FreeSwitchServer FreeSwitch { get; } = new(8021);

        public async Task InitializeAsync()
        {
            // Ports are picked first because the host's arguments must name them; FreeSwitch alone
            // keeps the fixed port 8021.
            int t2 = FreePort(), smsc = FreePort(), smtp = FreePort();
            (T2 = new T2ProvServer(t2)).Start();
            (Smsc = new SmscServer(smsc)).Start();
            (Smtp = new SmtpSink(smtp, Path.Combine(Path.GetTempPath(), $"mail-{smtp}"))).Start();
            FreeSwitch.Start();
            // These arguments override AppSettings keys so the provisioning URL and the SMSC and
            // SMTP ports match the servers started above.
            Host = WorkerHost.Build($"--AppSettings:T2ProvUrl=http://127.0.0.1:{t2}/mobsoap/v1/DeliverServiceWS",
                $"--AppSettings:SmscPort={smsc}", $"--AppSettings:SmtpPort={smtp}");
            await Host.StartAsync();
        }

        public async Task DisposeAsync()
        {
            await Host.StopAsync();
            Host.Dispose();
        }

        /// <summary>A job class built by the worker's container, as Hangfire's activator builds it.</summary>
        public T Job<T>() => ActivatorUtilities.GetServiceOrCreateInstance<T>(Host.Services);

        /// <summary>
        /// Saves through the container-built UnitiService and returns the result's Data.
        /// </summary>
        public async Task<T> Insert<T>(T entity) where T : EntityBase2, new() => (await Job<UnitiService>().Save(entity)).Data;

        /// <summary>Waits until the worker has run every enqueued job.</summary>
        public async Task Drain()
        {
            var monitor = JobStorage.Current.GetMonitoringApi();
            // 300 polls 100 ms apart allow about 30 seconds before the timeout; a job still
            // processing keeps the loop waiting.
            for (int i = 0; i < 300; i++)
            {
                var stats = monitor.GetStatistics();
                if (stats.Enqueued == 0 && stats.Processing == 0)
                    return;
                await Task.Delay(100);
            }
            throw new TimeoutException("jobs still waiting");
        }

        static int FreePort()
        {
            // Port 0 lets the OS choose an unused loopback port, which is read and released for a
            // server to bind.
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
