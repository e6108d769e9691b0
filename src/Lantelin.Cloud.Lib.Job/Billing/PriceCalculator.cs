/*
 * Prices telephony usage records: each public method turns a caller and callee PhoneNumber, plus a
 * duration, a message length or roaming data, into a Debit that holds a start fee, a fee, a
 * product code and a destination. Numbers are classified first, into one-letter codes by the
 * static GetType and into a CallType by the instance GetType, and these pick the price lists, the
 * fallbacks and the product codes. Reference data is loaded once per instance through lazy fields
 * and then shared by every call: the price plan with Id 1, the price list destinations, the price
 * lists, and the traffic destination codes with their billing zones. Roaming and agreement prices
 * are fetched per call through _unitiService. The roaming call pricers hand EU and Norden zone
 * destinations to GetPrice. ProcessPrice either books minutes against a monthly bucket or stores
 * GetPrice's total on the call record.
 */
using CloudDAL.Adapter54.EntityClasses;
using CloudDAL.Adapter54.HelperClasses;
using Lantelin.Cloud.Core.Results;
using Lantelin.Cloud.Core.Types;
using Lantelin.Cloud.Lib.Database.Model.CDR;
using Lantelin.Cloud.Lib.MsSql;
using Microsoft.Extensions.Logging;
using PhoneNumbers;
using System.ComponentModel;

namespace Lantelin.Cloud.Lib.Job.Billing
{
    /// <summary>
    /// An instance keeps its reference data once first read, so it prices with the database as it
    /// was at that moment; a new instance is needed to see changed price lists.
    /// </summary>
    public class PriceCalculator
    {
        /// <summary>
        /// Wrapping a Task in Lazy means the first reader starts the one query and every later
        /// reader awaits that same task.
        /// </summary>
        private Lazy<Task<PricePlanEntity?>> pricePlan;
        /// <summary>
        /// Holds every price list destination row for all customers and all lists; GetPrice filters
        /// it in memory both by CustomerId and by BillingPriceListId.
        /// </summary>
        private Lazy<List<BillingPriceListDestinationEntity>> BillingPriceListDestinations;
        /// <summary>
        /// Read only to follow each list's MainPricelistId to its parent list.
        /// </summary>
        private Lazy<List<BillingPricelistEntity>> BillingPricelists;
        /// <summary>
        /// Matched by digit prefix against E.164 numbers without the plus sign.
        /// </summary>
        private Lazy<List<TrafficDestinationCodeEntity>> TrafficDestinationCodes;
        private readonly UnitiService _unitiService;
        private readonly ILogger _logger;
        /// <summary>
        /// Shared libphonenumber utility, created on first use and used to classify, format and
        /// parse numbers.
        /// </summary>
        private Lazy<PhoneNumberUtil> util = new Lazy<PhoneNumberUtil>(() => PhoneNumberUtil.GetInstance());

        /// <summary>
        /// Only wires up the lazy loaders; no database access happens until a pricer reads one of
        /// them.
        /// </summary>
        public PriceCalculator(UnitiService unitiService, ILogger logger)
        {
            this._unitiService = unitiService;
            _logger = logger;
            // The price plan is the single row with Id 1, shared by all customers.
            pricePlan = new Lazy<Task<PricePlanEntity?>>(async () => (await _unitiService.Get<PricePlanEntity>(_ => _.Id == 1))?.Data);
            // GetAllSync loads whole tables, so any filtering happens later in memory.
            BillingPriceListDestinations = new Lazy<List<BillingPriceListDestinationEntity>>(() => _unitiService.GetAllSync<BillingPriceListDestinationEntity>()?.Data);
            BillingPricelists = new Lazy<List<BillingPricelistEntity>>(() => _unitiService.GetAllSync<BillingPricelistEntity>()?.Data);
            // Prefetching BillingZone lets the zone fees and zone names be read without a further
            // query per call.
            TrafficDestinationCodes = new Lazy<List<TrafficDestinationCodeEntity>>(() => _unitiService.GetAllSync<TrafficDestinationCodeEntity>(null, p => p.Prefetch(s => s.BillingZone))?.Data);
        }

        /// <summary>
        /// Looks for an agreement with AgreementProductId 19 for the customer that is current now:
        /// FromDate has passed and ToDate is either null or still ahead. Calls with country code 46
        /// never query and return false.
        /// </summary>
        async Task<bool> HasFeeWithAgreement(int CustomerId, int CountryCode)
        {
            if (CountryCode != 46)
            {
                // Example: CountryCode 47 with an open-ended matching agreement gives true, so
                // zone pricing later uses FeeWithAgreement.
                return (await _unitiService.Get<AgreementEntity>(_ => _.CustomerId == CustomerId && _.AgreementProductId == 19 && _.FromDate <= DateTime.Now && (_.ToDate == null || _.ToDate >= DateTime.Now)))?.Data != null;
            }
            return false;
        }

