// Stand-in for the Tele2 DeliverService SOAP endpoint: answers each order with statuses computed from the order and the services it keeps active per MSISDN.
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace Stubs.Servers
{
    public class T2ProvServer
    {
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace Req = "http://www.tele2.com/DeliverServiceRequest/Canonical/v01";
        static readonly XNamespace Res = "http://www.tele2.com/DeliverServiceResponse/Canonical/v01";
        static readonly XNamespace Head = "http://www.tele2.com/Common/MessageHeader/v02";

        readonly HttpListener _listener = new();
        readonly HashSet<string> _active = new();

        public T2ProvServer(int port) => _listener.Prefixes.Add($"http://127.0.0.1:{port}/");

        public bool IsActive(string msisdn, string spec)
        {
            lock (_active)
                return _active.Contains($"{msisdn}/{spec}");
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    string request = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                    byte[] answer = Encoding.UTF8.GetBytes(Answer(XDocument.Parse(request)).ToString());
                    context.Response.ContentType = "text/xml; charset=utf-8";
                    await context.Response.OutputStream.WriteAsync(answer);
                    context.Response.Close();
                }
            });
        }

        XDocument Answer(XDocument request)
        {
            var statuses = new List<XElement>();
            foreach (var order in request.Descendants(Req + "ServiceInstanceOrder"))
            {
                string type = (string)order.Element(Req + "ServiceInstanceOrderType");
                foreach (var instance in order.Elements(Req + "ServiceInstance"))
                {
                    string spec = (string)instance.Element(Req + "ServiceSpecificationName");
                    var values = instance.Elements(Req + "ServiceCharacteristic")
                        .ToDictionary(c => (string)c.Element(Req + "Name"), c => (string)c.Element(Req + "Value"));
                    string reason = Apply(type, spec, values);
                    Console.WriteLine($"T2 {type} {spec} {string.Join(" ", values.Select(v => $"{v.Key}={v.Value}"))} -> {reason}");
                    statuses.Add(new XElement(Res + "ServiceInstanceOrderStatus",
                        new XElement(Res + "ServiceSpecificationName", spec),
                        new XElement(Res + "StatusCode", reason == "OK" ? "0" : "2"),
                        new XElement(Res + "StatusReason", reason)));
                }
            }
            bool ok = statuses.All(s => (string)s.Element(Res + "StatusCode") == "0");
            return new XDocument(new XElement(Soap + "Envelope", new XElement(Soap + "Body",
                new XElement(Res + "DeliverServiceResponse",
                    new XElement(Res + "Header",
                        new XElement(Head + "MessageId", Guid.NewGuid()),
                        new XElement(Head + "Timestamp", DateTime.Now.ToString("s"))),
                    new XElement(Res + "Body",
                        new XElement(Res + "ServiceOrderStatus",
                            new XElement(Res + "StatusCode", ok ? "SUCCESS" : "FAILED"),
                            new XElement(Res + "StatusReason", ok ? "OK" : "One or more service orders failed"),
                            statuses))))));
        }

        string Apply(string type, string spec, Dictionary<string, string> values)
        {
            values.TryGetValue("MSISDN", out var msisdn);
            if (string.IsNullOrEmpty(msisdn))
                return "Missing MSISDN";
            if (string.IsNullOrEmpty(values.GetValueOrDefault("IMSI")) && string.IsNullOrEmpty(values.GetValueOrDefault("ICCID")))
                return "Missing IMSI or ICCID";
            if (spec == "IMSILink" && type == "Activate" && string.IsNullOrEmpty(values.GetValueOrDefault("SLAVEIMSI")) && string.IsNullOrEmpty(values.GetValueOrDefault("SLAVEICCID")))
                return "Missing SLAVEIMSI or SLAVEICCID";
            lock (_active)
            {
                if (type == "Cancel")
                    return _active.Remove($"{msisdn}/{spec}") ? "OK" : $"Service {spec} is not active for {msisdn}";
                _active.Add($"{msisdn}/{spec}");
                return "OK";
            }
        }
    }
}
