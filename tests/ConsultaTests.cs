/*
 * Drives the query page end to end through Navegador: each test logs in, picks a folder and a
 * query in the browser popup, runs it through the parameters popup and checks the returned HTML,
 * URL or download headers. The static constructor first rebuilds a separate PostgreSQL database,
 * orm_datos, holding three products, so query 4 has data on its own connection. AbrirConsulta and
 * Ejecutar hold the steps the tests share. Changes a test makes on the server, such as a role
 * password, are undone in finally blocks.
 */
using System;
using System.Linq;
using Npgsql;
using Xunit;

namespace ORMWeb.Tests
{
    /// <summary>Query page ConsultaORM.aspx (issue 4).</summary>
    public class ConsultaTests
    {
        /// <summary>
        /// These are control names as posted back. Parameter row n is addressed as Params plus
        /// "$rn$VALOR", e.g. "$r0$VALOR" for the first parameter and "$r1$VALOR" for the second.
        /// </summary>
        private const string Grid = "ctl00$ContentPlaceHolder1$grid";
        private const string Params = "ctl00$ContentPlaceHolder1$grvParams";

        /// <summary>
        /// Runs once, before the class's first test. Dropping and recreating orm_datos gives every
        /// run the same three rows. PostgreSQL refuses DROP DATABASE while another session is
        /// connected to that database, so nothing may hold orm_datos open at this point.
        /// </summary>
        static ConsultaTests()
        {
            // The second database that query 4 reads through its PostgreSQL connection (OPT_CONEXION 1).
            using (NpgsqlConnection cnx = new NpgsqlConnection(Navegador.BaseDatos))
            {
                cnx.Open();
                new NpgsqlCommand("DROP DATABASE IF EXISTS orm_datos", cnx).ExecuteNonQuery();
                new NpgsqlCommand("CREATE DATABASE orm_datos", cnx).ExecuteNonQuery();
            }
            // The second connection string is built by replacing "Database=orm;". If BaseDatos
            // spells it any other way, Replace changes nothing and the table is created in the
            // main database instead.
            using (NpgsqlConnection cnx = new NpgsqlConnection(Navegador.BaseDatos.Replace("Database=orm;", "Database=orm_datos;")))
            {
                cnx.Open();
                // The prices are 5, 30 and 250. With 10 as query 4's parameter, ConexionesYErrores
                // expects the last two products and not the first.
                new NpgsqlCommand("CREATE TABLE PRODUCTOS (NOMBRE varchar(20), PRECIO integer); " +
                    "INSERT INTO PRODUCTOS VALUES ('Lápiz', 5), ('Cuaderno', 30), ('Mochila', 250)", cnx).ExecuteNonQuery();
            }
        }

        /// <summary>Logs in as ana and opens the query through the browser popup.</summary>
        private static Navegador AbrirConsulta(int carpeta, int idConsulta)
        {
            Navegador nav = new Navegador();
            nav.Login("ana", "ana123");
            // The steps follow the way the popup is used: open it on the query list, set the
            // folder in the directory tree ("D|" plus its id), load that folder's documents ("C|"
            // plus its id), then post Aceptar with the focused document id. The final assertion
            // stops every caller here if the choice led elsewhere.
            nav.Postback("ctl00$ListadoConsultas");
            nav.Callback("ctl00$trlDirectorio", "D|" + carpeta);
            nav.Callback("ctl00$trlDocumentos", "C|" + carpeta);
            nav.Postback("ctl00$btnAceptar", "", "ctl00$btnAceptar", "Aceptar", "ctl00$trlDocumentos$focused", idConsulta.ToString());
            Assert.EndsWith("/ConsultaORM.aspx", nav.Url);
            return nav;
        }

        private static void Ejecutar(Navegador nav, params string[] valores)
        {
            nav.Postback(Grid, "EjecutarConsulta");
            // The parameters popup must be showing after EjecutarConsulta. The regex looks for the
            // popup's id with no display:none later in the same tag, since [^>]* cannot pass the
            // tag's end.
            Assert.Matches("id=\"ctl00_ContentPlaceHolder1_pcParamsConsulta\"(?![^>]*display:\\s*none)", nav.Html);
            // valores alternate field name and value, e.g. (Params + "$r0$VALOR", "100"). They
            // follow the Aceptar button's own name and value, so with no valores only the button
            // is posted.
            string[] campos = new[] { "ctl00$ContentPlaceHolder1$btnAceptar", "Aceptar" }.Concat(valores).ToArray();
            nav.Postback("ctl00$ContentPlaceHolder1$btnAceptar", "", campos);
        }