        /// <summary>
        /// Prices a call. Fee is a per-minute rate times the duration rounded up to whole minutes,
        /// and StartFee is a separate charge that is not multiplied. Rates come first from
        /// destination rows, then from the billing zone of the longest matching destination code,
        /// and last from fixed rates chosen by number type. cost is used only on that last path.
        /// Exceptions are logged and rethrown.
        /// </summary>
        public async Task<Debit> GetPrice(PhoneNumber? fromNumber, PhoneNumber? toNumber, double Duration, double cost, int CustomerId)
        {
            try
            {
                // Candidates are gathered in order of precedence: the customer's own rows first,
                // then each list in the chain from the default list upward. FirstOrDefault later
                // takes the earliest match.
                List<BillingPriceListDestinationEntity> destinations = [];
                // A null number is classified as UNKNOWN rather than being passed to the utility.
                PhoneNumberType fromType = fromNumber is null ? PhoneNumberType.UNKNOWN : util.Value.GetNumberType(fromNumber);
                PhoneNumberType toType = toNumber is null ? PhoneNumberType.UNKNOWN : util.Value.GetNumberType(toNumber);
                // Two letters from the static GetType; for example, a mobile caller to a fixed
                // line gives "MN". This key picks the fallback rate.
                string shortType = GetType(fromType) + GetType(toType);
                // The CallType name is matched against ProductCode and becomes the Debit's
                // product.
                var ProdyctType = GetType(fromNumber, toNumber);
                var ts = TimeSpan.FromSeconds(Duration);
                // Counts whole started minutes: 61 seconds is 1.0167 minutes and rounds up to 2,
                // while 0 seconds gives 0 and so a Fee of 0.
                double _duration = Math.Ceiling(ts.TotalMinutes);
                Debit? _debit = null;

                //Get Agreement per customer
                bool FeeWithAgreement = await HasFeeWithAgreement(CustomerId, toNumber.CountryCode);

                //Get Destination per Customer
                destinations.AddRange(BillingPriceListDestinations.Value.Where(a => a.CustomerId == CustomerId));

                // Only a MOBILE caller uses the plan's mobile price list; fixed, unknown and every
                // other caller type use the fixed list.
                if (GetType(fromType) == "M")
                {
                    var defaultPriceList = (await pricePlan.Value)?.MobilePricelistId;
                    var ListId = defaultPriceList;
                    // Walks from the default list to its parent through MainPricelistId until a
                    // list has none, appending each list's destinations so that nearer lists come
                    // first. Example: list 5 with parent 2, and list 2 with no parent, adds the
                    // rows of list 5 and then those of list 2.
                    while (ListId != null)
                    {                        
                        // Looked up only to read its parent id.
                        var list = BillingPricelists.Value.FirstOrDefault(a => a.PricelistId == ListId);
                        destinations.AddRange(BillingPriceListDestinations.Value.Where(a => a.BillingPriceListId == ListId));
                        ListId = list.MainPricelistId;
                    }

                }
                else
                {
                    var defaultPriceList = (await pricePlan.Value)?.FixedPricelistId;
                    var ListId = defaultPriceList;
                    while (ListId != null)
                    {
                        var list = BillingPricelists.Value.FirstOrDefault(a => a.PricelistId == ListId);
                        destinations.AddRange(BillingPriceListDestinations.Value.Where(a => a.BillingPriceListId == ListId));
                        ListId = list.MainPricelistId;
                    }
                }

                // Gives E.164 digits without the plus: "+4612345" becomes "4612345", which can be
                // compared with stored digit codes.
                string number = util.Value.Format(toNumber, PhoneNumberFormat.E164).Replace("+", "");
                // Keeps the destination codes whose Code is a prefix of the number, longest first.
                // A code longer than the number is compared with the whole number and cannot
                // match. Example: "4670123" matches "46" and "4670", and "4670" is tried first. If
                // no code matches, the loop does not run and even the customer destinations are
                // not consulted.
                var NumberPricing = TrafficDestinationCodes.Value.Where(a => number.Substring(0, number.Length > a.Code.Length ? a.Code.Length : number.Length) == a.Code).OrderByDescending(a => a.Code.Length);
                foreach (var code in NumberPricing)
                {
                    // A destination must carry this product's name, and either this code's
                    // destination group or a Code of its own that prefixes the number. A row
                    // matched by its own Code therefore matches on the first pass, unless an
                    // earlier row in the list matches by group.
                    var destination = destinations.FirstOrDefault(a => a.ProductCode == ProdyctType.ToString() && (a.DestinationGroup == code.Destination || (a.Code != null && a.Code.Length > 0 && number.Substring(0, number.Length > a.Code.Length ? a.Code.Length : number.Length) == a.Code)));
                    if (destination != null)
                    {
                        // Fees come from the destination row, cast from decimal to double; the
                        // minutes are applied after the loop.
                        _debit = new()
                        {
                            StartFee = (double)destination.StartFee,
                            Fee = (double)destination.Fee,
                            Product = ProdyctType.ToString(),
                            ProductId = (short)ProdyctType,
                            ProductType = ProdyctType,
                            Destination = string.IsNullOrEmpty(destination.Description) ? destination.DestinationGroup : destination.Description,
                            NationalCall = toNumber.CountryCode == 46
                        };
                        // The first and most specific code that yields a price ends the search.
                        break;
                    }                    
                    // No destination row matched for this code, so its zone prices the call if it
                    // has one; otherwise the next shorter code is tried.
                    if (code.BillingZone != null)
                    {
                        // FeeWithAgreement replaces Fee when HasFeeWithAgreement found an
                        // agreement; StartFee is the same either way.
                        _debit = new()
                        {
                            StartFee = (double)code.BillingZone.StartFee!.Value,
                            Fee = FeeWithAgreement ? (double)code.BillingZone.FeeWithAgreement!.Value : (double)code.BillingZone.Fee!.Value, //With or without agreement
                            Product = ProdyctType.ToString(),
                            ProductId = (short)ProdyctType,
                            ProductType = ProdyctType,
                            Destination = code.BillingZone.Name,
                            DestinationSpecification = code.Destination,
                            NationalCall = toNumber.CountryCode == 46
                        };
                        break;
                    }
                }

                // Neither destination rows nor zones gave a price, so fixed per-minute rates are
                // chosen by the two-letter key, each with StartFee 0.1.
                if (_debit == null)
                {
                    // Example: "NN" for 3 minutes gives Fee 0.16 × 3 = 0.48, while "MM" for 3
                    // minutes gives 1.77.
                    switch (shortType)
                    {
                        case "MM":
                            _debit = new Debit() { StartFee = 0.1, Fee = 0.59, Product = ProdyctType.ToString(), ProductId = (short)ProdyctType, ProductType = ProdyctType, Destination = shortType + " : " + ConvertProduct.ToProduct(toNumber) };
                            break;
                        case "MN":
                            _debit = new Debit() { StartFee = 0.1, Fee = 0.59, Product = ProdyctType.ToString(), ProductId = (short)ProdyctType, ProductType = ProdyctType, Destination = shortType + " : " + ConvertProduct.ToProduct(toNumber) };
                            break;
                        case "NN":
                            _debit = new Debit() { StartFee = 0.1, Fee = 0.16, Product = ProdyctType.ToString(), ProductId = (short)ProdyctType, ProductType = ProdyctType, Destination = shortType + " : " + ConvertProduct.ToProduct(toNumber) };
                            break;
                        case "NI":
                            _debit = new Debit() { StartFee = 0.1, Fee = 1.19, Product = ProdyctType.ToString(), ProductId = (short)ProdyctType, ProductType = ProdyctType, Destination = shortType + " : " + ConvertProduct.ToProduct(toNumber) };
                            break;
                        case "MI":
                            _debit = new Debit() { StartFee = 0.1, Fee = 1.19, Product = ProdyctType.ToString(), ProductId = (short)ProdyctType, ProductType = ProdyctType, Destination = shortType + " : " + ConvertProduct.ToProduct(toNumber) };
                            break;
                        default:
                            _debit = new Debit() { StartFee = 0.1, Fee = 1.19, Product = ProdyctType.ToString(), ProductId = (short)ProdyctType, ProductType = ProdyctType, Destination = shortType + " : " + ConvertProduct.ToProduct(toNumber) };
                            break;
                    }
                    //Apply duration
                    _debit.Fee = _debit.Fee * _duration;
                    //Check so that the customer fee is higher than operator cost
                    if (_debit.Fee < cost)
                    {
                        // Example: Fee 0.59 for 2 minutes is 1.18; with cost 2.0 the Fee becomes
                        // 2.2, which is cost plus ten percent. This floor exists only on the
                        // fallback path.
                        _debit.Fee = cost * 1.1;
                    }
                }
                else
                {
                    // Destination and zone prices are multiplied by the minutes, but cost is not
                    // compared here.
                    _debit.Fee = _debit.Fee * _duration;
                }
                // Fee now covers all the minutes, while StartFee is still separate; ProcessPrice
                // adds the two together.
                return _debit;
            }
            catch (Exception exc)
            {
                // Rethrown unchanged, so a roaming caller's own catch logs the same exception a
                // second time.
                _logger.LogError(exc, "GetPrice");
                throw;
            }
        }

