using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Text;
using System.Text.RegularExpressions;
using DatabaseManager.Core;

namespace DatabaseManager.Providers
{
    /// <summary>SQL Server provider. Uses System.Data.SqlClient; names are "schema.object".</summary>
    public class SqlServerProvider : AdoProviderBase
    {
        // Display type from sys.columns/sys.types, e.g. nvarchar(50), decimal(10,2), varchar(max).
        private const string TypeText =
            "CASE WHEN tp.is_user_defined = 1 THEN SCHEMA_NAME(tp.schema_id) + '.' + tp.name " +
            "  WHEN tp.name IN ('varchar','char','varbinary','binary') THEN tp.name + '(' + CASE WHEN c.max_length = -1 THEN 'max' ELSE CAST(c.max_length AS varchar(10)) END + ')' " +
            "  WHEN tp.name IN ('nvarchar','nchar') THEN tp.name + '(' + CASE WHEN c.max_length = -1 THEN 'max' ELSE CAST(c.max_length / 2 AS varchar(10)) END + ')' " +
            "  WHEN tp.name IN ('decimal','numeric') THEN tp.name + '(' + CAST(c.precision AS varchar(10)) + ',' + CAST(c.scale AS varchar(10)) + ')' " +
            "  WHEN tp.name IN ('datetime2','time','datetimeoffset') THEN tp.name + '(' + CAST(c.scale AS varchar(10)) + ')' " +
            "  ELSE tp.name END";

        public SqlServerProvider(ConnectionInfo info) : base(info) { }

        protected override DbProviderFactory Factory
        {
            get { return SqlClientFactory.Instance; }
        }

        protected override string BuildConnectionString(string databaseName)
        {
            var b = new SqlConnectionStringBuilder();
            b.DataSource = _info.Port.HasValue ? _info.Host + "," + _info.Port.Value : _info.Host;
            string db = !string.IsNullOrEmpty(databaseName) ? databaseName : (_info.DefaultDatabase ?? "master");
            b.InitialCatalog = db;
            // Without a user name the Windows account of the application is used.
            if (string.IsNullOrEmpty(_info.Username))
            {
                b.IntegratedSecurity = true;
            }
            else
            {
                b.UserID = _info.Username;
                b.Password = _info.Password;
            }
            if (_info.UseEncryption)
            {
                b.Encrypt = true;
                b.TrustServerCertificate = true;
            }
            b.ConnectTimeout = 15;
            b.ApplicationName = "DatabaseManager";
            return b.ConnectionString;
        }

        public override List<DatabaseObject> GetDatabases()
        {
            return Query1(null, "SELECT name FROM sys.databases WHERE state = 0 ORDER BY name", "Database", null);
        }

        public override List<DatabaseObject> GetTables(string databaseName)
        {
            return Query1(databaseName,
                "SELECT SCHEMA_NAME(schema_id) + '.' + name FROM sys.tables WHERE is_ms_shipped = 0 ORDER BY 1", "Table", null);
        }

        public override List<DatabaseObject> GetViews(string databaseName)
        {
            return Query1(databaseName,
                "SELECT SCHEMA_NAME(schema_id) + '.' + name FROM sys.views WHERE is_ms_shipped = 0 ORDER BY 1", "View", null);
        }

        /// <summary>Procedures and functions, as on the other platforms.</summary>
        public override List<DatabaseObject> GetProcedures(string databaseName)
        {
            return Query1(databaseName,
                "SELECT SCHEMA_NAME(schema_id) + '.' + name FROM sys.objects " +
                "WHERE type IN ('P','PC','FN','IF','TF','FS','FT') AND is_ms_shipped = 0 ORDER BY 1", "Procedure", null);
        }

        /// <summary>An unqualified name is looked up in dbo.</summary>
        public override List<TableColumn> GetColumns(string databaseName, string tableName)
        {
            return Columns(databaseName,
                "SELECT c.name, " + TypeText + " FROM sys.columns c JOIN sys.types tp ON tp.user_type_id = c.user_type_id " +
                "WHERE c.object_id = OBJECT_ID(QUOTENAME(@s) + '.' + QUOTENAME(@t)) ORDER BY c.column_id", Names(tableName));
        }

