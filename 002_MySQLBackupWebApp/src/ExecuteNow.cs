using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data.SqlClient;
using System.Data;
using System.Threading.Tasks;
using System.Configuration;
using System.Diagnostics;
using System.Text;
using System.IO.Compression;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Http;
using Newtonsoft.Json;
using System.Xml;
using Newtonsoft.Json.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Web.Security;
using System.Web.SessionState;
using System.Data.SqlServerCe;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using System.Web.Configuration;
using System.Security.Cryptography;

namespace MySQLBackupWebApp
{
    /// <summary>
    /// Static-only class. The nested Globals fields are the one piece of state kept between calls,
    /// and they are process-wide, so concurrent requests see each other's writes. Every database
    /// helper here opens its own connection per call rather than sharing one.
    /// </summary>
    public class ExecuteNow
    {
        /// <summary>
        /// cspl26 to cspl30 are the key arguments handed to CryptoEngine.Encrypt and Decrypt for
        /// the licence rows in ApplicationConfiguration. A value must be read back with the same
        /// constant it was written with: cspl26 covers the licence ID and GUID row and the
        /// subscription-type row, cspl27 the quantity row, and cspl29 the user-message row.
        /// </summary>
        private const string cspl26 = "<licence-id-key>";
        private const string cspl27 = "<licence-qty-key>";
        private const string cspl28 = "<licence-occurrence-key>";
        private const string cspl29 = "<licence-warning-key>";
        /// <summary>
        /// cspl30 keys both the install-date row (install date plus trial or enterprise flag) and
        /// the expiry-date row.
        /// </summary>
        private const string cspl30 = "<install-date-key>";
        private const string AppSecret_calcVal = "<app-secret-key>";
        // The licence server; appSettings LicenceServerAddress points it at the server to use.
        internal static string LicenceServerAddress => ConfigurationManager.AppSettings["LicenceServerAddress"] ?? "203.0.113.10";

        /// <summary>
        /// Only jobType 1 does anything: it hands JobID to the external backup console program and
        /// returns without waiting for it. Any other jobType returns at once.
        /// </summary>
        public static void ExecuteSpecificBackupJob(string JobID, int jobType, string JobName = "")
        {
            string App_Base_Path = WebConfigurationManager.AppSettings["LogFilePath"];
            string LogFileName = "WebApp_BackupLog_" + JobName.ToString() + "-" + DateTime.Today.ToString("MM-dd-yyyy") + ".txt";
            string FILE_NAME = App_Base_Path + LogFileName;

            //Backup
            if (jobType == 1)
            {
                Execute_BackupJob_From_Console_App(JobID);
            }
        }


        /// <summary>
        /// Runs the newest stored index or shrink command for a job (jobType 3 only) on its target
        /// server and returns the informational messages the server sent while it ran. Flow: read
        /// the Index_Shrink_Stats row, decrypt the password, execute the command, then write a
        /// JobLog row and set the JobMaster status to Idle on success or 'Error, Check Log.' on
        /// failure. Failures are rethrown. For any other jobType it returns an empty string.
        /// </summary>
        public static string ExecuteSpecificIndexShrinkJob(string JobID, int jobType, string JobName = "")
        {
            string SqlQuery_Act = "";
            string d_ServerAddress_Act = "";
            string d_UserID_Act = "";
            string d_Password_Act = "";
            string DBName_Act = "";
            string sqlcmd_output = "";
            string strTo = "";

            string strStatus = "";
            int intTryCatchError = 9;

            string sMessage = "The Ondex or Shrink Job Executed Successfully";
            string App_Base_Path = WebConfigurationManager.AppSettings["LogFilePath"];
            // With JobName "Nightly" this gives WebApp_BackupLog_Nightly-MM-dd-yyyy.txt, with
            // today's date in that pattern. LogFilePath is joined without a separator, so the
            // setting must end with one for FILE_NAME to land inside that folder.
            string LogFileName = "WebApp_BackupLog_" + JobName.ToString() + "-" + DateTime.Today.ToString("MM-dd-yyyy") + ".txt";
            string FILE_NAME = App_Base_Path + LogFileName;
            //DBCC
            if (jobType == 3)
            {
                // Configuration connection. It stays open through the whole run so the status
                // update after the command can reuse it.
                string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    // Picks the most recent non-deleted row for the job. If none matches, every
                    // field stays empty and the later Open on the target fails, which takes the
                    // error path.
                    SqlCommand cmd = new SqlCommand("select top 1 [JobID],[SQLCommand],ServerAddress,UserID,PWD,DBName, JobExecutionStatusEmailRecepient from  [Index_Shrink_Stats] B with(nolock) where IsDeleted = 0 and JobID = @JobID order by CreatedDateTime Desc ", conn);
                    cmd.Parameters.AddWithValue("@JobID", JobID.ToString());

                    if (conn.State == ConnectionState.Closed)
                        conn.Open();

                    cmd.CommandType = System.Data.CommandType.Text;
                    SqlDataReader rdrObj = cmd.ExecuteReader();
                    if (rdrObj.Read())
                    {
                        // Column 1 is T-SQL text that is later run verbatim on the target server.
                        SqlQuery_Act = rdrObj[1].ToString();

                        d_ServerAddress_Act = rdrObj[2].ToString();
                        d_UserID_Act = rdrObj[3].ToString();
                        d_Password_Act = rdrObj[4].ToString();
                        // The stored password is encrypted. CryptoEngine.CredentialKey is the same
                        // key this class uses for the other stored server passwords.
                        d_Password_Act = CryptoEngine.Decrypt(d_Password_Act, CryptoEngine.CredentialKey);

                        DBName_Act = rdrObj[5].ToString();
                        // Recipient list for the status email.
                        strTo = rdrObj[6].ToString();
                    }
                    // The reader must be closed before conn runs the JobMaster update. Unless the
                    // connection string enables multiple active result sets, a connection allows
                    // only one open reader.
                    rdrObj.Close();
                    rdrObj.Dispose();

                    // New GUID per run. It becomes JobLog.LogFileID, the key
                    // InsertLog_In_CE_JobLog's update mode uses to append to this row.
                    string g_JobLog_ROW_UNQ = System.Guid.NewGuid().ToString();
                    DateTime StartTime = System.DateTime.Now; // Record Start Time

                    // Target-server connection with SQL authentication, built from the row just
                    // read.
                    string conString = string.Format(@"Data Source={0};Initial Catalog={1};User ID={2};Password={3};", d_ServerAddress_Act, DBName_Act, d_UserID_Act, d_Password_Act);
                    try
                    {
                        //Calling Procedure
                        using (SqlConnection myConnection = new SqlConnection(conString))
                        using (SqlCommand myCommand = new SqlCommand(SqlQuery_Act, myConnection))
                        {
                            // Collects the informational messages the server sends (PRINT output,
                            // DBCC notices and other low-severity messages) in arrival order, each
                            // on a new line. This text is both the method's return value and part
                            // of the success log entry.
                            myConnection.InfoMessage += new SqlInfoMessageEventHandler((sender, e) => { sqlcmd_output += "\n" + e.Message; });
                            myConnection.Open();
                            // CommandTimeout is in seconds: 999000 s is about 11.5 days, so long
                            // index or shrink work is not cut off by the client.
                            myCommand.CommandTimeout = 999000;
                            // The affected-row count is discarded. Success is judged only by the
                            // absence of an exception.
                            myCommand.ExecuteNonQuery().ToString();

                            DateTime EndTime = System.DateTime.Now; // Record End Time


                            strStatus = "SUCCESS.";
                            // The final "0" selects insert mode in InsertLog_In_CE_JobLog,
                            // creating a new JobLog row. If this insert throws, the catch below
                            // runs and the job is reported as failed even though the command
                            // itself finished.
                            InsertLog_In_CE_JobLog(g_JobLog_ROW_UNQ, JobID, LogFileName, "Execute Now - " + JobName + " - Database Index Or Shrink DB Job Successfully completed , backup file name : " + sqlcmd_output.ToString(), StartTime, EndTime, true, "", "", FILE_NAME, "0");

                            //Update Job Status
                            using (SqlCommand UpJobExe = new SqlCommand(" update JobMaster set [JobRunningStatus] = 'Idle',[LastRunDateTime] = getdate() where JobID = @JobID ", conn))
                            {
                                // Reuses the still-open configuration connection, whose only
                                // reader was closed above.
                                UpJobExe.Parameters.AddWithValue("@JobID", JobID);
                                UpJobExe.CommandType = System.Data.CommandType.Text;
                                var UpJobExeData = UpJobExe.ExecuteNonQuery();
                                UpJobExe.Dispose();
                            }


                            myConnection.Close();
                            myCommand.Dispose();
                            myConnection.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure lands here: connection, command, log insert or status
                        // update.
                        strStatus = "FAIL.";
                        sMessage = "There were error while executing " + JobName + " Job , Error message : " + ex.Message;
                        InsertLog_In_CE_JobLog(g_JobLog_ROW_UNQ, JobID, LogFileName, "Execute Now - Error Occured while performing Database Index Or Shrink DB Job, Job Name " + JobName + " , Error message : " + ex.Message, StartTime, DateTime.Now, false, "", "", FILE_NAME, "0");

                        // conn is normally still open. The check reopens it if it was closed, so
                        // the error status can still be written.
                        if (conn.State == ConnectionState.Closed)
                            conn.Open();
                        //Update Job Status
                        using (SqlCommand UpJobExe = new SqlCommand(" update JobMaster set [JobRunningStatus] = 'Error, Check Log.',[LastRunDateTime] = getdate() where JobID = @JobID ", conn))
                        {
                            UpJobExe.Parameters.AddWithValue("@JobID", JobID);
                            UpJobExe.CommandType = System.Data.CommandType.Text;
                            var UpJobExeData = UpJobExe.ExecuteNonQuery();
                            UpJobExe.Dispose();
                        }


                        // Closing here means the close after the finally block is reached only on
                        // success.
                        if (conn.State == ConnectionState.Open)
                        {
                            conn.Close();
                            conn.Dispose();
                        }
                        // Rethrown after the finally block runs, so the caller gets the failure
                        // only after the log row and error status are written.
                        throw ex;
                    }
                    finally
                    {
                        // Email rule, also used by the scripting job: intTryCatchError 0 sends
                        // mail only on failure, 1 only on success, and 2 on either outcome. Any
                        // other value sends nothing.
                        try
                        {
                            //Send Email
                            if (intTryCatchError == 0 && strStatus == "FAIL.")
                            {
                                SendEmailToClient.SendEmail(strTo, JobName + "Index Or Shrink Job - " + strStatus, DateTime.Now.ToString() + " - " + sMessage, "NO");
                            }
                            else if (intTryCatchError == 1 && strStatus == "SUCCESS.")
                            {

                                SendEmailToClient.SendEmail(strTo, JobName + " Index Or Shrink Job status was - " + strStatus, DateTime.Now.ToString() + " - " + sMessage, "NO");
                            }
                            else if (intTryCatchError == 2)
                            {
                                SendEmailToClient.SendEmail(strTo, JobName + " Index Or Shrink Job status was - " + strStatus, DateTime.Now.ToString() + " - " + sMessage, "NO");
                            }
                        }
                        catch (Exception err)
                        {
                            throw err;
                        }
                    }
                    // Reached only when the command succeeded; closes the configuration
                    // connection.
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                        conn.Dispose();
                    }
                }
            }

            // Empty when jobType is not 3 or when the command produced no informational messages.
            return sqlcmd_output;
        }
        public static string OnInfoMessageGenerated(object sender, SqlInfoMessageEventArgs args)
        {
            return args.Message;
        }

