using System;
using System.Collections.Generic;
using Npgsql;

namespace SchemaComparison.Engine
{
    /// <summary>
    /// Reads a PostgreSQL database (all non-system schemas) from pg_catalog through Npgsql and
    /// hands script generation to <see cref="PostgreSqlScriptGenerator"/>. Needs PostgreSQL 11+.
    /// </summary>
    public class PostgreSqlSchemaProvider : ISchemaProvider
    {
        // Schemas that belong to the server, never to the application.
        private const string UserSchemas =
            "n.nspname NOT IN ('pg_catalog','information_schema') AND n.nspname NOT LIKE 'pg\\_toast%' AND n.nspname NOT LIKE 'pg\\_temp%'";

        // Objects that an extension created are the extension's, not the schema's.
        private const string NotFromExtension =
            "NOT EXISTS (SELECT 1 FROM pg_depend d WHERE d.objid = {0} AND d.deptype = 'e')";

        public DbPlatform Platform
        {
            get { return DbPlatform.PostgreSql; }
        }

        /// <summary>
        /// Opening and disposing the connection is the whole test. Any failure surfaces as the
        /// exception thrown by Open.
        /// </summary>
        public void TestConnection(ConnectionInfo connection)
        {
            using (Open(connection, connection.Database))
            {
            }
        }

        public List<string> ListDatabases(ConnectionInfo connection)
        {
            var list = new List<string>();
            // An empty database name connects to "postgres" (see Open). Template databases and
            // those that refuse connections are left out, because they cannot be opened for
            // reading.
            using (var conn = Open(connection, connection.Database))
            {
                foreach (object[] r in CatalogQuery.Rows(conn,
                    "SELECT datname FROM pg_database WHERE NOT datistemplate AND datallowconn ORDER BY datname"))
                    list.Add(CatalogQuery.Str(r[0]));
            }
            return list;
        }

        public SchemaModel ReadSchema(ConnectionInfo connection, ComparisonOptions options)
        {
            // Callers may pass null. Every inclusion check then uses a default ComparisonOptions.
            options = options ?? new ComparisonOptions();
            var model = new SchemaModel();
            model.DatabaseName = connection.Database;
            using (var conn = Open(connection, connection.Database))
            {
                // server_version_num is an integer such as 140005 for 14.5. It is read once here
                // and used by ReadTriggers.
                int version = CatalogQuery.Int(CatalogQuery.Rows(conn, "SELECT current_setting('server_version_num')::int")[0][0]);
                // A kind that is not included is never queried, so its collection in the model
                // stays empty.
                if (options.IsKindIncluded(DbObjectKind.Table))
                    ReadTables(conn, model);
                if (options.IsKindIncluded(DbObjectKind.View))
                    ReadViews(conn, model);
                if (options.IsKindIncluded(DbObjectKind.Function))
                    ReadRoutines(conn, model.Functions, DbObjectKind.Function, "f");
                if (options.IsKindIncluded(DbObjectKind.StoredProcedure))
                    ReadRoutines(conn, model.Procedures, DbObjectKind.StoredProcedure, "p");
                if (options.IsKindIncluded(DbObjectKind.Trigger))
                    ReadTriggers(conn, model, version);
                if (options.IsKindIncluded(DbObjectKind.Sequence))
                    ReadSequences(conn, model);
                // PostgreSQL has no synonyms, and roles belong to the cluster rather than to one
                // database, so those kinds stay empty.
            }
            return model;
        }

        public string GenerateSyncScript(SchemaModel source, SchemaModel target, ComparisonResult result, ComparisonOptions options)
        {
            return new PostgreSqlScriptGenerator(options).Generate(source, target, result);
        }

        public List<ScriptUnit> GenerateScriptUnits(SchemaModel source, SchemaModel target, ComparisonResult result, ComparisonOptions options)
        {
            return new PostgreSqlScriptGenerator(options).GenerateUnits(source, target, result);
        }

        public string GetScriptHeader(SchemaModel source, SchemaModel target)
        {
            return new PostgreSqlScriptGenerator(null).BuildHeader(source, target);
        }

        /// <summary>
        /// Runs the whole script as one multi-statement command inside a transaction, so a failing
        /// statement leaves the target unchanged.
        /// </summary>
        public void ExecuteScript(ConnectionInfo target, string script)
        {
            using (var conn = Open(target, target.Database))
            using (var tx = conn.BeginTransaction())
            {
                CatalogQuery.Execute(conn, tx, script);
                // Commit runs only if the script returned without error. Otherwise the transaction
                // is disposed uncommitted and rolled back.
                tx.Commit();
            }
        }

