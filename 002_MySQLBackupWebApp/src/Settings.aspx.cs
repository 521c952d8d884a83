/*
 * Code-behind for a settings page that reads and writes the ApplicationConfiguration and
 * Application_User tables through the SQLPlanner_Compact_DB connection string. It covers email
 * delivery, AI provider settings, user accounts, data purge, licence activation and satellite
 * upload. Other handlers act on monitored servers: they load stored credentials from AlertMe into
 * view state, then run T-SQL batches that stop, start or rebuild extended event sessions and audit
 * specifications, and they create or toggle Windows scheduled tasks through schtasks and
 * SchedulerCommand. Page_Load fills the controls only on the first request, while the role check
 * that disables admin tabs runs on every request. No connection is kept between methods;
 * UpdateSingleKey is the one helper that reuses a command its caller prepared. Results go either
 * to a label or to a JavaScript alert, and the alert text is usually JSON-serialised so quotes and
 * line breaks survive inside alert(...).
 */
using System;
using System.Data;
using AjaxControlToolkit;
using System.Data.SqlClient;
using System.Configuration;
using System.Web.Services;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using MySQLBackupWebApp;
using System.Web.Configuration;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32.TaskScheduler;

namespace MySQLBackupWebApp
{
    public partial class Settings : System.Web.UI.Page
    {

        /// <summary>
        /// Runs on every request. The IsPostBack test limits the database reads and control filling
        /// to the first request, so on postbacks the values the user edited are kept from view
        /// state instead of being overwritten from the database.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                try
                {
                    // The user grid is loaded first. An exception from any step in this block
                    // lands in the empty catch below and skips every later step, so an early
                    // failure also leaves the email, monitoring, AI and server-access controls
                    // unfilled.
                    BindGrid();

                    string DEFAULT_OR_PUBLIC = "";
                    string SMTP = "";
                    string PORT = "";
                    string USER = "";
                    string ENABLE_SSL_SETTING = "";
                    // Every value is read as a string and starts empty, so if usp_get_app_setting
                    // returns no row, every control below is set from empty strings.
                    string RecentQueryPerformanceStatsLimit = "", TrackQueryGreaterThan_N_Sec = "", DBSCRIPTSFILEPATH = "", Enable_XP_CmdShell = "";
                    string SATELLITE_SERVER = "", SATELLITE_DB_NAME = "", AO_SECONDARY_LAG_SECONDS_THRESHOLD = "";
                     
                    // Uses the same connection string entry as every other local database call in
                    // this class.
                    using (SqlConnection con = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
                    {
                        using (SqlCommand cmd = new SqlCommand("usp_get_app_setting", con))
                        {
                            cmd.CommandType = CommandType.StoredProcedure;                                            
                            
                            con.Open();
                            
                            // Only the first row of the procedure's result is read, and columns
                            // are mapped by position. The procedure's column order is therefore
                            // part of the contract: columns 0 to 11 feed the variables below, with
                            // column 9 going to the satellite server and column 8 to the satellite
                            // database name.
                            SqlDataReader dr = cmd.ExecuteReader();
                            if (dr.Read())
                            {
                                DEFAULT_OR_PUBLIC = dr[0].ToString();
                                SMTP = dr[1].ToString();
                                PORT = dr[2].ToString();
                                USER = dr[3].ToString();
                                ENABLE_SSL_SETTING = dr[4].ToString();
                                RecentQueryPerformanceStatsLimit = dr[5].ToString();
                                TrackQueryGreaterThan_N_Sec = dr[6].ToString();
                                DBSCRIPTSFILEPATH = dr[7].ToString();
                                SATELLITE_SERVER = dr[9].ToString();
                                SATELLITE_DB_NAME = dr[8].ToString();
                                Enable_XP_CmdShell = dr[10].ToString();
                                AO_SECONDARY_LAG_SECONDS_THRESHOLD = dr[11].ToString();
                            }

                            dr.Close();
                            dr.Dispose();

                            cmd.Dispose();
                        }
                        con.Close();
                    }

                    
                    // The satellite and lag-threshold values are copied straight into text boxes
                    // with no format check; the lag value is saved back as text by
                    // ButtonSaveAppConfig_Click.
                    TextBoxSatelliteServer.Text = SATELLITE_SERVER.ToString();
                    TextBoxSatelliteDBName.Text = SATELLITE_DB_NAME.ToString();
                    TextBoxAlwayOnSecondaryLagSeconds.Text = AO_SECONDARY_LAG_SECONDS_THRESHOLD.ToString();

                    // These three lists are selected by stored value, so the stored strings must
                    // match item values defined in the markup.
                    DropDownListQryHigherthanSec.SelectedValue = TrackQueryGreaterThan_N_Sec;
                    DropDownListNQryToDisplay.SelectedValue = RecentQueryPerformanceStatsLimit;
                    TextBoxScriptPath.Text = DBSCRIPTSFILEPATH.ToString();
                    DropDownList_Enable_XP_CmdShell.SelectedValue = Enable_XP_CmdShell.ToString();

                    // The stored mode decides which radio button and panel are shown. DEFAULT
                    // hides both credential panels. PUBLIC fills the SMTP host, user and port
                    // boxes. DBMAIL reuses the same three stored values as mail server, user and
                    // profile name. Any other value, such as the 'none' the save handler writes
                    // when no radio is checked, leaves every radio unchecked. Stored passwords are
                    // never read back into the form.
                    if (DEFAULT_OR_PUBLIC.ToString() == "DEFAULT")
                    {
                        RadioButtonElasticEmail.Checked = true;
                        Panelpublicsmtp.Visible = false;
                        PanelDBProfile.Visible = false;
                    }
                    else if (DEFAULT_OR_PUBLIC.ToString() == "PUBLIC")
                    {
                        Panelpublicsmtp.Visible = true;
                        PanelDBProfile.Visible = false;
                        RadioButtonPublicEmailServer.Checked = true;
                        TextBoxSMTP.Text = SMTP.ToString();
                        TextBoxUserName.Text = USER.ToString();
                        TextBoxPort.Text = PORT.ToString();
                    }
                    else if (DEFAULT_OR_PUBLIC.ToString() == "DBMAIL")
                    {
                        PanelDBProfile.Visible = true;
                        RadioButtonDBProfile.Checked = true;
                        TextBoxMailServerName.Text = SMTP.ToString();
                        DBMAILUserIDTextBox.Text = USER.ToString();
                        TextBoxDBProfileName.Text = PORT.ToString();
                    }

                    // Fills the monitored-server grid, the extended-event server drop-down and the
                    // audit job grid used by the monitoring tabs.
                    LoadServerMonioringStatGrid();
                    // Starts the licence attempt counter at zero. Button_UpdateLicence_Click
                    // increments this view-state value on each attempt that passes its input
                    // checks and stops acting after the fifth.
                    this.ViewState["ValidateLicenceTry"] = "0";
                    // This assignment comes after the stored satellite database name was placed in
                    // the same box, so on first load the box shows this literal rather than the
                    // stored value.
                    TextBoxSatelliteDBName.Text = "SQLPlanner";

                    // LoadAISettings catches its own errors and shows them in the AI status label,
                    // so they do not reach the outer catch. The server list filled next supplies
                    // the selectable servers when an admin creates a read-only user.
                    LoadAISettings();
                    Avalable_Monitoring_Servers_for_Usr_Access_Perm();

                   

                }
                catch (Exception ex)
                {

                }

            }


            // Placed outside the IsPostBack test so tab permissions are reapplied on every
            // request, including postbacks.
            DisableActionControlsForNonAdmin();

        }

        /// <summary>
        /// Disables the administrative tabs when the session role flag is false. Convert.ToBoolean
        /// returns false for a null session entry, so a missing or expired Roles value also gives
        /// the read-only view. The profile tab is the only tab explicitly left enabled.
        /// </summary>
        protected void DisableActionControlsForNonAdmin()
        {
            if (Convert.ToBoolean(Session["Roles"]) == false)
            {
                // Disable only action controls, keep read-only views accessible
                TabPanelsmtp.Enabled = false;
                TabPanelNewUSer.Enabled = false;
                TabPanelBackupCleanup.Enabled = false;
                TabPanelRegister.Enabled = false;
                TabPanelMonitor_status.Enabled = false;
                TabPanel_UploadToSatellite.Enabled = false; 
                TabPanelConfig.Enabled = false;
                TabPanelMyProfile.Enabled = true;
                TabPanel_win_srvr_setting.Enabled = false;

                // Give visual feedback why they're disabled
                TabPanelsmtp.ToolTip = "Read-Only Access: You do not have permission to perform this action.";
                // The tooltip on the whole tab container explains the restriction wherever the
                // pointer rests, in addition to the per-tab tooltips.
                TabContainer1.ToolTip = "Read-Only Access: You do not have permission to perform this action.";
                TabPanelNewUSer.ToolTip = "Read-Only Access: You do not have permission to perform this action.";
                TabPanelMonitor_status.ToolTip = "Read-Only Access: You do not have permission to perform this action.";
                TabPanel_UploadToSatellite.ToolTip = "Read-Only Access: You do not have permission to perform this action.";
                TabPanelConfig.ToolTip = "Read-Only Access: You do not have permission to perform this action.";
                TabPanel_win_srvr_setting.ToolTip = "Read-Only Access: You do not have permission to perform this action.";
            }
        }

