using Lantelin.Cloud.Lib.MsSql.Audit.ShowDiff;

namespace Lantelin.Cloud.Lib.Job.DataProcess;

public abstract class BaseDataStore
{
    /// <summary>
    /// Each derived store persists the given audit, attributing the change to ChangedBy.
    /// </summary>
    public abstract Task Save(AuditInfo Audit, string ChangedBy);

    // An audited value as the field's type; no value, or an empty one for a field that is not text, clears the field.
    public static object ChangeType(object value, Type type) => value is null || value as string == "" && type != typeof(string) ? null : Convert.ChangeType(value, type);
}
