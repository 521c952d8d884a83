/*
 * Code-behind for a page that builds and schedules SQL Server maintenance jobs: shrink, index
 * rebuild or reorganize, statistics update, monitoring-data purge and a cache refresh. Connecting
 * with the typed server credentials fills a checkbox list with the server's online databases. The
 * chosen database name is kept in view state across postbacks. The preview and save handlers both
 * read it and append one T-SQL fragment for each ticked option. Preview only shows the composed
 * script in a browser alert. Save writes the script, the option flags and the encrypted password
 * to the configured planner database, then redirects to the job list.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.Data.Common;
using System.Text;

using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

namespace MySQLBackupWebApp
{
    public partial class Index_Shrink_DB : System.Web.UI.Page
    {
        /// <summary>
        /// Filled by the selection handler, but a new page instance is created for each request, so
        /// the handlers that need the name read ViewState["DBNAME"] instead.
        /// </summary>
        public string DBName = "";
        public string backupserverpath = "";
        public string preparedSqlCommand = "";

        protected void Page_Init(object sender, EventArgs e)
        {
            // Registered before the posted view state is read, so that it is decrypted as well.
            Page.RegisterRequiresViewStateEncryption();
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // ListItem attributes are not stored in view state, so the client click handler is
            // attached on every request, postbacks included.
            for (int i = 0; i < DatabaseCheckBoxList.Items.Count; i++)
            {
                DatabaseCheckBoxList.Items[i].Attributes.Add("onclick", "MutExChkList(this)");
            }

            // Seeds every view-state key only on the first request; later postbacks keep whatever
            // the handlers stored.
            if (!IsPostBack)
            {
                ViewState["StorageLocation"] = "";
                ViewState["PreparedSQL1"] = "";
                ViewState["CopyOnly"] = "";
                ViewState["Compress"] = "";
                ViewState["VerifyDB"] = "";
                ViewState["CONTINUE_AFTER_ERROR"] = "";
                ViewState["FullBackup"] = "N";
                ViewState["DiffBackup"] = "N";
                ViewState["TransactionLogBackup"] = "N";
                ViewState["DefaultDBtoConnect"] = "";
                ViewState["scheduleID"] = Guid.NewGuid().ToString();
                ViewState["CheckBoxPErformCheckSum"] = "";
                // Starting DBNAME as an empty string lets the preview and save handlers call
                // ToString on it without a null check, even before any database is selected.
                ViewState["DBNAME"] = "";
                DropDownListFillFactor.Items.Clear();

                // Loop bounds 1 through 100 inclusive give every fill-factor percentage, with text
                // and value equal, so the value parses directly as a number later.
                for (int i = 1; i < 101; i++)
                {
                    ListItem li = new ListItem();
                    li.Text = i.ToString();
                    li.Value = i.ToString();
                    DropDownListFillFactor.Items.Add(li);
                }

            }

            // Runs on every request, postbacks included, so the buttons stay disabled even after
            // view state is restored.
            DisableActionControlsForNonAdmin();
        }

        protected void DisableActionControlsForNonAdmin()
        {
            // Convert.ToBoolean on a null session entry yields false, so a session with no "Roles"
            // value is treated as read-only. A non-boolean string there would throw.
            if (!Convert.ToBoolean(Session["Roles"]))
            {
                ConnectButton.Enabled = false;
                ConnectButton.ToolTip = "Read-Only Access: You do not have permission to perform this action.";
                ButtonSaveJob.Enabled = false;
                ButtonSaveJob.ToolTip = "Read-Only Access: You do not have permission to perform this action.";
            }
        }
        protected void ConnectButton_Click(object sender, EventArgs e)
        {
            // First Set Hidden Fields
            HiddenFieldServerName.Value = ServerNametxtbox.Text.ToString();
            // The hidden fields carry the connection values into later postbacks, where the save
            // handler reads them instead of the text boxes.
            HiddenFieldUserID.Value = UserIDTextBox.Text.ToString();
            HiddenFieldPassword.Value = PasswordTextBox.Text.ToString();
            ViewState["DefaultDBtoConnect"] = TextBoxDefDB.Text.ToString();
            // SqlConnectionStringBuilder quotes each value, so characters such as ';' in the
            // server name, user or password cannot split into extra connection-string keywords.
            string strConnection = new SqlConnectionStringBuilder
            {
                DataSource = ServerNametxtbox.Text,
                InitialCatalog = ViewState["DefaultDBtoConnect"].ToString(),
                UserID = UserIDTextBox.Text,
                Password = HiddenFieldPassword.Value
            }.ConnectionString;
            // Only databases whose state is ONLINE are listed; the result's "Name" column feeds
            // both the text and the value of each list item.
            String strSQL = "select * from sys.databases where state_desc = 'ONLINE' ";

            try
            {
                // Call the SQLHelper Class to Connect to SQL Server
                SQLHelperClass objSQLHelper = new SQLHelperClass(strConnection);

                // Populate the List with the Database Names
                SqlDataAdapter da = new SqlDataAdapter(strSQL, strConnection);
                DataSet ds = new DataSet();
                // Fill opens and closes its own connection from the connection string. A SELECT
                // always yields one table, so Tables[0] exists even with zero rows.
                da.Fill(ds);

                // On an empty result the list is not rebound, so it keeps any items from an
                // earlier connect.
                if (ds.Tables[0].Rows.Count != 0)
                {
                    DatabaseCheckBoxList.DataSource = ds;
                    DatabaseCheckBoxList.DataTextField = "Name";
                    DatabaseCheckBoxList.DataValueField = "Name";
                    DatabaseCheckBoxList.DataBind();
                }
                else
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append(@"<script type = 'text/javascript'>");
                    sb.Append("window.onload=function(){");
                    sb.Append("alert('");
                    sb.Append("List Of Database could not be found");
                    sb.Append("')};");
                    sb.Append("</script>");
                    // The key "alert" keeps the block from being registered twice on one page. The
                    // alert runs from window.onload, after the page has rendered.
                    ClientScript.RegisterClientScriptBlock(GetType(), "alert", sb.ToString());
                }

                // Close the Connection
                objSQLHelper.CloseConnection.ToString();
            }
            catch (Exception ex)
            {
                // Serializing the message gives a quoted, escaped JavaScript string literal, so
                // quotes or line breaks in the exception text cannot break the generated alert
                // call.
                var jsonSerialiser = new System.Web.Script.Serialization.JavaScriptSerializer();
                string ErrorMessage = jsonSerialiser.Serialize("Backup command had Error : " + ex.Message.ToString());
                string popupScript = string.Format("alert({0});", ErrorMessage);

                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "",
                                                            popupScript,
                                                            true);
            }
        }

        protected void DatabaseCheckBoxList_DataBinding(object sender, EventArgs e)
        {

        }

        protected void DatabaseCheckBoxList_SelectedIndexChanged(object sender, EventArgs e)
        {
            foreach (ListItem item in DatabaseCheckBoxList.Items)
            {
                // Each pass assigns the same SelectedValue, so DBName ends as the first selected
                // item's value, or empty when nothing is selected.
                DBName = DatabaseCheckBoxList.SelectedValue.ToString();
            }

            // Storing the name in view state is what lets the preview and save handlers, which run
            // on later postbacks, know the chosen database.
            ViewState["DBNAME"] = DBName.ToString();
        }

        protected void ButtonCancel_Click(object sender, EventArgs e)
        {
            Response.Redirect("DashBoard.aspx");
        }

        protected void RadioButton_Shrink_CheckedChanged(object sender, EventArgs e)
        {
            // The panel's visibility follows CheckBox_Shrink, not the sender, whichever control
            // raised the event.
            if (CheckBox_Shrink.Checked)
            {
                Panel_Shrink.Visible = true;
            }
            else
            {
                Panel_Shrink.Visible = false;
            }
        }

        protected void CheckBoxRebuild_CheckedChanged(object sender, EventArgs e)
        {
            if (CheckBoxRebuild.Checked)
            {
                PanelRebuild.Visible = true;
            }
            else
            {
                PanelRebuild.Visible = false;
            }
        }

        protected void PreparedSQLCmdShowButton_Click(object sender, EventArgs e)
        {

            String DBName = ViewState["DBNAME"].ToString();
            // Two escaped forms are needed. Doubling ']' keeps the name inside [ ] brackets, and
            // doubling a single quote keeps it inside N'...' literals. For example, a]b'c becomes
            // [a]]b'c] and N'a]b''c'.
            String DBNameIdentifier = DBName.Replace("]", "]]");
            String DBNameLiteral = DBName.Replace("'", "''");

            // Prepare the SQL Command String
            String sqlCommand = " Use [" + DBNameIdentifier + "] ";

            if (CheckBox_Shrink.Checked)
            {
                // The three radio checks are independent ifs; each checked one appends its own
                // fragment in this order.
                if (RadioButtonFullDB.Checked)
                {
                    // The second argument, 1, is the target free-space percentage SHRINKDATABASE
                    // tries to leave in the database.
                    sqlCommand = sqlCommand + " DBCC SHRINKDATABASE(N'" + DBNameLiteral + "', 1 ) ";
                }
                if (RadioButtonDataFile.Checked)
                {
                    // Builds one DBCC SHRINKFILE per data (ROWS) file of the database into @sql,
                    // then executes it. TRUNCATEONLY releases only free space at the end of each
                    // file.
                    sqlCommand = sqlCommand + " Declare @sql nvarchar(max)=''; select @sql=@sql+  'DBCC SHRINKFILE (N'''+mf.name+''' , 0, TRUNCATEONLY) ' from sys.master_files mf " +
                                              "INNER JOIN sys.databases db ON db.database_id = mf.database_id where db.name = '" + DBNameLiteral + "' and type_desc = 'ROWS' ; exec (@sql) ";
                }
                if (RadioButtonLogFile.Checked)
                {
                    // Same pattern as the data-file branch, but it selects only LOG files.
                    sqlCommand = sqlCommand + " Declare @sql nvarchar(max)=''; select @sql=@sql+  'DBCC SHRINKFILE (N'''+mf.name+''' , 0, TRUNCATEONLY) ' from sys.master_files mf " +
                                              "INNER JOIN sys.databases db ON db.database_id = mf.database_id where db.name = '" + DBNameLiteral + "' and type_desc = 'LOG' ; exec (@sql) ";
                }
            }

            // Stays 1 unless a rebuild is requested; then it takes the dropdown value, which lies
            // from 1 to 100.
            int FillFactor = 1;
            if (CheckBoxRebuild.Checked)
            {
                FillFactor = Convert.ToInt16(DropDownListFillFactor.SelectedValue.ToString());
                if (CheckBoxWithOnline.Checked)
                {
                    // For each user table (type 'u', not shipped with SQL Server), the batch
                    // appends an ALTER INDEX ALL ... REBUILD with the fill factor and ONLINE = ON,
                    // plus a PRINT naming the table, and executes the concatenation.
                    sqlCommand = sqlCommand + " Declare @sql1 nvarchar(max)='';  select @sql1=@sql1+ 'ALTER INDEX ALL ON ['+ s.name+ '].['+ o.name+'] " +
                                              "REBUILD WITH (FILLFACTOR =" + FillFactor.ToString() + ",ONLINE = ON ) ; Print ''Rebuilding of Index on table - '+  o.name +' completed. ''; ' from sys.objects o " +
                                              "  inner join sys.schemas s on o.schema_id = s.schema_id " +
                                              "  where type='u' and is_ms_shipped=0; exec (@sql1) ";
                }
                else
                {
                    // Same per-table rebuild without ONLINE = ON.
                    sqlCommand = sqlCommand + " Declare @sql1 nvarchar(max)='';  select @sql1=@sql1+ 'ALTER INDEX ALL ON ['+ s.name+ '].['+ o.name+'] " +
                                              "REBUILD WITH (FILLFACTOR =" + FillFactor.ToString() + " ) ; Print ''Rebuilding of Index on table - '+  o.name +' completed. ''; ' from sys.objects o " +
                                              "  inner join sys.schemas s on o.schema_id = s.schema_id " +
                                              "  where type='u' and is_ms_shipped=0 ; exec (@sql1) ";
                }
            }

            if (CheckBoxReorganize.Checked)
            {
                // sp_msforeachtable replaces '?' with each table's name and runs the statement
                // once per table; the PRINT runs once afterwards.
                sqlCommand = sqlCommand + @" Exec sp_msforeachtable 'ALTER INDEX ALL ON ? Reorganize '  Print 'Index successfully Reorganized for all tables.'";
            }

            if (CheckBoxStats.Checked)
            {
                // FULLSCAN reads every row of each table instead of sampling when statistics are
                // rebuilt.
                sqlCommand = sqlCommand + @"  EXEC sp_MSForEachTable 'UPDATE STATISTICS ? WITH FULLSCAN;'  ";
            }



            // Nothing is executed here; the composed script is only shown in an alert, using the
            // same JSON-string escaping as the error path.
            var jsonSerialiser = new System.Web.Script.Serialization.JavaScriptSerializer();
            string ErrorMessage = jsonSerialiser.Serialize(sqlCommand.ToString());
            string popupScript = string.Format("alert({0});", ErrorMessage);

            ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "",
                                                        popupScript,
                                                        true);
        }

        protected void ButtonSaveJob_Click(object sender, EventArgs e)
        {
            // The composition below repeats the preview handler and also records which options
            // were chosen, for the Index_Shrink_Stats row.
            String DBName = ViewState["DBNAME"].ToString();
            String DBNameIdentifier = DBName.Replace("]", "]]");
            String DBNameLiteral = DBName.Replace("'", "''");

            // A fresh GUID per save; the same value is the key for both the Index_Shrink_Stats row
            // and the JobMaster row, linking them.
            String JobID = Guid.NewGuid().ToString();

            // Prepare the SQL Command String
            String sqlCommand = " Use [" + DBNameIdentifier + "] ";

            Boolean ShrikDBRequired = false;
            // If more than one shrink radio is checked, the last checked branch in this order sets
            // the level. FULLDB, DATAFILE and LOGFILE are the stored values.
            String ShinkDB_AtWhichLevel = "";
            if (CheckBox_Shrink.Checked)
            {
                ShrikDBRequired = true;
                if (RadioButtonFullDB.Checked)
                {
                    ShinkDB_AtWhichLevel = "FULLDB";
                    sqlCommand = sqlCommand + " DBCC SHRINKDATABASE(N'" + DBNameLiteral + "', 1 ) ";
                }
                if (RadioButtonDataFile.Checked)
                {
                    ShinkDB_AtWhichLevel = "DATAFILE";
                    sqlCommand = sqlCommand + " Declare @sql nvarchar(max)=''; select @sql=@sql+  'DBCC SHRINKFILE (N'''+mf.name+''' , 0, TRUNCATEONLY) ' from sys.master_files mf " +
                                              "INNER JOIN sys.databases db ON db.database_id = mf.database_id where db.name = '" + DBNameLiteral + "' and type_desc = 'ROWS' ; exec (@sql) ";
                }
                if (RadioButtonLogFile.Checked)
                {
                    ShinkDB_AtWhichLevel = "LOGFILE";
                    sqlCommand = sqlCommand + " Declare @sql nvarchar(max)=''; select @sql=@sql+  'DBCC SHRINKFILE (N'''+mf.name+''' , 0, TRUNCATEONLY) ' from sys.master_files mf " +
                                              "INNER JOIN sys.databases db ON db.database_id = mf.database_id where db.name = '" + DBNameLiteral + "' and type_desc = 'LOG' ; exec (@sql) ";
                }
            }

            Boolean RebuildIndexRequired = false;
            // Saved as 1 when no rebuild is chosen, so the Fill_factor column always has a value.
            int FillFactor = 1;
            Boolean RebuildIndex_WithOnline = false;
            if (CheckBoxRebuild.Checked)
            {
                RebuildIndexRequired = true;
                FillFactor = Convert.ToInt16(DropDownListFillFactor.SelectedValue.ToString());
                if (CheckBoxWithOnline.Checked)
                {
                    RebuildIndex_WithOnline = true;
                    sqlCommand = sqlCommand + " Declare @sql1 nvarchar(max)='';  select @sql1=@sql1+ 'ALTER INDEX ALL ON ['+ s.name+ '].['+ o.name+'] " +
                                              "REBUILD WITH (FILLFACTOR =" + FillFactor.ToString() + ",ONLINE = ON ) ; Print ''Rebuilding of Index on table - '+  o.name +' completed. ''; ' from sys.objects o " +
                                              "  inner join sys.schemas s on o.schema_id = s.schema_id " +
                                              "  where type='u' and is_ms_shipped=0; exec (@sql1) ";
                }
                else
                {
                    sqlCommand = sqlCommand + " Declare @sql1 nvarchar(max)='';  select @sql1=@sql1+ 'ALTER INDEX ALL ON ['+ s.name+ '].['+ o.name+'] " +
                                              "REBUILD WITH (FILLFACTOR =" + FillFactor.ToString() + " ) ; Print ''Rebuilding of Index on table - '+  o.name +' completed. ''; ' from sys.objects o " +
                                              "  inner join sys.schemas s on o.schema_id = s.schema_id " +
                                              "  where type='u' and is_ms_shipped=0 ; exec (@sql1) ";
                }
            }

            Boolean ReorganiseIndexRequired = false;
            if (CheckBoxReorganize.Checked)
            {
                ReorganiseIndexRequired = true;
                // Unlike the preview, the confirmation here is a SELECT, so running the job
                // returns a one-row result set instead of a message.
                sqlCommand = sqlCommand + @" Exec sp_msforeachtable 'ALTER INDEX ALL ON ? Reorganize '  Select 'Index successfully Reorganized for all tables.'";
            }

            Boolean UpdateStatsRequired = false;
            if (CheckBoxStats.Checked)
            {
                UpdateStatsRequired = true;
                sqlCommand = sqlCommand + @"  EXEC sp_MSForEachTable 'UPDATE STATISTICS ? WITH FULLSCAN;' ";
            }

            // SQLPanner Purge job
            if (CheckBoxSQLPlanner_Purge.Checked)
            {
                // @retain_days starts at 10 and is replaced only when an ApplicationConfiguration
                // row with that key exists. When no row matches, the SELECT assigns nothing and 10
                // is passed to the purge procedure.
                sqlCommand = sqlCommand + @"  DECLARE @retain_days int = 10 ; SELECT @retain_days = [val] FROM [ApplicationConfiguration] WITH(NOLOCK) WHERE [Keys] = 'PURGE_OLD_MONITORING_DATA'; EXEC [usp_purge_old_monitoring_data] @retain_days ";
            }

            // Refresh application parameter cache
            if (CheckBox_RefreshAppParamCache.Checked)
            {
                // Passes null and a fixed parameter name to the procedure; this fragment is stored
                // with the rest of the script.
                sqlCommand = sqlCommand + @" exec [usp_get_WaitType_Param_for_WaitType] null,'ALL_WAITTYPE_DB_POPULATE_PARAM_CACHE'  ";
            }

            // Save the record in SQLPlanner Compact Database
            string ConnectionString_SQLPlanner_Compact_DB = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            // The connection string comes from the "SQLPlanner_Compact_DB" entry in configuration.
            // An entry missing there fails before the try block, so that error is not shown as an
            // alert.
            SqlConnection conn_SQLPlanner_Compact_DB = new SqlConnection(ConnectionString_SQLPlanner_Compact_DB);

            try
            {
                // Opened only when closed, so the two commands below share one open connection.
                if (conn_SQLPlanner_Compact_DB.State == ConnectionState.Closed)
                {
                    conn_SQLPlanner_Compact_DB.Open();
                }

                // The two inserts run as separate commands with no shared transaction. If the
                // second fails, this Index_Shrink_Stats row stays in place.
                string strSQL_2 = "Insert into [Index_Shrink_Stats] ([JobID],[ServerAddress],[UserID],[PWD],[DBName],[JobExecutionStatusEmailRecepient],[CreatedDateTime],[ShrikDBRequired],[ShinkDB_AtWhichLevel],[ReorganiseIndexRequired],[UpdateStatsRequired],[RebuildIndexRequired],[Fill_factor],[REBUILDIndex_WithOnline],[SQLCommand]) " +
                       "values (@JobID,@ServerAddress,@UserID,@PWD,@DBName,@JobExecutionStatusEmailRecepient,@CreatedDateTime,@ShrikDBRequired,@ShinkDB_AtWhichLevel,@ReorganiseIndexRequired,@UpdateStatsRequired,@RebuildIndexRequired,@Fill_factor,@REBUILDIndex_WithOnline,@SQLCommand)";


                using (SqlCommand cmd_Insert_JobList_Summary = new SqlCommand(strSQL_2, conn_SQLPlanner_Compact_DB))
                {
                    cmd_Insert_JobList_Summary.Parameters.AddWithValue("@JobID", JobID.ToString());
                    cmd_Insert_JobList_Summary.Parameters.AddWithValue("@ServerAddress", HiddenFieldServerName.Value.ToString());
                    cmd_Insert_JobList_Summary.Parameters.AddWithValue("@UserID", HiddenFieldUserID.Value.ToString());
                    // The password from the hidden field is stored in encrypted form, via
                    // CryptoEngine with its CredentialKey, not as typed.
                    cmd_Insert_JobList_Summary.Parameters.AddWithValue("@PWD", CryptoEngine.Encrypt(HiddenFieldPassword.Value, CryptoEngine.CredentialKey));
                    cmd_Insert_JobList_Summary.Parameters.AddWithValue("@DBName", DBName.ToString());
                    // The recipient column in this table is left empty; the address the user
                    // entered goes into JobMaster below.
                    cmd_Insert_JobList_Summary.Parameters.AddWithValue("@JobExecutionStatusEmailRecepient", "");
                    cmd_Insert_JobList_Summary.Parameters.AddWithValue("@CreatedDateTime", System.DateTime.Now);
                    cmd_Insert_JobList_Summary.Parameters.AddWithValue("@ShrikDBRequired", ShrikDBRequired);
                    cmd_Insert_JobList_Summary.Parameters.AddWithValue("@ShinkDB_AtWhichLevel", ShinkDB_AtWhichLevel.ToString());
                    // These three flags are stored as the strings "True" or "False".
                    // ShrikDBRequired and REBUILDIndex_WithOnline are passed as booleans.
                    cmd_Insert_JobList_Summary.Parameters.AddWithValue("@ReorganiseIndexRequired", ReorganiseIndexRequired.ToString());
                    cmd_Insert_JobList_Summary.Parameters.AddWithValue("@UpdateStatsRequired", UpdateStatsRequired.ToString());
                    cmd_Insert_JobList_Summary.Parameters.AddWithValue("@RebuildIndexRequired", RebuildIndexRequired.ToString());
                    cmd_Insert_JobList_Summary.Parameters.AddWithValue("@Fill_factor", FillFactor);
                    cmd_Insert_JobList_Summary.Parameters.AddWithValue("@REBUILDIndex_WithOnline", RebuildIndex_WithOnline);
                    cmd_Insert_JobList_Summary.Parameters.AddWithValue("@SQLCommand", sqlCommand.ToString());

                    cmd_Insert_JobList_Summary.CommandType = CommandType.Text;
                    cmd_Insert_JobList_Summary.ExecuteNonQuery();
                    cmd_Insert_JobList_Summary.Dispose();
                }


                // One batch inserts the job row and may update the purge retention setting. The
                // UPDATE matches only when the purge box is ticked (@Purge = 1) and the days text
                // box is non-empty. Otherwise it touches no rows.
                string strSQL = "Insert into [JobMaster] ([JobID],[JobName],[JobDescription],[JobType],[IsDeleted],SendEmailOn,JobExecutionStatusEmailRecepient) " +
                              "Values (@JobID,@JobName,@JobDescription,@JobType,@IsDeleted,@SendEmailOn,@JobExecutionStatusEmailRecepient) " +
                              "update [ApplicationConfiguration] set val = @retain_days where [Keys] = 'PURGE_OLD_MONITORING_DATA' and @Purge = 1 and @retain_days <> '' ";
                using (SqlCommand cmd = new SqlCommand(strSQL, conn_SQLPlanner_Compact_DB))
                {
                    cmd.Parameters.AddWithValue("@JobID", JobID.ToString());
                    cmd.Parameters.AddWithValue("@JobName", txtbx_JobName.Text.ToString());
                    cmd.Parameters.AddWithValue("@JobDescription", txtbx_JobDescription.Text.ToString());
                    // Job type 3 is the fixed type value written for jobs saved from this page.
                    cmd.Parameters.AddWithValue("@JobType", 3);
                    cmd.Parameters.AddWithValue("@IsDeleted", 0);
                    cmd.Parameters.AddWithValue("@SendEmailOn", DropDownList_SendEmailCondition.SelectedValue);
                    cmd.Parameters.AddWithValue("@JobExecutionStatusEmailRecepient", TextBoxEmailAddress.Text.ToString());
                    // Passed as text, so the empty-string test in the UPDATE can skip an empty
                    // box. A non-numeric value would fail when SQL Server converts it for the
                    // int-style comparison or assignment.
                    cmd.Parameters.AddWithValue("@retain_days", TextBoxSQLPlanner_Purge_Days.Text.ToString());
                    cmd.Parameters.AddWithValue("@Purge", CheckBoxSQLPlanner_Purge.Checked);
                    cmd.CommandType = CommandType.Text;
                    cmd.ExecuteNonQuery();
                    cmd.Dispose();
                }
            }
            catch (Exception ex)
            {
                var jsonSerialiser = new System.Web.Script.Serialization.JavaScriptSerializer();
                string ErrorMessage = jsonSerialiser.Serialize("Index, Purge Job command had Error : " + ex.Message.ToString());
                string popupScript = string.Format("alert({0});", ErrorMessage);

                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "",
                                                            popupScript,
                                                            true);
                // Returning here skips the redirect, so the user stays on the page with the error
                // alert.
                return;
            }
            finally
            {
                // Close and Dispose run only when the connection reached the Open state; a failed
                // Open leaves nothing to close.
                if (conn_SQLPlanner_Compact_DB.State == System.Data.ConnectionState.Open)
                {
                    conn_SQLPlanner_Compact_DB.Close();
                    conn_SQLPlanner_Compact_DB.Dispose();
                }
            }

            // Reached only after both commands succeed, so the job list is shown only once the job
            // is saved.
            Response.Redirect("DashBoard_Monitored_JobList.aspx");
        }
    }
}
