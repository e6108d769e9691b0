/*
 * Answers subscriber text messages that arrive over SMPP and queues a reply SMS for each one whose
 * sender matches an active service. ReceivedOrder finds that service by the sender number and
 * normalises the text into a keyword. The keyword picks an action: a billshock reset with roaming
 * provisioning, a data package purchase that creates an agreement and a billing record, or a usage
 * report. CalculateUsage recomputes the current month's usage row from the user's active data
 * agreements and shared data reservation, saves it, and enqueues an LTE speed profile change when
 * the computed band differs from the service's current profile. AddState records a service state
 * row and announces it on an MQTT topic. The month's ServiceUsageEntity passes from ReceivedOrder
 * into CalculateUsage and comes back updated.
 */
using System.Text.Json;
using System.Xml.Serialization;
using CloudDAL.Adapter54;
using CloudDAL.Adapter54.EntityClasses;
using CloudDAL.Adapter54.EntityFactories;
using CloudDAL.Adapter54.HelperClasses;
using Lantelin.Cloud.Lib.Database.Model.CDR;
using Lantelin.Cloud.Lib.Database.RavenDb;
using Lantelin.Cloud.Lib.Job.Mail;
using Lantelin.Cloud.Lib.Job.T2Prov;
using Lantelin.Cloud.Lib.Job.T2Prov.Jobs;
using Lantelin.Cloud.Lib.Job.T2Prov.Services;
using Lantelin.Cloud.Lib.Job.T2Prov.Types;
using Lantelin.Cloud.Lib.MsSql;
using Lantelin.Cloud.Lib.Mqtt;
using Hangfire;
using holonsoft.FluentDateTime.DateTime;
using JamaaTech.Smpp.Net.Client;
using Microsoft.Extensions.Logging;
using MQTTnet;
using SD.LLBLGen.Pro.QuerySpec;
using SD.LLBLGen.Pro.QuerySpec.Adapter;
using Lantelin.Cloud.Core.Class;
using Lantelin.Cloud.Core.Extensions;
using Lantelin.Cloud.Core.Results;
using Lantelin.Cloud.Core.Tools;
using Lantelin.Cloud.Core.Types;

