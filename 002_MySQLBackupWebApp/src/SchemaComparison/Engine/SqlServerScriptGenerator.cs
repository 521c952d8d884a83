using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace SchemaComparison.Engine
{
    /// <summary>
    /// Renders SQL Server object DDL (rendering mode) and a T-SQL script that makes the target
    /// match the source (generation mode). Units are separated by GO; modules use CREATE OR ALTER
    /// and drops use DROP ... IF EXISTS, so the script needs SQL Server 2016 SP1 or later.
    /// </summary>
    public class SqlServerScriptGenerator : IObjectSqlRenderer
    {
        private readonly ComparisonOptions _options;
        private int _lookups;

        public SqlServerScriptGenerator(ComparisonOptions options)
        {
            // Null options fall back to defaults, so _options is never null.
            _options = options ?? new ComparisonOptions();
        }

        public string Render(DbObjectKind kind, SchemaModel model, string qualifiedName)
        {
            // Model dictionaries are keyed by lower-case qualified name. A null name becomes ""
            // and yields no match.
            string key = (qualifiedName ?? "").ToLowerInvariant();
            switch (kind)
            {
                case DbObjectKind.Table:
                    // The leading "-- Create table" line is stripped so that only the DDL is
                    // rendered.
                    return model.Tables.ContainsKey(key) ? ObjectTextRenderer.StripLeadingComments(BuildCreateTable(model.Tables[key])) : "";
                case DbObjectKind.View: return ObjectTextRenderer.ModuleDefinition(model.Views, key);
                case DbObjectKind.StoredProcedure: return ObjectTextRenderer.ModuleDefinition(model.Procedures, key);
                case DbObjectKind.Function: return ObjectTextRenderer.ModuleDefinition(model.Functions, key);
                case DbObjectKind.Trigger: return ObjectTextRenderer.ModuleDefinition(model.Triggers, key);
                case DbObjectKind.Sequence:
                    return model.Sequences.ContainsKey(key) ? ObjectTextRenderer.StripLeadingComments(BuildCreateSequence(model.Sequences[key])) : "";
                case DbObjectKind.Synonym:
                    return model.Synonyms.ContainsKey(key) ? BuildCreateSynonym(model.Synonyms[key]) : "";
                case DbObjectKind.Principal:
                    return model.Principals.ContainsKey(key) ? ObjectTextRenderer.StripLeadingComments(BuildCreatePrincipal(model.Principals[key])) : "";
                default: return "";
            }
        }

        /// <summary>
        /// Header plus every unit, each followed by GO. Target-only drops are left out unless
        /// IncludeDropsForTargetOnlyObjects is set.
        /// </summary>
        public string Generate(SchemaModel source, SchemaModel target, ComparisonResult result)
        {
            var sb = new StringBuilder();
            sb.Append(BuildHeader(source, target));
            bool any = false;
            foreach (ScriptUnit u in GenerateUnits(source, target, result))
            {
                // GenerateUnits still returns target-only drops; only this script leaves them out.
                if (u.Status == DiffStatus.OnlyInTarget && !_options.IncludeDropsForTargetOnlyObjects)
                    continue;
                // Trailing whitespace is removed so that GO always starts its own line.
                sb.AppendLine(u.Sql.TrimEnd());
                sb.AppendLine("GO");
                sb.AppendLine();
                any = true;
            }
            // With no units the script would do nothing, so it prints a message instead.
            if (!any) sb.AppendLine("PRINT 'No schema changes required.';");
            return sb.ToString();
        }

        public string BuildHeader(SchemaModel source, SchemaModel target)
        {
            var sb = new StringBuilder();
            sb.AppendLine("-- ============================================================");
            sb.AppendLine("-- Schema synchronisation script (SQL Server)");
            sb.AppendLine("-- Direction : make target match source");
            // Line breaks are replaced so that a database name cannot end the comment line.
            sb.AppendLine("-- Source    : " + Safe(source.DatabaseName));
            sb.AppendLine("-- Target    : " + Safe(target.DatabaseName));
            sb.AppendLine("-- Generated : " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC");
            sb.AppendLine("-- Review every statement before running it against a live database.");
            sb.AppendLine("-- ============================================================");
            sb.AppendLine();
            // USE is written only when the target name is known. Otherwise the script runs in
            // whatever database is current.
            if (!string.IsNullOrEmpty(target.DatabaseName))
            {
                sb.AppendLine("USE " + Bracket(target.DatabaseName) + ";");
                sb.AppendLine("GO");
            }
            // Views, functions, procedures and triggers keep the ANSI_NULLS and QUOTED_IDENTIFIER
            // settings that were in force when they were created. Both are set before any unit
            // runs.
            sb.AppendLine("SET ANSI_NULLS ON;");
            sb.AppendLine("SET QUOTED_IDENTIFIER ON;");
            sb.AppendLine("GO");
            sb.AppendLine();
            return sb.ToString();
        }

        /// <summary>
        /// Drops first (dependents before what they use), then principals, tables, sequences,
        /// synonyms, views, functions, procedures and triggers. Excluded objects get no unit.
        /// </summary>
        public List<ScriptUnit> GenerateUnits(SchemaModel source, SchemaModel target, ComparisonResult result)
        {
            var units = new List<ScriptUnit>();
            AddDropUnits(source, target, units);

            foreach (var kv in source.Principals)
            {
                PrincipalModel p = kv.Value;
                // Principals have no schema, so only the qualified name is checked against
                // exclusions.
                if (_options.IsExcluded(null, p.QualifiedName)) continue;
                if (!target.Principals.ContainsKey(kv.Key))
                    units.Add(new ScriptUnit(DbObjectKind.Principal, p.QualifiedName, DiffStatus.OnlyInSource, BuildCreatePrincipal(p)));
                else if (!StringEq(p.DefaultSchema, target.Principals[kv.Key].DefaultSchema) && IsUser(p) && !string.IsNullOrEmpty(p.DefaultSchema))
                    units.Add(new ScriptUnit(DbObjectKind.Principal, p.QualifiedName, DiffStatus.Different,
                        "ALTER USER " + Bracket(p.Name) + " WITH DEFAULT_SCHEMA = " + Bracket(p.DefaultSchema) + ";"));
            }

            foreach (var kv in source.Tables)
            {
                TableModel t = kv.Value;
                if (_options.IsExcluded(t.Schema, t.QualifiedName)) continue;
                if (!target.Tables.ContainsKey(kv.Key))
                {
                    units.Add(new ScriptUnit(DbObjectKind.Table, t.QualifiedName, DiffStatus.OnlyInSource, BuildCreateTable(t)));
                    continue;
                }
                string alter = BuildAlterTable(t, target.Tables[kv.Key]);
                if (alter.Trim().Length > 0)
                    units.Add(new ScriptUnit(DbObjectKind.Table, t.QualifiedName, DiffStatus.Different, alter));
            }

            // Existing sequences are never compared or altered; only missing ones are created.
            foreach (var kv in source.Sequences)
            {
                SequenceModel s = kv.Value;
                if (_options.IsExcluded(s.Schema, s.QualifiedName)) continue;
                if (!target.Sequences.ContainsKey(kv.Key))
                    units.Add(new ScriptUnit(DbObjectKind.Sequence, s.QualifiedName, DiffStatus.OnlyInSource, BuildCreateSequence(s)));
            }

            foreach (var kv in source.Synonyms)
            {
                SynonymModel s = kv.Value;
                if (_options.IsExcluded(s.Schema, s.QualifiedName)) continue;
                bool exists = target.Synonyms.ContainsKey(kv.Key);
                // An unchanged base object, compared without case, yields no unit.
                if (exists && StringEq(target.Synonyms[kv.Key].BaseObject, s.BaseObject)) continue;
                // A synonym cannot be altered, so a changed one is dropped and created again.
                string sql = (exists ? "DROP SYNONYM IF EXISTS " + QName(s.Schema, s.Name) + ";\r\n" : "") + BuildCreateSynonym(s);
                units.Add(new ScriptUnit(DbObjectKind.Synonym, s.QualifiedName, exists ? DiffStatus.Different : DiffStatus.OnlyInSource, sql));
            }

            // Modules come after tables, sequences and synonyms, so the objects they use exist
            // first.
            AddModuleUnits(source.Views, target.Views, units);
            AddModuleUnits(source.Functions, target.Functions, units);
            AddModuleUnits(source.Procedures, target.Procedures, units);
            AddModuleUnits(source.Triggers, target.Triggers, units);
            return units;
        }

        // ------------------------------------------------------------- tables

        private string BuildCreateTable(TableModel t)
        {
            var sb = new StringBuilder();
            sb.AppendLine("-- Create table " + t.QualifiedName);
            sb.Append(EnsureSchema(t.Schema));
            sb.AppendLine("CREATE TABLE " + QName(t.Schema, t.Name) + " (");
            var lines = new List<string>();
            foreach (ColumnModel c in SortColumns(t.Columns))
                lines.Add("  " + BuildColumnDefinition(t, c));
            IndexModel pk = FindPrimaryKey(t);
            if (pk != null)
                lines.Add("  " + BuildPrimaryKeyClause(t, pk));
            // Joining the lines leaves no trailing comma after the last column or the key.
            sb.AppendLine(string.Join(",\r\n", lines.ToArray()));
            sb.AppendLine(")" + (string.IsNullOrEmpty(t.FileGroup) ? "" : " ON " + Bracket(t.FileGroup)) + ";");
            // The primary key is written inline above; other indexes, foreign keys and checks
            // follow the CREATE TABLE in the same unit.
            foreach (IndexModel ix in t.Indexes)
                if (!ix.IsPrimaryKey) sb.AppendLine(BuildCreateIndex(t, ix));
            foreach (ForeignKeyModel fk in t.ForeignKeys)
                sb.AppendLine("ALTER TABLE " + QName(t.Schema, t.Name) + " ADD " + BuildForeignKeyClause(fk) + ";");
            foreach (CheckConstraintModel ck in t.CheckConstraints)
                sb.AppendLine(BuildAddCheck(t, ck));
            return sb.ToString();
        }

        /// <summary>s is the source table, t the target; returns "" when nothing differs.</summary>
        private string BuildAlterTable(TableModel s, TableModel t)
        {
            var stmts = new List<string>();
            string tbl = QName(s.Schema, s.Name);
            Dictionary<string, ColumnModel> sCols = ColumnsByName(s);
            Dictionary<string, ColumnModel> tCols = ColumnsByName(t);
            IndexModel sPk = FindPrimaryKey(s);
            IndexModel tPk = FindPrimaryKey(t);
            // True only when both tables have a primary key and the keys differ. A key added or
            // removed on one side is handled separately by the two conditions below.
            bool pkChanged = sPk != null && tPk != null && IndexSignature(sPk) != IndexSignature(tPk);

            // Constraints and indexes that go away or change are dropped before column changes,
            // because SQL Server refuses to alter or drop a column they still use.
            var sFk = ByName(s.ForeignKeys, f => f.Name);
            var tFk = ByName(t.ForeignKeys, f => f.Name);
            // A foreign key whose name is missing from the source, or whose signature differs, is
            // dropped. Changed ones are re-added at the end.
            foreach (var kv in tFk)
                if (!sFk.ContainsKey(kv.Key) || FkSignature(sFk[kv.Key]) != FkSignature(kv.Value))
                    stmts.Add("ALTER TABLE " + tbl + " DROP CONSTRAINT " + Bracket(kv.Value.Name) + ";");
            var sCk = ByName(s.CheckConstraints, c => c.Name);
            var tCk = ByName(t.CheckConstraints, c => c.Name);
            foreach (var kv in tCk)
                if (!sCk.ContainsKey(kv.Key) || Normalize(sCk[kv.Key].Definition) != Normalize(kv.Value.Definition))
                    stmts.Add("ALTER TABLE " + tbl + " DROP CONSTRAINT " + Bracket(kv.Value.Name) + ";");
            var sIx = ByName(s.Indexes, i => i.Name);
            var tIx = ByName(t.Indexes, i => i.Name);
            foreach (var kv in tIx)
            {
                // The primary key is dropped and added by the separate steps above and below.
                if (kv.Value.IsPrimaryKey) continue;
                if (!sIx.ContainsKey(kv.Key) || IndexSignature(sIx[kv.Key]) != IndexSignature(kv.Value))
                    stmts.Add("DROP INDEX " + Bracket(kv.Value.Name) + " ON " + tbl + ";");
            }
            // The old key is dropped before any column changes and re-added after them (see the
            // ADD below). The key's columns can then be altered while no constraint holds them.
            if ((tPk != null && sPk == null) || pkChanged)
                stmts.Add("ALTER TABLE " + tbl + " DROP CONSTRAINT " + Bracket(tPk.Name) + ";");

            // Columns go in ordinal order, so added columns keep the source order at the end of
            // the table.
            foreach (ColumnModel c in SortColumns(s.Columns))
            {
                string key = c.Name.ToLowerInvariant();
                if (!tCols.ContainsKey(key))
                {
                    stmts.Add("ALTER TABLE " + tbl + " ADD " + BuildColumnDefinition(s, c) + ";");
                    continue;
                }
                ColumnModel tc = tCols[key];
                // A changed default is dropped before the column is altered and re-added after it.
                // An existing default constraint would block the ALTER COLUMN.
                bool defaultChanged = !StringEq(c.DefaultDefinition, tc.DefaultDefinition);
                if (defaultChanged && !string.IsNullOrEmpty(tc.DefaultDefinition))
                    stmts.Add(DropDefault(tbl, tc));
                // IDENTITY differences produce only a comment line, never a statement.
                if (c.IsIdentity != tc.IsIdentity)
                    stmts.Add("-- Column " + Bracket(c.Name) + ": the IDENTITY property cannot be altered; rebuild the table to change it.");
                // Computed columns skip the type, nullability and collation checks below. Any
                // change to them means dropping the column and adding it again.
                if (c.IsComputed || tc.IsComputed)
                {
                    // A computed column is changed by dropping and adding it again.
                    if (!StringEq(c.ComputedDefinition, tc.ComputedDefinition) || c.IsComputed != tc.IsComputed)
                    {
                        stmts.Add("ALTER TABLE " + tbl + " DROP COLUMN " + Bracket(tc.Name) + ";");
                        stmts.Add("ALTER TABLE " + tbl + " ADD " + BuildColumnDefinition(s, c) + ";");
                    }
                    continue;
                }
                bool collationChanged = !_options.IgnoreColumnCollation && !StringEq(c.Collation, tc.Collation);
                if (!StringEq(c.DataType, tc.DataType) || c.IsNullable != tc.IsNullable || collationChanged)
                    stmts.Add("ALTER TABLE " + tbl + " ALTER COLUMN " + Bracket(c.Name) + " " + c.DataType
                        + (collationChanged && !string.IsNullOrEmpty(c.Collation) ? " COLLATE " + c.Collation : "")
                        + (c.IsNullable ? " NULL" : " NOT NULL") + ";");
                if (defaultChanged && !string.IsNullOrEmpty(c.DefaultDefinition))
                    stmts.Add("ALTER TABLE " + tbl + " ADD " + DefaultConstraint(s, c) + " FOR " + Bracket(c.Name) + ";");
            }
            // A target-only column loses its default first, because SQL Server will not drop a
            // column that a default constraint still uses.
            foreach (ColumnModel tc in t.Columns)
            {
                if (sCols.ContainsKey(tc.Name.ToLowerInvariant())) continue;
                if (!string.IsNullOrEmpty(tc.DefaultDefinition)) stmts.Add(DropDefault(tbl, tc));
                stmts.Add("ALTER TABLE " + tbl + " DROP COLUMN " + Bracket(tc.Name) + ";");
            }

            if ((sPk != null && tPk == null) || pkChanged)
                stmts.Add("ALTER TABLE " + tbl + " ADD " + BuildPrimaryKeyClause(s, sPk) + ";");
            // Indexes are created after the column changes, so columns added above already exist.
            foreach (var kv in sIx)
            {
                if (kv.Value.IsPrimaryKey) continue;
                if (!tIx.ContainsKey(kv.Key) || IndexSignature(kv.Value) != IndexSignature(tIx[kv.Key]))
                    stmts.Add(BuildCreateIndex(s, kv.Value));
            }
            foreach (var kv in sFk)
                if (!tFk.ContainsKey(kv.Key) || FkSignature(kv.Value) != FkSignature(tFk[kv.Key]))
                    stmts.Add("ALTER TABLE " + tbl + " ADD " + BuildForeignKeyClause(kv.Value) + ";");
            foreach (var kv in sCk)
                if (!tCk.ContainsKey(kv.Key) || Normalize(kv.Value.Definition) != Normalize(tCk[kv.Key].Definition))
                    stmts.Add(BuildAddCheck(s, kv.Value));

            // An empty result tells GenerateUnits to add no unit for this table.
            if (stmts.Count == 0) return "";
            var sb = new StringBuilder();
            sb.AppendLine("-- Alter table " + s.QualifiedName);
            foreach (string st in stmts) sb.AppendLine(st);
            return sb.ToString();
        }

        private string BuildColumnDefinition(TableModel t, ColumnModel c)
        {
            var sb = new StringBuilder();
            sb.Append(Bracket(c.Name)).Append(" ");
            // A computed column with an empty definition falls through and is written as an
            // ordinary column.
            if (c.IsComputed && !string.IsNullOrEmpty(c.ComputedDefinition))
            {
                sb.Append("AS ").Append(c.ComputedDefinition);
                return sb.ToString();
            }
            sb.Append(c.DataType);
            if (!string.IsNullOrEmpty(c.Collation))
                sb.Append(" COLLATE ").Append(c.Collation);
            if (c.IsIdentity)
                sb.Append(" IDENTITY(").Append(c.IdentitySeed).Append(",").Append(c.IdentityIncrement == 0 ? 1 : c.IdentityIncrement).Append(")");
            sb.Append(c.IsNullable ? " NULL" : " NOT NULL");
            if (!string.IsNullOrEmpty(c.DefaultDefinition))
                sb.Append(" ").Append(DefaultConstraint(t, c));
            return sb.ToString();
        }

        private string DefaultConstraint(TableModel t, ColumnModel c)
        {
            return "CONSTRAINT " + Bracket(DefaultName(t, c)) + " DEFAULT " + c.DefaultDefinition;
        }

        /// <summary>The stored constraint name when there is one, else DF_table_column.</summary>
        private static string DefaultName(TableModel t, ColumnModel c)
        {
            if (!string.IsNullOrEmpty(c.DefaultConstraintName)) return c.DefaultConstraintName;
            // E.g. table Orders, column Status gives DF_Orders_Status.
            return "DF_" + t.Name + "_" + c.Name;
        }

        /// <summary>
        /// Drops the default of a target column by its stored name, or looks the name up on the
        /// server when the model has none (each lookup gets its own variable, as several can
        /// share one batch).
        /// </summary>
        private string DropDefault(string tbl, ColumnModel c)
        {
            if (!string.IsNullOrEmpty(c.DefaultConstraintName))
                return "ALTER TABLE " + tbl + " DROP CONSTRAINT " + Bracket(c.DefaultConstraintName) + ";";
            // The counter is never reset, so every lookup variable in one script gets a distinct
            // name (@df1, @df2, ...). Several DECLAREs can land in one batch, and a repeated name
            // there would fail.
            string v = "@df" + (++_lookups);
            // The default's name is only known on the server at run time, so the DROP is built as
            // dynamic SQL. When no default is found, the IF skips it. Quotes in the table and
            // column names are doubled because they sit inside N'' literals.
            return "DECLARE " + v + " sysname = (SELECT d.name FROM sys.default_constraints d JOIN sys.columns c ON c.object_id = d.parent_object_id " +
                   "AND c.column_id = d.parent_column_id WHERE d.parent_object_id = OBJECT_ID(N'" + tbl.Replace("'", "''") +
                   "') AND c.name = N'" + c.Name.Replace("'", "''") + "'); " +
                   "IF " + v + " IS NOT NULL EXEC(N'ALTER TABLE " + tbl.Replace("'", "''") + " DROP CONSTRAINT [' + " + v + " + N']');";
        }

        private string BuildPrimaryKeyClause(TableModel t, IndexModel pk)
        {
            // With no stored name, table Orders gets PK_Orders.
            string name = string.IsNullOrEmpty(pk.Name) ? "PK_" + t.Name : pk.Name;
            return "CONSTRAINT " + Bracket(name) + " PRIMARY KEY " + (pk.IsClustered ? "CLUSTERED" : "NONCLUSTERED")
                + " (" + JoinKeyColumns(pk.KeyColumns) + ")" + IndexWith(pk) + IndexOn(pk);
        }

        private string BuildCreateIndex(TableModel t, IndexModel ix)
        {
            var sb = new StringBuilder();
            sb.Append("CREATE ").Append(ix.IsUnique ? "UNIQUE " : "").Append(ix.IsClustered ? "CLUSTERED " : "NONCLUSTERED ");
            sb.Append("INDEX ").Append(Bracket(ix.Name)).Append(" ON ").Append(QName(t.Schema, t.Name));
            sb.Append(" (").Append(JoinKeyColumns(ix.KeyColumns)).Append(")");
            if (ix.IncludedColumns.Count > 0)
                sb.Append(" INCLUDE (").Append(JoinPlainColumns(ix.IncludedColumns)).Append(")");
            if (!string.IsNullOrEmpty(ix.FilterDefinition))
                sb.Append(" WHERE ").Append(ix.FilterDefinition);
            sb.Append(IndexWith(ix)).Append(IndexOn(ix)).Append(";");
            // A disabled index is created and then disabled, so the target ends in the same state.
            if (ix.IsDisabled)
                sb.Append("\r\nALTER INDEX ").Append(Bracket(ix.Name)).Append(" ON ").Append(QName(t.Schema, t.Name)).Append(" DISABLE;");
            return sb.ToString();
        }

        /// <summary>Only options that differ from the server defaults are written.</summary>
        private static string IndexWith(IndexModel ix)
        {
            var opts = new List<string>();
            if (ix.PadIndex) opts.Add("PAD_INDEX = ON");
            if (ix.StatisticsNoRecompute) opts.Add("STATISTICS_NORECOMPUTE = ON");
            if (ix.IgnoreDupKey) opts.Add("IGNORE_DUP_KEY = ON");
            if (!ix.AllowRowLocks) opts.Add("ALLOW_ROW_LOCKS = OFF");
            if (!ix.AllowPageLocks) opts.Add("ALLOW_PAGE_LOCKS = OFF");
            // A fill factor of 0 or 100 means full pages, the server default, so only 1 to 99 is
            // written.
            if (ix.FillFactor > 0 && ix.FillFactor < 100) opts.Add("FILLFACTOR = " + ix.FillFactor);
            return opts.Count == 0 ? "" : " WITH (" + string.Join(", ", opts.ToArray()) + ")";
        }

        private static string IndexOn(IndexModel ix)
        {
            return string.IsNullOrEmpty(ix.FileGroup) ? "" : " ON " + Bracket(ix.FileGroup);
        }

        private string BuildForeignKeyClause(ForeignKeyModel fk)
        {
            var sb = new StringBuilder();
            sb.Append("CONSTRAINT ").Append(Bracket(fk.Name)).Append(" FOREIGN KEY (").Append(JoinPlainColumns(fk.Columns)).Append(")");
            sb.Append(" REFERENCES ").Append(QName(fk.ReferencedSchema, fk.ReferencedTable)).Append(" (").Append(JoinPlainColumns(fk.ReferencedColumns)).Append(")");
            // NO_ACTION is the default and is left out. Underscores become spaces, e.g. SET_NULL
            // becomes SET NULL.
            if (!string.IsNullOrEmpty(fk.OnDelete) && fk.OnDelete != "NO_ACTION")
                sb.Append(" ON DELETE ").Append(fk.OnDelete.Replace('_', ' '));
            if (!string.IsNullOrEmpty(fk.OnUpdate) && fk.OnUpdate != "NO_ACTION")
                sb.Append(" ON UPDATE ").Append(fk.OnUpdate.Replace('_', ' '));
            return sb.ToString();
        }

        private static string BuildAddCheck(TableModel t, CheckConstraintModel ck)
        {
            return "ALTER TABLE " + QName(t.Schema, t.Name) + " ADD CONSTRAINT " + Bracket(ck.Name) + " CHECK " + ck.Definition + ";";
        }

        private static string BuildCreateSequence(SequenceModel s)
        {
            var sb = new StringBuilder();
            sb.AppendLine("-- Create sequence " + s.QualifiedName);
            sb.Append(EnsureSchema(s.Schema));
            sb.Append("CREATE SEQUENCE " + QName(s.Schema, s.Name));
            if (!string.IsNullOrEmpty(s.DataType)) sb.Append(" AS " + s.DataType);
            if (!string.IsNullOrEmpty(s.StartValue)) sb.Append(" START WITH " + s.StartValue);
            if (!string.IsNullOrEmpty(s.Increment)) sb.Append(" INCREMENT BY " + s.Increment);
            if (!string.IsNullOrEmpty(s.MinValue)) sb.Append(" MINVALUE " + s.MinValue);
            if (!string.IsNullOrEmpty(s.MaxValue)) sb.Append(" MAXVALUE " + s.MaxValue);
            sb.Append(s.IsCycling ? " CYCLE" : " NO CYCLE");
            sb.Append(";");
            return sb.ToString();
        }

        private static string BuildCreateSynonym(SynonymModel s)
        {
            return "CREATE SYNONYM " + QName(s.Schema, s.Name) + " FOR " + s.BaseObject + ";";
        }

        /// <summary>
        /// Roles are created as roles; users are created for the login of the same name (or
        /// WITHOUT LOGIN when the type says so).
        /// </summary>
        private static string BuildCreatePrincipal(PrincipalModel p)
        {
            var sb = new StringBuilder();
            sb.AppendLine("-- Create principal " + p.Name);
            string type = (p.PrincipalType ?? "").ToUpperInvariant();
            // ROLE is tested before USER, so a type name holding both is created as a role.
            if (type.Contains("ROLE"))
                return sb.Append("CREATE ROLE ").Append(Bracket(p.Name)).Append(";").ToString();
            sb.Append("CREATE USER ").Append(Bracket(p.Name));
            sb.Append(type.Contains("WITHOUT_LOGIN") ? " WITHOUT LOGIN" : " FOR LOGIN " + Bracket(p.Name));
            // Types containing GROUP get no DEFAULT_SCHEMA clause.
            if (!string.IsNullOrEmpty(p.DefaultSchema) && !type.Contains("GROUP"))
                sb.Append(" WITH DEFAULT_SCHEMA = ").Append(Bracket(p.DefaultSchema));
            sb.Append(";");
            return sb.ToString();
        }

        private static bool IsUser(PrincipalModel p)
        {
            string type = (p.PrincipalType ?? "").ToUpperInvariant();
            return type.Contains("USER");
        }

        private static string EnsureSchema(string schema)
        {
            // Nothing is emitted for dbo or an empty schema.
            if (string.IsNullOrEmpty(schema) || schema.Equals("dbo", StringComparison.OrdinalIgnoreCase)) return "";
            // CREATE SCHEMA must be the only statement in its batch, so it runs through EXEC. The
            // name is bracketed and then has its quotes doubled for the literal, e.g. o'x becomes
            // N'[o''x]'.
            return "IF SCHEMA_ID(N'" + schema.Replace("'", "''") + "') IS NULL EXEC(N'CREATE SCHEMA " + Bracket(schema).Replace("'", "''") + "');\r\n";
        }

        // ------------------------------------------------------------ modules

        private void AddModuleUnits(Dictionary<string, ModuleModel> source, Dictionary<string, ModuleModel> target, List<ScriptUnit> units)
        {
            foreach (var kv in source)
            {
                ModuleModel m = kv.Value;
                if (_options.IsExcluded(m.Schema, m.QualifiedName)) continue;
                bool exists = target.ContainsKey(kv.Key);
                // Unchanged modules get no unit. Whether case and whitespace count depends on
                // Normalize.
                if (exists && Normalize(m.Definition) == Normalize(target[kv.Key].Definition)) continue;
                units.Add(new ScriptUnit(m.Kind, m.QualifiedName, exists ? DiffStatus.Different : DiffStatus.OnlyInSource, BuildModuleSql(m)));
            }
        }

        /// <summary>
        /// The stored definition is written as CREATE OR ALTER so that it both creates and
        /// replaces; it must be alone in its batch, which the GO after each unit ensures.
        /// </summary>
        private static string BuildModuleSql(ModuleModel m)
        {
            var sb = new StringBuilder();
            sb.AppendLine("-- " + m.Kind + " " + m.QualifiedName);
            string def = (m.Definition ?? "").Trim();
            // Leading whitespace and comments are kept through $1. Text already written as CREATE
            // OR ALTER is left alone. Only the first match is replaced, so a CREATE inside the
            // body is untouched. A definition that does not start with CREATE stays as it is.
            var rx = new Regex(@"^((?:\s|--[^\n]*\n|/\*.*?\*/)*)CREATE\s+(?!OR\s+ALTER\b)(PROCEDURE|PROC|VIEW|FUNCTION|TRIGGER)\b",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            def = rx.Replace(def, "$1CREATE OR ALTER $2", 1);
            sb.AppendLine(def);
            return sb.ToString();
        }

        private void AddDropUnits(SchemaModel source, SchemaModel target, List<ScriptUnit> units)
        {
            // Drop order is triggers, procedures, functions, views, synonyms, sequences, tables,
            // then principals. Objects that use others go first.
            AddDrops(target.Triggers, source.Triggers, DbObjectKind.Trigger, "TRIGGER", units);
            AddDrops(target.Procedures, source.Procedures, DbObjectKind.StoredProcedure, "PROCEDURE", units);
            AddDrops(target.Functions, source.Functions, DbObjectKind.Function, "FUNCTION", units);
            AddDrops(target.Views, source.Views, DbObjectKind.View, "VIEW", units);
            foreach (var kv in target.Synonyms)
                if (!source.Synonyms.ContainsKey(kv.Key) && !_options.IsExcluded(kv.Value.Schema, kv.Value.QualifiedName))
                    units.Add(new ScriptUnit(DbObjectKind.Synonym, kv.Value.QualifiedName, DiffStatus.OnlyInTarget,
                        "DROP SYNONYM IF EXISTS " + QName(kv.Value.Schema, kv.Value.Name) + ";"));
            foreach (var kv in target.Sequences)
                if (!source.Sequences.ContainsKey(kv.Key) && !_options.IsExcluded(kv.Value.Schema, kv.Value.QualifiedName))
                    units.Add(new ScriptUnit(DbObjectKind.Sequence, kv.Value.QualifiedName, DiffStatus.OnlyInTarget,
                        "DROP SEQUENCE IF EXISTS " + QName(kv.Value.Schema, kv.Value.Name) + ";"));
            foreach (var kv in target.Tables)
                if (!source.Tables.ContainsKey(kv.Key) && !_options.IsExcluded(kv.Value.Schema, kv.Value.QualifiedName))
                    units.Add(new ScriptUnit(DbObjectKind.Table, kv.Value.QualifiedName, DiffStatus.OnlyInTarget,
                        "DROP TABLE IF EXISTS " + QName(kv.Value.Schema, kv.Value.Name) + ";"));
            foreach (var kv in target.Principals)
                if (!source.Principals.ContainsKey(kv.Key) && !_options.IsExcluded(null, kv.Value.QualifiedName))
                    units.Add(new ScriptUnit(DbObjectKind.Principal, kv.Value.QualifiedName, DiffStatus.OnlyInTarget,
                        ((kv.Value.PrincipalType ?? "").ToUpperInvariant().Contains("ROLE") ? "DROP ROLE IF EXISTS " : "DROP USER IF EXISTS ")
                        + Bracket(kv.Value.Name) + ";"));
        }

        private void AddDrops(Dictionary<string, ModuleModel> target, Dictionary<string, ModuleModel> source, DbObjectKind kind, string word, List<ScriptUnit> units)
        {
            foreach (var kv in target)
                if (!source.ContainsKey(kv.Key) && !_options.IsExcluded(kv.Value.Schema, kv.Value.QualifiedName))
                    units.Add(new ScriptUnit(kind, kv.Value.QualifiedName, DiffStatus.OnlyInTarget,
                        "DROP " + word + " IF EXISTS " + QName(kv.Value.Schema, kv.Value.Name) + ";"));
        }

        // ------------------------------------------------------------ helpers

        /// <summary>Same folding as the other generators: with the option on, whitespace and case are ignored.</summary>
        private string Normalize(string s)
        {
            if (s == null) return "";
            if (_options.IgnoreWhitespaceInDefinitions)
                return string.Join(" ", s.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();
            // With the option off, only the outer whitespace is ignored and case matters.
            return s.Trim();
        }

        private static string IndexSignature(IndexModel ix)
        {
            // Key order and direction count, but WITH options, filegroup and the disabled flag do
            // not. A difference only in those never rebuilds the index. Comparison of signatures
            // is case-sensitive.
            return (ix.IsUnique ? "U:" : "N:") + (ix.IsClustered ? "C:" : "NC:") + string.Join(",", ix.KeyColumns.ToArray())
                + "|INC:" + string.Join(",", ix.IncludedColumns.ToArray()) + "|F:" + (ix.FilterDefinition ?? "");
        }

        private static string FkSignature(ForeignKeyModel f)
        {
            return string.Join(",", f.Columns.ToArray()) + "=>" + (f.ReferencedSchema ?? "") + "." + f.ReferencedTable
                + "(" + string.Join(",", f.ReferencedColumns.ToArray()) + ")|D:" + (f.OnDelete ?? "") + "|U:" + (f.OnUpdate ?? "");
        }

        private static Dictionary<string, T> ByName<T>(List<T> items, Func<T, string> name)
        {
            var d = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
            // Names match without case; a later duplicate replaces an earlier one, and items with
            // a null name are skipped.
            foreach (T i in items) if (name(i) != null) d[name(i)] = i;
            return d;
        }

        private static Dictionary<string, ColumnModel> ColumnsByName(TableModel t)
        {
            var d = new Dictionary<string, ColumnModel>();
            // Keys are lower-cased so that column lookups ignore case.
            foreach (ColumnModel c in t.Columns) d[c.Name.ToLowerInvariant()] = c;
            return d;
        }

        private static IndexModel FindPrimaryKey(TableModel t)
        {
            foreach (IndexModel ix in t.Indexes) if (ix.IsPrimaryKey) return ix;
            return null;
        }

        private static List<ColumnModel> SortColumns(List<ColumnModel> cols)
        {
            var list = new List<ColumnModel>(cols);
            // List.Sort is not stable, so columns sharing an ordinal position may come out in
            // either order.
            list.Sort((a, b) => a.OrdinalPosition.CompareTo(b.OrdinalPosition));
            return list;
        }

        /// <summary>Key columns may end in " ASC" or " DESC"; DESC is kept, ASC dropped.</summary>
        private static string JoinKeyColumns(List<string> keyColumns)
        {
            var parts = new List<string>();
            foreach (string k in keyColumns)
            {
                string col = k;
                string dir = "";
                // Only a trailing ASC or DESC word is split off. "Created DESC" becomes [Created]
                // DESC, while "Order Date" stays [Order Date].
                int space = k.LastIndexOf(' ');
                if (space > 0)
                {
                    string d = k.Substring(space + 1).ToUpperInvariant();
                    if (d == "ASC" || d == "DESC")
                    {
                        col = k.Substring(0, space);
                        if (d == "DESC") dir = " DESC";
                    }
                }
                parts.Add(Bracket(col) + dir);
            }
            return string.Join(", ", parts.ToArray());
        }

        private static string JoinPlainColumns(List<string> columns)
        {
            var parts = new List<string>();
            foreach (string c in columns) parts.Add(Bracket(c));
            return string.Join(", ", parts.ToArray());
        }

        private static bool StringEq(string a, string b)
        {
            // Null and empty compare equal, and case is ignored.
            return string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);
        }

        private static string Safe(string s)
        {
            return s == null ? "" : s.Replace("\r", " ").Replace("\n", " ");
        }

        private static string QName(string schema, string name)
        {
            return string.IsNullOrEmpty(schema) ? Bracket(name) : Bracket(schema) + "." + Bracket(name);
        }

        /// <summary>Square-bracket quoting; an embedded ] is doubled, e.g. a]b becomes [a]]b].</summary>
        private static string Bracket(string name)
        {
            // A null name renders as [], never as a null reference.
            if (name == null) return "[]";
            return "[" + name.Replace("]", "]]") + "]";
        }
    }
}
