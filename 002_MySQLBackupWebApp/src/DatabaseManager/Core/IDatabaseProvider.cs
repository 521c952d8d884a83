using System.Collections.Generic;

namespace DatabaseManager.Core
{
    /// <summary>
    /// Platform-agnostic contract for database providers.
    /// </summary>
    public interface IDatabaseProvider
    {
        /// <summary>Test if connection to the database server can be established.</summary>
        bool TestConnection();

        /// <summary>Get all available databases on this server.</summary>
        List<DatabaseObject> GetDatabases();

        /// <summary>Get tables in a specific database.</summary>
        List<DatabaseObject> GetTables(string databaseName);

        /// <summary>Get views in a specific database.</summary>
        List<DatabaseObject> GetViews(string databaseName);

        /// <summary>Get stored procedures / functions in a specific database.</summary>
        List<DatabaseObject> GetProcedures(string databaseName);

        /// <summary>Get column metadata for a specific table/view.</summary>
        List<TableColumn> GetColumns(string databaseName, string tableName);

        /// <summary>Execute a query and return results as a grid structure.</summary>
        /// <param name="limit">Max rows to return.</param>
        QueryResult ExecuteQuery(string databaseName, string query, int limit = 1000);

        /// <summary>Get the SQL script for a specific object.</summary>
        string GetObjectScript(string databaseName, string objectName, string objectType);
    }

    /// <summary>
    /// Optional capability, kept separate so a provider implements it only if its platform supports
    /// diagrams.
    /// </summary>
    public interface IDiagramProvider
    {
        /// <summary>
        /// Get the tables and their relationships in a database.
        /// </summary>
        DiagramResult GetDatabaseDiagram(string databaseName);
    }

    /// <summary>
    /// Optional capability for platforms that can return a query plan.
    /// </summary>
    public interface IExplainProvider
    {
        /// <summary>
        /// Get the execution plan for a query.
        /// </summary>
        ExplainResult ExplainPlan(string databaseName, string query);
    }

    /// <summary>
    /// Optional capability for object dependency lookup.
    /// </summary>
    public interface ILineageProvider
    {
        /// <summary>
        /// Get the dependencies of the specified object.
        /// </summary>
        LineageResult GetObjectLineage(string databaseName, string objectName);
    }

    /// <summary>
    /// Advanced features: multi-statement execution and catalog enumeration.
    /// </summary>
    public interface IAdvancedProvider : IDiagramProvider, ILineageProvider
    {
        /// <summary>
        /// Execute multiple SQL statements in one batch.
        /// </summary>
        MultiQueryResult ExecuteQueryMulti(string databaseName, string query,
                                            int limit, string cancelToken);

        /// <summary>
        /// Get the catalog of objects of the given kind in a database.
        /// </summary>
        List<DatabaseObject> GetCatalog(string databaseName, string kind);
    }
}
