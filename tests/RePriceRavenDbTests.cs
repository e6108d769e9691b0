/*
 * Drives the RavenDB-backed repricing job RePriceRavenDb: ReCall over a month of calls, messages
 * and offline charges kept in RavenDB, ReCountUsage and RePriced over a roaming pool's bucket rows
 * in the database, and SetPrice over user call records. Each test stores its own randomly keyed
 * data, runs the job either directly or through Hangfire followed by the fixture's Drain, then
 * reads back prices, bucket usage and the IsPriced marks. Plan rewrites the shared price plan 1 so
 * message prices are known before any run.
 */
using CloudDAL.Adapter54.EntityClasses;
using Hangfire;
using Lantelin.Cloud.Core.Types;
using Lantelin.Cloud.Lib.Database.Model.CDR;
using Lantelin.Cloud.Lib.Database.Model.Operator;
using Lantelin.Cloud.Lib.Database.RavenDb;
using Lantelin.Cloud.Lib.Database.RavenDB.Constants;
using Lantelin.Cloud.Lib.Job.Billing;
using Lantelin.Cloud.Lib.MsSql;
using Microsoft.Extensions.Logging.Abstractions;
using static Lantelin.Cloud.Tests.DataProcessTests;

namespace Lantelin.Cloud.Tests
{
    /// <summary>
    /// Shares the worker fixture with the other worker tests and runs apart from them.
    /// </summary>
    [Collection("worker")]
    public class RePriceRavenDbTests
    {
        readonly WorkerFixture fixture;
        readonly UnitiService db;

        public RePriceRavenDbTests(WorkerFixture fixture)
        {
            this.fixture = fixture;
            db = fixture.Job<UnitiService>();
        }

        static int Id() => Random.Shared.Next(1_000_000, 1_000_000_000);

        // Price plan 1, the one PriceCalculator reads: a home SMS costs 0.5.
        async Task Plan()
        {
            // Data is null when plan 1 does not exist yet; a new plan is saved then.
            var plan = (await db.Get<PricePlanEntity>(p => p.Id == 1)).Data ?? new PricePlanEntity();
            (plan.Sms_N, plan.Sms_I, plan.Mms) = (0.5m, 1.5m, 2m);
            await db.Save(plan);
        }

