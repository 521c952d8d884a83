-- 020_AlertEngine.sql: what the console program (003) needs beyond 001_Tables.sql: the repository tables that the alert
-- engine (002 AlertEngine.cs: AlertMethods.PullDataOfServer, PullAuditData and the Detect_* methods) fills and reads,
-- the columns it adds to tables of 001_Tables.sql, and the table types, procedures and function that the program's modes
-- and jobs call (Program.cs, WaitStatsCollector, PgCollector). Every row of a monitored server carries the alert job's
-- JobID and CreateDateTime, the time of the pull that wrote it; the detectors read the latest pull of a job.

-- Alert_Session_Data_Found: one row per alert the engine records (DashBoard_Monitored_JobList dismisses them by job,
-- QuestSQLPlanner joins them to the CPU/RAM/drive rows of the same hour); the columns below say which alert it is, under
-- names that the CPU/RAM/drive tables don't have, since QuestSQLPlanner's SQL names their columns unqualified.
ALTER TABLE [dbo].[Alert_Session_Data_Found] ADD [Alert_Category] nvarchar(100) NULL;
GO
ALTER TABLE [dbo].[Alert_Session_Data_Found] ADD [Object_Name] nvarchar(256) NULL;
GO
ALTER TABLE [dbo].[Alert_Session_Data_Found] ADD [Severity] nvarchar(20) NULL;
GO
ALTER TABLE [dbo].[Alert_Session_Data_Found] ADD [Alert_Msg] nvarchar(max) NULL;
GO
ALTER TABLE [dbo].[Alert_Session_Data_Found] ADD [Event_DateTime] datetime NULL;
GO
ALTER TABLE [dbo].[Alert_Session_Data_Found] ADD [Email_Sent] bit NULL;
GO

-- Alert_DBSIZE: one row per database file per pull (sys.master_files; category MDFSIZE, every 12 hours); File_Type
-- ROWS or LOG, size in MB. DetectMDFSizeThreshold / DetectLDFSizeThreshold sum them per database.
ALTER TABLE [dbo].[Alert_DBSIZE] ADD [Logical_File_Name] nvarchar(256) NULL;
GO
ALTER TABLE [dbo].[Alert_DBSIZE] ADD [File_Type] nvarchar(60) NULL;
GO
ALTER TABLE [dbo].[Alert_DBSIZE] ADD [File_Size_MB] decimal(18,2) NULL;
GO
ALTER TABLE [dbo].[Alert_DBSIZE] ADD [CreateDateTime] datetime NULL;
GO

-- Alert_IO_Stats: cumulative file IO counters per pull (sys.dm_io_virtual_file_stats; category DB_IO_STATS);
-- Detect_db_latency compares the last two pulls.
ALTER TABLE [dbo].[Alert_IO_Stats] ADD [DB_Name] nvarchar(128) NULL;
GO
ALTER TABLE [dbo].[Alert_IO_Stats] ADD [File_ID] int NULL;
GO
ALTER TABLE [dbo].[Alert_IO_Stats] ADD [Num_Of_Reads] bigint NULL;
GO
ALTER TABLE [dbo].[Alert_IO_Stats] ADD [Io_Stall_Read_ms] bigint NULL;
GO
ALTER TABLE [dbo].[Alert_IO_Stats] ADD [Num_Of_Writes] bigint NULL;
GO
ALTER TABLE [dbo].[Alert_IO_Stats] ADD [Io_Stall_Write_ms] bigint NULL;
GO

-- Alert_Database_Table_Index_Storage_Detail: table and index sizes of the databases chosen for storage analysis
-- (category DBSTORAGEMONITORING, sys.dm_db_partition_stats of each database).
ALTER TABLE [dbo].[Alert_Database_Table_Index_Storage_Detail] ADD [Table_Name] nvarchar(256) NULL;
GO
ALTER TABLE [dbo].[Alert_Database_Table_Index_Storage_Detail] ADD [Index_Name] nvarchar(256) NULL;
GO
ALTER TABLE [dbo].[Alert_Database_Table_Index_Storage_Detail] ADD [Row_Count] bigint NULL;
GO
ALTER TABLE [dbo].[Alert_Database_Table_Index_Storage_Detail] ADD [Reserved_MB] decimal(18,2) NULL;
GO
ALTER TABLE [dbo].[Alert_Database_Table_Index_Storage_Detail] ADD [CreateDateTime] datetime NULL;
GO

