/*
 * Integration tests for the DataUsage billing job. Each test builds a subscriber with a customer,
 * user and service, plus a data-bucket agreement when asked. It then inserts BillingDataEntity
 * usage rows and runs a usage calculation. The results are checked on the ServiceUsageEntity row,
 * on the service's DataLimitedProfile, in what fixture.T2 reports active, and in the texts
 * captured from the fixture's SMSC. The constructor hooks the SMSC's Submitted event into the sent
 * queue and Dispose unhooks it, so captured texts are read by recipient number.
 */
using System.Collections.Concurrent;
using System.Reflection;
using CloudDAL.Adapter54.EntityClasses;
using Hangfire;
using Lantelin.Cloud.Core.Types;
using Lantelin.Cloud.Lib.Job.Billing;
using Lantelin.Cloud.Lib.MsSql;
using MimeKit;

namespace Lantelin.Cloud.Tests
{
    [Collection("worker")]
    public class DataUsageTests : IDisposable
    {
        /// <summary>
        /// 1,048,576 bytes. Because MB is a long, a product such as 4096 * MB (4,294,967,296) is
        /// computed as a long and does not overflow int.
        /// </summary>
        const long MB = 1024 * 1024;
        readonly WorkerFixture fixture;
        readonly UnitiService db;
        /// <summary>
        /// A concurrent queue, so submissions can be enqueued from any thread while Texts counts
        /// and reads it.
        /// </summary>
        readonly ConcurrentQueue<(int Id, string From, string To, string Text)> sent = new();

        public DataUsageTests(WorkerFixture fixture)
        {
            this.fixture = fixture;
            db = fixture.Job<UnitiService>();
            // Dispose removes the same method group again; delegates for the same target and
            // method compare equal, so the -= removes exactly this instance's handler.
            fixture.Smsc.Submitted += sent.Enqueue;
        }

        public void Dispose() => fixture.Smsc.Submitted -= sent.Enqueue;

        // A subscriber with a month's data bucket of bucketMb (no agreement when 0).
        async Task<ServiceEntity> Subscriber(int bucketMb)
        {
            // Subscriber builds a fresh customer, user and service on every call. The service
            // started a month ago and gets a random IMSI.
            var user = await fixture.Insert(new UserEntity { CustomerId = (await fixture.Insert(new CustomerEntity { DomainName = "data.example" })).CustomerId, Enabled = true });
            var service = await fixture.Insert(new ServiceEntity { UserId = user.UserId, Msisdn = DataProcessTests.Msisdn(), Imsi = "24007" + Random.Shared.Next(100000000, 999999999), FromDate = DateTime.Now.AddMonths(-1) });
            // A bucket of 0 skips the bucket, product and agreement entirely, leaving a service
            // with no data allowance.
            if (bucketMb > 0)
            {
                // MaxVolym holds bucketMb, and the first test's 5120 shows up in its text as 5 GB.
                // BucketId is random so each subscriber gets its own bucket.
                var bucket = await fixture.Insert(new BucketItemEntity { BucketId = Random.Shared.Next(), ItemType = "Data", MaxVolym = bucketMb });
                var product = await fixture.Insert(new AgreementProductEntity { BucketId = bucket.BucketId, ServiceType = "Mobil" });
                await fixture.Insert(new AgreementEntity { UserId = user.UserId, CustomerId = user.CustomerId, ServiceType = "Mobil", FromDate = DateTime.Now.AddMonths(-1), AgreementProductId = product.AgreementProductId, ServiceId = service.ServiceId });
            }
            return service;
        }

        /// <summary>
        /// Inserts one EPDP row for the service's IMSI with the byte count in both PsBytesReturn
        /// and DataDown. A non-null zone marks the row as roaming and fills both country and region
        /// with it.
        /// </summary>
        Task<BillingDataEntity> Data(ServiceEntity service, long bytes, string zone = null, string mcc = null) => fixture.Insert(new BillingDataEntity { UserId = service.UserId, A_Party_Imsi = service.Imsi,
            SubRecordType = "EPDP", Created = DateTime.Now, PsBytesReturn = bytes, DataDown = bytes, Roaming = zone != null, RoamingCountry = zone, RoamingRegion = zone, A_Party_Mcc = mcc });

        /// <summary>
        /// The usage row for this service in the current year and month.
        /// </summary>
        async Task<ServiceUsageEntity> Usage(ServiceEntity service) => (await db.Get<ServiceUsageEntity>(_ => _.ServiceId == service.ServiceId && _.Year == DateTime.Now.Year && _.Month == DateTime.Now.Month)).Data;

        async Task<string> Profile(ServiceEntity service) => (await db.Get<ServiceEntity>(_ => _.ServiceId == service.ServiceId)).Data.DataLimitedProfile;

        // The texts the SMSC got for `to`, once there are `count` of them (or after 20 s).
        async Task<List<string>> Texts(string to, int count)
        {
            // Polls every 100 ms, at most 200 times (about 20 s), until count texts to the number
            // have arrived. It returns whatever is there even when fewer arrived, so callers
            // assert the count themselves.
            for (int i = 0; i < 200 && sent.Count(m => m.To == to) < count; i++)
                await Task.Delay(100);
            return sent.Where(m => m.To == to).Select(m => m.Text).ToList();
        }

