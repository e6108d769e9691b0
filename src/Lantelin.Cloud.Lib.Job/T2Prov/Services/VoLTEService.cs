/*
 * Builds the service instance for a VoLTE order, hands it to the base class's Init and returns
 * Request. An activation carries MSISDN, the entry from AddIMSIorICC and CUSTOMERTYPE, plus a
 * VOLTETEMPLATE entry for two fixed MSISDN values. Any other order type sends only MSISDN and the
 * AddIMSIorICC entry. MSISDN has to be set before GetRequest is read on an activation, since
 * AddTemplate calls Equals on it.
 */
using System.Linq;
using System.Xml.Serialization;

namespace Lantelin.Cloud.Lib.Job.T2Prov.Services;
public class VoLTEService : BaseService
{
    /// <summary>
    /// XmlIgnore keeps this out of the serialised object; its value reaches the request only as the
    /// ServiceSpecificationName of the built instance.
    /// </summary>
    [XmlIgnore]
    public readonly string ServiceSpecificationName = "VoLTE";

    public VoLTEService(OrderTypes orderType = OrderTypes.Activate)
    {
        ServiceOrderType = orderType;
    }

    [XmlIgnore]
    public string MSISDN { get; set; }

    [XmlIgnore]
    public string CUSTOMERTYPE { get; } = "Business";
    /// <summary>
    /// Each read builds a new ServiceInstance and passes it to Init before returning Request, so
    /// the properties are taken as they are at that moment.
    /// </summary>
    public override DeliverServiceRequest GetRequest
    {
        get
        {
            if (ServiceOrderType == OrderTypes.Activate)
            {
                var si = new ServiceInstance()
                {
                    ServiceSpecificationName = this.ServiceSpecificationName,
                    ServiceCharacteristic = (new ServiceInstanceCharacteristic[]
                    {
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "MSISDN",
                            Value = MSISDN,
                        },
                        AddIMSIorICC(),
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "CUSTOMERTYPE",
                            Value = CUSTOMERTYPE
                        },
                    }).AddTemplate(MSISDN),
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
public static class VoLTEExt
{
    /// <summary>
    /// Returns the same array when MSISDN is neither listed value, or else a new array one entry
    /// longer with VOLTETEMPLATE last. For example, 46700000001 turns the three activation entries
    /// into four. A null MSISDN throws NullReferenceException.
    /// </summary>
    public static ServiceInstanceCharacteristic[] AddTemplate(
        this ServiceInstanceCharacteristic[] sic,
        string MSISDN)
    {
        if (MSISDN.Equals("46700000001") || MSISDN.Equals("46700000002"))
        {
            sic = sic.Append(new ServiceInstanceCharacteristic() { Name = "VOLTETEMPLATE", Value = "volte_nokia" }).ToArray();
        }

        return sic;
    }
}
