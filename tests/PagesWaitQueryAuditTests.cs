using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using MySQLBackupWebApp;
using Xunit;
using static Tests.WebAppFixture;

namespace Tests
{
    /// <summary>The wait, query and server-audit pages through HTTP, with the rows they read put in first.</summary>
    [Collection("sql")]
    public class PagesWaitQueryAuditTests : IClassFixture<WebAppFixture>
    {
        private readonly SqlServerFixture db;
        private readonly WebAppFixture web;

        public PagesWaitQueryAuditTests(SqlServerFixture db, WebAppFixture web)
        {
            this.db = db;
            this.web = web;
        }

        /// <summary>Asks for the page, logs in as the administrator on the way, and lands on it.</summary>
        private Browser Open(string page) =>
            new Browser(web.Port).Get(page).Post("TextBoxUserName", "admin", "TextBoxPassword", "SqlPlanner-Admin1", "ButtonLogin", "Login");

        private static string Text(string html) => WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, "<[^>]+>", " "), "\\s+", " "));


        /// <summary>Runs a batch on the master database of the stand-in as a monitored server.</summary>
        private void Master(string sql)
        {
            using (var conn = new System.Data.SqlClient.SqlConnection(new System.Data.SqlClient.SqlConnectionStringBuilder(db.ConnectionString) { InitialCatalog = "master" }.ConnectionString))
            {
                conn.Open();
                new System.Data.SqlClient.SqlCommand(sql, conn).ExecuteNonQuery();
            }
        }

        /// <summary>A monitoring job (JobType 8) of a wait-analysis server, with its data-pull schedule.</summary>
        private string MonitoringJob(string server, long serverId)
        {
            string job = Guid.NewGuid().ToString();
            db.Exec("insert into JobMaster (JobID, JobName, JobType) values (@j, @n, 8)", "@j", job, "@n", server + " job");
            db.Exec("insert into AlertMe (JobID, ServerAddress, ServerID) values (@j, @s, @id)", "@j", job, "@s", server, "@id", serverId);
            db.Exec("insert into ScheduleDetailMaster (JobID, ScheduleName, Sch_Description, Frequency, IsDataPullType) values (@j, 'pull', 'Pull', '5', 1)", "@j", job);
            return job;
        }

        [Fact]
        public void Wait_analysis_charts_waits_per_server_then_per_category_and_lists_the_top_queries_with_their_detail_link()
        {
            long sid = new Random().Next(100000, int.MaxValue);
            string name = "WTA-" + sid, hex = "0x" + sid.ToString("X16");
            byte[] hash = Enumerable.Reverse(BitConverter.GetBytes(sid)).ToArray();
            DateTime hour = DateTime.UtcNow.AddHours(-2).Date.AddHours(DateTime.UtcNow.AddHours(-2).Hour);
            db.Exec("insert into sqlp_wta_Monitored_Servers (ServerId, FriendlyName, HostName, IsActive) values (@id, @n, 'h', 1)", "@id", sid, "@n", name);
            db.Exec("insert into sqlp_wta_SqlText (ServerId, SqlHash, IsAdHoc, SqlText) values (@id, @h, 1, 'update orders set state = 2')", "@id", sid, "@h", hash);
            db.Exec("insert into sqlp_wta_QueryPlans (ServerId, SqlHash, Findings, LastSeenUtc) values (@id, @h, 'Scan;KeyLookup', @t)", "@id", sid, "@h", hash, "@t", hour);
            db.Exec("insert into sqlp_wta_QueryStats (ServerId, SqlHash, IntervalUtc, ExecutionCount, TotalWorkerTimeMs, TotalElapsedTimeMs, TotalLogicalReads) values (@id, @h, @t, 10, 1, 1, 1), (@id, @h, @t2, 17, 34, 51, 68)", "@id", sid, "@h", hash, "@t", hour, "@t2", hour.AddMinutes(30));
            foreach (var w in new[] { Tuple.Create("PAGEIOLATCH_SH", 10, 1500), Tuple.Create("LCK_M_X", 11, 2500), Tuple.Create("LCK_M_X", -1560, 9000) })
                db.Exec("insert into sqlp_wta_Minutely_Waits (ServerId, IntervalUtc, SqlHash, WaitType, DatabaseName, TotalWaitTimeMs, SampleCount) values (@id, @t, @h, @w, 'db1', @ms, 1)",
                    "@id", sid, "@t", hour.AddMinutes(w.Item2), "@h", hash, "@w", w.Item1, "@ms", w.Item3);
            Func<Browser, string> chart = p => WebUtility.HtmlDecode(Regex.Match(p.Html, "name=\"[^\"]*hfChartData\" value=\"([^\"]*)\"").Groups[1].Value);

            // Last 24 hours, all servers: a series per server, its waits summed per hour (the sample of a day before is outside).
            var b = Open("WaitAnalysis.aspx");
            Assert.Contains("\"" + name + "\":\"" + sid + "\"", chart(b));
            Assert.Contains(name + " update orders set state = 2 LCK_M_X Locking / Blocking 2.5 s", Text(b.Html));

            // The server's bar: a series per wait category; the grid with each wait's share, executions and plan findings.
            b.Post("hfPickServer", sid.ToString(), "btnPickServer", "");
            Assert.Contains("{\"label\":\"Locking / Blocking\",\"data\":[2.5],\"backgroundColor\":\"#d9534f\",\"hidden\":false},{\"label\":\"Disk I/O\",\"data\":[1.5]", chart(b));
            Assert.Contains("update orders set state = 2 LCK_M_X Locking / Blocking 2.5 s 62.50 7 Scan Key lookup update orders set state = 2 PAGEIOLATCH_SH Disk I/O 1.5 s 37.50 7", Text(b.Html));
            // A legend click hides a category from the chart and the grid.
            b.Post("hfExcluded", "Disk I/O", "btnToggleCat", "");
            Assert.Contains("\"label\":\"Disk I/O\",\"data\":[1.5],\"backgroundColor\":\"#337ab7\",\"hidden\":true", chart(b));
            Assert.DoesNotContain("PAGEIOLATCH_SH", Text(b.Html));
            Assert.Contains("Locking / Blocking 2.5 s 100.00 7", Text(b.Html));
            string link = Regex.Match(b.Html, "href='(QueryDetail.aspx[^']*)'").Groups[1].Value;
            Assert.Equal("QueryDetail.aspx?server=" + sid + "&hash=" + hex, link);
            Assert.Contains("update orders set state = 2 Plan Plan hash: Scan Key lookup", Text(b.Get(link).Html));
        }

        [Fact]
        public void Wait_analysis_overview_leaves_a_server_hidden_in_the_legend_out_of_the_top_queries()
        {
            long sid = new Random().Next(100000, int.MaxValue - 1);
            DateTime hour = DateTime.UtcNow.AddHours(-2).Date.AddHours(DateTime.UtcNow.AddHours(-2).Hour);
            foreach (long id in new[] { sid, sid + 1 })
            {
                byte[] hash = Enumerable.Reverse(BitConverter.GetBytes(id)).ToArray();
                db.Exec("insert into sqlp_wta_Monitored_Servers (ServerId, FriendlyName, HostName, IsActive) values (@id, @n, 'h', 1)", "@id", id, "@n", "WTO-" + id);
                db.Exec("insert into sqlp_wta_SqlText (ServerId, SqlHash, IsAdHoc, SqlText) values (@id, @h, 1, @t)", "@id", id, "@h", hash, "@t", "select state from orders" + id);
                db.Exec("insert into sqlp_wta_Minutely_Waits (ServerId, IntervalUtc, SqlHash, WaitType, DatabaseName, TotalWaitTimeMs, SampleCount) values (@id, @t, @h, 'LCK_M_X', 'db1', 2500, 1)", "@id", id, "@t", hour.AddMinutes(10), "@h", hash);
            }

            var b = Open("WaitAnalysis.aspx");
            Assert.Contains("orders" + sid, Text(b.Html));
            b.Post("hfExcluded", "WTO-" + sid, "btnToggleCat", "");
            Assert.DoesNotContain("orders" + sid, Text(b.Html));
            Assert.Contains("WTO-" + (sid + 1) + " select state from orders" + (sid + 1) + " LCK_M_X", Text(b.Html));
        }

        [Fact]
        public void IO_analysis_reports_file_reads_writes_and_latency_and_a_reversed_custom_period_gets_its_message()
        {
            string job = MonitoringJob("IOSRV-" + Guid.NewGuid().ToString("N").Substring(0, 6), 0);
            db.Exec("insert into Alert_IO_Stats (JobID, CreateDateTime, DB_Name, File_ID, Num_Of_Reads, Io_Stall_Read_ms, Num_Of_Writes, Io_Stall_Write_ms) values " +
                "(@j, dateadd(minute, -20, getdate()), 'salesdb', 1, 100, 1000, 10, 100), (@j, dateadd(minute, -10, getdate()), 'salesdb', 1, 150, 3000, 30, 500)", "@j", job);

            var b = Open("AnalyseWaits.aspx").Post("__EVENTTARGET", "ctl00$MainContent$DropDownListAlertServer", "DropDownListAlertServer", job);
            Assert.Contains("value=\"salesdb\">salesdb</option>", b.Html);

            b.Post("DropDownListDashboardSinceLastNDay", "Custom Date", "TextBoxStartDate", "2026-02-02 10:00", "TextBoxEndDate", "2026-02-01 10:00", "ButtonAlertReportSubmit", "Submit");
            Assert.Contains("Start date can not be greater than End date , Please correct Date filter criteria.", b.Html);

            // Since yesterday: 50 reads with 2000 ms stall and 20 writes with 400 ms between the two pulls.
            string text = Text(b.Post("DropDownListDashboardSinceLastNDay", "1", "ListBoxListDatabase", "salesdb", "ButtonAlertReportSubmit", "Submit").Html);
            Assert.Contains("Total_Reads Total_Writes Avg_Read_Latency_ms Avg_Write_Latency_ms 50 20 40.00 20.00", text);
            Assert.Contains("Overall latency (ms) salesdb 1 50 40 20 20 34", text);

            // The wait-type popup reads a grid row that this page never binds (GridView_OVERALL_WAIT_DB_LVL): it stays empty.
            Assert.DoesNotContain("Wait Details", Text(b.Get("WaitDurationReportByWaitType.aspx").Html));
        }

        [Fact]
        public void A_server_audit_job_is_created_and_edited_up_to_the_audit_statements_the_stand_in_lacks()
        {
            // The monitored server is the stand-in's master database: the audit exists, no specification yet.
            Master("if object_id('sys.server_audits') is null begin create table sys.server_audits (name nvarchar(128)); insert into sys.server_audits values ('SQLPlanner_ServerAudit'); " +
                "create table sys.server_audit_specifications (server_specification_id int, name nvarchar(128)); create table sys.server_audit_specification_details (server_specification_id int, audit_action_name nvarchar(128)) end; " +
                "delete from sys.server_audit_specifications; delete from sys.server_audit_specification_details");
            string name = "audit " + Guid.NewGuid().ToString("N").Substring(0, 8);

            var server = new System.Data.SqlClient.SqlConnectionStringBuilder(db.ConnectionString);
            var b = Open("Create_Srvr_Lvl_Audit_Job.aspx").Post("TextBoxServer", server.DataSource, "TextBoxUser", server.UserID, "TextBoxPwd", server.Password, "ButtonConnect", "Connect");
            Assert.Contains("FAILED_LOGIN_GROUP", b.Html);
            // With the groups ticked the specification is created on the server: the stand-in has no server audits.
            string connected = b.Html;
            Uri page = b.Url;
            Assert.Contains("does not support CREATE SERVER", b.Post("txtbx_JobName", name, "Button_CreateAudit_Job", "Create Audit Job").Html);
            // With none ticked the page asks for a group and stores no job.
            b.Html = Regex.Replace(connected, "<input [^>]*chkRow[^>]*>", "");
            b.Url = page;
            Assert.Contains("Please Select atleast one or more Audit Group name.", b.Post("txtbx_JobName", name, "TextBoxEmailAddress", "dba@example.org", "Button_CreateAudit_Job", "Create Audit Job").Html);
            Assert.Null(db.Exec("select JobID from JobMaster where JobName = @n", "@n", name));
            string job = Guid.NewGuid().ToString();
            db.Exec("insert into JobMaster (JobID, JobName, JobType, JobExecutionStatusEmailRecepient) values (@j, @n, 21, 'dba@example.org')", "@j", job, "@n", name);
            db.Exec("insert into AuditMe_Cred (AuditMeID, JobID, ServerAddress, UserID, Pwd) values (@j, @j, @s, @u, @p)", "@j", job, "@s", server.DataSource, "@u", server.UserID, "@p", CryptoEngine.Encrypt(server.Password, CryptoEngine.CredentialKey));

            // Edit, opened from the job list: Connect reads the server's specification, which must exist.
            var list = b.Get("DashBoard_Monitored_JobList.aspx");
            string row = Regex.Match(list.Html, "GridView_AudiJobList\\$(ctl\\d+)\\$LinkButtonEditAuditJob(?:(?!LinkButtonEditAuditJob).)*?" + job, RegexOptions.Singleline).Groups[1].Value;
            b = list.Post("__EVENTTARGET", "ctl00$MainContent$GridView_AudiJobList$" + row + "$LinkButtonEditAuditJob");
            Assert.Contains("value=\"" + server.DataSource + "\"", b.Html);
            Assert.Contains("Ensure User has Admin Priviledge, Could not read Server", b.Post("TextBoxPwd", server.Password, "ButtonConnect", "Connect").Html);
            Master("insert into sys.server_audit_specifications values (65536, 'SQLPlanner_ServerAudit_Specification'); insert into sys.server_audit_specification_details values (65536, 'FAILED_LOGIN_GROUP')");
            b.Post("TextBoxPwd", server.Password + "-2", "ButtonConnect", "Connect");
            Assert.Matches("checked=\"checked\"[^>]*>\\s*</td><td>FAILED_LOGIN_GROUP<", b.Html);
            Assert.Contains("value=\"" + name + "\"", b.Html);
            connected = b.Html;
            page = b.Url;
            Assert.Contains("does not support ALTER SERVER", b.Post("txtbx_JobName", name + " v2", "Button_AlterAudit_Job", "Alter").Html);
            b.Html = Regex.Replace(connected, "<input [^>]*chkRow[^>]*>", "");
            b.Url = page;
            Assert.Contains("Please Select atleast one or more Audit Group name.", b.Post("txtbx_JobName", name + " v2", "TextBoxEmailAddress", "sec@example.org", "Button_AlterAudit_Job", "Alter").Html);
            Assert.Equal(name + "|dba@example.org", db.Exec("select JobName + '|' + JobExecutionStatusEmailRecepient from JobMaster where JobID = @j", "@j", job));
        }

        [Fact]
        public void Deleting_an_audit_job_whose_server_cannot_be_reached_still_deletes_the_job_and_its_task()
        {
            string job = Guid.NewGuid().ToString(), task = "SQLMaint_Audit_" + job.Substring(0, 8);
            db.Exec("insert into JobMaster (JobID, JobName, JobType) values (@j, @n, 21)", "@j", job, "@n", "audit " + job.Substring(0, 8));
            db.Exec("insert into AuditMe_Cred (AuditMeID, JobID, ServerAddress, UserID, Pwd) values (@j, @j, '127.0.0.1,1', 'sa', @p)", "@j", job, "@p", CryptoEngine.Encrypt("standin", CryptoEngine.CredentialKey));   // nothing listens on port 1
            db.Exec("insert into ScheduleDetailMaster (JobID, ScheduleName, Sch_Description, Frequency, IsDataPullType) values (@j, @t, 'Pull', '5', 1)", "@j", job, "@t", task);
            Run(Path.Combine(SqlServerFixture.RepoRoot, "stubs", "TaskScheduler", "schtasks"), "/create /sc minute /mo 5 /tn " + task + " /tr \"SQLTaskRunConsoleApp.exe " + job + "\"");

            var list = Open("DashBoard_Monitored_JobList.aspx");
            var b = list.Post("__EVENTTARGET", list.Name("LinkButtonDeleteAudit", job));
            Assert.Contains("Error - SQL Planner Server Audit could not drop on this server due to - ", b.Html);
            Assert.Null(db.Exec("select JobID from JobMaster where JobID = @j", "@j", job));
            Until(() => !File.ReadAllText(SchtasksStore).Contains(task + "\t"));
        }

        [Fact]
        public void Deleting_an_audit_job_reaches_its_server_with_a_stored_password_that_holds_a_semicolon()
        {
            // The server is the stand-in's master database, which holds no audit specification to drop.
            Master("if object_id('sys.server_audits') is null begin create table sys.server_audits (name nvarchar(128)); insert into sys.server_audits values ('SQLPlanner_ServerAudit'); " +
                "create table sys.server_audit_specifications (server_specification_id int, name nvarchar(128)); create table sys.server_audit_specification_details (server_specification_id int, audit_action_name nvarchar(128)) end; " +
                "delete from sys.server_audit_specifications; delete from sys.server_audit_specification_details");
            var server = new System.Data.SqlClient.SqlConnectionStringBuilder(db.ConnectionString);
            string job = Guid.NewGuid().ToString();
            db.Exec("insert into JobMaster (JobID, JobName, JobType) values (@j, @n, 21)", "@j", job, "@n", "audit " + job.Substring(0, 8));
            db.Exec("insert into AuditMe_Cred (AuditMeID, JobID, ServerAddress, UserID, Pwd) values (@j, @j, @s, @u, @p)", "@j", job, "@s", server.DataSource, "@u", server.UserID, "@p", CryptoEngine.Encrypt("audit;secret", CryptoEngine.CredentialKey));

            var list = Open("DashBoard_Monitored_JobList.aspx");
            var b = list.Post("__EVENTTARGET", list.Name("LinkButtonDeleteAudit", job));
            Assert.DoesNotContain("could not drop on this server", b.Html);
            Assert.Null(db.Exec("select JobID from JobMaster where JobID = @j", "@j", job));
        }

        [Fact]
        public void Audit_reports_count_a_jobs_events_per_server_user_and_action_and_the_popup_lists_and_filters_them()
        {
            string job = Guid.NewGuid().ToString(), server = "AUD-" + job.Substring(0, 8);
            db.Exec("insert into JobMaster (JobID, JobName, JobType) values (@j, 'audit report', 21)", "@j", job);
            db.Exec("insert into AuditMe_Cred (AuditMeID, JobID, ServerAddress, UserID) values (@j, @j, @s, 'sa')", "@j", job, "@s", server);
            foreach (var e in new[] { Tuple.Create(30, "LGIF", "SL", "mallory", ""), Tuple.Create(20, "LGIF", "SL", "mallory", ""), Tuple.Create(10, "CR", "U", "owner1", "salesdb") })
                db.Exec("insert into Audit_Srvr_Lvl_Event (JobID, Event_Time, Action_ID, Succeeded, Class_Type, Server_Principal_Name, Database_Name, Object_Name, Statement) values (@j, dateadd(minute, -@m, getdate()), @a, 0, @c, @u, @d, '', '')",
                    "@j", job, "@m", e.Item1, "@a", e.Item2, "@c", e.Item3, "@u", e.Item4, "@d", e.Item5);

            // Per server: 2 users, 2 actions, 3 events; the chart counts them per action.
            var b = Open("Audit_Report_Overall.aspx");
            Assert.Contains(server + " 2 2 3 ", Text(b.Html));
            Assert.Contains(server + " LOGIN FAILED 2 " + server + " CREATE 1", Text(b.Html));

            // Users of the server, then the details of one user and action in the popup the page opens.
            b.Post(Regex.Match(b.Html, "<td>" + server + "</td>(?:(?!</tr>).)*?name=\"([^\"]*ButtonUserLevel)\"", RegexOptions.Singleline).Groups[1].Value, "Users");
            Assert.Matches("mallory LOGIN FAILED 2 [^ ]+ [^ ]+ owner1 CREATE 1 ", Text(b.Html));
            b.Post(Regex.Match(b.Html, "<td>owner1</td>(?:(?!</tr>).)*?name=\"([^\"]*ButtonDetails)\"", RegexOptions.Singleline).Groups[1].Value, "Details");
            Assert.Contains("window.open('Audit_Rpt_Usr_Lvl_Details_Popup.aspx'", b.Html);
            string popup = Text(b.Get("Audit_Rpt_Usr_Lvl_Details_Popup.aspx").Html);
            Assert.Contains("Server - '" + server + "' - User and Action level Detailed Audit Report", popup);
            Assert.Matches("owner1\\W+CREATE TABLE salesdb", popup);
            Assert.DoesNotContain("mallory LOGIN FAILED", popup.Substring(popup.IndexOf("event_time")));

            // Apply Filter needs a user, an action and a database; then it lists the chosen ones.
            string html = b.Html;
            b.Html = Regex.Replace(html, "<select [^>]*ListBoxUser.*?</select>", "", RegexOptions.Singleline);
            Assert.Contains("Please choose one or more Users, Action Name and  Database Names.", b.Post("Button_ApplyFilter", "Apply Filter").Html);
            b.Html = html;
            string filtered = Text(b.Post("ListBoxUser", "owner1", "ListBoxActions", "CREATE", "ListBoxListDatabase", "salesdb", "Button_ApplyFilter", "Apply Filter").Html);
            Assert.Contains("Server - '" + server + "' - User and Action level Audit Report", filtered);
            Assert.Matches("owner1\\W+CREATE TABLE salesdb", filtered);
        }

        [Fact]
        public void Audit_report_for_a_custom_period_of_today_as_plain_dates_counts_todays_events()
        {
            string job = Guid.NewGuid().ToString(), server = "AUDC-" + job.Substring(0, 8), today = (string)db.Exec("select convert(varchar(10), getdate(), 120)");
            db.Exec("insert into JobMaster (JobID, JobName, JobType) values (@j, 'audit report', 21)", "@j", job);
            db.Exec("insert into AuditMe_Cred (AuditMeID, JobID, ServerAddress, UserID) values (@j, @j, @s, 'sa')", "@j", job, "@s", server);
            db.Exec("insert into Audit_Srvr_Lvl_Event (JobID, Event_Time, Action_ID, Succeeded, Class_Type, Server_Principal_Name, Database_Name, Object_Name, Statement) values (@j, getdate(), 'LGIF', 0, 'SL', 'mallory', '', '', '')", "@j", job);

            var b = Open("Audit_Report_Overall.aspx").Post("DropDownListDashboardSinceLastNDay", "Custom Date", "TextBoxStartDate", today, "TextBoxEndDate", today, "ButtonAuditReportSubmit", "Submit");
            Assert.Contains(server + " 1 1 1 ", Text(b.Html));
        }

        [Fact]
        public void Long_queries_sum_a_days_executions_per_plan_and_the_plan_link_downloads_the_stored_plan_or_says_it_is_gone()
        {
            string job = MonitoringJob("LQ-" + Guid.NewGuid().ToString("N").Substring(0, 6), 0), db1 = "lq" + job.Substring(0, 8);
            foreach (var q in new[] { Tuple.Create(30, 2.5, 1000, "0600AB", "<ShowPlanXML>orders</ShowPlanXML>", 1), Tuple.Create(20, 1.5, 500, "0600AB", "<ShowPlanXML>orders</ShowPlanXML>", 1), Tuple.Create(10, 0.5, 10, "0600CD", (string)null, 0) })
                db.Exec("insert into Alert_LongRunningQuery_Monitoring_ExEv (JobID, Qry_event_name, QueryCompletedEndDatetime, CPU_Time_Sec, duration, logical_reads, physical_reads, writes, row_count, _object_name, _statement, _database_name, plan_handle, Query_plan, IMPLICIT_CONVERSIONS_Found, INDEX_SCAN_Found, Missing_INDEX_Found) " +
                    "values (@j, 'sql_batch_completed', dateadd(minute, -@m, getdate()), @cpu, @cpu * 2, @r, 1, 0, 5, 'usp_orders', 'select * from orders', @d, @p, @plan, @ic, 0, 0)",
                    "@j", job, "@m", q.Item1, "@cpu", q.Item2, "@r", q.Item3, "@p", q.Item4, "@plan", q.Item5, "@ic", q.Item6, "@d", db1);

            var b = Open("AnalyseLongQueries.aspx").Post("DropDownListAlertServer", job, "DropDownListDashboardSinceLastNDay", "1", "ButtonAlertReportSubmit", "Submit");
            string text = Text(b.Html);
            Assert.Contains("sql_batch_completed " + db1 + " usp_orders select * from orders 2 4 8 1500 2 0 10 0600AB True False False", text);
            Assert.Contains("sql_batch_completed " + db1 + " usp_orders select * from orders 1 0.5 1 10 1 0 5 0600CD False False False", text);

            var links = Regex.Matches(b.Html, "href=\"(QryExecPlan.aspx[^\"]*)\"");
            // The attachment is the stored plan (Mono's Response.End may let the page's markup follow it).
            Assert.StartsWith("<ShowPlanXML>orders</ShowPlanXML>", b.Get(WebUtility.HtmlDecode(links[0].Groups[1].Value)).Html);
            Assert.Contains("Execution Plan was not found in SQL Server Cache", b.Get(WebUtility.HtmlDecode(links[1].Groups[1].Value)).Html);
        }

        [Fact]
        public void Long_queries_over_the_last_days_apply_the_chosen_CPU_time_filter()
        {
            string job = MonitoringJob("LQF-" + Guid.NewGuid().ToString("N").Substring(0, 6), 0);
            foreach (double cpu in new[] { 2.5, 0.5 })
                db.Exec("insert into Alert_LongRunningQuery_Monitoring_ExEv (JobID, Qry_event_name, QueryCompletedEndDatetime, CPU_Time_Sec, duration, logical_reads, physical_reads, writes, row_count, _object_name, _statement, _database_name, plan_handle, IMPLICIT_CONVERSIONS_Found, INDEX_SCAN_Found, Missing_INDEX_Found) " +
                    "values (@j, 'sql_batch_completed', dateadd(minute, -10, getdate()), @cpu, @cpu, 1, 0, 0, 1, 'usp_orders', @st, 'salesdb', @st, 0, 0, 0)", "@j", job, "@cpu", cpu, "@st", "select cpu " + cpu);

            string text = Text(Open("AnalyseLongQueries.aspx").Post("DropDownListAlertServer", job, "DropDownListDashboardSinceLastNDay", "1", "TextBoxCPUDuration", "1", "ButtonAlertReportSubmit", "Submit").Html);
            Assert.Contains("select cpu 2.5", text);
            Assert.DoesNotContain("select cpu 0.5", text);
        }

        [Fact]
        public void Query_detail_shows_a_statements_text_latest_plan_findings_and_statistics_and_downloads_the_plan()
        {
            long sid = new Random().Next(100000, int.MaxValue);
            byte[] hash = Guid.NewGuid().ToByteArray().Take(8).ToArray(), planHash = { 0xA1, 0xB2, 0xC3, 0xD4, 0, 0, 0, 9 };
            string hex = "0x" + BitConverter.ToString(hash).Replace("-", "");
            db.Exec("insert into sqlp_wta_SqlText (ServerId, SqlHash, IsAdHoc, SqlText) values (@s, @h, 1, 'select * from orders where id = @p')", "@s", sid, "@h", hash);
            db.Exec("insert into sqlp_wta_QueryPlans (ServerId, SqlHash, PlanHash, Findings, PlanXml, LastSeenUtc) values (@s, @h, @h, 'Scan', '<old/>', dateadd(day, -1, getutcdate()))", "@s", sid, "@h", hash);
            db.Exec("insert into sqlp_wta_QueryPlans (ServerId, SqlHash, PlanHash, Findings, MissingIndexDdl, PlanXml, LastSeenUtc) values (@s, @h, @ph, 'MissingIndex:85;ImplicitConversion', 'CREATE INDEX ix_orders_id ON orders (id)', '<ShowPlanXML>new</ShowPlanXML>', getutcdate())",
                "@s", sid, "@h", hash, "@ph", planHash);
            db.Exec("insert into sqlp_wta_QueryStats (ServerId, SqlHash, IntervalUtc, ExecutionCount, TotalWorkerTimeMs, TotalElapsedTimeMs, TotalLogicalReads) values (@s, @h, dateadd(hour, -1, getutcdate()), 1, 1, 1, 1), (@s, @h, getutcdate(), 4, 1000, 2000, 10000)", "@s", sid, "@h", hash);

            var b = Open("QueryDetail.aspx?server=" + sid + "&hash=0x12");
            Assert.Contains("Invalid or missing parameters.", b.Html);

            string text = Text(b.Get("QueryDetail.aspx?server=" + sid + "&hash=" + hex).Html);
            Assert.Contains("Query " + hex + " select * from orders where id = @p Plan Plan hash: 0xA1B2C3D400000009 Missing index (85%) Implicit conversion", text);
            Assert.Contains("CREATE INDEX ix_orders_id ON orders (id)", text);
            Assert.Contains("Executions 4 Worker time (ms) 1,000 250.00 Elapsed time (ms) 2,000 500.00 Logical reads 10,000 2,500", text);
            Assert.Equal("<ShowPlanXML>new</ShowPlanXML>", b.Post("btnDownloadPlan", "Download plan (.sqlplan)").Html);
        }

        [Fact]
        public void Alert_log_reports_show_a_jobs_CPU_samples_of_alerted_hours_its_connectivity_and_its_error_log()
        {
            string job = MonitoringJob("QSP-" + Guid.NewGuid().ToString("N").Substring(0, 6), 0);
            DateTime at = DateTime.Now.AddHours(-1);
            db.Exec("insert into AlertMe_Threshold_Definition (JobID, CategoryName, Parameter1, Parameter2, ThresholdRequired) values (@j, 'CPU', '80', '5', 1)", "@j", job);
            db.Exec("insert into Alert_Session_Data_Found (JobID, DataPulledAtDateTime, Dismiss) values (@j, @t, 0)", "@j", job, "@t", at);
            db.Exec("insert into Alert_CPU_Usage (JobID, SQLCPU_Usage, Idle_CPU_Percent, IdleCPU_Usage, EventDateTime, CreateDateTime, ThresholdCategoryName) values (@j, 91, 4, 5, @t, @t, 'CPU')", "@j", job, "@t", at);
            db.Exec("insert into Alert_SQL_Server_Connectivity (JobID, ServerConnected, Descriptions, CreateDateTime) values (@j, 0, 'login timeout', @t)", "@j", job, "@t", at);
            db.Exec("insert into Alert_SQL_Error_Log (JobID, LogDate, Descriptions) values (@j, @t, 'Error: 823, Severity: 24'), (@j, @t, 'This is an informational message only.')", "@j", job, "@t", at);

            string text = Text(Open("QuestSQLPlanner.aspx").Post("DropDownListAlertServer", job, "DropDownListDashboardSinceLastNDays", "1", "ButtonAlertReportSubmit", "Submit").Html);
            Assert.Matches(job + " 91 4 5 [^A-Z]+ CPU 80 5 ", text);
            Assert.Contains("Server Not Reachable. login timeout", text);
            Assert.Contains("Error: 823, Severity: 24", text);
            Assert.DoesNotContain("informational message only", text);
        }

        [Fact]
        public void The_audit_and_report_index_pages_link_their_pages_and_the_procedure_trend_popup_without_an_opener_stays_empty()
        {
            var b = Open("Analyse_SQL_Srvr_Audit_Dashboard.aspx");
            Assert.Contains("href=\"Create_Srvr_Lvl_Audit_Job.aspx\"", b.Html);
            Assert.Contains("href=\"Audit_Report_Overall.aspx\"", b.Html);
            Assert.Contains("<a href=\"AnalyseLongQueries.aspx\">Long Running Queries</a>", b.Get("Analytical_Report_List.aspx").Html);
            // No page sets the grid row that AnalyseSpecific_StProc_Popup reads (Session["GridView_SP_LVL_TREND_RPT"]).
            Assert.Matches("<h3 id=\"SpecificWaitTypeName\"></h3>", b.Get("AnalyseSpecific_StProc_Popup.aspx").Html);
        }
    }
}