        /// <summary>
        /// Saves the email delivery mode and its credentials as six separate UPDATE statements on
        /// one open connection, with no transaction. A failure partway leaves the earlier keys
        /// written and the later ones unchanged. Each UPDATE only changes an existing row, so a
        /// missing key row stays missing without an error.
        /// </summary>
        protected void Buttonsmtp_save_Click(object sender, EventArgs e)
        {
            string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            try
            {
                // Get all possible parameter values
                string SMTP = "", USER = "", PASS = "", PORT = "", DEFAULT = "none";

                using (SqlConnection con = new SqlConnection(connectionString))
                {
                    if (con.State == ConnectionState.Closed)
                    {
                        con.Open();
                    }

                    // Update default/public setting
                    using (SqlCommand cmd1 = new SqlCommand("update [ApplicationConfiguration] set [val] = @DEFAULT_OR_PUBLIC where [ParameterDetails] = 'EMAILSETTING' and [Keys]='DEFAULT_OR_PUBLIC' ;", con))
                    {
                        // The radio buttons decide what is written. With the default option only
                        // the mode changes, and SMTP, USER, PASS and PORT are written back as
                        // empty strings. With PUBLIC or DBMAIL the matching boxes are used, and
                        // the password is encrypted with CryptoEngine before storage. If no radio
                        // is checked the mode is stored as 'none'. The checks are independent ifs,
                        // so if more than one were checked the last matching block would win.
                        if (RadioButtonElasticEmail.Checked)
                        {
                            DEFAULT = "DEFAULT";
                        }
                        if (RadioButtonPublicEmailServer.Checked)
                        {
                            DEFAULT = "PUBLIC";
                            SMTP = TextBoxSMTP.Text.ToString();
                            USER = TextBoxUserName.Text.ToString();
                            PASS = CryptoEngine.Encrypt(TextBoxPassword.Text.ToString(), CryptoEngine.CredentialKey); ;
                            PORT = TextBoxPort.Text.ToString();
                        }
                        if (RadioButtonDBProfile.Checked)
                        {
                            DEFAULT = "DBMAIL";
                            SMTP = TextBoxMailServerName.Text.ToString();
                            USER = DBMAILUserIDTextBox.Text.ToString();
                            PASS = CryptoEngine.Encrypt(DBMAILPasswordTextBox.Text.ToString(), CryptoEngine.CredentialKey);
                            PORT = TextBoxDBProfileName.Text.ToString();
                        }

                        cmd1.Parameters.AddWithValue("@DEFAULT_OR_PUBLIC", DEFAULT.ToString());
                        cmd1.CommandType = CommandType.Text;
                        cmd1.ExecuteNonQuery();
                        cmd1.Dispose();
                    }

                    // Update SMTP server
                    using (SqlCommand cmd2 = new SqlCommand("update [ApplicationConfiguration] set [val] = @SMTP where [ParameterDetails] = 'EMAILSETTING' and [Keys]='SMTP' ;", con))
                    {
                        cmd2.Parameters.AddWithValue("@SMTP", SMTP.ToString());
                        cmd2.CommandType = CommandType.Text;
                        cmd2.ExecuteNonQuery();
                        cmd2.Dispose();
                    }

                    // Update port
                    using (SqlCommand cmd3 = new SqlCommand("update [ApplicationConfiguration] set [val] = @PORT where [ParameterDetails] = 'EMAILSETTING' and [Keys]='PORT' ;", con))
                    {
                        cmd3.Parameters.AddWithValue("@PORT", PORT.ToString());
                        cmd3.CommandType = CommandType.Text;
                        cmd3.ExecuteNonQuery();
                        cmd3.Dispose();
                    }

                    // Update username
                    using (SqlCommand cmd4 = new SqlCommand("update [ApplicationConfiguration] set [val] = @USER where [ParameterDetails] = 'EMAILSETTING' and [Keys]='USER' ;", con))
                    {
                        cmd4.Parameters.AddWithValue("@USER", USER.ToString());
                        cmd4.CommandType = CommandType.Text;
                        cmd4.ExecuteNonQuery();
                        cmd4.Dispose();
                    }

                    // Update password
                    using (SqlCommand cmd5 = new SqlCommand("update [ApplicationConfiguration] set [val] = @PASS where [ParameterDetails] = 'EMAILSETTING' and [Keys]='PASS' ;", con))
                    {
                        cmd5.Parameters.AddWithValue("@PASS", PASS.ToString());
                        cmd5.CommandType = CommandType.Text;
                        cmd5.ExecuteNonQuery();
                        cmd5.Dispose();
                    }

                    // Update SSL setting
                    using (SqlCommand cmd6 = new SqlCommand("update [ApplicationConfiguration] set [val] = @SSL where [ParameterDetails] = 'EMAILSETTING' and [Keys]='SSL_REQUIRED' ;", con))
                    {
                        // SSL is stored as the string '1' when the box is ticked and '0'
                        // otherwise, whatever the mode.
                        string ssl = "0";
                        if (CheckBoxEnableSSL.Checked)
                        {
                            ssl = "1";
                        }
                        cmd6.Parameters.AddWithValue("@SSL", ssl.ToString());
                        cmd6.CommandType = CommandType.Text;
                        cmd6.ExecuteNonQuery();
                        cmd6.Dispose();
                    }

                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                        con.Dispose();
                    }
                }

                // Runs only after all six updates succeed. From here the credential boxes,
                // including both password boxes, render empty until the page is loaded fresh.
                ClearEmailConfigTextBoxes();

                string sendTestEmailSuccessStatus = "";

                // A test email is sent only in DBMAIL mode, to the address typed in
                // TextBox_SendTestEmail, and the alert then tells the user to check that inbox.
                // The other modes confirm the save without sending anything.
                if (RadioButtonDBProfile.Checked)
                {
                    SendEmailToClient.SendEmail(TextBox_SendTestEmail.Text.ToString(), "DB Mail selected to send alert email by SQL Planner", DateTime.Now.ToString() + " -  Your DB Email Setting is successfully configured to send Alert notification.", "NO");
                    sendTestEmailSuccessStatus = "We just sent you a test email on " + TextBox_SendTestEmail.Text.ToString() + ", Please verify it, if you didn't receive any test email , please re-enter correct DB Mail Setting.";
                }

                // JavaScriptSerializer turns the message into a quoted JavaScript string literal,
                // escaping quotes and line breaks, so it can be placed directly inside alert(...).
                // The DEFAULT mode, for example, produces an alert that starts with DEFAULT as
                // preferred email setting.
                string jsonString = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(DEFAULT.ToString() + " as preferred email setting has been configured to send email." + sendTestEmailSuccessStatus.ToString());
                string scriptString = String.Format("alert({0});", jsonString);
                ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", scriptString, true);

            }
            catch (Exception EX)
            {
                string jsonString = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(EX.Message.ToString());
                string scriptString = String.Format("alert({0});", jsonString);
                ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", scriptString, true);
            }
        }

        /// <summary>
        /// Empties every credential box on both the public SMTP panel and the DB mail panel.
        /// </summary>
        private void ClearEmailConfigTextBoxes()
        {
            TextBoxSMTP.Text = "";
            TextBoxUserName.Text = "";
            TextBoxPassword.Text = "";
            TextBoxPort.Text = "";
            TextBoxMailServerName.Text = "";
            DBMAILUserIDTextBox.Text = "";
            DBMAILPasswordTextBox.Text = "";
            TextBoxDBProfileName.Text = "";
        }

        /// <summary>
        /// Binds the user grid to accounts that are not soft-deleted and have is_appUser = 0,
        /// ordered by user name, with the admin flag shown as Yes or No. It is called on first
        /// load, on paging, and after a user is created or deleted. When the query returns no rows
        /// the grid is not rebound, so it keeps whatever rows it last held in view state.
        /// </summary>
        private void BindGrid()
        {
            using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {

                if (conn.State == ConnectionState.Closed)
                {
                    conn.Open();
                }

                using (SqlDataAdapter adapter = new SqlDataAdapter("select [UserID],[UserName],[Email],case when [Is_AdminGroup] = 1 then 'Yes' else 'No' end [Is_AdminGroup],[CreatedDate] from [Application_User] where Is_Deleted = 0 and is_appUser = 0 order by UserName ", conn))
                {
                    DataSet ds = new DataSet();
                    adapter.Fill(ds);
                    if (ds.Tables.Count > 0)
                    {
                        if (ds.Tables[0].Rows.Count > 0)
                        {
                            GridView1.DataSource = ds.Tables[0];
                            GridView1.DataBind();
                        }
                    }
                }
                conn.Close();
                conn.Dispose();

            }

        }

        /// <summary>
        /// Fills the server access list box from vw_get_server_address, showing ServerAddress and
        /// carrying JobID as each item's value. ButtonCreateUser_Click later joins the selected
        /// JobIDs into the list passed to usp_assign_user_access_to_srvr. The first server is
        /// preselected whenever at least one row exists.
        /// </summary>
        private void Avalable_Monitoring_Servers_for_Usr_Access_Perm()
        {
            using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {

                if (conn.State == ConnectionState.Closed)
                {
                    conn.Open();
                }

                using (SqlDataAdapter adapter = new SqlDataAdapter(" SELECT [ServerAddress] ,[JobID] FROM [vw_get_server_address] ", conn))
                {
                    DataSet ds = new DataSet();
                    adapter.Fill(ds);
                    if (ds.Tables.Count > 0)
                    {
                        if (ds.Tables[0].Rows.Count > 0)
                        {
                            ListBox_ServerAccess.DataSource = ds.Tables[0];
                            ListBox_ServerAccess.DataTextField = "ServerAddress";
                            ListBox_ServerAccess.DataValueField = "JobID";
                            ListBox_ServerAccess.DataBind();
                            ListBox_ServerAccess.SelectedIndex = 0;
                        }
                    }
                }
                conn.Close();
                conn.Dispose();

            }

        }

        /// <summary>
        /// Reads every ApplicationConfiguration row in the AI_Related_Settings group as a key/value
        /// pair and routes each to its control through the switch. Keys with no matching case are
        /// ignored, and if a key appears twice the last row read wins. Errors do not propagate; the
        /// message goes to the AI status label in red.
        /// </summary>
        private void LoadAISettings()
        {
            string sql = "SELECT Keys, val FROM ApplicationConfiguration WHERE ParameterDetails = 'AI_Related_Settings'";
            string connStr = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            try
            {
                using (SqlConnection conn = new SqlConnection(connStr))
                using (SqlCommand cmd = new SqlCommand(sql, conn))
                {
                    conn.Open();
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string key = reader["Keys"].ToString();
                            string val = reader["val"].ToString();

                            switch (key)
                            {
                     
                                case "ApiKey":
                                    // The API key is written into the rendered value attribute
                                    // rather than Text. The save handler sets the same attribute
                                    // again after saving, so the box keeps showing the key across
                                    // that postback.
                                    TextBox_ApiKey.Attributes["value"] = val;
                                    break;

                                case "Model":
                                    TextBox_Model.Text = val;
                                    break;

                                case "AI_API_Hit_URL":
                                    TextBox_AiApiHitUrl.Text = val;
                                    break;

                                case "MaxTokens":
                                    TextBox_MaxTokens.Text = val;
                                    break;

                                case "SystemPrompt":
                                    TextBox_SystemPrompt.Text = val;
                                    break;

                                case "APIProvider_SourceCompany":
                                    // The provider is selected only if the stored value matches an
                                    // item; otherwise the markup's default selection stays.
                                    // SelectedIndex is cleared first because a DropDownList throws
                                    // at render time when two items are marked selected.
                                    ListItem item = DropDownList_APIProvider.Items.FindByValue(val);
                                    if (item != null)
                                    {
                                        DropDownList_APIProvider.SelectedIndex = -1;
                                        item.Selected = true;
                                    }
                                    break;

                                case "Agree_with_RespectiveAPIProvider_Terms":
                                    // The comparison ignores case, so 'yes', 'Yes' and 'YES' all
                                    // tick the box. Anything else, including an empty value,
                                    // leaves it unticked.
                                    CheckBox_AgreeTerms.Checked = val.Equals("YES", StringComparison.OrdinalIgnoreCase);
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Label_AI_Settings_Status.Text = "Error loading AI settings: " + ex.Message;
                Label_AI_Settings_Status.CssClass = "text-danger";
            }
        }

        /// <summary>
        /// Writes the seven AI settings through one parameterised UPDATE that UpdateSingleKey runs
        /// once per key on the same open connection. There is no transaction, so an error on the
        /// fourth key leaves the first three saved; the catch shows that error in the status label.
        /// The terms checkbox is stored as YES or NO, which is what LoadAISettings reads back.
        /// </summary>
        protected void LinkButton_SaveAISettings_Click(object sender, EventArgs e)
        {
            string connStr = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            // SQL with ParameterDetails filter for safety
            string sql = @"UPDATE ApplicationConfiguration 
                   SET val = @val 
                   WHERE Keys = @key AND ParameterDetails = 'AI_Related_Settings';";

            try
            {
                using (SqlConnection conn = new SqlConnection(connStr))
                {
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand(sql, conn))
                    {
                        // The parameters are declared once with their types and sizes, and only
                        // their values change per call. Size -1 on @val maps to NVARCHAR(MAX), so
                        // long system prompts are not cut to a fixed length.
                        cmd.Parameters.Add("@key", System.Data.SqlDbType.VarChar, 100);
                        cmd.Parameters.Add("@val", System.Data.SqlDbType.NVarChar, -1);

                        // 1. API Key
                        UpdateSingleKey(cmd, "ApiKey", TextBox_ApiKey.Text);

                        // 2. API URL
                        UpdateSingleKey(cmd, "AI_API_Hit_URL", TextBox_AiApiHitUrl.Text);

                        // 3. Model
                        UpdateSingleKey(cmd, "Model", TextBox_Model.Text);

                        // 4. Max Tokens
                        UpdateSingleKey(cmd, "MaxTokens", TextBox_MaxTokens.Text);

                        // 5. System Prompt
                        UpdateSingleKey(cmd, "SystemPrompt", TextBox_SystemPrompt.Text);

                        // 6. API Provider
                        UpdateSingleKey(cmd, "APIProvider_SourceCompany", DropDownList_APIProvider.SelectedValue);

                        // 7. Terms Agreement
                        UpdateSingleKey(cmd, "Agree_with_RespectiveAPIProvider_Terms", CheckBox_AgreeTerms.Checked ? "YES" : "NO");
                    }
                }

                // The time uses a 12-hour clock with AM/PM, so a save at 14:05:09 shows 02:05:09
                // PM.
                Label_AI_Settings_Status.Text = "AI Configuration saved successfully at " + DateTime.Now.ToString("hh:mm:ss tt");
                Label_AI_Settings_Status.CssClass = "text-success";

                // Re-bind the API key so it stays visible after save
                TextBox_ApiKey.Attributes["value"] = TextBox_ApiKey.Text;
            }
            catch (Exception ex)
            {
                Label_AI_Settings_Status.Text = "Error saving settings: " + ex.Message;
                Label_AI_Settings_Status.CssClass = "text-danger";
            }
        }
        private void UpdateSingleKey(SqlCommand cmd, string key, string val)
        {
            cmd.Parameters["@key"].Value = key;
            cmd.Parameters["@val"].Value = val ?? string.Empty;
            cmd.ExecuteNonQuery();
        }
        protected void GridView1_SelectedIndexChanged(object sender, EventArgs e)
        {

        }
         

        /// <summary>
        /// Setting PageIndex alone is not enough. The grid holds no data source between requests,
        /// so BindGrid reruns the query before the new page can render.
        /// </summary>
        protected void GridView1_PageIndexChanging(object sender, GridViewPageEventArgs e)
        {

            GridView1.PageIndex = e.NewPageIndex;
            this.BindGrid();

        }

        /// <summary>
        /// Dispatches row buttons by CommandName, with CommandArgument carrying the row's user
        /// identifier. DeleteUser removes the account and its server mappings, ResetPassword stores
        /// a new random password and shows it to the admin, and USER_SERVER_ACCESS_PERMISSION hands
        /// the user to a pop-up page through the session. Unknown command names do nothing.
        /// DeleteUser and ResetUserPassword rethrow their errors, which are shown here as an alert.
        /// </summary>
        protected void GridView1_OnRowCommand(object sender, GridViewCommandEventArgs e)
        {
            string jsonString = "";

            try
            {

                if (e.CommandName == "DeleteUser")
                {



                    this.DeleteUser(e.CommandArgument.ToString());

                    // The grid refresh has its own empty catch, so a failure to rebind does not
                    // stop the success alert.
                    try
                    {
                        BindGrid();
                    }
                    catch (Exception ex)
                    {
                    }
                    jsonString = e.CommandArgument.ToString() + " user successfully deleted.";

                    StringBuilder sb = new StringBuilder();
                    // The script is registered under the key 'alert' and runs from window.onload,
                    // so the alert appears after the page finishes loading rather than while the
                    // script block is parsed.
                    sb.Append("<script type = 'text/javascript'>");
                    sb.Append("window.onload=function(){");
                    sb.Append("alert('");
                    sb.Append(jsonString);
                    sb.Append("')};");
                    sb.Append("</script>");
                    ClientScript.RegisterClientScriptBlock(GetType(), "alert", sb.ToString());
                }
                else if (e.CommandName == "ResetPassword")
                {

                    // The password is generated before it is written so the same plain text can be
                    // shown in the alert; ResetUserPassword stores only the encrypted form.
                    string password = RandomPassword();
                    this.ResetUserPassword(e.CommandArgument.ToString(), password.ToString());
                     
                    jsonString = "users Password has been reset to " + password.ToString() + " and please inform user to login with this password.";

                    StringBuilder sb = new StringBuilder();
                    sb.Append("<script type = 'text/javascript'>");
                    sb.Append("window.onload=function(){");
                    sb.Append("alert('");
                    sb.Append(jsonString);
                    sb.Append("')};");
                    sb.Append("</script>");
                    ClientScript.RegisterClientScriptBlock(GetType(), "alert", sb.ToString());
                }
                else if (e.CommandName == "USER_SERVER_ACCESS_PERMISSION")
                {
                     
                    // The pop-up page reads the user from this session entry, so the entry must be
                    // set before the window opens. RegisterStartupScript emits the window.open
                    // call at the end of the form.
                    Session["USR_SRVR_PRM_MODIFY"] = e.CommandArgument.ToString();

                    string url = "User_Access_to_Srvr_PopUp.aspx";
                    string script = "window.open('" + url + "', '_blank', 'width=1000,height=700,left=100,top=100,resizable=yes');";
                    ClientScript.RegisterStartupScript(this.GetType(), "script", script, true);
                }

                

            }
            catch (Exception ex)
            {
                jsonString = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(ex.Message.ToString());
                string scriptString = String.Format("alert({0});", jsonString);
                ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", scriptString, true);
            }



        }
         

        /// <summary>
        /// Returns an integer from min inclusive up to max exclusive via SecureRandomNumber, so
        /// RandomNumber(1000, 9999) yields 1000 to 9998.
        /// </summary>
        public int RandomNumber(int min, int max)
        {
            return SecureRandomNumber(min, max);
        }

        /// <summary>
        /// Builds size characters from codes 65 to 90, which are the uppercase letters A to Z. The
        /// whole string is lowercased when lowerCase is true. A size of 0 or less returns an empty
        /// string.
        /// </summary>
        public string RandomString(int size, bool lowerCase)
        {
            var builder = new StringBuilder();
            char ch;
            for (int i = 0; i < size; i++)
            {
                ch = Convert.ToChar(SecureRandomNumber(65, 91));
                builder.Append(ch);
            }
            if (lowerCase)
                return builder.ToString().ToLower();
            return builder.ToString();
        }

        /// <summary>
        /// Returns a uniformly distributed value in [min, max) from a cryptographic generator. Each
        /// draw reads 4 random bytes as an unsigned 32-bit value and is rejected if it falls at or
        /// above limit, the largest multiple of the range that fits in a uint, so the final modulo
        /// has no bias toward low values.
        /// </summary>
        private static int SecureRandomNumber(int min, int max)
        {
            // An empty or inverted range returns min instead of looping forever or dividing by
            // zero.
            if (max <= min)
            {
                return min;
            }

            // The subtraction is done in long so a range wider than int.MaxValue, such as
            // int.MinValue to int.MaxValue, does not overflow before the cast.
            uint range = (uint)((long)max - min);
            // Worked example for RandomString's range of 26: uint.MaxValue is 4294967295,
            // 4294967295 % 26 is 21, so limit is 4294967274. The 22 draws from 4294967274 up to
            // 4294967295 are rejected and redrawn.
            uint limit = uint.MaxValue - (uint.MaxValue % range);
            byte[] bytes = new byte[4];
            uint value;

            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                // The loop almost always ends on the first draw, because fewer than range values
                // out of about 4.29 billion are rejected.
                do
                {
                    rng.GetBytes(bytes);
                    value = BitConverter.ToUInt32(bytes, 0);
                } while (value >= limit);
            }

            // min plus value % range stays inside [min, max). With min 65 and range 26, a draw of
            // 27 gives 65 + 1 = 66, the letter B.
            return (int)(min + (value % range));
        }

        /// <summary>
        /// Builds a ten-character password: four lowercase letters, a four-digit number from 1000
        /// to 9998, then two uppercase letters, for example kqwz4821PT.
        /// </summary>
        public string RandomPassword()
        {
            var builder = new StringBuilder();
            builder.Append(RandomString(4, true));
            builder.Append(RandomNumber(1000, 9999));
            builder.Append(RandomString(2, false));
            return builder.ToString();
        }

        /// <summary>
        /// Creates an application user after two length checks and a check that no non-deleted user
        /// has the same name. The insert and the server-access assignment go to the database as one
        /// batch on the same connection. Afterwards the grid is refreshed and the new credentials
        /// are emailed to the address entered. Validation and duplicate-name problems are shown as
        /// alerts.
        /// </summary>
        protected void ButtonCreateUser_Click(object sender, EventArgs e)
        {
            int CNT_VALIDITY = 0;
            string LIST_OF_SERV_LIST_TO_ADD = "";
            string jsonString = "";

            // Rejects passwords shorter than three characters; the user name check below applies
            // the same minimum.
            if (TextBoxPwd.Text.Length < 3)
            {
                jsonString = "Please enter Password with more than 3 characters.";
                jsonString = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(jsonString.ToString());
                string scriptString = String.Format("alert({0});", jsonString);
                ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", scriptString, true);
                return;
            }
            if (TextBoxUserID.Text.Length < 3)
            {
                jsonString = "Please enter User Name with more than 3 characters.";
                jsonString = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(jsonString.ToString());
                string scriptString = String.Format("alert({0});", jsonString);
                ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", scriptString, true);
                return;
            }

            using (SqlConnection con = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                // Only rows with Is_Deleted = 0 are counted, so a name that belongs to a deleted
                // user can be reused.
                string countCommand = "select count(*) cnt from [Application_User] where [UserName] = @UserName and Is_Deleted = 0;";

                string InsertCommand = "insert into [Application_User] ([UserName],[Pwd],[FavouriteServer],[Email],[Is_AdminGroup]) " +
                        " values(@UserName, @Pwd, @FavouriteServer, @Email, @Is_AdminGroup);";

                SqlCommand cmd = new SqlCommand(countCommand, con);
                cmd.Parameters.AddWithValue("@UserName", TextBoxUserID.Text.ToString());

                try
                {
                    string data = "";
                    StringBuilder sb = new StringBuilder();

                    if (con.State == ConnectionState.Closed)
                    {
                        con.Open();
                    }
                    cmd.CommandType = CommandType.Text;
                    SqlDataReader dr = cmd.ExecuteReader();

                    // count(*) always returns one row, so CNT_VALIDITY ends as the number of live
                    // users with this name. The reader and command are disposed before the next
                    // command is created on the same connection.
                    if (dr.Read())
                    {
                        CNT_VALIDITY = Convert.ToInt16(dr[0]);
                    }

                    dr.Close();
                    dr.Dispose();

                    cmd.Dispose();

                    if (CNT_VALIDITY == 0)
                    {
                        bool isAdmin = false;

                        // Each selected server's JobID is appended with a trailing comma, so
                        // selecting servers with values A and B gives 'A,B,'. With nothing
                        // selected, an empty string is passed as @ServerList.
                        foreach (ListItem item in ListBox_ServerAccess.Items)
                        {
                            if (item.Selected)
                            {
                                LIST_OF_SERV_LIST_TO_ADD += item.Value + ",";
                            }

                        }

                        // Appending the procedure call to the INSERT makes both statements run in
                        // one round trip sharing @UserName and @ServerList. No transaction wraps
                        // them.
                        InsertCommand = InsertCommand + " exec usp_assign_user_access_to_srvr @UserName, @ServerList";

                        if (RadioButtonAdmin.Checked)
                        {
                            isAdmin = true;
                        }


                        SqlCommand cmd3 = new SqlCommand(InsertCommand, con);
                        cmd3.Parameters.AddWithValue("@UserName", TextBoxUserID.Text.ToString());
                        // The password is encrypted with CryptoEngine before it is stored.
                        // FavouriteServer is always stored empty for a new user.
                        cmd3.Parameters.AddWithValue("@Pwd", CryptoEngine.Encrypt(TextBoxPwd.Text.ToString(), CryptoEngine.CredentialKey));
                        cmd3.Parameters.AddWithValue("@FavouriteServer", "");
                        cmd3.Parameters.AddWithValue("@Email", TextBoxEmail.Text.ToString());
                        // isAdmin is true only when RadioButtonAdmin is checked, so the read-only
                        // radio or no selection both create a non-admin user.
                        cmd3.Parameters.AddWithValue("@Is_AdminGroup", isAdmin);
                        cmd3.Parameters.AddWithValue("@ServerList", LIST_OF_SERV_LIST_TO_ADD);


                        cmd3.CommandType = CommandType.Text;
                        cmd3.ExecuteNonQuery();
                        cmd3.Dispose();

                        data = TextBoxUserID.Text.ToString() + " User successfully created.";

                        sb.Append("<script type = 'text/javascript'>");
                        sb.Append("window.onload=function(){");
                        sb.Append("alert('");
                        sb.Append(data);
                        sb.Append("')};");
                        sb.Append("</script>");
                        ClientScript.RegisterClientScriptBlock(GetType(), "alert", sb.ToString());

                        // The welcome email states the role and includes the user id and the
                        // password exactly as typed in the text boxes.
                        string body = "";

                        if (isAdmin)
                        {
                            body = "Your account has been Created , with Admin member , user id : " + TextBoxUserID.Text.ToString() + " password : " + TextBoxPwd.Text.ToString();
                        }
                        else
                        {
                            body = "Your account has been Created , with Read only member , user id : " + TextBoxUserID.Text.ToString() + " password : " + TextBoxPwd.Text.ToString();
                        }


                        SendEmailToClient.SendEmail(TextBoxEmail.Text.ToString(), "You are authorised to access SQL Maintenance Planner.", body, "NO");

                    }
                    else
                    {
                        data = TextBoxUserID.Text.ToString() + " User already exists , please choose another User Name.";

                        sb.Append("<script type = 'text/javascript'>");
                        sb.Append("window.onload=function(){");
                        sb.Append("alert('");
                        sb.Append(data);
                        sb.Append("')};");
                        sb.Append("</script>");
                        ClientScript.RegisterClientScriptBlock(GetType(), "alert", sb.ToString());
                    }   
                    con.Dispose();
                    con.Close();

                    // The grid refresh has its own empty catch, so a grid failure never turns a
                    // completed create into an error alert.
                    try
                    {
                        BindGrid();
                    }
                    catch (Exception ex)
                    {
                    }

                }
                catch (Exception EX)
                {
                    // Any database or email failure in the block above lands here; the message is
                    // JSON-serialised for the alert.
                    string jsonString2 = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(EX.Message.ToString());
                    string scriptString = String.Format("alert({0});", jsonString2);
                    ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", scriptString, true);
                    return;
                }

            }

        }

        /// <summary>
        /// Deletes the user row and the user's rows in Application_User_Server_Access_Map in one
        /// batch sharing the user id parameter. Exceptions are rethrown so GridView1_OnRowCommand
        /// can show them; this method reports nothing itself.
        /// </summary>
        protected void DeleteUser(string userid)
        {


            string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            try
            {
                using (SqlConnection conn = new SqlConnection(connectionString))
                {

                    
                    if (conn.State == ConnectionState.Closed)
                    {
                        conn.Open();
                    }
                    using (SqlCommand cmd = new SqlCommand("Delete from [Application_User] where UserID  = @UserID; delete from  [Application_User_Server_Access_Map]  where UserID = @UserId", conn))
                    {
                        cmd.Parameters.AddWithValue("@UserID", userid.ToString());
                        cmd.CommandType = CommandType.Text;
                        cmd.ExecuteNonQuery();
                        cmd.Dispose();
                    }

                   
                }
            }
            catch (Exception EX)
            {
                throw EX;
            }

        }


        /// <summary>
        /// Stores an encrypted password for the given user id. The grid's reset command and
        /// ButtonChangePwd_Click both call it, and exceptions are rethrown to them.
        /// </summary>
        protected void ResetUserPassword(string userid , string password)
        {


            string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            try
            {
                using (SqlConnection conn = new SqlConnection(connectionString))
                {


                    if (conn.State == ConnectionState.Closed)
                    {
                        conn.Open();
                    }
                    using (SqlCommand cmd = new SqlCommand("update [Application_User] set pwd=@Pwd where UserID  = @UserID;", conn))
                    {
                        cmd.Parameters.AddWithValue("@Pwd", CryptoEngine.Encrypt(password.ToString(), CryptoEngine.CredentialKey));
                        cmd.Parameters.AddWithValue("@UserID", userid.ToString());
                        cmd.CommandType = CommandType.Text;
                        cmd.ExecuteNonQuery();
                        cmd.Dispose();
                    }


                }
            }
            catch (Exception EX)
            {
                throw EX;
            }

        }
         

        /// <summary>
        /// Starts a background purge for the retention period chosen in DropDownListNDays and
        /// reports at once that it has started. This request never observes the task's return value
        /// or any exception it raises, so the label cannot say how many rows were removed or
        /// whether the purge failed.
        /// </summary>
        protected void ButtonDeleteAppOldData_Click(object sender, EventArgs e)
        {
            // Convert.ToInt32 throws on a non-numeric selection, and this line is before the try
            // block, so that case is not caught here.
            int LastNdays = Convert.ToInt32(DropDownListNDays.SelectedValue);

            LabelDeleteStats.Text = "";

            string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            try
            {
                using (SqlConnection conn = new SqlConnection(connectionString))
                {


                    if (conn.State == ConnectionState.Closed)
                    {
                        conn.Open();
                    }


                    // Run purge off the request thread
                    var task = new System.Threading.Tasks.Task(() => { usp_purge_old_monitoring_data(LastNdays); }); 
                    // Task.Start queues the work on the thread pool and the handler returns
                    // without waiting. The stored procedure's long timeout therefore does not hold
                    // up the page.
                    task.Start();
                    LabelDeleteStats.Text += "Purge process initiated Successfully and running in background. \n";



                    conn.Dispose();
                    conn.Close();
                }
            }
            catch (Exception EX)
            {
                string jsonString = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(EX.Message.ToString());
                string scriptString = String.Format("alert({0});", jsonString);
                ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", scriptString, true);
            }


        }

        static string usp_purge_old_monitoring_data(int retain)
        {
            string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            string rowsDeletedMessage = ""; // optional return value

            using (SqlConnection conn = new SqlConnection(connectionString))
            using (SqlCommand cmd = new SqlCommand("usp_purge_old_monitoring_data", conn))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                // 10000 seconds is about 2 hours 47 minutes, far beyond the default of 30 seconds.
                cmd.CommandTimeout = 10000;

                // Parameter
                cmd.Parameters.Add("@retain", SqlDbType.Int).Value = retain;

                conn.Open();

                // Execute and get returned message
                object result = cmd.ExecuteScalar();

                // ExecuteScalar returns null when no row comes back, which leaves the message
                // empty.
                if (result != null)
                {
                    rowsDeletedMessage = result.ToString();
                }

                conn.Close();
            }

            return rowsDeletedMessage;
        }



        /// <summary>
        /// Panel visibility for the three email modes: this handler shows the public SMTP panel
        /// unless the default option is checked, and always hides the DB mail panel.
        /// </summary>
        protected void RadioButtonPublicEmailServer_CheckedChanged(object sender, EventArgs e)
        {

            if (RadioButtonElasticEmail.Checked == true)
            {
                Panelpublicsmtp.Visible = false;
                PanelDBProfile.Visible = false;
            }
            else
            {
                Panelpublicsmtp.Visible = true;
                PanelDBProfile.Visible = false;
            }


        }

        /// <summary>
        /// Shows only the public SMTP panel when that option is checked; otherwise both credential
        /// panels are hidden.
        /// </summary>
        protected void RadioButtonElasticEmail_CheckedChanged(object sender, EventArgs e)
        {


            if (RadioButtonPublicEmailServer.Checked == true)
            {
                PanelDBProfile.Visible = false;
                Panelpublicsmtp.Visible = true;
            }
            else
            {
                Panelpublicsmtp.Visible = false;
                PanelDBProfile.Visible = false;
            }
        }

        /// <summary>
        /// Shows the DB mail panel and hides the public one when the DB profile option is checked.
        /// When it is unchecked only the DB panel is hidden, and the public panel keeps whatever
        /// state the other handlers gave it.
        /// </summary>
        protected void RadioButtonDBProfile_CheckedChanged(object sender, EventArgs e)
        {


            if (RadioButtonDBProfile.Checked == true)
            {
                Panelpublicsmtp.Visible = false;
                PanelDBProfile.Visible = true;
            }
            else
            {
                
                PanelDBProfile.Visible = false;
            }
        }


        /// <summary>
        /// Changes the signed-in user's own password when the two entries match exactly. The
        /// comparison uses the raw text but the stored value is trimmed, so ' abc' typed in both
        /// boxes is saved as 'abc'. The user id comes from the _APP_User_ID session entry, which
        /// must be set or ToString throws.
        /// </summary>
        protected void ButtonChangePwd_Click(object sender, EventArgs e)
        {


            if (TextBoxEnterPassword.Text.ToString() ==  TextBoxNewPassword.Text.ToString())
            {
                ResetUserPassword(Session["_APP_User_ID"].ToString(), TextBoxNewPassword.Text.ToString().Trim());
                LabelpwdReset_Status.Text = "Password reset done successfully.";

            }
            else
            {
                 
                LabelpwdReset_Status.Text = "Entered Password did not match , Please re-enter properly.";
            }


        }

        /// <summary>
        /// Saves the health-analysis limits, the script directory, the xp_cmdshell option and the
        /// lag threshold in one batch of five UPDATE statements. The lag threshold UPDATE matches
        /// on ParameterDetails alone, so every row in that group gets the same value.
        /// </summary>
        protected void ButtonSaveAppConfig_Click(object sender, EventArgs e)
        {

            string DBScriptPath = TextBoxScriptPath.Text.ToString();

            // Makes sure the directory ends with a backslash: D:\Scripts becomes D:\Scripts\,
            // while D:\Scripts\ and an empty string are left unchanged.
            if (DBScriptPath.Length > 0 && DBScriptPath.Substring(DBScriptPath.ToString().Length-1, 1) != @"\")
            {
                DBScriptPath = DBScriptPath.ToString() + @"\" ;
            }

            try
            {
                using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
                {
                    // All five updates share one command and one round trip. Without an explicit
                    // transaction each statement commits on its own, so a failure in a later
                    // statement leaves the earlier ones saved.
                    using (SqlCommand cmd = new SqlCommand(@" update [ApplicationConfiguration] set val = @TopNQry  where Keys = 'DISPLAY_TOP_N_QRY' and ParameterDetails = 'HEALTH_ANALYSIS' ; update [ApplicationConfiguration] set val = @TrackQryGreaterThan_N_Sec  where Keys = 'TRACK_QUERY_GREATER_THAN_N_SEC' and ParameterDetails = 'HEALTH_ANALYSIS'; update [ApplicationConfiguration] set val = @Dir  where Keys = 'DBSCRIPTSFILEPATH' and ParameterDetails = 'DIRECTORY_TO_SAVE_SCRIPT_FILE';  update [ApplicationConfiguration] set val = @Enable_XP_CmdShell  where Keys = 'ENABLE_IF_DISABLED_XP_CMDSHELL' and ParameterDetails = 'DELETE_EXT_EVENT_OLD_FILE_USING_XP_CMD_SHELL';  update [ApplicationConfiguration] set val = @AO_SECONDARY_LAG_SECONDS_THRESHOLD  where   ParameterDetails = 'AO_SECONDARY_LAG_SECONDS_THRESHOLD'; ", conn))
                    {


                        cmd.CommandType = CommandType.Text;

                        // The parameters are added as NVarChar without a size, so the provider
                        // infers each length from the value.
                        cmd.Parameters.Add("@TrackQryGreaterThan_N_Sec", SqlDbType.NVarChar).Value =
                            DropDownListQryHigherthanSec.SelectedValue.ToString();

                        cmd.Parameters.Add("@TopNQry", SqlDbType.NVarChar).Value =
                            DropDownListNQryToDisplay.SelectedValue.ToString();

                        cmd.Parameters.Add("@Dir", SqlDbType.NVarChar).Value =
                            DBScriptPath.ToString();

                        cmd.Parameters.Add("@Enable_XP_CmdShell", SqlDbType.NVarChar).Value =
                            DropDownList_Enable_XP_CmdShell.SelectedValue.ToString();

                        cmd.Parameters.Add("@AO_SECONDARY_LAG_SECONDS_THRESHOLD", SqlDbType.NVarChar).Value =
                           TextBoxAlwayOnSecondaryLagSeconds.Text.ToString();

                         

                        conn.Open();
                        cmd.ExecuteNonQuery();

                        if (conn.State == ConnectionState.Open)
                        {
                            conn.Close();
                            conn.Dispose();
                        }

                        LabelSaveStatus.Text = "Saved Successfully!";
                    }
                }
            }
            catch (Exception EX)
            {
                string jsonString = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(EX.Message.ToString());
                string scriptString = String.Format("alert({0});", jsonString);
                ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", scriptString, true);
            }

        }

       

        /// <summary>
        /// Starts licence activation. After basic input checks it counts attempts in view state and
        /// rejects a licence already applied on another machine. It then asks ExecuteNow for an
        /// approver's email address and a one-time code, emails the code to that address, and
        /// records the licence type. Finally it stores the licence fields in the session and
        /// redirects to New_Lic_Validate.aspx, where the code is entered. Errors are shown as
        /// alerts and in Label_ActivationStatus.
        /// </summary>
        protected void Button_UpdateLicence_Click(object sender, EventArgs e)
        {
            string otpmsg = "", msg = "";
            // The session's code and message entries are cleared first, so a failed attempt does
            // not leave a code from an earlier attempt for the validation page.
            Session["OTP_FROM_CLOUD_DB_RECEIVED"] = "";

            string Receivedotp = "", sendotpEmailText = "";
            Session["Label_OTP_sent_EmailID1"] = "";

            int NAVIGATE_TO_OTP_PAGE =0 ;

            // This value is read from the raw posted form under the field name
            // DropDownListLicType, not from a server control; the same read is repeated before the
            // licence type is stored.
            string otptype = Request.Form["DropDownListLicType"];
            try
            {
                // Accepts an email longer than three characters, a key longer than ten characters
                // and a numeric id strictly between 500000 and 1000001, that is 500001 to 1000000.
                // A non-numeric id makes Convert.ToInt32 throw, and the outer catch reports that
                // with the validation message.
                if (TextBox_LicEmail.Text.Length > 3 && TextBoxLicenceKey.Text.Length > 10 && Convert.ToInt32(TextBox_Lic_ID.Text) > 500000 && Convert.ToInt32(TextBox_Lic_ID.Text) < 1000001)
                {
                    // Only attempts that pass the input checks increment the counter. The fourth
                    // and fifth attempts get a warning prefix; from the sixth on this block is
                    // skipped and the click does nothing visible.
                    this.ViewState["ValidateLicenceTry"] = Convert.ToInt32(this.ViewState["ValidateLicenceTry"]) + 1;
                    // The counter lives in view state, so it survives postbacks but Page_Load
                    // resets it to zero when the page is requested fresh.
                    if (Convert.ToInt32(this.ViewState["ValidateLicenceTry"]) <= 5)
                    {
                        if (Convert.ToInt32(this.ViewState["ValidateLicenceTry"]) >= 4)
                        { otpmsg = "You have attempted " + this.ViewState["ValidateLicenceTry"].ToString() + " times invalid licence, out of 5 try." + Environment.NewLine; }
                        try
                        {
                            if ((Convert.ToInt32(TextBox_Lic_ID.Text) > 500000 && Convert.ToInt32(TextBox_Lic_ID.Text) < 1000001))
                            {
                                // A result of 1 from the remote check ends the attempt with an
                                // alert; by then the counter has already been incremented.
                                if (Convert.ToInt32(ExecuteNow.check_if_lic_already_applied_in_client_machine(TextBox_Lic_ID.Text.ToString(), TextBoxLicenceKey.Text.ToString())) == 1)
                                {
                                    string jsonString5 = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize("This License is invalid and already applied in one of machine. Please buy a valid license or contact support.");
                                    string scriptString5 = String.Format("alert({0});", jsonString5);
                                    ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", scriptString5, true);
                                    return;
                                }

                                if (Convert.ToInt32(this.ViewState["ValidateLicenceTry"]) <= 5)
                                {
                                    Session["NO_NET_CONNECTION"] = "NA";
                                    // msg becomes the recipient list of the request email and,
                                    // with one fixed address removed, is shown to the user. When
                                    // it equals 'NO_INTERNET', that is recorded in the session for
                                    // the validation page, but processing still continues.
                                    msg = ExecuteNow.Get_licence_Professional_Email(TextBox_Lic_ID.Text.ToString(), TextBoxLicenceKey.Text.ToString());
                                    if (msg.ToString() == "NO_INTERNET")
                                    {
                                        Session["NO_NET_CONNECTION"] = "NO_INTERNET";
                                    }

                                    // The value returned by Get_licence_Professional_OTP is what
                                    // goes into the session and the email. The generated code and
                                    // the IP address are passed to ExecuteNow as arguments.
                                    Receivedotp = ExecuteNow.Get_licence_Professional_OTP(TextBox_Lic_ID.Text.ToString(), TextBoxLicenceKey.Text.ToString(), ExecuteNow.GenerateOTP(), ExecuteNow.GetIPAddress());
                                    Session["OTP_FROM_CLOUD_DB_RECEIVED"] = Receivedotp.ToString();

                                    sendotpEmailText = "Hello , " + Environment.NewLine + " A user with below details wanted to acquire SQL Planner Licence : " + Environment.NewLine + "  " + ExecuteNow.GetIPAddress() + ", Email id ,mentioned by user, - " + TextBox_LicEmail.Text.ToString()
                                        + Environment.NewLine + Environment.NewLine + " please authenticate and approve by shareing this OTP: " + Session["OTP_FROM_CLOUD_DB_RECEIVED"].ToString()
                                        + Environment.NewLine + Environment.NewLine + " If you are not having sufficient SQL Planner licence, we still allow you usage of SQL Planner professional edition, however you should immediately buy additional SQL Planner licence by visiting to : dbtools-vendor[dot]example website "
                                        + Environment.NewLine + " If you believe you dont know this user, don't share this OTP and please inform us immediately ,with content of this email , by writting to support@dbtools-vendor.example " + Environment.NewLine
                                        + " Regards, " + Environment.NewLine + " SQL Planner" + Environment.NewLine + Environment.NewLine;

                                    // The 'INTERNALEMAIL' flag is passed to SendEmailToClient; the
                                    // other sends in this class pass 'NO'.
                                    SendEmailToClient.SendEmail(msg, " SQL Planner Licence request raised by a user ", sendotpEmailText, "INTERNALEMAIL");

                                    otpmsg = otpmsg + " Your Licence request is sent to " + msg.ToString().Replace(",sales@dbtools-vendor.example", "") + " , Please request him or her to share OTP with you , please check spam folder if email is not in Inbox. Please contact support if any issues.";
                                    // Setting this flag is the only way to reach the redirect
                                    // below; every error branch leaves it at 0.
                                    NAVIGATE_TO_OTP_PAGE = 1;
                                    string otptyp = Request.Form["DropDownListLicType"];
                                    // The licence type chosen in the posted form is stored before
                                    // the one-time code is confirmed.
                                    UpdateSrvrMonitoring_LicType_Subsrp_Perpetual(otptyp);
                                    // The validation page reads these three session values
                                    // together with the stored code.
                                    Session["TextBox_Lic_ID"] = TextBox_Lic_ID.Text.ToString();
                                    Session["TextBoxLicenceKey"] = TextBoxLicenceKey.Text.ToString();
                                    Session["TextBox_LicEmail"] = TextBox_LicEmail.Text.ToString();
                                   
                                    Session["Label_OTP_sent_EmailID1"] = otpmsg.ToString();
                                }





                                // The activation label is set even on success, although the
                                // redirect below then leaves this page.
                                Label_ActivationStatus.Text = otpmsg.ToString();
                            }
                            else
                            {
                                string jsonString1 = otpmsg.ToString() + " , There was error while activating SQL Planner professional edition , please enter valid Registration Number and Licence Key you received or Contact support at support@dbtools-vendor.example to get assistance or visit to https://www.dbtools-vendor.example/contact/ to see contact details to call us to get support soonest.";
                                if (Convert.ToInt32(this.ViewState["ValidateLicenceTry"]) >= 4)
                                { jsonString1 = jsonString1 + Environment.NewLine + " You have attempted " + this.ViewState["ValidateLicenceTry"].ToString() + " times invalid licence, out of 5 try."; }
                                Label_ActivationStatus.Text = jsonString1.ToString();
                                jsonString1 = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(jsonString1.ToString());
                                string scriptString1 = String.Format("alert({0});", jsonString1);
                                ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", scriptString1, true);
                            }
                        }
                        catch (Exception EXL)
                        {
                            string jsonString = EXL.Message.ToString() + " , There was error while activating SQL Planner professional edition , ensure you are connected to internet / enter valid Registration Number and Licence Key you received. Contact support at support@dbtools-vendor.example if it persist.";
                            if (Convert.ToInt32(this.ViewState["ValidateLicenceTry"]) >= 4)
                            { jsonString = jsonString + Environment.NewLine + " You have attempted " + this.ViewState["ValidateLicenceTry"].ToString() + " times invalid licence, out of 5 try."; }
                            Label_ActivationStatus.Text = jsonString.ToString();
                            jsonString = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(jsonString.ToString());
                            string scriptString = String.Format("alert({0});", jsonString);
                            ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", scriptString, true);
                        }
                    }
                }
                else
                {
                    // Shown when the input checks fail; the attempt counter is not incremented in
                    // this case.
                    string jsonString = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize("Please enter Valid Registration number , Licence key and email id(on which licence information was sent).");
                    string scriptString = String.Format("alert({0});", jsonString);
                    ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", scriptString, true);
                    return;
                }
            }
            catch (Exception EXL)
            {
                // Reached mainly when the registration number is not an integer. The exception
                // text is appended to the validation message.
                string jsonString = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize("Please enter Valid Registration number , Licence key and email id(on which licence information was sent) " + EXL.Message.ToString());
                string scriptString = String.Format("alert({0});", jsonString);
                ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", scriptString, true);
            }

            // The redirect comes after all the try/catch blocks. Response.Redirect ends the
            // request by throwing ThreadAbortException, which the generic catches above would
            // otherwise catch and show as an error.
            if(NAVIGATE_TO_OTP_PAGE == 1)
            {  Response.Redirect("New_Lic_Validate.aspx");    }
            

        }

        /// <summary>
        /// Select-all handler for the monitoring grid: copies the header checkbox state to the
        /// chkRow box in every row. It needs a header row, which exists only once the grid has been
        /// bound with data.
        /// </summary>
        protected void chckchanged(object sender, EventArgs e)
        {
            CheckBox chkAll = (CheckBox)GridViewMonitoringStatus.HeaderRow.FindControl("CheckBox_Checkall");
            foreach (GridViewRow row in GridViewMonitoringStatus.Rows)
            {
                CheckBox chk = (CheckBox)row.FindControl("chkRow");
                if (chkAll.Checked == true)
                {
                    chk.Checked = true;
                }
                else
                {
                    chk.Checked = false;
                }
            }
        }

        /// <summary>
        /// Same select-all behaviour for the audit job grid, using the same control ids inside that
        /// grid.
        /// </summary>
        protected void chckchanged_aud(object sender, EventArgs e)
        {
            CheckBox chkAll = (CheckBox)GridView_AuditJob.HeaderRow.FindControl("CheckBox_Checkall");
            foreach (GridViewRow row in GridView_AuditJob.Rows)
            {
                CheckBox chk = (CheckBox)row.FindControl("chkRow");
                if (chkAll.Checked == true)
                {
                    chk.Checked = true;
                }
                else
                {
                    chk.Checked = false;
                }
            }
        }

        /// <summary>
        /// Binds the monitored-server grid and the extended-event server drop-down from one query,
        /// then binds the audit job grid from usp_get_top_servers_Overall_dashboard. Each grid is
        /// left untouched when its query returns no rows. A failure in either query is shown as an
        /// alert.
        /// </summary>
        protected void LoadServerMonioringStatGrid()
        {
            // The save handlers read this grid's cells by position, so the markup's column layout
            // must keep the positions they expect. Rows are ordered by the Is_Monitoring value,
            // descending.
            string SelectQuery_srch = "select A.JobID,ServerAddress,UserID,Pwd,case Is_Monitoring when 1 then 'Monitoring' else 'Not Monitoring' end Is_Monitoring,ScheduleName, A.Login_Authentication_Type from [AlertMe] A with(nolock) inner join ScheduleDetailMaster SM with(nolock) on A.JobID = SM.JobID  Order by Is_Monitoring desc ";

            try
            {
                using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
                {

                    if (conn.State == ConnectionState.Closed)
                    {
                        conn.Open();
                    } 

                    using (SqlDataAdapter adapter = new SqlDataAdapter(SelectQuery_srch, conn))
                    {
                        adapter.SelectCommand.CommandTimeout = 60;   //  wait only 60 seconds if blocked
                        DataSet ds = new DataSet();
                        adapter.Fill(ds);
                        if (ds.Tables.Count > 0)
                        {
                            if (ds.Tables[0].Rows.Count > 0)
                            {
                                GridViewMonitoringStatus.DataSource = ds.Tables[0];
                                GridViewMonitoringStatus.DataBind();

                                // The drop-down reuses the same table, listing ServerAddress with
                                // JobID as each item's value. The extended-event handlers look up
                                // credentials by that JobID.
                                DropDownList_SelectServer_ExEv_Modify.DataSource = ds.Tables[0];
                                DropDownList_SelectServer_ExEv_Modify.DataTextField = "ServerAddress";
                                DropDownList_SelectServer_ExEv_Modify.DataValueField = "JobID";
                                DropDownList_SelectServer_ExEv_Modify.DataBind();
                            }
                        }
                    }

                    // The argument selects the audit job list from the dashboard procedure.
                    // Button_Save_Audit_Job_Mntr_Status_Click reads this grid's cells at the same
                    // positions as the monitoring grid.
                    using (SqlDataAdapter adapter = new SqlDataAdapter("exec usp_get_top_servers_Overall_dashboard 'AUDIT_JOB_LIST_STOP_RESUME' " , conn))
                    {
                        adapter.SelectCommand.CommandTimeout = 60;   //  wait only 60 seconds if blocked
                        DataSet ds = new DataSet();
                        adapter.Fill(ds);
                        if (ds.Tables.Count > 0)
                        {
                            if (ds.Tables[0].Rows.Count > 0)
                            {
                                GridView_AuditJob.DataSource = ds.Tables[0];
                                GridView_AuditJob.DataBind();
                            }
                        }
                    }

                }
            }
            catch (Exception EX)
            {
                string jsonString = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(EX.Message.ToString());
                string scriptString = String.Format("alert({0});", jsonString);
                ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", scriptString, true);
            }


        }
      

        /// <summary>
        /// Stops or resumes monitoring for each checked server in GridViewMonitoringStatus,
        /// according to the Stop/Resume radio buttons. For each row it changes the Windows
        /// scheduled job named in cell 6, runs a T-SQL batch on the remote server to stop or start
        /// the extended event sessions, and writes Is_Monitoring to AlertMe. Each row runs in its
        /// own try, so one unreachable server adds a line to err_msg and the loop continues. The
        /// summary alert lists the errors first, then the successes.
        /// </summary>
        protected void ButtonSaveServerMonitoringStatus_Click(object sender, EventArgs e)
        {

            string jsonString = "";
            string Success_Msg = "";
            string err_msg = "";
            string OS_Type = "";
            

            // Returns early with an alert when no row is checked, before anything is changed.
            if(validate_if_atleast_one_server_selected("SERVER")!="1")
            {
                jsonString = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(" Choose one or more Server to update !");
                string scriptString = String.Format("alert({0});", jsonString);
                ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", scriptString, true);
                return;
            }

            // The remote stop batch turns the product version into a year label and acts only when
            // that label is 2012 or higher. Example: productversion 13.0.5026.0 matches '13%',
            // gives '2016', casts to 2016 and passes, while 9.00.5000 gives 2005 and the batch
            // does nothing. It stops when the deadlock session exists with startup_state 1: all
            // three sessions are stopped and their startup is turned off, and a text row describes
            // the outcome.
            string sql_cmd = @"" +
                " if cast((SELECT   CASE                                                                          "+
				"   WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '8%' THEN '2000' "+
				" WHEN CONVERT(VARCHAR(128), SERVERPROPERTY  ('productversion')) like '9%' THEN '2005' "+
                "  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY  ('productversion')) like '10.0%' THEN '2008' "+
                "  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY  ('productversion')) like '10.5%' THEN '20082' "+
                "  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY  ('productversion')) like '11%' THEN '2012' "+
                "  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY  ('productversion')) like '12%' THEN '2014' "+
				" WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '13%' THEN '2016'   "+       
                "     WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '14%' THEN '2017'  "+      
                " WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '15%' THEN '2019'      "+  
                " ELSE '2021' "+
                " END                                                                                         "+               
                " ) as int)  >=2012  "+
                "  BEGIN  "+
                " IF EXISTS (SELECT name FROM sys.server_event_sessions   WHERE name = 'SQLPlanner_Deadlock_blocked_process') "+
               "     BEGIN"+
              " if (select startup_state from sys.server_event_sessions "+
              " where name = 'SQLPlanner_Deadlock_blocked_process') = 1 " +
              " begin"+ 
              " Alter EVENT SESSION SQLPlanner_Deadlock_blocked_process   ON SERVER STATE = STOP; " +
              
               " ALTER EVENT SESSION [SQLPlanner_Deadlock_blocked_process] ON SERVER " +
                " WITH(STARTUP_STATE = Off);" +

              " Alter EVENT SESSION SQLPlanner_long_queries   ON SERVER STATE = STOP; " +

              " ALTER EVENT SESSION SQLPlanner_long_queries ON SERVER " +
                " WITH(STARTUP_STATE = Off);" +
                
                
                " ALTER EVENT SESSION [SQLPlanner_query_wait_analysis] ON SERVER " +
                " STATE = STOP; " +

                 " ALTER EVENT SESSION [SQLPlanner_query_wait_analysis] ON SERVER " +
                " WITH(STARTUP_STATE = Off); " +
                "select 'extended event stopped' end else begin select 'extended event could not stopped or already stopped or it does not exist in this server' end" +
                " END "+
              " END;";

            // Mirror of the stop batch: it acts only when the deadlock session's startup_state is
            // 0, then starts all three sessions and turns their startup on. The deadlock session's
            // state alone decides for all three.
            string sql_cmdStart = @"if cast((SELECT   CASE                                                                          " +
                " WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '8%' THEN '2000' " +
                " WHEN CONVERT(VARCHAR(128), SERVERPROPERTY  ('productversion')) like '9%' THEN '2005' " +
                "  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY  ('productversion')) like '10.0%' THEN '2008' " +
                "  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY  ('productversion')) like '10.5%' THEN '20082' " +
                "  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY  ('productversion')) like '11%' THEN '2012' " +
                "  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY  ('productversion')) like '12%' THEN '2014' " +
                " WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '13%' THEN '2016'   " +
                "     WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '14%' THEN '2017'  " +
                " WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '15%' THEN '2019'      " +
                " ELSE '2021' " +
                " END                                                                                         " +
                " ) as int)  >=2012  " +
                "  BEGIN  " +
                " IF EXISTS (SELECT name FROM sys.server_event_sessions   WHERE name = 'SQLPlanner_Deadlock_blocked_process') " +
               "     BEGIN" +
              " if (select startup_state from sys.server_event_sessions " +
              " where name = 'SQLPlanner_Deadlock_blocked_process') = 0"+
              " begin" +
              " Alter EVENT SESSION SQLPlanner_Deadlock_blocked_process   ON SERVER STATE = START; " +
               " ALTER EVENT SESSION [SQLPlanner_Deadlock_blocked_process] ON SERVER " +
                " WITH(STARTUP_STATE = On);" +

                  " Alter EVENT SESSION SQLPlanner_long_queries   ON SERVER STATE = START; " +
                " ALTER EVENT SESSION SQLPlanner_long_queries ON SERVER " +
                " WITH(STARTUP_STATE = On); " +


                 " ALTER EVENT SESSION [SQLPlanner_query_wait_analysis] ON SERVER " +
                " STATE = START; " +

                 " ALTER EVENT SESSION [SQLPlanner_query_wait_analysis] ON SERVER " +
                " WITH(STARTUP_STATE = On); " +
                " select 'extended event started' end else begin select 'extended event could not started or already started or it does not exist in this server' end" +
                " END " +
              " END;"; 

            try
            {

                foreach (GridViewRow row in GridViewMonitoringStatus.Rows)
                { 
                    if(row.RowType == DataControlRowType.DataRow)
                    {
                        var _ISCheck = row.Cells[0].FindControl("chkRow") as CheckBox;



                        try
                        {
                            if (_ISCheck.Checked)
                            {
                                // The OS type stored for the JobID in cell 3 decides whether the
                                // remote batch is sent at all. It is fetched before the
                                // stop/resume choice so both branches can use it.
                                OS_Type = CommonMethods.get_scalar_value_for_application(row.Cells[3].Text.ToString(), "SQL_HOSTED_OSTYPE", "");

                                if (RadioButtonMonitoringStop.Checked)
                                {
                                    // Stopping first ends any running instance of the scheduled
                                    // job, then disables it so it is not started again. The resume
                                    // branch only re-enables the job.
                                    SchedulerCommand.Schedule_StopRunningJob(row.Cells[6].Text.ToString());
                                    SchedulerCommand.Schedule_DisableJob(row.Cells[6].Text.ToString());
                                    Success_Msg = Success_Msg + row.Cells[1].Text.ToString() + " - Data pulling frequency disabled , ";


                                    if (OS_Type.ToString() != "SQL Database (ManagedDB)")                                       //  Azure SQL DB does not allow this procedure
                                    {
                                        // The password in cell 5 is stored encrypted and is
                                        // decrypted with CryptoEngine for this remote call. Cell 1
                                        // gives the server, cell 4 the user and cell 7 the login
                                        // type passed to the connection-string builder.
                                        Success_Msg = Success_Msg +
                                            start_stop_extended_event_on_remote_srvr(row.Cells[1].Text.ToString(),
                                            row.Cells[4].Text.ToString(),
                                            CryptoEngine.Decrypt( row.Cells[5].Text.ToString(), CryptoEngine.CredentialKey ), sql_cmd, "master", row.Cells[7].Text.ToString());
                                    }
                                    // Cell 3 supplies the JobID, and '0' marks the server as not
                                    // monitored in AlertMe; the resume branch writes '1'.
                                    UpdateMonitoring_JobStatus(row.Cells[3].Text.ToString(), "0", "SERVER_MONITOR");
                                    Success_Msg = Success_Msg + System.Environment.NewLine;
                                }

                                else if (RadioButtonMonitoringResume.Checked)
                                {
                                     
                                    SchedulerCommand.Schedule_EnableJob(row.Cells[6].Text.ToString());
                                    Success_Msg = Success_Msg + row.Cells[1].Text.ToString() + " - Data pulling frequency enabled , ";

                                    if (OS_Type.ToString() != "SQL Database (ManagedDB)")                                       //  Azure SQL DB does not allow this procedure
                                    {
                                        Success_Msg = Success_Msg +
                                      start_stop_extended_event_on_remote_srvr(row.Cells[1].Text.ToString(),
                                       row.Cells[4].Text.ToString(),
                                       CryptoEngine.Decrypt(row.Cells[5].Text.ToString(), CryptoEngine.CredentialKey), sql_cmdStart, "master", row.Cells[7].Text.ToString());
                                    }

                                    UpdateMonitoring_JobStatus(row.Cells[3].Text.ToString(), "1", "SERVER_MONITOR");
                                    Success_Msg = Success_Msg + System.Environment.NewLine;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A row's failure is recorded with its server address and does not
                            // stop the other rows. Steps already done for that row, such as
                            // disabling the scheduled job, stay done.
                            err_msg = err_msg + " Server - " + row.Cells[1].Text.ToString() + " - " + ex.Message.ToString() + System.Environment.NewLine;
                        }



                    }

 
                }

                

                // Reloads both grids so the Is_Monitoring text reflects the updates just written.
                LoadServerMonioringStatGrid();

                jsonString = err_msg.ToString() + System.Environment.NewLine + Success_Msg.ToString();
                jsonString = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(jsonString.ToString());
                string scriptString = String.Format("alert({0});", jsonString);
                ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", scriptString, true);

            }
            catch (Exception EX)
            {
                // In this fallback the serialised exception text is appended to any success text
                // built so far, and the combined string is placed into alert(...).
                Success_Msg = Success_Msg + new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(EX.Message.ToString() + err_msg.ToString());
                string scriptString = String.Format("alert({0});", Success_Msg);
                ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", scriptString, true);
            }

        }



        /// <summary>
        /// Stops or resumes audit monitoring for each checked row of GridView_AuditJob. It follows
        /// the same per-row pattern as the server monitoring handler, with three differences: the
        /// remote batch toggles the server audit specification, the login type is fixed to 'SQL
        /// Server Authentication', and the status is written to AuditMe_Cred through the
        /// AUDIT_MONITOR module type.
        /// </summary>
        protected void Button_Save_Audit_Job_Mntr_Status_Click(object sender, EventArgs e)
        {

            string jsonString = "";
            string Success_Msg = "";
            string err_msg = "";
            string OS_Type = "";


            if (validate_if_atleast_one_server_selected("AUDIT") != "1")
            {
                jsonString = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(" Choose one or more Server to update !");
                string scriptString = String.Format("alert({0});", jsonString);
                ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", scriptString, true);
                return;
            }


            // Turns the audit specification off only when it is currently enabled, and returns a
            // confirmation row only in that case. Otherwise no row comes back, and
            // start_stop_extended_event_on_remote_srvr returns an exception message in its place.
            string sql_cmd = "     if (select is_state_enabled from sys.server_audit_specifications where name = 'SQLPlanner_ServerAudit_Specification') = 1 " +
                        " begin     " +
                        "    ALTER SERVER AUDIT SPECIFICATION [SQLPlanner_ServerAudit_Specification] WITH (STATE = OFF); " +
                        "    Select 'Audit Job Stoped.' " +
                        " end";

            // Turns the specification on only when is_state_enabled is 0. Like the stop batch, it
            // returns a row only when it changed something.
            string sql_cmdStart =    "     if (select is_state_enabled from sys.server_audit_specifications where name = 'SQLPlanner_ServerAudit_Specification') = 0 " +
                        " begin     " +
                        "    ALTER SERVER AUDIT SPECIFICATION [SQLPlanner_ServerAudit_Specification] WITH (STATE = ON); " +
                        "    Select 'Audit Job Started.' " +
                        " end";

             
                    
          

            try
            {

                foreach (GridViewRow row in GridView_AuditJob.Rows)
                {
                    if (row.RowType == DataControlRowType.DataRow)
                    {
                        var _ISCheck = row.Cells[0].FindControl("chkRow") as CheckBox;
                         
                        try
                        {
                            if (_ISCheck.Checked)
                            {
                                OS_Type = CommonMethods.get_scalar_value_for_application(row.Cells[3].Text.ToString(), "SQL_HOSTED_OSTYPE", "");

                                if (RadioButton_Audit_Stop.Checked)
                                {
                                    SchedulerCommand.Schedule_StopRunningJob(row.Cells[6].Text.ToString());
                                    SchedulerCommand.Schedule_DisableJob(row.Cells[6].Text.ToString());
                                    Success_Msg = Success_Msg + row.Cells[1].Text.ToString() + " - Data pulling frequency disabled , ";


                                   // For 'SQL Database (ManagedDB)' rows the remote batch is
                                   // skipped, but the scheduled job and the stored status are
                                   // still changed.
                                   if (OS_Type.ToString() != "SQL Database (ManagedDB)")
                                    {
                                        Success_Msg = Success_Msg +
                                            start_stop_extended_event_on_remote_srvr(row.Cells[1].Text.ToString(),
                                            row.Cells[4].Text.ToString(),
                                            CryptoEngine.Decrypt(row.Cells[5].Text.ToString(), CryptoEngine.CredentialKey), sql_cmd, "master", "SQL Server Authentication");
                                    }
                                    UpdateMonitoring_JobStatus(row.Cells[3].Text.ToString(), "0", "AUDIT_MONITOR");
                                    Success_Msg = Success_Msg + System.Environment.NewLine;
                                }

                                else if (RadioButton_Audit_Resume.Checked)
                                {

                                    SchedulerCommand.Schedule_EnableJob(row.Cells[6].Text.ToString());
                                    Success_Msg = Success_Msg + row.Cells[1].Text.ToString() + " - Data pulling frequency enabled , ";


                                   if (OS_Type.ToString() != "SQL Database (ManagedDB)")
                                    {
                                        Success_Msg = Success_Msg +
                                      start_stop_extended_event_on_remote_srvr(row.Cells[1].Text.ToString(),
                                       row.Cells[4].Text.ToString(),
                                       CryptoEngine.Decrypt(row.Cells[5].Text.ToString(), CryptoEngine.CredentialKey), sql_cmdStart, "master", "SQL Server Authentication");
                                    }

                                    UpdateMonitoring_JobStatus(row.Cells[3].Text.ToString(), "1", "AUDIT_MONITOR");
                                    Success_Msg = Success_Msg + System.Environment.NewLine;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            err_msg = err_msg + " Server - " + row.Cells[1].Text.ToString() + " - " + ex.Message.ToString() + System.Environment.NewLine;
                        }



                    }


                }



                // Reloads both grids so the audit rows show their new status.
                LoadServerMonioringStatGrid();

                jsonString = err_msg.ToString() + System.Environment.NewLine + Success_Msg.ToString();
                jsonString = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(jsonString.ToString());
                string scriptString = String.Format("alert({0});", jsonString);
                ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", scriptString, true);

            }
            catch (Exception EX)
            {
                Success_Msg = Success_Msg + new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(EX.Message.ToString() + err_msg.ToString());
                string scriptString = String.Format("alert({0});", Success_Msg);
                ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", scriptString, true);
            }

        }


        /// <summary>
        /// Returns the string '1' when at least one data row in the chosen grid has chkRow ticked,
        /// and '0' otherwise. 'SERVER' checks the monitoring grid and 'AUDIT' checks the audit
        /// grid; any other argument returns '0'. If a row has no chkRow, the cast yields null and
        /// reading Checked throws; the catch shows an alert and the value found so far is returned.
        /// </summary>
        protected string validate_if_atleast_one_server_selected(string validate_Server_or_Audit_count)
        {
            var atleast_one_server_selected = "0";

            try
            {              

                DataTable dt = new DataTable();
                dt.Columns.AddRange(new DataColumn[] { new DataColumn("JobID"), new DataColumn("ServerAddress"), new DataColumn("UserID"), new DataColumn("Pwd") });

                if((validate_Server_or_Audit_count.ToString() == "SERVER"))
                {
                    foreach (GridViewRow row in GridViewMonitoringStatus.Rows)
                    {

                        if (row.RowType == DataControlRowType.DataRow)
                        {

                            bool result = ((CheckBox)row.Cells[0].FindControl("chkRow")).Checked;

                            if (result)
                            {
                                atleast_one_server_selected = "1";

                            }
                        }

                    }
                }
                else if ((validate_Server_or_Audit_count.ToString() == "AUDIT"))
                {
                    foreach (GridViewRow row in GridView_AuditJob.Rows)
                    {

                        if (row.RowType == DataControlRowType.DataRow)
                        {

                            bool result = ((CheckBox)row.Cells[0].FindControl("chkRow")).Checked;

                            if (result)
                            {
                                atleast_one_server_selected = "1";
                            }
                        }

                    }
                }                 

            }
            catch (Exception EX)
            {
                string jsonString = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(EX.Message.ToString());
                string scriptString = String.Format("alert({0});", jsonString);
                ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", scriptString, true);
            }


            return atleast_one_server_selected;

        }
         

        /// <summary>
        /// Opens a connection to a monitored server using the connection string CommonMethods
        /// builds from the login type, server, database, user and plain password. It runs the given
        /// batch with a 30-second timeout and returns the first column of the first row as text.
        /// Errors inside the try never propagate: a failed connection, a timeout, or a batch that
        /// returns no row (ExecuteScalar yields null) all return the exception message instead.
        /// Callers append the returned text to their own messages.
        /// </summary>
        protected string start_stop_extended_event_on_remote_srvr(string server, string userid, string pwd, string sql_query, string _db_name = "master", string Login_Authentication_Type = "")
        {
            string result_status = "";
            string connstring = "";
            // The connection string is built before the try, so an exception from CommonMethods
            // reaches the caller instead of being returned as text.
            connstring = CommonMethods.get_specific_sql_auth_conn_string(Login_Authentication_Type.ToString(), server.ToString(), _db_name.ToString(), userid.ToString(), pwd.ToString());

            try
            {
                using (SqlConnection con = new SqlConnection(connstring))
                {
                    if (con.State == ConnectionState.Closed)
                    {
                        con.Open();
                    }
                    using (SqlCommand cmd = new SqlCommand(sql_query, con))
                    {
                        cmd.CommandType = CommandType.Text;
                        cmd.CommandTimeout = 30;  //  wait only 30 seconds for execution, as it should be simple execution
                        // The 30-second limit applies to running the batch. Opening the connection
                        // uses the connection string's own timeout.
                        result_status = result_status + cmd.ExecuteScalar().ToString();
                        cmd.Dispose();
                    }
                     
                }

            }
            catch (Exception EX)
            {
                result_status = result_status + EX.Message.ToString();
            }

            return result_status;
        }

        /// <summary>
        /// Sets Is_Monitoring for one JobID, in AlertMe for SERVER_MONITOR or in AuditMe_Cred for
        /// AUDIT_MONITOR. Any other module type opens and closes the connection without writing.
        /// Null arguments are sent as empty strings. Exceptions propagate to the caller's per-row
        /// catch.
        /// </summary>
        public void UpdateMonitoring_JobStatus(string JobID, string SetMonitoringStatus,string Monitoring_ModuleType)
        {
            using (SqlConnection Compact_DB_conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                if (Compact_DB_conn.State == ConnectionState.Closed)
                {
                    Compact_DB_conn.Open();
                }

                if (Monitoring_ModuleType.ToString() == "SERVER_MONITOR")
                {
                    using (SqlCommand cmd = new SqlCommand(" update [AlertMe] set [Is_Monitoring] = @Is_Monitoring where JobID = @JobID ", Compact_DB_conn))
                    {
                        cmd.Parameters.AddWithValue("@Is_Monitoring", SetMonitoringStatus ?? "");
                        cmd.Parameters.AddWithValue("@JobID", JobID ?? "");
                        cmd.CommandType = CommandType.Text;
                        cmd.ExecuteNonQuery();
                        cmd.Dispose();
                    }
                }
                else if (Monitoring_ModuleType.ToString() == "AUDIT_MONITOR")
                {
                    using (SqlCommand cmd = new SqlCommand(" update [AuditMe_Cred] set [Is_Monitoring] = @Is_Monitoring where JobID = @JobID ", Compact_DB_conn))
                    {
                        cmd.Parameters.AddWithValue("@Is_Monitoring", SetMonitoringStatus ?? "");
                        cmd.Parameters.AddWithValue("@JobID", JobID ?? "");
                        cmd.CommandType = CommandType.Text;
                        cmd.ExecuteNonQuery();
                        cmd.Dispose();
                    }
                }


                Compact_DB_conn.Close();
                Compact_DB_conn.Dispose();
            }


        }
          
        /// <summary>
        /// Stores the licence type in ApplicationConfiguration under a fixed key. SUBSCRIPTION and
        /// PERPETUAL are replaced by fixed stored strings before saving; any other value is saved
        /// unchanged, and null is saved as an empty string. Licence activation calls it before the
        /// one-time code is confirmed.
        /// </summary>
        public void UpdateSrvrMonitoring_LicType_Subsrp_Perpetual(string LIC_TYPE)
        {
            using (SqlConnection Compact_DB_conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                if (Compact_DB_conn.State == ConnectionState.Closed)
                {
                    Compact_DB_conn.Open();
                }


                if (LIC_TYPE == "SUBSCRIPTION")
                {
                    LIC_TYPE = "oVX55tAIgLkr6UAPFNKD6Q==";
                }
                else if (LIC_TYPE == "PERPETUAL")
                {
                    LIC_TYPE = "JqUTHrrcYRu+V99qrHmkWA==";
                }

                using (SqlCommand cmd = new SqlCommand(" update ApplicationConfiguration set val = @LicType where [Keys] = 'DQoarcRGrXpV1UpQq8yft2hC6S42zKMAahwwf9myR0lLNXgiMPPjOw==' ", Compact_DB_conn))
                {
                    cmd.Parameters.AddWithValue("@LicType", LIC_TYPE ?? "");
                    cmd.CommandType = CommandType.Text;
                    cmd.ExecuteNonQuery();
                    cmd.Dispose();
                }





                Compact_DB_conn.Close();
                Compact_DB_conn.Dispose();
            }
        }


        /// <summary>
        /// Sets up uploading to a satellite server. Create_Satellite_LinkedServer must return 'YES'
        /// before anything is written. After that, the satellite address and database are stored,
        /// the sync job rows are inserted or updated, and a Windows scheduled task that runs the
        /// console application every N minutes is recreated. Any other result from the
        /// linked-server step is shown in red in the label.
        /// </summary>
        protected void Button_Add_Sat_Server_Click(object sender, EventArgs e)
        {
            string sat_Linkedserver_created = "NO";
            string data = "", jsonString = "";

            // The satellite server, user, password and database are passed exactly as typed; the
            // linked-server step runs on every click.
            sat_Linkedserver_created = Create_Satellite_LinkedServer(TextBoxSatelliteServer.Text.ToString(), TextBoxSatelliteUser.Text.ToString(), TextBoxSatellitePassword.Text.ToString(), TextBoxSatelliteDBName.Text.ToString());
            var Synch_Description =  TextBoxLocalClientSiteName.Text.ToString();
            var Synch_Email_Err = TextBoxEmail_SyncErr.Text.ToString();
            // The frequency is read as text from the drop-down and used both in the SQL schedule
            // rows and as the schtasks /mo value, so it must be a whole number of minutes.
            var Synch_Min = DropDownList_Sch_Freq_Min.Text.ToString();

            // The batch is keyed on the job name. The first run inserts the job, its command row
            // and its schedule under a fixed JobID; later runs only update the email recipient and
            // the description. The stored frequency and schedule text therefore keep their first
            // values, while the scheduled task below is recreated with the current one.
            string InsertCommand = " if not exists (select 1 from [JobMaster] where JobName = 'SYNC_MONITORING_DATA_TO_SATELLITE') " +
                " begin " +
                "       insert into [JobMaster](JobID, JobName, JobDescription, JobType, CreateDate, JobExecutionStatusEmailRecepient) " +
                " values('C5AFE56E-D4E9-47E6-A470-000084051232', 'SYNC_MONITORING_DATA_TO_SATELLITE', @JobDescription, 51, GETDATE(), @EmailRecepient) " +
 
                " insert into[BackupJobConfiguration]([BackupID], [JobID], [ShowPreparedSQL],JobExecutionStatusEmailRecepient) " +
                "       values(newid(), 'C5AFE56E-D4E9-47E6-A470-000084051232', ' exec [usp_upload_sqlPlanner_data_to_satellite] ', @EmailRecepient) " +

                " insert into[ScheduleDetailMaster] " +
                " ([ScheduleID],[JobID],[ScheduleName], [ScheduleStartDateTime], [Sch_Description],[Frequency]) " +
                "       values(newid(), 'C5AFE56E-D4E9-47E6-A470-000084051232', 'SQLMaint_Upload_To_Satellite', getdate(), 'Occurs at every ' + @Frequency + ' Minutes', @Frequency)  " +
                " end " +
                "   else " +
                "    begin  "+
                "   update[JobMaster] set JobExecutionStatusEmailRecepient = @EmailRecepient, JobDescription = @JobDescription where JobName = 'SYNC_MONITORING_DATA_TO_SATELLITE'" +
                "      update[BackupJobConfiguration] set JobExecutionStatusEmailRecepient = @EmailRecepient where JobID = 'C5AFE56E-D4E9-47E6-A470-000084051232'" +
                "   end";

            try
            {
                
                

                if (sat_Linkedserver_created == "YES")
                {
                    using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
                    {
                        if (conn.State == ConnectionState.Closed)
                        {
                            conn.Open();
                        }

                        // The SATELLITE_SERVER row keeps the database name in Keys and the server
                        // in val, each wrapped in brackets. Server SAT01 with database Planner is
                        // stored as Keys [Planner] and val [SAT01].
                        using (SqlCommand cmd1 = new SqlCommand(@" update [ApplicationConfiguration] set [Keys] = @SatelliteDBName , " +
                            "val = @SatelliteServer where ParameterDetails = 'SATELLITE_SERVER' ", conn))
                        {
                            cmd1.Parameters.AddWithValue("@SatelliteDBName", "[" + TextBoxSatelliteDBName.Text.ToString() + "]");
                            cmd1.Parameters.AddWithValue("@SatelliteServer", "[" + TextBoxSatelliteServer.Text.ToString() + "]");
                            cmd1.CommandType = CommandType.Text;
                            cmd1.ExecuteNonQuery();
                            cmd1.Dispose();
                        }

                        using (SqlCommand cmd3 = new SqlCommand(InsertCommand, conn))
                        {
                            cmd3.Parameters.AddWithValue("@JobDescription", Synch_Description.ToString());
                            cmd3.Parameters.AddWithValue("@EmailRecepient", Synch_Email_Err.ToString());
                            cmd3.Parameters.AddWithValue("@Frequency", Synch_Min.ToString());

                            cmd3.CommandType = CommandType.Text;
                            cmd3.ExecuteNonQuery();
                            cmd3.Dispose();
                        }

                        // Create the scheduler job that uploads monitoring data to the satellite server
                        var jobNameOfScheduler = "SQLMaint_Upload_To_Satellite";
                        // The task's first run is set to the current time to the minute, so a
                        // click at 14:05:37 creates a task starting at 14:05.
                        var MinsOfscheduler = System.DateTime.Now.ToString("HH:mm");
                        var MinsOfschedulerLabel = "Occurs at every " + Synch_Min.ToString() + " Minutes ";
                        var execute_command = System.Web.Configuration.WebConfigurationManager.AppSettings["ConsoleApplicationPath"];
                        var Synch_JobType = "C5AFE56E-D4E9-47E6-A470-000084051232";

                        // The task is deleted by name first, so repeated clicks replace the
                        // schedule instead of failing on an existing task name.
                        SchedulerCommand.Schedule_DeleteJob(jobNameOfScheduler.ToString());

                        // Builds the cmd.exe argument. With 15 minutes at 14:05 it reads /C
                        // schtasks /create /sc minute /ru SYSTEM /mo 15 /st 14:05 /tn
                        // "SQLMaint_Upload_To_Satellite", then /tr, whose value wraps the console
                        // path in escaped quotes and appends the fixed JobID directly after the
                        // closing quote.
                        var arguments = @"/C schtasks /create /sc minute /ru SYSTEM /mo " + Synch_Min.ToString() +
                        " /st " + MinsOfscheduler.ToString() + @" /tn " + "\"" + jobNameOfScheduler.ToString() + "\"" +
                        @" /tr " + "\"\\\"" + execute_command.ToString() + "\\\"" + Synch_JobType.ToString() + "\"";

                        ProcessStartInfo processInfo;
                        Process process;

                        processInfo = new ProcessStartInfo("cmd.exe");
                        processInfo.UseShellExecute = true;
                        processInfo.FileName = "cmd.exe";
                        // The runas verb asks Windows to start cmd.exe elevated, which needs
                        // UseShellExecute set to true. The process is started but not awaited, so
                        // schtasks' exit code is never read and the label reports success once the
                        // process starts.
                        processInfo.Verb = "runas";
                        processInfo.Arguments = arguments;
                        processInfo.CreateNoWindow = true;
                        process = Process.Start(processInfo);

                        conn.Close();
                        conn.Dispose();
                    }
                    Label_Sate_Info_AddedOrNot.ForeColor = System.Drawing.Color.Green;
                    Label_Sate_Info_AddedOrNot.Text = "Linked Server successfully created";
                }
                else
                {
                    Label_Sate_Info_AddedOrNot.ForeColor = System.Drawing.Color.Red;
                    Label_Sate_Info_AddedOrNot.Text = sat_Linkedserver_created.ToString();
                }
            }
            catch (Exception EX)
            {
                Label_Sate_Info_AddedOrNot.ForeColor = System.Drawing.Color.Red;
                Label_Sate_Info_AddedOrNot.Text = EX.Message.ToString();
            }
        }

        /// <summary>
        /// Asks the local database to create a linked server through create_linked_serer, then
        /// waits half a second. It then checks the satellite by connecting to it directly with the
        /// supplied credentials and switching to the named database. Returns 'YES' when that check
        /// selects 1, 'Error' for any other value, or a message starting 'Linked Server could not
        /// be created' when either step throws.
        /// </summary>
        protected static string Create_Satellite_LinkedServer(string server, string userid, string passwrd, string databasename)
        {
            string sat_Linkedserver_created = "NO";
            
            string sqlcmmnd = " exec create_linked_serer @server, @userid, @passwrd";

            string connstring = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            // SqlConnectionStringBuilder quotes each value as needed, so a password containing ';'
            // stays a single value in the resulting connection string.
            string connstring2 = new SqlConnectionStringBuilder { DataSource = server.ToString(), InitialCatalog = databasename.ToString(), UserID = userid.ToString(), Password = passwrd.ToString() }.ConnectionString;

            try
            {
                using (SqlConnection conn1 = new SqlConnection(connstring))
                {
                    if (conn1.State == ConnectionState.Closed)
                    {
                        conn1.Open();
                    }
                    using (SqlCommand cmd = new SqlCommand(sqlcmmnd, conn1))
                    {
                        cmd.Parameters.AddWithValue("@server", server.ToString());
                        cmd.Parameters.AddWithValue("@userid", userid.ToString());
                        cmd.Parameters.AddWithValue("@passwrd", passwrd.ToString());
                        cmd.CommandType = CommandType.Text;
                        cmd.ExecuteNonQuery();
                        cmd.Dispose();

                        // Fixed half-second pause before the direct connection is tried.
                        System.Threading.Thread.Sleep(500);  // wait 500 millisecond for linked server to create
                    }



                    using (SqlConnection conn2 = new SqlConnection(connstring2))
                    {

                        if (conn2.State == ConnectionState.Closed)
                        {
                            conn2.Open();
                        }

                        // Closing brackets in the name are doubled before the name is wrapped, so
                        // a database named a]b becomes [a]]b]. If the database does not exist the
                        // batch fails, and the catch turns that into the error message.
                        using (SqlCommand cmd = new SqlCommand(" use [" + databasename.ToString().Replace("]", "]]") + "] Select 1 as output_", conn2))
                        {
                            cmd.CommandType = CommandType.Text;
                            sat_Linkedserver_created = cmd.ExecuteScalar().ToString();

                            if (sat_Linkedserver_created == "1")
                            {
                                sat_Linkedserver_created = "YES";
                            }
                            else
                            {
                                sat_Linkedserver_created = "Error";
                            }

                            cmd.Dispose();



                        }

                    }



                    conn1.Close();
                    conn1.Dispose();



                }





            }
            catch (Exception EX)
            {
                sat_Linkedserver_created = "Linked Server could not be created , Error - " + EX.Message.ToString();
            }


            return sat_Linkedserver_created;
        }

        /// <summary>
        /// Only navigates to the index defragmentation page; nothing on this page is saved first.
        /// </summary>
        protected void ButtonCreateIndexDefragJob_Click(object sender, EventArgs e)
        {
            Response.Redirect("Index_Shrink_DB.aspx");
        }

        /// <summary>
        /// Rebuilds the wait-type filter cache with a 600-second timeout and confirms in
        /// LabelRefreshStatus. There is no catch, so a failure goes to the page's normal
        /// unhandled-error handling.
        /// </summary>
        protected void ButtonRefreshParamCache_Click(object sender, EventArgs e)
        {
            using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                if (conn.State == ConnectionState.Closed)
                {
                    conn.Open();
                }

                using (SqlCommand cmd = new SqlCommand("exec [usp_get_WaitType_Param_for_WaitType] null,'ALL_WAITTYPE_DB_POPULATE_PARAM_CACHE' ", conn))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandTimeout = 600;
                    cmd.ExecuteNonQuery();
                    LabelRefreshStatus.Text = "Filter criteria cache updated.";
                    cmd.Dispose();
                }
                conn.Close();
                conn.Dispose();

            }
        }

        /// <summary>
        /// Acts on the deadlock/blocked-process session of the server selected in the drop-down:
        /// stop, start, or drop and recreate, depending on which radio button is checked. The
        /// credential entries are cleared in view state and reloaded for the selected JobID before
        /// any branch runs. If no AlertMe row matches, they stay empty and the remote connection
        /// error is returned in the alert.
        /// </summary>
        protected void ButtonDDLK_StopStartExEv_Click(object sender, EventArgs e)
        {
            // SelectedItem is null when the drop-down is empty, and the call then throws before
            // any branch runs.
            string JobID_Linked_ServerName = DropDownList_SelectServer_ExEv_Modify.SelectedItem.Value.ToString();
            this.ViewState["Server"] = "";
            this.ViewState["userid"] = "";
            this.ViewState["pwd"] = "";
            this.ViewState["SQL_Hosted_OSType"] = "";
            this.ViewState["Extended_Event_File_Drive_Location"] = "";
            this.ViewState["Login_Authentication_Type"] = "";
            string sql_query = "";

            // Must run before the branches, because each branch reads the credentials, OS type and
            // file location from view state.
            get_server_credential_fromSQLPlanner_DB(JobID_Linked_ServerName);
            if (RadioButtonStop.Checked)
            {
                try
                {
                    // Stops the session only when it exists with startup_state 1; startup is
                    // switched off before the running session is stopped. A message row is
                    // returned whenever the session exists, and no row when it does not.
                    sql_query = "IF EXISTS (SELECT name FROM sys.server_event_sessions   WHERE name = 'SQLPlanner_Deadlock_blocked_process') BEGIN " +
                    " if (select startup_state from sys.server_event_sessions where name = 'SQLPlanner_Deadlock_blocked_process') = 1 " +
                            " begin" +

                                " ALTER EVENT SESSION [SQLPlanner_Deadlock_blocked_process] ON SERVER " +
                                " WITH(STARTUP_STATE = Off);" +
                                " Alter EVENT SESSION SQLPlanner_Deadlock_blocked_process   ON SERVER STATE = STOP; " +

                                "select 'extended event stopped ' end else begin " +
                        "select 'extended event could not stopped or already stopped or it does not exist in this server' end " +
                                " END ";

                    string result = "";

                    result = start_stop_extended_event_on_remote_srvr(this.ViewState["Server"].ToString(), this.ViewState["userid"].ToString(), this.ViewState["pwd"].ToString(), sql_query, "master", this.ViewState["Login_Authentication_Type"].ToString());
                    result = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result.ToString());
                    string scriptString = String.Format("alert({0});", result);

                    ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", scriptString, true);

                }
                catch (Exception EX)
                {
                    string jsonString = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(EX.Message.ToString());
                    string scriptString = String.Format("alert({0});", jsonString);
                    ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", scriptString, true);
                }
            }
            else if (RadioButtonStart.Checked)
            {
                try
                {
                    // Start counterpart: acts when startup_state is 0, and turns startup on before
                    // starting the session.
                    sql_query = "IF EXISTS (SELECT name FROM sys.server_event_sessions   WHERE name = 'SQLPlanner_Deadlock_blocked_process') BEGIN " +
                    " if (select startup_state from sys.server_event_sessions where name = 'SQLPlanner_Deadlock_blocked_process') = 0 " +
                            " begin" +
                                " 	ALTER EVENT SESSION[SQLPlanner_Deadlock_blocked_process] ON SERVER " +
                                " 	WITH(STARTUP_STATE = On);" +
                                " Alter EVENT SESSION SQLPlanner_Deadlock_blocked_process   ON SERVER STATE = START; " +

                                " select 'extended event Started'  end  else  begin	  select 'extended event could not Started or already Started or it does not exist in this server' end  end ";



                    string result = "";

                    result = start_stop_extended_event_on_remote_srvr(this.ViewState["Server"].ToString(), this.ViewState["userid"].ToString(), this.ViewState["pwd"].ToString(), sql_query, "master", this.ViewState["Login_Authentication_Type"].ToString());
                    result = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result.ToString());
                    string scriptString = String.Format("alert({0});", result);
                    ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", scriptString, true);


                }
                catch (Exception EX)
                {
                    string jsonString = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(EX.Message.ToString());
                    string scriptString = String.Format("alert({0});", jsonString);
                    ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", scriptString, true);
                }

            }
            else if (RadioButtonDrpCreate.Checked)
            {
                string resultpath = "";
                try
                {
                    // Windows servers get a file target in a folder that xp_create_subdir creates
                    // under the stored drive letter. For drive D and JobID 1a2b-3c the file is
                    // D:\SQLPlanner_dir_Deadlock_detect\SQLPlanner_Deadlock_detection_data_1a2b3c.xel,
                    // with the hyphens removed from the JobID.
                    if (this.ViewState["SQL_Hosted_OSType"].ToString() == "WINDOWS")
                    {
                        // The rebuild drops any existing session and recreates it with the
                        // blocked-process and deadlock report events and a file target of
                        // max_file_size 10 with 4 rollover files. It then sets the blocked process
                        // threshold option to 5 and starts the session. The whole block is inside
                        // TRY/CATCH, so the single returned row holds either the success text or
                        // the SQL error message. Below the 2012 version test nothing is returned.
                        resultpath = @" if cast((SELECT   CASE                                                                            
   WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '8%' THEN '2000' 
 WHEN CONVERT(VARCHAR(128), SERVERPROPERTY  ('productversion')) like '9%' THEN '2005' 
  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY  ('productversion')) like '10.0%' THEN '2008' 
  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY  ('productversion')) like '10.5%' THEN '20082' 
  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY  ('productversion')) like '11%' THEN '2012' 
  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY  ('productversion')) like '12%' THEN '2014' 
 WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '13%' THEN '2016'                       
     WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '14%' THEN '2017'                  
 WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '15%' THEN '2019'                        
 ELSE '2021' 
 END                                                                                         
 ) as int)  >=2012   
  BEGIN