-- Alert_CPU_Usage: CPU samples; EventDateTime is the sample's own time (ring buffer), CreateDateTime the pull's.
-- DetectCPUThreshold sets ThresholdCategoryName = 'CPU' on the samples of an alert (QuestSQLPlanner shows those).

-- Alert_Database_State: state of every database per pull (sys.databases); read by the five database-state detectors.
CREATE TABLE [dbo].[Alert_Database_State] (
    [JobID] nvarchar(50) NULL,
    [DBName] nvarchar(128) NULL,
    [State_Desc] nvarchar(60) NULL,
    [Recovery_Model_Desc] nvarchar(60) NULL,
    [CreateDateTime] datetime NULL
);
GO

-- Alert_Server_Info: SQL Server start time and physical node per pull (sys.dm_os_sys_info, SERVERPROPERTY);
-- read by Detect_ServerRebooted and Detect_SQLServerFailover.
CREATE TABLE [dbo].[Alert_Server_Info] (
    [JobID] nvarchar(50) NULL,
    [SQLServer_Start_Time] datetime NULL,
    [Physical_Node_Name] nvarchar(256) NULL,
    [CreateDateTime] datetime NULL
);
GO

-- Alert_Perf_Counter: the performance counters of each pull (sys.dm_os_performance_counters: buffer cache hit
-- ratio and its base, page life expectancy, deadlocks, batch requests, connections, blocked processes, grants
-- pending); read by Detect_BufferCacheHitRatio_Low.
CREATE TABLE [dbo].[Alert_Perf_Counter] (
    [JobID] nvarchar(50) NULL,
    [Object_Name] nvarchar(128) NULL,
    [Counter_Name] nvarchar(128) NULL,
    [Instance_Name] nvarchar(128) NULL,
    [Cntr_Value] bigint NULL,
    [CreateDateTime] datetime NULL
);
GO

-- Alert_Deadlock_Blocking_Event: deadlock (xml_deadlock_report) and blocked-process (blocked_process_report) events of
-- the job's Extended Events session, and the requests seen blocked at each pull (blocked_session,
-- sys.dm_exec_requests); Duration_Sec is how long the session waited. Read by DetectDeadLockThreshold,
-- DetectBLockThreshold and usp_subscription_dba_report.
CREATE TABLE [dbo].[Alert_Deadlock_Blocking_Event] (
    [JobID] nvarchar(50) NULL,
    [Event_Name] nvarchar(100) NULL,
    [EventDateTime] datetime NULL,
    [DatabaseName] nvarchar(128) NULL,
    [Duration_Sec] decimal(18,3) NULL,
    [Event_Data] nvarchar(max) NULL,
    [CreateDateTime] datetime NULL
);
GO

-- Alert_Backup_History: the last finished backup per database and type (D full, I differential, L log) per pull
-- (msdb.dbo.backupset; category BACKUP_HISTORY); read by the three backup-missing detectors and
-- usp_subscription_dba_report 'BACKUP_HISTORY'.
CREATE TABLE [dbo].[Alert_Backup_History] (
    [JobID] nvarchar(50) NULL,
    [DBName] nvarchar(128) NULL,
    [Backup_Type] nvarchar(10) NULL,
    [Last_Backup_Finish_Date] datetime NULL,
    [CreateDateTime] datetime NULL
);
GO

-- Alert_Agent_Job_History: outcome of each SQL Agent job run (msdb.dbo.sysjobhistory step 0; Run_Status 0 failed,
-- 1 succeeded; category AGENT_JOB_STATS), each run stored once; read by DetectAgentJobFailure.
CREATE TABLE [dbo].[Alert_Agent_Job_History] (
    [JobID] nvarchar(50) NULL,
    [Agent_Job_Name] nvarchar(256) NULL,
    [Run_DateTime] datetime NULL,
    [Run_Status] int NULL,
    [Message] nvarchar(max) NULL,
    [CreateDateTime] datetime NULL
);
GO

-- Alert_AlwaysOn_DB_State: availability database replica states per pull (sys.dm_hadr_database_replica_states);
-- read by Detect_AlwaysOn_SecReplicaLag_Delay and the Detect_Always_On_Suspend_* detectors.
CREATE TABLE [dbo].[Alert_AlwaysOn_DB_State] (
    [JobID] nvarchar(50) NULL,
    [DBName] nvarchar(128) NULL,
    [Is_Local] bit NULL,
    [Synchronization_State_Desc] nvarchar(60) NULL,
    [Is_Suspended] bit NULL,
    [Suspend_Reason_Desc] nvarchar(60) NULL,
    [Secondary_Lag_Seconds] bigint NULL,
    [CreateDateTime] datetime NULL
);
GO

