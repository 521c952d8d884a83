/*
 * Runs an endless sampling loop that reads the MySQL server clock and a fixed set of global status
 * counters and stores them as Variable/Value string rows in a DataTable. It then passes that table
 * to the SQL Server procedure usp_Insert_Mon_DT_MySQL_global_status as a table-valued parameter.
 * Each iteration opens and closes its own MySQL connection before opening the SQL Server one, so
 * the two connections never overlap. OnPremEnv never returns, and an exception in either phase is
 * printed before the loop moves on to the next sample.
 */
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading;

namespace SQLTaskRunConsoleApp
{
    public class MySQLStats_Pull_data
    {

        private static string connectionString = "Server=127.0.0.1;User ID=root;Password=<password>;SslMode=none;";

        // SQL Server connection string
        string connectionString_SQLServer_SQLPlanner = string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3};", "DRALADEX-PC\\SQL2012EXPRESS", "SQLPlanner", "SA", "<password>");

        /// <summary>
        /// Loops forever, so the calling thread stays occupied for the life of the process.
        /// </summary>
        public static void OnPremEnv()
        {

            Console.WriteLine("Tracking MySQL Queries Per Second (QPS)...");

            // This local string, not the instance field of the same name, is what the insert below
            // uses, since a static method has no instance to read from.
            string connectionString_SQLServer_SQLPlanner = "server=DRALADEX-PC\\SQL2012EXPRESS;database=SQLPlanner;user id=SA;password=<password>;";

            while (true)
            {
                try
                {
                    #region Read MySQL Data
                    // Create a DataTable to hold multiple rows
                    DataTable MySQL_Metric_data = new DataTable();
                    // The two columns are passed by position to the table-valued parameter, so
                    // their order and types must match the table type the procedure expects.
                    MySQL_Metric_data.Columns.Add("Variable", typeof(string));
                    MySQL_Metric_data.Columns.Add("Value", typeof(string));

                    using (MySqlConnection MySQLconnection = new MySqlConnection(connectionString))
                    {
                        MySQLconnection.Open();

                        // STEP 1: Query MySQL Server Time
                        string timeQuery = @"SELECT NOW() AS Server_Time;";
                        // STEP 2: Query MySQL Global Status
                        string mysqlQuery = @"
                            SHOW GLOBAL STATUS WHERE Variable_name IN ('Com_select', 'Com_insert', 'Com_update', 'Com_delete','Bytes_received', 'Bytes_sent','Innodb_row_lock_time_avg',
                            'Slow_queries','Questions','Threads_connected','Connections','Uptime','Threads_running','Com_commit', 'Com_rollback'); ";

                        // STEP 1: Query MySQL Server Time
                        using (MySqlCommand command = new MySqlCommand(timeQuery, MySQLconnection))
                        {
                            using (MySqlDataReader reader = command.ExecuteReader())
                            {
                                if (reader.Read())
                                {
                                    DateTime Serv_Time = DateTime.Now;
                                    string Serv_Time_result = "";

                                    // The server time is parsed with the current culture and
                                    // reformatted to millisecond precision, so the stored text
                                    // always has the same layout.
                                    Serv_Time = Convert.ToDateTime(reader["Server_Time"].ToString());
                                    Serv_Time_result = Serv_Time.ToString("yyyy-MM-dd HH:mm:ss.fff");
                                    // Added before the status rows, so whenever the time query
                                    // returns a row it is the table's first row.
                                    MySQL_Metric_data.Rows.Add("Server_Time", Serv_Time_result.ToString());
                                }
                            }
                        }

                        // STEP 2: Query MySQL Global Status
                        using (MySqlCommand command = new MySqlCommand(mysqlQuery, MySQLconnection))
                        {
                            using (MySqlDataReader reader = command.ExecuteReader())
                            {
                                // Adds one row per matching variable; with 15 names in the filter
                                // the table holds at most 16 rows, and any name the server does
                                // not report is simply absent.
                                while (reader.Read())
                                {
                                    // Add a row to the DataTable for each result
                                    MySQL_Metric_data.Rows.Add(reader["Variable_name"].ToString(), reader["Value"].ToString());
                                }
                            }
                        }
                    }
                    #endregion Read MySQL Data

                    #region Insert MySQL Data to SQL Server
                    using (SqlConnection SQLconnection = new SqlConnection(connectionString_SQLServer_SQLPlanner))
                    {
                        SQLconnection.Open();
                        using (SqlCommand cmd = new SqlCommand("usp_Insert_Mon_DT_MySQL_global_status", SQLconnection))
                        {
                            cmd.CommandType = CommandType.StoredProcedure;

                            // Structured marks the DataTable as a table-valued parameter; no
                            // TypeName is set, so the type comes from the procedure's parameter
                            // declaration.
                            cmd.Parameters.AddWithValue("@table_data_set", MySQL_Metric_data).SqlDbType = SqlDbType.Structured; // must be Structured


                            // Execute the stored procedure
                            cmd.ExecuteNonQuery();
                        }
                    }
                    #endregion Insert MySQL Data to SQL Server
                    Console.WriteLine("Waiting for 1 second...");
                    // On success both this pause and the one after the catch run, so samples are
                    // about two seconds apart plus query time.
                    Thread.Sleep(1000); // Wait for 1 second
                }
                catch (Exception ex)
                {
                    // Only the message is printed; the partly filled table is dropped and nothing
                    // is inserted for that iteration.
                    Console.WriteLine("Error: " + ex.Message);
                }

                // Also runs after an error, which gives a one-second pause before the next
                // attempt.
                Thread.Sleep(1000); // Wait for 1 second before next query
            }

        }

        private static void SaveToSqlServer(float selectQPS, float insertQPS, float updateQPS, float deleteQPS)
        {
        }

    }
}
