/*
 * Opens a connection for one of three providers chosen by name, then runs one query on it and
 * loads the rows into a fresh DataSet. ConnectTo must succeed before ExecuteQuery, or
 * CreateCommand fails on a null connection. ExecuteQuery disposes the connection whether or not
 * the query succeeds, so each query needs its own ConnectTo. ArrayParameters must hold only
 * RecordParameter items.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;
using Oracle.ManagedDataAccess.Client;
using ORM.Clases;

namespace GeneralReader
{
    /// <summary>
    /// Ejecuta una consulta del ORM en la conexión de su proveedor (Oracle, SQL Server o PostgreSQL).
    /// </summary>
    public class clsGeneralReader : IDisposable
    {
        #region Variables

        private DbConnection connection;
        public ArrayList ArrayParameters = new ArrayList();
        public DataTable tableParametros;
        public DataSet Dataset = new DataSet();

        #endregion

        #region Conexión

        public bool ConnectTo(string cadCnx, string proveedor, ref string msg)
        {
            try
            {
                // Provider names match exactly, case included. Any other name returns false and
                // leaves the field as it was.
                switch (proveedor)
                {
                    case "Oracle":
                        connection = new OracleConnection(cadCnx);
                        break;
                    case "SQL Server":
                        connection = new SqlConnection(cadCnx);
                        break;
                    case "PostgreSQL":
                        connection = new NpgsqlConnection(cadCnx);
                        break;
                    default:
                        msg = "Proveedor no soportado: " + proveedor;
                        return false;
                }
                connection.Open();
                return true;
            }
            catch (Exception ex)
            {
                msg = "Error al conectar con " + proveedor + ": " + ex.Message;
                // After a failed Open, ExecuteQuery and Dispose see no connection at all.
                connection = null;
                return false;
            }
        }

        public void Dispose()
        {
            if (connection != null)
            {
                connection.Dispose();
                connection = null;
            }
        }

        #endregion

        #region Ejecución

        /// <summary>
        /// Ejecuta la consulta con los parámetros que nombra y deja el resultado en Dataset.
        /// </summary>
        public void ExecuteQuery(string query)
        {
            // La conexión se cierra también cuando la consulta falla.
            using (connection)
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandText = query;
                foreach (RecordParameter parametro in ArrayParameters)
                {
                    // Binds only the parameters the query names with : or @, ignoring case. The \b
                    // requires the name to end there, so FECHA binds for :fecha but is skipped for
                    // :FECHA_INI, since _ is a word character.
                    if (!Regex.IsMatch(query, "[:@]" + Regex.Escape(parametro.Nombre) + @"\b", RegexOptions.IgnoreCase))
                    {
                        continue;
                    }
                    DbParameter dbParam = command.CreateParameter();
                    dbParam.ParameterName = parametro.Nombre;
                    // The name is set without its : or @ prefix, and the value goes in as the
                    // string from Valor.
                    dbParam.Value = parametro.Valor;
                    if (dbParam is NpgsqlParameter)
                    {
                        ((NpgsqlParameter)dbParam).NpgsqlDbType = NpgsqlDbType.Unknown;
                    }
                    command.Parameters.Add(dbParam);
                }
                DataTable tabla = new DataTable("Resultado");
                using (DbDataReader reader = command.ExecuteReader())
                {
                    tabla.Load(reader);
                }
                // Replaces any earlier DataSet rather than adding to it, and the single table is
                // always named Resultado.
                Dataset = new DataSet();
                Dataset.Tables.Add(tabla);
            }
            // The using block already disposed the connection; this clears the field so a later
            // Dispose does nothing.
            Dispose();
        }

        #endregion
    }
}
