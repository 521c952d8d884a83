-- 001_Tables.sql: the tables of the repository database (connection string SQLPlanner_Compact_DB) that the three parts read and write,
-- in their plainest working form (no foreign keys, no indexes beyond a primary key, no triggers); views, functions, procedures and table types come in later files.

-- Alert_CPU_Usage: CPU samples per SQL Server alert job; written by the alert data collector (not in the repo), read by QuestSQLPlanner, SQL_Srvr_Dashboard and ChartMethods.
CREATE TABLE [dbo].[Alert_CPU_Usage] (
    [JobID] nvarchar(50) NULL,
    [SQLCPU_Usage] int NULL,
    [Idle_CPU_Percent] int NULL,
    [IdleCPU_Usage] int NULL,
    [EventDateTime] datetime NULL,
    [CreateDateTime] datetime NULL,
    [ThresholdCategoryName] nvarchar(100) NULL
);
GO

-- Alert_Database_Table_Index_Storage_Detail: table/index storage rows per alert job; no writer in the repo, read by AnalyzeDBHealth (database list and job filter).
CREATE TABLE [dbo].[Alert_Database_Table_Index_Storage_Detail] (
    [JobID] nvarchar(50) NULL,
    [DBNAME] nvarchar(128) NULL
);
GO

-- Alert_DBSIZE: database size samples per alert job; no writer in the repo, read by AnalyzeDB_Drive_Storage (database list).
CREATE TABLE [dbo].[Alert_DBSIZE] (
    [JobID] nvarchar(50) NULL,
    [DB_Names] nvarchar(128) NULL
);
GO

-- Alert_IO_Stats: file IO samples per alert job; no writer in the repo, read by AnalyseWaits (last sample time).
CREATE TABLE [dbo].[Alert_IO_Stats] (
    [JobID] nvarchar(50) NULL,
    [CreateDateTime] datetime NULL
);
GO

-- Alert_LongRunningQuery_Monitoring_ExEv: long-running queries parsed from the Extended Events file; written by ExecuteNow.get_On_demand_latest_executed_qry_from_ex_ev_file, read by ExecuteNow.Fetch_Exec_Plan_Data (QryExecPlan).
CREATE TABLE [dbo].[Alert_LongRunningQuery_Monitoring_ExEv] (
    [JobID] nvarchar(50) NULL,
    [Qry_event_name] nvarchar(100) NULL,
    [QueryCompletedEndDatetime] datetime NULL,
    [QueryCompletedStartDatetime] datetime NULL,
    [datetime2_GMT] datetime NULL,
    [CPU_Time_Sec] decimal(18,6) NULL,
    [duration] decimal(18,6) NULL,
    [physical_reads] bigint NULL,
    [logical_reads] bigint NULL,
    [writes] bigint NULL,
    [row_count] bigint NULL,
    [_object_name] nvarchar(1000) NULL,
    [_object_type] nvarchar(1000) NULL,
    [_statement] nvarchar(max) NULL,
    [client_app_name] nvarchar(250) NULL,
    [client_hostname] nvarchar(250) NULL,
    [_database_name] nvarchar(250) NULL,
    [plan_handle] nvarchar(max) NULL,
    [session_id] nvarchar(50) NULL,
    [transaction_id] nvarchar(50) NULL,
    [session_nt_username] nvarchar(100) NULL,
    [sql_text] nvarchar(max) NULL,
    [username] nvarchar(max) NULL,
    [tsql_stack1] nvarchar(250) NULL,
    [tsql_stack2] nvarchar(250) NULL,
    [Dismiss] bit NULL,
    [AlertFound] bit NULL,
    [CreateDateTime] datetime NULL,
    [Query_plan] nvarchar(max) NULL,
    [IMPLICIT_CONVERSIONS_Found] bit NULL,
    [INDEX_SCAN_Found] bit NULL,
    [Missing_INDEX_Found] bit NULL
);
GO

-- Alert_RAM_Usage: memory samples per SQL Server alert job; written by the alert data collector (not in the repo), read by QuestSQLPlanner and ChartMethods.
CREATE TABLE [dbo].[Alert_RAM_Usage] (
    [JobID] nvarchar(50) NULL,
    [Total_Physical_Memory_GB] decimal(18,2) NULL,
    [Total_Memory_Used_GB] decimal(18,2) NULL,
    [Total_SQL_Server_instance_Memory_used_GB] decimal(18,2) NULL,
    [CreateDateTime] datetime NULL,
    [ThresholdCategoryName] nvarchar(100) NULL
);
GO

-- Alert_ServerDiskSpace: drive space samples per SQL Server alert job; written by the alert data collector (not in the repo), read by AnalyzeDB_Drive_Storage and QuestSQLPlanner.
CREATE TABLE [dbo].[Alert_ServerDiskSpace] (
    [JobID] nvarchar(50) NULL,
    [Drive_Name] nvarchar(100) NULL,
    [Drive_Size_GB] decimal(18,2) NULL,
    [Free_Space_GB] decimal(18,2) NULL,
    [Space_Free_Percentage] decimal(18,2) NULL,
    [CreateDateTime] datetime NULL,
    [ThresholdCategoryName] nvarchar(100) NULL
);
GO

