/*
 * Builds a request for the CFB service of one subscriber, identified by MSISDN and by IMSI or
 * ICCID. GetRequest chooses a characteristic list by order type and passes it to the base Init,
 * which stores it in the shared Request that is returned.
 */
using Lantelin.Cloud.Lib.Job.T2Prov.Services;
using System.Xml.Serialization;

namespace Lantelin.Cloud.Lib.Job.T2Prov.Services
{
    public class CFBService : BaseService
    {
        [XmlIgnore]
        public readonly string ServiceSpecificationName = "CFB";

        /// <summary>
        /// Every order type is accepted here; Activate is the default.
        /// </summary>
        public CFBService(OrderTypes orderType = OrderTypes.Activate)
        {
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
                    // Activate adds the bearer service group "speech" and a forwarding NUMBER. The
                    // number is a constant in this list and is not read from any property.
                    case OrderTypes.Activate:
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
                                        AddIMSIorICC(),
                                        new ServiceInstanceCharacteristic()
                                        {
                                            Name = "BSG",
                                            Value = "speech"
                                        },
                                        new ServiceInstanceCharacteristic()
                                        {
                                            Name = "NUMBER",
                                            Value = "46700123456"
                                        }
                                    ]
                                }
                        );
                        break;
                    // Modify and Cancel share this list, which holds only the subscriber
                    // identifiers, so a Modify here sends no NUMBER or BSG.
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
                // Returns the shared Request; its body was replaced during this read.
                return Request;
            }
        }
    }
}
