using Hangfire;
using Hangfire.PostgreSql;
using Lantelin.Cloud.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Lantelin.Cloud.Worker
{
    /// <summary>The worker's host: settings, the Hangfire server on PostgreSQL and the classes the jobs ask for. The tests build it too.</summary>
    public static class WorkerHost
    {
        public static readonly string[] Queues = ["billing", "dataprocess", "default"];

        public static IHost Build(params string[] args)
        {
            var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
            builder.Configuration.GetSection("AppSettings").Bind(Startup.AppSettings);
            var settings = Startup.AppSettings;

            builder.Services.AddHangfire(c => c.UsePostgreSqlStorage(o => o.UseNpgsqlConnection(settings.ConnectionString)));
            builder.Services.AddHangfireServer(o => o.Queues = Queues);

            return builder.Build();
        }
    }
}
