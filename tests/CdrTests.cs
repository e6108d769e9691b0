/*
 * Tests of CDR intake. A text line of each record kind goes through Function.LineToDB, and the
 * tests read back the CoreCdr row, its single billing row in one of four tables, the RavenDB
 * documents and the scheduled Match job, then check that the same line is refused a second time.
 * GgsnLine and Line<T> build the input lines, Core and Billing fetch the results, and In runs the
 * whole check for one line. ReProcess is tested on pairs of CoreCdr rows sharing one call id.
 * GgsnLineWithServiceContainer checks how a GGSN line's semicolon-separated service container is
 * parsed.
 */
using System.Reflection;
using System.Text.Json;
using CloudDAL.Adapter54.EntityClasses;
using Hangfire;
using Lantelin.Cloud.Core.Results;
using Lantelin.Cloud.Lib.Database.Model.CDR;
using Lantelin.Cloud.Lib.Database.RavenDb;
using Lantelin.Cloud.Lib.Job.CDR;
using Lantelin.Cloud.Lib.Job.CDR.EntityClass;
using Lantelin.Cloud.Lib.MsSql;
using static Lantelin.Cloud.Lib.Job.CDR.Function;

namespace Lantelin.Cloud.Tests
{
    [Collection("worker")]
    public class CdrTests(WorkerFixture fixture)
    {
        readonly UnitiService db = fixture.Job<UnitiService>();

        /// <summary>
        /// The call id is the seventh field. The service container "…;42;1024000;2048000;600;7"
        /// must parse to classification 42, downlink 2048000 and service id 7. The total volume is
        /// 3072000 and the last field, 25, is the VAT rate.
        /// </summary>
        public static string GgsnLine(string callId) => string.Join('|',
            "GGSN", "GPRS", "ERIC", "GGSN01", "R8", "1001", callId, "F", "0", "240071234567890", "240071234567890", "46701234567", "3520990000000", "240", "07",
            "240", "07", "0001", "1234", "0000", "5678", "T2SE", "T2", DateTime.Now.ToString("yyyyMMdd"), DateTime.Now.ToString("HHmmss"),
            "2048000", "1024000", "3072000", "600", "10.0.0.1", "GGSN-A", "SGSN-B", "internet", "0800",
            $"{DateTime.Now:yyyyMMddHHmmss};42;1024000;2048000;600;7", "12.50", "10.00", "2.50", "SEK", "25");

        // A line of the record class T: each field at its RecordDetails index, today's date and noon in the date and time fields, "0" in the rest.
        static string Line<T>(char separator, params (string Field, string Value)[] values)
        {
            // Fieldindex is 1-based. Every public property of T must carry RecordDetails, or
            // GetCustomAttribute gives null here, and every field named in values must be one of
            // those properties.
            var index = typeof(T).GetProperties().ToDictionary(p => p.Name, p => p.GetCustomAttribute<RecordDetails>().Fieldindex);
            // An index that no property uses stays null and is joined as an empty field. With
            // indexes 1 to 3 and ("CDR_CALL_ID", "123") at 2 the result is "0|123|0", unless field
            // 1 or 3 is a date or time.
            var parts = new string[index.Values.Max()];
            foreach (var (field, i) in index)
                parts[i - 1] = field.StartsWith("CALL_DATE") ? DateTime.Now.ToString("yyyyMMdd") : field.StartsWith("CALL_TIME") ? "120000" : "0";
            foreach (var (field, value) in values)
                parts[index[field] - 1] = value;
            return string.Join(separator, parts);
        }

        /// <summary>
        /// A ten-digit random call id keeps each test's rows apart.
        /// </summary>
        static string Id() => Random.Shared.NextInt64(1_000_000_000, 9_999_999_999).ToString();

        /// <summary>
        /// The stored CdrCallId is expected to be the id followed by a hyphen and more, so the row
        /// is found by that prefix.
        /// </summary>
        async Task<CoreCdrEntity> Core(string id) => (await db.Get<CoreCdrEntity>(_ => _.CdrCallId.StartsWith(id + "-"))).Data;

