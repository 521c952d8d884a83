using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Reflection;

namespace DatabaseManager.Providers
{
    /// <summary>
    /// Finds an ADO.NET client by name, so the web application needs a client library only for
    /// the platforms it actually connects to.
    /// </summary>
    public static class DbFactoryResolver
    {
        private static readonly ConcurrentDictionary<string, DbProviderFactory> Cache = new ConcurrentDictionary<string, DbProviderFactory>();

        /// <summary>
        /// The factory registered under invariantName (system.data/DbProviderFactories), else the
        /// static Instance of the assembly-qualified factory type, e.g.
        /// "Npgsql.NpgsqlFactory, Npgsql". Throws InvalidOperationException naming the missing
        /// client when neither is there.
        /// </summary>
        public static DbProviderFactory Get(string invariantName, string assemblyQualifiedFactoryType)
        {
            DbProviderFactory factory;
            if (Cache.TryGetValue(invariantName, out factory)) return factory;
            try
            {
                factory = DbProviderFactories.GetFactory(invariantName);
            }
            catch (Exception)
            {
                // Not registered; fall back to loading the type by name.
            }
            if (factory == null)
            {
                Type type = null;
                try
                {
                    type = Type.GetType(assemblyQualifiedFactoryType, false);
                }
                catch (Exception)
                {
                    // A damaged or mismatched assembly counts as missing.
                }
                FieldInfo instance = type == null ? null : type.GetField("Instance", BindingFlags.Public | BindingFlags.Static);
                if (instance != null) factory = instance.GetValue(null) as DbProviderFactory;
            }
            if (factory == null)
            {
                int comma = assemblyQualifiedFactoryType.IndexOf(',');
                string assembly = comma < 0 ? assemblyQualifiedFactoryType : assemblyQualifiedFactoryType.Substring(comma + 1).Trim();
                throw new InvalidOperationException("The database client '" + invariantName + "' is not available: deploy " + assembly +
                    ".dll to the application's bin folder or register '" + invariantName + "' under system.data/DbProviderFactories.");
            }
            Cache[invariantName] = factory;
            return factory;
        }
    }
}