        /// <summary>
        /// Looks up a roaming price of the given type, where a row for the exact country wins over
        /// a row for the region. If neither exists, the miss is logged and 0 is returned, so that
        /// component charges nothing instead of failing. A matching row whose Value is null also
        /// gives 0, without a log entry.
        /// </summary>
        private async Task<double> GetRpsPrice(string RoamingRegion, string RoamingCountry, RPSPriceType type)
        {
            double _debitFee = 0;
            var roamingPriceCountry = (await _unitiService.Get<BillingRpsCountryPriceEntity>(_ => _.Country == RoamingCountry && _.PriceType == (int)type))?.Data;
            if (roamingPriceCountry != null)
            {
                _debitFee = (double)roamingPriceCountry.Value.GetValueOrDefault();
            }
            else
            {
                var roamingPriceZones = (await _unitiService.Get<BillingRpsZonesPriceEntity>(_ => _.Region == RoamingRegion && _.PriceType == (int)type))?.Data;
                if (roamingPriceZones != null)
                {
                    _debitFee = (double)roamingPriceZones.Value.GetValueOrDefault();
                }
                else
                {
                    _logger.LogError($"Missing {type.ToString()} Roaming price ({RoamingCountry} / {RoamingRegion})");
                }
            }
            return _debitFee;
        }

        /// <summary>
        /// Prices a roaming call record. The Debit starts as MOBR, with the roaming region as
        /// Destination and the roaming country as specification, and with both fees at 0. MTC calls
        /// get one rate per minute, and MOC calls get a start fee and a rate chosen by where the B
        /// party is. Any other sub type is returned with zero fees.
        /// </summary>
        public async Task<Debit?> GetRoamingPrice(PhoneNumber? fromNumber, PhoneNumber? toNumber, BillingCallEntity call)
        {
            try
            {
                List<BillingPriceListDestinationEntity> destinations = [];
                PhoneNumberType fromType = fromNumber is null ? PhoneNumberType.UNKNOWN : util.Value.GetNumberType(fromNumber);
                PhoneNumberType toType = toNumber is null ? PhoneNumberType.UNKNOWN : util.Value.GetNumberType(toNumber);
                string shortType = GetType(fromType) + GetType(toType);
                var ProdyctType = GetType(fromNumber, toNumber);
                var ts = TimeSpan.FromSeconds(call.Duration);
                // Rounded up to whole minutes, as in GetPrice.
                double _duration = Math.Ceiling(ts.TotalMinutes);
                Debit? _debit = new Debit() { Product = CallType.MOBR.ToString(), ProductId = (short)CallType.MOBR, ProductType = CallType.MOBR, Destination = call.RoamingRegion, DestinationSpecification = call.RoamingCountry };


                // An MTC call is charged only the Duration rate times the minutes, and StartFee
                // stays 0.
                if (call.RoamingSubType == "MTC")
                {
                    _debit.Fee = await GetRpsPrice(call.RoamingRegion!, call.RoamingCountry!, RPSPriceType.Duration) * _duration;
                }
                else if (call.RoamingSubType == "MOC")
                {

                    RPSPriceType CGBPricing;
                    // The B party is read as a digit string; a leading "46" selects SweDuration
                    // and marks the call national.
                    if (call.B_Party_Number.StartsWith("46")) //Date National
                    {
                        CGBPricing = RPSPriceType.SweDuration;
                        _debit.NationalCall = true;
                    }
                    else
                    {
                        // Otherwise the Country-service destination code of the roaming country is
                        // looked up. A B party that starts with that code is priced as
                        // SweINDuration, and any other, or any call where no code was found, as
                        // INDuration.
                        var numberCode = (await _unitiService.Get<TrafficDestinationCodeEntity>(_ => _.Service == "Country" && _.Destination == call.RoamingCountry))?.Data;
                        CGBPricing = numberCode != null && call.B_Party_Number.StartsWith(numberCode.Code) ? RPSPriceType.SweINDuration : RPSPriceType.INDuration;
                    }

                    // INDuration calls take the INStart fee, while SweDuration and SweINDuration
                    // take OutStart.
                    if (CGBPricing == RPSPriceType.INDuration)
                    {
                        _debit.StartFee = await GetRpsPrice(call.RoamingRegion!, call.RoamingCountry!, RPSPriceType.INStart);
                    }
                    else
                    {
                        _debit.StartFee = await GetRpsPrice(call.RoamingRegion!, call.RoamingCountry!, RPSPriceType.OutStart);
                    }
                    if (!_debit.NationalCall)
                    {
                        //Check if the call should be priced as an ordinary call
                        string number = util.Value.Format(toNumber, PhoneNumberFormat.E164).Replace("+", "");
                        // Uses the same longest-prefix match as GetPrice but keeps only the best
                        // code; the result is null when no code matches.
                        var NumberPricing = TrafficDestinationCodes.Value.Where(a => number.Substring(0, number.Length > a.Code.Length ? a.Code.Length : number.Length) == a.Code).OrderByDescending(a => a.Code.Length).FirstOrDefault();
                        if (NumberPricing?.BillingZone?.Name == "EU" || NumberPricing?.BillingZone?.Name == "Norden")
                        {
                            // Missing cost or customer values are passed as 0, so the cost floor
                            // cannot raise the fee and only rows with CustomerId 0 are added.
                            var price = await GetPrice(fromNumber, toNumber, call.Duration, call.Cost ?? 0, call.CustomerId ?? 0);
                            // GetPrice's Fee already covers the minutes, so it is not multiplied
                            // again; both fees replace the RPS values set above.
                            _debit.Fee = price.Fee;
                            _debit.StartFee = price.StartFee;
                        }
                        else
                        {
                            // Example: a rate of 0.5 for 3 minutes gives 1.5.
                            _debit.Fee = await GetRpsPrice(call.RoamingRegion!, call.RoamingCountry!, CGBPricing) * _duration;
                        }
                    }
                    else
                    {
                        // National MOC calls always use SweDuration per minute and never reach
                        // GetPrice.
                        _debit.Fee = await GetRpsPrice(call.RoamingRegion!, call.RoamingCountry!, CGBPricing) * _duration;
                    }

                    // For MOC calls, a CallType of I, IM or IO switches Product and ProductId to
                    // MOBRIN, while ProductType remains MOBR.
                    switch (ProdyctType)
                    {
                        case CallType.I:
                        case CallType.IM:
                        case CallType.IO:
                            _debit.Product = CallType.MOBRIN.ToString();
                            _debit.ProductId = (short)CallType.MOBRIN;
                            break;
                        default:
                            _debit.Product = CallType.MOBR.ToString();
                            _debit.ProductId = (short)CallType.MOBR;
                            break;
                    }
                }
                return _debit;
            }
            catch (Exception exc)
            {
                _logger.LogError(exc, "GetPrice");
                throw;
            }
        }