-- Alert_Session_Data_Found: one row per alert data pull; written by the alert data collector (not in the repo), read by QuestSQLPlanner, dismissed by DashBoard_Monitored_JobList.
CREATE TABLE [dbo].[Alert_Session_Data_Found] (
    [JobID] nvarchar(50) NULL,
    [DataPulledAtDateTime] datetime NULL,
    [Dismiss] bit NULL
);
GO

-- Alert_Session_Data_Found_Warning_Critical: Windows-server alerts (warning/critical) per server; written by the server alerting procedures (not in the repo), read and dismissed by AlertDetailsReport and DashBoard.
CREATE TABLE [dbo].[Alert_Session_Data_Found_Warning_Critical] (
    [ServerGuid] nvarchar(50) NULL,
    [ThresholdCategoryName] nvarchar(100) NULL,
    [Warning_Or_Critical] nvarchar(20) NULL,
    [EventDateServer_FromTime] datetime NULL,
    [EventDateServer_EndTime] datetime NULL,
    [Max_Value] float NULL,
    [Dismiss] bit NULL
);
GO

-- Alert_SQL_Error_Log: SQL Server error-log lines per alert job; written by the alert data collector (not in the repo), read by CheckAlertsCrossedThreshold, QuestSQLPlanner and SQL_Srvr_Err_Log_Rpt.
CREATE TABLE [dbo].[Alert_SQL_Error_Log] (
    [JobID] nvarchar(50) NULL,
    [LogDate] datetime NULL,
    [Descriptions] nvarchar(max) NULL
);
GO

-- Alert_SQL_Server_Connectivity: connection heartbeat per alert job; written by the alert data collector (not in the repo), read by CheckAlertsCrossedThreshold, QuestSQLPlanner and Poc_Test.
CREATE TABLE [dbo].[Alert_SQL_Server_Connectivity] (
    [JobID] nvarchar(50) NULL,
    [ServerConnected] bit NULL,
    [Descriptions] nvarchar(max) NULL,
    [CreateDateTime] datetime NULL
);
GO

-- AlertMe: connection and options of a SQL Server monitoring job (JobType 8); written by CreateAlert, EditAlert and Settings, read by the alert pages, ExecuteNow, CommonMethods and 003.
CREATE TABLE [dbo].[AlertMe] (
    [AlertID] nvarchar(50) NULL,
    [JobID] nvarchar(50) NULL,
    [ServerAddress] nvarchar(256) NULL,
    [UserID] nvarchar(256) NULL,
    [Pwd] nvarchar(1000) NULL,
    [DBName] nvarchar(256) NULL,
    [SendEmailOn] int NULL,
    [EmailProfileID] int NULL,
    [JobExecutionStatusEmailRecepient] nvarchar(1000) NULL,
    [Extended_Event_File_Drive_Location] nvarchar(500) NULL,
    [SQL_Hosted_OSType] nvarchar(100) NULL,
    [AzureManagedSQLDB_Name] nvarchar(max) NULL,
    [SQL_HOST_NAME] nvarchar(256) NULL,
    [PULL_QRY_PLAN_DATA] bit NULL,
    [Login_Authentication_Type] nvarchar(100) NULL,
    [ServerID] bigint NULL,
    [Is_Monitoring] bit NULL DEFAULT (1),
    [IsDeleted] bit NOT NULL DEFAULT (0)
);
GO

-- AlertMe_Threshold_Definition: alert thresholds per job and category; written by CreateAlert, EditAlert and Create_Srvr_Lvl_Audit_Job, read by EditAlert and QuestSQLPlanner.
CREATE TABLE [dbo].[AlertMe_Threshold_Definition] (
    [JobID] nvarchar(50) NULL,
    [CategoryName] nvarchar(100) NULL,
    [Parameter1] nvarchar(max) NULL,
    [Parameter2] nvarchar(max) NULL,
    [ThresholdRequired] bit NULL,
    [CreatedBy] nvarchar(256) NULL,
    [PullData_Interval_Hour] int NULL,
    [PullData_LastPullDateTime] datetime NULL,
    [Notification_postpone_HowLong_HH_MM_DD] nvarchar(500) NULL
);
GO

