-- 160_Pages_HealthReports.sql: what the health report pages call in the repository database beyond the tables of
-- 001_Tables.sql and 020_AlertEngine.sql: AnalyzeServerPerformanceKPI, AnalyzeDBHealth, AnalyzeDB_Drive_Storage,
-- LiveMonitor, WatchLiveResourceUsage_Rpt, HighAvailabilityMonitoring, HighAvailability_AO_Hstry_Err,
-- SQL_Srvr_Err_Log_Rpt, All_Server_Disk_Space_Rpt and Toolbox_Basic_DB_All_Server_DiskSpaceRpt. The procedures read the
-- rows the alert engine (002 AlertEngine.cs, AlertMethods.PullDataOfServer) stores per pull: every row carries the
-- alert job's JobID and CreateDateTime, the time of the pull that wrote it.

-- usp_all_srvr_disk_space_rpt: the drives of every monitored SQL Server the user may see, from the latest disk pull of
-- each alert job (Alert_ServerDiskSpace); All_Server_Disk_Space_Rpt.aspx.cs:45 (@UserId) and DashBoard.aspx.cs:340 bind
-- it to GridViewDiskSpaceAnalyze.
CREATE PROCEDURE [dbo].[usp_all_srvr_disk_space_rpt]
    @UserId int
AS
BEGIN
    SET NOCOUNT ON;
    SELECT A.[ServerAddress], D.[Drive_Name], D.[Drive_Size_GB], D.[Drive_Size_GB] - D.[Free_Space_GB] AS [Used_Space_GB],
           D.[Free_Space_GB], D.[Space_Free_Percentage], D.[CreateDateTime]
    FROM [dbo].[Alert_ServerDiskSpace] D
    INNER JOIN [dbo].[AlertMe] A ON A.[JobID] = D.[JobID]
    INNER JOIN [dbo].[JobMaster] J ON J.[JobID] = D.[JobID]
    WHERE J.[IsDeleted] = 0
      AND D.[JobID] IN (SELECT [jobid] FROM [dbo].[udf_get_users_access_to_server](@UserId))
      AND D.[CreateDateTime] = (SELECT MAX(X.[CreateDateTime]) FROM [dbo].[Alert_ServerDiskSpace] X WHERE X.[JobID] = D.[JobID])
    ORDER BY D.[Space_Free_Percentage], A.[ServerAddress], D.[Drive_Name];
END
GO

-- usp_get_all_db_space_rpt: the databases of every monitored SQL Server with their data and log file sizes, from the
-- latest file-size pull of each alert job (Alert_DBSIZE, sizes in MB); Toolbox_Basic_DB_All_Server_DiskSpaceRpt.aspx.cs:35
-- binds it to GridViewDBSpaceAnalyze, nine columns, column 7 (Details) is hidden and shown as every cell's tooltip.
CREATE PROCEDURE [dbo].[usp_get_all_db_space_rpt]
AS
BEGIN
    SET NOCOUNT ON;
    SELECT A.[ServerAddress], S.[DB_Names] AS [DB_Name],
           SUM(CASE WHEN S.[File_Type] = 'LOG' THEN 0 ELSE S.[File_Size_MB] END) AS [Data_Size_MB],
           SUM(CASE WHEN S.[File_Type] = 'LOG' THEN S.[File_Size_MB] ELSE 0 END) AS [Log_Size_MB],
           SUM(S.[File_Size_MB]) AS [Total_Size_MB],
           SUM(CASE WHEN S.[File_Type] = 'LOG' THEN 0 ELSE 1 END) AS [Data_Files],
           SUM(CASE WHEN S.[File_Type] = 'LOG' THEN 1 ELSE 0 END) AS [Log_Files],
           A.[ServerAddress] + ' / ' + S.[DB_Names] + ': ' + CAST(COUNT(*) AS varchar(10)) + ' file(s)' AS [Details],
           MAX(S.[CreateDateTime]) AS [CreateDateTime]
    FROM [dbo].[Alert_DBSIZE] S
    INNER JOIN [dbo].[AlertMe] A ON A.[JobID] = S.[JobID]
    INNER JOIN [dbo].[JobMaster] J ON J.[JobID] = S.[JobID]
    WHERE J.[IsDeleted] = 0
      AND S.[CreateDateTime] = (SELECT MAX(X.[CreateDateTime]) FROM [dbo].[Alert_DBSIZE] X WHERE X.[JobID] = S.[JobID])
    GROUP BY A.[ServerAddress], S.[DB_Names]
    ORDER BY SUM(S.[File_Size_MB]) DESC;
END
GO

