using System.Text.Json;
using CloudDAL.Adapter54.EntityClasses;
using Hangfire;
using Lantelin.Cloud.Core;
using Lantelin.Cloud.Lib.Job.DataProcess;
using Lantelin.Cloud.Lib.Job.PBX;
using Lantelin.Cloud.Lib.Job.T2Prov.Jobs;
using Lantelin.Cloud.Lib.MsSql;
using MQTTnet;

namespace Lantelin.Cloud.Tests
{
    /// <summary>Collects what Mosquitto delivers on one topic filter.</summary>
    public sealed class MqttProbe : IAsyncDisposable
    {
        readonly IMqttClient _client = new MqttClientFactory().CreateMqttClient();
        readonly List<(string Topic, string Payload)> _got = new();

        public static async Task<MqttProbe> Subscribe(string topic)
        {
            var probe = new MqttProbe();
            // The handler is attached before ConnectAsync and SubscribeAsync, so nothing delivered
            // after the subscription is lost.
            probe._client.ApplicationMessageReceivedAsync += e =>
            {
                lock (probe._got) probe._got.Add((e.ApplicationMessage.Topic, e.ApplicationMessage.ConvertPayloadToString()));
                return Task.CompletedTask;
            };
            await probe._client.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer(Startup.AppSettings.MqttHost, Startup.AppSettings.MqttPort).Build());
            await probe._client.SubscribeAsync(topic);
            return probe;
        }

        /// <summary>
        /// Polls every 100 ms, at most 50 times (about 5 s), until count messages are in. It
        /// returns a copy of what arrived even if that is fewer, so a caller indexing the last
        /// expected message fails there on a timeout.
        /// </summary>
        public async Task<(string Topic, string Payload)[]> Wait(int count)
        {
            for (int i = 0; i < 50 && _got.Count < count; i++)
                await Task.Delay(100);
            lock (_got) return _got.ToArray();
        }

