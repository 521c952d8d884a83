-- 900_Seed.sql: ApplicationConfiguration rows that the code only reads or UPDATEs and never INSERTs, so they must exist before any page saves them; neutral "not configured" values, no licence data; and the one administrator that a fresh install logs in with.

-- Settings.aspx.cs:175 updates it; GetEmailCredential / SendEmailToClient, 001 EmailAlertService and usp_get_app_setting read it ('none' = what Settings stores when no mail route is chosen).
INSERT INTO [dbo].[ApplicationConfiguration] ([ParameterDetails], [Keys], [Val]) VALUES ('EMAILSETTING', 'DEFAULT_OR_PUBLIC', 'none');
-- Settings.aspx.cs:205 updates it; GetEmailCredential / SendEmailToClient and 001 EmailAlertService read it.
INSERT INTO [dbo].[ApplicationConfiguration] ([ParameterDetails], [Keys], [Val]) VALUES ('EMAILSETTING', 'SMTP', '');
-- Settings.aspx.cs:214 updates it; GetEmailCredential / SendEmailToClient and 001 EmailAlertService read it.
INSERT INTO [dbo].[ApplicationConfiguration] ([ParameterDetails], [Keys], [Val]) VALUES ('EMAILSETTING', 'PORT', '');
-- Settings.aspx.cs:223 updates it; GetEmailCredential / SendEmailToClient and 001 EmailAlertService read it.
INSERT INTO [dbo].[ApplicationConfiguration] ([ParameterDetails], [Keys], [Val]) VALUES ('EMAILSETTING', 'USER', '');
-- Settings.aspx.cs:232 updates it (encrypted); GetEmailCredential / SendEmailToClient and 001 EmailAlertService read it; left empty.
INSERT INTO [dbo].[ApplicationConfiguration] ([ParameterDetails], [Keys], [Val]) VALUES ('EMAILSETTING', 'PASS', '');
-- Settings.aspx.cs:241 updates it; SendEmailToClient and 001 EmailAlertService read it (0 = no SSL).
INSERT INTO [dbo].[ApplicationConfiguration] ([ParameterDetails], [Keys], [Val]) VALUES ('EMAILSETTING', 'SSL_REQUIRED', '0');

-- Settings.aspx.cs:429 (UpdateSingleKey) updates it; Settings.aspx.cs:361 LoadAISettings reads it.
INSERT INTO [dbo].[ApplicationConfiguration] ([ParameterDetails], [Keys], [Val]) VALUES ('AI_Related_Settings', 'ApiKey', '');
-- Settings.aspx.cs:429 (UpdateSingleKey) updates it; Settings.aspx.cs:361 LoadAISettings reads it.
INSERT INTO [dbo].[ApplicationConfiguration] ([ParameterDetails], [Keys], [Val]) VALUES ('AI_Related_Settings', 'AI_API_Hit_URL', '');
-- Settings.aspx.cs:429 (UpdateSingleKey) updates it; Settings.aspx.cs:361 LoadAISettings reads it.
INSERT INTO [dbo].[ApplicationConfiguration] ([ParameterDetails], [Keys], [Val]) VALUES ('AI_Related_Settings', 'Model', '');
-- Settings.aspx.cs:429 (UpdateSingleKey) updates it; Settings.aspx.cs:361 LoadAISettings reads it.
INSERT INTO [dbo].[ApplicationConfiguration] ([ParameterDetails], [Keys], [Val]) VALUES ('AI_Related_Settings', 'MaxTokens', '');
-- Settings.aspx.cs:429 (UpdateSingleKey) updates it; Settings.aspx.cs:361 LoadAISettings reads it.
INSERT INTO [dbo].[ApplicationConfiguration] ([ParameterDetails], [Keys], [Val]) VALUES ('AI_Related_Settings', 'SystemPrompt', '');
-- Settings.aspx.cs:429 (UpdateSingleKey) updates it; Settings.aspx.cs:361 LoadAISettings reads it.
INSERT INTO [dbo].[ApplicationConfiguration] ([ParameterDetails], [Keys], [Val]) VALUES ('AI_Related_Settings', 'APIProvider_SourceCompany', '');
-- Settings.aspx.cs:429 (UpdateSingleKey) updates it ("YES"/"NO"); Settings.aspx.cs:361 LoadAISettings reads it.
INSERT INTO [dbo].[ApplicationConfiguration] ([ParameterDetails], [Keys], [Val]) VALUES ('AI_Related_Settings', 'Agree_with_RespectiveAPIProvider_Terms', 'NO');

