/*
 * Appends timestamped lines to one fixed log file; a shared lock serializes writers within the
 * process, and any I/O failure in Log or ClearLog is swallowed so logging never throws to the
 * caller.
 */
using System;
using System.IO;

namespace MySQLBackupWebApp
{
    public static class FileLogger
    {
        private static readonly string LogFilePath = @"C:\SQLMaintenancePlanner\Log\AlertDetailsReport_Debug.log";
        private static readonly object _lockObject = new object();

        public static void Log(string message)
        {
            try
            {
                lock (_lockObject)
                {
                    string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    string logMessage = $"[{timestamp}] {message}";

                    File.AppendAllText(LogFilePath, logMessage + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }

        public static void LogError(string message, Exception ex = null)
        {
            string errorMessage = ex != null
                ? $"ERROR: {message}\n{ex.Message}\n{ex.StackTrace}"
                : $"ERROR: {message}";
            Log(errorMessage);
        }

        /// <summary>
        /// Deletes the file and then logs a line, so a cleared log starts with that one entry; with
        /// no file present nothing is written.
        /// </summary>
        public static void ClearLog()
        {
            try
            {
                if (File.Exists(LogFilePath))
                {
                    File.Delete(LogFilePath);
                    Log("Log file cleared");
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
