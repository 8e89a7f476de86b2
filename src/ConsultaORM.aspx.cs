/*
 * Runs a saved query chosen earlier in the session against a database picked per query, and shows
 * the result in a grid and a pivot grid that can be exported. On the first request,
 * VerificarSesion redirects away when there is no user or query id. GetInfoConsulta then reads the
 * query's name, SQL and connection id from OPT_CONSULTA, and CargaParametros loads its
 * OPT_PARAMETROS rows for editing in grvParams. When the user accepts the parameters, or a grid
 * callback arrives, GetTable resolves the connection string through getCadConexion, merges the
 * edited values and expands list parameters into numbered bind variables. It runs the SQL through
 * clsGeneralReader and keeps the first result table in Session["Table"], from which every later
 * callback and button rebinds grid and pivot. Errors reach the user either as a ShowPopup startup
 * script built from lblTitle and lblMessage, or through Session["ErrorMsg"], which the handlers
 * copy into the grid's empty-row text and then clear.
 */
namespace ORMWeb
{
    #region using

    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Collections;
    using System.Collections.Generic;
    using System.Web;
    using System.Web.Security;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.WebControls.WebParts;
    using System.Web.UI.HtmlControls;
    using System.Text;
    using System.Web.Configuration;
    using System.Data.Common;
    using System.Data.Odbc;
    using System.Text.RegularExpressions;

    using DevExpress.Web;
    using DevExpress.Web.ASPxPivotGrid;
    using DevExpress.Web.Data;
    using DevExpress.Web.ASPxTreeList;
    using DevExpress.XtraPivotGrid;
    using DevExpress.XtraPrinting;

    using DevExpress.Export;

    using Oracle.ManagedDataAccess.Client;

    using ORM.Clases;
    using GeneralReader;
    #endregion
    public partial class ConsultaORM : System.Web.UI.Page
    {
        #region Variables globales
        /// <summary>
        /// Set by GetInfoConsulta for the current request only; it is also copied to
        /// Session["NombreConsulta"], which the export handlers use for file names.
        /// </summary>
        private string NombreConsulta = string.Empty;
        /// <summary>
        /// Copied from the session only on the first request. When it equals "N", IsConnectionOpen
        /// accepts an already open connection without probing it; in callbacks it stays empty, so a
        /// probe is made.
        /// </summary>
        public string ParametroAutoRecoverSession = string.Empty;
        #endregion

        /// <summary>
        /// Typed access to the master page, used by GetInfoConsulta to reach its lblCaption label.
        /// </summary>
        public new main Master
        {
            get { return (main)base.Master; }
        }

        /// <summary>
        /// A new connection is created for each request, either in Page_Load or in the callback
        /// handlers, and disposed in Page_Unload. It reads the OPT_ metadata tables and is the one
        /// that gets validated; the user's query itself runs through oGeneralReader.
        /// </summary>
        private OracleConnection oraConnection;
        /// <summary>
        /// Session key of the DataTable of registered connections read by getCadConexion. It must
        /// have the columns ID_CONEXION, ACTIVA, CONEXION, PARAMSADIC, PROVEEDOR and PASSWORD.
        /// </summary>
        string kTblConexiones = "OPT_CONEXION";
        /// <summary>
        /// Messages returned by getCadConexion; its callers treat only an empty string as success.
        /// </summary>
        private const string rCadCnxNoAsociada = "No hay Cadena de Conexión Asociada";
        private const string rCadCnxNoTable = "No se encuentra cargada la tabla de conexiones";
        private const string rCadCnxInactiva = "La cadena de conexión asociada ESTA INACTIVA";
        private const string rCadCnxNoExiste = "La cadena de conexión asociada NO ESTA REGISTRADA";

        /// <summary>
        /// Replaced by a new instance on every GetTable run that reaches the query step.
        /// </summary>
        public clsGeneralReader oGeneralReader;

        /// <summary>
        /// Theme settings take effect only if set before the controls are created, which is why
        /// they are applied in PreInit.
        /// </summary>
        protected void Page_PreInit(object sender, EventArgs e)
        {
            ASPxWebControl.GlobalTheme = "MaterialCompact";
            ASPxWebControl.GlobalThemeBaseColor = "#18bc9c";
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!Page.IsPostBack)
            {
                VerificarSesion();

                // Metadata and parameters load only when an id is present and no query text is
                // cached yet, so a later first visit in the same session reuses the cached
                // Session["Query"].
                if (Session["IdConsulta"] != null && Session["Query"] == null)
                {
                    ASPxPivotCustomizationControl1.ASPxPivotGridID = "pivot";
                    pivot.Width = System.Web.UI.WebControls.Unit.Percentage(100);

                    // Both session values must be present here; calling ToString on a missing
                    // entry throws NullReferenceException.
                    this.ParametroAutoRecoverSession = Session["ParametroAutoRecoverSession"].ToString();
                    this.oraConnection = new OracleConnection(Session["ConnectionString"].ToString());
                    Session["ErrorMsg"] = string.Empty;

                    // GetInfoConsulta runs first and opens the connection through
                    // IsConnectionOpen; CargaParametros then reuses that open connection.
                    this.GetInfoConsulta(Session["IdConsulta"].ToString());
                    this.CargaParametros(Session["IdConsulta"].ToString());

                }

                if (Session["ConfigVisible"] == null)
                {
                    Session["ConfigVisible"] = false;
                }
            }