        /// <summary>
        /// Scripts objects from a source database using the job's latest DB_Scripter settings,
        /// optionally replays the scripts on another server, zips them, records the zip paths and
        /// prunes old ones. Settings are read before the try, so an exception while reading them
        /// propagates with no JobLog row or status change. After that, success sets JobMaster to
        /// Idle; failure sets 'Error, Check Log.' and is rethrown. The finally block decides
        /// whether a status email goes out.
        /// </summary>
        public static void ExecuteSpecificDBScripterJob(string JobID, int jobType, string JobName = "")
        {
            string d_ServerAddress_Act = "";
            string d_UserID_Act = "";
            string d_Password_Act = "";
            string DefDB_act = "";
            string DBSelectedForScript = "";
            string SelectedTablesArray = "";
            bool S_OptionTableSchema = false, S_OptionTableData = false, S_OptionIncludeIfNotExists = false, S_OptionWithDependency = false, S_OptionIndexes = false, S_OptionDrops = false;
            string DBScriptFileName = "";

            bool ExecuteOnOtherServer = false, ScriptViewChecked = false, ScriptFunctionsChecked = false, ScriptSPChecked = false, ScriptUserPermisnChecked = false;
            string OtherServerName = "", OtherServerUserID = "", OtherServerPwd = "", OtherDB = "";


            DateTime StartTime = DateTime.Now; //  Job Start Time
            string g_JobLog_ROW_UNQ = System.Guid.NewGuid().ToString();
            string App_Base_Path = WebConfigurationManager.AppSettings["LogFilePath"];
            // Same pattern as the index job's log name but with a yyyy-MM-dd date, e.g.
            // WebApp_DBScriptLog_Nightly-yyyy-MM-dd.txt. It is computed from the caller's JobName
            // before the stored name replaces it.
            string LogFileName = "WebApp_DBScriptLog_" + JobName.ToString() + "-" + DateTime.Today.ToString("yyyy-MM-dd") + ".txt";
            string FILE_NAME = App_Base_Path + LogFileName;


            // Stays 9, which sends no email, when no settings row is read. Otherwise it is
            // replaced from SendEmailOn.
            int intTryCatchError = 9;
            string strTo = "";
            string strStatus = "";
            string sMessage = "The Backup Job Executed Successfully";


            string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                // The reads below depend on column positions: 0 JobID, 1 JobName, 2-5 source
                // server, user, password and default DB, 6 database to script, 7 table list, 8-13
                // option bits, 14 script file base name, 19-23 other-server flag and connection,
                // 24-27 object-type bits, 28 SendEmailOn, 29 recipients. Changing the select list
                // means renumbering those reads.
                SqlCommand cmd = new SqlCommand("select top 1 J.JobID , J.[JobName] ,S.[ServerAddress],S.[UserID],S.[Password],S.[DefaultDBToConnect],S.[DBSelectedForScript],S.[SelectedTablesArray],S.[S_OptionTableSchema],S.[S_OptionTableData],S.[S_OptionIncludeIfNotExists],S.[S_OptionWithDependency],S.[S_OptionIndexes],S.[S_OptionDrops],S.[ScriptFileName],S.[ScriptFileLocation],S.[Is_File_Single_Multi],S.[EmailProfileID],S.[SendEmailOn],S.ExecuteOnOtherServer,S.OtherServerName,S.OtherServerUserID,S.OtherServerPwd,S.OtherServerDB,S.ScriptView,S.ScriptFunctions, S.ScriptSP ,S.ScriptUserPermisn,S.SendEmailOn,S.JobExecutionStatusEmailRecepient from [JobMaster] J inner join [DB_Scripter] S on J.[JobID] = S.[JobID] Where J.[IsDeleted] = 0 and S.[JobID]= @JobID order by S.[CreateDateTime] desc ", conn);
                cmd.Parameters.AddWithValue("@JobID", JobID.ToString());

                if (conn.State == ConnectionState.Closed)
                    conn.Open();

                cmd.CommandType = System.Data.CommandType.Text;
                SqlDataReader rdrObj = cmd.ExecuteReader();
                if (rdrObj.Read())
                {
                    // Replaces the caller's JobName for log messages and emails. LogFileName and
                    // FILE_NAME already hold the caller's value.
                    JobName = rdrObj[1].ToString();

                    d_ServerAddress_Act = rdrObj[2].ToString();
                    d_UserID_Act = rdrObj[3].ToString();
                    // Passed to DB_Scripting as stored, without decrypting in this method. The
                    // other server's password is decrypted inside ExecuteScriptOnOtherServer.
                    d_Password_Act = rdrObj[4].ToString();

                    DefDB_act = rdrObj[5].ToString();
                    DBSelectedForScript = rdrObj[6].ToString();
                    SelectedTablesArray = rdrObj[7].ToString();
                    // Convert.ToBoolean on the raw value maps a bit to true or false, while NULL
                    // (DBNull) throws. At this point that exception is outside the try below.
                    S_OptionTableSchema = Convert.ToBoolean(rdrObj[8]);
                    S_OptionTableData = Convert.ToBoolean(rdrObj[9]);
                    S_OptionIncludeIfNotExists = Convert.ToBoolean(rdrObj[10]);
                    S_OptionWithDependency = Convert.ToBoolean(rdrObj[11]);
                    S_OptionIndexes = Convert.ToBoolean(rdrObj[12]);
                    S_OptionDrops = Convert.ToBoolean(rdrObj[13]);

                    DBScriptFileName = rdrObj[14].ToString();


                    OtherServerName = rdrObj[20].ToString();
                    OtherServerUserID = rdrObj[21].ToString();
                    OtherServerPwd = rdrObj[22].ToString();
                    OtherDB = rdrObj[23].ToString();

                    ExecuteOnOtherServer = Convert.ToBoolean(rdrObj[19]);

                    // These go through ToString first, so a bit becomes "True" or "False" and
                    // parses. NULL becomes an empty string and throws a FormatException.
                    ScriptViewChecked = Convert.ToBoolean(rdrObj[24].ToString());
                    ScriptFunctionsChecked = Convert.ToBoolean(rdrObj[25].ToString());
                    ScriptSPChecked = Convert.ToBoolean(rdrObj[26].ToString());
                    ScriptUserPermisnChecked = Convert.ToBoolean(rdrObj[27].ToString());

                    // SendEmailOn appears at both 18 and 28 in the select; position 28 feeds the
                    // email rule (0 failure, 1 success, 2 both). Convert.ToInt16 throws on NULL.
                    intTryCatchError = Convert.ToInt16(rdrObj[28]);
                    strTo = rdrObj[29].ToString();

                }
                rdrObj.Close();
                rdrObj.Dispose();

                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                    conn.Dispose();
                }
            }


            try
            {
                // Time stamp shared by all five file names. FFF drops trailing zeros, so
                // 14:05:09.120 gives "14-05-0912" and 14:05:09.123 gives "14-05-09123"; the suffix
                // length therefore varies.
                string dateForFile = DateTime.Now.ToString("HH-mm-ssFFF");

                // The table list uses "~#~" as separator: "dbo.A~#~dbo.B" becomes two entries, and
                // an empty list becomes one empty entry.
                string[] splittedByHiliteStaffList_RowData = SelectedTablesArray.Split(new[] { "~#~" }, StringSplitOptions.None);

                // With base name D:\Out\Sales this is
                // D:\Out\Sales_View_yyyy-MM-dd_T-14-05-0912.sql. V_file1_TableScript holds the
                // view script path despite its name. The next four lines follow the same pattern
                // for functions, procedures, permissions and tables.
                string V_file1_TableScript = DBScriptFileName + "_View_" + DateTime.Today.ToString("yyyy-MM-dd") + "_T-" + dateForFile + ".sql";
                string V_file2_FunctionScript = DBScriptFileName + "_Functions_" + DateTime.Today.ToString("yyyy-MM-dd") + "_T-" + dateForFile + ".sql";
                string V_file3_SPScript = DBScriptFileName + "_StoredProcedure_" + DateTime.Today.ToString("yyyy-MM-dd") + "_T-" + dateForFile + ".sql";
                string V_file4_UserPermissions = DBScriptFileName + "_UsersPermissions_" + DateTime.Today.ToString("yyyy-MM-dd") + "_T-" + dateForFile + ".sql";
                string file_TableScript = DBScriptFileName + "_Table_" + DateTime.Today.ToString("yyyy-MM-dd") + "_T-" + dateForFile + ".sql";

                // Every step below works on these five paths. A path with no file behind it is
                // skipped when zipping and stored blank in the file log.
                DB_Scripting.TableScripting(file_TableScript, splittedByHiliteStaffList_RowData, DBSelectedForScript, d_ServerAddress_Act, d_UserID_Act, d_Password_Act, S_OptionTableSchema, S_OptionTableData, S_OptionIncludeIfNotExists, S_OptionWithDependency, S_OptionIndexes, S_OptionDrops, ScriptViewChecked, ScriptSPChecked, ScriptFunctionsChecked, ScriptUserPermisnChecked, V_file1_TableScript, V_file2_FunctionScript, V_file3_SPScript, V_file4_UserPermissions);

                // Replay must come before zipping, because CreateZipFile deletes each .sql file.
                // The table script runs when schema or data scripting was chosen, and the others
                // when their object type was checked. The user-permissions script is not replayed.
                if (ExecuteOnOtherServer == true)
                {
                    //Table
                    if (S_OptionTableSchema == true || S_OptionTableData == true)
                    {
                        ExecuteScriptOnOtherServer(file_TableScript, OtherServerName, OtherServerUserID, OtherServerPwd, OtherDB);
                    }
                    //View
                    if (ScriptViewChecked == true)
                    {
                        ExecuteScriptOnOtherServer(V_file1_TableScript, OtherServerName, OtherServerUserID, OtherServerPwd, OtherDB);
                    }
                    //Function
                    if (ScriptFunctionsChecked == true)
                    {
                        ExecuteScriptOnOtherServer(V_file2_FunctionScript, OtherServerName, OtherServerUserID, OtherServerPwd, OtherDB);
                    }
                    //SP
                    if (ScriptSPChecked == true)
                    {
                        ExecuteScriptOnOtherServer(V_file3_SPScript, OtherServerName, OtherServerUserID, OtherServerPwd, OtherDB);
                    }
                }

                // Each call zips one script next to itself and deletes the .sql. A path without a
                // file is passed over.
                CreateZipFile(file_TableScript);
                CreateZipFile(V_file1_TableScript);
                CreateZipFile(V_file2_FunctionScript);
                CreateZipFile(V_file3_SPScript);
                CreateZipFile(V_file4_UserPermissions);

                // Drops the four-character ".sql" suffix and adds ".zip", e.g.
                // ..._T-14-05-0912.sql becomes ..._T-14-05-0912.zip. This matches the name
                // Path.ChangeExtension produced in CreateZipFile, so the file log can check that
                // the zips exist.
                file_TableScript = file_TableScript.Substring(0, file_TableScript.Length - 4) + ".zip";
                V_file1_TableScript = V_file1_TableScript.Substring(0, V_file1_TableScript.Length - 4) + ".zip";
                V_file2_FunctionScript = V_file2_FunctionScript.Substring(0, V_file2_FunctionScript.Length - 4) + ".zip";
                V_file3_SPScript = V_file3_SPScript.Substring(0, V_file3_SPScript.Length - 4) + ".zip";
                V_file4_UserPermissions = V_file4_UserPermissions.Substring(0, V_file4_UserPermissions.Length - 4) + ".zip";


                // Insert mode: zip paths that do not exist are stored as empty strings.
                DBScript_FileGenerated_Log(JobID, file_TableScript, V_file1_TableScript, V_file2_FunctionScript, V_file3_SPScript, V_file4_UserPermissions);

                // Runs after the new row is recorded. With DeleteAfterNday set to 0, the row just
                // inserted already qualifies (DATEDIFF 0 >= 0), so its zips may be removed.
                Delete_DBScript_ZipFile_AfterNday(JobID);


                DateTime EndTime = DateTime.Now; //  Job End Time
                strStatus = "SUCCESS.";
                // Insert-mode JobLog row for the success. The status update follows on a fresh
                // connection.
                InsertLog_In_CE_JobLog(g_JobLog_ROW_UNQ, JobID, LogFileName, "Execute Now - " + JobName + " - Database scripting Executed Successfully", StartTime, EndTime, true, "", "", FILE_NAME, "0");

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    if (conn.State == ConnectionState.Closed)
                        conn.Open();
                    //Update Job Status
                    using (SqlCommand UpJobExe = new SqlCommand(" update JobMaster set [JobRunningStatus] = 'Idle',[LastRunDateTime] = getdate() where JobID = @JobID ", conn))
                    {
                        UpJobExe.Parameters.AddWithValue("@JobID", JobID);
                        UpJobExe.CommandType = System.Data.CommandType.Text;
                        var UpJobExeData = UpJobExe.ExecuteNonQuery();
                        UpJobExe.Dispose();
                    }
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                        conn.Dispose();
                    }
                }

            }
            catch (Exception ex)
            {
                // Covers failures in scripting, replay, zipping, file logging, and the success log
                // or status update.
                strStatus = "FAIL.";
                sMessage = "There were error while executing " + JobName + " Job , Error message : " + ex.Message;
                // Appends the inner exception text, if any, to the message stored in JobLog.
                InsertLog_In_CE_JobLog(g_JobLog_ROW_UNQ, JobID, LogFileName, "Execute Now - Error Occured while performing On Demand Database scripting , Job Name : " + JobName + " - Error Message :" + ex.Message + ex.InnerException?.ToString(), StartTime, DateTime.Now, false, "", "", FILE_NAME, "0");


                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    if (conn.State == ConnectionState.Closed)
                        conn.Open();
                    //Update Job Status
                    using (SqlCommand UpJobExe = new SqlCommand(" update JobMaster set [JobRunningStatus] = 'Error, Check Log.',[LastRunDateTime] = getdate() where JobID = @JobID ", conn))
                    {
                        UpJobExe.Parameters.AddWithValue("@JobID", JobID);
                        UpJobExe.CommandType = System.Data.CommandType.Text;
                        var UpJobExeData = UpJobExe.ExecuteNonQuery();
                        UpJobExe.Dispose();
                    }
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                        conn.Dispose();
                    }
                }
                // Rethrown after the finally block has decided on the email.
                throw ex;
            }
            finally
            {
                //Send Email
                try
                {
                    // Same email rule as the index job; SendEmailOn from the settings row decides.
                    if (intTryCatchError == 0 && strStatus == "FAIL.")
                    {
                        SendEmailToClient.SendEmail(strTo, JobName + "Backup Job - " + strStatus, DateTime.Now.ToString() + " - " + sMessage, "NO");
                    }
                    else if (intTryCatchError == 1 && strStatus == "SUCCESS.")
                    {
                        SendEmailToClient.SendEmail(strTo, JobName + " Backup Job status was - " + strStatus, DateTime.Now.ToString() + " - " + sMessage, "NO");
                    }
                    else if (intTryCatchError == 2)
                    {
                        SendEmailToClient.SendEmail(strTo, JobName + " Backup Job status was - " + strStatus, DateTime.Now.ToString() + " - " + sMessage, "NO");
                    }
                }
                catch (Exception err)
                {
                    throw err;
                }
            }
        }





        /// <summary>
        /// Replaces a file with a one-entry zip beside it: D:\Out\a.sql becomes D:\Out\a.zip
        /// holding entry a.sql, and the .sql is deleted. A missing source is silently skipped.
        /// </summary>
        public static void CreateZipFile(string ZipFolderSource)
        {
            if (System.IO.File.Exists(ZipFolderSource))
            {
                // ZipArchiveMode.Create makes a new file and throws an IOException if the .zip
                // already exists. In that case the source .sql is left in place.
                using (ZipArchive zip = ZipFile.Open(Path.ChangeExtension(ZipFolderSource, ".zip"), ZipArchiveMode.Create))
                {
                    zip.CreateEntryFromFile(ZipFolderSource, Path.GetFileName(ZipFolderSource));
                }
                // Deleting after the using block ends means the archive is fully written and
                // closed first.
                System.IO.File.Delete(ZipFolderSource);
            }

        }


        /// <summary>
        /// Removes the script zips of one expired DB_Script_File_Location record for a job and
        /// marks that record deleted. A record qualifies when the job has IsEnabledDeleteBackupFile
        /// = 1, the row is not yet marked deleted, and its age in days is at least DeleteAfterNday.
        /// Errors inside the try are swallowed.
        /// </summary>
        public static void Delete_DBScript_ZipFile_AfterNday(string ScriptJobID)
        {
            string strTable = "";
            string strView = "";
            string strFunction = "";
            string strStoredProcedure = "";
            string strUserPermissions = "";
            // Stays "0" when no record qualifies, which skips all deletion.
            string strFileFound = "0";
            string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            try
            {
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    // DATEDIFF(DD, ...) counts day boundaries. With DeleteAfterNday 7, a record
                    // created eight calendar days ago qualifies and one created six days ago does
                    // not.
                    SqlCommand cmd = new SqlCommand("select F.Table_Script_Location,View_Script_Location,Function_Script_Location,StoredProcedure_Script_Location,User_Permsn_Script_Location,1 as FileFound from DB_Scripter S with (nolock) inner join DB_Script_File_Location F with (nolock) on S.JobID = F.JobID where F.JobID = @JobID and Is_File_Deleted=0 and s.IsEnabledDeleteBackupFile = 1 and DATEDIFF(DD,F.CreateDateTime,GETDATE()) >=s.DeleteAfterNday ", conn);
                    cmd.Parameters.AddWithValue("@JobID", ScriptJobID.ToString());

                    if (conn.State == ConnectionState.Closed)
                        conn.Open();

                    cmd.CommandType = System.Data.CommandType.Text;
                    SqlDataReader rdrObj = cmd.ExecuteReader();
                    // Reads one row only, so at most one record is purged per call.
                    if (rdrObj.Read())
                    {
                        strTable = rdrObj[0].ToString();
                        strView = rdrObj[1].ToString();
                        strFunction = rdrObj[2].ToString();
                        strStoredProcedure = rdrObj[3].ToString();
                        strUserPermissions = rdrObj[4].ToString();
                        strFileFound = rdrObj[5].ToString();
                    }
                    rdrObj.Close();
                    rdrObj.Dispose();

                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                        conn.Dispose();
                    }
                }
                if (strFileFound == "1")
                {
                    // Blank paths were stored for files that did not exist. File.Exists("") is
                    // false, so those are skipped.
                    if (System.IO.File.Exists(strTable))
                    {
                        System.IO.File.Delete(strTable);
                    }
                    if (System.IO.File.Exists(strFunction))
                    {
                        System.IO.File.Delete(strFunction);
                    }
                    if (System.IO.File.Exists(strView))
                    {
                        System.IO.File.Delete(strView);
                    }
                    if (System.IO.File.Exists(strStoredProcedure))
                    {
                        System.IO.File.Delete(strStoredProcedure);
                    }
                    if (System.IO.File.Exists(strUserPermissions))
                    {
                        System.IO.File.Delete(strUserPermissions);
                    }

                    //Update database flag that , this record file is not available anymore in disk due to N day delete.
                    DBScript_FileGenerated_Log(ScriptJobID, strTable, strView, strFunction, strStoredProcedure, strUserPermissions, "UPD");
                }

            }
            catch (Exception ex)
            {
            }

        }

        /// <summary>
        /// Records or retires one set of script file paths. INS_UPD "INS" inserts a new
        /// DB_Script_File_Location row with the paths of missing files blanked. "UPD" sets
        /// Is_File_Deleted = 1 on rows whose JobID and five paths all match. Any other value does
        /// nothing. Errors are rethrown, and the connection is closed in finally.
        /// </summary>
        public static void DBScript_FileGenerated_Log(string JobID, string Table_Script_Location, string View_Script_Location, string Function_Script_Location, string StoredProcedure_Script_Location, string User_Permsn_Script_Location, string INS_UPD = "INS")
        {
            string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            SqlConnection conn = new SqlConnection(connectionString);
            try
            {
                if (conn.State == ConnectionState.Closed)
                    conn.Open();

                if (INS_UPD == "INS")
                {
                    // File.Exists also returns false for null or empty paths, so those become
                    // empty strings too.
                    if (System.IO.File.Exists(Table_Script_Location) == false)
                    {
                        Table_Script_Location = "";
                    }

                    if (System.IO.File.Exists(View_Script_Location) == false)
                    {
                        View_Script_Location = "";
                    }

                    if (System.IO.File.Exists(StoredProcedure_Script_Location) == false)
                    {
                        StoredProcedure_Script_Location = "";
                    }

                    if (System.IO.File.Exists(User_Permsn_Script_Location) == false)
                    {
                        User_Permsn_Script_Location = "";
                    }

                    if (System.IO.File.Exists(Function_Script_Location) == false)
                    {
                        Function_Script_Location = "";
                    }

                    // New rows start with Is_File_Deleted 0 and the database's getdate() as
                    // CreateDateTime, the value the age check in Delete_DBScript_ZipFile_AfterNday
                    // measures from.
                    using (SqlCommand cmd = new SqlCommand("insert into [DB_Script_File_Location]([JobID],[Table_Script_Location],[View_Script_Location],[Function_Script_Location],[StoredProcedure_Script_Location],[User_Permsn_Script_Location],[CreateDateTime],[Is_File_Deleted])  Values (@JobID,@Table_Script_Location,@View_Script_Location,@Function_Script_Location,@StoredProcedure_Script_Location,@User_Permsn_Script_Location,getdate(),0)", conn))
                    {
                        cmd.Parameters.AddWithValue("@JobID", JobID);
                        cmd.Parameters.AddWithValue("@Table_Script_Location", Table_Script_Location);
                        cmd.Parameters.AddWithValue("@View_Script_Location", View_Script_Location);
                        cmd.Parameters.AddWithValue("@Function_Script_Location", Function_Script_Location);
                        cmd.Parameters.AddWithValue("@StoredProcedure_Script_Location", StoredProcedure_Script_Location);
                        cmd.Parameters.AddWithValue("@User_Permsn_Script_Location", User_Permsn_Script_Location);
                        cmd.CommandType = System.Data.CommandType.Text;
                        var data1 = cmd.ExecuteNonQuery();
                        cmd.Dispose();
                    }

                }

                if (INS_UPD == "UPD")
                {
                    // Exact match on all six values. Delete_DBScript_ZipFile_AfterNday passes back
                    // the values it read from the row, blanks included, so the row it purged is
                    // matched, along with any other row for the job holding identical paths.
                    using (SqlCommand cmd = new SqlCommand(" update [DB_Script_File_Location] set [Is_File_Deleted] = 1 where [JobID] = @JobID and Table_Script_Location=@Table_Script_Location and View_Script_Location=@View_Script_Location and Function_Script_Location=@Function_Script_Location and StoredProcedure_Script_Location=@StoredProcedure_Script_Location  and User_Permsn_Script_Location=@User_Permsn_Script_Location", conn))
                    {
                        cmd.Parameters.AddWithValue("@JobID", JobID);
                        cmd.Parameters.AddWithValue("@Table_Script_Location", Table_Script_Location);
                        cmd.Parameters.AddWithValue("@View_Script_Location", View_Script_Location);
                        cmd.Parameters.AddWithValue("@Function_Script_Location", Function_Script_Location);
                        cmd.Parameters.AddWithValue("@StoredProcedure_Script_Location", StoredProcedure_Script_Location);
                        cmd.Parameters.AddWithValue("@User_Permsn_Script_Location", User_Permsn_Script_Location);
                        cmd.CommandType = System.Data.CommandType.Text;
                        var data1 = cmd.ExecuteNonQuery();
                        cmd.Dispose();
                    }
                }


            }
            catch (Exception err)
            {
                throw err;
            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
        }
        /// <summary>
        /// Runs one script file against the other server with sqlcmd and blocks until sqlcmd exits.
        /// The exit code is not read, so errors inside the script end up in the -o log file instead
        /// of raising an exception here.
        /// </summary>
        public static void ExecuteScriptOnOtherServer(string ScriptFileName, string OtherServerName, string OtherServerUserID, string OtherServerPwd, string OtherServerDB)
        {
            string Input_File_Name = ScriptFileName;
            // Decrypted with CryptoEngine.CredentialKey, like the other stored server passwords in
            // this class.
            OtherServerPwd = CryptoEngine.Decrypt(OtherServerPwd, CryptoEngine.CredentialKey);

            // Cuts the last eight characters and appends Script_Exec_.log. Because the time suffix
            // length varies, the part cut varies too: ..._T-14-05-0912.sql becomes
            // ..._T-14-05-Script_Exec_.log, while ..._T-14-05-09123.sql becomes
            // ..._T-14-05-0Script_Exec_.log.
            string OutPut_Log_File_Name = Input_File_Name.Substring(0, Input_File_Name.Length - 8) + "Script_Exec_.log";

            // Each value is wrapped by QuoteArgument so spaces survive. sqlcmd is located through
            // the normal executable search, since no folder is given.
            var process = new System.Diagnostics.ProcessStartInfo("sqlcmd", " -S " + QuoteArgument(OtherServerName) + " -U " + QuoteArgument(OtherServerUserID) + " -P " + QuoteArgument(OtherServerPwd) + " -d " + QuoteArgument(OtherServerDB) + " -o " + QuoteArgument(OutPut_Log_File_Name) + " -i " + QuoteArgument(Input_File_Name));

            process.UseShellExecute = false;
            process.CreateNoWindow = true;
            process.WindowStyle = ProcessWindowStyle.Hidden;
            process.RedirectStandardOutput = true;
            var proc = new System.Diagnostics.Process() { StartInfo = process };

            // Start followed by WaitForExit holds the calling request thread for the whole script
            // run.
            proc.Start();
            proc.WaitForExit();   // the caller zips and deletes the script file after this
        }

        /// <summary>
        /// Wraps a value in double quotes and backslash-escapes inner quotes: ab"c becomes "ab\"c",
        /// and null becomes an empty quoted pair.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            return "\"" + (value ?? "").Replace("\"", "\\\"") + "\"";
        }


        /// <summary>
        /// Starts the backup console program named by the ConsoleApplicationPath setting, passing
        /// JOBID as its whole command line, and returns as soon as the program has started.
        /// </summary>
        public static void Execute_BackupJob_From_Console_App(string JOBID)
        {

            string ConsoleApplicationPath = WebConfigurationManager.AppSettings["ConsoleApplicationPath"];
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = ConsoleApplicationPath;
            startInfo.Arguments = JOBID;
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.RedirectStandardOutput = true;


            // Disposing the Process object only releases this process's handle to it. The console
            // program keeps running on its own, and its exit is never observed here.
            using (Process pProcess = new Process())
            {

                pProcess.StartInfo = startInfo;
                pProcess.Start();
            }

        }

        /// <summary>
        /// Runs DBCC CHECKDB WITH TABLERESULTS on one database and stamps every result row with
        /// JobID, LogID and the database name. It then stores the rows through
        /// AlertMethods.CopyDataTableToTable into DBCC_Result and writes a line to file_path.
        /// Errors after the name check are logged to file_path, not thrown.
        /// </summary>
        public static void DBCC_CheckDB(string ServerName, string DefDB, string UserID, string Password, string DBNAME_For_DBCC, string JobID, string file_path, string LogID)
        {
            // Strips one pair of surrounding brackets: "[Sales]" becomes "Sales". The last
            // character is dropped whether or not it is "]", so "[Sales" becomes "Sale". An empty
            // name throws here, before the try, because Substring(0, 1) needs at least one
            // character.
            if (DBNAME_For_DBCC.Substring(0, 1) == "[")
            {
                DBNAME_For_DBCC = DBNAME_For_DBCC.Substring(1, DBNAME_For_DBCC.Length - 2);
            }

            // Inside the batch, the name is re-quoted with doubled single quotes before EXEC, so a
            // name like Q1'Data stays one literal. Results go into a table variable whose 23
            // listed columns must match DBCC's TABLERESULTS output. The job, log and name columns
            // are filled by the update before the final select.
            string scriptCheckDB = "Declare @dbcc_results TABLE (jobid uniqueidentifier, DBName nvarchar(100),[Error][int],[Level][int],[State][int],[MessageText] nvarchar(max),[RepairLevel][int],[Status][int],[DbId][int],[DbFragId][int],[ObjectId][int],[IndexId][int],[PartitionID][int],[AllocUnitID][int],[RidDbId][int],[RidPruId][int],[File][int],[Page][int],[Slot][int],[RefDbId][int],[RefPruId][int],[RefFile][int],[RefPage][int],[RefSlot][int],[Allocation][int],[TimeStamp][datetime]  DEFAULT(getdate()),LogID uniqueidentifier ) " +
                      "   Declare @dbcc_cmd nvarchar(max) = N'dbcc checkdb(''' + replace(@DBName_For_DBCC, '''', '''''') + N''') with TABLERESULTS, ALL_ERRORMSGS' " +
                      "   INSERT INTO @dbcc_results(Error, [Level], [State], MessageText, RepairLevel, [Status], DbId, DbFragId, ObjectId, IndexId, PartitionId, AllocUnitId, RidDbId, RidPruId, [File], [Page], Slot, RefDbId, RefPruId, RefFile, RefPage, RefSlot, Allocation) " +
                      "   EXEC(@dbcc_cmd) " +
                      "   update @dbcc_results set LogID=@LogID, DBName = @DBName_For_DBCC, jobid =@JobID select [jobid]" +
                      "      ,[DBName]" +
                      "      ,[Error]" +
                      "      ,[Level]" +
                      "      ,[State]" +
                      "      ,[MessageText]" +
                      "      ,[RepairLevel]" +
                      "      ,[Status]" +
                      "      ,[DbId]" +
                      "      ,[DbFragId]" +
                      "      ,[ObjectId],[IndexId],[PartitionID],[AllocUnitID],[RidDbId],[RidPruId],[File],[Page],[Slot],[RefDbId]" +
                      "      ,[RefPruId],[RefFile],[RefPage],[RefSlot],[Allocation],[TimeStamp],[LogID] from @dbcc_results";

            // Connection to the monitored server. DefDB is only the database to log into, while
            // CHECKDB targets DBNAME_For_DBCC.
            string conString = string.Format(@"Data Source={0};Initial Catalog={1};User ID={2};Password={3};", ServerName.ToString(), DefDB.ToString(), UserID.ToString(), Password.ToString());
            try
            {
                // The adapter opens and closes the connection itself during Fill.
                SqlDataAdapter adapter = new SqlDataAdapter(scriptCheckDB, conString);
                adapter.SelectCommand.Parameters.AddWithValue("@DBName_For_DBCC", DBNAME_For_DBCC.ToString());
                adapter.SelectCommand.Parameters.AddWithValue("@LogID", LogID.ToString());
                adapter.SelectCommand.Parameters.AddWithValue("@JobID", JobID.ToString());
                DataSet dataSet = new DataSet();
                // 9990000 seconds is over 115 days, so a long CHECKDB is not cut off by the
                // client.
                adapter.SelectCommand.CommandTimeout = 9990000;
                adapter.Fill(dataSet);
                DataTable dt_dbcc = dataSet.Tables[0];

                AlertMethods.CopyDataTableToTable(dt_dbcc, "DBCC_Result", false);
                
                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " SQL server DBCC check db completed on database - " + DBNAME_For_DBCC, file_path);

                adapter.Dispose();
                dataSet.Dispose();
                dt_dbcc.Dispose();
            }
            catch (Exception err)
            {
                // The failure is logged and swallowed, so the void return gives the caller no sign
                // of whether CHECKDB ran.
                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " Error while performin dbcc checkdb , Error : " + err.Message.ToString(), file_path);
            }
        }


        /// <summary>
        /// Writes JobLog. Upd_BackupRestore_Description "0" inserts a new row keyed by LogFileID;
        /// "1" appends to the existing row with the same JobID and LogFileID; any other value
        /// writes nothing. On a database error it writes the message to LogFilePath + logFileName
        /// and rethrows.
        /// </summary>
        public static void InsertLog_In_CE_JobLog(string LogFileID, string JobID, string logFileName, string LogDescription, DateTime JobStartDateTime, DateTime JobEndDatetime, bool JobExecutionSuccessOrFail, string BackupFileName, string BackupFileLocation, string LogFilePath, string Upd_BackupRestore_Description = "0", string Additional_Msg = "")
        {
            string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            SqlConnection conn = new SqlConnection(connectionString);
            try
            {
                if (conn.State == ConnectionState.Closed)
                    conn.Open();

                if (Upd_BackupRestore_Description == "0")
                {
                    using (SqlCommand cmd = new SqlCommand("INSERT INTO [JobLog] ([LogFileID],[JobID],[LogFileName],[LogDescription],[JobExecutionStartDatetime],[JobExecutionEndDatetime],[JobExecutionSuccessOrFail],[Is_Deleted],[CreateDatetime],[BackupFileName],[BackupFileLocation],[LogFilePath])  VALUES(@LogFileID,@JobID,@LogFileName,@LogDescription,@JobExecutionStartDatetime,@JobExecutionEndDatetime,@JobExecutionSuccessOrFail,@Is_Deleted,@CreateDatetime,@BackupFileName,@BackupFileLocation,@LogFilePath)", conn))
                    {
                        cmd.Parameters.AddWithValue("@LogFileID", LogFileID);
                        cmd.Parameters.AddWithValue("@JobID", JobID);
                        cmd.Parameters.AddWithValue("@LogFileName", logFileName);
                        cmd.Parameters.AddWithValue("@LogDescription", LogDescription);
                        cmd.Parameters.AddWithValue("@JobExecutionStartDatetime", JobStartDateTime);
                        cmd.Parameters.AddWithValue("@JobExecutionEndDatetime", JobEndDatetime);
                        cmd.Parameters.AddWithValue("@JobExecutionSuccessOrFail", JobExecutionSuccessOrFail);
                        cmd.Parameters.AddWithValue("@Is_Deleted", 0);
                        // CreateDatetime comes from the web server's clock, while the JobMaster
                        // status updates in this class use the database's getdate().
                        cmd.Parameters.AddWithValue("@CreateDatetime", DateTime.Now);
                        cmd.Parameters.AddWithValue("@BackupFileName", BackupFileName);
                        cmd.Parameters.AddWithValue("@BackupFileLocation", BackupFileLocation);
                        cmd.Parameters.AddWithValue("@LogFilePath", LogFilePath);
                        cmd.CommandType = System.Data.CommandType.Text;
                        var data1 = cmd.ExecuteNonQuery();
                        cmd.Dispose();
                    }
                }

                if (Upd_BackupRestore_Description == "1")
                {
                    // Append format is char(10)+char(13), then "--> " and the new text. So
                    // "Started" plus "Done" becomes "Started", a line feed and carriage return,
                    // then "--> Done". Additional_Msg is appended the same way without the arrow,
                    // and the success flag is overwritten.
                    using (SqlCommand cmd = new SqlCommand("update JobLog set LogDescription = isnull(LogDescription,'')+char(10)+char(13)+@LogDescription ,JobExecutionSuccessOrFail=@JobExecutionSuccessOrFail, Additional_Msg=isnull(Additional_Msg,'') +char(10)+char(13)+ @Additional_Msg  where JobID = @JobID and LogFileID = @LogFileID", conn))
                    {
                        cmd.Parameters.AddWithValue("@LogFileID", LogFileID);
                        cmd.Parameters.AddWithValue("@JobID", JobID);
                        cmd.Parameters.AddWithValue("@LogDescription", "--> " + LogDescription);
                        cmd.Parameters.AddWithValue("@Additional_Msg", Additional_Msg);
                        cmd.Parameters.AddWithValue("@JobExecutionSuccessOrFail", JobExecutionSuccessOrFail);
                        cmd.CommandType = System.Data.CommandType.Text;
                        var data1 = cmd.ExecuteNonQuery();
                        cmd.Dispose();
                    }
                }


            }
            catch (Exception err)
            {
                LogWriter.LogWrite("Could not insert record into JobLog table :" + err.Message, LogFilePath + logFileName);
                throw err;
            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns T-SQL text without running it. The text optionally drops an existing test
        /// database, then restores BackupFileLocation + BackupFileName into it, moving each data
        /// (type D) and log (type L) file to TestServer_RestoreDirectoryPath. The location and
        /// directory are concatenated as given, so both must end with a path separator.
        /// </summary>
        public static string PrepareRestoreDB_Cmd(string TestServer_DBName, bool TestServer_DropDB_IfExists, string TestServer_RestoreDirectoryPath, string RestoreWithRecovery, string BackupFileName, string BackupFileLocation)
        {
            string Cmdtxt = "";
            // Bracketed, escaped form of the name, used where T-SQL expects an identifier.
            string dbIdentifier = SqlIdentifier(TestServer_DBName.ToString());
            if (TestServer_DropDB_IfExists == true)
            {
                // The existence test compares '[' + upper(name) + ']' with the upper-cased
                // argument, so it matches only when TestServer_DBName is passed in brackets.
                // "[sales]" finds a database named Sales; plain "sales" finds nothing, and the
                // drop is skipped. SINGLE_USER WITH ROLLBACK IMMEDIATE disconnects other sessions
                // so the drop can proceed.
                Cmdtxt = "use [master] if exists (select name from sys.databases where '['+upper(name)+']' =upper('" + SqlLiteral(TestServer_DBName.ToString()) + "') )  begin ALTER DATABASE " + dbIdentifier + " SET SINGLE_USER WITH ROLLBACK IMMEDIATE  Drop database " + dbIdentifier + " end ";
            }
            //Restore begin
            Cmdtxt = Cmdtxt + " DECLARE @Path VARCHAR(1000)= N'" + SqlLiteral(BackupFileLocation.ToString() + BackupFileName.ToString()) +
                    "', @RestoreDataPath NVARCHAR(max)= '" + SqlLiteral(TestServer_RestoreDirectoryPath.ToString()) + "'   ,@RestoreLogPath NVARCHAR(max)= '" + SqlLiteral(TestServer_RestoreDirectoryPath.ToString()) + "'  " +
                    " Declare @DBName Nvarchar(100) = N'" + SqlLiteral(TestServer_DBName.ToString()) + "'  " +
                    " Create Table #TABLERestoreCK (LogicalName VARCHAR(128) , [PhysicalName] VARCHAR(128) ,    [Type] VARCHAR ,  [FileGroupName] VARCHAR(128) , [Size] VARCHAR(128) ,  [MaxSize] VARCHAR(128) , [FileId] VARCHAR(128) ,  [CreateLSN] VARCHAR(128) ,    [DropLSN] VARCHAR(128) ,  [UniqueId] VARCHAR(128) , [ReadOnlyLSN] VARCHAR(128) ,[ReadWriteLSN] VARCHAR(128) ,[BackupSizeInBytes] VARCHAR(128) , [SourceBlockSize] VARCHAR(128) ,[FileGroupId] VARCHAR(128),[LogGroupGUID] VARCHAR(128), [DifferentialBaseLSN] VARCHAR(128),[DifferentialBaseGUID] VARCHAR(128) , [IsReadOnly] VARCHAR(128) , [IsPresent] VARCHAR(128) , [TDEThumbprint] VARCHAR(128) ) " +
                    " if (SELECT CAST(SERVERPROPERTY('ProductMajorVersion')  AS INT)) >=13 alter Table #TABLERestoreCK add SnapshotUrl VARCHAR(528)  " +
                    " DECLARE @LogicalNameData VARCHAR(128) ,    @LogicalNameLog VARCHAR(128) " +
                    "INSERT INTO #TABLERestoreCK EXEC( 'RESTORE FILELISTONLY    FROM DISK=''' + replace(@Path, '''', '''''') + '''   ')" +
                    " DECLARE @restoreScript NVARCHAR(max)='RESTORE DATABASE ' +'" + SqlLiteral(dbIdentifier) + "'+' FROM DISK =''' + replace(@Path, '''', '''''') + '''  WITH FILE = 1 '" +

                    " SELECT @restoreScript +=CHAR(10) + ' ,MOVE  ''' +  replace(LogicalName, '''', '''''') + ''' TO ''' +   replace(@RestoreDataPath  + LogicalName + RIGHT(PhysicalName,4), '''', '''''') + ''''    FROM #TABLERestoreCK      WHERE Type = 'D' " +
                    "SELECT @restoreScript += ' ,MOVE  ''' +  replace(LogicalName, '''', '''''') + ''' TO ''' + replace(@RestoreLogPath  + LogicalName, '''', '''''') + '.ldf''' FROM #TABLERestoreCK   WHERE Type = 'L'   " +
                    " SET @restoreScript += ' , NOUNLOAD " + SqlLiteral(RestoreWithRecovery.ToString()) + ", STATS = 10 '   exec (@restoreScript) ; " +
                    "Drop Table #TABLERestoreCK ; waitfor delay '00:00:01' ";
            // The batch reads the backup's file list with RESTORE FILELISTONLY into a temp table,
            // adding SnapshotUrl on major version 13 or later so the column count fits. It then
            // builds MOVE clauses. Data files get the restore directory + LogicalName + the last
            // four characters of the original physical name, e.g. .mdf; log files get LogicalName
            // + .ldf. RestoreWithRecovery lands right after NOUNLOAD and before ", STATS", so it
            // must be empty or begin with a comma, e.g. ", NORECOVERY".
            return Cmdtxt;
        }

        /// <summary>
        /// Doubles single quotes for use inside a T-SQL string literal: Q1'Data becomes Q1''Data.
        /// Null becomes empty.
        /// </summary>
        private static string SqlLiteral(string value)
        {
            return (value ?? "").Replace("'", "''");
        }

        /// <summary>
        /// Makes a bracketed identifier. One pair of surrounding brackets is removed first, then
        /// each inner ] is doubled. "[Sales]" and "Sales" both give [Sales]; "A]B" gives [A]]B].
        /// </summary>
        private static string SqlIdentifier(string name)
        {
            string bare = name ?? "";
            if (bare.Length >= 2 && bare.StartsWith("[") && bare.EndsWith("]"))
            {
                bare = bare.Substring(1, bare.Length - 2);
            }
            return "[" + bare.Replace("]", "]]") + "]";
        }


        /// <summary>
        /// Returns the stored query plan for the first long-running-query row that matches the plan
        /// handle, database, job and the three flag values. A matching row with no plan gives 'NA'.
        /// </summary>
        public static string Fetch_Exec_Plan_Data(string plan_handle, string _database_name, string jobid, string IMPLICIT_CONVERSIONS_Found, string INDEX_SCAN_Found, string Missing_INDEX_Found)
        {
            string x_SqlQueryLoggingQuery = "select top 1 isnull(Query_plan,'NA') Query_plan from Alert_LongRunningQuery_Monitoring_ExEv with(nolock) where plan_handle = @plan_handle   and _database_name = @database_name and JobID = @jobid " +
                "and IMPLICIT_CONVERSIONS_Found = @IMPLICIT_CONVERSIONS_Found and INDEX_SCAN_Found = @INDEX_SCAN_Found and Missing_INDEX_Found = @Missing_INDEX_Found";

            string ExecPlanOut = "";
            string connectionString_1 = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            using (SqlConnection conx = new SqlConnection(connectionString_1))
            {
                if (conx.State == ConnectionState.Closed)
                    conx.Open();

                SqlCommand cmCTest = new SqlCommand(x_SqlQueryLoggingQuery, conx);
                cmCTest.Parameters.AddWithValue("@plan_handle", plan_handle.ToString());
                cmCTest.Parameters.AddWithValue("@database_name", _database_name.ToString());
                cmCTest.Parameters.AddWithValue("@jobid", jobid.ToString());
                // Null flags are sent as empty strings, so they match only rows whose flag column
                // is empty.
                cmCTest.Parameters.AddWithValue("@IMPLICIT_CONVERSIONS_Found", IMPLICIT_CONVERSIONS_Found ?? "");
                cmCTest.Parameters.AddWithValue("@INDEX_SCAN_Found", INDEX_SCAN_Found ?? "");
                cmCTest.Parameters.AddWithValue("@Missing_INDEX_Found", Missing_INDEX_Found ?? "");
                cmCTest.CommandTimeout = 500;
                // When no row matches, ExecuteScalar returns null and ToString throws a
                // NullReferenceException, which reaches the caller.
                ExecPlanOut = cmCTest.ExecuteScalar().ToString();

                cmCTest.Dispose();
                conx.Close();
                conx.Dispose();
            }
            return ExecPlanOut;
        }

        /// <summary>
        /// Runs the given text against the app database and returns the first result set as a
        /// DataTable. The text is executed as written, with no parameters.
        /// </summary>
        public static DataTable GetData(string query)
        {
            using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.CommandText = query;
                    using (SqlDataAdapter ad = new SqlDataAdapter())
                    {
                        cmd.Connection = conn;
                        ad.SelectCommand = cmd;
                        // 9000-second timeout. Fill opens and closes the connection itself, and
                        // the returned table stays usable after the adapter and connection are
                        // disposed.
                        ad.SelectCommand.CommandTimeout = 9000;
                        using (DataSet ds = new DataSet())
                        {
                            var dt = new DataTable();
                            ad.Fill(dt);
                            return dt;

                        }
                    }
                }
        }

        /// <summary>
        /// Pulls new long-running-query events for a monitoring job (JobType 8) in six steps. It
        /// reads the job's AlertMe connection settings, finds the last event time already stored,
        /// and reads newer events from the job's .xel files on the monitored server into
        /// Expensive_Query_Xev_Temp. It then moves the finished-statement events into
        /// Alert_LongRunningQuery_Monitoring_ExEv, updates the last pull time and purges the temp
        /// rows. Any exception ends the method and returns its message in place of the success
        /// text, so callers check the string rather than catch.
        /// </summary>
        public static string get_On_demand_latest_executed_qry_from_ex_ev_file(string JobID)
        {
            string result_Msg = "Latest Executed Query successfully pulled up-to-date., please Click Show Report with desired date range.";

            //main BER
            try

            {
                //Get Info
                string ServerName = "";
                string Drive_Location = "", ServerOS = "", DefDB = "", UserID = "", Password = "";

                //Get Info
                string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    // The inner join to ScheduleDetailMaster means a job without a schedule row
                    // returns nothing. The fields then stay empty, the later connection to the
                    // monitored server fails, and that error text is returned.
                    string StrSQLCheckAlertSettings = "select top 1 A.Extended_Event_File_Drive_Location,A.[SQL_Hosted_OSType],A.[ServerAddress],A.[UserID],A.[Pwd],A.[DBName] from JobMaster j  with(nolock) inner join [AlertMe] A  with(nolock)  on J.JobID = A.JobID inner join [ScheduleDetailMaster] S  with(nolock) on S.JobID = J.JobID Where J.JobType = 8 and j.IsDeleted = 0 and J.JobID = @JobID ";
                    try
                    {
                        if (conn.State == ConnectionState.Closed)
                            conn.Open();

                        SqlCommand cmdCheckAlertSettings = new SqlCommand(StrSQLCheckAlertSettings, conn);
                        cmdCheckAlertSettings.Parameters.AddWithValue("@JobID", JobID);
                        cmdCheckAlertSettings.CommandType = System.Data.CommandType.Text;
                        SqlDataReader rdrObj_1 = cmdCheckAlertSettings.ExecuteReader();
                        if (rdrObj_1.Read())
                        {
                            //Directory Location
                            Drive_Location = rdrObj_1[0].ToString();
                            ServerOS = rdrObj_1[1].ToString();
                            ServerName = rdrObj_1[2].ToString();
                            UserID = rdrObj_1[3].ToString();
                            // The stored password is encrypted and is decrypted with the same
                            // CredentialKey as the other jobs use.
                            Password = CryptoEngine.Decrypt(rdrObj_1[4].ToString(), CryptoEngine.CredentialKey);
                            DefDB = rdrObj_1[5].ToString();

                            // The reader is closed only inside this branch. When no row is read,
                            // closing the connection in finally ends it.
                            rdrObj_1.Close();
                            rdrObj_1.Dispose();
                        }
                    }
                    catch (Exception exA)
                    {
                        if (conn.State == ConnectionState.Open)
                        {
                            conn.Close();
                            conn.Dispose();
                        }
                        result_Msg = exA.Message.ToString();
                        return result_Msg;
                    }
                    finally
                    {

                        if (conn.State == ConnectionState.Open)
                        {
                            conn.Close();
                            conn.Dispose();
                        }
                    }
                }
                //Get Info

                string FinaLocation = "";
                // Windows hosts store a drive letter: "E" becomes
                // E:\SQLPlanner_dir_Deadlock_detect\. Other hosts store the full folder, which
                // must end with its separator because the file pattern is appended directly.
                if (ServerOS == "WINDOWS")
                {
                    FinaLocation = Drive_Location.ToString() + @":\SQLPlanner_dir_Deadlock_detect\";
                }
                else
                {
                    FinaLocation = Drive_Location.ToString();
                }

                if (("YES" == "YES"))
                {
                    //View expansive query

                    //Datetime
                    string SQL_DateTime = "declare @JobID uniqueidentifier = @JobID_Value   declare @Last_time_when_data_fetched datetime2(0) if (select count(1) from [Alert_LongRunningQuery_Monitoring_ExEv] with(nolock) where [JobID] = @JobID) > 0  select @Last_time_when_data_fetched = dateadd(SECOND,1,max([QueryCompletedEndDatetime])) from [Alert_LongRunningQuery_Monitoring_ExEv] with(nolock) where [JobID] = @JobID else select @Last_time_when_data_fetched = getdate()-1 select @Last_time_when_data_fetched  ";

                    // Watermark: one second past the newest stored QueryCompletedEndDatetime for
                    // the job, or 24 hours before now when the job has no rows yet.
                    DateTime myDate = System.DateTime.Now;
                    string myDateString = "";

                    using (SqlConnection conn = new SqlConnection(connectionString))
                    {
                        using (SqlCommand sqlComm = new SqlCommand(SQL_DateTime, conn))
                        {
                            sqlComm.Parameters.AddWithValue("@JobID_Value", JobID);

                            conn.Open();
                            myDate = Convert.ToDateTime(sqlComm.ExecuteScalar());
                            // The watermark is written as text with milliseconds and embedded as a
                            // literal in the file query. It comes from the app database, not from
                            // the request.
                            myDateString = myDate.ToString("yyyy-MM-dd HH:mm:ss.fff");
                            conn.Close();
                            conn.Dispose();

                        }

                    }
                    //STRING FOR READING PROFILER TRACE
                    string SQLQuery = " declare @file_Location nvarchar(100) = @file_Path" +
                        "  select  @JobID as JobID,SYSDATETIMEOFFSET() AS [Current_System_DateTime_Offset],  DATEPART(TZoffset,SYSDATETIMEOFFSET()) AS [Timezone_Offset],  FORMAT(SYSDATETIMEOFFSET(), 'zzz') AS 'zzz',[object_name],event_data, " +
                        " DATEADD(SS, DATEDIFF(SS, GETUTCDATE(), CURRENT_TIMESTAMP), CONVERT(XML, event_Data).value('(event/@timestamp)[1]', 'datetime2')) AS [ServerDateTime]" +
                        " FROM sys.fn_xe_file_target_read_file(@file_Location, NULL, NULL, NULL) " +
                        " where DATEADD(SS, DATEDIFF(SS, GETUTCDATE(), CURRENT_TIMESTAMP), CONVERT(XML, event_Data).value('(event/@timestamp)[1]', 'datetime2')) > '" + myDateString + "'";

                    // Connection to the monitored server, which reads its own .xel files through
                    // sys.fn_xe_file_target_read_file.
                    string readTraceString = string.Format(@"Data Source={0};Initial Catalog={1};User ID={2};Password={3};", ServerName.ToString(), DefDB.ToString(), UserID.ToString(), Password.ToString());
                    SqlDataAdapter adapter = new SqlDataAdapter(SQLQuery, readTraceString);
                    // The file pattern uses the first 15 hex digits of the job GUID: JobID
                    // 0a1b2c3d-4e5f-6071-8293-a4b5c6d7e8f9 gives
                    // SQLPlanner_long_queries_0a1b2c3d4e5f607*.xel. A JobID shorter than 15
                    // characters once hyphens are removed throws here, and the message is
                    // returned.
                    adapter.SelectCommand.Parameters.AddWithValue("@file_Path", FinaLocation.ToString() + "SQLPlanner_long_queries_" + JobID.Replace("-", "").Substring(0, 15) + "*.xel");
                    adapter.SelectCommand.Parameters.AddWithValue("@JobID", JobID);
                    DataSet dataSet = new DataSet();
                    // 2600-second timeout for reading the event files.
                    adapter.SelectCommand.CommandTimeout = 2600;
                    adapter.Fill(dataSet);
                    DataTable workingData = dataSet.Tables[0];

                    // Only non-empty reads are copied. The file query has already converted each
                    // event's UTC timestamp to server local time by adding the server's current
                    // UTC offset in seconds.
                    if (workingData.Rows.Count > 0)
                    {
                        CopyDataTableToTable(workingData, "Expensive_Query_Xev_Temp", false);
                    }
                    dataSet.Dispose();
                    adapter.Dispose();
                    workingData.Dispose();


                    //JobStatus Monitoring
                    string sqlQuery_Monitoring = string.Format(" declare @JobID uniqueidentifier = @JobID_Value " +

                        " begin try begin tran declare @Last_time_when_data_fetched datetime2(0) " +
                        " if (select count(*) from [Alert_LongRunningQuery_Monitoring_ExEv] with(nolock) where[JobID] = @JobID) > 0  " +
                        " select @Last_time_when_data_fetched = max(QueryCompletedEndDatetime) from [Alert_LongRunningQuery_Monitoring_ExEv] with(nolock) where[JobID] = @JobID" +
                        " else select @Last_time_when_data_fetched = getdate() - 1  insert into[dbo].[Alert_LongRunningQuery_Monitoring_ExEv] (JobID, Qry_event_name, QueryCompletedEndDatetime, QueryCompletedStartDatetime, datetime2_GMT, CPU_Time_Sec, duration, physical_reads, logical_reads, writes,row_count, _object_name, _object_type, _statement, client_app_name, client_hostname, _database_name, plan_handle, session_id, transaction_id, session_nt_username,sql_text, username, tsql_stack1, tsql_stack2, Dismiss, AlertFound, CreateDateTime) " +
                        " select  @JobID, CONVERT(XML, event_Data).value(N'(event/@name)[1]', N'nvarchar(100)') Event_name,[ServerDateTime] as QueryCompletedEndDatetime, " +
                        " DATEADD(second,-(cast(CONVERT(XML, event_Data).value(N'(event/data[@name=\"duration\"]/value)[1]', 'bigint') as numeric(32,1)) /1000000),ServerDateTime) QueryCompletedStartDatetime ," +
                        " CONVERT(XML, event_Data).value('(event/@timestamp)[1]', 'datetimeoffset') datetime2_GMT,cast(CONVERT(XML, event_Data).value(N'(event/data[@name=\"cpu_time\"]/value)[1]', N'bigint') as numeric(32, 1)) / 1000000 cpu_time_Sec,cast(CONVERT(XML, event_Data).value(N'(event/data[@name=\"duration\"]/value)[1]', 'bigint') as numeric(32, 1)) / 1000000  duration," +
                        " CONVERT(XML, event_Data).value(N'(event/data[@name=\"physical_reads\"]/value)[1]', 'bigint') physical_reads," +
                        " CONVERT(XML, event_Data).value(N'(event/data[@name=\"logical_reads\"]/value)[1]', 'bigint') logical_reads," +
                        " CONVERT(XML, event_Data).value(N'(event/data[@name=\"writes\"]/value)[1]', 'bigint') writes," +
                        " CONVERT(XML, event_Data).value(N'(event/data[@name=\"row_count\"]/value)[1]', 'bigint') row_count," +
                        " CONVERT(XML, event_Data).value(N'(event/data[@name=\"object_name\"]/value)[1]', N'nvarchar(1000)') _object_name," +
                        " CONVERT(XML, event_Data).value(N'(event/data[@name=\"object_type\"]/value)[1]', N'nvarchar(1000)') _object_type," +
                        " CONVERT(XML, event_Data).value(N'(event/data[@name=\"statement\"]/value)[1]', N'nvarchar(max)') _statement," +
                        " CONVERT(XML, event_Data).value(N'(event/action[@name=\"client_app_name\"]/value)[1]', N'nvarchar(250)') client_app_name," +
                        " CONVERT(XML, event_Data).value(N'(event/action[@name=\"client_hostname\"]/value)[1]', N'nvarchar(250)') client_hostname," +
                        " CONVERT(XML, event_Data).value(N'(event/action[@name=\"database_name\"]/value)[1]', N'nvarchar(250)') _database_name," +
                        " CONVERT(XML, event_Data).value(N'(event/action[@name=\"plan_handle\"]/value)[1]', N'nvarchar(max)') plan_handle," +
                        " CONVERT(XML, event_Data).value(N'(event/action[@name=\"session_id\"]/value)[1]', N'nvarchar(50)') session_id," +
                        " CONVERT(XML, event_Data).value(N'(event/action[@name=\"transaction_id\"]/value)[1]', N'nvarchar(50)') transaction_id," +
                        " CONVERT(XML, event_Data).value(N'(event/action[@name=\"session_nt_username\"]/value)[1]', N'nvarchar(100)') session_nt_username," +
                        " CONVERT(XML, event_Data).value(N'(event/action[@name=\"sql_text\"]/value)[1]', N'nvarchar(max)') sql_text," +
                        " CONVERT(XML, event_Data).value(N'(event/action[@name=\"username\"]/value)[1]', N'nvarchar(max)') username," +
                        " CONVERT(XML, event_Data).value(N'(event/action[@name=\"tsql_stack\"]/value/frames/frame/@handle)[1]', N'nvarchar(250)') tsql_stack1," +
                        " CONVERT(XML, event_Data).value(N'(event/action[@name=\"tsql_stack\"]/value/frames/frame/@handle)[2]', N'nvarchar(250)') tsql_stack2," +
                        "  0, 0, getdate() " +
                        " from Expensive_Query_Xev_Temp where JobID = @JobID and ServerDateTime > @Last_time_when_data_fetched  and object_name in ('sql_statement_completed', 'sql_batch_completed', 'sp_statement_completed', 'rpc_completed')  " +
                        " commit end try  begin catch  if @@TRANCOUNT > 0 rollback declare @err nvarchar(1000) select @err = 'err : ' + ERROR_MESSAGE() Raiserror(@err, 16, 1) end catch ");

                    //main BER Start
                    using (SqlConnection conn = new SqlConnection(connectionString))
                    {
                        // One transaction on the app database. Rows in Expensive_Query_Xev_Temp
                        // that are newer than the job's latest stored end time, and whose
                        // object_name is one of the four *_completed events, are shredded from
                        // their XML and inserted. duration and cpu_time are in microseconds, so
                        // 2500000 becomes 2.5 seconds, and the start time is the end time minus
                        // that duration. Any error rolls back and is re-raised at severity 16,
                        // which surfaces as a SqlException whose message is returned.
                        using (SqlCommand sqlCTest = new SqlCommand(sqlQuery_Monitoring, conn))
                        {
                            sqlCTest.Parameters.AddWithValue("@JobID_Value", JobID);
                            conn.Open();
                            sqlCTest.CommandTimeout = 900;
                            sqlCTest.ExecuteNonQuery();
                            conn.Close();
                            conn.Dispose();
                            // Records the pull time only after the insert has committed; an insert
                            // failure skips it.
                            get_set_App_AlertJob_LastPullDateTime(JobID, "MONITOR_LONGQUERIES", "UPD");
                        }
                    }
                    //main BER End

                }

                //Purge Temp data
                try
                {
                    // Calls usp_purge_all_temp_data for this job with TableName 'EXP_QRY'. It runs
                    // after the move, once the temp rows have been copied into the monitoring
                    // table.
                    string StrSQLPurge = "exec usp_purge_all_temp_data @jobid = @jobid,@TableName='EXP_QRY'";
                    using (SqlConnection conn2 = new SqlConnection(connectionString))
                    {
                        using (SqlCommand cmd = new SqlCommand(StrSQLPurge, conn2))
                        {
                            cmd.Parameters.AddWithValue("@jobid", JobID);
                            conn2.Open();
                            cmd.ExecuteNonQuery();
                            conn2.Close();
                            conn2.Dispose();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A purge failure returns its message even though the events were already
                    // stored.
                    result_Msg = ex.Message.ToString();
                    return result_Msg;
                }

            }

            catch (Exception ex)
            {
                result_Msg = ex.Message.ToString();
                return result_Msg;
            }

            //JobStatus Monitoring End

            return result_Msg;
        }

        //Bulk insert copy
        public static void CopyDataTableToTable(DataTable dataTable, string tableName, bool deleteTable)
        {
            // Sends a whole DataTable, inside a transaction, to a per-table stored procedure named
            // usp_Insert_Mon_DT_ plus tableName. The table goes as a table-valued parameter
            // together with the bracketed column list. Failures are written to
            // Data_Write_Error_Log.txt in LogFilePath and swallowed, so callers get no signal. The
            // caller's table is disposed after a successful call.
            StringBuilder sb_col_list = new StringBuilder();
            StringBuilder sb_col_list_parem = new StringBuilder();
            string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                if (conn.State == ConnectionState.Closed)
                    conn.Open();
                // Without a commit, the transaction is rolled back when the connection closes, so
                // a failed call leaves no partial rows from this call.
                SqlTransaction transaction = conn.BeginTransaction();
                try
                {
                    //NEW APPROACH Performing data saving
                    StringBuilder SQLQuery = new StringBuilder();
                    SQLQuery.Append("insert into [" + tableName + "] (");

                    // Columns JobID and event_data give "[JobID], [event_data]".
                    foreach (DataColumn col in dataTable.Columns)
                    {
                        sb_col_list.Append("[" + col.ColumnName + "]");
                        sb_col_list_parem.Append("@" + col.ColumnName.ToLower());

                        // A separator is added after each column except one whose name equals the
                        // last column's name.
                        if (col.ColumnName != dataTable.Columns[dataTable.Columns.Count - 1].ColumnName)
                        {
                            sb_col_list.Append(", ");
                            sb_col_list_parem.Append(", ");
                        }
                    }

                    // For tableName Expensive_Query_Xev_Temp the procedure is
                    // usp_Insert_Mon_DT_Expensive_Query_Xev_Temp. AddWithValue with a DataTable
                    // sends a structured parameter, so the table's columns must fit the
                    // procedure's table type.
                    SqlCommand command = new SqlCommand("usp_Insert_Mon_DT_" + tableName, conn, transaction)
                    {
                        CommandType = CommandType.StoredProcedure,
                        CommandTimeout = 1500
                    };
                    command.Parameters.AddWithValue("@table_data_set", dataTable);
                    command.Parameters.AddWithValue("@col_list", sb_col_list.ToString());

                    command.ExecuteNonQuery();

                    dataTable.Dispose();
                    command.Dispose();

                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    string Data_Write_Error_Log_file = ConfigurationManager.AppSettings["LogFilePath"] + "Data_Write_Error_Log.txt";
                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " " + ex.Message.ToString() + ", table - " + tableName.ToString() + " , col - " + sb_col_list.ToString() + "", Data_Write_Error_Log_file);
                }
                finally
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                    conn.Dispose();

                }
            }
        }


        /// <summary>
        /// Calls the stored procedure of the same name with the job, category and action (the
        /// event-pull code passes "UPD"). Returns its scalar as text, or an empty string when it
        /// returns no value.
        /// </summary>
        private static string get_set_App_AlertJob_LastPullDateTime(string jobid, string CategoryName, string Action_Get_Upd)
        {
            string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            string result_Date_Time = "";
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                if (conn.State == ConnectionState.Closed)
                    conn.Open();

                using (SqlCommand UploadCmd = new SqlCommand("get_set_App_AlertJob_LastPullDateTime", conn))
                {
                    UploadCmd.CommandType = CommandType.StoredProcedure;
                    UploadCmd.Parameters.Add("@JobID", SqlDbType.NVarChar).Value = jobid;
                    UploadCmd.Parameters.Add("@CategoryName", SqlDbType.NVarChar).Value = CategoryName;
                    UploadCmd.Parameters.Add("@Action_Get_Upd", SqlDbType.NVarChar).Value = Action_Get_Upd;

                    object x = UploadCmd.ExecuteScalar();
                    if (x != null)
                    {
                        result_Date_Time = x.ToString();
                    }

                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                        conn.Dispose();
                    }

                }
            }
            return result_Date_Time;
        }

        /// <summary>
        /// Returns the number of JobMaster rows, deleted ones included since there is no filter, or
        /// 0 if the query fails.
        /// </summary>
        public static int licence_JobLimit_Demo_Professional()
        {
            int TotalJobCount = 0;
            string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                SqlCommand cmd = new SqlCommand("select count(*) TotalJobCount from JobMaster with(nolock)", conn);
                try
                {
                    if (conn.State == ConnectionState.Closed)
                        conn.Open();

                    cmd.CommandType = System.Data.CommandType.Text;
                    SqlDataReader rdrObj = cmd.ExecuteReader();
                    if (rdrObj.Read())
                    {
                        TotalJobCount = Convert.ToInt32(rdrObj[0]);
                    }

                    conn.Close();
                    conn.Dispose();

                }
                catch (Exception ex) { }
            }

            return TotalJobCount;
        }


        /// <summary>
        /// Writes one encrypted licence-type row to ApplicationConfiguration. Keys, Val and
        /// ParameterDetails are each encrypted with cspl26 before being placed in the SQL text, and
        /// failures are ignored.
        /// </summary>
        public static void licence_Professional_Setting_Generation()
        {
            string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            using (SqlConnection conn = new SqlConnection(connectionString))
            {

                string StrSQLIns1 = "insert into  [ApplicationConfiguration] (Keys,Val,ParameterDetails) values('" + CryptoEngine.Encrypt("LIC_ID", cspl26) + "','" + CryptoEngine.Encrypt("LIC_GUID", cspl26) + "','" + CryptoEngine.Encrypt("PROFESSIONAL_PURCHASED", cspl26) + "')";
                string StrSQLIns2 = "insert into  [ApplicationConfiguration] (Keys,Val,ParameterDetails) values('" + CryptoEngine.Encrypt("LIC_QTY", cspl27) + "','" + CryptoEngine.Encrypt("0-SERVER", cspl27) + "','" + CryptoEngine.Encrypt("PROFESSIONAL_PURCHASED", cspl27) + "')";
                string StrSQLIns3 = "insert into  [ApplicationConfiguration] (Keys,Val,ParameterDetails) values('" + CryptoEngine.Encrypt("30-OCCURANCE_COUNT", cspl28) + "','" + CryptoEngine.Encrypt("30-DAYS_LATER_WARNING", cspl28) + "','" + CryptoEngine.Encrypt("LIC_USAGE_MORE_THAN_PUCHASE_QTY", cspl28) + "')";
                string StrSQLIns4 = "insert into  [ApplicationConfiguration] (Keys,Val,ParameterDetails) values('" + CryptoEngine.Encrypt("WARNING_MSG_TO_USER", cspl29) + "','" + CryptoEngine.Encrypt("GET_MSG_FROM_CLOUD", cspl29) + "','" + CryptoEngine.Encrypt("PROFESSIONAL_PURCHASED", cspl29) + "')";
                string StrSQLIns5 = "insert into  [ApplicationConfiguration] (Keys,Val,ParameterDetails) values('" + CryptoEngine.Encrypt("DATE", cspl30) + "','" + CryptoEngine.Encrypt("TRIAL_PROFESSIONAL", cspl30) + "','" + CryptoEngine.Encrypt("SQLPLANNER_INSTALL_DATE", cspl30) + "')";
                string StrSQLIns6 = "insert into  [ApplicationConfiguration] (Keys,Val,ParameterDetails) values('" + CryptoEngine.Encrypt("DATE", cspl30) + "','" + CryptoEngine.Encrypt("TRIAL_PROFESSIONAL", cspl30) + "','" + CryptoEngine.Encrypt("SQLPLANNER_EXPIRY_DATE", cspl30) + "')";
                string StrSQLIns7 = "insert into  [ApplicationConfiguration] (Keys,Val,ParameterDetails) values('" + CryptoEngine.Encrypt("LIC_TYPE", cspl26) + "','" + CryptoEngine.Encrypt("MONITOR_MONTHLY_PLAN", cspl26) + "','" + CryptoEngine.Encrypt("NO_OTP", cspl26) + "')";
                string StrSQLIns8 = "insert into  [ApplicationConfiguration] (Keys,Val,ParameterDetails) values('" + CryptoEngine.Encrypt("LIC_FOR_FEATURE", cspl26) + "','" + CryptoEngine.Encrypt("MONITOR_BACKUP_BOTH", cspl26) + "','" + CryptoEngine.Encrypt("NA", cspl26) + "')";
                string StrSQLIns9 = "insert into  [ApplicationConfiguration] (Keys,Val,ParameterDetails) values('" + CryptoEngine.Encrypt("MNTR_LIC_TYPE_SUBSCRIPTION_PERPETUAL", cspl26) + "','" + CryptoEngine.Encrypt("SUBSCRIPTION", cspl26) + "','" + CryptoEngine.Encrypt("PERPETUAL", cspl26) + "')";

                SqlCommand cmd = new SqlCommand(StrSQLIns9, conn);
                try
                {
                    if (conn.State == ConnectionState.Closed)
                        conn.Open();

                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.ExecuteNonQuery();

                }
                catch (Exception ex) { }

                conn.Close();
                conn.Dispose();

            }

        }

        /// <summary>
        /// Checks a licence ID and GUID against the remote Lic_Keys table. Returns "VALID KEY",
        /// "INVALID KEY", "INVALID KEY or &lt;error text&gt;", or an empty string when no row
        /// matches. A valid key with an ID from 500001 to 1000000 is also written into the local
        /// ApplicationConfiguration rows. When its quantity is above zero, the quantity, install
        /// date, cloud log, expiry date and user message are updated in turn.
        /// </summary>
        public static string licence_Professional_Validate_Register(string LIC_ID, string LIC_GUID, string Email_To_Update)
        {
            string result_Validated = "";
            string result_user_req_Msg = "0";
            string settingConnectionString = String.Format(
                   @"Data Source={0};Initial Catalog={1};User ID={2};Password={3};",
                   LicenceServerAddress, "db_SQLPlanner_Lic", "<licence-db-user>", "<licence-db-password>");

            using (SqlConnection conn = new SqlConnection(settingConnectionString))
            {
                // Lic_EndDate is built as yyyyMMdd with zero padding, so month 3 and day 7 become
                // "03" and "07". That text is later stored as the expiry value.
                string SQLText_lic = "SELECT top 1 [LIC_ID],LIC_GUID,[Trial_OR_Professional] ,[Allocated_date],Isnull(LIC_QTY,0),Email,cast(DATEPART(YYYY,Lic_EndDate) as varchar(4)) + case when DATEPART(M,Lic_EndDate) between 1 and 9 then '0' + cast(DATEPART(M,Lic_EndDate) as varchar(1)) else cast(DATEPART(M,Lic_EndDate) as varchar(2)) end + case when DATEPART(DD,Lic_EndDate) between 1 and 9 then '0' + cast(DATEPART(DD,Lic_EndDate) as varchar(1)) else cast(DATEPART(DD,Lic_EndDate) as varchar(2)) end " +
                    " Lic_EndDate  FROM [Lic_Keys] with(nolock) " +
                    " where LIC_GUID = @LIC_GUID and LIC_ID = @LIC_ID";
                string Lic_EndDateOut = "";

                SqlCommand cmd_lic = new SqlCommand(SQLText_lic, conn);
                cmd_lic.Parameters.AddWithValue("@LIC_GUID", LIC_GUID.ToString());
                cmd_lic.Parameters.AddWithValue("@LIC_ID", LIC_ID.ToString());
                try
                {
                    if (conn.State == ConnectionState.Closed)
                        conn.Open();

                    cmd_lic.CommandType = System.Data.CommandType.Text;
                    SqlDataReader rdrObj_1 = cmd_lic.ExecuteReader();
                    if (rdrObj_1.Read())
                    {
                        // Repeats the match in C#. The ID is compared as an integer, and the
                        // stored GUID, upper-cased, must equal LIC_GUID exactly as passed, so a
                        // lower-case argument fails here. A non-numeric LIC_ID throws and ends in
                        // the catch.
                        if (Convert.ToInt32(rdrObj_1[0]) == Convert.ToInt32(LIC_ID) && rdrObj_1[1].ToString().ToUpper() == LIC_GUID)
                        {
                            result_Validated = "VALID KEY";
                            result_user_req_Msg = rdrObj_1[4].ToString();
                            Lic_EndDateOut = rdrObj_1[6].ToString();
                        }
                        else
                        {
                            result_Validated = "INVALID KEY";
                            // Argument positions: the machine description from GetIPAddress fills
                            // the hostname parameter, and the status text fills the IP parameter.
                            upload_lic_update_in_cloud_database(LIC_ID, LIC_GUID, GetIPAddress().ToString(), ("INVALID KEY"), Email_To_Update);
                        }

                        //Save Key
                        if (result_Validated == "VALID KEY")
                        {
                            // Local activation happens only for IDs 500001 to 1000000. Other valid
                            // IDs return "VALID KEY" with nothing stored locally.
                            if (Convert.ToInt32(rdrObj_1[0]) > 500000 && Convert.ToInt32(rdrObj_1[0]) < 1000001)
                            {
                                // Writes the key first. Any result other than its success text
                                // turns the outcome into "INVALID KEY".
                                string result_upd1 = licence_Professional_Key_Update_In_SQLPlanner_DB(LIC_ID, LIC_GUID);

                                if (result_upd1 == "LIC_GUID UPDATE SUCCESS")
                                {
                                    // LIC_QTY from the server, e.g. "5"; non-numeric text throws
                                    // into the catch. The calls that follow must run in this
                                    // order: quantity, install date with type ENTERPRISE, cloud
                                    // log, expiry date, then clearing the user message.
                                    if (Convert.ToInt32(result_user_req_Msg) > 0)
                                    {
                                        licence_Professional_Key_QTY_Update_In_SQLPlanner_DB(result_user_req_Msg);
                                        licence_Professional_Key_Install_Date_Update_In_SQLPlanner_DB("ENTERPRISE");
                                        upload_lic_update_in_cloud_database(LIC_ID, LIC_GUID, GetIPAddress().ToString(), "", Email_To_Update);
                                        licence_Professional_Key_Expiry_Date_Update_In_SQLPlanner_DB(Lic_EndDateOut);
                                        licence_Professional_Update_UsrMsg_To_BLANK_In_SQLPlanner_DB();
                                    }
                                }
                                else
                                {
                                    result_Validated = "INVALID KEY";
                                }
                            }
                        }
                    }

                    rdrObj_1.Close();
                    rdrObj_1.Dispose();
                    cmd_lic.Dispose();
                }
                catch (Exception Exa)
                {
                    // Any failure, including an unreachable licence server, is reported in the
                    // result and sent to the licence log; that upload swallows its own errors.
                    result_Validated = "INVALID KEY" + " or " + Exa.Message.ToString();
                    upload_lic_update_in_cloud_database(LIC_ID, LIC_GUID, GetIPAddress().ToString(), result_Validated, Email_To_Update);
                }

                conn.Close();
                conn.Dispose();

            }
            return result_Validated;
        }


        /// <summary>
        /// Stores the licence ID and GUID in the ApplicationConfiguration row marked by the fixed
        /// ParameterDetails value. Val gets the encrypted ID and Keys the encrypted GUID, the
        /// pairing licence_Professional_Key_Retrieve_DB reads back. Returns "LIC_GUID UPDATE
        /// SUCCESS", "LICENCE_SETTING_CORRUPTED" when the row is missing, or "failed -
        /// &lt;message&gt;".
        /// </summary>
        public static string licence_Professional_Key_Update_In_SQLPlanner_DB(string LIC_ID, string LIC_GUID)
        {

            string result_Validated = "";
            string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                string StrSQLIns9 = "if not exists (select 1 from [ApplicationConfiguration] with(nolock) where ParameterDetails = 'KyOccajYwbovqmoHpn8OnTAkxMp/eJoB' ) begin " +
                    "	Select 'LICENCE_SETTING_CORRUPTED' as LIC_GUID end " +
                    " else begin update [ApplicationConfiguration] " +
                    " set [val] = '" + CryptoEngine.Encrypt(LIC_ID.ToString(), cspl26) + "', [Keys] = '" + CryptoEngine.Encrypt(LIC_GUID.ToString(), cspl26) + "' where ParameterDetails = 'KyOccajYwbovqmoHpn8OnTAkxMp/eJoB' Select 'LIC_GUID UPDATE SUCCESS' as LIC_GUID end";



                SqlCommand cmd = new SqlCommand(StrSQLIns9, conn);
                try
                {
                    if (conn.State == ConnectionState.Closed)
                        conn.Open();

                    cmd.CommandType = System.Data.CommandType.Text;
                    SqlDataReader rdrObj_1 = cmd.ExecuteReader();
                    if (rdrObj_1.Read())
                    {
                        result_Validated = rdrObj_1[0].ToString();


                    }

                }
                catch (Exception ex)
                {
                    result_Validated = "failed - " + ex.Message.ToString();
                }

                conn.Close();
                conn.Dispose();

            }

            return result_Validated;
        }
        /// <summary>
        /// Same pattern for the quantity row: "5" is stored as Val "5" and Keys "5-SERVER", both
        /// encrypted with cspl27. The retrieve step reads these into LIC_QTY and LIC_QTY_SRVR. The
        /// return values match the key update.
        /// </summary>
        public static string licence_Professional_Key_QTY_Update_In_SQLPlanner_DB(string LIC_QTY)
        {

            string result_Validated = "";
            string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                string StrSQLIns9 = "if not exists (select 1 from [ApplicationConfiguration] with(nolock) where ParameterDetails = 'VdStqhb4E/dcfqwey6fxWFWQy1iKdAk2') begin " +
                    "	Select 'LICENCE_SETTING_CORRUPTED' as LIC_GUID end " +
                    " else begin update [ApplicationConfiguration] " +
                    " set[val] = '" + CryptoEngine.Encrypt(LIC_QTY.ToString(), cspl27) + "', [Keys] = '" + CryptoEngine.Encrypt(LIC_QTY.ToString() + "-SERVER", cspl27) + "' where ParameterDetails = 'VdStqhb4E/dcfqwey6fxWFWQy1iKdAk2' Select 'LIC_GUID UPDATE SUCCESS' as LIC_GUID end";



                SqlCommand cmd = new SqlCommand(StrSQLIns9, conn);
                try
                {
                    if (conn.State == ConnectionState.Closed)
                        conn.Open();

                    cmd.CommandType = System.Data.CommandType.Text;
                    SqlDataReader rdrObj_1 = cmd.ExecuteReader();
                    if (rdrObj_1.Read())
                    {
                        result_Validated = rdrObj_1[0].ToString();
                    }

                }
                catch (Exception ex)
                {
                    result_Validated = "failed - " + ex.Message.ToString();
                }

                conn.Close();
                conn.Dispose();

            }

            return result_Validated;
        }

        /// <summary>
        /// Stamps the install-date row with today's date and a type. The argument maps to "TRIAL"
        /// or "ENTERPRISE", and any other text to "UNKNOWN", before encryption. Errors are ignored,
        /// and a missing row leaves nothing changed.
        /// </summary>
        public static void licence_Professional_Key_Install_Date_Update_In_SQLPlanner_DB(string TRIAL_PROFESSIONAL)
        {
            string result_Validated = "";
            if (TRIAL_PROFESSIONAL == "TRIAL")
            {
                TRIAL_PROFESSIONAL = CryptoEngine.Encrypt("TRIAL", cspl30);
            }
            else
            {
                if (TRIAL_PROFESSIONAL == "ENTERPRISE")
                {
                    TRIAL_PROFESSIONAL = CryptoEngine.Encrypt("ENTERPRISE", cspl30);
                }
                else
                {
                    TRIAL_PROFESSIONAL = CryptoEngine.Encrypt("UNKNOWN", cspl30);
                }
            }
            // yyyyMMdd from the web server's clock, not the database server's.
            string InstallDateServerTime = CryptoEngine.Encrypt(DateTime.Today.ToString("yyyyMMdd"), cspl30);

            string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                string StrSQLIns9 = "if not exists (select 1 from [ApplicationConfiguration] with(nolock) where ParameterDetails = 'OvTDuPMUsUGwfxBadPVZXjndTi1aDNYe') begin " +
                    "	Select 'INSTALL_DATE_SETTING_CORRUPTED' as LIC_GUID end " +
                    " else begin update [ApplicationConfiguration] " +
                    " set [val] = '" + InstallDateServerTime.ToString() + "', [Keys] = '" + TRIAL_PROFESSIONAL.ToString() + "' where ParameterDetails = 'OvTDuPMUsUGwfxBadPVZXjndTi1aDNYe'   Select 'LIC_GUID UPDATE SUCCESS' as LIC_GUID end";

                using (SqlCommand cmd = new SqlCommand(StrSQLIns9, conn))
                {
                    try
                    {
                        if (conn.State == ConnectionState.Closed)
                            conn.Open();

                        cmd.CommandType = System.Data.CommandType.Text;
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex) { result_Validated = "failed - " + ex.Message.ToString(); }
                }

                conn.Close();
                conn.Dispose();

            }
        }

        /// <summary>
        /// Replaces the encrypted value of the expiry-date row with expirydate; in the validation
        /// flow that is the yyyyMMdd text from the licence server. The Keys column is left
        /// unchanged, and errors are ignored.
        /// </summary>
        public static void licence_Professional_Key_Expiry_Date_Update_In_SQLPlanner_DB(string expirydate)
        {
            string result_Validated = "";

            //Update expiry date

            string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                string StrSQLIns9 = "if not exists (select 1 from [ApplicationConfiguration] with(nolock) where ParameterDetails = 'OvTDuPMUsUEaoyaxHfGre7QJFMlTxiXb') begin " +
                    "	Select 'INSTALL_DATE_SETTING_CORRUPTED' as LIC_GUID end " +
                    " else begin update [ApplicationConfiguration] " +
                    " set [val] = '" + CryptoEngine.Encrypt(expirydate.ToString(), cspl30) + "' where ParameterDetails = 'OvTDuPMUsUEaoyaxHfGre7QJFMlTxiXb'   Select 'LIC_GUID UPDATE SUCCESS' as LIC_GUID end";

                SqlCommand cmd = new SqlCommand(StrSQLIns9, conn);
                try
                {
                    if (conn.State == ConnectionState.Closed)
                        conn.Open();

                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.ExecuteNonQuery();

                }
                catch (Exception ex) { result_Validated = "failed - " + ex.Message.ToString(); }

                conn.Close();
                conn.Dispose();
            }
        }

        /// <summary>
        /// Blanks val in the row whose ParameterDetails is the plain text LICENCE_INFO_TO_USER.
        /// Errors are ignored.
        /// </summary>
        public static void licence_Professional_Update_UsrMsg_To_BLANK_In_SQLPlanner_DB()
        {
            string result_Validated = "";
            string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                string StrSQLIns9 = "update [ApplicationConfiguration] set val = '' where [ParameterDetails] = 'LICENCE_INFO_TO_USER'";

                SqlCommand cmd = new SqlCommand(StrSQLIns9, conn);
                try
                {
                    if (conn.State == ConnectionState.Closed)
                        conn.Open();

                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.ExecuteNonQuery();

                }
                catch (Exception ex) { result_Validated = "failed - " + ex.Message.ToString(); }

                conn.Close();
                conn.Dispose();
            }
        }



        /// <summary>
        /// Despite its name, returns two lines, the DNS host name and the current Windows identity,
        /// and no IP address. On error, the message is appended to whatever was already gathered.
        /// </summary>
        public static string GetIPAddress()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("");
            try
            {
                string strHostName = string.Empty;
                strHostName = System.Net.Dns.GetHostName();
                sb.Append("Machine Host Name: " + strHostName);
                sb.AppendLine();

                string WINNAME = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                sb.Append("User Name: " + WINNAME);
                sb.AppendLine();
            }
            catch (Exception exA)
            {
                sb.Append(" err : " + exA.Message.ToString());
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns one concatenated string of the distinct company email and the job and alert
        /// recipients, or "failed - &lt;message&gt;" on error.
        /// </summary>
        public static string Get_All_Unique_EmailID_Used_In_SQLPlanner()
        {
            string resultEmailIDChecked = "";

            // UNION drops duplicates, then @email += concatenates in whatever order the server
            // produces. Recipient values get a trailing comma but the company email does not, so
            // company "A" and recipient "B" yield "AB," or "B,A". An empty recipient contributes a
            // lone comma.
            string SQLText2 = "declare @email nvarchar(max) = '' select @email += result from (SELECT distinct isnull( [EmailID], '') result FROM [Company_Info] union SELECT  distinct isnull([JobExecutionStatusEmailRecepient],'') +','  result FROM [JobMaster] with(nolock)  union select distinct isnull([JobExecutionStatusEmailRecepient],'') +','  result FROM [AlertMe] with(nolock) ) as a select @email ";

            string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                SqlCommand cmd = new SqlCommand(SQLText2, conn);
                try
                {
                    if (conn.State == ConnectionState.Closed)
                        conn.Open();

                    cmd.CommandType = System.Data.CommandType.Text;
                    SqlDataReader rdrObj_1 = cmd.ExecuteReader();
                    if (rdrObj_1.Read())
                    {
                        resultEmailIDChecked = rdrObj_1[0].ToString();
                    }

                }
                catch (Exception ex) { resultEmailIDChecked = "failed - " + ex.Message.ToString(); }

                conn.Close();
                conn.Dispose();
            }
            return resultEmailIDChecked.ToString();
        }

        /// <summary>
        /// Logs a licence attempt on the remote server through usp_Lic_updated_Log, adding this
        /// machine's host name and the MAC address of its first active interface. Returns the
        /// procedure's scalar as text.
        /// </summary>
        public static string upload_lic_update_in_cloud_database(string LIC_ID, string LIC_GUID, string hostname, string IP, string email_to_update)
        {
            string MachineName = GetMachineName();
            string Machine_Mac_name = GetMachineMacName();
            string result_Validated = "";
            string settingConnectionString = String.Format(
                       @"Data Source={0};Initial Catalog={1};User ID={2};Password={3};",
                       LicenceServerAddress, "db_SQLPlanner_Lic", "<licence-db-user>", "<licence-db-password>");

            using (SqlConnection conn = new SqlConnection(settingConnectionString))
            {
                string SQLText_lic = "exec usp_Lic_updated_Log  @LIC_GUID = @LIC_GUID, @LICID = @LICID ,@hostname = @hostname ,@IP =  @IP , @email_entered = @email_entered, @MachineName = @MachineName, @Machine_Mac_name = @Machine_Mac_name";

                SqlCommand cmd_lic = new SqlCommand(SQLText_lic, conn);
                // These ToString calls run before the try, so a null LIC_GUID, LIC_ID, hostname or
                // email throws to the caller. IP, machine name and MAC are null-coalesced instead.
                cmd_lic.Parameters.AddWithValue("@LIC_GUID", LIC_GUID.ToString());
                cmd_lic.Parameters.AddWithValue("@LICID", LIC_ID.ToString());
                cmd_lic.Parameters.AddWithValue("@hostname", hostname.ToString());
                cmd_lic.Parameters.AddWithValue("@IP", IP ?? "");
                cmd_lic.Parameters.AddWithValue("@email_entered", email_to_update.ToString());
                cmd_lic.Parameters.AddWithValue("@MachineName", MachineName ?? "");
                cmd_lic.Parameters.AddWithValue("@Machine_Mac_name", Machine_Mac_name ?? "");
                try
                {
                    if (conn.State == ConnectionState.Closed)
                        conn.Open();

                    cmd_lic.CommandType = System.Data.CommandType.Text;
                    // A failure, including a procedure that returns no value, is swallowed and
                    // leaves the result empty.
                    result_Validated = cmd_lic.ExecuteScalar().ToString();
                }
                catch (Exception Exa) { }

                conn.Close();
                conn.Dispose();
            }
            return result_Validated;
        }

        /// <summary>
        /// Marks an OTP as used for a licence through usp_Lic_OTP_Used_Marking and returns its
        /// scalar text. Errors give an empty string, while a null argument throws before the try.
        /// </summary>
        public static string upload_lic_OTP_Successfully_upd_in_cloud_database(string LIC_ID, string LIC_GUID, string OTP)
        {
            string MachineName = GetMachineName();
            string Machine_Mac_name = GetMachineMacName();
            string result_Validated = "";
            string settingConnectionString = String.Format(
                       @"Data Source={0};Initial Catalog={1};User ID={2};Password={3};",
                       LicenceServerAddress, "db_SQLPlanner_Lic", "<licence-db-user>", "<licence-db-password>");

            using (SqlConnection conn = new SqlConnection(settingConnectionString))
            {
                string SQLText_lic = "exec usp_Lic_OTP_Used_Marking  @LIC_GUID = @LIC_GUID, @LICID = @LICID , @OTP = @OTP";

                SqlCommand cmd_lic = new SqlCommand(SQLText_lic, conn);
                cmd_lic.Parameters.AddWithValue("@LIC_GUID", LIC_GUID.ToString());
                cmd_lic.Parameters.AddWithValue("@LICID", LIC_ID.ToString());
                cmd_lic.Parameters.AddWithValue("@OTP", OTP.ToString());
                try
                {
                    if (conn.State == ConnectionState.Closed)
                        conn.Open();

                    cmd_lic.CommandType = System.Data.CommandType.Text;
                    result_Validated = cmd_lic.ExecuteScalar().ToString();
                }
                catch (Exception Exa) { }

                conn.Close();
                conn.Dispose();
            }
            return result_Validated;
        }

        /// <summary>
        /// Counts successful OTP validations for the licence on the remote server and returns the
        /// count as text, e.g. "0" when none exist, or an empty string on any error.
        /// </summary>
        public static string check_if_lic_already_applied_in_client_machine(string LIC_ID, string LIC_GUID)
        {
            string result_Validated = "";
            string settingConnectionString = String.Format(
                       @"Data Source={0};Initial Catalog={1};User ID={2};Password={3};",
                       LicenceServerAddress, "db_SQLPlanner_Lic", "<licence-db-user>", "<licence-db-password>");

            using (SqlConnection conn = new SqlConnection(settingConnectionString))
            {
                string SQLText_lic = "SELECT count(isnull(OTP_Validated_Successfully,1)) FROM [Lic_Acquiring_OTP_Validation] with(nolock)  where OTP_Validated_Successfully = 1 and lic_guid = @LIC_GUID and LIC_ID = @LIC_ID";

                SqlCommand cmd_lic = new SqlCommand(SQLText_lic, conn);
                cmd_lic.Parameters.AddWithValue("@LIC_GUID", LIC_GUID.ToString());
                cmd_lic.Parameters.AddWithValue("@LIC_ID", LIC_ID.ToString());
                try
                {
                    if (conn.State == ConnectionState.Closed)
                        conn.Open();

                    cmd_lic.CommandType = System.Data.CommandType.Text;
                    result_Validated = cmd_lic.ExecuteScalar().ToString();
                }
                catch (Exception Exa) { }

                conn.Close();
                conn.Dispose();
            }
            return result_Validated;
        }

        /// <summary>
        /// Returns the DNS host name, or " err : " plus the message on failure.
        /// </summary>
        public static string GetMachineName()
        {
            string result_Validated = string.Empty;
            try
            {
                result_Validated = System.Net.Dns.GetHostName();
                string WINNAME = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
            }
            catch (Exception exA)
            {
                result_Validated = " err : " + exA.Message.ToString();
            }
            return result_Validated;
        }

        /// <summary>
        /// Returns the physical address of the first interface whose status is Up, as the hex text
        /// PhysicalAddress.ToString gives. FirstOrDefault yields null when no interface is up, and
        /// the callers turn that into an empty string.
        /// </summary>
        public static string GetMachineMacName()
        {
            string result_Validated = string.Empty;
            try
            {
                result_Validated = NetworkInterface
                .GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
                .Select(nic => nic.GetPhysicalAddress().ToString())
                .FirstOrDefault();
            }
            catch (Exception exA)
            {
                result_Validated = " err : " + exA.Message.ToString();
            }
            return result_Validated;
        }

        /// <summary>
        /// Builds an eight-character code with no repeated character. The pool is "1234567890" +
        /// A-Z + "1234567890", 46 entries, so each digit sits in the pool twice and is drawn twice
        /// as often as a letter. The loop redraws whenever the character is already in the code.
        /// </summary>
        public static string GenerateOTP()
        {
            string alphabets = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            string numbers = "1234567890";

            string characters = numbers;
            characters += alphabets + numbers;
            int length = 8;
            string otp = string.Empty;
            for (int i = 0; i < length; i++)
            {
                string character = string.Empty;
                do
                {
                    int index = GetSecureRandomIndex(characters.Length);
                    character = characters.ToCharArray()[index].ToString();
                } while (otp.IndexOf(character) != -1);
                otp += character;
            }

            return otp.ToString();
        }

        /// <summary>
        /// Picks an index from 0 to maxExclusive - 1: four cryptographic random bytes are read as
        /// an unsigned integer, modulo maxExclusive. A value of 100 with maxExclusive 46 gives 8,
        /// which in the OTP pool is '9'. maxExclusive must be positive, or the modulo throws.
        /// </summary>
        private static int GetSecureRandomIndex(int maxExclusive)
        {
            byte[] buffer = new byte[4];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(buffer);
            }
            return (int)(BitConverter.ToUInt32(buffer, 0) % (uint)maxExclusive);
        }

        /// <summary>
        /// Fetches the email stored for a licence on the remote server. An empty string means no
        /// match.
        /// </summary>
        public static string Get_licence_Professional_Email(string LIC_ID, string LIC_GUID)
        {
            string resultFetchedEmail = "";

            //Connect to server and validate key
            string settingConnectionString = String.Format(
                                    @"Data Source={0};Initial Catalog={1};User ID={2};Password={3};",
                                    LicenceServerAddress, "db_SQLPlanner_Lic", "<licence-db-user>", "<licence-db-password>");

            using (SqlConnection conn = new SqlConnection(settingConnectionString))
            {
                string SQLText_lic = "SELECT top 1 Email,LIC_QTY  FROM [Lic_Keys] with(nolock) where LIC_GUID = @LIC_GUID and LIC_ID = @LIC_ID";

                SqlCommand cmd_lic = new SqlCommand(SQLText_lic, conn);
                cmd_lic.Parameters.AddWithValue("@LIC_GUID", LIC_GUID.ToString());
                cmd_lic.Parameters.AddWithValue("@LIC_ID", LIC_ID.ToString());
                try
                {
                    if (conn.State == ConnectionState.Closed)
                        conn.Open();

                    cmd_lic.CommandType = System.Data.CommandType.Text;
                    SqlDataReader rdrObj_1 = cmd_lic.ExecuteReader();
                    if (rdrObj_1.Read())
                    {
                        resultFetchedEmail = rdrObj_1[0].ToString();
                    }

                }
                catch (Exception ex) { resultFetchedEmail = "NO_INTERNET"; }

                conn.Close();
                conn.Dispose();
            }
            return resultFetchedEmail;
        }

        /// <summary>
        /// Asks the remote usp_Lic_Validated_Via_OTP procedure to validate an OTP for the licence
        /// and returns the first column of its first row. No row, or any error, gives an empty
        /// string.
        /// </summary>
        public static string Get_licence_Professional_OTP(string LIC_ID, string LIC_GUID, string OTP, string Machine_UserDetails)
        {
            string resultFetchedOTP = "";

            //Connect to server and validate key
            string settingConnectionString = String.Format(
                                    @"Data Source={0};Initial Catalog={1};User ID={2};Password={3};",
                                    LicenceServerAddress, "db_SQLPlanner_Lic", "<licence-db-user>", "<licence-db-password>");

            using (SqlConnection conn = new SqlConnection(settingConnectionString))
            {
                string SQLText_lic = "exec usp_Lic_Validated_Via_OTP @LIC_GUID = @LIC_GUID,   @LICID = @LICID , @OTP = @OTP ,  @Machine_UserDetails = @Machine_UserDetails";

                SqlCommand cmd_lic = new SqlCommand(SQLText_lic, conn);
                cmd_lic.Parameters.AddWithValue("@LIC_GUID", LIC_GUID.ToString());
                cmd_lic.Parameters.AddWithValue("@LICID", LIC_ID.ToString());
                cmd_lic.Parameters.AddWithValue("@OTP", OTP.ToString());
                cmd_lic.Parameters.AddWithValue("@Machine_UserDetails", Machine_UserDetails ?? "");
                try
                {
                    if (conn.State == ConnectionState.Closed)
                        conn.Open();

                    cmd_lic.CommandType = System.Data.CommandType.Text;
                    SqlDataReader rdrObj_1 = cmd_lic.ExecuteReader();
                    if (rdrObj_1.Read())
                    {
                        resultFetchedOTP = rdrObj_1[0].ToString();
                    }

                }
                catch (Exception ex) { }

                conn.Close();
                conn.Dispose();
            }
            return resultFetchedOTP;
        }


        /// <summary>
        /// Loads the licence state into Globals by running six queries on one connection. They
        /// cover ID and GUID, quantity plus the database server's date, user message, install date
        /// and type, the count of distinct servers in use, and the subscription type. Each query
        /// has its own catch, so a failing step leaves that step's remaining fields unchanged and
        /// does not stop the next step.
        /// </summary>
        public static void licence_Professional_Key_Retrieve_DB()
        {
            string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                // Each marker query returns either the stored Keys and val, or a single column
                // LICENCE_SETTING_CORRUPTED when the row is missing. In that case, reading column
                // 1 below throws and the step ends in its catch.
                string StrSQLSelGUID_1 = "if not exists (select 1 from [ApplicationConfiguration] with(nolock) where ParameterDetails = 'KyOccajYwbovqmoHpn8OnTAkxMp/eJoB' ) begin \tSelect 'LICENCE_SETTING_CORRUPTED' as LIC_GUID end  else begin SELECT top 1 Keys,val FROM ApplicationConfiguration where ParameterDetails = 'KyOccajYwbovqmoHpn8OnTAkxMp/eJoB' end ";
                string StrSQLSelGUID_2 = "if not exists (select 1 from [ApplicationConfiguration] with(nolock) where ParameterDetails = 'VdStqhb4E/dcfqwey6fxWFWQy1iKdAk2') begin \tSelect 'LICENCE_SETTING_CORRUPTED' as LIC_GUID end  else begin SELECT top 1 Keys,val,cast(DATEPART(YYYY,getdate()) as varchar(4)) + case when DATEPART(M, getdate()) between 1 and 9 then '0' + cast(DATEPART(M, getdate()) as varchar(1)) else cast(DATEPART(M, getdate()) as varchar(2)) end " +
                    " + case when DATEPART(DD, getdate()) between 1 and 9 then '0' + cast(DATEPART(DD, getdate()) as varchar(1)) else cast(DATEPART(DD, getdate()) as varchar(2)) end" +
                    " todayServerDate FROM ApplicationConfiguration where ParameterDetails = 'VdStqhb4E/dcfqwey6fxWFWQy1iKdAk2' end ";
                string StrSQLSelGUID_4 = "if not exists (select 1 from [ApplicationConfiguration] with(nolock) where ParameterDetails = 'wfVPy70nxgWEljFp/qErsd9gl+G3muVx') begin \tSelect 'LICENCE_SETTING_CORRUPTED' as LIC_GUID end  else begin SELECT top 1 Keys,val FROM ApplicationConfiguration where ParameterDetails = 'wfVPy70nxgWEljFp/qErsd9gl+G3muVx' end ";
                string StrSQLSelGUID_5 = "if not exists (select 1 from [ApplicationConfiguration] with(nolock) where ParameterDetails = 'OvTDuPMUsUGwfxBadPVZXjndTi1aDNYe') begin \tSelect 'LICENCE_SETTING_CORRUPTED' as LIC_GUID end  else begin SELECT top 1 Keys,val FROM ApplicationConfiguration where ParameterDetails = 'OvTDuPMUsUGwfxBadPVZXjndTi1aDNYe' end ";
                // Counts distinct host parts across backup and alert server addresses. SUBSTRING
                // from 0, with length equal to the backslash position, keeps the text before the
                // backslash, so SRV1\INST and SRV1\TEST count once as SRV1. An address with no
                // backslash yields an empty string, so all such servers together count as one.
                string SQLText2 = "SELECT count(DISTINCT SUBSTRING(serveraddress,0,(CHARINDEX('\\',ServerAddress)))) Total_Unique_Server FROM (SELECT DISTINCT ServerAddress from BackupJobConfiguration WITH(NOLOCK) UNION SELECT DISTINCT ServerAddress from AlertMe WITH(NOLOCK) ) result";

                // Subscription-type row located by a fixed Keys value; its val is decrypted with
                // cspl26.
                string SQLText3 = "Select [val] from ApplicationConfiguration where [Keys] = 'DQoarcRGrXpV1UpQq8yft2hC6S42zKMAahwwf9myR0lLNXgiMPPjOw=='";

                SqlCommand cmd = new SqlCommand(StrSQLSelGUID_1, conn);
                try
                {
                    if (conn.State == ConnectionState.Closed)
                        conn.Open();

                    cmd.CommandType = System.Data.CommandType.Text;
                    using (SqlDataReader rdrObj_1 = cmd.ExecuteReader())
                    {
                        if (rdrObj_1.Read())
                        {
                            // Keys holds the GUID and val the ID, matching how
                            // licence_Professional_Key_Update_In_SQLPlanner_DB writes them.
                            Globals.LIC_GUID = CryptoEngine.Decrypt(rdrObj_1[0].ToString(), cspl26);
                            Globals.LIC_ID = CryptoEngine.Decrypt(rdrObj_1[1].ToString(), cspl26);
                        }
                    }

                }
                catch (Exception ex) { string result_Validated = "failed - " + ex.Message.ToString(); }

                cmd = new SqlCommand(StrSQLSelGUID_2, conn);
                try
                {
                    if (conn.State == ConnectionState.Closed)
                        conn.Open();

                    cmd.CommandType = System.Data.CommandType.Text;
                    using (SqlDataReader rdrObj_1 = cmd.ExecuteReader())
                    {
                        if (rdrObj_1.Read())
                        {
                            // The decrypted quantity must be integer text, or Convert throws and
                            // the step stops. Column 2 is the database server's date as yyyyMMdd.
                            Globals.LIC_QTY = Convert.ToInt32(CryptoEngine.Decrypt(rdrObj_1[1].ToString(), cspl27));
                            Globals.LIC_QTY_SRVR = CryptoEngine.Decrypt(rdrObj_1[0].ToString(), cspl27);
                            Globals.SRVR_TODAY_DATE = rdrObj_1[2].ToString();
                        }
                    }

                }
                catch (Exception ex) { string result_Validated = "failed - " + ex.Message.ToString(); }

                cmd = new SqlCommand(StrSQLSelGUID_4, conn);
                try
                {
                    if (conn.State == ConnectionState.Closed)
                        conn.Open();

                    cmd.CommandType = System.Data.CommandType.Text;
                    using (SqlDataReader rdrObj_1 = cmd.ExecuteReader())
                    {
                        if (rdrObj_1.Read())
                        {
                            Globals.MSG_TO_USER = CryptoEngine.Decrypt(rdrObj_1[1].ToString(), cspl29);

                        }
                    }

                }
                catch (Exception ex) { string result_Validated = "failed - " + ex.Message.ToString(); }

                cmd = new SqlCommand(StrSQLSelGUID_5, conn);
                try
                {
                    if (conn.State == ConnectionState.Closed)
                        conn.Open();

                    cmd.CommandType = System.Data.CommandType.Text;
                    using (SqlDataReader rdrObj_1 = cmd.ExecuteReader())
                    {
                        if (rdrObj_1.Read())
                        {
                            Globals.InstallDate = CryptoEngine.Decrypt(rdrObj_1[1].ToString(), cspl30);
                            Globals.TRAIL_OR_PROF = CryptoEngine.Decrypt(rdrObj_1[0].ToString(), cspl30);
                        }
                    }

                }
                catch (Exception ex) { string result_Validated = "failed - " + ex.Message.ToString(); }


                //OverAlls Server Count
                cmd = new SqlCommand(SQLText2, conn);
                try
                {
                    if (conn.State == ConnectionState.Closed)
                        conn.Open();

                    cmd.CommandType = System.Data.CommandType.Text;
                    using (SqlDataReader rdrObj_1 = cmd.ExecuteReader())
                    {
                        if (rdrObj_1.Read())
                        {
                            // Converted from text; a failure leaves the previous count in Globals.
                            Globals.SQLPLanner_Usage_Total_Unique_Server_Found = Convert.ToInt32(rdrObj_1[0].ToString());
                        }
                    }

                }
                catch (Exception ex) { string result_Validated = "failed - " + ex.Message.ToString(); }



                cmd = new SqlCommand(SQLText3, conn);
                try
                {
                    if (conn.State == ConnectionState.Closed)
                        conn.Open();

                    cmd.CommandType = System.Data.CommandType.Text;
                    using (SqlDataReader rdrObj_1 = cmd.ExecuteReader())
                    {
                        if (rdrObj_1.Read())
                        {
                            Globals.LIC_Type_Subscription_Server = CryptoEngine.Decrypt(rdrObj_1[0].ToString(), cspl26);
                        }
                    }

                }
                catch (Exception ex) { string result_Validated = "failed - " + ex.Message.ToString(); }

                conn.Close();
                conn.Dispose();

            }

        }



        /// <summary>
        /// Process-wide licence state filled by licence_Professional_Key_Retrieve_DB. Static fields
        /// are shared by every request in the application domain, so the values are whatever the
        /// last retrieve wrote.
        /// </summary>
        public static class Globals
        {
            public static System.DateTime expiry_date;

            public static string LIC_ID = "";
            public static string LIC_GUID = "";
            public static int LIC_QTY = 0;
            public static string LIC_QTY_SRVR = "";
            public static string InstallDate = "";
            public static string TRAIL_OR_PROF = "";
            public static string MSG_TO_USER = "";
            public static int SQLPLanner_Usage_Total_Unique_Server_Found = 0;
            public static string app_version = "";
            public static string SRVR_TODAY_DATE = "";
            public static string LIC_Type_Subscription_Server = "";
        }
        /// <summary>
        /// Runs a parameterised text query on a thread-pool thread and returns all result sets in a
        /// DataSet. The connection is opened and closed inside the task, the timeout is 900
        /// seconds, and exceptions surface when the task is awaited.
        /// </summary>
        public static Task<DataSet> GetDataSetAsync(string sConnectionString, string sSQL, params SqlParameter[] parameters)
        {
            return Task.Run(() =>
            {
                using (SqlConnection connection = new SqlConnection(sConnectionString))
                using (SqlDataAdapter dataAdapter = new SqlDataAdapter(sSQL, connection))
                {
                    if (connection.State == ConnectionState.Closed)
                        connection.Open();
                    dataAdapter.SelectCommand.CommandType = CommandType.Text;
                    dataAdapter.SelectCommand.CommandTimeout = 900;
                    if (parameters != null)
                        dataAdapter.SelectCommand.Parameters.AddRange(parameters);


                    // Fill dataset and close connection.
                    DataSet dataSet = new DataSet();
                    dataAdapter.Fill(dataSet);
                    if (connection.State == ConnectionState.Open)
                        connection.Close();

                    // Return results.
                    return dataSet;
                }
            });
        }

    }
}
