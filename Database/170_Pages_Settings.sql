-- 170_Pages_Settings.sql: what the pages Settings, User_Access_to_Srvr_PopUp and Handover_Notes_Listing call in the
-- repository database beyond the tables of 001_Tables.sql and the objects of the other files (vw_get_server_address,
-- which Settings and User_Access_to_Srvr_PopUp list, is in 150_Pages_Dashboards.sql; usp_get_WaitType_Param_for_WaitType,
-- Settings' "refresh cache" link, in 130_Pages_ScriptIndexQuery.sql).

-- fn_split(@String, @Delimiter): the non-empty, trimmed parts of a delimited list as [value]; Settings.aspx.cs:2485
-- lists the Azure SQL databases of a job (AlertMe.AzureManagedSQLDB_Name, comma-separated), usp_assign_user_access_to_srvr
-- splits its JobID list.
CREATE FUNCTION [dbo].[fn_split] (@String nvarchar(max), @Delimiter nvarchar(10))
RETURNS TABLE
AS
RETURN (
    SELECT LTRIM(RTRIM(s.[value])) AS [value]
    FROM STRING_SPLIT(ISNULL(@String, N''), @Delimiter) s
    WHERE LTRIM(RTRIM(s.[value])) <> N''
);
GO

-- fn_format_date_time(@Format, @Date): a date as display text, NULL for a NULL date (callers wrap it in ISNULL).
-- 'DD_MON_YYYY' → '14 Dec 2026 07:59' (Handover_Notes_Listing.aspx.cs:34, JobExecLog, DBLogMngmt); 'US' → '12/14/2026 07:59'
-- (DashBoard_Monitored_JobList.aspx.cs:161); any other format → 'yyyy-mm-dd hh:mi:ss'.
CREATE FUNCTION [dbo].[fn_format_date_time] (@Format varchar(50), @Date datetime)
RETURNS nvarchar(50)
AS
BEGIN
    IF @Date IS NULL
        RETURN NULL;
    IF @Format = 'DD_MON_YYYY'
        RETURN CONVERT(varchar(11), @Date, 106) + ' ' + CONVERT(varchar(5), @Date, 108);
    IF @Format = 'US'
        RETURN CONVERT(varchar(10), @Date, 101) + ' ' + CONVERT(varchar(5), @Date, 108);
    RETURN CONVERT(varchar(19), @Date, 120);
END
GO

-- usp_get_app_setting: one row of 12 columns that Settings.aspx.cs:45-65 reads by ordinal (DBScriptor.aspx.cs:263 reads
-- column 7): mail route, SMTP, port, user, SSL, top-N queries, long-query seconds, script folder, satellite database
-- (SATELLITE_SERVER Keys) and server (its Val; both stored in [brackets] by Settings.aspx.cs:1770, shown without them),
-- xp_cmdshell flag, AlwaysOn lag threshold.
CREATE PROCEDURE [dbo].[usp_get_app_setting]
AS
BEGIN
    SET NOCOUNT ON;
    SELECT
        (SELECT TOP 1 [Val] FROM [dbo].[ApplicationConfiguration] WHERE [ParameterDetails] = 'EMAILSETTING' AND [Keys] = 'DEFAULT_OR_PUBLIC') AS [DEFAULT_OR_PUBLIC],
        (SELECT TOP 1 [Val] FROM [dbo].[ApplicationConfiguration] WHERE [ParameterDetails] = 'EMAILSETTING' AND [Keys] = 'SMTP') AS [SMTP],
        (SELECT TOP 1 [Val] FROM [dbo].[ApplicationConfiguration] WHERE [ParameterDetails] = 'EMAILSETTING' AND [Keys] = 'PORT') AS [PORT],
        (SELECT TOP 1 [Val] FROM [dbo].[ApplicationConfiguration] WHERE [ParameterDetails] = 'EMAILSETTING' AND [Keys] = 'USER') AS [USER],
        (SELECT TOP 1 [Val] FROM [dbo].[ApplicationConfiguration] WHERE [ParameterDetails] = 'EMAILSETTING' AND [Keys] = 'SSL_REQUIRED') AS [ENABLE_SSL_SETTING],
        (SELECT TOP 1 [Val] FROM [dbo].[ApplicationConfiguration] WHERE [ParameterDetails] = 'HEALTH_ANALYSIS' AND [Keys] = 'DISPLAY_TOP_N_QRY') AS [DISPLAY_TOP_N_QRY],
        (SELECT TOP 1 [Val] FROM [dbo].[ApplicationConfiguration] WHERE [ParameterDetails] = 'HEALTH_ANALYSIS' AND [Keys] = 'TRACK_QUERY_GREATER_THAN_N_SEC') AS [TRACK_QUERY_GREATER_THAN_N_SEC],
        (SELECT TOP 1 [Val] FROM [dbo].[ApplicationConfiguration] WHERE [ParameterDetails] = 'DIRECTORY_TO_SAVE_SCRIPT_FILE' AND [Keys] = 'DBSCRIPTSFILEPATH') AS [DBSCRIPTSFILEPATH],
        (SELECT TOP 1 REPLACE(REPLACE([Keys], '[', ''), ']', '') FROM [dbo].[ApplicationConfiguration] WHERE [ParameterDetails] = 'SATELLITE_SERVER') AS [SATELLITE_DB_NAME],
        (SELECT TOP 1 REPLACE(REPLACE([Val], '[', ''), ']', '') FROM [dbo].[ApplicationConfiguration] WHERE [ParameterDetails] = 'SATELLITE_SERVER') AS [SATELLITE_SERVER],
        (SELECT TOP 1 [Val] FROM [dbo].[ApplicationConfiguration] WHERE [ParameterDetails] = 'DELETE_EXT_EVENT_OLD_FILE_USING_XP_CMD_SHELL' AND [Keys] = 'ENABLE_IF_DISABLED_XP_CMDSHELL') AS [ENABLE_IF_DISABLED_XP_CMDSHELL],
        (SELECT TOP 1 [Val] FROM [dbo].[ApplicationConfiguration] WHERE [ParameterDetails] = 'AO_SECONDARY_LAG_SECONDS_THRESHOLD') AS [AO_SECONDARY_LAG_SECONDS_THRESHOLD];
END
GO

-- usp_assign_user_access_to_srvr @UserName, @ServerList ('jobid,jobid,'): replaces the user's rows in
-- Application_User_Server_Access_Map with the listed JobIDs (an empty list removes all); Settings.aspx.cs:692 (right
-- after inserting the new user) and User_Access_to_Srvr_PopUp.aspx.cs:126.
CREATE PROCEDURE [dbo].[usp_assign_user_access_to_srvr]
    @UserName nvarchar(256),
    @ServerList nvarchar(max)
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @UserID int;
    SELECT TOP 1 @UserID = [UserID] FROM [dbo].[Application_User] WHERE [UserName] = @UserName AND [Is_Deleted] = 0 ORDER BY [UserID] DESC;
    IF @UserID IS NULL
    BEGIN
        RAISERROR('User not found.', 16, 1);
        RETURN;
    END
    DELETE FROM [dbo].[Application_User_Server_Access_Map] WHERE [UserID] = @UserID;
    INSERT INTO [dbo].[Application_User_Server_Access_Map] ([UserID], [JobID])
    SELECT DISTINCT @UserID, s.[value] FROM [dbo].[fn_split](@ServerList, ',') s;
END
GO

-- usp_get_top_servers_Overall_dashboard is not written here: it is one procedure for many report types, held by
-- 150_Pages_Dashboards.sql. Settings.aspx.cs:1228 calls it with the report type only, so that definition needs
-- "@UserID int = NULL" and this branch (server-level audit jobs, AuditMe_Cred / JobType 21, with their scheduled task;
-- Settings reads the grid cells by position: 1 server, 3 JobID, 4 user, 5 encrypted password, 6 task name):
--    ELSE IF @RptType = 'AUDIT_JOB_LIST_STOP_RESUME'
--        SELECT A.[JobID], A.[ServerAddress], A.[UserID], A.[Pwd],
--               CASE A.[Is_Monitoring] WHEN 1 THEN 'Monitoring' ELSE 'Not Monitoring' END AS [Is_Monitoring],
--               S.[ScheduleName]
--        FROM [dbo].[AuditMe_Cred] A
--        INNER JOIN [dbo].[JobMaster] J ON J.[JobID] = A.[JobID]
--        INNER JOIN [dbo].[ScheduleDetailMaster] S ON S.[JobID] = A.[JobID]
--        WHERE J.[IsDeleted] = 0
--        ORDER BY A.[Is_Monitoring] DESC, A.[ServerAddress];

-- usp_purge_old_monitoring_data @retain: deletes the collected monitoring samples older than @retain days from the
-- repository and returns the number of rows deleted; Settings.aspx.cs:891 (in a background task) and the job script of
-- Index_Shrink_DB.aspx.cs:312 (days from ApplicationConfiguration PURGE_OLD_MONITORING_DATA). Job definitions, logs and
-- settings are kept.
CREATE PROCEDURE [dbo].[usp_purge_old_monitoring_data]
    @retain int
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @Before datetime = DATEADD(day, -ISNULL(@retain, 10), GETDATE()), @n bigint = 0;
    DELETE FROM [dbo].[Alert_CPU_Usage] WHERE [CreateDateTime] < @Before; SET @n = @n + @@ROWCOUNT;
    DELETE FROM [dbo].[Alert_RAM_Usage] WHERE [CreateDateTime] < @Before; SET @n = @n + @@ROWCOUNT;
    DELETE FROM [dbo].[Alert_ServerDiskSpace] WHERE [CreateDateTime] < @Before; SET @n = @n + @@ROWCOUNT;
    DELETE FROM [dbo].[Alert_SQL_Server_Connectivity] WHERE [CreateDateTime] < @Before; SET @n = @n + @@ROWCOUNT;
    DELETE FROM [dbo].[Alert_SQL_Error_Log] WHERE [LogDate] < @Before; SET @n = @n + @@ROWCOUNT;
    DELETE FROM [dbo].[Alert_Session_Data_Found] WHERE [DataPulledAtDateTime] < @Before; SET @n = @n + @@ROWCOUNT;
    DELETE FROM [dbo].[Alert_DBSIZE] WHERE [CreateDateTime] < @Before; SET @n = @n + @@ROWCOUNT;
    DELETE FROM [dbo].[Alert_IO_Stats] WHERE [CreateDateTime] < @Before; SET @n = @n + @@ROWCOUNT;
    DELETE FROM [dbo].[Alert_Database_Table_Index_Storage_Detail] WHERE [CreateDateTime] < @Before; SET @n = @n + @@ROWCOUNT;
    DELETE FROM [dbo].[Alert_LongRunningQuery_Monitoring_ExEv] WHERE [CreateDateTime] < @Before; SET @n = @n + @@ROWCOUNT;
    DELETE FROM [dbo].[Alert_Database_State] WHERE [CreateDateTime] < @Before; SET @n = @n + @@ROWCOUNT;
    DELETE FROM [dbo].[Alert_Server_Info] WHERE [CreateDateTime] < @Before; SET @n = @n + @@ROWCOUNT;
    DELETE FROM [dbo].[Alert_Perf_Counter] WHERE [CreateDateTime] < @Before; SET @n = @n + @@ROWCOUNT;
    DELETE FROM [dbo].[Alert_Deadlock_Blocking_Event] WHERE [CreateDateTime] < @Before; SET @n = @n + @@ROWCOUNT;
    DELETE FROM [dbo].[Alert_Backup_History] WHERE [CreateDateTime] < @Before; SET @n = @n + @@ROWCOUNT;
    DELETE FROM [dbo].[Alert_Agent_Job_History] WHERE [CreateDateTime] < @Before; SET @n = @n + @@ROWCOUNT;
    DELETE FROM [dbo].[Alert_AlwaysOn_DB_State] WHERE [CreateDateTime] < @Before; SET @n = @n + @@ROWCOUNT;
    DELETE FROM [dbo].[Alert_Log_VLF] WHERE [CreateDateTime] < @Before; SET @n = @n + @@ROWCOUNT;
    DELETE FROM [dbo].[Alert_AzureSQLDB_Event_Log] WHERE [CreateDateTime] < @Before; SET @n = @n + @@ROWCOUNT;
    DELETE FROM [dbo].[Audit_Srvr_Lvl_Event] WHERE [CreateDateTime] < @Before; SET @n = @n + @@ROWCOUNT;
    DELETE FROM [dbo].[sqlp_wta_Minutely_Waits] WHERE [IntervalUtc] < @Before; SET @n = @n + @@ROWCOUNT;
    DELETE FROM [dbo].[sqlp_wta_Hourly_Waits] WHERE [IntervalUtc] < @Before; SET @n = @n + @@ROWCOUNT;
    DELETE FROM [dbo].[sqlp_wta_QueryStats] WHERE [IntervalUtc] < @Before; SET @n = @n + @@ROWCOUNT;
    DELETE FROM [dbo].[Srvr_Monitoring_Results] WHERE [Timestamp] < @Before; SET @n = @n + @@ROWCOUNT;
    DELETE FROM [dbo].[Srvr_DiskSpace_Usage] WHERE [Timestamp] < @Before; SET @n = @n + @@ROWCOUNT;
    DELETE FROM [dbo].[Srvr_DiskIO_Performance] WHERE [Timestamp] < @Before; SET @n = @n + @@ROWCOUNT;
    DELETE FROM [dbo].[Srvr_NetworkIO_Performance] WHERE [Timestamp] < @Before; SET @n = @n + @@ROWCOUNT;
    DELETE FROM [dbo].[Srvr_Windows_Services] WHERE [Timestamp] < @Before; SET @n = @n + @@ROWCOUNT;
    DELETE FROM [dbo].[Srvr_IIS_Instances] WHERE [Timestamp] < @Before; SET @n = @n + @@ROWCOUNT;
    DELETE FROM [dbo].[Srvr_Process_by_Memory_Performance] WHERE [Timestamp] < @Before; SET @n = @n + @@ROWCOUNT;
    DELETE FROM [dbo].[EventLogMonitoring] WHERE [TimeCollected] < @Before; SET @n = @n + @@ROWCOUNT;
    DELETE FROM [dbo].[PgCpuUsageHistory] WHERE [SampleTimeUtc] < @Before; SET @n = @n + @@ROWCOUNT;
    DELETE FROM [dbo].[PgMemoryUsageHistory] WHERE [SampleTimeUtc] < @Before; SET @n = @n + @@ROWCOUNT;
    DELETE FROM [dbo].[PgConnectionsHistory] WHERE [SampleTimeUtc] < @Before; SET @n = @n + @@ROWCOUNT;
    DELETE FROM [dbo].[PgDbStatsHistory] WHERE [SampleTimeUtc] < @Before; SET @n = @n + @@ROWCOUNT;
    DELETE FROM [dbo].[PgTopQueriesHistory] WHERE [SampleTimeUtc] < @Before; SET @n = @n + @@ROWCOUNT;
    SELECT CAST(@n AS varchar(20)) + ' rows older than ' + CAST(ISNULL(@retain, 10) AS varchar(10)) + ' days deleted.' AS [Result];
END
GO

-- create_linked_serer @server, @userid, @passwrd (sic): (re)creates a linked server to the satellite SQL Server with that
-- SQL login, which usp_upload_sqlPlanner_data_to_satellite writes through; Settings.aspx.cs:1838 (Upload to Satellite tab).
CREATE PROCEDURE [dbo].[create_linked_serer]
    @server nvarchar(256),
    @userid nvarchar(256),
    @passwrd nvarchar(256)
AS
BEGIN
    SET NOCOUNT ON;
    IF EXISTS (SELECT 1 FROM sys.servers WHERE [name] = @server)
        EXEC sp_dropserver @server = @server, @droplogins = 'droplogins';
    EXEC sp_addlinkedserver @server = @server, @srvproduct = N'SQL Server';
    EXEC sp_addlinkedsrvlogin @rmtsrvname = @server, @useself = 'false', @locallogin = NULL, @rmtuser = @userid, @rmtpassword = @passwrd;
END
GO

-- usp_win_server_usereMailID_to_receive_alert @SERVER_ADMIN_FIRST_LEVEL_ESCALATION, @SERVER_ADMIN_SECOND_LEVEL_ESCALATION:
-- saves the ';'-separated escalation addresses (NULL = none) in ApplicationConfiguration OS_SERVERS_EMAIL_RECEIPIENT;
-- Settings.aspx.cs:2983, which counts a save as done only when rows are affected (so no SET NOCOUNT ON).
CREATE PROCEDURE [dbo].[usp_win_server_usereMailID_to_receive_alert]
    @SERVER_ADMIN_FIRST_LEVEL_ESCALATION nvarchar(4000) = NULL,
    @SERVER_ADMIN_SECOND_LEVEL_ESCALATION nvarchar(4000) = NULL
AS
BEGIN
    UPDATE [dbo].[ApplicationConfiguration] SET [Val] = ISNULL(@SERVER_ADMIN_FIRST_LEVEL_ESCALATION, '')
    WHERE [ParameterDetails] = 'OS_SERVERS_EMAIL_RECEIPIENT' AND [Keys] = 'SERVER_ADMIN_FIRST_LEVEL_ESCALATION';
    IF @@ROWCOUNT = 0
        INSERT INTO [dbo].[ApplicationConfiguration] ([ParameterDetails], [Keys], [Val])
        VALUES ('OS_SERVERS_EMAIL_RECEIPIENT', 'SERVER_ADMIN_FIRST_LEVEL_ESCALATION', ISNULL(@SERVER_ADMIN_FIRST_LEVEL_ESCALATION, ''));
    UPDATE [dbo].[ApplicationConfiguration] SET [Val] = ISNULL(@SERVER_ADMIN_SECOND_LEVEL_ESCALATION, '')
    WHERE [ParameterDetails] = 'OS_SERVERS_EMAIL_RECEIPIENT' AND [Keys] = 'SERVER_ADMIN_SECOND_LEVEL_ESCALATION';
    IF @@ROWCOUNT = 0
        INSERT INTO [dbo].[ApplicationConfiguration] ([ParameterDetails], [Keys], [Val])
        VALUES ('OS_SERVERS_EMAIL_RECEIPIENT', 'SERVER_ADMIN_SECOND_LEVEL_ESCALATION', ISNULL(@SERVER_ADMIN_SECOND_LEVEL_ESCALATION, ''));
END
GO
