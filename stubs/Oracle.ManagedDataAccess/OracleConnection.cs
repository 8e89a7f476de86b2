// Plain stand-in for Oracle.ManagedDataAccess (connection, connection string, exception) handing the work to PostgreSQL through Npgsql.
using System;
using System.Data;
using System.Data.Common;
using Npgsql;

namespace Oracle.ManagedDataAccess.Client
{
    /// <summary>An Oracle-style connection that opens an Npgsql connection to host:port/database as role (user id, lower-cased).</summary>
    public sealed class OracleConnection : DbConnection
    {
        // Sessions left idle this long are ended by the server, should a connection be left open.
        private const int IdleSessionTimeoutMs = 60000;
        private string connectionString = string.Empty;
        private NpgsqlConnection inner;
        private OracleDataReader openReader;

        public OracleConnection()
        {
        }

        public OracleConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString
        {
            get { return connectionString; }
            set { connectionString = value ?? string.Empty; }
        }

        public override string Database => ToNpgsql(connectionString).Database ?? string.Empty;
        public override string DataSource => new OracleConnectionStringBuilder(connectionString).DataSource;
        public override string ServerVersion => Inner.ServerVersion;
        public override ConnectionState State => inner == null ? ConnectionState.Closed : inner.State;
        public override void Close() => DropInner();
        public new OracleCommand CreateCommand() => new OracleCommand(string.Empty, this);
        protected override DbCommand CreateDbCommand() => CreateCommand();

        public override void Open()
        {
            if (State == ConnectionState.Open)
            {
                throw new InvalidOperationException("Connection is already open");
            }
            DropInner();
            inner = new NpgsqlConnection(ToNpgsql(connectionString).ConnectionString);
            try
            {
                inner.Open();
            }
            catch (NpgsqlException ex)
            {
                DropInner();
                throw OracleException.From(ex);
            }
            try
            {
                using (NpgsqlCommand set = new NpgsqlCommand("SET idle_session_timeout = " + IdleSessionTimeoutMs, inner))
                {
                    set.ExecuteNonQuery();
                }
            }
            catch (PostgresException)
            {
            }
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            // ODP.NET supports BeginTransaction; here there is no transaction, so each statement
            // runs on its own and is committed as it completes.
            throw new NotSupportedException("Transactions are not part of the Oracle stand-in.");
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException("ChangeDatabase is not part of the Oracle stand-in.");
        }

        // Also runs from the finalizer (disposing false), so that leaked connections end their sessions.
        protected override void Dispose(bool disposing)
        {
            DropInner();
            base.Dispose(disposing);
        }

        internal NpgsqlConnection Inner
        {
            get
            {
                if (inner == null || inner.State != ConnectionState.Open)
                {
                    throw new InvalidOperationException("Connection must be open for this operation");
                }
                return inner;
            }
        }

        // Oracle lets several readers stay open on one connection; PostgreSQL does not, so a reader
        // left open is closed before the next statement runs.
        internal void BeginStatement(OracleDataReader reader)
        {
            if (openReader != null && openReader != reader && !openReader.IsClosed)
            {
                openReader.Close();
            }
            openReader = reader;
        }

        private void DropInner()
        {
            NpgsqlConnection old = inner;
            inner = null;
            openReader = null;
            if (old != null)
            {
                try
                {
                    old.Dispose();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>Data Source=host[:port][/database];User Id=u;Password=p becomes the Npgsql settings.</summary>
        internal static NpgsqlConnectionStringBuilder ToNpgsql(string oracleConnectionString)
        {
            OracleConnectionStringBuilder ora = new OracleConnectionStringBuilder(oracleConnectionString);
            NpgsqlConnectionStringBuilder npg = new NpgsqlConnectionStringBuilder();
            // The Data Source is read only as host[:port][/name]. A net service name from
            // tnsnames.ora or a full (DESCRIPTION=...) descriptor is not resolved as ODP.NET would
            // resolve it, and the part after the slash becomes the PostgreSQL database rather than
            // an Oracle service name.
            string source = ora.DataSource.Trim();
            if (source.StartsWith("//"))
            {
                source = source.Substring(2);
            }
            int slash = source.IndexOf('/');
            if (slash >= 0)
            {
                npg.Database = source.Substring(slash + 1);
                source = source.Substring(0, slash);
            }
            int colon = source.LastIndexOf(':');
            npg.Port = 5432;
            if (colon >= 0)
            {
                npg.Port = int.Parse(source.Substring(colon + 1));
                source = source.Substring(0, colon);
            }
            npg.Host = source.Length > 0 ? source : "127.0.0.1";
            npg.Username = ora.UserID.ToLowerInvariant();
            npg.Password = ora.Password;
            // ODP.NET pools connections by default; here pooling is off, so each Open starts a new
            // server session and Close ends it.
            npg.Pooling = false;
            npg.Enlist = false;
            npg.Timeout = 15;
            return npg;
        }
    }

    /// <summary>Oracle connection string keys (Data Source, User Id, Password, ...).</summary>
    public sealed class OracleConnectionStringBuilder : DbConnectionStringBuilder
    {
        public OracleConnectionStringBuilder()
        {
        }

        public OracleConnectionStringBuilder(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string DataSource => Get("Data Source");
        public string UserID => Get("User Id");
        public string Password => Get("Password");

        private string Get(string key)
        {
            object value;
            return TryGetValue(key, out value) && value != null ? value.ToString() : string.Empty;
        }
    }

    /// <summary>A database error; Number follows the Oracle error numbers the site tests for.</summary>
    public sealed class OracleException : DbException
    {
        private OracleException(int number, string message, Exception inner) : base(message, inner)
        {
            Number = number;
        }

        public int Number { get; private set; }
        public override int ErrorCode => Number;

        internal static OracleException From(NpgsqlException ex)
        {
            int number = 3113;
            PostgresException pg = ex as PostgresException;
            if (pg != null)
            {
                number = NumberFor(pg.SqlState);
            }
            return new OracleException(number, string.Format("ORA-{0:D5}: {1}", number, ex.Message), ex);
        }

        private static int NumberFor(string sqlState)
        {
            switch (sqlState)
            {
                case "28P01":
                case "28000":
                    return 1017;
                case "42P01":
                    return 942;
                case "42703":
                case "42883":
                    return 904;
                case "3D000":
                    return 12514;
            }
            if (sqlState.StartsWith("08") || sqlState.StartsWith("57P"))
            {
                return 3113;
            }
            return 20000;
        }
    }
}
