using System;

namespace DatabaseManager.Core
{
    /// <summary>Where a database provider connects; ProviderFactory picks the provider by Technology.</summary>
    [Serializable]
    public class ConnectionInfo
    {
        /// <summary>"sqlserver", "mysql", "postgresql" or "oracle" (any case).</summary>
        public string Technology { get; set; }

        public string Host { get; set; }

        /// <summary>Null means the platform's default port.</summary>
        public int? Port { get; set; }

        /// <summary>
        /// An empty Username means Windows authentication (SQL Server only).
        /// </summary>
        public string Username { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// Database used when a call passes none (for Oracle: the service name).
        /// </summary>
        public string DefaultDatabase { get; set; }

        /// <summary>Require an encrypted (TLS) connection.</summary>
        public bool UseEncryption { get; set; }
    }
}