        /// <summary>
        /// Prices a roaming SMS record. SMO records are charged the SmsFee roaming price per part,
        /// with the country before the region. SMT records return the zero Debit. Any other record
        /// is logged and charged 1.2 times its cost, with no destination.
        /// </summary>
        public async Task<Debit> GetsmsRoamingPrice(PhoneNumber? fromNumber, PhoneNumber? toNumber, BillingSmsEntity sms)
        {
            Debit debit = new Debit() { StartFee = 0, Fee = 0, Product = CallType.SMSRoam.ToString(), ProductId = (short)CallType.SMSRoam, ProductType = CallType.SMSRoam, Destination = sms.RoamingRegion, DestinationSpecification = sms.RoamingCountry };

            // Reading the plan here means a missing plan or a null Sms_N or Sms_I throws before
            // the record is examined.
            double SmsN = (double)(await pricePlan.Value).Sms_N!.Value;
            double SmsI = (double)(await pricePlan.Value).Sms_I!.Value;
            // The null-forgiving operator only silences the compiler; GetType still treats a null
            // caller as UNKNOWN.
            CallType callingType = GetType(fromNumber!, toNumber);
            // I, IM and IO switch Product and ProductId to SMSRoamIn, while ProductType stays
            // SMSRoam.
            switch (callingType)
            {
                case CallType.I:
                case CallType.IM:
                case CallType.IO:
                    debit.Product = CallType.SMSRoamIn.ToString();
                    debit.ProductId = (short)CallType.SMSRoamIn;
                    break;
                default:
                    debit.Product = CallType.SMSRoam.ToString();
                    debit.ProductId = (short)CallType.SMSRoam;
                    break;
            }
            // Parts of up to 160 characters, rounded up: 161 gives 2, and 0 gives 0, which is
            // raised to 1, so an empty message still costs one part.
            double _messages = Math.Ceiling(sms.MessageLength / 160d);
            if (_messages == 0)
            {
                _messages = 1;
            }
            // Either field being "SMO" selects this path, and it is checked before the SMT test.
            if (sms.RoamingSubType == "SMO" || sms.SubRecordType == "SMO")
            {
                //Get price based on ccountry
                var roamingPriceCountry = (await _unitiService.Get<BillingRpsCountryPriceEntity>(_ => _.Country == sms.RoamingCountry && _.PriceType == (int)RPSPriceType.SmsFee))?.Data;
                if (roamingPriceCountry != null)
                {
                    // Example: a price of 0.3 and 2 parts give 0.6.
                    debit.Fee = (double)roamingPriceCountry.Value.GetValueOrDefault() * _messages;

                }
                else
                {
                    var roamingPriceZones = (await _unitiService.Get<BillingRpsZonesPriceEntity>(_ => _.Region == sms.RoamingRegion && _.PriceType == (int)RPSPriceType.SmsFee))?.Data;
                    if (roamingPriceZones != null)
                    {
                        debit.Fee = (double)roamingPriceZones.Value.GetValueOrDefault() * _messages;
                    }
                    else
                    {
                        // Fee stays 0 when neither price exists.
                        _logger.LogError($"Missing SMS Roaming price ({sms.RoamingCountry} / {sms.RoamingRegion} / {sms.FromCarrier}) for CoreCdrId: {sms.CoreCdrId}");
                    }
                }
                if (debit.Fee < sms.Cost)
                {
                    // A fee below cost is only logged; the Debit is returned unchanged.
                    _logger.LogError($"Customer Fee SMS is lower than cost (Fee: {debit.Fee} / Cost:{sms.Cost}) for CoreCdrId: {sms.CoreCdrId}");
                }
                return debit;
            }
            else if (sms.SubRecordType == "SMT")
            {
                // Returns the zero fees set at the start, with the product chosen by the switch
                // above.
                return debit;
            }
            else
            {
                _logger.LogError($"Missing SMS Roaming price ({sms.RoamingCountry} / {sms.RoamingRegion} / {sms.FromCarrier}) for CoreCdrId: {sms.CoreCdrId}");
                // Example: cost 0.5 gives a Fee of 0.6, and a null cost gives 0. This new Debit
                // has no destination and always uses SMSRoam, even for I, IM and IO.
                debit = new Debit() { StartFee = 0, Fee = sms.Cost.GetValueOrDefault() * 1.2, Product = CallType.SMSRoam.ToString(), ProductId = (short)CallType.SMSRoam, ProductType = CallType.SMSRoam };
                return debit;
            }
        }