            // Callbacks skip the first-load branch, so the pivot needs its data source set again
            // from the session. Fields are retrieved only when the pivot has none, which keeps any
            // layout the user has arranged.
            if (Page.IsCallback && Session["Table"] != null)
            {
                pivot.DataSource = Session["Table"];

                if (pivot.Fields.Count == 0)
                {
                    pivot.RetrieveFields(PivotArea.FilterArea, true);
                }
            }
        }

        protected void Page_Unload(object sender, EventArgs e)
        {
            // La conexión que abrió esta petición se libera al terminarla.
            if (this.oraConnection != null)
            {
                this.oraConnection.Dispose();
            }
        }

        /// <summary>
        /// Response.Redirect with a single argument ends the request, so the second check and the
        /// rest of Page_Load do not run after the first redirect.
        /// </summary>
        private void VerificarSesion()
        {
            if (Session["NombreUsuario"] == null)
            {
                // Si no hay sesión de usuario se envía a portada
                Response.Redirect("~/default.aspx");
                return;
            }

            if (Session["IdConsulta"] == null)
            {
                // Si no hay idConsulta, en las variables de sesión, vuelve a la portada de consultas
                Response.Redirect("~/inicioORM.aspx");
            }
        }

        #region Methods

        /// <summary>
        /// Fills Session["TableParametros"] with the query's parameter rows in POSICION order. When
        /// at least one row exists it marks parameters for capture and opens grvParams for editing;
        /// on a failed connection or Oracle error it shows a popup and returns before the table is
        /// stored.
        /// </summary>
        protected void CargaParametros(string idConsulta)
        {
            if (idConsulta != string.Empty)
            {
                if (!IsConnectionOpen(ref this.oraConnection))
                {
                    this.lblTitle.Text = "Consulta: Error en CargaParametros";
                    this.lblMessage.Text = "No hay una conexión activa";
                    ClientScript.RegisterStartupScript(this.GetType(), "alert", "ShowPopup('" + this.lblTitle.Text + ": " + this.lblMessage.Text + "');", true);
                    return;
                }

                // Resets the flags first, so a query without parameters ends with
                // CapturarParametros set to "N".
                Session["Parametros"] = null; 
                Session["CapturarParametros"] = "N";

                OracleCommand command;
                DataTable myTableParams = new DataTable("tableParams");

                string sqlParams = "SELECT * FROM OPT_PARAMETROS WHERE ID_CONSULTA = :idConsulta ORDER BY POSICION";
                command = new OracleCommand(sqlParams, this.oraConnection);
                command.CommandType = CommandType.Text;
                command.Parameters.Add(new OracleParameter("idConsulta", idConsulta));

                try
                {

                    OracleDataReader myReader;

                    myReader = command.ExecuteReader();

                    if (myReader.HasRows)
                    {
                        myTableParams.Load(myReader);
                        // grvParams_BatchUpdate and GetTable look rows up with Rows.Find(POSICION
                        // value), so this key column, the second of OPT_PARAMETROS, is expected to
                        // hold POSICION. With no rows the table keeps no columns and no key.
                        myTableParams.PrimaryKey = new DataColumn[] { myTableParams.Columns[1] };
                    }

                    myReader.Close();
                    myReader.Dispose();
                    myReader = null;
                }
                catch (OracleException er)
                {
                    Session["Parametros"] = null; 
                    command.Dispose();
                    this.lblTitle.Text = "Consulta: Error en CargaParametros";
                    this.lblMessage.Text = er.Message;
                    ClientScript.RegisterStartupScript(this.GetType(), "alert", "ShowPopup('" + this.lblTitle.Text + ": " + this.lblMessage.Text + "');", true);
                    return;
                }
                command.Dispose();
                command = null;

                // Stored even when it is empty; GetTable runs the query only when this session
                // entry is not null.
                Session["TableParametros"] = myTableParams;

                if (myTableParams.Rows.Count > 0)
                {
                    Session["CapturarParametros"] = "S";
                    grvParams.DataBind();
                    // Rows enter edit mode with a single click, and editing starts on the first
                    // row so values can be typed at once.
                    grvParams.SettingsEditing.BatchEditSettings.StartEditAction = GridViewBatchStartEditAction.Click;
                    grvParams.StartEdit(0);
                }
            }
        }

