/*
 * Defines entity types for agreements, billing records, buckets, call centers, customers, faxes,
 * numbers, pricing, roaming, services and users, all derived from CommonEntityBase. No class has a
 * field of its own: every property getter and setter passes through the base class's GetValue and
 * SetValue. Related rows are reached through read-only properties that give GetSingle or GetMulti
 * a property name and a key value. These properties are expression-bodied, so each read calls the
 * base again and nothing is cached at this level. Every class is partial, so other declarations
 * can add members.
 */
namespace CloudDAL.Adapter54.EntityClasses
{
    public partial class AgreementEntity : CommonEntityBase
    {
        /// <summary>
        /// The agreement keeps its own copies of product terms such as StartFee, Price,
        /// PriceIntervalType, AutomaticExtension and StartText, which AgreementProductEntity also
        /// carries. Nothing here copies values between the two, so they can differ.
        /// </summary>
        public int AgreementId { get => GetValue<int>(); set => SetValue(value); }
        public int? UserId { get => GetValue<int?>(); set => SetValue(value); }
        public int CustomerId { get => GetValue<int>(); set => SetValue(value); }
        /// <summary>
        /// FromDate/ToDate, StartDate/EndDate and DateFrom/DateTo are three independent pairs.
        /// Nothing in this class keeps them in step or checks that an end date comes after its
        /// start, and each end date is nullable.
        /// </summary>
        public DateTime FromDate { get => GetValue<DateTime>(); set => SetValue(value); }
        public DateTime? ToDate { get => GetValue<DateTime?>(); set => SetValue(value); }
        public int AgreementProductId { get => GetValue<int>(); set => SetValue(value); }
        public string ServiceType { get => GetValue<string>(); set => SetValue(value); }
        public int ServiceId { get => GetValue<int>(); set => SetValue(value); }
        public int AgreementPeriodId { get => GetValue<int>(); set => SetValue(value); }
        /// <summary>
        /// StartFee and Price are double here, but AgreementItemEntity.Price is decimal. C# has no
        /// implicit conversion between double and decimal, so totalling an agreement with its items
        /// needs an explicit cast.
        /// </summary>
        public double StartFee { get => GetValue<double>(); set => SetValue(value); }
        public double Price { get => GetValue<double>(); set => SetValue(value); }
        public string PriceIntervalType { get => GetValue<string>(); set => SetValue(value); }
        public bool AutomaticExtension { get => GetValue<bool>(); set => SetValue(value); }
        public string StartText { get => GetValue<string>(); set => SetValue(value); }
        public DateTime? TerminatedFrom { get => GetValue<DateTime?>(); set => SetValue(value); }
        public bool Running { get => GetValue<bool>(); set => SetValue(value); }
        public DateTime StartDate { get => GetValue<DateTime>(); set => SetValue(value); }
        public DateTime? EndDate { get => GetValue<DateTime?>(); set => SetValue(value); }
        public int UserGroupNumber { get => GetValue<int>(); set => SetValue(value); }
        public string DomainName { get => GetValue<string>(); set => SetValue(value); }
        public DateTime? DateFrom { get => GetValue<DateTime?>(); set => SetValue(value); }
        public DateTime? DateTo { get => GetValue<DateTime?>(); set => SetValue(value); }
        /// <summary>
        /// Passes the string "AgreementProductId" and this row's value to GetSingle. That string
        /// equals the key property name on AgreementProductEntity, so renaming the property on
        /// either class changes what the lookup receives.
        /// </summary>
        public AgreementProductEntity AgreementProduct => GetSingle<AgreementProductEntity>(nameof(AgreementProductId), AgreementProductId);
        /// <summary>
        /// Passes "AgreementId" and this row's key to GetMulti, and that name matches
        /// AgreementItemEntity.AgreementId. Each read calls GetMulti again, so keep the list in a
        /// local variable if you use it more than once.
        /// </summary>
        public List<AgreementItemEntity> Product => GetMulti<AgreementItemEntity>(nameof(AgreementId), AgreementId);
    }

    public partial class AgreementItemEntity : CommonEntityBase
    {
        /// <summary>
        /// An item points to its agreement only through AgreementId, because this class has no
        /// navigation property back to AgreementEntity.
        /// </summary>
        public int AgreementItemId { get => GetValue<int>(); set => SetValue(value); }
        public int AgreementId { get => GetValue<int>(); set => SetValue(value); }
        /// <summary>
        /// Name holds a LicenseProduct value from the core library rather than a string. This is
        /// the same type as ServiceLicenseEntity.ProductName.
        /// </summary>
        public Lantelin.Cloud.Core.Class.LicenseProduct Name { get => GetValue<Lantelin.Cloud.Core.Class.LicenseProduct>(); set => SetValue(value); }
        public int Value { get => GetValue<int>(); set => SetValue(value); }
        public decimal Price { get => GetValue<decimal>(); set => SetValue(value); }
    }

    public partial class AgreementProductEntity : CommonEntityBase
    {
        /// <summary>
        /// AgreementPeriodId is nullable here but a plain int on AgreementEntity. Copying it from a
        /// product into an agreement therefore needs a null check or .Value, which throws when the
        /// value is null.
        /// </summary>
        public int AgreementProductId { get => GetValue<int>(); set => SetValue(value); }
        public string Name { get => GetValue<string>(); set => SetValue(value); }
        /// <summary>
        /// BucketId has no navigation property in this class, so bucket rows have to be loaded by
        /// this value.
        /// </summary>
        public int BucketId { get => GetValue<int>(); set => SetValue(value); }
        public string ServiceType { get => GetValue<string>(); set => SetValue(value); }
        public string ProductCode { get => GetValue<string>(); set => SetValue(value); }
        public int? AgreementPeriodId { get => GetValue<int?>(); set => SetValue(value); }
        public double StartFee { get => GetValue<double>(); set => SetValue(value); }
        public double Price { get => GetValue<double>(); set => SetValue(value); }
        public string PriceIntervalType { get => GetValue<string>(); set => SetValue(value); }
        public bool AutomaticExtension { get => GetValue<bool>(); set => SetValue(value); }
        public string StartText { get => GetValue<string>(); set => SetValue(value); }
        public bool Bundled { get => GetValue<bool>(); set => SetValue(value); }
        public int UserNum { get => GetValue<int>(); set => SetValue(value); }
    }

    public partial class AnrEntity : CommonEntityBase
    {
        /// <summary>
        /// Declared explicitly because adding the int constructor removes the implicit
        /// parameterless one. It calls the protected parameterless constructor of CommonEntityBase.
        /// </summary>
        public AnrEntity()
        {
        }

