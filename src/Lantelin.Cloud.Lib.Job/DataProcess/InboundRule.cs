using CloudDAL.Adapter54.EntityClasses;
using CloudDAL.Adapter54.FactoryClasses;
using Lantelin.Cloud.Lib.MsSql;
using Lantelin.Cloud.Lib.MsSql.Audit.Helpers;
using Lantelin.Cloud.Lib.MsSql.Audit.ShowDiff;
using Hangfire;
using Hangfire.Console;
using Hangfire.Console.Extensions;
using Hangfire.Server;
using Microsoft.Extensions.Logging;
using SD.LLBLGen.Pro.ORMSupportClasses;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Lantelin.Cloud.Lib.Job.DataProcess
{
  [Queue("dataprocess")]
  public class InboundRule : BaseDataStore
  {
    public bool _processing = false;
    internal UnitiService _unitiService;

    internal readonly ILogger _logger;

    public InboundRule(UnitiService unitiService, ILogger<InboundRule> logger)
    {
      this._unitiService = unitiService;
      this._logger = logger;
    }
    /// <summary>
    /// Applies an audited change set to an inbound rule. With a primary key, the row is updated
    /// without being fetched; without one, a new rule is always inserted.
    /// </summary>
    public override async Task Save(AuditInfo Audit, string ChangedBy)
    {
      try
      {
        _logger.LogInformation($"Saving entity with InboundRuleId: {Audit.PrimaryKeyValue}");
        InboundRuleEntity entity;
        if (!string.IsNullOrEmpty(Audit.PrimaryKeyValue))
        {
          // exists
          entity = new InboundRuleEntity(Convert.ToInt32(Audit.PrimaryKeyValue));
          // An update rather than an insert, so only the fields changed below are written.
          entity.IsNew = false;
        }
        else
        {
          entity = new InboundRuleEntity();
        }
        foreach (IEntityField2 field in entity.Fields)
        {
          // Read-only and primary key fields are never taken from the audit.
          if (!field.IsReadOnly && !field.IsPrimaryKey && Audit.Changes.Any(a => a.Name == field.Name))
          {
            var change = Audit.Changes.FirstOrDefault(a=>a.Name == field.Name);
            _logger.LogInformation($"Change {field.Name} from {change.OldValue} to {change.NewValue}");
            entity.SetNewFieldValue(field.FieldIndex, ChangeType(Audit.Changes.FirstOrDefault(a => a.Name == field.Name).NewValue, Type.GetType(field.RealDataType.FullName)));
          }
        }

        var result = await _unitiService.Save<InboundRuleEntity>(entity, false, false, true, ChangedBy);

        _logger.LogInformation($"Saved entity with PrimaryKeyValue: {entity.InboundRuleId}");

        // Only keyed saves clear their schedule job. The job is matched on the entity type name
        // and the key string.
        if (!string.IsNullOrEmpty(Audit.PrimaryKeyValue))
        {
          var resultRec = await _unitiService.Delete<ScheduleJobEntity>(_ => _.EntityName == entity.GetType().Name && _.PrimaryKey == Audit.PrimaryKeyValue, false, false, "System");
          _logger.LogInformation($"Job for [{Audit.PrimaryKeyValue}] deleted: {resultRec.ResultType}");
        }
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, "InboundRule Save");
        throw;
      }
    }
  }
}
