-- 120_Pages_JobAdmin.sql: what the job administration pages call in the repository database beyond the tables of
-- 001_Tables.sql and 020_AlertEngine.sql: the monitored job list (DashBoard_Monitored_JobList: its three grids, the
-- server filter and the Delete buttons), the job run logs (JobExecLog, DBLogMngmt) and the backup location/duration
-- popup (Get_DB_Backup_Location_Duration_Popup).
-- Also called by these pages and held by other files: fn_format_date_time (170_Pages_Settings.sql) and
-- usp_get_top_servers_Overall_dashboard (150_Pages_Dashboards.sql), see the note at the end of this file.

-- vw_getUniqueSeverNames_WithMaintJob: the SQL Server of each maintenance job (backup JobType 1, index/shrink 3,
-- scripting 11; their settings tables name the server). DashBoard_Monitored_JobList.aspx.cs:167-196 lists the distinct
-- ServerAddress values in DropDownList_ServersList and keeps the JobIDs of the chosen server (or all) for its job grid.
CREATE VIEW [dbo].[vw_getUniqueSeverNames_WithMaintJob]
AS
SELECT B.[JobID] AS [Jobid], B.[ServerAddress]
FROM [dbo].[BackupJobConfiguration] B
INNER JOIN [dbo].[JobMaster] J ON J.[JobID] = B.[JobID]
WHERE J.[IsDeleted] = 0 AND B.[IsDeleted] = 0
UNION
SELECT S.[JobID], S.[ServerAddress]
FROM [dbo].[DB_Scripter] S
INNER JOIN [dbo].[JobMaster] J ON J.[JobID] = S.[JobID]
WHERE J.[IsDeleted] = 0 AND ISNULL(S.[IsDeleted], 0) = 0
UNION
SELECT I.[JobID], I.[ServerAddress]
FROM [dbo].[Index_Shrink_Stats] I
INNER JOIN [dbo].[JobMaster] J ON J.[JobID] = I.[JobID]
WHERE J.[IsDeleted] = 0 AND I.[IsDeleted] = 0;
GO

-- usp_get_srvr_mntr_lst_status_for_dashboard: the SQL Server monitoring jobs (JobType 8, AlertMe) with their state:
-- the last connectivity check (Alert_SQL_Server_Connectivity), the last data pull (AlertMe_Threshold_Definition), the
-- alerts not yet dismissed (Alert_Session_Data_Found) and the data-pull schedule. DashBoard_Monitored_JobList.aspx.cs:51,
-- :221 binds it to GridViewServerHealth, whose buttons take JobID (dismiss, edit, delete, report).
CREATE PROCEDURE [dbo].[usp_get_srvr_mntr_lst_status_for_dashboard]
AS
BEGIN
    SET NOCOUNT ON;
    SELECT J.[JobID], J.[JobName], A.[ServerAddress], J.[Server_Category], A.[SQL_Hosted_OSType],
           CASE (SELECT TOP 1 C.[ServerConnected] FROM [dbo].[Alert_SQL_Server_Connectivity] C
                 WHERE C.[JobID] = J.[JobID] ORDER BY C.[CreateDateTime] DESC)
                WHEN 1 THEN 'Connected' WHEN 0 THEN 'Not connected' ELSE 'No data yet' END AS [Connectivity],
           (SELECT CONVERT(varchar(10), MAX(T.[PullData_LastPullDateTime]), 101) + ' ' + CONVERT(varchar(5), MAX(T.[PullData_LastPullDateTime]), 108)
            FROM [dbo].[AlertMe_Threshold_Definition] T WHERE T.[JobID] = J.[JobID]) AS [Last_Data_Pull],
           (SELECT COUNT(*) FROM [dbo].[Alert_Session_Data_Found] F
            WHERE F.[JobID] = J.[JobID] AND ISNULL(F.[Dismiss], 0) = 0) AS [Open_Alerts],
           (SELECT TOP 1 S.[Sch_Description] FROM [dbo].[ScheduleDetailMaster] S
            WHERE S.[JobID] = J.[JobID] ORDER BY S.[CreateDateTime] DESC) AS [Schedule]
    FROM [dbo].[JobMaster] J
    INNER JOIN [dbo].[AlertMe] A ON A.[JobID] = J.[JobID]
    WHERE J.[JobType] = 8 AND J.[IsDeleted] = 0 AND A.[IsDeleted] = 0
    ORDER BY A.[ServerAddress], J.[JobName];
