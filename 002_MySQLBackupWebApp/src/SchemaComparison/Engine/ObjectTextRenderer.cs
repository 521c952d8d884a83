/*
 * Produces human-readable text for single schema objects, returning an empty string whenever the
 * model passed in is null. The table view sorts columns by ordinal and indexes, foreign keys and
 * checks by name, so the text is the same regardless of the order the model holds them in. Module
 * text has CRLF line endings changed to LF and trailing whitespace trimmed. StripLeadingComments
 * lets the script generator's Render reuse its CREATE TABLE text without the leading comment line.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SchemaComparison.Engine
{
    /// <summary>
    /// Renders individual database objects (table, view, routine, trigger, sequence, synonym,
    /// principal) as readable text for an object viewer.
    /// Distinct from <see cref="MySqlScriptGenerator"/> which builds schema-sync (alter) scripts:
    /// this produces the "definition" view of a single object.
    /// </summary>
    public static class ObjectTextRenderer
    {
        //-------------------------------------------------------------------
        // Table
        //-------------------------------------------------------------------
        public static string Table(TableModel t)
        {
            if (t == null) return string.Empty;
            var sb = new StringBuilder();
            sb.AppendLine("TABLE " + t.QualifiedName);
            sb.AppendLine("(");
            var cols = new List<ColumnModel>(t.Columns);
            // The copy is sorted so the table's own column list keeps its order.
            cols.Sort(delegate (ColumnModel a, ColumnModel b) { return a.OrdinalPosition.CompareTo(b.OrdinalPosition); });
            for (int i = 0; i < cols.Count; i++)
            {
                var c = cols[i];
                var sb2 = new StringBuilder();
                sb2.Append("    ");
                sb2.Append(c.Name);
                sb2.Append(" ");
                // Computed columns show only "AS" and their expression, without a type,
                // nullability or default.
                if (c.IsComputed && !string.IsNullOrEmpty(c.ComputedDefinition))
                {
                    sb2.Append("AS " + c.ComputedDefinition);
                }
                else
                {
                    sb2.Append(c.DataType);
                    if (!string.IsNullOrEmpty(c.Collation))
                        sb2.Append(" COLLATE " + c.Collation);
                    sb2.Append(c.IsNullable ? " NULL" : " NOT NULL");
                    if (c.IsIdentity)
                        sb2.Append(" IDENTITY(" + c.IdentitySeed + "," + c.IdentityIncrement + ")");
                    if (!string.IsNullOrEmpty(c.DefaultDefinition))
                        sb2.Append(" DEFAULT " + c.DefaultDefinition);
                }
                // Every column line except the last gets a trailing comma.
                if (i < cols.Count - 1) sb2.Append(",");
                sb.AppendLine(sb2.ToString());
            }
            sb.AppendLine(")");
            var indexes = new List<IndexModel>(t.Indexes);
            indexes.Sort(delegate (IndexModel a, IndexModel b)
            {
                // The primary key is listed first and the remaining indexes follow in name order,
                // ignoring case.
                if (a.IsPrimaryKey != b.IsPrimaryKey) return a.IsPrimaryKey ? -1 : 1;
                return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });
            foreach (var ix in indexes)
            {
                string kind = ix.IsPrimaryKey ? "PRIMARY KEY" : (ix.IsUnique ? "UNIQUE INDEX" : "INDEX");
                var sb2 = new StringBuilder();
                sb2.Append(kind + " " + ix.Name + " (" + string.Join(", ", ix.KeyColumns.ToArray()) + ")");
                // INCLUDE and WHERE parts appear only when the index has included columns or a
                // filter.
                if (ix.IncludedColumns.Count > 0)
                    sb2.Append(" INCLUDE (" + string.Join(", ", ix.IncludedColumns.ToArray()) + ")");
                if (!string.IsNullOrEmpty(ix.FilterDefinition))
                    sb2.Append(" WHERE " + ix.FilterDefinition);
                sb.AppendLine(sb2.ToString());
            }
            var fks = new List<ForeignKeyModel>(t.ForeignKeys);
            fks.Sort(delegate (ForeignKeyModel a, ForeignKeyModel b) { return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase); });
            foreach (var fk in fks)
            {
                // The referenced table gets a schema prefix only when one is set: schema sales and
                // table orders give "sales.orders".
                sb.AppendLine("FOREIGN KEY " + fk.Name + " (" + string.Join(", ", fk.Columns.ToArray()) + ")"
                    + " REFERENCES " + JoinName(fk.ReferencedSchema, fk.ReferencedTable)
                    + " (" + string.Join(", ", fk.ReferencedColumns.ToArray()) + ")");
            }
            var checks = new List<CheckConstraintModel>(t.CheckConstraints);
            checks.Sort(delegate (CheckConstraintModel a, CheckConstraintModel b) { return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase); });
            foreach (var ch in checks)
            {
                sb.AppendLine("CHECK " + ch.Name + " " + ch.Definition);
            }
            // Trimming the end removes the final line break left by AppendLine.
            return sb.ToString().TrimEnd();
        }

        //-------------------------------------------------------------------
        // Module (view / procedure / function / trigger) — text definition
        //-------------------------------------------------------------------
        public static string Module(ModuleModel m)
        {
            if (m == null) return string.Empty;
            // A null definition gives an empty string.
            return (m.Definition ?? string.Empty).Replace("\r\n", "\n").TrimEnd();
        }

        /// <summary>Returns the text with any leading blank and SQL comment lines removed.</summary>
        public static string StripLeadingComments(string sql)
        {
            // Null or empty input is returned unchanged, so null stays null.
            if (string.IsNullOrEmpty(sql)) return sql;
            var lines = sql.Replace("\r\n", "\n").Split('\n');
            int i = 0;
            while (i < lines.Length)
            {
                var t = lines[i].Trim();
                // Only the run of blank and "--" lines at the top is skipped. "-- Create table
                // x\r\nCREATE TABLE ..." becomes "CREATE TABLE ...", and input made only of
                // comments gives "".
                if (t.Length == 0 || t.TrimStart().StartsWith("--")) { i++; continue; }
                break;
            }
            var sb = new StringBuilder();
            for (int k = i; k < lines.Length; k++)
            {
                sb.Append(lines[k]);
                if (k < lines.Length - 1) sb.Append("\n");
            }
            // The result uses LF line endings even if the input had CRLF.
            return sb.ToString().TrimEnd();
        }

        public static string ModuleDefinition(Dictionary<string, ModuleModel> dict, string key)
        {
            // A missing dictionary or key gives an empty string. The key must match under the
            // dictionary's own comparer, and Render passes it lower-cased.
            if (dict == null || !dict.ContainsKey(key)) return string.Empty;
            var d = dict[key].Definition ?? string.Empty;
            return d.Replace("\r\n", "\n").TrimEnd();
        }

        //-------------------------------------------------------------------
        // Sequence
        //-------------------------------------------------------------------
        public static string Sequence(SequenceModel s)
        {
            if (s == null) return string.Empty;
            var sb = new StringBuilder();
            // Each property is written on its own labelled, indented line.
            sb.AppendLine("SEQUENCE " + s.QualifiedName);
            sb.AppendLine("    type      " + s.DataType);
            sb.AppendLine("    start     " + s.StartValue);
            sb.AppendLine("    increment " + s.Increment);
            sb.AppendLine("    min       " + s.MinValue);
            sb.AppendLine("    max       " + s.MaxValue);
            sb.AppendLine("    cycle     " + (s.IsCycling ? "yes" : "no"));
            return sb.ToString().TrimEnd();
        }

        //-------------------------------------------------------------------
        // Synonym
        //-------------------------------------------------------------------
        public static string Synonym(SynonymModel s)
        {
            if (s == null) return string.Empty;
            // Only the names are written. A null BaseObject leaves the text ending at "FOR ".
            return "SYNONYM " + s.QualifiedName + " FOR " + s.BaseObject;
        }

        //-------------------------------------------------------------------
        // Principal
        //-------------------------------------------------------------------
        public static string Principal(PrincipalModel p)
        {
            if (p == null) return string.Empty;
            var sb = new StringBuilder();
            sb.AppendLine("PRINCIPAL " + p.Name);
            // Values are written as they are, so a null default schema leaves its label with no
            // value after it.
            sb.AppendLine("    type           " + p.PrincipalType);
            sb.AppendLine("    default schema " + p.DefaultSchema);
            return sb.ToString().TrimEnd();
        }

        private static string JoinName(string schema, string name)
        {
            // A null or empty schema gives the bare name with no leading dot.
            return string.IsNullOrEmpty(schema) ? name : schema + "." + name;
        }
    }
}