        public async ValueTask DisposeAsync() => await _client.DisconnectAsync();
    }

    [Collection("worker")]
    public class CallCentreTests(WorkerFixture fixture)
    {
        readonly UnitiService db = fixture.Job<UnitiService>();

        /// <summary>
        /// Each user gets a fresh customer with a unique domain (a 32-hex-digit Guid) and a
        /// three-digit extension from 100 to 998, so its name does not clash with other tests in
        /// the shared database.
        /// </summary>
        async Task<UserEntity> NewUser()
        {
            var server = await fixture.Insert(new ServerEntity { Ipaddress = "127.0.0.1" });
            var customer = await fixture.Insert(new CustomerEntity { DomainName = $"cc{Guid.NewGuid():N}.example", ServerId = server.ServerId });
            return await fixture.Insert(new UserEntity { CustomerId = customer.CustomerId, Extension = Random.Shared.Next(100, 999).ToString(), Enabled = true });
        }

        [Fact]
        public async Task LoginAndLogout()
        {
            var user = await NewUser();
            var agent = await fixture.Insert(new CallCenterAgentEntity { UserId = user.UserId, Status = "Logged Out" });
            string name = $"{user.Extension}@{user.Customer.DomainName}";
            // The subscription comes before any job is enqueued, so the login message is caught.
            await using var mqtt = await MqttProbe.Subscribe($"agent/{user.CustomerId}/agent-status-change/{user.UserId}");

            BackgroundJob.Enqueue<AgentStatus>(_ => _.Login(user.UserId, "tester"));
            await fixture.Drain();
            await Check(1, "Available", "Login");
            BackgroundJob.Enqueue<AgentStatus>(_ => _.Logout(user.UserId, "tester"));
            await fixture.Drain();
            await Check(2, "Logged Out", "Logout");

            // The messages argument is the running count on the topic, so Check(2, …) reads the
            // logout from index 1. For ("Available", "Login") the log Info must be exactly
            // {"type":"agent-status-change","status":"Available","function":"Login"}; the doubled
            // braces are literal ones.
            async Task Check(int messages, string status, string function)
            {
                Assert.Equal(status, (await db.Get<CallCenterAgentEntity>(_ => _.CallCenterAgentId == agent.CallCenterAgentId)).Data.Status);
                var change = JsonDocument.Parse((await mqtt.Wait(messages))[messages - 1].Payload).RootElement;
                Assert.Equal((name, status), (change.GetProperty("Username").GetString(), change.GetProperty("Status").GetString()));
                var logs = (await db.GetAll<EventLogEntity>(_ => _.RowIdentifier == name)).Data;
                Assert.Contains(logs, l => l.ChangedBy == "tester" && l.Info == $"{{\"type\":\"agent-status-change\",\"status\":\"{status}\",\"function\":\"{function}\"}}");
                lock (fixture.FreeSwitch.Agents)
                    Assert.Equal(status, fixture.FreeSwitch.Agents[name]["status"]);
            }
        }

        [Fact]
        public async Task CloseEndsEverythingTheUserHas()
        {
            var user = await NewUser();
            string domain = user.Customer.DomainName, name = $"{user.Extension}@{domain}";
            await fixture.Insert(new SharedDataEntity { UserId = user.UserId, Enabled = true });
            // Two mobile services with random MSISDNs of "4670" plus seven digits, inserted
            // concurrently.
            var services = await Task.WhenAll(new[] { 1, 2 }.Select(_ => fixture.Insert(new ServiceEntity { UserId = user.UserId, ServiceType = "Mobile", Msisdn = "4670" + Random.Shared.Next(1000000, 9999999), FromDate = DateTime.Today })));
            var product = await fixture.Insert(new AgreementProductEntity { Name = "Växel" });
            var agreement = await fixture.Insert(new AgreementEntity { UserId = user.UserId, CustomerId = user.CustomerId, FromDate = DateTime.Today, AgreementProductId = product.AgreementProductId });
            var queue = await fixture.Insert(new CallCenterQueueEntity { Name = "Support", CustomerId = user.CustomerId });
            var agent = await fixture.Insert(new CallCenterAgentEntity { UserId = user.UserId, Status = "Available" });
            await fixture.Insert(new CallCenterTierEntity { CallCenterQueueId = queue.CallCenterQueueId, CallCenterAgentId = agent.CallCenterAgentId });
            await fixture.Insert(new ScheduleJobEntity { EntityName = nameof(UserEntity), PrimaryKey = user.UserId.ToString(), JobId = "9" });
            string queueName = $"cc_{queue.CallCenterQueueId}@{domain}";
            fixture.FreeSwitch.Api($"callcenter_config agent add {name} callback");
            fixture.FreeSwitch.Api($"callcenter_config tier add {queueName} {name} 1 1");

            // Close is awaited directly. The Drain that follows lets the Provisioning jobs checked
            // below run before they are looked up.
            await fixture.Job<CloseExtension>().Close(user.UserId, "tester");
            await fixture.Drain();

            // Shared data, agent, tier and schedule rows are expected to be deleted. The agreement
            // and the user below are kept but ended.
            Assert.False((await db.Any<SharedDataEntity>(_ => _.UserId == user.UserId)).Data);
            Assert.False((await db.Any<CallCenterAgentEntity>(_ => _.UserId == user.UserId)).Data);
            Assert.False((await db.Any<CallCenterTierEntity>(_ => _.CallCenterAgentId == agent.CallCenterAgentId)).Data);
            Assert.False((await db.Any<ScheduleJobEntity>(_ => _.EntityName == nameof(UserEntity) && _.PrimaryKey == user.UserId.ToString())).Data);
            lock (fixture.FreeSwitch.Agents)
            {
                Assert.DoesNotContain(fixture.FreeSwitch.Tiers, t => t.Queue == queueName);
                Assert.Contains(($"callcenter_config tier del {queueName} {name}", "+OK\n"), fixture.FreeSwitch.Commands);
            }
            Assert.NotNull((await db.Get<AgreementEntity>(_ => _.AgreementId == agreement.AgreementId)).Data.ToDate);
            var closedUser = (await db.Get<UserEntity>(_ => _.UserId == user.UserId)).Data;
            Assert.False(closedUser.Enabled);
            Assert.NotNull(closedUser.DeletedDate);
            // This reads up to 1000 succeeded Hangfire jobs and keeps the first argument, the
            // service id, of each Provisioning.RunAsync call. Job may be null, hence the j?.
            // check.
            var provisioned = JobStorage.Current.GetMonitoringApi().SucceededJobs(0, 1000).Select(j => j.Value.Job)
                .Where(j => j?.Type == typeof(Provisioning) && j.Method.Name == nameof(Provisioning.RunAsync)).Select(j => (int)j.Args[0]).ToList();
            foreach (var service in services)
            {
                Assert.NotNull((await db.Get<ServiceEntity>(_ => _.ServiceId == service.ServiceId)).Data.ToDate);
                Assert.Contains(service.ServiceId, provisioned);
            }
        }
    }
}
