using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace SchemaComparison.Engine
{
    /// <summary>
    /// Reads a SQL Server database from its sys.* catalog views through System.Data.SqlClient
    /// and hands script generation to <see cref="SqlServerScriptGenerator"/>. Needs SQL Server
    /// 2012+ (sequences); the scripts it writes need 2016 SP1+.
    /// </summary>
    public class SqlServerSchemaProvider : ISchemaProvider
    {
        public DbPlatform Platform
        {
            get { return DbPlatform.SqlServer; }
        }

        public void TestConnection(ConnectionInfo connection)
        {
            using (Open(connection, connection.Database))
            {
            }
        }

        public List<string> ListDatabases(ConnectionInfo connection)
        {
            var list = new List<string>();
            // Connecting to master lets the list be read when no database is chosen. database_id 1
            // to 4 are the system databases, and state 0 is ONLINE, so offline or restoring
            // databases are left out.
            using (var conn = Open(connection, "master"))
            {
                foreach (object[] r in CatalogQuery.Rows(conn,
                    "SELECT name FROM sys.databases WHERE database_id > 4 AND state = 0 ORDER BY name"))
                    list.Add(CatalogQuery.Str(r[0]));
            }
            return list;
        }

        public SchemaModel ReadSchema(ConnectionInfo connection, ComparisonOptions options)
        {
            // Callers may pass null. A default ComparisonOptions is used instead.
            options = options ?? new ComparisonOptions();
            var model = new SchemaModel();
            model.DatabaseName = connection.Database;
            using (var conn = Open(connection, connection.Database))
            {
                if (options.IsKindIncluded(DbObjectKind.Table))
                    ReadTables(conn, model);
                // No kind check here, because ReadModules reads four kinds in one query and skips
                // excluded ones per row.
                ReadModules(conn, model, options);
                if (options.IsKindIncluded(DbObjectKind.Sequence))
                    ReadSequences(conn, model);
                if (options.IsKindIncluded(DbObjectKind.Synonym))
                {
                    foreach (object[] r in CatalogQuery.Rows(conn,
                        "SELECT SCHEMA_NAME(schema_id), name, base_object_name FROM sys.synonyms ORDER BY 1, 2"))
                    {
                        var s = new SynonymModel { Schema = CatalogQuery.Str(r[0]), Name = CatalogQuery.Str(r[1]), BaseObject = CatalogQuery.Str(r[2]) };
                        model.Synonyms[CatalogQuery.Key(s.Schema, s.Name)] = s;
                    }
                }
                if (options.IsKindIncluded(DbObjectKind.Principal))
                {
                    // A SQL user with authentication_type 0 has no login, so it is recorded as
                    // SQL_USER_WITHOUT_LOGIN rather than SQL_USER. principal_id > 4 and the name
                    // list drop the built-in principals, is_fixed_role drops the fixed roles, and
                    // names starting with ## are internal.
                    foreach (object[] r in CatalogQuery.Rows(conn,
                        "SELECT name, CASE WHEN type = 'S' AND authentication_type = 0 THEN 'SQL_USER_WITHOUT_LOGIN' ELSE type_desc END, default_schema_name " +
                        "FROM sys.database_principals WHERE type IN ('S','U','G','R') AND principal_id > 4 AND is_fixed_role = 0 " +
                        "AND name NOT IN ('public','dbo','guest','sys','INFORMATION_SCHEMA') AND name NOT LIKE '##%' ORDER BY name"))
                    {
                        var p = new PrincipalModel { Name = CatalogQuery.Str(r[0]), PrincipalType = CatalogQuery.Str(r[1]), DefaultSchema = CatalogQuery.Str(r[2]) };
                        // Principals have no schema, so the key is the lower-cased name. Names
                        // that differ only in case share one entry, and the later row wins.
                        model.Principals[p.Name.ToLowerInvariant()] = p;
                    }
                }
            }
            return model;
        }

        public string GenerateSyncScript(SchemaModel source, SchemaModel target, ComparisonResult result, ComparisonOptions options)
        {
            return new SqlServerScriptGenerator(options).Generate(source, target, result);
        }

        public List<ScriptUnit> GenerateScriptUnits(SchemaModel source, SchemaModel target, ComparisonResult result, ComparisonOptions options)
        {
            return new SqlServerScriptGenerator(options).GenerateUnits(source, target, result);
        }

        public string GetScriptHeader(SchemaModel source, SchemaModel target)
        {
            return new SqlServerScriptGenerator(null).BuildHeader(source, target);
        }

        /// <summary>
        /// Runs the batches between GO lines in one transaction; a failing batch rolls back all
        /// of them.
        /// </summary>
        public void ExecuteScript(ConnectionInfo target, string script)
        {
            using (var conn = Open(target, target.Database))
            using (var tx = conn.BeginTransaction())
            {
                // GO is a client-side separator that the server does not accept. Each batch
                // between GO lines is therefore sent on its own, all under one transaction.
                foreach (string batch in CatalogQuery.SplitOnSeparatorLines(script, "GO"))
                    CatalogQuery.Execute(conn, tx, batch);
                // Reached only if every batch succeeded. On an exception the transaction is
                // disposed uncommitted and rolled back.
                tx.Commit();
            }
        }

        // ------------------------------------------------------------ reading

        private static SqlConnection Open(ConnectionInfo ci, string database)
        {
            var b = new SqlConnectionStringBuilder();
            // "host,port" is the SqlClient form for an explicit TCP port. Without a port the host
            // string is used as given, so an instance name in it still applies.
            b.DataSource = ci.Port.HasValue ? ci.Host + "," + ci.Port.Value : ci.Host;
            // Without a database, the login's default database is used.
            if (!string.IsNullOrEmpty(database)) b.InitialCatalog = database;
            if (ci.IntegratedSecurity)
            {
                // With integrated security, the stored username and password are not sent.
                b.IntegratedSecurity = true;
            }
            else
            {
                b.UserID = ci.Username;
                b.Password = ci.Password;
            }
            if (ci.UseEncryption)
            {
                b.Encrypt = true;
                b.TrustServerCertificate = true;
            }
            b.ConnectTimeout = 15;
            b.ApplicationName = "SchemaComparison";
            var conn = new SqlConnection(b.ConnectionString);
            conn.Open();
            return conn;
        }

        /// <summary>
        /// nvarchar and nchar sizes are stored in bytes and halved to characters. Example:
        /// max_length 100 gives "nvarchar(50)", and -1 gives "max". User-defined types come out as
        /// [schema].[name]. Other built-in types come out as the bare name.
        /// </summary>
        private const string TypeText =
            "CASE WHEN tp.is_user_defined = 1 THEN QUOTENAME(SCHEMA_NAME(tp.schema_id)) + '.' + QUOTENAME(tp.name) " +
            "  WHEN tp.name IN ('varchar','char','varbinary','binary') THEN tp.name + '(' + CASE WHEN c.max_length = -1 THEN 'max' ELSE CAST(c.max_length AS varchar(10)) END + ')' " +
            "  WHEN tp.name IN ('nvarchar','nchar') THEN tp.name + '(' + CASE WHEN c.max_length = -1 THEN 'max' ELSE CAST(c.max_length / 2 AS varchar(10)) END + ')' " +
            "  WHEN tp.name IN ('decimal','numeric') THEN tp.name + '(' + CAST(c.precision AS varchar(10)) + ',' + CAST(c.scale AS varchar(10)) + ')' " +
            "  WHEN tp.name IN ('datetime2','time','datetimeoffset') THEN tp.name + '(' + CAST(c.scale AS varchar(10)) + ')' " +
            "  ELSE tp.name END";

        private static void ReadTables(SqlConnection conn, SchemaModel model)
        {
            var byId = new Dictionary<long, TableModel>();
            // index_id 0 is the heap and 1 the clustered index. Whichever exists holds the rows,
            // so its data space is the table's filegroup.
            foreach (object[] r in CatalogQuery.Rows(conn,
                "SELECT t.object_id, SCHEMA_NAME(t.schema_id), t.name, ds.name FROM sys.tables t " +
                "LEFT JOIN sys.indexes i ON i.object_id = t.object_id AND i.index_id IN (0, 1) " +
                "LEFT JOIN sys.data_spaces ds ON ds.data_space_id = i.data_space_id " +
                "WHERE t.is_ms_shipped = 0 ORDER BY 2, 3"))
            {
                var t = new TableModel { Schema = CatalogQuery.Str(r[1]), Name = CatalogQuery.Str(r[2]), FileGroup = FileGroup(r[3]) };
                byId[CatalogQuery.Long(r[0])] = t;
                model.Tables[CatalogQuery.Key(t.Schema, t.Name)] = t;
            }
            if (byId.Count == 0) return;

            // Seed and increment are sql_variant and are cast to bigint. They are null for
            // non-identity columns. The computed text is null for ordinary columns, because null
            // plus ' PERSISTED' stays null. A default's name is kept only when it was given
            // explicitly, since system-generated names differ between databases.
            foreach (object[] r in CatalogQuery.Rows(conn,
                "SELECT c.object_id, c.name, c.column_id, " + TypeText + ", c.is_nullable, c.is_identity, " +
                "  CAST(ic.seed_value AS bigint), CAST(ic.increment_value AS bigint), c.is_computed, " +
                "  cc.definition + CASE WHEN cc.is_persisted = 1 THEN ' PERSISTED' ELSE '' END, " +
                "  dc.definition, CASE WHEN dc.is_system_named = 0 THEN dc.name END, c.collation_name " +
                "FROM sys.columns c JOIN sys.tables t ON t.object_id = c.object_id JOIN sys.types tp ON tp.user_type_id = c.user_type_id " +
                "LEFT JOIN sys.identity_columns ic ON ic.object_id = c.object_id AND ic.column_id = c.column_id " +
                "LEFT JOIN sys.computed_columns cc ON cc.object_id = c.object_id AND cc.column_id = c.column_id " +
                "LEFT JOIN sys.default_constraints dc ON dc.parent_object_id = c.object_id AND dc.parent_column_id = c.column_id " +
                "WHERE t.is_ms_shipped = 0 ORDER BY c.object_id, c.column_id"))
            {
                TableModel t;
                if (!byId.TryGetValue(CatalogQuery.Long(r[0]), out t)) continue;
                t.Columns.Add(new ColumnModel
                {
                    Name = CatalogQuery.Str(r[1]),
                    OrdinalPosition = CatalogQuery.Int(r[2]),
                    DataType = CatalogQuery.Str(r[3]),
                    IsNullable = CatalogQuery.Bool(r[4]),
                    IsIdentity = CatalogQuery.Bool(r[5]),
                    IdentitySeed = CatalogQuery.Long(r[6]),
                    IdentityIncrement = CatalogQuery.Long(r[7]),
                    IsComputed = CatalogQuery.Bool(r[8]),
                    ComputedDefinition = CatalogQuery.Str(r[9]),
                    DefaultDefinition = CatalogQuery.Str(r[10]),
                    DefaultConstraintName = CatalogQuery.Str(r[11]),
                    Collation = CatalogQuery.Str(r[12])
                });
            }

            // Row store indexes only (clustered and nonclustered); XML, spatial and columnstore
            // indexes are left out.
            var indexes = new Dictionary<string, IndexModel>();
            // Types 1 and 2 are clustered and nonclustered indexes, so heaps and hypothetical
            // indexes are left out. no_recompute comes from sys.stats, joined on stats_id =
            // index_id. A fill_factor of 0 means the server default.
            foreach (object[] r in CatalogQuery.Rows(conn,
                "SELECT i.object_id, i.index_id, i.name, i.is_primary_key, i.is_unique, i.type, i.filter_definition, i.is_padded, " +
                "  st.no_recompute, i.ignore_dup_key, i.allow_row_locks, i.allow_page_locks, i.fill_factor, ds.name, i.is_disabled " +
                "FROM sys.indexes i JOIN sys.tables t ON t.object_id = i.object_id " +
                "LEFT JOIN sys.stats st ON st.object_id = i.object_id AND st.stats_id = i.index_id " +
                "LEFT JOIN sys.data_spaces ds ON ds.data_space_id = i.data_space_id " +
                "WHERE i.type IN (1, 2) AND i.is_hypothetical = 0 AND t.is_ms_shipped = 0 ORDER BY i.object_id, i.name"))
            {
                TableModel t;
                if (!byId.TryGetValue(CatalogQuery.Long(r[0]), out t)) continue;
                var ix = new IndexModel
                {
                    Name = CatalogQuery.Str(r[2]),
                    IsPrimaryKey = CatalogQuery.Bool(r[3]),
                    IsUnique = CatalogQuery.Bool(r[4]),
                    IsClustered = CatalogQuery.Int(r[5]) == 1,
                    FilterDefinition = CatalogQuery.Str(r[6]),
                    PadIndex = CatalogQuery.Bool(r[7]),
                    StatisticsNoRecompute = CatalogQuery.Bool(r[8]),
                    IgnoreDupKey = CatalogQuery.Bool(r[9]),
                    AllowRowLocks = CatalogQuery.Bool(r[10]),
                    AllowPageLocks = CatalogQuery.Bool(r[11]),
                    FillFactor = CatalogQuery.Int(r[12]),
                    FileGroup = FileGroup(r[13]),
                    IsDisabled = CatalogQuery.Bool(r[14])
                };
                // index_id is unique only within a table, so the key joins object_id and index_id,
                // e.g. "245575913:2". The column loop below must build the same key.
                indexes[CatalogQuery.Str(r[0]) + ":" + CatalogQuery.Str(r[1])] = ix;
                t.Indexes.Add(ix);
            }
            foreach (object[] r in CatalogQuery.Rows(conn,
                "SELECT ic.object_id, ic.index_id, c.name, ic.is_descending_key, ic.is_included_column FROM sys.index_columns ic " +
                "JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id " +
                "ORDER BY ic.object_id, ic.index_id, ic.is_included_column, ic.key_ordinal, ic.index_column_id"))
            {
                // Key columns come before included ones and are ordered by key_ordinal. Included
                // columns have key_ordinal 0 and fall back to index_column_id. Rows for indexes
                // not read above find no entry.
                IndexModel ix;
                if (!indexes.TryGetValue(CatalogQuery.Str(r[0]) + ":" + CatalogQuery.Str(r[1]), out ix)) continue;
                string col = CatalogQuery.Str(r[2]);
                if (CatalogQuery.Bool(r[4]))
                    ix.IncludedColumns.Add(col);
                else
                    ix.KeyColumns.Add(CatalogQuery.Bool(r[3]) ? col + " DESC" : col);
            }

            var fks = new Dictionary<string, ForeignKeyModel>();
            foreach (object[] r in CatalogQuery.Rows(conn,
                "SELECT fk.parent_object_id, fk.name, SCHEMA_NAME(rt.schema_id), rt.name, pc.name, rc.name, " +
                "  fk.delete_referential_action_desc, fk.update_referential_action_desc " +
                "FROM sys.foreign_keys fk JOIN sys.foreign_key_columns fkc ON fkc.constraint_object_id = fk.object_id " +
                "JOIN sys.tables rt ON rt.object_id = fk.referenced_object_id " +
                "JOIN sys.columns pc ON pc.object_id = fkc.parent_object_id AND pc.column_id = fkc.parent_column_id " +
                "JOIN sys.columns rc ON rc.object_id = fkc.referenced_object_id AND rc.column_id = fkc.referenced_column_id " +
                "ORDER BY fk.parent_object_id, fk.name, fkc.constraint_column_id"))
            {
                // There is one row per column pair, ordered by constraint_column_id so that the
                // two column lists stay aligned. The first row of a constraint creates the model,
                // and later rows only append columns.
                TableModel t;
                if (!byId.TryGetValue(CatalogQuery.Long(r[0]), out t)) continue;
                string key = CatalogQuery.Str(r[0]) + ":" + CatalogQuery.Str(r[1]);
                ForeignKeyModel fk;
                if (!fks.TryGetValue(key, out fk))
                {
                    fk = new ForeignKeyModel
                    {
                        Name = CatalogQuery.Str(r[1]),
                        ReferencedSchema = CatalogQuery.Str(r[2]),
                        ReferencedTable = CatalogQuery.Str(r[3]),
                        OnDelete = CatalogQuery.Str(r[6]),
                        OnUpdate = CatalogQuery.Str(r[7])
                    };
                    fks[key] = fk;
                    t.ForeignKeys.Add(fk);
                }
                fk.Columns.Add(CatalogQuery.Str(r[4]));
                fk.ReferencedColumns.Add(CatalogQuery.Str(r[5]));
            }

            foreach (object[] r in CatalogQuery.Rows(conn,
                "SELECT parent_object_id, name, definition FROM sys.check_constraints ORDER BY parent_object_id, name"))
            {
                TableModel t;
                if (!byId.TryGetValue(CatalogQuery.Long(r[0]), out t)) continue;
                t.CheckConstraints.Add(new CheckConstraintModel { Name = CatalogQuery.Str(r[1]), Definition = CatalogQuery.Str(r[2]) });
            }
        }

        /// <summary>The default filegroup is left unnamed, so scripts stay portable.</summary>
        private static string FileGroup(object name)
        {
            string s = CatalogQuery.Str(name);
            // The comparison ignores case, and an empty name also counts as the default.
            return string.IsNullOrEmpty(s) || s.Equals("PRIMARY", StringComparison.OrdinalIgnoreCase) ? null : s;
        }

        /// <summary>Views, procedures, functions and DML triggers with readable T-SQL definitions.</summary>
        private static void ReadModules(SqlConnection conn, SchemaModel model, ComparisonOptions options)
        {
            foreach (object[] r in CatalogQuery.Rows(conn,
                "SELECT SCHEMA_NAME(o.schema_id), o.name, RTRIM(o.type), m.definition FROM sys.sql_modules m " +
                "JOIN sys.objects o ON o.object_id = m.object_id " +
                "WHERE o.is_ms_shipped = 0 AND o.type IN ('V','P','FN','IF','TF','TR') AND m.definition IS NOT NULL ORDER BY 1, 2"))
            {
                // sys.objects.type is char(2), so one-letter types carry a trailing space, which
                // RTRIM removes. FN, IF and TF all land in Functions. Modules created WITH
                // ENCRYPTION have a null definition and are not read.
                string type = CatalogQuery.Str(r[2]);
                DbObjectKind kind;
                Dictionary<string, ModuleModel> target;
                if (type == "V") { kind = DbObjectKind.View; target = model.Views; }
                else if (type == "P") { kind = DbObjectKind.StoredProcedure; target = model.Procedures; }
                else if (type == "TR") { kind = DbObjectKind.Trigger; target = model.Triggers; }
                else { kind = DbObjectKind.Function; target = model.Functions; }
                if (!options.IsKindIncluded(kind)) continue;
                var m = new ModuleModel { Kind = kind, Schema = CatalogQuery.Str(r[0]), Name = CatalogQuery.Str(r[1]), Definition = CatalogQuery.Str(r[3]) };
                target[CatalogQuery.Key(m.Schema, m.Name)] = m;
            }
        }

        private static void ReadSequences(SqlConnection conn, SchemaModel model)
        {
            // These values are sql_variant of the sequence's own type, up to decimal(38). They are
            // cast to text so that no .NET numeric type has to hold them.
            foreach (object[] r in CatalogQuery.Rows(conn,
                "SELECT SCHEMA_NAME(s.schema_id), s.name, TYPE_NAME(s.user_type_id), CAST(s.start_value AS nvarchar(40)), " +
                "  CAST(s.increment AS nvarchar(40)), CAST(s.minimum_value AS nvarchar(40)), CAST(s.maximum_value AS nvarchar(40)), s.is_cycling " +
                "FROM sys.sequences s ORDER BY 1, 2"))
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
