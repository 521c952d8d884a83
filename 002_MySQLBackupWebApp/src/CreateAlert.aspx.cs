/*
 * Builds and saves a server monitoring job from a web form. Page_Load fills the threshold lists on
 * first load and then, on every request, checks licence values read from ExecuteNow.Globals, which
 * can disable ConnectButton. ConnectButton_Click connects to the target SQL Server, finds its host
 * type, sysadmin status, machine name and online databases, and stores the connection details in
 * view state. RunNowButton_Click reads that view state, so it needs a successful connect on the
 * same page first. It then commits JobMaster and AlertMe rows, registers wait analysis, inserts
 * threshold rows through InsertThresholdDefinition, creates extended event sessions on the
 * monitored server and starts schtasks processes that run the console application. Errors caught
 * along the way go to the browser as alert() calls or to a log file.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.Script.Serialization;
using System.Diagnostics;
using System.Text;
using System.Net.Mail;
using System.IO;
using System.Configuration;
using System.Data.SqlClient;
using System.Web.Security;
using System.Web.Configuration;
using System.Security.Cryptography;
using MySQLBackupWebApp.Shared;

namespace MySQLBackupWebApp
{
    public partial class CreateAlert : System.Web.UI.Page
    {
        /// <summary>
        /// Runs before view state is loaded on each request. View state on this page carries the
        /// password entered in ConnectButton_Click, so this registration covers it as well.
        /// </summary>
        protected void Page_Init(object sender, EventArgs e)
        {
            // Registered before the posted view state is read, so that it is decrypted as well.
            Page.RegisterRequiresViewStateEncryption();
        }

        /// <summary>
        /// Runs on every request, first load and postback alike. Only the filling of controls is
        /// limited to the first load. The role check and the licence checks repeat on each
        /// postback, and Load runs before click handlers, so any button they disable is disabled
        /// again before a click is handled.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            // Runs before the licence checks. Neither the role check nor the licence checks ever
            // set a button back to enabled, so a non-admin user stays read-only whatever the
            // licence result is.
            DisableActionControlsForNonAdmin();
            // Lists are built only once. On postbacks their items and the user's selections come
            // back from view state, so rebuilding them here would discard those choices.
            if (!IsPostBack)
            {
                // Empty defaults let later ToString() calls on these keys work before
                // ConnectButton_Click fills them. OS_Type_WhereSQLHosted, Is_Login_UserSysAdmin
                // and connectionString are not set here; they exist only after that click.
                ViewState["ServerName"] = "";
                ViewState["UserID"] = "";
                ViewState["Password"] = "";
                ViewState["DefaultDBtoConnect"] = "";
                ViewState["JobID"] = "";
                // RunNowButton_Click compares this with "1" to decide whether to create a new
                // data-pull schedule. Empty means no schedule was found, or no connect has
                // happened yet.
                ViewState["IsDataPullJobAvailableOnSQL"] = "";
                // Stays hidden until ConnectButton_Click has connected to a server.
                PanelCheckDataPullAvailable.Visible = false;

                // Minute values offered for the data-pull task. The chosen value becomes both the
                // /mo interval of the scheduled task and the Frequency column of
                // ScheduleDetailMaster in RunNowButton_Click.
                DropDownListFrequency.Items.Clear();
                DropDownListFrequency.Items.Insert(0, new ListItem("1", "1"));
                DropDownListFrequency.Items.Insert(1, new ListItem("2", "2"));
                DropDownListFrequency.Items.Insert(2, new ListItem("5", "5"));
                DropDownListFrequency.Items.Insert(3, new ListItem("10", "10"));
                DropDownListFrequency.DataBind();
                

                // Hours 1 to 48, because the loop stops before 49. The chosen value is saved as
                // Parameter2 of the RAM threshold row.
                DropDownListRAMHr.Items.Clear();
                for (int i = 1; i < 49; i++)
                {
                    ListItem item1 = new ListItem();
                    item1.Text = i.ToString();
                    item1.Value = i.ToString();
                    DropDownListRAMHr.Items.Add(item1);
                }

                DropDownListRAMUsesPercent.Items.Clear();
                DropDownListCPUUsagePercent.Items.Clear();
                DropDownListCPUUsageMinute.Items.Clear();
                DropDownListDriveSpace.Items.Clear();          
                DropDownListSQLLogMinute.Items.Clear();

                // Builds 1 to 99. The same ListItem object is added to four lists, so on the first
                // load the lists share one item per number, and the Selected flag of that item is
                // shared as well.
                for (int i = 1; i < 100; i++)
                {
                    ListItem item2 = new ListItem();
                    item2.Text = i.ToString();
                    item2.Value = i.ToString();
                    DropDownListRAMUsesPercent.Items.Add(item2);
                    DropDownListCPUUsagePercent.Items.Add(item2);
                    DropDownListCPUUsageMinute.Items.Add(item2);
                    DropDownListSQLLogMinute.Items.Add(item2);
                }
                // Only two lists are set to 60 here. Because the items are shared objects,
                // RAMUsesPercent and CPUUsageMinute also show 60 on the first render rather than
                // their first entry.
                DropDownListCPUUsagePercent.SelectedValue = "60"; DropDownListSQLLogMinute.SelectedValue = "60";

                // The drive free-space list gets its own ListItem objects, so its default of 30
                // does not change the selection of the four shared lists above.
                for (int i = 1; i < 100; i++)
                {
                    ListItem item2 = new ListItem();
                    item2.Text = i.ToString();
                    item2.Value = i.ToString();
                    DropDownListDriveSpace.Items.Add(item2);
                }
                // Default free-space value saved as Parameter1 of the DISKDRIVE row when the user
                // leaves it unchanged.
                DropDownListDriveSpace.SelectedValue = "30";

                // Full backup threshold
                for (int i = 1; i < 30; i++)
                {
                    ListItem item2 = new ListItem();
                    item2.Text = i.ToString();
                    item2.Value = i.ToString();
                    DropDownList_FullBakNdays.Items.Add(item2);
                }
                // Days 1 to 29 with a default of 8. The value becomes Parameter2 of the
                // FULL_BACKUP_MISSING_ALERT_ONLY row.
                DropDownList_FullBakNdays.SelectedValue = "8";

                // Diff backup threshold
                for (int i = 1; i < 97; i++)
                {
                    ListItem item2 = new ListItem();
                    item2.Text = i.ToString();
                    item2.Value = i.ToString();
                    DropDownList_DiffBakNhour.Items.Add(item2);
                }
                // Hours 1 to 96 with a default of 48. The value becomes Parameter2 of the
                // DIFF_BACKUP_MISSING_ALERT_ONLY row.
                DropDownList_DiffBakNhour.SelectedValue = "48";


                // Log backup Threshold
                for (int i = 5; i < 125; i = i + 5)
                {
                    ListItem item2 = new ListItem();
                    item2.Text = i.ToString();
                    item2.Value = i.ToString();
                    DropDownList_Log_BakNhour.Items.Add(item2);
                }
                // The loop steps by 5 while i < 125, which gives 24 entries: 5, 10, ..., 120. The
                // default is 10, and the value is saved as Parameter2 of
                // LOG_BACKUP_MISSING_ALERT_ONLY.
                DropDownList_Log_BakNhour.SelectedValue = "10";
                
                
                // GetData's result replaces the empty table at once. The list shows CustName and
                // posts Cust_ID, which RunNowButton_Click writes to JobMaster.Cust_ID.
                DataTable _cust = new DataTable();
                _cust = ExecuteNow.GetData("SELECT * FROM [vw_get_cust_details] with(nolock) order by CustName");
                DropDownList_CustName.DataSource = _cust;
                DropDownList_CustName.DataValueField = "Cust_ID";
                DropDownList_CustName.DataTextField = "CustName";
                // Bound only on first load; later postbacks keep the bound items through view
                // state.
                DropDownList_CustName.DataBind();
            }

            // Called before any ExecuteNow.Globals field is read below. Every licence value that
            // follows is taken from those globals on each request.
            ExecuteNow.licence_Professional_Key_Retrieve_DB();
            int Lic_ID = 0; string Lic_Guid = ""; int Lic_Qty = 0; string Lic_Msg = ""; string InstallDate = ""; string ProfessionalOrTrial = ""; string LastUsageTime = "";
            string Todaydate = ""; string Lic_Type_Subscription_Server = "";
            Lic_Guid = ExecuteNow.Globals.LIC_GUID;
            // Convert.ToInt32 throws if LIC_ID holds text that is not a whole number. A null value
            // gives 0, which fails the ENTERPRISE range test.
            Lic_ID = Convert.ToInt32(ExecuteNow.Globals.LIC_ID);
            Lic_Qty = ExecuteNow.Globals.LIC_QTY;
            Lic_Msg = ExecuteNow.Globals.MSG_TO_USER;
            InstallDate = ExecuteNow.Globals.InstallDate;
            ProfessionalOrTrial = ExecuteNow.Globals.TRAIL_OR_PROF;
            LastUsageTime = ExecuteNow.Globals.SQLPLanner_Usage_Total_Unique_Server_Found.ToString();
            Todaydate = ExecuteNow.Globals.SRVR_TODAY_DATE;
            Lic_Type_Subscription_Server = ExecuteNow.Globals.LIC_Type_Subscription_Server;

            // The job count is narrowed to Int16, so a value above 32767 throws OverflowException.
            // Only the trial limit test further down reads this value.
            Int16 CurrentJobsCount = Convert.ToInt16(ExecuteNow.licence_JobLimit_Demo_Professional());
            // ValidationResultToUseApp starts at 1, meaning blocked. Only the TRIAL branch and a
            // passing ENTERPRISE key set it to 0. The excess-usage text is reset on every request,
            // so ConnectButton_Click, which runs after Page_Load in the same postback, always sees
            // this request's result.
            int ValidationResultToUseApp = 1; string AppMsg = ""; Session["excess_Lic_usage"] = "";
            Int32 NoOf_server_instance_mntred = 0;

            // The edition string is compared exactly. Any other value, including a different
            // casing of TRIAL or ENTERPRISE, falls to the final else.
            if (ProfessionalOrTrial == "TRIAL")
            {
                try
                {

                    // Both dates must be eight digits in yyyyMMdd form. Example: a today date 31
                    // days after the install date gives NrOfDays 31, which exceeds 30 and sets the
                    // expiry text. Exactly 30 days does not.
                    DateTime dtTd = DateTime.ParseExact(Todaydate, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                    DateTime dt31 = DateTime.ParseExact(InstallDate, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                    TimeSpan t = dtTd - dt31;
                    double NrOfDays = t.TotalDays;
                    if (NrOfDays > 30) // Trial period is over
                    {
                        AppMsg = "YOUR SQL PLANNER TRIAL LICENCE IS EXPIRED, To CONTINUE USING PLEASE BUY LICENCE from www.taldazo.com";
                    }
                }
                catch (Exception err31Days)
                {
                    // A parse failure, such as an empty or malformed date string, lands here with
                    // the exception text appended to the message.
                    AppMsg = "TRIAL LICENCE TodayDate - Start date had error , contact www.taldazo.com - err - " + err31Days.Message.ToString();
                }

                // Set on every trial path: period over, dates unparsable, or neither. A trial is
                // then limited only by the job count test further down.
                ValidationResultToUseApp = 0;
            }
            else if (ProfessionalOrTrial == "ENTERPRISE")
            {
                // All four conditions must hold: key ID from 500000 to 1000000 inclusive, a
                // positive quantity, and a GUID string longer than 10 characters. If any fails,
                // ValidationResultToUseApp keeps its initial 1.
                if (Lic_ID >= 500000 && Lic_ID <= 1000000 && Lic_Qty > 0 && Lic_Guid.Length > 10)
                {
                    ValidationResultToUseApp = 0;
                    // check if the number of monitored servers exceeds the licence

                    try
                    {
                        // If this lookup throws, the result goes back to 1 and the count stays 0.
                        // The excess test below then cannot fire for this request.
                        NoOf_server_instance_mntred = Convert.ToInt32(CommonMethods.get_scalar_value_for_application("NA", "NO_OF_INSTANCE_MNTR", Lic_Type_Subscription_Server.ToString()));
                    }
                    catch { ValidationResultToUseApp = 1; }
                    // Example: a quantity of 3 with 4 monitored servers builds the excess message.
                    // A quantity of 3 with 3 servers does not.
                    if (NoOf_server_instance_mntred > Lic_Qty )
                    {

                        string sServerInstance = "server";
                        // The unit word in the message follows the licence type: instance for
                        // SUBSCRIPTION, server for any other value.
                        if (Lic_Type_Subscription_Server.ToString() == "SUBSCRIPTION")
                        {
                            sServerInstance = "instance"; 
                        }

                        // Kept in session rather than a local variable, so ConnectButton_Click can
                        // refuse to connect later in the same request.
                        Session["excess_Lic_usage"] = "Excess usage of license purchased detected, bought License quantity - " + Lic_Qty.ToString() +
                            ", currently number of SQL server " + sServerInstance.ToString() + " being monitored is - " + NoOf_server_instance_mntred.ToString() + ". You are requested to buy additional license and contact support to assist.";

                    }

                }

            }
            else
            {
                // Any edition other than TRIAL or ENTERPRISE ends here, including an empty one.
                AppMsg = "YOUR SQL PLANNER LICENCE IS INVALID OR CRACKED VERSION & IS ILLEGAL, CONTACT SUPPORT support@taldazo.com SOON.";
                ValidationResultToUseApp = 1;
            }

            // Replaces whatever AppMsg the branches above set, so a blocked licence always shows
            // this one text.
            if (ValidationResultToUseApp == 1)
            {
                AppMsg = "YOUR SQL PLANNER LICENCE IS INVALID OR CORRUPTED DUE TO MISUSE, CONTACT SUPPORT support@taldazo.com SOON." ;
            }

            // Example: a trial with 6 existing jobs disables ConnectButton, while 5 is still
            // allowed. Every alert on this page is registered with the page type and an empty key,
            // and only one script per type and key is emitted. Within one request, only the first
            // such alert reaches the browser.
            if (CurrentJobsCount > 5 && ProfessionalOrTrial == "TRIAL" && ValidationResultToUseApp == 0)
            {
                ConnectButton.Enabled = false; ConnectButton.ToolTip = "SQL Planner trial version allows only to create upto 5 jobs, in combination of Alert or Jobs, either you can delete existing job and create new job or please purchase ENTERPRISE edition for full access.";
                string AppMessageToUser = "SQL Planner trial version allows only to create upto 5 jobs, in combination of Alert or Jobs, either you can delete existing job and create new job or please purchase ENTERPRISE edition for full access.";
                // JavaScriptSerializer turns the text into a quoted JavaScript string literal,
                // escaping quotes and backslashes, so the message can be placed directly inside
                // alert( ).
                var messageToSendJobCount = new JavaScriptSerializer().Serialize(AppMessageToUser.ToString());
                var script = string.Format("alert({0});", messageToSendJobCount);
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
            }
            else if (ValidationResultToUseApp == 1)
            {
                // Uses the same tooltip as the trial branch, but the alert shows AppMsg, which is
                // the blocked-licence text set above.
                ConnectButton.Enabled = false; ConnectButton.ToolTip = "SQL Planner trial version allows only to create upto 5 jobs, in combination of Alert or Jobs, either you can delete existing job and create new job or please purchase ENTERPRISE edition for full access.";

                string AppMessageToUser = AppMsg.ToString();
                var messageToSendJobCount = new JavaScriptSerializer().Serialize(AppMessageToUser.ToString());
                var script = string.Format("alert({0});", messageToSendJobCount);
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
            }
            else if (ProfessionalOrTrial == "ENTERPRISE" && Session["excess_Lic_usage"].ToString().Length > 10)
            {
                // Reached only when the licence passed. Length > 10 separates the long excess
                // message from the empty value reset at the top of Page_Load.
                var message = new JavaScriptSerializer().Serialize(Session["excess_Lic_usage"].ToString());
                var script = string.Format("alert({0});", message);
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
            }
            else if (ProfessionalOrTrial == "ENTERPRISE" && ValidationResultToUseApp == 1)
            {
                var message = new JavaScriptSerializer().Serialize("SQL Planner License Corrupted, unable to detect current usage of License Quantity. Please contact support.");
                var script = string.Format("alert({0});", message);
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
            }
            
        }

        // Role-based control validation
        protected void DisableActionControlsForNonAdmin()
        {
            // Convert.ToBoolean returns false for a missing (null) Roles entry, so a session
            // without roles is read-only. A non-boolean string in that entry throws
            // FormatException.
            if (!Convert.ToBoolean(Session["Roles"])) // [FALSE] is NON-ADMIN
            {
                // Disable action buttons restricted for non-privileged users
                ConnectButton.Enabled = false; ConnectButton.ToolTip = "Read-Only Access: You do not have permission to perform this action.";
                // Button1 is also disabled in ConnectButton_Click when the server already has a
                // data-pull job.
                Button1.Enabled = false; Button1.ToolTip = "Read-Only Access: You do not have permission to perform this action.";
            }
        }

        /// <summary>
        /// Validates the input, then connects to the target server with the entered credentials and
        /// prepares the form. The view state entries written here are what RunNowButton_Click
        /// saves, so a save must follow a connect on the same page.
        /// </summary>
        protected void ConnectButton_Click(object sender, EventArgs e)
        {
            if (Session["excess_Lic_usage"].ToString().Length > 10)
            {
                // The excess-usage value was recomputed by Page_Load in this same request. When it
                // is set, nothing is stored and no connection is tried.
                var message = new JavaScriptSerializer().Serialize(Session["excess_Lic_usage"].ToString());
                var script = string.Format("alert({0});", message);
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
            }
            else if (DropDownList_AuthType.SelectedValue.ToString() == "Windows Authentication" && !UserIDTextBox.Text.ToString().Contains("\\"))
            {

                var message = new JavaScriptSerializer().Serialize("Please enter user name in a format : Domain_name OR Computer_name\\UserName");
                var script = string.Format("alert({0});", message);
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
            }
            else {

                // A fresh GUID on every connect. RunNowButton_Click uses it as JobID in every row
                // it writes and, without dashes, in the extended event file names. It is set
                // before the connection is tried, so a failed connect still replaces the previous
                // ID.
                ViewState["JobID"] = Guid.NewGuid().ToString();
                ViewState["ServerName"] = ServerNametxtbox.Text.ToString();
                ViewState["UserID"] = UserIDTextBox.Text.ToString();
                // The password stays in view state until the save. There it passes through
                // CryptoEngine.Encrypt and CryptoHelper.Encrypt before being written.
                ViewState["Password"] = PasswordTextBox.Text.ToString();
                ViewState["DefaultDBtoConnect"] = TextBoxDefDB.Text.ToString();
                // Reset before the probes, so a failure in them leaves empty values rather than
                // those of a server connected earlier.
                ViewState["OS_Type_WhereSQLHosted"] = "";
                Session["SQL_HOST_NAME"] = "";
                ViewState["Is_Login_UserSysAdmin"] = "";
                ViewState["connectionString"] = "";
                // Built from the authentication type text and the four view state values.
                // RunNowButton_Click repeats the same call with the same inputs when it creates
                // the extended event sessions.
                ViewState["connectionString"] = CommonMethods.get_specific_sql_auth_conn_string(DropDownList_AuthType.SelectedValue.ToString(), ViewState["ServerName"].ToString(), ViewState["DefaultDBtoConnect"].ToString(), ViewState["UserID"].ToString(), ViewState["Password"].ToString());

                // populate the DB list for disk space alert if db capacity alert selected
                string sqlGetDBList = "select Name from sys.databases where state_desc = 'ONLINE' ";
                // Classifies the host from @@version: LINUX if the text contains Linux, WINDOWS if
                // it contains Windows. Windows is checked second, so it wins when both appear.
                // Otherwise EngineEdition 5 or 8 is mapped to a name, and any other edition comes
                // back as its number. Later code branches only on WINDOWS and 'SQL Database
                // (ManagedDB)'; every other result takes the non-Windows path.
                string sqlOSType = " DECLARE @version nvarchar(500) = '' , @OS_Found_ID int , @OS_Name nvarchar(100) ='OTHERS' SELECT @version = @@version " +
                        " SELECT @OS_Found_ID = CHARINDEX('Linux', @version)  " +
                        "  if (@OS_Found_ID > 0) Set @OS_Name = 'LINUX' " +
                        " SELECT @OS_Found_ID = CHARINDEX('Windows', @version)  " +
                        "  if (@OS_Found_ID > 0) Set @OS_Name = 'WINDOWS' " +
                        " if (@OS_Name = 'OTHERS' )  " +
                        "  select @OS_Name =  case when SERVERPROPERTY('EngineEdition') = 5 then 'SQL Database (ManagedDB)' " +
                        "    when SERVERPROPERTY('EngineEdition') = 8 then 'Azure SQL Managed Instance'                       " +
                        "          else cast(SERVERPROPERTY('EngineEdition') as nvarchar(10)) end " +
                        " SELECT @OS_Name OS_Type ";
                // IS_SRVROLEMEMBER returns 1, 0 or NULL. NULL arrives as DBNull, which
                // Convert.ToString turns into an empty string. Only an exact "1" selects the
                // sysadmin scripts in RunNowButton_Click.
                string Is_Login_UserSysAdmin = "SELECT IS_SRVROLEMEMBER('sysadmin', @LoginName) ";

                // Any failure from here on, from opening the connection to binding the lists, ends
                // in the single catch at the bottom. That catch only shows the message.
                try
                {
                    // collect all monitor database
                    using (SqlConnection connection11 = new SqlConnection(ViewState["connectionString"].ToString()))
                    {
                        if (connection11.State == ConnectionState.Closed)
                            connection11.Open();
                        // The three probes run in order on one open connection, and each stores a
                        // single scalar.
                        using (SqlCommand cmd = new SqlCommand(sqlOSType, connection11))
                        {
                            cmd.CommandType = CommandType.Text;
                            // This value drives the drive or folder choice here,
                            // Set_Label_Settings, and the script choice and per-database loop in
                            // RunNowButton_Click.
                            ViewState["OS_Type_WhereSQLHosted"] = Convert.ToString(cmd.ExecuteScalar());
                        }
                        using (SqlCommand cmd = new SqlCommand(Is_Login_UserSysAdmin, connection11))
                        {
                            cmd.Parameters.AddWithValue("@LoginName", ViewState["UserID"].ToString());
                            cmd.CommandType = CommandType.Text;
                            ViewState["Is_Login_UserSysAdmin"] = Convert.ToString(cmd.ExecuteScalar()); ;
                        }
                        using (SqlCommand cmd = new SqlCommand("Select serverproperty('machinename');", connection11))
                        {
                            cmd.CommandType = CommandType.Text;
                            // Kept in session rather than view state, and written to
                            // AlertMe.SQL_HOST_NAME during the save.
                            Session["SQL_HOST_NAME"] = Convert.ToString(cmd.ExecuteScalar()); ;
                        }  



                    }


                    // The adapter opens and closes its own connection from the same string, after
                    // the probe connection above has been disposed.
                    SqlDataAdapter adapter = new SqlDataAdapter(sqlGetDBList, ViewState["connectionString"].ToString());
                    DataSet ds = new DataSet();
                    adapter.Fill(ds);
                    // With no online databases returned, none of the six list boxes is bound and
                    // no default selection is made.
                    if (ds.Tables[0].Rows.Count != 0)
                    {
                        // All six list boxes bind to the same result, so they hold identical items
                        // in the same order. The selection loops below index all six with one i
                        // and rely on that.
                        ListBoxListDB_MdfSizeCheck.DataSource = ds;
                        ListBoxListDB_MdfSizeCheck.DataTextField = "Name";
                        ListBoxListDB_MdfSizeCheck.DataValueField = "Name";
                        ListBoxListDB_MdfSizeCheck.DataBind();

                        ListBoxListDB_LdfCheck.DataSource = ds;
                        ListBoxListDB_LdfCheck.DataTextField = "Name";
                        ListBoxListDB_LdfCheck.DataValueField = "Name";
                        ListBoxListDB_LdfCheck.DataBind();

                        ListBox_FullBak_DB.DataSource = ds;
                        ListBox_FullBak_DB.DataTextField = "Name";
                        ListBox_FullBak_DB.DataValueField = "Name";
                        ListBox_FullBak_DB.DataBind();

                        ListBox_Diff_Back_DB.DataSource = ds;
                        ListBox_Diff_Back_DB.DataTextField = "Name";
                        ListBox_Diff_Back_DB.DataValueField = "Name";
                        ListBox_Diff_Back_DB.DataBind();

                        ListBox_Log_Back_DB.DataSource = ds;
                        ListBox_Log_Back_DB.DataTextField = "Name";
                        ListBox_Log_Back_DB.DataValueField = "Name";
                        ListBox_Log_Back_DB.DataBind();

                        ListBoxDBTocheckForStorageDetails.DataSource = ds;
                        ListBoxDBTocheckForStorageDetails.DataTextField = "Name";
                        ListBoxDBTocheckForStorageDetails.DataValueField = "Name";
                        ListBoxDBTocheckForStorageDetails.DataBind();

                        // db to exclude selection disable
                        List<string> dbExlude = new List<string>();
                        // Names here are matched as case-sensitive substrings. Example: masterdata
                        // or msdb_copy are also left unselected, while Master in a different case
                        // stays selected.
                        dbExlude.Add("ReportServer");
                        dbExlude.Add("ReportServerTempDB");
                        dbExlude.Add("tempdb");
                        dbExlude.Add("model");
                        dbExlude.Add("resource");
                        dbExlude.Add("master");
                        dbExlude.Add("AdventureWorks");
                        dbExlude.Add("msdb");

                        // select all databases
                        for (int i = 0; i < ListBoxListDB_MdfSizeCheck.Items.Count; i++)
                        {
                            
                            // Every database starts selected; the next loop then clears the
                            // excluded ones.
                            ListBoxListDB_MdfSizeCheck.Items[i].Selected = true;
                            ListBoxListDB_LdfCheck.Items[i].Selected = true;
                            ListBox_FullBak_DB.Items[i].Selected = true;
                            
                            ListBox_Diff_Back_DB.Items[i].Selected = true;
                            ListBox_Log_Back_DB.Items[i].Selected = true;
                            ListBoxDBTocheckForStorageDetails.Items[i].Selected = true;
                        }

                        // select all except these 
                        for (int i = 0; i < ListBoxListDB_MdfSizeCheck.Items.Count; i++)
                        {

                            //  remove these db from selection
                            foreach (string item in dbExlude)
                            {
                                // Example: with databases master, Sales and ReportServerTempDB,
                                // Sales stays selected in all six boxes and the other two are
                                // cleared.
                                if (ListBoxListDB_MdfSizeCheck.Items[i].Text.ToString().Trim().Contains(item))
                                {
                                    ListBoxListDB_MdfSizeCheck.Items[i].Selected = false;
                                      ListBoxListDB_LdfCheck.Items[i].Selected = false;
                                     ListBox_FullBak_DB.Items[i].Selected = false;
                                    
                                    ListBox_Diff_Back_DB.Items[i].Selected = false;
                                    ListBox_Log_Back_DB.Items[i].Selected = false;
                                    ListBoxDBTocheckForStorageDetails.Items[i].Selected = false;
                                }
                            }
                        }
                        // Removal runs after both selection loops because those loops index the
                        // six boxes in step; removing items earlier would shift the indices.
                        // Remove(string) drops only an item whose text and value equal that name,
                        // and does nothing when the server did not return it.
                        ListBox_FullBak_DB.Items.Remove("tempdb");
                        ListBox_Diff_Back_DB.Items.Remove("tempdb");
                        // The differential and log lists also lose master and model. The full
                        // backup list keeps both and only drops tempdb.
                        ListBox_Diff_Back_DB.Items.Remove("master");
                        ListBox_Diff_Back_DB.Items.Remove("model");
                        ListBox_Log_Back_DB.Items.Remove("tempdb");
                        ListBox_Log_Back_DB.Items.Remove("master");
                        ListBox_Log_Back_DB.Items.Remove("model");

                        
                        
                    }

                    // Shown here, and hidden again below when the server already has a data-pull
                    // job.
                    PanelCheckDataPullAvailable.Visible = true;
                    // Exact comparison with the probe result; see sqlOSType for the values it can
                    // return.
                    if (ViewState["OS_Type_WhereSQLHosted"].ToString() == "WINDOWS")
                    {
                        ListBox_ExtendedData_Location.Visible = true;
                        // xp_fixeddrives returns each fixed drive with its free megabytes. Only
                        // the drive name column is kept, giving letters such as C that
                        // RunNowButton_Click later turns into paths by appending a colon and
                        // backslash.
                        string sqlDriveList = " Declare @DirNames table(DriveName nvarchar(10), MBfreeSpace int) insert into @DirNames EXEC master.dbo.xp_fixeddrives " +
                            " select DriveName from @DirNames ";
                        // A second adapter that runs on its own connection from the same string.
                        SqlDataAdapter adapters = new SqlDataAdapter(sqlDriveList, ViewState["connectionString"].ToString());
                        DataSet dss = new DataSet();
                        adapters.Fill(dss);
                        if (ds.Tables[0].Rows.Count != 0)
                        {
                            ListBox_ExtendedData_Location.DataSource = dss;
                            ListBox_ExtendedData_Location.DataTextField = "DriveName";
                            ListBox_ExtendedData_Location.DataValueField = "DriveName";
                            ListBox_ExtendedData_Location.DataBind();
                            // The first drive is preselected, so a save without touching the list
                            // still has a location.
                            ListBox_ExtendedData_Location.SelectedIndex = 0;
                        }
                        Panel_AzureSQLDBList.Visible = false;
                    }
                    else if (ViewState["OS_Type_WhereSQLHosted"].ToString() == "SQL Database (ManagedDB)")
                    {
                        // For a database-level service the file-location controls are turned off.
                        // Its long-query session uses an in-memory target, so no drive is needed.
                        ListBox_ExtendedData_Location.Enabled = false;
                        CheckBox_ExtendedData_Location.Checked = false;
                        CheckBox_ExtendedData_Location.Enabled = false;
                        // The database list is shown only for this host type. Its selection
                        // decides which databases get a session during the save.
                        Panel_AzureSQLDBList.Visible = true;
                        ListBox_AzureSQLDBList.DataSource = ds;
                        ListBox_AzureSQLDBList.DataTextField = "Name";
                        ListBox_AzureSQLDBList.DataValueField = "Name";
                        ListBox_AzureSQLDBList.DataBind();

                        for (int i = 0; i < ListBox_AzureSQLDBList.Items.Count; i++)
                        {
                            if (ListBox_AzureSQLDBList.Items[i].Selected == false)
                            {
                                ListBox_AzureSQLDBList.Items[i].Selected = true;
                            }
                        }
                        
                        // Same select-all-then-exclude pattern as above, but only names containing
                        // master are excluded.
                        List<string> dbExlude = new List<string>();                        
                        dbExlude.Add("master");

                        for (int i = 0; i < ListBox_AzureSQLDBList.Items.Count; i++)
                        {

                            foreach (string item in dbExlude)
                            {
                                if (ListBox_AzureSQLDBList.Items[i].Text.ToString().Trim().Contains(item))
                                {
                                    // Example: with master, appdb and master_copy, only appdb
                                    // stays selected.
                                    ListBox_AzureSQLDBList.Items[i].Selected = false;
                                   
                                }
                            }
                        }

                    }
                    else {

                        // For Linux and other non-Windows results the location is free text,
                        // prefilled with /tmp/. RunNowButton_Click appends file names to it
                        // directly, so it needs its trailing slash.
                        TextBox_ExtendedData_Location_Non_Windows_OS.Visible = true;
                        TextBox_ExtendedData_Location_Non_Windows_OS.Text = "/tmp/";
                    }

                    // Runs after the OS-specific block, so its checked and enabled defaults apply
                    // on top of what that block set.
                    Set_Label_Settings(ViewState["OS_Type_WhereSQLHosted"].ToString());

                    // Looks in the application database, not the monitored server, keyed by the
                    // address as typed. The result decides whether RunNowButton_Click creates a
                    // new data-pull schedule.
                    ViewState["IsDataPullJobAvailableOnSQL"] = IsAlertDataPullSchedule_Available(ViewState["ServerName"].ToString());

                    // A "1" hides the panel and disables Button1, so the form cannot be used to
                    // add a second data-pull job for this address.
                    if (ViewState["IsDataPullJobAvailableOnSQL"].ToString() == "1")
                    {
                        //write message alert
                        PanelCheckDataPullAvailable.Visible = false;
                        Button1.Enabled = false;
                        string upd = "There is already a Monitoring job defined on server :" + ViewState["ServerName"].ToString() + " , edit this alert from Main dashboard page.";
                        StringBuilder sbUpdate = new StringBuilder();
                        sbUpdate.Append("<script type = 'text/javascript'>");
                        sbUpdate.Append("window.onload=function(){");
                        sbUpdate.Append("alert(");
                        sbUpdate.Append(new JavaScriptSerializer().Serialize(upd));
                        sbUpdate.Append(")};");
                        sbUpdate.Append("</script>");
                        // Registered through ClientScript with its own key, "alert", and its own
                        // script tags, and run on window.onload. It is therefore not held back by
                        // scripts registered under the empty key.
                        ClientScript.RegisterClientScriptBlock(GetType(), "alert", sbUpdate.ToString());
                    }
                    else
                    {
                        PanelCheckDataPullAvailable.Visible = true;
                    }


                }
                catch (Exception err1)
                {
                    // Connection, permission or query failures all show up as a browser alert with
                    // the exception text. The view state written before the failure remains,
                    // including the new JobID.
                    var message = new JavaScriptSerializer().Serialize(err1.Message.ToString());
                    var script = string.Format("alert({0});", message);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                }


            }

        }

        /// <summary>
        /// Returns "1" when some AlertMe row with this address is joined to a ScheduleDetailMaster
        /// row flagged IsDataPullType = 1, ignoring rows whose host type is 'SQL Database
        /// (ManagedDB)'. No match gives a null scalar, which Convert.ToString turns into an empty
        /// string. A query error also yields the empty string, plus an alert. The connection is
        /// opened outside the try, so a failure to open propagates to the caller.
        /// </summary>
        private string IsAlertDataPullSchedule_Available(string ServerAddress)
        {
            string _res = "";
            using (SqlConnection _con = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                if (_con.State == ConnectionState.Closed)
                    _con.Open();
                try
                {
                    // The address must equal the stored ServerAddress. That column is written by
                    // RunNowButton_Click from the text typed into ServerNametxtbox.
                    string strSQL = "select 1 from [ScheduleDetailMaster] S inner join [AlertMe] A on S.JobID = A.JobID Where A.ServerAddress=@ServerAddress and S.[IsDataPullType]=1 and SQL_Hosted_OSType <> 'SQL Database (ManagedDB)' ";
                    using (SqlCommand cmd = new SqlCommand(strSQL, _con))
                    {
                        cmd.Parameters.AddWithValue("@ServerAddress", ServerAddress);
                        cmd.CommandType = CommandType.Text;
                        // A single-row or empty result is enough, so ExecuteScalar is used rather
                        // than reading all rows.
                        _res = Convert.ToString(cmd.ExecuteScalar());
                        cmd.Dispose();
                        _con.Dispose();
                        _con.Close();
                    }
                }
                catch (Exception errds)
                {
                    var message = new JavaScriptSerializer().Serialize(errds.Message.ToString());
                    var script = string.Format("alert({0});", message);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                }

            }
            // Either "1" or an empty string; callers compare only with "1".
            return _res;
        }

        private void ShowStatus(string cssContext, string message)
        {
            // Writes raw HTML. Example: ("danger", "x") gives <div class="alert
            // alert-danger">x</div>. The message is not encoded here, so callers pass fixed or
            // HtmlEncoded text.
            litStatus.Text = "<div class=\"alert alert-" + cssContext + "\">" + message + "</div>";
        }

        /// <summary>
        /// Work runs in this order: guard against existing database-level monitoring, build session
        /// scripts, commit JobMaster and AlertMe, register wait analysis and its tasks, insert
        /// threshold rows, create extended event sessions, schedule the data pull and request a
        /// first pull. Only a failure of the JobMaster/AlertMe transaction stops the method. Later
        /// failures are logged or alerted, and the following steps still run.
        /// </summary>
        protected void RunNowButton_Click(object sender, EventArgs e)
        {
            // If the helper reports YES for this server name, nothing is written and the same text
            // as for an existing data-pull job is shown.
            if (CommonMethods.get_scalar_value_for_application(ViewState["ServerName"].ToString(), "IS_AZURE_SQLMDB_MONITORING_EXISTS", "") == "YES")
            {
                var message = new JavaScriptSerializer().Serialize("There is already a Monitoring job defined on server :" + ViewState["ServerName"].ToString() + ", edit this alert from Main dashboard page.");
                var script = string.Format("alert({0});", message);
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
            }
            else
            {
                string username;

                // A fixed text, not the signed-in user, is stored in the CreatedBy column of every
                // threshold row.
                username = "CreatedBy";

                string Parameter1 = "";
                // Parameter1, Parameter2, CategoryName and PullData_Interval_Hour are reused by
                // every threshold call below. Each block sets what it needs, and Parameter2 is
                // reset to NOT_REQUIRED before blocks that do not set it.
                string Parameter2 = "NOT_REQUIRED";
                // STATUS holds the JobID made in ConnectButton_Click. If no connect ran on this
                // page, it is the empty string set on first load.
                string STATUS = ViewState["JobID"].ToString();
                // AlertID is new on every save. It identifies the AlertMe row that the
                // wait-analysis batch later updates with ServerID.
                Guid guid = Guid.NewGuid();
                string AlertID = guid.ToString();
                string CategoryName = "";
                // The setting is concatenated with no separator, so it must end with one for the
                // log file to land inside that folder.
                string System_Log_Path = WebConfigurationManager.AppSettings["LogFilePath"] + "JobCreation_Logs.txt";
                int PullData_Interval_Hour = 0;

                DateTime LastPullDateTime = DateTime.Now;
                LastPullDateTime = LastPullDateTime.AddDays(-1);
                // Every threshold row written by this save gets this same value, one day before
                // now, in yyyy-MM-dd HH:mm:ss form.
                string PullData_LastPullDateTime = LastPullDateTime.ToString("yyyy-MM-dd HH:mm:ss");

                string Extended_Event_File_Drive_Location_Eg_C_Drive = "";
                string strM = "";
                string strDeadlockResult = "";
                string strQryToColl_EventHist_LongQuery = "";
                string strLongQueryResult = "";

                // Collects the selected database names for AlertMe.AzureManagedSQLDB_Name. It
                // stays empty when the list was never bound, which is the case for host types
                // other than the database-level service.
                ViewState["DBtoConnect_Create_ExEv"] = "";
                try
                {
                    foreach (ListItem chkLi in ListBox_AzureSQLDBList.Items)
                    {
                        if (chkLi.Selected == true)
                        {
                            // Each selected name is followed by a comma. Example: db1 and db2 give
                            // "db1,db2,".
                            ViewState["DBtoConnect_Create_ExEv"] += chkLi.Value + ",";
                        }
                    }
                    if (ViewState["DBtoConnect_Create_ExEv"].ToString().Length > 1)
                    {
                        // Drops the trailing comma, so the example becomes "db1,db2". A single
                        // name such as "a," still passes the Length > 1 test and becomes "a".
                        ViewState["DBtoConnect_Create_ExEv"] = ViewState["DBtoConnect_Create_ExEv"].ToString().Substring(0, ViewState["DBtoConnect_Create_ExEv"].ToString().Length - 1);
                    }
                }
                catch (Exception)
                {
                }

                // Extended event files are written to a SQLPlanner_dir_Deadlock_detect folder on the selected drive
                if (ViewState["OS_Type_WhereSQLHosted"].ToString() == "WINDOWS")
                {
                    // Starts from SelectedValue, then the loop overwrites it with each selected
                    // item in turn, so the last selected drive wins. Example: C and E both
                    // selected gives E.
                    Extended_Event_File_Drive_Location_Eg_C_Drive = ListBox_ExtendedData_Location.SelectedValue.ToString();
                    foreach (ListItem chkLi in ListBox_ExtendedData_Location.Items)
                    {
                        if (chkLi.Selected == true)
                        {
                            // The result is only a drive letter; the colon and folder are added
                            // inside the scripts below.
                            Extended_Event_File_Drive_Location_Eg_C_Drive = chkLi.Value;
                        }
                    }

                    // Builds the server-wide deadlock and blocked-process session. The version
                    // CASE maps productversion to a year string and casts it to int. Example: 13.0
                    // gives 2016 and passes >= 2012; 9.00 gives 2005, so the batch does nothing
                    // and returns no row. An existing session of the same name is dropped first,
                    // so CREATE does not fail on a repeat. The folder is created, and files are
                    // named with the JobID without dashes, 10 MB each with 4 rollovers.
                    strM = " if cast((SELECT   CASE   WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '8%' THEN '2000' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '9%' THEN '2005' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '10.0%' THEN '2008'  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '10.5%' THEN '20082' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '11%' THEN '2012' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '12%' THEN '2014' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '13%' THEN '2016' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '14%' THEN '2017'   WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '15%' THEN '2019'  ELSE '2021' END ) as int) >=2012 " +
                        " BEGIN  declare @msg nvarchar(1000) = ''   begin try  IF EXISTS(SELECT name FROM sys.server_event_sessions WHERE name = 'SQLPlanner_Deadlock_blocked_process') begin DROP EVENT SESSION SQLPlanner_Deadlock_blocked_process ON SERVER; end  EXEC master.sys.xp_create_subdir  '" + Extended_Event_File_Drive_Location_Eg_C_Drive.ToString() + ":\\SQLPlanner_dir_Deadlock_detect' " +
                        " CREATE EVENT SESSION [SQLPlanner_Deadlock_blocked_process] ON SERVER ADD EVENT sqlserver.blocked_process_report (ACTION(sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name,sqlserver.username,sqlserver.sql_text)) ,   ADD EVENT sqlserver.xml_deadlock_report  (ACTION(sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name,sqlserver.username,sqlserver.sql_text))  ADD TARGET package0.asynchronous_file_target (SET filename = N'" + Extended_Event_File_Drive_Location_Eg_C_Drive.ToString() + ":\\SQLPlanner_dir_Deadlock_detect\\SQLPlanner_Deadlock_detection_data_" + STATUS.Replace("-", "") + ".xel', max_file_size=(10), max_rollover_files=4)  WITH (MAX_DISPATCH_LATENCY = 10 SECONDS, STARTUP_STATE = ON)  " +
                        "  EXEC sp_configure 'show advanced options', 1 ;  RECONFIGURE WITH OVERRIDE;  " +
                       "  EXEC sp_configure 'blocked_process', '5'; RECONFIGURE WITH OVERRIDE; " +
                       "  IF NOT EXISTS ( SELECT 1 FROM sys.dm_xe_sessions WHERE name = 'SQLPlanner_Deadlock_blocked_process' ) ALTER EVENT SESSION [SQLPlanner_Deadlock_blocked_process] ON SERVER STATE = START; " +
                       "  set @msg = 'SUCCESS' select @msg	End try	begin catch	select @msg= error_message() select @msg end catch  END ";
                    // Logins that are not sysadmin get the same batch without xp_create_subdir, so
                    // the folder on the chosen drive must already exist. Both variants turn on
                    // advanced options before setting blocked_process to 5. They start the session
                    // only when it is not among running sessions, and return SUCCESS or the caught
                    // error text as one row.
                    if (ViewState["Is_Login_UserSysAdmin"].ToString() != "1")
                    {
                        strM = " if cast((SELECT   CASE   WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '8%' THEN '2000' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '9%' THEN '2005' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '10.0%' THEN '2008'  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '10.5%' THEN '20082' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '11%' THEN '2012' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '12%' THEN '2014' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '13%' THEN '2016' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '14%' THEN '2017'   WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '15%' THEN '2019'  ELSE '2021' END ) as int) >=2012 " +
                          " BEGIN  declare @msg nvarchar(1000) = ''   begin try  IF EXISTS(SELECT name FROM sys.server_event_sessions WHERE name = 'SQLPlanner_Deadlock_blocked_process') begin DROP EVENT SESSION SQLPlanner_Deadlock_blocked_process ON SERVER; end  " +
                           " CREATE EVENT SESSION [SQLPlanner_Deadlock_blocked_process] ON SERVER ADD EVENT sqlserver.blocked_process_report (ACTION(sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name,sqlserver.username,sqlserver.sql_text)) ,   ADD EVENT sqlserver.xml_deadlock_report  (ACTION(sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name,sqlserver.username,sqlserver.sql_text))  ADD TARGET package0.asynchronous_file_target (SET filename = N'" + Extended_Event_File_Drive_Location_Eg_C_Drive.ToString() + ":\\SQLPlanner_dir_Deadlock_detect\\SQLPlanner_Deadlock_detection_data_" + STATUS.Replace("-", "") + ".xel', max_file_size=(10), max_rollover_files=4)  WITH (MAX_DISPATCH_LATENCY = 10 SECONDS, STARTUP_STATE = ON)  " +
                          "  EXEC sp_configure 'show advanced options', 1 ;  RECONFIGURE WITH OVERRIDE;  " +
                         "  EXEC sp_configure 'blocked_process', '5'; RECONFIGURE WITH OVERRIDE; " +
                         "  IF NOT EXISTS ( SELECT 1 FROM sys.dm_xe_sessions WHERE name = 'SQLPlanner_Deadlock_blocked_process' ) ALTER EVENT SESSION [SQLPlanner_Deadlock_blocked_process] ON SERVER STATE = START; " +
                         "  set @msg = 'SUCCESS' select @msg	End try	begin catch	select @msg= error_message() select @msg end catch  END ";
                    }


                    // Builds the server-wide long-query session with the same version gate. It
                    // captures RPCs, batches and statements whose duration exceeds 1,000,000
                    // microseconds (one second) and whose cpu_time exceeds 100, excluding system
                    // sessions. The RPC and statement events also need logical reads above zero.
                    // Files go to the same folder as the deadlock session, 100 MB each with 5
                    // rollovers, and the session is started right after creation.
                    strQryToColl_EventHist_LongQuery = "If cast((SELECT   CASE   WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '8%' THEN '2000' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '9%' THEN '2005' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '10.0%' THEN '2008'  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '10.5%' THEN '20082' WHEN CONVERT(VARCHAR(128),   SERVERPROPERTY('productversion')) like '11%' THEN '2012' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '12%' THEN '2014' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '13%'  THEN '2016'  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '14%' THEN '2017'  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '15%' THEN '2019'  ELSE '2021' END ) as int) >= 2012 " +
                    " BEGIN  declare @msg nvarchar(1000) = '' " +
                    " begin try " +
                    " IF EXISTS(SELECT name FROM sys.server_event_sessions WHERE name = 'SQLPlanner_long_queries') " +
                    " begin DROP EVENT SESSION SQLPlanner_long_queries ON SERVER; end " + 
                    " EXEC master.sys.xp_create_subdir  '" + Extended_Event_File_Drive_Location_Eg_C_Drive.ToString() + ":\\SQLPlanner_dir_Deadlock_detect' " +
                    " CREATE EVENT SESSION [SQLPlanner_long_queries] ON SERVER ADD EVENT sqlserver.rpc_completed(SET collect_statement = (1) " +   // rpc event does not show batch name 
                    "  ACTION(package0.collect_system_time, sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name, sqlserver.plan_handle, sqlserver.session_id, sqlserver.session_nt_username, sqlserver.sql_text, sqlserver.transaction_id, sqlserver.transaction_sequence, sqlserver.tsql_stack, sqlserver.username) " +
                    "   WHERE([package0].[greater_than_uint64]([duration], (1000000)) AND ([result] = (2) AND [package0].[greater_than_uint64]([logical_reads],(0)) AND [package0].[greater_than_uint64]([cpu_time],(100))  ) AND [package0].[equal_boolean]([sqlserver].[is_system],(0)))), " +
                    " ADD EVENT sqlserver.sql_batch_completed " +
                    " (ACTION(package0.collect_system_time, sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name, sqlserver.plan_handle, sqlserver.session_id, sqlserver.session_nt_username, sqlserver.sql_text, sqlserver.transaction_id, sqlserver.transaction_sequence, sqlserver.tsql_stack, sqlserver.username) " +
                    "   WHERE([duration] > (1000000) AND [cpu_time] > (100) AND [package0].[equal_boolean]([sqlserver].[is_system], (0)))), " +
                    " ADD EVENT sqlserver.sql_statement_completed " +
                    "  (ACTION(package0.collect_system_time, sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name, sqlserver.plan_handle, sqlserver.session_id, sqlserver.session_nt_username, sqlserver.sql_text, sqlserver.transaction_id, sqlserver.transaction_sequence, sqlserver.tsql_stack, sqlserver.username) " +
                    "   WHERE([package0].[greater_than_int64]([duration], (1000000)) AND ([package0].[greater_than_uint64]([cpu_time],(100)) AND [package0].[greater_than_uint64]([logical_reads],(0))  ) AND [sqlserver].[is_system] = (0)))  " +
                    "   ADD TARGET package0.asynchronous_file_target(SET filename = N'" + Extended_Event_File_Drive_Location_Eg_C_Drive.ToString() + ":\\SQLPlanner_dir_Deadlock_detect\\SQLPlanner_long_queries_" + STATUS.Replace("-", "") + ".xel', max_file_size = (100), max_rollover_files = (5))        WITH(EVENT_RETENTION_MODE = ALLOW_SINGLE_EVENT_LOSS, MAX_DISPATCH_LATENCY = 10 SECONDS, STARTUP_STATE = ON) " +
                    "   ALTER EVENT SESSION [SQLPlanner_long_queries] ON SERVER STATE = START; set @msg = 'SUCCESS' select @msg  "+
                    " End try "+
                    " begin catch "+
                    "  select @msg = error_message() select @msg  "+
                    " end catch   " +
                    "    END ";
                    // As with strM, the non-sysadmin variant leaves out folder creation and relies
                    // on the folder already existing.
                    if (ViewState["Is_Login_UserSysAdmin"].ToString() != "1")
                    {
                        strQryToColl_EventHist_LongQuery = "If cast((SELECT   CASE   WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '8%' THEN '2000' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '9%' THEN '2005' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '10.0%' THEN '2008'  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '10.5%' THEN '20082' WHEN CONVERT(VARCHAR(128),   SERVERPROPERTY('productversion')) like '11%' THEN '2012' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '12%' THEN '2014' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '13%'  THEN '2016'  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '14%' THEN '2017'  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '15%' THEN '2019'  ELSE '2021' END ) as int) >= 2012 " +
                        " BEGIN  declare @msg nvarchar(1000) = '' " +
                        " begin try " +
                        " IF EXISTS(SELECT name FROM sys.server_event_sessions WHERE name = 'SQLPlanner_long_queries') " +
                        " begin DROP EVENT SESSION SQLPlanner_long_queries ON SERVER; end " +
                        " CREATE EVENT SESSION [SQLPlanner_long_queries] ON SERVER ADD EVENT sqlserver.rpc_completed(SET collect_statement = (1) " +   // rpc event does not show batch name 
                        "  ACTION(package0.collect_system_time, sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name, sqlserver.plan_handle, sqlserver.session_id, sqlserver.session_nt_username, sqlserver.sql_text, sqlserver.transaction_id, sqlserver.transaction_sequence, sqlserver.tsql_stack, sqlserver.username) " +
                        "   WHERE([package0].[greater_than_uint64]([duration], (1000000)) AND ([result] = (2) AND [package0].[greater_than_uint64]([logical_reads],(0)) AND [package0].[greater_than_uint64]([cpu_time],(100))  ) AND [package0].[equal_boolean]([sqlserver].[is_system],(0)))), " +
                        " ADD EVENT sqlserver.sql_batch_completed " +
                        " (ACTION(package0.collect_system_time, sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name, sqlserver.plan_handle, sqlserver.session_id, sqlserver.session_nt_username, sqlserver.sql_text, sqlserver.transaction_id, sqlserver.transaction_sequence, sqlserver.tsql_stack, sqlserver.username) " +
                        "   WHERE([duration] > (1000000) AND [cpu_time] > (100) AND [package0].[equal_boolean]([sqlserver].[is_system], (0)))), " +
                        " ADD EVENT sqlserver.sql_statement_completed " +
                        "  (ACTION(package0.collect_system_time, sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name, sqlserver.plan_handle, sqlserver.session_id, sqlserver.session_nt_username, sqlserver.sql_text, sqlserver.transaction_id, sqlserver.transaction_sequence, sqlserver.tsql_stack, sqlserver.username) " +
                        "   WHERE([package0].[greater_than_int64]([duration], (1000000)) AND ([package0].[greater_than_uint64]([cpu_time],(100)) AND [package0].[greater_than_uint64]([logical_reads],(0))  ) AND [sqlserver].[is_system] = (0)))  " +
                        "   ADD TARGET package0.asynchronous_file_target(SET filename = N'" + Extended_Event_File_Drive_Location_Eg_C_Drive.ToString() + ":\\SQLPlanner_dir_Deadlock_detect\\SQLPlanner_long_queries_" + STATUS.Replace("-", "") + ".xel', max_file_size = (100), max_rollover_files = (5))        WITH(EVENT_RETENTION_MODE = ALLOW_SINGLE_EVENT_LOSS, MAX_DISPATCH_LATENCY = 10 SECONDS, STARTUP_STATE = ON) " +
                        "   ALTER EVENT SESSION [SQLPlanner_long_queries] ON SERVER STATE = START; set @msg = 'SUCCESS' select @msg  " +
                        " End try " +
                        " begin catch " +
                        "  select @msg = error_message() select @msg  " +
                        " end catch   " +
                        "    END ";
                    }


                }
                else if (ViewState["OS_Type_WhereSQLHosted"].ToString() == "SQL Database (ManagedDB)")
                {
                    // A database-level service gets no deadlock session. When the deadlock option
                    // runs this batch, it simply returns SUCCESS, so the final message lists no
                    // deadlock exception.
                    strM = "Select 'SUCCESS' ";

                    // Database-scoped version of the long-query session, with the same event
                    // filters. It writes to an in-memory ring buffer capped at 300 events instead
                    // of files, and is created in whichever database the connection points at.
                    // That is why it runs once per selected database later on.
                    strQryToColl_EventHist_LongQuery = "BEGIN  declare @msg nvarchar(1000) = ''   begin try  IF EXISTS(SELECT name FROM sys.database_event_sessions WHERE name = 'SQLPlanner_long_queries')  begin DROP EVENT SESSION SQLPlanner_long_queries ON Database; end " +
                    " CREATE EVENT SESSION [SQLPlanner_long_queries] ON DATABASE " +
                    " ADD EVENT sqlserver.rpc_completed (SET collect_statement = (1) " +
                    "    ACTION (sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name, sqlserver.plan_handle, sqlserver.session_id, sqlserver.sql_text, sqlserver.transaction_id, sqlserver.transaction_sequence, sqlserver.tsql_stack, sqlserver.username)" +
                    "    WHERE([package0].[greater_than_uint64] ([duration], (1000000)) and [result] = (2) AND [package0].[greater_than_uint64] ([logical_reads],(0)) AND" +
                    "[package0].[greater_than_uint64]([cpu_time],(100)) AND [package0].[equal_boolean]([sqlserver].[is_system],(0)))), " +
                    " ADD EVENT sqlserver.sql_batch_completed (" +
                    "    ACTION(sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name, sqlserver.plan_handle, sqlserver.session_id, sqlserver.sql_text, sqlserver.transaction_id, sqlserver.transaction_sequence, sqlserver.tsql_stack, sqlserver.username) " +
                    "   WHERE([duration] > (1000000) AND [cpu_time] > (100) AND" +
                    "[package0].[equal_boolean]([sqlserver].[is_system], (0)))), " +
                    " ADD EVENT sqlserver.sql_statement_completed (" +
                    "    ACTION(sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name, sqlserver.plan_handle, sqlserver.session_id, sqlserver.sql_text, sqlserver.transaction_id, sqlserver.transaction_sequence, sqlserver.tsql_stack, sqlserver.username)" +
                    "     WHERE([package0].[greater_than_int64]([duration], (1000000)) AND" +
                    "([package0].[greater_than_uint64]([cpu_time],(100)) AND [package0].[greater_than_uint64]([logical_reads],(0)) ) AND [sqlserver].[is_system] = (0)))" +
                    "  ADD TARGET package0.ring_buffer(SET max_events_limit = (300), max_memory = (31040)) " +
                    " WITH(MAX_MEMORY = 4096 KB, EVENT_RETENTION_MODE = ALLOW_SINGLE_EVENT_LOSS, MAX_DISPATCH_LATENCY = 10 SECONDS, MAX_EVENT_SIZE = 0 KB, MEMORY_PARTITION_MODE = NONE, TRACK_CAUSALITY = OFF, STARTUP_STATE = ON)  " +
                    "  ALTER EVENT SESSION [SQLPlanner_long_queries] ON Database STATE = START; " +
                    "  set @msg = 'SUCCESS' select @msg   End try begin catch select @msg = error_message() select @msg    end catch       END ";
                }
                else  //vm in linux
                {
                    // The non-Windows location comes from the text box with single quotes doubled
                    // for the T-SQL literal. File names are appended with no separator, so /tmp/
                    // yields files directly inside /tmp.
                    Extended_Event_File_Drive_Location_Eg_C_Drive = TextBox_ExtendedData_Location_Non_Windows_OS.Text.ToString().Replace("'", "''");

                    // Same deadlock session as on Windows, but with no folder creation, no
                    // sysadmin variant and 3 rollover files. The session is started without
                    // checking whether it is already running.
                    strM = " if cast((SELECT   CASE   WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '8%' THEN '2000' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '9%' THEN '2005' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '10.0%' THEN '2008'  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '10.5%' THEN '20082' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '11%' THEN '2012' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '12%' THEN '2014' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '13%' THEN '2016' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '14%' THEN '2017'   WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '15%' THEN '2019'  ELSE '2021' END ) as int) >=2012 " +
                        " BEGIN  declare @msg nvarchar(1000) = ''   begin try  IF EXISTS(SELECT name FROM sys.server_event_sessions WHERE name = 'SQLPlanner_Deadlock_blocked_process') begin DROP EVENT SESSION SQLPlanner_Deadlock_blocked_process ON SERVER; end  " +
                        " CREATE EVENT SESSION [SQLPlanner_Deadlock_blocked_process] ON SERVER ADD EVENT sqlserver.blocked_process_report (ACTION(sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name,sqlserver.username,sqlserver.sql_text)) ,   ADD EVENT sqlserver.xml_deadlock_report  (ACTION(sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name,sqlserver.username,sqlserver.sql_text))  ADD TARGET package0.asynchronous_file_target (SET filename = N'" + Extended_Event_File_Drive_Location_Eg_C_Drive.ToString() + "SQLPlanner_Deadlock_detection_data_" + STATUS.Replace("-", "") + ".xel', max_file_size=(10), max_rollover_files=3)  WITH (MAX_DISPATCH_LATENCY = 10SECONDS, STARTUP_STATE=ON)  " +
                        "  EXEC sp_configure 'show advanced options', 1 ;  RECONFIGURE ;  EXEC sp_configure 'blocked_process', '5'; RECONFIGURE ; " +
                        "  ALTER EVENT SESSION [SQLPlanner_Deadlock_blocked_process] ON SERVER STATE = START; " +
                        "  set @msg = 'SUCCESS' select @msg\tEnd try\tbegin catch\tselect @msg= error_message() select @msg end catch  END ";

                    // Long-query session for non-Windows hosts, with the same filters as on
                    // Windows. It uses 150 MB files with 4 rollovers and a 30-second dispatch
                    // latency.
                    strQryToColl_EventHist_LongQuery = "If cast((SELECT   CASE   WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '8%' THEN '2000' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '9%' THEN '2005' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '10.0%' THEN '2008'  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '10.5%' THEN '20082' WHEN CONVERT(VARCHAR(128),   SERVERPROPERTY('productversion')) like '11%' THEN '2012' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '12%' THEN '2014' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '13%'  THEN '2016'  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '14%' THEN '2017'  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '15%' THEN '2019'  ELSE '2021' END ) as int) >= 2012 " +
                    " BEGIN  declare @msg nvarchar(1000) = '' " +
                    " begin try " +
                    " IF EXISTS(SELECT name FROM sys.server_event_sessions WHERE name = 'SQLPlanner_long_queries') " +
                    " begin DROP EVENT SESSION SQLPlanner_long_queries ON SERVER; end " +
                    " CREATE EVENT SESSION [SQLPlanner_long_queries] ON SERVER ADD EVENT sqlserver.rpc_completed(SET collect_statement = (1) " +   // rpc event does not show batch name 
                    "  ACTION(package0.collect_system_time, sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name, sqlserver.plan_handle, sqlserver.session_id, sqlserver.session_nt_username, sqlserver.sql_text, sqlserver.transaction_id, sqlserver.transaction_sequence, sqlserver.tsql_stack, sqlserver.username) " +
                    "   WHERE([package0].[greater_than_uint64]([duration], (1000000)) AND ([result] = (2) AND [package0].[greater_than_uint64]([logical_reads],(0)) AND [package0].[greater_than_uint64]([cpu_time],(100))  ) AND [package0].[equal_boolean]([sqlserver].[is_system],(0)))), " + 
                    " ADD EVENT sqlserver.sql_batch_completed " +
                    " (ACTION(package0.collect_system_time, sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name, sqlserver.plan_handle, sqlserver.session_id, sqlserver.session_nt_username, sqlserver.sql_text, sqlserver.transaction_id, sqlserver.transaction_sequence, sqlserver.tsql_stack, sqlserver.username) " +
                    "   WHERE([duration] > (1000000) AND [cpu_time] > (100) AND [package0].[equal_boolean]([sqlserver].[is_system], (0)))), " +
                    " ADD EVENT sqlserver.sql_statement_completed " +
                    "  (ACTION(package0.collect_system_time, sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name, sqlserver.plan_handle, sqlserver.session_id, sqlserver.session_nt_username, sqlserver.sql_text, sqlserver.transaction_id, sqlserver.transaction_sequence, sqlserver.tsql_stack, sqlserver.username) " +
                    "   WHERE([package0].[greater_than_int64]([duration], (1000000)) AND ([package0].[greater_than_uint64]([cpu_time],(100)) AND [package0].[greater_than_uint64]([logical_reads],(0))  ) AND [sqlserver].[is_system] = (0)))  " +
                    "   ADD TARGET package0.asynchronous_file_target(SET filename = N'" + Extended_Event_File_Drive_Location_Eg_C_Drive.ToString() + "SQLPlanner_long_queries_" + STATUS.Replace("-", "") + ".xel', max_file_size = (150), max_rollover_files = (4))        WITH(EVENT_RETENTION_MODE = ALLOW_SINGLE_EVENT_LOSS, MAX_DISPATCH_LATENCY = 30 SECONDS, STARTUP_STATE = ON) " +
                    "   ALTER EVENT SESSION [SQLPlanner_long_queries] ON SERVER STATE = START; set @msg = 'SUCCESS' select @msg  " +
                    " End try " +
                    " begin catch " +
                    "  select @msg = error_message() select @msg  " +
                    " end catch   " +
                    "    END ";


                }

                //Logging first entry - 
                LogWriter.LogWrite("-----------------------------------------------------------------------------------------------------------", System_Log_Path);
                // Every later log line of this method goes to the same file and carries STATUS as
                // the job key.
                LogWriter.LogWrite("\r \n" + DateTime.Now + " Creating a Monitoring Job , id = " + STATUS.ToString() + " , JobName - " + txtbx_JobName.Text.ToString(), System_Log_Path);

                // Connection string of the application database. The job, threshold and schedule
                // rows of this method are all written there.
                string strConnectString = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
                using (SqlConnection connection = new SqlConnection(strConnectString))
                {
                    if (connection.State == ConnectionState.Closed)
                        connection.Open();
                    // Both inserts share this transaction, so a failure in either leaves neither
                    // row.
                    SqlTransaction transaction = connection.BeginTransaction();
                    try
                    {

                        // For a database-level service the location is empty, so this line logs an
                        // empty drive.
                        LogWriter.LogWrite("\r \n" + DateTime.Now + " Ex. Session data was selected to be stored in  " + Extended_Event_File_Drive_Location_Eg_C_Drive.ToString() + " drive.", System_Log_Path);
                        
                        using (SqlCommand cmd = new SqlCommand(
                            "Insert into [JobMaster] ([JobID],[JobName],[JobDescription],[JobType],[IsDeleted],SendEmailOn,JobExecutionStatusEmailRecepient,Cust_ID,Server_Category) Values (@JobID,@JobName,@JobDescription,@JobType,@IsDeleted,@SendEmailOn,@JobExecutionStatusEmailRecepient,@Cust_ID,@Server_Category)", connection, transaction))
                        {

                            // JobID links JobMaster, AlertMe, every threshold row and the
                            // ScheduleDetailMaster row written later.
                            cmd.Parameters.AddWithValue("@JobID", STATUS);
                            cmd.Parameters.AddWithValue("@JobName", txtbx_JobName.Text.ToString());
                            cmd.Parameters.AddWithValue("@JobDescription", "");
                            cmd.Parameters.AddWithValue("@JobType", 8); // monitor for all types
                            cmd.Parameters.AddWithValue("@IsDeleted", 0); // 0- avail, 1 - deleted

                            // The same e-mail condition and recipient are stored on both JobMaster
                            // and AlertMe.
                            cmd.Parameters.AddWithValue("@SendEmailOn", DropDownList_SendEmailCondition.SelectedValue);
                            cmd.Parameters.AddWithValue("@JobExecutionStatusEmailRecepient", TextBoxEmailAddress.Text.ToString());

                            // Cust_ID comes from the customer list bound on first load.
                            cmd.Parameters.AddWithValue("@Cust_ID", DropDownList_CustName.SelectedValue.ToString());
                            cmd.Parameters.AddWithValue("@Server_Category", Select_Srvr_Cat.SelectedValue.ToString());

                            cmd.CommandType = CommandType.Text;
                            cmd.ExecuteNonQuery();
                            cmd.Dispose();
                        }

                        LogWriter.LogWrite("\r \n" + DateTime.Now + " Master data created  , id as - " + STATUS.ToString(), System_Log_Path);

                        using (SqlCommand cmd = new SqlCommand(
                            "Insert into [AlertMe] ([AlertID] , [JobID], [ServerAddress],[UserID],[Pwd],[DBName],[SendEmailOn],[EmailProfileID],JobExecutionStatusEmailRecepient,Extended_Event_File_Drive_Location,SQL_Hosted_OSType,AzureManagedSQLDB_Name,SQL_HOST_NAME,PULL_QRY_PLAN_DATA,Login_Authentication_Type)" +
                            " Values (@AlertID , @JobID, @ServerAddress,@UserID,@Pwd,@DBName,@SendEmailOn,@EmailProfileID,@JobExecutionStatusEmailRecepient,@Extended_Event_File_Drive_Location,@OS_Type_WhereSQLHosted,@AzureManagedSQLDB_Name,@SQL_HOST_NAME,@PULL_QRY_PLAN_DATA,@Login_Authentication_Type) ", connection, transaction))
                        {
                            cmd.Parameters.AddWithValue("@AlertID", AlertID);
                            cmd.Parameters.AddWithValue("@JobID", STATUS);
                            cmd.Parameters.AddWithValue("@ServerAddress", ViewState["ServerName"].ToString());
                            cmd.Parameters.AddWithValue("@UserID", ViewState["UserID"].ToString());
                            // The password is encrypted with CryptoEngine and its CredentialKey
                            // before it is stored. The wait-analysis row further down uses
                            // CryptoHelper.Encrypt, a different method.
                            cmd.Parameters.AddWithValue("@PWD", CryptoEngine.Encrypt(ViewState["Password"].ToString(), CryptoEngine.CredentialKey));
                            cmd.Parameters.AddWithValue("@DBName", ViewState["DefaultDBtoConnect"].ToString());

                            cmd.Parameters.AddWithValue("@SendEmailOn", DropDownList_SendEmailCondition.SelectedValue);
                            // EmailProfileID is always 1 here.
                            cmd.Parameters.AddWithValue("@EmailProfileID", 1);
                            cmd.Parameters.AddWithValue("@JobExecutionStatusEmailRecepient", TextBoxEmailAddress.Text.ToString());

                            // Holds the chosen drive letter on Windows, the folder text with
                            // quotes doubled on other hosts, and an empty string for a
                            // database-level service.
                            cmd.Parameters.AddWithValue("@Extended_Event_File_Drive_Location", Extended_Event_File_Drive_Location_Eg_C_Drive.ToString());

                            cmd.Parameters.AddWithValue("@OS_Type_WhereSQLHosted", ViewState["OS_Type_WhereSQLHosted"].ToString());
                            // The comma list built at the start of this method. The per-database
                            // session loop later overwrites the view state entry, but this column
                            // already has the full list.
                            cmd.Parameters.AddWithValue("@AzureManagedSQLDB_Name", ViewState["DBtoConnect_Create_ExEv"].ToString());
                            

                            cmd.Parameters.AddWithValue("@SQL_HOST_NAME", Session["SQL_HOST_NAME"].ToString());
                            // Stores the chosen value of DropDownList_Pull_ExecPlan as is.
                            cmd.Parameters.AddWithValue("@PULL_QRY_PLAN_DATA", DropDownList_Pull_ExecPlan.SelectedValue);

                            // The authentication type text is stored as selected; the same text
                            // picks the scheduled-task form further down.
                            cmd.Parameters.AddWithValue("@Login_Authentication_Type", DropDownList_AuthType.SelectedValue);
                            
                            cmd.CommandType = CommandType.Text;
                            cmd.ExecuteNonQuery();
                            cmd.Dispose();


                            // Logged only when both inserts have run; the commit follows.
                            LogWriter.LogWrite("\r \n" + DateTime.Now + " Alert Setting created  , id as - " + STATUS.ToString(), System_Log_Path);
                        }





                        // Commits only after both inserts. Everything after this block runs
                        // outside any transaction.
                        transaction.Commit();

                    }
                    catch (Exception err)
                    {
                        // This return is the only place a save is abandoned. It skips the
                        // thresholds, sessions and scheduled tasks, and the finally below still
                        // closes the connection.
                        LogWriter.LogWrite("\r \n" + DateTime.Now + " Error occured while Master or alert setting creation, id as - " + STATUS.ToString() + " , Error - " + err.Message.ToString(), System_Log_Path);
                        transaction.Rollback();
                        LogWriter.LogWrite("\r \n" + DateTime.Now + " Rollback initiated , id as - " + STATUS.ToString(), System_Log_Path);

                  
                        var message = new JavaScriptSerializer().Serialize(err.Message.ToString());
                        var script = string.Format("alert({0});", message);
                        ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                        return;

                    }
                    finally
                    {
                        // The connection is closed here in every outcome, including the early
                        // return.
                        if (connection.State == ConnectionState.Open)
                        {
                            connection.Close();
                            connection.Dispose();
                        }
                    }
                }


                // The timestamp is taken to the millisecond with pattern yyyyMMddHHmmssfff, which
                // gives 17 digits and fits Int64 (at most 19 digits). It serves as ServerId, in
                // the task name and in the task argument. Two saves within the same millisecond
                // give the same value.
                DateTime now = DateTime.Now;
                string serverTime = now.ToString("yyyyMMddHHmmssfff");

                // Waits analysis registration
                try
                {

                    // Separate connection with no transaction. The insert and the AlertMe update
                    // run as one batch, independent of the job rows already committed.
                    using (SqlConnection cn = new SqlConnection(strConnectString))
                {
                    using (SqlCommand cmd = new SqlCommand(
                        @"
 INSERT INTO dbo.sqlp_wta_Monitored_Servers
  (ServerId,FriendlyName, HostName, DefaultDatabase, AuthType, LoginName, EncryptedPassword, SampleIntervalMs)
  VALUES (@ServerId,@FriendlyName, @HostName, @DefaultDatabase, @AuthType, @LoginName, @EncryptedPassword, @SampleIntervalMs); update alertme set ServerID = @ServerId where [AlertID] = @AlertID ;",
                        cn))
                    {
                        // Finds the AlertMe row created above, so the update in the same batch
                        // copies ServerId into it.
                        cmd.Parameters.AddWithValue("@AlertID", AlertID);
						// ServerId is the 17-digit timestamp converted to a number.
						cmd.Parameters.AddWithValue("@ServerId", Convert.ToInt64(serverTime));
                        cmd.Parameters.AddWithValue("@FriendlyName", txtbx_JobName.Text.ToString());
                        cmd.Parameters.AddWithValue("@HostName", ViewState["ServerName"].ToString());
                        cmd.Parameters.AddWithValue("@DefaultDatabase", ViewState["DefaultDBtoConnect"].ToString());
                        // 2 for Windows Authentication, 1 for every other type, including 'Azure
                        // Active Directory - Integrated'.
                        cmd.Parameters.AddWithValue("@AuthType", DropDownList_AuthType.SelectedValue.ToString() == "Windows Authentication" ? 2 : 1);
                        cmd.Parameters.AddWithValue("@LoginName", ViewState["UserID"].ToString());
                        // CryptoHelper.Encrypt is used here, not CryptoEngine as for AlertMe.
                        cmd.Parameters.AddWithValue("@EncryptedPassword",
 MySQLBackupWebApp.Shared.CryptoHelper.Encrypt(ViewState["Password"].ToString()));
                        cmd.Parameters.AddWithValue("@SampleIntervalMs", 1000);
                        cn.Open();
                        // Runs only the insert-and-update batch. A duplicate key here jumps to the
                        // SqlException catch and skips both task blocks below.
                        cmd.ExecuteNonQuery();
                    }
                }
                    // The waits task runs every minute. Its argument is WaitsAnalysis| followed by
                    // the same timestamp, which ties the task to the ServerId above.
                    string MinuteInterval2 = "1", ProgramArgument = "", JobName = "SQLMaint_WaitsAnalysis_DataPull_" + serverTime, ConsoleAppPath = System.Web.Configuration.WebConfigurationManager.AppSettings["ConsoleApplicationPath"], PassName = "WaitsAnalysis|" + serverTime; // always default is 1 minute cycle to fetch 
                    // The task's first run is at the current time of day.
                    string JobStartAt = DateTime.Now.ToString("HH:mm:ss");

 


                    try
                    {
                        // Passes schtasks /create through cmd /C, running as SYSTEM with /mo 1 and
                        // the name SQLMaint_WaitsAnalysis_DataPull_ plus the timestamp. /tr holds
                        // the quoted console path followed by the argument.
                        ProgramArgument = "/C schtasks /create /sc minute /ru SYSTEM /mo " + MinuteInterval2.ToString() + " /st " + JobStartAt.ToString() + " /tn \"" + JobName.ToString() + "\" /tr \"\\\"" + ConsoleAppPath.ToString() + "\\\"" + PassName.ToString() + "\"";

                        // UseShellExecute must be true for the runas verb to apply. Start returns
                        // without waiting and the exit code is never read, so only a failure to
                        // launch reaches the catch.
                        Process _processCreateTask = new Process()
                        {
                            StartInfo = new ProcessStartInfo
                            {
                                UseShellExecute = true,
                                FileName = "cmd.exe",
                                Verb = "runas",
                                Arguments = ProgramArgument.ToString(),
                                CreateNoWindow = true
                            }
                        };
                        // A missing ConsoleApplicationPath setting makes ConsoleAppPath.ToString()
                        // throw before this line, which also ends in the catch below.
                        _processCreateTask.Start();
                    }
                    catch (Exception errds)
                    {
                        var message = new JavaScriptSerializer().Serialize(errds.Message.ToString());
                        var script = string.Format("alert({0});", message);
                        ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                    }

                    try
                    {
                        // One rollup task serves every job. It is created only when no task with
                        // this name exists yet.
                        string RollupJobName = "SQLMaint_wait_Rollupjob_Every15minute";
                        string RollupPassName = "WAIT_ANALYSIS_ROLLUPJOB_EVERY15MINUTE"; 
                        DateTime dtRollup = DateTime.Now;
                        string rollupJobStartAt = dtRollup.ToString("HH:mm:ss");

                        // Check if the rollup task already exists.
                        bool taskExists = false;
                        try
                        {
                            Process qryProc = new Process()
                            {
                                StartInfo = new ProcessStartInfo
                                {
                                    UseShellExecute = false,
                                    CreateNoWindow = true,
                                    RedirectStandardOutput = true,
                                    RedirectStandardError = true,
                                    FileName = "schtasks.exe",
                                    Arguments = "/query /tn \"" + RollupJobName + "\""
                                }
                            };
                            // Output is redirected and never read; only the exit code is used.
                            qryProc.Start();
                            qryProc.WaitForExit(15000);
                            // schtasks /query exits with 0 when the task exists. If it has not
                            // exited within 15 seconds, reading ExitCode throws, the catch sets
                            // false, and a create is tried anyway.
                            taskExists = qryProc.ExitCode == 0;
                        }
                        catch
                        {
                            taskExists = false;
                        }

                        if (!taskExists)
                        {
                            // Runs every 15 minutes as SYSTEM, starting now, with the fixed rollup
                            // argument.
                            string rollupProgramArgument = "/C schtasks /create /sc minute /ru SYSTEM /mo 15 /st " + rollupJobStartAt.ToString() + " /tn \"" + RollupJobName.ToString() + "\" /tr \"\\\"" + ConsoleAppPath.ToString() + "\\\"" + RollupPassName.ToString() + "\"";

                            Process _processRollupTask = new Process()
                            {
                                StartInfo = new ProcessStartInfo
                                {
                                    UseShellExecute = true,
                                    FileName = "cmd.exe",
                                    Verb = "runas",
                                    Arguments = rollupProgramArgument.ToString(),
                                    CreateNoWindow = true
                                }
                            };
                            // As with the waits task, only a launch failure is reported.
                            _processRollupTask.Start();
                        }
                    }
                    catch (Exception errRollup)
                    {
                        var message = new JavaScriptSerializer().Serialize(errRollup.Message.ToString());
                        var script = string.Format("alert({0});", message);
                        ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                    }


 
                }
                catch (SqlException ex)
                {
                    // 2627 and 2601 are SQL Server duplicate-key errors, here raised by the
                    // wait-analysis insert. Both messages go to litStatus, and the save continues
                    // with the thresholds.
                    if (ex.Number == 2627 || ex.Number == 2601)
                        ShowStatus("danger", "A server with that Friendly Name already exists.");
                    else
                        ShowStatus("danger", "Save failed: " + Server.HtmlEncode(ex.Message));
                }
                catch (Exception ex)
                {
                    // Any other failure of the insert shows its encoded message. The thresholds
                    // below are still written.
                    ShowStatus("danger", "Save failed: " + Server.HtmlEncode(ex.Message));
                }


                // insert threshold records: "CPU","DISKDRIVE","RAM","SQLLOGERROR","MDFSIZE","LDFSIZE","CONNECTIVITY"

                if (CheckBoxCPUCheck.Checked) // CPU
                {
                    // CPU row: Parameter1 is the percent and Parameter2 the minutes, with interval
                    // 0. With the first-load defaults this is "60" and "60".
                    CategoryName = "CPU";
                    // threshold defition
                    Parameter1 = DropDownListCPUUsagePercent.SelectedItem.Value.ToString();
                    // Parameter2 keeps this minute value after the CPU block until the reset
                    // below.
                    Parameter2 = DropDownListCPUUsageMinute.SelectedItem.Value.ToString();
                    PullData_Interval_Hour = 0;
                    InsertThresholdDefinition(STATUS, CategoryName, Parameter1, Parameter2, true, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                    LogWriter.LogWrite("\r \n" + DateTime.Now + " CPU Threshold saved , id as - " + STATUS.ToString(), System_Log_Path);
                }
                else  // stored even if unselected, for consistent pull and display once the server is registered
                {
                    CategoryName = "CPU";
                    // threshold defition
                    Parameter1 = DropDownListCPUUsagePercent.SelectedItem.Value.ToString();
                    Parameter2 = DropDownListCPUUsageMinute.SelectedItem.Value.ToString();
                    PullData_Interval_Hour = 0;
                    InsertThresholdDefinition(STATUS, CategoryName, Parameter1, Parameter2, false, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                }

                // Reset because the CPU block left its minute value in Parameter2, while DISKDRIVE
                // stores only the free-space value.
                Parameter2 = "NOT_REQUIRED";
                if (CheckBoxDiskDriveCheck.Checked) //DISKDRIVE
                {
                    CategoryName = "DISKDRIVE";
                    // threshold defition
                    Parameter1 = DropDownListDriveSpace.SelectedItem.Value.ToString();
                    // Interval 1 for disk checks. Both branches store the same values and differ
                    // only in ThresholdRequired.
                    PullData_Interval_Hour = 1;
                    InsertThresholdDefinition(STATUS, CategoryName, Parameter1, Parameter2, true, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                    LogWriter.LogWrite("\r \n" + DateTime.Now + " DISK Threshold saved , id as - " + STATUS.ToString(), System_Log_Path);
                }
                else
                {
                    CategoryName = "DISKDRIVE";
                    Parameter1 = DropDownListDriveSpace.SelectedItem.Value.ToString();
                    // With the option off, the chosen percent is still stored, so the row matches
                    // what the form showed.
                    PullData_Interval_Hour = 1;
                    InsertThresholdDefinition(STATUS, CategoryName, Parameter1, Parameter2, false, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                }

                Parameter2 = "NOT_REQUIRED";
                if (CheckBoxRAMCheck.Checked) // RAM
                {
                    CategoryName = "RAM";
                    // threshold defition
                    Parameter1 = DropDownListRAMUsesPercent.SelectedItem.Value.ToString();
                    // RAM stores the percent in Parameter1 and the hour count from the 1-to-48
                    // list in Parameter2.
                    Parameter2 = DropDownListRAMHr.SelectedItem.Value.ToString();
                    PullData_Interval_Hour = 0;
                    InsertThresholdDefinition(STATUS, CategoryName, Parameter1, Parameter2, true, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                }
                else
                {
                    CategoryName = "RAM";
                    // threshold defition
                    Parameter1 = DropDownListRAMUsesPercent.SelectedItem.Value.ToString();
                    Parameter2 = DropDownListRAMHr.SelectedItem.Value.ToString();
                    PullData_Interval_Hour = 0;
                    // The unticked branch stores the same two values with ThresholdRequired false.
                    InsertThresholdDefinition(STATUS, CategoryName, Parameter1, Parameter2, false, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                }

                Parameter2 = "NOT_REQUIRED";
                if (CheckBoxSQLLogCheck.Checked)  //SQLLOG ERROR
                {
                    CategoryName = "SQLLOGERROR";
                    // threshold defition
                    Parameter1 = DropDownListSQLLogMinute.SelectedItem.Value.ToString();
                    // SQL error-log row: minutes in Parameter1, NOT_REQUIRED in Parameter2,
                    // interval 1.
                    PullData_Interval_Hour = 1;
                    InsertThresholdDefinition(STATUS, CategoryName, Parameter1, Parameter2, true, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                }
                else
                {
                    CategoryName = "SQLLOGERROR";
                    // threshold defition
                    Parameter1 = DropDownListSQLLogMinute.SelectedItem.Value.ToString();
                    PullData_Interval_Hour = 1;
                    InsertThresholdDefinition(STATUS, CategoryName, Parameter1, Parameter2, false, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                }

                Parameter2 = "NOT_REQUIRED";
                if (CheckBoxDBMdfSizeCheck.Checked)// MDFFILE
                {
                    // Selected databases become a bracketed comma list. Example: Sales and HR
                    // selected gives "[Sales],[HR]".
                    string strDBname = "";
                    // InsertThresholdDefinition handles its own database errors, so this catch
                    // only sees failures in building the list or reading controls, and it drops
                    // them without a log line.
                    try
                    {
                        foreach (ListItem chkLi in ListBoxListDB_MdfSizeCheck.Items)
                        {
                            if (chkLi.Selected == true)
                            {
                                strDBname = strDBname + "[" + chkLi.Value + "],";
                            }
                        }
                        if (strDBname.Length > 1)
                        {
                            // The trailing comma is removed only when something was added. With
                            // nothing selected, Parameter1 is an empty string.
                            strDBname = strDBname.Substring(0, (strDBname.Length - 1));
                        }


                        CategoryName = "MDFSIZE";
                        // threshold defition
                        Parameter1 = strDBname.ToString();
                        // TxtMDFSIZE text is stored as typed, without validation.
                        Parameter2 = TxtMDFSIZE.Text.ToString();
                        PullData_Interval_Hour = 12;
                        // A database-level service gets a 2-hour interval instead of 12.
                        if (ViewState["OS_Type_WhereSQLHosted"].ToString() == "SQL Database (ManagedDB)")
                        {
                            PullData_Interval_Hour = 2;
                        }
                        InsertThresholdDefinition(STATUS, CategoryName, Parameter1, Parameter2, true, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                        LogWriter.LogWrite("\r \n" + DateTime.Now + " MDF Threshold saved , id as - " + STATUS.ToString(), System_Log_Path);
                    
                    }
                    catch (Exception)
                    {
                    }


                }
                else
                {

                    try
                    {
                        // With the option off, SelectedValue stores only the first selected
                        // database, unbracketed. With no selection it is an empty string.
                        CategoryName = "MDFSIZE";
                        // threshold defition
                        Parameter1 = ListBoxListDB_MdfSizeCheck.SelectedValue.ToString();
                        Parameter2 = TxtMDFSIZE.Text.ToString();

                        PullData_Interval_Hour = 12;
                        if (ViewState["OS_Type_WhereSQLHosted"].ToString() == "SQL Database (ManagedDB)")
                        {
                            PullData_Interval_Hour = 2;
                        }
                        InsertThresholdDefinition(STATUS, CategoryName, Parameter1, Parameter2, false, username, PullData_Interval_Hour, PullData_LastPullDateTime);

                    }
                    catch (Exception errnot)
                    {
                        LogWriter.LogWrite("\r \n" + DateTime.Now + " MDF SIZE Threshold error , id as - " + STATUS.ToString() + errnot.Message.ToString(), System_Log_Path);
                    }
                }



                Parameter2 = "NOT_REQUIRED";
                if (CheckBoxLogFileSizeCheck.Checked) // FILE
                {
                    string strDBname = "";
                    try
                    {
                        foreach (ListItem chkLi in ListBoxListDB_LdfCheck.Items)
                        {
                            if (chkLi.Selected == true)
                            {
                                // Same bracketing as for MDFSIZE. Example: one selected database
                                // Sales gives "[Sales]".
                                strDBname = strDBname + "[" + chkLi.Value + "],";
                            }
                        }
                        if (strDBname.Length > 1)
                        {
                            strDBname = strDBname.Substring(0, (strDBname.Length - 1));
                        }

                        CategoryName = "LDFSIZE";
                        // threshold defition
                        Parameter1 = strDBname.ToString();
                        Parameter2 = TxtLDFSize.Text.ToString();
                        // Unlike MDFSIZE, the interval stays 12 for every host type.
                        PullData_Interval_Hour = 12;
                        InsertThresholdDefinition(STATUS, CategoryName, Parameter1, Parameter2, true, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                        LogWriter.LogWrite("\r \n" + DateTime.Now + " LDF Threshold saved , id as - " + STATUS.ToString(), System_Log_Path);
                
                    }
                    catch (Exception)
                    {

                    }

                }
                else
                {

                    try
                    {
                        CategoryName = "LDFSIZE";
                        // threshold defition
                        Parameter1 = ListBoxListDB_LdfCheck.SelectedValue.ToString();
                        // As for MDFSIZE, the unticked branch stores only the first selected name,
                        // unbracketed.
                        Parameter2 = TxtLDFSize.Text.ToString();
                        PullData_Interval_Hour = 12;
                        InsertThresholdDefinition(STATUS, CategoryName, Parameter1, Parameter2, false, username, PullData_Interval_Hour, PullData_LastPullDateTime);

                    }
                    catch (Exception)
                    { }

                }

                Parameter2 = "NOT_REQUIRED";
                if (CheckBoxConnection.Checked) // CONNECTIVITY
                {
                    // Connectivity has no parameters: empty Parameter1, NOT_REQUIRED Parameter2
                    // and interval 0.
                    CategoryName = "CONNECTIVITY";
                    // threshold defition
                    Parameter1 = "";
                    PullData_Interval_Hour = 0;
                    InsertThresholdDefinition(STATUS, CategoryName, Parameter1, Parameter2, true, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                }
                else
                {
                    CategoryName = "CONNECTIVITY";
                    // threshold defition
                    Parameter1 = "";
                    PullData_Interval_Hour = 0;
                    // The row is written with ThresholdRequired false, but with the same empty
                    // values.
                    InsertThresholdDefinition(STATUS, CategoryName, Parameter1, Parameter2, false, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                }


                //============= DB Storage Analysis

                if (CheckBoxStorageAnalysis.Checked) // DB Storage Analysis
                {
                    string strDBname = "";
                    try
                    {
                        foreach (ListItem chkLi in ListBoxDBTocheckForStorageDetails.Items)
                        {
                            if (chkLi.Selected == true)
                            {
                                strDBname = strDBname + "[" + chkLi.Value + "],";
                            }
                        }
                        // The interval is set to 12 only when at least one database is selected.
                        // Otherwise it keeps the 0 left by the connectivity block.
                        if (strDBname.Length > 1)
                        {
                            strDBname = strDBname.Substring(0, (strDBname.Length - 1));
                            PullData_Interval_Hour = 12;
                        }

                        CategoryName = "DBSTORAGEMONITORING";
                        // threshold defition
                        Parameter1 = strDBname.ToString();
                        Parameter2 = "NOT_REQUIRED";
                        // Parameter2 is NOT_REQUIRED; only the database list matters for this
                        // category.
                        InsertThresholdDefinition(STATUS, CategoryName, Parameter1, Parameter2, true, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                        LogWriter.LogWrite("\r \n" + DateTime.Now + " STORAGE Threshold saved , id as - " + STATUS.ToString(), System_Log_Path);

                    }
                    catch (Exception errSTROGE)
                    {
                        LogWriter.LogWrite("\r \n" + DateTime.Now + " STORAGE Threshold error , id as - " + STATUS.ToString() + errSTROGE.Message.ToString(), System_Log_Path);
                    }
                }
                else
                {

                    try
                    {
                        // Unticked storage analysis stores only the first selected name,
                        // unbracketed, with interval 12.
                        CategoryName = "DBSTORAGEMONITORING";
                        // threshold defition
                        Parameter1 = ListBoxDBTocheckForStorageDetails.SelectedValue.ToString();
                        Parameter2 = "NOT_REQUIRED";
                        PullData_Interval_Hour = 12;
                        InsertThresholdDefinition(STATUS, CategoryName, Parameter1, Parameter2, false, username, PullData_Interval_Hour, PullData_LastPullDateTime);

                    }
                    catch (Exception)
                    { }

                }
                //========
                LogWriter.LogWrite("\r \n" + DateTime.Now + " ALL Threshold saved , id as - " + STATUS.ToString(), System_Log_Path);
                // Deadlock rows use 20; the same value is set again before the long-query step.
                PullData_Interval_Hour = 20;
                ///// check events.
                if (CheckBox_Deadlock.Checked == true)// Event status check who blocked who 
                {
                    #region Execute create_xe_session for THIS DB

                    // Runs strM on the monitored server through the connection string from
                    // ConnectButton_Click. The returned SUCCESS or error text is kept for the
                    // final message. An exception is only logged and leaves strDeadlockResult
                    // empty.
                    using (SqlConnection connection = new SqlConnection(ViewState["connectionString"].ToString()))
                    {
                        if (connection.State == ConnectionState.Closed)
                            connection.Open();
                        try
                        {
                            using (SqlCommand cmd = new SqlCommand(strM, connection))
                            {
                                if (connection.State == ConnectionState.Closed)
                                    connection.Open();
                                cmd.CommandType = CommandType.Text;
                                // With the version gate failing, no row comes back and the empty
                                // string is kept.
                                strDeadlockResult = Convert.ToString(cmd.ExecuteScalar());
                            }

                            LogWriter.LogWrite("\r \n" + DateTime.Now + " Deadlock , Block event Created , id as - " + STATUS.ToString(), System_Log_Path);
                        }
                        catch (Exception err1)
                        {
                            LogWriter.LogWrite("\r \n" + DateTime.Now + " Deadlock , Block Event creation had error , " + err1.Message.ToString(), System_Log_Path);
                        }
                    }
                    
                    // A second, independent attempt that starts the server session if it is not
                    // among running sessions, whatever the first step returned. Its result is not
                    // kept.
                    string strxe = " IF NOT EXISTS ( SELECT 1 FROM sys.dm_xe_sessions WHERE name = 'SQLPlanner_Deadlock_blocked_process' ) ALTER EVENT SESSION [SQLPlanner_Deadlock_blocked_process] ON SERVER STATE = START; ";

                    using (SqlConnection connection = new SqlConnection(ViewState["connectionString"].ToString()))
                    {
                        if (connection.State == ConnectionState.Closed)
                            connection.Open();
                        try
                        {
                            using (SqlCommand cmd = new SqlCommand(strxe, connection))
                            {
                                if (connection.State == ConnectionState.Closed)
                                    connection.Open();
                                cmd.CommandType = CommandType.Text;
                                // Only errors matter here; the scalar result is discarded.
                                cmd.ExecuteScalar();
                            }

                            LogWriter.LogWrite("\r \n" + DateTime.Now + " Deadlock , Block event Restart Attempted , id as - " + STATUS.ToString(), System_Log_Path);
                        }
                        catch (Exception err2)
                        {
                            LogWriter.LogWrite("\r \n" + DateTime.Now + " Deadlock , Block Event Restart Attempted had error , " + err2.Message.ToString(), System_Log_Path);
                        }
                    }
                    
                    #endregion "end of deadlock change"                

                    // The text of TextBox_BlockThreshold is stored as typed in Parameter2 of the
                    // DEADLOCK_BLOCKING row.
                    CategoryName = "DEADLOCK_BLOCKING";
                    // threshold defition
                    Parameter1 = "NOT_REQUIRED";
                    Parameter2 = TextBox_BlockThreshold.Text.ToString();
                    try
                    {
                        // The row is written even when session creation above failed; that failure
                        // shows only in the log and the final message.
                        InsertThresholdDefinition(STATUS, CategoryName, Parameter1, Parameter2, true, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                        LogWriter.LogWrite("\r \n" + DateTime.Now + " Deadlock Threshold create , id as - " + STATUS.ToString(), System_Log_Path);

                    }
                    catch (Exception err5)
                    {
                        LogWriter.LogWrite("\r \n" + DateTime.Now + " Deadlock Threshold error , id as - " + STATUS.ToString() + err5.Message.ToString(), System_Log_Path);
                     
                    }
                }
                else
                {
                    try
                    {
                        // With the option off, strM never runs, so strDeadlockResult stays empty
                        // and the final message lists deadlock tracking as an exception with an
                        // empty reason.
                        CategoryName = "DEADLOCK_BLOCKING";
                        // threshold defition
                        Parameter1 = "NOT_REQUIRED";
                        Parameter2 = "NOT_REQUIRED";
                        // Interval 20 is stored here as well, with both parameters NOT_REQUIRED.
                        InsertThresholdDefinition(STATUS, CategoryName, Parameter1, Parameter2, false, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                        LogWriter.LogWrite("\r \n" + DateTime.Now + " Deadlock Threshold Not required , id as - " + STATUS.ToString(), System_Log_Path);

                    }
                    catch (Exception err10)
                    {
                        LogWriter.LogWrite("\r \n" + DateTime.Now + " Deadlock Threshold error , id as - " + STATUS.ToString() + err10.Message.ToString(), System_Log_Path);

                    }
                }


                PullData_Interval_Hour = 20;
                // Azure managed DB can have only one database in one session, hence the loop over selected databases

                string connectionString = CommonMethods.get_specific_sql_auth_conn_string(DropDownList_AuthType.SelectedValue.ToString(), ViewState["ServerName"].ToString(), ViewState["DefaultDBtoConnect"].ToString(), ViewState["UserID"].ToString(), ViewState["Password"].ToString());
                if (ViewState["OS_Type_WhereSQLHosted"].ToString() == "SQL Database (ManagedDB)")
                {
                    foreach (ListItem chkLi in ListBox_AzureSQLDBList.Items)
                    {
                        try
                        {
                            if (chkLi.Selected == true)
                            {
                                // The view state entry now holds one name at a time and ends as
                                // the last selected database. AlertMe already received the full
                                // list.
                                ViewState["DBtoConnect_Create_ExEv"] = chkLi.Value;

                                // Only the database part changes from one iteration to the next;
                                // the authentication type, server and credentials stay the same.
                                connectionString = CommonMethods.get_specific_sql_auth_conn_string(DropDownList_AuthType.SelectedValue.ToString(), ViewState["ServerName"].ToString(), ViewState["DBtoConnect_Create_ExEv"].ToString(), ViewState["UserID"].ToString(), ViewState["Password"].ToString());

                                #region EventCreation
                                using (SqlConnection connection = new SqlConnection(connectionString))
                                {
                                    if (connection.State == ConnectionState.Closed)
                                        connection.Open();
                                    try
                                    {
                                        using (SqlCommand cmd = new SqlCommand(strQryToColl_EventHist_LongQuery, connection))
                                        {
                                            cmd.CommandType = CommandType.Text;
                                            // Each database overwrites strLongQueryResult, so the
                                            // final message reflects only the last one processed.
                                            strLongQueryResult = Convert.ToString(cmd.ExecuteScalar());
                                            cmd.Dispose();
                                            connection.Dispose();
                                            connection.Close();
                                        }

                                        LogWriter.LogWrite("\r \n" + DateTime.Now + " MONITOR_LONGQUERIES , id as - " + STATUS.ToString() + ", DB name - " + ViewState["DBtoConnect_Create_ExEv"].ToString(), System_Log_Path);
                                    }
                                    catch (Exception err10)
                                    {
                                        LogWriter.LogWrite("\r \n" + DateTime.Now + " MONITOR_LONGQUERIES creation had error , " + err10.Message.ToString() + ", DB name - " + ViewState["DBtoConnect_Create_ExEv"].ToString(), System_Log_Path);
                                      

                                    }
                                    if (connection.State == ConnectionState.Open) connection.Close();
                                }
                                #endregion
                            }
                        }
                        catch (Exception err200)
                        {
                            // Failures outside the inner try, such as opening the connection, are
                            // caught per database, so the loop moves on to the next selected one.
                            LogWriter.LogWrite("\r \n" + DateTime.Now + " MONITOR_LONGQUERIES ex ev on azure db creation had error , " + err200.Message.ToString() + ", DB name - " + chkLi.Value.ToString(), System_Log_Path);
                            

                        }
                    }
                }
                else // On-Prem
                {

                    #region Event Creation
                    // For every other host type, one server-wide session is created through the
                    // default-database connection.
                    using (SqlConnection connection = new SqlConnection(connectionString))
                    {
                        if (connection.State == ConnectionState.Closed)
                            connection.Open();
                        try
                        {
                            using (SqlCommand cmd = new SqlCommand(strQryToColl_EventHist_LongQuery, connection))
                            {
                                cmd.CommandType = CommandType.Text;
                                // Holds SUCCESS, the caught T-SQL error text, or an empty string
                                // when the version gate skipped the batch.
                                strLongQueryResult = Convert.ToString(cmd.ExecuteScalar());
                                cmd.Dispose();
                                connection.Dispose();
                                connection.Close();
                            }

                            // Logged after the command returns, even if the batch reported an
                            // error text instead of SUCCESS.
                            LogWriter.LogWrite("\r \n" + DateTime.Now + " MONITOR_LONGQUERIES , id as - " + STATUS.ToString(), System_Log_Path);

                        }
                        catch (Exception err10)
                        {
                            LogWriter.LogWrite("\r \n" + DateTime.Now + " MONITOR_LONGQUERIES creation had error , " + err10.Message.ToString(), System_Log_Path);
                        }
                    }
                    #endregion
                }


                try
                {
                    // The MONITOR_LONGQUERIES row is always written with ThresholdRequired true,
                    // whether or not session creation succeeded. The interval is 20, or 10 for a
                    // database-level service.
                    CategoryName = "MONITOR_LONGQUERIES";
                    // threshold defition
                    Parameter1 = "NOT_REQUIRED";
                    Parameter2 = "NOT_REQUIRED";
                    if (ViewState["OS_Type_WhereSQLHosted"].ToString() == "SQL Database (ManagedDB)")
                    {
                        PullData_Interval_Hour = 10;
                    }
                    InsertThresholdDefinition(STATUS, CategoryName, Parameter1, Parameter2, true, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                    LogWriter.LogWrite("\r \n" + DateTime.Now + " MonitorLongQueries Threshold create , id as - " + STATUS.ToString(), System_Log_Path);

                }
                catch (Exception err15)
                {
                    LogWriter.LogWrite("\r \n" + DateTime.Now + " MonitorLongQueries Threshold error , id as - " + STATUS.ToString() + err15.Message.ToString(), System_Log_Path);


                }

                //------- Store Procedure Monitor
                PullData_Interval_Hour = 2;
                // Fixed categories follow, each always required. STORED_PROC stores AVG_CPU and 10
                // with a 2-hour interval.
                InsertThresholdDefinition(STATUS, "STORED_PROC", "AVG_CPU", "10", true, username, PullData_Interval_Hour, PullData_LastPullDateTime);

                // BACKUP_HISTORY uses a 5-hour interval and empty parameters.
                PullData_Interval_Hour = 5;
                //------- Backup History
                InsertThresholdDefinition(STATUS, "BACKUP_HISTORY", "", "", true, username, PullData_Interval_Hour, PullData_LastPullDateTime);

                // SERVER_CONFIGURATION is pulled every 24 hours.
                PullData_Interval_Hour = 24;
                //------- Configuration
                InsertThresholdDefinition(STATUS, "SERVER_CONFIGURATION", "", "", true, username, PullData_Interval_Hour, PullData_LastPullDateTime);


                // SRVR_PERF_QRY_DURATIONWISE uses a 2-hour interval.
                PullData_Interval_Hour = 2;
                //------- GENERAL DURATION DISTRIBUTION
                InsertThresholdDefinition(STATUS, "SRVR_PERF_QRY_DURATIONWISE", "", "", true, username, PullData_Interval_Hour, PullData_LastPullDateTime);

                // Interval 10 also carries over to MONITOR_PERF_COUNT_RPT. Its Parameter1 is the
                // YES or NO that Set_Label_Settings put in ListBox_MonitorPerfCnt, unless the user
                // changed it.
                PullData_Interval_Hour = 10;
                //------- DB_IO_STATS
                InsertThresholdDefinition(STATUS, "DB_IO_STATS", "", "", true, username, PullData_Interval_Hour, PullData_LastPullDateTime);

                //------- MONITOR_PERF_COUNT_RPT
                InsertThresholdDefinition(STATUS, "MONITOR_PERF_COUNT_RPT", ListBox_MonitorPerfCnt.SelectedValue.ToString(), "", CheckBoxMonitorPerfCnt.Checked, username, PullData_Interval_Hour, PullData_LastPullDateTime);




                //============== All Database backup threshold
                PullData_Interval_Hour = 1;
                // Backup categories keep the placeholder DB_NameList as Parameter1 when unticked.
                // When ticked, it becomes the bracketed list of selected databases. Full backup
                // stores days in Parameter2 with interval 1.
                CategoryName = "FULL_BACKUP_MISSING_ALERT_ONLY";
                Parameter1 = "DB_NameList";
                Parameter2 = DropDownList_FullBakNdays.SelectedItem.Value.ToString();

                // For a database-level service this box was unticked and disabled by
                // Set_Label_Settings, so the placeholder row is written.
                if (CheckBoxFullBakup.Checked)
                {
                    try
                    {
                        string strDBname = "";
                        foreach (ListItem chkLi in ListBox_FullBak_DB.Items)
                        {
                            if (chkLi.Selected == true)
                            {
                                strDBname = strDBname + "[" + chkLi.Value + "],";
                            }
                        }
                        if (strDBname.Length > 1)
                        {
                            strDBname = strDBname.Substring(0, (strDBname.Length - 1));
                        }
                        Parameter1 = strDBname.ToString();

                        // An empty selection stores an empty Parameter1 with ThresholdRequired
                        // true.
                        InsertThresholdDefinition(STATUS, CategoryName.ToString(), Parameter1.ToString(), Parameter2.ToString(), true, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                    }
                    catch (Exception errFullBackThreshold)
                    {
                        LogWriter.LogWrite("\r \n" + DateTime.Now + " Full backup Threshold saving error , id as - " + STATUS + " " + errFullBackThreshold.Message.ToString(), System_Log_Path);



                    }
                }
                else
                {
                    // Unticked rows still carry the day value and the DB_NameList placeholder.
                    InsertThresholdDefinition(STATUS, CategoryName.ToString(), Parameter1.ToString(), Parameter2.ToString(), false, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                }

                //-----------------
                PullData_Interval_Hour = 2;
                // Differential backup stores hours in Parameter2 with interval 2. The excluded
                // days are written afterwards by a separate update.
                CategoryName = "DIFF_BACKUP_MISSING_ALERT_ONLY";
                Parameter1 = "DB_NameList";
                Parameter2 = DropDownList_DiffBakNhour.SelectedItem.Value.ToString();

                if (CheckBoxDiffBakup.Checked)
                {
                    try
                    {
                        string strDBname = "";
                        string SkipDaysToNotify = "";
                        foreach (ListItem chkLi in ListBox_Diff_Back_DB.Items)
                        {
                            if (chkLi.Selected == true)
                            {
                                strDBname = strDBname + "[" + chkLi.Value + "],";
                            }
                        }
                        if (strDBname.Length > 1)
                        {
                            strDBname = strDBname.Substring(0, (strDBname.Length - 1));
                        }
                        Parameter1 = strDBname.ToString();
                        // Every selected entry of DropDownListExcludeDiffDay is joined with
                        // commas. Example: values x and y give "x,y".
                        foreach (ListItem chkLi in DropDownListExcludeDiffDay.Items)
                        {
                            if (chkLi.Selected == true)
                            {
                                // Values are taken unbracketed, unlike the database names above.
                                SkipDaysToNotify = SkipDaysToNotify + chkLi.Value + ",";
                            }
                        }
                        if (SkipDaysToNotify.Length > 1)
                        {
                            SkipDaysToNotify = SkipDaysToNotify.Substring(0, (SkipDaysToNotify.Length - 1));
                        }



                        InsertThresholdDefinition(STATUS, CategoryName.ToString(), Parameter1.ToString(), Parameter2.ToString(), true, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                        // Must follow the insert, because it updates the row by JobID and
                        // CategoryName. If the insert failed, which InsertThresholdDefinition only
                        // alerts, it changes nothing. An empty SkipDaysToNotify writes an empty
                        // string.
                        UpdateThresholdDef_Skip_Days_To_Notify(STATUS, CategoryName.ToString(), SkipDaysToNotify.ToString());

                    }
                    catch (Exception errDiffBackThreshold)
                    {
                        LogWriter.LogWrite("\r \n" + DateTime.Now + " Diff backup Threshold saving error , id as - " + STATUS + " " + errDiffBackThreshold.Message.ToString(), System_Log_Path);
                    }
                }
                else
                {
                    // With the option off, no excluded days are written and the column keeps its
                    // default.
                    InsertThresholdDefinition(STATUS, CategoryName.ToString(), Parameter1.ToString(), Parameter2.ToString(), false, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                }
                //-----------------

                CategoryName = "LOG_BACKUP_MISSING_ALERT_ONLY";
                // Log backup stores the value from the 5-to-120 list in Parameter2, with interval
                // 20.
                PullData_Interval_Hour = 20;
                Parameter1 = "DB_NameList";
                Parameter2 = DropDownList_Log_BakNhour.SelectedItem.Value.ToString();

                if (CheckBoxLogBakup.Checked)
                {
                    try
                    {
                        string strDBname = "";
                        foreach (ListItem chkLi in ListBox_Log_Back_DB.Items)
                        {
                            if (chkLi.Selected == true)
                            {
                                strDBname = strDBname + "[" + chkLi.Value + "],";
                            }
                        }
                        if (strDBname.Length > 1)
                        {
                            strDBname = strDBname.Substring(0, (strDBname.Length - 1));
                        }
                        Parameter1 = strDBname.ToString();

                        // Unlike the differential case, there is no excluded-days update for log
                        // backups.
                        InsertThresholdDefinition(STATUS, CategoryName.ToString(), Parameter1.ToString(), Parameter2.ToString(), true, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                    }
                    catch (Exception errLogBackThreshold)
                    {
                        LogWriter.LogWrite("\r \n" + DateTime.Now + " Log backup Threshold saving error , id as - " + STATUS + " " + errLogBackThreshold.Message.ToString(), System_Log_Path);


                    }
                }
                else
                {
                    // As with the other backup rows, the unticked row keeps the DB_NameList
                    // placeholder.
                    InsertThresholdDefinition(STATUS, CategoryName.ToString(), Parameter1.ToString(), Parameter2.ToString(), false, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                }
                //======================


                //------- AGENT JOB 2
                PullData_Interval_Hour = 2;
                // Agent job statistics follow CheckBox_EnableAgent, which Set_Label_Settings
                // unticks and disables for a database-level service.
                if (true == CheckBox_EnableAgent.Checked)
                {
                    InsertThresholdDefinition(STATUS, "AGENT_JOB_STATS", "", "", true, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                }
                else
                {
                    InsertThresholdDefinition(STATUS, "AGENT_JOB_STATS", "", "", false, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                }


                // SQL Server error log based events
                PullData_Interval_Hour = 20;
                if (CheckBox_EnableAgent.Checked == true)
                {
                    InsertThresholdDefinition(STATUS, "OFFLINE_DB", "", "", true, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                   
                }
                else
                {
                    InsertThresholdDefinition(STATUS, "OFFLINE_DB", "", "", false, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                }

                // The error-log categories from here on use interval 20 and store the fixed
                // Parameter1 given in each call. Only ThresholdRequired follows the checkbox.
                if (CheckBox_DATABASE_IO_LATENCY.Checked == true)
                {
                    InsertThresholdDefinition(STATUS, "DATABASE_IO_LATENCY", "", "", true, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                 
                }
                else
                {
                    InsertThresholdDefinition(STATUS, "DATABASE_IO_LATENCY", "", "", false, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                }

                if (CheckBox_IO_TAKING_LONGER_THAN_15_SEC.Checked == true)
                {
                    // Fixed Parameter1 of 30 for this category; the form offers no way to change
                    // it.
                    InsertThresholdDefinition(STATUS, "IO_TAKING_LONGER_THAN_15_SECONDS", "30", "", true, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                 
                }
                else
                {
                    InsertThresholdDefinition(STATUS, "IO_TAKING_LONGER_THAN_15_SECONDS", "30", "", false, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                }

                if (CheckBox_CORRUPTION_ERROR.Checked == true)
                {
                    InsertThresholdDefinition(STATUS, "CORRUPTION ERROR", "60", "", true, username, PullData_Interval_Hour, PullData_LastPullDateTime);

                }
                else
                {
                    InsertThresholdDefinition(STATUS, "CORRUPTION ERROR", "60", "", false, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                }

                if (CheckBox_Os_err.Checked == true)
                {
                    InsertThresholdDefinition(STATUS, "OPERATING SYSTEM ERROR", "60", "", true, username, PullData_Interval_Hour, PullData_LastPullDateTime);

                }
                else
                {
                    InsertThresholdDefinition(STATUS, "OPERATING SYSTEM ERROR", "60", "", false, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                }

                if (CheckBox_Fatal_Err.Checked == true)
                {
                    InsertThresholdDefinition(STATUS, "FATAL ERROR", "60", "", true, username, PullData_Interval_Hour, PullData_LastPullDateTime);

                }
                else
                {
                    InsertThresholdDefinition(STATUS, "FATAL ERROR", "60", "", false, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                }

                if (CheckBox_Severe_Err.Checked == true)
                {
                    InsertThresholdDefinition(STATUS, "SEVERE ERROR", "60", "", true, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                }
                else
                {
                    InsertThresholdDefinition(STATUS, "SEVERE ERROR", "60", "", false, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                }

                if (CheckBox_MEMORY_PRESSURE.Checked == true)
                {
                    InsertThresholdDefinition(STATUS, "MEMORY PRESSURE", "120", "", true, username, PullData_Interval_Hour, PullData_LastPullDateTime);

                }
                else
                {
                    InsertThresholdDefinition(STATUS, "MEMORY PRESSURE", "120", "", false, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                }

                if (CheckBox_INVALID_LOGIN.Checked == true)
                {
                    // INVALID_LOGIN stores the fixed value 300 in Parameter1.
                    InsertThresholdDefinition(STATUS, "INVALID_LOGIN", "300", "", true, username, PullData_Interval_Hour, PullData_LastPullDateTime);

                }
                else
                {
                    InsertThresholdDefinition(STATUS, "INVALID_LOGIN", "300", "", false, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                }

                if (CheckBox_SERVER_REBOOTED.Checked == true)
                {
                    // SERVER_REBOOTED stores the fixed value 10 in Parameter1.
                    InsertThresholdDefinition(STATUS, "SERVER_REBOOTED", "10", "", true, username, PullData_Interval_Hour, PullData_LastPullDateTime);

                }
                else
                {
                    InsertThresholdDefinition(STATUS, "SERVER_REBOOTED", "10", "", false, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                }

                if (CheckBox_AO_SEC_LAG_DELAY.Checked == true)
                {
                    InsertThresholdDefinition(STATUS, "ALWAYSON_SECONDARY_LAG_DELAY", "60", "", true, username, PullData_Interval_Hour, PullData_LastPullDateTime);

                }
                else
                {
                    InsertThresholdDefinition(STATUS, "ALWAYSON_SECONDARY_LAG_DELAY", "60", "", false, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                }

                if (CheckBox_SQL_SERVER_FAILOVER.Checked == true)
                {
                    InsertThresholdDefinition(STATUS, "SQL_SERVER_FAILOVER", "10", "", true, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                }
                else
                {
                    InsertThresholdDefinition(STATUS, "SQL_SERVER_FAILOVER", "10", "", false, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                }

                if (CheckBox_AO_Suspended_DueTo_Reasons.Checked == true)
                {
                    InsertThresholdDefinition(STATUS, "AO_SUSPENDED_FROM_REASONS", "60", "", true, username, PullData_Interval_Hour, PullData_LastPullDateTime);

                }
                else
                {
                    InsertThresholdDefinition(STATUS, "AO_SUSPENDED_FROM_REASONS", "60", "", false, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                }

                if (CheckBox_Missing_Log_Block_AO.Checked == true)
                {
                    InsertThresholdDefinition(STATUS, "MISSING LOG BLOCK IN ALWAYS ON DB", "60", "", true, username, PullData_Interval_Hour, PullData_LastPullDateTime);

                }
                else
                {
                    InsertThresholdDefinition(STATUS, "MISSING LOG BLOCK IN ALWAYS ON DB", "60", "", false, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                }

                //====Commmon
                PullData_Interval_Hour = 10;
                // Buffer cache row: Parameter1 comes from ListBox_BufferCacheLow, with interval
                // 10.
                if (CheckBox_BufferCacheLow.Checked == true)
                {
                    InsertThresholdDefinition(STATUS, "BUFFER_CACHE_HIT_RATIO_LOW", ListBox_BufferCacheLow.SelectedValue.ToString(), "", true, username, PullData_Interval_Hour, PullData_LastPullDateTime);

                }
                else
                {
                    InsertThresholdDefinition(STATUS, "BUFFER_CACHE_HIT_RATIO_LOW", ListBox_BufferCacheLow.SelectedValue.ToString(), "", false, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                }
                // insert VLF thresholds
                PullData_Interval_Hour = 6;
                // VLF row: the size text goes to Parameter1 and the count text to Parameter2, both
                // stored as typed, with interval 6.
                if (CheckBox_VLF.Checked == true)
                {
                    InsertThresholdDefinition(STATUS, "HIGH_VLF", TextBox_VLF_Size.Text.ToString(), TextBox_VLF_count.Text.ToString(), true, username, PullData_Interval_Hour, PullData_LastPullDateTime);

                }
                else
                {
                    InsertThresholdDefinition(STATUS, "HIGH_VLF", TextBox_VLF_Size.Text.ToString(), TextBox_VLF_count.Text.ToString(), false, username, PullData_Interval_Hour, PullData_LastPullDateTime);
                }

                // Logged without checking whether each InsertThresholdDefinition call succeeded.
                LogWriter.LogWrite("\r \n" + DateTime.Now + " All other Threshold saved , id as - " + STATUS.ToString(), System_Log_Path);



                // Minute interval for the data-pull task and the Frequency column: 1, 2, 5 or 10.
                string MinuteInterval = DropDownListFrequency.SelectedItem.Value.ToString();

                // Skipped when ConnectButton_Click found an existing data-pull schedule for this
                // server address.
                if (ViewState["IsDataPullJobAvailableOnSQL"].ToString() != "1")
                {

                    string ProgramArgument2 = "";
                    // Double quotes are removed because the task name is wrapped in quotes on the
                    // schtasks command line. A seconds timestamp is appended to the name.
                    string JobName2 = "SQLMaint_AlertDataPull_" + txtbx_JobName.Text.ToString().Replace("\"", "") + "_" + DateTime.Now.ToString("yyyyMMddHHmmss");
                    string ConsoleAppPath = System.Web.Configuration.WebConfigurationManager.AppSettings["ConsoleApplicationPath"];
                    // The task passes the JobID to the console application as its only argument.
                    string PassName = STATUS.ToString();
                    string JobStartAt = DateTime.Now.ToString("HH:mm:ss");

                    // Uses its own connection with no transaction, so the schedule row is
                    // independent of the rows written earlier.
                    using (SqlConnection _con = new SqlConnection(strConnectString))
                    {
                        if (_con.State == ConnectionState.Closed)
                            _con.Open();
                        try
                        {
                            // IsDataPullType 1 is the flag IsAlertDataPullSchedule_Available looks
                            // for, so the next connect to this address finds this schedule. The
                            // row is written before the task is created and stays if task creation
                            // fails.
                            using (SqlCommand cmd = new SqlCommand(" Insert into [ScheduleDetailMaster]([JobID],[ScheduleName],[ScheduleStartDateTime],[Sch_Description],[Frequency], IsDataPullType)  Values( @JobID, @ScheduleName, @ScheduleStartDateTime, 'Alert Data collector , pull from SQL server ,at every minute frequency ' , @Frequency, 1) ", _con))
                            {
                                cmd.Parameters.AddWithValue("@JobID", STATUS);
                                cmd.Parameters.AddWithValue("@ScheduleName", JobName2.ToString());
                                cmd.Parameters.AddWithValue("@ScheduleStartDateTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                // The Frequency column gets the same minute string as the task's
                                // /mo value.
                                cmd.Parameters.AddWithValue("@Frequency", MinuteInterval);
                                cmd.CommandType = CommandType.Text;
                                cmd.ExecuteNonQuery();
                                cmd.Dispose();
                            }
                            LogWriter.LogWrite("\r \n" + DateTime.Now + " Pull frequency defined , for job id as - " + STATUS.ToString() + " pull job name as - " + JobName2.ToString(), System_Log_Path);

                            // Default form: a SYSTEM task every MinuteInterval minutes, starting
                            // at the current time. Example: "5" gives /sc minute /mo 5.
                            ProgramArgument2 = "/create /sc minute /ru SYSTEM /mo " + MinuteInterval.ToString() + " /st " + JobStartAt.ToString() + " /tn \"" + JobName2.ToString() + "\" /tr \"\\\"" + ConsoleAppPath.ToString() + "\\\"" + PassName.ToString() + "\"";

                            // Pass windows authentication credential
                            if (DropDownList_AuthType.SelectedValue.ToString() == "Windows Authentication" || DropDownList_AuthType.SelectedValue.ToString() == "Azure Active Directory - Integrated")
                            {
                                // Windows and integrated logins run the task as the entered
                                // account instead of SYSTEM. Double quotes in the account or
                                // password are backslash-escaped so the quoted /ru and /rp values
                                // stay intact.
                                string username2 = ViewState["UserID"].ToString().Replace("\"", "\\\"");
                                string passw = ViewState["Password"].ToString().Replace("\"", "\\\"");
                                string tname = JobName2.ToString();
                                string pathc = ConsoleAppPath.ToString();
                                string paras = PassName.ToString();
                                string qout = "\"" + pathc + " " + paras + "\"";
                                // /f replaces any task of the same name. Here /tr holds the path
                                // and the JobID separated by a space inside one pair of quotes.
                                ProgramArgument2 = "/create /f /sc minute /mo " + MinuteInterval.ToString() + " /st " + JobStartAt.ToString() + " /tn \"" + tname + "\" /tr " + qout + " /ru \"" + username2 + "\" /rp \"" + passw + "\"";
                            }

                            // schtasks.exe is started directly, not through cmd /C as for the
                            // waits task.
                            Process _processCreateTask3 = new Process()
                            {
                                StartInfo = new ProcessStartInfo
                                {
                                    UseShellExecute = true,
                                    FileName = "schtasks.exe",
                                    Verb = "runas",
                                    Arguments = ProgramArgument2.ToString(),
                                    CreateNoWindow = true
                                }
                            };
                            // Start returns without waiting, so a non-zero exit from schtasks goes
                            // unnoticed; only a failure to launch is caught.
                            _processCreateTask3.Start();
                        }
                        
                        catch (Exception errfreq)
                        {
                            // The log and the alert both carry the exception text; the schedule
                            // row written above is left in place.
                            LogWriter.LogWrite("\r \n" + DateTime.Now + " Pull frequency creation error , for job id as - " + STATUS.ToString() + " err - " + errfreq.Message.ToString(), System_Log_Path);

                            var message = new JavaScriptSerializer().Serialize(errfreq.Message.ToString());
                            var script = string.Format("alert({0});", message);
                            ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);

                        }
                        finally
                        {
                            // Closes the connection on success and on failure alike.
                            if (_con.State == ConnectionState.Open)
                            {
                                _con.Close();
                                _con.Dispose();
                            }
                        }
                    }
                }


                //====== pull data for legend graph - 
                ExecuteNow.Execute_BackupJob_From_Console_App(STATUS);

                // A first pull for this JobID is requested right away, whether or not a schedule
                // was created.
                LogWriter.LogWrite("\r \n" + DateTime.Now + " data pulled at first attempt , for job id as - " + STATUS.ToString(), System_Log_Path);
                // ClearForm empties the inputs but not the view state, so the JobID and connection
                // details remain until the next connect replaces them.
                ClearForm();


                string additionalEvents = "";
                // Any result other than SUCCESS is listed as an exception, including the empty
                // string left when a step was skipped or threw.
                if (strDeadlockResult.ToString() != "SUCCESS")
                {
                    // The reason text is the T-SQL error message returned by the batch, or empty.
                    additionalEvents = additionalEvents + ", Except tracking deadlock and blocking event capture due to - " + strDeadlockResult;
                }

                if (strLongQueryResult.ToString() != "SUCCESS")
                {
                    // Only the last database's long-query result is checked for a database-level
                    // service.
                    additionalEvents = additionalEvents  + ", Except tracking Monitor Long Queries capture due to - " + strLongQueryResult;
                }

                // Registered with the empty key like the other alerts. If another alert was
                // already registered in this request, for example by InsertThresholdDefinition,
                // that one is shown instead of this one.
                var message2 = new JavaScriptSerializer().Serialize("Alert & Monitor Plan on Server -" + ViewState["ServerName"].ToString() + " successfully created "+ additionalEvents );
                var script2 = string.Format("alert({0});", message2);
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script2, true);
            }
        }

        /// <summary>
        /// Clears the job, connection and e-mail text boxes and the six database lists, and hides
        /// the settings panel. The drive list, the database-level list and TextBoxDefDB keep their
        /// contents.
        /// </summary>
        private void ClearForm()
        {
            // A new job name is needed for the next save, since it also forms the FriendlyName and
            // task name.
            txtbx_JobName.Text = "";
            ServerNametxtbox.Text = "";
            UserIDTextBox.Text = "";
            PasswordTextBox.Text = "";
            PanelCheckDataPullAvailable.Visible = false;
            TextBoxEmailAddress.Text = "";
            // Emptying these lists means a repeat save without reconnecting would store empty
            // database lists.
            ListBoxDBTocheckForStorageDetails.Items.Clear();
            ListBoxListDB_LdfCheck.Items.Clear();
            ListBoxListDB_MdfSizeCheck.Items.Clear();

            ListBox_FullBak_DB.Items.Clear();
            ListBox_Diff_Back_DB.Items.Clear();
            ListBox_Log_Back_DB.Items.Clear();

        }

        /// <summary>
        /// Adjusts the form to the host type. For 'SQL Database (ManagedDB)', the disk, backup,
        /// agent and waits options are unticked and disabled. Any other value ticks and enables
        /// them. The HTML disabled attribute added in the first branch is removed in the second, so
        /// a later connect to another host type undoes it.
        /// </summary>
        private void Set_Label_Settings(string Env_Type)
        {
            if (Env_Type.ToString() == "SQL Database (ManagedDB)")
            {
                // For a database-level service, the CPU threshold row is labelled as DTU usage;
                // the saved category stays CPU.
                LabelCPU.Text = " when Average DTU usage % is >= ";
                CheckBoxDiskDriveCheck.Checked = false; CheckBoxDiskDriveCheck.Enabled = false;
                DropDownListDriveSpace.Enabled = false;
                CheckBoxFullBakup.Checked = false; CheckBoxFullBakup.Enabled = false;
                ListBox_FullBak_DB.Enabled = false;
                CheckBoxDiffBakup.Checked = false; CheckBoxDiffBakup.Enabled = false;
                ListBox_Diff_Back_DB.Enabled = false;
                DropDownListExcludeDiffDay.Enabled = false;
                CheckBoxLogBakup.Checked = false; CheckBoxLogBakup.Enabled = false;
                ListBox_Log_Back_DB.Enabled = false;
                // Unticked here so the checked state matches the disabled control.
                CheckBox_Waits_Analysis.Checked = false; CheckBox_Waits_Analysis.Enabled = false;

                CheckBox_EnableAgent.Checked = false; CheckBox_EnableAgent.Enabled = false;

                // not supported ...
                DropDownListExcludeDiffDay.Attributes.Add("disabled", "true");
                // Added alongside Enabled = false on the same list boxes, and removed again in the
                // other branch.
                ListBox_FullBak_DB.Attributes.Add("disabled", "true");
                ListBox_Diff_Back_DB.Attributes.Add("disabled", "true");
                ListBox_Log_Back_DB.Attributes.Add("disabled", "true");


                // These YES or NO values become Parameter1 of MONITOR_PERF_COUNT_RPT at save time.
                ListBox_MonitorPerfCnt.SelectedValue = "NO";
                CheckBoxMonitorPerfCnt.Checked = false;
            }
            else
            {
                // Restores the CPU wording after a previous connect to a database-level service.
                LabelCPU.Text = " when Average CPU usage % is >= ";
                CheckBoxDiskDriveCheck.Checked = true; CheckBoxDiskDriveCheck.Enabled = true;
                DropDownListDriveSpace.Enabled = true;
                CheckBoxFullBakup.Checked = true; CheckBoxFullBakup.Enabled = true;
                ListBox_FullBak_DB.Enabled = true;
                CheckBoxDiffBakup.Checked = true; CheckBoxDiffBakup.Enabled = true;
                ListBox_Diff_Back_DB.Enabled = true;
                DropDownListExcludeDiffDay.Enabled = true;
                CheckBoxLogBakup.Checked = true; CheckBoxLogBakup.Enabled = true;
                ListBox_Log_Back_DB.Enabled = true;
                CheckBox_EnableAgent.Checked = true; CheckBox_EnableAgent.Enabled = true;
                CheckBox_Waits_Analysis.Checked = true; CheckBox_Waits_Analysis.Enabled = true;
                // Only this branch touches CheckBox_ExtendedData_Location. For a database-level
                // service, ConnectButton_Click has already unticked and disabled it.
                CheckBox_ExtendedData_Location.Checked = true; CheckBox_ExtendedData_Location.Enabled = true;
                DropDownListExcludeDiffDay.Attributes.Remove("disabled");
                ListBox_FullBak_DB.Attributes.Remove("disabled");
                ListBox_Diff_Back_DB.Attributes.Remove("disabled");
                ListBox_Log_Back_DB.Attributes.Remove("disabled");

                // Every other host type starts with performance counter collection on.
                ListBox_MonitorPerfCnt.SelectedValue = "YES";
                CheckBoxMonitorPerfCnt.Checked = true;
            }
        }

        /// <summary>
        /// Writes one AlertMe_Threshold_Definition row per call, on its own connection and
        /// transaction, so rows already written stay when a later call fails. A database error is
        /// rolled back and shown as an alert but not rethrown, so callers' catch blocks never see
        /// it. The connection is opened before the try, so a failure to open does propagate.
        /// </summary>
        private void InsertThresholdDefinition(string JobID, string CategoryName, string Parameter1, string Parameter2, bool ThresholdRequired, string CreatedBy, int PullData_Interval_Hour, string PullData_LastPullDateTime)
        {
            // Reads the same connection string as the job rows, so every threshold lands beside
            // its JobMaster row.
            string strConnectstring = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            using (SqlConnection connection = new SqlConnection(strConnectstring))
            {
                if (connection.State == ConnectionState.Closed)
                    connection.Open();
                // A transaction around a single insert, committed right after it.
                SqlTransaction transaction = connection.BeginTransaction();
                try
                {
                    using (SqlCommand cmd = new SqlCommand(" INSERT INTO AlertMe_Threshold_Definition (JobID,CategoryName,Parameter1 ,Parameter2, ThresholdRequired, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime) VALUES    (@JobID,@CategoryName,@Parameter1 ,@Parameter2,@ThresholdRequired,@CreatedBy,@PullData_Interval_Hour,@PullData_LastPullDateTime)", connection, transaction))
                    {
                        cmd.Parameters.AddWithValue("@JobID", JobID);
                        cmd.Parameters.AddWithValue("@CategoryName", CategoryName);
                        cmd.Parameters.AddWithValue("@Parameter1", Parameter1);
                        cmd.Parameters.AddWithValue("@Parameter2", Parameter2);
                        // AddWithValue maps the bool to a bit parameter.
                        cmd.Parameters.AddWithValue("@ThresholdRequired", ThresholdRequired);

                        cmd.Parameters.AddWithValue("@CreatedBy", CreatedBy);
                        cmd.Parameters.AddWithValue("@PullData_Interval_Hour", PullData_Interval_Hour);
                        cmd.Parameters.AddWithValue("@PullData_LastPullDateTime", PullData_LastPullDateTime);
                        cmd.CommandType = CommandType.Text;
                        cmd.ExecuteNonQuery();

                        // Commit sits inside the using block right after the insert. A throw
                        // before it goes to the rollback in the catch.
                        transaction.Commit();
                        cmd.Dispose();
                    }



                }
                catch (Exception err1)
                {
                    // Rolls back the single insert, so a failed call leaves no partial row.
                    transaction.Rollback();

                    // Uses the empty key shared by the page's other alerts, so several failures in
                    // one save still show a single alert.
                    var messageServer = new JavaScriptSerializer().Serialize("Could not create Alert , the command had error :-" + err1.Message.ToString());
                    var scriptServer = string.Format("alert({0});", messageServer);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", scriptServer, true);
                }
                finally
                {
                    // Closes the connection on success and after the rollback.
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                        connection.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Sets Notification_postpone_HowLong_HH_MM_DD on every row matching JobID and
        /// CategoryName, in its own transaction. An error is rolled back and alerted, not rethrown.
        /// </summary>
        private void UpdateThresholdDef_Skip_Days_To_Notify(string JobID, string CategoryName, string SkipDaysToNotify)
        {
            //=================  Update Skip Days To Notify
            string strConnectstring = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            using (SqlConnection connection = new SqlConnection(strConnectstring))
            {
                if (connection.State == ConnectionState.Closed)
                    connection.Open();
                SqlTransaction transaction = connection.BeginTransaction();
                try
                {
                    // Matches on both keys, so only the row for this category of this job changes.
                    using (SqlCommand cmd = new SqlCommand(" update AlertMe_Threshold_Definition set [Notification_postpone_HowLong_HH_MM_DD] = @SkipDaysToNotify where JobID = @JobID and CategoryName = @CategoryName ", connection, transaction))
                    {
                        cmd.Parameters.AddWithValue("@JobID", JobID);
                        cmd.Parameters.AddWithValue("@CategoryName", CategoryName);
                        cmd.Parameters.AddWithValue("@SkipDaysToNotify", SkipDaysToNotify);
                        cmd.CommandType = CommandType.Text;
                        cmd.ExecuteNonQuery();
                        // Commits right after the update; with no matching row the commit still
                        // succeeds and nothing changes.
                        transaction.Commit();
                        cmd.Dispose();
                    }
                }
                catch (Exception err1)
                {
                    // Rolls back the update and reports it with the same alert text as a failed
                    // insert.
                    transaction.Rollback();

                    var messageServer = new JavaScriptSerializer().Serialize("Could not create Alert , the command had error :-" + err1.Message.ToString());
                    var scriptServer = string.Format("alert({0});", messageServer);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", scriptServer, true);
                }
                finally
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                        connection.Dispose();
                    }
                }
            }
        }


        private void Update_AlertFound(string JobID, DateTime JobCreatedDateTime)
        {


        }
        protected void CancelButton_Click(object sender, EventArgs e)
        {
        }
    }

}
