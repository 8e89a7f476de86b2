<%@ WebService Language="C#" Class="ORM_Authentication" %>
// Plain stand-in for the ORM_Authentication sign-in service: answers from its own Web.config.
using System.Configuration;
using System.Web.Services;

[WebService(Namespace = "http://tempuri.org/")]
public class ORM_Authentication : WebService
{
    [WebMethod]
    public string getORMAplUserInfo(string database)
    {
        string info = ConfigurationManager.AppSettings["ORMAplUserInfo"];
        return string.IsNullOrEmpty(info) ? "ERROR: sin usuario de aplicación para " + database : info;
    }
}