-- usp_rpt_DB_Space_Analysis: database and table storage of one alert job. @rptlevel:
--   TBL_SPC_DATEWISE_TREND (AnalyzeDBHealth.aspx.cs:134): reserved MB and rows per table of @DBNAME per pull in
--     [@StartDate, @EndDate] (Alert_Database_Table_Index_Storage_Detail);
--   DB_SPACE_OVERALL (AnalyzeDBHealth.aspx.cs:183): the files of @DBNAME in the latest file-size pull (Alert_DBSIZE);
--   TBL_SPC_OVERALL (AnalyzeDBHealth.aspx.cs:253): tables and indexes of @DBNAME in the latest storage pull;
--   ALL_DB_SPACE_OVERALL (AnalyzeDB_Drive_Storage.aspx.cs:521): data/log MB per database in the latest file-size pull;
--   GRID_OVERALL_ALL_DB_SIZE (AnalyzeDB_Drive_Storage.aspx.cs:558): the same per database for GridView_OVERALL_DBSIZE
--     (cell 0 the database name that AnalyzeDBHealth reads, column 4 the hidden tooltip text).
CREATE PROCEDURE [dbo].[usp_rpt_DB_Space_Analysis]
    @JobID nvarchar(50),
    @DBNAME nvarchar(128) = '',
    @rptlevel varchar(50),
    @StartDate datetime = NULL,
    @EndDate datetime = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF @rptlevel = 'TBL_SPC_DATEWISE_TREND'
    BEGIN
        SELECT T.[CreateDateTime], T.[DBNAME], T.[Table_Name], SUM(T.[Row_Count]) AS [Row_Count], SUM(T.[Reserved_MB]) AS [Reserved_MB]
        FROM [dbo].[Alert_Database_Table_Index_Storage_Detail] T
        WHERE T.[JobID] = @JobID AND T.[DBNAME] = @DBNAME
          AND T.[CreateDateTime] >= ISNULL(@StartDate, '19000101') AND T.[CreateDateTime] <= ISNULL(@EndDate, '99991231')
        GROUP BY T.[CreateDateTime], T.[DBNAME], T.[Table_Name]
        ORDER BY T.[CreateDateTime], T.[Table_Name];
    END
    ELSE IF @rptlevel = 'DB_SPACE_OVERALL'
    BEGIN
        SELECT S.[DB_Names], S.[Logical_File_Name], S.[File_Type], S.[File_Size_MB], S.[CreateDateTime]
        FROM [dbo].[Alert_DBSIZE] S
        WHERE S.[JobID] = @JobID AND S.[DB_Names] = @DBNAME
          AND S.[CreateDateTime] = (SELECT MAX(X.[CreateDateTime]) FROM [dbo].[Alert_DBSIZE] X WHERE X.[JobID] = @JobID)
        ORDER BY S.[File_Type] DESC, S.[Logical_File_Name];
    END
    ELSE IF @rptlevel = 'TBL_SPC_OVERALL'
    BEGIN
        SELECT T.[Table_Name], T.[Index_Name], T.[Row_Count], T.[Reserved_MB], T.[CreateDateTime]
        FROM [dbo].[Alert_Database_Table_Index_Storage_Detail] T
        WHERE T.[JobID] = @JobID AND T.[DBNAME] = @DBNAME
          AND T.[CreateDateTime] = (SELECT MAX(X.[CreateDateTime]) FROM [dbo].[Alert_Database_Table_Index_Storage_Detail] X WHERE X.[JobID] = @JobID AND X.[DBNAME] = @DBNAME)
        ORDER BY T.[Reserved_MB] DESC, T.[Table_Name];
    END
    ELSE IF @rptlevel IN ('ALL_DB_SPACE_OVERALL', 'GRID_OVERALL_ALL_DB_SIZE')
    BEGIN
        SELECT S.[DB_Names] AS [DB_Name],
               SUM(CASE WHEN S.[File_Type] = 'LOG' THEN 0 ELSE S.[File_Size_MB] END) AS [Data_Size_MB],
               SUM(CASE WHEN S.[File_Type] = 'LOG' THEN S.[File_Size_MB] ELSE 0 END) AS [Log_Size_MB],
               SUM(S.[File_Size_MB]) AS [Total_Size_MB],
               S.[DB_Names] + ': ' + CAST(COUNT(*) AS varchar(10)) + ' file(s), collected ' + CONVERT(varchar(19), MAX(S.[CreateDateTime]), 120) AS [Details],
               MAX(S.[CreateDateTime]) AS [CreateDateTime]
        FROM [dbo].[Alert_DBSIZE] S
        WHERE S.[JobID] = @JobID
          AND S.[CreateDateTime] = (SELECT MAX(X.[CreateDateTime]) FROM [dbo].[Alert_DBSIZE] X WHERE X.[JobID] = @JobID)
        GROUP BY S.[DB_Names]
        ORDER BY SUM(S.[File_Size_MB]) DESC;
    END
END
GO

