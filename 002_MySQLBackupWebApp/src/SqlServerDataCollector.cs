/*
 * Builds a plain-text report on the health of one SQL Server so that an AI query handler can read
 * it. The constructor looks up the target server's address, credentials, database and
 * authentication type for a job in the planner database and keeps the resulting connection string
 * in _connStr. Every section except the alert report then opens its own connection with that
 * string. CollectContextForAI runs the sections in a fixed order and wraps each one, so a section
 * that fails adds a bracketed note and a log line instead of stopping the others. The
 * constructor's jobId picks the server, while the jobId given to CollectContextForAI only filters
 * the alert report.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using static System.Net.Mime.MediaTypeNames;

namespace MySQLBackupWebApp
{
    /// <summary>
    /// Each instance is tied to the one job whose connection details its constructor loaded, and
    /// every query it runs against the monitored server goes through that stored connection string.
    /// </summary>
    public class SqlServerDataCollector
    {
        /// <summary>
        /// Set only in the constructor and read by every monitored-server section. If the lookup
        /// throws before it is assigned, it stays null, each section then fails when it opens its
        /// connection, and CollectContextForAI records each failure as an unavailable note.
        /// </summary>
        private readonly string _connStr;

        /// <summary>
        /// The connectionString argument is only a fallback. It is replaced whenever the stored
        /// authentication type matches one of the four labels below; otherwise its value, null by
        /// default, becomes _connStr.
        /// </summary>
        public SqlServerDataCollector(string connectionString=null, 
            string jobId = "")
        {
            string hostcon = "";
            string usercon = "";
            string pwdcon = "";
            string db = "";
            string type = "";

            // The lookup reads the planner's own database, named by the SQLPlanner_Compact_DB
            // config entry, and not the server being monitored.
            using (SqlConnection con = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                // Columns are read by position: 0 address, 1 user, 2 encrypted password, 3
                // database, 5 authentication type. Reordering the SELECT list changes which value
                // lands in which variable. With TOP 1 and no ORDER BY, a job with several AlertMe
                // rows yields any one of them, and NOLOCK lets it read uncommitted rows.
                string query = "select top 1 A.[ServerAddress],A.[UserID],A.[Pwd],A.[DBName],A.[SQL_Hosted_OSType],Login_Authentication_Type "
            + ",A.JobID "
            + " from JobMaster j  with(nolock) inner join[AlertMe] A with(nolock) "
            + "on A.JobID = J.JobID "
            + " Where J.JobID = @JobID ";

                try
                {
                    if (con.State == ConnectionState.Closed)
                    {
                        con.Open();
                    }
                    SqlCommand cmd = new SqlCommand(query, con);
                    cmd.Parameters.AddWithValue("@JobID", jobId);
                    cmd.CommandType = CommandType.Text;
                    SqlDataReader reader1 = cmd.ExecuteReader();
                    // When no row matches, all five values keep their empty initial values and the
                    // type matches none of the branches, so _connStr ends up as the
                    // connectionString argument.
                    if (reader1.Read())
                    {
                        hostcon = reader1[0].ToString();
                        usercon = reader1[1].ToString();
                        // The password column holds ciphertext, which CryptoEngine.Decrypt turns
                        // back into the password using CryptoEngine.CredentialKey before it goes
                        // into the connection string.
                        pwdcon = CryptoEngine.Decrypt(reader1[2].ToString(), CryptoEngine.CredentialKey);
                        db = reader1[3].ToString();                       
                        type = reader1[5].ToString();

                        reader1.Close();
                        reader1.Dispose();
                    }

                    this._connStr = $@"Data Source={hostcon.ToString()};Initial Catalog={db.ToString()};User ID={usercon.ToString()};Password={pwdcon.ToString()};";

                    // The labels are compared exactly, including case and spacing. SQL and Azure
                    // AD Password logins carry the user and password. Azure AD Integrated and
                    // Windows Authentication carry neither and connect as the identity the web
                    // process runs under.
                    if (type.ToString() == "SQL Server Authentication")
                    {
                        connectionString = $"Data Source={hostcon.ToString()};Initial Catalog={db.ToString()};User ID={usercon.ToString()};Password={pwdcon.ToString()};";
                    }
                    else if (type.ToString() == "Azure Active Directory - Password")
                    {
                        connectionString = $"Data Source={hostcon.ToString()};Authentication=Active Directory Password; Initial Catalog={db.ToString()}; User ID={usercon.ToString()};Password={pwdcon.ToString()};";
                    }
                    else if (type.ToString() == "Azure Active Directory - Integrated")
                    {
                        connectionString = $"Data Source={hostcon.ToString()}; Authentication=Active Directory Integrated; Initial Catalog={db.ToString()}; ";
                    }
                    else if (type.ToString() == "Windows Authentication")
                    {
                        connectionString = $"Data Source={hostcon.ToString()}; Integrated Security=true; Initial Catalog={db.ToString()}; ";
                    }
                    // Any type value other than the four labels leaves connectionString as the
                    // caller passed it.
                    this._connStr = connectionString;
                }
                catch (Exception ex)
                {
                    // The error is logged and swallowed, so the object is still created, with
                    // _connStr possibly null. LogFilePath is joined directly to the file name, so
                    // the setting needs its own trailing separator.
                    String LogPath = System.Web.Configuration.WebConfigurationManager.AppSettings["LogFilePath"] + "AIErrorLog.txt";
                    LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " The AI Query handler could not connect to SQL, Severe Error : {0} " + ex.Message, LogPath);
                }
            }
            
        }

        /// <summary>
        /// Returns text even when every section fails: the header followed by one bracketed note
        /// per failed section. The order of the calls below fixes the order of the sections in the
        /// output.
        /// </summary>
        public string CollectContextForAI(string jobId = "", string question = "")
        {
            String LogPath = System.Web.Configuration.WebConfigurationManager.AppSettings["LogFilePath"] + "AIErrorLog.txt";
            var sb = new StringBuilder();
            sb.AppendLine("=== LIVE SQL SERVER MONITORING DATA ===");
            // The stamp uses the web server's local clock, not the monitored server's.
            sb.AppendLine("Collected at: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine();

            // A section that throws may already have appended its heading and some rows, so the
            // bracketed note follows that partial output rather than replacing it.
            try { AppendTopWaits(sb); }
            catch (Exception ex2) { sb.AppendLine("[Wait stats unavailable: " + ex2.Message + "]");
                LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " The AI Query handler could not process AppendTopWaits : {0} " + ex2.Message, LogPath);
            }

            try { AppendTopCpuQueries(sb); }
            catch (Exception ex3) { sb.AppendLine("[Top queries unavailable: " + ex3.Message + "]");
                LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " The AI Query handler could not process AppendTopCpuQueries : {0} " + ex3.Message, LogPath);
            }

            try { AppendBlockingSessions(sb); }
            catch (Exception ex4) { sb.AppendLine("[Blocking unavailable: " + ex4.Message + "]");
                LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " The AI Query handler could not process AppendBlockingSessions : {0} " + ex4.Message, LogPath);
            }

            try { AppendDiskUsage(sb); }
            catch (Exception ex5) { sb.AppendLine("[Disk usage unavailable: " + ex5.Message + "]");
                LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " The AI Query handler could not process AppendDiskUsage : {0} " + ex5.Message, LogPath);
            }

            try { AppendServerProperties(sb); }
            catch (Exception ex6) { sb.AppendLine("[Server properties unavailable: " + ex6.Message + "]");
                LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " The AI Query handler could not process AppendServerProperties : {0} " + ex6.Message, LogPath);
            }

            try { AppendServerImportantKpi(sb); }
            catch (Exception ex7) { sb.AppendLine("[Server Important KPI unavailable: " + ex7.Message + "]");
                LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " The AI Query handler could not process AppendServerImportantKpi : {0} " + ex7.Message, LogPath);
            }

            // AppendDatabaseLatency and AppendAlertDetectedDashboardReport catch their own query
            // errors and write them inline. For those two, a failing query adds no entry to
            // AIErrorLog.txt.
            try { AppendDatabaseLatency(sb); }
            catch (Exception ex8) { sb.AppendLine("[Server Database Latency unavailable: " + ex8.Message + "]");
                LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " The AI Query handler could not process AppendDatabaseLatency : {0} " + ex8.Message, LogPath);
            }

            try
            {
                // Only this exact question text, punctuation included, passes null so the report
                // covers every job; any other question filters alerts by jobId.
                if (question.ToString() == "What alerts have been detected across all monitored servers?")
                {
                    AppendAlertDetectedDashboardReport(sb, null);
                }
                else
                {
                    AppendAlertDetectedDashboardReport(sb, jobId);
                }
            }
            catch (Exception ex9) { sb.AppendLine("[Server Alert unavailable: " + ex9.Message + "]");
                LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " The AI Query handler could not process AppendAlertDetectedDashboardReport : {0} " + ex9.Message, LogPath);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Lists the ten largest cumulative waits from sys.dm_os_wait_stats, leaving out the listed
        /// idle and background wait types. signal_pct is the share of wait time spent waiting for a
        /// CPU after the resource was ready. For example, 20000 ms total with 5000 ms signal prints
        /// 20.0s and 25.0%. NULLIF turns a zero total into NULL, which prints as an empty value.
        /// </summary>
        private void AppendTopWaits(StringBuilder sb)
        {
            sb.AppendLine("--- TOP WAIT TYPES (last cumulative) ---");
            using (var conn = new SqlConnection(_connStr))
            using (var cmd = new SqlCommand(@"
            SELECT TOP 10
                wait_type,
                waiting_tasks_count,
                CAST(wait_time_ms / 1000.0 AS DECIMAL(10,1)) AS wait_sec,
                CAST(signal_wait_time_ms * 100.0 / NULLIF(wait_time_ms,0) AS DECIMAL(5,1)) AS signal_pct
            FROM sys.dm_os_wait_stats
            WHERE wait_type NOT IN (
                'SLEEP_TASK','BROKER_TO_FLUSH','BROKER_TASK_STOP','CLR_AUTO_EVENT',
                'DISPATCHER_QUEUE_SEMAPHORE','FT_IFTS_SCHEDULER_IDLE_WAIT',
                'HADR_FILESTREAM_IOMGR_IOCOMPLETION','HADR_WORK_QUEUE',
                'ONDEMAND_TASK_QUEUE','REQUEST_FOR_DEADLOCK_SEARCH',
                'RESOURCE_QUEUE','SERVER_IDLE_CHECK','SLEEP_DBSTARTUP',
                'SLEEP_DBRECOVER','SLEEP_DBTASK','SLEEP_TEMPDBSTARTUP',
                'SNI_HTTP_ACCEPT','SP_SERVER_DIAGNOSTICS_SLEEP',
                'SQLTRACE_BUFFER_FLUSH','SQLTRACE_INCREMENTAL_FLUSH_SLEEP',
                'WAITFOR','XE_DISPATCHER_WAIT','XE_TIMER_EVENT',
                'BROKER_EVENTHANDLER','CHECKPOINT_QUEUE','DBMIRROR_EVENTS_QUEUE',
                'SQLTRACE_WAIT_ENTRIES','WAIT_XTP_OFFLINE_CKPT_NEW_LOG'
            )
            ORDER BY wait_time_ms DESC", conn))
            {
                // The 200-second timeout is set before ExecuteReader, so it applies to this query.
                conn.Open(); cmd.CommandTimeout = 200;
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        sb.AppendLine(string.Format("  {0}: {1}s total, {2} tasks, {3}% signal waits",
                            r["wait_type"], r["wait_sec"], r["waiting_tasks_count"], r["signal_pct"]));
            }
            sb.AppendLine();
        }

        /// <summary>
        /// Ranks cached plans by total CPU and reports averages per run. Worker and elapsed times
        /// are microseconds, and the bigint division by execution_count truncates before dividing
        /// by 1000.0. For example, 2,500,001 µs over 4 runs gives 625000, printed as 625.0 ms.
        /// </summary>
        private void AppendTopCpuQueries(StringBuilder sb)
        {
            sb.AppendLine("--- TOP 5 CPU-CONSUMING QUERIES (plan cache) ---");
            using (var conn = new SqlConnection(_connStr))
            using (var cmd = new SqlCommand(@"
            SELECT TOP 5
                CAST(total_worker_time / execution_count / 1000.0 AS DECIMAL(10,1)) AS avg_cpu_ms,
                execution_count,
                CAST(total_elapsed_time / execution_count / 1000.0 AS DECIMAL(10,1)) AS avg_elapsed_ms,
                SUBSTRING(st.text, (qs.statement_start_offset/2)+1,
                    ((CASE qs.statement_end_offset WHEN -1 THEN DATALENGTH(st.text)
                      ELSE qs.statement_end_offset END - qs.statement_start_offset)/2)+1) AS query_text
            FROM sys.dm_exec_query_stats qs
            CROSS APPLY sys.dm_exec_sql_text(qs.sql_handle) st
            ORDER BY total_worker_time DESC", conn))
            {
                conn.Open(); cmd.CommandTimeout = 200;
                // Numbers the queries Q1 to Q5 in descending total-CPU order.
                int i = 1;
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        var txt = r["query_text"].ToString().Trim();
                        // Caps each statement at 200 characters plus an ellipsis to keep the
                        // report short.
                        if (txt.Length > 200) txt = txt.Substring(0, 200) + "...";
                        sb.AppendLine(string.Format("  Q{0}: avg {1}ms CPU, {2}ms elapsed, ran {3}x",
                            i++, r["avg_cpu_ms"], r["avg_elapsed_ms"], r["execution_count"]));
                        sb.AppendLine("       " + txt);
                    }
            }
            sb.AppendLine();
        }

        /// <summary>
        /// Ranks the ten worst database files, not databases, so one database can appear once per
        /// file. Latency is the cumulative stall time divided by the operation count; the integer
        /// division truncates before the cast, so 900 ms over 400 reads gives 2.0. The WHERE clause
        /// drops files with no I/O, but reads or writes alone can still be zero, hence the CASE
        /// guard on each column.
        /// </summary>
        private void AppendDatabaseLatency(StringBuilder sb)
        {
            sb.AppendLine("--- TOP DATABASE I/O LATENCY (Worst Performers) ---");
            try
            {
                using (var conn = new SqlConnection(_connStr))
                using (var cmd = new SqlCommand(@"
                    SELECT TOP 10
                        DB_NAME(vfs.database_id) AS DatabaseName,
                        mf.physical_name AS FilePath,
                        mf.type_desc AS FileType,
                        CASE 
                            WHEN vfs.num_of_reads = 0 THEN 0 
                            ELSE CAST(vfs.io_stall_read_ms / vfs.num_of_reads AS DECIMAL(10,1)) 
                        END AS ReadLatency_ms,
                        CASE 
                            WHEN vfs.num_of_writes = 0 THEN 0 
                            ELSE CAST(vfs.io_stall_write_ms / vfs.num_of_writes AS DECIMAL(10,1)) 
                        END AS WriteLatency_ms,
                        CASE 
                            WHEN (vfs.num_of_reads + vfs.num_of_writes) = 0 THEN 0 
                            ELSE CAST(vfs.io_stall / (vfs.num_of_reads + vfs.num_of_writes) AS DECIMAL(10,1)) 
                        END AS TotalLatency_ms
                    FROM sys.dm_io_virtual_file_stats(NULL, NULL) AS vfs
                    JOIN sys.master_files AS mf 
                        ON vfs.database_id = mf.database_id 
                        AND vfs.file_id = mf.file_id
                    WHERE (vfs.num_of_reads + vfs.num_of_writes) > 0
                    ORDER BY TotalLatency_ms DESC", conn))
                {
                    conn.Open(); cmd.CommandTimeout = 200;
                    using (var r = cmd.ExecuteReader())
                    {
                        // HasRows is checked before reading so that an empty result prints a
                        // message instead of nothing.
                        if (!r.HasRows)
                        {
                            sb.AppendLine("  No active I/O latency data available.");
                        }
                        else
                        {
                            while (r.Read())
                            {
                                string dbName = r["DatabaseName"]?.ToString() ?? "Unknown";
                                string fileType = r["FileType"]?.ToString() ?? "N/A";
                                string readLat = r["ReadLatency_ms"]?.ToString() ?? "0";
                                string writeLat = r["WriteLatency_ms"]?.ToString() ?? "0";
                                string totalLat = r["TotalLatency_ms"]?.ToString() ?? "0";

                                sb.AppendLine(string.Format(
                                    "  DB: {0} ({1}) | Total Latency: {2}ms (Read: {3}ms, Write: {4}ms)",
                                    dbName, fileType, totalLat, readLat, writeLat));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are written into the report here and never reach the caller's handler or
                // the log file.
                sb.AppendLine(string.Format("  Error retrieving I/O latency: {0}", ex.Message));
            }

            sb.AppendLine();
        }

        /// <summary>
        /// Lists requests currently blocked by another session. wait_time is in milliseconds and
        /// the integer division gives whole seconds, so 1999 ms shows as 1. The snippet is the
        /// first 150 characters of the whole batch, not of the running statement.
        /// </summary>
        private void AppendBlockingSessions(StringBuilder sb)
        {
            sb.AppendLine("--- ACTIVE BLOCKING ---");
            using (var conn = new SqlConnection(_connStr))
            using (var cmd = new SqlCommand(@"
            SELECT
                r.session_id,
                r.blocking_session_id,
                r.wait_type,
                r.wait_time / 1000 AS wait_sec,
                SUBSTRING(st.text, 1, 150) AS query_snippet,
                DB_NAME(r.database_id) AS db_name
            FROM sys.dm_exec_requests r
            CROSS APPLY sys.dm_exec_sql_text(r.sql_handle) st
            WHERE r.blocking_session_id > 0", conn))
            {
                conn.Open(); cmd.CommandTimeout = 200;
                // Rows are counted because this reader is not checked with HasRows, and a zero
                // count is the only way to print the no-blocking line.
                int count = 0;
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        count++;
                        sb.AppendLine(string.Format("  Session {0} blocked by {1} on [{2}], waiting {3}s ({4})",
                            r["session_id"], r["blocking_session_id"], r["db_name"],
                            r["wait_sec"], r["wait_type"]));
                        sb.AppendLine("    Query: " + r["query_snippet"]?.ToString());
                    }
                if (count == 0) sb.AppendLine("  No active blocking detected.");
            }
            sb.AppendLine();
        }

        private void AppendDiskUsage(StringBuilder sb)
        {
            sb.AppendLine("--- DATABASE FILE SIZES ---");
            // FILEPROPERTY reads only the database in use, so the used pages of each file are
            // read inside its own database first; a database that is offline or closed to this
            // login shows its sizes with no used figure.
            using (var conn = new SqlConnection(_connStr))
            using (var cmd = new SqlCommand(@"
            CREATE TABLE #used (database_id INT, file_id INT, used_pages BIGINT);
            DECLARE @sql NVARCHAR(MAX) = N'';
            SELECT @sql = @sql + N'USE ' + QUOTENAME(name) + N'; INSERT INTO #used SELECT DB_ID(), file_id, FILEPROPERTY(name,''SpaceUsed'') FROM sys.database_files; '
            FROM sys.databases
            WHERE database_id > 4 AND state = 0 AND HAS_DBACCESS(name) = 1;
            EXEC (@sql);

            SELECT
                DB_NAME(mf.database_id) AS db_name,
                mf.type_desc,
                CAST(mf.size * 8.0 / 1024 AS DECIMAL(10,1)) AS size_mb,
                CAST(u.used_pages * 8.0 / 1024 AS DECIMAL(10,1)) AS used_mb
            FROM sys.master_files mf
            LEFT JOIN #used u ON u.database_id = mf.database_id AND u.file_id = mf.file_id
            WHERE mf.database_id > 4
            ORDER BY mf.size DESC", conn))
            {
                // The temp table and INSERTs return no result set, so the reader's first result is
                // the final SELECT. #used belongs to this connection's session and is gone once
                // the connection closes.
                conn.Open(); cmd.CommandTimeout = 200;
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        sb.AppendLine(string.Format("  [{0}] {1}: {2}MB total, {3}MB used",
                            r["db_name"], r["type_desc"], r["size_mb"], r["used_mb"]));
            }
            sb.AppendLine();
        }

        /// <summary>
        /// Reads the single row of sys.dm_os_sys_info. RAM is integer-divided into whole MB.
        /// DATEDIFF counts hour boundaries crossed, so a start at 10:59 and a current time of 11:01
        /// shows 1h.
        /// </summary>
        private void AppendServerProperties(StringBuilder sb)
        {
            sb.AppendLine("--- SERVER PROPERTIES ---");
            using (var conn = new SqlConnection(_connStr))
            using (var cmd = new SqlCommand(@"
            SELECT
                cpu_count,
                physical_memory_kb / 1024 AS ram_mb,
                sqlserver_start_time,
                DATEDIFF(HOUR, sqlserver_start_time, GETDATE()) AS uptime_hours
            FROM sys.dm_os_sys_info", conn))
            {
                // Only the first row is read, which matches the one-row view.
                conn.Open(); cmd.CommandTimeout = 200;
                using (var r = cmd.ExecuteReader())
                    if (r.Read())
                        sb.AppendLine(string.Format("  CPUs: {0}, RAM: {1}MB, Uptime: {2}h (since {3})",
                            r["cpu_count"], r["ram_mb"], r["uptime_hours"], r["sqlserver_start_time"]));
            }
            sb.AppendLine();
        }

        private void AppendServerImportantKpi(StringBuilder sb)
        {
            sb.AppendLine("--- Server Important KPI ---");
            // The batch requests counter is cumulative, so the batch samples it twice, one second
            // apart, and divides the change. Example: 5000 more batches over 1000 ms gives
            // 5000/sec. The buffer cache hit ratio counter is a fraction of its base counter as
            // read, so the ratio is the second reading over its base, times 100, and 0 when the
            // base is 0. PLE takes the minimum across all instances of the counter. CPU figures
            // come from the newest scheduler-monitor ring buffer record. Per-database session
            // counts are joined into one string through FOR XML PATH, and databases with no
            // sessions show as =0. The one-second WAITFOR makes this section always take at least
            // a second.
            using (var conn = new SqlConnection(_connStr))
            using (var cmd = new SqlCommand(@"
                    SET NOCOUNT ON;
 
                    DECLARE @SnapshotTime1 DATETIME2 = SYSDATETIME();
                    DECLARE @BatchRequests1 BIGINT;
 
                    SELECT @BatchRequests1 = cntr_value 
                    FROM sys.dm_os_performance_counters 
                    WHERE counter_name = 'Batch Requests/sec';
 
                    WAITFOR DELAY '00:00:01';
 
                    DECLARE @SnapshotTime2 DATETIME2 = SYSDATETIME();
                    DECLARE @BatchRequests2 BIGINT;
                    DECLARE @BufferCacheHit2 BIGINT;
                    DECLARE @BufferCacheBase2 BIGINT;
                    DECLARE @PLE BIGINT;
                    DECLARE @TotalServerConnections INT;
                    DECLARE @CurrentSuspendedRequests INT;
                    DECLARE @TotalMemoryUsageMB BIGINT;
                    DECLARE @TotalOSMemoryMB BIGINT;
                    DECLARE @AvailableOSMemoryMB BIGINT;
                    DECLARE @SQLCPU INT;
                    DECLARE @TotalOSCPU INT;
 
                    SELECT @BatchRequests2 = cntr_value 
                    FROM sys.dm_os_performance_counters 
                    WHERE counter_name = 'Batch Requests/sec';

                    SELECT @BufferCacheHit2 = cntr_value 
                    FROM sys.dm_os_performance_counters 
                    WHERE counter_name = 'Buffer cache hit ratio';

                    SELECT @BufferCacheBase2 = cntr_value 
                    FROM sys.dm_os_performance_counters 
                    WHERE counter_name = 'Buffer cache hit ratio base';
 
                    SELECT @PLE = MIN(cntr_value) 
                    FROM sys.dm_os_performance_counters 
                    WHERE counter_name = 'Page life expectancy';

                    SELECT @TotalServerConnections = COUNT(*) 
                    FROM sys.dm_exec_connections;

                    SELECT @CurrentSuspendedRequests = COUNT(*) 
                    FROM sys.dm_exec_requests 
                    WHERE status = 'suspended';
 
                    SELECT @TotalMemoryUsageMB = physical_memory_in_use_kb / 1024 
                    FROM sys.dm_os_process_memory;
 
                    SELECT 
                        @TotalOSMemoryMB = total_physical_memory_kb / 1024,
                        @AvailableOSMemoryMB = available_physical_memory_kb / 1024
                    FROM sys.dm_os_sys_memory;
 
                      SELECT TOP 1 
                            @SQLCPU = record.value('(./Record/SchedulerMonitorEvent/SystemHealth/ProcessUtilization)[1]', 'int')  ,
                            @TotalOSCPU = 100 - record.value('(./Record/SchedulerMonitorEvent/SystemHealth/SystemIdle)[1]', 'int')  
                        FROM (
                            SELECT CAST(record AS XML) AS record 
                            FROM sys.dm_os_ring_buffers 
                            WHERE ring_buffer_type = N'RING_BUFFER_SCHEDULER_MONITOR' 
                              AND record LIKE '%<SystemHealth>%'
                        ) AS x
                        ORDER BY record.value('(./Record/@id)[1]', 'int') DESC;
 
                    DECLARE @DbConnectionsList VARCHAR(MAX);

                    SET @DbConnectionsList = (
                        SELECT d.name + '=' + CAST(COUNT(s.session_id) AS VARCHAR(10)) + '; '
                        FROM sys.databases d
                        LEFT JOIN sys.dm_exec_sessions s ON d.database_id = s.database_id
                        GROUP BY d.name
                        FOR XML PATH(''), TYPE
                ).value('.', 'VARCHAR(MAX)');
 
                    SELECT 
                        @TotalServerConnections AS [TotalServerConnections],
                        ISNULL(@DbConnectionsList, 'None') AS [ConnectionsPerDatabase],
                        @SQLCPU AS [SqlCpuUsage],
                        @TotalOSCPU AS [TotalOsCpuUsage],
                        @PLE AS [PageLifeExpectancy],
                        CASE 
                            WHEN @BufferCacheBase2 = 0 THEN 0
                            ELSE CAST((@BufferCacheHit2 * 100.0) / @BufferCacheBase2 AS DECIMAL(5,2))
                        END AS [BufferCacheHitRatio],
                        CAST((@BatchRequests2 - @BatchRequests1) * 1000.0 / DATEDIFF(millisecond, @SnapshotTime1, @SnapshotTime2) AS BIGINT) AS [BatchRequestsPerSec],
                        @CurrentSuspendedRequests AS [CurrentSuspendedRequests],
                        @TotalMemoryUsageMB AS [SqlMemoryUsageMB],
                        @TotalOSMemoryMB AS [TotalOsMemoryMB],
                        @AvailableOSMemoryMB AS [AvailableOsMemoryMB],
                        CAST((((@TotalOSMemoryMB - @AvailableOSMemoryMB) * 100.0) / NULLIF(@TotalOSMemoryMB, 0)) AS DECIMAL(5,2)) AS [OsMemoryUsagePercent];
                    ", conn))
            {
                // The 200-second timeout leaves ample room for the batch's built-in one-second
                // delay.
                conn.Open(); cmd.CommandTimeout = 200;
                using (var r = cmd.ExecuteReader())
                    if (r.Read())
                    {
                        sb.AppendLine(string.Format("  Connections: Total={0} | Suspended Requests={1}", r["TotalServerConnections"], r["CurrentSuspendedRequests"]));
                        sb.AppendLine(string.Format("  CPU Usage:   SQL Engine={0}% | Total Host={1}%", r["SqlCpuUsage"], r["TotalOsCpuUsage"]));
                        sb.AppendLine(string.Format("  Throughput:  Batch Requests={0}/sec", r["BatchRequestsPerSec"]));
                        sb.AppendLine(string.Format("  Memory (SQL):Usage={0} MB | PLE={1} sec | Cache Hit Ratio={2}%", r["SqlMemoryUsageMB"], r["PageLifeExpectancy"], r["BufferCacheHitRatio"]));
                        sb.AppendLine(string.Format("  Memory (OS): Total={0} MB | Available={1} MB | Load={2}%", r["TotalOsMemoryMB"], r["AvailableOsMemoryMB"], r["OsMemoryUsagePercent"]));
                        sb.AppendLine("  Database Connections Detail:");
                        // The list ends with a separator and space, such as "master=3; tempdb=0;
                        // ", and Trim removes only the trailing space. A NULL list arrives as
                        // 'None' from ISNULL.
                        string connDetails = r["ConnectionsPerDatabase"].ToString().Trim();
                        sb.AppendLine("       " + connDetails);
                    }
            }
            sb.AppendLine();
        }

        /// <summary>
        /// Runs the dashboard stored procedure against the planner database, not the monitored
        /// server, with a null jobId covering all jobs. If now is day D at 15:00, FromDate is D−1
        /// at 00:00 and ToDate is D+1 at 23:59:59.
        /// </summary>
        private void AppendAlertDetectedDashboardReport(StringBuilder sb, string jobId)
        {
            sb.AppendLine("--- Alert Detected in SQL Server Report since last 24 hours---");
            string _ConnectionString = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            try
            {
                using (SqlConnection conn = new SqlConnection(_ConnectionString))
                using (SqlCommand cmd = new SqlCommand(@"
                DECLARE @startDate datetime = DATEADD(day, -1, CAST(GETDATE() AS date)), 
                        @EndDate datetime = CAST(CAST(CAST(GETDATE()+1 AS date) AS varchar) + ' 23:59:59.000' AS datetime);

                EXEC [usp_SQL_Server_Dashboard_Cart_Report] 
                    @JobID = @ParamJobID,
                    @FromDate = @startDate,
                    @ToDate = @EndDate,
                    @UserID = '00000000-0000-0000-0000-000000000000';
                ", conn))
                {
                    // A null jobId is sent as SQL NULL; any other value is sent as VarChar(50).
                    if (jobId == null)
                    {
                        cmd.Parameters.Add(new SqlParameter("@ParamJobID", SqlDbType.VarChar, 50) { Value = DBNull.Value });
                    }
                    else
                    {
                        cmd.Parameters.Add(new SqlParameter("@ParamJobID", SqlDbType.VarChar, 50) { Value = jobId });
                    }
                    conn.Open();
                    // This section uses a 60-second timeout instead of the 200 seconds used by the
                    // monitored-server queries.
                    cmd.CommandTimeout = 60;

                    using (SqlDataReader r = cmd.ExecuteReader())
                    {
                        // The early return skips the blank line appended at the end of the method,
                        // so it appends its own.
                        if (!r.HasRows)
                        {
                            sb.AppendLine("  No active alerts detected for since last 24 hour.");
                            sb.AppendLine();
                            return;
                        }
                        else
                        {
                            int idx = 1;
                            while (r.Read())
                            {
                                // These column names must exist in the procedure's first result
                                // set; a missing one makes the reader's indexer throw, and the
                                // catch below writes that error into the report.
                                string thresholdName = r["ThresholdCategoryName"]?.ToString().Trim() ?? "UNKNOWN_ALERT";
                                string timesOccurred = r["Times"]?.ToString() ?? "0";
                                string severity = r["Severity"]?.ToString() ?? "Info";
                                string color = r["Color"]?.ToString() ?? "Grey";
                                string comment = r["comment"]?.ToString().Trim() ?? "";

                                // Caps each alert's details at 150 characters plus an ellipsis.
                                if (comment.Length > 150)
                                {
                                    comment = comment.Substring(0, 150) + "...";
                                }

                                sb.AppendLine(string.Format("  A{0}: [{1}] {2} - Occurred {3} times (Color: {4})",
                                    idx++, severity, thresholdName, timesOccurred, color));
                                sb.AppendLine("       Details: " + comment);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Like the latency section, this error is written inline and is not logged.
                sb.AppendLine(string.Format("  Error executing dashboard report: {0}", ex.Message));
            }

            sb.AppendLine();
        }


    }
}