-- Settings.aspx.cs:1000 updates it; usp_get_app_setting (column 5, Settings.aspx.cs:59) reads it.
INSERT INTO [dbo].[ApplicationConfiguration] ([ParameterDetails], [Keys], [Val]) VALUES ('HEALTH_ANALYSIS', 'DISPLAY_TOP_N_QRY', '10');
-- Settings.aspx.cs:1000 updates it; usp_get_app_setting (column 6, Settings.aspx.cs:60) reads it.
INSERT INTO [dbo].[ApplicationConfiguration] ([ParameterDetails], [Keys], [Val]) VALUES ('HEALTH_ANALYSIS', 'TRACK_QUERY_GREATER_THAN_N_SEC', '5');
-- Settings.aspx.cs:1000 updates it; usp_get_app_setting (column 7: Settings.aspx.cs:61, DBScriptor.aspx.cs:263) reads it.
INSERT INTO [dbo].[ApplicationConfiguration] ([ParameterDetails], [Keys], [Val]) VALUES ('DIRECTORY_TO_SAVE_SCRIPT_FILE', 'DBSCRIPTSFILEPATH', '');
-- Settings.aspx.cs:1000 updates it; 003 SQLMaint_Common_Jobs.cs:151,358 (compared with "YES") and usp_get_app_setting (column 10) read it.
INSERT INTO [dbo].[ApplicationConfiguration] ([ParameterDetails], [Keys], [Val]) VALUES ('DELETE_EXT_EVENT_OLD_FILE_USING_XP_CMD_SHELL', 'ENABLE_IF_DISABLED_XP_CMDSHELL', 'NO');
-- Settings.aspx.cs:1000 updates it (by ParameterDetails only); usp_get_app_setting (column 11) reads it.
INSERT INTO [dbo].[ApplicationConfiguration] ([ParameterDetails], [Keys], [Val]) VALUES ('AO_SECONDARY_LAG_SECONDS_THRESHOLD', NULL, '60');
-- Settings.aspx.cs:1770 updates it (Keys = [db], Val = [server]); usp_get_app_setting (columns 8 and 9) reads it.
INSERT INTO [dbo].[ApplicationConfiguration] ([ParameterDetails], [Keys], [Val]) VALUES ('SATELLITE_SERVER', '', '');
-- usp_win_server_usereMailID_to_receive_alert (Settings.aspx.cs:2983) saves it; Settings.aspx.cs:2906 and get_os_server_recipients_email (001 EmailAlertService.cs:273) read it.
INSERT INTO [dbo].[ApplicationConfiguration] ([ParameterDetails], [Keys], [Val]) VALUES ('OS_SERVERS_EMAIL_RECEIPIENT', 'SERVER_ADMIN_FIRST_LEVEL_ESCALATION', '');
-- usp_win_server_usereMailID_to_receive_alert (Settings.aspx.cs:2983) saves it; Settings.aspx.cs:2906 and get_os_server_recipients_email (001 EmailAlertService.cs:273) read it.
INSERT INTO [dbo].[ApplicationConfiguration] ([ParameterDetails], [Keys], [Val]) VALUES ('OS_SERVERS_EMAIL_RECEIPIENT', 'SERVER_ADMIN_SECOND_LEVEL_ESCALATION', '');
-- EventLogServerSelection.aspx.cs:92 updates Keys ('1'/'0'); EventLogServerSelection.aspx.cs:38 and 001 (SqlServerDataAccess.LoadWarningConfig) read it.
INSERT INTO [dbo].[ApplicationConfiguration] ([ParameterDetails], [Keys], [Val]) VALUES ('OS_SERVER_EVENT_LOG_WARNING_INFO', '0', NULL);
-- Index_Shrink_DB.aspx.cs:362 updates it by Keys only; the purge script built at Index_Shrink_DB.aspx.cs:312 reads it (10 = that script's own fallback).
INSERT INTO [dbo].[ApplicationConfiguration] ([ParameterDetails], [Keys], [Val]) VALUES (NULL, 'PURGE_OLD_MONITORING_DATA', '10');

-- ExecuteNow.cs:1468 and LicenceValidation.cs:22 update it; DashBoard.aspx.cs:220 and DashBoard_Monitored_JobList.aspx.cs:130 read it (banner text, empty = no message).
INSERT INTO [dbo].[ApplicationConfiguration] ([ParameterDetails], [Keys], [Val]) VALUES ('LICENCE_INFO_TO_USER', NULL, '');
-- 003 Program.cs:2269 updates it; DashBoard.aspx.cs:220 and DashBoard_Monitored_JobList.aspx.cs:130 read it (banner text, empty = no message).
INSERT INTO [dbo].[ApplicationConfiguration] ([ParameterDetails], [Keys], [Val]) VALUES ('LICENCE_EXCEEDED_INFO', NULL, '');
-- RegistrationForm.cs:78 updates it to 'YES'; WaitAnalysis.aspx.cs:79 reads it (anything else opens the registration form).
INSERT INTO [dbo].[ApplicationConfiguration] ([ParameterDetails], [Keys], [Val]) VALUES ('IS_SQLPLANNER_REGISTERED', NULL, 'NO');
GO

-- The first user: no page stores one without a login. User name admin, password SqlPlanner-Admin1, encrypted as
-- Settings.aspx.cs (ButtonCreateUser_Click) stores one: CryptoEngine.Encrypt(password, SqlPlanner.CredentialKey) with
-- the shipped key "ChangeThisKey-24-chars!!". A deployment that changes the key sets this user's password again on Settings.
INSERT INTO [dbo].[Application_User] ([UserName], [Pwd], [FavouriteServer], [Email], [Is_AdminGroup]) VALUES ('admin', 'Tsg5fr/3C0ZhcipwsxOr7VjrK4qGKteG', '', '', 1);
