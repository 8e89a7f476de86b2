/*
 * Authenticates a user against an Oracle-backed application and prepares the ASP.NET session that
 * later pages read. There are two entry paths: a portal link that carries an encrypted authCnxId
 * token, handled in Page_Load, and the login form, handled by btnLogin_Click through
 * ValidateUserLogin. LoadAppSettings must run first on either path, because every later step reads
 * its settings from Session rather than from configuration. Once credentials pass, one page-owned
 * OracleConnection serves the user lookup, the web-enabled document list and every
 * OPT_CONFIGURATION read, and Page_Unload disposes it. A successful login ends with connection
 * strings, user data and parameters written to Session, followed by a redirect.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;
using System.Globalization;
using System.Reflection;

using Oracle.ManagedDataAccess.Client;

using Toolkit.Net;
using System.Net;
using System.DirectoryServices.Protocols;
using DevExpress.Web;
using System.Web.UI.HtmlControls;


namespace ORMWeb
{
    public class _default : System.Web.UI.Page
    {
        /// <summary>
        /// Outcome of a login attempt. Canceled is only the starting value: every branch of
        /// ValidateUserLogin ends by assigning Ok or Failed, so that method never returns Canceled.
        /// </summary>
        private enum LoginResult
        {
            Ok,
            Failed,
            Canceled
        }

        /// <summary>
        /// Server controls bound from the page markup. lblTitle and lblMessage are filled just
        /// before the page registers the ShowPopup client call after a failed or incomplete login.
        /// </summary>
        protected System.Web.UI.WebControls.Label lblTitle;
        protected System.Web.UI.WebControls.Label lblMessage;
        protected System.Web.UI.WebControls.Label lblVersion;
        protected System.Web.UI.WebControls.TextBox txtUsuario;
        protected System.Web.UI.WebControls.TextBox txtClave;
        protected System.Web.UI.HtmlControls.HtmlButton btnLogin;
        /// <summary>
        /// Shows the current year from the server clock and is refreshed on every request in
        /// Page_Load.
        /// </summary>
        protected System.Web.UI.WebControls.Label lblAño;

        /// <summary>
        /// Key material for ORM.Clases.Utils encryption. Page_Load pushes it into Utils with
        /// setOptimaKEY, and btnLogin_Click reads it back from Utils._OptimaKEY. Password
        /// decryption appends the upper-cased account name to it, so each account is decrypted with
        /// its own key.
        /// </summary>
        private string OptimaKEY = "<ENCRYPTION_KEY>";
        /// <summary>
        /// {0} is the data source, {1} the user and {2} the password. Pooling=False means every
        /// OracleConnection built from this template opens and closes its own physical session.
        /// </summary>
        private string appConnStringTemplate = "Data Source={0};User Id={1};Password={2}; Pooling=False;";
        /// <summary>
        /// A single connection shared by getDatosUsuario, getDatosDocumentos, getTipoDocumento,
        /// IdentifySession and every getParametro method. It stays null until a trial connection
        /// through clsOracleReader succeeds, and Page_Unload disposes it when the request ends.
        /// </summary>
        private OracleConnection oraConnection;
        /// <summary>
        /// The encrypted password read from OPT_USUARIO.PASSWORD. It is compared with the typed
        /// password only when ORMAuthenticationType is 2.
        /// </summary>
        public string UsuarioPasswd = string.Empty;
        /// <summary>
        /// These login values are copied into Session on success. On the portal path loginPasswd is
        /// never assigned, so it reaches Session as an empty string.
        /// </summary>
        public string loginUserName = string.Empty;
        public string loginPasswd = string.Empty;
        public string loginDataBase = string.Empty;

        /// <summary>
        /// ConnectionString is the account used for the application tables. ConnectionStringDatos
        /// starts as a copy of it, and getConnectionDatos repoints it when ALTERNATE_BD names a
        /// different database. Every failure branch clears ConnectionString to empty text as its
        /// marker.
        /// </summary>
        public string ConnectionString = string.Empty;
        public string ConnectionStringDatos = string.Empty;

        /// <summary>
        /// The value is read from the text box on every access, so it always reflects the posted
        /// form value and not a value cached at load time.
        /// </summary>
        public string userName
        {
            get
            {
                return txtUsuario.Text;
            }
        }

        public string password
        {
            get
            {
                return txtClave.Text;
            }
        }
        /// <summary>
        /// Configuration values read from OPT_CONFIGURATION after a successful login and copied
        /// into Session under the same names. The initializers only matter until the matching
        /// getParametro method has run.
        /// </summary>
        public string ParametroBDAlterna = string.Empty;
        public string ParametroMensajeBDAlterna = string.Empty;
        public int ParametroMaxDifBDAlterna = 0;
        public string ParametroMetadataExcludedSchemas = string.Empty;
        public string ParametroForceGC = string.Empty;
        public string ParametroCSVListSeparator = string.Empty;
        public bool ParametroCSVQuoteString = true;
        public string ParametroIniciarPostExecDispatcher = string.Empty;
        public int ParametroDispatcherInterval = 120; // Segundos.
        public string ParametroShowTaskAlerts = string.Empty;
        public int ParametroDefaultMaxConcurrentExec = 0;
        /// <summary>
        /// Stays empty until getParametroAutoRecoverSession runs. IsConnectionOpen skips its probe
        /// query only for the exact value N, so during login, while this field is still empty,
        /// every connection check runs the probe.
        /// </summary>
        public string ParametroAutoRecoverSession = string.Empty;
        // 19.2.11.2024: - Permisos adicionales para el rol Analista.
        //               - Nuevas características para editor de SQL.
        public bool ParametroAnalystsAllowedToViewAll = true;
        public string ParametroValidateQuerySyntax = "N";
        public string ParametroOracleServerSyntaxVersion = "Oracle10";
        public string ParametroAllowSaveQueryWithInvalidSyntax = "S";
        /// <summary>
        /// The display name from OPT_USUARIO.NOMBRE. When that column is null, the upper-cased
        /// login id is used instead.
        /// </summary>
        public string NombreUsuario;
        /// <summary>
        /// The user type from OPT_USUARIO.TIPO. The value -1 is the sentinel for no matching row,
        /// no open connection or a failed query, and 4 is used when the column is null.
        /// </summary>
        public int TipoUsuario;
        private string MRUConsultasUsuario;
        /// <summary>
        /// Only the exact value ACTIVO lets a login continue. When no row is found, the value is
        /// INACTIVO.
        /// </summary>
        private string EstadoUsuario;
        private int ConsultasSimultaneas;
        public int CantConsCorriendo;
        private string GuardaResultados;
        /// <summary>
        /// Holds SI or NO, because the query passes ADMIN_PERMISOS through DECODE.
        /// </summary>
        public string AdmonPermisos = "NO";
        public string ProgramaReportes;
        /// <summary>
        /// Read from OPT_USUARIO.FAVORITASWEB, falling back to the upper-cased login id. It is
        /// copied into Session on success.
        /// </summary>
        public string FavoritasWeb;

        // 02.8.10.2024 - Conexiones automáticas.
        public string ParametroAutoSaveDefaultPath = string.Empty;
        /// <summary>
        /// Defaults to S. getParametroAutoSaveGeneratedFileMessage also returns S when the row is
        /// missing, empty or cannot be read.
        /// </summary>
        public string ParametroAutoSaveGeneratedFileMessage = "S"; // 25.8.10.2024.

        /**
		 * Carga los parámetros de inicio.
		 **/
        private void LoadAppSettings()
        {
            // Cargo parametros para autenticacion por web service:
            string AuthenticationWebService = ConfigurationManager.AppSettings["UseAuthenticationWebService"].ToString();
            // Every key read in this block must exist in appSettings. The indexer returns null for
            // a missing key, and calling ToString on null throws, so the page fails before either
            // login path starts.
            string AuthenticationWebServiceURL = ConfigurationManager.AppSettings["AuthenticationWebServiceURL"].ToString();
            string AuthenticationWebMethod = ConfigurationManager.AppSettings["AuthenticationWebMethod"].ToString();
            string AuthenticationUserParameter = ConfigurationManager.AppSettings["AuthenticationUserParameter"].ToString();
            string AuthenticationPasswdParameter = ConfigurationManager.AppSettings["AuthenticationPasswdParameter"].ToString();
            string AuthenticationAdditionalParameterName = ConfigurationManager.AppSettings["AuthenticationAdditionalParameterName"].ToString();
            string AuthenticationAdditionalParameterValue = ConfigurationManager.AppSettings["AuthenticationAdditionalParameterValue"].ToString();
            string AuthenticationSuccessReturnString = ConfigurationManager.AppSettings["AuthenticationSuccessReturnString"].ToString();
            string AuthenticationWebServiceDescription = ConfigurationManager.AppSettings["AuthenticationWebServiceDescription"].ToString();
            string AuthenticationLDAPHost = ConfigurationManager.AppSettings["AuthenticationLDAPHost"].ToString();
            string AuthenticationLDAPDomain = ConfigurationManager.AppSettings["AuthenticationLDAPDomain"].ToString();

            // Cargo procedimiento de autenticacion:
            string ORMAuthenticationType = ConfigurationManager.AppSettings["ORMAuthenticationType"].ToString();
            // ORMAuthAplInfo holds an application account in the form user/encryptedPassword.
            // ORMAuthWebServiceURLBase is the fallback source for that pair when ORMAuthAplInfo is
            // empty; ValidateUserLogin appends ORM_Authentication.asmx to it.
            string ORMAuthWebServiceURLBase = ConfigurationManager.AppSettings["ORMAuthWebServiceURLBase"].ToString();
            string ORMAuthAplInfo = ConfigurationManager.AppSettings["ORMAuthAplInfo"].ToString();
            string DefaultCulture = ConfigurationManager.AppSettings["DefaultCulture"].ToString();
            // Page_Load compares DebugMode with the exact lowercase string yes, so YES or Yes do
            // not enable it.
            string DebugMode = ConfigurationManager.AppSettings["DebugMode"].ToString();
            // Database becomes Session loginDataBase, the data source for every connection string
            // built later. btnLogin_Click refuses to log in when it is empty.
            string Database = ConfigurationManager.AppSettings["Database"].ToString();

            // Si el tipo de autenticación está en blanco, dejo la autenticación por conexión
            // directamente a BD:
            if (string.IsNullOrEmpty(ORMAuthenticationType))
            {
                // Type 1 keeps the user's own database credentials as the connection. Types 2, 3
                // and 4 switch to the application account in ValidateUserLogin.
                ORMAuthenticationType = "1";
            }

            // The match ignores case, so yes, Si and SI all become YES, the only value
            // ValidateUserLogin treats as enabled. Any other value is stored unchanged and leaves
            // the web service check off.
            if (AuthenticationWebService.ToUpper() == "YES" || AuthenticationWebService.ToUpper() == "SI")
            {
                AuthenticationWebService = "YES";
            }

            if (ORMAuthAplInfo == null)
            {
                ORMAuthAplInfo = string.Empty;
            }
            if (AuthenticationLDAPHost == null)
            {
                AuthenticationLDAPHost = string.Empty;
            }

            // Si tengo autenticación en modo LDAP, debo validar que exista la dirección
            // del servidor.
            // Si no hay servidor, Aviso y sigo por autenticación contra BD
            if (ORMAuthenticationType == "4" && AuthenticationLDAPHost == string.Empty)
            {
                // This only warns the browser. With LDAP selected but no host set,
                // ValidateUserLogin skips the LDAP bind and goes on to the application-account
                // path for type 4.
                ClientScript.RegisterStartupScript(this.Page.GetType(),
                    "validation", "<script language='javascript'>alert('Se ha definido el tipo de autenticación a modo LDAP (ORMAuthenticationType=4),\\npero no se ha indicado la dirección del servidor')</script>");
            }

            if (string.IsNullOrEmpty(AuthenticationWebServiceDescription))
            {
                AuthenticationWebServiceDescription = "Activado el procedimiento de auth mediante web service";
            }

            // Valores en Session:
            // Parámetros de autenticación por web services:
            Session["UseAuthenticationWebService"] = AuthenticationWebService;
            // Everything is stored in Session so that postbacks, which do not call this method
            // again, and the validation helpers can read the settings.
            Session["AuthenticationWebServiceURL"] = AuthenticationWebServiceURL;
            Session["AuthenticationWebMethod"] = AuthenticationWebMethod;
            Session["AuthenticationUserParameter"] = AuthenticationUserParameter;
            Session["AuthenticationPasswdParameter"] = AuthenticationPasswdParameter;
            Session["AuthenticationAdditionalParameterName"] = AuthenticationAdditionalParameterName;
            Session["AuthenticationAdditionalParameterValue"] = AuthenticationAdditionalParameterValue;
            Session["AuthenticationSuccessReturnString"] = AuthenticationSuccessReturnString;
            Session["AuthenticationWebServiceDescription"] = AuthenticationWebServiceDescription;
            Session["AuthenticationLDAPHost"] = AuthenticationLDAPHost;
            Session["AuthenticationLDAPDomain"] = AuthenticationLDAPDomain;

            // Parámetros de autenticación / aplicación:
            Session["ORMAuthenticationType"] = ORMAuthenticationType;
            Session["ORMAuthWebServiceURLBase"] = ORMAuthWebServiceURLBase;
            Session["ORMAuthAplInfo"] = ORMAuthAplInfo;
            Session["DefaultCulture"] = DefaultCulture;
            Session["DebugMode"] = DebugMode;
            // Stored under loginDataBase, the same key both login paths later write back with the
            // value they actually used.
            Session["loginDataBase"] = Database;
        }

        /// <summary>
        /// Runs on every request. The portal token block is checked even on postbacks. When that
        /// block succeeds, Response.Redirect ends the request, so the label, version and debug code
        /// below runs only when the token is absent or rejected.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            // Evalúo si es una llamada del Portal de la Aplicación GTalent / GIRO
            string authDatos = Request.QueryString["authCnxId"];
            // authCnxId is the portal hand-off. Without it the page simply shows the normal login
            // form.
            if (authDatos != null)
            {
                // The key must be set in Utils before Decrypt is called on the token.
                ORM.Clases.Utils.setOptimaKEY(OptimaKEY);
                string authDecoded = ORM.Clases.Utils.Decrypt(authDatos, true);
                // A decrypted text that starts with ERROR, in any letter case, is treated as a
                // failed decryption, and the token is ignored.
                if (!authDecoded.ToUpper().StartsWith("ERROR"))
                {
                    string[] parts = authDecoded.Split(';');
                    // The token must split into exactly four semicolon-separated fields: user
                    // name, document id, calling application name and expiry timestamp. Any other
                    // count, including an extra semicolon inside a field, drops the token without
                    // any message.
                    if (parts.Length == 4)
                    {
                        string authUsername = string.Empty;
                        string authDBConnString = string.Empty;
                        string authAplInfo = string.Empty;
                        string authFecha = string.Empty;

                        authUsername = parts[0];
                        // authDBConnString is used below as a document id. It is passed to
                        // getTipoDocumento and stored as IdConsulta, IdDashboard or IdReporte.
                        authDBConnString = parts[1];
                        authAplInfo = parts[2];
                        authFecha = parts[3];

                        // Comparación de fecha: (dd para dígito, DD para dia del año)
                        DateTime dtFecha;
                        try
                        {
                            CultureInfo utils = CultureInfo.InvariantCulture;
                            // The timestamp must match yyyy/MM/dd HH:mm:ss exactly, on a 24-hour
                            // clock, under the invariant culture. It is then compared with the
                            // server's local clock.
                            dtFecha = DateTime.ParseExact(authFecha, "yyyy/MM/dd HH:mm:ss", utils);
                        }
                        catch (FormatException)
                        {
                            // An unparseable timestamp becomes one hour in the past, so the expiry
                            // test below always fails and the token is rejected.
                            dtFecha = DateTime.Now.AddHours(-1);
                        }

                        // Validaciones:
                        // Siempre debe llegar el authAplInfo con información (GTalent o Giro)
                        if (authAplInfo != string.Empty)
                        {
                            // Only two application names are accepted, compared without regard to
                            // case. Any other name ends the portal path.
                            if (authAplInfo.ToUpper() == "GIRO" || authAplInfo.ToUpper() == "GTALENT")
                            {
                                // Valido que el username no sea vacío:
                                if (authUsername != string.Empty)
                                {
                                    // Valido que la fecha/hora enviadas sean mayor a la fecha actual:
                                    if (dtFecha > DateTime.Now)
                                    {
                                        // Settings are loaded only after the token passes its
                                        // checks, because the application account used below comes
                                        // from Session ORMAuthAplInfo.
                                        LoadAppSettings();
                                        // Valido acá que se encuentre el AplInfo
                                        if (Session["ORMAuthAplInfo"].ToString() != string.Empty)
                                        {
                                            // Me conecto con usuario ORM obteniendo del app settings la info para usuario y passwd:
                                            string ORMAuthUsr = string.Empty;
                                            string ORMAuthPwd = string.Empty;
                                            LoginResult result = LoginResult.Canceled;
                                            ORM.Clases.clsOracleReader DBReaderORM = new ORM.Clases.clsOracleReader();
                                            // The portal user never types a password.
                                            // Authentication rests on the token, and the database
                                            // connection uses the application account.
                                            loginUserName = authUsername;
                                            loginDataBase = Session["loginDataBase"].ToString();

                                            // 08.7.09.2024: se puede llamar con GTalent.
                                            int i = Session["ORMAuthAplInfo"].ToString().IndexOf('/');
                                            // i > 0 requires a non-empty user name before the
                                            // slash, and the password part is everything after the
                                            // first slash. For example, APPUSR/abc gives i = 6,
                                            // user APPUSR and encrypted password abc, which is
                                            // decrypted with OptimaKEY followed by APPUSR.
                                            if (i > 0)
                                            {
                                                ORMAuthUsr = Session["ORMAuthAplInfo"].ToString().Substring(0, i);
                                                ORMAuthPwd = Session["ORMAuthAplInfo"].ToString().Substring(i + 1);
                                                string k = ORM.Clases.Utils.Encrypt("<DEBUG_PASSWORD>", true, OptimaKEY + ORMAuthUsr.ToUpper());

                                                ConnectionString = string.Format(this.appConnStringTemplate, Session["loginDataBase"],
                                                    ORMAuthUsr, ORM.Clases.Utils.Decrypt(ORMAuthPwd, true, OptimaKEY + ORMAuthUsr.ToUpper()));
                                                // ConnectionStringDatos starts equal to the
                                                // application connection and may later be repointed
                                                // to the alternate database.
                                                ConnectionStringDatos = ConnectionString.ToString();

                                                if (ConnectionString != string.Empty)
                                                {
                                                    // ConnectTo makes a throwaway trial connection. The
                                                    // page's own oraConnection is created only when it
                                                    // succeeds, and the queries that follow use it.
                                                    if (DBReaderORM.ConnectTo(ConnectionString))
                                                    {
                                                        ConnectionStringDatos = ConnectionString.ToString();
                                                        DBReaderORM.Disconnect();
                                                        DBReaderORM.Dispose();
                                                        // Si conexión a la BD fue exitosa, cargo los datos del usuario que ingresó:
                                                        oraConnection = new OracleConnection(ConnectionString);
                                                        // Fills TipoUsuario, EstadoUsuario and the other
                                                        // user fields, then caches the web-enabled document
                                                        // list in Session. Both calls must run before the
                                                        // checks below, which read those fields.
                                                        getDatosUsuario(loginUserName);
                                                        getDatosDocumentos();
                                                        // Si existe en la tabla de usuarios... continuo con la validación para el ingreso:
                                                        if (TipoUsuario != -1)
                                                        {
                                                            // Si el usuario está habilitado, entonces documento la validación y continúo con el ingreso al ORM:
                                                            if (EstadoUsuario == "ACTIVO")
                                                            {
                                                                result = LoginResult.Ok;
                                                                // Tags the database session with the upper-cased
                                                                // user name before the parameter reads run on the
                                                                // same connection.
                                                                IdentifySession(loginUserName.ToUpper());
                                                                // Aquí evalúo si hay BD alterna para la conexión:
                                                                ParametroBDAlterna = getParametroBDAlterna();
                                                                ParametroMensajeBDAlterna = getParametroMensajeBDAlterna();
                                                                ParametroMaxDifBDAlterna = getParametroMaxDifBDAlterna();
                                                                ParametroMetadataExcludedSchemas = getParametroMetadataExcludedSchemas();
                                                                ParametroForceGC = getParametroForceGC();
                                                                ParametroCSVListSeparator = getParametroCSVListSeparator();
                                                                ParametroCSVQuoteString = getParametroCSVQuoteString();
                                                                ParametroIniciarPostExecDispatcher = getParametroIniciarPostExecDispatcher();
                                                                ParametroDispatcherInterval = getParametroDispatcherInterval();
                                                                ParametroShowTaskAlerts = getParametroShowTaskAlerts();
                                                                ParametroDefaultMaxConcurrentExec = getParametroDefaultMaxConcurrentExec();
                                                                ParametroAutoRecoverSession = getParametroAutoRecoverSession();
                                                                // 19.2.11.2024: - Permisos adicionales para el rol Analista.
                                                                //               - Nuevas características para editor de SQL.
                                                                ParametroAnalystsAllowedToViewAll = getParametroAnalystsAllowedToViewAll();
                                                                ParametroValidateQuerySyntax = getParametroValidateQuerySyntax();
                                                                ParametroOracleServerSyntaxVersion = getParametroOracleServerSyntaxVersion();
                                                                ParametroAllowSaveQueryWithInvalidSyntax = getParametroAllowSaveQueryWithInvalidSyntax();
                                                                // 02.8.10.2024 - Conexiones automáticas.
                                                                ParametroAutoSaveDefaultPath = getParametroAutoSaveDefaultPath();
                                                                ParametroAutoSaveGeneratedFileMessage = getParametroAutoSaveGeneratedFileMessage();
                                                                // The values are copied into Session under the same
                                                                // names as the fields, because the page object and
                                                                // its fields do not survive the redirect.
                                                                Session["ParametroBDAlterna"] = ParametroBDAlterna;
                                                                Session["ParametroMensajeBDAlterna"] = ParametroMensajeBDAlterna;
                                                                Session["ParametroMaxDifBDAlterna"] = ParametroMaxDifBDAlterna;
                                                                Session["ParametroMetadataExcludedSchemas"] = ParametroMetadataExcludedSchemas;
                                                                Session["ParametroForceGC"] = ParametroForceGC;
                                                                Session["ParametroCSVListSeparator"] = ParametroCSVListSeparator;
                                                                Session["ParametroCSVQuoteString"] = ParametroCSVQuoteString;
                                                                Session["ParametroIniciarPostExecDispatcher"] = ParametroIniciarPostExecDispatcher;
                                                                Session["ParametroDispatcherInterval"] = ParametroDispatcherInterval;
                                                                Session["ParametroShowTaskAlerts"] = ParametroShowTaskAlerts;
                                                                Session["ParametroDefaultMaxConcurrentExec"] = ParametroDefaultMaxConcurrentExec;
                                                                Session["ParametroAutoRecoverSession"] = ParametroAutoRecoverSession;
                                                                // 19.2.11.2024: - Permisos adicionales para el rol Analista.
                                                                //               - Nuevas características para editor de SQL.
                                                                Session["ParametroAnalystsAllowedToViewAll"] = ParametroAnalystsAllowedToViewAll;
                                                                Session["ParametroValidateQuerySyntax"] = ParametroValidateQuerySyntax;
                                                                Session["ParametroOracleServerSyntaxVersion"] = ParametroOracleServerSyntaxVersion;
                                                                Session["ParametroAllowSaveQueryWithInvalidSyntax"] = ParametroAllowSaveQueryWithInvalidSyntax;
                                                                // 02.8.10.2024 - Conexiones automáticas.
                                                                Session["ParametroAutoSaveDefaultPath"] = ParametroAutoSaveDefaultPath;
                                                                Session["ParametroAutoSaveGeneratedFileMessage"] = ParametroAutoSaveGeneratedFileMessage;
                                                                Session["FavoritasWeb"] = FavoritasWeb;

                                                                // Si el parámetro está más bien en blanco se interpreta que no
                                                                // existe y se sigue conectando a la BD de datos que está en el campo BASEDATOS.
                                                                if (ParametroBDAlterna != string.Empty && ParametroBDAlterna != Session["loginDataBase"].ToString().ToUpper())
                                                                {
                                                                    // Reemplazo el 'Data Source' en la cadena de conexión de datos:
                                                                    ConnectionStringDatos = getConnectionDatos(ParametroBDAlterna);
                                                                }

                                                                // Written after the alternate-database decision, so
                                                                // ConnectionStringDatos already holds its final
                                                                // value. That decision compares two upper-case
                                                                // names. For example, ALTERNATE_BD = dbrep with
                                                                // loginDataBase = dbprod gives DBREP against DBPROD,
                                                                // so the data connection is repointed. dbprod
                                                                // against dbprod leaves it unchanged.
                                                                Session["loginUserName"] = loginUserName.ToUpper();
                                                                Session["loginPasswd"] = loginPasswd;
                                                                Session["loginDataBase"] = loginDataBase;
                                                                Session["ConnectionString"] = ConnectionString;
                                                                Session["ConnectionStringDatos"] = ConnectionStringDatos;
                                                                Session["NombreUsuario"] = NombreUsuario;
                                                                // 05.7.09.2024: evalúo si llamó a una consulta, dashboard o reporte en particular:
                                                                string tipoDoc = getTipoDocumento(authDBConnString);
                                                                Session["tipoDoc"] = tipoDoc;
                                                                // Q, D and R select the query, dashboard and report
                                                                // pages. Exactly one of the three id keys is set and
                                                                // the other two are cleared to null, so an id left
                                                                // over from an earlier visit is not picked up.
                                                                if (tipoDoc == "Q")
                                                                {
                                                                    Session["IdConsulta"] = authDBConnString;
                                                                    Session["IdDashboard"] = null;
                                                                    Session["IdReporte"] = null;
                                                                    // Arreglo para el menú de oficios / documentos.
                                                                    Session["IdDocumento"] = Session["IdConsulta"];
                                                                    // Response.Redirect ends the request here, so the
                                                                    // rest of Page_Load does not run after a portal
                                                                    // login.
                                                                    Response.Redirect("~/ConsultaORM.aspx");
                                                                }
                                                                else if (tipoDoc == "D")
                                                                {
                                                                    Session["IdConsulta"] = null;
                                                                    Session["IdDashboard"] = authDBConnString;
                                                                    Session["IdReporte"] = null;
                                                                    // Arreglo para el menú de oficios / documentos.
                                                                    Session["IdDocumento"] = Session["IdDashboard"];
                                                                    Response.Redirect("~/DashboardORM.aspx");
                                                                }
                                                                else if (tipoDoc == "R")
                                                                {
                                                                    Session["IdConsulta"] = null;
                                                                    Session["IdDashboard"] = null;
                                                                    Session["IdReporte"] = authDBConnString;
                                                                    // Arreglo para el menú de oficios / documentos.
                                                                    Session["IdDocumento"] = Session["IdReporte"];
                                                                    Response.Redirect("~/ReportORM.aspx");
                                                                }
                                                                else
                                                                {
                                                                    Response.Redirect("~/inicioORM.aspx");
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // No user row was found. The connection string is
                                                            // cleared and the page stays on the login form. An
                                                            // inactive user also reaches the login form, through
                                                            // the state check above, but without this clearing.
                                                            ConnectionString = string.Empty;
                                                            result = LoginResult.Failed;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // The trial connection with the application account
                                                        // failed, so the portal login stops here.
                                                        ConnectionString = string.Empty;
                                                        result = LoginResult.Failed;
                                                    }

                                                }
                                                else
                                                {
                                                    // Si la cadena de conexión está en blanco, no continúo:
                                                    ConnectionString = string.Empty;
                                                }
                                            }
                                            else
                                            {
                                                // When ORMAuthAplInfo has no slash after its first
                                                // character, it cannot be split into user and
                                                // password, and the portal login stops.
                                                ConnectionString = string.Empty;
                                            }

                                        }

                                    }
                                }
                            }
                        }
                    }
                }
            }
           
            // Fin autorización portal.

            string tiempo = DateTime.Now.Year.ToString();
            // The year label and the version label below are set on every request, including
            // postbacks.
            lblAño.Text = tiempo;

            // Obtiene la versión del ensamblado actual
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            // Extrae solo el número de versión principal y secundaria
            string versionParcial = version.Major.ToString() + "."
                            + version.Minor.ToString();
            // Muestra el número de versión en una etiqueta
            lblVersion.Text = string.Format(" v. {0}", versionParcial);

            // Only the first GET loads the settings into Session. Postbacks rely on what was
            // stored then, so btnLogin_Click needs the same session to still be alive.
            if (!Page.IsPostBack)
            {
                // Sets the encryption key in Utils. btnLogin_Click later reads it back through
                // Utils._OptimaKEY.
                ORM.Clases.Utils.setOptimaKEY(OptimaKEY);
                LoadAppSettings();
                // Only the exact lowercase yes enables this. The form is then pre-filled with
                // preset credentials.
                if (Session["DebugMode"].ToString() == "yes")
                {
                    txtUsuario.Text = "orm";
                    txtClave.Text = "<DEBUG_PASSWORD>";
                }
            }
        }

        /// <summary>
        /// Runs at the end of each request. oraConnection lives for one request only, so each
        /// postback builds its own connection when it needs one.
        /// </summary>
        protected void Page_Unload(object sender, EventArgs e)
        {
            // La conexión que abrió esta petición se libera al terminarla.
            if (oraConnection != null)
            {
                oraConnection.Dispose();
            }
        }

        /// <summary>
        /// Handles the form submit. It checks for empty fields, validates the login, and then
        /// either copies the login data to Session and redirects to inicioORM.aspx or shows the
        /// error popup.
        /// </summary>
        protected void btnLogin_Click(object sender, EventArgs e)
        {
            // Reads Session loginDataBase, so the session from the first page load must still
            // exist. Otherwise the indexer returns null and ToString throws.
            if (userName == string.Empty || password == string.Empty || Session["loginDataBase"].ToString() == string.Empty)
            {
                lblTitle.Text = "Error en validación de identificación";
                if (userName == string.Empty)
                {
                    lblMessage.Text = "Debe ingresar el Código del Usuario";
                }
                else if (password == string.Empty)
                {
                    lblMessage.Text = "Debe ingresar la Contraseña";
                }
                else if (Session["loginDataBase"].ToString() == string.Empty)
                {
                    lblMessage.Text = "No se ha definido adecuadamente la Base de Datos<br>" +
                                      "a la cual se debe conectar la aplicación.<br>" +
                                      "Debe reportar este problema al Administrador del Sistema.";
                }
                // Registers a call to the ShowPopup client function, which runs once the page
                // renders with the labels set above.
                ClientScript.RegisterStartupScript(this.GetType(), "alert", "ShowPopup();", true);
                return;
            }
            // Takes the key back from Utils, where Page_Load stored it. Decryption in
            // ValidateUserLogin depends on this key.
            OptimaKEY = ORM.Clases.Utils._OptimaKEY;

            ORMWeb._default.LoginResult result = ValidateUserLogin();
            if (result == ORMWeb._default.LoginResult.Ok)
            {
                // Only the login data is written here. ValidateUserLogin has already stored the
                // user type, the document list and the configuration parameters in Session.
                Session["loginUserName"] = loginUserName.ToUpper();
                Session["loginPasswd"] = loginPasswd;
                Session["loginDataBase"] = loginDataBase;
                Session["ConnectionString"] = ConnectionString;
                Session["ConnectionStringDatos"] = ConnectionStringDatos;
                Session["NombreUsuario"] = NombreUsuario;
                Response.Redirect("~/inicioORM.aspx");
            }
            else
            {
                // Every failure gets the same generic message, whatever the cause: a bad password,
                // an unknown user, an inactive account or an unreachable database.
                lblTitle.Text = "Error en validación de identificación";
                lblMessage.Text = "Usuario y/o Contraseña inválidos";
                ClientScript.RegisterStartupScript(this.GetType(), "alert", "ShowPopup();", true);
            }
        }

        /// -----------------------------------------------------------------------------
        ///     ValidateUserLogin
        /// -----------------------------------------------------------------------------
        /// <summary>
        ///        Valida la Cuenta/Clave de un Usuario.
        /// </summary>
        /// -----------------------------------------------------------------------------
        private ORMWeb._default.LoginResult ValidateUserLogin()
        {
            // The result is Ok only when the connection works, the user row exists, the state is
            // ACTIVO and, for type 2, the stored password matches. All other outcomes are Failed.
            ORMWeb._default.LoginResult result = ORMWeb._default.LoginResult.Canceled;
            ORM.Clases.clsOracleReader DBReaderORM = new ORM.Clases.clsOracleReader();

            loginUserName = userName;
            loginPasswd = password;
            loginDataBase = Session["loginDataBase"].ToString();


            // Usuario y contraseña entran como valores de la cadena de conexión, no como parte de su texto.
            OracleConnectionStringBuilder cadenaLogin = new OracleConnectionStringBuilder(string.Format(
                this.appConnStringTemplate,
                loginDataBase, string.Empty, string.Empty));
            // The template is formatted with empty credentials first, so the data source and the
            // Pooling setting come from it. The builder then sets User Id and Password.
            cadenaLogin["User Id"] = loginUserName;
            cadenaLogin["Password"] = loginPasswd;
            ConnectionString = cadenaLogin.ConnectionString;

            // Starts as true, so when neither the web service nor LDAP is configured, the later
            // steps are the only checks.
            bool CuentaValidada = true;

            if (userName != string.Empty)
            {
                // Validación de autenticación mediante web service.
                if (Session["UseAuthenticationWebService"].ToString() == "YES")
                {
                    // The web service check takes precedence. When it is enabled, LDAP is not
                    // consulted, even for type 4.
                    CuentaValidada = this.ValidateClientAuthService(loginUserName, loginPasswd);
                }
                // Validación de autenticación mediante LDAP:
                else if (Session["ORMAuthenticationType"].ToString() == "4" &&
                         Session["AuthenticationLDAPHost"].ToString() != string.Empty)
                {
                    CuentaValidada = this.ValidateLDAPUser(userName, password, Session["AuthenticationLDAPHost"].ToString(),
                                                           Session["AuthenticationLDAPDomain"].ToString());
                }
            }

            // Ahora continuo:
            if (CuentaValidada)
            {
                // For types 2, 3 and 4, the user's own credentials are replaced by the application
                // account, so the database connection no longer checks the typed password. Type 1
                // skips this block and keeps the user's own connection string, so connecting is
                // itself the password check.
                if (Session["ORMAuthenticationType"].ToString() == "2" ||
                    Session["ORMAuthenticationType"].ToString() == "3" ||
                    Session["ORMAuthenticationType"].ToString() == "4")
                {
                    // Si está en la opción de variable, evalúo si la variable está en los parámetros de la aplicación:
                    // --------------------------------------------------------------------------------
                    if (Session["ORMAuthAplInfo"].ToString() != string.Empty)
                    {
                        string ORMAuthUsr = string.Empty;
                        string ORMAuthPwd = string.Empty;

                        // Uses the same user/encryptedPassword split as the portal path. The
                        // decryption key is OptimaKEY followed by the upper-cased account name.
                        int i = Session["ORMAuthAplInfo"].ToString().IndexOf('/');
                        if (i > 0)
                        {
                            ORMAuthUsr = Session["ORMAuthAplInfo"].ToString().Substring(0, i);
                            ORMAuthPwd = Session["ORMAuthAplInfo"].ToString().Substring(i + 1);

                            ConnectionString = string.Format(this.appConnStringTemplate, loginDataBase,
                                ORMAuthUsr, ORM.Clases.Utils.Decrypt(ORMAuthPwd, true, OptimaKEY + ORMAuthUsr.ToUpper()));
                        }
                        // Si está mal definida la clave de app en la variable, no hay conexión:
                        else
                        {
                            ConnectionString = string.Empty;
                        }
                    }
                    // Si esta en blanco esta variable, el siguiente procedimiento es a partir de
                    // webservice + aplicación:
                    else if (Session["ORMAuthWebServiceURLBase"].ToString() != string.Empty)
                    {
                        // Continuo con la validación solicitada a través de web service:
                        string ORMAuthWebServiceURLBase =  Session["ORMAuthWebServiceURLBase"].ToString() + "ORM_Authentication.asmx";
                        // The base URL must end with a path separator, because the service file
                        // name is appended directly. For example, a base ending in /auth/ gives
                        // /auth/ORM_Authentication.asmx.
                        string ORMAuthWebService = "ORM_Authentication";
                        string ORMAuthWebMethod = "getORMAplUserInfo";

                        // The service is asked for the account of this database, which is passed
                        // as the only argument.
                        object[] Params = new object[] { loginDataBase };

                        string appInfo = string.Empty;

                        try
                        {
                            ORM.Clases.WebServiceInvoker webService = new ORM.Clases.WebServiceInvoker(new Uri(ORMAuthWebServiceURLBase));
                            appInfo = webService.InvokeMethod<string>(ORMAuthWebService, ORMAuthWebMethod, Params);
                        }
                        catch (Exception ex)
                        {
                            // Exceptions are turned into an ERROR-prefixed string, so the single
                            // prefix check below handles both failures reported by the service and
                            // local call failures.
                            appInfo = "ERROR: " + ex.Message;
                        }

                        // Evalúo ahora el resultado (con "ERROR" sé acerca del caso en que sucedió un error):
                        if (appInfo.StartsWith("ERROR"))
                        {
                            ConnectionString = string.Empty;
                        }
                        else
                        {
                            // Formato: Usr/AppPwdEncriptado
                            string ORMAuthUsr = string.Empty;
                            string ORMAuthPwd = string.Empty;

                            // The reply uses the same user/encryptedPassword form. With no slash
                            // after the first character, the user and password parts stay empty
                            // before Decrypt is called.
                            int i = appInfo.IndexOf('/');

                            if (i > 0)
                            {
                                ORMAuthUsr = appInfo.Substring(0, i);
                                ORMAuthPwd = appInfo.Substring(i + 1);
                            }
                            ConnectionString = string.Format(this.appConnStringTemplate,
                                loginDataBase, ORMAuthUsr, ORM.Clases.Utils.Decrypt(ORMAuthPwd, true, OptimaKEY + ORMAuthUsr.ToUpper()));
                        }
                    }
                    else // Debe estar definida una de las dos cosas, sino, no me sirve:
                    {
                        // Types 2 to 4 need either ORMAuthAplInfo or the web service base URL.
                        // Without either, no connection is attempted.
                        ConnectionString = string.Empty;
                    }
                }
            }
            else
            {
                ConnectionString = string.Empty;
            }

            // From here on, both validation routes share one sequence: a trial connection, the
            // user row lookup and the state test.
            if (ConnectionString != string.Empty)
            {
                if (DBReaderORM.ConnectTo(ConnectionString))
                {
                    ConnectionStringDatos = ConnectionString.ToString();
                    DBReaderORM.Disconnect();
                    DBReaderORM.Dispose();
                    // The page connection uses the same string as the trial connection. Helpers
                    // open it when first needed, through IsConnectionOpen.
                    oraConnection = new OracleConnection(ConnectionString.ToString());
                    getDatosUsuario(loginUserName);
                    getDatosDocumentos(); 
                    if (TipoUsuario != -1)
                    {
                        if (EstadoUsuario == "ACTIVO")
                        {
                            // Type 2 also requires the stored OPT_USUARIO password. It is
                            // decrypted with OptimaKEY plus the upper-cased user name and must
                            // equal the typed password, ignoring case. A null or empty stored
                            // password always fails.
                            if (Session["ORMAuthenticationType"].ToString() == "2" &&
                                (UsuarioPasswd == null || UsuarioPasswd == string.Empty ||
                                 ORM.Clases.Utils.Decrypt(UsuarioPasswd, true, OptimaKEY + loginUserName.ToUpper()).ToUpper() != loginPasswd.ToUpper()))
                            {
                                // Clears the Session copy. btnLogin_Click writes Session only when
                                // the result is Ok, so the field value is not stored either.
                                Session["ConnectionString"] = string.Empty;
                                result = ORMWeb._default.LoginResult.Failed;
                            }
                            else
                            {
                                // From here the sequence matches the portal path in Page_Load: tag
                                // the session, read every parameter, copy the values to Session
                                // and choose the data database.
                                result = ORMWeb._default.LoginResult.Ok;
                                IdentifySession(loginUserName.ToUpper());
                                // Aquí evalúo si hay BD alterna para la conexión:
                                ParametroBDAlterna = getParametroBDAlterna();
                                ParametroMensajeBDAlterna = getParametroMensajeBDAlterna();
                                ParametroMaxDifBDAlterna = getParametroMaxDifBDAlterna();
                                ParametroMetadataExcludedSchemas = getParametroMetadataExcludedSchemas();
                                ParametroForceGC = getParametroForceGC();
                                ParametroCSVListSeparator = getParametroCSVListSeparator();
                                ParametroCSVQuoteString = getParametroCSVQuoteString();
                                ParametroIniciarPostExecDispatcher = getParametroIniciarPostExecDispatcher();
                                ParametroDispatcherInterval = getParametroDispatcherInterval();
                                ParametroShowTaskAlerts = getParametroShowTaskAlerts();
                                ParametroDefaultMaxConcurrentExec = getParametroDefaultMaxConcurrentExec();
                                ParametroAutoRecoverSession = getParametroAutoRecoverSession();
                                // 19.2.11.2024: - Permisos adicionales para el rol Analista.
                                //               - Nuevas características para editor de SQL.
                                ParametroAnalystsAllowedToViewAll = getParametroAnalystsAllowedToViewAll();
                                ParametroValidateQuerySyntax = getParametroValidateQuerySyntax();
                                ParametroOracleServerSyntaxVersion = getParametroOracleServerSyntaxVersion();
                                ParametroAllowSaveQueryWithInvalidSyntax = getParametroAllowSaveQueryWithInvalidSyntax();
                                // 02.8.10.2024 - Conexiones automáticas.
                                ParametroAutoSaveDefaultPath = getParametroAutoSaveDefaultPath();
                                ParametroAutoSaveGeneratedFileMessage = getParametroAutoSaveGeneratedFileMessage();
                                Session["ParametroBDAlterna"] = ParametroBDAlterna;
                                Session["ParametroMensajeBDAlterna"] = ParametroMensajeBDAlterna;
                                Session["ParametroMaxDifBDAlterna"] = ParametroMaxDifBDAlterna;
                                Session["ParametroMetadataExcludedSchemas"] = ParametroMetadataExcludedSchemas;
                                Session["ParametroForceGC"] = ParametroForceGC;
                                Session["ParametroCSVListSeparator"] = ParametroCSVListSeparator;
                                Session["ParametroCSVQuoteString"] = ParametroCSVQuoteString;
                                Session["ParametroIniciarPostExecDispatcher"] = ParametroIniciarPostExecDispatcher;
                                Session["ParametroDispatcherInterval"] = ParametroDispatcherInterval;
                                Session["ParametroShowTaskAlerts"] = ParametroShowTaskAlerts;
                                Session["ParametroDefaultMaxConcurrentExec"] = ParametroDefaultMaxConcurrentExec;
                                Session["ParametroAutoRecoverSession"] = ParametroAutoRecoverSession;
                                // 19.2.11.2024: - Permisos adicionales para el rol Analista.
                                //               - Nuevas características para editor de SQL.
                                Session["ParametroAnalystsAllowedToViewAll"] = ParametroAnalystsAllowedToViewAll;
                                Session["ParametroValidateQuerySyntax"] = ParametroValidateQuerySyntax;
                                Session["ParametroOracleServerSyntaxVersion"] = ParametroOracleServerSyntaxVersion;
                                Session["ParametroAllowSaveQueryWithInvalidSyntax"] = ParametroAllowSaveQueryWithInvalidSyntax;
                                // 02.8.10.2024 - Conexiones automáticas.
                                Session["ParametroAutoSaveDefaultPath"] = ParametroAutoSaveDefaultPath;
                                Session["ParametroAutoSaveGeneratedFileMessage"] = ParametroAutoSaveGeneratedFileMessage;
                                Session["FavoritasWeb"] = FavoritasWeb;

                                // Si el parámetro está más bien en blanco se interpreta que no
                                // existe y se sigue conectando a la BD de datos que está en el campo BASEDATOS.
                                if (ParametroBDAlterna != string.Empty && 
                                    ParametroBDAlterna != Session["loginDataBase"].ToString().ToUpper())
                                {
                                    // Reemplazo el 'Data Source' en la cadena de conexión de datos:
                                    ConnectionStringDatos = getConnectionDatos(ParametroBDAlterna);
                                }
                            }
                        }
                        else
                        {
                            ConnectionString = string.Empty;
                            result = ORMWeb._default.LoginResult.Failed;
                        }
                    }
                    else
                    {
                        ConnectionString = string.Empty;
                        result = ORMWeb._default.LoginResult.Failed;
                    }
                }
                else
                {
                    ConnectionString = string.Empty;
                    result = ORMWeb._default.LoginResult.Failed;
                }
            }
            else
            {
                ConnectionString = string.Empty;
                result = ORMWeb._default.LoginResult.Failed;
            }
            return result;
        }

        /// <summary>
        /// Valida usuario en el AD mediante LDAP.
        /// </summary>
        private bool ValidateLDAPUser(string username, string password, string LDAPHost, string domain)
        {
            // Only the success marker set after a completed Bind makes this method return true.
            bool isValid = false;
            string messageServerError = string.Empty;
            string messageError = string.Empty;
            // With a domain, the credential carries the domain and the host is wrapped in an
            // LdapDirectoryIdentifier. Without a domain, only the plain user name is sent. In both
            // cases Bind is the whole check: it either completes or throws.
            if (domain != null && domain != string.Empty)
            {
                try
                {
                    NetworkCredential credentials = new NetworkCredential(username, password, domain);
                    var directoryIdentifier = new LdapDirectoryIdentifier(LDAPHost);
                    using (var connection = new LdapConnection(directoryIdentifier, credentials))
                    {
                        connection.Bind();
                    }
                    // No error is the success marker tested below. Any exception leaves a
                    // different value.
                    messageServerError = "No error";
                }
                catch (LdapException LDAPex)
                {
                    messageServerError = LDAPex.ServerErrorMessage;
                    messageError = LDAPex.Message;
                }
                catch (Exception ex)
                {
                    // Exceptions other than LdapException leave messageServerError empty, which
                    // counts as invalid.
                    messageError = ex.Message;
                }
            }
            else
            {
                try
                {
                    NetworkCredential credentials = new NetworkCredential(username, password);
                    using (LdapConnection connection = new LdapConnection(LDAPHost))
                    {
                        connection.Credential = credentials;
                        connection.Bind();
                    }
                    messageServerError = "No error";
                }
                catch (LdapException LDAPex)
                {
                    messageServerError = LDAPex.ServerErrorMessage;
                    messageError = LDAPex.Message;
                }
                catch (Exception ex)
                {
                    messageError = ex.Message;
                }
            }


            // The result is true only when Bind completed. Every other outcome returns false.
            if (messageServerError == "No error")
            {
                isValid = true;
            }
            else
            {
                // Puede ser "obviado" por el tipo de dominio corporativo configurado.
                isValid = false;
                string messageErrorType = "(Not avalaible)";

                // A null ServerErrorMessage is replaced with empty text before Contains is called
                // on it.
                if (messageServerError == null)
                {
                    messageServerError = string.Empty;
                }

                // The server message is matched by substring against a fixed set of data codes,
                // and the first match picks a readable label. A message that matches none keeps
                // (Not avalaible).
                if (messageServerError.Contains("data 525"))
                {
                    messageErrorType = "525\u200B user not found \u200B(1317)";
                }
                else if (messageServerError.Contains("data 52e"))
                {
                    messageErrorType = "52e\u200B invalid credentials \u200B(1326)";
                }
                else if (messageServerError.Contains("data 530"))
                {
                    messageErrorType = "530\u200B not permitted to logon at this time\u200B (1328)";
                }
                else if (messageServerError.Contains("data 531"))
                {
                    messageErrorType = "531\u200B not permitted to logon at this workstation\u200B (1329)";
                }
                else if (messageServerError.Contains("data 532"))
                {
                    messageErrorType = "532\u200B password expired \u200B(1330)";
                }
                else if (messageServerError.Contains("data 533"))
                {
                    messageErrorType = "533\u200B account disabled \u200B(1331)";
                }
                else if (messageServerError.Contains("data 701"))
                {
                    messageErrorType = "701\u200B account expired \u200B(1793)";
                }
                else if (messageServerError.Contains("data 773"))
                {
                    messageErrorType = "773\u200B user must reset password (1907)";
                }
                else if (messageServerError.Contains("data 775"))
                {
                    messageErrorType = "775\u200B user account locked (1909)";
                }
            }
            return isValid;
        }

        /// <summary>
        /// Valida el username y passwd por web service.
        /// </summary>
        private bool ValidateClientAuthService(string userName, string passwd)
        {
            // Every setting comes from Session, which LoadAppSettings fills. The success test is
            // an exact, case-sensitive comparison of the method's return text with
            // AuthenticationSuccessReturnString.
            string serviceUrl = Session["AuthenticationWebServiceURL"].ToString();
            string webMethod = Session["AuthenticationWebMethod"].ToString();
            string serviceReturnString = Session["AuthenticationSuccessReturnString"].ToString();
            string serviceUserParameter = Session["AuthenticationUserParameter"].ToString();
            string servicePasswdParameter = Session["AuthenticationPasswdParameter"].ToString();
            string additionalParameter = Session["AuthenticationAdditionalParameterName"].ToString();
            string additionalParameterValue = Session["AuthenticationAdditionalParameterValue"].ToString();
            string calledService = string.Empty;
            string methodReturn = string.Empty;

            if (serviceReturnString == null)
            {
                serviceReturnString = "Ok";
            }

            if (serviceUserParameter == null)
            {
                serviceUserParameter = "userName";
            }

            if (servicePasswdParameter == null)
            {
                servicePasswdParameter = "password";
            }

            try
            {
                List<Toolkit.Net.WebServiceClient.Parameter> authParams = new List<Toolkit.Net.WebServiceClient.Parameter>();
                authParams.Add(new Toolkit.Net.WebServiceClient.Parameter() { Name = serviceUserParameter, Value = userName });
                authParams.Add(new Toolkit.Net.WebServiceClient.Parameter() { Name = servicePasswdParameter, Value = passwd });
                // The additional parameter is sent whenever both its name and value are non-null,
                // even when they are empty strings.
                if (additionalParameter != null && additionalParameterValue != null)
                {
                    authParams.Add(new Toolkit.Net.WebServiceClient.Parameter() { Name = additionalParameter, Value = additionalParameterValue });
                }

                // Los web service WCF, el contrato se forma con la i al inicio:
                calledService = serviceUrl.Substring(serviceUrl.LastIndexOf("/", StringComparison.OrdinalIgnoreCase) + 1);
                calledService = calledService.Replace(".svc", " ").TrimEnd();

                Toolkit.Net.WebServiceClient AuthService = new Toolkit.Net.WebServiceClient()
                {
                    Url = serviceUrl,
                    WebMethod = webMethod,
                    WSServiceType = Toolkit.Net.WebServiceClient.ServiceType.WCF,
                    WCFContractName = "I" + calledService,
                    Parameters = authParams
                };
                methodReturn = AuthService.InvokeService();
            }
            catch (Exception ex)
            {
                // A failure becomes an Error: text, which fails the comparison below unless the
                // configured success string happens to equal it.
                methodReturn = "Error: " + ex.Message;
            }

            if (methodReturn == serviceReturnString)
                return true;

            return false;
        }

        /// <summary>
        /// Makes sure the shared connection can run a command. It returns false for null. For an
        /// open connection it returns true at once when ParametroAutoRecoverSession is exactly N,
        /// and otherwise runs a probe query. A connection in any other state gets one Open attempt.
        /// Every caller passes this.oraConnection by reference.
        /// </summary>
        private bool IsConnectionOpen(ref OracleConnection oraConnection)
        {
            if (oraConnection == null) return false;
            
            // Si tengo activado el ORM para reconectarse de manera automática;
            if (oraConnection.State == ConnectionState.Open)
            {
                if (ParametroAutoRecoverSession == "N") return true;

                // Puede tener la conexión abierta pero haber perdido la conectividad.
                try
                {
                    // A select from DUAL is a single round trip that proves the server still
                    // answers. The value it returns is discarded.
                    string sql = "SELECT TO_CHAR(SYSDATE, 'dd-mm-yyyy') FROM DUAL";
                    OracleCommand cmd = new OracleCommand(sql, oraConnection);
                    object result = cmd.ExecuteScalar();
                    cmd.Dispose();
                    return true;
                }
                catch (OracleException oreex)
                {
                    // Only these two error numbers trigger a close and reopen. Any other Oracle
                    // error returns false without retrying.
                    if (oreex.Number == 3113 || oreex.Number == 3114)
                    {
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
                    return false;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            // Sigue siendo "false", entonces lo intento abrir. Si no puedo, entonces
            // retorna falso; caso contrario es OK.
            try
            {
                // Reached for a closed or broken connection, including the first use right after
                // the connection is constructed.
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
        
        /// <summary>
        /// Loads the login user's row from OPT_USUARIO into the page fields. The id is matched
        /// without regard to case, through a bind parameter. Afterwards, TipoUsuario = -1 means the
        /// caller must treat the login as failed; any other value came from a row.
        /// </summary>
        private void getDatosUsuario(string Usuario)
        {
            // DECODE returns SI for S and NO for every other value, including null, so the three
            // flag columns always hold SI or NO.
            string SQL = @"SELECT TIPO, 
                                        MRU_CONSULTAS,
                                        DECODE(ADMIN_PERMISOS, 'S', 'SI', 'NO'),
                                        DECODE(GUARDA_RESULTADOS, 'S', 'SI', 'NO'),
                                        DECODE(PROGRAMA_REPORTES, 'S', 'SI', 'NO'),
                                        ESTADO,
                                        CONS_SIMULTANEAS,
                                        PASSWORD,
                                        NOMBRE,
                                        FAVORITASWEB
                                   FROM OPT_USUARIO WHERE UPPER(ID_USUARIO) = UPPER(:usuario)";

            // Without an open connection, the user counts as not found.
            if (!IsConnectionOpen(ref this.oraConnection))
            {
                this.TipoUsuario = -1;
                return;
            }

            OracleCommand oraCommand = null;
            try
            {
                oraCommand = new OracleCommand(SQL, this.oraConnection);
                oraCommand.Parameters.Add(new OracleParameter("usuario", Usuario));
                OracleDataReader oraReader = oraCommand.ExecuteReader();
                if (oraReader.Read())
                {
                    // Each column is checked for DBNull before its typed getter runs. The defaults
                    // are: type 4, state INACTIVO, 1 concurrent query, and the upper-cased id for
                    // the name and favourites.
                    if (oraReader.GetValue(0) != System.DBNull.Value)
                        this.TipoUsuario = oraReader.GetInt32(0);
                    else
                        this.TipoUsuario = 4;
                    // Session TipoUsuario is written only when a row exists.
                    Session["TipoUsuario"] = this.TipoUsuario;

                    if (oraReader.GetValue(1) != System.DBNull.Value)
                        this.MRUConsultasUsuario = oraReader.GetString(1);
                    else
                        this.MRUConsultasUsuario = string.Empty;

                    if (oraReader.GetValue(2) != System.DBNull.Value)
                        this.AdmonPermisos = oraReader.GetString(2);
                    else
                        this.AdmonPermisos = "NO";

                    if (oraReader.GetValue(3) != System.DBNull.Value)
                        this.GuardaResultados = oraReader.GetString(3);
                    else
                        this.GuardaResultados = "NO";

                    if (oraReader.GetValue(4) != System.DBNull.Value)
                        this.ProgramaReportes = oraReader.GetString(4);
                    else
                        this.ProgramaReportes = "NO";

                    if (oraReader.GetValue(5) != System.DBNull.Value)
                        this.EstadoUsuario = oraReader.GetString(5);
                    else
                        this.EstadoUsuario = "INACTIVO";

                    if (oraReader.GetValue(6) != System.DBNull.Value)
                        this.ConsultasSimultaneas = oraReader.GetInt32(6);
                    else
                        this.ConsultasSimultaneas = 1;

                    if (oraReader.GetValue(7) != System.DBNull.Value)
                        this.UsuarioPasswd = oraReader.GetString(7);
                    else
                        this.UsuarioPasswd = string.Empty;

                    if (oraReader.GetValue(8) != System.DBNull.Value)
                        this.NombreUsuario = oraReader.GetString(8);
                    else
                        this.NombreUsuario = Usuario.ToUpper();

                    if (oraReader.GetValue(9) != System.DBNull.Value)
                        this.FavoritasWeb = oraReader.GetString(9);
                    else
                        this.FavoritasWeb = Usuario.ToUpper(); 
                }
                else
                {
                    // No row matched, so the fields are reset to restrictive defaults.
                    // NombreUsuario and FavoritasWeb keep whatever they held before.
                    this.TipoUsuario = -1;
                    this.MRUConsultasUsuario = string.Empty;
                    this.AdmonPermisos = "NO";
                    this.GuardaResultados = "NO";
                    this.ProgramaReportes = "NO";
                    this.EstadoUsuario = "INACTIVO";
                    this.ConsultasSimultaneas = 1;
                    this.UsuarioPasswd = string.Empty;
                }
                oraCommand.Dispose();
                oraCommand = null;
                oraReader.Dispose();
                oraReader = null;
            }
            catch (OracleException)
            {
                // On a query error only three fields are reset. EstadoUsuario keeps its prior
                // value, which is null on a fresh page, and the -1 type already makes the caller
                // fail the login.
                oraCommand.Dispose();
                this.TipoUsuario = -1;
                this.MRUConsultasUsuario = string.Empty;
                this.AdmonPermisos = "NO";
            }
        }

        /// <summary>
        /// Caches every OPT_CONSULTA row with HABILWEB = 'S' (id, name and document type) in
        /// Session ListaDocsWeb as a DataTable. On an Oracle error the key is set to null.
        /// </summary>
        private void getDatosDocumentos()
        {
            string SQL = @"SELECT ID_CONSULTA, 
                                        NOMBRE,
                                        TIPODOC
                                   FROM OPT_CONSULTA WHERE HABILWEB = 'S'";

            // Validaciones:

            IsConnectionOpen(ref this.oraConnection);

            try
            {
                OracleCommand oraCommand = new OracleCommand(SQL, this.oraConnection);
                OracleDataReader oraReader = oraCommand.ExecuteReader();

                // Me quedo con una lista de todos los documentos en ORM que pueden ser
                // llamados desde el portal aplicativo (GIRO). Esto para validar cuando
                // se llama a una consulta / reporte / dashboard en específico:
                DataTable ListaDocsWeb = new DataTable("ListaDocsWeb");

                // DataTable.Load consumes the whole reader, so the command and reader can be
                // disposed right after.
                ListaDocsWeb.Load(oraReader);

                oraCommand.Dispose();
                oraCommand = null;
                oraReader.Dispose();
                oraReader = null;

                Session["ListaDocsWeb"] = ListaDocsWeb;
            }
            catch (OracleException)
            {
                Session["ListaDocsWeb"] = null;
            }
        }
        /// <summary>
        /// Returns the TIPODOC of one web-enabled document. It returns empty text for an empty id,
        /// for no matching row and for an Oracle error. Page_Load maps Q, D and R to their pages.
        /// </summary>
        private string getTipoDocumento(string IdDoc)
        {
            if (IdDoc == string.Empty)
                return string.Empty;

            string SQL = "SELECT TIPODOC FROM OPT_CONSULTA WHERE ID_CONSULTA = :idDoc AND HABILWEB = 'S'";

            // Validaciones:
            IsConnectionOpen(ref this.oraConnection);

            string tipoDoc = string.Empty;
            try
            {
                OracleCommand oraCommand = new OracleCommand(SQL, this.oraConnection);
                oraCommand.Parameters.Add(new OracleParameter("idDoc", IdDoc));

                // ExecuteScalar returns null when no row matches, which gives the empty result.
                object result = oraCommand.ExecuteScalar();

                if (result != null && result.ToString().Length > 0)
                {
                    tipoDoc = result.ToString();
                }
                oraCommand.Dispose();
                oraCommand = null;
            }
            catch (OracleException)
            {
                return string.Empty;
            }
            
            return tipoDoc;
        }

        /// <summary>
        /// Identifica la sesión de base de datos con el usuario que ingresó.
        /// </summary>
        public void IdentifySession(string usuario)
        {
            // Without an open connection, the tag is skipped without any message.
            if (!IsConnectionOpen(ref this.oraConnection))
            {
                return;
            }

            // DBMS_APPLICATION_INFO.SET_CLIENT_INFO stores the text as the session's client info,
            // visible in V$SESSION.CLIENT_INFO. Because pooling is off, it applies only to this
            // page's connection.
            OracleCommand oraCommand = new OracleCommand("begin     DBMS_APPLICATION_INFO.SET_CLIENT_INFO(:usuario); end;", this.oraConnection);
            oraCommand.CommandType = CommandType.Text;
            oraCommand.Parameters.Add(new OracleParameter("usuario", usuario));

            try
            {
                // Errors are swallowed. Tagging the session is not required for the login to go
                // ahead.
                oraCommand.ExecuteNonQuery();
            }
            catch (OracleException)
            {
            }
            finally
            {
                oraCommand.Dispose();
                oraCommand = null;
            }
        }

        #region AllORMParameters

        /// <summary>
        ///  Evalúa en la opción de SERVIDORBDALTERNA si existe cadena
        ///  de conexion en parámetros. Si no está en blanco, dicho campo
        ///  se interpreta como el Server ALTERNATIVO al de la cadena de
        ///  conexión en la tabla USUARIOS.
        /// </summary>
        /// <returns></returns>
        private string getParametroBDAlterna()
        {
            // Returns the ALTERNATE_BD value upper-cased, or empty text when the connection is not
            // open, the row is missing or empty, or the query fails. The getters below follow the
            // same shape: a connection check, one ExecuteScalar on OPT_CONFIGURATION, a default
            // for a missing row, and Oracle errors ignored.
            string altBase = string.Empty;

            if (!IsConnectionOpen(ref this.oraConnection))
            {
                return string.Empty;
            }

            OracleCommand oraCommand;
            string SQL =
                "SELECT VALUE FROM OPT_CONFIGURATION WHERE PARAMETER = 'ALTERNATE_BD'";

            oraCommand = new OracleCommand(SQL, this.oraConnection);

            try
            {
                object result = oraCommand.ExecuteScalar();

                if (result != null && result.ToString().Length > 0)
                {
                    altBase = result.ToString();
                }
            }
            catch (OracleException)
            {
            }

            oraCommand.Dispose();
            oraCommand = null;

            // Upper-casing lets the login paths compare this value with the upper-cased login
            // database.
            return altBase.ToUpper();
        }

        /// <summary>
        ///  Evalúa en la opción de Tiempo Máximo de diferencia en la conexión
        ///  a la BD alterna
        /// </summary>
        /// <returns></returns>
        private int getParametroMaxDifBDAlterna()
        {
            // Convert.ToInt32 needs plain integer text. For example, 45 gives 45, while 45s raises
            // a FormatException that the bare catch turns into 0. A closed connection or an Oracle
            // error also gives 0.
            int maxdif = 0;

            if (!IsConnectionOpen(ref this.oraConnection))
            {
                return 0;
            }

            OracleCommand oraCommand;
            string SQL =
                "SELECT VALUE FROM OPT_CONFIGURATION WHERE PARAMETER = 'MAX_SEGS_DIF_BD_ALTERNA'";

            oraCommand = new OracleCommand(SQL, this.oraConnection);

            try
            {
                object result = oraCommand.ExecuteScalar();

                if (result != null && result.ToString() != string.Empty)
                {
                    maxdif = Convert.ToInt32(result.ToString());
                }
            }
            catch (OracleException)
            {
            }
            catch
            {
                maxdif = 0;
            }

            oraCommand.Dispose();
            oraCommand = null;

            return maxdif;
        }

        /// <summary>
        ///  Evalúa en la opción de Mensaje de Conexión a BD Alterna de los
        ///  parámetros del ORM.
        /// </summary>
        /// <returns></returns>
        private string getParametroMensajeBDAlterna()
        {
            // The message is returned upper-cased, so any mixed case entered in the configuration
            // is lost.
            string msgAltBase = string.Empty;

            if (!IsConnectionOpen(ref this.oraConnection))
            {
                return string.Empty;
            }

            OracleCommand oraCommand;
            string SQL =
                "SELECT VALUE FROM OPT_CONFIGURATION WHERE PARAMETER = 'MENSAJE_ALTERNATE_BD'";

            oraCommand = new OracleCommand(SQL, this.oraConnection);

            try
            {
                object result = oraCommand.ExecuteScalar();

                if (result != null && result.ToString().Length > 0)
                {
                    msgAltBase = result.ToString();
                }
            }
            catch (OracleException)
            {
            }

            oraCommand.Dispose();
            oraCommand = null;

            return msgAltBase.ToUpper();
        }

        /// <summary>
        ///  Evalúa en el parámetro de los Schema que no deben de mostrar
        /// </summary>
        /// <returns></returns>
        private string getParametroMetadataExcludedSchemas()
        {
            // When the row is missing or empty, a built-in pipe-separated list of schema names is
            // used instead. On an Oracle error the result stays empty. The returned text is
            // upper-cased.
            string schemas = string.Empty;

            if (!IsConnectionOpen(ref this.oraConnection))
            {
                return string.Empty;
            }

            OracleCommand oraCommand;
            string SQL =
                "SELECT VALUE FROM OPT_CONFIGURATION WHERE PARAMETER = 'METADATA_EXCLUDED_SCHEMAS'";

            oraCommand = new OracleCommand(SQL, this.oraConnection);

            try
            {
                object result = oraCommand.ExecuteScalar();

                if (result != null && result.ToString().Length > 0)
                {
                    schemas = result.ToString();
                }
                else
                {
                    schemas = "SYS|SYSTEM|PUBLIC|SYSMAN|OUTLN|ORACLE|ANONYMOUS|CTXSYS|DBSNMP|MDDATA|MDSYS|DMSYS|OLAPSYS|ORDPLUGINS|ORDSYS|OUTLN|SI_INFORMTN_SCHEMA|DIP|FLOWS_FILES|HR|TSMSYS|XDB|EXFSYS|SCOTT|MGMT_VIEW|WMSYS|WKSYS|WKPROXY|OE|PM|SH|OLAPDBA|OLAPSVR|OLAPSYS|OSE$HTTP$ADMIN|QS|QS_ADM|QS_CB|QS_CBADM|QS_CS|QS_ES|QS_OS|QS_WS|PORTAL30|PORTAL30_DEMO|PORTAL30_PUBLIC|PORTAL30_SSO|PORTAL30_SSO_PS|PORTAL30_SSO_PUBLIC|ODM|ODM_MTR|IX|BI|RMAN";
                }
            }
            catch (OracleException)
            {
            }

            oraCommand.Dispose();
            oraCommand = null;

            return schemas.ToUpper();
        }

        /// <summary>
        ///  Evalúa en la opción de Forzar Recolección de Memoria del parámetro del
        ///  ORM. Si no lo encuentra, lo brinca.
        /// </summary>
        /// <returns></returns>
        private string getParametroForceGC()
        {
            // There are three outcomes: the stored value upper-cased, N for a missing or empty
            // row, or empty text when the connection is closed or the query fails.
            string gc = string.Empty;

            if (!IsConnectionOpen(ref this.oraConnection))
            {
                return string.Empty;
            }

            OracleCommand oraCommand;
            string SQL =
                "SELECT VALUE FROM OPT_CONFIGURATION WHERE PARAMETER = 'FORCE_GARBAGE_COLLECTION'";

            oraCommand = new OracleCommand(SQL, this.oraConnection);

            try
            {
                object result = oraCommand.ExecuteScalar();

                if (result != null && result.ToString().Length > 0)
                {
                    gc = result.ToString().ToUpper();
                }
                else
                {
                    gc = "N";
                }
            }
            catch (OracleException)
            {
            }

            oraCommand.Dispose();
            oraCommand = null;

            return gc;
        }

        /// <summary>
        /// Carga el parámetro con el delimitador de campos de la cadena csv.
        /// </summary>
        private string getParametroCSVListSeparator()
        {
            // The value is not upper-cased, because it is a literal delimiter. A missing row falls
            // back to the list separator of the request thread's current culture, for example a
            // comma under en-US. An Oracle error or a closed connection gives empty text.
            string separator = string.Empty;

            if (!IsConnectionOpen(ref this.oraConnection))
            {
                return string.Empty;
            }

            OracleCommand oraCommand;
            string SQL =
                "SELECT VALUE FROM OPT_CONFIGURATION WHERE PARAMETER = 'LIST_SEPARATOR'";

            oraCommand = new OracleCommand(SQL, this.oraConnection);

            try
            {
                object result = oraCommand.ExecuteScalar();

                if (result != null && result.ToString().Length > 0)
                {
                    separator = result.ToString();
                }
                else
                    separator = CultureInfo.CurrentCulture.TextInfo.ListSeparator.ToString();
            }
            catch (OracleException)
            {
            }

            oraCommand.Dispose();
            oraCommand = null;

            return separator;
        }

        /// <summary>
        /// Carga el parámetro que evalúa si los campos de la cadena csv deben ser "encapsulados" con comilla doble.
        /// </summary>
        private bool getParametroCSVQuoteString()
        {
            // Only S or Y, after upper-casing, mean true. A missing row defaults to S and a closed
            // connection returns true. An Oracle error, however, leaves the text empty and so
            // returns false.
            string quote = string.Empty;

            if (!IsConnectionOpen(ref this.oraConnection))
            {
                return true;
            }

            OracleCommand oraCommand;
            string SQL =
                "SELECT VALUE FROM OPT_CONFIGURATION WHERE PARAMETER = 'QUOTE_STRINGS_WITH_SEPARATORS'";

            oraCommand = new OracleCommand(SQL, this.oraConnection);

            try
            {
                object result = oraCommand.ExecuteScalar();

                if (result != null && result.ToString().Length > 0)
                {
                    quote = result.ToString().ToUpper();
                }
                else
                {
                    quote = "S";
                }
            }
            catch (OracleException)
            {
            }

            oraCommand.Dispose();
            oraCommand = null;

            if (quote == "S" || quote == "Y")
            {
                return true;
            }

            return false;
        }

        // 19.2.11.2024: - Permisos adicionales para el rol Analista.
        //               - Nuevas características para editor de SQL.
        private bool getParametroAnalystsAllowedToViewAll()
        {
            // Follows the same rules as getParametroCSVQuoteString. S or Y give true, a missing
            // row or closed connection gives true, and an Oracle error gives false.
            string retorno = string.Empty;

            if (!IsConnectionOpen(ref this.oraConnection))
            {
                return true;
            }

            OracleCommand oraCommand;
            string SQL =
                "SELECT VALUE FROM OPT_CONFIGURATION WHERE PARAMETER = 'ANALYSTS_ALLOWED_TO_VIEW_ALL'";

            oraCommand = new OracleCommand(SQL, this.oraConnection);

            try
            {
                object result = oraCommand.ExecuteScalar();

                if (result != null && result.ToString().Length > 0)
                {
                    retorno = result.ToString().ToUpper();
                }
                else
                {
                    retorno = "S";
                }
            }
            catch (OracleException)
            {
            }

            oraCommand.Dispose();
            oraCommand = null;

            if (retorno == "S" || retorno == "Y")
            {
                return true;
            }

            return false;
        }

        private string getParametroValidateQuerySyntax()
        {
            // Returns the stored value upper-cased, N for a closed connection or a missing row,
            // and empty text on an Oracle error.
            string retorno = string.Empty;

            if (!IsConnectionOpen(ref this.oraConnection))
            {
                return "N";
            }

            OracleCommand oraCommand;
            string SQL =
                "SELECT VALUE FROM OPT_CONFIGURATION WHERE PARAMETER = 'VALIDATE_QUERY_SYNTAX'";

            oraCommand = new OracleCommand(SQL, this.oraConnection);

            try
            {
                object result = oraCommand.ExecuteScalar();

                if (result != null && result.ToString().Length > 0)
                {
                    retorno = result.ToString().ToUpper();
                }
                else
                {
                    retorno = "N";
                }
            }
            catch (OracleException)
            {
            }

            oraCommand.Dispose();
            oraCommand = null;

            return retorno;
        }

        private string getParametroOracleServerSyntaxVersion()
        {
            // The fallback Oracle10 keeps its mixed case, while a stored value is upper-cased, so
            // a configured oracle10 comes back as ORACLE10. An Oracle error gives empty text.
            string retorno = string.Empty;

            if (!IsConnectionOpen(ref this.oraConnection))
            {
                return "Oracle10";
            }

            OracleCommand oraCommand;
            string SQL =
                "SELECT VALUE FROM OPT_CONFIGURATION WHERE PARAMETER = 'ORACLE_SERVER_SYNTAX_VERSION'";

            oraCommand = new OracleCommand(SQL, this.oraConnection);

            try
            {
                object result = oraCommand.ExecuteScalar();

                if (result != null && result.ToString().Length > 0)
                {
                    retorno = result.ToString().ToUpper();
                }
                else
                {
                    retorno = "Oracle10";
                }
            }
            catch (OracleException)
            {
            }

            oraCommand.Dispose();
            oraCommand = null;

            return retorno;
        }

        private string getParametroAllowSaveQueryWithInvalidSyntax()
        {
            // The two fallbacks differ: a closed connection gives N, but a missing or empty row
            // gives S. An Oracle error gives empty text. A stored value is upper-cased.
            string retorno = string.Empty;

            if (!IsConnectionOpen(ref this.oraConnection))
            {
                return "N";
            }

            OracleCommand oraCommand;
            string SQL =
                "SELECT VALUE FROM OPT_CONFIGURATION WHERE PARAMETER = 'ALLOW_SAVE_QUERY_WITH_INVALID_SYNTAX'";

            oraCommand = new OracleCommand(SQL, this.oraConnection);

            try
            {
                object result = oraCommand.ExecuteScalar();

                if (result != null && result.ToString().Length > 0)
                {
                    retorno = result.ToString().ToUpper();
                }
                else
                {
                    retorno = "S";
                }
            }
            catch (OracleException)
            {
            }

            oraCommand.Dispose();
            oraCommand = null;

            return retorno;
        }
        // 02.8.10.2024 - Conexiones automáticas.
        private string getParametroAutoSaveDefaultPath()
        {
            // The stored path is returned upper-cased. A missing row, a closed connection or an
            // Oracle error all give empty text.
            string retorno = string.Empty;

            if (!IsConnectionOpen(ref this.oraConnection))
            {
                return string.Empty;
            }

            OracleCommand oraCommand;
            string SQL =
                "SELECT VALUE FROM OPT_CONFIGURATION WHERE PARAMETER = 'AUTOSAVE_DEFAULT_PATH'";

            oraCommand = new OracleCommand(SQL, this.oraConnection);

            try
            {
                object result = oraCommand.ExecuteScalar();

                if (result != null && result.ToString().Length > 0)
                {
                    retorno = result.ToString().ToUpper();
                }
                else
                {
                    retorno = string.Empty;
                }
            }
            catch (OracleException)
            {
            }

            oraCommand.Dispose();
            oraCommand = null;

            return retorno;
        }
        // 25.8.10.2024 - Mensaje de archivo generado en servidor: se agrega: AUTOSAVE_GENERATED_FILE_MESSAGE.
        private string getParametroAutoSaveGeneratedFileMessage()
        {
            // Starts at S, so a closed connection, a missing row and an Oracle error all yield S.
            // A stored value is upper-cased.
            string retorno = "S";

            if (!IsConnectionOpen(ref this.oraConnection))
            {
                return "S";
            }

            OracleCommand oraCommand;
            string SQL =
                "SELECT VALUE FROM OPT_CONFIGURATION WHERE PARAMETER = 'AUTOSAVE_GENERATED_FILE_MESSAGE'";

            oraCommand = new OracleCommand(SQL, this.oraConnection);

            try
            {
                object result = oraCommand.ExecuteScalar();

                if (result != null && result.ToString().Length > 0)
                {
                    retorno = result.ToString().ToUpper();
                }
                else
                {
                    retorno = "S";
                }
            }
            catch (OracleException)
            {
            }

            oraCommand.Dispose();
            oraCommand = null;

            return retorno;
        }

        /// <summary>
        ///  Evalúa en la opción de Inicializar el Dispatcher del ORM cuando se inicie el servidor.
        /// </summary>
        /// <returns></returns>
        private string getParametroIniciarPostExecDispatcher()
        {
            // The value is not upper-cased. A closed connection or a missing row gives S, and an
            // Oracle error gives empty text.
            string iniciarPostExec = string.Empty;

            if (!IsConnectionOpen(ref this.oraConnection))
            {
                return "S";
            }

            OracleCommand oraCommand;
            string SQL =
                "SELECT VALUE FROM OPT_CONFIGURATION WHERE PARAMETER = 'INICIAR_POST_EXEC_DISPATCHER'";

            oraCommand = new OracleCommand(SQL, this.oraConnection);

            try
            {
                object result = oraCommand.ExecuteScalar();

                if (result != null && result.ToString().Length > 0)
                {
                    iniciarPostExec = result.ToString();
                }
                else
                {
                    iniciarPostExec = "S";
                }
            }
            catch (OracleException)
            {
            }

            oraCommand.Dispose();
            oraCommand = null;

            return iniciarPostExec;
        }
        /// <summary>
        /// Obtiene el parámetro "Intervalo de Verificación del Dispatcher (En Segundos)"
        /// </summary>
        /// <returns>El valor por default es "120" (2 minutos)</returns>
        private int getParametroDispatcherInterval()
        {
            // The value 120 survives a closed connection, a missing row, an Oracle error and
            // unparseable text. A stored 300 gives 300.
            int interval = 120; // 120 segundos por defecto.

            if (!IsConnectionOpen(ref this.oraConnection))
                return interval;


            OracleCommand oraCommand;
            string SQL =
                "SELECT VALUE FROM OPT_CONFIGURATION WHERE PARAMETER = 'POST_EXEC_DISPATCHER_INTERVAL'";

            oraCommand = new OracleCommand(SQL, this.oraConnection);

            try
            {
                object result = oraCommand.ExecuteScalar();

                if (result != null && result.ToString() != string.Empty)
                {
                    interval = Convert.ToInt32(result.ToString());
                }
            }
            catch (OracleException)
            {
            }
            catch
            {
                interval = 120;
            }

            oraCommand.Dispose();
            oraCommand = null;

            return interval;
        }
        /// <summary>
        /// Obtiene el parámetro "Mostrar Alerta cuando Dispatcher encuentra una Tarea con problemas".
        /// </summary>
        /// <returns></returns>
        private string getParametroShowTaskAlerts()
        {
            // E is the fallback for every failure. A stored value is returned as is, without
            // upper-casing.
            string alertas = "E";

            if (!IsConnectionOpen(ref this.oraConnection))
            {
                return alertas;
            }

            OracleCommand oraCommand;
            string SQL = "SELECT VALUE FROM OPT_CONFIGURATION WHERE PARAMETER = 'SHOW_TASK_ALERTS'";

            oraCommand = new OracleCommand(SQL, this.oraConnection);

            try
            {
                object result = oraCommand.ExecuteScalar();

                if (result != null && result.ToString() != string.Empty)
                {
                    alertas = result.ToString();
                }
            }
            catch (OracleException)
            {
            }

            oraCommand.Dispose();
            oraCommand = null;

            return alertas;
        }
        /// <summary>
        /// Obtiene el parámetro "Máxima cantidad de procesos concurrentes al ejecutar Tareas".
        /// </summary>
        /// <returns>El valor por default es "0" (sin restricción).</returns>
        private int getParametroDefaultMaxConcurrentExec()
        {
            int maxexec = 0; // El cero indica: sin restricción. Valor no válido también indica sin restricción.

            if (!IsConnectionOpen(ref this.oraConnection))
                return maxexec;


            OracleCommand oraCommand;
            string SQL =
                "SELECT VALUE FROM OPT_CONFIGURATION WHERE PARAMETER = 'DEFAULT_MAX_CONCURRENT_EXEC'";

            oraCommand = new OracleCommand(SQL, this.oraConnection);

            try
            {
                object result = oraCommand.ExecuteScalar();

                if (result != null && result.ToString() != string.Empty)
                {
                    // Text that is not a plain integer, such as 4.5 or four, makes Convert.ToInt32
                    // throw, and the bare catch resets the value to 0.
                    maxexec = Convert.ToInt32(result.ToString());
                }
            }
            catch (OracleException)
            {
            }
            catch
            {
                maxexec = 0;
            }

            oraCommand.Dispose();
            oraCommand = null;

            return maxexec;
        }

        private string getParametroAutoRecoverSession()
        {
            // Returned as stored, not upper-cased. IsConnectionOpen skips its probe only for an
            // exact N, so a stored n keeps the probe running. This getter itself runs while the
            // field is still empty, so its own connection check also runs the probe.
            string autoReconect = "N";

            if (!IsConnectionOpen(ref this.oraConnection))
            {
                return autoReconect;
            }

            OracleCommand oraCommand;
            string SQL =
                "SELECT VALUE FROM OPT_CONFIGURATION WHERE PARAMETER = 'AUTO_RECOVER_SESSION'";

            oraCommand = new OracleCommand(SQL, this.oraConnection);

            try
            {
                object result = oraCommand.ExecuteScalar();

                if (result != null && result.ToString() != string.Empty)
                {
                    autoReconect = result.ToString();
                }
            }
            catch (OracleException)
            {
            }

            oraCommand.Dispose();
            oraCommand = null;

            return autoReconect;
        }

        /// <summary>
        /// Keeps every key of ConnectionString, including the credentials and Pooling, and replaces
        /// only Data Source. For example, a string with Data Source=DBPROD and BDAlterna DBREP
        /// yields the same string with Data Source=DBREP.
        /// </summary>
        private string getConnectionDatos(string BDAlterna)
        {
            OracleConnectionStringBuilder connDatos = new OracleConnectionStringBuilder(ConnectionString);
            connDatos["Data Source"] = BDAlterna;
            return connDatos.ConnectionString;
        }

        #endregion
    }

}
