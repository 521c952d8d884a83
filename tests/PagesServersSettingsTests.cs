using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using DomainServerMonitoringSQLiteWinRM_W;
using MySQLBackupWebApp;
using Xunit;
using static Tests.WebAppFixture;

namespace Tests
{
    /// <summary>
    /// 002 pages, 4 of 4, through the web application: Windows servers, event logs, ITSM, PostgreSQL, Settings,
    /// users and licence. Rows are put in first; the tests assert what the pages store and show.
    /// </summary>
    [Collection("sql")]
    public class PagesServersSettingsTests : IClassFixture<WebAppFixture>
    {
        private readonly SqlServerFixture db;
        private readonly WebAppFixture web;

        public PagesServersSettingsTests(SqlServerFixture db, WebAppFixture web)
        {
            this.db = db;
            this.web = web;
        }


        private string Config(string parameter, string key) =>
            Convert.ToString(db.Exec("select Val from ApplicationConfiguration where ParameterDetails = @p and Keys = @k", "@p", parameter, "@k", key));

        [Fact]
        public void Settings_mail_configuration_and_AI_tabs_save_and_reload_their_values()
        {
            var b = new Browser(web.Port).LogInAsAdmin().Get("Settings.aspx");
            b.Post("__EVENTTARGET", "ctl00$MainContent$RadioButtonPublicEmailServer", "MailRoute", "RadioButtonPublicEmailServer");
            b.Post("TextBoxSMTP", "127.0.0.1", "TextBoxPort", "2525", "TextBoxUserName", "alerts@corp.example", "TextBoxPassword", "smtp-secret", "CheckBoxEnableSSL", "on", "Buttonsmtp_save", "Save");
            Assert.Contains("PUBLIC as preferred email setting has been configured to send email.", b.Html);
            Assert.Equal("smtp-secret", CryptoEngine.Decrypt(Config("EMAILSETTING", "PASS"), CryptoEngine.CredentialKey));
            Assert.Contains("value=\"2525\"", b.Get("Settings.aspx").Html);

            b.Post("DropDownListQryHigherthanSec", "15", "DropDownListNQryToDisplay", "25", "TextBoxScriptPath", "/srv/scripts", "TextBoxAlwayOnSecondaryLagSeconds", "45", "ButtonSaveAppConfig", "Save");
            Assert.Contains("Saved Successfully!", b.Html);
            b.Post("DropDownList_APIProvider", "Anthropic", "TextBox_ApiKey", "key-1", "TextBox_Model", "model-1", "TextBox_MaxTokens", "900", "CheckBox_AgreeTerms", "on",
                "__EVENTTARGET", b.Name("LinkButton_SaveAISettings"));
            Assert.Contains("AI Configuration saved successfully", b.Html);

            b.Get("Settings.aspx");
            Assert.Contains("<option selected=\"selected\" value=\"15\">", b.Html);
            Assert.Contains("<option selected=\"selected\" value=\"25\">", b.Html);
            Assert.Contains("value=\"/srv/scripts\\\"", b.Html); // the code ends the folder with a backslash
            Assert.Contains("<option selected=\"selected\" value=\"Anthropic\">", b.Html);
            Assert.Contains("value=\"model-1\"", b.Html);
            Assert.Equal("YES", Config("AI_Related_Settings", "Agree_with_RespectiveAPIProvider_Terms"));

            // back to the default route, which empties the SMTP values
            b.Post("__EVENTTARGET", "ctl00$MainContent$RadioButtonElasticEmail", "MailRoute", "RadioButtonElasticEmail").Post("Buttonsmtp_save", "Save");
            Assert.Equal("DEFAULT", Config("EMAILSETTING", "DEFAULT_OR_PUBLIC"));
            Assert.Equal("", Config("EMAILSETTING", "SMTP"));
            db.Exec("update ApplicationConfiguration set Val = 'none' where ParameterDetails = 'EMAILSETTING' and Keys = 'DEFAULT_OR_PUBLIC'"); // as seeded: no mail
        }

        [Fact]
        public void Settings_users_tab_gives_server_access_resets_and_deletes_a_user_who_changes_the_password()
        {
            string user = "u" + Guid.NewGuid().ToString("N").Substring(0, 8), job1 = Guid.NewGuid().ToString(), job2 = Guid.NewGuid().ToString();
            foreach (string job in new[] { job1, job2 })
            {
                db.Exec("insert into JobMaster (JobID, JobName, JobType, IsDeleted) values (@j, 'access', 8, 0); insert into AlertMe (JobID, ServerAddress, IsDeleted) values (@j, @s, 0)", "@j", job, "@s", "SRV-" + job.Substring(0, 8));
            }
            var admin = new Browser(web.Port).LogInAsAdmin().Get("Settings.aspx");
            admin.Post("TextBoxUserID", user, "TextBoxPwd", "first-pw", "TextBoxEmail", "", "ListBox_ServerAccess", job1, "ButtonCreateUser", "Create User");
            Assert.Contains(user + " User successfully created.", admin.Html);
            Func<string> access = () => Convert.ToString(db.Exec("select max(m.JobID) from Application_User_Server_Access_Map m join Application_User u on u.UserID = m.UserID where u.UserName = @u", "@u", user));
            Assert.Equal(job1, access());

            // Server Access opens the popup for this user, with the user's server selected
            admin.Get("Settings.aspx").Post("__EVENTTARGET", admin.Name("LinkButtonServerAccess", user));
            Assert.Contains("window.open('User_Access_to_Srvr_PopUp.aspx'", admin.Html);
            var popup = admin.Get("User_Access_to_Srvr_PopUp.aspx");
            Assert.Contains("Assign '" + user + "' user's Access to Servers", System.Net.WebUtility.HtmlDecode(popup.Html));
            Assert.Contains("<option selected=\"selected\" value=\"" + job1 + "\">", popup.Html);
            popup.Post("ListBox_ServerAccess", job2, "ButtonSubmit", "Submit");
            Assert.Contains("access to selected servers modified successfully.", popup.Html);
            Assert.Equal(job2, access());

            // Reset Password shows the new password; the user logs in with it and changes it on My Profile
            admin.Get("Settings.aspx").Post("__EVENTTARGET", admin.Name("LinkButtonResetPassword", user));
            string reset = Regex.Match(admin.Html, "reset to (\\w+) and").Groups[1].Value;
            var self = new Browser(web.Port).LogIn(user, reset).Get("Settings.aspx");
            self.Post("TextBoxEnterPassword", "new-pw-1", "TextBoxNewPassword", "new-pw-2", "ButtonChangePwd", "Change Password");
            Assert.Contains("Entered Password did not match", self.Html);
            self.Post("TextBoxEnterPassword", "new-pw-1", "TextBoxNewPassword", "new-pw-1", "ButtonChangePwd", "Change Password");
            Assert.Contains("Password reset done successfully.", self.Html);
            Assert.Equal("/Menu.aspx", new Browser(web.Port).Get("Menu.aspx").Post("TextBoxUserName", user, "TextBoxPassword", "new-pw-1", "ButtonLogin", "Login").Url.AbsolutePath);

            admin.Get("Settings.aspx").Post("__EVENTTARGET", admin.Name("LinkButtonDeleteUser", user));
            Assert.Contains(" user successfully deleted.", admin.Html);
            Assert.Equal(0, Convert.ToInt32(db.Exec("select count(*) from Application_User where UserName = @u", "@u", user)));
            Assert.Equal("", access());
        }

