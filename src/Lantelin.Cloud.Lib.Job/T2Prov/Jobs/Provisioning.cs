/*
 * Sends provisioning orders for one service to Tele2 through T2ProvService and logs each outcome.
 * Each public job hands Order a lambda that picks the order and its action. Order loads the
 * ServiceEntity with its User and Customer, builds a T2ProvService from the row's MSISDN and IMSI,
 * runs the lambda and logs the returned status. Only SetLTE writes back, saving the new data
 * profile on the row after an answer that is not FAILED.
 */
using CloudDAL.Adapter54.EntityClasses;
using Lantelin.Cloud.Lib.Job.T2Prov.Services;
using Lantelin.Cloud.Lib.Job.T2Prov.Types;
using Lantelin.Cloud.Lib.MsSql;
using Microsoft.Extensions.Logging;
using static Lantelin.Cloud.Lib.Job.T2Prov.T2ProvService;

namespace Lantelin.Cloud.Lib.Job.T2Prov.Jobs
{
    // Brings the Tele2 network in line with a service row: MSISDN and IMSI from the row, no ICCID column.
    public class Provisioning
    {
        private readonly UnitiService _unitiService;
        private readonly ILogger _logger;

        public Provisioning(UnitiService unitiService, ILogger<Provisioning> logger)
        {
            _unitiService = unitiService;
            _logger = logger;
        }

        public async Task RunAsync(int serviceId)
        {
            await Order(serviceId, nameof(T2ProvService.MobileService), (t2, service) =>
            {
                // The service is active when it has no end date or the end date has not yet
                // passed, and the customer has no blocked date. A missing User or Customer counts
                // as not blocked. For example, a ToDate of yesterday gives Cancel even for an
                // unblocked customer.
                bool active = (service.ToDate == null || service.ToDate >= DateTime.Now) && service.User?.Customer?.BlockedDate == null;
                return t2.MobileService(active ? ServiceTypes.Activate : ServiceTypes.Cancel);
            });
        }

        public async Task BlockService(int serviceId)
        {
            // Always sends Cancel, whatever the dates or the customer's block.
            await Order(serviceId, nameof(T2ProvService.MobileService), (t2, service) => t2.MobileService(ServiceTypes.Cancel));
        }

        public async Task SetLTE(int serviceId, LTEService.TemplateType template)
        {
            ServiceOrderStatus status = null;
            // The status is captured through the closure because Order returns only the service
            // row.
            var service = await Order(serviceId, nameof(T2ProvService.LTE), (t2, service) => status = t2.LTE(ServiceTypes.Modify, template));
            // Any status code other than FAILED counts as success, including codes this method
            // does not know. A missing service, a null status or a null code leaves the row
            // unchanged.
            if (service == null || status?.StatusCode is null or "FAILED")
                return;
            // The enum member's name is what gets stored.
            service.DataLimitedProfile = template.ToString();
            await _unitiService.Save(service, false, false, true, "System");
        }

        public async Task RoamingResPS(int serviceId, bool block, BlockingType blockingType)
        {
            // Here block true sends Activate and false sends Cancel, the opposite sense from
            // RunAsync, where Activate turns the service on.
            await Order(serviceId, nameof(T2ProvService.RoamingResPS), (t2, service) => t2.RoamingResPS(block ? ServiceTypes.Activate : ServiceTypes.Cancel, blockingType));
        }

        public async Task RoamingAreaLTE(int serviceId, bool block, BlockingType blockingType)
        {
            await Order(serviceId, nameof(T2ProvService.RoamingAreaLTE), (t2, service) => t2.RoamingAreaLTE(block ? ServiceTypes.Activate : ServiceTypes.Cancel, blockingType));
        }

        /// <summary>
        /// Returns null only when no row is found; otherwise it returns the row whatever the
        /// order's status. An exception thrown by send propagates without being logged.
        /// </summary>
        private async Task<ServiceEntity> Order(int serviceId, string order, Func<T2ProvService, ServiceEntity, ServiceOrderStatus> send)
        {
            // User and Customer are prefetched because RunAsync reads the customer's BlockedDate
            // from this row.
            var service = (await _unitiService.Get<ServiceEntity>(_ => _.ServiceId == serviceId, p => p.Prefetch<UserEntity>(s => s.User).SubPath(u => u.Prefetch(c => c.Customer))))?.Data;
            if (service == null)
            {
                _logger.LogWarning("{Order}: service {ServiceId} not found", order, serviceId);
                return null;
            }
            var status = send(new T2ProvService(service.Msisdn, service.Imsi, null), service);
            // A null status logs empty code and reason instead of throwing.
            _logger.LogInformation("{Order} for service {ServiceId} ({Msisdn}): {StatusCode} {StatusReason}", order, serviceId, service.Msisdn, status?.StatusCode, status?.StatusReason);
            return service;
        }
    }
}