declare @msg nvarchar(1000) = '' 
begin try IF EXISTS (SELECT name FROM sys.server_event_sessions   WHERE name = 'SQLPlanner_Deadlock_blocked_process') 
begin DROP EVENT SESSION SQLPlanner_Deadlock_blocked_process ON SERVER; end 
EXEC master.sys.xp_create_subdir  '" + this.ViewState["Extended_Event_File_Drive_Location"].ToString() + @":\SQLPlanner_dir_Deadlock_detect' " +
                        " CREATE EVENT SESSION [SQLPlanner_Deadlock_blocked_process] ON SERVER " +
                        "ADD EVENT sqlserver.blocked_process_report " +
                        "(ACTION(sqlserver.client_app_name, " +
                        "sqlserver.client_hostname, " +
                        "sqlserver.database_name," +
                        "sqlserver.username," +
                        "sqlserver.sql_text)) , " +
                        "ADD EVENT sqlserver.xml_deadlock_report    " +
                        "(ACTION(sqlserver.client_app_name, " +
                        "sqlserver.client_hostname, " +
                        "sqlserver.database_name," +
                        "sqlserver.username," +
                        "sqlserver.sql_text))" +
                        "ADD TARGET package0.asynchronous_file_target(SET filename = N'" + this.ViewState["Extended_Event_File_Drive_Location"].ToString() + @":\SQLPlanner_dir_Deadlock_detect\SQLPlanner_Deadlock_detection_data_" + DropDownList_SelectServer_ExEv_Modify.SelectedItem.Value.ToString().Replace("-", "") + @".xel', max_file_size=(10), max_rollover_files=4)" +
                        " WITH (MAX_DISPATCH_LATENCY = 10SECONDS, STARTUP_STATE=ON) " +

                        @" EXEC sp_configure 'show advanced options', 1 ; 
 RECONFIGURE WITH OVERRIDE; 
  EXEC sp_configure 'blocked_process', '5'; RECONFIGURE WITH OVERRIDE; 
  ALTER EVENT SESSION [SQLPlanner_Deadlock_blocked_process] ON SERVER STATE = START; 
  set @msg = 'Extended Event - SQLPlanner_Deadlock_blocked_process - were dropped and recreated successfully.'
 select @msg
	End try
	begin catch
	select @msg= error_message()
 select @msg 
 end catch
