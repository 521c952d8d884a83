using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using MySQLBackupWebApp;
using Xunit;
using static Tests.WebAppFixture;

namespace Tests
{
    /// <summary>
    /// The backup, restore, scripting, index and job administration pages through the web application. The monitored
    /// SQL Server is the stand-in: a catalog of its own whose sys.databases lists the databases the pages show.
    /// </summary>
    [Collection("sql")]
    public class PagesBackupJobsTests : IClassFixture<WebAppFixture>
    {
        private const string M = "ctl00$MainContent$";
        private const string WebLog = "/tmp/sqlplanner/log/";   // LogFilePath of Web.config and of 003's App.config
        private readonly SqlServerFixture db;
        private readonly WebAppFixture web;
        private readonly SqlConnectionStringBuilder server;

        public PagesBackupJobsTests(SqlServerFixture db, WebAppFixture web)
        {
            this.db = db;
            this.web = web;
            server = new SqlConnectionStringBuilder(db.ConnectionString);
        }

        [Fact]
        public void A_backup_job_stored_as_the_wizard_stores_it_is_listed_shown_and_run_now_with_its_JobID()
        {
            // The wizard itself stops at the licence read, as it should.
            var b = new Browser(web.Port).LogInAsAdmin().Get("Default.aspx");
            Assert.Equal("/CustomError.aspx", b.Url.AbsolutePath);
            Assert.Contains("Input string was not in a correct format.", b.Html);

            string address = "SQL-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string job = SchtasksStoreBackupJob(out string name, "Sales", address);
            b.Get("DashBoard_Monitored_JobList.aspx").Post("__EVENTTARGET", b.Name("DropDownList_ServersList"), "DropDownList_ServersList", address);
            Assert.Single(Regex.Matches(b.Html, ">Execute now<").Cast<Match>());   // the server's one job
            b.Post("__EVENTTARGET", b.Name("LinkButtonJobInfo", name), "__EVENTARGUMENT", "");
            Assert.Contains("Server = " + address + ", Database = Sales, Backup Type = FULL, storagetype = SERVER_DISK, Backup file Location = /var/backups/", b.Html);

            string console = Path.Combine(WebLog, "Schedule_Log_GlobalErr" + DateTime.Today.ToString("MM-dd-yyyy") + ".txt");
            Func<int> stops = () => File.Exists(console) ? Regex.Matches(File.ReadAllText(console), "SQLTaskRunConsoleApp.Program.Main").Count : 0;
            int before = stops();
            var started = System.Threading.Tasks.Task.Run(() => Until(() => Directory.GetDirectories("/proc").Any(p => Read(p + "/cmdline").Contains("SQLTaskRunConsoleApp.exe\0" + job))));
            b.Post("__EVENTTARGET", b.Name("LinkButtonExecNow", name), "__EVENTARGUMENT", "");
            Assert.Contains("Selected Backup Job has successfully Started and Executing..", b.Html);
            Assert.Equal("Running in background..", db.Exec("select JobRunningStatus from JobMaster where JobID = @id", "@id", job));
            started.Wait();   // the console program ran with the JobID and stopped at its licence gate
            Until(() => stops() > before);
            Assert.Contains(name + " On Demand Backup initiated", File.ReadAllText(Path.Combine(WebLog, "WebAppLog-" + name + "-" + DateTime.Today.ToString("MM-dd-yyyy") + ".txt")));
        }