        /// <summary>
        /// Rows from all four billing tables for one CoreCdr go into one list, so a test can count
        /// them or check the single row's type whatever the record kind.
        /// </summary>
        async Task<List<object>> Billing(int coreCdrId) => [.. (await db.GetAll<BillingCallEntity>(_ => _.CoreCdrId == coreCdrId)).Data,
            .. (await db.GetAll<BillingSmsEntity>(_ => _.CoreCdrId == coreCdrId)).Data, .. (await db.GetAll<BillingDataEntity>(_ => _.CoreCdrId == coreCdrId)).Data,
            .. (await db.GetAll<BillingOfflEntity>(_ => _.CoreCdrId == coreCdrId)).Data];

        // The line goes in through the worker: a Parsed CoreCdr row with its billing row, the CDR document linked to its billing document, the match scheduled; the same line again is refused.
        async Task In<TRow, TDoc>(string id, string line, LineSource source = LineSource.Mobile)
        {
            BackgroundJob.Enqueue<Function>(f => f.LineToDB(line, 7, source));
            await fixture.Drain();
            var core = await Core(id);
            Assert.Equal("Parsed", core.Status);
            Assert.IsType<TRow>(Assert.Single(await Billing(core.CoreCdrId)));
            var doc = RavenService.Get<CoreCdr>(d => d.CdrCallId == core.CdrCallId);
            // BillingId must start with the billing document's type name, e.g. BillingSMS for an
            // SMS line.
            Assert.Equal(("Parsed", true), (doc.Status, doc.BillingId.StartsWith(typeof(TDoc).Name)));
            // dynamic reads CoreCdrId from whichever document type TDoc is.
            Assert.Single(RavenService.GetAll<TDoc>(), b => ((dynamic)b).CoreCdrId == doc.Id);
            // Args are objects, so the boxed id is compared with Equals.
            Assert.Contains(JobStorage.Current.GetMonitoringApi().ScheduledJobs(0, int.MaxValue), j => j.Value.Job.Method.Name == "Match" && j.Value.Job.Args[0].Equals(core.CoreCdrId));
            // Called directly this time: the repeated line must give Data false.
            Assert.False((await fixture.Job<Function>().LineToDB(line, 7, source)).Data);
        }

        [Fact]
        public async Task EachKindOfLineIsStoredOnce()
        {
            string id;
            // Arguments are evaluated left to right, so id is assigned before GgsnLine(id) reads
            // it.
            await In<BillingDataEntity, BillingData>(id = Id(), GgsnLine(id));
            await In<BillingSmsEntity, BillingSMS>(id = Id(), Line<SmscEntity>('|', ("RECORD_TYPE", "SMSC"), ("SUB_RECORD_TYPE", "SMO"), ("CDR_CALL_ID", id)));
            await In<BillingCallEntity, BillingCall>(id = Id(), Line<MscEntity>('|', ("RECORD_TYPE", "MSC"), ("SUB_RECORD_TYPE", "MOC"), ("CDR_CALL_ID", id)));
            await In<BillingOfflEntity, BillingOffl>(id = Id(), Line<OfflEntity>('|', ("RECORD_TYPE", "OFFL"), ("SUB_RECORD_TYPE", "CONTENT"), ("CDR_CALL_ID", id)));
            // TAPIN puts the id in FILE_SEQUENCE_NUMBER, not CDR_CALL_ID. The lambda captures id,
            // so each call uses the id just assigned in the same In call.
            string Tapin(string type) => Line<TapinEntity>('|', ("RECORD_TYPE", "TAPIN"), ("SUB_RECORD_TYPE", type), ("FILE_SEQUENCE_NUMBER", id));
            await In<BillingCallEntity, BillingCall>(id = Id(), Tapin("MOC"));
            await In<BillingSmsEntity, BillingSMS>(id = Id(), Tapin("SMO"));
            await In<BillingDataEntity, BillingData>(id = Id(), Tapin("GPRS"));
            // SIP lines are ';'-separated and are fed with LineSource.SIP.
            await In<BillingCallEntity, BillingCall>(id = Id(), Line<SipEntity>(';', ("Entry_No", id), ("Charged_Duration", "000130"), ("Organization_number", "")), LineSource.SIP);

            // A line whose prefix matches no record kind gives an UnexpectedResult whose message
            // quotes the whole line.
            var unknown = Assert.IsType<UnexpectedResult<bool>>(await fixture.Job<Function>().LineToDB("CCN|" + id, 1));
            Assert.Equal($"Unrecognized StartsWith in file [CCN|{id}]", unknown.Message);
        }

