using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SchemaComparison.Engine
{
    /// <summary>
    /// What to compare and how. The defaults compare every kind, exclude nothing, ignore
    /// whitespace in definitions and never write drops of target-only objects.
    /// </summary>
    [Serializable]
    public class ComparisonOptions
    {
        /// <summary>Kinds that are read and compared; starts with every DbObjectKind.</summary>
        public List<DbObjectKind> IncludedKinds { get; set; }

        /// <summary>Schemas whose objects are skipped, matched ignoring case.</summary>
        public List<string> ExcludedSchemas { get; set; }

        /// <summary>
        /// Qualified names to skip, matched ignoring case; "*" matches any run of characters,
        /// e.g. "dbo.tmp_*" or "audit_*".
        /// </summary>
        public List<string> ExcludedObjects { get; set; }

        public bool IgnoreColumnCollation { get; set; }
        public bool IgnoreCommentsInDefinitions { get; set; }
        public bool IgnoreWhitespaceInDefinitions { get; set; }
        public bool IncludeDropsForTargetOnlyObjects { get; set; }

        public ComparisonOptions()
        {
            IncludedKinds = new List<DbObjectKind>((DbObjectKind[])Enum.GetValues(typeof(DbObjectKind)));
            ExcludedSchemas = new List<string>();
            ExcludedObjects = new List<string>();
            IgnoreWhitespaceInDefinitions = true;
        }

        public bool IsKindIncluded(DbObjectKind kind)
        {
            return IncludedKinds != null && IncludedKinds.Contains(kind);
        }

        /// <summary>
        /// True when the schema is excluded or the qualified name matches an excluded pattern. A
        /// null schema (principals, MySQL objects) is checked against the name only.
        /// </summary>
        public bool IsExcluded(string schema, string qualifiedName)
        {
            if (!string.IsNullOrEmpty(schema) && ExcludedSchemas != null)
            {
                foreach (string s in ExcludedSchemas)
                {
                    if (string.Equals(s, schema, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            if (qualifiedName != null && ExcludedObjects != null)
            {
                foreach (string p in ExcludedObjects)
                {
                    if (string.IsNullOrEmpty(p)) continue;
                    string rx = "^" + Regex.Escape(p).Replace("\\*", ".*") + "$";
                    if (Regex.IsMatch(qualifiedName, rx, RegexOptions.IgnoreCase)) return true;
                }
            }
            return false;
        }
    }

    /// <summary>Outcome of SchemaComparer.Compare: one entry per compared object.</summary>
    [Serializable]
    public class ComparisonResult
    {
        public string SourceDatabase { get; set; }
        public string TargetDatabase { get; set; }
        public string Platform { get; set; }
        public List<ObjectDifference> Differences { get; set; }

        public ComparisonResult()
        {
            Differences = new List<ObjectDifference>();
        }
    }

    /// <summary>
    /// One compared object. Details lists what differs (e.g. "Column added: x") and stays empty
    /// for objects present on one side only.
    /// </summary>
    [Serializable]
    public class ObjectDifference
    {
        public DbObjectKind Kind { get; set; }
        public string Name { get; set; }
        public DiffStatus Status { get; set; }
        public List<string> Details { get; set; }
        public string SourceDefinition { get; set; }
        public string TargetDefinition { get; set; }

        public ObjectDifference()
        {
            Details = new List<string>();
        }
    }
}
