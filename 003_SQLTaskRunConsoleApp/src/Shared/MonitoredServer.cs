/*
 * Holds one monitored server's repository settings and turns them into a pooled SqlClient
 * connection string for the collector. An AuthType of AUTH_WINDOWS uses integrated security, and
 * every other value uses SQL login with the password decrypted through CryptoHelper.
 */
using System.Data.SqlClient;

namespace SQLTaskRunConsoleApp.Shared
{
    public class MonitoredServer
    {
        public const byte AUTH_SQL = 1;
        public const byte AUTH_WINDOWS = 2;

        public long ServerId { get; set; }
        public string FriendlyName { get; set; }
        public string HostName { get; set; }
        public string DefaultDatabase { get; set; }
        public byte AuthType { get; set; }
        public string LoginName { get; set; }
        public string EncryptedPassword { get; set; }
        public int SampleIntervalMs { get; set; }

        public string BuildTargetConnectionString(int connectTimeoutSeconds)
        {
            SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder();
            sb.DataSource = HostName;
            // An empty or null DefaultDatabase connects to master.
            sb.InitialCatalog = string.IsNullOrEmpty(DefaultDatabase) ? "master" : DefaultDatabase;
            sb.ConnectTimeout = connectTimeoutSeconds;
            sb.ApplicationName = "SQLPlanner.Collector";
            sb.Pooling = true;

            if (AuthType == AUTH_WINDOWS)
            {
                sb.IntegratedSecurity = true;
            }
            else
            {
                sb.IntegratedSecurity = false;
                sb.UserID = LoginName;
                // Decrypts on every call, and an empty stored value gives an empty password.
                sb.Password = CryptoHelper.Decrypt(EncryptedPassword);
            }

            return sb.ConnectionString;
        }
    }
}