        [Fact]
        public void AbrirConsultaCargaNombreYParametros()
        {
            using (Navegador nav = AbrirConsulta(1, 1))
            {
                Assert.Contains("Ventas por cliente", nav.Html);
                Assert.Contains("Importe mínimo", nav.Html);
                // These are the stored defaults of the two parameters: a minimum amount of 0 and a
                // list of three quoted regions.
                Assert.Equal("0", nav.Valor(Params + "$r0$VALOR"));
                Assert.Equal("'Norte','Sur','Centro'", nav.Valor(Params + "$r1$VALOR"));
            }
            // Without a login the page sends the browser to default.aspx. luis, who reaches the
            // page without choosing a query, ends on inicioORM.aspx.
            using (Navegador nav = new Navegador())
            {
                nav.Get("ConsultaORM.aspx");
                Assert.EndsWith("/default.aspx", nav.Url);
                nav.Login("luis", "luis123");
                nav.Get("ConsultaORM.aspx");
                Assert.EndsWith("/inicioORM.aspx", nav.Url);
            }
        }

        [Fact]
        public void EjecutarConParametrosLigadosYSustituidos()
        {
            using (Navegador nav = AbrirConsulta(1, 1))
            {
                // With a minimum of 100 and two regions, the test expects exactly two customers
                // and a row count that says so.
                Ejecutar(nav, Params + "$r0$VALOR", "100", Params + "$r1$VALOR", "'Norte','Centro'");
                Assert.Contains("Abarrotes Luna", nav.Html);
                Assert.Contains("Papelería Mar", nav.Html);
                Assert.DoesNotContain("Ferretería Sol", nav.Html);
                Assert.DoesNotContain("Dulces Río", nav.Html);
                Assert.Contains("Filas: 2", nav.Html);

                // The parameters' callback keeps an edited value; the grid's callback runs again,
                // and the page and the master close their connections.
                nav.Callback(Params, "C|", Params + "$r0$VALOR", "200");
                // This counts ana's sessions before the grid callback. The assertion below fails
                // if the callback leaves more of them than this.
                long sesiones = Navegador.Sesiones("ana");
                string grid = nav.Callback(Grid, "C|");
                // The grid now uses the edited minimum of 200, so Abarrotes Luna drops out while
                // Papelería Mar stays.
                Assert.Contains("Papelería Mar", grid);
                Assert.DoesNotContain("Abarrotes Luna", grid);
                Assert.True(Navegador.Sesiones("ana", sesiones) <= sesiones);

                // Each item of the list is a value, with or without quotes.
                Ejecutar(nav, Params + "$r0$VALOR", "0", Params + "$r1$VALOR", "Norte, Sur");
                // A minimum of 0 with Norte and Sur brings in the two customers left out before
                // and drops Papelería Mar.
                Assert.Contains("Ferretería Sol", nav.Html);
                Assert.Contains("Dulces Río", nav.Html);
                Assert.DoesNotContain("Papelería Mar", nav.Html);
            }
        }

        [Fact]
        public void ConexionesYErrores()
        {
            // Query 4 of folder 3 reads orm_datos, which the static constructor set up.
            using (Navegador nav = AbrirConsulta(3, 4))
            {
                // PostgreSQL connection of OPT_CONEXION, password put into its asterisks.
                Ejecutar(nav, Params + "$r0$VALOR", "10");
                Assert.Contains("Cuaderno", nav.Html);
                Assert.Contains("Mochila", nav.Html);
                Assert.DoesNotContain("Lápiz", nav.Html);
            }
            // Query 9 names a connection that is not registered, so the error text comes from
            // getCadConexion.
            using (Navegador nav = AbrirConsulta(3, 9))
            {
                Ejecutar(nav);
                Assert.Contains("Consulta: Error en getCadConexion [La cadena de conexión asociada NO ESTA REGISTRADA]", nav.Html);
            }
            // Query 3 reads a table that does not exist. The page shows the GetTable error
            // together with the table's name.
            using (Navegador nav = AbrirConsulta(2, 3))
            {
                Ejecutar(nav);
                Assert.Contains("Consulta: Error en GetTable [", nav.Html);
                Assert.Contains("tabla_inexistente", nav.Html);
            }
            using (Navegador nav = new Navegador())
            {
                // The session's own connection no longer opens.
                nav.Login("ana", "ana123");
                // The login above has already succeeded, so changing the role's password
                // afterwards makes only the next connection attempt fail. The finally block
                // restores the password because the other tests log in with the same role.
                Navegador.Sql("ALTER ROLE ana PASSWORD 'cambiada'");
                try
                {
                    // Opening the header's first query entry must keep the browser on
                    // ConsultaORM.aspx and show the validation error in a popup.
                    nav.Postback("ctl00$Consulta1");
                    Assert.EndsWith("/ConsultaORM.aspx", nav.Url);
                    Assert.Contains("ShowPopup('Consulta: Error al intentar validar la conexión a Oracle: ", nav.Html);
                }
                finally
                {
                    Navegador.Sql("ALTER ROLE ana PASSWORD 'ana123'");
                }
            }
        }