END ";
                    }
                    else
                    {
                        // For any other OS type the stored location is used as a complete path
                        // prefix. No drive colon or folder is added and no folder is created, so
                        // the value must end with the path separator: /data/xe/ gives
                        // /data/xe/SQLPlanner_Deadlock_detection_data_ followed by the JobID and
                        // .xel. RECONFIGURE runs here without WITH OVERRIDE.
                        resultpath = @" if cast((SELECT   CASE                                                                            
   WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '8%' THEN '2000' 
 WHEN CONVERT(VARCHAR(128), SERVERPROPERTY  ('productversion')) like '9%' THEN '2005' 
  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY  ('productversion')) like '10.0%' THEN '2008' 
  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY  ('productversion')) like '10.5%' THEN '20082' 
  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY  ('productversion')) like '11%' THEN '2012' 
  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY  ('productversion')) like '12%' THEN '2014' 
 WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '13%' THEN '2016'                       
     WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '14%' THEN '2017'                  
 WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '15%' THEN '2019'                        
 ELSE '2021' 
 END                                                                                         
 ) as int)  >=2012   
  BEGIN
declare @msg nvarchar(1000) = '' 
begin try 
IF EXISTS (SELECT name FROM sys.server_event_sessions   WHERE name = 'SQLPlanner_Deadlock_blocked_process') 
begin DROP EVENT SESSION SQLPlanner_Deadlock_blocked_process ON SERVER; end 
CREATE EVENT SESSION [SQLPlanner_Deadlock_blocked_process] ON SERVER 
ADD EVENT sqlserver.blocked_process_report 
(ACTION(sqlserver.client_app_name, 
sqlserver.client_hostname, 
sqlserver.database_name,
sqlserver.username,
sqlserver.sql_text)) , 
ADD EVENT sqlserver.xml_deadlock_report    
(ACTION(sqlserver.client_app_name, 
sqlserver.client_hostname, 
sqlserver.database_name,
sqlserver.username,
sqlserver.sql_text))
ADD TARGET package0.asynchronous_file_target(SET filename = N'" + this.ViewState["Extended_Event_File_Drive_Location"].ToString() + @"SQLPlanner_Deadlock_detection_data_" + DropDownList_SelectServer_ExEv_Modify.SelectedItem.Value.ToString().Replace("-", "") + @".xel', max_file_size=(10), max_rollover_files=4)
WITH (MAX_DISPATCH_LATENCY = 10SECONDS, STARTUP_STATE=ON)  

 EXEC sp_configure 'show advanced options', 1 ; 
 RECONFIGURE ; 
  EXEC sp_configure 'blocked_process', '5'; RECONFIGURE ; 
  ALTER EVENT SESSION [SQLPlanner_Deadlock_blocked_process] ON SERVER STATE = START; 
  set @msg = 'Extended Event - SQLPlanner_Deadlock_blocked_process - were dropped and recreated successfully.'
 select @msg
	End try
	begin catch
	select @msg= error_message()
 select @msg 
 end catch
