using System;
using System.Globalization;
using Lantelin.Cloud.Core.Extensions;
using Lantelin.Cloud.Lib.Database.Model.CDR;
using Lantelin.Cloud.Lib.Job.CDR.EntityClass;

namespace Lantelin.Cloud.Lib.Job.CDR;

/// <summary>
/// Static extension holder: every ToBilling overload is stateless and depends only on the entity
/// passed in, the id and the current local clock for Created.
/// </summary>
public static class EntityToRavenBilling
{
    /// <summary>
    /// GGSN data session to BillingData, with usage volumes and timing read from the nested
    /// GPRS_SERVICE_CONTAINER.
    /// </summary>
    public static BillingData ToBilling(this GgsnEntity entity, string CoreCdrId)
    {
        // The parsed string must be exactly 14 digits, for example an 8-digit date followed by a
        // 6-digit time such as 123045 for 12:30:45.
        var format = "yyyyMMddHHmmss";
        // Wraps the whole initializer, so a bad number, a bad timestamp or a null container
        // anywhere ends in the catch below.
        try
        {
            // PackageLastUsage is first usage plus PACKAGE_DURATION seconds, so a first usage of
            // 12:00:00 with duration 90 gives 12:01:30. Roaming is true only for an exact,
            // case-sensitive "ROAMING" brand id. Cost "+12,50" becomes "12.50" and then 12.5.
            return new BillingData
            {
                CoreCdrId = CoreCdrId,
                SubRecordType = entity.SUB_RECORD_TYPE,
                Cost = Convert.ToDouble(entity.CHARGE_EXCL_VAT.Replace("+","").Replace(",","."), CultureInfo.InvariantCulture),
                DataUp = Convert.ToInt64(entity.GPRS_SERVICE_CONTAINER.PACKAGE_VOLUME_UPLINK),
                DataDown = Convert.ToInt64(entity.GPRS_SERVICE_CONTAINER.PACKAGE_VOLUME_DOWNLINK),
                SrcNumber = entity.A_PARTY_NUMBER_NORM,
                A_Party_Imsi = entity.A_PARTY_IMSI,
                Created = DateTime.Now,
                Roaming = entity.NODE_BRAND_ID == "ROAMING",
                RoamingCarrier = entity.NODE_ID,
                PackageFirstUsage = DateTime.ParseExact(entity.GPRS_SERVICE_CONTAINER.PACKAGE_FIRST_USAGE, format,
                    CultureInfo.InvariantCulture),
                PackageLastUsage = DateTime
                    .ParseExact(entity.GPRS_SERVICE_CONTAINER.PACKAGE_FIRST_USAGE, format, CultureInfo.InvariantCulture)
                    .AddSeconds(Convert.ToInt32(entity.GPRS_SERVICE_CONTAINER.PACKAGE_DURATION)),
                PackageDuration = Convert.ToInt32(entity.GPRS_SERVICE_CONTAINER.PACKAGE_DURATION),
                GprsAddrServPdp = entity.GPRS_ADDR_SERV_PDP,
                Mcc = entity.A_PARTY_FIRST_MCC,
                Mnc = entity.A_PARTY_FIRST_MNC
            };
        }
        catch (Exception)
        {
            // Any exception becomes null, so callers of this overload must check for null rather
            // than catch.
            return null;
        }
    }
    
    /// <summary>
    /// SMSC record to BillingSMS with the A party charged. Start and final times come from separate
    /// date/time field pairs. FromCarrier is NODE_ID passed through Truncate(5). There is no try
    /// block, so a parse failure throws to the caller.
    /// </summary>
    public static BillingSMS ToBilling(this SmscEntity entity, string CoreCdrId)
    {
        // Same 14-character layout as above; CALL_DATE + CALL_TIME and the final pair must each
        // join to exactly that length.
        var format = "yyyyMMddHHmmss";
        // Roaming is derived here exactly as in the GGSN overload, by comparing NODE_BRAND_ID to
        // "ROAMING".
        return new BillingSMS
        {
            CoreCdrId =  CoreCdrId,
            SubRecordType = entity.SUB_RECORD_TYPE,
            Type = "SMS",
            CallDate = DateTime.ParseExact(entity.CALL_DATE + entity.CALL_TIME, format, CultureInfo.InvariantCulture),
            CallDateFinal = DateTime.ParseExact(entity.CALL_DATE_FINAL + entity.CALL_TIME_FINAL, format, CultureInfo.InvariantCulture),
            ChargedParty = "A",
            SrcNumber = entity.A_PARTY_NUMBER_NORM,
            A_Party_Imsi = entity.A_PARTY_IMSI,
            DstNumber = entity.B_PARTY_NUMBER_NORM,
            B_Party_Imsi = entity.B_PARTY_IMSI,
            MessageLength = Convert.ToInt32(entity.SMSC_SMS_MESSAGE_LENGTH),
            SmscState = entity.SMSC_STATE,
            Cost = Convert.ToDouble(entity.CHARGE_EXCL_VAT.Replace("+", "").Replace(",","."), CultureInfo.InvariantCulture),
            Roaming = entity.NODE_BRAND_ID == "ROAMING",
            FromCarrier = entity.NODE_ID.Truncate(5)
        };
    }