        /// <summary>
        /// Binds grid and pivot from the cached result. Clearing the columns when there is no
        /// result stops columns from an earlier query remaining on screen.
        /// </summary>
        protected void grid_DataBinding(object sender, EventArgs e)
        {
            if (Session["Table"] != null)
            {
                grid.DataSource = Session["Table"];
                pivot.DataSource = Session["Table"];

                if (pivot.Fields.Count == 0)
                {
                    pivot.RetrieveFields(PivotArea.FilterArea, true);
                }
            }
            else
            {
                grid.Columns.Clear();
            }
        }

        /// <summary>
        /// Re-runs the query on a grid callback. The connection is created here because callbacks
        /// skip the first-load branch of Page_Load.
        /// </summary>
        protected void grid_CustomCallback(object sender, ASPxGridViewCustomCallbackEventArgs e)
        {

            Session["ErrorMsg"] = string.Empty;

            if (this.oraConnection == null)
            {
                this.oraConnection = new OracleConnection(Session["ConnectionString"].ToString());
            }

            this.GetTable(Session["IdConsulta"].ToString());

            // The cast assumes that every grid column is a GridViewDataColumn; any other column
            // type would throw InvalidCastException.
            foreach (var column in grid.Columns)
            {
                ((DevExpress.Web.GridViewDataColumn)column).SettingsHeaderFilter.Mode = GridHeaderFilterMode.CheckedList;
            }

            // A failure message from GetTable or IsConnectionOpen is shown as the grid's empty-row
            // text, then cleared so it does not show again.
            if (Session["ErrorMsg"] != null && Session["ErrorMsg"].ToString() != "")
            {
                grid.SettingsText.EmptyDataRow = Session["ErrorMsg"].ToString();
                Session["ErrorMsg"] = string.Empty;
            }

            if (Session["Table"] != null)
            {
                pivot.DataSource = Session["Table"];
            }
        }

        protected void params_CustomCallback(object sender, ASPxGridViewCustomCallbackEventArgs e)
        {
            // UpdateEdit sends pending batch edits to grvParams_BatchUpdate, which writes them
            // into the session table used as DataSource in grvParams_DataBinding.
            grvParams.UpdateEdit();
            DataTable myTable = grvParams.DataSource as DataTable;
            myTable.AcceptChanges();
            Session["TableParametros"] = myTable;
        }

        protected void grvParams_DataBinding(object sender, EventArgs e)
        {
            grvParams.DataSource = Session["TableParametros"];
        }

        /// <summary>
        /// Without a result the pivot fields are removed, so fields from an earlier query do not
        /// remain.
        /// </summary>
        protected void pivot_DataBinding(object sender, EventArgs e)
        {
            if (Session["Table"] == null)
            {
                pivot.Fields.Clear();
            }
        }


