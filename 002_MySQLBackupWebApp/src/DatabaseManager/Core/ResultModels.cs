using System;
using System.Collections.Generic;

namespace DatabaseManager.Core
{
    /// <summary>A named item of a catalog list: a database, table, view or procedure.</summary>
    [Serializable]
    public class DatabaseObject
    {
        /// <summary>As the platform names it, e.g. "public.orders" on PostgreSQL or "orders" on MySQL.</summary>
        public string Name { get; set; }

        /// <summary>"Database", "Table", "View" or "Procedure".</summary>
        public string Type { get; set; }
    }

    [Serializable]
    public class TableColumn
    {
        public string ColumnName { get; set; }
        public string DataType { get; set; }

        /// <summary>Set only in diagrams.</summary>
        public bool IsPrimaryKey { get; set; }
    }

    /// <summary>
    /// One result set (or, for a statement without rows, its affected-row count). A failing
    /// statement gives a result whose Error holds the server's message.
    /// </summary>
    [Serializable]
    public class QueryResult
    {
        public List<string> Columns { get; set; }

        /// <summary>One array per row, in column order; SQL NULL is null.</summary>
        public List<object[]> Rows { get; set; }

        /// <summary>Rows changed by INSERT/UPDATE/DELETE; -1 for a SELECT.</summary>
        public int RowsAffected { get; set; }

        /// <summary>True when the result had more rows than the limit allowed.</summary>
        public bool Truncated { get; set; }

        public string Error { get; set; }
        public long ElapsedMs { get; set; }

        public QueryResult()
        {
            Columns = new List<string>();
            Rows = new List<object[]>();
            RowsAffected = -1;
        }
    }

    /// <summary>Every result of a batch in order; Error is set when a statement failed (later ones did not run).</summary>
    [Serializable]
    public class MultiQueryResult
    {
        public List<QueryResult> Results { get; set; }
        public string Error { get; set; }
        public long ElapsedMs { get; set; }

        public MultiQueryResult()
        {
            Results = new List<QueryResult>();
        }
    }

    /// <summary>Tables with their columns (primary key columns flagged) and the foreign key links between them.</summary>
    [Serializable]
    public class DiagramResult
    {
        public List<DiagramTable> Tables { get; set; }
        public List<DiagramRelation> Relations { get; set; }
        public string Error { get; set; }

        public DiagramResult()
        {
            Tables = new List<DiagramTable>();
            Relations = new List<DiagramRelation>();
        }
    }

    [Serializable]
    public class DiagramTable
    {
        public string Name { get; set; }
        public List<TableColumn> Columns { get; set; }

        public DiagramTable()
        {
            Columns = new List<TableColumn>();
        }
    }

    /// <summary>One column pair of a foreign key: FromTable.FromColumn references ToTable.ToColumn.</summary>
    [Serializable]
    public class DiagramRelation
    {
        public string FromTable { get; set; }
        public string FromColumn { get; set; }
        public string ToTable { get; set; }
        public string ToColumn { get; set; }
    }

    /// <summary>The plan as the server prints it (text lines, a table as tab-separated lines, or XML).</summary>
    [Serializable]
    public class ExplainResult
    {
        public string Plan { get; set; }
        public string Error { get; set; }
    }

    /// <summary>
    /// Objects the inspected one depends on (Upstream) and objects that depend on it
    /// (Downstream), each as "schema.name".
    /// </summary>
    [Serializable]
    public class LineageResult
    {
        public List<string> Upstream { get; set; }
        public List<string> Downstream { get; set; }
        public string Error { get; set; }

        public LineageResult()
        {
            Upstream = new List<string>();
            Downstream = new List<string>();
        }
    }
}
