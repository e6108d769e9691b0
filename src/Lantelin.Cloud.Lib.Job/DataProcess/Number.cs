/*
 * Applies an audit record's changes to a number entity as a Hangfire job on the "dataprocess"
 * queue. Save builds the entity from the audit's primary key, or otherwise looks it up by the new
 * Anr value. It then copies the changed writable fields into the entity and saves it through the
 * Uniti service. Only after a key-based save does it delete the matching schedule job rows.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CloudDAL.Adapter54.EntityClasses;
using Lantelin.Cloud.Lib.MsSql;
using Lantelin.Cloud.Lib.MsSql.Audit.ShowDiff;
using Hangfire;
using Microsoft.Extensions.Logging;

namespace Lantelin.Cloud.Lib.Job.DataProcess
{
  [Queue("dataprocess")]
  public class Number : BaseDataStore
  {
    public bool _processing = false;

    internal UnitiService _unitiService;
    internal readonly ILogger _logger;
    public Number(UnitiService unitiService, ILogger<InboundRule> logger)
    {
      _unitiService = unitiService;
      _logger = logger;
    }

    public override async Task Save(AuditInfo Audit, string ChangedBy)
    {
      try
      {
        _logger.LogInformation($"Saving entity with InboundRuleId: {Audit.PrimaryKeyValue}");
        NumberEntity entity;

        // A non-empty key means an existing row, so the entity is built from that key with IsNew
        // false, without loading it first.
        if (!string.IsNullOrEmpty(Audit.PrimaryKeyValue))
          entity = new NumberEntity(Convert.ToInt32(Audit.PrimaryKeyValue)) { IsNew = false };
        else
        {
          var change = Audit.Changes.FirstOrDefault(a => a.Name == nameof(NumberEntity.Anr));
          // Without a key, a row whose Anr equals the audited new value is reused; if none is
          // found, a fresh entity is created.
          entity = (await _unitiService.Get<NumberEntity>(_ => _.Anr == change.NewValue.ToString(), null))?.Data;
          if (entity == null)
          {
            entity = new NumberEntity();
          }
        }

        foreach (var field in entity.Fields)
        {
          // Read-only and primary key fields are skipped even when the audit lists them.
          if (!field.IsReadOnly && !field.IsPrimaryKey && Audit.Changes.Any(a => a.Name == field.Name))
          {
            var change = Audit.Changes.FirstOrDefault(a => a.Name == field.Name);
            _logger.LogInformation($"Change {field.Name} from {change.OldValue} to {change.NewValue}");
            entity.SetNewFieldValue(field.FieldIndex, ChangeType(Audit.Changes.FirstOrDefault(a => a.Name == field.Name).NewValue, Type.GetType(field.RealDataType.FullName)));
          }
        }

        await _unitiService.Save(entity, false, false, true, ChangedBy);
        _logger.LogInformation($"Saved entity with PrimaryKeyValue: {entity.NumberId}");

        if (!string.IsNullOrEmpty(Audit.PrimaryKeyValue))
        {
          var status = await _unitiService.Delete<ScheduleJobEntity>(_ => _.EntityName == entity.GetType().Name && _.PrimaryKey == Audit.PrimaryKeyValue, false, false, "System");
          _logger.LogInformation($"Job for [{Audit.PrimaryKeyValue}] deleted: {status.ResultType}");
        }

      }
      catch (Exception ex)
      {
        _logger.LogError(ex, nameof(Number) + " Save");
        // Rethrowing after logging lets Hangfire record the job as failed.
        throw;
      }
    }
  }
}
