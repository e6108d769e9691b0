/*
 * Computes the roaming data charge for a batch of billing records within the DataUsage class. It
 * first fills in a missing roaming country and region on roaming records, using the PLMN and
 * roaming cost tables, and saves each of those records. It then loads the roaming data price for
 * each distinct country and region, and sums a charge per record, priced by country with the
 * region as fallback. The first step has to run before the price lookup, because the lookups key
 * on the country and region it writes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lantelin.Cloud.Core.Extensions;
using Lantelin.Cloud.Core.Types;
using Lantelin.Cloud.Lib.MsSql;
using Hangfire;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using Hangfire.Server;
using Newtonsoft.Json.Linq;
using Renci.SshNet;
using CloudDAL.Adapter54.EntityClasses;
using CloudDAL.Adapter54;
using SD.LLBLGen.Pro.LinqSupportClasses;
using Lantelin.Cloud.Core.Results;

namespace Lantelin.Cloud.Lib.Job.Billing
{
    public partial class DataUsage
    {
        private enum SharedDataResult
        {
            NoSharedData,
            NoDataLeft,
            UsedMaxAllowed,
            UsingSharedData,
            DataAllowed,
        }

        /// <summary>
        /// Returns the summed charge and, as a side effect, changes and persists the records passed
        /// in.
        /// </summary>
        private async Task<decimal> CalculateRoamingDataCost(List<BillingDataEntity> data)
        {
            double total = 0d;

            // Only roaming records without a country are resolved here, so records that already
            // have a country are neither changed nor saved.
            foreach (var item in data.Where(a => a.Roaming && a.RoamingCountry == null))
            {
                if (item.RoamingCarrier == "USA")
                {
                    item.RoamingCountry = "United States";
                    item.RoamingRegion = "North America";
                }
                else
                {
                    // The carrier value is matched as a PLMN id. A match with MCC 901 is tagged as
                    // satellite, while a match with any other MCC leaves country and region unset.
                    var plmnid = (await _unitiService.Get<RoamingPlmnidEntity>(_ => _.Plmnid == item.RoamingCarrier))?.Data;
                    if (plmnid != null)
                    {
                        if (plmnid.Mcc == 901)
                        {
                            item.RoamingRegion = "Satellite";
                            item.RoamingCountry = "Worldwide";
                            item.Mcc = plmnid.Mcc.ToString();
                            item.Mnc = plmnid.Mnc.ToString();
                        }
                    }
                    else
                    {
                        // With no PLMN match, the record's own MCC finds a PLMN row that has a
                        // country code, and the region then comes from the roaming cost row for
                        // that country.
                        short mcc = Convert.ToInt16(item.Mcc);
                        var roamingPlmnid = (await _unitiService.Get<RoamingPlmnidEntity>(_ => _.Mcc == mcc && _.CountryCode != null))?.Data;
                        if (roamingPlmnid != null)
                        {
                            item.RoamingCountry = roamingPlmnid.Country;
                            var costRoaming = (await _unitiService.Get<BillingCostRoamingEntity>(_ => _.Country == roamingPlmnid.Country))?.Data;
                            if (costRoaming != null)
                            {
                                item.RoamingRegion = costRoaming.Region;
                            }
                        }
                    }
                }

                // Runs for every record in this loop, whether or not any field was resolved.
                await _unitiService.Save(item, false, true, false, "System");
            }

            var type = RPSPriceType.RoamingData;
            var countryPrices = new List<BillingRpsCountryPriceEntity>();
            var zonePrices = new List<BillingRpsZonesPriceEntity>();

            // DistinctBy keeps the first record per country, so the zone price is looked up only
            // for that record's region. Non-roaming records join this loop under a null country.
            foreach (var c in data.DistinctBy(a => a.RoamingCountry))
            {
                var countryPrice = (await _unitiService.Get<BillingRpsCountryPriceEntity>(_ => _.Country == c.RoamingCountry && _.PriceType == (int)type))?.Data;
                if (countryPrice != null)
                {
                    countryPrices.Add(countryPrice);
                }

                var zonePrice = (await _unitiService.Get<BillingRpsZonesPriceEntity>(_ => _.Region == c.RoamingRegion && _.PriceType == (int)type))?.Data;
                if (zonePrice != null)
                {
                    zonePrices.Add(zonePrice);
                }
            }

            foreach (var item in data)
            {
                double price = 0d;
                // Roaming records still lacking a country are logged. Only a USA carrier is priced
                // in this branch, and any other carrier adds nothing.
                if (item.Roaming && item.RoamingCountry == null)
                {
                    _logger.LogError($"Missing RoamingCountry from userid:{item.UserId} {item.RoamingCarrier} Region:{item.RoamingRegion}");
                    if (item.RoamingCarrier == "USA")
                    {
                        var countryPrice = countryPrices.FirstOrDefault(a => a.Country == "United States");
                        if (countryPrice != null)
                        {
                            price = (double)countryPrice.Value.GetValueOrDefault();
                        }
                        else
                        {
                            var zonePrice = zonePrices.FirstOrDefault(a => a.Region == "North America");
                            if (zonePrice != null)
                            {
                                price = (double)zonePrice.Value.GetValueOrDefault();
                            }
                        }

                        total += Math.Round(price * (item.DataDown.Round1024().ConvertBytesToMegabytes() + item.DataUp.Round1024().ConvertBytesToMegabytes()), 2);
                    }
                }
                else
                {
                    // The country price wins and the zone price is the fallback. With neither, the
                    // price stays 0 and the record adds nothing.
                    var countryPrice = countryPrices?.FirstOrDefault(a => a.Country == item?.RoamingCountry);
                    if (countryPrice != null)
                    {
                        price = (double)countryPrice.Value.GetValueOrDefault();
                    }
                    else
                    {
                        var zonePrice = zonePrices.FirstOrDefault(a => a.Region == item.RoamingRegion);
                        if (zonePrice != null)
                        {
                            price = (double)zonePrice.Value.GetValueOrDefault();
                        }
                    }

                    // The price applies per megabyte of download plus upload traffic, each passed
                    // through Round1024 before conversion. Each record's charge is rounded to 2
                    // decimals before summing, so a price of 0.01 over 3.456 MB gives 0.03456,
                    // added as 0.03.
                    total += Math.Round(price * (item.DataDown.Round1024().ConvertBytesToMegabytes() + item.DataUp.Round1024().ConvertBytesToMegabytes()), 2);
                }
            }

            // The total is summed as a double and converted to decimal only here, after every
            // per-record rounding.
            return (decimal)total;
        }
    }
}