        [Fact]
        public void Settings_Windows_server_tab_creates_stops_and_resumes_the_monitoring_tasks_and_keeps_the_escalation_lists()
        {
            // schtasks /create keeps a task that exists: start without the four
            if (File.Exists(SchtasksStore)) File.WriteAllLines(SchtasksStore, File.ReadAllLines(SchtasksStore).Where(l => !l.StartsWith("SQLMaint_WinOS_")));
            var b = new Browser(web.Port).LogInAsAdmin().Get("Settings.aspx");
            b.Post("DropDownList_os_srvr_sch", "10", "__EVENTTARGET", b.Name("LinkButton_OS_srvr_monitor_create"));
            Assert.Contains("(SQLMaint_WinOS_Server_Mon_DataPull) Scheduled successfully created", b.Html);
            Func<string, string> task = name => File.ReadAllLines(SchtasksStore).FirstOrDefault(l => l.StartsWith(name + "\t")) ?? "";
            Until(() => task("SQLMaint_WinOS_Server_EventLog_Mon_scheduled") != "" && task("SQLMaint_WinOS_Server_Mon_orchestrate_server_alerting_checks") != ""
                && task("SQLMaint_WinOS_Server_alert_email_sender") != "" && task("SQLMaint_WinOS_Server_Mon_DataPull").Contains("\tEnabled\tMINUTE\t10\t"));
            Assert.Contains("DomainServerMonitoringSQLiteWinRM_W.exe\"scheduled", task("SQLMaint_WinOS_Server_Mon_DataPull"));
            Assert.Contains("SQLTaskRunConsoleApp.exe\"USP_ORCHESTRATE_SERVER_ALERTING_CHECKS", task("SQLMaint_WinOS_Server_Mon_orchestrate_server_alerting_checks"));
            Assert.Contains("\"alert_email_sender", task("SQLMaint_WinOS_Server_alert_email_sender"));
            Assert.Contains("\"event_log_mon_scheduled", task("SQLMaint_WinOS_Server_EventLog_Mon_scheduled"));

            b.Post("__EVENTTARGET", b.Name("LinkButton_stop_native"));
            Assert.Contains("Stopped and Disabled", b.Html);
            Until(() => task("SQLMaint_WinOS_Server_Mon_orchestrate_server_alerting_checks").Contains("\tDisabled\t"));
            b.Post("__EVENTTARGET", b.Name("LinkButton_Resume_ServerMon"));
            Until(() => task("SQLMaint_WinOS_Server_Mon_DataPull").Contains("\tEnabled\t"));

            b.Post("TextBox_FirstLevelEmail", "ops1@corp.example;ops2@corp.example", "TextBox_SecondLevelEmail", "lead@corp.example", "__EVENTTARGET", b.Name("LinkButton_SaveEmailEscalation"));
            Assert.Contains("Email escalation settings saved successfully!", b.Html);
            b.Get("Settings.aspx").Post("__EVENTTARGET", b.Name("LinkButton_LoadEmailEscalation"));
            Assert.Contains("value=\"ops1@corp.example;ops2@corp.example\"", b.Html);
            Assert.Equal("lead@corp.example", Config("OS_SERVERS_EMAIL_RECEIPIENT", "SERVER_ADMIN_SECOND_LEVEL_ESCALATION"));
        }

        [Fact]
        public void Settings_housekeeping_purges_old_rows_and_the_satellite_tab_stops_at_the_linked_server()
        {
            string job = Guid.NewGuid().ToString();
            db.Exec("insert into Alert_CPU_Usage (JobID, SQLCPU_Usage, CreateDateTime) values (@j, 50, @old), (@j, 60, getdate())", "@j", job, "@old", DateTime.Now.AddDays(-400));
            var b = new Browser(web.Port).LogInAsAdmin().Get("Settings.aspx");
            b.Post("DropDownListNDays", "365", "__EVENTTARGET", b.Name("LinkButton_DeleteAppOldData"));
            Assert.Contains("Purge process initiated Successfully and running in background.", b.Html);
            Until(() => Convert.ToInt32(db.Exec("select count(*) from Alert_CPU_Usage where JobID = @j", "@j", job)) == 1);
            b.Post("__EVENTTARGET", b.Name("LinkButton_RefreshParamCache"));
            Assert.Contains("Filter criteria cache updated.", b.Html);
            Assert.Equal("/Index_Shrink_DB.aspx", b.Post("__EVENTTARGET", b.Name("LinkButton_CreateIndexDefragJob")).Url.AbsolutePath);

            // the satellite's linked server is a host the stand-in lacks (sys.servers)
            b.Get("Settings.aspx").Post("TextBoxSatelliteServer", "127.0.0.1,1433", "TextBoxSatelliteUser", "sa", "TextBoxSatellitePassword", "x", "TextBoxLocalClientSiteName", "site1", "Button_Add_Sat_Server", "Add Satellite Server");
            Assert.Contains("Linked Server could not be created , Error - Invalid object name 'sys_servers'.", b.Html);
        }

