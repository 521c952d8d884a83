using System.Data.SqlClient;

namespace MySQLBackupWebApp.Shared
{
    /// <summary>
    /// A SQL Server instance whose connection details are stored by this app.
    /// </summary>
    public class MonitoredServer
    {
        public const byte AUTH_SQL = 1;
        public const byte AUTH_WINDOWS = 2;

        public long ServerId { get; set; }
        public string FriendlyName { get; set; }
        public string HostName { get; set; }
        public string DefaultDatabase { get; set; }
        /// <summary>
        /// Any value other than AUTH_WINDOWS is treated as SQL login.
        /// </summary>
        public byte AuthType { get; set; }          // AUTH_SQL or AUTH_WINDOWS
        public string LoginName { get; set; }
        public string EncryptedPassword { get; set; }
        public int SampleIntervalMs { get; set; }

        /// <summary>
        /// Builds the connection string for the target SQL Server; falls back to
        /// "master" when no default database is set.
        /// </summary>
        public string BuildTargetConnectionString(int connectTimeoutSeconds)
        {
            var builder = new SqlConnectionStringBuilder();
            builder.DataSource = HostName;
            // Both null and empty fall back to master.
            builder.InitialCatalog = string.IsNullOrEmpty(DefaultDatabase) ? "master" : DefaultDatabase;
            builder.ConnectTimeout = connectTimeoutSeconds;
            builder.ApplicationName = "SQLPlanner.Collector";
            builder.Pooling = true;
            if (AuthType == AUTH_WINDOWS)
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.IntegratedSecurity = false;
                builder.UserID = LoginName;
                // Decrypting here means the plaintext password ends up in the returned connection
                // string.
                builder.Password = CryptoHelper.Decrypt(EncryptedPassword);
            }
            return builder.ConnectionString;
        }
    }
}
