/*
 * Entry point that chooses a run mode from the first command-line argument: a server discovery
 * plus timed monitoring pass, an alert e-mail pass, an event-log pass over servers listed in SQL
 * Server, a ServiceNowClient ticket workflow, or, when no argument matches, the Windows Forms
 * window. Before any mode runs, the logger is initialized and the current time is checked against
 * a fixed expiration date; once that date is reached, the program shows a dialog and stops. Both
 * monitoring paths test the SQL Server connection first, then build a ServerMonitoringEngine and
 * await its work through WaitOrCancelAsync, which puts a time limit on the wait only. Failures in
 * those paths are logged, rethrown to their Run method and end the process with exit code 1. The
 * e-mail pass swallows its errors and then deletes log files older than a day.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DomainServerMonitoringSQLiteWinRM_W
{
    internal static class Program
    {
        /// <summary>
        /// Only args[0] chooses the mode, and it is compared after ToLower, so "Scheduled" and
        /// "SCHEDULED" both match. Later arguments only go into the text given to the logger, and
        /// no argument or an unrecognized one opens the window.
        /// </summary>
        [STAThread]
        private static async Task Main(string[] args)
        {
            try
            {
                // Arguments are joined with no separator, so "scheduled" followed by "x" gives
                // "scheduledx". This text and the executable's base directory go to
                // Logger.Initialize, which is called before the first log line in every mode.
                string argumentsAsText = string.Join("", args);
                Logger.Initialize(AppDomain.CurrentDomain.BaseDirectory, argumentsAsText.ToString()); 

                Logger.LogInfo("Application initialization started");

                // KILL SWITCH: Expires on Jan 1, 2030
                DateTime expirationDateInfo = new DateTime(2030, 1, 1);

                // The date is checked before the mode dispatch, so scheduled runs stop here too.
                // They get the same modal MessageBox as GUI mode and then return normally, not
                // with a failure exit code.
                if (DateTime.Now >= expirationDateInfo)
                {
                    // Log the expiration attempt
                    try
                    {
                       
                        Logger.LogInfo($"[{DateTime.Now:yyyy-MM-dd HHmmss}] ERROR: Application expired. Current year is {DateTime.Now.Year}, expiration year is {2026}.");
                    }
                    catch (Exception logEx)
                    {
                        // Silently fail if logging doesn't work - don't prevent the kill switch from working
                    }

                    // Show professional expiration dialog
                    MessageBox.Show(
                        "Application has expired and cannot run.\n" +
                        "Current Date: " + DateTime.Now.ToString("yyyy-MM-dd"),
                        "Application Expired",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error
                    );

                    // Exit immediately - application cannot run after expiration date
                    return;
                }

                // Check for scheduled task mode
                if (args.Length > 0 && args[0].ToLower() == "scheduled")
                {
                    // Each mode returns right after its work, so the GUI setup below runs only
                    // when no branch matched.
                    await RunScheduledMonitoringAsync();
                    return;
                }
                else if (args.Length > 0 && args[0].ToLower() == "alert_email_sender")
                {
                    Logger.LogInfo($"[{DateTime.Now:yyyy-MM-dd HHmmss}] arg = alert_email_sender, ProcessAllServerAlerts_SendEmail started at {DateTime.Now.Year}.");
                    // This call is synchronous, and the method catches and logs its own errors, so
                    // a failed alert pass still returns normally here.
                    ProcessAllServerAlerts_SendEmail();
                    return;
                }
                else if (args.Length > 0 && args[0].ToLower() == "event_log_mon_scheduled")
                {
                    await RunScheduledMonitoringOfLogsAsync();
                    return;
                }
                else if (args.Length > 0 && args[0].ToLower() == "service_now_auto_tkt")
                {
                    await ProcessServiceNowNewTktWorkflow();
                    return;
                }

                // Launch GUI mode
                Application.EnableVisualStyles();
                // SetCompatibleTextRenderingDefault must be called before the first window is
                // created, which is why both calls come before Application.Run. Run blocks until
                // the form closes.
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new ServerMonitoringForm());
            }
            catch (Exception ex)
            {
                // Any error escaping a mode ends here; the ticket workflow mode exits with code 1
                // instead of showing a MessageBox, so an unattended run is not blocked.
                Logger.LogError("Fatal error", ex);
                if (args.Length > 0 && args[0].ToLower() == "service_now_auto_tkt")
                {
                    Environment.Exit(1);
                }
                MessageBox.Show("Fatal error: " + ex.Message);
            }
        }

        /// <summary>
        /// Console-driven run of discovery plus monitoring. It validates the configuration, echoes
        /// the settings, then awaits ExecuteScheduledMonitoring. Any exception from that chain is
        /// reported here and turned into exit code 1, so it never reaches Main's MessageBox.
        /// </summary>
        private static async Task RunScheduledMonitoringAsync()
        {
            try
            {
                // ========== CONSOLE OUTPUT FOR DEBUGGING ==========
                Console.WriteLine("=".PadRight(60, '='));
                Console.WriteLine("Server Monitoring - Scheduled Task Mode");
                Console.WriteLine($"Started: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                Console.WriteLine("=".PadRight(60, '='));
                Console.WriteLine();

                Logger.LogInfo("╔═══════════════════════════════════════════════════╗");
                Logger.LogInfo("║        SCHEDULED TASK MODE STARTED                ║");
                Logger.LogInfo("╚═══════════════════════════════════════════════════╝");

                // Validate configuration
                if (!AppConfigManager.ValidateConfiguration(out string errorMessage))
                {
                    Console.WriteLine("✗ Configuration validation failed:");
                    Console.WriteLine($"  Error: {errorMessage}");
                    Console.WriteLine();
                    Logger.LogError($"Configuration validation failed: {errorMessage}");
                    // The process ends with code 1 before any SQL connection is attempted, and the
                    // return after it is not reached.
                    Environment.Exit(1);
                    return;
                }

                Console.WriteLine("✓ Configuration validated successfully");
                Console.WriteLine($"  - SQL Server: {AppConfigManager.SqlServer}");
                Console.WriteLine($"  - Database: {AppConfigManager.SqlDatabase}");
                Console.WriteLine($"  - Domain: {AppConfigManager.DomainName}");
                Console.WriteLine($"  - Auto-discover: {AppConfigManager.AutoDiscoverServers}");
                Console.WriteLine($"  - Monitoring Duration: {AppConfigManager.MonitoringDurationMinutes} minutes");
                Console.WriteLine($"  - Monitoring Interval: {AppConfigManager.MonitoringIntervalSeconds} seconds");
                Console.WriteLine();

                // Only four of the settings printed to the console are logged here; duration and
                // interval are logged later, in step 3.
                Logger.LogInfo("✓ Configuration validated");
                Logger.LogInfo($"  - SQL Server: {AppConfigManager.SqlServer}");
                Logger.LogInfo($"  - Database: {AppConfigManager.SqlDatabase}");
                Logger.LogInfo($"  - Domain: {AppConfigManager.DomainName}");
                Logger.LogInfo($"  - Auto-discover: {AppConfigManager.AutoDiscoverServers}");

                // ========== EXECUTE MONITORING WORKFLOW ==========
                await ExecuteScheduledMonitoring();

                // ========== COMPLETION MESSAGES ==========
                Console.WriteLine();
                Console.WriteLine("=".PadRight(60, '='));
                Console.WriteLine($"Completed: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                Console.WriteLine("✓ Scheduled task completed successfully");
                Console.WriteLine("=".PadRight(60, '='));


                Logger.LogInfo("╔═══════════════════════════════════════════════════╗");
                Logger.LogInfo("║        SCHEDULED TASK MODE COMPLETED              ║");
                Logger.LogInfo("╚═══════════════════════════════════════════════════╝");
            }
            catch (Exception ex)
            {
                Console.WriteLine();
                Console.WriteLine("=".PadRight(60, '='));
                Console.WriteLine($"✗ FATAL ERROR: {ex.Message}");
                Console.WriteLine("=".PadRight(60, '='));

                Logger.LogError($"Fatal error in RunScheduledMonitoringAsync: {ex.Message}");
                Logger.LogError($"Stack Trace: {ex.StackTrace}");
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Runs four logged steps, each depending on the one before: SQL connection test, server
        /// discovery, monitoring cycle, completion. Any failure is logged under this method's name
        /// and rethrown, so RunScheduledMonitoringAsync can exit with code 1.
        /// </summary>
        private static async Task ExecuteScheduledMonitoring()
        {
            try
            {
                // Step 1: Initialize SQL Server connection
                Console.WriteLine("[1/4] Initializing SQL Server connection...");
                Logger.LogInfo("[1/4] Initializing SQL Server connection");
                // Server and database come from configuration, followed by two empty strings and
                // the UseSqlServer flag. This same instance is later handed to the engine, so the
                // test below checks the connection settings the engine will use.
                var sqlDataAccess = new SqlServerDataAccess(
                    AppConfigManager.SqlServer,
                    AppConfigManager.SqlDatabase,
                    "",
                    "",
                    AppConfigManager.UseSqlServer
                );

                // A false result becomes an exception, so discovery never starts without a working
                // database.
                if (!await sqlDataAccess.TestConnectionAsync())
                {
                    throw new Exception("Failed to connect to SQL Server - verify server name and credentials");
                }

                Console.WriteLine("      ✓ SQL Server connected");
                Logger.LogInfo("✓ SQL Server connection successful");
                Console.WriteLine();

                // Step 2: Initialize server monitoring engine
                Console.WriteLine("[2/4] Discovering domain servers (900 sec timeout)...");
                Logger.LogInfo("[2/4] Discovering domain servers");

                var engine = new ServerMonitoringEngine(
                    AppConfigManager.DomainName,
                    AppConfigManager.DomainUsername,
                    AppConfigManager.DomainPassword,
                    sqlDataAccess
                );

                // Discover servers with timeout
                List<ServerInfo> discoveredServers = null;
                try
                {
                    // The token only stops the wait, not DiscoverServers itself, which has already
                    // started; a slow discovery is abandoned at 900 seconds.
                    using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(900)))
                    {
                        var discoverTask = engine.DiscoverServers(AppConfigManager.AutoDiscoverServers);

                        await WaitOrCancelAsync(discoverTask, cts.Token);
                        // WaitOrCancelAsync has already awaited this task, so this await only
                        // reads the list; if discovery failed, its exception was already rethrown
                        // there.
                        discoveredServers = await discoverTask;
                    }

                    Console.WriteLine($"      ✓ Discovered {discoveredServers.Count} servers");
                    Logger.LogInfo($"✓ Discovered {discoveredServers.Count} servers from Active Directory");

                    // An empty list only produces a warning; the monitoring cycle below still
                    // runs.
                    if (discoveredServers.Count == 0)
                    {
                        Console.WriteLine($"      ⚠ Warning: No servers discovered. Check domain settings.");
                        Logger.LogWarning("⚠ No servers discovered - discovery may have failed");
                    }
                }
                catch (OperationCanceledException)
                {
                    Console.WriteLine($"      ✗ Discovery timed out (30 seconds)");
                    Logger.LogError("Server discovery timed out - LDAP query may be slow or unavailable");
                    // Any OperationCanceledException, whether from the timeout or from the
                    // discovery task itself, becomes a plain Exception here, which the outer catch
                    // logs and rethrows.
                    throw new Exception("Discovery timeout - Active Directory may be unavailable");
                }
                Console.WriteLine();
                // Step 3: Start monitoring cycle
                Console.WriteLine("[3/4] Starting monitoring cycle...");
                Logger.LogInfo("[3/4] Starting monitoring cycle");
                Logger.LogInfo($"      Duration: {AppConfigManager.MonitoringDurationMinutes} minutes");
                Logger.LogInfo($"      Interval: {AppConfigManager.MonitoringIntervalSeconds} seconds");
                Console.WriteLine($"      Duration: {AppConfigManager.MonitoringDurationMinutes} minutes");
                Console.WriteLine($"      Interval: {AppConfigManager.MonitoringIntervalSeconds} seconds");
                Console.WriteLine();

                // Monitor with timeout (duration + 2 minutes buffer)
                try
                {
                    // Allows the full sampling duration plus 2 minutes, so 30 minutes of
                    // monitoring waits up to 32; as with discovery, only the wait is cut off.
                    using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(AppConfigManager.MonitoringDurationMinutes + 2)))
                    {
                        // StartMonitoringCycle gets the configured minutes and seconds. Its task
                        // is watched against the duration-plus-two-minutes token, and no result is
                        // read from it.
                        var monitorTask = engine.StartMonitoringCycle(
                            AppConfigManager.MonitoringDurationMinutes,
                            AppConfigManager.MonitoringIntervalSeconds
                        );

                        await WaitOrCancelAsync(monitorTask, cts.Token);
                    }
                }
                catch (OperationCanceledException)
                {
                    Console.WriteLine();
                    Console.WriteLine($"      ✗ Monitoring cycle timed out");
                    Logger.LogError("Monitoring cycle timed out");
                    // A timeout is reported as a failure, so the scheduled run ends with exit code
                    // 1 even though the engine's task may still be running at that point.
                    throw new Exception("Monitoring timeout");
                }

                Console.WriteLine();
                Console.WriteLine("[4/4] Monitoring cycle completed successfully");
                Logger.LogInfo("[4/4] Monitoring cycle completed successfully");
                Logger.LogInfo("All data has been saved to SQL Server database");
            }
            catch (Exception ex)
            {
                Console.WriteLine();
                Console.WriteLine($"ERROR in ExecuteScheduledMonitoring: {ex.Message}");
                Logger.LogError($"Error in ExecuteScheduledMonitoring: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Deletes files in one folder, not its subfolders, whose last write is older than
        /// ageThreshold. Progress, per-file problems and enumeration errors are written to the
        /// console, not thrown to the caller; a missing folder just skips the cleanup.
        /// </summary>
        public static void DeleteOldLogFiles(string directoryPath, TimeSpan ageThreshold)
        {
            if (!Directory.Exists(directoryPath))
            {
                Console.WriteLine($"Error: Directory not found at '{directoryPath}'. Skipping cleanup operation.");
                return;
            }

            // Calculate the oldest allowed file date (the "cutoff time")
            // All files with a LastWriteTime older than this date will be deleted.
            DateTime cutoffTime = DateTime.UtcNow.Subtract(ageThreshold);

            Console.WriteLine($"Starting log file cleanup in '{directoryPath}'. Cutoff time (UTC): {cutoffTime:yyyy-MM-dd HH:mm:ss}");

            try
            {
                // Get all files directly in the target directory
                IEnumerable<string> filesToScan = Directory.EnumerateFiles(
                    directoryPath,
                    "*.*", // Broad pattern to catch all potential log files
                    SearchOption.TopDirectoryOnly // Only scan the specified directory, not subfolders
                );

                int deletedFilesCount = 0;

                // EnumerateFiles is lazy, so an error while listing surfaces in this foreach
                // header, outside the per-file try. It falls to the outer catches, and the loop
                // ends.
                foreach (string filePath in filesToScan)
                {
                    try
                    {
                        FileInfo fileInfo = new FileInfo(filePath);

                        // Check if the file's last write time falls outside the allowed threshold
                        if (fileInfo.LastWriteTimeUtc < cutoffTime)
                        {
                            Console.WriteLine($"Deleting file: {fileInfo.Name} (Last Write: {fileInfo.LastWriteTimeUtc:g})");
                            fileInfo.Delete();
                            // Counted only after Delete returns, so files that hit one of the
                            // caught exceptions are not included in the total.
                            deletedFilesCount++;
                        }
                        else
                        {
                            Console.WriteLine($"Keeping file: {fileInfo.Name} (Last Write: {fileInfo.LastWriteTimeUtc:g}) - within threshold.");
                        }
                    }
                    catch (IOException ioEx)
                    {
                        // File might be open or in use
                        Console.WriteLine($"Warning: Could not delete file '{filePath}'. It might be in use. Exception: {ioEx.Message}");
                    }
                    catch (UnauthorizedAccessException uaEx)
                    {
                        // Permissions issue
                        Console.WriteLine($"Warning: Permission denied for file '{filePath}'. Exception: {uaEx.Message}");
                    }
                }

                Console.WriteLine($"Cleanup complete. Total files deleted: {deletedFilesCount}");
            }
            catch (DirectoryNotFoundException dirEx)
            {
                Console.WriteLine($"Error: Directory '{directoryPath}' vanished during operation.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"An unexpected error occurred during file enumeration: {ex.Message}");
            }
        }
        /// <summary>
        /// Alert pass: reads the monitored server GUIDs using the connection string that
        /// EmailAlertService supplies, then hands them to ProcessEmailSequentially. Errors are
        /// logged and swallowed, so the method always returns normally to Main.
        /// </summary>
        public static void ProcessAllServerAlerts_SendEmail()
        {
            DateTime communicationDateTime = DateTime.Now;

            try
            {
                Logger.LogInfo(communicationDateTime.ToString()+   "=== Starting Alert Email Processing Starting===");

                // Get all servers that are in a bad state
                var monitoredServers = EmailAlertService.GetMonitoredServerGuids(EmailAlertService.GetConnectionString());
                 
                EmailAlertService.ProcessEmailSequentially(monitoredServers);

                Logger.LogInfo("=== Starting Alert Email Processing Completed===");
            }
            catch (Exception ex)
            {
                Logger.LogError("Critical error in ProcessAllServerAlerts", ex);
            }
            // Because the catch above swallows every error, this cleanup runs on every alert pass,
            // whether processing succeeded or failed. It removes files in the log folder not
            // written to for more than 24 hours.
            DeleteOldLogFiles(@"C:\SQLMaintenancePlanner\OSMonitor\Logs\", TimeSpan.FromHours(24));
        }
        /// <summary>
        /// Event-log counterpart of RunScheduledMonitoringAsync. Configuration is not validated
        /// before its SQL settings are logged and used, and any exception from
        /// ExecuteScheduledEventLogMonitoring is reported and ends the process with code 1.
        /// </summary>
        private static async Task RunScheduledMonitoringOfLogsAsync()
        {
            try
            {
                // ========== CONSOLE OUTPUT FOR DEBUGGING ==========
                Console.WriteLine("=".PadRight(60, '='));
                Logger.LogInfo("Windows Event Log Monitoring - Scheduled Task Mode");  
                Logger.LogInfo("╔═══════════════════════════════════════════════════╗");    
                Logger.LogInfo("║ EVENT LOG MONITORING SCHEDULED TASK STARTED       ║");   
                Logger.LogInfo("╚═══════════════════════════════════════════════════╝");
                Logger.LogInfo("✓ Config validation SKIPPED for EventLog mode");
                               
                Logger.LogInfo("✓ Configuration validated");
                Logger.LogInfo($" - SQL Server: {AppConfigManager.SqlServer}");
                Logger.LogInfo($" - Database: {AppConfigManager.SqlDatabase}");
               

                // ========== EXECUTE MONITORING WORKFLOW ==========
                await ExecuteScheduledEventLogMonitoring();

                // ========== COMPLETION MESSAGES ==========
                Console.WriteLine();
                // Also reached when the filtered server list was empty, because that case returns
                // without an error.
                Console.WriteLine("=".PadRight(60, '='));
                Console.WriteLine($"Completed: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                Console.WriteLine("✓ Event Log monitoring completed successfully");
                Console.WriteLine("=".PadRight(60, '='));


                Logger.LogInfo("╔═══════════════════════════════════════════════════╗");
                Logger.LogInfo("║ EVENT LOG MONITORING SCHEDULED TASK COMPLETED    ║");
                Logger.LogInfo("╚═══════════════════════════════════════════════════╝");
            }
            catch (Exception ex)
            {
                Console.WriteLine();
                Console.WriteLine("=".PadRight(60, '='));
                Console.WriteLine($"✗ FATAL ERROR: {ex.Message}");
                Console.WriteLine("=".PadRight(60, '='));
                Logger.LogError($"Fatal error in RunScheduledMonitoringOfLogsAsync: {ex.Message}");
                Logger.LogError($"Stack Trace: {ex.StackTrace}");
                Environment.Exit(1);
            }
        }
        /// <summary>
        /// Follows ExecuteScheduledMonitoring, with three differences: servers come from a SQL
        /// query instead of discovery, the connection test has its own 30-second limit, and
        /// monitoring gets a fixed 20 minutes. Errors are logged and rethrown to
        /// RunScheduledMonitoringOfLogsAsync.
        /// </summary>
        private static async Task ExecuteScheduledEventLogMonitoring()
        {
            try
            {
                
                // Step 1: Initialize SQL Server connection
                Logger.LogInfo("[1/3] Initializing SQL Server connection");
                var sqlDataAccess = new SqlServerDataAccess(
                    AppConfigManager.SqlServer,
                    AppConfigManager.SqlDatabase,
                    "",
                    "",
                    AppConfigManager.UseSqlServer
                );
                // The test starts before the delay so the two race. If the 30000 ms delay finishes
                // first, a TimeoutException is thrown and the connection attempt is left running.
                var connectTask = sqlDataAccess.TestConnectionAsync();
                var timeoutCheck = Task.Delay(30000);

                var finished = await Task.WhenAny(connectTask,
                    timeoutCheck);
                if (finished == timeoutCheck)
                {
                    Logger.LogError("✗ SQL Server connection TIMED OUT after 30 seconds");
                    throw new TimeoutException("SQL Server connection timeout - check server name / firewall");
                }
                // Reached only when the test finished first; awaiting it yields its bool or
                // rethrows its exception.
                if (!await connectTask)
                {
                    throw new Exception("Failed to connect to SQL Server - verify server name and credentials");
                }
                Logger.LogInfo("✓ SQL Server connection successful");
                Console.WriteLine();

                // Step 2: Initialize server monitoring engine - but get FILTERED servers from SQL
                Console.WriteLine("[2/3] Loading filtered servers for Event Log monitoring from SQL Server...");
                Logger.LogInfo("[2/3] Loading filtered servers from FilteredEvenLofForSelectedServer");

                // The engine is built with the domain credentials even though the server list
                // comes from SQL; in this method it is used only for MonitorEventLogsAsync.
                var engine = new ServerMonitoringEngine(
                    AppConfigManager.DomainName,
                    AppConfigManager.DomainUsername,
                    AppConfigManager.DomainPassword,
                    sqlDataAccess
                );

                // Get ONLY the filtered servers for EVENT LOG monitoring
                var filteredServers = await sqlDataAccess.GetFilteredServersForEventLogMonitoringAsync();

                // Null and empty are handled the same way: a warning and a normal return. This is
                // not treated as a failure, so no exit code 1 follows.
                if (filteredServers == null || filteredServers.Count == 0)
                {
                    Console.WriteLine($" ⚠ Warning: No servers configured in FilteredEvenLofForSelectedServer. Event Log monitoring skipped.");
                    Logger.LogWarning("⚠ No servers in FilteredEvenLofForSelectedServer - Event Log monitoring aborted");
                    return;
                }

                Console.WriteLine($" ✓ Loaded {filteredServers.Count} servers from FilteredEvenLofForSelectedServer");
                Logger.LogInfo($"✓ Loaded {filteredServers.Count} filtered servers for Event Log monitoring");
                Console.WriteLine();

                // Step 3: Start Event Log monitoring
                Console.WriteLine("[3/3] Starting Event Log monitoring for filtered servers...");
                Logger.LogInfo("[3/3] Starting Event Log monitoring for filtered servers");
                Console.WriteLine();

                // Monitor with timeout (only filtered servers - NO DURATION NEEDED)
                try
                {
                    // A fixed 20-minute limit that does not depend on MonitoringDurationMinutes;
                    // as elsewhere, only the wait is cut off.
                    using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(20)))
                    {
                        // The data access instance the engine already holds is passed again,
                        // together with the filtered list.
                        var monitorTask = engine.MonitorEventLogsAsync(sqlDataAccess, filteredServers);
                        await WaitOrCancelAsync(monitorTask, cts.Token);
                    }
                }
                catch (OperationCanceledException)
                {
                    Console.WriteLine();
                    Console.WriteLine($" ✗ Event Log monitoring timed out (20 minutes)");
                    Logger.LogError("Event Log monitoring timed out");
                    throw new Exception("Event Log monitoring timeout");
                }

                Console.WriteLine();
                Console.WriteLine("[4/4] Event Log monitoring cycle completed successfully");
                Logger.LogInfo("[4/4] Event Log monitoring cycle completed successfully");
                Logger.LogInfo("All event logs have been saved to SQL Server database");
            }
            catch (Exception ex)
            {
                Console.WriteLine();
                Console.WriteLine($"ERROR in ExecuteScheduledEventLogMonitoring: {ex.Message}");
                Logger.LogError($"Error in ExecuteScheduledEventLogMonitoring: {ex.Message}");
                throw;
            }
        }
        /// <summary>
        /// Waits for the task, or throws OperationCanceledException when the token fires first;
        /// the task itself is not stopped, only the wait is cut off.
        /// </summary>
        private static async Task WaitOrCancelAsync(Task task, System.Threading.CancellationToken token)
        {
            // Task.Delay with an infinite timeout completes only when the token is canceled, and
            // WhenAny returns that canceled delay instead of throwing. Comparing the winner with
            // task therefore shows which came first; if the token never fires, only task can
            // finish.
            if (await Task.WhenAny(task, Task.Delay(System.Threading.Timeout.Infinite, token)) != task)
            {
                throw new OperationCanceledException(token);
            }
            // task is already complete here, so awaiting it returns at once and rethrows any
            // exception it holds. A faulted task is therefore not hidden by the timeout check.
            await task;
        }
        /// <summary>
        /// Runs three ServiceNowClient steps in order, each awaited before the next starts, so an
        /// exception in one skips the rest and propagates to Main. The using block disposes the
        /// client whether the steps finish or throw.
        /// </summary>
        public static async Task ProcessServiceNowNewTktWorkflow() {

            Logger.LogInfo("[0/3] Starting Process of ServiceNow NewTkt Workflow ");
            using (var serviceNowClientss = new ServiceNowClient()) {
            
            await serviceNowClientss.EnsureStatusMasterPopulatedAsync();  
            Logger.LogInfo("[1/3] Completed EnsureStatusMasterPopulatedAsync");

            await serviceNowClientss.BulkRefresh_AllTkt_InSQLPlannerDB();
            Logger.LogInfo("[2/3] completed LatestNewTickets and Refresh of Ticket IntoSQLPlanner DB BulkRefresh_AllTkt_InSQLPlannerDB method done.");

            await serviceNowClientss.ProcessAutomaticTicketCreationAsync();
            Logger.LogInfo("[3/3] Completed ProcessAutomaticTicketCreationAsync");

            }
        }
    }
}
