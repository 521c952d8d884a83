// Stand-in for SQL Server Compact (System.Data.SqlServerCe), which is not served here: the four
// types the web application calls. The code opens the repository's connection string
// SQLPlanner_Compact_DB with them and sends it T-SQL, so each call is handed on to
// System.Data.SqlClient (and there to the SQL Server stand-in, which keeps its data in SQLite).
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace System.Data.SqlServerCe
{
    public class SqlCeConnection : IDisposable
    {
        internal readonly SqlConnection Connection;

        public SqlCeConnection(string connectionString)
        {
            Connection = new SqlConnection(connectionString);
        }

        public ConnectionState State => Connection.State;

        public void Open() => Connection.Open();

        public void Close() => Connection.Close();

        public void Dispose() => Connection.Dispose();
    }

    public class SqlCeCommand
    {
        private readonly string commandText;
        private readonly SqlCeConnection connection;

        public SqlCeCommand(string commandText, SqlCeConnection connection)
        {
            this.commandText = commandText;
            this.connection = connection;
        }

        // The results are read at once; the reader then serves them from memory.
        public SqlCeDataReader ExecuteReader(CommandBehavior behavior)
        {
            DataSet results = new DataSet();
            new SqlCeDataAdapter(commandText, connection).Fill(results);
            if ((behavior & CommandBehavior.CloseConnection) != 0)
            {
                connection.Close();
            }
            DataTable[] tables = new DataTable[results.Tables.Count];
            results.Tables.CopyTo(tables, 0);
            return new SqlCeDataReader(tables);
        }
    }

    public class SqlCeDataReader : DbDataReader
    {
        private readonly DataTableReader reader;

        public SqlCeDataReader(DataTable[] tables)
        {
            reader = new DataTableReader(tables);
        }

        public override int Depth => reader.Depth;
        public override int FieldCount => reader.FieldCount;
        public override bool HasRows => reader.HasRows;
        public override bool IsClosed => reader.IsClosed;
        public override int RecordsAffected => reader.RecordsAffected;
        public override object this[int ordinal] => reader[ordinal];
        public override object this[string name] => reader[name];
        public override bool GetBoolean(int ordinal) => reader.GetBoolean(ordinal);
        public override byte GetByte(int ordinal) => reader.GetByte(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => reader.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => reader.GetChar(ordinal);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => reader.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override string GetDataTypeName(int ordinal) => reader.GetDataTypeName(ordinal);
        public override DateTime GetDateTime(int ordinal) => reader.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => reader.GetDecimal(ordinal);
        public override double GetDouble(int ordinal) => reader.GetDouble(ordinal);
        public override IEnumerator GetEnumerator() => reader.GetEnumerator();
        public override Type GetFieldType(int ordinal) => reader.GetFieldType(ordinal);
        public override float GetFloat(int ordinal) => reader.GetFloat(ordinal);
        public override Guid GetGuid(int ordinal) => reader.GetGuid(ordinal);
        public override short GetInt16(int ordinal) => reader.GetInt16(ordinal);
        public override int GetInt32(int ordinal) => reader.GetInt32(ordinal);
        public override long GetInt64(int ordinal) => reader.GetInt64(ordinal);
        public override string GetName(int ordinal) => reader.GetName(ordinal);
        public override int GetOrdinal(string name) => reader.GetOrdinal(name);
        public override DataTable GetSchemaTable() => reader.GetSchemaTable();
        public override string GetString(int ordinal) => reader.GetString(ordinal);
        public override object GetValue(int ordinal) => reader.GetValue(ordinal);
        public override int GetValues(object[] values) => reader.GetValues(values);
        public override bool IsDBNull(int ordinal) => reader.IsDBNull(ordinal);
        public override bool NextResult() => reader.NextResult();
        public override bool Read() => reader.Read();
        public override void Close() => reader.Close();
    }

    public class SqlCeDataAdapter
    {
        private readonly string selectCommandText;
        private readonly SqlCeConnection connection;

        public SqlCeDataAdapter(string selectCommandText, SqlCeConnection connection)
        {
            this.selectCommandText = selectCommandText;
            this.connection = connection;
        }

        public int Fill(DataSet dataSet)
        {
            return new SqlDataAdapter(new SqlCommand(selectCommandText, connection.Connection)).Fill(dataSet);
        }
    }
}
