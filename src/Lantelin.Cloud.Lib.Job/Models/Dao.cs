/*
 * Holds what pricing call records needs: Dao loads whole tables through a new UnitiService per
 * call and picks single roaming rows from loaded lists, and PricingExtensions hands a record to
 * PriceCalculator and returns its start fee, fee and product. An empty roaming country chooses the
 * domestic price path; any other value chooses the roaming one. TaskExtensions lets a caller stop
 * waiting on a task when a Hangfire job shuts down.
 */
using CloudDAL.Adapter54.EntityClasses;
using Hangfire;
using Lantelin.Cloud.Core.Results;
using Lantelin.Cloud.Core.Types;
using Lantelin.Cloud.Lib.Database.Model.CDR;
using Lantelin.Cloud.Lib.Database.Model.Operator;
using Lantelin.Cloud.Lib.Job.Billing;
using Lantelin.Cloud.Lib.MsSql;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using PhoneNumbers;
using Raven.Client.Documents.Session;
using SD.LLBLGen.Pro.ORMSupportClasses;

namespace Lantelin.Cloud.Lib.Job.Models
{
    // The tables SetPrice prices with.
    public static class Dao
    {
        // The customers with agreements and services (through the customer's users) that meet the bucket's predicates.
        public static async Task<Result<List<CustomerEntity>>> FetchCustomerAgreementAndServiceAsync(RelationPredicateBucket bucket, ILogger logger)
        {
            // All four tables are loaded in full and filtered in memory.
            var db = new UnitiService();
            var agreements = (await db.GetAll<AgreementEntity>()).Data;
            var services = (await db.GetAll<ServiceEntity>()).Data;
            // ToDictionary throws if two users share a UserId.
            var customerOfUser = (await db.GetAll<UserEntity>()).Data.ToDictionary(u => u.UserId, u => u.CustomerId);
            // For each customer the predicate sees one sequence: its agreements, the services of
            // its users and the customer itself. Services with a null UserId join no customer.
            return new SuccessResult<List<CustomerEntity>>((await db.GetAll<CustomerEntity>()).Data.Where(c => bucket.PredicateExpression.Matches(
                agreements.Where(a => a.CustomerId == c.CustomerId).Concat<object>(services.Where(s => s.UserId is int u && customerOfUser.GetValueOrDefault(u) == c.CustomerId)).Append(c))).ToList());
        }

        // The agreements of the service type that start and end within the period.
        public static Task<Result<List<AgreementEntity>>> FetchCustomerAgreementByCustomerIdAsync(int? customerId, ServiceType serviceType, DateTime? start, DateTime? end, ILogger logger) =>
            new UnitiService().GetAll<AgreementEntity>(a => a.ServiceType == serviceType.ToString() && (customerId == null || a.CustomerId == customerId) && a.DateFrom >= start && a.DateTo <= end);

        public static Task<Result<List<ServiceEntity>>> FetchServicesAsync() => new UnitiService().GetAll<ServiceEntity>();

        public static Task<Result<List<RoamingPlmnidEntity>>> FetchRoamingsAsync() => new UnitiService().GetAll<RoamingPlmnidEntity>();

        public static Task<Result<List<BillingTrafficZoneEntity>>> FetchBillingTrafficZonesLineServiceAsync() => new UnitiService().GetAll<BillingTrafficZoneEntity>();

        /// <summary>
        /// Loads every roaming cost row; GetCountryDestination later picks one by country.
        /// </summary>
        public static Task<Result<List<BillingCostRoamingEntity>>> FetchBillingCostRoamingAsync(ServiceType serviceType) => new UnitiService().GetAll<BillingCostRoamingEntity>();

        // The country and network code of the network plmnId where it is in the country countryCode (null elsewhere).
        public static string GetProviderCountryForPlmnId(this Result<List<RoamingPlmnidEntity>> roamings, string plmnId, string countryCode) =>
            roamings.Value.FirstOrDefault(r => r.Plmnid == plmnId && r.CountryCode == countryCode)?.Country;

        /// <summary>
        /// The first row matching both plmnId and countryCode wins; the result is null when none
        /// matches.
        /// </summary>
        public static string GetProviderMncByPlmnId(this Result<List<RoamingPlmnidEntity>> roamings, string plmnId, string countryCode) =>
            roamings.Value.FirstOrDefault(r => r.Plmnid == plmnId && r.CountryCode == countryCode)?.Mnc;

