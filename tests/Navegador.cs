/*
 * A small HTTP client that acts as a browser against the site under test, plus static helpers for
 * the database and the site's configuration. Every page request goes through Enviar, which records
 * the response, final URL, raw source and decoded text. Postback and Callback build their form
 * from the raw source of the last page, so a page must be loaded first. Sql and Sesiones each open
 * their own short connection. Configurar rewrites a Web.config, waits for the restart and returns
 * an object that restores the file on disposal. Parallel test runs are off because all tests share
 * one site, one database and these files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ORMWeb.Tests
{
    /// <summary>
    /// Drives the running site as a browser does: GET, postbacks and client callbacks, with cookies.
    /// </summary>
    public class Navegador : IDisposable
    {
        public const string Sitio = "http://127.0.0.1:8090/";
        /// <summary>
        /// Pooling is off, so each Sql call's connection really ends when it is disposed rather
        /// than staying in a pool.
        /// </summary>
        public const string BaseDatos = "Host=127.0.0.1;Port=5432;Database=orm;Username=orm;Password=orm;Pooling=false";

        /// <summary>
        /// Shared with any Navegador built from this one, so both send the same session cookie.
        /// </summary>
        private readonly CookieContainer cookies;
        private readonly HttpClient cliente;
        /// <summary>
        /// Raw page source, kept undecoded so that input tags and attribute values can be matched
        /// by regular expressions before entities are decoded.
        /// </summary>
        private string fuente;
        /// <summary>The page's text with HTML entities decoded.</summary>
        public string Html { get; private set; }
        public string Url { get; private set; }
        public HttpResponseMessage Respuesta { get; private set; }

        public Navegador() : this(new CookieContainer())
        {
        }

        /// <summary>Another tab of the same browser: it shares the cookies, and so the session.</summary>
        public Navegador(Navegador otra) : this(otra.cookies)
        {
        }

        private Navegador(CookieContainer cookies)
        {
            this.cookies = cookies;
            // The handler stores response cookies in the container and sends them on later
            // requests. It follows redirects by default, which is why Url ends up on the final
            // page.
            cliente = new HttpClient(new HttpClientHandler { CookieContainer = cookies });
            cliente.Timeout = TimeSpan.FromSeconds(120);
        }

        public string Get(string pagina)
        {
            return Enviar(new HttpRequestMessage(HttpMethod.Get, Sitio + pagina));
        }

        /// <summary>Posts the current form back, with the given fields replaced or added.</summary>
        public string Postback(string eventTarget, string eventArgument = "", params string[] campos)
        {
            // Starts from every input of the last page, so hidden state such as view state is
            // posted back. It then sets the fields the server reads to find which control raised
            // the event. Example: Postback("btnLogin", "", "txtUsuario", "x") keeps all inputs and
            // replaces only txtUsuario.
            Dictionary<string, string> datos = CamposFormulario(campos);
            datos["__EVENTTARGET"] = eventTarget;
            datos["__EVENTARGUMENT"] = eventArgument;
            return Enviar(new HttpRequestMessage(HttpMethod.Post, Url) { Content = new FormUrlEncodedContent(datos) });
        }

        /// <summary>Raises a client callback on a control and returns its result.</summary>
        public string Callback(string control, string parametro, params string[] campos)
        {
            Dictionary<string, string> datos = CamposFormulario(campos);
            datos["__CALLBACKID"] = control;
            datos["__CALLBACKPARAM"] = parametro;
            // Sent directly rather than through Enviar, so Url, Html and the source stay those of
            // the page holding the control.
            HttpResponseMessage respuesta = cliente.PostAsync(Url, new FormUrlEncodedContent(datos)).Result;
            string cuerpo = respuesta.Content.ReadAsStringAsync().Result;
            // A body starting with "e" is treated as a server error, and the test fails with the
            // body as its message.
            Assert.False(cuerpo.StartsWith("e"), cuerpo);
            // A body with a length prefix, such as "3|abcXYZ", has the prefix (2 characters) plus
            // 3 more skipped, leaving "XYZ". Without a prefix only the first character is dropped.
            Match m = Regex.Match(cuerpo, @"^(\d+)\|");
            return HttpUtility.HtmlDecode(m.Success ? cuerpo.Substring(m.Length + int.Parse(m.Groups[1].Value)) : cuerpo.Substring(1));
        }

        /// <summary>The value of the input with that name, null when the page has none.</summary>
        public string Valor(string nombre)
        {
            // Matches the first input tag whose name is exactly this one. The name is escaped
            // because ASP.NET names contain $.
            Match m = Regex.Match(fuente, "<input[^>]*name=\"" + Regex.Escape(nombre) + "\"[^>]*>");
            if (!m.Success)
            {
                return null;
            }
            Match v = Regex.Match(m.Value, "value=\"([^\"]*)\"");
            // An input with no value attribute gives an empty string rather than null, so it is
            // still posted.
            return v.Success ? HttpUtility.HtmlDecode(v.Groups[1].Value) : string.Empty;
        }

        public string Login(string usuario, string clave)
        {
            // Loading the login page first gives fresh form state to post back.
            Get("default.aspx");
            return Postback("btnLogin", "", "txtUsuario", usuario, "txtClave", clave);
        }

        private Dictionary<string, string> CamposFormulario(string[] campos)
        {
            Dictionary<string, string> datos = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(fuente, "<input[^>]*>"))
            {
                // A missing type attribute yields an empty string, so such inputs are kept.
                string tipo = Regex.Match(m.Value, "type=\"([^\"]*)\"").Groups[1].Value;
                Match nombre = Regex.Match(m.Value, "name=\"([^\"]*)\"");
                // Submit and plain buttons are left out, because posting a submit button's name
                // raises its click; only the fields passed in should do that.
                if (nombre.Success && tipo != "submit" && tipo != "button")
                {
                    datos[nombre.Groups[1].Value] = Valor(nombre.Groups[1].Value);
                }
            }
            // Fields come as name/value pairs. A trailing name with no value is ignored.
            for (int i = 0; i + 1 < campos.Length; i += 2)
            {
                datos[campos[i]] = campos[i + 1];
            }
            return datos;
        }

        private string Enviar(HttpRequestMessage peticion)
        {
            Respuesta = cliente.SendAsync(peticion).Result;
            // Taken from the request the handler finally sent, so after a redirect it is the
            // target page.
            Url = Respuesta.RequestMessage.RequestUri.ToString();
            fuente = Respuesta.Content.ReadAsStringAsync().Result;
            Html = HttpUtility.HtmlDecode(fuente);
            return Html;
        }

        public void Dispose()
        {
            cliente.Dispose();
        }

        #region Base de datos y configuración

        public static object Sql(string sql, params object[] valores)
        {
            using (NpgsqlConnection cnx = new NpgsqlConnection(BaseDatos))
            {
                cnx.Open();
                using (NpgsqlCommand cmd = new NpgsqlCommand(sql, cnx))
                {
                    for (int i = 0; i < valores.Length; i++)
                    {
                        cmd.Parameters.AddWithValue("p" + i, valores[i] ?? DBNull.Value);
                    }
                    return cmd.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// The role's database sessions, once they are at most the given count or two seconds have passed
        /// (a session closed by the site ends a moment later).
        /// </summary>
        public static long Sesiones(string usuario, long maximo = long.MaxValue)
        {
            long sesiones = 0;
            // Up to 20 reads 100 ms apart. With the default maximum the first read already
            // qualifies. Otherwise the last count is returned even if it is still above maximo,
            // and the caller's assertion decides.
            for (int i = 0; i < 20; i++)
            {
                // Counts rows of pg_stat_activity for that role, which is one per server backend.
                sesiones = (long)Sql("SELECT count(*) FROM pg_stat_activity WHERE usename = @p0", usuario);
                if (sesiones <= maximo)
                {
                    break;
                }
                System.Threading.Thread.Sleep(100);
            }
            return sesiones;
        }

        /// <summary>
        /// Sets appSettings of a Web.config until disposed; the application restarts.
        /// </summary>
        private static IDisposable Reescribir(string webConfig, string[] valores)
        {
            string original = File.ReadAllText(webConfig);
            string nuevo = original;
            for (int i = 0; i + 1 < valores.Length; i += 2)
            {
                // Replaces the value of a key already in the file, and adds no missing key. Dollar
                // signs in the new value are doubled so they are not read as group references.
                // Example: "DebugMode", "yes" turns key="DebugMode" value="..." into value="yes".
                nuevo = Regex.Replace(nuevo, "(key=\"" + valores[i] + "\" value=\")[^\"]*\"", "${1}" + valores[i + 1].Replace("$", "$$") + "\"");
            }
            // Writing the file makes the site restart, and EsperarSitio waits for it before the
            // test continues.
            File.WriteAllText(webConfig, nuevo);
            EsperarSitio();
            // The closure holds the original text, so disposal writes back exactly what was there
            // and waits for the restart again.
            return new Restaurar(() => { File.WriteAllText(webConfig, original); EsperarSitio(); });
        }

        public static IDisposable Configurar(params string[] valores)
        {
            return Reescribir(RutaRepositorio("src/Web.config"), valores);
        }

        /// <summary>The same for the sign-in stand-ins' Web.config.</summary>
        public static IDisposable ConfigurarServicios(params string[] valores)
        {
            return Reescribir(RutaRepositorio("stubs/AuthServices/Web.config"), valores);
        }

        private static string RutaRepositorio(string ruta)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries to the first folder that holds README.md, treated as
            // the repository root.
            while (!File.Exists(Path.Combine(dir, "README.md")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            return Path.Combine(dir, ruta);
        }

        private static void EsperarSitio()
        {
            // The pause gives the restart time to begin. Each request then waits up to 120 seconds
            // until both the site and the sign-in web service answer.
            System.Threading.Thread.Sleep(3000);
            using (HttpClient c = new HttpClient())
            {
                c.Timeout = TimeSpan.FromSeconds(120);
                c.GetAsync(Sitio + "default.aspx").Wait();
                c.GetAsync("http://127.0.0.1:8091/ORM_Authentication.asmx?WSDL").Wait();
            }
        }

        /// <summary>
        /// Runs the given action when disposed, so a using block can undo a configuration change.
        /// </summary>
        private class Restaurar : IDisposable
        {
            private readonly Action accion;

            public Restaurar(Action accion)
            {
                this.accion = accion;
            }

            public void Dispose()
            {
                accion();
            }
        }

        #endregion
    }
}
