/*
 * Collects a PostgreSQL server's connection details and alert thresholds, optionally tests the
 * connection, then stores both in SQL Server and registers a Windows scheduled task to run the
 * monitor. A successful test opens an Npgsql connection from the form fields and keeps
 * CryptoEngine's encrypted password in ViewState["pwd"]. Save reuses that value, or encrypts the
 * textbox itself while the "NO_VAL" marker from the first load is still there. It parses every
 * numeric field first, inserts a PgServerMaster row and its PgAlertThreshold row in one
 * transaction, and launches schtasks through cmd.exe only after commit.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Web.Configuration;
using System.Web.UI;
using System.Web.UI.WebControls;
using Npgsql;

namespace MySQLBackupWebApp
{
    public class CreatePgAlert : Page
    {
        protected TextBox txtDisplayName;
        protected TextBox txtHostName, txtPort, txtDatabase, txtUserName, txtPassword;
        protected CheckBox chkUseSsl;
        protected DropDownList ddlFrequency;
        /// <summary>
        /// Each threshold box must hold a whole number such as "80". int.Parse throws on blank or
        /// decimal input like "80.5", and btnSave_Click's catch turns that into a "Save failed"
        /// message before any database work starts.
        /// </summary>
        protected TextBox txtCpuPercent, txtCpuMinutes, txtMemPercent, txtDiskPercent;
        protected TextBox txtReplLag, txtDeadlocks;
        protected Button btnTestConnection, btnSave;
        protected Label lblStatus;

        protected void Page_Load(object sender, EventArgs e)
        {
            // Runs only on the first request. On postbacks the dropdown selection, the ViewState
            // password and the disabled Save state carry over, and repeating this would reset a
            // tested password back to the marker.
            if (!IsPostBack)
            {
                ddlFrequency.SelectedValue = "1";
                // The "NO_VAL" marker tells btnSave_Click that no connection test has succeeded
                // yet, so it must encrypt the textbox password itself.
                ViewState["pwd"] = "NO_VAL";
                DisableActionControlsForNonAdmin();
            }
        }

        protected void DisableActionControlsForNonAdmin()
        {
            // Convert.ToBoolean gives false for a missing (null) Roles entry, so a session without
            // that value is treated as read-only. Only Save is disabled; Test Connection stays
            // usable.
            if (!Convert.ToBoolean(Session["Roles"]))
            {
                btnSave.Enabled = false;
                btnSave.ToolTip = "Read-Only Access: You do not have permission to perform this action.";
            }
        }

        protected void btnTestConnection_Click(object sender, EventArgs e)
        {
            try
            {
                // Uses the plain textbox password, not the encrypted ViewState copy. A non-numeric
                // port throws here and is reported as a connection failure.
                string connString = BuildTestConnectionString();
                using (var conn = new NpgsqlConnection(connString))
                {
                    // Opening and immediately disposing is the whole test: reaching the next line
                    // means the host, credentials and SSL settings were accepted.
                    conn.Open();
                }
                // Stored only after Open succeeds, so Save keeps the password as encrypted at test
                // time. An edit to the textbox after the test is not picked up unless the test is
                // run again.
                ViewState["pwd"] = CryptoEngine.Encrypt(txtPassword.Text.ToString(), CryptoEngine.CredentialKey);
                lblStatus.CssClass = "text-success";
                lblStatus.Text = "Connection to PostgreSQL succeeded.";
            }
            catch (Exception ex)
            {
                lblStatus.CssClass = "text-danger";
                lblStatus.Text = "Connection failed: " + ex.Message;
            }
        }

        protected void btnSave_Click(object sender, EventArgs e)
        {
            try
            {
                // All parsing happens before any connection is opened, so invalid input leaves
                // both tables untouched.
                int port = int.Parse(txtPort.Text.Trim());
                int freq = int.Parse(ddlFrequency.SelectedValue);

                int cpuPct = int.Parse(txtCpuPercent.Text.Trim());
                int cpuDur = int.Parse(txtCpuMinutes.Text.Trim());
                int memPct = int.Parse(txtMemPercent.Text.Trim());
                int diskPct = int.Parse(txtDiskPercent.Text.Trim());
                int repLag = int.Parse(txtReplLag.Text.Trim());
                int deadlocks = int.Parse(txtDeadlocks.Text.Trim());
                string user_entered_password = "";
                //PASSWORD ENCRYPTION
                if (ViewState["pwd"].ToString() == "NO_VAL")
                {
                    // Reached when no test has succeeded on this page, so the current textbox
                    // password is encrypted now.
                    user_entered_password = CryptoEngine.Encrypt(txtPassword.Text.ToString(), CryptoEngine.CredentialKey);
                }
                else
                {
                    user_entered_password = ViewState["pwd"].ToString(); // encrypted by Test connection already
                }
                int newId;

                // A missing "SQLPlanner_Compact_DB" entry makes this line throw a
                // NullReferenceException, which the catch below reports.
                string sqlServerConn =
                    ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

                using (var conn = new SqlConnection(sqlServerConn))
                {
                    conn.Open();
                    // Both inserts share this transaction. If the threshold insert throws, Commit
                    // is never reached and disposing the transaction rolls back the server row, so
                    // no PgServerMaster row is left without thresholds.
                    using (var tran = conn.BeginTransaction())
                    {
                        // SCOPE_IDENTITY returns a numeric value that ExecuteScalar would box as
                        // decimal. The CAST to INT is what lets the (int) unboxing below succeed.
                        const string insertServer = @"
                            INSERT INTO dbo.PgServerMaster
                            (
                                DisplayName, HostName, Port, DatabaseName,
                                UserName, PasswordEncrypted, UseSsl,
                                SampleFrequencySec, CreatedBy
                            )
                            VALUES
                            (
                                @DisplayName, @HostName, @Port, @DatabaseName,
                                @UserName, @PasswordEncrypted, @UseSsl,
                                @SampleFrequencySec, @CreatedBy
                            );
                            SELECT CAST(SCOPE_IDENTITY() AS INT);";

                        using (var cmd = new SqlCommand(insertServer, conn, tran))
                        {
                            cmd.Parameters.AddWithValue("@DisplayName", txtDisplayName.Text.Trim());
                            cmd.Parameters.AddWithValue("@HostName", txtHostName.Text.Trim());
                            cmd.Parameters.AddWithValue("@Port", port);
                            cmd.Parameters.AddWithValue("@DatabaseName", txtDatabase.Text.Trim());
                            cmd.Parameters.AddWithValue("@UserName", txtUserName.Text.Trim());
                            cmd.Parameters.AddWithValue("@PasswordEncrypted", user_entered_password.ToString());
                            cmd.Parameters.AddWithValue("@UseSsl", chkUseSsl.Checked);
                            // The same dropdown integer is stored as SampleFrequencySec and is
                            // later passed as the schtasks minute interval.
                            cmd.Parameters.AddWithValue("@SampleFrequencySec", freq);
                            // Requests with no user or identity store NULL as CreatedBy; otherwise
                            // the identity name is stored.
                            cmd.Parameters.AddWithValue("@CreatedBy",
                                                        Context.User == null || Context.User.Identity == null
                                                            ? (object)DBNull.Value
                                                            : Context.User.Identity.Name);

                            newId = (int)cmd.ExecuteScalar();
                        }

                        const string insertAlert = @"
                            INSERT INTO dbo.PgAlertThreshold
                            (
                                PgServerId,
                                CpuPercentThreshold,
                                CpuDurationMinutes,
                                MemoryPercentThreshold,
                                DiskPercentThreshold,
                                ReplicationLagSeconds,
                                DeadlockPerMinuteLimit,
                                CreatedBy
                            )
                            VALUES
                            (
                                @PgServerId,
                                @CpuPercentThreshold,
                                @CpuDurationMinutes,
                                @MemoryPercentThreshold,
                                @DiskPercentThreshold,
                                @ReplicationLagSeconds,
                                @DeadlockPerMinuteLimit,
                                @CreatedBy
                            );";

                        using (var cmd2 = new SqlCommand(insertAlert, conn, tran))
                        {
                            // Links the thresholds to the server row just created inside this same
                            // transaction.
                            cmd2.Parameters.AddWithValue("@PgServerId", newId);
                            cmd2.Parameters.AddWithValue("@CpuPercentThreshold", cpuPct);
                            cmd2.Parameters.AddWithValue("@CpuDurationMinutes", cpuDur);
                            cmd2.Parameters.AddWithValue("@MemoryPercentThreshold", memPct);
                            cmd2.Parameters.AddWithValue("@DiskPercentThreshold", diskPct);
                            cmd2.Parameters.AddWithValue("@ReplicationLagSeconds", repLag);
                            cmd2.Parameters.AddWithValue("@DeadlockPerMinuteLimit", deadlocks);
                            cmd2.Parameters.AddWithValue("@CreatedBy",
                                                        Context.User == null || Context.User.Identity == null
                                                            ? (object)DBNull.Value
                                                            : Context.User.Identity.Name);
                            cmd2.ExecuteNonQuery();
                        }

                        tran.Commit();
                    }
                }

                // Set after commit. If launching the scheduled task then throws, the catch
                // replaces this with "Save failed" even though both rows are already saved.
                lblStatus.CssClass = "text-success";
                lblStatus.Text = "PostgreSQL monitoring plan saved. PgServerId = " + newId;

                //Set auto_create to activate cron
                //Get Scheduler values
                string FrequencyMinutes = freq.ToString();//number of minutes to frequency
                string s_Create_Cmd = "";
                string sCreateScheduledTaskName = "";
                string sChecklistPath = "";
                string sCheckListArgument = "";
                // The task's /st start time is the current server clock time in 24-hour form, for
                // example 14:05:09.
                string sTime = DateTime.Now.ToString("HH:mm:ss");
                DateTime dt = DateTime.Now;
                var start_dt = dt.Date.ToShortDateString();

                sCreateScheduledTaskName = "SQLMaint_Schedule_PostgreSQL_Monitor";
                // If the ConsoleApplicationPath app setting is missing, this is null and the
                // ToString call below throws. That exception lands in the catch after the rows are
                // already committed.
                sChecklistPath = WebConfigurationManager.AppSettings["ConsoleApplicationPath"];
                sCheckListArgument = "monitor_postgresql";

                //Create Windows Scheduled Task
                //Scheduled arguments must be wrapped in single  "" if it has _. 
                s_Create_Cmd = "/C " + "schtasks /create /sc minute /ru SYSTEM" +
                               " /mo " + FrequencyMinutes.ToString() +
                               " /st " + sTime +
                               " /tn \"" + sCreateScheduledTaskName.ToString() + "\"" +
                               " /tr \"" + "\\\"" + sChecklistPath.ToString() + "\\\"" + sCheckListArgument.ToString() + "\"";

                // With freq 1 at 14:05:09 the arguments read /C schtasks /create /sc minute /ru
                // SYSTEM /mo 1 /st 14:05:09 /tn "SQLMaint_Schedule_PostgreSQL_Monitor" /tr
                // "\"<path>\"monitor_postgresql". The inner \" keep a path with spaces as one
                // token inside the quoted /tr value, and /C makes cmd.exe exit after running it.
                Process cmdproc = new Process();
                cmdproc.StartInfo.UseShellExecute = true;
                cmdproc.StartInfo.FileName = "cmd.exe";
                // The runas verb works only with UseShellExecute and asks Windows to start cmd.exe
                // elevated. Start returns without waiting, so schtasks' exit code is never
                // examined and its failure does not reach lblStatus.
                cmdproc.StartInfo.Verb = "runas";
                cmdproc.StartInfo.Arguments = s_Create_Cmd;
                cmdproc.StartInfo.CreateNoWindow = true;
                cmdproc.Start();
                // ".. If you don't quote it, spaces will be interpreted /f. /tr "tar /c \"My Documents\"" instead of /tr tar /c "My Documents".
            }
            catch (Exception ex)
            {
                lblStatus.CssClass = "text-danger";
                lblStatus.Text = "Save failed: " + ex.Message;
            }
        }

        private string BuildTestConnectionString()
        {
            // The builder quotes each value, so characters such as ; or = in the password do not
            // split the connection string. int.Parse throws for a blank or non-numeric port.
            var b = new NpgsqlConnectionStringBuilder
            {
                Host = txtHostName.Text.Trim(),
                Port = int.Parse(txtPort.Text.Trim()),
                Database = txtDatabase.Text.Trim(),
                Username = txtUserName.Text.Trim(),
                Password = txtPassword.Text
            };

            if (chkUseSsl.Checked)
            {
                // SslMode.Require forces TLS, and TrustServerCertificate makes Npgsql accept the
                // server certificate without validating it. When the box is unchecked, the
                // builder's default SSL mode applies.
                b.SslMode = SslMode.Require;           // nếu PG ép TLS
                b.TrustServerCertificate = true;       // tránh lỗi cert từ wizard
            }

            return b.ToString();
        }
    }
}