        /// <summary>
        /// Applies the same roaming call pricing as the BillingCallEntity overload to the CDR
        /// model's BillingCall record.
        /// </summary>
        public async Task<Debit?> GetRoamingPrice(PhoneNumber? fromNumber, PhoneNumber? toNumber, Lantelin.Cloud.Lib.Database.Model.CDR.BillingCall call)
        {
            try
            {
                List<BillingPriceListDestinationEntity> destinations = [];
                PhoneNumberType fromType = fromNumber is null ? PhoneNumberType.UNKNOWN : util.Value.GetNumberType(fromNumber);
                PhoneNumberType toType = toNumber is null ? PhoneNumberType.UNKNOWN : util.Value.GetNumberType(toNumber);
                string shortType = GetType(fromType) + GetType(toType);
                var ProdyctType = GetType(fromNumber, toNumber);
                var ts = TimeSpan.FromSeconds(call.Duration);
                double _duration = Math.Ceiling(ts.TotalMinutes);
                Debit? _debit = new Debit() { Product = CallType.MOBR.ToString(), ProductId = (short)CallType.MOBR, ProductType = CallType.MOBR, Destination = call.RoamingRegion, DestinationSpecification = call.RoamingCountry };

                if (call.RoamingSubType == "MTC")
                {
                    _debit.Fee = await GetRpsPrice(call.RoamingRegion!, call.RoamingCountry!, RPSPriceType.Duration) * _duration;
                }
                else if (call.RoamingSubType == "MOC")
                {
                    RPSPriceType CGBPricing;

                    if (call.B_Party_Number.StartsWith("46")) //Date National
                    {
                        CGBPricing = RPSPriceType.SweDuration;
                        _debit.NationalCall = true;
                    }
                    else
                    {
                        var numberCode = (await _unitiService.Get<TrafficDestinationCodeEntity>(_ => _.Service == "Country" && _.Destination == call.RoamingCountry))?.Data;
                        CGBPricing = numberCode != null && call.B_Party_Number.StartsWith(numberCode.Code) ? RPSPriceType.SweINDuration : RPSPriceType.INDuration;
                    }

                    if (CGBPricing == RPSPriceType.INDuration)
                    {
                        _debit.StartFee = await GetRpsPrice(call.RoamingRegion!, call.RoamingCountry!, RPSPriceType.INStart);
                    }
                    else
                    {
                        _debit.StartFee = await GetRpsPrice(call.RoamingRegion!, call.RoamingCountry!, RPSPriceType.OutStart);
                    }
                    if (!_debit.NationalCall)
                    {
                        //Check if the call should be priced as an ordinary call
                        string number = util.Value.Format(toNumber, PhoneNumberFormat.E164).Replace("+", "");
                        var NumberPricing = TrafficDestinationCodes.Value.Where(a => number.Substring(0, number.Length > a.Code.Length ? a.Code.Length : number.Length) == a.Code).OrderByDescending(a => a.Code.Length).FirstOrDefault();
                        if (NumberPricing?.BillingZone?.Name == "EU" || NumberPricing?.BillingZone?.Name == "Norden")
                        {
                            var price = await GetPrice(fromNumber, toNumber, call.Duration, call.Cost ?? 0, call.CustomerId ?? 0);
                            _debit.Fee = price.Fee;
                            _debit.StartFee = price.StartFee;
                        }
                        else
                        {
                            _debit.Fee = await GetRpsPrice(call.RoamingRegion!, call.RoamingCountry!, CGBPricing) * _duration;
                        }
                    }
                    else
                    {
                        _debit.Fee = await GetRpsPrice(call.RoamingRegion!, call.RoamingCountry!, CGBPricing) * _duration;
                    }

                    switch (ProdyctType)
                    {
                        case CallType.I:
                        case CallType.IM:
                        case CallType.IO:
                            _debit.Product = CallType.MOBRIN.ToString();
                            _debit.ProductId = (short)CallType.MOBRIN;
                            break;
                        default:
                            _debit.Product = CallType.MOBR.ToString();
                            _debit.ProductId = (short)CallType.MOBR;
                            break;
                    }
                }
                return _debit;
            }
            catch (Exception exc)
            {
                _logger.LogError(exc, "GetPrice");
                throw;
            }
        }

