/*
 * Re-prices stored billing records in RavenDB for one customer or for all customers over a date
 * window, running four passes in a fixed order: calls, SMS/MMS, offline charges other than ADD,
 * then ADD charges. Each pass streams its matching records, creates or updates one BillingTraffic
 * document per record, stamps the source record's IsPriced and upserts it. Calls and messages
 * first get blank numbers filled from the service that held the IMSI and a roaming country and
 * region resolved; then their numbers are parsed with libphonenumber, priced through
 * priceCalculator, and possibly counted against the user's package via bucket usage loaded once
 * after ReCountUsage. Offline and ADD records copy their charges as they are. An error inside one
 * record is logged and that pass goes on, while an error outside the per-record try is logged and
 * rethrown, so later passes do not run.
 */
using Lantelin.Cloud.Core.Extensions;
using Lantelin.Cloud.Lib.Database.Model.CDR;
using Lantelin.Cloud.Lib.Database.RavenDb;
using Lantelin.Cloud.Lib.MsSql;
using CloudDAL.Adapter54.EntityClasses;
using CloudDAL.Adapter54.FactoryClasses;
using CloudDAL.Adapter54.HelperClasses;
using Hangfire.Console;
using holonsoft.FluentDateTime.DateTime;
using PhoneNumbers;
using SD.LLBLGen.Pro.ORMSupportClasses;
using Microsoft.Extensions.Logging;
using Raven.Client.Documents.Linq;
using Raven.Client.Documents.Session;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Hangfire;

