using System;
using System.IO;

namespace MySQLBackupWebApp
{
    /// <summary>
    /// Job logging shared by the web application and the console program: text log files,
    /// the JobLog rows and the running status of a job in JobMaster.
    /// </summary>
    public static class LogWriter
    {
        public static void LogWrite(string strLog, string Logfile_path)
        {
            try
            {
                // The folder is created if needed, then the text is appended as one line.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(Logfile_path)));
                File.AppendAllText(Logfile_path, strLog + Environment.NewLine);
            }
            catch (Exception) { }
        }

        public static void InsertLog_In_CE_JobLog(string LogFileID, string JobID, string logFileName, string LogDescription, DateTime JobStartDateTime, DateTime JobEndDatetime, bool JobExecutionSuccessOrFail, string BackupFileName, string BackupFileLocation, string LogFilePath, string Upd_BackupRestore_Description = "0", string Additional_Msg = "")
        {
            ExecuteNow.InsertLog_In_CE_JobLog(LogFileID, JobID, logFileName, LogDescription, JobStartDateTime, JobEndDatetime, JobExecutionSuccessOrFail, BackupFileName, BackupFileLocation, LogFilePath, Upd_BackupRestore_Description, Additional_Msg);
        }

        public static void UpdateJobStatus(string JobID, string Running_Idle, string LastRunDateTime = null)
        {
            DashBoard_Monitored_JobList.UpdateJobStatus(JobID, Running_Idle, LastRunDateTime);
        }
    }
}
