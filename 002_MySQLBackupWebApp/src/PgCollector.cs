/*
 * Pulls one round of health metrics from every active PostgreSQL server listed in the SQL Server
 * table dbo.PgServerMaster and stores the results back in SQL Server. For each server, one Npgsql
 * connection is opened and the Postgres clock supplies a single sample time. Four readers then
 * fill CPU, memory, per-database counter and top-statement DataTables, and all four carry the same
 * server id and sample time. Those tables are saved together by four table-valued-parameter
 * procedure calls inside one SQL Server transaction. Either entry point can drive the cycle: one
 * walks the servers one by one, the other runs up to 25 at a time, and both log a failed server
 * and carry on with the rest.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Configuration;
using Npgsql;

namespace MySQLBackupWebApp
{
    public static class PgCollector
    {
        /// <summary>
        /// Size of the semaphore in the async entry point, so at most 25 server collections are in
        /// flight at once; the 26th server waits until one of them releases its slot.
        /// </summary>
        private const int MaxParallelServers = 25;
        /// <summary>
        /// Lifetime of the CancellationTokenSource created for each server's Task.Run in the async
        /// entry point; a cancellation there is logged as a timeout.
        /// </summary>
        private static readonly TimeSpan PerServerTimeout = TimeSpan.FromSeconds(59);

        /// <summary>
        /// Reads one row of CPU split percentages from pg_sys_cpu_usage_info(). On a server without
        /// that function the query errors, and the error ends the whole cycle for that server
        /// before anything is saved. The aliases are the names CollectCpuUsage looks the columns up
        /// by.
        /// </summary>
        private const string QryCpuCurrentUsage = @"
            SELECT
                usermode_normal_process_percent AS user_normal,
                usermode_niced_process_percent  AS user_niced,
                kernelmode_process_percent      AS kernel,
                idle_mode_percent               AS idle
            FROM pg_sys_cpu_usage_info();";

        /// <summary>
        /// Converts byte counts to GB on the server: divide by 1024 three times, round to one
        /// decimal, then CEIL. Example: 16,750,000,000 bytes is about 15.60 GB, which rounds to
        /// 15.6 and is stored as 16. A value of 8.04 GB rounds to 8.0 first and so stays 8, so only
        /// values at least 0.05 past a whole GB move up.
        /// </summary>
        private const string QryMemoryUsage = @"
            SELECT
                CEIL(ROUND(total_memory::numeric / 1024 / 1024 / 1024, 1)) AS total_gb,
                CEIL(ROUND(used_memory::numeric  / 1024 / 1024 / 1024, 1)) AS used_gb,
                CEIL(ROUND(free_memory::numeric  / 1024 / 1024 / 1024, 1)) AS free_gb,
                CEIL(ROUND(swap_total::numeric   / 1024 / 1024 / 1024, 1)) AS swap_total_gb,
                CEIL(ROUND(swap_used::numeric    / 1024 / 1024 / 1024, 1)) AS swap_used_gb,
                CEIL(ROUND(swap_free::numeric    / 1024 / 1024 / 1024, 1)) AS swap_free_gb
            FROM pg_sys_memory_info();";

        /// <summary>
        /// One row per database from pg_stat_database. The filter drops the row that has no
        /// database name, which CollectDbStats could not read through GetString anyway. The
        /// counters are cumulative totals and are stored as read, not as deltas between samples.
        /// </summary>
        private const string QryDbStats = @"
            SELECT
                datname AS database_name,
                xact_commit,
                xact_rollback,
                blks_read,
                blks_hit,
                tup_returned,
                tup_fetched,
                tup_inserted,
                tup_updated,
                tup_deleted
            FROM pg_stat_database
            WHERE datname IS NOT NULL;";

        /// <summary>
        /// Top 30 statements from pg_stat_statements across all databases, joined to pg_database
        /// for the name. Only statements with at least one call and more than 100 ms of total
        /// execution time are kept. avg_exec_time is total over calls: for example, 1,500 ms over 3
        /// calls gives 500 ms. NULLIF turns a zero divisor into NULL, which the reader maps to 0.
        /// </summary>
        private const string QryTopQueries = @"
            SELECT
                d.datname,
                queryid,
                query,
                calls,
                total_exec_time,
                rows,
                total_exec_time / NULLIF(calls, 0) AS avg_exec_time
            FROM pg_stat_statements s
            JOIN pg_database d ON s.dbid = d.oid
            WHERE calls > 0 AND total_exec_time > 100
            ORDER BY total_exec_time DESC
            LIMIT 30;";
        // ---------------------------------------------------------------
        // PUBLIC ENTRY POINT
        // ---------------------------------------------------------------
        public static void CollectAllServersOnce()
        {
            // Synchronous pass: servers are collected strictly one after another on the calling
            // thread and logged to a different file from the async pass. LogFilePath is used as a
            // plain prefix, so its value must end with a path separator.
            string job_log_filename = WebConfigurationManager.AppSettings["LogFilePath"] + "First_PostgreSQL_Data_Pull_Mon.txt";
            LogWriter.LogWrite("INFO: PostgreSQL Server Data Pull about to start", job_log_filename);
            // Runs outside any try, so a failure while loading or decrypting the server list ends
            // the whole pass instead of being logged per server.
            List<PgServerConfig> servers = LoadActivePgServers();
            foreach (var cfg in servers)
            {
                // Per-server try/catch: one failed server must not kill the whole cycle
                try
                {
                    CollectOnceForServer(cfg);
                }
                catch (Exception ex)
                {
                    LogWriter.LogWrite("Error: PostgreSQL Server Data Error " + ex.Message, job_log_filename);
                }
            }
        }

        public static async Task CollectAllServersOnceAsync()
        {
            string job_log_filename = WebConfigurationManager.AppSettings["LogFilePath"] + "PostgreSQL_Data_Pull_Mon.txt";
            LogWriter.LogWrite("INFO: PostgreSQL Server Data Pull about to start", job_log_filename);
            var servers = LoadActivePgServers();
            // With no active rows, the method logs and returns before any semaphore or task is
            // created.
            if (servers.Count == 0)
            {
                LogWriter.LogWrite("INFO: No active PostgreSQL servers configured.", job_log_filename);
                return;
            }

            var throttler = new SemaphoreSlim(MaxParallelServers);
            var tasks = new List<Task>();

            foreach (var cfg in servers)
            {
                // Waiting here, before Task.Run, pauses the loop itself once 25 servers are
                // running. Each slot is freed in the finally below, whatever the outcome of that
                // server.
                await throttler.WaitAsync().ConfigureAwait(false);
                var localCfg = cfg; // capture loop variable safely

                tasks.Add(Task.Run(async () =>
                {
                    try
                    {
                        // Per-server timeout
                        using (var cts = new CancellationTokenSource(PerServerTimeout))
                        {
                            // CollectOnceForServer makes blocking Npgsql and SqlClient calls, so
                            // it is wrapped in Task.Run. The token goes to Task.Run, and if the
                            // run is cancelled, the OperationCanceledException below is logged as
                            // a timeout for that server.
                            await Task.Run(() => CollectOnceForServer(localCfg), cts.Token).ConfigureAwait(false);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Timed out
                        LogWriter.LogWrite("Error: PostgreSQL Server Data Error timeout while pulling data for server " + localCfg.DisplayName + ".", job_log_filename);
                    }
                    catch (Exception ex)
                    {
                        // One failed server must not kill the whole loop
                        LogWriter.LogWrite("Error: PostgreSQL Server Data Error " + ex.Message + " (Server: " + localCfg.DisplayName + ")", job_log_filename);
                    }
                    finally
                    {
                        // Release must run on every path; a slot that is never released is lost to
                        // the semaphore, and the loop at WaitAsync would stall once all 25 were
                        // lost.
                        throttler.Release();
                    }
                }));
            }
            // Each task catches its own exceptions, so WhenAll completes normally and the
            // completion line is logged even when some servers failed.
            await Task.WhenAll(tasks).ConfigureAwait(false);
            LogWriter.LogWrite("INFO: PostgreSQL Server Data Pull completed for all configured servers.", job_log_filename);
        }
        // ---------------------------------------------------------------
        // 1) Read all active Postgres servers
        // ---------------------------------------------------------------
        private static List<PgServerConfig> LoadActivePgServers()
        {
            // Columns below are read by ordinal, so the indexes 0 to 8 depend on the SELECT list
            // order. A NULL in any column makes its typed getter throw. The stored password is
            // decrypted here with CryptoEngine.CredentialKey, so each PgServerConfig carries the
            // plain password that BuildPgConnectionString needs.
            var list = new List<PgServerConfig>();

            using (var sqlCon = new SqlConnection(
                       ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            using (var cmd = new SqlCommand(@"
                SELECT PgServerId, DisplayName, HostName, Port, DatabaseName,
                       UserName, PasswordEncrypted, UseSsl, SampleFrequencySec
                FROM dbo.PgServerMaster
                WHERE IsActive = 1;", sqlCon))
            {
                sqlCon.Open();
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        var cfg = new PgServerConfig
                        {
                            PgServerId = rdr.GetInt32(0),
                            DisplayName = rdr.GetString(1),
                            HostName = rdr.GetString(2),
                            Port = rdr.GetInt32(3),
                            DatabaseName = rdr.GetString(4),
                            UserName = rdr.GetString(5),
                            DecryptedPassword = CryptoEngine.Decrypt(rdr.GetString(6), CryptoEngine.CredentialKey),
                            UseSsl = rdr.GetBoolean(7),
                            SampleFrequencySec = rdr.GetInt32(8)
                        };
                        list.Add(cfg);
                    }
                }
            }

            return list;
        }
        /// <summary>
        /// localtimestamp is the Postgres session's wall-clock time without a time zone offset; the
        /// returned DateTime fills the SampleTimeUtc column of every row in the cycle.
        /// </summary>
        private static DateTime GetPostgresServerTime(NpgsqlConnection pgCon)
        {
            using (var cmd = new NpgsqlCommand("SELECT  localtimestamp;", pgCon))
            {
                // This executes on the Postgres server and returns its local timestamp
                return Convert.ToDateTime(cmd.ExecuteScalar());
            }
        }
        // ---------------------------------------------------------------
        // 2) Per-server collection
        // ---------------------------------------------------------------
        private static void CollectOnceForServer(PgServerConfig cfg)
        {
            // One connection serves the time query and all four collectors, which run one after
            // another on it. The save runs last, so an exception in any collector leaves nothing
            // stored for this server in this cycle.
            string pgConnStr = BuildPgConnectionString(cfg);

            using (var pgCon = new NpgsqlConnection(pgConnStr))
            {
                pgCon.Open();
                // ONE sampleTime for the whole cycle, taken from the Postgres server clock
                DateTime sampleTime = GetPostgresServerTime(pgCon);

                // All four tables carry the same PgServerId and sampleTime as their first two
                // columns, so rows saved from one cycle share those values.
                var cpuTable = CollectCpuUsage(cfg, sampleTime, pgCon);
                var memTable = CollectMemoryUsage(cfg, sampleTime, pgCon);
                var dbStatsTable = CollectDbStats(cfg, sampleTime, pgCon);
                var topQueriesTable = CollectTopQueries(cfg, sampleTime, pgCon);

                // Then hand the four DataTables to a single SQL Server
                // transaction for the TVP-based save
                SaveSamplesToSqlServer(cpuTable, memTable, dbStatsTable, topQueriesTable);
            }
        }
        // ---------------------------------------------------------------
        // 3) CPU usage → DataTable
        // ---------------------------------------------------------------
        private static DataTable CollectCpuUsage(PgServerConfig cfg, DateTime sampleTime, NpgsqlConnection pgCon)
        {
            // Column order and types must line up with dbo.TVP_PgCpuUsage, because a DataTable
            // sent as a structured parameter maps to the table type by position.
            var dt = new DataTable();
            dt.Columns.Add("PgServerId", typeof(int));
            dt.Columns.Add("SampleTimeUtc", typeof(DateTime));
            dt.Columns.Add("UserNormalPct", typeof(decimal));
            dt.Columns.Add("UserNicedPct", typeof(decimal));
            dt.Columns.Add("KernelPct", typeof(decimal));
            dt.Columns.Add("IdlePct", typeof(decimal));

            using (var pgCmd = new NpgsqlCommand(QryCpuCurrentUsage, pgCon))
            using (var rdr = pgCmd.ExecuteReader())
            {
                // Only the first row is used. If the function returns no row, the table stays
                // empty and SaveSamplesToSqlServer skips the CPU procedure for this cycle.
                if (rdr.Read())
                {
                    int colUserNormal = rdr.GetOrdinal("user_normal");
                    int colUserNiced = rdr.GetOrdinal("user_niced");
                    int colKernel = rdr.GetOrdinal("kernel");
                    int colIdle = rdr.GetOrdinal("idle");

                    decimal userNormalVal = 0, userNicedVal = 0, kernelVal = 0, idleVal = 0;

                    // A NULL percentage becomes 0; GetFloat reads a single-precision value, which
                    // is then widened to decimal.
                    if (!rdr.IsDBNull(colUserNormal)) userNormalVal = (decimal)rdr.GetFloat(colUserNormal);
                    if (!rdr.IsDBNull(colUserNiced)) userNicedVal = (decimal)rdr.GetFloat(colUserNiced);
                    if (!rdr.IsDBNull(colKernel)) kernelVal = (decimal)rdr.GetFloat(colKernel);
                    if (!rdr.IsDBNull(colIdle)) idleVal = (decimal)rdr.GetFloat(colIdle);

                    dt.Rows.Add(
                        cfg.PgServerId,
                        sampleTime,
                        userNormalVal,
                        userNicedVal,
                        kernelVal,
                        idleVal);
                }
            }
            return dt;
        }
        // ---------------------------------------------------------------
        // 4) Memory usage → DataTable
        // ---------------------------------------------------------------
        private static DataTable CollectMemoryUsage(PgServerConfig cfg, DateTime sampleTime, NpgsqlConnection pgCon)
        {
            // Column order must match dbo.TVP_PgMemoryUsage, for the same positional mapping as
            // the CPU table.
            var dt = new DataTable();
            dt.Columns.Add("PgServerId", typeof(int));
            dt.Columns.Add("SampleTimeUtc", typeof(DateTime));
            dt.Columns.Add("TotalGB", typeof(decimal));
            dt.Columns.Add("UsedGB", typeof(decimal));
            dt.Columns.Add("FreeGB", typeof(decimal));
            dt.Columns.Add("SwapTotalGB", typeof(decimal));
            dt.Columns.Add("SwapUsedGB", typeof(decimal));
            dt.Columns.Add("SwapFreeGB", typeof(decimal));

            using (var pgCmd = new NpgsqlCommand(QryMemoryUsage, pgCon))
            using (var rdr = pgCmd.ExecuteReader())
            {
                // One row is expected; no row leaves the table empty, and the memory save is
                // skipped.
                if (rdr.Read())
                {
                    // NOTE: CEIL() is applied inside the SQL query itself, rounding
                    // every value up to the next whole GB.
                    int colTotal = rdr.GetOrdinal("total_gb");
                    int colUsed = rdr.GetOrdinal("used_gb");
                    int colFree = rdr.GetOrdinal("free_gb");
                    int colSwapTotal = rdr.GetOrdinal("swap_total_gb");
                    int colSwapUsed = rdr.GetOrdinal("swap_used_gb");
                    int colSwapFree = rdr.GetOrdinal("swap_free_gb");

                    // CEIL in the query returns numeric, read here with GetDecimal; a NULL result
                    // is stored as 0.
                    decimal totalVal = rdr.IsDBNull(colTotal) ? 0 : rdr.GetDecimal(colTotal);
                    decimal usedVal = rdr.IsDBNull(colUsed) ? 0 : rdr.GetDecimal(colUsed);
                    decimal freeVal = rdr.IsDBNull(colFree) ? 0 : rdr.GetDecimal(colFree);
                    decimal swapTotalVal = rdr.IsDBNull(colSwapTotal) ? 0 : rdr.GetDecimal(colSwapTotal);
                    decimal swapUsedVal = rdr.IsDBNull(colSwapUsed) ? 0 : rdr.GetDecimal(colSwapUsed);
                    decimal swapFreeVal = rdr.IsDBNull(colSwapFree) ? 0 : rdr.GetDecimal(colSwapFree);

                    dt.Rows.Add(cfg.PgServerId, sampleTime,
                        totalVal, usedVal, freeVal,
                        swapTotalVal, swapUsedVal, swapFreeVal);
                }
            }
            return dt;
        }
        // ---------------------------------------------------------
        // 5) DB-level I/O counters → DataTable
        // ---------------------------------------------------------
        private static DataTable CollectDbStats(
            PgServerConfig cfg,
            DateTime sampleTime,
            NpgsqlConnection pgCon)
        {
            // Columns follow dbo.TVP_PgDbStats order; the pg_stat_database counters are bigint and
            // are read with GetInt64.
            var dt = new DataTable();
            dt.Columns.Add("PgServerId", typeof(int));
            dt.Columns.Add("SampleTimeUtc", typeof(DateTime));
            dt.Columns.Add("DatabaseName", typeof(string));
            dt.Columns.Add("XactCommit", typeof(long));
            dt.Columns.Add("XactRollback", typeof(long));
            dt.Columns.Add("BlksRead", typeof(long));
            dt.Columns.Add("BlksHit", typeof(long));
            dt.Columns.Add("TupReturned", typeof(long));
            dt.Columns.Add("TupFetched", typeof(long));
            dt.Columns.Add("TupInserted", typeof(long));
            dt.Columns.Add("TupUpdated", typeof(long));
            dt.Columns.Add("TupDeleted", typeof(long));

            using (var pgCmd = new NpgsqlCommand(QryDbStats, pgCon))
            using (var rdr = pgCmd.ExecuteReader())
            {
                // One DataTable row per database. There is no NULL handling here, so a NULL
                // counter would throw and end this server's cycle before the save.
                while (rdr.Read())
                {
                    dt.Rows.Add(
                        cfg.PgServerId,
                        sampleTime,
                        rdr.GetString(rdr.GetOrdinal("database_name")),
                        rdr.GetInt64(rdr.GetOrdinal("xact_commit")),
                        rdr.GetInt64(rdr.GetOrdinal("xact_rollback")),
                        rdr.GetInt64(rdr.GetOrdinal("blks_read")),
                        rdr.GetInt64(rdr.GetOrdinal("blks_hit")),
                        rdr.GetInt64(rdr.GetOrdinal("tup_returned")),
                        rdr.GetInt64(rdr.GetOrdinal("tup_fetched")),
                        rdr.GetInt64(rdr.GetOrdinal("tup_inserted")),
                        rdr.GetInt64(rdr.GetOrdinal("tup_updated")),
                        rdr.GetInt64(rdr.GetOrdinal("tup_deleted")));
                }
            }
            return dt;
        }
        // ---------------------------------------------------------
        // 6) Top statements by total exec time → DataTable
        // ---------------------------------------------------------
        private static DataTable CollectTopQueries(
            PgServerConfig cfg,
            DateTime sampleTime,
            NpgsqlConnection pgCon)
        {
            // Columns follow dbo.TVP_PgTopQueries order; the query returns at most 30 rows, one
            // per statement.
            var dt = new DataTable();
            dt.Columns.Add("PgServerId", typeof(int));
            dt.Columns.Add("SampleTimeUtc", typeof(DateTime));
            dt.Columns.Add("DatabaseName", typeof(string));
            dt.Columns.Add("QueryId", typeof(long));
            dt.Columns.Add("QueryText", typeof(string));
            dt.Columns.Add("Calls", typeof(long));
            dt.Columns.Add("TotalExecTimeMs", typeof(decimal));
            dt.Columns.Add("RowsReturned", typeof(long));
            dt.Columns.Add("AvgExecTimeMs", typeof(decimal));

            using (var pgCmd = new NpgsqlCommand(QryTopQueries, pgCon))
            using (var rdr = pgCmd.ExecuteReader())
            {
                while (rdr.Read())
                {
                    // queryid, total_exec_time and avg_exec_time are NULL-guarded to 0, while
                    // datname, query, calls and rows are read directly. The double values are cast
                    // to decimal, which throws only for values outside decimal's range.
                    long queryId = rdr.IsDBNull(rdr.GetOrdinal("queryid"))
                        ? 0L : rdr.GetInt64(rdr.GetOrdinal("queryid"));
                    decimal totalExecTime = rdr.IsDBNull(rdr.GetOrdinal("total_exec_time"))
                        ? 0m : (decimal)rdr.GetDouble(rdr.GetOrdinal("total_exec_time"));
                    decimal avgExecTime = rdr.IsDBNull(rdr.GetOrdinal("avg_exec_time"))
                        ? 0m : (decimal)rdr.GetDouble(rdr.GetOrdinal("avg_exec_time"));

                    dt.Rows.Add(
                        cfg.PgServerId,
                        sampleTime,
                        rdr.GetString(rdr.GetOrdinal("datname")),
                        queryId,
                        rdr.GetString(rdr.GetOrdinal("query")),
                        rdr.GetInt64(rdr.GetOrdinal("calls")),
                        totalExecTime,
                        rdr.GetInt64(rdr.GetOrdinal("rows")),
                        avgExecTime);
                }
            }
            return dt;
        }
        // ---------------------------------------------------------------
        // 7) Single transaction, four TVP-based saves. All-or-nothing:
        //    if any one of the saves fails, the whole cycle is rolled back.
        // ---------------------------------------------------------------
        private static void SaveSamplesToSqlServer(
            DataTable cpuTable,
            DataTable memTable,
            DataTable dbStatsTable,
            DataTable topQueriesTable)
        {
            // Each server cycle opens its own connection, so in the async pass up to 25 of these
            // can be open at once. All four procedure calls share this connection and the
            // transaction.
            using (var sqlCon = new SqlConnection(
                ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                sqlCon.Open();
                using (SqlTransaction txn = sqlCon.BeginTransaction())
                {
                    try
                    {
                        // An empty table is skipped rather than sent, so a server whose CPU or
                        // memory function returned no row still saves its other sets.
                        if (cpuTable.Rows.Count > 0)
                        {
                            using (var cmd = new SqlCommand("dbo.usp_PgCpuUsage_Save", sqlCon, txn))
                            {
                                cmd.CommandType = CommandType.StoredProcedure;
                                // AddWithValue infers a type from the value, so
                                // SqlDbType.Structured and the table type name are set afterwards
                                // to send the DataTable as a table-valued parameter.
                                var p = cmd.Parameters.AddWithValue("@CpuSamples", cpuTable);
                                p.SqlDbType = SqlDbType.Structured;
                                p.TypeName = "dbo.TVP_PgCpuUsage";
                                cmd.ExecuteNonQuery();
                            }
                        }

                        if (memTable.Rows.Count > 0)
                        {
                            using (var cmd = new SqlCommand("dbo.usp_PgMemoryUsage_Save", sqlCon, txn))
                            {
                                cmd.CommandType = CommandType.StoredProcedure;
                                var p = cmd.Parameters.AddWithValue("@MemSamples", memTable);
                                p.SqlDbType = SqlDbType.Structured;
                                p.TypeName = "dbo.TVP_PgMemoryUsage";
                                cmd.ExecuteNonQuery();
                            }
                        }

                        // 3-A: DB I/O counters
                        if (dbStatsTable.Rows.Count > 0)
                        {
                            using (var cmd = new SqlCommand("dbo.usp_PgDbStats_Save", sqlCon, txn))
                            {
                                cmd.CommandType = CommandType.StoredProcedure;
                                var p = cmd.Parameters.AddWithValue("@DbStats", dbStatsTable);
                                p.SqlDbType = SqlDbType.Structured;
                                p.TypeName = "dbo.TVP_PgDbStats";
                                cmd.ExecuteNonQuery();
                            }
                        }

                        // 3-B: top queries
                        if (topQueriesTable.Rows.Count > 0)
                        {
                            using (var cmd = new SqlCommand("dbo.usp_PgTopQueries_Save", sqlCon, txn))
                            {
                                cmd.CommandType = CommandType.StoredProcedure;
                                var p = cmd.Parameters.AddWithValue("@TopQueries", topQueriesTable);
                                p.SqlDbType = SqlDbType.Structured;
                                p.TypeName = "dbo.TVP_PgTopQueries";
                                cmd.ExecuteNonQuery();
                            }
                        }

                        txn.Commit();
                    }
                    catch
                    {
                        // Rollback then rethrow, so the caller's per-server catch logs the message
                        // and no partial cycle remains in SQL Server.
                        txn.Rollback();
                        throw;
                    }
                }
            }
        }
        // ---------------------------------------------------------------
        // 8) Connection-string builder
        // ---------------------------------------------------------------
        private static string BuildPgConnectionString(PgServerConfig cfg)
        {
            // Builds a Key=Value; connection string for Npgsql. The password goes through
            // AppendKeyValuePair, which quotes and escapes it when needed: for example, a password
            // containing ';' is written quoted so the separator isn't misread.
            var sb = new StringBuilder();
            sb.AppendFormat("Host={0};", cfg.HostName);
            sb.AppendFormat("Port={0};", cfg.Port);
            sb.AppendFormat("Database={0};", cfg.DatabaseName);
            sb.AppendFormat("Username={0};", cfg.UserName);
            System.Data.Common.DbConnectionStringBuilder.AppendKeyValuePair(sb, "Password", cfg.DecryptedPassword);
            // AppendKeyValuePair writes only Key=Value, so the separator is added here before the
            // optional SSL part.
            sb.Append(';');
            // Without UseSsl, no Ssl Mode key is written and Npgsql's own default applies.
            if (cfg.UseSsl)
                sb.Append("Ssl Mode=Require;");
            return sb.ToString();
        }
    }
}