        /// <summary>
        /// Applies the same roaming SMS pricing as the BillingSmsEntity overload to the CDR model's
        /// BillingSMS record.
        /// </summary>
        public async Task<Debit> GetsmsRoamingPrice(PhoneNumber? fromNumber, PhoneNumber? toNumber, Lantelin.Cloud.Lib.Database.Model.CDR.BillingSMS sms)
        {
            Debit debit = new Debit() { StartFee = 0, Fee = 0, Product = CallType.SMSRoam.ToString(), ProductId = (short)CallType.SMSRoam, ProductType = CallType.SMSRoam, Destination = sms.RoamingRegion, DestinationSpecification = sms.RoamingCountry };

            double SmsN = (double)(await pricePlan.Value).Sms_N!.Value;
            double SmsI = (double)(await pricePlan.Value).Sms_I!.Value;
            CallType callingType = GetType(fromNumber!, toNumber);
            switch (callingType)
            {
                case CallType.I:
                case CallType.IM:
                case CallType.IO:
                    debit.Product = CallType.SMSRoamIn.ToString();
                    debit.ProductId = (short)CallType.SMSRoamIn;
                    break;
                default:
                    debit.Product = CallType.SMSRoam.ToString();
                    debit.ProductId = (short)CallType.SMSRoam;
                    break;
            }
            double _messages = Math.Ceiling(sms.MessageLength / 160d);
            if (_messages == 0)
            {
                _messages = 1;
            }
            if (sms.RoamingSubType == "SMO" || sms.SubRecordType == "SMO")
            {
                //Get price based on ccountry
                var roamingPriceCountry = (await _unitiService.Get<BillingRpsCountryPriceEntity>(_ => _.Country == sms.RoamingCountry && _.PriceType == (int)RPSPriceType.SmsFee))?.Data;
                if (roamingPriceCountry != null)
                {
                    debit.Fee = (double)roamingPriceCountry.Value.GetValueOrDefault() * _messages;

                }
                else
                {
                    var roamingPriceZones = (await _unitiService.Get<BillingRpsZonesPriceEntity>(_ => _.Region == sms.RoamingRegion && _.PriceType == (int)RPSPriceType.SmsFee))?.Data;
                    if (roamingPriceZones != null)
                    {
                        debit.Fee = (double)roamingPriceZones.Value.GetValueOrDefault() * _messages;
                    }
                    else
                    {
                        _logger.LogError($"Missing SMS Roaming price ({sms.RoamingCountry} / {sms.RoamingRegion} / {sms.FromCarrier}) for CoreCdrId: {sms.CoreCdrId}");
                    }
                }
                if (debit.Fee < sms.Cost)
                {
                    _logger.LogError($"Customer Fee SMS is lower than cost (Fee: {debit.Fee} / Cost:{sms.Cost}) for CoreCdrId: {sms.CoreCdrId}");
                }
                return debit;
            }
            else if (sms.SubRecordType == "SMT")
            {
                return debit;
            }
            else
            {
                _logger.LogError($"Missing SMS Roaming price ({sms.RoamingCountry} / {sms.RoamingRegion} / {sms.FromCarrier}) for CoreCdrId: {sms.CoreCdrId}");

                debit = new Debit() { StartFee = 0, Fee = sms.Cost.GetValueOrDefault() * 1.2, Product = CallType.SMSRoam.ToString(), ProductId = (short)CallType.SMSRoam, ProductType = CallType.SMSRoam };
                return debit;
            }
        }

        public async Task<Debit?> GetsmsPrice(PhoneNumber? fromNumber, PhoneNumber? toNumber, int Length, double cost)
        {
            double SmsN = (double)(await pricePlan.Value).Sms_N!.Value;
            double SmsI = (double)(await pricePlan.Value).Sms_I!.Value;
            CallType callingType = GetType(fromNumber, toNumber);
            // Uses the same 160-character parts as the roaming pricers, with at least one part.
            double _messages = Math.Ceiling(Length / 160d);
            if (_messages == 0)
            {
                _messages = 1;
            }
            Debit debit;
            switch (callingType)
            {
                case CallType.MN:
                    debit = new Debit() { StartFee = 0, Fee = SmsN, Product = CallType.SMS.ToString(), ProductId = (short)CallType.SMS, ProductType = CallType.SMS };
                    break;
                case CallType.N:
                    debit = new Debit() { StartFee = 0, Fee = SmsN, Product = CallType.SMS.ToString(), ProductId = (short)CallType.SMS, ProductType = CallType.SMS };
                    break;
                case CallType.I:
                    debit = new Debit() { StartFee = 0, Fee = SmsI, Product = CallType.SMSI.ToString(), ProductId = (short)CallType.SMSI, ProductType = CallType.SMSI };
                    break;
                case CallType.IM:
                    debit = new Debit() { StartFee = 0, Fee = SmsI, Product = CallType.SMSI.ToString(), ProductId = (short)CallType.SMSI, ProductType = CallType.SMSI };
                    break;
                case CallType.IO:
                    debit = new Debit() { StartFee = 0, Fee = SmsI, Product = CallType.SMSI.ToString(), ProductId = (short)CallType.SMSI, ProductType = CallType.SMSI };
                    break;
                case CallType.MM:
                    debit = new Debit() { StartFee = 0, Fee = SmsN, Product = CallType.SMS.ToString(), ProductId = (short)CallType.SMS, ProductType = CallType.SMS };
                    break;
                // NM, ISat and every unlisted type, including NX, NO and BET, are charged Sms_N.
                case CallType.NM:
                case CallType.ISat:
                default:
                    debit = new Debit() { StartFee = 0, Fee = SmsN, Product = CallType.SMS.ToString(), ProductId = (short)CallType.SMS, ProductType = CallType.SMS };
                    break;
            }
            debit.Fee = debit.Fee * _messages;
            return debit;
        }

        /// <summary>
        /// Prices an MMS: every branch of the switch builds the same Debit, with the plan's Mms
        /// rate and the MMS product. The fee is that rate times the 160-character parts of Length,
        /// with at least one part; cost is not read.
        /// </summary>
        public async Task<Debit?> GetmmsPrice(PhoneNumber? fromNumber, PhoneNumber? toNumber, int Length, double cost)
        {
            double Mms = (double)(await pricePlan.Value).Mms!.Value;
            CallType callingType = GetType(fromNumber, toNumber);
            double _messages = Math.Ceiling(Length / 160d);
            if (_messages == 0)
            {
                _messages = 1;
            }
            Debit debit;
            switch (callingType)
            {
                case CallType.MN:
                    debit = new Debit() { StartFee = 0, Fee = Mms, Product = CallType.MMS.ToString(), ProductId = (short)CallType.MMS, ProductType = CallType.MMS };
                    break;
                case CallType.N:
                    debit = new Debit() { StartFee = 0, Fee = Mms, Product = CallType.MMS.ToString(), ProductId = (short)CallType.MMS, ProductType = CallType.MMS };
                    break;
                case CallType.I:
                    debit = new Debit() { StartFee = 0, Fee = Mms, Product = CallType.MMS.ToString(), ProductId = (short)CallType.MMS, ProductType = CallType.MMS };
                    break;
                case CallType.IM:
                    debit = new Debit() { StartFee = 0, Fee = Mms, Product = CallType.MMS.ToString(), ProductId = (short)CallType.MMS, ProductType = CallType.MMS };
                    break;
                case CallType.IO:
                    debit = new Debit() { StartFee = 0, Fee = Mms, Product = CallType.MMS.ToString(), ProductId = (short)CallType.MMS, ProductType = CallType.MMS };
                    break;
                case CallType.NM:
                case CallType.ISat:
                    debit = new Debit() { StartFee = 0, Fee = Mms, Product = CallType.MMS.ToString(), ProductId = (short)CallType.MMS, ProductType = CallType.MMS };
                    break;
                case CallType.MM:
                    debit = new Debit() { StartFee = 0, Fee = Mms, Product = CallType.MMS.ToString(), ProductId = (short)CallType.MMS, ProductType = CallType.MMS };
                    break;
                default:
                    debit = new Debit() { StartFee = 0, Fee = Mms, Product = CallType.MMS.ToString(), ProductId = (short)CallType.MMS, ProductType = CallType.MMS };
                    break;
            }
            debit.Fee = debit.Fee * _messages;
            return debit;
        }