    /// <summary>
    /// TAP-in record, dispatched on SUB_RECORD_TYPE to a call, data or SMS record. Every record
    /// produced here has Roaming set to true and carriers taken from PLMN_SENDER and
    /// PLMN_RECIPIENT.
    /// </summary>
    public static object ToBilling(this TapinEntity entity, string CoreCdrId)
    {
        // Used by every branch of the switch to parse CALL_DATE + CALL_TIME.
        var format = "yyyyMMddHHmmss";
        // The match is exact and case-sensitive, so "moc" or a value with padding falls to
        // default.
        switch (entity.SUB_RECORD_TYPE)
        {
            // A mobile-terminated call becomes a BillingCall counted as one call, with
            // RoamingSubType carrying the sub record type.
            case "MTC":
                // Duration is CALL_DURATION_SEC as whole seconds, and StartCall is the parsed call
                // timestamp.
                return new BillingCall
                {
                    CoreCdrId =  CoreCdrId,
                    SubRecordType = entity.SUB_RECORD_TYPE,
                    A_Party_Number = entity.A_PARTY_NUMBER_NORM,
                    A_Party_Imsi = entity.A_PARTY_IMSI,
                    B_Party_Number = entity.B_PARTY_NUMBER_NORM,
                    B_Party_Imsi = entity.B_PARTY_IMSI,
                    C_Party_Number = entity.C_PARTY_NUMBER_NORM,
                    Duration = Convert.ToInt32(entity.CALL_DURATION_SEC),
                    StartCall = DateTime.ParseExact(entity.CALL_DATE + entity.CALL_TIME, format,
                        CultureInfo.InvariantCulture),
                    Count = 1,
                    Cost = Convert.ToDouble(entity.CHARGE_EXCL_VAT.Replace("+", "").Replace(",", "."),
                        CultureInfo.InvariantCulture),
                    Roaming = true,
                    RoamingSubType = entity.SUB_RECORD_TYPE,
                    FromCarrier = entity.PLMN_SENDER,
                    ToCarrier = entity.PLMN_RECIPIENT,
                    Created = DateTime.Now
                };
            // Builds the same fields as the MTC branch. The two branches differ only by the sub
            // record type copied in.
            case "MOC":
                // C_Party_Number is filled in both call branches, unlike the MSC overload.
                return new BillingCall
                {
                    CoreCdrId =  CoreCdrId,
                    SubRecordType = entity.SUB_RECORD_TYPE,
                    A_Party_Number = entity.A_PARTY_NUMBER_NORM,
                    A_Party_Imsi = entity.A_PARTY_IMSI,
                    B_Party_Number = entity.B_PARTY_NUMBER_NORM,
                    B_Party_Imsi = entity.B_PARTY_IMSI,
                    C_Party_Number = entity.C_PARTY_NUMBER_NORM,
                    Duration = Convert.ToInt32(entity.CALL_DURATION_SEC),
                    StartCall = DateTime.ParseExact(entity.CALL_DATE + entity.CALL_TIME, format,
                        CultureInfo.InvariantCulture),
                    Count = 1,
                    Cost = Convert.ToDouble(entity.CHARGE_EXCL_VAT.Replace("+", "").Replace(",", "."),
                        CultureInfo.InvariantCulture),
                    Roaming = true,
                    RoamingSubType = entity.SUB_RECORD_TYPE,
                    FromCarrier = entity.PLMN_SENDER,
                    ToCarrier = entity.PLMN_RECIPIENT,
                    Created = DateTime.Now
                };
            // Roaming data usage: all ROAM_CHARGED_UNITS go to DataDown and DataUp is fixed at 0.
            case "GPRS":
                // Last usage is start plus CALL_DURATION_SEC, for example a 12:00:00 start with
                // 300 seconds gives 12:05:00. GprsAddrServPdp goes through Truncate(20).
                return new BillingData
                {
                    CoreCdrId = CoreCdrId,
                    SubRecordType = entity.SUB_RECORD_TYPE,
                    Cost = Convert.ToDouble(entity.CHARGE_EXCL_VAT.Replace("+", "").Replace(",", "."),
                        CultureInfo.InvariantCulture),
                    DataUp = 0,
                    DataDown = Convert.ToInt64(entity.ROAM_CHARGED_UNITS),
                    SrcNumber = entity.A_PARTY_NUMBER_NORM,
                    A_Party_Imsi = entity.A_PARTY_IMSI,
                    Roaming = true,
                    RoamingCarrier = entity.PLMN_SENDER,
                    PackageFirstUsage = DateTime.ParseExact(entity.CALL_DATE + entity.CALL_TIME, format,
                        CultureInfo.InvariantCulture),
                    PackageLastUsage = DateTime.ParseExact(entity.CALL_DATE + entity.CALL_TIME, format,
                        CultureInfo.InvariantCulture).AddSeconds(Convert.ToInt32(entity.CALL_DURATION_SEC)),
                    PackageDuration = Convert.ToInt32(entity.CALL_DURATION_SEC),
                    GprsAddrServPdp = entity.GPRS_ADDR_SERV_PDP.Truncate(20),
                    Created = DateTime.Now
                };
            // Short message terminating: CallDate and CallDateFinal are both the single call
            // timestamp, because this record has no separate final time.
            case "SMT":
                // MessageLength is read from CALL_DURATION_SEC, and ChargedParty is "B".
                return new BillingSMS
                {
                    CoreCdrId = CoreCdrId,
                    SubRecordType = entity.SUB_RECORD_TYPE,
                    Type = "SMS",
                    CallDate = DateTime.ParseExact(entity.CALL_DATE + entity.CALL_TIME, format, CultureInfo.InvariantCulture),
                    CallDateFinal = DateTime.ParseExact(entity.CALL_DATE + entity.CALL_TIME, format, CultureInfo.InvariantCulture),
                    ChargedParty = "B",
                    SrcNumber = entity.A_PARTY_NUMBER_NORM,
                    A_Party_Imsi = entity.A_PARTY_IMSI,
                    DstNumber = entity.B_PARTY_NUMBER_NORM,
                    B_Party_Imsi = entity.B_PARTY_IMSI,
                    MessageLength = Convert.ToInt32(entity.CALL_DURATION_SEC),
                    Cost = Convert.ToDouble(entity.CHARGE_EXCL_VAT.Replace("+", "").Replace(",","."), CultureInfo.InvariantCulture),
                    Roaming = true,
                    RoamingSubType = entity.SUB_RECORD_TYPE,
                    FromCarrier = entity.PLMN_SENDER,
                    ToCarrier = entity.PLMN_RECIPIENT
                };
            // Short message originating: built with the same field mapping as SMT, including
            // ChargedParty "B".
            case "SMO":
                // Only SubRecordType and RoamingSubType tell this record apart from an SMT one.
                return new BillingSMS
                {
                    CoreCdrId =  CoreCdrId,
                    SubRecordType = entity.SUB_RECORD_TYPE,
                    Type = "SMS",
                    CallDate = DateTime.ParseExact(entity.CALL_DATE + entity.CALL_TIME, format, CultureInfo.InvariantCulture),
                    CallDateFinal = DateTime.ParseExact(entity.CALL_DATE + entity.CALL_TIME, format, CultureInfo.InvariantCulture),
                    ChargedParty = "B",
                    SrcNumber = entity.A_PARTY_NUMBER_NORM,
                    A_Party_Imsi = entity.A_PARTY_IMSI,
                    DstNumber = entity.B_PARTY_NUMBER_NORM,
                    B_Party_Imsi = entity.B_PARTY_IMSI,
                    MessageLength = Convert.ToInt32(entity.CALL_DURATION_SEC),
                    Cost = Convert.ToDouble(entity.CHARGE_EXCL_VAT.Replace("+", "").Replace(",","."), CultureInfo.InvariantCulture),
                    Roaming = true,
                    RoamingSubType = entity.SUB_RECORD_TYPE,
                    FromCarrier = entity.PLMN_SENDER,
                    ToCarrier = entity.PLMN_RECIPIENT
                };
            // Every other sub record type yields null, so the caller must skip or handle it.
            default:
                // Returns null instead of throwing, which sets this branch apart from a parse
                // failure in the cases above.
                return null;
        }
    }