        [Fact]
        public async Task ReCallPricesTheMonthBundleFirst()
        {
            await Plan();
            int customer = Id(), user = Id(), cdr = Id();
            string from = Msisdn(), to = Msisdn();
            // The zone charges start 0.5 and 1 per minute to the coded number.
            var zone = await fixture.Insert(new BillingTrafficZoneEntity { Name = "Z" + to, StartFee = 0.5m, Fee = 1, FeeWithAgreement = 1 });
            await fixture.Insert(new TrafficDestinationCodeEntity { Code = to, Destination = "D" + to, BillingTrafficZoneId = zone.BillingTrafficZoneId });
            // The first day of the current month, so the bucket below and every record fall in one
            // month.
            var start = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            // This month's bucket allows 2 call minutes and 1 message, both used up by the first
            // call and message.
            RavenService.StoreEntity(new BucketUsage { Id = $"BucketUsages/{user}", CustomerId = customer, UserId = user, BucketAvalables = [new() { Year = start.Year, Month = start.Month, MaxCallMinutes = 2, MaxSMS = 1 }] });
            // Two 90-second calls an hour apart, each worth two whole minutes.
            var calls = Enumerable.Range(0, 2).Select(i => new BillingCall { CoreCdrId = $"{cdr + i}", SubRecordType = "MOC", A_Party_Number = from, B_Party_Number = to,
                Duration = 90, StartCall = start.AddHours(1 + i), Cost = 0.05, Count = 1, CustomerId = customer, UserId = user }).ToList();
            var sms = Enumerable.Range(2, 2).Select(i => new BillingSMS { CoreCdrId = $"{cdr + i}", Type = "SMS", SrcNumber = from, DstNumber = to,
                CallDate = start.AddHours(i), MessageLength = 100, Cost = 0.1, CustomerId = customer, UserId = user }).ToList();
            // Two offline charges: OFFL at 8 plus 2 VAT and ADD at 16 plus 4 VAT.
            var offl = new[] { "OFFL", "ADD" }.Select((type, i) => new BillingOffl { CoreCdrId = $"{cdr + 4 + i}", SubRecordType = type, A_Party_Number = from, B_Party_Number = "Shop",
                StartCall = start.AddHours(4), ChargeExclVat = 8 * (i + 1), ChargeVat = 2 * (i + 1), ChargeVatRate = 25, ProviderName = "P", PartnerDesc = "D", CustomerId = customer, UserId = user }).ToList();
            calls.ForEach(c => RavenService.StoreEntity(c));
            sms.ForEach(s => RavenService.StoreEntity(s));
            offl.ForEach(o => RavenService.StoreEntity(o));

            // The period ends on the last tick of the month.
            BackgroundJob.Enqueue<RePriceRavenDb>(r => r.ReCall(customer, start, start.AddMonths(1).AddTicks(-1), null, CancellationToken.None));
            await fixture.Drain();

            // A traffic row refers back to its source document by BillingId.
            BillingTraffic Traffic(string id) => RavenService.Get<BillingTraffic>(t => t.BillingId == id);
            // Sorting by price puts the bundled call first whichever call took the bundle.
            var traffic = calls.Select(c => Traffic(c.Id)).OrderBy(t => t.Price).ToList();
            Assert.Equal((true, 0.0), (traffic[0].PriceIncludedInPackage, traffic[0].Price));
            // The second call pays 0.5 + 2 × 1 = 2.5, with 25% VAT of 0.625.
            Assert.Equal((false, 2.5, 0.625, "MM", zone.Name, 90), (traffic[1].PriceIncludedInPackage, traffic[1].Price, traffic[1].Vat, traffic[1].Product, traffic[1].Destination, traffic[1].Duration));
            traffic = sms.Select(s => Traffic(s.Id)).OrderBy(t => t.Price).ToList();
            Assert.Equal((true, 0.0, false, 0.5, "SMS"), (traffic[0].PriceIncludedInPackage, traffic[0].Price, traffic[1].PriceIncludedInPackage, traffic[1].Price, traffic[1].Product));
            // Offline charges keep their amounts: price is ChargeExclVat and VAT is ChargeVat;
            // OFFL becomes BET with the provider as destination.
            Assert.Equal((8.0, 2.0, "BET", "P"), (Traffic(offl[0].Id).Price, Traffic(offl[0].Id).Vat, Traffic(offl[0].Id).Product, Traffic(offl[0].Id).Destination));
            // ADD keeps its type as product and takes PartnerDesc as destination.
            Assert.Equal((16.0, "ADD", "D"), (Traffic(offl[1].Id).Price, Traffic(offl[1].Id).Product, Traffic(offl[1].Id).Destination));

            var month = RavenService.Get<BucketUsage>(u => u.UserId == user).GetBucket(start);
            Assert.Equal((2, 1), (month.UsedCallMinutes, month.UsedSMS));
            Assert.All(calls.Select(c => RavenService.Get<BillingCall>(d => d.Id == c.Id).IsPriced)
                .Concat(sms.Select(s => RavenService.Get<BillingSMS>(d => d.Id == s.Id).IsPriced))
                .Concat(offl.Select(o => RavenService.Get<BillingOffl>(d => d.Id == o.Id).IsPriced)), p => Assert.NotNull(p));
        }

