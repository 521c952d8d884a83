using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Sockets;
using MySQLBackupWebApp;
using MySQLBackupWebApp.Shared;
using Npgsql;
using SQLTaskRunConsoleApp;
using SQLTaskRunConsoleApp.Collector;
using Xunit;

namespace Tests;

/// <summary>
/// The console program's jobs (003) behind its licence gate, as Program.Main joins them. Repository and monitored
/// SQL Server: the stand-in; PostgreSQL from PGHOST/PGPORT/PGUSER/PGPASSWORD (default 127.0.0.1:5432 postgres).
/// Stored passwords are encrypted with the credentials key, as the pages store them.
/// </summary>
[Collection("sql")]
public class ConsoleJobsTests
{
    private readonly SqlServerFixture db;
    private readonly string logDir = ConfigurationManager.AppSettings["LogFilePath"];

    /// <summary>
    /// xUnit creates a new instance for each test; the fixture is shared through the "sql"
    /// collection, so these tests never run in parallel with others in it.
    /// </summary>
    public ConsoleJobsTests(SqlServerFixture db)
    {
        this.db = db;
    }

    private string Server => new SqlConnectionStringBuilder(db.ConnectionString).DataSource;

    /// <summary>
    /// Eight hex characters of a dashless Guid keep names short and unique per run.
    /// </summary>
    private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);

    private object OnTarget(string catalog, string sql)
    {
        // Same server and login as the repository, but on the given catalog.
        SqlConnectionStringBuilder b = new SqlConnectionStringBuilder(db.ConnectionString) { InitialCatalog = catalog };
        using (SqlConnection conn = new SqlConnection(b.ConnectionString))
        {
            conn.Open();
            return new SqlCommand(sql, conn).ExecuteScalar();
        }
    }

    private object RunProcedure(string name, int timeout)
    {
        using (SqlConnection con = new SqlConnection(db.ConnectionString))
        using (SqlCommand cmd = new SqlCommand(name, con) { CommandType = CommandType.StoredProcedure, CommandTimeout = timeout })
        {
            con.Open();
            return cmd.ExecuteScalar();
        }
    }

    private string NewJob(int jobType, int sendEmailOn = 9)
    {
        string jobId = Guid.NewGuid().ToString();
        db.Exec("insert into JobMaster (JobID, JobName, JobType, SendEmailOn, JobExecutionStatusEmailRecepient) values (@id, 'job', @t, @e, 'dba@example.org')",
            "@id", jobId, "@t", jobType, "@e", sendEmailOn);
        return jobId;
    }

    private int Count(string sql, params object[] nameValuePairs) => Convert.ToInt32(db.Exec(sql, nameValuePairs));

    private decimal Dec(string sql, params object[] nameValuePairs) => Convert.ToDecimal(db.Exec(sql, nameValuePairs));

    /// <summary>A password as the pages store it: encrypted with the credentials key (SqlPlanner.CredentialKey).</summary>
    private static string Cipher(string plain) => CryptoEngine.Encrypt(plain, CryptoEngine.CredentialKey);

    /// <summary>
    /// A missing or unset log folder yields no files instead of throwing.
    /// </summary>
    private string[] Logs(string prefix) => Directory.Exists(logDir) ? Directory.GetFiles(logDir, prefix + "*") : new string[0];

    [Fact]
    public void Orchestrate_mode_turns_Windows_server_samples_into_alerts_once()
    {
        string busy = Unique("busy"), down = Unique("down"), calm = Unique("calm");
        // Each row is server, category, online flag, base CPU. Busy samples 90, 91 and 92 exceed
        // the primary limit of 80, calm samples 21 to 23 stay under it, and the down server
        // reports offline.
        foreach (string[] t in new[] { new[] { busy, "CPU", "1", "89" }, new[] { down, "SERVER_DOWN", "0", "0" }, new[] { calm, "CPU", "1", "20" } })
            for (int minute = 1; minute <= 3; minute++)
            {
                // The threshold row is inserted once per server; each minute adds one sample,
                // dated 1 to 3 minutes back.
                if (minute == 1)
                    db.Exec("insert into Win_Server_Alert_Threshold_Settings (ServerGuid, CategoryType, Is_Required, ThresholdLimit_Primary, ThresholdLimit1_Secondary) values (@g, @c, 1, '80', '5')", "@g", t[0], "@c", t[1]);
                db.Exec("insert into Srvr_Monitoring_Results (ServerGuid, IsOnline, CPUUsage, [Timestamp]) values (@g, @on, @cpu, @t)",
                    "@g", t[0], "@on", t[2] == "1", "@cpu", double.Parse(t[3]) + minute, "@t", DateTime.Now.AddMinutes(-minute));
            }

        // The second run checks that alerts already raised are not raised again: each count below
        // stays at 1.
        Assert.Equal("SUCCESS", RunProcedure("USP_ORCHESTRATE_SERVER_ALERTING_CHECKS", 600));
        RunProcedure("USP_ORCHESTRATE_SERVER_ALERTING_CHECKS", 600);

        string alerts = "select count(*) from Alert_Session_Data_Found_Warning_Critical where ServerGuid = @g";
        Assert.Equal(1, Count(alerts + " and ThresholdCategoryName = 'CPU' and Warning_Or_Critical = 'Warning'", "@g", busy));
        Assert.Equal(1, Count(alerts + " and ThresholdCategoryName = 'SERVER_DOWN' and Warning_Or_Critical = 'Critical'", "@g", down));
        Assert.Equal(0, Count(alerts, "@g", calm));
    }

    private static NpgsqlConnectionStringBuilder Pg(string database)
    {
        // An empty variable is treated the same as an unset one.
        Func<string, string, string> env = (n, d) => string.IsNullOrEmpty(Environment.GetEnvironmentVariable(n)) ? d : Environment.GetEnvironmentVariable(n);
        return new NpgsqlConnectionStringBuilder
        {
            Host = env("PGHOST", "127.0.0.1"), Port = int.Parse(env("PGPORT", "5432")), Username = env("PGUSER", "postgres"),
            Password = env("PGPASSWORD", "postgres"), Database = database
        };
    }

    private static void OnPg(string database, string sql)
    {
        using (NpgsqlConnection con = new NpgsqlConnection(Pg(database).ConnectionString))
        {
            con.Open();
            new NpgsqlCommand(sql, con).ExecuteNonQuery();
        }
    }

    [Fact]
    public void Monitor_postgresql_reads_its_server_list_and_collects_each_server()
    {
        // The system_stats functions and pg_stat_statements are the monitored database's input; pg_stat_database is PostgreSQL's own.
        NpgsqlConnectionStringBuilder pg = Pg("postgres");
        string database = Unique("ct_pg_");
        // Unique yields lowercase letters, digits and underscores, so the name can be used
        // unquoted.
        OnPg("postgres", "create database " + database);
        try
        {
            OnPg(database, "create function pg_sys_cpu_usage_info() returns table (usermode_normal_process_percent real, usermode_niced_process_percent real, kernelmode_process_percent real, " +
                "idle_mode_percent real) language sql as 'select 12.5::real, 0.5::real, 7.25::real, 79.75::real';" +
                "create function pg_sys_memory_info() returns table (total_memory bigint, used_memory bigint, free_memory bigint, swap_total bigint, swap_used bigint, swap_free bigint) " +
                "language sql as 'select 17179869184, 7838315315, 9341553868, 2147483648, 0, 2147483648';" +
                "create table pg_stat_statements (dbid oid, queryid bigint, query text, calls bigint, total_exec_time float8, rows bigint);" +
                "insert into pg_stat_statements select d.oid, q.* from pg_database d, (values (101, 'select slow', 4, 800.0, 40), (102, 'select fast', 10, 50.0, 10), " +
                "(103, 'never ran', 0, 500.0, 0)) q where d.datname = current_database();");
            // A server as Create_PgAlert stores it: the password encrypted with the credentials key.
            db.Exec("insert into PgServerMaster (DisplayName, HostName, Port, DatabaseName, UserName, PasswordEncrypted, UseSsl, SampleFrequencySec) values ('pg', @h, @p, @d, @u, @pw, 0, 60)",
                "@h", pg.Host, "@p", pg.Port, "@d", database, "@u", pg.Username, "@pw", Cipher(pg.Password));
            // The database name is unique per run, so it identifies the server row just inserted.
            int serverId = Convert.ToInt32(db.Exec("select PgServerId from PgServerMaster where DatabaseName = @d", "@d", database));

            // Every active server in PgServerMaster is collected, so the checks below filter by
            // this server's id.
            PgCollector.CollectAllServersOnceAsync().GetAwaiter().GetResult();

            string where = " where PgServerId = @s";
            Assert.Equal(7.25m, Dec("select KernelPct from PgCpuUsageHistory" + where, "@s", serverId));
            // Memory in whole GB, rounded up: 7.3 GB used is stored as 8.
            Assert.Equal(8m, Dec("select UsedGB from PgMemoryUsageHistory" + where, "@s", serverId));
            Assert.Equal(9m, Dec("select FreeGB from PgMemoryUsageHistory" + where, "@s", serverId));
            Assert.Equal(1, Count("select count(*) from PgDbStatsHistory" + where + " and DatabaseName = @d", "@s", serverId, "@d", database));
            // Only statements that ran and took over 100 ms.
            Assert.Equal(1, Count("select count(*) from PgTopQueriesHistory" + where, "@s", serverId));
            // Query 101 ran 4 times in 800 ms, so 200 ms each; 102 averages 50 / 10 = 5 ms and 103
            // never ran, so neither is stored.
            Assert.Equal(200m, Dec("select AvgExecTimeMs from PgTopQueriesHistory" + where + " and QueryId = 101", "@s", serverId));
        }
        finally
        {
            db.Exec("update PgServerMaster set IsActive = 0 where DatabaseName = @d", "@d", database);
            // WITH (FORCE) ends sessions still connected to the database, such as connections kept
            // in Npgsql's pool, which would otherwise block the drop.
            OnPg("postgres", "drop database " + database + " with (force)");
        }
    }

    private static int waitServers;

    // As CreateAlert registers it.
    private long NewWaitServer(string host, string catalog)
    {
        // A millisecond timestamp (17 digits, well inside a long) plus a static counter, so
        // servers created in the same millisecond, even by different test instances, still get
        // distinct ids.
        long serverId = Convert.ToInt64(DateTime.Now.ToString("yyyyMMddHHmmssfff")) + ++waitServers;
        db.Exec("insert into sqlp_wta_Monitored_Servers (ServerId, FriendlyName, HostName, DefaultDatabase, AuthType, LoginName, EncryptedPassword, SampleIntervalMs) values (@id, 'w', @h, @d, 1, 'sa', @pw, 1000)",
            "@id", serverId, "@h", host, "@d", catalog, "@pw", CryptoHelper.Encrypt("standin"));
        return serverId;
    }

    private object WaitServer(string column, long serverId) => db.Exec("select " + column + " from sqlp_wta_Monitored_Servers where ServerId = @id", "@id", serverId);

    [Fact]
    public void WaitsAnalysis_mode_takes_the_lease_samples_the_waits_and_stores_them()
    {
        // The DMVs the sample reads, filled on the monitored server (sys.dm_exec_sql_text is a table whose first
        // column is the function's argument).
        string catalog = Unique("mon_wait_");
        OnTarget(catalog, "create table sys.dm_os_waiting_tasks (session_id int, wait_type nvarchar(60)); create table sys.databases (database_id int, name nvarchar(128)); " +
            "create table sys.dm_exec_requests (session_id int, query_hash varbinary(8), database_id int, sql_handle varbinary(64), statement_start_offset int, statement_end_offset int, status nvarchar(30)); " +
            "create table sys.dm_exec_sql_text (sql_handle varbinary(64), text nvarchar(max))");
        // Only session 61 has a request, in database 5 named Sales; offsets 0 and -1 take the
        // whole statement text.
        OnTarget(catalog, "insert into sys.databases values (5, N'Sales'); insert into sys.dm_os_waiting_tasks values (61, N'LCK_M_X'), (62, N'SLEEP_TASK'); " +
            "insert into sys.dm_exec_requests values (61, 0x0102030405060708, 5, 0xAA, 0, -1, N'suspended'); insert into sys.dm_exec_sql_text values (0xAA, N'UPDATE Orders SET x = 1')");
        long serverId = NewWaitServer(Server, catalog), held = NewWaitServer(Server, catalog), inactive = NewWaitServer(Server, catalog);
        string lease = "update sqlp_wta_Monitored_Servers set CollectorLeaseUntilUtc = DATEADD(SECOND, @s, GETUTCDATE()) where ServerId = @id";
        // Five seconds in the past is an expired lease that may be taken over; sixty seconds ahead
        // is one held by another run.
        db.Exec(lease, "@s", -5, "@id", serverId);
        db.Exec(lease, "@s", 60, "@id", held);
        db.Exec("update sqlp_wta_Monitored_Servers set IsActive = 0 where ServerId = @id", "@id", inactive);

        // A lease held by another run, or an inactive server: nothing is done.
        Assert.Equal(-1, WaitStatsCollector.CollectAndStore(held));
        Assert.Equal(-1, WaitStatsCollector.CollectAndStore(inactive));
        // The refused call leaves the other run's lease in place.
        Assert.NotEqual(DBNull.Value, WaitServer("CollectorLeaseUntilUtc", held));

        // An expired lease is taken over: the user wait is stored by hash, wait type and database (the benign
        // SLEEP_TASK is not), with its statement text; the server is marked polled and the lease released.
        Assert.True(WaitStatsCollector.CollectAndStore(serverId) >= 1);
        // Exactly one row: the SLEEP_TASK wait of session 62 is not stored.
        Assert.Equal(1, Count("select count(*) from sqlp_wta_Minutely_Waits where ServerId = @id", "@id", serverId));
        Assert.Equal(1, Count("select count(*) from sqlp_wta_Minutely_Waits where ServerId = @id and WaitType = 'LCK_M_X' and DatabaseName = 'Sales' and SqlHash = 0x0102030405060708", "@id", serverId));
        Assert.Equal(1, Count("select count(*) from sqlp_wta_SqlText where ServerId = @id and SqlText = 'UPDATE Orders SET x = 1'", "@id", serverId));
        Assert.NotEqual(DBNull.Value, WaitServer("LastPolledUtc", serverId));
        Assert.Equal(DBNull.Value, WaitServer("CollectorLeaseUntilUtc", serverId));
    }

    [Fact]
    public void Rollup_mode_adds_each_finished_hour_once()
    {
        // Ticks give a server id that no earlier run has used, so only this test's rows are
        // counted.
        long serverId = DateTime.Now.Ticks;
        // The hour two hours back, truncated to its start, has surely finished; the row at the
        // current time falls in an unfinished hour.
        DateTime hour = DateTime.UtcNow.AddHours(-2);
        hour = new DateTime(hour.Year, hour.Month, hour.Day, hour.Hour, 0, 0);
        // Rows at minutes 5 and 40 of that hour sum to 1000 + 500 = 1500; the 70 ms row must not
        // be rolled up, which keeps the count at 1.
        foreach (object[] r in new[] { new object[] { hour.AddMinutes(5), 1000L }, new object[] { hour.AddMinutes(40), 500L }, new object[] { DateTime.UtcNow, 70L } })
            db.Exec("insert into sqlp_wta_Minutely_Waits (ServerId, IntervalUtc, SqlHash, WaitType, DatabaseName, TotalWaitTimeMs, SampleCount) values (@s, @t, 0x0101010101010101, 'LCK_M_X', 'Sales', @ms, 1)",
                "@s", serverId, "@t", r[0], "@ms", r[1]);

        // Running the due jobs twice shows that a finished hour is not added again.
        RunProcedure("sqlp_wta_usp_Run_Due_Jobs", 2600);
        RunProcedure("sqlp_wta_usp_Run_Due_Jobs", 2600);

        Assert.Equal(1, Count("select count(*) from sqlp_wta_Hourly_Waits where ServerId = @s", "@s", serverId));
        Assert.Equal(1500m, Dec("select TotalWaitTimeMs from sqlp_wta_Hourly_Waits where ServerId = @s and IntervalUtc = @t", "@s", serverId, "@t", hour));
    }

    [Fact]
    public void Backup_job_helpers_prepare_the_restore_log_the_failed_DBCC_and_summarise_its_output()
    {
        string jobId = NewJob(1), logId = Guid.NewGuid().ToString(), log = Path.Combine(logDir, Unique("c_App_BackupLog_") + ".txt");

        // Program passes Test_DBName bracket-quoted: it is quoted once; the restore reads the whole file path.
        string script = SQLMaint_Common_Jobs.PrepareRestoreDB_Cmd("[Sales]", true, "/restore/", " , RECOVERY", "Sales.bak", "/shared/", "/restore/Sales.bak");
        Assert.Contains("ALTER DATABASE [Sales] SET SINGLE_USER", script);
        // A name passed already bracketed must not be bracketed a second time.
        Assert.DoesNotContain("[[", script);
        Assert.Contains("N'/restore/Sales.bak'", script);

        // DBCC CHECKDB is the test server's (the stand-in answers it with an error): the failure is logged.
        SQLMaint_Common_Jobs.DBCC_CheckDB(Server, "master", "sa", "standin", "[Sales]", jobId, log, logId);
        Assert.Contains("Error while performin dbcc checkdb", File.ReadAllText(log));
        // A failed check leaves no DBCC_Result rows.
        Assert.Equal(0, Count("select count(*) from DBCC_Result where jobid = @id", "@id", jobId));

        // The mail's DBCC summary leaves out the informational messages 2593 and 8997.
        LogWriter.InsertLog_In_CE_JobLog(logId, jobId, "c_App_BackupLog_x.txt", "backup", DateTime.Now, DateTime.Now, true, "Sales.bak", "/backups/", log, "0");
        // Three messages are stored for this run, but only 8989 must appear in the summary.
        db.Exec("insert into DBCC_Result (jobid, LogID, DBName, Error, MessageText) values (@id, @l, 'Sales', 8989, 'CHECKDB found 0 allocation errors'), " +
            "(@id, @l, 'Sales', 2593, 'There are 10 rows'), (@id, @l, 'Sales', 8997, 'Service Broker')", "@id", jobId, "@l", logId);
        string summary = SQLMaint_Common_Jobs.Get_DBCC_Output(jobId, logId);
        Assert.Contains("CHECKDB found 0 allocation errors", summary);
        Assert.DoesNotContain("There are 10 rows", summary);
    }

    [Fact]
    public void Index_shrink_job_runs_its_command_with_the_stored_login_and_logs_each_run()
    {
        string catalog = Unique("mon_idx_"), jobId = NewJob(3, 0), runs = "select count(*) from JobLog where JobID = @id";
        OnTarget(catalog, "create table ran (n int)");
        db.Exec("insert into Index_Shrink_Stats (JobID, ServerAddress, UserID, PWD, DBName, CreatedDateTime, SQLCommand) values (@id, @s, 'sa', @pw, @d, getdate(), 'insert into ran values (1)')",
            "@id", jobId, "@s", Server, "@pw", Cipher("standin"), "@d", catalog);

        // The stored password is decrypted, the command runs on the job's server and database, and the run is logged.
        IndexMain_DBShrink.ExecuteSpecificIndexShrinkJob(jobId, 3, "idx job");
        Assert.Equal(1, Convert.ToInt32(OnTarget(catalog, "select count(*) from ran")));
        Assert.Equal(1, Count(runs + " and JobExecutionSuccessOrFail = 1", "@id", jobId));

        // Without settings nothing is decrypted: the command fails, is logged in JobLog and thrown.
        db.Exec("update Index_Shrink_Stats set IsDeleted = 1 where JobID = @id", "@id", jobId);
        Assert.ThrowsAny<Exception>(() => IndexMain_DBShrink.ExecuteSpecificIndexShrinkJob(jobId, 3, "idx job"));
        Assert.Equal(1, Count(runs + " and JobExecutionSuccessOrFail = 0 and LogDescription like '%Error Occured%'", "@id", jobId));
    }

    private void NewScripter(string jobId, string folder, bool deleteOld)
    {
        db.Exec("insert into DB_Scripter (JobID, ServerAddress, UserID, Password, DefaultDBToConnect, DBSelectedForScript, SelectedTablesArray, S_OptionTableSchema, S_OptionTableData, " +
            "S_OptionIncludeIfNotExists, S_OptionWithDependency, S_OptionIndexes, S_OptionDrops, ScriptFileName, SendEmailOn, ScriptView, ScriptFunctions, ScriptSP, ScriptUserPermisn, " +
            "ExecuteOnOtherServer, IsEnabledDeleteBackupFile, DeleteAfterNday) values (@id, @s, 'sa', @pw, 'master', 'Sales', 'Orders~#~Customers', 1, 0, 0, 0, 1, 0, @f, 0, 1, 1, 1, 1, 0, @del, 3)",
            "@id", jobId, "@s", Server, "@pw", Cipher("standin"), "@f", Path.Combine(folder, "Sales"), "@del", deleteOld);
    }

    /// <summary>
    /// DoCallBack sends this delegate into the other domain, so it is a static method with no
    /// captured state; the job id reaches it through the domain's SetData/GetData slot instead of a
    /// closure.
    /// </summary>
    private static void RunScriptingJob() => DB_Scripting.ExecuteSpecificDBScripterJob((string)AppDomain.CurrentDomain.GetData("jobId"), 11, "script job");

    [Fact]
    public void Scripting_job_reaches_SMO_with_the_stored_login_and_records_its_failure()
    {
        string jobId = NewJob(11, 0), folder = Path.Combine(Path.GetTempPath(), "backend-tests", Unique("scripts_"));
        Directory.CreateDirectory(folder);
        NewScripter(jobId, folder, false);

        // TableScripting decrypts the password and hands the login to SMO, whose Microsoft.Data.SqlClient does not
        // run under Mono (a host this machine lacks); the job's own catch path runs.
        // It runs in a domain of its own that stays loaded: unloading the objects that SqlClient leaves times out under Mono.
        AppDomain smo = AppDomain.CreateDomain("smo", null, AppDomain.CurrentDomain.SetupInformation);
        smo.SetData("jobId", jobId);
        smo.DoCallBack(RunScriptingJob);

        Assert.Equal("Error, Check Log.", db.Exec("select JobRunningStatus from JobMaster where JobID = @id", "@id", jobId));
        Assert.Contains("Microsoft.Data.SqlClient", (string)db.Exec("select LogDescription from JobLog where JobID = @id and JobExecutionSuccessOrFail = 0", "@id", jobId));
        Assert.Equal(0, Count("select count(*) from DB_Script_File_Location where JobID = @id", "@id", jobId));
        // The failure must happen before any script file is written.
        Assert.Empty(Directory.GetFiles(folder));
    }

    [Fact]
    public void Scripting_job_deletes_its_zip_files_only_after_the_configured_days()
    {
        string folder = Path.Combine(Path.GetTempPath(), "backend-tests", Unique("zips_")), jobId = NewJob(11), keepJob = NewJob(11);
        Directory.CreateDirectory(folder);
        NewScripter(jobId, folder, true);
        NewScripter(keepJob, folder, false);
        Func<string, string> zip = name =>
        {
            string sql = Path.Combine(folder, name + ".sql");
            File.WriteAllText(sql, "select 1");
            DB_Scripting.CreateZipFile(sql);
            // The zip is expected beside the script, with the same name and a .zip extension.
            return Path.ChangeExtension(sql, ".zip");
        };
        string oldTable = zip("old_Table"), oldView = zip("old_View"), newTable = zip("new_Table"), keptTable = zip("kept_Table");
        DB_Scripting.DBScript_FileGenerated_Log(jobId, oldTable, oldView, "", "", "", "INS");
        DB_Scripting.DBScript_FileGenerated_Log(jobId, newTable, "", "", "", "", "INS");
        DB_Scripting.DBScript_FileGenerated_Log(keepJob, keptTable, "", "", "", "", "INS");
        // One call logged both oldTable and oldView in a single row, so backdating by table
        // location ages both. Five days exceeds the three configured days. keptTable is as old,
        // but its job has deletion disabled.
        db.Exec("update DB_Script_File_Location set CreateDateTime = @t where Table_Script_Location in (@a, @b)", "@t", DateTime.Now.AddDays(-5), "@a", oldTable, "@b", keptTable);

        DB_Scripting.Delete_DBScript_ZipFile_AfterNday(jobId);
        DB_Scripting.Delete_DBScript_ZipFile_AfterNday(keepJob);

        Assert.False(File.Exists(oldTable) || File.Exists(oldView));
        Assert.True(File.Exists(newTable) && File.Exists(keptTable));
        string row = "from DB_Script_File_Location where Table_Script_Location = @a";
        Assert.Equal(true, db.Exec("select Is_File_Deleted " + row, "@a", oldTable));
        Assert.Equal(false, db.Exec("select Is_File_Deleted " + row, "@a", newTable));
    }

    private void SetMail(string route, string smtp, string port, string pass)
    {
        // All five EMAILSETTING keys are overwritten, including the route.
        foreach (string[] kv in new[] { new[] { "DEFAULT_OR_PUBLIC", route }, new[] { "SMTP", smtp }, new[] { "PORT", port }, new[] { "USER", "alerts@example.org" }, new[] { "PASS", pass } })
            db.Exec("update ApplicationConfiguration set Val = @v where ParameterDetails = 'EMAILSETTING' and Keys = @k", "@v", kv[1], "@k", kv[0]);
    }

    [Fact]
    public void Job_mail_goes_through_the_public_SMTP_route_with_the_stored_password()
    {
        // Port 0 lets the system pick a free port, read back from LocalEndpoint below.
        TcpListener smtp = new TcpListener(IPAddress.Loopback, 0);
        smtp.Start();
        var mails = new System.Collections.Generic.List<string>();
        // A background thread, so a blocked accept cannot keep the test process alive.
        new System.Threading.Thread(() => Part001Tests.ServeSmtp(smtp, mails)) { IsBackground = true }.Start();
        try
        {
            // As Settings stores the PUBLIC route: the SMTP password encrypted with the credentials key.
            SetMail("PUBLIC", "127.0.0.1", ((IPEndPoint)smtp.LocalEndpoint).Port.ToString(), Cipher("secret"));
            SendEmailToClient.SendEmail("dba@example.org", "CRITICAL - job", "failed");
            string mail = Assert.Single(mails);
            Assert.Contains("MAIL FROM:<alerts@example.org>", mail);
            Assert.Contains("RCPT TO:<dba@example.org>", mail);
            Assert.Contains("Subject: CRITICAL - job", mail);
        }
        finally
        {
            smtp.Stop();
            // Resets the mail settings so later tests do not send to this closed listener.
            SetMail("none", "", "", "");
        }
    }

    [Fact]
    public void Old_backup_files_are_deleted_only_for_successful_runs_past_their_retention()
    {
        // The monitored server's xp_delete_file, recording what it is asked to delete.
        OnTarget("master", "if object_id('deleted_backups') is null create table deleted_backups (path nvarchar(1000), ext nvarchar(10))");
        // The procedure is created only when absent, so reruns keep the first definition; it
        // records its arguments and deletes nothing.
        if (OnTarget("master", "select object_id('xp_delete_file')") == DBNull.Value)
            OnTarget("master", "create procedure sys.xp_delete_file @type int, @path nvarchar(1000), @ext nvarchar(10), @date datetime, @sub int as insert into deleted_backups values (@path, @ext)");
        Func<bool, bool, int, string, string> run = (enabled, success, age, location) =>
        {
            string jobId = NewJob(1), logId = Guid.NewGuid().ToString();
            // Every run keeps backups for 7 days. Only the 10-day-old, successful, enabled run
            // with a location qualifies.
            db.Exec("insert into BackupJobConfiguration (BackupID, JobID, ServerAddress, UserID, PWD, DBName, IsEnabledDeleteBackupFile, DeleteAfterNday) values (newid(), @id, @s, 'sa', @pw, 'master', @e, 7)",
                "@id", jobId, "@s", Server, "@pw", Cipher("standin"), "@e", enabled);
            LogWriter.InsertLog_In_CE_JobLog(logId, jobId, "c_App_BackupLog_x.txt", "backup", DateTime.Now, DateTime.Now, success, "Sales_" + logId + ".bak", location, "/tmp/x.txt", "0");
            // Backdates the run's log row by the given number of days, which decides whether
            // retention has passed.
            db.Exec("update JobLog set CreateDatetime = @t where LogFileID = @l", "@t", DateTime.Now.AddDays(-age), "@l", logId);
            return logId;
        };
        string due = run(true, true, 10, "/backups/"), young = run(true, true, 5, "/backups/"), failed = run(true, false, 10, "/backups/");
        string disabled = run(false, true, 10, "/backups/"), noLocation = run(true, true, 10, "");

        SQLMaint_Common_Jobs.DeleteBackupFileAfterNdays();

        string exists = "select IsBackupFileExistInServer from JobLog where LogFileID = @l";
        Assert.Equal(false, db.Exec(exists, "@l", due));
        Assert.NotEqual(DBNull.Value, db.Exec("select BackupFileDeleteDate from JobLog where LogFileID = @l", "@l", due));
        // The path handed to xp_delete_file is the location followed by the file name, and the
        // extension is passed without its dot.
        Assert.Equal(1, Convert.ToInt32(OnTarget("master", "select count(*) from deleted_backups where path = '/backups/Sales_" + due + ".bak' and ext = 'bak'")));
        foreach (string kept in new[] { young, failed, disabled, noLocation })
            Assert.Equal(true, db.Exec(exists, "@l", kept));
    }

    [Fact]
    public void Application_log_files_older_than_five_days_are_deleted()
    {
        string folder = Path.Combine(Path.GetTempPath(), "backend-tests", Unique("applog_"));
        Directory.CreateDirectory(folder);
        string old = Path.Combine(folder, "old.txt"), recent = Path.Combine(folder, "new.txt"), single = Path.Combine(folder, "one.txt");
        foreach (string f in new[] { old, recent, single }) File.WriteAllText(f, "x");
        // Under Mono on Linux a file's creation time is the older of its change and modification times.
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-7));
        File.SetLastWriteTime(recent, DateTime.Now.AddDays(-4));

        SQLMaint_Common_Jobs.DeleteAppLogFileAfterNdays("ALL_FILES", folder, "");
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(recent));

        // The single-file mode removes the named file even though it was just written.
        SQLMaint_Common_Jobs.DeleteAppLogFileAfterNdays("SINGLE", folder, "one.txt");
        Assert.False(File.Exists(single));
    }
}