namespace Lantelin.Cloud.Lib.Job.Billing
{
    public partial class RePriceRavenDb
    {
        /// <param name="ReSync">Start from this date and resync all billingdata, can take long time!</param>
        public async Task ReCall(int? CustomerId, DateTime? Start, DateTime? End, DateTime? ReSync, CancellationToken token)
        {
            // Checked before any work and outside every try block, so a token that is already
            // cancelled ends the method with an exception, not a quiet return.
            token.ThrowIfCancellationRequested();
            // End is derived only together with Start; a caller that passes Start keeps whatever
            // End it passed.
            if (Start == null)
            {
                // On the first day of a month the run covers the whole previous month, from its
                // first day at the start of the day to its last day at the end of the day. On any
                // other day it covers the current month in the same way.
                if (DateTime.Now.Day == 1)
                {
                    Start =
                        DateTime.Now.PreviousMonth().FirstDayOfMonth().BeginningOfDay();
                    End = DateTime.Now.PreviousMonth().LastDayOfMonth().EndOfDay();
                }
                else
                {
                    Start = DateTime.Now.FirstDayOfMonth().BeginningOfDay();
                    End = DateTime.Now.LastDayOfMonth().EndOfDay();
                }
            }

            _logger.LogInformation($"Repriceing for CustomerId: {CustomerId}");
            // Raised for the run and cleared on the last line of the method.
            _processing = true;

            var agreements = (await _unitiService.GetAll<AgreementEntity>(_ =>
                (_.CustomerId == CustomerId || CustomerId == null) && (_.FromDate <= End) &&
                (_.ToDate == null || _.ToDate > Start),
                a => a.Prefetch<AgreementProductEntity>(p => p.AgreementProduct)))?.Data.ToList();

            _logger.LogInformation("Start Call Repriceing");
            // Awaited before the bucket usage documents are read on the next line, so the buckets
            // used for package checks below are loaded after this recount.
            await ReCountUsage(token, CustomerId, Start);

            // Loaded once for all four passes. The package checks look users up in this
            // collection, and the usage objects taken from it are incremented and upserted as
            // calls and messages are placed in a package, so later records in the same run see the
            // minutes and SMS already used.
            var buckets = RavenService.GetAll<BucketUsage>();

            // One PhoneNumberUtil instance is shared by the call and SMS passes for parsing,
            // possibility checks and E164 formatting.
            var phoneUtil = PhoneNumberUtil.GetInstance();
            // Holds a short description of the record being processed. Each record overwrites it,
            // and the catch blocks log it so an error can be traced back to a CoreCdrId and its
            // numbers.
            var Debug = "";
            
            _logger.LogInformation("Stating Loading Cache");

            // Keeps only services that started before End and are still active after End. The IMSI
            // and MSISDN lookups in the call pass search this list, so a service whose ToDate
            // falls inside the window is not found there.
            var services = (await _unitiService.GetAll<ServiceEntity>(_ =>_.FromDate < End && (_.ToDate == null || _.ToDate > End)))?.Data;
            // Both roaming tables are cached whole for the call pass; the SMS pass queries them
            // again for each message.
            var RoamingPlmnids = (await _unitiService.GetAll<RoamingPlmnidEntity>())?.Data;
            var Roamings = (await _unitiService.GetAll<BillingCostRoamingEntity>())?.Data;

            
            _logger.LogInformation("Done Loading Cache");

            try
            {
                // Only the call pass reports to a progress bar.
                var progressBar = progressBarFactory.Create("Calls", 0, null);
                var processed = 0;
                using var session = RavenService.OpenSession();
                IRavenQueryable<BillingCall> query;
                // Three modes. With no customer and a ReSync date, calls priced before ReSync or
                // never priced are taken again. With no customer and no ReSync, only unpriced
                // calls are taken. With a customer, every call of that customer in the window is
                // re-priced, whatever its IsPriced value.
                if (CustomerId == null && ReSync != null)
                {
                    query = session.Query<BillingCall>()
                       .Where(_ =>
                           _.CustomerId != null &&
                           _.StartCall >= Start &&
                           _.StartCall <= End &&
                           (_.IsPriced < ReSync || _.IsPriced == null)
                       );
                }
                else if (CustomerId == null)
                {
                    query = session.Query<BillingCall>()
                       .Where(_ =>
                           _.CustomerId != null &&
                           _.IsPriced == null &&
                           _.StartCall >= Start &&
                           _.StartCall <= End
                       );
                }
                else
                {
                    query = session.Query<BillingCall>()
                       .Where(_ =>
                           _.CustomerId == CustomerId &&
                           _.StartCall >= Start &&
                           _.StartCall <= End
                       );
                }

                // Streaming reads the results one document at a time instead of loading the whole
                // set; the statistics give TotalResults up front for the progress bar and the log
                // lines.
                var stream2 = session.Advanced.Stream(query, out StreamQueryStatistics stats);

                _logger.LogInformation($"Stating Call Billing TotalResults: {stats.TotalResults}");
                // Each call advances the bar by an equal share, for example 400 results give 0.25
                // per call. With 0 results the division yields infinity without throwing, and the
                // loop body never runs.
                var progressStep = 100d / stats.TotalResults;
                var progress = 0d;

                while (stream2.MoveNext())
                {
                    progress += progressStep;
                    // Clamped because the running sum of fractional steps can pass 100 by
                    // rounding.
                    if (progress > 100)
                        progress = 100;
                    progressBar.SetValue(progress);

                    var call = stream2.Current.Document;

                    // Calls without a customer are skipped before counting, so they are neither
                    // marked as priced nor saved again.
                    if (!call.CustomerId.HasValue) continue;

                    // An MTC record with a cost of exactly 0 is marked priced and saved at once,
                    // and no BillingTraffic document is written for it.
                    if (call.SubRecordType == "MTC" && call.Cost == 0)
                    {
                        call.IsPriced = DateTime.Now;
                        RavenService.Upsert(call);
                        continue;
                    }

                    // The number counts as blank when it is empty or consists only of repeated
                    // "46", such as "46" or "4646". Only then is it replaced by the MSISDN of the
                    // service that held the A-party IMSI when the call started.
                    if (string.IsNullOrEmpty(call.A_Party_Number.Replace("46", "")) && !string.IsNullOrEmpty(call.A_Party_Imsi))
                    {
                        var service = services.FirstOrDefault(_ =>
                            _.Imsi == call.A_Party_Imsi && _.FromDate < call.StartCall &&
                            (_.ToDate == null || _.ToDate > call.StartCall));
                        if (service is not null)
                        {
                            call.A_Party_Number = service.Msisdn;
                            RavenService.Upsert(call);
                        }
                    }

                    // Same IMSI fallback as the A-party above, applied to the B-party number with
                    // the B-party IMSI.
                    if (string.IsNullOrEmpty(call.B_Party_Number.Replace("46", "")) && !string.IsNullOrEmpty(call.B_Party_Imsi))
                    {
                        var service = services.FirstOrDefault(_ =>
                            _.Imsi == call.B_Party_Imsi && _.FromDate < call.StartCall &&
                            (_.ToDate == null || _.ToDate > call.StartCall));
                        if (service is not null)
                        {
                            call.B_Party_Number = service.Msisdn;
                            RavenService.Upsert(call);
                        }
                    }

                    // Runs only for roaming calls that have no region yet. The FromCarrier value
                    // is matched to a PLMN id to get the country, and the country gives the
                    // region. When the PLMN id is not found both fields stay as they were; when
                    // the country has no roaming entry only the country is set.
                    if(call.Roaming && call.RoamingRegion == null)
                    {
                        var RoamingPlmnid = RoamingPlmnids.FirstOrDefault(_ => _.Plmnid == call.FromCarrier);
                        if(RoamingPlmnid is not null)
                        {
                            call.RoamingCountry = RoamingPlmnid.Country;
                            var Roaming = Roamings.FirstOrDefault(a => a.Country == RoamingPlmnid.Country);
                            if(Roaming is not null)
                                call.RoamingRegion = Roaming.Region;
                        }
                        
                    }

                    Debug = $"CoreCdrId {call.CoreCdrId} APart: {call.A_Party_Number} BPart: {call.B_Party_Number}";
                    PhoneNumbers.PhoneNumber? aparty = null;

                    if (!string.IsNullOrEmpty(call.A_Party_Number))
                    {
                        try
                        {
                            // The stored A number is tried first as an international number by
                            // adding "+".
                            aparty = phoneUtil.Parse("+" + call.A_Party_Number, "SE");
                        }
                        catch (Exception)
                        {
                            // Fallback normalisation: a leading "999" is removed, then "00"
                            // becomes "+", a single leading "0" becomes "+46", and anything else
                            // just gets "+". For example "00123456" becomes "+123456" and "012345"
                            // becomes "+4612345". The result is parsed only if libphonenumber
                            // calls it possible for region SE; otherwise aparty stays null.
                            var number = call.A_Party_Number;
                            if (number.StartsWith("999"))
                                number = number.Substring(3);

                            if (number.StartsWith("00"))
                                number = "+" + number.Substring(2);
                            else if (number.StartsWith("0"))
                                number = "+46" + number.Substring(1);
                            else
                                number = "+" + number;
                            Debug += $" APart converted: {number}";
                            if (phoneUtil.IsPossibleNumber(number,
                                "SE"))
                                aparty = phoneUtil.Parse(number, "SE");
                        }
                    }

                    PhoneNumbers.PhoneNumber? bparty = null;
                    if (!string.IsNullOrEmpty(call.B_Party_Number))
                    {
                        // One leading zero is dropped; then numbers longer than 6 characters get
                        // "+" and shorter ones get "+46". For example "012345" becomes "12345" and
                        // then "+4612345", while "12345678" becomes "+12345678".
                        var number = call.B_Party_Number;

                        if (number.StartsWith("0"))
                            number = number.Substring(1);

                        number = number.Length > 6 ? "+" + number : "+46" + number;
                        // Rebuilt with the normalised B number, which replaces any A-party
                        // conversion note added above.
                        Debug = $"CoreCdrId {call.CoreCdrId} APart: {call.A_Party_Number} BPart: {number}";
                        try
                        {
                            bparty = phoneUtil.Parse(number, "SE");
                        }
                        catch
                        {
                            // A failed parse is retried with the number cut to its first 12
                            // characters. If that is still not a possible number, the A number is
                            // parsed in its place.
                            if (number.Length > 12)
                                number = number.Substring(0, 12);

                            Debug = Debug + "Changed BPart to: " + number;

                            if (phoneUtil.IsPossibleNumber(number, "SE"))
                                bparty = phoneUtil.Parse(number, "SE");
                            else
                                bparty = phoneUtil.Parse("+" + call.A_Party_Number, "SE");
                        }
                    }

                    try
                    {
                        // Collects every stored call leg with the same start time and the same A
                        // and B numbers, this call included. The equality filter leaves at most
                        // one group, whose cost is the sum of the legs and whose duration is their
                        // average. For example, legs of 60 and 62 seconds costing 1.0 and 0.5 give
                        // a duration of 61 and a cost of 1.5.
                        var dbCalls = RavenService.GetAll<BillingCall>(_a =>
                            _a.StartCall == call.StartCall && _a.A_Party_Number == call.A_Party_Number &&
                            _a.B_Party_Number == call.B_Party_Number)?
                            .GroupBy(g => g.StartCall)
                            .Select(a => new
                            {
                                Cost = a.Sum(s => s.Cost),
                                Duration = a.Average(s => s.Duration),
                                Count = a.Count(),
                                CoreCdrIds = a.Select(ss => ss.CoreCdrId)
                            })
                            .FirstOrDefault();

                        // An existing traffic record matches on start time, both numbers and a
                        // CoreCdrId list that contains this call's id as a string. It decides
                        // below whether the call is updated or created, and whether it stays in
                        // the package.
                        BillingTraffic? or = RavenService.Get<BillingTraffic>(_ =>
                            _.StartDate == call.StartCall && _.ANumber == call.A_Party_Number &&
                            _.BNumber == call.B_Party_Number && _.CoreCdrId.Contains(call.CoreCdrId.ToString()));
                        
                        // The continue here also skips the processed count, the IsPriced stamp and
                        // the save, so the call is picked up again by a later unpriced run.
                        if (dbCalls == null)
                        {
                            _logger.LogError("Could not find same call for CoreCdrId: " + call.CoreCdrId);
                            continue;
                        }

                        PriceCalculator.Debit? debit = null;

                        // Roaming calls are priced by the roaming tariff first. If that returns
                        // null they fall through to the ordinary GetPrice call below.
                        if(call.Roaming)
                            debit = await priceCalculator.GetRoamingPrice(aparty, bparty, call);
                        
                        // For non-roaming calls the B number is formatted in E164 without "+".
                        // When it starts with "467" and belongs to a service active at the call's
                        // start, the call gets a zero-fee MEX debit and skips the tariff lookup.
                        if (call.Roaming == false && bparty is not null)
                        {
                            var number = phoneUtil.Format(bparty, PhoneNumberFormat.E164).Replace("+", "");
                            if (number.StartsWith("467"))
                            {
                                if (services.FirstOrDefault(_ =>
                                        _.Msisdn == number && _.FromDate < call.StartCall &&
                                        (_.ToDate == null || _.ToDate > call.StartCall)) is not null)
                                {
                                    debit = new PriceCalculator.Debit
                                    {
                                        StartFee = 0,
                                        Fee = 0,
                                        Product = PriceCalculator.CallType.MEX.ToString(),
                                        ProductId = (short)PriceCalculator.CallType.MEX,
                                        ProductType = PriceCalculator.CallType.MEX,
                                        Destination = "MEX",
                                        NationalCall = true
                                    };
                                }
                            }
                        }

                        // Priced with the aggregated duration and cost of all legs from dbCalls,
                        // not with this leg alone; a null summed cost is passed as 0.
                        if (debit == null)
                            debit = await priceCalculator.GetPrice(aparty, bparty, dbCalls.Duration,
                                dbCalls.Cost ?? 0, call.CustomerId.Value);

                        var packageInclude = false;

                        // En add med samma customerId finns. Det är bara tillåtet i package en gång
                        if (or is not null && or.PriceIncludedInPackage)
                        {
                            packageInclude = true;
                        }
                        else if (call.UserId != null && debit.ProductId != (short)PriceCalculator.CallType.MEX && debit.NationalCall)
                        {
                            if (call.Roaming == false || call.RoamingRegion == "EU/EES")
                            {
                                if (buckets.GetBucketUsage(call.UserId.GetValueOrDefault()) != null)
                                {
                                    // Minutes are rounded up per call: 61 seconds is about 1.02
                                    // minutes and counts as 2. The call is placed in the package
                                    // only if at least that many minutes remain; otherwise it is
                                    // charged in full and the bucket is left as it is.
                                    if (buckets.GetBucketUsage(call.UserId.GetValueOrDefault()).AvailableCallMinutes() >= (decimal)Math.Ceiling(TimeSpan.FromSeconds(call.Duration).TotalMinutes))
                                    {
                                        var bucketUsage = buckets.GetBucketUsage(call.UserId.GetValueOrDefault());
                                        // The bucket is chosen by the window's Start, not by the
                                        // call's own date.
                                        bucketUsage.GetBucket(Start.Value).UsedCallMinutes += (int)Math.Ceiling(TimeSpan.FromSeconds(call.Duration).TotalMinutes);
                                        RavenService.Upsert(bucketUsage);
                                        packageInclude = true;

                                    }
                                }

                            }
                        }

                        // A new record takes all leg ids from the group. Price is 0 inside the
                        // package and otherwise Fee plus StartFee, with VAT at a fixed 25 percent:
                        // 0.80 plus 0.20 gives a price of 1.00 and VAT of 0.25.
                        if (or == null)
                        {
                            or =
                                new BillingTraffic
                                {
                                    CoreCdrId = dbCalls.CoreCdrIds.ToArray(),
                                    CustomerId = call.CustomerId,
                                    UserId = call.UserId,
                                    ANumber = call.A_Party_Number,
                                    BNumber = call.B_Party_Number,
                                    StartDate = call.StartCall,
                                    Duration = Convert.ToInt32(dbCalls.Duration),
                                    PriceIncludedInPackage = packageInclude,
                                    Price = packageInclude ? 0 : (debit.Fee + debit.StartFee),
                                    Vat = (packageInclude ? 0 : (debit.Fee + debit.StartFee)) * 0.25,
                                    VatRate = 25,
                                    Product = debit.Product,
                                    ProductId = debit.ProductId,
                                    ProductName = debit.ProductType.GetEnumDescription(),
                                    Destination = debit.Destination,
                                    DestinationSpecification = debit.DestinationSpecification,
                                    Cost = dbCalls.Cost,
                                    LastPriced = DateTime.Now,
                                    Fee = Convert.ToDecimal(debit.Fee),
                                    StartFee = Convert.ToDecimal(debit.StartFee),
                                    BillingId = call.Id
                                };
                        }
                        else
                        {
                            // Updating keeps the A and B numbers and the start time, which the
                            // lookup already matched, but refreshes the leg ids, pricing, duration
                            // and cost from this run.
                            or.CoreCdrId = dbCalls.CoreCdrIds.ToArray();
                            or.CustomerId = call.CustomerId;
                            or.UserId = call.UserId;
                            or.PriceIncludedInPackage = packageInclude;
                            or.Price = packageInclude ? 0 : (debit.Fee + debit.StartFee);
                            or.Vat = or.Price * 0.25;
                            or.VatRate = 25;
                            or.Product = debit.Product;
                            or.ProductId = debit.ProductId;
                            or.ProductName = debit.ProductType.GetEnumDescription();
                            or.Destination = debit.Destination;
                            or.DestinationSpecification = debit.DestinationSpecification;
                            or.Duration = Convert.ToInt32(dbCalls.Duration);
                            or.Cost = dbCalls.Cost;
                            or.LastPriced = DateTime.Now;
                            or.Fee = Convert.ToDecimal(debit.Fee);
                            or.StartFee = Convert.ToDecimal(debit.StartFee);
                            or.BillingId = call.Id;
                        }
                        // The traffic record is stored before the call is stamped. If anything
                        // above throws, the call is still saved below without a new IsPriced.
                        RavenService.StoreEntity(or);

                        call.IsPriced = DateTime.Now;
                        dbCalls = null;
                        or = null;
                    }
                    catch (Exception ex)
                    {
                        // Per-call errors are logged with the Debug context and the stream goes on
                        // with the next call.
                        _logger.LogError(ex, Debug);
                    }

                    processed++;
                    // Every call that reaches this point is saved, so the filled numbers, roaming
                    // fields and IsPriced stamp are written together.
                    RavenService.Upsert(call);

                    // Progress is logged every 100 counted calls.
                    if(processed % 100 == 0)
                        _logger.LogInformation($"Bearbetat {processed} samtal av TotalResults: {stats.TotalResults}");

                    // Cancellation is checked after each saved call. The break ends only the call
                    // loop, and execution goes on to the passes below.
                    if (token.IsCancellationRequested)
                        break;
                }

                _logger.LogInformation($"Behandlat {processed} samtal");
            }
            catch (OperationCanceledException)
            {
                // Returns without running the SMS, offline or ADD passes.
                return;
            }
            catch (Exception e)
            {
                // Any other failure outside a single call's pricing is logged with the last Debug
                // text and rethrown, so none of the later passes run.
                _logger.LogError(e, Debug);
                throw;
            }

            try
            {
                _logger.LogInformation($"Start SMS Repriceing");
                var processed = 0; 
                using var session = RavenService.OpenSession();
                IRavenQueryable<BillingSMS> query;
                // The SMS pass has no ReSync mode: without a customer only unpriced messages are
                // taken, and with a customer every message of that customer in the window is
                // taken.
                if (CustomerId == null)
                {
                    query = session.Query<BillingSMS>()
                        .Where(_ =>
                            _.CustomerId != null &&
                            _.IsPriced == null &&
                            _.CallDate >= Start &&
                            _.CallDate <= End
                        );
                }
                else
                {
                    query = session.Query<BillingSMS>()
                        .Where(_ =>
                            _.CustomerId == CustomerId &&
                            _.CallDate >= Start &&
                            _.CallDate <= End
                        );
                }
                
                var stream = session.Advanced.Stream(query, out StreamQueryStatistics stats);

                _logger.LogInformation("Stating SMS Billing TotalResults: " + stats.TotalResults);
                
                while (stream.MoveNext())
                {
                    var sms = stream.Current.Document;

                    if (sms.CustomerId == null)
                        continue;

                    // Same blank-number rule as for calls, but the service is looked up with a
                    // database query for each message instead of in the cached list. Here the
                    // service only has to be active at the message time.
                    if (string.IsNullOrEmpty(sms.SrcNumber.Replace("46", "")) && !string.IsNullOrEmpty(sms.A_Party_Imsi))
                    {
                        var service = await _unitiService.Get<ServiceEntity>(_ =>
                            _.Imsi == sms.A_Party_Imsi && _.FromDate < sms.CallDate &&
                            (_.ToDate == null || _.ToDate > sms.CallDate));
                        
                        if (service?.Data is not null)
                        {
                            sms.SrcNumber = service.Data.Msisdn;
                            RavenService.Upsert(sms);
                        }
                    }

                    if (string.IsNullOrEmpty(sms.DstNumber.Replace("46", "")) && !string.IsNullOrEmpty(sms.B_Party_Imsi))
                    {
                        var service = await _unitiService.Get<ServiceEntity>(_ =>
                            _.Imsi == sms.B_Party_Imsi && _.FromDate < sms.CallDate &&
                            (_.ToDate == null || _.ToDate > sms.CallDate));
                        if (service?.Data is not null)
                        {
                            sms.DstNumber = service.Data.Msisdn;
                            RavenService.Upsert(sms);
                        }
                    }

                    if (sms.Roaming && sms.RoamingRegion == null)
                    {
                        // Both roaming lookups run as separate queries for each message, using the
                        // same PLMN id to country to region chain as the call pass.
                        var RoamingPlmnid = (await _unitiService.Get<RoamingPlmnidEntity>(_ => _.Plmnid == sms.FromCarrier))?
                            .Data;

                        if (RoamingPlmnid is not null)
                        {
                            sms.RoamingCountry = RoamingPlmnid.Country;
                            var Roaming = (await _unitiService.Get<BillingCostRoamingEntity>(a => a.Country == RoamingPlmnid.Country))?
                                .Data;

                            if (Roaming is not null)
                                sms.RoamingRegion = Roaming.Region;
                        }
                    }


                    Debug = $"SMS CoreCdrId {sms.CoreCdrId} APart: {sms.SrcNumber} BPart: {sms.DstNumber}";
                    PhoneNumbers.PhoneNumber? aparty = null;
                    if (!string.IsNullOrEmpty(sms.SrcNumber))
                    {
                        try
                        {
                            aparty = phoneUtil.Parse("+" + sms.SrcNumber, "SE");
                        }
                        catch (Exception )
                        {
                            // Same fallback normalisation as the call A-party: remove a leading
                            // "999", then turn "00" into "+", a leading "0" into "+46", and
                            // anything else into "+" plus the number.
                            var number = sms.SrcNumber;
                            if (number.StartsWith("999"))
                                number = number.Substring(3);

                            if (number.StartsWith("00"))
                                number = "+" + number.Substring(2);
                            else if (number.StartsWith("0"))
                                number = "+46" + number.Substring(1);
                            else
                                number = "+" + number;
                            Debug += $" APart converted: {number}";
                            if (phoneUtil.IsPossibleNumber(number,
                                "SE"))
                                aparty = phoneUtil.Parse(number, "SE");
                        }
                    }

                    PhoneNumbers.PhoneNumber? bparty = null;
                    if (!string.IsNullOrEmpty(sms.DstNumber))
                    {
                        var number = sms.DstNumber;

                        // A destination that is not made of digits once "+" is removed is replaced
                        // by the source number, or by an empty string when that is null.
                        if (!number.Replace("+", "").IsDigitsOnly())
                            number = sms.SrcNumber ?? "";

                        // Unlike the call pass, a leading zero is swapped for "+46" here;
                        // otherwise numbers longer than 6 characters get "+" and shorter ones get
                        // "+46". For example "012345" becomes "+4612345" and "12345" becomes
                        // "+4612345".
                        if (number.StartsWith("0"))
                            number = "+46" + number.Substring(1);
                        else if (number.Length > 6)
                            number = "+" + number;
                        else
                            number = "+46" + number;

                        try
                        {
                            bparty = phoneUtil.Parse(number, "SE");
                        }
                        catch
                        {
                            // As in the call pass, a failed parse is retried cut to 12 characters,
                            // and otherwise the source number is parsed in place of the
                            // destination.
                            if (number.Length > 12)
                                number = number.Substring(0, 12);

                            Debug += $" Changed BPart to: {number}";

                            if (phoneUtil.IsPossibleNumber(number, "SE"))
                                bparty = phoneUtil.Parse(number, "SE");
                            else
                                bparty = phoneUtil.Parse($"+{sms.SrcNumber}",
                                    "SE");
                        }
                    }

                    try
                    {
                        // An existing traffic record is found by CoreCdrId alone.
                        BillingTraffic? or = RavenService.Get<BillingTraffic>(_ => _.CoreCdrId.Contains(sms.CoreCdrId));

                        PriceCalculator.Debit debit;

                        // SMS-type records are priced by the roaming or domestic SMS tariff; any
                        // other type is priced as one MMS. A null Cost throws on .Value, which the
                        // catch below logs, and the message keeps its old IsPriced value.
                        if (sms.Type == "SMS" && sms.Roaming)
                        {
                            debit = await priceCalculator.GetsmsRoamingPrice(aparty, bparty, sms);
                        }
                        else if (sms.Type == "SMS" && sms.Roaming == false)
                        {
                            debit = await priceCalculator.GetsmsPrice(aparty, bparty, sms.MessageLength, sms.Cost.Value);
                        }
                        else
                        {
                            debit = await priceCalculator.GetmmsPrice(aparty, bparty, 1, sms.Cost.Value);
                        }

                        var packageInclude = false;

                        // En add med samma customerId finns. Det är bara tillåtet i package en gång
                        if (or is not null && (or.PriceIncludedInPackage || or.Price == 0))
                        {
                            packageInclude = true;
                        }
                        else if (sms.Roaming == false || sms.RoamingRegion == "EU/EES")
                        {
                            if (debit.ProductId != (short)PriceCalculator.CallType.SMSI && debit.ProductId != (short)PriceCalculator.CallType.SMSRoamIn) //SME700/MMS
                            {
                                if (buckets.GetBucketUsage(sms.UserId.GetValueOrDefault()) != null)
                                {
                                    // SMS units are the message length divided by 160 and rounded
                                    // up: 161 characters count as 2, and a length of 0 needs 0, so
                                    // it always fits. A null UserId is looked up as user 0.
                                    if (buckets.GetBucketUsage(sms.UserId.GetValueOrDefault()).AvailableSMS() >= (decimal)Math.Ceiling(sms.MessageLength / 160.0))
                                    {
                                        var bucketUsage = buckets.GetBucketUsage(sms.UserId.GetValueOrDefault());
                                        bucketUsage.GetBucket(Start.Value).UsedSMS += (int)Math.Ceiling(sms.MessageLength / 160.0);
                                        RavenService.Upsert(bucketUsage);
                                        packageInclude = true;
                                    }
                                }

                            }
                        }

                        if (or is null)
                        {
                            // Duration holds the message length for SMS records, and VAT is a
                            // fixed 25 percent of the price, as for calls.
                            or =
                                new BillingTraffic
                                {
                                    CoreCdrId = new[] { sms.CoreCdrId },
                                    CustomerId = sms.CustomerId,
                                    UserId = sms.UserId,
                                    ANumber = sms.SrcNumber,
                                    BNumber = sms.DstNumber,
                                    StartDate = sms.CallDate,
                                    Duration = sms.MessageLength,
                                    PriceIncludedInPackage = packageInclude,
                                    Price = packageInclude ? 0 : (debit.Fee + debit.StartFee),
                                    Vat = (packageInclude ? 0 : (debit.Fee + debit.StartFee)) * 0.25,
                                    VatRate = 25,
                                    Product = debit.Product,
                                    ProductId = debit.ProductId,
                                    ProductName = debit.ProductType.GetEnumDescription(),
                                    Destination = debit.Destination,
                                    DestinationSpecification = debit.DestinationSpecification,
                                    Cost = sms.Cost,
                                    LastPriced = DateTime.Now,
                                    Fee = Convert.ToDecimal(debit.Fee),
                                    StartFee = Convert.ToDecimal(debit.StartFee),
                                    BillingId = sms.Id
                                };
                        }
                        else
                        {
                            // The update branch leaves the CDR ids, numbers, start date and
                            // duration as stored and refreshes only the owner, pricing and cost
                            // fields.
                            or.CustomerId = sms.CustomerId;
                            or.UserId = sms.UserId;
                            or.PriceIncludedInPackage = packageInclude;
                            or.Price = packageInclude ? 0 : (debit.Fee + debit.StartFee);
                            or.Vat = or.Price * 0.25;
                            or.VatRate = 25;
                            or.Product = debit.Product;
                            or.ProductId = debit.ProductId;
                            or.ProductName = debit.ProductType.GetEnumDescription();
                            or.Destination = debit.Destination;
                            or.DestinationSpecification = debit.DestinationSpecification;
                            or.Cost = sms.Cost;
                            or.LastPriced = DateTime.Now;
                            or.Fee = Convert.ToDecimal(debit.Fee);
                            or.StartFee = Convert.ToDecimal(debit.StartFee);
                            or.BillingId = sms.Id;
                        }
                        RavenService.StoreEntity(or);
                        sms.IsPriced = DateTime.Now;
                        or = null;
                    }
                    catch (Exception ex)
                    {
                        // Only the exception message is logged here; the message is still saved
                        // and counted below.
                        _logger.LogError(ex.Message);
                    }

                    processed++;
                    RavenService.Upsert(sms);
                }

                _logger.LogInformation($"Behandlat {processed} SMS");
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception e)
            {

                _logger.LogError(e.Message);
                throw;
            }

            try
            {
                _logger.LogInformation($"Start Offl Repriceing");
                int offlProcessed = 0;
                using var session = RavenService.OpenSession();
                IRavenQueryable<BillingOffl> query;
                // Offline charges with SubRecordType ADD are left out here and handled in the next
                // pass.
                if (CustomerId == null)
                {
                    query = session.Query<BillingOffl>()
                        .Where(_ =>
                            _.CustomerId != null &&
                            _.IsPriced == null &&
                            _.StartCall >= Start &&
                            _.StartCall <= End &&
                            _.SubRecordType != "ADD"
                        );
                }
                else
                {
                    query = session.Query<BillingOffl>()
                        .Where(_ =>
                            _.CustomerId == CustomerId &&
                            _.StartCall >= Start &&
                            _.StartCall <= End &&
                            _.SubRecordType != "ADD"
                        );
                }

                var stream = session.Advanced.Stream(query, out StreamQueryStatistics stats);

                _logger.LogInformation("Stating Offl Billing TotalResults: " + stats.TotalResults);

                while (stream.MoveNext())
                {
                    var offl = stream.Current.Document;

                    if (offl.CustomerId == null)
                        continue;

                    Debug = $"OFFL CoreCdrId {offl.CoreCdrId} APart: {offl.A_Party_Number} BPart: {offl.B_Party_Number}";
                    try
                    {
                        // Offline records are tied to their traffic record by BillingId, not by
                        // CoreCdrId.
                        var or = RavenService.Get<BillingTraffic>(_ => _.BillingId == offl.Id);

                        // Offline records are not sent to the price calculator and never draw on a
                        // package: price, VAT and VAT rate are copied from the record's charge
                        // fields, and the product is always BET.
                        var type = PriceCalculator.CallType.BET;

                        if (or is null)
                        {
                            or =
                                new BillingTraffic
                                {
                                    CoreCdrId = new[] { offl.CoreCdrId },
                                    CustomerId = offl.CustomerId,
                                    UserId = offl.UserId,
                                    ANumber = offl.A_Party_Number,
                                    BNumber = offl.B_Party_Number,
                                    StartDate = offl.StartCall,
                                    Duration = offl.Duration,
                                    Price = offl.ChargeExclVat,
                                    Vat = offl.ChargeVat,
                                    VatRate = offl.ChargeVatRate,
                                    Product = type.ToString(),
                                    ProductId = (short)type,
                                    ProductName = type.GetEnumDescription(),
                                    Destination = offl.ProviderName,
                                    DestinationSpecification = offl.PartnerDesc,
                                    Cost = offl.ChargeExclVat,
                                    LastPriced = DateTime.Now,
                                    Fee = Convert.ToDecimal(offl.ChargeVatRate),
                                    StartFee = 0,
                                    BillingId = offl.Id
                                };
                        }
                        else
                        {
                            or.CustomerId = offl.CustomerId;
                            or.UserId = offl.UserId;
                            or.Price = offl.ChargeExclVat;
                            or.Vat = offl.ChargeVat;
                            or.VatRate = offl.ChargeVatRate;
                            or.Product = type.ToString();
                            or.ProductId = (short)type;
                            or.ProductName = type.GetEnumDescription();
                            or.Destination = offl.ProviderName;
                            or.DestinationSpecification = offl.PartnerDesc;
                            or.Cost = offl.ChargeExclVat;
                            or.LastPriced = DateTime.Now;
                            or.Fee = Convert.ToDecimal(offl.ChargeVatRate);
                            or.StartFee = 0;
                            or.BillingId = offl.Id;
                        }
                        RavenService.StoreEntity(or);
                        offl.IsPriced = DateTime.Now;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex.Message);
                    }

                    offlProcessed++;
                    RavenService.Upsert(offl);
                }

                _logger.LogInformation($"Behandlat {offlProcessed} SMS");
            }
            catch (OperationCanceledException)
            {
                // As above, cancellation here returns before the ADD pass.
                return;
            }
            catch (Exception e)
            {
                _logger.LogError(e.Message);
                throw;
            }

