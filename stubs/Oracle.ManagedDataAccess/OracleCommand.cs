// Plain stand-in for Oracle.ManagedDataAccess (command, parameters, data adapter) handing the work to PostgreSQL through Npgsql.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Npgsql;
using NpgsqlTypes;

namespace Oracle.ManagedDataAccess.Client
{
    /// <summary>Runs its text, rewritten from Oracle forms by OracleSql, on the connection's Npgsql connection.</summary>
    public sealed class OracleCommand : DbCommand
    {
        private readonly OracleParameterCollection parameters = new OracleParameterCollection();
        private string commandText = string.Empty;

        public OracleCommand()
        {
            CommandType = CommandType.Text;
        }

        public OracleCommand(string cmdText) : this()
        {
            CommandText = cmdText;
        }

        public OracleCommand(string cmdText, OracleConnection conn) : this(cmdText)
        {
            Connection = conn;
        }

        public override string CommandText
        {
            get { return commandText; }
            set { commandText = value ?? string.Empty; }
        }

        // As in Oracle, 0 means no time limit.
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        public override bool DesignTimeVisible { get; set; }
        // Parameters are always bound by name; the flag is kept for the callers.
        public bool BindByName { get; set; }
        public new OracleConnection Connection { get; set; }
        public new OracleParameterCollection Parameters => parameters;
        protected override DbParameterCollection DbParameterCollection => parameters;
        protected override DbTransaction DbTransaction { get; set; }

        protected override DbConnection DbConnection
        {
            get { return Connection; }
            set { Connection = (OracleConnection)value; }
        }

        /// <summary>
        /// This does nothing here; in ODP.NET, Cancel asks the server to stop the statement running
        /// on this command.
        /// </summary>
        public override void Cancel()
        {
        }

        public override void Prepare()
        {
        }

        public new OracleParameter CreateParameter() => new OracleParameter();
        protected override DbParameter CreateDbParameter() => CreateParameter();
        public override int ExecuteNonQuery() => Run(cmd => cmd.ExecuteNonQuery());
        public override object ExecuteScalar() => Run(cmd => cmd.ExecuteScalar());
        public new OracleDataReader ExecuteReader() => ExecuteReader(CommandBehavior.Default);
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => ExecuteReader(behavior);

        public new OracleDataReader ExecuteReader(CommandBehavior behavior)
        {
            OracleDataReader reader = new OracleDataReader();
            NpgsqlCommand cmd = Build(reader);
            try
            {
                reader.Attach(cmd, cmd.ExecuteReader(behavior));
                return reader;
            }
            catch (NpgsqlException ex)
            {
                cmd.Dispose();
                throw OracleException.From(ex);
            }
        }

        private T Run<T>(Func<NpgsqlCommand, T> action)
        {
            using (NpgsqlCommand cmd = Build(null))
            {
                try
                {
                    return action(cmd);
                }
                catch (NpgsqlException ex)
                {
                    throw OracleException.From(ex);
                }
            }
        }

        private NpgsqlCommand Build(OracleDataReader reader)
        {
            if (Connection == null)
            {
                throw new InvalidOperationException("Connection property has not been initialized");
            }
            NpgsqlConnection npg = Connection.Inner;
            Connection.BeginStatement(reader);
            NpgsqlCommand cmd = new NpgsqlCommand(OracleSql.Rewrite(CommandText), npg);
            cmd.CommandTimeout = CommandTimeout;
            cmd.CommandType = CommandType;
            foreach (OracleParameter p in parameters)
            {
                cmd.Parameters.Add(p.ToNpgsql());
            }
            return cmd;
        }
    }

    public sealed class OracleParameter : DbParameter
    {
        private string name = string.Empty;

        public OracleParameter()
        {
            Direction = ParameterDirection.Input;
            IsNullable = true;
            SourceVersion = DataRowVersion.Current;
        }

        public OracleParameter(string parameterName, object value) : this()
        {
            ParameterName = parameterName;
            Value = value;
        }

