/*
 * Contracts for platform-specific schema work. A schema provider tests connections, lists
 * databases and reads a SchemaModel, then turns two models and their ComparisonResult into a sync
 * script, either as one string or as ScriptUnit pieces, and can run a script on a target.
 */
using System.Collections.Generic;

namespace SchemaComparison.Engine
{
    public interface ISchemaProvider
    {
        DbPlatform Platform { get; }

        void TestConnection(ConnectionInfo connection);

        List<string> ListDatabases(ConnectionInfo connection);

        SchemaModel ReadSchema(ConnectionInfo connection, ComparisonOptions options);

        string GenerateSyncScript(
            SchemaModel source,
            SchemaModel target,
            ComparisonResult result,
            ComparisonOptions options);

        List<ScriptUnit> GenerateScriptUnits(
            SchemaModel source,
            SchemaModel target,
            ComparisonResult result,
            ComparisonOptions options);

        string GetScriptHeader(SchemaModel source, SchemaModel target);

        void ExecuteScript(ConnectionInfo target, string script);
    }

    public interface IObjectSqlRenderer
    {
        string Render(DbObjectKind kind, SchemaModel model, string qualifiedName);
    }
}
