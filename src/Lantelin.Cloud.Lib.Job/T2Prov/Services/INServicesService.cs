/*
 * Builds a request for the INServices service of one subscriber. The constructor refuses Modify.
 * Activate sends a fixed INSERVICENAME alongside MSISDN and IMSI or ICCID, and Cancel sends only
 * the identifiers; both go through the base Init.
 */
using Lantelin.Cloud.Lib.Job.T2Prov.Services;
using System.Xml.Serialization;

namespace Lantelin.Cloud.Lib.Job.T2Prov.Services
{
    public class INServicesService : BaseService
    {
        [XmlIgnore]
        public readonly string ServiceSpecificationName = "INServices";

        public INServicesService(OrderTypes orderType = OrderTypes.Activate)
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
                        // INSERVICENAME is a constant in this list and is not read from any
                        // property.
                        Init(new()
                        {
                            ServiceSpecificationName = ServiceSpecificationName,
                            ServiceCharacteristic = [
                                new ServiceInstanceCharacteristic()
                                {
                                    Name = "MSISDN",
                                    Value = MSISDN
                                },
                                AddIMSIorICC(),
                                new ServiceInstanceCharacteristic()
                                {
                                    Name = "INSERVICENAME",
                                    Value = "Lantelin"
                                }
                            ]
                        });
                        break;
                    default:
                        // Cancel carries no service name, only the subscriber identifiers.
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
                        break;
                }
                // The shared Request, whose body Init just replaced.
                return Request;
            }
        }
    }
}