            try
            {
                _logger.LogInformation($"Start Add service Repriceing");
                int offlProcessed = 0;
                using var session = RavenService.OpenSession();
                IRavenQueryable<BillingOffl> query;
                if (CustomerId == null)
                {
                    query = session.Query<BillingOffl>()
                        .Where(_ =>
                            _.CustomerId != null &&
                            _.IsPriced == null &&
                            _.StartCall >= Start &&
                            _.StartCall <= End &&
                            _.SubRecordType == "ADD"
                        );
                }
                else
                {
                    // With a customer the ADD pass, like the others, takes every ADD record in the
                    // window, priced or not.
                    query = session.Query<BillingOffl>()
                        .Where(_ =>
                            _.CustomerId == CustomerId &&
                            _.StartCall >= Start &&
                            _.StartCall <= End &&
                            _.SubRecordType == "ADD"
                        );
                }

                var stream = session.Advanced.Stream(query, out StreamQueryStatistics stats);

                _logger.LogInformation("Stating ADD Billing TotalResults: " + stats.TotalResults);

                while (stream.MoveNext())
                {
                    var offl = stream.Current.Document;

                    if (offl.CustomerId == null)
                        continue;

                    Debug = $"OFFL CoreCdrId {offl.CoreCdrId} APart: {offl.A_Party_Number} BPart: {offl.B_Party_Number}";

                    try 
                    {
                        var or = RavenService.Get<BillingTraffic>(_ => _.BillingId == offl.Id);

                        // Same copying as the offline pass with product ADD, except that
                        // Destination and DestinationSpecification are filled from PartnerDesc and
                        // ProviderName in the reverse order.
                        var type = PriceCalculator.CallType.ADD;

                        if (or is null)
                        {
                            or =
                                new BillingTraffic
                                {
                                    CoreCdrId = new[] { offl.CoreCdrId },
                                    CustomerId = offl.CustomerId,
                                    UserId = offl.UserId,
                                    ANumber = offl.A_Party_Number,
                                    BNumber = offl.B_Party_Number,
                                    StartDate = offl.StartCall,
                                    Duration = offl.Duration,
                                    Price = offl.ChargeExclVat,
                                    Vat = offl.ChargeVat,
                                    VatRate = offl.ChargeVatRate,
                                    Product = type.ToString(),
                                    ProductId = (short)type,
                                    ProductName = type.GetEnumDescription(),
                                    Destination = offl.PartnerDesc,
                                    DestinationSpecification = offl.ProviderName,
                                    Cost = offl.ChargeExclVat,
                                    LastPriced = DateTime.Now,
                                    Fee = Convert.ToDecimal(offl.ChargeVatRate),
                                    StartFee = 0,
                                    BillingId = offl.Id
                                };
                        }
                        else
                        {
                            or.CustomerId = offl.CustomerId;
                            or.UserId = offl.UserId;
                            or.Price = offl.ChargeExclVat;
                            or.Vat = offl.ChargeVat;
                            or.VatRate = offl.ChargeVatRate;
                            or.Product = type.ToString();
                            or.ProductId = (short)type;
                            or.ProductName = type.GetEnumDescription();
                            or.Destination = offl.PartnerDesc;
                            or.DestinationSpecification = offl.ProviderName;
                            or.Cost = offl.ChargeExclVat;
                            or.LastPriced = DateTime.Now;
                            or.Fee = Convert.ToDecimal(offl.ChargeVatRate);
                            or.StartFee = 0;
                            or.BillingId = offl.Id;
                        }
                        RavenService.StoreEntity(or);
                        offl.IsPriced = DateTime.Now;
                    }
                    catch (Exception ex)
                    {
                       _logger.LogError(ex.Message);
                    }

                    offlProcessed++;
                    // Each ADD record that reaches here is saved, whether or not its traffic
                    // record was stored.
                    RavenService.Upsert(offl);
                }

               _logger.LogInformation($"Behandlat {offlProcessed} ADD");
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception e)
            {
                _logger.LogError(e.Message);
                throw;
            }

            // Reached only when all four passes finish; the early returns and rethrows above leave
            // the method before this line.
            _processing = false;
        }
    }
}
