/*
 * Exercises the SMPP and mail jobs end to end through the fixture's SMSC, MQTT broker and SMTP
 * folder. Each test instance adds the SMSC's Submitted event to a queue in its constructor and
 * removes it in Dispose. Subscriber creates a data user at 1 GB of 4 GB with bill shock blocked;
 * Ask sends a message from a number to 331011 and waits, through Sent polling the queue, for the
 * next reply to that number. The tests check replies, stored orders and resets, succeeded Hangfire
 * jobs, MQTT delivery reports and mail files.
 */
using System.Collections.Concurrent;
using CloudDAL.Adapter54.EntityClasses;
using Hangfire;
using Lantelin.Cloud.Core;
using Lantelin.Cloud.Lib.Database.Model.CDR;
using Lantelin.Cloud.Lib.Database.RavenDb;
using Lantelin.Cloud.Lib.Job.Mail;
using Lantelin.Cloud.Lib.Job.Smpp;
using Lantelin.Cloud.Lib.MsSql;
using MimeKit;
using MQTTnet;

namespace Lantelin.Cloud.Tests
{
    [Collection("worker")]
    public class SmsTests : IDisposable
    {
        readonly WorkerFixture fixture;
        readonly UnitiService db;
        /// <summary>
        /// A concurrent queue, since the SMSC adds to it while the tests read it by polling.
        /// </summary>
        readonly ConcurrentQueue<(int Id, string From, string To, string Text)> sent = new();

        public SmsTests(WorkerFixture fixture)
        {
            this.fixture = fixture;
            db = fixture.Job<UnitiService>();
            fixture.Smsc.Submitted += sent.Enqueue;
        }

        public void Dispose() => fixture.Smsc.Submitted -= sent.Enqueue;

        async Task<ServiceUsageEntity> Subscriber()
        {
            var user = await fixture.Insert(new UserEntity { CustomerId = (await fixture.Insert(new CustomerEntity { DomainName = "sms.example" })).CustomerId, Enabled = true });
            var service = await fixture.Insert(new ServiceEntity { UserId = user.UserId, ServiceType = "Data", Msisdn = DataProcessTests.Msisdn(), Imsi = "24007" + Random.Shared.Next(100000000, 999999999), FromDate = DateTime.Now.AddDays(-1), DataLimitedProfile = "BlockedTo64K" });
            // 1024 of 4096 MB gives the 25% and "1 GB av 4 GB" in the texts; the bill shock amount
            // of 600 is above the limit of 550 and blocked.
            return await fixture.Insert(new ServiceUsageEntity { ServiceId = service.ServiceId, UserId = user.UserId, Year = DateTime.Now.Year, Month = DateTime.Now.Month,
                MegabytesUsage = 1024, AvailableData = 4096, UsagePercentage = 25, BillshockLimit = 550, BillshockAmount = 600, BillshockReset = 0, BillshockBlocked = true });
        }

        async Task<string> Msisdn(ServiceUsageEntity usage) => (await db.Get<ServiceEntity>(_ => _.ServiceId == usage.ServiceId)).Data.Msisdn;

        // The first message the SMSC got for `to` after `before` earlier ones, or null.
        async Task<(int Id, string From, string To, string Text)> Sent(string to, int before = 0, int tries = 200)
        {
            // Checks every 100 ms, so 200 tries wait about 20 seconds.
            for (int i = 0; i < tries; i++, await Task.Delay(100))
                if (sent.Where(m => m.To == to).Skip(before).FirstOrDefault() is { To: not null } message)
                    return message;
            // The default tuple has a null Text, which Ask returns when no reply came.
            return default;
        }

        async Task<string> Ask(string from, string text, int tries = 200)
        {
            // Replies already sent to this number are counted first so an earlier reply is not
            // taken as the answer.
            int before = sent.Count(m => m.To == from);
            await fixture.Smsc.DeliverAsync(from, "331011", text);
            return (await Sent(from, before, tries)).Text;
        }

        [Fact]
        public async Task DataUsageNoticeIsSentAndItsDeliveryPublished()
        {
            var usage = await Subscriber();
            string msisdn = await Msisdn(usage);
            using var mqtt = new MqttClientFactory().CreateMqttClient();
            var delivered = new TaskCompletionSource<string>();
            mqtt.ApplicationMessageReceivedAsync += e =>
            {
                // Other tests publish to the same topic, so only a payload naming this number
                // completes the task.
                if (e.ApplicationMessage.ConvertPayloadToString() is var payload && payload.Contains(msisdn))
                    delivered.TrySetResult(payload);
                return Task.CompletedTask;
            };
            await mqtt.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer(Startup.AppSettings.MqttHost, Startup.AppSettings.MqttPort).Build());
            // Subscribing before the job is enqueued keeps the delivery report from being missed.
            await mqtt.SubscribeAsync("smpp/delivered");

            BackgroundJob.Enqueue<SmppMessage>(_ => _.SendDataUsage(usage.ServiceUsageId, msisdn, SmppMessage.MessageTemplate.Used80Procent));

            var sms = await Sent(msisdn);
            Assert.Equal(("331011", "Hej. Du har nu förbrukat 25% av månadens data (1 GB av 4 GB)."), (sms.From, sms.Text));
            // The trailing space keeps an id such as 12 from matching a report for 123.
            Assert.Contains($"id:{sms.Id} ", await delivered.Task.WaitAsync(TimeSpan.FromSeconds(20)));
        }