-- Alert_Log_VLF: virtual log file count and log size per database per pull (sys.dm_db_log_stats; category HIGH_VLF);
-- read by Detect_HIGH_VLF.
CREATE TABLE [dbo].[Alert_Log_VLF] (
    [JobID] nvarchar(50) NULL,
    [DBName] nvarchar(128) NULL,
    [VLF_Count] int NULL,
    [Log_Size_MB] decimal(18,2) NULL,
    [CreateDateTime] datetime NULL
);
GO

-- Alert_AzureSQLDB_Event_Log: sys.event_log of an Azure SQL logical server (jobs on 'SQL Database (ManagedDB)'),
-- times in the repository's local time; read by Detect_AZ_SQL_DB_CONNECTION_FAILED and Detect_AZ_SQL_DB_Throttled_Alert.
CREATE TABLE [dbo].[Alert_AzureSQLDB_Event_Log] (
    [JobID] nvarchar(50) NULL,
    [Database_Name] nvarchar(128) NULL,
    [Start_Time] datetime NULL,
    [End_Time] datetime NULL,
    [Event_Category] nvarchar(60) NULL,
    [Event_Type] nvarchar(60) NULL,
    [Event_Subtype_Desc] nvarchar(60) NULL,
    [Severity] int NULL,
    [Event_Count] int NULL,
    [Description] nvarchar(max) NULL,
    [CreateDateTime] datetime NULL
);
GO

-- Audit_Srvr_Lvl_Event: events of the server audit SQLPlanner_ServerAudit (sys.fn_get_audit_file) of an audit job
-- (JobType 21), written by AlertMethods.PullAuditData from the last stored event on; the audit report pages read them.
CREATE TABLE [dbo].[Audit_Srvr_Lvl_Event] (
    [JobID] nvarchar(50) NULL,
    [Event_Time] datetime2 NULL,
    [Action_ID] nvarchar(10) NULL,
    [Succeeded] bit NULL,
    [Class_Type] nvarchar(10) NULL,
    [Session_Server_Principal_Name] nvarchar(128) NULL,
    [Server_Principal_Name] nvarchar(128) NULL,
    [Server_Instance_Name] nvarchar(128) NULL,
    [Database_Name] nvarchar(128) NULL,
    [Schema_Name] nvarchar(128) NULL,
    [Object_Name] nvarchar(128) NULL,
    [Statement] nvarchar(max) NULL,
    [CreateDateTime] datetime NULL
);
GO

-- Win_Server_Alert_Threshold_Settings: the Windows-server alert thresholds per server and category (CPU, MEMORY,
-- DISK_STORAGE, SERVER_DOWN, ServiceName, IIS_Service) with the columns usp_get_set_win_Server_Alert_Threshold_Settings
-- returns to Servers_Create_Alert and 001; read by USP_ORCHESTRATE_SERVER_ALERTING_CHECKS. Primary is the percent
-- (CPU, MEMORY: used; DISK_STORAGE: free), Secondary the minutes (CPU, MEMORY) or free GB (DISK_STORAGE).
CREATE TABLE [dbo].[Win_Server_Alert_Threshold_Settings] (
    [ServerGuid] nvarchar(50) NULL,
    [CategoryType] nvarchar(50) NULL,
    [Is_Required] bit NULL,
    [ThresholdLimit_Primary] nvarchar(50) NULL,
    [ThresholdLimit1_Secondary] nvarchar(50) NULL,
    [ThresholdLimit1_Third] nvarchar(50) NULL,
    [Is_ExclusionType] nvarchar(50) NULL
);
GO