-- usp_get_db_size_growth_trend_rpt: size in MB of each database of an alert job per file-size pull in
-- [@StartDate, @EndDate] (Alert_DBSIZE); AnalyzeDB_Drive_Storage.aspx.cs:335. @DB_Names is a comma-separated list of
-- database names chosen in ListBoxListDatabase, or what the page sends for "all" ('' or '1=1 and ').
CREATE PROCEDURE [dbo].[usp_get_db_size_growth_trend_rpt]
    @JobID nvarchar(50),
    @DB_Names nvarchar(max) = '',
    @StartDate datetime,
    @EndDate datetime
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @All bit = CASE WHEN LTRIM(RTRIM(ISNULL(@DB_Names, ''))) = '' OR @DB_Names LIKE '1=1%' THEN 1 ELSE 0 END;
    SELECT S.[CreateDateTime], S.[DB_Names],
           SUM(CASE WHEN S.[File_Type] = 'LOG' THEN 0 ELSE S.[File_Size_MB] END) AS [Data_Size_MB],
           SUM(CASE WHEN S.[File_Type] = 'LOG' THEN S.[File_Size_MB] ELSE 0 END) AS [Log_Size_MB],
           SUM(S.[File_Size_MB]) AS [Total_Size_MB]
    FROM [dbo].[Alert_DBSIZE] S
    WHERE S.[JobID] = @JobID
      AND S.[CreateDateTime] >= @StartDate AND S.[CreateDateTime] <= @EndDate
      AND (@All = 1 OR CHARINDEX(',' + S.[DB_Names] + ',', ',' + @DB_Names + ',') > 0)
    GROUP BY S.[CreateDateTime], S.[DB_Names]
    ORDER BY S.[CreateDateTime], S.[DB_Names];
END
GO

-- usp_rpt_get_disk_Growth: size, used and free GB of the drives of an alert job per hour (@rptlevel 'HOUR') or per day
-- ('DAY') in [@StartDate, @EndDate] (Alert_ServerDiskSpace; the largest size and the smallest free space of the
-- period); @DB_Name is the drive chosen in ListBoxDiskDrive or 'ALL'. AnalyzeDB_Drive_Storage.aspx.cs:468.
CREATE PROCEDURE [dbo].[usp_rpt_get_disk_Growth]
    @JobID nvarchar(50),
    @StartDate datetime,
    @EndDate datetime,
    @rptlevel varchar(10) = 'HOUR',
    @DB_Name nvarchar(100) = 'ALL'
AS
BEGIN
    SET NOCOUNT ON;
    SELECT CASE WHEN @rptlevel = 'DAY' THEN CONVERT(varchar(10), D.[CreateDateTime], 120) ELSE CONVERT(varchar(13), D.[CreateDateTime], 120) + ':00' END AS [Period],
           D.[Drive_Name],
           MAX(D.[Drive_Size_GB]) AS [Drive_Size_GB],
           MAX(D.[Drive_Size_GB]) - MIN(D.[Free_Space_GB]) AS [Used_Space_GB],
           MIN(D.[Free_Space_GB]) AS [Free_Space_GB],
           MIN(D.[Space_Free_Percentage]) AS [Space_Free_Percentage]
    FROM [dbo].[Alert_ServerDiskSpace] D
    WHERE D.[JobID] = @JobID
      AND D.[CreateDateTime] >= @StartDate AND D.[CreateDateTime] <= @EndDate
      AND (@DB_Name = 'ALL' OR D.[Drive_Name] = @DB_Name)
    GROUP BY CASE WHEN @rptlevel = 'DAY' THEN CONVERT(varchar(10), D.[CreateDateTime], 120) ELSE CONVERT(varchar(13), D.[CreateDateTime], 120) + ':00' END, D.[Drive_Name]
    ORDER BY 1, D.[Drive_Name];
END
GO

-- usp_rpt_srvr_performace_cntr: performance counters of an alert job in [@StartDate, @EndDate], from the counters the
-- alert engine pulls (Alert_Perf_Counter, sys.dm_os_performance_counters values as read). AnalyzeServerPerformanceKPI:
--   @RecordType 'NUMBEROFCONNECTION_DETAILS', @RptLevel 'SERVER' (.cs:228): 'User Connections' per pull
--     (CreateDateTime, Val); @RptLevel 'DB' (.cs:166): the same counter per instance name (CreateDateTime, Instance_Name, Val);
--   'PERFORMANCE_COUNTER_DETAILS' with @Perf_Cntr_Name (.cs:279-1031): CreateDateTime, Val of the named counter
--     ('Cache Pages', 'Database pages', 'SQL Cache Memory' and 'Lock Memory' in KB, 'Page Life Expectency in seconds',
--     'BufferCacheHitRatio' as ratio * 100 / base, 'Checkpointpagessec', 'LAZYWRITES_SEC');
--     @RptLevel 'SQL_COMPILATION' (.cs:1117): CreateDateTime, BatchRequests, SQL_Compilations, SQL_Re_Compilations;
--   'MEMORY_USAGE_DETAILS', @RptLevel 'BUFFER_POOL' (.cs:926): CreateDateTime, Buffer_Pool_Committed, Buffer_Pool_Visible
--     (Total / Target Server Memory, KB).
-- A counter the engine does not pull gives no rows (the page then draws no chart).
CREATE PROCEDURE [dbo].[usp_rpt_srvr_performace_cntr]
    @Perf_Cntr_Name nvarchar(128) = '',
    @JobID nvarchar(50),
    @StartDate datetime,
    @EndDate datetime,
    @RecordType varchar(50),
    @RptLevel varchar(50)