        [Fact]
        public async Task SubscriberOrdersAndAsksBySms()
        {
            var usage = await Subscriber();
            string msisdn = await Msisdn(usage);
            Assert.StartsWith("Hej. Månadens förbrukade volym är 1 GB av 4 GB", await Ask(msisdn, "DATA"));
            Assert.Equal(SmppMessage.Invalid, await Ask(msisdn, "hej"));
            // A number with no service gets no reply; 30 tries cut the wait to about 3 seconds.
            Assert.Null(await Ask(DataProcessTests.Msisdn(), "DATA", 30));

            // The product is reused when an earlier run has already created it.
            var product = (await db.Get<AgreementProductEntity>(_ => _.ServiceType == "Data" && _.ProductCode == "2gb")).Data
                ?? await fixture.Insert(new AgreementProductEntity { Name = "Extra 2 GB", ServiceType = "Data", ProductCode = "2gb", Price = 99, StartText = "Extra 2 GB" });
            // "2 GB" with a space is expected to order the 2gb product.
            Assert.Equal(SmppMessage.OrderConfirmed, await Ask(msisdn, "2 GB"));
            Assert.Equal(product.AgreementProductId, (await db.Get<AgreementEntity>(_ => _.ServiceId == usage.ServiceId)).Data.AgreementProductId);
            // The order is charged through an offline record at the product's price.
            Assert.Equal(product.Price, RavenService.Get<BillingOffl>(_ => _.A_Party_Number == msisdn).ChargeExclVat);

            await fixture.Insert(new ServiceDefaultEntity { UserId = usage.UserId });
            Assert.Equal(SmppMessage.BillShockReset, await Ask(msisdn, "MerSurf"));
            var reset = (await db.Get<ServiceUsageEntity>(_ => _.ServiceUsageId == usage.ServiceUsageId)).Data;
            // The reset sets BillshockReset to 1 and lifts the block.
            Assert.Equal((1, false), (reset.BillshockReset, reset.BillshockBlocked));
            await fixture.Drain();
            var jobs = JobStorage.Current.GetMonitoringApi().SucceededJobs(0, 500).Select(j => j.Value.Job).Where(j => j != null).ToList();
            // Two succeeded roaming jobs must have been run for this service with false as the
            // second argument.
            Assert.Equal(2, jobs.Count(j => j.Method.Name is "RoamingResPS" or "RoamingAreaLTE" && (int)j.Args[0] == usage.ServiceId && (bool)j.Args[1] == false));
            Assert.NotNull(Mail($"Beställt merSurf ({msisdn}) Userid: {usage.UserId}"));
        }

        [Fact]
        public async Task OrdersWithoutAUsageRowAndSpeedInTheWarningBand()
        {
            if ((await db.Get<AgreementProductEntity>(_ => _.ServiceType == "Data" && _.ProductCode == "1gb")).Data == null)
            {
                // Random.Shared.Next() gives a bucket id from 0 to int.MaxValue - 1.
                var bucket = await fixture.Insert(new BucketItemEntity { BucketId = Random.Shared.Next(), ItemType = "SharedData", MaxVolym = 1024 });
                await fixture.Insert(new AgreementProductEntity { Name = "Extra 1 GB", ServiceType = "Data", ProductCode = "1gb", Price = 49, StartText = "Extra 1 GB", BucketId = bucket.BucketId });
            }
            var (ordering, resetting, throttled) = (await Subscriber(), await Subscriber(), await Subscriber());
            // Two subscribers lose their usage rows, so the order and the reset run with no row
            // for the month.
            await db.Delete(ordering);
            await db.Delete(resetting);
            await fixture.Insert(new ServiceDefaultEntity { UserId = resetting.UserId });

            Assert.Equal(SmppMessage.OrderConfirmed, await Ask(await Msisdn(ordering), "1GB"));
            Assert.Equal(SmppMessage.BillShockReset, await Ask(await Msisdn(resetting), "MERSURF"));
            // After the reset a usage row for this month exists with BillshockReset 1.
            Assert.Equal(1, (await db.Get<ServiceUsageEntity>(_ => _.ServiceId == resetting.ServiceId && _.Year == DateTime.Now.Year && _.Month == DateTime.Now.Month)).Data.BillshockReset);

            // 900 MB of the 1 GB ordered: between the warning and the block.
            throttled.MegabytesUsage = 900;
            await db.Save(throttled);
            Assert.Equal(SmppMessage.OrderConfirmed, await Ask(await Msisdn(throttled), "1GB"));
            await fixture.Drain();
            // After the order and Drain the service is expected on HalfSpeed instead of
            // BlockedTo64K.
            Assert.Equal("HalfSpeed", (await db.Get<ServiceEntity>(_ => _.ServiceId == throttled.ServiceId)).Data.DataLimitedProfile);
        }

        [Fact]
        public async Task DataUsageMailIsSent()
        {
            var usage = await Subscriber();
            // The bill shock limit 550 is passed as the template's argument.
            BackgroundJob.Enqueue<Email>(_ => _.SendDataUsage(usage.ServiceUsageId, "billing-alerts@provider.example", "BillShock", SmppMessage.MessageTemplate.BillShockBlocked, new object[] { usage.BillshockLimit }));
            await fixture.Drain();
            var mail = Mail($"ServiceUsageId: {usage.ServiceUsageId} ");
            Assert.Equal(("BillShock", "billing-alerts@provider.example"), (mail.Subject, mail.To.ToString()));
            // The text shows the subscriber's amount 600 and the limit 550.
            Assert.Contains("Du har surfat utomlands för 600 kr och nått din spärrgräns på 550 kr.", mail.TextBody);
        }

        /// <summary>
        /// Loads every mail file in the folder on each call and returns the first whose text
        /// contains the given text, or null.
        /// </summary>
        MimeMessage Mail(string text) => Directory.GetFiles(fixture.Smtp.Folder).Select(f => MimeMessage.Load(f)).FirstOrDefault(m => m.TextBody.Contains(text));
    }
}
