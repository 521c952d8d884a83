/*
 * Supplies the PostgreSQL details for the shared ADO base class. Unlike the Oracle provider, it
 * passes databaseName to the base helpers, so each catalog query runs on a connection to the
 * selected database. Tables, views and routines are listed as "schema.name", and later calls split
 * such names with FirstPart and LastPart, passing "public" as the fallback schema. Definitions
 * come from pg_get_viewdef and pg_get_functiondef, while tables are rebuilt from their column
 * list.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;
using DatabaseManager.Core;

namespace DatabaseManager.Providers
{
    /// <summary>PostgreSQL provider. Uses Npgsql (NpgsqlFactory).</summary>
    public class PostgresProvider : AdoProviderBase
    {
        public PostgresProvider(ConnectionInfo info) : base(info) { }

        protected override DbProviderFactory Factory
        {
            get { return DbFactoryResolver.Get("Npgsql", "Npgsql.NpgsqlFactory, Npgsql"); }
        }

        protected override string BuildConnectionString(string databaseName)
        {
            // Picks the database in a fixed order: the argument if it is non-empty, then
            // DefaultDatabase, then "postgres". For example, GetDatabases passes null, so with no
            // default configured it connects to "postgres".
            string db = !string.IsNullOrEmpty(databaseName) ? databaseName
                        : (_info.DefaultDatabase ?? "postgres");
            var sb = new StringBuilder();
            sb.Append("Host=").Append(_info.Host).Append(';');
            // A missing Port falls back to 5432.
            sb.Append("Port=").Append(_info.Port.HasValue ? _info.Port.Value : 5432).Append(';');
            sb.Append("Username=").Append(_info.Username).Append(';');
            // Only the pair itself is written here, so the line after it adds the separator.
            DbConnectionStringBuilder.AppendKeyValuePair(sb, "Password", _info.Password);
            sb.Append(';');
            sb.Append("Database=").Append(db).Append(';');
            sb.Append("Timeout=15;");
            // When UseEncryption is set, the connection refuses to proceed without SSL; otherwise
            // no SSL mode is written.
            if (_info.UseEncryption) sb.Append("SSL Mode=Require;");
            return sb.ToString();
        }

        public override List<DatabaseObject> GetDatabases()
        {
            // Leaves out template databases and any that do not accept connections.
            const string sql = "SELECT datname FROM pg_database WHERE datistemplate=false AND datallowconn ORDER BY datname";
            return Query1(null, sql, "Database", null);
        }

        public override List<DatabaseObject> GetTables(string databaseName)
        {
            // Returns schema-qualified names from every non-system schema. ORDER BY 1 sorts on the
            // concatenated text, and these names are the form that GetColumns and GetObjectScript
            // later split.
            const string sql =
                "SELECT table_schema || '.' || table_name FROM information_schema.tables " +
                "WHERE table_type='BASE TABLE' AND table_schema NOT IN ('pg_catalog','information_schema') " +
                "ORDER BY 1";
            return Query1(databaseName, sql, "Table", null);
        }

        public override List<DatabaseObject> GetViews(string databaseName)
        {
            const string sql =
                "SELECT table_schema || '.' || table_name FROM information_schema.views " +
                "WHERE table_schema NOT IN ('pg_catalog','information_schema') ORDER BY 1";
            return Query1(databaseName, sql, "View", null);
        }

        public override List<DatabaseObject> GetProcedures(string databaseName)
        {
            // pg_proc holds both functions and procedures, and all of them are labelled
            // "Procedure". Without DISTINCT, an overloaded name appears once per overload.
            const string sql =
                "SELECT n.nspname || '.' || p.proname FROM pg_proc p " +
                "JOIN pg_namespace n ON n.oid = p.pronamespace " +
                "WHERE n.nspname NOT IN ('pg_catalog','information_schema') ORDER BY 1";
            return Query1(databaseName, sql, "Procedure", null);
        }

        public override List<TableColumn> GetColumns(string databaseName, string tableName)
        {
            // An unqualified name such as "orders" is looked up in the "public" schema.
            string sch = FirstPart(tableName, "public");
            string tbl = LastPart(tableName);
            const string sql =
                "SELECT column_name, data_type FROM information_schema.columns " +
                "WHERE table_schema=@s AND table_name=@t ORDER BY ordinal_position";
            var parms = new Dictionary<string, object> { { "@s", sch }, { "@t", tbl } };
            return Columns(databaseName, sql, parms);
        }

        public override string GetObjectScript(string databaseName, string objectName, string objectType)
        {
            // PostgreSQL: pg_get_viewdef for views; pg_get_functiondef for functions/procs; tables need catalog query.
            try
            {
                string sch = FirstPart(objectName, "public");
                string tbl = LastPart(objectName);

                // The comparison is case-sensitive, so only the exact label "View" takes this
                // branch.
                if (objectType == "View")
                {
                    using (var conn = OpenConnection(databaseName))
                    using (var cmd = NewCommand(conn))
                    {
                        // The ::regclass cast resolves the full, possibly qualified name on the
                        // server, so objectName is bound whole instead of as split parts; true
                        // asks for pretty-printed output.
                        cmd.CommandText = "SELECT pg_get_viewdef(@o::regclass, true)";
                        AddParam(cmd, "@o", objectName);
                        object scalar = cmd.ExecuteScalar();
                        // A null definition still returns the CREATE header, followed by an empty
                        // body.
                        return "CREATE OR REPLACE VIEW " + objectName + " AS\n" + (scalar == null ? "" : scalar.ToString());
                    }
                }
                if (objectType == "Procedure" || objectType == "Function")
                {
                    StringBuilder defs = new StringBuilder();
                    using (var conn = OpenConnection(databaseName))
                    using (var cmd = NewCommand(conn))
                    {
                        // Matching on schema and name returns one row per overload, and the loop
                        // joins them with blank lines between definitions.
                        cmd.CommandText =
                            "SELECT pg_get_functiondef(p.oid) FROM pg_proc p " +
                            "JOIN pg_namespace n ON n.oid = p.pronamespace " +
                            "WHERE n.nspname=@s AND p.proname=@n";
                        AddParam(cmd, "@s", sch);
                        AddParam(cmd, "@n", tbl);
                        using (DbDataReader r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                // Null definitions are skipped, so they do not add empty entries
                                // or separators.
                                if (!r.IsDBNull(0))
                                {
                                    if (defs.Length > 0) defs.Append("\n\n");
                                    defs.Append(r.GetValue(0).ToString());
                                }
                            }
                        }
                    }
                    return defs.Length > 0 ? defs.ToString() : "-- definition not found for " + objectName;
                }
                // Table: reconstruct from the column list (no native DDL)
                List<TableColumn> cols = GetColumns(databaseName, objectName);
                StringBuilder sb = new StringBuilder();
                sb.Append("CREATE TABLE " + objectName + " (\n");
                // Only quoted names and data types are emitted, with no keys, defaults or
                // nullability. For example, columns id integer and name text give: CREATE TABLE t
                // ( "id" integer, "name" text );
                sb.Append(string.Join(",\n", System.Linq.Enumerable.Select(cols, c => "    \"" + c.ColumnName + "\" " + c.DataType)));
                sb.Append("\n);");
                return sb.ToString();
            }
            catch (Exception ex) { return "-- " + ex.Message; }
        }

        /// <summary>Database diagram: tables of a schema and their PK / FK structure via information_schema.</summary>
        public override DiagramResult GetDatabaseDiagram(string databaseName)
        {
            // Covers every non-system schema of the connected database but returns bare table
            // names. For example, character varying with length 100 becomes "character
            // varying(100)", and numeric with precision 12 and scale 2 becomes "numeric(12,2)".
            const string columnsSql =
                "SELECT c.table_name, c.column_name, " +
                "  c.data_type || CASE " +
                "    WHEN c.character_maximum_length IS NOT NULL THEN '(' || c.character_maximum_length || ')' " +
                "    WHEN c.data_type IN ('numeric','decimal') AND c.numeric_precision IS NOT NULL " +
                "      THEN '(' || c.numeric_precision || ',' || COALESCE(c.numeric_scale,0) || ')' " +
                "    ELSE '' END, " +
                "  CASE WHEN pk.column_name IS NOT NULL THEN '1' ELSE '0' END " +
                "FROM information_schema.columns c " +
                "LEFT JOIN (SELECT kcu.table_schema, kcu.table_name, kcu.column_name " +
                "  FROM information_schema.table_constraints tc " +
                "  JOIN information_schema.key_column_usage kcu " +
                "    ON kcu.constraint_name=tc.constraint_name AND kcu.table_schema=tc.table_schema " +
                "  WHERE tc.constraint_type='PRIMARY KEY') pk " +
                "  ON pk.table_schema=c.table_schema AND pk.table_name=c.table_name AND pk.column_name=c.column_name " +
                "WHERE c.table_schema NOT IN ('pg_catalog','information_schema') " +
                "ORDER BY c.table_name, c.ordinal_position";
            // Referenced columns are matched by their position in the unique constraint, so each
            // local column is paired with its own referenced column.
            const string fkSql =
                "SELECT tc.table_name, kcu.column_name, ccu.table_name, ccu.column_name " +
                "FROM information_schema.table_constraints tc " +
                "JOIN information_schema.key_column_usage kcu " +
                "  ON kcu.constraint_name=tc.constraint_name AND kcu.table_schema=tc.table_schema " +
                "JOIN information_schema.referential_constraints rc " +
                "  ON rc.constraint_name=tc.constraint_name AND rc.constraint_schema=tc.table_schema " +
                "JOIN information_schema.key_column_usage ccu " +
                "  ON ccu.constraint_name=rc.unique_constraint_name AND ccu.constraint_schema=rc.unique_constraint_schema " +
                "  AND ccu.ordinal_position=kcu.position_in_unique_constraint " +
                "WHERE tc.constraint_type='FOREIGN KEY' AND tc.table_schema NOT IN ('pg_catalog','information_schema')";
            // databaseName only selects the connection, and both queries run without parameters.
            return BuildDiagram(databaseName, columnsSql, null, fkSql, null);
        }

        /// <summary>Lineage via information_schema.view_table_usage / constraint_column_usage.</summary>
        public override LineageResult GetObjectLineage(string databaseName, string objectName)
        {
            // The schema and name are split the same way GetColumns splits them, with "public" as
            // the fallback schema.
            string sch = FirstPart(objectName, "public");
            string tbl = LastPart(objectName);
            // What does this view/table depend on?
            const string upSql =
                "SELECT DISTINCT table_schema, table_name FROM information_schema.view_table_usage " +
                "  WHERE view_schema=@s AND view_name=@n " +
                "UNION " +
                "SELECT DISTINCT ccu.table_schema, ccu.table_name FROM information_schema.table_constraints tc " +
                "  JOIN information_schema.constraint_column_usage ccu ON ccu.constraint_name=tc.constraint_name AND ccu.table_schema=tc.table_schema " +
                "  WHERE tc.constraint_type='FOREIGN KEY' AND tc.table_schema=@s AND tc.table_name=@n";
            // What uses this table?
            const string downSql =
                "SELECT DISTINCT view_schema, view_name FROM information_schema.view_table_usage " +
                "  WHERE table_schema=@s AND table_name=@n " +
                "UNION " +
                "SELECT DISTINCT tc.table_schema, tc.table_name FROM information_schema.table_constraints tc " +
                "  JOIN information_schema.constraint_column_usage ccu ON ccu.constraint_name=tc.constraint_name AND ccu.table_schema=tc.table_schema " +
                "  WHERE tc.constraint_type='FOREIGN KEY' AND ccu.table_schema=@s AND ccu.table_name=@n";
            var parms = new Dictionary<string, object> { { "@s", sch }, { "@n", tbl } };
            return BuildLineage(databaseName, upSql, downSql, parms);
        }
    }
}
