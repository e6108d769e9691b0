/*
 * Recalculates one user's mobile data usage for the current month from the user's "EPDP" billing
 * records. It works through each IMSI found in those records and writes the totals to that
 * service's monthly ServiceUsageEntity row. It then compares the user's summed usage percentage
 * with the data bucket and any shared-data reserve, and picks the SMS warnings and LTE speed
 * profile changes to queue as Hangfire background jobs. Finally it works out a bill-shock amount
 * against the user's limit, which can queue roaming blocks, an SMS and emails. _processing is true
 * while the method runs and is set back to false on both the normal and the failing exit.
 */
using Lantelin.Cloud.Core.Results;
using Lantelin.Cloud.Lib.MsSql;
using CloudDAL.Adapter54.EntityClasses;
using holonsoft.FluentDateTime.DateTime;
using Microsoft.Extensions.Logging;
using SD.LLBLGen.Pro.LinqSupportClasses;
using Lantelin.Cloud.Core.Types;
using Lantelin.Cloud.Core.Extensions;
using Lantelin.Cloud.Core.Class;
using Lantelin.Cloud.Lib.Job.Mail;
using Lantelin.Cloud.Lib.Job.T2Prov.Jobs;
using Lantelin.Cloud.Lib.Job.T2Prov.Types;
using Lantelin.Cloud.Lib.Job.T2Prov.Services;
using static Lantelin.Cloud.Lib.Job.T2Prov.Services.LTEService;
using Lantelin.Cloud.Lib.Job.Smpp;
using Hangfire;
using System.Text.Json;

