/*
 * Runs the stored SQL command of one job against the server and database recorded with it, and
 * returns the informational messages the server printed while it ran.
 * ExecuteSpecificIndexShrinkJob first reads the newest non-deleted Index_Shrink_Stats row for the
 * JobID from the SQLPlanner_Compact_DB database. It then builds a connection string from that
 * row's server, login, password and database and executes the command. Each run writes one job log
 * entry, marked as success or failure, and a failure is rethrown after it is logged. A mail step
 * in the finally block may then report the status through SendEmailToClient.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using MySQLBackupWebApp;

namespace SQLTaskRunConsoleApp
{
    public class IndexMain_DBShrink
    {
        /// <summary>
        /// Only jobType 3 does any work, and every other value returns an empty string at once.
        /// JobName only feeds the log text, the mail text and the log file name.
        /// </summary>
        public static string ExecuteSpecificIndexShrinkJob(string JobID, int jobType, string JobName = "")
        {
            string SQLCMD = "", SQLSERVERNAME = "", SQLLoginId = "", SQLPassword = "", SQLDBName = "",
               JobOutput = "", Email_ID = "";
            DateTime Start, End;
            string JobStatus = "", Email_To_Subject = "", Email_To_Body = "";
            int EmailJobExecutionStatus = 9;
            Email_To_Subject = "The Index or Shrink Job Executed Successfully";
            string directoryToLog = ConfigurationManager.AppSettings["LogFilePath"];
            // The log file name is a fixed prefix, then JobName, a dash, the current local time as
            // text and ".txt", e.g. prefix + "Nightly-" + time + ".txt".
            // CentralizedLoggingDirectoryPath puts the LogFilePath setting in front of that name.
            string patchloghistory = "c_App_IndexMaint_Or_ShrinkDB_Log_" + JobName.ToString() + "-" + DateTime.Now.ToString() + ".txt";
            string CentralizedLoggingDirectoryPath = directoryToLog + patchloghistory;
            if (jobType == 3)
            {
                using (SqlConnection JobQueryConnection = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
                {
                    // TOP 1 with ORDER BY CreatedDateTime DESC picks the newest row when a JobID
                    // has several. NOLOCK reads without waiting on locks, so uncommitted rows can
                    // be returned.
                    using (SqlCommand cmd = new SqlCommand("select top 1 [JobID],[SQLCommand],ServerAddress,UserID,PWD,DBName, JobExecutionStatusEmailRecepient "
                    + "from  [Index_Shrink_Stats] B with(nolock) where IsDeleted = 0 and JobID = @JobID order by CreatedDateTime Desc ", JobQueryConnection))
                    {
                        cmd.Parameters.AddWithValue("@JobID", JobID.ToString());
                        if (JobQueryConnection.State == System.Data.ConnectionState.Closed)
                            JobQueryConnection.Open();
                        cmd.CommandType = System.Data.CommandType.Text;
                        SqlDataReader dataobj = cmd.ExecuteReader();
                        if (dataobj.HasRows)
                        {
                            // If no row matches, every field stays empty. Opening the target
                            // connection then fails inside the try below, which takes the failure
                            // path.
                            while (dataobj.Read())
                            {
                                SQLCMD = dataobj[1].ToString();
                                SQLSERVERNAME = dataobj[2].ToString();
                                SQLLoginId = dataobj[3].ToString();
                                SQLPassword = dataobj[4].ToString();
                                // The stored password goes through CryptoEngine.Decrypt with
                                // CredentialKey before it is placed in the target connection
                                // string.
                                SQLPassword = CryptoEngine.Decrypt(SQLPassword, CryptoEngine.CredentialKey);
                                SQLDBName = dataobj[5].ToString();
                                Email_ID = dataobj[6].ToString();
                            }
                            dataobj.Close();
                            dataobj.Dispose();
                        }
                        // A new GUID per call gives this run's log entry its own run ID. Start is
                        // set before the try so that the catch can log it.
                        string runID = Guid.NewGuid().ToString();
                        Start = DateTime.Now;

                        string constrCompact_DB = string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3};", SQLSERVERNAME, SQLDBName, SQLLoginId, SQLPassword);
                        try
                        {
                            using (SqlConnection myMainConnection = new SqlConnection(constrCompact_DB))
                            {
                                using (SqlCommand myMainCommand = new SqlCommand(SQLCMD, myMainConnection))
                                {
                                    // Each informational message from the server, such as PRINT
                                    // output, is added on a new line to JobOutput, which is the
                                    // method's return value.
                                    myMainConnection.InfoMessage += delegate (object sender, SqlInfoMessageEventArgs e)
                                    {
                                        JobOutput = JobOutput + "\n" + e.Message;
                                    };
                                    myMainConnection.Open();
                                    // CommandTimeout is in seconds, and 9,990,000 seconds is about
                                    // 115 days, so long jobs are not stopped by the 30-second
                                    // default.
                                    myMainCommand.CommandTimeout = 9990000;
                                    var RowsAffected = myMainCommand.ExecuteNonQuery().ToString();
                                    End = DateTime.Now;
                                    JobStatus = "SUCCESS.";
                                    // The elapsed time is written as hours, minutes and seconds,
                                    // so a run of 1 minute 5 seconds is logged as 00:01:05.
                                    var TimeTaken = End - Start;
                                    LogWriter.InsertLog_In_CE_JobLog(runID, JobID, patchloghistory, "Execute Now - " + JobName + " - Database Index Or Shrink DB" +
                                        " Job Successfully completed , backup file name : " + JobOutput.ToString() + "elapsed time is : " + TimeTaken.ToString(@"hh\:mm\:ss"), Start, End, true, "", "", CentralizedLoggingDirectoryPath, "0", "");
                                    myMainConnection.Close();
                                    myMainConnection.Dispose();
                                }
                            }
                        }
                        catch (Exception subjectEvent)
                        {
                            // On failure the mail subject is replaced with the error text, and the
                            // entry is logged with the failure flag and the current time as its
                            // end. The exception then goes back to the caller.
                            JobStatus = "FAIL.";
                            Email_To_Subject = "There were error while executing " + JobName + " Job , Error message : " + subjectEvent.Message;
                            LogWriter.InsertLog_In_CE_JobLog(runID, JobID, patchloghistory, "Execute Now - Error Occured while performing " + "Database Index Or Shrink DB" + " Job, Job Name " + JobName + " , Errro message : " + subjectEvent.Message, Start, DateTime.Now, false, "", "", CentralizedLoggingDirectoryPath, "0", "");
                            throw subjectEvent;
                        }
                        finally
                        {
                            try
                            {
                                // A mail is sent only when EmailJobExecutionStatus matches a
                                // branch's value. For 0 and 1, JobStatus must also equal the
                                // compared text exactly, while the branch for 2 ignores JobStatus.
                                // Mail goes to the recipient read from the job row.
                                if (EmailJobExecutionStatus == 0 && JobStatus == "FAIL")
                                {
                                    SendEmailToClient.SendEmail(Email_ID, JobName + "Index Or Shrink" + " Job - " + JobStatus, DateTime.Now.ToString() + " - " + Email_To_Subject);
                                }
                                else if (EmailJobExecutionStatus == 1 && JobStatus == "SUCCESS")
                                {
                                    SendEmailToClient.SendEmail(Email_ID, JobName + " " + "Index Or Shrink" + " Job status was - " + JobStatus, DateTime.Now.ToString() + " - " + Email_To_Subject);
                                }
                                else if (EmailJobExecutionStatus == 2)
                                {
                                    SendEmailToClient.SendEmail(Email_ID, JobName + " " + "Index Or Shrink" + " Job status was - " + JobStatus, DateTime.Now.ToString() + " - " + Email_To_Subject);
                                }
                            }
                            catch (Exception error)
                            {
                                throw error;
                            }
                        }
                    }
                    if (JobQueryConnection.State == System.Data.ConnectionState.Open)
                    {
                        JobQueryConnection.Close();
                        JobQueryConnection.Dispose();
                    }
                }
            }
            return JobOutput;
        }

        /// <summary>
        /// Returns only the message text from the event arguments.
        /// </summary>
        public static string OnInfoMessageGenerated(object sender, System.Data.SqlClient.SqlInfoMessageEventArgs args)
        {
            return args.Message;
        }
    }
}
