namespace MySQLBackupWebApp
{
    /// <summary>
    /// The key-string cipher that the web application and the console program call by this name;
    /// it is the one that part 001 keeps nested in EmailAlertService.SendEmailToClient.
    /// </summary>
    public static class CryptoEngine
    {
        /// <summary>The one deployment key of the stored credentials (server, job, SMTP and user passwords):
        /// appSettings "SqlPlanner.CredentialKey", 24 characters, the same in every part.</summary>
        public static string CredentialKey
        {
            get { return System.Configuration.ConfigurationManager.AppSettings["SqlPlanner.CredentialKey"]; }
        }

        public static string Encrypt(string input, string key)
        {
            return DomainServerMonitoringSQLiteWinRM_W.EmailAlertService.SendEmailToClient.CryptoEngine.Encrypt(input, key);
        }

        public static string Decrypt(string input, string key)
        {
            return DomainServerMonitoringSQLiteWinRM_W.EmailAlertService.SendEmailToClient.CryptoEngine.Decrypt(input, key);
        }
    }
}
