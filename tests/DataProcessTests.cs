/*
 * Integration tests for the data-process jobs, run against the shared worker fixture. Each test
 * inserts rows through the fixture, calls a job method directly, then reads back through
 * UnitiService to check the saved fields and whether schedule rows remain. Some tests also check
 * what fixture.T2 reports as active. The Save jobs receive an AuditInfo built by Audit. A null key
 * there means no primary key is given, so the job either creates a row or finds one by a field
 * such as its number.
 */
using CloudDAL.Adapter54.EntityClasses;
using Lantelin.Cloud.Lib.Job.DataProcess;
using Lantelin.Cloud.Lib.Job.T2Prov.Jobs;
using Lantelin.Cloud.Lib.Job.T2Prov.Services;
using Lantelin.Cloud.Lib.MsSql;
using Lantelin.Cloud.Lib.MsSql.Audit.ShowDiff;

namespace Lantelin.Cloud.Tests
{
    /// <summary>
    /// Tests in the "worker" xUnit collection share one WorkerFixture instance and are not run in
    /// parallel with each other.
    /// </summary>
    [Collection("worker")]
    public class DataProcessTests(WorkerFixture fixture)
    {
        /// <summary>
        /// Every assertion reads through this service rather than through the job under test.
        /// </summary>
        readonly UnitiService db = fixture.Job<UnitiService>();

        /// <summary>
        /// Builds an 11-digit number from "4670" and a random value in 1000000..9999998, since
        /// Next's upper bound is exclusive; for example 46701234567. The randomness makes it
        /// unlikely to collide with rows left by earlier runs.
        /// </summary>
        public static string Msisdn() => "4670" + Random.Shared.Next(1000000, 9999999);

        /// <summary>
        /// A null key gives a null PrimaryKeyValue; any other key is turned into text. Each (Name,
        /// Value) pair becomes an AuditChange with only NewValue set, so Audit(5, ("Enabled",
        /// false)) yields key "5" and one change.
        /// </summary>
        static AuditInfo Audit(object key, params (string Name, object Value)[] changes) =>
            new() { PrimaryKeyValue = key?.ToString(), Changes = changes.Select(c => new AuditChange { Name = c.Name, NewValue = c.Value }).ToList() };

        /// <summary>
        /// Inserts a schedule row naming entity type T and the key, and returns its id so the test
        /// can later check that the Save removed it.
        /// </summary>
        async Task<int> ScheduledFor<T>(int key) => (await fixture.Insert(new ScheduleJobEntity { EntityName = typeof(T).Name, PrimaryKey = key.ToString(), JobId = "7" })).ScheduleJobId;

        /// <summary>
        /// Passes only when no schedule row with this id is left.
        /// </summary>
        async Task AssertUnscheduled(int scheduleJobId) => Assert.False((await db.Any<ScheduleJobEntity>(_ => _.ScheduleJobId == scheduleJobId)).Data);

