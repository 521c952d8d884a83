using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;

namespace SchemaComparison.Engine
{
    /// <summary>
    /// Reads one Oracle schema (owner) from the ALL_* dictionary views and hands script
    /// generation to <see cref="OracleScriptGenerator"/>. The Oracle client
    /// (Oracle.ManagedDataAccess) is loaded by name, so it is needed only at run time; without it
    /// every call fails with a message saying so. ConnectionInfo.Database is the schema to read
    /// (default: the user), ServiceName the service to connect to. Needs Oracle 12c+.
    /// </summary>
    public class OracleSchemaProvider : ISchemaProvider
    {
        private const string InvariantName = "Oracle.ManagedDataAccess.Client";
        private const string FactoryTypeName = "Oracle.ManagedDataAccess.Client.OracleClientFactory, Oracle.ManagedDataAccess";

        public DbPlatform Platform
        {
            get { return DbPlatform.Oracle; }
        }

        public void TestConnection(ConnectionInfo connection)
        {
            using (Open(connection))
            {
            }
        }

        /// <summary>In Oracle the comparable unit is a schema, so the "databases" are the users.</summary>
        public List<string> ListDatabases(ConnectionInfo connection)
        {
            var list = new List<string>();
            using (var conn = Open(connection))
            {
                // all_users lists every user, including those that own no objects.
                foreach (object[] r in CatalogQuery.Rows(conn, "SELECT username FROM all_users ORDER BY username"))
                    list.Add(CatalogQuery.Str(r[0]));
            }
            return list;
        }

        public SchemaModel ReadSchema(ConnectionInfo connection, ComparisonOptions options)
        {
            options = options ?? new ComparisonOptions();
            // Unquoted names are stored in the dictionary in upper case. The owner is matched
            // against them with "=" and compared with table and reference owners.
            string owner = (string.IsNullOrEmpty(connection.Database) ? connection.Username : connection.Database).ToUpperInvariant();
            var model = new SchemaModel();
            model.DatabaseName = owner;
            using (var conn = Open(connection))
            {
                if (options.IsKindIncluded(DbObjectKind.Table))
                    ReadTables(conn, owner, model);
                if (options.IsKindIncluded(DbObjectKind.View))
                {
                    foreach (object[] r in CatalogQuery.Rows(conn, "SELECT view_name, text FROM all_views WHERE owner = :o ORDER BY view_name", ":o", owner))
                    {
                        string name = CatalogQuery.Str(r[0]);
                        model.Views[CatalogQuery.Key(null, name)] = new ModuleModel
                        {
                            Kind = DbObjectKind.View,
                            Name = name,
                            Definition = "CREATE VIEW \"" + name.Replace("\"", "\"\"") + "\" AS\n" + (CatalogQuery.Str(r[1]) ?? "").Trim()
                        };
                    }
                }
                ReadSource(conn, owner, model, options);
                if (options.IsKindIncluded(DbObjectKind.Sequence))
                {
                    foreach (object[] r in CatalogQuery.Rows(conn,
                        "SELECT sequence_name, TO_CHAR(min_value), TO_CHAR(max_value), TO_CHAR(increment_by), cycle_flag FROM all_sequences " +
                        "WHERE sequence_owner = :o AND sequence_name NOT LIKE 'ISEQ$$%' ORDER BY sequence_name", ":o", owner))
                    {
                        var s = new SequenceModel
                        {
                            Name = CatalogQuery.Str(r[0]),
                            MinValue = CatalogQuery.Str(r[1]),
                            MaxValue = CatalogQuery.Str(r[2]),
                            Increment = CatalogQuery.Str(r[3]),
                            IsCycling = CatalogQuery.Bool(r[4])
                        };
                        model.Sequences[CatalogQuery.Key(null, s.Name)] = s;
                    }
                }
                if (options.IsKindIncluded(DbObjectKind.Synonym))
                {
                    foreach (object[] r in CatalogQuery.Rows(conn,
                        "SELECT synonym_name, table_owner, table_name, db_link FROM all_synonyms WHERE owner = :o ORDER BY synonym_name", ":o", owner))
                    {
                        string tableOwner = CatalogQuery.Str(r[1]);
                        string link = CatalogQuery.Str(r[3]);
                        // An object of the schema itself is named without owner, so the same
                        // synonym in two schemas compares equal.
                        string baseObject = (string.IsNullOrEmpty(tableOwner) || tableOwner == owner ? "" : Quote(tableOwner) + ".")
                            + Quote(CatalogQuery.Str(r[2])) + (string.IsNullOrEmpty(link) ? "" : "@" + link);
                        // For schema HR, a synonym for SCOTT.DEPT over link REMOTE gets
                        // "SCOTT"."DEPT"@REMOTE, and one for HR.EMP gets just "EMP".
                        var s = new SynonymModel { Name = CatalogQuery.Str(r[0]), BaseObject = baseObject };
                        model.Synonyms[CatalogQuery.Key(null, s.Name)] = s;
                    }
                }
                // Users are server-wide; principals stay empty.
            }
            return model;
        }