        /// <summary>
        /// Returns whether the connection can be used and tries to make it so. A closed connection
        /// is opened. An open one is trusted when ParametroAutoRecoverSession is "N"; otherwise it
        /// is probed with a trivial query. On failure the method shows a popup, stores
        /// Session["ErrorMsg"] and returns false. A null connection returns false without any
        /// message.
        /// </summary>
        private bool IsConnectionOpen(ref OracleConnection oraConnection)
        {
            if (oraConnection == null) return false;

            if (oraConnection.State == ConnectionState.Open)
            {
                if (ParametroAutoRecoverSession == "N")
                {
                    return true;
                }
                else
                {
                    try
                    {
                        // A cheap round trip whose only purpose is to prove the session is still
                        // alive; the returned value is discarded.
                        string sql = "SELECT TO_CHAR(SYSDATE, 'dd-mm-yyyy') FROM DUAL";
                        OracleCommand cmd = new OracleCommand(sql, oraConnection);
                        object obj = cmd.ExecuteScalar();
                        cmd.Dispose();
                        return true;
                    }
                    catch (OracleException er)
                    {
                        // ORA-03113 (end-of-file on communication channel) and ORA-03114 (not
                        // connected to ORACLE) mean the session was lost, so only these errors
                        // lead to closing and reopening the connection. Any other Oracle error is
                        // reported without a retry.
                        if (er.Number == 3113 || er.Number == 3114)
                        {
                            try
                            {
                                oraConnection.Close();
                                oraConnection.Open();

                                if (oraConnection.State == ConnectionState.Open)
                                    return true;
                                else
                                    return false;
                            }
                            catch (OracleException er1)
                            {
                                this.lblTitle.Text = "Consulta: Error al restablecer la conexión a Oracle";
                                this.lblMessage.Text = er1.Message;
                                ClientScript.RegisterStartupScript(this.GetType(), "alert", "ShowPopup('" + this.lblTitle.Text + ": " + this.lblMessage.Text + "');", true);
                                Session["ErrorMsg"] = "Consulta: Error al restablecer la conexión a Oracle [" + er1.Message + "]";
                                return false;
                            }

                        }
                        else
                        {
                            this.lblTitle.Text = "Consulta: Error al restablecer la conexión a Oracle";
                            this.lblMessage.Text = er.Message;
                            ClientScript.RegisterStartupScript(this.GetType(), "alert", "ShowPopup('" + this.lblTitle.Text + ": " + this.lblMessage.Text + "');", true);
                            Session["ErrorMsg"] = "Consulta: Error al restablecer la conexión a Oracle [" + er.Message + "]";
                            return false;
                        }
                    }
                    catch (Exception er)
                    {
                        this.lblTitle.Text = "Consulta: Error al intentar validar la conexión a Oracle";
                        this.lblMessage.Text = er.Message;
                        ClientScript.RegisterStartupScript(this.GetType(), "alert", "ShowPopup('" + this.lblTitle.Text + ": " + this.lblMessage.Text + "');", true);
                        Session["ErrorMsg"] = "Consulta: Error al intentar validar la conexión a Oracle [" + er.Message + "]";
                        return false;
                    }

                }

            }
            else
            {
                try
                {
                    oraConnection.Open();
                    if (oraConnection.State == ConnectionState.Open)
                        return true;
                    else
                        return false;
                }
                catch (OracleException er)
                {
                    this.lblTitle.Text = "Consulta: Error al intentar validar la conexión a Oracle";
                    this.lblMessage.Text = er.Message;
                    ClientScript.RegisterStartupScript(this.GetType(), "alert", "ShowPopup('" + this.lblTitle.Text + ": " + this.lblMessage.Text + "');", true);
                    Session["ErrorMsg"] = "Consulta: Error al intentar validar la conexión a Oracle [" + er.Message + "]";
                    return false;
                }
                catch (Exception er)
                {
                    this.lblTitle.Text = "Consulta: Error al intentar validar la conexión a Oracle";
                    this.lblMessage.Text = er.Message;
                    ClientScript.RegisterStartupScript(this.GetType(), "alert", "ShowPopup('" + this.lblTitle.Text + ": " + this.lblMessage.Text + "');", true);
                    Session["ErrorMsg"] = "Consulta: Error al intentar validar la conexión a Oracle [" + er.Message + "]";
                    return false;
                }
            }
        }

        /// <summary>
        /// Loads the name, SQL text and connection id of the query into Session["Query"],
        /// Session["NombreConsulta"] and Session["CnxId"], and shows the name in the master page
        /// caption. If the connection fails, no row is found or Oracle raises an error, it sets
        /// Session["Query"] to empty and shows a popup.
        /// </summary>
        private void GetInfoConsulta(string idConsulta)
        {

            if (idConsulta == string.Empty) return;

            string query = string.Empty;
            string CnxId = string.Empty;

            if (!IsConnectionOpen(ref this.oraConnection))
            {
                query = string.Empty;
                Session["Query"] = query;

                this.lblTitle.Text = "Error al intentar obtener la información la Consulta";
                this.lblMessage.Text = "No es posible ejecutar la consulta al no tener una conexión activa";
                ClientScript.RegisterStartupScript(this.GetType(), "alert", "ShowPopup('" + this.lblTitle.Text + ": " + this.lblMessage.Text + "');", true);

                return;
            }

            string sql = @"SELECT NOMBRE, 
                                        CONSULTA,
                                        CNXID
                                   FROM OPT_CONSULTA WHERE ID_CONSULTA = :idConsulta";

            OracleCommand command = null;

            try
            {

                command = new OracleCommand(sql, this.oraConnection);
                command.CommandType = CommandType.Text;
                command.Parameters.Add(new OracleParameter("idConsulta", idConsulta));

                OracleDataReader myReader;

                myReader = command.ExecuteReader();

                // Only the first row is read; ID_CONSULTA is expected to identify a single query.
                if (myReader.Read())
                {
                    if (myReader.GetValue(0) != DBNull.Value)
                    {
                        NombreConsulta = (string)myReader.GetString(0);
                    }
                    else
                        NombreConsulta = string.Empty;

                    if (myReader.GetValue(1) != DBNull.Value)
                    {
                        query = (string)myReader.GetString(1);
                    }
                    else
                        query = string.Empty;

                    // A null CNXID becomes "-1", which GetTable reads as "run on the session's own
                    // Oracle connection".
                    if (myReader.GetValue(2) != DBNull.Value)
                    {
                        CnxId = myReader.GetValue(2).ToString();
                    }
                    else
                        CnxId = "-1";

                    Session["Query"] = query;
                    Session["NombreConsulta"] = NombreConsulta;
                    Session["CnxId"] = CnxId;

                    Label lblCaption = Master.FindControl("lblCaption") as Label;
                    lblCaption.Text = NombreConsulta;
                    lblCaption.ToolTip = "Consulta - Id: " + idConsulta;

                }
                else
                {
                    this.NombreConsulta = string.Empty;
                    query = string.Empty;
                    Session["Query"] = query;

                    this.lblTitle.Text = "Error al intentar obtener la información de la Consulta";
                    this.lblMessage.Text = "No se encuentra información de la consulta en la tabla OPT_CONSULTA";
                    ClientScript.RegisterStartupScript(this.GetType(), "alert", "ShowPopup('" + this.lblTitle.Text + ": " + this.lblMessage.Text + "');", true);

                }

                command.Dispose(); command = null;
                myReader.Dispose(); myReader = null;

            }
            catch (OracleException er)
            {
                command.Dispose();
                this.NombreConsulta = string.Empty;
                query = string.Empty;
                Session["Query"] = query;

                this.lblTitle.Text = "Consulta: Error en GetInfoConsulta";
                this.lblMessage.Text = er.Message;
                ClientScript.RegisterStartupScript(this.GetType(), "alert", "ShowPopup('" + this.lblTitle.Text + ": " + this.lblMessage.Text + "');", true);
            }
        }

