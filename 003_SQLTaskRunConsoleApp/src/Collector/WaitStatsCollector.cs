/*
 * Runs one timed collection pass for a monitored SQL Server and stores the results in the
 * repository database. It first claims a short lease row, then samples the target's waiting tasks
 * repeatedly until 56 seconds past the start of the current UTC minute. Two dictionaries are
 * shared by every sample in the pass: wait buckets keyed by hash|wait type|database, which
 * accumulate credited time and interval counts, and statement texts keyed by hash. Each gap
 * between consecutive samples is credited to the keys seen in the earlier sample. After sampling,
 * buckets and texts go out through table-valued parameters, the bucket hashes are handed to
 * QueryInsightCollector, and a lease that was acquired is cleared in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Configuration;
using MySQLBackupWebApp;
using MySQLBackupWebApp.Shared;

namespace SQLTaskRunConsoleApp.Collector
{
    /// <summary>
    /// Polls one monitored SQL Server instance with sys.dm_os_waiting_tasks and sys.dm_exec_requests,
    /// aggregates samples into one-minute buckets keyed by (SqlHash, WaitType, DatabaseName), and bulk-inserts
    /// the buckets into the repository via a table-valued parameter.
    ///
    /// Timing: on each new sample we attribute the elapsed wall-clock time since the previous sample
    /// to the keys seen in that previous sample; the last sample gets the time until the window ends.
    /// Benign wait types are excluded at the query.
    /// </summary>
    public static class WaitStatsCollector
    {
        /// <summary>
        /// The lease expiry is computed with the repository's GETUTCDATE, so if a run dies before
        /// ReleaseLease, other callers are blocked for at most this many seconds by the repository
        /// clock.
        /// </summary>
        private const int LeaseSeconds = 58;             // less than 60s cadence so a run finishes before the next fires
        /// <summary>
        /// Counted from the top of the minute rather than from the call. A call at 12:00:20 samples
        /// until 12:00:56, and a call after second 56 takes exactly one sample because the loop
        /// condition already fails.
        /// </summary>
        private const int CollectionWindowSeconds = 56;  // total sampling window per invocation (aligned to the minute)
        /// <summary>
        /// Applied after trimming, so the stored text is at most this many characters.
        /// </summary>
        private const int MaxTextChars = 4000;           // stored SqlText is truncated to this

        /// <summary>
        /// Sample the monitored server for CollectionWindowSeconds, counted from the start of the current UTC minute.
        /// Returns the row count reported by the repository flush, -1 if the lease could not be acquired, or -2 on error.
        /// </summary>
        public static long CollectAndStore(long serverId)
        {
            // The log path is built once per call from local time, and the LogFilePath setting is
            // joined with no separator added, so it must end in one for the file to land inside
            // that folder.
            string csvPath = WebConfigurationManager.AppSettings["LogFilePath"] + "WaitAnalysis_Data_Pull_Error_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt";

            // Returning before the try means a caller that lost the lease never reaches
            // ReleaseLease and so never clears another run's lease.
            if (!TryAcquireLease(serverId))
            {
                return -1;
            }

            try
            {
                // LoadServer also requires IsActive = 1, and the exception thrown here ends in the
                // catch block, so a missing server returns -2 rather than -1.
                MonitoredServer server = LoadServer(serverId);
                if (server == null)
                {
                    throw new InvalidOperationException("ServerId " + serverId + " not found or inactive.");                   
                }

                DateTime windowStartUtc = DateTime.UtcNow;
                // The UTC time is truncated to the minute, e.g. 14:07:33.412 gives intervalUtc
                // 14:07:00 and windowEndUtc 14:07:56. Every bucket row is stamped with
                // intervalUtc.
                DateTime intervalUtc = new DateTime(windowStartUtc.Year, windowStartUtc.Month, windowStartUtc.Day,
                    windowStartUtc.Hour, windowStartUtc.Minute, 0, DateTimeKind.Utc);
                DateTime windowEndUtc = intervalUtc.AddSeconds(CollectionWindowSeconds);

                // A zero or negative configured interval falls back to one sample per second.
                int sampleIntervalMs = server.SampleIntervalMs > 0 ? server.SampleIntervalMs : 1000;

                Dictionary<string, WaitAggregate> buckets = new Dictionary<string, WaitAggregate>(StringComparer.Ordinal);
                Dictionary<string, SqlTextEntry> texts = new Dictionary<string, SqlTextEntry>(StringComparer.Ordinal);

                // Builds the connection string with a 15-second connect timeout, which also
                // decrypts the stored password.
                string targetConn = server.BuildTargetConnectionString(15);
                string sampleSql = BuildSampleQuery();

                long totalAttributedMs;
                using (SqlConnection target = new SqlConnection(targetConn))
                {
                    target.Open();

                    // The stopwatch measures the gaps between samples, while DateTime.UtcNow is
                    // used only to test for the end of the window.
                    Stopwatch sw = Stopwatch.StartNew();
                    // The first sample's keys are not credited yet. They receive time only once
                    // the next sample's elapsed reading is known.
                    HashSet<string> previousKeys = TakeOneSample(target, sampleSql, buckets, texts);
                    long previousElapsedMs = sw.ElapsedMilliseconds;

                    SleepInterval(sampleIntervalMs, windowEndUtc);

                    while (DateTime.UtcNow < windowEndUtc)
                    {
                        HashSet<string> currentKeys = TakeOneSample(target, sampleSql, buckets, texts);

                        long currentElapsedMs = sw.ElapsedMilliseconds;
                        // With samples read at 0, 1003 and 2010 ms, keys from the first sample get
                        // 1003 ms and keys from the second get 1007 ms.
                        Attribute(buckets, previousKeys, currentElapsedMs - previousElapsedMs);
                        previousKeys = currentKeys;
                        previousElapsedMs = currentElapsedMs;

                        SleepInterval(sampleIntervalMs, windowEndUtc);
                    }

                    // The last sample is credited from its own reading until now. Because
                    // SleepInterval stops at windowEndUtc, that is roughly up to the end of the
                    // window.
                    Attribute(buckets, previousKeys, sw.ElapsedMilliseconds - previousElapsedMs);
                }

                // Despite the variable's name, this holds the scalar returned by the bulk-insert
                // procedure, or the local row count when it returns nothing, or 0 when no buckets
                // were collected.
                totalAttributedMs = FlushToRepository(server.ServerId, intervalUtc, buckets);
                // These writes follow the wait insert, so a failure here still returns -2 even
                // though the waits were already stored.
                UpsertSqlText(server.ServerId, texts);
                UpdateLastPolled(server.ServerId);

                // Takes one hash per bucket, so a hash seen under several wait types or databases
                // appears more than once in the list.
                List<byte[]> hashes = new List<byte[]>(buckets.Count);
                foreach (WaitAggregate b in buckets.Values) { hashes.Add(b.SqlHash); }
                QueryInsightCollector.Collect(server, hashes);
                // QueryInsightCollector reports failure through its static LastError. Such errors
                // are only logged and do not change the return value.
                if (QueryInsightCollector.LastError != null)
                    LogWriter.LogWrite("\r" + DateTime.Now.ToString() + " QueryInsight error: " + QueryInsightCollector.LastError.ToString(), csvPath);

                return totalAttributedMs;
            }
            catch (Exception ex)
            {
                // Only the exception message is written to the log.
                LogWriter.LogWrite("\r" + DateTime.Now.ToString() + "Error: SQL Server Wait Analysis Monitor Error " + ex.Message, csvPath);
                return -2;
            }
            
            finally
            {
                // Runs after the return in either the try or the catch block, so the lease is
                // cleared whether or not the pass succeeded.
                ReleaseLease(serverId);
            }
        }

        // -------------------------------------------------------------- target query

        // One row per waiting user task: the request's query hash, wait type, database and current statement text.
        private static string BuildSampleQuery()
        {
            // Statement offsets are byte offsets into nvarchar text, so they are halved to get
            // characters, and an end offset of -1 means the end of the batch. For example, start
            // 20 and end 60 give SUBSTRING from character 11 with length 21. The LEFT JOIN keeps
            // waiting tasks that have no request row, and those rows have a null query_hash.
            return @"SELECT
                r.query_hash                              AS query_hash,
                wt.wait_type                              AS wait_type,
                DB_NAME(r.database_id)                    AS db_name,
                SUBSTRING(st.text,
                    (r.statement_start_offset / 2) + 1,
                    ((CASE r.statement_end_offset
                          WHEN -1 THEN DATALENGTH(st.text)
                          ELSE r.statement_end_offset END
                      - r.statement_start_offset) / 2) + 1) AS stmt_text
            FROM sys.dm_os_waiting_tasks AS wt
            LEFT JOIN sys.dm_exec_requests AS r
                    ON wt.session_id = r.session_id
            OUTER APPLY sys.dm_exec_sql_text(r.sql_handle) AS st
            WHERE wt.session_id > 50                       -- skip system sessions
              AND wt.session_id <> @@SPID                  -- skip ourselves
              AND (r.status IS NULL OR r.status <> 'background')
              AND wt.wait_type IS NOT NULL
              AND wt.wait_type NOT IN (" + BenignWaitsCsv + ");";
        }

        /// <summary>
        /// One instance per hash|wait type|database key. SampleCount counts the sampling intervals
        /// credited to the key, not the number of rows read.
        /// </summary>
        private sealed class WaitAggregate
        {
            public byte[] SqlHash;
            public string WaitType;
            public string DatabaseName;
            public int SampleCount;
            public long TotalWaitTimeMs;

        }

        /// <summary>
        /// One instance per hash. It holds the text and ad hoc flag from the first row that
        /// produced that hash.
        /// </summary>
        private sealed class SqlTextEntry
        {
            public byte[] SqlHash;
            public bool IsAdHoc;
            public string SqlText;
        }

        // --------------------------------------------------------------- sampling

        private static HashSet<string> TakeOneSample(SqlConnection target, string sampleSql,
            Dictionary<string, WaitAggregate> buckets, Dictionary<string, SqlTextEntry> texts)
        {
            // The set collapses duplicate keys, so several tasks sharing the same hash, wait type
            // and database in one sample are credited only once per interval.
            HashSet<string> keysThisSample = new HashSet<string>(StringComparer.Ordinal);

            using (SqlCommand cmd = new SqlCommand(sampleSql, target))
            {
                // Each sample query is limited to 10 seconds. A timeout throws out to
                // CollectAndStore's catch block.
                cmd.CommandTimeout = 10;
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        string waitType = r["wait_type"] as string;
                        // The query already excludes NULL wait types, and this check also drops
                        // empty strings.
                        if (string.IsNullOrEmpty(waitType)) { continue; }

                        byte[] rawHash = r["query_hash"] as byte[];
                        string dbName = r["db_name"] as string;
                        string stmtText = r["stmt_text"] as string;

                        bool isAdHoc;
                        byte[] sqlHash = EffectiveHash(rawHash, stmtText, out isAdHoc);
                        // Formats the 8 hash bytes as uppercase hex after "0x", e.g. bytes 01 AB
                        // become "0x01AB". This string keys both the text dictionary and the front
                        // of the bucket key.
                        string hashKey = "0x" + BitConverter.ToString(sqlHash).Replace("-", string.Empty);

                        // A null database name becomes empty in the key, while the bucket keeps
                        // null, which is written as DBNull at flush time.
                        string fullKey = hashKey + "|" + waitType + "|" + (dbName ?? string.Empty);
                        keysThisSample.Add(fullKey);

                        WaitAggregate existing;
                        if (!buckets.TryGetValue(fullKey, out existing))
                        {
                            existing = new WaitAggregate
                            {
                                SqlHash = sqlHash,
                                WaitType = waitType,
                                DatabaseName = dbName
                            };
                            buckets[fullKey] = existing;
                        }

                        // The first text stored for a hash is kept, and later rows with the same
                        // hash do not replace it.
                        if (!texts.ContainsKey(hashKey))
                        {
                            texts[hashKey] = new SqlTextEntry
                            {
                                SqlHash = sqlHash,
                                IsAdHoc = isAdHoc,
                                SqlText = Truncate(stmtText, MaxTextChars)
                            };
                        }
                    }
                }
            }

            return keysThisSample;
        }

        private static void Attribute(Dictionary<string, WaitAggregate> buckets,
            HashSet<string> keys, long deltaMs)
        {
            // A zero or negative gap neither adds time nor bumps SampleCount.
            if (deltaMs <= 0) { return; }

            foreach (string key in keys)
            {
                WaitAggregate agg;
                if (!buckets.TryGetValue(key, out agg)) { continue; }

                agg.TotalWaitTimeMs += deltaMs;
                agg.SampleCount++;
            }
        }

        private static void SleepInterval(int interval, DateTime windowEndUtc)
        {
            // With a 1000 ms interval and 400 ms left in the window, it sleeps 400 ms, so the
            // final sleep never runs past windowEndUtc.
            double remainingMs = (windowEndUtc - DateTime.UtcNow).TotalMilliseconds;
            if (remainingMs <= 0) { return; }

            int sleep = (int)Math.Min(interval, remainingMs);
            if (sleep > 0) { Thread.Sleep(sleep); }
        }

        // ------------------------------------------------------------- hashing

        private static byte[] EffectiveHash(byte[] queryHash, string stmtText, out bool isAdHoc)
        {
            // The server's query_hash is used only when it is exactly 8 bytes and not all zeros.
            // Otherwise the row is flagged ad hoc and keyed by its statement text.
            if (queryHash != null && queryHash.Length == 8 && !IsAllZero(queryHash))
            {
                isAdHoc = false;
                return queryHash;
            }

            isAdHoc = true;
            if (string.IsNullOrEmpty(stmtText))
            {
                // With no text to hash, the row gets a fresh zero-filled 8-byte array.
                return new byte[8];
            }

            return SurrogateHash(stmtText);
        }

        private static byte[] SurrogateHash(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Hashes the UTF-16 bytes of the trimmed text and keeps the first 8 bytes,
                // matching query_hash's width. Texts that differ only in leading or trailing
                // whitespace therefore share a hash.
                byte[] full = sha.ComputeHash(Encoding.Unicode.GetBytes(text.Trim()));
                byte[] first8 = new byte[8];
                Buffer.BlockCopy(full, 0, first8, 0, 8);
                return first8;
            }
        }

        private static bool IsAllZero(byte[] b)
        {
            for (int i = 0; i < b.Length; i++) { if (b[i] != 0) { return false; } }
            return true;
        }

        private static string Truncate(string s, int max)
        {
            // Null or empty input returns null, which UpsertSqlText stores as DBNull.
            if (string.IsNullOrEmpty(s)) { return null; }
            s = s.Trim();
            return s.Length <= max ? s : s.Substring(0, max);
        }

        // ---------------------------------------------------------- repository

        private static int FlushToRepository(long serverId, DateTime intervalUtc,
            Dictionary<string, WaitAggregate> buckets)
        {
            // With no buckets, the procedure is not called at all.
            if (buckets.Count == 0) { return 0; }

            // Rows.Add below fills these columns by position, so their order is the order the
            // values are sent in the table-valued parameter.
            DataTable waitsTvp = new DataTable();
            waitsTvp.Columns.Add("ServerId", typeof(long));
            waitsTvp.Columns.Add("IntervalUtc", typeof(DateTime));
            waitsTvp.Columns.Add("SqlHash", typeof(byte[]));
            waitsTvp.Columns.Add("WaitType", typeof(string));
            waitsTvp.Columns.Add("DatabaseName", typeof(string));
            waitsTvp.Columns.Add("TotalWaitTimeMs", typeof(long));
            waitsTvp.Columns.Add("SampleCount", typeof(int));

            foreach (WaitAggregate agg in buckets.Values)
            {
                // Every row carries the same serverId and minute, and one row is added per bucket.
                waitsTvp.Rows.Add(serverId, intervalUtc, agg.SqlHash, agg.WaitType,
                    (object)agg.DatabaseName ?? DBNull.Value,
                    agg.TotalWaitTimeMs, agg.SampleCount);
            }

            using (SqlConnection repo = new SqlConnection(RepositoryConnectionString))
            using (SqlCommand cmd = new SqlCommand("dbo.sqlp_wta_usp_BulkInsert_MinutelyWaits", repo))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                SqlParameter p = cmd.Parameters.AddWithValue("@Waits", waitsTvp);
                p.SqlDbType = SqlDbType.Structured;
                p.TypeName = "dbo.sqlp_wta_MinutelyWaitType";

                repo.Open();
                object flushed = cmd.ExecuteScalar();
                // A null or DBNull scalar falls back to the number of rows sent.
                return flushed == null || flushed == DBNull.Value
                    ? waitsTvp.Rows.Count
                    : Convert.ToInt32(flushed, CultureInfo.InvariantCulture);
            }
        }

        private static void UpsertSqlText(long serverId, Dictionary<string, SqlTextEntry> texts)
        {
            // With no texts, the procedure is not called.
            if (texts.Count == 0) { return; }

            DataTable textTvp = new DataTable();
            textTvp.Columns.Add("ServerId", typeof(long));
            textTvp.Columns.Add("SqlHash", typeof(byte[]));
            textTvp.Columns.Add("IsAdHoc", typeof(bool));
            textTvp.Columns.Add("SqlText", typeof(string));

            foreach (SqlTextEntry t in texts.Values)
            {
                textTvp.Rows.Add(serverId, t.SqlHash, t.IsAdHoc, (object)t.SqlText ?? DBNull.Value);
            }

            using (SqlConnection repo = new SqlConnection(RepositoryConnectionString))
            using (SqlCommand cmd = new SqlCommand("dbo.sqlp_wta_usp_UpsertSqlText", repo))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                SqlParameter p = cmd.Parameters.AddWithValue("@Texts", textTvp);
                p.SqlDbType = SqlDbType.Structured;
                p.TypeName = "dbo.sqlp_wta_SqlTextType";

                repo.Open();
                cmd.ExecuteNonQuery();
            }
        }

        // -------------------------------------------------------------- lease

        private static bool TryAcquireLease(long serverId)
        {
            // The conditional UPDATE makes acquisition atomic: only a caller that finds no lease
            // or an expired one changes the row. For example, after a lease is taken at 12:00:01
            // (until 12:00:59), a caller at 12:00:30 updates 0 rows.
            using (SqlConnection repo = new SqlConnection(RepositoryConnectionString))
            using (SqlCommand cmd = new SqlCommand(
                @"UPDATE dbo.sqlp_wta_Monitored_Servers 
                 SET CollectorLeaseUntilUtc = DATEADD(SECOND, @lease, GETUTCDATE()) 
                 WHERE ServerId = @id
                  AND IsActive = 1 
                  AND (CollectorLeaseUntilUtc IS NULL OR CollectorLeaseUntilUtc < GETUTCDATE());", repo))
            {
                cmd.Parameters.AddWithValue("@lease", LeaseSeconds);
                cmd.Parameters.AddWithValue("@id", serverId);

                repo.Open();
                // Also returns false when the server id does not exist or the server is inactive.
                return cmd.ExecuteNonQuery() == 1;
            }
        }

        private static void ReleaseLease(long serverId)
        {
            // Clears the lease for this server id without checking who set it.
            using (SqlConnection repo = new SqlConnection(RepositoryConnectionString))
            using (SqlCommand cmd = new SqlCommand(
                "UPDATE dbo.sqlp_wta_Monitored_Servers SET CollectorLeaseUntilUtc = NULL WHERE ServerId = @id;", repo))
            {
                cmd.Parameters.AddWithValue("@id", serverId);
                repo.Open();
                cmd.ExecuteNonQuery();
            }
        }

        // -------------------------------------------------------- repository meta

        private static string RepositoryConnectionString
        {
            // The connection string is read from configuration on every access, and each
            // repository call opens and closes its own connection.
            get { return ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString; }
        }

        private static MonitoredServer LoadServer(long serverId)
        {
            using (SqlConnection repo = new SqlConnection(RepositoryConnectionString))
            using (SqlCommand cmd = new SqlCommand(
                @"SELECT ServerId, FriendlyName, HostName, DefaultDatabase, AuthType,
                        LoginName, EncryptedPassword, SampleIntervalMs
                  FROM dbo.sqlp_wta_Monitored_Servers WHERE ServerId = @id AND IsActive = 1;", repo))
            {
                cmd.Parameters.AddWithValue("@id", serverId);
                repo.Open();
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    if (!r.Read()) { return null; }

                    // The direct casts expect ServerId to be bigint and SampleIntervalMs to be a
                    // non-null int. Any other value throws, which CollectAndStore turns into -2.
                    return new MonitoredServer
                    {
                        ServerId = (long)r["ServerId"],
                        FriendlyName = r["FriendlyName"] as string,
                        HostName = r["HostName"] as string,
                        DefaultDatabase = r["DefaultDatabase"] as string,
                        AuthType = Convert.ToByte(r["AuthType"]),
                        LoginName = r["LoginName"] as string,
                        EncryptedPassword = r["EncryptedPassword"] as string,
                        SampleIntervalMs = (int)r["SampleIntervalMs"]
                    };
                }
            }
        }

        /// <summary>
        /// Reached only after the wait and text writes succeed, so LastPolledUtc records completed
        /// passes.
        /// </summary>
        private static void UpdateLastPolled(long serverId)
        {
            using (SqlConnection repo = new SqlConnection(RepositoryConnectionString))
            using (SqlCommand cmd = new SqlCommand(
                "UPDATE dbo.sqlp_wta_Monitored_Servers SET LastPolledUtc = GETUTCDATE() WHERE ServerId = @id;", repo))
            {
                cmd.Parameters.AddWithValue("@id", serverId);

                repo.Open();
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// This text is spliced verbatim into the NOT IN list in BuildSampleQuery, so each entry
        /// must stay single-quoted and comma-separated.
        /// </summary>
        private static readonly string BenignWaitsCsv =
            "'SLEEP_TASK','LAZYWRITER_SLEEP','WAITFOR','BROKER_TASK_STOP','BROKER_TO_FLUSH'," +
            "'BROKER_EVENTHANDLER','CHECKPOINT_QUEUE','REQUEST_FOR_DEADLOCK_SEARCH','XE_TIMER_EVENT'," +
            "'XE_DISPATCHER_WAIT','FT_IFTS_SCHEDULER_IDLE_WAIT','LOGMGR_QUEUE','CLR_AUTO_EVENT'," +
            "'DIRTY_PAGE_POLL','HADR_FILESTREAM_IOMGR_IOCOMPLETION','SQLTRACE_INCREMENTAL_FLUSH_SLEEP'," +
            "'ONDEMAND_TASK_QUEUE','DISPATCHER_QUEUE_SEMAPHORE','SP_SERVER_DIAGNOSTICS_SLEEP'";
    }
}