AS
BEGIN
    SET NOCOUNT ON;
    IF @RecordType = 'NUMBEROFCONNECTION_DETAILS' AND @RptLevel = 'DB'
    BEGIN
        SELECT P.[CreateDateTime], P.[Instance_Name], SUM(P.[Cntr_Value]) AS [Val]
        FROM [dbo].[Alert_Perf_Counter] P
        WHERE P.[JobID] = @JobID AND P.[Counter_Name] = 'User Connections'
          AND P.[CreateDateTime] >= @StartDate AND P.[CreateDateTime] <= @EndDate
        GROUP BY P.[CreateDateTime], P.[Instance_Name]
        ORDER BY P.[CreateDateTime];
    END
    ELSE IF @RecordType = 'NUMBEROFCONNECTION_DETAILS'
    BEGIN
        SELECT P.[CreateDateTime], SUM(P.[Cntr_Value]) AS [Val]
        FROM [dbo].[Alert_Perf_Counter] P
        WHERE P.[JobID] = @JobID AND P.[Counter_Name] = 'User Connections'
          AND P.[CreateDateTime] >= @StartDate AND P.[CreateDateTime] <= @EndDate
        GROUP BY P.[CreateDateTime]
        ORDER BY P.[CreateDateTime];
    END
    ELSE IF @RecordType = 'MEMORY_USAGE_DETAILS'
    BEGIN
        SELECT P.[CreateDateTime],
               SUM(CASE WHEN P.[Counter_Name] = 'Total Server Memory (KB)' THEN P.[Cntr_Value] ELSE 0 END) AS [Buffer_Pool_Committed],
               SUM(CASE WHEN P.[Counter_Name] = 'Target Server Memory (KB)' THEN P.[Cntr_Value] ELSE 0 END) AS [Buffer_Pool_Visible]
        FROM [dbo].[Alert_Perf_Counter] P
        WHERE P.[JobID] = @JobID AND P.[Counter_Name] IN ('Total Server Memory (KB)', 'Target Server Memory (KB)')
          AND P.[CreateDateTime] >= @StartDate AND P.[CreateDateTime] <= @EndDate
        GROUP BY P.[CreateDateTime]
        ORDER BY P.[CreateDateTime];
    END
    ELSE IF @RptLevel = 'SQL_COMPILATION'
    BEGIN
        SELECT P.[CreateDateTime],
               SUM(CASE WHEN P.[Counter_Name] = 'Batch Requests/sec' THEN P.[Cntr_Value] ELSE 0 END) AS [BatchRequests],
               SUM(CASE WHEN P.[Counter_Name] = 'SQL Compilations/sec' THEN P.[Cntr_Value] ELSE 0 END) AS [SQL_Compilations],
               SUM(CASE WHEN P.[Counter_Name] = 'SQL Re-Compilations/sec' THEN P.[Cntr_Value] ELSE 0 END) AS [SQL_Re_Compilations]
        FROM [dbo].[Alert_Perf_Counter] P
        WHERE P.[JobID] = @JobID AND P.[Counter_Name] IN ('Batch Requests/sec', 'SQL Compilations/sec', 'SQL Re-Compilations/sec')
          AND P.[CreateDateTime] >= @StartDate AND P.[CreateDateTime] <= @EndDate
        GROUP BY P.[CreateDateTime]
        ORDER BY P.[CreateDateTime];
    END
    ELSE IF @Perf_Cntr_Name = 'BufferCacheHitRatio'
    BEGIN
        SELECT P.[CreateDateTime],
               CAST(SUM(CASE WHEN P.[Counter_Name] = 'Buffer cache hit ratio' THEN P.[Cntr_Value] ELSE 0 END) * 100.0
                    / NULLIF(SUM(CASE WHEN P.[Counter_Name] = 'Buffer cache hit ratio base' THEN P.[Cntr_Value] ELSE 0 END), 0) AS decimal(10,2)) AS [Val]
        FROM [dbo].[Alert_Perf_Counter] P
        WHERE P.[JobID] = @JobID AND P.[Counter_Name] IN ('Buffer cache hit ratio', 'Buffer cache hit ratio base')
          AND P.[CreateDateTime] >= @StartDate AND P.[CreateDateTime] <= @EndDate
        GROUP BY P.[CreateDateTime]
        ORDER BY P.[CreateDateTime];
    END
    ELSE
    BEGIN
        DECLARE @Counter nvarchar(128) = CASE @Perf_Cntr_Name
            WHEN 'Cache Pages' THEN 'Cache Pages'
            WHEN 'Database pages' THEN 'Database pages'
            WHEN 'SQL Cache Memory' THEN 'SQL Cache Memory (KB)'
            WHEN 'Page Life Expectency in seconds' THEN 'Page life expectancy'
            WHEN 'Checkpointpagessec' THEN 'Checkpoint pages/sec'
            WHEN 'Lock Memory' THEN 'Lock Memory (KB)'
            WHEN 'LAZYWRITES_SEC' THEN 'Lazy writes/sec'
            ELSE @Perf_Cntr_Name END;
        SELECT P.[CreateDateTime], SUM(P.[Cntr_Value]) AS [Val]
        FROM [dbo].[Alert_Perf_Counter] P
        WHERE P.[JobID] = @JobID AND P.[Counter_Name] = @Counter
          AND P.[CreateDateTime] >= @StartDate AND P.[CreateDateTime] <= @EndDate
        GROUP BY P.[CreateDateTime]
        ORDER BY P.[CreateDateTime];
    END