        /// <summary>
        /// Passes the key on through CommonEntityBase(int) to EntityBase2. Use it when the primary
        /// key is already known.
        /// </summary>
        public AnrEntity(int anrId) : base(anrId)
        {
        }

        public int AnrId { get => GetValue<int>(); set => SetValue(value); }
        public string Anr { get => GetValue<string>(); set => SetValue(value); }
        public DateTime FromDate { get => GetValue<DateTime>(); set => SetValue(value); }
        /// <summary>
        /// ToDate, ServiceId and CustomerId are nullable, so a row can have no end date and neither
        /// link set. Code that reads them must check HasValue.
        /// </summary>
        public DateTime? ToDate { get => GetValue<DateTime?>(); set => SetValue(value); }
        public int? ServiceId { get => GetValue<int?>(); set => SetValue(value); }
        public int? CustomerId { get => GetValue<int?>(); set => SetValue(value); }
    }

    public partial class BillingCallEntity : CommonEntityBase
    {
        public int BillingCallId { get => GetValue<int>(); set => SetValue(value); }
        /// <summary>
        /// CoreCdrId matches CoreCdrEntity.CoreCdrId by value only. There is no navigation
        /// property, so the core record has to be loaded separately.
        /// </summary>
        public int CoreCdrId { get => GetValue<int>(); set => SetValue(value); }
        public string SubRecordType { get => GetValue<string>(); set => SetValue(value); }
        public string A_Party_Number { get => GetValue<string>(); set => SetValue(value); }
        public string A_Party_Imsi { get => GetValue<string>(); set => SetValue(value); }
        public string B_Party_Number { get => GetValue<string>(); set => SetValue(value); }
        public string B_Party_Imsi { get => GetValue<string>(); set => SetValue(value); }
        public string C_Party_Number { get => GetValue<string>(); set => SetValue(value); }
        public int Duration { get => GetValue<int>(); set => SetValue(value); }
        public DateTime StartCall { get => GetValue<DateTime>(); set => SetValue(value); }
        public int Count { get => GetValue<int>(); set => SetValue(value); }
        /// <summary>
        /// Cost is nullable, so a null Cost and a Cost of 0 are different values. Sums over Cost
        /// must skip or coalesce nulls.
        /// </summary>
        public double? Cost { get => GetValue<double?>(); set => SetValue(value); }
        public bool Roaming { get => GetValue<bool>(); set => SetValue(value); }
        public string RoamingSubType { get => GetValue<string>(); set => SetValue(value); }
        public string FromCarrier { get => GetValue<string>(); set => SetValue(value); }
        public string ToCarrier { get => GetValue<string>(); set => SetValue(value); }
        public DateTime Created { get => GetValue<DateTime>(); set => SetValue(value); }
        public string RoamingRegion { get => GetValue<string>(); set => SetValue(value); }
        public string RoamingCountry { get => GetValue<string>(); set => SetValue(value); }
        public int? CustomerId { get => GetValue<int?>(); set => SetValue(value); }
        public int? UserId { get => GetValue<int?>(); set => SetValue(value); }
        /// <summary>
        /// IsPriced is a nullable DateTime, not a bool, so tests need HasValue or a date
        /// comparison.
        /// </summary>
        public DateTime? IsPriced { get => GetValue<DateTime?>(); set => SetValue(value); }
    }

    public partial class BillingCallLocalEntity : CommonEntityBase
    {
        /// <summary>
        /// Unlike the other call records, this one has a non-nullable UserId, no CustomerId and no
        /// CoreCdrId. Its price is the nullable double Price.
        /// </summary>
        public int BillingCallLocalId { get => GetValue<int>(); set => SetValue(value); }
        public int PoolId { get => GetValue<int>(); set => SetValue(value); }
        public int UserId { get => GetValue<int>(); set => SetValue(value); }
        public string SipUsername { get => GetValue<string>(); set => SetValue(value); }
        public string UUID { get => GetValue<string>(); set => SetValue(value); }
        public string B_Party_Number { get => GetValue<string>(); set => SetValue(value); }
        public int Duration { get => GetValue<int>(); set => SetValue(value); }
        public DateTime StartCall { get => GetValue<DateTime>(); set => SetValue(value); }
        public double? Price { get => GetValue<double?>(); set => SetValue(value); }
    }

    public partial class BillingCostRoamingEntity : CommonEntityBase
    {
        public int BillingCostRoamingId { get => GetValue<int>(); set => SetValue(value); }
        public string Country { get => GetValue<string>(); set => SetValue(value); }
        public string Region { get => GetValue<string>(); set => SetValue(value); }
        public int FourthDay { get => GetValue<int>(); set => SetValue(value); }
    }

    public partial class BillingDataEntity : CommonEntityBase
    {
        public int BillingDataId { get => GetValue<int>(); set => SetValue(value); }
        public int CoreCdrId { get => GetValue<int>(); set => SetValue(value); }
        public string SubRecordType { get => GetValue<string>(); set => SetValue(value); }
        /// <summary>
        /// Cost is a non-nullable double here, unlike the nullable Cost on BillingCallEntity and
        /// BillingSmsEntity. Code that handles all three cannot use null to detect a missing cost.
        /// </summary>
        public double Cost { get => GetValue<double>(); set => SetValue(value); }
        /// <summary>
        /// DataUp, DataDown and PsBytesReturn are long, so they can hold counts above int's limit
        /// of 2,147,483,647.
        /// </summary>
        public long DataUp { get => GetValue<long>(); set => SetValue(value); }
        public long DataDown { get => GetValue<long>(); set => SetValue(value); }
        public long PsBytesReturn { get => GetValue<long>(); set => SetValue(value); }
        public string SrcNumber { get => GetValue<string>(); set => SetValue(value); }
        public string A_Party_Imsi { get => GetValue<string>(); set => SetValue(value); }
        public DateTime Created { get => GetValue<DateTime>(); set => SetValue(value); }
        public bool Roaming { get => GetValue<bool>(); set => SetValue(value); }
        public string RoamingCarrier { get => GetValue<string>(); set => SetValue(value); }
        public DateTime PackageFirstUsage { get => GetValue<DateTime>(); set => SetValue(value); }
        public DateTime PackageLastUsage { get => GetValue<DateTime>(); set => SetValue(value); }
        public int PackageDuration { get => GetValue<int>(); set => SetValue(value); }
        public string GprsAddrServPdp { get => GetValue<string>(); set => SetValue(value); }
        /// <summary>
        /// Mcc and Mnc are strings here, while RoamingPlmnidEntity.Mcc is a short. Matching them
        /// needs a conversion, and parsing this string throws on non-numeric text.
        /// </summary>
        public string Mcc { get => GetValue<string>(); set => SetValue(value); }
        public string Mnc { get => GetValue<string>(); set => SetValue(value); }
        public string RoamingCountry { get => GetValue<string>(); set => SetValue(value); }
        public string RoamingRegion { get => GetValue<string>(); set => SetValue(value); }
        public int? CustomerId { get => GetValue<int?>(); set => SetValue(value); }
        public int? UserId { get => GetValue<int?>(); set => SetValue(value); }
        public string A_Party_Mcc { get => GetValue<string>(); set => SetValue(value); }
        public string B_Party_Mcc { get => GetValue<string>(); set => SetValue(value); }
        /// <summary>
        /// InCall, OutCall, InSms and OutSms are non-nullable ints on the same row as the data
        /// volumes, so a row cannot mark a count as unknown.
        /// </summary>
        public int InCall { get => GetValue<int>(); set => SetValue(value); }
        public int OutCall { get => GetValue<int>(); set => SetValue(value); }
        public int InSms { get => GetValue<int>(); set => SetValue(value); }
        public int OutSms { get => GetValue<int>(); set => SetValue(value); }
    }

