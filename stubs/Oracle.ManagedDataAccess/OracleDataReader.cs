// Plain stand-in for Oracle.ManagedDataAccess (data reader) handing the work to PostgreSQL through Npgsql.
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using Npgsql;

namespace Oracle.ManagedDataAccess.Client
{
    /// <summary>Wraps an Npgsql reader; column names come back upper-cased, as Oracle gives unquoted names.</summary>
    public sealed class OracleDataReader : DbDataReader
    {
        private NpgsqlCommand command;
        private NpgsqlDataReader inner;

        internal OracleDataReader()
        {
        }

        internal void Attach(NpgsqlCommand command, NpgsqlDataReader inner)
        {
            this.command = command;
            this.inner = inner;
        }

        public override int Depth => 0;
        public override int FieldCount => inner.FieldCount;
        public override bool HasRows => inner.HasRows;
        public override bool IsClosed => inner == null || inner.IsClosed;
        public override int RecordsAffected => inner.RecordsAffected;
        public override object this[int ordinal] => GetValue(ordinal);
        public override object this[string name] => GetValue(GetOrdinal(name));
        public override bool Read() => Wrap(inner.Read);
        public override bool NextResult() => Wrap(inner.NextResult);
        /// <summary>
        /// Every name is upper-cased, including quoted mixed-case aliases that Oracle would return
        /// with their case kept.
        /// </summary>
        public override string GetName(int ordinal) => inner.GetName(ordinal).ToUpperInvariant();
        /// <summary>
        /// Type names and field types come from PostgreSQL as mapped by Npgsql, so an integer
        /// column reports Int32, where ODP.NET reports a NUMBER column as Decimal.
        /// </summary>
        public override string GetDataTypeName(int ordinal) => inner.GetDataTypeName(ordinal);
        public override Type GetFieldType(int ordinal) => inner.GetFieldType(ordinal);
        public override object GetValue(int ordinal) => inner.GetValue(ordinal);
        public override int GetValues(object[] values) => inner.GetValues(values);
        public override bool IsDBNull(int ordinal) => inner.IsDBNull(ordinal);
        public override string GetString(int ordinal) => inner.GetString(ordinal);
        public override char GetChar(int ordinal) => inner.GetChar(ordinal);
        public override Guid GetGuid(int ordinal) => inner.GetGuid(ordinal);
        public override IEnumerator GetEnumerator() => new DbEnumerator(this);
        // Oracle numbers read through any numeric getter, so the numeric getters convert.
        public override bool GetBoolean(int ordinal) => Convert.ToBoolean(GetValue(ordinal));
        public override byte GetByte(int ordinal) => Convert.ToByte(GetValue(ordinal));
        public override short GetInt16(int ordinal) => Convert.ToInt16(GetValue(ordinal));
        public override int GetInt32(int ordinal) => Convert.ToInt32(GetValue(ordinal));
        public override long GetInt64(int ordinal) => Convert.ToInt64(GetValue(ordinal));
        public override decimal GetDecimal(int ordinal) => Convert.ToDecimal(GetValue(ordinal));
        public override double GetDouble(int ordinal) => Convert.ToDouble(GetValue(ordinal));
        public override float GetFloat(int ordinal) => Convert.ToSingle(GetValue(ordinal));
        public override DateTime GetDateTime(int ordinal) => Convert.ToDateTime(GetValue(ordinal));

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            return inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        }

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            return inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        }

        public override int GetOrdinal(string name)
        {
            for (int i = 0; i < inner.FieldCount; i++)
            {
                if (string.Equals(inner.GetName(i), name, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            throw new IndexOutOfRangeException("Column not found: " + name);
        }

        public override void Close()
        {
            if (!IsClosed)
            {
                try
                {
                    Wrap(() =>
                    {
                        inner.Close();
                        return true;
                    });
                }
                finally
                {
                    command.Dispose();
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
            }
            base.Dispose(disposing);
        }

        // Built from the result's own columns (no extra query): no keys, nothing unique or read-only,
        // so DataTable.Load and DbDataAdapter.Fill add no constraints.
        public override DataTable GetSchemaTable()
        {
            DataTable schema = new DataTable("SchemaTable");
            schema.Columns.Add("ColumnName", typeof(string));
            schema.Columns.Add("ColumnOrdinal", typeof(int));
            schema.Columns.Add("ColumnSize", typeof(int));
            schema.Columns.Add("DataType", typeof(Type));
            schema.Columns.Add("BaseColumnName", typeof(string));
            schema.Columns.Add("AllowDBNull", typeof(bool));
            foreach (string flag in new[] { "IsKey", "IsUnique", "IsReadOnly", "IsAutoIncrement", "IsRowVersion", "IsLong", "IsAliased", "IsExpression", "IsHidden" })
            {
                schema.Columns.Add(flag, typeof(bool)).DefaultValue = false;
            }
            for (int i = 0; i < FieldCount; i++)
            {
                schema.Rows.Add(GetName(i), i, -1, GetFieldType(i), GetName(i), true);
            }
            return schema;
        }

        private static bool Wrap(Func<bool> step)
        {
            try
            {
                return step();
            }
            catch (NpgsqlException ex)
            {
                throw OracleException.From(ex);
            }
        }
    }
}
