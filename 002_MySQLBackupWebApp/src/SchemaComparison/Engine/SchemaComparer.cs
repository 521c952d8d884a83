/*
 * Compares two schema snapshots and builds one ComparisonResult that lists every non-excluded
 * object of each enabled kind, marked as only in source, only in target, identical or different.
 * Compare runs the kinds in a fixed order: tables, views, procedures, functions, triggers,
 * sequences, synonyms, principals. Each per-kind method follows the same pattern. It takes the
 * case-insensitive union of both sides' dictionary keys, skips names the options exclude, decides
 * a status, and attaches rendered text for both sides. The only shared state is the read-only
 * options, which also decide how module and check definitions are normalized.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SchemaComparison.Engine
{
    /// <summary>
    /// Compares two SchemaModel instances and produces a ComparisonResult:
    ///   - objects present only in source (missing on target)
    ///   - objects present only in target (no longer in source)
    ///   - objects present in both but whose definitions differ
    /// </summary>
    public class SchemaComparer
    {
        /// <summary>
        /// Never null after construction, because the constructor replaces a null argument with a
        /// default ComparisonOptions, so the per-kind methods read it without checks.
        /// </summary>
        private readonly ComparisonOptions _options;

        public SchemaComparer(ComparisonOptions options)
        {
            _options = options ?? new ComparisonOptions();
        }

        /// <summary>
        /// Both models must be non-null, since their DatabaseName is read straight away. Entries in
        /// Differences are grouped by kind in the order of the checks below, and each group is
        /// sorted by key. A kind that is not included adds nothing, so it is not reported as
        /// identical either.
        /// </summary>
        public ComparisonResult Compare(SchemaModel source, SchemaModel target, string platform)
        {
            ComparisonResult result = new ComparisonResult();
            result.SourceDatabase = source.DatabaseName;
            result.TargetDatabase = target.DatabaseName;
            result.Platform = platform;

            if (_options.IsKindIncluded(DbObjectKind.Table))
            {
                CompareTables(source, target, result);
            }
            if (_options.IsKindIncluded(DbObjectKind.View))
            {
                CompareModules(source.Views, target.Views, DbObjectKind.View, result);
            }
            if (_options.IsKindIncluded(DbObjectKind.StoredProcedure))
            {
                CompareModules(source.Procedures, target.Procedures, DbObjectKind.StoredProcedure, result);
            }
            if (_options.IsKindIncluded(DbObjectKind.Function))
            {
                CompareModules(source.Functions, target.Functions, DbObjectKind.Function, result);
            }
            if (_options.IsKindIncluded(DbObjectKind.Trigger))
            {
                CompareModules(source.Triggers, target.Triggers, DbObjectKind.Trigger, result);
            }
            if (_options.IsKindIncluded(DbObjectKind.Sequence))
            {
                CompareSequences(source, target, result);
            }
            if (_options.IsKindIncluded(DbObjectKind.Synonym))
            {
                CompareSynonyms(source, target, result);
            }
            if (_options.IsKindIncluded(DbObjectKind.Principal))
            {
                ComparePrincipals(source, target, result);
            }

            return result;
        }

        // ===================== Tables =====================

        private void CompareTables(SchemaModel source, SchemaModel target, ComparisonResult result)
        {
            // Keys match regardless of case, because both UnionKeys and the SchemaModel
            // dictionaries use OrdinalIgnoreCase. For example, "dbo.Orders" in source and
            // "DBO.orders" in target become one key, and ContainsKey finds it on both sides, so
            // the pair is compared instead of being reported twice.
            List<string> keys = UnionKeys(source.Tables.Keys, target.Tables.Keys);
            foreach (string key in keys)
            {
                bool inSource = source.Tables.ContainsKey(key);
                bool inTarget = target.Tables.ContainsKey(key);
                TableModel s = inSource ? source.Tables[key] : null;
                TableModel t = inTarget ? target.Tables[key] : null;
                // At least one side is non-null because the key came from one of the two
                // dictionaries. The source's spelling of the name and schema wins when both exist.
                string name = inSource ? s.QualifiedName : t.QualifiedName;
                string schema = inSource ? s.Schema : t.Schema;

                // Exclusion is checked before any ObjectDifference is built, so an excluded object
                // leaves no entry in the result at all.
                if (_options.IsExcluded(schema, name))
                {
                    continue;
                }

                ObjectDifference d = new ObjectDifference();
                d.Kind = DbObjectKind.Table;
                d.Name = name;

                if (inSource && !inTarget)
                {
                    d.Status = DiffStatus.OnlyInSource;
                }
                else if (!inSource && inTarget)
                {
                    d.Status = DiffStatus.OnlyInTarget;
                }
                else
                {
                    // Details are computed only when the table exists on both sides. An empty list
                    // means Identical, and any entry means Different.
                    List<string> details = DescribeTableDifferences(s, t);
                    d.Status = details.Count == 0 ? DiffStatus.Identical : DiffStatus.Different;
                    d.Details = details;
                }

                // When the object exists on only one side, one of s or t is null here and is still
                // passed to the renderer.
                d.SourceDefinition = ObjectTextRenderer.Table(s);
                d.TargetDefinition = ObjectTextRenderer.Table(t);
                result.Differences.Add(d);
            }
        }

        /// <summary>
        /// Builds human-readable detail lines in a fixed section order: column additions and
        /// changes, column removals, then indexes, foreign keys and check constraints. "Added"
        /// means present in source but not in target, and "removed" means the reverse.
        /// </summary>
        private List<string> DescribeTableDifferences(TableModel s, TableModel t)
        {
            List<string> list = new List<string>();

            // columns
            Dictionary<string, ColumnModel> sc = ToColumnMap(s.Columns);
            Dictionary<string, ColumnModel> tc = ToColumnMap(t.Columns);

            // Source columns missing from the target are reported as added and skip the per-column
            // comparison. Matched columns are compared field by field.
            foreach (KeyValuePair<string, ColumnModel> kv in sc)
            {
                if (!tc.ContainsKey(kv.Key))
                {
                    list.Add("Column added: " + kv.Value.Name);
                    continue;
                }
                DescribeColumnDifferences(kv.Value, tc[kv.Key], list);
            }
            // This second pass exists only to find target-only columns, because matched ones were
            // already handled in the loop above.
            foreach (KeyValuePair<string, ColumnModel> kv in tc)
            {
                if (!sc.ContainsKey(kv.Key))
                {
                    list.Add("Column removed: " + kv.Value.Name);
                }
            }

            // indexes
            CompareNamedSet<IndexModel>(IndexMap(s.Indexes), IndexMap(t.Indexes), "Index", IndexSignature, list);

            // foreign keys
            CompareNamedSet<ForeignKeyModel>(FkMap(s.ForeignKeys), FkMap(t.ForeignKeys), "Foreign key", FkSignature, list);

            // check constraints
            CompareNamedSet<CheckConstraintModel>(CheckMap(s.CheckConstraints), CheckMap(t.CheckConstraints), "Check constraint", CheckSignature, list);

            return list;
        }

        /// <summary>
        /// Compares only data type, nullability, default, identity flag, collation and computed
        /// expression. Ordinal position, identity seed and increment, IsComputed and the default
        /// constraint's name never produce a detail line.
        /// </summary>
        private void DescribeColumnDifferences(ColumnModel s, ColumnModel t, List<string> details)
        {
            // Null and empty compare equal through NullSafe, and case is ignored, so "INT" versus
            // "int" adds no line.
            if (!string.Equals(NullSafe(s.DataType), NullSafe(t.DataType), StringComparison.OrdinalIgnoreCase))
            {
                details.Add("Column '" + s.Name + "' type changed: " + s.DataType + " -> " + t.DataType);
            }
            if (s.IsNullable != t.IsNullable)
            {
                details.Add("Column '" + s.Name + "' nullability changed: " +
                    (s.IsNullable ? "NULL" : "NOT NULL") + " -> " + (t.IsNullable ? "NULL" : "NOT NULL"));
            }
            // A null default on one side and an empty one on the other compare equal. When they
            // differ, a missing value is shown as "(none)", for example "default changed: (none)
            // -> ((0))".
            if (!string.Equals(NullSafe(s.DefaultDefinition), NullSafe(t.DefaultDefinition), StringComparison.OrdinalIgnoreCase))
            {
                details.Add("Column '" + s.Name + "' default changed: " +
                    DisplayOrNone(s.DefaultDefinition) + " -> " + DisplayOrNone(t.DefaultDefinition));
            }
            if (s.IsIdentity != t.IsIdentity)
            {
                details.Add("Column '" + s.Name + "' identity flag changed");
            }
            // Collation is skipped entirely when IgnoreColumnCollation is set.
            if (!_options.IgnoreColumnCollation &&
                !string.Equals(NullSafe(s.Collation), NullSafe(t.Collation), StringComparison.OrdinalIgnoreCase))
            {
                details.Add("Column '" + s.Name + "' collation changed: " +
                    DisplayOrNone(s.Collation) + " -> " + DisplayOrNone(t.Collation));
            }
            if (!string.Equals(NullSafe(s.ComputedDefinition), NullSafe(t.ComputedDefinition), StringComparison.OrdinalIgnoreCase))
            {
                details.Add("Column '" + s.Name + "' computed expression changed");
            }
        }

        // ===================== Modules (View / Procedure / Function / Trigger) =====================

        private void CompareModules(
            Dictionary<string, ModuleModel> source,
            Dictionary<string, ModuleModel> target,
            DbObjectKind kind,
            ComparisonResult result)
        {
            // Shared by views, procedures, functions and triggers. The kind argument, not anything
            // stored on the model, decides the Kind written to each difference.
            List<string> keys = UnionKeys(source.Keys, target.Keys);
            foreach (string key in keys)
            {
                bool inSource = source.ContainsKey(key);
                bool inTarget = target.ContainsKey(key);
                ModuleModel s = inSource ? source[key] : null;
                ModuleModel t = inTarget ? target[key] : null;
                string name = inSource ? s.QualifiedName : t.QualifiedName;
                string schema = inSource ? s.Schema : t.Schema;

                if (_options.IsExcluded(schema, name))
                {
                    continue;
                }

                ObjectDifference d = new ObjectDifference();
                d.Kind = kind;
                d.Name = name;

                if (inSource && !inTarget)
                {
                    d.Status = DiffStatus.OnlyInSource;
                }
                else if (!inSource && inTarget)
                {
                    d.Status = DiffStatus.OnlyInTarget;
                }
                else
                {
                    // Both definitions pass through the same normalization and are then compared
                    // case-insensitively. With whitespace ignoring on, "CREATE VIEW v AS\n  SELECT
                    // 1" and "create view v as select 1" count as the same.
                    bool same = string.Equals(NormalizeDefinition(s.Definition), NormalizeDefinition(t.Definition), StringComparison.OrdinalIgnoreCase);
                    d.Status = same ? DiffStatus.Identical : DiffStatus.Different;
                    if (!same)
                    {
                        d.Details.Add("Definition differs");
                    }
                }

                d.SourceDefinition = ObjectTextRenderer.Module(s);
                d.TargetDefinition = ObjectTextRenderer.Module(t);
                result.Differences.Add(d);
            }
        }

        // ===================== Sequences =====================

        private void CompareSequences(SchemaModel source, SchemaModel target, ComparisonResult result)
        {
            List<string> keys = UnionKeys(source.Sequences.Keys, target.Sequences.Keys);
            foreach (string key in keys)
            {
                bool inSource = source.Sequences.ContainsKey(key);
                bool inTarget = target.Sequences.ContainsKey(key);
                SequenceModel s = inSource ? source.Sequences[key] : null;
                SequenceModel t = inTarget ? target.Sequences[key] : null;
                string name = inSource ? s.QualifiedName : t.QualifiedName;
                string schema = inSource ? s.Schema : t.Schema;

                if (_options.IsExcluded(schema, name))
                {
                    continue;
                }

                ObjectDifference d = new ObjectDifference();
                d.Kind = DbObjectKind.Sequence;
                d.Name = name;

                if (inSource && !inTarget)
                {
                    d.Status = DiffStatus.OnlyInSource;
                }
                else if (!inSource && inTarget)
                {
                    d.Status = DiffStatus.OnlyInTarget;
                }
                else
                {
                    // Unlike most comparisons here, the signatures are compared with ==, which is
                    // ordinal, so a data type of "bigint" against "BIGINT" marks the sequence
                    // Different.
                    string a = SequenceSignature(s);
                    string b = SequenceSignature(t);
                    d.Status = a == b ? DiffStatus.Identical : DiffStatus.Different;
                    if (a != b)
                    {
                        d.Details.Add("Sequence definition differs");
                    }
                }

                d.SourceDefinition = ObjectTextRenderer.Sequence(s);
                d.TargetDefinition = ObjectTextRenderer.Sequence(t);
                result.Differences.Add(d);
            }
        }

        // ===================== Synonyms =====================

        private void CompareSynonyms(SchemaModel source, SchemaModel target, ComparisonResult result)
        {
            List<string> keys = UnionKeys(source.Synonyms.Keys, target.Synonyms.Keys);
            foreach (string key in keys)
            {
                bool inSource = source.Synonyms.ContainsKey(key);
                bool inTarget = target.Synonyms.ContainsKey(key);
                SynonymModel s = inSource ? source.Synonyms[key] : null;
                SynonymModel t = inTarget ? target.Synonyms[key] : null;
                string name = inSource ? s.QualifiedName : t.QualifiedName;
                string schema = inSource ? s.Schema : t.Schema;

                if (_options.IsExcluded(schema, name))
                {
                    continue;
                }

                ObjectDifference d = new ObjectDifference();
                d.Kind = DbObjectKind.Synonym;
                d.Name = name;

                if (inSource && !inTarget)
                {
                    d.Status = DiffStatus.OnlyInSource;
                }
                else if (!inSource && inTarget)
                {
                    d.Status = DiffStatus.OnlyInTarget;
                }
                else
                {
                    // Null and empty base objects match, and case is ignored. The detail line
                    // shows the raw values, so a null side prints as nothing.
                    bool same = string.Equals(NullSafe(s.BaseObject), NullSafe(t.BaseObject), StringComparison.OrdinalIgnoreCase);
                    d.Status = same ? DiffStatus.Identical : DiffStatus.Different;
                    if (!same)
                    {
                        d.Details.Add("Base object differs: " + s.BaseObject + " -> " + t.BaseObject);
                    }
                }

                d.SourceDefinition = ObjectTextRenderer.Synonym(s);
                d.TargetDefinition = ObjectTextRenderer.Synonym(t);
                result.Differences.Add(d);
            }
        }

        // ===================== Principals =====================

        private void ComparePrincipals(SchemaModel source, SchemaModel target, ComparisonResult result)
        {
            List<string> keys = UnionKeys(source.Principals.Keys, target.Principals.Keys);
            foreach (string key in keys)
            {
                bool inSource = source.Principals.ContainsKey(key);
                bool inTarget = target.Principals.ContainsKey(key);
                PrincipalModel s = inSource ? source.Principals[key] : null;
                PrincipalModel t = inTarget ? target.Principals[key] : null;
                string name = inSource ? s.QualifiedName : t.QualifiedName;

                // Principals have no schema, so null is passed and only the name can trigger
                // exclusion.
                if (_options.IsExcluded(null, name))
                {
                    continue;
                }

                ObjectDifference d = new ObjectDifference();
                d.Kind = DbObjectKind.Principal;
                d.Name = name;

                if (inSource && !inTarget)
                {
                    d.Status = DiffStatus.OnlyInSource;
                }
                else if (!inSource && inTarget)
                {
                    d.Status = DiffStatus.OnlyInTarget;
                }
                else
                {
                    // Both the type and the default schema must match, ignoring case and treating
                    // null as empty. A single combined detail line is emitted, so it does not say
                    // which of the two differed.
                    bool sameType =
                        string.Equals(NullSafe(s.PrincipalType), NullSafe(t.PrincipalType), StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(NullSafe(s.DefaultSchema), NullSafe(t.DefaultSchema), StringComparison.OrdinalIgnoreCase);
                    d.Status = sameType ? DiffStatus.Identical : DiffStatus.Different;
                    if (!sameType)
                    {
                        d.Details.Add("Principal type or default schema differs");
                    }
                }

                d.SourceDefinition = ObjectTextRenderer.Principal(s);
                d.TargetDefinition = ObjectTextRenderer.Principal(t);
                result.Differences.Add(d);
            }
        }

        // ===================== Signatures / helpers =====================

        private string IndexSignature(IndexModel i)
        {
            // Builds a string that captures an index's kind, clustering, key columns, included
            // columns and filter. Two indexes with the same name count as changed only when these
            // strings differ. Fill factor, locking flags, file group and disabled state never take
            // part.
            StringBuilder sb = new StringBuilder();
            // A primary key is tagged "PK" even if IsUnique is also set. For example, a clustered
            // primary key on Id gives "PK|C|Id|INC:|FILTER:".
            sb.Append(i.IsPrimaryKey ? "PK|" : (i.IsUnique ? "UQ|" : "IX|"));
            sb.Append(i.IsClustered ? "C|" : "NC|");
            // Columns are joined in list order, so a reordered key, or a case change such as "Id"
            // to "ID", changes the signature.
            sb.Append(string.Join(",", i.KeyColumns.ToArray()));
            sb.Append("|INC:");
            sb.Append(string.Join(",", i.IncludedColumns.ToArray()));
            sb.Append("|FILTER:");
            sb.Append(NullSafe(i.FilterDefinition));
            return sb.ToString();
        }

        private string FkSignature(ForeignKeyModel f)
        {
            // Gives, for example, "CustomerId=>dbo.Customers(Id)|D:CASCADE|U:" when OnUpdate is
            // null, because a null action becomes empty.
            return string.Join(",", f.Columns.ToArray()) + "=>" + NullSafe(f.ReferencedSchema) + "." +
                   NullSafe(f.ReferencedTable) + "(" + string.Join(",", f.ReferencedColumns.ToArray()) + ")" +
                   "|D:" + NullSafe(f.OnDelete) + "|U:" + NullSafe(f.OnUpdate);
        }

        private string CheckSignature(CheckConstraintModel c)
        {
            // The normalized text is compared ordinally in CompareNamedSet, so a check constraint
            // differing only in letter case counts as changed, even though module definitions
            // ignore case.
            return NormalizeDefinition(c.Definition);
        }

        private string SequenceSignature(SequenceModel s)
        {
            // For example, "bigint|start:1|inc:1|min:|max:|cycle:False", since null bounds become
            // empty and the bool prints as True or False.
            return NullSafe(s.DataType) + "|start:" + NullSafe(s.StartValue) + "|inc:" + NullSafe(s.Increment) +
                   "|min:" + NullSafe(s.MinValue) + "|max:" + NullSafe(s.MaxValue) + "|cycle:" + s.IsCycling.ToString();
        }

        private Dictionary<string, ColumnModel> ToColumnMap(List<ColumnModel> cols)
        {
            // Case-insensitive keys let "Id" and "ID" match across sides. A second column with the
            // same name in one list replaces the first.
            Dictionary<string, ColumnModel> d = new Dictionary<string, ColumnModel>(StringComparer.OrdinalIgnoreCase);
            foreach (ColumnModel c in cols)
            {
                d[c.Name] = c;
            }
            return d;
        }

        private Dictionary<string, IndexModel> IndexMap(List<IndexModel> items)
        {
            Dictionary<string, IndexModel> d = new Dictionary<string, IndexModel>(StringComparer.OrdinalIgnoreCase);
            foreach (IndexModel i in items)
            {
                // Unnamed indexes are left out of the map, so they are never reported as added,
                // removed or changed. The same applies in FkMap and CheckMap.
                if (i.Name != null)
                {
                    d[i.Name] = i;
                }
            }
            return d;
        }

        private Dictionary<string, ForeignKeyModel> FkMap(List<ForeignKeyModel> items)
        {
            Dictionary<string, ForeignKeyModel> d = new Dictionary<string, ForeignKeyModel>(StringComparer.OrdinalIgnoreCase);
            foreach (ForeignKeyModel i in items)
            {
                if (i.Name != null)
                {
                    d[i.Name] = i;
                }
            }
            return d;
        }

        private Dictionary<string, CheckConstraintModel> CheckMap(List<CheckConstraintModel> items)
        {
            Dictionary<string, CheckConstraintModel> d = new Dictionary<string, CheckConstraintModel>(StringComparer.OrdinalIgnoreCase);
            foreach (CheckConstraintModel i in items)
            {
                if (i.Name != null)
                {
                    d[i.Name] = i;
                }
            }
            return d;
        }

        /// <summary>
        /// Generic added, changed or removed report for named constraints. Names match
        /// case-insensitively through the maps' comparer, while the signatures are compared
        /// ordinally.
        /// </summary>
        private void CompareNamedSet<T>(Dictionary<string, T> source, Dictionary<string, T> target, string label,
            Func<T, string> signature, List<string> details)
        {
            foreach (KeyValuePair<string, T> kv in source)
            {
                if (!target.ContainsKey(kv.Key))
                {
                    details.Add(label + " added: " + kv.Key);
                    continue;
                }
                // The signature function is called only for names present on both sides.
                string a = signature(kv.Value);
                string b = signature(target[kv.Key]);
                if (a != b)
                {
                    details.Add(label + " changed: " + kv.Key);
                }
            }
            foreach (KeyValuePair<string, T> kv in target)
            {
                if (!source.ContainsKey(kv.Key))
                {
                    details.Add(label + " removed: " + kv.Key);
                }
            }
        }

        /// <summary>
        /// Merges the two key sets without duplicates, ignoring case, and sorts the result so
        /// output order does not depend on dictionary order.
        /// </summary>
        private static List<string> UnionKeys(IEnumerable<string> a, IEnumerable<string> b)
        {
            HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // HashSet.Add keeps the first spelling it sees, so source keys win. For example,
            // "dbo.T" from source and "DBO.t" from target leave only "dbo.T".
            foreach (string s in a) set.Add(s);
            foreach (string s in b) set.Add(s);
            List<string> list = new List<string>(set);
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return list;
        }

        /// <summary>
        /// A null definition becomes empty, so a missing definition equals an empty one. Each
        /// option is applied independently.
        /// </summary>
        private string NormalizeDefinition(string def)
        {
            if (def == null)
            {
                return string.Empty;
            }
            string d = def;
            if (_options.IgnoreCommentsInDefinitions)
            {
                d = System.Text.RegularExpressions.Regex.Replace(d, @"/\*.*?\*/", " ", System.Text.RegularExpressions.RegexOptions.Singleline);
                // This step must run before whitespace collapsing. Otherwise newlines would
                // already be gone and a "--" comment would swallow the rest of the definition. For
                // example, "SELECT 1 -- x\nFROM t" becomes "SELECT 1 FROM t" after both steps.
                d = System.Text.RegularExpressions.Regex.Replace(d, @"--[^\n]*", " ");
            }
            if (_options.IgnoreWhitespaceInDefinitions)
            {
                // Runs of spaces, tabs and newlines become one space, and the ends are trimmed.
                d = System.Text.RegularExpressions.Regex.Replace(d, @"\s+", " ").Trim();
            }
            return d;
        }

        private static string NullSafe(string s)
        {
            return s ?? string.Empty;
        }

        /// <summary>
        /// Used only in detail text, so null and empty values read as "(none)".
        /// </summary>
        private static string DisplayOrNone(string s)
        {
            return string.IsNullOrEmpty(s) ? "(none)" : s;
        }
    }
}
