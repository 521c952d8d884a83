/*
 * Lets a user set per-server alert thresholds for six categories: CPU, memory, disk storage,
 * server down, service not running and IIS. On the first request it fills the threshold list boxes
 * with fixed value ranges, selects default values and loads the server list. Picking a server
 * resets every control to its default, then calls LoadAlertThresholdSettings once per category.
 * That method reads the stored row through usp_get_set_win_Server_Alert_Threshold_Settings with
 * action GET and hands the values to SetAlertThresholdControlsByCategory. Saving sends all six
 * categories through save_alert_settings with action UPD. Session["Roles"] decides whether the
 * save button is enabled.
 */
using System;
using System.Text;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Npgsql;
using System.Data.SqlClient;
using System.Configuration;
using System.Web.Script.Serialization;

using Microsoft.Reporting.WebForms;
using System.Windows.Forms;


namespace MySQLBackupWebApp
{
    public class Servers_Create_Alert : System.Web.UI.Page
    {
        /// <summary>
        /// Lists the servers, with Name as the display text and ServerGuid as the value that every
        /// load and save call uses as its key.
        /// </summary>
        protected System.Web.UI.WebControls.ListBox ListBox_Individual_Server_Alerts;
        /// <summary>
        /// Holds the threshold controls and is shown once settings are loaded for a valid server.
        /// </summary>
        protected System.Web.UI.WebControls.Panel Pane_alert_setting;
        protected System.Web.UI.WebControls.CheckBox CheckBoxCPUCheck;
        protected System.Web.UI.WebControls.Label LabelCPU;
        /// <summary>
        /// Holds the values 1 to 100, and 85 is selected by default.
        /// </summary>
        protected System.Web.UI.WebControls.ListBox ListBox_CPUUsagePercent;
        protected System.Web.UI.WebControls.Label Label5;
        /// <summary>
        /// Holds the values 1 to 100, and 20 is selected by default.
        /// </summary>
        protected System.Web.UI.WebControls.ListBox ListBox_CPUUsageMinute;
        protected System.Web.UI.WebControls.Label Label6;
        protected System.Web.UI.WebControls.CheckBox CheckBoxMemoryCheck;
        protected System.Web.UI.WebControls.Label Label1;
        protected System.Web.UI.WebControls.ListBox ListBox_MemoryUsagePercent;
        protected System.Web.UI.WebControls.Label Label4;
        protected System.Web.UI.WebControls.ListBox ListBox_Memory_UsageMinutes;
        protected System.Web.UI.WebControls.Label Label2;
        protected System.Web.UI.WebControls.CheckBox CheckBoxStorageCheck;
        protected System.Web.UI.WebControls.Label Label3;
        /// <summary>
        /// Holds the values 0 to 100 in steps of 10, and 20 is selected by default.
        /// </summary>
        protected System.Web.UI.WebControls.ListBox ListBox_FreeStorage;
        protected System.Web.UI.WebControls.Label Label7;
        /// <summary>
        /// Holds the values 0 to 300 in steps of 10, and 40 is selected by default.
        /// </summary>
        protected System.Web.UI.WebControls.ListBox ListBox_DiskFreeByGB;
        protected System.Web.UI.WebControls.Label Label8;
        protected System.Web.UI.WebControls.CheckBox CheckBox_ServerDown;
        protected System.Web.UI.WebControls.Label Label9;
        protected System.Web.UI.WebControls.CheckBox CheckBox_ServiceNotRunning;
        protected System.Web.UI.WebControls.Label Label10;
        protected System.Web.UI.WebControls.Button ButtonOpenServiceConfig;
        protected System.Web.UI.WebControls.CheckBox CheckBox_IIS_Req;
        protected System.Web.UI.WebControls.Label Label11;
        protected System.Web.UI.WebControls.Button ButtonOpenIISConfig;
        protected System.Web.UI.WebControls.Button ButtonSaveAlerts;

        /// <summary>
        /// The role check runs on every request, before the IsPostBack test, so a read-only user's
        /// save button is disabled again on each postback.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            // Disable save buttons for Read-Only users
            DisableActionControlsForNonAdmin();