    public partial class BillingOfflEntity : CommonEntityBase
    {
        public int BillingOfflId { get => GetValue<int>(); set => SetValue(value); }
        public int CoreCdrId { get => GetValue<int>(); set => SetValue(value); }
        public string SubRecordType { get => GetValue<string>(); set => SetValue(value); }
        public string A_Party_Number { get => GetValue<string>(); set => SetValue(value); }
        public string B_Party_Number { get => GetValue<string>(); set => SetValue(value); }
        public int Duration { get => GetValue<int>(); set => SetValue(value); }
        public DateTime StartCall { get => GetValue<DateTime>(); set => SetValue(value); }
        /// <summary>
        /// The four charge values are non-nullable doubles. Nothing here checks that ChargeTotal
        /// equals ChargeExclVat plus ChargeVat, or how ChargeVatRate relates to them.
        /// </summary>
        public double ChargeExclVat { get => GetValue<double>(); set => SetValue(value); }
        public double ChargeTotal { get => GetValue<double>(); set => SetValue(value); }
        public double ChargeVat { get => GetValue<double>(); set => SetValue(value); }
        public double ChargeVatRate { get => GetValue<double>(); set => SetValue(value); }
        public string ChargeStatus { get => GetValue<string>(); set => SetValue(value); }
        public string ChargeCurrency { get => GetValue<string>(); set => SetValue(value); }
        public string PartnerDesc { get => GetValue<string>(); set => SetValue(value); }
        public string ProviderCountry { get => GetValue<string>(); set => SetValue(value); }
        public string ProviderEmail { get => GetValue<string>(); set => SetValue(value); }
        public string ProviderEventType { get => GetValue<string>(); set => SetValue(value); }
        public string ProviderHelpdeskNbr { get => GetValue<string>(); set => SetValue(value); }
        public string ProviderName { get => GetValue<string>(); set => SetValue(value); }
        public string GenericDesc1 { get => GetValue<string>(); set => SetValue(value); }
        public string GenericDesc2 { get => GetValue<string>(); set => SetValue(value); }
        public string GenericDesc3 { get => GetValue<string>(); set => SetValue(value); }
        public DateTime Created { get => GetValue<DateTime>(); set => SetValue(value); }
        public int? CustomerId { get => GetValue<int?>(); set => SetValue(value); }
        public int? UserId { get => GetValue<int?>(); set => SetValue(value); }
    }

    public partial class BillingPriceListDestinationEntity : CommonEntityBase
    {
        public int BillingPriceListDestinationId { get => GetValue<int>(); set => SetValue(value); }
        public int? CustomerId { get => GetValue<int?>(); set => SetValue(value); }
        /// <summary>
        /// CustomerId and BillingPriceListId are both nullable, so a destination row can belong to
        /// neither. There is no navigation property to BillingPricelistEntity.
        /// </summary>
        public int? BillingPriceListId { get => GetValue<int?>(); set => SetValue(value); }
        public string ProductCode { get => GetValue<string>(); set => SetValue(value); }
        public string DestinationGroup { get => GetValue<string>(); set => SetValue(value); }
        public string Code { get => GetValue<string>(); set => SetValue(value); }
        /// <summary>
        /// StartFee and Fee are nullable decimals, so an unset fee is a different value from a zero
        /// fee.
        /// </summary>
        public decimal? StartFee { get => GetValue<decimal?>(); set => SetValue(value); }
        public decimal? Fee { get => GetValue<decimal?>(); set => SetValue(value); }
        public string Description { get => GetValue<string>(); set => SetValue(value); }
    }

    public partial class BillingPricelistEntity : CommonEntityBase
    {
        public int PricelistId { get => GetValue<int>(); set => SetValue(value); }
        /// <summary>
        /// MainPricelistId has no navigation property here, so whatever row it refers to must be
        /// loaded separately by its value.
        /// </summary>
        public int? MainPricelistId { get => GetValue<int?>(); set => SetValue(value); }
    }

    public partial class BillingRpsCountryPriceEntity : CommonEntityBase
    {
        public int BillingRpsCountryPriceId { get => GetValue<int>(); set => SetValue(value); }
        public string Country { get => GetValue<string>(); set => SetValue(value); }
        /// <summary>
        /// PriceType is a plain int with no enum behind it here. Value is the only nullable amount,
        /// and Price, PriceCall and PriceSms are non-nullable decimals.
        /// </summary>
        public int PriceType { get => GetValue<int>(); set => SetValue(value); }
        public decimal? Value { get => GetValue<decimal?>(); set => SetValue(value); }
        public decimal Price { get => GetValue<decimal>(); set => SetValue(value); }
        public decimal PriceCall { get => GetValue<decimal>(); set => SetValue(value); }
        public decimal PriceSms { get => GetValue<decimal>(); set => SetValue(value); }
    }

    public partial class BillingRpsZonesPriceEntity : CommonEntityBase
    {
        public int BillingRpsZonesPriceId { get => GetValue<int>(); set => SetValue(value); }
        public string Region { get => GetValue<string>(); set => SetValue(value); }
        /// <summary>
        /// Same columns as BillingRpsCountryPriceEntity but keyed by Region instead of Country. The
        /// two types share no interface here, so code for both must treat them separately.
        /// </summary>
        public int PriceType { get => GetValue<int>(); set => SetValue(value); }
        public decimal? Value { get => GetValue<decimal?>(); set => SetValue(value); }
        public decimal Price { get => GetValue<decimal>(); set => SetValue(value); }
        public decimal PriceCall { get => GetValue<decimal>(); set => SetValue(value); }
        public decimal PriceSms { get => GetValue<decimal>(); set => SetValue(value); }
    }

