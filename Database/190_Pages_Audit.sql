-- 190_Pages_Audit.sql: what the SQL Server audit pages call in the repository database beyond the tables of
-- 001_Tables.sql and 020_AlertEngine.sql: Create_Srvr_Lvl_Audit_Job, Edit_Srvr_Lvl_Audit_Job, Audit_Report_Overall and
-- Audit_Rpt_Usr_Lvl_Details_Popup (Log_AuditTrail_TransactivityInteractivePopup.aspx.cs). The audit events themselves are
-- in Audit_Srvr_Lvl_Event (AlertMethods.PullAuditData, from sys.fn_get_audit_file of the monitored server), one row per
-- event with the audit codes action_id and class_type.

-- Audit_Action_Group_Master: the server-level audit action groups the audit pages offer, per category (DDL, LOGIN,
-- OPERATION, SECURITY = the page's four check boxes); read by usp_get_audit_setting_for_App. The group name is what
-- goes into CREATE SERVER AUDIT SPECIFICATION ... ADD (<group>) and what sys.server_audit_specification_details shows.
CREATE TABLE [dbo].[Audit_Action_Group_Master] (
    [Setting_Type] varchar(50) NOT NULL,
    [Category] varchar(20) NOT NULL,
    [Audit_Action_Group_Name] nvarchar(128) NOT NULL,
    [Description] nvarchar(400) NULL
);
GO
INSERT INTO [dbo].[Audit_Action_Group_Master] ([Setting_Type], [Category], [Audit_Action_Group_Name], [Description]) VALUES
    ('SRVR_LVL_ACTION_GROUP_NAME', 'DDL', 'DATABASE_CHANGE_GROUP', 'A database is created, altered or dropped.'),
    ('SRVR_LVL_ACTION_GROUP_NAME', 'DDL', 'DATABASE_OBJECT_CHANGE_GROUP', 'CREATE, ALTER or DROP on a database object such as a schema.'),
    ('SRVR_LVL_ACTION_GROUP_NAME', 'DDL', 'SCHEMA_OBJECT_CHANGE_GROUP', 'CREATE, ALTER or DROP on a schema object (table, view, procedure, function).'),
    ('SRVR_LVL_ACTION_GROUP_NAME', 'DDL', 'SERVER_OBJECT_CHANGE_GROUP', 'CREATE, ALTER or DROP on a server object (endpoint, linked server, credential).'),
    ('SRVR_LVL_ACTION_GROUP_NAME', 'DDL', 'DATABASE_PRINCIPAL_CHANGE_GROUP', 'A database user or role is created, altered or dropped.'),
    ('SRVR_LVL_ACTION_GROUP_NAME', 'DDL', 'SERVER_PRINCIPAL_CHANGE_GROUP', 'A login or server role is created, altered or dropped.'),
    ('SRVR_LVL_ACTION_GROUP_NAME', 'LOGIN', 'SUCCESSFUL_LOGIN_GROUP', 'A login succeeded.'),
    ('SRVR_LVL_ACTION_GROUP_NAME', 'LOGIN', 'FAILED_LOGIN_GROUP', 'A login failed.'),
    ('SRVR_LVL_ACTION_GROUP_NAME', 'LOGIN', 'LOGOUT_GROUP', 'A login logged out.'),
    ('SRVR_LVL_ACTION_GROUP_NAME', 'LOGIN', 'LOGIN_CHANGE_PASSWORD_GROUP', 'The password of a login is changed or reset.'),
    ('SRVR_LVL_ACTION_GROUP_NAME', 'OPERATION', 'BACKUP_RESTORE_GROUP', 'A BACKUP or RESTORE command is issued.'),
    ('SRVR_LVL_ACTION_GROUP_NAME', 'OPERATION', 'DBCC_GROUP', 'A DBCC command is issued.'),
    ('SRVR_LVL_ACTION_GROUP_NAME', 'OPERATION', 'SERVER_OPERATION_GROUP', 'Server settings or resources are changed (ALTER SERVER CONFIGURATION, sp_configure).'),
    ('SRVR_LVL_ACTION_GROUP_NAME', 'OPERATION', 'SERVER_STATE_CHANGE_GROUP', 'The SQL Server service is started or stopped.'),
    ('SRVR_LVL_ACTION_GROUP_NAME', 'OPERATION', 'DATABASE_OPERATION_GROUP', 'A database operation such as CHECKPOINT or a subscription to a query notification.'),
    ('SRVR_LVL_ACTION_GROUP_NAME', 'OPERATION', 'TRACE_CHANGE_GROUP', 'A trace is started, stopped or changed.'),
    ('SRVR_LVL_ACTION_GROUP_NAME', 'OPERATION', 'AUDIT_CHANGE_GROUP', 'An audit or audit specification is created, altered or dropped.'),
    ('SRVR_LVL_ACTION_GROUP_NAME', 'SECURITY', 'SERVER_ROLE_MEMBER_CHANGE_GROUP', 'A login is added to or removed from a fixed server role.'),
    ('SRVR_LVL_ACTION_GROUP_NAME', 'SECURITY', 'DATABASE_ROLE_MEMBER_CHANGE_GROUP', 'A user is added to or removed from a database role.'),
    ('SRVR_LVL_ACTION_GROUP_NAME', 'SECURITY', 'SERVER_PERMISSION_CHANGE_GROUP', 'GRANT, REVOKE or DENY of a server permission.'),
    ('SRVR_LVL_ACTION_GROUP_NAME', 'SECURITY', 'SERVER_OBJECT_PERMISSION_CHANGE_GROUP', 'GRANT, REVOKE or DENY on a server object.'),
    ('SRVR_LVL_ACTION_GROUP_NAME', 'SECURITY', 'DATABASE_PERMISSION_CHANGE_GROUP', 'GRANT, REVOKE or DENY of a database permission.'),
    ('SRVR_LVL_ACTION_GROUP_NAME', 'SECURITY', 'SCHEMA_OBJECT_PERMISSION_CHANGE_GROUP', 'GRANT, REVOKE or DENY on a schema object.'),
    ('SRVR_LVL_ACTION_GROUP_NAME', 'SECURITY', 'SERVER_OBJECT_OWNERSHIP_CHANGE_GROUP', 'The owner of a server object is changed.'),
    ('SRVR_LVL_ACTION_GROUP_NAME', 'SECURITY', 'DATABASE_OWNERSHIP_CHANGE_GROUP', 'The owner of a database is changed.');
GO

-- usp_get_audit_setting_for_App: the audit action groups of the categories in @Category (comma-separated, e.g.
-- 'DDL,LOGIN'); Create_Srvr_Lvl_Audit_Job.aspx.cs:63 and Edit_Srvr_Lvl_Audit_Job.aspx.cs:74 call it with
-- 'SRVR_LVL_ACTION_GROUP_NAME' and bind GridViewAudit_Setting_Srvr_Lvl (cell 1 = Audit_Action_Group_Name).
CREATE PROCEDURE [dbo].[usp_get_audit_setting_for_App]
    @Category nvarchar(200),
    @Setting_Type varchar(50)
AS
BEGIN
    SET NOCOUNT ON;
    SELECT G.[Audit_Action_Group_Name], G.[Category], G.[Description]
    FROM [dbo].[Audit_Action_Group_Master] G
    WHERE G.[Setting_Type] = @Setting_Type
      AND CHARINDEX(',' + G.[Category] + ',', ',' + REPLACE(ISNULL(@Category, ''), ' ', '') + ',') > 0
    ORDER BY G.[Category], G.[Audit_Action_Group_Name];
END
GO

-- Audit_Action_Name_Map: names of the audit action codes (action_id of sys.fn_get_audit_file, as in
-- sys.dm_audit_actions) for the reports; a code missing here is shown as the code itself (vw_Audit_Srvr_Lvl_Event).
CREATE TABLE [dbo].[Audit_Action_Name_Map] (
    [Action_ID] nvarchar(10) NOT NULL,
    [Action_Name] nvarchar(128) NOT NULL
);
GO
INSERT INTO [dbo].[Audit_Action_Name_Map] ([Action_ID], [Action_Name]) VALUES
    ('AL', 'ALTER'), ('CR', 'CREATE'), ('DR', 'DROP'), ('G', 'GRANT'), ('GWG', 'GRANT WITH GRANT'), ('R', 'REVOKE'),
    ('D', 'DENY'), ('LGIS', 'LOGIN SUCCEEDED'), ('LGIF', 'LOGIN FAILED'), ('LGO', 'LOGOUT'), ('BA', 'BACKUP'),
    ('BAL', 'BACKUP LOG'), ('RS', 'RESTORE'), ('DBCC', 'DBCC'), ('APRL', 'ADD MEMBER'), ('DPRL', 'DROP MEMBER'),
    ('PWC', 'CHANGE PASSWORD'), ('PWR', 'RESET PASSWORD'), ('PWCS', 'CHANGE OWN PASSWORD'), ('TO', 'TAKE OWNERSHIP'),
    ('TRO', 'TRANSFER'), ('AUSC', 'AUDIT SESSION CHANGED'), ('AUSF', 'AUDIT SHUTDOWN ON FAILURE'),
    ('SVSR', 'SERVER CONTINUE'), ('SVSD', 'SERVER SHUTDOWN'), ('SVPD', 'SERVER PAUSED'), ('SL', 'SELECT'),
    ('IN', 'INSERT'), ('UP', 'UPDATE'), ('DL', 'DELETE'), ('EX', 'EXECUTE'), ('IMP', 'IMPERSONATE'), ('CP', 'CHECKPOINT');
GO

-- Audit_Class_Type_Map: names of the audit class codes (class_type of sys.fn_get_audit_file, as in
-- sys.dm_audit_class_type_map); a code missing here is shown as the code itself.
CREATE TABLE [dbo].[Audit_Class_Type_Map] (
    [Class_Type] nvarchar(10) NOT NULL,
    [Class_Type_Desc] nvarchar(128) NOT NULL
);
GO
INSERT INTO [dbo].[Audit_Class_Type_Map] ([Class_Type], [Class_Type_Desc]) VALUES
    ('SV', 'SERVER'), ('DB', 'DATABASE'), ('SL', 'SQL LOGIN'), ('WL', 'WINDOWS LOGIN'), ('WG', 'WINDOWS GROUP'),
    ('SG', 'SERVER ROLE'), ('RL', 'ROLE'), ('US', 'USER'), ('SU', 'SQL USER'), ('WU', 'WINDOWS USER'), ('SC', 'SCHEMA'),
    ('U', 'TABLE'), ('V', 'VIEW'), ('P', 'STORED PROCEDURE'), ('FN', 'SQL SCALAR FUNCTION'), ('TR', 'TRIGGER'),
    ('A', 'SERVER AUDIT'), ('SA', 'SERVER AUDIT SPECIFICATION'), ('DA', 'DATABASE AUDIT SPECIFICATION'),
    ('EP', 'ENDPOINT'), ('LS', 'LINKED SERVER'), ('CR', 'CREDENTIAL'), ('T', 'TRACE');
GO

-- vw_Audit_Srvr_Lvl_Event: the stored audit events with the action and class names and the server of the audit job
-- (AuditMe_Cred); read by usp_get_Audit_reports.
CREATE VIEW [dbo].[vw_Audit_Srvr_Lvl_Event]
AS
SELECT E.[JobID], C.[ServerAddress], E.[Event_Time] AS [event_time],
       ISNULL(M.[Action_Name], RTRIM(E.[Action_ID])) AS [action_name],
       ISNULL(T.[Class_Type_Desc], RTRIM(E.[Class_Type])) AS [class_type_desc],
       E.[Succeeded] AS [succeeded],
       ISNULL(E.[Server_Principal_Name], '') AS [server_principal_name],
       ISNULL(E.[Session_Server_Principal_Name], '') AS [session_server_principal_name],
       ISNULL(E.[Server_Instance_Name], '') AS [server_instance_name],
       ISNULL(E.[Database_Name], '') AS [database_name],
       ISNULL(E.[Schema_Name], '') AS [schema_name],
       ISNULL(E.[Object_Name], '') AS [object_name],
       E.[Statement] AS [statement]
FROM [dbo].[Audit_Srvr_Lvl_Event] E
INNER JOIN [dbo].[AuditMe_Cred] C ON C.[JobID] = E.[JobID]
LEFT JOIN [dbo].[Audit_Action_Name_Map] M ON M.[Action_ID] = RTRIM(E.[Action_ID])
LEFT JOIN [dbo].[Audit_Class_Type_Map] T ON T.[Class_Type] = RTRIM(E.[Class_Type]);
GO

-- usp_get_Audit_reports: audit events of the audit jobs (JobType 21) in [@from_date, @to_date], @jobID one job or
-- 'ALL_JOBID'; @action_names, @class_type_desc, @user_names and @db_names are '' (all) or comma-separated names;
-- at most @N_records rows. @Rpt_Type:
--   CNT_BY_SRVR (Audit_Report_Overall.aspx.cs:31,262): per audit job JobID, ServerAddress (grid cells 0 and 1), counts;
--   CNT_BY_SRVR_ACTION_NAME (.cs:282, chart tbl_Aud_Srvr_Action_Cnt): events per server and action;
--   CNT_BY_SRVR_USER_NAME_ACTION_NAME (.cs:134): events of one job per user and action (grid cells 0 and 1);
--   CNT_BY_USER_ACTION_NAME (.cs:346, chart tbl_Aud_Usr_Action_Cnt): the same for the chart;
--   DETAILED_AUDIT_DATA (Log_AuditTrail_TransactivityInteractivePopup.aspx.cs:25,242): the events themselves;
--   GET_USERS_NAME_PARAM / GET_DB_NAME_PARAM / GET_ACTION_NAME_PARAM (.cs:43,56,69): the popup's filter lists
--     (server_principal_name, database_name, action_name).
CREATE PROCEDURE [dbo].[usp_get_Audit_reports]
    @action_names nvarchar(max) = '',
    @class_type_desc nvarchar(max) = '',
    @user_names nvarchar(max) = '',
    @db_names nvarchar(max) = '',
    @from_date datetime = NULL,
    @to_date datetime = NULL,
    @Rpt_Type varchar(50),
    @jobID nvarchar(50) = 'ALL_JOBID',
    @N_records int = 2000
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @AllJobs bit = CASE WHEN ISNULL(@jobID, '') IN ('', 'ALL_JOBID') THEN 1 ELSE 0 END;
    DECLARE @From datetime = ISNULL(@from_date, '19000101'), @To datetime = ISNULL(@to_date, '99991231');
    DECLARE @Actions nvarchar(max) = ISNULL(@action_names, ''), @Classes nvarchar(max) = ISNULL(@class_type_desc, ''),
            @Users nvarchar(max) = ISNULL(@user_names, ''), @DBs nvarchar(max) = ISNULL(@db_names, '');

    IF @Rpt_Type = 'CNT_BY_SRVR'
    BEGIN
        SELECT TOP (@N_records) J.[JobID], C.[ServerAddress],
               COUNT(DISTINCT V.[server_principal_name]) AS [Users_Cnt], COUNT(DISTINCT V.[action_name]) AS [Actions_Cnt],
               COUNT(V.[JobID]) AS [Audit_Event_Cnt], MAX(V.[event_time]) AS [Last_Event_Time]
        FROM [dbo].[JobMaster] J
        INNER JOIN [dbo].[AuditMe_Cred] C ON C.[JobID] = J.[JobID]
        LEFT JOIN [dbo].[vw_Audit_Srvr_Lvl_Event] V ON V.[JobID] = J.[JobID] AND V.[event_time] >= @From AND V.[event_time] <= @To
        WHERE J.[JobType] = 21 AND J.[IsDeleted] = 0 AND (@AllJobs = 1 OR J.[JobID] = @jobID)
        GROUP BY J.[JobID], C.[ServerAddress]
        ORDER BY COUNT(V.[JobID]) DESC, C.[ServerAddress];
        RETURN;
    END

    SELECT V.[JobID], V.[ServerAddress], V.[event_time], V.[action_name], V.[class_type_desc], V.[succeeded],
           V.[server_principal_name], V.[session_server_principal_name], V.[server_instance_name], V.[database_name],
           V.[schema_name], V.[object_name], V.[statement]
    INTO #Audit_Event
    FROM [dbo].[vw_Audit_Srvr_Lvl_Event] V
    INNER JOIN [dbo].[JobMaster] J ON J.[JobID] = V.[JobID]
    WHERE J.[JobType] = 21 AND J.[IsDeleted] = 0 AND (@AllJobs = 1 OR V.[JobID] = @jobID)
      AND V.[event_time] >= @From AND V.[event_time] <= @To
      AND (@Actions = '' OR CHARINDEX(',' + V.[action_name] + ',', ',' + @Actions + ',') > 0)
      AND (@Classes = '' OR CHARINDEX(',' + V.[class_type_desc] + ',', ',' + @Classes + ',') > 0)
      AND (@Users = '' OR CHARINDEX(',' + V.[server_principal_name] + ',', ',' + @Users + ',') > 0)
      AND (@DBs = '' OR CHARINDEX(',' + V.[database_name] + ',', ',' + @DBs + ',') > 0);

    IF @Rpt_Type = 'CNT_BY_SRVR_ACTION_NAME'
        SELECT TOP (@N_records) [ServerAddress], [action_name], COUNT(*) AS [Audit_Event_Cnt]
        FROM #Audit_Event GROUP BY [ServerAddress], [action_name] ORDER BY [ServerAddress], COUNT(*) DESC;
    ELSE IF @Rpt_Type = 'CNT_BY_SRVR_USER_NAME_ACTION_NAME'
        SELECT TOP (@N_records) [server_principal_name], [action_name], COUNT(*) AS [Audit_Event_Cnt], MAX([event_time]) AS [Last_Event_Time]
        FROM #Audit_Event GROUP BY [server_principal_name], [action_name] ORDER BY COUNT(*) DESC, [server_principal_name], [action_name];
    ELSE IF @Rpt_Type = 'CNT_BY_USER_ACTION_NAME'
        SELECT TOP (@N_records) [server_principal_name], [action_name], COUNT(*) AS [Audit_Event_Cnt]
        FROM #Audit_Event GROUP BY [server_principal_name], [action_name] ORDER BY [server_principal_name], [action_name];
    ELSE IF @Rpt_Type = 'DETAILED_AUDIT_DATA'
        SELECT TOP (@N_records) [event_time], [server_principal_name], [session_server_principal_name], [action_name], [succeeded],
               [class_type_desc], [database_name], [schema_name], [object_name], [statement], [server_instance_name]
        FROM #Audit_Event ORDER BY [event_time] DESC;
    ELSE IF @Rpt_Type = 'GET_USERS_NAME_PARAM'
        SELECT DISTINCT [server_principal_name] FROM #Audit_Event ORDER BY [server_principal_name];
    ELSE IF @Rpt_Type = 'GET_DB_NAME_PARAM'
        SELECT DISTINCT [database_name] FROM #Audit_Event ORDER BY [database_name];
    ELSE IF @Rpt_Type = 'GET_ACTION_NAME_PARAM'
        SELECT DISTINCT [action_name] FROM #Audit_Event ORDER BY [action_name];

    DROP TABLE #Audit_Event;
END
GO