        /// <summary>
        /// Resolves a connection id to its connection string, provider name and stored password
        /// from the session table named by kTblConexiones. It returns an empty string on success
        /// and one of the rCadCnx messages otherwise, and its callers test that return value.
        /// </summary>
        private string getCadConexion(string CnxId, ref string CadCnx, ref string Proveedor, ref string Password)
        {

            CadCnx = string.Empty;
            Proveedor = string.Empty;

            if (CnxId == string.Empty)
            {
                return rCadCnxNoAsociada;
            }

            DataTable tableCnx = Session[this.kTblConexiones] as DataTable;

            if (tableCnx == null)
            {
                return rCadCnxNoTable;
            }

            // Exactly one matching row is required; no match, or several matches, returns
            // rCadCnxNoExiste.
            DataRow[] rows = tableCnx.Select("[ID_CONEXION] = " + CnxId);

            if (rows.Length == 1)
            {
                // Only the value "N" marks a connection as inactive; any other ACTIVA value counts
                // as active.
                if (rows[0]["ACTIVA"].ToString() == "N")
                {
                    return rCadCnxInactiva;
                }
                else
                {
                    // Joins the base string and the extra parameters. For example, "Data
                    // Source=X;" plus "Pooling=false" gives "Data Source=X;;Pooling=false", which
                    // becomes "Data Source=X;Pooling=false". An empty PARAMSADIC leaves a trailing
                    // ";".
                    CadCnx = (rows[0]["CONEXION"].ToString() + ";" + rows[0]["PARAMSADIC"].ToString()).Replace(";;", ";");
                    Proveedor = rows[0]["PROVEEDOR"].ToString();
                    Password = rows[0]["PASSWORD"].ToString();
                    return string.Empty;
                }
            }

            return rCadCnxNoExiste;
        }

