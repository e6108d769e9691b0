/*
 * Resets and recomputes usage buckets and call prices for G0RoamingPlus and H1RoamingOrg
 * agreements, run as Hangfire jobs on the "billing" queue. ReCountUsage sets UsedQty to zero on
 * the bucket availability rows for one calendar month. The RePriced overloads reduce a year/month
 * or optional dates to one start/end range. For each agreement they pass its local calls, sorted
 * by start time, to PriceCalculator.ProcessPrice together with that month's bucket usage rows. In
 * resync mode the bundled user's buckets are zeroed first and calls that already have a price are
 * priced again.
 */
using Lantelin.Cloud.Core.Types;
using Lantelin.Cloud.Lib.Database.Model.CDR;
using Lantelin.Cloud.Lib.MsSql;
using holonsoft.FluentDateTime.DateTime;
using Hangfire;
using Hangfire.Console;
using Hangfire.Console.Extensions;
using Hangfire.Server;
using Microsoft.Extensions.Logging;
using Raven.Client.Documents.Operations;
using SD.LLBLGen.Pro.LinqSupportClasses;

namespace Lantelin.Cloud.Lib.Job.Billing
{
    [Queue("billing")]
    [AutomaticRetry(OnAttemptsExceeded = AttemptsExceededAction.Delete)]
    public partial class RePriceRavenDb
    {
        public bool _processing = false;
        private UnitiService _unitiService;
        private readonly ILogger _logger;
        private readonly IProgressBarFactory progressBarFactory;
        private PriceCalculator priceCalculator;

        /// <summary>
        /// The PriceCalculator is built once here and uses the same service and logger as this
        /// class.
        /// </summary>
        public RePriceRavenDb(UnitiService unitiService, ILogger<DataUsage> logger, IProgressBarFactory progressBarFactory)
        {
            _unitiService = unitiService;
            _logger = logger;
            this.progressBarFactory = progressBarFactory;
            priceCalculator = new PriceCalculator(unitiService, logger);
        }

