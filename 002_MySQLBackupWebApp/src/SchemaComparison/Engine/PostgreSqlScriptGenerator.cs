/*
 * Turns compared PostgreSQL schema models into DDL text in two ways. Render returns the CREATE
 * text of one object, looked up by its lower-cased name. Generate builds a whole script that
 * changes the target to match the source: it writes a header, asks GenerateUnits for ordered
 * script units, and appends each one. It leaves out target-only drops unless the options ask for
 * them. GenerateUnits gathers drops first, then creates or alters sequences and tables, then
 * replaces views, functions, procedures and triggers, skipping any object the options exclude. The
 * private builders share the options field and rely on Quote and QName for double-quoted
 * identifiers.
 */
using System.Text;

namespace SchemaComparison.Engine
{
    /// <summary>
    /// Renders PostgreSQL object DDL (rendering mode) and a target-to-source
    /// sync script (generation mode).
    /// </summary>
    public class PostgreSqlScriptGenerator : IObjectSqlRenderer
    {
        /// <summary>
        /// Options read during generation: exclusions, whether target-only drops are kept, and
        /// whether whitespace is ignored when module definitions are compared.
        /// </summary>
        private readonly ComparisonOptions _options;

        public PostgreSqlScriptGenerator(ComparisonOptions options)
        {
            // A null argument falls back to a default ComparisonOptions, so no later call has to
            // check _options for null.
            _options = options ?? new ComparisonOptions();
        }

        public string Render(DbObjectKind kind, SchemaModel model, string qualifiedName)
        {
            // The name is lower-cased before lookup, and a null name becomes an empty string
            // instead of throwing.
            string key = (qualifiedName ?? "").ToLowerInvariant();
            switch (kind)
            {
                case DbObjectKind.Table:
                    // An unknown table yields an empty string rather than an exception. The same
                    // holds for sequences below and for any kind the switch does not list.
                    if (!model.Tables.ContainsKey(key)) return "";
                    // BuildCreateTable's output begins with a "-- Create table" line and is passed
                    // through ObjectTextRenderer.StripLeadingComments before being returned.
                    return ObjectTextRenderer.StripLeadingComments(BuildCreateTable(model.Tables[key]));
                case DbObjectKind.View:
                    // Modules are handed to the shared ObjectTextRenderer with their dictionary
                    // and key instead of being rebuilt here.
                    return ObjectTextRenderer.ModuleDefinition(model.Views, key);
                case DbObjectKind.StoredProcedure:
                    return ObjectTextRenderer.ModuleDefinition(model.Procedures, key);
                case DbObjectKind.Function:
                    return ObjectTextRenderer.ModuleDefinition(model.Functions, key);
                case DbObjectKind.Trigger:
                    return ObjectTextRenderer.ModuleDefinition(model.Triggers, key);
                case DbObjectKind.Sequence:
                    if (!model.Sequences.ContainsKey(key)) return "";
                    return ObjectTextRenderer.StripLeadingComments(BuildCreateSequence(model.Sequences[key]));
            }
            return "";
        }

        /// <summary>
        /// Every unit goes into the script except target-only ones when
        /// IncludeDropsForTargetOnlyObjects is false. Each unit is trimmed at its end and followed
        /// by a blank line.
        /// </summary>
        public string Generate(SchemaModel source, SchemaModel target, ComparisonResult result)
        {
            var sb = new StringBuilder();
            sb.Append(BuildHeader(source, target));
            var units = GenerateUnits(source, target, result);
            // Tracks whether any unit was written, so an empty diff still gives a script with an
            // explicit no-changes line.
            bool any = false;
            foreach (var u in units)
            {
                if (u.Status == DiffStatus.OnlyInTarget && !_options.IncludeDropsForTargetOnlyObjects)
                    continue;
                sb.AppendLine(u.Sql.TrimEnd());
                sb.AppendLine();
                any = true;
            }
            if (!any) sb.AppendLine("-- No schema changes required.");
            return sb.ToString();
        }

