/*
 * Turns a comparison of two schema models into Oracle DDL that reshapes the target until it
 * matches the source. GenerateUnits walks both models and builds a flat, ordered list of
 * ScriptUnit entries, each holding one object's SQL and its DiffStatus. Drops of target-only
 * objects come first, then tables, sequences and synonyms, then views, functions, procedures and
 * triggers. Generate puts the BuildHeader banner in front and joins the units, leaving out drops
 * when the options say to. Render builds the CREATE text for one object on its own, and the
 * ComparisonOptions instance controls exclusions, drops and whitespace handling.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SchemaComparison.Engine
{
    /// <summary>
    /// Builds an ordered, executable Oracle script that converts the target schema
    /// into the source schema so the two become identical.
    /// </summary>
    public class OracleScriptGenerator : IObjectSqlRenderer
    {
        // Object-level SQL (one object per snippet for common types).
        // Oracle has no SQL-standard USE; executes in the current session schema.
        public string Render(DbObjectKind kind, SchemaModel model, string qualifiedName)
        {
            // The lookup key is the lowercased qualified name, so it finds an object only if the
            // model's dictionary stores that exact lowercased form. A null name becomes the empty
            // string rather than throwing.
            string key = (qualifiedName ?? "").ToLowerInvariant();
            switch (kind)
            {
                // A table the model does not hold yields an empty string, as do the sequence and
                // synonym branches and any unhandled kind. Callers can therefore treat "" as
                // "nothing to show".
                case DbObjectKind.Table: if (!model.Tables.ContainsKey(key)) return "";
                    // Reuses the full CREATE TABLE builder, so the text also carries the separate
                    // index and foreign key statements. StripLeadingComments drops the "-- Create
                    // table" banner line that BuildCreateTable writes.
                    return ObjectTextRenderer.StripLeadingComments(BuildCreateTable(model.Tables[key]));
                case DbObjectKind.View: return ObjectTextRenderer.ModuleDefinition(model.Views, key);
                case DbObjectKind.StoredProcedure: return ObjectTextRenderer.ModuleDefinition(model.Procedures, key);
                case DbObjectKind.Function: return ObjectTextRenderer.ModuleDefinition(model.Functions, key);
                case DbObjectKind.Trigger: return ObjectTextRenderer.ModuleDefinition(model.Triggers, key);
                case DbObjectKind.Sequence: if (!model.Sequences.ContainsKey(key)) return "";
                    return ObjectTextRenderer.StripLeadingComments(BuildCreateSequence(model.Sequences[key]));
                case DbObjectKind.Synonym:
                    if (!model.Synonyms.ContainsKey(key)) return "";
                    var sy = model.Synonyms[key];
                    // Matches the synonym unit text in GenerateUnits but without its comment line.
                    // The base object is appended exactly as stored, without quoting.
                    return "CREATE OR REPLACE SYNONYM " + QName(sy.Schema, sy.Name) + " FOR " + sy.BaseObject + ";";
                default: return "";
            }
        }

        /// <summary>
        /// Shared by every build step: it decides exclusions, whether drops are emitted, and how
        /// module definitions are compared.
        /// </summary>
        private readonly ComparisonOptions _options;
        public OracleScriptGenerator(ComparisonOptions options)
        {
            // A null argument falls back to default options, so _options is never null in the rest
            // of the class.
            _options = options ?? new ComparisonOptions();
        }

        /// <summary>
        /// Produces the complete script text: the header first, then each kept unit's SQL in the
        /// order GenerateUnits returns it, with one blank line after each. If every unit is
        /// skipped, or there are none, a single "-- No schema changes required." line follows the
        /// header.
        /// </summary>
        public string Generate(SchemaModel source, SchemaModel target, ComparisonResult result)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(BuildHeader(source, target));
            List<ScriptUnit> units = GenerateUnits(source, target, result);
            bool any = false;
            foreach (ScriptUnit u in units)
            {
                // Drops are still built by GenerateUnits so a UI can list them, but they are left
                // out of the script unless IncludeDropsForTargetOnlyObjects is set.
                if (u.Status == DiffStatus.OnlyInTarget && !_options.IncludeDropsForTargetOnlyObjects)
                    continue;
                // Trailing whitespace and newlines are trimmed so that every unit is separated by
                // exactly one blank line, whatever its SQL ends with.
                sb.AppendLine(u.Sql.TrimEnd());
                sb.AppendLine();
                any = true;
            }
            if (!any)
                sb.AppendLine("-- No schema changes required.");
            return sb.ToString();
        }

        /// <summary>Script header banner + session schema statement.</summary>
        public string BuildHeader(SchemaModel source, SchemaModel target)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("-- ============================================================");
            sb.AppendLine("-- Schema synchronisation script (Oracle)");
            sb.AppendLine("-- Direction : make target match source");
            // Safe turns line breaks into spaces, so a database name cannot spill past the "--"
            // comment prefix onto a line that would run as SQL.
            sb.AppendLine("-- Source    : " + Safe(source.DatabaseName));
            sb.AppendLine("-- Target    : " + Safe(target.DatabaseName));
            sb.AppendLine("-- Generated : " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC");
            sb.AppendLine("-- Review every statement before running it against a live database.");
            sb.AppendLine("-- ============================================================");
            sb.AppendLine();

            // The statement is written only when the target has a name. Later names are
            // schema-qualified only when a model object has a schema, so unqualified objects
            // resolve against this session schema.
            if (!String.IsNullOrEmpty(target.DatabaseName))
            {
                sb.AppendLine("ALTER SESSION SET CURRENT_SCHEMA = " + Quote(target.DatabaseName) + ";");
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>Ordered flat list of per-object script units (what the UI shows file by file).</summary>
        public List<ScriptUnit> GenerateUnits(SchemaModel source, SchemaModel target, ComparisonResult result)
        {
            // The order of additions is the order of execution. Dependent objects such as triggers
            // and views are dropped before the tables they rely on, and tables are created before
            // the modules that reference them.
            List<ScriptUnit> units = new List<ScriptUnit>();

            // 1. Drops of target-only objects first.
            AddDropUnits(source, target, units);

            // 2. Tables.
            foreach (KeyValuePair<string, TableModel> kv in source.Tables)
            {
                TableModel st = kv.Value;
                // Excluded objects are skipped here, and the same check guards sequences,
                // synonyms, modules and every drop.
                if (_options.IsExcluded(st.Schema, st.QualifiedName))
                    continue;

                // Source and target tables are matched by their dictionary key, not by the
                // QualifiedName property.
                if (!target.Tables.ContainsKey(kv.Key))
                {
                    units.Add(new ScriptUnit(DbObjectKind.Table, st.QualifiedName,
                        DiffStatus.OnlyInSource, BuildCreateTable(st)));
                }
                else
                {
                    string alter = BuildAlterTable(st, target.Tables[kv.Key]);
                    // BuildAlterTable returns "" when nothing differs, so tables that are
                    // identical produce no unit at all.
                    if (alter.Trim().Length > 0)
                        units.Add(new ScriptUnit(DbObjectKind.Table, st.QualifiedName, DiffStatus.Different, alter));
                }
            }

            // 3. Sequences.
            foreach (KeyValuePair<string, SequenceModel> kv in source.Sequences)
            {
                SequenceModel ss = kv.Value;
                if (_options.IsExcluded(ss.Schema, ss.QualifiedName)) continue;
                // Only missing sequences are created. A sequence present in both models is not
                // compared, so differing START or INCREMENT values yield no unit.
                if (!target.Sequences.ContainsKey(kv.Key))
                    units.Add(new ScriptUnit(DbObjectKind.Sequence, ss.QualifiedName,
                        DiffStatus.OnlyInSource, BuildCreateSequence(ss)));
            }

            // 4. Synonyms.
            foreach (KeyValuePair<string, SynonymModel> kv in source.Synonyms)
            {
                SynonymModel ss = kv.Value;
                if (_options.IsExcluded(ss.Schema, ss.QualifiedName)) continue;
                bool exists = target.Synonyms.ContainsKey(kv.Key);
                // A synonym counts as different only when its base object text differs, ignoring
                // case. For example, "HR.EMP" and "hr.emp" are treated as the same.
                bool differs = exists && !StringEq(target.Synonyms[kv.Key].BaseObject, ss.BaseObject);
                if (!exists || differs)
                {
                    // The comment line says Replace or Create, but both use CREATE OR REPLACE, so
                    // the same statement works whether or not the synonym already exists.
                    string sq = "-- " + (differs ? "Replace" : "Create") + " synonym " + ss.QualifiedName + "\r\n"
                                + "CREATE OR REPLACE SYNONYM " + QName(ss.Schema, ss.Name) + " FOR " + ss.BaseObject + ";";
                    units.Add(new ScriptUnit(DbObjectKind.Synonym, ss.QualifiedName,
                        exists ? DiffStatus.Different : DiffStatus.OnlyInSource, sq));
                }
            }

            // 5. Views / functions / procedures / triggers (in order).
            AddModuleUnits(source.Views, target.Views, units, false);
            // The last argument selects PL/SQL output. Functions, procedures and triggers get a
            // "/" terminator line, while views end with a semicolon.
            AddModuleUnits(source.Functions, target.Functions, units, true);
            AddModuleUnits(source.Procedures, target.Procedures, units, true);
            AddModuleUnits(source.Triggers, target.Triggers, units, true);

            return units;
        }

        /// <summary>
        /// Writes the columns in ordinal order and puts the primary key inline as the last item in
        /// the column list. Secondary indexes and foreign keys follow as separate statements after
        /// the closing parenthesis.
        /// </summary>
        private string BuildCreateTable(TableModel t)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("-- Create table " + t.QualifiedName);
            sb.AppendLine("CREATE TABLE " + QName(t.Schema, t.Name) + " (");

            List<string> lines = new List<string>();
            foreach (ColumnModel c in SortColumns(t.Columns))
                lines.Add("  " + BuildColumnDefinition(c));

            // Primary key constraint.
            IndexModel pk = FindPrimaryKey(t);
            // A table with no primary key index gets no constraint line. When several indexes are
            // flagged as primary, FindPrimaryKey picks the first one.
            if (pk != null)
            {
                // An unnamed key produces a bare "PRIMARY KEY (...)", which leaves Oracle to name
                // the constraint itself.
                string pkName = String.IsNullOrEmpty(pk.Name) ? null : pk.Name;
                lines.Add("  " + (pkName != null ? "CONSTRAINT " + Quote(pkName) + " " : "")
                          + "PRIMARY KEY (" + JoinKeyColumns(pk.KeyColumns) + ")");
            }

            // Items are joined with a comma and a line break, so the last item has no trailing
            // comma. For example, two columns and a key give "col1,", "col2," and then the key
            // line.
            sb.AppendLine(String.Join(",\r\n", lines.ToArray()));
            sb.AppendLine(");");

            // Other indexes.
            foreach (IndexModel ix in t.Indexes)
            {
                // The primary key is already inside the CREATE TABLE, so only the other indexes
                // get CREATE INDEX statements here.
                if (ix.IsPrimaryKey) continue;
                sb.AppendLine(BuildCreateIndex(t, ix));
            }

            // Foreign keys.
            foreach (ForeignKeyModel fk in t.ForeignKeys)
                sb.AppendLine("ALTER TABLE " + QName(t.Schema, t.Name) + " ADD " + BuildForeignKeyClause(fk) + ";");

            return sb.ToString();
        }

        /// <summary>
        /// Compares source table s with target table t and lists statements in dependency order.
        /// First it adds or modifies columns, then handles the primary key, then creates, recreates
        /// or drops indexes, then adds or drops foreign keys, and drops columns last. It returns ""
        /// when no statement is needed.
        /// </summary>
        private string BuildAlterTable(TableModel s, TableModel t)
        {
            List<string> stmts = new List<string>();
            string tbl = QName(s.Schema, s.Name);

            // Columns are keyed by lowercased name, so "Qty" and "QTY" count as the same column.
            // If a table has duplicates that differ only in case, the later one wins.
            Dictionary<string, ColumnModel> tCols = ColumnsByName(t);
            Dictionary<string, ColumnModel> sCols = ColumnsByName(s);

            // Columns to add / modify.
            foreach (ColumnModel sc in SortColumns(s.Columns))
            {
                string key = sc.Name.ToLowerInvariant();
                if (!tCols.ContainsKey(key))
                {
                    stmts.Add("ALTER TABLE " + tbl + " ADD (" + BuildColumnDefinition(sc) + ");");
                }
                else if (ColumnDiffers(sc, tCols[key]))
                {
                    // Modify statements come only from ColumnDiffers, which compares type,
                    // nullability, default and identity. Computed expressions are not compared
                    // there.
                    stmts.Add("ALTER TABLE " + tbl + " MODIFY (" + BuildModifyDefinition(sc, tCols[key]) + ");");
                }
            }

            // Primary key.
            IndexModel sPk = FindPrimaryKey(s);
            IndexModel tPk = FindPrimaryKey(t);
            // The key is rebuilt when only one side has one, or when both have one but their
            // uniqueness or column lists differ. For example, a source key on (id, ver) and a
            // target key on (id) give "U:id,ver" against "U:id", so the target key is dropped and
            // a new one is added.
            if ((sPk == null) != (tPk == null) || (sPk != null && IndexSignature(sPk) != IndexSignature(tPk)))
            {
                if (tPk != null)
                    stmts.Add("ALTER TABLE " + tbl + " DROP PRIMARY KEY;");
                if (sPk != null)
                    stmts.Add("ALTER TABLE " + tbl + " ADD "
                              + (String.IsNullOrEmpty(sPk.Name) ? "" : "CONSTRAINT " + Quote(sPk.Name) + " ")
                              + "PRIMARY KEY (" + JoinKeyColumns(sPk.KeyColumns) + ");");
            }

            // Columns to drop.
            List<string> colDrops = new List<string>();
            // Drops are collected now but appended last, so any index or constraint changes run
            // before the columns disappear.
            foreach (ColumnModel tc in t.Columns)
            {
                if (!sCols.ContainsKey(tc.Name.ToLowerInvariant()))
                    colDrops.Add("ALTER TABLE " + tbl + " DROP COLUMN " + Quote(tc.Name) + ";");
            }

            // Indexes.
            Dictionary<string, IndexModel> tIx = IndexesByName(t);
            Dictionary<string, IndexModel> sIx = IndexesByName(s);
            // Indexes are matched by name, ignoring case. A renamed index therefore shows up as
            // one drop plus one create, not as a change.
            foreach (KeyValuePair<string, IndexModel> kv in sIx)
            {
                if (kv.Value.IsPrimaryKey) continue;
                if (!tIx.ContainsKey(kv.Key))
                {
                    stmts.Add(BuildCreateIndex(s, kv.Value));
                }
                else if (IndexSignature(kv.Value) != IndexSignature(tIx[kv.Key]))
                {
                    // Oracle cannot alter an index's columns or uniqueness in place, so a changed
                    // index is dropped and then created again from the source definition.
                    stmts.Add("DROP INDEX " + QName(s.Schema, kv.Value.Name) + ";");
                    stmts.Add(BuildCreateIndex(s, kv.Value));
                }
            }
            foreach (KeyValuePair<string, IndexModel> kv in tIx)
            {
                if (kv.Value.IsPrimaryKey) continue;
                if (!sIx.ContainsKey(kv.Key))
                    stmts.Add("DROP INDEX " + QName(t.Schema, kv.Value.Name) + ";");
            }

            // Foreign keys.
            Dictionary<string, ForeignKeyModel> tFk = ForeignKeysByName(t);
            Dictionary<string, ForeignKeyModel> sFk = ForeignKeysByName(s);
            // Foreign keys are matched only by name. A key with the same name but different
            // columns or ON DELETE rule creates no statement.
            foreach (KeyValuePair<string, ForeignKeyModel> kv in sFk)
            {
                if (!tFk.ContainsKey(kv.Key))
                    stmts.Add("ALTER TABLE " + tbl + " ADD " + BuildForeignKeyClause(kv.Value) + ";");
            }
            foreach (KeyValuePair<string, ForeignKeyModel> kv in tFk)
            {
                if (!sFk.ContainsKey(kv.Key))
                    stmts.Add("ALTER TABLE " + tbl + " DROP CONSTRAINT " + Quote(kv.Value.Name) + ";");
            }

            // Column drops run after index and constraint changes.
            stmts.AddRange(colDrops);

            // An empty list returns "" without the "-- Alter table" banner, and GenerateUnits
            // relies on that to skip the table.
            if (stmts.Count == 0) return "";

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("-- Alter table " + s.QualifiedName);
            foreach (string st in stmts) sb.AppendLine(st);
            return sb.ToString();
        }

        /// <summary>
        /// For an ordinary column the output is name, type, optional identity clause, optional
        /// default, then NOT NULL when needed. For example, a non-nullable "qty" of NUMBER(10) with
        /// default 0 gives "qty" NUMBER(10) DEFAULT 0 NOT NULL.
        /// </summary>
        private string BuildColumnDefinition(ColumnModel c)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Quote(c.Name)).Append(" ");
            // A computed column with an expression returns at once as a virtual column "name type
            // AS (expr)", so identity, default and nullability are not written for it.
            if (c.IsComputed && !String.IsNullOrEmpty(c.ComputedDefinition))
            {
                sb.Append(c.DataType).Append(" AS (").Append(c.ComputedDefinition).Append(")");
                return sb.ToString();
            }
            sb.Append(c.DataType);
            if (c.IsIdentity)
                sb.Append(" GENERATED BY DEFAULT AS IDENTITY");
            if (!String.IsNullOrEmpty(c.DefaultDefinition))
                sb.Append(" DEFAULT ").Append(c.DefaultDefinition);
            sb.Append(c.IsNullable ? "" : " NOT NULL");
            return sb.ToString();
        }

        /// <summary>
        /// Builds the text inside MODIFY (...) for column c, with t as the target's current column.
        /// Clauses are added only where they are needed to reach the source state.
        /// </summary>
        private string BuildModifyDefinition(ColumnModel c, ColumnModel t)
        {
            if (c.IsComputed && !String.IsNullOrEmpty(c.ComputedDefinition))
                return BuildColumnDefinition(c);
            StringBuilder sb = new StringBuilder();
            sb.Append(Quote(c.Name)).Append(" ").Append(c.DataType);
            // The identity clause is added only when the source column is identity and the target
            // column is not, so an existing identity column is not declared identity a second
            // time.
            if (c.IsIdentity && !t.IsIdentity)
                sb.Append(" GENERATED BY DEFAULT AS IDENTITY");
            if (!String.IsNullOrEmpty(c.DefaultDefinition))
                sb.Append(" DEFAULT ").Append(c.DefaultDefinition);
            // Nullability is written only when it changes, because Oracle rejects a MODIFY that
            // restates a column's current NULL or NOT NULL setting.
            if (c.IsNullable != t.IsNullable)
                sb.Append(c.IsNullable ? " NULL" : " NOT NULL");
            return sb.ToString();
        }

        /// <summary>
        /// The index is created in the table's own schema. Key columns keep their DESC marker
        /// through JoinKeyColumns.
        /// </summary>
        private string BuildCreateIndex(TableModel t, IndexModel ix)
        {
            string uni = ix.IsUnique ? "UNIQUE " : "";
            return "CREATE " + uni + "INDEX " + QName(t.Schema, ix.Name)
                   + " ON " + QName(t.Schema, t.Name)
                   + " (" + JoinKeyColumns(ix.KeyColumns) + ");";
        }

        private string BuildForeignKeyClause(ForeignKeyModel fk)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("CONSTRAINT ").Append(Quote(fk.Name)).Append(" FOREIGN KEY (");
            sb.Append(JoinPlainColumns(fk.Columns)).Append(") REFERENCES ");
            sb.Append(QName(fk.ReferencedSchema, fk.ReferencedTable)).Append(" (").Append(JoinPlainColumns(fk.ReferencedColumns)).Append(")");
            // The ON DELETE clause is written only for rules other than NO_ACTION, with
            // underscores turned into spaces. For example, "SET_NULL" becomes "ON DELETE SET
            // NULL", while a null or empty rule adds nothing.
            if (!String.IsNullOrEmpty(fk.OnDelete) && fk.OnDelete != "NO_ACTION")
                sb.Append(" ON DELETE ").Append(fk.OnDelete.Replace('_', ' '));
            return sb.ToString();
        }

        private string BuildCreateSequence(SequenceModel s)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("-- Create sequence " + s.QualifiedName);
            // Each optional clause appears only when its value is non-empty, and Oracle defaults
            // apply to any clause left out. CYCLE or NOCYCLE is always written, so the cycling
            // setting is always explicit.
            sb.Append("CREATE SEQUENCE " + QName(s.Schema, s.Name));
            if (!String.IsNullOrEmpty(s.StartValue)) sb.Append(" START WITH " + s.StartValue);
            if (!String.IsNullOrEmpty(s.Increment)) sb.Append(" INCREMENT BY " + s.Increment);
            if (!String.IsNullOrEmpty(s.MinValue)) sb.Append(" MINVALUE " + s.MinValue);
            if (!String.IsNullOrEmpty(s.MaxValue)) sb.Append(" MAXVALUE " + s.MaxValue);
            sb.Append(s.IsCycling ? " CYCLE" : " NOCYCLE");
            sb.Append(";");
            return sb.ToString();
        }

        /// <summary>
        /// Adds a unit for each source module that is missing from the target or whose normalized
        /// definition differs. Modules found only in the target are handled by AddDropUnits.
        /// </summary>
        private void AddModuleUnits(Dictionary<string, ModuleModel> source,
                                    Dictionary<string, ModuleModel> target,
                                    List<ScriptUnit> units, bool plsql)
        {
            foreach (KeyValuePair<string, ModuleModel> kv in source)
            {
                ModuleModel sm = kv.Value;
                if (_options.IsExcluded(sm.Schema, sm.QualifiedName)) continue;

                bool exists = target.ContainsKey(kv.Key);
                // What counts as "differs" depends on IgnoreWhitespaceInDefinitions, through
                // Normalize.
                bool differs = exists && DefinitionDiffers(sm, target[kv.Key]);
                if (!exists || differs)
                {
                    string sq = BuildModuleSql(sm, plsql);
                    units.Add(new ScriptUnit(sm.Kind, sm.QualifiedName,
                        exists ? DiffStatus.Different : DiffStatus.OnlyInSource, sq));
                }
            }
        }

        private string BuildModuleSql(ModuleModel m, bool plsql)
        {
            StringBuilder sb = new StringBuilder();
            // The banner uses the module's Kind value and qualified name, so its wording follows
            // how that enum value converts to text.
            sb.AppendLine("-- " + m.Kind + " " + m.QualifiedName);

            if (!plsql)
            {
                // Standard CREATE form (VIEW).
                string def = m.Definition.Trim();
                // A definition that starts with CREATE but has no OR REPLACE is rewritten so it
                // can run over an existing view. Substring(6) removes the six letters "CREATE", so
                // "CREATE VIEW v AS ..." becomes "CREATE OR REPLACE VIEW v AS ...". The OR REPLACE
                // check scans the whole text, not just the start.
                if (def.StartsWith("CREATE", StringComparison.OrdinalIgnoreCase) &&
                    def.IndexOf("OR REPLACE", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    def = "CREATE OR REPLACE" + def.Substring(6);
                }
                // Every trailing semicolon is removed and exactly one is added back, so "...;;"
                // ends up as "...;".
                sb.AppendLine(def.TrimEnd().TrimEnd(';') + ";");
                return sb.ToString();
            }

            // PL/SQL functions/procedures/triggers are terminated with a "/" line.
            sb.AppendLine(m.Definition.Trim().TrimEnd('/').TrimEnd());
            sb.AppendLine("/");
            return sb.ToString();
        }

        private void AddDropUnits(SchemaModel source, SchemaModel target, List<ScriptUnit> units)
        {
            // Drop order is triggers, procedures, functions, views, synonyms, sequences, then
            // tables, so objects that may depend on a table are removed before the table itself.
            foreach (KeyValuePair<string, ModuleModel> kv in target.Triggers)
                if (!source.Triggers.ContainsKey(kv.Key) && !_options.IsExcluded(kv.Value.Schema, kv.Value.QualifiedName))
                    units.Add(new ScriptUnit(DbObjectKind.Trigger, kv.Value.QualifiedName, DiffStatus.OnlyInTarget,
                        "DROP TRIGGER " + QName(kv.Value.Schema, kv.Value.Name) + ";"));

            foreach (KeyValuePair<string, ModuleModel> kv in target.Procedures)
                if (!source.Procedures.ContainsKey(kv.Key) && !_options.IsExcluded(kv.Value.Schema, kv.Value.QualifiedName))
                    units.Add(new ScriptUnit(DbObjectKind.StoredProcedure, kv.Value.QualifiedName,
                        DiffStatus.OnlyInTarget, "DROP PROCEDURE " + QName(kv.Value.Schema, kv.Value.Name) + ";"));

            foreach (KeyValuePair<string, ModuleModel> kv in target.Functions)
                if (!source.Functions.ContainsKey(kv.Key) && !_options.IsExcluded(kv.Value.Schema, kv.Value.QualifiedName))
                    units.Add(new ScriptUnit(DbObjectKind.Function, kv.Value.QualifiedName,
                        DiffStatus.OnlyInTarget, "DROP FUNCTION " + QName(kv.Value.Schema, kv.Value.Name) + ";"));

            foreach (KeyValuePair<string, ModuleModel> kv in target.Views)
                if (!source.Views.ContainsKey(kv.Key) && !_options.IsExcluded(kv.Value.Schema, kv.Value.QualifiedName))
                    units.Add(new ScriptUnit(DbObjectKind.View, kv.Value.QualifiedName,
                        DiffStatus.OnlyInTarget, "DROP VIEW " + QName(kv.Value.Schema, kv.Value.Name) + ";"));

            foreach (KeyValuePair<string, SynonymModel> kv in target.Synonyms)
                if (!source.Synonyms.ContainsKey(kv.Key) && !_options.IsExcluded(kv.Value.Schema, kv.Value.QualifiedName))
                    units.Add(new ScriptUnit(DbObjectKind.Synonym, kv.Value.QualifiedName,
                        DiffStatus.OnlyInTarget, "DROP SYNONYM " + QName(kv.Value.Schema, kv.Value.Name) + ";"));

            foreach (KeyValuePair<string, SequenceModel> kv in target.Sequences)
                if (!source.Sequences.ContainsKey(kv.Key) && !_options.IsExcluded(kv.Value.Schema, kv.Value.QualifiedName))
                    units.Add(new ScriptUnit(DbObjectKind.Sequence, kv.Value.QualifiedName,
                        DiffStatus.OnlyInTarget, "DROP SEQUENCE " + QName(kv.Value.Schema, kv.Value.Name) + ";"));

            // Tables are dropped with CASCADE CONSTRAINTS, which also removes foreign keys in
            // other tables that point at the dropped one.
            foreach (KeyValuePair<string, TableModel> kv in target.Tables)
                if (!source.Tables.ContainsKey(kv.Key) && !_options.IsExcluded(kv.Value.Schema, kv.Value.QualifiedName))
                    units.Add(new ScriptUnit(DbObjectKind.Table, kv.Value.QualifiedName,
                        DiffStatus.OnlyInTarget, "DROP TABLE " + QName(kv.Value.Schema, kv.Value.Name) + " CASCADE CONSTRAINTS;"));
        }

        private bool DefinitionDiffers(ModuleModel a, ModuleModel b)
        {
            return Normalize(a.Definition) != Normalize(b.Definition);
        }

        /// <summary>
        /// When whitespace is ignored, text is split on spaces, tabs and line breaks, joined with
        /// single spaces and lowercased. For example, "SELECT  a\n FROM t" becomes "select a from
        /// t". Otherwise only the outer whitespace is trimmed and case still matters. Null becomes
        /// "".
        /// </summary>
        private string Normalize(string s)
        {
            if (s == null) return "";
            if (_options.IgnoreWhitespaceInDefinitions)
            {
                string[] tokens = s.Split(new char[] { ' ', '\t', '\r', '\n' },
                    StringSplitOptions.RemoveEmptyEntries);
                return String.Join(" ", tokens).ToLowerInvariant();
            }
            return s.Trim();
        }

        /// <summary>
        /// Data types and defaults are compared ignoring case, and a null default matches an empty
        /// one. For example, NUMBER(10) and number(10) are treated as equal.
        /// </summary>
        private bool ColumnDiffers(ColumnModel a, ColumnModel b)
        {
            if (!StringEq(a.DataType, b.DataType)) return true;
            if (a.IsNullable != b.IsNullable) return true;
            if (!StringEq(N(a.DefaultDefinition), N(b.DefaultDefinition))) return true;
            if (a.IsIdentity != b.IsIdentity) return true;
            return false;
        }

        private static string IndexSignature(IndexModel ix)
        {
            // The signature encodes uniqueness and the ordered key column strings, so a change in
            // column order or an ASC/DESC marker counts as a difference. For example, a unique
            // index on id and "name DESC" gives "U:id,name DESC".
            return (ix.IsUnique ? "U:" : "N:") + String.Join(",", ix.KeyColumns.ToArray());
        }

        private static Dictionary<string, ColumnModel> ColumnsByName(TableModel t)
        {
            Dictionary<string, ColumnModel> d = new Dictionary<string, ColumnModel>();
            foreach (ColumnModel c in t.Columns) d[c.Name.ToLowerInvariant()] = c;
            return d;
        }

        private static Dictionary<string, IndexModel> IndexesByName(TableModel t)
        {
            // Index and foreign key names are compared without regard to case, matching the
            // lowercased keys used for columns.
            Dictionary<string, IndexModel> d = new Dictionary<string, IndexModel>(StringComparer.OrdinalIgnoreCase);
            foreach (IndexModel ix in t.Indexes) d[ix.Name] = ix;
            return d;
        }

        private static Dictionary<string, ForeignKeyModel> ForeignKeysByName(TableModel t)
        {
            Dictionary<string, ForeignKeyModel> d = new Dictionary<string, ForeignKeyModel>(StringComparer.OrdinalIgnoreCase);
            foreach (ForeignKeyModel fk in t.ForeignKeys) d[fk.Name] = fk;
            return d;
        }

        private static IndexModel FindPrimaryKey(TableModel t)
        {
            foreach (IndexModel ix in t.Indexes) if (ix.IsPrimaryKey) return ix;
            return null;
        }

        private static List<ColumnModel> SortColumns(List<ColumnModel> cols)
        {
            List<ColumnModel> list = new List<ColumnModel>(cols);
            // Sorting a copy by OrdinalPosition leaves the model's own column list untouched.
            list.Sort((a, b) => a.OrdinalPosition.CompareTo(b.OrdinalPosition));
            return list;
        }

        /// <summary>
        /// Each entry may end with a space and then ASC or DESC, in any case. ASC is dropped
        /// because it is the default, and DESC is kept outside the quotes. For example, "created_at
        /// desc" becomes "created_at" DESC, and "id ASC" becomes "id". The check sp &gt; 0 means a
        /// string that starts with a space is never split.
        /// </summary>
        private string JoinKeyColumns(List<string> keyColumns)
        {
            List<string> parts = new List<string>();
            foreach (string kc in keyColumns)
            {
                string name = kc;
                string ord = "";
                int sp = kc.LastIndexOf(' ');
                if (sp > 0)
                {
                    string tail = kc.Substring(sp + 1).ToUpperInvariant();
                    if (tail == "ASC" || tail == "DESC")
                    {
                        name = kc.Substring(0, sp);
                        if (tail == "DESC") ord = " DESC";
                    }
                }
                parts.Add(Quote(name) + ord);
            }
            return String.Join(", ", parts.ToArray());
        }

        private string JoinPlainColumns(List<string> columns)
        {
            List<string> parts = new List<string>();
            foreach (string c in columns) parts.Add(Quote(c));
            return String.Join(", ", parts.ToArray());
        }

        private static string N(string s) { return s == null ? "" : s; }
        private static bool StringEq(string a, string b)
        {
            return String.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);
        }
        private static string Safe(string s)
        {
            return s == null ? "" : s.Replace("\r", " ").Replace("\n", " ");
        }

        private static string QName(string schema, string name)
        {
            if (!String.IsNullOrEmpty(schema)) return Quote(schema) + "." + Quote(name);
            return Quote(name);
        }

        private static string Quote(string name)
        {
            // A null name becomes an empty quoted identifier instead of throwing.
            if (name == null) return "\"\"";
            // Embedded double quotes are doubled, so a"b becomes "a""b" and the name stays one
            // identifier. Because of the quoting, Oracle compares every name case-sensitively,
            // exactly as the model spells it.
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }
    }
}
