using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace DomainServerMonitoringSQLiteWinRM_W
{
    /// <summary>
    /// The repository database layer of the monitoring tool: the discovered servers (MonitoredServers), the exclusion
    /// and event-log selection lists that the web application keeps (ExcludedServers, SelectedServers_ToMonitor_EventLog),
    /// the metric samples the report pages read (Srvr_* tables, see Database/010_WindowsServers.sql), the collected
    /// event-log entries (EventLogMonitoring) and the event-log warning switch in ApplicationConfiguration.
    /// With useSqlServer false nothing is read or written: reads give empty lists and writes are skipped.
    /// </summary>
    public class SqlServerDataAccess
    {
        /// <summary>
        /// This parameter's value is read from the Keys column, not Val.
        /// </summary>
        private const string EventLogWarningParameter = "OS_SERVER_EVENT_LOG_WARNING_INFO";

        private readonly string connectionString;
        private readonly bool useSqlServer;

        /// <summary>
        /// An empty user name means the SQL login configured in the exe config (SqlUsername / SqlPassword) when there is
        /// one, otherwise Windows authentication, the same choice that EmailAlertService.GetConnectionString and
        /// AppConfigManager.GetSqlServerConnectionString make; every caller passes "" here.
        /// </summary>
        public SqlServerDataAccess(string server, string database, string username, string password, bool useSqlServer)
        {
            this.useSqlServer = useSqlServer;
            // Null and "" both select the config login, and the password argument is then ignored.
            if (string.IsNullOrEmpty(username))
            {
                username = AppConfigManager.SqlUsername;
                password = AppConfigManager.SqlPassword;
            }

            // A connection attempt gives up after 30 seconds.
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = server,
                InitialCatalog = database,
                ConnectTimeout = 30,
            };
            // When the config login is empty too, Windows authentication is used.
            if (string.IsNullOrEmpty(username))
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.UserID = username;
                // A null password is sent as an empty string.
                builder.Password = password ?? string.Empty;
            }
            connectionString = builder.ConnectionString;
        }

        /// <summary>"1" when warnings are collected with errors and critical events; set by LoadWarningConfig.</summary>
        public string WarningLogNeeded { get; private set; } = "0";

        /// <summary>One Windows event-log entry of a monitored server, as stored in EventLogMonitoring.</summary>
        public class WindowsEventLogEntry
        {
            public string ServerGuid { get; set; }
            public string EventLogSource { get; set; }
            public string EventType { get; set; }
            public int EventID { get; set; }
            public int Level { get; set; }
            public string EventSource { get; set; }
            public string Message { get; set; }
            public string ComputerName { get; set; }
            public DateTime TimeGenerated { get; set; }
            public DateTime TimeCollected { get; set; }
        }

        public async Task<bool> TestConnectionAsync()
        {
            // With SQL off the test passes, so callers go on without a database.
            if (!useSqlServer)
            {
                return true;
            }
            try
            {
                using (var conn = new SqlConnection(connectionString))
                using (var cmd = new SqlCommand("SELECT 1", conn))
                {
                    await conn.OpenAsync();
                    await cmd.ExecuteScalarAsync();
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and reported as false, never thrown.
                Logger.LogError("SQL Server connection test failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>DNS host names of the active rows of ExcludedServers (kept by ExcludedServersSelection).</summary>
        public async Task<List<string>> GetExcludedServersAsync()
        {
            var names = new List<string>();
            if (!useSqlServer)
            {
                return names;
            }
            using (var conn = new SqlConnection(connectionString))
            using (var cmd = new SqlCommand(
                "SELECT DNSHostName FROM ExcludedServers WHERE IsActive = 1 AND DNSHostName IS NOT NULL", conn))
            {
                await conn.OpenAsync();
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        // Names are trimmed and rows of only spaces are dropped. Case and
                        // duplicates are kept as stored.
                        string name = reader.GetString(0).Trim();
                        if (name.Length > 0)
                        {
                            names.Add(name);
                        }
                    }
                }
            }
            return names;
        }

        /// <summary>
        /// Adds each server to MonitoredServers, or updates its row when the ServerGuid is already there, so repeated
        /// discoveries keep one row a server. Hardware values that are not known (null) leave the stored ones as they
        /// are. Servers without a ServerGuid cannot be matched to their samples and are skipped.
        /// </summary>
        public async Task BulkInsertServersAsync(List<ServerInfo> servers)
        {
            // For a null or empty list, no connection is opened.
            if (!useSqlServer || servers == null || servers.Count == 0)
            {
                return;
            }
            // Name and DNSHostName always take the new value, even when it is null. Every other
            // column keeps its stored value when the new one is null, through COALESCE.
            const string update = @"UPDATE MonitoredServers SET
                    Name = @Name, DNSHostName = @DNSHostName, IPAddress = COALESCE(@IPAddress, IPAddress),
                    OperatingSystem = COALESCE(@OperatingSystem, OperatingSystem),
                    OperatingSystemVersion = COALESCE(@OperatingSystemVersion, OperatingSystemVersion),
                    Description = COALESCE(@Description, Description), SiteName = COALESCE(@SiteName, SiteName),
                    DiscoveryMethod = COALESCE(@DiscoveryMethod, DiscoveryMethod),
                    ProcessorModel = COALESCE(@ProcessorModel, ProcessorModel), ProcessorCores = COALESCE(@ProcessorCores, ProcessorCores),
                    ProcessorLogicalCores = COALESCE(@ProcessorLogicalCores, ProcessorLogicalCores),
                    ProcessorSpeedGHz = COALESCE(@ProcessorSpeedGHz, ProcessorSpeedGHz),
                    ProcessorArchitecture = COALESCE(@ProcessorArchitecture, ProcessorArchitecture),
                    TotalPhysicalMemoryGB = COALESCE(@TotalPhysicalMemoryGB, TotalPhysicalMemoryGB),
                    Manufacturer = COALESCE(@Manufacturer, Manufacturer), SystemModel = COALESCE(@SystemModel, SystemModel),
                    SerialNumber = COALESCE(@SerialNumber, SerialNumber), SystemType = COALESCE(@SystemType, SystemType),
                    BIOSVersion = COALESCE(@BIOSVersion, BIOSVersion), BIOSReleaseDate = COALESCE(@BIOSReleaseDate, BIOSReleaseDate),
                    FirmwareType = COALESCE(@FirmwareType, FirmwareType), LastBootTime = COALESCE(@LastBootTime, LastBootTime)
                WHERE ServerGuid = @ServerGuid";
            const string insert = @"INSERT INTO MonitoredServers (ServerGuid, Name, DNSHostName, IPAddress, OperatingSystem,
                    OperatingSystemVersion, Description, SiteName, DiscoveryMethod, ProcessorModel, ProcessorCores,
                    ProcessorLogicalCores, ProcessorSpeedGHz, ProcessorArchitecture, TotalPhysicalMemoryGB, Manufacturer,
                    SystemModel, SerialNumber, SystemType, BIOSVersion, BIOSReleaseDate, FirmwareType, LastBootTime)
                VALUES (@ServerGuid, @Name, @DNSHostName, @IPAddress, @OperatingSystem, @OperatingSystemVersion, @Description,
                    @SiteName, @DiscoveryMethod, @ProcessorModel, @ProcessorCores, @ProcessorLogicalCores, @ProcessorSpeedGHz,
                    @ProcessorArchitecture, @TotalPhysicalMemoryGB, @Manufacturer, @SystemModel, @SerialNumber, @SystemType,
                    @BIOSVersion, @BIOSReleaseDate, @FirmwareType, @LastBootTime)";

            int saved = 0;
            using (var conn = new SqlConnection(connectionString))
            {
                await conn.OpenAsync();
                foreach (ServerInfo s in servers)
                {
                    // A null entry is logged with an empty name.
                    if (s == null || string.IsNullOrEmpty(s.ServerGuid))
                    {
                        Logger.LogWarning($"BulkInsertServersAsync: server '{s?.Name}' has no ServerGuid and is not saved");
                        continue;
                    }
                    // Each statement gets a fresh command with its own parameters. A SqlParameter
                    // can belong to only one command's collection at a time, so the update's
                    // parameters cannot be reused for the insert.
                    Func<string, SqlCommand> build = sql =>
                    {
                        var cmd = new SqlCommand(sql, conn);
                        Add(cmd, "@ServerGuid", SqlDbType.NVarChar, s.ServerGuid);
                        Add(cmd, "@Name", SqlDbType.NVarChar, s.Name);
                        Add(cmd, "@DNSHostName", SqlDbType.NVarChar, s.DNSHostName);
                        Add(cmd, "@IPAddress", SqlDbType.NVarChar, s.IPAddress);
                        Add(cmd, "@OperatingSystem", SqlDbType.NVarChar, s.OperatingSystem);
                        Add(cmd, "@OperatingSystemVersion", SqlDbType.NVarChar, s.OperatingSystemVersion);
                        Add(cmd, "@Description", SqlDbType.NVarChar, s.Description);
                        Add(cmd, "@SiteName", SqlDbType.NVarChar, s.SiteName);
                        Add(cmd, "@DiscoveryMethod", SqlDbType.NVarChar, s.DiscoveryMethod);
                        Add(cmd, "@ProcessorModel", SqlDbType.NVarChar, s.ProcessorModel);
                        Add(cmd, "@ProcessorCores", SqlDbType.Int, s.ProcessorCores);
                        Add(cmd, "@ProcessorLogicalCores", SqlDbType.Int, s.ProcessorLogicalCores);
                        Add(cmd, "@ProcessorSpeedGHz", SqlDbType.Float, s.ProcessorSpeedGHz);
                        Add(cmd, "@ProcessorArchitecture", SqlDbType.NVarChar, s.ProcessorArchitecture);
                        Add(cmd, "@TotalPhysicalMemoryGB", SqlDbType.Float, s.TotalPhysicalMemoryGB);
                        Add(cmd, "@Manufacturer", SqlDbType.NVarChar, s.Manufacturer);
                        Add(cmd, "@SystemModel", SqlDbType.NVarChar, s.SystemModel);
                        Add(cmd, "@SerialNumber", SqlDbType.NVarChar, s.SerialNumber);
                        Add(cmd, "@SystemType", SqlDbType.NVarChar, s.SystemType);
                        Add(cmd, "@BIOSVersion", SqlDbType.NVarChar, s.BIOSVersion);
                        Add(cmd, "@BIOSReleaseDate", SqlDbType.NVarChar, s.BIOSReleaseDate);
                        Add(cmd, "@FirmwareType", SqlDbType.NVarChar, s.FirmwareType);
                        Add(cmd, "@LastBootTime", SqlDbType.NVarChar, s.LastBootTime);
                        return cmd;
                    };
                    using (SqlCommand cmd = build(update))
                    {
                        // Zero rows updated means the ServerGuid is new, so the insert follows. If
                        // the list holds a ServerGuid twice, the first entry inserts and the
                        // second updates that row, and both are counted.
                        if (await cmd.ExecuteNonQueryAsync() > 0)
                        {
                            saved++;
                            continue;
                        }
                    }
                    using (SqlCommand cmd = build(insert))
                    {
                        await cmd.ExecuteNonQueryAsync();
                        saved++;
                    }
                }
            }
            // saved counts list entries written, not distinct MonitoredServers rows.
            Logger.LogInfo($"BulkInsertServersAsync: {saved} servers saved to MonitoredServers");
        }

        /// <summary>
        /// Writes each sample: one Srvr_Monitoring_Results row (online state, error, CPU and memory, which the
        /// SERVER_DOWN / CPU / MEMORY alerts read), then its lists: disk space, disk IO, network IO, top processes
        /// (CPU and memory lists together, one row a process), Windows services and IIS pools and sites. A sample
        /// without a ServerGuid is skipped.
        /// </summary>
        public async Task BulkInsertMonitoringResultsAsync(List<ServerMonitoringResult> results)
        {
            // For a null or empty list, no connection is opened.
            if (!useSqlServer || results == null || results.Count == 0)
            {
                return;
            }
            int saved = 0;
            // All samples share one connection and there is no transaction. An exception stops the
            // rest of the list and leaves the rows already written, which can be a sample's result
            // row without all of its lists.
            using (var conn = new SqlConnection(connectionString))
            {
                await conn.OpenAsync();
                foreach (ServerMonitoringResult r in results)
                {
                    // Unlike in BulkInsertServersAsync, a skipped sample is not logged.
                    if (r == null || string.IsNullOrEmpty(r.ServerGuid))
                    {
                        continue;
                    }
                    // Null measurements go in as NULL through Add.
                    await ExecAsync(conn, @"INSERT INTO Srvr_Monitoring_Results (ServerGuid, ServerName, DNSHostName, IsOnline,
                            CPUUsage, MemoryUsagePercent, TotalMemoryGB, FreeMemoryGB, UsedMemoryGB, DiskUsageInfo, Error,
                            IsIISConfigured, IISConfigError, Timestamp)
                        VALUES (@ServerGuid, @ServerName, @DNSHostName, @IsOnline, @CPUUsage, @MemoryUsagePercent, @TotalMemoryGB,
                            @FreeMemoryGB, @UsedMemoryGB, @DiskUsageInfo, @Error, @IsIISConfigured, @IISConfigError, @Timestamp)",
                        ("@ServerGuid", SqlDbType.NVarChar, r.ServerGuid), ("@ServerName", SqlDbType.NVarChar, r.ServerName),
                        ("@DNSHostName", SqlDbType.NVarChar, r.DNSHostName), ("@IsOnline", SqlDbType.Bit, r.IsOnline),
                        ("@CPUUsage", SqlDbType.Float, r.CPUUsage), ("@MemoryUsagePercent", SqlDbType.Float, r.MemoryUsagePercent),
                        ("@TotalMemoryGB", SqlDbType.Float, r.TotalMemoryGB), ("@FreeMemoryGB", SqlDbType.Float, r.FreeMemoryGB),
                        ("@UsedMemoryGB", SqlDbType.Float, r.UsedMemoryGB), ("@DiskUsageInfo", SqlDbType.NVarChar, r.DiskUsageInfo),
                        ("@Error", SqlDbType.NVarChar, r.Error), ("@IsIISConfigured", SqlDbType.Bit, r.IsIISConfigured),
                        ("@IISConfigError", SqlDbType.NVarChar, r.IISConfigError), ("@Timestamp", SqlDbType.DateTime, r.Timestamp));

                    // Each child row uses its own ServerGuid and falls back to the sample's when
                    // that is null. The same holds for every list below.
                    foreach (DiskSpaceUsage d in r.DiskSpaceMetrics ?? new List<DiskSpaceUsage>())
                    {
                        await ExecAsync(conn, @"INSERT INTO Srvr_DiskSpace_Usage (ServerGuid, DiskDriveName, FullSizeGB, UsedSpaceGB,
                                FreeSpaceGB, UsedPercent, Timestamp)
                            VALUES (@ServerGuid, @DiskDriveName, @FullSizeGB, @UsedSpaceGB, @FreeSpaceGB, @UsedPercent, @Timestamp)",
                            ("@ServerGuid", SqlDbType.NVarChar, d.ServerGuid ?? r.ServerGuid), ("@DiskDriveName", SqlDbType.NVarChar, d.DiskDriveName),
                            ("@FullSizeGB", SqlDbType.Float, d.FullSizeGB), ("@UsedSpaceGB", SqlDbType.Float, d.UsedSpaceGB),
                            ("@FreeSpaceGB", SqlDbType.Float, d.FreeSpaceGB), ("@UsedPercent", SqlDbType.Float, d.UsedPercent),
                            ("@Timestamp", SqlDbType.DateTime, d.Timestamp));
                    }

                    foreach (DiskIOPerformance d in r.DiskIOMetrics ?? new List<DiskIOPerformance>())
                    {
                        await ExecAsync(conn, @"INSERT INTO Srvr_DiskIO_Performance (ServerGuid, DiskDriveName, IOReadSpeedMB, IOWriteSpeedMB, Timestamp)
                            VALUES (@ServerGuid, @DiskDriveName, @IOReadSpeedMB, @IOWriteSpeedMB, @Timestamp)",
                            ("@ServerGuid", SqlDbType.NVarChar, d.ServerGuid ?? r.ServerGuid), ("@DiskDriveName", SqlDbType.NVarChar, d.DiskDriveName),
                            ("@IOReadSpeedMB", SqlDbType.Float, d.IOReadSpeedMB), ("@IOWriteSpeedMB", SqlDbType.Float, d.IOWriteSpeedMB),
                            ("@Timestamp", SqlDbType.DateTime, d.Timestamp));
                    }

                    // The network metric is a single object, so a sample gives at most one row.
                    if (r.NetworkIOMetrics != null)
                    {
                        NetworkIOPerformance n = r.NetworkIOMetrics;
                        await ExecAsync(conn, @"INSERT INTO Srvr_NetworkIO_Performance (ServerGuid, InputSpeedMB, OutputSpeedMB, TotalSpeedMB, Timestamp)
                            VALUES (@ServerGuid, @InputSpeedMB, @OutputSpeedMB, @TotalSpeedMB, @Timestamp)",
                            ("@ServerGuid", SqlDbType.NVarChar, n.ServerGuid ?? r.ServerGuid), ("@InputSpeedMB", SqlDbType.Float, n.InputSpeedMB),
                            ("@OutputSpeedMB", SqlDbType.Float, n.OutputSpeedMB), ("@TotalSpeedMB", SqlDbType.Float, n.TotalSpeedMB),
                            ("@Timestamp", SqlDbType.DateTime, n.Timestamp));
                    }

                    // The window fills both lists, so a process in the top CPU and the top memory list is stored once.
                    var processes = (r.TopCPUProcesses ?? new List<ProcessPerformance>())
                        .Concat(r.TopMemoryProcesses ?? new List<ProcessPerformance>())
                        .Where(p => p != null && !string.IsNullOrEmpty(p.ProcessName))
                        .GroupBy(p => p.ProcessName, StringComparer.OrdinalIgnoreCase)
                        .Select(g => g.First());
                    // Concat puts the CPU list first, so for a name in both lists First keeps the
                    // CPU list's entry. Names compare ignoring case, so "w3wp" and "W3WP" give one
                    // row.
                    foreach (ProcessPerformance p in processes)
                    {
                        await ExecAsync(conn, @"INSERT INTO Srvr_Process_by_Memory_Performance (ServerGuid, ProcessName, CPU_Percent, Memory_Percent, Network_MB, Timestamp)
                            VALUES (@ServerGuid, @ProcessName, @CPU_Percent, @Memory_Percent, @Network_MB, @Timestamp)",
                            ("@ServerGuid", SqlDbType.NVarChar, p.ServerGuid ?? r.ServerGuid), ("@ProcessName", SqlDbType.NVarChar, p.ProcessName),
                            ("@CPU_Percent", SqlDbType.Float, p.CPU_UsagePercent), ("@Memory_Percent", SqlDbType.Float, p.Memory_UsagePercent),
                            ("@Network_MB", SqlDbType.Float, p.NetworkUsageMB), ("@Timestamp", SqlDbType.DateTime, p.Timestamp));
                    }

                    foreach (WindowsServiceStatus s in r.WindowsServices ?? new List<WindowsServiceStatus>())
                    {
                        await ExecAsync(conn, @"INSERT INTO Srvr_Windows_Services (ServerGuid, ServiceName, DisplayName, Status, StartupType, ErrorInfo, Timestamp)
                            VALUES (@ServerGuid, @ServiceName, @DisplayName, @Status, @StartupType, @ErrorInfo, @Timestamp)",
                            ("@ServerGuid", SqlDbType.NVarChar, s.ServerGuid ?? r.ServerGuid), ("@ServiceName", SqlDbType.NVarChar, s.ServiceName),
                            ("@DisplayName", SqlDbType.NVarChar, s.DisplayName), ("@Status", SqlDbType.NVarChar, s.Status),
                            ("@StartupType", SqlDbType.NVarChar, s.StartupType), ("@ErrorInfo", SqlDbType.NVarChar, s.ErrorInfo),
                            ("@Timestamp", SqlDbType.DateTime, s.Timestamp));
                    }

                    foreach (IISInstanceMonitoring i in r.IISInstances ?? new List<IISInstanceMonitoring>())
                    {
                        // IIS rows take the server from the ServerGUID property, spelled
                        // differently from the other lists, and fall back to the sample's.
                        await ExecAsync(conn, @"INSERT INTO Srvr_IIS_Instances (IISInstanceGUID, ServerGuid, Name, Status, Description, Category,
                                StartMode, ManagedPipelineMode, RuntimeVersion, State, Binding, HealthStatus, ErrorInfo, IsIISConfigured, Timestamp)
                            VALUES (@IISInstanceGUID, @ServerGuid, @Name, @Status, @Description, @Category, @StartMode, @ManagedPipelineMode,
                                @RuntimeVersion, @State, @Binding, @HealthStatus, @ErrorInfo, @IsIISConfigured, @Timestamp)",
                            ("@IISInstanceGUID", SqlDbType.NVarChar, i.IISInstanceGUID), ("@ServerGuid", SqlDbType.NVarChar, i.ServerGUID ?? r.ServerGuid),
                            ("@Name", SqlDbType.NVarChar, i.Name), ("@Status", SqlDbType.NVarChar, i.Status),
                            ("@Description", SqlDbType.NVarChar, i.Description), ("@Category", SqlDbType.NVarChar, i.Category),
                            ("@StartMode", SqlDbType.NVarChar, i.StartMode), ("@ManagedPipelineMode", SqlDbType.NVarChar, i.ManagedPipelineMode),
                            ("@RuntimeVersion", SqlDbType.NVarChar, i.RuntimeVersion), ("@State", SqlDbType.NVarChar, i.State),
                            ("@Binding", SqlDbType.NVarChar, i.Binding), ("@HealthStatus", SqlDbType.NVarChar, i.HealthStatus),
                            ("@ErrorInfo", SqlDbType.NVarChar, i.ErrorInfo), ("@IsIISConfigured", SqlDbType.Int, i.IsIISConfigured),
                            ("@Timestamp", SqlDbType.DateTime, i.Timestamp));
                    }
                    // Counts samples, not rows written.
                    saved++;
                }
            }
            Logger.LogInfo($"BulkInsertMonitoringResultsAsync: {saved} samples saved");
        }

        /// <summary>
        /// The servers picked in the web application's EventLogServerSelection page (active rows of
        /// SelectedServers_ToMonitor_EventLog); the event-log job reads only these.
        /// </summary>
        public async Task<List<ServerInfo>> GetFilteredServersForEventLogMonitoringAsync()
        {
            var servers = new List<ServerInfo>();
            if (!useSqlServer)
            {
                return servers;
            }
            using (var conn = new SqlConnection(connectionString))
            using (var cmd = new SqlCommand(@"SELECT ServerGuid, ServerName, DNSHostName, IPAddress
                    FROM SelectedServers_ToMonitor_EventLog
                    WHERE IsActive = 1 AND ServerGuid IS NOT NULL
                    ORDER BY ServerName", conn))
            {
                await conn.OpenAsync();
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        // GetString(0) cannot meet NULL because of the IS NOT NULL filter.
                        // DiscoveryMethod is set to the table name, not read from a column.
                        servers.Add(new ServerInfo
                        {
                            ServerGuid = reader.GetString(0),
                            Name = reader.IsDBNull(1) ? null : reader.GetString(1),
                            DNSHostName = reader.IsDBNull(2) ? null : reader.GetString(2),
                            IPAddress = reader.IsDBNull(3) ? null : reader.GetString(3),
                            DiscoveryMethod = "SelectedServers_ToMonitor_EventLog",
                        });
                    }
                }
            }
            return servers;
        }

        /// <summary>
        /// Saves event-log entries to EventLogMonitoring. Each run of the event-log job is a new process and reads the
        /// last 24 hours again, so an entry already stored (same server, log, event id, source, time and message) is not
        /// stored twice.
        /// </summary>
        public async Task BulkInsertEventLogsAsync(List<WindowsEventLogEntry> entries)
        {
            // For a null or empty list, no connection is opened.
            if (!useSqlServer || entries == null || entries.Count == 0)
            {
                return;
            }
            int saved = 0, skipped = 0;
            // The in-memory set catches duplicates within this batch. The COUNT query below
            // catches those already in the table.
            var seen = new HashSet<string>();
            using (var conn = new SqlConnection(connectionString))
            {
                await conn.OpenAsync();
                foreach (WindowsEventLogEntry e in entries)
                {
                    if (e == null || string.IsNullOrEmpty(e.ServerGuid))
                    {
                        continue;
                    }
                    // A null message becomes "" for both the key and the stored row, because
                    // "Message = NULL" is never true and a NULL message could never be found as
                    // already stored.
                    string message = e.Message ?? string.Empty;
                    string key = string.Join("\u0001", e.ServerGuid, e.EventLogSource, e.EventID, e.EventSource,
                        e.TimeGenerated.ToString("yyyy-MM-dd HH:mm:ss"), message);
                    if (!seen.Add(key))
                    {
                        skipped++;
                        continue;
                    }
                    // The tuples hold only values. ExecAsync and ScalarAsync build new
                    // SqlParameters from them, so the same array serves both the check and the
                    // insert.
                    var keyParameters = new (string, SqlDbType, object)[]
                    {
                        ("@ServerGuid", SqlDbType.NVarChar, e.ServerGuid), ("@EventLogSource", SqlDbType.NVarChar, e.EventLogSource),
                        ("@EventID", SqlDbType.Int, e.EventID), ("@EventSource", SqlDbType.NVarChar, e.EventSource),
                        ("@TimeGenerated", SqlDbType.DateTime, e.TimeGenerated), ("@Message", SqlDbType.NVarChar, message),
                    };
                    // Matches on the same six values as the key, with the full DateTime rather
                    // than whole seconds.
                    object found = await ScalarAsync(conn, @"SELECT COUNT(*) FROM EventLogMonitoring
                            WHERE ServerGuid = @ServerGuid AND EventLogSource = @EventLogSource AND EventID = @EventID
                              AND EventSource = @EventSource AND TimeGenerated = @TimeGenerated AND Message = @Message",
                        keyParameters);
                    if (Convert.ToInt32(found) > 0)
                    {
                        skipped++;
                        continue;
                    }
                    // The insert reuses the six key values and adds EventType, Level, ComputerName
                    // and TimeCollected.
                    await ExecAsync(conn, @"INSERT INTO EventLogMonitoring (ServerGuid, EventLogSource, EventType, EventID, Level,
                            EventSource, Message, ComputerName, TimeGenerated, TimeCollected)
                        VALUES (@ServerGuid, @EventLogSource, @EventType, @EventID, @Level, @EventSource, @Message, @ComputerName,
                            @TimeGenerated, @TimeCollected)",
                        keyParameters.Concat(new (string, SqlDbType, object)[]
                        {
                            ("@EventType", SqlDbType.NVarChar, e.EventType), ("@Level", SqlDbType.Int, e.Level),
                            ("@ComputerName", SqlDbType.NVarChar, e.ComputerName), ("@TimeCollected", SqlDbType.DateTime, e.TimeCollected),
                        }).ToArray());
                    saved++;
                }
            }
            Logger.LogInfo($"BulkInsertEventLogsAsync: {saved} entries saved, {skipped} already stored");
        }

        /// <summary>
        /// Reads the EventLogServerSelection switch (ApplicationConfiguration OS_SERVER_EVENT_LOG_WARNING_INFO, value in
        /// Keys): "1" adds warnings to the collected levels. When it cannot be read, "0" (errors and critical only).
        /// </summary>
        public void LoadWarningConfig()
        {
            // Reset first, so that SQL off or a failed read leaves "0" rather than an earlier
            // value.
            WarningLogNeeded = "0";
            if (!useSqlServer)
            {
                return;
            }
            try
            {
                using (var conn = new SqlConnection(connectionString))
                using (var cmd = new SqlCommand(
                    "SELECT TOP 1 [Keys] FROM ApplicationConfiguration WHERE ParameterDetails = @ParameterDetails", conn))
                {
                    cmd.Parameters.Add("@ParameterDetails", SqlDbType.NVarChar, 200).Value = EventLogWarningParameter;
                    // Synchronous, unlike the other database methods.
                    conn.Open();
                    object value = cmd.ExecuteScalar();
                    if (value != null && value != DBNull.Value)
                    {
                        // The stored text is trimmed, so " 1 " gives "1". A NULL Keys leaves "0".
                        WarningLogNeeded = value.ToString().Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("LoadWarningConfig failed, collecting errors and critical events only: " + ex.Message);
            }
        }

        private static void Add(SqlCommand cmd, string name, SqlDbType type, object value)
        {
            // A parameter whose Value is null is not sent, and SQL Server reports it as missing.
            // DBNull sends NULL.
            cmd.Parameters.Add(name, type).Value = value ?? DBNull.Value;
        }

        /// <summary>
        /// Runs on the caller's already open connection and leaves it open for the next statement.
        /// </summary>
        private static async Task ExecAsync(SqlConnection conn, string sql, params (string Name, SqlDbType Type, object Value)[] parameters)
        {
            using (var cmd = new SqlCommand(sql, conn))
            {
                foreach (var p in parameters)
                {
                    Add(cmd, p.Name, p.Type, p.Value);
                }
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Like ExecAsync, but returns the first column of the first row, or null when there is
        /// none.
        /// </summary>
        private static async Task<object> ScalarAsync(SqlConnection conn, string sql, params (string Name, SqlDbType Type, object Value)[] parameters)
        {
            using (var cmd = new SqlCommand(sql, conn))
            {
                foreach (var p in parameters)
                {
                    Add(cmd, p.Name, p.Type, p.Value);
                }
                return await cmd.ExecuteScalarAsync();
            }
        }
    }
}
