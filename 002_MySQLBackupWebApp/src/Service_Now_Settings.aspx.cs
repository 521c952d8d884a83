/*
 * Edits four ServiceNow settings kept as name/value rows in ApplicationConfiguration and, on save,
 * registers a Windows scheduled task that runs a console command every five minutes. Page_Load
 * sends sessions without a user ID to the login page and stops read-only users before anything is
 * loaded. Otherwise it fills the radio list before LoadSettingsAsync so a stored mode can be
 * matched against its items. The Param constants are the shared keys: LoadSettingsAsync reads rows
 * by them into a dictionary, and btnSave_Click writes them back with update-or-insert statements
 * in one transaction before launching schtasks.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using System.Web.Configuration;
using System.Web.Script.Serialization;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace MySQLBackupWebApp
{
    public class ITSMServiceNowSettings : System.Web.UI.Page
    {
        // ===== Store settings in compact ParameterDetails/Val table =====
        private static readonly string ConnectionString =
            ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

        /// <summary>
        /// Values of the ParameterDetails column. Load and save must use the same strings, or saved
        /// rows will not be found when the page reloads.
        /// </summary>
        private const string ParamUser = "SERVICE_NOW_USER";
        private const string ParamPwd = "SERVICE_NOW_PWD";
        private const string ParamUrl = "SERVICE_NOW_WEB_URL";
        private const string ParamMode = "SERVICE_NOW_TKT_CREATION_METHOD_MANUAL_AUTO";

        protected Label lblInfo;
        protected Label lblError;
        protected TextBox txtServiceNowUser;
        protected TextBox txtServiceNowPwd;
        protected TextBox txtServiceNowUrl;
        protected RadioButtonList rblTicketCreationMode;
        protected Button btnSave;

        protected async void Page_Load(object sender, EventArgs e)
        {
            // Nothing else runs for a session without a user ID, since the redirect is already
            // queued.
            if (!EnsureAuthenticated()) return;

            // Read-only users get a disabled Save button and a browser alert, then return before
            // any settings are read, so the fields stay blank for them.
            if (!Convert.ToBoolean(Session["Roles"]))
            {
                //START USER ACCESS MANAGEMENT READONLY ACCESS
                btnSave.Enabled = false;
                btnSave.ToolTip = "Readonly Access : Not Authorised to perform this action.";

                string script = "alert('Notice: You are logged in with Read-Only access. Viewing data is disabled on this page.');";

                ScriptManager.RegisterClientScriptBlock(
                    this.Page,
                    this.Page.GetType(),
                    "",
                    script,
                    true);
                //END USER ACCESS MANAGEMENT READONLY ACCESS
                return;
            }
            // Loads only on the first request. On postback the controls hold the posted values, so
            // btnSave_Click reads what the user typed rather than reloaded data.
            if (!IsPostBack)
            {
                try
                {
                    // The items must exist before LoadSettingsAsync, which selects one of them by
                    // value.
                    InitializeRadioButtons();
                    await LoadSettingsAsync();
                }
                catch (Exception ex)
                {
                    // JS-safe message
                    var serializer = new JavaScriptSerializer();
                    // Serializing turns the message into an escaped, double-quoted JavaScript
                    // string literal, so quotes in it cannot break the alert call.
                    // LoadSettingsAsync reports its own database errors in lblError, so this path
                    // mainly shows failures from outside that method's try block.
                    string msg = serializer.Serialize(ex.Message.ToString());

                    string script = string.Format("alert({0});", msg);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                }
            }
        }

        // ===== Helpers =====
        protected bool EnsureAuthenticated()
        {
            // Redirect with false does not abort the thread. CompleteRequest skips the remaining
            // pipeline stages, but the caller's code still runs, which is why the false return
            // must be checked.
            if (Session["_APP_User_ID"] == null)
            {
                Response.Redirect("~/Login.aspx", false);
                Context.ApplicationInstance.CompleteRequest();
                return false;
            }
            return true;
        }

        private void InitializeRadioButtons()
        {
            // Clearing first means a repeated call rebuilds exactly two items instead of adding
            // duplicates.
            rblTicketCreationMode.Items.Clear();

            // Item values are upper case to match the normalization applied in LoadSettingsAsync
            // and btnSave_Click.
            ListItem manual = new ListItem("Manual", "MANUAL");
            manual.Attributes["title"] = "Create ITSM Ticket Manually when approved";

            ListItem automatic = new ListItem("Automatic", "AUTOMATIC");
            automatic.Attributes["title"] = "Create ITSM Ticket Automatically via SQL Planner Application";

            // MANUAL stays selected unless LoadSettingsAsync finds a stored mode that matches an
            // item.
            rblTicketCreationMode.Items.Add(manual);
            rblTicketCreationMode.Items.Add(automatic);

            // Default
            rblTicketCreationMode.SelectedValue = "MANUAL";
        }

        // ===== DB IO =====
        private async Task LoadSettingsAsync()
        {
            lblInfo.Text = string.Empty;
            lblError.Text = string.Empty;

            // Case-insensitive keys let a row stored as service_now_user still match ParamUser. If
            // two rows share a key, the one read last wins.
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                using (SqlConnection conn = new SqlConnection(ConnectionString))
                using (SqlCommand cmd = new SqlCommand(@"
                    SELECT ParameterDetails, Val
                    FROM ApplicationConfiguration
                    WHERE ParameterDetails IN (@User, @Pwd, @Url, @Mode);", conn))
                {
                    // One round trip fetches all four keys. A key with no row simply has no
                    // dictionary entry.
                    cmd.Parameters.AddWithValue("@User", ParamUser);
                    cmd.Parameters.AddWithValue("@Pwd", ParamPwd);
                    cmd.Parameters.AddWithValue("@Url", ParamUrl);
                    cmd.Parameters.AddWithValue("@Mode", ParamMode);

                    await conn.OpenAsync();
                    using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            string key = reader["ParameterDetails"].ToString();
                            // A NULL Val is kept as null rather than as the string form of DBNull.
                            string val = reader["Val"] == DBNull.Value ? null : reader["Val"].ToString();
                            values[key] = val;
                        }
                    }
                }

                // Bind values
                txtServiceNowUser.Text = values.ContainsKey(ParamUser) ? values[ParamUser] : string.Empty;
                // Keys with no row bind as empty text.
                txtServiceNowPwd.Text = values.ContainsKey(ParamPwd) ? values[ParamPwd] : string.Empty;
                txtServiceNowUrl.Text = values.ContainsKey(ParamUrl) ? values[ParamUrl] : string.Empty;

                // A blank or missing mode keeps the MANUAL default set in InitializeRadioButtons.
                if (values.ContainsKey(ParamMode) && !string.IsNullOrWhiteSpace(values[ParamMode]))
                {
                    // Normalize display → internal value
                    string dbVal = values[ParamMode].Trim().ToUpperInvariant();

                    // Example: a stored " automatic " becomes "AUTOMATIC" and selects that item.
                    // An unrecognized value such as "AUTO" finds no item, so the default selection
                    // is left alone.
                    ListItem item = rblTicketCreationMode.Items.FindByValue(dbVal);
                    if (item != null)
                    {
                        rblTicketCreationMode.ClearSelection();
                        item.Selected = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are shown in lblError and not rethrown, so Page_Load's alert does not
                // fire for them.
                lblError.Text = "Error loading ServiceNow settings: " + ex.Message;
            }
        }

        protected async void btnSave_Click(object sender, EventArgs e)
        {
            lblInfo.Text = string.Empty;
            lblError.Text = string.Empty;

            // The null guards make each value a string, so the DBNull fallbacks below never apply
            // and blank fields are stored as empty strings. The password is trimmed too, so
            // leading or trailing spaces are not saved.
            string user = (txtServiceNowUser.Text ?? string.Empty).Trim();
            string pwd = (txtServiceNowPwd.Text ?? string.Empty).Trim();
            string url = (txtServiceNowUrl.Text ?? string.Empty).Trim();

            // Upper-casing keeps the stored mode in the same form that LoadSettingsAsync matches
            // against item values.
            string mode = (rblTicketCreationMode.SelectedValue ?? "MANUAL").Trim().ToUpperInvariant();

            try
            {
                using (SqlConnection conn = new SqlConnection(ConnectionString))
                {
                    await conn.OpenAsync();

                    // The four update-or-insert pairs run as one batch inside this transaction. If
                    // any statement throws, Commit is skipped and disposal rolls back, so the
                    // settings are saved together or not at all.
                    using (SqlTransaction tran = conn.BeginTransaction())
                    using (SqlCommand cmd = new SqlCommand(@" 
                        UPDATE ApplicationConfiguration
                        SET Val = @UserVal
                        WHERE ParameterDetails = @UserParam;
                        IF @@ROWCOUNT = 0
                            INSERT INTO ApplicationConfiguration (ParameterDetails, Val)
                            VALUES (@UserParam, @UserVal);
 
                        UPDATE ApplicationConfiguration
                        SET Val = @PwdVal
                        WHERE ParameterDetails = @PwdParam;
                        IF @@ROWCOUNT = 0
                            INSERT INTO ApplicationConfiguration (ParameterDetails, Val)
                            VALUES (@PwdParam, @PwdVal);
 
                        UPDATE ApplicationConfiguration
                        SET Val = @UrlVal
                        WHERE ParameterDetails = @UrlParam;
                        IF @@ROWCOUNT = 0
                            INSERT INTO ApplicationConfiguration (ParameterDetails, Val)
                            VALUES (@UrlParam, @UrlVal);
 
                        UPDATE ApplicationConfiguration
                        SET Val = @ModeVal
                        WHERE ParameterDetails = @ModeParam;
                        IF @@ROWCOUNT = 0
                            INSERT INTO ApplicationConfiguration (ParameterDetails, Val)
                            VALUES (@ModeParam, @ModeVal);", conn, tran))
                    {
                        // Each UPDATE is directly followed by IF @@ROWCOUNT = 0, so a key is
                        // inserted only when it has no row. On an empty table the first save does
                        // four inserts, and later saves do four updates. If several rows share a
                        // key, the UPDATE changes all of them.
                        cmd.Parameters.AddWithValue("@UserParam", ParamUser);
                        cmd.Parameters.AddWithValue("@PwdParam", ParamPwd);
                        cmd.Parameters.AddWithValue("@UrlParam", ParamUrl);
                        cmd.Parameters.AddWithValue("@ModeParam", ParamMode);

                        cmd.Parameters.AddWithValue("@UserVal", (object)user ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@PwdVal", (object)pwd ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@UrlVal", (object)url ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@ModeVal", (object)mode ?? DBNull.Value);

                        await cmd.ExecuteNonQueryAsync();

                        tran.Commit();
                    }
                }

                // Set before the scheduling step. If that step throws, lblError reports it while
                // this text still says the settings were saved, which is true because they are
                // already committed.
                lblInfo.Text = "ServiceNow configuration saved successfully.";
                //Set auto_create to activate cron
                int FrequencyMinutes = 5;
                string s_Create_Cmd = "";
                string sCreateScheduledTaskName = "";
                string sChecklistPath = "";
                string sCheckListArgument = "";
                // The start time is the current server time, for example 09:30:00, and the task
                // repeats every 5 minutes.
                string sTime = DateTime.Now.ToString("HH:mm:ss");
                DateTime dt = DateTime.Now;
                var start_dt = dt.Date.ToShortDateString();

                //Get Scheduler values
                FrequencyMinutes = 5;//number of minutes to frequency
                // The task is created on every successful save, whichever ticket mode was chosen.
                sCreateScheduledTaskName = "SQLMaint_ServiceNowTkt_Auto_Create_scheduled";
                // A missing OS_Srvr_ConsoleApplicationPath setting gives null here, and the
                // ToString call below then throws into the catch after the settings are committed.
                sChecklistPath = WebConfigurationManager.AppSettings["OS_Srvr_ConsoleApplicationPath"];
                sCheckListArgument = "service_now_auto_tkt";

                //Create Windows Scheduled Task
                //Scheduled arguments must be wrapped in single  "" if it has _. 
                s_Create_Cmd = "/C " + "schtasks /create /sc minute /ru SYSTEM" +
                               " /mo " + FrequencyMinutes.ToString() +
                               " /st " + sTime +
                               " /tn \"" + sCreateScheduledTaskName.ToString() + "\"" +
                               " /tr \"" + "\\\"" + sChecklistPath.ToString() + "\\\"" + sCheckListArgument.ToString() + "\"";

                // The arguments come out as /C schtasks /create /sc minute /ru SYSTEM /mo 5 /st
                // <time> /tn "SQLMaint_ServiceNowTkt_Auto_Create_scheduled" /tr
                // "\"<path>\"service_now_auto_tkt". The escaped quotes keep a path with spaces
                // together inside the /tr value.
                Process cmdproc = new Process();
                cmdproc.StartInfo.UseShellExecute = true;
                cmdproc.StartInfo.FileName = "cmd.exe";
                // The runas verb works only with UseShellExecute and asks Windows to start cmd.exe
                // elevated. Start does not wait, so schtasks' exit code is not checked before
                // lblInfo reports the job as scheduled.
                cmdproc.StartInfo.Verb = "runas";
                cmdproc.StartInfo.Arguments = s_Create_Cmd;
                cmdproc.StartInfo.CreateNoWindow = true;
                cmdproc.Start();
                // ".. If you don't quote it, spaces will be interpreted /f. /tr "tar /c \"My Documents\"" instead of /tr tar /c "My Documents".

                lblInfo.Text = "ServiceNow configuration saved successfully and Scheduled service_now_auto_tkt job.";
            }
            catch (Exception ex)
            {
                lblError.Text = "Error saving ServiceNow settings: " + ex.Message;
            }
        }
    }
}
