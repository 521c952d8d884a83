-- 180_Pages_WindowsServers.sql: the views, functions and procedures that 002's Windows-server, ITSM and PostgreSQL pages
-- (AlertList, AlertDetail, Servers_Create_Alert, ExcludedServersSelection, EventLogServerSelection, ServerDiskStorage,
-- ProcessAnalysisReport, ServiceDetailsModal, IIS_ServiceDetailModal, ITSMTicketHistory, ITSM_Ticket_Create_Freq,
-- ITSM_Tkt_Create_Condition_List_Setting) call and that the other Database files do not hold, each written from its
-- callers, over the tables of 001_Tables.sql and 010_WindowsServers.sql (samples written by 001) and the alerts that
-- USP_ORCHESTRATE_SERVER_ALERTING_CHECKS (020) records in Alert_Session_Data_Found_Warning_Critical.
-- A server's name on these pages is MonitoredServers.Name (the server GUID when the server is no longer listed).

-- udf_win_server_alert_list_summary: AlertList (GetAggregatedAlerts) groups its rows by server, category and severity.
-- One row per server, category, severity and minute of the alerts' end time, for alerts that ended at or after
-- @FromDate; @Severity '' = any ('Warning' / 'Critical' otherwise); @ServerContains '' = any server, otherwise a part of
-- the server's name or DNS host name. Alert_Count = the alerts in that minute.
CREATE FUNCTION [dbo].[udf_win_server_alert_list_summary] (@FromDate datetime, @Severity varchar(20), @ServerContains varchar(100))
RETURNS TABLE
AS
RETURN (
    SELECT ISNULL(s.[Name], a.[ServerGuid]) AS [ServerName], a.[ThresholdCategoryName],
           DATEADD(minute, DATEDIFF(minute, 0, a.[EventDateServer_EndTime]), 0) AS [EventMinute],
           a.[Warning_Or_Critical], COUNT(*) AS [Alert_Count]
    FROM [dbo].[Alert_Session_Data_Found_Warning_Critical] a
    LEFT JOIN [dbo].[MonitoredServers] s ON s.[ServerGuid] = a.[ServerGuid]
    WHERE a.[EventDateServer_EndTime] >= @FromDate
      AND (ISNULL(@Severity, '') = '' OR a.[Warning_Or_Critical] = @Severity)
      AND (ISNULL(@ServerContains, '') = '' OR s.[Name] LIKE '%' + @ServerContains + '%' OR s.[DNSHostName] LIKE '%' + @ServerContains + '%')
    GROUP BY ISNULL(s.[Name], a.[ServerGuid]), a.[ThresholdCategoryName], DATEADD(minute, DATEDIFF(minute, 0, a.[EventDateServer_EndTime]), 0), a.[Warning_Or_Critical]
);
GO

-- udf_win_server_alert_list_details: AlertDetail (BindDetail), from AlertList's link: the alerts of one server (the
-- ServerName that the summary gives) and category that ended at or after @FromMinute; @Severity '' = any.
-- CurrentUsageValue = the alert's highest value (percent for CPU / MEMORY, used percent for DISK_STORAGE, services or
-- IIS instances in error).
CREATE FUNCTION [dbo].[udf_win_server_alert_list_details] (@ServerName nvarchar(256), @Category nvarchar(100), @Severity nvarchar(20), @FromMinute datetime)
RETURNS TABLE
AS
RETURN (
    SELECT ISNULL(s.[Name], a.[ServerGuid]) AS [ServerName], a.[ThresholdCategoryName], a.[EventDateServer_EndTime],
           a.[Warning_Or_Critical], a.[Max_Value] AS [CurrentUsageValue]
    FROM [dbo].[Alert_Session_Data_Found_Warning_Critical] a
    LEFT JOIN [dbo].[MonitoredServers] s ON s.[ServerGuid] = a.[ServerGuid]
    WHERE ISNULL(s.[Name], a.[ServerGuid]) = @ServerName
      AND a.[ThresholdCategoryName] = @Category
      AND (ISNULL(@Severity, '') = '' OR a.[Warning_Or_Critical] = @Severity)
      AND a.[EventDateServer_EndTime] >= @FromMinute
);
GO

