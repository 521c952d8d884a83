-- 150_Pages_Dashboards.sql: what the dashboard pages call in the repository database beyond the tables of 001_Tables.sql,
-- 010_WindowsServers.sql and 020_AlertEngine.sql: DashBoard (the page users land on after login), SQL_Srvr_Dashboard,
-- AnalyseSpecific_Alerts_AllServer_Popup, AlertDetailsReport and Process_Individual_DetailedChart (CheckAlertsCrossedThreshold
-- and WaitAnalysis read tables only). The SQL Server alerts are the rows the alert engine (002 AlertEngine.cs,
-- Record_Alert) writes to Alert_Session_Data_Found (JobID = the alert job, Severity 'Critical' / 'Warning'); the
-- Windows-server figures are the samples 001 writes (Srvr_* tables) and the alerts of
-- Alert_Session_Data_Found_Warning_Critical (USP_ORCHESTRATE_SERVER_ALERTING_CHECKS, 020).

-- udf_get_users_access_to_server: the alert jobs (JobID) a user of the web application may see: every job for an
-- administrator (Application_User.Is_AdminGroup = 1), else the jobs granted in Application_User_Server_Access_Map
-- (usp_assign_user_access_to_srvr, Settings). Called with Session["_APP_User_ID"] by AnalyzeDBHealth,
-- AnalyzeDB_Drive_Storage, AnalyzeServerPerformanceKPI, WatchLiveResourceUsage_Rpt, AnalyseLongQueries, AnalyseWaits,
-- the procedures below and those of 160_Pages_HealthReports.sql.
CREATE FUNCTION [dbo].[udf_get_users_access_to_server] (@UserID int)
RETURNS TABLE
AS
RETURN
(
    SELECT J.[JobID] AS [jobid]
    FROM [dbo].[JobMaster] J
    WHERE EXISTS (SELECT 1 FROM [dbo].[Application_User] U WHERE U.[UserID] = @UserID AND U.[Is_AdminGroup] = 1 AND U.[Is_Deleted] = 0)
    UNION
    SELECT M.[JobID] AS [jobid]
    FROM [dbo].[Application_User_Server_Access_Map] M
    WHERE M.[UserID] = @UserID
);
GO

-- vw_get_server_address: the server address of every SQL Server alert job that is not deleted (ServerAddress, JobID);
-- SQL_Srvr_Dashboard.GetCpuUsageTrend joins Alert_CPU_Usage to it, User_Access_to_Srvr_PopUp and Settings list it.
CREATE VIEW [dbo].[vw_get_server_address]
AS
SELECT A.[ServerAddress], A.[JobID]
FROM [dbo].[AlertMe] A
INNER JOIN [dbo].[JobMaster] J ON J.[JobID] = A.[JobID]
WHERE J.[IsDeleted] = 0 AND A.[IsDeleted] = 0;
GO

-- fn_get_date_Hour_Minute: a time cut to its minute (seconds dropped); SQL_Srvr_Dashboard.GetCpuUsageTrend groups and
-- orders the CPU samples by it.
CREATE FUNCTION [dbo].[fn_get_date_Hour_Minute] (@Date datetime)
RETURNS datetime
AS
BEGIN
    RETURN DATEADD(minute, DATEDIFF(minute, 0, @Date), 0);
END
GO