END
GO

-- usp_get_top_servers_Overall_dashboard (LiveMonitor.aspx.cs:153, report type 'CPU') is not written here: it is one
-- procedure for many report types, defined with its 'CPU' branch in 150_Pages_Dashboards.sql and 170_Pages_Settings.sql.

-- Watch_LiveReport_Request: one row per "watch live" request of WatchLiveResourceUsage_Rpt (the page's session id, the
-- chosen JobIDs as 'id|||id|||', the window in minutes, the user); written by usp_insert_Watch_LiveReport_Request, read by
-- usp_get_Live_Server_resource_Usage.
CREATE TABLE [dbo].[Watch_LiveReport_Request] (
    [Watch_APPSessionID] nvarchar(50) NULL,
    [Jobids] nvarchar(max) NULL,
    [FromLastN_Minutes] int NULL,
    [UserLoginName] nvarchar(256) NULL,
    [CreateDateTime] datetime NULL DEFAULT (getdate())
);
GO

-- usp_insert_Watch_LiveReport_Request: stores the request of WatchLiveResourceUsage_Rpt.aspx.cs:246 (submit); a new
-- request of the same page session replaces the earlier one.
CREATE PROCEDURE [dbo].[usp_insert_Watch_LiveReport_Request]
    @Watch_APPSessionID nvarchar(50),
    @Jobids nvarchar(max),
    @FromLastN_Minutes int,
    @UserLoginName nvarchar(256)
AS
BEGIN
    SET NOCOUNT ON;
    DELETE FROM [dbo].[Watch_LiveReport_Request] WHERE [Watch_APPSessionID] = @Watch_APPSessionID;
    INSERT INTO [dbo].[Watch_LiveReport_Request] ([Watch_APPSessionID], [Jobids], [FromLastN_Minutes], [UserLoginName], [CreateDateTime])
    VALUES (@Watch_APPSessionID, @Jobids, @FromLastN_Minutes, @UserLoginName, GETDATE());
END
GO

-- usp_get_Live_Server_resource_Usage: CPU ('CPU', Alert_CPU_Usage) or memory ('MEMORY', Alert_RAM_Usage) samples of the
-- servers of the stored request, from its window of minutes before now; WatchLiveResourceUsage_Rpt.aspx.cs:100,149
-- (submit and timer) fill tbl_Overall_TopSrvr_CPU and tbl_LIVE_RAM_USED from it.
CREATE PROCEDURE [dbo].[usp_get_Live_Server_resource_Usage]
    @RptType varchar(20),
    @Watch_APPSessionID nvarchar(50)
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @Jobids nvarchar(max), @Minutes int;
    SELECT @Jobids = [Jobids], @Minutes = [FromLastN_Minutes] FROM [dbo].[Watch_LiveReport_Request] WHERE [Watch_APPSessionID] = @Watch_APPSessionID;
    DECLARE @From datetime = DATEADD(minute, -ISNULL(@Minutes, 0), GETDATE());
    IF @RptType = 'CPU'
        SELECT A.[ServerAddress], C.[EventDateTime], C.[SQLCPU_Usage],
               100 - C.[Idle_CPU_Percent] - C.[SQLCPU_Usage] AS [Other_CPU_Usage]
        FROM [dbo].[Alert_CPU_Usage] C
        INNER JOIN [dbo].[AlertMe] A ON A.[JobID] = C.[JobID]
        WHERE CHARINDEX('|||' + C.[JobID] + '|||', '|||' + ISNULL(@Jobids, '')) > 0 AND C.[EventDateTime] >= @From
        ORDER BY A.[ServerAddress], C.[EventDateTime];
    ELSE
        SELECT A.[ServerAddress], R.[CreateDateTime], R.[Total_Physical_Memory_GB], R.[Total_Memory_Used_GB],
               R.[Total_SQL_Server_instance_Memory_used_GB]
        FROM [dbo].[Alert_RAM_Usage] R
        INNER JOIN [dbo].[AlertMe] A ON A.[JobID] = R.[JobID]
        WHERE CHARINDEX('|||' + R.[JobID] + '|||', '|||' + ISNULL(@Jobids, '')) > 0 AND R.[CreateDateTime] >= @From
        ORDER BY A.[ServerAddress], R.[CreateDateTime];