        /// <summary>
        /// Modules come from OBJECT_DEFINITION; a table is rebuilt from its columns and primary
        /// key. Errors are returned as a "--" comment line.
        /// </summary>
        public override string GetObjectScript(string databaseName, string objectName, string objectType)
        {
            try
            {
                var parms = Names(objectName);
                string name = "[" + parms["@s"].ToString().Replace("]", "]]") + "].[" + parms["@t"].ToString().Replace("]", "]]") + "]";
                if (!string.Equals(objectType, "Table", StringComparison.OrdinalIgnoreCase))
                {
                    List<object[]> def = Rows(databaseName, "SELECT OBJECT_DEFINITION(OBJECT_ID(QUOTENAME(@s) + '.' + QUOTENAME(@t)))", parms);
                    return def.Count > 0 && def[0][0] != null ? def[0][0].ToString() : "-- definition not found for " + objectName;
                }
                List<object[]> cols = Rows(databaseName,
                    "SELECT c.name, " + TypeText + ", c.is_nullable, c.is_identity, cc.definition, dc.definition FROM sys.columns c " +
                    "JOIN sys.types tp ON tp.user_type_id = c.user_type_id " +
                    "LEFT JOIN sys.computed_columns cc ON cc.object_id = c.object_id AND cc.column_id = c.column_id " +
                    "LEFT JOIN sys.default_constraints dc ON dc.parent_object_id = c.object_id AND dc.parent_column_id = c.column_id " +
                    "WHERE c.object_id = OBJECT_ID(QUOTENAME(@s) + '.' + QUOTENAME(@t)) ORDER BY c.column_id", parms);
                if (cols.Count == 0) return "-- table not found: " + objectName;
                var lines = new List<string>();
                foreach (object[] c in cols)
                {
                    string col = "    [" + c[0] + "] ";
                    if (c[4] != null)
                        col += "AS " + c[4];
                    else
                        col += c[1] + (Convert.ToBoolean(c[3]) ? " IDENTITY(1,1)" : "") + (Convert.ToBoolean(c[2]) ? " NULL" : " NOT NULL")
                            + (c[5] != null ? " DEFAULT " + c[5] : "");
                    lines.Add(col);
                }
                List<object[]> pk = Rows(databaseName,
                    "SELECT i.name, col.name FROM sys.indexes i JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id " +
                    "JOIN sys.columns col ON col.object_id = ic.object_id AND col.column_id = ic.column_id " +
                    "WHERE i.is_primary_key = 1 AND i.object_id = OBJECT_ID(QUOTENAME(@s) + '.' + QUOTENAME(@t)) ORDER BY ic.key_ordinal", parms);
                if (pk.Count > 0)
                {
                    var keyCols = new List<string>();
                    foreach (object[] k in pk) keyCols.Add("[" + k[1] + "]");
                    lines.Add("    CONSTRAINT [" + pk[0][0] + "] PRIMARY KEY (" + string.Join(", ", keyCols.ToArray()) + ")");
                }
                return "CREATE TABLE " + name + " (\n" + string.Join(",\n", lines.ToArray()) + "\n);";
            }
            catch (Exception ex) { return "-- " + ex.Message; }
        }

