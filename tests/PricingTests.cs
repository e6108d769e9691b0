/*
 * Checks PriceCalculator's call, message and roaming prices, and the RePrice job's repricing and
 * bucket counting, against rows each test inserts through the shared worker fixture. Random ids
 * and numbers keep each test's rows apart from those of other runs in the same database. Price
 * plan 1 is shared by all tests, so Plan rewrites its message prices and mobile price list before
 * each test uses it. The per-minute expectations charge the 90-second calls as two whole minutes,
 * so a listed fee of 2 is expected as 4.0.
 */
using CloudDAL.Adapter54.EntityClasses;
using Hangfire;
using Lantelin.Cloud.Core.Types;
using Lantelin.Cloud.Lib.Database.Model.CDR;
using Lantelin.Cloud.Lib.Database.RavenDb;
using Lantelin.Cloud.Lib.Job.Billing;
using Lantelin.Cloud.Lib.MsSql;
using Microsoft.Extensions.Logging.Abstractions;
using PhoneNumbers;

namespace Lantelin.Cloud.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection share one WorkerFixture and do not run in parallel with
    /// each other.
    /// </summary>
    [Collection("worker")]
    public class PricingTests
    {
        readonly WorkerFixture fixture;
        readonly UnitiService db;

        public PricingTests(WorkerFixture fixture)
        {
            this.fixture = fixture;
            // One UnitiService from the fixture serves every read, save and delete of database
            // entities in these tests.
            db = fixture.Job<UnitiService>();
        }

        /// <summary>
        /// Picks from 1,000,000 up to 999,999,999, which makes a clash with rows of earlier runs
        /// unlikely.
        /// </summary>
        static int Id() => Random.Shared.Next(1_000_000, 1_000_000_000);

        /// <summary>
        /// The prefix plus seven random digits, e.g. "4670" + "1234567" gives "46701234567".
        /// </summary>
        static string Number(string prefix) => prefix + Random.Shared.Next(1000000, 9999999);

        /// <summary>
        /// The added "+" makes libphonenumber read the digits as an international number, so the
        /// leading digits are taken as the country code.
        /// </summary>
        static PhoneNumber Phone(string number) => PhoneNumberUtil.GetInstance().Parse("+" + number, "SE");

        /// <summary>
        /// Maps a number prefix to a destination; with no zone the code's zone id stays null.
        /// </summary>
        async Task Code(string code, string destination, BillingTrafficZoneEntity zone = null) =>
            await fixture.Insert(new TrafficDestinationCodeEntity { Code = code, Destination = destination, BillingTrafficZoneId = zone?.BillingTrafficZoneId });

        // Price plan 1 (the one PriceCalculator reads) gets message prices and a mobile price list whose main list holds one destination group.
        async Task<string> Plan()
        {
            var main = await fixture.Insert(new BillingPricelistEntity());
            // The destination group is stored on the main list, and the plan points at this list
            // instead, so a price is only found by following MainPricelistId.
            var list = await fixture.Insert(new BillingPricelistEntity { MainPricelistId = main.PricelistId });
            var group = "G" + Id();
            await fixture.Insert(new BillingPriceListDestinationEntity { BillingPriceListId = main.PricelistId, ProductCode = "MM", DestinationGroup = group, StartFee = 0.3m, Fee = 0.7m });
            // Data is null when plan 1 does not exist yet, and a new plan is saved instead.
            var plan = (await db.Get<PricePlanEntity>(p => p.Id == 1)).Data ?? new PricePlanEntity();
            (plan.MobilePricelistId, plan.Sms_N, plan.Sms_I, plan.Mms) = (list.PricelistId, 0.5m, 1.5m, 2m);
            await db.Save(plan);
            // The group is returned so a test can code a number into it.
            return group;
        }

        [Fact]
        public async Task HomeCallPrices()
        {
            var planGroup = await Plan();
            int customer = Id(), withFee = Id();
            // from, own and chained share the 4670 prefix, abroad is coded as Norway below, and
            // unknown gets no destination code at all.
            string from = Number("4670"), own = Number("4670"), chained = Number("4670"), abroad = Number("479"), unknown = Number("4676");
            await Code(own, "D" + own);
            // A price only this customer gets for the own number's group: start 1 and 2 per
            // minute, expected as 2 × 2 = 4.0 for 90 seconds.
            await fixture.Insert(new BillingPriceListDestinationEntity { CustomerId = customer, ProductCode = "MM", DestinationGroup = "D" + own, StartFee = 1, Fee = 2, Description = "Own" });
            // This number reaches the plan's group through the main list: start 0.3 and 2 × 0.7 =
            // 1.4.
            await Code(chained, planGroup);
            var zone = await fixture.Insert(new BillingTrafficZoneEntity { Name = "Z" + abroad, StartFee = 0.2m, Fee = 3, FeeWithAgreement = 1 });
            await Code(abroad, "Norway", zone);
            // With this agreement the zone's FeeWithAgreement of 1 applies, expected as 2 × 1 =
            // 2.0; without it the customer pays 2 × 3 = 6.0.
            var agreement = await fixture.Insert(new AgreementEntity { CustomerId = withFee, AgreementProductId = 19, ServiceType = "Voice", FromDate = DateTime.Now.AddDays(-1) });
            var calc = new PriceCalculator(db, NullLogger.Instance);
            // Every price is asked for a 90-second call from the same caller.
            Task<PriceCalculator.Debit> Price(string to, int customer, double cost = 0) => calc.GetPrice(Phone(from), Phone(to), 90, cost, customer);

            var debit = await Price(own, customer);
            Assert.Equal((1.0, 4.0, "MM", "Own", true), (debit.StartFee, debit.Fee, debit.Product, debit.Destination, debit.NationalCall));
            debit = await Price(chained, customer);
            Assert.Equal((0.3, 1.4, planGroup), (debit.StartFee, debit.Fee, debit.Destination));
            debit = await Price(abroad, customer);
            // Abroad the product is IM, the destination is the zone's name and the specification
            // is the code's destination.
            Assert.Equal((0.2, 6.0, "IM", zone.Name, "Norway", false), (debit.StartFee, debit.Fee, debit.Product, debit.Destination, debit.DestinationSpecification, debit.NationalCall));
            Assert.Equal(2.0, (await Price(abroad, withFee)).Fee);
            await db.Delete(agreement);

            // A number with no code falls back to the default national mobile group; its fee
            // depends on the passed cost, so two costs are checked, the second to six decimals.
            debit = await Price(unknown, customer, 0.5);
            Assert.Equal((0.1, 1.18, "MM : Nationellt Mobilsamtal"), (debit.StartFee, debit.Fee, debit.Destination));
            Assert.Equal(5.5, (await Price(unknown, customer, 5)).Fee, 6);
        }

        [Fact]
        public async Task MessagePrices()
        {
            await Plan();
            string country = "C" + Id(), region = "R" + Id();
            await fixture.Insert(new BillingRpsCountryPriceEntity { Country = country, PriceType = (int)RPSPriceType.SmsFee, Value = 0.8m });
            await fixture.Insert(new BillingRpsZonesPriceEntity { Region = region, PriceType = (int)RPSPriceType.SmsFee, Value = 0.6m });
            var calc = new PriceCalculator(db, NullLogger.Instance);
            PhoneNumber from = Phone(Number("4670")), home = Phone(Number("4670")), abroad = Phone(Number("479"));

            // 200 characters are charged as two home messages: 2 × Sms_N 0.5 = 1.0.
            var debit = await calc.GetsmsPrice(from, home, 200, 0);
            Assert.Equal((1.0, "SMS"), (debit.Fee, debit.Product));
            // 100 characters abroad are one message at Sms_I: 1.5.
            debit = await calc.GetsmsPrice(from, abroad, 100, 0);
            Assert.Equal((1.5, "SMSI"), (debit.Fee, debit.Product));
            debit = await calc.GetmmsPrice(from, abroad, 1, 0);
            // An MMS costs the plan's 2 to home and abroad numbers alike.
            Assert.Equal((2.0, 2.0, "MMS"), ((await calc.GetmmsPrice(from, home, 1, 0)).Fee, debit.Fee, debit.Product));

            // 170 characters, so two parts are charged per message.
            BillingSmsEntity Roaming(string country, string region) => new() { SubRecordType = "SMO", RoamingCountry = country, RoamingRegion = region, MessageLength = 170, Cost = 0.1 };
            // 2 × the country's 0.8 = 1.6, with the region as destination and the country as
            // specification.
            debit = await calc.GetsmsRoamingPrice(from, home, Roaming(country, region));
            Assert.Equal((1.6, "SMSRoam", region, country), (debit.Fee, debit.Product, debit.Destination, debit.DestinationSpecification));
            // This country has no price; the expected 1.2 is 2 × the region's 0.6.
            debit = await calc.GetsmsRoamingPrice(from, abroad, Roaming("C" + Id(), region));
            Assert.Equal((1.2, "SMSRoamIn"), (debit.Fee, debit.Product));
            // With neither a country nor a region price the fee is 0.
            Assert.Equal(0, (await calc.GetsmsRoamingPrice(from, home, Roaming("C" + Id(), "R" + Id()))).Fee);
        }

        [Fact]
        public async Task RoamingCallPrices()
        {
            await Plan();
            string country = "C" + Id(), from = Number("4670"), nordic = Number("479"), other = Number("4930");
            // Five per-country roaming rates, each used by one of the cases below.
            foreach (var (type, value) in new[] { (RPSPriceType.Duration, 0.4m), (RPSPriceType.SweDuration, 0.5m), (RPSPriceType.OutStart, 0.25m), (RPSPriceType.INStart, 0.75m), (RPSPriceType.INDuration, 2m) })
                await fixture.Insert(new BillingRpsCountryPriceEntity { Country = country, PriceType = (int)type, Value = value });
            // The full Norwegian number lies in the Norden zone: start 0.1 and 0.9 per minute.
            await Code(nordic, "Norway", await fixture.Insert(new BillingTrafficZoneEntity { Name = "Norden", StartFee = 0.1m, Fee = 0.9m, FeeWithAgreement = 0.9m }));
            // A shorter Nordic code under the longer one of another zone: the longer one decides.
            await Code(other[..5], "Norway", await fixture.Insert(new BillingTrafficZoneEntity { Name = "Norden" }));
            await Code(other, "Germany", await fixture.Insert(new BillingTrafficZoneEntity { Name = "World" }));
            var calc = new PriceCalculator(db, NullLogger.Instance);
            // Each call gets a fresh random customer id, roams in the same country and lasts 90
            // seconds.
            Task<PriceCalculator.Debit> Price(string subType, string to) => calc.GetRoamingPrice(Phone(from), Phone(to),
                new BillingCallEntity { RoamingSubType = subType, B_Party_Number = to, RoamingCountry = country, RoamingRegion = "EU/EES", Duration = 90, CustomerId = Id() });

            // An incoming call: no start fee and 2 × Duration 0.4 = 0.8.
            var debit = await Price("MTC", from);
            Assert.Equal((0.0, 0.8, "MOBR", "EU/EES", country), (debit.StartFee, debit.Fee, debit.Product, debit.Destination, debit.DestinationSpecification));
            // A call home: OutStart 0.25 and 2 × SweDuration 0.5 = 1.0.
            debit = await Price("MOC", Number("4670"));
            Assert.Equal((0.25, 1.0, "MOBR", true), (debit.StartFee, debit.Fee, debit.Product, debit.NationalCall));
            // The Norden zone's prices apply: start 0.1 and 2 × 0.9 = 1.8.
            debit = await Price("MOC", nordic);
            Assert.Equal((0.1, 1.8, "MOBRIN"), (debit.StartFee, debit.Fee, debit.Product));
            // Matched by its full code in the World zone: INStart 0.75 and 2 × INDuration 2 = 4.0.
            debit = await Price("MOC", other);
            Assert.Equal((0.75, 4.0, "MOBRIN", false), (debit.StartFee, debit.Fee, debit.Product, debit.NationalCall));
            // The same call through the BillingCall model, with no customer id, must give the same
            // price.
            debit = await calc.GetRoamingPrice(Phone(from), Phone(other), new BillingCall { RoamingSubType = "MOC", B_Party_Number = other, RoamingCountry = country, RoamingRegion = "EU/EES", Duration = 90 });
            Assert.Equal((0.75, 4.0), (debit.StartFee, debit.Fee));
        }

        [Fact]
        public async Task RePricedMonthThenBucketUsage()
        {
            await Plan();
            int customer = Id(), user = Id(), bucket = Id(), cdr = Id();
            string from = Number("4670"), to = Number("4670"), mex = Number("4670");
            await Code(to, "D" + to);
            await fixture.Insert(new BillingPriceListDestinationEntity { CustomerId = customer, ProductCode = "MM", DestinationGroup = "D" + to, StartFee = 0.5m, Fee = 1 });
            var product = await fixture.Insert(new AgreementProductEntity { BucketId = bucket });
            // The agreement links the bucket to the user and starts two months back, so it covers
            // today.
            await fixture.Insert(new AgreementEntity { CustomerId = customer, UserId = user, AgreementProductId = product.AgreementProductId, ServiceType = "MobileVoice", FromDate = DateTime.Now.AddMonths(-2) });
            foreach (var (type, max) in new[] { ("Vol", 3m), ("HostedVoice", 10m), ("SMS", 2m) })
                await fixture.Insert(new BucketItemEntity { BucketId = bucket, ItemType = type, MaxVolym = max });
            // mex is a number of the user's own service.
            await fixture.Insert(new ServiceEntity { UserId = user, Msisdn = mex, FromDate = DateTime.Now.AddMonths(-2) });
            // Starting at 01:00 keeps every call and message, the last at 03:00, on the same day
            // and month.
            var start = DateTime.Today.AddHours(1);
            List<BillingCallEntity> calls = [];
            foreach (var (b, minutes, seconds) in new[] { (to, 0, 60), (to, 0, 30), (to, 60, 120), (mex, 120, 60) })
                calls.Add(await fixture.Insert(new BillingCallEntity { CoreCdrId = cdr + calls.Count, SubRecordType = "MOC", A_Party_Number = from, B_Party_Number = b,
                    StartCall = start.AddMinutes(minutes), Duration = seconds, Cost = 0.05, CustomerId = customer, UserId = user, Count = 1 }));
            for (int i = 4; i < 6; i++)
                await fixture.Insert(new BillingSmsEntity { CoreCdrId = cdr + i, Type = "SMS", SrcNumber = from, DstNumber = to, CallDate = start.AddMinutes(i), MessageLength = 100, Cost = 0.1, CustomerId = customer, UserId = user });

            BackgroundJob.Enqueue<RePrice>(r => r.RePriced(CancellationToken.None));
            await fixture.Drain();

            var traffic = (await db.GetAll<BillingTrafficEntity>(t => t.CustomerId == customer)).Data;
            // Six records give five rows, since the first two calls share one row.
            Assert.Equal(5, traffic.Count);
            // The merged row joins both ids with the MOC prefix; 60 + 30 = 90 seconds are taken
            // from the bucket.
            var row = Assert.Single(traffic, t => t.CoreCdrId == $"MOC{cdr},MOC{cdr + 1}");
            Assert.Equal((true, 0.0, (int?)90, "MM"), (row.PriceIncludedInPackage, row.Price, row.Duration, row.Product));
            row = Assert.Single(traffic, t => t.CoreCdrId == $"MOC{cdr + 2}");
            // 120 seconds at start 0.5 and 1 per minute: 0.5 + 2 × 1 = 2.5, with 25% VAT of 0.625.
            Assert.Equal((false, 2.5, (double?)0.625, (double?)25, "MM", (short)26), (row.PriceIncludedInPackage, row.Price, row.Vat, row.VatRate, row.Product, row.ProductId));
            row = Assert.Single(traffic, t => t.CoreCdrId == $"MOC{cdr + 3}");
            // A call to the user's own service number is MEX and free.
            Assert.Equal((false, 0.0, "MEX", (short)30), (row.PriceIncludedInPackage, row.Price, row.Product, row.ProductId));
            // Message rows carry the bare id without a prefix.
            row = Assert.Single(traffic, t => t.CoreCdrId == $"{cdr + 4}");
            Assert.Equal((true, 0.0, (short)17), (row.PriceIncludedInPackage, row.Price, row.ProductId));
            row = Assert.Single(traffic, t => t.CoreCdrId == $"{cdr + 5}");
            Assert.Equal((false, 0.5, (double?)0.125, "SMS"), (row.PriceIncludedInPackage, row.Price, row.Vat, row.Product));
            foreach (var call in calls)
                Assert.NotNull((await db.Get<BillingCallEntity>(c => c.BillingCallId == call.BillingCallId)).Data.IsPriced);

            // Reads the user's bucket usage from RavenDB and picks the bucket of start's month.
            BucketAvalable Month() => RavenService.Get<BucketUsage>(u => u.UserId == user).BucketAvalables.Single(b => b.IsDataFromMonth(start));
            // Running RePriced again must not count the same calls twice, so the used minutes stay
            // at 2.
            for (int run = 0; run < 2; run++)
            {
                BackgroundJob.Enqueue<RePrice>(r => r.RePriced(CancellationToken.None));
                await fixture.Drain();
                Assert.Equal(2, Month().UsedCallMinutes);
            }

            BackgroundJob.Enqueue<RePrice>(r => r.ReCountUsage(CancellationToken.None, customer, start));
            await fixture.Drain();
            var month = Month();
            // The expected 10 minutes and 2 messages match the HostedVoice and SMS bucket items;
            // the Vol item's 3 is not the minute limit.
            Assert.Equal((10, 2, 2, 1), (month.MaxCallMinutes, month.MaxSMS, month.UsedCallMinutes, month.UsedSMS));
        }
    }
}
