-- 130_Pages_ScriptIndexQuery.sql: the repository objects that the pages AnalyseLongQueries, QryExecPlan,
-- AnalyseSpecific_StProc_Popup, AnalyseWaits and WaitDurationReportByWaitType call beyond 001_Tables.sql and
-- 020_AlertEngine.sql. Rows they read: expensive queries of the SQL Server monitoring jobs (JobType 8) in
-- Alert_LongRunningQuery_Monitoring_ExEv (003/ExecuteNow pulls them from the long-query Extended Events session),
-- cumulative file IO counters in Alert_IO_Stats (one row per database file per pull, AlertEngine category
-- DB_IO_STATS) and the wait samples of the wait analysis in sqlp_wta_Minutely_Waits (keyed by ServerId, which
-- AlertMe.ServerID ties to the monitoring job). Comma lists arrive as one string ("a,b"); an empty value, a lone "'"
-- (what the pages send when nothing is selected) or ALL means no filter. Report periods arrive as local datetimes.
-- DBScriptor, IndexDefragAnalyzer, Index_Shrink_DB and QueryDetail need nothing beyond the tables. The customer list
-- (vw_get_cust_details) and the user's servers (udf_get_users_access_to_server) that AnalyseLongQueries and
-- AnalyseWaits also read stand in 140_Pages_AlertJobs.sql and 150_Pages_Dashboards.sql.

