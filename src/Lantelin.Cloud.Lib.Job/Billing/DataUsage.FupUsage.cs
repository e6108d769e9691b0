/*
 * Computes per-user data usage and roaming charges from billing records created in the last hour,
 * in a partial class whose Hangfire jobs run on the billing queue. CalculateUsage walks the
 * distinct users found in that window and passes each to the per-user int overload, logging
 * failures so one user does not stop the rest. CalculateFupUsage reloads one user's hour of
 * records, makes sure the business service-usage row exists, and once usage reaches 100% also
 * makes sure the FUP row exists and works out the agreement package cost. It then sorts traffic
 * into home and roaming buckets and may request a speed-reduction change. GetRpsPrice prices
 * roaming records and can fill in and save their country and region, and the caller reads those
 * fields afterwards.
 */
using CloudDAL.Adapter54.DatabaseSpecific;
using CloudDAL.Adapter54.EntityClasses;
using Lantelin.Cloud.Core.Class;
using Lantelin.Cloud.Core.Results;
using Lantelin.Cloud.Core.Types;
using Lantelin.Cloud.Lib.MsSql;
using Hangfire;
using Microsoft.Extensions.Logging;
using SD.LLBLGen.Pro.LinqSupportClasses;

namespace Lantelin.Cloud.Lib.Job.Billing;

[Queue("billing")]
public partial class DataUsage {
    public bool _processing;
    /// <summary>
    /// Every read and save in this class goes through this service.
    /// </summary>
    private UnitiService _unitiService;
    private readonly ILogger _logger;

    public DataUsage(UnitiService unitiService, ILogger<DataUsage> logger) {
        _unitiService = unitiService;
        _logger = logger;
    }

    /// <summary>
    /// Cancellation is checked once here and then only between users, so a user already in progress
    /// always finishes.
    /// </summary>
    public async Task CalculateUsage(CancellationToken token) {
        token.ThrowIfCancellationRequested();

        // The 60-minute window is measured from DateTime.Now, the local clock, at the moment the
        // query is built.
        var data = await _unitiService.GetAll<BillingDataEntity>(
             _ => _.UserId != null && _.Created >= DateTime.Now.AddMinutes(-60));

        // DistinctBy keeps one record per UserId, so a user is processed once per run however many
        // records it has. The query already excludes null UserId, so userId.Value has a value.
        foreach (int? userId in data?.Data.DistinctBy(a => a.UserId).Select(a => a.UserId)) {
            try {
                await CalculateUsage(userId.Value);
            } catch (Exception e) {
                // The exception is logged with the user id and the loop carries on with the next
                // user.
                _logger.LogError(e, $"CalculateUsage UserId:{userId.Value}");
            }

            // Checked after each user, so a cancelled run stops at the next user boundary.
            if (token.IsCancellationRequested) {
                break;
            }
        }
    }


    #region Calculate FUP data usage

