/*
 * Implements the Oracle-specific pieces that the shared ADO base class needs: the client factory,
 * a connection string built from a TCP descriptor, and catalog queries against the all_*
 * data-dictionary views. The connection always targets the configured service, so every query
 * helper gets null instead of a database name. The "database" argument is instead treated as a
 * schema owner, upper-cased and bound as :o. Object names pass through LastPart before binding,
 * and together with upper-casing this lets "hr.employees" match the dictionary's EMPLOYEES row.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;
using DatabaseManager.Core;

namespace DatabaseManager.Providers
{
    /// <summary>Oracle provider. Uses Oracle.ManagedDataAccess.Client.</summary>
    public class OracleProvider : AdoProviderBase
    {
        public OracleProvider(ConnectionInfo info) : base(info) { }

        protected override DbProviderFactory Factory
        {
            // The first argument is the provider's invariant name and the second is an
            // assembly-qualified type name for OracleClientFactory, both handed to
            // DbFactoryResolver.
            get { return DbFactoryResolver.Get("Oracle.ManagedDataAccess.Client", "Oracle.ManagedDataAccess.Client.OracleClientFactory, Oracle.ManagedDataAccess"); }
        }

        protected override string BuildConnectionString(string databaseName)
        {
            // For Oracle we use the default/service name; there isn't a per-connection DB switch here.
            string service = _info.DefaultDatabase;
            // Falls back to the standard listener port when none is configured, e.g. a null Port
            // gives PORT=1521.
            int port = _info.Port.HasValue ? _info.Port.Value : 1521;
            // The databaseName parameter plays no part here; host, port and service are placed
            // straight into the descriptor text.
            string descriptor = "(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST=" + _info.Host + ")(PORT=" + port + "))(CONNECT_DATA=(SERVICE_NAME=" + service + ")))";
            // The password is appended through the connection string builder, which quotes it when
            // it holds ';' or '='; the other values are concatenated as they stand.
            var sb = new StringBuilder("Data Source=" + descriptor + ";User Id=" + _info.Username + ";");
            // AppendKeyValuePair writes only the pair itself, so the separator that follows is
            // appended by the next line.
            DbConnectionStringBuilder.AppendKeyValuePair(sb, "Password", _info.Password);
            sb.Append(";Connection Timeout=15;");
            return sb.ToString();
        }

        /// <summary>
        /// Each Oracle user from all_users is returned labelled "Database", and those names come
        /// back as the databaseName of the other methods.
        /// </summary>
        public override List<DatabaseObject> GetDatabases()
        {
            // In Oracle, "databases" ~ schemas
            return Query1(null, "SELECT username FROM all_users ORDER BY username", "Database", null);
        }

        public override List<DatabaseObject> GetTables(string databaseName)
        {
            // Dictionary owner names are compared exactly, so the schema is upper-cased (e.g. "hr"
            // becomes "HR"); null becomes an empty string instead of being bound as null.
            var p = new Dictionary<string, object> { { ":o", (databaseName ?? "").ToUpper() } };
            return Query1(null, "SELECT table_name FROM all_tables WHERE owner = :o ORDER BY table_name", "Table", p);
        }

        public override List<DatabaseObject> GetViews(string databaseName)
        {
            var p = new Dictionary<string, object> { { ":o", (databaseName ?? "").ToUpper() } };
            return Query1(null, "SELECT view_name FROM all_views WHERE owner = :o ORDER BY view_name", "View", p);
        }

        public override List<DatabaseObject> GetProcedures(string databaseName)
        {
            var p = new Dictionary<string, object> { { ":o", (databaseName ?? "").ToUpper() } };
            // all_procedures also lists other object kinds such as functions and packages, so the
            // object_type filter keeps only standalone procedures.
            return Query1(null, "SELECT object_name FROM all_procedures WHERE owner = :o AND object_type = 'PROCEDURE' ORDER BY object_name", "Procedure", p);
        }

        public override List<TableColumn> GetColumns(string databaseName, string tableName)
        {
            var p = new Dictionary<string, object>
            {
                { ":o", (databaseName ?? "").ToUpper() },
                { ":t", LastPart(tableName).ToUpper() }
            };
            // Ordering by column_id returns the columns in their defined table order.
            return Columns(null,
                "SELECT column_name, data_type FROM all_tab_columns WHERE owner = :o AND table_name = :t ORDER BY column_id", p);
        }

        /// <summary>
        /// Errors never escape this method: failures come back as text starting with "--", so
        /// callers always receive a string to display.
        /// </summary>
        public override string GetObjectScript(string databaseName, string objectName, string objectType)
        {
            // Oracle provides DBMS_METADATA.GET_DDL for a full DDL (tables, views, procs).
            try
            {
                using (var conn = OpenConnection(null))
                using (var cmd = NewCommand(conn))
                {
                    cmd.CommandText = "SELECT DBMS_METADATA.GET_DDL(:typ, :name, :owner) FROM dual";
                    // A null objectType defaults to TABLE, and the caller's label is upper-cased,
                    // so "View" is passed to GET_DDL as "VIEW".
                    AddParam(cmd, ":typ", (objectType ?? "TABLE").ToUpper());
                    AddParam(cmd, ":name", LastPart(objectName).ToUpper());
                    AddParam(cmd, ":owner", (databaseName ?? "").ToUpper());
                    object scalar = cmd.ExecuteScalar();
                    // A null scalar yields a placeholder comment rather than an empty script.
                    return scalar == null ? "-- definition not available" : scalar.ToString();
                }
            }
            catch (Exception ex) { return "-- " + ex.Message; }
        }

        /// <summary>Database diagram: tables of a schema and their PK / FK structure via the data dictionary.</summary>
        public override DiagramResult GetDatabaseDiagram(string databaseName)
        {
            // The schema is upper-cased once and bound as :o in both queries.
            string schema = (databaseName ?? "").ToUpper();
            // Produces four columns: table, column, type with size and a PK flag of '1' or '0'.
            // For example, VARCHAR2 of length 50 becomes "VARCHAR2(50)", NUMBER with precision 10
            // and no scale becomes "NUMBER(10,0)", and DATE stays "DATE".
            const string columnsSql =
                "SELECT tc.table_name, tc.column_name, " +
                "  tc.data_type || CASE " +
                "    WHEN tc.data_type IN ('VARCHAR2','CHAR','NVARCHAR2','NCHAR','RAW') THEN '(' || tc.data_length || ')' " +
                "    WHEN tc.data_type = 'NUMBER' AND tc.data_precision IS NOT NULL " +
                "      THEN '(' || tc.data_precision || ',' || NVL(tc.data_scale,0) || ')' " +
                "    ELSE '' END, " +
                "  CASE WHEN pkc.column_name IS NOT NULL THEN '1' ELSE '0' END " +
                "FROM all_tab_columns tc " +
                "LEFT JOIN (SELECT acc.table_name, acc.column_name FROM all_constraints ac " +
                "  JOIN all_cons_columns acc ON acc.constraint_name=ac.constraint_name AND acc.owner=ac.owner " +
                "  WHERE ac.constraint_type='P' AND ac.owner=:o) pkc " +
                "  ON pkc.table_name=tc.table_name AND pkc.column_name=tc.column_name " +
                "WHERE tc.owner=:o ORDER BY tc.table_name, tc.column_id";
            // r_constraint_name and r_owner lead to the referenced key, and matching position
            // pairs each local column with its own referenced column in composite keys.
            const string fkSql =
                "SELECT ac.table_name, acc.column_name, rac.table_name, racc.column_name " +
                "FROM all_constraints ac " +
                "JOIN all_cons_columns acc ON acc.constraint_name=ac.constraint_name AND acc.owner=ac.owner " +
                "JOIN all_constraints rac ON rac.constraint_name=ac.r_constraint_name AND rac.owner=ac.r_owner " +
                "JOIN all_cons_columns racc ON racc.constraint_name=rac.constraint_name AND racc.owner=rac.owner " +
                "AND racc.position=acc.position " +
                "WHERE ac.constraint_type='R' AND ac.owner=:o";
            // Each query is given its own dictionary holding the same :o value.
            return BuildDiagram(null, columnsSql, new Dictionary<string, object> { { ":o", schema } },
                fkSql, new Dictionary<string, object> { { ":o", schema } });
        }

        /// <summary>Lineage via Oracle's data dictionary: all_dependencies.</summary>
        public override LineageResult GetObjectLineage(string databaseName, string objectName)
        {
            string schema = (databaseName ?? "").ToUpper();
            string name = LastPart(objectName).ToUpper();
            // Upstream means what this object depends on. DISTINCT collapses repeated rows for the
            // same referenced object, and a null referenced_name is excluded.
            const string upSql =
                "SELECT DISTINCT referenced_owner, referenced_name FROM all_dependencies " +
                "WHERE owner=:o AND name=:n AND referenced_name IS NOT NULL";
            // Downstream means every object whose dependency rows point at this owner and name.
            const string downSql =
                "SELECT DISTINCT owner, name FROM all_dependencies " +
                "WHERE referenced_owner=:o AND referenced_name=:n";
            var parms = new Dictionary<string, object> { { ":o", schema }, { ":n", name } };
            return BuildLineage(null, upSql, downSql, parms);
        }
    }
}