        /// <summary>
        /// The month is the one containing date, or the current time when date is null. A date on
        /// the 17th gives Start at midnight on the 1st and End at the end of that month's last day.
        /// </summary>
        public async Task ReCountUsage(CancellationToken token, int? CustomerId ,DateTime? date = null)
        {
            var DateForDate = date ?? DateTime.Now;

            var Start = DateForDate.BeginningOfMonth().BeginningOfDay();
            DateTime End = DateForDate.BeginningOfMonth().LastDayOfMonth().EndOfDay();

            var allAgrs = await _unitiService.Agreement.GetAll(token,(p)=> p.Prefetch(p=>p.AgreementProduct));

            // An agreement counts if it has no termination or ends on or after Start, so an
            // agreement that ended mid-month still has its buckets reset.
            var ActiveSerRoaming = allAgrs.Data.Where(a => (a.ServiceType == ServiceType.G0RoamingPlus.ToString() || a.ServiceType==ServiceType.H1RoamingOrg.ToString()) && ( !a.TerminatedFrom.HasValue || a.TerminatedFrom >= Start)).ToList();


            foreach(var serv in ActiveSerRoaming)
            {
                // Start and End are in the same month, so End's year and month select the month
                // being reset.
                var r_bucket = await _unitiService.BucketUsage.GetAll(a => a.PoolId == serv.UserGroupNumber && a.Year == End.Year && a.Month == End.Month, token, p => p);

                // The agreement's single product is wrapped in an array so it can be looped over.
                foreach(var s in new[] { serv.AgreementProduct })
                {
                    // For an unbundled product only the user's first usage row is used, and only
                    // its first availability of the same service type. If either is missing,
                    // nothing is reset.
                    if (!s.Bundled)
                    {
                        var user = r_bucket.Data.Where(a => a.UserId == s.UserNum).FirstOrDefault();

                        var available = user?.BucketAvalables.Where(a => a.ServiceType == s.ServiceType && a.Year == user.Year && a.Month == user.Month).FirstOrDefault();
                        if (available == null)
                            continue;

                        available.UsedQty = 0;

                        await _unitiService.BucketAvalable.Update(available, token);

                    }
                    else
                    {
                        // For a bundled product every usage row of the user is checked. Each
                        // matching availability in Start's month is zeroed and saved one at a
                        // time.
                        var usages = r_bucket.Data.Where(a => a.UserId == s.UserNum).ToList();

                        foreach (var us in usages)
                        {
                            var buckets = us.BucketAvalables.Where(a => a.ServiceType == s.ServiceType && a.Year == Start.Year && a.Month == Start.Month);

                            foreach (var b in buckets)
                            {
                                b.UsedQty = 0;
                                await _unitiService.BucketAvalable.Update(b, token);
                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// This resolves to the date-range overload with all defaults: from one month ago until
        /// now, with no resync, so calls that already have a price are skipped.
        /// </summary>
        public async Task RePriced(CancellationToken token)
        {
            await RePriced(token, null);
        }

        /// <summary>
        /// The year and month become the whole month. Passing the current time as ReSync only turns
        /// on reprocess mode.
        /// </summary>
        public async Task RePriced(CancellationToken token,int ? CustomerId, int year, int month, bool ReSync = false)
        {
            DateTime? Start = DateTime.Now.SetDate(year, month, 1).BeginningOfDay();
            DateTime? End = DateTime.Now.SetDate(year, month, 1).LastDayOfMonth().EndOfDay();

            if (ReSync)
            {
                await RePriced(token, CustomerId,Start, End, DateTime.Now);
            }
            else
            {
                await RePriced(token, CustomerId,Start, End, null);
            }

        }


        public async Task RePriced(CancellationToken token, int? CustomerId, DateTime? Start = null, DateTime? End = null, DateTime? ReSync = null)
        {

            var process = new ProcessProgressBar(progressBarFactory);

            // In reprocess mode calls that already have a price go through ProcessPrice again
            // instead of being counted as DuplicateSkipped.
            var reprocess = ReSync.HasValue;
            var dateRange = Start  ?? DateTime.Now.AddMonths(-1);
            var endrange = End ?? DateTime.Now;

            if (ReSync.HasValue)
            {
                // Only ReSync.HasValue is read later, so the value assigned here does not change
                // which calls or buckets are used.
                ReSync = new DateTime(dateRange.Year, dateRange.Month, 1);
                endrange = End ?? DateTime.Now;
            }

            _logger.LogInformation($"Calculating prices for {dateRange.Year}-{dateRange.Month}==  created:{dateRange} (incremental:{reprocess})");

            var _unprice = 0;
            var _priced = 0;
            var _bundle = 0;
            var _duplicitate = 0;

            try
            {
                // Unlike ReCountUsage, an agreement counts here only if it has no termination or
                // its termination is later than now.
                var serv = (await _unitiService.Agreement.GetAll(x => x.Prefetch(p => p.AgreementProduct), token)).Data.Where(a => a.ServiceType == ServiceType.G0RoamingPlus.ToString() || a.ServiceType == ServiceType.H1RoamingOrg.ToString()).ToList()
                    .Where(p => !p.TerminatedFrom.HasValue || p.TerminatedFrom > DateTime.Now).ToList();

                foreach (var s in serv)
                {
                    // Bucket rows are loaded only for the year and month of dateRange, with their
                    // availabilities prefetched so they can be reset and passed to ProcessPrice.
                    var r_bucket = await _unitiService.BucketUsage.GetAll(bb => bb.Year == dateRange.Year && bb.Month == dateRange.Month && bb.PoolId == s.UserGroupNumber, token, x => x.Prefetch(p => p.BucketAvalables));

                    if (ReSync.HasValue)
                    {
                        // In resync mode the bundled product's user bucket is cleared before
                        // pricing. Every non-UDR availability is zeroed, UDR ones only if they
                        // have usage, and each group is saved in one batch.
                        var user = new[] { s.AgreementProduct }.Where(a => a.Bundled).FirstOrDefault();

                        var bucket = r_bucket.Data.Where(a => a.UserId == user?.UserNum).FirstOrDefault();

                        var avalableBiundle = bucket?.BucketAvalables.Where(a => a.ServiceType != "UDR").ToList() ?? [];

                        foreach (var item in avalableBiundle)
                        {
                            item.UsedQty = 0;
                            item.Updated = DateTime.Now;
                        }

                        await _unitiService.BucketAvalable.UpdateMultipleAvaloble(avalableBiundle, token);

                        var ava = bucket?.BucketAvalables.Where(a => a.ServiceType == "UDR" && a.UsedQty > 0).ToList() ?? [];

                        foreach (var a in ava)
                        {
                            a.UsedQty = 0;
                            a.Updated = DateTime.Now;
                        }


                        await _unitiService.BucketAvalable.UpdateMultipleAvaloble(ava, token);

                    }



                    // Both range ends are inclusive. Sorting by StartCall makes the calls go
                    // through ProcessPrice in time order.
                    var callsLoacal = await _unitiService.BillingCallLocal.GetAll(a => a.PoolId == s.UserGroupNumber && a.StartCall >= dateRange && a.StartCall <= endrange , token);
                    var callsLocalSorted = callsLoacal.Data.OrderBy(p => p.StartCall).ToList();


                    // The progress bar is reset for each agreement and sized to that agreement's
                    // call count.
                    process.Prepare(callsLocalSorted.Count(), $"Callc-pal: ({dateRange.ToShortDateString()} - {endrange.ToShortDateString()})");

                    var counted = 0;

                    foreach (var call in callsLocalSorted)
                    {

                        // The user row must match the call's pool, user, and the year and month of
                        // its start. A call outside the loaded month finds no row here.
                        var user = r_bucket.Data.Where(a => a.PoolId == call.PoolId && a.Year == call.StartCall.Year && a.Month == call.StartCall.Month && a.UserId == call.UserId).FirstOrDefault();
                        var product = priceCalculator.GetAgrProduct(s, call, $"U{call.SipUsername}@{s.DomainName}");

                        // For an unbundled product the first usage row of the pool is used
                        // whatever the caller's user is.
                        if (product.AgreementProduct.Bundled == false)
                            user = r_bucket.Data.Where(a => a.PoolId == call.PoolId).FirstOrDefault();

                        var result = call.Price != null && !reprocess ? ProcessPriceResult.DuplicateSkipped : await priceCalculator.ProcessPrice(call, r_bucket, user, product.AgreementProduct, token, process);
                        // Processed goes up for every result listed here. counted leaves out
                        // ServiceNotFound and DuplicateSkipped. _duplicitate adds up both
                        // duplicate kinds. The four totals build up across agreements, while
                        // counted restarts for each one.
                        switch (result)
                        {
                            case ProcessPriceResult.Bundled:
                                process.Processed++;
                                counted++;
                                _bundle++;
                                break;
                            case ProcessPriceResult.Priced:
                                process.Processed++;
                                counted++;
                                _priced++;
                                break;
                            case ProcessPriceResult.Unpriced:
                                process.Processed++;
                                counted++;
                                _unprice++;
                                break;
                            case ProcessPriceResult.Duplicate:
                                process.Processed++;
                                counted++;
                                _duplicitate++;
                                break;
                            case ProcessPriceResult.ServiceNotFound:

                                _logger.LogWarning($"serive ({call.UUID}) not found");

                                process.Processed++;
                                break;
                            case ProcessPriceResult.DuplicateSkipped:
                                process.Processed++;
                                _duplicitate++;
                                break;
                        }


                        // The OperationCanceledException thrown here is caught below, logged and
                        // rethrown.
                        if (token.IsCancellationRequested)
                        {
                            token.ThrowIfCancellationRequested();
                            break;
                        }
                    }

                    // counted is for this agreement only, but the bracketed totals include the
                    // agreements handled before it.
                    _logger.LogInformation($"Reprocess price - state {counted}/{callsLocalSorted.Count}, missingPrice({_unprice}) , dupliction({_duplicitate}), priced({_priced}), used bundle({_bundle})");

                }
            }
            catch(Exception ex)
            {
                // Only the message is logged. The rethrow makes Hangfire mark the run as failed so
                // its retry policy applies.
                _logger.LogError($"Error in process price {ex.Message}");
                throw;
            }

        }




    }
}
