-- 011_WindowsServerAlerts.sql: the objects that 001's alert mail sender (EmailAlertService, mode alert_email_sender)
-- calls, beside 002's alert settings page (Servers_Create_Alert) that keeps the thresholds. The alerts themselves are
-- the Alert_Session_Data_Found_Warning_Critical rows that USP_ORCHESTRATE_SERVER_ALERTING_CHECKS (020) records from
-- 001's samples; the thresholds are Win_Server_Alert_Threshold_Settings (020), one row per server and category
-- (SERVER_DOWN, ServiceName, IIS_Service, CPU, MEMORY, DISK_STORAGE).

-- Win_Server_Alert_Email_Sent: what has been mailed, one row per server and category, written by
-- USP_UPD_Srvr_Lastdatetime_When_Alertemail_Sent after each alert mail: Last_Email_Sent_DateTime, when the last mail
-- went; Email_Sent_Until, the end time of the latest alert it covered. usp_win_server_email_send_content_whenfound
-- gives only the alerts that ended after Email_Sent_Until.
CREATE TABLE [dbo].[Win_Server_Alert_Email_Sent] (
    [ServerGuid] nvarchar(50) NULL,
    [ThresholdCategoryName] nvarchar(100) NULL,
    [Last_Email_Sent_DateTime] datetime NULL,
    [Email_Sent_Until] datetime NULL
);
GO

-- usp_get_set_win_Server_Alert_Threshold_Settings: a server's threshold of one category.
--   'GET' (001 CheckIfThresholdRequired reads column 0 as a bool; Servers_Create_Alert.LoadAlertThresholdSettings reads
--         Is_Required as bit and the limits as strings by name): the row, or no row when none is stored;
--   'UPD' (Servers_Create_Alert.save_alert_settings, @IsRequired 1/0, limits as text or NULL): stores the values as
--         given, adding the row the first time.
CREATE PROCEDURE [dbo].[usp_get_set_win_Server_Alert_Threshold_Settings]
    @action_type nvarchar(10),
    @ServerGuid nvarchar(50),
    @CategoryType nvarchar(50),
    @IsRequired bit = NULL,
    @ThresholdLimit_Primary nvarchar(50) = NULL,
    @ThresholdLimit1_Secondary nvarchar(50) = NULL
AS
BEGIN
    IF @action_type = 'GET'
    BEGIN
        SELECT CAST(ISNULL([Is_Required], 0) AS bit) AS [Is_Required], [ThresholdLimit_Primary], [ThresholdLimit1_Secondary],
               [ThresholdLimit1_Third], [Is_ExclusionType]
        FROM [dbo].[Win_Server_Alert_Threshold_Settings]
        WHERE [ServerGuid] = @ServerGuid AND [CategoryType] = @CategoryType;
    END
    ELSE IF @action_type = 'UPD'
    BEGIN
        UPDATE [dbo].[Win_Server_Alert_Threshold_Settings]
        SET [Is_Required] = ISNULL(@IsRequired, 0),
            [ThresholdLimit_Primary] = @ThresholdLimit_Primary,
            [ThresholdLimit1_Secondary] = @ThresholdLimit1_Secondary
        WHERE [ServerGuid] = @ServerGuid AND [CategoryType] = @CategoryType;

        IF @@ROWCOUNT = 0
            INSERT INTO [dbo].[Win_Server_Alert_Threshold_Settings] ([ServerGuid], [CategoryType], [Is_Required], [ThresholdLimit_Primary], [ThresholdLimit1_Secondary])
            VALUES (@ServerGuid, @CategoryType, ISNULL(@IsRequired, 0), @ThresholdLimit_Primary, @ThresholdLimit1_Secondary);
    END
END
GO

