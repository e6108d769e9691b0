/*
 * XmlSerializer shapes for a Tele2 DeliverServiceRequest. The header carries legal entity, sender
 * and recipient, and the body holds one service order. That order lists instance orders, each with
 * service instances described by name/value characteristics. Elements with no namespace of their
 * own fall in the request namespace from XmlRoot; the three header fields are put in the header
 * namespace.
 */
using System.Xml.Serialization;

namespace Lantelin.Cloud.Lib.Job.T2Prov.Services
{
    [XmlRoot(ElementName = "DeliverServiceRequest", Namespace = RequestNamespace)]
    public class DeliverServiceRequest
    {
        public const string RequestNamespace = "http://www.tele2.com/DeliverServiceRequest/Canonical/v01";
        public const string HeaderNamespace = "http://www.tele2.com/Common/MessageHeader/v02";

        public RequestHeader Header { get; set; }

        public RequestBody Body { get; set; }
    }

    public class RequestHeader
    {
        /// <summary>
        /// Only the header's child fields use the header namespace; the Header element itself stays
        /// in the request namespace.
        /// </summary>
        [XmlElement(Namespace = DeliverServiceRequest.HeaderNamespace)]
        public string LegalEntity { get; set; }

        [XmlElement(Namespace = DeliverServiceRequest.HeaderNamespace)]
        public string Sender { get; set; }

        [XmlElement(Namespace = DeliverServiceRequest.HeaderNamespace)]
        public string Recipient { get; set; }
    }

    public class RequestBody
    {
        public ServiceOrder ServiceOrder { get; set; }
    }

    public class ServiceOrder
    {
        /// <summary>
        /// With XmlElement on an array, each item is written as a repeated ServiceInstanceOrder
        /// sibling with no wrapping element; a null array writes nothing.
        /// </summary>
        [XmlElement]
        public ServiceInstanceOrder[] ServiceInstanceOrder { get; set; }
    }

    public class ServiceInstanceOrder
    {
        public string ServiceInstanceOrderType { get; set; }

        [XmlElement]
        public ServiceInstance[] ServiceInstance { get; set; }
    }

    public class ServiceInstance
    {
        public string ServiceSpecificationName { get; set; }

        /// <summary>
        /// Items are written as repeated elements named ServiceCharacteristic, the property name,
        /// not the type name.
        /// </summary>
        [XmlElement]
        public ServiceInstanceCharacteristic[] ServiceCharacteristic { get; set; }
    }

    public class ServiceInstanceCharacteristic
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }
}
