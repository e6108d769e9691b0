/*
 * A charge record: parties, duration, a charge broken into amount excluding VAT, VAT, rate and
 * total, provider contact fields and three free-text descriptions.
 */
namespace Lantelin.Cloud.Lib.Database.Model.CDR;

public class BillingOffl
{
    public string Id { get; set; }
    public string CoreCdrId { get; set; }
    public string SubRecordType { get; set; }
    public string A_Party_Number { get; set; }
    public string B_Party_Number { get; set; }
    public int Duration { get; set; }
    public DateTime StartCall { get; set; }
    /// <summary>
    /// The charge figures are non-nullable doubles, so a missing value reads as 0.
    /// </summary>
    public double ChargeExclVat { get; set; }
    public double ChargeTotal { get; set; }
    public double ChargeVat { get; set; }
    public double ChargeVatRate { get; set; }
    /// <summary>
    /// Status and currency are free strings, not enums.
    /// </summary>
    public string ChargeStatus { get; set; }
    public string ChargeCurrency { get; set; }
    public string PartnerDesc { get; set; }
    public string ProviderCountry { get; set; }
    public string ProviderEmail { get; set; }
    public string ProviderEventType { get; set; }
    public string ProviderHelpdeskNbr { get; set; }
    public string ProviderName { get; set; }
    public string GenericDesc1 { get; set; }
    public string GenericDesc2 { get; set; }
    public string GenericDesc3 { get; set; }
    public DateTime Created { get; set; }
    /// <summary>
    /// Owner ids may be null.
    /// </summary>
    public int? CustomerId { get; set; }
    public int? UserId { get; set; }
    /// <summary>
    /// A nullable timestamp, as in the call and SMS records.
    /// </summary>
    public DateTime? IsPriced { get; set; }
}
