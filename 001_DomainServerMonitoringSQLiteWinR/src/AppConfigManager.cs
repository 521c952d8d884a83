using System;
using System.Configuration;

namespace DomainServerMonitoringSQLiteWinRM_W
{
    // ==========================================
    // CONFIGURATION MANAGER
    // ==========================================
    public static class AppConfigManager
    {
        // SQL Server Configuration
        public static string SqlServer => GetConfigValue("SqlServer", "localhost");
        /// <summary>
        /// Every property re-reads AppSettings on each access, so values saved later and refreshed
        /// take effect without a restart.
        /// </summary>
        public static string SqlDatabase => GetConfigValue("SqlDatabase", "SQLPlanner");
        /// <summary>
        /// An empty username selects Windows authentication in GetSqlServerConnectionString.
        /// </summary>
        public static string SqlUsername => GetConfigValue("SqlUsername", "");
        public static string SqlPassword => GetConfigValue("SqlPassword", "");
        public static bool UseSqlServer => GetConfigValueBool("UseSqlServer", true);

        // Domain Configuration
        public static string DomainName => GetConfigValue("DomainName", "");
        public static string DomainUsername => GetConfigValue("DomainUsername", "");
        public static string DomainPassword => GetConfigValue("DomainPassword", "");

        // Application Settings
        public static int MonitoringIntervalSeconds => GetConfigValueInt("MonitoringIntervalSeconds", 60);
        public static int MonitoringDurationMinutes => GetConfigValueInt("MonitoringDurationMinutes", 5);
        public static bool AutoDiscoverServers => GetConfigValueBool("AutoDiscoverServers", true);

        // ==========================================
        // HELPER METHODS
        // ==========================================

        private static string GetConfigValue(string key, string defaultValue)
        {
            try
            {
                string value = ConfigurationManager.AppSettings[key];
                // A key that is present but set to an empty string is treated the same as a
                // missing key and yields the default.
                return string.IsNullOrEmpty(value) ? defaultValue : value;
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"Config key '{key}' not found, using default: {defaultValue}. Error: {ex.Message}");
                return defaultValue;
            }
        }

        private static int GetConfigValueInt(string key, int defaultValue)
        {
            try
            {
                string value = ConfigurationManager.AppSettings[key];
                // A missing key gives null, which TryParse rejects, so the default is returned;
                // "0" or a negative number is returned as is, with no range check.
                if (int.TryParse(value, out int result))
                {
                    return result;
                }
                return defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }

        private static bool GetConfigValueBool(string key, bool defaultValue)
        {
            try
            {
                string value = ConfigurationManager.AppSettings[key];
                // Only "true" or "false" in any letter case parse; "1", "yes" and the like fall
                // back to the default.
                if (bool.TryParse(value, out bool result))
                {
                    return result;
                }
                return defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }

        // ==========================================
        // CONFIGURATION UPDATES
        // ==========================================

        public static void SaveSqlServerConfig(string server, string database, string username, string password, bool useSqlServer)
        {
            try
            {
                Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                // The indexer returns null for a key absent from the file, so each of these keys
                // must already exist in appSettings or this line throws.
                config.AppSettings.Settings["SqlServer"].Value = server;
                config.AppSettings.Settings["SqlDatabase"].Value = database;
                config.AppSettings.Settings["SqlUsername"].Value = username;
                config.AppSettings.Settings["SqlPassword"].Value = password;
                config.AppSettings.Settings["UseSqlServer"].Value = useSqlServer.ToString();

                // Modified mode writes only the changed settings, and RefreshSection drops the
                // cached section so the properties above return the new values at once.
                config.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection("appSettings");

                Logger.LogInfo($"✓ SQL Server configuration saved to App.config");
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to save SQL Server config: {ex.Message}");
                // Rethrown after logging so the caller learns the save failed.
                throw;
            }
        }

        public static void SaveDomainConfig(string domainName, string username, string password)
        {
            try
            {
                Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                config.AppSettings.Settings["DomainName"].Value = domainName;
                config.AppSettings.Settings["DomainUsername"].Value = username;
                config.AppSettings.Settings["DomainPassword"].Value = password;

                config.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection("appSettings");

                Logger.LogInfo($"✓ Domain configuration saved to App.config");
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to save domain config: {ex.Message}");
                throw;
            }
        }

        // ==========================================
        // VALIDATION
        // ==========================================

        public static bool ValidateConfiguration(out string errorMessage)
        {
            // Checks run in order and stop at the first failure, so only one message is reported
            // at a time.
            errorMessage = "";

            // Check SQL Server config if enabled
            if (UseSqlServer)
            {
                // With the built-in defaults this and the database check cannot fail, since an
                // empty value falls back to a non-empty default.
                if (string.IsNullOrEmpty(SqlServer))
                {
                    errorMessage = "SQL Server name is required when SQL Server is enabled";
                    return false;
                }

                if (string.IsNullOrEmpty(SqlDatabase))
                {
                    errorMessage = "SQL Database name is required when SQL Server is enabled";
                    return false;
                }
            }

            // Check domain config
            if (string.IsNullOrEmpty(DomainUsername) || string.IsNullOrEmpty(DomainPassword))
            {
                // DomainName is not checked, only the username and password.
                errorMessage = "Domain username and password are required for server monitoring";
                return false;
            }

            return true;
        }

        public static string GetSqlServerConnectionString()
        {
            // Example with the defaults and no username:
            // "Server=localhost;Database=SQLPlanner;Integrated Security=true;Connection
            // Timeout=30;".
            if (string.IsNullOrEmpty(SqlUsername))
            {
                // Windows Authentication
                return $"Server={SqlServer};Database={SqlDatabase};Integrated Security=true;Connection Timeout=30;";
            }
            else
            {
                // SQL Server Authentication
                return $"Server={SqlServer};Database={SqlDatabase};User Id={SqlUsername};Password={SqlPassword};Connection Timeout=30;";
            }
        }
    }


}