        [Fact]
        public void Editing_a_backup_job_stores_the_chosen_database_type_and_password_and_its_backup_folder()
        {
            string catalog = MonitoredServer("Sales", "Archive");
            string job = SchtasksStoreBackupJob(out string name, "Sales");
            var b = new Browser(web.Port).LogInAsAdmin().Get("DashBoard_Monitored_JobList.aspx");
            b.Post("__EVENTTARGET", b.Name("LinkButtonEditJob", name), "__EVENTARGUMENT", "");
            Assert.Equal("/Default_Edit.aspx", b.Url.AbsolutePath);
            b.Post("PasswordTextBox", "new-secret", "TextBoxDefDB", catalog, "ConnectButton", "Connect");
            Assert.Contains("value=\"Archive\"", b.Html);
            Assert.DoesNotContain("new-secret", b.Html);
            Assert.DoesNotContain("new-secret", b.ViewStateText);

            // The folder popup, opened from the editor as the user does, adds a location to the job.
            b.Post("__EVENTTARGET", M + "LinkButtonPopupMultiDBFile");
            Assert.Contains("window.open('BackupMultiFilePopUp.aspx'", b.Html);
            var popup = new Browser(web.Port);
            popup.Cookies.Add(b.Cookies.GetCookies(b.Url));
            popup.Get("BackupMultiFilePopUp.aspx").Post(M + "SQLServerPathBrowser$TextBoxSelPath", "/var/backups/archive/", "ButtonAdd", "Add");
            Assert.Equal("/var/backups/archive/", db.Exec("select [Storage Location] from Backup_MultiFile_Location where JobID = @id", "@id", job));

            // Encryption without a certificate gets its message; connected again, a differential backup of both is saved.
            b.Post("CheckBoxEncrypt", "on", "ButtonGoToRestoreStep2", "Next");
            Assert.Contains("Please Select Encryption algorithm and certificate", b.Html);
            b.Post("PasswordTextBox", "new-secret", "TextBoxDefDB", catalog, "ConnectButton", "Connect")
             .Post(M + "DatabaseCheckBoxList$1", "Archive", "BackupType", "RadioButton_Diff", "ButtonGoToRestoreStep2", "Next")
             .Post("ButtonGoToFinalProperty", "Next").Post("Button1", "Save Job");
            Assert.Equal("DIFFERENTIAL|Sales,Archive", db.Exec("select BackupType + '|' + DBName from BackupJobConfiguration where JobID = @id", "@id", job));
            Assert.Equal("new-secret", CryptoEngine.Decrypt((string)db.Exec("select PWD from BackupJobConfiguration where JobID = @id", "@id", job), CryptoEngine.CredentialKey));
            Assert.Contains("BACKUP DATABASE [Archive] TO DISK = @p1 WITH DIFFERENTIAL", (string)db.Exec("select ShowPreparedSQL from Backup_DB_One_OR_MultiDB_ForBackup where JobID = @id and DBName = 'Archive'", "@id", job));
            Assert.Equal("/var/backups/archive/", db.Exec("select StorageLocationPath from BackupJobConfiguration where JobID = @id", "@id", job));   // the folder the backup goes to
        }

        [Fact]
        public void Editing_a_backup_job_keeps_the_backup_folder_that_connect_read()
        {
            string catalog = MonitoredServer("Sales");
            string job = SchtasksStoreBackupJob(out string name, "Sales");
            var b = new Browser(web.Port).LogInAsAdmin().Get("DashBoard_Monitored_JobList.aspx");
            b.Post("__EVENTTARGET", b.Name("LinkButtonEditJob", name), "__EVENTARGUMENT", "");
            b.Post("PasswordTextBox", "edit-secret", "TextBoxDefDB", catalog, "ConnectButton", "Connect")
             .Post("ButtonGoToRestoreStep2", "Next").Post("ButtonGoToFinalProperty", "Next").Post("Button1", "Save Job");
            Assert.Equal("/var/backups/", db.Exec("select StorageLocationPath from BackupJobConfiguration where JobID = @id", "@id", job));
        }

        [Fact]
        public void A_job_is_scheduled_rescheduled_unscheduled_and_deleted_through_the_Task_Scheduler_stand_in()
        {
            string job = SchtasksStoreBackupJob(out string name, "Sales");
            var b = new Browser(web.Port).LogInAsAdmin().Get("DashBoard_Monitored_JobList.aspx");
            b.Post("__EVENTTARGET", b.Name("LinkButtonSchedule", name), "__EVENTARGUMENT", "");
            Assert.Equal("/CreateSchedule.aspx", b.Url.AbsolutePath);
            b.Post("__EVENTTARGET", M + "RadioButtonDaily", "ScheduleType", "RadioButtonDaily")
             .Post("__EVENTTARGET", M + "RadioButtonSchDailyOccurOnceat", "DailyOccur", "RadioButtonSchDailyOccurOnceat")
             .Post(M + "CalenderUserControlDaily$TextBoxCalndarValue", DateTime.Today.AddDays(1).ToShortDateString(), "timeformatExampleHHMMAMPMDaily", "10:30",
                   "DropDownListDailySch_recurdays", "2", "ButtonSubmit", "Submit");
            Assert.Contains("Occurs at every 2 day wise , Job's Schedule will be Starting at : 10:30", b.Html);
            string task = (string)db.Exec("select ScheduleName from ScheduleDetailMaster where JobID = @id", "@id", job);
            Until(() => Task(task).StartsWith(task + "\tEnabled\tDAILY\t2\t10:30\t"));
            Assert.Contains("SQLTaskRunConsoleApp.exe\"" + job, Task(task));

            // Edit replaces the task with a weekly one under a new name (the name carries the time to the second); Delete
            // removes task and row.
            Thread.Sleep(1000);
            b.Post("ButtonEditSchedule", "Edit Schedule").Post("__EVENTTARGET", M + "RadioButtonWeekly", "ScheduleType", "RadioButtonWeekly")
             .Post("__EVENTTARGET", M + "RadioButtonWeeklyOccurOnce", "WeeklyOccur", "RadioButtonWeeklyOccurOnce")
             .Post("timeformat24Hour_weekly", "22:15", "WeekdaysList", "SAT", "ButtonSubmit", "Submit");
            string weekly = (string)db.Exec("select ScheduleName from ScheduleDetailMaster where JobID = @id", "@id", job);
            Until(() => Task(task) == "" && Task(weekly).StartsWith(weekly + "\tEnabled\tWEEKLY\t1\t22:15\t"));
            b.Post("Button1", "Delete Schedule");
            Until(() => Task(weekly) == "");
            Assert.Contains("schtasks /end /tn " + weekly.Replace(" ", "\\ ") + " /f", File.ReadAllText(SchtasksStore + ".log"));   // stopped first
            Assert.Equal(0L, Convert.ToInt64(db.Exec("select count(*) from ScheduleDetailMaster where JobID = @id", "@id", job)));

            b.Get("DashBoard_Monitored_JobList.aspx").Post("__EVENTTARGET", b.Name("LinkButtonDeleteJob", name), "__EVENTARGUMENT", "");
            Assert.DoesNotContain(name, b.Html);
            Assert.Equal(0L, Convert.ToInt64(db.Exec("select count(*) from BackupJobConfiguration where JobID = @id", "@id", job)));
        }