-- Application_User: users of the web application; written by Settings (add, delete, password reset), read by Settings and User_Access_to_Srvr_PopUp.
CREATE TABLE [dbo].[Application_User] (
    [UserID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [UserName] nvarchar(256) NULL,
    [Pwd] nvarchar(1000) NULL,
    [FavouriteServer] nvarchar(256) NULL,
    [Email] nvarchar(256) NULL,
    [Is_AdminGroup] bit NULL,
    [CreatedDate] datetime NULL DEFAULT (getdate()),
    [Is_Deleted] bit NOT NULL DEFAULT (0),
    [is_appUser] bit NOT NULL DEFAULT (0)
);
GO

-- Application_User_Server_Access_Map: which monitoring jobs a user may see; filled by usp_assign_user_access_to_srvr, deleted by Settings, read by User_Access_to_Srvr_PopUp.
CREATE TABLE [dbo].[Application_User_Server_Access_Map] (
    [UserID] int NULL,
    [JobID] nvarchar(50) NULL
);
GO

-- ApplicationConfiguration: application settings as ParameterDetails/Keys/Val rows; written by Settings, Service_Now_Settings, EventLogServerSelection, Index_Shrink_DB, RegistrationForm, ExecuteNow and 003, read by all three parts.
CREATE TABLE [dbo].[ApplicationConfiguration] (
    [ParameterDetails] nvarchar(200) NULL,
    [Keys] nvarchar(200) NULL,
    [Val] nvarchar(max) NULL
);
GO

-- AuditMe_Cred: connection of a server-level audit job (JobType 21); written by Create_Srvr_Lvl_Audit_Job, Edit_Srvr_Lvl_Audit_Job and Settings, read by Edit_Srvr_Lvl_Audit_Job and 003.
CREATE TABLE [dbo].[AuditMe_Cred] (
    [AuditMeID] nvarchar(50) NULL,
    [JobID] nvarchar(50) NULL,
    [ServerAddress] nvarchar(256) NULL,
    [UserID] nvarchar(256) NULL,
    [Pwd] nvarchar(1000) NULL,
    [DBName] nvarchar(256) NULL,
    [SendEmailOn] int NULL,
    [EmailProfileID] int NULL,
    [JobExecutionStatusEmailRecepient] nvarchar(1000) NULL,
    [Extended_Event_File_Drive_Location] nvarchar(500) NULL,
    [SQL_Hosted_OSType] nvarchar(100) NULL,
    [AzureManagedSQLDB_Name] nvarchar(max) NULL,
    [Is_Monitoring] bit NULL DEFAULT (1)
);
GO

-- Backup_DB_One_OR_MultiDB_ForBackup: per-database backup commands of a backup job; filled by usp_prepare_backup_cmd_wrapper, read by Default_Edit and 003 (JobType 1).
CREATE TABLE [dbo].[Backup_DB_One_OR_MultiDB_ForBackup] (
    [JobID] nvarchar(50) NULL,
    [DBName] nvarchar(256) NULL,
    [ShowPreparedSQL] nvarchar(max) NULL
);
GO

-- Backup_MultiFile_Location: extra backup file locations of a backup job; written and read by BackupMultiFilePopUp.
CREATE TABLE [dbo].[Backup_MultiFile_Location] (
    [LocPK_ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [JobID] nvarchar(50) NULL,
    [Storage Location] nvarchar(1000) NULL
);
GO

-- BackupFile_Restore_Test_Server: test-restore settings of a backup job; written by _Default and Default_Edit, read by Default_Edit and 003 (JobType 1).
CREATE TABLE [dbo].[BackupFile_Restore_Test_Server] (
    [JobID] nvarchar(50) NULL,
    [RestoreToAnotherTestSrvr] bit NULL,
    [SharedDirectoryPath] nvarchar(1000) NULL,
    [TestServerName] nvarchar(256) NULL,
    [TestServer_UserID] nvarchar(256) NULL,
    [TestServer_Password] nvarchar(1000) NULL,
    [TestServer_DBName] nvarchar(256) NULL,
    [TestServer_DropDB_IfExists] bit NULL,
    [TestServer_RestoreDirectoryPath] nvarchar(1000) NULL,
    [TestServer_PerformDBCCCheckDB] bit NULL,
    [TestServer_EnableDisableCmdShell] bit NULL,
    [TestServer_Restore_Command_Prepared] nvarchar(max) NULL,
    [TestServer_DeleteBakFile_FromSharedDir] bit NULL,
    [RestoreWithRecovery] nvarchar(50) NULL,
    [CreateDate] datetime NULL
);
GO

-- BackupJobConfiguration: backup job settings (JobType 1, also the satellite job 51); written by _Default, Default_Edit and Settings, read by Default_Edit, DashBoard_Monitored_JobList, JobExecLog, DBLogMngmt, ExecuteNow, CommonMethods and 003.
CREATE TABLE [dbo].[BackupJobConfiguration] (
    [BackupID] nvarchar(50) NULL,
    [JobID] nvarchar(50) NULL,
    [ServerAddress] nvarchar(256) NULL,
    [UserID] nvarchar(256) NULL,
    [PWD] nvarchar(1000) NULL,
    [DBName] nvarchar(max) NULL,
    [BackupType] nvarchar(50) NULL,
    [Compression] bit NULL,
    [CopyOnly] bit NULL,
    [StorageLocationID] nvarchar(50) NULL,
    [StorageLocationPath] nvarchar(1000) NULL,
    [FTPDetails] nvarchar(1000) NULL,
    [ScheduleID] nvarchar(50) NULL,
    [IsDisabledForSchedule] bit NULL,
    [LogFileID] int NULL,
    [CreatedDateTime] datetime NULL,
    [BackupSQLCommand] nvarchar(max) NULL,
    [ShowPreparedSQL] nvarchar(max) NULL,
    [IsDeleted] bit NOT NULL DEFAULT (0),
    [EmailProfileID] int NULL,
    [SendEmailOn] int NULL,
    [ContinueOnError] bit NULL,
    [VerifyBackup] bit NULL,
    [PerformChecksum] bit NULL,
    [JobExecutionStatusEmailRecepient] nvarchar(1000) NULL,
    [EncryptionEnabled] bit NULL,
    [EncryptionAlgorithm] nvarchar(50) NULL,
    [EncryptionCertificate] nvarchar(256) NULL,
    [IsEnabledDeleteBackupFile] bit NULL,
    [DeleteAfterNday] int NULL,
    [SQLEdition] nvarchar(100) NULL,
    [credential_Url_store] nvarchar(256) NULL
);
GO

-- BackupMedia: backup device and size per job log; no writer in the repo, read by DBLogMngmt.
CREATE TABLE [dbo].[BackupMedia] (
    [LogFileID] nvarchar(50) NULL,
    [DeviceAddress] nvarchar(1000) NULL,
    [BackupSizeInB] bigint NULL
);
GO

-- Company_Info: the customer company's e-mail address; no writer in the repo, read by ExecuteNow (licence mail recipients).
CREATE TABLE [dbo].[Company_Info] (
    [EmailID] nvarchar(256) NULL
);
GO

-- Customer_Info_Holding_Server: customers that own monitored servers; written and read by ServersOfCustomer (JobMaster.Cust_ID points here through vw_get_cust_details).
CREATE TABLE [dbo].[Customer_Info_Holding_Server] (
    [Cust_ID] nvarchar(50) NULL,
    [Cust_Name] nvarchar(256) NULL,
    [City] nvarchar(100) NULL,
    [Country] nvarchar(100) NULL,
    [CreateDate] datetime NULL
);
GO

-- DB_Script_File_Location: script files written by a scripting job run; written and read by ExecuteNow and 003 DB_Scripting (old-file clean-up).
CREATE TABLE [dbo].[DB_Script_File_Location] (
    [JobID] nvarchar(50) NULL,
    [Table_Script_Location] nvarchar(1000) NULL,
    [View_Script_Location] nvarchar(1000) NULL,
    [Function_Script_Location] nvarchar(1000) NULL,
    [StoredProcedure_Script_Location] nvarchar(1000) NULL,
    [User_Permsn_Script_Location] nvarchar(1000) NULL,
    [CreateDateTime] datetime NULL,
    [Is_File_Deleted] bit NULL
);
GO

-- DB_Scripter: scripting job settings (JobType 11); written by DBScriptor, read by ExecuteNow, DashBoard_Monitored_JobList, JobExecLog, DBLogMngmt and 003 DB_Scripting.
CREATE TABLE [dbo].[DB_Scripter] (
    [JobID] nvarchar(50) NULL,
    [ServerAddress] nvarchar(256) NULL,
    [UserID] nvarchar(256) NULL,
    [Password] nvarchar(1000) NULL,
    [DefaultDBToConnect] nvarchar(256) NULL,
    [DBSelectedForScript] nvarchar(256) NULL,
    [SelectedTablesArray] nvarchar(max) NULL,
    [S_OptionTableSchema] bit NULL,
    [S_OptionTableData] bit NULL,
    [S_OptionIncludeIfNotExists] bit NULL,
    [S_OptionWithDependency] bit NULL,
    [S_OptionIndexes] bit NULL,
    [S_OptionDrops] bit NULL,
    [ScriptFileName] nvarchar(500) NULL,
    [Is_File_Single_Multi] nvarchar(20) NULL,
    [ScriptFileLocation] nvarchar(1000) NULL,
    [EmailProfileID] int NULL,
    [SendEmailOn] int NULL,
    [IsDeleted] bit NULL,
    [ExecuteOnOtherServer] bit NULL,
    [OtherServerName] nvarchar(256) NULL,
    [OtherServerUserID] nvarchar(256) NULL,
    [OtherServerPwd] nvarchar(1000) NULL,
    [OtherServerDB] nvarchar(256) NULL,
    [ScriptView] bit NULL,
    [ScriptFunctions] bit NULL,
    [ScriptSP] bit NULL,
    [ScriptUserPermisn] bit NULL,
    [JobExecutionStatusEmailRecepient] nvarchar(1000) NULL,
    [DeleteAfterNday] int NULL,
    [IsEnabledDeleteBackupFile] bit NULL,
    [CreateDateTime] datetime NULL DEFAULT (getdate())
);
GO

-- DBCC_Result: DBCC CHECKDB TABLERESULTS rows of a restore test; written by ExecuteNow.DBCC_CheckDB and 003 SQLMaint_Common_Jobs.DBCC_CheckDB (CopyDataTableToTable), read by JobExecLog, DBLogMngmt and 003.
CREATE TABLE [dbo].[DBCC_Result] (
    [jobid] nvarchar(50) NULL,
    [DBName] nvarchar(100) NULL,
    [Error] int NULL,
    [Level] int NULL,
    [State] int NULL,
    [MessageText] nvarchar(max) NULL,
    [RepairLevel] int NULL,
    [Status] int NULL,
    [DbId] int NULL,
    [DbFragId] int NULL,
    [ObjectId] int NULL,
    [IndexId] int NULL,
    [PartitionID] int NULL,
    [AllocUnitID] int NULL,
    [RidDbId] int NULL,
    [RidPruId] int NULL,
    [File] int NULL,
    [Page] int NULL,
    [Slot] int NULL,
    [RefDbId] int NULL,
    [RefPruId] int NULL,
    [RefFile] int NULL,
    [RefPage] int NULL,
    [RefSlot] int NULL,
    [Allocation] int NULL,
    [TimeStamp] datetime NULL,
    [LogID] nvarchar(50) NULL
);
GO

-- EventLogMonitoring: Windows event-log entries of the selected servers; written by 001 (event_log_mon_scheduled, SqlServerDataAccess.BulkInsertEventLogsAsync), read by EventLogAnalytics.
CREATE TABLE [dbo].[EventLogMonitoring] (
    [ServerGuid] nvarchar(50) NULL,
    [EventLogSource] nvarchar(256) NULL,
    [EventType] nvarchar(50) NULL,
    [EventID] int NULL,
    [Level] int NULL,
    [EventSource] nvarchar(256) NULL,
    [Message] nvarchar(max) NULL,
    [ComputerName] nvarchar(256) NULL,
    [TimeGenerated] datetime NULL,
    [TimeCollected] datetime NULL
);
GO

-- ExcludedServers: Windows servers excluded from monitoring; written by ExcludedServersSelection, read by 001 (GetExcludedServersAsync) and vw_Get_ExcludedServers_List.
CREATE TABLE [dbo].[ExcludedServers] (
    [ServerName] nvarchar(256) NULL,
    [DNSHostName] nvarchar(256) NULL,
    [Description] nvarchar(500) NULL,
    [IsActive] bit NULL,
    [CreatedBy] nvarchar(128) NULL,
    [ExcludedDate] datetime NULL,
    [ModifiedDate] datetime NULL
);
GO

-- Expensive_Query_Xev_Temp: raw Extended Events rows staged per job; written through usp_Insert_Mon_DT_Expensive_Query_Xev_Temp (ExecuteNow.CopyDataTableToTable), read by ExecuteNow when filling Alert_LongRunningQuery_Monitoring_ExEv.
CREATE TABLE [dbo].[Expensive_Query_Xev_Temp] (
    [JobID] nvarchar(50) NULL,
    [Current_System_DateTime_Offset] datetime NULL,
    [Timezone_Offset] int NULL,
    [zzz] nvarchar(10) NULL,
    [object_name] nvarchar(100) NULL,
    [event_data] nvarchar(max) NULL,
    [ServerDateTime] datetime NULL
);
GO

-- HandoverNotes: shift handover notes; written by Handover_Notes_Create_Update, read by Handover_Notes_Listing and Handover_Notes_Create_Update.
CREATE TABLE [dbo].[HandoverNotes] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Msg] nvarchar(max) NULL,
    [CreateDate] datetime NULL,
    [CreatedBy] nvarchar(256) NULL,
    [ModifyOn] datetime NULL,
    [ModifyBy] nvarchar(256) NULL
);
GO

