/*
 * Master page that checks the signed-in session, builds the shared menu of favorite queries,
 * dashboards and reports, and hosts a popup with a folder tree and a document tree read from
 * Oracle. Page_Load sends the browser back to the login page when no user name is in the session.
 * On the first request of each page it opens a per-request connection, caches folders and active
 * connection strings in the session, and parses the stored favorites string into three id lists.
 * Later requests and callbacks rebind both trees from the cached DataTables, while the click and
 * callback handlers write the chosen document id and type to the session and redirect to the
 * matching viewer page. Favorite toggles update the session lists and write the reserialized
 * string back to OPT_USUARIO.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Oracle.ManagedDataAccess.Client;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Data.OleDb;
using System.Data.Common;

namespace ORMWeb
{
    public partial class main : System.Web.UI.MasterPage
    {
        /// <summary>
        /// Created on the first non-postback load or by IsConnectionOpen, which receives it by ref
        /// so a new instance is kept here; Page_Unload disposes it, so it lives for one request
        /// only.
        /// </summary>
        OracleConnection oraConnection;
        /// <summary>
        /// Per-request copy of the "counter" session value; each request gets a new page instance,
        /// so it starts at 0 and CargaDocumentosDirectorio reloads it from the session before
        /// incrementing.
        /// </summary>
        int counter = 0;

        #region Constantes
        /// <summary>
        /// Unfiltered folder list for user types outside the restricted set tested in
        /// GetDirectorios; its three columns feed the folder tree's key and parent fields.
        /// </summary>
        private string kSelDirectorios = "SELECT ID_DIRECTORIO, NOMBRE, ID_DIR_PADRE FROM OPT_DIRECTORIO";
        /// <summary>
        /// Restricted folder list: the id set is the union of folder 0, the ids from the ORM_UTILS
        /// split of path strings of queries the user reaches through a role or owns, every folder
        /// when the user has the GLOBAL role, and folders of queries or layouts the user owns that
        /// pass ORM_UTILS.VALIDADIRCONSREC. :pUsuario appears several times and is compared in
        /// upper case.
        /// </summary>
        private string kSelDirectoriosByUsuario = @"SELECT ID_DIRECTORIO, NOMBRE, ID_DIR_PADRE 
                                                      FROM OPT_DIRECTORIO
                                                      WHERE ID_DIRECTORIO IN
                                                       (SELECT 0 FROM DUAL
                                                         UNION
                                                      select unique to_number(column_value)
                                                      from table(ORM_UTILS.split(ORM_UTILS.join( cursor(select unique ORM_UTILS.DIRPATHCOMAS(OPT_CONSULTA.ID_DIRECTORIO)
                                                           FROM OPT_ROLES_USUARIO, OPT_CONSULTAS_ROLE, OPT_CONSULTA 
                                                         WHERE (OPT_ROLES_USUARIO.ID_USUARIO = UPPER(:pUsuario)
                                                                 AND OPT_ROLES_USUARIO.ID_ROLE = OPT_CONSULTAS_ROLE.ID_ROLE
                                                                 AND OPT_CONSULTAS_ROLE.ID_CONSULTA = OPT_CONSULTA.ID_CONSULTA)
                                                            OR OPT_CONSULTA.ID_USUARIO = UPPER(:pUsuario)
                                                                            ), ',')))
                                                         UNION
                                                            SELECT  OPT_DIRECTORIO.ID_DIRECTORIO
                                                              FROM  OPT_DIRECTORIO
                                                            WHERE EXISTS (SELECT 1
                                                                            FROM OPT_ROLES_USUARIO
                                                                           WHERE OPT_ROLES_USUARIO.ID_USUARIO = UPPER(:pUsuario)
                                                                             AND OPT_ROLES_USUARIO.ID_ROLE = 'GLOBAL'
                                                                         )   
                                                         UNION
                                                           SELECT UNIQUE OPT_CONSULTA.ID_DIRECTORIO
                                                             FROM OPT_CONSULTA,
                                                                  OPT_LAYOUT, 
                                                                  OPT_DIRECTORIO
                                                            WHERE OPT_LAYOUT.ID_CONSULTA =  OPT_CONSULTA.ID_CONSULTA
                                                              AND (OPT_CONSULTA.ID_USUARIO = UPPER(:pUsuario) OR OPT_LAYOUT.ID_USUARIO = UPPER(:pUsuario))
                                                              AND ORM_UTILS.VALIDADIRCONSREC(OPT_CONSULTA.ID_DIRECTORIO, OPT_DIRECTORIO.ID_DIRECTORIO) = 1
                                                       )";
        /// <summary>
        /// Only rows with activa = 'S' are loaded; GetConexiones turns each one that has a password
        /// into a connection string.
        /// </summary>
        private string kSelConexiones = @"select * 
                                            from opt_conexion
                                           where activa = 'S' 
                                           order by nombre";
    
        #endregion

        #region Variables
        
        /// <summary>
        /// Connection strings keyed by id_conexion and by nombre; rebuilt by GetConexiones and
        /// published as Session["cnxsById"] and Session["cnxsByName"].
        /// </summary>
        Dictionary<string, string> cnxsById = new Dictionary<string, string>();
        Dictionary<string, string> cnxsByName = new Dictionary<string, string>();
        /// <summary>
        /// These three values serve both as session keys and as DataTable names for the cached
        /// folder, document and connection tables.
        /// </summary>
        private String kTblDirectorios = "OPT_DIRECTORIO";
        private String kTblDocumentos = "OPT_DOCUMENTOS";
        private String kTblConexiones = "OPT_CONEXION";
        /// <summary>
        /// Appended to the document filter when Session["tipoDoc"] is non-empty; {0} becomes the
        /// type letter Q, D or R.
        /// </summary>
        private string condTipoDoc = " AND TIPODOC = '{0}' ";
        /// <summary>
        /// The command running this does not set BindByName, so guardarListaFav adds :pFavoritas
        /// before :pUsuario to match their order in this text.
        /// </summary>
        private string kUpdUsuario = "UPDATE OPT_USUARIO SET FAVORITASWEB = :pFavoritas WHERE ID_USUARIO = :pUsuario";
        /// <summary>
        /// Lets content pages read and set the master page's error label text.
        /// </summary>
        public string ErrorMessage
        {
            get
            {
                return lblErrorMsg.Text;
            }
            set
            {
                lblErrorMsg.Text = value;
            }
        }

        /// <summary>
        /// IsConnectionOpen skips its probe query on an open connection only when this is "N"; the
        /// empty default keeps the probe.
        /// </summary>
        public string ParametroAutoRecoverSession = string.Empty;
        #endregion

        protected void Page_Load(object sender, EventArgs e)
        {

            Version strVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            String strAssembly = strVersion.Major.ToString() + "." + strVersion.Minor.ToString();
            this.Page.Title = "ORM Web versión " + strAssembly;
            

            // NombreUsuario marks a signed-in session; without it every request goes back to the
            // login page. When it is set, FavoritasWeb is read unconditionally, so sign-in must
            // store both.
            if (Session["NombreUsuario"] != null)
            {
                string favorites = Session["FavoritasWeb"].ToString();

                lblNombreUsuario.Text = Session["NombreUsuario"].ToString();
                lblAño.Text = DateTime.Now.Year.ToString();
                // Favorites are parsed and folders and connections loaded only on a non-postback
                // request; postbacks and callbacks reuse the session lists, which the favorite
                // handlers keep current.
                if (!Page.IsPostBack)
                {
                    oraConnection = new OracleConnection(Session["ConnectionString"].ToString());
                    GetDirectorios();
                    GetConexiones();

                    #region Controles para el manejo de Favoritos
                    // The string has the form "Q:12,15;D:3;R:": groups split on ';', type from ids
                    // on ':', ids on ','. That example gives consultasFav [12, 15], tablerosFav
                    // [3] and an empty reportesFav; a group without exactly one colon, or with
                    // another letter, is skipped.
                    string[] lstFav = favorites.Split(';');
                    List<string> consultasFav = new List<string>();
                    List<string> tablerosFav = new List<string>();
                    List<string> reportesFav = new List<string>();
                    foreach (string str in lstFav)
                    {
                        string[] lstDoc = str.Split(':');
                        if (lstDoc.Length == 2)
                        {
                            if (lstDoc[0] == "Q")
                            {
                                // Trimming outer commas and dropping empty pieces keeps "12,,15,"
                                // from producing empty ids.
                                string[] lstQ = lstDoc[1].Trim(',').Split(',');
                                foreach (string q in lstQ)
                                {
                                    if (q != string.Empty)
                                    {
                                        consultasFav.Add(q);
                                    }
                                }
                            }
                            else if (lstDoc[0] == "D")
                            {
                                string[] lstT = lstDoc[1].Trim(',').Split(',');
                                foreach (string t in lstT)
                                {
                                    if (t != string.Empty)
                                    {
                                        tablerosFav.Add(t);
                                    }
                                }
                            }
                            else if (lstDoc[0] == "R")
                            {
                                string[] lstR = lstDoc[1].Trim(',').Split(',');
                                foreach (string r in lstR)
                                {
                                    if (r != string.Empty)
                                    {
                                        reportesFav.Add(r);
                                    }
                                }
                            }
                        }
                    }
                    // Stored even when empty, so the menu, the favorite checks and getListaFav
                    // find a list for every type.
                    Session["consultasFav"] = consultasFav;
                    Session["tablerosFav"] = tablerosFav;
                    Session["reportesFav"] = reportesFav;
                }
                #endregion

                #region carga Listado menú Consultas, Tableros y Reportes
                // Runs on every request so the menu slots reflect toggles made on earlier
                // postbacks.
                if (Session["consultasFav"] != null)
                {
                    ajustaListaFavs("Consulta", Session["consultasFav"] as List<string>);
                }
                if (Session["tablerosFav"] != null)
                {
                    ajustaListaFavs("Tablero", Session["tablerosFav"] as List<string>);
                }
                if (Session["reportesFav"] != null)
                {
                    ajustaListaFavs("Reporte", Session["reportesFav"] as List<string>);
                }
                #endregion

                #region Controles para el manejo de Favoritos
                // Shows the star button only when a viewer id is set; the branches test query,
                // then dashboard, then report, so the first id whose favorites list exists decides
                // the color.
                if (Session["IdConsulta"] != null || Session["IdDashboard"] != null || Session["IdReporte"] != null)
                {
                    bool IsFavorite = false;
                    
                    if (Session["IdConsulta"] != null && Session["consultasFav"] != null)
                    {
                        string id = Session["IdConsulta"].ToString();
                        IsFavorite = (Session["consultasFav"] as List<string>).Contains(id);
                    }
                    else if (Session["IdDashboard"] != null && Session["tablerosFav"] != null)
                    {
                        string id = Session["IdDashboard"].ToString();
                        IsFavorite = (Session["tablerosFav"] as List<string>).Contains(id);
                    }
                    else if (Session["IdReporte"] != null && Session["reportesFav"] != null)
                    {
                        string id = Session["IdReporte"].ToString();
                        IsFavorite = (Session["reportesFav"] as List<string>).Contains(id);
                    }
                    btnFavorite.Visible = true;
                    if (IsFavorite)
                    {
                        // Highlight color for a favorite; white otherwise.
                        btnFavorite.ForeColor = System.Drawing.ColorTranslator.FromHtml("#18bc9c");
                    }
                    else
                    {
                        btnFavorite.ForeColor = System.Drawing.Color.White;
                    }
                }
                #endregion

                #region Carga arbol de directorios y de documentos
                // The folder tree is rebound from the session table on every request; if loading
                // failed the key stays null and the tree is left unbound.
                if (Session[kTblDirectorios] != null)
                {
                    trlDirectorio.KeyFieldName = "ID_DIRECTORIO";
                    trlDirectorio.ParentFieldName = "ID_DIR_PADRE";
                    trlDirectorio.DataSource = Session[kTblDirectorios];
                    trlDirectorio.DataBind();
                    trlDirectorio.ExpandAll();
                    // The first time through, the first root node becomes the selected folder and
                    // its documents are loaded, which also caches the document table bound just
                    // below.
                    if (Session["IdDirectorio"] == null)
                    {
                        if (trlDirectorio.Nodes.Count > 0)
                        {
                            Session["IdDirectorio"] = (trlDirectorio.Nodes[0].GetValue("ID_DIRECTORIO")).ToString();
                            CargaDocumentosDirectorio(Session["IdDirectorio"].ToString());
                        }
                    }
                }
                // Documents of the last folder loaded, kept in the session so callbacks can rebind
                // without querying again.
                if (Session[kTblDocumentos] != null)
                {
                    trlDocumentos.KeyFieldName = "ID";
                    trlDocumentos.ParentFieldName = "PARENTID";
                    trlDocumentos.DataSource = Session[kTblDocumentos];
                    trlDocumentos.DataBind();
                    trlDocumentos.ExpandAll();

                }
                #endregion
            }
            else
            {
                // Response.Redirect ends the request here, so no handler of the page runs for a
                // session without a user name.
                Response.Redirect("~/default.aspx");
            }

        }

        protected void Page_Unload(object sender, EventArgs e)
        {
            // The connection opened during this request is released when it ends.
            if (oraConnection != null)
            {
                oraConnection.Dispose();
            }
        }

        /// <summary>
        /// Fills up to 20 menu links named descripDoc plus a slot number, such as Consulta1 to
        /// Consulta20, and hides the leftover slots. With three favorites, slots 1 to 3 are shown
        /// and 4 to 20 hidden; a 21st favorite and later ones are ignored.
        /// </summary>
        private void ajustaListaFavs(string descripDoc, List<string> listaFav)
        {
            int INDICE = 1;

            foreach (string str in listaFav)
            {
                // INDICE grows only inside this branch, so after slot 20 the remaining ids are
                // skipped and the hiding loop below starts past 20 and does nothing.
                if (INDICE < 21)     // 20 Consultas, Tableros, Reportes
                {
                    Control c = this.FindControl(string.Format("{0}{1}", descripDoc, INDICE));
                    if (c != null)
                    {
                        c.Visible = true;
                        // The id goes into ToolTip because the lnkbtn click handlers read the
                        // document id back from there; if no name is found the slot is shown with
                        // its markup text and ToolTip unchanged.
                        string nomDoc = getNomDoc(str);
                        if (nomDoc != null && nomDoc != string.Empty)
                        {
                            (c as LinkButton).Text = nomDoc;
                            (c as LinkButton).ToolTip = str;
                        }
                    }
                    INDICE++;
                }
            }
            for (int i = INDICE; i <= 20; i++)
            {
                Control c = this.FindControl(string.Format("{0}{1}", descripDoc, i));
                if (c != null)
                {
                    c.Visible = false;
                }
            }
        }

        /// <summary>
        /// Ensures the given connection is open, creating it from Session["ConnectionString"] when
        /// null; because it is passed by ref the new instance replaces the caller's field. Returns
        /// true when it ends open and false on any caught failure.
        /// </summary>
        private bool IsConnectionOpen(ref OracleConnection oraConnection)
        {
            if (oraConnection == null)
            {
                oraConnection = new OracleConnection(Session["ConnectionString"].ToString());
            }
            if (oraConnection.State == System.Data.ConnectionState.Open)
            {
                // An open connection object may no longer reach the server, so unless disabled a
                // trivial query checks it first.
                if (ParametroAutoRecoverSession == "N")
                {
                    return true;
                }
                try
                {
                    // The result is discarded; the query only tests that the server answers.
                    string consulta = "SELECT TO_CHAR(SYSDATE, 'dd-mm-yyyy') FROM DUAL";
                    OracleCommand cmdSel = new OracleCommand(consulta, oraConnection);
                    object retObj = cmdSel.ExecuteScalar();
                    cmdSel.Dispose();
                    return true;
                }
                catch (OracleException exp)
                {
                    // Only Oracle errors 3113 and 3114 lead to a close and reopen; every other
                    // error returns false with the connection left as it was.
                    if (exp.Number == 3113 || exp.Number == 3114)
                    {
                        try
                        {
                            // Returns true only if the reopen leaves the state Open.
                            oraConnection.Close();
                            oraConnection.Open();
                            if (oraConnection.State == System.Data.ConnectionState.Open)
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
                    // Covers a new connection and one that was closed; open failures are reported
                    // through the return value instead of an exception.
                    oraConnection.Open();
                    if (oraConnection.State == System.Data.ConnectionState.Open)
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
        /// Loads the folder table once per session; a cached table is reused until the session is
        /// cleared. Nothing happens without loginUserName and TipoUsuario in the session.
        /// </summary>
        private void GetDirectorios()
        {
            if (Session["loginUserName"] != null && Session["TipoUsuario"] != null)
            {
                IsConnectionOpen(ref oraConnection);
                string consulta = string.Format(kSelDirectorios);
                bool porUsuario = false;
                // ParametroAnalystsAllowedToViewAll lets type 2 users see the full folder list;
                // types 3 and 4 always get the restricted query.
                if ((Session["TipoUsuario"].ToString() == "2" && !Convert.ToBoolean(Session["ParametroAnalystsAllowedToViewAll"])) || (Session["TipoUsuario"].ToString() == "3") || (Session["TipoUsuario"].ToString() == "4")) //Analystd=2, ReportViewer=3, Analysts=4
                {
                    consulta = kSelDirectoriosByUsuario;
                    porUsuario = true;
                }
                try
                {
                    DataTable dtOrmDir = Session[kTblDirectorios] as DataTable;
                    if (dtOrmDir == null)
                    {
                        OracleCommand cmdSel = new OracleCommand(consulta, oraConnection);
                        if (porUsuario)
                        {
                            // The restricted query uses :pUsuario several times; binding by name
                            // lets one parameter fill all of them.
                            cmdSel.BindByName = true;
                            cmdSel.Parameters.Add("pUsuario", Session["loginUserName"].ToString());
                        }
                        OracleDataReader rdrSel = cmdSel.ExecuteReader();
                        dtOrmDir = new DataTable(kTblDirectorios);
                        dtOrmDir.Load(rdrSel);
                        cmdSel.Dispose();
                        cmdSel = null;
                        rdrSel.Dispose();
                        rdrSel = null;
                        // Cached only on success; an OracleException leaves the key null, so the
                        // next non-postback request queries again. Other exception types are not
                        // caught here.
                        Session[kTblDirectorios] = dtOrmDir;
                    }
                }
                catch (OracleException)
                {
                    Session[kTblDirectorios] = null;
                }
            }


        }
        /// <summary>
        /// Loads active connections once per session and derives connection strings for rows with a
        /// password. Unlike GetDirectorios it needs no user, so every signed-in user gets the same
        /// table.
        /// </summary>
        private void GetConexiones()
        {
            IsConnectionOpen(ref oraConnection);
            try
            {
                DataTable dtTmp = Session[kTblConexiones] as DataTable;
                if (dtTmp == null)
                {
                    string consulta = string.Format(kSelConexiones);
                    OracleCommand cmdSel = new OracleCommand(consulta, oraConnection);
                    OracleDataReader rdrSel = cmdSel.ExecuteReader();
                    dtTmp = new DataTable(kTblConexiones);
                    dtTmp.Load(rdrSel);
                    cmdSel.Dispose();
                    cmdSel = null;
                    rdrSel.Dispose();
                    rdrSel = null;
                    string sPassWord = string.Empty;
                    string sCnx = string.Empty;
                    cnxsById = new Dictionary<string, string>();
                    cnxsByName = new Dictionary<string, string>();
                    foreach (DataRow r in dtTmp.Rows)
                    {

                        // Rows with a null or empty password stay in the table but are left out of
                        // both dictionaries.
                        if (r["password"] != null && r["password"] != System.DBNull.Value && r["password"].ToString() != string.Empty)
                        {
                            sPassWord = ORM.Clases.Utils.Decrypt(r["password"].ToString(), true);
                            // Each run of asterisks as long as the value returned by Utils.Decrypt
                            // is replaced by it, then paramsadic is appended after ';'. A
                            // four-character value replaces "****"; the ";;" collapse removes the
                            // doubled separator when the stored string already ends with ';'.
                            sCnx = ((string)r["conexion"].ToString()).Replace(new string('*', sPassWord.Length), sPassWord) + ";" + r["paramsadic"].ToString();
                            sCnx = sCnx.Replace(";;", ";");
                            // Dictionary.Add throws on a repeated id or name; that
                            // ArgumentException is not an OracleException, so it leaves this
                            // method and nothing is stored in the session.
                            cnxsById.Add(r["id_conexion"].ToString(), sCnx);
                            cnxsByName.Add(r["nombre"].ToString(), sCnx);
                        }
                    }
                    Session[kTblConexiones] = dtTmp;
                    Session["cnxsById"] = cnxsById;
                    Session["cnxsByName"] = cnxsByName;
                }
            }
            catch (OracleException)
            {
                Session[kTblConexiones] = null;
            }

        }

        /// <summary>
        /// Returns NOMBRE of the ListaDocsWeb row whose ID_CONSULTA equals docId, or an empty
        /// string when the table is missing, the id is empty, or there is not exactly one match.
        /// </summary>
        private string getNomDoc(string docId)
        {
            string nomDoc = string.Empty;
            if (Session["ListaDocsWeb"] != null && docId != null && docId != string.Empty)
            {
                DataTable dt = Session["ListaDocsWeb"] as DataTable;
                DataRow[] rows = dt.Select(string.Format("ID_CONSULTA = {0}", docId));
                if (rows.Length == 1)
                {
                    nomDoc = rows[0]["NOMBRE"].ToString();
                }
            }
            return nomDoc;
        }

        /// <summary>
        /// Raised from the client when a folder is clicked: records it as the selected folder and
        /// returns its path for display.
        /// </summary>
        protected void trlDirectorio_CustomDataCallback(object sender, DevExpress.Web.ASPxTreeList.TreeListCustomDataCallbackEventArgs e)
        {
            string id = e.Argument.ToString();
            Session["IdDirectorio"] = id;
            // Only the path is returned here; the document tree is refreshed by its own callback,
            // which reads the folder id stored above.
            e.Result = getRutaDirectorio(id);
        }

        /// <summary>
        /// Returns the folder path as a backslash-separated string built from the top-level folders
        /// whose parent is 0, for example "\Ventas\Mensual". A folder not reachable from one of them
        /// has an empty path. A database error returns an error message instead of a path.
        /// </summary>
        private string getRutaDirectorio(string pDirectorio)
        {
            string sql = @"select sys_connect_by_path(nombre, '\') ruta
                                   from opt_directorio
                                  where id_directorio = :pDirectorio
                                  start with id_dir_padre = 0
                                connect by prior id_directorio = id_dir_padre";
            String ruta = string.Empty;
            IsConnectionOpen(ref oraConnection);
            OracleCommand cmd = new OracleCommand(sql, oraConnection);
            cmd.CommandType = CommandType.Text;
            // A single parameter, so positional binding is enough here.
            cmd.Parameters.Add("pDirectorio", pDirectorio);
            try
            {
                // ExecuteScalar returns null when the id is not reachable from a top-level folder,
                // which gives an empty path.
                ruta = Convert.ToString(cmd.ExecuteScalar());
            }
            catch (OracleException)
            {
                ruta = "Error al generar la ruta de la carpeta.";
            }
            cmd.Dispose();
            cmd = null;
            return ruta;

        }

        /// <summary>
        /// Rebuilds the document tree for one folder and the current document type, caches it in
        /// the session, and sends a script that sets the popup's favorite button. The query unions
        /// two row kinds: documents from OPT_CONSULTA with PARENTID 0, and their layouts from
        /// OPT_LAYOUT with PARENTID set to the document id, so layouts appear as children.
        /// </summary>
        private void CargaDocumentosDirectorio(string Directorio)
        {
            string kSelDocs;
            string sCond = string.Empty;
            // Type 2 users take the unfiltered branch below when ANALYSTS_ALLOWED_TO_VIEW_ALL allows it.
            bool viewPublic = Convert.ToBoolean(Session["ParametroAnalystsAllowedToViewAll"]);
            bool filtraUsuario = false;

            // Clearing first leaves the tree empty if the query below throws.
            trlDocumentos.DataSource = null;
            trlDocumentos.RefreshVirtualTree();

            // With no type chosen yet the popup lists queries.
            if (Session["tipoDoc"] == null)
            {
                Session["tipoDoc"] = "Q";
            }
            if ((Session["TipoUsuario"].ToString() == "2" && !viewPublic) || (Session["TipoUsuario"].ToString() == "3") || (Session["TipoUsuario"].ToString() == "4")) //Analystd=2, ReportViewer=3, Analysts=4
            {
                // sCond is inserted twice in the SQL and uses :pUsuario twice, so these names
                // repeat and the command binds by name.
                sCond = " AND ID_DIRECTORIO = :pDirectorio AND (ORM_UTILS.CONSULTAAUTORIZADA(ID_CONSULTA, :pUsuario) = 1 OR ID_USUARIO = :pUsuario)";
                filtraUsuario = true;
            }
            else
            {
                sCond = " AND ID_DIRECTORIO = :pDirectorio";
            }
            if (Session["tipoDoc"].ToString() != string.Empty)
            {
                sCond += string.Format(condTipoDoc, Session["tipoDoc"].ToString());
            }
            // TIPO maps Q, D and R to 0, 1 and 2 and any other letter to 0; layout rows always get
            // 3. Layout rows take their document's filter through the IN subquery, and the outer
            // joins keep layouts with no pivot or page-settings row, leaving those ROWIDs null.
            kSelDocs = @"SELECT ID_CONSULTA ID,
                                        0 PARENTID,
                                        NOMBRE,
                                        DESCRIPCION,
                                        FECHA_REG FECHA,
                                        ID_USUARIO AUTOR,
                                        FECHA_MOD FECHA_MOD,
                                        ID_USUARIO_MOD AUTOR_MOD,
                                        'N' NUMLIN,
                                        NVL(PUBLICA, 'N') PUBLICA,
                                        NVL(PRODUCCION, 'N') PRODUCCION,
                                        NVL(MAX_SEGS_DIF, -1) MAX_SEGS_DIF,
                                        'N' VIEW_CHART,
                                        NVL(GUARDADO_AUTOMATICO, 'N') GUARDADO_AUTOMATICO,
                                        FILETYPE_GUARDADO,
                                        FILEPATH_GUARDADO,
                                        FILENAME_GUARDADO,
                                        DECODE(TIPODOC, 'Q', 0, 'D', 1, 'R', 2, 0) TIPO,
                                        ROWID IDREG,
                                        ROWID  IDPIVOT,
                                        ROWID  IDPAGESETTINGS
                                   FROM OPT_CONSULTA WHERE HABILWEB = 'S' " + sCond + @" UNION
                                  SELECT OPT_LAYOUT.ID_LAYOUT, 
                                         OPT_LAYOUT.ID_CONSULTA,
                                         OPT_LAYOUT.NOMBRE,
                                         OPT_LAYOUT.DESCRIPCION,
                                         OPT_LAYOUT.FECHA_REG,
                                         OPT_LAYOUT.ID_USUARIO,
                                         OPT_LAYOUT.FECHA_MOD,
                                         OPT_LAYOUT.ID_USUARIO_MOD,
                                         OPT_LAYOUT.NUMERA_LIN,
                                         'N' PUBLICA,
                                         'N' PRODUCCION,
                                         0 MAX_SEGS_DIF,
                                         OPT_PIVOT.VIEW_CHART,
                                         'N' GUARDADO_AUTOMATICO,
                                         NULL FILETYPE_GUARDADO,
                                         NULL FILEPATH_GUARDADO,
                                         NULL FILENAME_GUARDADO,
                                         3,  
                                         OPT_LAYOUT.ROWID,
                                         OPT_PIVOT.ROWID,
                                         OPT_PAGESETTINGS.ROWID 
                                    FROM OPT_LAYOUT, OPT_PIVOT, OPT_PAGESETTINGS
                                   WHERE OPT_LAYOUT.ID_CONSULTA IN (SELECT ID_CONSULTA
                                                                     FROM OPT_CONSULTA 
                                                                    WHERE HABILWEB = 'S' " + sCond + @")" +
                                     @"    AND OPT_LAYOUT.ID_CONSULTA = OPT_PIVOT.ID_CONSULTA(+)
                                     AND OPT_LAYOUT.ID_LAYOUT = OPT_PIVOT.ID_LAYOUT(+)
                                     AND OPT_LAYOUT.ID_CONSULTA = OPT_PAGESETTINGS.ID_CONSULTA(+)
                                     AND OPT_LAYOUT.ID_LAYOUT = OPT_PAGESETTINGS.ID_LAYOUT(+)";
            trlDocumentos.ClearNodes();
            IsConnectionOpen(ref oraConnection);
            OracleCommand cmdSel = new OracleCommand(kSelDocs, oraConnection);
            cmdSel.BindByName = true;
            // pDirectorio is always present; pUsuario is added only when the restricted condition
            // above uses it.
            cmdSel.Parameters.Add("pDirectorio", Directorio);
            if (filtraUsuario)
            {
                cmdSel.Parameters.Add("pUsuario", Session["loginUserName"].ToString());
            }
            OracleDataReader rdrSel = cmdSel.ExecuteReader();

            DataTable dt = new DataTable(kTblDocumentos);
            dt.Load(rdrSel);
            cmdSel.Dispose();
            cmdSel = null;
            rdrSel.Dispose();
            rdrSel = null;
            trlDocumentos.DataSource = dt;
            // This session copy is what Page_Load rebinds on later requests, so it is the same
            // table bound here.
            Session[kTblDocumentos] = dt;
            trlDocumentos.KeyFieldName = "ID";
            trlDocumentos.ParentFieldName = "PARENTID";

            trlDocumentos.DataSource = Session[kTblDocumentos];
            trlDocumentos.DataBind();
            trlDocumentos.ExpandAll();

            // The script updates the client's favorite button for the focused node; with no
            // focused node the id is empty and the result is false, because parsing never stores
            // empty ids.
            if (trlDocumentos.Nodes.Count > 0)
            {
                var focused = trlDocumentos.FocusedNode;
                string idDoc = string.Empty;
                if (focused != null)
                {
                    idDoc = focused["ID"].ToString();
                }
                bool isfav = getIsFavorite(idDoc);
                // The first call stores 0; each later call reads the stored value and adds 1,
                // giving 0, 1, 2 across calls.
                if (Session["counter"]!=null)
                {
                    counter = Convert.ToInt32(Session["counter"]);
                    counter++;
                }
                Session["counter"] = counter;
                // A fresh GUID key keeps ScriptManager from dropping the script as a duplicate
                // when it is registered more than once; the empty-tree branch uses a fixed key.
                ScriptManager.RegisterStartupScript(Page, Page.GetType(), Guid.NewGuid().ToString(), "refreshbtnDocFavorito2('" + (isfav ? "1" : "0") + "');", true);
            }
            else
            {
                ScriptManager.RegisterStartupScript(Page, Page.GetType(), "text", "refreshbtnDocFavorito2('0')", true);
            }
        }

        /// <summary>
        /// Server callback the client raises to reload the document list for the folder last stored
        /// by trlDirectorio_CustomDataCallback.
        /// </summary>
        protected void trlDocumentos_CustomCallback(object sender, DevExpress.Web.ASPxTreeList.TreeListCustomCallbackEventArgs e)
        {
            if (Session["IdDirectorio"] != null)
            {
                string idDir = Session["IdDirectorio"].ToString();
                CargaDocumentosDirectorio(idDir);
            }
        }

        /// <summary>
        /// Checks the id against the favorites list for Session["tipoDoc"]; false when the type is
        /// not Q, D or R or its list is missing. Session["tipoDoc"] must be set before this is
        /// called.
        /// </summary>
        private bool getIsFavorite(string IdDocumento)
        {
            bool isfav = false;
            if (Session["tipoDoc"].ToString() == "Q" && Session["consultasFav"] != null)
            {
                isfav = (Session["consultasFav"] as List<string>).Contains(IdDocumento);
            }
            else if (Session["tipoDoc"].ToString() == "D" && Session["tablerosFav"] != null)
            {
                isfav = (Session["tablerosFav"] as List<string>).Contains(IdDocumento);
            }
            else if (Session["tipoDoc"].ToString() == "R" && Session["reportesFav"] != null)
            {
                isfav = (Session["reportesFav"] as List<string>).Contains(IdDocumento);
            }
            return isfav;
        }

        /// <summary>
        /// Maps the clicked node to its document: a layout node (PARENTID not "0") resolves to its
        /// parent id, and an unknown key is used as given. The resolved id becomes the current
        /// document and the result is 1 or 0 for the favorite button.
        /// </summary>
        protected void trlDocumentos_CustomDataCallback(object sender, DevExpress.Web.ASPxTreeList.TreeListCustomDataCallbackEventArgs e)
        {
            string id = e.Argument;
            DevExpress.Web.ASPxTreeList.TreeListNode dtnFocused = trlDocumentos.FindNodeByKeyValue(id);
            if (dtnFocused != null)
            {
                if (dtnFocused["PARENTID"].ToString() == "0")
                {
                    id = dtnFocused["ID"].ToString();
                }
                else
                {
                    id = dtnFocused["PARENTID"].ToString();
                }
            }
            Session["IdDocumento"] = id;
            bool isfav = getIsFavorite(id);
            e.Result = isfav ? 1 : 0;

        }

        

        

        /// <summary>
        /// Opens the focused document in the viewer for the current type. The other viewer ids are
        /// cleared so Page_Load's favorite check, which tests IdConsulta first, looks at the right
        /// list.
        /// </summary>
        protected void btnAceptar_Click(object sender, EventArgs e)
        {
            pcDirectorioORM.ShowOnPageLoad = false;
            var focused = trlDocumentos.FocusedNode;
            if (focused != null)
            {
                if (focused["PARENTID"].ToString() == "0")
                {
                    // Layout nodes resolve to their parent document, the same rule the data
                    // callback and the favorite callback use.
                    Session["IdDocumento"] = focused["ID"].ToString();
                }
                else
                {
                    Session["IdDocumento"] = focused["PARENTID"].ToString();
                }
            }
            // Without a focused node the previously stored document is opened; with none stored,
            // only the popup is hidden.
            if (Session["IdDocumento"] != null)
            {
                if (Session["tipoDoc"].ToString() == "Q")
                {
                    Session["IdConsulta"] = Session["IdDocumento"];
                    Session["IdDashboard"] = null;
                    Session["IdReporte"] = null;
                    // These extra values are reset only for queries, before the query viewer loads
                    // the new one.
                    Session["Query"] = null;
                    Session["NombreConsulta"] = null;
                    Session["Table"] = null;
                    Response.Redirect("~/ConsultaORM.aspx");
                }
                else if (Session["tipoDoc"].ToString() == "D")
                {
                    Session["IdDashboard"] = Session["IdDocumento"];
                    Session["IdConsulta"] = null;
                    Session["IdReporte"] = null;
                    Response.Redirect("~/DashboardORM.aspx");
                }
                else if (Session["tipoDoc"].ToString() == "R")
                {
                    Session["IdReporte"] = Session["IdDocumento"];
                    Session["IdConsulta"] = null;
                    Session["IdDashboard"] = null;
                    Response.Redirect("~/ReportORM.aspx");
                }
                else
                {
                    Response.Redirect("~/inicioORM.aspx");
                }
            }
        }
        /// <summary>
        /// Empties and ends the session, then returns to the login page, so every cached table and
        /// favorites list is rebuilt at the next sign-in.
        /// </summary>
        protected void lnkCerrarSesion_Click(object sender, EventArgs e)
        {
            Session.Clear();
            Session.RemoveAll();
            Session.Abandon();
            Response.Redirect("~/default.aspx");
        }

        /// <summary>
        /// The type must be set before CargaDocumentosDirectorio, which filters on it and checks
        /// favorites with it; the last selected folder is re-selected in the tree before the popup
        /// opens.
        /// </summary>
        protected void ShowDirectorioConsultasORM(object sender, EventArgs e)
        {
            if (Session["IdDirectorio"] != null)
            {
                Session["tipoDoc"] = "Q";
                var node = trlDirectorio.FindNodeByKeyValue(Session["IdDirectorio"].ToString());
                if (node != null)
                {
                    node.Selected = true;
                    node.Focus();
                }
                CargaDocumentosDirectorio(Session["IdDirectorio"].ToString());
                pcDirectorioORM.ShowOnPageLoad = true;
            }
        }

        /// <summary>
        /// Same steps as the query handler, with type letter D.
        /// </summary>
        protected void ShowDirectorioTablerosORM(object sender, EventArgs e)
        {
            if (Session["IdDirectorio"] != null)
            {
                Session["tipoDoc"] = "D";
                var node = trlDirectorio.FindNodeByKeyValue(Session["IdDirectorio"].ToString());
                if (node != null)
                {
                    node.Selected = true;
                    node.Focus();
                }
                CargaDocumentosDirectorio(Session["IdDirectorio"].ToString());
                pcDirectorioORM.ShowOnPageLoad = true;
            }
        }

        /// <summary>
        /// Same steps as the query handler, with type letter R.
        /// </summary>
        protected void ShowDirectorioReportesORM(object sender, EventArgs e)
        {
            if (Session["IdDirectorio"] != null)
            {
                Session["tipoDoc"] = "R";
                var node = trlDirectorio.FindNodeByKeyValue(Session["IdDirectorio"].ToString());
                if (node != null)
                {
                    node.Selected = true;
                    node.Focus();
                }

                CargaDocumentosDirectorio(Session["IdDirectorio"].ToString());
                pcDirectorioORM.ShowOnPageLoad = true;
            }
        }

        /// <summary>
        /// The ToolTip holds the document id that ajustaListaFavs copied from the favorites list;
        /// the handler sets the same session keys as btnAceptar_Click does for type Q.
        /// </summary>
        protected void lnkbtnConsulta_Click(object sender, EventArgs e)
        {
            Session["IdConsulta"] = (sender as LinkButton).ToolTip;
            Session["IdDashboard"] = null;
            Session["IdReporte"] = null;
            Session["IdDocumento"] = Session["IdConsulta"];
            Session["tipoDoc"] = "Q";
            Session["Query"] = null;
            Session["NombreConsulta"] = null;
            Session["Table"] = null;
            Response.Redirect("~/ConsultaORM.aspx");
        }

        /// <summary>
        /// Same pattern for a dashboard favorite; Query, NombreConsulta and Table are not reset
        /// here.
        /// </summary>
        protected void lnkbtnTablero_Click(object sender, EventArgs e)
        {
            Session["IdConsulta"] =  null;
            Session["IdDashboard"] = (sender as LinkButton).ToolTip;
            Session["IdReporte"] = null;
            Session["IdDocumento"] = Session["IdDashboard"];
            Session["tipoDoc"] = "D";
            Response.Redirect("~/DashboardORM.aspx");
        }

        /// <summary>
        /// Same pattern for a report favorite, redirecting to the report viewer.
        /// </summary>
        protected void lnkbtnReporte_Click(object sender, EventArgs e)
        {
            Session["IdConsulta"] = null;
            Session["IdDashboard"] = null;
            Session["IdReporte"] = (sender as LinkButton).ToolTip;
            Session["IdDocumento"] = Session["IdReporte"];
            Session["tipoDoc"] = "R";
            Response.Redirect("~/ReportORM.aspx");
        }

        /// <summary>
        /// Writes the serialized favorites to OPT_USUARIO for the upper-cased login name and
        /// refreshes Session["FavoritasWeb"], so a later non-postback parse in Page_Load rebuilds
        /// the same lists.
        /// </summary>
        private void guardarListaFav()
        {
            IsConnectionOpen(ref oraConnection);
            string listFav = getListaFav();
            OracleCommand cmdSel = new OracleCommand(kUpdUsuario, oraConnection);
            cmdSel.Parameters.Add("pFavoritas", listFav);
            cmdSel.Parameters.Add("pUsuario", Session["loginUserName"].ToString().ToUpper());
            int isOk = cmdSel.ExecuteNonQuery();
            cmdSel.Dispose();
            Session["FavoritasWeb"] = listFav;
        }

        /// <summary>
        /// Toggles the current document in the list for Session["tipoDoc"] and saves all three
        /// lists. With consultasFav [12, 15], toggling 15 gives [12] and toggling 20 gives [12, 15,
        /// 20]; a new id goes to the end, so it is listed last in the menu.
        /// </summary>
        private void modificarListaFavs()
        {
            if (Session["IdDocumento"] != null)
            {
                List<string> favorites = new List<string>();
                string idDocumento = Session["IdDocumento"].ToString();
                if (Session["tipoDoc"].ToString() == "Q")
                {
                    if (Session["consultasFav"] != null)
                    {
                        favorites = Session["consultasFav"] as List<string>;
                        if (favorites.Contains(idDocumento))
                        {
                            favorites.Remove(idDocumento);
                        }
                        else
                        {
                            favorites.Add(idDocumento);
                        }
                        Session["consultasFav"] = favorites;
                    }
                }
                else if (Session["tipoDoc"].ToString() == "D")
                {
                    if (Session["tablerosFav"] != null)
                    {
                        favorites = Session["tablerosFav"] as List<string>;
                        if (favorites.Contains(idDocumento))
                        {
                            favorites.Remove(idDocumento);
                        }
                        else
                        {
                            favorites.Add(idDocumento);
                        }
                        Session["tablerosFav"] = favorites;
                    }
                }
                else if (Session["tipoDoc"].ToString() == "R")
                {
                    if (Session["reportesFav"] != null)
                    {
                        favorites = Session["reportesFav"] as List<string>;
                        if (favorites.Contains(idDocumento))
                        {
                            favorites.Remove(idDocumento);
                        }
                        else
                        {
                            favorites.Add(idDocumento);
                        }
                        Session["reportesFav"] = favorites;
                    }
                }
                guardarListaFav();
            }
        }

        protected void ASPxCallbackFavorite_Callback(object source, DevExpress.Web.CallbackEventArgs e)
        {
            // Parameter "0" keeps the document already stored in IdDocumento, such as the open
            // page's document. Any other value takes the node focused in the visible browser
            // popup; a focused layout stands for its document.
            if (e.Parameter != "0" && pcDirectorioORM.Visible)
            {
                var focused = trlDocumentos.FocusedNode;
                if (focused != null)
                {
                    if (focused["PARENTID"].ToString() == "0")
                    {
                        Session["IdDocumento"] = focused["ID"].ToString();
                    }
                    else
                    {
                        Session["IdDocumento"] = focused["PARENTID"].ToString();
                    }
                }
            }

            // Both paths end by toggling whatever IdDocumento now holds; with no focused node the
            // previously stored id is toggled.
            modificarListaFavs();
        }

        /// <summary>
        /// Serializes the three lists in the same "Q:...;D:...;R:..." shape that Page_Load parses.
        /// Lists [12, 15], [3] and [] give "Q:12,15;D:3;R:".
        /// </summary>
        private string getListaFav()
        {
            List<string> favoritos = new List<string>();
            string listFav = "Q:";
            favoritos = Session["consultasFav"] as List<string>;
            foreach (string str in favoritos)
            {
                listFav += str + ",";
            }
            // Each id is followed by a comma and trimming removes the last one; the leading "Q:"
            // keeps the trim from touching the start of the string.
            listFav = listFav.Trim(',');
            listFav += ";D:";
            favoritos = Session["tablerosFav"] as List<string>;
            foreach (string str in favoritos)
            {
                listFav += str + ",";
            }
            listFav = listFav.Trim(',');
            listFav += ";R:";
            favoritos = Session["reportesFav"] as List<string>;
            foreach (string str in favoritos)
            {
                listFav += str + ",";
            }
            listFav = listFav.Trim(',');
            return listFav;
        }
    }
    
}