        // A roaming pool whose agreement's product counts the user's voice minutes; terminated two minutes on, so the nightly runs after the test leave it alone.
        async Task<int> Pool(int user, bool bundled)
        {
            int pool = Id();
            // The bundled flag sets how the pool's usage is handled; ReCountUsageAndRePriced uses
            // true and the resync test false.
            var product = await fixture.Insert(new AgreementProductEntity { Bundled = bundled, UserNum = user, ServiceType = "Voice" });
            await fixture.Insert(new AgreementEntity { CustomerId = Id(), ServiceType = "G0RoamingPlus", UserGroupNumber = pool, AgreementProductId = product.AgreementProductId, TerminatedFrom = DateTime.Now.AddMinutes(2) });
            return pool;
        }

        [Fact]
        public async Task ReCountUsageAndRePricedResetAndRecountThePool()
        {
            int user = Id(), pool = await Pool(user, true);
            // One minute ago keeps the bucket and calls in the current month.
            var at = DateTime.Now.AddMinutes(-1);
            var usage = await fixture.Insert(new BucketUsageEntity { PoolId = pool, UserId = user, Year = at.Year, Month = at.Month });
            // Voice starts with 5 used and UDR with 4, so each reset and recount shows in the
            // numbers.
            foreach (var (type, used) in new[] { ("Voice", 5m), ("UDR", 4m) })
                await fixture.Insert(new BucketAvalableEntity { BucketUsageId = usage.BucketUsageId, ServiceType = type, Year = at.Year, Month = at.Month, UsedQty = used });
            foreach (var seconds in new[] { 90, 30 })
                await fixture.Insert(new BillingCallLocalEntity { PoolId = pool, UserId = user, SipUsername = $"{user}", UUID = $"{Guid.NewGuid()}", B_Party_Number = Msisdn(), Duration = seconds, StartCall = at });
            // Ordering by id gives the Voice row first and the UDR row second.
            async Task<decimal[]> Used() => (await db.GetAll<BucketAvalableEntity>(b => b.BucketUsageId == usage.BucketUsageId)).Data.OrderBy(b => b.BucketAvalableId).Select(b => b.UsedQty).ToArray();
            var job = fixture.Job<RePriceRavenDb>();

            await job.ReCountUsage(CancellationToken.None, null, at);
            // ReCountUsage without a customer sets Voice to 0 and leaves UDR at 4.
            Assert.Equal([0m, 4m], await Used());
            await job.RePriced(CancellationToken.None, null, at.Year, at.Month, true);
            // With the last argument true, Voice becomes 3, two whole minutes for 90 seconds plus
            // one for 30, and UDR becomes 0.
            Assert.Equal([3m, 0m], await Used());
            await job.RePriced(CancellationToken.None, null, at.Year, at.Month);
            // Without that argument a second run changes neither row.
            Assert.Equal([3m, 0m], await Used());
        }

        [Fact]
        public async Task ResyncOfAPastMonthKeepsToItsCallsAndACancelledRunFails()
        {
            int user = Id(), pool = await Pool(user, false);
            var last = DateTime.Now.AddMonths(-1);
            // The pool's bucket of last month, none of the product's user.
            await fixture.Insert(new BucketUsageEntity { PoolId = pool, UserId = Id(), Year = last.Year, Month = last.Month });
            var calls = new List<BillingCallLocalEntity>();
            // One call last month and one a minute ago; only the first lies in the resynced month.
            foreach (var at in new[] { last, DateTime.Now.AddMinutes(-1) })
                calls.Add(await fixture.Insert(new BillingCallLocalEntity { PoolId = pool, UserId = user, SipUsername = $"{user}", UUID = $"{Guid.NewGuid()}", B_Party_Number = Msisdn(), Duration = 60, StartCall = at }));
            var job = fixture.Job<RePriceRavenDb>();

            await job.ReCountUsage(CancellationToken.None, null, last);
            await job.RePriced(CancellationToken.None, null, last.Year, last.Month, true);
            var prices = new List<double?>();
            foreach (var call in calls)
                prices.Add((await db.Get<BillingCallLocalEntity>(c => c.BillingCallLocalId == call.BillingCallLocalId)).Data.Price);
            Assert.NotNull(prices[0]);
            Assert.Null(prices[1]);

            // The token is cancelled before the call, so the run must throw; ThrowsAnyAsync also
            // accepts derived exceptions.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => job.RePriced(new CancellationToken(true), null, last.Year, last.Month, true));
        }

