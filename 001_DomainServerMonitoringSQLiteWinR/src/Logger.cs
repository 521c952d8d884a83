using System;
using System.Collections.Generic;
using System.IO;

namespace DomainServerMonitoringSQLiteWinRM_W
{
    /// <summary>
    /// Appends timestamped lines to one file per run; Initialize must be called first or writes
    /// have no path.
    /// </summary>
    public static class Logger
    {
        private static string logDirectory;
        private static string logFilePath;

        public static void Initialize(string applicationPath, string log_type_name)
        {


            // Create Logs directory
            logDirectory = Path.Combine(applicationPath, "Logs");
            if (!Directory.Exists(logDirectory))
            {
                Directory.CreateDirectory(logDirectory);
            }

            // Create log file with timestamp
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            // The type name is joined to the timestamp with no separator, e.g.
            // "ServerMonitoring_Alert2024-01-05_09-30-00.log" for type "Alert".
            logFilePath = Path.Combine(logDirectory, $"ServerMonitoring_{log_type_name}{timestamp}.log");

            // Create the log file if it doesn't exist
            if (!File.Exists(logFilePath))
            {
                // File.Create returns an open stream, disposed at once so later appends can open
                // the file.
                File.Create(logFilePath).Dispose();
            }

            // Log initialization
            LogInfo("=".PadRight(80, '='));
            LogInfo($"SERVER MONITORING APPLICATION STARTED");
            LogInfo($"Log File: {logFilePath}");
            LogInfo($"Start Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
            LogInfo("=".PadRight(80, '='));
        }

        public static void LogInfo(string message)
        {
            WriteToFile("INFO", message);
        }

        public static void LogWarning(string message)
        {
            WriteToFile("WARNING", message);
        }

        public static void LogError(string message)
        {
            WriteToFile("ERROR", message);
        }

        public static void LogError(string message, Exception ex)
        {
            // The message, exception and stack trace land on separate lines under one timestamp
            // prefix.
            WriteToFile("ERROR", $"{message}\nException: {ex.Message}\nStackTrace: {ex.StackTrace}");
        }

        public static void LogSuccess(string message)
        {
            WriteToFile("SUCCESS", message);
        }

        public static void LogMethodStart(string methodName, string parameters = "")
        {
            WriteToFile("METHOD_START", $"{methodName}({parameters})");
        }

        public static void LogMethodEnd(string methodName, string result = "")
        {
            WriteToFile("METHOD_END", $"{methodName} - {result}");
        }

        public static void LogVariable(string variableName, object variableValue)
        {
            // A null value is logged as the text NULL instead of throwing.
            string valueStr = variableValue == null ? "NULL" : variableValue.ToString();
            WriteToFile("VARIABLE", $"{variableName} = {valueStr}");
        }

        public static void LogCollection<T>(string collectionName, List<T> collection)
        {
            // A null list logs Count = 0 and no items.
            WriteToFile("COLLECTION", $"{collectionName}: Count = {collection?.Count ?? 0}");
            if (collection != null && collection.Count > 0)
            {
                for (int i = 0; i < collection.Count; i++)
                {
                    WriteToFile("COLLECTION", $"  [{i}] = {collection[i]}");
                }
            }
        }

        private static void WriteToFile(string level, string message)
        {
            try
            {
                string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                // Each entry has the form "[yyyy-MM-dd HH:mm:ss.fff] [LEVEL] message".
                string logEntry = $"[{timestamp}] [{level}] {message}";

                // Write to file
                using (StreamWriter sw = new StreamWriter(logFilePath, true, System.Text.Encoding.UTF8))
                {
                    sw.WriteLine(logEntry);
                    sw.Flush();
                }
            }
            catch (Exception)
            {
                // Silently fail if the log file cannot be written
            }
        }

        public static string GetLogFilePath()
        {
            return logFilePath;
        }

        public static string GetLogsDirectory()
        {
            return logDirectory;
        }
    }

    public static class Globals
    {
        /// <summary>
        /// Starts with two line breaks so later appended alert text begins below any preceding
        /// content.
        /// </summary>
        public static string AlertEmailContent = "  <br /> <br />  ";

        public static string EmailRecepient = "";
        public static string EscalatedRecipientsEmail = "";
        public static string AlertJobStatusMsg = "";
        public static string AlertFoundServerName = "";
        public static string AlertType = "";

        /// <summary>
        /// Kept as text "0" rather than a number, and SQL_Server_Not_Reachable likewise as "NO".
        /// </summary>
        public static string AlertFound = "0";
        public static string Last_SQL_ERR_Row_InsertedDateTime = "";
        public static string Last_DB_BKUP_LOCATION_InsertedDateTime = "";

        public static string MonitoringSQLServer_CurrentDateTime = "";
        public static string SQL_Server_Not_Reachable = "NO";

        public static string Email_File_NameToAttached = "";
        public static string IsHadrEnabled = "";
        public static string TRAIL_OR_PROF = "";
        public static string IsWarningOrCritical = "";
        public static string DNS_HostName = "";

        public static string logFileName = "";
        public static string file_path = "";
        public static string JobName = "";
        /// <summary>
        /// Braces are doubled because of the $ prefix and quotes doubled because of @, producing
        /// single braces and quotes in the HTML.
        /// </summary>
        public static string HTML_Email_Start_CSS_Style = $@"<!DOCTYPE html> <html lang=""en""> <head> <style> .header {{ padding: 10px;text-align:center;background: #009688;color: white;font-size: 15px;}}  .content {{padding:20px;}} </style> </head> <body> ";
        public static string HTML_Email_HeaderContent = "";
        public static string HTML_Email_End_CSS_Style = " </body> </br> <hr> <p> Login to SQL Planner, analyze the root-cause in a minute.</p> </html> ";

        public static string Subscription_Report_Template_path = @"C:\SQLMaintenancePlanner\Release\Reports\";
        public static int count_from_db_found_to_send_email_check = 0;
    }
}
