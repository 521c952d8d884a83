using System;
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using MySQLBackupWebApp;
using Xunit;

namespace Tests
{
    /// <summary>The SQL Server alerting pages, the dashboards and the health reports, through the web application.</summary>
    [Collection("sql")]
    public class PagesAlertingDashboardTests : IClassFixture<WebAppFixture>
    {
        private readonly SqlServerFixture db;
        private readonly WebAppFixture web;

        public PagesAlertingDashboardTests(SqlServerFixture db, WebAppFixture web)
        {
            this.db = db;
            this.web = web;
        }

        /// <summary>An alert job as CreateAlert stores it (JobMaster, AlertMe with the password encrypted, the data-pull schedule).</summary>
        private string AlertJob(string server, string catalog = "master")
        {
            string job = Guid.NewGuid().ToString();
            db.Exec("insert into JobMaster (JobID, JobName, JobDescription, JobType, IsDeleted, SendEmailOn, JobExecutionStatusEmailRecepient) values (@id, @name, '', 8, 0, 0, 'dba@example.org')",
                "@id", job, "@name", "alert " + job);
            db.Exec("insert into AlertMe (AlertID, JobID, ServerAddress, UserID, Pwd, DBName, SendEmailOn, EmailProfileID, JobExecutionStatusEmailRecepient, SQL_Hosted_OSType, PULL_QRY_PLAN_DATA, Login_Authentication_Type) " +
                "values (@a, @id, @srv, 'sa', @pwd, @db, 0, 1, 'dba@example.org', 'WINDOWS', '0', 'SQL Server Authentication')",
                "@a", Guid.NewGuid().ToString(), "@id", job, "@srv", server, "@pwd", CryptoEngine.Encrypt("standin", CryptoEngine.CredentialKey), "@db", catalog);
            db.Exec("insert into ScheduleDetailMaster (JobID, ScheduleName, ScheduleStartDateTime, Sch_Description, Frequency, IsDataPullType) values (@id, @name, getdate(), 'Alert Data collector', '1', 1)",
                "@id", job, "@name", "SQLMaint_AlertDataPull_" + job);
            return job;
        }

        private void Alert(string job, string category, string severity, string message, double minutesAgo)
        {
            db.Exec("insert into Alert_Session_Data_Found (JobID, Alert_Category, Object_Name, Severity, Alert_Msg, Event_DateTime, Dismiss) values (@id, @c, 'obj', @s, @m, @t, 0)",
                "@id", job, "@c", category, "@s", severity, "@m", message, "@t", DateTime.Now.AddMinutes(-minutesAgo));
        }