END
GO

-- vw_AlwaysOn_Replica_State: the Always On database replica states of every pull (Alert_AlwaysOn_DB_State,
-- sys.dm_hadr_database_replica_states) with the server of the alert job. The engine does not pull the availability group
-- or the replica names: a row of the local replica carries the job's server address, a row of another replica (only a
-- primary sees them) the text 'remote replica'; the local replica is PRIMARY when the pull holds rows of other replicas,
-- else SECONDARY, and the other replicas are SECONDARY; the availability group is shown as 'N/A'. Read by the Always On procedures below.
CREATE VIEW [dbo].[vw_AlwaysOn_Replica_State]
AS
SELECT S.[JobID], A.[ServerAddress] AS [Server_Name], 'N/A' AS [Availability_Group_Name],
       CASE WHEN S.[Is_Local] = 1 THEN A.[ServerAddress] ELSE 'remote replica' END AS [replica_server_name],
       CASE WHEN S.[Is_Local] = 1 AND EXISTS (SELECT 1 FROM [dbo].[Alert_AlwaysOn_DB_State] O WHERE O.[JobID] = S.[JobID] AND O.[CreateDateTime] = S.[CreateDateTime] AND O.[Is_Local] = 0)
            THEN 'PRIMARY' ELSE 'SECONDARY' END AS [role_desc],
       S.[DBName], S.[Synchronization_State_Desc], S.[Is_Suspended], S.[Suspend_Reason_Desc], S.[Secondary_Lag_Seconds], S.[CreateDateTime],
       CASE WHEN S.[Is_Suspended] = 1 OR S.[Synchronization_State_Desc] NOT IN ('SYNCHRONIZED', 'SYNCHRONIZING') THEN 1 ELSE 0 END AS [Is_Error]
FROM [dbo].[Alert_AlwaysOn_DB_State] S
INNER JOIN [dbo].[AlertMe] A ON A.[JobID] = S.[JobID];
GO

-- usp_get_alwaysOn_Dashboard: one row per server, replica and role in the latest Always On pull of each alert job
-- (HighAvailabilityMonitoring.aspx.cs:37, grid GridView_AlwaysOn_rpt, keys JobID, replica_server_name, role_desc);
-- Synchronization_Health is NOT_HEALTHY when a database of the replica is suspended or not synchronizing.
CREATE PROCEDURE [dbo].[usp_get_alwaysOn_Dashboard]
AS
BEGIN
    SET NOCOUNT ON;
    SELECT V.[Server_Name], V.[JobID], V.[replica_server_name], V.[role_desc],
           CASE WHEN SUM(V.[Is_Error]) > 0 THEN 'NOT_HEALTHY' ELSE 'HEALTHY' END AS [Synchronization_Health],
           COUNT(*) AS [Databases], MAX(V.[Secondary_Lag_Seconds]) AS [Max_Secondary_Lag_Seconds], MAX(V.[CreateDateTime]) AS [CreateDateTime]
    FROM [dbo].[vw_AlwaysOn_Replica_State] V
    INNER JOIN [dbo].[JobMaster] J ON J.[JobID] = V.[JobID]
    WHERE J.[IsDeleted] = 0
      AND V.[CreateDateTime] = (SELECT MAX(X.[CreateDateTime]) FROM [dbo].[Alert_AlwaysOn_DB_State] X WHERE X.[JobID] = V.[JobID])
    GROUP BY V.[Server_Name], V.[JobID], V.[replica_server_name], V.[role_desc]
    ORDER BY V.[Server_Name], V.[replica_server_name];
END
GO

-- usp_get_always_on_db_lvl_rpt: the databases of one replica of a dashboard row in the latest pull
-- (HighAvailabilityMonitoring.aspx.cs:109, nested grid gvAO_DB_RPT; ten columns, column 9 is the tooltip of column 7).
CREATE PROCEDURE [dbo].[usp_get_always_on_db_lvl_rpt]
    @JobID nvarchar(50),
    @replica_server_name nvarchar(256),
    @role_desc nvarchar(60)
AS
BEGIN
    SET NOCOUNT ON;
    SELECT V.[DBName], V.[replica_server_name], V.[role_desc], V.[Synchronization_State_Desc],
           CASE WHEN V.[Is_Error] = 1 THEN 'NOT_HEALTHY' ELSE 'HEALTHY' END AS [Synchronization_Health],
           V.[Is_Suspended], V.[Secondary_Lag_Seconds], V.[Suspend_Reason_Desc], V.[CreateDateTime],
           V.[DBName] + ': ' + ISNULL(V.[Synchronization_State_Desc], '') + ISNULL(', suspended: ' + V.[Suspend_Reason_Desc], '') AS [Details]
    FROM [dbo].[vw_AlwaysOn_Replica_State] V
    WHERE V.[JobID] = @JobID AND V.[replica_server_name] = @replica_server_name AND V.[role_desc] = @role_desc
      AND V.[CreateDateTime] = (SELECT MAX(X.[CreateDateTime]) FROM [dbo].[Alert_AlwaysOn_DB_State] X WHERE X.[JobID] = @JobID)
    ORDER BY V.[DBName];