        [Fact]
        public async Task ReProcessDeletesTheFirstOfTwoCopiesWithItsBilling()
        {
            var function = fixture.Job<Function>();
            var copies = new List<(CoreCdrEntity First, CoreCdrEntity Copy)>();
            // The first row comes from LineToDB, so it has its billing. The copy repeats its Cdr,
            // CdrCallId and RecordType with no billing, and the test then adds billing for it
            // built from its Cdr JSON.
            async Task<CoreCdrEntity> Copy(string id, string line)
            {
                await function.LineToDB(line, 1);
                var first = await Core(id);
                copies.Add((first, await fixture.Insert(new CoreCdrEntity { Cdr = first.Cdr, CdrCallId = first.CdrCallId, RecordType = first.RecordType, Created = DateTime.Now })));
                return copies[^1].Copy;
            }
            string id;
            var ggsn = await Copy(id = Id(), GgsnLine(id));
            await fixture.Insert(JsonSerializer.Deserialize<GgsnEntity>(ggsn.Cdr).ToBilling(ggsn));
            var msc = await Copy(id = Id(), Line<MscEntity>('|', ("RECORD_TYPE", "MSC"), ("CDR_CALL_ID", id)));
            await fixture.Insert(JsonSerializer.Deserialize<MscEntity>(msc.Cdr).ToBilling(msc));
            var offl = await Copy(id = Id(), Line<OfflEntity>('|', ("RECORD_TYPE", "OFFL"), ("CDR_CALL_ID", id)));
            await fixture.Insert((BillingOfflEntity)JsonSerializer.Deserialize<OfflEntity>(offl.Cdr).ToBilling(offl));
            var tapin = await Copy(id = Id(), Line<TapinEntity>('|', ("RECORD_TYPE", "TAPIN"), ("SUB_RECORD_TYPE", "MOC"), ("FILE_SEQUENCE_NUMBER", id)));
            await fixture.Insert((BillingCallEntity)JsonSerializer.Deserialize<TapinEntity>(tapin.Cdr).ToBilling(tapin));

            // Outside the period cleaned: last month and this.
            string old = Id();
            for (int i = 0; i < 2; i++)
                await fixture.Insert(new CoreCdrEntity { Cdr = "x", CdrCallId = old, Created = DateTime.Now.AddMonths(-3) });

            await function.ReProcess(CancellationToken.None);

            foreach (var (first, copy) in copies)
                Assert.Equal((false, 0, true, 1), ((await db.Any<CoreCdrEntity>(_ => _.CoreCdrId == first.CoreCdrId)).Data, (await Billing(first.CoreCdrId)).Count,
                    (await db.Any<CoreCdrEntity>(_ => _.CoreCdrId == copy.CoreCdrId)).Data, (await Billing(copy.CoreCdrId)).Count));
            // Both three-month-old rows with one call id survive ReProcess.
            Assert.Equal(2, (await db.Count<CoreCdrEntity>(_ => _.CdrCallId == old)).Data);
        }

        [Fact]
        public void GgsnLineWithServiceContainer()
        {
            var ggsn = GgsnLine("777").ConvertToEntity<GgsnEntity>();

            Assert.Equal("GGSN", ggsn.RECORD_TYPE);
            Assert.Equal("777", ggsn.CDR_CALL_ID);
            Assert.Equal("3072000", ggsn.CALL_TOTAL_VOLUME);
            Assert.Equal("42", ggsn.GPRS_SERVICE_CONTAINER.PACKAGE_CLASSIFICATION_ID);
            Assert.Equal("2048000", ggsn.GPRS_SERVICE_CONTAINER.PACKAGE_VOLUME_DOWNLINK);
            Assert.Equal("7", ggsn.GPRS_SERVICE_CONTAINER.PACKAGE_SERVICE_ID);
            Assert.Equal("25", ggsn.CHARGE_VAT_RATE);
        }
    }
}
