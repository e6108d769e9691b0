/*
 * Merges the orders of several service builders into one request. Add makes each service build its
 * request and copies its orders in; GetRequest puts every collected order, in Add order, into this
 * object's own body.
 */
using Lantelin.Cloud.Lib.Job.T2Prov.Services;
using System.Xml.Serialization;

namespace Lantelin.Cloud.Lib.Job.T2Prov.Services
{
    public class JoinService : BaseService
    {
        private List<ServiceInstanceOrder> _services = [];

        public void Add(BaseService service)
        {
            // Reading GetRequest is what fills the service's body; without it,
            // ServiceInstanceOrder is null.
            var dummy = service.GetRequest;
            _services.AddRange(service.ServiceInstanceOrder);
        }

        public override DeliverServiceRequest GetRequest {
            get
            {
                Request.Body = new()
                {
                    ServiceOrder = new()
                    {
                        ServiceInstanceOrder = _services.ToArray()
                    }
                };
                return Request;
            }
        }
    }
}