            if (!IsPostBack)
            {
                // Setup dropdown values
                ListBox_CPUUsagePercent.Items.Clear();
                ListBox_CPUUsageMinute.Items.Clear();
                ListBox_Memory_UsageMinutes.Items.Clear();
                ListBox_MemoryUsagePercent.Items.Clear();

                // Fills four lists with 100 items each, valued 1 through 100.
                for (int i = 1; i <= 100; i++)
                {
                    ListBox_CPUUsagePercent.Items.Add(new ListItem(i.ToString(), i.ToString()));
                    ListBox_CPUUsageMinute.Items.Add(new ListItem(i.ToString(), i.ToString()));
                    ListBox_MemoryUsagePercent.Items.Add(new ListItem(i.ToString(), i.ToString()));
                    ListBox_Memory_UsageMinutes.Items.Add(new ListItem(i.ToString(), i.ToString()));

                }

                // Produces 11 items: 0, 10, 20 and so on up to 100.
                for (int i = 0; i <= 100; i = i + 10)
                {
                    ListBox_FreeStorage.Items.Add(new ListItem(i.ToString(), i.ToString()));

                }

                // Produces 31 items: 0, 10 and so on up to 300.
                for (int i = 0; i <= 300; i = i + 10) // 300 GB is enough.
                {
                    ListBox_DiskFreeByGB.Items.Add(new ListItem(i.ToString(), i.ToString()));

                }

                // Set default selections
                ListBox_CPUUsageMinute.SelectedValue = "20";
                ListBox_CPUUsagePercent.SelectedValue = "85";
                ListBox_Memory_UsageMinutes.SelectedValue = "20";
                ListBox_MemoryUsagePercent.SelectedValue = "85";
                ListBox_FreeStorage.SelectedValue = "20";
                ListBox_DiskFreeByGB.SelectedValue = "40";

                // Load servers
                PopulateServersList();
            }
        }

        // Initialize Role Access for action controls.
        protected void DisableActionControlsForNonAdmin()
        {
            // Convert.ToBoolean returns false for a missing (null) session value, so a session
            // without Roles is treated as read-only. Only the save button is disabled, not the two
            // configuration buttons.
            if (!Convert.ToBoolean(Session["Roles"]))
            {
                // Disable all action buttons for Read-Only users
                ButtonSaveAlerts.Enabled = false;
                ButtonSaveAlerts.ToolTip = "Read-Only Access: You do not have permission to perform this action.";
            }
        }

        /// <summary>
        /// Using the window name 'ServiceConfig' means repeated clicks reuse the same pop-up window
        /// instead of opening new ones.
        /// </summary>
        protected void ButtonOpenServiceConfig_Click(object sender, EventArgs e)
        {
            // Open the pop-up window when the button is clicked
            ScriptManager.RegisterStartupScript(this, this.GetType(), "openModal",
                "window.open('ServiceConfigurationModal.aspx', 'ServiceConfig', " +
                "'width=1100,height=700,resizable=yes,scrollbars=yes');", true);
        }

        /// <summary>
        /// Reads all servers, ordered by name, into a DataTable and binds it to the server list
        /// box.
        /// </summary>
        private void PopulateServersList()
        {
            string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            string query = "SELECT ServerGuid, Name FROM vw_get_win_server_list ORDER BY Name";

            using (System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection(connectionString))
            using (System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(query, conn))
            {
                conn.Open();

                // Use DataTable to build servers list
                DataTable dt = new DataTable();
                using (System.Data.SqlClient.SqlDataReader reader = cmd.ExecuteReader())
                {
                    dt.Load(reader);
                }

                using (System.Data.SqlClient.SqlDataReader reader = cmd.ExecuteReader())
                {
                    ListBox_Individual_Server_Alerts.DataSource = dt;
                    ListBox_Individual_Server_Alerts.DataTextField = "Name";
                    ListBox_Individual_Server_Alerts.DataValueField = "ServerGuid";
                    ListBox_Individual_Server_Alerts.DataBind();
                }

            }
        }