-- vw_get_win_server_list: the monitored Windows servers (ServerGuid, Name) that Servers_Create_Alert lists to pick the
-- server whose thresholds are set.
CREATE VIEW [dbo].[vw_get_win_server_list]
AS
SELECT [ServerGuid], [Name]
FROM [dbo].[MonitoredServers]
WHERE [ServerGuid] IS NOT NULL AND [ServerGuid] <> '';
GO

-- vw_Get_ExcludedServers_List: ExcludedServersSelection's grid (ServerGuid, Name, DNSHostName as row keys, IsActive =
-- excluded). The monitored servers (IsActive 0) and the servers excluded through the page (IsActive 1): Exclude adds the
-- ExcludedServers row and deletes the MonitoredServers row, Include deletes the ExcludedServers row (001 lists the server
-- again at its next discovery).
CREATE VIEW [dbo].[vw_Get_ExcludedServers_List]
AS
SELECT m.[ServerGuid], m.[Name], m.[DNSHostName], CAST(0 AS bit) AS [IsActive]
FROM [dbo].[MonitoredServers] m
WHERE NOT EXISTS (SELECT 1 FROM [dbo].[ExcludedServers] e WHERE e.[DNSHostName] = m.[DNSHostName] AND ISNULL(e.[IsActive], 1) = 1)
UNION ALL
SELECT CAST(NULL AS nvarchar(50)), e.[ServerName], e.[DNSHostName], CAST(1 AS bit)
FROM [dbo].[ExcludedServers] e
WHERE ISNULL(e.[IsActive], 1) = 1;
GO

-- vw_select_server_to_monitor_event_log: EventLogServerSelection's grid: every monitored server (ServerGuid, Name,
-- DNSHostName, IPAddress as row keys) with IsSelected = 1 when an active SelectedServers_ToMonitor_EventLog row holds it.
CREATE VIEW [dbo].[vw_select_server_to_monitor_event_log]
AS
SELECT m.[ServerGuid], m.[Name], m.[DNSHostName], m.[IPAddress],
       CAST(CASE WHEN EXISTS (SELECT 1 FROM [dbo].[SelectedServers_ToMonitor_EventLog] s
                              WHERE s.[ServerGuid] = m.[ServerGuid] AND ISNULL(s.[IsActive], 1) = 1) THEN 1 ELSE 0 END AS bit) AS [IsSelected]
FROM [dbo].[MonitoredServers] m
WHERE m.[ServerGuid] IS NOT NULL;
GO