        [Fact]
        public void A_scripting_job_is_created_for_the_tables_chosen_in_a_database_of_the_server()
        {
            string name = "script " + Guid.NewGuid().ToString("N"), shop = "shop_" + name.Substring(7, 8), catalog = MonitoredServer(shop);
            OnServer(shop, "create table INFORMATION_SCHEMA.TABLES (TABLE_CATALOG nvarchar(128), TABLE_NAME nvarchar(128), TABLE_TYPE nvarchar(20))");
            OnServer(shop, "insert into INFORMATION_SCHEMA.TABLES values (@c, N'Orders', N'BASE TABLE'), (@c, N'Customers', N'BASE TABLE')", "@c", shop);
            var b = new Browser(web.Port).LogInAsAdmin().Get("DBScriptor.aspx")
                .Post("ServerNametxtbox", server.DataSource, "UserIDTextBox", server.UserID, "PasswordTextBox", "script-secret", "TextBoxDefDB", catalog, "ConnectButton", "Connect")
                .Post("__EVENTTARGET", M + "DatabaseCheckBoxList$0", M + "DatabaseCheckBoxList$0", shop);
            Assert.Contains(">Customers</option>", b.Html);

            b.Post("txtbx_JobName", name, "ListBoxListTablesName", "Orders", "TextBoxFileName", "orders", "TextBoxEmailAddress", "dba@example.org", "Button1", "Save");
            Assert.Equal("11|" + shop + "|Orders|orders", db.Exec("select cast(J.JobType as varchar(5)) + '|' + S.DBSelectedForScript + '|' + S.SelectedTablesArray + '|' + S.ScriptFileName from JobMaster J " +
                "inner join DB_Scripter S on S.JobID = J.JobID where J.JobName = @n", "@n", name));
            Assert.Equal("script-secret", CryptoEngine.Decrypt((string)db.Exec("select S.Password from DB_Scripter S inner join JobMaster J on S.JobID = J.JobID where J.JobName = @n", "@n", name), CryptoEngine.CredentialKey));

            // Execute now scripts through SMO, whose Microsoft.Data.SqlClient does not start under Mono: the run is logged as failed.
            b.Get("DashBoard_Monitored_JobList.aspx").Post("__EVENTTARGET", b.Name("LinkButtonExecNow", name), "__EVENTARGUMENT", "");
            Assert.Contains("Microsoft.Data.SqlClient", (string)db.Exec("select L.LogDescription from JobLog L inner join JobMaster J on L.JobID = J.JobID where J.JobName = @n", "@n", name));
        }