END ";
                    }


                    string result = "";

                    // The batch always runs in master for this session, whatever the server's OS
                    // type.
                    result = start_stop_extended_event_on_remote_srvr(this.ViewState["Server"].ToString(), this.ViewState["userid"].ToString(), this.ViewState["pwd"].ToString(), resultpath, "master", this.ViewState["Login_Authentication_Type"].ToString());
                    result = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result.ToString());
                    string scriptString = String.Format("alert({0});", result);
                    ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", scriptString, true);
                }
                catch (Exception EX)
                {
                    string jsonString = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(EX.Message.ToString());
                    string scriptString = String.Format("alert({0});", jsonString);
                    ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", scriptString, true);
                } 
            } 
        }


        /// <summary>
        /// Same stop, start and rebuild choices for the long-query session. For servers whose OS
        /// type is 'SQL Database (ManagedDB)', the batches target a database-scoped session and run
        /// in the database picked in DropDownListAz_DB instead of master. Only the server, user and
        /// password entries are cleared before the credentials are reloaded.
        /// </summary>
        protected void ButtonLongQRY_StopStartExEv_Click(object sender, EventArgs e)
        {

            string JobID_Linked_ServerName = DropDownList_SelectServer_ExEv_Modify.SelectedItem.Value.ToString();
            string database_name = "master";
            this.ViewState["Server"] = "";
            this.ViewState["userid"] = "";
            this.ViewState["pwd"] = "";
            get_server_credential_fromSQLPlanner_DB(JobID_Linked_ServerName);
            if (RadioButtonStop.Checked)
            {
                try
                {
                    string result = "";
                    string sql_query = "IF EXISTS (SELECT name FROM sys.server_event_sessions   WHERE name = 'SQLPlanner_long_queries') BEGIN " +
                    " if (select startup_state from sys.server_event_sessions where name = 'SQLPlanner_long_queries') = 1 " +
                            " begin" +
                            " ALTER EVENT SESSION [SQLPlanner_long_queries] ON SERVER " +
                            " WITH(STARTUP_STATE = Off);" +
                                "	" +
                                "	" +
                                "	Alter EVENT SESSION SQLPlanner_long_queries   ON SERVER STATE = STOP; " +
                                "select 'extended event stopped ' end else begin " +
                        "select 'extended event could not stopped or already stopped or it does not exist in this server' end " +
                                " END ";

                    // The server-scoped batch is built first; the managed case replaces both it
                    // and the target database.
                    if ((this.ViewState["SQL_Hosted_OSType"].ToString() == "SQL Database (ManagedDB)"))
                    {
                        database_name = DropDownListAz_DB.SelectedItem.Value.ToString();

                        sql_query = "IF EXISTS (SELECT name FROM sys.database_event_sessions   WHERE name = 'SQLPlanner_long_queries') BEGIN " +
                   " if (select startup_state from sys.database_event_sessions where name = 'SQLPlanner_long_queries') = 1 " +
                           " begin" +
                           " ALTER EVENT SESSION [SQLPlanner_long_queries] ON Database " +
                           " WITH (STARTUP_STATE = Off);" +
                               "	" +
                               "	" +
                               "	Alter EVENT SESSION SQLPlanner_long_queries ON Database STATE = STOP; " +
                               "select 'extended event stopped ' end else begin " +
                       "select 'extended event could not stopped or already stopped or it does not exist in this server' end " +
                               " END ";


                    }

                    result = start_stop_extended_event_on_remote_srvr(this.ViewState["Server"].ToString(), this.ViewState["userid"].ToString(), this.ViewState["pwd"].ToString(), sql_query, database_name, this.ViewState["Login_Authentication_Type"].ToString());
                    result = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result.ToString());
                    string scriptString = String.Format("alert({0});", result);

                    ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", scriptString, true);

                }
                catch (Exception EX)
                {
                    string jsonString = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(EX.Message.ToString());
                    string scriptString = String.Format("alert({0});", jsonString);
                    ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", scriptString, true);
                }
            }
            else if (RadioButtonStart.Checked)
            {
                try
                {
                    string result = "";
                    string sql_query = "IF EXISTS (SELECT name FROM sys.server_event_sessions   WHERE name = 'SQLPlanner_long_queries') BEGIN " +
                    " if (select startup_state from sys.server_event_sessions where name = 'SQLPlanner_long_queries') = 0 " +
                            " begin" +
                            "	" +
                            "	" +
                            "	ALTER EVENT SESSION [SQLPlanner_long_queries] ON SERVER " +
                            "	WITH(STARTUP_STATE = On);" +
                                "	Alter EVENT SESSION SQLPlanner_long_queries   ON SERVER STATE = START; " +

                                "select 'extended event Started'  end  else  begin	  select 'extended event could not Started or already Started or it does not exist in this server' end  end ";


                    if ((this.ViewState["SQL_Hosted_OSType"].ToString() == "SQL Database (ManagedDB)"))
                    {
                        database_name = DropDownListAz_DB.SelectedItem.Value.ToString();

                        sql_query = "IF EXISTS (SELECT name FROM sys.database_event_sessions   WHERE name = 'SQLPlanner_long_queries') BEGIN " +
                   " if (select startup_state from sys.database_event_sessions where name = 'SQLPlanner_long_queries') = 0 " +
                           " begin" +
                           "	" +
                           "	" +
                           "	ALTER EVENT SESSION [SQLPlanner_long_queries] ON Database " +
                           "	WITH(STARTUP_STATE = On);" +
                               "	Alter EVENT SESSION SQLPlanner_long_queries   ON Database STATE = START; " +

                               "select 'extended event Started'  end  else  begin	  select 'extended event could not Started or already Started or it does not exist in this server' end  end ";


                    }

                    result = start_stop_extended_event_on_remote_srvr(this.ViewState["Server"].ToString(), this.ViewState["userid"].ToString(), this.ViewState["pwd"].ToString(), sql_query, database_name, this.ViewState["Login_Authentication_Type"].ToString());
                    result = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result.ToString());
                    string scriptString = String.Format("alert({0});", result);
                    ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", scriptString, true);

                }
                catch (Exception EX)
                {
                    string jsonString = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(EX.Message.ToString());
                    string scriptString = String.Format("alert({0});", jsonString);
                    ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", scriptString, true);
                }

            }
            else if (RadioButtonDrpCreate.Checked)
            {
                string resultpath = "";
                // The chosen seconds are multiplied by 1,000,000 and placed as the duration
                // threshold in every event filter, so choosing 5 puts 5000000 into each predicate.
                // A non-numeric value throws here, outside the try block.
                String timeoutthreshold = (Convert.ToInt32(DropDownList_LongRunningQrySec.SelectedValue.ToString()) * 1000000).ToString();

                

                try
                {
                    if (this.ViewState["SQL_Hosted_OSType"].ToString() == "WINDOWS")
                    {
                        // Windows branch with three completion events. Each is filtered on
                        // duration above the threshold, cpu_time above 100 and non-system
                        // sessions; rpc_completed also requires result equal to 2 and
                        // logical_reads above 0. The file target uses max_file_size 100 with 10
                        // rollover files, in the same folder as the deadlock files.
                        resultpath = @"If cast((SELECT   CASE                                                                                        WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '8%' THEN '2000' 
   WHEN CONVERT(VARCHAR(128),  SERVERPROPERTY('productversion')) like '9%' THEN '2005'  
  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '10.0%' THEN '2008'  
  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '10.5%' THEN '20082' 
    WHEN CONVERT(VARCHAR(128),   SERVERPROPERTY('productversion')) like '11%' THEN '2012' 
 WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '12%' THEN '2014' 
    WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '13%'  THEN '2016'                 
      WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '14%' THEN '2017'   
 WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '15%' THEN '2019'                 
 ELSE '2021' 
 END 
 ) as int)  >= 2012  
 BEGIN
declare @msg nvarchar(1000) = '' 
begin try IF EXISTS(SELECT name FROM sys.server_event_sessions WHERE name = 'SQLPlanner_long_queries') 
begin DROP EVENT SESSION SQLPlanner_long_queries ON SERVER; end 
EXEC master.sys.xp_create_subdir " + " '" + this.ViewState["Extended_Event_File_Drive_Location"].ToString() + @":\SQLPlanner_dir_Deadlock_detect' " +
                            "CREATE EVENT SESSION[SQLPlanner_long_queries] ON SERVER " +
"ADD EVENT sqlserver.rpc_completed(SET collect_statement =(1)  " +
"ACTION(package0.collect_system_time, " +
"sqlserver.client_app_name, " +
"sqlserver.client_hostname, " +
"sqlserver.database_name, " +
"sqlserver.plan_handle, " +
"sqlserver.session_id, " +
"sqlserver.session_nt_username, " +
"sqlserver.sql_text, " +
"sqlserver.transaction_id, " +
"sqlserver.transaction_sequence, " +
"sqlserver.tsql_stack, " +
"sqlserver.username)" +
"  WHERE([package0].[greater_than_uint64]([duration], (" + timeoutthreshold + ")) " +
"AND ([result] = (2)  " +
"AND [package0].[greater_than_uint64]([logical_reads],(0)) " +
"AND [package0].[greater_than_uint64]([cpu_time],(100)) " +
" ) " +
"AND [package0].[equal_boolean]([sqlserver].[is_system],(0)))), " +
"ADD EVENT sqlserver.sql_batch_completed " +
"(ACTION(package0.collect_system_time, sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name, sqlserver.plan_handle, sqlserver.session_id, sqlserver.session_nt_username, sqlserver.sql_text, " +
"sqlserver.transaction_id, sqlserver.transaction_sequence, sqlserver.tsql_stack, sqlserver.username)" +
" WHERE([duration] > (" + timeoutthreshold + ") AND [cpu_time] > (100) AND [package0].[equal_boolean]([sqlserver].[is_system], (0))))," +
" ADD EVENT sqlserver.sql_statement_completed " +
" (ACTION(package0.collect_system_time, sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name, sqlserver.plan_handle, sqlserver.session_id, " +
"  sqlserver.session_nt_username, sqlserver.sql_text, sqlserver.transaction_id, sqlserver.transaction_sequence, sqlserver.tsql_stack, sqlserver.username)" +
"  WHERE([package0].[greater_than_int64]([duration], (" + timeoutthreshold + ")) " +
"AND ([package0].[greater_than_uint64]([cpu_time],(100)) " +
"AND [package0].[greater_than_uint64]([logical_reads],(0))  ) " +
"AND [sqlserver].[is_system] = (0))) " +
"ADD TARGET package0.asynchronous_file_target" +
"(SET filename = N'" + this.ViewState["Extended_Event_File_Drive_Location"].ToString() + @":\SQLPlanner_dir_Deadlock_detect\SQLPlanner_long_queries_" + DropDownList_SelectServer_ExEv_Modify.SelectedItem.Value.ToString().Replace("-", "") + @".xel', max_file_size = (100), max_rollover_files = (10)) " +
 "WITH(EVENT_RETENTION_MODE = ALLOW_SINGLE_EVENT_LOSS, MAX_DISPATCH_LATENCY = 10 SECONDS, " +
"STARTUP_STATE = ON) " +
"ALTER EVENT SESSION [SQLPlanner_long_queries] ON SERVER STATE = START;" +
" set @msg = 'Extended Event - SQLPlanner_long_queries - were dropped and recreated successfully.'" +
@"  select @msg 
  End try begin catch select @msg = error_message()
  select @msg   
 end catch 
      END ";
                    }
                    else if (this.ViewState["SQL_Hosted_OSType"].ToString() == "SQL Database (ManagedDB)")
                    {
                        database_name = DropDownListAz_DB.SelectedItem.Value.ToString();

                        // Database-scoped variant. It uses the same event filters without the
                        // collect_system_time and session_nt_username actions, and writes to a
                        // ring buffer limited to 300 events instead of a file, so no drive
                        // location is used.
                        resultpath = @"BEGIN declare @msg nvarchar(1000) = ''  begin try
                        IF EXISTS(SELECT name FROM sys.database_event_sessions WHERE name = 'SQLPlanner_long_queries') begin DROP EVENT SESSION SQLPlanner_long_queries ON Database; end
                            CREATE EVENT SESSION [SQLPlanner_long_queries] ON DATABASE
                             ADD EVENT sqlserver.rpc_completed (SET collect_statement = (1) 
                                ACTION (sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name, sqlserver.plan_handle, sqlserver.session_id, sqlserver.sql_text, sqlserver.transaction_id, sqlserver.transaction_sequence,
                        sqlserver.tsql_stack, sqlserver.username)
                WHERE	(	
   [package0].[greater_than_uint64] ([duration], (" + timeoutthreshold + @")) and [result] = (2) AND [package0].[greater_than_uint64] ([logical_reads],(0)) AND
                        [package0].[greater_than_uint64]([cpu_time],(100)) 
 
                        AND [package0].[equal_boolean]([sqlserver].[is_system],(0))
                            )
                        ),
                         ADD EVENT sqlserver.sql_batch_completed (
                                ACTION(sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name, sqlserver.plan_handle, 
                                sqlserver.session_id, sqlserver.sql_text, sqlserver.transaction_id, sqlserver.transaction_sequence,
                        sqlserver.tsql_stack, sqlserver.username)
                WHERE	(	
   [duration] > (" + timeoutthreshold + @") AND [cpu_time] > (100) AND
                        [package0].[equal_boolean]([sqlserver].[is_system], (0))
                            )
                        ),

                         ADD EVENT sqlserver.sql_statement_completed (
                                ACTION(sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name, sqlserver.plan_handle, 
                                sqlserver.session_id, sqlserver.sql_text, sqlserver.transaction_id, sqlserver.transaction_sequence,
                        sqlserver.tsql_stack, sqlserver.username)
                WHERE	(	
    [package0].[greater_than_int64]([duration], (" + timeoutthreshold + @")) AND ([package0].[greater_than_uint64]([cpu_time],(100)) AND [package0].[greater_than_uint64]([logical_reads],(0)) 
                            ) 
                            AND [sqlserver].[is_system] = (0) 
                            )
                        )
                    ADD TARGET package0.ring_buffer(SET max_events_limit = (300), max_memory = (31040)) WITH(MAX_MEMORY = 4096 KB, EVENT_RETENTION_MODE = ALLOW_SINGLE_EVENT_LOSS, 
                        MAX_DISPATCH_LATENCY = 10 SECONDS, MAX_EVENT_SIZE = 0 KB, MEMORY_PARTITION_MODE = NONE, TRACK_CAUSALITY = OFF, STARTUP_STATE = ON)
                        ALTER EVENT SESSION [SQLPlanner_long_queries] ON Database STATE = START; 
                        set @msg = 'Extended Event - SQLPlanner_long_queries - were dropped and recreated successfully.' select @msg   End try begin catch 
                        select @msg = error_message() select @msg    end catch       END ";

                    }
                    else
                    {
                        // Any other OS type gets the server-scoped session with max_file_size 250,
                        // 4 rollover files and 30-second dispatch latency. The filename is built
                        // from the stored location plus ':\', as in the Windows branch, but
                        // xp_create_subdir is not called.
                        resultpath = @"If cast((SELECT   CASE                                                                                        WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '8%' THEN '2000' 
   WHEN CONVERT(VARCHAR(128),  SERVERPROPERTY('productversion')) like '9%' THEN '2005'  
  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '10.0%' THEN '2008'  
  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '10.5%' THEN '20082' 
    WHEN CONVERT(VARCHAR(128),   SERVERPROPERTY('productversion')) like '11%' THEN '2012' 
 WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '12%' THEN '2014' 
    WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '13%'  THEN '2016'                 
      WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '14%' THEN '2017'   
 WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '15%' THEN '2019'                 
 ELSE '2021' 
 END 
 ) as int)  >= 2012  
 BEGIN
