/*
 * Runs one stored database-scripting job from start to finish. It reads the job's settings from
 * the master database named by the "SQLPlanner_Compact_DB" connection string, and uses SMO and one
 * T-SQL query to write separate .sql files for the chosen tables, views, stored procedures,
 * functions and users/permissions. It can then replay some of those files on a second server
 * through sqlcmd. Each file is zipped, the zip paths are recorded, old zips are pruned, and the
 * job's status row is updated, with an optional email at the end. The order matters: the scripts
 * are generated, replayed, zipped, logged and then pruned, because zipping deletes the .sql files
 * and logging checks that the zips exist.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Timers;
using System.IO;
using System.Data.SqlClient;
using System.Configuration;
using System.Net.Mail;
using System.Data;
using System.Diagnostics;
using Microsoft.SqlServer.Management.Smo;
using Npgsql;
using MySql.Data.MySqlClient;
using System.Web.UI;
using System.Web;
using Microsoft.Reporting.WebForms;
using System.IO.Compression;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Sdk.Sfc;

namespace MySQLBackupWebApp
{
    // define the class that execute the Scripter job
    public class DB_Scripting
    {
        /// <summary>
        /// Drives a whole job run for JobID. The JobName argument is used only to name the daily
        /// log file, because it is replaced by the database value once the job row is read. Reading
        /// the settings happens outside the try block, so a failure there reaches the caller
        /// without a status update or an email. Everything after the settings are read sits inside
        /// try/catch/finally, so the JobMaster status is set to 'Idle' or to the error text, and
        /// the email rule in finally runs either way.
        /// </summary>
        public static void ExecuteSpecificDBScripterJob(string JobID, int jobType, string JobName = "")
        {
            string ServerAddresss = "";
            string UID = "";
            string pwd = "";
            string DBToConnect = "";
            string DBSelectedForScript = "";
            string SelectedTablesArray = "";

            bool chkSchemaOnly = false;
            bool chkDataOnly = false;
            bool chkincludeifnotexists = false;
            bool chkWithDependency = false;
            bool chkIndexes = false;
            bool chkDrops = false;
            string ScriptFileName = "";
            DateTime startTime = DateTime.Now;
            // One GUID per run, passed to every log entry written below, so all entries of a
            // single execution can be grouped.
            string logUID = Guid.NewGuid().ToString();



            // The configured folder is joined to the file name by plain concatenation, so
            // LogFilePath must already end with a path separator; otherwise the folder name and
            // the "Log-Script-" prefix run together.
            string path = System.Configuration.ConfigurationManager.AppSettings["LogFilePath"];
            // One log file per job per day: every run of the same job on the same calendar day
            // shares this name.
            string fileName = "Log-Script-" + JobName.ToString() + "-" + System.DateTime.Today.ToString("yyyy-MM-dd") + ".txt";
            string FileLog = path + fileName;

            // The remaining flags select which object categories get their own script file; each
            // one maps to one of the file names built inside the try block.
            bool chkView = false;
            bool chkFunctions = false;
            bool chkSP = false;
            bool chkUserPermsn = false;

            // Settings for replaying the generated scripts on a second server; the stored password
            // is still encrypted here and is decrypted inside ExecuteScriptOnOtherServer.
            Boolean ExecuteOnOtherServer = false;
            string OtherServerName = "";
            string OtherServerUserID = "";
            string OtherServerPwd = "";
            string OtherServerDB = "";

            //variables for sending mail
            int EmailOnField = 9;  //0-failure, 1-success, 2-both          
            string toEmail = "";
            string Status = "";
            // The default subject is the success text; the catch block replaces it with the error
            // message, so the mail body in finally reflects the outcome.
            string subj = "The Backup Job Executed Successfully";
            //variables for sending mail

            string sqlconnstringmasterdb = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            // First use of the master connection: it only loads the job definition, and it is
            // closed before any scripting starts.
            using (var con = new SqlConnection(sqlconnstringmasterdb))
            {
                // Joins the job to its scripting settings, skips jobs flagged IsDeleted, and takes
                // only the newest DB_Scripter row by CreateDateTime. If no row matches, every
                // setting keeps its default above, so no flag is set, no file is produced and
                // EmailOnField stays 9.
                SqlCommand query = new SqlCommand(@"select top 1 J.JobID , J.[JobName] ,S.[ServerAddress],S.[UserID],S.[Password],S.[DefaultDBToConnect],S.[DBSelectedForScript],S.[SelectedTablesArray],S.[S_OptionTableSchema],S.[S_OptionTableData],S.[S_OptionIncludeIfNotExists],S.[S_OptionWithDependency],S.[S_OptionIndexes],S.[S_OptionDrops],S.[ScriptFileName],S.[ScriptFileLocation],S.[Is_File_Single_Multi],S.[SendEmailOn],S.JobExecutionStatusEmailRecepient,S.ScriptView,S.ScriptFunctions, S.ScriptSP ,S.ScriptUserPermisn,S.ExecuteOnOtherServer,S.OtherServerName,S.OtherServerUserID,S.OtherServerPwd,S.OtherServerDB
  from [JobMaster] J  with(nolock) 
  inner join [DB_Scripter] S  with(nolock) 
  on J.[JobID] = S.[JobID]
  Where J.[IsDeleted] = 0 and S.[JobID]= @JobID order by S.[CreateDateTime] desc ", con);
                // JobID is sent as a parameter rather than being spliced into the SQL text; a null
                // JobID would throw here because of the ToString call.
                query.Parameters.AddWithValue("@JobID", JobID.ToString());
                if (con.State == System.Data.ConnectionState.Closed)
                    con.Open();
                query.CommandType = System.Data.CommandType.Text;
                SqlDataReader reader = query.ExecuteReader();
                if (reader.HasRows)
                {
                    // Because the query uses TOP 1, this loop body runs at most once; the ordinal
                    // indexes below must follow the column order of the SELECT list exactly.
                    while (reader.Read())
                    {
                        JobName = reader[1].ToString();
                        ServerAddresss = reader[2].ToString();
                        UID = reader[3].ToString();
                        pwd = reader[4].ToString();
                        DBToConnect = reader[5].ToString();
                        DBSelectedForScript = reader[6].ToString();
                        SelectedTablesArray = reader[7].ToString();
                        // Convert.ToBoolean on a database NULL throws, so these bit columns must
                        // be non-null for the job to load at all.
                        chkSchemaOnly = Convert.ToBoolean(reader[8]);
                        chkDataOnly = Convert.ToBoolean(reader[9]);
                        chkincludeifnotexists = Convert.ToBoolean(reader[10]);
                        chkWithDependency = Convert.ToBoolean(reader[11]);
                        chkIndexes = Convert.ToBoolean(reader[12]);
                        chkDrops = Convert.ToBoolean(reader[13]);
                        ScriptFileName = reader[14].ToString();
                        string ScriptFileLocation = reader[15].ToString();
                        string Is_File_Single_Multi = reader[16].ToString();
                        // A SendEmailOn value outside the Int16 range, or NULL, throws during
                        // loading; the meaning of the values is checked only in the finally block.
                        EmailOnField = Convert.ToInt16(reader[17]);
                        toEmail = reader[18].ToString();



                        // These four go through ToString first, so they depend on the text form of
                        // the value ("True"/"False") rather than on the raw boolean the other
                        // flags use.
                        chkView = Convert.ToBoolean(reader[19].ToString());
                        chkFunctions = Convert.ToBoolean(reader[20].ToString());
                        chkSP = Convert.ToBoolean(reader[21].ToString());
                        chkUserPermsn = Convert.ToBoolean(reader[22].ToString());

                        // Only the flag is converted; the name, user, encrypted password and
                        // database are taken as text and passed on unchanged.
                        ExecuteOnOtherServer = Convert.ToBoolean(reader[23]);
                        OtherServerName = reader[24].ToString();
                        OtherServerUserID = reader[25].ToString();
                        OtherServerPwd = reader[26].ToString();
                        OtherServerDB = reader[27].ToString();
                    }
                    reader.Close();
                    reader.Dispose();
                }

                if (con.State == System.Data.ConnectionState.Open) { con.Close(); con.Dispose(); }
            }

            //end of reading from DB regarding the script job`s properties
            try
            {
                // One time stamp is shared by all five file names, so the files of one run can be
                // matched up. The "FFF" specifier drops trailing zeros of the milliseconds:
                // 14:05:09.120 gives "14-05-0912", and 14:05:09.000 gives just "14-05-09".
                string CurTmStr = DateTime.Now.ToString("HH-mm-ssFFF");
                // The stored ScriptFileName works as a path prefix, so the files land wherever it
                // points (a relative value resolves against the working directory). For example,
                // prefix "D:\Out\Sales" gives "D:\Out\Sales_View_<today
                // yyyy-MM-dd>_T-14-05-0912.sql".
                string s_ScriptFileName = ScriptFileName + "_View_" + System.DateTime.Today.ToString("yyyy-MM-dd") + "_T-" + CurTmStr + ".sql";
                string f_ScriptFileName = ScriptFileName + "_Functions_" + System.DateTime.Today.ToString("yyyy-MM-dd") + "_T-" + CurTmStr + ".sql";
                string sp_ScriptFileName = ScriptFileName + "_StoredProcedure_" + System.DateTime.Today.ToString("yyyy-MM-dd") + "_T-" + CurTmStr + ".sql";
                string up_ScriptFileName = ScriptFileName + "_UsersPermissions_" + System.DateTime.Today.ToString("yyyy-MM-dd") + "_T-" + CurTmStr + ".sql";
                string t_ScriptFileName = ScriptFileName + "_Table_" + System.DateTime.Today.ToString("yyyy-MM-dd") + "_T-" + CurTmStr + ".sql";

                // Selected tables are stored as one string separated by "~#~":
                // "Orders~#~Customers" becomes ["Orders","Customers"]. An empty stored value
                // yields a single empty entry, and that entry only matches a table whose name is
                // exactly empty.
                string[] tablesForScripting = SelectedTablesArray.Split(new[] { "~#~" }, StringSplitOptions.None);

                ScriptFileName = string.Format(ScriptFileName + "-" + System.DateTime.Today.ToString("yyyy-MM-dd") + "_T-" + System.DateTime.Now.ToString("HH-mm-ss") + ".sql");
                    // create file for each tables and views,...
                    TableScripting(t_ScriptFileName, tablesForScripting, DBSelectedForScript, ServerAddresss, UID, pwd, chkSchemaOnly, chkDataOnly, chkincludeifnotexists, chkWithDependency, chkIndexes, chkDrops, chkView, chkSP, chkFunctions, chkUserPermsn, s_ScriptFileName, f_ScriptFileName, sp_ScriptFileName, up_ScriptFileName);

                // A single end time is captured after scripting and reused for every success log
                // entry below, so the replay steps are not timed separately.
                DateTime endTime = DateTime.Now;
                // The log entry is written only after TableScripting returns; any exception thrown
                // while scripting skips it and goes to the catch block.
                LogWriter.InsertLog_In_CE_JobLog(logUID, JobID, fileName, "Execute Now - writing Table Script log - Executed Successfully", startTime, endTime, true, "", "", FileLog, "0", "");

                // Replay order is tables, then views, then functions, then procedures. The
                // users/permissions file is never replayed here, and a category is replayed only
                // if its flag caused the file to be generated.
                if (ExecuteOnOtherServer == true)
                {
                    // A non-short-circuit OR on two bools; the table file exists only when schema
                    // or data scripting was requested, which is the same condition TableScripting
                    // uses.
                    if (chkSchemaOnly | chkDataOnly)
                    {
                        // The .sql file is handed over before zipping, since CreateZipFile deletes
                        // the original; moving the zip calls above this block would leave sqlcmd
                        // with no input file.
                        ExecuteScriptOnOtherServer(t_ScriptFileName, OtherServerName, OtherServerUserID, OtherServerPwd, OtherServerDB);
                        LogWriter.InsertLog_In_CE_JobLog(logUID, JobID, fileName, "Execute Now -(Schema / Data) script on other server Executed ", startTime, endTime, true, "", "", FileLog, "0", "");
                    }

                    // The replay step is logged as executed once sqlcmd exits; its results end up
                    // only in the log file that ExecuteScriptOnOtherServer passes to sqlcmd.
                    if (chkView == true)
                    {
                        ExecuteScriptOnOtherServer(s_ScriptFileName, OtherServerName, OtherServerUserID, OtherServerPwd, OtherServerDB);
                        LogWriter.InsertLog_In_CE_JobLog(logUID, JobID, fileName, "Execute Now -(Views alter or create) script on other server Executed ", startTime, endTime, true, "", "", FileLog, "0", "");
                    }

                    if (chkFunctions == true)
                    {
                        ExecuteScriptOnOtherServer(f_ScriptFileName, OtherServerName, OtherServerUserID, OtherServerPwd, OtherServerDB);
                        LogWriter.InsertLog_In_CE_JobLog(logUID, JobID, fileName, "Execute Now -(function alter or create) script on other server Executed ", startTime, endTime, true, "", "", FileLog, "0", "");
                    }

                    if (chkSP == true)
                    {
                        ExecuteScriptOnOtherServer(sp_ScriptFileName, OtherServerName, OtherServerUserID, OtherServerPwd, OtherServerDB);
                        LogWriter.InsertLog_In_CE_JobLog(logUID, JobID, fileName, "Execute Now -(SP alter or create) script on other server Executed ", startTime, endTime, true, "", "", FileLog, "0", "");
                    }
                    
                }

                // Each call is a no-op when that file was never created, so unchecked categories
                // leave no zip behind.
                CreateZipFile(t_ScriptFileName);
                CreateZipFile(f_ScriptFileName);
                CreateZipFile(sp_ScriptFileName);
                CreateZipFile(up_ScriptFileName);
                CreateZipFile(s_ScriptFileName);

                // Swaps the last four characters (".sql") for ".zip", giving the same name that
                // Path.ChangeExtension produced in CreateZipFile. For example,
                // "..._Table_..._T-14-05-0912.sql" becomes "..._Table_..._T-14-05-0912.zip".
                t_ScriptFileName = t_ScriptFileName.Substring(0, t_ScriptFileName.Length - 4) + ".zip";
                f_ScriptFileName = f_ScriptFileName.Substring(0, f_ScriptFileName.Length - 4) + ".zip";
                sp_ScriptFileName = sp_ScriptFileName.Substring(0, sp_ScriptFileName.Length - 4) + ".zip";
                up_ScriptFileName = up_ScriptFileName.Substring(0, up_ScriptFileName.Length - 4) + ".zip";
                s_ScriptFileName = s_ScriptFileName.Substring(0, s_ScriptFileName.Length - 4) + ".zip";

                    // Records the zip paths with "INS"; paths whose zip does not exist are stored
                    // as empty strings, so the later pruning pass skips them.
                    DBScript_FileGenerated_Log(JobID, t_ScriptFileName, s_ScriptFileName, f_ScriptFileName, sp_ScriptFileName, up_ScriptFileName, "INS");
                    // Pruning runs after the new record is inserted. It looks only at records
                    // older than the job's retention setting and swallows its own errors, so it
                    // cannot turn a successful run into a failure.
                    Delete_DBScript_ZipFile_AfterNday(JobID);

                // A third short-lived connection that marks the job Idle and stamps
                // LastRunDateTime with the server's clock, not the local one.
                using (var con = new SqlConnection(sqlconnstringmasterdb))
                {
                    if (con.State == System.Data.ConnectionState.Closed) { con.Open(); }
                    using (SqlCommand jobUpdate = new SqlCommand(" update JobMaster set [JobRunningStatus] = 'Idle',[LastRunDateTime] = getdate() where JobID = @JobID ", con))
                    {
                        // A null JobID is sent as DBNull so the parameter still has a value,
                        // although the update then matches no row.
                        jobUpdate.Parameters.AddWithValue("@JobID", (object)JobID ?? DBNull.Value);
                        jobUpdate.CommandType = CommandType.Text;
                        jobUpdate.ExecuteNonQuery();
                        jobUpdate.Dispose();
                    }

                    if (con.State == System.Data.ConnectionState.Open) { con.Close(); con.Dispose(); }
                }

                // Set only after every step above has succeeded; the finally block compares it
                // with the exact literals "SUCCESS" and "FAIL.".
                Status = "SUCCESS";
            }
            catch (Exception ex)
            {
                // The trailing period is part of the value the finally block tests for, so both
                // strings must be changed together.
                Status = "FAIL.";
                // The exception message replaces the default subject text and is later used as the
                // mail body.
                subj = @"There were error while executing " + JobName + " Script Job ,Schedule Mode, Error message : " + ex.Message;
                // The failure entry uses the current time as its end, not endTime, because the
                // failure may happen before endTime is assigned.
                LogWriter.InsertLog_In_CE_JobLog(logUID, JobID, fileName, "Error Occured while performing table scripting, Schedule Mode, : " + ex.Message, startTime, DateTime.Now, false, "", "", FileLog, "0", "");

                using (var con = new SqlConnection(sqlconnstringmasterdb))
                {
                    if (con.State == System.Data.ConnectionState.Closed) { con.Open(); }
                    // If this status update itself throws, the exception leaves the method, but
                    // finally still runs the email step first.
                    using (SqlCommand jobUpdate = new SqlCommand(" update JobMaster set [JobRunningStatus] = 'Error, Check Log.',[LastRunDateTime] = getdate() where JobID = @JobID ", con))
                    {
                        jobUpdate.Parameters.AddWithValue("@JobID", (object)JobID ?? DBNull.Value);
                        jobUpdate.CommandType = CommandType.Text;
                        jobUpdate.ExecuteNonQuery();
                        jobUpdate.Dispose();
                    }

                    if (con.State == System.Data.ConnectionState.Open) { con.Close(); con.Dispose(); }
                }
            }
            finally
            {
                try
                {
                    // Mail rule: 0 sends only on failure, 1 only on success, and 2 always; 9 (no
                    // job row) and any other value send nothing. The subject wording differs
                    // slightly between the failure and success branches.
                    if (EmailOnField == 0 && Status == "FAIL.")
                    {
                        SendEmailToClient.SendEmail(toEmail, JobName + "Backup Job - " + Status, System.DateTime.Now.ToString() + " - " + subj);
                    }
                    else if (EmailOnField == 1 && Status == "SUCCESS")
                    {
                        // Errors raised while sending are swallowed by the empty catch below, so a
                        // mail problem never changes the job's recorded outcome.
                        SendEmailToClient.SendEmail(toEmail, JobName + " Backup Job status was - " + Status, System.DateTime.Now.ToString() + " - " + subj);
                    }
                    else if (EmailOnField == 2) // both  send email
                    {
                        SendEmailToClient.SendEmail(toEmail, JobName + " Backup Job status was - " + Status, System.DateTime.Now.ToString() + " - " + subj);
                    }
                }
                catch (Exception) { }
            }
        }


        /// <summary>
        /// Executes the generated script file on the additional
        /// remote server which is represented as  "otherserver"
        /// </summary>
        /// <param name="ScriptFileName"></param>
        /// <param name="OtherServerName"></param>
        /// <param name="OtherServerUserID"></param>
        /// <param name="OtherServerPwd"></param>
        /// <param name="OtherServerDB"></param>
        public static void ExecuteScriptOnOtherServer(string ScriptFileName, string OtherServerName, string OtherServerUserID, string OtherServerPwd, string OtherServerDB)
        {

            //start:Code for Executing the script file to the another remote server...
            string scriptFile = ScriptFileName;
            // The stored password is decrypted with the shared CryptoEngine key just before use,
            // and the plain text is passed only on the sqlcmd command line.
            string decriptedPassword = CryptoEngine.Decrypt(OtherServerPwd, CryptoEngine.CredentialKey);
            // Cuts the last eight characters and appends a fixed suffix. For
            // "..._T-14-05-0912.sql" that removes "0912.sql" and gives
            // "..._T-14-05-Script_Exec_.log". Because "FFF" varies in length, how much of the time
            // stamp is cut varies too.
            string execLog = scriptFile.Substring(0, scriptFile.Length - 8) + "Script_Exec_.log";

            // Builds a sqlcmd call: -S server, -U user, -P password, -d database, -o output log,
            // -i input script. Each value is quoted with QuoteArgument, so spaces or quotes in any
            // value stay inside one argument. With UseShellExecute off, "sqlcmd" is resolved from
            // the search path.
            ProcessStartInfo info = new ProcessStartInfo("sqlcmd", " -S " + QuoteArgument(OtherServerName) + " -U " + QuoteArgument(OtherServerUserID) + " -P " + QuoteArgument(decriptedPassword) + " -d " + QuoteArgument(OtherServerDB) + " -o " + QuoteArgument(execLog) + " -i " + QuoteArgument(scriptFile));
            // UseShellExecute must be false when output is redirected; together with
            // CreateNoWindow this runs sqlcmd with no console window.
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.WindowStyle = ProcessWindowStyle.Hidden;
            info.RedirectStandardOutput = true;
            Process proc = new Process();
            proc.StartInfo = info;
            // Start throws if sqlcmd cannot be found, and the exception reaches the caller's
            // catch. The exit code is never read, so SQL errors inside the script do not surface
            // here.
            proc.Start();
            proc.WaitForExit();   // the caller zips and deletes the script file after this
            //end:Code for Executing the script file to the another remote server...
        }

        // quote a single command line argument so that it is passed as one value
        private static string QuoteArgument(string value)
        {
            // A null value becomes an empty quoted argument ("") rather than disappearing, so the
            // following arguments keep their positions.
            if (value == null) { value = ""; }
            StringBuilder quoted = new StringBuilder("\"");
            // Backslashes are held back because their meaning depends on what follows them: they
            // are literal unless they come right before a double quote or the closing quote.
            int backslashes = 0;
            foreach (char c in value)
            {
                // A run of backslashes is only counted here and written out once the next
                // non-backslash character shows whether it needs doubling.
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    // Before an embedded quote, each pending backslash is doubled and one more is
                    // added to escape the quote. For example, a\"b becomes a\\\"b, which the
                    // receiving program reads back as a\"b.
                    quoted.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    // In front of any other character the pending backslashes are literal and are
                    // copied as they are: C:\dir stays C:\dir.
                    quoted.Append('\\', backslashes);
                }
                quoted.Append(c);
                // The counter resets after every ordinary character, so only backslashes directly
                // in front of a quote are ever doubled.
                backslashes = 0;
            }
            // Trailing backslashes are doubled so the closing quote is not escaped: C:\dir\
            // becomes "C:\dir\\", which is read back as C:\dir\.
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }


        /// <summary>
        /// Replaces one file with a one-entry zip next to it, using the same base name with a .zip
        /// extension, and then deletes the original. A missing source file does nothing.
        /// ZipArchiveMode.Create will not overwrite an existing zip; it throws instead, and the
        /// source is then kept because the delete is skipped.
        /// </summary>
        public static void CreateZipFile(string ZipFolderSource)
        {
            if (File.Exists(ZipFolderSource))
            {
                using (var zip = ZipFile.Open(Path.ChangeExtension(ZipFolderSource, ".zip"), ZipArchiveMode.Create))
                {
                    // The entry name is just the file name with no folders, so unzipping gives the
                    // .sql file directly. CompressionLevel.Optimal favours a smaller size over
                    // speed.
                    zip.CreateEntryFromFile(ZipFolderSource, Path.GetFileName(ZipFolderSource), CompressionLevel.Optimal);
                }
                File.Delete(ZipFolderSource);
            }
        }

        /*===============================================================================================================*/
        /*===============================================================================================================*/
        /*===============================================================================================================*/

        public static void Delete_DBScript_ZipFile_AfterNday(string ScriptJobID)
        {

            // These stay empty unless a row qualifies; File.Exists returns false for an empty
            // path, so the unused ones are simply skipped.
            string t_tableScriptLocation = "";
            string v_viewScriptLOcation = "";
            string f_functionLocation = "";
            string p_storedProcedureLocation = "";
            string u_userPermsnLocation = "";

            // Acts as a found flag: the query returns the constant 1 when a qualifying row exists,
            // and "0" means nothing to prune.
            string FilesCount = "0";

            string sqlconnstringmasterdb = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            // Every error in pruning, whether from the database or the file system, is swallowed
            // by the empty catch, so this call never fails the job.
            try
            {
                using (var con = new SqlConnection(sqlconnstringmasterdb))
                {
                    // A record qualifies when its files are not yet marked deleted, pruning is
                    // enabled for the job, and its age in days is at least DeleteAfterNday.
                    // DATEDIFF(DD) counts midnight crossings, so a record made late yesterday
                    // already counts as one day old.
                    SqlCommand getPath = new SqlCommand("select F.Table_Script_Location,View_Script_Location,Function_Script_Location,StoredProcedure_Script_Location,User_Permsn_Script_Location,1 as FileFound from DB_Scripter S with (nolock) inner join DB_Script_File_Location F with (nolock) on S.JobID = F.JobID where F.JobID = @JobID and Is_File_Deleted=0 and s.IsEnabledDeleteBackupFile = 1 and DATEDIFF(DD,F.CreateDateTime,GETDATE()) >=s.DeleteAfterNday ", con);
                    getPath.Parameters.AddWithValue("@JobID", ScriptJobID.ToString());
                    if (con.State == System.Data.ConnectionState.Closed) { con.Open(); }
                    getPath.CommandType = CommandType.Text;
                    SqlDataReader reader = getPath.ExecuteReader();

                   // Only the first qualifying row is read, and the query has no ORDER BY, so one
                   // run prunes at most one record. Older records are left for later runs.
                   if (reader.Read())
                   {
                       t_tableScriptLocation = reader[0].ToString();
                       v_viewScriptLOcation = reader[1].ToString();
                       f_functionLocation = reader[2].ToString();
                       p_storedProcedureLocation = reader[3].ToString();
                       u_userPermsnLocation = reader[4].ToString();
                       FilesCount = reader[5].ToString();
                   }

                    reader.Close();
                    reader.Dispose();

                    if (con.State == System.Data.ConnectionState.Open) { con.Close(); con.Dispose(); }
                }

                // Each path is checked before deleting, since a zip may already be gone or its
                // column may have been stored empty.
                if (FilesCount == "1")
                {
                    if (File.Exists(t_tableScriptLocation)) 
                    {
                        File.Delete(t_tableScriptLocation);
                    }
                    if (File.Exists(v_viewScriptLOcation)) 
                    {
                        File.Delete(v_viewScriptLOcation);
                    }
                    if (File.Exists(f_functionLocation))
                    {
                        File.Delete(f_functionLocation);
                    }
                    if (File.Exists(p_storedProcedureLocation))
                    {
                        File.Delete(p_storedProcedureLocation);
                    }
                    if (File.Exists(u_userPermsnLocation))
                    {
                        File.Delete(u_userPermsnLocation);
                    }
                    // Marks the record deleted by matching it on every stored path. The values are
                    // passed back exactly as they were read, so the update hits that row and any
                    // other row with identical paths for the job.
                    DBScript_FileGenerated_Log(ScriptJobID, t_tableScriptLocation, v_viewScriptLOcation, f_functionLocation, p_storedProcedureLocation, u_userPermsnLocation, "UPD");
                }

            }
            catch (Exception)
            {
            }
        }
        


        ///////////////*==============Save the script location in database=============*////////////
        public static void DBScript_FileGenerated_Log(string JobID, string Table_Script_Location, string View_Script_Location, string Function_Script_Location, string StoredProcedure_Script_Location, string User_Permsn_Script_Location, string INS_UPD = "INS")
        {

            // An unopened placeholder, so the finally block can read State even if the config
            // lookup or the constructor below throws.
            SqlConnection oCn = new SqlConnection();

            try
            {
                string SQLServerConnectionString = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
                oCn = new SqlConnection(SQLServerConnectionString);
                if (oCn.State == ConnectionState.Closed)
                    oCn.Open();
                // "INS" inserts a new record and "UPD" flags a record as deleted; any other value
                // just opens and closes the connection.
                if (INS_UPD == "INS")
                {
                    // Paths of files that do not exist are stored as empty strings. For example, a
                    // run with only tables and views stores "" for functions, procedures and
                    // permissions.
                    if (!File.Exists(Table_Script_Location))
                    {
                        Table_Script_Location = "";
                    }
                    if (!File.Exists(View_Script_Location))
                    {
                        View_Script_Location = "";
                    }
                    if (!File.Exists(StoredProcedure_Script_Location))
                    {
                        StoredProcedure_Script_Location = "";
                    }
                    if (!File.Exists(User_Permsn_Script_Location))
                    {
                        User_Permsn_Script_Location = "";
                    }
                    if (!File.Exists(Function_Script_Location))
                    {
                        Function_Script_Location = "";
                    }

                    // CreateDateTime is taken from the server clock, which is what the age check
                    // in Delete_DBScript_ZipFile_AfterNday compares against.
                    using (SqlCommand CmdAdd = new SqlCommand(@"insert into [DB_Script_File_Location]([JobID],[Table_Script_Location],[View_Script_Location],[Function_Script_Location],[StoredProcedure_Script_Location],[User_Permsn_Script_Location],[CreateDateTime],[Is_File_Deleted]) 
                        Values (@JobID,@Table_Script_Location,@View_Script_Location,@Function_Script_Location,@StoredProcedure_Script_Location,@User_Permsn_Script_Location,getdate(),0)", oCn))
                    {
                        CmdAdd.Parameters.AddWithValue("@JobID", JobID);
                        CmdAdd.Parameters.AddWithValue("@Table_Script_Location", Table_Script_Location);
                        CmdAdd.Parameters.AddWithValue("@View_Script_Location", View_Script_Location);
                        CmdAdd.Parameters.AddWithValue("@Function_Script_Location", Function_Script_Location);
                        CmdAdd.Parameters.AddWithValue("@StoredProcedure_Script_Location", StoredProcedure_Script_Location);
                        CmdAdd.Parameters.AddWithValue("@User_Permsn_Script_Location", User_Permsn_Script_Location);
                        CmdAdd.CommandType = CommandType.Text;
                        CmdAdd.ExecuteNonQuery();
                        CmdAdd.Dispose();
                    }
                }

                // There is no existence check here: the files have just been deleted, and the
                // paths must stay as stored so the WHERE clause matches.
                if (INS_UPD == "UPD")
                {
                    using (SqlCommand CmdAdd = new SqlCommand(@" update [DB_Script_File_Location] set [Is_File_Deleted] = 1 where [JobID] = @JobID and Table_Script_Location=@Table_Script_Location and View_Script_Location=@View_Script_Location and Function_Script_Location=@Function_Script_Location and StoredProcedure_Script_Location=@StoredProcedure_Script_Location  and User_Permsn_Script_Location=@User_Permsn_Script_Location", oCn))
                    {
                        CmdAdd.Parameters.AddWithValue("@JobID", JobID);
                        CmdAdd.Parameters.AddWithValue("@Table_Script_Location", Table_Script_Location);
                        CmdAdd.Parameters.AddWithValue("@View_Script_Location", View_Script_Location);
                        CmdAdd.Parameters.AddWithValue("@Function_Script_Location", Function_Script_Location);
                        CmdAdd.Parameters.AddWithValue("@StoredProcedure_Script_Location", StoredProcedure_Script_Location);
                        CmdAdd.Parameters.AddWithValue("@User_Permsn_Script_Location", User_Permsn_Script_Location);
                        CmdAdd.CommandType = CommandType.Text;
                        CmdAdd.ExecuteNonQuery();
                        CmdAdd.Dispose();
                    }
                }

            }
            catch (Exception ex)
            {
                // Errors go back to the caller; when called from ExecuteSpecificDBScripterJob,
                // this sends the run into its catch block and marks the job as an error.
                throw ex;
            }
            finally
            {
                // The connection is closed only if it actually opened; a failure before Open
                // leaves nothing to release.
                if (oCn.State == ConnectionState.Open)
                {
                    oCn.Close();
                    oCn.Dispose();
                }
            }
        }

        /*===============================================================================================================*/
        /*===============================================================================================================*/
        /*===============================================================================================================*/



        /* Function to script the selected tables, the views, stored procedures, functions and user permissions */
        public static void TableScripting(string FileName, string[] ChoosenTablesForScripting, string DBName, string serverAddress, string uid, string pwd,
            bool vScriptSchema, bool vScriptData, bool vCheckBoxIncludeIfNotExists, bool vWithDependencies, bool vIndexes, bool vScriptDrops
            , bool vAllViews, bool vAllStoredProc, bool vAllFunctions, bool vAllUserPermission, string vw_ScriptFileName, string f_ScriptFileName
            , string sp_ScriptFileName, string UP_ScriptFileName)
        {
            // Produces up to five files in a fixed order: tables, views, stored procedures,
            // functions, then users/permissions. Each section runs only when its flag is set, and
            // SMO writes straight to the named file. The password arrives encrypted and is
            // decrypted once here; the plain value is used for both the SMO login and the ADO.NET
            // connection string of the permissions section. Any exception leaves the method and is
            // handled by the caller.
            pwd = CryptoEngine.Decrypt(pwd, CryptoEngine.CredentialKey);

                // Connect to the SQL Server instance. 

                Server srv = new Server(new ServerConnection(serverAddress, uid, pwd));

                // Reference the database. 
                Database db = srv.Databases[DBName];

                // One options object serves both the drop pass and the create pass for tables.
                // AppendToFile makes every EnumScript call add to the same file instead of
                // replacing it, so the drops written first stay ahead of the creates.
                ScriptingOptions optionTable = new ScriptingOptions();
                optionTable.ScriptData = vScriptData;
                optionTable.FileName = FileName;
                optionTable.EnforceScriptingOptions = true;
                optionTable.ScriptSchema = vScriptSchema;
                optionTable.IncludeHeaders = true;
                optionTable.AppendToFile = true;

                // The single index flag switches on indexes, clustered indexes, defaults,
                // full-text indexes and statistics together; they cannot be chosen separately.
                optionTable.Indexes = vIndexes;
                optionTable.ClusteredIndexes = vIndexes;
                optionTable.Default = vIndexes;
                optionTable.FullTextIndexes = vIndexes;
                optionTable.Statistics = vIndexes;
                optionTable.ScriptDrops = vScriptDrops;
                optionTable.IncludeIfNotExists = vCheckBoxIncludeIfNotExists;
                optionTable.ScriptForCreateDrop = vScriptDrops;
                // Triggers are always scripted with their tables, whatever the job settings say.
                optionTable.Triggers = true;
                // ToFileOnly sends the script text to FileName only, so the EnumScript results are
                // not used.
                optionTable.ToFileOnly = true;
                optionTable.ScriptBatchTerminator = true;

                // Tables are scripted only if schema or data was requested; views, procedures,
                // functions and permissions do not depend on this check.
                if (vScriptSchema != false || vScriptData != false)
                {
                    foreach (Table tbl in db.Tables)
                    {
                        string fk = tbl.Name;
                        // With drops off, this first loop skips every table, and the table file
                        // gets only create statements.
                        if (vScriptDrops != true) // if we don't need to DROP
                        {
                            continue;
                        }
                        // generate drop statements
                        foreach (string tbls in ChoosenTablesForScripting)
                        {
                            // Contains is implied by equality, so in effect this is an exact name
                            // match. A name listed twice in the selection is scripted twice.
                            if (fk.Contains(tbls) && fk == tbls)
                            {
                                db.Tables[tbls].EnumScript(optionTable); 
                            }
                        }
                    }

                    // generate create statements
                    foreach (Table tbl in db.Tables)
                    {
                        string fk = tbl.Name;
                        foreach (string tbls in ChoosenTablesForScripting)
                        {
                            if (fk.Contains(tbls))
                            {
                                // Drops are switched off before any create is written, because the
                                // options object still carries the setting from the drop pass. It
                                // is set only once a selected name is contained in a table name.
                                optionTable.ScriptDrops = false; // generate CREATE statement
                                if (fk == tbls)
                                {
                                    // Only an exact match is scripted; a partial match such as
                                    // "Order" inside "Orders" only resets the drop flag.
                                    db.Tables[tbls].EnumScript(optionTable);
                                }
                            }
                        }
                    }
                }


                /* ===================================================================================================== */
                /* code for scripting all the views against the database */
                if (vAllViews == true)
                {
                    // Gathers the views to script: rows whose schema is sys or INFORMATION_SCHEMA
                    // are skipped by name, and the rest are loaded by Urn and kept only if SMO
                    // does not flag them as system objects.
                    List<SqlSmoObject> viewsToScript = new List<SqlSmoObject>();
                    //iterate over the views on the server              
                    foreach (DataRow r in db.EnumObjects(DatabaseObjectTypes.View).Rows)
                    {
                        string sch = (string)r["Schema"];
                        if (sch == "sys" || sch == "INFORMATION_SCHEMA")
                        { continue; }
                        View v = (View)srv.GetSmoObject(new Urn((string)r["Urn"]));
                        if (v.IsSystemObject == false)
                        {
                            viewsToScript.Add(v);
                        }
                    }
                    //script the view creations              
                    Scripter scrp1 = new Scripter();
                    // Unlike the tables section, views are schema-qualified. The first Script call
                    // writes drops when drops are on, and creates otherwise.
                    scrp1.Server = srv;
                    scrp1.Options.IncludeHeaders = true;
                    scrp1.Options.SchemaQualify = true;
                    scrp1.Options.ToFileOnly = true;
                    scrp1.Options.FileName = vw_ScriptFileName;
                    scrp1.Options.AppendToFile = true;
                    scrp1.Options.ScriptDrops = vScriptDrops;
                    scrp1.Options.IncludeIfNotExists = vCheckBoxIncludeIfNotExists;
                    scrp1.Options.ScriptForCreateDrop = vScriptDrops;
                    scrp1.Script(viewsToScript.ToArray());

                    // When drops were written first, a second pass appends the create statements
                    // to the same file, giving drop-then-create for every view.
                    if (vScriptDrops == true)
                    {
                        scrp1.Options.ScriptDrops = false;
                        scrp1.Options.IncludeIfNotExists = vCheckBoxIncludeIfNotExists;
                        scrp1.Options.ScriptForCreateDrop = true;
                        scrp1.Script(viewsToScript.ToArray());
                    }

                }
                /* ===================================================================================================== */


                /*======================================================================================================*/
                /*code for scripting all the stored procedure against the database										*/
                /*======================================================================================================*/         
                if (vAllStoredProc == true)
                {
                    // Same pattern as the views section, applied to stored procedures, with output
                    // going to the stored-procedure file.
                    List<SqlSmoObject> procsToScript = new List<SqlSmoObject>();

                    // iterate over the stored procedures on the server
                    foreach (DataRow r in db.EnumObjects(DatabaseObjectTypes.StoredProcedure).Rows)
                    {
                        string sch = (string)r["Schema"];
                        if (sch == "sys" || sch == "INFORMATION_SCHEMA")
                        { continue; }
                        StoredProcedure sp = (StoredProcedure)srv.GetSmoObject(new Urn((string)r["Urn"]));
                        if (sp.IsSystemObject == false)
                        {
                            procsToScript.Add(sp);
                        }
                    }

                    // script the stored procedures
                    Scripter scrp2 = new Scripter();
                    scrp2.Server = srv;
                    scrp2.Options.IncludeHeaders = true;
                    scrp2.Options.SchemaQualify = true;
                    scrp2.Options.ToFileOnly = true;
                    scrp2.Options.FileName = sp_ScriptFileName;
                    scrp2.Options.AppendToFile = true;

                    // Drops first when requested, then a second create pass below appends to the
                    // same file.
                    scrp2.Options.ScriptDrops = vScriptDrops;
                    scrp2.Options.IncludeIfNotExists = vCheckBoxIncludeIfNotExists;
                    scrp2.Options.ScriptForCreateDrop = vScriptDrops;
                    scrp2.Script(procsToScript.ToArray());

                    if (vScriptDrops == true)
                    {
                        scrp2.Options.ScriptDrops = false;
                        scrp2.Options.IncludeIfNotExists = vCheckBoxIncludeIfNotExists;
                        scrp2.Options.ScriptForCreateDrop = true;
                        scrp2.Script(procsToScript.ToArray());
                    }
                }
                /*======================================================================================================*/


                /*======================================================================================================*/
                /*code for scripting all the functions against the database												*/
                /*======================================================================================================*/
                if (vAllFunctions == true)
                {
                    // Same pattern again for user-defined functions, written to the functions
                    // file.
                    List<SqlSmoObject> funcToScript = new List<SqlSmoObject>();

                    // iterate over the user defined functions on the server
                    foreach (DataRow r in db.EnumObjects(DatabaseObjectTypes.UserDefinedFunction).Rows)
                    {
                        string sch = (string)r["Schema"];
                        if (sch == "sys" || sch == "INFORMATION_SCHEMA")
                        { continue; }
                        UserDefinedFunction udf = (UserDefinedFunction)srv.GetSmoObject(new Urn((string)r["Urn"]));
                        if (udf.IsSystemObject == false)
                        {
                            funcToScript.Add(udf);
                        }
                    }

                    // script the user defined functions
                    Scripter scrp3 = new Scripter();
                    scrp3.Server = srv;
                    scrp3.Options.IncludeHeaders = true;
                    scrp3.Options.SchemaQualify = true;
                    scrp3.Options.ToFileOnly = true;
                    scrp3.Options.FileName = f_ScriptFileName;
                    scrp3.Options.AppendToFile = true;

                    // As with views and procedures, the drop flag decides whether one pass
                    // (creates only) or two passes (drops, then creates) are written.
                    scrp3.Options.ScriptDrops = vScriptDrops;
                    scrp3.Options.IncludeIfNotExists = vCheckBoxIncludeIfNotExists;
                    scrp3.Options.ScriptForCreateDrop = vScriptDrops;
                    scrp3.Script(funcToScript.ToArray());

                    if (vScriptDrops == true)
                    {
                        scrp3.Options.ScriptDrops = false;
                        scrp3.Options.IncludeIfNotExists = vCheckBoxIncludeIfNotExists;
                        scrp3.Options.ScriptForCreateDrop = true;
                        scrp3.Script(funcToScript.ToArray());
                    }
                }
                /*======================================================================================================*/


                /*======================================================================================================*/
                /*Code to script the database users, roles and permissions												*/
                /*======================================================================================================*/
                if (vAllUserPermission == true)
                {
                    // A single T-SQL batch that builds the users/permissions script as text. It
                    // covers certificates, database users, certificate users, schema permissions,
                    // roles, application roles, nested roles, database-level grants, object grants
                    // and role memberships. Each section adds either its statements or a "none
                    // found" comment to the @Permission table variable. principal_id > 4 leaves
                    // out the built-in principals. The final SELECT joins all sections into one
                    // string, which is the only result set the batch returns.
                    string sqlSearch = @"SET NOCOUNT ON DECLARE @sql NVARCHAR(MAX) DECLARE @Permission table (script nvarchar(max))
SET @sql = ''
SELECT @sql = @sql +
 '--======================================================================================' + CHAR(10) +
'--==== IMPORTANT: Before executing these scripts check the  details to ensure they  ====' + CHAR(10) +
'--==== are valid. For instance when crossing domains                                ====' + CHAR(10) +
'--======================================================================================' + CHAR(10)
Insert into @Permission select @sql + ' '
PRINT @sql
SET @sql = ''
IF (SELECT COUNT(*) FROM sys.certificates) = 0
BEGIN
      SELECT @sql = @sql +
            '/*No certificates found*/'
      PRINT @sql + CHAR(13) + CHAR(13)
	  Insert into @Permission select @sql + ' '
END
ELSE
BEGIN
      SELECT @sql = '/*Scripting all user certificates' + CHAR(10) +
      '===================================================================================*/' + CHAR(13) + CHAR(13)
      SELECT @sql = @sql +
            'CREATE CERTIFICATE ' + name + ' ENCRYPTION BY PASSWORD = ''P@ssw0rd1''
      WITH SUBJECT = ''' + issuer_name + ''', 
      EXPIRY_DATE = ''' + CONVERT(NVARCHAR(25), expiry_date, 120) + ''''
+ CHAR(13)
      FROM sys.certificates
      PRINT @sql + CHAR(13) + CHAR(13)
	  Insert into @Permission select @sql + ' '
END
SET @sql = ''
SELECT principal_id
INTO #users
FROM sys.database_principals
WHERE type IN ('U', 'G', 'S') AND principal_id > 4
IF (SELECT COUNT(*) FROM #users) = 0
BEGIN
      SELECT @sql = @sql +
            '/*No database users found*/'
      PRINT @sql + CHAR(13) + CHAR(13)
	  Insert into @Permission select @sql + ' '
END
ELSE
BEGIN
   SET CONCAT_NULL_YIELDS_NULL OFF
   DECLARE @uid INT
   SELECT @sql = '/*Scripting all database users and schemas' + CHAR(10) + 
   '===================================================================================' + CHAR(13) + 
   'Note: these are the users found in the database, but they may not all be valid, check them first*/'
   + CHAR(13) + CHAR(13) 
   WHILE (SELECT TOP 1 principal_id FROM #users) IS NOT NULL
      BEGIN
         SELECT TOP 1 @uid = principal_id FROM #users
         
         SELECT @sql = @sql +
         'IF (SELECT name FROM sys.database_principals WHERE name = ''' + dp.name + ''') IS NULL' + CHAR(13) + 'BEGIN' + CHAR(13) +
         'CREATE USER ' + QUOTENAME(dp.name) + 
         CASE
         WHEN SUSER_SNAME(dp.sid) IS NULL THEN ' WITHOUT LOGIN'
         ELSE ' FOR LOGIN ' + QUOTENAME(SUSER_SNAME(dp.sid)) 
         END + 
         CASE
                   WHEN dp.default_schema_name IS NULL AND dp.type <> 'G' THEN ' WITH DEFAULT_SCHEMA = [dbo]'
         ELSE ' WITH DEFAULT_SCHEMA = [' + dp.default_schema_name + ']'
         END + CHAR(13) + 'END'
         FROM sys.database_principals dp LEFT OUTER JOIN
         sys.schemas sch ON dp.principal_id = sch.principal_id
         WHERE dp.principal_id = @uid AND dp.TYPE IN ('U', 'G', 'S') AND dp.principal_id > 4
         
		 Insert into @Permission select @sql + ' '
         PRINT @sql + CHAR(10) 
         DELETE FROM #users WHERE principal_id = @uid
         
         SELECT @sql = ''
      END
   
   DROP TABLE #users
END
SELECT @sql = ''
IF (SELECT count(*)
FROM sys.database_principals dp
INNER JOIN sys.certificates c ON dp.sid = c.sid
WHERE dp.type = 'C' AND dp.principal_id > 4) = 0
BEGIN
      SELECT @sql = @sql +
            '/*No certificated users found*/'
      PRINT @sql + CHAR(13) + CHAR(13)
	  Insert into @Permission select @sql + ' '
END
ELSE
BEGIN
   
         SELECT @sql = '/*Scripting all certificated database users' + CHAR(10) + 
          '===================================================================================*/' + CHAR(13)
         SELECT @sql = @sql +
                'CREATE USER ' + QUOTENAME(dp.name) + ' FOR CERTIFICATE ' + c.name 
          FROM sys.database_principals dp INNER JOIN sys.certificates c ON dp.sid = c.sid
            WHERE dp.type = 'C' AND dp.principal_id > 4
		   Insert into @Permission select @sql + ' '
           PRINT @sql + CHAR(13) + CHAR(13)
END
SET @sql = ''
      SELECT @sql = '/*Scripting all user schema permissions' + CHAR(10) + 
       '===================================================================================*/' + CHAR(13)
      
      SELECT @sql = @sql +          
CHAR(13) + dp.state_desc COLLATE latin1_general_ci_as + ' ' + 
      dp.permission_name + ' ON ' + dp.class_desc + '::' + QUOTENAME(sch.name) + 
      ' TO ' + QUOTENAME(dp2.name) + ' AS ' + QUOTENAME(dp3.name) 
       FROM sys.database_permissions dp
       INNER JOIN sys.schemas sch
      ON dp.major_id = sch.schema_id
      INNER JOIN sys.database_principals dp2
      ON dp.grantee_principal_id = dp2.principal_id
      INNER JOIN sys.database_principals dp3
      ON dp.grantor_principal_id = dp3.principal_id
       WHERE dp.class = 3   
	     Insert into @Permission select @sql + ' '
      PRINT @sql + CHAR(13) + CHAR(13)
SET @sql = ''
IF (SELECT COUNT(*)
FROM sys.database_principals
WHERE type = 'R' AND is_fixed_role <> 1 AND principal_id > 4) = 0
BEGIN
      SELECT @sql = @sql +
            '/*No database roles found*/'
	  Insert into @Permission select @sql + ' '
      PRINT @sql + CHAR(13) + CHAR(13)
END
ELSE
BEGIN
         SELECT @sql = '/*Scripting all database roles' + CHAR(10) + 
          '===================================================================================*/' + CHAR(13)
         SELECT @sql = @sql +
               'CREATE ROLE ' + QUOTENAME(dp.name) + ' AUTHORIZATION ' + QUOTENAME(dp2.name) + CHAR(13)
         FROM sys.database_principals dp INNER JOIN sys.database_principals dp2 
         ON dp.owning_principal_id = dp2.principal_id
         WHERE dp.type = 'R' AND dp.is_fixed_role <> 1 AND dp.principal_id > 4
		 Insert into @Permission select @sql + ' '
         PRINT @sql + CHAR(13) + CHAR(13)
END
SET @sql = ''
IF (SELECT COUNT(*)
FROM sys.database_principals
WHERE type = 'A') = 0
BEGIN
      SELECT @sql = @sql +
            '/*No application roles found*/'
	  Insert into @Permission select @sql + ' '
      PRINT @sql + CHAR(13) + CHAR(13)
END
ELSE
BEGIN
      SELECT @sql = '/*Scripting all application roles' + CHAR(10) + 
       '===================================================================================*/' + CHAR(13)
      SELECT @sql = @sql +
            'CREATE APPLICATION ROLE ' + dp.name + ' WITH DEFAULT_SCHEMA = ' +
            QUOTENAME(dp.default_schema_name) + ', PASSWORD = N''P@ssw0rd1''' + CHAR(10)
      FROM sys.database_principals dp
      WHERE dp.type = 'A' AND dp.is_fixed_role <> 1 AND dp.principal_id > 4
	  Insert into @Permission select @sql + ' '
      PRINT @sql + CHAR(13) + CHAR(13)
END
SET @sql = ''
IF (SELECT COUNT(*)
from sys.database_principals dp inner join sys.database_role_members drm
      ON dp.principal_id = drm.member_principal_id inner join sys.database_principals dp2 
       ON drm.role_principal_id = dp2.principal_id
WHERE dp.type = 'R') = 0
BEGIN
      SELECT @sql = '/*No nested roles found*/'
	  Insert into @Permission select @sql + ' '
      PRINT @sql + CHAR(13) + CHAR(13)
END
ELSE
BEGIN
      SELECT @sql = '/*Scripting all nested roles' + CHAR(10) + 
       '===================================================================================*/' + CHAR(13)
      SELECT @sql = @sql +
            'EXEC sp_addrolemember ''' + dp2.name + ''', ''' + dp.name + '''' + CHAR(10)
      FROM sys.database_principals dp 
       INNER JOIN sys.database_role_members drm
      ON dp.principal_id = drm.member_principal_id 
       INNER JOIN sys.database_principals dp2 
       ON drm.role_principal_id = dp2.principal_id
      WHERE dp.type = 'R'
	  Insert into @Permission select @sql + ' '
      PRINT @sql + CHAR(13) + CHAR(13)
END
SET @sql = ''
IF
      (SELECT COUNT(*)
FROM sys.database_permissions dpm
INNER JOIN sys.database_principals dp 
       ON dpm.grantee_principal_id = dp.principal_id
WHERE dp.principal_id > 4 AND dpm.class = 0 AND dpm.type = 'CO') = 0
BEGIN
      SELECT @sql = @sql +
            '/*No database connection GRANTS found*/'
	  Insert into @Permission select @sql + ' '
      PRINT @sql + CHAR(13) + CHAR(13)
END
ELSE
BEGIN
      SELECT @sql = '/*Scripting all database and connection GRANTS' + CHAR(10) + 
       '===================================================================================*/' + CHAR(13)       
      
      SELECT @sql = @sql +
            dpm.state_desc COLLATE Latin1_General_CI_AS + ' ' + dpm.permission_name COLLATE Latin1_General_CI_AS + ' TO ' +
            QUOTENAME(dp.name) + CHAR(13)
      FROM sys.database_permissions dpm
      INNER JOIN sys.database_principals dp 
       ON dpm.grantee_principal_id = dp.principal_id
      WHERE dp.principal_id > 4 AND dpm.class = 0 
	  Insert into @Permission select @sql + ' '
      PRINT @sql + CHAR(13) + CHAR(13)
END
SET @sql = ''
IF
      (SELECT   COUNT(*) FROM sys.database_permissions dbpe
INNER JOIN sys.database_principals dbpr
ON dbpr.principal_id = dbpe.grantee_principal_id
INNER JOIN sys.objects obj
ON dbpe.major_id = obj.object_id WHERE obj.type NOT IN ('IT','S','X')) = 0
BEGIN
      SELECT @sql = @sql +
            '/*No database user object GRANTS found*/'
	  Insert into @Permission select @sql + ' '
      PRINT @sql + CHAR(13) + CHAR(13)
END
ELSE
BEGIN
         SELECT @sql = '/*Scripting all database user object GRANTS' + CHAR(10) +
       '===================================================================================*/' + CHAR(13)
	  PRINT @sql 
	  Insert into @Permission select @sql + ' '
      SET @sql = ''
      
      IF OBJECT_ID('tempdb..#objgrants') IS NOT NULL
      BEGIN
         DROP TABLE #objgrants
      END
      CREATE TABLE #objgrants(
            state_desc   VARCHAR(60)
            , perm_name      NVARCHAR(128)
            , sch_name      NVARCHAR(128)   
            , maj_ID      NVARCHAR(128)
            , name         NVARCHAR(128)   
            , pr_name      NVARCHAR(128)
            )
      
      DECLARE @state_desc VARCHAR(60)
      DECLARE @perm_name NVARCHAR(128), @sch_name NVARCHAR(128), @maj_ID NVARCHAR(128)
      DECLARE @name NVARCHAR(128), @pr_name NVARCHAR(128)            
      
      INSERT INTO #objgrants
      SELECT CASE dbpe.[state]
      WHEN 'W'
      THEN 'GRANT'
      ELSE dbpe.state_desc COLLATE Latin1_General_CI_AS
      END AS [state_desc]
      , dbpe.permission_name COLLATE Latin1_General_CI_AS AS perm_name
      , sch.name AS sch_name
      , OBJECT_NAME(dbpe.major_id) AS maj_ID
      , dbpr.name AS name
      , CASE dbpe.[state]
      WHEN 'W'
      THEN '] WITH GRANT OPTION'
      ELSE ']'
      END AS pr_name
      FROM sys.database_permissions dbpe
      INNER JOIN sys.database_principals dbpr
      ON dbpr.principal_id = dbpe.grantee_principal_id
      INNER JOIN sys.objects obj
      ON dbpe.major_id = obj.object_id
      INNER JOIN sys.schemas sch
      ON obj.schema_id = sch.schema_id
      WHERE obj.type NOT IN ('IT','S','X') 
      ORDER BY dbpr.name, obj.name        
      
      WHILE (SELECT COUNT(*) FROM #objgrants) > 0
      BEGIN            
          SELECT TOP 1 @state_desc = state_desc, @perm_name = perm_name, @sch_name = sch_name,
          @maj_ID = maj_ID, @name = name, @pr_name = pr_name FROM #objgrants
             
            SELECT @sql = @sql +
            @state_desc + ' ' + @perm_name + 
            ' ON [' + @sch_name + '].[' + @maj_ID + '] TO [' + @name + @pr_name      
			Insert into @Permission select @sql + ' '
			PRINT @sql
            SET @sql = ''
                        
          DELETE FROM #objgrants WHERE state_desc = @state_desc AND perm_name = @perm_name
          AND sch_name = @sch_name AND maj_ID = @maj_ID AND name = @name AND pr_name = @pr_name          
        END

      PRINT CHAR(13)
      DROP TABLE #objgrants
END
SET @sql = ''
IF
      (SELECT COUNT(*) FROM sys.database_principals dp
      INNER JOIN sys.database_role_members drm ON dp.principal_id = drm.role_principal_id
      INNER JOIN sys.database_principals dp2 ON drm.member_principal_id = dp2.principal_id
      WHERE dp2.principal_id > 4 AND dp2.type <> 'R') = 0
BEGIN
      SELECT @sql = @sql +
            '/*No database user role GRANTS found*/'
      PRINT @sql + CHAR(13) + CHAR(13)
	  Insert into @Permission select @sql + ' '
END
ELSE
BEGIN
         SELECT @sql = '/*Scripting all database user role permissions' + CHAR(10) +
       '===================================================================================*/' + CHAR(13)
      SELECT @sql = @sql +
            'EXEC sp_addrolemember ''' + dp.name + ''', ''' + dp2.name + '''' + CHAR(13)
      FROM sys.database_principals dp
      INNER JOIN sys.database_role_members drm ON dp.principal_id = drm.role_principal_id
      INNER JOIN sys.database_principals dp2 ON drm.member_principal_id = dp2.principal_id
      WHERE dp2.principal_id > 4 AND dp2.type <> 'R'
	  Insert into @Permission select @sql + ' '
      PRINT @sql + CHAR(13) + CHAR(13)
END

   SET @sql = ''
	  select @sql = @sql +CHAR(10)+isnull(script,'') from @Permission 
	  Select @sql
";

                    // Stays empty when the query returns nothing, so the permissions file is still
                    // created, holding just a blank line.
                    string DBObjectPermissionScript = "";
                    // A plain ADO.NET connection to the same server and database as SMO, using the
                    // decrypted password from above.
                    string conString = string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3};", serverAddress, DBName, uid, pwd);
                    try
                    {
                        using (var conn2 = new SqlConnection(conString))
                        {
                            using (var cmd2 = new SqlCommand(sqlSearch, conn2))
                            {
                                conn2.Open();
                                // ExecuteScalar takes the first column of the first result set,
                                // which here is the concatenated script. The earlier SELECT ... =
                                // assignments and inserts return no rows, and SET NOCOUNT ON keeps
                                // the row counts out. Convert.ToString turns null into an empty
                                // string.
                                DBObjectPermissionScript = Convert.ToString(cmd2.ExecuteScalar());
                                conn2.Close();
                                conn2.Dispose();
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        // Query failures go to the caller, so the permissions file is not written
                        // and the SMO disconnect below does not run.
                        throw ex;
                    }
                   
                    
                    // This file is created or overwritten rather than appended to, unlike the SMO
                    // outputs; the name is unique per run through its time stamp.
                    using (StreamWriter sw = new StreamWriter(UP_ScriptFileName))
                    {
                        sw.WriteLine(DBObjectPermissionScript.ToString());
                        sw.Close();
                    }
                }
                /*=========================================================================================================*/


            if (srv.ConnectionContext.IsOpen)
            {
                // Releases the SMO connection. This line is reached only when every requested
                // section above completed without an exception.
                srv.ConnectionContext.Disconnect();
            }

        }
    }

}
