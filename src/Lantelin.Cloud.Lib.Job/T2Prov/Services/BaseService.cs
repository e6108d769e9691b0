/*
 * Shared base for the service builders: it holds the subscriber identifiers, the order type and
 * one request whose header is created once per instance. Subclasses build a service instance in
 * GetRequest and pass it to Init, which replaces the request body. ServiceInstanceOrder then reads
 * the orders back out, which is how JoinService merges several services.
 */
using System.Xml.Serialization;

namespace Lantelin.Cloud.Lib.Job.T2Prov.Services
{
    public abstract class BaseService
    {
        [XmlIgnore]
        public string? IMSI { get; set; }

        [XmlIgnore]
        public string? ICCID { get; set; }

        /// <summary>
        /// The header lives as long as the object; only Body is replaced, by Init or by a subclass.
        /// </summary>
        protected DeliverServiceRequest Request { get; set; } = new DeliverServiceRequest()
        {
            Header = new()
            {
                LegalEntity = "46",
                Sender = "lantelin",
                Recipient = "ProvidentMobile",
            }
        };

        public abstract DeliverServiceRequest GetRequest { get; }

        public OrderTypes ServiceOrderType { get; set; }

        public List<ServiceInstanceOrder>? ServiceInstanceOrder
        {
            get
            {
                // Null until a body has been set; after that, a new list copied from the order
                // array.
                var requestServiceOrderCollection = Request?.Body?.ServiceOrder?.ServiceInstanceOrder;
                if (requestServiceOrderCollection is null)
                {
                    return null;
                }
                return requestServiceOrderCollection.ToList();
            }
        }

        /// <summary>
        /// Wraps the single instance in one order whose type string is the enum name
        /// ServiceOrderType holds at call time, so Modify gives "Modify". Any earlier body is
        /// overwritten.
        /// </summary>
        internal void Init(ServiceInstance serviceInstance)
        {
            var serviceInstanceOrder = new ServiceInstanceOrder()
            {
                ServiceInstanceOrderType = ServiceOrderType.ToString(),
                ServiceInstance = [serviceInstance]
            };
            Request!.Body = new()
            {
                ServiceOrder = new()
                {
                    ServiceInstanceOrder = [serviceInstanceOrder]
                }
            };
        }

        public ServiceInstanceCharacteristic AddIMSIorICC()
        {
            // A non-empty IMSI wins. A null or empty IMSI falls back to ICCID, which is sent even
            // if it is also null.
            return string.IsNullOrEmpty(IMSI)
                ? new()
                {
                    Name = "ICCID",
                    Value = ICCID
                }
                : new()
                {
                    Name = "IMSI",
                    Value = IMSI
                };
        }

        /// <summary>
        /// These member names are what Init writes as the order type string.
        /// </summary>
        public enum OrderTypes
        {
            Activate = 0,
            Modify = 1,
            Cancel = 2,
        }
    }
}
