// Plain stand-in for the Toolkit.Net web service client: a SOAP 1.1 call over HTTP.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace Toolkit.Net
{
    public class WebServiceClient
    {
        public enum ServiceType
        {
            Traditional,
            WCF
        }

        public class Parameter
        {
            public string Name { get; set; }
            public string Value { get; set; }
        }

        private static readonly XNamespace nsEnvelope = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace nsServicio = "http://tempuri.org/";

        public string Url { get; set; }
        public string WebMethod { get; set; }
        public ServiceType WSServiceType { get; set; }
        public string WCFContractName { get; set; }
        public List<Parameter> Parameters { get; set; } = new List<Parameter>();

        /// <summary>
        /// Calls WebMethod at Url and returns the text of its result element.
        /// </summary>
        public string InvokeService()
        {
            XElement call = new XElement(nsServicio + WebMethod,
                Parameters.Where(p => !string.IsNullOrEmpty(p.Name)).Select(p => new XElement(nsServicio + p.Name, p.Value)));
            XElement envelope = new XElement(nsEnvelope + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soap", nsEnvelope.NamespaceName),
                new XElement(nsEnvelope + "Body", call));
            string action = WSServiceType == ServiceType.WCF
                ? nsServicio.NamespaceName + WCFContractName + "/" + WebMethod
                : nsServicio.NamespaceName + WebMethod;

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.Headers.Add("SOAPAction", "\"" + action + "\"");
            byte[] body = Encoding.UTF8.GetBytes(envelope.ToString(SaveOptions.DisableFormatting));
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            using (WebResponse response = request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            {
                XElement result = XDocument.Load(stream).Descendants(nsServicio + (WebMethod + "Result")).FirstOrDefault();
                return result == null ? string.Empty : result.Value;
            }
        }
    }
}