-- usp_get_Exp_Qry_UI_Param @JobID, @param_name: the filter lists of AnalyseLongQueries, each headed by ALL (the
-- page preselects the first item): EXP_LONG_QRY_EVENT_NAMES → EVENT_Names (all jobs, @JobID NULL),
-- EXP_LONG_QRY_CLIENT_APPNAME → CLIENT_APPNAME, EXP_LONG_QRY_SQL_USER → SQL_USER, EXP_LONG_QRY_DBNAME → DB_Names
-- (of the job's captured queries).
CREATE PROCEDURE [dbo].[usp_get_Exp_Qry_UI_Param]
    @JobID nvarchar(50) = NULL,
    @param_name nvarchar(100)
AS
BEGIN
    SET NOCOUNT ON;
    IF @param_name = 'EXP_LONG_QRY_EVENT_NAMES'
        SELECT [EVENT_Names] FROM (
            SELECT 'ALL' AS [EVENT_Names], 0 AS [o]
            UNION
            SELECT DISTINCT [Qry_event_name], 1 FROM [dbo].[Alert_LongRunningQuery_Monitoring_ExEv]
            WHERE [Qry_event_name] IS NOT NULL AND (@JobID IS NULL OR [JobID] = @JobID)) x
        ORDER BY [o], [EVENT_Names];
    ELSE IF @param_name = 'EXP_LONG_QRY_CLIENT_APPNAME'
        SELECT [CLIENT_APPNAME] FROM (
            SELECT 'ALL' AS [CLIENT_APPNAME], 0 AS [o]
            UNION
            SELECT DISTINCT [client_app_name], 1 FROM [dbo].[Alert_LongRunningQuery_Monitoring_ExEv]
            WHERE [client_app_name] IS NOT NULL AND [JobID] = @JobID) x
        ORDER BY [o], [CLIENT_APPNAME];
    ELSE IF @param_name = 'EXP_LONG_QRY_SQL_USER'
        SELECT [SQL_USER] FROM (
            SELECT 'ALL' AS [SQL_USER], 0 AS [o]
            UNION
            SELECT DISTINCT CAST([username] AS nvarchar(256)), 1 FROM [dbo].[Alert_LongRunningQuery_Monitoring_ExEv]
            WHERE [username] IS NOT NULL AND [JobID] = @JobID) x
        ORDER BY [o], [SQL_USER];
    ELSE IF @param_name = 'EXP_LONG_QRY_DBNAME'
        SELECT [DB_Names] FROM (
            SELECT 'ALL' AS [DB_Names], 0 AS [o]
            UNION
            SELECT DISTINCT [_database_name], 1 FROM [dbo].[Alert_LongRunningQuery_Monitoring_ExEv]
            WHERE [_database_name] IS NOT NULL AND [JobID] = @JobID) x
        ORDER BY [o], [DB_Names];
END
GO

-- usp_get_long_running_qry_exEv: the expensive-query report of AnalyseLongQueries (and of the DashBoard drill-down,
-- which passes @database and @QRY_RANGE_ID). Rows of the job whose QueryCompletedEndDatetime lies in the period, by
-- the filters: event, client application, database, SQL user (comma lists), least duration and CPU time (seconds),
-- plan findings (@Qry_Mining_Filter: SHOW_ALL or any of IMPLICIT_CONVERSIONS, INDEX_SCAN, MISSING_INDEX) and CPU range
-- (@QRY_RANGE_ID as DashBoard's usp_get_top_servers_Overall_dashboard counts them: 1 under 1 s, 2: 1-5 s, 3: 5-30 s,
-- 4: 30 s-5 min, 5: 5 min or more; ALL: any). @ReportLevel
-- AGGREGATE_DATA_DAYLEVEL sums the executions per day, database, object, event, plan and findings; STATEMENT_LEVEL
-- lists each execution. Both carry _database_name, plan_handle and the three *_Found flags as the text True/False (the
-- page's plan link to QryExecPlan passes them on; a bit column would render as check boxes, which the page's Excel
-- export cannot render). Order: @OrderByColumn (CPU_Time_Sec, duration, logical_reads, physical_reads, writes, row_count,
-- Execution_Count) and @OrderByAscDesc (ASC or DESC).
CREATE PROCEDURE [dbo].[usp_get_long_running_qry_exEv]
    @JobID nvarchar(50),
    @FromDatetime datetime,
    @EndDatetime datetime,
    @QryEventName nvarchar(max) = 'ALL',
    @CPU_Duration nvarchar(50) = '0',
    @Qryduration nvarchar(50) = '0',
    @database nvarchar(max) = 'ALL',
    @ClientAppName nvarchar(max) = 'ALL',
    @SqlUser nvarchar(max) = 'ALL',
    @OrderByColumn nvarchar(100) = 'CPU_Time_Sec',
    @OrderByAscDesc nvarchar(10) = ' DESC',
    @ReportLevel nvarchar(100) = 'AGGREGATE_DATA_DAYLEVEL',
    @Qry_Mining_Filter nvarchar(max) = 'SHOW_ALL',
    @QRY_RANGE_ID nvarchar(20) = 'ALL'
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @MinCpu decimal(18,6) = CAST(ISNULL(NULLIF(LTRIM(RTRIM(@CPU_Duration)), ''), '0') AS decimal(18,6));
    DECLARE @MinDuration decimal(18,6) = CAST(ISNULL(NULLIF(LTRIM(RTRIM(@Qryduration)), ''), '0') AS decimal(18,6));
    DECLARE @Desc bit = CASE WHEN UPPER(LTRIM(RTRIM(ISNULL(@OrderByAscDesc, '')))) = 'ASC' THEN 0 ELSE 1 END;
    DECLARE @RangeLow decimal(18,6) = 0, @RangeHigh decimal(18,6) = 999999999;
    IF @QRY_RANGE_ID = '1' SELECT @RangeLow = 0, @RangeHigh = 1;
    IF @QRY_RANGE_ID = '2' SELECT @RangeLow = 1, @RangeHigh = 5;
    IF @QRY_RANGE_ID = '3' SELECT @RangeLow = 5, @RangeHigh = 30;
    IF @QRY_RANGE_ID = '4' SELECT @RangeLow = 30, @RangeHigh = 300;
    IF @QRY_RANGE_ID = '5' SELECT @RangeLow = 300, @RangeHigh = 999999999;
    IF ISNULL(@QryEventName, '') IN ('', '''') OR ',' + @QryEventName + ',' LIKE '%,ALL,%' SET @QryEventName = NULL;
    IF ISNULL(@database, '') IN ('', '''') OR ',' + @database + ',' LIKE '%,ALL,%' SET @database = NULL;
    IF ISNULL(@ClientAppName, '') IN ('', '''') OR ',' + @ClientAppName + ',' LIKE '%,ALL,%' SET @ClientAppName = NULL;
    IF ISNULL(@SqlUser, '') IN ('', '''') OR ',' + @SqlUser + ',' LIKE '%,ALL,%' SET @SqlUser = NULL;
    IF ISNULL(@Qry_Mining_Filter, '') IN ('', '''') OR ',' + @Qry_Mining_Filter + ',' LIKE '%,SHOW_ALL,%' SET @Qry_Mining_Filter = NULL;

    SELECT CAST(e.[QueryCompletedEndDatetime] AS date) AS [Query_Date], e.[QueryCompletedEndDatetime], e.[Qry_event_name],
           e.[_database_name], e.[_object_name], e.[_statement], e.[client_app_name], e.[client_hostname],
           CAST(e.[username] AS nvarchar(256)) AS [username], e.[CPU_Time_Sec], e.[duration], e.[logical_reads],
           e.[physical_reads], e.[writes], e.[row_count], CAST(e.[plan_handle] AS nvarchar(4000)) AS [plan_handle],
           CASE WHEN e.[IMPLICIT_CONVERSIONS_Found] = 1 THEN 'True' ELSE 'False' END AS [IMPLICIT_CONVERSIONS_Found],
           CASE WHEN e.[INDEX_SCAN_Found] = 1 THEN 'True' ELSE 'False' END AS [INDEX_SCAN_Found],
           CASE WHEN e.[Missing_INDEX_Found] = 1 THEN 'True' ELSE 'False' END AS [Missing_INDEX_Found]
    INTO #qry
    FROM [dbo].[Alert_LongRunningQuery_Monitoring_ExEv] e
    WHERE e.[JobID] = @JobID
      AND e.[QueryCompletedEndDatetime] >= @FromDatetime AND e.[QueryCompletedEndDatetime] <= @EndDatetime
      AND ISNULL(e.[CPU_Time_Sec], 0) >= @MinCpu AND ISNULL(e.[duration], 0) >= @MinDuration
      AND ISNULL(e.[CPU_Time_Sec], 0) >= @RangeLow AND ISNULL(e.[CPU_Time_Sec], 0) < @RangeHigh
      AND (@QryEventName IS NULL OR ',' + @QryEventName + ',' LIKE '%,' + e.[Qry_event_name] + ',%')
      AND (@database IS NULL OR ',' + @database + ',' LIKE '%,' + e.[_database_name] + ',%')
      AND (@ClientAppName IS NULL OR ',' + @ClientAppName + ',' LIKE '%,' + e.[client_app_name] + ',%')
      AND (@SqlUser IS NULL OR ',' + @SqlUser + ',' LIKE '%,' + CAST(e.[username] AS nvarchar(256)) + ',%')
      AND (@Qry_Mining_Filter IS NULL
           OR (',' + @Qry_Mining_Filter + ',' LIKE '%,IMPLICIT_CONVERSIONS,%' AND e.[IMPLICIT_CONVERSIONS_Found] = 1)
           OR (',' + @Qry_Mining_Filter + ',' LIKE '%,INDEX_SCAN,%' AND e.[INDEX_SCAN_Found] = 1)
           OR (',' + @Qry_Mining_Filter + ',' LIKE '%,MISSING_INDEX,%' AND e.[Missing_INDEX_Found] = 1));

    IF @ReportLevel = 'STATEMENT_LEVEL'
        SELECT r.[QueryCompletedEndDatetime], r.[Qry_event_name], r.[_database_name], r.[_object_name], r.[_statement],
               r.[client_app_name], r.[client_hostname], r.[username], 1 AS [Execution_Count], r.[CPU_Time_Sec], r.[duration],
               r.[logical_reads], r.[physical_reads], r.[writes], r.[row_count], r.[plan_handle],
               r.[IMPLICIT_CONVERSIONS_Found], r.[INDEX_SCAN_Found], r.[Missing_INDEX_Found]
        FROM #qry r
        ORDER BY
            CASE WHEN @Desc = 1 THEN CASE @OrderByColumn WHEN 'duration' THEN r.[duration] WHEN 'logical_reads' THEN r.[logical_reads]
                WHEN 'physical_reads' THEN r.[physical_reads] WHEN 'writes' THEN r.[writes] WHEN 'row_count' THEN r.[row_count]
                WHEN 'Execution_Count' THEN 1 ELSE r.[CPU_Time_Sec] END END DESC,
            CASE WHEN @Desc = 0 THEN CASE @OrderByColumn WHEN 'duration' THEN r.[duration] WHEN 'logical_reads' THEN r.[logical_reads]
                WHEN 'physical_reads' THEN r.[physical_reads] WHEN 'writes' THEN r.[writes] WHEN 'row_count' THEN r.[row_count]
                WHEN 'Execution_Count' THEN 1 ELSE r.[CPU_Time_Sec] END END ASC;
    ELSE
        SELECT a.* FROM (
            SELECT q.[Query_Date], q.[Qry_event_name], q.[_database_name], q.[_object_name], MAX(q.[_statement]) AS [_statement],
                   COUNT(*) AS [Execution_Count], SUM(q.[CPU_Time_Sec]) AS [CPU_Time_Sec], SUM(q.[duration]) AS [duration],
                   SUM(q.[logical_reads]) AS [logical_reads], SUM(q.[physical_reads]) AS [physical_reads],
                   SUM(q.[writes]) AS [writes], SUM(q.[row_count]) AS [row_count], q.[plan_handle],
                   q.[IMPLICIT_CONVERSIONS_Found], q.[INDEX_SCAN_Found], q.[Missing_INDEX_Found]
            FROM #qry q
            GROUP BY q.[Query_Date], q.[Qry_event_name], q.[_database_name], q.[_object_name], q.[plan_handle],
                     q.[IMPLICIT_CONVERSIONS_Found], q.[INDEX_SCAN_Found], q.[Missing_INDEX_Found]) a
        ORDER BY
            CASE WHEN @Desc = 1 THEN CASE @OrderByColumn WHEN 'duration' THEN a.[duration] WHEN 'logical_reads' THEN a.[logical_reads]
                WHEN 'physical_reads' THEN a.[physical_reads] WHEN 'writes' THEN a.[writes] WHEN 'row_count' THEN a.[row_count]
                WHEN 'Execution_Count' THEN a.[Execution_Count] ELSE a.[CPU_Time_Sec] END END DESC,
            CASE WHEN @Desc = 0 THEN CASE @OrderByColumn WHEN 'duration' THEN a.[duration] WHEN 'logical_reads' THEN a.[logical_reads]
                WHEN 'physical_reads' THEN a.[physical_reads] WHEN 'writes' THEN a.[writes] WHEN 'row_count' THEN a.[row_count]
                WHEN 'Execution_Count' THEN a.[Execution_Count] ELSE a.[CPU_Time_Sec] END END ASC;

    DROP TABLE #qry;
END
GO

-- usp_get_expensive_sp: @RptType SPECIFIC_SP_TREND_POPUP (AnalyseSpecific_StProc_Popup): the hourly trend of one
-- procedure (@SPNAME = _object_name) in one database of the job's captured expensive queries in the period: executions,
-- total and average CPU and elapsed seconds, logical reads. The captured rows hold no schema, so @SchemaName is not
-- used.
CREATE PROCEDURE [dbo].[usp_get_expensive_sp]
    @JobID nvarchar(50),
    @DBNAME nvarchar(256) = NULL,
    @FromDate datetime,
    @ToDate datetime,
    @RptType nvarchar(100),
    @SPNAME nvarchar(1000) = NULL,
    @SchemaName nvarchar(256) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF @RptType = 'SPECIFIC_SP_TREND_POPUP'
        SELECT DATEADD(hour, DATEDIFF(hour, 0, e.[QueryCompletedEndDatetime]), 0) AS [Event_Hour],
               e.[_database_name] AS [DBName], e.[_object_name] AS [SP_Name], COUNT(*) AS [Execution_Count],
               SUM(e.[CPU_Time_Sec]) AS [Total_CPU_Time_Sec], SUM(e.[duration]) AS [Total_Elapsed_Time_Sec],
               CAST(AVG(e.[CPU_Time_Sec]) AS decimal(18,6)) AS [Avg_CPU_Time_Sec],
               CAST(AVG(e.[duration]) AS decimal(18,6)) AS [Avg_Elapsed_Time_Sec],
               SUM(e.[logical_reads]) AS [Logical_Reads]
        FROM [dbo].[Alert_LongRunningQuery_Monitoring_ExEv] e
        WHERE e.[JobID] = @JobID
          AND e.[QueryCompletedEndDatetime] >= @FromDate AND e.[QueryCompletedEndDatetime] <= @ToDate
          AND (ISNULL(@DBNAME, '') = '' OR e.[_database_name] = @DBNAME)
          AND e.[_object_name] = @SPNAME
        GROUP BY DATEADD(hour, DATEDIFF(hour, 0, e.[QueryCompletedEndDatetime]), 0), e.[_database_name], e.[_object_name]
        ORDER BY [Event_Hour];
END
GO

-- vw_Get_Server_for_IO_Analysis: the servers of the I/O page (AnalyseWaits): JobID and ServerAddress of the live
-- SQL Server monitoring jobs (AlertMe, JobType 8).
CREATE VIEW [dbo].[vw_Get_Server_for_IO_Analysis]
AS
SELECT A.[JobID], A.[ServerAddress]
FROM [dbo].[AlertMe] A
INNER JOIN [dbo].[JobMaster] J ON J.[JobID] = A.[JobID]
WHERE J.[JobType] = 8 AND J.[IsDeleted] = 0 AND A.[IsDeleted] = 0;
GO

-- usp_get_WaitType_Param_for_WaitType @JobID, @param_name: ALL_DATABASES (AnalyseWaits database list) → DB_Names,
-- the databases the job has I/O samples (Alert_IO_Stats) or wait samples (sqlp_wta_Minutely_Waits) for.
-- ALL_WAITTYPE_DB_POPULATE_PARAM_CACHE (Settings, the Index_Shrink_DB job script): the lists are read live from those
-- tables, so there is no cache to fill and nothing is returned.
CREATE PROCEDURE [dbo].[usp_get_WaitType_Param_for_WaitType]
    @JobID nvarchar(50) = NULL,
    @param_name nvarchar(100)
AS
BEGIN
    SET NOCOUNT ON;
    IF @param_name = 'ALL_DATABASES'
        SELECT [DB_Names] FROM (
            SELECT DISTINCT s.[DB_Name] AS [DB_Names] FROM [dbo].[Alert_IO_Stats] s
            WHERE s.[JobID] = @JobID AND s.[DB_Name] IS NOT NULL
            UNION
            SELECT DISTINCT w.[DatabaseName] FROM [dbo].[sqlp_wta_Minutely_Waits] w
            INNER JOIN [dbo].[AlertMe] A ON A.[ServerID] = w.[ServerId]
            WHERE A.[JobID] = @JobID AND w.[DatabaseName] IS NOT NULL) d
        ORDER BY [DB_Names];
END
GO

-- usp_get_IO_Stats @JobID, @FromDate, @ToDate, @RptType, @DBName: the I/O report and latency grid of AnalyseWaits.
-- Alert_IO_Stats holds cumulative counters per database file and pull; the work between two pulls of a file is the
-- difference to its previous pull in the period (a counter that went down, after a restart, is skipped). Latency =
-- stall ms / operations. @RptType: READ_WRITE_BY_LOGICALFILE (per database file), OVERALL (one row), READ_TREND_BY_DBNAME
-- and DISK_LATENCY_HOURLY_BASIS_DB_WISE (per database and hour), DISK_LATENCY_LATEST_DB_LOGICAL_FILE_WISE (last pull)
-- and DISK_LATENCY_AVG_DB_LOGICAL_FILE_WISE (the whole period) per database file, latencies in whole ms.
CREATE PROCEDURE [dbo].[usp_get_IO_Stats]
    @JobID nvarchar(50),
    @FromDate datetime,
    @ToDate datetime,
    @RptType nvarchar(100),
    @DBName nvarchar(max) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF ISNULL(@DBName, '') IN ('', '''') OR ',' + @DBName + ',' LIKE '%,ALL,%' SET @DBName = NULL;

    SELECT s.[DB_Name], s.[File_ID], s.[CreateDateTime], s.[Num_Of_Reads], s.[Io_Stall_Read_ms], s.[Num_Of_Writes], s.[Io_Stall_Write_ms]
    INTO #io
    FROM [dbo].[Alert_IO_Stats] s
    WHERE s.[JobID] = @JobID AND s.[CreateDateTime] >= @FromDate AND s.[CreateDateTime] <= @ToDate
      AND (@DBName IS NULL OR ',' + @DBName + ',' LIKE '%,' + s.[DB_Name] + ',%');

    SELECT c.[DB_Name], c.[File_ID], c.[CreateDateTime],
           c.[Num_Of_Reads] - p.[Num_Of_Reads] AS [Reads], c.[Io_Stall_Read_ms] - p.[Io_Stall_Read_ms] AS [Read_Stall_ms],
           c.[Num_Of_Writes] - p.[Num_Of_Writes] AS [Writes], c.[Io_Stall_Write_ms] - p.[Io_Stall_Write_ms] AS [Write_Stall_ms]
    INTO #d
    FROM #io c
    INNER JOIN #io p ON p.[DB_Name] = c.[DB_Name] AND p.[File_ID] = c.[File_ID]
        AND p.[CreateDateTime] = (SELECT MAX(x.[CreateDateTime]) FROM #io x
                                  WHERE x.[DB_Name] = c.[DB_Name] AND x.[File_ID] = c.[File_ID] AND x.[CreateDateTime] < c.[CreateDateTime])
    WHERE c.[Num_Of_Reads] >= p.[Num_Of_Reads] AND c.[Num_Of_Writes] >= p.[Num_Of_Writes];

    IF @RptType = 'READ_WRITE_BY_LOGICALFILE'
        SELECT [DB_Name], [File_ID], SUM([Reads]) AS [Num_Of_Reads], SUM([Writes]) AS [Num_Of_Writes],
               SUM([Read_Stall_ms]) AS [Io_Stall_Read_ms], SUM([Write_Stall_ms]) AS [Io_Stall_Write_ms]
        FROM #d GROUP BY [DB_Name], [File_ID] ORDER BY [DB_Name], [File_ID];
    ELSE IF @RptType = 'OVERALL'
        SELECT ISNULL(SUM([Reads]), 0) AS [Total_Reads], ISNULL(SUM([Writes]), 0) AS [Total_Writes],
               CAST(ISNULL(SUM([Read_Stall_ms]) * 1.0 / NULLIF(SUM([Reads]), 0), 0) AS decimal(18,2)) AS [Avg_Read_Latency_ms],
               CAST(ISNULL(SUM([Write_Stall_ms]) * 1.0 / NULLIF(SUM([Writes]), 0), 0) AS decimal(18,2)) AS [Avg_Write_Latency_ms]
        FROM #d;
    ELSE IF @RptType = 'READ_TREND_BY_DBNAME'
        SELECT [DB_Name], DATEADD(hour, DATEDIFF(hour, 0, [CreateDateTime]), 0) AS [Event_Hour],
               SUM([Reads]) AS [Num_Of_Reads], SUM([Writes]) AS [Num_Of_Writes]
        FROM #d GROUP BY [DB_Name], DATEADD(hour, DATEDIFF(hour, 0, [CreateDateTime]), 0) ORDER BY [DB_Name], [Event_Hour];
    ELSE IF @RptType = 'DISK_LATENCY_HOURLY_BASIS_DB_WISE'
        SELECT [DB_Name], DATEADD(hour, DATEDIFF(hour, 0, [CreateDateTime]), 0) AS [Event_Hour],
               CAST(ISNULL(SUM([Read_Stall_ms]) * 1.0 / NULLIF(SUM([Reads]), 0), 0) AS decimal(18,2)) AS [Read_Latency_ms],
               CAST(ISNULL(SUM([Write_Stall_ms]) * 1.0 / NULLIF(SUM([Writes]), 0), 0) AS decimal(18,2)) AS [Write_Latency_ms]
        FROM #d GROUP BY [DB_Name], DATEADD(hour, DATEDIFF(hour, 0, [CreateDateTime]), 0) ORDER BY [DB_Name], [Event_Hour];
    ELSE IF @RptType IN ('DISK_LATENCY_LATEST_DB_LOGICAL_FILE_WISE', 'DISK_LATENCY_AVG_DB_LOGICAL_FILE_WISE')
        SELECT d.[DB_Name], d.[File_ID], SUM(d.[Reads]) AS [Num_Of_Reads],
               CAST(ROUND(ISNULL(SUM(d.[Read_Stall_ms]) * 1.0 / NULLIF(SUM(d.[Reads]), 0), 0), 0) AS int) AS [Read_Latency_ms],
               SUM(d.[Writes]) AS [Num_Of_Writes],
               CAST(ROUND(ISNULL(SUM(d.[Write_Stall_ms]) * 1.0 / NULLIF(SUM(d.[Writes]), 0), 0), 0) AS int) AS [Write_Latency_ms],
               CAST(ROUND(ISNULL(SUM(d.[Read_Stall_ms] + d.[Write_Stall_ms]) * 1.0 / NULLIF(SUM(d.[Reads] + d.[Writes]), 0), 0), 0) AS int) AS [Overall_Latency_ms]
        FROM #d d
        WHERE @RptType = 'DISK_LATENCY_AVG_DB_LOGICAL_FILE_WISE'
           OR d.[CreateDateTime] = (SELECT MAX(x.[CreateDateTime]) FROM #d x WHERE x.[DB_Name] = d.[DB_Name] AND x.[File_ID] = d.[File_ID])
        GROUP BY d.[DB_Name], d.[File_ID]
        ORDER BY d.[DB_Name], d.[File_ID];

    DROP TABLE #d;
    DROP TABLE #io;
END
GO

-- usp_wait_analysis_data @JobID, @FromDate, @ToDate, @DBNAME, @WaitTypeNames, @RptType: the wait popup
-- WaitDurationReportByWaitType (and AnalyseWaits' unused OVERALL_WAIT_DB_QRY_LVL). Reads sqlp_wta_Minutely_Waits of
-- the job's server (AlertMe.ServerID); the period is local time, the samples are UTC. @RptType:
-- SINGLE_DB_WAITTYPE_TREND_POPUP_HOURLY (per hour), SINGLE_DB_WAITTYPE_BY_APPLICATION (per statement: the collector
-- records no application name, so the wait is split by statement hash and text), QRY_LVL_GRANULAR_WAIT_DETAILS
-- (each minute sample with its statement), OVERALL_WAIT_DB_QRY_LVL (per database and wait type).
CREATE PROCEDURE [dbo].[usp_wait_analysis_data]
    @JobID nvarchar(50),
    @FromDate datetime,
    @ToDate datetime,
    @DBNAME nvarchar(max) = NULL,
    @WaitTypeNames nvarchar(max) = NULL,
    @RptType nvarchar(100)
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @OffsetMin int = DATEDIFF(minute, GETUTCDATE(), GETDATE());
    IF ISNULL(@DBNAME, '') IN ('', '''') OR ',' + @DBNAME + ',' LIKE '%,ALL,%' SET @DBNAME = NULL;
    IF ISNULL(@WaitTypeNames, '') IN ('', '''') OR ',' + @WaitTypeNames + ',' LIKE '%,ALL,%' SET @WaitTypeNames = NULL;

    SELECT DATEADD(minute, @OffsetMin, w.[IntervalUtc]) AS [Event_Time], w.[DatabaseName], w.[WaitType], w.[SqlHash],
           w.[ServerId], w.[TotalWaitTimeMs], w.[SampleCount]
    INTO #w
    FROM [dbo].[sqlp_wta_Minutely_Waits] w
    INNER JOIN [dbo].[AlertMe] A ON A.[ServerID] = w.[ServerId]
    WHERE A.[JobID] = @JobID
      AND DATEADD(minute, @OffsetMin, w.[IntervalUtc]) >= @FromDate AND DATEADD(minute, @OffsetMin, w.[IntervalUtc]) <= @ToDate
      AND (@DBNAME IS NULL OR ',' + @DBNAME + ',' LIKE '%,' + w.[DatabaseName] + ',%')
      AND (@WaitTypeNames IS NULL OR ',' + @WaitTypeNames + ',' LIKE '%,' + w.[WaitType] + ',%');

    IF @RptType = 'SINGLE_DB_WAITTYPE_TREND_POPUP_HOURLY'
        SELECT DATEADD(hour, DATEDIFF(hour, 0, [Event_Time]), 0) AS [Event_Hour], [DatabaseName], [WaitType],
               SUM([TotalWaitTimeMs]) AS [Total_Wait_Time_Ms], CAST(SUM([TotalWaitTimeMs]) / 1000.0 AS decimal(18,2)) AS [Total_Wait_Time_Sec]
        FROM #w
        GROUP BY DATEADD(hour, DATEDIFF(hour, 0, [Event_Time]), 0), [DatabaseName], [WaitType]
        ORDER BY [Event_Hour];
    ELSE IF @RptType = 'SINGLE_DB_WAITTYPE_BY_APPLICATION'
        SELECT CONVERT(varchar(18), w.[SqlHash], 1) AS [SqlHash], MAX(CAST(t.[SqlText] AS nvarchar(4000))) AS [SqlText],
               w.[DatabaseName], w.[WaitType], SUM(w.[TotalWaitTimeMs]) AS [Total_Wait_Time_Ms]
        FROM #w w
        LEFT JOIN [dbo].[sqlp_wta_SqlText] t ON t.[ServerId] = w.[ServerId] AND t.[SqlHash] = w.[SqlHash]
        GROUP BY w.[SqlHash], w.[DatabaseName], w.[WaitType]
        ORDER BY [Total_Wait_Time_Ms] DESC;
    ELSE IF @RptType = 'QRY_LVL_GRANULAR_WAIT_DETAILS'
        SELECT w.[Event_Time], w.[DatabaseName], w.[WaitType], CONVERT(varchar(18), w.[SqlHash], 1) AS [SqlHash],
               w.[TotalWaitTimeMs] AS [Wait_Time_Ms], w.[SampleCount], CAST(t.[SqlText] AS nvarchar(4000)) AS [SqlText]
        FROM #w w
        LEFT JOIN [dbo].[sqlp_wta_SqlText] t ON t.[ServerId] = w.[ServerId] AND t.[SqlHash] = w.[SqlHash]
        ORDER BY w.[Event_Time] DESC, w.[TotalWaitTimeMs] DESC;
    ELSE IF @RptType = 'OVERALL_WAIT_DB_QRY_LVL'
        SELECT [DatabaseName], [WaitType], SUM([TotalWaitTimeMs]) AS [Total_Wait_Time_Ms]
        FROM #w
        GROUP BY [DatabaseName], [WaitType]
        ORDER BY [Total_Wait_Time_Ms] DESC;

    DROP TABLE #w;
END
GO
