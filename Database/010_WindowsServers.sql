-- 010_WindowsServers.sql: the objects that only part 001's data layer (SqlServerDataAccess) and its ServiceNow client
-- (ServiceNowClient) need beyond 001_Tables.sql: the Windows-server metric tables that 001 writes each sampling cycle
-- (besides MonitoredServers, EventLogMonitoring and Srvr_Process_by_Memory_Performance, which are in 001_Tables.sql),
-- and the ITSM view and procedure the ticket workflow runs (also run by 002 ITSMTicketHistory).
-- Column names follow 001's sample classes (ServerMonitoringDataClasses.cs); every row carries the server's ServerGuid
-- (MonitoredServers.ServerGuid) and the sample time.

-- Srvr_Monitoring_Results: one row per server per sampling cycle (online or offline, CPU and memory); written by 001
-- (SqlServerDataAccess.BulkInsertMonitoringResultsAsync, from the scheduled mode and the window). IsOnline = 0 with Error
-- is what the SERVER_DOWN alert looks for; CPUUsage and MemoryUsagePercent feed the CPU and MEMORY alerts.
CREATE TABLE [dbo].[Srvr_Monitoring_Results] (
    [ID] bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [ServerGuid] nvarchar(50) NULL,
    [ServerName] nvarchar(256) NULL,
    [DNSHostName] nvarchar(256) NULL,
    [IsOnline] bit NULL,
    [CPUUsage] float NULL,
    [MemoryUsagePercent] float NULL,
    [TotalMemoryGB] float NULL,
    [FreeMemoryGB] float NULL,
    [UsedMemoryGB] float NULL,
    [DiskUsageInfo] nvarchar(max) NULL,
    [Error] nvarchar(max) NULL,
    [IsIISConfigured] bit NULL,
    [IISConfigError] nvarchar(max) NULL,
    [Timestamp] datetime NULL
);
GO

-- Srvr_DiskSpace_Usage: space of each fixed disk (DriveType 3) per server, at most every 40 s; written by 001
-- (BulkInsertMonitoringResultsAsync); the storage report (vw_win_all_server_storage_info) and the DISK_STORAGE alert read it.
CREATE TABLE [dbo].[Srvr_DiskSpace_Usage] (
    [ServerGuid] nvarchar(50) NULL,
    [DiskDriveName] nvarchar(50) NULL,
    [FullSizeGB] float NULL,
    [UsedSpaceGB] float NULL,
    [FreeSpaceGB] float NULL,
    [UsedPercent] float NULL,
    [Timestamp] datetime NULL
);
GO

-- Srvr_DiskIO_Performance: read and write speed (MB/s) of each fixed disk, every 2nd cycle; written by 001
-- (BulkInsertMonitoringResultsAsync); the dashboard's disk IO chart reads it.
CREATE TABLE [dbo].[Srvr_DiskIO_Performance] (
    [ServerGuid] nvarchar(50) NULL,
    [DiskDriveName] nvarchar(50) NULL,
    [IOReadSpeedMB] float NULL,
    [IOWriteSpeedMB] float NULL,
    [Timestamp] datetime NULL
);
GO

-- Srvr_NetworkIO_Performance: network speed (MB/s in, out and both) of all interfaces of a server, every 2nd cycle;
-- written by 001 (BulkInsertMonitoringResultsAsync); the dashboard's network IO chart reads it.
CREATE TABLE [dbo].[Srvr_NetworkIO_Performance] (
    [ServerGuid] nvarchar(50) NULL,
    [InputSpeedMB] float NULL,
    [OutputSpeedMB] float NULL,
    [TotalSpeedMB] float NULL,
    [Timestamp] datetime NULL
);
GO

-- Srvr_Windows_Services: state and start type of each Windows service, at most every 30 s; written by 001
-- (BulkInsertMonitoringResultsAsync). ErrorInfo is set for an automatic service that is not running and for a stopped
-- service that is not disabled; the ServiceName alert and the service detail pop-up read it.
CREATE TABLE [dbo].[Srvr_Windows_Services] (
    [ServerGuid] nvarchar(50) NULL,
    [ServiceName] nvarchar(256) NULL,
    [DisplayName] nvarchar(512) NULL,
    [Status] nvarchar(50) NULL,
    [StartupType] nvarchar(50) NULL,
    [ErrorInfo] nvarchar(max) NULL,
    [Timestamp] datetime NULL
);
GO

-- Srvr_IIS_Instances: IIS application pools and sites (Category 'ApplicationPool' / 'Site') with state and health;
-- written by 001 (BulkInsertMonitoringResultsAsync); the IIS_Service alert and the IIS detail pop-up read it.
-- A site's physical path is in State (the collector stores it there).
CREATE TABLE [dbo].[Srvr_IIS_Instances] (
    [IISInstanceGUID] nvarchar(50) NULL,
    [ServerGuid] nvarchar(50) NULL,
    [Name] nvarchar(256) NULL,
    [Status] nvarchar(50) NULL,
    [Description] nvarchar(1000) NULL,
    [Category] nvarchar(50) NULL,
    [StartMode] nvarchar(50) NULL,
    [ManagedPipelineMode] nvarchar(50) NULL,
    [RuntimeVersion] nvarchar(50) NULL,
    [State] nvarchar(1000) NULL,
    [Binding] nvarchar(1000) NULL,
    [HealthStatus] nvarchar(50) NULL,
    [ErrorInfo] nvarchar(max) NULL,
    [IsIISConfigured] int NULL,
    [Timestamp] datetime NULL
);
GO

