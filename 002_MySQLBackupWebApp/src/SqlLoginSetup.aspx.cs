/*
 * Builds a T-SQL script that gives a Windows login server-level monitoring permissions and msdb
 * read access, then runs it on a chosen SQL Server. Generating and executing happen in separate
 * postbacks: the generated text goes into an editable box, and Execute runs whatever that box
 * holds. That can be the generated script, an edited one or a pasted one. Execution connects to
 * master with SQL credentials typed on the page, and results come back as a browser alert plus a
 * status label.
 */
using System;
using System.Data.SqlClient;
using System.Text;
using System.Web;
using System.Web.UI;

namespace MySQLBackupWebApp
{
    public partial class SqlLoginSetup : Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
        }

        protected void btnGenerateScript_Click(object sender, EventArgs e)
        {
            lblStatus.Text = string.Empty;

            // Null input and whitespace-only input both end up empty and are rejected.
            string windowsUser = (txtWindowsUser.Text ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(windowsUser))
            {
                ShowMessage("Please provide the Windows user (DOMAIN\\User) for the login.", isError: true);
                return;
            }

            // Escape closing bracket if user contains such characters
            string safeUser = windowsUser.Replace("]", "]]");

            var sb = new StringBuilder();

            sb.AppendLine("USE master;");
            // The name appears both as a string literal and as a bracketed identifier, so it is
            // escaped for each context: O'Brien] becomes 'O''Brien]' here and [O'Brien]]] in the
            // statements.
            sb.AppendLine("IF NOT EXISTS (SELECT name FROM sys.server_principals WHERE name = '" + windowsUser.Replace("'", "''") + "')");
            sb.AppendLine("    CREATE LOGIN [" + safeUser + "] FROM WINDOWS;");
            sb.AppendLine();
            sb.AppendLine("GRANT CONNECT ANY DATABASE TO [" + safeUser + "];");
            sb.AppendLine("GRANT VIEW SERVER STATE TO [" + safeUser + "];");
            sb.AppendLine("GRANT SELECT ALL USER SECURABLES TO [" + safeUser + "];");
            sb.AppendLine();

            // Version-aware: SQL 2022 needs VIEW SERVER PERFORMANCE STATE
            sb.AppendLine("DECLARE @major INT;");
            sb.AppendLine("SELECT @major = CAST(SERVERPROPERTY('ProductMajorVersion') AS INT);");
            sb.AppendLine("");
            sb.AppendLine("IF @major >= 16");
            sb.AppendLine("BEGIN");
            sb.AppendLine("    DECLARE @sql NVARCHAR(4000);");
            // The bracketed name sits inside an N'...' literal, so its quotes are doubled on top
            // of the bracket escaping. Running the GRANT through EXEC means it is compiled only
            // when the version check passes.
            sb.AppendLine("    SET @sql = N'GRANT VIEW SERVER PERFORMANCE STATE TO [" + safeUser.Replace("'", "''") + "]';");
            sb.AppendLine("    EXEC(@sql);");
            sb.AppendLine("END");
            sb.AppendLine("");

            sb.AppendLine("GRANT EXECUTE ON xp_readerrorlog TO [" + safeUser + "];");
            sb.AppendLine("GRANT ALTER ANY EVENT SESSION TO [" + safeUser + "];");
            sb.AppendLine("GRANT VIEW ANY DEFINITION TO [" + safeUser + "];");
            sb.AppendLine();

            // msdb access for backup history
            sb.AppendLine("USE msdb;");
            sb.AppendLine("IF NOT EXISTS (SELECT name FROM sys.database_principals WHERE name = '" + windowsUser.Replace("'", "''") + "')");
            // The msdb user is created only when no database principal with that name exists yet.
            sb.AppendLine("    CREATE USER [" + safeUser + "] FOR LOGIN [" + safeUser + "];");
            sb.AppendLine("GRANT SELECT ON dbo.backupset TO [" + safeUser + "];");
            sb.AppendLine("GRANT SELECT ON dbo.backupmediafamily TO [" + safeUser + "];");
            sb.AppendLine();
            sb.AppendLine("USE msdb;");
            sb.AppendLine("ALTER ROLE SQLAgentReaderRole ADD MEMBER [" + safeUser + "];");
            sb.AppendLine();

            // Optional roles based on checkboxes
            if (chkBackupPermission.Checked)
            {
                sb.AppendLine("-- Optional: Backup operator role");
                sb.AppendLine("USE msdb;");
                sb.AppendLine("ALTER ROLE [db_backupoperator] ADD MEMBER [" + safeUser + "];");
                sb.AppendLine();
            }
            if (chkAuditPermission.Checked)
            {
                sb.AppendLine("-- Optional: Higher privilege for audit / control");
                sb.AppendLine("USE master;");
                sb.AppendLine("GRANT CONTROL SERVER TO [" + safeUser + "];");
                sb.AppendLine();
            }

            // Nothing runs here; the script only fills the text box, where it can be reviewed.
            txtScript.Text = sb.ToString();
            ShowMessage("Script generated. Review and edit if needed, then click Execute.", isError: false);
        }

        protected void btnClearScript_Click(object sender, EventArgs e)
        {
            txtScript.Text = string.Empty;
            lblStatus.Text = string.Empty;
        }

        protected void btnExecuteScript_Click(object sender, EventArgs e)
        {
            lblStatus.Text = string.Empty;

            string password = string.Empty;
            // A password of two characters or fewer stays empty and fails the check below; for
            // example "ab" is rejected.
            if (txtPassword.Text.ToString().Length > 2)
                password = txtPassword.Text.ToString();

            string server = (txtServerName.Text ?? string.Empty).Trim();
            string userId = (txtUserId.Text ?? string.Empty).Trim();

            if (string.IsNullOrEmpty(server) || string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(password))
            {
                ShowMessage("Please provide server name, user id, and password.", isError: true);
                return;
            }

            string script = txtScript.Text;
            if (string.IsNullOrWhiteSpace(script))
            {
                ShowMessage("No script to execute. Generate or paste the script first.", isError: true);
                return;
            }

            // The builder escapes each value into a valid connection string; the script's own USE
            // statements switch away from master as needed.
            SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder();
            csb.DataSource = server;
            csb.UserID = userId;
            csb.Password = password;
            csb.InitialCatalog = "master";
            csb.MultipleActiveResultSets = true;
            string cs = csb.ConnectionString;

            try
            {
                using (SqlConnection conn = new SqlConnection(cs))
                {
                    conn.Open();
                    // The whole text is sent as one batch, so a pasted script with GO separator
                    // lines would be rejected by the server.
                    using (SqlCommand cmd = new SqlCommand(script, conn))
                    {
                        // Allows up to 120 seconds for the batch instead of the default command
                        // timeout.
                        cmd.CommandTimeout = 120;
                        cmd.ExecuteNonQuery();
                    }
                }

                ShowMessage("Script executed successfully on the SQL Server.", isError: false);
                lblStatus.Text = "Script executed successfully.";
            }
            catch (Exception ex)
            {
                ShowMessage("Error executing script: " + ex.Message, isError: true);
                lblStatus.Text = "Error executing script. See popup message.";
            }
        }

        /// <summary>
        /// JavaScriptStringEncode escapes quotes and line breaks so the message fits inside the
        /// single-quoted literal; registering under the fixed key "msg" means only the first
        /// message of a request is emitted.
        /// </summary>
        private void ShowMessage(string message, bool isError)
        {
            string encoded = HttpUtility.JavaScriptStringEncode(message);
            string script = "alert('" + encoded + "');";
            ScriptManager.RegisterStartupScript(this, GetType(), "msg", script, true);
        }
    }
}