    /// <summary>
    /// MSC voice record to a BillingCall counted as one call. Roaming, carriers and C party are
    /// left at their defaults. Parse failures throw.
    /// </summary>
    public static BillingCall ToBilling(this MscEntity entity, string CoreCdrId)
    {
        // Used to parse CALL_DATE + CALL_TIME into StartCall.
        var format = "yyyyMMddHHmmss";
        // Cost uses the same "+" removal and comma-to-dot step, so "-3,20" becomes -3.2.
        return new BillingCall
        {
            CoreCdrId = CoreCdrId,
            SubRecordType = entity.SUB_RECORD_TYPE,
            A_Party_Number = entity.A_PARTY_NUMBER_NORM,
            A_Party_Imsi = entity.A_PARTY_IMSI,
            B_Party_Number = entity.B_PARTY_NUMBER_NORM,
            B_Party_Imsi = entity.B_PARTY_IMSI,
            Duration = Convert.ToInt32(entity.CALL_DURATION_SEC),
            StartCall = DateTime.ParseExact(entity.CALL_DATE + entity.CALL_TIME, format, CultureInfo.InvariantCulture),
            Count = 1,
            Cost = Convert.ToDouble(entity.CHARGE_EXCL_VAT.Replace("+", "").Replace(",", "."), CultureInfo.InvariantCulture),
            Created = DateTime.Now
        };
    }