        public string GenerateSyncScript(SchemaModel source, SchemaModel target, ComparisonResult result, ComparisonOptions options)
        {
            return new OracleScriptGenerator(options).Generate(source, target, result);
        }

        public List<ScriptUnit> GenerateScriptUnits(SchemaModel source, SchemaModel target, ComparisonResult result, ComparisonOptions options)
        {
            return new OracleScriptGenerator(options).GenerateUnits(source, target, result);
        }

        public string GetScriptHeader(SchemaModel source, SchemaModel target)
        {
            // Building the header needs no options.
            return new OracleScriptGenerator(null).BuildHeader(source, target);
        }

        /// <summary>
        /// Oracle runs one statement per call: the script is split at lines ending in ";" and, for
        /// PL/SQL units, at a line holding only "/". DDL commits itself, so statements before a
        /// failure stay applied.
        /// </summary>
        public void ExecuteScript(ConnectionInfo target, string script)
        {
            using (var conn = Open(target))
            {
                // Statements run in order on one connection. The first failure throws and stops
                // the rest.
                foreach (string stmt in SplitStatements(script))
                    CatalogQuery.Execute(conn, null, stmt);
            }
        }

        // ------------------------------------------------------------ connection

        private static DbProviderFactory Factory()
        {
            try
            {
                // GetFactory throws when the provider is not registered in the configuration.
                return DbProviderFactories.GetFactory(InvariantName);
            }
            catch (Exception)
            {
                // Not registered in the configuration; try the assembly by name below.
            }
            Type t = Type.GetType(FactoryTypeName, false);
            // The factory is reached through its public static Instance field. This is null when
            // the assembly cannot be loaded.
            var field = t == null ? null : t.GetField("Instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            if (field == null)
                throw new InvalidOperationException("The Oracle client is not available: install Oracle.ManagedDataAccess " +
                    "(deploy Oracle.ManagedDataAccess.dll to the bin folder or register '" + InvariantName + "' under system.data/DbProviderFactories).");
            return (DbProviderFactory)field.GetValue(null);
        }

        private static DbConnection Open(ConnectionInfo ci)
        {
            DbConnection conn = Factory().CreateConnection();
            // 1521 is the standard Oracle listener port.
            int port = ci.Port ?? 1521;
            // Encryption switches the protocol to TCPS only; the port stays as given.
            string descriptor = "(DESCRIPTION=(ADDRESS=(PROTOCOL=" + (ci.UseEncryption ? "TCPS" : "TCP") + ")(HOST=" + ci.Host + ")(PORT=" + port +
                "))(CONNECT_DATA=(SERVICE_NAME=" + ci.ServiceName + ")))";
            // The password is enclosed in double quotes so ";" and "=" inside it do not break the
            // string. Any double quotes in it are removed because they would end the value.
            conn.ConnectionString = "Data Source=" + descriptor + ";User Id=" + ci.Username + ";Password=\"" + (ci.Password ?? "").Replace("\"", "") +
                "\";Connection Timeout=15;";
            conn.Open();
            return conn;
        }

        // ------------------------------------------------------------ reading

        private const string TypeText =
            "c.data_type || CASE " +
            "  WHEN c.data_type IN ('VARCHAR2','CHAR') THEN '(' || c.char_length || CASE WHEN c.char_used = 'C' THEN ' CHAR' ELSE ' BYTE' END || ')' " +
            "  WHEN c.data_type IN ('NVARCHAR2','NCHAR') THEN '(' || c.char_length || ')' " +
            "  WHEN c.data_type = 'RAW' THEN '(' || c.data_length || ')' " +
            "  WHEN c.data_type = 'NUMBER' AND c.data_precision IS NOT NULL THEN '(' || c.data_precision || ',' || NVL(c.data_scale, 0) || ')' " +
            "  WHEN c.data_type = 'NUMBER' AND c.data_scale = 0 THEN '(*,0)' " +
            "  WHEN c.data_type = 'FLOAT' AND c.data_precision IS NOT NULL THEN '(' || c.data_precision || ')' " +
            "  ELSE '' END";

        private static void ReadTables(DbConnection conn, string owner, SchemaModel model)
        {
            foreach (object[] r in CatalogQuery.Rows(conn,
                "SELECT table_name FROM all_tables WHERE owner = :o AND nested = 'NO' AND secondary = 'N' AND dropped = 'NO' " +
                "AND (iot_type IS NULL OR iot_type = 'IOT') ORDER BY table_name", ":o", owner))
            {
                var t = new TableModel { Name = CatalogQuery.Str(r[0]) };
                model.Tables[CatalogQuery.Key(null, t.Name)] = t;
            }
            // With no tables, none of the column, index or constraint rows could be attached, so
            // those queries are skipped.
            if (model.Tables.Count == 0) return;

            foreach (object[] r in CatalogQuery.Rows(conn,
                "SELECT c.table_name, c.column_name, c.column_id, " + TypeText + ", c.nullable, c.data_default, c.identity_column, c.virtual_column " +
                "FROM all_tab_cols c WHERE c.owner = :o AND c.hidden_column = 'NO' ORDER BY c.table_name, c.column_id", ":o", owner))
            {
                TableModel t;
                if (!model.Tables.TryGetValue(CatalogQuery.Key(null, CatalogQuery.Str(r[0])), out t)) continue;
                string def = CatalogQuery.Str(r[5]);
                def = def == null ? null : def.Trim();
                var c = new ColumnModel
                {
                    Name = CatalogQuery.Str(r[1]),
                    OrdinalPosition = CatalogQuery.Int(r[2]),
                    DataType = CatalogQuery.Str(r[3]),
                    IsNullable = CatalogQuery.Str(r[4]) == "Y",
                    IsIdentity = CatalogQuery.Str(r[6]) == "YES",
                    IsComputed = CatalogQuery.Str(r[7]) == "YES"
                };
                // For a virtual column, data_default holds its expression. An identity column's
                // default is the sequence call Oracle stores, so it is not kept. A literal NULL
                // default counts as no default.
                if (c.IsComputed) c.ComputedDefinition = def;
                else if (!c.IsIdentity && !string.IsNullOrEmpty(def) && !def.Equals("NULL", StringComparison.OrdinalIgnoreCase)) c.DefaultDefinition = def;
                if (c.IsIdentity)
                {
                    c.IdentitySeed = 1;
                    c.IdentityIncrement = 1;
                }
                t.Columns.Add(c);
            }

            // Indexes; system-generated names (SYS_C...) differ from schema to schema, so they are
            // replaced by stable ones built from the table and columns.
            var indexes = new Dictionary<string, IndexModel>();
            var generated = new HashSet<IndexModel>();
            foreach (object[] r in CatalogQuery.Rows(conn,
                "SELECT i.table_name, i.index_name, i.uniqueness, i.generated, i.status, " +
                "  (SELECT MAX(c.constraint_name) FROM all_constraints c WHERE c.owner = i.table_owner AND c.table_name = i.table_name " +
                "     AND c.constraint_type = 'P' AND c.index_name = i.index_name) " +
                "FROM all_indexes i WHERE i.table_owner = :o AND i.owner = :o " +
                "AND i.index_type IN ('NORMAL', 'NORMAL/REV', 'FUNCTION-BASED NORMAL') ORDER BY i.table_name, i.index_name", ":o", owner))
            {
                TableModel t;
                if (!model.Tables.TryGetValue(CatalogQuery.Key(null, CatalogQuery.Str(r[0])), out t)) continue;
                // An index that backs a primary key takes the constraint's name, so the key is
                // compared by its constraint. MAX makes the subquery return at most one value; it
                // is null when no primary key uses the index.
                string pkName = CatalogQuery.Str(r[5]);
                var ix = new IndexModel
                {
                    Name = pkName ?? CatalogQuery.Str(r[1]),
                    IsUnique = CatalogQuery.Str(r[2]) == "UNIQUE",
                    IsPrimaryKey = pkName != null,
                    IsDisabled = CatalogQuery.Str(r[4]) == "UNUSABLE"
                };
                // A name is treated as system-made when the dictionary flags it generated or it
                // starts with SYS_C. It is renamed only after the key columns are loaded, because
                // the new name is built from them.
                if (CatalogQuery.Str(r[3]) == "Y" || (ix.Name ?? "").StartsWith("SYS_C", StringComparison.Ordinal)) generated.Add(ix);
                t.Indexes.Add(ix);
                // Keyed by the dictionary index name, not the possibly renamed one, because
                // all_ind_columns reports the dictionary name. The separator keeps table "AB" +
                // index "C" apart from "A" + "BC".
                indexes[t.Name + "\u0001" + CatalogQuery.Str(r[1])] = ix;
            }
            foreach (object[] r in CatalogQuery.Rows(conn,
                "SELECT table_name, index_name, column_name, descend FROM all_ind_columns WHERE index_owner = :o AND table_owner = :o " +
                "ORDER BY table_name, index_name, column_position", ":o", owner))
            {
                IndexModel ix;
                if (!indexes.TryGetValue(CatalogQuery.Str(r[0]) + "\u0001" + CatalogQuery.Str(r[1]), out ix)) continue;
                string col = CatalogQuery.Str(r[2]);
                ix.KeyColumns.Add(CatalogQuery.Str(r[3]) == "DESC" ? col + " DESC" : col);
            }
            // Renaming comes after the column loop. For example, a generated unique index on
            // ORDERS(CUSTOMER_ID, ORDER_DATE DESC) becomes UQ_ORDERS_CUSTOMER_ID_ORDER_DATE_DESC,
            // and one backing the primary key becomes PK_ORDERS.
            foreach (var kv in model.Tables)
                foreach (IndexModel ix in kv.Value.Indexes)
                    if (generated.Contains(ix))
                        ix.Name = (ix.IsPrimaryKey ? "PK_" + kv.Value.Name : "UQ_" + kv.Value.Name + "_" + string.Join("_", ix.KeyColumns.ToArray())).Replace(" ", "_");

            var fks = new Dictionary<string, ForeignKeyModel>();
            foreach (object[] r in CatalogQuery.Rows(conn,
                "SELECT c.table_name, c.constraint_name, c.generated, r.owner, r.table_name, cc.column_name, rc.column_name, c.delete_rule " +
                "FROM all_constraints c " +
                "JOIN all_constraints r ON r.owner = c.r_owner AND r.constraint_name = c.r_constraint_name " +
                "JOIN all_cons_columns cc ON cc.owner = c.owner AND cc.constraint_name = c.constraint_name " +
                "JOIN all_cons_columns rc ON rc.owner = r.owner AND rc.constraint_name = r.constraint_name AND rc.position = cc.position " +
                "WHERE c.owner = :o AND c.constraint_type = 'R' ORDER BY c.table_name, c.constraint_name, cc.position", ":o", owner))
            {
                TableModel t;
                if (!model.Tables.TryGetValue(CatalogQuery.Key(null, CatalogQuery.Str(r[0])), out t)) continue;
                string key = t.Name + "\u0001" + CatalogQuery.Str(r[1]);
                ForeignKeyModel fk;
                if (!fks.TryGetValue(key, out fk))
                {
                    string refOwner = CatalogQuery.Str(r[3]);
                    fk = new ForeignKeyModel
                    {
                        Name = CatalogQuery.Str(r[2]) == "GENERATED NAME" ? null : CatalogQuery.Str(r[1]),
                        ReferencedSchema = refOwner == owner ? null : refOwner,
                        ReferencedTable = CatalogQuery.Str(r[4]),
                        OnDelete = (CatalogQuery.Str(r[7]) ?? "NO ACTION").Replace(' ', '_')
                    };
                    fks[key] = fk;
                    t.ForeignKeys.Add(fk);
                }
                fk.Columns.Add(CatalogQuery.Str(r[5]));
                fk.ReferencedColumns.Add(CatalogQuery.Str(r[6]));
            }
            foreach (ForeignKeyModel fk in fks.Values)
                if (fk.Name == null) fk.Name = "FK_" + fk.ReferencedTable + "_" + string.Join("_", fk.Columns.ToArray());

            // CHECK constraints, without the NOT NULL checks Oracle keeps as constraints too.
            var notNull = new Regex("^\"[^\"]+\" IS NOT NULL$");
            var counts = new Dictionary<string, int>();
            foreach (object[] r in CatalogQuery.Rows(conn,
                "SELECT table_name, constraint_name, generated, search_condition FROM all_constraints " +
                "WHERE owner = :o AND constraint_type = 'C' ORDER BY table_name, constraint_name", ":o", owner))
            {
                TableModel t;
                if (!model.Tables.TryGetValue(CatalogQuery.Key(null, CatalogQuery.Str(r[0])), out t)) continue;
                string cond = (CatalogQuery.Str(r[3]) ?? "").Trim();
                if (notNull.IsMatch(cond)) continue;
                string name = CatalogQuery.Str(r[1]);
                if (CatalogQuery.Str(r[2]) == "GENERATED NAME")
                {
                    int n;
                    counts.TryGetValue(t.Name, out n);
                    counts[t.Name] = ++n;
                    // Generated checks are numbered per table in constraint_name order. For
                    // example, the second one on ORDERS is CK_ORDERS_2.
                    name = "CK_" + t.Name + "_" + n;
                }
                t.CheckConstraints.Add(new CheckConstraintModel { Name = name, Definition = "(" + cond + ")" });
            }
        }

        /// <summary>Procedures, functions and triggers from ALL_SOURCE, made into CREATE OR REPLACE statements.</summary>
        private static void ReadSource(DbConnection conn, string owner, SchemaModel model, ComparisonOptions options)
        {
            var texts = new Dictionary<string, StringBuilder>();
            var kinds = new Dictionary<string, DbObjectKind>();
            foreach (object[] r in CatalogQuery.Rows(conn,
                "SELECT name, type, text FROM all_source WHERE owner = :o AND type IN ('PROCEDURE', 'FUNCTION', 'TRIGGER') ORDER BY type, name, line", ":o", owner))
            {
                string type = CatalogQuery.Str(r[1]);
                DbObjectKind kind = type == "PROCEDURE" ? DbObjectKind.StoredProcedure : (type == "FUNCTION" ? DbObjectKind.Function : DbObjectKind.Trigger);
                if (!options.IsKindIncluded(kind)) continue;
                // The type is part of the key because a trigger may share its name with a
                // procedure or function.
                string key = type + "\u0001" + CatalogQuery.Str(r[0]);
                StringBuilder sb;
                if (!texts.TryGetValue(key, out sb))
                {
                    // ALL_SOURCE text starts at the unit keyword, without CREATE, so the prefix is
                    // added once per unit.
                    sb = new StringBuilder("CREATE OR REPLACE ");
                    texts[key] = sb;
                    kinds[key] = kind;
                }
                sb.Append(CatalogQuery.Str(r[2]));
            }
            foreach (var kv in texts)
            {
                string name = kv.Key.Substring(kv.Key.IndexOf('\u0001') + 1);
                DbObjectKind kind = kinds[kv.Key];
                var target = kind == DbObjectKind.StoredProcedure ? model.Procedures : (kind == DbObjectKind.Function ? model.Functions : model.Triggers);
                // Trailing whitespace is dropped so it does not show up as a difference.
                target[CatalogQuery.Key(null, name)] = new ModuleModel { Kind = kind, Name = name, Definition = kv.Value.ToString().TrimEnd() };
            }
        }

        /// <summary>
        /// Splits a script the way SQL*Plus does: PL/SQL units (CREATE ... PROCEDURE, FUNCTION,
        /// TRIGGER, PACKAGE, TYPE, or an anonymous block) end at a "/" line, other statements at a
        /// trailing ";". Comment lines outside statements are skipped.
        /// </summary>
        internal static List<string> SplitStatements(string script)
        {
            var result = new List<string>();
            var current = new StringBuilder();
            bool plsql = false;
            var plsqlStart = new Regex(@"^\s*(CREATE\s+(OR\s+REPLACE\s+)?(EDITIONABLE\s+|NONEDITIONABLE\s+)?(PROCEDURE|FUNCTION|TRIGGER|PACKAGE|TYPE)\b|DECLARE\b|BEGIN\b)",
                RegexOptions.IgnoreCase);
            // A null script gives an empty list. CRLF is folded to LF so each line splits cleanly.
            foreach (string raw in (script ?? "").Replace("\r\n", "\n").Split('\n'))
            {
                string line = raw.TrimEnd();
                // A "/" line always ends the statement in progress, PL/SQL or not.
                if (line.Trim() == "/")
                {
                    // A PL/SQL unit keeps its final ";" after END, because it is part of the
                    // block's syntax. A plain statement loses it, since here it only marks where
                    // the statement ends.
                    if (current.ToString().Trim().Length > 0) result.Add(plsql ? current.ToString().TrimEnd() : current.ToString().Trim().TrimEnd(';'));
                    current.Length = 0;
                    continue;
                }
                if (current.Length == 0)
                {
                    // Blank and "--" lines are skipped only between statements. Inside a statement
                    // they are kept as written.
                    if (line.Trim().Length == 0 || line.TrimStart().StartsWith("--")) continue;
                    // Whether a statement is PL/SQL is decided once, from its first non-blank,
                    // non-comment line. Later lines never change it.
                    plsql = plsqlStart.IsMatch(line);
                }
                if (plsql)
                {
                    // In PL/SQL mode a line ending in ";" does not end the statement; only a "/"
                    // line or the end of the script does.
                    current.Append(line).Append('\n');
                    continue;
                }
                current.Append(line).Append('\n');
                if (line.EndsWith(";"))
                {
                    result.Add(current.ToString().TrimEnd().TrimEnd(';'));
                    current.Length = 0;
                }
            }
            if (current.ToString().Trim().Length > 0) result.Add(current.ToString().Trim().TrimEnd(';'));
            return result;
        }

        private static string Quote(string name)
        {
            return "\"" + (name ?? "").Replace("\"", "\"\"") + "\"";
        }
    }
}