-- vw_get_ITSM_tkt_list_with_Status: the tickets already sent to ServiceNow whose state can still change (not Closed or
-- Canceled); read by 001 ServiceNowClient.BulkRefresh_AllTkt_InSQLPlannerDB and 002 ITSMTicketHistory (btnBulkRefresh),
-- which read ID and Ticket_ITSM_SysID (as a non-null string) and write the state back.
CREATE VIEW [dbo].[vw_get_ITSM_tkt_list_with_Status]
AS
SELECT [ID], [Ticket_ITSM_SysID], [Ticket_Status]
FROM [dbo].[ITSM_Ticket_Created_History]
WHERE [Ticket_ITSM_SysID] IS NOT NULL
  AND [Ticket_ITSM_SysID] <> ''
  AND ([Ticket_Status] IS NULL OR [Ticket_Status] NOT IN ('Closed', 'Canceled', 'Cancelled'));
GO

-- usp_detect_frm_all_server_create_ITSM_New_tkt: queues a ServiceNow ticket ('Yet To Submit at ITSM' row in
-- ITSM_Ticket_Created_History) for each Windows server and alert category that has open alerts; run by 001
-- ServiceNowClient.BulkRefresh_AllTkt_InSQLPlannerDB (service_now_auto_tkt mode) and 002 ITSMTicketHistory (page load,
-- bulk refresh), no parameters. The callers show only its name and the rows it leaves; the rules below are a plain
-- reading of the tables the web application keeps for it:
--   * alerts: Alert_Session_Data_Found_Warning_Critical rows not dismissed, of a category marked Is_Required = 1 in
--     ITSM_AlertList_Tkt_Creation_Required, that ended within the category's window in
--     ITSM_New_Ticket_Creation_Time_Frequency (Interval_Amount minutes / hours / days; one day when the category has no row);
--   * one row per server and category, not while that server and category has a ticket that is not Resolved, Closed or
--     Canceled (including one still waiting to be sent), and not again for the same alerts (same message);
--   * Email_Msg is the ticket's description: severity, category, server, time span and highest value of the alerts.
CREATE PROCEDURE [dbo].[usp_detect_frm_all_server_create_ITSM_New_tkt]
AS
BEGIN
    SET NOCOUNT ON;

    INSERT INTO [dbo].[ITSM_Ticket_Created_History] ([ServerName], [Alert_Category_Name], [Email_Msg], [Ticket_Status], [Ticket_Last_UpdatedOn])
    SELECT d.[DNSHostName], d.[ThresholdCategoryName], d.[Email_Msg], 'Yet To Submit at ITSM', GETDATE()
    FROM (
        SELECT s.[DNSHostName], a.[ThresholdCategoryName],
               CASE WHEN SUM(CASE WHEN a.[Warning_Or_Critical] = 'Critical' THEN 1 ELSE 0 END) > 0 THEN 'Critical' ELSE 'Warning' END
               + ' - ' + a.[ThresholdCategoryName] + ' alert on server ' + s.[DNSHostName]
               + ' from ' + CONVERT(nvarchar(19), MIN(a.[EventDateServer_FromTime]), 120)
               + ' to ' + CONVERT(nvarchar(19), MAX(a.[EventDateServer_EndTime]), 120)
               + ', highest value ' + CAST(MAX(a.[Max_Value]) AS nvarchar(50)) AS [Email_Msg]
        FROM [dbo].[Alert_Session_Data_Found_Warning_Critical] a
        INNER JOIN [dbo].[MonitoredServers] s ON s.[ServerGuid] = a.[ServerGuid]
        INNER JOIN [dbo].[ITSM_AlertList_Tkt_Creation_Required] r ON r.[Alert_Category_Name] = a.[ThresholdCategoryName] AND r.[Is_Required] = 1
        LEFT JOIN [dbo].[ITSM_New_Ticket_Creation_Time_Frequency] f ON f.[Alert_Category_Name] = a.[ThresholdCategoryName]
        WHERE ISNULL(a.[Dismiss], 0) = 0
          AND s.[DNSHostName] IS NOT NULL
          AND a.[EventDateServer_EndTime] >= DATEADD(minute,
                -1 * ISNULL(f.[Interval_Amount] * CASE WHEN f.[Interval_Type_Minute_Hour_Day] LIKE 'D%' THEN 1440
                                                      WHEN f.[Interval_Type_Minute_Hour_Day] LIKE 'H%' THEN 60
                                                      ELSE 1 END, 1440),
                GETDATE())
        GROUP BY s.[DNSHostName], a.[ThresholdCategoryName]
    ) d
    WHERE NOT EXISTS (
        SELECT 1 FROM [dbo].[ITSM_Ticket_Created_History] h
        WHERE h.[ServerName] = d.[DNSHostName]
          AND h.[Alert_Category_Name] = d.[ThresholdCategoryName]
          AND (h.[Email_Msg] = d.[Email_Msg]
               OR h.[Ticket_Status] IS NULL
               OR h.[Ticket_Status] NOT IN ('Resolved', 'Closed', 'Canceled', 'Cancelled')));
END
GO
