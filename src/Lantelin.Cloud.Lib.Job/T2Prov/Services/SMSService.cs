/*
 * Builds the provisioning request for the SMS specification, switching incoming and outgoing SMS
 * together. Activate sends SMSIN and SMSOUT as Y, and every other order type sends both as N, each
 * alongside the number and the AddIMSIorICC characteristic.
 */
using System.Linq;
using System.Xml.Serialization;

namespace Lantelin.Cloud.Lib.Job.T2Prov.Services;
public class SMSService : BaseService
{
    [XmlIgnore]
    public readonly string ServiceSpecificationName = "SMS";
    /// <summary>
    /// Defaults to Activate; no order type is refused.
    /// </summary>
    public SMSService(OrderTypes orderType = OrderTypes.Activate)
    {
        ServiceOrderType = orderType;
    }

    /// <summary>
    /// XmlIgnore keeps the number out of the object's own XML form; it reaches the request as a
    /// characteristic.
    /// </summary>
    [XmlIgnore]
    public string MSISDN { get; set; }

    /// <summary>
    /// Each read builds a new ServiceInstance and passes it to Init before returning Request.
    /// </summary>
    public override DeliverServiceRequest GetRequest
    {
        get
        {
            // Only Activate enables SMS; there is no way to enable one direction alone.
            if (ServiceOrderType == OrderTypes.Activate)
            {
                var si = new ServiceInstance()
                {
                    ServiceSpecificationName = this.ServiceSpecificationName,
                    ServiceCharacteristic = new ServiceInstanceCharacteristic[]
                    {
                        new ServiceInstanceCharacteristic()
                        {
                            // MSISDN is sent as set, and is null if it was never assigned.
                            Name = "MSISDN",
                            Value = MSISDN,
                        },
                        AddIMSIorICC(),
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "SMSIN",
                            Value = "Y"
                        },
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "SMSOUT",
                            Value = "Y"
                        },
                    },
                };

                Init(si);
            }
            else
            {
                // Any order type other than Activate, Modify included, disables both directions.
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
                            Name = "SMSIN",
                            Value = "N"
                        },
                        new ServiceInstanceCharacteristic()
                        {
                            Name = "SMSOUT",
                            Value = "N"
                        },
                    },
                };

                Init(si);
            }

            return Request;
        }
    }
}