        [Fact]
        public async Task SaveByKeyAndNew()
        {
            var customer = await fixture.Insert(new CustomerEntity { DomainName = "a.example" });
            int job = await ScheduledFor<CustomerEntity>(customer.CustomerId);
            // Saving by key changes only the listed field and stamps ChangeBy with the user name
            // passed to Save.
            await fixture.Job<Customer>().Save(Audit(customer.CustomerId, ("DomainName", "b.example")), "tester");
            var saved = (await db.Get<CustomerEntity>(_ => _.CustomerId == customer.CustomerId)).Data;
            Assert.Equal(("b.example", "tester"), (saved.DomainName, saved.ChangeBy));
            await AssertUnscheduled(job);

            // Extension, Enabled and AllowPurchase are set here so the Save below has a value to
            // change on each of them.
            var user = await fixture.Insert(new UserEntity { CustomerId = customer.CustomerId, Extension = "100", Enabled = true, AllowPurchase = true });
            job = await ScheduledFor<UserEntity>(user.UserId);
            // A null value in a change must store null, and CustomerId, which is not in the change
            // set, must stay as it was.
            await fixture.Job<User>().Save(Audit(user.UserId, ("Enabled", false), ("Extension", "200"), ("AllowPurchase", null)), "tester");
            var savedUser = (await db.Get<UserEntity>(_ => _.UserId == user.UserId)).Data;
            Assert.Equal((false, "200", customer.CustomerId, (bool?)null), (savedUser.Enabled, savedUser.Extension, savedUser.CustomerId, savedUser.AllowPurchase));
            await AssertUnscheduled(job);

            string incoming = Msisdn();
            // With no key, saving creates a new inbound rule, which is then looked up by its
            // IncomingNumber.
            await fixture.Job<InboundRule>().Save(Audit(null, ("IncomingNumber", incoming), ("CustomerId", customer.CustomerId)), "tester");
            var rule = (await db.Get<InboundRuleEntity>(_ => _.IncomingNumber == incoming)).Data;
            Assert.Equal(customer.CustomerId, rule.CustomerId);
            job = await ScheduledFor<InboundRuleEntity>(rule.InboundRuleId);
            await fixture.Job<InboundRule>().Save(Audit(rule.InboundRuleId, ("Number", "4681234567"), ("CustomerId", "")), "tester");
            var savedRule = (await db.Get<InboundRuleEntity>(_ => _.InboundRuleId == rule.InboundRuleId)).Data;
            Assert.Equal(("4681234567", (int?)null), (savedRule.Number, savedRule.CustomerId));
            await AssertUnscheduled(job);
        }

        [Fact]
        public async Task AnrAndNumberFoundByTheirNumber()
        {
            string anr = Msisdn();
            // Two keyless saves with the same Anr must end in one row that carries the second
            // save's CustomerId (42). This shows the second save found the row by its number
            // instead of inserting another.
            await fixture.Job<ANr>().Save(Audit(null, ("Anr", anr), ("FromDate", DateTime.Now)), "tester");
            await fixture.Job<ANr>().Save(Audit(null, ("Anr", anr), ("CustomerId", 42)), "tester");
            Assert.Equal(42, Assert.Single((await db.GetAll<AnrEntity>(_ => _.Anr == anr)).Data).CustomerId);

            var number = await fixture.Insert(new NumberEntity { Anr = Msisdn() });
            // The number row already exists, so this keyless save must find it by Anr and update
            // AssignedToCustomerId rather than add a row.
            await fixture.Job<Number>().Save(Audit(null, ("Anr", number.Anr), ("AssignedToCustomerId", 42)), "tester");
            Assert.Equal(42, Assert.Single((await db.GetAll<NumberEntity>(_ => _.Anr == number.Anr)).Data).AssignedToCustomerId);

            string other = Msisdn();
            int job = await ScheduledFor<NumberEntity>(number.NumberId);
            // When a key is given, the row is found by key, so its Anr can be changed to a
            // different number.
            await fixture.Job<Number>().Save(Audit(number.NumberId, ("Anr", other)), "tester");
            Assert.Equal(other, (await db.Get<NumberEntity>(_ => _.NumberId == number.NumberId)).Data.Anr);
            await AssertUnscheduled(job);
        }

        [Fact]
        public async Task CleanRemovesOldRecordsOnly()
        {
            // Each pair places one row well past and one row short of an age limit: diversions 20
            // days against 1 day old, CDRs 13 against 11 months, call history 25 against 23
            // months. Clean must delete only the older row of each pair.
            var oldDiversion = await fixture.Insert(new DiversionEntity { Recurrence = false, DateTimeTo = DateTime.Now.AddDays(-20) });
            var diversion = await fixture.Insert(new DiversionEntity { Recurrence = false, DateTimeTo = DateTime.Now.AddDays(-1) });
            var oldCdr = await fixture.Insert(new CoreCdrEntity { CdrCallId = "old", Created = DateTime.Now.AddMonths(-13) });
            var cdr = await fixture.Insert(new CoreCdrEntity { CdrCallId = "new", Created = DateTime.Now.AddMonths(-11) });
            var oldCall = await fixture.Insert(new CallHistoryEntity { StartStamp = DateTime.Now.AddMonths(-25) });
            var call = await fixture.Insert(new CallHistoryEntity { StartStamp = DateTime.Now.AddMonths(-23) });

            await fixture.Job<RecordClean>().Clean(CancellationToken.None);

            Assert.False((await db.Any<DiversionEntity>(_ => _.DiversionId == oldDiversion.DiversionId)).Data);
            Assert.True((await db.Any<DiversionEntity>(_ => _.DiversionId == diversion.DiversionId)).Data);
            Assert.False((await db.Any<CoreCdrEntity>(_ => _.CoreCdrId == oldCdr.CoreCdrId)).Data);
            Assert.True((await db.Any<CoreCdrEntity>(_ => _.CoreCdrId == cdr.CoreCdrId)).Data);
            Assert.False((await db.Any<CallHistoryEntity>(_ => _.CallHistoryId == oldCall.CallHistoryId)).Data);
            Assert.True((await db.Any<CallHistoryEntity>(_ => _.CallHistoryId == call.CallHistoryId)).Data);
        }