        async Task CalculateUsage(ServiceEntity service)
        {
            // Runs the per-user calculation and then drains the fixture, so work it enqueues has
            // been processed before the test checks anything.
            await fixture.Job<DataUsage>().CalculateUsage(service.UserId.Value);
            await fixture.Drain();
        }

        [Fact]
        public async Task UsageWarnsOnceAtEightyPercentAndBlocksAtHundred()
        {
            // 4096 MB used out of a 5120 MB bucket is exactly 80%, the level of the first warning.
            var service = await Subscriber(5120);
            await Data(service, 4096 * MB);
            // This first run goes through the Hangfire-enqueued overload that takes only a token,
            // not the per-user one.
            BackgroundJob.Enqueue<DataUsage>(x => x.CalculateUsage(CancellationToken.None));
            await fixture.Drain();
            Assert.Equal("Hej. Du har nu förbrukat 80% av månadens data (4 GB av 5 GB).", Assert.Single(await Texts(service.Msisdn, 1)));
            await CalculateUsage(service);

            // Another 1024 MB brings usage to 5120 MB, 100% of the bucket. That must send the
            // "data finished" text, set BlockedTo64K and activate LTE.
            await Data(service, 1024 * MB);
            await CalculateUsage(service);
            var texts = await Texts(service.Msisdn, 2);
            Assert.Equal(2, texts.Count);
            Assert.StartsWith("Hej. Månadens data är slut (5 GB av 5 GB)", texts[1]);
            Assert.Equal("BlockedTo64K", await Profile(service));
            Assert.True(fixture.T2.IsActive(service.Msisdn, "LTE"));
        }

        [Fact]
        public async Task RoamingOverTheBillShockLimitBlocksRoaming()
        {
            var service = await Subscriber(0);
            string zone = "Zone " + service.Msisdn;
            // The zone name contains the MSISDN, so this price row is found only by this test's
            // roaming data.
            await fixture.Insert(new BillingRpsZonesPriceEntity { Region = zone, Price = 600 });
            await Data(service, MB, zone);
            await Data(service, MB, zone, "208");
            await CalculateUsage(service);

            var usage = await Usage(service);
            Assert.Equal((600m, true, (short)550, 2m), (usage.BillshockAmount, usage.BillshockBlocked, usage.BillshockLimit, usage.EuRoaming));
            // Blocking roaming must leave both RoamingResPS and RoamingAreaLTE active in T2.
            Assert.True(fixture.T2.IsActive(service.Msisdn, "RoamingResPS") && fixture.T2.IsActive(service.Msisdn, "RoamingAreaLTE"));
            Assert.Contains("för 600 kr och nått din spärrgräns på 550 kr. Surf utomlands är spärrad", Assert.Single(await Texts(service.Msisdn, 1)));
            // Scans the mail files in the fixture's SMTP folder for a BillShock mail. The trailing
            // space after the id keeps usage id 12 from matching a body that holds 123.
            Assert.Contains(Directory.GetFiles(fixture.Smtp.Folder).Select(f => MimeMessage.Load(f)), m => m.Subject == "BillShock" && m.TextBody.Contains($"ServiceUsageId: {usage.ServiceUsageId} "));
        }

        [Fact]
        public async Task SharedDataUserIsBlockedWhenThePoolIsUsedUp()
        {
            var service = await Subscriber(0);
            int customerId = (await db.Get<UserEntity>(_ => _.UserId == service.UserId)).Data.CustomerId;
            await fixture.Insert(new SharedDataEntity { UserId = service.UserId.Value, Enabled = true, Reserved = 1, MaxAllowed = 1 });
            await fixture.Insert(new CustomerLicenseEntity { CustomerId = customerId, LicenseRows = "[{\"LicenseType\":0,\"Count\":1}]" });
            await fixture.Insert(new ServiceUsageEntity { UserId = service.UserId, Year = DateTime.Now.Year, Month = DateTime.Now.Month, AvailableData = 1024, UsagePercentage = 0 });
            await Data(service, 2048 * MB);
            await CalculateUsage(service);

            var usage = await Usage(service);
            Assert.Equal((1024m, 200m, true), (usage.AvailableData, usage.UsagePercentage, usage.BlockedSent));
            Assert.StartsWith("Hej. Företagets delade data är slut", Assert.Single(await Texts(service.Msisdn, 1)));
            Assert.Equal("BlockedTo64K", await Profile(service));
        }