        // The roaming cost row of the country the network plmnId is in.
        public static BillingCostRoamingEntity GetCountryDestination(this Result<List<BillingCostRoamingEntity>> costs, string plmnId, string country) =>
            costs.Value.FirstOrDefault(c => c.Country == country);
    }

    /// <summary>
    /// Builds the log texts for an SMS pricing outcome from its record id.
    /// </summary>
    public static class SmsService
    {
        public static string PriceSmsDone(string cdrId) => $"SMS {cdrId} priced";

        public static string PriceSmsException(string cdrId) => $"SMS {cdrId} could not be priced";
    }

    // Prices a call record with PriceCalculator: Item1 the start fee, Item2 the fee, Item3 the product it is classed as.
    public static class PricingExtensions
    {
        /// <summary>
        /// A new calculator per pricing call, with a fresh UnitiService and a logger that drops
        /// everything.
        /// </summary>
        static PriceCalculator Calculator() => new(new UnitiService(), NullLogger.Instance);

        /// <summary>
        /// Null or empty gives null. With an empty default region the phone number library accepts
        /// only numbers written with a leading plus and throws NumberParseException for others.
        /// </summary>
        static PhoneNumber Parse(string number) => string.IsNullOrEmpty(number) ? null : PhoneNumberUtil.GetInstance().Parse(number, string.Empty);

        public static (double, double, string) PriceSms(this DocumentSession session, UserCallRecord record, UserAccount account, ServiceEntity service, string roamingCountry, string roamingMnc, ServiceEntity roamingService, BillingCostRoamingEntity roamingCost)
        {
            PhoneNumber from = Parse(record.PhoneNumberStripped), to = Parse(record.OtherPartyNumberStripped);
            // Blocks until the calculator finishes and rethrows a failure as its original
            // exception. Roaming SMS are sent marked SMO with the cost row's region, which is null
            // when no row was found.
            var debit = string.IsNullOrEmpty(roamingCountry)
                ? Calculator().GetsmsPrice(from, to, 0, 0).GetAwaiter().GetResult()
                : Calculator().GetsmsRoamingPrice(from, to, new BillingSMS { SubRecordType = "SMO", RoamingCountry = roamingCountry, RoamingRegion = roamingCost?.Region, FromCarrier = roamingMnc }).GetAwaiter().GetResult();
            return (debit.StartFee, debit.Fee, debit.Product);
        }

        public static (double, double, string) PriceTraffic(this DocumentSession session, UserCallRecord record, UserAccount account, ServiceEntity service, string roamingCountry, string roamingMnc, ServiceEntity roamingService,
            BillingCostRoamingEntity roamingCost, List<AgreementEntity> agreements, PhoneNumberType fromType, PhoneNumberType toType, BillingTrafficZoneEntity fromZone, BillingTrafficZoneEntity toZone)
        {
            PhoneNumber from = Parse(record.PhoneNumberStripped), to = Parse(record.OtherPartyNumberStripped);
            // Domestic calls are priced by duration and the account's customer id, so account must
            // be set there. Roaming calls are marked MOC, and their B-party number loses its
            // leading plus signs.
            var debit = string.IsNullOrEmpty(roamingCountry)
                ? Calculator().GetPrice(from, to, record.Duration, 0, account.CustomerId).GetAwaiter().GetResult()
                : Calculator().GetRoamingPrice(from, to, new BillingCall { RoamingSubType = "MOC", RoamingCountry = roamingCountry, RoamingRegion = roamingCost?.Region, B_Party_Number = record.OtherPartyNumberStripped?.TrimStart('+'), Duration = record.Duration }).GetAwaiter().GetResult();
            return (debit.StartFee, debit.Fee, debit.Product);
        }
    }

    public static class TaskExtensions
    {
        /// <summary>
        /// The returned task ends with the original one or is cancelled when the shutdown token
        /// fires; the original task keeps running after such a cancel.
        /// </summary>
        public static Task OnCancelation(this Task task, IJobCancellationToken token) => task.WaitAsync(token.ShutdownToken);
    }
}
