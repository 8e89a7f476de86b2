/*
 * Covers the login page and what the master page shows after signing in, under each authentication
 * setting. Each test drives a fresh Navegador through Login, which loads the form and posts it
 * back, and reads the outcome from the final URL and the page text. Settings are switched with
 * Navegador.Configurar in using blocks, so Web.config is restored and the site restarted when each
 * block ends. Database changes are undone in finally blocks. The tests expect authentication types
 * 2, 3 and 4 to check a stored password, only the ACTIVO flag, and a directory bind, in that
 * order.
 */
using System;
using Xunit;

namespace ORMWeb.Tests
{
    /// <summary>Log in (default.aspx), settings read after login and the master page (issue 2).</summary>
    public class LoginTests
    {
        [Fact]
        public void LoginConClaveDeBaseDeDatosAbreInicio()
        {
            using (Navegador nav = new Navegador())
            {
                // Counted before login, so the later check can tell whether logging in left extra
                // sessions for the role.
                long sesiones = Navegador.Sesiones("ana");
                nav.Login("ana", "ana123");
                Assert.EndsWith("/inicioORM.aspx", nav.Url);
                Assert.Contains("Ana López", nav.Html);
                Assert.Contains(DateTime.Now.Year.ToString(), nav.Html);
                // With no document chosen yet, the start page shows this prompt.
                Assert.Contains("Debe seleccionar un documento para abrir", nav.Html);
                // The login page and the master close the connections they opened.
                Assert.True(Navegador.Sesiones("ana", sesiones) <= sesiones);
            }
            // A password with a semicolon is a value of the connection string, not part of its text.
            Navegador.Sql("ALTER ROLE ana PASSWORD 'ana;123'");
            // The finally block puts the original password back so that later tests logging in as
            // this role still succeed.
            try
            {
                using (Navegador nav = new Navegador())
                {
                    nav.Login("ana", "ana;123");
                    Assert.EndsWith("/inicioORM.aspx", nav.Url);
                }
            }
            finally
            {
                Navegador.Sql("ALTER ROLE ana PASSWORD 'ana123'");
            }
        }

        [Fact]
        public void LoginRechazado()
        {
            using (Navegador nav = new Navegador())
            {
                nav.Login("ana", "equivocada");
                Assert.Contains("Usuario y/o Contraseña inválidos", nav.Html);
                Assert.Contains("ShowPopup();", nav.Html);
                // Each empty field has its own message, shown instead of the generic rejection.
                nav.Login("", "ana123");
                Assert.Contains("Debe ingresar el Código del Usuario", nav.Html);
                nav.Login("ana", "");
                Assert.Contains("Debe ingresar la Contraseña", nav.Html);
                // A database login with no OPT_USUARIO row, and a user that is not ACTIVO:
                nav.Login("nadie", "nadie123");
                Assert.Contains("Usuario y/o Contraseña inválidos", nav.Html);
                nav.Login("pedro", "pedro123");
                Assert.Contains("Usuario y/o Contraseña inválidos", nav.Html);
            }
        }

        [Fact]
        public void LoginConUsuarioDeAplicacion()
        {
            // ORMAuthAplInfo: "orm/" + Utils.Encrypt("orm", true, key + "ORM").
            using (Navegador.Configurar("ORMAuthenticationType", "2", "ORMAuthAplInfo", "orm/nigyu1Mw0us="))
            using (Navegador nav = new Navegador())
            {
                // Type 2: the stored password of the user must match.
                nav.Login("maria", "otra");
                Assert.Contains("Usuario y/o Contraseña inválidos", nav.Html);
                // The same user with the stored password gets in, and the master page shows that
                // user's full name.
                nav.Login("maria", "maria");
                Assert.EndsWith("/inicioORM.aspx", nav.Url);
                Assert.Contains("María Pérez", nav.Html);
            }
            // A separate Configurar block: disposing the previous one restored the original file,
            // so this block starts from the original settings plus its own.
            using (Navegador.Configurar("ORMAuthenticationType", "3", "ORMAuthAplInfo", "orm/nigyu1Mw0us="))
            using (Navegador nav = new Navegador())
            {
                // Type 3: no stored-password check, the user only has to be ACTIVO.
                nav.Login("luis", "cualquiera");
                Assert.EndsWith("/inicioORM.aspx", nav.Url);
                Assert.Contains("Luis Gómez", nav.Html);
            }
        }

