/*
 * Shows one saved dashboard to a signed-in user, reading its definition from an Oracle table. On
 * the first request, Page_Load checks the session, opens a connection built from the session's
 * connection string and reads the dashboard's name and XML by the session's dashboard id. The XML
 * is kept in Session["XML_Dashboard"], and Dash_DashboardLoading later hands it to the dashboard
 * control. The connection lives in a field for one request only and is disposed in Page_Unload.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Oracle.ManagedDataAccess.Client;
using System.IO;
using DevExpress.DashboardWeb;
using DevExpress.DashboardCommon;

namespace ORMWeb
{
    public partial class DashboardORM : System.Web.UI.Page
    {
        private string ConnectionString = string.Empty;
        private OracleConnection oraConnection;
        private string NombreDashboard = string.Empty;
        private string XML_Dashboard = string.Empty;

        /// <summary>
        /// Set from the session before CargarDashboard runs; "N" makes IsConnectionOpen trust an
        /// open connection without testing it.
        /// </summary>
        public string ParametroAutoRecoverSession = string.Empty;

        protected void Page_PreInit(object sender, EventArgs e)
        {
            DevExpress.Web.ASPxWebControl.GlobalTheme = "MaterialCompact";
            DevExpress.Web.ASPxWebControl.GlobalThemeBaseColor = "#18bc9c";
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!Page.IsPostBack)
            {
                // Credentials are not sent to the client, and custom SQL from the dashboard is
                // refused.
                DashboardConfigurator.PassCredentials = false;
                Dash.AllowExecutingCustomSql = false;

                VerificarSesion();

                // Re-checked because VerificarSesion can return with this value null when only the
                // redirect to the start page was issued.
                if (Session["IdDashboard"] !=null)
                {
                    ParametroAutoRecoverSession = Session["ParametroAutoRecoverSession"].ToString();
                    CargarDashboard(Session["IdDashboard"].ToString());
                }
            }
        }

        protected void Page_Unload(object sender, EventArgs e)
        {
            // La conexión que abrió esta petición se libera al terminarla.
            if (oraConnection != null)
            {
                oraConnection.Dispose();
            }
        }

        /// <summary>
        /// Users without a name in session go to the login page; users without a chosen dashboard
        /// go to the start page.
        /// </summary>
        private void VerificarSesion()
        {
            if (Session["NombreUsuario"] == null)
            {
                // Redirect with its default end-of-response stops the request here; the return
                // keeps the second check from running either way.
                Response.Redirect("~/default.aspx");
                return;
            }

            if (Session["IdDashboard"] == null)
            {
                Response.Redirect("~/inicioORM.aspx");
            }
        }

        /// <summary>
        /// Requires Session["ConnectionString"]; the connection object is created here but opened
        /// only by IsConnectionOpen.
        /// </summary>
        private void CargarDashboard(string IdDashboard)
        {
            ConnectionString = Session["ConnectionString"].ToString();
            oraConnection = new OracleConnection(ConnectionString);
            getDatosDashboard(IdDashboard);
            // Set after the data read so the control asks for this id, which Dash_DashboardLoading
            // then fills from the session.
            Dash.InitialDashboardId = IdDashboard;
        }

        /// <summary>
        /// Returns true only when the connection ends up open: a closed one is opened, an open one
        /// is probed with a trivial query unless auto-recover is "N".
        /// </summary>
        private bool IsConnectionOpen(ref OracleConnection oraConnection)
        {
            if (oraConnection == null)
            {
                return false;
            }

            if (oraConnection.State == ConnectionState.Open)
            {
                if (ParametroAutoRecoverSession == "N")
                {
                    return true;
                }

                try
                {
                    // The query result is discarded; only whether it runs matters.
                    string strSQL = "SELECT TO_CHAR(SYSDATE, 'dd-mm-yyyy') FROM DUAL";
                    OracleCommand oraCommand = new OracleCommand(strSQL, oraConnection);
                    object strFecha = oraCommand.ExecuteScalar();
                    oraCommand.Dispose();

                    return true;
                }
                catch (OracleException e)
                {
                    // Only these two error numbers trigger a close and reopen; any other failure
                    // reports the connection as unusable.
                    if (e.Number == 3113 || e.Number == 3114)
                    {
                        // Si la conexión se perdió intento reconectar
                        try
                        {
                            oraConnection.Close();
                            oraConnection.Open();

                            if (oraConnection.State == ConnectionState.Open)
                            {
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        catch (OracleException)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
            else
            {
                try
                {
                    oraConnection.Open();

                    if (oraConnection.State == ConnectionState.Open)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                catch (OracleException)
                {
                    return false;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// An empty id leaves the session untouched; a connection failure or a missing row stores
        /// an empty XML, so the dashboard event loads nothing.
        /// </summary>
        private void getDatosDashboard(string idDashboard)
        {
            if (idDashboard == string.Empty)
            { return; }

            if (!IsConnectionOpen(ref oraConnection))
            {
                XML_Dashboard = string.Empty;
                Session["XML_Dashboard"] = XML_Dashboard;
                return;
            }

            // The id is bound as a parameter, not concatenated into the text.
            string ConsultaSQL = "SELECT NOMBRE, \r\n" +
                                 "        CONSULTA\r\n" +
                                 "   FROM OPT_CONSULTA WHERE ID_CONSULTA = :idDashboard";
            OracleCommand oraCommand = null;
            try
            {
                oraCommand = new OracleCommand(ConsultaSQL, oraConnection);
                oraCommand.Parameters.Add(new OracleParameter("idDashboard", idDashboard));
                OracleDataReader reader = oraCommand.ExecuteReader();

                if (reader.Read())
                {
                    if (reader.GetValue(0) != DBNull.Value)
                    {
                        // NULL columns become empty strings, so a row with no CONSULTA behaves
                        // like no dashboard.
                        NombreDashboard = reader.GetString(0);
                    }
                    else
                    {
                        NombreDashboard = string.Empty;
                    }

                    if (reader.GetValue(1) != DBNull.Value)
                    {
                        XML_Dashboard = reader.GetString(1);
                    }
                    else
                    {
                        XML_Dashboard = string.Empty;
                    }

                    // The master page's caption shows the name, and its tooltip the id, for
                    // example "Tablero de Control - Id: 12".
                    Label lblCaption = Master.FindControl("lblCaption") as Label;
                    lblCaption.Text = NombreDashboard;
                    lblCaption.ToolTip = "Tablero de Control - Id: " + idDashboard;
                }
                else
                {
                    NombreDashboard = string.Empty;
                    XML_Dashboard = string.Empty;
                }

                oraCommand.Dispose();
                oraCommand = null;

                // The reader is disposed after the command; neither is disposed if a non-Oracle
                // exception escapes.
                reader.Dispose();
                reader = null;
            }
            catch (OracleException er)
            {
                // The command is non-null here unless the constructor itself threw an
                // OracleException.
                oraCommand.Dispose();
                NombreDashboard = string.Empty;
                XML_Dashboard = string.Empty;
                ((main)Master).ErrorMessage = "Tablero de Control: Error en getDatosDashboard [" + er.Message + "]";
            }

            // Stored even after an error, so a stale XML from an earlier dashboard is replaced by
            // an empty one.
            Session["XML_Dashboard"] = XML_Dashboard;
        }

        public string base64Encode(string data)//encode with Base64 
        {
            try
            {
                // The array is replaced on the next line by GetBytes, whose length follows the
                // UTF-8 byte count rather than the character count.
                byte[] encData_byte = new byte[data.Length];
                encData_byte = System.Text.Encoding.UTF8.GetBytes(data);
                string encodedData = Convert.ToBase64String(encData_byte);
                return encodedData;
            }
            catch (Exception e)
            {
                throw new Exception("Error in base64Encode: " + e.Message);
            }
        }

        protected void Dash_DashboardLoading(object sender, DashboardLoadingWebEventArgs e)
        {
            if (Convert.ToString(Session["XML_Dashboard"]) != string.Empty)
            {
                // Encoding to Base64 and decoding back yields the UTF-8 bytes of the stored XML
                // string.
                byte[] data = System.Convert.FromBase64String(base64Encode(Session["XML_Dashboard"].ToString())); //Cuando se carga el Dashboard, Convertirlo de vuelta a xml
                using (var stream = new MemoryStream(data))
                {

                    // Loading into a Dashboard object parses the XML, and SaveToXDocument gives
                    // the control the document it expects; malformed XML throws here.
                    var dashboard = new Dashboard();
                    dashboard.LoadFromXml(stream);

                    e.DashboardXml = dashboard.SaveToXDocument();
                }
            }
        }
    }
}