END
GO

-- usp_del_server_monitored_data: deletes a job and its settings, schedule rows and run logs. DashBoard_Monitored_JobList
-- calls it with @jobID for Delete in the maintenance job grid (.cs:735, after the scheduled task is stopped and deleted)
-- and in the audit job grid (.cs:1262, after usp_delete_audit_monitoring_data).
CREATE PROCEDURE [dbo].[usp_del_server_monitored_data]
    @jobID nvarchar(50)
AS
BEGIN
    SET NOCOUNT ON;
    DELETE FROM [dbo].[BackupMedia] WHERE [LogFileID] IN (SELECT [LogFileID] FROM [dbo].[JobLog] WHERE [JobID] = @jobID);
    DELETE FROM [dbo].[DBCC_Result] WHERE [jobid] = @jobID;
    DELETE FROM [dbo].[JobLog] WHERE [JobID] = @jobID;
    DELETE FROM [dbo].[BackupJobConfiguration] WHERE [JobID] = @jobID;
    DELETE FROM [dbo].[Backup_DB_One_OR_MultiDB_ForBackup] WHERE [JobID] = @jobID;
    DELETE FROM [dbo].[Backup_MultiFile_Location] WHERE [JobID] = @jobID;
    DELETE FROM [dbo].[BackupFile_Restore_Test_Server] WHERE [JobID] = @jobID;
    DELETE FROM [dbo].[DB_Scripter] WHERE [JobID] = @jobID;
    DELETE FROM [dbo].[DB_Script_File_Location] WHERE [JobID] = @jobID;
    DELETE FROM [dbo].[Index_Shrink_Stats] WHERE [JobID] = @jobID;
    DELETE FROM [dbo].[AuditMe_Cred] WHERE [JobID] = @jobID;
    DELETE FROM [dbo].[AlertMe_Threshold_Definition] WHERE [JobID] = @jobID;
    DELETE FROM [dbo].[ScheduleDetailMaster] WHERE [JobID] = @jobID;
    DELETE FROM [dbo].[Application_User_Server_Access_Map] WHERE [JobID] = @jobID;
    DELETE FROM [dbo].[JobMaster] WHERE [JobID] = @jobID;
END
GO

-- usp_delete_server_monitoring_data: deletes a SQL Server monitoring job (JobType 8): the data the alert engine pulled
-- for it (the Alert_* tables of 001_Tables.sql and 020_AlertEngine.sql), its AlertMe row, thresholds, schedule rows,
-- user access rows and the job. DashBoard_Monitored_JobList.aspx.cs:1153 calls it with @JobID for Delete in the server
-- monitoring grid, after the data-pull task is deleted and the Extended Events sessions are dropped on the server.
CREATE PROCEDURE [dbo].[usp_delete_server_monitoring_data]
    @JobID nvarchar(50)