        /// <summary>
        /// The header is made only of comment lines, so running it executes nothing. It records
        /// both database names and the current UTC time, and suggests a psql \connect to the
        /// target.
        /// </summary>
        public string BuildHeader(SchemaModel source, SchemaModel target)
        {
            var sb = new StringBuilder();
            sb.AppendLine("-- ============================================================");
            sb.AppendLine("-- Schema synchronisation script (PostgreSQL)");
            sb.AppendLine("-- Direction : make target match source");
            // Safe turns CR and LF into spaces so that a database name stays on its one comment
            // line.
            sb.AppendLine("-- Source    : " + Safe(source.DatabaseName));
            sb.AppendLine("-- Target    : " + Safe(target.DatabaseName));
            sb.AppendLine("-- Generated : " + System.DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC");
            sb.AppendLine("-- Connect to the target database before running. In psql:");
            // The target name is double-quoted for the psql meta-command, and Quote doubles any
            // quotes embedded in it.
            sb.AppendLine("--   \\connect " + Quote(Safe(target.DatabaseName)));
            sb.AppendLine("-- Review every statement. PostgreSQL DDL is transactional; run inside a transaction.");
            sb.AppendLine("-- ============================================================");
            sb.AppendLine();
            return sb.ToString();
        }

        /// <summary>
        /// The order is drops first, then sequences, tables, views, functions, procedures and
        /// triggers. Tables and sequences exist before modules that may reference them are
        /// replaced.
        /// </summary>
        public System.Collections.Generic.List<ScriptUnit> GenerateUnits(
            SchemaModel source, SchemaModel target, ComparisonResult result)
        {
            // Units keep the order in which they are added, and Generate writes them in that
            // order.
            var units = new System.Collections.Generic.List<ScriptUnit>();
            // Drop units come first. Generate may later filter them out by their OnlyInTarget
            // status.
            AddDropUnits(source, target, units);

            // Only source sequences missing from the target get a unit. A sequence present in both
            // models gets no statement, even if its settings differ.
            foreach (var kv in source.Sequences)
            {
                var s = kv.Value;
                if (_options.IsExcluded(s.Schema, s.QualifiedName)) continue;
                if (!target.Sequences.ContainsKey(kv.Key))
                    units.Add(new ScriptUnit(DbObjectKind.Sequence, s.QualifiedName,
                        DiffStatus.OnlyInSource, BuildCreateSequence(s)));
            }
            foreach (var kv in source.Tables)
            {
                var t = kv.Value;
                // Excluded tables produce neither a create nor an alter.
                if (_options.IsExcluded(t.Schema, t.QualifiedName)) continue;
                if (!target.Tables.ContainsKey(kv.Key))
                {
                    units.Add(new ScriptUnit(DbObjectKind.Table, t.QualifiedName,
                        DiffStatus.OnlyInSource, BuildCreateTable(t)));
                }
                else
                {
                    // A table present in both models is diffed. An empty or all-whitespace result
                    // means no difference and adds no unit.
                    string alter = BuildAlterTable(t, target.Tables[kv.Key]);
                    if (alter.Trim().Length > 0)
                        units.Add(new ScriptUnit(DbObjectKind.Table, t.QualifiedName,
                            DiffStatus.Different, alter));
                }
            }
            // Each module kind is compared by normalised definition, and the order of these calls
            // decides its order in the script.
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
            // The comment line leads the text. Render strips it, while Generate keeps it.
            sb.AppendLine("-- Create table " + t.QualifiedName);
            sb.AppendLine("CREATE TABLE " + QName(t.Schema, t.Name) + " (");
            var defs = new System.Collections.Generic.List<string>();
            // Columns are written in OrdinalPosition order, not in list order.
            foreach (var c in SortColumns(t.Columns))
                defs.Add("  " + BuildColumnDefinition(c));
            var pk = FindPrimaryKey(t);
            if (pk != null)
            {
                // An unnamed primary key gets the name table_pkey; for example, table orders gives
                // orders_pkey.
                string cname = string.IsNullOrEmpty(pk.Name) ? (t.Name + "_pkey") : pk.Name;
                defs.Add("  CONSTRAINT " + Quote(cname) + " PRIMARY KEY ("
                    + JoinKeyColumns(pk.KeyColumns) + ")");
            }
            // Definitions are joined with a comma and CRLF, so the last one has no trailing comma
            // before the closing parenthesis.
            sb.AppendLine(string.Join(",\r\n", defs.ToArray()));
            sb.AppendLine(");");
            // Indexes follow as separate statements after CREATE TABLE. The primary key index is
            // skipped because it is already written as an inline constraint.
            foreach (var ix in t.Indexes)
                if (!ix.IsPrimaryKey) sb.AppendLine(BuildCreateIndex(t, ix));
            // Foreign keys are added with ALTER TABLE after the create, so the CREATE TABLE
            // statement itself never references another table.
            foreach (var fk in t.ForeignKeys)
                sb.AppendLine("ALTER TABLE " + QName(t.Schema, t.Name)
                    + " ADD " + BuildForeignKeyClause(fk) + ";");
            return sb.ToString();
        }

        /// <summary>
        /// Builds statements that turn target table t into source table s. The order is: primary
        /// key drop, column adds and changes, primary key add, index changes, foreign key changes,
        /// and finally column drops.
        /// </summary>
        private string BuildAlterTable(TableModel s, TableModel t)
        {
            var lines = new System.Collections.Generic.List<string>();
            string q = QName(s.Schema, s.Name);

            // Both column maps are keyed by lower-cased name, so columns match regardless of case.
            var tCols = ColumnsByName(t);
            var sCols = ColumnsByName(s);
            // A changed primary key is dropped before the column changes and added after them.
            var sPk = FindPrimaryKey(s);
            var tPk = FindPrimaryKey(t);
            // The key counts as changed when only one side has one, or when both have one but
            // their uniqueness or key column lists differ. For example, (id) against (id, tenant)
            // is a change.
            bool pkChanged = (sPk == null) != (tPk == null) || (sPk != null && IndexSignature(sPk) != IndexSignature(tPk));
            if (pkChanged && tPk != null)
                lines.Add("ALTER TABLE " + q + " DROP CONSTRAINT " + Quote(tPk.Name) + ";");

            foreach (var c in SortColumns(s.Columns))
            {
                string key = c.Name.ToLowerInvariant();
                // A source column missing from the target is added with its full definition and is
                // not compared further.
                if (!tCols.ContainsKey(key))
                {
                    lines.Add("ALTER TABLE " + q + " ADD COLUMN " + BuildColumnDefinition(c) + ";");
                    continue;
                }
                ColumnModel tc = tCols[key];
                // Types are compared case-insensitively, so int4 and INT4 count as equal. A
                // difference emits ALTER COLUMN TYPE with the source type.
                if (!StringEq(c.DataType, tc.DataType))
                    lines.Add("ALTER TABLE " + q + " ALTER COLUMN " + Quote(c.Name)
                        + " TYPE " + c.DataType + ";");
                if (c.IsNullable != tc.IsNullable)
                    lines.Add("ALTER TABLE " + q + " ALTER COLUMN " + Quote(c.Name)
                        + (c.IsNullable ? " DROP NOT NULL;" : " SET NOT NULL;"));
                // StringEq treats null and empty alike and ignores case, so a missing default on
                // one side and an empty one on the other produce no statement.
                if (!StringEq(N(c.DefaultDefinition), N(tc.DefaultDefinition)))
                    lines.Add(string.IsNullOrEmpty(c.DefaultDefinition)
                        ? "ALTER TABLE " + q + " ALTER COLUMN " + Quote(c.Name) + " DROP DEFAULT;"
                        : "ALTER TABLE " + q + " ALTER COLUMN " + Quote(c.Name)
                            + " SET DEFAULT " + c.DefaultDefinition + ";");
            }
            // The key is added after the column changes, so any newly added key columns already
            // exist.
            if (pkChanged && sPk != null)
                lines.Add("ALTER TABLE " + q + " ADD CONSTRAINT " + Quote(string.IsNullOrEmpty(sPk.Name) ? s.Name + "_pkey" : sPk.Name)
                    + " PRIMARY KEY (" + JoinKeyColumns(sPk.KeyColumns) + ");");

            var sIndexes = IndexesByName(s);
            var tIndexes = IndexesByName(t);
            // Source indexes missing from the target are created. Those with a different signature
            // are dropped and then recreated, since no in-place change is emitted.
            foreach (var kv in sIndexes)
            {
                var ix = kv.Value;
                if (ix.IsPrimaryKey) continue;
                if (!tIndexes.ContainsKey(kv.Key))
                    lines.Add(BuildCreateIndex(s, ix));
                else if (IndexSignature(ix) != IndexSignature(tIndexes[kv.Key]))
                {
                    // DROP INDEX takes the schema-qualified index name, not the table name.
                    lines.Add("DROP INDEX " + QName(s.Schema, ix.Name) + ";");
                    lines.Add(BuildCreateIndex(s, ix));
                }
            }
            // Non-key target indexes that the source lacks are dropped.
            foreach (var kv in tIndexes)
            {
                if (!kv.Value.IsPrimaryKey && !sIndexes.ContainsKey(kv.Key))
                    lines.Add("DROP INDEX " + QName(t.Schema, kv.Value.Name) + ";");
            }

            var tFks = ForeignKeysByName(t);
            var sFks = ForeignKeysByName(s);
            // Foreign keys are matched by name only, so a key present on both sides with different
            // columns or actions yields no statement.
            foreach (var kv in sFks)
                if (!tFks.ContainsKey(kv.Key))
                    lines.Add("ALTER TABLE " + q + " ADD " + BuildForeignKeyClause(kv.Value) + ";");
            foreach (var kv in tFks)
                if (!sFks.ContainsKey(kv.Key))
                    lines.Add("ALTER TABLE " + q + " DROP CONSTRAINT " + Quote(kv.Value.Name) + ";");
            // Any target column the source lacks is dropped along with its data, after the index
            // and key changes, because dropping it also drops the indexes and keys that use it.
            foreach (var c in t.Columns)
            {
                if (!sCols.ContainsKey(c.Name.ToLowerInvariant()))
                    lines.Add("ALTER TABLE " + q + " DROP COLUMN " + Quote(c.Name) + ";");
            }

            // An empty string tells GenerateUnits that there is nothing to alter.
            if (lines.Count == 0) return "";
            var sb = new StringBuilder();
            sb.AppendLine("-- Alter table " + s.QualifiedName);
            foreach (var l in lines) sb.AppendLine(l);
            return sb.ToString();
        }

        /// <summary>
        /// Writes the parts in this order: quoted name, type, COLLATE, identity, DEFAULT, then NULL
        /// or NOT NULL.
        /// </summary>
        private string BuildColumnDefinition(ColumnModel c)
        {
            var sb = new StringBuilder();
            sb.Append(Quote(c.Name)).Append(" ");
            // A computed column with a definition returns early, so it gets no collation,
            // identity, default or nullability clause.
            if (c.IsComputed && !string.IsNullOrEmpty(c.ComputedDefinition))
            {
                // PostgreSQL 12+ generated columns are stored.
                sb.Append(c.DataType).Append(" GENERATED ALWAYS AS (")
                  .Append(c.ComputedDefinition).Append(") STORED");
                return sb.ToString();
            }
            sb.Append(c.DataType);
            if (!string.IsNullOrEmpty(c.Collation))
                sb.Append(" COLLATE ").Append(Quote(c.Collation));
            // BY DEFAULT identity still accepts explicitly supplied values on insert.
            if (c.IsIdentity)
                sb.Append(" GENERATED BY DEFAULT AS IDENTITY");
            if (!string.IsNullOrEmpty(c.DefaultDefinition))
                sb.Append(" DEFAULT ").Append(c.DefaultDefinition);
            sb.Append(c.IsNullable ? " NULL" : " NOT NULL");
            return sb.ToString();
        }

        private string BuildCreateIndex(TableModel t, IndexModel ix)
        {
            // Index columns go through JoinKeyColumns so that a trailing DESC stays outside the
            // quoted name.
            string unique = ix.IsUnique ? "UNIQUE " : "";
            return "CREATE " + unique + "INDEX " + Quote(ix.Name) + " ON "
                + QName(t.Schema, t.Name) + " (" + JoinKeyColumns(ix.KeyColumns) + ");";
        }

        private string BuildForeignKeyClause(ForeignKeyModel fk)
        {
            var sb = new StringBuilder();
            sb.Append("CONSTRAINT ").Append(Quote(fk.Name)).Append(" FOREIGN KEY (");
            sb.Append(JoinPlainColumns(fk.Columns)).Append(") REFERENCES ");
            sb.Append(QName(fk.ReferencedSchema, fk.ReferencedTable)).Append(" (")
              .Append(JoinPlainColumns(fk.ReferencedColumns)).Append(")");
            // Actions stored with underscores become SQL words; for example, SET_NULL becomes SET
            // NULL. NO_ACTION and empty values are left out, because NO ACTION is the PostgreSQL
            // default.
            if (!string.IsNullOrEmpty(fk.OnDelete) && fk.OnDelete != "NO_ACTION")
                sb.Append(" ON DELETE ").Append(fk.OnDelete.Replace('_', ' '));
            if (!string.IsNullOrEmpty(fk.OnUpdate) && fk.OnUpdate != "NO_ACTION")
                sb.Append(" ON UPDATE ").Append(fk.OnUpdate.Replace('_', ' '));
            return sb.ToString();
        }

        /// <summary>
        /// Each option is appended only when its string is non-empty, so unset values fall back to
        /// PostgreSQL defaults. CYCLE or NO CYCLE is always written.
        /// </summary>
        private string BuildCreateSequence(SequenceModel s)
        {
            var sb = new StringBuilder();
            sb.AppendLine("-- Create sequence " + s.QualifiedName);
            sb.Append("CREATE SEQUENCE " + QName(s.Schema, s.Name));
            if (!string.IsNullOrEmpty(s.Increment)) sb.Append(" INCREMENT BY " + s.Increment);
            if (!string.IsNullOrEmpty(s.MinValue)) sb.Append(" MINVALUE " + s.MinValue);
            if (!string.IsNullOrEmpty(s.MaxValue)) sb.Append(" MAXVALUE " + s.MaxValue);
            if (!string.IsNullOrEmpty(s.StartValue)) sb.Append(" START WITH " + s.StartValue);
            sb.Append(s.IsCycling ? " CYCLE" : " NO CYCLE");
            sb.Append(";");
            return sb.ToString();
        }

        // ------------------------------------------------------------ modules

        private void AddModuleUnits(
            System.Collections.Generic.Dictionary<string, ModuleModel> source,
            System.Collections.Generic.Dictionary<string, ModuleModel> target,
            System.Collections.Generic.List<ScriptUnit> units)
        {
            // Only source modules are walked. A module missing from the target becomes
            // OnlyInSource and a changed one becomes Different; both carry the full source
            // definition.
            foreach (var kv in source)
            {
                var m = kv.Value;
                if (_options.IsExcluded(m.Schema, m.QualifiedName)) continue;
                bool exists = target.ContainsKey(kv.Key);
                // An existing module whose normalised definition is equal adds nothing.
                if (exists && !DefinitionDiffers(m, target[kv.Key])) continue;
                units.Add(new ScriptUnit(m.Kind, m.QualifiedName,
                    exists ? DiffStatus.Different : DiffStatus.OnlyInSource,
                    BuildModuleSql(m)));
            }
        }

        /// <summary>
        /// Views are forced to CREATE OR REPLACE and end with one semicolon. Other kinds are
        /// written as their trimmed stored definition.
        /// </summary>
        private string BuildModuleSql(ModuleModel m)
        {
            var sb = new StringBuilder();
            sb.AppendLine("-- " + m.Kind + " " + m.QualifiedName);
            if (m.Kind == DbObjectKind.View)
            {
                // Emit CREATE OR REPLACE so an existing view is replaced.
                string trimmed = m.Definition.Trim();
                // Text is rewritten only if it starts with CREATE and contains no OR REPLACE
                // anywhere. For example, "CREATE VIEW v AS ..." becomes "CREATE OR REPLACE VIEW v
                // AS ...".
                if (trimmed.StartsWith("CREATE", System.StringComparison.OrdinalIgnoreCase)
                    && trimmed.IndexOf("OR REPLACE", System.StringComparison.OrdinalIgnoreCase) < 0)
                {
                    trimmed = "CREATE OR REPLACE" + trimmed.Substring("CREATE".Length);
                }
                // All trailing semicolons are stripped and one is added back, so "x;;" ends as
                // "x;".
                sb.AppendLine(trimmed.TrimEnd().TrimEnd(';') + ";");
                return sb.ToString();
            }
            sb.AppendLine(m.Definition.Trim());
            return sb.ToString();
        }

        /// <summary>
        /// Walks each target dictionary and adds an OnlyInTarget DROP IF EXISTS for every
        /// non-excluded object the source lacks. The order is procedures, functions, views,
        /// sequences, then tables, and triggers get no drop unit here.
        /// </summary>
        private void AddDropUnits(SchemaModel source, SchemaModel target,
            System.Collections.Generic.List<ScriptUnit> units)
        {
            foreach (var kv in target.Procedures)
                if (!source.Procedures.ContainsKey(kv.Key)
                    && !_options.IsExcluded(kv.Value.Schema, kv.Value.QualifiedName))
                    units.Add(new ScriptUnit(DbObjectKind.StoredProcedure, kv.Value.QualifiedName,
                        DiffStatus.OnlyInTarget, "DROP PROCEDURE IF EXISTS "
                        + QName(kv.Value.Schema, kv.Value.Name) + ";"));
            foreach (var kv in target.Functions)
                if (!source.Functions.ContainsKey(kv.Key)
                    && !_options.IsExcluded(kv.Value.Schema, kv.Value.QualifiedName))
                    units.Add(new ScriptUnit(DbObjectKind.Function, kv.Value.QualifiedName,
                        DiffStatus.OnlyInTarget, "DROP FUNCTION IF EXISTS "
                        + QName(kv.Value.Schema, kv.Value.Name) + ";"));
            foreach (var kv in target.Views)
                if (!source.Views.ContainsKey(kv.Key)
                    && !_options.IsExcluded(kv.Value.Schema, kv.Value.QualifiedName))
                    units.Add(new ScriptUnit(DbObjectKind.View, kv.Value.QualifiedName,
                        DiffStatus.OnlyInTarget, "DROP VIEW IF EXISTS "
                        + QName(kv.Value.Schema, kv.Value.Name) + ";"));
            foreach (var kv in target.Sequences)
                if (!source.Sequences.ContainsKey(kv.Key)
                    && !_options.IsExcluded(kv.Value.Schema, kv.Value.QualifiedName))
                    units.Add(new ScriptUnit(DbObjectKind.Sequence, kv.Value.QualifiedName,
                        DiffStatus.OnlyInTarget, "DROP SEQUENCE IF EXISTS "
                        + QName(kv.Value.Schema, kv.Value.Name) + ";"));
            foreach (var kv in target.Tables)
                if (!source.Tables.ContainsKey(kv.Key)
                    && !_options.IsExcluded(kv.Value.Schema, kv.Value.QualifiedName))
                    units.Add(new ScriptUnit(DbObjectKind.Table, kv.Value.QualifiedName,
                        DiffStatus.OnlyInTarget, "DROP TABLE IF EXISTS "
                        + QName(kv.Value.Schema, kv.Value.Name) + ";"));
        }

        // ------------------------------------------------------------ helpers

        private bool DefinitionDiffers(ModuleModel a, ModuleModel b)
        {
            return Normalize(a.Definition) != Normalize(b.Definition);
        }

        /// <summary>
        /// With IgnoreWhitespaceInDefinitions set, runs of spaces, tabs and line breaks collapse to
        /// one space and the text is lower-cased. So "SELECT  a\nFROM t" equals "select a from t".
        /// Otherwise only the outer whitespace is trimmed and case matters.
        /// </summary>
        private string Normalize(string s)
        {
            // A null definition compares equal to an empty one.
            if (s == null) return "";
            if (_options.IgnoreWhitespaceInDefinitions)
            {
                var parts = s.Split(new[] { ' ', '\t', '\r', '\n' },
                    System.StringSplitOptions.RemoveEmptyEntries);
                return string.Join(" ", parts).ToLowerInvariant();
            }
            return s.Trim();
        }

        private static string IndexSignature(IndexModel ix)
        {
            // For example, a unique index on a and "b DESC" gives "U:a,b DESC". Names are not part
            // of the signature, so indexes of the same shape match even when their names differ.
            return (ix.IsUnique ? "U:" : "N:") + string.Join(",", ix.KeyColumns.ToArray());
        }

        private static System.Collections.Generic.Dictionary<string, ColumnModel> ColumnsByName(TableModel t)
        {
            var d = new System.Collections.Generic.Dictionary<string, ColumnModel>();
            // A later column with the same lower-cased name overwrites an earlier one.
            foreach (var c in t.Columns) d[c.Name.ToLowerInvariant()] = c;
            return d;
        }

        private static System.Collections.Generic.Dictionary<string, IndexModel> IndexesByName(TableModel t)
        {
            // Index names match case-insensitively through the comparer; columns, by contrast, are
            // lower-cased by hand.
            var d = new System.Collections.Generic.Dictionary<string, IndexModel>(
                System.StringComparer.OrdinalIgnoreCase);
            foreach (var i in t.Indexes) d[i.Name] = i;
            return d;
        }

        private static System.Collections.Generic.Dictionary<string, ForeignKeyModel> ForeignKeysByName(TableModel t)
        {
            var d = new System.Collections.Generic.Dictionary<string, ForeignKeyModel>(
                System.StringComparer.OrdinalIgnoreCase);
            foreach (var f in t.ForeignKeys) d[f.Name] = f;
            return d;
        }

        private static IndexModel FindPrimaryKey(TableModel t)
        {
            // The first index flagged as primary key is returned, and null means the table has
            // none.
            foreach (var i in t.Indexes) if (i.IsPrimaryKey) return i;
            return null;
        }

        private static System.Collections.Generic.List<ColumnModel> SortColumns(
            System.Collections.Generic.List<ColumnModel> cols)
        {
            // Sorting a copy leaves the model's own column list in its original order.
            var copy = new System.Collections.Generic.List<ColumnModel>(cols);
            copy.Sort(delegate(ColumnModel a, ColumnModel b) { return a.OrdinalPosition.CompareTo(b.OrdinalPosition); });
            return copy;
        }

        /// <summary>
        /// Each entry may end in a space followed by ASC or DESC. That word is split off: DESC is
        /// kept outside the quotes and ASC is dropped. For example, "created at DESC" gives
        /// "created at" DESC, and "x" gives "x".
        /// </summary>
        private string JoinKeyColumns(System.Collections.Generic.List<string> keyColumns)
        {
            var parts = new System.Collections.Generic.List<string>();
            foreach (var raw in keyColumns)
            {
                string col = raw;
                string dir = "";
                int space = raw.LastIndexOf(' ');
                // Because the test is space > 0, a lone leading space never splits the entry. If
                // the last word is neither ASC nor DESC, the whole entry is quoted as one name.
                if (space > 0)
                {
                    string d = raw.Substring(space + 1).ToUpperInvariant();
                    if (d == "ASC" || d == "DESC")
                    {
                        col = raw.Substring(0, space);
                        if (d == "DESC") dir = " DESC";
                    }
                }
                parts.Add(Quote(col) + dir);
            }
            return string.Join(", ", parts.ToArray());
        }

        private string JoinPlainColumns(System.Collections.Generic.List<string> columns)
        {
            var parts = new System.Collections.Generic.List<string>();
            foreach (var c in columns) parts.Add(Quote(c));
            return string.Join(", ", parts.ToArray());
        }

        private static string N(string s) { return s ?? ""; }

        private static bool StringEq(string a, string b)
        {
            // Null and empty count as equal, and case is ignored.
            return string.Equals(a ?? "", b ?? "", System.StringComparison.OrdinalIgnoreCase);
        }

        private static string Safe(string s)
        {
            return (s ?? "").Replace("\r", " ").Replace("\n", " ");
        }

        private static string QName(string schema, string name)
        {
            // An empty or null schema gives an unqualified name.
            return string.IsNullOrEmpty(schema) ? Quote(name) : (Quote(schema) + "." + Quote(name));
        }

        private static string Quote(string name)
        {
            // A null name becomes an empty quoted identifier.
            if (name == null) return "\"\"";
            // Embedded double quotes are doubled; for example, my"tab becomes "my""tab".
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }
    }
}
