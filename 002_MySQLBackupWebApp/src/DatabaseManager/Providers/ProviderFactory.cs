/*
 * Maps a connection's Technology string to one of four concrete providers, which callers then use
 * only through IDatabaseProvider.
 */
using System;
using DatabaseManager.Core;

namespace DatabaseManager.Providers
{
    /// <summary>Creates the right provider instance for a given technology.</summary>
    public static class ProviderFactory
    {
        public static IDatabaseProvider GetProvider(ConnectionInfo info)
        {
            // Lower-casing makes the match case-insensitive; any other value throws
            // NotSupportedException.
            switch (info.Technology.ToLower())
            {
                case "sqlserver": return new SqlServerProvider(info);
                case "mysql": return new MySqlProvider(info);
                case "postgresql": return new PostgresProvider(info);
                case "oracle": return new OracleProvider(info);
                default: throw new NotSupportedException("Technology " + info.Technology + " is not supported.");
            }
        }
    }
}