END
GO

-- usp_alwayson_param_qry 'HIGHAVAILABILITY_AO_HSTRY_ERR_FILTER': the filter lists of HighAvailability_AO_Hstry_Err
-- (.cs:312; distinct Server_Name, Availability_Group_Name, replica_server_name, role_desc), first the "all" row whose
-- values usp_get_always_on_historical_errors reads as no filter.
CREATE PROCEDURE [dbo].[usp_alwayson_param_qry]
    @param_type varchar(100)
AS
BEGIN
    SET NOCOUNT ON;
    SELECT [JobID], [Server_Name], [Availability_Group_Name], [replica_server_name], [role_desc]
    FROM (
        SELECT 0 AS [Sort], '' AS [JobID], '- ALL_Servers' AS [Server_Name], '- ALL_AvailabilityGroups' AS [Availability_Group_Name],
               '- ALL_Replica_Servers' AS [replica_server_name], '- ALL_Role' AS [role_desc]
        UNION ALL
        SELECT DISTINCT 1, V.[JobID], V.[Server_Name], V.[Availability_Group_Name], V.[replica_server_name], V.[role_desc]
        FROM [dbo].[vw_AlwaysOn_Replica_State] V
    ) P
    ORDER BY [Sort], [Server_Name], [replica_server_name];
END
GO

-- usp_get_always_on_historical_errors: Always On database states that were errors (suspended or not synchronizing) in
-- [@FromDateTime, @ToDateTime]. HighAvailability_AO_Hstry_Err:
--   'OVERALL_DATE_LEVEL' (.cs:50): the count per day, server, availability group, replica and role, filtered by the
--     chosen server/group/replica/role ('- ALL_...' = all); keys JobID, replica_server_name, role_desc,
--     Availability_Group_Name, Err_Date ('yyyy-mm-dd', the page appends the end of the day to it);
--   'DATETIME_HOUR_LEVEL' (.cs:172): the error rows of one job, replica, role and group of that day (nested grid
--     gvAO_DB_RPT, twelve columns, column 11 is the tooltip of column 7).
CREATE PROCEDURE [dbo].[usp_get_always_on_historical_errors]
    @Rpt_type varchar(50),
    @ServerName nvarchar(256) = '- ALL_Servers',
    @Availability_Group_Name nvarchar(256) = '- ALL_AvailabilityGroups',
    @Availability_Replica_Server_Name nvarchar(256) = '- ALL_Replica_Servers',
    @role_desc nvarchar(60) = '- ALL_Role',
    @JobID nvarchar(50) = NULL,
    @FromDateTime datetime,
    @ToDateTime datetime
AS
BEGIN
    SET NOCOUNT ON;
    IF @Rpt_type = 'OVERALL_DATE_LEVEL'
    BEGIN
        SELECT CONVERT(varchar(10), V.[CreateDateTime], 120) AS [Err_Date], V.[JobID], V.[Server_Name], V.[Availability_Group_Name],
               V.[replica_server_name], V.[role_desc], COUNT(*) AS [Error_Count], MAX(V.[CreateDateTime]) AS [Last_Error_DateTime]
        FROM [dbo].[vw_AlwaysOn_Replica_State] V
        WHERE V.[Is_Error] = 1
          AND V.[CreateDateTime] >= @FromDateTime AND V.[CreateDateTime] <= @ToDateTime
          AND (@ServerName LIKE '- ALL%' OR V.[Server_Name] = @ServerName)
          AND (@Availability_Group_Name LIKE '- ALL%' OR V.[Availability_Group_Name] = @Availability_Group_Name)
          AND (@Availability_Replica_Server_Name LIKE '- ALL%' OR V.[replica_server_name] = @Availability_Replica_Server_Name)
          AND (@role_desc LIKE '- ALL%' OR V.[role_desc] = @role_desc)
        GROUP BY CONVERT(varchar(10), V.[CreateDateTime], 120), V.[JobID], V.[Server_Name], V.[Availability_Group_Name], V.[replica_server_name], V.[role_desc]
        ORDER BY 1 DESC, V.[Server_Name];
    END
    ELSE IF @Rpt_type = 'DATETIME_HOUR_LEVEL'
    BEGIN
        SELECT CONVERT(varchar(13), V.[CreateDateTime], 120) + ':00' AS [Err_Hour], V.[DBName], V.[Server_Name], V.[Availability_Group_Name],
               V.[replica_server_name], V.[role_desc], V.[Synchronization_State_Desc],
               CASE WHEN V.[Is_Suspended] = 1 THEN 'SUSPENDED' ELSE 'NOT_HEALTHY' END AS [Synchronization_Health],
               V.[Suspend_Reason_Desc], V.[Secondary_Lag_Seconds], V.[CreateDateTime],
               V.[DBName] + ': ' + ISNULL(V.[Synchronization_State_Desc], '') + ISNULL(', suspended: ' + V.[Suspend_Reason_Desc], '') AS [Details]
        FROM [dbo].[vw_AlwaysOn_Replica_State] V
        WHERE V.[Is_Error] = 1 AND V.[JobID] = @JobID
          AND V.[CreateDateTime] >= @FromDateTime AND V.[CreateDateTime] <= @ToDateTime
          AND V.[replica_server_name] = @Availability_Replica_Server_Name AND V.[role_desc] = @role_desc
          AND V.[Availability_Group_Name] = @Availability_Group_Name
        ORDER BY V.[CreateDateTime], V.[DBName];
    END