-- usp_win_server_email_send_content_whenfound: the alerts of a server and category that are still to be mailed: not
-- dismissed and ended after Win_Server_Alert_Email_Sent.Email_Sent_Until (all of them before the first mail). The
-- caller shows the columns it reads; which alerts are "still to be mailed" is a plain reading, with the next procedure.
--   'GET_EMAIL_SUMMARY' (001 GetAlertDetails): one row, CurrentUsageValue = how many such alerts ("Found n threshold
--         breach(es)"), EventToDate = when the latest ended; no row when there is none, so nothing is mailed;
--   'GET_EMAIL_Content' (001 GetEmailContent; the header comes from the first row): one row per alert, critical ones
--         first, then the latest first: DNSHostName, IPAddress, ThresholdCategoryName, IsWarningOrCritical
--         ('Critical' / 'Warning'), EventToDate, ThresholdSetTo (the stored limits), CurrentUsageFound (the alert's
--         highest value: percent for CPU and MEMORY, used percent for DISK_STORAGE, services or IIS instances in error).
CREATE PROCEDURE [dbo].[usp_win_server_email_send_content_whenfound]
    @ServerGuid nvarchar(50),
    @ThresholdCategoryName nvarchar(100),
    @action nvarchar(50)
AS
BEGIN
    SET NOCOUNT ON;

    IF @action = 'GET_EMAIL_SUMMARY'
    BEGIN
        SELECT COUNT(*) AS [CurrentUsageValue], MAX(a.[EventDateServer_EndTime]) AS [EventToDate]
        FROM [dbo].[Alert_Session_Data_Found_Warning_Critical] a
        LEFT JOIN [dbo].[Win_Server_Alert_Email_Sent] m ON m.[ServerGuid] = a.[ServerGuid] AND m.[ThresholdCategoryName] = a.[ThresholdCategoryName]
        WHERE a.[ServerGuid] = @ServerGuid AND a.[ThresholdCategoryName] = @ThresholdCategoryName
          AND ISNULL(a.[Dismiss], 0) = 0
          AND (m.[Email_Sent_Until] IS NULL OR a.[EventDateServer_EndTime] > m.[Email_Sent_Until])
        GROUP BY a.[ServerGuid];
    END
    ELSE IF @action = 'GET_EMAIL_Content'
    BEGIN
        SELECT s.[DNSHostName], s.[IPAddress], a.[ThresholdCategoryName], a.[Warning_Or_Critical] AS [IsWarningOrCritical],
               a.[EventDateServer_EndTime] AS [EventToDate],
               CASE WHEN ISNULL(t.[ThresholdLimit1_Secondary], '') = '' THEN ISNULL(t.[ThresholdLimit_Primary], '')
                    ELSE ISNULL(t.[ThresholdLimit_Primary], '') + ' / ' + t.[ThresholdLimit1_Secondary] END AS [ThresholdSetTo],
               CAST(a.[Max_Value] AS nvarchar(50)) AS [CurrentUsageFound]
        FROM [dbo].[Alert_Session_Data_Found_Warning_Critical] a
        INNER JOIN [dbo].[MonitoredServers] s ON s.[ServerGuid] = a.[ServerGuid]
        LEFT JOIN [dbo].[Win_Server_Alert_Threshold_Settings] t ON t.[ServerGuid] = a.[ServerGuid] AND t.[CategoryType] = a.[ThresholdCategoryName]
        LEFT JOIN [dbo].[Win_Server_Alert_Email_Sent] m ON m.[ServerGuid] = a.[ServerGuid] AND m.[ThresholdCategoryName] = a.[ThresholdCategoryName]
        WHERE a.[ServerGuid] = @ServerGuid AND a.[ThresholdCategoryName] = @ThresholdCategoryName
          AND ISNULL(a.[Dismiss], 0) = 0
          AND (m.[Email_Sent_Until] IS NULL OR a.[EventDateServer_EndTime] > m.[Email_Sent_Until])
        ORDER BY CASE WHEN a.[Warning_Or_Critical] = 'Critical' THEN 0 ELSE 1 END, a.[EventDateServer_EndTime] DESC;
    END
END
GO

-- USP_UPD_Srvr_Lastdatetime_When_Alertemail_Sent: run by 001 (MarkEmail_SentDateTime) right after an alert mail, both
-- operations in turn, so that the next run does not mail the same alerts again; adds the server and category's
-- Win_Server_Alert_Email_Sent row the first time. The caller shows only the operation names; what each keeps is a plain
-- reading of them:
--   'UPD_LAST_TIME_TRACK'        Last_Email_Sent_DateTime = now;
--   'UPD_EMAIL_SENT_UNTIL_WHEN'  Email_Sent_Until = end time of the latest alert of the server and category.
CREATE PROCEDURE [dbo].[USP_UPD_Srvr_Lastdatetime_When_Alertemail_Sent]
    @OPERATION nvarchar(50),
    @ServerGuid nvarchar(50),
    @ThresholdCategoryName nvarchar(100)
AS
BEGIN
    SET NOCOUNT ON;

    IF NOT EXISTS (SELECT 1 FROM [dbo].[Win_Server_Alert_Email_Sent] WHERE [ServerGuid] = @ServerGuid AND [ThresholdCategoryName] = @ThresholdCategoryName)
        INSERT INTO [dbo].[Win_Server_Alert_Email_Sent] ([ServerGuid], [ThresholdCategoryName]) VALUES (@ServerGuid, @ThresholdCategoryName);

    IF @OPERATION = 'UPD_LAST_TIME_TRACK'
        UPDATE [dbo].[Win_Server_Alert_Email_Sent]
        SET [Last_Email_Sent_DateTime] = GETDATE()
        WHERE [ServerGuid] = @ServerGuid AND [ThresholdCategoryName] = @ThresholdCategoryName;
    ELSE IF @OPERATION = 'UPD_EMAIL_SENT_UNTIL_WHEN'
        UPDATE [dbo].[Win_Server_Alert_Email_Sent]
        SET [Email_Sent_Until] = (SELECT MAX(a.[EventDateServer_EndTime])
                                  FROM [dbo].[Alert_Session_Data_Found_Warning_Critical] a
                                  WHERE a.[ServerGuid] = @ServerGuid AND a.[ThresholdCategoryName] = @ThresholdCategoryName)
        WHERE [ServerGuid] = @ServerGuid AND [ThresholdCategoryName] = @ThresholdCategoryName;
END
GO

-- get_os_server_recipients_email: the alert recipients that 002's Settings page keeps in ApplicationConfiguration
-- (OS_SERVERS_EMAIL_RECEIPIENT, Keys SERVER_ADMIN_FIRST_LEVEL_ESCALATION / SERVER_ADMIN_SECOND_LEVEL_ESCALATION), one
-- row; read by 001 GetEmailConfiguration, which hands the first to MailMessage.To.Add. The page stores lists split by
-- ';', which To.Add rejects, so the view gives them split by ','.
CREATE VIEW [dbo].[get_os_server_recipients_email]
AS
SELECT REPLACE((SELECT TOP 1 [Val] FROM [dbo].[ApplicationConfiguration]
                WHERE [ParameterDetails] = 'OS_SERVERS_EMAIL_RECEIPIENT' AND [Keys] = 'SERVER_ADMIN_FIRST_LEVEL_ESCALATION'), ';', ',') AS [SERVER_ADMIN_FIRST_LEVEL_ESCALATION],
       REPLACE((SELECT TOP 1 [Val] FROM [dbo].[ApplicationConfiguration]
                WHERE [ParameterDetails] = 'OS_SERVERS_EMAIL_RECEIPIENT' AND [Keys] = 'SERVER_ADMIN_SECOND_LEVEL_ESCALATION'), ';', ',') AS [SERVER_ADMIN_SECOND_LEVEL_ESCALATION];
GO
