/*
 * Builds the provisioning request for the MobileService specification. Activate sends the number,
 * the AddIMSIorICC characteristic, the HLR template, MODE UPGRADE and NUMBERTYPE. Every other
 * order type sends only the number, the AddIMSIorICC characteristic and a temporary suspension.
 */
using System.Linq;
using System.Xml.Serialization;

namespace Lantelin.Cloud.Lib.Job.T2Prov.Services;
public class MobileService : BaseService
{
    /// <summary>
    /// XmlIgnore keeps this and the other settings out of the object's own XML form; their values
    /// reach the request only as characteristics.
    /// </summary>
    [XmlIgnore]
    public readonly string ServiceSpecificationName = "MobileService";

    /// <summary>
    /// Defaults to Activate; any order type is accepted.
    /// </summary>
    public MobileService(OrderTypes orderType = OrderTypes.Activate) 
    {
        ServiceOrderType = orderType;
    }

    [XmlIgnore]
    public string MSISDN { get; set; }

    /// <summary>
    /// Unset, this is Mobile, the enum's first member, so the Mobile template is sent.
    /// </summary>
    [XmlIgnore]
    public TemplateType HLRTemplate { get; set; }
    /// <summary>
    /// Sent as given; defaults to single.
    /// </summary>
    [XmlIgnore]
    public string NUMBERTYPE { get; set; } = "single";

    public enum TemplateType
    {
        Mobile,
        IoT,
    }

    private class TemplateString
    {
        public const string Mobile = "lantelin";
        public const string IoT = "service_provider_data_sms";
    }
    public override DeliverServiceRequest GetRequest
    {
        get
        {
            // Each read of GetRequest builds a new ServiceInstance and passes it to Init before
            // Request is returned.
            if (ServiceOrderType == OrderTypes.Activate)
            {
                var si = new ServiceInstance()
                {
                    ServiceSpecificationName = this.ServiceSpecificationName,
                    ServiceCharacteristic = new ServiceInstanceCharacteristic[]
                    {
                        new ServiceInstanceCharacteristic()
                        {
                            // MSISDN is not checked, so an unset number is sent as a null value.
                            Name = "MSISDN",
                            Value = MSISDN,
                        },
                        AddIMSIorICC(),
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "HLRTEMPLATE",
                            Value = HLRTemplate == TemplateType.IoT
                            ? TemplateString.IoT
                            : TemplateString.Mobile,
                        },
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "MODE",
                            Value = "UPGRADE",
                        },
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "NUMBERTYPE",
                            Value = NUMBERTYPE,
                        }
                    },
                };

                Init(si);
            }
            else
            {
                // Any order type other than Activate, Modify included, takes this suspension
                // branch.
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
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "SUSPENSIONMODE",
                            Value = "TEMP",
                        }
                    },
                };

                Init(si);
            }

            return Request;
        }
    }
}
