using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MySQLBackupWebApp;
using Xunit;
using static Tests.WebAppFixture;

namespace Tests
{
    /// <summary>
    /// Starts the web application the way the README does (start-web.sh) on a free port; the SQL
    /// Server stand-in of the "sql" collection already listens on 1433, so the script uses it.
    /// </summary>
    public class WebAppFixture : IDisposable
    {
        public readonly int Port;

        public WebAppFixture()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            string output = Script("start");
            Assert.Contains("http://127.0.0.1:" + Port + "/", output);
        }

        public static string Run(string file, string args)
        {
            var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0)
            {
                throw new InvalidOperationException(file + " " + args + " failed: " + output);
            }
            return output;
        }

        /// <summary>The file where the Task Scheduler stand-in keeps the tasks (start-web.sh's default).</summary>
        public static string SchtasksStore => Environment.GetEnvironmentVariable("SCHTASKS_STORE") ?? "/tmp/sqlplanner/schtasks/tasks.tsv";

        /// <summary>Waits up to ten seconds for the condition, then asserts it.</summary>
        public static void Until(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        private string Script(string action) => Run("bash", "\"" + Path.Combine(SqlServerFixture.RepoRoot, "start-web.sh") + "\" " + action + " " + Port);

        public void Dispose() => Script("stop");
    }

    /// <summary>A browser: one cookie container, forms posted with their hidden fields. (System.Net's
    /// WebUtility, not System.Web's HttpUtility: under Mono the latter hooks the process's configuration
    /// to web configuration, and App.config's connection string is then gone.)</summary>
    public class Browser
    {
        private readonly string root;
        public readonly CookieContainer Cookies = new CookieContainer();
        public Uri Url;
        public string Html;

        public Browser(int port)
        {
            root = "http://127.0.0.1:" + port + "/";
        }

        public Browser Get(string page, bool follow = true) => Send(page, null, follow);

        /// <summary>Posts the form of the page last read as a browser does: its hidden and text fields, checked boxes and
        /// selected options, then these fields (name, value, ...); a name without '$' is a control's ID, found in the page.</summary>
        public Browser Post(params string[] fields)
        {
            var form = new System.Collections.Generic.Dictionary<string, string>();
            foreach (Match m in Regex.Matches(Html, "<input ([^>]*)>"))
            {
                string a = m.Groups[1].Value, type = Attr(a, "type") ?? "text", name = Attr(a, "name");
                if (name != null && (type == "hidden" || type == "text" || type == "password" || ((type == "checkbox" || type == "radio") && a.Contains("checked"))))
                    form[name] = WebUtility.HtmlDecode(Attr(a, "value") ?? (type == "checkbox" ? "on" : ""));
            }
            foreach (Match m in Regex.Matches(Html, "<select ([^>]*)>(.*?)</select>", RegexOptions.Singleline))
            {
                Match option = Regex.Match(m.Groups[2].Value, "<option selected=\"selected\" value=\"([^\"]*)\"");
                option = option.Success ? option : Regex.Match(m.Groups[2].Value, "<option[^>]* value=\"([^\"]*)\"");
                if (option.Success) form[Attr(m.Groups[1].Value, "name")] = WebUtility.HtmlDecode(option.Groups[1].Value);
            }
            foreach (Match m in Regex.Matches(Html, "<textarea ([^>]*)>(.*?)</textarea>", RegexOptions.Singleline))
                form[Attr(m.Groups[1].Value, "name")] = WebUtility.HtmlDecode(m.Groups[2].Value.TrimStart('\r', '\n'));
            for (int i = 0; i < fields.Length; i += 2)
            {
                form[Name(fields[i])] = fields[i + 1];
            }
            return Send(Url.AbsolutePath.TrimStart('/') + Url.Query, string.Join("&", form.Select(f => f.Key + "=" + WebUtility.UrlEncode(f.Value))), true);
        }

        /// <summary>The page's __VIEWSTATE as text: readable unless the page encrypts its view state.</summary>
        public string ViewStateText => Encoding.UTF8.GetString(Convert.FromBase64String(Regex.Match(Html, "id=\"__VIEWSTATE\" value=\"([^\"]*)\"").Groups[1].Value));

        /// <summary>The posted name of a control of the page last read (its ID, or the name itself); with rowText, of the
        /// control in the first table row that shows that text.</summary>
        public string Name(string id, string rowText = null)
        {
            if (id.Contains("$") || id.StartsWith("__")) return id;
            string html = rowText == null ? Html : Regex.Match(Html, "<tr[^>]*>(?:(?!</tr>).)*?" + Regex.Escape(rowText) + ".*?</tr>", RegexOptions.Singleline).Value;
            Match m = Regex.Match(html, "(?:name=\"|__doPostBack\\((?:'|&#39;))([^\"'&]*\\$" + Regex.Escape(id) + ")(?:\"|'|&#39;)");
            return m.Success ? m.Groups[1].Value : id;
        }

        private static string Attr(string attributes, string name)
        {
            Match m = Regex.Match(attributes, "(?:^|\\s)" + name + "=\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : null;
        }

        private Browser Send(string page, string body, bool follow)
        {
            var req = (HttpWebRequest)WebRequest.Create(root + page);
            req.CookieContainer = Cookies;
            req.AllowAutoRedirect = follow;
            if (body != null)
            {
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                using (Stream s = req.GetRequestStream())
                {
                    s.Write(bytes, 0, bytes.Length);
                }
            }
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var reader = new StreamReader(resp.GetResponseStream()))
            {
                Url = follow ? resp.ResponseUri : new Uri(new Uri(root), resp.Headers["Location"] ?? page);
                Html = reader.ReadToEnd();
            }
            return this;
        }

        public Browser LogIn(string user, string password) =>
            Get("Login.aspx").Post("TextBoxUserName", user, "TextBoxPassword", password, "ButtonLogin", "Login");

        /// <summary>Logs in as the administrator that Database/900_Seed.sql stores.</summary>
        public Browser LogInAsAdmin() => LogIn("admin", "SqlPlanner-Admin1");
    }

    [Collection("sql")]
    public class WebAppTests : IClassFixture<WebAppFixture>
    {
        private readonly SqlServerFixture db;
        private readonly WebAppFixture web;

        public WebAppTests(SqlServerFixture db, WebAppFixture web)
        {
            this.db = db;
            this.web = web;
        }

        [Fact]
        public void A_page_asked_for_without_a_session_sends_the_user_to_Login()
        {
            var b = new Browser(web.Port).Get("Menu.aspx", follow: false);
            Assert.Equal("/Login.aspx", b.Url.AbsolutePath);
            Assert.Contains("ReturnUrl=%2fMenu.aspx", b.Url.Query);
        }

        [Fact]
        public void A_wrong_password_is_refused_with_the_page_message()
        {
            var b = new Browser(web.Port).LogIn("admin", "not the password");
            Assert.Equal("/Login.aspx", b.Url.AbsolutePath);
            Assert.Contains(Login.LoginFailedMessage, b.Html);
            Assert.Equal("/Login.aspx", b.Get("Menu.aspx").Url.AbsolutePath);
        }

        [Fact]
        public void The_seeded_administrator_stores_a_user_on_Settings_who_logs_in()
        {
            // With no job the dashboard first writes the trial's install date with the licence key as the code
            // writes it, which TripleDES rejects: the licence step stays in force, and the help page is served alone.
            db.Exec("delete from JobMaster");
            var admin = new Browser(web.Port).LogInAsAdmin();
            Assert.Equal("/CustomError.aspx", admin.Url.AbsolutePath);
            Assert.Contains("Specified key is not a valid size for this algorithm.", admin.Html);
            Assert.Contains("Settings.aspx", admin.Get("Help_WhereToStartFrom.aspx").Html);

            // Settings' Users tab: a short password gets its message, then the user is stored.
            admin.Get("Settings.aspx").Post("TextBoxUserID", "operator1", "TextBoxPwd", "ab", "TextBoxEmail", "op@example.org", "ButtonCreateUser", "Create User");
            Assert.Contains("Please enter Password with more than 3 characters.", admin.Html);
            admin.Post("TextBoxUserID", "operator1", "TextBoxPwd", "op-secret", "TextBoxEmail", "op@example.org", "ButtonCreateUser", "Create User");
            Assert.Contains("operator1 User successfully created.", admin.Html);

            // The user logs in and reaches the page asked for.
            var user = new Browser(web.Port).Get("Menu.aspx").Post("TextBoxUserName", "operator1", "TextBoxPassword", "op-secret", "ButtonLogin", "Login");
            Assert.Equal("/Menu.aspx", user.Url.AbsolutePath);
            Assert.Contains("operator1", user.Html);
        }

        [Fact]
        public void The_master_logout_ends_the_session()
        {
            var b = new Browser(web.Port).Get("Menu.aspx").Post("TextBoxUserName", "admin", "TextBoxPassword", "SqlPlanner-Admin1", "ButtonLogin", "Login");
            Assert.Equal("/Menu.aspx", b.Url.AbsolutePath);

            b.Post("__EVENTTARGET", b.Name("LinkButton1"));
            Assert.Equal("/Login.aspx", b.Url.AbsolutePath);
            Assert.Equal("/Login.aspx", b.Get("Menu.aspx").Url.AbsolutePath);
        }

        [Fact]
        public void An_error_raised_in_a_page_shows_on_CustomError()
        {
            // Request validation raises HttpRequestValidationException in Login.aspx for markup typed as the user name.
            var b = new Browser(web.Port).LogIn("<b>bold</b>", "x");
            Assert.Equal("/CustomError.aspx", b.Url.AbsolutePath);
            Assert.Contains("A potentially dangerous Request.Form value was detected", b.Html);
            Assert.Contains("&lt;b&gt;bold&lt;/b&gt;", b.Html);
        }

        [Fact]
        public void SchedulerCommand_creates_changes_and_deletes_tasks_through_the_Task_Scheduler_stand_in()
        {
            string store = Path.Combine(Path.GetTempPath(), "backend-tests", "schtasks-" + Guid.NewGuid().ToString("N"), "tasks.tsv");
            Environment.SetEnvironmentVariable("SCHTASKS_STORE", store);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(SqlServerFixture.RepoRoot, "stubs", "TaskScheduler") + ":" + Environment.GetEnvironmentVariable("PATH"));
            Func<string> task = () => File.Exists(store) ? File.ReadAllText(store) : "";

            SchedulerCommand.Schedule_CreateJob("Backup job 1", "/opt/SQLTaskRunConsoleApp.exe", "JOB-1", "", "10:30", "DAILY", "ONCE", "", "", "00:00", "2");
            Until(() => task().StartsWith("Backup job 1\tEnabled\tDAILY\t2\t10:30\t"));
            Assert.Contains("\"/opt/SQLTaskRunConsoleApp.exe\"JOB-1", task());

            SchedulerCommand.Schedule_DisableJob("Backup job 1");
            Until(() => task().StartsWith("Backup job 1\tDisabled\t"));
            string query = WebAppFixture.Run("schtasks", "/query /tn \"Backup job 1\" /fo LIST /v");
            Assert.Contains("Task To Run:                          \"/opt/SQLTaskRunConsoleApp.exe\"JOB-1", query);

            SchedulerCommand.Schedule_DeleteJob("Backup job 1");
            Until(() => task() == "");
            Assert.Throws<InvalidOperationException>(() => WebAppFixture.Run("schtasks", "/query /tn \"Backup job 1\""));
        }

        [Fact]
        public void A_one_time_task_is_created_for_the_chosen_start_date()
        {
            string store = Path.Combine(Path.GetTempPath(), "backend-tests", "schtasks-" + Guid.NewGuid().ToString("N"), "tasks.tsv");
            Environment.SetEnvironmentVariable("SCHTASKS_STORE", store);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(SqlServerFixture.RepoRoot, "stubs", "TaskScheduler") + ":" + Environment.GetEnvironmentVariable("PATH"));
            Func<string> task = () => File.Exists(store) ? File.ReadAllText(store) : "";

            // As CreateSchedule passes a one-time schedule: the calendar's short date and the time.
            string day = DateTime.Today.AddDays(3).ToShortDateString();
            SchedulerCommand.Schedule_CreateJob("Backup once", "/opt/SQLTaskRunConsoleApp.exe", "JOB-2", day, "10:30", "ONCE", "", "", "1", "", "");
            Until(() => task().StartsWith("Backup once\tEnabled\tONCE\t1\t10:30\t"));
            Assert.Contains("/st 10:30 /sd " + day + " /tn", task());
        }

        [Fact]
        public void Both_log_pages_list_the_runs_of_the_end_day()
        {
            string job = Guid.NewGuid().ToString(), name = "idx " + job.Substring(0, 8), address = "SQL-" + job.Substring(0, 8);
            db.Exec("insert into JobMaster (JobID, JobName, JobDescription, JobType, IsDeleted) values (@id, @n, 'index job', 3, 0)", "@id", job, "@n", name);
            db.Exec("insert into Index_Shrink_Stats (JobID, ServerAddress, UserID, PWD, DBName, CreatedDateTime, SQLCommand) values (@id, @s, 'sa', '', 'Sales', getdate(), '')", "@id", job, "@s", address);
            db.Exec("insert into JobLog (LogFileID, JobID, LogDescription, JobExecutionStartDatetime, JobExecutionEndDatetime, JobExecutionSuccessOrFail, CreateDatetime) values (@l, @id, 'rebuilt today', @at, @at, 1, @at)",
                "@l", Guid.NewGuid().ToString(), "@id", job, "@at", DateTime.Now);

            // DBLogMngmt's first load fills the last 30 days up to today.
            var b = new Browser(web.Port).LogInAsAdmin().Get("DBLogMngmt.aspx").Post("ListBoxListJobName", job, "ButtonShowLog", "Show Log");
            Assert.Contains("rebuilt today", b.Html);

            b.Get("JobExecLog.aspx").Post("__EVENTTARGET", b.Name("ListBoxListServerNames"), "ListBoxListServerNames", address);
            b.Post("ListBoxListServerNames", address, "ListBoxListJobName", job, "TextBoxStartDate", DateTime.Today.AddDays(-1).ToShortDateString(),
                "TextBoxEndDate", DateTime.Today.ToShortDateString(), "ButtonShowLog", "Show Log");
            Assert.Contains("rebuilt today", b.Html);
        }

        [Fact]
        public void A_weekly_schedule_without_a_day_asks_for_one()
        {
            string job = Guid.NewGuid().ToString(), name = "idx " + job.Substring(0, 8);
            db.Exec("insert into JobMaster (JobID, JobName, JobDescription, JobType, IsDeleted) values (@id, @n, 'index job', 3, 0)", "@id", job, "@n", name);
            db.Exec("insert into Index_Shrink_Stats (JobID, ServerAddress, UserID, PWD, DBName, CreatedDateTime, SQLCommand) values (@id, 'SQL-IDX', 'sa', '', 'Sales', getdate(), '')", "@id", job);

            var b = new Browser(web.Port).LogInAsAdmin().Get("DashBoard_Monitored_JobList.aspx");
            b.Post("__EVENTTARGET", b.Name("LinkButtonSchedule", name), "__EVENTARGUMENT", "");
            Assert.Equal("/CreateSchedule.aspx", b.Url.AbsolutePath);
            b.Post("__EVENTTARGET", "ctl00$MainContent$RadioButtonWeekly", "ScheduleType", "RadioButtonWeekly")
             .Post("__EVENTTARGET", "ctl00$MainContent$RadioButtonWeeklyOccurOnce", "WeeklyOccur", "RadioButtonWeeklyOccurOnce");
            // No day ticked: a browser posts nothing for the list box.
            b.Html = Regex.Replace(b.Html, "<select [^>]*WeekdaysList.*?</select>", "", RegexOptions.Singleline);
            b.Post("timeformat24Hour_weekly", "22:15", "ButtonSubmit", "Submit");
            Assert.Contains("Please select at least one day of the week.", b.Html);
            Assert.Equal(0L, Convert.ToInt64(db.Exec("select count(*) from ScheduleDetailMaster where JobID = @id", "@id", job)));
        }

        // Page methods, in-process (the dashboard's against the view and function of Database/150_Pages_Dashboards.sql).
        [Fact]
        public void The_SQL_Server_dashboard_CPU_trend_sums_the_samples_of_each_minute()
        {
            string job = Guid.NewGuid().ToString();
            db.Exec("insert into JobMaster (JobID, JobName, JobType) values (@id, 'cpu trend', 8)", "@id", job);
            db.Exec("insert into AlertMe (JobID, ServerAddress) values (@id, 'SQL01')", "@id", job);
            DateTime minute = DateTime.Now.AddHours(-1).Date.AddHours(DateTime.Now.AddHours(-1).Hour);
            foreach (var sample in new[] { Tuple.Create(10, 5, 5), Tuple.Create(20, 5, 40), Tuple.Create(30, 0, 70) })
            {
                DateTime at = minute.AddSeconds(sample.Item3);
                db.Exec("insert into Alert_CPU_Usage (JobID, SQLCPU_Usage, Idle_CPU_Percent, EventDateTime, CreateDateTime) values (@id, @sql, @other, @at, @at)",
                    "@id", job, "@sql", sample.Item1, "@other", sample.Item2, "@at", at);
            }

            var points = SQL_Srvr_Dashboard.GetCpuUsageTrend(job);

            Assert.Equal(new[] { 40, 30 }, points.Select(p => p.TotalCpu));
            Assert.Equal(minute.AddMinutes(1), Convert.ToDateTime(points[1].EventTime));
        }

        [Fact]
        public void The_process_trend_averages_CPU_and_memory_and_sums_network_per_minute_of_one_server()
        {
            string server = Guid.NewGuid().ToString();
            DateTime minute = new DateTime(2026, 3, 1, 10, 15, 0);
            foreach (var s in new[] { Tuple.Create(server, 10.0, 20.0, 1.5, 5), Tuple.Create(server, 30.0, 40.0, 2.5, 50), Tuple.Create(server, 50.0, 60.0, 1.0, 65), Tuple.Create("other", 90.0, 90.0, 9.0, 10) })
            {
                db.Exec("insert into Srvr_Process_by_Memory_Performance (ServerGuid, ProcessName, CPU_Percent, Memory_Percent, Network_MB, Timestamp) values (@g, 'trendproc', @c, @m, @n, @t)",
                    "@g", s.Item1, "@c", s.Item2, "@m", s.Item3, "@n", s.Item4, "@t", minute.AddSeconds(s.Item5));
            }

            object trend = ProcessTrendModal.GetTrendData("trendproc", server, "2026-03-01 10:00:00", "2026-03-01 11:00:00");
            Func<string, object> get = name => trend.GetType().GetProperty(name).GetValue(trend);

            Assert.Equal(true, get("Success"));
            Assert.Equal(new[] { "2026-03-01 10:15", "2026-03-01 10:16" }, (System.Collections.Generic.List<string>)get("Timestamps"));
            Assert.Equal(new[] { 20m, 50m }, (System.Collections.Generic.List<decimal>)get("CPU"));
            Assert.Equal(new[] { 30m, 60m }, (System.Collections.Generic.List<decimal>)get("Memory"));
            Assert.Equal(new[] { 4m, 1m }, (System.Collections.Generic.List<decimal>)get("Network"));
        }

    }
}
