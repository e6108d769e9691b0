/*
 * An SMS record: type, two dates, charged party, source and destination with IMSIs, message
 * length, SMSC state, roaming and carrier details, owner ids and a cost.
 */
namespace Lantelin.Cloud.Lib.Database.Model.CDR;

public class BillingSMS
{
    public string Id { get; set; }
    public string CoreCdrId { get; set; }
    public string SubRecordType { get; set; }
    public string Type { get; set; }
    public DateTime CallDate { get; set; }
    public DateTime CallDateFinal { get; set; }
    public string ChargedParty { get; set; }
    public string SrcNumber { get; set; }
    public string A_Party_Imsi { get; set; }
    public string DstNumber { get; set; }
    public string B_Party_Imsi { get; set; }
    public int MessageLength { get; set; }
    public string SmscState { get; set; }
    /// <summary>
    /// Null keeps an unset cost apart from zero.
    /// </summary>
    public double? Cost { get; set; }
    public bool Roaming { get; set; }
    public string RoamingSubType { get; set; }
    public string FromCarrier { get; set; }
    public string ToCarrier { get; set; }
    /// <summary>
    /// Owner ids may be null.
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
