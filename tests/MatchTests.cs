/*
 * Integration tests for MatchAnr. Match serializes a CDR object to JSON in a new CoreCdrEntity
 * row, runs MatchAnr.Match on it and re-reads the row. The tests then check the row's Status and
 * ErrText and the customer and user on the billing call, SMS or data row built from it. A-party
 * numbers are matched through a service MSISDN, a roaming IMSI, an ANR, an assigned number or an
 * inbound rule. An unmatched CDR is marked NA, and ReMatch settles it once an ANR exists.
 */
using System.Text.Json;
using CloudDAL.Adapter54.EntityClasses;
using Lantelin.Cloud.Lib.Job.Billing;
using Lantelin.Cloud.Lib.Job.CDR.EntityClass;
using Lantelin.Cloud.Lib.MsSql;

namespace Lantelin.Cloud.Tests
{
    [Collection("worker")]
    public class MatchTests(WorkerFixture fixture)
    {
        readonly UnitiService db = fixture.Job<UnitiService>();
        /// <summary>
        /// Today's date as yyyyMMdd, so every CDR falls on today and inside the month-old FromDate
        /// of the services and ANRs created here.
        /// </summary>
        readonly string date = DateTime.Now.ToString("yyyyMMdd");

        async Task<UserEntity> User(string extension = null) =>
            await fixture.Insert(new UserEntity { CustomerId = (await fixture.Insert(new CustomerEntity { DomainName = "match.example" })).CustomerId, Extension = extension, Enabled = true });

        // Matches a new CoreCdr row holding the CDR and returns the row as it is then.
        async Task<CoreCdrEntity> Match(string type, object cdr, string subType = null)
        {
            // A fresh CdrCallId per row keeps each CDR distinct.
            var core = await fixture.Insert(new CoreCdrEntity { RecordType = type, SubRecordType = subType, Cdr = JsonSerializer.Serialize(cdr), CdrCallId = Guid.NewGuid().ToString(), Created = DateTime.Now });
            await fixture.Job<MatchAnr>().Match(core.CoreCdrId);
            return (await db.Get<CoreCdrEntity>(_ => _.CoreCdrId == core.CoreCdrId)).Data;
        }

        // An MSC call from the number, matched: the CoreCdr row and the call made from it.
        async Task<(CoreCdrEntity Cdr, BillingCallEntity Call)> Call(string number)
        {
            // A 60-second mobile-originated call with the given A-party; the billing call is found
            // by the CoreCdr id.
            var cdr = await Match("MSC", new MscEntity { SUB_RECORD_TYPE = "MOC", A_PARTY_NUMBER_NORM = number, B_PARTY_NUMBER_NORM = "46701234567", CALL_DATE = date, CALL_TIME = "000001", CALL_DURATION_SEC = "60", CHARGE_EXCL_VAT = "0" });
            return (cdr, (await db.Get<BillingCallEntity>(_ => _.CoreCdrId == cdr.CoreCdrId)).Data);
        }

        async Task<ServiceEntity> Service(UserEntity user) => await fixture.Insert(new ServiceEntity { UserId = user.UserId, Msisdn = DataProcessTests.Msisdn(),
            Imsi = "24007" + Random.Shared.Next(100000000, 999999999), FromDate = DateTime.Now.AddMonths(-1) });

