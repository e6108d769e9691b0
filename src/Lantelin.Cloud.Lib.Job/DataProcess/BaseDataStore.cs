using Lantelin.Cloud.Lib.MsSql.Audit.ShowDiff;

namespace Lantelin.Cloud.Lib.Job.DataProcess;

public abstract class BaseDataStore
{
    public abstract Task Save(AuditInfo Audit, string ChangedBy);
}
