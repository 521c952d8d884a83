/*
 * Plain data classes that hold one database's schema snapshot for SchemaComparer to read.
 * SchemaModel groups each object kind in a dictionary whose keys ignore case, and the comparer
 * relies on that when it looks up keys taken from the other side. Constructors create every list
 * and dictionary, so a freshly built model can be compared without null checks. ScriptUnit holds
 * the generated script for one object, keyed by its kind and name.
 */
using System;
using System.Collections.Generic;

namespace SchemaComparison.Engine
{
    /// <summary>
    /// SchemaComparer compares only DataType, IsNullable, DefaultDefinition, IsIdentity, Collation
    /// and ComputedDefinition. The other properties here never change a table's status.
    /// </summary>
    public class ColumnModel
    {
        public string Name { get; set; }
        public int OrdinalPosition { get; set; }
        public string DataType { get; set; }
        public bool IsNullable { get; set; }
        public bool IsIdentity { get; set; }
        public long IdentitySeed { get; set; }
        public long IdentityIncrement { get; set; }
        public bool IsComputed { get; set; }
        public string ComputedDefinition { get; set; }
        public string DefaultDefinition { get; set; }
        public string DefaultConstraintName { get; set; }
        public string Collation { get; set; }
    }

    /// <summary>
    /// Only Name, IsUnique, IsPrimaryKey, IsClustered, the two column lists and FilterDefinition
    /// feed the comparer's index signature.
    /// </summary>
    public class IndexModel
    {
        public string Name { get; set; }
        public bool IsUnique { get; set; }
        public bool IsPrimaryKey { get; set; }
        public bool IsClustered { get; set; }
        public List<string> KeyColumns { get; set; }
        public List<string> IncludedColumns { get; set; }
        public string FilterDefinition { get; set; }
        public bool PadIndex { get; set; }
        public bool StatisticsNoRecompute { get; set; }
        public bool IgnoreDupKey { get; set; }
        public bool AllowRowLocks { get; set; }
        public bool AllowPageLocks { get; set; }
        public int FillFactor { get; set; }
        public string FileGroup { get; set; }
        public bool IsDisabled { get; set; }

        /// <summary>
        /// The lists must stay non-null because the comparer calls ToArray on them. Row and page
        /// locks start as allowed, while the other flags default to false and FillFactor to 0.
        /// </summary>
        public IndexModel()
        {
            KeyColumns = new List<string>();
            IncludedColumns = new List<string>();
            AllowRowLocks = true;
            AllowPageLocks = true;
        }
    }

    public class ForeignKeyModel
    {
        public string Name { get; set; }
        public List<string> Columns { get; set; }
        public string ReferencedSchema { get; set; }
        public string ReferencedTable { get; set; }
        public List<string> ReferencedColumns { get; set; }
        public string OnDelete { get; set; }
        public string OnUpdate { get; set; }

        /// <summary>
        /// Both column lists start empty because the comparer's foreign key signature joins them
        /// directly.
        /// </summary>
        public ForeignKeyModel()
        {
            Columns = new List<string>();
            ReferencedColumns = new List<string>();
        }
    }

    public class CheckConstraintModel
    {
        public string Name { get; set; }
        public string Definition { get; set; }
    }

    public class TableModel
    {
        public string Schema { get; set; }
        public string Name { get; set; }
        public List<ColumnModel> Columns { get; set; }
        public List<IndexModel> Indexes { get; set; }
        public List<ForeignKeyModel> ForeignKeys { get; set; }
        public List<CheckConstraintModel> CheckConstraints { get; set; }
        public string FileGroup { get; set; }

        /// <summary>
        /// The schema is prefixed only when it is set, so Schema "dbo" with Name "Orders" gives
        /// "dbo.Orders", and a null or empty schema gives just "Orders". The comparer uses this as
        /// the displayed name and as the exclusion target.
        /// </summary>
        public string QualifiedName
        {
            get
            {
                return string.IsNullOrEmpty(Schema) ? Name : (Schema + "." + Name);
            }
        }

