/*
 * A traffic line: parties, start and duration, product and destination, price with VAT, fees and a
 * billing id.
 */
namespace Lantelin.Cloud.Lib.Database.Model.CDR;

public class BillingTraffic
{
    public string Id { get; set; }
    /// <summary>
    /// An array here, unlike the single CoreCdrId of the call, SMS and offline records, so one line
    /// can list several ids.
    /// </summary>
    public string[] CoreCdrId { get; set; }
    public int? CustomerId { get; set; }
    public int? UserId { get; set; }
    public string ANumber { get; set; }
    public string BNumber { get; set; }
    public DateTime StartDate { get; set; }
    public int Duration { get; set; }
    public bool PriceIncludedInPackage { get; set; }
    public double Price { get; set; }
    public double Vat { get; set; }
    public double VatRate { get; set; }
    public string Product { get; set; }
    public short ProductId { get; set; }
    public string ProductName { get; set; }
    public string Destination { get; set; }
    public string DestinationSpecification { get; set; }
    public double? Cost { get; set; }
    public DateTime? LastPriced { get; set; }
    /// <summary>
    /// Fee and StartFee are decimal, while Price, Vat and Cost are double.
    /// </summary>
    public decimal Fee { get; set; }
    public decimal StartFee { get; set; }
    public string BillingId { get; set; }
}