        /// <summary>
        /// Runs the cached query and stores its first result table in Session["Table"], binding
        /// grid and pivot to it. Failures go only to Session["ErrorMsg"], for the calling handler
        /// to show. It expects GetInfoConsulta and CargaParametros to have filled the session
        /// first.
        /// </summary>
        protected void GetTable(string idConsulta)
        {
            if (idConsulta == string.Empty || Session["Query"] == null) return;

            // Cleared first so that a failed run leaves no old result; grid_DataBinding then
            // clears the columns.
            Session["Table"] = null;

            string query = string.Empty;

            if (!IsConnectionOpen(ref this.oraConnection))
            {
                // Sets the cached query to empty, so later calls in this session skip the query
                // step until the text is loaded again.
                Session["Query"] = query;
                return;
            }


            DataTable dataTable = new DataTable();

            query = Session["Query"].ToString();

            if (query != string.Empty)
            {

                string CnxId = "-1";
                
                if (Session["CnxId"] != null)
                    CnxId = Session["CnxId"].ToString();

                string proveedor = string.Empty;
                string CadCnx = string.Empty;
                string password = string.Empty;

                if (CnxId != "-1")
                {
                    string msgErr = getCadConexion(CnxId, ref CadCnx, ref proveedor, ref password);

                    if (msgErr != string.Empty)
                    {
                        Session["ErrorMsg"] = "Consulta: Error en getCadConexion [" + msgErr + "]";
                        return;
                    }

                    // Removes the XpoProvider entry for the three known providers before the
                    // string reaches ConnectTo. For any other provider name the string is left
                    // unchanged.
                    switch (proveedor)
                    {
                        case "Oracle":
                            CadCnx = CadCnx.Replace("XpoProvider=ODPManaged;", "");
                            break;
                        case "SQL Server":
                            CadCnx = CadCnx.Replace("XpoProvider=MSSqlServer;", "");
                            break;
                        case "PostgreSQL":
                            CadCnx = CadCnx.Replace("XpoProvider=Postgres;", "");
                            break;
                    }

                    password = ORM.Clases.Utils.Decrypt(password, true);

                    // The stored connection string masks the password with a run of asterisks of
                    // the same length, for example "***" for a three-character password. That run
                    // is replaced with the decrypted value; a mask of another length is left
                    // untouched.
                    CadCnx = CadCnx.Replace(new String('*', password.Length), password);
                }
                else
                {
                    // With no connection id, the query runs as Oracle on the same connection
                    // string as the metadata tables.
                    proveedor = "Oracle";
                    CadCnx = Session["ConnectionString"].ToString();
                }

                try
                {
                    this.oGeneralReader = new clsGeneralReader();
                    string msg = string.Empty;

                    bool ConnectionsOk = this.oGeneralReader.ConnectTo(CadCnx, proveedor, ref msg);

                    if (ConnectionsOk)
                    {

                        // CargaParametros always stores this table, even when it is empty. If it
                        // is missing, nothing runs and no error is recorded.
                        if (Session["TableParametros"] != null)
                        {
                            System.Data.DataTable parametros = (System.Data.DataTable)(Session["TableParametros"]);

                            // Copies VALOR from grid row i into the session row with the same
                            // POSICION, so the grid must show one row for each parameter row.
                            for (int i = 0; i < parametros.Rows.Count; i++)
                            {
                                DataRow row = this.grvParams.GetDataRow(i);
                                int columnValue = (int)(row["POSICION"]);

                                System.Data.DataRow foundRow;
                                foundRow = parametros.Rows.Find(columnValue);
                                foundRow["VALOR"] = row["VALOR"];
                            }

                            parametros.AcceptChanges();
                            Session["TableParametros"] = parametros;

                            ArrayList al = new ArrayList();

                            foreach (DataRow row in parametros.Rows)
                            {
                                if (row["NOMBRE"] != null)
                                {
                                    // List-type and substitution parameters cannot bind as a
                                    // single value, so each item becomes its own bind variable.
                                    if (row["TIPO"].ToString().Contains("MultiSelect") || row["VARSUSTITUCION"].ToString().ToUpper() == "S")
                                    {
                                        // The \b stops ":ID" from matching inside ":ID_X", because
                                        // "_" is a word character.
                                        string paramName = string.Format(@":{0}\b", row["NOMBRE"].ToString());
                                        string paramValue = row["VALOR"].ToString();

                                        // Cada elemento de la lista ('A','B' o A, B) se liga como parámetro propio
                                        // (:NOMBRE_0, :NOMBRE_1, ...): el texto del usuario no entra en la consulta.
                                        List<string> marcadores = new List<string>();
                                        // For the value "'A','O''B', C" the matches give A, O'B
                                        // and C, bound as NOMBRE_0, NOMBRE_1 and NOMBRE_2. An
                                        // empty value gives no items, so the placeholder is
                                        // replaced by an empty string.
                                        foreach (Match item in Regex.Matches(paramValue, @"'((?:[^']|'')*)'|[^,\s][^,]*"))
                                        {
                                            RecordParameter rItem = new RecordParameter();
                                            rItem.Nombre = row["NOMBRE"].ToString() + "_" + marcadores.Count;
                                            rItem.Valor = item.Groups[1].Success ? item.Groups[1].Value.Replace("''", "'") : item.Value.Trim();
                                            al.Add(rItem);
                                            marcadores.Add(":" + rItem.Nombre);
                                        }

                                        Regex regex = new Regex(paramName, RegexOptions.IgnoreCase);
                                        // Every case-insensitive occurrence of the placeholder
                                        // becomes the comma-separated list of new bind names.
                                        query = regex.Replace(query, string.Join(", ", marcadores));

                                    }
                                }

                                // Every row, expanded or not, is also added as a full parameter
                                // record. The positional indexes 2 to 15 rely on the column order
                                // of OPT_PARAMETROS, as labelled in the trailing comments.
                                RecordParameter rParams = new RecordParameter();
                                rParams.Nombre = row[2].ToString(); //NOMBRE
                                rParams.Tipo = row[3].ToString(); //TIPO
                                rParams.Valor = row[4] == DBNull.Value ? string.Empty : row[4].ToString(); //VALOR
                                rParams.Descripcion = row[5] == DBNull.Value ? string.Empty : row[5].ToString(); //DESCRIPCION
                                rParams.Enabled = true;
                                rParams.Titulo = row[6] == DBNull.Value ? string.Empty : row[6].ToString(); //TITULO
                                rParams.MensajeError = row[7] == DBNull.Value ? string.Empty : row[7].ToString(); //MSGERROR
                                rParams.TipoMascara = row[8] == DBNull.Value ? string.Empty : row[8].ToString(); //TIPOMASCARA
                                rParams.Mascara = row[9] == DBNull.Value ? string.Empty : row[9].ToString(); ; //MASCARA
                                rParams.MarcadorPos = row[10] == DBNull.Value ? string.Empty : row[10].ToString(); //MARCADOR
                                rParams.MascOpciones = row[11] == DBNull.Value ? "NSSSN" : row[11].ToString(); //MASCOPCIONES
                                rParams.QueryLista = row[12] == DBNull.Value ? 0 : Convert.ToInt32(row[12]); //QUERYLISTA
                                rParams.ItemsLista = row[13] == DBNull.Value ? string.Empty : row[13].ToString(); //ITEMSLISTA
                                rParams.VarSustitucion = row[14] == DBNull.Value ? "N" : row[14].ToString(); //VARSUSTITUCION
                                rParams.Obligatorio = row[15] == DBNull.Value ? "N" : row[15].ToString(); //OBLIGATORIO
                                al.Add(rParams);

                            }



                            this.oGeneralReader.ArrayParameters.AddRange(al);
                            this.oGeneralReader.tableParametros = parametros;

                            this.oGeneralReader.ExecuteQuery(query);
                            DataSet ds = this.oGeneralReader.Dataset;

                            // Only the first table of the returned DataSet is kept.
                            Session["Table"] = ds.Tables[0];
                            this.grid.DataSource = Session["Table"];
                            this.grid.DataBind();

                            this.pivot.DataSource = Session["Table"];
                            // RetrieveFields rebuilds the pivot fields in the filter area for each
                            // new result, replacing the previous layout.
                            this.pivot.RetrieveFields(PivotArea.FilterArea, true);
                            this.pivot.DataBind();
                        }

                        

                    }
                    else
                    {
                        // ConnectTo returned false; its message is passed on unchanged.
                        Session["ErrorMsg"] = msg;
                    }
                }
                catch (System.Exception er)
                {
                    Session["ErrorMsg"] = "Consulta: Error en GetTable [" + er.Message + "]";
                }
            }
        }