AS
BEGIN
    SET NOCOUNT ON;
    DELETE FROM [dbo].[Alert_CPU_Usage] WHERE [JobID] = @JobID;
    DELETE FROM [dbo].[Alert_RAM_Usage] WHERE [JobID] = @JobID;
    DELETE FROM [dbo].[Alert_ServerDiskSpace] WHERE [JobID] = @JobID;
    DELETE FROM [dbo].[Alert_DBSIZE] WHERE [JobID] = @JobID;
    DELETE FROM [dbo].[Alert_IO_Stats] WHERE [JobID] = @JobID;
    DELETE FROM [dbo].[Alert_Database_Table_Index_Storage_Detail] WHERE [JobID] = @JobID;
    DELETE FROM [dbo].[Alert_LongRunningQuery_Monitoring_ExEv] WHERE [JobID] = @JobID;
    DELETE FROM [dbo].[Expensive_Query_Xev_Temp] WHERE [JobID] = @JobID;
    DELETE FROM [dbo].[Alert_Session_Data_Found] WHERE [JobID] = @JobID;
    DELETE FROM [dbo].[Alert_SQL_Error_Log] WHERE [JobID] = @JobID;
    DELETE FROM [dbo].[Alert_SQL_Server_Connectivity] WHERE [JobID] = @JobID;
    DELETE FROM [dbo].[Alert_Database_State] WHERE [JobID] = @JobID;
    DELETE FROM [dbo].[Alert_Server_Info] WHERE [JobID] = @JobID;
    DELETE FROM [dbo].[Alert_Perf_Counter] WHERE [JobID] = @JobID;
    DELETE FROM [dbo].[Alert_Deadlock_Blocking_Event] WHERE [JobID] = @JobID;
    DELETE FROM [dbo].[Alert_Backup_History] WHERE [JobID] = @JobID;
    DELETE FROM [dbo].[Alert_Agent_Job_History] WHERE [JobID] = @JobID;
    DELETE FROM [dbo].[Alert_AlwaysOn_DB_State] WHERE [JobID] = @JobID;
    DELETE FROM [dbo].[Alert_Log_VLF] WHERE [JobID] = @JobID;
    DELETE FROM [dbo].[Alert_AzureSQLDB_Event_Log] WHERE [JobID] = @JobID;
    DELETE FROM [dbo].[AlertMe_Threshold_Definition] WHERE [JobID] = @JobID;
    DELETE FROM [dbo].[ScheduleDetailMaster] WHERE [JobID] = @JobID;
    DELETE FROM [dbo].[Application_User_Server_Access_Map] WHERE [JobID] = @JobID;
    DELETE FROM [dbo].[AlertMe] WHERE [JobID] = @JobID;
    DELETE FROM [dbo].[JobMaster] WHERE [JobID] = @JobID;
END
GO

-- usp_delete_audit_monitoring_data: deletes the audit events pulled for a server-level audit job (JobType 21,
-- Audit_Srvr_Lvl_Event). DashBoard_Monitored_JobList.aspx.cs:1329 (Drop_SQL_Audit_Definition) calls it with @JobID
-- for Delete in the audit job grid; usp_del_server_monitored_data then deletes the job itself.
CREATE PROCEDURE [dbo].[usp_delete_audit_monitoring_data]
    @JobID nvarchar(50)
AS
BEGIN
    SET NOCOUNT ON;
    DELETE FROM [dbo].[Audit_Srvr_Lvl_Event] WHERE [JobID] = @JobID;
END
GO

-- sqlp_wta_usp_Delete_Server: removes a server from wait analysis with its samples, rollups, plans, statistics and
-- statement texts (sqlp_wta_* tables). DashBoard_Monitored_JobList.aspx.cs:900 calls it with @ServerId (AlertMe.ServerID of
-- the monitoring job being deleted; 0 when the job has none, which deletes nothing).
CREATE PROCEDURE [dbo].[sqlp_wta_usp_Delete_Server]
    @ServerId bigint
AS
BEGIN
    SET NOCOUNT ON;
    DELETE FROM [dbo].[sqlp_wta_Minutely_Waits] WHERE [ServerId] = @ServerId;
    DELETE FROM [dbo].[sqlp_wta_Hourly_Waits] WHERE [ServerId] = @ServerId;
    DELETE FROM [dbo].[sqlp_wta_QueryPlans] WHERE [ServerId] = @ServerId;
    DELETE FROM [dbo].[sqlp_wta_QueryStats] WHERE [ServerId] = @ServerId;
    DELETE FROM [dbo].[sqlp_wta_SqlText] WHERE [ServerId] = @ServerId;
    DELETE FROM [dbo].[sqlp_wta_Monitored_Servers] WHERE [ServerId] = @ServerId;