        /// <summary>Tables are named "schema.table", so equal names in two schemas stay apart.</summary>
        public override DiagramResult GetDatabaseDiagram(string databaseName)
        {
            const string columnsSql =
                "SELECT SCHEMA_NAME(t.schema_id) + '.' + t.name, c.name, " + TypeText + ", " +
                "  CASE WHEN EXISTS (SELECT 1 FROM sys.indexes i JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id " +
                "    WHERE i.is_primary_key = 1 AND ic.object_id = c.object_id AND ic.column_id = c.column_id) THEN '1' ELSE '0' END " +
                "FROM sys.tables t JOIN sys.columns c ON c.object_id = t.object_id JOIN sys.types tp ON tp.user_type_id = c.user_type_id " +
                "WHERE t.is_ms_shipped = 0 ORDER BY 1, c.column_id";
            const string fkSql =
                "SELECT OBJECT_SCHEMA_NAME(fkc.parent_object_id) + '.' + OBJECT_NAME(fkc.parent_object_id), pc.name, " +
                "  OBJECT_SCHEMA_NAME(fkc.referenced_object_id) + '.' + OBJECT_NAME(fkc.referenced_object_id), rc.name " +
                "FROM sys.foreign_key_columns fkc " +
                "JOIN sys.columns pc ON pc.object_id = fkc.parent_object_id AND pc.column_id = fkc.parent_column_id " +
                "JOIN sys.columns rc ON rc.object_id = fkc.referenced_object_id AND rc.column_id = fkc.referenced_column_id";
            return BuildDiagram(databaseName, columnsSql, null, fkSql, null);
        }

        /// <summary>Lineage from sys.sql_expression_dependencies plus foreign keys.</summary>
        public override LineageResult GetObjectLineage(string databaseName, string objectName)
        {
            const string upSql =
                "SELECT DISTINCT COALESCE(d.referenced_schema_name, OBJECT_SCHEMA_NAME(d.referenced_id), 'dbo'), d.referenced_entity_name " +
                "FROM sys.sql_expression_dependencies d WHERE d.referencing_id = OBJECT_ID(QUOTENAME(@s) + '.' + QUOTENAME(@t)) " +
                "UNION SELECT OBJECT_SCHEMA_NAME(fk.referenced_object_id), OBJECT_NAME(fk.referenced_object_id) FROM sys.foreign_keys fk " +
                "WHERE fk.parent_object_id = OBJECT_ID(QUOTENAME(@s) + '.' + QUOTENAME(@t))";
            const string downSql =
                "SELECT DISTINCT OBJECT_SCHEMA_NAME(d.referencing_id), OBJECT_NAME(d.referencing_id) " +
                "FROM sys.sql_expression_dependencies d WHERE d.referenced_id = OBJECT_ID(QUOTENAME(@s) + '.' + QUOTENAME(@t)) " +
                "UNION SELECT OBJECT_SCHEMA_NAME(fk.parent_object_id), OBJECT_NAME(fk.parent_object_id) FROM sys.foreign_keys fk " +
                "WHERE fk.referenced_object_id = OBJECT_ID(QUOTENAME(@s) + '.' + QUOTENAME(@t))";
            return BuildLineage(databaseName, upSql, downSql, Names(objectName));
        }

        /// <summary>
        /// The estimated plan as showplan XML: SET SHOWPLAN_XML ON makes the server return the
        /// plan instead of running the query.
        /// </summary>
        public override ExplainResult ExplainPlan(string databaseName, string query)
        {
            var result = new ExplainResult();
            try
            {
                using (DbConnection conn = OpenConnection(databaseName))
                {
                    Run(conn, "SET SHOWPLAN_XML ON");
                    try
                    {
                        using (DbCommand cmd = NewCommand(conn))
                        {
                            cmd.CommandText = query;
                            using (DbDataReader r = cmd.ExecuteReader())
                            {
                                result.Plan = ReadText(r);
                            }
                        }
                    }
                    finally
                    {
                        Run(conn, "SET SHOWPLAN_XML OFF");
                    }
                }
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
            }
            return result;
        }

        /// <summary>Batches are separated by lines holding only GO, as in SSMS and sqlcmd.</summary>
        protected override IEnumerable<string> SplitBatches(string query)
        {
            var batches = new List<string>();
            foreach (string part in Regex.Split(query ?? "", @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                if (part.Trim().Length > 0) batches.Add(part);
            return batches;
        }

        private void Run(DbConnection conn, string sql)
        {
            using (DbCommand cmd = NewCommand(conn))
            {
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        private static Dictionary<string, object> Names(string objectName)
        {
            return new Dictionary<string, object> { { "@s", FirstPart(objectName, "dbo") }, { "@t", LastPart(objectName) } };
        }
    }
}
