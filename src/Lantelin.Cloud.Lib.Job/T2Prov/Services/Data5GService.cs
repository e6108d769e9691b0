/*
 * Builds the provisioning request for a service instance named "5G". The request carries the
 * MSISDN and the characteristic returned by AddIMSIorICC. The constructor fixes ServiceOrderType
 * and refuses Modify. Reading GetRequest fills a fresh ServiceInstance, hands it to Init and
 * returns the inherited Request.
 */
namespace Lantelin.Cloud.Lib.Job.T2Prov.Services;

public class Data5GService : BaseService
{
    [System.Xml.Serialization.XmlIgnore]
    public readonly string ServiceSpecificationName = "5G";

    /// <summary>
    /// Modify throws before ServiceOrderType is assigned, so no instance ever holds it. Activate is
    /// used when no order type is given.
    /// </summary>
    public Data5GService(OrderTypes orderType = OrderTypes.Activate)
    {
        if (orderType == OrderTypes.Modify)
        {
            throw new Exception("Modify is not supported");
        }

        this.ServiceOrderType = orderType;
    }
    
    [System.Xml.Serialization.XmlIgnore]
    public string MSISDN { get; set; }

    public override DeliverServiceRequest GetRequest
    {
        get
        {
            ServiceInstance TempService;

            // Both branches build the same instance, so Activate and Cancel orders carry identical
            // characteristics and differ only in ServiceOrderType. Every read of GetRequest builds
            // a new ServiceInstance.
            switch (this.ServiceOrderType)
            {
                case OrderTypes.Activate:
                    TempService = new ServiceInstance();
                    TempService.ServiceSpecificationName = ServiceSpecificationName;
                    TempService.ServiceCharacteristic = new ServiceInstanceCharacteristic[]
                    {
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "MSISDN",
                            Value = MSISDN
                        },
                        AddIMSIorICC(),
                    };
                    Init(TempService);
                    break;
                default:
                    TempService = new ServiceInstance();
                    TempService.ServiceSpecificationName = ServiceSpecificationName;
                    TempService.ServiceCharacteristic = new ServiceInstanceCharacteristic[]
                    {
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "MSISDN",
                            Value = MSISDN
                        },
                        AddIMSIorICC(),
                    };
                    Init(TempService);
                    break;
            }

            return Request;
        }
    }
}
