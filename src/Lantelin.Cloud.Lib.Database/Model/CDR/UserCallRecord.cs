/*
 * Records carry direction, provider ids, stripped numbers, duration, classification and two
 * revenue figures.
 */
using Lantelin.Cloud.Lib.Database.RavenDB.Constants;

namespace Lantelin.Cloud.Lib.Database.Model.CDR;

// A call or SMS of a user account, with the price SetPrice gives it.
public class UserCallRecord
{
    public string Id { get; set; }
    public string CdrId { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime Created { get; set; }
    /// <summary>
    /// Unknown is the first member, so an unset direction reads as Unknown.
    /// </summary>
    public CdrCallDirection Direction { get; set; }
    public string UserAccountId { get; set; }
    public string NetworkProviderId { get; set; }
    public string GatewayProviderId { get; set; }
    public string GatewayNetworkProviderId { get; set; }
    public string OriginalCallId { get; set; }
    /// <summary>
    /// A list of ids that may be null.
    /// </summary>
    public List<string> RebatedCalls { get; set; }
    public string DestinationProviderCountryCode { get; set; }
    public string PhoneNumberStripped { get; set; }
    public string OtherPartyNumberStripped { get; set; }
    public int Duration { get; set; }
    public string ClassificationId { get; set; }
    public string PriceCurrency { get; set; }
    /// <summary>
    /// Both revenue figures are in PriceCurrency.
    /// </summary>
    public double PriceRevenueSession { get; set; }
    public double PriceRevenueOutbound { get; set; }
}
