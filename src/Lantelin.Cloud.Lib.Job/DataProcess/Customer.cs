/*
 * Applies audited field changes to customer records, and blocks or unblocks customers, as Hangfire
 * jobs on the "dataprocess" queue. Save builds a CustomerEntity from an AuditInfo, copies over
 * each changed field, stamps who changed it and when, and saves it through UnitiService. It then
 * deletes the ScheduleJobEntity rows for that customer key. Block and UnBlock set or clear the
 * block fields, save as "System", and enqueue one Provisioning job for each of the customer's
 * currently active services.
 */
using CloudDAL.Adapter54.EntityClasses;
using Lantelin.Cloud.Core.Extensions;
using Lantelin.Cloud.Lib.Job.T2Prov.Jobs;
using Lantelin.Cloud.Lib.MsSql;
using Lantelin.Cloud.Lib.MsSql.Audit.ShowDiff;
using Hangfire;
using Microsoft.Extensions.Logging;
using Microsoft.VisualBasic;
using SD.LLBLGen.Pro.ORMSupportClasses;

namespace Lantelin.Cloud.Lib.Job.DataProcess
{
    [Queue("dataprocess")]
    public class Customer
    {
        public bool _processing = false;
        private UnitiService _unitiService;
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        public Customer(UnitiService unitiService, ILogger<Customer> logger)
        {
            _unitiService = unitiService;
            _logger = logger;
        }
        public async Task Save(AuditInfo Audit, string ChangedBy)
        {
            _logger.LogInformation("Saving entity with CustomerId: " + Audit.PrimaryKeyValue);
            CustomerEntity entity;
            // A non-empty key builds the entity for an existing row with IsNew false, so saving
            // updates it; an empty key saves a new row.
            if (!String.IsNullOrEmpty(Audit.PrimaryKeyValue))
            {
                entity = new CustomerEntity(Convert.ToInt32(Audit.PrimaryKeyValue));
                entity.IsNew = false;

            }
            else
                entity = new CustomerEntity();

            foreach (var field in entity.Fields)
            {
                // Only writable, non-key fields named in the audit changes are set, so every other
                // column keeps its stored value.
                if (!field.IsReadOnly && !field.IsPrimaryKey && Audit.Changes.Any(a => a.Name == field.Name))
                {
                    var change = Audit.Changes.FirstOrDefault(a => a.Name == field.Name);
                    _logger.LogInformation($"Change {field.Name} from {change.OldValue} to {change.NewValue}");
                    // The new value is converted to the field's real CLR type before it is set. If
                    // two changes share a name, the first one is used.
                    entity.SetNewFieldValue(field.FieldIndex, BaseDataStore.ChangeType(Audit.Changes.FirstOrDefault(a => a.Name == field.Name).NewValue, Type.GetType(field.RealDataType.FullName)));
                }
            }
            entity.ChangeBy = ChangedBy;
            entity.ChangeDate = DateTime.Now;
            await _unitiService.Save(entity, changeBy: ChangedBy);

            _logger.LogInformation($"Saved entity with CustomerId: {entity.CustomerId}"
            );
            // Only updates of existing rows clear scheduled jobs, since a new row has no key in
            // the audit.
            if (!string.IsNullOrEmpty(Audit.PrimaryKeyValue))
            {
                // Rows match on the entity class name and the key string, for example
                // "CustomerEntity" and "42".
                var result = await _unitiService.Delete<ScheduleJobEntity>(_ => _.EntityName == entity.GetType().Name
                                                       &&
                                                       _.PrimaryKey == Audit.PrimaryKeyValue);
                _logger.LogInformation($"Job for [{Audit.PrimaryKeyValue}] deleted: {result.ResultType}");
            }
        }
        public async Task Block(int CustomerId, string BlockedReason)
        {
            var entity = (await _unitiService.Get<CustomerEntity>(_ => _.CustomerId == CustomerId))?.Data;
            entity.BlockedReason = BlockedReason;
            entity.BlockedDate = DateTime.Now;
            await _unitiService.Save(entity, changeBy: "System");


            // A service is active when it started on or before now and has no end date or ends at
            // or after now; services are found through their user's CustomerId.
            var services = (await _unitiService.GetAll<ServiceEntity>(_ => _.User.CustomerId == CustomerId && _.FromDate <= DateTime.Now && (_.ToDate == null || _.ToDate >= DateTime.Now)))?.Data;
            foreach (var service in services)
            {
                // Each service gets its own background BlockService job, and this method does not
                // wait for any of them.
                BackgroundJob.Enqueue<Provisioning>(_ => _.BlockService(service.ServiceId));
            }

            // There is a fixed five-second pause after the jobs are enqueued and before the
            // schedule row is looked up.
            await Task.Delay(5000);
            var jobResult = await _unitiService.Get<ScheduleJobEntity>(_ => _.EntityName == entity.GetType().Name
                                                       &&
                                                       _.PrimaryKey == CustomerId.ToString());
            _logger.LogInformation($"Get Job for [{CustomerId}] with type: {entity.GetType().Name} {jobResult.ResultType} JobId: {jobResult.Data?.JobId}");
            // A delete is issued only when a schedule row was found.
            if (jobResult.Data != null)
            {
                var dres = await _unitiService.Delete(jobResult.Data);

                _logger.LogInformation($"Job for [{CustomerId}] deleted: {dres.ResultType}");
            }
        }

        public async Task UnBlock(int CustomerId)
        {
            var entity = (await _unitiService.Get<CustomerEntity>(_ => _.CustomerId == CustomerId))?.Data;
            entity.BlockedReason = null;
            entity.BlockedDate = null;
            await _unitiService.Save(entity, changeBy: "System");


            var services = (await _unitiService.GetAll<ServiceEntity>(_ => _.User.CustomerId == CustomerId && _.FromDate <= DateTime.Now && (_.ToDate == null || _.ToDate >= DateTime.Now)))?.Data;
                foreach (var service in services)
                {
                    // Unblocking re-runs RunAsync for each active service, and unlike Block it
                    // deletes no scheduled job.
                    BackgroundJob.Enqueue<Provisioning>(_ => _.RunAsync(service.ServiceId));
                }


        }
    }
}
