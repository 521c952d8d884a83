/*
 * Turns two schema snapshots into a MySQL script that makes the target match the source, and also
 * renders one table's or code object's DDL on request. Generate writes the BuildHeader text, then
 * asks GenerateUnits for an ordered list of ScriptUnits, and appends each unit's SQL.
 * GenerateUnits orders the work as drops of target-only objects, then table creates or alters,
 * then views, functions, procedures and triggers. Tables are compared piece by piece: columns,
 * indexes, primary key and foreign keys. Code objects are compared by their normalised definition
 * text and re-created whole. The options object set in the constructor controls exclusions,
 * whether drops are emitted, and whether whitespace and collation differences count.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SchemaComparison.Engine
{
    /// <summary>
    /// Builds an ordered MySQL script that, when executed against the target schema,
    /// makes the target match the source. Statements for target-only objects are left
    /// out of the script unless IncludeDropsForTargetOnlyObjects is true.
    /// </summary>
    public class MySqlScriptGenerator : IObjectSqlRenderer
    {
        /// <summary>
        /// Never null after construction, so later members read it without checks.
        /// </summary>
        private readonly ComparisonOptions _options;

        public MySqlScriptGenerator(ComparisonOptions options)
        {
            _options = options ?? new ComparisonOptions();
        }

        //----------------------------------------------------------------
        // Per-object DDL rendering
        //----------------------------------------------------------------
        public string Render(DbObjectKind kind, SchemaModel model, string qualifiedName)
        {
            // The key is lower-cased, so the model dictionaries only match if they are keyed by
            // lower-case names. A null name becomes an empty key and finds nothing.
            var key = (qualifiedName ?? "").ToLowerInvariant();
            switch (kind)
            {
                case DbObjectKind.Table:
                    // Tables reuse the script builder's CREATE TABLE text with its leading "--
                    // Create table" comment line stripped. A table not in the model yields an
                    // empty string.
                    return model.Tables.ContainsKey(key) ? ObjectTextRenderer.StripLeadingComments(BuildCreateTable(model.Tables[key])) : "";
                case DbObjectKind.View: return ObjectTextRenderer.ModuleDefinition(model.Views, key);
                case DbObjectKind.StoredProcedure: return ObjectTextRenderer.ModuleDefinition(model.Procedures, key);
                case DbObjectKind.Function: return ObjectTextRenderer.ModuleDefinition(model.Functions, key);
                case DbObjectKind.Trigger: return ObjectTextRenderer.ModuleDefinition(model.Triggers, key);
                // Kinds without a renderer here produce empty text rather than an error.
                default: return "";
            }
        }

        //----------------------------------------------------------------
        public string Generate(SchemaModel source, SchemaModel target, ComparisonResult result)
        {
            var sb = new StringBuilder();
            sb.Append(BuildHeader(source, target));

            // The units come back already in execution order, so they are appended in list order
            // with no re-sorting.
            var units = GenerateUnits(source, target, result);

            bool any = false;
            foreach (var u in units)
            {
                // defensive: never emit a destructive statement by default
                if (u.Status == DiffStatus.OnlyInTarget && !_options.IncludeDropsForTargetOnlyObjects)
                    continue;

                // Trailing whitespace is trimmed and a blank line is added, so units are separated
                // by exactly one empty line.
                sb.AppendLine(u.Sql.TrimEnd());
                sb.AppendLine();
                any = true;
            }

            // This runs when no units were produced or every one was skipped, so the script still
            // ends with a statement that runs without error.
            if (!any)
                sb.AppendLine("SELECT 'No schema changes required.' AS message;");

            return sb.ToString();
        }

        public string BuildHeader(SchemaModel source, SchemaModel target)
        {
            var sb = new StringBuilder();
            sb.AppendLine("-- ============================================================");
            sb.AppendLine("-- Schema synchronisation script (MySQL)");
            sb.AppendLine("-- Direction : make target match source");
            // Safe turns line breaks into spaces, so a database name stays on its single "--"
            // comment line.
            sb.AppendLine("-- Source    : " + Safe(source.DatabaseName));
            sb.AppendLine("-- Target    : " + Safe(target.DatabaseName));
            // Because of this timestamp, two scripts for the same schemas never match byte for
            // byte.
            sb.AppendLine("-- Generated : " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC");
            sb.AppendLine("-- Review every statement before running it against a live database.");
            sb.AppendLine("-- MySQL DDL is not transactional: statements that succeed are not rolled back.");
            sb.AppendLine("-- ============================================================");
            sb.AppendLine();
            // USE is written only when the target name is known. Without it, every bare-named
            // statement runs in whatever database the session already has selected.
            if (!string.IsNullOrEmpty(target.DatabaseName))
            {
                sb.AppendLine("USE " + Tick(target.DatabaseName) + ";");
                sb.AppendLine();
            }
            // FK handling: CREATE TABLE with REFERENCES needs parents first; disabling FK checks
            // during the run makes ordering safe.
            sb.AppendLine("SET FOREIGN_KEY_CHECKS = 0;");
            sb.AppendLine();
            return sb.ToString();
        }

        /// <summary>
        /// Returns every candidate statement, including target-only drops, with a kind, name and
        /// status each. Callers such as Generate decide which to keep.
        /// </summary>
        public List<ScriptUnit> GenerateUnits(SchemaModel source, SchemaModel target, ComparisonResult result)
        {
            var units = new List<ScriptUnit>();

            // 1) Drop target-only objects first (triggers, procedures, functions, views, then tables)
            AddDropUnits(source, target, units);

            // 2) Tables (create or alter)
            foreach (var kv in source.Tables)
            {
                var t = kv.Value;
                // Excluded tables are skipped for create and alter; AddDropUnits skips them too.
                if (_options.IsExcluded(t.Schema, t.QualifiedName)) continue;
                // A table missing from the target gets a full CREATE with status OnlyInSource. The
                // lookup uses the same dictionary key, so both models must key tables the same
                // way.
                if (!target.Tables.ContainsKey(kv.Key))
                {
                    units.Add(new ScriptUnit(DbObjectKind.Table, t.QualifiedName, DiffStatus.OnlyInSource, BuildCreateTable(t)));
                    continue;
                }
                var tgt = target.Tables[kv.Key];
                // BuildAlterTable returns an empty string when nothing differs, so identical
                // tables add no unit.
                var alter = BuildAlterTable(t, tgt);
                if (alter.Trim().Length > 0)
                    units.Add(new ScriptUnit(DbObjectKind.Table, t.QualifiedName, DiffStatus.Different, alter));
            }

            // 3) Code objects (Views, Functions, Procedures, Triggers) — full replace of definition
            AddModuleUnits(source.Views, target.Views, units);
            // All four code-object kinds share one comparison path. The call order here becomes
            // the order of their statements in the script.
            AddModuleUnits(source.Functions, target.Functions, units);
            AddModuleUnits(source.Procedures, target.Procedures, units);
            AddModuleUnits(source.Triggers, target.Triggers, units);

            return units;
        }

        /// <summary>
        /// Writes columns in ordinal order, then the primary key, then other indexes, then foreign
        /// keys. For example, columns id int NOT NULL AUTO_INCREMENT and name varchar(50) NULL with
        /// a key on id give two column lines followed by "PRIMARY KEY (`id`)".
        /// </summary>
        private string BuildCreateTable(TableModel t)
        {
            var sb = new StringBuilder();
            sb.AppendLine("-- Create table " + t.QualifiedName);
            // Only the bare table name is quoted, without a schema, so the statement targets the
            // database chosen by USE.
            sb.AppendLine("CREATE TABLE " + Tick(t.Name) + " (");

            var lines = new List<string>();
            foreach (var c in SortColumns(t.Columns))
                lines.Add("  " + BuildColumnDefinition(c));

            var pk = FindPrimaryKey(t);
            if (pk != null)
                lines.Add("  PRIMARY KEY (" + JoinKeyColumns(pk.KeyColumns) + ")");

            foreach (var ix in t.Indexes)
            {
                // The primary key was already written from FindPrimaryKey above, so it is skipped
                // here to avoid a duplicate.
                if (ix.IsPrimaryKey) continue;
                var kw = ix.IsUnique ? "UNIQUE KEY" : "KEY";
                lines.Add("  " + kw + " " + Tick(ix.Name) + " (" + JoinKeyColumns(ix.KeyColumns) + ")");
            }

            foreach (var fk in t.ForeignKeys)
                lines.Add("  " + BuildForeignKeyClause(fk));

            // Joining the lines means only the separators carry commas, and the last definition
            // line has none before ");".
            sb.AppendLine(string.Join(",\r\n", lines.ToArray()));
            sb.AppendLine(");");
            return sb.ToString();
        }

        /// <summary>
        /// Collects every change as one clause of a single ALTER TABLE: column ADD, MODIFY and
        /// DROP, index changes, primary key changes, then foreign key ADD and DROP. It returns ""
        /// when no clause was collected.
        /// </summary>
        private string BuildAlterTable(TableModel s, TableModel t)
        {
            var addDrop = new List<string>();
            // Both column maps are keyed by lower-case names, so "Name" and "name" count as the
            // same column.
            var srcCols = IndexColumnsByName(s);
            var tgtCols = IndexColumnsByName(t);

            // columns needing ADD / MODIFY
            foreach (var c in SortColumns(s.Columns))
            {
                if (!tgtCols.ContainsKey(c.Name.ToLowerInvariant()))
                {
                    addDrop.Add("  ADD COLUMN " + BuildColumnDefinition(c));
                    continue;
                }
                var tc = tgtCols[c.Name.ToLowerInvariant()];
                if (ColumnDiffers(c, tc))
                    addDrop.Add("  MODIFY COLUMN " + BuildColumnDefinition(c));
            }
            // Target columns with no source column of the same name, ignoring case, are dropped.
            foreach (var c in t.Columns)
            {
                if (!srcCols.ContainsKey(c.Name.ToLowerInvariant()))
                    addDrop.Add("  DROP COLUMN " + Tick(c.Name));
            }

            // indexes
            var tgtIdx = IndexesByName(t);
            // Both index maps ignore case in names. Primary keys are skipped in these loops and
            // handled by the primary-key block below.
            var srcIdx = IndexesByName(s);
            foreach (var kv in srcIdx)
            {
                var ix = kv.Value;
                if (ix.IsPrimaryKey) continue;
                if (!tgtIdx.ContainsKey(kv.Key))
                {
                    var kw = ix.IsUnique ? "ADD UNIQUE INDEX" : "ADD INDEX";
                    addDrop.Add("  " + kw + " " + Tick(ix.Name) + " (" + JoinKeyColumns(ix.KeyColumns) + ")");
                    continue;
                }
                // A same-named index whose uniqueness or column list changed is dropped and
                // re-added. For example, target ix_a on (a) and source ix_a on (a, b) give "DROP
                // INDEX `ix_a`" followed by "ADD INDEX `ix_a` (`a`, `b`)".
                if (IndexSignature(ix) != IndexSignature(tgtIdx[kv.Key]))
                {
                    addDrop.Add("  DROP INDEX " + Tick(ix.Name));
                    var kw = ix.IsUnique ? "ADD UNIQUE INDEX" : "ADD INDEX";
                    addDrop.Add("  " + kw + " " + Tick(ix.Name)
                        + " (" + JoinKeyColumns(ix.KeyColumns) + ")");
                }
            }
            // Non-primary indexes that exist only in the target are dropped.
            foreach (var kv in tgtIdx)
            {
                if (!kv.Value.IsPrimaryKey && !srcIdx.ContainsKey(kv.Key))
                    addDrop.Add("  DROP INDEX " + Tick(kv.Value.Name));
            }

            // primary key
            var srcPk = FindPrimaryKey(s);
            var tgtPk = FindPrimaryKey(t);
            // The second test only runs when both keys exist: a one-sided null already makes the
            // first test true, and when both are null srcPk != null is false. For example, source
            // key (id) with no target key gives only ADD PRIMARY KEY.
            if ((srcPk == null) != (tgtPk == null)
                || (srcPk != null && !StringEq(JoinKeyColumns(srcPk.KeyColumns), JoinKeyColumns(tgtPk.KeyColumns))))
            {
                if (tgtPk != null) addDrop.Add("  DROP PRIMARY KEY");
                if (srcPk != null) addDrop.Add("  ADD PRIMARY KEY (" + JoinKeyColumns(srcPk.KeyColumns) + ")");
            }

            // foreign keys
            var tgtFk = ForeignKeysByName(t);
            // Foreign keys are matched by name alone, ignoring case. A same-named key with
            // different columns or actions produces no clause.
            var srcFk = ForeignKeysByName(s);
            foreach (var kv in srcFk)
            {
                if (!tgtFk.ContainsKey(kv.Key))
                    addDrop.Add("  ADD " + BuildForeignKeyClause(kv.Value));
            }
            foreach (var kv in tgtFk)
            {
                if (!srcFk.ContainsKey(kv.Key))
                    addDrop.Add("  DROP FOREIGN KEY " + Tick(kv.Value.Name));
            }

            // An empty string tells GenerateUnits that the table needs no unit.
            if (addDrop.Count == 0) return "";

            var sb = new StringBuilder();
            sb.AppendLine("-- Alter table " + s.QualifiedName);
            sb.AppendLine("ALTER TABLE " + Tick(s.Name));
            // The clauses are comma-joined and one semicolon ends the whole statement.
            sb.AppendLine(string.Join(",\r\n", addDrop.ToArray()) + ";");
            return sb.ToString();
        }

        /// <summary>
        /// Produces one column clause used by both CREATE TABLE and ALTER TABLE. For example,
        /// column qty of type int, not nullable, with default 0 becomes "`qty` int NOT NULL DEFAULT
        /// 0".
        /// </summary>
        private string BuildColumnDefinition(ColumnModel c)
        {
            var sb = new StringBuilder();
            sb.Append(Tick(c.Name)).Append(" ");

            // Generated columns take the STORED form. Collation, nullability, default and
            // AUTO_INCREMENT are not written on this path.
            if (c.IsComputed && !string.IsNullOrEmpty(c.ComputedDefinition))
            {
                // MySQL generated column syntax; the data type is written when known.
                if (!string.IsNullOrEmpty(c.DataType))
                    sb.Append(c.DataType).Append(" ");
                sb.Append("GENERATED ALWAYS AS (").Append(c.ComputedDefinition).Append(") STORED");
                return sb.ToString();
            }

            sb.Append(c.DataType);
            if (!string.IsNullOrEmpty(c.Collation))
                sb.Append(" COLLATE ").Append(c.Collation);
            sb.Append(c.IsNullable ? " NULL" : " NOT NULL");
            // The default text is appended verbatim, so it must already be valid MySQL, such as a
            // quoted literal or an expression.
            if (!string.IsNullOrEmpty(c.DefaultDefinition))
                sb.Append(" DEFAULT ").Append(c.DefaultDefinition);
            if (c.IsIdentity)
                sb.Append(" AUTO_INCREMENT");
            return sb.ToString();
        }

        /// <summary>
        /// Builds a named constraint clause. The referenced table is written by bare name, without
        /// a schema.
        /// </summary>
        private string BuildForeignKeyClause(ForeignKeyModel fk)
        {
            var sb = new StringBuilder();
            sb.Append("CONSTRAINT ").Append(Tick(fk.Name)).Append(" FOREIGN KEY (");
            sb.Append(JoinPlainColumns(fk.Columns)).Append(") REFERENCES ");
            sb.Append(Tick(fk.ReferencedTable)).Append(" (").Append(JoinPlainColumns(fk.ReferencedColumns)).Append(")");
            // NO_ACTION is left out, and other actions have underscores turned into spaces:
            // "SET_NULL" becomes "ON DELETE SET NULL".
            if (!string.IsNullOrEmpty(fk.OnDelete) && fk.OnDelete != "NO_ACTION")
                sb.Append(" ON DELETE ").Append(fk.OnDelete.Replace('_', ' '));
            if (!string.IsNullOrEmpty(fk.OnUpdate) && fk.OnUpdate != "NO_ACTION")
                sb.Append(" ON UPDATE ").Append(fk.OnUpdate.Replace('_', ' '));
            return sb.ToString();
        }

        //----------------------------------------------------------------
        // code-object helpers
        //----------------------------------------------------------------
        private void AddModuleUnits(
            Dictionary<string, ModuleModel> source, Dictionary<string, ModuleModel> target,
            List<ScriptUnit> units)
        {
            // Excluded objects and objects whose normalised definitions match are skipped. Any
            // other object is re-created whole, marked Different if the target has it and
            // OnlyInSource if not.
            foreach (var kv in source)
            {
                var m = kv.Value;
                if (_options.IsExcluded(m.Schema, m.QualifiedName)) continue;

                bool exists = target.ContainsKey(kv.Key);
                if (exists && !DefinitionDiffers(m, target[kv.Key]))
                    continue;

                units.Add(new ScriptUnit(m.Kind, m.QualifiedName,
                    exists ? DiffStatus.Different : DiffStatus.OnlyInSource,
                    BuildModuleSql(m)));
            }
        }

        /// <summary>
        /// Views are redefined in place with CREATE OR REPLACE. Triggers, functions and procedures
        /// are dropped and re-created inside a DELIMITER block.
        /// </summary>
        private string BuildModuleSql(ModuleModel m)
        {
            var sb = new StringBuilder();
            sb.AppendLine("-- " + m.Kind + " " + m.QualifiedName);

            if (m.Kind == DbObjectKind.View)
            {
                // CREATE OR REPLACE VIEW is the reliable MySQL idiom for re-definition
                var def = m.Definition.Trim();
                // The rewrite is skipped whenever "OR REPLACE" appears anywhere in the definition,
                // in any letter case. For example, "CREATE ALGORITHM=UNDEFINED VIEW v AS ..."
                // becomes "CREATE OR REPLACE ALGORITHM=UNDEFINED VIEW v AS ...".
                if (def.StartsWith("CREATE", StringComparison.OrdinalIgnoreCase)
                    && def.IndexOf("OR REPLACE", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    // rewrite "CREATE [ALGORITHM=...] VIEW" → "CREATE OR REPLACE [ALGORITHM=...] VIEW"
                    def = "CREATE OR REPLACE" + def.Substring("CREATE".Length);
                }
                // Trailing semicolons are removed and one is added back, so the view ends with
                // exactly one.
                sb.AppendLine(def.TrimEnd().TrimEnd(';') + ";");
                return sb.ToString();
            }

            // Any kind that is not a trigger or function is treated as a procedure.
            string kind = m.Kind == DbObjectKind.Trigger ? "TRIGGER"
                : (m.Kind == DbObjectKind.Function ? "FUNCTION" : "PROCEDURE");

            sb.AppendLine("DROP " + kind + " IF EXISTS " + Tick(m.Name) + ";");
            // Switching the client delimiter to $$ keeps semicolons inside the routine body from
            // ending the statement early. The body's own trailing semicolon is removed first and
            // the block is closed by $$.
            sb.AppendLine("DELIMITER $$");
            sb.AppendLine(m.Definition.Trim().TrimEnd(';'));
            sb.AppendLine("$$");
            sb.AppendLine("DELIMITER ;");
            return sb.ToString();
        }

        /// <summary>
        /// Every drop uses IF EXISTS and the bare object name. Excluded objects are skipped, and
        /// each statement is marked OnlyInTarget so Generate can filter drops out.
        /// </summary>
        private void AddDropUnits(SchemaModel source, SchemaModel target, List<ScriptUnit> units)
        {
            foreach (var kv in target.Triggers)
                if (!source.Triggers.ContainsKey(kv.Key) && !_options.IsExcluded(kv.Value.Schema, kv.Value.QualifiedName))
                    units.Add(new ScriptUnit(DbObjectKind.Trigger, kv.Value.QualifiedName, DiffStatus.OnlyInTarget,
                        "DROP TRIGGER IF EXISTS " + Tick(kv.Value.Name) + ";"));
            foreach (var kv in target.Procedures)
                if (!source.Procedures.ContainsKey(kv.Key) && !_options.IsExcluded(kv.Value.Schema, kv.Value.QualifiedName))
                    units.Add(new ScriptUnit(DbObjectKind.StoredProcedure, kv.Value.QualifiedName, DiffStatus.OnlyInTarget,
                        "DROP PROCEDURE IF EXISTS " + Tick(kv.Value.Name) + ";"));
            foreach (var kv in target.Functions)
                if (!source.Functions.ContainsKey(kv.Key) && !_options.IsExcluded(kv.Value.Schema, kv.Value.QualifiedName))
                    units.Add(new ScriptUnit(DbObjectKind.Function, kv.Value.QualifiedName, DiffStatus.OnlyInTarget,
                        "DROP FUNCTION IF EXISTS " + Tick(kv.Value.Name) + ";"));
            foreach (var kv in target.Views)
                if (!source.Views.ContainsKey(kv.Key) && !_options.IsExcluded(kv.Value.Schema, kv.Value.QualifiedName))
                    units.Add(new ScriptUnit(DbObjectKind.View, kv.Value.QualifiedName, DiffStatus.OnlyInTarget,
                        "DROP VIEW IF EXISTS " + Tick(kv.Value.Name) + ";"));
            foreach (var kv in target.Tables)
                if (!source.Tables.ContainsKey(kv.Key) && !_options.IsExcluded(kv.Value.Schema, kv.Value.QualifiedName))
                    units.Add(new ScriptUnit(DbObjectKind.Table, kv.Value.QualifiedName, DiffStatus.OnlyInTarget,
                        "DROP TABLE IF EXISTS " + Tick(kv.Value.Name) + ";"));
        }

        //----------------------------------------------------------------
        // diff helpers
        //----------------------------------------------------------------
        private bool DefinitionDiffers(ModuleModel a, ModuleModel b)
        {
            // Two definitions count as equal when their Normalize outputs match exactly.
            var na = Normalize(a.Definition);
            var nb = Normalize(b.Definition);
            return na != nb;
        }

        private string Normalize(string s)
        {
            if (s == null) return "";
            // In whitespace-ignoring mode, runs of spaces, tabs and line breaks collapse to single
            // spaces and the text is lower-cased. So "SELECT  a\nFROM t" and "select a from t"
            // compare equal.
            if (_options.IgnoreWhitespaceInDefinitions)
            {
                var normalized = s.Split(new[] { ' ', '\t', '\r', '\n' },
                    StringSplitOptions.RemoveEmptyEntries);
                return string.Join(" ", normalized).ToLowerInvariant();
            }
            // Otherwise only the outer whitespace is trimmed, so letter case and inner spacing
            // still count as differences.
            return s.Trim();
        }

        /// <summary>
        /// Compares type, nullability, default, identity and, unless ignored, collation. Text
        /// compares ignore case and treat null as empty. Ordinal position and generated-column
        /// definitions are not compared.
        /// </summary>
        private bool ColumnDiffers(ColumnModel a, ColumnModel b)
        {
            if (!StringEq(a.DataType, b.DataType)) return true;
            if (a.IsNullable != b.IsNullable) return true;
            if (!StringEq(N(a.DefaultDefinition), N(b.DefaultDefinition))) return true;
            if (a.IsIdentity != b.IsIdentity) return true;
            if (!_options.IgnoreColumnCollation && !StringEq(N(a.Collation), N(b.Collation))) return true;
            return false;
        }

        private static string IndexSignature(IndexModel ix)
        {
            // A unique index on a, b gives "U:a,b". Column order and any ASC/DESC suffixes are
            // part of the signature, and callers compare signatures case-sensitively.
            return (ix.IsUnique ? "U:" : "N:") + string.Join(",", ix.KeyColumns.ToArray());
        }

        //----------------------------------------------------------------
        // structural helpers
        //----------------------------------------------------------------
        private static Dictionary<string, ColumnModel> IndexColumnsByName(TableModel t)
        {
            var d = new Dictionary<string, ColumnModel>();
            // If two columns differ only in case, the later one overwrites the earlier.
            foreach (var c in t.Columns) d[c.Name.ToLowerInvariant()] = c;
            return d;
        }

        private static Dictionary<string, IndexModel> IndexesByName(TableModel t)
        {
            var d = new Dictionary<string, IndexModel>(StringComparer.OrdinalIgnoreCase);
            // Names are matched ignoring case, and a repeated name keeps the last index.
            foreach (var ix in t.Indexes) d[ix.Name] = ix;
            return d;
        }

        private static Dictionary<string, ForeignKeyModel> ForeignKeysByName(TableModel t)
        {
            var d = new Dictionary<string, ForeignKeyModel>(StringComparer.OrdinalIgnoreCase);
            foreach (var fk in t.ForeignKeys) d[fk.Name] = fk;
            return d;
        }

        private static IndexModel FindPrimaryKey(TableModel t)
        {
            // Returns the first index flagged as primary, or null if there is none.
            foreach (var ix in t.Indexes)
                if (ix.IsPrimaryKey) return ix;
            return null;
        }

        private static List<ColumnModel> SortColumns(List<ColumnModel> cols)
        {
            // Sorting a copy leaves the model's own column list untouched. List.Sort is not
            // stable, so columns with equal ordinals may come out in any order.
            var list = new List<ColumnModel>(cols);
            list.Sort((a, b) => a.OrdinalPosition.CompareTo(b.OrdinalPosition));
            return list;
        }

        /// <summary>Formats a key column list that may carry ASC/DESC suffixes.</summary>
        private string JoinKeyColumns(List<string> keyColumns)
        {
            // Each entry may end with " ASC" or " DESC". DESC is kept, and ASC is dropped because
            // it is the default. For example, "created_at desc" becomes "`created_at` DESC", while
            // "first name" stays one quoted name because "name" is not a sort word.
            var parts = new List<string>();
            foreach (var k in keyColumns)
            {
                string col = k;
                string order = "";
                int space = k.LastIndexOf(' ');
                // Requiring space > 0 means a space at the very start is never treated as the
                // separator.
                if (space > 0)
                {
                    string o = k.Substring(space + 1).ToUpperInvariant();
                    if (o == "ASC" || o == "DESC")
                    {
                        col = k.Substring(0, space);
                        if (o == "DESC") order = " DESC";
                    }
                }
                parts.Add(Tick(col) + order);
            }
            return string.Join(", ", parts.ToArray());
        }

        /// <summary>Formats a plain (FK) column list where each name is quoted as-is.</summary>
        private string JoinPlainColumns(List<string> columns)
        {
            // Foreign key column names are quoted whole, with no sort-suffix parsing.
            var parts = new List<string>();
            foreach (var c in columns) parts.Add(Tick(c));
            return string.Join(", ", parts.ToArray());
        }

        private static string N(string s) { return s ?? ""; }

        private static bool StringEq(string a, string b)
        {
            // Null and empty compare equal, and letter case is ignored.
            return string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);
        }

        private static string Safe(string s)
        {
            return s == null ? "" : s.Replace("\r", " ").Replace("\n", " ");
        }

        /// <summary>Backtick-quote a MySQL identifier defensively (reserved words, spaces).</summary>
        private static string Tick(string name)
        {
            // A null name gives an empty quoted identifier. Embedded backticks are doubled, so a`b
            // becomes `a``b`.
            if (name == null) return "``";
            return "`" + name.Replace("`", "``") + "`";
        }
    }
}
