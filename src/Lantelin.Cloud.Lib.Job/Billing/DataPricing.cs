using CloudDAL.Adapter54.EntityClasses;
using Lantelin.Cloud.Core.Results;
using Lantelin.Cloud.Core.Types;
using Lantelin.Cloud.Lib.MsSql;

namespace Lantelin.Cloud.Lib.Job.Billing
{
    // GenerujData's helpers: roaming data records priced from the RPS price tables, weighted by their country's roaming reduction.
    public partial class DataUsage
    {
        // The roaming data records not priced yet.
        private async Task Zpracuj() => await Cena((await _unitiService.GetAll<BillingDataEntity>(_ => _.Cost == 0 && _.Roaming)).Data);

        // The PLMN of the record's MCC and MNC.
        private Task<Result<RoamingPlmnidEntity>> MccMnc(BillingDataEntity zaznam) =>
            _unitiService.Get<RoamingPlmnidEntity>(_ => _.Mnc == zaznam.Mnc && _.Mcc.ToString() == zaznam.Mcc);

        // The roaming cost row of the PLMN's country, read once per country; none means no reduction.
        private async Task<Result<BillingCostRoamingEntity>> MncMccReduction(RoamingPlmnidEntity plmn, List<BillingCostRoamingEntity> cache)
        {
            string country = plmn?.Country;
            var cost = cache.FirstOrDefault(c => c.Country == country);
            if (cost == null)
                cache.Add(cost = (await _unitiService.Get<BillingCostRoamingEntity>(_ => _.Country == country)).Data ?? new BillingCostRoamingEntity { Country = country });
            return new SuccessResult<BillingCostRoamingEntity>(cost);
        }

        // The kilobytes at the RoamingData price per MB of the record's country, else of its region, times the weight.
        private async Task<decimal> Cena(BillingDataEntity zaznam, double kilobytes, double pomer, double vaha)
        {
            decimal price = (await _unitiService.Get<BillingRpsCountryPriceEntity>(_ => _.Country == zaznam.RoamingCountry && _.PriceType == (int)RPSPriceType.RoamingData)).Data?.Value
                ?? (await _unitiService.Get<BillingRpsZonesPriceEntity>(_ => _.Region == zaznam.RoamingRegion && _.PriceType == (int)RPSPriceType.RoamingData)).Data?.Value ?? 0;
            return price * (decimal)(kilobytes / 1024 * vaha);
        }
    }

    public static class BillingDataLib
    {
        public static Task<Result<BillingDataEntity>> GetById(int id) => new UnitiService().Get<BillingDataEntity>(_ => _.BillingDataId == id);
    }

    public static class DataServices
    {
        public static Task<Result<BillingDataEntity>> Update(BillingDataEntity entity) => new UnitiService().Save(entity);
    }
}
