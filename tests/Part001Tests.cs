using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DomainServerMonitoringSQLiteWinRM_W;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Part 001: its four unattended modes run as the built program (a copy of the exe with its own config pointing at
    /// the fixture's database; alert mail to an SMTP listener of the test), its window on an Xvfb display started by the
    /// test, the ServiceNow client against the ServiceNow stand-in, and the data-layer rules the jobs rest on. Assumes
    /// SqlServerFixture (ConnectionString, Exec, RepoRoot), the 001 assembly referenced by this project, Xvfb on PATH and
    /// the ServiceNow stand-in built at stubs/ServiceNowStandIn/bin/Debug.
    /// </summary>
    [Collection("sql")]
    public class Part001Tests : IDisposable
    {
        private readonly SqlServerFixture db;
        private readonly SqlConnectionStringBuilder sql;
        private Process serviceNow;
        private string serviceNowUrl;

        public Part001Tests(SqlServerFixture db)
        {
            this.db = db;
            sql = new SqlConnectionStringBuilder(db.ConnectionString);
        }

        public void Dispose()
        {
            // Only started in ServiceNow tests, so it is null elsewhere.
            if (serviceNow != null && !serviceNow.HasExited)
            {
                serviceNow.Kill();
            }
        }

        // ---------------------------------------------------------------- the four modes, as the program runs them

        [Fact]
        public void Scheduled_mode_without_auto_discovery_runs_to_its_end()
        {
            // A duration of 0 minutes means no monitoring cycles run.
            var run = RunMode("scheduled", ("AutoDiscoverServers", "false"), ("MonitoringDurationMinutes", "0"));
            Assert.True(run.ExitCode == 0, run.Log);
            Assert.Contains("SQL Server connection successful", run.Log);
            Assert.Contains("Monitoring cycle completed: 0 cycles executed", run.Log);
        }

        [Fact]
        public void Scheduled_mode_fails_the_run_when_the_domain_cannot_be_searched()
        {
            // A domain name pointing at a closed local port makes discovery fail, and the run must
            // exit with code 1 even though SQL Server connected.
            var run = RunMode("scheduled", ("DomainName", "127.0.0.1:" + FreePort()), ("MonitoringDurationMinutes", "0"));
            Assert.Equal(1, run.ExitCode);
            Assert.Contains("SQL Server connection successful", run.Log);
            Assert.Contains("Failed to discover domain servers", run.Log);
        }

        [Fact]
        public void Alert_email_sender_mails_a_crossed_threshold_once_through_the_SMTP_route()
        {
            // A unique host name lets the subject assertion match this server's alert only.
            string guid = Guid.NewGuid().ToString(), host = "mail-" + guid.Substring(0, 8) + ".corp.example";
            db.Exec("insert into MonitoredServers (ServerGuid, Name, DNSHostName, IPAddress) values (@g, 'MAIL01', @h, '10.0.0.9')", "@g", guid, "@h", host);
            using (var conn = new SqlConnection(db.ConnectionString))
            using (var cmd = new SqlCommand("usp_get_set_win_Server_Alert_Threshold_Settings", conn) { CommandType = CommandType.StoredProcedure })
            {
                // as Servers_Create_Alert.save_alert_settings stores a CPU threshold: 80 % over 5 minutes
                foreach (var (name, value) in new (string, object)[] { ("@action_type", "UPD"), ("@ServerGuid", guid), ("@CategoryType", "CPU"), ("@IsRequired", 1), ("@ThresholdLimit_Primary", "80"), ("@ThresholdLimit1_Secondary", "5") })
                {
                    cmd.Parameters.AddWithValue(name, value);
                }
                conn.Open();
                cmd.ExecuteNonQuery();
            }
            // Two CPU samples from the last two minutes, both above the 80 % threshold. The mail
            // is expected to show 98.5, the higher of the two.
            db.Exec("insert into Srvr_Monitoring_Results (ServerGuid, ServerName, IsOnline, CPUUsage, Timestamp) values (@g, 'MAIL01', 1, 96, dateadd(minute, -2, getdate())), (@g, 'MAIL01', 1, 98.5, dateadd(minute, -1, getdate()))", "@g", guid);
            // This turns the samples into alert session rows, which alert_email_sender then mails.
            db.Exec("exec USP_ORCHESTRATE_SERVER_ALERTING_CHECKS");

            var smtp = new TcpListener(IPAddress.Loopback, 0);
            smtp.Start();
            var mails = new List<string>();
            new Thread(() => ServeSmtp(smtp, mails)) { IsBackground = true }.Start();
            // PASS is encrypted with CryptoEngine.CredentialKey, the same key CopyProgram writes
            // as SqlPlanner.CredentialKey, so the program can decrypt it.
            var settings = new[] { ("EMAILSETTING", "DEFAULT_OR_PUBLIC", "PUBLIC"), ("EMAILSETTING", "SMTP", "127.0.0.1"), ("EMAILSETTING", "PORT", ((IPEndPoint)smtp.LocalEndpoint).Port.ToString()),
                ("EMAILSETTING", "SSL_REQUIRED", "0"), ("EMAILSETTING", "USER", "alerts@corp.example"), ("EMAILSETTING", "PASS", MySQLBackupWebApp.CryptoEngine.Encrypt("smtp-secret", MySQLBackupWebApp.CryptoEngine.CredentialKey)),
                ("OS_SERVERS_EMAIL_RECEIPIENT", "SERVER_ADMIN_FIRST_LEVEL_ESCALATION", "ops1@corp.example;ops2@corp.example") };
            // The current values are captured before they are overwritten, because
            // ApplicationConfiguration is shared with the other tests in the collection. The
            // finally block writes them back.
            var before = settings.Select(s => db.Exec("select Val from ApplicationConfiguration where ParameterDetails = @p and Keys = @k", "@p", s.Item1, "@k", s.Item2)).ToList();
            try
            {
                foreach (var (p, k, v) in settings)
                {
                    db.Exec("update ApplicationConfiguration set Val = @v where ParameterDetails = @p and Keys = @k", "@p", p, "@k", k, "@v", v);
                }

                var first = RunMode("alert_email_sender");
                var second = RunMode("alert_email_sender");

                Assert.True(first.ExitCode == 0 && second.ExitCode == 0, first.Log + second.Log);
                // Two runs but exactly one mail: the alert recorded as sent by the first run must
                // not be mailed again by the second.
                string mail = Assert.Single(mails);
                Assert.Contains("RCPT TO:<ops1@corp.example>", mail);
                Assert.Contains("RCPT TO:<ops2@corp.example>", mail);
                Assert.Contains("Subject: Critical - CPU Alert Detected  At server: " + host, mail);
                Assert.Contains("CRITICAL: High CPU Utilization", mail);
                Assert.Contains("<td>98.5</td>", mail);
                // The first run must also have stamped Email_Sent_Until for this server and
                // category, which is what holds back the second run.
                Assert.NotEqual(DBNull.Value, db.Exec("select Email_Sent_Until from Win_Server_Alert_Email_Sent where ServerGuid = @g and ThresholdCategoryName = 'CPU'", "@g", guid));
            }
            finally
            {
                smtp.Stop();
                for (int i = 0; i < settings.Length; i++)
                {
                    db.Exec("update ApplicationConfiguration set Val = @v where ParameterDetails = @p and Keys = @k", "@p", settings[i].Item1, "@k", settings[i].Item2, "@v", before[i]);
                }
            }
        }

        [Fact]
        public void The_window_connects_SQL_Server_discovers_servers_and_shows_each_ticks_results()
        {
            int ldapPort = FreePort();
            string ldapData = Path.Combine(Path.GetTempPath(), "backend-tests", "ldap-" + ldapPort);
            WebAppFixture.Run("sh", $"\"{Path.Combine(SqlServerFixture.RepoRoot, "stubs", "ActiveDirectoryLdap", "start.sh")}\" {ldapPort} \"{ldapData}\"");
            // The window starts with UseSqlServer false, so checking the box in the window is what
            // turns it on and saves True.
            string dir = CopyProgram(("UseSqlServer", "false"), ("DomainName", "127.0.0.1:" + ldapPort), ("MonitoringDurationMinutes", "5"));
            string config = Path.Combine(dir, Path.GetFileName(typeof(SqlServerDataAccess).Assembly.Location) + ".config");
            var xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp -screen 0 1024x768x24") { UseShellExecute = false, RedirectStandardOutput = true });
            // The window runs in a separate application domain whose ConfigurationFile is the
            // copied program's config, so the form reads that file and its saved SQL settings land
            // there, where the assertions below read them back.
            AppDomain domain = AppDomain.CreateDomain("window", null, new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(GetType().Assembly.Location), ConfigurationFile = config });
            try
            {
                // With -displayfd 1, Xvfb writes its display number to stdout once it is ready, so
                // this ReadLine also waits for the server to come up.
                string display = ":" + xvfb.StandardOutput.ReadLine();
                // WindowDriver derives from MarshalByRefObject, so this call runs inside the new
                // domain and only the returned string array crosses back.
                var driver = (WindowDriver)domain.CreateInstanceFromAndUnwrap(GetType().Assembly.Location, typeof(WindowDriver).FullName);
                string[] seen = driver.ConnectDiscoverAndMonitor(display, dir, sql.DataSource, sql.InitialCatalog);

                Assert.Contains("Button 'Discover Servers' enabled", seen[0]);
                Assert.Contains("CheckBox '\u2713 SQL Server Connected' enabled", seen[0]);
                string saved = File.ReadAllText(config);
                foreach (var (key, value) in new[] { ("UseSqlServer", "True"), ("SqlServer", sql.DataSource), ("SqlDatabase", sql.InitialCatalog), ("SqlUsername", sql.UserID), ("SqlPassword", sql.Password) })
                {
                    Assert.Contains($"<add key=\"{key}\" value=\"{value}\" />", saved);
                }
                // The first tick's results, one row per selected server (the workstation is not listed): offline, with the WinRM error.
                Assert.Equal(new[] { "APP01 False", "WEB01 False" }, seen.Skip(1).Select(r => string.Join(" ", r.Split(' ').Take(2))));
                Assert.All(seen.Skip(1), r => Assert.Contains(" False Connection failed: ", r));
            }
            finally
            {
                // The domain is unloaded before Xvfb is killed, so the form is torn down while its
                // display still exists.
                AppDomain.Unload(domain);
                xvfb.Kill();
                // slapd is stopped through the pid file it wrote in its data folder.
                Process.Start("kill", File.ReadAllText(Path.Combine(ldapData, "slapd.pid")).Trim()).WaitForExit();
            }
        }

        [Fact]
        public void Event_log_mode_reads_only_the_active_selected_servers_and_finds_them_offline()
        {
            // Random names keep these rows apart from those of other tests and earlier runs.
            string active = "evt-" + Guid.NewGuid().ToString("N").Substring(0, 8), inactive = "evt-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            foreach (var (name, isActive) in new[] { (active, true), (inactive, false) })
            {
                db.Exec("insert into SelectedServers_ToMonitor_EventLog (ServerGuid, ServerName, DNSHostName, IsActive) values (@g, @n, @d, @a)",
                    "@g", Guid.NewGuid().ToString(), "@n", name, "@d", name + ".corp.example", "@a", isActive);
            }

            var run = RunMode("event_log_mon_scheduled");

            Assert.True(run.ExitCode == 0, run.Log);
            Assert.Contains("Connecting to remote server " + active + ".corp.example failed", run.Log);
            // The inactive server must not be contacted at all, so its name never appears in the
            // log.
            Assert.DoesNotContain(inactive, run.Log);
            // Nothing is stored for a server that could not be reached.
            Assert.Equal(0, db.Exec("select count(*) from EventLogMonitoring where ComputerName = @n", "@n", active));
        }

        [Fact]
        public void Alert_email_that_could_not_be_sent_is_not_marked_sent_and_goes_out_on_the_next_run()
        {
            string guid = Guid.NewGuid().ToString(), host = "retry-" + guid.Substring(0, 8) + ".corp.example";
            db.Exec("insert into MonitoredServers (ServerGuid, Name, DNSHostName, IPAddress) values (@g, 'RETRY01', @h, '10.0.0.8')", "@g", guid, "@h", host);
            db.Exec("exec usp_get_set_win_Server_Alert_Threshold_Settings @action_type = 'UPD', @ServerGuid = @g, @CategoryType = 'CPU', @IsRequired = 1, @ThresholdLimit_Primary = '80', @ThresholdLimit1_Secondary = '5'", "@g", guid);
            db.Exec("insert into Srvr_Monitoring_Results (ServerGuid, ServerName, IsOnline, CPUUsage, Timestamp) values (@g, 'RETRY01', 1, 96, dateadd(minute, -2, getdate())), (@g, 'RETRY01', 1, 97, dateadd(minute, -1, getdate()))", "@g", guid);
            db.Exec("exec USP_ORCHESTRATE_SERVER_ALERTING_CHECKS");

            var smtp = new TcpListener(IPAddress.Loopback, 0);
            smtp.Start();
            var mails = new List<string>();
            // PORT is a port nothing listens on, so the first run's send fails.
            var settings = new[] { ("DEFAULT_OR_PUBLIC", "PUBLIC"), ("SMTP", "127.0.0.1"), ("PORT", FreePort().ToString()), ("SSL_REQUIRED", "0"), ("USER", "alerts@corp.example"),
                ("PASS", MySQLBackupWebApp.CryptoEngine.Encrypt("smtp-secret", MySQLBackupWebApp.CryptoEngine.CredentialKey)) };
            var before = settings.Select(s => db.Exec("select Val from ApplicationConfiguration where ParameterDetails = 'EMAILSETTING' and Keys = @k", "@k", s.Item1)).ToList();
            object recipients = db.Exec("select Val from ApplicationConfiguration where ParameterDetails = 'OS_SERVERS_EMAIL_RECEIPIENT' and Keys = 'SERVER_ADMIN_FIRST_LEVEL_ESCALATION'");
            try
            {
                foreach (var (k, v) in settings)
                {
                    db.Exec("update ApplicationConfiguration set Val = @v where ParameterDetails = 'EMAILSETTING' and Keys = @k", "@k", k, "@v", v);
                }
                // The recipient list is cut to one address, and its value is saved separately and
                // restored in the finally block.
                db.Exec("update ApplicationConfiguration set Val = 'ops1@corp.example' where ParameterDetails = 'OS_SERVERS_EMAIL_RECEIPIENT' and Keys = 'SERVER_ADMIN_FIRST_LEVEL_ESCALATION'");

                // The mail server is not listening: the send fails and the alert stays unsent.
                var failed = RunMode("alert_email_sender");
                Assert.True(failed.ExitCode == 0, failed.Log);
                // No row with a set Email_Sent_Until may exist after the failed send.
                Assert.Null(db.Exec("select Email_Sent_Until from Win_Server_Alert_Email_Sent where ServerGuid = @g and ThresholdCategoryName = 'CPU' and Email_Sent_Until is not null", "@g", guid));

                // The SMTP listener is served only from here on, and PORT is switched to it, so
                // the second run reaches a working server.
                new Thread(() => ServeSmtp(smtp, mails)) { IsBackground = true }.Start();
                db.Exec("update ApplicationConfiguration set Val = @v where ParameterDetails = 'EMAILSETTING' and Keys = 'PORT'", "@v", ((IPEndPoint)smtp.LocalEndpoint).Port.ToString());
                var sent = RunMode("alert_email_sender");

                Assert.True(sent.ExitCode == 0, sent.Log);
                Assert.Single(mails, m => m.Contains("Subject: Critical - CPU Alert Detected  At server: " + host));
            }
            finally
            {
                smtp.Stop();
                for (int i = 0; i < settings.Length; i++)
                {
                    db.Exec("update ApplicationConfiguration set Val = @v where ParameterDetails = 'EMAILSETTING' and Keys = @k", "@k", settings[i].Item1, "@v", before[i]);
                }
                db.Exec("update ApplicationConfiguration set Val = @v where ParameterDetails = 'OS_SERVERS_EMAIL_RECEIPIENT' and Keys = 'SERVER_ADMIN_FIRST_LEVEL_ESCALATION'", "@v", recipients);
            }
        }

        [Fact]
        public void Event_log_mode_tries_every_authentication_mechanism_and_reports_an_unreachable_server()
        {
            string name = "evt-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            db.Exec("insert into SelectedServers_ToMonitor_EventLog (ServerGuid, ServerName, DNSHostName, IsActive) values (@g, @n, @d, 1)",
                "@g", Guid.NewGuid().ToString(), "@n", name, "@d", name + ".corp.example");

            var run = RunMode("event_log_mon_scheduled");

            Assert.True(run.ExitCode == 0, run.Log);
            Assert.Contains("Failed to collect event logs from " + name, run.Log);
            Assert.Contains(" ✗ " + name + ": Connection failed", run.Log);
        }

        [Fact]
        public void ServiceNow_mode_opens_an_incident_for_each_waiting_row_when_automatic()
        {
            StartServiceNow("AUTOMATIC");
            int id = QueueTicket("SNOW01", "CPU");

            var run = RunMode("service_now_auto_tkt");

            Assert.True(run.ExitCode == 0, run.Log);
            Assert.Contains("[3/3] Completed ProcessAutomaticTicketCreationAsync", run.Log);
            Assert.Equal("New", db.Exec("select Ticket_Status from ITSM_Ticket_Created_History where ID = @id", "@id", id));
            Assert.StartsWith("INC", (string)db.Exec("select IncidentID from ITSM_Ticket_Created_History where ID = @id", "@id", id));
            // A ServiceNow sys_id is 32 characters long.
            Assert.Equal(32, ((string)db.Exec("select Ticket_ITSM_SysID from ITSM_Ticket_Created_History where ID = @id", "@id", id)).Length);
            // State 6 must map to "Resolved", since the bulk refresh test relies on that mapping.
            Assert.Equal(1, db.Exec("select count(*) from ITSM_Status_Master where _Description = 'Resolved' and Ticket_Status_ID = 6"));
        }

        // ---------------------------------------------------------------- ServiceNow client rules

        [Fact]
        public async Task Manual_creation_method_leaves_waiting_rows_for_the_page()
        {
            StartServiceNow("MANUAL");
            int id = QueueTicket("SNOW02", "MEMORY");

            using (var client = new ServiceNowClient(db.ConnectionString))
            {
                await client.ProcessAutomaticTicketCreationAsync();
            }

            Assert.Equal(ServiceNowClient.YetToSubmitStatus, db.Exec("select Ticket_Status from ITSM_Ticket_Created_History where ID = @id", "@id", id));
            Assert.Equal(DBNull.Value, db.Exec("select Ticket_ITSM_SysID from ITSM_Ticket_Created_History where ID = @id", "@id", id));
        }

        [Fact]
        public async Task Bulk_refresh_stores_the_state_an_agent_set_in_ServiceNow()
        {
            StartServiceNow("MANUAL");
            using (var client = new ServiceNowClient(db.ConnectionString))
            {
                string sysId = await client.CreateIncidentAsync("DISK_STORAGE - SNOW03", "disk full", impact: "2");
                object id = db.Exec("insert into ITSM_Ticket_Created_History (ServerName, Alert_Category_Name, Ticket_ITSM_SysID, Ticket_Status) values ('SNOW03', 'DISK_STORAGE', @s, 'New'); select max(ID) from ITSM_Ticket_Created_History", "@s", sysId);
                using (var web = new WebClient())
                {
                    web.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("planner:secret"));
                    web.Headers[HttpRequestHeader.ContentType] = "application/json";
                    // The incident is patched directly, as an agent would, so the client only
                    // learns the new state through its bulk refresh.
                    web.UploadString(serviceNowUrl + "api/now/table/incident/" + sysId, "PATCH", "{\"state\":\"6\"}");
                }

                await client.BulkRefresh_AllTkt_InSQLPlannerDB();

                Assert.Equal("Resolved", db.Exec("select Ticket_Status from ITSM_Ticket_Created_History where ID = @id", "@id", id));
                // An unknown sys_id yields an empty result, not an error.
                Assert.Empty(await client.GetBulkIncidentStatusAsync(new List<string> { Guid.NewGuid().ToString("N") }));
            }
        }

        [Fact]
        public void Detection_queues_one_ticket_per_server_and_category_while_it_is_open()
        {
            string guid = Guid.NewGuid().ToString(), host = "det-" + guid.Substring(0, 8) + ".corp.example", category = "CAT_" + guid.Substring(0, 8);
            db.Exec("insert into MonitoredServers (ServerGuid, Name, DNSHostName) values (@g, 'DET', @h)", "@g", guid, "@h", host);
            db.Exec("insert into ITSM_AlertList_Tkt_Creation_Required (Is_Required, Source_SQL_Win, Alert_Category_Name) values (1, 'WIN', @c)", "@c", category);
            for (int i = 0; i < 2; i++)
            {
                // There are two overlapping Critical sessions for the same server and category,
                // yet only one ticket may be queued.
                db.Exec("insert into Alert_Session_Data_Found_Warning_Critical (ServerGuid, ThresholdCategoryName, Warning_Or_Critical, EventDateServer_FromTime, EventDateServer_EndTime, Max_Value, Dismiss) values (@g, @c, 'Critical', @f, @t, @v, 0)",
                    "@g", guid, "@c", category, "@f", DateTime.Now.AddMinutes(-30 + i), "@t", DateTime.Now.AddMinutes(-5 + i), "@v", 91.5 + i);
            }

            // It runs twice. The second run must not add a ticket while the first is still
            // waiting.
            db.Exec("exec usp_detect_frm_all_server_create_ITSM_New_tkt");
            db.Exec("exec usp_detect_frm_all_server_create_ITSM_New_tkt");

            Assert.Equal(1, db.Exec("select count(*) from ITSM_Ticket_Created_History where ServerName = @h and Alert_Category_Name = @c and Ticket_Status = 'Yet To Submit at ITSM'", "@h", host, "@c", category));
            Assert.Contains("Critical - " + category + " alert on server " + host, (string)db.Exec("select Email_Msg from ITSM_Ticket_Created_History where ServerName = @h", "@h", host));
        }

        // ---------------------------------------------------------------- data layer rules

        [Fact]
        public async Task Discovered_servers_keep_one_row_each_and_known_values_survive_a_rediscovery()
        {
            var data = DataAccess();
            string guid = Guid.NewGuid().ToString();
            // The second batch drops the IP address, changes the OS and adds a server with no
            // ServerGuid.
            await data.BulkInsertServersAsync(new List<ServerInfo> { new ServerInfo { ServerGuid = guid, Name = "UPS01", DNSHostName = "ups01.corp.example", IPAddress = "10.0.0.5", OperatingSystem = "Windows Server 2019" } });
            await data.BulkInsertServersAsync(new List<ServerInfo> { new ServerInfo { ServerGuid = guid, Name = "UPS01", DNSHostName = "ups01.corp.example", IPAddress = null, OperatingSystem = "Windows Server 2022" }, new ServerInfo { Name = "NOGUID" } });

            Assert.Equal(1, db.Exec("select count(*) from MonitoredServers where ServerGuid = @g", "@g", guid));
            // The stored IP must survive a rediscovery that reports none, while the OS is updated.
            Assert.Equal("10.0.0.5", db.Exec("select IPAddress from MonitoredServers where ServerGuid = @g", "@g", guid));
            Assert.Equal("Windows Server 2022", db.Exec("select OperatingSystem from MonitoredServers where ServerGuid = @g", "@g", guid));
            // A server without a ServerGuid is never stored.
            Assert.Equal(0, db.Exec("select count(*) from MonitoredServers where Name = 'NOGUID'"));
        }

        [Fact]
        public async Task Only_active_exclusions_and_event_log_selections_count()
        {
            var data = DataAccess();
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            db.Exec("insert into ExcludedServers (ServerName, DNSHostName, IsActive) values ('X1', @d1, 1), ('X2', @d2, 0)", "@d1", "on-" + tag, "@d2", "off-" + tag);
            db.Exec("insert into SelectedServers_ToMonitor_EventLog (ServerGuid, ServerName, DNSHostName, IsActive) values (@g1, @n1, 'a', 1), (@g2, @n2, 'b', 0)",
                "@g1", Guid.NewGuid().ToString(), "@n1", "sel-on-" + tag, "@g2", Guid.NewGuid().ToString(), "@n2", "sel-off-" + tag);

            List<string> excluded = await data.GetExcludedServersAsync();
            List<ServerInfo> selected = await data.GetFilteredServersForEventLogMonitoringAsync();

            Assert.Contains("on-" + tag, excluded);
            Assert.DoesNotContain("off-" + tag, excluded);
            Assert.Contains(selected, s => s.Name == "sel-on-" + tag && !string.IsNullOrEmpty(s.ServerGuid));
            Assert.DoesNotContain(selected, s => s.Name == "sel-off-" + tag);
        }

        [Fact]
        public async Task Event_log_entries_read_again_by_the_next_run_are_not_stored_twice()
        {
            var data = DataAccess();
            string guid = Guid.NewGuid().ToString();
            // TimeGenerated is fixed so that a repeated entry matches the stored one.
            // TimeCollected differs on every call.
            var time = new DateTime(2025, 3, 1, 10, 15, 30);
            Func<int, SqlServerDataAccess.WindowsEventLogEntry> entry = id => new SqlServerDataAccess.WindowsEventLogEntry
            {
                ServerGuid = guid, EventLogSource = "System", EventType = "Error", EventID = id, Level = 2, EventSource = "Disk",
                Message = "bad block " + id, ComputerName = "EVT01", TimeGenerated = time, TimeCollected = DateTime.Now,
            };

            // Event 7 appears twice within the first batch, and 7 and 11 return in the second.
            // Only the three distinct IDs 7, 11 and 51 may be stored.
            await data.BulkInsertEventLogsAsync(new List<SqlServerDataAccess.WindowsEventLogEntry> { entry(7), entry(7), entry(11) });
            await data.BulkInsertEventLogsAsync(new List<SqlServerDataAccess.WindowsEventLogEntry> { entry(7), entry(11), entry(51) });

            Assert.Equal(3, db.Exec("select count(*) from EventLogMonitoring where ServerGuid = @g", "@g", guid));
        }

        [Fact]
        public void Offline_sample_is_stored_with_its_error_and_warning_switch_is_read_from_Keys()
        {
            var data = DataAccess();
            string guid = Guid.NewGuid().ToString();
            data.BulkInsertMonitoringResultsAsync(new List<ServerMonitoringResult>
            {
                new ServerMonitoringResult { ServerGuid = guid, ServerName = "OFF01", IsOnline = false, Error = "Server is offline", Timestamp = DateTime.UtcNow },
            }).GetAwaiter().GetResult();
            Assert.Equal(false, db.Exec("select IsOnline from Srvr_Monitoring_Results where ServerGuid = @g", "@g", guid));
            Assert.Equal("Server is offline", db.Exec("select Error from Srvr_Monitoring_Results where ServerGuid = @g", "@g", guid));

            object before = db.Exec("select Keys from ApplicationConfiguration where ParameterDetails = 'OS_SERVER_EVENT_LOG_WARNING_INFO'");
            try
            {
                // The warning switch is held in the Keys column, not Val.
                db.Exec("update ApplicationConfiguration set Keys = '1' where ParameterDetails = 'OS_SERVER_EVENT_LOG_WARNING_INFO'");
                data.LoadWarningConfig();
                Assert.Equal("1", data.WarningLogNeeded);
            }
            finally
            {
                db.Exec("update ApplicationConfiguration set Keys = @k where ParameterDetails = 'OS_SERVER_EVENT_LOG_WARNING_INFO'", "@k", before);
            }
        }

        // ---------------------------------------------------------------- helpers

        private SqlServerDataAccess DataAccess() => new SqlServerDataAccess(sql.DataSource, sql.InitialCatalog, sql.UserID, sql.Password, true);

        private int QueueTicket(string server, string category)
        {
            // The ID is read with max(ID) right after the insert and taken as the new row's ID. A
            // random suffix keeps the server name unique.
            return Convert.ToInt32(db.Exec("insert into ITSM_Ticket_Created_History (ServerName, Alert_Category_Name, Email_Msg, Ticket_Status) values (@s, @c, 'alert text', @st); select max(ID) from ITSM_Ticket_Created_History",
                "@s", server + "-" + Guid.NewGuid().ToString("N").Substring(0, 6), "@c", category, "@st", ServiceNowClient.YetToSubmitStatus));
        }

        /// <summary>Starts the ServiceNow stand-in (account planner/secret) and points the SERVICE_NOW_* settings at it.</summary>
        private void StartServiceNow(string method)
        {
            string exe = Path.Combine(SqlServerFixture.RepoRoot, "stubs", "ServiceNowStandIn", "bin", "Debug", "ServiceNowStandIn.exe");
            serviceNow = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" 0 --user planner --password secret") { UseShellExecute = false, RedirectStandardOutput = true });
            string line = serviceNow.StandardOutput.ReadLine() ?? throw new InvalidOperationException("The ServiceNow stand-in did not start.");
            serviceNowUrl = line.Substring(line.IndexOf("http://", StringComparison.Ordinal));
            foreach (var (key, value) in new[] { ("SERVICE_NOW_USER", "planner"), ("SERVICE_NOW_PWD", "secret"), ("SERVICE_NOW_WEB_URL", serviceNowUrl), ("SERVICE_NOW_TKT_CREATION_METHOD_MANUAL_AUTO", method) })
            {
                // The row is deleted before the insert so each SERVICE_NOW_* key has exactly one
                // row.
                db.Exec("delete from ApplicationConfiguration where ParameterDetails = @p", "@p", key);
                db.Exec("insert into ApplicationConfiguration (ParameterDetails, Val) values (@p, @v)", "@p", key, "@v", value);
            }
        }

        private static int FreePort()
        {
            // Port 0 lets the OS pick a free port. The listener is stopped before returning, so
            // nothing listens on the returned port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Runs the built program in a mode from a copy of it whose exe config points at the fixture's database (domain
        /// settings name a closed local port unless overridden), and returns its exit code and log file.
        /// </summary>
        private (int ExitCode, string Log) RunMode(string mode, params (string Key, string Value)[] overrides)
        {
            string dir = CopyProgram(overrides), exeName = Path.GetFileName(typeof(SqlServerDataAccess).Assembly.Location);
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, exeName) + "\" " + mode) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = dir };
            // This lets the Windows-style paths used by the program resolve under Mono.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Without DISPLAY, the unattended modes run with no X display, as they would on a
            // server.
            start.EnvironmentVariables.Remove("DISPLAY");
            using (Process p = Process.Start(start))
            {
                // Stdout is drained asynchronously before waiting, because a child that fills the
                // pipe buffer would block and WaitForExit would then never return.
                Task<string> output = p.StandardOutput.ReadToEndAsync();
                if (!p.WaitForExit(180000))
                {
                    p.Kill();
                    throw new TimeoutException(mode + " did not end within 3 minutes");
                }
                // The program's log files under Logs, followed by its stdout, form the text that
                // the assertions search.
                string log = string.Concat(Directory.GetFiles(Path.Combine(dir, "Logs")).Select(File.ReadAllText)) + output.Result;
                return (p.ExitCode, log);
            }
        }

        /// <summary>Copies the built program to a new folder with an exe config pointing at the fixture's database.</summary>
        private string CopyProgram(params (string Key, string Value)[] overrides)
        {
            string source = Path.GetDirectoryName(typeof(SqlServerDataAccess).Assembly.Location);
            string exeName = Path.GetFileName(typeof(SqlServerDataAccess).Assembly.Location);
            // A fresh folder per run keeps config and Logs separate, so one run's log never shows
            // up in another's assertions.
            string dir = Path.Combine(Path.GetTempPath(), "backend-tests", "p001-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Only these three files are copied. The program's other references must resolve from
            // elsewhere.
            foreach (string file in new[] { exeName, "System.Management.Automation.dll", "Newtonsoft.Json.dll" })
            {
                File.Copy(Path.Combine(source, file), Path.Combine(dir, file));
            }
            var settings = new Dictionary<string, string>
            {
                ["SqlServer"] = sql.DataSource, ["SqlDatabase"] = sql.InitialCatalog, ["SqlUsername"] = sql.UserID, ["SqlPassword"] = sql.Password,
                ["UseSqlServer"] = "true", ["DomainName"] = "127.0.0.1:" + FreePort(), ["DomainUsername"] = "cn=monitor,dc=corp,dc=example",
                ["DomainPassword"] = "monitor", ["MonitoringIntervalSeconds"] = "5", ["MonitoringDurationMinutes"] = "0", ["AutoDiscoverServers"] = "true",
                ["SqlPlanner.CredentialKey"] = MySQLBackupWebApp.CryptoEngine.CredentialKey,
            };
            foreach (var (key, value) in overrides)
            {
                settings[key] = value;
            }
            // Values are HTML-encoded so that a password or key containing &, < or quotes still
            // yields valid XML.
            File.WriteAllText(Path.Combine(dir, exeName + ".config"), "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings>"
                + string.Concat(settings.Select(s => $"<add key=\"{s.Key}\" value=\"{WebUtility.HtmlEncode(s.Value)}\" />")) + "</appSettings></configuration>");
            return dir;
        }

        /// <summary>A minimal SMTP server (no AUTH, no TLS): answers each command and keeps each session's transcript.</summary>
        internal static void ServeSmtp(TcpListener listener, List<string> mails)
        {
            while (true)
            {
                TcpClient client;
                // Stopping the listener makes AcceptTcpClient throw, and returning ends the
                // background serving thread.
                try { client = listener.AcceptTcpClient(); } catch (SocketException) { return; } catch (ObjectDisposedException) { return; }
                using (client)
                {
                    var reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                    var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                    var transcript = new StringBuilder();
                    writer.WriteLine("220 localhost SMTP");
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        transcript.Append(line).Append("\r\n");
                        // The verb is the first word of the line, upper-cased, so commands are
                        // matched case-insensitively.
                        string verb = line.Split(' ')[0].ToUpperInvariant();
                        if (verb == "DATA")
                        {
                            writer.WriteLine("354 end with .");
                            // The message body runs until a line holding only ".". It is appended
                            // to the same transcript as the envelope, so RCPT lines and headers
                            // can be checked in one string.
                            while ((line = reader.ReadLine()) != null && line != ".")
                            {
                                transcript.Append(line).Append("\r\n");
                            }
                            // The list is filled from this background thread while the test thread
                            // reads it.
                            lock (mails) { mails.Add(transcript.ToString()); }
                        }
                        // Every other command, and the end of a DATA body, gets 250.
                        writer.WriteLine(verb == "QUIT" ? "221 bye" : "250 OK");
                        if (verb == "QUIT") break;
                    }
                }
            }
        }

        /// <summary>
        /// Runs in its own application domain, whose config file is the copied program's: opens the window on the given X
        /// display, types the SQL Server and database, checks "Connect SQL Server" and returns the form's controls (type,
        /// text, enabled) one a line; then Discover Servers, all servers checked, Start Monitoring, and the grid's rows
        /// (server, online, error) once the first tick has shown them.
        /// </summary>
        public class WindowDriver : MarshalByRefObject
        {
            public string[] ConnectDiscoverAndMonitor(string display, string logDir, string server, string database)
            {
                // DISPLAY is set before the form is created, so Windows Forms opens on the test's
                // Xvfb display.
                Environment.SetEnvironmentVariable("DISPLAY", display);
                // The window logs into the copied program's folder.
                Logger.Initialize(logDir, "window");
                var seen = new List<string>();
                var ui = new Thread(() =>
                {
                    var form = new ServerMonitoringForm();
                    Func<string, Control> button = text => form.Controls.Cast<Control>().First(c => c is Button && c.Text == text);
                    form.Shown += (s, e) =>
                    {
                        form.Controls.Find("textBoxSqlServer", true)[0].Text = server;
                        form.Controls.Find("textBoxSqlDatabase", true)[0].Text = database;
                        var box = (CheckBox)form.Controls.Find("checkBoxEnableSqlServer", true)[0];
                        var servers = form.Controls.OfType<CheckedListBox>().First();
                        var grid = form.Controls.OfType<DataGridView>().First();
                        box.Checked = true;
                        int step = 0;
                        // Polling every 200 ms drives the steps from the UI thread without
                        // blocking it.
                        var poll = new System.Windows.Forms.Timer { Interval = 200 };
                        poll.Tick += (t, a) =>
                        {
                            // The message boxes (discovery done) are closed as a user would.
                            foreach (Form other in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList()) other.Close();
                            // Checking the box starts the connection, and the controls are
                            // captured once the box is enabled. The capture is seen[0].
                            if (step == 0 && box.Enabled)
                            {
                                seen.Add(string.Join("\n", form.Controls.Cast<Control>().Select(c => $"{c.GetType().Name} '{c.Text}' {(c.Enabled ? "enabled" : "disabled")}")));
                                step = 1;
                                // Clicked outside this Tick: Mono's timer doesn't tick again while a message box opened in its Tick is up.
                                form.BeginInvoke((Action)(() => ((Button)button("Discover Servers")).PerformClick()));
                            }
                            else if (step == 1 && servers.Items.Count > 0 && Application.OpenForms.Count == 1)
                            {
                                step = 2;
                                for (int i = 0; i < servers.Items.Count; i++) servers.SetItemChecked(i, true);
                                form.BeginInvoke((Action)(() => ((Button)button("Start Monitoring")).PerformClick()));
                            }
                            else if (step == 2 && grid.Rows.Count > 0)
                            {
                                poll.Stop();
                                // The grid's trailing new-row placeholder is skipped, so each
                                // entry is one real result row.
                                seen.AddRange(grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => $"{r.Cells["ServerName"].Value} {r.Cells["IsOnline"].Value} {r.Cells["Error"].Value}"));
                                form.Close();
                            }
                        };
                        poll.Start();
                    };
                    Application.Run(form);
                });
                // Windows Forms needs its UI thread in a single-threaded apartment, and it must be
                // set before Start.
                ui.SetApartmentState(ApartmentState.STA);
                ui.Start();
                // 180000 ms is 3 minutes. On timeout the UI thread is left running, and the
                // finally block unloads the domain and kills Xvfb.
                if (!ui.Join(180000)) throw new TimeoutException("The window did not show the monitoring results within 3 minutes.");
                return seen.ToArray();
            }
        }
    }
}