        [Fact]
        public void Settings_monitoring_status_tab_stops_and_resumes_a_servers_task_and_monitoring()
        {
            string job = Guid.NewGuid().ToString(), task = "SQLMaint_Alert_" + job.Substring(0, 8), sql = new SqlConnectionStringBuilder(db.ConnectionString).DataSource;
            db.Exec("insert into JobMaster (JobID, JobName, JobType, IsDeleted) values (@j, 'status', 8, 0); insert into ScheduleDetailMaster (JobID, ScheduleName) values (@j, @t);" +
                "insert into AlertMe (JobID, ServerAddress, UserID, Pwd, Is_Monitoring, IsDeleted, Login_Authentication_Type) values (@j, @s, 'sa', @p, 1, 0, 'SQL Server Authentication')",
                "@j", job, "@t", task, "@s", sql, "@p", CryptoEngine.Encrypt("standin", CryptoEngine.CredentialKey));
            WebAppFixture.Run(Path.Combine(SqlServerFixture.RepoRoot, "stubs", "TaskScheduler", "schtasks"), "/create /sc minute /mo 5 /tn " + task + " /tr \"SQLTaskRunConsoleApp.exe " + job + "\"");
            var b = new Browser(web.Port).LogInAsAdmin().Get("Settings.aspx");
            b.Post("ButtonMonitoringStatus", "Save");
            Assert.Contains("Choose one or more Server to update !", b.Html);
            string check = b.Name("chkRow", ">" + job + "<");
            b.Post(check, "on", "MonitoringAction", "RadioButtonMonitoringStop", "ButtonMonitoringStatus", "Save");
            // the extended events of the monitored server are a host the stand-in lacks
            Assert.Contains(sql + " - Data pulling frequency disabled , Invalid object name \\u0027sys_server_event_sessions\\u0027.", b.Html);
            Assert.False(Convert.ToBoolean(db.Exec("select Is_Monitoring from AlertMe where JobID = @j", "@j", job)));
            Until(() => File.ReadAllText(SchtasksStore).Contains(task + "\tDisabled\t"));
            b.Post(b.Name("chkRow", ">" + job + "<"), "on", "MonitoringAction", "RadioButtonMonitoringResume", "ButtonMonitoringStatus", "Save");
            Assert.Contains(sql + " - Data pulling frequency enabled , ", b.Html);
            Assert.True(Convert.ToBoolean(db.Exec("select Is_Monitoring from AlertMe where JobID = @j", "@j", job)));
            Until(() => File.ReadAllText(SchtasksStore).Contains(task + "\tEnabled\t"));

            b.Post("DropDownList_SelectServer_ExEv_Modify", job, "__EVENTTARGET", b.Name("DropDownList_SelectServer_ExEv_Modify"));
            b.Post("DropDownList_SelectServer_ExEv_Modify", job, "ButtonGetExEvStatus", "Get Status");
            Assert.Contains("alert(\"Invalid object name \\u0027sys_server_event_sessions\\u0027.", b.Html);
        }

        [Fact]
        public void Windows_server_thresholds_exclusions_and_event_log_selection_are_read_back_by_001()
        {
            string g1 = Guid.NewGuid().ToString(), g2 = Guid.NewGuid().ToString(), n1 = "W1-" + g1.Substring(0, 8), n2 = "W2-" + g2.Substring(0, 8);
            db.Exec("insert into MonitoredServers (ServerGuid, Name, DNSHostName, IPAddress) values (@g1, @n1, @h1, '10.0.0.31'), (@g2, @n2, @h2, '10.0.0.32')",
                "@g1", g1, "@n1", n1, "@h1", n1 + ".corp.example", "@g2", g2, "@n2", n2, "@h2", n2 + ".corp.example");
            var b = new Browser(web.Port).LogInAsAdmin().Get("Servers_Create_Alert.aspx");
            b.Post("ListBox_Individual_Server_Alerts", g1, "__EVENTTARGET", b.Name("ListBox_Individual_Server_Alerts"));
            b.Post("ListBox_Individual_Server_Alerts", g1, "CheckBoxCPUCheck", "on", "ListBox_CPUUsagePercent", "80", "ListBox_CPUUsageMinute", "5", "ButtonSaveAlerts", "Save");
            Assert.Contains("SUCCESS: All settings saved!", b.Html);
            b.Get("Servers_Create_Alert.aspx").Post("ListBox_Individual_Server_Alerts", g1, "__EVENTTARGET", b.Name("ListBox_Individual_Server_Alerts"));
            Assert.Matches("name=\"[^\"]*CheckBoxCPUCheck\" checked=\"checked\"", b.Html);
            Assert.Matches("ListBox_CPUUsagePercent\".*?<option selected=\"selected\" value=\"80\">", Regex.Replace(b.Html, "\\s+", " "));
            MethodInfo required = typeof(EmailAlertService).GetMethod("CheckIfThresholdRequired", BindingFlags.NonPublic | BindingFlags.Static);
            using (var conn = new SqlConnection(db.ConnectionString))
            {
                conn.Open();
                Assert.True((bool)required.Invoke(null, new object[] { conn, g1, "CPU" }));
                Assert.False((bool)required.Invoke(null, new object[] { conn, g1, "MEMORY" }));
            }

            b.Get("ExcludedServersSelection.aspx").Post("txtSearchServer", n1, "btnSearch", "Search");
            b.Post("__EVENTTARGET", b.Name("lnkExclude"));
            Assert.Contains("Excluded from monitoring", b.Html);
            b.Get("EventLogServerSelection.aspx").Post("txtSearchServer", n2, "btnSearch", "Search");
            b.Post("__EVENTTARGET", b.Name("lnkAdd"));
            Assert.Contains("Monitoring enabled", b.Html);
            b.Post("chkWarning", "on", "__EVENTTARGET", b.Name("chkWarning"));

            var sql = new SqlConnectionStringBuilder(db.ConnectionString);
            var data = new SqlServerDataAccess(sql.DataSource, sql.InitialCatalog, sql.UserID, sql.Password, true);
            Assert.Contains(n1 + ".corp.example", data.GetExcludedServersAsync().Result);
            Assert.Contains(data.GetFilteredServersForEventLogMonitoringAsync().Result, s => s.ServerGuid == g2 && s.IPAddress == "10.0.0.32");
            data.LoadWarningConfig();
            Assert.Equal("1", data.WarningLogNeeded);

            b.Get("ExcludedServersSelection.aspx").Post("txtSearchServer", n1, "btnSearch", "Search").Post("__EVENTTARGET", b.Name("lnkInclude"));
            Assert.DoesNotContain(n1 + ".corp.example", data.GetExcludedServersAsync().Result);
            b.Get("EventLogServerSelection.aspx").Post("txtSearchServer", n2, "btnSearch", "Search").Post("__EVENTTARGET", b.Name("lnkRemove"));
            Assert.DoesNotContain(data.GetFilteredServersForEventLogMonitoringAsync().Result, s => s.ServerGuid == g2);
        }

