/*
 * Defines XML-serializable classes for a SOAP envelope that carries a service delivery response,
 * and a static client that posts a request body to a SOAP endpoint and maps the reply onto those
 * classes. Execute wraps the caller's XML fragment in an envelope, sends it with headers and Basic
 * authentication from CreateWebRequest, and returns the raw reply text. InvokeXML parses that
 * reply and can prune empty elements; Invoke then deserializes it into Envelope and returns the
 * inner DeliverServiceResponse. Failures in these steps go to DumpException and are rethrown to
 * the caller. The only shared state is the static UseEnviroment field, which selects the endpoint
 * and credentials.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Lantelin.Cloud.Core;

namespace Lantelin.Cloud.Lib.Job.T2Prov
{
    /// <summary>
    /// The Header element is in the response namespace, but its children are in the message-header
    /// namespace. XmlSerializer skips elements whose name or namespace do not match, so a namespace
    /// mismatch leaves a property null instead of raising an error.
    /// </summary>
    [XmlRoot(ElementName = "Header", Namespace = "http://www.tele2.com/DeliverServiceResponse/Canonical/v01")]
    public class Header
    {
        [XmlElement(ElementName = "MessageId", Namespace = "http://www.tele2.com/Common/MessageHeader/v02")]
        public string MessageId { get; set; }

        [XmlElement(ElementName = "ConversationId", Namespace = "http://www.tele2.com/Common/MessageHeader/v02")]
        public string ConversationId { get; set; }

        [XmlElement(ElementName = "BusinessProcessId", Namespace = "http://www.tele2.com/Common/MessageHeader/v02")]
        public string BusinessProcessId { get; set; }

        [XmlElement(ElementName = "MessagePriority", Namespace = "http://www.tele2.com/Common/MessageHeader/v02")]
        public string MessagePriority { get; set; }

        [XmlElement(ElementName = "Timestamp", Namespace = "http://www.tele2.com/Common/MessageHeader/v02")]
        public string Timestamp { get; set; }

        [XmlElement(ElementName = "Sender", Namespace = "http://www.tele2.com/Common/MessageHeader/v02")]
        public string Sender { get; set; }

        [XmlElement(ElementName = "Recipient", Namespace = "http://www.tele2.com/Common/MessageHeader/v02")]
        public string Recipient { get; set; }

        [XmlElement(ElementName = "LegalEntity", Namespace = "http://www.tele2.com/Common/MessageHeader/v02")]
        public string LegalEntity { get; set; }
    }

    [XmlRoot(ElementName = "ServiceInstanceOrderStatus", Namespace = "http://www.tele2.com/DeliverServiceResponse/Canonical/v01")]
    public class ServiceInstanceOrderStatus
    {

        [XmlElement(ElementName = "ServiceSpecificationName", Namespace = "http://www.tele2.com/DeliverServiceResponse/Canonical/v01")]
        public string ServiceSpecificationName { get; set; }

        [XmlElement(ElementName = "StatusCode", Namespace = "http://www.tele2.com/DeliverServiceResponse/Canonical/v01")]
        public string StatusCode { get; set; }

        [XmlElement(ElementName = "StatusReason", Namespace = "http://www.tele2.com/DeliverServiceResponse/Canonical/v01")]
        public string StatusReason { get; set; }
    }

    [XmlRoot(ElementName = "ServiceOrderStatus", Namespace = "http://www.tele2.com/DeliverServiceResponse/Canonical/v01")]
    public class ServiceOrderStatus
    {

        [XmlElement(ElementName = "StatusCode", Namespace = "http://www.tele2.com/DeliverServiceResponse/Canonical/v01")]
        public string StatusCode { get; set; }

        [XmlElement(ElementName = "StatusReason", Namespace = "http://www.tele2.com/DeliverServiceResponse/Canonical/v01")]
        public string StatusReason { get; set; }

        /// <summary>
        /// With XmlElement on a list and no wrapper element, each repeated
        /// ServiceInstanceOrderStatus sibling becomes one entry, in document order.
        /// </summary>
        [XmlElement(ElementName = "ServiceInstanceOrderStatus", Namespace = "http://www.tele2.com/DeliverServiceResponse/Canonical/v01")]
        public List<ServiceInstanceOrderStatus> ServiceInstanceOrderStatus { get; set; }
    }

    [XmlRoot(ElementName = "Body", Namespace = "http://www.tele2.com/DeliverServiceResponse/Canonical/v01")]
    public class Body
    {

        [XmlElement(ElementName = "ServiceOrderStatus", Namespace = "http://www.tele2.com/DeliverServiceResponse/Canonical/v01")]
        public ServiceOrderStatus ServiceOrderStatus { get; set; }
    }

    [XmlRoot(ElementName = "DeliverServiceResponse", Namespace = "http://www.tele2.com/DeliverServiceResponse/Canonical/v01")]
    public class DeliverServiceResponse
    {

        [XmlElement(ElementName = "Header", Namespace = "http://www.tele2.com/DeliverServiceResponse/Canonical/v01")]
        public Header Header { get; set; }

        [XmlElement(ElementName = "Body", Namespace = "http://www.tele2.com/DeliverServiceResponse/Canonical/v01")]
        public Body Body { get; set; }

    }


    /// <summary>
    /// Body2 and Body both map elements named Body. This one is the outer SOAP body, and Body is
    /// the inner body of the response, in the response namespace.
    /// </summary>
    [XmlRoot(ElementName = "Body", Namespace = "http://schemas.xmlsoap.org/soap/envelope/")]
    public class Body2
    {

        [XmlElement(ElementName = "DeliverServiceResponse", Namespace = "http://www.tele2.com/DeliverServiceResponse/Canonical/v01")]
        public DeliverServiceResponse DeliverServiceResponse { get; set; }
    }

    [XmlRoot(ElementName = "Envelope", Namespace = "http://schemas.xmlsoap.org/soap/envelope/")]
    public class Envelope
    {
        [XmlElement(ElementName = "Body", Namespace = "http://schemas.xmlsoap.org/soap/envelope/")]
        public Body2 Body2 { get; set; }
    }




    public static class ServiceExtension
    {
        /// <summary>
        /// Uses System.Text.Json default options, so property names stay as declared and the nested
        /// ServiceInstanceOrderStatus list is written as a JSON array.
        /// </summary>
        public static string ToText(this ServiceOrderStatus orderStatus)
        {
            return JsonSerializer.Serialize(orderStatus);
        }
    }

    public static class SoapTools
    {
        enum Enviroment { Production, Test };

        /// <summary>
        /// An enum field starts at its zero value, Production, so CreateWebRequest uses the
        /// settings-driven branch unless this field is set to Test.
        /// </summary>
        static Enviroment UseEnviroment;

        /// <summary>
        /// Returns null when the reply text is empty or when the envelope deserializes to null.
        /// Network, XML and deserialization errors propagate as exceptions.
        /// </summary>
        public static DeliverServiceResponse Invoke(string xml)
        {
            string xmlRes = InvokeXML(xml);

            if (string.IsNullOrEmpty(xmlRes))
                return null;

            var env = Deserialize<Envelope>(xmlRes);

            if (env != null)
                return env.Body2.DeliverServiceResponse;
            return null;
        }

        /// <summary>
        /// XDocument.ToString writes the tree indented and without an XML declaration, so the
        /// returned text is not byte-for-byte the server's reply.
        /// </summary>
        public static string InvokeXML(string xml, bool RemoveEmptyNodes = true)
        {
            try
            {
                string result = Execute(xml);

                XDocument input = XDocument.Parse(result);

                // Pruning affects deserialization. An empty StatusReason element would become an
                // empty string, but once it is removed the property stays null. A parent left
                // empty by its children's removal is pruned as well, and an element with only
                // attributes also counts as empty.
                if (RemoveEmptyNodes)
                    input.RemoveEmptyNodes();

                return input.ToString();
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// Serializes an object to XML text.
        /// </summary>
        public static string Serialize<T>(T value, bool Indent = false)
        {
            // A null value yields null rather than an empty document.
            if (value == null)
                return null;

            XmlSerializer s = new(typeof(T));
            XmlWriterSettings settings = new()
            {
                Encoding = new UnicodeEncoding(false, false),
                Indent = Indent,
                OmitXmlDeclaration = true
            };

            using (StringWriter stringWriter = new StringWriter())
            {
                using (XmlWriter x = XmlWriter.Create(stringWriter, settings))
                {
                    // The XmlWriter is disposed before the StringWriter is read, which flushes all
                    // output into the buffer.
                    s.Serialize(x, value);
                }
                return stringWriter.ToString();
            }
        }

        /// <summary>
        /// Deserializes a class from an XML string.
        /// </summary>
        public static T Deserialize<T>(string xml)
        {
            // For reference types, a null or empty input returns null without creating a
            // serializer.
            if (string.IsNullOrEmpty(xml))
            {
                return default;
            }

            XmlSerializer serializer = new(typeof(T));

            try
            {
                using (StringReader reader = new StringReader(xml))
                {
                    return (T)serializer.Deserialize(reader);
                }
            }
            catch (Exception ex)
            {
                // The exception is reported and then rethrown, so callers still see the original
                // failure.
                DumpException(ex);
                throw;
            }
            return default;
        }

        /// <summary>
        /// Reports the exception and, if there is one, its immediate inner exception.
        /// </summary>
        public static void DumpException(Exception ex)
        {
            WriteExceptionInfo(ex);

            ex = ex.InnerException;
            if (ex != null)
            {
                WriteExceptionInfo(ex);

                ex = ex.InnerException;
            }
        }

        public static void WriteExceptionInfo(Exception ex) { }

        public static string Execute(string xml)
        {
            try
            {
                var request = CreateWebRequest();
                var soapEnvelopeXml = new XmlDocument();
                // The caller's fragment is placed inside the SOAP body. Unprefixed elements fall
                // into the request namespace, and the v2 prefix is bound to the message-header
                // namespace, so the fragment can use either without declaring them itself.
                var data = string.Format(
                    @"<?xml version=""1.0"" encoding=""utf-8""?>
                    <x:Envelope 
                        xmlns:x=""http://schemas.xmlsoap.org/soap/envelope/""
                        xmlns=""http://www.tele2.com/DeliverServiceRequest/Canonical/v01""
                        xmlns:v2=""http://www.tele2.com/Common/MessageHeader/v02"">
                        <x:Body>
                            {0}
                        </x:Body>
                    </x:Envelope>",
                    xml);

                // Parsing here means a malformed fragment throws XmlException before any
                // connection is opened.
                soapEnvelopeXml.LoadXml(data);

                using (Stream stream = request.GetRequestStream())
                {
                    soapEnvelopeXml.Save(stream);
                }

                // GetResponse throws WebException on HTTP error statuses, so an error reply
                // reaches the catch block rather than being returned as text.
                using (WebResponse response = request.GetResponse())
                {
                    using (StreamReader rd = new StreamReader(response.GetResponseStream()))
                    {
                        return rd.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {

                DumpException(ex);

                throw;
            }
        }

        /// <summary>
        /// Both branches set the same SOAPAction, content type, Accept and POST method and differ
        /// only in URL and credentials. Any header change must be made in both.
        /// </summary>
        public static HttpWebRequest CreateWebRequest()
        {
            try
            {

                // Test uses a fixed endpoint and inline credentials, while Production reads the
                // URL, username and password from Startup.AppSettings.
                if (UseEnviroment == Enviroment.Test)
                {
                    HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(@"https://mobileprovisioning-sit.tele2.net/mobsoap/v1/DeliverServiceWS");


                    webRequest.Headers.Add("SOAPAction", "T2_TIP_C_Service_Services_Canonical_Service_DeliverService_v01_webService_DeliverServiceWS_Binder_handleRequest");
                    webRequest.ContentType = "text/xml;charset=\"utf-8\"";
                    webRequest.Accept = "text/xml";
                    webRequest.Method = "POST";

                    string username = "<TEST_USERNAME>", password = "<TEST_PASSWORD>";
                    // Basic authentication encodes "username:password" as ISO-8859-1 bytes, then
                    // Base64. For example, username "a" and password "b" give "a:b", bytes 61 3A
                    // 62, which encode to "YTpi".
                    var auth = Convert.ToBase64String(System.Text.Encoding.GetEncoding("ISO-8859-1").GetBytes(username + ":" + password));

                    webRequest.Headers.Add("Authorization", "Basic " + auth);

                    return webRequest;
                }
                else
                {
                    HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(Startup.AppSettings.T2ProvUrl);


                    webRequest.Headers.Add("SOAPAction", "T2_TIP_C_Service_Services_Canonical_Service_DeliverService_v01_webService_DeliverServiceWS_Binder_handleRequest");
                    webRequest.ContentType = "text/xml;charset=\"utf-8\"";
                    webRequest.Accept = "text/xml";
                    webRequest.Method = "POST";

                    string username = Startup.AppSettings.T2ProvUsername, password = Startup.AppSettings.T2ProvPassword;
                    var auth = Convert.ToBase64String(System.Text.Encoding.GetEncoding("ISO-8859-1").GetBytes(username + ":" + password));

                    webRequest.Headers.Add("Authorization", "Basic " + auth);

                    return webRequest;
                }
            }
            catch (Exception ex)
            {
                DumpException(ex);

                throw;
            }
        }
    }
}
