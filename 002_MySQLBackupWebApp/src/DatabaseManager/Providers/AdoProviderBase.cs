using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Text;
using DatabaseManager.Core;

namespace DatabaseManager.Providers
{
    /// <summary>
    /// Common ADO.NET plumbing of the providers: a subclass names its DbProviderFactory, builds
    /// its connection string and writes the catalog SQL; this class runs queries, batches, plans,
    /// diagrams and lineage with it.
    /// </summary>
    public abstract class AdoProviderBase : IDatabaseProvider, IAdvancedProvider, IExplainProvider
    {
        protected readonly ConnectionInfo _info;

        // Commands of ExecuteQueryMulti still running, by the caller's cancel token.
        private static readonly ConcurrentDictionary<string, DbCommand> Running = new ConcurrentDictionary<string, DbCommand>();

        protected AdoProviderBase(ConnectionInfo info)
        {
            if (info == null) throw new ArgumentNullException("info");
            _info = info;
        }

        protected abstract DbProviderFactory Factory { get; }

        /// <summary>A null or empty databaseName means the default database.</summary>
        protected abstract string BuildConnectionString(string databaseName);

        public abstract List<DatabaseObject> GetDatabases();
        public abstract List<DatabaseObject> GetTables(string databaseName);
        public abstract List<DatabaseObject> GetViews(string databaseName);
        public abstract List<DatabaseObject> GetProcedures(string databaseName);
        public abstract List<TableColumn> GetColumns(string databaseName, string tableName);
        public abstract string GetObjectScript(string databaseName, string objectName, string objectType);
        public abstract DiagramResult GetDatabaseDiagram(string databaseName);
        public abstract LineageResult GetObjectLineage(string databaseName, string objectName);