        // ------------------------------------------------------------ reading

        private static NpgsqlConnection Open(ConnectionInfo ci, string database)
        {
            var b = new NpgsqlConnectionStringBuilder();
            b.Host = ci.Host;
            b.Port = ci.Port ?? 5432;
            // With no database name the "postgres" maintenance database is used, so ListDatabases
            // works before a database is chosen.
            b.Database = string.IsNullOrEmpty(database) ? "postgres" : database;
            b.Username = ci.Username;
            b.Password = ci.Password;
            // This is the connection timeout in seconds. It does not limit how long a query runs.
            b.Timeout = 15;
            if (ci.UseEncryption)
            {
                b.SslMode = SslMode.Require;
                b.TrustServerCertificate = true;
            }
            var conn = new NpgsqlConnection(b.ConnectionString);
            // The connection is returned open, and the caller owns and disposes it.
            conn.Open();
            return conn;
        }

        private static void ReadTables(NpgsqlConnection conn, SchemaModel model)
        {
            // Keyed by pg_class oid so that the later column, index, foreign key and check queries
            // can attach their rows. Those queries are not limited to these tables, so rows for
            // any other relation find no entry and are skipped.
            var byOid = new Dictionary<long, TableModel>();
            // 'r' and 'p' are ordinary and partitioned tables. Partitions are left out, so only
            // the partitioned parent appears. oid is unsigned 32-bit, hence the cast to bigint.
            foreach (object[] r in CatalogQuery.Rows(conn,
                "SELECT c.oid::bigint, n.nspname, c.relname FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace " +
                "WHERE c.relkind IN ('r','p') AND NOT c.relispartition AND " + UserSchemas + " AND " +
                string.Format(NotFromExtension, "c.oid") + " ORDER BY 2, 3"))
            {
                var t = new TableModel { Schema = CatalogQuery.Str(r[1]), Name = CatalogQuery.Str(r[2]) };
                byOid[CatalogQuery.Long(r[0])] = t;
                model.Tables[CatalogQuery.Key(t.Schema, t.Name)] = t;
            }
            // With no tables the remaining four queries could attach nothing, so they are skipped.
            if (byOid.Count == 0) return;

            // Columns. A column whose default draws from a sequence it owns is a serial column and
            // is written as serial/bigserial/smallserial, so the sequence comes with it.
            foreach (object[] r in CatalogQuery.Rows(conn,
                "SELECT a.attrelid::bigint, a.attname, a.attnum, format_type(a.atttypid, a.atttypmod), a.attnotnull, " +
                "  a.attidentity::text, a.attgenerated::text, pg_get_expr(ad.adbin, ad.adrelid), " +
                "  CASE WHEN a.attcollation <> 0 AND a.attcollation <> ty.typcollation THEN co.collname END, " +
                "  EXISTS (SELECT 1 FROM pg_depend dp JOIN pg_class s ON s.oid = dp.objid AND s.relkind = 'S' " +
                "          WHERE dp.refobjid = a.attrelid AND dp.refobjsubid = a.attnum AND dp.deptype = 'a') " +
                "FROM pg_attribute a JOIN pg_class c ON c.oid = a.attrelid JOIN pg_namespace n ON n.oid = c.relnamespace " +
                "JOIN pg_type ty ON ty.oid = a.atttypid " +
                "LEFT JOIN pg_attrdef ad ON ad.adrelid = a.attrelid AND ad.adnum = a.attnum " +
                "LEFT JOIN pg_collation co ON co.oid = a.attcollation " +
                "WHERE c.relkind IN ('r','p') AND a.attnum > 0 AND NOT a.attisdropped AND " + UserSchemas +
                " ORDER BY 1, 3"))
            {
                // attnum > 0 skips system columns, and attisdropped skips dropped ones. The
                // collation comes back only when it differs from the type's default, so a
                // default-collated column gets a null Collation. The last value is true when an
                // auto ('a') dependency ties a sequence to this column.
                TableModel t;
                // Columns of partitions and of extension tables are not in byOid and are skipped
                // here.
                if (!byOid.TryGetValue(CatalogQuery.Long(r[0]), out t)) continue;
                var c = new ColumnModel();
                c.Name = CatalogQuery.Str(r[1]);
                c.OrdinalPosition = CatalogQuery.Int(r[2]);
                c.DataType = CatalogQuery.Str(r[3]);
                c.IsNullable = !CatalogQuery.Bool(r[4]);
                // attidentity and attgenerated are empty when unset. The null fallback and the
                // Trim below make null, empty and blank all mean "not set".
                string identity = CatalogQuery.Str(r[5]) ?? "";
                string generated = CatalogQuery.Str(r[6]) ?? "";
                string def = CatalogQuery.Str(r[7]);
                c.Collation = CatalogQuery.Str(r[8]);
                // A column counts as serial only if it both owns a sequence and defaults to
                // nextval(...).
                bool serial = CatalogQuery.Bool(r[9]) && def != null && def.StartsWith("nextval(", StringComparison.Ordinal);
                // Order matters: identity wins over generated, generated over serial, and only a
                // plain column keeps its default.
                if (identity.Trim().Length > 0)
                {
                    c.IsIdentity = true;
                    // Seed and increment are set to 1 here, not read from the identity's sequence.
                    c.IdentitySeed = 1;
                    c.IdentityIncrement = 1;
                }
                else if (generated.Trim().Length > 0)
                {
                    c.IsComputed = true;
                    // For a generated column, pg_attrdef holds the generation expression. It
                    // becomes the computed definition, and no default is recorded.
                    c.ComputedDefinition = def;
                }
                else if (serial)
                {
                    // format_type writes "bigint", "smallint" and "integer", which become
                    // bigserial, smallserial and serial. The nextval default is dropped because
                    // the serial type implies it.
                    c.DataType = c.DataType == "bigint" ? "bigserial" : (c.DataType == "smallint" ? "smallserial" : "serial");
                }
                else
                {
                    c.DefaultDefinition = def;
                }
                t.Columns.Add(c);
            }

            // Indexes (also those behind primary key and unique constraints). Plain key columns
            // come as names, expressions as their text; a DESC key gets a " DESC" suffix.
            foreach (object[] r in CatalogQuery.Rows(conn,
                "SELECT ix.indrelid::bigint, i.relname, ix.indisprimary, ix.indisunique, ix.indisclustered, " +
                "  pg_get_expr(ix.indpred, ix.indrelid), " +
                "  ARRAY(SELECT COALESCE(a.attname::text, pg_get_indexdef(ix.indexrelid, k, true)) || " +
                "               CASE WHEN (ix.indoption[k-1]::int & 1) = 1 THEN ' DESC' ELSE '' END " +
                "        FROM generate_series(1, ix.indnkeyatts) k " +
                "        LEFT JOIN pg_attribute a ON a.attrelid = ix.indrelid AND a.attnum = ix.indkey[k-1] ORDER BY k), " +
                "  ARRAY(SELECT a.attname::text FROM generate_series(ix.indnkeyatts + 1, ix.indnatts) k " +
                "        JOIN pg_attribute a ON a.attrelid = ix.indrelid AND a.attnum = ix.indkey[k-1] ORDER BY k), " +
                "  NOT ix.indisvalid " +
                "FROM pg_index ix JOIN pg_class i ON i.oid = ix.indexrelid JOIN pg_class c ON c.oid = ix.indrelid " +
                "JOIN pg_namespace n ON n.oid = c.relnamespace WHERE " + UserSchemas + " ORDER BY 1, 2"))
            {
                // indkey is zero-based, hence k-1. An expression key has 0 in indkey, so the LEFT
                // JOIN finds no attribute and pg_get_indexdef supplies that column's text. Bit 1
                // of indoption marks DESC, and positions past indnkeyatts are INCLUDE columns.
                // Example: (a, lower(b) DESC) INCLUDE (c) gives keys ["a", "lower(b) DESC"] and
                // included ["c"]. An index that is not valid is recorded as disabled.
                TableModel t;
                // Indexes on relations not read above, such as partitions or materialized views,
                // are skipped.
                if (!byOid.TryGetValue(CatalogQuery.Long(r[0]), out t)) continue;
                var ix = new IndexModel();
                ix.Name = CatalogQuery.Str(r[1]);
                ix.IsPrimaryKey = CatalogQuery.Bool(r[2]);
                ix.IsUnique = CatalogQuery.Bool(r[3]);
                ix.IsClustered = CatalogQuery.Bool(r[4]);
                ix.FilterDefinition = CatalogQuery.Str(r[5]);
                // Npgsql returns a text[] column as string[].
                ix.KeyColumns.AddRange((string[])r[6]);
                ix.IncludedColumns.AddRange((string[])r[7]);
                ix.IsDisabled = CatalogQuery.Bool(r[8]);
                t.Indexes.Add(ix);
            }

            // Foreign keys, columns paired in constraint order.
            foreach (object[] r in CatalogQuery.Rows(conn,
                "SELECT co.conrelid::bigint, co.conname, rn.nspname, rc.relname, " +
                "  ARRAY(SELECT a.attname::text FROM unnest(co.conkey) WITH ORDINALITY u(attnum, ord) " +
                "        JOIN pg_attribute a ON a.attrelid = co.conrelid AND a.attnum = u.attnum ORDER BY u.ord), " +
                "  ARRAY(SELECT a.attname::text FROM unnest(co.confkey) WITH ORDINALITY u(attnum, ord) " +
                "        JOIN pg_attribute a ON a.attrelid = co.confrelid AND a.attnum = u.attnum ORDER BY u.ord), " +
                "  co.confdeltype::text, co.confupdtype::text " +
                "FROM pg_constraint co JOIN pg_class rc ON rc.oid = co.confrelid JOIN pg_namespace rn ON rn.oid = rc.relnamespace " +
                "WHERE co.contype = 'f' ORDER BY 1, 2"))
            {
                // WITH ORDINALITY keeps conkey and confkey in constraint order, so Columns[i]
                // pairs with ReferencedColumns[i]. Example: (a, b) REFERENCES t(x, y) gives [a, b]
                // and [x, y].
                TableModel t;
                if (!byOid.TryGetValue(CatalogQuery.Long(r[0]), out t)) continue;
                var fk = new ForeignKeyModel();
                fk.Name = CatalogQuery.Str(r[1]);
                fk.ReferencedSchema = CatalogQuery.Str(r[2]);
                fk.ReferencedTable = CatalogQuery.Str(r[3]);
                fk.Columns.AddRange((string[])r[4]);
                fk.ReferencedColumns.AddRange((string[])r[5]);
                fk.OnDelete = ReferentialAction(CatalogQuery.Str(r[6]));
                fk.OnUpdate = ReferentialAction(CatalogQuery.Str(r[7]));
                t.ForeignKeys.Add(fk);
            }

            foreach (object[] r in CatalogQuery.Rows(conn,
                "SELECT co.conrelid::bigint, co.conname, pg_get_constraintdef(co.oid, true) FROM pg_constraint co " +
                "WHERE co.contype = 'c' AND co.conrelid <> 0 ORDER BY 1, 2"))
            {
                // conrelid <> 0 leaves out domain check constraints, which belong to no table. The
                // definition text starts with CHECK.
                TableModel t;
                if (!byOid.TryGetValue(CatalogQuery.Long(r[0]), out t)) continue;
                t.CheckConstraints.Add(new CheckConstraintModel { Name = CatalogQuery.Str(r[1]), Definition = CatalogQuery.Str(r[2]) });
            }
        }

