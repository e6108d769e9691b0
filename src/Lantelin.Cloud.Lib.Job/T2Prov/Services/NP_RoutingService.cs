/*
 * Builds the provisioning request for the NP_Routing specification. The constructor refuses
 * Activate, so only other order types reach GetRequest. Modify sends the number, the AddIMSIorICC
 * characteristic and a routing number chosen by RoutingNumber. Any other type sends just the
 * number and that characteristic.
 */
using System.Linq;
using System.Xml.Serialization;

namespace Lantelin.Cloud.Lib.Job.T2Prov.Services;
public class NP_RoutingService : BaseService
{
    [XmlIgnore]
    public readonly string ServiceSpecificationName = "NP_Routing";

    /// <summary>
    /// Defaults to Modify; asking for Activate throws a plain System.Exception before the order
    /// type is stored.
    /// </summary>
    public NP_RoutingService(OrderTypes orderType = OrderTypes.Modify)
    {
        if (orderType == OrderTypes.Activate)
        {
            throw new System.Exception("Activate is not supported");
        }
        ServiceOrderType = orderType;
    }

    [XmlIgnore]
    public string MSISDN { get; set; }

    /// <summary>
    /// Unset, this is the enum's first member.
    /// </summary>
    [XmlIgnore]
    public RoutingNumberType RoutingNumber { get; set; }

    public enum RoutingNumberType
    {
        Lantelin,
        Tele2,
    }

    private class RoutingNumberString
    {
        public const string Lantelin = "99753";
        public const string Tele2 = "901";
        public const string Tele2Nokia = "911";
    }
    /// <summary>
    /// The first routing type maps to the constant of the same name; every other type maps to the
    /// constant declared last in RoutingNumberString.
    /// </summary>
    private string RoutingNumberValue
    {
        get
        {
            return RoutingNumber == RoutingNumberType.Lantelin
                ? RoutingNumberString.Lantelin
                : RoutingNumberString.Tele2Nokia;
        }
    }
    public override DeliverServiceRequest GetRequest
    {
        get
        {
            // Example: Modify with the second routing type yields three characteristics, the last
            // holding the constant declared last.
            if (ServiceOrderType == OrderTypes.Modify)
            {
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
                            Name = "RoutingNumber",
                            Value = RoutingNumberValue,
                        },
                    },
                };

                Init(si);
            }
            else
            {
                // No routing number is sent on this branch.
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
