/*
 * A raw CDR document: an untyped payload with its call id, record type and subtype, status,
 * creation time and billing id.
 */
namespace Lantelin.Cloud.Lib.Database.Model.CDR;

public class CoreCdr
{
    public string Id { get; set; }
    /// <summary>
    /// Typed as object, so a payload of any shape can be stored.
    /// </summary>
    public object Cdr { get; set; }
    public string CdrCallId { get; set; }
    public string RecordType { get; set; }
    public string SubRecordType { get; set; }
    public string Status { get; set; }
    public DateTime Created { get; set; }
    public string BillingId { get; set; }
}