-- Table types of the structured parameters (column order as the callers build their DataTables).
-- WaitStatsCollector.FlushToRepository.
CREATE TYPE [dbo].[sqlp_wta_MinutelyWaitType] AS TABLE (
    [ServerId] bigint NULL,
    [IntervalUtc] datetime NULL,
    [SqlHash] varbinary(8) NULL,
    [WaitType] nvarchar(120) NULL,
    [DatabaseName] nvarchar(128) NULL,
    [TotalWaitTimeMs] bigint NULL,
    [SampleCount] int NULL
);
GO
-- WaitStatsCollector.UpsertSqlText.
CREATE TYPE [dbo].[sqlp_wta_SqlTextType] AS TABLE (
    [ServerId] bigint NULL,
    [SqlHash] varbinary(8) NULL,
    [IsAdHoc] bit NULL,
    [SqlText] nvarchar(max) NULL
);
GO
-- PgCollector (monitor_postgresql).
CREATE TYPE [dbo].[TVP_PgCpuUsage] AS TABLE (
    [PgServerId] int NULL,
    [SampleTimeUtc] datetime NULL,
    [UserNormalPct] decimal(18,4) NULL,
    [UserNicedPct] decimal(18,4) NULL,
    [KernelPct] decimal(18,4) NULL,
    [IdlePct] decimal(18,4) NULL
);
GO
CREATE TYPE [dbo].[TVP_PgMemoryUsage] AS TABLE (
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
CREATE TYPE [dbo].[TVP_PgDbStats] AS TABLE (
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
CREATE TYPE [dbo].[TVP_PgTopQueries] AS TABLE (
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

-- sqlp_wta_usp_BulkInsert_MinutelyWaits: stores one minute of wait samples of a server (WaitStatsCollector, mode
-- WaitsAnalysis|<ServerId>); returns the number of rows stored.
CREATE PROCEDURE [dbo].[sqlp_wta_usp_BulkInsert_MinutelyWaits]
    @Waits [dbo].[sqlp_wta_MinutelyWaitType] READONLY
AS
BEGIN
    SET NOCOUNT ON;
    INSERT INTO [dbo].[sqlp_wta_Minutely_Waits] ([ServerId], [IntervalUtc], [SqlHash], [WaitType], [DatabaseName], [TotalWaitTimeMs], [SampleCount])
    SELECT [ServerId], [IntervalUtc], [SqlHash], [WaitType], [DatabaseName], [TotalWaitTimeMs], [SampleCount] FROM @Waits;
    SELECT COUNT(*) FROM @Waits;
END
GO

-- sqlp_wta_usp_UpsertSqlText: keeps the statement text per server and hash (WaitStatsCollector): new hashes are
-- added, a stored hash without text gets the text.
CREATE PROCEDURE [dbo].[sqlp_wta_usp_UpsertSqlText]
    @Texts [dbo].[sqlp_wta_SqlTextType] READONLY
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE s SET [SqlText] = t.[SqlText]
    FROM [dbo].[sqlp_wta_SqlText] s
    INNER JOIN @Texts t ON t.[ServerId] = s.[ServerId] AND t.[SqlHash] = s.[SqlHash]
    WHERE s.[SqlText] IS NULL AND t.[SqlText] IS NOT NULL;

    INSERT INTO [dbo].[sqlp_wta_SqlText] ([ServerId], [SqlHash], [IsAdHoc], [SqlText])
    SELECT t.[ServerId], t.[SqlHash], t.[IsAdHoc], t.[SqlText]
    FROM @Texts t
    WHERE NOT EXISTS (SELECT 1 FROM [dbo].[sqlp_wta_SqlText] s WHERE s.[ServerId] = t.[ServerId] AND s.[SqlHash] = t.[SqlHash]);
END
GO

-- sqlp_wta_usp_Run_Due_Jobs: the wait-analysis rollup (mode WAIT_ANALYSIS_ROLLUPJOB_EVERY15MINUTE, every 15 minutes,
-- no parameters): adds each finished hour of sqlp_wta_Minutely_Waits that is not yet in sqlp_wta_Hourly_Waits (the
-- table WaitAnalysis reads at day resolution). The callers show only its name; the rollup is a plain reading of the
-- two tables. Returns the number of hourly rows added.
CREATE PROCEDURE [dbo].[sqlp_wta_usp_Run_Due_Jobs]
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @CurrentHour datetime = DATEADD(hour, DATEDIFF(hour, 0, GETUTCDATE()), 0);

    INSERT INTO [dbo].[sqlp_wta_Hourly_Waits] ([ServerId], [IntervalUtc], [SqlHash], [WaitType], [TotalWaitTimeMs])
    SELECT m.[ServerId], DATEADD(hour, DATEDIFF(hour, 0, m.[IntervalUtc]), 0), m.[SqlHash], m.[WaitType], SUM(m.[TotalWaitTimeMs])
    FROM [dbo].[sqlp_wta_Minutely_Waits] m
    WHERE m.[IntervalUtc] < @CurrentHour
      AND NOT EXISTS (SELECT 1 FROM [dbo].[sqlp_wta_Hourly_Waits] h
                      WHERE h.[ServerId] = m.[ServerId] AND h.[IntervalUtc] = DATEADD(hour, DATEDIFF(hour, 0, m.[IntervalUtc]), 0))
    GROUP BY m.[ServerId], DATEADD(hour, DATEDIFF(hour, 0, m.[IntervalUtc]), 0), m.[SqlHash], m.[WaitType];

    SELECT @@ROWCOUNT;
END
GO

-- The PostgreSQL samples of PgCollector (mode monitor_postgresql), one procedure per history table.
CREATE PROCEDURE [dbo].[usp_PgCpuUsage_Save]
    @CpuSamples [dbo].[TVP_PgCpuUsage] READONLY
AS
BEGIN
    SET NOCOUNT ON;
    INSERT INTO [dbo].[PgCpuUsageHistory] ([PgServerId], [SampleTimeUtc], [UserNormalPct], [UserNicedPct], [KernelPct], [IdlePct])
    SELECT [PgServerId], [SampleTimeUtc], [UserNormalPct], [UserNicedPct], [KernelPct], [IdlePct] FROM @CpuSamples;
END
GO

CREATE PROCEDURE [dbo].[usp_PgMemoryUsage_Save]
    @MemSamples [dbo].[TVP_PgMemoryUsage] READONLY
AS
BEGIN
    SET NOCOUNT ON;
    INSERT INTO [dbo].[PgMemoryUsageHistory] ([PgServerId], [SampleTimeUtc], [TotalGB], [UsedGB], [FreeGB], [SwapTotalGB], [SwapUsedGB], [SwapFreeGB])
    SELECT [PgServerId], [SampleTimeUtc], [TotalGB], [UsedGB], [FreeGB], [SwapTotalGB], [SwapUsedGB], [SwapFreeGB] FROM @MemSamples;
END
GO

CREATE PROCEDURE [dbo].[usp_PgDbStats_Save]
    @DbStats [dbo].[TVP_PgDbStats] READONLY
AS
BEGIN
    SET NOCOUNT ON;
    INSERT INTO [dbo].[PgDbStatsHistory] ([PgServerId], [SampleTimeUtc], [DatabaseName], [XactCommit], [XactRollback], [BlksRead], [BlksHit], [TupReturned], [TupFetched], [TupInserted], [TupUpdated], [TupDeleted])
    SELECT [PgServerId], [SampleTimeUtc], [DatabaseName], [XactCommit], [XactRollback], [BlksRead], [BlksHit], [TupReturned], [TupFetched], [TupInserted], [TupUpdated], [TupDeleted] FROM @DbStats;
END
GO

CREATE PROCEDURE [dbo].[usp_PgTopQueries_Save]
    @TopQueries [dbo].[TVP_PgTopQueries] READONLY
AS
BEGIN
    SET NOCOUNT ON;
    INSERT INTO [dbo].[PgTopQueriesHistory] ([PgServerId], [SampleTimeUtc], [DatabaseName], [QueryId], [QueryText], [Calls], [TotalExecTimeMs], [RowsReturned], [AvgExecTimeMs])
    SELECT [PgServerId], [SampleTimeUtc], [DatabaseName], [QueryId], [QueryText], [Calls], [TotalExecTimeMs], [RowsReturned], [AvgExecTimeMs] FROM @TopQueries;
END
GO

-- USP_ORCHESTRATE_SERVER_ALERTING_CHECKS: the Windows-server alerting run (mode USP_ORCHESTRATE_SERVER_ALERTING_CHECKS,
-- every minute, no parameters). Its work cannot be read from its caller; this plain form turns 001's samples into
-- Alert_Session_Data_Found_Warning_Critical rows (read by AlertList, AlertDetailsReport, DashBoard and 001's e-mail
-- sender) for each required threshold of Win_Server_Alert_Threshold_Settings:
--   SERVER_DOWN  the server's samples of the last 5 minutes are all offline;
--   CPU, MEMORY  the average of the last ThresholdLimit1_Secondary minutes (5 when empty) is at least ThresholdLimit_Primary %;
--   DISK_STORAGE a disk's latest sample has less than ThresholdLimit_Primary % free (or less than ThresholdLimit1_Secondary GB);
--   ServiceName, IIS_Service  a service or IIS instance sampled in the last 5 minutes has an ErrorInfo.
-- Severity is 'Critical' for SERVER_DOWN and for values of 95 % and more (disks: under 5 % free), else 'Warning'.
-- An alert is not added again while the same server and category has one that ended in the same window.
CREATE PROCEDURE [dbo].[USP_ORCHESTRATE_SERVER_ALERTING_CHECKS]
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @Now datetime = GETDATE();

    INSERT INTO [dbo].[Alert_Session_Data_Found_Warning_Critical] ([ServerGuid], [ThresholdCategoryName], [Warning_Or_Critical], [EventDateServer_FromTime], [EventDateServer_EndTime], [Max_Value], [Dismiss])
    SELECT a.[ServerGuid], a.[Category], a.[Severity], a.[FromTime], a.[EndTime], a.[MaxValue], 0
    FROM (
        SELECT r.[ServerGuid], 'SERVER_DOWN' AS [Category], 'Critical' AS [Severity], MIN(r.[Timestamp]) AS [FromTime], MAX(r.[Timestamp]) AS [EndTime], 0.0 AS [MaxValue], 5 AS [WindowMinutes]
        FROM [dbo].[Srvr_Monitoring_Results] r
        INNER JOIN [dbo].[Win_Server_Alert_Threshold_Settings] t ON t.[ServerGuid] = r.[ServerGuid] AND t.[CategoryType] = 'SERVER_DOWN' AND t.[Is_Required] = 1
        WHERE r.[Timestamp] >= DATEADD(minute, -5, @Now)
        GROUP BY r.[ServerGuid]
        HAVING MAX(CASE WHEN r.[IsOnline] = 1 THEN 1 ELSE 0 END) = 0

        UNION ALL
        SELECT r.[ServerGuid], 'CPU', CASE WHEN AVG(r.[CPUUsage]) >= 95 THEN 'Critical' ELSE 'Warning' END, MIN(r.[Timestamp]), MAX(r.[Timestamp]), MAX(r.[CPUUsage]),
               ISNULL(CAST(NULLIF(t.[ThresholdLimit1_Secondary], '') AS int), 5)
        FROM [dbo].[Srvr_Monitoring_Results] r
        INNER JOIN [dbo].[Win_Server_Alert_Threshold_Settings] t ON t.[ServerGuid] = r.[ServerGuid] AND t.[CategoryType] = 'CPU' AND t.[Is_Required] = 1
        WHERE r.[IsOnline] = 1 AND r.[Timestamp] >= DATEADD(minute, -ISNULL(CAST(NULLIF(t.[ThresholdLimit1_Secondary], '') AS int), 5), @Now)
        GROUP BY r.[ServerGuid], t.[ThresholdLimit_Primary], t.[ThresholdLimit1_Secondary]
        HAVING AVG(r.[CPUUsage]) >= CAST(t.[ThresholdLimit_Primary] AS float)

        UNION ALL
        SELECT r.[ServerGuid], 'MEMORY', CASE WHEN AVG(r.[MemoryUsagePercent]) >= 95 THEN 'Critical' ELSE 'Warning' END, MIN(r.[Timestamp]), MAX(r.[Timestamp]), MAX(r.[MemoryUsagePercent]),
               ISNULL(CAST(NULLIF(t.[ThresholdLimit1_Secondary], '') AS int), 5)
        FROM [dbo].[Srvr_Monitoring_Results] r
        INNER JOIN [dbo].[Win_Server_Alert_Threshold_Settings] t ON t.[ServerGuid] = r.[ServerGuid] AND t.[CategoryType] = 'MEMORY' AND t.[Is_Required] = 1
        WHERE r.[IsOnline] = 1 AND r.[Timestamp] >= DATEADD(minute, -ISNULL(CAST(NULLIF(t.[ThresholdLimit1_Secondary], '') AS int), 5), @Now)
        GROUP BY r.[ServerGuid], t.[ThresholdLimit_Primary], t.[ThresholdLimit1_Secondary]
        HAVING AVG(r.[MemoryUsagePercent]) >= CAST(t.[ThresholdLimit_Primary] AS float)

        UNION ALL
        SELECT d.[ServerGuid], 'DISK_STORAGE', CASE WHEN MIN(100 - d.[UsedPercent]) < 5 THEN 'Critical' ELSE 'Warning' END, MIN(d.[Timestamp]), MAX(d.[Timestamp]), MAX(d.[UsedPercent]), 5
        FROM [dbo].[Srvr_DiskSpace_Usage] d
        INNER JOIN [dbo].[Win_Server_Alert_Threshold_Settings] t ON t.[ServerGuid] = d.[ServerGuid] AND t.[CategoryType] = 'DISK_STORAGE' AND t.[Is_Required] = 1
        WHERE d.[Timestamp] = (SELECT MAX(x.[Timestamp]) FROM [dbo].[Srvr_DiskSpace_Usage] x WHERE x.[ServerGuid] = d.[ServerGuid] AND x.[DiskDriveName] = d.[DiskDriveName])
          AND d.[Timestamp] >= DATEADD(minute, -5, @Now)
          AND (100 - d.[UsedPercent] < CAST(NULLIF(t.[ThresholdLimit_Primary], '') AS float)
               OR d.[FreeSpaceGB] < CAST(NULLIF(t.[ThresholdLimit1_Secondary], '') AS float))
        GROUP BY d.[ServerGuid]

        UNION ALL
        SELECT s.[ServerGuid], 'ServiceName', 'Warning', MIN(s.[Timestamp]), MAX(s.[Timestamp]), COUNT(DISTINCT s.[ServiceName]), 5
        FROM [dbo].[Srvr_Windows_Services] s
        INNER JOIN [dbo].[Win_Server_Alert_Threshold_Settings] t ON t.[ServerGuid] = s.[ServerGuid] AND t.[CategoryType] = 'ServiceName' AND t.[Is_Required] = 1
        WHERE s.[Timestamp] >= DATEADD(minute, -5, @Now) AND ISNULL(s.[ErrorInfo], '') <> ''
        GROUP BY s.[ServerGuid]

        UNION ALL
        SELECT i.[ServerGuid], 'IIS_Service', 'Warning', MIN(i.[Timestamp]), MAX(i.[Timestamp]), COUNT(DISTINCT i.[Name]), 5
        FROM [dbo].[Srvr_IIS_Instances] i
        INNER JOIN [dbo].[Win_Server_Alert_Threshold_Settings] t ON t.[ServerGuid] = i.[ServerGuid] AND t.[CategoryType] = 'IIS_Service' AND t.[Is_Required] = 1
        WHERE i.[Timestamp] >= DATEADD(minute, -5, @Now) AND ISNULL(i.[ErrorInfo], '') <> ''
        GROUP BY i.[ServerGuid]
    ) a
    WHERE NOT EXISTS (SELECT 1 FROM [dbo].[Alert_Session_Data_Found_Warning_Critical] w
                      WHERE w.[ServerGuid] = a.[ServerGuid] AND w.[ThresholdCategoryName] = a.[Category]
                        AND w.[EventDateServer_EndTime] >= DATEADD(minute, -a.[WindowMinutes], @Now));

    SELECT 'SUCCESS';
END
GO

-- usp_subscription_dba_report: the data of the subscription reports (003 Method_Reports_Subscription, Program's
-- DBA report). Without @ReportName_SQLQry: the backup jobs with their last run (table "JobMaster"). With it, for
-- @JobID over the last day: DEADLOCK_QRY_DETAILS / BLOCKING_QRY_DETAILS the events, DB_WISE_NO /
-- TOTAL_BLOCK_CNT_DB_LEVEL their count per database; BACKUP_HISTORY the last backups of every monitored server
-- (the caller passes a fixed @JobID). The report layouts are not in the repository; the columns are the plainest.
CREATE PROCEDURE [dbo].[usp_subscription_dba_report]
    @JobID nvarchar(50) = NULL,
    @ReportName_SQLQry nvarchar(100) = NULL,
    @ReportName nvarchar(256) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @From datetime = DATEADD(day, -1, GETDATE());

    IF @ReportName_SQLQry IS NULL OR @ReportName_SQLQry = ''
        SELECT j.[JobID], j.[JobName], b.[ServerAddress], b.[DBName], j.[LastRunDateTime], j.[JobRunningStatus],
               (SELECT TOP 1 l.[JobExecutionSuccessOrFail] FROM [dbo].[JobLog] l WHERE l.[JobID] = j.[JobID] ORDER BY l.[CreateDatetime] DESC) AS [LastRunSucceeded]
        FROM [dbo].[JobMaster] j
        INNER JOIN [dbo].[BackupJobConfiguration] b ON b.[JobID] = j.[JobID]
        WHERE j.[JobType] = 1 AND j.[IsDeleted] = 0
        ORDER BY j.[JobName];
    ELSE IF @ReportName_SQLQry IN ('DEADLOCK_QRY_DETAILS', 'BLOCKING_QRY_DETAILS')
        SELECT a.[ServerAddress], e.[DatabaseName], e.[Event_Name], e.[EventDateTime], e.[Duration_Sec], e.[Event_Data]
        FROM [dbo].[Alert_Deadlock_Blocking_Event] e
        INNER JOIN [dbo].[AlertMe] a ON a.[JobID] = e.[JobID]
        WHERE e.[JobID] = @JobID AND e.[EventDateTime] >= @From
          AND ((@ReportName_SQLQry = 'DEADLOCK_QRY_DETAILS' AND e.[Event_Name] = 'xml_deadlock_report')
               OR (@ReportName_SQLQry = 'BLOCKING_QRY_DETAILS' AND e.[Event_Name] IN ('blocked_process_report', 'blocked_session')))
        ORDER BY e.[EventDateTime] DESC;
    ELSE IF @ReportName_SQLQry IN ('DB_WISE_NO', 'TOTAL_BLOCK_CNT_DB_LEVEL')
        SELECT e.[DatabaseName], COUNT(*) AS [Event_Count]
        FROM [dbo].[Alert_Deadlock_Blocking_Event] e
        WHERE e.[JobID] = @JobID AND e.[EventDateTime] >= @From
          AND ((@ReportName_SQLQry = 'DB_WISE_NO' AND e.[Event_Name] = 'xml_deadlock_report')
               OR (@ReportName_SQLQry = 'TOTAL_BLOCK_CNT_DB_LEVEL' AND e.[Event_Name] IN ('blocked_process_report', 'blocked_session')))
        GROUP BY e.[DatabaseName]
        ORDER BY COUNT(*) DESC;
    ELSE IF @ReportName_SQLQry = 'BACKUP_HISTORY'
        SELECT a.[ServerAddress], h.[DBName], h.[Backup_Type], h.[Last_Backup_Finish_Date], h.[CreateDateTime]
        FROM [dbo].[Alert_Backup_History] h
        INNER JOIN [dbo].[AlertMe] a ON a.[JobID] = h.[JobID]
        WHERE h.[CreateDateTime] = (SELECT MAX(x.[CreateDateTime]) FROM [dbo].[Alert_Backup_History] x WHERE x.[JobID] = h.[JobID])
        ORDER BY a.[ServerAddress], h.[DBName], h.[Backup_Type];
END
GO

-- usp_upload_sqlPlanner_data_to_satellite: the satellite sync (JobType 51 job that Settings creates, run by 003 through
-- BackupJobConfiguration.ShowPreparedSQL). Its work cannot be read from its callers; this plain form copies the
-- monitoring tables to the satellite server that Settings keeps in ApplicationConfiguration SATELLITE_SERVER
-- (Val = linked server, Keys = database), replacing the satellite's rows; nothing when no satellite is set.
CREATE PROCEDURE [dbo].[usp_upload_sqlPlanner_data_to_satellite]
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @Server nvarchar(256), @Db nvarchar(256), @Target nvarchar(600), @Sql nvarchar(max) = N'';
    SELECT TOP 1 @Server = [Val], @Db = [Keys] FROM [dbo].[ApplicationConfiguration] WHERE [ParameterDetails] = 'SATELLITE_SERVER';
    IF ISNULL(@Server, '') = '' OR ISNULL(@Db, '') = ''
        RETURN;

    SET @Target = QUOTENAME(@Server) + N'.' + QUOTENAME(@Db) + N'.[dbo].';
    SELECT @Sql = @Sql + N'DELETE FROM ' + @Target + QUOTENAME(t.[name]) + N'; INSERT INTO ' + @Target + QUOTENAME(t.[name]) + N' SELECT * FROM [dbo].' + QUOTENAME(t.[name]) + N'; '
    FROM (VALUES (N'JobMaster'), (N'AlertMe'), (N'Alert_CPU_Usage'), (N'Alert_RAM_Usage'), (N'Alert_ServerDiskSpace'), (N'Alert_Session_Data_Found'),
                 (N'Alert_SQL_Error_Log'), (N'Alert_SQL_Server_Connectivity'), (N'Alert_Database_State'), (N'Alert_Backup_History')) t([name]);
    EXEC (@Sql);
END
GO

-- fn_dir_format_for_backup_restore_path: a directory of a backup job (StorageLocationPath, SharedDirectoryPath,
-- TestServer_RestoreDirectoryPath) as 003 joins it with a file name: trimmed, ending in one separator ('/' for a path
-- that starts with '/', else '\'); '' for an empty path.
CREATE FUNCTION [dbo].[fn_dir_format_for_backup_restore_path] (@Path nvarchar(1000))
RETURNS nvarchar(1000)
AS
BEGIN
    DECLARE @p nvarchar(1000) = LTRIM(RTRIM(ISNULL(@Path, '')));
    IF @p = ''
        RETURN '';
    IF LEFT(@p, 1) = '/'
        RETURN CASE WHEN RIGHT(@p, 1) = '/' THEN @p ELSE @p + '/' END;
    RETURN CASE WHEN RIGHT(@p, 1) = '\' THEN @p ELSE @p + '\' END;
END
GO
