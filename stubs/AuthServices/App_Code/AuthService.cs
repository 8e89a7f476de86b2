// Plain stand-in for the customer's validation web service (SOAP 1.1, WCF style): answers from
// its own Web.config. It checks the user and password parameters of any method it is called for.
using System.Configuration;
using System.Linq;
using System.Web;
using System.Xml.Linq;

public class AuthService : IHttpHandler
{
    public bool IsReusable
    {
        get { return true; }
    }

    public void ProcessRequest(HttpContext context)
    {
        XElement call = XDocument.Load(context.Request.InputStream).Descendants()
            .First(e => e.Name.LocalName == "Body").Elements().First();
        string[] values = call.Elements().Select(e => e.Value).ToArray();
        string user = ConfigurationManager.AppSettings["AuthUser"];
        string password = ConfigurationManager.AppSettings["AuthPassword"];
        bool valid = user != string.Empty && values.Length >= 2 && values[0] == user && values[1] == password;

        XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
        XNamespace ns = call.Name.Namespace;
        string method = call.Name.LocalName;
        XElement envelope = new XElement(soap + "Envelope", new XElement(soap + "Body",
            new XElement(ns + (method + "Response"),
                new XElement(ns + (method + "Result"), valid ? ConfigurationManager.AppSettings["SuccessString"] : "FAIL"))));
        context.Response.ContentType = "text/xml; charset=utf-8";
        context.Response.Write(envelope.ToString(SaveOptions.DisableFormatting));
    }
}
