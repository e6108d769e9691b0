/*
 * Builds the provisioning request for the RoamingRes specification. It matches RoamingResPSService
 * in templates and branching and differs only in the specification name. With Activate and a
 * Blocking other than NoBlock the request gets an ID characteristic holding the chosen template;
 * otherwise it holds only the number and the AddIMSIorICC characteristic.
 */
using System.Linq;
using System.Xml.Serialization;

namespace Lantelin.Cloud.Lib.Job.T2Prov.Services;
public class RoamingResService : BaseService
{
    [XmlIgnore]
    public readonly string ServiceSpecificationName = "RoamingRes";

    /// <summary>
    /// Defaults to NoBlock, so a caller must set it before reading GetRequest to block roaming.
    /// </summary>
    [XmlIgnore]
    public Types.BlockingType Blocking { get; set; } = Types.BlockingType.NoBlock;

    /// <summary>
    /// Defaults to Activate; Modify throws a plain System.Exception.
    /// </summary>
    public RoamingResService(OrderTypes orderType = OrderTypes.Activate)
    {
        if (orderType == OrderTypes.Modify)
        {
            throw new System.Exception("Modify is not supported");
        }
        ServiceOrderType = orderType;
    }

    [XmlIgnore]
    public string MSISDN { get; set; }

    private class TemplateString
    {
        public const string BlockOutsideEU = "EEA1";
        public const string BlockSat = "SATBLOCK";
    }
    public override DeliverServiceRequest GetRequest
    {
        get
        {
            // Both conditions must hold; a non-Activate order with a blocking type still takes the
            // two-characteristic branch.
            if (ServiceOrderType == OrderTypes.Activate && Blocking != Types.BlockingType.NoBlock)
            {
                var roamingArea = new ServiceInstanceCharacteristic()
                {
                    Name = "ID",
                };

                // A Blocking value besides the two named cases leaves Value null, and the
                // characteristic is still sent.
                switch (Blocking)
                {
                    case Types.BlockingType.BlockOutsideEU:
                        roamingArea.Value = TemplateString.BlockOutsideEU;
                        break;
                    case Types.BlockingType.BlockSat:
                        roamingArea.Value = TemplateString.BlockSat;
                        break;
                    default:
                        break;
                }

                // Example: Activate with BlockSat gives the number, the AddIMSIorICC
                // characteristic and ID set to the BlockSat template.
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
                        roamingArea,
                    },
                };

                Init(si);
            }
            else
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
                    },
                };

                Init(si);
            }

            return Request;
        }
    }
}