END
GO

-- usp_get_sql_log_err_detail: the SQL Server error-log lines of an alert job (Alert_SQL_Error_Log) whose first 50
-- characters, quotes removed, followed by '...' are @Desc (the group key of SQL_Srvr_Err_Log_Rpt's gvSQLErrGRP), over
-- the last @SinceLastNday days or, for 'Custom Date', [@StartDate, @ToDate]; SQL_Srvr_Err_Log_Rpt.aspx.cs:217 (nested grid
-- GridViewSQLServerFilteredErrorLog).
CREATE PROCEDURE [dbo].[usp_get_sql_log_err_detail]
    @Jobid nvarchar(50),
    @SinceLastNday nvarchar(20),
    @StartDate nvarchar(30) = '',
    @ToDate nvarchar(30) = '',
    @Desc nvarchar(max)
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @From datetime, @To datetime;
    IF @SinceLastNday = 'Custom Date'
        SELECT @From = CAST(@StartDate AS datetime), @To = CAST(@ToDate AS datetime);
    ELSE
        SELECT @From = DATEADD(day, -CAST(@SinceLastNday AS int), CAST(GETDATE() AS date)), @To = DATEADD(day, 1, GETDATE());
    SELECT L.[LogDate], L.[Descriptions]
    FROM [dbo].[Alert_SQL_Error_Log] L
    WHERE L.[JobID] = @Jobid AND L.[LogDate] >= @From AND L.[LogDate] <= @To
      AND REPLACE(SUBSTRING(L.[Descriptions], 1, 50), '''', '') + '...' = @Desc
    ORDER BY L.[LogDate] DESC;
END
GO

-- usp_get_AzureSQL_DB_error_log_rpt: sys.event_log rows of an Azure SQL Database alert job (Alert_AzureSQLDB_Event_Log)
-- in [@start_time, @end_time], for @database ('' or 'ALL' = every database). SQL_Srvr_Err_Log_Rpt:
--   'ERROR_LOG_CNT' (.cs:48): events per database and subtype (keys Database_Name, Event_Subtype_Desc);
--   'ERROR_LOG_DETAIL' (.cs:177,194): the events of one database and subtype (nested grid GridView_AZ_SQLServerFilteredErrorLog).
CREATE PROCEDURE [dbo].[usp_get_AzureSQL_DB_error_log_rpt]
    @Rpt_Type varchar(50),
    @JobID nvarchar(50),
    @start_time datetime,
    @end_time datetime,
    @database nvarchar(128) = '',
    @event_subtype_desc nvarchar(60) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF @Rpt_Type = 'ERROR_LOG_CNT'
        SELECT E.[Database_Name], E.[Event_Subtype_Desc], E.[Event_Category], SUM(E.[Event_Count]) AS [Event_Count],
               MAX(E.[Start_Time]) AS [Last_Start_Time]
        FROM [dbo].[Alert_AzureSQLDB_Event_Log] E
        WHERE E.[JobID] = @JobID AND E.[Start_Time] >= @start_time AND E.[Start_Time] <= @end_time
          AND (ISNULL(@database, '') IN ('', 'ALL') OR E.[Database_Name] = @database)
        GROUP BY E.[Database_Name], E.[Event_Subtype_Desc], E.[Event_Category]
        ORDER BY SUM(E.[Event_Count]) DESC;
    ELSE
        SELECT E.[Start_Time], E.[End_Time], E.[Event_Category], E.[Event_Type], E.[Event_Subtype_Desc], E.[Severity],
               E.[Event_Count], E.[Description]
        FROM [dbo].[Alert_AzureSQLDB_Event_Log] E
        WHERE E.[JobID] = @JobID AND E.[Start_Time] >= @start_time AND E.[Start_Time] <= @end_time
          AND E.[Database_Name] = @database AND E.[Event_Subtype_Desc] = @event_subtype_desc
        ORDER BY E.[Start_Time] DESC;
END
GO