        /// <summary>pg_constraint action letters to the generators' spelling ("SET_NULL").</summary>
        private static string ReferentialAction(string code)
        {
            // 'a' (no action) and any letter not listed map to NO_ACTION. The underscore spelling
            // matches the SQL Server referential action descriptions, which the SQL Server reader
            // passes through as they are.
            switch (code)
            {
                case "r": return "RESTRICT";
                case "c": return "CASCADE";
                case "n": return "SET_NULL";
                case "d": return "SET_DEFAULT";
                default: return "NO_ACTION";
            }
        }

        private static void ReadViews(NpgsqlConnection conn, SchemaModel model)
        {
            // Only plain views ('v') are read. quote_ident quotes names only where needed, so
            // mixed-case or reserved names survive in the CREATE text.
            foreach (object[] r in CatalogQuery.Rows(conn,
                "SELECT n.nspname, c.relname, 'CREATE VIEW ' || quote_ident(n.nspname) || '.' || quote_ident(c.relname) || ' AS' || " +
                "  chr(10) || pg_get_viewdef(c.oid, true) " +
                "FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace WHERE c.relkind = 'v' AND " + UserSchemas +
                " AND " + string.Format(NotFromExtension, "c.oid") + " ORDER BY 1, 2"))
            {
                var m = new ModuleModel { Kind = DbObjectKind.View, Schema = CatalogQuery.Str(r[0]), Name = CatalogQuery.Str(r[1]), Definition = CatalogQuery.Str(r[2]) };
                model.Views[CatalogQuery.Key(m.Schema, m.Name)] = m;
            }
        }

