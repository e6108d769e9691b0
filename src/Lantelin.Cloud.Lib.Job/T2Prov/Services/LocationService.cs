/*
 * Builds a Cancel-only request for the Location service of one subscriber, sending MSISDN and IMSI
 * or ICCID through the base Init.
 */
using Lantelin.Cloud.Lib.Job.T2Prov.Services;
using System.Xml.Serialization;

namespace Lantelin.Cloud.Lib.Job.T2Prov.Services
{
    public class LocationService : BaseService
    {
        [XmlIgnore]
        public readonly string ServiceSpecificationName = "Location";

        public LocationService(OrderTypes orderType = OrderTypes.Cancel)
        {
            // Cancel is the only order type that survives here, so GetRequest needs no switch and
            // Init always writes "Cancel".
            if (orderType is OrderTypes.Modify or OrderTypes.Activate)
            {
                throw new Exception("Modify and Activate is not supported");
            }
            ServiceOrderType = orderType;
        }

        [XmlIgnore]
        public string? MSISDN { get; set; }

        public override DeliverServiceRequest GetRequest
        {
            get
            {
                Init(new()
                {
                    ServiceSpecificationName = ServiceSpecificationName,
                    ServiceCharacteristic = [
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "MSISDN",
                            Value = MSISDN
                        },
                        AddIMSIorICC()
                    ]
                });
                return Request;
            }
        }
    }
}
