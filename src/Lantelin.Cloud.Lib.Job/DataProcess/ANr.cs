/*
 * Applies an audited change set to an AnrEntity and saves it through UnitiService; Hangfire runs
 * this class's jobs on the "dataprocess" queue. With a primary key it updates that row by id;
 * without one it looks up the current row by its Anr value, or starts a new entity. Each writable,
 * non-key field named in the changes takes the new value, converted by ChangeType to the field's
 * type. After saving a row with a known key, its scheduled job entry is deleted.
 */
using Lantelin.Cloud.Lib.MsSql;
using Lantelin.Cloud.Lib.MsSql.Audit.ShowDiff;
using CloudDAL.Adapter54;
using CloudDAL.Adapter54.EntityClasses;
using CloudDAL.Adapter54.FactoryClasses;
using CloudDAL.Adapter54.HelperClasses;
using CloudDAL.Adapter54.RelationClasses;
using SD.LLBLGen.Pro.ORMSupportClasses;
using Hangfire;
using Lantelin.Cloud.Core;
using Lantelin.Cloud.Core.Results;
using Lantelin.Cloud.Lib.Database.Model;
using Microsoft.Extensions.Logging;
using SD.LLBLGen.Pro.LinqSupportClasses;
using System.Linq.Expressions;

namespace Lantelin.Cloud.Lib.Job.DataProcess;

[Queue("dataprocess")]
public class ANr : BaseDataStore
{
    public bool _processing = false;

    internal UnitiService _unitiService;

    internal readonly ILogger _logger;

    public ANr(UnitiService unitiService, ILogger<ANr> logger)
    {
        this._unitiService = unitiService;
        this._logger = logger;
    }

    public async override Task Save(AuditInfo Audit, string ChangedBy)
    {
        try
        {
            this._logger.LogInformation("Saving AnrEntity with PrimaryKeyValue: " + Audit.PrimaryKeyValue);
                      
            AnrEntity? entity = null;
            if (!string.IsNullOrEmpty(Audit.PrimaryKeyValue))
            {
                // IsNew = false makes the save update the existing row instead of inserting one.
                entity = new AnrEntity(Convert.ToInt32(Audit.PrimaryKeyValue)) { IsNew = false };
            }
            else
            {
                var change = Audit.Changes.FirstOrDefault(a => a.Name == "Anr");
                // The lookup uses the new Anr value and keeps only rows with no end date or an end
                // date still in the future.
                var entityResult = await this._unitiService.Get<AnrEntity>(_ => _.Anr == change.NewValue.ToString() &&
                    (_.ToDate == null || _.ToDate > DateTime.Now));
                
                entity = entityResult?.Data;
                if (entity == null)
                {
                    // With no current match, a fresh entity makes the save an insert.
                    entity = new AnrEntity();
                }
            }

            foreach(var field in entity.Fields)
            {
                // Fields not named in the changes keep their values.
                if(!field.IsReadOnly && !field.IsPrimaryKey && Audit.Changes.Any(a=>a.Name == field.Name))
                {
                    var change = Audit.Changes.FirstOrDefault(a => a.Name == field.Name);
                    this._logger.LogInformation($"Change {field.Name} from {change.OldValue} to {change.NewValue}");
                    // For example, "42" for an Int32 field becomes 42, and "" becomes null.
                    entity.SetNewFieldValue(field.FieldIndex, ChangeType(
                        Audit.Changes.FirstOrDefault(a => a.Name == field.Name).NewValue,
                        Type.GetType(field.RealDataType.FullName)));                    
                }
            }

            await this._unitiService.Save(entity, false, false, true, ChangedBy);
            this._logger.LogInformation($"Saved entity with PrimaryKeyValue: {entity.AnrId}");
          
            if (!string.IsNullOrEmpty(Audit.PrimaryKeyValue))
            {
                // delete job
                Result<ScheduleJobEntity> result = await this._unitiService.Delete<ScheduleJobEntity>(_ => _.EntityName == entity.GetType().Name &&
                    _.PrimaryKey == Audit.PrimaryKeyValue, false, false, "System");
                this._logger.LogInformation($"Job for [{Audit.PrimaryKeyValue}] deleted: {result.ResultType}");
            }
           
        }
        catch (Exception exception)
        {
            this._logger.LogError(exception, "ANr Save");
            // The exception is rethrown after logging, so the caller still sees the failure.
            throw;
        }
    }
}
