/*
 * Reads the AppSettings section into the shared Startup.AppSettings object, initializes
 * RavenService, and registers Hangfire on PostgreSQL along with the services and job classes the
 * jobs resolve. One connection string feeds both RavenService and Hangfire's storage. The host is
 * built before the recurring jobs are set up, because IRecurringJobManager comes from the built
 * container and writes each schedule into Hangfire's storage.
 */
using Hangfire;
using Hangfire.Console.Extensions;
using Hangfire.PostgreSql;
using Lantelin.Cloud.Core;
using Lantelin.Cloud.Lib.Database.RavenDb;
using Lantelin.Cloud.Lib.Job.Billing;
using Lantelin.Cloud.Lib.Job.CDR;
using Lantelin.Cloud.Lib.Job.DataProcess;
using Lantelin.Cloud.Lib.Job.Fax;
using Lantelin.Cloud.Lib.Job.Mail;
using Lantelin.Cloud.Lib.Job.PBX;
using Lantelin.Cloud.Lib.Job.Smpp;
using Lantelin.Cloud.Lib.Job.Smpp.Service;
using Lantelin.Cloud.Lib.Job.T2Prov.Jobs;
using Lantelin.Cloud.Lib.Mqtt;
using Lantelin.Cloud.Lib.MsSql;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Lantelin.Cloud.Worker
{
    /// <summary>The worker's host: settings, the Hangfire server on PostgreSQL and the classes the jobs ask for. The tests build it too.</summary>
    public static class WorkerHost
    {
        /// <summary>
        /// A job enqueued without a queue name goes to default. This server does not take jobs on
        /// any queue that is not listed here.
        /// </summary>
        public static readonly string[] Queues = ["billing", "dataprocess", "default"];

        public static IHost Build(params string[] args)
        {
            // The content root is the folder of the binaries, so appsettings files are read from
            // there even when the process, such as a test runner, starts elsewhere.
            var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
            // Binding fills the static Startup.AppSettings in place, so any class that reads it
            // later sees these values. It must run before settings is used below.
            builder.Configuration.GetSection("AppSettings").Bind(Startup.AppSettings);
            var settings = Startup.AppSettings;
            RavenService.Initialize(settings.ConnectionString);

            // Hangfire polls its PostgreSQL queues every second, so a newly enqueued job starts
            // within about a second.
            builder.Services.AddHangfire(c => c.UsePostgreSqlStorage(o => o.UseNpgsqlConnection(settings.ConnectionString),
                new PostgreSqlStorageOptions { QueuePollInterval = TimeSpan.FromSeconds(1) }));
            builder.Services.AddHangfireServer(o => o.Queues = Queues);

            builder.Services.AddTransient<UnitiService>();
            // One MqttClientService is created right away with the host and port from settings,
            // and that instance is shared by everything that asks for it.
            builder.Services.AddSingleton(new MqttClientService(settings.MqttHost, settings.MqttPort));
            builder.Services.AddSingleton<IProgressBarFactory, ProgressBarFactory>();
            builder.Services.AddTransient<Provisioning>();
            builder.Services.AddTransient<Customer>();
            builder.Services.AddTransient<Number>();
            builder.Services.AddTransient<InboundRule>();
            builder.Services.AddTransient<ANr>();
            builder.Services.AddTransient<User>();
            builder.Services.AddTransient<RecordClean>();
            builder.Services.AddTransient<DataUsage>();
            builder.Services.AddTransient<MatchAnr>();
            builder.Services.AddTransient<Function>();
            builder.Services.AddTransient<RePrice>();
            builder.Services.AddTransient<RePriceRavenDb>();
            builder.Services.AddTransient<CloseExtension>();
            builder.Services.AddTransient<AgentStatus>();
            builder.Services.AddTransient<SendFax>();
            // The static field is set before registration, so the container's singleton and
            // SmppBackGroundQueue.Queue are one and the same object. Setting the field after this
            // point would give two separate queues.
            SmppBackGroundQueue.Queue = new SmppBackgroundQueue();
            builder.Services.AddSingleton(SmppBackGroundQueue.Queue);
            builder.Services.AddSingleton<MessageReceived>();
            // QueuedSmppService runs as a hosted service, started and stopped with the host.
            builder.Services.AddHostedService<QueuedSmppService>();
            builder.Services.AddTransient<SmppMessage>();
            builder.Services.AddTransient<Email>();

            var host = builder.Build();
            // AddOrUpdate replaces the stored schedule for an existing id instead of adding a
            // second one, so restarts do not duplicate these jobs.
            var recurring = host.Services.GetRequiredService<IRecurringJobManager>();
            recurring.AddOrUpdate<DataUsage>("DataUsage.CalculateUsage", x => x.CalculateUsage(CancellationToken.None), Cron.Hourly());
            // Cron.Daily(h) fires at minute 0 of hour h, in UTC unless a time zone is given. The
            // daily jobs therefore run one hour apart, from 01:00 to 05:00 UTC, in this order.
            recurring.AddOrUpdate<RecordClean>("RecordClean.Clean", x => x.Clean(CancellationToken.None), Cron.Daily(1));
            recurring.AddOrUpdate<MatchAnr>("MatchAnr.ReMatch", x => x.ReMatch(CancellationToken.None), Cron.Daily(2));
            recurring.AddOrUpdate<RePrice>("RePrice.RePriced", x => x.RePriced(CancellationToken.None), Cron.Daily(3));
            recurring.AddOrUpdate<RePriceRavenDb>("RePriceRavenDb.RePriced", x => x.RePriced(CancellationToken.None), Cron.Daily(4));
            // The two null arguments are stored with the job and passed to ReProcess on every run.
            recurring.AddOrUpdate<Function>("Function.ReProcess", x => x.ReProcess(CancellationToken.None, null, null), Cron.Daily(5));
            return host;
        }
    }
}