        [Fact]
        public async Task SetPricePricesTheRecordsOfCustomersWithAnAgreementInThePeriod()
        {
            await Plan();
            // A random day from 1950 in steps of three, so this run's three days stay inside its
            // own slot.
            var day = new DateTime(1950, 1, 1).AddDays(Random.Shared.Next(6000) * 3);
            // Gives each record its own customer, user, service, agreement and SEK account.
            async Task<UserCallRecord> Record(DateTime day, ServiceType type, string prefix, DateTime agreementFrom)
            {
                var customer = await fixture.Insert(new CustomerEntity());
                var user = await fixture.Insert(new UserEntity { CustomerId = customer.CustomerId });
                await fixture.Insert(new ServiceEntity { UserId = user.UserId, Type = type, CountryCode = "46" });
                var product = await fixture.Insert(new AgreementProductEntity());
                // The agreement runs from agreementFrom to two hours into the record's day.
                await fixture.Insert(new AgreementEntity { CustomerId = customer.CustomerId, ServiceType = $"{type}", AgreementProductId = product.AgreementProductId,
                    DateFrom = agreementFrom, DateTo = day.AddHours(2), FromDate = agreementFrom, ToDate = day.AddHours(2) });
                RavenService.StoreEntity(new UserAccount { Id = $"UserAccounts/{user.UserId}", CustomerId = customer.CustomerId, Currency = "SEK" });
                // Created the day after the call.
                var record = new UserCallRecord { StartTime = day.AddHours(1), Created = day.AddHours(25), Direction = CdrCallDirection.Outgoing, UserAccountId = $"UserAccounts/{user.UserId}",
                    PhoneNumberStripped = prefix + Msisdn(), OtherPartyNumberStripped = "+" + Msisdn(), DestinationProviderCountryCode = "46", Duration = 90 };
                RavenService.StoreEntity(record);
                return record;
            }
            // The message's agreement starts at day + 1 h, its own StartTime.
            var sms = await Record(day, ServiceType.SMS, "00", day.AddHours(1));
            // The call's agreement also starts at its own StartTime, one hour into the next day.
            var call = await Record(day.AddDays(1), ServiceType.Voice, "+", day.AddDays(1).AddHours(1));
            // This record's Created time, day + 3 days + 1 hour, falls after the last run's period
            // ends at day + 3.
            var outside = await Record(day.AddDays(2), ServiceType.Voice, "+", day.AddDays(1));
            var job = fixture.Job<RePriceRavenDb>();
            // Three runs of one day each, from day to day + 3.
            for (int i = 0; i < 3; i++)
                await job.SetPrice(new JobCancellationToken(false), NullLogger<RePriceRavenDb>.Instance, null, null, day.AddDays(i), day.AddDays(i + 1));

            UserCallRecord Load(UserCallRecord record) => RavenService.Get<UserCallRecord>(r => r.Id == record.Id);
            // The message is priced at Sms_N 0.5, and its number, stored with a 00 prefix, is
            // expected to start with +46.
            Assert.Equal((0.0, 0.5, "SMS", "SEK", "+46"), (Load(sms).PriceRevenueSession, Load(sms).PriceRevenueOutbound, Load(sms).ClassificationId, Load(sms).PriceCurrency, Load(sms).PhoneNumberStripped[..3]));
            Assert.Equal((0.1, 1.18, "MM", "SEK"), (Load(call).PriceRevenueSession, Load(call).PriceRevenueOutbound, Load(call).ClassificationId, Load(call).PriceCurrency));
            Assert.Null(Load(outside).ClassificationId);
        }
    }
}