    public async Task CalculateFupUsage(int UserId) {
        // Reloads the same 60-minute window for this user alone, so records that arrived after the
        // caller's query are included too.
        var data = await _unitiService.GetAll<BillingDataEntity>(_ => _.UserId == UserId && _.Created >= DateTime.Now.AddMinutes(-60));
        long DataUp = 0;
        long DataDown = 0;
        decimal RpsPrice = 0;
        decimal RpsPriceBusiness = 0;
        decimal RpsPriceFup = 0;
        var reserved = 0;
        // Keys are FixServiceBucketType names and values are whole megabytes summed per bucket.
        Dictionary<string, decimal> cap = new Dictionary<string, decimal>();
        /*AGREEGAT*/
        decimal CostAgreeget = 0; ///fakturacia
        decimal CostFixAgreeget = 0; ///fakturacia
        /*FUP*/
        decimal resetFeeFup = 0;///fakturacia
        // A user with no service gets null Data here, which sends control to the else branch
        // below.
        Result<ServiceEntity> serviceResult = await _unitiService.Get<ServiceEntity>(_ => _.UserId == UserId,
            p => p.Prefetch(f => f.User));

        // The comparison with true sends both a missing service and a null flag to the non-FUP
        // branch.
        if (serviceResult.Data?.FupBilling == true) {
            /*BUSINIESS*/
            decimal? BillShockBusinessDefaultData = 0;
             var serviceUsageResultBusiness = await _unitiService.Get<ServiceUsageEntity>(
                a => a.ServiceId == serviceResult.Data.ServiceId && a.Type == ServiceType.Business);
            // On the first run for a service, the business usage row is created from the business
            // defaults.
            if (serviceUsageResultBusiness.Data == null) {
                var serviceDefaultBusiness = (await _unitiService.Get<ServiceDefaultEntity>(_ => _.Type == ServiceType.Business)).Data!;

                // BillshockLimit is the product of SMS, minutes and MB cast to short, e.g. 2 × 3 ×
                // 100 = 600. The cast keeps only the low 16 bits of larger products.
                var result = await _unitiService.Save(new ServiceUsageEntity {
                    MegabytesUsage = 0,
                    ServiceId = serviceResult.Data.ServiceId,
                    BillShockReduceLimit = serviceDefaultBusiness.SpeedReduction,
                    BillShockReduceLimitRequest = null,
                    BillshockLimit = (short)(
                        serviceDefaultBusiness.BillShockSms *
                        serviceDefaultBusiness.BillShockMinutes *
                        serviceDefaultBusiness.BillShockMb),
                    BillShockBusinessDefaultData = serviceDefaultBusiness.BusinessData,
                    BillShockMinutes = serviceDefaultBusiness.BillShockMinutes,
                    BillShockSms = serviceDefaultBusiness.BillShockSms,
                    BillShockMb = serviceDefaultBusiness.BillShockMb,
                    BillShockRestDataForDownload = serviceDefaultBusiness.RestDataForDownload,
                    BillShockLastReset = DateTime.Now,
                    AcceptableMaxLimit = serviceDefaultBusiness.AcceptableMaxLimit,
                    Type = ServiceType.Business
                });
                BillShockBusinessDefaultData = serviceDefaultBusiness.BusinessData;
            }
            else {
                BillShockBusinessDefaultData = serviceUsageResultBusiness.Data.BillShockBusinessDefaultData;
            }

            /*FUP*/
            if (serviceResult.Data?.UsagePercentage >= 100) {
                // The FUP row is fetched or created by the factory. Unlike the business row, a new
                // FUP row gets BillShockLastReset left null.
                var serviceUsageResultFup = await  _unitiService.GetOrInsert<ServiceUsageEntity>(
                    a => a.ServiceId == serviceResult.Data.ServiceId && a.Type == ServiceType.Fup,
                    async predicate => {
                        var serviceDefaultFup = (await _unitiService.Get<ServiceDefaultEntity>(_ => _.Type == ServiceType.Fup)).Data!;

                        return await _unitiService.Save(new ServiceUsageEntity {
                            MegabytesUsage = 0,
                            ServiceId = serviceResult.Data.ServiceId,
                            BillShockReduceLimit = serviceDefaultFup.SpeedReduction,
                            BillShockReduceLimitRequest = null,
                            BillshockLimit = (short)(
                                serviceDefaultFup.BillShockSms *
                                serviceDefaultFup.BillShockMinutes *
                                serviceDefaultFup.BillShockMb),
                            BillShockBusinessDefaultData = serviceDefaultFup.BusinessData,
                            BillShockMinutes = serviceDefaultFup.BillShockMinutes,
                            BillShockSms = serviceDefaultFup.BillShockSms,
                            BillShockMb = serviceDefaultFup.BillShockMb,
                            BillShockRestDataForDownload = serviceDefaultFup.RestDataForDownload,
                            BillShockLastReset = null,
                            AcceptableMaxLimit = serviceDefaultFup.AcceptableMaxLimit,
                            Type = ServiceType.Fup,
                        });
                    });

                /*AGREGAT*/
                var serviceAgreements = await _unitiService.GetAllAsPaging<AgreementEntity>(
                    a => a.ServiceId == serviceResult.Data.ServiceId &&
                         a.Running && a.ServiceType == ServiceType.Fup.ToString(),
                    p => p.Prefetch(a => a.AgreementProduct));
                // Agreements are filtered in memory to those with no end date or an end date still
                // in the future.
                var agreements = serviceAgreements.Data.Where(a => a.EndDate == null || a.EndDate > DateTime.Now)
                    .ToList();
                foreach (var a in agreements) {
                    // With RenewAfterMonth 12, a start 13 months ago gives basic minus discount
                    // rounded to 2 places, while a start 3 months ago gives the discount price
                    // alone. Single throws unless exactly one RenewAfterMonth product exists, and
                    // First throws if none matches.
                    if (a.StartDate <= DateTime.Now.AddMonths(
                            -a.Product.Single(p => p.Name == LicenseProduct.RenewAfterMonth)
                                .Value) &&
                        (a.EndDate == null || a.EndDate > DateTime.Today)) {
                        CostAgreeget = Math.Round(a.Product.First(p => p.Name == LicenseProduct.DataPackageBasic).Price -
                                                  a.Product.First(p => p.Name == LicenseProduct.DataPackageDiscount).Price,2);
                    } else {
                        CostAgreeget = a.Product.First(p => p.Name == LicenseProduct.DataPackageDiscount).Price;
                    }
                    // Each iteration overwrites both costs, so the values left are those of the
                    // last agreement in the list.
                    CostFixAgreeget = 0;
                }
                // Null counts and fees count as 0, e.g. 3 resets × 2.50 = 7.50.
                resetFeeFup = (serviceResult.Data.FupResetCount ?? 0) * (serviceUsageResultFup.Data.BillingResetFee ?? 0);
            }


            // A null result or null Data gives an empty loop.
            foreach (var item in data?.Data ?? []) {
                DataUp += item.DataUp;
                DataDown += item.DataDown;

                long dataSum = item.DataDown + item.DataUp;
                // The integer division runs before conversion and truncates to whole MiB:
                // 1,572,864 bytes gives 1 and 900,000 bytes gives 0.
                decimal dataSumMb = dataSum / (1024 * 1024);
                // GetRpsPrice may fill RoamingCountry and RoamingRegion on this same item, so it
                // runs before the region test below.
                decimal price = await GetRpsPrice([item]);

                RpsPrice += price;

                DateTime MaxDate = item.Created.Date;

                // EU/EES roaming counts in both RoamingEU and the combined Roaming bucket. Any
                // other roaming, including a null region, goes to RoamingOther and Roaming, and
                // non-roaming traffic goes only to Home.
                if (item.Roaming && item.RoamingRegion == "EU/EES") {
                    RpsPriceFup += price;
                    Usage(FixServiceBucketType.RoamingEU, dataSum);
                    Usage(FixServiceBucketType.Roaming, dataSum);
                } else if (item.Roaming && item.RoamingRegion != "EU/EES") {
                    RpsPriceFup += price;
                    Usage(FixServiceBucketType.RoamingOther, dataSum);
                    Usage(FixServiceBucketType.Roaming, dataSum);
                } else {
                    Usage(FixServiceBucketType.Home, dataSum);
                }

                // The local function captures dataSumMb, item and MaxDate from the current
                // iteration. A new key starts from the same truncated MiB value, computed from its
                // own parameter.
                void Usage(FixServiceBucketType param, long dataSum) {
                    if (cap.ContainsKey(param.ToString())) {
                        cap[param.ToString()] += dataSumMb;
                    } else {
                        cap[param.ToString()] = dataSum / (1024 * 1024);
                    }

                    if (MaxDate < item.Created.Date) {
                        MaxDate = item.Created.Date;
                    }
                }


                // Looks up the usage row whose Created equals this item's date, prefetching its
                // User and that user's SharedData.
                var serviceUsageResult =
                    await _unitiService.Get<ServiceUsageEntity>(a =>
                            a.ServiceId == serviceResult.Data.ServiceId &&
                            a.Created == MaxDate,
                        p => p.Prefetch<UserEntity>(s => s.User)
                            .SubPath(t => t.Prefetch(p => p.SharedData)));

                /* preplasanie nevyuzitych dat */

                var sharedDatas = (await _unitiService.Get<SharedDataEntity>(
                    s => s.Roaming == item.Roaming && s.UserId == item.UserId,
                    p => p.Prefetch(f => f.User))).Data;

                // Reserved comes from the shared-data row matching the user and the roaming flag,
                // or 0 if there is none. It is overwritten on every item.
                reserved = sharedDatas?.Reserved ?? 0;


                decimal monthlyFee = 0;
                // The FUP defaults are reloaded for every item and supply the speed reduction
                // compared below.
                var serviceDefault = (await _unitiService.Get<ServiceDefaultEntity>(_ => _.Type == ServiceType.Fup)).Data!;
                // A monthly fee is taken only on the first day of the month by the local clock and
                // only when reserved > 0. It is the price of the open ReservedGb license, or 0.
                if (reserved > 0 && DateTime.Now.Day == 1) {
                    monthlyFee = serviceResult.Data.License
                        .FirstOrDefault(l => l.BillingEnd == null && l.ProductName == LicenseProduct.ReservedGb)?
                        .Price ?? 0;
                }


                var usageEntity = serviceUsageResult.Data;

                // Kontrola resetu na zaciatku obdobia
                if (usageEntity.BillShockLastReset == null || MaxDate >= usageEntity.BillShockLastReset.Value.AddMonths(1)) {
                    // Reached when no reset is recorded, or when the item's date is at least one
                    // month after the last reset: the 5th of the next month qualifies, the 4th
                    // does not.
                    if (usageEntity.BillShockReduceLimit != serviceDefault.SpeedReduction) {
                        // IsNew = false makes LLBLGen update the existing row identified by
                        // ServiceUsageId. Only the request field is set; BillShockReduceLimit
                        // itself is not changed here.
                        var result = await _unitiService.Save(new ServiceUsageEntity() { IsNew = false,
                            ServiceUsageId = usageEntity.ServiceUsageId,
                            BillShockReduceLimitRequest = serviceDefault.SpeedReduction,
                        });
                    }
                }
            }

            // BillingUsa is replaced by this run's total rather than added to, on the in-memory
            // service entity.
            if (serviceResult.Data!.FupBilling == true) {
                serviceResult.Data.BillingUsa = RpsPrice;
                serviceResult.Data.BusinessUsa = RpsPriceBusiness;
            }


        } else {
            // The non-FUP path only prices usage: no buckets, agreements or speed-reduction
            // requests.
            if (serviceResult.Data != null) {
                foreach (var item in data?.Data ?? []) {
                    DataUp += item.DataUp;
                    DataDown += item.DataDown;
                    RpsPrice += await GetRpsPrice([item]);
                }
            }

            if (serviceResult.Data?.CustomerLicense != null) {
                // Unlike the FUP path, the price is added onto the existing BillingUsed.
                serviceResult.Data.BillingUsed += RpsPrice;
            }
        }
    }