-- usp_get_top_servers_Overall_dashboard: the panels of DashBoard (and LiveMonitor's CPU chart) for the jobs the user
-- (@UserID) may see; @RangeID is the CPU-time range of 'QRY_CPU_TIME_RANGE_BY_SRVR_DB' (the other types get 1 and
-- ignore it). Report types:
--   'CPU' (DashBoard.aspx.cs:405, LiveMonitor.aspx.cs:153, tbl_Overall_TopSrvr_CPU): the CPU samples of the last hour of
--       each server;
--   'FAILED_AGENT_JOB_SUMMARY' (GridViewAgentJobStatus): the SQL Agent jobs with a failed run in the last day
--       (Alert_Agent_Job_History, Run_Status 0), Status 'Fail' when the latest run failed; JobID and Run_Status are the
--       grid's hidden columns 6 and 7;
--   'DEADLOCK_BLOCKED_CNT_GRIDVIEW' (GridView_DDLK_BLK, hidden column 0 = JobID): deadlocks and blocked sessions of the
--       last day per server (Alert_Deadlock_Blocking_Event);
--   'OVERALL_QRY_CPU_TIME_RANGE' (gvQRY_CPU_Parent_GRP, key RangeID): the long-running queries of the last day
--       (Alert_LongRunningQuery_Monitoring_ExEv) counted per CPU-time range: 1 under 1 s, 2 from 1 to 5 s, 3 from 5 to
--       30 s, 4 from 30 s to 5 min, 5 from 5 min;
--   'QRY_CPU_TIME_RANGE_BY_SRVR_DB' (nested GridViewQRY_BY_CPY_BY_Sel_Range): the queries of range @RangeID per server and
--       database; cells 0 RangeID, 1 JobID and 4 DBName go to AnalyseLongQueries;
--   'AUDIT_JOB_LIST' (DashBoard_Monitored_JobList.aspx.cs:71, GridView_AudiJobList, as asked in 120_Pages_JobAdmin.sql) and
--   'AUDIT_JOB_LIST_STOP_RESUME' (Settings.aspx.cs:1228, as asked in 170_Pages_Settings.sql): the server-level audit jobs
--       (AuditMe_Cred, JobType 21); these callers pass the report type only, hence @UserID's default.
-- This file holds the one definition for all pages (160 and 170 point here).
CREATE PROCEDURE [dbo].[usp_get_top_servers_Overall_dashboard]
    @RptType varchar(100),
    @UserID int = NULL,
    @RangeID int = 1
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @From datetime = DATEADD(day, -1, GETDATE());

    IF @RptType = 'CPU'
    BEGIN
        SELECT A.[ServerAddress], C.[EventDateTime], C.[SQLCPU_Usage],
               100 - C.[Idle_CPU_Percent] - C.[SQLCPU_Usage] AS [Other_CPU_Usage]
        FROM [dbo].[Alert_CPU_Usage] C
        INNER JOIN [dbo].[AlertMe] A ON A.[JobID] = C.[JobID]
        WHERE C.[JobID] IN (SELECT [jobid] FROM [dbo].[udf_get_users_access_to_server](@UserID))
          AND C.[EventDateTime] >= DATEADD(hour, -1, (SELECT MAX(X.[EventDateTime]) FROM [dbo].[Alert_CPU_Usage] X WHERE X.[JobID] = C.[JobID]))
        ORDER BY A.[ServerAddress], C.[EventDateTime];
    END
    ELSE IF @RptType = 'FAILED_AGENT_JOB_SUMMARY'
    BEGIN
        SELECT A.[ServerAddress], H.[Agent_Job_Name], MAX(H.[Run_DateTime]) AS [Last_Run_DateTime],
               CASE WHEN (SELECT TOP 1 L.[Run_Status] FROM [dbo].[Alert_Agent_Job_History] L
                          WHERE L.[JobID] = H.[JobID] AND L.[Agent_Job_Name] = H.[Agent_Job_Name] ORDER BY L.[Run_DateTime] DESC) = 0
                    THEN 'Fail' ELSE 'Success' END AS [Status],
               SUM(CASE WHEN H.[Run_Status] = 0 THEN 1 ELSE 0 END) AS [Failed_Count],
               (SELECT TOP 1 L.[Message] FROM [dbo].[Alert_Agent_Job_History] L
                WHERE L.[JobID] = H.[JobID] AND L.[Agent_Job_Name] = H.[Agent_Job_Name] AND L.[Run_Status] = 0 ORDER BY L.[Run_DateTime] DESC) AS [Message],
               H.[JobID], MIN(H.[Run_Status]) AS [Run_Status]
        FROM [dbo].[Alert_Agent_Job_History] H
        INNER JOIN [dbo].[AlertMe] A ON A.[JobID] = H.[JobID]
        WHERE H.[Run_DateTime] >= @From
          AND H.[JobID] IN (SELECT [jobid] FROM [dbo].[udf_get_users_access_to_server](@UserID))
        GROUP BY A.[ServerAddress], H.[Agent_Job_Name], H.[JobID]
        HAVING SUM(CASE WHEN H.[Run_Status] = 0 THEN 1 ELSE 0 END) > 0
        ORDER BY MAX(H.[Run_DateTime]) DESC;
    END
    ELSE IF @RptType = 'DEADLOCK_BLOCKED_CNT_GRIDVIEW'
    BEGIN
        SELECT E.[JobID], A.[ServerAddress],
               SUM(CASE WHEN E.[Event_Name] = 'xml_deadlock_report' THEN 1 ELSE 0 END) AS [Deadlock_Count],
               SUM(CASE WHEN E.[Event_Name] IN ('blocked_process_report', 'blocked_session') THEN 1 ELSE 0 END) AS [Blocking_Count],
               MAX(E.[EventDateTime]) AS [Last_Event_DateTime]
        FROM [dbo].[Alert_Deadlock_Blocking_Event] E
        INNER JOIN [dbo].[AlertMe] A ON A.[JobID] = E.[JobID]
        WHERE E.[EventDateTime] >= @From
          AND E.[JobID] IN (SELECT [jobid] FROM [dbo].[udf_get_users_access_to_server](@UserID))
        GROUP BY E.[JobID], A.[ServerAddress]
        ORDER BY A.[ServerAddress];
    END
    ELSE IF @RptType IN ('OVERALL_QRY_CPU_TIME_RANGE', 'QRY_CPU_TIME_RANGE_BY_SRVR_DB')
    BEGIN
        SELECT Q.[JobID], A.[ServerAddress], Q.[_database_name] AS [DBName],
               CASE WHEN Q.[CPU_Time_Sec] < 1 THEN 1 WHEN Q.[CPU_Time_Sec] < 5 THEN 2 WHEN Q.[CPU_Time_Sec] < 30 THEN 3
                    WHEN Q.[CPU_Time_Sec] < 300 THEN 4 ELSE 5 END AS [RangeID]
        INTO #q
        FROM [dbo].[Alert_LongRunningQuery_Monitoring_ExEv] Q
        INNER JOIN [dbo].[AlertMe] A ON A.[JobID] = Q.[JobID]
        WHERE Q.[QueryCompletedEndDatetime] >= @From
          AND Q.[JobID] IN (SELECT [jobid] FROM [dbo].[udf_get_users_access_to_server](@UserID));

        IF @RptType = 'OVERALL_QRY_CPU_TIME_RANGE'
            SELECT [RangeID],
                   CASE [RangeID] WHEN 1 THEN 'Under 1 sec' WHEN 2 THEN '1 - 5 sec' WHEN 3 THEN '5 - 30 sec'
                                  WHEN 4 THEN '30 sec - 5 min' ELSE '5 min and more' END AS [CPU_Time_Range],
                   COUNT(*) AS [Query_Count], COUNT(DISTINCT [JobID]) AS [Server_Count]
            FROM #q
            GROUP BY [RangeID]
            ORDER BY [RangeID];
        ELSE
            SELECT [RangeID], [JobID],
                   CASE [RangeID] WHEN 1 THEN 'Under 1 sec' WHEN 2 THEN '1 - 5 sec' WHEN 3 THEN '5 - 30 sec'
                                  WHEN 4 THEN '30 sec - 5 min' ELSE '5 min and more' END AS [CPU_Time_Range],
                   [ServerAddress], [DBName], COUNT(*) AS [Query_Count]
            FROM #q
            WHERE [RangeID] = @RangeID
            GROUP BY [RangeID], [JobID], [ServerAddress], [DBName]
            ORDER BY COUNT(*) DESC;

        DROP TABLE #q;
    END
    ELSE IF @RptType = 'AUDIT_JOB_LIST'
    BEGIN
        SELECT A.[JobID], J.[JobName], A.[ServerAddress],
               CASE ISNULL(A.[Is_Monitoring], 1) WHEN 1 THEN 'Monitoring' ELSE 'Not Monitoring' END AS [Is_Monitoring],
               [dbo].[fn_format_date_time]('US', J.[LastRunDateTime]) AS [Last_Run],
               (SELECT TOP 1 S.[Sch_Description] FROM [dbo].[ScheduleDetailMaster] S
                WHERE S.[JobID] = A.[JobID] ORDER BY S.[CreateDateTime] DESC) AS [Schedule]
        FROM [dbo].[AuditMe_Cred] A
        INNER JOIN [dbo].[JobMaster] J ON J.[JobID] = A.[JobID]
        WHERE J.[JobType] = 21 AND J.[IsDeleted] = 0
        ORDER BY A.[ServerAddress], J.[JobName];
    END
    ELSE IF @RptType = 'AUDIT_JOB_LIST_STOP_RESUME'
    BEGIN
        SELECT A.[JobID], A.[ServerAddress], A.[UserID], A.[Pwd],
               CASE A.[Is_Monitoring] WHEN 1 THEN 'Monitoring' ELSE 'Not Monitoring' END AS [Is_Monitoring],
               S.[ScheduleName]
        FROM [dbo].[AuditMe_Cred] A
        INNER JOIN [dbo].[JobMaster] J ON J.[JobID] = A.[JobID]
        INNER JOIN [dbo].[ScheduleDetailMaster] S ON S.[JobID] = A.[JobID]
        WHERE J.[IsDeleted] = 0
        ORDER BY A.[Is_Monitoring] DESC, A.[ServerAddress];
    END
END
GO

-- usp_analyseAlert_Notifications_details, @RptType 'TOTAL_ALERT_COUNT' (DashBoard GridView_Alert_List): the SQL Server
-- alerts not dismissed whose event time is in [@FromDate, @ToDate], per category, for one alert job (@JobID; NULL, ''
-- or 'BLANK' = every job) and the jobs @UserID may see (NULL = every job). Cells 0 category, 2 Remedy and 3 Root_Cause
-- are what AnalyseSpecific_Alerts_AllServer_Popup shows; Root_Cause is the latest alert message of the category, Remedy
-- a first step by kind of category.
CREATE PROCEDURE [dbo].[usp_analyseAlert_Notifications_details]
    @JobID nvarchar(50) = NULL,
    @FromDate datetime,
    @ToDate datetime,
    @RptType varchar(50) = 'TOTAL_ALERT_COUNT',
    @UserID int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF @RptType = 'TOTAL_ALERT_COUNT'
    BEGIN
        SELECT F.[Alert_Category] AS [Alert_Category], COUNT(*) AS [Alert_Count],
               CASE WHEN F.[Alert_Category] LIKE '%BACKUP%' THEN 'Check the backup jobs of the databases and run the missing backup.'
                    WHEN F.[Alert_Category] LIKE '%AGENT JOB%' THEN 'Open the job history on the server and fix the failing step.'
                    WHEN F.[Alert_Category] LIKE '%DEADLOCK%' OR F.[Alert_Category] LIKE '%BLOCK%' THEN 'Review the queries involved and their indexes and transaction scope.'
                    WHEN F.[Alert_Category] LIKE '%CPU%' OR F.[Alert_Category] LIKE '%MEMORY%' THEN 'Find the most expensive queries of the period and tune them.'
                    WHEN F.[Alert_Category] LIKE '%_DB' OR F.[Alert_Category] LIKE '%OFFLINE%' THEN 'Check the state of the database or server and bring it online.'
                    ELSE 'Review the alert messages of the affected servers.' END AS [Remedy],
               (SELECT TOP 1 X.[Alert_Msg] FROM [dbo].[Alert_Session_Data_Found] X
                WHERE X.[Alert_Category] = F.[Alert_Category] AND ISNULL(X.[Dismiss], 0) = 0
                  AND X.[Event_DateTime] >= @FromDate AND X.[Event_DateTime] <= @ToDate
                ORDER BY X.[Event_DateTime] DESC) AS [Root_Cause],
               COUNT(DISTINCT F.[JobID]) AS [Server_Count], MAX(F.[Event_DateTime]) AS [Last_Alert_DateTime]
        FROM [dbo].[Alert_Session_Data_Found] F
        WHERE ISNULL(F.[Dismiss], 0) = 0
          AND F.[Event_DateTime] >= @FromDate AND F.[Event_DateTime] <= @ToDate
          AND (ISNULL(@JobID, '') IN ('', 'BLANK') OR F.[JobID] = @JobID)
          AND (@UserID IS NULL OR F.[JobID] IN (SELECT [jobid] FROM [dbo].[udf_get_users_access_to_server](@UserID)))
        GROUP BY F.[Alert_Category]
        ORDER BY COUNT(*) DESC;
    END
END
GO

-- usp_alert_details_specific_report: AnalyseSpecific_Alerts_AllServer_Popup's grid, the alerts of one category
-- (@Alert_CategoryName) with event time in [@FromDate, @ToDate] for one alert job (@JobID; 'BLANK' or '' = every job).
CREATE PROCEDURE [dbo].[usp_alert_details_specific_report]
    @JobID nvarchar(50) = 'BLANK',
    @FromDate datetime,
    @ToDate datetime,
    @Alert_CategoryName nvarchar(100)
AS
BEGIN
    SET NOCOUNT ON;
    SELECT A.[ServerAddress], F.[Severity], F.[Object_Name], F.[Alert_Msg], F.[Event_DateTime],
           CASE WHEN ISNULL(F.[Dismiss], 0) = 1 THEN 'Yes' ELSE 'No' END AS [Dismissed]
    FROM [dbo].[Alert_Session_Data_Found] F
    INNER JOIN [dbo].[AlertMe] A ON A.[JobID] = F.[JobID]
    WHERE F.[Alert_Category] = @Alert_CategoryName
      AND F.[Event_DateTime] >= @FromDate AND F.[Event_DateTime] <= @ToDate
      AND (ISNULL(@JobID, '') IN ('', 'BLANK') OR F.[JobID] = @JobID)
    ORDER BY F.[Event_DateTime] DESC;
END
GO

-- usp_alert_details_specific_report_serverList: the server list of the same popup (ServerAddress, JobID): the alert jobs
-- with alerts of that category in the period that @UserID may see.
CREATE PROCEDURE [dbo].[usp_alert_details_specific_report_serverList]
    @JobID nvarchar(50) = 'BLANK',
    @FromDate datetime,
    @ToDate datetime,
    @Alert_CategoryName nvarchar(100),
    @UserID int
AS
BEGIN
    SET NOCOUNT ON;
    SELECT DISTINCT A.[ServerAddress], A.[JobID]
    FROM [dbo].[Alert_Session_Data_Found] F
    INNER JOIN [dbo].[AlertMe] A ON A.[JobID] = F.[JobID]
    WHERE F.[Alert_Category] = @Alert_CategoryName
      AND F.[Event_DateTime] >= @FromDate AND F.[Event_DateTime] <= @ToDate
      AND (ISNULL(@JobID, '') IN ('', 'BLANK') OR F.[JobID] = @JobID)
      AND F.[JobID] IN (SELECT [jobid] FROM [dbo].[udf_get_users_access_to_server](@UserID))
    ORDER BY A.[ServerAddress];
END
GO

-- usp_SQL_Server_Dashboard_Cart_Report: the server cards of SQL_Srvr_Dashboard (@UserID = the app user id) and the alert
-- part of SqlServerDataCollector's summary (@JobID, @UserID not a number = every job). One row per SQL Server alert job
-- and alert category not dismissed with event time in [@FromDate, @ToDate]; a job without alerts gets one row with no
-- category, Severity 'Idle'. JobID as uniqueidentifier and OrderPriority as int (the page reads them typed); Color Red
-- for Critical, Yellow for Warning, Green for Idle; Times = number of alerts, comment = the latest message.
CREATE PROCEDURE [dbo].[usp_SQL_Server_Dashboard_Cart_Report]
    @JobID nvarchar(50) = NULL,
    @FromDate datetime,
    @ToDate datetime,
    @UserID nvarchar(50) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @uid int = CASE WHEN ISNUMERIC(@UserID) = 1 THEN CAST(@UserID AS int) ELSE NULL END;

    SELECT F.[JobID], F.[Alert_Category] AS [ThresholdCategoryName], COUNT(*) AS [Times],
           MAX(CASE WHEN F.[Severity] = 'Critical' THEN 1 ELSE 0 END) AS [IsCritical],
           MAX(F.[Event_DateTime]) AS [Last_Event]
    INTO #a
    FROM [dbo].[Alert_Session_Data_Found] F
    WHERE ISNULL(F.[Dismiss], 0) = 0 AND F.[Event_DateTime] >= @FromDate AND F.[Event_DateTime] <= @ToDate
    GROUP BY F.[JobID], F.[Alert_Category];

    SELECT CAST(A.[JobID] AS uniqueidentifier) AS [JobID], A.[ServerAddress], X.[ThresholdCategoryName], ISNULL(X.[Times], 0) AS [Times],
           CASE WHEN X.[JobID] IS NULL THEN 'Idle' WHEN X.[IsCritical] = 1 THEN 'Critical' ELSE 'Warning' END AS [Severity],
           CASE WHEN X.[JobID] IS NULL THEN 'Green' WHEN X.[IsCritical] = 1 THEN 'Red' ELSE 'Yellow' END AS [Color],
           CAST(CASE WHEN X.[JobID] IS NULL THEN 1 WHEN X.[IsCritical] = 1 THEN 3 ELSE 2 END AS int) AS [OrderPriority],
           (SELECT TOP 1 M.[Alert_Msg] FROM [dbo].[Alert_Session_Data_Found] M
            WHERE M.[JobID] = X.[JobID] AND M.[Alert_Category] = X.[ThresholdCategoryName] AND ISNULL(M.[Dismiss], 0) = 0
            ORDER BY M.[Event_DateTime] DESC) AS [comment]
    FROM [dbo].[AlertMe] A
    INNER JOIN [dbo].[JobMaster] J ON J.[JobID] = A.[JobID]
    LEFT JOIN #a X ON X.[JobID] = A.[JobID]
    WHERE J.[JobType] = 8 AND J.[IsDeleted] = 0
      AND (ISNULL(@JobID, '') = '' OR A.[JobID] = @JobID)
      AND (@uid IS NULL OR A.[JobID] IN (SELECT [jobid] FROM [dbo].[udf_get_users_access_to_server](@uid)))
    ORDER BY A.[ServerAddress], X.[ThresholdCategoryName];

    DROP TABLE #a;
END
GO

-- usp_get_Win_Server_list_crossed_threshold: AlertDetailsReport's server filter (ServerGuid, ServerName; called with
-- '', ''): the Windows servers with an alert not dismissed that ended in the last 24 hours; @Severity and @Category
-- narrow the list ('' = any).
CREATE PROCEDURE [dbo].[usp_get_Win_Server_list_crossed_threshold]
    @Severity nvarchar(20) = '',
    @Category nvarchar(100) = ''
