/*
 * Builds one joined request that pairs the IN service with a routing-number order. GetRequest
 * creates a fresh JoinService on each read and adds two sub-services that copy this object's
 * MSISDN, IMSI and ICCID. It returns the joined request; this object's own Request and Init are
 * not used.
 */
using Lantelin.Cloud.Lib.Job.T2Prov.Services;
using System.Xml.Serialization;

namespace Lantelin.Cloud.Lib.Job.T2Prov.Services
{
    public class MEXService : BaseService
    {
        public MEXService(OrderTypes orderType = OrderTypes.Activate)
        {
            // Modify is refused, so the default branch handles Cancel.
            if (orderType is OrderTypes.Modify)
            {
                throw new Exception("Modify is not supported");
            }
            ServiceOrderType = orderType;
        }

        [XmlIgnore]
        public string? MSISDN { get; set; }

        public override DeliverServiceRequest GetRequest
        {
            get
            {
                switch (ServiceOrderType)
                {
                    case OrderTypes.Activate:
                        var req = new JoinService();
                        req.Add(new INServicesService(OrderTypes.Activate) { MSISDN = MSISDN, IMSI = IMSI, ICCID = ICCID });
                        // The routing order is a Modify in both branches; only the RoutingNumber
                        // member differs between activation and cancellation. The IN service order
                        // follows this object's order type.
                        req.Add(new NP_RoutingService(OrderTypes.Modify) { MSISDN = MSISDN, IMSI = IMSI, ICCID = ICCID, RoutingNumber = NP_RoutingService.RoutingNumberType.Lantelin });
                        return req.GetRequest;
                    default:
                        var req2 = new JoinService();
                        req2.Add(new INServicesService(OrderTypes.Cancel) { MSISDN = MSISDN, IMSI = IMSI, ICCID = ICCID });
                        req2.Add(new NP_RoutingService(OrderTypes.Modify) { MSISDN = MSISDN, IMSI = IMSI, ICCID = ICCID, RoutingNumber = NP_RoutingService.RoutingNumberType.Tele2 });
                        return req2.GetRequest;
                }
            }
        }
    }
}