        /// <summary>
        /// Maps a libphonenumber type to one letter for GetPrice's keys: fixed line, toll free and
        /// personal numbers give N, mobile gives M, premium rate gives B, shared cost gives D and
        /// unknown gives O. Any other type, such as FIXED_LINE_OR_MOBILE, VOIP or UAN, gives I.
        /// </summary>
        private static string GetType(PhoneNumberType numberType)
        {
            switch (numberType)
            {
                case PhoneNumberType.FIXED_LINE:
                    return "N";
                case PhoneNumberType.MOBILE:
                    return "M";
                case PhoneNumberType.PREMIUM_RATE:
                    return "B";
                case PhoneNumberType.SHARED_COST:
                    return "D";
                case PhoneNumberType.TOLL_FREE:
                    return "N";
                case PhoneNumberType.PERSONAL_NUMBER:
                    return "N";
                case PhoneNumberType.UNKNOWN:
                    return "O";
                default:
                    return "I";
            }
        }

        /// <summary>
        /// Classifies a caller and a callee into a CallType. A premium-rate callee gives BET first.
        /// A callee with country code 46 gives NO, N, NM, MN, MM or NX, depending on whether the
        /// caller also has code 46 and on both number types. Any other callee gives I, IM, IO or NX
        /// by callee type. A null number counts as UNKNOWN and not as code 46.
        /// </summary>
        private CallType GetType(PhoneNumber? fromNumber, PhoneNumber? toNumber)
        {
            bool fromCountry = fromNumber?.CountryCode == 46;
            bool toCountry = toNumber?.CountryCode == 46;
            PhoneNumberType fromType = fromNumber is null ? PhoneNumberType.UNKNOWN : util.Value.GetNumberType(fromNumber);
            PhoneNumberType toType = toNumber is null ? PhoneNumberType.UNKNOWN : util.Value.GetNumberType(toNumber);
            if (toType == PhoneNumberType.PREMIUM_RATE)
            {
                return PriceCalculator.CallType.BET;
            }
            else if (toCountry)
            {
                // A toll-free callee reached from a code 46 caller is NO, whatever type the caller
                // is.
                if (fromCountry && toType == PhoneNumberType.TOLL_FREE) //National
                {
                    return PriceCalculator.CallType.NO;
                }
                else if (fromCountry) //National
                {
                    // Pairs not listed in the inner switches break out to NX: for example, a
                    // mobile caller to a VOIP callee, or a toll-free callee reached from a mobile
                    // caller.
                    switch (fromType)
                    {
                        case PhoneNumberType.FIXED_LINE:
                        case PhoneNumberType.FIXED_LINE_OR_MOBILE:
                        case PhoneNumberType.TOLL_FREE:
                        case PhoneNumberType.SHARED_COST:
                        case PhoneNumberType.UAN:
                            switch (toType)
                            {
                                case PhoneNumberType.FIXED_LINE:
                                case PhoneNumberType.FIXED_LINE_OR_MOBILE:
                                case PhoneNumberType.SHARED_COST:
                                case PhoneNumberType.PERSONAL_NUMBER:
                                case PhoneNumberType.UAN:
                                    return PriceCalculator.CallType.N;
                                case PhoneNumberType.MOBILE:
                                    return PriceCalculator.CallType.NM;
                                case PhoneNumberType.UNKNOWN:
                                    return PriceCalculator.CallType.NO;
                            }
                            break;
                        case PhoneNumberType.MOBILE:
                            switch (toType)
                            {
                                case PhoneNumberType.FIXED_LINE:
                                case PhoneNumberType.FIXED_LINE_OR_MOBILE:
                                case PhoneNumberType.SHARED_COST:
                                case PhoneNumberType.PERSONAL_NUMBER:
                                case PhoneNumberType.UAN:
                                    return PriceCalculator.CallType.MN;
                                case PhoneNumberType.MOBILE:
                                    return PriceCalculator.CallType.MM;
                                case PhoneNumberType.UNKNOWN:
                                    return PriceCalculator.CallType.MN;
                            }
                            break;
                    }
                }
                // NX is also returned when the caller lacks code 46 or is null, so an unknown or
                // foreign caller to a code 46 callee is NX.
                return PriceCalculator.CallType.NX;
            }

            {
                // A callee without code 46, including a null callee, is classified by type: fixed,
                // fixed-or-mobile, toll-free and UAN give I, mobile gives IM and unknown gives IO.
                switch (toType)
                {
                    case PhoneNumberType.FIXED_LINE:
                    case PhoneNumberType.FIXED_LINE_OR_MOBILE:
                    case PhoneNumberType.TOLL_FREE:
                    case PhoneNumberType.UAN:
                        return PriceCalculator.CallType.I;
                    case PhoneNumberType.MOBILE:
                        return PriceCalculator.CallType.IM;
                    case PhoneNumberType.UNKNOWN:
                        return PriceCalculator.CallType.IO;
                }
            }
            // Other foreign callee types, such as shared cost or VOIP, end here as NX.
            return PriceCalculator.CallType.NX;
        }