        public override DbType DbType { get; set; }
        public override ParameterDirection Direction { get; set; }
        public override bool IsNullable { get; set; }
        public override int Size { get; set; }
        public override string SourceColumn { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override DataRowVersion SourceVersion { get; set; }
        public override object Value { get; set; }

        public override string ParameterName
        {
            get { return name; }
            set { name = value ?? string.Empty; }
        }

        public override void ResetDbType()
        {
            DbType = DbType.String;
        }

        // Text (and null) goes untyped, so that the server converts it as Oracle would ("5" = integer column).
        internal NpgsqlParameter ToNpgsql()
        {
            // DbType and Size are not passed on, so the PostgreSQL type comes from the .NET value
            // alone, whereas ODP.NET binds with the DbType set on the parameter.
            NpgsqlParameter p = new NpgsqlParameter();
            p.ParameterName = name.TrimStart(':', '@');
            p.Direction = Direction;
            object value = Value ?? DBNull.Value;
            if (value is string || value is char || value is DBNull)
            {
                p.NpgsqlDbType = NpgsqlDbType.Unknown;
                value = value is char ? value.ToString() : value;
            }
            p.Value = value;
            return p;
        }
    }

    public sealed class OracleParameterCollection : DbParameterCollection
    {
        private readonly List<OracleParameter> items = new List<OracleParameter>();

        public OracleParameter Add(OracleParameter parameter)
        {
            items.Add(parameter);
            return parameter;
        }

        public OracleParameter Add(string name, object value) => Add(new OracleParameter(name, value));
        public new OracleParameter this[int index] => items[index];
        public new OracleParameter this[string name] => items[IndexOf(name)];
        public override int Count => items.Count;
        public override object SyncRoot => ((ICollection)items).SyncRoot;
        public override bool Contains(object value) => items.Contains(value as OracleParameter);
        public override bool Contains(string value) => IndexOf(value) >= 0;
        public override void CopyTo(Array array, int index) => ((ICollection)items).CopyTo(array, index);
        public override IEnumerator GetEnumerator() => items.GetEnumerator();
        public override int IndexOf(object value) => items.IndexOf(value as OracleParameter);
        public override void Insert(int index, object value) => items.Insert(index, (OracleParameter)value);
        public override void Remove(object value) => items.Remove(value as OracleParameter);
        public override void RemoveAt(int index) => items.RemoveAt(index);
        public override void RemoveAt(string parameterName) => items.RemoveAt(IndexOf(parameterName));
        public override void Clear() => items.Clear();
        protected override DbParameter GetParameter(int index) => items[index];
        protected override DbParameter GetParameter(string parameterName) => items[IndexOf(parameterName)];
        protected override void SetParameter(int index, DbParameter value) => items[index] = (OracleParameter)value;
        protected override void SetParameter(string parameterName, DbParameter value) => items[IndexOf(parameterName)] = (OracleParameter)value;

        public override int Add(object value)
        {
            items.Add((OracleParameter)value);
            return items.Count - 1;
        }

        public override void AddRange(Array values)
        {
            foreach (object value in values)
            {
                Add(value);
            }
        }

        public override int IndexOf(string parameterName)
        {
            string wanted = (parameterName ?? string.Empty).TrimStart(':', '@');
            return items.FindIndex(p => string.Equals(p.ParameterName.TrimStart(':', '@'), wanted, StringComparison.OrdinalIgnoreCase));
        }
    }

    public sealed class OracleDataAdapter : DbDataAdapter
    {
        public OracleDataAdapter()
        {
        }

        public OracleDataAdapter(OracleCommand selectCommand)
        {
            SelectCommand = selectCommand;
        }

        public OracleDataAdapter(string selectCommandText, OracleConnection selectConnection)
        {
            SelectCommand = new OracleCommand(selectCommandText, selectConnection);
        }

        public new OracleCommand SelectCommand
        {
            get { return (OracleCommand)base.SelectCommand; }
            set { base.SelectCommand = value; }
        }
    }
}
