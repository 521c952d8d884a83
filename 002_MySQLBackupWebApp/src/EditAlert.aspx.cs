/*
 * Backs an ASP.NET page that edits an existing alert-and-monitor job, identified by
 * Session["JobID"], whose settings live in the SQLPlanner_Compact_DB database. On first load it
 * fills the threshold drop-downs and copies the job's stored server settings into ViewState and
 * the text boxes. ConnectButton_Click lists the monitored server's databases and pre-selects the
 * names and thresholds stored per category in AlertMe_Threshold_Definition. RunNowButton_Click
 * writes the edited values back one category at a time, re-creates the Windows scheduled task, and
 * for managed databases installs an Extended Events session. Server, user and password pass
 * between the handlers through ViewState, so the password saved is the one typed before the last
 * Connect click.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using System.Web.Configuration;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using System.Diagnostics;

namespace MySQLBackupWebApp
{
    public partial class EditAlert : System.Web.UI.Page
    {
        protected void Page_Init(object sender, EventArgs e)
        {
            // Registered before the posted view state is read, so that it is decrypted as well.
            Page.RegisterRequiresViewStateEncryption();
        }

        /// <summary>
        /// Runs on every request. The one-time setup (list filling, defaults, loading stored
        /// settings) sits inside the !IsPostBack branch, so a postback keeps whatever the user has
        /// selected instead of resetting the controls.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
             // This sits outside the IsPostBack branch, so the read-only state is applied again on
             // every postback and not only on the first load.
             DisableActionControlsForNonAdmin(); // <-- call it first, before !IsPostBack
            if (!IsPostBack)
            {
               
                PanelAlertSetting.Visible = false;
                PanelCheckDataPullAvailable.Visible = false;
                // Every key read later with ViewState[...].ToString() is seeded with an empty
                // string first. If loading the stored settings fails or finds nothing, those reads
                // then yield "" instead of throwing NullReferenceException on a missing key.
                ViewState["ServerName"] = "";
                ViewState["UserID"] = "";
                ViewState["Password"] = "";
                ViewState["DefaultDBtoConnect"] = "";
                ViewState["JobID"] = "";
                ViewState["SendEmailOn"] = "";
                ViewState["JobExecutionStatusEmailRecepient"] = "";
                ViewState["IsDataPullJobAvailableOnSQL"] = "";
                ViewState["JobName"] = "";
                ViewState["JobDescription"] = "";
  
                ViewState["Login_Authentication_Type"] = ""; 

                // The polling frequency offers only 1, 2, 5 and 10. ConnectButton_Click later
                // selects the stored schedule frequency, and RunNowButton_Click passes the chosen
                // value to schtasks as the /mo minute interval.
                DropDownListFrequency.Items.Clear();
                DropDownListFrequency.Items.Insert(0, new ListItem("1","1"));
                DropDownListFrequency.Items.Insert(1, new ListItem("2", "2"));
                DropDownListFrequency.Items.Insert(2, new ListItem("5", "5"));
                DropDownListFrequency.Items.Insert(3, new ListItem("10", "10"));

                DropDownListFrequency.DataBind();

                // RAM duration choices run from 1 to 48 inclusive. They are stored as Parameter2
                // of the RAM category and read back into this list on Connect.
                DropDownListRAMHr.Items.Clear();
                for (int i = 1; i <= 48; i++)
                {
                    ListItem List_ = new ListItem { Text = (i.ToString()), Value = i.ToString() } ;
                    DropDownListRAMHr.Items.Add(List_);
                }

                DropDownListRAMUsesPercent.Items.Clear();
                DropDownListCPUUsagePercent.Items.Clear();
                DropDownListCPUUsageMinute.Items.Clear();
                DropDownListDriveSpace.Items.Clear();
                DropDownListSQLLogMinute.Items.Clear();
                // One loop fills four lists with the values 1 to 99 (i < 100).
                // DropDownListDriveSpace is cleared here but filled by its own loop just below.
                for (int i = 1; i < 100; i++)
                {
                    ListItem List_ = new ListItem { Text = (i.ToString()), Value = i.ToString() };
                    DropDownListRAMUsesPercent.Items.Add(List_);
                    DropDownListCPUUsagePercent.Items.Add(List_);
                    DropDownListCPUUsageMinute.Items.Add(List_);
                    DropDownListSQLLogMinute.Items.Add(List_);

                    
                }
                // 60 is only the default shown before Connect. ConnectButton_Click replaces it
                // with the stored Parameter1 of the CPU category.
                DropDownListCPUUsagePercent.SelectedValue = "60";

                // The free-space threshold list also covers 1 to 99, with 30 preselected until the
                // stored DISKDRIVE value is loaded.
                for (int i = 1; i < 100; i++)
                {
                    ListItem List_ = new ListItem { Text = (i.ToString()), Value = i.ToString() };
                    DropDownListDriveSpace.Items.Add(List_);
                }
                DropDownListDriveSpace.SelectedValue = "30";


                // Fill intial Full back dist num of days of history item
                for (int i = 1; i < 30; i++) {

                    ListItem List_ = new ListItem { Text = (i.ToString()), Value = i.ToString() };
                    DropDownList_FullBakNdays.Items.Add(List_);
                }

                // The full-backup age list holds 1 to 29 (i < 30), so "8" exists in it. The stored
                // FULL_BACKUP_MISSING_ALERT_ONLY Parameter2 replaces this default on Connect.
                DropDownList_FullBakNdays.SelectedValue = "8";

                // Fill intial diff back dist hour of history item
                for (int i = 1; i < 97; i++)
                {

                    ListItem List_ = new ListItem { Text = (i.ToString()), Value = i.ToString() };
                    DropDownList_DiffBakNhour.Items.Add(List_);
                }

                // The differential list covers 1 to 96 hours (i < 97), and 48 is the default until
                // the stored DIFF_BACKUP_MISSING_ALERT_ONLY Parameter2 is loaded.
                DropDownList_DiffBakNhour.SelectedValue = "48";


                // Fill intial Log back dist on how long of history item
                for (int i = 5; i < 125; i+=5)
                {

                    // The step is 5, so the log-backup list holds 5, 10, ... 120: twenty-four
                    // items, since 125 is excluded. A stored value that is not a multiple of 5 in
                    // that range has no matching item.
                    ListItem List_ = new ListItem { Text = (i.ToString()), Value = i.ToString() };
                    DropDownList_Log_BakNhour.Items.Add(List_);
                }

                DropDownList_Log_BakNhour.SelectedValue = "10";


                // The page needs Session["JobID"] to be set before it is opened. If the key is
                // missing, ToString throws here and the rest of the first-load setup does not run.
                string JobID = Session["JobID"].ToString();
                // Fills the ViewState keys seeded above from the job's AlertMe and JobMaster rows.
                // The text boxes below are then copied from ViewState, so they show "" for any
                // value that could not be read.
                get_Alert_server_settings(JobID);

                ServerNametxtbox.Text = ViewState["ServerName"].ToString();
                UserIDTextBox.Text = ViewState["UserID"].ToString();
                TextBoxDefDB.Text = ViewState["DefaultDBtoConnect"].ToString();
                TextBoxEmailAddress.Text = ViewState["JobExecutionStatusEmailRecepient"].ToString();
                txtbx_JobDescription.Text = ViewState["JobDescription"].ToString();
                txtbx_JobName.Text = ViewState["JobName"].ToString();
                // The authentication type is restored from the stored Login_Authentication_Type,
                // and ConnectButton_Click and RunNowButton_Click branch on it later.
                DropDownList_AuthType.SelectedValue = ViewState["Login_Authentication_Type"].ToString();


                // The stored password is never read back (get_Alert_server_settings does not
                // select Pwd). The user has to type it again, and ConnectButton_Click copies it
                // into ViewState["Password"] for the save.
                PasswordTextBox.Text = "";
            }
        }


        /// <summary>
        /// Turns the page into a read-only view for users without the admin flag. It disables
        /// ConnectButton and Button1 and sets a tooltip on each that explains why they are greyed
        /// out.
        /// </summary>
        protected void DisableActionControlsForNonAdmin()
        {
            // Session["Roles"] is treated as a boolean admin flag. Convert.ToBoolean(null) returns
            // false, so a missing session value also takes the read-only path.
            if (!Convert.ToBoolean(Session["Roles"]))
            {
                ConnectButton.Enabled = false;
                ConnectButton.ToolTip = "Read-Only Access: You do not have permission to perform this action.";



                Button1.Enabled = false;
                Button1.ToolTip = "Read-Only Access: You do not have permission to perform this action.";



            }
        }


        /// <summary>
        /// Returns the database names stored for one category as an array. Its Parameter1 column
        /// holds them as a bracketed, comma-separated list, and ConnectButton_Click uses the result
        /// to pre-select matching list-box items.
        /// </summary>
        private string[] GetSelectedDBName_fromSQLPlanner(string JobID, string CategoryName)
        {
            string[] MarkedDB= new string[0];
            // The connection is opened before the try block. A failure to open therefore goes to
            // the caller instead of the alert below; in ConnectButton_Click that is the caller's
            // own catch.
            using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                if (conn.State == ConnectionState.Closed)
                    conn.Open();
                try
                {
                // The SQL REPLACE calls strip the brackets that RunNowButton_Click adds around
                // each name. For example, a stored "[db1],[db2]" comes back as "db1,db2".
                using (SqlCommand cmd = new SqlCommand("select replace((replace(Parameter1,'[',''))," +
                                                       "']','') MarkedDB_Names from [dbo].[AlertMe_Threshold_Definition] with(nolock) where " +
                                                       "JobID = @JobID and CategoryName = @CategoryName", conn))
                    {
                        cmd.Parameters.AddWithValue("@JobID", JobID);
                        cmd.Parameters.AddWithValue("@CategoryName", CategoryName);

                        cmd.CommandType = CommandType.Text;
                        // Convert.ToString returns "" for both null (no row) and DBNull, and
                        // splitting "" gives one empty element. So "no stored names" arrives as
                        // {""}, which matches no list item after trimming.
                        MarkedDB = System.Convert.ToString(cmd.ExecuteScalar()).Split(',');
                        cmd.Dispose();
                        conn.Dispose();
                        conn.Close();
                    }

                        
                }
                catch (Exception ex)
                {
                    // The message is serialized as a JSON string so that it arrives as a quoted,
                    // escaped JavaScript string literal. Quotes or line breaks in the exception
                    // text then cannot break the alert(...) call.
                    var js = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var message = js.Serialize(ex.Message.ToString());
                    string script = string.Format("alert({0});", message);
                    ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);
                }

            }

            // On any failure the caught exception leaves MarkedDB at the empty array set at the
            // start, and the callers' matching loops then select nothing.
            return MarkedDB;
           
        }

        /// <summary>
        /// Reads the comma-separated AzureManagedSQLDB_Name value of the job's AlertMe row.
        /// ConnectButton_Click uses it to pre-select databases in ListBox_AzureSQLDBList for
        /// managed-database servers.
        /// </summary>
        private string[] GetSelected_AZ_DBName_fromSQLPlanner(string JobID)
        {
            string[] MarkedDB = new string[0];
            using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                   if (conn.State == ConnectionState.Closed)
                    conn.Open();
                try
                {

                    // ISNULL turns a NULL column into the literal "NA", so a row with no name
                    // gives {"NA"}. That matches a list item only if a database has that name.
                    using (SqlCommand cmd =  new SqlCommand("SELECT isnull(AzureManagedSQLDB_Name,'NA')  AzureManagedSQLDB_Name FROM [AlertMe] with(nolock) where " +
                                                                "JobID = @JobID ", conn))
                    {
                        cmd.Parameters.AddWithValue("@JobID", JobID);
                       
                        cmd.CommandType = CommandType.Text;
                        // Unlike the threshold lists, this value is split on commas without
                        // removing any brackets. An entry therefore selects an item only if it
                        // equals the database name exactly once trimmed.
                        MarkedDB = System.Convert.ToString(cmd.ExecuteScalar()).Split(',');
                        cmd.Dispose();
                        conn.Dispose();
                        conn.Close();
                    }

                        
                }
                catch (Exception ex)
                {
                    var js = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var message = js.Serialize(ex.Message.ToString());
                    string script = string.Format("alert({0});", message);
                    ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);
                }

            }

            return MarkedDB;

        }


        /// <summary>
        /// Reads back the skip-notification list that UpdateThresholdDef_Skip_Days_To_Notify stores
        /// for one category. The result is split into entries that ConnectButton_Click matches
        /// against the items of DropDownListExcludeDiffDay.
        /// </summary>
        private string[] SkipNotification_DaysNameList_fromSQLPlanner(string JobID, string CategoryName)
        {
            string[] MarkedDB = new string[0];
            using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                if (conn.State == ConnectionState.Closed)
                    conn.Open();
                try
                {
                    // The values live in the Notification_postpone_HowLong_HH_MM_DD column and are
                    // read under the alias NotifySkipDay_Names. They are written as plain
                    // comma-joined item values, without brackets.
                    using (SqlCommand cmd = new SqlCommand("select [Notification_postpone_HowLong_HH_MM_DD] NotifySkipDay_Names from " +
                                                           "[dbo].[AlertMe_Threshold_Definition] with(nolock) where JobID = @JobID and " +
                                                           "CategoryName = @CategoryName", conn))
                    {
                        cmd.Parameters.AddWithValue("@JobID", JobID);
                        cmd.Parameters.AddWithValue("@CategoryName", CategoryName);

                        cmd.CommandType = CommandType.Text;
                        // As with the database lists, a missing row or a NULL column gives the
                        // single entry "", which matches no day item.
                        MarkedDB = System.Convert.ToString(cmd.ExecuteScalar()).Split(',');
                        cmd.Dispose();
                        conn.Dispose();
                        conn.Close();
                    }

                }
                catch (Exception ex)
                {
                    var js = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var message = js.Serialize(ex.Message.ToString());
                    string script = string.Format("alert({0});", message);
                    ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);
                }

            }

            return MarkedDB;
            
        }
        /// <summary>
        /// Returns the ThresholdRequired flag of one category row, which ConnectButton_Click uses
        /// as the Checked state of that category's checkbox.
        /// </summary>
        private Boolean GetThresholdRequired_fromSQLPlanner(string JobID, string CategoryName)
        {
            Boolean ThresholdRequired = false;
            using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                 if (conn.State == ConnectionState.Closed)
                    conn.Open();
                try
                {
                    using (SqlCommand cmd = new SqlCommand("SELECT TOP 1 [ThresholdRequired]  FROM [AlertMe_Threshold_Definition]  with(nolock) where " +
                                                               "JobID = @JobID and CategoryName = @CategoryName", conn))
                        {
                            cmd.Parameters.AddWithValue("@JobID", JobID);
                            cmd.Parameters.AddWithValue("@CategoryName", CategoryName);

                            cmd.CommandType = CommandType.Text;
                            // Convert.ToBoolean(null) is false, so a category with no row shows
                            // unchecked. A DBNull value throws instead; the catch below then
                            // reports it and false is returned.
                            ThresholdRequired = System.Convert.ToBoolean(cmd.ExecuteScalar());
                            cmd.Dispose();
                            conn.Dispose();
                            conn.Close();
                        }
                    }
                 catch (Exception ex)
                 {
                     var js = new System.Web.Script.Serialization.JavaScriptSerializer();
                     var message = js.Serialize(ex.Message.ToString());
                    string script = string.Format("alert({0});", message);
                    ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);
                 }
    
            }

            return ThresholdRequired;

        }

        /// <summary>
        /// Returns one column of a category row as text. The column is named by the caller, for
        /// example "Parameter1" or "Parameter2", and "" comes back when there is no row or the
        /// query fails.
        /// </summary>
        private string GetThresholdValues_fromSQLPlanner(string JobID, string CategoryName, string ParameterName_Column )
        {

            string return_value = "";

            using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {

                if (conn.State == ConnectionState.Closed)
                    conn.Open();
                try
                {
                    // A column name cannot be passed as a SQL parameter, so it is placed in
                    // brackets with any "]" doubled. "Parameter2" becomes [Parameter2], and a name
                    // like a]b would become [a]]b], which stays one identifier.
                    using (SqlCommand cmd = new SqlCommand("SELECT TOP 1 [" + ParameterName_Column.Replace("]", "]]") + "]  FROM [AlertMe_Threshold_Definition]  with(nolock) where " +
                                                               "JobID = @JobID and CategoryName = @CategoryName", conn))
                        {
                            cmd.Parameters.AddWithValue("@JobID", JobID);
                            cmd.Parameters.AddWithValue("@CategoryName", CategoryName);

                            cmd.CommandType = CommandType.Text;
                            // Convert.ToString maps null and DBNull to "". A drop-down given "" as
                            // SelectedValue by the caller therefore depends on how that control
                            // treats a value it does not hold.
                            return_value = System.Convert.ToString(cmd.ExecuteScalar());
                            cmd.Dispose();
                            conn.Dispose();
                            conn.Close();
                        }
                }
                 catch (Exception ex)
                 {
                     var js = new System.Web.Script.Serialization.JavaScriptSerializer();
                     var message = js.Serialize(ex.Message.ToString());
                    string script = string.Format("alert({0});", message);
                    ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);
                 }
    
            }

            return return_value;
            

        }
        
        /// <summary>
        /// Loads the server address, login, default database, email and job descriptors of a
        /// JobType 8 job into ViewState. Page_Load then copies them into the form. Errors are
        /// reported as a browser alert, and the ViewState keys keep their previous values.
        /// </summary>
        private void get_Alert_server_settings(string JobID)
        {

            using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {


                try
                {
                    if (conn.State == ConnectionState.Closed)
                        conn.Open();

                    // The job must exist in both AlertMe and JobMaster, must not be deleted, and
                    // must have JobType 8. TOP 1 limits the result to one row even if several
                    // joined rows match.
                    SqlDataAdapter dt = new SqlDataAdapter(
                                                    "SELECT  top 1  A.[JobID],[ServerAddress],[UserID],[DBName] ,A.[SendEmailOn],A.[JobExecutionStatusEmailRecepient],[JobName],[JobDescription],Login_Authentication_Type   FROM [AlertMe] A with(nolock)  inner join [JobMaster] J with(nolock)  on " +
                                                    "A.JobID = J.JobID  where A.IsDeleted = 0 and JobType = 8 and J.JobID = @JobID"
                                                    , conn);
                    dt.SelectCommand.Parameters.AddWithValue("@JobID", JobID);


                    DataSet dsData = new DataSet();
                    dt.Fill(dsData);

                    // Values are read from the first row of the first table. Each column is
                    // converted with ToString, so NULL columns become "".
                    if (dsData.Tables.Count > 0)
                    {
                        ViewState["ServerName"] = dsData.Tables[0].Rows[0]["ServerAddress"].ToString();
                        ViewState["UserID"] = dsData.Tables[0].Rows[0]["UserID"].ToString();
                        ViewState["DefaultDBtoConnect"] = dsData.Tables[0].Rows[0]["DBName"].ToString();
                        ViewState["JobID"] = dsData.Tables[0].Rows[0]["JobID"].ToString();
                       
                        ViewState["SendEmailOn"] = dsData.Tables[0].Rows[0]["SendEmailOn"].ToString();
                        ViewState["JobExecutionStatusEmailRecepient"] = dsData.Tables[0].Rows[0]["JobExecutionStatusEmailRecepient"].ToString();
                      
                        ViewState["JobDescription"] = dsData.Tables[0].Rows[0]["JobDescription"].ToString();
                        ViewState["JobName"] = dsData.Tables[0].Rows[0]["JobName"].ToString();
                        ViewState["Login_Authentication_Type"] = dsData.Tables[0].Rows[0]["Login_Authentication_Type"].ToString();

                    }

                    conn.Close();

                }
                catch (Exception SQLCe_Ex)
                {
                    // The prefix names where the failure happened, and the whole text is
                    // JSON-serialized so it forms a valid JavaScript string inside alert().
                    string serializedMessage = new System.Web.Script.Serialization.JavaScriptSerializer()
                                                .Serialize("Edit Alert - SQLCE command had error while fetching Server details: " + SQLCe_Ex.Message.ToString());
                    string script = string.Format("alert({0});", serializedMessage);
                    ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);
                }

                finally
                {
                    // Runs after both success and failure, so the connection is closed even when
                    // the fill throws.
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

                /// <summary>
                /// Connects to the monitored server with the credentials in the form and lists its
                /// databases. It binds that list into each category's list box, re-selects the
                /// stored choices, and restores every checkbox and threshold from
                /// AlertMe_Threshold_Definition. The alert panels are shown only if the whole
                /// sequence completes without an exception.
                /// </summary>
                protected void ConnectButton_Click(object sender, EventArgs e)
        {

            //check if Windows auth user entered domain name or not


            if (DropDownList_AuthType.SelectedValue.ToString() == "Windows Authentication" && !UserIDTextBox.Text.ToString().Contains("\\"))
                {
                    // A Windows login has to carry its domain or machine name. A user ID without a
                    // backslash is rejected with an alert, and nothing else in the method runs.
                    var js2 = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var message2 = js2.Serialize("Please enter user name in a format : Domain_name OR Computer_name\\UserName");
                    string script2 = string.Format("alert({0});", message2);
                    ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script2, true);

                    return;
                }


            // Stored settings are looked up by the session job, not by the GUID put into
            // ViewState["JobID"] below.
            string sessJOBID = Session["JobID"].ToString();

           

            // Selects the frequency of the newest data-pull schedule of the job. If there is none,
            // get_schedule_job_name returns "".
            DropDownListFrequency.SelectedValue = get_schedule_job_name(sessJOBID, "FREQUENCY");

            // ViewState["JobID"] gets a fresh GUID on every Connect. The saves in
            // RunNowButton_Click use Session["JobID"] instead.
            ViewState["JobID"] = Guid.NewGuid().ToString();
            ViewState["ServerName"] = ServerNametxtbox.Text.ToString();
            ViewState["UserID"] = UserIDTextBox.Text.ToString();
            // The password typed here is kept only in ViewState. RunNowButton_Click encrypts it
            // into AlertMe.Pwd and may hand it to schtasks, so a save reuses the value from the
            // last Connect click.
            ViewState["Password"] = PasswordTextBox.Text.ToString();
            ViewState["DefaultDBtoConnect"] = TextBoxDefDB.Text.ToString();

            //Get connection string 
            string connString = "";

            // The connection string is built from the chosen authentication type and the server,
            // database, user and password captured just above.
            connString = CommonMethods.get_specific_sql_auth_conn_string(DropDownList_AuthType.SelectedValue.ToString(),
                ViewState["ServerName"].ToString(), ViewState["DefaultDBtoConnect"].ToString(),
                ViewState["UserID"].ToString(), ViewState["Password"].ToString());

           
            // The database names of the monitored server, sorted by name. This one DataSet feeds
            // every database list box below, so all of them show the same names in the same order.
            string query = "select Name from sys.databases order by name";
            string AzureDBName_fill = CommonMethods.get_scalar_value_for_application(sessJOBID, "AZUREMANAGEDSQLDB_NAME", "");
            // The hosting type stored for the job decides below whether the managed-database list
            // and its label changes are shown.
            string SQL_HOSTED_OSTYPE = CommonMethods.get_scalar_value_for_application(sessJOBID, "SQL_HOSTED_OSTYPE", "");



            try
            {
                // SqlDataAdapter.Fill opens and closes the connection itself, so no explicit Open
                // is needed. Any connection or login failure lands in the catch at the end of this
                // method.
                SqlDataAdapter sda = new SqlDataAdapter(query, connString);
                DataSet ds = new DataSet();
                sda.Fill(ds);
                if (ds.Tables[0].Rows.Count > 0)
                {
                    //Get Full MDF Size list //

                    string[] MarkedDB = new string[0];
                    int cntMarkedDB = 0;
                    string[] MarkedDB_IndexCorr = new string[0];
                    // Each category repeats the same pattern: bind the server's database names,
                    // fetch the stored names for the category, and set Selected on every item
                    // whose trimmed text equals a stored name. Items without a match keep the
                    // unselected state DataBind gave them.
                    ListBoxListDB_MdfSizeCheck.DataSource = ds;
                    ListBoxListDB_MdfSizeCheck.DataTextField = "Name";
                    ListBoxListDB_MdfSizeCheck.DataValueField = "Name";
                    ListBoxListDB_MdfSizeCheck.DataBind();

                    // Mark selected MDF files //
                    MarkedDB = GetSelectedDBName_fromSQLPlanner(sessJOBID, "MDFSIZE");
                    // Worked example: stored "[db1],[db2]" arrives as {"db1","db2"}, so the items
                    // db1 and db2 are selected and any others stay unselected. A name stored but
                    // no longer on the server is ignored.
                    cntMarkedDB = MarkedDB.Length;

                    for (int j = 0; j < ListBoxListDB_MdfSizeCheck.Items.Count; j++)
                    {
                        for (int i = 0; i < cntMarkedDB; i++)
                        {
                            if (ListBoxListDB_MdfSizeCheck.Items[j].Text.ToString().Trim() == MarkedDB[i].ToString().Trim())
                                ListBoxListDB_MdfSizeCheck.Items[j].Selected = true;

                        }

                    }

                    // Get LDF File Size
                    ListBoxListDB_LdfCheck.DataSource = ds;
                    ListBoxListDB_LdfCheck.DataTextField = "Name";
                    ListBoxListDB_LdfCheck.DataValueField = "Name";
                    ListBoxListDB_LdfCheck.DataBind();

                    // Same matching for the log-file size category, using the LDFSIZE row.
                    MarkedDB = GetSelectedDBName_fromSQLPlanner(sessJOBID, "LDFSIZE");
                    cntMarkedDB = MarkedDB.Length;

                    for (int j = 0; j < ListBoxListDB_LdfCheck.Items.Count; j++)
                    {
                        for (int i = 0; i < cntMarkedDB; i++)
                        {
                            if (ListBoxListDB_LdfCheck.Items[j].Text.ToString().Trim() == MarkedDB[i].ToString().Trim())
                                ListBoxListDB_LdfCheck.Items[j].Selected = true;

                        }

                    }


                    // Full DB Storage analysis list for Selected DBs
                    ListBoxDBTocheckForStorageDetails.DataSource = ds;
                    ListBoxDBTocheckForStorageDetails.DataTextField = "Name";
                    ListBoxDBTocheckForStorageDetails.DataValueField = "Name";
                    ListBoxDBTocheckForStorageDetails.DataBind();

                    // Same matching for the storage-monitoring list, using the DBSTORAGEMONITORING
                    // row.
                    MarkedDB = GetSelectedDBName_fromSQLPlanner(sessJOBID, "DBSTORAGEMONITORING");
                    cntMarkedDB = MarkedDB.Length;

                    for (int j = 0; j < ListBoxDBTocheckForStorageDetails.Items.Count; j++)
                    {
                        for (int i = 0; i < cntMarkedDB; i++)
                        {
                            if (ListBoxDBTocheckForStorageDetails.Items[j].Text.ToString().Trim() == MarkedDB[i].ToString().Trim())
                                ListBoxDBTocheckForStorageDetails.Items[j].Selected = true;

                        }

                    }


                    // Full backup list

                    ListBox_FullBak_DB.DataSource = ds;
                    ListBox_FullBak_DB.DataTextField = "Name";
                    ListBox_FullBak_DB.DataValueField = "Name";
                    ListBox_FullBak_DB.DataBind();

                    // Same matching for databases covered by the missing-full-backup alert.
                    MarkedDB = GetSelectedDBName_fromSQLPlanner(sessJOBID, "FULL_BACKUP_MISSING_ALERT_ONLY");
                    cntMarkedDB = MarkedDB.Length;

                    for (int j = 0; j < ListBox_FullBak_DB.Items.Count; j++)
                    {
                        for (int i = 0; i < cntMarkedDB; i++)
                        {
                            if (ListBox_FullBak_DB.Items[j].Text.ToString().Trim() == MarkedDB[i].ToString().Trim())
                                ListBox_FullBak_DB.Items[j].Selected = true;

                        }

                    }



                    // Diff List
                    ListBox_Diff_Back_DB.DataSource = ds;
                    ListBox_Diff_Back_DB.DataTextField = "Name";
                    ListBox_Diff_Back_DB.DataValueField = "Name";
                    ListBox_Diff_Back_DB.DataBind();


                    // Differential backups have two stored lists: the database names from
                    // Parameter1, and the skip-notification entries read on the next line.
                    MarkedDB = GetSelectedDBName_fromSQLPlanner(sessJOBID, "DIFF_BACKUP_MISSING_ALERT_ONLY");
                    cntMarkedDB = MarkedDB.Length;
                    // These entries are matched against the text of the DropDownListExcludeDiffDay
                    // items. RunNowButton_Click stores their values, so this round trip relies on
                    // each item's text and value being equal.
                    MarkedDB_IndexCorr = SkipNotification_DaysNameList_fromSQLPlanner(sessJOBID, "DIFF_BACKUP_MISSING_ALERT_ONLY");

                    for (int j = 0; j < ListBox_Diff_Back_DB.Items.Count; j++)
                    {
                        for (int i = 0; i < cntMarkedDB; i++)
                        {
                            if (ListBox_Diff_Back_DB.Items[j].Text.ToString().Trim() == MarkedDB[i].ToString().Trim())
                                ListBox_Diff_Back_DB.Items[j].Selected = true;

                        }

                    }

                    int cntMarkedDB_IndexCorr = MarkedDB_IndexCorr.Length;

                    if(MarkedDB_IndexCorr.Count()>0)
                    { 
                    // Every item whose trimmed text equals one of the stored entries is marked
                    // selected.
                    for (int j = 0; j < DropDownListExcludeDiffDay.Items.Count; j++)
                    {
                        for (int i = 0; i < cntMarkedDB_IndexCorr; i++)
                        {

                            if (DropDownListExcludeDiffDay.Items[j].Text.ToString().Trim() == MarkedDB_IndexCorr[i].ToString().Trim())
                                {
                                    DropDownListExcludeDiffDay.Items[j].Selected = true;

                                }

                        }
                        }
                    }

                    //Log List

                    ListBox_Log_Back_DB.DataSource = ds;
                    ListBox_Log_Back_DB.DataTextField = "Name";
                    ListBox_Log_Back_DB.DataValueField = "Name";
                    ListBox_Log_Back_DB.DataBind();

                    // Same matching for the missing-log-backup database list.
                    MarkedDB = GetSelectedDBName_fromSQLPlanner(sessJOBID, "LOG_BACKUP_MISSING_ALERT_ONLY");
                    cntMarkedDB = MarkedDB.Length;

                    for (int j = 0; j < ListBox_Log_Back_DB.Items.Count; j++)
                    {
                        for (int i = 0; i < cntMarkedDB; i++)
                        {
                            if (ListBox_Log_Back_DB.Items[j].Text.ToString().Trim() == MarkedDB[i].ToString().Trim())
                                ListBox_Log_Back_DB.Items[j].Selected = true;

                        }

                    }

                    // Offline DB
                    ListBoxExcldForOfflineDB.DataSource = ds;
                    ListBoxExcldForOfflineDB.DataTextField = "Name";
                    ListBoxExcldForOfflineDB.DataValueField = "Name";
                    ListBoxExcldForOfflineDB.DataBind();
                    // Same matching for the offline-database list, using the OFFLINE_DB row.
                    MarkedDB = GetSelectedDBName_fromSQLPlanner(sessJOBID, "OFFLINE_DB");
                    cntMarkedDB = MarkedDB.Length;

                    for (int j = 0; j < ListBoxExcldForOfflineDB.Items.Count; j++)
                    {
                        for (int i = 0; i < cntMarkedDB; i++)
                        {
                            if (ListBoxExcldForOfflineDB.Items[j].Text.ToString().Trim() == MarkedDB[i].ToString().Trim())
                                ListBoxExcldForOfflineDB.Items[j].Selected = true;

                        }
                    }



                    // Unlike the lists above, agent job names do not come from the monitored
                    // server. They come from a stored procedure on the planner database, keyed by
                    // the job, and are bound into ListBoxExcldAlertForAgentJob before its stored
                    // names are matched.
                    Get_All_AgentJobNames(sessJOBID);

                    MarkedDB = GetSelectedDBName_fromSQLPlanner(sessJOBID, "AGENT_JOB_STATS");
                    cntMarkedDB = MarkedDB.Length;

                    for (int j = 0; j < ListBoxExcldAlertForAgentJob.Items.Count; j++)
                    {
                        for (int i = 0; i < cntMarkedDB; i++)
                        {
                            if (ListBoxExcldAlertForAgentJob.Items[j].Text.ToString().Trim() == MarkedDB[i].ToString().Trim())
                                ListBoxExcldAlertForAgentJob.Items[j].Selected = true;

                        }

                    }



                    // Only managed-database jobs get the extra database list, which
                    // RunNowButton_Click later walks to create the Extended Events session in each
                    // selected database.
                    if (SQL_HOSTED_OSTYPE.ToString() == "SQL Database (ManagedDB)")
                    {
                        // The stored managed-database names are split on commas and matched
                        // against the same server database list. In this loop i indexes the list
                        // items and j the stored names.
                        MarkedDB = GetSelected_AZ_DBName_fromSQLPlanner(sessJOBID);
                        cntMarkedDB = MarkedDB.Length;
                        Panel_AzureSQLDBList.Visible = true;
                        ListBox_AzureSQLDBList.DataSource = ds;
                        ListBox_AzureSQLDBList.DataTextField = "Name";
                        ListBox_AzureSQLDBList.DataValueField = "Name";
                        ListBox_AzureSQLDBList.DataBind();

                        for (int i = 0; i < ListBox_AzureSQLDBList.Items.Count; i++)
                        {
                            for (int j = 0; j < cntMarkedDB; j++)
                            {
                                if (ListBox_AzureSQLDBList.Items[i].Text.ToString().Trim() == MarkedDB[j].ToString().Trim())
                                    ListBox_AzureSQLDBList.Items[i].Selected = true;

                            }


                        }


                        // Runs before the checkbox states are read back below. Those lines decide
                        // the final Checked values, while the Enabled settings made here remain in
                        // place.
                        Set_Label_Settings(SQL_HOSTED_OSTYPE.ToString());


                    }





                    // Each checkbox shows the ThresholdRequired flag of its category. A category
                    // with no row shows unchecked, because GetThresholdRequired_fromSQLPlanner
                    // returns false for a missing value.
                    CheckBoxCPUCheck.Checked = GetThresholdRequired_fromSQLPlanner(sessJOBID, "CPU");
                    CheckBoxDiskDriveCheck.Checked = GetThresholdRequired_fromSQLPlanner(sessJOBID, "DISKDRIVE");
                    CheckBoxRAMCheck.Checked = GetThresholdRequired_fromSQLPlanner(sessJOBID, "RAM");
                    CheckBoxSQLLogCheck.Checked = GetThresholdRequired_fromSQLPlanner(sessJOBID, "SQLLOGERROR");
                    CheckBoxDBMdfSizeCheck.Checked = GetThresholdRequired_fromSQLPlanner(sessJOBID, "MDFSIZE");
                    CheckBoxLogFileSizeCheck.Checked = GetThresholdRequired_fromSQLPlanner(sessJOBID, "LDFSIZE");
                    CheckBoxConnection.Checked = GetThresholdRequired_fromSQLPlanner(sessJOBID, "CONNECTIVITY");
                    CheckBoxStorageAnalysis.Checked = GetThresholdRequired_fromSQLPlanner(sessJOBID, "DBSTORAGEMONITORING");
                    CheckBox_Deadlock.Checked = GetThresholdRequired_fromSQLPlanner(sessJOBID, "DEADLOCK_BLOCKING");
                    CheckBoxFullBakup.Checked = GetThresholdRequired_fromSQLPlanner(sessJOBID, "FULL_BACKUP_MISSING_ALERT_ONLY");
                    CheckBoxDiffBakup.Checked = GetThresholdRequired_fromSQLPlanner(sessJOBID, "DIFF_BACKUP_MISSING_ALERT_ONLY");
                    CheckBoxLogBakup.Checked = GetThresholdRequired_fromSQLPlanner(sessJOBID, "LOG_BACKUP_MISSING_ALERT_ONLY");
                    CheckBoxExcldAlertForAgentJob.Checked = GetThresholdRequired_fromSQLPlanner(sessJOBID, "AGENT_JOB_STATS");
                    ChkBxExcludeAlertForOfflineDB.Checked = GetThresholdRequired_fromSQLPlanner(sessJOBID, "OFFLINE_DB");
                    CheckBox_DATABASE_IO_LATENCY.Checked = GetThresholdRequired_fromSQLPlanner(sessJOBID, "DATABASE_IO_LATENCY");
                    CheckBox_IO_TAKING_LONGER_THAN_15_SEC.Checked = GetThresholdRequired_fromSQLPlanner(sessJOBID, "IO_TAKING_LONGER_THAN_15_SECONDS");
                    CheckBox_CORRUPTION_ERROR.Checked = GetThresholdRequired_fromSQLPlanner(sessJOBID, "CORRUPTION ERROR");
                    CheckBox_Os_err.Checked = GetThresholdRequired_fromSQLPlanner(sessJOBID, "OPERATING SYSTEM ERROR");
                    CheckBox_Fatal_Err.Checked = GetThresholdRequired_fromSQLPlanner(sessJOBID, "FATAL ERROR");
                    CheckBox_Severe_Err.Checked = GetThresholdRequired_fromSQLPlanner(sessJOBID, "SEVERE ERROR");
                    CheckBox_MEMORY_PRESSURE.Checked = GetThresholdRequired_fromSQLPlanner(sessJOBID, "MEMORY PRESSURE");
                    CheckBox_INVALID_LOGIN.Checked = GetThresholdRequired_fromSQLPlanner(sessJOBID, "INVALID_LOGIN");
                    CheckBox_SERVER_REBOOTED.Checked = GetThresholdRequired_fromSQLPlanner(sessJOBID, "SERVER_REBOOTED");
                    CheckBox_AO_SEC_LAG_DELAY.Checked = GetThresholdRequired_fromSQLPlanner(sessJOBID, "ALWAYSON_SECONDARY_LAG_DELAY");
                    CheckBox_SQL_SERVER_FAILOVER.Checked = GetThresholdRequired_fromSQLPlanner(sessJOBID, "SQL_SERVER_FAILOVER");
                    CheckBox_AO_Suspended_DueTo_Reasons.Checked = GetThresholdRequired_fromSQLPlanner(sessJOBID, "AO_SUSPENDED_FROM_REASONS");
                    CheckBox_Missing_Log_Block_AO.Checked = GetThresholdRequired_fromSQLPlanner(sessJOBID, "MISSING LOG BLOCK IN ALWAYS ON DB");



                    // Each drop-down is set to the stored text of its category column. For
                    // example, a CPU row with Parameter1 "75" and Parameter2 "10" selects 75 in
                    // the percent list and 10 in the minute list.
                    DropDownListCPUUsagePercent.SelectedValue = GetThresholdValues_fromSQLPlanner(sessJOBID, "CPU", "Parameter1");
                    DropDownListCPUUsageMinute.SelectedValue = GetThresholdValues_fromSQLPlanner(sessJOBID, "CPU", "Parameter2");
                    DropDownListDriveSpace.SelectedValue = GetThresholdValues_fromSQLPlanner(sessJOBID, "DISKDRIVE", "Parameter1");
                    DropDownListRAMUsesPercent.SelectedValue = GetThresholdValues_fromSQLPlanner(sessJOBID, "RAM", "Parameter1");
                    DropDownListRAMHr.SelectedValue = GetThresholdValues_fromSQLPlanner(sessJOBID, "RAM", "Parameter2");
                    DropDownListSQLLogMinute.SelectedValue = GetThresholdValues_fromSQLPlanner(sessJOBID, "SQLLOGERROR", "Parameter1");
                    // Size thresholds are free-text boxes, so the stored Parameter2 strings are
                    // shown as they are, or as "" when the row is missing.
                    TxtMDFSIZE.Text = GetThresholdValues_fromSQLPlanner(sessJOBID, "MDFSIZE", "Parameter2");
                    TxtLDFSize.Text = GetThresholdValues_fromSQLPlanner(sessJOBID, "LDFSIZE", "Parameter2");

                    TextBox_BlockThreshold.Text = GetThresholdValues_fromSQLPlanner(sessJOBID, "DEADLOCK_BLOCKING", "Parameter2");
                    // The backup age lists use Parameter2. The log list holds only multiples of 5
                    // up to 120, so its stored value must be one of those to be selectable.
                    DropDownList_FullBakNdays.SelectedValue = GetThresholdValues_fromSQLPlanner(sessJOBID, "FULL_BACKUP_MISSING_ALERT_ONLY", "Parameter2");
                    DropDownList_DiffBakNhour.SelectedValue = GetThresholdValues_fromSQLPlanner(sessJOBID, "DIFF_BACKUP_MISSING_ALERT_ONLY", "Parameter2");
                    DropDownList_Log_BakNhour.SelectedValue = GetThresholdValues_fromSQLPlanner(sessJOBID, "LOG_BACKUP_MISSING_ALERT_ONLY", "Parameter2");

                    // The stored flag "YES" maps to item value "1", and anything else, including
                    // "", maps to "0". RunNowButton_Click writes this selected value back to
                    // AlertMe.PULL_QRY_PLAN_DATA.
                    DropDownList_Pull_ExecPlan.SelectedValue = CommonMethods.get_scalar_value_for_application(sessJOBID, "PULL_QRY_PLAN_DATA", "PULL_QRY_PLAN_DATA") == "YES" ? "1" : "0";
                }
                   
                // Reached only if nothing above threw. A failed connection or lookup leaves the
                // alert panels hidden and shows the error through the alert below.
                PanelAlertSetting.Visible = true;
                PanelCheckDataPullAvailable.Visible = true;
                PanelAuthMsg.Visible = false;

            }
            catch (Exception SQL_ex)
            {
                var js = new System.Web.Script.Serialization.JavaScriptSerializer();
                var message = js.Serialize(SQL_ex.Message.ToString());
                string script = string.Format("alert({0});", message);
                ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);
            }
            

        }

        /// <summary>
        /// Returns "1" when any data-pull schedule exists for a job whose AlertMe row has the given
        /// server address. It returns "" when none exists or the query fails, in which case an
        /// alert is registered.
        /// </summary>
        private string IsAlertDataPullSchedule_Available(string ServerAddress)
        {
            string IsAlertDataPullSchedule_Available = "";
            using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                if (conn.State == ConnectionState.Closed)
                    conn.Open();
                try
                {
                using (SqlCommand cmd = new SqlCommand("select 1 from [ScheduleDetailMaster] S inner join [AlertMe] A on " +
                                                       "S.JobID = A.JobID Where A.ServerAddress=@ServerAddress and S.[IsDataPullType]=1", conn))
                    {
                        cmd.Parameters.AddWithValue("@ServerAddress", ServerAddress);
                        cmd.CommandType = CommandType.Text;
                        IsAlertDataPullSchedule_Available = System.Convert.ToString(cmd.ExecuteScalar());
                        cmd.Dispose();
                        conn.Dispose();
                        conn.Close();
                    }
                }

                catch (Exception ex)
                {
                    var js = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var message = js.Serialize(ex.Message.ToString());
                    string script = string.Format("alert({0});", message);
                    ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);
                }

            }

            return IsAlertDataPullSchedule_Available;

        }

        /// <summary>
        /// Wraps a value in double quotes for a command line, escaping embedded quotes with a
        /// backslash; null is treated as "". For example, ab"c becomes "ab\"c".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            return "\"" + (value ?? "").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Saves the edited job. One transaction updates the recipient, credentials and flags; then
        /// each alert category row is updated separately, the scheduled task is re-created, and
        /// Extended Events sessions are set up for managed databases. A failure in the first
        /// transaction stops everything; later steps report or log their own errors and continue.
        /// </summary>
        protected void RunNowButton_Click(object sender, EventArgs e)
        {

            // This creator value is written only by the INSERT path of InsertThresholdDefinition.
            // Every call in this method passes "UPDATE", so it is not stored here.
            string CreatedBy = "CreatedBy";
            string Parameter1 = "";
            string Parameter2 = "NOT_REQUIRED";
            string JobID = Session["JobID"].ToString();
            string CategoryName;
            int PullData_Interval_Hour = 0;
            Guid AlertMe = Guid.NewGuid();
            string RandomJobID = AlertMe.ToString();
            // The log file for the Extended Events step is the LogFilePath app setting with the
            // file name appended directly. The setting therefore needs its own trailing separator.
            string Path = WebConfigurationManager.AppSettings["LogFilePath"] + "AlertJob_Editing_Logs.txt";


            DateTime PullData_LastPullDateTime;
            PullData_LastPullDateTime = System.DateTime.Now;
            // A last-pull time one day in the past is passed to every category. The UPDATE
            // statement in InsertThresholdDefinition does not write it, so it is used only if a
            // call is switched to INSERT.
            PullData_LastPullDateTime = PullData_LastPullDateTime.AddDays(-1);

            string connection_string_sqlplanner = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            using (SqlConnection conn = new SqlConnection(connection_string_sqlplanner))
            {

                if (conn.State == ConnectionState.Closed)
                    conn.Open();
                // Both updates share this transaction, so the recipient change in JobMaster and
                // the AlertMe changes are committed together or not at all.
                SqlTransaction tran = conn.BeginTransaction();
                try
                {


                        // JobType = 8 limits the update to the alert job kind that
                        // get_Alert_server_settings loads.
                        using (SqlCommand cmd = new SqlCommand("update [JobMaster]  set JobExecutionStatusEmailRecepient = @JobExecutionStatusEmailRecepient " +
                                                               "where JobID =@JobID  and JobType = 8", conn, tran))
                        {
                            cmd.Parameters.AddWithValue("@JobID", JobID);
                            cmd.Parameters.AddWithValue("@JobExecutionStatusEmailRecepient", TextBoxEmailAddress.Text.ToString());

                            cmd.CommandType = CommandType.Text;
                            cmd.ExecuteNonQuery();

                            cmd.Dispose();
                        }

                        // Writes the login, the encrypted password, the default database, the
                        // email condition, the recipient, the query-plan flag and the
                        // authentication type into the job's AlertMe row. Server address and job
                        // name are not updated.
                        using (SqlCommand cmd = new SqlCommand("update [AlertMe] set [UserID]=@UserID,[Pwd]=@Pwd,[DBName]=@DBName," +
                                                                   "[SendEmailOn]=@SendEmailOn, JobExecutionStatusEmailRecepient=@JobExecutionStatusEmailRecepient,PULL_QRY_PLAN_DATA = @PULL_QRY_PLAN_DATA, " +
                                                                   "Login_Authentication_Type=@Login_Authentication_Type where JobID =@JobID",
                                                                     conn, tran))
                        {
                            cmd.Parameters.AddWithValue("@JobID", JobID);
                            cmd.Parameters.AddWithValue("@UserID", ViewState["UserID"].ToString());

                            // The password is encrypted with CryptoEngine.CredentialKey before it
                            // is stored. An empty ViewState value, when Connect was not clicked in
                            // this page's lifetime, is encrypted and stored as well.
                            cmd.Parameters.AddWithValue("@PWD", CryptoEngine.Encrypt(ViewState["Password"].ToString(), CryptoEngine.CredentialKey));
                            cmd.Parameters.AddWithValue("@DBName", ViewState["DefaultDBtoConnect"].ToString());
                            cmd.Parameters.AddWithValue("@SendEmailOn", DropDownList_SendEmailCondition.SelectedValue);

                            cmd.Parameters.AddWithValue("@EmailProfileID", 1);
                            cmd.Parameters.AddWithValue("@JobExecutionStatusEmailRecepient", TextBoxEmailAddress.Text.ToString());
                            cmd.Parameters.AddWithValue("@PULL_QRY_PLAN_DATA", DropDownList_Pull_ExecPlan.SelectedValue);

                            cmd.Parameters.AddWithValue("@Login_Authentication_Type", DropDownList_AuthType.SelectedValue);

                            cmd.CommandType = CommandType.Text;
                            cmd.ExecuteNonQuery();

                            cmd.Dispose();
                        }
                        // Committing here makes both updates durable before any category row is
                        // touched. A later failure does not undo them.
                        tran.Commit();

                }
                catch (Exception ex)
                {
                    // After a rollback the method returns at once, so no threshold, schedule or
                    // event-session change is made when the job rows fail to update.
                    tran.Rollback();
                    var js = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var message = js.Serialize(ex.Message.ToString());
                    string script = string.Format("alert({0});", message);
                    ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);
                    return;
                }
                finally
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                        conn.Dispose();
                    }
                }
            }

            // The CPU category runs first. Both branches send the same percent and minute values
            // and differ only in ThresholdRequired, so turning an alert off still records its last
            // settings.
            CategoryName = "CPU";
            if (CheckBoxCPUCheck.Checked == true)
            {
                Parameter1 = DropDownListCPUUsagePercent.SelectedItem.Value.ToString();
                Parameter2 = DropDownListCPUUsageMinute.SelectedItem.Value.ToString();
                PullData_Interval_Hour = 0;
                // With "UPDATE", InsertThresholdDefinition changes only Parameter1, Parameter2 and
                // ThresholdRequired of an existing row. A category with no row is left absent, and
                // the interval and last-pull arguments are not written.
                InsertThresholdDefinition(JobID, CategoryName, Parameter1, Parameter2, true, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");
            }
            else
            {
                CategoryName = "CPU";
                Parameter1 = DropDownListCPUUsagePercent.SelectedItem.Value.ToString();
                Parameter2 = DropDownListCPUUsageMinute.SelectedItem.Value.ToString();
                PullData_Interval_Hour = 0;
                InsertThresholdDefinition(JobID, CategoryName, Parameter1, Parameter2, false, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");

            }
            // Parameter2 is reset before each category that sets only Parameter1, so that
            // "NOT_REQUIRED" is stored instead of the previous category's value.
            Parameter2 = "NOT_REQUIRED";
            if (CheckBoxDiskDriveCheck.Checked == true)
            {
                CategoryName = "DISKDRIVE";
                Parameter1 = DropDownListDriveSpace.SelectedItem.Value.ToString();
                // Pull intervals are assigned per category here, but the UPDATE path does not
                // store them.
                PullData_Interval_Hour = 4;
                InsertThresholdDefinition(JobID, CategoryName, Parameter1, Parameter2, true, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");
            }
            else
            {
                CategoryName = "DISKDRIVE";
                Parameter1 = DropDownListDriveSpace.SelectedItem.Value.ToString();
                PullData_Interval_Hour = 4;
                InsertThresholdDefinition(JobID, CategoryName, Parameter1, Parameter2, false, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");


            }
            Parameter2 = "NOT_REQUIRED";
            if (CheckBoxRAMCheck.Checked == true)
            {
                CategoryName = "RAM";
                Parameter1 = DropDownListRAMUsesPercent.SelectedItem.Value.ToString();
                Parameter2 = DropDownListRAMHr.SelectedItem.Value.ToString();
                PullData_Interval_Hour = 0;
                InsertThresholdDefinition(JobID, CategoryName, Parameter1, Parameter2, true, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");

            }
            else
            {
                CategoryName = "RAM";
                Parameter1 = DropDownListRAMUsesPercent.SelectedItem.Value.ToString();
                Parameter2 = DropDownListRAMHr.SelectedItem.Value.ToString();
                PullData_Interval_Hour = 0;
                InsertThresholdDefinition(JobID, CategoryName, Parameter1, Parameter2, false, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");

            }
            Parameter2 = "NOT_REQUIRED";
            if (CheckBoxSQLLogCheck.Checked == true)
            {
                CategoryName = "SQLLOGERROR";
                Parameter1 = DropDownListSQLLogMinute.SelectedItem.Value.ToString();
                PullData_Interval_Hour = 0;
                InsertThresholdDefinition(JobID, CategoryName, Parameter1, Parameter2, true, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");

            }
            else
            {
                CategoryName = "SQLLOGERROR";
                Parameter1 = DropDownListSQLLogMinute.SelectedItem.Value.ToString();
                PullData_Interval_Hour = 0;
                InsertThresholdDefinition(JobID, CategoryName, Parameter1, Parameter2, false, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");
            }
            Parameter2 = "NOT_REQUIRED";

            // Checked MDF alerts store the selected databases as a bracketed list in Parameter1
            // and the size threshold text in Parameter2.
            if (CheckBoxDBMdfSizeCheck.Checked == true)
            {
                CategoryName = "MDFSIZE";

                string SelectedValues = "";
                try
                {
                    foreach (System.Web.UI.WebControls.ListItem item in ListBoxListDB_MdfSizeCheck.Items)
                    {
                        if (item.Selected == true)
                        {
                            // Each selected name is wrapped in brackets and followed by a comma.
                            // Selecting db1 and db2 builds "[db1],[db2],".
                            SelectedValues = SelectedValues + "[" + item.Value + "],";
                        }
                    }
                    // The final comma is removed only when something was selected. "[db1],[db2],"
                    // becomes "[db1],[db2]", and with no selection Parameter1 stays "".
                    if(SelectedValues.Length>0)
                    SelectedValues = SelectedValues.Substring(0, SelectedValues.Length - 1);

                    CategoryName = "MDFSIZE";
                    Parameter1 = SelectedValues.ToString();
                    Parameter2 = TxtMDFSIZE.Text.ToString();
                    PullData_Interval_Hour = 4;
                    // Exceptions from building the list or from the call are swallowed by the
                    // empty catch below, and the method goes on to the next category. The call
                    // itself reports database errors through its own alert.
                    InsertThresholdDefinition(JobID, CategoryName, Parameter1, Parameter2, true, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");
                }
                catch (Exception ex)
                {

                }



            }
            else
            {
                try
                {
                    CategoryName = "MDFSIZE";
                    // When unchecked, Parameter1 is ListBox.SelectedValue: the value of the first
                    // selected item, without brackets, or "" if none is selected. With db1 and db2
                    // selected only "db1" is stored.
                    Parameter1 = ListBoxListDB_MdfSizeCheck.SelectedValue.ToString();
                    Parameter2 = TxtMDFSIZE.Text.ToString();
                    PullData_Interval_Hour = 4;
                    InsertThresholdDefinition(JobID, CategoryName, Parameter1, Parameter2, false, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");
                }
                catch (Exception ex)
                {

                }

            }
            Parameter2 = "NOT_REQUIRED";
            // The log-file size category follows the same two branches as MDF, using the LDF list
            // and TxtLDFSize.
            if (CheckBoxLogFileSizeCheck.Checked == true)
            {
                CategoryName = "LDFSIZE";
                string SelectedValues = "";
                try
                {
                    foreach (System.Web.UI.WebControls.ListItem item in ListBoxListDB_LdfCheck.Items)
                    {
                        if (item.Selected == true)
                        {
                            SelectedValues = SelectedValues + "[" + item.Value + "],";
                        }
                    }

                    if (SelectedValues.Length > 0)
                    SelectedValues = SelectedValues.Substring(0, SelectedValues.Length - 1);



                    CategoryName = "LDFSIZE";
                    Parameter1 = SelectedValues.ToString();
                    Parameter2 = TxtLDFSize.Text.ToString();
                    PullData_Interval_Hour = 4;
                    InsertThresholdDefinition(JobID, CategoryName, Parameter1, Parameter2, true, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");
                }
                catch (Exception ex)
                {

                }

            }
            else
            {
                try
                {
                    CategoryName = "LDFSIZE";
                    // As in the MDF case, the unchecked branch keeps only the first selected
                    // database name.
                    Parameter1 = ListBoxListDB_LdfCheck.SelectedValue.ToString();
                    Parameter2 = TxtLDFSize.Text.ToString();
                    PullData_Interval_Hour = 4;
                    InsertThresholdDefinition(JobID, CategoryName, Parameter1, Parameter2, false, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");
                }
                catch (Exception ex)
                {

                }

            }
            Parameter2 = "NOT_REQUIRED";
            // Connectivity has no parameters: Parameter1 is "" and Parameter2 is the reset
            // "NOT_REQUIRED"; only the flag changes.
            if (CheckBoxConnection.Checked == true)
            {
                CategoryName = "CONNECTIVITY";
                Parameter1 = "";
                PullData_Interval_Hour = 0;
                InsertThresholdDefinition(JobID, CategoryName, Parameter1, Parameter2, true, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");
            }
            else
            {
                CategoryName = "CONNECTIVITY";
                Parameter1 = "";
                PullData_Interval_Hour = 0;
                InsertThresholdDefinition(JobID, CategoryName, Parameter1, Parameter2, false, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");
            }

            //Dead Lock

            if (CheckBox_Deadlock.Checked == true)
            {
                CategoryName = "DEADLOCK_BLOCKING";
                Parameter1 = "";
                PullData_Interval_Hour = 5;
                // The blocking threshold text goes straight into Parameter2. ConnectButton_Click
                // reads it back into TextBox_BlockThreshold from the same column.
                InsertThresholdDefinition(JobID, CategoryName, Parameter1, TextBox_BlockThreshold.Text.ToString(), true, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");
            }
            else
            {
                CategoryName = "DEADLOCK_BLOCKING";
                Parameter1 = "";
                PullData_Interval_Hour = 5;
                InsertThresholdDefinition(JobID, CategoryName, Parameter1, TextBox_BlockThreshold.Text.ToString(), false, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");
            }


            // DB Storage Analysis

            string StorageAry = "";
            // Storage monitoring builds the same bracketed list in both branches and always stores
            // Parameter2 as "NOT_REQUIRED".
            if (CheckBoxStorageAnalysis.Checked == true)
            {
                try
                {
                    foreach (System.Web.UI.WebControls.ListItem item in ListBoxDBTocheckForStorageDetails.Items)
                    {
                        if (item.Selected == true)
                        {
                            StorageAry = StorageAry + "[" + item.Value + "],";
                        }
                    }
                    if (StorageAry.Length > 0)
                    StorageAry = StorageAry.Substring(0, StorageAry.Length - 1);

                    CategoryName = "DBSTORAGEMONITORING";


                    PullData_Interval_Hour = 4;

                          CategoryName = "DBSTORAGEMONITORING";
                          Parameter1 = StorageAry.ToString();
                          Parameter2 = "NOT_REQUIRED";
                          PullData_Interval_Hour = 4;
                          InsertThresholdDefinition(JobID, CategoryName, Parameter1, Parameter2, true, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");
                }
                catch (Exception ex)
                {

                }


            }
            else
            {
                // The unchecked branch stores the full selected list too, unlike the MDF and LDF
                // categories, so the selection is kept while the alert is off.
                try
                {
                    foreach (System.Web.UI.WebControls.ListItem item in ListBoxDBTocheckForStorageDetails.Items)
                    {
                        if (item.Selected == true)
                        {
                            StorageAry = StorageAry + "[" + item.Value + "],";
                        }
                    }
                    if(StorageAry.Length > 0)
                    StorageAry = StorageAry.Substring(0, StorageAry.Length - 1);

                    CategoryName = "DBSTORAGEMONITORING";
                    Parameter1 = StorageAry.ToString();
                    Parameter2 = "NOT_REQUIRED";
                    PullData_Interval_Hour = 4;
                    InsertThresholdDefinition(JobID, CategoryName, Parameter1, Parameter2, false, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");

                }
                catch (Exception ex)
                {

                }


            }


            // Full BackUp
            string BackUpFull = "";
            // Full-backup alerts store the selected databases in Parameter1 and the chosen age
            // from DropDownList_FullBakNdays in Parameter2.
            if (CheckBoxFullBakup.Checked == true)
            {
                try
                {
                    foreach (System.Web.UI.WebControls.ListItem item in ListBox_FullBak_DB.Items)
                    {
                        if (item.Selected == true)
                        {
                            BackUpFull = BackUpFull + "[" + item.Value + "],";
                        }
                    }
                    if (BackUpFull.Length > 0)
                    BackUpFull = BackUpFull.Substring(0, BackUpFull.Length - 1);


                    PullData_Interval_Hour = 1;


                    CategoryName = "FULL_BACKUP_MISSING_ALERT_ONLY";
                    Parameter1 = BackUpFull.ToString();
                    // SelectedItem.Value comes from the 1-29 list filled on first load. It is
                    // stored as text and selected again on the next Connect.
                    Parameter2 = DropDownList_FullBakNdays.SelectedItem.Value.ToString();
                        InsertThresholdDefinition(JobID, CategoryName, Parameter1, Parameter2, true, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");
                }
                catch (Exception ex)
                {

                }
            }
            else
            {
                try
                {
                    foreach (System.Web.UI.WebControls.ListItem item in ListBox_FullBak_DB.Items)
                    {
                        if (item.Selected == true)
                        {
                            BackUpFull = BackUpFull + "[" + item.Value + "],";
                        }
                    }
                    if(BackUpFull.Length >0)
                        BackUpFull = BackUpFull.Substring(0, BackUpFull.Length - 1);

                    CategoryName = "FULL_BACKUP_MISSING_ALERT_ONLY";
                    Parameter1 = BackUpFull.ToString();
                    Parameter2 = DropDownList_FullBakNdays.SelectedItem.Value.ToString();
                    PullData_Interval_Hour = 1;

                        InsertThresholdDefinition(JobID, CategoryName, Parameter1, Parameter2, false, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");

                }
                catch (Exception ex)
                {

                }


            }


            //Diff
            BackUpFull = "";
            // The skip list is built before the checkbox branch because both branches store it.
            // Values are joined without brackets, so choosing items with values A and B builds
            // "A,B," and then "A,B".
            string BackUpFull_Indexcorr = "";

            foreach (System.Web.UI.WebControls.ListItem item in DropDownListExcludeDiffDay.Items)
            {
                if (item.Selected == true)
                {
                   BackUpFull_Indexcorr = BackUpFull_Indexcorr + item.Value + ",";
                }
            }
            // The trailing comma is removed only when the string is longer than one character. A
            // lone selected item with an empty value would leave just ",".
            if (BackUpFull_Indexcorr.Length > 1)
            BackUpFull_Indexcorr = BackUpFull_Indexcorr.Substring(0, BackUpFull_Indexcorr.Length - 1);

            
            // Differential backups store the database list and hours like the full-backup case,
            // and then store the skip list in a second, separate update.
            if (CheckBoxDiffBakup.Checked == true)
            {
                try
                {
                    foreach (System.Web.UI.WebControls.ListItem item in ListBox_Diff_Back_DB.Items)
                    {
                        if (item.Selected == true)
                        {
                            BackUpFull = BackUpFull + "[" + item.Value + "],";
                        }
                    }
                    if (BackUpFull.Length > 0)
                    BackUpFull = BackUpFull.Substring(0, BackUpFull.Length - 1);


                    PullData_Interval_Hour = 8;


                    CategoryName = "DIFF_BACKUP_MISSING_ALERT_ONLY";
                    Parameter1 = BackUpFull.ToString();
                    Parameter2 = DropDownList_DiffBakNhour.SelectedItem.Value.ToString();
                        InsertThresholdDefinition(JobID, CategoryName, Parameter1, Parameter2, true, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");

                        // The skip list is written after the category update by its own
                        // transaction. If the first call fails, the skip list is still written,
                        // because InsertThresholdDefinition reports its error instead of throwing.
                        UpdateThresholdDef_Skip_Days_To_Notify(JobID, CategoryName.ToString(), BackUpFull_Indexcorr.ToString());
                       
                }
                catch (Exception ex)
                {

                }
            }
            else
            {
                try
                {
                    foreach (System.Web.UI.WebControls.ListItem item in ListBox_Diff_Back_DB.Items)
                    {
                        if (item.Selected == true)
                        {
                            BackUpFull = BackUpFull + "[" + item.Value + "],";
                        }
                    }
                    if (BackUpFull.Length > 0)
                        BackUpFull = BackUpFull.Substring(0, BackUpFull.Length - 1);

                    CategoryName = "DIFF_BACKUP_MISSING_ALERT_ONLY";
                    Parameter1 = BackUpFull.ToString();
                    Parameter2 = DropDownList_DiffBakNhour.SelectedItem.Value.ToString();
                    PullData_Interval_Hour = 8;
                        InsertThresholdDefinition(JobID, CategoryName, Parameter1, Parameter2, false, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");
                        // The unchecked branch writes the skip list as well, so it is kept while
                        // the alert is off.
                        UpdateThresholdDef_Skip_Days_To_Notify(JobID, CategoryName.ToString(), BackUpFull_Indexcorr.ToString());

                    }
                catch (Exception ex)
                {

                }


            }

            // Log

                BackUpFull = "";
                // Log-backup alerts store the selected databases and the chosen hours from the
                // 5-120 list, with the same list building as the other backup categories.
                if (CheckBoxLogBakup.Checked == true)
                {
                    try
                    {
                        foreach (System.Web.UI.WebControls.ListItem item in ListBox_Log_Back_DB.Items)
                        {
                            if (item.Selected == true)
                            {
                                BackUpFull = BackUpFull + "[" + item.Value + "],";
                            }
                        }
                        if (BackUpFull.Length > 0)
                        BackUpFull = BackUpFull.Substring(0, BackUpFull.Length - 1);


                        PullData_Interval_Hour = 4;

                    CategoryName = "LOG_BACKUP_MISSING_ALERT_ONLY";
                    Parameter1 = BackUpFull.ToString();
                    Parameter2 = DropDownList_Log_BakNhour.SelectedItem.Value.ToString();
                        InsertThresholdDefinition(JobID, CategoryName, Parameter1, Parameter2, true, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");
                    }
                    catch (Exception ex)
                    {

                    }
                }
                else
                {
                    try
                    {
                        foreach (System.Web.UI.WebControls.ListItem item in ListBox_Log_Back_DB.Items)
                        {
                            if (item.Selected == true)
                            {
                                BackUpFull = BackUpFull + "[" + item.Value + "],";
                            }
                        }
                    if(BackUpFull.Length > 0)
                        BackUpFull = BackUpFull.Substring(0, BackUpFull.Length - 1);

                    CategoryName = "LOG_BACKUP_MISSING_ALERT_ONLY";
                    Parameter1 = BackUpFull.ToString();
                        Parameter2 = DropDownList_Log_BakNhour.SelectedItem.Value.ToString();
                        PullData_Interval_Hour = 4;

                    InsertThresholdDefinition(JobID, CategoryName, Parameter1, Parameter2, false, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");
                }
                    catch (Exception ex)
                    {

                    }
                }

            //Skip Offline db
            BackUpFull = "";
            // The offline-database category stores the selected names in Parameter1 and a fixed
            // "20" in Parameter2 in both branches.
            if (ChkBxExcludeAlertForOfflineDB.Checked == true)
                {
                    try
                    {
                        foreach (System.Web.UI.WebControls.ListItem item in ListBoxExcldForOfflineDB.Items)
                        {
                            if (item.Selected == true)
                            {
                                BackUpFull = BackUpFull + "[" + item.Value + "],";
                            }
                        }
                        if (BackUpFull.Length > 0)
                        BackUpFull = BackUpFull.Substring(0, BackUpFull.Length - 1);


                        PullData_Interval_Hour = 20;


                    CategoryName = "OFFLINE_DB";
                    Parameter1 = BackUpFull.ToString();
                    // Parameter2 is fixed text here rather than a form value, so editing the form
                    // cannot change it.
                    Parameter2 = "20";
                    InsertThresholdDefinition(JobID, CategoryName, Parameter1, Parameter2, true, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");
                    }
                    catch (Exception ex)
                    {

                    }
                }
                else
                {
                    try
                    {
                        foreach (System.Web.UI.WebControls.ListItem item in ListBoxExcldForOfflineDB.Items)
                        {
                            if (item.Selected == true)
                            {
                                BackUpFull = BackUpFull + "[" + item.Value + "],";
                            }
                        }
                    if(BackUpFull.Length > 0)
                        BackUpFull = BackUpFull.Substring(0, BackUpFull.Length - 1);

                     CategoryName = "OFFLINE_DB";
                     Parameter1 = BackUpFull.ToString();
                    Parameter2 = Parameter2 = "20";
                    PullData_Interval_Hour = 20;
                    InsertThresholdDefinition(JobID, CategoryName, Parameter1, Parameter2, false, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");
                    }
                    catch (Exception ex)
                    {

                    }
                }


            //Skip Agent Job
            string AgentJob_List = "";
            // Agent job names are joined with commas but without brackets.
            // GetSelectedDBName_fromSQLPlanner strips only brackets and splits on commas, so it
            // reads both formats back the same way.
            if (CheckBoxExcldAlertForAgentJob.Checked == true)
            {
                try
                {
                    foreach (System.Web.UI.WebControls.ListItem item in ListBoxExcldAlertForAgentJob.Items)
                    {
                        if (item.Selected == true)
                        {
                            AgentJob_List = AgentJob_List + item.Value + ",";
                        }
                    }
                    if (AgentJob_List.Length > 0)
                    AgentJob_List = AgentJob_List.Substring(0, AgentJob_List.Length - 1);

                    PullData_Interval_Hour = 2;

                    CategoryName = "AGENT_JOB_STATS";
                    Parameter1 = AgentJob_List.ToString();
                    Parameter2 = "NOT_REQUIRED";
                        InsertThresholdDefinition(JobID, CategoryName, Parameter1, Parameter2, true, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");
                }
                catch (Exception ex)
                {

                }
            }
            else
            {
                try
                {
                    foreach (System.Web.UI.WebControls.ListItem item in ListBoxExcldAlertForAgentJob.Items)
                    {
                        if (item.Selected == true)
                        {
                            AgentJob_List = AgentJob_List + item.Value + ",";
                        }
                    }
                    if (AgentJob_List.Length > 0)
                    AgentJob_List = AgentJob_List.Substring(0, AgentJob_List.Length - 1);

                    CategoryName = "AGENT_JOB_STATS";
                    Parameter1 = AgentJob_List.ToString();
                    Parameter2 = "NOT_REQUIRED";
                    PullData_Interval_Hour = 2;

                        InsertThresholdDefinition(JobID, CategoryName, Parameter1, Parameter2, false, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");
                }
                    catch (Exception ex)
                    {

                    }
                }

            //Database I/O Latency
            if (CheckBox_DATABASE_IO_LATENCY.Checked == true)
            {
                // The remaining categories have no form fields: they store fixed Parameter1 text,
                // an empty Parameter2, and the checkbox state. The interval argument is whatever
                // the agent-job block left, and the UPDATE path ignores it.
                InsertThresholdDefinition(JobID, "DATABASE_IO_LATENCY", "", "", true, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");

            }
            else
            {
                InsertThresholdDefinition(JobID, "DATABASE_IO_LATENCY", "", "", false, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");

            }

            //IO takin longer than 15 seconds
            if (CheckBox_IO_TAKING_LONGER_THAN_15_SEC.Checked == true)
            {
                // The fixed Parameter1 values written from here on are overwritten on every save,
                // so any other value stored for these categories does not survive a save from this
                // page.
                InsertThresholdDefinition(JobID, "IO_TAKING_LONGER_THAN_15_SECONDS", "30", "", true, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");

            }
            else
            {
                InsertThresholdDefinition(JobID, "IO_TAKING_LONGER_THAN_15_SECONDS", "30", "", false, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");
            }

            //Corruption err
            if (CheckBox_CORRUPTION_ERROR.Checked == true)
            {
                InsertThresholdDefinition(JobID, "CORRUPTION ERROR", "60", "", true, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");

            }
            else
            {
                InsertThresholdDefinition(JobID, "CORRUPTION ERROR", "60", "", false, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");
            }

            //Os_err
            if (CheckBox_Os_err.Checked == true)
            {
                InsertThresholdDefinition(JobID, "OPERATING SYSTEM ERROR", "60", "", true, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");

            }
            else
            {
                InsertThresholdDefinition(JobID, "OPERATING SYSTEM ERROR", "60", "", false, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");
            }

            //Fatal_Err
            if (CheckBox_Fatal_Err.Checked == true)
            {
                InsertThresholdDefinition(JobID, "FATAL ERROR", "60", "", true, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");

            }
            else
            {
                InsertThresholdDefinition(JobID, "FATAL ERROR", "60", "", false, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");
            }

            //Severe_Err
            if (CheckBox_Severe_Err.Checked == true)
            {
                InsertThresholdDefinition(JobID, "SEVERE ERROR", "60", "", true, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");

            }
            else
            {
                InsertThresholdDefinition(JobID, "SEVERE ERROR", "60", "", false, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");
            }

            //MEMORY_PRESSURE
            if (CheckBox_MEMORY_PRESSURE.Checked == true)
            {
                InsertThresholdDefinition(JobID, "MEMORY PRESSURE", "120", "", true, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");

            }
            else
            {
                InsertThresholdDefinition(JobID, "MEMORY PRESSURE", "120", "", false, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");
            }

            //INVALID_LOGIN
            if (CheckBox_INVALID_LOGIN.Checked == true)
            {
                InsertThresholdDefinition(JobID, "INVALID_LOGIN", "300", "", true, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");

            }
            else
            {
                InsertThresholdDefinition(JobID, "INVALID_LOGIN", "300", "", false, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");
            }


            //SERVER_REBOOTED
            if (CheckBox_SERVER_REBOOTED.Checked == true)
            {
                InsertThresholdDefinition(JobID, "SERVER_REBOOTED", "10", "", true, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");

            }
            else
            {
                InsertThresholdDefinition(JobID, "SERVER_REBOOTED", "10", "", false, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");
            }


            //ALWAYSON_SECONDARY_LAG_DELAY
            if (CheckBox_AO_SEC_LAG_DELAY.Checked == true)
            {
                InsertThresholdDefinition(JobID, "ALWAYSON_SECONDARY_LAG_DELAY", "60", "", true, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");

            }
            else
            {
                InsertThresholdDefinition(JobID, "ALWAYSON_SECONDARY_LAG_DELAY", "60", "", false, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");
            }


            //SQL_SERVER_FAILOVER
            if (CheckBox_SQL_SERVER_FAILOVER.Checked == true)
            {
                InsertThresholdDefinition(JobID, "SQL_SERVER_FAILOVER", "10", "", true, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");

            }
            else
            {
                InsertThresholdDefinition(JobID, "SQL_SERVER_FAILOVER", "10", "", false, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");
            }

            //Check AO alert 
            if (CheckBox_AO_Suspended_DueTo_Reasons.Checked == true)
            {
                InsertThresholdDefinition(JobID, "AO_SUSPENDED_FROM_REASONS", "60", "", true, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");

            }
            else
            {
                InsertThresholdDefinition(JobID, "AO_SUSPENDED_FROM_REASONS", "60", "", false, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");
            }

            //Check AO alert MISSING_LOG_BLOCK_IN_ALWAYSON_DB
            if (CheckBox_Missing_Log_Block_AO.Checked == true)
            {
                InsertThresholdDefinition(JobID, "MISSING LOG BLOCK IN ALWAYS ON DB", "60", "", true, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");

            }
            else
            {
                InsertThresholdDefinition(JobID, "MISSING LOG BLOCK IN ALWAYS ON DB", "60", "", false, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime, "UPDATE");
            }

            // The chosen minute interval is written to ScheduleDetailMaster.Frequency and passed
            // to schtasks as /mo.
            string TimeInterval = DropDownListFrequency.SelectedItem.Value.ToString();


            if (TimeInterval != "0")
            {

                string process_Name = "";
                // The existing task name comes from the newest data-pull schedule of the job. The
                // task is deleted and re-created under this same name.
                string SchName = get_schedule_job_name(JobID);
                string AppPath = WebConfigurationManager.AppSettings["ConsoleApplicationPath"];
                string JID = JobID.ToString();
                DateTime dtCurrTime = System.DateTime.Now;
                // schtasks /st takes a 24-hour start time, so the task starts from the moment of
                // the save.
                string Time_24hr = dtCurrTime.ToString("HH:mm:ss");
                DateTime dt = System.DateTime.Now.Date;
                string CurrDt = dt.ToShortDateString();

                using (SqlConnection conn = new SqlConnection(connection_string_sqlplanner))
                {

                    if (conn.State == ConnectionState.Closed)
                        conn.Open();
                    try
                    {
                        // This update is not in a transaction with the task changes. If the
                        // schtasks steps fail afterwards, the new frequency is stored anyway.
                        using (SqlCommand cmd = new SqlCommand(" update [ScheduleDetailMaster] set [Frequency]= @Frequency " +
                                                               "where jobid = @JobID ", conn))
                        {
                            cmd.Parameters.AddWithValue("@Frequency", TimeInterval);
                            cmd.Parameters.AddWithValue("@JobID", JobID);

                            cmd.CommandType = CommandType.Text;
                            cmd.ExecuteNonQuery();
                            cmd.Dispose();
                        }

                        // The running instance is stopped and the task deleted before it is
                        // re-created, with half-second pauses between steps so each step can
                        // finish before the next one starts.
                        SchedulerCommand.Schedule_StopRunningJob(SchName.ToString());
                        System.Threading.Thread.Sleep(500);
                        SchedulerCommand.Schedule_DeleteJob(SchName.ToString());

                        System.Threading.Thread.Sleep(500);

                        // Builds the schtasks arguments for a task run as SYSTEM every
                        // TimeInterval minutes. With interval 5, start 14:03:10, task name S,
                        // console path P and job J, the text is /create /sc minute /ru SYSTEM /mo
                        // 5 /st 14:03:10 /tn "S" /tr "\"P\"J".
                        process_Name = "/create /sc minute /ru SYSTEM /mo " + TimeInterval.ToString() + " /st " + Time_24hr.ToString() + " " +
                       "/tn \"" + SchName.ToString() + "\" /tr \"\\\"" + AppPath.ToString() + "\\\"" + JID.ToString() + "\"";


                        // For Windows and integrated directory logins the task runs as the entered
                        // account instead of SYSTEM. The user name and password are quoted with
                        // QuoteArgument so that spaces or quotes stay inside one argument.
                        if (DropDownList_AuthType.SelectedValue.ToString() == "Windows Authentication" || 
                            DropDownList_AuthType.SelectedValue.ToString() == "Azure Active Directory - Integrated")
                        {
                            process_Name = "/create /sc minute /ru " + QuoteArgument(ViewState["UserID"].ToString()) + " /rp " + QuoteArgument(ViewState["Password"].ToString()) + " " +
                                       "/mo " + TimeInterval.ToString() + " /st " + Time_24hr.ToString() + " " +
                                        "/tn \"" + SchName.ToString() + "\" /tr \"\\\"" + AppPath.ToString() + "\\\"" + JID.ToString() + "\"";

                        }

                        // UseShellExecute with the runas verb asks Windows to start schtasks
                        // elevated. CreateNoWindow has no effect when UseShellExecute is true.
                        Process p = new Process();
                        p.StartInfo.UseShellExecute = true;
                        p.StartInfo.FileName = "schtasks.exe";
                        p.StartInfo.Verb = "runas";
                        p.StartInfo.Arguments = process_Name;
                        p.StartInfo.CreateNoWindow = true;
                        // The process is started but not waited for, and its exit code is not
                        // checked. A schtasks failure therefore shows neither an alert nor a log
                        // entry.
                        p.Start();


                    }
                    catch (Exception ex)
                    {
                        var js = new System.Web.Script.Serialization.JavaScriptSerializer();
                        var message = js.Serialize(ex.Message.ToString());
                        string script = string.Format("alert({0});", message);
                        ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);
                    }
                    finally
                    {
                        if (conn.State == ConnectionState.Open)
                        {
                            conn.Close();
                            conn.Dispose();
                        }
                    }
                }
            }
                


            // Holds the reply of the last event-session batch, and it appears in the final alert.
            // If no managed database is processed, the alert shows this literal text.
            string UserName = "Select 'SUCCESS' ";

            string MSSQLEngine = CommonMethods.get_scalar_value_for_application(JobID, "SQL_HOSTED_OSTYPE", "");
            // Long exec plans need to be done for DBs in azure part.
            if (MSSQLEngine.ToString() == "SQL Database (ManagedDB)")
            {
                // The T-SQL batch drops any existing database-scoped session named
                // SQLPlanner_long_queries and creates it again. The session captures RPC, batch
                // and statement completions running longer than 2,000,000 microseconds (2 seconds)
                // with CPU time over 100, into a ring buffer of 300 events, and then starts it.
                // The batch returns 'SUCCESS' or the caught error message.
                string CreateExEv = "BEGIN " +
                                   "declare @msg nvarchar(1000) = ''  " +
                                   " begin try " +
                                   " IF EXISTS(SELECT name FROM sys.database_event_sessions WHERE name = 'SQLPlanner_long_queries') " +
                                   " begin " +
                                   "DROP EVENT SESSION SQLPlanner_long_queries ON Database; " +
                                  "end  " +
                                  "CREATE EVENT SESSION [SQLPlanner_long_queries] ON DATABASE  " +
                                  "ADD EVENT sqlserver.rpc_completed (SET collect_statement = (1)     " +
                                     "ACTION (sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name, sqlserver.plan_handle, sqlserver.session_id, sqlserver.sql_text, sqlserver.transaction_id, sqlserver.transaction_sequence, sqlserver.tsql_stack, sqlserver.username)   " +
                                    " WHERE([package0].[greater_than_uint64] ([duration], (2000000)) and [result] = (2) AND [package0].[greater_than_uint64] ([logical_reads],(0)) AND" +
                                     "[package0].[greater_than_uint64]([cpu_time],(100))   AND [package0].[equal_boolean]([sqlserver].[is_system],(0)))), " +
                                "ADD EVENT sqlserver.sql_batch_completed (   " +
                                   " ACTION(sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name, sqlserver.plan_handle, sqlserver.session_id, sqlserver.sql_text, sqlserver.transaction_id, sqlserver.transaction_sequence, sqlserver.tsql_stack, sqlserver.username)     " +
                                    "WHERE([duration] > (2000000) AND [cpu_time] > (100) AND" +
                                    "[package0].[equal_boolean]([sqlserver].[is_system], (0)))), " +
                               "ADD EVENT sqlserver.sql_statement_completed (   " +
                               " ACTION(sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name, sqlserver.plan_handle, sqlserver.session_id, sqlserver.sql_text, sqlserver.transaction_id, sqlserver.transaction_sequence, sqlserver.tsql_stack, sqlserver.username)     " +
                               "WHERE([package0].[greater_than_int64]([duration], (2000000)) AND ([package0].[greater_than_uint64]([cpu_time],(100)) AND" +
                               "[package0].[greater_than_uint64]([logical_reads],(0))  ) AND [sqlserver].[is_system] = (0)))  " +
                              "ADD TARGET package0.ring_buffer(SET max_events_limit = (300), max_memory = (31040)) " +
                                "WITH(MAX_MEMORY = 4096 KB, EVENT_RETENTION_MODE = ALLOW_SINGLE_EVENT_LOSS, " +
                                    "MAX_DISPATCH_LATENCY = 10 SECONDS, MAX_EVENT_SIZE = 0 KB, MEMORY_PARTITION_MODE = NONE, TRACK_CAUSALITY = OFF, STARTUP_STATE = ON) " +
                                " ALTER EVENT SESSION [SQLPlanner_long_queries] ON Database STATE = START;  " +
                                 "set @msg = 'SUCCESS'  " +
                                    "select @msg  " +
                                     " End try" +
                                    " begin catch " +
                                    "select @msg = error_message() " +
                                     " select @msg " +
                                     "   end catch" +
                                     "       END ";

               
                // Each selected managed database gets its own connection, because the session is
                // scoped to a single database. A failure in one database is logged and the loop
                // moves on to the next.
                foreach (ListItem item in this.ListBox_AzureSQLDBList.Items)
                {
                    try
                    {
                        if (item.Selected)
                        {

                            
                            // The database name goes through ViewState so that the connection
                            // string and the log lines below use the same value.
                            ViewState["DBtoConnect_Create_ExEv"] = item.Value;

                            // Uses the server, login and password captured at the last Connect,
                            // but connects to the current database of the loop instead of the
                            // default database.
                            string exEvConnString = CommonMethods.get_specific_sql_auth_conn_string(DropDownList_AuthType.SelectedValue.ToString(),
                                ViewState["ServerName"].ToString(), ViewState["DBtoConnect_Create_ExEv"].ToString(),
                                ViewState["UserID"].ToString(), ViewState["Password"].ToString());

                            using (SqlConnection conn2 = new SqlConnection(exEvConnString))
                            {

                                if (conn2.State == ConnectionState.Closed)
                                    conn2.Open();
                                try
                                {
                                    using (SqlCommand cmd = new SqlCommand(CreateExEv.ToString(), conn2))
                                    {


                                        cmd.CommandType = CommandType.Text;
                                        // ExecuteScalar returns the @msg result, which is
                                        // 'SUCCESS' or the server's error text. Errors are caught
                                        // inside the batch, so they come back as text here rather
                                        // than as an exception.
                                        UserName = System.Convert.ToString(cmd.ExecuteScalar());
                                        cmd.Dispose();
                                        conn2.Dispose();
                                        conn2.Close();
                                    }

                                    // A success line naming the job and the database is appended
                                    // to the log file. An error text returned by the batch is
                                    // still logged as this success line.
                                    LogWriter.LogWrite("\r \n" + DateTime.Now + " MONITOR_LONGQUERIES , id as - " +
                                                                                         JobID.ToString() + ", DB name - " + ViewState["DBtoConnect_Create_ExEv"].ToString(),
                                                                                           Path);
                                }
                                catch (Exception Ex)
                                {
                                    // Failures while running the batch, such as a timeout or lost
                                    // connection, are logged with the database name, and the loop
                                    // continues.
                                    LogWriter.LogWrite("\r \n" + DateTime.Now + " MONITOR_LONGQUERIES creation had error , " +
                                                                                         Ex.Message.ToString() + ", DB name - " + ViewState["DBtoConnect_Create_ExEv"].ToString(),
                                                                                           Path);

                                }


                                if (conn2.State == ConnectionState.Open)
                                {
                                    conn2.Close();
                                }
                            }

                        } //end if
                    }  //end try
                    catch (Exception ex)
                    {
                        // Catches failures of the connection string or the connection open for
                        // this database, and logs them under the item's value.
                        LogWriter.LogWrite("\r \n" + DateTime.Now + " MONITOR_LONGQUERIES ex ev on azure db creation had error , " +
                                                                                        ex.Message.ToString() + ", DB name - " + item.Value.ToString(),
                                                                                              Path);

                    }
                } //end foreach

            }




            // The confirmation names the server and appends the last event-session reply. It is
            // shown even when some category or schedule steps reported or logged errors.
            var jsDone = new System.Web.Script.Serialization.JavaScriptSerializer();
            var messageDone = jsDone.Serialize("Alert & Monitor Plan on Server -" + ViewState["ServerName"].ToString() + " updated. Details - " + UserName.ToString());
            string scriptDone = string.Format("alert({0});", messageDone);
            ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", scriptDone, true);

        }

        /// <summary>
        /// Resets the job text fields and the password, hides the data-pull panel, and empties
        /// three database lists and the SQL log minute list.
        /// </summary>
        private void ClearForm()
        {
            txtbx_JobName.Text = "";
            txtbx_JobDescription.Text = "";
            ServerNametxtbox.Text = "";
            UserIDTextBox.Text = "";
            PasswordTextBox.Text = "";
            PanelCheckDataPullAvailable.Visible = false;

            TextBoxEmailAddress.Text = "";

            ListBoxDBTocheckForStorageDetails.Items.Clear();
            ListBoxListDB_LdfCheck.Items.Clear();
            ListBoxListDB_MdfSizeCheck.Items.Clear();

            DropDownListSQLLogMinute.Items.Clear();

        }

        /// <summary>
        /// Writes one category row of AlertMe_Threshold_Definition in its own transaction. "INSERT"
        /// adds a row with every field, while "UPDATE" changes only Parameter1, Parameter2 and
        /// ThresholdRequired of the row matching JobID and CategoryName. Errors are rolled back and
        /// shown as an alert instead of being thrown.
        /// </summary>
        private void InsertThresholdDefinition(string JobID, string CategoryName, string Parameter1,
                                               string Parameter2, Boolean ThresholdRequired, string CreatedBy, 
                                               int PullData_Interval_Hour,DateTime PullData_LastPullDateTime, string ins_upd = "INSERT")
        {
            using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {

                if (conn.State == ConnectionState.Closed)
                    conn.Open();

                SqlTransaction tran = conn.BeginTransaction();
                try
                {
                    // Insert mode writes the creator, the pull interval and the last-pull time as
                    // well. It is the default when ins_upd is omitted.
                    if (ins_upd == "INSERT")
                    {
                    using (SqlCommand cmd = new SqlCommand(@" INSERT INTO AlertMe_Threshold_Definition 
                                                        (JobID,CategoryName,Parameter1 ,Parameter2, ThresholdRequired,
                                                         CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime) 
                                                        VALUES  
                                                        (@JobID,@CategoryName,@Parameter1 ,@Parameter2,@ThresholdRequired,
                                                         @CreatedBy,@PullData_Interval_Hour,@PullData_LastPullDateTime)", conn, tran))
                        {
                            cmd.Parameters.AddWithValue("@JobID", JobID);
                            cmd.Parameters.AddWithValue("@CategoryName", CategoryName);
                            cmd.Parameters.AddWithValue("@Parameter1", Parameter1);
                            cmd.Parameters.AddWithValue("@Parameter2", Parameter2);
                            cmd.Parameters.AddWithValue("@ThresholdRequired", ThresholdRequired);
                            cmd.Parameters.AddWithValue("@CreatedBy", CreatedBy);
                            cmd.Parameters.AddWithValue("@PullData_Interval_Hour", PullData_Interval_Hour);
                            cmd.Parameters.AddWithValue("@PullData_LastPullDateTime", PullData_LastPullDateTime);


                            cmd.CommandType = CommandType.Text;
                            cmd.ExecuteNonQuery();

                            // Commit follows ExecuteNonQuery, so a failed statement goes to the
                            // catch and is rolled back instead of being committed.
                            tran.Commit();
                            cmd.Dispose();
                        }
                    }


                    // Update mode affects zero rows if the job has no row for the category; no row
                    // is created in that case.
                    if (ins_upd == "UPDATE")
                    {
                        using (SqlCommand cmd = new SqlCommand("update AlertMe_Threshold_Definition set Parameter1 = @Parameter1," +
                                                               "Parameter2=@Parameter2, ThresholdRequired=@ThresholdRequired where " +
                                                               "JobID =@JobID and CategoryName = @CategoryName", conn, tran))
                        {
                            cmd.Parameters.AddWithValue("@JobID", JobID);
                            cmd.Parameters.AddWithValue("@CategoryName", CategoryName);
                            cmd.Parameters.AddWithValue("@Parameter1", Parameter1);
                            cmd.Parameters.AddWithValue("@Parameter2", Parameter2);
                            cmd.Parameters.AddWithValue("@ThresholdRequired", ThresholdRequired);

                            cmd.CommandType = CommandType.Text;
                            cmd.ExecuteNonQuery();

                            tran.Commit();
                            cmd.Dispose();
                        }
                    }



                }
                catch (Exception ex)
                {
                    // The transaction is rolled back and the error shown as an alert. Callers
                    // continue with the next category because nothing is rethrown.
                    tran.Rollback();
                    var js = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var message = js.Serialize("Could not create Alert , the command had error :-" + ex.Message.ToString());
                    string script = string.Format("alert({0});", message);
                    ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);
                }
                finally
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                        conn.Dispose();
                    }
                }
            }
        }



        private void Update_AlertFound(string JobID, DateTime JobCreatedDateTime)
        {
        }

        /// <summary>
        /// Returns either the ScheduleName or the Frequency of the newest data-pull schedule of a
        /// live job, chosen by the second argument. Any other argument value, no matching row, or
        /// an error gives "".
        /// </summary>
        protected string  get_schedule_job_name(string jobid, string Return_SchName_Frequency = "SCHEDULEJOBNAME")
        {

            string ScheduleJobName = "";
            using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {

                
                // Only data-pull schedules (IsDataPullType = 1) of non-deleted jobs are
                // considered. Ordering by CreateDateTime descending with TOP 1 picks the most
                // recent one.
                SqlCommand cmd = new SqlCommand("select top 1 J.JobID,JobName,ScheduleID,ScheduleName," +
                                                "Sch_Description,Frequency from  " +
                                                " JobMaster J with(nolock) inner join ScheduleDetailMaster S  with(nolock) on J.JobID = S.JobID " +
                                                " where J.IsDeleted = 0 and J.JobID = @JobID and S.IsDataPullType = 1 " +
                                                " order by S.CreateDateTime Desc ", conn);

                cmd.Parameters.AddWithValue("@JobID", jobid.ToString());


                try
                {
                    
                    if (conn.State == ConnectionState.Closed)
                        conn.Open();

                    cmd.CommandType = CommandType.Text;

                    // With TOP 1 the read loop runs at most once, so the last assignment inside it
                    // is the value returned.
                    SqlDataReader dr = cmd.ExecuteReader();

                    if (dr.HasRows)
                    {
                        while (dr.Read())
                        {
                            if (Return_SchName_Frequency == "SCHEDULEJOBNAME")
                            {
                                // Column 3 of the select list is ScheduleName.
                                ScheduleJobName = dr[3].ToString();
                            }
                            if (Return_SchName_Frequency == "FREQUENCY")
                            {
                                // Column 5 of the select list is Frequency. ConnectButton_Click
                                // sets it as the frequency drop-down value.
                                ScheduleJobName = dr[5].ToString();
                            }

                        }
                        dr.Close();
                    }

                }
                catch (Exception ex)
                {
                    var js = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var message = js.Serialize(ex.Message.ToString());
                    string script = string.Format("alert({0});", message);
                    ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);
                }
                finally
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                        conn.Dispose();
                    }
                }
            }

            return ScheduleJobName;
        }

        protected void CancelButton_Click(object sender, EventArgs e)
        {
            

        }

        /// <summary>
        /// Fills ListBoxExcldAlertForAgentJob with the AgentJobName column from the
        /// usp_param_AgentJob procedure on the planner database. ConnectButton_Click then matches
        /// the stored AGENT_JOB_STATS names against it.
        /// </summary>
        private void Get_All_AgentJobNames(string JobID)
        {

            // The procedure is called through a text EXEC statement, so @JobID is still bound as a
            // command parameter and paramType is fixed to AGENT_JOB_NAME.
            string query = "exec [usp_param_AgentJob] @paramType= 'AGENT_JOB_NAME' , @JobID = @JobID ";

            using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {




                if (conn.State == ConnectionState.Closed)
                    conn.Open();

                SqlCommand cmd = new SqlCommand();
                cmd.CommandText = query;
                cmd.Connection = conn;
                cmd.Parameters.AddWithValue("@JobID", JobID);

                using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                {
                    DataSet ds = new DataSet();

                    da.Fill(ds);

                    // Binding happens only when the procedure returned a result set. Otherwise the
                    // list keeps whatever items it had before.
                    if (ds.Tables.Count > 0)
                    {
                        ListBoxExcldAlertForAgentJob.DataSource = ds;
                        ListBoxExcldAlertForAgentJob.DataTextField = "AgentJobName";
                        ListBoxExcldAlertForAgentJob.DataValueField = "AgentJobName";
                        ListBoxExcldAlertForAgentJob.DataBind();


                    }
                }
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
            }
        }



    /// <summary>
    /// Stores the comma-joined skip list for one category in the
    /// Notification_postpone_HowLong_HH_MM_DD column, in its own transaction.
    /// SkipNotification_DaysNameList_fromSQLPlanner reads the same column back on Connect.
    /// </summary>
    private void UpdateThresholdDef_Skip_Days_To_Notify(string JobID, string CategoryName,  
                                                           string SkipDaysToNotify)
        {
            using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {

                if (conn.State == ConnectionState.Closed)
                    conn.Open();

                SqlTransaction tran = conn.BeginTransaction();
                try
                {
                    // Updates only an existing row for the job and category, and affects zero rows
                    // when none exists. An empty string clears the stored list.
                    using (SqlCommand cmd = new SqlCommand(@" update AlertMe_Threshold_Definition set [Notification_postpone_HowLong_HH_MM_DD] = @SkipDaysToNotify
                                                               where JobID = @JobID and CategoryName = @CategoryName ", conn, tran))
                        {
                            cmd.Parameters.AddWithValue("@JobID", JobID);
                            cmd.Parameters.AddWithValue("@CategoryName", CategoryName);
                            cmd.Parameters.AddWithValue("@SkipDaysToNotify", SkipDaysToNotify);
                            cmd.CommandType = CommandType.Text;
                            cmd.ExecuteNonQuery();

                            tran.Commit();
                            cmd.Dispose();
                        }
                }
                catch (Exception ex)
                {
                    tran.Rollback();
                    var js = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var message = js.Serialize("Could not create Alert , the command had error :-" + ex.Message.ToString());
                    string script = string.Format("alert({0});", message);
                    ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);
                }
                finally
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                        conn.Dispose();
                    }
                }
            }

            }


        /// <summary>
        /// Adapts the form to the hosting type. For a managed database it relabels the CPU
        /// threshold as DTU and unchecks and disables the disk, backup and agent-job controls; any
        /// other value re-enables and checks them and restores the CPU label.
        /// </summary>
        private void Set_Label_Settings(string Env_Type)
        {

            if (Env_Type.ToString() == "SQL Database (ManagedDB)")
            {
                // The same CPU drop-downs and stored CPU row are used; only the label text says
                // DTU for managed databases.
                LabelCPU.Text = " when Average DTU usage % is >= ";
                CheckBoxDiskDriveCheck.Checked = false;
                CheckBoxDiskDriveCheck.Enabled = false;
                DropDownListDriveSpace.Enabled = false;

                CheckBoxFullBakup.Checked = false;
                CheckBoxFullBakup.Enabled = false;
                ListBox_FullBak_DB.Enabled = false;

                CheckBoxDiffBakup.Checked = false;
                CheckBoxDiffBakup.Enabled = false;
                ListBox_Diff_Back_DB.Enabled = false;
                DropDownListExcludeDiffDay.Enabled = false;

                CheckBoxLogBakup.Checked = false;
                CheckBoxLogBakup.Enabled = false;
                ListBox_Log_Back_DB.Enabled = false;

                CheckBoxExcldAlertForAgentJob.Checked = false;
                CheckBoxExcldAlertForAgentJob.Enabled = false;

                // Besides Enabled = false, an explicit HTML disabled attribute is added to these
                // lists. The other branch removes it again.
                DropDownListExcludeDiffDay.Attributes.Add("disabled", "true");
                ListBox_FullBak_DB.Attributes.Add("disabled", "true");
                ListBox_Diff_Back_DB.Attributes.Add("disabled", "true");
                ListBox_Log_Back_DB.Attributes.Add("disabled", "true");

                
                


            }
            else
            {
                // The non-managed branch checks all these categories, so it overrides any stored
                // ThresholdRequired values applied to them before it is called.
                LabelCPU.Text = " when Average CPU usage % is >= ";
                CheckBoxDiskDriveCheck.Checked = true;
                CheckBoxDiskDriveCheck.Enabled = true;
                DropDownListDriveSpace.Enabled = true;

                CheckBoxFullBakup.Checked = true;
                CheckBoxFullBakup.Enabled = true;
                ListBox_FullBak_DB.Enabled = true;

                CheckBoxDiffBakup.Checked = true;
                CheckBoxDiffBakup.Enabled = true;
                ListBox_Diff_Back_DB.Enabled = true;
                DropDownListExcludeDiffDay.Enabled = true;

                CheckBoxLogBakup.Checked = true;
                CheckBoxLogBakup.Enabled = true;
                ListBox_Log_Back_DB.Enabled = true;

                CheckBoxExcldAlertForAgentJob.Checked = true;
                CheckBoxExcldAlertForAgentJob.Enabled = true;

                DropDownListExcludeDiffDay.Attributes.Remove("disabled");
                ListBox_FullBak_DB.Attributes.Remove("disabled");
                ListBox_Diff_Back_DB.Attributes.Remove("disabled");
                ListBox_Log_Back_DB.Attributes.Remove("disabled");

               
            }


        }
    }
}
