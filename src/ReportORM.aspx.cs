/*
 * Shows a stored report in the document viewer. Page_Load sends visitors without NombreUsuario in
 * session to default.aspx and those without IdReporte to inicioORM.aspx. CargarReporte then reads
 * the report's name and XML layout from OPT_CONSULTA by id, sets the master page caption and opens
 * the layout in Visor.
 */
using System;
using System.IO;
using System.Text;
using System.Web.UI.WebControls;
using Oracle.ManagedDataAccess.Client;
using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.Web;

namespace ORMWeb
{
    public class ReportORM : System.Web.UI.Page
    {
        protected ASPxWebDocumentViewer Visor;

        protected void Page_PreInit(object sender, EventArgs e)
        {
            // These are static, so they apply to every DevExpress control in the application, not
            // just this page. PreInit runs before the page's controls are created.
            DevExpress.Web.ASPxWebControl.GlobalTheme = "MaterialCompact";
            DevExpress.Web.ASPxWebControl.GlobalThemeBaseColor = "#18bc9c";
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            if (Session["NombreUsuario"] == null)
            {
                Response.Redirect("~/default.aspx");
                return;
            }

            if (Session["IdReporte"] == null)
            {
                Response.Redirect("~/inicioORM.aspx");
                return;
            }

            CargarReporte(Session["IdReporte"].ToString());
        }

        /// <summary>
        /// Lee el nombre y el diseño del reporte de OPT_CONSULTA y lo entrega al visor.
        /// </summary>
        private void CargarReporte(string idReporte)
        {
            try
            {
                // Needs Session["ConnectionString"]; a missing entry throws
                // NullReferenceException, which the catch below does not handle.
                using (OracleConnection oraConnection = new OracleConnection(Session["ConnectionString"].ToString()))
                {
                    oraConnection.Open();
                    OracleCommand oraCommand = new OracleCommand("SELECT NOMBRE, CONSULTA FROM OPT_CONSULTA WHERE ID_CONSULTA = :idReporte", oraConnection);
                    oraCommand.Parameters.Add(new OracleParameter("idReporte", idReporte));
                    using (OracleDataReader reader = oraCommand.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            string nombreReporte = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                            string layout = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);

                            Label lblCaption = Master.FindControl("lblCaption") as Label;
                            lblCaption.Text = nombreReporte;
                            lblCaption.ToolTip = "Reporte - Id: " + idReporte;

                            // A row whose CONSULTA is null or empty sets only the caption and
                            // leaves the viewer without a report. If no row is found, nothing
                            // changes.
                            if (layout != string.Empty)
                            {
                                XtraReport reporte = new XtraReport();
                                // CONSULTA holds the report layout XML, which is read here from
                                // its UTF-8 bytes.
                                reporte.LoadLayoutFromXml(new MemoryStream(Encoding.UTF8.GetBytes(layout)));
                                reporte.DisplayName = nombreReporte;
                                Visor.OpenReport(reporte);
                            }
                        }
                    }
                }
            }
            catch (OracleException)
            {
            }
        }
    }
}