        #endregion

        /// <summary>
        /// Handles the grid toolbar. EjecutarConsulta only opens the parameter popup, and
        /// btnAceptar_Click then runs the query. Each export is named after the query name followed
        /// by the local time formatted as _yyyyMMdd_HHmm.
        /// </summary>
        protected void grid_ToolbarItemClick(object source, ASPxGridToolbarItemClickEventArgs e)
        {
            ASPxGridView grid = (ASPxGridView)source;

            switch (e.Item.Name)
            {
                case "EjecutarConsulta": 
                    pcParamsConsulta.ShowOnPageLoad = true;
                    break; 
                // WYSIWYG exports keep the grid's visual layout, grouping included, as shown.
                case "ExportToXLSX":
                    grid.ExportXlsxToResponse(
                        $"{Session["NombreConsulta"]}_{DateTime.Now.ToString("yyyyMMdd_HHmm")}",
                        new XlsxExportOptionsEx
                        {
                            ExportType = DevExpress.Export.ExportType.WYSIWYG
                        }
                    );
                    break;
                case "ExportToXLS":
                    grid.ExportXlsToResponse(
                        $"{Session["NombreConsulta"]}_{DateTime.Now.ToString("yyyyMMdd_HHmm")}",
                        new XlsExportOptionsEx
                        {
                            ExportType = DevExpress.Export.ExportType.WYSIWYG
                        }
                    );
                    break;
                // Uses a semicolon separator, which suits locales whose decimal separator is a
                // comma.
                case "ExportToCSV":
                    grid.ExportCsvToResponse(
                        $"{Session["NombreConsulta"]}_{DateTime.Now.ToString("yyyyMMdd_HHmm")}",
                        new CsvExportOptionsEx
                        {
                            ExportType = DevExpress.Export.ExportType.WYSIWYG,
                            Separator = ";"

                        }
                    );
                    break;
                case "ExportToPDF":
                    grid.ExportPdfToResponse(
                        $"{Session["NombreConsulta"]}_{DateTime.Now.ToString("yyyyMMdd_HHmm")}",
                         new PdfExportOptions()
                    );
                    break;
                case "ExportToDOCX":
                    grid.ExportDocxToResponse(
                        $"{Session["NombreConsulta"]}_{DateTime.Now.ToString("yyyyMMdd_HHmm")}",
                       new DocxExportOptions()
                    );
                    break;
                case "ExportToRTF":
                    grid.ExportRtfToResponse(
                        $"{Session["NombreConsulta"]}_{DateTime.Now.ToString("yyyyMMdd_HHmm")}",
                        new RtfExportOptions()
                    );
                    break;
                // The Custom* items use DataAware export, which writes data with its types and
                // lets the spreadsheet handle grouping and filtering.
                case "CustomExportToXLS":
                    grid.ExportXlsToResponse(
                        $"{Session["NombreConsulta"]}_{DateTime.Now.ToString("yyyyMMdd_HHmm")}",
                        new XlsExportOptionsEx
                        {
                            ExportType = DevExpress.Export.ExportType.DataAware
                        }
                    );
                    break;
                case "CustomExportToXLSX":
                    grid.ExportXlsxToResponse(
                        $"{Session["NombreConsulta"]}_{DateTime.Now.ToString("yyyyMMdd_HHmm")}",
                        new XlsxExportOptionsEx
                        {
                            ExportType = DevExpress.Export.ExportType.DataAware
                        }
                    );
                    break;
            }
        }