    public partial class BillingSmsEntity : CommonEntityBase
    {
        public int BillingSmsId { get => GetValue<int>(); set => SetValue(value); }
        public int CoreCdrId { get => GetValue<int>(); set => SetValue(value); }
        public string SubRecordType { get => GetValue<string>(); set => SetValue(value); }
        public string Type { get => GetValue<string>(); set => SetValue(value); }
        /// <summary>
        /// CallDate and CallDateFinal are both nullable. Nothing here requires CallDateFinal to be
        /// set whenever CallDate is, or to be later than it.
        /// </summary>
        public DateTime? CallDate { get => GetValue<DateTime?>(); set => SetValue(value); }
        public DateTime? CallDateFinal { get => GetValue<DateTime?>(); set => SetValue(value); }
        public string ChargedParty { get => GetValue<string>(); set => SetValue(value); }
        public string SrcNumber { get => GetValue<string>(); set => SetValue(value); }
        public string A_Party_Imsi { get => GetValue<string>(); set => SetValue(value); }
        public string DstNumber { get => GetValue<string>(); set => SetValue(value); }
        public string B_Party_Imsi { get => GetValue<string>(); set => SetValue(value); }
        public int MessageLength { get => GetValue<int>(); set => SetValue(value); }
        public string SmscState { get => GetValue<string>(); set => SetValue(value); }
        public double? Cost { get => GetValue<double?>(); set => SetValue(value); }
        public bool Roaming { get => GetValue<bool>(); set => SetValue(value); }
        public string FromCarrier { get => GetValue<string>(); set => SetValue(value); }
        public string RoamingSubType { get => GetValue<string>(); set => SetValue(value); }
        public string ToCarrier { get => GetValue<string>(); set => SetValue(value); }
        public string RoamingRegion { get => GetValue<string>(); set => SetValue(value); }
        public string RoamingCountry { get => GetValue<string>(); set => SetValue(value); }
        public int? CustomerId { get => GetValue<int?>(); set => SetValue(value); }
        public int? UserId { get => GetValue<int?>(); set => SetValue(value); }
        /// <summary>
        /// As on BillingCallEntity, IsPriced is a nullable timestamp and not a flag.
        /// </summary>
        public DateTime? IsPriced { get => GetValue<DateTime?>(); set => SetValue(value); }
    }

    public partial class BillingTrafficEntity : CommonEntityBase
    {
        public int BillingTrafficId { get => GetValue<int>(); set => SetValue(value); }
        /// <summary>
        /// Unlike the int CoreCdrId on the other billing records, this one is a string. Joining or
        /// comparing it with CoreCdrEntity.CoreCdrId needs a conversion.
        /// </summary>
        public string CoreCdrId { get => GetValue<string>(); set => SetValue(value); }
        public DateTime? StartDate { get => GetValue<DateTime?>(); set => SetValue(value); }
        public int? UserId { get => GetValue<int?>(); set => SetValue(value); }
        public int? CustomerId { get => GetValue<int?>(); set => SetValue(value); }
        public string Anumber { get => GetValue<string>(); set => SetValue(value); }
        public string Bnumber { get => GetValue<string>(); set => SetValue(value); }
        public int? Duration { get => GetValue<int?>(); set => SetValue(value); }
        /// <summary>
        /// PriceIncludedInPackage is independent of Price, so a row can carry a non-zero Price and
        /// still be flagged as included. Totals must decide which of the two to use.
        /// </summary>
        public bool PriceIncludedInPackage { get => GetValue<bool>(); set => SetValue(value); }
        /// <summary>
        /// ProductId is a short and Product is a separate string. Nothing here keeps the two
        /// consistent.
        /// </summary>
        public short ProductId { get => GetValue<short>(); set => SetValue(value); }
        /// <summary>
        /// Price and Cost are doubles, while Fee and StartFee are nullable decimals. Arithmetic
        /// across them needs explicit casts and null handling.
        /// </summary>
        public double Price { get => GetValue<double>(); set => SetValue(value); }
        public double? Vat { get => GetValue<double?>(); set => SetValue(value); }
        public double? VatRate { get => GetValue<double?>(); set => SetValue(value); }
        public string Product { get => GetValue<string>(); set => SetValue(value); }
        public string Destination { get => GetValue<string>(); set => SetValue(value); }
        public string DestinationSpecification { get => GetValue<string>(); set => SetValue(value); }
        public double? Cost { get => GetValue<double?>(); set => SetValue(value); }
        public DateTime? LastPriced { get => GetValue<DateTime?>(); set => SetValue(value); }
        public decimal? Fee { get => GetValue<decimal?>(); set => SetValue(value); }
        public decimal? StartFee { get => GetValue<decimal?>(); set => SetValue(value); }
    }

    public partial class BillingTrafficZoneEntity : CommonEntityBase
    {
        public int BillingTrafficZoneId { get => GetValue<int>(); set => SetValue(value); }
        public string Name { get => GetValue<string>(); set => SetValue(value); }
        public decimal? StartFee { get => GetValue<decimal?>(); set => SetValue(value); }
        public decimal? Fee { get => GetValue<decimal?>(); set => SetValue(value); }
        /// <summary>
        /// FeeWithAgreement is stored next to Fee and StartFee. Nothing in this class chooses
        /// between them, so the caller decides which one applies.
        /// </summary>
        public decimal? FeeWithAgreement { get => GetValue<decimal?>(); set => SetValue(value); }
    }

    public partial class BlobStorageEntity : CommonEntityBase
    {
        public int BlobStorageId { get => GetValue<int>(); set => SetValue(value); }
        public string FileType { get => GetValue<string>(); set => SetValue(value); }
        /// <summary>
        /// Data holds the content as a byte array and FileType is a free string. Nothing here
        /// checks that they match or limits the size.
        /// </summary>
        public byte[] Data { get => GetValue<byte[]>(); set => SetValue(value); }
    }

    public partial class BucketItemEntity : CommonEntityBase
    {
        public int BucketItemId { get => GetValue<int>(); set => SetValue(value); }
        public int BucketId { get => GetValue<int>(); set => SetValue(value); }
        public string ItemType { get => GetValue<string>(); set => SetValue(value); }
        /// <summary>
        /// MaxVolym is nullable, so a null limit is a different value from 0. BucketId has no
        /// navigation property here.
        /// </summary>
        public decimal? MaxVolym { get => GetValue<decimal?>(); set => SetValue(value); }
    }