-- vw_win_all_server_storage_info: ServerDiskStorage's grid: the latest sample of each fixed disk of each server from
-- Srvr_DiskSpace_Usage (written by 001); sizes in GB, 0 when not sampled (the page's helpers take doubles).
CREATE VIEW [dbo].[vw_win_all_server_storage_info]
AS
SELECT d.[ServerGuid], ISNULL(m.[Name], d.[ServerGuid]) AS [ServerName], d.[DiskDriveName],
       ISNULL(d.[FullSizeGB], 0) AS [FullSizeGB], ISNULL(d.[FreeSpaceGB], 0) AS [FreeSpaceGB], ISNULL(d.[UsedSpaceGB], 0) AS [UsedSpaceGB],
       d.[Timestamp]
FROM [dbo].[Srvr_DiskSpace_Usage] d
LEFT JOIN [dbo].[MonitoredServers] m ON m.[ServerGuid] = d.[ServerGuid]
WHERE d.[Timestamp] = (SELECT MAX(x.[Timestamp]) FROM [dbo].[Srvr_DiskSpace_Usage] x
                       WHERE x.[ServerGuid] = d.[ServerGuid] AND x.[DiskDriveName] = d.[DiskDriveName]);
GO

-- usp_GetProcessAnalysis_CPU_Memory_Network_Focused: ProcessAnalysisReport and AlertDetailsReport grids, one call per
-- @Category_Focused ('CPU' | 'NETWORK' | 'MEMORY'). The process samples of Srvr_Process_by_Memory_Performance between
-- @StartDate and @EndDate (one server when @ServerGuid is given) per server and process; the @TopServers servers with
-- the highest total of the category's measure (average CPU %, network MB, average memory %), and of each the
-- @TopProcesses processes with the highest measure. The grids' row keys are ServerGuid; the detail page reads the
-- server and process name from the grid.
CREATE PROCEDURE [dbo].[usp_GetProcessAnalysis_CPU_Memory_Network_Focused]
    @StartDate datetime,
    @EndDate datetime,
    @TopServers int = 5,
    @TopProcesses int = 5,
    @Category_Focused nvarchar(20) = 'CPU',
    @ServerGuid nvarchar(50) = NULL
AS
BEGIN
    SET NOCOUNT ON;

    SELECT p.[ServerGuid], p.[ProcessName],
           AVG(ISNULL(p.[CPU_Percent], 0)) AS [Avg_CPU_Percent], MAX(ISNULL(p.[CPU_Percent], 0)) AS [Max_CPU_Percent],
           AVG(ISNULL(p.[Memory_Percent], 0)) AS [Avg_Memory_Percent], MAX(ISNULL(p.[Memory_Percent], 0)) AS [Max_Memory_Percent],
           SUM(ISNULL(p.[Network_MB], 0)) AS [Total_Network_MB], COUNT(*) AS [Sample_Count]
    INTO #proc
    FROM [dbo].[Srvr_Process_by_Memory_Performance] p
    WHERE p.[Timestamp] >= @StartDate AND p.[Timestamp] <= @EndDate
      AND (ISNULL(@ServerGuid, '') = '' OR p.[ServerGuid] = @ServerGuid)
    GROUP BY p.[ServerGuid], p.[ProcessName];

    SELECT x.[ServerGuid], ISNULL(m.[Name], x.[ServerGuid]) AS [ServerName], m.[DNSHostName], x.[ProcessName],
           x.[Avg_CPU_Percent], x.[Max_CPU_Percent], x.[Avg_Memory_Percent], x.[Max_Memory_Percent], x.[Total_Network_MB], x.[Sample_Count]
    FROM (
        SELECT r.*,
               ROW_NUMBER() OVER (PARTITION BY r.[ServerGuid] ORDER BY r.[Measure] DESC) AS [ProcessRank],
               DENSE_RANK() OVER (ORDER BY r.[ServerMeasure] DESC, r.[ServerGuid]) AS [ServerRank]
        FROM (
            SELECT t.*, SUM(t.[Measure]) OVER (PARTITION BY t.[ServerGuid]) AS [ServerMeasure]
            FROM (
                SELECT c.*, CASE WHEN @Category_Focused = 'NETWORK' THEN c.[Total_Network_MB]
                                 WHEN @Category_Focused = 'MEMORY' THEN c.[Avg_Memory_Percent]
                                 ELSE c.[Avg_CPU_Percent] END AS [Measure]
                FROM #proc c
            ) t
        ) r
    ) x
    LEFT JOIN [dbo].[MonitoredServers] m ON m.[ServerGuid] = x.[ServerGuid]
    WHERE x.[ServerRank] <= @TopServers AND x.[ProcessRank] <= @TopProcesses
    ORDER BY x.[ServerRank], x.[ProcessRank];

    DROP TABLE #proc;
END
GO

-- usp_win_server_dashboard_report_details: the downtime details opened from AlertDetailsReport, for one server
-- (@param1 = ServerGuid, 'ALL' = every server), @fromdate..@todate (NULL = open) and @ServiceName (NULL or '' = all):
--   'SERVICE_NAME_DOWN' (ServiceDetailsModal): the Srvr_Windows_Services samples of that service with an ErrorInfo
--         (001 sets it for an automatic service not running); ServerName, ServiceName, DisplayName, Status,
--         StartupType, ErrorInfo, _DateTime (sample time);
--   'IIS_SERVICE_DOWN' (IIS_ServiceDetailModal): the Srvr_IIS_Instances samples of that application pool or site
--         (Name) with an ErrorInfo; ServerName, ServerGUID, Name, Category, HealthStatus, State, ManagedPipelineMode,
--         RuntimeVersion, ErrorInfo, _DateTime, Severity ('Critical' when stopped, else 'Warning');
--   'SERVER_DOWNTIME_DETAILS' (AlertDetailsReport, uptime details): the offline samples of Srvr_Monitoring_Results;
--         ServerName, ServerGuid, DNSHostName, _DateTime, Error.
CREATE PROCEDURE [dbo].[usp_win_server_dashboard_report_details]
    @ReportType nvarchar(50),
    @param1 nvarchar(50) = 'ALL',
    @fromdate datetime = NULL,
    @todate datetime = NULL,
    @ServiceName nvarchar(256) = NULL
AS
BEGIN
    SET NOCOUNT ON;

    IF @ReportType = 'SERVICE_NAME_DOWN'
    BEGIN
        SELECT ISNULL(m.[Name], w.[ServerGuid]) AS [ServerName], w.[ServerGuid], w.[ServiceName], w.[DisplayName], w.[Status],
               w.[StartupType], w.[ErrorInfo], w.[Timestamp] AS [_DateTime]
        FROM [dbo].[Srvr_Windows_Services] w
        LEFT JOIN [dbo].[MonitoredServers] m ON m.[ServerGuid] = w.[ServerGuid]
        WHERE (ISNULL(@param1, 'ALL') = 'ALL' OR w.[ServerGuid] = @param1)
          AND (ISNULL(@ServiceName, '') = '' OR w.[ServiceName] = @ServiceName)
          AND ISNULL(w.[ErrorInfo], '') <> ''
          AND (@fromdate IS NULL OR w.[Timestamp] >= @fromdate)
          AND (@todate IS NULL OR w.[Timestamp] <= @todate)
        ORDER BY w.[Timestamp] DESC;
    END
    ELSE IF @ReportType = 'IIS_SERVICE_DOWN'
    BEGIN
        SELECT ISNULL(m.[Name], i.[ServerGuid]) AS [ServerName], i.[ServerGuid] AS [ServerGUID], i.[Name], i.[Category], i.[HealthStatus],
               i.[State], i.[ManagedPipelineMode], i.[RuntimeVersion], i.[ErrorInfo], i.[Timestamp] AS [_DateTime],
               CASE WHEN i.[Status] LIKE 'Stop%' OR i.[State] LIKE 'Stop%' THEN 'Critical' ELSE 'Warning' END AS [Severity]
        FROM [dbo].[Srvr_IIS_Instances] i
        LEFT JOIN [dbo].[MonitoredServers] m ON m.[ServerGuid] = i.[ServerGuid]
        WHERE (ISNULL(@param1, 'ALL') = 'ALL' OR i.[ServerGuid] = @param1)
          AND (ISNULL(@ServiceName, '') = '' OR i.[Name] = @ServiceName)
          AND ISNULL(i.[ErrorInfo], '') <> ''
          AND (@fromdate IS NULL OR i.[Timestamp] >= @fromdate)
          AND (@todate IS NULL OR i.[Timestamp] <= @todate)
        ORDER BY i.[Timestamp] DESC;
    END
    ELSE IF @ReportType = 'SERVER_DOWNTIME_DETAILS'
    BEGIN
        SELECT ISNULL(m.[Name], r.[ServerGuid]) AS [ServerName], r.[ServerGuid], ISNULL(r.[DNSHostName], m.[DNSHostName]) AS [DNSHostName],
               r.[Timestamp] AS [_DateTime], r.[Error]
        FROM [dbo].[Srvr_Monitoring_Results] r
        LEFT JOIN [dbo].[MonitoredServers] m ON m.[ServerGuid] = r.[ServerGuid]
        WHERE (ISNULL(@param1, 'ALL') = 'ALL' OR r.[ServerGuid] = @param1)
          AND ISNULL(r.[IsOnline], 0) = 0
          AND (@fromdate IS NULL OR r.[Timestamp] >= @fromdate)
          AND (@todate IS NULL OR r.[Timestamp] <= @todate)
        ORDER BY r.[Timestamp] DESC;
    END
END
GO

-- vw_get_all_SNOW_Status_master_record: ITSMTicketHistory's status filter (_Description, ordered by Ticket_Status_ID):
-- the ServiceNow incident states cached in ITSM_Status_Master, and first the state of a ticket queued by
-- usp_detect_frm_all_server_create_ITSM_New_tkt and not yet sent.
CREATE VIEW [dbo].[vw_get_all_SNOW_Status_master_record]
AS
SELECT 0 AS [Ticket_Status_ID], CAST('Yet To Submit at ITSM' AS nvarchar(100)) AS [_Description]
UNION ALL
SELECT [Ticket_Status_ID], [_Description]
FROM [dbo].[ITSM_Status_Master]
WHERE [_Description] IS NOT NULL;
GO

-- vw_get_ITSM_Tkt_Details_ForUI: ITSMTicketHistory's grid: the rows of ITSM_Ticket_Created_History with the source of
-- their category (ITSM_AlertList_Tkt_Creation_Required.Source_SQL_Win, 'WIN' when not listed). The table keeps no
-- creation time of its own: Last_Tkt_Create_DateTime is Ticket_Last_UpdatedOn (set when the row is queued and when the
-- ticket is created or refreshed).
CREATE VIEW [dbo].[vw_get_ITSM_Tkt_Details_ForUI]
AS
SELECT h.[ID], h.[ServerName], h.[Alert_Category_Name], h.[Ticket_Last_UpdatedOn] AS [Last_Tkt_Create_DateTime], h.[Email_Msg],
       h.[Ticket_Status], h.[Ticket_ITSM_SysID], h.[Ticket_Last_UpdatedOn],
       ISNULL((SELECT MAX(r.[Source_SQL_Win]) FROM [dbo].[ITSM_AlertList_Tkt_Creation_Required] r
               WHERE r.[Alert_Category_Name] = h.[Alert_Category_Name]), 'WIN') AS [ServerType_SQL_Win],
       h.[IncidentID]
FROM [dbo].[ITSM_Ticket_Created_History] h;
GO

-- The Windows-server alert categories (those of Win_Server_Alert_Threshold_Settings) for the two ITSM settings pages,
-- which only update rows: ITSM_Tkt_Create_Condition_List_Setting (Is_Required, off until an admin turns it on) and
-- ITSM_Ticket_Create_Freq (a ticket at most once a day per server and category, the detection procedure's own fallback).
INSERT INTO [dbo].[ITSM_AlertList_Tkt_Creation_Required] ([Is_Required], [Source_SQL_Win], [Alert_Category_Name], [_Description]) VALUES (0, 'WIN', 'CPU', 'CPU usage above its threshold');
INSERT INTO [dbo].[ITSM_AlertList_Tkt_Creation_Required] ([Is_Required], [Source_SQL_Win], [Alert_Category_Name], [_Description]) VALUES (0, 'WIN', 'MEMORY', 'Memory usage above its threshold');
INSERT INTO [dbo].[ITSM_AlertList_Tkt_Creation_Required] ([Is_Required], [Source_SQL_Win], [Alert_Category_Name], [_Description]) VALUES (0, 'WIN', 'DISK_STORAGE', 'Disk free space below its threshold');
INSERT INTO [dbo].[ITSM_AlertList_Tkt_Creation_Required] ([Is_Required], [Source_SQL_Win], [Alert_Category_Name], [_Description]) VALUES (0, 'WIN', 'SERVER_DOWN', 'Server not reachable');
INSERT INTO [dbo].[ITSM_AlertList_Tkt_Creation_Required] ([Is_Required], [Source_SQL_Win], [Alert_Category_Name], [_Description]) VALUES (0, 'WIN', 'ServiceName', 'Windows service not running');
INSERT INTO [dbo].[ITSM_AlertList_Tkt_Creation_Required] ([Is_Required], [Source_SQL_Win], [Alert_Category_Name], [_Description]) VALUES (0, 'WIN', 'IIS_Service', 'IIS application pool or site down');
INSERT INTO [dbo].[ITSM_New_Ticket_Creation_Time_Frequency] ([Alert_Category_Name], [Interval_Amount], [Interval_Type_Minute_Hour_Day]) VALUES ('CPU', 1, 'Day');
INSERT INTO [dbo].[ITSM_New_Ticket_Creation_Time_Frequency] ([Alert_Category_Name], [Interval_Amount], [Interval_Type_Minute_Hour_Day]) VALUES ('MEMORY', 1, 'Day');
INSERT INTO [dbo].[ITSM_New_Ticket_Creation_Time_Frequency] ([Alert_Category_Name], [Interval_Amount], [Interval_Type_Minute_Hour_Day]) VALUES ('DISK_STORAGE', 1, 'Day');
INSERT INTO [dbo].[ITSM_New_Ticket_Creation_Time_Frequency] ([Alert_Category_Name], [Interval_Amount], [Interval_Type_Minute_Hour_Day]) VALUES ('SERVER_DOWN', 1, 'Day');
INSERT INTO [dbo].[ITSM_New_Ticket_Creation_Time_Frequency] ([Alert_Category_Name], [Interval_Amount], [Interval_Type_Minute_Hour_Day]) VALUES ('ServiceName', 1, 'Day');
INSERT INTO [dbo].[ITSM_New_Ticket_Creation_Time_Frequency] ([Alert_Category_Name], [Interval_Amount], [Interval_Type_Minute_Hour_Day]) VALUES ('IIS_Service', 1, 'Day');
GO