        /// <summary>
        /// pg_get_functiondef gives a complete CREATE OR REPLACE statement without the closing
        /// semicolon, which is added. Overloads share a key; the first by argument list is kept.
        /// </summary>
        private static void ReadRoutines(NpgsqlConnection conn, Dictionary<string, ModuleModel> target, DbObjectKind kind, string prokind)
        {
            // Overloads are ordered by their identity arguments, so the one kept is the same on
            // every run and on both sides of a comparison.
            foreach (object[] r in CatalogQuery.Rows(conn,
                "SELECT n.nspname, p.proname, pg_get_functiondef(p.oid) FROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace " +
                "WHERE p.prokind = @k AND " + UserSchemas + " AND " + string.Format(NotFromExtension, "p.oid") +
                " ORDER BY 1, 2, pg_get_function_identity_arguments(p.oid)", "@k", prokind))
            {
                string key = CatalogQuery.Key(CatalogQuery.Str(r[0]), CatalogQuery.Str(r[1]));
                // Later overloads with the same schema and name are dropped and take no part in
                // the comparison.
                if (target.ContainsKey(key)) continue;
                target[key] = new ModuleModel
                {
                    Kind = kind,
                    Schema = CatalogQuery.Str(r[0]),
                    Name = CatalogQuery.Str(r[1]),
                    Definition = CatalogQuery.Str(r[2]).TrimEnd() + ";"
                };
            }
        }

