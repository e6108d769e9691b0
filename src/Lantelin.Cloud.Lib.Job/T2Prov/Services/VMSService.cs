/*
 * Builds the provisioning request for the VMS specification. Activate sends the number, the
 * AddIMSIorICC characteristic and BILLACCOUNT, while any other order type sends only the first
 * two.
 */
using System.Linq;
using System.Xml.Serialization;

namespace Lantelin.Cloud.Lib.Job.T2Prov.Services;
public class VMSService : BaseService
{
    [XmlIgnore]
    public readonly string ServiceSpecificationName = "VMS";
    /// <summary>
    /// Defaults to Activate; no order type is refused.
    /// </summary>
    public VMSService(OrderTypes orderType = OrderTypes.Activate)
    {
        ServiceOrderType = orderType;
    }

    [XmlIgnore]
    public string MSISDN { get; set; }

    [XmlIgnore]
    public string CUSTOMERTYPE { get; } = "Business";
    public override DeliverServiceRequest GetRequest
    {
        get
        {
            // Each read of GetRequest builds a new instance and passes it to Init before Request
            // is returned.
            if (ServiceOrderType == OrderTypes.Activate)
            {
                var si = new ServiceInstance()
                {
                    ServiceSpecificationName = this.ServiceSpecificationName,
                    ServiceCharacteristic = new ServiceInstanceCharacteristic[]
                    {
                        new ServiceInstanceCharacteristic()
                        {
                            // The same MSISDN value is sent twice on this branch, as the number
                            // and as BILLACCOUNT, so an unset number leaves both null.
                            Name = "MSISDN",
                            Value = MSISDN,
                        },
                        AddIMSIorICC(),
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "BILLACCOUNT",
                            Value = MSISDN
                        },
                    },
                };

                Init(si);
            }
            else
            {
                // Every non-Activate order type, Modify included, omits BILLACCOUNT.
                var si = new ServiceInstance()
                {
                    ServiceSpecificationName = this.ServiceSpecificationName,
                    ServiceCharacteristic = new ServiceInstanceCharacteristic[]
                    {
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "MSISDN",
                            Value = MSISDN,
                        },
                        AddIMSIorICC(),
                    },
                };

                Init(si);
            }

            return Request;
        }
    }
}
