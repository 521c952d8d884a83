using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in on the port that App.config's SQLPlanner_Compact_DB names,
    /// with a fresh repository database loaded from Database/.
    /// </summary>
    public class SqlServerFixture : IDisposable
    {
        /// <summary>
        /// This is two levels above the output directory; Database/, stubs/ and start-web.sh are
        /// found from here.
        /// </summary>
        public static readonly string RepoRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ".."));
        private readonly Process standIn;

        public string ConnectionString => ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

        public SqlServerFixture()
        {
            string port = new SqlConnectionStringBuilder(ConnectionString).DataSource.Split(',')[1];
            // Each run gets a new data directory, so no earlier run's database is reused.
            string data = Path.Combine(Path.GetTempPath(), "backend-tests", "standin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            // The code under test writes its logs under LogFilePath, so that directory must exist
            // first.
            Directory.CreateDirectory(ConfigurationManager.AppSettings["LogFilePath"]);
            standIn = Process.Start(new ProcessStartInfo("mono")
            {
                Arguments = string.Format("\"{0}\" {1} --db \"{2}\" --data \"{3}\"",
                    Path.Combine(RepoRoot, "stubs", "SqlServerStandIn", "bin", "Debug", "SqlServerStandIn.exe"), port, Path.Combine(RepoRoot, "Database"), data),
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            string line;
            // Tests must not connect before the server prints "listening". ReadLine returns null
            // once the process has closed its output.
            while ((line = standIn.StandardOutput.ReadLine()) != null && !line.Contains("listening"))
            {
            }
            if (line == null)
            {
                throw new InvalidOperationException("The SQL Server stand-in did not start.");
            }
        }

        /// <summary>Runs one parameterised statement on the repository database.</summary>
        public object Exec(string sql, params object[] nameValuePairs)
        {
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                SqlCommand cmd = new SqlCommand(sql, conn);
                for (int i = 0; i < nameValuePairs.Length; i += 2)
                {
                    // Arguments come as name, value pairs. A null value is sent as DBNull, because
                    // SqlClient omits a parameter whose value is null.
                    cmd.Parameters.AddWithValue((string)nameValuePairs[i], nameValuePairs[i + 1] ?? DBNull.Value);
                }
                conn.Open();
                return cmd.ExecuteScalar();
            }
        }

        public void Dispose()
        {
            // Kill on a process that has already exited can throw.
            if (!standIn.HasExited)
            {
                standIn.Kill();
            }
        }
    }

    /// <summary>
    /// One SqlServerFixture serves every class in the "sql" collection, and xUnit runs those
    /// classes one after another.
    /// </summary>
    [CollectionDefinition("sql")]
    public class SqlCollection : ICollectionFixture<SqlServerFixture>
    {
    }
}
