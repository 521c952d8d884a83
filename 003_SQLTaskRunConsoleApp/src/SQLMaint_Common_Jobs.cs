/*
 * Holds maintenance routines that run against a central job database, taken from the
 * SQLPlanner_Compact_DB connection string, and against the SQL Server instances whose addresses
 * and encrypted credentials that database stores. Backup cleanup reads job log rows, decrypts each
 * password with CryptoEngine, runs xp_delete_file on the remote server and then marks the log row
 * as deleted. The extended event and audit cleanups build one long T-SQL batch that turns on
 * xp_cmdshell only if it was off, lists and deletes older files, and then puts both settings back.
 * Other methods run query plan mining, prune local log files, rank a job by creation date, build
 * restore scripts, run DBCC CHECKDB into a result table and read back its summary. Most methods
 * catch exceptions and either log them through LogWriter or drop them, so callers see no failure.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using MySQLBackupWebApp;

namespace SQLTaskRunConsoleApp
{
    /// <summary>
    /// Only static methods and no fields, so no state is shared between calls; each method opens
    /// and closes its own connections.
    /// </summary>
    public class SQLMaint_Common_Jobs
    {


        // old backup file cleanup based on retention days
        public static void DeleteBackupFileAfterNdays()
        {
            // These locals are overwritten by every row of the loop below, so a value never
            // carries over from one row to the next unless a column read fails partway through.
            string ServerAddress = "";
            string  UserID = "";
            string DBName = "";
            string PWD = "";
            string BackupFileName = "";
            string BackupFileLocation = "";
            string LogFileID = "";
            DateTime CreateDatetime;
            // The 90 is replaced by each row's DeleteAfterNday before the age test, so it only
            // matters if no row is processed.
            int DeleteAfterNday = 90;

            string connectionstring_plannerkDB = "";
            // Marks one JobLog row as no longer on the server and stamps the delete time with the
            // central server's getdate(). It runs only after the remote delete returns without
            // error.
            string _text_update = " update joblog set [IsBackupFileExistInServer] = 0 , [BackupFileDeleteDate] = getdate() where LogFileID= @LogFileID ";
            // This lookup runs before the try block. If the connection string entry is missing,
            // the NullReferenceException goes to the caller and is not swallowed by the catch
            // below.
            connectionstring_plannerkDB = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            // This connection is shared by every log update in the loop. Each update opens it and
            // closes it again, and the finally block disposes it.
            SqlConnection con_SQLPlannerk_DB = new SqlConnection(connectionstring_plannerkDB);


            // Returns one row per successful JobLog entry whose file is still flagged as present
            // and whose job has deletion enabled with a retention above 2 days. The length checks
            // drop rows with blank or very short file names and folders. A job with several logs
            // yields several rows, and the rows are ordered by server address.
            string q = "Select B.JobID ,m.JobName, jobtype,[ServerAddress],[UserID],[PWD],[DBName],[BackupFileName],[BackupFileLocation],[CreateDatetime],[IsBackupFileExistInServer],m.JobExecutionStatusEmailRecepient, [IsEnabledDeleteBackupFile],[DeleteAfterNday],L.LogFileID " +
                " From [JobMaster] m with(nolock) " +
                " inner join [BackupJobConfiguration] B with(nolock) on M.jobid = B.jobid " +
                " Inner join [JobLog] L With(nolock) on L.jobid = B.jobid " +
                " Where[IsBackupFileExistInServer] = 1 and[IsEnabledDeleteBackupFile] = 1  and [DeleteAfterNday] > 2 And[JobExecutionSuccessOrFail] = 1 and len(BackupFileName) > 10 and len(BackupFileLocation) > 2 order by ServerAddress ";


            SqlCommand cmd = new SqlCommand(q, con_SQLPlannerk_DB);

            try
            {
                // The adapter is built from the connection string, so Fill opens and closes its
                // own connection; the shared connection is not used for this read.
                SqlDataAdapter da = new SqlDataAdapter(q, connectionstring_plannerkDB);
                DataSet ds = new DataSet();
                da.Fill(ds);
                DataTable dt = ds.Tables[0];
                // An empty result skips the loop, and only the disposal and the finally block run.
                if (dt.Rows.Count > 0)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        string JobID = dr["JobID"].ToString();
                        short JobType = Convert.ToInt16(dr["jobtype"]);
                        UserID = dr["UserID"].ToString();
                        ServerAddress = dr["ServerAddress"].ToString();
                        PWD = dr["PWD"].ToString();
                        DBName = dr["DBName"].ToString();
                        string JobName = dr["JobName"].ToString();
                        BackupFileName = dr["BackupFileName"].ToString();
                        BackupFileLocation = dr["BackupFileLocation"].ToString();
                        // Convert.ToDateTime throws on a NULL column, which is caught by the outer
                        // catch. That ends the loop for all remaining rows, not only this one.
                        CreateDatetime = Convert.ToDateTime(dr["CreateDatetime"]);
                        Boolean IsBackupFileExistInServer = Convert.ToBoolean(dr["IsBackupFileExistInServer"]);
                        string JobExecutionStatusEmailRecepient = dr["JobExecutionStatusEmailRecepient"].ToString();
                        Boolean IsEnabledDeleteBackupFile = Convert.ToBoolean(dr["IsEnabledDeleteBackupFile"]);
                        // The retention is parsed from its text form; a non-numeric value also
                        // reaches the outer catch and stops the loop.
                        DeleteAfterNday = Convert.ToInt32(dr["DeleteAfterNday"].ToString());
                        LogFileID = dr["LogFileID"].ToString();


                        // The raw PWD read above is replaced by its decrypted form from
                        // CryptoEngine.Decrypt with CredentialKey, and only this decrypted value
                        // goes into the remote connection string.
                        PWD = CryptoEngine.Decrypt(dr["PWD"].ToString(), CryptoEngine.CredentialKey);

                        // condition to meet delete after nday setting
                        if ((Convert.ToInt32((DateTime.Now.Date - CreateDatetime.Date).TotalDays)) > DeleteAfterNday)
                        {
                            // The age test uses whole calendar days and ignores the time of day,
                            // and it needs the age to be strictly greater than the retention. With
                            // retention 90, a file created 91 days ago is deleted and one created
                            // 90 days ago is kept. Errors inside this try are caught per row, so
                            // one unreachable server does not stop the others.
                            try
                            {
                                // Uses SQL Server authentication only, with the stored user and
                                // the decrypted password, and the job's own database as the
                                // initial catalog.
                                string conn_str = string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3};", ServerAddress.ToString(), DBName.ToString(), UserID.ToString(), PWD.ToString());
                                // The retention is embedded as digits from an int, and the cutoff
                                // date is computed on the remote server with its own GetDate(), so
                                // the remote clock sets the cutoff. The path travels as a
                                // parameter, not as text in the script.
                                string _script = "DECLARE @DeleteDate datetime; SET @DeleteDate = DateAdd(day, -" + DeleteAfterNday.ToString() + ", GetDate()); EXECUTE master.sys.xp_delete_file 0, @BackupFilePath, N'bak', @DeleteDate, 0";
                                using (SqlConnection _con = new SqlConnection(conn_str))
                                {
                                    using (SqlCommand _cmd = new SqlCommand(_script, _con))
                                    {
                                        // The path is a plain concatenation, so BackupFileLocation
                                        // must end with a folder separator. For example,
                                        // "D:\Backups\" plus "db.bak" gives "D:\Backups\db.bak".
                                        _cmd.Parameters.AddWithValue("@BackupFilePath", BackupFileLocation + BackupFileName);
                                        if (_con.State == ConnectionState.Closed)
                                        {
                                            _con.Open();
                                        }
                                        _cmd.ExecuteNonQuery();
                                        _cmd.Dispose();
                                        if (_con.State == ConnectionState.Open)
                                        {
                                            _con.Close();
                                            _con.Dispose();
                                        }


                                        // updating log table
                                        if (con_SQLPlannerk_DB.State == ConnectionState.Closed)
                                        {
                                            // This point is reached only when the remote delete
                                            // returned without an exception. If it throws, the
                                            // inner catch skips this update, the row stays flagged
                                            // as present and it is picked up again on the next
                                            // run.
                                            con_SQLPlannerk_DB.Open();
                                        }
                                        // The update runs on the shared connection, which was
                                        // opened just before and is closed right after. Each row
                                        // therefore makes its own round of open, execute and
                                        // close.
                                        SqlCommand _cmd_update = new SqlCommand(_text_update, con_SQLPlannerk_DB);
                                        _cmd_update.Parameters.AddWithValue("@LogFileID", LogFileID);
                                        _cmd_update.ExecuteNonQuery();

                                        if (con_SQLPlannerk_DB.State == ConnectionState.Open)
                                        {
                                            con_SQLPlannerk_DB.Close();
                                        }

                                    }
                                }
                            }
                            catch (Exception ex)
                            { }

                        }

                    }
                }
                // These disposals run only on the success path; the finally block still closes and
                // disposes the shared connection in every case.
                ds.Dispose();
                da.Dispose();
                dt.Dispose();
            }
            catch(Exception ex)
            { }
            finally
            {
                // The finally block guarantees that the shared connection is closed and disposed
                // even when the read or the loop failed.
                if (con_SQLPlannerk_DB.State == ConnectionState.Open)
                {
                    con_SQLPlannerk_DB.Close();
                }
                con_SQLPlannerk_DB.Dispose();
            }

        }


        /// <summary>
        /// Looks up one active AlertMe job by id and builds a batch that deletes old extended event
        /// files for it on the monitored server. The batch runs only when the application setting
        /// reads YES, and every outcome is written to a tracking file.
        /// </summary>
        public static void Delete_ExtendedEvent_File(string Jobid, string _ex_File_type)
        {
            string _Cmd_Sql="";
            string ServerAddress = "";
            string UserID = "";
            string DBName = "";
            string PWD = "";
            string Extended_Event_File_Drive_Location = "";
            string ENABLE_IF_DISABLED_XP_CMDSHELL = "";
            string Login_Authentication_Type = "";

            // The LogFilePath setting is joined by plain concatenation, so it must end with a
            // folder separator for the tracking file to land inside that folder.
            string TrackingFilePath = ConfigurationManager.AppSettings["LogFilePath"] + "ExEv_TempFile_DelDetails.txt";
            string connectionstring = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            // The scalar subquery reads the xp_cmdshell flag from ApplicationConfiguration and
            // returns the same value on every row; if more than one configuration row matches, SQL
            // Server raises an error. The outer filter keeps only rows that are not deleted for
            // this job.
            string _Sql = "Select [ServerAddress],[UserID],[PWD],[DBName],[Extended_Event_File_Drive_Location],"+
                "   (select val as ENABLE_IF_DISABLED_XP_CMDSHELL " +
                " from ApplicationConfiguration with(nolock) " +
                " where Keys = 'ENABLE_IF_DISABLED_XP_CMDSHELL' and ParameterDetails = 'DELETE_EXT_EVENT_OLD_FILE_USING_XP_CMD_SHELL') ENABLE_IF_DISABLED_XP_CMDSHELL ," +
                " Login_Authentication_Type " +
                " From [JobMaster] m with(nolock) " +
                " inner join AlertMe A with(nolock) on M.jobid = A.jobid " +
                " Where A.JobID = @Jobid and A.IsDeleted = 0  ";

            using (SqlConnection con = new SqlConnection(connectionstring))
            {
                using (SqlCommand cmd = new SqlCommand(_Sql, con))
                {
                    if (con.State == ConnectionState.Closed)
                    {
                        con.Open();
                    }
                    cmd.CommandType = CommandType.Text;
                    // The job id is bound as an NVarChar parameter, so its text never becomes part
                    // of the lookup SQL.
                    cmd.Parameters.Add("@Jobid", SqlDbType.NVarChar).Value = Jobid;

                    SqlDataReader rdr = cmd.ExecuteReader();
                    // Only the first matching row is used. If there is none, all locals stay at
                    // their initial values, the flag does not equal YES, and the method logs that
                    // the condition was not met.
                    if (rdr.Read())
                    {
                        if (rdr.HasRows)
                        {
                            ServerAddress = rdr[0].ToString();
                            UserID = rdr[1].ToString();
                            PWD = rdr[2].ToString();
                            DBName = rdr[3].ToString();
                            Extended_Event_File_Drive_Location = rdr[4].ToString();
                            ENABLE_IF_DISABLED_XP_CMDSHELL = rdr[5].ToString();

                            Login_Authentication_Type = rdr[6].ToString();
                            // The stored password is decrypted before it is used in the remote
                            // connection string below.
                            PWD = CryptoEngine.Decrypt(PWD.ToString(), CryptoEngine.CredentialKey);

                        }
                        rdr.Close();
                        rdr.Dispose();
                    }
                }


                // The batch records the current values of 'show advanced options' and xp_cmdshell,
                // turns on each one only if it was 0, and at the end turns off only those it
                // turned on. It lists the files in the fixed folder on the given drive letter with
                // xp_dirtree and with a dir command through xp_cmdshell. It keeps the files whose
                // names contain the job id without hyphens and the file type, removes every file
                // that shares one of the two newest timestamps, and deletes the rest one by one
                // with del.
                _Cmd_Sql = " begin " +
                             "  declare @prevAdvancedOptions int declare @prevXpCmdshell int " +
                             " select @prevAdvancedOptions = cast(value_in_use as int) from sys.configurations where name = 'show advanced options' " +
                             "  select @prevXpCmdshell = cast(value_in_use as int) from sys.configurations where name = 'xp_cmdshell' " +
                             "  if (@prevAdvancedOptions = 0) " +
                             "                    begin exec sp_configure 'show advanced options', 1 " +
                             "  reconfigure WITH OVERRIDE; end " +
                             "  if (@prevXpCmdshell = 0) " +
                             "                    begin exec sp_configure 'xp_cmdshell', 1   " +
                             " reconfigure WITH OVERRIDE; end " +
                             "  declare @path       varchar(555) = '" + Extended_Event_File_Drive_Location.ToString().Replace("'", "''") + ":\\SQLPlanner_dir_Deadlock_detect\\' declare @files      table ([subdirectory] varchar(555), [depth] int, [file] int)" +
                             "   " +
                                "  insert into     @files exec master..xp_dirtree @path, 1, 1; delete from @files where[file] = 0 " +
                             "   " +
                                    "if object_id('tempdb..#SQLPlanner_import_folder') is not null" +
                                    "  drop table #SQLPlanner_import_folder" +
                                 "	create table #SQLPlanner_import_folder" +
                                 "  ([file_info] nvarchar(555)) " +
                             "   " +
                                " declare @dir nvarchar(1000) = 'dir '+@path+'*.*'" +
                             "   " +
                                "  Insert into     #SQLPlanner_import_folder exec xp_cmdshell @dir" +

                             "	delete from     #SQLPlanner_import_folder where [file_info] is null " +
                             "	delete from     #SQLPlanner_import_folder where [file_info] like '%dir%' " +
                             "	delete from     #SQLPlanner_import_folder where [file_info] like '%volume%' " +
                             "	delete from     #SQLPlanner_import_folder where [file_info] like '%bytes%' " +


                             " if object_id('tempdb..#SQLPlanner_files_found') is not null" +
                             " drop table #SQLPlanner_files_found" +
                             " create table    #SQLPlanner_files_found" +
                             " ([create_date] nvarchar(100), [file_name] nvarchar(1000))" +
                             " declare @compile_list       varchar(max)" +
                             " set @compile_list = ''" +
                             " select @compile_list = @compile_list + " +
                             "'insert into #SQLPlanner_files_found " +
                             " ([create_date], [file_name])" +
                             " select  left([file_info], 20) " +
                             " , ''' + [subdirectory] + ''' from #SQLPlanner_import_folder where [file_info] like ''%' + [subdirectory] + '%'';' + char(10)" +
                             " from @files" +
                             "  exec    (@compile_list)" +

                          "   " +

                             "if object_id('tempdb..#SQLPlanner_ex_ev_file_to_del') is not null" +
                             "	drop table #SQLPlanner_ex_ev_file_to_del " +
                             " create table #SQLPlanner_ex_ev_file_to_del (id int identity(1,1) , create_date datetime,file_names nvarchar(1000))" +
                             " insert into #SQLPlanner_ex_ev_file_to_del(create_date,file_names) " +
                             "   select  " +
                             "    cast(substring([create_date], 7, 4) + '-' + substring([create_date],4,2)+'-' + substring([create_date],1,2) " +
                             "	+' ' + substring([create_date],13,2) +':' + substring([create_date],16,2)+':00' as datetime) CreateDate	,[file_name] " +
                              " from   #SQLPlanner_files_found " +
                             "	where   [file_name] like '%" + Jobid.ToString().Replace("-", "").Replace("'", "''") + "%' and [file_name] like '%" + _ex_File_type.ToString().Replace("'", "''") + "%'" +


                             " delete from #SQLPlanner_ex_ev_file_to_del where create_date in (select top 2 create_date from #SQLPlanner_ex_ev_file_to_del order by [create_date] desc) " +
                             " DECLARE @Counter INT , @MaxId INT, @FileName NVARCHAR(1000)='',@cmd NVARCHAR(MAX) ='' " +
                             "         SELECT @Counter = min(Id), @MaxId = max(Id) FROM #SQLPlanner_ex_ev_file_to_del  " +
                             "	   WHILE(@Counter <= @MaxId) " +
                             "			BEGIN " +
                             "             SELECT @FileName = file_names FROM #SQLPlanner_ex_ev_file_to_del   where id = @Counter  " +
                             "				IF len(@FileName) > 5" +
                             "                   Begin " +
                             "                   set @cmd = 'xp_cmdshell ''del \"' + @path + @FileName + '\"'''; " +
                             "                   exec(@cmd) " +
                             "                   END " +
                             "             SET @Counter = @Counter + 1 " +
                             "             END " +
                             " if object_id('tempdb..#SQLPlanner_files_found') is not null " +
                             "		drop table      #SQLPlanner_files_found" +
                             " if object_id('tempdb..#SQLPlanner_import_folder') is not null " +
                             "      drop table      #SQLPlanner_import_folder" +
                             " if object_id('tempdb..#SQLPlanner_ex_ev_file_to_del') is not null  " +
                             "  drop table      #SQLPlanner_ex_ev_file_to_del" +
                             " if (@prevXpCmdshell = 0) begin exec sp_configure 'xp_cmdshell', 0   " +
                             "  reconfigure WITH OVERRIDE; end if (@prevAdvancedOptions = 0) begin exec sp_configure 'show advanced options', 0   " +
                             " reconfigure WITH OVERRIDE; end end ";
                
                
                // The comparison is exact and case-sensitive, so any value other than YES,
                // including a missing setting, goes to the logging-only branch.
                if (ENABLE_IF_DISABLED_XP_CMDSHELL== "YES")
                {
                    try
                    {

                        // SQL Server authentication is the default and is kept for any
                        // unrecognised type. The two Azure and Windows integrated branches leave
                        // out the user and password and rely on the identity the process runs
                        // under.
                        string conn_str = string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3};", ServerAddress.ToString(), DBName.ToString(), UserID.ToString(), PWD.ToString());
                        if (Login_Authentication_Type.ToString() == "SQL Server Authentication")
                        {
                            conn_str = string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3};", ServerAddress.ToString(), DBName.ToString(), UserID.ToString(), PWD.ToString());
                        }
                        else if (Login_Authentication_Type.ToString() == "Azure Active Directory - Password")
                        {
                            conn_str = string.Format("Data Source={0};Authentication=Active Directory Password; Initial Catalog={1}; User ID={2};Password={3};", ServerAddress.ToString(), DBName.ToString(), UserID.ToString(), PWD.ToString());
                        }
                        else if (Login_Authentication_Type.ToString() == "Azure Active Directory - Integrated")
                        {
                            conn_str = string.Format("Data Source={0}; Authentication=Active Directory Integrated; Initial Catalog={1}; ", ServerAddress.ToString(), DBName.ToString());
                        }
                        else if (Login_Authentication_Type.ToString() == "Windows Authentication")
                        {
                            conn_str = string.Format("Data Source={0}; Integrated Security=true; Initial Catalog={1}; ", ServerAddress.ToString(), DBName.ToString());
                        }
                        using (SqlConnection _con = new SqlConnection(conn_str))
                        {
                            using (SqlCommand _cmd = new SqlCommand(_Cmd_Sql, _con))
                            {
                                if (_con.State == ConnectionState.Closed)
                                {
                                    _con.Open();
                                }
                                // No CommandTimeout is set, so the whole listing and delete batch
                                // must finish within SqlCommand's default timeout.
                                _cmd.ExecuteNonQuery();
                                _cmd.Dispose();                                
                                // This entry means the batch returned without an exception. It
                                // does not confirm that any file matched or was deleted.
                                LogWriter.LogWrite("\r" + DateTime.Now.ToString()
                                                        + " JobId - " + Jobid.ToString() 
                                                        + " , File Type to delete - " + _ex_File_type.ToString()                                                        
                                                        + ", - File Delete Command executed."
                                                        , TrackingFilePath);


                                if (_con.State == ConnectionState.Open)
                                {
                                    _con.Close();
                                    _con.Dispose();
                                }
                                // The outer lookup connection is closed only on this success path;
                                // on the error path the enclosing using disposes it.
                                if (con.State == ConnectionState.Open)
                                {
                                    con.Close();
                                    con.Dispose();
                                }

                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure while connecting or running the batch is logged with its
                        // message, and the method returns normally.
                        LogWriter.LogWrite("\r" + DateTime.Now.ToString()
                                                        + " JobId - " + Jobid.ToString()
                                                        + " , File Type to delete - " + _ex_File_type.ToString()
                                                        + ", Error : " + ex.Message.ToString()
                                                        , TrackingFilePath);
                    }
                }
                else
                {
                    LogWriter.LogWrite("\r" + DateTime.Now.ToString()
                                                        + " JobId - " + Jobid.ToString()
                                                        + " , File Type to delete - " + _ex_File_type.ToString()
                                                        + ", - File Delete condition didn't meet."
                                                        , TrackingFilePath);

                }
            }
        }


        /// <summary>
        /// Works like Delete_ExtendedEvent_File but for audit files. The folder comes from the
        /// remote server's file audit named SQLPlanner_ServerAudit, and files are picked by that
        /// audit name, not by job id. The _ex_File_type value appears only in the log text, and the
        /// connection always uses SQL Server authentication.
        /// </summary>
        public static void Delete_SQLAudit_File(string Jobid, string _ex_File_type)
        {
            string _Cmd_Sql = "";
            string ServerAddress = "";
            string UserID = "";
            string DBName = "";
            string PWD = "";            
            string ENABLE_IF_DISABLED_XP_CMDSHELL = "";
            string connectionstring = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            // The audit cleanup writes to its own tracking file next to the extended event one;
            // LogFilePath again needs a trailing separator.
            string TrackingFilePath = ConfigurationManager.AppSettings["LogFilePath"] + "Audit_TempFile_DelDetails.txt";
            // Same lookup as the extended event cleanup but without the authentication type
            // column, since this method always connects with SQL Server authentication.
            string _Sql = "Select [ServerAddress],[UserID],[PWD],[DBName],[Extended_Event_File_Drive_Location]," +
                "   (select val as ENABLE_IF_DISABLED_XP_CMDSHELL " +
                " from ApplicationConfiguration with(nolock) " +
                " where Keys = 'ENABLE_IF_DISABLED_XP_CMDSHELL' and ParameterDetails = 'DELETE_EXT_EVENT_OLD_FILE_USING_XP_CMD_SHELL') ENABLE_IF_DISABLED_XP_CMDSHELL " +                
                " From [JobMaster] m with(nolock) " +
                " inner join AlertMe A with(nolock) on M.jobid = A.jobid " +
                " Where A.JobID = @Jobid and A.IsDeleted = 0  ";

            using (SqlConnection con = new SqlConnection(connectionstring))
            {
                using (SqlCommand cmd = new SqlCommand(_Sql, con))
                {
                    if (con.State == ConnectionState.Closed)
                    {
                        con.Open();
                    }
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.Add("@Jobid", SqlDbType.NVarChar).Value = Jobid;

                    SqlDataReader rdr = cmd.ExecuteReader();
                    if (rdr.Read())
                    {
                        if (rdr.HasRows)
                        {
                            ServerAddress = rdr[0].ToString();
                            UserID = rdr[1].ToString();
                            PWD = rdr[2].ToString();
                            DBName = rdr[3].ToString();
                            String Extended_Event_File_Drive_Location= rdr[4].ToString();
                            ENABLE_IF_DISABLED_XP_CMDSHELL = rdr[5].ToString();                            
                            // Decrypted here so that the later connection string receives the
                            // usable password.
                            PWD = CryptoEngine.Decrypt(PWD.ToString(), CryptoEngine.CredentialKey);

                        }
                        rdr.Close();
                        rdr.Dispose();
                    }
                }                
                // In this batch, @path comes from sys.server_file_audits; if no audit with that
                // name exists, @path stays empty and the listings find nothing under it. The first
                // 20 characters of each dir line are read as the date: day at positions 1–2, month
                // at 4–5, year at 7–10, hour at 13–14 and minute at 16–17. This assumes a
                // day-first layout, and a different layout makes the datetime cast fail the whole
                // batch. A file whose name contains dir, volume or bytes is filtered out with the
                // dir header lines and is never deleted.
                _Cmd_Sql = " begin " +
                             "  declare @prevAdvancedOptions int declare @prevXpCmdshell int " +
                             " select @prevAdvancedOptions = cast(value_in_use as int) from sys.configurations where name = 'show advanced options' " +
                             "  select @prevXpCmdshell = cast(value_in_use as int) from sys.configurations where name = 'xp_cmdshell' " +
                             "  if (@prevAdvancedOptions = 0) " +
                             "                    begin exec sp_configure 'show advanced options', 1 " +
                             "  reconfigure WITH OVERRIDE; end " +
                             "  if (@prevXpCmdshell = 0) " +
                             "                    begin exec sp_configure 'xp_cmdshell', 1   " +
                             " reconfigure WITH OVERRIDE; end " +
                             "  declare @path       varchar(555) = '' " +
                             "SELECT  @path= log_file_path   FROM sys.server_file_audits where name = 'SQLPlanner_ServerAudit'"+
                             "  declare @files      table ([subdirectory] varchar(555), [depth] int, [file] int)" +
                             "   " +

                                "  insert into     @files exec master..xp_dirtree @path, 1, 1; delete from @files where[file] = 0 " +
                             "   " +
                                    "if object_id('tempdb..#SQLPlanner_import_folder') is not null" +
                                    "  drop table #SQLPlanner_import_folder" +
                                 "	create table #SQLPlanner_import_folder" +
                                 "  ([file_info] nvarchar(555)) " +
                             "   " +
                                " declare @dir nvarchar(1000) = 'dir '+@path+'*.*'" +
                             "   " +
                                "  Insert into     #SQLPlanner_import_folder exec xp_cmdshell @dir" +

                             "	delete from     #SQLPlanner_import_folder where [file_info] is null " +
                             "	delete from     #SQLPlanner_import_folder where [file_info] like '%dir%' " +
                             "	delete from     #SQLPlanner_import_folder where [file_info] like '%volume%' " +
                             "	delete from     #SQLPlanner_import_folder where [file_info] like '%bytes%' " +


                             " if object_id('tempdb..#SQLPlanner_files_found') is not null" +
                             " drop table #SQLPlanner_files_found" +
                             " create table    #SQLPlanner_files_found" +
                             " ([create_date] nvarchar(100), [file_name] nvarchar(1000))" +
                             " declare @compile_list       varchar(max)" +
                             " set @compile_list = ''" +
                             " select @compile_list = @compile_list + " +
                             "'insert into #SQLPlanner_files_found " +
                             " ([create_date], [file_name])" +
                             " select  left([file_info], 20) " +
                             " , ''' + [subdirectory] + ''' from #SQLPlanner_import_folder where [file_info] like ''%' + [subdirectory] + '%'';' + char(10)" +
                             " from @files" +
                             "  exec    (@compile_list)" +

                          "   " +

                             "if object_id('tempdb..#SQLPlanner_ex_ev_file_to_del') is not null" +
                             "	drop table #SQLPlanner_ex_ev_file_to_del " +
                             " create table #SQLPlanner_ex_ev_file_to_del (id int identity(1,1) , create_date datetime,file_names nvarchar(1000))" +
                             " insert into #SQLPlanner_ex_ev_file_to_del(create_date,file_names) " +
                             "   select  " +
                             "    cast(substring([create_date], 7, 4) + '-' + substring([create_date],4,2)+'-' + substring([create_date],1,2) " +
                             "	+' ' + substring([create_date],13,2) +':' + substring([create_date],16,2)+':00' as datetime) CreateDate	,[file_name] " +
                              " from   #SQLPlanner_files_found " +
                             "	where  [file_name] like '%SQLPlanner_ServerAudit%'" +


                             " delete from #SQLPlanner_ex_ev_file_to_del where create_date in (select top 2 create_date from #SQLPlanner_ex_ev_file_to_del order by [create_date] desc) " +
                             " DECLARE @Counter INT , @MaxId INT, @FileName NVARCHAR(1000)='',@cmd NVARCHAR(MAX) ='' " +
                             "         SELECT @Counter = min(Id), @MaxId = max(Id) FROM #SQLPlanner_ex_ev_file_to_del  " +
                             "	   WHILE(@Counter <= @MaxId) " +
                             "			BEGIN " +
                             "             SELECT @FileName = file_names FROM #SQLPlanner_ex_ev_file_to_del   where id = @Counter  " +
                             "				IF len(@FileName) > 5" +
                             "                   Begin " +
                             "                   set @cmd = 'xp_cmdshell ''del \"' + @path + @FileName + '\"'''; " +
                             "                   exec(@cmd) " +
                             "                   END " +
                             "             SET @Counter = @Counter + 1 " +
                             "             END " +
                             " if object_id('tempdb..#SQLPlanner_files_found') is not null " +
                             "		drop table      #SQLPlanner_files_found" +
                             " if object_id('tempdb..#SQLPlanner_import_folder') is not null " +
                             "      drop table      #SQLPlanner_import_folder" +
                             " if object_id('tempdb..#SQLPlanner_ex_ev_file_to_del') is not null  " +
                             "  drop table      #SQLPlanner_ex_ev_file_to_del" +
                             " if (@prevXpCmdshell = 0) begin exec sp_configure 'xp_cmdshell', 0   " +
                             "  reconfigure WITH OVERRIDE; end if (@prevAdvancedOptions = 0) begin exec sp_configure 'show advanced options', 0   " +
                             " reconfigure WITH OVERRIDE; end end ";

                // The complete batch text is logged before the flag is checked, so every call
                // records the script even when it will not run.
                LogWriter.LogWrite("\r" + DateTime.Now.ToString()
                                      + " JobId - " + Jobid.ToString()
                                      + " , File Type to delete - " + _ex_File_type.ToString()
                                      + " Query to delete - " + _Cmd_Sql.ToString()                                      
                                      , TrackingFilePath);

                // Same exact, case-sensitive YES test as the extended event cleanup; anything else
                // only logs.
                if (ENABLE_IF_DISABLED_XP_CMDSHELL == "YES")
                {       
                    
                    try
                    {
                        // The connection always uses SQL Server authentication with the decrypted
                        // stored password.
                        string conn_str = string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3};", ServerAddress.ToString(), DBName.ToString(), UserID.ToString(), PWD.ToString());

                        using (SqlConnection _con = new SqlConnection(conn_str))
                        {
                            using (SqlCommand _cmd = new SqlCommand(_Cmd_Sql, _con))
                            {
                                if (_con.State == ConnectionState.Closed)
                                {
                                    _con.Open();
                                }
                                // No CommandTimeout is set, so the batch runs under SqlCommand's
                                // default timeout.
                                _cmd.ExecuteNonQuery();
                                _cmd.Dispose();
                                
                                if (_con.State == ConnectionState.Open)
                                {
                                    _con.Close();
                                    _con.Dispose();
                                }

                                // Logged once the batch has returned without an exception; the
                                // batch itself reports nothing about how many files it removed.
                                LogWriter.LogWrite("\r" + DateTime.Now.ToString()
                                                                        + " JobId - " + Jobid.ToString()
                                                                        + " , File Type to delete - " + _ex_File_type.ToString()
                                                                        + ", - File Delete Command executed."
                                                                        , TrackingFilePath);

                                if (con.State == ConnectionState.Open)
                                {
                                    con.Close();
                                    con.Dispose();
                                }                                

                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Connection or batch failures are logged with their message instead of
                        // being raised.
                        LogWriter.LogWrite("\r" + DateTime.Now.ToString()
                                                        + " JobId - " + Jobid.ToString()
                                                        + " , File Type to delete - " + _ex_File_type.ToString()
                                                        + ", Error : " + ex.Message.ToString()
                                                        , TrackingFilePath);
                    }
                }
                else
                {
                    LogWriter.LogWrite("\r" + DateTime.Now.ToString()
                                                        + " JobId - " + Jobid.ToString()
                                                        + " , File Type to delete - " + _ex_File_type.ToString()
                                                        + ", - File Delete condition didn't meet."
                                                        , TrackingFilePath);

                }
            }
        }

        

        /// <summary>
        /// Runs the usp_query_plan_mining stored procedure on the central database for one job and
        /// module type. Errors are logged to the file_path passed in and are not raised to the
        /// caller.
        /// </summary>
        public static void Query_Mining_Process(string JobID, string ModuleType, string file_path)
        {

            string connectionstring_plannerkDB = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            using (SqlConnection con_SQLPlannerk_DB = new SqlConnection(connectionstring_plannerkDB))
            {
                string _text_update = "exec [usp_query_plan_mining] @JobID,@ModuleType ";
                try
                {
                    if (con_SQLPlannerk_DB.State == ConnectionState.Closed)
                    {
                        con_SQLPlannerk_DB.Open();
                    }
                    SqlCommand _cmd_update = new SqlCommand(_text_update, con_SQLPlannerk_DB);
                    // CommandTimeout is in seconds, so 6000 allows the procedure up to 100
                    // minutes.
                    _cmd_update.CommandTimeout =6000 ;
                    _cmd_update.Parameters.AddWithValue("@JobID", JobID);
                    // A null ModuleType is sent as DBNull. A parameter whose Value is plain null
                    // would not be sent at all, and the procedure call would fail for the missing
                    // argument.
                    _cmd_update.Parameters.AddWithValue("@ModuleType", (object)ModuleType ?? DBNull.Value);
                    // The text is an EXEC statement with named placeholders, so Text mode still
                    // binds both parameters by name.
                    _cmd_update.CommandType = CommandType.Text;
                    _cmd_update.ExecuteNonQuery();
                     if (con_SQLPlannerk_DB.State == ConnectionState.Open)
                     {
                        con_SQLPlannerk_DB.Close();
                        con_SQLPlannerk_DB.Dispose();
                     }
                }
                catch (Exception ex)
                {
                     // The log entry records the job id, the module type and the exception
                     // message.
                     LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + "Query Mining process error for JobID - "+ JobID+" , Query Mining type - "+ ModuleType+", Error - " + ex.Message.ToString()
                                       , file_path);

                    if (con_SQLPlannerk_DB.State == ConnectionState.Open)
                    {
                        con_SQLPlannerk_DB.Close();
                        con_SQLPlannerk_DB.Dispose();
                    }
                }


            }
                


        }

        /// <summary>
        /// In ALL_FILES mode, every file in the folder that is more than 5 days old is deleted; the
        /// threshold is fixed in code. In SINGLE mode, one named file is deleted if it exists. Any
        /// other mode value does nothing, and a null mode throws inside the try and is ignored.
        /// </summary>
        public static void DeleteAppLogFileAfterNdays(string ALL_FILES_OR_SINGLE, string path, string FileName = "")
        {
            try
            {
                if (ALL_FILES_OR_SINGLE.ToString() == "ALL_FILES")
                {
                    DateTime _today = DateTime.Now;
                    System.IO.DirectoryInfo folderInfo = new System.IO.DirectoryInfo(path);
                    // A missing or unreadable folder makes GetFiles throw, which the outer catch
                    // ignores, so nothing is deleted.
                    foreach (System.IO.FileInfo fi in folderInfo.GetFiles())
                    {
                        try
                        {
                            // The local current time minus the file's UTC creation date at
                            // midnight is truncated to whole days. A file whose UTC creation date
                            // is 6 days back gives 6 or more and is deleted; one 5 days back gives
                            // 5 and is kept.
                            var diff = _today - fi.CreationTimeUtc.Date;
                            if (diff.Days > 5)
                            {
                                // Each delete has its own try, so a locked or read-only file is
                                // skipped and the loop goes on to the next file.
                                fi.Delete();
                            }
                        }
                        catch (Exception ex)
                        { }
                    }
                }
                else if (ALL_FILES_OR_SINGLE.ToString() == "SINGLE")
                {
                    // The file name is combined with the folder path, and the existence check
                    // avoids an exception when the file is already gone.
                    if (System.IO.File.Exists(System.IO.Path.Combine(path, FileName)))
                    {
                        System.IO.File.Delete(System.IO.Path.Combine(path, FileName));
                    }
                }
            }
            catch (Exception ex)
            { }


        }


        /// <summary>
        /// Returns the job's 1-based position among all JobMaster rows ordered by CreateDate,
        /// newest first. With three jobs, the newest returns 1 and the oldest returns 3. When the
        /// job is not found, or on any error, it returns the initial 1.
        /// </summary>
        public static int Trial_Total_JobCount_Validation(string JobID)
        {
            int i = 1;
            string connectionstring_plannerkDB = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            using (SqlConnection con_SQLPlannerk_DB = new SqlConnection(connectionstring_plannerkDB))
            {
                // ROW_NUMBER is computed over the whole table before the filter by JobID, so the
                // number reflects the job's rank among all jobs, not among the filtered rows.
                string _text_update = "select * from (select (ROW_NUMBER() over ( order by CreateDate desc)) row_num,JobID from JobMaster with(nolock)) a " +
                    " where JobID = @JobID ";
                try
                {
                    if (con_SQLPlannerk_DB.State == ConnectionState.Closed)
                    {
                        con_SQLPlannerk_DB.Open();
                    }
                    SqlCommand _cmd_update = new SqlCommand(_text_update, con_SQLPlannerk_DB);
                    _cmd_update.Parameters.AddWithValue("@JobID", JobID);
                    _cmd_update.CommandType = CommandType.Text;

                    SqlDataReader rdr = _cmd_update.ExecuteReader();
                    if (rdr.Read())
                    {
                        // row_num is the first column of the derived table, hence index 0.
                        // ROW_NUMBER yields a bigint and Convert.ToInt16 overflows above 32767;
                        // the catch then leaves the result at 1.
                        i = Convert.ToInt16(rdr[0]);
                        
                        rdr.Close();
                        rdr.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    if (con_SQLPlannerk_DB.State == ConnectionState.Open)
                    {
                        con_SQLPlannerk_DB.Close();
                        con_SQLPlannerk_DB.Dispose();
                    }
                }


            }
            return i;


        }


        /// <summary>
        /// Builds and returns T-SQL text only; nothing is executed here. The optional prefix drops
        /// an existing database of that name. The main part reads the backup's file list and
        /// restores it with every data and log file moved to the given directory. The directory is
        /// used as a direct prefix, so it must end with a separator.
        /// </summary>
        public static string PrepareRestoreDB_Cmd(string TestServer_DBName, bool TestServer_DropDB_IfExists, string TestServer_RestoreDirectoryPath, string RestoreWithRecovery, string BackupFileName, string BackupFileLocation, string Restore_Verify_Path)
        {
            string Restore_Script = "";

            // The bracketed and escaped form is used wherever the name appears as an identifier in
            // ALTER, DROP and RESTORE.
            string quotedDBName = QuoteDatabaseName(TestServer_DBName.ToString());

            if (TestServer_DropDB_IfExists)
            {
                // The existence test adds brackets only around sys.databases.name, so it matches
                // only when TestServer_DBName itself is bracketed. "[Sales]" matches a database
                // named Sales, but "Sales" does not. Single-user mode with immediate rollback
                // disconnects other sessions before the drop, and the two-second waits sit around
                // the drop.
                Restore_Script = "use [master] " +
                                    "if exists (select name from sys.databases where '['+upper(name)+']' =upper('" + TestServer_DBName.ToString().Replace("'", "''") + "') ) " +
                                    " begin " +
                                    "ALTER DATABASE " + quotedDBName + " SET SINGLE_USER WITH ROLLBACK IMMEDIATE " +
                                    "waitfor delay '00:00:02' Drop database " + quotedDBName + " waitfor delay '00:00:02' end ";
            }

            // Quotes are made fourfold because each value lands inside a literal that is then
            // spliced into an EXEC string. O'B becomes O''''B in the script, O''B in the variable
            // and O'B in the executed RESTORE. The same path serves both FILELISTONLY and the
            // restore source.
            Restore_Script = Restore_Script +
                " Declare @Restore_Verify_Path NVARCHAR(1000)= N'" + Restore_Verify_Path.ToString().Replace("'", "''''") + "' " +
                " DECLARE @Path NVARCHAR(1000)= N'" + Restore_Verify_Path.ToString().Replace("'", "''''") + "', " +
                "  @RestoreDataPath NVARCHAR(max)= '" + TestServer_RestoreDirectoryPath.ToString().Replace("'", "''''") + "'   " +
                ",@RestoreLogPath NVARCHAR(max)= '" + TestServer_RestoreDirectoryPath.ToString().Replace("'", "''''") + "'  " +
                "Declare @DBName Nvarchar(100) = N'" + TestServer_DBName.ToString().Replace("'", "''") + "' " +
                " Create Table #TABLERestoreCK (LogicalName VARCHAR(128) , [PhysicalName] VARCHAR(128) ,   " +
                " [Type] VARCHAR ,  [FileGroupName] VARCHAR(128) , [Size] VARCHAR(128) ,  [MaxSize] VARCHAR(128) , [FileId] VARCHAR(128) ,  " +
                " [CreateLSN] VARCHAR(128) ,   [DropLSN] VARCHAR(128) ,  [UniqueId] VARCHAR(128) , [ReadOnlyLSN] VARCHAR(128) " +
                ",[ReadWriteLSN] VARCHAR(128) ,[BackupSizeInBytes] VARCHAR(128) ," +
                " [SourceBlockSize] VARCHAR(128) ,[FileGroupId] VARCHAR(128),[LogGroupGUID] VARCHAR(128), [DifferentialBaseLSN] VARCHAR(128)," +
                "[DifferentialBaseGUID] VARCHAR(128) , [IsReadOnly] VARCHAR(128) , [IsPresent] VARCHAR(128) , [TDEThumbprint] VARCHAR(128) ) " +
                "  if (SELECT CAST(SERVERPROPERTY('ProductMajorVersion')  AS INT)) >=13 " +" alter Table #TABLERestoreCK add SnapshotUrl VARCHAR(528) "+
                "   DECLARE @LogicalNameData VARCHAR(128) ,   @LogicalNameLog VARCHAR(128) " +
                "INSERT INTO #TABLERestoreCK EXEC( 'RESTORE FILELISTONLY    FROM DISK=''' + @Restore_Verify_Path + '''   ') " +

                "DECLARE @restoreScript NVARCHAR(max)='RESTORE DATABASE ' +'" + quotedDBName.Replace("'", "''") + "'+' FROM DISK =''' + @Path + '''  WITH FILE = 1 ' " +
                " SELECT @restoreScript +=CHAR(10) + " +
                " ' ,MOVE  ''' +  REPLACE(LogicalName, '''', '''''') + ''' TO ''' +   @RestoreDataPath  + REPLACE(LogicalName, '''', '''''') + REPLACE(RIGHT(PhysicalName,4), '''', '''''') + '''' " +
                "   FROM #TABLERestoreCK     " +
                " WHERE Type = 'D' " +
                "SELECT @restoreScript += ' ,MOVE  ''' +  REPLACE(LogicalName, '''', '''''') + ''' TO ''' + @RestoreLogPath " +
                " + REPLACE(LogicalName, '''', '''''') + '.ldf''' FROM #TABLERestoreCK   WHERE Type = 'L' " +
                "SET @restoreScript +=         ' , NOUNLOAD " + RestoreWithRecovery.ToString().Replace("'", "''") + ", STATS = 10 ' " +
                "  exec (@restoreScript) ; Drop Table #TABLERestoreCK ; waitfor delay '00:00:01' " +
                "";



            return Restore_Script;


        }

        /// <summary>
        /// Removes one outer bracket pair and undoes its ]] escaping, then escapes every ] and
        /// wraps the result in brackets. Sales becomes [Sales], a]b becomes [a]]b], and [a]]b]
        /// stays [a]]b]. The length check keeps a lone "[" from being read as a bracketed name.
        /// </summary>
        private static string QuoteDatabaseName(string name)
        {
            string inner = name;
            if (inner.Length > 1 && inner.StartsWith("[") && inner.EndsWith("]"))
            {
                inner = inner.Substring(1, inner.Length - 2).Replace("]]", "]");
            }
            return "[" + inner.Replace("]", "]]") + "]";
        }


        /// <summary>
        /// Runs DBCC CHECKDB on one database through SQL Server authentication and tags every
        /// result row with the job and log ids. It hands the rows on for storage in DBCC_Result and
        /// logs success or the error message to file_path.
        /// </summary>
        public static void DBCC_CheckDB(string ServerName, string DefDB, string UserID, string Password, string DBNAME_For_DBCC, string JobID,string file_path,string LogID)
        {
            // An empty name makes Substring throw before the try, so that error goes to the
            // caller. A name starting with "[" loses its first and last characters without
            // checking that the last one is "]", so "[Sales]" becomes "Sales".
            if (DBNAME_For_DBCC.Substring(0, 1) == "[")
            {
                DBNAME_For_DBCC = DBNAME_For_DBCC.Substring(1, (DBNAME_For_DBCC.Length) - 2);
            }

            // The table variable matches the TABLERESULTS column set plus jobid, DBName, LogID and
            // a default timestamp. The UPDATE fills the three tag columns on every row afterwards.
            // The database name is quoted fourfold because it sits inside a literal within the
            // EXEC string, and jobid and LogID must convert to uniqueidentifier or the batch fails
            // into the catch.
            string _sql_query_dbcc = "Declare @dbcc_results TABLE (jobid uniqueidentifier, DBName nvarchar(100)" +
                ",[Error][int],[Level][int],[State][int],[MessageText] nvarchar(max),[RepairLevel][int],[Status][int],[DbId][int],[DbFragId][int]" +
                ",[ObjectId][int],[IndexId][int],[PartitionID][int],[AllocUnitID][int],[RidDbId][int],[RidPruId][int],[File][int],[Page][int]" +
                ",[Slot][int],[RefDbId][int],[RefPruId][int],[RefFile][int],[RefPage][int],[RefSlot][int],[Allocation][int],[TimeStamp][datetime]  DEFAULT(getdate())" +
                ",LogID uniqueidentifier " +
                ") " +
                "  INSERT INTO @dbcc_results(Error, [Level], [State], MessageText, RepairLevel, [Status]" +
                ", DbId, DbFragId, ObjectId, IndexId, PartitionId, AllocUnitId, RidDbId, RidPruId, [File], [Page], Slot, RefDbId, RefPruId, RefFile, RefPage, RefSlot, Allocation) " +
                "  EXEC('dbcc checkdb(''" + DBNAME_For_DBCC.Replace("'", "''''") + "'') with TABLERESULTS, ALL_ERRORMSGS') " +
                "  update @dbcc_results set LogID='"+ LogID.ToString().Replace("'", "''")+"', DBName = '" + DBNAME_For_DBCC.ToString().Replace("'", "''") + "', jobid ='" + JobID.ToString().Replace("'", "''") + "' " +
                "select [jobid]" +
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

            // DefDB only sets the initial catalog for the connection; the database being checked
            // is named inside the DBCC command.
            string conn_str = string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3};", ServerName.ToString(), DefDB.ToString(), UserID.ToString(), Password.ToString());


            try
            {

                SqlDataAdapter da = new SqlDataAdapter(_sql_query_dbcc, conn_str);
                DataSet ds = new DataSet();
                // CommandTimeout is in seconds; 9,990,000 is about 115 days, so in practice a long
                // CHECKDB is not cut off.
                da.SelectCommand.CommandTimeout = 9990000;
                da.Fill(ds);
                DataTable dt = ds.Tables[0];
                // The column names, including jobid and LogID, are what Get_DBCC_Output later
                // joins on when it reads DBCC_Result.
                AlertMethods.CopyDataTableToTable_Insert_Cmd(dt, "DBCC_Result", false);
                // Success is logged only after the rows were handed to the copy routine without an
                // exception.
                LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " SQL server DBCC check db completed on database - " + DBNAME_For_DBCC
                                   , file_path);
                da.Dispose();
                ds.Dispose();
                dt.Dispose();

            }
            catch (Exception e)
            {
                LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " Error while performin dbcc checkdb , Error : " + e.Message.ToString()
                                 , file_path);
            }



        }


        /// <summary>
        /// Returns a newline followed, when a matching row is found, by the DBCC summary text and a
        /// note on where to look. On no row or any error, only the leading newline comes back.
        /// </summary>
        public static string Get_DBCC_Output(string Jobid, string Logid)
        {
            string DBCC_SQLPlanner_Output = Environment.NewLine; ;
            // FOR XML PATH joins every message for a job and log, each prefixed with "-->" and a
            // line feed, and STUFF drops the first character of the joined text. The summary
            // leaves out rows whose Error is 2593 or 8997. FOR XML PATH entity-encodes characters
            // such as & and <, and ISNULL gives 'N/A' when nothing was joined.
            string q1 = "Select top 1 [BackupFileLocation],[BackupFileName],[LogFilePath],isnull(d.DBCC_Full_Output,'N/A') DBCC_Full_Output,isnull(d.DBCC_Summary,'N/A') DBCC_Summary  " +
                " From [JobMaster] M with (nolock) inner join [JobLog] L with (nolock) " +
                " on M.JobID = L.JobID left join " +
                "(SELECT distinct jobid, LogId " +
                ",DBCC_Full_Output = STUFF " +
                " ( " +
                "(SELECT  '--> ' + char(10) + CAST([MessageText] AS NVARCHAR(MAX))  FROM [DBCC_Result] t2 with(nolock)   WHERE t2.jobid = t1.jobid " +
                " and t1.LogId = t2.LogId   FOR XML PATH('')	 ),1,1,'') " +
                ",DBCC_Summary = STUFF " +
                " (  ( SELECT  '--> ' +char(10) +" +
                " CAST([MessageText] AS NVARCHAR(MAX))  FROM [DBCC_Result] t2    with(nolock)       WHERE t2.jobid = t1.jobid " +
                " and t1.LogId = t2.LogId and ERROR not IN (2593, 8997)" +
                " FOR XML PATH('')   ),1,1,''  ) " +
                " FROM [DBCC_Result] t1 with(nolock)) d " +
                " on d.jobid = l.JobID and d.LogId = l.LogFileID where M.IsDeleted = 0 and L.JobID = @Jobid and LogId = @Logid";

          

            string connectionstring_plannerkDB = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            try
            {
                using (SqlConnection con_SQLPlannerk_DB = new SqlConnection(connectionstring_plannerkDB))
                {
                    SqlCommand cmd = new SqlCommand(q1, con_SQLPlannerk_DB);
                    if (con_SQLPlannerk_DB.State == ConnectionState.Closed)
                    {
                        con_SQLPlannerk_DB.Open();
                    }
                    cmd.CommandType = CommandType.Text;
                    // A null id is sent as DBNull; an equality test against NULL matches no row,
                    // so the method returns only the leading newline.
                    cmd.Parameters.AddWithValue("@Jobid", (object)Jobid ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@Logid", (object)Logid ?? DBNull.Value);
                    SqlDataReader rdr = cmd.ExecuteReader();
                    if (rdr.Read())
                    {
                        // Column 4 is DBCC_Summary, the filtered message list, not the full output
                        // in column 3.
                        DBCC_SQLPlanner_Output = DBCC_SQLPlanner_Output + ", if restore to test server enabled, DBCC Summary output : " + rdr[4].ToString()
                                                    + Environment.NewLine
                                                    + "\r \n if it printed error count more than 0  you must look into Log details from SQL Planner > Check Job Log";
                    }
                    rdr.Close();
                    rdr.Dispose();
                    if (con_SQLPlannerk_DB.State == ConnectionState.Open)
                    {
                        con_SQLPlannerk_DB.Close();
                    }
                }
            }
            catch (Exception ex)
            { }

            // Whatever was built before any exception is returned, since the catch above ignores
            // the error.
            return DBCC_SQLPlanner_Output;

        }







    }
}
