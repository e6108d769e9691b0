using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Lantelin.Cloud.Core;
using Lantelin.Cloud.Core.Identifiers;
using Lantelin.Cloud.Core.Logging;
using Lantelin.Cloud.Core.Results;
using Lantelin.Cloud.Core.Serialization;
using Lantelin.Cloud.Lib.BaseBillingAdapter.Cenia;
using Lantelin.Cloud.Lib.Database.Core.Queries;
using Lantelin.Cloud.Lib.GT06.Common.Components;
using Lantelin.Cloud.Lib.MsSql;
using Lantelin.Cloud.Lib.Services.GT06.Common.DataServices;
using Lantelin.Cloud.Lib.Services.GT06.Services.Customer;

using Hangfire;

using CloudDAL.Adapter54.CollectionClasses;
using CloudDAL.Adapter54.EntityClasses;
using CloudDAL.Adapter54.FactoryClasses;
using CloudDAL.Adapter54.HelperClasses;
using SD.LLBLGen.Pro.ORMSupportClasses;

namespace Lantelin.Cloud.Lib.Job.Billing
{
    [Queue("billing")]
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

            List<BillingCostRoamingEntity> roamingRedukceCashe = new();
            List<RoamingPlmnidEntity> roamingPlmnidCashe = new();

            foreach (var zaznam in data)
            {
                //redukce roamingu
                var plmn = await this.MccMnc(zaznam);

                var redukcePlmn = await this.MncMccReduction(plmn.Value, roamingRedukceCashe);



                double vaha = redukcePlmn.Value.FourthDay == 0 ? 1 : ((double)redukcePlmn.Value.FourthDay / (double)100);



                BillingDataEntity zaznamData = (await BillingDataLib.GetById(zaznam.BillingDataId)).Value;


                var cenaDownlink = await this.Cena(
                    zaznamData,
                    Convert.ToDouble(zaznamData.Downlink / 1024),
                    Convert.ToDouble(zaznamData.Downlink) / Convert.ToDouble(zaznamData.Uplink),
                    vaha);

                var cenaUplink = await this.Cena(
                    zaznamData,
                        Convert.ToDouble(zaznamData.Uplink / 1024),
                        Convert.ToDouble(zaznamData.Downlink) / Convert.ToDouble(zaznamData.Uplink),
                        vaha);

                zaznamData.Cost = Startup.AppSettings.Vat ? decimal.Round((cenaDownlink + cenaUplink) / ((decimal)1.2)) : decimal.Round(cenaDownlink + cenaUplink);


                _ = DataServices.Update(zaznamData);


            }

            return 1;

        }
    }
}