        /// <summary>
        /// Loads the stored settings for one server and one category. An empty serverGuid hides the
        /// panel and shows an alert. An empty category returns without changing anything.
        /// </summary>
        private void LoadAlertThresholdSettings(string serverGuid, string categoryType)
        {
            try
            {
                // Validate serverGuid
                if (string.IsNullOrEmpty(serverGuid))
                {
                    Pane_alert_setting.Visible = false;
                    ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "alert", "alert('Server doesnot exists');", true);
                    return;
                }

                if (string.IsNullOrEmpty(categoryType))
                {
                    return;
                }

                // The panel is made visible before the query runs, so it shows even when no stored
                // row exists.
                Pane_alert_setting.Visible = true;


                using (System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection(
                    ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
                using (System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand("usp_get_set_win_Server_Alert_Threshold_Settings", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.AddWithValue("@action_type", "GET");
                    cmd.Parameters.AddWithValue("@ServerGuid", serverGuid);
                    cmd.Parameters.AddWithValue("@CategoryType", categoryType);

                    conn.Open();

                    using (System.Data.SqlClient.SqlDataReader reader = cmd.ExecuteReader())
                    {
                        // Only the first row is used. When no row comes back, the controls keep
                        // the defaults that the selection handler set just before.
                        if (reader.HasRows && reader.Read())
                        {
                            bool IsRequired = false;
                            int int_ThresholdLimit_Primary = 0;
                            int int_ThresholdLimit1_Secondary = 0;
                            int int_ThresholdLimit1_Third = 0;
                            String is_exclusion_type = "";
                            int tryparse = 0;

                            if (!reader.IsDBNull(reader.GetOrdinal("Is_Required")))
                            {
                                IsRequired = reader.GetBoolean(reader.GetOrdinal("Is_Required"));
                            }
                            // The threshold columns are read as strings and parsed. A null or
                            // non-numeric value leaves the threshold at 0, which
                            // SetAlertThresholdControlsByCategory then treats as "keep default"
                            // for CPU and memory.
                            if (!reader.IsDBNull(reader.GetOrdinal("ThresholdLimit_Primary")) &&
                                Int32.TryParse(reader.GetString(reader.GetOrdinal("ThresholdLimit_Primary")), out tryparse))
                            {
                                int_ThresholdLimit_Primary = tryparse;
                            }
                            if (!reader.IsDBNull(reader.GetOrdinal("ThresholdLimit1_Secondary")) &&
                                Int32.TryParse(reader.GetString(reader.GetOrdinal("ThresholdLimit1_Secondary")), out tryparse))
                            {
                                int_ThresholdLimit1_Secondary = tryparse;
                            }
                            if (!reader.IsDBNull(reader.GetOrdinal("ThresholdLimit1_Third")) &&
                                Int32.TryParse(reader.GetString(reader.GetOrdinal("ThresholdLimit1_Third")), out tryparse))
                            {
                                int_ThresholdLimit1_Third = tryparse;
                            }
                            if (!reader.IsDBNull(reader.GetOrdinal("Is_ExclusionType")))
                            {
                                is_exclusion_type = reader.GetString(reader.GetOrdinal("Is_ExclusionType"));
                            }

                            // Set controls based on category
                            SetAlertThresholdControlsByCategory(categoryType, int_ThresholdLimit_Primary, int_ThresholdLimit1_Secondary, int_ThresholdLimit1_Third, IsRequired, is_exclusion_type);
                        }
                    }


                }


            }
            catch (Exception ex)
            {
                // The null-conditional operator gives null when there is no inner exception, and
                // concatenating null adds nothing to the text.
                string message = new JavaScriptSerializer().Serialize(ex.Message.ToString() + " , Inner Exception " + ex.InnerException?.Message.ToString());
                string script = string.Format("alert({0});", message);
                ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);

            }
        }

        /// <summary>
        /// Routes the loaded values to the controls for one category. ToUpper lets the mixed-case
        /// names "ServiceName" and "IIS_Service" match the upper-case case labels. Out-of-range
        /// values are skipped, so the list keeps its current selection.
        /// </summary>
        private void SetAlertThresholdControlsByCategory(string categoryType, int primaryThreshold, int secondaryThreshold, int thirdThreshold, bool isRequired, string isExclusionType)
        {
            try
            {
                switch (categoryType.ToUpper())
                {
                    case "CPU":

                        // A 0 from a missing or unparsable value fails this test, so the default
                        // of 85 stays selected.
                        if (primaryThreshold > 0 && primaryThreshold <= 100)
                            SetListBoxValue(ListBox_CPUUsagePercent, primaryThreshold.ToString());

                        if (secondaryThreshold > 0 && secondaryThreshold <= 100)
                            SetListBoxValue(ListBox_CPUUsageMinute, secondaryThreshold.ToString());

                        CheckBoxCPUCheck.Checked = Convert.ToBoolean(isRequired);
                        break;

                    case "MEMORY":

                        if (primaryThreshold > 0 && primaryThreshold <= 100)
                            SetListBoxValue(ListBox_MemoryUsagePercent, primaryThreshold.ToString());

                        if (secondaryThreshold > 0 && secondaryThreshold <= 100)
                            SetListBoxValue(ListBox_Memory_UsageMinutes, secondaryThreshold.ToString());

                        CheckBoxMemoryCheck.Checked = Convert.ToBoolean(isRequired);
                        break;

                    case "DISK_STORAGE":

                        // Disk thresholds accept 0. A missing primary value therefore selects 0
                        // rather than keeping the default of 20.
                        if (primaryThreshold >= 0 && primaryThreshold <= 100)
                            SetListBoxValue(ListBox_FreeStorage, primaryThreshold.ToString());
                        // Values inside the range but not on a step of 10, such as 45, pass this
                        // test, yet SetListBoxValue finds no matching item and leaves the
                        // selection unchanged.
                        if (secondaryThreshold >= 0 && secondaryThreshold <= 300)
                            SetListBoxValue(ListBox_DiskFreeByGB, secondaryThreshold.ToString());

                        CheckBoxStorageCheck.Checked = Convert.ToBoolean(isRequired);
                        break;
                       
                    case "SERVER_DOWN":
                        CheckBox_ServerDown.Checked = Convert.ToBoolean(isRequired);
                        break;

                    case "SERVICENAME":
                        CheckBox_ServiceNotRunning.Checked = Convert.ToBoolean(isRequired);
                        break;

                    case "IIS_SERVICE":
                        CheckBox_IIS_Req.Checked = Convert.ToBoolean(isRequired);
                        break;
                }
            }
            catch (Exception ex)
            {
                string message = new JavaScriptSerializer().Serialize(ex.Message.ToString() + " , Inner Exception " + ex.InnerException?.Message.ToString());
                string script = string.Format("alert({0});", message);
                ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);

            }

        }

