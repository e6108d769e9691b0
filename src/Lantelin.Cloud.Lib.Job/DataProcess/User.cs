/*
 * Hangfire job on the "dataprocess" queue that applies one audit record to a user row. It builds a
 * UserEntity for the audited key, or a new entity when the key is empty. It then copies each
 * audited change onto the entity's writable non-key fields, converting the value to the field's
 * type, and saves through UnitiService. For an existing key it then deletes the ScheduleJob rows
 * recorded for that entity and key.
 */
using Lantelin.Cloud.Core.Extensions;
using Lantelin.Cloud.Lib.MsSql.Audit.ShowDiff;
using CloudDAL.Adapter54;
using Hangfire;
using Microsoft.Extensions.Logging;

namespace Lantelin.Cloud.Lib.Job.DataProcess;

[Queue("dataprocess")]
public class User : BaseDataStore
{
    public bool _processing = false;
    private MsSql.UnitiService _unitiService;
    private readonly ILogger _logger;

    public User(MsSql.UnitiService unitiService, ILogger<User> logger)
    {
        _unitiService = unitiService;
        _logger =logger;
    }

    public override async Task Save(AuditInfo Audit, string ChangedBy)
    {
        try
        {
            _logger.LogInformation("Saving entity with UserId: " + Audit.PrimaryKeyValue);

            CloudDAL.Adapter54.EntityClasses.UserEntity entity;
            
            if (!string.IsNullOrEmpty(Audit.PrimaryKeyValue))
            {
                // Convert.ToInt32 throws on a non-numeric key, which aborts the job before
                // anything is saved. IsNew = false marks the entity as an existing row.
                entity = new CloudDAL.Adapter54.EntityClasses.UserEntity(Convert.ToInt32(Audit.PrimaryKeyValue));
                entity.IsNew = false;
            }
            else
            {
                entity = new CloudDAL.Adapter54.EntityClasses.UserEntity();
            }


            // Fields with no matching change are never set, so only audited columns are written.
            foreach (var field in entity.Fields)
            {

                if (field.IsReadOnly) continue;
                if (field.IsPrimaryKey) continue;
                if (Audit.Changes.Any(a => a.Name == field.Name))
                {
                    // When several changes share a field name, only the first one is applied.
                    var change = Audit.Changes.FirstOrDefault(a => a.Name == field.Name);

                    _logger.LogInformation($"Change {field.Name} from {change.OldValue} to {change.NewValue}");

                   
                    // The target type is resolved from the full name of the field's RealDataType.
                    entity.SetNewFieldValue(field.FieldIndex,
                        ChangeType(
                        Audit.Changes.FirstOrDefault(a => a.Name == field.Name).NewValue,
                        Type.GetType(field.RealDataType.FullName)
                        ));
                }
            }


            await _unitiService.Save<CloudDAL.Adapter54.EntityClasses.UserEntity>(
                entity, //entity to save
                true, //refet
                false, // recursive
                true,// ignoreAudit
                ChangedBy
            );

           _logger.LogInformation($"Saved entity with UserId: {entity.UserId}");

            // This runs only after the save returned; an exception from the save skips it. The
            // filter matches EntityName against the runtime type name "UserEntity" and compares
            // PrimaryKey as a string.
            if (!string.IsNullOrEmpty(Audit.PrimaryKeyValue))
            {
                var result = await _unitiService.Delete<CloudDAL.Adapter54.EntityClasses.ScheduleJobEntity>(
                    a => a.EntityName == entity.GetType().Name &&
                        a.PrimaryKey == Audit.PrimaryKeyValue,
                    false,
                    false,
                    "System"
                );

                _logger.LogInformation($"Job for [{Audit.PrimaryKeyValue}] deleted: {result.ResultType}");
            }

        }
        catch (Exception ex)
        {
            // The exception is rethrown with its stack trace intact, so Hangfire records the job
            // as failed.
            throw;
        }
    }
}
