/*
 * Discovers Windows Server computers through LDAP and domain-controller enumeration, polls them
 * over WinRM with PowerShell scripts, and passes the samples to SqlServerDataAccess for storage.
 * DiscoverServers fills the discoveredServers list, and StartMonitoringCycle reads that list on
 * every cycle. Each cycle pings every server, runs MonitorSingleServerWinRM on the reachable ones
 * at most ten at a time, and writes offline rows for the rest. MonitorSingleServerWinRM opens one
 * runspace per server and calls the Collect methods, some on every cycle and some by cycle count
 * or by per-server elapsed time kept in lock-guarded dictionaries. MonitorEventLogsAsync is a
 * separate entry point that reads System, Application and DNS Server event logs in batches of
 * fifty servers, each from a per-server time window. DiscoverServers should run before
 * StartMonitoringCycle, since the cycle loop only monitors the list discovery leaves behind.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Management;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net.NetworkInformation;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using static DomainServerMonitoringSQLiteWinRM_W.SqlServerDataAccess;

namespace DomainServerMonitoringSQLiteWinRM_W
{
    /// <summary>
    /// Holds the discovered server list, the exclusion set and the per-server last-check times for
    /// the life of the instance, so discovery, cycle and event-log calls share this state only when
    /// they are made on the same object. The per-server dictionaries are written from monitor tasks
    /// that run at the same time, and they are only touched inside lock blocks on the dictionary
    /// itself.
    /// </summary>
    public class ServerMonitoringEngine
    {
        private readonly string domainName;
        private readonly string domainUsername;
        private readonly string domainPassword;
        private readonly SqlServerDataAccess sqlDataAccess;
        /// <summary>
        /// Set only by DiscoverServers: the filtered directory result in auto-discovery mode, or an
        /// empty list otherwise. It stays null until DiscoverServers runs, and StartMonitoringCycle
        /// and MonitorEventLogsAsync both check for that.
        /// </summary>
        private List<ServerInfo> discoveredServers;
        /// <summary>
        /// StartMonitoringCycle increments this once per cycle, and every concurrent
        /// MonitorSingleServerWinRM call reads it to pick the modulo-scheduled blocks. It is never
        /// reset, so the schedule carries on across later StartMonitoringCycle calls on the same
        /// instance.
        /// </summary>
        private int monitoringIterationCount = 0;
        private DateTime lastDiskSpaceCheck = DateTime.MinValue;
        private DateTime lastProcessCheck = DateTime.MinValue;
        /// <summary>
        /// Maps a server key (ServerGuid, else DNSHostName) to the time its disk space was last
        /// collected. A missing key is seeded with DateTime.MinValue, so the first check for a
        /// server is always due.
        /// </summary>
        private Dictionary<string, DateTime> lastDiskSpaceCheckPerServer = new Dictionary<string, DateTime>();
        /// <summary>
        /// Same scheme as the disk-space map, used for the Windows service listing with its
        /// 30-second spacing.
        /// </summary>
        private Dictionary<string, DateTime> lastServiceCheckPerServer = new Dictionary<string, DateTime>();
        /// <summary>
        /// Caps how many MonitorSingleServerWinRM calls run at once within one cycle. The
        /// connectivity checks that come before it run with no cap.
        /// </summary>
        private readonly int MONITORING_CONCURRENCY = 10;
        /// <summary>
        /// Case-insensitive, so a DNS name stored in the exclusion table in any letter case still
        /// matches. It is compared against DNSHostName only.
        /// </summary>
        private HashSet<string> excludedServers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, DateTime> lastEventLogCheckPerServer = new Dictionary<string, DateTime>(); // Track last event log check per server
        private const int EVENT_LOG_BATCH_SIZE = 50; // Process 50 servers per batch
        private const int EVENT_LOG_CHECK_INTERVAL_SECONDS = 300; // Check event logs every 5 minutes
        private const int EVENT_LOG_QUERY_TIMEOUT_MS = 30000; // 30 second timeout per server query


        /// <summary>
        /// Keeps the credentials as given; the password string becomes a SecureString each time
        /// WinRM connections are prepared. With a null sqlDataAccess, discovery skips saving and no
        /// exclusions are loaded.
        /// </summary>
        public ServerMonitoringEngine(string domainName, string username, string password, SqlServerDataAccess sqlDataAccess)
        {
            this.domainName = domainName;
            domainUsername = username;
            domainPassword = password;
            this.sqlDataAccess = sqlDataAccess;
            excludedServers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        // ✅ Helper: Check if server is excluded
        private bool IsServerExcluded(ServerInfo server)
        {
            if (server == null) return false;
            if (excludedServers == null || excludedServers.Count == 0) return false;

            // Only the DNS host name is tested. An entry 'SRV01.corp.local' excludes a server
            // whose DNSHostName is 'srv01.corp.local', a bare 'SRV01' matches no server, and a
            // server without a DNSHostName is never excluded.
            if (!string.IsNullOrWhiteSpace(server.DNSHostName) &&
                excludedServers.Contains(server.DNSHostName))
            {
                Logger.LogInfo($"[EXCLUSION] '{server.DNSHostName}' excluded");
                return true;
            }

            return false;
        }

        // ✅ Helper: Load excluded servers from database
        private async Task LoadExcludedServersAsync()
        {
            // Replaces the exclusion set with the database list on every discovery. A database
            // exception leaves the previous set unchanged, because the catch only logs.
            try
            {
                if (sqlDataAccess == null)
                {
                    Logger.LogWarning("SqlDataAccess is null");
                    return;
                }

                var excluded = await sqlDataAccess.GetExcludedServersAsync();

                // A null or empty list from the database clears the set, so removing every
                // exclusion from the table takes effect at the next discovery.
                if (excluded != null && excluded.Count > 0)
                {
                    excludedServers.Clear();
                    foreach (var server in excluded)
                    {
                        if (!string.IsNullOrWhiteSpace(server))
                        {
                            // Entries are trimmed so padding from the table does not prevent a
                            // match. Blank entries are dropped, and entries that differ only by
                            // case collapse into one under the set's comparer.
                            excludedServers.Add(server.Trim());
                        }
                    }

                    Logger.LogInfo($"[EXCLUSION] Loaded {excludedServers.Count} excluded servers");
                    Console.WriteLine($"[EXCLUSION] Excluded: {string.Join(", ", excludedServers)}");
                }
                else
                {
                    Logger.LogInfo("[EXCLUSION] No excluded servers");
                    excludedServers.Clear();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"[EXCLUSION] Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Loads exclusions first so the filter uses current data. In auto-discovery mode it then
        /// queries the directory, drops excluded hosts, assigns missing GUIDs, saves the list and
        /// starts hardware collection without awaiting it. Any exception on this path is logged and
        /// rethrown; the background hardware task is not part of that path.
        /// </summary>
        public async Task<List<ServerInfo>> DiscoverServers(bool autoDiscover = true)
        {
            try
            {
                Logger.LogInfo("Starting server discovery...");

                // ✅ Load excluded servers first
                await LoadExcludedServersAsync();

                if (autoDiscover)
                {
                    // AUTO-DISCOVERY MODE 
                    discoveredServers = await DiscoverDomainServers_Fast(domainName, domainUsername, domainPassword);

                    Logger.LogInfo($"✓ Discovered {discoveredServers.Count} servers from Active Directory");

                    // ✅ Filter out excluded servers
                    int beforeCount = discoveredServers.Count;
                    // Example: 40 servers found, two of which are in the exclusion set by DNS
                    // name, leaves 38, and the log line below reports 2 filtered.
                    discoveredServers = discoveredServers.Where(s => !IsServerExcluded(s)).ToList();
                    int afterCount = discoveredServers.Count;

                    if (beforeCount - afterCount > 0)
                    {
                        Logger.LogInfo($"[EXCLUSION] Filtered {beforeCount - afterCount} servers. {afterCount} to monitor.");
                    }

                    // Save to database 
                    if (sqlDataAccess != null && discoveredServers.Count > 0)
                    {
                        foreach (var server in discoveredServers)
                        {
                            if (string.IsNullOrEmpty(server.ServerGuid))
                            {
                                // A GUID derived from the host name is the same every run, so
                                // database rows keep matching across restarts. The name is used
                                // when the DNS host name is null.
                                server.ServerGuid = GenerateDeterministicGuid(server.DNSHostName ?? server.Name);
                            }
                        }
                        // GUIDs are filled in before this call, so every saved row carries one,
                        // and the monitoring result rows later reuse the same ServerGuid values.
                        await sqlDataAccess.BulkInsertServersAsync(discoveredServers);
                        Logger.LogInfo($"✓ Saved {discoveredServers.Count} servers to database");
                    }

                    // Background hardware collection 
                    _ = Task.Run(async () =>
                    {
                        // Runs on the thread pool while DiscoverServers returns. The task is
                        // discarded, so its progress and outcome show up only in the log.
                        await CollectHardwareInBackground(discoveredServers, domainUsername, domainPassword);
                    });
                }
                else
                {
                    // USE DATABASE SERVERS DIRECTLY
                    Logger.LogInfo("Auto-discovery disabled - will use servers from database");
                    // With auto-discovery off the engine's own list is empty. StartMonitoringCycle
                    // then reports that no servers were discovered, and MonitorEventLogsAsync
                    // depends on the filtered list its caller passes in.
                    discoveredServers = new List<ServerInfo>();
                }

                return discoveredServers;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error discovering servers: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Resolves the host name and pings its first address, with each step limited to two
        /// seconds. Returns false on timeout, on empty resolution, on ping failure or on any
        /// exception, so the worst case per server is about four seconds.
        /// </summary>
        private async Task<bool> IsServerReachableAsync(ServerInfo server)
        {
            try
            {
                // Uses the DNS host name if there is one and falls back to the short directory
                // name. With neither, there is nothing to resolve and the server counts as down.
                string targetHost = server.DNSHostName ?? server.Name;
                if (string.IsNullOrEmpty(targetHost)) return false;

                var hostEntryTask = System.Net.Dns.GetHostEntryAsync(targetHost);

                var timeoutTask = Task.Delay(2000); // 2 seconds timeout

                // The lookup is raced against a two-second delay, not cancelled. On timeout the
                // lookup task keeps running and its result is ignored.
                var completedTask = await Task.WhenAny(hostEntryTask, timeoutTask);
                if (completedTask == timeoutTask)
                {
                    Logger.LogInfo($"[CONNECTIVITY] DNS timeout for {server.Name}");
                    return false;
                }

                var hostEntry = await hostEntryTask;
                if (hostEntry.AddressList.Length == 0)
                {
                    Logger.LogInfo($"[CONNECTIVITY] No IP addresses for {server.Name}");
                    return false;
                }

                // Only the first resolved address is pinged, and it may be IPv6 if the resolver
                // lists that first. A host that would answer on a different address still counts
                // as down here.
                var ipAddress = hostEntry.AddressList[0];

                // Ping with timeout
                var pingSender = new Ping();
                // Ping.SendPingAsync takes the timeout in milliseconds. Any status other than
                // Success, such as TimedOut, counts as unreachable.
                var pingReply = await pingSender.SendPingAsync(ipAddress, 2000); // 2 seconds timeout

                bool isUp = pingReply.Status == IPStatus.Success;
                if (!isUp)
                {
                    Logger.LogInfo($"[CONNECTIVITY] Ping failed for {server.Name} ({ipAddress})");
                }

                return isUp;
            }
            catch (Exception ex)
            {
                Logger.LogInfo($"[CONNECTIVITY] Check failed for {server.Name}: {ex.Message}");
                return false; // Assume down if we can't check
            }
        }

        /// <summary>
        /// Runs cycles until durationMinutes have passed. Each cycle splits the discovered servers
        /// into reachable and unreachable, monitors the reachable ones through WinRM, stores rows
        /// for both groups, and sleeps for what is left of intervalSeconds. Errors inside a cycle
        /// are logged and the loop goes on. Errors outside it are logged and rethrown, including
        /// the one a zero intervalSeconds raises at the cycle-count division.
        /// </summary>
        public async Task StartMonitoringCycle(int durationMinutes, int intervalSeconds)
        {
            try
            {
                DateTime startTime = DateTime.UtcNow;
                DateTime endTime = startTime.AddMinutes(durationMinutes);
                int cycleNumber = 0;
                // Only used for the progress label. Example: 60 minutes at 30-second intervals
                // gives 3600/30 = 120. Integer division drops any remainder, so 10 minutes at 45
                // seconds shows 13, even though a 14th cycle can start at about 585 seconds.
                int totalCycles = (durationMinutes * 60) / intervalSeconds;
                Logger.LogInfo($"Starting monitoring cycle: {durationMinutes} minutes, {intervalSeconds} second intervals");
                Logger.LogInfo($"Start: {startTime:yyyy-MM-dd HH:mm:ss}, End: {endTime:yyyy-MM-dd HH:mm:ss}");

                // The times are UTC, so the end check is not moved by local clock shifts such as
                // daylight saving changes.
                while (DateTime.UtcNow < endTime)
                {
                    cycleNumber++;
                    // cycleNumber restarts with each call, while monitoringIterationCount keeps
                    // counting. Only the latter decides which optional blocks run in
                    // MonitorSingleServerWinRM.
                    monitoringIterationCount++;
                    DateTime cycleStart = DateTime.UtcNow;

                    Console.WriteLine($"[Cycle {cycleNumber}/{totalCycles}] {cycleStart:HH:mm:ss} - Monitoring servers...");

                    try
                    {
                        if (discoveredServers != null && discoveredServers.Count > 0)
                        {
                            // PHASE 1: Check Connectivity
                            Console.WriteLine($" ↳ Checking connectivity for {discoveredServers.Count} servers...");
                            // Starts a reachability check for every server at once. ToList starts
                            // all the tasks before WhenAll awaits them, so this phase lasts about
                            // as long as the slowest check.
                            var connectivityChecks = discoveredServers.Select(async s => new
                            {
                                Server = s,
                                Reachable = await IsServerReachableAsync(s)
                            }).ToList();

                            var connectivityResults = await Task.WhenAll(connectivityChecks);
                            var reachableServers = connectivityResults.Where(r => r.Reachable).Select(r => r.Server).ToList();
                            int skippedCount = discoveredServers.Count - reachableServers.Count;

                            if (skippedCount > 0)
                            {
                                Logger.LogInfo($"⚠ Skipping {skippedCount} unreachable servers, but will be monitored after this block");
                            }
                            // Capture unreachable servers

                            var offlineServers = connectivityResults.Where(r => !r.Reachable).Select(r => r.Server).ToList();


                            if (reachableServers.Count > 0)
                            {
                                // PHASE 2: Monitor Only Reachable Servers (with concurrency limit)
                                System.Threading.SemaphoreSlim semaphore = new System.Threading.SemaphoreSlim(MONITORING_CONCURRENCY);

                                // A new semaphore is created each cycle; it lets ten monitor calls
                                // run while the rest wait. The finally releases the slot even when
                                // a monitor call throws.
                                var results = await Task.WhenAll(reachableServers.Select(async server =>
                                {
                                    await semaphore.WaitAsync();
                                    try
                                    {
                                        var result = await MonitorSingleServerWinRM(server);
                                        return result;
                                    }
                                    finally
                                    {
                                        semaphore.Release();
                                    }
                                }));

                                // ✅ ONLY ONLINE SERVERS WITH VALID DATA

                                var validResults = results.Where(r => r != null && r.IsOnline).ToList();


                                // ✅ ONLY INSERT ONLINE SERVERS TO DATABASE
                                if (sqlDataAccess != null && validResults.Count > 0)
                                {
                                    // Only results with IsOnline set are stored here. A server
                                    // that answered ping but failed WinRM with every mechanism
                                    // comes back with IsOnline false and is left out of this
                                    // insert. It is also not in the offline group, which holds
                                    // ping failures only.
                                    await sqlDataAccess.BulkInsertMonitoringResultsAsync(validResults);
                                }


                                TimeSpan cycleDuration = DateTime.UtcNow - cycleStart;

                                // Count successful scans
                                int successCount = validResults.Count;

                                Console.WriteLine($" ✓ Monitored {successCount}/{reachableServers.Count} servers - Data saved to database");
                                Console.WriteLine($" ⏱ Cycle completed in {cycleDuration.TotalSeconds:F1} seconds");
                                Logger.LogInfo($"Cycle {cycleNumber}: Monitored {successCount} servers in {cycleDuration.TotalSeconds:F1}s");


                            }
                            // INSERT OFFLINE SERVERS INTO DATABASE
                            if (offlineServers.Count > 0)
                            {
                                // Each unreachable server gets a minimal row with IsOnline false,
                                // the fixed error text and no metrics, so the stored history still
                                // has a sample for it in this cycle.
                                var offlineResults = offlineServers.Select(s => new ServerMonitoringResult
                                {
                                    ServerGuid = s.ServerGuid,
                                    ServerName = s.Name,
                                    DNSHostName = s.DNSHostName,
                                    IsOnline = false,
                                    Error = "Server is offline - Ping failed,timeout, Network unreachable.",
                                    Timestamp = DateTime.UtcNow
                                }).ToList();


                                // Runs whether or not any server was reachable, because this block
                                // sits outside the reachableServers check.
                                await sqlDataAccess.BulkInsertMonitoringResultsAsync(offlineResults);
                                Console.WriteLine(" un-reachable servers also monitored");
                            }
                        }
                        else
                        {
                            Console.WriteLine(" ⚠ No servers discovered");
                        }
                    }

                    catch (Exception ex)
                    {
                        Logger.LogError($"Error in monitoring cycle {cycleNumber}: {ex.Message}");
                        Console.WriteLine($" ✗ Error: {ex.Message}");
                    }

                    // Calculate wait time
                    TimeSpan processingTime = DateTime.UtcNow - cycleStart;
                    // Example: with a 30-second interval and a cycle that took 12.4 s, the wait is
                    // 30000 - 12400 = 17600 ms. A cycle longer than the interval gives zero or
                    // less, and the next cycle starts at once.
                    int waitTimeMs = (intervalSeconds * 1000) - (int)processingTime.TotalMilliseconds;

                    if (waitTimeMs > 0)
                    {
                        // Only wait if we won't go past the end time
                        if (DateTime.UtcNow.AddMilliseconds(waitTimeMs) < endTime)
                        {
                            Console.WriteLine($" ⏳ Waiting {waitTimeMs / 1000} seconds until next cycle...");
                            Console.WriteLine();
                            await Task.Delay(waitTimeMs);
                        }
                        else
                            break; // the next cycle would start after the end time (without this the last interval spins, writing a sample per spin)
                    }
                    if (DateTime.UtcNow >= endTime)
                        break;
                }
                Logger.LogInfo($"Monitoring cycle completed: {cycleNumber} cycles executed");
                Console.WriteLine($"✓ Monitoring completed: {cycleNumber} cycles executed");
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error in StartMonitoringCycle: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Searches the directory with the given credentials for Windows Server computer objects
        /// and builds one ServerInfo per hit in parallel, each with a time-limited IP lookup. It
        /// then adds any domain controllers of the current domain that the search missed and
        /// returns the list sorted by Name. Any failure outside the domain-controller step is
        /// rethrown as a plain Exception that carries only the message.
        /// </summary>
        private async Task<List<ServerInfo>> DiscoverDomainServers_Fast(string domainName, string username, string password)
        {
            var servers = new List<ServerInfo>();

            try
            {
                // Use RootDSE for better LDAP performance - don't guess domain names
                string ldapPath = string.IsNullOrEmpty(domainName) ?
                    "LDAP://" + GetDefaultNamingContext(username, password) :
                    $"LDAP://{domainName}";

                // DirectoryEntry binds lazily, so a bad path or bad credentials only surface at
                // FindAll and end up in the outer catch.
                using (var entry = new DirectoryEntry(ldapPath, username, password, AuthenticationTypes.Secure))
                {
                    using (var searcher = new DirectorySearcher(entry))
                    {
                        // Matches computer objects whose operatingSystem attribute starts with
                        // 'Windows Server'. Client operating systems and objects without that
                        // attribute are not returned.
                        searcher.Filter = "(&(objectClass=computer)(operatingSystem=Windows Server*))";
                        searcher.PropertiesToLoad.AddRange(new[] {
                    "name", "dNSHostName", "operatingSystem",
                    "operatingSystemVersion", "description"
                });
                        // A nonzero PageSize makes the search paged, so a domain with more
                        // computer objects than the server's per-query limit is still returned in
                        // full.
                        searcher.PageSize = 1000;
                        // Zero means no client-side cap on the number of results.
                        searcher.SizeLimit = 0;

                        var results = searcher.FindAll();

                        // Process ALL servers in parallel
                        var serverTasks = new List<Task<ServerInfo>>();

                        foreach (SearchResult result in results)
                        {
                            // Each result gets its own thread-pool task because ResolveIP_Fast
                            // blocks for up to two seconds. The lambda captures the foreach
                            // variable, which in C# is a fresh variable for each iteration.
                            var task = Task.Run(() =>
                            {
                                var dnsHostname = GetProperty(result, "dNSHostName");

                                // Create server info with a time-limited IP resolution
                                var serverInfo = new ServerInfo
                                {
                                    Name = GetProperty(result, "name"),
                                    DNSHostName = dnsHostname,
                                    IPAddress = ResolveIP_Fast(dnsHostname), // IP resolution with timeout
                                    OperatingSystem = GetProperty(result, "operatingSystem"),
                                    OperatingSystemVersion = GetProperty(result, "operatingSystemVersion"),
                                    Description = GetProperty(result, "description"),
                                    DiscoveryMethod = "LDAP Search"
                                };

                                return serverInfo;
                            });

                            serverTasks.Add(task);
                        }

                        // Wait for all server tasks to complete
                        var completedServers = await Task.WhenAll(serverTasks);
                        // Entries without a name are dropped. A computer object without
                        // dNSHostName is kept, with DNSHostName and IPAddress left null.
                        servers = completedServers.Where(s => s != null && !string.IsNullOrEmpty(s.Name)).ToList();
                    }
                }

                // Add domain controllers efficiently
                try
                {
                    // Domain.GetCurrentDomain uses the process's own security context, not the
                    // credentials passed in, so the domain controllers come from the domain the
                    // process runs under.
                    foreach (System.DirectoryServices.ActiveDirectory.DomainController dc in
                        System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain().DomainControllers)
                    {
                        // A domain controller already returned by the search is recognised by a
                        // case-insensitive match on its DNS name and is not added a second time.
                        if (!servers.Any(s => s.DNSHostName?.Equals(dc.Name, StringComparison.OrdinalIgnoreCase) == true))
                        {
                            // Name takes the first label of the DNS name, so 'dc01.corp.local'
                            // becomes 'dc01'.
                            servers.Add(new ServerInfo
                            {
                                Name = dc.Name.Split('.')[0],
                                DNSHostName = dc.Name,
                                IPAddress = dc.IPAddress,
                                OperatingSystem = "Windows Server (DC) - " + dc.OSVersion,
                                SiteName = dc.SiteName,
                                DiscoveryMethod = "Domain Controller Enumeration"
                            });
                        }
                    }
                }
                catch { } // Continue if DC enumeration fails

                // Sorting by Name gives a stable order. DiscoverServers keeps this order, and
                // event-log batching follows the order of whatever list it is given.
                return servers.OrderBy(s => s.Name).ToList();
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to discover domain servers: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the first IPv4 address of the host, else its first address of any kind, else
        /// null. A lookup that takes more than two seconds or throws also yields null. For a host
        /// that lists an IPv6 address before an IPv4 one, the IPv4 one is returned.
        /// </summary>
        private string ResolveIP_Fast(string hostname)
        {
            try
            {
                if (string.IsNullOrEmpty(hostname)) return null;

                var task = Task.Run(() =>
                {
                    var addresses = System.Net.Dns.GetHostEntry(hostname).AddressList;
                    if (addresses.Length > 0)
                    {
                        // Prefer IPv4 over IPv6 for better performance
                        var ipv4 = addresses.FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                        return ipv4?.ToString() ?? addresses[0].ToString();
                    }
                    return null;
                });

                // Don't wait too long for IP resolution
                if (task.Wait(2000)) // 2 second timeout max
                {
                    // Wait blocks the calling thread, which is why discovery calls this inside
                    // Task.Run.
                    return task.Result;
                }
                // On timeout, null is returned while the lookup keeps running in the background,
                // and its later result is dropped.
                return null;
            }
            catch
            {
                // An exception from the lookup arrives here wrapped by Wait and is reported as
                // null, the same as a timeout.
                return null;
            }
        }

        /// <summary>
        /// Calls FetchServerHardwareInfo for each server with at most twenty in flight and logs
        /// each success or failure, so an error on one server does not stop the others.
        /// </summary>
        private async Task CollectHardwareInBackground(List<ServerInfo> servers, string username, string password)
        {
            Logger.LogInfo($"Starting background hardware collection for {servers.Count} servers");

            // Twenty slots, so discovering 100 servers leaves 80 waiting for a slot while the
            // first 20 run.
            var semaphore = new System.Threading.SemaphoreSlim(20); // Increased concurrency
            var tasks = new List<Task>();

            foreach (var server in servers)
            {
                // The slot is taken before Task.Run, so the loop itself pauses once twenty tasks
                // are running instead of queuing a task for every server up front.
                await semaphore.WaitAsync();

                var task = Task.Run(async () =>
                {
                    try
                    {
                        await FetchServerHardwareInfo(server, username, password);
                        Logger.LogInfo($"Hardware collected for {server.Name}");
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError($"Failed to collect hardware for {server.Name}: {ex.Message}");
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                });

                tasks.Add(task);
            }

            // Finishes only after every per-server task has released its slot.
            await Task.WhenAll(tasks);
            Logger.LogInfo("Background hardware collection completed");
        }

        private async Task FetchServerHardwareInfo(ServerInfo server, string username, string password)
        {
        }


        // USING POWERSHELL 
        private async Task<ServerMonitoringResult> MonitorSingleServerWinRM(ServerInfo server)
        {
            // Builds one result for the server, opens a single WinRM runspace and fills the result
            // through the collectors. Kerberos, Negotiate, Basic and Default are tried in that
            // order until one full pass succeeds. A connection failure is recorded in Error with
            // IsOnline false instead of being thrown.
            var result = new ServerMonitoringResult
            {
                ServerGuid = server.ServerGuid,
                ServerName = server.Name,
                DNSHostName = server.DNSHostName,
                Timestamp = DateTime.Now
            };

            // Ensure GUID is never NULL
            if (string.IsNullOrEmpty(result.ServerGuid))
            {
                // The replacement GUID is random and differs on every call, so rows stored under
                // it do not match this server's rows from other cycles. The timing maps below
                // still key on server.ServerGuid, falling back to DNSHostName, not on this value.
                Logger.LogError($"CRITICAL: ServerGuid is NULL for {server.Name}!");
                result.ServerGuid = Guid.NewGuid().ToString(); // Generate temporary GUID
                Logger.LogWarning($"Generated temporary GUID: {result.ServerGuid}");
            }


            try
            {
                // 1. Prepare Credentials Once
                var securePassword = new SecureString();
                // Rebuilt from the stored password for each server call and shared by the
                // credential built for every mechanism below. A null domainPassword throws here
                // and lands in the outer catch.
                foreach (char c in domainPassword) securePassword.AppendChar(c);
                securePassword.MakeReadOnly();

                var authMethods = new[] {
            AuthenticationMechanism.Kerberos,
            AuthenticationMechanism.Negotiate,
            AuthenticationMechanism.Basic,
            AuthenticationMechanism.Default
        };

                Exception lastException = null;
                bool connected = false;

                // An exception anywhere in the try below moves on to the next mechanism, whether
                // it comes from opening the runspace or from a collector after the session opened.
                // The break at the end of a full pass ends the loop.
                foreach (var authMethod in authMethods)
                {
                    try
                    {
                        PSCredential credential;
                        if (authMethod == AuthenticationMechanism.Kerberos)
                        {
                            credential = new PSCredential(domainName + "\\" + domainUsername, securePassword);
                        }
                        else
                        {
                            string[] parts = server.Name?.Split('.');
                            credential = new PSCredential(
                                $"{parts?[0]}\\{domainUsername}",
                                securePassword);
                        }

                        // WinRM URI 
                        string targetHost = server.DNSHostName ?? server.Name;
                        // Basic goes to the HTTPS listener and every other mechanism to HTTP, as
                        // BuildWinRMUri decides.
                        var targetUri = BuildWinRMUri(targetHost, authMethod);

                        // Both timeouts are in milliseconds: three seconds to open the session and
                        // four seconds per WS-Management operation.
                        var connectionInfo = new WSManConnectionInfo(targetUri)
                        {
                            Credential = credential,
                            AuthenticationMechanism = authMethod,
                            OperationTimeout = 4000,
                            OpenTimeout = 3000
                        };

                        // 2. OPEN ONE SESSION FOR ALL BLOCKS
                        using (var runspace = RunspaceFactory.CreateRunspace(connectionInfo))
                        {
                            runspace.Open();
                            // IsOnline and connected are set as soon as the session opens, before
                            // any metric is read, so the result counts as online even if later
                            // collectors bring back no data.
                            result.IsOnline = true;
                            connected = true;

                            // --- BLOCK 1: CPU & Memory (EVERY TIME) ---
                            await CollectCPUMemory(runspace, result);

                            // --- BLOCK 2a: Network/Disk IO (EVERY 2ND CYCLE) ---
                            if (monitoringIterationCount % 2 == 0)
                            {
                                // Runs when the shared cycle count is even. Cycles 2, 4 and 6
                                // collect IO and cycle 1 does not; cycle 6 also meets the process
                                // rule below.
                                await CollectNetworkDiskIO(runspace, result, server);
                            }

                            // --- BLOCK 2b: Top Processes (EVERY 3RD CYCLE) ---
                            if (monitoringIterationCount % 3 == 0)
                            {
                                // Runs when the cycle count is a multiple of three, so with a
                                // 30-second interval, process data arrives about every 90 seconds.
                                await CollectTopProcesses(runspace, result, server);
                            }

                            // --- BLOCK 3: Disk Space (EVERY 40s PER SERVER) ---
                            string serverKey = server.ServerGuid ?? server.DNSHostName;
                            // The due flag is computed and the map is seeded inside the lock, but
                            // the collection runs outside it, so a slow remote call does not hold
                            // up other servers' tasks.
                            bool diskSpaceDue;
                            lock (lastDiskSpaceCheckPerServer)
                            {
                                if (!lastDiskSpaceCheckPerServer.ContainsKey(serverKey))
                                {
                                    lastDiskSpaceCheckPerServer[serverKey] = DateTime.MinValue;
                                }
                                // Example with a 30-second cycle: disk space is collected at t=0,
                                // skipped at t=30 because only 30 s have passed, and due again at
                                // t=60, so it lands on every other cycle.
                                diskSpaceDue = (DateTime.Now - lastDiskSpaceCheckPerServer[serverKey]).TotalSeconds >= 40;
                            }

                            if (diskSpaceDue)
                            {
                                Logger.LogInfo($"Collecting disk space for {server.Name}");
                                await CollectDiskSpace(runspace, result, server);
                                lock (lastDiskSpaceCheckPerServer)
                                {
                                    // The stamp is taken after the collector returns, so the 40
                                    // seconds count from the end of the last collection. If the
                                    // collector throws, this line is skipped and the check stays
                                    // due for the next cycle.
                                    lastDiskSpaceCheckPerServer[serverKey] = DateTime.Now;
                                }
                            }

                            // --- BLOCK 4: Windows Services (EVERY 30s PER SERVER) ---
                            bool servicesDue;
                            lock (lastServiceCheckPerServer)
                            {
                                if (!lastServiceCheckPerServer.ContainsKey(serverKey))
                                {
                                    lastServiceCheckPerServer[serverKey] = DateTime.MinValue;
                                }
                                // With a 30-second interval, the time between two cycles' checks
                                // is close to 30 s, so whether a given cycle collects services
                                // depends on small timing differences.
                                servicesDue = (DateTime.Now - lastServiceCheckPerServer[serverKey]).TotalSeconds >= 30;
                            }

                            if (servicesDue)
                            {
                                await CollectWindowsServices(runspace, result, server);

                                lock (lastServiceCheckPerServer)
                                {
                                    lastServiceCheckPerServer[serverKey] = DateTime.Now;
                                }
                            }

                            // --- BLOCK 5: IIS Monitoring (Only when data available from IIS) ---
                            await MonitorIISInstancesWinRM(server, result, connectionInfo, credential, authMethod);


                            // The break leaves the mechanism loop. Leaving the using block
                            // disposes the runspace and closes the remote session.
                            break; // Success! Exit auth loop and close runspace
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only the most recent exception is kept, so when all four mechanisms
                        // fail, Error describes the Default attempt.
                        lastException = ex;
                    }
                }

                if (!connected)
                {
                    result.IsOnline = false;
                    result.Error = "Connection failed: " + lastException?.Message;
                }
            }
            catch (Exception ex)
            {
                // Reached when preparing the credentials fails, such as when domainPassword is
                // null and the character loop throws.
                result.IsOnline = false;
                result.Error = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Runs two scripts on the shared runspace, a CPU counter sample and a CIM memory query,
        /// each in its own PowerShell instance. A failed or unparsable CPU reading only logs a
        /// warning and leaves CPUUsage at its default. The memory part writes nothing when its
        /// script reports an error.
        /// </summary>
        private async Task CollectCPUMemory(Runspace runspace, ServerMonitoringResult result)
        {
            using (var ps = PowerShell.Create())
            {
                ps.Runspace = runspace;
                // Reads a single sample of the cooked value of the total-processor counter, which
                // is already a percentage.
                ps.AddScript("(Get-Counter '\\Processor(_Total)\\% Processor Time').CounterSamples[0].CookedValue");

                var response = await Task.Run(() => ps.Invoke());
                // Any entry in the error stream counts as failure even if a value came back. The
                // value is rounded to two decimals, so 37.4567 becomes 37.46.
                if (ps.Streams.Error.Count == 0 && response.Count > 0 &&
                    double.TryParse(response[0].ToString(), out double cpuResult))
                {
                    result.CPUUsage = Math.Round(cpuResult, 2);
                    Logger.LogInfo($"CPU Usage collected: {result.CPUUsage}%");
                }
                else
                {
                    Logger.LogWarning($"Failed to parse CPU usage");
                }
                ps.Commands.Clear(); // Clear SAME INSTANCE
            }

            using (var ps = PowerShell.Create())
            {
                ps.Runspace = runspace;
                // TotalVisibleMemorySize and FreePhysicalMemory are in kilobytes, so dividing by
                // 1024 here gives MB. Example: 16777216 KB total and 4194304 KB free give 16384 MB
                // and 4096 MB, so 12288 MB are used, which is 75 percent.
                ps.AddScript(@"
                    $os = Get-CimInstance Win32_OperatingSystem
                    $totalMB = [math]::Round($os.TotalVisibleMemorySize / 1024, 2)
                    $freeMB = [math]::Round($os.FreePhysicalMemory / 1024, 2)
                    $usedMB = [math]::Round($totalMB - $freeMB, 2)
                    $percent = [math]::Round(($usedMB / $totalMB) * 100, 2)
                    [pscustomobject]@{
                        TotalMB = $totalMB
                        FreeMB = $freeMB
                        UsedMB = $usedMB
                        Percent = $percent
                        DateTime = (Get-Date).ToString(""yyyy-MM-dd HH:mm:ss"")
                    }
                ");

                var response = await Task.Run(() => ps.Invoke());
                if (ps.Streams.Error.Count == 0 && response.Count > 0)
                {
                    var memo = response[0];
                    string memDateTime = memo.Properties["DateTime"]?.Value?.ToString();
                    // A property missing from the returned object throws here. Nothing in this
                    // method catches it, so it reaches MonitorSingleServerWinRM's try, which moves
                    // on to the next mechanism.
                    double memTotalMB = Convert.ToDouble(memo.Properties["TotalMB"].Value);
                    double memFreeMB = Convert.ToDouble(memo.Properties["FreeMB"].Value);
                    double memUsedMB = Convert.ToDouble(memo.Properties["UsedMB"].Value);
                    double memUsedPercent = Convert.ToDouble(memo.Properties["Percent"].Value);

                    // The second step of the MB-to-GB conversion, rounded to two decimals: 16384
                    // MB becomes 16 GB and 12288 MB becomes 12 GB.
                    result.TotalMemoryGB = Math.Round(memTotalMB / 1024, 2);
                    result.FreeMemoryGB = Math.Round(memFreeMB / 1024, 2);
                    result.UsedMemoryGB = Math.Round(memUsedMB / 1024, 2);
                    result.MemoryUsagePercent = memUsedPercent;
                    // Replaces the result's timestamp with the server's own local time from the
                    // script, or with this machine's UTC time if that text cannot be parsed. The
                    // DateTime.Now set in MonitorSingleServerWinRM survives only when this block
                    // is skipped.
                    result.Timestamp = DateTime.TryParse(memDateTime, out DateTime dt) ? dt : DateTime.UtcNow;
                    Logger.LogInfo($"Memory: {result.MemoryUsagePercent}% used");
                }
                ps.Commands.Clear(); // Clear SAME INSTANCE
            }


        }

        /// <summary>
        /// Lists local fixed disks and adds one DiskSpaceUsage per drive to the result, plus a
        /// one-line summary in DiskUsageInfo. Nothing is recorded when the script writes any error.
        /// </summary>
        private async Task CollectDiskSpace(Runspace runspace, ServerMonitoringResult result, ServerInfo server)
        {
            using (var ps = PowerShell.Create())
            {
                ps.Runspace = runspace;
                // DriveType=3 limits the query to local fixed disks, and byte sizes are divided by
                // 1GB. Example: 500 GB with 125 GB free gives 375 GB used and 75 percent. A zero
                // Size gives 0 percent instead of dividing by zero.
                ps.AddScript(@"
                    Get-CimInstance Win32_LogicalDisk -Filter 'DriveType=3' |
                    ForEach-Object {
                        $sizeGB = [math]::Round($_.Size / 1GB, 2)
                        $freeGB = [math]::Round($_.FreeSpace / 1GB, 2)
                        $usedGB = [math]::Round(($_.Size - $_.FreeSpace) / 1GB, 2)
                        $usedPercent = if ($_.Size -gt 0) { [math]::Round((($_.Size - $_.FreeSpace) / $_.Size) * 100, 2) } else { 0 }
                        [pscustomobject]@{
                            DeviceID = $_.DeviceID
                            FullSizeGB = $sizeGB
                            FreeSpaceGB = $freeGB
                            UsedSpaceGB = $usedGB
                            UsedPercent = $usedPercent
                            DateTime  = (Get-Date).ToString(""yyyy-MM-dd HH:mm:ss"")
                        }
                    }
                ");

                var response = await Task.Run(() => ps.Invoke());

                if (ps.Streams.Error.Count == 0)
                {
                    var diskList = new List<string>();

                    foreach (var disk in response)
                    {
                        string deviceID = disk.Members["DeviceID"].Value.ToString();
                        // An exception while reading one disk is not caught in this method, so it
                        // abandons the remaining disks and ends the whole server block.
                        double usedPercent = Convert.ToDouble(disk.Members["UsedPercent"].Value);
                        diskList.Add($"{deviceID} {usedPercent}% used");
                        string diskDateTime = disk.Members["DateTime"]?.Value?.ToString();

                        result.DiskSpaceMetrics.Add(new DiskSpaceUsage
                        {
                            ServerGuid = server.ServerGuid,
                            DiskDriveName = deviceID,
                            FullSizeGB = Convert.ToDouble(disk.Members["FullSizeGB"].Value),
                            UsedSpaceGB = Convert.ToDouble(disk.Members["UsedSpaceGB"].Value),
                            FreeSpaceGB = Convert.ToDouble(disk.Members["FreeSpaceGB"].Value),
                            UsedPercent = usedPercent,
                            Timestamp = DateTime.TryParse(diskDateTime, out DateTime diskDT) ? diskDT : DateTime.UtcNow
                        });
                    }
                    // Example summary: 'C: 75% used, D: 40% used'. With no fixed disks it is an
                    // empty string.
                    result.DiskUsageInfo = string.Join(", ", diskList);
                }
                ps.Commands.Clear();
            }

        }

        /// <summary>
        /// Collects per-drive read and write rates, then the summed network rate, each from its own
        /// script on the shared runspace. Unlike the other collectors, the disk IO rows are still
        /// read when the error stream has entries, and each bad row is skipped on its own.
        /// </summary>
        private async Task CollectNetworkDiskIO(Runspace runspace, ServerMonitoringResult result, ServerInfo server)
        {
            using (var ps = PowerShell.Create())
            {
                ps.Runspace = runspace;
                // Builds two counter paths per fixed drive, samples them in one Get-Counter call,
                // and folds the samples into one object per drive letter. Rates are bytes per
                // second divided by 1MB, so 5242880 B/s becomes 5 MB/s. A counter failure jumps to
                // the script's catch, which writes to the error stream and emits no objects.
                ps.AddScript(@"
                try {
                    # Method 1: Try using LogicalDisk with drive letters (more readable)
                    $counters = @()
                    $drives = Get-CimInstance Win32_LogicalDisk -Filter 'DriveType=3' | Select-Object -ExpandProperty Name
    
                    foreach ($drive in $drives) {
                        $counters += ""\LogicalDisk($drive)\Disk Read Bytes/sec""
                        $counters += ""\LogicalDisk($drive)\Disk Write Bytes/sec""
                    }
    
                    if ($counters.Count -gt 0) {
                        $samples = Get-Counter $counters -ErrorAction Stop | 
                            Select-Object -ExpandProperty CounterSamples
        
                        $diskIOData = @{}
        
                        foreach ($sample in $samples) {
                            # Extract drive letter: LogicalDisk(C:), LogicalDisk(D:), etc.
                            if ($sample.Path -match 'LogicalDisk\(([A-Z]:)') {
                                $driveLetter = $matches[1]
                
                                if (-not $diskIOData.ContainsKey($driveLetter)) {
                                    $diskIOData[$driveLetter] = @{
                                        DriveLetter = $driveLetter
                                        ReadMBps = 0.0
                                        WriteMBps = 0.0
                                    }
                                }
                
                                if ($sample.Path -like '*Read*') {
                                    $diskIOData[$driveLetter].ReadMBps = [math]::Round($sample.CookedValue / 1MB, 2)
                                }
                                elseif ($sample.Path -like '*Write*') {
                                    $diskIOData[$driveLetter].WriteMBps = [math]::Round($sample.CookedValue / 1MB, 2)
                                }
                            }
                        }
        
                        # Output with drive letters
                        foreach ($driveLetter in $diskIOData.Keys | Sort-Object) {
                            $item = $diskIOData[$driveLetter]
                            [pscustomobject]@{
                                DriveName = $item.DriveLetter
                                ReadMBps = $item.ReadMBps
                                WriteMBps = $item.WriteMBps
                                DateTime = (Get-Date).ToString(""yyyy-MM-dd HH:mm:ss"")
                            }
                        }
                    }
                }
                catch {
                    Write-Error ""Error: $_""
                }
                ");
                var response = await Task.Run(() => ps.Invoke());

                // The errors are only logged; any objects emitted before the failure are still
                // processed below.
                if (ps.Streams.Error.Count > 0)
                {
                    Logger.LogError($"PowerShell errors: {string.Join("; ", ps.Streams.Error)}");
                }

                Logger.LogInfo($"Disk IO Results Count: {response.Count}");

                if (response.Count > 0)
                {
                    foreach (var item in response)
                    {
                        try
                        {
                            // A missing property throws inside the per-item try, so only that
                            // drive is skipped. A drive with an empty name is also skipped below.
                            var driveName = item.Properties["DriveName"].Value?.ToString();
                            double readMBps = Convert.ToDouble(item.Properties["ReadMBps"].Value);
                            double writeMBps = Convert.ToDouble(item.Properties["WriteMBps"].Value);
                            var dateTimeStr = item.Members["DateTime"]?.Value?.ToString();

                            if (!string.IsNullOrEmpty(driveName))
                            {
                                result.DiskIOMetrics.Add(new DiskIOPerformance
                                {
                                    ServerGuid = server.ServerGuid,
                                    DiskDriveName = driveName,
                                    IOReadSpeedMB = readMBps,
                                    IOWriteSpeedMB = writeMBps,
                                    Timestamp = DateTime.TryParse(dateTimeStr, out DateTime dt) ? dt : DateTime.UtcNow
                                });

                                Logger.LogInfo($"✓ {driveName} - Read: {readMBps} MB/s, Write: {writeMBps} MB/s");
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError($"Error processing disk IO: {ex.Message}");
                        }
                    }
                }
                else
                {
                    Logger.LogWarning("No disk IO data returned");
                }
                ps.Commands.Clear();



            }

            using (var ps = PowerShell.Create())
            {
                ps.Runspace = runspace;
                // Step 1: Query the pre-calculated network interface data (instant results)
                // Step 2: Sum the Received and Sent bytes across all interfaces
                ps.AddScript(@"
                    # Querying the pre-calculated network interface data (instant results)
                    $networkStats = Get-CimInstance Win32_PerfFormattedData_Tcpip_NetworkInterface | 
                                    Where-Object { $_.Name -ne '_Total' }
    
                    $totalReceived = ($networkStats | Measure-Object -Property BytesReceivedPerSec -Sum).Sum
                    $totalSent = ($networkStats | Measure-Object -Property BytesSentPerSec -Sum).Sum
    
                    [pscustomobject]@{
                        InputSpeedMB  = [math]::Round($totalReceived / 1MB, 2)
                        OutputSpeedMB = [math]::Round($totalSent / 1MB, 2)
                        TotalSpeedMB  = [math]::Round(($totalReceived + $totalSent) / 1MB, 2)
                        DateTime      = (Get-Date).ToString(""yyyy-MM-dd HH:mm:ss"")
                    }
                ");

                var response = await Task.Run(() => ps.Invoke());
                if (ps.Streams.Error.Count == 0 && response.Count > 0)
                {
                    var net = response[0];
                    string netDateTime = net.Members["DateTime"]?.Value?.ToString();
                    // Example: 1048576 B/s received and 3145728 B/s sent give InputSpeedMB 1,
                    // OutputSpeedMB 3 and TotalSpeedMB 4. The '_Total' instance is excluded in the
                    // script, so its sum is not counted on top of the interfaces.
                    result.NetworkIOMetrics = new NetworkIOPerformance
                    {
                        ServerGuid = server.ServerGuid,
                        InputSpeedMB = Convert.ToDouble(net.Properties["InputSpeedMB"].Value),
                        OutputSpeedMB = Convert.ToDouble(net.Properties["OutputSpeedMB"].Value),
                        TotalSpeedMB = Convert.ToDouble(net.Properties["TotalSpeedMB"].Value),
                        Timestamp = DateTime.TryParse(netDateTime, out DateTime netDT) ? netDT : DateTime.UtcNow
                    };
                }
                ps.Commands.Clear();

            }
        }

        /// <summary>
        /// Returns up to twenty processes by CPU share from the formatted per-process counters and
        /// adds one ProcessPerformance for each to the result. Nothing is added when the script
        /// writes an error.
        /// </summary>
        private async Task CollectTopProcesses(Runspace runspace, ServerMonitoringResult result, ServerInfo server)
        {
            using (var ps = PowerShell.Create())
            {
                ps.Runspace = runspace;
                // Formatted PercentProcessorTime can exceed 100 on multi-core hosts, so it is
                // divided by the logical processor count: 200 on an 8-processor host becomes 25.
                // DiskPercent holds read plus write bytes per second in MB. MemoryPercent is the
                // working set over total visible memory in bytes, so 2 GB of 16 GB gives 12.5.
                ps.AddScript(@"
                    $logicalProcessors = [Environment]::ProcessorCount
    
                    # 1. Take first snapshot of all processes
                    $snap1 = Get-CimInstance Win32_PerfFormattedData_PerfProc_Process | 
                             Where-Object { $_.Name -ne '_Total' -and $_.Name -ne 'Idle' } | 
                             Group-Object Name -AsHashTable

                    # 2. Wait exactly 100 milliseconds to establish a delta
                    Start-Sleep -Milliseconds 100

                    # 3. Take second snapshot
                    $snap2 = Get-CimInstance Win32_PerfFormattedData_PerfProc_Process | 
                             Where-Object { $_.Name -ne '_Total' -and $_.Name -ne 'Idle' }

                    $totalMem = (Get-CimInstance Win32_OperatingSystem).TotalVisibleMemorySize * 1024

                    $snap2 | ForEach-Object {
                        $pName = $_.Name
        
                        # CPU: Normalized by logical processor count
                        $cpuPercent = [math]::Round($_.PercentProcessorTime / $logicalProcessors, 2)

                        # DISK IO: Direct Read + Write bytes
                        $diskBytes = $_.IOReadBytesPerSec + $_.IOWriteBytesPerSec
        
                        # NETWORK IO: In WMI, 'Other' specifically tracks non-file/non-device IO (Network Sockets)
                        # We use a 4-decimal round so small network packets aren't lost to 0.00
                        $netBytes = $_.IOOtherBytesPerSec
                        if ($netBytes -lt 0) { $netBytes = 0 }

                        [pscustomobject]@{
                            ProcessName   = $pName
                            CPUPercent    = $cpuPercent
                            DiskPercent   = [math]::Round($diskBytes / 1MB, 2)
                            MemoryPercent = [math]::Round(($_.WorkingSet / $totalMem) * 100, 2)
                            NetworkMB     = [math]::Round($netBytes / 1MB, 4) 
                            DateTime      = (Get-Date).ToString(""yyyy-MM-dd HH:mm:ss"")
                        }
                    } | Sort-Object CPUPercent -Descending | Select-Object -First 20
                ");

                var response = await Task.Run(() => ps.Invoke());
                // Any error-stream entry drops the whole list for this cycle. An exception while
                // reading one item is not caught here and ends the server block.
                if (ps.Streams.Error.Count == 0)
                {
                    foreach (var item in response)
                    {
                        string processDateTime = item.Members["DateTime"]?.Value?.ToString();
                        // The script's DiskPercent and NetworkMB values go into Disk_UsagePercent
                        // and NetworkUsageMB unchanged, keeping their two and four decimals.
                        result.TopCPUProcesses.Add(new ProcessPerformance
                        {
                            ServerGuid = server.ServerGuid,
                            ProcessName = item.Members["ProcessName"].Value.ToString(),
                            CPU_UsagePercent = Convert.ToDouble(item.Members["CPUPercent"].Value),
                            Disk_UsagePercent = Convert.ToDouble(item.Members["DiskPercent"].Value),
                            Memory_UsagePercent = Convert.ToDouble(item.Members["MemoryPercent"].Value),
                            NetworkUsageMB = Convert.ToDouble(item.Members["NetworkMB"].Value),
                            Timestamp = DateTime.TryParse(processDateTime, out DateTime procDT) ? procDT : DateTime.UtcNow
                        });
                    }
                    Logger.LogInfo($"✓ Collected {response.Count} CPU processes");

                }
                ps.Commands.Clear();
            }
           
        }

        /// <summary>
        /// Lists every service on the server with its status and startup type and adds one
        /// WindowsServiceStatus per service. An ErrorInfo text is attached to services that are
        /// expected to run but are not running.
        /// </summary>
        private async Task CollectWindowsServices(Runspace runspace, ServerMonitoringResult result, ServerInfo server)
        {
            using (var ps = PowerShell.Create())
            {
                ps.Runspace = runspace;
                ps.AddScript(@"
            Get-Service | Select-Object Name, DisplayName, Status, StartType |
            ForEach-Object {
                [pscustomobject]@{
                    ServiceName = $_.Name
                    DisplayName = $_.DisplayName
                    Status = $_.Status.ToString()
                    StartupType = $_.StartType.ToString()
                    DateTime = (Get-Date).ToString(""yyyy-MM-dd HH:mm:ss"")
                }
            }
        ");

                var response = await Task.Run(() => ps.Invoke());
                if (ps.Streams.Error.Count == 0)
                {
                    foreach (var item in response)
                    {
                        string serviceName = item.Members["ServiceName"].Value.ToString();
                        // A null display name falls back to the service name, so the messages
                        // below always have a label.
                        string displayName = item.Members["DisplayName"].Value?.ToString() ?? serviceName;
                        string status = item.Members["Status"].Value.ToString();
                        string startupType = item.Members["StartupType"].Value.ToString();

                        string errorInfo = null;
                        // The Automatic rule is checked first, so a Stopped Automatic service gets
                        // the Automatic message. A Stopped Manual service gets the second message,
                        // a Stopped Disabled service gets none, and any Running service gets none.
                        if (status != "Running" && startupType == "Automatic")
                        {
                            errorInfo = $"Service '{displayName}' is set to Automatic but is currently {status}";
                        }
                        else if (status == "Stopped" && startupType != "Disabled")
                        {
                            errorInfo = $"Service is stopped (Startup Type: {startupType})";
                        }

                        string serviceDateTime = item.Members["DateTime"]?.Value?.ToString();
                        result.WindowsServices.Add(new WindowsServiceStatus
                        {
                            ServerGuid = server.ServerGuid,
                            ServiceName = serviceName,
                            DisplayName = displayName,
                            Status = status,
                            StartupType = startupType,
                            ErrorInfo = errorInfo,
                            Timestamp = DateTime.TryParse(serviceDateTime, out DateTime svcDT) ? svcDT : DateTime.UtcNow
                        });
                    }
                }
                ps.Commands.Clear();
            }
            

        }

        /// <summary>
        /// Opens a second runspace from the same connection info and probes for IIS. When IIS is
        /// found, it collects application pools and sites into result.IISInstances. Every failure
        /// is caught here and recorded as IsIISConfigured false with the message, so IIS problems
        /// do not reach the caller.
        /// </summary>
        private async Task MonitorIISInstancesWinRM(ServerInfo server, ServerMonitoringResult result, WSManConnectionInfo connectionInfo, PSCredential credential, AuthenticationMechanism authMethod)
        {
            try
            {
                // This session is disposed when IIS monitoring ends, before the caller's main
                // runspace closes, so for a short time the server holds two sessions from this
                // engine.
                using (var runspace = RunspaceFactory.CreateRunspace(connectionInfo))
                {
                    runspace.Open();

                    // Check if IIS is installed on the server first
                    if (!await CheckIISInstalledWinRM(server, runspace))
                    {
                        Logger.LogInfo($"IIS is not installed or not accessible on server {server.Name}. Skipping IIS monitoring.");
                        // Sets the flags and returns before the pool and site queries, leaving
                        // IISInstances empty for this server.
                        result.IsIISConfigured = false;
                        result.IISConfigError = "IIS is not installed on this server";
                        return;
                    }

                    result.IsIISConfigured = true;
                    Logger.LogInfo($"IIS detected on server {server.Name}. Starting IIS monitoring...");

                    // Collect Application Pools
                    Logger.LogInfo($"Monitoring IIS Application Pools on {server.Name}");
                    await MonitorIISApplicationPoolsWinRM(server, result, runspace);

                    // Collect Sites
                    Logger.LogInfo($"Monitoring IIS Sites on {server.Name}");
                    await MonitorIISSitesWinRM(server, result, runspace);

                    // The counts are taken by Category, so they include every pool and site added,
                    // including those marked Degraded or Unknown.
                    Logger.LogInfo($"IIS monitoring completed for server {server.Name}. " +
                                   $"Application Pools: {result.IISInstances.Count(x => x.Category == "ApplicationPool")}, " +
                                   $"Sites: {result.IISInstances.Count(x => x.Category == "Site")}");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error in IIS monitoring orchestration for {server.Name}: {ex.Message}");
                result.IsIISConfigured = false;
                result.IISConfigError = ex.Message;
            }
        }

        /// <summary>
        /// Tries five probes in order, each in its own PowerShell instance, and returns true at the
        /// first one that prints TRUE: the W3SVC service, known IIS folders on drive C, the
        /// WebAdministration module, the IISConfigObject CIM class and the Web-Server feature.
        /// Output is trimmed and upper-cased before the comparison, and any exception ends the
        /// check with false.
        /// </summary>
        private async Task<bool> CheckIISInstalledWinRM(ServerInfo server, Runspace runspace)
        {
            try
            {
                // Method 1: Check W3SVC service existence
                Logger.LogInfo($"[DIAGNOSTIC] Checking IIS on {server.Name} - Method 1: W3SVC Service");
                using (var ps = PowerShell.Create())
                {
                    ps.Runspace = runspace;
                    // With SilentlyContinue, a missing service yields nothing instead of an error,
                    // which the script turns into FALSE.
                    ps.AddScript(@"
                try {
                    $svc = Get-Service -Name W3SVC -ErrorAction SilentlyContinue
                    if ($svc) {
                        Write-Output 'TRUE'
                    } else {
                        Write-Output 'FALSE'
                    }
                }
                catch {
                    Write-Output 'FALSE'
                }
            ");

                    var response = await Task.Run(() => ps.Invoke());
                    Logger.LogInfo($"[DIAGNOSTIC] Method 1 Raw Results Count: {response.Count}");

                    foreach (var item in response)
                    {
                        if (item != null)
                        {
                            // Trim and ToUpper make 'true' or ' TRUE ' count as well. Any other
                            // text, or no output at all, falls through to the next probe.
                            string output = item.ToString().Trim().ToUpper();
                            Logger.LogInfo($"[DIAGNOSTIC] Method 1 Output: '{output}'");
                            if (output == "TRUE")
                            {
                                Logger.LogInfo($"✓ IIS FOUND on {server.Name}: W3SVC Service detected");
                                return true;
                            }
                        }
                    }
                }

                // Method 2: Check IIS paths existence
                Logger.LogInfo($"[DIAGNOSTIC] Checking IIS on {server.Name} - Method 2: IIS Paths");
                using (var ps = PowerShell.Create())
                {
                    ps.Runspace = runspace;
                    // Any one of the three folders is enough. The paths are fixed to drive C, so
                    // folders on another drive are not checked by this probe.
                    ps.AddScript(@"
                try {
                    $paths = @(
                        'C:\Windows\System32\inetsrv',
                        'C:\inetpub\wwwroot',
                        'C:\inetpub\logs'
                    )
                    
                    foreach ($path in $paths) {
                        if (Test-Path $path -ErrorAction SilentlyContinue) {
                            Write-Output 'TRUE'
                            return
                        }
                    }
                    Write-Output 'FALSE'
                }
                catch {
                    Write-Output 'FALSE'
                }
            ");

                    var response = await Task.Run(() => ps.Invoke());
                    Logger.LogInfo($"[DIAGNOSTIC] Method 2 Raw Results Count: {response.Count}");

                    foreach (var item in response)
                    {
                        if (item != null)
                        {
                            string output = item.ToString().Trim().ToUpper();
                            Logger.LogInfo($"[DIAGNOSTIC] Method 2 Output: '{output}'");
                            if (output == "TRUE")
                            {
                                Logger.LogInfo($"✓ IIS FOUND on {server.Name}: IIS paths detected");
                                return true;
                            }
                        }
                    }
                }

                // Method 3: Check WebAdministration module
                Logger.LogInfo($"[DIAGNOSTIC] Checking IIS on {server.Name} - Method 3: WebAdministration Module");
                using (var ps = PowerShell.Create())
                {
                    ps.Runspace = runspace;
                    // Succeeds whenever the module can be imported, which the pool and site
                    // scripts later require as well.
                    ps.AddScript(@"
                try {
                    Import-Module WebAdministration -ErrorAction Stop
                    Write-Output 'TRUE'
                }
                catch {
                    Write-Output 'FALSE'
                }
            ");

                    var response = await Task.Run(() => ps.Invoke());
                    Logger.LogInfo($"[DIAGNOSTIC] Method 3 Raw Results Count: {response.Count}");

                    foreach (var item in response)
                    {
                        if (item != null)
                        {
                            string output = item.ToString().Trim().ToUpper();
                            Logger.LogInfo($"[DIAGNOSTIC] Method 3 Output: '{output}'");
                            if (output == "TRUE")
                            {
                                Logger.LogInfo($"✓ IIS FOUND on {server.Name}: WebAdministration Module accessible");
                                return true;
                            }
                        }
                    }
                }

                // Method 4: Check WMI for IIS 
                Logger.LogInfo($"[DIAGNOSTIC] Checking IIS on {server.Name} - Method 4: WMI Query");
                using (var ps = PowerShell.Create())
                {
                    ps.Runspace = runspace;
                    // An empty result or an error from the CIM query prints FALSE.
                    ps.AddScript(@"
                try {
                    $iis = Get-CimInstance -ClassName IISConfigObject -ErrorAction SilentlyContinue
                    if ($iis) {
                        Write-Output 'TRUE'
                    } else {
                        Write-Output 'FALSE'
                    }
                }
                catch {
                    Write-Output 'FALSE'
                }
            ");

                    var response = await Task.Run(() => ps.Invoke());
                    Logger.LogInfo($"[DIAGNOSTIC] Method 4 Raw Results Count: {response.Count}");

                    foreach (var item in response)
                    {
                        if (item != null)
                        {
                            string output = item.ToString().Trim().ToUpper();
                            Logger.LogInfo($"[DIAGNOSTIC] Method 4 Output: '{output}'");
                            if (output == "TRUE")
                            {
                                Logger.LogInfo($"✓ IIS FOUND on {server.Name}: WMI IIS objects detected");
                                return true;
                            }
                        }
                    }
                }

                // Method 5: Check Windows Feature (requires PowerShell 5.0+)
                Logger.LogInfo($"[DIAGNOSTIC] Checking IIS on {server.Name} - Method 5: Get-WindowsFeature");
                using (var ps = PowerShell.Create())
                {
                    ps.Runspace = runspace;
                    // If the cmdlet cannot run, the script's catch prints FALSE and the method
                    // moves on to its final false.
                    ps.AddScript(@"
                try {
                    $feature = Get-WindowsFeature -Name Web-Server -ErrorAction SilentlyContinue
                    if ($feature -and $feature.Installed) {
                        Write-Output 'TRUE'
                    } else {
                        Write-Output 'FALSE'
                    }
                }
                catch {
                    Write-Output 'FALSE'
                }
            ");

                    var response = await Task.Run(() => ps.Invoke());
                    Logger.LogInfo($"[DIAGNOSTIC] Method 5 Raw Results Count: {response.Count}");

                    foreach (var item in response)
                    {
                        if (item != null)
                        {
                            string output = item.ToString().Trim().ToUpper();
                            Logger.LogInfo($"[DIAGNOSTIC] Method 5 Output: '{output}'");
                            if (output == "TRUE")
                            {
                                Logger.LogInfo($"✓ IIS FOUND on {server.Name}: Web-Server feature installed");
                                return true;
                            }
                        }
                    }
                }

                // If all methods failed, IIS is not installed
                Logger.LogWarning($"✗ IIS NOT FOUND on {server.Name}: All detection methods failed");
                return false;
            }
            catch (Exception ex)
            {
                Logger.LogError($"[DIAGNOSTIC] Exception: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Lists application pools through Get-IISAppPool and adds one IISInstanceMonitoring per
        /// pool, with a health label derived from its state. Script errors are logged, and a
        /// parsing error on one pool skips only that pool.
        /// </summary>
        private async Task MonitorIISApplicationPoolsWinRM(ServerInfo server, ServerMonitoringResult result, Runspace runspace)
        {
            try
            {
                // Verify runspace is valid before using it
                if (runspace == null || runspace.RunspaceStateInfo.State != RunspaceState.Opened)
                {
                    Logger.LogError($"Runspace not open for IIS AppPools monitoring on {server.Name}");
                    return;
                }

                using (var ps = PowerShell.Create())
                {
                    ps.Runspace = runspace;
                    // On any error the script writes to the error stream and emits an empty array,
                    // so response comes back empty instead of the call failing.
                    ps.AddScript(@"
                try {
                    Import-Module WebAdministration -ErrorAction Stop
                    
                    $appPools = @()
                    $appPoolItems = Get-IISAppPool -ErrorAction Stop
                    
                    if ($appPoolItems) {
                        $appPools = $appPoolItems | ForEach-Object {
                            [PSCustomObject]@{
                                Name = $_.Name
                                Status = $_.State.ToString()
                                StartMode = $_.StartMode
                                ManagedPipelineMode = $_.ManagedPipelineMode
                                RuntimeVersion = $_.ManagedRuntimeVersion
                                DateTime  = (Get-Date).ToString(""yyyy-MM-dd HH:mm:ss"")
                            }
                        }
                    }
                    $appPools
                }
                catch {
                    Write-Error ""Failed to get IIS AppPools: $_""
                    @()
                }
            ");

                    var response = await Task.Run(() => ps.Invoke());

                    // The errors are logged but not fatal: objects already emitted are still
                    // processed below.
                    if (ps.Streams.Error.Count > 0)
                    {
                        string itemError = string.Join("; ", ps.Streams.Error.Select(e => e.ToString()));
                        Logger.LogError($"PowerShell errors retrieving IIS AppPools from {server.Name}: {itemError}");
                    }

                    foreach (var item in response)
                    {
                        // Skip null objects
                        if (item == null)
                        {
                            Logger.LogWarning($"Unexpected object type in IIS AppPool results for {server.Name}");
                            continue;
                        }

                        try
                        {
                            string dateTime = item.Members["DateTime"]?.Value?.ToString();

                            var iisInstance = new IISInstanceMonitoring
                            {
                                ServerGUID = server.ServerGuid,
                                Name = item.Members["Name"]?.Value?.ToString() ?? "Unknown",
                                Status = item.Members["Status"]?.Value?.ToString() ?? "Unknown",
                                Category = "ApplicationPool",
                                StartMode = item.Members["StartMode"]?.Value?.ToString(),
                                ManagedPipelineMode = item.Members["ManagedPipelineMode"]?.Value?.ToString(),
                                RuntimeVersion = item.Members["RuntimeVersion"]?.Value?.ToString(),
                                IsIISConfigured = 1,
                                Timestamp = (DateTime.TryParse(dateTime, out DateTime dt)) ? dt : DateTime.UtcNow
                            };

                            // Set health status based on app pool status
                            if (iisInstance.Status.Equals("Started", StringComparison.OrdinalIgnoreCase))
                            {
                                // Example: 'Started' gives Healthy, 'Stopped' gives Degraded, and
                                // a transitional state such as 'Starting' gives Unknown with the
                                // state in ErrorInfo. The comparisons ignore case.
                                iisInstance.HealthStatus = "Healthy";
                            }
                            else if (iisInstance.Status.Equals("Stopped", StringComparison.OrdinalIgnoreCase))
                            {
                                iisInstance.HealthStatus = "Degraded";
                                iisInstance.ErrorInfo = $"Application Pool is in {iisInstance.Status} state";
                            }
                            else
                            {
                                iisInstance.HealthStatus = "Unknown";
                                iisInstance.ErrorInfo = $"AppPool status is unknown: {iisInstance.Status}";
                            }

                            result.IISInstances.Add(iisInstance);
                            Logger.LogInfo($"IIS AppPool '{iisInstance.Name}' collected from {server.Name}: Status={iisInstance.Status}");
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError($"Error processing IIS AppPool data from {server.Name}: {ex.Message}");
                        }
                    }

                    Logger.LogInfo($"Retrieved {response.Count} IIS Application Pools from server {server.Name}");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error monitoring IIS Application Pools on {server.Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Lists IIS sites through Get-IISSite and records each one with its bindings and physical
        /// path, using the same Started and Stopped health mapping as the pools. Unlike the pool
        /// reader, it reads Properties instead of Members.
        /// </summary>
        private async Task MonitorIISSitesWinRM(ServerInfo server, ServerMonitoringResult result, Runspace runspace)
        {
            try
            {
                // Verify runspace is valid before using it
                if (runspace == null || runspace.RunspaceStateInfo.State != RunspaceState.Opened)
                {
                    Logger.LogError($"Runspace not open for IIS Sites monitoring on {server.Name}");
                    return;
                }

                using (var ps = PowerShell.Create())
                {
                    ps.Runspace = runspace;
                    ps.AddScript(@"
                try {
                    Import-Module WebAdministration -ErrorAction Stop
                    
                    $sites = @()
                    $siteItems = Get-IISSite -ErrorAction Stop
                    
                    if ($siteItems) {
                        $sites = $siteItems | ForEach-Object {
                            # Get bindings as comma-separated string
                            $bindingInfo = ($_.Bindings | ForEach-Object { 
                                ""$($_.protocol)://$($_.bindingInformation)"" 
                            }) -join '; '
                            
                            [PSCustomObject]@{
                                Name = $_.Name
                                Status = $_.State.ToString()
                                Bindings = $bindingInfo
                                PhysicalPath = $_.PhysicalPath
                                DateTime      = (Get-Date).ToString(""yyyy-MM-dd HH:mm:ss"")
                            }
                        }
                    }
                    $sites
                }
                catch {
                    Write-Error ""Failed to get IIS Sites: $_""
                    @()
                }
            ");

                    var response = await Task.Run(() => ps.Invoke());

                    if (ps.Streams.Error.Count > 0)
                    {
                        string serror = string.Join("; ", ps.Streams.Error.Select(e => e.ToString()));
                        Logger.LogError($"PowerShell errors retrieving IIS Sites from {server.Name}: {serror}");

                    }

                    foreach (var item in response)
                    {
                        // Skip null objects
                        if (item == null)
                        {
                            continue;
                        }

                        try
                        {
                            // PhysicalPath is stored in the State field, and Binding holds the
                            // joined string from the script. A missing Name or Status becomes
                            // 'Unknown'.
                            var iisInstance = new IISInstanceMonitoring
                            {
                                ServerGUID = server.ServerGuid,
                                Name = item.Properties["Name"]?.Value?.ToString() ?? "Unknown",
                                Status = item.Properties["Status"]?.Value?.ToString() ?? "Unknown",
                                Category = "Site",
                                Binding = item.Properties["Bindings"]?.Value?.ToString(),
                                State = item.Properties["PhysicalPath"]?.Value?.ToString(),
                                IsIISConfigured = 1,
                                Timestamp = DateTime.TryParse(item.Properties["DateTime"]?.Value?.ToString(), out DateTime dt) ? dt : DateTime.UtcNow
                            };

                            // Set health status based on site status
                            if (iisInstance.Status.Equals("Started", StringComparison.OrdinalIgnoreCase))
                            {
                                iisInstance.HealthStatus = "Healthy";
                            }
                            else if (iisInstance.Status.Equals("Stopped", StringComparison.OrdinalIgnoreCase))
                            {
                                iisInstance.HealthStatus = "Degraded";
                                iisInstance.ErrorInfo = $"Site is in {iisInstance.Status} state";
                            }
                            else
                            {
                                iisInstance.HealthStatus = "Unknown";
                                iisInstance.ErrorInfo = $"Site status is unknown: {iisInstance.Status}";
                            }

                            result.IISInstances.Add(iisInstance);
                            Logger.LogInfo($"IIS Site '{iisInstance.Name}' collected from {server.Name}: Status={iisInstance.Status}");
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError($"Error processing IIS Site data from {server.Name}: {ex.Message}");
                        }
                    }

                    Logger.LogInfo($"Retrieved {response.Count} IIS Sites from server {server.Name}");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error monitoring IIS Sites on {server.Name}: {ex.Message}");
            }
        }

        // Basic authentication carries the password itself, so it is only used over the HTTPS listener
        private static Uri BuildWinRMUri(string targetHost, AuthenticationMechanism authMethod)
        {
            return authMethod == AuthenticationMechanism.Basic
                ? new Uri($"https://{targetHost}:5986/wsman")
                : new Uri($"http://{targetHost}:5985/wsman");
        }

        /// <summary>
        /// Lower-cases the name, hashes its UTF-8 bytes with MD5 and uses the 16-byte digest
        /// directly as a Guid, which is exactly the length the Guid constructor requires. As a
        /// result, 'SRV01.corp.local' and 'srv01.corp.local' map to the same value on every run.
        /// </summary>
        private string GenerateDeterministicGuid(string dnsHostname)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] hash = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(dnsHostname.ToLower()));
                var guid = new Guid(hash);
                return guid.ToString();
            }
        }

        /// <summary>
        /// Returns the first value of a possibly multi-valued attribute as text, or null when the
        /// attribute is absent or has no values.
        /// </summary>
        private string GetProperty(SearchResult result, string propertyName)
        {
            if (result.Properties.Contains(propertyName) && result.Properties[propertyName].Count > 0)
            {
                return result.Properties[propertyName][0]?.ToString();
            }
            return null;
        }

        /// <summary>
        /// Reads the defaultNamingContext attribute of RootDSE, such as 'DC=corp,DC=local'.
        /// DiscoverDomainServers_Fast builds its LDAP path from this when no domain name was
        /// configured.
        /// </summary>
        internal static string GetDefaultNamingContext(string username, string password)
        {
            using (var rootDse = new DirectoryEntry("LDAP://RootDSE", username, password, AuthenticationTypes.Secure))
            {
                return rootDse.Properties["defaultNamingContext"].Value?.ToString();
            }
        }





        // ============================================================================
        // Event Log Collection for Warning/Error/Critical events
        // ============================================================================

        private async Task<List<SqlServerDataAccess.WindowsEventLogEntry>> CollectWindowsEventLogsAsync(
            ServerInfo server, PSCredential credential, AuthenticationMechanism authMethod)
        {
            // Opens its own runspace with longer limits and reads Critical and Error events, plus
            // Warning when configured, from three logs since the server's last successful check.
            // It returns them as entries without storing them. A connection failure is rethrown
            // after logging, while an error in a single log only adds to failedLogs.
            var eventLogs = new List<SqlServerDataAccess.WindowsEventLogEntry>();

            try
            {
                // ✅ SKIP Servers that have NULL ServerGuid
                if (string.IsNullOrEmpty(server.ServerGuid))
                {
                    // A server without a GUID gets an empty list and no exception, so the caller
                    // treats it as a successful connection with no events.
                    Logger.LogError($"CRITICAL: ServerGuid is NULL for {server.Name} - CANNOT PROCEED");
                    return eventLogs;
                }

                string targetHost = server.DNSHostName ?? server.Name;
                var targetUri = BuildWinRMUri(targetHost, authMethod);

                // EVENT_LOG_QUERY_TIMEOUT_MS allows each operation 30 s, compared with 4 s in the
                // cycle monitor, and opening the session may take 5 s.
                var connectionInfo = new WSManConnectionInfo(targetUri)
                {
                    Credential = credential,
                    AuthenticationMechanism = authMethod,
                    OperationTimeout = EVENT_LOG_QUERY_TIMEOUT_MS,
                    OpenTimeout = 5000
                };

                using (var runspace = RunspaceFactory.CreateRunspace(connectionInfo))
                {
                    runspace.Open();

                    // ✅ USE SERVER GUID as the tracking key (NOT hostname)
                    string serverKey = server.ServerGuid ?? server.DNSHostName;
                    // lastCheckTime is read under the lock and then used without it. Only the
                    // update at the end writes to the map again.
                    DateTime lastCheckTime = DateTime.MinValue;

                    // On the first run for a server the window reaches back 24 hours. After that
                    // it starts at the time the previous run began its queries.
                    lock (lastEventLogCheckPerServer)
                    {
                        if (!lastEventLogCheckPerServer.ContainsKey(serverKey))
                        {
                            // FIRST TIME FOR THIS SERVER - Start from the last 24 hours
                            lastEventLogCheckPerServer[serverKey] = DateTime.Now.AddHours(-24);
                            lastCheckTime = lastEventLogCheckPerServer[serverKey];
                            Logger.LogInfo($"First-time Event Log check for {server.Name}: Starting from {lastCheckTime:yyyy-MM-dd HH:mm:ss}");
                        }
                        else
                        {
                            // NOT FIRST TIME - Get last check time
                            lastCheckTime = lastEventLogCheckPerServer[serverKey];
                        }
                    }

                    // ✅ Check ONLY these 3 logs
                    var logsToCheck = new[] { "System", "Application", "DNS Server" };
                    // The warning setting is reloaded through the engine's own sqlDataAccess field
                    // on every server call, so a change in the table applies from the next
                    // collection.
                    sqlDataAccess.LoadWarningConfig();
                    string isWarningLogNeeded = sqlDataAccess.WarningLogNeeded;
                    int MAX_BATCH_LEVEL = 2;//Error and Critical Only
                    // Only the exact string '1' turns warnings on. Any other value, including
                    // null, keeps the limit at 2.
                    if (isWarningLogNeeded == "1")
                    {
                        MAX_BATCH_LEVEL = 3;//Error,Critical,Warning
                    }

                   

                    // Taken before any log is queried, so events written while the queries run
                    // fall into the next window as well. The windows overlap slightly instead of
                    // leaving a gap.
                    DateTime nextCheckTime = DateTime.Now;
                    int failedLogs = 0;

                    foreach (var logName in logsToCheck)
                    {
                        try
                        {
                            // The start time is formatted in this machine's local time and parsed
                            // on the server, so the two clocks are treated as the same local time.
                            // Filtering happens after Get-WinEvent reads the log. Get-WinEvent
                            // returns newest first, so -First 2000 keeps the newest 2000 matches.
                            // Doubled braces are C# escapes and reach PowerShell as single braces.
                            var script = $@"
                                [datetime]$startTime = [datetime]::ParseExact(""{lastCheckTime:yyyy-MM-dd HH:mm:ss}"", 'yyyy-MM-dd HH:mm:ss', $null)

                                try {{
                                    $events = @(Get-WinEvent -LogName '{logName}' -ErrorAction SilentlyContinue | 
                                        Where-Object {{ $_.TimeCreated -ge $startTime }} |
                                        Where-Object {{ $_.Level -le {MAX_BATCH_LEVEL} }} |
                                        Select-Object -First 2000)
    
                                    $events | ForEach-Object {{
                                        [pscustomobject]@{{
                                            EventLogSource = '{logName}'
                                            EventType = $_.LevelDisplayName
                                            EventID = $_.Id
                                            Level = $_.Level
                                            EventSource = $_.ProviderName
                                            Message = $_.Message
                                            TimeGenerated = $_.TimeCreated.ToString('yyyy-MM-dd HH:mm:ss')
                                        }}
                                    }}
                                }}
                                catch {{
                                    Write-Error ""Error retrieving {logName} logs: $_""
                                }}
                                ";

                            using (var ps = PowerShell.Create())
                            {
                                ps.Runspace = runspace;
                                ps.AddScript(script);

                                var response = await Task.Run(() => ps.Invoke());

                                // Any error-stream entry marks this log as failed, even when
                                // events were also returned. Those events are still added below.
                                if (ps.Streams.Error.Count > 0)
                                {
                                    string exceptionError = string.Join("; ", ps.Streams.Error.Select(e => e.ToString()));

                                    Logger.LogWarning($"PowerShell warnings from {server.Name} ({logName}): {exceptionError}");
                                    failedLogs++;
                                }

                                foreach (var item in response)
                                {
                                    try
                                    {
                                        // SKIP NULL objects
                                        if (item == null)
                                        {
                                            continue; // Skip this iteration
                                        }

                                        string eventLogSource = item.Members["EventLogSource"]?.Value?.ToString() ?? logName;
                                        string eventTypeStr = item.Members["EventType"]?.Value?.ToString() ?? "Unknown";
                                        string eventIdStr = item.Members["EventID"]?.Value?.ToString();
                                        string levelStr = item.Members["Level"]?.Value?.ToString();
                                        string providerStr = item.Members["EventSource"]?.Value?.ToString() ?? "Unknown";
                                        string message = item.Members["Message"]?.Value?.ToString() ?? "";
                                        string timeGeneratedStr = item.Members["TimeGenerated"]?.Value?.ToString();

                                        // EventID falls back to 0 and Level to 4 when they do not
                                        // parse. TimeGenerated is parsed with the exact format the
                                        // script wrote, using the current time when it is missing.
                                        // A malformed value throws into the per-event catch, so
                                        // only that event is lost.
                                        eventLogs.Add(new SqlServerDataAccess.WindowsEventLogEntry
                                        {
                                            ServerGuid = server.ServerGuid,
                                            EventLogSource = eventLogSource,
                                            EventType = eventTypeStr,
                                            EventID = int.TryParse(eventIdStr, out int eid) ? eid : 0,
                                            Level = int.TryParse(levelStr, out int lvl) ? lvl : 4,
                                            EventSource = providerStr,
                                            Message = message,
                                            ComputerName = server.Name,
                                            TimeGenerated = DateTime.ParseExact(
                                                timeGeneratedStr ?? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                                                "yyyy-MM-dd HH:mm:ss",
                                                System.Globalization.CultureInfo.InvariantCulture),
                                            TimeCollected = DateTime.Now
                                        });
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.LogError($"Error parsing event log for {server.Name}: {ex.Message}");
                                    }
                                }

                                Logger.LogInfo($"✓ Collected {response.Count} events from {server.Name} ({logName})");
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError($"Error collecting {logName} logs from {server.Name}: {ex.Message}");
                            // A log whose script call throws also counts as failed.
                            failedLogs++;
                        }
                    }

                    // ✅ UPDATE LAST CHECK TIME: Use ServerGuid as key
                    if (failedLogs < logsToCheck.Length)
                    {
                        // Example: System and Application succeed while DNS Server fails, so
                        // failedLogs is 1 and the window moves forward. If all three fail, the
                        // start time stays, and the next call reads the same window again. A
                        // connection failure never reaches this update, because the exception
                        // leaves the method first.
                        lock (lastEventLogCheckPerServer)
                        {
                            lastEventLogCheckPerServer[serverKey] = nextCheckTime;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error in CollectWindowsEventLogsAsync for {server.Name}: {ex.Message}");
                throw;
            }

            return eventLogs;
        }



        /// <summary>
        /// Uses the caller's filtered list, else the discovered list, and works through it in
        /// batches of EVENT_LOG_BATCH_SIZE. Within a batch every server runs at once, trying each
        /// authentication mechanism until CollectWindowsEventLogsAsync returns, and the batch's
        /// events are inserted before the next batch starts. Insert failures are logged and the run
        /// continues; other exceptions are logged and rethrown.
        /// </summary>
        public async Task MonitorEventLogsAsync(SqlServerDataAccess sqlDataAccess, List<ServerInfo> filteredServers)
        {
            try
            {
                Logger.LogInfo("Starting event log monitoring scheduled cycle");

                // Priority: use servers explicitly provided by caller (filteredServers),
                // otherwise fall back to discoveredServers.
                List<ServerInfo> serversForEventLogs;

                // A non-empty filtered list is used even when discovery found more servers. A null
                // or empty one falls back to the discovered list.
                if (filteredServers != null && filteredServers.Count > 0)
                {
                    serversForEventLogs = filteredServers;
                    Logger.LogInfo($"[EventLog] Using FILTERED server list for Event Log monitoring: {serversForEventLogs.Count} servers (from SelectedServersToMonitorEventLog/FilteredEvenLofForSelectedServer table).");
                }
                else if (discoveredServers != null && discoveredServers.Count > 0)
                {
                    serversForEventLogs = discoveredServers;
                    Logger.LogInfo($"[EventLog] Using DISCOVERED server list for Event Log monitoring: {serversForEventLogs.Count} servers.");
                }
                else
                {
                    Logger.LogWarning("[EventLog] No servers available for event log monitoring (both filteredServers and discoveredServers are empty).");
                    Console.WriteLine("⚠ No servers available for event log monitoring");
                    return;
                }

                Logger.LogInfo($"Starting Event Log monitoring for {serversForEventLogs.Count} servers (batch size: {EVENT_LOG_BATCH_SIZE})");
                Console.WriteLine($"[EventLog] Monitoring {serversForEventLogs.Count} servers in batches of {EVENT_LOG_BATCH_SIZE}...");

                // SAME AUTHENTICATION SETUP AS OTHER METHODS
                var securePassword = new SecureString();
                // Built once per run and shared by every server's credentials across all batches.
                // A null domainPassword throws here and reaches the outer catch.
                foreach (char c in domainPassword)
                    securePassword.AppendChar(c);
                securePassword.MakeReadOnly();

                var authMethods = new[] {
            AuthenticationMechanism.Kerberos,
            AuthenticationMechanism.Negotiate,
            AuthenticationMechanism.Basic,
            AuthenticationMechanism.Default
        };

                // BATCH PROCESSING: Process servers in batches to prevent database overload
                var allEventLogs = new List<SqlServerDataAccess.WindowsEventLogEntry>();
                int batchNumber = 0;

                // Example: 120 servers give batch 1 with servers 1-50, batch 2 with 51-100 and
                // batch 3 with 101-120, as the log line reports using Math.Min for the last bound.
                for (int i = 0; i < serversForEventLogs.Count; i += EVENT_LOG_BATCH_SIZE)
                {
                    batchNumber++;
                    var serverBatch = serversForEventLogs.Skip(i).Take(EVENT_LOG_BATCH_SIZE).ToList();

                    Console.WriteLine($"[EventLog] Processing Batch {batchNumber}: {serverBatch.Count} servers");
                    Logger.LogInfo($"Processing Event Log Batch {batchNumber}: servers {i + 1} to {Math.Min(i + EVENT_LOG_BATCH_SIZE, serversForEventLogs.Count)}");

                    // Use Task.WhenAll ONLY for this batch (max 50 concurrent)
                    var batchResults = await Task.WhenAll(serverBatch.Select(async server =>
                    {
                        var eventLogs = new List<SqlServerDataAccess.WindowsEventLogEntry>();
                        bool connected = false;
                        Exception lastException = null;

                        foreach (var authMethod in authMethods)
                        {
                            try
                            {
                                // The first successful mechanism ends the loop; an exception from
                                // the connection moves on to the next mechanism.
                                // CollectWindowsEventLogsAsync rethrows a failed connection, so
                                // later mechanisms are tried.
                                PSCredential credential;
                                if (authMethod == AuthenticationMechanism.Kerberos)
                                {
                                    credential = new PSCredential(
                                        $"{domainName}\\{domainUsername}",
                                        securePassword);
                                }
                                else
                                {
                                    var parts = server.Name?.Split('.');
                                    credential = new PSCredential(
                                        $"{parts?[0]}\\{domainUsername}",
                                        securePassword);
                                }

                                eventLogs = await CollectWindowsEventLogsAsync(server, credential, authMethod);
                                connected = true;
                            }
                            catch (Exception ex)
                            {
                                lastException = ex;
                                continue;
                            }
                            break;
                        }

                        // connected is also true for a server without a GUID, which returns
                        // nothing, so '○ No new events' is printed in that case too.
                        if (!connected)
                        {
                            Logger.LogError($"Failed to collect event logs from {server.Name}: {lastException?.Message}");
                            Console.WriteLine($" ✗ {server.Name}: Connection failed");
                        }
                        else if (eventLogs.Count > 0)
                        {
                            Console.WriteLine($" ✓ {server.Name}: {eventLogs.Count} events");
                        }
                        else
                        {
                            Console.WriteLine($" ○ {server.Name}: No new events");
                        }

                        return eventLogs;
                    }));

                    // FLATTEN BATCH RESULTS
                    var batchEventLogs = batchResults.SelectMany(x => x).ToList();
                    // allEventLogs only feeds the final count, and that count includes events
                    // whose batch insert failed.
                    allEventLogs.AddRange(batchEventLogs);

                    // BULK INSERT BATCH RESULTS IMMEDIATELY
                    if (batchEventLogs.Count > 0)
                    {
                        try
                        {
                            // The sqlDataAccess parameter hides the field of the same name.
                            // Inserts here use the parameter, while the warning setting in
                            // CollectWindowsEventLogsAsync is read through the field.
                            await sqlDataAccess.BulkInsertEventLogsAsync(batchEventLogs);
                            Console.WriteLine($" → Batch {batchNumber}: {batchEventLogs.Count} events saved to SQL Server");
                        }
                        catch (Exception ex)
                        {
                            // A failed insert loses only this batch's events. The loop goes on to
                            // the next batch, and the per-server check times have already moved
                            // forward.
                            Logger.LogError($"Error inserting event logs for batch {batchNumber}: {ex.Message}");
                            Console.WriteLine($" ✗ Batch {batchNumber}: Database insert failed");
                        }
                    }
                }

                Logger.LogInfo($"✓ Event Log monitoring completed: {allEventLogs.Count} total events collected");
                Console.WriteLine($"✓ Event Log monitoring completed: {allEventLogs.Count} events");
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error in MonitorEventLogsAsync: {ex.Message}");
                Console.WriteLine($"✗ Event Log monitoring failed: {ex.Message}");
                throw;
            }
        }

    }
}
