/*
 * Builds a request that sets the LTE template for one subscriber. The caller picks a TemplateType
 * in LTESpeed. For Activate or Modify orders, GetRequest maps that choice to one of two template
 * strings and passes the instance to the base Init; Cancel sends only the identifiers. Modify is
 * the default order type and none is rejected.
 */
using Lantelin.Cloud.Lib.Job.T2Prov.Services;
using System.Xml.Serialization;

namespace Lantelin.Cloud.Lib.Job.T2Prov.Services
{
    public class LTEService : BaseService
    {
        [XmlIgnore]
        public readonly string ServiceSpecificationName = "LTE";

        public LTEService(OrderTypes orderType = OrderTypes.Modify)
        {
            ServiceOrderType = orderType;
        }

        /// <summary>
        /// Holds only two template strings, and the four TemplateType members map onto them.
        /// </summary>
        private class TemplateString
        {
            public const string FullSpeed = "service_provider4g10";
            public const string BlockedTo64K = "service_provider4g20";
        }

        /// <summary>
        /// FullSpeed is the zero member, so an LTESpeed that is never set means FullSpeed.
        /// </summary>
        public enum TemplateType {
        	FullSpeed,
        	HalfSpeed,
            BlockedTo64K,
            Blocked,
        }

        [XmlIgnore]
        public string? MSISDN { get; set; }

        [XmlIgnore]
        public TemplateType LTESpeed { get; set; }

        public override DeliverServiceRequest GetRequest
        {
            get
            {
                // Activate and Modify share the template mapping. Cancel, the only other member,
                // goes to the else branch.
                if (ServiceOrderType is OrderTypes.Activate or OrderTypes.Modify)
                {
                    // FullSpeed and BlockedTo64K keep the order type as constructed and send their
                    // own template string. If LTESpeed holds a cast value with no named member, no
                    // branch runs and Init is not called, so Request keeps whatever body it
                    // already had.
                    if (LTESpeed is TemplateType.FullSpeed)
                    {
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
                                            Name = "LTETEMPLATE",
                                            Value = TemplateString.FullSpeed
                                        }
                                    ]
                                }
                        );
                    } else if (LTESpeed is TemplateType.BlockedTo64K)
                    {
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
                                            Name = "LTETEMPLATE",
                                            Value = TemplateString.BlockedTo64K
                                        }
                                    ]
                                }
                        );
                    }
                    else if (LTESpeed is TemplateType.HalfSpeed)
                    {
                        // HalfSpeed sends the same template string as FullSpeed but first forces
                        // the order type to Modify. An Activate instance therefore writes "Modify"
                        // and remains Modify for later reads.
                        ServiceOrderType = OrderTypes.Modify;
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
                                            Name = "LTETEMPLATE",
                                            Value = TemplateString.FullSpeed
                                        }
                                    ]
                                }
                        );
                    } else if (LTESpeed is TemplateType.Blocked)
                    {
                        // Blocked works the same way, pairing the BlockedTo64K string with a
                        // forced Modify. For example, an Activate instance with LTESpeed Blocked
                        // sends order type "Modify" and the BlockedTo64K template.
                        ServiceOrderType = OrderTypes.Modify;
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
                                            Name = "LTETEMPLATE",
                                            Value = TemplateString.BlockedTo64K
                                        }
                                    ]
                                }
                        );
                    }
                }
                else
                {
                    // Cancel sends just MSISDN and the IMSI or ICCID entry, with no LTETEMPLATE.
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
                }
                // The shared Request, rebuilt on this read when a branch ran.
                return Request;
            }
        }
    }
}
