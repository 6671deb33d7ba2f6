/*
 * Calls a SOAP 1.1 web service over HTTP POST and hands back the response payload. Invoke writes
 * the envelope, sends it with a per-call timeout and passes the reply to ParseEnvelope.
 * ParseEnvelope turns faults and malformed replies into exceptions and returns the first element
 * in the body. ChildValue then reads named fields from that element.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace DRM_X5Client
{
    public class SoapClient
    {
        private const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string XsiNs = "http://www.w3.org/2001/XMLSchema-instance";
        private const string XsdNs = "http://www.w3.org/2001/XMLSchema";
        /// <summary>
        /// Serves as both the default namespace of the method element and the prefix of the
        /// SOAPAction header.
        /// </summary>
        private const string ServiceNs = "http://tempuri.org/ASPNET.StarterKit.Commerce/CalvefenLicenseService";

        public string Endpoint { get; set; }

        public int TimeoutMs { get; set; } = 30000;

        public SoapClient(string endpoint)
        {
            Endpoint = endpoint;
        }

        /// <summary>
        /// Method and parameter names go into the XML unescaped, while only values pass through
        /// XmlEscape, and parameters are written in the order given. For example, method Check with
        /// parameter user set to a&amp;b sends &lt;Check
        /// xmlns=...&gt;&lt;user&gt;a&amp;amp;b&lt;/user&gt;&lt;/Check&gt;.
        /// </summary>
        public XElement Invoke(string methodName, IEnumerable<KeyValuePair<string, string>> parameters)
        {
            var envelope = new StringBuilder();
            envelope.Append("<soap:Envelope xmlns:soap=\"" + SoapNs + "\" xmlns:xsi=\"" + XsiNs + "\" xmlns:xsd=\"" + XsdNs + "\">");
            envelope.Append("<soap:Body>");
            envelope.Append("<" + methodName + " xmlns=\"" + ServiceNs + "\">");
            foreach (var parameter in parameters)
            {
                envelope.Append("<" + parameter.Key + ">" + XmlEscape(parameter.Value) + "</" + parameter.Key + ">");
            }

            envelope.Append("</" + methodName + ">");
            envelope.Append("</soap:Body>");
            envelope.Append("</soap:Envelope>");

            byte[] body = Encoding.UTF8.GetBytes(envelope.ToString());

            var request = (HttpWebRequest)WebRequest.Create(Endpoint);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.Accept = "text/xml";
            request.Headers["SOAPAction"] = "\"" + ServiceNs + "/" + methodName + "\"";
            // TimeoutMs covers both waiting for the response and each stream read; with KeepAlive
            // off, each call opens a fresh connection.
            request.Timeout = TimeoutMs;
            request.ReadWriteTimeout = TimeoutMs;
            request.KeepAlive = false;
            request.ContentLength = body.Length;
            request.UserAgent = "DRM-X5MediaPackager/1.0";

            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(body, 0, body.Length);
            }

            string responseText;
            // GetResponse throws WebException for error HTTP statuses, so such replies never reach
            // ParseEnvelope.
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                responseText = reader.ReadToEnd();
            }

            return ParseEnvelope(responseText);
        }

        private static XElement ParseEnvelope(string xml)
        {
            XDocument document;
            try
            {
                document = XDocument.Parse(xml);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("The server returned a response that could not be parsed as XML.", ex);
            }

            // Faults are looked for in the SOAP namespace first, then unqualified; the message is
            // the faultstring text or, without one, all the text of the fault.
            XElement fault = document.Descendants(XName.Get("Fault", SoapNs)).FirstOrDefault()
                ?? document.Descendants(XName.Get("Fault")).FirstOrDefault();
            if (fault != null)
            {
                XElement faultString = fault.Descendants(XName.Get("faultstring")).FirstOrDefault();
                throw new InvalidOperationException(faultString != null ? faultString.Value : fault.Value);
            }

            XElement soapBody = document.Descendants(XName.Get("Body", SoapNs)).FirstOrDefault();
            if (soapBody == null)
            {
                throw new InvalidOperationException("The server response did not contain a SOAP body.");
            }

            // The first child of Body is the method's response wrapper, whose children ChildValue
            // reads.
            XElement wrapper = soapBody.Elements().FirstOrDefault();
            if (wrapper == null)
            {
                throw new InvalidOperationException("The server response body was empty.");
            }

            return wrapper;
        }

        public static string ChildValue(XElement wrapper, string name)
        {
            if (wrapper == null)
            {
                return "";
            }

            // Only direct children are searched, matched by local name ignoring case and
            // namespace; a missing child or a null wrapper gives an empty string.
            XElement child = wrapper.Elements().FirstOrDefault(e => string.Equals(e.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));
            return child != null ? child.Value ?? "" : "";
        }

        private static string XmlEscape(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }

            // The ampersand is replaced first so the entities added afterwards are not escaped
            // again.
            return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
        }
    }
}