        /// <summary>False when the server cannot be reached or refuses the login.</summary>
        public virtual bool TestConnection()
        {
            try
            {
                using (OpenConnection(null))
                {
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs the query and returns its first result set (at most limit rows; limit 0 or less
        /// means all), or the affected-row count when it returns none. Errors are returned in
        /// QueryResult.Error, never thrown.
        /// </summary>
        public virtual QueryResult ExecuteQuery(string databaseName, string query, int limit = 1000)
        {
            var sw = Stopwatch.StartNew();
            QueryResult result = null;
            try
            {
                using (DbConnection conn = OpenConnection(databaseName))
                using (DbCommand cmd = NewCommand(conn))
                {
                    cmd.CommandText = query;
                    using (DbDataReader r = cmd.ExecuteReader())
                    {
                        do
                        {
                            if (r.FieldCount > 0)
                            {
                                result = ReadResult(r, limit);
                                break;
                            }
                        } while (r.NextResult());
                        if (result == null) result = new QueryResult { RowsAffected = r.RecordsAffected };
                    }
                }
            }
            catch (Exception ex)
            {
                result = new QueryResult { Error = ex.Message };
            }
            result.ElapsedMs = sw.ElapsedMilliseconds;
            return result;
        }

        /// <summary>
        /// Runs every statement of the text and returns its result sets in order (at most limit
        /// rows each); a batch that returns no rows gives one result with its affected-row count.
        /// A failing statement stops the batch; the results before it are kept and
        /// MultiQueryResult.Error holds the message. While it runs, CancelQuery with the
        /// same cancelToken stops it.
        /// </summary>
        public virtual MultiQueryResult ExecuteQueryMulti(string databaseName, string query, int limit, string cancelToken)
        {
            var sw = Stopwatch.StartNew();
            var multi = new MultiQueryResult();
            try
            {
                using (DbConnection conn = OpenConnection(databaseName))
                {
                    foreach (string batch in SplitBatches(query))
                    {
                        using (DbCommand cmd = NewCommand(conn))
                        {
                            cmd.CommandText = batch;
                            if (!string.IsNullOrEmpty(cancelToken)) Running[cancelToken] = cmd;
                            try
                            {
                                RunBatch(cmd, limit, multi);
                            }
                            finally
                            {
                                DbCommand ignored;
                                if (!string.IsNullOrEmpty(cancelToken)) Running.TryRemove(cancelToken, out ignored);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                multi.Error = ex.Message;
            }
            multi.ElapsedMs = sw.ElapsedMilliseconds;
            return multi;
        }

        private void RunBatch(DbCommand cmd, int limit, MultiQueryResult multi)
        {
            var sw = Stopwatch.StartNew();
            using (DbDataReader r = cmd.ExecuteReader())
            {
                bool anyRows = false;
                do
                {
                    if (r.FieldCount == 0) continue;
                    QueryResult qr = ReadResult(r, limit);
                    qr.ElapsedMs = sw.ElapsedMilliseconds;
                    multi.Results.Add(qr);
                    anyRows = true;
                    sw.Restart();
                } while (r.NextResult());
                // The clients report no result for a statement without rows, so a batch of such
                // statements is shown as one result holding their affected-row total.
                if (!anyRows)
                    multi.Results.Add(new QueryResult { RowsAffected = r.RecordsAffected, ElapsedMs = sw.ElapsedMilliseconds });
            }
        }

        /// <summary>Stops the ExecuteQueryMulti call running under this token; false when none is.</summary>
        public static bool CancelQuery(string cancelToken)
        {
            DbCommand cmd;
            if (string.IsNullOrEmpty(cancelToken) || !Running.TryGetValue(cancelToken, out cmd)) return false;
            cmd.Cancel();
            return true;
        }

        /// <summary>
        /// Pieces of a script that are sent one at a time; by default the whole text is one
        /// piece (the client splits it into statements).
        /// </summary>
        protected virtual IEnumerable<string> SplitBatches(string query)
        {
            return new[] { query };
        }

        /// <summary>kind: "Database", "Table", "View" or "Procedure" (plural and any case accepted).</summary>
        public virtual List<DatabaseObject> GetCatalog(string databaseName, string kind)
        {
            switch ((kind ?? "").Trim().TrimEnd('s', 'S').ToLowerInvariant())
            {
                case "database": return GetDatabases();
                case "table": return GetTables(databaseName);
                case "view": return GetViews(databaseName);
                case "procedure":
                case "function":
                case "routine": return GetProcedures(databaseName);
                default: throw new NotSupportedException("Unknown catalog kind '" + kind + "'.");
            }
        }

        /// <summary>
        /// The server's plan without running the query: EXPLAIN (PostgreSQL, MySQL), EXPLAIN PLAN
        /// with DBMS_XPLAN (Oracle). A one-column plan comes as its lines; a tabular one as a
        /// header line and tab-separated rows.
        /// </summary>
        public virtual ExplainResult ExplainPlan(string databaseName, string query)
        {
            var result = new ExplainResult();
            try
            {
                using (DbConnection conn = OpenConnection(databaseName))
                {
                    bool oracle = Factory.GetType().FullName.StartsWith("Oracle.", StringComparison.Ordinal);
                    if (oracle)
                    {
                        using (DbCommand cmd = NewCommand(conn))
                        {
                            cmd.CommandText = "EXPLAIN PLAN FOR " + query.Trim().TrimEnd(';');
                            cmd.ExecuteNonQuery();
                        }
                    }
                    using (DbCommand cmd = NewCommand(conn))
                    {
                        cmd.CommandText = oracle ? "SELECT plan_table_output FROM TABLE(DBMS_XPLAN.DISPLAY())" : "EXPLAIN " + query;
                        using (DbDataReader r = cmd.ExecuteReader())
                        {
                            result.Plan = ReadText(r);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
            }
            return result;
        }

        // ------------------------------------------------------------------ helpers

        /// <summary>Opens a connection to databaseName (null: the default database).</summary>
        protected DbConnection OpenConnection(string databaseName)
        {
            DbConnection conn = Factory.CreateConnection();
            conn.ConnectionString = BuildConnectionString(databaseName);
            conn.Open();
            return conn;
        }

        /// <summary>
        /// A command on the connection. Clients that bind parameters by position unless told
        /// otherwise (Oracle's) are switched to binding by name, so one parameter may be used twice.
        /// </summary>
        protected DbCommand NewCommand(DbConnection conn)
        {
            DbCommand cmd = conn.CreateCommand();
            var bindByName = cmd.GetType().GetProperty("BindByName");
            if (bindByName != null && bindByName.CanWrite) bindByName.SetValue(cmd, true, null);
            return cmd;
        }

        /// <summary>
        /// name as written in the SQL ("@s", ":o"); Oracle's client wants it without the colon,
        /// the others take the "@" form. null becomes DBNull.
        /// </summary>
        protected void AddParam(DbCommand cmd, string name, object value)
        {
            DbParameter p = cmd.CreateParameter();
            p.ParameterName = name.StartsWith(":", StringComparison.Ordinal) ? name.Substring(1) : name;
            p.Value = value ?? DBNull.Value;
            cmd.Parameters.Add(p);
        }

        /// <summary>The first column of every row as a DatabaseObject of the given kind.</summary>
        protected List<DatabaseObject> Query1(string databaseName, string sql, string kind, Dictionary<string, object> parms)
        {
            var list = new List<DatabaseObject>();
            foreach (object[] row in Rows(databaseName, sql, parms))
                list.Add(new DatabaseObject { Name = Text(row[0]), Type = kind });
            return list;
        }

        /// <summary>Rows of (column name, data type).</summary>
        protected List<TableColumn> Columns(string databaseName, string sql, Dictionary<string, object> parms)
        {
            var list = new List<TableColumn>();
            foreach (object[] row in Rows(databaseName, sql, parms))
                list.Add(new TableColumn { ColumnName = Text(row[0]), DataType = Text(row[1]) });
            return list;
        }

        /// <summary>
        /// Column rows are (table, column, display type, "1"/"0" primary key); foreign key rows
        /// are (table, column, referenced table, referenced column). Errors go to DiagramResult.Error.
        /// </summary>
        protected DiagramResult BuildDiagram(string databaseName, string columnsSql, Dictionary<string, object> columnParms,
            string fkSql, Dictionary<string, object> fkParms)
        {
            var result = new DiagramResult();
            try
            {
                var tables = new Dictionary<string, DiagramTable>(StringComparer.OrdinalIgnoreCase);
                foreach (object[] row in Rows(databaseName, columnsSql, columnParms))
                {
                    string name = Text(row[0]);
                    DiagramTable t;
                    if (!tables.TryGetValue(name, out t))
                    {
                        t = new DiagramTable { Name = name };
                        tables[name] = t;
                        result.Tables.Add(t);
                    }
                    t.Columns.Add(new TableColumn { ColumnName = Text(row[1]), DataType = Text(row[2]), IsPrimaryKey = Text(row[3]) == "1" });
                }
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (object[] row in Rows(databaseName, fkSql, fkParms))
                {
                    var rel = new DiagramRelation { FromTable = Text(row[0]), FromColumn = Text(row[1]), ToTable = Text(row[2]), ToColumn = Text(row[3]) };
                    if (seen.Add(rel.FromTable + "\u0001" + rel.FromColumn + "\u0001" + rel.ToTable + "\u0001" + rel.ToColumn))
                        result.Relations.Add(rel);
                }
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
            }
            return result;
        }

        /// <summary>Both queries return rows of (schema or owner, name) and get the same parameters.</summary>
        protected LineageResult BuildLineage(string databaseName, string upSql, string downSql, Dictionary<string, object> parms)
        {
            var result = new LineageResult();
            try
            {
                AddNames(result.Upstream, Rows(databaseName, upSql, parms));
                AddNames(result.Downstream, Rows(databaseName, downSql, parms));
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
            }
            return result;
        }

        private static void AddNames(List<string> list, List<object[]> rows)
        {
            foreach (object[] row in rows)
            {
                string schema = Text(row[0]);
                string name = string.IsNullOrEmpty(schema) ? Text(row[1]) : schema + "." + Text(row[1]);
                if (!list.Contains(name)) list.Add(name);
            }
        }

        /// <summary>"sales.orders" gives "orders"; a name without a dot is returned whole.</summary>
        protected static string LastPart(string name)
        {
            if (name == null) return "";
            int i = name.LastIndexOf('.');
            return i < 0 ? name : name.Substring(i + 1);
        }

        /// <summary>
        /// The part before the object name: "sales.orders" and "shop.sales.orders" give "sales";
        /// a name without a dot gives defaultValue.
        /// </summary>
        protected static string FirstPart(string name, string defaultValue)
        {
            if (name == null) return defaultValue;
            int i = name.LastIndexOf('.');
            if (i <= 0) return defaultValue;
            string head = name.Substring(0, i);
            int j = head.LastIndexOf('.');
            return j < 0 ? head : head.Substring(j + 1);
        }

        /// <summary>All rows of a query, SQL NULL as null.</summary>
        protected List<object[]> Rows(string databaseName, string sql, Dictionary<string, object> parms)
        {
            var rows = new List<object[]>();
            using (DbConnection conn = OpenConnection(databaseName))
            using (DbCommand cmd = NewCommand(conn))
            {
                cmd.CommandText = sql;
                if (parms != null)
                    foreach (var kv in parms) AddParam(cmd, kv.Key, kv.Value);
                using (DbDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        var row = new object[r.FieldCount];
                        for (int i = 0; i < r.FieldCount; i++) row[i] = Value(r, i);
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        private static QueryResult ReadResult(DbDataReader r, int limit)
        {
            var qr = new QueryResult();
            for (int i = 0; i < r.FieldCount; i++) qr.Columns.Add(r.GetName(i));
            while (r.Read())
            {
                if (limit > 0 && qr.Rows.Count >= limit)
                {
                    qr.Truncated = true;
                    break;
                }
                var row = new object[r.FieldCount];
                for (int i = 0; i < r.FieldCount; i++) row[i] = Value(r, i);
                qr.Rows.Add(row);
            }
            return qr;
        }

        /// <summary>A value the client cannot convert (e.g. an infinite date) is shown as the server's text.</summary>
        private static object Value(DbDataReader r, int i)
        {
            if (r.IsDBNull(i)) return null;
            try
            {
                return r.GetValue(i);
            }
            catch (Exception)
            {
                object v = r.GetProviderSpecificValue(i);
                return v == null ? null : v.ToString();
            }
        }

        /// <summary>Every result set as text: one-column rows as lines, wider rows tab-separated under a header.</summary>
        protected static string ReadText(DbDataReader r)
        {
            var sb = new StringBuilder();
            do
            {
                if (r.FieldCount == 0) continue;
                if (r.FieldCount > 1)
                {
                    for (int i = 0; i < r.FieldCount; i++) sb.Append(i == 0 ? "" : "\t").Append(r.GetName(i));
                    sb.Append('\n');
                }
                while (r.Read())
                {
                    for (int i = 0; i < r.FieldCount; i++) sb.Append(i == 0 ? "" : "\t").Append(Text(Value(r, i)));
                    sb.Append('\n');
                }
            } while (r.NextResult());
            return sb.ToString().TrimEnd('\n');
        }

        private static string Text(object v)
        {
            return v == null ? null : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
