/*
 * Builds a request for the IAReplica service of one subscriber. The constructor refuses Modify.
 * Activate and Cancel send the same identifiers, MSISDN and IMSI or ICCID, through the base Init,
 * so only the order type string differs.
 */
using Lantelin.Cloud.Lib.Job.T2Prov.Services;
using System.Xml.Serialization;

namespace Lantelin.Cloud.Lib.Job.T2Prov.Services
{
    public class IAReplicaService : BaseService
    {
        [XmlIgnore]
        public readonly string ServiceSpecificationName = "IAReplica";

        /// <summary>
        /// Activate is the default.
        /// </summary>
        public IAReplicaService(OrderTypes orderType = OrderTypes.Activate)
        {
            // Modify is refused, leaving Activate and Cancel as the two cases the switch sees.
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
                        // Both branches carry the same list. Init reads ServiceOrderType to write
                        // "Activate" or "Cancel" as the order type.
                        Init(
                                new()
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
                                }
                        );
                        break;
                    default:
                        Init(
                                new()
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
                                }
                        );
                        break;
                }
                // The shared Request, whose body this read replaced.
                return Request;
            }
        }
    }
}
