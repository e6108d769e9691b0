/*
 * Builds a provisioning request that sets operator-determined barring options for one subscriber,
 * identified by MSISDN and by either IMSI or ICCID. The caller sets any of five nullable barring
 * properties. GetRequest calls GetServiceCharacteristics, which emits one characteristic for each
 * option that is not null, and hands the resulting service instance to the base Init. Init wraps
 * the instance in a single order and stores it in the shared Request. The constructor fixes the
 * order type and rejects Cancel.
 */
using Lantelin.Cloud.Lib.Job.T2Prov.Services;
using System.Xml.Serialization;

namespace Lantelin.Cloud.Lib.Job.T2Prov.Services
{
    public class BarringODBService : BaseService
    {
        /// <summary>
        /// Sent as the service specification name of the instance. The XmlIgnore attributes here
        /// and on the properties keep these members out of XML serialization of the service object,
        /// so their values reach the request only as characteristics.
        /// </summary>
        [XmlIgnore]
        public readonly string ServiceSpecificationName = "BarringODB";

        public BarringODBService(OrderTypes orderType = OrderTypes.Activate)
        {
            // Cancel is refused here, so Init writes "Activate" or "Modify" as the order type
            // string, unless ServiceOrderType is later reassigned through its public setter.
            if (orderType is OrderTypes.Cancel)
            {
                throw new Exception("Cancel is not supported");
            }
            ServiceOrderType = orderType;
        }

        [XmlIgnore]
        public string? MSISDN { get; set; }

        /// <summary>
        /// Leave a barring property null to omit that option from the request entirely; a set value
        /// is sent as its enum member name.
        /// </summary>
        [XmlIgnore]
        public ODBPREMIUMVALUES? ODBPREMIUM { get; set; }

        [XmlIgnore]
        public ODBOUTGOINGVALUES? ODBOUTGOING { get; set; }

        [XmlIgnore]
        public ODBINCOMINGVALUES? ODBINCOMING { get; set; }

        [XmlIgnore]
        public ODBPACKETVALUES? ODBPACKET { get; set; }

        [XmlIgnore]
        public ODBPACKET4GVALUES? ODBPACKET4G { get; set; }

        public override DeliverServiceRequest GetRequest
        {
            get
            {
                // Both branches build the same instance. The order type only changes the
                // ServiceInstanceOrderType string that Init derives from ServiceOrderType. Each
                // read replaces the request body, so property changes made between reads appear in
                // the next result.
                switch (ServiceOrderType)
                {
                    case OrderTypes.Activate:
                        Init(new()
                        {
                            ServiceSpecificationName = ServiceSpecificationName,
                            ServiceCharacteristic = GetServiceCharacteristics()
                        });
                        break;
                    default:
                        Init(new()
                        {
                            ServiceSpecificationName = ServiceSpecificationName,
                            ServiceCharacteristic = GetServiceCharacteristics()
                        });
                        break;
                }
                return Request;
            }
        }

        private ServiceInstanceCharacteristic[] GetServiceCharacteristics()
        {
            // The order is fixed: MSISDN first, then the IMSI or ICCID entry, then the barring
            // options as premium, outgoing, incoming, packet and packet 4G. MSISDN is added even
            // when it is null, with a null value.
            var c = new List<ServiceInstanceCharacteristic>();
            c.Add(new ServiceInstanceCharacteristic()
            {
                Name = "MSISDN",
                Value = MSISDN
            });
            c.Add(AddIMSIorICC());
            if (ODBPREMIUM is not null)
            {
                // ToString on the set enum gives the member name. For example, ODBPREMIUM =
                // premInfoAndEnt yields Value "premInfoAndEnt", while a cast value with no named
                // member, such as 7, yields "7".
                c.Add(new ServiceInstanceCharacteristic()
                {
                    Name = "ODBPREMIUM",
                    Value = ODBPREMIUM.ToString()
                });
            }
            if (ODBOUTGOING is not null)
            {
                c.Add(new ServiceInstanceCharacteristic()
                {
                    Name = "ODBOUTGOING",
                    Value = ODBOUTGOING.ToString()
                });
            }
            if (ODBINCOMING is not null)
            {
                c.Add(new ServiceInstanceCharacteristic()
                {
                    Name = "ODBINCOMING",
                    Value = ODBINCOMING.ToString()
                });
            }
            if (ODBPACKET is not null)
            {
                c.Add(new ServiceInstanceCharacteristic()
                {
                    Name = "ODBPACKET",
                    Value = ODBPACKET.ToString()
                });
            }
            if (ODBPACKET4G is not null)
            {
                c.Add(new ServiceInstanceCharacteristic()
                {
                    Name = "ODBPACKET4G",
                    Value = ODBPACKET4G.ToString()
                });
            }
            return c.ToArray();
        }

        /// <summary>
        /// Member names are sent verbatim as values, so renaming a member changes what goes on the
        /// wire; the numbers themselves are never sent.
        /// </summary>
        public enum ODBINCOMINGVALUES
        {
            none = 0,
            all = 1,
            whenRoamingOutHPLMN = 2,
            whenRoamingOutHPLMNExpSMS = 3,
        }

        public enum ODBOUTGOINGVALUES
        {
            none = 0,
            all = 1,
            international = 2,
            intExptToHPLMN = 3,
            allWhenRoamOutHPLMN = 4,
            allWhenRoamOutHPLMNExpSMS = 5,
        }

        public enum ODBPACKET4GVALUES
        {
            NONE = 0,
            ALLPOS = 1,
            HPLMNAP = 2,
            VPLMNAP = 3,
        }

        public enum ODBPACKETVALUES
        {
            none = 0,
            all = 1,
            roamApnVPLMN = 2,
        }

        public enum ODBPREMIUMVALUES
        {
            none = 0,
            premRateInfo = 1,
            premRateEnt = 2,
            premInfoAndEnt = 3,
        }
    }
}