    public partial class BucketUsageEntity : CommonEntityBase
    {
        public int BucketUsageId { get => GetValue<int>(); set => SetValue(value); }
        public int PoolId { get => GetValue<int>(); set => SetValue(value); }
        public int UserId { get => GetValue<int>(); set => SetValue(value); }
        /// <summary>
        /// Nothing in this class rejects a Month outside 1–12 or a negative Year.
        /// BucketAvalableEntity repeats Year and Month, and nothing keeps the copies equal.
        /// </summary>
        public int Year { get => GetValue<int>(); set => SetValue(value); }
        public int Month { get => GetValue<int>(); set => SetValue(value); }
        /// <summary>
        /// Passes "BucketUsageId" and this row's key to GetMulti. The name matches
        /// BucketAvalableEntity.BucketUsageId, so both properties must keep that name.
        /// </summary>
        public List<BucketAvalableEntity> BucketAvalables => GetMulti<BucketAvalableEntity>(nameof(BucketUsageId), BucketUsageId);
    }

    public partial class BucketAvalableEntity : CommonEntityBase
    {
        public int BucketAvalableId { get => GetValue<int>(); set => SetValue(value); }
        public int BucketUsageId { get => GetValue<int>(); set => SetValue(value); }
        public string ServiceType { get => GetValue<string>(); set => SetValue(value); }
        public int Year { get => GetValue<int>(); set => SetValue(value); }
        public int Month { get => GetValue<int>(); set => SetValue(value); }
        /// <summary>
        /// UsedQty is a non-nullable decimal while Updated is nullable, so a row can show usage
        /// without an update time.
        /// </summary>
        public decimal UsedQty { get => GetValue<decimal>(); set => SetValue(value); }
        public DateTime? Updated { get => GetValue<DateTime?>(); set => SetValue(value); }
    }

    public partial class CallCenterAgentEntity : CommonEntityBase
    {
        public int CallCenterAgentId { get => GetValue<int>(); set => SetValue(value); }
        public int UserId { get => GetValue<int>(); set => SetValue(value); }
        public string Status { get => GetValue<string>(); set => SetValue(value); }
        /// <summary>
        /// Passes "UserId" to GetSingle, which matches UserEntity.UserId. Each read of User does a
        /// new lookup.
        /// </summary>
        public UserEntity User => GetSingle<UserEntity>(nameof(UserId), UserId);
        /// <summary>
        /// Passes "CallCenterAgentId", which matches CallCenterTierEntity.CallCenterAgentId, so
        /// renaming that property on either class changes what GetMulti receives.
        /// </summary>
        public List<CallCenterTierEntity> CallCenterTiers => GetMulti<CallCenterTierEntity>(nameof(CallCenterAgentId), CallCenterAgentId);
    }

    public partial class CallCenterQueueEntity : CommonEntityBase
    {
        public int CallCenterQueueId { get => GetValue<int>(); set => SetValue(value); }
        public string Name { get => GetValue<string>(); set => SetValue(value); }
        public int CustomerId { get => GetValue<int>(); set => SetValue(value); }
        /// <summary>
        /// The queue has no collection of its tiers, so tiers for a queue must be queried by
        /// CallCenterTierEntity.CallCenterQueueId.
        /// </summary>
        public CustomerEntity Customer => GetSingle<CustomerEntity>(nameof(CustomerId), CustomerId);
    }

    public partial class CallCenterTierEntity : CommonEntityBase
    {
        public int CallCenterTierId { get => GetValue<int>(); set => SetValue(value); }
        /// <summary>
        /// A tier links a queue and an agent by their ids only, and this class has no navigation
        /// property to either.
        /// </summary>
        public int CallCenterQueueId { get => GetValue<int>(); set => SetValue(value); }
        public int CallCenterAgentId { get => GetValue<int>(); set => SetValue(value); }
    }

    public partial class CallHistoryEntity : CommonEntityBase
    {
        public int CallHistoryId { get => GetValue<int>(); set => SetValue(value); }
        public DateTime StartStamp { get => GetValue<DateTime>(); set => SetValue(value); }
    }

    public partial class CoreCdrEntity : CommonEntityBase
    {
        public int CoreCdrId { get => GetValue<int>(); set => SetValue(value); }
        /// <summary>
        /// Cdr, Status, RecordType, SubRecordType and ErrText are all strings with no enum or check
        /// here, so filters on them compare exact text. The billing records repeat SubRecordType
        /// rather than read it through this row.
        /// </summary>
        public string Cdr { get => GetValue<string>(); set => SetValue(value); }
        public string CdrCallId { get => GetValue<string>(); set => SetValue(value); }
        public string Status { get => GetValue<string>(); set => SetValue(value); }
        public string RecordType { get => GetValue<string>(); set => SetValue(value); }
        public string SubRecordType { get => GetValue<string>(); set => SetValue(value); }
        public DateTime Created { get => GetValue<DateTime>(); set => SetValue(value); }
        public string ErrText { get => GetValue<string>(); set => SetValue(value); }
    }

    public partial class CustomerEntity : CommonEntityBase
    {
        /// <summary>
        /// Same pair of constructors as AnrEntity: one for a new entity and one that takes the
        /// CustomerId key.
        /// </summary>
        public CustomerEntity()
        {
        }

        public CustomerEntity(int customerId) : base(customerId)
        {
        }

        public int CustomerId { get => GetValue<int>(); set => SetValue(value); }
        public string DomainName { get => GetValue<string>(); set => SetValue(value); }
        public int? ServerId { get => GetValue<int?>(); set => SetValue(value); }
        /// <summary>
        /// BlockedReason and BlockedDate are independent, as are ChangeBy and ChangeDate. Nothing
        /// here requires the two values of either pair to be set together.
        /// </summary>
        public string BlockedReason { get => GetValue<string>(); set => SetValue(value); }
        public DateTime? BlockedDate { get => GetValue<DateTime?>(); set => SetValue(value); }
        public string ChangeBy { get => GetValue<string>(); set => SetValue(value); }
        public DateTime? ChangeDate { get => GetValue<DateTime?>(); set => SetValue(value); }
        /// <summary>
        /// ServerId is nullable, so GetSingle receives null when it is unset. What comes back in
        /// that case depends on the base class.
        /// </summary>
        public ServerEntity Server => GetSingle<ServerEntity>(nameof(ServerId), ServerId);
        /// <summary>
        /// Static, so it needs no customer instance. Each read constructs a new CustomerRelations
        /// object.
        /// </summary>
        public static RelationClasses.CustomerRelations Relations => new();
    }

    public partial class CustomerLicenseEntity : CommonEntityBase
    {
        public int CustomerLicenseId { get => GetValue<int>(); set => SetValue(value); }
        public int CustomerId { get => GetValue<int>(); set => SetValue(value); }
        /// <summary>
        /// LicenseRows is a single string, and any structure inside it is not parsed or validated
        /// here. ServiceEntity.CustomerLicense reaches this row through CustomerId.
        /// </summary>
        public string LicenseRows { get => GetValue<string>(); set => SetValue(value); }
    }

