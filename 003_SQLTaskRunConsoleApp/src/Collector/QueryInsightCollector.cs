using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Text;
using System.Xml;
using MySQLBackupWebApp.Shared;

namespace SQLTaskRunConsoleApp.Collector
{
    /// <summary>
    /// For the statements that WaitStatsCollector saw waiting, reads their runtime statistics
    /// (sys.dm_exec_query_stats, by query hash) and their cached plan (sys.dm_exec_query_plan) from
    /// the monitored server into dbo.sqlp_wta_QueryStats and dbo.sqlp_wta_QueryPlans, which
    /// WaitAnalysis and QueryDetail read.
    ///
    /// QueryStats keeps one cumulative row per hash and minute (IntervalUtc), so the pages take
    /// MAX - MIN of ExecutionCount over a range. QueryPlans keeps one row per hash and plan hash:
    /// a plan already stored only gets LastSeenUtc renewed; a new one is read and its findings
    /// extracted ("MissingIndex:NN", "ImplicitConversion", "KeyLookup", "Scan", "Spill", ';'-separated).
    /// </summary>
    public static class QueryInsightCollector
    {
        /// <summary>
        /// The first error of the last Collect call, or null when everything was stored. Collect never
        /// throws; the caller logs this.
        /// </summary>
        public static Exception LastError { get; private set; }

        public static void Collect(MonitoredServer server, List<byte[]> sqlHashes)
        {
            LastError = null;
            if (server == null || sqlHashes == null || sqlHashes.Count == 0)
            {
                return;
            }

            DateTime now = DateTime.UtcNow;
            DateTime intervalUtc = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0, DateTimeKind.Utc);

            // The list holds a hash once per wait type and database; ad hoc text without a hash
            // comes as eight zero bytes and has no statistics to look up.
            Dictionary<string, byte[]> distinct = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            foreach (byte[] hash in sqlHashes)
            {
                if (hash == null || hash.Length != 8 || Array.TrueForAll(hash, b => b == 0))
                {
                    continue;
                }
                distinct[BitConverter.ToString(hash)] = hash;
            }