        [Fact]
        public void ExportacionesDescarganLasFilas()
        {
            using (Navegador nav = AbrirConsulta(2, 2))
            {
                Ejecutar(nav);
                string pagina = nav.Html;
                // Each row pairs a grid export command with the extension its download must have.
                // The two custom exports reuse the XLS and XLSX extensions.
                string[,] formatos =
                {
                    { "ExportToXLSX", ".xlsx" }, { "ExportToXLS", ".xls" }, { "ExportToCSV", ".csv" },
                    { "ExportToPDF", ".pdf" }, { "ExportToDOCX", ".docx" }, { "ExportToRTF", ".rtf" },
                    { "CustomExportToXLS", ".xls" }, { "CustomExportToXLSX", ".xlsx" }
                };
                for (int i = 0; i < formatos.GetLength(0); i++)
                {
                    nav.Postback(Grid, formatos[i, 0]);
                    // The name comes from the filename* parameter of Content-Disposition. It must
                    // start with the query name and today's date written as yyyyMMdd.
                    string archivo = nav.Respuesta.Content.Headers.ContentDisposition.FileNameStar;
                    Assert.StartsWith("Ventas por región_" + DateTime.Now.ToString("yyyyMMdd"), archivo);
                    Assert.EndsWith(formatos[i, 1], archivo);
                    // The test expects the downloaded rows in nav.Html, with ';' between fields
                    // for CSV and a tab for every other format, e.g. Norte followed by 190.
                    string separador = formatos[i, 0] == "ExportToCSV" ? ";" : "\t";
                    Assert.Contains("Norte" + separador + "190", nav.Html);
                    // Reloading after each download lets the next export be posted from the query
                    // page, which must still show the query.
                    nav.Get("ConsultaORM.aspx");
                    Assert.Contains("Ventas por región", nav.Html);
                }
            }
        }

        [Fact]
        public void TablaPivote()
        {
            using (Navegador nav = AbrirConsulta(2, 2))
            {
                Ejecutar(nav);
                // Refrescar fills the pivot grid, which then shows a TOTAL field while the
                // configuration panel stays hidden.
                nav.Postback("ctl00$ContentPlaceHolder1$ASPxButton1", "", "ctl00$ContentPlaceHolder1$ASPxButton1", "Refrescar");
                Assert.Contains("data-field=\"TOTAL\"", nav.Html);
                Assert.DoesNotContain("ctl00_ContentPlaceHolder1_colConfig", nav.Html);
                // Configuración toggles the panel: the first click shows it and the second hides
                // it again.
                nav.Postback("ctl00$ContentPlaceHolder1$ASPxButton3", "", "ctl00$ContentPlaceHolder1$ASPxButton3", "Configuración");
                Assert.Contains("ctl00_ContentPlaceHolder1_colConfig", nav.Html);
                nav.Postback("ctl00$ContentPlaceHolder1$ASPxButton3", "", "ctl00$ContentPlaceHolder1$ASPxButton3", "Configuración");
                Assert.DoesNotContain("ctl00_ContentPlaceHolder1_colConfig", nav.Html);
                // Exportar downloads PivotGrid.xlsx, whose rows the test expects to contain Centro
                // with 300.
                nav.Postback("ctl00$ContentPlaceHolder1$ASPxButton2", "", "ctl00$ContentPlaceHolder1$ASPxButton2", "Exportar");
                Assert.Equal("PivotGrid.xlsx", nav.Respuesta.Content.Headers.ContentDisposition.FileNameStar);
                Assert.Contains("Centro\t300", nav.Html);
            }
        }
    }
}