END
GO

-- usp_get_DB_Backup_Set_Location_Duration: the runs of a backup job (JobLog of a JobType 1 job) for one database, with
-- where the backup file went and how long the run took; Get_DB_Backup_Location_Duration_Popup.aspx.cs:52 binds it to
-- GridView_BackupLocationDuration with @jobID, @BackupType ('ALL' or the job's BackupJobConfiguration.BackupType: FULL,
-- DIFFERENTIAL, TRANSACTION LOG) and @DatabaseName. The backup file of a database is named <database>_<timestamp>.<ext>
-- (usp_prepare_backup_cmd_wrapper), which picks the database's runs.
CREATE PROCEDURE [dbo].[usp_get_DB_Backup_Set_Location_Duration]
    @jobID nvarchar(50),
    @BackupType nvarchar(50) = 'ALL',
    @DatabaseName nvarchar(256) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SELECT B.[ServerAddress] AS [Server], ISNULL(@DatabaseName, '') AS [Database], B.[BackupType] AS [Backup Type],
           L.[JobExecutionStartDatetime] AS [Backup Start], L.[JobExecutionEndDatetime] AS [Backup End],
           DATEDIFF(second, L.[JobExecutionStartDatetime], L.[JobExecutionEndDatetime]) AS [Duration (sec)],
           ISNULL(L.[BackupFileLocation], '') + ISNULL(L.[BackupFileName], '') AS [Backup File],
           CASE L.[JobExecutionSuccessOrFail] WHEN 1 THEN 'Success' ELSE 'Failed' END AS [Status],
           L.[LogDescription] AS [Description]
    FROM [dbo].[JobLog] L
    INNER JOIN [dbo].[BackupJobConfiguration] B ON B.[JobID] = L.[JobID]
    WHERE L.[JobID] = @jobID
      AND (@BackupType = 'ALL' OR B.[BackupType] = @BackupType)
      AND (ISNULL(@DatabaseName, '') = '' OR LEFT(L.[BackupFileName], LEN(@DatabaseName) + 1) = @DatabaseName + '_')
    ORDER BY L.[JobExecutionStartDatetime] DESC;
END
GO

-- Note, usp_get_top_servers_Overall_dashboard 'AUDIT_JOB_LIST': DashBoard_Monitored_JobList.aspx.cs:71, :1277, :1450
-- call it with the report type only and bind the result to GridView_AudiJobList, whose Edit and Delete buttons take
-- JobID. The procedure is one definition shared by several pages (150_Pages_Dashboards.sql holds it, after this file),
-- so this branch is not written here; for the job list to show the audit jobs, that definition needs @UserID int = NULL
-- and this branch:
--     IF @RptType = 'AUDIT_JOB_LIST'
--         SELECT A.[JobID], J.[JobName], A.[ServerAddress],
--                CASE ISNULL(A.[Is_Monitoring], 1) WHEN 1 THEN 'Monitoring' ELSE 'Not Monitoring' END AS [Is_Monitoring],
--                CONVERT(varchar(10), J.[LastRunDateTime], 101) + ' ' + CONVERT(varchar(5), J.[LastRunDateTime], 108) AS [Last_Run],
--                (SELECT TOP 1 S.[Sch_Description] FROM [dbo].[ScheduleDetailMaster] S
--                 WHERE S.[JobID] = A.[JobID] ORDER BY S.[CreateDateTime] DESC) AS [Schedule]
--         FROM [dbo].[AuditMe_Cred] A
--         INNER JOIN [dbo].[JobMaster] J ON J.[JobID] = A.[JobID]
--         WHERE J.[JobType] = 21 AND J.[IsDeleted] = 0
--         ORDER BY A.[ServerAddress], J.[JobName];
