/*
 * Tests the dashboard and report viewer pages through a logged-in Navegador. Each test opens a
 * document in one of two ways: a favourites link on the master page, or the two postbacks in
 * Abrir. It then checks the final URL and the rendered captions. Rows and role passwords changed
 * with Navegador.Sql are put back in finally blocks, so later tests see the original data. Session
 * counts from Navegador.Sesiones, taken before and after repeated requests, show whether
 * connections were left open.
 */
using Xunit;

namespace ORMWeb.Tests
{
    /// <summary>Dashboards, reports and the application start (issue 5).</summary>
    public class DocumentosTests
    {
        /// <summary>
        /// Opens a document by its ID with two postbacks. The first raises the given listing link
        /// on the master page. The second posts the accept button with the listing's focused-row
        /// field set to the ID, so the page that answers is that document's viewer. The second
        /// postback builds its form from the page the first one returned, so the order matters.
        /// </summary>
        private static void Abrir(Navegador nav, string listado, string id)
        {
            nav.Postback("ctl00$" + listado);
            nav.Postback("ctl00$btnAceptar", "", "ctl00$btnAceptar", "Aceptar", "ctl00$trlDocumentos$focused", id);
        }

        [Fact]
        public void AbrirTablero()
        {
            using (Navegador nav = new Navegador())
            {
                nav.Login("ana", "ana123");
                nav.Postback("ctl00$Tablero1");
                Assert.EndsWith("/DashboardORM.aspx", nav.Url);
                Assert.Matches("id=\"ctl00_lblCaption\"[^>]*>Tablero de ventas<", nav.Html);
                Assert.Contains(">Ventas por región<", nav.Html);
                Assert.Contains(">Tendencia mensual<", nav.Html);
                // The page and the master close their connections at the end of each request.
                long sesiones = Navegador.Sesiones("ana");
                // Two more requests. If either left a session open, the count stays above the
                // earlier one for the whole wait in Sesiones, and the assertion fails.
                nav.Get("DashboardORM.aspx");
                nav.Get("DashboardORM.aspx");
                Assert.True(Navegador.Sesiones("ana", sesiones) <= sesiones);

                // An empty CONSULTA leaves the dashboard empty, not the previous one.
                Abrir(nav, "ListadoTableros", "6");
                Assert.EndsWith("/DashboardORM.aspx", nav.Url);
                Assert.Matches("id=\"ctl00_lblCaption\"[^>]*>Tablero vacío<", nav.Html);
                Assert.DoesNotContain("Tendencia mensual", nav.Html);
            }
        }

        [Fact]
        public void TableroSinRegistro()
        {
            // Inserts a temporary web-enabled dashboard (TIPODOC 'D', HABILWEB 'S') with ID 50.
            // The finally block deletes it even when an assertion fails, and running that delete
            // again is harmless once the row is gone.
            Navegador.Sql("INSERT INTO OPT_CONSULTA (ID_CONSULTA, NOMBRE, CONSULTA, ID_DIRECTORIO, ID_USUARIO, TIPODOC, HABILWEB) " +
                "VALUES (50, 'Tablero temporal', '<Dashboard><Title Text=\"Temporal\" /><Items /></Dashboard>', 1, 'ORM', 'D', 'S')");
            try
            {
                using (Navegador nav = new Navegador())
                {
                    nav.Login("ana", "ana123");
                    nav.Postback("ctl00$Tablero1");
                    Abrir(nav, "ListadoTableros", "50");
                    // The row is removed while this session still has it open. Reloading must then
                    // answer with status 200 and show neither the old title nor another dashboard.
                    Navegador.Sql("DELETE FROM OPT_CONSULTA WHERE ID_CONSULTA = 50");
                    nav.Get("DashboardORM.aspx");
                    Assert.Equal(System.Net.HttpStatusCode.OK, nav.Respuesta.StatusCode);
                    Assert.EndsWith("/DashboardORM.aspx", nav.Url);
                    Assert.DoesNotContain("Temporal", nav.Html);
                    Assert.DoesNotContain("Tendencia mensual", nav.Html);
                }
            }
            finally
            {
                Navegador.Sql("DELETE FROM OPT_CONSULTA WHERE ID_CONSULTA = 50");
            }
            using (Navegador nav = new Navegador())
            {
                // The session's own connection no longer opens: no dashboard, and no failure.
                nav.Login("ana", "ana123");
                // Changing the role's password after login makes the session's next connection
                // fail. The finally block restores it so other tests can still log in as this
                // role.
                Navegador.Sql("ALTER ROLE ana PASSWORD 'cambiada'");
                try
                {
                    nav.Postback("ctl00$Tablero1");
                    Assert.Equal(System.Net.HttpStatusCode.OK, nav.Respuesta.StatusCode);
                    Assert.EndsWith("/DashboardORM.aspx", nav.Url);
                    Assert.DoesNotContain("Tendencia mensual", nav.Html);
                }
                finally
                {
                    Navegador.Sql("ALTER ROLE ana PASSWORD 'ana123'");
                }
            }
        }

        [Fact]
        public void AbrirReporte()
        {
            using (Navegador nav = new Navegador())
            {
                // Without a login the report page sends the browser to the login page. Once logged
                // in, but with no document chosen, it goes to the start page.
                nav.Get("ReportORM.aspx");
                Assert.EndsWith("/default.aspx", nav.Url);
                nav.Login("ana", "ana123");
                nav.Get("ReportORM.aspx");
                Assert.EndsWith("/inicioORM.aspx", nav.Url);

                nav.Postback("ctl00$Reporte1");
                Assert.EndsWith("/ReportORM.aspx", nav.Url);
                Assert.Matches("id=\"ctl00_lblCaption\"[^>]*>Reporte de ventas<", nav.Html);
                Assert.Contains(">lblCliente<", nav.Html);
                Assert.Contains(">Detalle<", nav.Html);
                // The viewer shows the report only once Global.Application_Start has run.
                Assert.DoesNotContain("Report services are not initialized", nav.Html);

                // Report 8 has an empty definition, so none of the previous report's labels may
                // remain on the page.
                Abrir(nav, "ListadoReportes", "8");
                Assert.EndsWith("/ReportORM.aspx", nav.Url);
                Assert.Matches("id=\"ctl00_lblCaption\"[^>]*>Reporte vacío<", nav.Html);
                Assert.DoesNotContain("lblCliente", nav.Html);
            }
        }
    }
}
