/*
 * Enums shared by billing and licensing. Members without explicit values are numbered from 0 in
 * the order they are declared, so reordering them changes the integers compared elsewhere, such as
 * (int)RPSPriceType.RoamingData.
 */
namespace Lantelin.Cloud.Core.Types
{
    public enum ServiceType
    {
        G0RoamingPlus,
        H1RoamingOrg,
        Mobil,
        Vol,
        HostedVoice,
        MobileVoice,
        SMS,
        HLR,
        Voice,
        Data,
        Business,
        Fup
    }

    public enum CdrStatus
    {
        Parsed,
        Ok,
        Matched,
        NA
    }

    public enum BucketItemType
    {
        Data,
        SharedData
    }

    /// <summary>
    /// PriceType columns are matched against these as int, so the member order must stay fixed.
    /// </summary>
    public enum RPSPriceType
    {
        Sms,
        Call,
        Internet,
        RoamingData,
        Duration,
        SweDuration,
        SweINDuration,
        INDuration,
        INStart,
        OutStart,
        SmsFee
    }

    /// <summary>
    /// GetProducts returns products only for SharedData.
    /// </summary>
    public enum LicenseType
    {
        SharedData
    }

    // The values are the PriceCalculator.CallType product ids: MEX leg, SMS, MMS.
    public enum ProductCodes
    {
        /// <summary>
        /// These have explicit ids, so the declaration order here does not matter.
        /// </summary>
        GlobalIncoming = 30,
        GlobalOutgoing = 17,
        GlobalSurcharge = 23
    }

    public enum FixServiceBucketType
    {
        Home,
        Roaming,
        RoamingEU,
        RoamingOther
    }
}
