/*
 * Tests entry from the portal through an encrypted authCnxId token, and the web services used at
 * sign-in. Token encrypts and URL-encodes a text of the form user;document;third field;expiry, and
 * Vigente gives an expiry one hour ahead. Valid tokens should land on the viewer for the
 * document's type. Expired, wrongly sourced, userless or unreadable ones should leave the login
 * form and no session. The service tests change both the site's and the sign-in service's
 * configuration, with the service blocks nested inside the site block.
 */
using System;
using System.Web;
using Xunit;

namespace ORMWeb.Tests
{
    /// <summary>Portal entry and the sign-in web services (issue 6).</summary>
    public class PortalTests
    {
        private const string AplInfo = "orm/nigyu1Mw0us=";

        private static string Token(string texto)
        {
            // Encrypted and then URL-encoded, so characters of the encrypted text that are not
            // safe in a query string survive the request.
            return HttpUtility.UrlEncode(ORM.Clases.Utils.Encrypt(texto, true, "<ENCRYPTION_KEY>"));
        }

        private static string Vigente()
        {
            // Uses local time. An hour ahead keeps the token valid for the whole test.
            return DateTime.Now.AddHours(1).ToString("yyyy/MM/dd HH:mm:ss");
        }

        [Fact]
        public void EntradaDesdeElPortal()
        {
            using (Navegador.Configurar("ORMAuthAplInfo", AplInfo))
            using (Navegador nav = new Navegador())
            {
                // Document 1 opens the query page, 5 the dashboard page and 7 the report page, so
                // the redirect follows the document's type.
                nav.Get("default.aspx?authCnxId=" + Token("ana;1;GIRO;" + Vigente()));
                Assert.EndsWith("/ConsultaORM.aspx", nav.Url);
                Assert.Contains("Ventas por cliente", nav.Html);
                nav.Get("default.aspx?authCnxId=" + Token("ana;5;GTALENT;" + Vigente()));
                Assert.EndsWith("/DashboardORM.aspx", nav.Url);
                nav.Get("default.aspx?authCnxId=" + Token("ana;7;GIRO;" + Vigente()));
                Assert.EndsWith("/ReportORM.aspx", nav.Url);
                // A document not enabled for the web has no type.
                nav.Get("default.aspx?authCnxId=" + Token("ana;10;GIRO;" + Vigente()));
                Assert.EndsWith("/inicioORM.aspx", nav.Url);
            }
            using (Navegador.Configurar("ORMAuthAplInfo", AplInfo))
            using (Navegador nav = new Navegador())
            using (Navegador portal = new Navegador(nav))
            {
                // The login form open in another tab still logs in after an entry from the portal.
                nav.Get("default.aspx");
                // The portal tab shares cookies, so its entry changes the same server session the
                // open form belongs to.
                portal.Get("default.aspx?authCnxId=" + Token("ana;1;GIRO;" + Vigente()));
                Assert.EndsWith("/ConsultaORM.aspx", portal.Url);
                // This posts the form loaded before the portal entry, with its older hidden state.
                nav.Postback("btnLogin", "", "txtUsuario", "ana", "txtClave", "ana123");
                Assert.EndsWith("/inicioORM.aspx", nav.Url);
            }
            using (Navegador.Configurar("ORMAuthAplInfo", AplInfo))
            {
                string[] rechazados =
                {
                    Token("ana;1;GIRO;" + DateTime.Now.AddHours(-1).ToString("yyyy/MM/dd HH:mm:ss")),
                    Token("ana;1;SAP;" + Vigente()),
                    Token(";1;GIRO;" + Vigente()),
                    "no-es-un-token"
                };
                // Each rejected token gets a fresh browser, so an earlier session cannot make a
                // later token look accepted.
                foreach (string token in rechazados)
                {
                    using (Navegador nav = new Navegador())
                    {
                        nav.Get("default.aspx?authCnxId=" + token);
                        Assert.Contains("txtUsuario", nav.Html);
                        nav.Get("inicioORM.aspx");
                        Assert.EndsWith("/default.aspx", nav.Url);
                    }
                }
            }
        }

        [Fact]
        public void ServicioDeValidacionDelCliente()
        {
            using (Navegador.Configurar("UseAuthenticationWebService", "YES"))
            {
                // The sign-in service is set to accept exactly these credentials. The next block
                // sets another password, so the same login must then be refused.
                using (Navegador.ConfigurarServicios("AuthUser", "ana", "AuthPassword", "ana123"))
                using (Navegador nav = new Navegador())
                {
                    nav.Login("ana", "ana123");
                    Assert.EndsWith("/inicioORM.aspx", nav.Url);
                }
                using (Navegador.ConfigurarServicios("AuthUser", "ana", "AuthPassword", "otra"))
                using (Navegador nav = new Navegador())
                {
                    nav.Login("ana", "ana123");
                    Assert.Contains("Usuario y/o Contraseña inválidos", nav.Html);
                }
            }
        }

        [Fact]
        public void UsuarioDeAplicacionPorServicio()
        {
            using (Navegador.Configurar("ORMAuthenticationType", "3"))
            {
                // The application user info comes from the service here. In the next block,
                // without it, the same login is refused.
                using (Navegador.ConfigurarServicios("ORMAplUserInfo", AplInfo))
                using (Navegador nav = new Navegador())
                {
                    nav.Login("luis", "cualquiera");
                    Assert.EndsWith("/inicioORM.aspx", nav.Url);
                }
                using (Navegador nav = new Navegador())
                {
                    nav.Login("luis", "cualquiera");
                    Assert.Contains("Usuario y/o Contraseña inválidos", nav.Html);
                }
            }
        }
    }
}
