/*
 * Builds a request for the Billshock spending-limit service of one subscriber. GetRequest picks
 * one of two fixed characteristic lists by order type and passes it to the base Init. MSISDN is
 * sent both as MSISDN and as BILLINGACCOUNTID, and IMSI or ICCID identifies the subscriber as
 * well. The constructor accepts all three order types.
 */
using Lantelin.Cloud.Lib.Job.T2Prov.Services;
using System.Xml.Serialization;

namespace Lantelin.Cloud.Lib.Job.T2Prov.Services
{
    public class BillshockService : BaseService
    {
        [XmlIgnore]
        public readonly string ServiceSpecificationName = "Billshock";

        public BillshockService(OrderTypes orderType = OrderTypes.Activate)
        {
            ServiceOrderType = orderType;
        }

        [XmlIgnore]
        public string? MSISDN { get; set; }

        /// <summary>
        /// Treated as text: "00" is appended before sending and the value is never parsed as a
        /// number.
        /// </summary>
        [XmlIgnore]
        public string? Limit { get; set; }

        /// <summary>
        /// When null, a fixed fallback address written into GetRequest is sent instead.
        /// </summary>
        [XmlIgnore]
        public string? EMail { get; set; }

        public override DeliverServiceRequest GetRequest
        {
            get
            {
                switch (ServiceOrderType)
                {
                    case OrderTypes.Activate:
                        // Activate sends the limit, language code and email address with a fixed
                        // bill plan id. NEWLIMIT is Limit followed by "00": Limit "150" gives
                        // "15000", and a null Limit gives just "00" because string concatenation
                        // treats null as empty.
                        Init(new()
                        {
                            ServiceSpecificationName = ServiceSpecificationName,
                            ServiceCharacteristic = [
                                new ServiceInstanceCharacteristic()
                                {
                                    Name = "MSISDN",
                                    Value = MSISDN
                                },
                                new ServiceInstanceCharacteristic()
                                {
                                    Name = "BILLINGACCOUNTID",
                                    Value = MSISDN
                                },
                                AddIMSIorICC(),
                                new ServiceInstanceCharacteristic()
                                {
                                    Name = "BILLPLANID",
                                    Value = "4601"
                                },
                                new ServiceInstanceCharacteristic()
                                {
                                    Name = "CUSTOMERLANGUAGECODE",
                                    Value = "swe"
                                },
                                new ServiceInstanceCharacteristic()
                                {
                                    Name = "NEWLIMIT",
                                    Value = Limit + "00"
                                },
                                new ServiceInstanceCharacteristic()
                                {
                                    Name = "CUSTOMEREMAILADDRESS",
                                    Value = EMail ?? "it@provider.example"
                                }
                            ]
                        });
                        break;
                    default:
                        // Modify and Cancel both land here. ServiceOrderType is overwritten to
                        // Modify before Init reads it, so a Cancel instance sends a "Modify" order
                        // and stays Modify for later reads. The list matches Activate's, with
                        // BILLSHOCKSERVICE set to NOT_ACTIVE added.
                        ServiceOrderType = OrderTypes.Modify;
                        Init(new()
                        {
                            ServiceSpecificationName = ServiceSpecificationName,
                            ServiceCharacteristic = [
                                new ServiceInstanceCharacteristic()
                                {
                                    Name = "MSISDN",
                                    Value = MSISDN
                                },
                                new ServiceInstanceCharacteristic()
                                {
                                    Name = "BILLINGACCOUNTID",
                                    Value = MSISDN
                                },
                                AddIMSIorICC(),
                                new ServiceInstanceCharacteristic()
                                {
                                    Name = "BILLPLANID",
                                    Value = "4601"
                                },
                                new ServiceInstanceCharacteristic()
                                {
                                    Name = "BILLSHOCKSERVICE",
                                    Value = "NOT_ACTIVE"
                                },
                                new ServiceInstanceCharacteristic()
                                {
                                    Name = "CUSTOMERLANGUAGECODE",
                                    Value = "swe"
                                },
                                new ServiceInstanceCharacteristic()
                                {
                                    Name = "NEWLIMIT",
                                    Value = Limit + "00"
                                },
                                new ServiceInstanceCharacteristic()
                                {
                                    Name = "CUSTOMEREMAILADDRESS",
                                    Value = EMail ?? "it@provider.example"
                                }
                            ]
                        });
                        break;
                }
                // The shared Request, whose body was just replaced by Init.
                return Request;
            }
        }
    }
}