    /// <summary>
    /// Offline charging record. CONTENT records whose partner description starts with "MMS" become
    /// a BillingSMS of type MMS, and all other records become a BillingOffl.
    /// </summary>
    public static object ToBilling(this OfflEntity entity, string CoreCdrId)
    {
        // Used to parse CALL_DATE + CALL_TIME in both branches.
        var format = "yyyyMMddHHmmss";
        // The && short-circuits, so OFFL_PARTNER_DESC is only read for CONTENT records. StartsWith
        // is case-sensitive, so "mms" does not match.
        if (entity.SUB_RECORD_TYPE == "CONTENT" && entity.OFFL_PARTNER_DESC.StartsWith("MMS"))
        {
            // Reuses BillingSMS for MMS. SmscState carries OFFL_CHARGE_STATUS and Cost comes from
            // CHARGE_EXCL_VAT, not the OFFL charge fields. Both call dates are the same timestamp.
            return new BillingSMS()
            {
                CoreCdrId = CoreCdrId,
                SubRecordType = entity.SUB_RECORD_TYPE,
                Type = "MMS",
                CallDate = DateTime
                    .ParseExact(entity.CALL_DATE + entity.CALL_TIME, format, CultureInfo.InvariantCulture),
                CallDateFinal = DateTime
                    .ParseExact(entity.CALL_DATE + entity.CALL_TIME, format, CultureInfo.InvariantCulture),
                ChargedParty = "A",
                SrcNumber = entity.A_PARTY_NUMBER_NORM,
                DstNumber = entity.B_PARTY_NUMBER_NORM,
                MessageLength = Convert.ToInt32(entity.CALL_DURATION_SEC),
                SmscState = entity.OFFL_CHARGE_STATUS,
                Cost = Convert.ToDouble(entity.CHARGE_EXCL_VAT.Replace("+","").Replace(",","."), CultureInfo.InvariantCulture)
            };
        }
        else{
            // The four OFFL charge amounts are each parsed on their own from the entity. Nothing
            // here computes ChargeTotal from the other values or checks them against each other.
            return new BillingOffl
            {
                CoreCdrId = CoreCdrId,
                SubRecordType = entity.SUB_RECORD_TYPE,
                A_Party_Number = entity.A_PARTY_NUMBER_NORM,
                B_Party_Number = entity.B_PARTY_NUMBER_NORM,
                Duration = Convert.ToInt32(entity.CALL_DURATION_SEC),
                StartCall = DateTime.ParseExact(entity.CALL_DATE + entity.CALL_TIME, format,
                    CultureInfo.InvariantCulture),
                ChargeExclVat = Convert.ToDouble(entity.OFFL_CHARGE_EXCL_VAT.Replace("+", "").Replace(",", "."),
                    CultureInfo.InvariantCulture),
                ChargeTotal = Convert.ToDouble(entity.OFFL_CHARGE_TOTAL.Replace("+", "").Replace(",", "."),
                    CultureInfo.InvariantCulture),
                ChargeVat = Convert.ToDouble(entity.OFFL_CHARGE_VAT.Replace("+", "").Replace(",", "."),
                    CultureInfo.InvariantCulture),
                ChargeVatRate = Convert.ToDouble(entity.OFFL_CHARGE_VAT_RATE.Replace("+", "").Replace(",", "."),
                    CultureInfo.InvariantCulture),
                ChargeStatus = entity.OFFL_CHARGE_STATUS,
                ChargeCurrency = entity.OFFL_CHARGE_CURRENCY,
                PartnerDesc = entity.OFFL_PARTNER_DESC,
                ProviderCountry = entity.OFFL_PROVIDER_CTRY,
                ProviderEmail = entity.OFFL_PROVIDER_EMAIL,
                ProviderEventType = entity.OFFL_PROVIDER_EVENT_TYPE,
                ProviderHelpdeskNbr = entity.OFFL_PROVIDER_HELPDESKNBR,
                ProviderName = entity.OFFL_PROVIDER_NAME,
                GenericDesc1 = entity.OFFL_GENERICDESC_1,
                GenericDesc2 = entity.OFFL_GENERICDESC_2,
                GenericDesc3 = entity.OFFL_GENERICDESC_3,
                Created = DateTime.Now
            };
        }
    }