    public partial class DiversionEntity : CommonEntityBase
    {
        public int DiversionId { get => GetValue<int>(); set => SetValue(value); }
        public bool Recurrence { get => GetValue<bool>(); set => SetValue(value); }
        /// <summary>
        /// Only DateTimeTo and the Recurrence flag are mapped next to the key. There is no customer
        /// or user key on this class.
        /// </summary>
        public DateTime DateTimeTo { get => GetValue<DateTime>(); set => SetValue(value); }
    }

    public partial class EventLogEntity : CommonEntityBase
    {
        public int EventLogId { get => GetValue<int>(); set => SetValue(value); }
        public DateTime ChangedDate { get => GetValue<DateTime>(); set => SetValue(value); }
        public string ChangedBy { get => GetValue<string>(); set => SetValue(value); }
        public int CustomerId { get => GetValue<int>(); set => SetValue(value); }
        public string TableName { get => GetValue<string>(); set => SetValue(value); }
        /// <summary>
        /// TableName and RowIdentifier are both strings, so one log table can point at rows of any
        /// type with any key format. Nothing here checks that the row exists.
        /// </summary>
        public string RowIdentifier { get => GetValue<string>(); set => SetValue(value); }
        public string Info { get => GetValue<string>(); set => SetValue(value); }
    }

    public partial class FaxAccountEntity : CommonEntityBase
    {
        public int FaxAccountId { get => GetValue<int>(); set => SetValue(value); }
        public int CustomerId { get => GetValue<int>(); set => SetValue(value); }
        public string Header { get => GetValue<string>(); set => SetValue(value); }
        public string Ident { get => GetValue<string>(); set => SetValue(value); }
    }

    public partial class FaxMessageEntity : CommonEntityBase
    {
        public int FaxMessageId { get => GetValue<int>(); set => SetValue(value); }
        public int FaxAccountId { get => GetValue<int>(); set => SetValue(value); }
        public string PhoneNumber { get => GetValue<string>(); set => SetValue(value); }
        /// <summary>
        /// BlobStorageId is nullable while FaxAccountId is not, so BlobStorage can be requested
        /// with a null key but FaxAccount always gets an int.
        /// </summary>
        public int? BlobStorageId { get => GetValue<int?>(); set => SetValue(value); }
        public FaxAccountEntity FaxAccount => GetSingle<FaxAccountEntity>(nameof(FaxAccountId), FaxAccountId);
        public BlobStorageEntity BlobStorage => GetSingle<BlobStorageEntity>(nameof(BlobStorageId), BlobStorageId);
    }

    public partial class InboundRuleEntity : CommonEntityBase
    {
        public InboundRuleEntity()
        {
        }

        /// <summary>
        /// Takes the InboundRuleId key, as the matching constructors on the other entities do.
        /// </summary>
        public InboundRuleEntity(int inboundRuleId) : base(inboundRuleId)
        {
        }

        public int InboundRuleId { get => GetValue<int>(); set => SetValue(value); }
        public int? CustomerId { get => GetValue<int?>(); set => SetValue(value); }
        public string IncomingNumber { get => GetValue<string>(); set => SetValue(value); }
        /// <summary>
        /// Transfertype and Number are free strings. Nothing here limits Transfertype to known
        /// values or checks the format of Number.
        /// </summary>
        public string Transfertype { get => GetValue<string>(); set => SetValue(value); }
        public string Number { get => GetValue<string>(); set => SetValue(value); }
    }

    public partial class NumberEntity : CommonEntityBase
    {
        public NumberEntity()
        {
        }

        /// <summary>
        /// Takes the NumberId key and passes it to the base like the other keyed constructors.
        /// </summary>
        public NumberEntity(int numberId) : base(numberId)
        {
        }

        public int NumberId { get => GetValue<int>(); set => SetValue(value); }
        public string Anr { get => GetValue<string>(); set => SetValue(value); }
        /// <summary>
        /// AssignedToCustomerId is nullable and has no navigation property, so the customer must be
        /// loaded by that id. Anr has the same name as AnrEntity.Anr, but nothing here links the
        /// two.
        /// </summary>
        public int? AssignedToCustomerId { get => GetValue<int?>(); set => SetValue(value); }
    }

    public partial class PricePlanEntity : CommonEntityBase
    {
        /// <summary>
        /// The key is named Id, unlike the TypeNameId pattern used by the other classes.
        /// </summary>
        public int Id { get => GetValue<int>(); set => SetValue(value); }
        /// <summary>
        /// The pricelist ids have no navigation properties. Sms_N, Sms_I and Mms are nullable
        /// decimals, so an unset price is a different value from zero.
        /// </summary>
        public int? MobilePricelistId { get => GetValue<int?>(); set => SetValue(value); }
        public int? FixedPricelistId { get => GetValue<int?>(); set => SetValue(value); }
        public decimal? Sms_N { get => GetValue<decimal?>(); set => SetValue(value); }
        public decimal? Sms_I { get => GetValue<decimal?>(); set => SetValue(value); }
        public decimal? Mms { get => GetValue<decimal?>(); set => SetValue(value); }
    }

    public partial class RoamingPlmnidEntity : CommonEntityBase
    {
        public int RoamingPlmnidId { get => GetValue<int>(); set => SetValue(value); }
        public string Plmnid { get => GetValue<string>(); set => SetValue(value); }
        public string Country { get => GetValue<string>(); set => SetValue(value); }
        public string CountryCode { get => GetValue<string>(); set => SetValue(value); }
        /// <summary>
        /// Mcc and RoamingPlmnidCode are shorts, while Mnc and Plmnid are strings.
        /// </summary>
        public short Mcc { get => GetValue<short>(); set => SetValue(value); }
        public string Mnc { get => GetValue<string>(); set => SetValue(value); }
        public short RoamingPlmnidCode { get => GetValue<short>(); set => SetValue(value); }
        public int? RoamingRegionId { get => GetValue<int?>(); set => SetValue(value); }
        /// <summary>
        /// Passes "RoamingRegionId", which matches RoamingRegionEntity.RoamingRegionId. When the id
        /// is unset, GetSingle receives null.
        /// </summary>
        public RoamingRegionEntity RoamingRegion => GetSingle<RoamingRegionEntity>(nameof(RoamingRegionId), RoamingRegionId);
    }

    public partial class RoamingRegionEntity : CommonEntityBase
    {
        public int RoamingRegionId { get => GetValue<int>(); set => SetValue(value); }
        public string Name { get => GetValue<string>(); set => SetValue(value); }
    }