        [Fact]
        public void An_index_and_shrink_job_is_created_and_run_now_up_to_DBCC_on_the_stand_in()
        {
            string catalog = MonitoredServer("Sales"), name = "index " + Guid.NewGuid().ToString("N");
            var b = new Browser(web.Port).LogInAsAdmin().Get("Index_Shrink_DB.aspx")
                .Post("ServerNametxtbox", "127.0.0.1,1", "UserIDTextBox", server.UserID, "PasswordTextBox", server.Password, "TextBoxDefDB", catalog, "ConnectButton", "Connect");
            Assert.Contains("alert(\"Backup command had Error : ", b.Html);   // nothing listens on port 1
            b.Post("ServerNametxtbox", server.DataSource, "UserIDTextBox", server.UserID, "PasswordTextBox", server.Password, "TextBoxDefDB", catalog, "ConnectButton", "Connect")
                .Post("__EVENTTARGET", M + "DatabaseCheckBoxList$0", M + "DatabaseCheckBoxList$0", "Sales")
                .Post("__EVENTTARGET", M + "CheckBox_Shrink", "CheckBox_Shrink", "on")
                .Post("CheckBoxStats", "on", "PreparedSQLCmdShowButton", "Show SQL");
            Assert.Contains("Use [Sales]  DBCC SHRINKDATABASE(N\\u0027Sales\\u0027, 1 )", b.Html);
            Assert.Contains("EXEC sp_MSForEachTable \\u0027UPDATE STATISTICS ? WITH FULLSCAN;\\u0027", b.Html);

            b.Post("txtbx_JobName", name, "TextBoxEmailAddress", "dba@example.org", "ButtonSaveJob", "Save");
            Assert.Equal("/DashBoard_Monitored_JobList.aspx", b.Url.AbsolutePath);
            string job = (string)db.Exec("select JobID from JobMaster where JobName = @n and JobType = 3", "@n", name);
            Assert.Equal("FULLDB", db.Exec("select ShinkDB_AtWhichLevel from Index_Shrink_Stats where JobID = @id", "@id", job));

            // Execute now runs the stored commands on the server; the stand-in has no DBCC, the run is logged as failed.
            b.Post("__EVENTTARGET", b.Name("LinkButtonExecNow", name), "__EVENTARGUMENT", "");
            Assert.Equal("Error, Check Log.", db.Exec("select JobRunningStatus from JobMaster where JobID = @id", "@id", job));
            Assert.Contains("DBCC", (string)db.Exec("select LogDescription from JobLog where JobID = @id and JobExecutionSuccessOrFail = 0", "@id", job));
        }

