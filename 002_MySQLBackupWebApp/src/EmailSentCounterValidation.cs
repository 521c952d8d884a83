using System;
using System.Configuration;
using System.Data.SqlClient;

namespace MySQLBackupWebApp
{
    public static class EmailSentCounterValidation
    {
        // Each run of a job that mails its status logs one JobLog row under its log file name, so
        // the rows under that name count the e-mails already sent for the log file.
        public static int EmailSentCounter(string LogFileName, string LogFilePath)
        {
            using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                SqlCommand cmd = new SqlCommand("select count(*) from [JobLog] where [LogFileName] = @LogFileName", conn);
                cmd.Parameters.AddWithValue("@LogFileName", LogFileName);
                conn.Open();
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }
    }
}