        [Fact]
        public void ServiceNow_settings_schedule_the_ticket_task_and_tickets_are_created_and_refreshed_against_the_stand_in()
        {
            string exe = Path.Combine(SqlServerFixture.RepoRoot, "stubs", "ServiceNowStandIn", "bin", "Debug", "ServiceNowStandIn.exe");
            var serviceNow = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", "\"" + exe + "\" 0 --user planner --password secret") { UseShellExecute = false, RedirectStandardOutput = true });
            try
            {
                string line = serviceNow.StandardOutput.ReadLine(), url = line.Substring(line.IndexOf("http://", StringComparison.Ordinal));
                var b = new Browser(web.Port).LogInAsAdmin().Get("Service_Now_Settings.aspx");
                b.Post("txtServiceNowUser", "planner", "txtServiceNowPwd", "secret", "txtServiceNowUrl", url, "rblTicketCreationMode", "MANUAL", "btnSave", "Save");
                Assert.Contains("ServiceNow configuration saved successfully and Scheduled service_now_auto_tkt job.", b.Html);
                Until(() => File.ReadAllText(SchtasksStore).Contains("DomainServerMonitoringSQLiteWinRM_W.exe\"service_now_auto_tkt"));
                Assert.Contains("value=\"" + url + "\"", b.Get("Service_Now_Settings.aspx").Html);

                string server = "SN-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                db.Exec("insert into ITSM_Ticket_Created_History (ServerName, Alert_Category_Name, Email_Msg, Ticket_Status) values (@s, 'MEMORY', 'memory alert text', @st)",
                    "@s", server, "@st", ServiceNowClient.YetToSubmitStatus);
                b.Get("ITSMTicketHistory.aspx");
                b.Post(Regex.Match(b.Html, "<tr>(?:(?!</tr>).)*?" + server + "(?:(?!</tr>).)*?name=\"([^\"]*btnCreate)\"", RegexOptions.Singleline).Groups[1].Value, "Create ticket");
                Match created = Regex.Match(b.Html, "ServiceNow ticket created. Number: (INC\\d+), State: New");
                Assert.True(created.Success, b.Html);
                string sysId = Convert.ToString(db.Exec("select Ticket_ITSM_SysID from ITSM_Ticket_Created_History where ServerName = @s", "@s", server));