        [Fact]
        public void LoginContraElDirectorio()
        {
            // The directory stand-in (stubs/LdapDirectory) holds luis with the password "directorio1".
            using (Navegador.Configurar("ORMAuthenticationType", "4", "ORMAuthAplInfo", "orm/nigyu1Mw0us="))
            using (Navegador nav = new Navegador())
            {
                // Under type 4 a database password does not count, and a login held only in the
                // database is refused too. Only the directory password opens a session.
                nav.Login("luis", "luis123");
                Assert.Contains("Usuario y/o Contraseña inválidos", nav.Html);
                nav.Login("ana", "ana123");
                Assert.Contains("Usuario y/o Contraseña inválidos", nav.Html);
                nav.Login("luis", "directorio1");
                Assert.EndsWith("/inicioORM.aspx", nav.Url);
                Assert.Contains("Luis Gómez", nav.Html);
            }
        }

        [Fact]
        public void LoginContraElDirectorioConDominio()
        {
            // The bind name is user@domain: the directory's domain is orm.local.
            using (Navegador.Configurar("ORMAuthenticationType", "4", "ORMAuthAplInfo", "orm/nigyu1Mw0us=", "AuthenticationLDAPDomain", "orm.local"))
            using (Navegador nav = new Navegador())
            {
                nav.Login("luis", "otra");
                Assert.Contains("Usuario y/o Contraseña inválidos", nav.Html);
                nav.Login("luis", "directorio1");
                Assert.EndsWith("/inicioORM.aspx", nav.Url);
                Assert.Contains("Luis Gómez", nav.Html);
            }
            // With a different domain the same credentials fail, which shows that the domain is
            // part of the name sent to the directory.
            using (Navegador.Configurar("ORMAuthenticationType", "4", "ORMAuthAplInfo", "orm/nigyu1Mw0us=", "AuthenticationLDAPDomain", "otro.local"))
            using (Navegador nav = new Navegador())
            {
                nav.Login("luis", "directorio1");
                Assert.Contains("Usuario y/o Contraseña inválidos", nav.Html);
            }
        }

        [Fact]
        public void DirectorioSinServidorAvisa()
        {
            // An empty host is reported as soon as the login page loads, before any credentials
            // are posted.
            using (Navegador.Configurar("ORMAuthenticationType", "4", "AuthenticationLDAPHost", ""))
            using (Navegador nav = new Navegador())
            {
                nav.Get("default.aspx");
                Assert.Contains("no se ha indicado la dirección del servidor", nav.Html);
            }
        }

        [Fact]
        public void BaseDeDatosAlternaNoImpideElIngreso()
        {
            // An alternate database entry must not block login. The finally block removes the row
            // again.
            Navegador.Sql("INSERT INTO OPT_CONFIGURATION (PARAMETER, VALUE) VALUES ('ALTERNATE_BD', '127.0.0.1:5432/orm_datos')");
            try
            {
                using (Navegador nav = new Navegador())
                {
                    nav.Login("ana", "ana123");
                    Assert.EndsWith("/inicioORM.aspx", nav.Url);
                }
            }
            finally
            {
                Navegador.Sql("DELETE FROM OPT_CONFIGURATION WHERE PARAMETER = 'ALTERNATE_BD'");
            }
        }

        [Fact]
        public void ModoDepuracionLlenaElUsuario()
        {
            using (Navegador.Configurar("DebugMode", "yes"))
            using (Navegador nav = new Navegador())
            {
                // Valor reads the input's value attribute from the raw page source, so this checks
                // what the server pre-filled in debug mode.
                nav.Get("default.aspx");
                Assert.Equal("orm", nav.Valor("txtUsuario"));
            }
        }

        [Fact]
        public void MenusDeFavoritosYCierreDeSesion()
        {
            using (Navegador nav = new Navegador())
            {
                // Before login the start page redirects to the login page.
                nav.Get("inicioORM.aspx");
                Assert.EndsWith("/default.aspx", nav.Url);

                nav.Login("ana", "ana123");
                // FAVORITASWEB "Q:1,2;D:5;R:7": each entry shows its document's name.
                Assert.Matches("id=\"ctl00_Consulta1\"[^>]*>Ventas por cliente<", nav.Html);
                Assert.Matches("id=\"ctl00_Consulta2\"[^>]*>Ventas por región<", nav.Html);
                Assert.DoesNotContain("ctl00_Consulta3", nav.Html);
                Assert.Matches("id=\"ctl00_Tablero1\"[^>]*>Tablero de ventas<", nav.Html);
                Assert.Matches("id=\"ctl00_Reporte1\"[^>]*>Reporte de ventas<", nav.Html);

                // Signing out ends the session, so the start page once again sends the browser
                // back to the login page.
                nav.Postback("ctl00$lnkCerrarSesion");
                Assert.EndsWith("/default.aspx", nav.Url);
                nav.Get("inicioORM.aspx");
                Assert.EndsWith("/default.aspx", nav.Url);
            }
        }
    }
}
