/*
 * Sets up a server-level SQL Server audit on a server the user names, then registers a job for it
 * in the application's own database. The connect handler saves the typed server, login and
 * password in Session and stops if the audit specification already exists. Otherwise it detects
 * the host OS, fills the drive list or path box and the action-group grid, and shows the setup
 * panel. The create handler reads those Session values, so connect must run first. It builds the
 * audit, then the specification from the checked grid rows, then the job, credential, threshold
 * and schedule rows, and finally starts a first run.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;
using AjaxControlToolkit;
using System.Web;
using System.Diagnostics;
using System.Web.Configuration;
namespace MySQLBackupWebApp
{
    public partial class Create_Srvr_Lvl_Audit_Job : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
        }

        // uistart
        protected void ButtonConnect_Click(object sender, EventArgs e)
        {            
            // Reset to a non-null value before the check below, because
            // Create_Srvr_Audit_IfNotExists calls ToString on this key and would throw if it had
            // never been set in this session.
            Session["OS_Type_WhereSQLHosted"] = "";
            
            // Keep the server credentials in session for the following steps
            Session["Aud_Server_Name"] = TextBoxServer.Text.ToString();
            Session["Aud_SQL_User"] = TextBoxUser.Text.ToString();
            Session["Aud_SQL_User_Pwd"] = TextBoxPwd.Text.ToString();
            
            try
            {
                // Check mode only looks for the audit specification and returns "YES" when a row
                // exists. An empty result or an "Error - " string falls through, so a connection
                // failure surfaces in the next steps and lands in the catch below.
                if (Create_Srvr_Audit_IfNotExists("", "CHECK_AUD_EXISTS").ToString() == "YES")
                {
                    // JavaScriptSerializer turns the message into a quoted, escaped JavaScript
                    // string literal, so it can be placed directly inside alert(...).
                    string paramsStrConfirmMsg = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize("Server already has SQL Planner Audit definition, to make any change, please edit it, visit to Menu > Edit Audit Job > Under Audit Jobs List > Choose the server and click on Action and Edit Audit Job.");
                    string myScriptStr = string.Format("alert({0});", paramsStrConfirmMsg);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", myScriptStr, true);
                    return;
                }


                // This must run before the create button is used, because it stores the detected
                // OS type in Session and the audit script and path choice later depend on it.
                Display_Disk_Drive_Path_Save_Audit_File();
                // Fills the grid from the current category check boxes and ticks every row, so by
                // default all listed action groups go into the specification.
                Load_Audit_Group_Master_Data_InGrid();                                
                Panel_Srvr_Audit.Visible = true;                
                DataTable dt2 = new DataTable();
                // The customer list supplies Cust_ID values, which the create handler later writes
                // into JobMaster from the selected item.
                dt2 = ExecuteNow.GetData("SELECT * FROM [vw_get_cust_details] with(nolock) order by CustName ");
                this.DropDownList_CustName.DataSource = dt2;
                this.DropDownList_CustName.DataValueField = "Cust_ID";
                this.DropDownList_CustName.DataTextField = "CustName";
                this.DropDownList_CustName.DataBind();
            }
            catch (Exception ex)
            {                
                // Any failure in OS detection, grid load or customer load hides the setup panel,
                // so the user cannot go on to create a job with half-filled controls.
                Panel_Srvr_Audit.Visible = false;
                string paramsStrMailError = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(ex.Message.ToString());
                string myScriptStrMailError = string.Format("alert({0});", paramsStrMailError);
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", myScriptStrMailError, true);
            }
        }

        /// <summary>
        /// _Category is placed into the exec text as it is, so the caller must pass a ready quoted
        /// literal such as 'DDL,LOGIN'. When the procedure returns no table or no rows, the grid is
        /// not rebound and keeps what it showed before.
        /// </summary>
        protected void LoadAudit_Setting_ToGrid(string _Category)
        {
            string strSQLQuery = "exec usp_get_audit_setting_for_App "+ _Category + " ,'SRVR_LVL_ACTION_GROUP_NAME' ";

            using (SqlConnection con = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                if (con.State == ConnectionState.Closed)
                {
                    con.Open();
                }  
                using (SqlDataAdapter sda = new SqlDataAdapter(strSQLQuery, con))
                {
                    // Timeout is in seconds, so the procedure gets up to 200 s before the fill
                    // throws.
                    sda.SelectCommand.CommandTimeout = 200;
                    DataSet ds = new DataSet();
                    sda.Fill(ds);
                    if (ds.Tables.Count > 0)
                    { if (ds.Tables[0].Rows.Count > 0)
                        {
                            GridViewAudit_Setting_Srvr_Lvl.DataSource = ds.Tables[0];
                            GridViewAudit_Setting_Srvr_Lvl.DataBind();
                        }
                    }
                    }
                }

        }
        /// <summary>
        /// Finds the host OS of the target server and stores it in Session. On WINDOWS it lists the
        /// server's fixed drives. For every other type except 'SQL Database (ManagedDB)' it shows a
        /// free-text path box with a default value instead. The managed type changes neither
        /// control.
        /// </summary>
        protected void Display_Disk_Drive_Path_Save_Audit_File()
        {

            Session["OS_Type_WhereSQLHosted"] = "";
            //Check Windows based OS or donot - start
            string sqlFindOSType = "DECLARE @version nvarchar(500) = '' , @OS_Found_ID int , @OS_Name nvarchar(100) ='OTHERS' "
                + "SELECT @version = @@version " 
                + " SELECT @OS_Found_ID = CHARINDEX('Linux', @version)  " 
                + " if (@OS_Found_ID > 0) Set @OS_Name = 'LINUX' " 
                + " SELECT @OS_Found_ID = CHARINDEX('Windows', @version)  " 
                + " if (@OS_Found_ID > 0) Set @OS_Name = 'WINDOWS' " 
                + " if (@OS_Name = 'OTHERS' )"
                + "   select @OS_Name =  case when SERVERPROPERTY('EngineEdition') = 5 then 'SQL Database (ManagedDB)' "
                + "    when SERVERPROPERTY('EngineEdition') = 8 then 'Azure SQL Managed Instance' " 
                + "          else cast(SERVERPROPERTY('EngineEdition') as nvarchar(10)) end "
                + " SELECT @OS_Name OS_Type  " ;
            // SQL authentication against master with the credentials saved by the connect handler.
            // The other server-side methods here build the same connection string.
            string strOSCheckConnString = new SqlConnectionStringBuilder { DataSource = Session["Aud_Server_Name"].ToString(), InitialCatalog = "master", UserID = Session["Aud_SQL_User"].ToString(), Password = Session["Aud_SQL_User_Pwd"].ToString() }.ConnectionString;
            using (SqlConnection cn = new SqlConnection(strOSCheckConnString))
            {
                if (cn.State == ConnectionState.Closed)
                    cn.Open();
                using (SqlCommand cmd = new SqlCommand(sqlFindOSType, cn))
                {
                    cmd.CommandType = CommandType.Text;
                    // ExecuteScalar reads the first column of the single row from the last SELECT,
                    // so the stored value is one of the labels above or an edition number.
                    Session["OS_Type_WhereSQLHosted"] = Convert.ToString(cmd.ExecuteScalar());
                }
            }
            //Check Windows based OS or donot - end


            if (Session["OS_Type_WhereSQLHosted"].ToString() == "WINDOWS")
            {
                // xp_fixeddrives returns a drive name and free megabytes. The table variable keeps
                // only the names, and the audit script later appends ':\' to the chosen one.
                string strSQLQuery = " Declare @DirNames table(DriveName nvarchar(10), MBfreeSpace int) "
                    + "insert into @DirNames EXEC master.dbo.xp_fixeddrives "
                    + "select DriveName from @DirNames ";
                //connection string - start 
                string strConnString = new SqlConnectionStringBuilder { DataSource = Session["Aud_Server_Name"].ToString(), InitialCatalog = "master", UserID = Session["Aud_SQL_User"].ToString(), Password = Session["Aud_SQL_User_Pwd"].ToString() }.ConnectionString;
                //connection string - end                 
                using (SqlDataAdapter sda = new SqlDataAdapter(strSQLQuery, strConnString))
                {
                    DataSet ds = new DataSet();
                    sda.Fill(ds);
                    // If the server reports no drives, the list is left unbound and its
                    // SelectedValue is empty at create time.
                    if (ds.Tables[0].Rows.Count != 0)
                    {
                        ListBox_Drive_Location.DataSource = ds;
                        ListBox_Drive_Location.DataTextField = "DriveName";
                        ListBox_Drive_Location.DataValueField = "DriveName";
                        ListBox_Drive_Location.DataBind();
                        // Pre-selecting the first drive keeps SelectedValue non-empty, since the
                        // create handler reads it without checking.
                        ListBox_Drive_Location.SelectedIndex = 0;
                    }
                }
            }
            else
            {
                // Covers LINUX, 'Azure SQL Managed Instance' and numeric edition values; the
                // managed-database label is excluded.
                if (Session["OS_Type_WhereSQLHosted"].ToString() != "SQL Database (ManagedDB)")
                {
                    this.TextBox_ExtendedData_Location_Non_Windows_OS.Visible = true;
                    this.TextBox_ExtendedData_Location_Non_Windows_OS.Text = "/tmp/";
                    this.ListBox_Drive_Location.Visible = false;
                }
            }                        
        }//method end

        /// <summary>
        /// Builds the action-group clause of the specification from checked rows, using the group
        /// name in the second cell. For example, two checked rows with groups A and B give "Add
        /// (A),Add (B)". With none checked, it returns a message starting with "Error :", which
        /// callers detect with Contains("Error").
        /// </summary>
        protected string get_selected_audit_name_from_Gridview()
        {
            // method begin

            string get_selected_auditGroup = "";
            try
            {
                foreach (GridViewRow gvrow in GridViewAudit_Setting_Srvr_Lvl.Rows)
                {
                    if (gvrow.RowType == DataControlRowType.DataRow)
                    {
                        // chkRow is the template check box in the first cell; the cast gives null
                        // if the control is not found.
                        CheckBox chkRow = (gvrow.Cells[0].FindControl("chkRow") as CheckBox);
                        if (chkRow.Checked)
                        {
                            get_selected_auditGroup = get_selected_auditGroup + "Add (" + gvrow.Cells[1].Text.ToString() + "),";
                        }
                    }
                }
                // One checked row already yields at least "Add ()," (7 characters), so this test
                // effectively means at least one row was checked; with none the string is empty.
                if (get_selected_auditGroup.Length > 2) // if audit group is selected
                {
                    // Drops the trailing comma, e.g. "Add (A),Add (B)," becomes "Add (A),Add (B)".
                    get_selected_auditGroup = get_selected_auditGroup.Substring(0, (get_selected_auditGroup.Length - 1)); // trim the last comma character
                }
                else // if audit group is not selcteda
                {
                    get_selected_auditGroup = "Error : Please Select atleast one or more Audit Group name.";
                    return get_selected_auditGroup; // Return from here
                }

            }
            catch (Exception ex)
            {
                // alert box                
                    string paramsStrcaseChk1 = "Error : " + new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(ex.Message.ToString());
                // On an exception the user gets an alert and the method still returns whatever was
                // built so far.
                string myScriptStrcaseChk1 = string.Format("alert({0});", paramsStrcaseChk1);
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", myScriptStrcaseChk1, true);
            }
            return get_selected_auditGroup;
            // method end
        }

        /// <summary>
        /// Two modes. "CHECK_AUD_EXISTS" replaces the script with a lookup that returns "YES" or an
        /// empty string. Any other action runs the OS-specific script, whose result is 'Success' or
        /// 'Already_Exists'. Exceptions are not thrown; they come back as "Error - " plus the
        /// message, which the create handler tests for.
        /// </summary>
        protected string Create_Srvr_Audit_IfNotExists(string drive_name,string action_to_do)
        {
            //method begin 

            string srvr_Level_Audit = "";                     
            string srvr_Level_Audit_CreateCommand = "";
            if (Session["OS_Type_WhereSQLHosted"].ToString() == "WINDOWS")
            {
                // Windows script. The folder is drive + ':\' + a fixed audit folder + the instance
                // name, or LOCALHOST for a default instance. For example, drive D on a default
                // instance ends in ...\LOCALHOST\, and xp_create_subdir creates the folder first.
                // The path goes in through dynamic SQL with quotes doubled, because FILEPATH takes
                // a literal. Files roll at 50 MB with up to 40 kept, and ON_FAILURE = CONTINUE
                // keeps the server running if writes fail.
                srvr_Level_Audit_CreateCommand = "if not exists (select 1 from sys.server_audits where name = 'SQLPlanner_ServerAudit') " 
                    + " begin "
                    + "    declare @folder_name nvarchar(100) = '' "
                    + "declare @sql nvarchar(2000) = ''"
                + "declare @quotes nvarchar(10) = ''''" 
                    + "    SELECT @folder_name = @drive_name + ':\\SQLPlanner_Audit\\' + cast(isnull(SERVERPROPERTY ('InstanceName'),'LOCALHOST') as nvarchar(100)) + '\\' " 
                    + "    EXEC master.sys.xp_create_subdir @folder_name " 
                    + "    set @sql = '"
                    + "    CREATE SERVER AUDIT [SQLPlanner_ServerAudit] "
                    +"    TO FILE(FILEPATH = N'+@quotes+REPLACE(@folder_name, @quotes, @quotes+@quotes)+@quotes+',MAXSIZE = 50 MB "
                    +"  ,MAX_FILES = 40 ,RESERVE_DISK_SPACE = OFF ) WITH (QUEUE_DELAY = 2000, ON_FAILURE = CONTINUE)" 
                    + "    ALTER SERVER AUDIT [SQLPlanner_ServerAudit] WITH (STATE = ON) " 
                    + "' "
                    + " exec(@sql)"
                    + " Select 'Success' "
                    + " end else Select 'Already_Exists' ";
            }
            else
            {
                if (Session["OS_Type_WhereSQLHosted"].ToString() != "SQL Database (ManagedDB)")
                {
                    // Non-Windows script: the typed path is used exactly as given and no folder is
                    // created. Otherwise it matches the Windows script, including the existence
                    // check on the audit name.
                    srvr_Level_Audit_CreateCommand = "if not exists (select 1 from sys.server_audits where name = 'SQLPlanner_ServerAudit') "
                    + " begin "
                    + "    declare @folder_name nvarchar(100) = '' "
                    + "declare @sql nvarchar(2000) = ''"
                + "declare @quotes nvarchar(10) = ''''"
                    + "    SELECT @folder_name = @drive_name "
                    + "    set @sql = '"
                    + "    CREATE SERVER AUDIT [SQLPlanner_ServerAudit] "
                    + "    TO FILE(FILEPATH = N'+@quotes+REPLACE(@folder_name, @quotes, @quotes+@quotes)+@quotes+',MAXSIZE = 50 MB "
                    + "  ,MAX_FILES = 40 ,RESERVE_DISK_SPACE = OFF ) WITH (QUEUE_DELAY = 2000, ON_FAILURE = CONTINUE)"
                    + "    ALTER SERVER AUDIT [SQLPlanner_ServerAudit] WITH (STATE = ON) "
                    + "' "
                    + " exec(@sql)"
                    + " Select 'Success' "
                    + " end else Select 'Already_Exists' ";
                }
            }

            // Check mode tests the specification name, not the audit name. A server with the audit
            // but no specification therefore passes the connect check.
            string check_srvr_Level_Audit_CreateCommand = "select 'YES' Aud_Found from sys.server_audit_specifications where name = 'SQLPlanner_ServerAudit_Specification'";

            if (action_to_do.ToString() == "CHECK_AUD_EXISTS")
                srvr_Level_Audit_CreateCommand = check_srvr_Level_Audit_CreateCommand;

            string strConnString = new SqlConnectionStringBuilder { DataSource = Session["Aud_Server_Name"].ToString(), InitialCatalog = "master", UserID = Session["Aud_SQL_User"].ToString(), Password = Session["Aud_SQL_User_Pwd"].ToString() }.ConnectionString;
            try
            {
            using (SqlConnection cn = new SqlConnection(strConnString))
            {
                if (cn.State == ConnectionState.Closed)
                    cn.Open();                
                using (SqlCommand cmd = new SqlCommand(srvr_Level_Audit_CreateCommand, cn))
                {
                    cmd.CommandType = CommandType.Text;
                    // The drive parameter is added in both modes; the check query simply does not
                    // reference it.
                    cmd.Parameters.AddWithValue("@drive_name", drive_name.ToString());
                    // Convert.ToString turns a null scalar (no matching row) into an empty string,
                    // which is what check mode returns when the specification is absent.
                    srvr_Level_Audit = Convert.ToString(cmd.ExecuteScalar());
                    cmd.Dispose();
                    cn.Dispose();
                    cn.Close();
                    
                }
            }
            }
            catch (Exception ex)
            {
                srvr_Level_Audit = "Error - " + ex.Message.ToString();
            }



            return srvr_Level_Audit;

            //method end 

        }

        /// <summary>
        /// Depends on the audit created by Create_Srvr_Audit_IfNotExists, because the specification
        /// names it. An existing specification is switched off, dropped and recreated with the
        /// current selection; SQL Server requires STATE=OFF before the drop. The grid is rescanned
        /// on each call to get_selected_audit_name_from_Gridview.
        /// </summary>
        protected string Create_Srvr_Audit_Spec_IfNotExists()
        {
            // method begin 
            string srvr_Level_Audit_Specification = "";
            if (get_selected_audit_name_from_Gridview().ToString().Contains("Error") == false) // if error is not found
            {
                string srvr_Level_Audit_Specification_CreateCommand = "if exists (select 1 from sys.server_audit_specifications where name = 'SQLPlanner_ServerAudit_Specification') "
                    + "  begin "
                    + "  ALTER SERVER AUDIT SPECIFICATION [SQLPlanner_ServerAudit_Specification] WITH (STATE=OFF)  "
                    + "  DROP SERVER AUDIT SPECIFICATION [SQLPlanner_ServerAudit_Specification]  "
                    + "  CREATE SERVER AUDIT SPECIFICATION SQLPlanner_ServerAudit_Specification FOR SERVER AUDIT SQLPlanner_ServerAudit " + get_selected_audit_name_from_Gridview().ToString() + " WITH (STATE = ON) Select 'Success'  "
                    + "  Select 'SQLPLANNER_SERVERAUDIT_SPECIFICATION_ALREADY_EXISTS' "
                    + " end "
                    + " else "
                    + " begin "
                    + " CREATE SERVER AUDIT SPECIFICATION SQLPlanner_ServerAudit_Specification FOR SERVER AUDIT SQLPlanner_ServerAudit " + get_selected_audit_name_from_Gridview().ToString() + " WITH (STATE = ON) Select 'Success'"
                    + "   Select 'SQLPLANNER_SERVERAUDIT_SPECIFICATION_DONOT_EXISTS' "
                    + " end";

                string strConnString = new SqlConnectionStringBuilder { DataSource = Session["Aud_Server_Name"].ToString(), InitialCatalog = "master", UserID = Session["Aud_SQL_User"].ToString(), Password = Session["Aud_SQL_User_Pwd"].ToString() }.ConnectionString;
                using (SqlConnection cn = new SqlConnection(strConnString))
                {
                    if (cn.State == ConnectionState.Closed)
                        cn.Open();
                    using (SqlCommand cmd = new SqlCommand(srvr_Level_Audit_Specification_CreateCommand, cn))
                    {
                        cmd.CommandType = CommandType.Text;
                        // ExecuteScalar returns the first column of the first row of the first
                        // result set, which in both branches is the 'Success' select, not the
                        // marker select after it.
                        srvr_Level_Audit_Specification = Convert.ToString(cmd.ExecuteScalar());
                        cmd.Dispose();
                        cn.Dispose();
                        cn.Close();
                    }
                }
            }
            else
            {
                // Passes the selection message through so the caller's Contains("Error") test
                // stops the job creation and shows it.
                srvr_Level_Audit_Specification = get_selected_audit_name_from_Gridview().ToString();
            }
            return srvr_Level_Audit_Specification;
            // method end 
        }

        protected string Get_Srvr_Audit_Path(string drive_name)
        {
            //method begin 

            string srvr_Audit_Path = "";
            return srvr_Audit_Path;
            //method end 
        }

        // ui_end

        private void InsertThresholdDefinition(string JobID, string CategoryName, string Parameter1, string Parameter2, bool ThresholdRequired, string CreatedBy, int PullData_Interval_Hour, string PullData_LastPullDateTime)
        {
            // Writes one threshold row in its own transaction, separate from the job's
            // transaction. On failure it rolls back and shows an alert, but does not rethrow, so
            // the caller's error flag is not set.
            string strConnString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            using (SqlConnection sConnection = new SqlConnection(strConnString))
            {
                if (sConnection.State == ConnectionState.Closed)
                {
                    sConnection.Open();
                }
                SqlTransaction transaction = sConnection.BeginTransaction();
                try
                {
                    using (SqlCommand sCommand = new SqlCommand(" INSERT INTO AlertMe_Threshold_Definition (JobID,CategoryName,Parameter1 ,Parameter2, ThresholdRequired, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime) VALUES    (@JobID,@CategoryName,@Parameter1 ,@Parameter2,@ThresholdRequired,@CreatedBy,@PullData_Interval_Hour,@PullData_LastPullDateTime)", sConnection, transaction))
                    {
                        sCommand.Parameters.AddWithValue("@JobID", JobID);
                        sCommand.Parameters.AddWithValue("@CategoryName", CategoryName);
                        sCommand.Parameters.AddWithValue("@Parameter1", Parameter1);
                        sCommand.Parameters.AddWithValue("@Parameter2", Parameter2);
                        sCommand.Parameters.AddWithValue("@ThresholdRequired", ThresholdRequired);
                        sCommand.Parameters.AddWithValue("@CreatedBy", CreatedBy);
                        sCommand.Parameters.AddWithValue("@PullData_Interval_Hour", PullData_Interval_Hour);
                        sCommand.Parameters.AddWithValue("@PullData_LastPullDateTime", PullData_LastPullDateTime);
                        sCommand.CommandType = CommandType.Text;
                        sCommand.ExecuteNonQuery();
                        transaction.Commit();                        
                        sCommand.Dispose();
                    }
                }
                catch (System.Exception ex)
                {
                    transaction.Rollback();
                    string paramsStrcaseChk = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize("Could not create Alert , the command had error :-" + ex.Message.ToString());
                    string myScriptStrcaseChk = string.Format("alert({0});", paramsStrcaseChk);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", myScriptStrcaseChk, true);                    
                }
                finally
                {
                    if (sConnection.State == ConnectionState.Open)
                    {
                        sConnection.Close();
                        sConnection.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Returns "1" when a data-pull schedule already exists for this server address on a
        /// non-managed job, otherwise an empty string. Errors are shown as an alert and also yield
        /// an empty string.
        /// </summary>
        private string IsAlertDataPullSchedule_Available(string ServerAddress)
        {
            string strResult = "";
            string strConnString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            using (SqlConnection sConnection = new SqlConnection(strConnString))
            {
                if (sConnection.State == ConnectionState.Closed)
                {
                    sConnection.Open();
                }

                try
                {
                    using (SqlCommand sCommand = new SqlCommand("select 1 from [ScheduleDetailMaster] S inner join [AuditMe_Cred] A on S.JobID = A.JobID Where A.ServerAddress=@ServerAddress and S.[IsDataPullType]=1 and SQL_Hosted_OSType <> 'SQL Database (ManagedDB)' ", sConnection))
                    {
                        sCommand.Parameters.AddWithValue("@ServerAddress", ServerAddress);
                        sCommand.CommandType = CommandType.Text;
                        strResult = Convert.ToString(sCommand.ExecuteScalar());
                        sCommand.Dispose();
                        sConnection.Dispose();
                        sConnection.Close();
                    }
                }
                catch (Exception ex)
                {
                    string paramsStrEr1 = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(ex.Message.ToString());
                    string myScriptStrEr1 = string.Format("alert({0});", paramsStrEr1);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", myScriptStrEr1, true);                    
                }
            }
            return strResult;
        }

        /// <summary>
        /// Runs the steps in order: audit, specification, JobMaster and AuditMe_Cred in one
        /// transaction, threshold row, then at most one pull schedule per server, and finally a
        /// first run. ViewState["Err_Found_OnJob_Create"] goes from "0" to "1" on the failures
        /// caught in this method, and it decides whether the success alert appears.
        /// </summary>
        protected void Button_CreateAudit_Job_Click(object sender, EventArgs e)
        {
            ViewState["Err_Found_OnJob_Create"] = "0";
            string strLogFilePath = WebConfigurationManager.AppSettings["LogFilePath"] + "JobCreation_Logs.txt";

            // The drive list is the default source. Only LINUX switches to the typed path; the
            // other non-Windows types keep the list value.
            string path_to_save_extended_event_session = ListBox_Drive_Location.SelectedValue.ToString();
            if (Session["OS_Type_WhereSQLHosted"].ToString().ToUpper() == "LINUX")
            {
                path_to_save_extended_event_session = this.TextBox_ExtendedData_Location_Non_Windows_OS.Text;
            }

            // 'Already_Exists' is not an error, so an existing audit is reused with its original
            // path rather than recreated.
            string isAudit_Found_and_createIfNot = Create_Srvr_Audit_IfNotExists(path_to_save_extended_event_session, "CREATE_AUDIT");

            if (isAudit_Found_and_createIfNot.Contains("Error - "))
            {
                string paramsAud = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(isAudit_Found_and_createIfNot.ToString());
                string myScriptAud = string.Format("alert({0});", paramsAud);
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", myScriptAud, true);                
                return;                
            }

            // The broader "Error" test also catches the "Error :" message from an empty group
            // selection.
            string isAuditSpec_Found_and_createIfNot = Create_Srvr_Audit_Spec_IfNotExists();
            if (isAuditSpec_Found_and_createIfNot.Contains("Error"))
            {
                string paramsAudSpec = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(isAuditSpec_Found_and_createIfNot.ToString());
                string myScriptAudSpec = string.Format("alert({0});", paramsAudSpec);
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", myScriptAudSpec, true);
                return;
            }
            // Two fresh GUIDs: one becomes the AuditMe_Cred key, the other links JobMaster,
            // AuditMe_Cred, the threshold row and the schedule.
            string strSessionID = Guid.NewGuid().ToString();
            string strJobId = Guid.NewGuid().ToString();

            string strConnString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            using (SqlConnection sConnection = new SqlConnection(strConnString))
            {
                if (sConnection.State == ConnectionState.Closed)
                {
                    sConnection.Open();
                }
                // Both inserts share this transaction, so a failure in the second rolls back the
                // first, and no orphan JobMaster row remains.
                SqlTransaction transaction = sConnection.BeginTransaction();
                try
                {
                    LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " Audit temp data will be stored in  " + path_to_save_extended_event_session.ToString() + " drive.", strLogFilePath);

                    #region I) Insert into JobMaster table
                    using (SqlCommand sCommand = new SqlCommand("Insert into [JobMaster] ([JobID],[JobName],[JobDescription],[JobType],[IsDeleted],SendEmailOn,JobExecutionStatusEmailRecepient,Cust_ID,Server_Category) Values (@JobID,@JobName,@JobDescription,@JobType,@IsDeleted,@SendEmailOn,@JobExecutionStatusEmailRecepient,@Cust_ID,@Server_Category)", sConnection, transaction))
                    {
                        sCommand.Parameters.AddWithValue("@JobID", strJobId);
                        sCommand.Parameters.AddWithValue("@JobName", txtbx_JobName.Text.ToString());
                        sCommand.Parameters.AddWithValue("@JobDescription", "");
                        sCommand.Parameters.AddWithValue("@JobType", 21);
                        sCommand.Parameters.AddWithValue("@IsDeleted", 0);
                        sCommand.Parameters.AddWithValue("@SendEmailOn", 0);
                        sCommand.Parameters.AddWithValue("@JobExecutionStatusEmailRecepient", this.TextBoxEmailAddress.Text.ToString());
                        sCommand.Parameters.AddWithValue("@Cust_ID", this.DropDownList_CustName.SelectedValue.ToString());
                        sCommand.Parameters.AddWithValue("@Server_Category", this.Select_Srvr_Cat.SelectedValue.ToString());
                        sCommand.CommandType = CommandType.Text;
                        sCommand.ExecuteNonQuery();
                        sCommand.Dispose();
                    }
                    LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " Audit Job master entry created  , id as - " + strJobId.ToString(), strLogFilePath);
                    #endregion

                    #region II) Insert into AuditMe_Cred Table
                    using (SqlCommand sCommand = new SqlCommand("Insert into [AuditMe_Cred] ([AuditMeID] , [JobID], [ServerAddress],[UserID],[Pwd],[DBName],[SendEmailOn],[EmailProfileID],JobExecutionStatusEmailRecepient,Extended_Event_File_Drive_Location,SQL_Hosted_OSType,AzureManagedSQLDB_Name) Values (@AuditMeID , @JobID, @ServerAddress,@UserID,@Pwd,@DBName,@SendEmailOn,@EmailProfileID,@JobExecutionStatusEmailRecepient,@Extended_Event_File_Drive_Location,@OS_Type_WhereSQLHosted,@AzureManagedSQLDB_Name) ", sConnection, transaction))
                    {
                        sCommand.Parameters.AddWithValue("@AuditMeID", strSessionID);
                        sCommand.Parameters.AddWithValue("@JobID", strJobId);
                        sCommand.Parameters.AddWithValue("@ServerAddress", Session["Aud_Server_Name"].ToString());
                        sCommand.Parameters.AddWithValue("@UserID", Session["Aud_SQL_User"].ToString());
                        // The password is passed through CryptoEngine.Encrypt with CredentialKey
                        // before storage; the Session copy itself stays as typed.
                        sCommand.Parameters.AddWithValue("@PWD", CryptoEngine.Encrypt(Session["Aud_SQL_User_Pwd"].ToString(), CryptoEngine.CredentialKey));
                        sCommand.Parameters.AddWithValue("@DBName", "master"); // put master as the value as this will be used to execute other simple commands
                        sCommand.Parameters.AddWithValue("@SendEmailOn", 0);
                        sCommand.Parameters.AddWithValue("@EmailProfileID", 1);
                        sCommand.Parameters.AddWithValue("@JobExecutionStatusEmailRecepient", this.TextBoxEmailAddress.Text.ToString());
                        sCommand.Parameters.AddWithValue("@Extended_Event_File_Drive_Location", path_to_save_extended_event_session.ToString());
                        sCommand.Parameters.AddWithValue("@OS_Type_WhereSQLHosted", Session["OS_Type_WhereSQLHosted"].ToString());
                        sCommand.Parameters.AddWithValue("@AzureManagedSQLDB_Name", "");
                        sCommand.CommandType = CommandType.Text;
                        sCommand.ExecuteNonQuery();
                        sCommand.Dispose();
                        LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " Audit Cred Setting created  , id as - " + strJobId.ToString(), strLogFilePath);
                    }
                    #endregion III

                    //commit
                    transaction.Commit();                    

                    // The threshold row runs only after the commit. Its last-pull time is set one
                    // day back, so if it is 10:00 now, the stored text is yesterday at 10:00:00 in
                    // yyyy-MM-dd HH:mm:ss form.
                    DateTime sessionStartTimeDate = DateTime.Now;
                    sessionStartTimeDate = sessionStartTimeDate.AddDays(-1);
                    string pullStartDateTime = sessionStartTimeDate.ToString("yyyy-MM-dd HH:mm:ss");

                    InsertThresholdDefinition(strJobId, "SERVER_AUDIT_DATA", "", "", true, "", 10, pullStartDateTime);
                }
                catch (System.Exception ex)
                {
                    // Marks the failure, rolls back both inserts and returns before any schedule
                    // or first run is attempted.
                    ViewState["Err_Found_OnJob_Create"] = "1";
                    LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " Error occured while Master or Audit setting creation, id as - " + strJobId.ToString() + " , Error - " + ex.Message.ToString(), strLogFilePath);
                    LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " Rollback initiated , id as - " + strJobId.ToString(), strLogFilePath);

                    //alert msg
                    string paramsStrEx1 = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(ex.Message.ToString());
                    string myScriptStrEx1 = string.Format("alert({0});", paramsStrEx1);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", myScriptStrEx1, true);
                    //rollback
                    transaction.Rollback();
                    return;
                }
                finally
                {
                    if (sConnection.State == ConnectionState.Open)
                    {
                        sConnection.Close();
                        sConnection.Dispose();
                    }
                }

            }

            // Used both as the Frequency column and as the /mo value with /sc minute, so the task
            // repeats every 10 minutes.
            string sScheduleName = "10";
            // Kept in ViewState and compared with "1", so a server that already has a pull
            // schedule does not get a second task.
            this.ViewState["IsDataPullJobAvailableOnSQL"] = IsAlertDataPullSchedule_Available(Session["Aud_Server_Name"].ToString());

            if (this.ViewState["IsDataPullJobAvailableOnSQL"].ToString() != "1")
            {
                if (isAuditSpec_Found_and_createIfNot != "SQLPLANNER_SERVERAUDIT_SPECIFICATION_ALREADY_EXISTS")
                {
                    string sSchCommand = string.Empty;
                    // Double quotes are removed because the name goes inside the quoted /tn
                    // argument. The yyyyMMddHHmmss suffix keeps repeated job names from clashing
                    // with an existing task.
                    string strSch_Job_Name = "SQLMaint_AuditDataPull_" + txtbx_JobName.Text.ToString().Replace("\"", "") + "_" + DateTime.Now.ToString("yyyyMMddHHmmss");
                    string strPath = ConfigurationManager.AppSettings["ConsoleApplicationPath"];
                    string param1 = strJobId.ToString();
                    string strStartTime = DateTime.Now.ToString("HH:mm:ss");

                    using (SqlConnection sConnection = new SqlConnection(strConnString))
                    {
                        if (sConnection.State == ConnectionState.Closed)
                        {
                            sConnection.Open();
                        }
                        try
                        {
                            using (SqlCommand sCommand = new SqlCommand(" Insert into [ScheduleDetailMaster]([JobID],[ScheduleName],[ScheduleStartDateTime],[Sch_Description],[Frequency], IsDataPullType)  Values( @JobID, @ScheduleName, @ScheduleStartDateTime, 'Audit Data collector , pull from SQL server ,at every minute frequency ' , @Frequency, 1) ", sConnection))
                            {
                                sCommand.Parameters.AddWithValue("@JobID", strJobId);
                                sCommand.Parameters.AddWithValue("@ScheduleName", strSch_Job_Name.ToString());
                                sCommand.Parameters.AddWithValue("@ScheduleStartDateTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                sCommand.Parameters.AddWithValue("@Frequency", sScheduleName);
                                sCommand.CommandType = CommandType.Text;
                                sCommand.ExecuteNonQuery();
                                sCommand.Dispose();
                            }
                            LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " Pull frequency defined , for job id as - " + strJobId.ToString() + " pull job name as - " + strSch_Job_Name.ToString(), strLogFilePath);

                            // schtasks arguments: run as SYSTEM every 10 minutes from the current
                            // time. The /tr value uses escaped inner quotes so the console
                            // application path stays quoted, and the job id follows it.
                            sSchCommand = "/create /sc minute /ru SYSTEM /mo " + sScheduleName.ToString() + " /st " + strStartTime.ToString() + " /tn \"" + strSch_Job_Name.ToString() + "\" /tr \"\\\"" + strPath.ToString() + "\\\"" + param1.ToString() + "\"";

                            System.Diagnostics.Process proc = new System.Diagnostics.Process();
                            // The runas verb only takes effect with UseShellExecute set to true.
                            proc.StartInfo.UseShellExecute = true;
                            proc.StartInfo.FileName = "schtasks.exe";
                            proc.StartInfo.Verb = "runas";
                            proc.StartInfo.Arguments = sSchCommand;
                            proc.StartInfo.CreateNoWindow = true;
                            // The process is not waited on, so reaching the next line means only
                            // that schtasks started, not that the task was created.
                            proc.Start();
                            LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " Pull frequency defined , for job id as - " + strJobId.ToString() + " sch task command - " + sSchCommand.ToString(), strLogFilePath);
                        }
                        catch (System.Exception ex)
                        {
                            ViewState["Err_Found_OnJob_Create"] = "1";
                            LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " Pull frequency creation error , for job id as - " + strJobId.ToString() + " err - " + ex.Message.ToString(), strLogFilePath);
                            string paramsStr = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(ex.Message.ToString());
                            string myScriptStr = string.Format("alert({0});", paramsStr);
                            ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", myScriptStr, true);
                        }
                        finally
                        {
                            if (sConnection.State == ConnectionState.Open)
                            {
                                sConnection.Close();
                                sConnection.Dispose();
                            }
                        }
                    }
                }
            }

            // The success alert depends only on the flag, which the threshold insert and the first
            // run below never set.
            if (this.ViewState["Err_Found_OnJob_Create"].ToString() == "0")
            {
                string paramsStrConfirmMsg = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize("Server Level Audit Job Successfully Created.");
                string myScriptStrConfirmMsg = string.Format("alert({0});", paramsStrConfirmMsg);
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", myScriptStrConfirmMsg, true);
            }

            //--dynamic job execution start to pull audit data            
            ExecuteNow.Execute_BackupJob_From_Console_App(strJobId);
            // Written after the first-run call returns, without looking at any result from it.
            LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " data pulled at first attempt , for job id as - " + strJobId.ToString(), strLogFilePath);
            //--dynamic job execution end
        }       

        /// <summary>
        /// Builds one quoted list from the category boxes. DDL and LOGIN give 'DDL,LOGIN'. With
        /// none ticked the string stays "'" (length 1), so the trim is skipped and the result is
        /// '', an empty literal. Every loaded row is then ticked.
        /// </summary>
        protected void Load_Audit_Group_Master_Data_InGrid()
        {
            string strWhere = "'";
            if (CheckBox_DDL.Checked) { strWhere = strWhere + "DDL,"; }
            if (CheckBox_LOGIN.Checked) { strWhere = strWhere + "LOGIN,"; }
            if (CheckBox_OPERATION.Checked) { strWhere = strWhere + "OPERATION,"; }
            if (CheckBox_SECURITY.Checked) { strWhere = strWhere + "SECURITY,"; }
            strWhere = (strWhere.Length > 1 ? strWhere.Substring(0, (strWhere.Length - 1)) : strWhere) + "'";
            LoadAudit_Setting_ToGrid(strWhere.ToString());
            foreach (GridViewRow gvrow in GridViewAudit_Setting_Srvr_Lvl.Rows)
            {
                // Assumes each row has the chkRow template control; a missing one would throw on
                // the next line.
                CheckBox chkRow = (gvrow.Cells[0].FindControl("chkRow") as CheckBox);
                chkRow.Checked = true;
            }
        }
        /// <summary>
        /// Reloading re-ticks every row, so any rows the user unticked by hand are selected again.
        /// </summary>
        protected void Button_Filter_AudGroup_Click(object sender, EventArgs e)
        {
            Load_Audit_Group_Master_Data_InGrid();
        }
    }


}