-- Index_Shrink_Stats: index maintenance / shrink job settings (JobType 3); written by Index_Shrink_DB, read by ExecuteNow, DashBoard_Monitored_JobList, JobExecLog, DBLogMngmt and 003 IndexMain_DBShrink.
CREATE TABLE [dbo].[Index_Shrink_Stats] (
    [JobID] nvarchar(50) NULL,
    [ServerAddress] nvarchar(256) NULL,
    [UserID] nvarchar(256) NULL,
    [PWD] nvarchar(1000) NULL,
    [DBName] nvarchar(max) NULL,
    [JobExecutionStatusEmailRecepient] nvarchar(1000) NULL,
    [CreatedDateTime] datetime NULL,
    [ShrikDBRequired] bit NULL,
    [ShinkDB_AtWhichLevel] nvarchar(20) NULL,
    [ReorganiseIndexRequired] bit NULL,
    [UpdateStatsRequired] bit NULL,
    [RebuildIndexRequired] bit NULL,
    [Fill_factor] int NULL,
    [REBUILDIndex_WithOnline] bit NULL,
    [SQLCommand] nvarchar(max) NULL,
    [IsDeleted] bit NOT NULL DEFAULT (0)
);
GO

-- ITSM_AlertList_Tkt_Creation_Required: which alert categories raise an ITSM ticket; no insert in the repo, read and updated by ITSM_Tkt_Create_Condition_List_Setting.
CREATE TABLE [dbo].[ITSM_AlertList_Tkt_Creation_Required] (
    [ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Is_Required] bit NULL,
    [Source_SQL_Win] nvarchar(20) NULL,
    [Alert_Category_Name] nvarchar(100) NULL,
    [_Description] nvarchar(500) NULL
);
GO

