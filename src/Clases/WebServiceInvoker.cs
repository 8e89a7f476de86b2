/*
 * Calls one operation of a SOAP 1.1 service by reading its WSDL at run time. InvokeMethod
 * downloads the WSDL and checks that the named service and a SOAP 1.1 binding operation exist. It
 * takes the soapAction and the parameter names of the method's schema element, then pairs those
 * names with args by position to build the envelope. After posting it, it converts the text of the
 * methodResult element to T. The WSDL is downloaded again on every call.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace ORM.Clases
{
    /// <summary>
    /// Invoca un método de un web service (SOAP 1.1) a partir de su WSDL.
    /// </summary>
    public class WebServiceInvoker
    {
        private static readonly XNamespace nsWsdl = "http://schemas.xmlsoap.org/wsdl/";
        private static readonly XNamespace nsSoap = "http://schemas.xmlsoap.org/wsdl/soap/";
        private static readonly XNamespace nsXsd = "http://www.w3.org/2001/XMLSchema";
        private static readonly XNamespace nsEnvelope = "http://schemas.xmlsoap.org/soap/envelope/";

        private Uri webServiceUri;

        public WebServiceInvoker(Uri webServiceUri)
        {
            this.webServiceUri = webServiceUri;
        }

        /// <summary>
        /// Lee el WSDL del servicio, arma la llamada al método con los argumentos en el orden
        /// del WSDL y regresa el resultado convertido a T.
        /// </summary>
        public T InvokeMethod<T>(string serviceName, string methodName, params object[] args)
        {
            XDocument wsdl;
            using (WebClient cliente = new WebClient())
            {
                // GetLeftPart(Path) drops any query string, so a URI that carries a query still
                // reads the WSDL from its bare path. The POST below goes to the full URI.
                wsdl = XDocument.Parse(cliente.DownloadString(webServiceUri.GetLeftPart(UriPartial.Path) + "?WSDL"));
            }

            XElement servicio = wsdl.Root.Elements(nsWsdl + "service").FirstOrDefault(s => (string)s.Attribute("name") == serviceName);
            if (servicio == null)
            {
                throw new InvalidOperationException("El servicio " + serviceName + " no está en el WSDL");
            }
            // Requiring a soap:operation child keeps only SOAP 1.1 bindings; a SOAP 1.2 binding of
            // the same operation carries soap12:operation instead and is passed over.
            XElement operacion = wsdl.Root.Elements(nsWsdl + "binding").Elements(nsWsdl + "operation")
                .FirstOrDefault(o => (string)o.Attribute("name") == methodName && o.Element(nsSoap + "operation") != null);
            if (operacion == null)
            {
                throw new InvalidOperationException("El método " + methodName + " no está en el WSDL");
            }
            string soapAction = (string)operacion.Element(nsSoap + "operation").Attribute("soapAction");
            string targetNamespace = (string)wsdl.Root.Attribute("targetNamespace");

            // Nombres de los parámetros, en el orden del esquema del mensaje de entrada:
            XElement elemento = wsdl.Descendants(nsXsd + "element").FirstOrDefault(e => (string)e.Attribute("name") == methodName);
            // Takes the first schema element named like the method, and counts all its element
            // descendants, nested ones included, in document order. Without such an element, no
            // arguments are sent.
            string[] nombres = elemento == null ? new string[0]
                : elemento.Descendants(nsXsd + "element").Select(e => (string)e.Attribute("name")).ToArray();

            XNamespace ns = targetNamespace;
            XElement llamada = new XElement(ns + methodName);
            // Extra names or extra args are dropped: with three names and two args, only two child
            // elements are written. A null arg gives an empty element.
            for (int i = 0; i < nombres.Length && i < args.Length; i++)
            {
                llamada.Add(new XElement(ns + nombres[i], args[i]));
            }
            XDocument sobre = new XDocument(new XElement(nsEnvelope + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soap", nsEnvelope.NamespaceName),
                new XElement(nsEnvelope + "Body", llamada)));

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(webServiceUri);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.Headers.Add("SOAPAction", "\"" + soapAction + "\"");
            byte[] cuerpo = Encoding.UTF8.GetBytes(sobre.ToString(SaveOptions.DisableFormatting));
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(cuerpo, 0, cuerpo.Length);
            }
            XDocument respuesta;
            using (WebResponse response = request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            {
                respuesta = XDocument.Load(stream);
            }
            // Looked up in the WSDL's target namespace. An HTTP error status, such as a SOAP
            // fault, already makes GetResponse throw WebException.
            XElement resultado = respuesta.Descendants(ns + (methodName + "Result")).FirstOrDefault();
            if (resultado == null)
            {
                // A missing result gives default(T), for example null for string and false for
                // bool.
                return default(T);
            }
            // Only the element's text is converted, so "true" becomes true for bool, while text
            // that does not fit T throws FormatException.
            return (T)Convert.ChangeType(resultado.Value, typeof(T));
        }
    }
}