AS
BEGIN
    SET NOCOUNT ON;
    SELECT DISTINCT W.[ServerGuid], ISNULL(M.[Name], W.[ServerGuid]) AS [ServerName]
    FROM [dbo].[Alert_Session_Data_Found_Warning_Critical] W
    LEFT JOIN [dbo].[MonitoredServers] M ON M.[ServerGuid] = W.[ServerGuid]
    WHERE ISNULL(W.[Dismiss], 0) = 0
      AND W.[EventDateServer_EndTime] >= DATEADD(hour, -24, GETDATE())
      AND (ISNULL(@Severity, '') = '' OR W.[Warning_Or_Critical] = @Severity)
      AND (ISNULL(@Category, '') = '' OR W.[ThresholdCategoryName] = @Category)
    ORDER BY ISNULL(M.[Name], W.[ServerGuid]);
END
GO

-- usp_win_server_dashboard_report: the sections of AlertDetailsReport for one Windows server (@param1 = ServerGuid;
-- 'ALL' = every server) over [@fromdate, @todate] (NULL = the last 24 hours), from 001's samples:
--   'SERVER_UPTIME_DOWNTIME': Total_Minute (minutes of the period, times the servers sampled), DownBy_Minutes (minutes
--       whose samples of a server were all offline, Srvr_Monitoring_Results.IsOnline = 0), DownTime_Percent,
--       UpTime_Percent; no row when nothing was sampled;
--   'STORAGE_SHORTAGE' (gvDiskStorage): the latest sample of each disk taken in the period (Srvr_DiskSpace_Usage),
--       fullest first;
--   'IIS_SERVICE_DOWN' / 'SERVICE_NAME_DOWN' (GridView_IIS_Service_Down / GridView_Service_Down): the IIS application
--       pools and sites (Srvr_IIS_Instances) / Windows services (Srvr_Windows_Services) sampled with an ErrorInfo in the
--       period, per server, with the number of such samples and the last one; the grids pass ServerGuid|Name|Category and
--       ServerGuid|ServiceName to the detail pop-ups;
--   'TOP3ServerWithHighCPU_Mem_Last24Hour', 'NETWORK_IO_GRAPH', 'DISK_IO_GRAPH' (trend report, tables
--       tbl_win_srvr_TOP3ServerWithHighCPU_Mem_Last24Hour, tbl_win_networkIO_Speed, tbl_win_disk_io_speed): the CPU and
--       memory samples (Srvr_Monitoring_Results), network speed (Srvr_NetworkIO_Performance) and disk IO speed
--       (Srvr_DiskIO_Performance) of the period of the server, or with @param1 'Default_top3' (or 'ALL') of the three
--       servers with the highest average CPU in the period.
CREATE PROCEDURE [dbo].[usp_win_server_dashboard_report]
    @ReportType nvarchar(100),
    @param1 nvarchar(50) = 'ALL',
    @fromdate datetime = NULL,
    @todate datetime = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF @todate IS NULL SET @todate = GETDATE();
    IF @fromdate IS NULL SET @fromdate = DATEADD(hour, -24, @todate);
    DECLARE @all bit = CASE WHEN ISNULL(@param1, '') IN ('', 'ALL', 'Default_top3') THEN 1 ELSE 0 END;

    IF @ReportType = 'SERVER_UPTIME_DOWNTIME'
    BEGIN
        SELECT R.[ServerGuid], DATEADD(minute, DATEDIFF(minute, 0, R.[Timestamp]), 0) AS [SampleMinute],
               MAX(CASE WHEN R.[IsOnline] = 1 THEN 1 ELSE 0 END) AS [WasOnline]
        INTO #m
        FROM [dbo].[Srvr_Monitoring_Results] R
        WHERE R.[Timestamp] >= @fromdate AND R.[Timestamp] <= @todate
          AND (@all = 1 OR R.[ServerGuid] = @param1)
        GROUP BY R.[ServerGuid], DATEADD(minute, DATEDIFF(minute, 0, R.[Timestamp]), 0);

        DECLARE @servers int = (SELECT COUNT(DISTINCT [ServerGuid]) FROM #m);
        DECLARE @total int = DATEDIFF(minute, @fromdate, @todate) * @servers;
        DECLARE @down int = (SELECT COUNT(*) FROM #m WHERE [WasOnline] = 0);
        IF @total < @down SET @total = @down;

        IF @servers > 0 AND @total > 0
            SELECT @total AS [Total_Minute], @down AS [DownBy_Minutes],
                   CAST(@down * 100.0 / @total AS decimal(9,2)) AS [DownTime_Percent],
                   CAST(100 - @down * 100.0 / @total AS decimal(9,2)) AS [UpTime_Percent];
        DROP TABLE #m;
    END
    ELSE IF @ReportType = 'STORAGE_SHORTAGE'
    BEGIN
        SELECT D.[ServerGuid], ISNULL(M.[Name], D.[ServerGuid]) AS [ServerName], D.[DiskDriveName],
               ISNULL(D.[FullSizeGB], 0) AS [FullSizeGB], ISNULL(D.[UsedSpaceGB], 0) AS [UsedSpaceGB], ISNULL(D.[FreeSpaceGB], 0) AS [FreeSpaceGB],
               ISNULL(D.[UsedPercent], 0) AS [UsedPercent], D.[Timestamp]
        FROM [dbo].[Srvr_DiskSpace_Usage] D
        LEFT JOIN [dbo].[MonitoredServers] M ON M.[ServerGuid] = D.[ServerGuid]
        WHERE D.[Timestamp] >= @fromdate AND D.[Timestamp] <= @todate
          AND (@all = 1 OR D.[ServerGuid] = @param1)
          AND D.[Timestamp] = (SELECT MAX(X.[Timestamp]) FROM [dbo].[Srvr_DiskSpace_Usage] X
                               WHERE X.[ServerGuid] = D.[ServerGuid] AND X.[DiskDriveName] = D.[DiskDriveName]
                                 AND X.[Timestamp] >= @fromdate AND X.[Timestamp] <= @todate)
        ORDER BY ISNULL(D.[UsedPercent], 0) DESC;
    END
    ELSE IF @ReportType = 'IIS_SERVICE_DOWN'
    BEGIN
        SELECT I.[ServerGuid], ISNULL(M.[Name], I.[ServerGuid]) AS [ServerName], I.[Name], I.[Category],
               COUNT(*) AS [Down_Count], MAX(I.[Timestamp]) AS [Last_Seen], MAX(I.[ErrorInfo]) AS [ErrorInfo]
        FROM [dbo].[Srvr_IIS_Instances] I
        LEFT JOIN [dbo].[MonitoredServers] M ON M.[ServerGuid] = I.[ServerGuid]
        WHERE I.[Timestamp] >= @fromdate AND I.[Timestamp] <= @todate AND ISNULL(I.[ErrorInfo], '') <> ''
          AND (@all = 1 OR I.[ServerGuid] = @param1)
        GROUP BY I.[ServerGuid], ISNULL(M.[Name], I.[ServerGuid]), I.[Name], I.[Category]
        ORDER BY MAX(I.[Timestamp]) DESC;
    END
    ELSE IF @ReportType = 'SERVICE_NAME_DOWN'
    BEGIN
        SELECT S.[ServerGuid], ISNULL(M.[Name], S.[ServerGuid]) AS [ServerName], S.[ServiceName], MAX(S.[DisplayName]) AS [DisplayName],
               COUNT(*) AS [Down_Count], MAX(S.[Timestamp]) AS [Last_Seen], MAX(S.[ErrorInfo]) AS [ErrorInfo]
        FROM [dbo].[Srvr_Windows_Services] S
        LEFT JOIN [dbo].[MonitoredServers] M ON M.[ServerGuid] = S.[ServerGuid]
        WHERE S.[Timestamp] >= @fromdate AND S.[Timestamp] <= @todate AND ISNULL(S.[ErrorInfo], '') <> ''
          AND (@all = 1 OR S.[ServerGuid] = @param1)
        GROUP BY S.[ServerGuid], ISNULL(M.[Name], S.[ServerGuid]), S.[ServiceName]
        ORDER BY MAX(S.[Timestamp]) DESC;
    END
    ELSE IF @ReportType IN ('TOP3ServerWithHighCPU_Mem_Last24Hour', 'NETWORK_IO_GRAPH', 'DISK_IO_GRAPH')
    BEGIN
        CREATE TABLE #s ([ServerGuid] nvarchar(50));
        IF @all = 1
            INSERT INTO #s ([ServerGuid])
            SELECT TOP 3 R.[ServerGuid]
            FROM [dbo].[Srvr_Monitoring_Results] R
            WHERE R.[Timestamp] >= @fromdate AND R.[Timestamp] <= @todate AND R.[IsOnline] = 1
            GROUP BY R.[ServerGuid]
            ORDER BY AVG(R.[CPUUsage]) DESC;
        ELSE
            INSERT INTO #s ([ServerGuid]) VALUES (@param1);

        IF @ReportType = 'TOP3ServerWithHighCPU_Mem_Last24Hour'
            SELECT R.[ServerGuid], ISNULL(M.[Name], R.[ServerGuid]) AS [ServerName], R.[Timestamp], R.[CPUUsage], R.[MemoryUsagePercent]
            FROM [dbo].[Srvr_Monitoring_Results] R
            LEFT JOIN [dbo].[MonitoredServers] M ON M.[ServerGuid] = R.[ServerGuid]
            WHERE R.[ServerGuid] IN (SELECT [ServerGuid] FROM #s) AND R.[IsOnline] = 1
              AND R.[Timestamp] >= @fromdate AND R.[Timestamp] <= @todate
            ORDER BY R.[ServerGuid], R.[Timestamp];
        ELSE IF @ReportType = 'NETWORK_IO_GRAPH'
            SELECT N.[ServerGuid], ISNULL(M.[Name], N.[ServerGuid]) AS [ServerName], N.[Timestamp], N.[InputSpeedMB], N.[OutputSpeedMB], N.[TotalSpeedMB]
            FROM [dbo].[Srvr_NetworkIO_Performance] N
            LEFT JOIN [dbo].[MonitoredServers] M ON M.[ServerGuid] = N.[ServerGuid]
            WHERE N.[ServerGuid] IN (SELECT [ServerGuid] FROM #s)
              AND N.[Timestamp] >= @fromdate AND N.[Timestamp] <= @todate
            ORDER BY N.[ServerGuid], N.[Timestamp];
        ELSE
            SELECT D.[ServerGuid], ISNULL(M.[Name], D.[ServerGuid]) AS [ServerName], D.[DiskDriveName], D.[Timestamp], D.[IOReadSpeedMB], D.[IOWriteSpeedMB]
            FROM [dbo].[Srvr_DiskIO_Performance] D
            LEFT JOIN [dbo].[MonitoredServers] M ON M.[ServerGuid] = D.[ServerGuid]
            WHERE D.[ServerGuid] IN (SELECT [ServerGuid] FROM #s)
              AND D.[Timestamp] >= @fromdate AND D.[Timestamp] <= @todate
            ORDER BY D.[ServerGuid], D.[DiskDriveName], D.[Timestamp];

        DROP TABLE #s;
    END
END
GO

-- usp_GetProcessAnalysis_Process_Individual_Resource_usage: Process_Individual_DetailedChart (opened from the process
-- grids of AlertDetailsReport and ProcessAnalysisReport): the samples of one process (@ProcessName) between @StartDate
-- and @EndDate (Srvr_Process_by_Memory_Performance) on one server (@ServerGuid; '' or 'ALL' = every server).
-- Usage_Percent is the CPU % for @Category_Focused 'PROCESS_DTL_BY_CPU_OR_NETWORK' and the memory % for
-- 'PROCESS_DTL_BY_MEMORY_OR_NETWORK'; Network_MB comes with both.
CREATE PROCEDURE [dbo].[usp_GetProcessAnalysis_Process_Individual_Resource_usage]
    @StartDate datetime,
    @EndDate datetime,
    @ServerGuid nvarchar(100) = NULL,
    @Category_Focused varchar(100) = 'PROCESS_DTL_BY_CPU_OR_NETWORK',
    @ProcessName varchar(500)
AS
BEGIN
    SET NOCOUNT ON;
    SELECT P.[ServerGuid], ISNULL(M.[Name], P.[ServerGuid]) AS [ServerName], P.[ProcessName], P.[Timestamp],
           CASE WHEN @Category_Focused = 'PROCESS_DTL_BY_MEMORY_OR_NETWORK' THEN ISNULL(P.[Memory_Percent], 0) ELSE ISNULL(P.[CPU_Percent], 0) END AS [Usage_Percent],
           ISNULL(P.[CPU_Percent], 0) AS [CPU_Percent], ISNULL(P.[Memory_Percent], 0) AS [Memory_Percent], ISNULL(P.[Network_MB], 0) AS [Network_MB]
    FROM [dbo].[Srvr_Process_by_Memory_Performance] P
    LEFT JOIN [dbo].[MonitoredServers] M ON M.[ServerGuid] = P.[ServerGuid]
    WHERE P.[ProcessName] = @ProcessName
      AND P.[Timestamp] >= @StartDate AND P.[Timestamp] <= @EndDate
      AND (ISNULL(@ServerGuid, '') IN ('', 'ALL') OR P.[ServerGuid] = @ServerGuid)
    ORDER BY ISNULL(M.[Name], P.[ServerGuid]), P.[Timestamp];
END
GO
