/*
 * Tests whether an Oracle connection string can be opened, keeping at most one connection at a
 * time. ConnectTo first drops any earlier connection, and any failure to open is swallowed and
 * reported as false.
 */
using System;
using System.Data;
using Oracle.ManagedDataAccess.Client;

namespace ORM.Clases
{
    /// <summary>
    /// Conexión a Oracle para validar una cadena de conexión.
    /// </summary>
    public class clsOracleReader : IDisposable
    {
        private OracleConnection oraConnection;

        /// <summary>
        /// Abre la conexión; indica si fue posible.
        /// </summary>
        public bool ConnectTo(string connectionString)
        {
            Disconnect();
            try
            {
                oraConnection = new OracleConnection(connectionString);
                oraConnection.Open();
                return oraConnection.State == ConnectionState.Open;
            }
            catch (Exception)
            {
                Disconnect();
                return false;
            }
        }

        public void Disconnect()
        {
            if (oraConnection != null)
            {
                // Closes, disposes, then nulls the field, so Disconnect can be called repeatedly
                // and from Dispose.
                oraConnection.Close();
                oraConnection.Dispose();
                oraConnection = null;
            }
        }

        public void Dispose()
        {
            Disconnect();
        }
    }
}