                // a service-desk agent resolves the incident; the bulk refresh brings the state back
                var patch = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url.TrimEnd('/') + "/api/now/table/incident/" + sysId);
                patch.Method = "PATCH";
                patch.Credentials = new System.Net.NetworkCredential("planner", "secret");
                patch.PreAuthenticate = true;
                patch.Headers["Authorization"] = "Basic " + Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("planner:secret"));
                patch.ContentType = "application/json";
                using (var w = new StreamWriter(patch.GetRequestStream())) w.Write("{\"state\": \"6\"}");
                patch.GetResponse().Dispose();
                b.Post("btnBulkRefresh", "Refresh status from ServiceNow");
                Assert.Contains("ITSM Ticket status refresh completed.", b.Html);
                b.Post("ddlTicketStatusFilter", "Resolved", "btnApplyFilter", "Apply");
                Assert.Matches("<td>" + server + "</td>.*?Resolved</span></td><td>" + created.Groups[1].Value + "</td>", Regex.Replace(b.Html, "\\s+", ""));
            }
            finally
            {
                serviceNow.Kill();
            }
        }

        [Fact]
        public void ITSM_ticket_frequency_and_conditions_are_stored_per_alert_category()
        {
            var b = new Browser(web.Port).LogInAsAdmin().Get("ITSM_Ticket_Create_Freq.aspx");
            b.Post("ButtonSaveStatus", "Save");
            Assert.Contains("Choose one or more Alert Category to update !", b.Html);
            string row = b.Name("chkRow", ">CPU<").Replace("chkRow", "");
            b.Post(row + "chkRow", "on", row + "TextBox_Duration", "45", row + "DropDownList_Freq", "Minute", "ButtonSaveStatus", "Save");
            Assert.Contains("CPU, Duration : 45, Frequecy : Minute Saved.", b.Html);
            Assert.Equal("45 Minute", db.Exec("select cast(Interval_Amount as varchar(10)) + ' ' + Interval_Type_Minute_Hour_Day from ITSM_New_Ticket_Creation_Time_Frequency where Alert_Category_Name = 'CPU'"));

            b.Get("ITSM_Tkt_Create_Condition_List_Setting.aspx");
            b.Post(b.Name("chkIsRequired", ">DISK_STORAGE<"), "on", "btnSave", "Save");
            Assert.True(Convert.ToBoolean(db.Exec("select Is_Required from ITSM_AlertList_Tkt_Creation_Required where Alert_Category_Name = 'DISK_STORAGE'")));
            Assert.Matches("name=\"[^\"]*chkIsRequired\" checked=\"checked\"", b.Get("ITSM_Tkt_Create_Condition_List_Setting.aspx").Html);
        }

        [Fact]
        public void A_PostgreSQL_server_is_registered_with_its_task_and_its_dashboard_shows_its_collected_rows()
        {
            string name = "pg-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var b = new Browser(web.Port).LogInAsAdmin().Get("Create_PgAlert.aspx");
            b.Post("txtDisplayName", name, "txtHostName", "127.0.0.1", "txtUserName", "postgres", "txtPassword", "wrong", "btnTestConnection", "Test connection");
            Assert.Contains("Connection failed: ", b.Html);
            b.Post("txtDisplayName", name, "txtHostName", "127.0.0.1", "txtUserName", "postgres", "txtPassword", "postgres", "btnTestConnection", "Test connection");
            Assert.Contains("Connection to PostgreSQL succeeded.", b.Html);
            b.Post("ddlFrequency", "15", "txtCpuPercent", "70", "btnSave", "Save");
            int id = int.Parse(Regex.Match(b.Html, "PostgreSQL monitoring plan saved. PgServerId = (\\d+)").Groups[1].Value);
            Assert.Equal("postgres", CryptoEngine.Decrypt(Convert.ToString(db.Exec("select PasswordEncrypted from PgServerMaster where PgServerId = @i", "@i", id)), CryptoEngine.CredentialKey));
            Assert.Equal(70, Convert.ToInt32(db.Exec("select CpuPercentThreshold from PgAlertThreshold where PgServerId = @i", "@i", id)));
            Until(() => File.ReadAllText(SchtasksStore).Contains("SQLMaint_Schedule_PostgreSQL_Monitor\tEnabled\tMINUTE\t15\t"));
            Assert.Contains("SQLTaskRunConsoleApp.exe\"monitor_postgresql", File.ReadAllText(SchtasksStore));

            // rows as the collector stores them, two samples a minute apart
            DateTime t = new DateTime(2025, 7, 1, 10, 0, new Random().Next(60));
            foreach (var s in new[] { Tuple.Create(0, 20, 5, 3, 1000), Tuple.Create(1, 30, 10, 7, 1600) })
            {
                DateTime at = t.AddMinutes(s.Item1);
                db.Exec("insert into PgCpuUsageHistory (PgServerId, SampleTimeUtc, UserNormalPct, KernelPct) values (@i, @t, @u, @k); insert into PgMemoryUsageHistory (PgServerId, SampleTimeUtc, UsedGB) values (@i, @t, 4);" +
                    "insert into PgConnectionsHistory (PgServerId, SampleTimeUtc, ActiveConnections) values (@i, @t, @c); insert into PgDbStatsHistory (PgServerId, SampleTimeUtc, DatabaseName) values (@i, @t, 'shop');" +
                    "insert into PgTopQueriesHistory (PgServerId, SampleTimeUtc, DatabaseName, QueryText, TotalExecTimeMs) values (@i, @t, 'shop', 'select 1', @ms)",
                    "@i", id, "@t", at, "@u", s.Item2, "@k", s.Item3, "@c", s.Item4, "@ms", s.Item5);
            }
            b.Get("PgHealthDashboard.aspx").Post("ddlServer", id.ToString(), "__EVENTTARGET", b.Name("ddlServer"));
            Assert.Contains("<option value=\"shop\">shop</option>", b.Html);
            b.Post("ddlServer", id.ToString(), "txtFrom", t.AddMinutes(-1).ToString("yyyy-MM-dd HH:mm:ss"), "txtTo", t.AddMinutes(2).ToString("yyyy-MM-dd HH:mm:ss"), "btnApply", "Apply");
            Assert.Matches("lblCpu\">32.5<", b.Html);
            Assert.Matches("lblConns\">7<", b.Html);
            Assert.Matches("<td>shop</td><td>600(\\.0+)?</td>", b.Html);
            db.Exec("update PgServerMaster set IsActive = 0 where PgServerId = @i", "@i", id);
        }

        [Fact]
        public void The_PostgreSQL_dashboard_works_out_each_database_s_query_time_apart_and_lists_only_the_selected_database()
        {
            int id = Convert.ToInt32(db.Exec("insert into PgServerMaster (DisplayName, IsActive) values (@n, 1); select scope_identity()", "@n", "pg-" + Guid.NewGuid().ToString("N").Substring(0, 8)));
            // the same statement in two databases, two samples a minute apart
            DateTime t = new DateTime(2025, 7, 2, 10, 0, 0);
            foreach (var s in new[] { Tuple.Create(0, "shop", 1000), Tuple.Create(0, "crm", 50), Tuple.Create(1, "shop", 1600), Tuple.Create(1, "crm", 80) })
                db.Exec("insert into PgDbStatsHistory (PgServerId, SampleTimeUtc, DatabaseName) values (@i, @t, @d);" +
                    "insert into PgTopQueriesHistory (PgServerId, SampleTimeUtc, DatabaseName, QueryText, TotalExecTimeMs) values (@i, @t, @d, 'select 1', @ms)",
                    "@i", id, "@t", t.AddMinutes(s.Item1), "@d", s.Item2, "@ms", s.Item3);
            var b = new Browser(web.Port).LogInAsAdmin().Get("PgHealthDashboard.aspx");
            b.Post("ddlServer", id.ToString(), "__EVENTTARGET", b.Name("ddlServer"));
            string from = t.AddMinutes(-1).ToString("yyyy-MM-dd HH:mm:ss"), to = t.AddMinutes(2).ToString("yyyy-MM-dd HH:mm:ss");
            b.Post("ddlServer", id.ToString(), "txtFrom", from, "txtTo", to, "btnApply", "Apply");
            Assert.Matches("<td>shop</td><td>600(\\.0+)?</td>", b.Html);
            Assert.Matches("<td>crm</td><td>30(\\.0+)?</td>", b.Html);
            b.Post("ddlServer", id.ToString(), "ddlDatabase", "crm", "txtFrom", from, "txtTo", to, "btnApply", "Apply");
            Assert.Matches("<td>crm</td><td>30(\\.0+)?</td>", b.Html);
            Assert.DoesNotContain("<td>shop</td>", b.Html);
            db.Exec("update PgServerMaster set IsActive = 0 where PgServerId = @i", "@i", id);
        }

        [Fact]
        public void The_PostgreSQL_dashboard_with_no_active_server_answers_Apply_with_its_own_page()
        {
            db.Exec("update PgServerMaster set IsActive = 0");
            var b = new Browser(web.Port).LogInAsAdmin().Get("PgHealthDashboard.aspx").Post("btnApply", "Apply");
            Assert.Equal("/PgHealthDashboard.aspx", b.Url.AbsolutePath);
        }

        [Fact]
        public void Licence_activation_and_registration_reach_the_licence_server_stand_in_and_show_its_refusal()
        {
            var b = new Browser(web.Port).LogInAsAdmin().Get("Settings.aspx");
            b.Post("TextBox_Lic_ID", "12", "TextBoxLicenceKey", "short", "TextBox_LicEmail", "me@corp.example", "Button_UpdateLicence", "Activate");
            Assert.Contains("Please enter Valid Registration number , Licence key and email id(on which licence information was sent).", b.Html);
            // the licence server refuses the login; the code reads the empty answer as a number and shows that error
            b.Post("TextBox_Lic_ID", "600001", "TextBoxLicenceKey", "ABCDEFGHIJKLMN", "TextBox_LicEmail", "me@corp.example", "Button_UpdateLicence", "Activate");
            Assert.Equal("/Settings.aspx", b.Url.AbsolutePath);
            Assert.Contains("Input string was not in a correct format. , There was error while activating SQL Planner professional edition", b.Html);
            b.Get("New_Lic_Validate.aspx").Post("TextBox_OTP", "123456", "Button_Submit_Licence_Validate", "Validate");
            Assert.Contains("You Entered incorrect OTP", b.Html);

            b.Get("RegistrationForm.aspx").Post("txtName", "Ann", "txtEmail", "ann@corp.example", "btnRegister", "Register");
            Assert.Contains("You must accept the EULA.", b.Html);
            b.Get("RegistrationForm.aspx").Post("txtName", "Ann", "txtEmail", "ann@corp.example", "chkEula", "on", "btnRegister", "Register");
            Assert.Contains("alert('Registration failed: Login failed", b.Html);
            Assert.NotEqual("YES", Convert.ToString(db.Exec("select val from ApplicationConfiguration where ParameterDetails = 'IS_SQLPLANNER_REGISTERED'")));
        }

        private string NewWindowsServer(string prefix)
        {
            string guid = Guid.NewGuid().ToString();
            db.Exec("insert into MonitoredServers (ServerGuid, Name, DNSHostName, IPAddress) values (@g, @n, @h, '10.0.0.61')", "@g", guid, "@n", prefix + guid.Substring(0, 8), "@h", prefix + guid.Substring(0, 8) + ".corp.example");
            return guid;
        }

        /// <summary>The page's text with its tags as one '|' each run (cells read |a|b|c|).</summary>
        private static string Cells(string html) => Regex.Replace(Regex.Replace(Regex.Replace(html, "<[^>]+>", "|"), "\\s+", ""), "\\|+", "|");

        [Fact]
        public void Alert_list_counts_a_servers_alerts_by_severity_and_its_detail_lists_the_occurrences()
        {
            string g = NewWindowsServer("AL-"), name = "AL-" + g.Substring(0, 8);
            foreach (var a in new[] { Tuple.Create("Warning", 30, 85), Tuple.Create("Warning", 20, 88), Tuple.Create("Critical", 10, 97) })
            {
                db.Exec("insert into Alert_Session_Data_Found_Warning_Critical (ServerGuid, ThresholdCategoryName, Warning_Or_Critical, EventDateServer_FromTime, EventDateServer_EndTime, Max_Value, Dismiss) values (@g, 'CPU', @s, @f, @e, @v, 0)",
                    "@g", g, "@s", a.Item1, "@f", DateTime.Now.AddMinutes(-a.Item2), "@e", DateTime.Now.AddMinutes(1 - a.Item2), "@v", a.Item3);
            }
            var b = new Browser(web.Port).LogInAsAdmin().Get("AlertList.aspx").Post("ddlDays", "7", "txtServer", name, "btnSearch", "Search");
            Assert.Contains("|" + name + "|CPU|Critical|1|", Cells(b.Html));
            Assert.Contains("|" + name + "|CPU|Warning|2|", Cells(b.Html));
            Assert.Contains("| Total: 2", Regex.Replace(b.Html, "<[^>]+>", "|"));

            string detail = System.Net.WebUtility.HtmlDecode(Regex.Match(b.Html, "href=\"(AlertDetail.aspx\\?server=[^\"]*severity=Warning[^\"]*)\"").Groups[1].Value);
            b.Get(detail);
            Assert.Contains("2 occurances", b.Html);
            Assert.Matches("\\|CPU\\|[^|]+\\|Warning\\|88\\|.*\\|CPU\\|[^|]+\\|Warning\\|85\\|", Cells(b.Html));
        }

        [Fact]
        public void Server_disk_storage_shows_each_drives_latest_sample_and_sorts_by_free_space()
        {
            string g = NewWindowsServer("DS-"), name = "DS-" + g.Substring(0, 8);
            foreach (var d in new[] { Tuple.Create("C:", 60.0, -30), Tuple.Create("C:", 14.0, -5), Tuple.Create("D:", 150.0, -5) })
            {
                db.Exec("insert into Srvr_DiskSpace_Usage (ServerGuid, DiskDriveName, FullSizeGB, FreeSpaceGB, UsedSpaceGB, UsedPercent, Timestamp) values (@g, @d, 200, @f, 200 - @f, 100 - @f / 2, @t)",
                    "@g", g, "@d", d.Item1, "@f", d.Item2, "@t", DateTime.Now.AddMinutes(d.Item3));
            }
            var b = new Browser(web.Port).LogInAsAdmin().Get("ServerDiskStorage.aspx");
            string cells = Cells(b.Html);
            Assert.Contains("|" + name + "|C:|200.00|186.00|14.00|7%|", cells);   // the latest sample only, 93 % used
            Assert.Contains("<span class='red'>7%</span>", b.Html);
            Assert.Contains("|" + name + "|D:|200.00|50.00|150.00|75%|", cells);
            Assert.DoesNotContain(name + "|C:|200.00|140.00|60.00|", cells);

            b.Post("__EVENTTARGET", b.Name("lbtnSortByFreeSpace"));   // most free first
            Assert.True(Cells(b.Html).IndexOf(name + "|D:", StringComparison.Ordinal) < Cells(b.Html).IndexOf(name + "|C:", StringComparison.Ordinal));
            b.Post("__EVENTTARGET", b.Name("lbtnSortByFreeSpace"));   // least free first
            Assert.True(Cells(b.Html).IndexOf(name + "|C:", StringComparison.Ordinal) < Cells(b.Html).IndexOf(name + "|D:", StringComparison.Ordinal));
        }

        [Fact]
        public void Event_log_analytics_filters_a_selected_servers_entries_and_counts_them_per_hour_and_server()
        {
            string g = Guid.NewGuid().ToString(), name = "EV-" + g.Substring(0, 8);
            db.Exec("insert into SelectedServers_ToMonitor_EventLog (ServerGuid, ServerName, DNSHostName, IPAddress, IsActive) values (@g, @n, 'ev.corp.example', '10.0.0.71', 1)", "@g", g, "@n", name);
            foreach (var e in new[] { Tuple.Create("Error", "disk-bad", 5), Tuple.Create("Error", "disk-worse", 40), Tuple.Create("Warning", "slow", 70) })
            {
                db.Exec("insert into EventLogMonitoring (ServerGuid, ComputerName, EventLogSource, EventType, EventSource, Message, TimeGenerated) values (@g, @n, 'System', @t, 'Disk', @m, @at)",
                    "@g", g, "@n", name, "@t", e.Item1, "@m", e.Item2, "@at", new DateTime(2026, 3, 2, 10, 0, 0).AddMinutes(e.Item3));
            }
            var b = new Browser(web.Port).LogInAsAdmin().Get("EventLogAnalytics.aspx");
            b.Post("ListBox_Individual_Server_Select", g, "txtFromDate", "2026-03-02", "txtToDate", "2026-03-02", "ddlEventType", "Error", "btnSearch", "Search");
            string cells = Cells(b.Html);
            Assert.Contains("|" + name + "|System|Error|Disk|disk-worse|", cells);
            Assert.Contains("|" + name + "|System|Error|Disk|disk-bad|", cells);
            Assert.DoesNotContain("slow", cells);
            string hourly = System.Net.WebUtility.HtmlDecode(Regex.Match(b.Html, "id=\"[^\"]*hdnChartJson\" [^>]*value=\"([^\"]*)\"").Groups[1].Value);
            Assert.Contains("\"labels\":[\"2026-03-02 10:00\"],\"datasets\":[{\"label\":\"Error\",\"data\":[2]", hourly);
            string perServer = System.Net.WebUtility.HtmlDecode(Regex.Match(b.Html, "id=\"[^\"]*hdnServerChartJson\" [^>]*value=\"([^\"]*)\"").Groups[1].Value);
            Assert.Contains("\"labels\":[\"" + name + "\"],\"datasets\":[{\"label\":\"Error\",\"data\":[2]", perServer);
        }

        [Fact]
        public void Process_analysis_ranks_a_servers_processes_and_opens_the_detail_chart_and_the_trend_popup()
        {
            string g = NewWindowsServer("PR-"), name = "PR-" + g.Substring(0, 8);
            foreach (var p in new[] { Tuple.Create("sqlservr", 40, 30, 2, 0), Tuple.Create("sqlservr", 60, 50, 3, 1), Tuple.Create("w3wp", 10, 20, 7, 0) })
            {
                db.Exec("insert into Srvr_Process_by_Memory_Performance (ServerGuid, ProcessName, CPU_Percent, Memory_Percent, Network_MB, Timestamp) values (@g, @p, @c, @m, @n, @t)",
                    "@g", g, "@p", p.Item1, "@c", p.Item2, "@m", p.Item3, "@n", p.Item4, "@t", new DateTime(2026, 3, 5, 10, p.Item5, 0));
            }
            var b = new Browser(web.Port).LogInAsAdmin().Get("ProcessAnalysisReport.aspx");
            b.Post("ddlDateRange", "0", "txtStartDate", "2026-03-05", "txtEndDate", "2026-03-05", "ddlServer", g, "btnApplyFilter", "Apply");
            string cpu = Cells(Regex.Match(b.Html, "id=\"[^\"]*gvCPUAnalysis\".*?</table>", RegexOptions.Singleline).Value);
            Assert.Matches("\\|sqlservr\\|50.00\\|60.00\\|40.00\\|50.00\\|5.00\\|2\\|.*\\|w3wp\\|10.00\\|", cpu);
            Assert.Contains("openProcessTrend(&#39;w3wp&#39;, &#39;" + g + "&#39;", b.Html);   // the network grid's rows open the trend popup

            b.Post("ddlDateRange", "0", "txtStartDate", "2026-03-05", "txtEndDate", "2026-03-05", "ddlServer", g, Regex.Match(b.Html, "name=\"([^\"]*gvCPUAnalysis\\$ctl02\\$btnDetail)\"").Groups[1].Value, "Details");
            Assert.Contains("window.open('Process_Individual_DetailedChart.aspx'", b.Html);
            Assert.Matches("\\|sqlservr\\|[^|]+\\|40\\|40\\|30\\|2\\|.*\\|sqlservr\\|[^|]+\\|60\\|60\\|50\\|3\\|", Cells(b.Get("Process_Individual_DetailedChart.aspx").Html));

            b.Get("ProcessTrendModal.aspx?process=w3wp&server=" + g + "&name=" + name + "&start=2026-03-05&end=2026-03-06");
            Assert.Contains("GetTrendData", b.Html);
        }

        [Fact]
        public void Service_and_IIS_detail_popups_opened_from_the_alert_details_report_list_the_down_samples()
        {
            string g = NewWindowsServer("SV-"), name = "SV-" + g.Substring(0, 8);
            db.Exec("insert into Srvr_Windows_Services (ServerGuid, ServiceName, DisplayName, Status, StartupType, ErrorInfo, Timestamp) values (@g, 'MSSQLSERVER', 'SQL Server', 'Stopped', 'Automatic', 'service stopped', @t1), (@g, 'MSSQLSERVER', 'SQL Server', 'Stopped', 'Automatic', 'still stopped', @t2);" +
                "insert into Srvr_IIS_Instances (ServerGuid, Name, Status, Category, State, ErrorInfo, Timestamp) values (@g, 'AppPool1', 'Stopped', 'AppPool', 'Stopped', 'pool down', @t2);" +
                // the server's alert, which brings the user to its alert details report
                "insert into Alert_Session_Data_Found_Warning_Critical (ServerGuid, ThresholdCategoryName, Warning_Or_Critical, EventDateServer_FromTime, EventDateServer_EndTime, Max_Value, Dismiss) values (@g, 'ServiceName', 'Warning', @t1, @t2, 1, 0)",
                "@g", g, "@t1", DateTime.Now.AddMinutes(-30), "@t2", DateTime.Now.AddMinutes(-15));
            var b = new Browser(web.Port).LogInAsAdmin().Get("AlertDetailsReport.aspx?server=" + g);
            b.Post("__EVENTTARGET", b.Name("lnkServiceDetails"));
            Assert.Contains("window.open('ServiceDetailsModal.aspx'", b.Html);
            b.Get("ServiceDetailsModal.aspx");
            Assert.Contains("lblServerName\">" + name + "<", b.Html);
            Assert.Contains("lblTotalServices\">2<", b.Html);
            Assert.Contains("still stopped", b.Html);

            b.Get("AlertDetailsReport.aspx?server=" + g).Post("__EVENTTARGET", b.Name("lnkIISDetails"));
            Assert.Contains("window.open('IIS_ServiceDetailModal.aspx'", b.Html);
            b.Get("IIS_ServiceDetailModal.aspx");
            Assert.Contains("lblRecordCount\">1<", b.Html);
            Assert.Contains("pool down", b.Html);
        }

        [Fact]
        public void Handover_notes_are_created_listed_and_edited()
        {
            string note = "Disk on SQL01 nearly full " + Guid.NewGuid().ToString("N").Substring(0, 8);
            var b = new Browser(web.Port).LogInAsAdmin().Get("Handover_Notes_Listing.aspx").Post("Button_CreateNewHandover", "Create New Handover Note");
            b.Post("FreeTextBox1", "ab", "btnSubmit", "Save");
            Assert.Contains("Please enter Handover information.", b.Html);
            b.Post("FreeTextBox1", "<p>" + note + "</p>", "btnSubmit", "Save");
            Assert.Contains("Information Saved Successfully.", b.Html);

            b.Get("Handover_Notes_Listing.aspx");
            Assert.Contains("<p>" + note + "</p>", b.Html);
            b.Post(Regex.Match(b.Html, Regex.Escape(note) + "(?:(?!</tr>).)*?name=\"([^\"]*btnEdit)\"", RegexOptions.Singleline).Groups[1].Value, "Edit");
            Assert.Contains("&lt;p&gt;" + note, b.Html);
            b.Post("FreeTextBox1", "<p>" + note + " extended</p>", "btnSubmit", "Save");
            Assert.Equal("admin", db.Exec("select ModifyBy from HandoverNotes where Msg = @m", "@m", "<p>" + note + " extended</p>"));
        }

        [Fact]
        public void Customers_holding_servers_are_added_edited_and_deleted()
        {
            string name = "Acme-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var b = new Browser(web.Port).LogInAsAdmin().Get("ServersOfCustomer.aspx").Post("txtName", name, "TextCity", "Pune", "txtCountry", "India", "btnAdd", "Add");
            Func<string, string> command = c => Regex.Match(b.Html, Regex.Escape(name) + "(?:(?!</tr>).)*?&#39;(" + c + "\\$\\d+)&#39;", RegexOptions.Singleline).Groups[1].Value;
            b.Post("__EVENTTARGET", "ctl00$MainContent$GridView1", "__EVENTARGUMENT", command("Edit"));
            string row = Regex.Match(b.Html, "name=\"([^\"]*GridView1\\$ctl\\d+\\$)txtCity\" ").Groups[1].Value;
            b.Post(row + "txtCity", "Mumbai", "__EVENTTARGET", row + "ctl00");
            Assert.Equal("Mumbai", db.Exec("select City from Customer_Info_Holding_Server where Cust_Name = @n", "@n", name));
            b.Post("__EVENTTARGET", "ctl00$MainContent$GridView1", "__EVENTARGUMENT", command("Delete"));
            Assert.Equal(0, Convert.ToInt32(db.Exec("select count(*) from Customer_Info_Holding_Server where Cust_Name = @n", "@n", name)));
        }

        [Fact]
        public void A_handover_note_page_opened_directly_saves_a_new_note_and_a_note_with_an_id_above_32767_opens_for_editing()
        {
            string note = "Tape library offline " + Guid.NewGuid().ToString("N").Substring(0, 8);
            var b = new Browser(web.Port).LogInAsAdmin().Get("Handover_Notes_Create_Update.aspx");   // no edit flag in the session
            b.Post("FreeTextBox1", "<p>" + note + "</p>", "btnSubmit", "Save");
            Assert.Contains("Information Saved Successfully.", b.Html);
            db.Exec("SET IDENTITY_INSERT HandoverNotes ON; insert into HandoverNotes (id, Msg, CreatedBy, CreateDate) select max(id) + 32768, @m, 'admin', getdate() from HandoverNotes; SET IDENTITY_INSERT HandoverNotes OFF", "@m", "<p>" + note + " again</p>");
            b.Get("Handover_Notes_Listing.aspx");
            b.Post(Regex.Match(b.Html, Regex.Escape(note + " again") + "(?:(?!</tr>).)*?name=\"([^\"]*btnEdit)\"", RegexOptions.Singleline).Groups[1].Value, "Edit");
            Assert.Contains("&lt;p&gt;" + note + " again", b.Html);
        }

        [Fact]
        public void A_read_only_user_cannot_run_the_ITSM_bulk_status_refresh()
        {
            string user = "r" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var admin = new Browser(web.Port).LogInAsAdmin().Get("Settings.aspx");
            admin.Post("TextBoxUserID", user, "TextBoxPwd", "first-pw", "TextBoxEmail", "", "ButtonCreateUser", "Create User");   // "Read only" is the default role
            Assert.Contains(user + " User successfully created.", admin.Html);
            var b = new Browser(web.Port).LogIn(user, "first-pw").Get("ITSMTicketHistory.aspx");
            b.Post("btnBulkRefresh", "Refresh status from ServiceNow");
            Assert.Matches("id=\"[^\"]*lblInfo\"[^>]*></span>", b.Html);
            Assert.Matches("id=\"[^\"]*lblError\"[^>]*></span>", b.Html);
        }

        [Fact]
        public void Process_analysis_summary_and_trend_links_follow_the_selected_server_and_dates()
        {
            string g1 = NewWindowsServer("PS-"), g2 = NewWindowsServer("PS-");
            db.Exec("insert into Srvr_Process_by_Memory_Performance (ServerGuid, ProcessName, CPU_Percent, Memory_Percent, Network_MB, Timestamp) values (@g1, 'sqlservr', 40, 30, 2, @t), (@g2, 'w3wp', 10, 20, 7, @t)",
                "@g1", g1, "@g2", g2, "@t", new DateTime(2026, 3, 9, 10, 0, 0));
            var b = new Browser(web.Port).LogInAsAdmin().Get("ProcessAnalysisReport.aspx");
            b.Post("ddlDateRange", "0", "txtStartDate", "2026-03-09", "txtEndDate", "2026-03-09", "ddlServer", g1, "btnApplyFilter", "Apply");
            Assert.Contains("getElementById('lblServerCount').innerText = '1'", b.Html);
            Assert.Contains("getElementById('lblProcessCount').innerText = '1'", b.Html);
            Assert.Matches("openProcessTrend\\(&#39;sqlservr&#39;, &#39;" + g1 + "&#39;, &#39;[^&]*&#39;, &#39;2026-03-09&#39;, &#39;2026-03-09&#39;\\)", b.Html);
        }

    }
}