namespace Lantelin.Cloud.Lib.Job.Smpp.Service
    {
        /// <summary>
        /// Holds the data, queue and MQTT services injected through the constructor. Every incoming
        /// SMS shares them, and the class keeps no other state between messages.
        /// </summary>
        public class MessageReceived
        {
            private UnitiService _unitiService;
            private readonly ILogger _logger;
            private readonly ISmppBackgroundQueue _smppQueue;
            private readonly MqttClientService _mqttClient;
            public  MessageReceived(UnitiService unitiService, ILogger<SmppMessage> logger, MqttClientService mqttClient, ISmppBackgroundQueue smppQueue)
            { 
                _unitiService = unitiService;
                _logger = logger;
                _mqttClient = mqttClient;
                _smppQueue = smppQueue;
                            }

            /// <summary>
            /// Saves a ServiceStateEntity named "Order" with the given text as Data, then publishes
            /// "Created" on an MQTT topic for that state. Any exception from the save or the
            /// publish is logged and swallowed, so a failed state record never stops the reply SMS
            /// from being sent.
            /// </summary>
            private async Task AddState(string Data, int serviceId)
            {
                try
                {
                    var stateEntity = new ServiceStateEntity()
                    {
                        ServiceId = serviceId,
                        Name = "Order",
                        Reason = "",
                        CreatedAt = DateTime.Now,
                        Data = Data
                    };

                    // The MQTT topic below is built only after this save, so it reads StateId as
                    // it stands once the entity has been saved.
                    await _unitiService.Save(
                        stateEntity,
                        false,
                        true,
                        true,
                        "System");

                    // The topic takes the form service/{serviceId}/servicestate/{stateId}. For
                    // example, service 17 with state 300 publishes to service/17/servicestate/300.
                    var state = new MqttApplicationMessageBuilder()
                        .WithTopic($"service/{serviceId}/servicestate/{stateEntity.StateId}")
                        .WithPayload("Created")
                        .Build();

                    await _mqttClient.Client.PublishAsync(state);
                }
                catch (Exception e)
                {
                    _logger.LogError(e,"Error in AddState");
                }
            }

            /// <summary>
            /// Handles one incoming SMS from start to finish. It resolves the service, loads this
            /// month's usage row, builds a reply addressed back to the sender, runs the keyword
            /// action and queues the reply. Only one path sends no reply: when no active service
            /// matches the sender.
            /// </summary>
            public async Task ReceivedOrder(MessageEventArgs e)
            {
                // A service counts as active when FromDate has passed and ToDate is either open
                // (null) or still in the future. The User is prefetched because later branches
                // read its AllowPurchase and CustomerId.
                var service = (await _unitiService.Get<ServiceEntity>(_ =>
                    _.Msisdn == e.ShortMessage.SourceAddress &&
                    _.FromDate <= DateTime.Now &&
                    (_.ToDate == null || _.ToDate > DateTime.Now),
                a => a.Prefetch(c => c.User)))?.Data;
                // An unknown or inactive number is dropped without any reply.
                if (service == null)
                {
                    return;
                }
                // This may be null when the service has no usage row yet for the current month.
                // The branches below either create one or read it with null-safe access.
                var usageEntity = (await _unitiService.Get<ServiceUsageEntity>(_ =>
                    _.ServiceId == service.ServiceId &&
                    _.Year == DateTime.Now.Year &&_.Month == DateTime.Now.Month))?.Data;
                // Source and destination are swapped, so the reply goes from the number the
                // subscriber texted back to the subscriber's own number.
                var msg = new SMSMessage();
                msg.DestinationAddress = e.ShortMessage.SourceAddress;
                msg.SourceAddress = e.ShortMessage.DestinationAddress;
                msg.RegisterDeliveryNotification = true;
                
                // The keyword is lowercased and stripped of spaces, so "1 GB" and "1gb" both
                // become "1gb".
                var messageText = (e.ShortMessage as JamaaTech.Smpp.Net.Client.TextMessage).Text?.ToLower().Replace(" ", "");
                // A null message text matches none of the cases and falls through to default,
                // which replies with the Invalid text.
                switch (messageText)
                {
                    // Resets the billshock block. It lifts the roaming restrictions, bumps the
                    // month's reset counter, records a state and sends a notification mail.
                    case "mersurf":
                        var serviceDefault = (await _unitiService.Get<ServiceDefaultEntity>(_ =>
                            _.UserId == service.UserId))?.Data;
                        // With no default row, or no BlockAllType set, roaming is switched off as
                        // blocked and given NoBlock. With a BlockAllType, its parsed value is
                        // passed on with blocking turned on.
                        if (serviceDefault?.BlockAllType == null)
                        {
                            BackgroundJob.Enqueue<Provisioning>(_ => _.RoamingResPS(service.ServiceId,false, BlockingType.NoBlock));
                            BackgroundJob.Enqueue<Provisioning>(_ => _.RoamingAreaLTE(service.ServiceId,false, BlockingType.NoBlock));
                        }
                        else
                        {
                            // A BlockAllType that does not parse as a BlockingType enqueues no
                            // roaming job at all. The reset below still goes ahead.
                            if (Enum.TryParse(serviceDefault.BlockAllType, out BlockingType blockingType))
                            {
                                BackgroundJob.Enqueue<Provisioning>(_ => _.RoamingResPS(service.ServiceId,true, blockingType));
                                BackgroundJob.Enqueue<Provisioning>(_ => _.RoamingAreaLTE(service.ServiceId,true, blockingType));
                            }
                        }
                        // Creates the month's usage row with a counter of 0 when none exists, so
                        // the first reset of a month stores BillshockReset as 1.
                        usageEntity ??= new ServiceUsageEntity { ServiceId = service.ServiceId, UserId = service.UserId, Year = DateTime.Now.Year, Month = DateTime.Now.Month, BillshockReset = 0 };
                        usageEntity.BillshockReset += 1;
                        usageEntity.BillShockLastReset = DateTime.Now;
                        usageEntity.BillshockBlocked = false;
                        // The Hangfire jobs above are only enqueued, not run. They execute on a
                        // background worker after this save, independently of it.
                        await _unitiService.Save(usageEntity, false, true, false, "System");
                        msg.Text = SmppMessage.BillShockReset;
                        // Data-package purchase for the 1gb, 2gb and 5gb keywords. The keyword
                        // itself is matched against AgreementProduct.ProductCode.
                        await AddState("Billshock reset by user SMS (MERSURF)", usageEntity.ServiceId.GetValueOrDefault());
                        BackgroundJob.Enqueue<Email>(_ => _.Send(
                            "larm@operator.example",
                            "BillShock",
                            string.Format("Beställt merSurf ({0}) Userid: {1}",
                                msg.DestinationAddress, usageEntity.UserId),
                            SmppMessage.BillShockReset,
                            MimeType.Text));
                        break;
                    case "1gb":
                    case "2gb":
                    case "5gb":
                        var sharedDatas = (await _unitiService.Get<SharedDataEntity>(_ => _.UserId == service.UserId &&
                        _.Enabled,
                        p => p.Prefetch(f => f.User)))?.Data;
                        // Purchase is refused when an enabled shared-data setup for the user
                        // disallows it. Otherwise it is refused when the user disallows it, and
                        // the check below covers that.
                        if (sharedDatas != null && !sharedDatas.AllowPurchase)
                        {
                            msg.Text = SmppMessage.SharedDataDoNotAllowExtra;
                            break;
                        }

                        // AllowPurchase is compared with false, so a null value on the user does
                        // not block the purchase.
                        if (service.User.AllowPurchase == false)
                        {
                            msg.Text = SmppMessage.SharedDataDoNotAllowExtra;
                            break;
                        }

                        // Looks up the data product whose ProductCode equals the normalised
                        // keyword. When none exists, the reply is the Invalid text.
                        var agreementProduct = (await _unitiService.Get<AgreementProductEntity>(_ =>
                                _.ServiceType == ServiceType.Data.ToString() &&
                                _.ProductCode == messageText)
                        ).Data;
                        if (agreementProduct != null)
                        {
                            // The agreement runs from now to the end of the last day of the
                            // current month. Its product terms (price, fees, period, extension)
                            // are copied from the product, and CustomerId falls back to 0 when the
                            // user has none.
                            var agreement = new AgreementEntity
                            {
                                UserId = service.UserId,
                                CustomerId = service.User?.CustomerId ?? 0,
                                ServiceId = service.ServiceId,
                                FromDate = DateTime.Now,
                                ToDate = DateTime.Now.LastDayOfMonth().EndOfDay(),
                                ServiceType = agreementProduct.ServiceType,
                                AgreementProductId = agreementProduct.AgreementProductId,
                                AgreementPeriodId = agreementProduct.AgreementPeriodId.GetValueOrDefault(),
                                StartFee = agreementProduct.StartFee,
                                StartText = agreementProduct.StartText,
                                Price = agreementProduct.Price,
                                PriceIntervalType = agreementProduct.PriceIntervalType,
                                AutomaticExtension = agreementProduct.AutomaticExtension
                            };
                            await _unitiService.Save(agreement,false, false, true, "System");
                            
                            // Runs after the agreement is saved, so the new product's bucket is
                            // already counted in the available data that CalculateUsage computes.
                            usageEntity = await CalculateUsage(usageEntity, service);
                            await AddState($"User order '{agreementProduct.StartText}' by SMS ({messageText})",usageEntity.ServiceId.GetValueOrDefault());
                            // The billing record is stored in its own try block. A failure there
                            // is only logged, and the subscriber still receives OrderConfirmed.
                            try
                            {
                                // VAT is fixed at 25 percent of the product price. A price of 100
                                // gives ChargeExclVat 100, ChargeVat 25 and ChargeTotal 125.
                                var raven = new Lantelin.Cloud.Lib.Database.Model.CDR.BillingOffl
                                {
                                    CustomerId = service.User.CustomerId,
                                    UserId = service.UserId,
                                    A_Party_Number = service.Msisdn,
                                    B_Party_Number = e.ShortMessage.DestinationAddress,
                                    ChargeCurrency = "SEK",
                                    ChargeExclVat = agreementProduct.Price,
                                    ChargeVat = agreementProduct.Price * 0.25,
                                    ChargeTotal = agreementProduct.Price * 1.25,
                                    ChargeVatRate = 25,
                                    Created = DateTime.Now,
                                    StartCall = DateTime.Now,
                                    ProviderName = "Example Operator Ltd",
                                    PartnerDesc = agreementProduct.Name,
                                    ChargeStatus = "S",
                                    ProviderCountry = "SWE",
                                    ProviderHelpdeskNbr = "0200000000",
                                    ProviderEmail = "support@operator.example",
                                    GenericDesc1 = "Köp av extra data",
                                    SubRecordType = "ADD"
                                };
                                RavenService.StoreEntity(raven);
                            }
                            catch (Exception e1)
                            {
                                _logger.LogError(e1,"Raven Store");
                            }
                            
                            msg.Text = SmppMessage.OrderConfirmed;
                        }
                        else
                        {
                            msg.Text = SmppMessage.Invalid;
                        }
  
                        break;
                    // Reports usage without recalculating it. "used" sums MegabytesUsage over all
                    // of the user's services for this month, while "Available" comes only from
                    // this service's stored row.
                    case "data":
                        var usages = (await _unitiService.GetAll<ServiceUsageEntity>(_ =>
                            _.UserId == service.UserId &&
                            _.Year == DateTime.Now.Year && _.Month == DateTime.Now.Month))?.Data;
                        // With no rows, the sums become 0 rather than null, so the reply shows 0
                        // GB used.
                        var usedPercentage = usages?.Sum(s => s.UsagePercentage) ?? 0;
                        var usedMegabytes = usages?.Sum(s => s.MegabytesUsage) ?? 0;
                        var template = "Hej. Månadens förbrukade volym är {used} GB av {Available} GB";
                        // Only the user with id 42 gets the percentage in the text. The Percentage
                        // value is still passed to Render for every user.
                        if (usageEntity?.UserId == 42)
                        {
                            template = "Hej. Månadens förbrukade volym är {used} GB av {Available} GB, {Percentage}%";
                        }
                        // Values are converted from megabytes to gigabytes and rounded to two
                        // decimals. Available becomes 0 when this service has no usage row.
                        msg.Text = Template.Render(template, new Dictionary<string, object>
                        {
                            ["used"] = Math.Round(usedMegabytes.ConvertMegabytesToGigabytes(), 2),
                            ["Percentage"] = Math.Round(usedPercentage),
                            ["Available"] = Math.Round(usageEntity?.AvailableData.GetValueOrDefault().ConvertMegabytesToGigabytes() ?? 0, 2)
                        });
                        break;
                    // Detailed report. It recalculates usage first, so the figures reflect the
                    // current agreements and reservation, and it reports megabytes rather than
                    // gigabytes.
                    case "spec":
                        // CalculateUsage saves the row and may enqueue an LTE profile change. The
                        // DataProfile shown below is still the profile loaded at the start of
                        // ReceivedOrder.
                        usageEntity = await CalculateUsage(usageEntity, service);
                        var specUsages = (await _unitiService.GetAll<ServiceUsageEntity>(_ =>
                            _.UserId == service.UserId &&
                            _.Year == DateTime.Now.Year && _.Month == DateTime.Now.Month))?.Data;
                        // The user-wide sums include the row just saved by CalculateUsage.
                        var specPercentage = specUsages.Sum(s => s.UsagePercentage);
                        var specMegabytes = specUsages.Sum(s => s.MegabytesUsage);
                        var specTemplate = "Hej. Månadens förbrukade volym är {used} MB av {Available} MB, {Percentage}%" +
                                           Environment.NewLine + "Profile: {DataProfile}" + Environment.NewLine;
                        msg.Text = Template.Render(specTemplate, new Dictionary<string, object>
                        {
                            ["used"] = Math.Round(specMegabytes.GetValueOrDefault()),
                            ["Percentage"] = Math.Round(specPercentage.GetValueOrDefault()),
                            ["Available"] = Math.Round(usageEntity?.AvailableData.GetValueOrDefault() ?? 0),
                            ["DataProfile"] = service.DataLimitedProfile
                        });
                        break;
                   
                    // Any other text, including an empty one, gets the Invalid reply.
                    default:
                        msg.Text = SmppMessage.Invalid;
                        break;
                }

                // Every branch that finds a service ends here, so exactly one reply is queued per
                // handled message.
                _smppQueue.QueueBackgroundWorkItem(msg);
            }

          

            /// <summary>
            /// Outcome of the shared-data evaluation in CalculateUsage. It starts at NoSharedData,
            /// becomes UsingSharedData when the user has an enabled shared-data row, and can become
            /// one of the other three only when the user's total usage passes 100 percent.
            /// </summary>
            private enum SharedDataResult
            {
                NoSharedData,
                NoDataLeft,
                UsedMaxAllowed,
                UsingSharedData,
                DataAllowed
            }

            /// <summary>
            /// Recomputes this service's monthly usage and chooses an LTE profile. It creates the
            /// row when none is passed, derives available megabytes from the bucket items of the
            /// user's active data agreements plus any shared-data reservation, and sets
            /// UsagePercentage. It then sums usage over all of the user's services and either
            /// applies the shared-data outcome or uses the 80/95/100 percent bands. The row is
            /// saved twice and returned.
            /// </summary>
            private async Task<ServiceUsageEntity> CalculateUsage(ServiceUsageEntity usageEntity,ServiceEntity service)
            {
                // A new row starts with no usage figures. The percentage below is then computed
                // from a null MegabytesUsage.
                if (usageEntity == null)
                {
                    usageEntity = new ServiceUsageEntity();
                    usageEntity.ServiceId = service.ServiceId;
                    usageEntity.UserId = service.UserId;
                    usageEntity.Year = DateTime.Now.Year;
                    usageEntity.Month = DateTime.Now.Month;
                }
                // Band limits used below: under 80 means full speed, 80 to under 95 and 95 to
                // under 100 mean half speed, and 100 or more means blocked to 64K.
                const decimal percAllUsedThreshold = 100;
                const decimal percWarningThreshold = 80;
                const decimal percBlockThreshold = 95;
                
              
                // Agreements are matched by user, not by service, so data packages bought on any
                // of the user's services add to this service's available data.
                var agreements =  (await _unitiService.GetAll<AgreementEntity>(_ =>
                    _.UserId == usageEntity.UserId
                    && _.ServiceType == ServiceType.Data.ToString()
                    && _.FromDate <= DateTime.Now
                    && (_.ToDate == null || _.ToDate > DateTime.Now),
                    p => p.Prefetch(a => a.AgreementProduct))
                    )?.Data;
                // Sums MaxVolym per bucket item type across all active agreements. For example,
                // two agreements each with a SharedData item of 2000 add up to 4000. Only the
                // SharedData total is read afterwards.
                var buckets = new Dictionary<string, decimal>();
                foreach (var agreement in agreements)
                {
                    foreach (var bucketItem in (await _unitiService.GetAll<BucketItemEntity>(_ => _.BucketId == agreement.AgreementProduct.BucketId))?.Data)
                    {
                        if (buckets.ContainsKey(bucketItem.ItemType))
                        {
                            buckets[bucketItem.ItemType] +=
                                bucketItem.MaxVolym.Value;
                        }
                        else
                        {
                            buckets.Add(bucketItem.ItemType, bucketItem.MaxVolym.Value);
                        }
                    }
                }

                // TryGetValue leaves poolData at 0 when no agreement contributes a SharedData
                // item.
                SharedDataResult result = SharedDataResult.NoSharedData;
                buckets.TryGetValue(BucketItemType.SharedData.ToString(),out decimal poolData);

                decimal devicePoolData = 0;
                // An enabled shared-data row adds its Reserved gigabytes, converted to megabytes,
                // to the available data, and marks the result as UsingSharedData.
                SharedDataEntity? sharedDatas = (await _unitiService.Get<SharedDataEntity>(_ =>
                    _.UserId == usageEntity.UserId &&
                    _.Enabled,
                p => p.Prefetch(f => f.User)))?.Data;
                if (sharedDatas != null)
                {
                    devicePoolData += sharedDatas.Reserved.ConvertGigabytesToMegabytes();
                    result = SharedDataResult.UsingSharedData;
                }
              
                // With nothing available, the row is set to 100 percent, which puts it in the
                // blocked band unless shared data applies.
                if (poolData + devicePoolData == decimal.Zero)
                {
                    usageEntity.UsagePercentage = percAllUsedThreshold;
                }
                else
                {
                    // Percentage of available data used. For example, 1500 MB used of 2000
                    // available gives 1500 / 2000 × 100 = 75.
                    usageEntity.UsagePercentage = (usageEntity.MegabytesUsage / (poolData + devicePoolData)) *
                                                  percAllUsedThreshold;
                }
                usageEntity.AvailableData = poolData + devicePoolData;

    
                // Saving before the totals below makes the user-wide sums include this row's new
                // UsagePercentage.
                await _unitiService.Save(usageEntity, false,true, true,"System");

                // The user-wide percentage is a plain sum of each service's percentage. Two
                // services at 60 and 50 give 110, which passes the 100 limit even though neither
                // service alone does. If this is null, none of the comparisons below hold and no
                // profile change is made.
                var totalUsed = (await _unitiService.GetAll<ServiceUsageEntity>(_ =>
                    _.UserId == usageEntity.UserId &&
                    _.Year == DateTime.Now.Year &&
                    _.Month == DateTime.Now.Month))?.Data.Sum(s => s.UsagePercentage);

                var totalUsedMb = (await _unitiService.GetAll<ServiceUsageEntity>(_ =>
                    _.UserId == usageEntity.UserId &&
                    _.Year == DateTime.Now.Year &&
                    _.Month == DateTime.Now.Month))?.Data.Sum(s => s.MegabytesUsage);

                // Extra shared data is weighed only when the user-wide sum is above 100 and the
                // user has an enabled shared-data row.
                if (totalUsed > percAllUsedThreshold && sharedDatas!=null)
                {
                    decimal percUsageExtra = default;
                    // The customer's licenses add gigabytes of data to percUsageExtra. Each
                    // license type contributes the Count of its Data product, converted to
                    // megabytes.
                    var customerLicense = (await _unitiService.Get<CustomerLicenseEntity>(_ =>
                        _.CustomerId == sharedDatas.User.CustomerId))
                        ?.Data;

                    if (!string.IsNullOrEmpty(customerLicense?.LicenseRows))
                    {
                        List<License> licenses =
                            JsonSerializer.Deserialize<List<License>>(customerLicense.LicenseRows);

                        foreach (var license in licenses)
                        {
                            var data = license.LicenseType.GetValueOrDefault().GetProducts()
                                .FirstOrDefault(_ => _.Name == LicenseProduct.Data);
                            if (data != null)
                            {
                                percUsageExtra += data.Count.ConvertGigabytesToMegabytes();
                            }
                        }
                    }


                    // Megabytes used beyond the agreement pool. For example, 5000 MB used against
                    // a pool of 3000 leaves 2000, which is then compared with the device's own
                    // reservation.
                    var totalMbAvailable = totalUsedMb - poolData;
                    // Only usage beyond both the pool and the device reservation goes on to check
                    // the customer-wide data. Otherwise the result stays UsingSharedData.
                    if (totalMbAvailable > devicePoolData)
                    {
                        decimal devicePoolDataExtra = default;
                        // Loads this month's usage for every user of the same customer with
                        // enabled shared data. Their overuse beyond their own reservation is added
                        // to devicePoolDataExtra.
                        var deviceUsages = (await _unitiService.GetAll<ServiceUsageEntity>(_ =>
                                _.User.SharedData != null &&
                                _.User.SharedData.Enabled == true &&
                                _.User.CustomerId == sharedDatas.User.CustomerId &&
                                _.Year == DateTime.Now.Year &&
                                _.Month == DateTime.Now.Month,
                            p => p.Prefetch<UserEntity>(s => s.User).SubPath(u => u.Prefetch(d => d.SharedData))))
                            ?.Data;
                        foreach (var deviceUsage in deviceUsages)
                        {
                            // Only positive overuse counts. A device that stayed under its
                            // reservation adds nothing.
                            var extraUsage = deviceUsage.MegabytesUsage -
                                             deviceUsage.User.SharedData.Reserved.ConvertGigabytesToMegabytes();
                            if (extraUsage > decimal.Zero)
                            {
                                devicePoolDataExtra += extraUsage.GetValueOrDefault();
                            }
                        }
                        // Sum of Reserved gigabytes across the customer's enabled shared-data
                        // rows. Together with overuse, it is subtracted from the licensed extra
                        // data below.
                        var sizeDevicePoolData = (await _unitiService.GetAll<SharedDataEntity>(_ =>
                                _.User.CustomerId == sharedDatas.User.CustomerId &&
                                _.Enabled))
                            ?.Data.Sum(s => s.Reserved);
                        // Data left to share across the customer: licensed extra minus all
                        // reservations minus all overuse. For example, 10000 − 6000 − 1500 = 2500
                        // MB left.
                        var totalAvailable = percUsageExtra - sizeDevicePoolData.ConvertGigabytesToMegabytes() - devicePoolDataExtra;
                        // When nothing is left for the customer, the device is throttled whatever
                        // its own MaxAllowed is.
                        if (totalAvailable <= decimal.Zero)
                        {
                            result = SharedDataResult.NoDataLeft;
                        }
                        else
                        {
                            // With data left, the device gets half speed while its overuse is
                            // below its MaxAllowed, and is blocked once it reaches that limit.
                            if (totalMbAvailable < sharedDatas.MaxAllowed.ConvertGigabytesToMegabytes() &&
                                totalAvailable > decimal.Zero)
                            {
                                result = SharedDataResult.DataAllowed;
                            }
                            else if (totalMbAvailable >= sharedDatas.MaxAllowed.ConvertGigabytesToMegabytes())
                            {
                                result = SharedDataResult.UsedMaxAllowed;
                            }
                        }
                    }
                }

              
                // Any shared-data outcome takes precedence over the percentage bands below. An
                // enabled shared-data row therefore always skips the band logic.
                if (result != SharedDataResult.NoSharedData)
                {
                    switch (result)
                    {
                        // Both ways of running out block the service to 64K. No provisioning job
                        // is enqueued when the service is already on that profile.
                        case SharedDataResult.NoDataLeft:
                        case SharedDataResult.UsedMaxAllowed:
                        {
                            if (service.DataLimitedProfile !=
                                LTEService.TemplateType.BlockedTo64K.ToString())
                            {
                                BackgroundJob.Enqueue<Provisioning>(_ => 
                                    _.SetLTE(service.ServiceId,LTEService.TemplateType.BlockedTo64K));
                            }

                            break;
                        }
                        // Within shared data, the device is reset to full speed and both sent
                        // flags are cleared, so warnings can be sent again later.
                        case SharedDataResult.UsingSharedData:
                        {
                            if (usageEntity.WarningSent.GetValueOrDefault())
                            {
                                usageEntity.WarningSent = false;
                            }
                            if (usageEntity.BlockedSent.GetValueOrDefault())
                            {
                                usageEntity.BlockedSent = false;
                            }

                            if (service.DataLimitedProfile!=
                                LTEService.TemplateType.FullSpeed.ToString())
                            {
                                BackgroundJob.Enqueue<Provisioning>(_ => 
                                    _.SetLTE(service.ServiceId,LTEService.TemplateType.FullSpeed));
                            }
                            break;
                        }
                        // Only BlockedSent is cleared here, and the service is moved to half
                        // speed.
                        case SharedDataResult.DataAllowed:
                        {
                            if (usageEntity.BlockedSent.GetValueOrDefault())
                            {
                                usageEntity.BlockedSent = false;
                            }
                            if (service.DataLimitedProfile!=LTEService.TemplateType.HalfSpeed.ToString())
                            {
                                BackgroundJob.Enqueue<Provisioning>(_ => 
                                    _.SetLTE(service.ServiceId,LTEService.TemplateType.HalfSpeed));
                            }
                            break;
                        }
                    }
                }
                else if (totalUsed < percWarningThreshold)
                {
                    // Below 80 percent, both sent flags are cleared and full speed is restored
                    // when the profile differs.
                    if (usageEntity.WarningSent.GetValueOrDefault())
                    {
                        usageEntity.WarningSent = false;
                    }
                    if (usageEntity.BlockedSent.GetValueOrDefault())
                    {
                        usageEntity.BlockedSent = false;
                    }

                    if (service.DataLimitedProfile!=
                        LTEService.TemplateType.FullSpeed.ToString())
                    {
                        BackgroundJob.Enqueue<Provisioning>(_ => 
                            _.SetLTE(service.ServiceId,LTEService.TemplateType.FullSpeed));
                    }
                }
                else if (totalUsed >= percWarningThreshold && totalUsed < percBlockThreshold &&
                         service.DataLimitedProfile != LTEService.TemplateType.FullSpeed.ToString())
                {
                    // In the 80 to 95 percent band, this branch is reached only when the profile
                    // is not FullSpeed. A service still on FullSpeed in this band matches none of
                    // the later branches and keeps its profile.
                    if (usageEntity.BlockedSent.GetValueOrDefault())
                    {
                        usageEntity.BlockedSent = false;
                    }
                    if (service.DataLimitedProfile != LTEService.TemplateType.HalfSpeed.ToString())
                    {
                        BackgroundJob.Enqueue<Provisioning>(_ => 
                            _.SetLTE(service.ServiceId,LTEService.TemplateType.HalfSpeed));
                    }
                }
                else if (totalUsed >= percBlockThreshold && totalUsed < percAllUsedThreshold)
                {
                    // In the 95 to 100 percent band, the service is moved to half speed and
                    // BlockedSent is cleared.
                    if (usageEntity.BlockedSent.GetValueOrDefault())
                    {
                        usageEntity.BlockedSent = false;
                    }
                    if (service.DataLimitedProfile != LTEService.TemplateType.HalfSpeed.ToString())
                    {
                        BackgroundJob.Enqueue<Provisioning>(_ => 
                            _.SetLTE(service.ServiceId,LTEService.TemplateType.HalfSpeed));
                    }
                }
                else if (totalUsed >= percAllUsedThreshold)
                {
                    // At 100 percent or more, the service is blocked to 64K unless it is already
                    // on that profile.
                    if (service.DataLimitedProfile != LTEService.TemplateType.BlockedTo64K.ToString())
                    {
                        BackgroundJob.Enqueue<Provisioning>(_ => 
                            _.SetLTE(service.ServiceId,LTEService.TemplateType.BlockedTo64K));
                    }
                }
                
                // The second save persists the WarningSent and BlockedSent changes made by the
                // branches above. The returned row carries the new percentage and AvailableData,
                // which the callers use.
                await _unitiService.Save(usageEntity, false,false, true,"System");
                return usageEntity;
            }
        }

        
}