        // The agreement whose product prices a pool's call: with one product per agreement, the pool's own.
        public AgreementEntity GetAgrProduct(AgreementEntity agreement, BillingCallLocalEntity call, string sipUri) => agreement;

        // A bundled product counts the call's minutes in the user's bucket of the month; any other gets the call's price.
        public async Task<ProcessPriceResult> ProcessPrice(BillingCallLocalEntity call, Result<List<BucketUsageEntity>> buckets, BucketUsageEntity user, AgreementProductEntity product, CancellationToken token, ProcessProgressBar process)
        {
            // Without a usage record, the call is neither priced nor saved.
            if (user == null)
                return ProcessPriceResult.ServiceNotFound;
            // Picks the bucket for the product's service type in the year and month the call
            // started, not the month it ends in.
            var bucket = user.BucketAvalables.FirstOrDefault(b => b.ServiceType == product.ServiceType && b.Year == call.StartCall.Year && b.Month == call.StartCall.Month);
            // A bundled product with no bucket for that month is priced like any other product.
            var bundled = product.Bundled && bucket != null;
            if (bundled)
            {
                // Minutes are rounded up, so a 61-second call adds 2 to UsedQty.
                bucket.UsedQty += (decimal)Math.Ceiling(call.Duration / 60d);
                bucket.Updated = DateTime.Now;
                // The bucket is saved first and the call record after it, below.
                await _unitiService.Save(bucket);
                call.Price = 0;
            }
            else
            {
                try
                {
                    // With no caller the number counts as UNKNOWN, so the fixed price list is
                    // walked and the fallback key starts with O. A code 46 callee is classified as
                    // NX unless it is premium rate. Customer 0 adds only rows with that id, and
                    // cost 0 keeps the floor from raising the fee.
                    var debit = await GetPrice(null, util.Value.Parse("+" + call.B_Party_Number, "SE"), call.Duration, 0, 0);
                    // Example: a StartFee of 0.1 and a 3-minute Fee of 0.48 store a Price of 0.58.
                    call.Price = debit.StartFee + debit.Fee;
                }
                catch (Exception)
                {
                    // Any failure, whether in parsing or inside GetPrice, leaves the call unsaved
                    // and reports Unpriced.
                    return ProcessPriceResult.Unpriced;
                }
            }
            // Both bundled and priced calls are saved with their new Price.
            await _unitiService.Save(call);
            return bundled ? ProcessPriceResult.Bundled : ProcessPriceResult.Priced;
        }

        /// <summary>
        /// Returned by every pricer. In most paths Fee is already multiplied by minutes or message
        /// parts, while StartFee is charged once.
        /// </summary>
        public class Debit
        {
            public double StartFee { get; set; }
            public double Fee { get; set; }
            public string? Product { get; set; }
            /// <summary>
            /// The pricers set this from the Int16 value of a CallType.
            /// </summary>
            public Int16 ProductId { get; set; }
            /// <summary>
            /// Marked required, so every object initializer must set ProductType.
            /// </summary>
            public required CallType ProductType { get; set; }
            public string? Destination { get; set; }
            /// <summary>
            /// GetPrice sets this only on destination or zone matches, and its fixed-rate fallback
            /// leaves it false. The MOC roaming pricers set it when the B party starts with "46".
            /// </summary>
            public bool NationalCall { get; set; }
            /// <summary>
            /// Holds the destination code's Destination in zone pricing, and the roaming country in
            /// the roaming pricers.
            /// </summary>
            public string? DestinationSpecification { get; set; }
        }

        /// <summary>
        /// The Int16 values are cast into ProductId, and the names are compared through ToString
        /// with ProductCode, so renaming or renumbering a member changes both the stored ids and
        /// the price list matching.
        /// </summary>
        public enum CallType : Int16
        {
            [Description("Lokalsamtal")]
            NX = 1,

            [Description("Nationellt")]
            N = 2,

            [Description("Internationellt")]
            I = 3,

            [Description("Nationellt Mobil")]
            NM = 4,

            [Description("Internationellt Mobil")]
            IM = 5,

            [Description("Internationellt Satellit")]
            ISat = 6,

            [Description("Internationellt Annat")]
            IO = 7,

            [Description("Internationellt Special")]
            ISpec = 8,

            [Description("Nationellt Annat")]
            NO = 9,

            [Description("Delad kostnad")]
            DK = 10,

            [Description("Massanrop (099-)")]
            MA = 11,

            [Description("Nummerupplysning")]
            NU = 12,

            [Description("Mottagna fax")]
            FA = 13,

            [Description("Förvalsbeställning Enkel")]
            FÖE = 14,

            [Description("Förvalsbeställning Dubbel")]
            FÖB = 15,

            [Description("Samhällstjänst")]
            SA = 16,

            /// <summary>
            /// SMS, SMSI, SMSRoam and SMSRoamIn are chosen only by the SMS pricers.
            /// </summary>
            [Description("SMS")]
            SMS = 17,

            [Description("SMS Roaming")]
            SMSRoam = 18,

            [Description("SMS Roaming Internationellt")]
            SMSRoamIn = 19,

            [Description("SMS internationellt")]
            SMSI = 20,

            [Description("Datatrafik")]
            GPRS = 21,

            [Description("Datatrafik utland")]
            GPRSI = 22,

            /// <summary>
            /// MMS is the only product GetmmsPrice returns.
            /// </summary>
            [Description("MMS")]
            MMS = 23,

            /// <summary>
            /// MOBR and MOBRIN are set only by the roaming call pricers.
            /// </summary>
            [Description("Mobsamtal Roaming")]
            MOBR = 24,


            [Description("Mobilsamtal Nat")]
            MN = 25,

            [Description("Mobilsamtal Nat Mobil")]
            MM = 26,

            [Description("Mobsamtal Roaming Internationellt")]
            MOBRIN = 27,

            /// <summary>
            /// GetType returns BET for any premium-rate callee, before any country check.
            /// </summary>
            [Description("Betalsamtal")]
            BET = 28,

            [Description("Nummerupplysning")]
            NRU = 29,

            [Description("Utgående MEX-ben")]
            MEX = 30,

            [Description("Köp extra tjänster")]
            ADD = 31
        }

    }

}