        /// <summary>
        /// Closes the popup and commits pending parameter edits through grvParams_BatchUpdate
        /// before GetTable reads the values, then runs the query and shows any error in the grid.
        /// </summary>
        protected void btnAceptar_Click(object sender, EventArgs e)
        {
            Session["ErrorMsg"] = string.Empty;
            pcParamsConsulta.ShowOnPageLoad = false;

            grvParams.UpdateEdit();
            
            if (this.oraConnection == null)
            {
                this.oraConnection = new OracleConnection(Session["ConnectionString"].ToString());
            }

            this.GetTable(Session["IdConsulta"].ToString());

            foreach (var column in grid.Columns)
            {
                ((DevExpress.Web.GridViewDataColumn)column).SettingsHeaderFilter.Mode = GridHeaderFilterMode.CheckedList;
            }

            if (Session["ErrorMsg"] != null && Session["ErrorMsg"].ToString() != "")
            {
                grid.SettingsText.EmptyDataRow = Session["ErrorMsg"].ToString();
                Session["ErrorMsg"] = string.Empty;
            }
        }

        /// <summary>
        /// Writes each edited VALOR into the session parameter table, finding each row by its
        /// original POSICION. Setting Handled stops the grid from trying to update its data source
        /// itself, and CancelEdit takes the grid out of edit mode.
        /// </summary>
        protected void grvParams_BatchUpdate(object sender, ASPxDataBatchUpdateEventArgs e)
        {
            DataTable parametros = (DataTable)Session["TableParametros"];

            foreach (ASPxDataUpdateValues gridValues in e.UpdateValues)
            {
                int columnValue = (int)(gridValues.OldValues["POSICION"]);
                System.Data.DataRow myRow;
                myRow = parametros.Rows.Find(columnValue);
                myRow["VALOR"] = gridValues.NewValues["VALOR"];
            }

            parametros.AcceptChanges();
            grvParams.CancelEdit();
            Session["TableParametros"] = parametros;
            e.Handled = true;
        }

        /// <summary>
        /// On a postback the pivot has no data until it is bound again from the session, so this
        /// happens before the export. The file is always named PivotGrid.
        /// </summary>
        protected void buttonSaveAs_Click(object sender, EventArgs e)
        {

            if (Session["Table"] != null)
            {
                pivot.DataSource = Session["Table"];

                if (pivot.Fields.Count == 0)
                {
                    pivot.RetrieveFields(PivotArea.FilterArea, true);
                }
            }

            XlsxExportOptionsEx myPivotExportOptions = new XlsxExportOptionsEx();
            myPivotExportOptions.ExportType = DevExpress.Export.ExportType.WYSIWYG;
            ASPxPivotGridExporter1.ExportXlsxToResponse("PivotGrid", myPivotExportOptions);
        }

        /// <summary>
        /// Rebinds the pivot from the cached result, adding fields only when it has none.
        /// </summary>
        protected void buttonRefreshPivot_Click(object sender, EventArgs e)
        {

            if (Session["Table"] != null)
            {
                pivot.DataSource = Session["Table"];

                if (pivot.Fields.Count == 0)
                {
                    pivot.RetrieveFields(PivotArea.FilterArea, true);
                }
            }

        }

        /// <summary>
        /// Switches the pivot configuration column on or off, giving the pivot 65% or 100% of the
        /// width, and remembers the choice in Session["ConfigVisible"]. The pivot is then rebound,
        /// because the postback leaves it without data.
        /// </summary>
        protected void buttonShowHideConfigPivot_Click(object sender, EventArgs e)
        {
            if (Convert.ToBoolean(Session["ConfigVisible"]))
            {
                //Se oculta el panel de configuración de la tabla pivote
                colConfig.Visible = false;
                colPivot.Width = "100%";
                Session["ConfigVisible"] = false;
            }
            else
            {
                colConfig.Visible = true;
                colPivot.Width = "65%";
                Session["ConfigVisible"] = true;
            }

            if (Session["Table"] != null)
            {
                pivot.DataSource = Session["Table"];

                if (pivot.Fields.Count == 0)
                {
                    pivot.RetrieveFields(PivotArea.FilterArea, true);
                }
            }
        }
    }
}