        [Fact]
        public void The_index_job_page_keeps_the_password_out_of_the_page_and_its_view_state_and_stores_it_with_the_job()
        {
            string name = "index " + Guid.NewGuid().ToString("N");
            var b = ConnectedIndexJobPage("index-secret", "Sales");
            Assert.DoesNotContain("index-secret", b.Html);
            Assert.DoesNotContain("index-secret", b.ViewStateText);

            b.Post("txtbx_JobName", name, "ButtonSaveJob", "Save");
            Assert.Equal("index-secret", CryptoEngine.Decrypt((string)db.Exec("select I.PWD from Index_Shrink_Stats I inner join JobMaster J on I.JobID = J.JobID where J.JobName = @n", "@n", name), CryptoEngine.CredentialKey));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void An_index_rebuild_job_alone_or_after_a_data_file_shrink_rebuilds_the_tables_when_run_now(bool shrinkDataFiles)
        {
            string name = "rebuild " + Guid.NewGuid().ToString("N"), shop = "shop_" + name.Substring(8, 8);
            OnServer(shop, "create table sys.objects (name nvarchar(128), schema_id int, type char(2), is_ms_shipped bit); create table sys.schemas (schema_id int, name nvarchar(128)); " +
                "create table sys.master_files (database_id int, name nvarchar(128), type_desc nvarchar(60)); create table sys.databases (database_id int, name nvarchar(128))");
            OnServer(shop, "insert into sys.objects values (N'Orders', 1, 'U', 0); insert into sys.schemas values (1, N'dbo')");
            var b = ConnectedIndexJobPage(server.Password, shop);
            if (shrinkDataFiles)
            {
                b.Post("__EVENTTARGET", M + "CheckBox_Shrink", "CheckBox_Shrink", "on").Post("ShrinkLevel", "RadioButtonDataFile");
            }
            b.Post("__EVENTTARGET", M + "CheckBoxRebuild", "CheckBoxRebuild", "on").Post("txtbx_JobName", name, "ButtonSaveJob", "Save");
            string job = (string)db.Exec("select JobID from JobMaster where JobName = @n and JobType = 3", "@n", name);

            b.Post("__EVENTTARGET", b.Name("LinkButtonExecNow", name), "__EVENTARGUMENT", "");
            Assert.Contains("Rebuilding of Index on table - Orders completed.", (string)db.Exec("select LogDescription from JobLog where JobID = @id and JobExecutionSuccessOrFail = 1", "@id", job));
        }

        [Fact]
        public void The_SQL_shown_for_an_online_index_rebuild_rebuilds_online_only()
        {
            var b = ConnectedIndexJobPage(server.Password, "Sales").Post("__EVENTTARGET", M + "CheckBoxRebuild", "CheckBoxRebuild", "on")
                .Post("CheckBoxWithOnline", "on", "PreparedSQLCmdShowButton", "Show SQL");
            Assert.Contains("ONLINE = ON", b.Html);
            Assert.Single(Regex.Matches(b.Html, "ALTER INDEX ALL").Cast<Match>());
        }

        [Fact]
        public void Only_an_index_job_that_purges_with_days_given_changes_the_purge_setting()
        {
            object days = db.Exec("select Val from ApplicationConfiguration where Keys = 'PURGE_OLD_MONITORING_DATA'");
            ConnectedIndexJobPage(server.Password, "Sales").Post("txtbx_JobName", "index " + Guid.NewGuid().ToString("N"), "TextBoxSQLPlanner_Purge_Days", "3", "ButtonSaveJob", "Save");
            Assert.Equal(days, db.Exec("select Val from ApplicationConfiguration where Keys = 'PURGE_OLD_MONITORING_DATA'"));
            ConnectedIndexJobPage(server.Password, "Sales").Post("txtbx_JobName", "index " + Guid.NewGuid().ToString("N"), "CheckBoxSQLPlanner_Purge", "on", "TextBoxSQLPlanner_Purge_Days", "", "ButtonSaveJob", "Save");
            Assert.Equal(days, db.Exec("select Val from ApplicationConfiguration where Keys = 'PURGE_OLD_MONITORING_DATA'"));
            ConnectedIndexJobPage(server.Password, "Sales").Post("txtbx_JobName", "index " + Guid.NewGuid().ToString("N"), "CheckBoxSQLPlanner_Purge", "on", "TextBoxSQLPlanner_Purge_Days", "3", "ButtonSaveJob", "Save");
            Assert.Equal("3", db.Exec("select Val from ApplicationConfiguration where Keys = 'PURGE_OLD_MONITORING_DATA'"));
            db.Exec("update ApplicationConfiguration set Val = @v where Keys = 'PURGE_OLD_MONITORING_DATA'", "@v", days);
        }

        [Fact]
        public void The_restore_wizard_collects_file_folders_and_options_and_stops_at_RESTORE_on_the_stand_in()
        {
            var b = RestoreWizardPastItsFirstStep()
                .Post(M + "RestoreSQLServerDataFileLocation$TextBoxSelPath", "/var/opt/data", M + "RestoreSQLServerLogFileLocation$TextBoxSelPath", "/var/opt/log", "ButtonGoToStep3", "Next")
                .Post("CheckBoxWithReplace", "on", "ButtonGoToStep4", "Next");
            Assert.Contains("Database Name To create : SalesCopy", b.Html);
            Assert.Contains("Backup file selected : /var/backups/Sales_full.bak", b.Html);
            Assert.Contains("With Replace  , With Recovery", b.Html);

            b.Post("ButtonRestore", "Restore");
            Assert.Matches("alert\\(\"[^\"]+\"\\);", b.Html);   // the stand-in's error (RESTORE FILELISTONLY is not run)
            Assert.DoesNotContain("Databse Restored successfully.", b.Html);
        }

        [Fact]
        public void The_restore_wizard_asks_for_the_data_and_log_file_locations_when_none_is_chosen()
        {
            var b = RestoreWizardPastItsFirstStep()
                .Post("ButtonGoToStep3", "Next").Post("ButtonGoToStep4", "Next").Post("ButtonRestore", "Restore");
            Assert.Equal("/DBRestore.aspx", b.Url.AbsolutePath);
            Assert.Contains("alert(\"Please select the data and log file locations.\");", b.Html);
        }

        [Fact]
        public void The_login_setup_page_writes_the_least_privilege_script_and_runs_it_on_the_server()
        {
            var b = new Browser(web.Port).LogInAsAdmin().Get("SqlLoginSetup.aspx").Post("btnGenerateScript", "Generate Script");
            Assert.Contains("Please provide the Windows user (DOMAIN\\\\User) for the login.", b.Html);
            b.Post("txtWindowsUser", "CORP\\svc_planner", "chkBackupPermission", "on", "btnGenerateScript", "Generate Script");
            Assert.Contains("CREATE LOGIN [CORP\\svc_planner] FROM WINDOWS;", b.Html);
            Assert.Contains("ALTER ROLE [db_backupoperator] ADD MEMBER [CORP\\svc_planner];", b.Html);
            Assert.DoesNotContain("GRANT CONTROL SERVER", b.Html);

            b.Post("txtServerName", server.DataSource, "txtUserId", server.UserID, "txtPassword", server.Password, "btnExecuteScript", "Execute");
            Assert.Contains("Error executing script: Invalid object name \\u0027sys_server_principals\\u0027.", b.Html);   // a host these machines lack
        }

        [Fact]
        public void The_index_analyser_lists_the_online_databases_and_stops_at_index_physical_stats_on_the_stand_in()
        {
            string shop = "shop_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            OnServer("master", "if object_id('sys.databases') is null create table sys.databases (database_id int, name nvarchar(128), state_desc nvarchar(60), user_access_desc nvarchar(60))");
            OnServer("master", "insert into sys.databases (database_id, name, state_desc, user_access_desc) values (7, @n, N'ONLINE', N'MULTI_USER')", "@n", shop);
            var b = new Browser(web.Port).LogInAsAdmin().Get("IndexDefragAnalyzer.aspx")
                .Post("TextBoxServer", server.DataSource, "TextBoxUser", server.UserID, "TextBoxPwd", server.Password, M + "ImageButtonIndexFilter.x", "4", M + "ImageButtonIndexFilter.y", "4");
            Assert.Contains("selected=\"selected\" value=\"" + shop + "\"", b.Html);

            b.Post("ListBoxListDBName", shop, "TextBoxFragmentation", "30", "ButtonConnect", "Analyse");
            Assert.Contains("Invalid object name \\u0027sys.dm_db_index_physical_stats\\u0027.", b.Html);   // a host these machines lack
            Assert.Contains("Defrag options", b.Html);
        }

        [Fact]
        public void Both_log_pages_list_the_runs_of_the_chosen_job_and_an_empty_date_gets_its_message()
        {
            string job = SchtasksStoreBackupJob(out string name, "Sales");
            DateTime at = DateTime.Today.AddDays(-1).AddHours(9);
            foreach (var run in new[] { Tuple.Create("full backup ok", true), Tuple.Create("disk full", false) })
            {
                db.Exec("insert into JobLog (LogFileID, JobID, LogDescription, JobExecutionStartDatetime, JobExecutionEndDatetime, JobExecutionSuccessOrFail, CreateDatetime, BackupFileName) " +
                    "values (@l, @id, @d, @at, @at, @ok, @at, 'Sales_1.bak')", "@l", Guid.NewGuid().ToString(), "@id", job, "@d", run.Item1, "@ok", run.Item2, "@at", at);
            }
            string from = DateTime.Today.AddDays(-2).ToShortDateString(), to = DateTime.Today.AddDays(1).ToShortDateString();

            var b = new Browser(web.Port).LogInAsAdmin().Get("DBLogMngmt.aspx")
                .Post("ListBoxListJobName", job, "TextBoxStartDate", from, "TextBoxEndDate", to, "ButtonShowLog", "Show Log");
            Assert.Contains("full backup ok", b.Html);
            Assert.Contains("disk full", b.Html);

            b.Get("JobExecLog.aspx").Post("__EVENTTARGET", M + "ListBoxListServerNames", "ListBoxListServerNames", server.DataSource);
            Assert.Contains(">" + name + " | backup of Sales</option>", b.Html);
            b.Post("ListBoxListServerNames", server.DataSource, "ListBoxListJobName", job, "ButtonShowLog", "Show Log");
            Assert.Contains("String was not recognized as a valid DateTime.", b.Html);
            b.Post("ListBoxListServerNames", server.DataSource, "ListBoxListJobName", job, "DropDownListExecStatus", "Fail", "TextBoxStartDate", from, "TextBoxEndDate", to, "ButtonShowLog", "Show Log");
            Assert.Contains("disk full", b.Html);
            Assert.DoesNotContain("full backup ok", b.Html);
        }

        [Fact]
        public void The_help_and_small_pages_render_and_the_alert_job_list_counts_open_alerts()
        {
            string job = Guid.NewGuid().ToString(), name = "poc " + job;
            db.Exec("insert into JobMaster (JobID, JobName, JobType, IsDeleted) values (@id, @n, 8, 0)", "@id", job, "@n", name);
            db.Exec("insert into AlertMe (JobID, ServerAddress) values (@id, 'SQL-POC')", "@id", job);
            db.Exec("insert into ScheduleDetailMaster (JobID, ScheduleName, Frequency, IsDataPullType) values (@id, 'pull', '5', 1)", "@id", job);
            db.Exec("insert into Alert_Session_Data_Found (JobID, Dismiss) values (@id, 0)", "@id", job);
            var b = new Browser(web.Port).LogInAsAdmin();
            Assert.Contains("SQL-POC | " + name, b.Get("Poc_Test.aspx").Html);
            Assert.Contains("Monitoring at every : 5 Minute", b.Html);

            Assert.Contains("2026-03-01 10:15:00.000", b.Get("SSRS_Report_Test.aspx").Post("txtTime", "2026-03-01 10:15", "Button1", "Convert").Html);
            Assert.Equal("/CustomError.aspx", b.Get("BackupMultiFilePopUp.aspx").Url.AbsolutePath);   // popups alone: no opener's Session
            Assert.Contains("Backup Location and Duration", b.Get("Get_DB_Backup_Location_Duration_Popup.aspx").Html);
            foreach (string page in new[] { "Help_Backup.aspx", "Help_Scripting_Automation.aspx", "Help_HealthAnalysis_Monitor.aspx", "Help_NotificationSetting.aspx", "ExecTSQL.aspx", "EditJob.aspx" })
            {
                Assert.Equal("/" + page, b.Get(page).Url.AbsolutePath);
            }
            Assert.Contains(name, b.Html);   // EditJob lists the jobs
        }

        [Fact]
        public void The_scripting_page_keeps_the_password_out_of_its_view_state_and_stores_an_unticked_Indexes_option()
        {
            string name = "script " + Guid.NewGuid().ToString("N"), shop = "shop_" + name.Substring(7, 8), catalog = MonitoredServer(shop);
            OnServer(shop, "create table INFORMATION_SCHEMA.TABLES (TABLE_CATALOG nvarchar(128), TABLE_NAME nvarchar(128), TABLE_TYPE nvarchar(20))");
            OnServer(shop, "insert into INFORMATION_SCHEMA.TABLES values (@c, N'Orders', N'BASE TABLE')", "@c", shop);
            var b = new Browser(web.Port).LogInAsAdmin().Get("DBScriptor.aspx")
                .Post("ServerNametxtbox", server.DataSource, "UserIDTextBox", server.UserID, "PasswordTextBox", "script-secret", "TextBoxDefDB", catalog, "ConnectButton", "Connect")
                .Post("__EVENTTARGET", M + "DatabaseCheckBoxList$0", M + "DatabaseCheckBoxList$0", shop);
            Assert.DoesNotContain("script-secret", b.ViewStateText);

            b.Post("txtbx_JobName", name, "ListBoxListTablesName", "Orders", "TextBoxFileName", "orders", "CheckBoxIndexes", "", "Button1", "Save");
            Assert.False(Convert.ToBoolean(db.Exec("select S.S_OptionIndexes from DB_Scripter S inner join JobMaster J on S.JobID = J.JobID where J.JobName = @n", "@n", name)));
        }

        [Fact]
        public void The_index_analyser_connects_with_a_password_that_holds_a_semicolon()
        {
            string shop = "shop_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            OnServer("master", "if object_id('sys.databases') is null create table sys.databases (database_id int, name nvarchar(128), state_desc nvarchar(60), user_access_desc nvarchar(60))");
            OnServer("master", "insert into sys.databases (database_id, name, state_desc, user_access_desc) values (7, @n, N'ONLINE', N'MULTI_USER')", "@n", shop);
            var b = new Browser(web.Port).LogInAsAdmin().Get("IndexDefragAnalyzer.aspx")
                .Post("TextBoxServer", server.DataSource, "TextBoxUser", server.UserID, "TextBoxPwd", "Spring;2024", M + "ImageButtonIndexFilter.x", "4", M + "ImageButtonIndexFilter.y", "4");
            Assert.Contains("selected=\"selected\" value=\"" + shop + "\"", b.Html);

            b.Post("ListBoxListDBName", shop, "TextBoxFragmentation", "30", "ButtonConnect", "Analyse");
            Assert.Contains("Invalid object name \\u0027sys.dm_db_index_physical_stats\\u0027.", b.Html);   // connected; a host these machines lack
        }

        [Fact]
        public void The_login_setup_script_maps_the_login_to_a_user_in_msdb_before_granting_there()
        {
            var b = new Browser(web.Port).LogInAsAdmin().Get("SqlLoginSetup.aspx")
                .Post("txtWindowsUser", "CORP\\svc_planner", "btnGenerateScript", "Generate Script");
            int user = b.Html.IndexOf("CREATE USER [CORP\\svc_planner] FOR LOGIN [CORP\\svc_planner];");
            Assert.InRange(user, b.Html.IndexOf("USE msdb;"), b.Html.IndexOf("GRANT SELECT ON dbo.backupset TO [CORP\\svc_planner];"));
        }

        /// <summary>SchtasksStores a backup job as the wizard (_Default) does on save: its configuration with the password under the
        /// credentials key, the prepared commands, the job and its restore-test row.</summary>
        private string SchtasksStoreBackupJob(out string name, string database, string address = null)
        {
            string job = Guid.NewGuid().ToString();
            name = "backup " + job.Substring(0, 8);
            db.Exec("insert into BackupJobConfiguration (BackupID, JobID, ServerAddress, UserID, PWD, DBName, BackupType, Compression, CopyOnly, StorageLocationID, StorageLocationPath, FTPDetails, " +
                "ScheduleID, IsDisabledForSchedule, LogFileID, CreatedDateTime, BackupSQLCommand, ShowPreparedSQL, IsDeleted, EmailProfileID, SendEmailOn, ContinueOnError, VerifyBackup, PerformChecksum, " +
                "JobExecutionStatusEmailRecepient, EncryptionEnabled, EncryptionAlgorithm, EncryptionCertificate, IsEnabledDeleteBackupFile, DeleteAfterNday, SQLEdition, credential_Url_store) " +
                "values (@b, @id, @s, @u, @p, @db, 'FULL', 0, 0, 'SERVER_DISK', '/var/backups/', '', @sch, 1, 1, @d, '', '', 0, 1, 0, 0, 0, 0, 'dba@example.org', 0, '0', '', 0, 1, 'Other', '')",
                "@b", Guid.NewGuid().ToString(), "@id", job, "@s", address ?? server.DataSource, "@u", server.UserID, "@p", CryptoEngine.Encrypt(server.Password, CryptoEngine.CredentialKey),
                "@db", database, "@sch", Guid.NewGuid().ToString(), "@d", DateTime.Now.ToString("yyyy-MM-dd"));
            db.Exec("exec usp_prepare_backup_cmd_wrapper @JobID", "@JobID", job);
            db.Exec("insert into JobMaster (JobID, JobName, JobDescription, JobType, IsDeleted, SendEmailOn, JobExecutionStatusEmailRecepient) values (@id, @n, @d, 1, 0, 0, 'dba@example.org')",
                "@id", job, "@n", name, "@d", "backup of " + database);
            db.Exec("insert into BackupFile_Restore_Test_Server (JobID, RestoreToAnotherTestSrvr) values (@id, 0)", "@id", job);
            return job;
        }

        /// <summary>The restore wizard connected to the stand-in, past its first step with a browsed backup file and the name SalesCopy.</summary>
        private Browser RestoreWizardPastItsFirstStep()
        {
            return new Browser(web.Port).LogInAsAdmin().Get("DBRestore.aspx")
                .Post("ServerNametxtbox", server.DataSource, "UserIDTextBox", server.UserID, "PasswordTextBox", server.Password, "ConnectButton", "Connect")
                .Post("__EVENTTARGET", M + "RadioButton_Browse", "BackupSource", "RadioButton_Browse")
                .Post("TextBoxDBName", "SalesCopy", M + "Restore_BrowseBackupfile$TextBoxSelPath", "/var/backups/Sales_full.bak", "ButtonGoToStep2", "Next");
        }

        /// <summary>The index job page connected with this password to a monitored server that lists the database, which is ticked.</summary>
        private Browser ConnectedIndexJobPage(string password, string database)
        {
            return new Browser(web.Port).LogInAsAdmin().Get("Index_Shrink_DB.aspx")
                .Post("ServerNametxtbox", server.DataSource, "UserIDTextBox", server.UserID, "PasswordTextBox", password, "TextBoxDefDB", MonitoredServer(database), "ConnectButton", "Connect")
                .Post("__EVENTTARGET", M + "DatabaseCheckBoxList$0", M + "DatabaseCheckBoxList$0", database);
        }

        /// <summary>A catalog of the stand-in as the monitored server's default database, listing these databases online.</summary>
        private string MonitoredServer(params string[] databases)
        {
            string catalog = "mon_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            OnServer(catalog, "create table sys.databases (database_id int, name nvarchar(128), state_desc nvarchar(60)); create table sys.credentials (name nvarchar(128))");
            foreach (string d in databases)
            {
                OnServer(catalog, "insert into sys.databases values (5, @n, N'ONLINE')", "@n", d);
            }
            OnServer("master", "if object_id('sys.certificates') is null create table sys.certificates (name nvarchar(128), pvt_key_encryption_type_desc nvarchar(60))");
            return catalog;
        }

        private void OnServer(string catalog, string sql, params object[] nameValuePairs)
        {
            using (var conn = new SqlConnection(new SqlConnectionStringBuilder(db.ConnectionString) { InitialCatalog = catalog }.ConnectionString))
            {
                var cmd = new SqlCommand(sql, conn);
                for (int i = 0; i < nameValuePairs.Length; i += 2)
                {
                    cmd.Parameters.AddWithValue((string)nameValuePairs[i], nameValuePairs[i + 1]);
                }
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Posts a grid's link button of the row that shows this text.</summary>
        /// <summary>The Task Scheduler stand-in's line of a task, or "".</summary>
        private static string Task(string name)
        {
            return File.Exists(SchtasksStore) ? File.ReadAllLines(SchtasksStore).FirstOrDefault(l => l.StartsWith(name + "\t")) ?? "" : "";
        }

        private static string Read(string file)
        {
            try { return File.ReadAllText(file); } catch (IOException) { return ""; } catch (UnauthorizedAccessException) { return ""; }
        }
    }
}