        [Fact]
        public async Task SharedDataPoolIsWhatEveryLicenceOfTheCustomerGives()
        {
            var service = await Subscriber(0);
            int customerId = (await db.Get<UserEntity>(_ => _.UserId == service.UserId)).Data.CustomerId;
            // MaxAllowed is 3, but with no licence row yet the pool is just the reserve, so 2048
            // MB against 1024 available blocks the user.
            await fixture.Insert(new SharedDataEntity { UserId = service.UserId.Value, Enabled = true, Reserved = 1, MaxAllowed = 3 });
            await fixture.Insert(new ServiceUsageEntity { UserId = service.UserId, Year = DateTime.Now.Year, Month = DateTime.Now.Month, AvailableData = 1024, UsagePercentage = 0 });
            await Data(service, 2048 * MB);

            // No licence row: nothing beyond the reserve.
            await CalculateUsage(service);
            Assert.Equal("BlockedTo64K", await Profile(service));

            // Two licence rows, each of count 3, make more data available, and the profile is
            // expected to move from BlockedTo64K to HalfSpeed.
            await fixture.Insert(new CustomerLicenseEntity { CustomerId = customerId, LicenseRows = "[{\"LicenseType\":0,\"Count\":3},{\"LicenseType\":0,\"Count\":3}]" });
            await CalculateUsage(service);
            Assert.Equal("HalfSpeed", await Profile(service));
        }

        /// <summary>
        /// Reuses an existing default row for the type and inserts one only when none exists. That
        /// is why the assertions below compare against the returned row, not against these
        /// constants.
        /// </summary>
        async Task<ServiceDefaultEntity> Default(ServiceType type) => (await db.Get<ServiceDefaultEntity>(_ => _.Type == type)).Data
            ?? await fixture.Insert(new ServiceDefaultEntity { Type = type, SpeedReduction = 64, BillShockSms = 2, BillShockMinutes = 3, BillShockMb = 50, BusinessData = 1024 });

        [Fact]
        public async Task FupUsageCreatesTheBusinessAndFupRowsAndRequestsTheSpeedReduction()
        {
            var business = await Default(ServiceType.Business);
            var fup = await Default(ServiceType.Fup);
            var service = await Subscriber(0);
            // FupBilling and a usage of 100 are saved before the run so that CalculateFupUsage has
            // to request a speed reduction.
            service.FupBilling = true;
            service.UsagePercentage = 100;
            await db.Save(service);
            // A usage row created today, whose BillShockReduceLimitRequest must receive the Fup
            // default's SpeedReduction.
            var today = await fixture.Insert(new ServiceUsageEntity { ServiceId = service.ServiceId, Created = DateTime.Today });
            await Data(service, MB);

            await fixture.Job<DataUsage>().CalculateFupUsage(service.UserId.Value);

            var rows = (await db.GetAll<ServiceUsageEntity>(_ => _.ServiceId == service.ServiceId)).Data;
            var businessRow = rows.Single(r => r.Type == ServiceType.Business);
            // The business row's BillshockLimit must equal the product of the SMS, minutes and MB
            // defaults, cast to short; with freshly inserted defaults that is 2 × 3 × 50 = 300.
            Assert.Equal((business.SpeedReduction, business.BusinessData, (short)(business.BillShockSms * business.BillShockMinutes * business.BillShockMb)),
                (businessRow.BillShockReduceLimit, businessRow.BillShockBusinessDefaultData, businessRow.BillshockLimit));
            Assert.Equal(fup.SpeedReduction, rows.Single(r => r.Type == ServiceType.Fup).BillShockReduceLimit);
            Assert.Equal(fup.SpeedReduction, rows.Single(r => r.ServiceUsageId == today.ServiceUsageId).BillShockReduceLimitRequest);
        }

        [Fact]
        public async Task RoamingDataGetsItsCountryRegionAndPrice()
        {
            // A random MCC gives unique PLMN, country and region names, so rows from other runs
            // cannot match.
            short mcc = (short)Random.Shared.Next(1000, 30000);
            string country = "Land " + mcc;
            await fixture.Insert(new RoamingPlmnidEntity { Plmnid = "P" + mcc, Country = country, CountryCode = "LL", Mcc = mcc, Mnc = "01" });
            await fixture.Insert(new BillingCostRoamingEntity { Country = country, Region = "Region " + mcc, FourthDay = 50 });
            await fixture.Insert(new BillingRpsCountryPriceEntity { Country = country, PriceType = (int)RPSPriceType.RoamingData, Value = 4 });
            var row = await fixture.Insert(new BillingDataEntity { Roaming = true, RoamingCarrier = "X" + mcc, Mcc = mcc.ToString(), Mnc = "01", DataDown = 3 * MB, DataUp = MB, Created = DateTime.Now });

            // CalculateRoamingDataCost is private and nothing calls it.
            var cost = await (Task<decimal>)typeof(DataUsage).GetMethod("CalculateRoamingDataCost", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(fixture.Job<DataUsage>(), [new List<BillingDataEntity> { row }]);
            // Reloaded so the country and region written by the call are visible.
            row = (await db.Get<BillingDataEntity>(_ => _.BillingDataId == row.BillingDataId)).Data;
            Assert.Equal((16m, country, "Region " + mcc), (cost, row.RoamingCountry, row.RoamingRegion));

            // After GenerujData runs through Hangfire and the fixture drains, the same row must
            // hold Cost 8.
            BackgroundJob.Enqueue<DataUsage>(x => x.GenerujData());
            await fixture.Drain();
            Assert.Equal(8, (await db.Get<BillingDataEntity>(_ => _.BillingDataId == row.BillingDataId)).Data.Cost);
        }
    }
}