        /// <summary>Runs SQL on a database of the monitored server (the stand-in).</summary>
        private void OnTarget(string catalog, string sql, string name, object value)
        {
            using (SqlConnection conn = new SqlConnection(new SqlConnectionStringBuilder(db.ConnectionString) { InitialCatalog = catalog }.ConnectionString))
            {
                SqlCommand cmd = new SqlCommand(sql, conn);
                cmd.Parameters.AddWithValue(name, value);
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        private static string Text(Browser b) => Regex.Replace(Regex.Replace(b.Html, "<[^>]+>", " "), "\\s+", " ");

        private static string Tasks()
        {
            return File.Exists(WebAppFixture.SchtasksStore) ? File.ReadAllText(WebAppFixture.SchtasksStore) : "";
        }

        [Fact]
        public void EditAlert_from_the_job_list_stores_the_thresholds_and_password_and_reschedules_the_data_pull_task()
        {
            string catalog = "mon" + Guid.NewGuid().ToString("N").Substring(0, 8);
            OnTarget(catalog, "create table sys.databases (name nvarchar(128)); insert into sys.databases values (@name), ('sales')", "@name", catalog);
            string job = AlertJob(new SqlConnectionStringBuilder(db.ConnectionString).DataSource, catalog);
            foreach (string category in new[] { "CPU", "RAM" })
                db.Exec("insert into AlertMe_Threshold_Definition (JobID, CategoryName, Parameter1, Parameter2, ThresholdRequired, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime) values (@id, @c, '60', '5', @r, 'CreatedBy', 0, getdate())",
                    "@id", job, "@c", category, "@r", category == "CPU");

            var b = new Browser(web.Port).LogInAsAdmin().Get("DashBoard_Monitored_JobList.aspx");
            b.Post("__EVENTTARGET", b.Name("LinkButtonEditAlert", job), "__EVENTARGUMENT", "");
            Assert.Equal("/EditAlert.aspx", b.Url.AbsolutePath);

            b.Post("DropDownList_AuthType", "Windows Authentication", "ConnectButton", "Connect");
            Assert.Contains("Please enter user name in a format : Domain_name OR Computer_name\\\\UserName", b.Html);
            b.Post("DropDownList_AuthType", "SQL Server Authentication", "PasswordTextBox", "new-secret", "ConnectButton", "Connect");
            Assert.Contains("<option value=\"sales\">sales</option>", b.Html);
            Assert.DoesNotContain("new-secret", b.ViewStateText);
            Assert.Contains("name=\"" + b.Name("CheckBoxCPUCheck") + "\" checked=\"checked\"", b.Html);

            b.Post("DropDownListCPUUsagePercent", "75", "DropDownListCPUUsageMinute", "10", "CheckBoxRAMCheck", "on", "DropDownListRAMUsesPercent", "80", "DropDownListRAMHr", "2",
                "DropDownListFrequency", "5", "Button1", "Save");
            Assert.Contains("updated. Details - Select \\u0027SUCCESS\\u0027", b.Html);
            Func<string, string> threshold = c => Convert.ToString(db.Exec("select Parameter1 + '/' + Parameter2 + '/' + cast(ThresholdRequired as varchar) from AlertMe_Threshold_Definition where JobID = @id and CategoryName = @c", "@id", job, "@c", c));
            Assert.Equal("new-secret", CryptoEngine.Decrypt(Convert.ToString(db.Exec("select Pwd from AlertMe where JobID = @id", "@id", job)), CryptoEngine.CredentialKey));
            Assert.Equal("75/10/1", threshold("CPU"));
            Assert.Equal("80/2/1", threshold("RAM"));
            Assert.Equal("5", Convert.ToString(db.Exec("select Frequency from ScheduleDetailMaster where JobID = @id", "@id", job)));
            string task = "SQLMaint_AlertDataPull_" + job + "\tEnabled\tMINUTE\t5\t";
            for (int i = 0; i < 50 && !Tasks().Contains(task); i++) Thread.Sleep(100);
            Assert.Matches(task + ".*\tSYSTEM\t\"[^\t]*SQLTaskRunConsoleApp.exe\"" + job + "\t", Tasks());
        }

        [Fact]
        public void EditAlert_saves_the_data_and_log_file_size_alerts_ticked_or_unticked_without_a_chosen_database()
        {
            string catalog = "mon" + Guid.NewGuid().ToString("N").Substring(0, 8);
            OnTarget(catalog, "create table sys.databases (name nvarchar(128)); insert into sys.databases values (@name)", "@name", catalog);
            string job = AlertJob(new SqlConnectionStringBuilder(db.ConnectionString).DataSource, catalog);
            foreach (string category in new[] { "MDFSIZE", "LDFSIZE" })
                db.Exec("insert into AlertMe_Threshold_Definition (JobID, CategoryName, Parameter1, Parameter2, ThresholdRequired, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime) values (@id, @c, '', '10', @r, 'CreatedBy', 4, getdate())",
                    "@id", job, "@c", category, "@r", category == "MDFSIZE");
            var b = new Browser(web.Port).LogInAsAdmin().Get("DashBoard_Monitored_JobList.aspx");
            b.Post("__EVENTTARGET", b.Name("LinkButtonEditAlert", job), "__EVENTARGUMENT", "")
                .Post("DropDownList_AuthType", "SQL Server Authentication", "PasswordTextBox", "standin", "ConnectButton", "Connect");

            // No database chosen in either list: a browser posts nothing for the list boxes.
            b.Html = Regex.Replace(b.Html, "<select [^>]*ListBoxListDB_(MdfSizeCheck|LdfCheck).*?</select>", "", RegexOptions.Singleline);
            b.Post("CheckBoxDBMdfSizeCheck", "", "CheckBoxLogFileSizeCheck", "on", "Button1", "Save");
            Func<string, bool> required = c => Convert.ToBoolean(db.Exec("select ThresholdRequired from AlertMe_Threshold_Definition where JobID = @id and CategoryName = @c", "@id", job, "@c", c));
            Assert.False(required("MDFSIZE"));
            Assert.True(required("LDFSIZE"));

            b.Html = Regex.Replace(b.Html, "<select [^>]*ListBoxListDB_(MdfSizeCheck|LdfCheck).*?</select>", "", RegexOptions.Singleline);
            b.Post("CheckBoxDBMdfSizeCheck", "on", "CheckBoxLogFileSizeCheck", "", "Button1", "Save");
            Assert.True(required("MDFSIZE"));
            Assert.False(required("LDFSIZE"));
        }

        [Fact]
        public void DashBoard_shows_the_CPU_alert_disk_deadlock_agent_job_and_query_panels_of_the_monitoring_rows()
        {
            string server = "SRV-" + Guid.NewGuid().ToString("N").Substring(0, 8), category = "CPU_" + server, job = AlertJob(server);
            db.Exec("insert into Alert_CPU_Usage (JobID, SQLCPU_Usage, Idle_CPU_Percent, EventDateTime, CreateDateTime) values (@id, 30, 50, getdate(), getdate())", "@id", job);
            Alert(job, category, "Critical", "CPU at 95 %", 30);
            Alert(job, category, "Warning", "CPU at 85 %", 10);
            db.Exec("insert into Alert_ServerDiskSpace (JobID, Drive_Name, Drive_Size_GB, Free_Space_GB, Space_Free_Percentage, CreateDateTime) values (@id, 'D:', 200, 50, 25, getdate())", "@id", job);
            foreach (string e in new[] { "xml_deadlock_report", "blocked_process_report", "blocked_process_report" })
                db.Exec("insert into Alert_Deadlock_Blocking_Event (JobID, Event_Name, EventDateTime) values (@id, @e, getdate())", "@id", job, "@e", e);
            foreach (int status in new[] { 1, 0 })                                                     // a success, then a failure
                db.Exec("insert into Alert_Agent_Job_History (JobID, Agent_Job_Name, Run_DateTime, Run_Status, Message) values (@id, 'nightly etl', @t, @s, @m)",
                    "@id", job, "@t", DateTime.Now.AddMinutes(-30 - status), "@s", status, "@m", status == 0 ? "Step 2 failed" : "ok");
            foreach (decimal cpu in new[] { 2m, 3.5m, 40m })                                            // two in 1 - 5 s, one in 30 s - 5 min
                db.Exec("insert into Alert_LongRunningQuery_Monitoring_ExEv (JobID, QueryCompletedEndDatetime, CPU_Time_Sec, _database_name) values (@id, getdate(), @cpu, 'sales')", "@id", job, "@cpu", cpu);

            string page = Text(new Browser(web.Port).LogInAsAdmin().Get("DashBoard.aspx"));
            Assert.Matches(server + " [0-9/: ]+ 30 20 ", page);                                        // CPU: SQL Server 30 %, others 100 - 50 - 30
            Assert.Contains(category + " 2 Find the most expensive queries of the period and tune them. CPU at 85 % 1 ", page);
            Assert.Contains(server + " D: 200.00 150 50.00 25.00 ", page);
            Assert.Matches(server + " 1 2 [0-9/: ]+", page);                                          // deadlocks, blocked sessions
            Assert.Matches(server + " nightly etl [0-9/: ]+ Fail 1 Step 2 failed ", page);
            Assert.Matches("1 - 5 sec [0-9]+ [0-9]+ Server Database Queries (&nbsp; )?(.*? )?" + server + " sales 2 ", page);   // queries per CPU-time range, by server and database
            Assert.Matches("30 sec - 5 min [0-9]+ [0-9]+ Server Database Queries (&nbsp; )?(.*? )?" + server + " sales 1 ", page);
        }

        [Fact]
        public void The_alert_popup_opened_from_DashBoard_lists_a_categorys_alerts_by_server_and_exports_them()
        {
            string server = "POP-" + Guid.NewGuid().ToString("N").Substring(0, 8), category = "BACKUP_" + server, job = AlertJob(server), other = AlertJob(server + "-B");
            Alert(job, category, "Critical", "no full backup for 9 days", 30);
            Alert(job, category, "Warning", "no full backup for 8 days", 10);
            Alert(other, category, "Warning", "no log backup for 2 hours", 40);

            var b = new Browser(web.Port).LogInAsAdmin().Get("DashBoard.aspx");
            b.Post(b.Name("btnAlertDetails", category), "Details");
            Assert.Contains("window.open('AnalyseSpecific_Alerts_AllServer_Popup.aspx'", b.Html);
            string page = Text(b.Get("AnalyseSpecific_Alerts_AllServer_Popup.aspx"));
            Assert.Contains("Root cause no full backup for 8 days Remedy Check the backup jobs of the databases and run the missing backup.", page);
            Assert.Matches(server + " Warning obj no full backup for 8 days .* No " + server + " Critical obj no full backup for 9 days .* No " + server + "-B Warning", page);

            b.Post("DropDownList_Choose_Server", other);
            Assert.Contains(server + "-B Warning obj no log backup for 2 hours", Text(b));
            Assert.DoesNotContain("obj no full backup", Text(b));
            b.Post("ButtonExport_Excel", "Export to Excel");
            Assert.StartsWith("<style> .textmode { } </style>", b.Html);
            Assert.Contains("<td class=\"textmode\">no log backup for 2 hours</td>", b.Html);
        }

        [Fact]
        public void DashBoard_dismisses_the_Windows_alerts_of_a_category_and_severity_and_refreshes_on_its_timer()
        {
            string guid = Guid.NewGuid().ToString(), category = "DISK_" + guid.Substring(0, 8), job = AlertJob("TICK-" + guid.Substring(0, 8));
            foreach (string severity in new[] { "Warning", "Warning", "Critical" })
                db.Exec("insert into Alert_Session_Data_Found_Warning_Critical (ServerGuid, ThresholdCategoryName, Warning_Or_Critical, EventDateServer_EndTime, Dismiss) values (@g, @c, @s, getdate(), 0)",
                    "@g", guid, "@c", category, "@s", severity);

            var b = new Browser(web.Port).LogInAsAdmin().Get("DashBoard.aspx");
            Assert.Contains("Warning " + category + " 2 ", Text(b));
            b.Post("__EVENTTARGET", b.Name("lnkDismiss", ">Warning</td><td>" + category + "<"), "__EVENTARGUMENT", "");
            Assert.Contains("Alert dismissed successfully", b.Html);
            Assert.Equal(2, Convert.ToInt32(db.Exec("select count(*) from Alert_Session_Data_Found_Warning_Critical where ServerGuid = @g and Dismiss = 1 and Warning_Or_Critical = 'Warning'", "@g", guid)));
            Assert.DoesNotContain("Warning " + category, Text(b.Get("DashBoard.aspx")));
            Assert.Contains("Critical " + category + " 1 ", Text(b));

            // A minute later Timer1 refreshes the CPU chart, the alert list and the deadlock grid.
            Alert(job, "TICK_" + category, "Warning", "tick alert", 1);
            b.Post("__EVENTTARGET", "ctl00$MainContent$Timer1", "__EVENTARGUMENT", "");
            Assert.Contains("TICK_" + category + " 1 Review the alert messages of the affected servers. tick alert 1 ", Text(b));
        }

        [Fact]
        public void SQL_Srvr_Dashboard_shows_a_card_per_server_the_critical_first_with_its_latest_alert()
        {
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8), idle = AlertJob("AAA-IDLE-" + tag), busy = AlertJob("ZZZ-BUSY-" + tag);
            Alert(busy, "DISKDRIVE", "Warning", "Drive D: 12 % free", 20);
            Alert(busy, "DISKDRIVE", "Critical", "Drive D: 4 % free", 5);

            string page = Text(new Browser(web.Port).LogInAsAdmin().Get("SQL_Srvr_Dashboard.aspx"));
            Assert.Contains("ZZZ-BUSY-" + tag + " Critical DISKDRIVE : Drive D: 4 % free CPU trend", page);
            Assert.Contains("AAA-IDLE-" + tag + " Idle No open alerts. CPU trend", page);
            Assert.True(page.IndexOf("ZZZ-BUSY-" + tag) < page.IndexOf("AAA-IDLE-" + tag));
        }

        [Fact]
        public void SQL_Srvr_Dashboard_sends_a_user_whose_session_expired_to_Login()
        {
            var b = new Browser(web.Port).LogInAsAdmin();
            var expired = new Browser(web.Port);                                                       // the login ticket without the session
            foreach (System.Net.Cookie c in b.Cookies.GetCookies(new Uri(b.Url, "/")))
                if (c.Name != "ASP.NET_SessionId") expired.Cookies.Add(c);
            expired.Get("SQL_Srvr_Dashboard.aspx");
            Assert.Equal("/Login.aspx", expired.Url.AbsolutePath);
        }

        [Fact]
        public void CreateAlert_and_the_performance_KPI_report_stop_at_the_licence_read()
        {
            string job = AlertJob("KPI-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            var b = new Browser(web.Port).LogInAsAdmin().Get("CreateAlert.aspx");
            Assert.Equal("/CustomError.aspx", b.Url.AbsolutePath);
            Assert.Contains("Input string was not in a correct format.", b.Html);

            b.Get("AnalyzeServerPerformanceKPI.aspx");                                             // the server list loads, Submit reads the licence
            Assert.Contains("value=\"" + job + "\"", b.Html);
            b.Post("DropDownListAlertServer", job, "DropDownListDashboardSinceLastNDay", "7", "ButtonAlertReportSubmit", "Submit");
            Assert.Equal("/CustomError.aspx", b.Url.AbsolutePath);
            Assert.Contains("Input string was not in a correct format.", b.Html);
        }

        [Fact]
        public void CheckAlertsCrossedThreshold_lists_the_alert_jobs_and_titles_the_report_by_period()
        {
            string server = "CHK-" + Guid.NewGuid().ToString("N").Substring(0, 8), job = AlertJob(server);
            var b = new Browser(web.Port).LogInAsAdmin().Get("CheckAlertsCrossedThreshold.aspx");
            b.Post("DropDownListAlertServer", job, "DropDownListDashboardSinceLastNDay", "7", "ButtonAlertReportSubmit", "Submit");
            Assert.Contains("Report is displayed for Server - " + server + " | alert " + job + ", Since last 7 days.", b.Html);
            b.Post("DropDownListAlertServer", job, "DropDownListDashboardSinceLastNDay", "Custom Date", "TextBoxStartDate", "2026-03-01", "TextBoxEndDate", "2026-03-02", "ButtonAlertReportSubmit", "Submit");
            Assert.Contains("Report is displayed for Server - " + server + " | alert " + job + ", from  : 2026-03-01 00:00:00.000 to : 2026-03-02 23:59:59.000", b.Html);
        }

        [Fact]
        public void The_all_server_disk_and_database_space_reports_show_each_servers_latest_pull()
        {
            string server = "SPC-" + Guid.NewGuid().ToString("N").Substring(0, 8), job = AlertJob(server);
            DateTime earlier = DateTime.Now.AddHours(-2), latest = DateTime.Now.AddMinutes(-1);
            foreach (var d in new[] { Tuple.Create(earlier, 90m), Tuple.Create(latest, 20m) })
                db.Exec("insert into Alert_ServerDiskSpace (JobID, Drive_Name, Drive_Size_GB, Free_Space_GB, Space_Free_Percentage, CreateDateTime) values (@id, 'E:', 500, @free, @free / 5, @t)",
                    "@id", job, "@free", d.Item2, "@t", d.Item1);
            foreach (var f in new[] { Tuple.Create("ROWS", 120m), Tuple.Create("ROWS", 80m), Tuple.Create("LOG", 30m) })
                db.Exec("insert into Alert_DBSIZE (JobID, DB_Names, Logical_File_Name, File_Type, File_Size_MB, CreateDateTime) values (@id, 'sales', 'f', @type, @mb, @t)",
                    "@id", job, "@type", f.Item1, "@mb", f.Item2, "@t", latest);

            var b = new Browser(web.Port).LogInAsAdmin();
            Assert.Contains(server + " E: 500.00 480 20.00 4.00 ", Text(b.Get("All_Server_Disk_Space_Rpt.aspx")));
            Assert.DoesNotContain(server + " E: 500.00 410", Text(b));
            Assert.Contains(server + " sales 200 30 230.00 2 1 ", Text(b.Get("Toolbox_Basic_DB_All_Server_DiskSpaceRpt.aspx")));
        }

        [Fact]
        public void AnalyzeDB_Drive_Storage_reports_database_and_drive_sizes_and_opens_the_table_storage_popup()
        {
            string server = "STO-" + Guid.NewGuid().ToString("N").Substring(0, 8), job = AlertJob(server);
            DateTime at = DateTime.Now.AddMinutes(-5);
            foreach (var f in new[] { Tuple.Create("sales", "ROWS", 120m), Tuple.Create("sales", "LOG", 30m), Tuple.Create("hr", "ROWS", 40m) })
                db.Exec("insert into Alert_DBSIZE (JobID, DB_Names, Logical_File_Name, File_Type, File_Size_MB, CreateDateTime) values (@id, @db, @name, @type, @mb, @t)",
                    "@id", job, "@db", f.Item1, "@name", f.Item1 + "_" + f.Item2, "@type", f.Item2, "@mb", f.Item3, "@t", at);
            db.Exec("insert into Alert_ServerDiskSpace (JobID, Drive_Name, Drive_Size_GB, Free_Space_GB, Space_Free_Percentage, CreateDateTime) values (@id, 'D:', 200, 50, 25, @t)", "@id", job, "@t", at);
            foreach (var t in new[] { Tuple.Create("orders", "PK_orders", 1000, 12.5m), Tuple.Create("orders", "IX_date", 1000, 2.5m) })
                db.Exec("insert into Alert_Database_Table_Index_Storage_Detail (JobID, DBNAME, Table_Name, Index_Name, Row_Count, Reserved_MB, CreateDateTime) values (@id, 'sales', @tb, @ix, @rows, @mb, @t)",
                    "@id", job, "@tb", t.Item1, "@ix", t.Item2, "@rows", t.Item3, "@mb", t.Item4, "@t", at);

            var b = new Browser(web.Port).LogInAsAdmin().Get("AnalyzeDB_Drive_Storage.aspx");
            b.Post("DropDownListAlertServer", job, "DropDownListDashboardSinceLastNDay", "Custom Date", "TextBoxStartDate", "2026-03-02", "TextBoxEndDate", "2026-03-01", "ButtonAlertReportSubmit", "Submit");
            Assert.Contains("Start date can not be greater than End date , Please correct Date filter criteria.", b.Html);
            b.Post("DropDownListAlertServer", job, "DropDownListDashboardSinceLastNDay", "7", "ButtonAlertReportSubmit", "Submit");
            string page = Text(b);
            Assert.Contains(" sales 120 30 150.00 hr 40 0 40.00 ", page);                            // the overall grid
            Assert.Matches("[0-9]:[0-9]{2} hr 40 0 40.00 [0-9/: ]+ sales 120 30 150.00 ", page);      // the growth of each database
            Assert.Contains(server + " D: 200.00 150 50.00 25.00 ", page);                           // the drive report
            b.Post("ListBoxListDatabase", "hr", "Button_DBStorage_Reload", "Reload");                  // the growth of the chosen database only
            Assert.Matches("[0-9]:[0-9]{2} hr 40 0 40.00 ", Text(b));
            Assert.DoesNotMatch("[0-9]:[0-9]{2} sales 120 ", Text(b));

            b.Post(b.Name("Button_Tbl_SPC_DATEWise", ">sales</td>"), "Tables");
            Assert.Contains("window.open('AnalyzeDBHealth.aspx'", b.Html);
            page = Text(b.Get("AnalyzeDBHealth.aspx"));
            Assert.Contains("sales sales_ROWS ROWS 120.00 ", page);                                   // the files of the database
            Assert.Matches("[0-9/: ]+ sales orders 2000 15.00 ", page);                               // the table's reserved MB and rows per pull
            Assert.Contains(" orders PK_orders 1000 12.50 ", page);                                      // tables and indexes of the latest pull
        }

        [Fact]
        public void AnalyzeDB_Drive_Storage_custom_range_of_one_day_includes_that_days_pulls()
        {
            string server = "ONE-" + Guid.NewGuid().ToString("N").Substring(0, 8), job = AlertJob(server);
            DateTime at = DateTime.Now.AddMinutes(-5);
            db.Exec("insert into Alert_DBSIZE (JobID, DB_Names, Logical_File_Name, File_Type, File_Size_MB, CreateDateTime) values (@id, 'hr', 'hr_ROWS', 'ROWS', 40, @t)", "@id", job, "@t", at);

            var b = new Browser(web.Port).LogInAsAdmin().Get("AnalyzeDB_Drive_Storage.aspx");
            string d = at.ToString("yyyy-MM-dd");
            b.Post("DropDownListAlertServer", job, "DropDownListDashboardSinceLastNDay", "Custom Date", "TextBoxStartDate", d, "TextBoxEndDate", d, "ButtonAlertReportSubmit", "Submit");
            Assert.Matches("[0-9]:[0-9]{2} hr 40 0 40.00 ", Text(b));
        }

        [Fact]
        public void WatchLiveResourceUsage_stores_the_request_and_charts_the_chosen_servers_samples_of_the_window()
        {
            string server = "LIVE-" + Guid.NewGuid().ToString("N").Substring(0, 8), job = AlertJob(server);
            foreach (var c in new[] { Tuple.Create(10, 40), Tuple.Create(50, 90) })                     // 10 and 50 minutes ago
                db.Exec("insert into Alert_CPU_Usage (JobID, SQLCPU_Usage, Idle_CPU_Percent, EventDateTime, CreateDateTime) values (@id, @cpu, 10, @t, @t)",
                    "@id", job, "@cpu", c.Item2, "@t", DateTime.Now.AddMinutes(-c.Item1));
            db.Exec("insert into Alert_RAM_Usage (JobID, Total_Physical_Memory_GB, Total_Memory_Used_GB, Total_SQL_Server_instance_Memory_used_GB, CreateDateTime) values (@id, 64, 48, 32, @t)",
                "@id", job, "@t", DateTime.Now.AddMinutes(-5));

            var b = new Browser(web.Port).LogInAsAdmin().Get("WatchLiveResourceUsage_Rpt.aspx");
            b.Post("DropDownListAlertServer", job, "DropDownListDashboardSinceLastNDay", "30", "ButtonWatchLiveReportSubmit", "Watch");
            Assert.Equal("30|admin", Convert.ToString(db.Exec("select cast(FromLastN_Minutes as varchar) + '|' + UserLoginName from Watch_LiveReport_Request where Jobids = @ids", "@ids", job + "|||")));
            string page = Text(b);
            Assert.Matches(server + " [0-9/: ]+ 40 50 ", page);                                       // CPU: SQL Server 40 %, others 100 - 10 - 40
            Assert.DoesNotContain(" 90 0 ", page);                                                   // the sample before the window
            Assert.Matches(server + " [0-9/: ]+ 64.00 48.00 32.00", page);
        }

        [Fact]
        public void LiveMonitor_charts_CPU_on_its_timer_and_the_sessions_grid_stops_at_the_stand_ins_error()
        {
            string server = "LM-" + Guid.NewGuid().ToString("N").Substring(0, 8), job = AlertJob(server);
            db.Exec("insert into Alert_CPU_Usage (JobID, SQLCPU_Usage, Idle_CPU_Percent, EventDateTime, CreateDateTime) values (@id, 25, 60, getdate(), getdate())", "@id", job);

            var b = new Browser(web.Port).LogInAsAdmin().Get("LiveMonitor.aspx");
            Assert.DoesNotContain(server, b.Html);
            b.Post("__EVENTTARGET", "ctl00$MainContent$Timer1", "__EVENTARGUMENT", "");
            Assert.Matches(server + " [0-9/: ]+ 25 15 ", Text(b));
            // The running sessions come from the repository server's DMVs, with OBJECT_SCHEMA_NAME (a host the stand-in is not).
            Assert.Contains("alert(\"\\u0027OBJECT_SCHEMA_NAME\\u0027 is not a recognized built-in function name.", b.Html);
        }

        [Fact]
        public void HighAvailabilityMonitoring_shows_replica_health_and_its_history_page_the_error_states_by_day()
        {
            string server = "AO-" + Guid.NewGuid().ToString("N").Substring(0, 8), job = AlertJob(server);
            DateTime at = DateTime.Now.AddHours(-1);
            foreach (var s in new[] { Tuple.Create("db1", true, "SYNCHRONIZED", false), Tuple.Create("db2", true, "NOT SYNCHRONIZING", true), Tuple.Create("db1", false, "SYNCHRONIZED", false) })
                db.Exec("insert into Alert_AlwaysOn_DB_State (JobID, DBName, Is_Local, Synchronization_State_Desc, Is_Suspended, Suspend_Reason_Desc, Secondary_Lag_Seconds, CreateDateTime) values (@id, @db, @local, @state, @susp, @why, 7, @t)",
                    "@id", job, "@db", s.Item1, "@local", s.Item2, "@state", s.Item3, "@susp", s.Item4, "@why", s.Item4 ? "SUSPEND_FROM_USER" : null, "@t", at);

            var b = new Browser(web.Port).LogInAsAdmin().Get("HighAvailabilityMonitoring.aspx");
            string page = Text(b);
            Assert.Contains(server + " " + server + " PRIMARY NOT_HEALTHY 2 7 ", page);
            Assert.Contains("db2 " + server + " PRIMARY NOT SYNCHRONIZING NOT_HEALTHY 7 SUSPEND_FROM_USER ", page);
            Assert.Contains(server + " remote replica SECONDARY HEALTHY 1 7 ", page);

            b.Post("ButtonHstry_SyncErr", "Synchronization error history");
            Assert.Equal("/HighAvailability_AO_Hstry_Err.aspx", b.Url.AbsolutePath);
            b.Post("DropDownListDashboardSinceLastNDay", "Custom Date", "TextBoxStartDate", "2026-03-02", "TextBoxEndDate", "2026-03-01", "ButtonAlertReportSubmit", "Submit");
            Assert.Contains("Start date can not be greater than End date , Please correct Date filter criteria.", b.Html);
            b.Post("DropDownListAlertServer", server, "DropDownListRole", "PRIMARY", "DropDownListDashboardSinceLastNDay", "7", "ButtonAlertReportSubmit", "Submit");
            page = Text(b);
            Assert.Contains(at.ToString("yyyy-MM-dd") + " " + server + " N/A " + server + " PRIMARY 1 ", page);
            Assert.Contains(at.ToString("yyyy-MM-dd HH") + ":00 db2 " + server + " N/A " + server + " PRIMARY NOT SYNCHRONIZING SUSPENDED SUSPEND_FROM_USER 7 ", page);
            Assert.DoesNotContain("db1 " + server + " N/A", page);
        }

        [Fact]
        public void AlertDetailsReport_shows_a_Windows_servers_alerts_and_top_processes_dismisses_an_alert_and_opens_the_process_chart()
        {
            string guid = Guid.NewGuid().ToString(), name = "WIN-" + guid.Substring(0, 8);
            DateTime end = DateTime.Now.AddMinutes(-10).AddMilliseconds(-DateTime.Now.Millisecond);
            db.Exec("insert into MonitoredServers (ServerGuid, Name) values (@g, @n)", "@g", guid, "@n", name);
            db.Exec("insert into Alert_Session_Data_Found_Warning_Critical (ServerGuid, ThresholdCategoryName, Warning_Or_Critical, EventDateServer_FromTime, EventDateServer_EndTime, Max_Value, Dismiss) values (@g, 'CPU', 'Critical', @from, @end, 97, 0)",
                "@g", guid, "@from", end.AddMinutes(-20), "@end", end);
            foreach (var p in new[] { Tuple.Create("sqlservr", 60, 40, 20), Tuple.Create("sqlservr", 80, 50, 19), Tuple.Create("w3wp", 10, 20, 20) })
                db.Exec("insert into Srvr_Process_by_Memory_Performance (ServerGuid, ProcessName, CPU_Percent, Memory_Percent, Network_MB, Timestamp) values (@g, @p, @c, @m, 2, @t)",
                    "@g", guid, "@p", p.Item1, "@c", p.Item2, "@m", p.Item3, "@t", DateTime.Now.AddMinutes(-p.Item4));

            var b = new Browser(web.Port).LogInAsAdmin().Get("AlertDetailsReport.aspx?server=" + guid);
            string page = Text(b);
            Assert.Contains("Affected servers Server Category Severity " + name + " CPU Critical ", page);
            Assert.Contains(name + " &nbsp; sqlservr 70.00 80.00 4.00 2 " + name + " &nbsp; w3wp 10.00 10.00 2.00 1 ", page);   // by CPU
            Assert.Contains(name + " &nbsp; sqlservr 45.00 50.00 2 " + name + " &nbsp; w3wp 20.00 20.00 1 ", page);                 // by memory

            b.Post(b.Name("BtnCPUPopup", "sqlservr"), "CPU");
            Assert.Contains("window.open('Process_Individual_DetailedChart.aspx'", b.Html);
            b.Post("__EVENTTARGET", b.Name("lnkDismiss", ">97<"), "__EVENTARGUMENT", "");
            Assert.Contains("Alert dismissed successfully", b.Html);
            Assert.Equal(true, db.Exec("select Dismiss from Alert_Session_Data_Found_Warning_Critical where ServerGuid = @g", "@g", guid));

            page = Text(b.Get("Process_Individual_DetailedChart.aspx"));
            Assert.Contains("Process Resource Usage - sqlservr on " + name, page);
            Assert.Matches(name + " sqlservr [0-9/: ]+ 60 60 40 2 " + guid + " " + name + " sqlservr [0-9/: ]+ 80 80 50 2", page);
        }

        [Fact]
        public void AlertDetailsReport_computes_a_servers_uptime_services_down_and_disks_of_the_chosen_period()
        {
            string guid = Guid.NewGuid().ToString(), name = "WUP-" + guid.Substring(0, 8);
            db.Exec("insert into MonitoredServers (ServerGuid, Name) values (@g, @n)", "@g", guid, "@n", name);
            db.Exec("insert into Alert_Session_Data_Found_Warning_Critical (ServerGuid, ThresholdCategoryName, Warning_Or_Critical, EventDateServer_EndTime, Dismiss) values (@g, 'SERVICE', 'Warning', getdate(), 0)", "@g", guid);
            foreach (int minutesAgo in new[] { 5, 10, 11, 12 })                                       // offline in 3 minutes of the last hour
                db.Exec("insert into Srvr_Monitoring_Results (ServerGuid, ServerName, IsOnline, CPUUsage, MemoryUsagePercent, Timestamp) values (@g, @n, @on, 30, 40, @t)",
                    "@g", guid, "@n", name, "@on", minutesAgo == 5, "@t", DateTime.Now.AddMinutes(-minutesAgo));
            foreach (int minutesAgo in new[] { 20, 30 })
                db.Exec("insert into Srvr_Windows_Services (ServerGuid, ServiceName, DisplayName, Status, ErrorInfo, Timestamp) values (@g, 'Spooler', 'Print Spooler', 'Stopped', 'stopped unexpectedly', @t)",
                    "@g", guid, "@t", DateTime.Now.AddMinutes(-minutesAgo));
            db.Exec("insert into Srvr_DiskSpace_Usage (ServerGuid, DiskDriveName, FullSizeGB, UsedSpaceGB, FreeSpaceGB, UsedPercent, Timestamp) values (@g, 'C:', 100, 93, 7, 93, @t)",
                "@g", guid, "@t", DateTime.Now.AddHours(-3));

            var b = new Browser(web.Port).LogInAsAdmin().Get("AlertDetailsReport.aspx?server=" + guid);
            string page = Text(b);
            Assert.Contains("Uptime: 99.79% Downtime: 0.21% Down: 3 min", page);                     // 3 of 24 x 60 minutes
            Assert.Contains(name + " Spooler Print Spooler 2 ", page);
            Assert.Contains(name + " C: 100.0 93.0 7.0 ", page);
            Assert.Matches(guid + " " + name + " [0-9/: ]+ 30 40 DS_NetworkIO", page);                // the trend: online samples only

            b.Post("ddlTimeRange", "1");                                                               // the last hour
            page = Text(b);
            Assert.Contains("Uptime: 95.00% Downtime: 5.00% Down: 3 min", page);
            Assert.Contains(name + " Spooler Print Spooler 2 ", page);
            Assert.DoesNotContain(name + " C:", page);

            b.Post("btnShowUptimeDetails", "Downtime details");                                        // the offline samples of the period
            Assert.Contains("document.getElementById('uptimeDetailsModal').style.display='block';", b.Html);
            Assert.Equal(3, Regex.Matches(b.Html, "<td>" + name + "</td><td>" + guid + "</td>").Count);
        }

        [Fact]
        public void AlertDetailsReport_for_a_server_without_recent_alerts_loads_the_sections_of_all_servers()
        {
            string guid = Guid.NewGuid().ToString(), name = "WNA-" + guid.Substring(0, 8);
            db.Exec("insert into MonitoredServers (ServerGuid, Name) values (@g, @n)", "@g", guid, "@n", name);
            db.Exec("insert into Srvr_DiskSpace_Usage (ServerGuid, DiskDriveName, FullSizeGB, UsedSpaceGB, FreeSpaceGB, UsedPercent, Timestamp) values (@g, 'E:', 200, 150, 50, 75, @t)",
                "@g", guid, "@t", DateTime.Now.AddHours(-1));

            var b = new Browser(web.Port).LogInAsAdmin().Get("AlertDetailsReport.aspx?server=" + guid);   // not in the filter: All Servers
            Assert.DoesNotContain("Error loading alert details", b.Html);
            Assert.Contains(name + " E: 200.0 150.0 50.0 ", Text(b));
            b.Post("btnShowUptimeDetails", "Downtime details");
            Assert.DoesNotContain("Error loading uptime details", b.Html);
        }

        [Fact]
        public void Servers_Create_Alert_shows_and_saves_the_defaults_for_a_server_without_stored_thresholds()
        {
            string g1 = Guid.NewGuid().ToString(), g2 = Guid.NewGuid().ToString();
            db.Exec("insert into MonitoredServers (ServerGuid, Name) values (@g1, @n1), (@g2, @n2)", "@g1", g1, "@n1", "WT1-" + g1.Substring(0, 8), "@g2", g2, "@n2", "WT2-" + g2.Substring(0, 8));
            db.Exec("insert into Win_Server_Alert_Threshold_Settings (ServerGuid, CategoryType, Is_Required, ThresholdLimit_Primary, ThresholdLimit1_Secondary) values (@g, 'CPU', 1, '60', '5')", "@g", g1);

            var b = new Browser(web.Port).LogInAsAdmin().Get("Servers_Create_Alert.aspx");
            b.Post("ListBox_Individual_Server_Alerts", g1, "__EVENTTARGET", b.Name("ListBox_Individual_Server_Alerts"));
            Assert.Matches("name=\"[^\"]*CheckBoxCPUCheck\" checked=\"checked\"", b.Html);
            b.Post("ListBox_Individual_Server_Alerts", g2, "__EVENTTARGET", b.Name("ListBox_Individual_Server_Alerts"));
            Assert.DoesNotMatch("name=\"[^\"]*CheckBoxCPUCheck\" checked=\"checked\"", b.Html);
            Assert.Matches("ListBox_CPUUsagePercent\".*?<option selected=\"selected\" value=\"85\">", Regex.Replace(b.Html, "\\s+", " "));
            b.Post("ButtonSaveAlerts", "Save");
            Assert.Contains("SUCCESS: All settings saved!", b.Html);
            Assert.Equal("0/85/20", Convert.ToString(db.Exec("select cast(Is_Required as varchar) + '/' + ThresholdLimit_Primary + '/' + ThresholdLimit1_Secondary from Win_Server_Alert_Threshold_Settings where ServerGuid = @g and CategoryType = 'CPU'", "@g", g2)));
        }

        [Fact]
        public void The_Azure_CPU_tooltip_is_static_and_the_error_log_report_without_its_opener_shows_nothing()
        {
            var b = new Browser(web.Port).LogInAsAdmin().Get("Azure_CPU_GraphToolTip.aspx");
            Assert.Contains("in percent of the limit of its service tier", b.Html);

            // SQL_Srvr_Err_Log_Rpt reads Session values set by AnalyzeServerHealth, a page without code in the first commit:
            // opened alone, its Page_Load swallows the missing value and renders no grid.
            string job = AlertJob("ERR-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            db.Exec("insert into Alert_SQL_Error_Log (JobID, LogDate, Descriptions) values (@id, getdate(), 'Login failed for user sa')", "@id", job);
            b.Get("SQL_Srvr_Err_Log_Rpt.aspx");
            Assert.Equal("/SQL_Srvr_Err_Log_Rpt.aspx", b.Url.AbsolutePath);
            Assert.DoesNotContain("Login failed for user sa", b.Html);
            Assert.DoesNotContain("<table", b.Html);
        }
    }
}