        [Fact]
        public async Task BlockAndUnblockCustomer()
        {
            var customer = await fixture.Insert(new CustomerEntity { DomainName = "block.example" });
            var user = await fixture.Insert(new UserEntity { CustomerId = customer.CustomerId, Enabled = true });
            // Two services for the same user, each started a day ago, so Block and UnBlock have
            // more than one MSISDN to act on.
            var services = new[] { Msisdn(), Msisdn() }.Select(m => new ServiceEntity { UserId = user.UserId, Msisdn = m, Imsi = "2400" + m, FromDate = DateTime.Now.AddDays(-1) }).ToList();
            foreach (var service in services)
                await fixture.Insert(service);
            // True only when every service's MSISDN reports MobileService active in fixture.T2.
            bool Active() => services.All(s => fixture.T2.IsActive(s.Msisdn, "MobileService"));

            // The customer is unblocked first so the test starts from a known active state; each
            // job call is followed by fixture.Drain() before anything is checked.
            await fixture.Job<Customer>().UnBlock(customer.CustomerId);
            await fixture.Drain();
            Assert.True(Active());

            await fixture.Job<Customer>().Block(customer.CustomerId, "unpaid");
            await fixture.Drain();
            // Block stores the given reason on the customer, and afterwards no service may report
            // MobileService active.
            Assert.Equal("unpaid", (await db.Get<CustomerEntity>(_ => _.CustomerId == customer.CustomerId)).Data.BlockedReason);
            Assert.True(services.All(s => !fixture.T2.IsActive(s.Msisdn, "MobileService")));

            await fixture.Job<Customer>().UnBlock(customer.CustomerId);
            await fixture.Drain();
            Assert.True(Active());
            // Unblocking must reactivate every service and clear BlockedDate.
            Assert.Null((await db.Get<CustomerEntity>(_ => _.CustomerId == customer.CustomerId)).Data.BlockedDate);
        }

        [Fact]
        public async Task SetLteChangesTheProfile()
        {
            var service = await fixture.Insert(new ServiceEntity { Msisdn = Msisdn(), Imsi = "240071112223334", FromDate = DateTime.Now });

            // A service with an IMSI must get LTE active in T2 and its DataLimitedProfile set to
            // the template's name.
            await fixture.Job<Provisioning>().SetLTE(service.ServiceId, LTEService.TemplateType.BlockedTo64K);

            Assert.True(fixture.T2.IsActive(service.Msisdn, "LTE"));
            Assert.Equal("BlockedTo64K", (await db.Get<ServiceEntity>(_ => _.ServiceId == service.ServiceId)).Data.DataLimitedProfile);

            // This service has no Imsi and starts with FullSpeed; SetLTE must leave that profile
            // unchanged.
            var refused = await fixture.Insert(new ServiceEntity { Msisdn = Msisdn(), FromDate = DateTime.Now, DataLimitedProfile = "FullSpeed" });
            await fixture.Job<Provisioning>().SetLTE(refused.ServiceId, LTEService.TemplateType.BlockedTo64K);
            Assert.Equal("FullSpeed", (await db.Get<ServiceEntity>(_ => _.ServiceId == refused.ServiceId)).Data.DataLimitedProfile);
        }
    }
}