declare @msg nvarchar(1000) = '' 
begin try IF EXISTS(SELECT name FROM sys.server_event_sessions WHERE name = 'SQLPlanner_long_queries') 
begin DROP EVENT SESSION SQLPlanner_long_queries ON SERVER; end 
CREATE EVENT SESSION[SQLPlanner_long_queries] ON SERVER ADD EVENT sqlserver.rpc_completed(SET collect_statement = (1)  " +
"ACTION(package0.collect_system_time, " +
"sqlserver.client_app_name, " +
"sqlserver.client_hostname, " +
"sqlserver.database_name, " +
"sqlserver.plan_handle, " +
"sqlserver.session_id, " +
"sqlserver.session_nt_username, " +
"sqlserver.sql_text, " +
"sqlserver.transaction_id, " +
"sqlserver.transaction_sequence, " +
"sqlserver.tsql_stack, " +
"sqlserver.username)" +
"  WHERE    ([package0].[greater_than_uint64]([duration], (" + timeoutthreshold + ")) " +
"AND ([result] = (2)  " +
"AND [package0].[greater_than_uint64]([logical_reads],(0)) " +
"AND [package0].[greater_than_uint64]([cpu_time],(100)) " +
" ) " +
"AND [package0].[equal_boolean]([sqlserver].[is_system],(0)))), " +
"ADD EVENT sqlserver.sql_batch_completed " +
"(ACTION(package0.collect_system_time, sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name, sqlserver.plan_handle, sqlserver.session_id, sqlserver.session_nt_username, sqlserver.sql_text, " +
"sqlserver.transaction_id, sqlserver.transaction_sequence, sqlserver.tsql_stack, sqlserver.username)" +
" WHERE([duration] > (" + timeoutthreshold + ") AND [cpu_time] > (100) AND [package0].[equal_boolean]([sqlserver].[is_system], (0))))," +
" ADD EVENT sqlserver.sql_statement_completed " +
" (ACTION(package0.collect_system_time, sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name, sqlserver.plan_handle, sqlserver.session_id, " +
"  sqlserver.session_nt_username, sqlserver.sql_text, sqlserver.transaction_id, sqlserver.transaction_sequence, sqlserver.tsql_stack, sqlserver.username)" +
" WHERE ([package0].[greater_than_int64]([duration], (" + timeoutthreshold + ")) " +
  " AND ([package0].[greater_than_uint64]([cpu_time],(100)) " +
" AND [package0].[greater_than_uint64]([logical_reads],(0))) " +
"AND[sqlserver].[is_system] = (0)))" +
  "ADD TARGET package0.asynchronous_file_target" +
 " (SET filename = N'" + this.ViewState["Extended_Event_File_Drive_Location"].ToString() + @":\SQLPlanner_dir_Deadlock_detect\SQLPlanner_long_queries_" + DropDownList_SelectServer_ExEv_Modify.SelectedItem.Value.ToString().Replace("-", "") + @".xel', max_file_size = (250), max_rollover_files = (4)) " +
 "WITH(EVENT_RETENTION_MODE = ALLOW_SINGLE_EVENT_LOSS, MAX_DISPATCH_LATENCY = 30 SECONDS, " +
"STARTUP_STATE = ON) " +
"ALTER EVENT SESSION [SQLPlanner_long_queries] ON SERVER STATE = START;" +
" set @msg = 'Extended Event - SQLPlanner_long_queries - were dropped and recreated successfully.'" +
@"  select @msg 
  End try begin catch select @msg = error_message()
  select @msg   
 end catch 
      END ";
                    }


                    string result = "";

                    // database_name is master unless the managed branch above replaced it with the
                    // selected database.
                    result = start_stop_extended_event_on_remote_srvr(
                        this.ViewState["Server"].ToString(),
                        this.ViewState["userid"].ToString(),
                        this.ViewState["pwd"].ToString(),
                        resultpath, database_name, this.ViewState["Login_Authentication_Type"].ToString());

                    result = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result.ToString());
                    string scriptString = String.Format("alert({0});", result);
                    ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", scriptString, true);
                }
                catch (Exception EX)
                {
                    string jsonString = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(EX.Message.ToString());
                    string scriptString = String.Format("alert({0});", jsonString);
                    ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", scriptString, true);
                }


            }


        }

        /// <summary>
        /// Handles a new server choice for the extended-event actions. It hides and empties the
        /// database list, disables ButtonDDLKExEv for 'SQL Database (ManagedDB)' servers, then
        /// lists that server's databases. AzureManagedSQLDB_Name holds a comma-separated list that
        /// fn_split turns into rows, so sales,hr gives two items. The list and its label become
        /// visible only when at least one row comes back, which needs the server's stored OS type
        /// to be the managed one.
        /// </summary>
        protected void DropDownList_SelectServer_ExEv_Modify_SelectedIndexChanged(object sender, EventArgs e)
        {
            DropDownListAz_DB.DataSource = null;
            DropDownListAz_DB.DataBind();

            LabelAZ_DB.Visible = false;
            DropDownListAz_DB.Visible = false;

            string JobID_Linked_ServerName = DropDownList_SelectServer_ExEv_Modify.SelectedItem.Value.ToString();
            if (CommonMethods.get_scalar_value_for_application(JobID_Linked_ServerName.ToString(), "SQL_HOSTED_OSTYPE", "").ToString()
                == "SQL Database (ManagedDB)")
            {
                ButtonDDLKExEv.Enabled = false;
            }
            else
            {
                ButtonDDLKExEv.Enabled = true;
            }
 


            string conn_string = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            string SelectQuery_srch = @"  select value as DB_Name from dbo.[fn_split]((select [AzureManagedSQLDB_Name] from [AlertMe] with(nolock) where [SQL_Hosted_OSType] = 'SQL Database (ManagedDB)' and JobID = @JobID ),',')  ";
            using (SqlConnection conn = new SqlConnection(conn_string))
            {
                if (conn.State == ConnectionState.Closed)
                {
                    conn.Open();
                }
                using (SqlDataAdapter adapter = new SqlDataAdapter(SelectQuery_srch, conn))
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@JobID", JobID_Linked_ServerName.ToString());
                    DataSet ds = new DataSet();
                    adapter.Fill(ds);
                    if (ds.Tables.Count > 0)
                    {
                        if (ds.Tables[0].Rows.Count > 0)
                        {
                            LabelAZ_DB.Visible = true;
                            DropDownListAz_DB.Visible = true;

                            DropDownListAz_DB.DataSource = ds;
                            DropDownListAz_DB.DataTextField = "DB_Name";
                            DropDownListAz_DB.DataValueField = "DB_Name";
                            DropDownListAz_DB.DataBind();
                        }
                    }
                }
                // Returning inside the using block still disposes the connection.
                return;
            }
        }

        /// <summary>
        /// Loads the server address, user id, decrypted password, OS type, extended-event file
        /// location and login type for one JobID into view state, where the extended-event handlers
        /// read them. If no row matches, view state keeps whatever the caller set beforehand, so
        /// callers clear these entries first. Errors are shown as an alert and not rethrown.
        /// </summary>
        protected void  get_server_credential_fromSQLPlanner_DB(string Jobid)
        {
            // TOP 1 guards against more than one AlertMe row per JobID; without an ORDER BY, which
            // such row is returned is not defined.
            string SelectQuery_srch = " SELECT TOP 1 [ServerAddress] ,[UserID] ,[Pwd] ,SQL_Hosted_OSType,Extended_Event_File_Drive_Location,Login_Authentication_Type   FROM [AlertMe] with(nolock) where JobID = @JobID ";


            string conn_string = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            try
            {
                using (SqlConnection Compact_DB_conn = new SqlConnection(conn_string))
                {
                    if (Compact_DB_conn.State == ConnectionState.Closed)
                    {
                        Compact_DB_conn.Open();
                    }
                    using (SqlCommand cmd_chrg = new SqlCommand(SelectQuery_srch, Compact_DB_conn))
                    {
                        cmd_chrg.Parameters.AddWithValue("@JobID", Jobid.ToString());
                        cmd_chrg.CommandType = CommandType.Text;
                        SqlDataReader evt_chrg = cmd_chrg.ExecuteReader();
                        if (evt_chrg.Read())
                        {
                             
                            this.ViewState["Server"] = evt_chrg[0].ToString();
                            this.ViewState["userid"] = evt_chrg[1].ToString();
                            this.ViewState["pwd"] = CryptoEngine.Decrypt(evt_chrg[2].ToString(), CryptoEngine.CredentialKey);
                            this.ViewState["SQL_Hosted_OSType"] = evt_chrg[3].ToString();
                            this.ViewState["Extended_Event_File_Drive_Location"] = evt_chrg[4].ToString();
                            this.ViewState["Login_Authentication_Type"] = evt_chrg[5].ToString();
                        }

                        evt_chrg.Close();
                        evt_chrg.Dispose();
                        cmd_chrg.Dispose();
                    }
                    if (Compact_DB_conn.State == ConnectionState.Open)
                    { Compact_DB_conn.Close(); }
                }
            }
            catch(Exception EX)
            {
                string jsonString = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(EX.Message.ToString());
                string scriptString = String.Format("alert({0});", jsonString);
                ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", scriptString, true);
            }

        }

        /// <summary>
        /// Reads the startup_state of the three sessions on the remote server and stores Running,
        /// Stop or Unknown for each in view state. A session that does not exist makes its subquery
        /// return NULL, which is stored as an empty string. The method reloads credentials for the
        /// selected drop-down item to learn the OS type, but connects using the server, user,
        /// password and login type passed in.
        /// </summary>
        protected void get_server_extendedEvent_runningStatus(string Server, string userid, string pwd, string Login_Authentication_Type)
        {
            string SelectQuery_srch = " select (select Case when startup_state = 1 then 'Running' when startup_state = 0 then 'Stop' else 'Unknown' end Waits " +
                               " from sys.server_event_sessions where name = 'SQLPlanner_query_wait_analysis') Waits, " +
                               " (select Case when startup_state = 1 then 'Running' when startup_state = 0 then 'Stop' else 'Unknown' end Blocked " +
                               "  from sys.server_event_sessions where name = 'SQLPlanner_Deadlock_blocked_process') Blocked, (select Case when startup_state = 1 then 'Running' when startup_state = 0 then 'Stop' else 'Unknown' end LongQry " +
                               "  from sys.server_event_sessions where name = 'SQLPlanner_long_queries') LongQry  " +
                               "  ";

            string JobID_Linked_ServerName = DropDownList_SelectServer_ExEv_Modify.SelectedItem.Value.ToString();
            get_server_credential_fromSQLPlanner_DB(JobID_Linked_ServerName);
            string database_name = "master";
            // For 'SQL Database (ManagedDB)' servers the same question is asked of
            // database_event_sessions, in the database picked in DropDownListAz_DB.
            if ((this.ViewState["SQL_Hosted_OSType"].ToString() == "SQL Database (ManagedDB)"))
            {
                database_name = DropDownListAz_DB.SelectedItem.Value.ToString();

                SelectQuery_srch = " select (select Case when startup_state = 1 then 'Running' when startup_state = 0 then 'Stop' else 'Unknown' end Waits " +
                               " from sys.database_event_sessions where name = 'SQLPlanner_query_wait_analysis') Waits, " +
                               " (select Case when startup_state = 1 then 'Running' when startup_state = 0 then 'Stop' else 'Unknown' end Blocked " +
                               "  from sys.database_event_sessions where name = 'SQLPlanner_Deadlock_blocked_process') Blocked, (select Case when startup_state = 1 then 'Running' when startup_state = 0 then 'Stop' else 'Unknown' end LongQry " +
                               "  from sys.database_event_sessions where name = 'SQLPlanner_long_queries') LongQry  " +
                               "  ";
            }
            string connstring = "";
            connstring = CommonMethods.get_specific_sql_auth_conn_string(Login_Authentication_Type.ToString(), Server.ToString(), database_name.ToString(), userid.ToString(), pwd.ToString());




            try
            {
                using (SqlConnection Compact_DB_conn = new SqlConnection(connstring))
                {
                    if (Compact_DB_conn.State == ConnectionState.Closed)
                    {
                        Compact_DB_conn.Open();
                    }
                    using (SqlCommand cmd_chrg = new SqlCommand(SelectQuery_srch, Compact_DB_conn))
                    {
                        cmd_chrg.CommandType = CommandType.Text;
                        SqlDataReader evt_chrg = cmd_chrg.ExecuteReader();
                        if (evt_chrg.Read())
                        {
                            if (evt_chrg[0].ToString() == "Running")
                            { this.ViewState["SQLPlanner_query_wait_analysis_Run_Status"] = evt_chrg[0].ToString(); }
                            else
                            { this.ViewState["SQLPlanner_query_wait_analysis_Run_Status"] = evt_chrg[0].ToString(); }

                            if (evt_chrg[1].ToString() == "Running")
                            { this.ViewState["SQLPlanner_Deadlock_blocked_process_Run_Status"] = evt_chrg[1].ToString(); }
                            else
                            { this.ViewState["SQLPlanner_Deadlock_blocked_process_Run_Status"] = evt_chrg[1].ToString(); }

                            if (evt_chrg[2].ToString() == "Running")
                            { this.ViewState["SQLPlanner_long_queries_Run_Status"] = evt_chrg[2].ToString(); }
                            else
                            { this.ViewState["SQLPlanner_long_queries_Run_Status"] = evt_chrg[2].ToString(); }
                        }

                        evt_chrg.Close();
                        evt_chrg.Dispose();
                        cmd_chrg.Dispose();
                    }
                    if (Compact_DB_conn.State == ConnectionState.Open)
                    { Compact_DB_conn.Close(); }
                }
            }
            catch (Exception EX)
            {
                string jsonString = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(EX.Message.ToString());
                string scriptString = String.Format("alert({0});", jsonString);
                ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", scriptString, true);
            }

        }

        /// <summary>
        /// Clears the status and credential entries, reloads credentials for the selected server,
        /// queries the session states and shows the deadlock and long-query states in their labels.
        /// Because of the clearing, a failed query leaves the labels with empty states instead of
        /// an old result.
        /// </summary>
        protected void ButtonGetExEvStatus_Click(object sender, EventArgs e)
        {
            this.ViewState["SQLPlanner_query_wait_analysis_Run_Status"] = "";
            this.ViewState["SQLPlanner_Deadlock_blocked_process_Run_Status"] = "";
            this.ViewState["SQLPlanner_long_queries_Run_Status"] = "";

            string JobID_Linked_ServerName = DropDownList_SelectServer_ExEv_Modify.SelectedItem.Value.ToString();

            this.ViewState["Server"] = "";
            this.ViewState["userid"] = "";
            this.ViewState["pwd"] = "";
            this.ViewState["Login_Authentication_Type"] = "";

            get_server_credential_fromSQLPlanner_DB(JobID_Linked_ServerName);

            get_server_extendedEvent_runningStatus(this.ViewState["Server"].ToString(), this.ViewState["userid"].ToString(), this.ViewState["pwd"].ToString(), this.ViewState["Login_Authentication_Type"].ToString());
             

            Label_Deadlock_EXEV.Text = "SQLPlanner_Deadlock_blocked_process :- " + this.ViewState["SQLPlanner_Deadlock_blocked_process_Run_Status"].ToString();
            Label_LongQRY_EXEV.Text = "SQLPlanner_long_queries :- " + this.ViewState["SQLPlanner_long_queries_Run_Status"].ToString();
        }

        /// <summary>
        /// The server access list is shown only for read-only users; choosing admin hides it, and
        /// the read-only handler below shows it again.
        /// </summary>
        protected void RadioButtonAdmin_CheckedChanged(object sender, EventArgs e)
        {

            if (RadioButtonAdmin.Checked == true)
            {
                Panel_Srvr_Access_List.Visible = false;
            }
            else
            {
                Panel_Srvr_Access_List.Visible = true;
            }

        }

        protected void RadioButtonReadOnly_CheckedChanged(object sender, EventArgs e)
        {

            if (RadioButtonReadOnly.Checked == true)
            {
                Panel_Srvr_Access_List.Visible = true;
            }
            else
            {
                Panel_Srvr_Access_List.Visible = false;
            }
        }

        /// <summary>
        /// Creates four Windows scheduled tasks that run as SYSTEM: the OS data pull every N
        /// minutes chosen in the drop-down, plus an alert-check orchestration, an alert email
        /// sender and an event-log monitor, each every minute. All four start at the current time.
        /// Each is a separate elevated cmd.exe /C schtasks call that is not awaited, so the label
        /// reports success once all four processes have started, whether or not schtasks accepted
        /// them.
        /// </summary>
        protected void Button_OS_srvr_monitor_create_Click(object sender, EventArgs e)
        {
            var sched_freq =   DropDownList_os_srvr_sch.SelectedItem.Value.ToString();


            string argument_schdeluler;
            var jbname = "SQLMaint_WinOS_Server_Mon_DataPull";
            var execute_cmnd_agent = System.Web.Configuration.WebConfigurationManager.AppSettings["OS_Srvr_ConsoleApplicationPath"];
            var execute_param_agent = "scheduled";
            // Includes seconds, for example 14:05:37; the satellite task uses hours and minutes
            // only.
            var mm = System.DateTime.Now.ToString("HH:mm:ss");
            DateTime now = DateTime.Now;
            string ymd = now.Date.ToShortDateString();


            try
            {
                // The /tr value wraps the console path in escaped quotes and appends the run
                // argument right after the closing quote, as in the satellite task.
                argument_schdeluler = "/C schtasks /create /sc minute /ru SYSTEM /mo " + sched_freq.ToString() + 
                    " /st " + mm.ToString() + @" /tn " + "\"" + jbname.ToString() + "\"" +
                @" /tr " + "\"\\\"" + execute_cmnd_agent.ToString() + "\\\"" + execute_param_agent.ToString() + "\"";
                              
                ProcessStartInfo processInfo2;
                Process process2;

                processInfo2 = new ProcessStartInfo("cmd.exe");
                processInfo2.UseShellExecute = true;
                processInfo2.FileName = "cmd.exe";
                processInfo2.Verb = "runas";
                processInfo2.Arguments = argument_schdeluler;
                processInfo2.CreateNoWindow = true;
                process2 = Process.Start(processInfo2);

                // The same variables are reused for each task. The orchestration task runs the
                // application at ConsoleApplicationPath with the procedure name as its argument;
                // the other three use OS_Srvr_ConsoleApplicationPath.
                sched_freq = "1";
                jbname = "SQLMaint_WinOS_Server_Mon_orchestrate_server_alerting_checks";
                execute_cmnd_agent = System.Web.Configuration.WebConfigurationManager.AppSettings["ConsoleApplicationPath"];
                execute_param_agent = "USP_ORCHESTRATE_SERVER_ALERTING_CHECKS";

                argument_schdeluler = "/C schtasks /create /sc minute /ru SYSTEM /mo " + sched_freq.ToString() +
                " /st " + mm.ToString() + @" /tn " + "\"" + jbname.ToString() + "\"" +
                @" /tr " + "\"\\\"" + execute_cmnd_agent.ToString() + "\\\"" + execute_param_agent.ToString() + "\"";

                processInfo2 = new ProcessStartInfo("cmd.exe");
                processInfo2.UseShellExecute = true;
                processInfo2.FileName = "cmd.exe";
                processInfo2.Verb = "runas";
                processInfo2.Arguments = argument_schdeluler;
                processInfo2.CreateNoWindow = true;
                process2 = Process.Start(processInfo2);


                sched_freq = "1";
                jbname = "SQLMaint_WinOS_Server_alert_email_sender";
                execute_cmnd_agent = System.Web.Configuration.WebConfigurationManager.AppSettings["OS_Srvr_ConsoleApplicationPath"];
                execute_param_agent = "alert_email_sender";

                argument_schdeluler = "/C schtasks /create /sc minute /ru SYSTEM /mo " + sched_freq.ToString() +
                " /st " + mm.ToString() + @" /tn " + "\"" + jbname.ToString() + "\"" +
                @" /tr " + "\"\\\"" + execute_cmnd_agent.ToString() + "\\\"" + execute_param_agent.ToString() + "\"";

                processInfo2 = new ProcessStartInfo("cmd.exe");
                processInfo2.UseShellExecute = true;
                processInfo2.FileName = "cmd.exe";
                processInfo2.Verb = "runas";
                processInfo2.Arguments = argument_schdeluler;
                processInfo2.CreateNoWindow = true;
                process2 = Process.Start(processInfo2);


                sched_freq = "1";
                jbname = "SQLMaint_WinOS_Server_EventLog_Mon_scheduled";
                execute_cmnd_agent = System.Web.Configuration.WebConfigurationManager.AppSettings["OS_Srvr_ConsoleApplicationPath"];
                execute_param_agent = "event_log_mon_scheduled";

                argument_schdeluler = "/C schtasks /create /sc minute /ru SYSTEM /mo " + sched_freq.ToString() +
                " /st " + mm.ToString() + @" /tn " + "\"" + jbname.ToString() + "\"" +
                @" /tr " + "\"\\\"" + execute_cmnd_agent.ToString() + "\\\"" + execute_param_agent.ToString() + "\"";

                processInfo2 = new ProcessStartInfo("cmd.exe");
                processInfo2.UseShellExecute = true;
                processInfo2.FileName = "cmd.exe";
                processInfo2.Verb = "runas";
                processInfo2.Arguments = argument_schdeluler;
                processInfo2.CreateNoWindow = true;
                process2 = Process.Start(processInfo2);

                Label_server_mon_start_stop_cmd_exec_status.Text = "Server Monitoring job (SQLMaint_WinOS_Server_Mon_DataPull) Scheduled successfully created " ;
            }
            catch (System.Exception EX)
            {

                string jsonString = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(EX.Message.ToString());
                string scriptString = String.Format("alert({0});", jsonString);
                ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", scriptString, true);


            }


        }

        /// <summary>
        /// Stops and disables only the data-pull and orchestration tasks; the email sender and
        /// event-log tasks created with them are not touched.
        /// </summary>
        protected void Button_stop_os_Monitor_job_Click(object sender, EventArgs e)
        {
            SchedulerCommand.Schedule_StopRunningJob("SQLMaint_WinOS_Server_Mon_DataPull");
            SchedulerCommand.Schedule_DisableJob("SQLMaint_WinOS_Server_Mon_DataPull");

            SchedulerCommand.Schedule_StopRunningJob("SQLMaint_WinOS_Server_Mon_orchestrate_server_alerting_checks");
            SchedulerCommand.Schedule_DisableJob("SQLMaint_WinOS_Server_Mon_orchestrate_server_alerting_checks");

            Label_server_mon_start_stop_cmd_exec_status.Text = "Server Monitoring job (SQLMaint_WinOS_Server_Mon_DataPull) Stopped and Disabled";
        }

        /// <summary>
        /// Re-enables the same two tasks the stop button disabled.
        /// </summary>
        protected void Button_Resume_ServerMon_Click(object sender, EventArgs e)
        {
            SchedulerCommand.Schedule_EnableJob("SQLMaint_WinOS_Server_Mon_DataPull");

            SchedulerCommand.Schedule_EnableJob("SQLMaint_WinOS_Server_Mon_orchestrate_server_alerting_checks");

            Label_server_mon_start_stop_cmd_exec_status.Text = "Server Monitoring job (SQLMaint_WinOS_Server_Mon_DataPull) Enabled successfully ";
        }

        /// <summary>
        /// Writes a bold red error to the escalation status label, prefixed with a cross mark.
        /// </summary>
        private void ShowErrorMessage(string message)
        {
            Label_email_escalation_status.Text = "✗ " + message;
            Label_email_escalation_status.CssClass = "text-danger";
            Label_email_escalation_status.Font.Bold = true;
        }

        /// <summary>
        /// Validates and saves the first-level and second-level escalation addresses. At least one
        /// level must be non-blank, and each non-blank level must be a semicolon-separated list of
        /// valid addresses. The save counts as successful only if SaveEmailEscalationToDatabase
        /// reports affected rows. Every outcome, including exceptions caught here, is shown in
        /// Label_email_escalation_status.
        /// </summary>
        protected void LinkButton_SaveEmailEscalation_Click(object sender, EventArgs e)
        {
            try
            {
                // Clear previous messages
                Label_email_escalation_status.Text = "";
                Label_email_escalation_status.CssClass = "";

                // Get values from text boxes
                string firstLevelEmails = TextBox_FirstLevelEmail.Text.Trim();
                string secondLevelEmails = TextBox_SecondLevelEmail.Text.Trim();


                // Validate at least one email
                if (string.IsNullOrWhiteSpace(firstLevelEmails) &&
                    string.IsNullOrWhiteSpace(secondLevelEmails))
                {
                    ShowErrorMessage("Please enter at least one email address for escalation.");
                    return;
                }

                // Validate email format for first level
                if (!string.IsNullOrWhiteSpace(firstLevelEmails))
                {
                    if (!ValidateEmailList(firstLevelEmails))
                    {
                        ShowErrorMessage("Invalid email format in First Level Escalation. Please check your email addresses.");
                        return;
                    }
                }

                // Validate email format for second level
                if (!string.IsNullOrWhiteSpace(secondLevelEmails))
                {
                    if (!ValidateEmailList(secondLevelEmails))
                    {
                        ShowErrorMessage("Invalid email format in Second Level Escalation. Please check your email addresses.");
                        return;
                    }
                }

                // Save to database
                if (SaveEmailEscalationToDatabase(firstLevelEmails, secondLevelEmails))
                {
                    ShowSuccessMessage("✓ Email escalation settings saved successfully!");
                }
                else
                {
                    ShowErrorMessage("Failed to save email escalation settings. Please try again.");
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage("Error saving email escalation settings: " + ex.Message);
            }
        }

        /// <summary>
        /// Bold green success message; the caller supplies its own check mark.
        /// </summary>
        private void ShowSuccessMessage(string message)
        {
            Label_email_escalation_status.Text = message;
            Label_email_escalation_status.CssClass = "text-success";
            Label_email_escalation_status.Font.Bold = true;
        }

        /// <summary>
        /// Loads the stored escalation lists into the text boxes and confirms in the status label.
        /// Any exception from the load is shown as the error message instead.
        /// </summary>
        protected void LinkButton_LoadEmailEscalation_Click(object sender, EventArgs e)
        {
            try
            {
                // Clear previous messages
                Label_email_escalation_status.Text = "";
                Label_email_escalation_status.CssClass = "";

                // Load settings from database
                LoadEmailEscalationSettings();

                ShowSuccessMessage("✓ Email escalation settings loaded successfully!");
            }
            catch (Exception ex)
            {
                ShowErrorMessage("Error loading email escalation settings: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads both escalation lists in one row: the outer query returns the first-level value
        /// and a subquery supplies the second-level value. If no first-level row exists, no row
        /// comes back and both boxes are cleared, even when a second-level value is stored. A NULL
        /// in either column also becomes empty text. Exceptions are rethrown to the caller.
        /// </summary>
        private void LoadEmailEscalationSettings()
        {
            using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                try
                {
                    conn.Open();

                    // Fetch first and second level escalation settings
                    using (SqlCommand cmd = new SqlCommand("SELECT TOP 1 val SERVER_ADMIN_FIRST_LEVEL_ESCALATION , " +
                        "(SELECT TOP 1 val SERVER_ADMIN_FIRST_LEVEL_ESCALATION  FROM ApplicationConfiguration With(nolock)" +
                        "Where Keys = 'SERVER_ADMIN_SECOND_LEVEL_ESCALATION' and parameterdetails = 'OS_SERVERS_EMAIL_RECEIPIENT')  SERVER_ADMIN_SECOND_LEVEL_ESCALATION " +
                "FROM ApplicationConfiguration With(nolock)" +
                "Where Keys = 'SERVER_ADMIN_FIRST_LEVEL_ESCALATION' and parameterdetails = 'OS_SERVERS_EMAIL_RECEIPIENT' ", conn))
                    {
                        cmd.CommandType = CommandType.Text;
                        cmd.CommandTimeout = 30;

                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                TextBox_FirstLevelEmail.Text = reader.IsDBNull(reader.GetOrdinal("SERVER_ADMIN_FIRST_LEVEL_ESCALATION"))
                                    ? string.Empty
                                    : reader["SERVER_ADMIN_FIRST_LEVEL_ESCALATION"].ToString();

                                TextBox_SecondLevelEmail.Text = reader.IsDBNull(reader.GetOrdinal("SERVER_ADMIN_SECOND_LEVEL_ESCALATION"))
                                    ? string.Empty
                                    : reader["SERVER_ADMIN_SECOND_LEVEL_ESCALATION"].ToString();
                            }
                            else
                            {
                                TextBox_FirstLevelEmail.Text = string.Empty;
                                TextBox_SecondLevelEmail.Text = string.Empty;

                            }
                        }
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        private bool ValidateEmailList(string emailList)
        {
            if (string.IsNullOrWhiteSpace(emailList))
                return true;

            // Split by semicolon and validate each email
            string[] emails = emailList.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string email in emails)
            {
                string trimmedEmail = email.Trim();
                if (!string.IsNullOrWhiteSpace(trimmedEmail) && !IsValidEmail(trimmedEmail))
                {
                    return false;
                }
            }

            return true;
        }

        private bool IsValidEmail(string email)
        {
            try
            {
                var addr = new System.Net.Mail.MailAddress(email);
                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Calls usp_win_server_usereMailID_to_receive_alert with both lists, sending a blank list
        /// as NULL rather than an empty string. Returns true only when ExecuteNonQuery reports at
        /// least one affected row. A procedure that suppresses row counts, which makes
        /// ExecuteNonQuery return -1, or one that changes nothing therefore yields false. SQL
        /// errors are wrapped in an exception whose message starts with Database error.
        /// </summary>
        private bool SaveEmailEscalationToDatabase(string firstLevelEmails, string secondLevelEmails)
        {
            using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                try
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand("usp_win_server_usereMailID_to_receive_alert", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.CommandTimeout = 300;

                        cmd.Parameters.Add("@SERVER_ADMIN_FIRST_LEVEL_ESCALATION", SqlDbType.NVarChar, 4000)
                            .Value = !string.IsNullOrWhiteSpace(firstLevelEmails) ? firstLevelEmails : (object)DBNull.Value;

                        cmd.Parameters.Add("@SERVER_ADMIN_SECOND_LEVEL_ESCALATION", SqlDbType.NVarChar, 4000)
                            .Value = !string.IsNullOrWhiteSpace(secondLevelEmails) ? secondLevelEmails : (object)DBNull.Value;
                         

                        int rowsAffected = cmd.ExecuteNonQuery();
                        return rowsAffected > 0;
                    }
                }
                catch (SqlException ex)
                {
                    throw new Exception("Database error: " + ex.Message, ex);
                }
                catch (Exception)
                {
                    throw;
                }
            } 
        }

        /// <summary>
        /// Only shows the instructions panel; nothing is stored or started.
        /// </summary>
        protected void btnOpenDomainMonitorApp_Click(object sender, EventArgs e)
        {
            pnlInstructions.Visible = true;
        }
    }
}
