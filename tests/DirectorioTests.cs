/*
 * Checks the browser popup and the master page's favourites through Navegador. The directory
 * tree's "D|id" callback returns a folder's path, and the documents tree's "C|id" callback lists a
 * folder's documents. The documents tree's "D|id" callback answers 1 or 0 for whether a document
 * is a favourite. Favourites live in OPT_USUARIO.FAVORITASWEB as a string such as "Q:1,2;D:5;R:7",
 * with one list each for queries, dashboards and reports, and the header entries follow each
 * list's order. Tests that change rows or configuration put them back in finally blocks.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace ORMWeb.Tests
{
    /// <summary>Folder browser and favourites of main.master (issue 3).</summary>
    public class DirectorioTests
    {
        /// <summary>
        /// The popup counts as visible when its tag has no display:none after its id. [^&gt;]*
        /// keeps the search inside that one tag, so hidden elements elsewhere do not count.
        /// </summary>
        private static bool PopupVisible(string html)
        {
            return Regex.IsMatch(html, "id=\"ctl00_pcDirectorioORM\"(?![^>]*display:\\s*none)");
        }

        /// <summary>The documents tree of the browser popup.</summary>
        private static string Documentos(string html)
        {
            // Cuts from the tree's id to the first </table> that follows it, so assertions see
            // only the documents tree and not folder names elsewhere on the page. If either mark
            // is missing, Substring throws ArgumentOutOfRangeException.
            int inicio = html.IndexOf("id=\"ctl00_trlDocumentos\"");
            return html.Substring(inicio, html.IndexOf("</table>", inicio) - inicio);
        }

        [Fact]
        public void ExploradorMuestraCarpetasYDocumentosDelTipo()
        {
            using (Navegador nav = new Navegador())
            {
                nav.Login("ana", "ana123");
                // After login the popup starts hidden. Opening the query list shows it with all
                // three folders.
                Assert.False(PopupVisible(nav.Html));
                nav.Postback("ctl00$ListadoConsultas");
                Assert.True(PopupVisible(nav.Html));
                Assert.Contains("Ventas", nav.Html);
                Assert.Contains("Mensual", nav.Html);
                Assert.Contains("Finanzas", nav.Html);
                // The first folder (Ventas) holds query 1 and its layout.
                Assert.Contains("Ventas por cliente", Documentos(nav.Html));
                Assert.Contains("Por región", Documentos(nav.Html));
                Assert.DoesNotContain("Tablero", Documentos(nav.Html));

                // Switching to dashboards refills the documents tree with documents of that type
                // only.
                nav.Postback("ctl00$ListadoTableros");
                Assert.Contains(">Tablero vacío<", Documentos(nav.Html));
                Assert.DoesNotContain("Ventas por cliente", Documentos(nav.Html));
            }
        }

        [Fact]
        public void ElegirCarpetaYDocumento()
        {
            using (Navegador nav = new Navegador())
            {
                nav.Login("ana", "ana123");
                nav.Postback("ctl00$ListadoConsultas");
                // Folder 2 sits under Ventas, so its path is "\Ventas\Mensual", and its documents
                // differ from folder 1's.
                Assert.Equal("\\Ventas\\Mensual", nav.Callback("ctl00$trlDirectorio", "D|2"));
                string documentos = nav.Callback("ctl00$trlDocumentos", "C|2");
                Assert.Contains("Consulta con error", documentos);
                Assert.DoesNotContain("Ventas por cliente", documentos);

                // Favourites of ana: "Q:1,2". A layout stands for its document.
                Assert.Equal("1", nav.Callback("ctl00$trlDocumentos", "D|2"));
                Assert.Equal("0", nav.Callback("ctl00$trlDocumentos", "D|3"));
                nav.Callback("ctl00$trlDirectorio", "D|1");
                nav.Callback("ctl00$trlDocumentos", "C|1");
                // Back in folder 1, layout 101 answers 1 because its query, query 1, is a
                // favourite.
                Assert.Equal("1", nav.Callback("ctl00$trlDocumentos", "D|101"));

                // Opening layout 101 leads to the page of its query.
                nav.Postback("ctl00$btnAceptar", "", "ctl00$btnAceptar", "Aceptar", "ctl00$trlDocumentos$focused", "101");
                Assert.EndsWith("/ConsultaORM.aspx", nav.Url);
                Assert.Contains("Ventas por cliente", nav.Html);

                // Dashboard 5 and report 7 each open their own page once the list type is
                // switched.
                nav.Postback("ctl00$ListadoTableros");
                nav.Postback("ctl00$btnAceptar", "", "ctl00$btnAceptar", "Aceptar", "ctl00$trlDocumentos$focused", "5");
                Assert.EndsWith("/DashboardORM.aspx", nav.Url);
                nav.Postback("ctl00$ListadoReportes");
                nav.Postback("ctl00$btnAceptar", "", "ctl00$btnAceptar", "Aceptar", "ctl00$trlDocumentos$focused", "7");
                Assert.EndsWith("/ReportORM.aspx", nav.Url);
            }
            // A folder that no top-level folder leads to (its parent was deleted) has no path.
            Navegador.Sql("INSERT INTO OPT_DIRECTORIO (ID_DIRECTORIO, NOMBRE, ID_DIR_PADRE) VALUES (4, 'Archivo', 99)");
            // The row is removed in finally so that later tests do not see the extra folder.
            try
            {
                using (Navegador nav = new Navegador())
                {
                    nav.Login("ana", "ana123");
                    nav.Postback("ctl00$ListadoConsultas");
                    Assert.Contains(">Archivo<", nav.Html);
                    // The folder is listed, yet with parent 99 its path comes back empty.
                    Assert.Equal("", nav.Callback("ctl00$trlDirectorio", "D|4"));
                }
            }
            finally
            {
                Navegador.Sql("DELETE FROM OPT_DIRECTORIO WHERE ID_DIRECTORIO = 4");
            }
        }

        [Fact]
        public void UsuariosRestringidosVenSoloLoAutorizado()
        {
            using (Navegador nav = new Navegador())
            {
                // Type 3: folders on the path of query 2 (role VENTAS), and only that query.
                nav.Login("luis", "luis123");
                nav.Postback("ctl00$ListadoConsultas");
                // luis sees Mensual, which is on the path of query 2, but not Finanzas. In folder
                // 2 he sees only that query, Ventas por región.
                Assert.Contains(">Mensual<", nav.Html);
                Assert.DoesNotContain(">Finanzas<", nav.Html);
                Assert.DoesNotContain("Ventas por cliente", Documentos(nav.Html));
                nav.Callback("ctl00$trlDirectorio", "D|2");
                string documentos = nav.Callback("ctl00$trlDocumentos", "C|2");
                Assert.Contains("Ventas por región", documentos);
                Assert.DoesNotContain("Consulta con error", documentos);
            }
            // Switches the site to authentication type 2 for this block, which applies to maria's
            // logins below.
            using (Navegador.Configurar("ORMAuthenticationType", "2", "ORMAuthAplInfo", "orm/nigyu1Mw0us="))
            {
                // Type 2 sees everything unless ANALYSTS_ALLOWED_TO_VIEW_ALL is N.
                using (Navegador nav = new Navegador())
                {
                    nav.Login("maria", "maria");
                    nav.Postback("ctl00$ListadoConsultas");
                    Assert.Contains(">Finanzas<", nav.Html);
                    Assert.Contains("Ventas por cliente", Documentos(nav.Html));
                }
                // With the setting at N, the same login no longer sees Finanzas or query 1. The
                // finally block writes S back, the value the first part of the test relied on.
                Navegador.Sql("UPDATE OPT_CONFIGURATION SET VALUE = 'N' WHERE PARAMETER = 'ANALYSTS_ALLOWED_TO_VIEW_ALL'");
                try
                {
                    using (Navegador nav = new Navegador())
                    {
                        nav.Login("maria", "maria");
                        nav.Postback("ctl00$ListadoConsultas");
                        Assert.DoesNotContain(">Finanzas<", nav.Html);
                        Assert.DoesNotContain("Ventas por cliente", Documentos(nav.Html));
                    }
                }
                finally
                {
                    Navegador.Sql("UPDATE OPT_CONFIGURATION SET VALUE = 'S' WHERE PARAMETER = 'ANALYSTS_ALLOWED_TO_VIEW_ALL'");
                }
            }
        }

        [Fact]
        public void FavoritosSeAgreganYQuitan()
        {
            try
            {
                using (Navegador nav = new Navegador())
                {
                    nav.Login("ana", "ana123");
                    nav.Postback("ctl00$ListadoConsultas");
                    nav.Callback("ctl00$trlDirectorio", "D|2");
                    nav.Callback("ctl00$trlDocumentos", "C|2");
                    // From the browser popup: the focused document.
                    nav.Callback("ctl00$ASPxCallbackFavorite", "C|1", "ctl00$trlDocumentos$focused", "3");
                    // The "C|1" callback toggles the focused document 3, adding it at the end of
                    // the query list. The dashboard and report lists keep their values.
                    Assert.Equal("Q:1,2,3;D:5;R:7", Navegador.Sql("SELECT FAVORITASWEB FROM OPT_USUARIO WHERE ID_USUARIO = 'ANA'"));
                    nav.Get("inicioORM.aspx");
                    // Header entries follow the list's order, so the third entry, Consulta3, is
                    // query 3.
                    Assert.Matches("id=\"ctl00_Consulta3\"[^>]*>Consulta con error<", nav.Html);

                    // From the header: the open document, here a dashboard opened from its menu entry.
                    nav.Postback("ctl00$Tablero1");
                    Assert.EndsWith("/DashboardORM.aspx", nav.Url);
                    // "C|0" toggles the open document instead. Dashboard 5, the only dashboard
                    // favourite, is removed and its list is left empty.
                    nav.Callback("ctl00$ASPxCallbackFavorite", "C|0");
                    Assert.Equal("Q:1,2,3;D:;R:7", Navegador.Sql("SELECT FAVORITASWEB FROM OPT_USUARIO WHERE ID_USUARIO = 'ANA'"));
                    // The header no longer has a dashboard entry, and Consulta3 still opens query
                    // 3.
                    nav.Postback("ctl00$Consulta3");
                    Assert.EndsWith("/ConsultaORM.aspx", nav.Url);
                    Assert.Contains("Consulta con error", nav.Html);
                    Assert.DoesNotContain("ctl00_Tablero1", nav.Html);
                }
            }
            finally
            {
                // Writes back the initial favourites whatever point the test reached, so other
                // tests start from "Q:1,2;D:5;R:7".
                Navegador.Sql("UPDATE OPT_USUARIO SET FAVORITASWEB = 'Q:1,2;D:5;R:7' WHERE ID_USUARIO = 'ANA'");
            }
        }

        [Fact]
        public void FavoritoDesdeUnDiseñoEsSuConsulta()
        {
            try
            {
                using (Navegador nav = new Navegador())
                {
                    nav.Login("ana", "ana123");
                    nav.Postback("ctl00$ListadoConsultas");
                    // Layout 101 of query 1 (a favourite of ana): the star removes the query, then adds it back.
                    nav.Callback("ctl00$ASPxCallbackFavorite", "C|1", "ctl00$trlDocumentos$focused", "101");
                    // Query 1 was a favourite, so the first toggle removes it and the second
                    // appends it after 2.
                    Assert.Equal("Q:2;D:5;R:7", Navegador.Sql("SELECT FAVORITASWEB FROM OPT_USUARIO WHERE ID_USUARIO = 'ANA'"));
                    nav.Callback("ctl00$ASPxCallbackFavorite", "C|1", "ctl00$trlDocumentos$focused", "101");
                    Assert.Equal("Q:2,1;D:5;R:7", Navegador.Sql("SELECT FAVORITASWEB FROM OPT_USUARIO WHERE ID_USUARIO = 'ANA'"));
                    nav.Get("inicioORM.aspx");
                    // Entries follow the list's order, so Consulta2 now opens query 1, Ventas por
                    // cliente.
                    Assert.Matches("id=\"ctl00_Consulta2\"[^>]*>Ventas por cliente<", nav.Html);
                    nav.Postback("ctl00$Consulta2");
                    Assert.EndsWith("/ConsultaORM.aspx", nav.Url);
                    Assert.Contains("Ventas por cliente", nav.Html);
                }
            }
            finally
            {
                // Puts back the initial favourites for the other tests.
                Navegador.Sql("UPDATE OPT_USUARIO SET FAVORITASWEB = 'Q:1,2;D:5;R:7' WHERE ID_USUARIO = 'ANA'");
            }
        }
    }
}
