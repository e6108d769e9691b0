/*
 * A call record: parties by number and IMSI, start and duration, roaming and carrier details,
 * owner ids and a cost.
 */
namespace Lantelin.Cloud.Lib.Database.Model.CDR;

public class BillingCall
{
    public string Id { get; set; }
    public string CoreCdrId { get; set; }
    public string SubRecordType { get; set; }
    public string A_Party_Number { get; set; }
    public string A_Party_Imsi { get; set; }
    public string B_Party_Number { get; set; }
    public string B_Party_Imsi { get; set; }
    public string C_Party_Number { get; set; }
    public int Duration { get; set; }
    public DateTime StartCall { get; set; }
    public int Count { get; set; }
    /// <summary>
    /// Nullable, so an unset cost stays distinct from a cost of zero.
    /// </summary>
    public double? Cost { get; set; }
    public bool Roaming { get; set; }
    public string RoamingSubType { get; set; }
    public string FromCarrier { get; set; }
    public string ToCarrier { get; set; }
    public DateTime Created { get; set; }
    /// <summary>
    /// Both owner ids may be null.
    /// </summary>
    public int? CustomerId { get; set; }
    public int? UserId { get; set; }
    /// <summary>
    /// A nullable timestamp, not a bool.
    /// </summary>
    public DateTime? IsPriced { get; set; }
    public string RoamingRegion { get; set; }
    public string RoamingCountry { get; set; }
}