        /// <summary>
        /// All four lists start empty because DescribeTableDifferences enumerates them without null
        /// checks.
        /// </summary>
        public TableModel()
        {
            Columns = new List<ColumnModel>();
            Indexes = new List<IndexModel>();
            ForeignKeys = new List<ForeignKeyModel>();
            CheckConstraints = new List<CheckConstraintModel>();
        }
    }

    public class ModuleModel
    {
        /// <summary>
        /// SchemaComparer does not read this. It labels each difference with the kind passed to its
        /// per-kind call.
        /// </summary>
        public DbObjectKind Kind { get; set; }
        public string Schema { get; set; }
        public string Name { get; set; }
        public string Definition { get; set; }

        public string QualifiedName
        {
            get
            {
                return string.IsNullOrEmpty(Schema) ? Name : (Schema + "." + Name);
            }
        }
    }

    public class SequenceModel
    {
        public string Schema { get; set; }
        public string Name { get; set; }
        public string DataType { get; set; }
        public string StartValue { get; set; }
        public string Increment { get; set; }
        public string MinValue { get; set; }
        public string MaxValue { get; set; }
        public bool IsCycling { get; set; }

        public string QualifiedName
        {
            get { return string.IsNullOrEmpty(Schema) ? Name : (Schema + "." + Name); }
        }
    }

    public class SynonymModel
    {
        public string Schema { get; set; }
        public string Name { get; set; }
        public string BaseObject { get; set; }

        public string QualifiedName
        {
            get { return string.IsNullOrEmpty(Schema) ? Name : (Schema + "." + Name); }
        }
    }

    public class PrincipalModel
    {
        public string Name { get; set; }
        public string PrincipalType { get; set; }
        public string DefaultSchema { get; set; }

        /// <summary>
        /// Principals have no schema, so the qualified name is just Name.
        /// </summary>
        public string QualifiedName
        {
            get { return Name; }
        }
    }

    public class SchemaModel
    {
        public string DatabaseName { get; set; }
        public Dictionary<string, TableModel> Tables { get; set; }
        public Dictionary<string, ModuleModel> Views { get; set; }
        public Dictionary<string, ModuleModel> Procedures { get; set; }
        public Dictionary<string, ModuleModel> Functions { get; set; }
        public Dictionary<string, ModuleModel> Triggers { get; set; }
        public Dictionary<string, SequenceModel> Sequences { get; set; }
        public Dictionary<string, SynonymModel> Synonyms { get; set; }
        public Dictionary<string, PrincipalModel> Principals { get; set; }

        /// <summary>
        /// Every dictionary ignores case. As a result, two keys differing only in case cannot both
        /// exist in one model, and lookups with a key spelled differently by the other model still
        /// succeed.
        /// </summary>
        public SchemaModel()
        {
            Tables = new Dictionary<string, TableModel>(StringComparer.OrdinalIgnoreCase);
            Views = new Dictionary<string, ModuleModel>(StringComparer.OrdinalIgnoreCase);
            Procedures = new Dictionary<string, ModuleModel>(StringComparer.OrdinalIgnoreCase);
            Functions = new Dictionary<string, ModuleModel>(StringComparer.OrdinalIgnoreCase);
            Triggers = new Dictionary<string, ModuleModel>(StringComparer.OrdinalIgnoreCase);
            Sequences = new Dictionary<string, SequenceModel>(StringComparer.OrdinalIgnoreCase);
            Synonyms = new Dictionary<string, SynonymModel>(StringComparer.OrdinalIgnoreCase);
            Principals = new Dictionary<string, PrincipalModel>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// A unit of generated script for a single object.
    /// </summary>
    [Serializable]
    public class ScriptUnit
    {
        public string Key { get; set; }
        public DbObjectKind Kind { get; set; }
        public string Name { get; set; }
        public DiffStatus Status { get; set; }
        public string Sql { get; set; }

        /// <summary>
        /// Leaves Key unset, unlike the other constructor.
        /// </summary>
        public ScriptUnit()
        {
        }

        public ScriptUnit(DbObjectKind kind, string name, DiffStatus status, string sql)
        {
            Kind = kind;
            Name = name;
            Status = status;
            Sql = sql;
            // Combines the enum's name with the object name, for example "Table::dbo.Orders", so
            // units of different kinds that share a name get different keys.
            Key = kind + "::" + name;
        }
    }
}
