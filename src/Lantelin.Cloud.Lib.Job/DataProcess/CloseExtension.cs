/*
 * Closes down a user account by collecting everything still tied to the user and then ending each
 * item. Close first fills _ServiceToClose with the user's shared data, open services, current
 * agreements, call-center tiers and agents, and the user itself, each under a readable label. It
 * then walks that dictionary and chooses a save or a delete by the entity's runtime type. Tier
 * removals are also sent to the telephony server over an event socket, and closed services get a
 * Hangfire provisioning job.
 */
using Lantelin.Cloud.Lib.Job.DataProcess;
using Lantelin.Cloud.Core;
using CloudDAL.Adapter54.EntityClasses;
using Lantelin.Cloud.Lib.MsSql;
using Lantelin.Cloud.Lib.Job.T2Prov.Jobs;
using Hangfire;
using Microsoft.Extensions.Logging;
using NEventSocket;
using NEventSocket.FreeSwitch;
using SD.LLBLGen.Pro.ORMSupportClasses;
using SD.LLBLGen.Pro.LinqSupportClasses;
using System.Collections.Generic;
using System;
using System.Threading.Tasks;

namespace Lantelin.Cloud.Lib.Job.DataProcess
{
    /// <summary>
    /// Hangfire runs jobs for this class from the "dataprocess" queue.
    /// </summary>
    [Queue("dataprocess")]
    public class CloseExtension
    {
        public bool _processing;
        private UnitiService _unitiService;
        private readonly ILogger _logger;
        /// <summary>
        /// Map of label to entity that links the gathering and acting phases of Close; it is
        /// cleared at the start of each call so entries from an earlier user do not carry over.
        /// </summary>
        private Dictionary<string, object> _ServiceToClose { get; set; } = new Dictionary<string, object>();

        public CloseExtension(
            UnitiService unitiService,
            ILogger<CloseExtension> logger
        )
        {
            _unitiService = unitiService;
            _logger = logger;
        }

