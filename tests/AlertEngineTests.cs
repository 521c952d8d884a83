using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using MySQLBackupWebApp;
using MySQLBackupWebApp.Shared;
using SQLTaskRunConsoleApp.Collector;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The alert engine (AlertMethods, QueryInsightCollector), called behind the licence gate. The monitored
    /// server is the stand-in: each test fills its catalog views and DMVs as tables of a database of its own.
    /// </summary>
    [Collection("sql")]
    public class AlertEngineTests
    {
        private readonly SqlServerFixture db;
        private readonly string log = Path.Combine(Path.GetTempPath(), "backend-tests", "alert-engine.txt");

        public AlertEngineTests(SqlServerFixture db)
        {
            this.db = db;
        }

        private static string Now()
        {
            // The engine takes the run time as text, so the invariant culture keeps '/' and ':'
            // from turning into local separators.
            return DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        // Nothing listens on port 1; a short timeout instead of 15 seconds.
        private const string Unreachable = "127.0.0.1,1;Connect Timeout=2";

        private string Server
        {
            get { return new SqlConnectionStringBuilder(db.ConnectionString).DataSource; }
        }

        /// <summary>Runs SQL on a database of the monitored server.</summary>
        private void OnTarget(string catalog, string sql, params object[] nameValuePairs)
        {
            SqlConnectionStringBuilder b = new SqlConnectionStringBuilder(db.ConnectionString) { InitialCatalog = catalog };
            using (SqlConnection conn = new SqlConnection(b.ConnectionString))
            {
                SqlCommand cmd = new SqlCommand(sql, conn);
                // The arguments come in name/value pairs, so an odd count fails on the last name.
                for (int i = 0; i < nameValuePairs.Length; i += 2) cmd.Parameters.AddWithValue((string)nameValuePairs[i], nameValuePairs[i + 1]);
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>An alert job (JobType 8) on the monitored database, mailed on failure.</summary>
        private string NewJob(string catalog)
        {
            string jobId = Guid.NewGuid().ToString();
            db.Exec("insert into JobMaster (JobID, JobName, JobType, SendEmailOn) values (@id, 'alert job', 8, 0)", "@id", jobId);
            db.Exec("insert into AlertMe (JobID, ServerAddress, UserID, DBName, SendEmailOn, JobExecutionStatusEmailRecepient, SQL_Hosted_OSType, Login_Authentication_Type) " +
                "values (@id, @srv, 'sa', @db, 0, 'dba@example.org', 'WINDOWS', 'SQL Server Authentication')", "@id", jobId, "@srv", Server, "@db", catalog);
            return jobId;
        }

        /// <summary>A threshold row as CreateAlert stores it.</summary>
        private void Threshold(string jobId, string category, string p1, string p2, bool required, int intervalHour = 0, object lastPull = null)
        {
            db.Exec("insert into AlertMe_Threshold_Definition (JobID, CategoryName, Parameter1, Parameter2, ThresholdRequired, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime) " +
                "values (@id, @c, @p1, @p2, @r, 'CreatedBy', @h, @l)", "@id", jobId, "@c", category, "@p1", p1, "@p2", p2, "@r", required, "@h", intervalHour, "@l", lastPull ?? DateTime.Now.AddDays(-1));
        }

        private int Alerts(string jobId, string category)
        {
            return Convert.ToInt32(db.Exec("select count(*) from Alert_Session_Data_Found where JobID = @id and Alert_Category = @c", "@id", jobId, "@c", category));
        }

        private object Q(string sql, string jobId)
        {
            return db.Exec(sql, "@id", jobId);
        }

        private void ErrorLog(string jobId, double minutesAgo, string text)
        {
            db.Exec("insert into Alert_SQL_Error_Log (JobID, LogDate, Descriptions) values (@id, @d, @t)", "@id", jobId, "@d", DateTime.Now.AddMinutes(-minutesAgo), "@t", text);
        }

        private void Pull(string jobId, string catalog, string server = null)
        {
            AlertMethods.PullDataOfServer(jobId, Now(), "5", server ?? Server, "sa", "standin", catalog, log, "C", "WINDOWS", "SQL Server Authentication");
        }

        private void Audit(string jobId, string catalog, string server)
        {
            AlertMethods.PullAuditData(jobId, Now(), "10", server, "sa", "standin", catalog, log + ".audit", "C", "WINDOWS");
        }

        private int Count(string table, string jobId)
        {
            return Convert.ToInt32(db.Exec("select count(*) from " + table + " where JobID = @id", "@id", jobId));
        }

        /// <summary>The DMVs a pull reads; CPU at 90 % (SQL Server 70 %, others 20 %) for ten minutes.</summary>
        private void FillServer(string catalog)
        {
            OnTarget(catalog, "create table sys.dm_os_sys_info (ms_ticks bigint, sqlserver_start_time datetime)");
            OnTarget(catalog, "insert into sys.dm_os_sys_info values (1000000, @start)", "@start", DateTime.Now.AddDays(-3));
            OnTarget(catalog, "create table sys.dm_os_ring_buffers (ring_buffer_type nvarchar(60), [timestamp] bigint, [record] nvarchar(3072))");
            for (int minute = 0; minute < 10; minute++)
            {
                // One sample per minute, counting back from ms_ticks. SystemIdle 10 and
                // ProcessUtilization 70 leave 20 % for other processes, so 90 % in all.
                OnTarget(catalog, "insert into sys.dm_os_ring_buffers values (N'RING_BUFFER_SCHEDULER_MONITOR', @t, @r)", "@t", 1000000L - minute * 60000L,
                    "@r", "<Record id=\"" + minute + "\"><SchedulerMonitorEvent><SystemHealth><SystemIdle>10</SystemIdle><ProcessUtilization>70</ProcessUtilization></SystemHealth></SchedulerMonitorEvent></Record>");
            }
            OnTarget(catalog, "create table sys.dm_os_sys_memory (total_physical_memory_kb bigint, available_physical_memory_kb bigint)");
            OnTarget(catalog, "insert into sys.dm_os_sys_memory values (16777216, 4194304)");
            OnTarget(catalog, "create table sys.dm_os_process_memory (physical_memory_in_use_kb bigint)");
            OnTarget(catalog, "insert into sys.dm_os_process_memory values (8388608)");
            OnTarget(catalog, "create table sys.databases (database_id int, name nvarchar(128), state_desc nvarchar(60), recovery_model_desc nvarchar(60))");
            OnTarget(catalog, "insert into sys.databases values (5, N'Sales', N'ONLINE', N'FULL'), (6, N'Archive', N'OFFLINE', N'SIMPLE')");
            OnTarget(catalog, "create table sys.master_files (database_id int, file_id int, name nvarchar(128), type_desc nvarchar(60), size int)");
            OnTarget(catalog, "insert into sys.master_files values (5, 1, N'Sales', N'ROWS', 1280), (5, 2, N'Sales_log', N'LOG', 256)");
            OnTarget(catalog, "create table sys.dm_os_performance_counters ([object_name] nchar(128), counter_name nchar(128), instance_name nchar(128), cntr_value bigint)");
            OnTarget(catalog, "insert into sys.dm_os_performance_counters values (N'SQLServer:Buffer Manager', N'Buffer cache hit ratio', N'', 80), (N'SQLServer:Buffer Manager', N'Buffer cache hit ratio base', N'', 100)");
            OnTarget(catalog, "create table sys.dm_exec_requests (session_id int, blocking_session_id int, wait_type nvarchar(60), wait_time int, database_id int)");
            OnTarget(catalog, "insert into sys.dm_exec_requests values (61, 55, N'LCK_M_X', 45000, 5)");
        }

        [Fact]
        public void PullDataOfServer_collects_the_server_and_marks_an_unreachable_one()
        {
            string catalog = "mon_pull_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            FillServer(catalog);
            string jobId = NewJob(catalog);
            Threshold(jobId, "MDFSIZE", "[Sales]", "5", true, 12);
            Threshold(jobId, "CONNECTIVITY", "", "NOT_REQUIRED", true);

            Pull(jobId, catalog);

            // Globals is static and holds the outcome of the last pull. The "sql" collection keeps
            // xUnit from running these tests in parallel, so no other pull changes it in between.
            Assert.Equal("NO", AlertMethods.Globals.SQL_Server_Not_Reachable);
            Assert.Equal(true, Q("select ServerConnected from Alert_SQL_Server_Connectivity where JobID = @id", jobId));
            Assert.Equal(10, Count("Alert_CPU_Usage", jobId));
            Assert.Equal(70, Convert.ToInt32(Q("select max(SQLCPU_Usage) from Alert_CPU_Usage where JobID = @id", jobId)));
            // Used memory is total minus available, not the process figure: 16777216 − 4194304 =
            // 12582912 KB, or 12 GB.
            Assert.Equal(12m, Convert.ToDecimal(Q("select Total_Memory_Used_GB from Alert_RAM_Usage where JobID = @id", jobId)));
            Assert.Equal("OFFLINE", Q("select State_Desc from Alert_Database_State where JobID = @id and DBName = 'Archive'", jobId));
            // The size is counted in 8 KB pages: 1280 × 8 = 10240 KB, or 10 MB.
            Assert.Equal(10m, Convert.ToDecimal(Q("select File_Size_MB from Alert_DBSIZE where JobID = @id and File_Type = 'ROWS'", jobId)));
            // The hit ratio and its base (80 and 100) are stored as two rows.
            Assert.Equal(2, Count("Alert_Perf_Counter", jobId));
            // wait_time is in milliseconds: 45000 ms is 45 s.
            Assert.Equal(45m, Convert.ToDecimal(Q("select Duration_Sec from Alert_Deadlock_Blocking_Event where JobID = @id and Event_Name = 'blocked_session'", jobId)));
            // MDFSIZE (every 12 hours) was due and is stamped; a second pull takes no file sizes and no CPU sample twice.
            Assert.True(Convert.ToDateTime(Q("select PullData_LastPullDateTime from AlertMe_Threshold_Definition where JobID = @id and CategoryName = 'MDFSIZE'", jobId)) > DateTime.Now.AddMinutes(-5));
            Pull(jobId, catalog);
            // Still the ROWS and LOG files of the first pull only.
            Assert.Equal(2, Count("Alert_DBSIZE", jobId));
            Assert.Equal(10, Count("Alert_CPU_Usage", jobId));

            string downJob = NewJob(catalog);
            Threshold(downJob, "CONNECTIVITY", "", "NOT_REQUIRED", true);
            Pull(downJob, catalog, Unreachable);
            Assert.Equal("YES", AlertMethods.Globals.SQL_Server_Not_Reachable);
            Assert.Equal(false, Q("select ServerConnected from Alert_SQL_Server_Connectivity where JobID = @id", downJob));
            // The CONNECTIVITY threshold row is what turns the failed connection into an alert.
            Assert.Equal(1, Alerts(downJob, "CONNECTIVITY"));
        }

        [Fact]
        public void CPU_threshold_raises_an_alert_when_crossed_and_none_below_it()
        {
            string catalog = "mon_cpu_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            FillServer(catalog);
            string crossed = NewJob(catalog), below = NewJob(catalog), off = NewJob(catalog);
            // Parameter1 is compared with total CPU (90 %), not the SQL Server share (70 %). So 80
            // is crossed and 95 is not.
            Threshold(crossed, "CPU", "80", "5", true);
            Threshold(below, "CPU", "95", "5", true);
            // A threshold that is not required raises nothing, even at 10 %.
            Threshold(off, "CPU", "10", "5", false);
            foreach (string job in new[] { crossed, below, off })
            {
                // CPU samples are stored per JobID, so each job needs its own pull before
                // detection.
                Pull(job, catalog);
                AlertMethods.DetectCPUThreshold(Now(), job, "alert job", log);
            }

            Assert.Equal(1, Alerts(crossed, "CPU"));
            Assert.Equal("Critical", Q("select Severity from Alert_Session_Data_Found where JobID = @id", crossed));
            Assert.True(Convert.ToInt32(Q("select count(*) from Alert_CPU_Usage where JobID = @id and ThresholdCategoryName = 'CPU'", crossed)) >= 5);
            Assert.Equal(0, Alerts(below, "CPU"));
            Assert.Equal(0, Alerts(off, "CPU"));

            // The condition stays: no second alert within the hour while the first is undismissed.
            AlertMethods.DetectCPUThreshold(Now(), crossed, "alert job", log);
            Assert.Equal(1, Alerts(crossed, "CPU"));
            // Only dismissing the open alert lets the same condition alert again.
            db.Exec("update Alert_Session_Data_Found set Dismiss = 1 where JobID = @id", "@id", crossed);
            AlertMethods.DetectCPUThreshold(Now(), crossed, "alert job", log);
            Assert.Equal(2, Alerts(crossed, "CPU"));
        }

        [Fact]
        public void PullAuditData_collects_new_audit_events_and_keeps_going_without_the_audit_file()
        {
            string catalog = "mon_aud_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            OnTarget(catalog, "create table sys.server_file_audits (name nvarchar(128), log_file_path nvarchar(260))");
            OnTarget(catalog, "insert into sys.server_file_audits values (N'SQLPlanner_ServerAudit', N'C:\\SQLPlanner_Audit\\')");
            string jobId = Guid.NewGuid().ToString();
            db.Exec("insert into JobMaster (JobID, JobName, JobType) values (@id, 'audit job', 21)", "@id", jobId);
            // The log is removed first, so the Contains check sees this run's output only.
            File.Delete(log + ".audit");

            // Without the audit file (sys.fn_get_audit_file) the step fails, is logged, and the pull goes on.
            Audit(jobId, catalog, Server);
            Assert.Equal("NO", AlertMethods.Globals.SQL_Server_Not_Reachable);
            Assert.Equal(true, Q("select ServerConnected from Alert_SQL_Server_Connectivity where JobID = @id", jobId));
            Assert.Contains("SERVER_AUDIT_DATA failed", File.ReadAllText(log + ".audit"));
            Assert.Equal(0, Count("Audit_Srvr_Lvl_Event", jobId));

            // The audit file as the server reads it: events of the file pattern the audit writes.
            OnTarget(catalog, "create table audit_file (file_pattern nvarchar(260), event_time datetime2, action_id nvarchar(10), succeeded bit, class_type nvarchar(10), session_server_principal_name nvarchar(128), " +
                "server_principal_name nvarchar(128), server_instance_name nvarchar(128), database_name nvarchar(128), schema_name nvarchar(128), object_name nvarchar(128), statement nvarchar(max))");
            OnTarget(catalog, "create function sys.fn_get_audit_file (@file_pattern nvarchar(260), @initial_file_name nvarchar(260), @audit_record_offset bigint) returns table as return (select * from audit_file where file_pattern = @file_pattern)");
            // Only rows whose pattern is log_file_path + audit name + "*.sqlaudit" are read. The
            // D:\ row does not match.
            OnTarget(catalog, "insert into audit_file values (N'C:\\SQLPlanner_Audit\\SQLPlanner_ServerAudit*.sqlaudit', @t, 'LGIF', 0, 'LX', 'bob', 'bob', 'SRV1', '', '', '', ''), " +
                "(N'C:\\SQLPlanner_Audit\\SQLPlanner_ServerAudit*.sqlaudit', @t2, 'AL', 1, 'LX', 'sa', 'sa', 'SRV1', '', '', 'bob', 'ALTER LOGIN [bob] DISABLE'), (N'D:\\other*.sqlaudit', @t2, 'AL', 1, 'LX', 'x', 'x', 'SRV1', '', '', '', '')",
                "@t", DateTime.UtcNow.AddMinutes(-20), "@t2", DateTime.UtcNow.AddMinutes(-10));
            Audit(jobId, catalog, Server);
            Audit(jobId, catalog, Server);
            // Two events after two pulls: the second pull added nothing already collected.
            Assert.Equal(2, Count("Audit_Srvr_Lvl_Event", jobId));
            Assert.Equal("ALTER LOGIN [bob] DISABLE", Q("select Statement from Audit_Srvr_Lvl_Event where JobID = @id and Action_ID = 'AL'", jobId));

            // An unreachable server sets the flag here too, as it does for PullDataOfServer.
            Audit(jobId, catalog, Unreachable);
            Assert.Equal("YES", AlertMethods.Globals.SQL_Server_Not_Reachable);
        }

        [Fact]
        public void QueryInsightCollector_stores_the_runtime_statistics_of_the_waiting_statements()
        {
            string catalog = "mon_qi_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            byte[] hash = { 1, 2, 3, 4, 5, 6, 7, 8 }, other = { 9, 9, 9, 9, 9, 9, 9, 9 };
            OnTarget(catalog, "create table sys.dm_exec_query_stats (query_hash varbinary(8), query_plan_hash varbinary(8), plan_handle varbinary(64), execution_count bigint, " +
                "total_worker_time bigint, total_elapsed_time bigint, total_logical_reads bigint)");
            OnTarget(catalog, "insert into sys.dm_exec_query_stats values (@h, @p, @p, 10, 5000000, 9000000, 700), (@h, @p2, @p2, 2, 1000000, 1000000, 50)",
                "@h", hash, "@p", new byte[] { 7, 7, 7, 7, 7, 7, 7, 7 }, "@p2", new byte[] { 6, 6, 6, 6, 6, 6, 6, 6 });
            OnTarget(catalog, "create table plan_cache (plan_handle varbinary(64), query_plan nvarchar(max))");
            OnTarget(catalog, "create function sys.dm_exec_query_plan (@plan_handle varbinary(64)) returns table as return (select query_plan from plan_cache where plan_handle = @plan_handle)");
            OnTarget(catalog, "insert into plan_cache values (@p, @x)", "@p", new byte[] { 7, 7, 7, 7, 7, 7, 7, 7 }, "@x",
                "<ShowPlanXML xmlns=\"http://schemas.microsoft.com/sqlserver/2004/07/showplan\"><QueryPlan><MissingIndexes>" +
                "<MissingIndexGroup Impact=\"85.3\"><MissingIndex Database=\"[Sales]\" Schema=\"[dbo]\" Table=\"[Orders]\"><ColumnGroup Usage=\"EQUALITY\"><Column Name=\"[CustomerId]\" /></ColumnGroup>" +
                "<ColumnGroup Usage=\"INCLUDE\"><Column Name=\"[Total]\" /></ColumnGroup></MissingIndex></MissingIndexGroup></MissingIndexes>" +
                "<RelOp PhysicalOp=\"Clustered Index Scan\"><IndexScan Lookup=\"1\" /><ScalarOperator ScalarString=\"CONVERT_IMPLICIT(int,[x],0)\" /></RelOp></QueryPlan></ShowPlanXML>");
            // Ticks give a ServerId unique to this run, so rows from earlier runs are not counted.
            long serverId = DateTime.Now.Ticks;
            MonitoredServer server = new MonitoredServer
            {
                ServerId = serverId, HostName = Server, DefaultDatabase = catalog, AuthType = MonitoredServer.AUTH_SQL,
                LoginName = "sa", EncryptedPassword = CryptoHelper.Encrypt("standin"), SampleIntervalMs = 1000
            };

            // The same hash is passed twice, along with an all-zero hash and one absent from
            // query_stats. Only one statistics row results.
            QueryInsightCollector.Collect(server, new List<byte[]> { hash, hash, new byte[8], other });

            Assert.Equal(1, Convert.ToInt32(db.Exec("select count(*) from sqlp_wta_QueryStats where ServerId = @s", "@s", serverId)));
            // Both plans of the hash are summed: 10 + 2 = 12 executions.
            Assert.Equal(12L, Convert.ToInt64(db.Exec("select ExecutionCount from sqlp_wta_QueryStats where ServerId = @s and SqlHash = @h", "@s", serverId, "@h", hash)));
            // Worker time is in microseconds: 5000000 + 1000000 = 6000000 µs, or 6000 ms.
            Assert.Equal(6000L, Convert.ToInt64(db.Exec("select TotalWorkerTimeMs from sqlp_wta_QueryStats where ServerId = @s", "@s", serverId)));
            // The plan run most often (plan hash 07..) with its findings; the other plan's handle is not in the cache.
            Assert.Null(QueryInsightCollector.LastError);
            // Impact 85.3 is stored as 85. CONVERT_IMPLICIT gives ImplicitConversion, Lookup="1"
            // gives KeyLookup, and the clustered index scan gives Scan.
            Assert.Equal("MissingIndex:85;ImplicitConversion;KeyLookup;Scan", db.Exec("select Findings from sqlp_wta_QueryPlans where ServerId = @s", "@s", serverId));
            // The index name is IX_SQLPlanner_ followed by the table. Equality columns become keys
            // and include columns become INCLUDE.
            Assert.Equal("CREATE NONCLUSTERED INDEX [IX_SQLPlanner_Orders] ON [Sales].[dbo].[Orders] ([CustomerId]) INCLUDE ([Total]);",
                db.Exec("select MissingIndexDdl from sqlp_wta_QueryPlans where ServerId = @s", "@s", serverId));

            // A plan already captured is not stored again.
            QueryInsightCollector.Collect(server, new List<byte[]> { hash });
            // One plan row after the second Collect.
            Assert.Equal(1, Convert.ToInt32(db.Exec("select count(*) from sqlp_wta_QueryPlans where ServerId = @s", "@s", serverId)));
        }

        [Fact]
        public void Error_log_events_alert_once_and_only_inside_the_window_of_a_required_category()
        {
            string jobId = NewJob("master"), offJob = NewJob("master");
            // Parameter1 of 300 acts as the window in minutes: the failed login 10 minutes old
            // counts and the one 400 minutes old does not.
            Threshold(jobId, "INVALID_LOGIN", "300", "", true);
            Threshold(offJob, "INVALID_LOGIN", "300", "", false);
            foreach (string job in new[] { jobId, offJob })
            {
                ErrorLog(job, 10, "Login failed for user 'app'. Reason: Password did not match.");
                ErrorLog(job, 400, "Login failed for user 'old'.");
                // Not a failed login, so it never counts.
                ErrorLog(job, 5, "Starting up database 'Sales'.");
            }

            AlertMethods.Detect_INVALID_LOGIN(Now(), jobId, "alert job", log);
            AlertMethods.Detect_INVALID_LOGIN(Now(), offJob, "alert job", log);
            Assert.Equal(1, Alerts(jobId, "INVALID_LOGIN"));
            Assert.StartsWith("1 event(s)", (string)Q("select Alert_Msg from Alert_Session_Data_Found where JobID = @id", jobId));
            Assert.Equal(0, Alerts(offJob, "INVALID_LOGIN"));

            // Unlike CPU, a repeat run with no new event raises nothing, while one new event
            // alerts again without any dismissal.
            AlertMethods.Detect_INVALID_LOGIN(Now(), jobId, "alert job", log);
            Assert.Equal(1, Alerts(jobId, "INVALID_LOGIN"));
            ErrorLog(jobId, 1, "Login failed for user 'sa'.");
            AlertMethods.Detect_INVALID_LOGIN(Now(), jobId, "alert job", log);
            Assert.Equal(2, Alerts(jobId, "INVALID_LOGIN"));
            // Severity classes are matched on the error's severity, not on any number in the text.
            Threshold(jobId, "FATAL ERROR", "60", "", true);
            ErrorLog(jobId, 2, "Error: 9002, Severity: 17, State: 2.");
            AlertMethods.Detect_FATAL_ERROR(Now(), jobId, "alert job", log);
            // Severity 17 raises no FATAL ERROR alert, though 9002 is a large number.
            Assert.Equal(0, Alerts(jobId, "FATAL ERROR"));
            ErrorLog(jobId, 1, "Error: 823, Severity: 24, State: 2.");
            AlertMethods.Detect_FATAL_ERROR(Now(), jobId, "alert job", log);
            // Severity 24 does.
            Assert.Equal(1, Alerts(jobId, "FATAL ERROR"));
        }

        [Fact]
        public void Database_state_and_backup_rules_follow_the_latest_pull_and_the_chosen_databases()
        {
            string jobId = NewJob("master");
            DateTime older = DateTime.Now.AddHours(-2), latest = DateTime.Now.AddMinutes(-1);
            db.Exec("insert into Alert_Database_State (JobID, DBName, State_Desc, CreateDateTime) values (@id, 'Sales', 'OFFLINE', @t)", "@id", jobId, "@t", older);
            db.Exec("insert into Alert_Database_State (JobID, DBName, State_Desc, CreateDateTime) values (@id, 'Sales', 'ONLINE', @t), (@id, 'Hr', 'SUSPECT', @t)", "@id", jobId, "@t", latest);
            Threshold(jobId, "OFFLINE_DB", "", "", true);

            // Only rows of the latest CreateDateTime count. The OFFLINE Sales row two hours old is
            // ignored because Sales is ONLINE in the latest pull.
            AlertMethods.Detect_OfflineDatabases(Now(), jobId, "alert job", log);
            AlertMethods.Detect_SuspectDatabases(Now(), jobId, "alert job", log);
            Assert.Equal(0, Alerts(jobId, "OFFLINE_DB"));
            // The suspect alert is raised with no SUSPECT_DB threshold row defined.
            Assert.Equal(1, Alerts(jobId, "SUSPECT_DB"));
            Assert.Equal("Hr", Q("select Object_Name from Alert_Session_Data_Found where JobID = @id", jobId));

            // Full backups: Sales is recent, Hr two days old, Ops never backed up, Test not chosen.
            db.Exec("insert into Alert_Backup_History (JobID, DBName, Backup_Type, Last_Backup_Finish_Date, CreateDateTime) values (@id, 'Sales', 'D', @recent, @t), (@id, 'Hr', 'D', @old, @t), (@id, 'Test', 'D', @old, @t)",
                "@id", jobId, "@recent", DateTime.Now.AddHours(-3), "@old", DateTime.Now.AddDays(-2), "@t", latest);
            // Parameter2 is the allowed age in days. Hr (2 days old) and Ops (no backup) alert,
            // Sales (3 hours) does not, and Test is not in Parameter1.
            Threshold(jobId, "FULL_BACKUP_MISSING_ALERT_ONLY", "[Sales],[Hr],[Ops]", "1", true, 1);
            AlertMethods.Detect_FULL_BACKUP_MISSING_ALERT_ONLY_Threshold(Now(), jobId, "alert job", log);
            Assert.Equal(2, Alerts(jobId, "FULL_BACKUP_MISSING_ALERT_ONLY"));
            Assert.Equal(0, Convert.ToInt32(Q("select count(*) from Alert_Session_Data_Found where JobID = @id and Object_Name in ('Sales', 'Test')", jobId)));

            // Differential backups are not looked for on the days the job skips.
            Threshold(jobId, "DIFF_BACKUP_MISSING_ALERT_ONLY", "[Hr]", "24", true, 2);
            // The postpone field lists skipped weekdays. Including today's makes the detector skip
            // this run.
            db.Exec("update AlertMe_Threshold_Definition set Notification_postpone_HowLong_HH_MM_DD = @d where JobID = @id and CategoryName = 'DIFF_BACKUP_MISSING_ALERT_ONLY'", "@id", jobId, "@d", "Monday," + DateTime.Now.DayOfWeek);
            AlertMethods.Detect_DIFF_BACKUP_MISSING_ALERT_ONLY_Threshold(Now(), jobId, "alert job", log);
            Assert.Equal(0, Alerts(jobId, "DIFF_BACKUP_MISSING_ALERT_ONLY"));
        }

        [Fact]
        public void Drive_and_blocking_thresholds_compare_with_the_stored_parameters()
        {
            string jobId = NewJob("master");
            DateTime pulled = DateTime.Now.AddMinutes(-1);
            db.Exec("insert into Alert_ServerDiskSpace (JobID, Drive_Name, Drive_Size_GB, Free_Space_GB, Space_Free_Percentage, CreateDateTime) values (@id, 'C:\\', 100, 20, 20, @t), (@id, 'D:\\', 100, 50, 50, @t)", "@id", jobId, "@t", pulled);
            // Parameter1 is the free-space percentage. C: at 20 % is below 30 and alerts, D: at 50
            // % does not.
            Threshold(jobId, "DISKDRIVE", "30", "NOT_REQUIRED", true, 1);
            AlertMethods.DetectDISKDRIVEThreshold(Now(), jobId, "alert job", log);
            Assert.Equal(1, Alerts(jobId, "DISKDRIVE"));
            Assert.Equal("C:\\", Q("select Drive_Name from Alert_ServerDiskSpace where JobID = @id and ThresholdCategoryName = 'DISKDRIVE'", jobId));

            db.Exec("insert into Alert_Deadlock_Blocking_Event (JobID, Event_Name, EventDateTime, DatabaseName, Duration_Sec, CreateDateTime) values (@id, 'blocked_session', @t, 'Sales', 12, @t)", "@id", jobId, "@t", pulled);
            // Parameter2 is the blocking duration in seconds. The alert is stored under BLOCKING,
            // not under the threshold's category name.
            Threshold(jobId, "DEADLOCK_BLOCKING", "NOT_REQUIRED", "30", true, 20);
            AlertMethods.DetectBLockThreshold(Now(), jobId, "alert job", log);
            // 12 s of blocking stays under 30 s.
            Assert.Equal(0, Alerts(jobId, "BLOCKING"));
            db.Exec("insert into Alert_Deadlock_Blocking_Event (JobID, Event_Name, EventDateTime, DatabaseName, Duration_Sec, CreateDateTime) values (@id, 'blocked_session', @t, 'Sales', 31, @t)", "@id", jobId, "@t", DateTime.Now);
            AlertMethods.DetectBLockThreshold(Now(), jobId, "alert job", log);
            // 31 s crosses it.
            Assert.Equal(1, Alerts(jobId, "BLOCKING"));
        }

        [Fact]
        public void Detectors_with_e_mail_run_only_for_a_monitored_job()
        {
            string on = NewJob("master"), off = NewJob("master"), deleted = NewJob("master");
            db.Exec("update AlertMe set Is_Monitoring = 0 where JobID = @id", "@id", off);
            db.Exec("update JobMaster set IsDeleted = 1 where JobID = @id", "@id", deleted);
            Assert.Equal("YES", AlertMethods.check_if_run_detect_alert_email(on));
            Assert.Equal("NO", AlertMethods.check_if_run_detect_alert_email(off));
            Assert.Equal("NO", AlertMethods.check_if_run_detect_alert_email(deleted));
            // A job with no rows at all also gives NO.
            Assert.Equal("NO", AlertMethods.check_if_run_detect_alert_email(Guid.NewGuid().ToString()));
        }
    }
}
