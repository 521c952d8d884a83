/*
 * Edits an existing server-level audit job: it loads the job's saved server, login, name and
 * e-mail, connects to the target SQL Server, and rebuilds that server's audit specification from
 * the action groups ticked in the grid. Connecting stores the server, login and password in
 * Session, and later calls to the target server read them back from there, so connect must run
 * before save. The grid lists groups by category from the application database, and the groups
 * already on the server are then ticked. Saving rewrites the specification first, then updates the
 * job rows in one transaction.
 */
using System;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;
using System.Diagnostics.Eventing.Reader;
using System.Web.Configuration;

namespace MySQLBackupWebApp
{
    public partial class Edit_Srvr_Lvl_Audit_Job : System.Web.UI.Page
    {
        /// <summary>
        /// Loads the saved job only on the first request, so postbacks keep whatever the user has
        /// typed or ticked.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                LoadAudit_Job_Config();
            }
        }

        /// <summary>
        /// Builds a SQL authentication connection string to the master database of the target
        /// server; connect_timeout is in seconds and defaults to 15.
        /// </summary>
        private static string Build_Connection_String(string server_name, string user_id, string password, int connect_timeout = 15)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = server_name;
            builder.InitialCatalog = "master";
            builder.UserID = user_id;
            builder.Password = password;
            builder.ConnectTimeout = connect_timeout;
            return builder.ConnectionString;
        }

        /// <summary>
        /// Saves the typed server, login and password in Session for every later call to the target
        /// server, then lists all categories and ticks the groups already in the server's
        /// specification; the panel is shown only if both steps succeed.
        /// </summary>
        protected void ButtonConnect_Click(object sender, EventArgs e)
        {
            Session["Aud_Server_Name"] = TextBoxServer.Text.ToString();
            Session["Aud_SQL_User"] = TextBoxUser.Text.ToString();
            Session["Aud_SQL_User_Pwd"] = TextBoxPwd.Text.ToString();
            try
            {
                // Load Audit Action Category Records to Gridview
                Load_Audit_Group_Master_Data_InGrid("SHOW_ALL");
                // Check Existing Selection 

                string results = Mark_Existing_Aud_Categry_frm_Srvr_InGrid();
                // Mark_Existing_Aud_Categry_frm_Srvr_InGrid reports problems as text rather than
                // exceptions, so its result is checked for the "Error - " prefix; on failure the
                // panel keeps its previous visibility.
                if (results.Contains("Error - "))
                {
                    // Serializing the message turns it into a quoted JavaScript string literal, so
                    // quotes or line breaks in it cannot break the alert call.
                    var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var exceptionMessage = serializer.Serialize(results.ToString());
                    string script = String.Format("alert({0});", exceptionMessage);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                    return;
                }

                Panel_Srvr_Audit.Visible = true;
            }
            catch (Exception ex)
            {
                // Any exception, such as a failed login when opening the connection, hides the
                // panel, leaving no audit group controls to act on.
                Panel_Srvr_Audit.Visible = false;
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                var exceptionMessage = serializer.Serialize(ex.Message.ToString());
                string script = String.Format("alert({0});", exceptionMessage);
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);

            }
        }

        /// <summary>
        /// Fills the grid with the audit action groups for the given categories from a stored
        /// procedure on the application database; _Category arrives already wrapped in single
        /// quotes, such as 'DDL,LOGIN', and is placed straight into the exec text as its first
        /// argument.
        /// </summary>
        protected void LoadAudit_Setting_ToGrid(string _Category)
        {
            string _get_Audit_Setting = "exec usp_get_audit_setting_for_App "+_Category.ToString()+" ,'SRVR_LVL_ACTION_GROUP_NAME' ";

            string strConnectionString = Build_Connection_String(
            TextBoxServer.Text.ToString(), TextBoxUser.Text.ToString(), TextBoxPwd.Text.ToString(), 300);

            using (var conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                if (conn.State == ConnectionState.Closed) conn.Open();

                using (var da = new SqlDataAdapter(_get_Audit_Setting, conn))
                {
                    da.SelectCommand.CommandTimeout = 200;
                    DataSet ds = new DataSet();
                    da.Fill(ds);
                    if (ds.Tables.Count > 0)
                    {
                        // When the procedure returns no rows the grid is not rebound and keeps the
                        // rows from the previous call.
                        if (ds.Tables[0].Rows.Count > 0)
                        {
                            GridViewAudit_Setting_Srvr_Lvl.DataSource = ds.Tables[0];
                            GridViewAudit_Setting_Srvr_Lvl.DataBind();
                        }
                    }
                   
                }
            }
        }
        /// <summary>
        /// Finds what the target server runs on and offers a place for audit files: drive letters
        /// on Windows, a text box preset to /tmp/ for other hosts, and nothing for the managed
        /// database case. The detected kind is kept in Session["OS_Type_WhereSQLHosted"].
        /// </summary>
        protected void Display_Disk_Drive_Path_Save_Audit_File()
        {
            Session["OS_Type_WhereSQLHosted"] = "";
            // The batch checks @@version for 'Linux' and then 'Windows', so a string containing
            // both ends as WINDOWS; when neither matches it maps EngineEdition 5 and 8 to names
            // and otherwise returns the edition number as text.
            string _get_OS_Type = "DECLARE @version nvarchar(500) = '' , @OS_Found_ID int , @OS_Name nvarchar(100) ='OTHERS' SELECT @version = @@version  SELECT @OS_Found_ID = CHARINDEX('Linux', @version)   if (@OS_Found_ID > 0) Set @OS_Name = 'LINUX'  SELECT @OS_Found_ID = CHARINDEX('Windows', @version)   if (@OS_Found_ID > 0) Set @OS_Name = 'WINDOWS'  if (@OS_Name = 'OTHERS' )   select @OS_Name =  case when SERVERPROPERTY('EngineEdition') = 5 then 'SQL Database (ManagedDB)'     when SERVERPROPERTY('EngineEdition') = 8 then 'Azure SQL Managed Instance'           else cast(SERVERPROPERTY('EngineEdition') as nvarchar(10)) end  SELECT @OS_Name OS_Type  ";

            string strConnectionString = Build_Connection_String(
               Session["Aud_Server_Name"].ToString(), Session["Aud_SQL_User"].ToString(), Session["Aud_SQL_User_Pwd"].ToString());
            using (SqlConnection conn = new SqlConnection(strConnectionString))
            {
                if (conn.State == ConnectionState.Closed) conn.Open();

                using (SqlCommand cmd = new SqlCommand(_get_OS_Type, conn))
                {
                    cmd.CommandType = CommandType.Text;
                    Session["OS_Type_WhereSQLHosted"] = Convert.ToString(cmd.ExecuteScalar());
                }
            }

            if (Session["OS_Type_WhereSQLHosted"].ToString() == "WINDOWS")
            {
                // xp_fixeddrives returns a drive letter and free megabytes per drive; only the
                // letters are selected for the list.
                string _get_Drive = " Declare @DirNames table(DriveName nvarchar(10), MBfreeSpace int) insert into @DirNames EXEC master.dbo.xp_fixeddrives select DriveName from @DirNames ";
                
                
                var da = new SqlDataAdapter(_get_Drive, strConnectionString);
                DataSet ds = new DataSet();
                da.Fill(ds);
                if (ds.Tables[0].Rows.Count != 0)
                {
                    ListBox_Drive_Location.DataSource = ds;
                    ListBox_Drive_Location.DataTextField = "DriveName";
                    ListBox_Drive_Location.DataValueField = "DriveName";
                    ListBox_Drive_Location.DataBind();
                    // Preselects the first drive so SelectedValue is not empty after binding.
                    ListBox_Drive_Location.SelectedIndex = 0;
                }


            }
            else if (Session["OS_Type_WhereSQLHosted"].ToString() == "SQL Database (ManagedDB)")
            {
             // SQL Managed DB 
            }
            else
            {
                // Non-Windows hosts take a typed path instead of a drive letter, so the drive list
                // is hidden.
                TextBox_ExtendedData_Location_Non_Windows_OS.Visible = true;
                TextBox_ExtendedData_Location_Non_Windows_OS.Text = "/tmp/";
                ListBox_Drive_Location.Visible = false;
            }
        }
        /// <summary>
        /// Turns every ticked data row into an "Add (group)" clause joined by commas, as used in a
        /// server audit specification; ticking groups A and B gives "Add (A),Add (B)" after the
        /// trailing comma is cut. With nothing ticked it returns a message starting with "Error :".
        /// </summary>
        protected string get_selected_audit_name_from_Gridview()
        {
            string grid_checked_columns = "";
            try
            {
                foreach (GridViewRow row in GridViewAudit_Setting_Srvr_Lvl.Rows)
                {
                    if (row.RowType == DataControlRowType.DataRow)
                    {
                        var checkbox = (CheckBox)row.Cells[0].FindControl("chkRow");
                        if (checkbox.Checked)
                        {
                            grid_checked_columns = grid_checked_columns + "Add (" + row.Cells[1].Text.ToString() + "),";
                        }
                    }
                }

                // An empty string fails this test, since any ticked row adds at least the seven
                // characters "Add (),".
                if (grid_checked_columns.Length > 2)
                {
                    grid_checked_columns = grid_checked_columns.Substring(0,grid_checked_columns.Length-1);
                }
                else
                {
                    grid_checked_columns = "Error : Please Select atleast one or more Audit Group name.";
                    return grid_checked_columns;
                }
            }
            catch (Exception ex)
            {
                string message = String.Join("", "Error : ", new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(ex.Message.ToString()));
                string script = String.Format("alert({0});", message);
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
            }
            return grid_checked_columns;
        }
        /// <summary>
        /// Creates and enables a server audit writing to files on the given drive unless an audit
        /// of that name already exists, returning 'Success' or 'Already_Exists' from the batch. For
        /// drive D on a default instance, whose InstanceName is null, the folder path starts with
        /// D: and ends with \LOCALHOST\.
        /// </summary>
        protected string Create_Srvr_Audit_IfNotExists(string drive_name)
        {
            string audit_results = "";
            // xp_create_subdir makes the folder first, then CREATE and ALTER run through
            // exec(@sql) with the path between the single quotes held in @quotes; files roll over
            // at 50 MB, up to 40 of them, and ON_FAILURE = CONTINUE lets the server keep working
            // if the audit cannot write.
            string _create_srvr_audit = "if not exists (select 1 from sys.server_audits where name = 'SQLPlanner_ServerAudit')  begin     declare @folder_name nvarchar(100) = '' declare @sql nvarchar(2000) = '' declare @quotes nvarchar(10) = ''''    SELECT @folder_name = '"
                + drive_name.ToString() + ":\\SQLPlanner_Audit\\' + cast(isnull(SERVERPROPERTY ('InstanceName'),'LOCALHOST') as nvarchar(100)) + '\\'"+
                 "    EXEC master.sys.xp_create_subdir @folder_name    set @sql = '    CREATE SERVER AUDIT [SQLPlanner_ServerAudit]    TO FILE(FILEPATH = N'+@quotes+@folder_name+@quotes+',MAXSIZE = 50 MB  ,MAX_FILES = 40 ,RESERVE_DISK_SPACE = OFF ) WITH (QUEUE_DELAY = 10000, ON_FAILURE = CONTINUE)    ALTER SERVER AUDIT [SQLPlanner_ServerAudit] WITH (STATE = ON) '     exec(@sql) Select 'Success'  end else Select 'Already_Exists' ";

            string strConnectionString = Build_Connection_String(
          Session["Aud_Server_Name"].ToString(), Session["Aud_SQL_User"].ToString(), Session["Aud_SQL_User_Pwd"].ToString());
            using (SqlConnection conn = new SqlConnection(strConnectionString))
            {
                if (conn.State == ConnectionState.Closed) conn.Open();

                using (SqlCommand cmd = new SqlCommand(_create_srvr_audit, conn))
                {
                    cmd.CommandType = CommandType.Text;
                    audit_results = Convert.ToString(cmd.ExecuteScalar());
                    cmd.Dispose();
                    conn.Dispose();
                    conn.Close();
                }
            }
            return audit_results;
        }
        /// <summary>
        /// Replaces the server audit specification on the target server with the ticked action
        /// groups and turns it on, dropping any existing one first since its actions are rebuilt
        /// from scratch. Returns 'Success', or text starting with "Error - " for an empty selection
        /// or any exception.
        /// </summary>
        protected string Create_Srvr_Audit_Spec_IfNotExists()
        {
            string _srvr_audit_spec_results = "";
            try
            {

              // The group list is built again for this check and for each branch of the batch; the
              // grid does not change in between, so all copies match.
              if (!get_selected_audit_name_from_Gridview().ToString().Contains("Error"))
                {
                    // An existing specification must be switched off before it can be dropped, and
                    // the new one names the fixed audit, which has to exist already on the server.
                    string _create_srvr_audit_spec = "if exists (select 1 from sys.server_audit_specifications where name = 'SQLPlanner_ServerAudit_Specification')   begin   ALTER SERVER AUDIT SPECIFICATION [SQLPlanner_ServerAudit_Specification] WITH (STATE=OFF)   DROP SERVER AUDIT SPECIFICATION [SQLPlanner_ServerAudit_Specification]   CREATE SERVER AUDIT SPECIFICATION SQLPlanner_ServerAudit_Specification FOR SERVER AUDIT SQLPlanner_ServerAudit " + get_selected_audit_name_from_Gridview().ToString() + " WITH (STATE = ON) Select 'Success'  end else  begin  CREATE SERVER AUDIT SPECIFICATION SQLPlanner_ServerAudit_Specification FOR SERVER AUDIT SQLPlanner_ServerAudit " + get_selected_audit_name_from_Gridview().ToString() + " WITH (STATE = ON) Select 'Success'   end";

                    string strConnectionString = Build_Connection_String(
                  Session["Aud_Server_Name"].ToString(), Session["Aud_SQL_User"].ToString(), Session["Aud_SQL_User_Pwd"].ToString());
                    using (SqlConnection conn = new SqlConnection(strConnectionString))
                    {
                        if (conn.State == ConnectionState.Closed) conn.Open();

                        using (SqlCommand cmd = new SqlCommand(_create_srvr_audit_spec, conn))
                        {
                            cmd.CommandType = CommandType.Text;
                            _srvr_audit_spec_results = Convert.ToString(cmd.ExecuteScalar());
                            cmd.Dispose();
                            conn.Dispose();
                            conn.Close();
                        }
                    }
                }
                else
                {
                    // Uses the "Error - " prefix so Button_AlterAudit_Job_Click shows it and
                    // stops.
                    _srvr_audit_spec_results = "Error - Please Select atleast one or more Audit Group name.";
                }
            }
            catch (Exception ex)
            {
                _srvr_audit_spec_results = "Error - " + ex.Message.ToString();
            }
            return _srvr_audit_spec_results;
        }
        protected string Get_Srvr_Audit_Path(string drive_name)
        {
            string results = "";
            string _create_srvr_audit = "SELECT @folder_name = '" + drive_name.ToString() + ":\\SQLPlanner_Audit\\' + cast(isnull(SERVERPROPERTY ('InstanceName'),'LOCALHOST') as nvarchar(100)) + '\\'";
            return results;
        }

        /// <summary>
        /// Saves the edited job: rewrites the audit specification on the target server, then
        /// updates the job name, e-mail and stored credentials in the application database. The
        /// specification change is done outside the database transaction, so a later rollback
        /// leaves it in place.
        /// </summary>
        protected void Button_AlterAudit_Job_Click(object sender, EventArgs e)
        {
            // Set to "1" by the catch block below; it decides whether the success alert is shown
            // at the end.
            ViewState["Err_Found_OnJob_Create"] = "0";
            var _log_filename = WebConfigurationManager.AppSettings["LogFilePath"] + "JobCreation_Logs.txt";

            string _selected_drive = ListBox_Drive_Location.SelectedValue.ToString();
            string _create_srvr_audit_spec = Create_Srvr_Audit_Spec_IfNotExists();

           
            if (_create_srvr_audit_spec.Contains("Error - "))
            {
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                var exceptionMessage = serializer.Serialize(_create_srvr_audit_spec.ToString());
                string script = String.Format("alert({0});", exceptionMessage);
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                return;
            }

            // Session["Aud_JobID"] must still hold the job being edited; the same ID keys both
            // updates.
            string _job_id = Session["Aud_JobID"].ToString();
            using (var conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                if (conn.State == ConnectionState.Closed) conn.Open();
                // Both updates share this transaction, so the job name and the credentials change
                // together or not at all.
                SqlTransaction _trxn = conn.BeginTransaction();
                try
                {
                    // JobType = 21 limits the update to rows of that type; a job ID with another
                    // type updates nothing here and raises no error.
                    using (SqlCommand cmd = new SqlCommand("update JobMaster set JobName = @JobName , JobExecutionStatusEmailRecepient = @JobExecutionStatusEmailRecepient where JobID = @JobID and JobType = 21", conn, _trxn))
                    {
                        cmd.Parameters.AddWithValue("@JobID", _job_id);
                        cmd.Parameters.AddWithValue("@JobName", txtbx_JobName.Text.ToString());
                        cmd.Parameters.AddWithValue("@JobExecutionStatusEmailRecepient", TextBoxEmailAddress.Text.ToString());
                        cmd.CommandType = CommandType.Text;
                        cmd.ExecuteNonQuery();
                        cmd.Dispose();
                        LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " Master data created  , id as - " + _job_id.ToString(), _log_filename);
                    }
                    using (SqlCommand cmd = new SqlCommand("Update [AuditMe_Cred] set [UserID]=@UserID,[Pwd]=@Pwd, JobExecutionStatusEmailRecepient = @JobExecutionStatusEmailRecepient where JobID = @JobID ", conn, _trxn))
                    {
                        cmd.Parameters.AddWithValue("@JobID", _job_id);
                        cmd.Parameters.AddWithValue("@UserID", Session["Aud_SQL_User"].ToString());
                        // The password is stored encrypted with CryptoEngine.CredentialKey; the
                        // login and password come from Session as saved at connect time, not from
                        // the text boxes.
                        cmd.Parameters.AddWithValue("@PWD", CryptoEngine.Encrypt(Session["Aud_SQL_User_Pwd"].ToString(), CryptoEngine.CredentialKey));
                        cmd.Parameters.AddWithValue("@JobExecutionStatusEmailRecepient", TextBoxEmailAddress.Text.ToString());
                        cmd.CommandType = CommandType.Text;
                        cmd.ExecuteNonQuery();
                        cmd.Dispose();
                        LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " Alert Setting Altered  , id as - " + _job_id.ToString(), _log_filename);
                    }
                    

                    // Commit runs only after both statements succeed; any exception skips it and
                    // reaches the rollback below.
                    _trxn.Commit();
                }
                catch (Exception ex)
                {
                    ViewState["Err_Found_OnJob_Create"] = "1";
                    LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " Error occured while Master or alert setting alteration, id as - " + _job_id.ToString() + " , Error - " + ex.Message.ToString(), _log_filename);
                    LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " Rollback initiated , id as - " + _job_id.ToString(), _log_filename);


                    var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var exceptionMessage = serializer.Serialize(ex.Message.ToString());
                    string script = String.Format("alert({0});", exceptionMessage);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                    // Rollback follows the two log lines that record the failure and the rollback
                    // with the job ID.
                    _trxn.Rollback();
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

            // Shows the success alert only when no exception occurred in the transaction.
            if (ViewState["Err_Found_OnJob_Create"].ToString() == "0")
            {
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                var exceptionMessage = serializer.Serialize("Server Level Audit Job Successfully Altered.");
                string script = String.Format("alert({0});", exceptionMessage);
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
            }
        }

        /// <summary>
        /// Builds a quoted, comma-separated category list from the four check boxes and reloads the
        /// grid with it. With DDL and SECURITY ticked the string grows from ' to 'DDL,SECURITY, and
        /// the trim below swaps the trailing comma for a closing quote, giving 'DDL,SECURITY'.
        /// Passing "SHOW_ALL" ignores the boxes, uses all four categories and ticks every box.
        /// </summary>
        protected void Load_Audit_Group_Master_Data_InGrid(string Action_Cat_Show = "")
        {
            string audit_cat_csv = "'";
            if (CheckBox_DDL.Checked)
            {
                audit_cat_csv = audit_cat_csv + "DDL,";
            }
            if (CheckBox_LOGIN.Checked)
            {
                audit_cat_csv = audit_cat_csv + "LOGIN,";
            }
            if (CheckBox_OPERATION.Checked)
            {
                audit_cat_csv = audit_cat_csv + "OPERATION,";
            }
            if(CheckBox_SECURITY.Checked)
            {
                audit_cat_csv = audit_cat_csv + "SECURITY,";
            }

            if (Action_Cat_Show.ToString() == "SHOW_ALL")
            {
               audit_cat_csv = "'DDL,LOGIN,OPERATION,SECURITY,";
               CheckBox_DDL.Checked = true;
               CheckBox_LOGIN.Checked = true;
               CheckBox_OPERATION.Checked = true;
               CheckBox_SECURITY.Checked = true;
            }
            // Only the opening quote means no category was chosen; the grid is left untouched and
            // the user is alerted.
            if (audit_cat_csv == "'")
            {
                string script = String.Format("alert({0});", new System.Web.Script.Serialization.JavaScriptSerializer().Serialize("Please Select atleast one Audit Category."));
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                return;
            }
            audit_cat_csv = audit_cat_csv.Substring(0, audit_cat_csv.Length - 1) + "'";

                        LoadAudit_Setting_ToGrid(audit_cat_csv.ToString());

            // Clears all row ticks after loading, so on connect the ticks reflect only what
            // Mark_Existing_Aud_Categry_frm_Srvr_InGrid sets afterward.
            foreach (var item in GridViewAudit_Setting_Srvr_Lvl.Rows)
            {
                CheckBox checkbox = (CheckBox)((GridViewRow)item).FindControl("chkRow");
                checkbox.Checked = false;
            }
        }
        /// <summary>
        /// Applies the category boxes to the grid; server settings are not re-marked here, so every
        /// row starts unticked.
        /// </summary>
        protected void Button_Filter_AudGroup_Click(object sender, EventArgs e)
        {
                Load_Audit_Group_Master_Data_InGrid();
        }
        /// <summary>
        /// Ticks the grid rows whose group name, in the second cell, equals an action name in the
        /// target server's existing specification. Returns "Sucess" when at least one action was
        /// read, otherwise text starting with "Error - ", including when the specification has no
        /// actions or does not exist.
        /// </summary>
        protected string Mark_Existing_Aud_Categry_frm_Srvr_InGrid()
        {
            string results = "Sucess";
            string strConnectionString = Build_Connection_String(
            Session["Aud_Server_Name"].ToString(), Session["Aud_SQL_User"].ToString(), Session["Aud_SQL_User_Pwd"].ToString());

            string qry_get_exis_srvr_audit = "select audit_action_name from sys.server_audit_specification_details S  inner join sys.server_audit_specifications A on S.server_specification_id = A.server_specification_id where name = 'SQLPlanner_ServerAudit_Specification'";
            using (SqlConnection conn = new SqlConnection(strConnectionString))
            {
                // Opening happens outside the try, so a connection failure is thrown to the caller
                // rather than returned as text.
                if (conn.State == ConnectionState.Closed) conn.Open();
              try
                {
                using (var da = new SqlDataAdapter(qry_get_exis_srvr_audit, conn))
                {
                    da.SelectCommand.CommandTimeout = 200;
                    DataSet ds = new DataSet();
                    da.Fill(ds);
                    if (ds.Tables.Count > 0)
                    {
                        if (ds.Tables[0].Rows.Count > 0)
                        {
                            DataTable dt = new DataTable();
                            dt = ds.Tables[0];
                            string _audit_group_name = "";
                            foreach (DataRow row in dt.Rows)
                            {
                                // The query returns one column, so this inner loop runs once per
                                // row; names that match no grid row are ignored.
                                foreach (DataColumn col in dt.Columns)
                                {
                                    _audit_group_name = row[col].ToString();
                                    foreach (GridViewRow row1 in GridViewAudit_Setting_Srvr_Lvl.Rows)
                                    {
                                        if (row1.RowType == DataControlRowType.DataRow)
                                        {
                                            if (row1.Cells[1].Text.ToString() == _audit_group_name.ToString())
                                            {
                                                CheckBox checkbox = (CheckBox)row1.FindControl("chkRow");
                                                checkbox.Checked = true;
                                            }
                                        }
                                    }
                                }

                            }
                        }
                        else
                        {
                                results = "Error - Ensure User has Admin Priviledge, Could not read Server's Audit setting.";

                        }
                    }
                        }
                    }
                catch (Exception ex)
                {
                    results = "Error - " + ex.Message.ToString();
                }
                   
                }
            return results;
        }


        /// <summary>
        /// Fills the server, login, job name and e-mail boxes from the saved job whose ID is in
        /// Session; the password is not loaded, so it must be typed before connecting. Disabling
        /// the server box stops the server from being changed on this page. If several rows match,
        /// the last one read wins.
        /// </summary>
        protected void LoadAudit_Job_Config()
        {
            string _get_audit_job_config = "select ServerAddress,UserID , JobName,j.JobExecutionStatusEmailRecepient"+ 
            " from AuditMe_Cred c with(nolock) inner join JobMaster j  with(nolock) on c.JobID = j.JobID  where c.JobID = @JobID";

            using (var conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                if (conn.State == ConnectionState.Closed) conn.Open();

                using (SqlCommand cmd = new SqlCommand(_get_audit_job_config, conn))
                {
                    cmd.CommandType = CommandType.Text;
                    // Session["Aud_JobID"] must be set before the first request; ToString on a
                    // missing entry throws.
                    cmd.Parameters.AddWithValue("@JobID", Session["Aud_JobID"].ToString());
                    SqlDataReader dataReader = cmd.ExecuteReader();
                    if (dataReader.HasRows)
                    {
                        while (dataReader.Read())
                        {

                            TextBoxServer.Text = dataReader[0].ToString();
                            TextBoxUser.Text = dataReader[1].ToString();
                            txtbx_JobName.Text = dataReader[2].ToString();
                            TextBoxEmailAddress.Text = dataReader[3].ToString();
                            TextBoxServer.Enabled = false; 
                        }
                        dataReader.Close();
                        dataReader.Dispose();
                    }
                }
            }
        }


    }
}
