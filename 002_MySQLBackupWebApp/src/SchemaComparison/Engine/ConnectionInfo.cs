using System;

namespace SchemaComparison.Engine
{
    /// <summary>
    /// Where a schema provider connects. Database is the database to read (for Oracle: the
    /// schema, i.e. the owner, to read; ServiceName names the Oracle service).
    /// </summary>
    [Serializable]
    public class ConnectionInfo
    {
        public string Host { get; set; }

        /// <summary>Null means the platform's default port (1433, 3306, 5432, 1521).</summary>
        public int? Port { get; set; }

        public string Database { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        /// <summary>SQL Server only: Windows authentication instead of Username/Password.</summary>
        public bool IntegratedSecurity { get; set; }

        /// <summary>Require an encrypted connection (TLS).</summary>
        public bool UseEncryption { get; set; }

        /// <summary>Oracle only: the service name to connect to.</summary>
        public string ServiceName { get; set; }
    }
}