namespace Lantelin.Cloud.Lib.Job.Billing
{
    public partial class DataUsage
    {
        /// <summary>
        /// Each IMSI is handled in turn, in the order of the user's billing records. Per-IMSI state
        /// (the usage row, Result, bucket totals) is rebuilt for each IMSI, but the threshold
        /// decisions use the user-wide totals read after that IMSI's row is saved.
        /// </summary>
        public async Task CalculateUsage(int UserId)
        {
            // AllUsedProcent is both the "fully used" threshold and the multiplier that turns a
            // usage ratio into a percentage.
            int AllUsedProcent = 100;
            // ProcentCap keeps UsagePercentage just under this value, for example a computed 1200
            // is stored as 999.99.
            int ProcentCap = 1000;
            // ToWarning starts the warning band, and ToWarning + 20 (100) ends it for the 80% SMS.
            int ToWarning = 80;
            // ToBlock64k is compared with MegabytesUsage (megabytes), not with a percentage.
            int ToBlock64k = 10;
            // UsedMaxProcent splits the 80–100 range: from this value the LTE profile is lowered
            // to HalfSpeed.
            int UsedMaxProcent = 95;
            // Result is set back to NoSharedData for every IMSI before the shared-data checks, so
            // one IMSI's outcome does not carry over to the next.
            var Result = SharedDataResult.NoSharedData;
            // The flag is cleared at the end of the method and also in the catch block before the
            // exception is rethrown.
            _processing = true;
            _logger.LogDebug("Checking UserId: " + UserId);
            try
            {
                // Only "EPDP" sub-records created since local midnight on the first day of the
                // current month are loaded, so every list derived below is already limited to this
                // month.
                Result<List<BillingDataEntity>> BillingDatas = await _unitiService
                    .GetAll<BillingDataEntity>(_ =>
                        _.UserId == UserId && _.SubRecordType == "EPDP" && _.Created >= DateTime.Now.FirstDayOfMonth().BeginningOfDay());

                // A null result or an empty list ends the method with no writes.
                if (BillingDatas?.Data != null && BillingDatas.Data.Any())
                {
                    // DistinctBy keeps the first record for each A_Party_Imsi, and that record
                    // serves only as the key for grouping.
                    var distinctdata = BillingDatas.Data.DistinctBy(_ => _.A_Party_Imsi);

                    foreach (var imsi in distinctdata)
                    {
                        // The records for one IMSI are filtered out of the full list again on each
                        // loop pass. Later LINQ calls on this sequence enumerate it again.
                        var imsidatas = BillingDatas.Data.Where(_ => _.A_Party_Imsi == imsi.A_Party_Imsi);

                        string minDate = imsidatas.Min(_ => _.Created).ToShortDateString();

                        // The latest record time picks the service that was active for this IMSI
                        // at that moment.
                        var MaxDate = imsidatas.Max(_ => _.Created);
                        // Created.Date is compared with today's local midnight, so only today's
                        // records count toward EuRoaming.
                        var today = imsidatas.Where(_ => _.Created.Date.Equals(DateTime.Now.BeginningOfDay())).ToList();
                        // This uses the same lower bound as the query, so the list holds every
                        // record of this IMSI.
                        var thisMonth = imsidatas.Where(_ => _.Created >= DateTime.Now.FirstDayOfMonth().BeginningOfDay()).ToList();
                        // These records have already passed the query's local month-start filter,
                        // so this list can only be a subset of thisMonth.
                        var thisMonthUtc = imsidatas.Where(_ => _.Created >= DateTime.UtcNow.FirstDayOfMonth().AddHours(-1)).ToList(); //Summertime fix

                        // If no service matches the IMSI, the user and the MaxDate window, the
                        // IMSI is skipped with no usage row written.
                        Result<ServiceEntity?> Service = await _unitiService.Get<ServiceEntity>(_ => _.Imsi == imsi.A_Party_Imsi && _.UserId == UserId && _.FromDate <= MaxDate && (_.ToDate == null || _.ToDate >= MaxDate));

                        if (Service?.Data != null)
                        {
                            // There is one usage row per user, service, year and month. When it is
                            // missing, a new entity is filled in with those keys and saved further
                            // down.
                            Result<ServiceUsageEntity?> UsageResult = await _unitiService.Get<ServiceUsageEntity>(_ => _.UserId == UserId && _.ServiceId == Service.Data.ServiceId && _.Year == DateTime.Now.Year && _.Month == DateTime.Now.Month);
                            ServiceUsageEntity? updateEntity = UsageResult?.Data;

                            int ServiceId = Service.Data.ServiceId;

                            if (updateEntity == null)
                            {
                                updateEntity = new ServiceUsageEntity();
                                updateEntity.ServiceId = ServiceId;
                                updateEntity.UserId = UserId;
                                updateEntity.Year = DateTime.Now.Year;
                                updateEntity.Month = DateTime.Now.Month;
                            }

                            // The three sums feed three different columns: the UTC-window total
                            // becomes MegabytesUsage, today's total becomes EuRoaming, and the
                            // local-month total becomes BillshockUsedMb. Each is rounded to two
                            // decimals.
                            double ReturnBytes = Math.Round(thisMonthUtc.Sum(_ => _.PsBytesReturn).ConvertBytesToMegabytes(), 2);
                            double RomingBytes = Math.Round(today.Sum(_ => _.PsBytesReturn).ConvertBytesToMegabytes(), 2);
                            double WarningBytes = Math.Round(thisMonth.Sum(_ => _.PsBytesReturn).ConvertBytesToMegabytes(), 2);

                            updateEntity.MegabytesUsage = (decimal)ReturnBytes;
                            updateEntity.EuRoaming = (decimal) RomingBytes;
                            updateEntity.BillshockUsedMb = (decimal)WarningBytes;

                            // These are the user's mobile agreements active now: started, and with
                            // no end date or an end date still in the future.
                            Result<List<AgreementEntity>?> MobileAgreements = await _unitiService.GetAll<AgreementEntity>(_ => _.UserId == UserId && _.ServiceType == ServiceType.Mobil.ToString() && _.FromDate <= DateTime.Now && (_.ToDate == null ||_.ToDate > DateTime.Now));

                            List<AgreementEntity> agreements = MobileAgreements.Data;
                            // bucketList totals MaxVolym per ItemType over the bucket items of
                            // every active agreement. For example, two agreements with Data items
                            // of 5000 and 3000 give bucketList["Data"] = 8000.
                            Dictionary<string, decimal> bucketList = new Dictionary<string, decimal>();

                            foreach (var agr in agreements)
                            {
                                Result<List<BucketItemEntity>?> bucketItems = await _unitiService.GetAll<BucketItemEntity>(_ => _.BucketId == agr.AgreementProduct.BucketId);

                                foreach (BucketItemEntity item in bucketItems.Data)
                                {
                                    // A second item of the same type adds to the existing total
                                    // instead of replacing it.
                                    if (bucketList.ContainsKey(item.ItemType))
                                        bucketList[item.ItemType] += item.MaxVolym.Value;

                                    else
                                        bucketList.Add(item.ItemType, item.MaxVolym.Value);


                                }
                            }

                            Result = SharedDataResult.NoSharedData;
                            // If no Data item exists, TryGetValue leaves BucketMB at 0.
                            bucketList.TryGetValue(BucketItemType.Data.ToString(), out decimal BucketMB);
                            decimal SharedDataMB = 0;

                            // Shared data applies only when the user has an enabled
                            // SharedDataEntity. Its Reserved value is converted from gigabytes to
                            // megabytes and added to the user's allowance.
                            Result<SharedDataEntity?> SharedData = await _unitiService.Get<SharedDataEntity>(_ => _.UserId == updateEntity.UserId && _.Enabled);
                            if (SharedData?.Data != null)
                            {
                                SharedDataMB += (decimal)SharedData.Data.Reserved.ConvertGigabytesToMegabytes();

                                Result = SharedDataResult.UsingSharedData;
                            }

                            // A zero allowance is treated as fully used (100%), which also avoids
                            // dividing by zero.
                            if (BucketMB + SharedDataMB == 0)
                                updateEntity.UsagePercentage = AllUsedProcent;
                            else
                            {
                                // Example: 4500 MB used of a 5000 MB bucket plus 1000 MB shared
                                // gives 4500 / 6000 * 100 = 75.
                                var Procent = (updateEntity.MegabytesUsage / (BucketMB + SharedDataMB)) * AllUsedProcent;
                                updateEntity.UsagePercentage = Procent >= ProcentCap ? ProcentCap - 0.01M : Procent;
                            }
                            updateEntity.AvailableData = BucketMB + SharedDataMB;

                            // The row is saved before ServiceUsageId is read and before the
                            // per-user totals are queried, so this IMSI's new percentage and
                            // available data are part of those totals.
                            await _unitiService.Save(updateEntity, false, true, false, "System");
                            int ServiceUsageId = updateEntity.ServiceUsageId;

                            // UserTotalUsage adds up the percentages of all the user's service
                            // rows this month. Two services at 60% and 50% give 110, which already
                            // counts as over 100.
                            Result<List<ServiceUsageEntity>?> Usages = await _unitiService.GetAll<ServiceUsageEntity>(_ => _.UserId == UserId && _.Year == DateTime.Now.Year && _.Month == DateTime.Now.Month);

                            // If it stays null, every lifted comparison below is false, so no
                            // threshold branch fires for this IMSI.
                            decimal? UserTotalUsage = null;

                            if (Usages != null)
                                UserTotalUsage = Usages.Data.Sum(_ => _.UsagePercentage);

                            Result<List<ServiceUsageEntity>?> Usages2 = await _unitiService.GetAll<ServiceUsageEntity>(_ => _.UserId == UserId && _.Year == DateTime.Now.Year && _.Month == DateTime.Now.Month);

                            decimal? UserTotalAvailable = null;

                            // UserTotalAvailable adds up the AvailableData of the same rows. It is
                            // used below to work out how much of the user's total allowance lies
                            // beyond this IMSI's bucket.
                            if (Usages2 != null)
                                UserTotalAvailable = Usages2.Data.Sum(_ => _.AvailableData);


                            // The customer-wide shared-data pool is checked only when the user is
                            // over 100% in total and has enabled shared data. Otherwise Result
                            // stays UsingSharedData or NoSharedData.
                            if (UserTotalUsage > AllUsedProcent && SharedData?.Data != null)
                            {
                                decimal CustomerTotalReserved = 0;

                                // CustomerTotalReserved is built from the customer's license rows,
                                // which are stored as JSON. If the license or its rows are empty,
                                // it stays 0.
                                Result<CustomerLicenseEntity?> license = await _unitiService.Get<CustomerLicenseEntity>(_ => _.CustomerId == SharedData.Data.User.CustomerId);

                                if (!string.IsNullOrEmpty(license.Data?.LicenseRows))
                                {
                                    List<License> Licenses = JsonSerializer.Deserialize<List<License>>(license.Data.LicenseRows);

                                    foreach (License lic in Licenses)
                                    {
                                        // A SharedData license adds its Count multiplied by the
                                        // number of enabled shared-data users of the customer,
                                        // converted from gigabytes to megabytes.
                                        if (lic.LicenseType == LicenseType.SharedData)
                                        {
                                            Result<List<SharedDataEntity>?> sharedData = await _unitiService.GetAll<SharedDataEntity>(_ => _.User.CustomerId == SharedData.Data.User.CustomerId && _.Enabled);

                                            var extra = sharedData?.Data?.Count() ?? 0;

                                            CustomerTotalReserved += (decimal)(lic.Count * extra).ConvertGigabytesToMegabytes();
                                        }
                                        else
                                        {
                                            // Any other license type adds the Count of its first
                                            // product whose Adapter equals 19, if there is one.
                                            var SubProduct = lic.LicenseType.GetValueOrDefault().GetProducts().FirstOrDefault(_ => _.Adapter == 19);

                                            if (SubProduct != null)
                                                CustomerTotalReserved += (decimal)SubProduct.Count.ConvertGigabytesToMegabytes();
                                        }
                                    }

                                }

                                // This is the part of the user's total available data that is not
                                // this IMSI's own bucket. Example: 9000 MB available in total
                                // minus a 5000 MB bucket leaves 4000 MB.
                                decimal? CustomerReservedLeft = UserTotalAvailable - BucketMB;

                                // Only when that remainder is larger than the user's own reserve
                                // is the customer pool consulted. Otherwise Result stays
                                // UsingSharedData.
                                if (CustomerReservedLeft > SharedDataMB)
                                {
                                    decimal OtherUsersReserved = 0;

                                    // The query is by customer, so it includes this user's own row
                                    // when their shared data is enabled.
                                    Result<List<ServiceUsageEntity>?> OtherUsersUsages = await _unitiService.GetAll<ServiceUsageEntity>(_ => _.User.CustomerId == SharedData.Data.User.CustomerId && _.User.SharedData != null && _.User.SharedData.Enabled == true && _.Year == DateTime.Now.Year && _.Month == DateTime.Now.Month);

                                    foreach (ServiceUsageEntity item in OtherUsersUsages?.Data)
                                    {
                                        // Each user's use beyond their own reserve counts against
                                        // the pool. Users below their reserve add nothing.
                                        decimal? OtherUsersUsed = item.MegabytesUsage - (decimal)item.User.SharedData.Reserved.ConvertGigabytesToMegabytes();

                                        if (OtherUsersUsed > 0)
                                            OtherUsersReserved += (decimal)OtherUsersUsed;
                                    }

                                    Result<List<SharedDataEntity>?> sharedData = await _unitiService.GetAll<SharedDataEntity>(_ => _.User.CustomerId == SharedData.Data.User.CustomerId && _.Enabled);

                                    // The sum of MaxAllowed is in gigabytes and is converted to
                                    // megabytes below.
                                    int sharedDatas = sharedData?.Data?.Sum(_ => _.MaxAllowed) ?? 0;

                                    // Extra is the licensed pool minus what is promised to all
                                    // shared-data users and what they have already used beyond
                                    // their reserves. Example: 50000 − 20000 − 5000 = 25000 MB.
                                    decimal Extra = CustomerTotalReserved - (decimal)sharedDatas.ConvertGigabytesToMegabytes() - OtherUsersReserved;

                                    // The branch order matters. An empty pool always gives
                                    // NoDataLeft. Otherwise the user gets DataAllowed while under
                                    // their own MaxAllowed, and UsedMaxAllowed once they reach it.
                                    if (Extra <= 0)
                                        Result = SharedDataResult.NoDataLeft;

                                    else if (CustomerReservedLeft < (decimal)SharedData.Data.MaxAllowed.ConvertGigabytesToMegabytes() && Extra > 0)
                                        Result = SharedDataResult.DataAllowed;

                                    else if (CustomerReservedLeft >= (decimal)SharedData.Data.MaxAllowed.ConvertGigabytesToMegabytes())
                                        Result = SharedDataResult.UsedMaxAllowed;
                                }
                            }


                            // WarningSent and BlockedSent make each SMS fire at most once until
                            // the LTE section or a later pass clears the flag.
                            if (Result != SharedDataResult.NoSharedData)
                            {
                                _logger.LogDebug("UserId: " + imsidatas.First().UserId + " Imsi: " + imsi.A_Party_Imsi + " Available Reserved SharedData " + updateEntity.AvailableData + " " + Result);
                                // DataAllowed only sets WarningSent. No message is queued on this
                                // path.
                                if (Result == SharedDataResult.DataAllowed)
                                {
                                    if (updateEntity.WarningSent != true)
                                    {
                                        updateEntity.WarningSent = true;
                                    }
                                }
                                else if (Result == SharedDataResult.UsedMaxAllowed)
                                {
                                    // UsedMaxAllowed and NoDataLeft queue the same
                                    // SharedDataAllDataUsedNoExtra template.
                                    if (updateEntity.BlockedSent != true)
                                    {                                        
                                        BackgroundJob.Enqueue<SmppMessage>(_ => _.SendDataUsage(ServiceUsageId, Service.Data.Msisdn, SmppMessage.MessageTemplate.SharedDataAllDataUsedNoExtra));
                                        updateEntity.BlockedSent = true;
                                    }
                                }
                                else if (Result == SharedDataResult.NoDataLeft)
                                {
                                    if (updateEntity.BlockedSent != true)
                                    {
                                        BackgroundJob.Enqueue<SmppMessage>(_ => _.SendDataUsage(ServiceUsageId, Service.Data.Msisdn, SmppMessage.MessageTemplate.SharedDataAllDataUsedNoExtra));
                                        updateEntity.BlockedSent = true;
                                    }
                                }
                            }
                            else
                            {
                                // Without shared data, SMS are queued only when the user has an
                                // allowance. The 80% band runs from 80 up to, but not including,
                                // 100.
                                if (updateEntity.AvailableData > 0)
                                {
                                    _logger.LogDebug("UserId: " + imsidatas.First().UserId + " Imsi: " + imsi.A_Party_Imsi + " AvailableData " + updateEntity.AvailableData);
                                    if (UserTotalUsage >= ToWarning && UserTotalUsage < ToWarning + 20)
                                    {
                                        if (updateEntity.WarningSent != true)
                                        {                                            
                                            BackgroundJob.Enqueue<SmppMessage>(_ => _.SendDataUsage(ServiceUsageId, Service.Data.Msisdn, SmppMessage.MessageTemplate.Used80Procent));
                                            updateEntity.WarningSent = true;
                                        }
                                    }
                                    else if (UserTotalUsage >= AllUsedProcent)
                                    {
                                        if (updateEntity.BlockedSent != true)
                                        {

                                            // The "no extra" template is chosen only when
                                            // AllowPurchase is explicitly false. Null or true gets
                                            // AllDataUsed.
                                            if (Service.Data.User?.AllowPurchase == false)
                                                BackgroundJob.Enqueue<SmppMessage>(_ => _.SendDataUsage(ServiceUsageId, Service.Data.Msisdn, SmppMessage.MessageTemplate.AllDataUsedNoExtra));

                                            else
                                                BackgroundJob.Enqueue<SmppMessage>(_ => _.SendDataUsage(ServiceUsageId, Service.Data.Msisdn, SmppMessage.MessageTemplate.AllDataUsed));

                                            updateEntity.BlockedSent = true;
                                        }
                                    }
                                }
                                else
                                {
                                    // With no allowance, no SMS is queued. BlockedSent is set only
                                    // when the user is over 100% and this service has used more
                                    // than ToBlock64k megabytes.
                                    _logger.LogDebug("UserId: " + imsidatas.First().UserId + " Imsi: " + imsi.A_Party_Imsi + " No AvailableData");
                                    if (UserTotalUsage >= AllUsedProcent)
                                    {
                                        if (updateEntity.MegabytesUsage > ToBlock64k)
                                        {
                                            if (updateEntity.BlockedSent != true)
                                            {
                                                updateEntity.BlockedSent = true;
                                            }
                                        }
                                    }
                                }
                            }

                            //Lte profil
                            if (Result != SharedDataResult.NoSharedData)
                            {
                                // Staying within shared data clears both SMS flags, so the
                                // thresholds can alert again later. FullSpeed is queued only when
                                // the stored profile string differs.
                                if (Result == SharedDataResult.UsingSharedData)
                                {
                                    _logger.LogDebug("UserId: " + imsidatas.First().UserId + " Imsi: " + imsi.A_Party_Imsi + " Used: " + UserTotalUsage + "%, " + Service.Data.DataLimitedProfile + " > set FullSpeed");
                                    if (updateEntity.WarningSent == true)
                                        updateEntity.WarningSent = false;
                                    if (updateEntity.BlockedSent == true)
                                        updateEntity.BlockedSent = false;

                                    if (Service.Data.DataLimitedProfile != TemplateType.FullSpeed.ToString())
                                    {
                                        BackgroundJob.Enqueue<T2Prov.Jobs.Provisioning>(_ => _.SetLTE(ServiceId, TemplateType.FullSpeed));
                                    }
                                }
                                else if (Result == SharedDataResult.DataAllowed)
                                {
                                    _logger.LogDebug("UserId: " + imsidatas.First().UserId + " Imsi: " + imsi.A_Party_Imsi + " Used: " + UserTotalUsage + "%, " + Service.Data.DataLimitedProfile + " > set HalfSpeed");
                                    if (updateEntity.BlockedSent == true)
                                        updateEntity.BlockedSent = false;

                                    // If DataLimitedProfile does not parse, Template keeps the
                                    // enum's default value and is compared as that.
                                    Enum.TryParse(Service.Data.DataLimitedProfile, out TemplateType Template);
                                    if (Template != TemplateType.HalfSpeed)
                                    {
                                        BackgroundJob.Enqueue<Provisioning>(_ => _.SetLTE(ServiceId, TemplateType.HalfSpeed));
                                    }
                                }
                                else if (Result == SharedDataResult.NoDataLeft || Result == SharedDataResult.UsedMaxAllowed)
                                {
                                    // Both pool-exhausted outcomes lower the profile to
                                    // BlockedTo64K unless it is already set.
                                    _logger.LogDebug("UserId: " + imsidatas.First().UserId + " Imsi: " + imsi.A_Party_Imsi + " Used: " + UserTotalUsage + "%, " + Service.Data.DataLimitedProfile + " > set BlockedTo64K");

                                    Enum.TryParse(Service.Data.DataLimitedProfile, out TemplateType Template);
                                    if (Template != TemplateType.BlockedTo64K)
                                    {
                                        BackgroundJob.Enqueue<Provisioning>(_ => _.SetLTE(ServiceId, TemplateType.BlockedTo64K));
                                    }
                                }
                            }
                            else
                            {
                                // Without shared data, the profile follows UserTotalUsage in
                                // bands: under 80, 80 to 95, 95 to 100, and 100 and above. A null
                                // total matches none of them and changes nothing.
                                if (UserTotalUsage < ToWarning)
                                {
                                    // Below the warning level, both SMS flags are cleared and full
                                    // speed is restored if needed.
                                    _logger.LogDebug("UserId: " + imsidatas.First().UserId + " Imsi: " + imsi.A_Party_Imsi + " Used: " + UserTotalUsage + "%, " + Service.Data.DataLimitedProfile + " > set FullSpeed");
                                    if (updateEntity.WarningSent == true)
                                        updateEntity.WarningSent = false;
                                    if (updateEntity.BlockedSent == true)
                                        updateEntity.BlockedSent = false;

                                    if (Service.Data.DataLimitedProfile != TemplateType.FullSpeed.ToString())
                                    {
                                        BackgroundJob.Enqueue<Provisioning>(_ => _.SetLTE(ServiceId, TemplateType.FullSpeed));
                                    }
                                }
                                else if (UserTotalUsage >= ToWarning && UserTotalUsage < UsedMaxProcent)
                                {
                                    // In the 80–95 band WarningSent is kept, so the 80% SMS is not
                                    // repeated. Only a profile other than FullSpeed is reset.
                                    if (Service.Data.DataLimitedProfile != TemplateType.FullSpeed.ToString())
                                    {
                                        _logger.LogDebug("UserId: " + imsidatas.First().UserId + " Imsi: " + imsi.A_Party_Imsi + " Used: " + UserTotalUsage + "%, " + Service.Data.DataLimitedProfile + " > set FullSpeed");
                                        if (updateEntity.BlockedSent == true)
                                            updateEntity.BlockedSent = false;
                                        if (Service.Data.DataLimitedProfile != TemplateType.FullSpeed.ToString())
                                        {
                                            BackgroundJob.Enqueue<Provisioning>(_ => _.SetLTE(Service.Data.ServiceId, TemplateType.FullSpeed));
                                        }
                                    }
                                }
                                else if (UserTotalUsage >= UsedMaxProcent && UserTotalUsage < AllUsedProcent)
                                {
                                    _logger.LogDebug("UserId: " + imsidatas.First().UserId + " Imsi: " + imsi.A_Party_Imsi + " Used: " + UserTotalUsage + "%, " + Service.Data.DataLimitedProfile + " > set HalfSpeed");
                                    if (updateEntity.BlockedSent == true)
                                        updateEntity.BlockedSent = false;
                                    Enum.TryParse(Service.Data.DataLimitedProfile, out TemplateType Template);
                                    // The < comparison depends on the enum's numeric order, so a
                                    // profile already ranked at or above HalfSpeed is not changed.
                                    if (Template < TemplateType.HalfSpeed)
                                    {
                                        BackgroundJob.Enqueue<Provisioning>(_ => _.SetLTE(ServiceId, TemplateType.HalfSpeed));
                                    }
                                }
                                else if (UserTotalUsage >= AllUsedProcent)
                                {
                                    _logger.LogDebug("UserId: " + imsidatas.First().UserId + " Imsi: " + imsi.A_Party_Imsi + " Used: " + UserTotalUsage + "%, " + Service.Data.DataLimitedProfile + " > set BlockedTo64K");

                                    Enum.TryParse(Service.Data.DataLimitedProfile, out TemplateType Template);
                                    // As above, BlockedTo64K is queued only if the current profile
                                    // ranks below it.
                                    if (Template < TemplateType.BlockedTo64K)
                                    {
                                        BackgroundJob.Enqueue<Provisioning>(_ => _.SetLTE(ServiceId, TemplateType.BlockedTo64K));
                                    }
                                }
                            }

                            // This save stores the SMS flags before the bill-shock calculation,
                            // which may save again.
                            await _unitiService.Save(updateEntity, false, false, false, "System");

                            // A user without service defaults gets a new row with BillShockLimit
                            // 550, saved at once and then used.
                            Result<ServiceDefaultEntity?> UserServiceDefault = await _unitiService.Get<ServiceDefaultEntity>(_ => _.UserId == Service.Data.UserId);

                            ServiceDefaultEntity? ServiceDefaults = UserServiceDefault?.Data;

                            if (ServiceDefaults == null)
                            {
                                ServiceDefaults = new ServiceDefaultEntity();
                                ServiceDefaults.UserId = UserId;
                                ServiceDefaults.BillShockLimit = 550;
                                await _unitiService.Save(ServiceDefaults, true, true, true, "System");
                            }

                            // The limit is read from the defaults after the null-forgiving
                            // operator and narrowed to short.
                            updateEntity.BillshockLimit = (short)ServiceDefaults.BillShockLimit!;

                            // Null bill-shock flags are set to false or 0, so the == false tests
                            // below can match rows that have never been set.
                            if (updateEntity.BillshockBlocked == null)
                                updateEntity.BillshockBlocked = false;

                            if (updateEntity.BillshockSent == null)
                                updateEntity.BillshockSent = false;

                            if (updateEntity.BillshockWarning == null)
                                updateEntity.BillshockWarning = false;

                            if (updateEntity.BillshockReset == null)
                                updateEntity.BillshockReset = 0;

                            if (WarningBytes > 0)
                            {
                                // The amount is priced only from this month's records whose IMSI
                                // equals the service's Imsi, and it is 0 when no data was used
                                // this month.
                                updateEntity.BillshockAmount = await GetRpsPrice([.. thisMonth.Where(_ => _.A_Party_Imsi == Service.Data.Imsi)]);
                            }
                            else
                                updateEntity.BillshockAmount = 0;

                            // Falling below 80% of the limit (for example under 440 for a limit of
                            // 550) clears the warning and sent flags, so both alerts can fire
                            // again.
                            if (updateEntity.BillshockAmount < (decimal)(updateEntity.BillshockLimit * 0.8))
                            {
                                updateEntity.BillshockWarning = false;
                                updateEntity.BillshockSent = false;
                            }

                            // The first time the amount reaches the limit, all three flags are set
                            // and saved before the outside-EU roaming blocks, SMS and emails are
                            // queued.
                            if (updateEntity.BillshockAmount >= updateEntity.BillshockLimit && updateEntity.BillshockSent == false)
                            {
                                updateEntity.BillshockBlocked = true;
                                updateEntity.BillshockSent = true;
                                updateEntity.BillshockWarning = true;
                                await _unitiService.Save(updateEntity, false, true, false, "System");

                                BackgroundJob.Enqueue<Provisioning>(_ => _.RoamingResPS(ServiceId, true, BlockingType.BlockOutsideEU));
                                BackgroundJob.Enqueue<Provisioning>(_ => _.RoamingAreaLTE(ServiceId, true, BlockingType.BlockOutsideEU));
                                BackgroundJob.Enqueue<SmppMessage>(_ => _.SendDataUsage(ServiceUsageId, Service.Data.Msisdn, SmppMessage.MessageTemplate.BillShockBlocked));
                                BackgroundJob.Enqueue<Email>(_ => _.SendDataUsage(ServiceUsageId, "billing-alerts@provider.example", "BillShock", SmppMessage.MessageTemplate.BillShockBlocked));
                                BackgroundJob.Enqueue<Email>(_ => _.SendDataUsage(ServiceUsageId, "billing-alerts@provider.example", "BillShock", SmppMessage.MessageTemplate.BillShockBlocked, new object[] { updateEntity.BillshockLimit }));
                            }
                            else if (updateEntity.BillshockAmount >= (decimal)(updateEntity.BillshockLimit * 0.8) && updateEntity.BillshockWarning == false)
                            {
                                // The row is saved here before BillshockWarning is set. That later
                                // change is stored by the IsDirty save at the end.
                                await _unitiService.Save(updateEntity, false, true, false, "System");
                                BackgroundJob.Enqueue<SmppMessage>(_ => _.SendDataUsage(ServiceUsageId, Service.Data.Msisdn, SmppMessage.MessageTemplate.BillShock80Procent));
                                BackgroundJob.Enqueue<Email>(_ => _.SendDataUsage(ServiceUsageId, "billing-alerts@provider.example", "BillShock", SmppMessage.MessageTemplate.BillShock80Procent));
                                BackgroundJob.Enqueue<Email>(_ => _.SendDataUsage(ServiceUsageId, "billing-alerts@provider.example", "BillShock", SmppMessage.MessageTemplate.BillShock80Procent, new object[] { updateEntity.BillshockLimit }));
                                updateEntity.BillshockWarning = true;
                            }

                            // This save runs only when something changed after the last save, such
                            // as the warning flag set just above.
                            if (updateEntity.IsDirty)
                            {
                                await _unitiService.Save(updateEntity, false, true, false, "System");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception stops work on the remaining IMSIs, is logged, clears _processing
                // and is rethrown to the caller.
                _logger.LogError(ex, "CalculateUsage");
                _processing = false;
                throw;
            }

            // This is reached only after every IMSI has been processed without an exception.
            _processing = false;
        }
    }
}
