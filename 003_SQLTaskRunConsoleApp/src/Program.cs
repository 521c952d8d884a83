/*
 * Runs one scheduled unit of work each time the process starts, chosen by the first command-line
 * argument. Main first checks licence values that the licence retrieval call leaves in
 * AlertMethods.Globals, and it exits early when the licence is expired, over its job limit or of
 * an unrecognised type. A few fixed argument values start utility modes for alert orchestration,
 * PostgreSQL collection, wait statistics and wait rollups. Any other argument is a JobID, and its
 * JobMaster row picks a job branch by JobType. Each branch logs to text files, records progress in
 * JobMaster and the job log, and may email a recipient according to SendEmailOn; runs that reach
 * the end also prune old files and refresh licence-usage data.
 */
using MySQLBackupWebApp;
using Npgsql;
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net.Mail;
using System.Web;
using System.Web.Configuration;

namespace SQLTaskRunConsoleApp
{
    /// <summary>
    /// Every member is static, so steps share state only through Main's locals and the
    /// AlertMethods.Globals fields that the called helpers read and write.
    /// </summary>
    class Program
    {

         /// <summary>
         /// Main expects at least one argument, and it reads args[0] before any null test, so a run
         /// with no arguments throws at that first read. Main returns early at many points, and
         /// every such return skips the cleanup and licence-usage calls at its tail.
         /// </summary>
         static void Main(string[] args)
        {
            // The handler is registered before anything else. An exception that escapes any later
            // step, including licence code that runs outside a try block, is then written to the
            // global error log.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionTrapper);
            // LogFilePath is used as a raw prefix and file names are appended with no separator,
            // so the configured value must end with a path separator for logs to land inside that
            // folder.
            string path = System.Configuration.ConfigurationManager.AppSettings["LogFilePath"];
            // The file name carries no date and no job, so every run appends its licence events to
            // this same file.
            string lic_log_file_path = path + "Lic_Log_" + ".txt";



            //***** get licence Keys
            LicenceValidation.licence_Professional_Key_Retrieve_DB();
            // Every licence value starts at an empty or zero default, so a Globals field that was
            // never filled is tested as that default rather than as null.
            int LIC_ID_Int = 0;
            string LIC_GUID_Str = "";
            int LIC_NO_OF_SERVERS_MON = 0;
            string InstallDateTime = "";
            string LIC_TYPE = "";

            string ExpiryDateStr  = "";
            string Srvr_System_Todays_Date_Time = "";
            long ExpDate_NowDate_Int = 0;


            // These values come from AlertMethods.Globals, which the licence retrieval call just
            // above fills. Moving these reads ahead of that call would test defaults instead of
            // stored licence data.
            LIC_GUID_Str = AlertMethods.Globals.LIC_GUID;
            LIC_ID_Int = System.Convert.ToInt32(AlertMethods.Globals.LIC_ID);
            LIC_NO_OF_SERVERS_MON = AlertMethods.Globals.LIC_QTY;
            string Response_Msg_To_User = AlertMethods.Globals.MSG_TO_USER;
            InstallDateTime = AlertMethods.Globals.InstallDate;

            try
            {
                // If the expiry value is missing, ToString throws and ExpiryDateStr stays empty.
                // An ENTERPRISE licence then fails Convert.ToInt64 below and is treated as
                // corrupted; the TRIAL branch never reads this string.
                ExpiryDateStr = AlertMethods.Globals.expiry_date.ToString();
            }
            catch (Exception ex)
            {
                LogWriter.LogWrite("\r" + DateTime.Now.ToString() + " expiry date string to date " + ex.Message.ToString(), lic_log_file_path);
               
            }
 

            // The server's current date goes through the same separator stripping as the expiry.
            // TRIAL later parses it as yyyyMMdd, and ENTERPRISE compares it as a plain integer.
            Srvr_System_Todays_Date_Time = AlertMethods.Globals.SRVR_TODAY_DATE.ToString();
            // Stripping '-', ':', '.' and spaces turns a formatted date-time into a plain digit
            // string. For example, a value laid out as yyyy-MM-dd HH:mm:ss becomes the 14 digits
            // yyyyMMddHHmmss. Any other character left in place makes the later Convert.ToInt64
            // throw.
            ExpiryDateStr  = ExpiryDateStr.Replace("-", ""); 
            ExpiryDateStr  = ExpiryDateStr.Replace(":", "");
            ExpiryDateStr  = ExpiryDateStr.Replace(".", "");
            ExpiryDateStr  = ExpiryDateStr.Replace(" ", ""); 

            Srvr_System_Todays_Date_Time = Srvr_System_Todays_Date_Time.Replace("-", "");
            Srvr_System_Todays_Date_Time = Srvr_System_Todays_Date_Time.Replace(":", "");
            Srvr_System_Todays_Date_Time = Srvr_System_Todays_Date_Time.Replace(".", "");
            Srvr_System_Todays_Date_Time = Srvr_System_Todays_Date_Time.Replace(" ", "");

             // The licence type decides the branch below, and the comparisons are exact, so case
             // and spacing must match the stored text.
             LIC_TYPE = AlertMethods.Globals.TRAIL_OR_PROF;
            int Total_Unique_Servers_Monitored = AlertMethods.Globals.SQLPLanner_Usage_Total_Unique_Server_Found;

            // The flag starts at 1 and only a branch that passes its checks clears it. Any path
            // that does not clear it is stopped by the test after the branches.
            int is_corrupted_number_found = 1;

            // The comparison is case-sensitive, so a type of "Trial" or "enterprise" falls into
            // the final else and stops the run as invalid.
            if (LIC_TYPE == "TRIAL")
            {
                try
                { 
                    // ParseExact with yyyyMMdd accepts only an eight-digit string. A longer
                    // stripped value, such as one that still holds a time, throws and lands in the
                    // catch below. That catch shows a warning but lets the run go on to the
                    // job-count check.
                    System.DateTime Todays_Date_System_Date_FMT = System.DateTime.ParseExact(Srvr_System_Todays_Date_Time, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                    System.DateTime Trial_Start_Date_system_Date_FMT = System.DateTime.ParseExact(InstallDateTime, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                    // Both parsed values fall at midnight, so the difference is a whole number of
                    // days. For example, an install date ten days back gives TotalDays of 10.
                    TimeSpan date_dif_days_cnt = Todays_Date_System_Date_FMT - Trial_Start_Date_system_Date_FMT;

                    // The test is strictly greater than 15. A run on day 15 after installation is
                    // still allowed, and day 16 stops with the expiry warning.
                    if (date_dif_days_cnt.TotalDays > 15)
                    { 
                        LicenceValidation.Lic_Display_Warning_Msg_In_SQLPlanner("YOUR SQL PLANNER TRIAL LICENCE IS EXPIRED, To CONTINUE USING PLEASE BUY LICENCE from www.vendor.example");
                        LogWriter.LogWrite("\r" + System.DateTime.Now.ToString() + " Trial software , exceeded trial duration ", lic_log_file_path);
                        return;
                    }
                }
                catch (Exception ex1)
                {
                    LicenceValidation.Lic_Display_Warning_Msg_In_SQLPlanner("TRIAL LICENCE TodayDate - Start date had error , contact www.vendor.example - err - " + ex1.Message.ToString());
                } 
                // The flag is cleared after the date check, so reaching this line means the trial
                // period had not run out or its dates could not be parsed.
                is_corrupted_number_found = 0;
                // The job count is fetched for whatever args[0] holds, including a utility-mode
                // keyword, and is converted with ToInt16. A count of 6 continues; a count of 7 or
                // more ends the run before any job or mode starts.
                if (System.Convert.ToInt16(SQLMaint_Common_Jobs.Trial_Total_JobCount_Validation(args[0].ToString())) > 6)
                {
                    LogWriter.LogWrite("\r" + System.DateTime.Now.ToString() + " Number of jobs exceeded in trial plan found , quiting ", lic_log_file_path);
                    return;
                }
            }
            else if (LIC_TYPE == "ENTERPRISE")
            {
                // All four conditions must hold: an ID from 500000 to 1000000 inclusive, a server
                // quantity above zero and a GUID longer than ten characters. If any of them fails,
                // the flag stays 1 and the run stops at the check after the branches.
                if (LIC_ID_Int >= 500000 && LIC_ID_Int <= 1000000 && LIC_NO_OF_SERVERS_MON > 0 && LIC_GUID_Str.Length > 10)
                {
                    //monited instances found 
                    is_corrupted_number_found = 0;
                    try
                    {
                        // Both stripped strings are compared as 64-bit integers. This follows
                        // calendar order only while both have the same field order and length,
                        // year first. A non-digit character or an empty string throws, and the
                        // catch marks the licence as corrupted.
                        Int64 ExpDate_Int = System.Convert.ToInt64(ExpiryDateStr.ToString());
                        ExpDate_NowDate_Int = System.Convert.ToInt64(Srvr_System_Todays_Date_Time.ToString());

                        // The run stops only when the expiry number is strictly smaller than
                        // today's, so an expiry equal to the current value still runs.
                        if (ExpDate_Int < ExpDate_NowDate_Int)
                        { 
                            LicenceValidation.Lic_Display_Warning_Msg_In_SQLPlanner("YOUR SQL PLANNER LICENCE IS EXPIRED,PLEASE CONTACT SUPPORT support@vendor.example TO RENEW.");
                            LogWriter.LogWrite("\r" + DateTime.Now.ToString() + " professional lic time expired ", lic_log_file_path);
                            return;
                        }
                    }
                    catch (Exception ex1)
                    {
                        is_corrupted_number_found = 1;
                        LogWriter.LogWrite("\r" + DateTime.Now.ToString() + " professional lic had some err " + ex1.Message.ToString(), lic_log_file_path);
                    }
                }
            }
            else
            {
                // Any type other than the two exact strings stops the run here, including an empty
                // type when nothing was retrieved.
                LicenceValidation.Lic_Display_Warning_Msg_In_SQLPlanner("YOUR SQL PLANNER LICENCE IS INVALID OR CRACKED VERSION & IS ILLEGAL, CONTACT SUPPORT support@vendor.example SOON.");
                LogWriter.LogWrite("\r" + DateTime.Now.ToString() + " Lic neither trial nor professional detected, may be user trying to crack SQL Planner", lic_log_file_path);
                return;
            } 
            // This check is reached with the flag still set by an ENTERPRISE licence that failed
            // the ID, quantity or GUID test, or whose dates could not be converted. A passing
            // TRIAL or ENTERPRISE licence has already cleared it.
            if (is_corrupted_number_found == 1)
            {
                LicenceValidation.Lic_Display_Warning_Msg_In_SQLPlanner("YOUR SQL PLANNER LICENCE IS INVALID / EXPIRED OR CORRUPTED , CONTACT SUPPORT support@vendor.example SOON.");
                LogWriter.LogWrite("\r" + DateTime.Now.ToString() + " Lic invalid detected ", lic_log_file_path);
                return;
            }
            ////***** //get licence Keys


            int JobType = 0;
            String ServerName = "";
            string UserID = "";
            string Password = "";
            string DBName = "";
            string JobName = "";
            string Backup_command = "";
            string BackupJobID = "";
            // This is the process start time until the backup loop resets it for each command. The
            // alert, audit, index and scripting failure paths log it as their start, so their
            // job-log rows span from process start.
            DateTime jobrun_start_datetime = DateTime.Now;
            string to_email_recepnt = "";
            // The default log is one file per calendar day, named month-day-year. The utility
            // modes and the job lookup share it; the backup, alert, index and audit branches later
            // point fileName at a file for their own run.
            string fileName = "Schedule_Log_" + DateTime.Today.ToString("MM-dd-yyyy") + ".txt";
            string LogfilePathOnly = "";


            string CommandOutput = "";

            //Backup DB  & Restore Test server
            string SQLEditionOfBackup = "";
            // The storage, shared and restore directory values below are joined directly to the
            // backup file name when copy, delete and restore commands are built.
            string StorageLocationPath_UNC = "";
            string StorageLocationID = "";
            bool RestoreToAnotherTestSrvr_EnabledorNot = false;
            string SharedDirectoryPath = "";
            string TestServerName = "";
            string Test_ServerUserID = "";
            string Test_ServerPassword = "";
            string Test_DBName = "";
            // 9 is a sentinel outside the 0, 1 and 2 modes that the email code recognises, so a
            // job with no SendEmailOn value sends no mail.
            int Send_Email_Int = 9;
            bool Drop_DB_IfExists = false;
            string RestoreDirectoryPath = "";
            bool PerformDBCCCheckDB = false;
            bool EnableDisableCmdShell = false;
            string Restore_Command_Prepared = "";
            bool DeleteBakFile_FromSharedDir = false;
            string DB_compatibility_version_of_source = "";
            string RestoreWithRecovery = "";

            //ALERT ME
            string login_authentication_type = "";

            //backup final email status
            string restore_command_final = "";
            // restore_command_base holds restore text read from the job row. restore_command_final
            // later joins it with each backup file name.
            string restore_command_base = "";

            // Send_Email_Status drives the email choice. The email code tests for "SUCCESS" and
            // "FAIL", and the restore failure path sets a third value, "Error.Check Log..".
            string Send_Email_Status = "";
            // This success text stays unless a failure path replaces it, and it becomes the body
            // of the status email.
            string email_status_message = " The Job Executed Successfully";

                // fileName now holds the full path of the daily log. Branches that want their own
                // log rebuild it from path and a new file name.
                fileName = path + fileName;

            // This is the connection string for the application's own database, which holds
            // JobMaster, the job configuration tables and the licence settings. Every lookup and
            // status update uses it; jobs reach monitored servers with credentials read from that
            // database.
            string cs = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;



            // Special argument values pick a utility mode instead of a JobID. The alerting and
            // rollup modes return when they end, but the PostgreSQL and WaitsAnalysis modes fall
            // through to the JobID lookup below with args[0] as the JobID.
            if (args[0].ToString().ToUpper() == "USP_ORCHESTRATE_SERVER_ALERTING_CHECKS")
            {
                try
                {
                        // The stored procedure may run for up to 600 seconds. Success and failure
                        // both return from Main, so this mode never reaches the job lookup or the
                        // tail calls.
                        using (SqlConnection con = new SqlConnection(cs))
                        {
                            using (SqlCommand cmd = new SqlCommand("USP_ORCHESTRATE_SERVER_ALERTING_CHECKS", con))
                            {
                                cmd.CommandType = CommandType.StoredProcedure;
                                cmd.CommandTimeout = 600;
                                if (con.State != ConnectionState.Open)
                                    con.Open();
                                var result = cmd.ExecuteScalar();
                                if (result != null)
                                {
                                    string status = result.ToString();
                                }
                            }
                        }
                        return;
                    }
                catch (SqlException ex1)
                {
                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " Error: Backend USP_ORCHESTRATE_SERVER_ALERTING_CHECKS method Error " + ex1.Message, fileName);
                    return;
                }         
                catch (Exception ex1)
                {
                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " Error: Backend USP_ORCHESTRATE_SERVER_ALERTING_CHECKS method Error " + ex1.Message, fileName);
                    return;
                }

            }
            else if (args[0].ToString().ToLower() == "monitor_postgresql")
            {
                try
                {
                    // The asynchronous collector is waited on synchronously because Main is not
                    // async. Any exception is logged to a new file stamped to the second, and
                    // control then goes on to the JobID lookup.
                    PgCollector.CollectAllServersOnceAsync().GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    string postgreSQLDataPullLogPath = WebConfigurationManager.AppSettings["LogFilePath"] + string.Format("PostgreSQL_Data_Pull_Error_{0:yyyyMMdd_HHmmss}.txt", DateTime.Now);
                    LogWriter.LogWrite("\r" + System.DateTime.Now.ToString() + "Error: Backend PostgreSQL Server Monitor Error " + ex.Message, postgreSQLDataPullLogPath);
                }
            }else if (args[0] != null && args[0].ToString().StartsWith("WaitsAnalysis|", StringComparison.OrdinalIgnoreCase)) {
                // e.g. args[0] = "WaitsAnalysis|1234567890123"
                var parts = args[0].ToString().Split('|');
                long serverId;
                // If the part after the bar is missing or not numeric, collection is skipped with
                // no log entry. Either way, control goes on to the JobID lookup with the whole
                // argument.
                if (parts.Length > 1 && long.TryParse(parts[1], out serverId))
                {
                    SQLTaskRunConsoleApp.Collector.WaitStatsCollector.CollectAndStore(serverId);
                }
            }
            else if (args[0] != null && args[0].ToString().ToUpper() == "WAIT_ANALYSIS_ROLLUPJOB_EVERY15MINUTE")
            {
                try
                {
                        using (SqlConnection con = new SqlConnection(cs))
                        {
                            using (SqlCommand cmd = new SqlCommand("sqlp_wta_usp_Run_Due_Jobs", con))
                            {
                                cmd.CommandType = CommandType.StoredProcedure;
                                // The rollup procedure gets 2600 seconds. This try catches only
                                // SqlException, so any other failure leaves Main and reaches the
                                // unhandled-exception handler.
                                cmd.CommandTimeout = 2600;
                                if (con.State != ConnectionState.Open)
                                    con.Open();

                                var result = cmd.ExecuteScalar();
                                if (result != null)
                                {
                                    string status = result.ToString();
                                }
                            }
                        }         
                        return;
                }
                catch (SqlException ex1)
                {
                    // Each failed rollup writes its own log file stamped to the second, then
                    // returns from Main.
                    string wait_analysis_all_jobs_path = WebConfigurationManager.AppSettings["LogFilePath"] + string.Format("SQL_WaitAnalysisRollup_Error_{0:yyyyMMdd_HHmmss}.txt", DateTime.Now);
                    LogWriter.LogWrite("\r" + System.DateTime.Now.ToString() + "Error: Backend SQL_WaitAnalysisRollup method Error " + ex1.Message, wait_analysis_all_jobs_path);
                    return;
                }
            }
            
            using (SqlConnection conn = new SqlConnection(cs))
            {
                // The lookup returns at most one non-deleted job, and its JobType picks the branch
                // below. Its SendEmailOn and recipient are defaults, which the backup branch
                // replaces with values from BackupJobConfiguration.
                SqlCommand com = new SqlCommand("select top 1 j.JobID,j.JobName,j.JobType,SendEmailOn,JobExecutionStatusEmailRecepient  from JobMaster j with(nolock) Where j.IsDeleted = 0 and J.JobID = @JobID", conn);
                com.Parameters.AddWithValue("@JobID", args[0]);

                try
                {
                    if (conn.State == ConnectionState.Closed)
                        conn.Open();
                    com.CommandType = System.Data.CommandType.Text;

                    // The reader is not in a using block, so the Close and Dispose calls after it
                    // are what free it on the success path.
                    SqlDataReader reader = com.ExecuteReader();

                    if (reader.Read())
                    {
                        JobName = reader[1].ToString();
                        JobType = System.Convert.ToInt32(reader[2]);
                        // A NULL or empty SendEmailOn becomes 9, the no-mail sentinel. Any other
                        // value is converted, and non-numeric text throws into the catch below,
                        // which ends the run.
                        Send_Email_Int = System.Convert.ToInt32((string.IsNullOrEmpty(reader[3].ToString())) ? 9 : reader[3]);
                        to_email_recepnt = reader[4].ToString();
                    }

                    reader.Close();
                    reader.Dispose();
                }
                catch (Exception ex)
                {
                    // A failed lookup returns from Main, skipping every job branch as well as the
                    // tail cleanup and licence calls.
                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " SQL Planner Background Application could not find job name and type, Severe Error : {0} " + ex.Message, fileName); 
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close(); conn.Dispose();
                    } 
                    return;
                }
            }








