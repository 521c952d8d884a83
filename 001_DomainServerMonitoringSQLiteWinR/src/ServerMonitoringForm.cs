/*
 * Finds Windows Server computers in Active Directory, lets the user tick some of them, then polls
 * each ticked server over WinRM on a 3-second timer. Each poll gathers CPU, memory, disk, network,
 * process, service and IIS figures, and the results can also go to SQL Server. Discovery fills
 * discoveredServers and the checked list in the same order, so list positions map straight back to
 * server objects when monitoring starts. Start copies the ticked servers into
 * selectedServersContinuous and starts the timer. Each tick polls all of them in parallel, one
 * MonitorSingleServerWinRM call per server, then stores and shows the results. The tick count and
 * two per-server timestamp dictionaries decide which metric groups a tick collects, and monitoring
 * stops itself once the configured duration has passed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Drawing;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Net.NetworkInformation;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;



namespace DomainServerMonitoringSQLiteWinRM_W
{
    public partial class ServerMonitoringForm : Form
    {
        /// <summary>
        /// Item i of this list shows discoveredServers[i]. ButtonStartMonitoring_Click relies on
        /// that to turn checked positions back into server objects.
        /// </summary>
        private CheckedListBox checkedListBoxServers;
        private Button buttonDiscover;
        private Button buttonStartMonitoring;
        private TextBox textBoxUsername;
        private TextBox textBoxPassword;
        private TextBox textBoxDomain;
        private DataGridView dataGridViewResults;

        /// <summary>
        /// Null until the first discovery. Start Monitoring stays disabled until a discovery
        /// returns at least one server, so the start handler can index into this list.
        /// Auto-discovery during monitoring appends to it without adding list items, so existing
        /// positions stay aligned.
        /// </summary>
        private List<ServerInfo> discoveredServers;
        /// <summary>
        /// Seeded from the saved configuration at startup and overwritten from the text boxes on
        /// each discovery. Every WinRM credential is built from these copies, not from the boxes
        /// directly.
        /// </summary>
        private string domainUsername;
        private string domainPassword;
        private CheckBox checkBoxSelectAll;

        /// <summary>
        /// A WinForms timer, so Tick is raised on the UI thread. The interval is set in
        /// InitializeComponent_dynamic.
        /// </summary>
        private System.Windows.Forms.Timer monitorTimer;
        /// <summary>
        /// The servers each tick polls. It is a copy of the ticked servers made when monitoring
        /// starts, and auto-discovery adds to it later.
        /// </summary>
        private List<ServerInfo> selectedServersContinuous;
        /// <summary>
        /// Decides whether the Start/Stop button starts or stops monitoring. Set on start and
        /// cleared in StopMonitoring.
        /// </summary>
        private bool isMonitoringActive = false;
        /// <summary>
        /// The tick handler is async and yields at its awaits while the timer keeps firing. A tick
        /// that arrives while the previous one is still awaiting sees this flag and is dropped
        /// rather than run alongside it.
        /// </summary>
        private bool isTickInProgress = false;
        /// <summary>
        /// Set together with useSqlServer by the SQL Server checkbox. Every database write checks
        /// both, and unticking clears both.
        /// </summary>
        private SqlServerDataAccess sqlServerDataAccess;
        private bool useSqlServer = false;
        /// <summary>
        /// Taken when monitoring starts. Each tick measures elapsed time from here to decide when
        /// to stop and what countdown to show.
        /// </summary>
        private DateTime monitoringStartTime;
        /// <summary>
        /// Replaced from AppConfigManager.MonitoringDurationMinutes at every start, so this default
        /// matters only until then.
        /// </summary>
        private int monitoringDurationMinutes = 5; // Default 5 minutes
        /// <summary>
        /// Reset to 0 on start and incremented at the top of each tick that is not dropped, so the
        /// first tick sees 1. Modulo tests on it set the schedule: with 3-second ticks, %2 gives
        /// network and disk I/O every 6 s, %3 gives top processes every 9 s, and %10 gives
        /// auto-discovery every 30 s.
        /// </summary>
        private int monitoringIterationCount = 0;
        private Dictionary<string, DateTime> serverConnectionCache = new Dictionary<string, DateTime>();
        private readonly TimeSpan connectionCacheTimeout = TimeSpan.FromMinutes(5);

        // Parallel execution control
        private SemaphoreSlim monitoringSemaphore = new SemaphoreSlim(50);

        // Cached metrics to avoid repeated collection
        private DateTime lastDiskSpaceCheck = DateTime.MinValue;
        private DateTime lastProcessCheck = DateTime.MinValue;
        private DateTime lastIISCheck = DateTime.MinValue;
        /// <summary>
        /// Keyed by ServerGuid, or DNSHostName when that is null. A missing key is seeded with
        /// DateTime.MinValue, so a server's first successful connection collects disk space at
        /// once, and again only after 40 seconds have passed.
        /// </summary>
        private Dictionary<string, DateTime> lastDiskSpaceCheckPerServer = new Dictionary<string, DateTime>();
        /// <summary>
        /// Same key and seeding as the disk dictionary, with 30 seconds between service list
        /// fetches for each server.
        /// </summary>
        private Dictionary<string, DateTime> lastServiceCheckPerServer = new Dictionary<string, DateTime>();

        /// <summary>
        /// The order of the three calls matters. The designer sets a placeholder title and size,
        /// the dynamic setup creates every control and replaces them, and only then can the saved
        /// configuration be written into the text boxes, which are still null before that.
        /// </summary>
        public ServerMonitoringForm()
        {
            InitializeComponent();
            InitializeComponent_dynamic();
            LoadConfigurationOnStartup();
        }

        /// <summary>
        /// Dynamically initialize UI components (optional - code-only approach)
        /// </summary>
        private void InitializeComponent_dynamic()
        {
            // Create timer for continuous monitoring
            monitorTimer = new System.Windows.Forms.Timer();
            // Because overlapping ticks are dropped, the real gap between collections can exceed
            // this when servers answer slowly.
            monitorTimer.Interval = 3000; // 3 seconds
            monitorTimer.Tick += MonitorTimer_Tick;
            // Set up form
            this.Size = new System.Drawing.Size(1000, 700);
            // Each tick later rewrites the title with the remaining time, and StopMonitoring
            // resets it.
            this.Text = "Domain Server Monitoring Tool ";

            // Domain input label
            Label labelDomain = new Label
            {
                Text = "Domain:",
                Location = new System.Drawing.Point(10, 10),
                Size = new System.Drawing.Size(80, 23)
            };
            textBoxDomain = new TextBox
            {
                Location = new System.Drawing.Point(100, 10),
                Size = new System.Drawing.Size(200, 23)
            };

            // Username input label
            Label labelUsername = new Label
            {
                Text = "Username:",
                Location = new System.Drawing.Point(10, 40),
                Size = new System.Drawing.Size(80, 23)
            };
            textBoxUsername = new TextBox
            {
                Location = new System.Drawing.Point(100, 40),
                Size = new System.Drawing.Size(180, 23)
            };

            // Password input label
            Label labelPassword = new Label
            {
                Text = "Password:",
                Location = new System.Drawing.Point(290, 40),
                Size = new System.Drawing.Size(80, 23)
            };
            textBoxPassword = new TextBox
            {
                Location = new System.Drawing.Point(380, 40),
                Size = new System.Drawing.Size(180, 23),
                UseSystemPasswordChar = true
            };

            // Discover button
            buttonDiscover = new Button
            {
                Text = "Discover Servers",
                Location = new System.Drawing.Point(10, 140),
                Size = new System.Drawing.Size(120, 30)
            };
            buttonDiscover.Click += ButtonDiscover_Click;

            // Start Monitoring button
            buttonStartMonitoring = new Button
            {
                Text = "Start Monitoring",
                Location = new System.Drawing.Point(140, 140),
                Size = new System.Drawing.Size(120, 30),
                Enabled = false
            };
            // Starts disabled. ButtonDiscover_Click enables it only when discovery returns
            // servers.
            buttonStartMonitoring.Click += ButtonStartMonitoring_Click;

            // Select All checkbox
            checkBoxSelectAll = new CheckBox
            {
                Text = " Select All / Deselect All",
                Location = new System.Drawing.Point(10, 180),
                AutoSize = true,
                Name = "checkBoxSelectAll"
            };
            checkBoxSelectAll.CheckedChanged += CheckBoxSelectAll_CheckedChanged;

            // Discovered Servers label
            Label labelDiscovered = new Label
            {
                Text = "Discovered Servers:",
                Location = new System.Drawing.Point(10, 200),
                Size = new System.Drawing.Size(150, 23)
            };

            // CheckedListBox for servers
            checkedListBoxServers = new CheckedListBox
            {
                Location = new System.Drawing.Point(10, 225),
                Size = new System.Drawing.Size(300, 400),
                CheckOnClick = true
            };
            // ItemCheck fires before the item's state changes, which is why the handler adjusts
            // the checked count by the new value.
            checkedListBoxServers.ItemCheck += CheckedListBoxServers_ItemCheck;

            // Results label
            Label labelResults = new Label
            {
                Text = "Monitoring Results:",
                Location = new System.Drawing.Point(320, 180),
                Size = new System.Drawing.Size(150, 23)
            };

            // DataGridView for results
            dataGridViewResults = new DataGridView
            {
                Location = new System.Drawing.Point(320, 225),
                Size = new System.Drawing.Size(650, 400),
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                ReadOnly = true
            };

            // Add controls to form
            this.Controls.AddRange(new Control[]
            {
                labelDomain, textBoxDomain,
                labelUsername, textBoxUsername,
                labelPassword, textBoxPassword,
                buttonDiscover, buttonStartMonitoring,
                checkBoxSelectAll,
                labelDiscovered, checkedListBoxServers,
                labelResults, dataGridViewResults
            });

            // SQL Server controls
            Label labelSqlServer = new Label
            {
                Text = "SQL Server:",
                Location = new System.Drawing.Point(10, 110),
                Size = new System.Drawing.Size(100, 23)
            };

            // Prefilled from the saved AppConfigManager values, as is the database box below.
            TextBox textBoxSqlServer = new TextBox
            {
                Location = new System.Drawing.Point(120, 110),
                Size = new System.Drawing.Size(200, 23),
                Text = AppConfigManager.SqlServer,
                Name = "textBoxSqlServer"
            };

            TextBox textBoxSqlDatabase = new TextBox
            {
                Location = new System.Drawing.Point(330, 110),
                Size = new System.Drawing.Size(150, 23),
                Text = AppConfigManager.SqlDatabase,
                Name = "textBoxSqlDatabase"
            };

            // Starts unticked, and no stored enabled flag is read for it here. Ticking it is the
            // only way shown to turn on database writes.
            CheckBox checkBoxEnableSqlServer = new CheckBox
            {
                Text = "Connect SQL Server ",
                Location = new System.Drawing.Point(510, 113),
                AutoSize = true,
                Checked = false,
                Name = "checkBoxEnableSqlServer"
            };

            this.Controls.AddRange(new Control[]
            {
                labelSqlServer, textBoxSqlServer,
                textBoxSqlDatabase, checkBoxEnableSqlServer
            });
            // Ticking checks both names, builds a SqlServerDataAccess and tests it before turning
            // on database writes, while unticking turns them off. Setting Checked = false inside
            // the ticked branch raises CheckedChanged again at once. So the validation,
            // failed-test and exception paths also run the unticked branch, which clears the
            // connection, re-enables Discover and saves the disabled state.
            checkBoxEnableSqlServer.CheckedChanged += async (s, e) =>
            {
                if (checkBoxEnableSqlServer.Checked)
                {
                    try
                    {
                        // Disable checkbox during connection attempt
                        checkBoxEnableSqlServer.Enabled = false;
                        // Discover is held off while the test runs. It comes back from the finally
                        // block on success, or from the nested unticked branch on any failure.
                        buttonDiscover.Enabled = false;
                        checkBoxEnableSqlServer.Text = "Connecting to SQL Server...";

                        string sqlServerName = textBoxSqlServer.Text.Trim();
                        string sqlDatabaseName = textBoxSqlDatabase.Text.Trim();

                        // Both names are required after trimming. Blank or whitespace-only input
                        // stops here, before any connection object is made.
                        if (string.IsNullOrEmpty(sqlServerName) || string.IsNullOrEmpty(sqlDatabaseName))
                        {
                            MessageBox.Show("Please enter SQL Server name and database name",
                                "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            // Unticking here runs the unticked branch. The return still passes
                            // through finally, which re-enables the checkbox.
                            checkBoxEnableSqlServer.Checked = false;
                            checkBoxEnableSqlServer.Enabled = true;
                            checkBoxEnableSqlServer.Text = "Enable SQL Server";
                            return;
                        }

                        // Create SQL Server connection
                        sqlServerDataAccess = new SqlServerDataAccess(sqlServerName, sqlDatabaseName, "", "", true);

                        // Test connection
                        if (await sqlServerDataAccess.TestConnectionAsync())
                        {
                            // Writes stay off until the connection test passes. From here on, the
                            // start and tick handlers send servers and results to SQL Server.
                            useSqlServer = true;
                            checkBoxEnableSqlServer.Text = "✓ SQL Server Connected";
                            checkBoxEnableSqlServer.ForeColor = System.Drawing.Color.Green;

                            Logger.LogInfo($"✓ SQL Server enabled - dual storage active");

                            // Save SQL Server config. The window has no SQL login fields, so the configured
                            // login (which the connection test just used) is kept, not blanked.
                            AppConfigManager.SaveSqlServerConfig(sqlServerName, sqlDatabaseName,
                                AppConfigManager.SqlUsername, AppConfigManager.SqlPassword, true);
                        }
                        else
                        {
                            useSqlServer = false;
                            // Takes the same unticking path as validation, so the nested unticked
                            // branch drops the connection object created above.
                            checkBoxEnableSqlServer.Checked = false;
                            checkBoxEnableSqlServer.Text = "Enable SQL Server";
                            checkBoxEnableSqlServer.ForeColor = System.Drawing.Color.Black;

                            MessageBox.Show("SQL Server connection failed. Check connection parameters.",
                                "Connection Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }

                        // Also save domain credentials if available
                        if (!string.IsNullOrEmpty(textBoxUsername.Text.Trim()))
                        {
                            // Runs after the test whether it passed or failed, as long as a user
                            // name is entered. The domain, user name and password are stored
                            // trimmed.
                            AppConfigManager.SaveDomainConfig(
                                textBoxDomain.Text.Trim(),
                                textBoxUsername.Text.Trim(),
                                textBoxPassword.Text.Trim());
                            Logger.LogInfo($"✓ Domain credentials saved to config");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception from creating or testing the connection lands here and
                        // follows the same unticking path.
                        useSqlServer = false;
                        checkBoxEnableSqlServer.Checked = false;
                        checkBoxEnableSqlServer.Text = "Enable SQL Server";
                        MessageBox.Show($"Error: {ex.Message}", "Connection Error",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                        Logger.LogError($"SQL Server error: {ex.Message}");
                    }
                    finally
                    {
                        // Re-enable checkbox
                        checkBoxEnableSqlServer.Enabled = true;
                        // On success the box is still ticked, so Discover is re-enabled here. On
                        // failure the box is unticked, and the nested unticked branch has already
                        // re-enabled Discover.
                        if (checkBoxEnableSqlServer.Checked)
                        {
                            buttonDiscover.Enabled = true;
                        }
                    }
                }
                else
                {
                    useSqlServer = false;
                    // Every shown database write checks both useSqlServer and this reference, so
                    // clearing them stops all writes.
                    sqlServerDataAccess = null;
                    buttonDiscover.Enabled = true;
                    checkBoxEnableSqlServer.Text = "Enable SQL Server";
                    Logger.LogInfo($"SQL Server disabled - didnot select.");

                    // Save disabled state to config
                    AppConfigManager.SaveSqlServerConfig(
                        textBoxSqlServer.Text,
                        textBoxSqlDatabase.Text,
                        AppConfigManager.SqlUsername,
                        AppConfigManager.SqlPassword,
                        false);
                }
            };
        }

        /// <summary>
        /// Load configuration on startup
        /// </summary>
        private void LoadConfigurationOnStartup()
        {
            try
            {
                Logger.LogInfo("Loading configuration from App.config...");

                // Load domain settings
                textBoxDomain.Text = AppConfigManager.DomainName;
                // The saved values also seed domainUsername and domainPassword.
                // ButtonDiscover_Click overwrites them from the boxes, and discovery must run
                // before monitoring can start.
                textBoxUsername.Text = AppConfigManager.DomainUsername;
                textBoxPassword.Text = AppConfigManager.DomainPassword;
                domainUsername = AppConfigManager.DomainUsername;
                domainPassword = AppConfigManager.DomainPassword;

                Logger.LogInfo("✓ Configuration loaded from App.config");
                Logger.LogInfo($"  - Domain: {AppConfigManager.DomainName}");

                
            }
            catch (Exception ex)
            {
                // A failure while reading the configuration only warns, and any boxes not yet
                // filled stay empty. The form still opens.
                Logger.LogError($"Failed to load configuration: {ex.Message}");
                MessageBox.Show($"Failed to load configuration from App.config: {ex.Message}\n\nPlease configure manually.",
                    "Configuration Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// When Select All checkbox is clicked - SILENT operation (no ItemCheck triggers)
        /// </summary>
        private void CheckBoxSelectAll_CheckedChanged(object sender, EventArgs e)
        {
            // Temporarily remove ItemCheck event to prevent recursive triggers
            checkedListBoxServers.ItemCheck -= CheckedListBoxServers_ItemCheck;

            // With ItemCheck detached, SetItemChecked does not run the item handler for each row,
            // which would otherwise reset this checkbox mid-loop. The finally block reattaches it
            // even if the loop throws.
            try
            {
                // Select or deselect all items silently
                for (int i = 0; i < checkedListBoxServers.Items.Count; i++)
                {
                    // Every item follows the parent's Checked value. With no items the loop does
                    // nothing and the log shows 0/0.
                    checkedListBoxServers.SetItemChecked(i, checkBoxSelectAll.Checked);
                }

                // Log with count
                string status = checkBoxSelectAll.Checked ? "All Selected" : "All Deselected";
                Logger.LogInfo($"Servers: {status} ({checkedListBoxServers.CheckedItems.Count}/{checkedListBoxServers.Items.Count})");
            }
            finally
            {
                // Re-subscribe to ItemCheck event
                checkedListBoxServers.ItemCheck += CheckedListBoxServers_ItemCheck;
            }
        }


        /// <summary>
        /// Called when user manually checks/unchecks individual server
        /// </summary>
        private void CheckedListBoxServers_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            try
            {
                // CheckedItems still reflects the state before this click, so the count is moved
                // by one toward the new value. Example: with 5 servers and 4 ticked, ticking the
                // fifth gives 4 + 1 = 5, equal to the total, so the parent shows Checked.
                // Unticking one of 5 ticked gives 4, so the parent shows Indeterminate.
                int totalItems = checkedListBoxServers.Items.Count;
                int checkedCount = checkedListBoxServers.CheckedItems.Count;

                // Account for the current item being checked/unchecked
                if (e.NewValue == CheckState.Checked)
                    checkedCount++;
                else if (e.NewValue == CheckState.Unchecked)
                    checkedCount--;

                // Update parent checkbox to indicate current state
                if (checkedCount == totalItems)
                {
                    // All items are checked
                    checkBoxSelectAll.CheckedChanged -= CheckBoxSelectAll_CheckedChanged;
                    // The parent's CheckedChanged handler is detached while its state is set.
                    // Otherwise it would tick or untick every item to match.
                    checkBoxSelectAll.CheckState = CheckState.Checked;
                    checkBoxSelectAll.CheckedChanged += CheckBoxSelectAll_CheckedChanged;
                }
                else if (checkedCount == 0)
                {
                    // No items are checked
                    checkBoxSelectAll.CheckedChanged -= CheckBoxSelectAll_CheckedChanged;
                    checkBoxSelectAll.CheckState = CheckState.Unchecked;
                    checkBoxSelectAll.CheckedChanged += CheckBoxSelectAll_CheckedChanged;
                }
                else
                {
                    // Some items are checked - set to indeterminate
                    checkBoxSelectAll.CheckedChanged -= CheckBoxSelectAll_CheckedChanged;
                    // CheckBox.Checked is true for Indeterminate too. Moving here from Unchecked
                    // would therefore raise CheckedChanged and tick every item if the handler were
                    // still attached.
                    checkBoxSelectAll.CheckState = CheckState.Indeterminate;
                    checkBoxSelectAll.CheckedChanged += CheckBoxSelectAll_CheckedChanged;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error in CheckedListBoxServers_ItemCheck: {ex.Message}");
            }
        }

        /// <summary>
        /// Discover domain servers
        /// </summary>
        private async void ButtonDiscover_Click(object sender, EventArgs e)
        {
            try
            {
                // Disabled for the whole run, so a second discovery cannot start while this one
                // awaits. The finally block re-enables it even when discovery throws.
                buttonDiscover.Enabled = false;
                // Cleared first. The list is rebuilt below in the same order as discoveredServers,
                // which the start handler depends on.
                checkedListBoxServers.Items.Clear();

                // Get credentials from UI
                domainUsername = textBoxUsername.Text;
                domainPassword = textBoxPassword.Text;

                // Discover servers FAST - only basic info
                discoveredServers = await DiscoverDomainServers_Fast(
                    textBoxDomain.Text,
                    domainUsername,
                    domainPassword);

                // Display in list immediately
                foreach (var server in discoveredServers)
                {
                    // Each item is added unticked, in discoveredServers order, so item i stands
                    // for discoveredServers[i]. A host whose address did not resolve shows as, for
                    // example, WEB01 (Unknown IP).
                    string displayText = $"{server.Name} ({server.IPAddress ?? "Unknown IP"})";
                    checkedListBoxServers.Items.Add(displayText, false);
                }

                // Start is offered only when at least one server was found. With zero results it
                // stays or becomes disabled.
                buttonStartMonitoring.Enabled = discoveredServers.Any();
                // The modal box blocks this handler, so the background collection below starts
                // only after the user closes it.
                MessageBox.Show(
                    $"Discovered {discoveredServers.Count} servers in seconds!\n\n" +
                    $"Hardware details will be collected in background.\n" +
                    $"You can start monitoring now.",
                    "Discovery Complete",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                // Collect hardware info in background (non-blocking)
                _ = Task.Run(async () => await CollectHardwareInBackground(
                    discoveredServers,
                    domainUsername,
                    domainPassword));
            }
            catch (Exception ex)
            {
                // Errors raised by DiscoverDomainServers_Fast arrive here already wrapped with its
                // "Failed to discover domain servers" prefix.
                MessageBox.Show($"Error discovering servers: {ex.Message}",
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                buttonDiscover.Enabled = true;
            }
        }

        /// <summary>
        /// Fast discovery - returns basic server info immediately (no ping, no hardware collection)
        /// </summary>
        private async Task<List<ServerInfo>> DiscoverDomainServers_Fast(string domainName,
            string username, string password)
        {
            var servers = new List<ServerInfo>();

            try
            {
                // Use LDAP with optimized settings
                string ldapPath = string.IsNullOrEmpty(domainName)
                    ? "LDAP://" + ServerMonitoringEngine.GetDefaultNamingContext(username, password)
                    : $"LDAP://{domainName}";

                // An empty domain name searches the domain named by RootDSE's
                // defaultNamingContext. A null user name and password bind as the current user.
                using (var entry = new DirectoryEntry(ldapPath, username, password,
                    AuthenticationTypes.Secure))
                {
                    using (var searcher = new DirectorySearcher(entry))
                    {
                        // Keeps computer objects whose operatingSystem attribute begins with
                        // "Windows Server". Only the five listed attributes are fetched for each.
                        searcher.Filter = "(&(objectClass=computer)(operatingSystem=Windows Server*))";
                        searcher.PropertiesToLoad.AddRange(new[]
                        {
                            "name", "dNSHostName", "operatingSystem", 
                            "operatingSystemVersion", "description"
                        });

                        // PERFORMANCE OPTIMIZATIONS
                        searcher.PageSize = 1000;                    // Increased pagination
                        // A PageSize above zero turns on paged searching, so results come back in
                        // pages instead of stopping at the directory's per-query maximum.
                        // SizeLimit 0 sets no cap on the client side.
                        searcher.SizeLimit = 0;                      // No limit

                        // FindAll runs synchronously, before the method's first await.
                        var results = searcher.FindAll();
                        var tasks = new List<Task<ServerInfo>>();

                        foreach (SearchResult result in results)
                        {
                            // Process in parallel for IP resolution
                            var task = Task.Run(() =>
                            {
                                // Each result becomes a ServerInfo on the thread pool, so the DNS
                                // lookups, each allowed up to 2 s, can overlap instead of adding
                                // up. Example: 30 hosts that each time out would take about 60 s
                                // if run one after another.
                                var dnsHostname = GetProperty(result, "dNSHostName");

                                return new ServerInfo
                                {
                                    Name = GetProperty(result, "name"),
                                    DNSHostName = dnsHostname,
                                    IPAddress = ResolveIP_Fast(dnsHostname), // Fast DNS resolution
                                    OperatingSystem = GetProperty(result, "operatingSystem"),
                                    OperatingSystemVersion = GetProperty(result, "operatingSystemVersion"),
                                    Description = GetProperty(result, "description"),
                                    DiscoveryMethod = "LDAP Search"
                                };
                            });

                            tasks.Add(task);
                        }

                        // Results with a missing or empty name are dropped here. This also keeps
                        // GenerateDeterministicGuid from getting a null Name for LDAP-found
                        // servers.
                        servers = (await Task.WhenAll(tasks))
                            .Where(s => s != null && !string.IsNullOrEmpty(s.Name))
                            .ToList();
                    }
                }

                // Quick DC detection (don't need to be too deep)
                try
                {
                    // Domain controllers come from the domain of the account running the program,
                    // not from domainName or the typed credentials. A controller is added only
                    // when no LDAP result has the same DNS host name, compared without case. Any
                    // failure in this pass is ignored, so the LDAP results are still returned.
                    foreach (DomainController dc in Domain.GetCurrentDomain().DomainControllers)
                    {
                        if (!servers.Any(s => s.DNSHostName?.Equals(dc.Name, 
                            StringComparison.OrdinalIgnoreCase) ?? false))
                        {
                            // Name is the controller's DNS name up to its first dot.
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
                catch { }

                // Sorting by Name fixes the order used both for the checked list and for the
                // position lookups when monitoring starts.
                return servers.OrderBy(s => s.Name).ToList();
            }
            catch (Exception ex)
            {
                // Only the message is carried into the new exception; the original type and stack
                // trace are not kept.
                throw new Exception($"Failed to discover domain servers: {ex.Message}");
            }
        }
        /// <summary>
        /// Fast DNS resolution with timeout
        /// </summary>
        private string ResolveIP_Fast(string hostname)
        {
            try
            {
                // Objects without a dNSHostName get no lookup and keep a null address.
                if (string.IsNullOrEmpty(hostname)) return null;

                // IPv4 addresses are preferred. When a host has only IPv6 ones, the first address
                // is returned, and an empty list gives null. After 2 seconds the method returns
                // null while the lookup keeps running in the background, and a failed lookup
                // surfaces from Wait as an exception that the catch turns into null.
                var task = Task.Run(() =>
                {
                    var hostEntry = Dns.GetHostEntry(hostname);

                    if (hostEntry.AddressList.Length > 0)
                    {
                        foreach (var addr in hostEntry.AddressList)
                        {
                            if (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                return addr.ToString();
                        }
                        return hostEntry.AddressList[0].ToString();
                    }

                    return null;
                });

                // Wait max 2 seconds
                return task.Wait(2000) ? task.Result : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Collect hardware info in background with parallel processing
        /// </summary>
        private async Task CollectHardwareInBackground(List<ServerInfo> servers, 
            string username, string password)
        {
            Logger.LogInfo($"Starting background hardware collection for {servers.Count} servers");

            // Create semaphore to limit concurrent hardware collection
            var semaphore = new SemaphoreSlim(20);
            var tasks = new List<Task>();

            foreach (var server in servers)
            {
                // The permit is taken before each task starts, so this loop itself waits once 20
                // tasks are running. Each task frees its permit in finally, whether it succeeded
                // or threw.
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

            // Completes after every server's task has finished. Per-server errors are logged
            // inside each task and never reach this await.
            await Task.WhenAll(tasks);
            Logger.LogInfo($"Background hardware collection completed");
        }

        /// <summary>
        /// Timer tick handler - Monitor and record data to database with duration control
        /// </summary>
        private async void MonitorTimer_Tick(object sender, EventArgs e)
        {
            if (isTickInProgress) return;
            isTickInProgress = true;
            // Counted before the duration check, so the tick that ends monitoring is included in
            // the Cycles figure shown below.
            monitoringIterationCount++;
            try
            {
                // Check if monitoring duration has been reached
                TimeSpan elapsed = DateTime.Now - monitoringStartTime;
                // Example: with 5 minutes configured and a tick every 3 s, the tick at about 300 s
                // elapsed stops monitoring instead of collecting, after roughly 100 ticks.
                if (elapsed.TotalMinutes >= monitoringDurationMinutes)
                {
                    Logger.LogInfo($"✓ Monitoring duration completed: {monitoringDurationMinutes} minutes");
                    // The timer is stopped before the modal box opens, so no further ticks run
                    // while it is shown.
                    StopMonitoring();

                    // Show completion message
                    MessageBox.Show(
                        $"Monitoring cycle completed!\n\nDuration: {monitoringDurationMinutes} minutes\nCycles: {monitoringIterationCount}",
                        "Monitoring Complete",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                // Check for new servers (every 10th iteration to reduce overhead)
                if (AppConfigManager.AutoDiscoverServers && monitoringIterationCount % 10 == 0)
                {
                    // Discovery runs on the thread pool and is not awaited, so this tick polls the
                    // current list without any new servers. Newcomers are matched by DNS host name
                    // with a case-sensitive compare and given a GUID here, because the start
                    // handler that normally assigns one has already run. They are polled from a
                    // later tick.
                    Logger.LogInfo("Auto-discovering servers...");
                    _ = Task.Run(async () =>
                    {
                        // AppConfigManager.DomainName is used when it is not null, otherwise the
                        // domain box. The credentials are the ones captured at the last discovery.
                        var newServers = await DiscoverDomainServers_Fast(
                            AppConfigManager.DomainName ?? textBoxDomain.Text,
                            domainUsername,
                            domainPassword);

                        if (newServers.Count > 0)
                        {
                            foreach (var newServer in newServers)
                            {
                                if (!discoveredServers.Any(s => s.DNSHostName == newServer.DNSHostName))
                                {
                                    newServer.ServerGuid = GenerateDeterministicGuid(newServer.DNSHostName ?? newServer.Name);
                                    discoveredServers.Add(newServer);
                                    selectedServersContinuous.Add(newServer);
                                    Logger.LogInfo($"✓ New server discovered: {newServer.Name}");
                                }
                            }

                            if (useSqlServer && sqlServerDataAccess != null)
                            {
                                await sqlServerDataAccess.BulkInsertServersAsync(newServers);
                            }
                        }
                    });
                }

                // Monitor ALL servers in parallel (no batching)
                var tasks = selectedServersContinuous
                    .Select(server => MonitorSingleServerWinRM(server))
                    .ToList();

                // Wait for all monitoring to complete
                var results = await Task.WhenAll(tasks);

                // The results array holds one entry per polled server, in
                // selectedServersContinuous order. The WhenAll above finishes only when the
                // slowest server does, so a tick lasts as long as that server's connection
                // attempts and commands.
                Logger.LogInfo($"MonitorTimer_Tick: Received {results.Length} results");

                // Check for NULLs
                foreach (var r in results)
                {
                    if (r == null)
                    {
                        Logger.LogWarning("⚠ NULL result received!");
                    }
                    else
                    {
                        Logger.LogInfo($" - {r.ServerName}: ServerGuid={r.ServerGuid ?? "NULL"}");
                    }
                }

                // SQL SERVER ONLY - insert monitoring results after all servers respond
                if (useSqlServer && sqlServerDataAccess != null && results.Length > 0)
                {
                    // Results are written once per tick, after every server has answered, in one
                    // bulk call. A failure is logged as a warning, and the tick still updates the
                    // grid.
                    try
                    {
                        var validResults = results
                            .Where(r => r != null)
                            .ToList();

                        await sqlServerDataAccess.BulkInsertMonitoringResultsAsync(validResults);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning($"SQL Server insert failed: {ex.Message}");
                    }
                }

                // Nulls are removed, and the grid is rebound to this tick's results alone,
                // replacing the previous rows.
                DisplayMonitoringResults(results.Where(r => r != null).ToList());

                // Update window title with remaining time
                TimeSpan remaining = TimeSpan.FromMinutes(monitoringDurationMinutes) - elapsed;
                // Example: with 5 minutes configured and 1 min 12 s elapsed, 3:48 remains and the
                // title shows 03:48 remaining.
                this.Text = $"Domain Server Monitoring Tool - Running ({remaining.Minutes:D2}:{remaining.Seconds:D2} remaining)";
            }
            catch (Exception ex)
            {
                // An error ends only this tick. The timer keeps running, and the finally block
                // clears the busy flag so the next tick can proceed.
                Logger.LogError($"Critical error in MonitorTimer_Tick: {ex.Message}");
            }
            finally
            {
                isTickInProgress = false;
            }
        }

        /// <summary>
        /// Stop monitoring
        /// </summary>
        private void StopMonitoring()
        {
            // Does not wait for a tick that is still awaiting server responses. That tick still
            // finishes, stores and displays its results.
            isMonitoringActive = false;
            buttonStartMonitoring.Text = "Start Monitoring";
            monitorTimer.Stop();

            // Reset window title
            this.Text = $"Domain Server Monitoring Tool";
            Logger.LogInfo("Monitoring stopped");
        }

        /// <summary>
        /// Start monitoring with duration control
        /// </summary>
        private async void ButtonStartMonitoring_Click(object sender, EventArgs e)
        {
            if (!isMonitoringActive)
            {
                // Get ONLY CHECKED servers - NO auto-selection
                var selectedServers = new List<ServerInfo>();
                // CheckedIndices are list positions. They match positions in discoveredServers
                // because the last discovery filled both in the same order.
                for (int i = 0; i < checkedListBoxServers.CheckedIndices.Count; i++)
                {
                    int index = checkedListBoxServers.CheckedIndices[i];
                    var server = discoveredServers[index];

                    if (string.IsNullOrEmpty(server.ServerGuid))
                    {
                        // Derived from DNSHostName, or Name when it is missing, so the same host
                        // gets the same ServerGuid in every session.
                        server.ServerGuid = GenerateDeterministicGuid(server.DNSHostName ?? server.Name);
                        Logger.LogInfo($"✓ Generated GUID for {server.Name}: {server.ServerGuid}");
                    }

                    selectedServers.Add(discoveredServers[index]);
                }

                // VALIDATION: Must have at least one server selected
                if (!selectedServers.Any())
                {
                    MessageBox.Show("Please select at least one server to monitor.",
                        "No Selection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Save discovered servers to SQL Server FIRST
                // This ensures FK constraints pass for monitoring data
                if (useSqlServer && sqlServerDataAccess != null)
                {
                    try
                    {
                        await sqlServerDataAccess.BulkInsertServersAsync(selectedServers);
                        Logger.LogInfo($"✓ SQL Server: Servers synchronized");
                    }
                    catch (Exception ex)
                    {
                        // When the server rows cannot be saved, monitoring does not start. Only
                        // the log records why; no message box is shown.
                        Logger.LogError($"Failed to save servers to SQL Server: {ex.Message}");
                        return;
                    }
                }

                // Store for continuous monitoring
                selectedServersContinuous = selectedServers.ToList();
                isMonitoringActive = true;
                monitoringStartTime = DateTime.Now;

                // Read duration from App.config
                monitoringDurationMinutes = AppConfigManager.MonitoringDurationMinutes;

                // Reset so the modulo schedules for metrics and auto-discovery start afresh with
                // each run.
                monitoringIterationCount = 0;

                // UPDATE UI to show monitoring is active
                buttonStartMonitoring.Text = "Stop Monitoring";

                // Show countdown in window title
                this.Text = $"Domain Server Monitoring Tool - Running ({monitoringDurationMinutes}:00 remaining)";

                // Start continuous monitoring
                monitorTimer.Start();

                Logger.LogInfo($"✓ Monitoring started: {selectedServers.Count} servers, {monitoringDurationMinutes} minute duration");

                // The interval is shown in whole seconds: 3000 ms / 1000 = 3.
                MessageBox.Show(
                    $"Monitoring started!\n\nServers: {selectedServers.Count}\nDuration: {monitoringDurationMinutes} minutes\nInterval: {monitorTimer.Interval / 1000} seconds",
                    "Monitoring Started",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            else
            {
                StopMonitoring();
            }
        }

        /// <summary>
        /// Fetch hardware info from server
        /// </summary>
        private async Task FetchServerHardwareInfo(ServerInfo server, string username, string password)
        {
        }

        /// <summary>
        /// Helper method to get property safely with proper null checking
        /// </summary>
        private string GetProperty(SearchResult result, string propertyName)
        {
            // A property the directory did not return, or returned with no values, gives null.
            // With several values only the first is used.
            if (result.Properties.Contains(propertyName) && result.Properties[propertyName].Count > 0)
            {
                return result.Properties[propertyName][0]?.ToString();
            }
            return null;
        }

        /// <summary>
        /// Monitor a single server using WinRM, including IIS monitoring
        /// Designed for parallel execution with other servers
        /// </summary>
        private async Task<ServerMonitoringResult> MonitorSingleServerWinRM(ServerInfo server)
        {
            // Filled in before connecting, so an unreachable server still yields a row carrying
            // its identity and this time.
            var result = new ServerMonitoringResult
            {
                ServerGuid = server.ServerGuid,
                ServerName = server.Name,
                DNSHostName = server.DNSHostName,
                Timestamp = DateTime.Now
            };

            // CRITICAL VALIDATION
            if (string.IsNullOrEmpty(result.ServerGuid))
            {
                // A fresh random GUID differs on every tick, unlike the name-derived one assigned
                // when monitoring starts.
                Logger.LogError($"CRITICAL: ServerGuid is NULL for {server.Name}!");
                result.ServerGuid = Guid.NewGuid().ToString();
                Logger.LogWarning($"Generated temporary GUID: {result.ServerGuid}");
            }

            try
            {
                // Create secure credential
                var securePassword = new SecureString();
                // Rebuilt from domainPassword on every call. A null password makes this loop
                // throw, and the outer catch then reports the server offline with that error.
                foreach (char c in domainPassword)
                    securePassword.AppendChar(c);
                securePassword.MakeReadOnly();

                // Mechanisms are tried in this order, and the loop stops at the first that opens a
                // runspace and gets through collection. Any exception moves on to the next
                // mechanism. If none connects, the last exception's message becomes the result's
                // error.
                var authMethods = new[]
                {
            AuthenticationMechanism.Kerberos,
            AuthenticationMechanism.Negotiate,
            AuthenticationMechanism.Default
        };

                Exception lastException = null;
                bool connected = false;

                foreach (var authMethod in authMethods)
                {
                    try
                    {
                        PSCredential credential;
                        if (authMethod == AuthenticationMechanism.Kerberos)
                        {
                            // Kerberos uses the typed domain as the account's domain, for example
                            // CORP\admin.
                            credential = new PSCredential($@"{textBoxDomain.Text}\{domainUsername}", securePassword);
                        }
                        else
                        {
                            // Negotiate and Default put the target's name, up to its first dot, in
                            // front of the user name instead, which names an account local to that
                            // server: Name WEB01 gives WEB01\admin.
                            string username = server.Name?.Split('.')[0];
                            credential = new PSCredential($@"{username}\{domainUsername}", securePassword);
                        }

                        // Plain HTTP on 5985, the standard WinRM HTTP port. The DNS name is used
                        // when known, otherwise the short name.
                        string fqdn = server.DNSHostName ?? server.Name;
                        var winrmUri = new Uri($@"http://{fqdn}:5985/wsman");

                        // Per attempt, opening may take up to 5 s and each remote command up to 10
                        // s before timing out.
                        var connectionInfo = new WSManConnectionInfo(winrmUri)
                        {
                            Credential = credential,
                            AuthenticationMechanism = authMethod,
                            OperationTimeout = 10000,
                            OpenTimeout = 5000
                        };

                        using (var runspace = RunspaceFactory.CreateRunspace(connectionInfo))
                        {
                            // Opening runs on the thread pool. The awaits resume on the calling
                            // context, so when called from the timer this method continues on the
                            // UI thread, and the shared per-server dictionaries below are used
                            // from that one thread.
                            await Task.Run(() => runspace.Open());
                            result.IsOnline = true;
                            connected = true;

                            //Server is online - collect metrics

                            // 1️⃣ CPU & Memory - EVERY INTERVAL
                            await CollectCPUMemory(runspace, result);

                            // 2️⃣ Network & Disk I/O - EVERY 2nd INTERVAL
                            if (monitoringIterationCount % 2 == 0)
                            {
                                await CollectNetworkDiskIO(runspace, result, server);
                            }

                            // 3️⃣ Top Processes - EVERY 3rd INTERVAL
                            if (monitoringIterationCount % 3 == 0)
                            {
                                await CollectTopProcesses(runspace, result, server);
                            }

                            // 4️⃣ Disk Space - EVERY 40 SECONDS PER SERVER
                            string serverKey = server.ServerGuid ?? server.DNSHostName;
                            if (!lastDiskSpaceCheckPerServer.ContainsKey(serverKey))
                                lastDiskSpaceCheckPerServer[serverKey] = DateTime.MinValue;

                            // Example: with 3-second ticks, a server collected at tick 1 (about 3
                            // s) is skipped at tick 14 (39 s since) and collected again at tick 15
                            // (42 s since), provided no ticks are dropped.
                            if ((DateTime.Now - lastDiskSpaceCheckPerServer[serverKey]).TotalSeconds >= 40)
                            {
                                Logger.LogInfo($"Collecting disk space for {server.Name}");
                                await CollectDiskSpace(runspace, result, server);
                                // The stamp is written only after a collection that did not throw.
                                // A thrown error leaves the old stamp, so the check repeats on the
                                // next attempt.
                                lastDiskSpaceCheckPerServer[serverKey] = DateTime.Now;
                            }

                            // 5️⃣ Windows Services - EVERY 30 SECONDS
                            if (!lastServiceCheckPerServer.ContainsKey(serverKey))
                                lastServiceCheckPerServer[serverKey] = DateTime.MinValue;

                            if ((DateTime.Now - lastServiceCheckPerServer[serverKey]).TotalSeconds >= 30)
                            {
                                // Tracked per server with the same key as the disk dictionary,
                                // and set once this server's service list has been collected.
                                await CollectWindowsServices(runspace, result, server);
                                lastServiceCheckPerServer[serverKey] = DateTime.Now;
                            }

                            // 6️⃣ IIS MONITORING - EVERY INTERVAL (INTEGRATED)
                            await MonitorIISInstancesWinRM(server, result, connectionInfo, credential, authMethod);

                            // Leaving the loop here skips the remaining mechanisms, and the using
                            // block closes the runspace on the way out.
                            break; // ✅ Success
                        }
                    }
                    catch (Exception ex)
                    {
                        // An error thrown while collecting metrics, after the runspace opened,
                        // also lands here. The next mechanism then reconnects and collects again.
                        lastException = ex;
                        // Try next auth method
                    }
                }

                if (!connected)
                {
                    result.IsOnline = false;
                    // Example: "Connection failed: " followed by the message from the last attempt
                    // tried, the Default one.
                    result.Error = $"Connection failed: {lastException?.Message}";
                }
            }
            catch (Exception ex)
            {
                result.IsOnline = false;
                result.Error = ex.Message;
            }

            return result;
        }
       
        private async Task CollectCPUMemory(Runspace runspace, ServerMonitoringResult result)
        {
            // Two separate pipelines share the open runspace: one for processor time, one for
            // memory.
            using (PowerShell ps = PowerShell.Create())
            {
                ps.Runspace = runspace;
                // Get-Counter takes a single sample of total processor time, and CookedValue is
                // already a percentage.
                ps.AddScript("(Get-Counter '\\Processor(_Total)\\% Processor Time').CounterSamples[0].CookedValue");

                var output = await Task.Run(() => ps.Invoke());

                // Any error record, empty output or unparsable value leaves CPUUsage unset and
                // logs a warning. Example: 37.4567 is stored as 37.46.
                if (ps.Streams.Error.Count == 0 && output.Count > 0 &&
                    double.TryParse(output[0].ToString(), out double cpuUsage))
                {
                    result.CPUUsage = Math.Round(cpuUsage, 2);
                    Logger.LogInfo($"CPU Usage collected: {result.CPUUsage}%");
                }
                else
                {
                    Logger.LogWarning($"Failed to parse CPU usage");
                }

                ps.Commands.Clear();
            }

            using (PowerShell ps = PowerShell.Create())
            {
                ps.Runspace = runspace;
                // TotalVisibleMemorySize and FreePhysicalMemory are in kilobytes, so dividing by
                // 1024 gives MB. Example: 16,777,216 KB total and 4,194,304 KB free give 16384 MB
                // total, 4096 MB free, 12288 MB used and 75 percent.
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
                    }
                            ");

                var output = await Task.Run(() => ps.Invoke());

                // Without output, or with any error record, the memory fields stay unset, and
                // unlike the CPU step nothing is logged.
                if (ps.Streams.Error.Count == 0 && output.Count > 0)
                {
                    var mem = output[0];
                    double totalMB = Convert.ToDouble(mem.Properties["TotalMB"].Value);
                    double freeMB = Convert.ToDouble(mem.Properties["FreeMB"].Value);
                    double usedMB = Convert.ToDouble(mem.Properties["UsedMB"].Value);
                    double percent = Convert.ToDouble(mem.Properties["Percent"].Value);

                    // The MB figures are divided by 1024 again for GB, so 16384 MB becomes 16 GB.
                    // The percentage is stored as computed remotely.
                    result.TotalMemoryGB = Math.Round(totalMB / 1024, 2);
                    result.FreeMemoryGB = Math.Round(freeMB / 1024, 2);
                    result.UsedMemoryGB = Math.Round(usedMB / 1024, 2);
                    result.MemoryUsagePercent = percent;

                    Logger.LogInfo($"Memory: {result.MemoryUsagePercent}% used");
                }

                ps.Commands.Clear();
            }
        }

        private async Task CollectDiskSpace(Runspace runspace, ServerMonitoringResult result, ServerInfo server)
        {
            using (PowerShell ps = PowerShell.Create())
            {
                ps.Runspace = runspace;
                // DriveType=3 selects local fixed disks. Sizes come in bytes and are divided by
                // 1GB, and a zero-size drive reports 0 percent instead of dividing by zero.
                // Example: a 500 GB drive with 125 GB free gives 375 GB used and 75 percent.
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
                }
            }
        ");

                var output = await Task.Run(() => ps.Invoke());

                // Any error record discards the whole batch. Otherwise every returned disk becomes
                // one DiskSpaceUsage row.
                if (ps.Streams.Error.Count == 0)
                {
                    var diskSummaries = new List<string>();

                    foreach (var disk in output)
                    {
                        string driveName = disk.Members["DeviceID"].Value.ToString();
                        double usagePercent = Convert.ToDouble(disk.Members["UsedPercent"].Value);

                        // Builds the grid summary, joined below with commas, for example "C: 75%
                        // used, D: 40% used".
                        diskSummaries.Add($"{driveName} {usagePercent}% used");

                        result.DiskSpaceMetrics.Add(new DiskSpaceUsage
                        {
                            ServerGuid = server.ServerGuid,
                            DiskDriveName = driveName,
                            FullSizeGB = Convert.ToDouble(disk.Members["FullSizeGB"].Value),
                            UsedSpaceGB = Convert.ToDouble(disk.Members["UsedSpaceGB"].Value),
                            FreeSpaceGB = Convert.ToDouble(disk.Members["FreeSpaceGB"].Value),
                            UsedPercent = usagePercent,
                            Timestamp = DateTime.Now
                        });
                    }

                    result.DiskUsageInfo = string.Join(", ", diskSummaries);
                }

                ps.Commands.Clear();
            }
        }
        /// <summary>
        /// Collect disk I/O and network IO speeds
        /// </summary>
        private async Task CollectNetworkDiskIO(Runspace runspace, ServerMonitoringResult result, ServerInfo server)
        {
            // Disk I/O - Get READ and WRITE speeds per drive
            using (PowerShell ps = PowerShell.Create())
            {
                ps.Runspace = runspace;
                // One read and one write counter are requested per local fixed disk, then paired
                // again by the drive letter taken from each counter path. PowerShell's -match and
                // -like ignore case by default. Rates are bytes per second divided by 1MB, so
                // 5,242,880 B/s becomes 5 MB/s. Failures are turned into Write-Error, which fills
                // the error stream.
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
            }
        }
    }
}
catch {
    Write-Error ""Error: $_""
}
        ");

                var output = await Task.Run(() => ps.Invoke());

                // Errors are only logged here. Any objects that were still produced are processed
                // below.
                if (ps.Streams.Error.Count > 0)
                {
                    Logger.LogError($"PowerShell errors: {string.Join("; ", ps.Streams.Error.Select(e => e.ToString()))}");
                }

                Logger.LogInfo($"Disk IO Results Count: {output.Count}");

                if (output.Count > 0)
                {
                    foreach (var disk in output)
                    {
                        // A row that fails to convert is logged and skipped without losing the
                        // other drives.
                        try
                        {
                            string driveName = disk.Properties["DriveName"].Value?.ToString();
                            double readSpeed = Convert.ToDouble(disk.Properties["ReadMBps"].Value);
                            double writeSpeed = Convert.ToDouble(disk.Properties["WriteMBps"].Value);

                            // Rows without a drive name are left out.
                            if (!string.IsNullOrEmpty(driveName))
                            {
                                result.DiskIOMetrics.Add(new DiskIOPerformance
                                {
                                    ServerGuid = server.ServerGuid,
                                    DiskDriveName = driveName,
                                    IOReadSpeedMB = readSpeed,
                                    IOWriteSpeedMB = writeSpeed,
                                    Timestamp = DateTime.Now
                                });

                                Logger.LogInfo($"✓ {driveName} - Read: {readSpeed} MB/s, Write: {writeSpeed} MB/s");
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
                    Logger.LogWarning($"No disk IO data returned");
                }

                ps.Commands.Clear();
            }

            // Network I/O - Total input/output speeds (NO GROUPING BY INTERFACE)
            using (PowerShell ps = PowerShell.Create())
            {
                ps.Runspace = runspace;
                // Bytes per second are summed over every network interface instance except _Total,
                // then divided by 1MB. Example: 1,048,576 received and 524,288 sent give 1 MB
                // input, 0.5 MB output and 1.5 MB total. With SilentlyContinue, a failed counter
                // read produces no samples, so the object still comes back with zeros.
                ps.AddScript(@"
$networkCounters = Get-Counter '\Network Interface(*)\Bytes Received/sec', '\Network Interface(*)\Bytes Sent/sec' -ErrorAction SilentlyContinue
$totalReceived = 0
$totalSent = 0
foreach ($sample in $networkCounters.CounterSamples) {
    if ($sample.Path -like '*Bytes Received/sec*' -and $sample.InstanceName -ne '_Total') {
        $totalReceived += $sample.CookedValue
    }
    elseif ($sample.Path -like '*Bytes Sent/sec*' -and $sample.InstanceName -ne '_Total') {
        $totalSent += $sample.CookedValue
    }
}
[pscustomobject]@{
    InputSpeedMB = [math]::Round($totalReceived / 1MB, 2)
    OutputSpeedMB = [math]::Round($totalSent / 1MB, 2)
    TotalSpeedMB = [math]::Round(($totalReceived + $totalSent) / 1MB, 2)
}
        ");

                var output = await Task.Run(() => ps.Invoke());

                // Only the first object is read, and NetworkIOMetrics is replaced rather than
                // appended to.
                if (ps.Streams.Error.Count == 0 && output.Count > 0)
                {
                    var net = output[0];
                    result.NetworkIOMetrics = new NetworkIOPerformance
                    {
                        ServerGuid = server.ServerGuid,
                        InputSpeedMB = Convert.ToDouble(net.Properties["InputSpeedMB"].Value),
                        OutputSpeedMB = Convert.ToDouble(net.Properties["OutputSpeedMB"].Value),
                        TotalSpeedMB = Convert.ToDouble(net.Properties["TotalSpeedMB"].Value),
                        Timestamp = DateTime.Now
                    };
                }

                ps.Commands.Clear();
            }
        }


        /// <summary>
        /// Collect top processes
        /// </summary>
        private async Task CollectTopProcesses(Runspace runspace, ServerMonitoringResult result, ServerInfo server)
        {
            // Get CPU usage
            using (PowerShell ps = PowerShell.Create())
            {
                ps.Runspace = runspace;
                // Formatted per-process processor time is summed over all logical processors, so
                // it is divided by their count: 200 on an 8-thread machine becomes 25 percent.
                // Memory share is working set over physical memory, so 2 GB on a 16 GB server is
                // 12.5 percent. The ten highest by CPU are kept. DiskPercent here works out to I/O
                // in MB per second, so 3,145,728 B/s gives 3, and NetworkMB is set to 0 in the
                // script.
                ps.AddScript(@"
                    $totalMemoryGB = (Get-CimInstance Win32_ComputerSystem).TotalPhysicalMemory / 1GB
                    $logicalProcessors = (Get-CimInstance Win32_Processor).NumberOfLogicalProcessors
                    $processes = Get-CimInstance Win32_PerfFormattedData_PerfProc_Process |
                    Where-Object { $_.Name -ne '_Total' -and $_.Name -ne 'Idle' } |
                    Select-Object Name,
                    @{Name='CPUPercent'; Expression={[math]::Round($_.PercentProcessorTime / $logicalProcessors, 2)}},
                    @{Name='DiskIOBytesPerSec'; Expression={$_.IODataBytesPerSec}},
                    @{Name='WorkingSetMB'; Expression={$_.WorkingSet / 1MB}},
                    @{Name='MemoryPercent'; Expression={[math]::Round(($_.WorkingSet / 1GB) / $totalMemoryGB * 100, 2)}}
            
                    $processes | Sort-Object CPUPercent -Descending | Select-Object -First 10 |
                    ForEach-Object {
                        $diskPercent = if ($_.DiskIOBytesPerSec -gt 0) {
                            [math]::Round(($_.DiskIOBytesPerSec / 1MB) * 100 / 100, 2)
                        } else { 0 }
                        [pscustomobject]@{
                            ProcessName = $_.Name
                            CPUPercent = $_.CPUPercent
                            DiskPercent = $diskPercent
                            MemoryPercent = $_.MemoryPercent
                            NetworkMB = 0
                        }
                    }
                ");

                var output = await Task.Run(() => ps.Invoke());

                // Any error record discards the CPU-ranked list for this pass.
                if (ps.Streams.Error.Count == 0)
                {
                    foreach (var proc in output)
                    {
                        result.TopCPUProcesses.Add(new ProcessPerformance
                        {
                            ServerGuid = server.ServerGuid,
                            ProcessName = proc.Members["ProcessName"].Value.ToString(),
                            CPU_UsagePercent = Convert.ToDouble(proc.Members["CPUPercent"].Value),
                            Disk_UsagePercent = Convert.ToDouble(proc.Members["DiskPercent"].Value),
                            Memory_UsagePercent = Convert.ToDouble(proc.Members["MemoryPercent"].Value),
                            NetworkUsageMB = Convert.ToDouble(proc.Members["NetworkMB"].Value),
                            Timestamp = DateTime.Now
                        });
                    }
                }

                ps.Commands.Clear();
            }

            // Get Memory usage
            using (PowerShell ps = PowerShell.Create())
            {
                ps.Runspace = runspace;
                // Computes the same figures, ranked by memory share this time. Here DiskPercent is
                // MB per second times 100, so 3 MB/s gives 300. The error stream is not consulted
                // for this list, so whatever objects came back are used.
                ps.AddScript(@"
                    $totalMemoryGB = (Get-CimInstance Win32_ComputerSystem).TotalPhysicalMemory / 1GB
                    $logicalProcessors = (Get-CimInstance Win32_Processor).NumberOfLogicalProcessors

                    Get-CimInstance Win32_PerfFormattedData_PerfProc_Process |
                    Where-Object { $_.Name -ne '_Total' -and $_.Name -ne 'Idle' } |
                    Select-Object Name,
                    @{Name='CPUPercent'; Expression={[math]::Round($_.PercentProcessorTime / $logicalProcessors, 2)}},
                    @{Name='DiskPercent'; Expression={[math]::Round(($_.IODataBytesPerSec / 1MB) * 100, 2)}},
                    @{Name='MemoryPercent'; Expression={[math]::Round(($_.WorkingSet / 1GB) / $totalMemoryGB * 100, 2)}} |
                    Sort-Object MemoryPercent -Descending | Select-Object -First 10 |
                    ForEach-Object {
                        [pscustomobject]@{
                            ProcessName = $_.Name
                            CPUPercent = $_.CPUPercent
                            DiskPercent = $_.DiskPercent
                            MemoryPercent = $_.MemoryPercent
                            NetworkMB = 0
                        }
                    }
                ");

                var output = await Task.Run(() => ps.Invoke());

                foreach (var proc in output)
                {
                    result.TopMemoryProcesses.Add(new ProcessPerformance
                    {
                        ServerGuid = server.ServerGuid,
                        ProcessName = proc.Members["ProcessName"].Value.ToString(),
                        CPU_UsagePercent = Convert.ToDouble(proc.Members["CPUPercent"].Value),
                        Disk_UsagePercent = Convert.ToDouble(proc.Members["DiskPercent"].Value),
                        Memory_UsagePercent = Convert.ToDouble(proc.Members["MemoryPercent"].Value),
                        NetworkUsageMB = Convert.ToDouble(proc.Members["NetworkMB"].Value ?? 0),
                        Timestamp = DateTime.Now
                    });
                }

                Logger.LogInfo($"✓ Collected {output.Count} memory processes");
            }
        }

        /// <summary>
        /// Collect Windows services with enhanced error detection
        /// </summary>
        private async Task CollectWindowsServices(Runspace runspace, ServerMonitoringResult result, ServerInfo server)
        {
            using (PowerShell ps = PowerShell.Create())
            {
                ps.Runspace = runspace;
                // Status and StartType are turned into text remotely, so the comparisons below
                // work on names such as Running, Stopped, Automatic, Manual and Disabled.
                ps.AddScript(@"
            Get-Service | Select-Object Name, DisplayName, Status, StartType |
            ForEach-Object {
                [pscustomobject]@{
                    ServiceName = $_.Name
                    DisplayName = $_.DisplayName
                    Status = $_.Status.ToString()
                    StartupType = $_.StartType.ToString()
                }
            }
        ");

                var output = await Task.Run(() => ps.Invoke());

                // An error record from Get-Service drops the whole list for this pass, and the
                // caller still renews the 30-second stamp afterwards.
                if (ps.Streams.Error.Count == 0)
                {
                    foreach (var service in output)
                    {
                        string serviceName = service.Members["ServiceName"].Value.ToString();
                        string displayName = service.Members["DisplayName"].Value?.ToString() ?? serviceName;
                        string status = service.Members["Status"].Value.ToString();
                        string startupType = service.Members["StartupType"].Value.ToString();

                        // Detect service errors
                        string errorInfo = null;
                        // Automatic services that are not running are flagged first, with the
                        // service named. Other stopped services that are not Disabled get a
                        // shorter note. Example: Automatic and Stopped takes the first branch,
                        // Manual and Stopped the second, and Disabled and Stopped neither.
                        if (status != "Running" && startupType == "Automatic")
                        {
                            errorInfo = $"Service '{displayName}' is set to Automatic but is currently {status}";
                        }
                        else if (status == "Stopped" && startupType != "Disabled")
                        {
                            errorInfo = $"Service is stopped (Startup Type: {startupType})";
                        }

                        // Every service is recorded, flagged or not, and ErrorInfo stays null for
                        // the unflagged ones.
                        result.WindowsServices.Add(new WindowsServiceStatus
                        {
                            ServerGuid = server.ServerGuid,
                            ServiceName = serviceName,
                            DisplayName = displayName,
                            Status = status,
                            StartupType = startupType,
                            ErrorInfo = errorInfo,
                            Timestamp = DateTime.Now
                        });
                    }
                }

                ps.Commands.Clear();
            }
        }
        /// <summary>
        /// Monitor IIS instances via WinRM with proper error handling
        /// </summary>
        private async Task MonitorIISInstancesWinRM(ServerInfo server, ServerMonitoringResult result,
    WSManConnectionInfo connectionInfo, PSCredential credential, AuthenticationMechanism authMethod)
        {
            try
            {
                // Opens a second runspace of its own from the same connection settings, blocking
                // until it opens, and closes it when the IIS work ends. The metrics runspace stays
                // open meanwhile.
                using (Runspace runspace = RunspaceFactory.CreateRunspace(connectionInfo))
                {
                    runspace.Open();

                    // ✅ STEP 1: Check if IIS is installed on this server
                    bool isIISInstalled = await CheckIISInstalledWinRM(server, runspace);
                    // Not finding IIS is an ordinary outcome. The result is marked unconfigured
                    // with an explanatory message, and no IIS rows are added.
                    if (!isIISInstalled)
                    {
                        Logger.LogInfo($"IIS is not installed or not accessible on server {server.Name}. Skipping IIS monitoring.");
                        result.IsIISConfigured = false;
                        result.IISConfigError = "IIS is not installed on this server";
                        return; // ✅ Skip IIS monitoring for this server
                    }

                    // ✅ IIS is installed - proceed with monitoring
                    result.IsIISConfigured = true;
                    Logger.LogInfo($"IIS detected on server {server.Name}. Starting IIS monitoring...");

                    Logger.LogInfo($"Monitoring IIS Application Pools on {server.Name}");
                    await MonitorIISApplicationPoolsWinRM(server, result, runspace);

                    Logger.LogInfo($"Monitoring IIS Sites on {server.Name}");
                    await MonitorIISSitesWinRM(server, result, runspace);

                    Logger.LogInfo($"IIS monitoring completed for server {server.Name}. " +
                        $"Application Pools: {result.IISInstances.Count(x => x.Category == "ApplicationPool")}, " +
                        $"Sites: {result.IISInstances.Count(x => x.Category == "Site")}");
                }
            }
            catch (Exception ex)
            {
                // Reached mainly when the second runspace cannot open, since the detection, pool
                // and site steps catch their own errors. The result is then marked unconfigured
                // with that message. The exception does not reach the connection loop, so the
                // server stays online with its other metrics.
                Logger.LogError($"Error in IIS monitoring orchestration for {server.Name}: {ex.Message}");
                // ✅ Don't add any IIS instances on error - just mark as not configured
                result.IsIISConfigured = false;
                result.IISConfigError = ex.Message;
            }
        }

        /// <summary>
        /// Check if IIS is installed on the server via WinRM
        /// ✅ ROBUST VERSION - Tries multiple detection methods with detailed logging
        /// </summary>
        private async Task<bool> CheckIISInstalledWinRM(ServerInfo server, Runspace runspace)
        {
            // Five probes run one after another, each in its own pipeline, and the first to print
            // TRUE ends the search. Each script catches its own errors and prints FALSE, so one
            // failed probe does not stop the next.
            try
            {
                // ✅ Method 1: Check if W3SVC service exists (most reliable)
                Logger.LogInfo($"[DIAGNOSTIC] Checking IIS on {server.Name} - Method 1: W3SVC Service");
                using (PowerShell ps = PowerShell.Create())
                {
                    ps.Runspace = runspace;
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

                    var output = await Task.Run(() => ps.Invoke());
                    Logger.LogInfo($"[DIAGNOSTIC] Method 1 Raw Results Count: {output.Count}");

                    foreach (var item in output)
                    {
                        if (item != null)
                        {
                            // Output is trimmed and upper-cased before the compare, so "true" or "
                            // TRUE " also count.
                            string strValue = item.ToString().Trim().ToUpper();
                            Logger.LogInfo($"[DIAGNOSTIC] Method 1 Output: '{strValue}'");

                            if (strValue == "TRUE")
                            {
                                Logger.LogInfo($"✓ IIS FOUND on {server.Name}: W3SVC Service detected");
                                return true;
                            }
                        }
                    }
                }

                // ✅ Method 2: Check for IIS paths
                Logger.LogInfo($"[DIAGNOSTIC] Checking IIS on {server.Name} - Method 2: IIS Paths");
                using (PowerShell ps = PowerShell.Create())
                {
                    ps.Runspace = runspace;
                    // These paths are tested on the remote server's own C: drive.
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

                    var output = await Task.Run(() => ps.Invoke());
                    Logger.LogInfo($"[DIAGNOSTIC] Method 2 Raw Results Count: {output.Count}");

                    foreach (var item in output)
                    {
                        if (item != null)
                        {
                            string strValue = item.ToString().Trim().ToUpper();
                            Logger.LogInfo($"[DIAGNOSTIC] Method 2 Output: '{strValue}'");

                            if (strValue == "TRUE")
                            {
                                Logger.LogInfo($"✓ IIS FOUND on {server.Name}: IIS paths detected");
                                return true;
                            }
                        }
                    }
                }

                // ✅ Method 3: Check for WebAdministration module
                Logger.LogInfo($"[DIAGNOSTIC] Checking IIS on {server.Name} - Method 3: WebAdministration Module");
                using (PowerShell ps = PowerShell.Create())
                {
                    ps.Runspace = runspace;
                    // The module loading at all is taken as evidence of IIS.
                    ps.AddScript(@"
                try {
                    Import-Module WebAdministration -ErrorAction Stop
                    Write-Output 'TRUE'
                }
                catch {
                    Write-Output 'FALSE'
                }
            ");

                    var output = await Task.Run(() => ps.Invoke());
                    Logger.LogInfo($"[DIAGNOSTIC] Method 3 Raw Results Count: {output.Count}");

                    foreach (var item in output)
                    {
                        if (item != null)
                        {
                            string strValue = item.ToString().Trim().ToUpper();
                            Logger.LogInfo($"[DIAGNOSTIC] Method 3 Output: '{strValue}'");

                            if (strValue == "TRUE")
                            {
                                Logger.LogInfo($"✓ IIS FOUND on {server.Name}: WebAdministration Module accessible");
                                return true;
                            }
                        }
                    }
                }

                // ✅ Method 4: Check for IIS WMI class
                Logger.LogInfo($"[DIAGNOSTIC] Checking IIS on {server.Name} - Method 4: WMI Query");
                using (PowerShell ps = PowerShell.Create())
                {
                    ps.Runspace = runspace;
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

                    var output = await Task.Run(() => ps.Invoke());
                    Logger.LogInfo($"[DIAGNOSTIC] Method 4 Raw Results Count: {output.Count}");

                    foreach (var item in output)
                    {
                        if (item != null)
                        {
                            string strValue = item.ToString().Trim().ToUpper();
                            Logger.LogInfo($"[DIAGNOSTIC] Method 4 Output: '{strValue}'");

                            if (strValue == "TRUE")
                            {
                                Logger.LogInfo($"✓ IIS FOUND on {server.Name}: WMI IIS objects detected");
                                return true;
                            }
                        }
                    }
                }

                // ✅ Method 5: Check for Get-WindowsFeature (Windows Server)
                Logger.LogInfo($"[DIAGNOSTIC] Checking IIS on {server.Name} - Method 5: Get-WindowsFeature");
                using (PowerShell ps = PowerShell.Create())
                {
                    ps.Runspace = runspace;
                    // If the command is missing or the feature lookup fails, the catch or the else
                    // branch prints FALSE.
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

                    var output = await Task.Run(() => ps.Invoke());
                    Logger.LogInfo($"[DIAGNOSTIC] Method 5 Raw Results Count: {output.Count}");

                    foreach (var item in output)
                    {
                        if (item != null)
                        {
                            string strValue = item.ToString().Trim().ToUpper();
                            Logger.LogInfo($"[DIAGNOSTIC] Method 5 Output: '{strValue}'");

                            if (strValue == "TRUE")
                            {
                                Logger.LogInfo($"✓ IIS FOUND on {server.Name}: Web-Server feature installed");
                                return true;
                            }
                        }
                    }
                }

                // ❌ If we reach here, IIS was not detected
                Logger.LogWarning($"✗ IIS NOT FOUND on {server.Name}: All detection methods failed");
                // False comes back only after all five probes, and the caller then skips pools and
                // sites.
                return false;
            }
            catch (Exception ex)
            {
                Logger.LogError($"[DIAGNOSTIC] Exception: {ex.Message}");
                // An exception outside the probe scripts, such as a failing runspace, also counts
                // as IIS not found.
                return false;
            }
        }
        /// <summary>
        /// Monitor IIS Application Pools via WinRM - NO FAKE FALLBACK
        /// </summary>
        private async Task MonitorIISApplicationPoolsWinRM(ServerInfo server, ServerMonitoringResult result, Runspace runspace)
        {
            try
            {
                // CRITICAL: Validate runspace is open
                if (runspace == null || runspace.RunspaceStateInfo.State != RunspaceState.Opened)
                {
                    // Returning without rows leaves IsIISConfigured as the caller set it, true.
                    Logger.LogError($"Runspace not open for IIS AppPools monitoring on {server.Name}");
                    return;
                }

                using (PowerShell ps = PowerShell.Create())
                {
                    ps.Runspace = runspace;
                    // Loads WebAdministration, reads every pool with Get-IISAppPool and flattens
                    // each into plain fields. On failure it writes an error record and emits an
                    // empty array, so the C# side sees the error but no rows.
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

                    var results = await Task.Run(() => ps.Invoke());

                    // Check for PowerShell errors
                    if (ps.Streams.Error.Count > 0)
                    {
                        // Errors are logged but do not stop processing, and any rows returned
                        // alongside them are still used.
                        string errors = string.Join("; ", ps.Streams.Error.Select(e => e.ToString()));
                        Logger.LogError($"PowerShell errors retrieving IIS AppPools from {server.Name}: {errors}");
                    }

                    // Process results
                    foreach (var psObj in results)
                    {
                        if (psObj == null)
                        {
                            Logger.LogWarning($"Unexpected object type in IIS AppPool results for {server.Name}");
                            continue;
                        }

                        try
                        {
                            // A missing name or status becomes "Unknown", and every collected row
                            // carries IsIISConfigured = 1.
                            var iisInstance = new IISInstanceMonitoring
                            {
                                ServerGUID = server.ServerGuid,
                                Name = psObj.Members["Name"]?.Value?.ToString() ?? "Unknown",
                                Status = psObj.Members["Status"]?.Value?.ToString() ?? "Unknown",
                                Category = "ApplicationPool",
                                StartMode = psObj.Members["StartMode"]?.Value?.ToString(),
                                ManagedPipelineMode = psObj.Members["ManagedPipelineMode"]?.Value?.ToString(),
                                RuntimeVersion = psObj.Members["RuntimeVersion"]?.Value?.ToString(),
                                IsIISConfigured = 1,
                                Timestamp = DateTime.Now
                            };

                            // Determine health status
                            if (iisInstance.Status.Equals("Started", StringComparison.OrdinalIgnoreCase))
                            {
                                // Compared without case: Started maps to Healthy, Stopped to
                                // Degraded with a note, and anything else, such as Starting or
                                // Stopping, to Unknown with the raw status in ErrorInfo.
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
                            // A pool row that fails to build is logged and skipped, and the other
                            // pools are still added.
                            Logger.LogError($"Error processing IIS AppPool data from {server.Name}: {ex.Message}");
                        }
                    }

                    Logger.LogInfo($"Retrieved {results.Count} IIS Application Pools from server {server.Name}");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error monitoring IIS Application Pools on {server.Name}: {ex.Message}");
                // CRITICAL: Do NOT add fake data
            }
        }

        /// <summary>
        /// Monitor IIS Sites via WinRM - NO FAKE FALLBACK
        /// </summary>
        private async Task MonitorIISSitesWinRM(ServerInfo server, ServerMonitoringResult result, Runspace runspace)
        {
            try
            {
                // CRITICAL: Validate runspace is open
                if (runspace == null || runspace.RunspaceStateInfo.State != RunspaceState.Opened)
                {
                    Logger.LogError($"Runspace not open for IIS Sites monitoring on {server.Name}");
                    return;
                }

                using (PowerShell ps = PowerShell.Create())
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

                    var results = await Task.Run(() => ps.Invoke());

                    // Check for PowerShell errors
                    if (ps.Streams.Error.Count > 0)
                    {
                        string errors = string.Join("; ", ps.Streams.Error.Select(e => e.ToString()));
                        Logger.LogError($"PowerShell errors retrieving IIS Sites from {server.Name}: {errors}");
                    }

                    // Process results
                    foreach (var psObj in results)
                    {
                        if (psObj == null)
                        {
                            continue;
                        }

                        try
                        {
                            // The site's physical path is stored in the State field, and the
                            // joined bindings in Binding.
                            var iisInstance = new IISInstanceMonitoring
                            {
                                ServerGUID = server.ServerGuid,
                                Name = psObj.Properties["Name"]?.Value?.ToString() ?? "Unknown",
                                Status = psObj.Properties["Status"]?.Value?.ToString() ?? "Unknown",
                                Category = "Site",
                                Binding = psObj.Properties["Bindings"]?.Value?.ToString(),
                                State = psObj.Properties["PhysicalPath"]?.Value?.ToString(),
                                IsIISConfigured = 1,
                                Timestamp = DateTime.Now
                            };

                            // Determine health status
                            if (iisInstance.Status.Equals("Started", StringComparison.OrdinalIgnoreCase))
                            {
                                // Same health rules as for pools, with "Site" in the notes.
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

                    Logger.LogInfo($"Retrieved {results.Count} IIS Sites from server {server.Name}");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error monitoring IIS Sites on {server.Name}: {ex.Message}");
                // CRITICAL: Do NOT add fake data
            }
        }


        /// <summary>
        /// Generate deterministic GUID for servers
        /// </summary>
        private string GenerateDeterministicGuid(string dnsHostname)
        {
            // MD5 yields exactly 16 bytes, the size the Guid byte-array constructor needs. So the
            // lower-cased UTF-8 name always maps to the same GUID, and names differing only in
            // case give one value. A null name throws at ToLower; callers pass DNSHostName or,
            // when that is null, Name.
            using (var md5 = MD5.Create())
            {
                byte[] inputBytes = Encoding.UTF8.GetBytes(dnsHostname.ToLower());
                byte[] hashBytes = md5.ComputeHash(inputBytes);
                var guid = new Guid(hashBytes);
                // Returned as 32 hex digits grouped with hyphens.
                return guid.ToString();
            }
        }

        /// <summary>
        /// Display monitoring results in DataGridView
        /// </summary>
        private void DisplayMonitoringResults(List<ServerMonitoringResult> results)
        {
            // A new binding source on each call replaces the grid's rows with this tick's results,
            // sorted by server name. With automatic column generation, the columns follow the
            // public properties of ServerMonitoringResult.
            var bindingSource = new BindingSource();
            bindingSource.DataSource = results.OrderBy(r => r.ServerName).ToList();
            dataGridViewResults.DataSource = bindingSource;
        }

    }
}