            try
            {
                using (SqlConnection target = new SqlConnection(server.BuildTargetConnectionString(15)))
                {
                    target.Open();
                    foreach (byte[] hash in distinct.Values)
                    {
                        try
                        {
                            CollectOne(target, server.ServerId, hash, intervalUtc);
                        }
                        catch (Exception ex)
                        {
                            // One statement's failure (e.g. a plan that left the cache) does not
                            // stop the others.
                            if (LastError == null) { LastError = ex; }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LastError = ex;
            }
        }

        private static void CollectOne(SqlConnection target, long serverId, byte[] sqlHash, DateTime intervalUtc)
        {
            long executions = 0, workerUs = 0, elapsedUs = 0, logicalReads = 0, topExecutions = -1;
            byte[] planHash = null, planHandle = null;

            using (SqlCommand cmd = new SqlCommand(
                "SELECT query_plan_hash, plan_handle, execution_count, total_worker_time, total_elapsed_time, total_logical_reads FROM sys.dm_exec_query_stats WHERE query_hash = @h", target))
            {
                cmd.CommandTimeout = 10;
                cmd.Parameters.Add("@h", SqlDbType.Binary, 8).Value = sqlHash;
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        long count = Convert.ToInt64(r["execution_count"]);
                        executions += count;
                        workerUs += Convert.ToInt64(r["total_worker_time"]);
                        elapsedUs += Convert.ToInt64(r["total_elapsed_time"]);
                        logicalReads += Convert.ToInt64(r["total_logical_reads"]);
                        // The plan run most often stands for the statement.
                        if (count > topExecutions)
                        {
                            topExecutions = count;
                            planHash = r["query_plan_hash"] as byte[];
                            planHandle = r["plan_handle"] as byte[];
                        }
                    }
                }
            }

            if (topExecutions < 0)
            {
                return;   // no longer in the plan cache
            }

            using (SqlConnection repo = new SqlConnection(RepositoryConnectionString))
            using (SqlCommand cmd = new SqlCommand(
                @"IF NOT EXISTS (SELECT 1 FROM dbo.sqlp_wta_QueryStats WHERE ServerId = @sid AND SqlHash = @h AND IntervalUtc = @interval)
                  INSERT INTO dbo.sqlp_wta_QueryStats (ServerId, SqlHash, IntervalUtc, ExecutionCount, TotalWorkerTimeMs, TotalElapsedTimeMs, TotalLogicalReads)
                  VALUES (@sid, @h, @interval, @execs, @worker, @elapsed, @reads);", repo))
            {
                cmd.Parameters.AddWithValue("@sid", serverId);
                cmd.Parameters.Add("@h", SqlDbType.VarBinary, 8).Value = sqlHash;
                cmd.Parameters.Add("@interval", SqlDbType.DateTime).Value = intervalUtc;
                cmd.Parameters.AddWithValue("@execs", executions);
                // The DMV counts microseconds; the pages show milliseconds.
                cmd.Parameters.AddWithValue("@worker", workerUs / 1000);
                cmd.Parameters.AddWithValue("@elapsed", elapsedUs / 1000);
                cmd.Parameters.AddWithValue("@reads", logicalReads);
                repo.Open();
                cmd.ExecuteNonQuery();
            }

            if (planHash == null || planHandle == null)
            {
                return;
            }

            // A plan already captured only gets its last-seen time renewed.
            using (SqlConnection repo = new SqlConnection(RepositoryConnectionString))
            using (SqlCommand cmd = new SqlCommand(
                "UPDATE dbo.sqlp_wta_QueryPlans SET LastSeenUtc = @seen WHERE ServerId = @sid AND SqlHash = @h AND PlanHash = @ph;", repo))
            {
                cmd.Parameters.AddWithValue("@seen", DateTime.UtcNow);
                cmd.Parameters.AddWithValue("@sid", serverId);
                cmd.Parameters.Add("@h", SqlDbType.VarBinary, 8).Value = sqlHash;
                cmd.Parameters.Add("@ph", SqlDbType.VarBinary, 8).Value = planHash;
                repo.Open();
                if (cmd.ExecuteNonQuery() > 0)
                {
                    return;
                }
            }

            string planXml = null;
            using (SqlCommand cmd = new SqlCommand("SELECT CAST(query_plan AS nvarchar(max)) FROM sys.dm_exec_query_plan(@plan_handle)", target))
            {
                cmd.CommandTimeout = 10;
                cmd.Parameters.Add("@plan_handle", SqlDbType.VarBinary, 64).Value = planHandle;
                object plan = cmd.ExecuteScalar();
                planXml = plan == null || plan == DBNull.Value ? null : plan.ToString();
            }

            if (string.IsNullOrEmpty(planXml))
            {
                return;   // the plan left the cache; a later run may still find it
            }
            string findings, missingIndexDdl;
            double? missingIndexImpact;
            AnalysePlan(planXml, out findings, out missingIndexDdl, out missingIndexImpact);

            using (SqlConnection repo = new SqlConnection(RepositoryConnectionString))
            using (SqlCommand cmd = new SqlCommand(
                @"INSERT INTO dbo.sqlp_wta_QueryPlans (ServerId, SqlHash, PlanHash, Findings, MissingIndexDdl, MissingIndexImpact, PlanXml, LastSeenUtc)
                  VALUES (@sid, @h, @ph, @findings, @ddl, @impact, @xml, @seen);", repo))
            {
                cmd.Parameters.AddWithValue("@sid", serverId);
                cmd.Parameters.Add("@h", SqlDbType.VarBinary, 8).Value = sqlHash;
                cmd.Parameters.Add("@ph", SqlDbType.VarBinary, 8).Value = planHash;
                cmd.Parameters.AddWithValue("@findings", (object)findings ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@ddl", (object)missingIndexDdl ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@impact", missingIndexImpact.HasValue ? (object)missingIndexImpact.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@xml", planXml);
                cmd.Parameters.AddWithValue("@seen", DateTime.UtcNow);
                repo.Open();
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads the showplan XML (by local names, whatever its namespace) for the findings that
        /// QueryDetail renders as badges, and the highest-impact missing index as CREATE INDEX text.
        /// </summary>
        private static void AnalysePlan(string planXml, out string findings, out string missingIndexDdl, out double? missingIndexImpact)
        {
            XmlDocument plan = new XmlDocument();
            plan.LoadXml(planXml);
            List<string> tokens = new List<string>();
            missingIndexDdl = null;
            missingIndexImpact = null;

            XmlNode best = null;
            foreach (XmlNode group in plan.SelectNodes("//*[local-name()='MissingIndexGroup']"))
            {
                double impact;
                if (double.TryParse(group.Attributes["Impact"]?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out impact)
                    && (!missingIndexImpact.HasValue || impact > missingIndexImpact.Value))
                {
                    missingIndexImpact = impact;
                    best = group;
                }
            }
            if (best != null)
            {
                tokens.Add("MissingIndex:" + Math.Round(missingIndexImpact.Value).ToString(CultureInfo.InvariantCulture));
                missingIndexDdl = MissingIndexDdl(best.SelectSingleNode(".//*[local-name()='MissingIndex']"));
            }
            if (plan.SelectSingleNode("//*[local-name()='PlanAffectingConvert']") != null || planXml.IndexOf("CONVERT_IMPLICIT", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                tokens.Add("ImplicitConversion");
            }
            if (plan.SelectSingleNode("//*[local-name()='IndexScan'][@Lookup='1' or @Lookup='true']") != null)
            {
                tokens.Add("KeyLookup");
            }
            if (plan.SelectSingleNode("//*[local-name()='RelOp'][@PhysicalOp='Table Scan' or @PhysicalOp='Clustered Index Scan' or @PhysicalOp='Index Scan']") != null)
            {
                tokens.Add("Scan");
            }
            if (plan.SelectSingleNode("//*[local-name()='SpillToTempDb' or local-name()='SortSpillDetails' or local-name()='HashSpillDetails']") != null)
            {
                tokens.Add("Spill");
            }
            findings = tokens.Count == 0 ? null : string.Join(";", tokens);
        }

        private static string MissingIndexDdl(XmlNode index)
        {
            if (index == null)
            {
                return null;
            }
            // The plan writes the names already bracketed: [db], [dbo], [Table], [Column].
            List<string> keys = new List<string>(), include = new List<string>();
            foreach (XmlNode group in index.SelectNodes("*[local-name()='ColumnGroup']"))
            {
                string usage = group.Attributes["Usage"]?.Value ?? "";
                foreach (XmlNode column in group.SelectNodes("*[local-name()='Column']"))
                {
                    (usage == "INCLUDE" ? include : keys).Add(column.Attributes["Name"]?.Value);
                }
            }
            if (keys.Count == 0)
            {
                return null;
            }
            string table = index.Attributes["Table"]?.Value ?? "";
            StringBuilder ddl = new StringBuilder();
            ddl.Append("CREATE NONCLUSTERED INDEX [IX_SQLPlanner_").Append(table.Trim('[', ']')).Append("] ON ")
               .Append(index.Attributes["Database"]?.Value).Append('.').Append(index.Attributes["Schema"]?.Value).Append('.').Append(table)
               .Append(" (").Append(string.Join(", ", keys)).Append(')');
            if (include.Count > 0)
            {
                ddl.Append(" INCLUDE (").Append(string.Join(", ", include)).Append(')');
            }
            return ddl.Append(';').ToString();
        }

        private static string RepositoryConnectionString
        {
            get { return ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString; }
        }
    }
}