        private static void ReadTriggers(NpgsqlConnection conn, SchemaModel model, int version)
        {
            // tgisinternal excludes the triggers the server creates for constraints such as
            // foreign keys.
            foreach (object[] r in CatalogQuery.Rows(conn,
                "SELECT n.nspname, t.tgname, pg_get_triggerdef(t.oid, true) FROM pg_trigger t " +
                "JOIN pg_class c ON c.oid = t.tgrelid JOIN pg_namespace n ON n.oid = c.relnamespace " +
                "WHERE NOT t.tgisinternal AND " + UserSchemas + " ORDER BY 1, 2"))
            {
                // Example: 13.9 is 130009 and keeps CREATE TRIGGER, while 14.0 is 140000 and gets
                // OR REPLACE. "CREATE CONSTRAINT TRIGGER" fails the prefix test and is left
                // unchanged.
                string def = CatalogQuery.Str(r[2]);
                // From version 14 a changed trigger can be replaced in place.
                if (version >= 140000 && def.StartsWith("CREATE TRIGGER", StringComparison.Ordinal))
                    def = "CREATE OR REPLACE TRIGGER" + def.Substring("CREATE TRIGGER".Length);
                var m = new ModuleModel { Kind = DbObjectKind.Trigger, Schema = CatalogQuery.Str(r[0]), Name = CatalogQuery.Str(r[1]), Definition = def + ";" };
                model.Triggers[CatalogQuery.Key(m.Schema, m.Name)] = m;
            }
        }

        /// <summary>Sequences owned by a serial or identity column travel with their column.</summary>
        private static void ReadSequences(NpgsqlConnection conn, SchemaModel model)
        {
            // deptype 'a' marks a sequence owned by a column, 'i' one behind an identity, and 'e'
            // one made by an extension. All three are left out. pg_class is joined by name within
            // the namespace to reach the oid that pg_depend uses. Values are cast to text, the
            // same string form the SQL Server reader stores.
            foreach (object[] r in CatalogQuery.Rows(conn,
                "SELECT s.schemaname, s.sequencename, s.data_type::text, s.start_value::text, s.increment_by::text, " +
                "  s.min_value::text, s.max_value::text, s.cycle " +
                "FROM pg_sequences s JOIN pg_namespace n ON n.nspname = s.schemaname " +
                "JOIN pg_class c ON c.relname = s.sequencename AND c.relnamespace = n.oid " +
                "WHERE " + UserSchemas + " AND NOT EXISTS (SELECT 1 FROM pg_depend d WHERE d.objid = c.oid AND d.deptype IN ('a','i','e')) " +
                "ORDER BY 1, 2"))
            {
                var s = new SequenceModel
                {
                    Schema = CatalogQuery.Str(r[0]),
                    Name = CatalogQuery.Str(r[1]),
                    DataType = CatalogQuery.Str(r[2]),
                    StartValue = CatalogQuery.Str(r[3]),
                    Increment = CatalogQuery.Str(r[4]),
                    MinValue = CatalogQuery.Str(r[5]),
                    MaxValue = CatalogQuery.Str(r[6]),
                    IsCycling = CatalogQuery.Bool(r[7])
                };
                model.Sequences[CatalogQuery.Key(s.Schema, s.Name)] = s;
            }
        }
    }
}