        [Fact]
        public async Task CdrsGetCustomerAndUserFromWhatTheirNumberMatches()
        {
            var user = await User();
            var service = await Service(user);
            var (cdr, call) = await Call(service.Msisdn);
            // A match through a service gives both customer and user, and ErrText is left empty.
            Assert.Equal(("Matched", "", user.CustomerId, user.UserId), (cdr.Status, cdr.ErrText, call.CustomerId, (int?)call.UserId));

            var roamed = await Match("TAPIN", new TapinEntity { SUB_RECORD_TYPE = "MOC", A_PARTY_NUMBER_NORM = service.Msisdn, A_PARTY_IMSI = service.Imsi, B_PARTY_NUMBER_NORM = "46701234567",
                CALL_DATE = date, CALL_TIME = "000001", CALL_DURATION_SEC = "60", CHARGE_EXCL_VAT = "0" }, "MOC");
            // The roaming record carries the service's IMSI and is still matched to the same user.
            Assert.Equal(("Matched", user.UserId), (roamed.Status, (int?)(await db.Get<BillingCallEntity>(_ => _.CoreCdrId == roamed.CoreCdrId)).Data?.UserId));

            var anr = await fixture.Insert(new AnrEntity { Anr = DataProcessTests.Msisdn(), FromDate = DateTime.Now.AddMonths(-1), CustomerId = user.CustomerId });
            var smsCdr = await Match("SMSC", new SmscEntity { SUB_RECORD_TYPE = "SMO", A_PARTY_NUMBER_NORM = anr.Anr, B_PARTY_NUMBER_NORM = "46701234567", CALL_DATE = date, CALL_TIME = "000001",
                CALL_DATE_FINAL = date, CALL_TIME_FINAL = "000002", SMSC_SMS_MESSAGE_LENGTH = "10", CHARGE_EXCL_VAT = "0", NODE_ID = "SMSC1" });
            var sms = (await db.Get<BillingSmsEntity>(_ => _.CoreCdrId == smsCdr.CoreCdrId)).Data;
            // A match through an ANR gives only the customer; UserId stays null.
            Assert.Equal(("Matched", anr.CustomerId, null), (smsCdr.Status, sms.CustomerId, sms.UserId));

            var number = await fixture.Insert(new NumberEntity { Anr = DataProcessTests.Msisdn(), AssignedToCustomerId = user.CustomerId });
            (cdr, call) = await Call(number.Anr);
            // A number assigned to a customer also gives only the customer, with no user.
            Assert.Equal(("Matched", user.CustomerId, null), (cdr.Status, call.CustomerId, call.UserId));

            var agent = await User("123");
            string fixedNumber = "468" + Random.Shared.Next(1000000, 9999999);
            // For example, 4681234567 gives IncomingNumber 081234567. The rule routes to extension
            // 123, which is the agent's, so the call is expected to get the agent's customer and
            // user.
            await fixture.Insert(new InboundRuleEntity { IncomingNumber = "0" + fixedNumber[2..], Transfertype = "extension", CustomerId = agent.CustomerId, Number = "{\"Transfertype\":\"extension\",\"Number\":\"123\"}" });
            (cdr, call) = await Call(fixedNumber);
            Assert.Equal(("Matched", agent.CustomerId, agent.UserId), (cdr.Status, call.CustomerId, (int?)call.UserId));

            string unknown = DataProcessTests.Msisdn();
            (cdr, call) = await Call(unknown);
            // With no match the CDR is marked NA with the number in ErrText, yet a call row still
            // exists, with no customer.
            Assert.Equal(("NA", $"A-party not found ({unknown})", null), (cdr.Status, cdr.ErrText, call.CustomerId));
            await fixture.Insert(new AnrEntity { Anr = unknown, FromDate = DateTime.Now.AddMonths(-1), CustomerId = user.CustomerId });
            // Once an ANR for the number exists, ReMatch must move the same CDR to Matched.
            await fixture.Job<MatchAnr>().ReMatch(CancellationToken.None);
            Assert.Equal("Matched", (await db.Get<CoreCdrEntity>(_ => _.CoreCdrId == cdr.CoreCdrId)).Data.Status);
        }

        [Fact]
        public async Task MatchedDataRecalculatesTheUsage()
        {
            var user = await User();
            var service = await Service(user);
            var cdr = await Match("GGSN", new GgsnEntity { SUB_RECORD_TYPE = "EPDP", NODE_ID = "GGSN1", A_PARTY_NUMBER_NORM = service.Msisdn, A_PARTY_IMSI = service.Imsi, CHARGE_EXCL_VAT = "0",
                GPRS_SERVICE_CONTAINER = new() { PACKAGE_VOLUME_UPLINK = $"{3 * 1024 * 1024}", PACKAGE_VOLUME_DOWNLINK = $"{10 * 1024 * 1024}", PACKAGE_FIRST_USAGE = date + "000001", PACKAGE_DURATION = "60" } });
            var data = (await db.Get<BillingDataEntity>(_ => _.CoreCdrId == cdr.CoreCdrId)).Data;
            Assert.Equal(("Matched", user.CustomerId, user.UserId), (cdr.Status, data.CustomerId, (int?)data.UserId));
            Assert.Equal(13m, (await db.Get<ServiceUsageEntity>(_ => _.ServiceId == service.ServiceId && _.Year == DateTime.Now.Year && _.Month == DateTime.Now.Month)).Data.MegabytesUsage);
        }
    }
}