    /// <summary>
    /// Sums prices over the given records; the callers here always pass one record. Non-roaming
    /// records add nothing, because only the roaming branch prices.
    /// </summary>
    private async Task<decimal> GetRpsPrice(List<BillingDataEntity> data) {
        decimal price = 0;
        foreach (var item in data) {
            // Records whose A-party MCC is "208" are skipped and cost nothing.
            if (item.A_Party_Mcc == "208") {
                continue;
            } else if (item.Roaming) {
                if (item.RoamingCountry == null && item.B_Party_Mcc != null) {
                    // Convert.ToInt16 throws on a non-numeric or out-of-range MCC string.
                    short mcc = Convert.ToInt16(item.B_Party_Mcc);
                    var RoamingPlmnid =
                        (await _unitiService.Get<RoamingPlmnidEntity>(a => a.RoamingPlmnidCode == mcc)).Data;
                    if (RoamingPlmnid != null) {
                        item.RoamingCountry = RoamingPlmnid.Country;
                        item.RoamingRegion = RoamingPlmnid.RoamingRegion?.Name;
                        // Saves the filled-in record; it is the same object the caller holds, so
                        // the caller sees the new region.
                        await _unitiService.Save(item);
                    }
                }

                // "United States" or one of these IMSI prefixes is priced from the per-country
                // table; everything else uses the zone table by region.
                if (item.RoamingCountry == "United States" ||
                    item.A_Party_Imsi.StartsWith("2080") ||
                    item.A_Party_Imsi.StartsWith("3105") ||
                    item.A_Party_Imsi.StartsWith("31026") ||
                    item.A_Party_Imsi.StartsWith("31038") ||
                    item.A_Party_Imsi.StartsWith("31064")) {
                    var priceRpsCountry =
                        (await _unitiService.Get<BillingRpsCountryPriceEntity>(a => a.Country == item.RoamingCountry))
                        .Data;
                    // Each type matches only its own branch, so all three can add. For example, 2
                    // MiB at 0.05, 3 call units at 0.20 and 1 SMS at 0.10 give 0.10 + 0.60 + 0.10
                    // = 0.80.
                    foreach (RPSPriceType type in new[] { RPSPriceType.Sms, RPSPriceType.Call, RPSPriceType.Internet }) {
                        if (type == RPSPriceType.Internet && (item.DataDown > 0 || item.DataUp > 0)) {
                            // The cast to decimal comes before the division, so fractional MiB are
                            // kept here, unlike the caller's truncated dataSumMb.
                            price += (decimal)(item.DataUp + item.DataDown) / (1024 * 1024) *
                                     priceRpsCountry.Price;
                        } else if (type == RPSPriceType.Call && (item.InCall > 0 || item.OutCall > 0)) {
                            price += (item.InCall + item.OutCall) * priceRpsCountry.PriceCall;
                        } else if (type == RPSPriceType.Sms && (item.InSms > 0 || item.OutSms > 0)) {
                            price += (item.InSms + item.OutSms) * priceRpsCountry.PriceSms;
                        }
                    }
                } else {
                    // The region used may have just been filled in from the PLMN lookup above.
                    var priceRpsZones =
                        (await _unitiService.Get<BillingRpsZonesPriceEntity>(a => a.Region == item.RoamingRegion))
                        .Data!;
                    foreach (RPSPriceType type in new[] { RPSPriceType.Sms, RPSPriceType.Call, RPSPriceType.Internet }) {
                        if (type == RPSPriceType.Internet && (item.DataDown > 0 || item.DataUp > 0)) {
                            price += (decimal)(item.DataUp + item.DataDown) / (1024 * 1024) * priceRpsZones.Price;
                        } else if (type == RPSPriceType.Call && (item.InCall > 0 || item.OutCall > 0)) {
                            price += (item.InCall + item.OutCall) * priceRpsZones.PriceCall;
                        } else if (type == RPSPriceType.Sms && (item.InSms > 0 || item.OutSms > 0)) {
                            price += (item.InSms + item.OutSms) * priceRpsZones.PriceSms;
                        }
                    }
                }
            }
        }

        // An empty list, or only skipped and non-roaming records, returns 0.
        return price;
    }



    #endregion
}
