/*
 * Plain data holders for one record's audit differences: the primary key as a string and a list of
 * changed fields with their old and new values. Changes starts as an empty list.
 */
namespace Lantelin.Cloud.Lib.MsSql.Audit.ShowDiff
{
    public class AuditInfo
    {
        public string PrimaryKeyValue { get; set; }
        public List<AuditChange> Changes { get; set; } = new();
    }

    public class AuditChange
    {
        public string Name { get; set; }
        public object OldValue { get; set; }
        public object NewValue { get; set; }
    }
}

namespace Lantelin.Cloud.Lib.MsSql.Audit.Helpers
{
}