            if (args == null)
            {
                LogWriter.LogWrite("\r \n"+System.DateTime.Now.ToString() + " Task Scheduler initiated Background Application ,could not find the JOBID / argument and is missing or null, which is unexpected and it could not identify any job", fileName);
            }
            else
            {
                try
                {
                    // The running status is written before the job type is examined. A JobID whose
                    // type matches no branch keeps this text until something else updates it.
                    LogWriter.UpdateJobStatus(args[0].ToString(), "Running in background..");

                    // JobSuccessOrNot is shared by the backup and restore steps, and it goes into
                    // the final job-log row for each backup command.
                    bool JobSuccessOrNot = false;


                    if (JobType == 1)
                    {
                        // One GUID groups every job-log row written by this backup run, across all
                        // databases and restore steps.
                        string NewGuidSeriesID = System.Guid.NewGuid().ToString();
                        using (SqlConnection conn = new SqlConnection(cs))
                        {


                            // This reads the backup configuration and the optional test-restore
                            // settings. Columns are taken by position, so the SELECT list must
                            // stay in step with the reader indexes below, and the directory
                            // columns pass through dbo.fn_dir_format_for_backup_restore_path
                            // first.
                            string sql = "select top 1 j.JobID, B.ServerAddress ,B.UserID ,B.PWD,B.DBName,B.ShowPreparedSQL,j.JobName,dbo.fn_dir_format_for_backup_restore_path(B.StorageLocationPath) ,B.SendEmailOn,B.JobExecutionStatusEmailRecepient,  [RestoreToAnotherTestSrvr],dbo.fn_dir_format_for_backup_restore_path([SharedDirectoryPath]) ,[TestServerName],[TestServer_UserID],[TestServer_Password],[TestServer_DBName]  ,[TestServer_DropDB_IfExists],dbo.fn_dir_format_for_backup_restore_path(TestServer_RestoreDirectoryPath) , [TestServer_PerformDBCCCheckDB],[TestServer_EnableDisableCmdShell],[TestServer_Restore_Command_Prepared],[TestServer_DeleteBakFile_FromSharedDir],[RestoreWithRecovery],SQLEdition  ,TestServer_RestoreDirectoryPath ,StorageLocationID  from JobMaster j  with(nolock) inner join BackupJobConfiguration B  with(nolock) on J.JobID = B.JobID left join   [BackupFile_Restore_Test_Server] R with(nolock) on B.JobID = R.JobID  Where J.JobType = 1 and j.IsDeleted = 0 and B.IsDeleted = 0 and J.JobID = @JobID";


                            try
                            {
                                // The connection is opened before the command is built. The same
                                // open connection then serves only this one reader, which is
                                // closed before the branch's later queries run on their own
                                // connections.
                                if (conn.State == ConnectionState.Closed)
                                    conn.Open();
                                SqlCommand com = new SqlCommand(sql, conn);
                                com.Parameters.AddWithValue("@JobID", args[0]);

                                com.CommandType = System.Data.CommandType.Text;

                                SqlDataReader reader = com.ExecuteReader();

                                if (reader.Read())
                                {
                                    BackupJobID = reader[0].ToString();
                                    UserID = reader[2].ToString();
                                    // Stored passwords are encrypted. Decrypting with
                                    // CryptoEngine.CredentialKey gives the SQL login password used
                                    // in each backup connection string.
                                    Password = CryptoEngine.Decrypt(reader[3].ToString(), CryptoEngine.CredentialKey);
                                    ServerName = reader[1].ToString();
                                    DBName = reader[4].ToString();
                                    Backup_command = reader[5].ToString();
                                    JobName = reader[6].ToString();
                                    StorageLocationPath_UNC = reader[7].ToString();
                                    // Unlike the first lookup, a NULL SendEmailOn here gets no
                                    // default. Convert.ToInt16 on DBNull throws, and the whole
                                    // read goes to the catch below.
                                    Send_Email_Int = System.Convert.ToInt16(reader[8]);
                                    to_email_recepnt = reader[9].ToString();
                                    // The flag is read as text and converted, which accepts "True"
                                    // or "False" in any case. A NULL becomes an empty string,
                                    // which throws into the catch.
                                    RestoreToAnotherTestSrvr_EnabledorNot =   System.Convert.ToBoolean(reader[10].ToString());
                                    SharedDirectoryPath = reader[11].ToString();
                                    TestServerName = reader[12].ToString();
                                    Test_ServerUserID = reader[13].ToString();
                                    // Test-server settings are read only when the restore flag is
                                    // set. Otherwise they keep their empty or false defaults, and
                                    // the restore block after the backup is skipped.
                                    if (System.Convert.ToBoolean(reader[10]) == true)
                                    {
                                        Test_ServerPassword = CryptoEngine.Decrypt(reader[14].ToString(), CryptoEngine.CredentialKey);
                                        // Square brackets delimit the name as a T-SQL identifier,
                                        // so a database name with spaces can be used in the
                                        // restore and DBCC statements.
                                        Test_DBName = "[" + reader[15].ToString() + "]";
                                        Drop_DB_IfExists = System.Convert.ToBoolean(reader[16]);
                                        RestoreDirectoryPath = reader[17].ToString();
                                        PerformDBCCCheckDB = System.Convert.ToBoolean(reader[18]);
                                        EnableDisableCmdShell = System.Convert.ToBoolean(reader[19]);
                                        Restore_Command_Prepared  =  reader[20].ToString();
                                        DeleteBakFile_FromSharedDir = System.Convert.ToBoolean(reader[21]);
                                        RestoreWithRecovery = reader[22].ToString();

                                    }

                                    SQLEditionOfBackup   = reader[23].ToString();
                                    restore_command_base = reader[24].ToString();
                                    DB_compatibility_version_of_source = reader[24].ToString();
                                    // StorageLocationID is later compared with the exact text
                                    // "SERVER_DISK" to decide whether the shared-directory copy
                                    // and delete steps run.
                                    StorageLocationID = reader[25].ToString();

                                    // The reader is closed before logging starts, and it must be
                                    // closed before this connection can run any other command.
                                    reader.Close();
                                    reader.Dispose();

                                    // LogfilePathOnly keeps just the file name, which is what the
                                    // job-log rows store, and fileName gets the full path for
                                    // writing. The yyyy-dd-M--HH-mm-ss stamp gives each run a
                                    // separate file down to the second.
                                    LogfilePathOnly = "c_App_BackupLog_" + JobName.ToString() + "-" + DateTime.Now.ToString("yyyy-dd-M--HH-mm-ss") + ".txt";

                                    fileName = path + LogfilePathOnly;
                                    LogWriter.LogWrite("-----------------------------------------------------------------------------------------------------------", fileName);
                                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " Task Scheduler initiated Background Application on Schedule mode, The Job : " + JobName + " will be starting.", fileName);
                                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " Task Scheduler initiated Background Application on Schedule mode, The Job : " + JobName + " will be starting.", fileName);
                                }
                                else
                                {
                                    // When no configuration row exists, ServerName is replaced by
                                    // an explanatory message, and that message then appears in
                                    // logs and in any email subject that names the server. The
                                    // backup list below is still read.
                                    ServerName = "Task Scheduler initiated Console Application on Schedule mode - Job Details could not be found , " + System.DateTime.Now.ToString("dd-MM-yyyy") + " At :" + System.DateTime.Now.ToString("HH:mm:ss");
                                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " CE Connection could not open and unable to find : " + ServerName, fileName);
                                }
                            }
                            catch (Exception exc)
                            {
                                // A read failure marks the run as FAIL and sets the error status.
                                // Execution still goes on to the backup list query with whatever
                                // values were read before the failure.
                                Send_Email_Status = "FAIL";
                                email_status_message = "There were error while reading " + JobName + " Backup Job, Schedule mode , Error message : " + exc.Message;
                                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application could not find backup command from CE DB, Severe Error : {0} " + exc.Message, fileName);
                                 
                                if (conn.State == ConnectionState.Open)
                                {
                                    conn.Close(); conn.Dispose();
                                }
                                LogWriter.UpdateJobStatus(args[0].ToString(), "Error, Check Log.", "1");

                            }
                            finally
                            {
                                // The connection is closed only if the try left it open, and the
                                // closing log lines are written only in that case.
                                if (conn.State == ConnectionState.Open)
                                {
                                    conn.Close(); conn.Dispose();
                                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " Backup task - Task Scheduler initiated :  SQL CE connection is closed after fetching the job information ", fileName);
                                    LogWriter.LogWrite("-----------------------------------------------------------------------------------------------------------", fileName);
                                }
                            }
                        }

                        // dtTemp receives this job's prepared backup statements, one per row, and
                        // the loop below runs them in turn.
                        DataTable dtTemp = new DataTable();

                        string CommandOutput_DBCC = "";
                        string dbcc_check_output = "";
                        string quiet_rstr_output = "";

                        LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " Fetch job information from SQL CE DB for the given Backup job id completed , JobName : " + JobName, fileName);



                        using (SqlConnection conn = new SqlConnection(cs))
                        {
                                // Each row of Backup_DB_One_OR_MultiDB_ForBackup holds one
                                // prepared backup statement. A job covering several databases
                                // therefore runs the backup and restore sequence once per row.
                                string sql = "select ShowPreparedSQL from Backup_DB_One_OR_MultiDB_ForBackup with (nolock) where JobID = @JobID";


                                try
                                {

                                    // The connection is opened explicitly, so Fill leaves it open
                                    // afterwards. The restore and final status updates inside the
                                    // loop reuse it.
                                    if (conn.State == ConnectionState.Closed)
                                        conn.Open();


                                    SqlCommand com = new SqlCommand(sql, conn);
                                    com.Parameters.AddWithValue("@JobID", args[0]);

                                    com.CommandType = System.Data.CommandType.Text;

                                    SqlDataAdapter adap = new SqlDataAdapter(com);

                                    adap.Fill(dtTemp);
                                    // Every column of every row is treated as a command. The query
                                    // selects one column, so each row yields exactly one backup
                                    // command.
                                    foreach (DataRow row in dtTemp.Rows)
                                    {

                                        foreach (DataColumn col in dtTemp.Columns)
                                        {
                                            if (row[col] != null)
                                            {
                                                Backup_command = row[col].ToString();
                                                // Each command has its own try, catch and finally. A
                                                // failure on one database is logged, recorded and
                                                // emailed, and the loop then moves on to the next
                                                // row.
                                                try
                                                {

                                                    // The backup runs against master on the source
                                                    // server with SQL authentication. The same
                                                    // connection string is reused later to switch
                                                    // xp_cmdshell off on that server.
                                                    string connetionString = string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3};", ServerName.ToString(), "master", UserID.ToString(), Password.ToString());
                                                    string cmd = Backup_command.ToString();
                                                    // The status starts as "Idle" and becomes
                                                    // "Error.Check Log.." only if the restore fails. It
                                                    // is written to JobRunningStatus and to the job
                                                    // status at the end of this command.
                                                    string jobrun_end_deadlock_blocking_datetime = "Idle";
                                                    // The start time is reset for each command, so every
                                                    // database's elapsed time and job-log span are
                                                    // measured on their own.
                                                    jobrun_start_datetime = DateTime.Now;
                                                    using (SqlConnection dbConnection = new SqlConnection(connetionString))
                                                    {
                                                        using (SqlCommand dbCommand = new SqlCommand(cmd, dbConnection))
                                                        {
                                                            if (dbConnection.State == ConnectionState.Closed)
                                                                dbConnection.Open();
                                                            LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " SQL server Database Connection is open to execute the job : " + JobName, fileName);
                                                            // 9,990,000 seconds is about 115 days, so the client
                                                            // timeout does not cut off a backup in practice.
                                                            dbCommand.CommandTimeout = 9990000;
                                                            // The prepared statement must return the backup file
                                                            // name as a single value, and that name is later
                                                            // joined to the storage, shared and restore
                                                            // directories. A NULL result makes ToString throw,
                                                            // which sends this command to the catch and a FAIL
                                                            // email.
                                                            CommandOutput = dbCommand.ExecuteScalar().ToString();
                                                            quiet_rstr_output = CommandOutput.ToString();
                                                            // Each file name is appended to the restore command
                                                            // read from the configuration. With several
                                                            // databases the value is rebuilt on every row.
                                                            restore_command_final = restore_command_base + CommandOutput;
                                                            // The quoted form is used only in log and email
                                                            // text. quiet_rstr_output keeps the bare name used
                                                            // in paths and commands.
                                                            CommandOutput = "\"" + CommandOutput.ToString() + "\"";
                                                            LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " SQL Server Database Backup Job is executed successfully completed ," + CommandOutput + " Backup file created.", fileName);
                                                            DateTime jobrun_end_datetime = DateTime.Now;
                                                            TimeSpan ts = jobrun_end_datetime - jobrun_start_datetime;
                                                            // The elapsed time is written as hours, minutes and
                                                            // seconds of the backup command alone, before any
                                                            // restore work.
                                                            LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " Backup job execution elapsed time is : " + ts.ToString(@"hh\:mm\:ss"), fileName);
                                                            // The backup is recorded as successful before any
                                                            // restore work starts. A later restore failure adds
                                                            // more rows and does not undo this one.
                                                            LogWriter.InsertLog_In_CE_JobLog(NewGuidSeriesID, BackupJobID, LogfilePathOnly, Environment.NewLine + JobName.ToString() + " - SQL Server Database Backup Job is executed successfully completed", jobrun_start_datetime, jobrun_end_datetime, true, quiet_rstr_output.ToString(), StorageLocationPath_UNC.ToString(), fileName, "0");
                                                            // Disposing the command leaves dbConnection open,
                                                            // and that connection is used for the xp_cmdshell
                                                            // steps on the source server below.
                                                            dbCommand.Dispose();
                                                            Send_Email_Status = "SUCCESS";
                                                            JobSuccessOrNot = true;



                                                            //******* DB Restore

                                                            string job_id_val = BackupJobID;
                                                            // Both times are taken now. job_end_datetime moves
                                                            // forward only once the restore finishes, so the
                                                            // step rows written before that show a zero-length
                                                            // span.
                                                            DateTime job_start_datetime = System.DateTime.Now;
                                                            DateTime job_end_datetime = System.DateTime.Now;
                                                            // Without the restore flag, control goes straight
                                                            // from the backup to the final status update for
                                                            // this command.
                                                            if (RestoreToAnotherTestSrvr_EnabledorNot == true)
                                                            {
                                                                // This turns on advanced options and then
                                                                // xp_cmdshell, using RECONFIGURE WITH OVERRIDE. The
                                                                // copy and delete steps below all run through
                                                                // xp_cmdshell, so when the enable/disable option is
                                                                // set this must run first on each server.
                                                                string EnableOLE_cmd = string.Format("exec sp_configure 'show advanced options','1'   reconfigure WITH OVERRIDE  exec sp_configure 'xp_cmdshell','1'   reconfigure WITH OVERRIDE ", System.Array.Empty<object>());
                                                                // The file command is passed in as the @cmdstring
                                                                // parameter rather than spliced into the SQL text,
                                                                // and a two-second WAITFOR follows the shell call in
                                                                // the same batch.
                                                                string xp_cmdshell_with_delay = "exec master..xp_cmdshell @cmdstring  waitfor delay '00:00:02' ";
                                                                // Source and destination are each a directory plus
                                                                // the bare file name, wrapped by QuoteShellPath. No
                                                                // separator is added here, so each directory value
                                                                // must already end in one; for example X:\bak\ and
                                                                // a.bak give "X:\bak\a.bak".
                                                                string cmd_xp_move_toshared = "copy " + QuoteShellPath(StorageLocationPath_UNC.ToString() + quiet_rstr_output) + " " + QuoteShellPath(SharedDirectoryPath.ToString() + quiet_rstr_output);
                                                                // This sets xp_cmdshell back to 0, again under
                                                                // advanced options, and is used on both servers
                                                                // after the copy and delete steps.
                                                                string disable_xp_cmdshell = "exec sp_configure 'show advanced options','1'   reconfigure WITH OVERRIDE  exec sp_configure 'xp_cmdshell','0'   reconfigure WITH OVERRIDE ";
                                                                // The delete commands go through this form, which
                                                                // runs the shell command with no added delay.
                                                                string exec_xp_cmdshell = "Exec xp_cmdshell @cmdstring";
                                                                // The two delete commands differ only in their
                                                                // directory: the first removes the copy in the test
                                                                // server's restore directory, and the second removes
                                                                // the copy in the shared directory.
                                                                string delete_from_shared_dir_test = "del " + QuoteShellPath(RestoreDirectoryPath.ToString() + quiet_rstr_output);
                                                                string delete_from_shared_dir_source = "del " + QuoteShellPath(SharedDirectoryPath.ToString() + quiet_rstr_output);
                                                                // Both flags start true and are cleared once the
                                                                // matching delete has run, so the catch below
                                                                // retries only the deletes that had not yet
                                                                // happened.
                                                                bool delete_test_file_yn = true;
                                                                bool delete_source_file_yn = true;
                                                                // This connects to master on the test server with
                                                                // its own SQL login. The restore, the DBCC check and
                                                                // the test-side shell commands all use it.
                                                                string testservconnectionString = string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3};", TestServerName.ToString(), "master", Test_ServerUserID.ToString(), Test_ServerPassword.ToString());


                                                                try
                                                                {
                                                                    string step_move_to_shared_dir_test_srv;
                                                                    // The copy into the shared directory runs through
                                                                    // the source server only when the edition text is
                                                                    // not exactly "Enterprise" and the storage location
                                                                    // is "SERVER_DISK". Otherwise no copy is made here,
                                                                    // and the test server's copy below reads the shared
                                                                    // directory as it is.
                                                                    if (SQLEditionOfBackup.ToString() != "Enterprise")
                                                                    {
                                                                        if (EnableDisableCmdShell == true)
                                                                        {
                                                                            // xp_cmdshell is enabled on the source server over
                                                                            // the backup connection, which is still open from
                                                                            // the backup step.
                                                                            using (SqlCommand dbCommand_CMD_xp = new SqlCommand(EnableOLE_cmd, dbConnection))
                                                                            {
                                                                                LogWriter.InsertLog_In_CE_JobLog(NewGuidSeriesID, job_id_val, LogfilePathOnly, Environment.NewLine + "Enabling XP_CmdShell to copy backup file to shared direcory", job_start_datetime, job_end_datetime, true, "", "", fileName, "1");

                                                                                dbCommand_CMD_xp.CommandType = System.Data.CommandType.Text;
                                                                                dbCommand_CMD_xp.ExecuteNonQuery();
                                                                                dbCommand_CMD_xp.Dispose();
                                                                                LogWriter.InsertLog_In_CE_JobLog(NewGuidSeriesID, job_id_val, LogfilePathOnly, Environment.NewLine + "Success - Enabled XP_CmdShell to copy backup file to shared direcory", job_start_datetime, job_end_datetime, true, "", "", fileName, "1");
                                                                            }
                                                                           
                                                                        }

                                                                        if (StorageLocationID == "SERVER_DISK")
                                                                        {
                                                                            using (SqlCommand dbCommand_MUV_XP = new SqlCommand(xp_cmdshell_with_delay, dbConnection))
                                                                            {
                                                                                LogWriter.InsertLog_In_CE_JobLog(NewGuidSeriesID, job_id_val, LogfilePathOnly, Environment.NewLine + "Backup file " + CommandOutput.ToString() + " copy operation started to Shared directory , at " + System.DateTime.Now.ToString(), job_start_datetime, job_end_datetime, true, "", "", fileName, "1");


                                                                                dbCommand_MUV_XP.CommandType = System.Data.CommandType.Text;
                                                                                // NVarChar(4000) caps the shell command, so the
                                                                                // quoted source and destination paths together must
                                                                                // fit in 4000 characters.
                                                                                dbCommand_MUV_XP.Parameters.Add("@cmdstring", SqlDbType.NVarChar, 4000).Value = cmd_xp_move_toshared;
                                                                                dbCommand_MUV_XP.CommandTimeout = 9990000;
                                                                                // The copy gets the same very long timeout as the
                                                                                // backup, since a large backup file can take as long
                                                                                // to copy as to write.
                                                                                dbCommand_MUV_XP.ExecuteNonQuery();
                                                                                dbCommand_MUV_XP.Dispose();

                                                                                LogWriter.InsertLog_In_CE_JobLog(NewGuidSeriesID, job_id_val, LogfilePathOnly, Environment.NewLine + "Backup file " + CommandOutput.ToString() + " copy operation completed to Shared directory , at " + System.DateTime.Now.ToString(), job_start_datetime, job_end_datetime, true, "", "", fileName, "1");
                                                                            }
                                                                           
 
                                                                        }
                                                                    }

                                                                    // This second copy moves the file from the shared
                                                                    // directory into the test server's restore
                                                                    // directory, and the test server runs it itself.
                                                                    step_move_to_shared_dir_test_srv = "copy " + QuoteShellPath(SharedDirectoryPath.ToString() + quiet_rstr_output) + " " + QuoteShellPath(RestoreDirectoryPath.ToString() + quiet_rstr_output);
                                                                 
                                                                    // The restore statement is built from the bracketed
                                                                    // test database name, the drop flag, the source
                                                                    // compatibility value, the recovery option, the file
                                                                    // name, the restore directory and the restore text
                                                                    // joined with the file name.
                                                                    string prepared_restore_cmd_final = SQLMaint_Common_Jobs.PrepareRestoreDB_Cmd(Test_DBName, Drop_DB_IfExists, DB_compatibility_version_of_source, RestoreWithRecovery, quiet_rstr_output.ToString(), RestoreDirectoryPath.ToString(), restore_command_final.ToString());
                                                                    using (SqlConnection testservdbConnection = new SqlConnection(testservconnectionString))
                                                                    {

                                                                        using (SqlCommand testservdbCommand = new SqlCommand(prepared_restore_cmd_final, testservdbConnection))
                                                                        {
                                                                            if (testservdbConnection.State == ConnectionState.Closed)
                                                                                testservdbConnection.Open();

                                                                            // The test server needs xp_cmdshell for its own copy
                                                                            // and delete steps, so it is enabled there
                                                                            // separately from the source server.
                                                                            if (EnableDisableCmdShell == true)
                                                                            {
                                                                                LogWriter.InsertLog_In_CE_JobLog(NewGuidSeriesID, job_id_val, LogfilePathOnly, Environment.NewLine + "Enabling XP_CmdShell in test server", job_start_datetime, job_end_datetime, true, "", "", fileName, "1");
                                                                                using (SqlCommand dbCommand_TestSrv_CMD_XP = new SqlCommand(EnableOLE_cmd, testservdbConnection))
                                                                                {
                                                                                    dbCommand_TestSrv_CMD_XP.CommandType = System.Data.CommandType.Text;
                                                                                    dbCommand_TestSrv_CMD_XP.ExecuteNonQuery();
                                                                                    dbCommand_TestSrv_CMD_XP.Dispose();
                                                                                    
                                                                                }
                                                                                LogWriter.InsertLog_In_CE_JobLog(NewGuidSeriesID, job_id_val, LogfilePathOnly, Environment.NewLine + "Enabled XP_CmdShell", job_start_datetime, job_end_datetime, true, "", "", fileName, "1");
                                                                            }

                                                                            using (SqlCommand testservdbCommand_copy = new SqlCommand(xp_cmdshell_with_delay, testservdbConnection))
                                                                            {
                                                                                LogWriter.InsertLog_In_CE_JobLog(NewGuidSeriesID, job_id_val, LogfilePathOnly, Environment.NewLine + "Backup file " + CommandOutput.ToString() + " copy operation started to Test server , at " + System.DateTime.Now.ToString(), job_start_datetime, job_end_datetime, true, "", "", fileName, "1");


                                                                                testservdbCommand_copy.CommandType = System.Data.CommandType.Text;
                                                                                testservdbCommand_copy.Parameters.Add("@cmdstring", SqlDbType.NVarChar, 4000).Value = step_move_to_shared_dir_test_srv;
                                                                                testservdbCommand_copy.CommandTimeout = 9990000;
                                                                                // The copy must finish before the restore statement
                                                                                // runs, because the restore reads the file from the
                                                                                // directory this copy fills.
                                                                                testservdbCommand_copy.ExecuteNonQuery();
                                                                                testservdbCommand_copy.Dispose();

                                                                                LogWriter.InsertLog_In_CE_JobLog(NewGuidSeriesID, job_id_val, LogfilePathOnly, Environment.NewLine + "Backup file " + CommandOutput.ToString() + " copy operation completed to Test server , at " + System.DateTime.Now.ToString(), job_start_datetime, job_end_datetime, true, "", "", fileName, "1");

                                                                            }

                                                                            // The start of the restore is logged just before the
                                                                            // statement runs. The statement was prepared when
                                                                            // the test connection's using block began.
                                                                            LogWriter.InsertLog_In_CE_JobLog(NewGuidSeriesID, job_id_val, LogfilePathOnly, Environment.NewLine + "Restore of Backup file " + CommandOutput.ToString() + " started in Test server , at " + System.DateTime.Now.ToString(), job_start_datetime, job_end_datetime, true, "", "", fileName, "1");



                                                                            if (testservdbConnection.State == ConnectionState.Closed)
                                                                                testservdbConnection.Open();
                                                                            testservdbCommand.CommandTimeout = 9990000;
                                                                            // The restore runs with the same 9,990,000-second
                                                                            // timeout as the backup. job_end_datetime is taken
                                                                            // right after it, so later step rows span from the
                                                                            // end of the backup to the end of the restore.
                                                                            int rec_count_affecetd = testservdbCommand.ExecuteNonQuery();
                                                                            rec_count_affecetd.ToString();
                                                                            job_end_datetime = System.DateTime.Now;

                                                                            LogWriter.InsertLog_In_CE_JobLog(NewGuidSeriesID, job_id_val, LogfilePathOnly, Environment.NewLine + "Restore of Backup file " + CommandOutput.ToString() + " completed in Test server , at " + System.DateTime.Now.ToString(), job_start_datetime, job_end_datetime, true, "", "", fileName, "1");

                                                                            if (PerformDBCCCheckDB == true)
                                                                            {
                                                                                // The check runs against the restored test database
                                                                                // through master on the test server, using the test
                                                                                // login.
                                                                                SQLMaint_Common_Jobs.DBCC_CheckDB(TestServerName, "master", Test_ServerUserID, Test_ServerPassword, Test_DBName, job_id_val, fileName, NewGuidSeriesID);
                                                                                // Get_DBCC_Output fetches the check's result by job
                                                                                // ID and run GUID. The text is kept and appended to
                                                                                // every email body later in this run.
                                                                                dbcc_check_output = SQLMaint_Common_Jobs.Get_DBCC_Output(job_id_val, NewGuidSeriesID);
                                                                                LogWriter.InsertLog_In_CE_JobLog(NewGuidSeriesID, job_id_val, LogfilePathOnly, Environment.NewLine + "DBCC check db of Backup file " + CommandOutput.ToString() + " completed in Test server , at " + System.DateTime.Now.ToString(), job_start_datetime, job_end_datetime, true, "", "", fileName, "1", CommandOutput_DBCC.ToString());
                                                                            }




                                                                            // conn is the application-database connection from
                                                                            // the enclosing using block, opened before the
                                                                            // backup list was filled. It is reopened here only
                                                                            // if it has been closed.
                                                                            if (conn.State == ConnectionState.Closed)
                                                                            {
                                                                                conn.Open();
                                                                            }
                                                                            // The job is marked "Restore Done.." as soon as the
                                                                            // restore finishes. The final status update after
                                                                            // cleanup overwrites this value.
                                                                            using (SqlCommand com_restore_status = new SqlCommand(" update JobMaster set [JobRunningStatus] = 'Restore Done..',[LastRunDateTime] = getdate() where JobID = @JobID ", conn))
                                                                            {
                                                                                com_restore_status.Parameters.AddWithValue("@JobID", job_id_val);
                                                                                com_restore_status.CommandType = System.Data.CommandType.Text;
                                                                                com_restore_status.ExecuteNonQuery();
                                                                                com_restore_status.Dispose();
                                                                            }



                                                                            // The temporary copy in the test server's restore
                                                                            // directory is removed after the restore and the
                                                                            // optional DBCC check have used it.
                                                                            using (SqlCommand testservdbCommand_delete = new SqlCommand(exec_xp_cmdshell, testservdbConnection))
                                                                            {
                                                                                // The parameter is set before the connection check.
                                                                                // A closed test connection is reopened before the
                                                                                // shell call runs.
                                                                                testservdbCommand_delete.Parameters.Add("@cmdstring", SqlDbType.NVarChar, 4000).Value = delete_from_shared_dir_test;
                                                                                if (testservdbConnection.State == ConnectionState.Closed)
                                                                                    testservdbConnection.Open();
                                                                                LogWriter.InsertLog_In_CE_JobLog(NewGuidSeriesID, job_id_val, LogfilePathOnly, Environment.NewLine + "deleting of temp Backup file " + CommandOutput.ToString() + " started in Test server , at " + System.DateTime.Now.ToString(), job_start_datetime, job_end_datetime, true, "", "", fileName, "1", CommandOutput_DBCC.ToString());

                                                                                testservdbCommand_delete.CommandType = System.Data.CommandType.Text;
                                                                                testservdbCommand_delete.ExecuteNonQuery();
                                                                                testservdbCommand_delete.Dispose();

                                                                                LogWriter.InsertLog_In_CE_JobLog(NewGuidSeriesID, job_id_val, LogfilePathOnly, Environment.NewLine + "deleting of temp Backup file " + CommandOutput.ToString() + " completed in Test server , at " + System.DateTime.Now.ToString(), job_start_datetime, job_end_datetime, true, "", "", fileName, "1", CommandOutput_DBCC.ToString());
                                                                            }
                                                                            // The flag is cleared once the delete has run, so
                                                                            // the catch block does not try it again.
                                                                            delete_test_file_yn = false;

                                                                            // The shared-directory delete uses the same
                                                                            // SERVER_DISK test as the copy into it, but it runs
                                                                            // over the test server's connection.
                                                                            if (StorageLocationID == "SERVER_DISK")
                                                                            {

                                                                                using (SqlCommand testservdbCommand_delete_file = new SqlCommand(exec_xp_cmdshell, testservdbConnection))
                                                                                {
                                                                                    if (testservdbConnection.State == ConnectionState.Closed)
                                                                                        testservdbConnection.Open();
                                                                                    LogWriter.InsertLog_In_CE_JobLog(NewGuidSeriesID, job_id_val, LogfilePathOnly, Environment.NewLine + "deleting of Backup file " + CommandOutput.ToString() + " started from shared directory , at " + System.DateTime.Now.ToString(), job_start_datetime, job_end_datetime, true, "", "", fileName, "1", CommandOutput_DBCC.ToString());

                                                                                    testservdbCommand_delete_file.CommandType = System.Data.CommandType.Text;
                                                                                    testservdbCommand_delete_file.Parameters.Add("@cmdstring", SqlDbType.NVarChar, 4000).Value = delete_from_shared_dir_source;
                                                                                    testservdbCommand_delete_file.ExecuteNonQuery();
                                                                                    testservdbCommand_delete_file.Dispose();

                                                                                    LogWriter.InsertLog_In_CE_JobLog(NewGuidSeriesID, job_id_val, LogfilePathOnly, Environment.NewLine + "deleting of Backup file " + CommandOutput.ToString() + " completed in Test server , at " + System.DateTime.Now.ToString(), job_start_datetime, job_end_datetime, true, "", "", fileName, "1", CommandOutput_DBCC.ToString());
                                                                                }
                                                                            }
                                                                            // The flag is cleared after the SERVER_DISK test,
                                                                            // whether or not the delete ran, so the catch never
                                                                            // repeats this step.
                                                                            delete_source_file_yn = false;

                                                                            // When the option is set, xp_cmdshell is switched
                                                                            // off on the test server once its copy and delete
                                                                            // steps are done.
                                                                            if (EnableDisableCmdShell == true)
                                                                            {
                                                                                using (SqlCommand testservdbCommand_disablexp = new SqlCommand(disable_xp_cmdshell, testservdbConnection))
                                                                                {
                                                                                    if (testservdbConnection.State == ConnectionState.Closed)
                                                                                        testservdbConnection.Open();

                                                                                    testservdbCommand_disablexp.CommandType = System.Data.CommandType.Text;
                                                                                    testservdbCommand_disablexp.ExecuteNonQuery();
                                                                                    testservdbCommand_disablexp.Dispose();

                                                                                    LogWriter.InsertLog_In_CE_JobLog(NewGuidSeriesID, job_id_val, LogfilePathOnly, Environment.NewLine + "xp_cmdshell disabled in Test server , at " + System.DateTime.Now.ToString(), job_start_datetime, job_end_datetime, true, "", "", fileName, "1", CommandOutput_DBCC.ToString());
                                                                                }
                                                                            }

                                                                            if (EnableDisableCmdShell == true)
                                                                            {
                                                                                if (testservdbConnection.State == ConnectionState.Closed)
                                                                                    testservdbConnection.Open();

                                                                                using (SqlCommand testservdbCommand_disablexp = new SqlCommand(disable_xp_cmdshell, testservdbConnection))
                                                                                {
                                                                                    testservdbCommand_disablexp.CommandType = System.Data.CommandType.Text;
                                                                                    testservdbCommand_disablexp.ExecuteNonQuery();
                                                                                    testservdbCommand_disablexp.Dispose();

                                                                                    LogWriter.InsertLog_In_CE_JobLog(NewGuidSeriesID, job_id_val, LogfilePathOnly, Environment.NewLine + "Disabled XP_CmdShell in Test server", job_start_datetime, job_end_datetime, true, "", "", fileName, "1");
                                                                                }
                                                                                if (testservdbConnection.State == ConnectionState.Open)
                                                                                { 
                                                                                    testservdbConnection.Close();
                                                                                }
                                                                            }

                                                                            if (EnableDisableCmdShell == true)
                                                                            {
                                                                                // A new connection built from the source connection
                                                                                // string switches xp_cmdshell off on the source
                                                                                // server, separate from the backup connection.
                                                                                using (SqlConnection dbConnection_primary = new SqlConnection(connetionString))
                                                                                {
                                                                                    using (SqlCommand dbCommand_disablexp = new SqlCommand(disable_xp_cmdshell, dbConnection_primary))
                                                                                    {
                                                                                        if (dbConnection_primary.State == ConnectionState.Closed)
                                                                                            dbConnection_primary.Open();

                                                                                        dbCommand_disablexp.CommandType = System.Data.CommandType.Text;
                                                                                        dbCommand_disablexp.ExecuteNonQuery();
                                                                                        dbCommand_disablexp.Dispose();

                                                                                        LogWriter.InsertLog_In_CE_JobLog(NewGuidSeriesID, job_id_val, LogfilePathOnly, Environment.NewLine + "Disabled XP_CmdShell in primary server", job_start_datetime, job_end_datetime, true, "", "", fileName, "1");
                                                                                    }
                                                                                }
                                                                            }

                                                                            // Success is recorded only after the copy, restore,
                                                                            // DBCC and cleanup steps have all returned. An
                                                                            // exception in any of them skips these two lines.
                                                                            Send_Email_Status = "SUCCESS";
                                                                            JobSuccessOrNot = true;


                                                                        }
                                                                    }
                                                                }
                                                                catch (Exception exception_sql)
                                                                {
                                                                    // This status text, not "FAIL", marks a restore
                                                                    // failure. It is later copied into JobRunningStatus,
                                                                    // and the email code treats it as neither success
                                                                    // nor failure.
                                                                    Send_Email_Status = "Error.Check Log..";
                                                                    JobSuccessOrNot = false;

                                                                    // The exception message goes into the job log with a
                                                                    // false success flag, under the same run GUID as the
                                                                    // backup rows.
                                                                    LogWriter.InsertLog_In_CE_JobLog(NewGuidSeriesID, job_id_val, LogfilePathOnly, Environment.NewLine + exception_sql.Message.ToString() + " , at " + System.DateTime.Now.ToString(), job_start_datetime, job_end_datetime, JobSuccessOrNot, "", "", fileName, "1", CommandOutput_DBCC.ToString());

                                                                    // Both cleanup deletes run over fresh connections
                                                                    // built from the source server's connection string.
                                                                    // Each one runs only if its flag was not cleared
                                                                    // before the failure.
                                                                    using (SqlConnection testservdbConnection = new SqlConnection(connetionString))
                                                                    {
                                                                        using (SqlCommand testservdbCommand_delete = new SqlCommand(exec_xp_cmdshell, testservdbConnection))
                                                                        {
                                                                            testservdbCommand_delete.Parameters.Add("@cmdstring", SqlDbType.NVarChar, 4000).Value = delete_from_shared_dir_test;
                                                                            if (delete_test_file_yn == true)
                                                                            {
                                                                                if (testservdbConnection.State == ConnectionState.Closed)
                                                                                    testservdbConnection.Open();
                                                                                testservdbCommand_delete.CommandType = System.Data.CommandType.Text;
                                                                                testservdbCommand_delete.ExecuteNonQuery();
                                                                                testservdbCommand_delete.Dispose();
                                                                            }
                                                                        }
                                                                    }

                                                                    using (SqlConnection testservdbConnection_primaryconn = new SqlConnection(connetionString))
                                                                    {
                                                                         

                                                                        using (SqlCommand testservdbCommand_fileremvprimary = new SqlCommand(exec_xp_cmdshell, testservdbConnection_primaryconn))
                                                                        {
                                                                            if (delete_source_file_yn == true)
                                                                            {
                                                                                if (testservdbConnection_primaryconn.State == ConnectionState.Closed)
                                                                                    testservdbConnection_primaryconn.Open();
                                                                                testservdbCommand_fileremvprimary.CommandType = System.Data.CommandType.Text;
                                                                                testservdbCommand_fileremvprimary.Parameters.Add("@cmdstring", SqlDbType.NVarChar, 4000).Value = delete_from_shared_dir_source;
                                                                                testservdbCommand_fileremvprimary.ExecuteNonQuery();
                                                                                testservdbCommand_fileremvprimary.Dispose();
                                                                            }
                                                                        }
                                                                    }


                                                                    // When the option is set, xp_cmdshell is switched
                                                                    // off first on the source connection and then on the
                                                                    // test server, so a failed restore does not leave it
                                                                    // on.
                                                                    if (EnableDisableCmdShell == true)
                                                                    {
                                                                        using (SqlConnection testservdbConnection = new SqlConnection(connetionString))
                                                                        {
                                                                            using (SqlCommand testservdbCommand_disablexp = new SqlCommand(disable_xp_cmdshell, testservdbConnection))
                                                                            {
                                                                                if (testservdbConnection.State == ConnectionState.Closed)
                                                                                    testservdbConnection.Open();

                                                                                testservdbCommand_disablexp.CommandType = System.Data.CommandType.Text;
                                                                                testservdbCommand_disablexp.ExecuteNonQuery();
                                                                                testservdbCommand_disablexp.Dispose();
                                                                                LogWriter.InsertLog_In_CE_JobLog(NewGuidSeriesID, job_id_val, LogfilePathOnly, Environment.NewLine + "Disabled XP_CmdShell in primary server", job_start_datetime, job_end_datetime, true, "", "", fileName, "1");
                                                                            }
                                                                        }
                                                                    }


                                                                    if (EnableDisableCmdShell == true)
                                                                    {
                                                                        using (SqlConnection testservdbConnection_secsrv = new SqlConnection(testservconnectionString))
                                                                        {
                                                                            using (SqlCommand testservdbCommand_disablexp_pri_srv = new SqlCommand(disable_xp_cmdshell, testservdbConnection_secsrv))
                                                                            {
                                                                                if (testservdbConnection_secsrv.State == ConnectionState.Closed)
                                                                                    testservdbConnection_secsrv.Open();

                                                                                testservdbCommand_disablexp_pri_srv.CommandType = System.Data.CommandType.Text;
                                                                                testservdbCommand_disablexp_pri_srv.ExecuteNonQuery();
                                                                                testservdbCommand_disablexp_pri_srv.Dispose();
                                                                                LogWriter.InsertLog_In_CE_JobLog(NewGuidSeriesID, job_id_val, LogfilePathOnly, Environment.NewLine + "Disabled XP_CmdShell in Primary server", job_start_datetime, job_end_datetime, true, "", "", fileName, "1");
                                                                                if (testservdbConnection_secsrv.State == ConnectionState.Open)
                                                                                { 
                                                                                    testservdbConnection_secsrv.Close();
                                                                                }
                                                                            }
                                                                        }
                                                                    }

                                                                   

                                                                }
                                                            }


                                                            // The application-database connection is reopened if
                                                            // closed, so the status update that follows always
                                                            // has an open connection.
                                                            if (conn.State == ConnectionState.Closed)
                                                            {
                                                                conn.Open();
                                                            }

                                                           

                                                            // A restore failure turns the status text into the
                                                            // error value and clears the success flag that the
                                                            // backup step had set.
                                                            if (Send_Email_Status == "Error.Check Log..")
                                                            {
                                                                jobrun_end_deadlock_blocking_datetime = "Error.Check Log..";
                                                                JobSuccessOrNot = false;
                                                            }

                                                            // This writes the final status for this command.
                                                            // When several databases are backed up, each row
                                                            // overwrites the status left by the previous row.
                                                            using (SqlCommand com_job_status = new SqlCommand(" update JobMaster set [JobRunningStatus] = @JobRunningStatus,[LastRunDateTime] = getdate() where JobID = @JobID ", conn))
                                                            {
                                                                com_job_status.Parameters.AddWithValue("@JobRunningStatus", jobrun_end_deadlock_blocking_datetime.ToString());
                                                                com_job_status.Parameters.AddWithValue("@JobID", job_id_val);
                                                                com_job_status.CommandType = System.Data.CommandType.Text;
                                                                com_job_status.ExecuteNonQuery();
                                                                com_job_status.Dispose();
                                                            }

                                                            jobrun_end_datetime = DateTime.Now;
                                                            // The hh:mm:ss format drops whole days, so a run of
                                                            // 25 hours 30 minutes shows as 01:30:00.
                                                            TimeSpan diffResult = jobrun_end_datetime - jobrun_start_datetime;



                                                            // The closing row covers backup plus restore and
                                                            // carries the overall success flag and the quoted
                                                            // file name.
                                                            LogWriter.InsertLog_In_CE_JobLog(NewGuidSeriesID, BackupJobID, LogfilePathOnly, " Total time taken to complete task is : " + diffResult.ToString(@"hh\:mm\:ss"), jobrun_start_datetime, jobrun_end_datetime, JobSuccessOrNot, CommandOutput.ToString(), StorageLocationPath_UNC.ToString(), fileName, "1", CommandOutput_DBCC.ToString());
                                                        }
                                                        // The connection is closed explicitly here, and the
                                                        // using block disposes it again on exit.
                                                        if (dbConnection.State == ConnectionState.Open)
                                                        {
                                                            dbConnection.Close(); dbConnection.Dispose();
                                                        }   
                                                        LogWriter.LogWrite(" SQL Server Database Connection is Closed", fileName);

                                                    }
                                                    // The same error mapping is repeated outside the
                                                    // connection's using block, so the job status
                                                    // written next matches JobRunningStatus.
                                                    if (Send_Email_Status == "Error.Check Log..")
                                                    {
                                                        jobrun_end_deadlock_blocking_datetime = "Error.Check Log..";
                                                    }
                                                    // The status update uses args[0] rather than the job
                                                    // ID read from the configuration row.
                                                    LogWriter.UpdateJobStatus(args[0].ToString(), jobrun_end_deadlock_blocking_datetime.ToString(), "1");
                                                }
                                                catch (Exception exc)
                                                {
                                                    // Any failure in the backup step, or in building the
                                                    // restore commands before the restore try, ends here
                                                    // as FAIL. A file path that QuoteShellPath rejects
                                                    // is one such case.
                                                    Send_Email_Status = "FAIL";
                                                    email_status_message = " Server - " + ServerName.ToString() + ", Backup Job Name - " + JobName + ", error occurred while executing Backup Job : " + exc.Message;
                                                    // This failure row uses the backup command's start
                                                    // time and the current time. It is written with "0"
                                                    // as its last flag, like the success row of the
                                                    // backup step.
                                                    LogWriter.InsertLog_In_CE_JobLog(NewGuidSeriesID, BackupJobID, LogfilePathOnly, "Task Scheduler  - tried to perform DB backup , - Error occured to execute job" + JobName.ToString() + " ,Error Message : " + exc.Message, jobrun_start_datetime, DateTime.Now, false, CommandOutput.ToString(), StorageLocationPath_UNC.ToString(), fileName, "0", CommandOutput_DBCC.ToString());
                                                    LogWriter.LogWrite(" Backup task - Scheduler : Job - " + JobName.ToString() + " , Failed to Execute, Error " + exc.Message, fileName);
                                                    LogWriter.UpdateJobStatus(args[0].ToString(), "Error, Check Log.", "1");
                                                }
                                                finally
                                                {
                                                    try
                                                    {
                                                        // Email is limited per log file: the backup branch
                                                        // sends only while EmailSentCounter returns less
                                                        // than 10, whereas the index and scripting branches
                                                        // allow up to 499.
                                                        int intcount = EmailSentCounterValidation.EmailSentCounter(LogfilePathOnly, fileName);
                                                        string bodyTxtEmail = "";


                                                        // Only "FAIL" gets the CRITICAL prefix. "SUCCESS"
                                                        // and a restore failure both get INFO.
                                                        if (Send_Email_Status == "FAIL")
                                                        {
                                                            bodyTxtEmail = "CRITICAL - ";
                                                        }
                                                        else
                                                        {
                                                            bodyTxtEmail = "INFO - ";
                                                        }

                                                        if (intcount < 10)
                                                        {

                                                    

                                                            // The SendEmailOn modes work as follows: 0 sends
                                                            // only on FAIL, 1 only on SUCCESS, 2 always, and any
                                                            // other value, including the default 9, sends
                                                            // nothing. A restore failure therefore sends mail
                                                            // only in mode 2.
                                                            if (Send_Email_Int == 0)
                                                            {
                                                                if (Send_Email_Status == "FAIL")
                                                                {
                                                                    // dbcc_check_output is empty unless the DBCC step
                                                                    // ran for this command or an earlier one in the run,
                                                                    // and it is appended to every body.
                                                                    SendEmailToClient.SendEmail(to_email_recepnt, bodyTxtEmail.ToString() + "Server - " + ServerName.ToString() + ", Backup Job Name - " + JobName + " - ran status was - " + Send_Email_Status, System.DateTime.Now.ToString() + " - " + email_status_message + dbcc_check_output.ToString());
                                                                }
                                                            }
                                                            else if (Send_Email_Int == 1)
                                                            {
                                                                if (Send_Email_Status == "SUCCESS")
                                                                {
                                                                    SendEmailToClient.SendEmail(to_email_recepnt, bodyTxtEmail.ToString() + "Server - " + ServerName.ToString() + ", Backup Job Name - " + JobName + " - ran status was - " + Send_Email_Status, System.DateTime.Now.ToString() + " - " + email_status_message + dbcc_check_output.ToString());
                                                                }
                                                            }
                                                            else if (Send_Email_Int == 2)
                                                            {
                                                           
                                                                 SendEmailToClient.SendEmail(to_email_recepnt, bodyTxtEmail.ToString() + "Server - " + ServerName.ToString() + ", Backup Job Name - " + JobName + " - ran status was - " + Send_Email_Status, System.DateTime.Now.ToString() + " - " + email_status_message + dbcc_check_output.ToString());
                                                            }
                                                        } 
                                                    }
                                                    catch (Exception exc)
                                                    {
                                                        // An email failure is logged and does not change the
                                                        // job result already recorded.
                                                        LogWriter.LogWrite(" Backup task - Scheduler : Job - " + JobName.ToString() + " , Failed to send email, Error " + exc.Message, fileName);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex1)
                                {
                                    // This catch is reached when the backup list cannot be read,
                                    // or when the loop fails outside the try around each command.
                                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " Backup task - Scheduler : Job - " + JobName.ToString() + " , could not read backup database list, Error " + ex1.Message, fileName);
                                    LogWriter.UpdateJobStatus(args[0].ToString(), "Error, Check Log.", "1");
                                }
                        }
                    }

                    // The alert collector reads the target server and schedule, pulls data once,
                    // and then runs a fixed series of detector calls.
                    if (JobType == 8)
                    {
                        string jobScheduleTimeFromCEDB = "";
                        string NewGuidSeriesID = System.Guid.NewGuid().ToString();
                        string extended_file_drive_letter = "";
                        string hosted_mode_of_platform = "";
                        using (SqlConnection conn = new SqlConnection(cs))
                        {

                            // The query joins AlertMe for the target server's credentials and
                            // ScheduleDetailMaster for the frequency. Columns are read by
                            // position.
                            string sql = "select top 1 j.JobID,j.JobName ,A.[ServerAddress],A.[UserID],A.[Pwd],A.[DBName],S.[Frequency],A.[SendEmailOn],A.[EmailProfileID],A.Extended_Event_File_Drive_Location,A.[SQL_Hosted_OSType],Login_Authentication_Type from JobMaster j  with(nolock) inner join [AlertMe] A  with(nolock)  on J.JobID = A.JobID inner join [ScheduleDetailMaster] S  with(nolock) on S.JobID = J.JobID Where J.JobType = 8 and j.IsDeleted = 0 and J.JobID = @JobID ";


                            try
                            {
                                if (conn.State == ConnectionState.Closed)
                                    conn.Open();
                                SqlCommand com = new SqlCommand(sql, conn);
                                com.Parameters.AddWithValue("@JobID", args[0]);

                                com.CommandType = System.Data.CommandType.Text;

                                SqlDataReader reader = com.ExecuteReader();

                                // When no row matches, the connection values stay empty and
                                // ServerName holds a message. The pull below is still attempted
                                // with them.
                                if (reader.Read())
                                {
                                    BackupJobID = reader[0].ToString();
                                    UserID = reader[3].ToString();
                                    Password = CryptoEngine.Decrypt(reader[4].ToString(), CryptoEngine.CredentialKey);
                                    ServerName = reader[2].ToString();
                                    DBName = reader[5].ToString();
                                    JobName = reader[1].ToString();
                                    jobScheduleTimeFromCEDB = reader[6].ToString();

                                    extended_file_drive_letter = reader[9].ToString();
                                    hosted_mode_of_platform = reader[10].ToString();

                                    // The authentication type is read only by this branch and is
                                    // passed to the pull as its last argument.
                                    login_authentication_type = reader[11].ToString();

                                    reader.Close();
                                    reader.Dispose();

                                    // The alert run gets its own log file. The detector methods
                                    // receive the same name and path through Globals further down.
                                    LogfilePathOnly = "AlertDataCollector_Log_" + JobName.ToString() + "-" + DateTime.Now.ToString("yyyy-dd-M--HH-mm-ss") + ".txt";
                                    fileName = path + LogfilePathOnly;

                                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " Task Scheduler initiated Background Application on Schedule mode started.", fileName);
                                    LogWriter.LogWrite("-----------------------------------------------------------------------------------------------------------", fileName);
                                }
                                else
                                {
                                    ServerName = "\r \n" + System.DateTime.Now.ToString() + " : Task Scheduler initiated Background Application on Schedule mode -Alert Data collector Job Details could not be found ";
                                    LogWriter.LogWrite("CE Connection could not open and  " + ServerName, fileName);
                                }


                                // The status is set to Idle as soon as the configuration has been
                                // read, before any data is collected.
                                LogWriter.UpdateJobStatus(args[0].ToString(), "Idle", "1");
                            }
                            catch (Exception exc)
                            {
                                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application could not connect to SQL CE for -Alert Data collector, Severe Error : {0} " + exc.Message, fileName);
                                if (conn.State == System.Data.ConnectionState.Open) 
                                { 
                                    conn.Close(); 
                                    conn.Dispose(); 
                                }
                                LogWriter.InsertLog_In_CE_JobLog(NewGuidSeriesID, BackupJobID, LogfilePathOnly, "Task Scheduler  - tried to pull Alert Data , - Error occured to execute job" + JobName.ToString() + " ,Error Message : " + exc.Message, jobrun_start_datetime, DateTime.Now, false, "", "", fileName, "0");
                                LogWriter.UpdateJobStatus(args[0].ToString(), "Error, Check Log.", "1");
                                // A failed configuration read returns from Main, so no detector
                                // runs and the tail calls are skipped.
                                return;
                            }
                            finally
                            {
                                if (conn.State == System.Data.ConnectionState.Open)
                                {
                                    conn.Close(); conn.Dispose();
                                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " Task Scheduler initiated :  SQL CE connection is closed after fetching the job information ", fileName);
                                    LogWriter.LogWrite("-----------------------------------------------------------------------------------------------------------", fileName);
                                }
                            }
                        }


                        // email_sent_subject names the stage in progress, and the outer catch puts
                        // it in its log line.
                        string email_sent_subject = "failed at executing while AlertMethods.PullDataOfServer , ";


                        //*** Pulling Data for the given sql server 
                        try
                        {
                            // One invariant-culture timestamp with milliseconds is passed to the
                            // pull and to every detector, so all of them receive the same value.
                            string curTimestamp = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat);
                            LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application is starting data collection for the alert defined for SQL server , job name defined as : " + JobName + " , " + BackupJobID + " @ frequency : " + jobScheduleTimeFromCEDB + " Minute.", fileName);

                            try
                            {
                                // The pull receives the frequency, the connection details, the log
                                // path, the extended-event drive location, the hosted mode and the
                                // authentication type read above.
                                AlertMethods.PullDataOfServer(BackupJobID, curTimestamp, jobScheduleTimeFromCEDB, ServerName.ToString(), UserID.ToString(), Password.ToString(), DBName.ToString(), fileName, extended_file_drive_letter, hosted_mode_of_platform, login_authentication_type.ToString());
                                // Reachability is read from a shared Globals flag after the pull.
                                // "YES" returns from Main, which skips every detector and the tail
                                // calls and leaves the Idle status set earlier.
                                if (AlertMethods.Globals.SQL_Server_Not_Reachable.ToString() == "YES")
                                {
                                    LogWriter.LogWrite("\r \nSQL Server was not reachable, job name Job - " + JobName.ToString(), fileName);
                                    return;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any other pull failure is only logged, and the detector series
                                // below still runs.
                                LogWriter.LogWrite("\r \nAlertMethods.PullDataOfServer - data collection for the alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);
                            }

                            

                            LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed data collector for the alert, for the job name : " + JobName, fileName);

                            email_sent_subject = "failed at executing while AlertMethods.DetectCPUThreshold , ";
                            // These Globals give the detector methods the current log name, log
                            // path and job name. They are set after the pull and before the first
                            // detector.
                            AlertMethods.Globals.logFileName = LogfilePathOnly.ToString();
                            AlertMethods.Globals.file_path = fileName.ToString();
                            AlertMethods.Globals.JobName = JobName.ToString();

                            try
                            {
                                // Each detector has its own try, so a failing check is logged and
                                // the rest still run in the order written here.
                                AlertMethods.Detect_OfflineDatabases(curTimestamp, BackupJobID, JobName.ToString(), fileName);
                            }
                            catch (Exception ex)
                            {
                                LogWriter.LogWrite("\r \nAlertMethods.Detect_OfflineDatabases - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);
                            }
                            // For these first detectors the completion line comes after the catch,
                            // so it is written whether or not the check succeeded.
                            LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_OfflineDatabases method , for the job name : " + JobName, fileName);
                            try
                            {
                                AlertMethods.Detect_SuspectDatabases(curTimestamp, BackupJobID, JobName.ToString(), fileName);
                            }
                            catch (Exception ex)
                            {
                                LogWriter.LogWrite("\r \nAlertMethods.Detect_SuspectDatabases - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);

                            }
                            
                            LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_SuspectDatabases method , for the job name : " + JobName, fileName);
                            try
                            {
                                AlertMethods.Detect_EmergencyDatabases(curTimestamp, BackupJobID, JobName.ToString(), fileName);
                            }
                            catch (Exception ex)
                            {
                                LogWriter.LogWrite("\r \nAlertMethods.Detect_EmergencyDatabases - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);

                            }
                                
                            LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_EmergencyDatabases method , for the job name : " + JobName, fileName);
                            try
                            {
                                AlertMethods.Detect_RECOVERING_Databases(curTimestamp, BackupJobID, JobName.ToString(), fileName);
                            }
                            catch (Exception ex)
                            {
                                LogWriter.LogWrite("\r \nAlertMethods.Detect_RECOVERING_Databases - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);

                            }
                                
                            LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_RECOVERING_Databases method , for the job name : " + JobName, fileName);
                            try
                            {
                                AlertMethods.Detect_RECOVERING_Pending_Databases(curTimestamp, BackupJobID, JobName.ToString(), fileName);
                            }
                            catch (Exception ex)
                            {
                                LogWriter.LogWrite("\r \nAlertMethods.Detect_RECOVERING_Pending_Databases - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);

                            }
                            LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_RECOVERING_Pending_Databases method , for the job name : " + JobName, fileName);
                            try
                            {
                                AlertMethods.DetectDeadLockThreshold(curTimestamp, BackupJobID, JobName.ToString(), fileName);
                            }
                            catch (Exception ex)
                            {
                                LogWriter.LogWrite("\r \nAlertMethods.DetectDeadLockThreshold - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);

                            }
                                
                            LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed DetectDeadLockThreshold method , for the job name : " + JobName, fileName);
                            try
                            {
                                AlertMethods.DetectBLockThreshold(curTimestamp, BackupJobID, JobName.ToString(), fileName);
                            }
                            catch (Exception ex)
                            {
                                LogWriter.LogWrite("\r \nAlertMethods.DetectBLockThreshold - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);

                            }
                            LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed DetectBLockThreshold method , for the job name : " + JobName, fileName);

                            // Every remaining detector runs only when
                            // check_if_run_detect_alert_email returns exactly "YES". Otherwise
                            // only the database-state, deadlock and blocking calls above run in
                            // this pass.
                            if (AlertMethods.check_if_run_detect_alert_email(BackupJobID) == "YES")
                            {
                                try
                                {
                                    AlertMethods.DetectCPUThreshold(curTimestamp, BackupJobID, JobName.ToString(), fileName);
                                }
                                catch (Exception ex)
                                {
                                    LogWriter.LogWrite("\r \nAlertMethods.DetectCPUThreshold - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);

                                }
                                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Console Application has executed DetectCPUThreshold method , for the job name : " + JobName, fileName);


                                // email_sent_subject is updated before some of the threshold
                                // calls, so an escape from the outer try reports the last stage
                                // that changed it.
                                email_sent_subject = "failed at executing while AlertMethods.DetectRAMThreshold , ";
                                try
                                {
                                    AlertMethods.DetectRAMThreshold(curTimestamp, BackupJobID, JobName.ToString(), fileName);
                                }
                                catch (Exception ex)
                                {
                                    LogWriter.LogWrite("\r \nAlertMethods.DetectRAMThreshold - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);

                                }
                                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed DetectRAMThreshold method , for the job name : " + JobName, fileName);

                                email_sent_subject = "failed at executing while AlertMethods.DetectMDFSizeThreshold , ";
                                try
                                {
                                    AlertMethods.DetectMDFSizeThreshold(curTimestamp, BackupJobID, JobName.ToString(), fileName);
                                }
                                catch (Exception ex)
                                {
                                    LogWriter.LogWrite("\r \nAlertMethods.DetectMDFSizeThreshold - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);

                                }
                                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed DetectMDFSizeThreshold method , for the job name : " + JobName, fileName);

                                email_sent_subject = "failed at executing while AlertMethods.DetectLDFSizeThreshold , ";
                                try
                                {
                                    AlertMethods.DetectLDFSizeThreshold(curTimestamp, BackupJobID, JobName.ToString(), fileName);
                                }
                                catch (Exception ex)
                                {
                                    LogWriter.LogWrite("\r \nAlertMethods.DetectLDFSizeThreshold - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);

                                }
                                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed DetectLDFSizeThreshold method , for the job name : " + JobName, fileName);


                                // The hosted-mode text picks one of two detector sets. Exactly
                                // "SQL Database (ManagedDB)" runs the two managed-database calls,
                                // and any other value runs the longer instance-level series.
                                if (hosted_mode_of_platform.ToString() == "SQL Database (ManagedDB)")
                                {


                                        try
                                        {
                                            // The two managed-database calls take their database
                                            // name from Globals.Get_SQLManagedAzureDB_DB_Name,
                                            // which must hold a value when they run.
                                            AlertMethods.Detect_AZ_SQL_DB_CONNECTION_FAILED(curTimestamp, BackupJobID, JobName.ToString(), fileName, AlertMethods.Globals.Get_SQLManagedAzureDB_DB_Name.ToString());
                                        }
                                        catch (Exception ex)
                                        {
                                            LogWriter.LogWrite("\r \nAlertMethods.Detect_AZ_SQL_DB_CONNECTION_FAILED - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);

                                        }
                                        LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_AZ_SQL_DB_CONNECTION_FAILED method , for the job name : " + JobName, fileName);


                                        try
                                        {
                                            AlertMethods.Detect_AZ_SQL_DB_Throttled_Alert(curTimestamp, BackupJobID, JobName.ToString(), fileName, AlertMethods.Globals.Get_SQLManagedAzureDB_DB_Name.ToString());
                                        }
                                        catch (Exception ex)
                                        {
                                            LogWriter.LogWrite("\r \nAlertMethods.Detect_AZ_SQL_DB_Throttled_Alert - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);

                                        }
                                        LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_AZ_SQL_DB_Throttled_Alert method , for the job name : " + JobName, fileName);

 
                                }
                                else
                                {
                                    try
                                    {
                                        // For this call the completion line follows the catch.
                                        // From the next call onward, most checks write it inside
                                        // the try instead.
                                        AlertMethods.Detect_ServerRebooted(curTimestamp, BackupJobID, JobName.ToString(), fileName);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogWriter.LogWrite("\r \nAlertMethods.Detect_ServerRebooted - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);

                                    }
                                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_ServerRebooted method , for the job name : " + JobName, fileName);

                                    try
                                    {
                                        AlertMethods.Detect_BACKUP_FAILED(curTimestamp, BackupJobID, JobName.ToString(), fileName);
                                        // The completion line sits inside the try here, so it is
                                        // written only when the check returns normally.
                                        LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_BACKUP_FAILED method , for the job name : " + JobName, fileName);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogWriter.LogWrite("\r \nAlertMethods.Detect_BACKUP_FAILED - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);

                                    }
                                    
                                    try
                                    {
                                        AlertMethods.Detect_INVALID_LOGIN(curTimestamp, BackupJobID, JobName.ToString(), fileName);
                                        LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_INVALID_LOGIN method , for the job name : " + JobName, fileName);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogWriter.LogWrite("\r \nAlertMethods.Detect_INVALID_LOGIN - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);

                                    }

                                    try
                                    {
                                        AlertMethods.Detect_IO_Longer_than15Sec(curTimestamp, BackupJobID, JobName.ToString(), fileName);
                                        LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_IO_Longer_than15Sec method , for the job name : " + JobName, fileName);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogWriter.LogWrite("\r \nAlertMethods.Detect_IO_Longer_than15Sec - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);

                                    }

                                    try
                                    {
                                        AlertMethods.Detect_db_latency(curTimestamp, BackupJobID, JobName.ToString(), fileName);
                                        LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_db_latency method , for the job name : " + JobName, fileName);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogWriter.LogWrite("\r \nAlertMethods.Detect_db_latency - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);

                                    }

                                    try
                                    {
                                        AlertMethods.Detect_BufferCacheHitRatio_Low(curTimestamp, BackupJobID, JobName.ToString(), fileName);
                                        LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_BufferCacheHitRatio_Low method , for the job name : " + JobName, fileName);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogWriter.LogWrite("\r \nAlertMethods.Detect_BufferCacheHitRatio_Low - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);

                                    }

                                    try
                                    {
                                        AlertMethods.Detect_HIGH_VLF(curTimestamp, BackupJobID, JobName.ToString(), fileName);
                                        LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_HIGH_VLF method , for the job name : " + JobName, fileName);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogWriter.LogWrite("\r \nAlertMethods.Detect_HIGH_VLF - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);

                                    }

                                    try
                                    {
                                        AlertMethods.Detect_SQL_Server_Adit_Events(curTimestamp, BackupJobID, JobName.ToString(), fileName);
                                        LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_SQL_Server_Adit_Events method , for the job name : " + JobName, fileName);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogWriter.LogWrite("\r \nAlertMethods.Detect_SQL_Server_Adit_Events - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);

                                    }

                                    try
                                    {
                                        AlertMethods.Detect_FATAL_ERROR(curTimestamp, BackupJobID, JobName.ToString(), fileName);
                                        LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_FATAL_ERROR method , for the job name : " + JobName, fileName);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogWriter.LogWrite("\r \nAlertMethods.Detect_FATAL_ERROR - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);

                                    }

                                    try
                                    {
                                        AlertMethods.Detect_MEMORY_PRESSURE(curTimestamp, BackupJobID, JobName.ToString(), fileName);
                                        LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_MEMORY_PRESSURE method , for the job name : " + JobName, fileName);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogWriter.LogWrite("\r \nAlertMethods.Detect_MEMORY_PRESSURE - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);

                                    }

                                    try
                                    {
                                        AlertMethods.Detect_SEVERE_ERROR(curTimestamp, BackupJobID, JobName.ToString(), fileName);
                                        LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_SEVERE_ERROR method , for the job name : " + JobName, fileName);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogWriter.LogWrite("\r \nAlertMethods.Detect_SEVERE_ERROR - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);

                                    }

                                    try
                                    {
                                        AlertMethods.Detect_CORRUPTION_ERROR(curTimestamp, BackupJobID, JobName.ToString(), fileName); 
                                        LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_CORRUPTION_ERROR method , for the job name : " + JobName, fileName);

                                    }
                                    catch (Exception ex)
                                    {

                                        LogWriter.LogWrite("\r \nAlertMethods.Detect_CORRUPTION_ERROR - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);
                                    }
                                    try
                                    {
                                        AlertMethods.Detect_SQLServerFailover(curTimestamp, BackupJobID, JobName.ToString(), fileName); 
                                    }
                                    catch (Exception ex)
                                    {
                                        LogWriter.LogWrite("\r \nAlertMethods.Detect_SQLServerFailover - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);

                                    }
                                    // For this call and for the disk, agent-job and three
                                    // backup-missing calls below, the completion line follows the
                                    // catch and is written even after a failure.
                                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_SQLServerFailover method , for the job name : " + JobName, fileName);



                                    // The stage text changes for the disk check. The later calls
                                    // keep this text if the outer catch fires.
                                    email_sent_subject = "failed at executing while AlertMethods.DetectDISKDRIVEThreshold , ";
                                    try
                                    {
                                        AlertMethods.DetectDISKDRIVEThreshold(curTimestamp, BackupJobID, JobName.ToString(), fileName);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogWriter.LogWrite("\r \nAlertMethods.DetectDISKDRIVEThreshold - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);

                                    }
                                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has successfully run DetectDISKDriveThreshold method , for the job name : " + JobName, fileName);


                                    try
                                    {
                                        AlertMethods.DetectAgentJobFailure(curTimestamp, BackupJobID, JobName.ToString(), fileName);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogWriter.LogWrite("\r \nAlertMethods.DetectAgentJobFailure - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);

                                    }
                                        
                                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed DetectAgentJobFailure method , for the job name : " + JobName, fileName);


                                    try
                                    {
                                        AlertMethods.Detect_FULL_BACKUP_MISSING_ALERT_ONLY_Threshold(curTimestamp, BackupJobID, JobName.ToString(), fileName);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogWriter.LogWrite("\r \nAlertMethods.Detect_FULL_BACKUP_MISSING_ALERT_ONLY_Threshold - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);

                                    }
                                        
                                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Full DB Backup Missing method , for the job name : " + JobName, fileName);

                                    try
                                    {
                                        AlertMethods.Detect_DIFF_BACKUP_MISSING_ALERT_ONLY_Threshold(curTimestamp, BackupJobID, JobName.ToString(), fileName);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogWriter.LogWrite("\r \nAlertMethods.Detect_DIFF_BACKUP_MISSING_ALERT_ONLY_Threshold - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);

                                    }
                                        
                                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed DIFF DB Backup Missing method , for the job name : " + JobName, fileName);

                                    try
                                    {
                                        AlertMethods.Detect_LOG_BACKUP_MISSING_ALERT_ONLY_Threshold(curTimestamp, BackupJobID, JobName.ToString(), fileName);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogWriter.LogWrite("\r \nAlertMethods.Detect_LOG_BACKUP_MISSING_ALERT_ONLY_Threshold - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);

                                    }
                                        
                                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed LOG DB Backup Missing method , for the job name : " + JobName, fileName);
                                    try
                                    {
                                        AlertMethods.Detect_AlwaysOn_SecReplicaLag_Delay(curTimestamp, BackupJobID, JobName.ToString(), fileName); 
                                        // From here to the end of the series, each completion line
                                        // is inside its try again.
                                        LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_AlwaysOn_SecReplicaLag_Delay method , for the job name : " + JobName, fileName);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogWriter.LogWrite("\r \nAlertMethods.Detect_AlwaysOn_SecReplicaLag_Delay - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);

                                    }

                                    try
                                    {
                                        AlertMethods.Detect_OPERATING_SYSTEM_ERROR(curTimestamp, BackupJobID, JobName.ToString(), fileName);
                                        LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_OPERATING_SYSTEM_ERROR method , for the job name : " + JobName, fileName);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogWriter.LogWrite("\r \nAlertMethods.Detect_OPERATING_SYSTEM_ERROR - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);

                                    }

                                  try
                                    {
                                        AlertMethods.Detect_MISSING_LOG_BLOCK_IN_ALWAYS_ON_DB(curTimestamp, BackupJobID, JobName.ToString(), fileName);
                                        LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_MISSING_LOG_BLOCK_IN_ALWAYS_ON_DB method , for the job name : " + JobName, fileName);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogWriter.LogWrite("\r \nAlertMethods.Detect_MISSING_LOG_BLOCK_IN_ALWAYS_ON_DB - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);

                                    }

                                  // The Detect_Always_On_Suspend_SUSPEND_FROM_* calls share one
                                  // shape: the same four arguments, their own try, and a
                                  // completion line written only on success.
                                  try
                                    {
                                        AlertMethods.Detect_Always_On_Suspend_SUSPEND_FROM_USER(curTimestamp, BackupJobID, JobName.ToString(), fileName);
                                        LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_Always_On_Suspend_SUSPEND_FROM_USER method , for the job name : " + JobName, fileName);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogWriter.LogWrite("\r \nAlertMethods.Detect_Always_On_Suspend_SUSPEND_FROM_USER - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);
                                    }



                                  try
                                    {
                                        AlertMethods.Detect_Always_On_Suspend_SUSPEND_FROM_PARTNER(curTimestamp, BackupJobID, JobName.ToString(), fileName);
                                        LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_Always_On_Suspend_SUSPEND_FROM_PARTNER method , for the job name : " + JobName, fileName);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogWriter.LogWrite("\r \nAlertMethods.Detect_Always_On_Suspend_SUSPEND_FROM_PARTNER - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);

                                    }


                                  try
                                    {
                                        AlertMethods.Detect_Always_On_Suspend_SUSPEND_FROM_RESTART(curTimestamp, BackupJobID, JobName.ToString(), fileName);
                                        LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_Always_On_Suspend_SUSPEND_FROM_RESTART method , for the job name : " + JobName, fileName);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogWriter.LogWrite("\r \nAlertMethods.Detect_Always_On_Suspend_SUSPEND_FROM_RESTART - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);

                                    }


                                    try
                                    {
                                        AlertMethods.Detect_Always_On_Suspend_SUSPEND_FROM_REDO(curTimestamp, BackupJobID, JobName.ToString(), fileName);
                                        LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_Always_On_Suspend_SUSPEND_FROM_REDO method , for the job name : " + JobName, fileName);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogWriter.LogWrite("\r \nAlertMethods.Detect_Always_On_Suspend_SUSPEND_FROM_REDO - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);

                                    }


                                    try
                                    {
                                        AlertMethods.Detect_Always_On_Suspend_SUSPEND_FROM_Apply(curTimestamp, BackupJobID, JobName.ToString(), fileName);
                                        LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_Always_On_Suspend_SUSPEND_FROM_Apply method , for the job name : " + JobName, fileName);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogWriter.LogWrite("\r \nAlertMethods.Detect_Always_On_Suspend_SUSPEND_FROM_Apply - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);

                                    }


                                    try
                                    {
                                        AlertMethods.Detect_Always_On_Suspend_SUSPEND_FROM_CAPTURE(curTimestamp, BackupJobID, JobName.ToString(), fileName);
                                        LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_Always_On_Suspend_SUSPEND_FROM_CAPTURE method , for the job name : " + JobName, fileName);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogWriter.LogWrite("\r \nAlertMethods.Detect_Always_On_Suspend_SUSPEND_FROM_CAPTURE - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);

                                    }


                                    try
                                    {
                                        AlertMethods.Detect_Always_On_Suspend_SUSPEND_FROM_UNDO(curTimestamp, BackupJobID, JobName.ToString(), fileName);
                                        LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_Always_On_Suspend_SUSPEND_FROM_UNDO method , for the job name : " + JobName, fileName);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogWriter.LogWrite("\r \nAlertMethods.Detect_Always_On_Suspend_SUSPEND_FROM_UNDO - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);
                                    }

                                    try
                                    {
                                        AlertMethods.Detect_Always_On_Suspend_SUSPEND_FROM_REVALIDATION(curTimestamp, BackupJobID, JobName.ToString(), fileName);
                                        LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_Always_On_Suspend_SUSPEND_FROM_REVALIDATION method , for the job name : " + JobName, fileName);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogWriter.LogWrite("\r \nAlertMethods.Detect_Always_On_Suspend_SUSPEND_FROM_REVALIDATION - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);

                                    }


                                    try
                                    {
                                        AlertMethods.Detect_Always_On_Suspend_SUSPEND_FROM_XRF_UPDATE(curTimestamp, BackupJobID, JobName.ToString(), fileName);
                                        LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_Always_On_Suspend_SUSPEND_FROM_XRF_UPDATE method , for the job name : " + JobName, fileName);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogWriter.LogWrite("\r \nAlertMethods.Detect_Always_On_Suspend_SUSPEND_FROM_XRF_UPDATE - alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);

                                    }


                                }
                            }

                            // Idle is written again after the whole series. An early return for an
                            // unreachable server leaves the Idle set after the configuration read,
                            // and the outer catch writes the error status instead.
                            LogWriter.UpdateJobStatus(args[0].ToString(), "Idle", "1");
                        }
                        catch (Exception exc)
                        {
                            // This catch handles failures outside the per-detector tries, such as
                            // the logging or Globals assignments. It logs the last stage text,
                            // adds a failed job-log row and sets the error status.
                            LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application could not fetch alert data or Threshold detection method " + email_sent_subject + " from SQL server ,job name : " + JobName.ToString() + ", Severe Error : {0} " + exc.Message, fileName);
                            LogWriter.InsertLog_In_CE_JobLog(NewGuidSeriesID, BackupJobID, LogfilePathOnly, "Task Scheduler  - tried to pull Alert Data , - Error occured to execute job" + JobName.ToString() + " ,Error Message : " + exc.Message, jobrun_start_datetime, DateTime.Now, false, "", "", fileName, "0");
                            LogWriter.UpdateJobStatus(args[0].ToString(), "Error, Check Log.", "1");
                        }
                    }



                    // For this job type, the work is done by IndexMain_DBShrink from the JobID;
                    // this block handles logging, status and email.
                    if (JobType == 3)
                    {

                        // The log file is set before the try, so the failure path and the email
                        // counter both use this run's file.
                        LogfilePathOnly = "c_App_Index_OR_DBShrinkLog_" + JobName.ToString() + "-" + DateTime.Now.ToString("yyyy-dd-M--HH-mm-ss") + ".txt";
                        fileName = path + LogfilePathOnly;

                        // This GUID is used only to tag the failure row in the job log.
                        string GuidBasedExecOrderSeries = System.Guid.NewGuid().ToString();

                        string dbrun_status = "";

                        try
                        {

                            LogWriter.LogWrite("---------------------------------------------------------------------------------------------------------------------------------------", fileName);
                            LogWriter.LogWrite("\r \n" + System.DateTime.Today.ToString("dd-MM-yyyy") + " At :" + System.DateTime.Now.ToString("HH:mm:ss") + " - Database job name " + JobName.ToString() + " On Schedule Mode initiated.", fileName);
                            // The returned status text goes into the completion log line. An
                            // exception goes to the catch and marks the run as FAIL.
                            dbrun_status = IndexMain_DBShrink.ExecuteSpecificIndexShrinkJob(args[0].ToString(), JobType, JobName.ToString());
                            LogWriter.LogWrite("\r \n" + System.DateTime.Today.ToString("dd-MM-yyyy") + " At :" + System.DateTime.Now.ToString("HH:mm:ss") + " - On Schedule Mode " + dbrun_status + "Index Maint. or Shrink DB or update stat. job finished.", fileName);
                            LogWriter.LogWrite("Database job name " + JobName.ToString() + " On Schedule Mode, Index Maint. or Shrink DB or update stat. finished and logged into JobLog table , clicked method was Execute Now,  on  " + System.DateTime.Today.ToString("dd-MM-yyyy") + " At :" + System.DateTime.Now.ToString("HH:mm:ss") + "\r \n", fileName);


                            LogWriter.UpdateJobStatus(args[0].ToString(), "Idle", "1");
                            // SUCCESS is set only after the status update, so a failure while
                            // writing Idle is also reported as FAIL.
                            Send_Email_Status = "SUCCESS";

                        }
                        catch (Exception ex1)
                        {
                            Send_Email_Status = "FAIL";
                            email_status_message = "There were error while executing " + JobName + " Index or DB Shrink Job, Schedule mode , Error message : " + ex1.Message;
                            LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application could not perform database  Index Maint Or DB Shrink or Statistics ,in Scheduler mode , for Job name - " + JobName.ToString() + " ,  Error " + ex1.Message + " inner error exception : " + ex1.InnerException?.ToString(), fileName);

                            // The failure row uses args[0] as its job ID, because this branch
                            // never reads BackupJobID.
                            LogWriter.InsertLog_In_CE_JobLog(GuidBasedExecOrderSeries, args[0].ToString(), LogfilePathOnly, "The SQL Maintainance Background Application could not perform database  Index Maint Or DB Shrink or Statistics ,in Scheduler mode , for Job name -" + JobName.ToString() + " ,Error Message : " + ex1.Message, jobrun_start_datetime, DateTime.Now, false, "", "", fileName, "0");
                            LogWriter.UpdateJobStatus(args[0].ToString(), "Error, Check Log.", "1");
                        }
                        finally
                        {
                            try
                            {
                                // This branch sends mail while the counter is below 500.
                                // SendEmailOn and the recipient here are the values from the first
                                // JobMaster lookup.
                                int intcount = EmailSentCounterValidation.EmailSentCounter(LogfilePathOnly, fileName);
                                if (intcount < 500)
                                {
                                 

                                    if (Send_Email_Int == 0)
                                    {
                                        if (Send_Email_Status == "FAIL")
                                        {
                                            // The same 0, 1 and 2 mode rules as the backup branch
                                            // apply, with shorter subjects that name only the job
                                            // and its status.
                                            SendEmailToClient.SendEmail(to_email_recepnt, JobName + " Index or DB Shrink Job - " + Send_Email_Status, System.DateTime.Now.ToString() + " - " + email_status_message);
                                        }
                                    }
                                    else if (Send_Email_Int == 1)
                                    {
                                        if (Send_Email_Status == "SUCCESS")
                                        {
                                            SendEmailToClient.SendEmail(to_email_recepnt, JobName + "  Index or DB Shrink Job status was - " + Send_Email_Status, System.DateTime.Now.ToString() + " - " + email_status_message);
                                        }
                                    }
                                    else if (Send_Email_Int == 2)
                                    {
                                        SendEmailToClient.SendEmail(to_email_recepnt, JobName + "  Index or DB Shrink Job status was - " + Send_Email_Status, System.DateTime.Now.ToString() + " - " + email_status_message);
                                    }
                                }
                            }
                            catch (Exception exp2)
                            {

                               
                            }

                        }
                    }



                    // For this job type, DB_Scripting does the work for this JobID, with type 11
                    // passed explicitly.
                    if (JobType == 11)
                    {
                        // These local start time and GUID tag both job-log rows of this run.
                        DateTime jobrun_check_datetime = DateTime.Now;
                        string job_CEDB_Running_id = System.Guid.NewGuid().ToString();

                        try
                        {

                            // Only the file-name part changes here and fileName is not rebuilt.
                            // This branch's log lines therefore go to the daily schedule log,
                            // while its job-log rows carry the new name.
                            LogfilePathOnly = "DB_Scripting_Log_" + JobName.ToString() + "-" + DateTime.Now.ToString("yyyy-dd-M--HH-mm-ss") + ".txt";
                            LogWriter.LogWrite("-----------------------------------------------------------------------------------------------------------", fileName);
                            LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application starting Database Scripting method , job name " + JobName.ToString(), fileName);
                            DB_Scripting.ExecuteSpecificDBScripterJob(args[0].ToString(), 11, JobName.ToString());
                            DateTime jobrun_check_datetime_end = DateTime.Now;
                            LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application completed Database Scripting , job name " + JobName.ToString(), fileName);

                            // The success row spans from this branch's own start to the end of the
                            // scripting call.
                            LogWriter.InsertLog_In_CE_JobLog(job_CEDB_Running_id, args[0].ToString(), LogfilePathOnly, "Schedule Mode - Database scripting Executed Successfully", jobrun_check_datetime, jobrun_check_datetime_end, true, "", "", fileName, "0");
                            Send_Email_Status = "SUCCESS";
                            LogWriter.UpdateJobStatus(args[0].ToString(), "Idle", "1");

                        }
                        catch (Exception ex1)
                        {
                            Send_Email_Status = "FAIL";
                            email_status_message = "There were error while executing " + JobName + " DB Scripting Job, Schedule mode , Error message : " + ex1.Message;
                            // The failure goes into the job log under args[0], with the inner
                            // exception text and this branch's own start time. A second row below
                            // uses the process start time.
                            LogWriter.InsertLog_In_CE_JobLog(job_CEDB_Running_id, args[0].ToString(), LogfilePathOnly, "Error Occured while performing table scripting, Schedule Mode, : " + ex1.Message + " inner msg : " + ex1.InnerException?.ToString(), jobrun_check_datetime, DateTime.Now, false, "", "", fileName, "0");

                            LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application could not perform database scripting ,in Scheduler mode , for Job name - " + JobName.ToString() + " ,  Error " + ex1.Message + " inner error exception : " + ex1.InnerException?.ToString(), fileName);

                            LogWriter.InsertLog_In_CE_JobLog(job_CEDB_Running_id, BackupJobID, LogfilePathOnly, "The SQL Maintainance Background Application could not perform database scripting ,in Scheduler mode , for Job name -" + JobName.ToString() + " ,Error Message : " + ex1.Message, jobrun_start_datetime, DateTime.Now, false, "", "", fileName, "0");
                            LogWriter.UpdateJobStatus(args[0].ToString(), "Error, Check Log.", "1");
                        }
                        finally
                        {
                            try
                            {
                                int intcount = EmailSentCounterValidation.EmailSentCounter(LogfilePathOnly, fileName);
                                if (intcount < 500)
                                {

                                    // The email rules are the same as in the index branch, with a
                                    // 500-message limit and subjects that name the scripting job.
                                    if (Send_Email_Int == 0)
                                    {
                                        if (Send_Email_Status == "FAIL")
                                        {
                                            SendEmailToClient.SendEmail(to_email_recepnt, JobName + "DB Scripting Job - " + Send_Email_Status, System.DateTime.Now.ToString() + " - " + email_status_message);
                                        }
                                    }
                                    else if (Send_Email_Int == 1)
                                    {
                                        if (Send_Email_Status == "SUCCESS")
                                        {
                                            SendEmailToClient.SendEmail(to_email_recepnt, JobName + " DB Scripting Job status was - " + Send_Email_Status, System.DateTime.Now.ToString() + " - " + email_status_message);

                                        }
                                    }
                                    else if (Send_Email_Int == 2)
                                    {
                                        SendEmailToClient.SendEmail(to_email_recepnt, JobName + " DB Scripting Job status was - " + Send_Email_Status, System.DateTime.Now.ToString() + " - " + email_status_message);

                                    }

                                }
                            }
                            catch (Exception exp2)
                            {

                               
                            }
                        }
                    }

                    // The audit collector uses the same lookup shape as the alert branch, but
                    // reads from AuditMe_Cred and has no authentication-type column. It runs one
                    // pull and no detectors.
                    if (JobType == 21)
                    {
                        string jobScheduleTimeFromCEDB = "";
                        string NewGuidSeriesID = System.Guid.NewGuid().ToString();
                        string extended_file_drive_letter = "";
                        string hosted_mode_of_platform = "";
                        using (SqlConnection conn = new SqlConnection(cs))
                        {
                            // Columns are read by position here too; index 10 is the hosted mode,
                            // and it is passed to the pull unchanged.
                            string sql = "select top 1 j.JobID,j.JobName ,A.[ServerAddress],A.[UserID],A.[Pwd],A.[DBName],S.[Frequency],A.[SendEmailOn],A.[EmailProfileID],A.Extended_Event_File_Drive_Location,A.[SQL_Hosted_OSType] from JobMaster j  with(nolock) inner join [AuditMe_Cred] A  with(nolock)  on J.JobID = A.JobID inner join [ScheduleDetailMaster] S  with(nolock) on S.JobID = J.JobID Where J.JobType = 21 and j.IsDeleted = 0 and J.JobID = @JobID ";


                            try
                            {
                                if (conn.State == ConnectionState.Closed)
                                    conn.Open();
                                SqlCommand com = new SqlCommand(sql, conn);
                                com.Parameters.AddWithValue("@JobID", args[0]);

                                com.CommandType = System.Data.CommandType.Text;

                                SqlDataReader reader = com.ExecuteReader();

                                if (reader.Read())
                                {
                                    BackupJobID = reader[0].ToString();
                                    UserID = reader[3].ToString();
                                    Password = CryptoEngine.Decrypt(reader[4].ToString(), CryptoEngine.CredentialKey);
                                    ServerName = reader[2].ToString();
                                    DBName = reader[5].ToString();
                                    JobName = reader[1].ToString();
                                    jobScheduleTimeFromCEDB = reader[6].ToString();

                                    extended_file_drive_letter = reader[9].ToString();
                                    hosted_mode_of_platform = reader[10].ToString();

                                    reader.Close();
                                    reader.Dispose();

                                    // The audit run gets its own log file, built from path and a
                                    // stamp down to the second.
                                    LogfilePathOnly = "Audit_DataCollector_Log_" + JobName.ToString() + "-" + DateTime.Now.ToString("yyyy-dd-M--HH-mm-ss") + ".txt";
                                    fileName = path + LogfilePathOnly;

                                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " Task Scheduler initiated Background Application on Schedule mode ..", fileName);
                                    LogWriter.LogWrite("-----------------------------------------------------------------------------------------------------------", fileName);



                                }
                                else
                                {
                                    ServerName = "\r \n" + System.DateTime.Now.ToString() + " : Task Scheduler initiated Background Application on Schedule mode -Audit Data collector Job Details could not be found ";
                                    LogWriter.LogWrite("CE Connection could not open and  " + ServerName, fileName);
                                }


                                // As in the alert branch, Idle is written before the pull starts.
                                LogWriter.UpdateJobStatus(args[0].ToString(), "Idle", "1");

                            }
                            catch (Exception exc)
                            {
                                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application could not connect to SQL CE for -Audit Data collector, Severe Error : {0} " + exc.Message, fileName);
                                if (conn.State == System.Data.ConnectionState.Open) { conn.Close(); conn.Dispose(); }
                                LogWriter.InsertLog_In_CE_JobLog(NewGuidSeriesID, BackupJobID, LogfilePathOnly, "Task Scheduler  - tried to pull Audit Data , - Error occured to execute job" + JobName.ToString() + " ,Error Message : " + exc.Message, jobrun_start_datetime, DateTime.Now, false, "", "", fileName, "0");
                                LogWriter.UpdateJobStatus(args[0].ToString(), "Error, Check Log.", "1");

                                // A failed configuration read returns from Main and skips the pull
                                // and the tail calls.
                                return;
                            }
                            finally
                            {
                                if (conn.State == System.Data.ConnectionState.Open)
                                {
                                    conn.Close(); conn.Dispose();
                                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " Task Scheduler initiated :  SQL CE connection is closed after fetching the job information ", fileName);
                                    LogWriter.LogWrite("-----------------------------------------------------------------------------------------------------------", fileName);
                                }
                            }
                        }


                        // This branch never changes the stage text, so the outer catch always
                        // reports this value.
                        string email_sent_subject = "failed at executing while AlertMethods.PullAuditData , ";
                        //*** Pulling Data for the given sql server 
                        try
                        {
                            string curTimestamp = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat);
                            LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application is starting Audit data collection  , job name defined as : " + JobName + " , " + BackupJobID + " @ frequency : " + jobScheduleTimeFromCEDB + " Minute.", fileName);

                            try
                            {
                                // PullAuditData takes the same connection details as the alert
                                // pull, minus the authentication type. An unreachable server shows
                                // up through the same Globals flag and returns from Main.
                                AlertMethods.PullAuditData(BackupJobID, curTimestamp, jobScheduleTimeFromCEDB, ServerName.ToString(), UserID.ToString(), Password.ToString(), DBName.ToString(), fileName, extended_file_drive_letter, hosted_mode_of_platform);

                                if (AlertMethods.Globals.SQL_Server_Not_Reachable.ToString() == "YES")
                                {
                                    LogWriter.LogWrite("\r \nSQL Server was not reachable, job name Job - " + JobName.ToString(), fileName);
                                    return;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Pull failures other than an unreachable server are only logged,
                                // and the branch then writes its completion lines.
                                LogWriter.LogWrite("\r \nAudit - data collection for the alert defined for SQL server , job name Job - " + JobName.ToString() + " , Failed to Execute, Error " + ex.Message, fileName);
                            }
                            LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Audit data collector for the alert, for the job name : " + JobName, fileName);

                            AlertMethods.Globals.logFileName = LogfilePathOnly.ToString();
                            AlertMethods.Globals.file_path = fileName.ToString();
                            AlertMethods.Globals.JobName = JobName.ToString();


                            LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed PullAuditData method , for the job name : " + JobName, fileName);
                        }
                        catch (Exception exc)
                        {
                            LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application could not fetch Audit data or Threshold detection method " + email_sent_subject + " from SQL server ,job name : " + JobName.ToString() + ", Severe Error : {0} " + exc.Message, fileName);
                            LogWriter.InsertLog_In_CE_JobLog(NewGuidSeriesID, BackupJobID, LogfilePathOnly, "Task Scheduler  - tried to pull Audit Data , - Error occured to execute job" + JobName.ToString() + " ,Error Message : " + exc.Message, jobrun_start_datetime, DateTime.Now, false, "", "", fileName, "0");
                            LogWriter.UpdateJobStatus(args[0].ToString(), "Error, Check Log.", "1");
                        }

                    }



                    // This job type runs the SQL text stored in
                    // BackupJobConfiguration.ShowPreparedSQL against the application database
                    // itself. That text has a 9000-second (two and a half hour) timeout.
                    if (JobType == 51)
                    {
                        string table_sql = "";


                        using (SqlConnection conn = new SqlConnection(cs))
                        {
                            // The stored SQL is read from the same ShowPreparedSQL column name
                            // that the backup branch uses for its per-database statements.
                            string sql = "SELECT top 1  [JobName],[JobDescription] ,j.[JobExecutionStatusEmailRecepient] , ShowPreparedSQL FROM [JobMaster] j with(nolock) inner join [BackupJobConfiguration] b with(nolock)   on j.jobid = b.JobID  where JobType = 51 and  J.JobID = @JobID";


                            try
                            {

                                if (conn.State == ConnectionState.Closed)
                                    conn.Open();


                                SqlCommand com = new SqlCommand(sql, conn);
                                com.Parameters.AddWithValue("@JobID", args[0]);

                                com.CommandType = System.Data.CommandType.Text;

                                SqlDataReader reader = com.ExecuteReader();

                                // Only the first matching row is used. The recipient read here
                                // replaces the one from the first lookup.
                                if (reader.Read())
                                {
                                    JobName = reader[0].ToString();
                                    string jobDescription = reader[1].ToString();
                                    to_email_recepnt = reader[2].ToString();
                                    table_sql = reader[3].ToString();
                                }

                                // If no row was found, table_sql is empty and executing it throws
                                // into the catch. The reader is closed first: the connection
                                // takes no second command while it is open.
                                reader.Close(); 
                                using (SqlCommand cmdMetaDataDump = new SqlCommand(table_sql, conn))
                                {

                                    cmdMetaDataDump.CommandTimeout = 9000;
                                    cmdMetaDataDump.ExecuteNonQuery();
                                      
                                }
                            }
                            catch (Exception exc)
                            {
                                Send_Email_Status = "FAIL";
                                email_status_message = "There were error while reading " + JobName + " sync to satellite Job, Schedule mode , Error message : " + exc.Message;
                                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application could not find sync to satellite command from CE DB, Severe Error : {0} " + exc.Message, fileName);
                                 
                                if (conn.State == ConnectionState.Open)
                                {
                                    conn.Close(); conn.Dispose();
                                }
                                LogWriter.UpdateJobStatus(args[0].ToString(), "Error, Check Log.", "1");

                            }
                            finally
                            {
                                if (conn.State == ConnectionState.Open)
                                {
                                    conn.Close(); conn.Dispose();
                                }
                            }
                        }
                    }


                }
                catch (Exception exc)
                {
                    // This catches anything a branch lets escape. After logging, execution goes on
                    // to the tail calls.
                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application could not database for job -Alert Data collector, Severe Error : {0} " + exc.Message, fileName);
                }
            }

            //Delete Old Backup File
            if (JobType == 1)
            {
                // Old backup files are pruned only after backup jobs, and the retention rule is
                // decided inside DeleteBackupFileAfterNdays.
                SQLMaint_Common_Jobs.DeleteBackupFileAfterNdays();
            }

            // Every run that reaches this point uploads licence usage, prunes application logs
            // under path and refreshes the licence-exceeded message. This holds whatever the job
            // type, and even when no job was found.
            LicenceValidation.Upload_licence_Professional_Usage_Tracking();
            // "ALL_FILES" and the log directory prefix are passed with an empty third argument.
            // Which files are old enough is decided inside the helper.
            SQLMaint_Common_Jobs.DeleteAppLogFileAfterNdays("ALL_FILES", path, "");

            get_prof_lic_number_usage();


        }

        private static void UnhandledExceptionTrapper(object sender, UnhandledExceptionEventArgs e)
        {
            //print or log the exception here
            try
            {
                // The handler uses its own daily file, separate from job logs, and it reads the
                // log setting again because Main's locals are out of reach here. Any failure while
                // logging is swallowed, so the handler itself raises nothing further.
                string fileName = "Schedule_Log_GlobalErr" + DateTime.Today.ToString("MM-dd-yyyy") + ".txt";


                string path = System.Configuration.ConfigurationManager.AppSettings["LogFilePath"];
                fileName = path + fileName;
                LogWriter.LogWrite("-----------------------------------------------------------------------------------------------------------", fileName);

                // For an Exception, ToString gives its type, message and stack trace, so the log
                // keeps the full failure detail.
                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " Application global level error has occured : " + e.ExceptionObject.ToString(), fileName);

            }
            catch (Exception ex1)
            { }
        }

        /// <summary>
        /// The path is wrapped in double quotes, so a cmd copy or del command keeps it as one
        /// argument even with spaces. A value that already holds a double quote could end the
        /// quoting early and is rejected with ArgumentException; for example, X:\a b\f.bak becomes
        /// "X:\a b\f.bak".
        /// </summary>
        private static string QuoteShellPath(string value)
        {
            if (value.IndexOf('"') >= 0)
                throw new ArgumentException("File path contains an invalid character: " + value);
            return "\"" + value + "\"";
        }

        /// <summary>
        /// This checks whether more servers are monitored than the licence allows, and stores the
        /// result text in the LICENCE_EXCEEDED_INFO row. Each read has its own try, and a failed
        /// read leaves its value at the default: an empty licence type or zero approved servers.
        /// </summary>
        static void get_prof_lic_number_usage()
        {
            int NO_OF_LIC_APPROVED_INT = 0;
            string licence_type = "";
            string email_msg_txt = "";

            string cs = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            using (SqlConnection con = new SqlConnection(cs))
            {
                 
                // Each lookup query returns one of two shapes. When the row for its fixed
                // ParameterDetails key exists, it returns that row's Keys and val; when the row is
                // missing, it returns one column holding 'LICENCE_SETTING_CORRUPTED'. Reading
                // reader[1] from that single-column row throws, and the catch keeps the default.
                string lic_stats_p_query = "if not exists (select 1 from [ApplicationConfiguration] with(nolock) where ParameterDetails = 'VdStqhb4E/dcfqwey6fxWFWQy1iKdAk2') begin 	Select 'LICENCE_SETTING_CORRUPTED' as LIC_GUID end  else begin SELECT top 1 Keys,val FROM ApplicationConfiguration with(nolock) where ParameterDetails = 'VdStqhb4E/dcfqwey6fxWFWQy1iKdAk2' end ";
                string query_Lic_Type = "if not exists (select 1 from [ApplicationConfiguration] with(nolock) where ParameterDetails = 'OvTDuPMUsUGwfxBadPVZXjndTi1aDNYe') begin 	Select 'LICENCE_SETTING_CORRUPTED' as LIC_GUID end  else begin SELECT top 1 Keys,val FROM ApplicationConfiguration with(nolock) where ParameterDetails = 'OvTDuPMUsUGwfxBadPVZXjndTi1aDNYe' end ";
                string query_Id = "if not exists (select 1 from [ApplicationConfiguration] with(nolock) where ParameterDetails = 'KyOccajYwbovqmoHpn8OnTAkxMp/eJoB' ) begin 	Select 'LICENCE_SETTING_CORRUPTED' as LIC_GUID end  else begin SELECT top 1 Keys,val FROM ApplicationConfiguration with(nolock) where ParameterDetails = 'KyOccajYwbovqmoHpn8OnTAkxMp/eJoB' end ";
                // This query selects val before Keys, so reader[0] below is the val column. In the
                // other three queries, reader[0] is Keys.
                string query_Lic_Type_SUBSCRIPTION_ENTERPRISE = "Select [val],[Keys] from ApplicationConfiguration where [Keys] = 'DQoarcRGrXpV1UpQq8yft2hC6S42zKMAahwwf9myR0lLNXgiMPPjOw=='";

                SqlCommand cmd = new SqlCommand(query_Lic_Type, con);

                try
                {
                    if (con.State == ConnectionState.Closed)
                        con.Open();

                    cmd.CommandType = System.Data.CommandType.Text;
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // licence_type comes from the decrypted Keys column. Because the later
                            // comparison is exact, an empty value after a failed read counts as
                            // not TRIAL, and the remaining checks run.
                            string inst = CryptoEngine.Decrypt(reader[1].ToString(), "INSTALL_INFO_KEY");
                            licence_type = CryptoEngine.Decrypt(reader[0].ToString(), "INSTALL_INFO_KEY"); 
                        }
                    }
                }
                catch (Exception ex)
                {
                    string v = "failed - " + ex.Message.ToString();
                } 


                // A TRIAL licence skips every remaining read and the update, so the stored
                // LICENCE_EXCEEDED_INFO text is left unchanged.
                if (licence_type != "TRIAL")
                {
                    cmd = new SqlCommand(query_Id, con);

                    try
                    {
                        if (con.State == ConnectionState.Closed)
                            con.Open();

                        cmd.CommandType = System.Data.CommandType.Text;
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                string lic_ver = CryptoEngine.Decrypt(reader[0].ToString(), "LICENCE_ID_KEY");
                                string lic_clsvr = CryptoEngine.Decrypt(reader[1].ToString(), "LICENCE_ID_KEY"); 
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        string v = "failed - " + ex.Message.ToString();
                    } 

                    cmd = new SqlCommand(lic_stats_p_query, con);

                    try
                    {
                        if (con.State == ConnectionState.Closed)
                            con.Open();

                        cmd.CommandType = System.Data.CommandType.Text;
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                // The approved count is the decrypted val column converted to int.
                                // Text that does not convert throws, is caught and leaves the
                                // count at 0, so any monitored server then exceeds it.
                                NO_OF_LIC_APPROVED_INT = System.Convert.ToInt32(CryptoEngine.Decrypt(reader[1].ToString(), "LICENCE_QTY_KEY"));
                                string lic_ver = CryptoEngine.Decrypt(reader[0].ToString(), "LICENCE_QTY_KEY"); 
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        string v = "failed - " + ex.Message.ToString();
                    }

                    cmd = new SqlCommand(query_Lic_Type_SUBSCRIPTION_ENTERPRISE, con);
                    try
                    {
                        if (con.State == ConnectionState.Closed)
                            con.Open();

                        cmd.CommandType = System.Data.CommandType.Text;
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                // The subscription type is stored in Globals, where the
                                // usage-count call and the wording below read it.
                                AlertMethods.Globals.LIC_Type_Subscription_Server = CryptoEngine.Decrypt(reader[0].ToString(), "LICENCE_ID_KEY");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        string v = "failed - " + ex.Message.ToString();
                    }

                    try
                    {
                        if (licence_type != "TRIAL")
                        {
                            string extra_msg_for_overcount_subscription_server = ".";
                            try
                            {
                                // The current monitored count comes from
                                // get_scalar_value_for_application, with the subscription type as
                                // an argument. If this throws, email_msg_txt stays empty and the
                                // update below clears the stored message.
                                int NO_OF_LIC_PURCHASED_INT_CURRENT_USED_BEING_MONITORED = System.Convert.ToInt32(AlertMethods.get_scalar_value_for_application("NA", "NO_OF_INSTANCE_MNTR", AlertMethods.Globals.LIC_Type_Subscription_Server.ToString()));

                                // For example, 12 monitored against 10 approved gives "There are
                                // 12 server being monitored out of 10 server licence bought...".
                                // It reads "instance" in the first place when the type is
                                // SUBSCRIPTION, and 10 against 10 clears the message instead.
                                if (NO_OF_LIC_PURCHASED_INT_CURRENT_USED_BEING_MONITORED > NO_OF_LIC_APPROVED_INT)
                                {
                                    string instance_or_servers = "server";
                                    if (AlertMethods.Globals.LIC_Type_Subscription_Server.ToString() == "SUBSCRIPTION")
                                        instance_or_servers = "instance";

                                    extra_msg_for_overcount_subscription_server = ", You are requested to buy valid amount of SQL Planner license as per your usage.";
                                    email_msg_txt = "There are " + NO_OF_LIC_PURCHASED_INT_CURRENT_USED_BEING_MONITORED.ToString() + " " + instance_or_servers.ToString() + " being monitored out of " + NO_OF_LIC_APPROVED_INT.ToString() + " server licence bought" + extra_msg_for_overcount_subscription_server.ToString() + System.Environment.NewLine + "Please confirm same in About section for list of SQL server being monitored. We kindly request you to purchase more license as per current usage." + System.Environment.NewLine + "Same will be intimated via email to Your Admin and SQL Planner team.";
                                }
                                else
                                {
                                    // An empty message is stored when usage is within the limit,
                                    // so an earlier over-limit notice is replaced once usage falls
                                    // back.
                                    email_msg_txt = "";
                                }



                            }
                            catch 
                            {

                            }

                            using (SqlConnection conn_email = new SqlConnection(cs))
                            {
                                // The row is updated in place, with Keys set to the server's
                                // current time and val to the message. If no LICENCE_EXCEEDED_INFO
                                // row exists, nothing changes.
                                SqlCommand com = new SqlCommand("update [ApplicationConfiguration] set [keys]=getdate(),[val] =  @val   where ParameterDetails = 'LICENCE_EXCEEDED_INFO'", conn_email);
                                com.Parameters.AddWithValue("@val", email_msg_txt.ToString());

                                try
                                {
                                    if (conn_email.State == ConnectionState.Closed)
                                        conn_email.Open();

                                    com.CommandType = System.Data.CommandType.Text;
                                    com.ExecuteNonQuery();
                                }
                                catch (Exception ex)
                                {


                                }
                                finally
                                {
                                    if (conn_email.State == ConnectionState.Open) { conn_email.Close(); conn_email.Dispose(); }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        string v = "failed - " + ex.Message.ToString();

                    }
                }

                // The outer connection serves all four reads and is closed once here. The update
                // above used its own connection.
                con.Close(); con.Dispose();
            }
        }


        static string Subscription_based_Excel_report_output(string fileName)
        {

            string cs = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            Microsoft.Reporting.WebForms.ReportViewer ReportViewer1 = new Microsoft.Reporting.WebForms.ReportViewer();
            using (SqlConnection conn = new SqlConnection(cs))
            {
                
                if (conn.State == ConnectionState.Closed)
                    conn.Open();

                SqlCommand cmd_2 = new SqlCommand("usp_subscription_dba_report", conn);

                cmd_2.CommandType = CommandType.StoredProcedure;

                SqlDataAdapter adap = new SqlDataAdapter(cmd_2);

                DataSetAlertReport Objdataset = new DataSetAlertReport();
                adap.Fill(Objdataset, "JobMaster"); 
                // The data-source name given here must match the data set name in the report
                // definition, or the report will not bind these rows.
                Microsoft.Reporting.WebForms.ReportDataSource rptdatasource = new Microsoft.Reporting.WebForms.ReportDataSource("DataSetAlertReport", Objdataset.Tables["JobMaster"]);

                string fileNameExt = string.Empty;
                string encoding = string.Empty;


                ReportViewer1.LocalReport.Refresh();
                ReportViewer1.ProcessingMode = Microsoft.Reporting.WebForms.ProcessingMode.Local;
                ReportViewer1.LocalReport.ReportPath = @"E:/MyDotNetProjects/SQLTaskRunConsoleApp/SQLTaskRunConsoleApp/Reports/DBA_Backup_Report.rdlc";

                ReportViewer1.LocalReport.DataSources.Add(rptdatasource);
                Byte[] renderByte;

                // Render("Excel") returns the whole workbook as one byte array, which the stream
                // below writes in a single call.
                renderByte = ReportViewer1.LocalReport.Render("Excel");
                using (Stream sw = new FileStream("D:\\test\\DBA_Rpt.xls", FileMode.Create))
                {

                    sw.Write(renderByte, 0, renderByte.Length);
                    sw.Close();

                }

                return "";

            }



        }

    }
}
