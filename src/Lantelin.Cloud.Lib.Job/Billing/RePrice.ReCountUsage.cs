/*
 * Recomputes monthly bucket limits and usage for voice users of one customer, or of all customers
 * when CustomerId is null, for the month containing the given date. Agreements active in that
 * month are loaded with their product. For each hosted or mobile voice agreement, bucket items are
 * summed into per-user minute and SMS limits. Billing traffic is then counted into used minutes
 * and SMS. Each user's BucketUsage document is fetched or created, its entry for that month is
 * found or added and overwritten, and the document is upserted.
 */
using Lantelin.Cloud.Core.Types;
using Lantelin.Cloud.Lib.Database.Model.CDR;
using CloudDAL.Adapter54;
using CloudDAL.Adapter54.EntityClasses;
using CloudDAL.Adapter54.InformationClasses;
using CloudDAL.Adapter54.Linq;
using CloudDAL.Adapter54.RelationClasses;
using Lantelin.Cloud.Core.Results;
using Lantelin.Cloud.Lib.Database.RavenDb;
using Lantelin.Cloud.Lib.MsSql;
using Lantelin.Cloud.Lib.Mqtt;
using Hangfire;
using Hangfire.Console;
using Hangfire.Server;
using holonsoft.FluentDateTime.DateTime;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using SD.LLBLGen.Pro.ORMSupportClasses;
using SD.LLBLGen.Pro.QuerySpec;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Lantelin.Cloud.Lib.Job.Billing
{
    public partial class RePrice
    {

        public async Task ReCountUsage(PerformContext console, CancellationToken token, int? CustomerId, DateTime? date = null)
        {
            token.ThrowIfCancellationRequested();

            // Without a date the current month is used; start and end span from the first day at
            // the start of the day to the last day at the end of the day.
            if (!date.HasValue)
                date = DateTime.Now;
            var start = date.Value.FirstDayOfMonth().BeginningOfDay();
            var end = date.Value.LastDayOfMonth().EndOfDay();
            _logger.LogInformation($"ReCountUsage for CustomerId: {CustomerId}");

            _processing = true;
            // An agreement is active when it starts on or before the month end and has no end date
            // or ends after the month start.
            var agreements = (await _unitiService.GetAll<AgreementEntity>(_ =>
                   (_.CustomerId == CustomerId || CustomerId == null) &&
                   _.FromDate <= end && (_.ToDate == null || (_.ToDate > start))
                   , p => p
                    .Prefetch(p => p.AgreementProduct)))
                    ?.Data.ToList();


            // Keyed by UserId, where a null user becomes 0, and kept across agreements, so a user
            // with two voice agreements gets both totals: bucket items of 100 and 200 minutes give
            // 300.
            Dictionary<int, decimal> maxMins = new();
            Dictionary<int, decimal> maxSms = new();
            _logger.LogInformation("Start ReCountUsage");
            try
            {
                // Only voice agreements not terminated before the month start count.
                foreach (var serv in agreements.Where(a => (a.ServiceType == ServiceType.HostedVoice.ToString()
                    || a.ServiceType == ServiceType.MobileVoice.ToString())
                                            && (a.TerminatedFrom == null || a.TerminatedFrom >= start)))
                {
                    maxMins.TryAdd(serv.UserId.GetValueOrDefault(), 0);
                    maxSms.TryAdd(serv.UserId.GetValueOrDefault(), 0);

                    var buckets = (await _unitiService.GetAll<BucketItemEntity>(_ =>
                          _.BucketId == serv.AgreementProduct.BucketId
                          ))?.Data;
                    foreach (var bucket in buckets)
                    {
                        // HostedVoice items add to minutes and "SMS" items add to SMS; a null
                        // MaxVolym adds 0.
                        if (bucket.ItemType == ServiceType.HostedVoice.ToString())
                            maxMins[serv.UserId.GetValueOrDefault()] += bucket.MaxVolym.GetValueOrDefault();


                        if (bucket.ItemType == "SMS")
                            maxSms[serv.UserId.GetValueOrDefault()] += bucket.MaxVolym.GetValueOrDefault();



                    }




                    // A new document gets the id BucketUsages/{UserId} and is stored before the
                    // month entry is filled in.
                    var bucketUsage = RavenService.Get<BucketUsage>(bucket => bucket.UserId == serv.UserId);
                    if (bucketUsage == null)
                    {
                        bucketUsage = new Lib.Database.Model.CDR.BucketUsage()
                        {
                            Id = $"BucketUsages/{serv.UserId}",
                            CustomerId = serv.CustomerId,
                            UserId = serv.UserId.GetValueOrDefault()
                        };
                        RavenService.StoreEntity(bucketUsage);
                    }
                    if (bucketUsage.BucketAvalables == null)
                        bucketUsage.BucketAvalables = new();
                    // The entry is matched with start, but a new one takes end's month and year,
                    // which are the same month.
                    var currentUsage = bucketUsage.BucketAvalables.FirstOrDefault(b => b.IsDataFromMonth(start));
                    if (currentUsage == null)
                    {
                        currentUsage = new BucketAvalable()
                        {
                            Month = end.Month,
                            Year = end.Year,
                            MaxCallMinutes = (int)maxMins[serv.UserId.GetValueOrDefault()],
                            MaxSMS = (int)maxSms[serv.UserId.GetValueOrDefault()]
                        };
                        bucketUsage.BucketAvalables.Add(currentUsage);
                    }
                    else
                    {
                        currentUsage.MaxCallMinutes = (int)maxMins[serv.UserId.GetValueOrDefault()];
                        currentUsage.MaxSMS = (int)maxSms[serv.UserId.GetValueOrDefault()];

                    }

                    // Reset before summing so that rerunning the job for a month replaces the
                    // total instead of adding to it.
                    currentUsage.UsedCallMinutes = 0;
                    // Only traffic marked as included in the package counts, and the Global
                    // incoming, outgoing and surcharge products are left out.
                    foreach (var item in (await _unitiService.GetAll<BillingTrafficEntity>(item =>

                       item.StartDate >= end.BeginningOfMonth().BeginningOfDay() && item.StartDate <= end.EndOfMonth().EndOfDay()
                       && item.UserId == serv.UserId
                       && item.PriceIncludedInPackage == true
                       && item.ProductId != (short)ProductCodes.GlobalIncoming && item.ProductId != (short)ProductCodes.GlobalOutgoing && item.ProductId != (short)ProductCodes.GlobalSurcharge
                       ))?.Data)
                    {
                        if (item.Duration != null)
                            currentUsage.UsedCallMinutes += (int)Math.Ceiling(TimeSpan.FromSeconds((long)item.Duration.Value).TotalMinutes);

                    }
                    // SMS usage is the number of zero-priced Global outgoing or surcharge rows in
                    // the month; a null result gives 0.
                    currentUsage.UsedSMS = (await _unitiService.Count<BillingTrafficEntity>(item =>

                     item.StartDate >= end.BeginningOfMonth().BeginningOfDay() && item.StartDate <= end.EndOfMonth().EndOfDay()
                     && item.UserId == serv.UserId
                     && item.Price == 0
                     && (item.ProductId == (short)ProductCodes.GlobalOutgoing || item.ProductId == (short)ProductCodes.GlobalSurcharge)
                     ))?.Data ?? 0;



                    // The save comes before the cancellation check, so the current user's document
                    // is written in full before the job stops.
                    RavenService.Upsert(bucketUsage);
                    if (token.IsCancellationRequested)
                    {
                        _logger.LogInformation("IsCancellationRequested");

                        // Returning here skips the "Done" log.
                        return;
                    }



                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the job quietly, without logging an error.
                return;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
                // Other errors are logged and rethrown, so the job still fails.
                throw;
            }
            _logger.LogInformation("Done");
        }
    }

}