-- ITSM_New_Ticket_Creation_Time_Frequency: minimum interval between tickets per alert category; no insert in the repo, read and updated by ITSM_Ticket_Create_Freq.
CREATE TABLE [dbo].[ITSM_New_Ticket_Creation_Time_Frequency] (
    [Alert_Category_Name] nvarchar(100) NULL,
    [Interval_Amount] int NULL,
    [Interval_Type_Minute_Hour_Day] nvarchar(20) NULL
);
GO

-- ITSM_Status_Master: ServiceNow incident states cached locally; written and counted by ITSMTicketHistory, read through vw_get_all_SNOW_Status_master_record.
CREATE TABLE [dbo].[ITSM_Status_Master] (
    [Ticket_Status_ID] int NULL,
    [_Description] nvarchar(100) NULL,
    [CreatedDate] datetime NULL
);
GO

-- ITSM_Ticket_Created_History: alerts queued for or sent to ServiceNow; filled by usp_detect_frm_all_server_create_ITSM_New_tkt, read, updated and deleted by ITSMTicketHistory.
CREATE TABLE [dbo].[ITSM_Ticket_Created_History] (
    [ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [ServerName] nvarchar(256) NULL,
    [Alert_Category_Name] nvarchar(100) NULL,
    [Email_Msg] nvarchar(max) NULL,
    [Ticket_ITSM_SysID] nvarchar(100) NULL,
    [Ticket_Status] nvarchar(100) NULL,
    [Ticket_Last_UpdatedOn] datetime NULL,
    [IncidentID] nvarchar(100) NULL
);
GO

-- JobLog: one row per job run step; written by ExecuteNow.InsertLog_In_CE_JobLog (LogWriter, also from 003) and 003 SQLMaint_Common_Jobs, read by JobExecLog, DBLogMngmt, EmailSentCounterValidation and 003.
CREATE TABLE [dbo].[JobLog] (
    [LogFileID] nvarchar(50) NULL,
    [JobID] nvarchar(50) NULL,
    [LogFileName] nvarchar(1000) NULL,
    [LogDescription] nvarchar(max) NULL,
    [JobExecutionStartDatetime] datetime NULL,
    [JobExecutionEndDatetime] datetime NULL,
    [JobExecutionSuccessOrFail] bit NULL,
    [Is_Deleted] bit NULL,
    [CreateDatetime] datetime NULL,
    [BackupFileName] nvarchar(1000) NULL,
    [BackupFileLocation] nvarchar(1000) NULL,
    [LogFilePath] nvarchar(1000) NULL,
    [Additional_Msg] nvarchar(max) NULL,
    [IsBackupFileExistInServer] bit NULL DEFAULT (1),
    [BackupFileDeleteDate] datetime NULL
);
GO

-- JobMaster: every job (1 backup, 3 index/shrink, 8 SQL alert, 11 scripting, 21 audit, 51 satellite sync); written by the job-creation pages and Settings, status updated by ExecuteNow, DashBoard_Monitored_JobList and 003, read everywhere.
CREATE TABLE [dbo].[JobMaster] (
    [JobID] nvarchar(50) NOT NULL PRIMARY KEY,
    [JobName] nvarchar(256) NULL,
    [JobDescription] nvarchar(1000) NULL,
    [JobType] int NULL,
    [IsDeleted] bit NOT NULL DEFAULT (0),
    [SendEmailOn] int NULL,
    [JobExecutionStatusEmailRecepient] nvarchar(1000) NULL,
    [Cust_ID] nvarchar(50) NULL,
    [Server_Category] nvarchar(100) NULL,
    [CreateDate] datetime NULL DEFAULT (getdate()),
    [LastRunDateTime] datetime NULL,
    [NextScheduled] datetime NULL,
    [JobRunningStatus] nvarchar(100) NULL
);
GO

-- MonitoredServers: discovered Windows servers; written by 001 (SqlServerDataAccess.BulkInsertServersAsync), deleted by ExcludedServersSelection, read by 001 EmailAlertService, AlertDetailsReport and ProcessAnalysisReport.
CREATE TABLE [dbo].[MonitoredServers] (
    [ServerGuid] nvarchar(50) NULL,
    [Name] nvarchar(256) NULL,
    [DNSHostName] nvarchar(256) NULL,
    [IPAddress] nvarchar(50) NULL,
    [OperatingSystem] nvarchar(256) NULL,
    [OperatingSystemVersion] nvarchar(100) NULL,
    [Description] nvarchar(500) NULL,
    [SiteName] nvarchar(256) NULL,
    [DiscoveryMethod] nvarchar(100) NULL,
    [ProcessorModel] nvarchar(256) NULL,
    [ProcessorCores] int NULL,
    [ProcessorLogicalCores] int NULL,
    [ProcessorSpeedGHz] float NULL,
    [ProcessorArchitecture] nvarchar(50) NULL,
    [TotalPhysicalMemoryGB] float NULL,
    [Manufacturer] nvarchar(256) NULL,
    [SystemModel] nvarchar(256) NULL,
    [SerialNumber] nvarchar(256) NULL,
    [SystemType] nvarchar(100) NULL,
    [BIOSVersion] nvarchar(256) NULL,
    [BIOSReleaseDate] nvarchar(50) NULL,
    [FirmwareType] nvarchar(50) NULL,
    [LastBootTime] nvarchar(50) NULL
);
GO

-- PgAlertThreshold: alert thresholds of a PostgreSQL server; written by Create_PgAlert, no reader in the repo.
CREATE TABLE [dbo].[PgAlertThreshold] (
    [PgServerId] int NULL,
    [CpuPercentThreshold] int NULL,
    [CpuDurationMinutes] int NULL,
    [MemoryPercentThreshold] int NULL,
    [DiskPercentThreshold] int NULL,
    [ReplicationLagSeconds] int NULL,
    [DeadlockPerMinuteLimit] int NULL,
    [CreatedBy] nvarchar(256) NULL
);
GO

-- PgConnectionsHistory: active connection counts of a PostgreSQL server; no writer in the repo, read by PgHealthDashboard.
CREATE TABLE [dbo].[PgConnectionsHistory] (
    [PgServerId] int NULL,
    [SampleTimeUtc] datetime NULL,
    [ActiveConnections] int NULL
);
GO

-- PgCpuUsageHistory: CPU samples of a PostgreSQL server; written through dbo.usp_PgCpuUsage_Save (PgCollector), read by PgHealthDashboard.
CREATE TABLE [dbo].[PgCpuUsageHistory] (
    [PgServerId] int NULL,
    [SampleTimeUtc] datetime NULL,
    [UserNormalPct] decimal(18,4) NULL,
    [UserNicedPct] decimal(18,4) NULL,
    [KernelPct] decimal(18,4) NULL,
    [IdlePct] decimal(18,4) NULL
);
GO

-- PgDbStatsHistory: per-database counters of a PostgreSQL server; written through dbo.usp_PgDbStats_Save (PgCollector), read by PgHealthDashboard.
CREATE TABLE [dbo].[PgDbStatsHistory] (
    [PgServerId] int NULL,
    [SampleTimeUtc] datetime NULL,
    [DatabaseName] nvarchar(128) NULL,
    [XactCommit] bigint NULL,
    [XactRollback] bigint NULL,
    [BlksRead] bigint NULL,
    [BlksHit] bigint NULL,
    [TupReturned] bigint NULL,
    [TupFetched] bigint NULL,
    [TupInserted] bigint NULL,
    [TupUpdated] bigint NULL,
    [TupDeleted] bigint NULL
);
GO

-- PgMemoryUsageHistory: memory samples of a PostgreSQL server; written through dbo.usp_PgMemoryUsage_Save (PgCollector), read by PgHealthDashboard.
CREATE TABLE [dbo].[PgMemoryUsageHistory] (
    [PgServerId] int NULL,
    [SampleTimeUtc] datetime NULL,
    [TotalGB] decimal(18,4) NULL,
    [UsedGB] decimal(18,4) NULL,
    [FreeGB] decimal(18,4) NULL,
    [SwapTotalGB] decimal(18,4) NULL,
    [SwapUsedGB] decimal(18,4) NULL,
    [SwapFreeGB] decimal(18,4) NULL
);
GO

-- PgServerMaster: monitored PostgreSQL servers; written by Create_PgAlert, read by PgCollector (003 monitor_postgresql) and PgHealthDashboard.
CREATE TABLE [dbo].[PgServerMaster] (
    [PgServerId] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [DisplayName] nvarchar(256) NULL,
    [HostName] nvarchar(256) NULL,
    [Port] int NULL,
    [DatabaseName] nvarchar(128) NULL,
    [UserName] nvarchar(256) NULL,
    [PasswordEncrypted] nvarchar(1000) NULL,
    [UseSsl] bit NULL,
    [SampleFrequencySec] int NULL,
    [CreatedBy] nvarchar(256) NULL,
    [IsActive] bit NOT NULL DEFAULT (1)
);
GO

-- PgTopQueriesHistory: top statements of a PostgreSQL server; written through dbo.usp_PgTopQueries_Save (PgCollector), read by PgHealthDashboard.
CREATE TABLE [dbo].[PgTopQueriesHistory] (
    [PgServerId] int NULL,
    [SampleTimeUtc] datetime NULL,
    [DatabaseName] nvarchar(128) NULL,
    [QueryId] bigint NULL,
    [QueryText] nvarchar(max) NULL,
    [Calls] bigint NULL,
    [TotalExecTimeMs] decimal(18,4) NULL,
    [RowsReturned] bigint NULL,
    [AvgExecTimeMs] decimal(18,4) NULL
);
GO

-- Rpt_Path_Subscription: report files waiting to be sent per subscription job; no insert in the repo, rows deleted by 003 Method_Reports_Subscription.del_row_sent_report.
CREATE TABLE [dbo].[Rpt_Path_Subscription] (
    [JobId] nvarchar(50) NULL,
    [Rpt_Name] nvarchar(256) NULL
);
GO

-- ScheduleDetailMaster: Windows scheduled task behind a job; written by SchedulerCommand, CreateAlert, Create_Srvr_Lvl_Audit_Job, EditAlert and Settings, read by CreateSchedule, DashBoard_Monitored_JobList, the report pages and 003.
CREATE TABLE [dbo].[ScheduleDetailMaster] (
    [ScheduleID] nvarchar(50) NULL DEFAULT (newid()),
    [JobID] nvarchar(50) NULL,
    [ScheduleName] nvarchar(256) NULL,
    [ScheduleStartDateTime] datetime NULL,
    [Sch_Description] nvarchar(500) NULL,
    [Frequency] nvarchar(50) NULL,
    [IsDataPullType] bit NULL,
    [CreateDateTime] datetime NULL DEFAULT (getdate())
);
GO

-- SelectedServers_ToMonitor_EventLog: Windows servers whose event logs are collected; written by EventLogServerSelection, read by EventLogAnalytics and 001 (GetFilteredServersForEventLogMonitoringAsync).
CREATE TABLE [dbo].[SelectedServers_ToMonitor_EventLog] (
    [ServerGuid] nvarchar(50) NULL,
    [ServerName] nvarchar(256) NULL,
    [DNSHostName] nvarchar(256) NULL,
    [IPAddress] nvarchar(50) NULL,
    [LevelToMonitor] varchar(50) NULL,
    [IsActive] bit NULL
);
GO

-- sqlp_wta_Hourly_Waits: wait statistics rolled up per hour; filled by sqlp_wta_usp_Run_Due_Jobs (003 WAIT_ANALYSIS_ROLLUPJOB_EVERY15MINUTE), read by WaitAnalysis (day resolution).
CREATE TABLE [dbo].[sqlp_wta_Hourly_Waits] (
    [ServerId] bigint NULL,
    [IntervalUtc] datetime NULL,
    [SqlHash] varbinary(8) NULL,
    [WaitType] nvarchar(120) NULL,
    [TotalWaitTimeMs] bigint NULL
);
GO

-- sqlp_wta_Minutely_Waits: wait statistics per minute; written through dbo.sqlp_wta_usp_BulkInsert_MinutelyWaits (003 WaitStatsCollector), read by WaitAnalysis.
CREATE TABLE [dbo].[sqlp_wta_Minutely_Waits] (
    [ServerId] bigint NULL,
    [IntervalUtc] datetime NULL,
    [SqlHash] varbinary(8) NULL,
    [WaitType] nvarchar(120) NULL,
    [DatabaseName] nvarchar(128) NULL,
    [TotalWaitTimeMs] bigint NULL,
    [SampleCount] int NULL
);
GO

-- sqlp_wta_Monitored_Servers: servers registered for wait analysis; written by CreateAlert, lease and poll times by 003 WaitStatsCollector, read by WaitAnalysis and 003.
CREATE TABLE [dbo].[sqlp_wta_Monitored_Servers] (
    [ServerId] bigint NOT NULL PRIMARY KEY,
    [FriendlyName] nvarchar(256) NULL,
    [HostName] nvarchar(256) NULL,
    [DefaultDatabase] nvarchar(128) NULL,
    [AuthType] tinyint NULL,
    [LoginName] nvarchar(256) NULL,
    [EncryptedPassword] nvarchar(1000) NULL,
    [SampleIntervalMs] int NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    [CollectorLeaseUntilUtc] datetime NULL,
    [LastPolledUtc] datetime NULL
);
GO

-- sqlp_wta_QueryPlans: captured plans and findings per statement hash; no writer in the repo, read by WaitAnalysis and QueryDetail.
CREATE TABLE [dbo].[sqlp_wta_QueryPlans] (
    [ServerId] bigint NULL,
    [SqlHash] varbinary(8) NULL,
    [PlanHash] varbinary(8) NULL,
    [Findings] nvarchar(max) NULL,
    [MissingIndexDdl] nvarchar(max) NULL,
    [MissingIndexImpact] float NULL,
    [PlanXml] nvarchar(max) NULL,
    [LastSeenUtc] datetime NULL
);
GO

-- sqlp_wta_QueryStats: cumulative runtime statistics per statement hash; no writer in the repo, read by WaitAnalysis and QueryDetail.
CREATE TABLE [dbo].[sqlp_wta_QueryStats] (
    [ServerId] bigint NULL,
    [SqlHash] varbinary(8) NULL,
    [IntervalUtc] datetime NULL,
    [ExecutionCount] bigint NULL,
    [TotalWorkerTimeMs] bigint NULL,
    [TotalElapsedTimeMs] bigint NULL,
    [TotalLogicalReads] bigint NULL
);
GO

-- sqlp_wta_SqlText: statement text per statement hash; written through dbo.sqlp_wta_usp_UpsertSqlText (003 WaitStatsCollector), read by WaitAnalysis and QueryDetail.
CREATE TABLE [dbo].[sqlp_wta_SqlText] (
    [ServerId] bigint NULL,
    [SqlHash] varbinary(8) NULL,
    [IsAdHoc] bit NULL,
    [SqlText] nvarchar(max) NULL
);
GO

-- Srvr_Process_by_Memory_Performance: top processes per Windows server sample; written by 001 (SqlServerDataAccess.BulkInsertMonitoringResultsAsync), read by ProcessTrendModal and ProcessAnalysisReport.
CREATE TABLE [dbo].[Srvr_Process_by_Memory_Performance] (
    [ServerGuid] nvarchar(50) NULL,
    [ProcessName] nvarchar(260) NULL,
    [CPU_Percent] float NULL,
    [Memory_Percent] float NULL,
    [Network_MB] float NULL,
    [Timestamp] datetime NULL
);
GO
