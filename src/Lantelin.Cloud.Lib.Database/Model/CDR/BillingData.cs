/*
 * Plain data holder for one billing record, with settable properties for identifiers, network
 * codes, cost, traffic totals and usage times, and no logic of its own.
 */
namespace Lantelin.Cloud.Lib.Database.Model.CDR;

public class BillingData
{
    public string CoreCdrId { get; set; }
    public string SubRecordType { get; set; }
    public string SrcNumber { get; set; }
    public string A_Party_Imsi { get; set; }
    public string RoamingCarrier { get; set; }
    public string GprsAddrServPdp { get; set; }
    public string Mcc { get; set; }
    public string Mnc { get; set; }
    public double Cost { get; set; }
    /// <summary>
    /// Traffic totals are long, so they can pass the roughly 2.1 billion limit of int.
    /// </summary>
    public long DataUp { get; set; }
    public long DataDown { get; set; }
    public DateTime Created { get; set; }
    /// <summary>
    /// An unset DateTime stays at DateTime.MinValue.
    /// </summary>
    public DateTime PackageFirstUsage { get; set; }
    public DateTime PackageLastUsage { get; set; }
    public bool Roaming { get; set; }
    public int PackageDuration { get; set; }
}