        /// <summary>
        /// Selects the item whose value matches exactly, and does nothing when no item matches.
        /// ClearSelection comes first so that the previously selected item does not stay selected
        /// alongside the new one.
        /// </summary>
        private void SetListBoxValue(System.Web.UI.WebControls.ListBox listBox, string value)
        {
            try
            {
                ListItem item = listBox.Items.FindByValue(value);
                if (item != null)
                {
                    listBox.ClearSelection();
                    item.Selected = true;
                }
            }
            catch (Exception ex)
            {
                string message = new JavaScriptSerializer().Serialize(ex.Message.ToString() + " , Inner Exception " + ex.InnerException?.Message.ToString());
                string script = string.Format("alert({0});", message);
                ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);

            }

        }

        /// <summary>
        /// When the user picks a server, this resets every checkbox and list to its default, then
        /// loads each category's stored settings over those defaults.
        /// </summary>
        protected void ListBox_Individual_Server_Alerts_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                if (ListBox_Individual_Server_Alerts.SelectedValue == "")
                {
                    return;
                }
                String ServerGuid = ListBox_Individual_Server_Alerts.SelectedValue;

                // Start from the default values so a category without stored settings shows defaults
                CheckBoxCPUCheck.Checked = false;
                CheckBoxMemoryCheck.Checked = false;
                CheckBoxStorageCheck.Checked = false;
                CheckBox_ServerDown.Checked = false;
                CheckBox_ServiceNotRunning.Checked = false;
                CheckBox_IIS_Req.Checked = false;
                SetListBoxValue(ListBox_CPUUsageMinute, "20");
                SetListBoxValue(ListBox_CPUUsagePercent, "85");
                SetListBoxValue(ListBox_Memory_UsageMinutes, "20");
                SetListBoxValue(ListBox_MemoryUsagePercent, "85");
                SetListBoxValue(ListBox_FreeStorage, "20");
                SetListBoxValue(ListBox_DiskFreeByGB, "40");

                // Update statistics for each category when servers change
                LoadAlertThresholdSettings(ServerGuid, "CPU");
                LoadAlertThresholdSettings(ServerGuid, "MEMORY");
                LoadAlertThresholdSettings(ServerGuid, "DISK_STORAGE");
                LoadAlertThresholdSettings(ServerGuid, "SERVER_DOWN");
                LoadAlertThresholdSettings(ServerGuid, "ServiceName");
                LoadAlertThresholdSettings(ServerGuid, "IIS_Service");

            }
            catch (Exception ex)
            {
                string message = new JavaScriptSerializer().Serialize(ex.Message.ToString() + " , Inner Exception " + ex.InnerException?.Message.ToString());
                string script = string.Format("alert({0});", message);
                ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);

            }

        }

        /// <summary>
        /// Saves all six categories for the selected server in one click, whether or not their
        /// checkboxes are ticked.
        /// </summary>
        protected void ButtonSaveAlerts_Click(object sender, EventArgs e)
        {
            try
            {
                // Validate server selection
                if (ListBox_Individual_Server_Alerts.SelectedValue == "")
                {
                    ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "alert",
                        "alert('Please select a server first');", true);
                    return;
                }

                // Get selected server ID
                string ServerGuid = ListBox_Individual_Server_Alerts.SelectedValue;

                string ListBox_CPUUsagePercent_val = ListBox_CPUUsagePercent.SelectedValue;

                // Get checkbox values
                bool memoryRequired = Convert.ToBoolean(CheckBoxMemoryCheck.Checked);
                bool cpuRequired = Convert.ToBoolean(CheckBoxCPUCheck.Checked);
                bool stocarequired = Convert.ToBoolean(CheckBoxStorageCheck.Checked);
                bool isServerDown = Convert.ToBoolean(CheckBox_ServerDown.Checked);
                bool serviceRequired = Convert.ToBoolean(CheckBox_ServiceNotRunning.Checked);
                bool iisRequired = Convert.ToBoolean(CheckBox_IIS_Req.Checked);

                bool allSaved = true;

                // Process CPU alerts
                allSaved &= save_alert_settings(ServerGuid, "CPU", cpuRequired
                    , ListBox_CPUUsagePercent.SelectedValue, ListBox_CPUUsageMinute.SelectedValue
                    ) >= 0;

                // Process memory alerts
                allSaved &= save_alert_settings(ServerGuid, "MEMORY", memoryRequired
                    , ListBox_MemoryUsagePercent.SelectedValue, ListBox_Memory_UsageMinutes.SelectedValue
                    ) >= 0;


                allSaved &= save_alert_settings(ServerGuid, "DISK_STORAGE", stocarequired
                    , ListBox_FreeStorage.SelectedValue, ListBox_DiskFreeByGB.SelectedValue
                    ) >= 0;

                // These three categories have no thresholds, so empty strings are sent, and
                // save_alert_settings turns them into database NULLs.
                allSaved &= save_alert_settings(ServerGuid, "SERVER_DOWN", isServerDown, "", "") >= 0;
                allSaved &= save_alert_settings(ServerGuid, "ServiceName", serviceRequired, "", "") >= 0;
                allSaved &= save_alert_settings(ServerGuid, "IIS_Service", iisRequired, "", "") >= 0;

                // Success message
                if (allSaved)
                {
                    ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "alert",
                        "alert('SUCCESS: All settings saved!');", true);
                }
                else
                {
                    ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "alert",
                        "alert('ERROR: Some settings were not saved.');", true);
                }
            }
            catch (Exception ex)
            {
                ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "alert",
                    "alert('ERROR: " + ex.Message.Replace("'", "\\'") + "');", true);
            }

        }

        /// <summary>
        /// Runs the procedure with action UPD and returns the affected-row count. On any exception
        /// it shows an alert and returns -1.
        /// </summary>
        protected int save_alert_settings(string serverGuid, string categoryType, bool IsRequired, string ThresholdLimit_Primary, string ThresholdLimit1_Secondary)
        {

            try
            {
                // Execute UPDATE command
                using (SqlConnection conn = new SqlConnection(
                    ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
                using (SqlCommand cmd = new SqlCommand("usp_get_set_win_Server_Alert_Threshold_Settings", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@action_type", "UPD");
                    cmd.Parameters.AddWithValue("@ServerGuid", serverGuid);
                    cmd.Parameters.AddWithValue("@CategoryType", categoryType);
                    // The checkbox state is sent as 1 or 0.
                    cmd.Parameters.AddWithValue("@IsRequired", IsRequired ? 1 : 0);
                    // An empty threshold is sent as DBNull, so the procedure receives NULL rather
                    // than an empty string.
                    cmd.Parameters.AddWithValue("@ThresholdLimit_Primary",
                        string.IsNullOrEmpty(ThresholdLimit_Primary) ? (object)DBNull.Value : ThresholdLimit_Primary);
                    cmd.Parameters.AddWithValue("@ThresholdLimit1_Secondary",
                        string.IsNullOrEmpty(ThresholdLimit1_Secondary) ? (object)DBNull.Value : ThresholdLimit1_Secondary);

                    conn.Open();
                    int rows = cmd.ExecuteNonQuery();
                    conn.Close();

                    return rows;
                }
                      
            }
            catch (Exception ex)
            {
                string message = new JavaScriptSerializer().Serialize(ex.Message.ToString() + " , Inner Exception " + ex.InnerException?.Message.ToString());
                string script = string.Format("alert({0});", message);
                ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);
                return -1;

            }
        }

        /// <summary>
        /// The name 'IISConfig' makes repeated clicks reuse the same pop-up window. The script key
        /// matches the service button's, but each click registers only one of the two.
        /// </summary>
        protected void ButtonOpenIISConfig_Click(object sender, EventArgs e)
        {
            // Open the pop-up window when the button is clicked
            ScriptManager.RegisterStartupScript(this, this.GetType(), "openModal",
                "window.open('IISConfigurationModal.aspx', 'IISConfig', " +
                "'width=1100,height=700,resizable=yes,scrollbars=yes');", true);
        }
    }
}
