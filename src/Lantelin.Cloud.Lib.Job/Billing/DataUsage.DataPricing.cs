/*
 * Prices a batch of billing data records: for each one it resolves the roaming network, looks up
 * its reduction, reloads the record, prices downlink and uplink through the Cena overload and
 * stores the rounded total as the record's cost. GenerujData only delegates to Zpracuj.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Lantelin.Cloud.Core;
using Lantelin.Cloud.Core.Results;
using Lantelin.Cloud.Lib.MsSql;

using Hangfire;

using CloudDAL.Adapter54.CollectionClasses;
using CloudDAL.Adapter54.EntityClasses;
using CloudDAL.Adapter54.FactoryClasses;
using CloudDAL.Adapter54.HelperClasses;
using SD.LLBLGen.Pro.ORMSupportClasses;

namespace Lantelin.Cloud.Lib.Job.Billing
{
    public partial class DataUsage
    {

        public async Task GenerujData()
        {
            await this.Zpracuj();
        }


        public async Task<decimal> Cena(List<BillingDataEntity> data)
        {
            List<BillingRpsCountryPriceEntity> _cenikyZeme = new();
            List<BillingRpsZonesPriceEntity> _cenikyZona = new();

            // Passed to every MncMccReduction call, so one list is shared across all records of
            // the batch.
            List<BillingCostRoamingEntity> roamingRedukceCashe = new();
            List<RoamingPlmnidEntity> roamingPlmnidCashe = new();

            foreach (var zaznam in data)
            {
                //redukce roamingu
                var plmn = await this.MccMnc(zaznam);

                var redukcePlmn = await this.MncMccReduction(plmn.Value, roamingRedukceCashe);



                // FourthDay is read as a percentage: 80 gives a weight of 0.8, while 0 means no
                // reduction and gives 1.
                double vaha = redukcePlmn.Value.FourthDay == 0 ? 1 : ((double)redukcePlmn.Value.FourthDay / (double)100);



                BillingDataEntity zaznamData = (await BillingDataLib.GetById(zaznam.BillingDataId)).Value;


                var cenaDownlink = await this.Cena(
                    zaznamData,
                    Convert.ToDouble(zaznamData.DataDown / 1024),
                    Convert.ToDouble(zaznamData.DataDown) / Convert.ToDouble(zaznamData.DataUp),
                    vaha);

                var cenaUplink = await this.Cena(
                    zaznamData,
                        Convert.ToDouble(zaznamData.DataUp / 1024),
                        Convert.ToDouble(zaznamData.DataDown) / Convert.ToDouble(zaznamData.DataUp),
                        vaha);

                // With VAT enabled the sum is divided by 1.2, so 120 becomes 100; decimal.Round
                // then rounds to a whole number, with halves going to even.
                zaznamData.Cost = (double)(Startup.AppSettings.Vat ? decimal.Round((cenaDownlink + cenaUplink) / ((decimal)1.2)) : decimal.Round(cenaDownlink + cenaUplink));


                _ = DataServices.Update(zaznamData);


            }

            return 1;

        }
    }
}