    /// <summary>
    /// SIP record. An empty or null Organization_number gives a plain BillingCall; otherwise a
    /// BillingOffl with VAT computed here. Charged_Duration is parsed with the custom "hhmmss"
    /// TimeSpan format, so "012005" gives 1h 20m 5s, which is 4805 seconds.
    /// </summary>
    public static object ToBilling(this SipEntity entity, string CoreCdrId)
    {
        // Used to parse CALL_DATE + CALL_TIME. Charged_Duration uses its own "hhmmss" pattern
        // instead.
        var format = "yyyyMMddHHmmss";
        // The numbers go through Truncate(20) only in this branch; the BillingOffl branch copies
        // them unchanged.
        if (string.IsNullOrEmpty(entity.Organization_number))
        {
            return new BillingCall
            {
                CoreCdrId = CoreCdrId,
                SubRecordType = entity.SUB_RECORD_TYPE,
                A_Party_Number = entity.A_PARTY_NUMBER.Truncate(20),
                B_Party_Number = entity.B_PARTY_NUMBER.Truncate(20),
                Duration = Convert.ToInt32(TimeSpan.ParseExact(entity.Charged_Duration, "hhmmss", CultureInfo.CurrentCulture).TotalSeconds),
                StartCall = DateTime
                    .ParseExact(entity.CALL_DATE + entity.CALL_TIME, format, CultureInfo.InvariantCulture),
                Count = 1,
                Cost = Convert.ToDouble(entity.CHARGE_EXCL_VAT.Replace("+", "").Replace(",", "."), CultureInfo.InvariantCulture),
                Created = DateTime.Now
            };
        }
        else{
            // Both the charge and the VAT rate go through the same "+" and comma normalisation
            // before parsing.
            var chargeExclVat = Convert.ToDouble(entity.CHARGE_EXCL_VAT.Replace("+", "").Replace(",", "."), CultureInfo.InvariantCulture);
            // Premium_VAT is treated as a percentage, for example "25,00" parses to 25.
            var Premium_VAT = Convert.ToDouble(entity.Premium_VAT.Replace("+", "").Replace(",", "."), CultureInfo.InvariantCulture);
            // Charge 10.0 at rate 25 gives VAT 10.0 × 0.25 = 2.5, and ChargeTotal below becomes
            // 12.5.
            var vatAmount = chargeExclVat * (Premium_VAT / 100);

            // ChargeStatus and ChargeCurrency are set to empty strings. PartnerDesc is
            // Payable_content, ProviderName is Seller and GenericDesc1 keeps the organization
            // number that chose this branch.
            return new BillingOffl
            {
                CoreCdrId = CoreCdrId,
                SubRecordType = entity.SUB_RECORD_TYPE,
                A_Party_Number = entity.A_PARTY_NUMBER,
                B_Party_Number = entity.B_PARTY_NUMBER,
                Duration = Convert.ToInt32(TimeSpan.ParseExact(entity.Charged_Duration, "hhmmss", CultureInfo.CurrentCulture).TotalSeconds),
                    StartCall = DateTime.ParseExact(entity.CALL_DATE + entity.CALL_TIME, format,
                        CultureInfo.InvariantCulture),
                    ChargeExclVat = chargeExclVat,
                    ChargeTotal = chargeExclVat + vatAmount,
                    ChargeVat = vatAmount,
                    ChargeVatRate = Premium_VAT,
                    ChargeStatus = "",
                    ChargeCurrency = "",
                    PartnerDesc = entity.Payable_content,
                    ProviderName = entity.Seller,
                    GenericDesc1 = entity.Organization_number,
                    Created = DateTime.Now
            };
        }
    }
}
