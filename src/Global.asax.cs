/*
 * Performs the DevExpress report designer's static initialization once, when the web application
 * starts.
 */
using DevExpress.XtraReports.Web;
using System;

namespace ORMWeb
{
    public class Global : System.Web.HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            ASPxReportDesigner.StaticInitialize();
        }
    }
}