    public partial class ScheduleJobEntity : CommonEntityBase
    {
        public int ScheduleJobId { get => GetValue<int>(); set => SetValue(value); }
        public string EntityName { get => GetValue<string>(); set => SetValue(value); }
        /// <summary>
        /// EntityName and PrimaryKey are strings, so a job can point at any entity type. Turning
        /// PrimaryKey back into an int key needs parsing, which fails on non-numeric text.
        /// </summary>
        public string PrimaryKey { get => GetValue<string>(); set => SetValue(value); }
        public string JobId { get => GetValue<string>(); set => SetValue(value); }
    }

    public partial class ServerEntity : CommonEntityBase
    {
        public int ServerId { get => GetValue<int>(); set => SetValue(value); }
        /// <summary>
        /// Ipaddress is a plain string with no format check here.
        /// </summary>
        public string Ipaddress { get => GetValue<string>(); set => SetValue(value); }
    }

    public partial class ServiceEntity : CommonEntityBase
    {
        public int ServiceId { get => GetValue<int>(); set => SetValue(value); }
        public int? UserId { get => GetValue<int?>(); set => SetValue(value); }
        /// <summary>
        /// ServiceType (a string) and Type (a nullable enum) are separate values, and nothing in
        /// this class derives one from the other.
        /// </summary>
        public string ServiceType { get => GetValue<string>(); set => SetValue(value); }
        public string Msisdn { get => GetValue<string>(); set => SetValue(value); }
        public string Imsi { get => GetValue<string>(); set => SetValue(value); }
        public DateTime FromDate { get => GetValue<DateTime>(); set => SetValue(value); }
        public DateTime? ToDate { get => GetValue<DateTime?>(); set => SetValue(value); }
        public string DataLimitedProfile { get => GetValue<string>(); set => SetValue(value); }
        public bool? FupBilling { get => GetValue<bool?>(); set => SetValue(value); }
        /// <summary>
        /// UsagePercentage, BillingUsa, BusinessUsa and BillingUsed are nullable decimals.
        /// ServiceUsageEntity has its own UsagePercentage, and nothing here keeps the two in step.
        /// </summary>
        public decimal? UsagePercentage { get => GetValue<decimal?>(); set => SetValue(value); }
        public int? FupResetCount { get => GetValue<int?>(); set => SetValue(value); }
        public decimal? BillingUsa { get => GetValue<decimal?>(); set => SetValue(value); }
        public decimal? BusinessUsa { get => GetValue<decimal?>(); set => SetValue(value); }
        public decimal? BillingUsed { get => GetValue<decimal?>(); set => SetValue(value); }
        public Lantelin.Cloud.Core.Types.ServiceType? Type { get => GetValue<Lantelin.Cloud.Core.Types.ServiceType?>(); set => SetValue(value); }
        public string CountryCode { get => GetValue<string>(); set => SetValue(value); }
        public string State { get => GetValue<string>(); set => SetValue(value); }
        public string Ico { get => GetValue<string>(); set => SetValue(value); }
        public UserEntity User => GetSingle<UserEntity>(nameof(UserId), UserId);
        /// <summary>
        /// Passes "ServiceId", which matches ServiceLicenseEntity.ServiceId. Each read returns the
        /// result of a fresh GetMulti call.
        /// </summary>
        public List<ServiceLicenseEntity> License => GetMulti<ServiceLicenseEntity>(nameof(ServiceId), ServiceId);
        /// <summary>
        /// Reads User first and then looks up the license by that user's CustomerId, so every read
        /// costs two lookups. For example, if UserId is 7 and user 7 has CustomerId 3, GetSingle
        /// receives "CustomerId" and 3. If UserId is null or User comes back null, it receives
        /// null.
        /// </summary>
        public CustomerLicenseEntity CustomerLicense => GetSingle<CustomerLicenseEntity>(nameof(CustomerLicenseEntity.CustomerId), User?.CustomerId);
    }

    public partial class ServiceLicenseEntity : CommonEntityBase
    {
        public int ServiceLicenseId { get => GetValue<int>(); set => SetValue(value); }
        public int ServiceId { get => GetValue<int>(); set => SetValue(value); }
        /// <summary>
        /// BillingEnd is nullable, so a license can have no end date.
        /// </summary>
        public Lantelin.Cloud.Core.Class.LicenseProduct ProductName { get => GetValue<Lantelin.Cloud.Core.Class.LicenseProduct>(); set => SetValue(value); }
        public decimal Price { get => GetValue<decimal>(); set => SetValue(value); }
        public DateTime? BillingEnd { get => GetValue<DateTime?>(); set => SetValue(value); }
    }

    public partial class ServiceDefaultEntity : CommonEntityBase
    {
        public int ServiceDefaultId { get => GetValue<int>(); set => SetValue(value); }
        public int? UserId { get => GetValue<int?>(); set => SetValue(value); }
        /// <summary>
        /// BillShockLimit is a nullable short here but a non-nullable short on ServiceUsageEntity,
        /// so copying it needs a null check. The int BillShockSms, BillShockMinutes and BillShockMb
        /// convert implicitly to the nullable usage fields.
        /// </summary>
        public short? BillShockLimit { get => GetValue<short?>(); set => SetValue(value); }
        public string BlockAllType { get => GetValue<string>(); set => SetValue(value); }
        public Lantelin.Cloud.Core.Types.ServiceType? Type { get => GetValue<Lantelin.Cloud.Core.Types.ServiceType?>(); set => SetValue(value); }
        public int? SpeedReduction { get => GetValue<int?>(); set => SetValue(value); }
        public int BillShockSms { get => GetValue<int>(); set => SetValue(value); }
        public int BillShockMinutes { get => GetValue<int>(); set => SetValue(value); }
        public int BillShockMb { get => GetValue<int>(); set => SetValue(value); }
        public decimal? BusinessData { get => GetValue<decimal?>(); set => SetValue(value); }
        public int? RestDataForDownload { get => GetValue<int?>(); set => SetValue(value); }
        public int? AcceptableMaxLimit { get => GetValue<int?>(); set => SetValue(value); }
    }

    public partial class ServiceStateEntity : CommonEntityBase
    {
        /// <summary>
        /// The key is named StateId rather than ServiceStateId. ServiceId links to a service by
        /// value only, and Data is a free string.
        /// </summary>
        public int StateId { get => GetValue<int>(); set => SetValue(value); }
        public int ServiceId { get => GetValue<int>(); set => SetValue(value); }
        public string Name { get => GetValue<string>(); set => SetValue(value); }
        public string Reason { get => GetValue<string>(); set => SetValue(value); }
        public string Data { get => GetValue<string>(); set => SetValue(value); }
        public DateTime CreatedAt { get => GetValue<DateTime>(); set => SetValue(value); }
    }

