/*
 * Enumerations for schema comparison: the database platforms, the kinds of schema objects, and how
 * an object compares between source and target.
 */
namespace SchemaComparison.Engine
{
    public enum DbPlatform
    {
        SqlServer,
        MySql,
        PostgreSql,
        Oracle
    }

    public enum DbObjectKind
    {
        Table,
        View,
        StoredProcedure,
        Function,
        Trigger,
        Sequence,
        Synonym,
        Principal
    }

    public enum DiffStatus
    {
        OnlyInSource,
        OnlyInTarget,
        Different,
        Identical
    }
}
