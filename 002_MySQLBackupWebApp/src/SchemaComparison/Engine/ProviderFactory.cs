/*
 * Maps each DbPlatform value to its schema provider, its script generator and its display name,
 * using parallel switches over SQL Server, MySQL, PostgreSQL and Oracle. Create and CreateRenderer
 * throw NotSupportedException for any other value, while IsAvailable returns false and DisplayName
 * falls back to the enum's own text. IsAvailable can therefore be checked first to avoid the
 * exception.
 */
namespace SchemaComparison.Engine
{
    /// <summary>
    /// Creates the schema provider, script generator, and SQL renderer for a
    /// chosen <see cref="DbPlatform"/>.
    /// </summary>
    public static class ProviderFactory
    {
        /// <summary>
        /// Returns a new provider on every call; nothing is cached.
        /// </summary>
        public static ISchemaProvider Create(DbPlatform platform)
        {
            switch (platform)
            {
                case DbPlatform.SqlServer:
                    return new SqlServerSchemaProvider();
                case DbPlatform.MySql:
                    return new MySqlSchemaProvider();
                case DbPlatform.PostgreSql:
                    return new PostgreSqlSchemaProvider();
                case DbPlatform.Oracle:
                    return new OracleSchemaProvider();
                default:
                    throw new System.NotSupportedException("No provider is registered for " + platform + ".");
            }
        }

        /// <summary>
        /// Lists the same four platforms as Create and CreateRenderer. A platform added to one
        /// switch has to be added to the others for them to agree.
        /// </summary>
        public static bool IsAvailable(DbPlatform platform)
        {
            switch (platform)
            {
                case DbPlatform.SqlServer:
                case DbPlatform.MySql:
                case DbPlatform.PostgreSql:
                case DbPlatform.Oracle:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The options are passed straight to the generator. The PostgreSQL generator substitutes
        /// defaults when they are null.
        /// </summary>
        public static IObjectSqlRenderer CreateRenderer(DbPlatform platform, ComparisonOptions options)
        {
            switch (platform)
            {
                case DbPlatform.SqlServer:
                    return new SqlServerScriptGenerator(options);
                case DbPlatform.MySql:
                    return new MySqlScriptGenerator(options);
                case DbPlatform.PostgreSql:
                    return new PostgreSqlScriptGenerator(options);
                case DbPlatform.Oracle:
                    return new OracleScriptGenerator(options);
                default:
                    throw new System.NotSupportedException("No renderer is registered for " + platform + ".");
            }
        }

        public static string DisplayName(DbPlatform platform)
        {
            switch (platform)
            {
                case DbPlatform.SqlServer: return "Microsoft SQL Server";
                case DbPlatform.MySql: return "MySQL";
                case DbPlatform.PostgreSql: return "PostgreSQL";
                case DbPlatform.Oracle: return "Oracle Database";
                // Unknown values are shown as the enum name.
                default: return platform.ToString();
            }
        }
    }
}