    public partial class ServiceUsageEntity : CommonEntityBase
    {
        public int ServiceUsageId { get => GetValue<int>(); set => SetValue(value); }
        /// <summary>
        /// ServiceId and UserId are both nullable, so a usage row can belong to a service, a user,
        /// both or neither. Year and Month have no range check here.
        /// </summary>
        public int? ServiceId { get => GetValue<int?>(); set => SetValue(value); }
        public int? UserId { get => GetValue<int?>(); set => SetValue(value); }
        public int Year { get => GetValue<int>(); set => SetValue(value); }
        public int Month { get => GetValue<int>(); set => SetValue(value); }
        public decimal? MegabytesUsage { get => GetValue<decimal?>(); set => SetValue(value); }
        public decimal? EuRoaming { get => GetValue<decimal?>(); set => SetValue(value); }
        public decimal? UsagePercentage { get => GetValue<decimal?>(); set => SetValue(value); }
        public decimal? AvailableData { get => GetValue<decimal?>(); set => SetValue(value); }
        /// <summary>
        /// WarningSent, BlockedSent and the Billshock flags are nullable bools with three states. A
        /// test such as == true treats null the same as false.
        /// </summary>
        public bool? WarningSent { get => GetValue<bool?>(); set => SetValue(value); }
        public bool? BlockedSent { get => GetValue<bool?>(); set => SetValue(value); }
        public short BillshockLimit { get => GetValue<short>(); set => SetValue(value); }
        public decimal? BillshockUsedMb { get => GetValue<decimal?>(); set => SetValue(value); }
        public decimal? BillshockAmount { get => GetValue<decimal?>(); set => SetValue(value); }
        public bool? BillshockBlocked { get => GetValue<bool?>(); set => SetValue(value); }
        public bool? BillshockSent { get => GetValue<bool?>(); set => SetValue(value); }
        public bool? BillshockWarning { get => GetValue<bool?>(); set => SetValue(value); }
        public int? BillshockReset { get => GetValue<int?>(); set => SetValue(value); }
        public DateTime? BillShockLastReset { get => GetValue<DateTime?>(); set => SetValue(value); }
        public Lantelin.Cloud.Core.Types.ServiceType? Type { get => GetValue<Lantelin.Cloud.Core.Types.ServiceType?>(); set => SetValue(value); }
        public int? BillShockReduceLimit { get => GetValue<int?>(); set => SetValue(value); }
        public int? BillShockReduceLimitRequest { get => GetValue<int?>(); set => SetValue(value); }
        public decimal? BillShockBusinessDefaultData { get => GetValue<decimal?>(); set => SetValue(value); }
        public int? BillShockMinutes { get => GetValue<int?>(); set => SetValue(value); }
        public int? BillShockSms { get => GetValue<int?>(); set => SetValue(value); }
        public int? BillShockMb { get => GetValue<int?>(); set => SetValue(value); }
        public int? BillShockRestDataForDownload { get => GetValue<int?>(); set => SetValue(value); }
        public int? AcceptableMaxLimit { get => GetValue<int?>(); set => SetValue(value); }
        public decimal? BillingResetFee { get => GetValue<decimal?>(); set => SetValue(value); }
        public DateTime? Created { get => GetValue<DateTime?>(); set => SetValue(value); }
        /// <summary>
        /// UserId is nullable, so this lookup can receive null.
        /// </summary>
        public UserEntity User => GetSingle<UserEntity>(nameof(UserId), UserId);
    }

    public partial class SharedDataEntity : CommonEntityBase
    {
        public int SharedDataId { get => GetValue<int>(); set => SetValue(value); }
        public int UserId { get => GetValue<int>(); set => SetValue(value); }
        public bool Enabled { get => GetValue<bool>(); set => SetValue(value); }
        /// <summary>
        /// Reserved and MaxAllowed are plain ints, and nothing here keeps Reserved within
        /// MaxAllowed.
        /// </summary>
        public int Reserved { get => GetValue<int>(); set => SetValue(value); }
        public int MaxAllowed { get => GetValue<int>(); set => SetValue(value); }
        public bool AllowPurchase { get => GetValue<bool>(); set => SetValue(value); }
        public bool Roaming { get => GetValue<bool>(); set => SetValue(value); }
        /// <summary>
        /// User here and UserEntity.SharedData both resolve through the name "UserId", so a user
        /// and its shared-data row reach each other in both directions, with a new lookup on each
        /// read.
        /// </summary>
        public UserEntity User => GetSingle<UserEntity>(nameof(UserId), UserId);
    }

    public partial class TrafficDestinationCodeEntity : CommonEntityBase
    {
        public int TrafficDestinationCodeId { get => GetValue<int>(); set => SetValue(value); }
        public string Code { get => GetValue<string>(); set => SetValue(value); }
        public string Destination { get => GetValue<string>(); set => SetValue(value); }
        public string Service { get => GetValue<string>(); set => SetValue(value); }
        public int? BillingTrafficZoneId { get => GetValue<int?>(); set => SetValue(value); }
        /// <summary>
        /// Passes "BillingTrafficZoneId", the key name on BillingTrafficZoneEntity. Because the id
        /// is nullable, a code without a zone sends null.
        /// </summary>
        public BillingTrafficZoneEntity BillingZone => GetSingle<BillingTrafficZoneEntity>(nameof(BillingTrafficZoneId), BillingTrafficZoneId);
    }

    public partial class UserEntity : CommonEntityBase
    {
        public UserEntity()
        {
        }

        /// <summary>
        /// Takes the UserId key and passes it on through CommonEntityBase(int).
        /// </summary>
        public UserEntity(int userId) : base(userId)
        {
        }

        public int UserId { get => GetValue<int>(); set => SetValue(value); }
        public int CustomerId { get => GetValue<int>(); set => SetValue(value); }
        public string Extension { get => GetValue<string>(); set => SetValue(value); }
        public string MobileNumber { get => GetValue<string>(); set => SetValue(value); }
        public bool Enabled { get => GetValue<bool>(); set => SetValue(value); }
        /// <summary>
        /// AllowPurchase is a nullable bool here but a non-nullable bool on SharedDataEntity, so
        /// copying between them needs a null check.
        /// </summary>
        public bool? AllowPurchase { get => GetValue<bool?>(); set => SetValue(value); }
        /// <summary>
        /// DeletedDate and Enabled are independent, and nothing here clears Enabled when
        /// DeletedDate is set. Queries for active users have to check both.
        /// </summary>
        public DateTime? DeletedDate { get => GetValue<DateTime?>(); set => SetValue(value); }
        public CustomerEntity Customer => GetSingle<CustomerEntity>(nameof(CustomerId), CustomerId);
        /// <summary>
        /// SharedData is looked up by this user's key under the name "UserId", which is the foreign
        /// key on SharedDataEntity, not its own key.
        /// </summary>
        public SharedDataEntity SharedData => GetSingle<SharedDataEntity>(nameof(UserId), UserId);
    }
}