        public async Task Close(int UserId, string ChangedBy)
        {
            // One timestamp is taken up front so every ToDate and DeletedDate set in this run is
            // the same.
            DateTime date = DateTime.Now;
            _ServiceToClose.Clear();

            var sharedData = (await _unitiService.Get<SharedDataEntity>(_ => _.UserId == UserId))?.Data;
            if(sharedData is object)
            {
                _ServiceToClose.Add("Ta bort delad surf för användaren", sharedData);
            }

            var services = (await _unitiService.GetAll<ServiceEntity>(_ => _.UserId == UserId && _.ToDate == null))?.Data;
            foreach(var service in services)
            {
                _ServiceToClose.Add($"Avsluta {service.ServiceType} ({service.Msisdn})", service);
            }

            // An agreement counts as current when it has no end date or ends after now.
            var agreements = (
                await _unitiService.GetAll<AgreementEntity>(_ => _.UserId == UserId && (_.ToDate == null || _.ToDate > DateTime.Now), _ => _.Prefetch(a => a.AgreementProduct))
            )?.Data;
            foreach(var agreement in agreements)
            {
                _ServiceToClose.Add($"Avsluta tjänst: {agreement.AgreementProduct.Name} (id: {agreement.AgreementId})", agreement);
            }

            var agents = (
                await _unitiService.GetAll<CallCenterAgentEntity>(_ => _.UserId == UserId, _ => _.Prefetch(a => a.CallCenterTiers))
            )?.Data;
            foreach(var agent in agents)
            {
                foreach(var tier in agent.CallCenterTiers)
                {
                    // A tier holds only the queue id, so the queue is loaded to get its name for
                    // the label.
                    var queue = (await _unitiService.Get<CallCenterQueueEntity>(_ => _.CallCenterQueueId == tier.CallCenterQueueId))?.Data;

                    // An agent with several tiers in queues of the same name gets one entry, which
                    // keeps Add from throwing on a duplicate key.
                    if(!_ServiceToClose.ContainsKey($"Ta bort användaren ifrån kön {queue.Name}"))
                    {
                        _ServiceToClose.Add($"Ta bort användaren ifrån kön {queue.Name}", tier);
                    }
                }
                
                _ServiceToClose.Add("Ta bort agentstatus från användaren", agent);
            }

            var user = (await _unitiService.Get<UserEntity>(_ => _.UserId == UserId))?.Data;
            _ServiceToClose.Add("Avsluta användaren", user);

            foreach(var keyValue in _ServiceToClose)
            {
                // The user is disabled and stamped with a deleted date, not removed.
                if(keyValue.Value is UserEntity)
                {
                    (keyValue.Value as UserEntity).Enabled = false;
                    (keyValue.Value as UserEntity).DeletedDate = date;

                    _ = await _unitiService.Save(keyValue.Value as UserEntity, true, true, true, "System");
                    continue;
                }

                if(keyValue.Value is SharedDataEntity)
                {
                    _ = await _unitiService.Delete(keyValue.Value as SharedDataEntity, true, true, "System");
                    continue;
                }

                if(keyValue.Value is AgreementEntity)
                {
                    var agreement = keyValue.Value as AgreementEntity;
                    // The agreement is ended by setting its end date, not deleted.
                    agreement.ToDate = date;
                    _ = await _unitiService.Save(agreement, true, false, true, "System");
                    continue;
                }

                if(keyValue.Value is CallCenterTierEntity)
                {
                    var tier = keyValue.Value as CallCenterTierEntity;
                    // The queue is loaded again with its customer and server prefetched, because
                    // the host address and domain for the socket command come from them.
                    var queue = (await _unitiService.Get<CallCenterQueueEntity>(_ => _.CallCenterQueueId == tier.CallCenterQueueId,
                        _ => _.Prefetch(s => s.Customer).SubPath(s => s.Prefetch(c => c.Server))
                    ))?.Data;
                    var agent = (await _unitiService.Get<CallCenterAgentEntity>(_ => _.CallCenterAgentId == tier.CallCenterAgentId,
                        _ => _.Prefetch(s => s.User)
                    ))?.Data;
                    var host = queue.Customer.Server.Ipaddress;
                    var queue_id = $"cc_{queue.CallCenterQueueId}@{queue.Customer.DomainName}";
                    // Example: queue 12 in domain d gives "cc_12@d", and an agent with extension
                    // 100 gives "100@d"; with no agent record, the numeric agent id is used.
                    var agent_id = agent is object ? $"{agent.User.Extension}@{queue.Customer.DomainName}" : tier.CallCenterAgentId.ToString();

                    // The database row is removed before the server is told, so the server call
                    // runs only after the delete has returned.
                    _ = await _unitiService.Delete(tier, true, true, "System");

                    NEventSocket.Logging.Logger.Configure(new LoggerFactory());
                    // The socket password comes from app settings, and the connection is disposed
                    // after its single command.
                    using (var socket = await InboundSocket.Connect(host, 8021, Startup.AppSettings.FreeSwitchPassword))
                    {
                        _ = await socket.SendApi($"callcenter_config tier del {queue_id} {agent_id}");
                    }
                    continue;
                }

                if(keyValue.Value is CallCenterAgentEntity)
                {
                    _ = await _unitiService.Delete(keyValue.Value as CallCenterAgentEntity, true, true, "System");
                    continue;
                }

                if(keyValue.Value is ServiceEntity)
                {
                    var service = keyValue.Value as ServiceEntity;
                    service.ToDate = date;

                    _ = await _unitiService.Save(service, true, true, true, "System");
                    // The service is saved with its end date first, so the queued provisioning
                    // job, which runs outside this call, sees the closed service.
                    BackgroundJob.Enqueue<Provisioning>(_ => _.RunAsync(service.ServiceId));
                    continue;
                }
            }

            // Removes scheduled jobs for this user whose PrimaryKey is the user id as text; for
            // example, user 42 matches PrimaryKey "42" with EntityName "UserEntity".
            var result = await _unitiService.Delete<ScheduleJobEntity>(_ => _.EntityName == typeof(UserEntity).Name && _.PrimaryKey == UserId.ToString(), false, false, "System");

            _logger.LogInformation($"Job for [{UserId}] deleted: {result.ResultType}");
        }
    }
}
