/*
 * Builds a Modify-only request that sets the three DCFNumbers forwarding numbers of one
 * subscriber. GetRequest has no switch: it always sends MSISDN, the IMSI or ICCID entry and the
 * three numbers to the base Init.
 */
using Lantelin.Cloud.Lib.Job.T2Prov.Services;
using System.Xml.Serialization;

namespace Lantelin.Cloud.Lib.Job.T2Prov.Services
{
    public class DCFNumbersService : BaseService
    {
        [XmlIgnore]
        public readonly string ServiceSpecificationName = "DCFNumbers";

        /// <summary>
        /// Modify is the default and the only order type that passes; Activate and Cancel each
        /// throw.
        /// </summary>
        public DCFNumbersService(OrderTypes orderType = OrderTypes.Modify)
        {
            if (orderType is OrderTypes.Activate)
            {
                throw new Exception("Activate is not supported");
            }
            if (orderType is OrderTypes.Cancel)
            {
                throw new Exception("Cancel is not supported");
            }
            ServiceOrderType = orderType;
        }

        [XmlIgnore]
        public string? MSISDN { get; set; }

        /// <summary>
        /// The three numbers start as the same constant and are not nullable. A caller overrides
        /// any of them before reading GetRequest; an unset one is sent with its default.
        /// </summary>
        [XmlIgnore]
        public string CFBNUMBER { get; set; } = "46700123456";

        [XmlIgnore]
        public string CFNRYNUMBER { get; set; } = "46700123456";

        [XmlIgnore]
        public string CFNRCNUMBER { get; set; } = "46700123456";

        public override DeliverServiceRequest GetRequest
        {
            get
            {
                // The characteristic order is MSISDN, identifier, then CFB, CFNRY and CFNRC
                // numbers.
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
                                    Name = "CFBNUMBER",
                                    Value = CFBNUMBER
                                },
                                new ServiceInstanceCharacteristic()
                                {
                                    Name = "CFNRYNUMBER",
                                    Value = CFNRYNUMBER
                                },
                                new ServiceInstanceCharacteristic()
                                {
                                    Name = "CFNRCNUMBER",
                                    Value = CFNRCNUMBER
                                }
                            ]
                        }
                );
                // The shared Request with the freshly built body.
                return Request;
            }
        }
    }
}
