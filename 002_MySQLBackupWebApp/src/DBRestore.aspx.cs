/*
 * Drives a multi-step web page that restores a SQL Server database from a backup file on the
 * server's disk. Connection details entered in the first view are tested against master, kept in
 * view state and handed to three path controls, then reused for every later query. Later views let
 * the user pick a backup file, either by browsing or from the msdb backup history grids, choose
 * data and log folders and restore options, and see a summary before the restore runs. The restore
 * is one batch that lists the backup's files and builds a RESTORE DATABASE statement with a MOVE
 * for each file. Sessions without the admin flag get Connect and Restore disabled on every
 * request.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Net.Http;
using System.IO;

namespace MySQLBackupWebApp
{
    public partial class DBRestore : System.Web.UI.Page
    {
        
        protected void Page_Load(object sender, EventArgs e)
        {
            // View state carries the server name, user ID and password, so encryption is requested
            // for it on every request, postbacks included.
            Page.RegisterRequiresViewStateEncryption();

            // Only the first GET seeds these keys; later handlers call ToString() on them, which
            // would throw if a key had never been set.
            if (!IsPostBack)
            {
                RadioButton_BackupSetFamily.Visible = false;

                ViewState["ServerName"] = "";
                ViewState["UserID"] = "";
                ViewState["Password"] = "";
                ViewState["RestoreCommamnd"]= "";
                ViewState["DBName"] = "";
                ViewState["SelectedDBFileNameLocation"] = "";
                // View 0 is the connection step; the other views are reached only through the
                // button handlers below.
                MultiView1.ActiveViewIndex = 0;  

                // Both source panels start hidden until one of the source radio buttons is chosen.
                Panel_BackupSet_Options.Visible = false;
                Panel_Browse_Options.Visible = false;
            }

            // Runs on postbacks as well as the first load, so the buttons stay disabled whatever
            // the earlier view state held.
            DisableActionControlsForNonAdmin();


        }
        protected void DisableActionControlsForNonAdmin()
        {
            // Convert.ToBoolean(null) returns false, so a session with no Roles value is treated
            // as read-only; a string value must parse as "true" or "false", or this throws
            // FormatException.
            if (!Convert.ToBoolean(Session["Roles"]))
            {
                // Disable Connect and Restore buttons
                ConnectButton.Enabled = false;
                ConnectButton.ToolTip = "Read-Only Access: You do not have permission to perform this action.";

                ButtonRestore.Enabled = false;
                ButtonRestore.ToolTip = "Read-Only Access: You do not have permission to perform this action.";                
            }
        }

        protected void ConnectButton_Click(object sender, EventArgs e)
        {
            try
            {
                // Credentials are saved before the test connection, so they stay in view state
                // even when the connection below fails.
                ViewState["ServerName"] = ServerNametxtbox.Text.ToString();
                ViewState["UserID"] = UserIDTextBox.Text.ToString();
                ViewState["Password"] = PasswordTextBox.Text.ToString();

                // Each of the three path controls gets its own copy of the credentials so it can
                // query the server on its own.
                Restore_BrowseBackupfile.Labelserver1 = ViewState["ServerName"].ToString();
                Restore_BrowseBackupfile.LabelUID1 =  ViewState["UserID"].ToString();
                Restore_BrowseBackupfile.LabelPwd1 = ViewState["Password"].ToString();

                RestoreSQLServerDataFileLocation.Labelserver1 = ViewState["ServerName"].ToString();
                RestoreSQLServerDataFileLocation.LabelUID1 = ViewState["UserID"].ToString();
                RestoreSQLServerDataFileLocation.LabelPwd1 = ViewState["Password"].ToString();

                RestoreSQLServerLogFileLocation.Labelserver1 = ViewState["ServerName"].ToString();
                RestoreSQLServerLogFileLocation.LabelUID1 = ViewState["UserID"].ToString();
                RestoreSQLServerLogFileLocation.LabelPwd1 = ViewState["Password"].ToString();



                // Opening a connection to master is only a credential and reachability check; no
                // query runs, and any failure goes to the catch below.
                using (SqlConnection cn = new SqlConnection(new SqlConnectionStringBuilder { DataSource = ViewState["ServerName"].ToString(), InitialCatalog = "master", UserID = ViewState["UserID"].ToString(), Password = ViewState["Password"].ToString() }.ConnectionString))
                {


                    if (cn.State == ConnectionState.Closed)
                    {
                        cn.Open();
                    }

                    cn.Close();
                    cn.Dispose();
                } 



                // Reached only when Open succeeded; on failure the page stays on view 0 and shows
                // the error.
                MultiView1.ActiveViewIndex = 1;



            }
            catch (Exception ex)
            {
                // Serializing the message yields a quoted JavaScript string literal, so quotes or
                // line breaks in the error text become escapes instead of breaking the alert call.
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                var json = serializer.Serialize(ex.Message.ToString());

                string script = string.Format("alert({0});", json);
                // Scripts registered with the same type and key are added only once per request,
                // so at most one such alert appears.
                ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "someKey", script, true);

            }
        }

        protected void GridView_BackupSet_OnRowCommand(object sender, GridViewCommandEventArgs e)
        {
            if (e.CommandName == "SelectDBFile")
            {

                // CommandArgument comes from the clicked row; this key only feeds the label here
                // and is not the one the restore reads.
                ViewState["SelectedFullDBFileNameLocation"] = e.CommandArgument;
                Lbl_SelDBName.Text = "Selected Database location and File Name to Restore is : " + ViewState["SelectedFullDBFileNameLocation"].ToString();

            }
        }
        protected void GridView_Diff_BackupSet_OnRowCommand(object sender, GridViewCommandEventArgs e)
        {
            if (e.CommandName == "SelectDiffDBFile")
            {

                // Differential picks go into their own key, but share the label with the other
                // grids, so the label shows whichever row was picked last.
                ViewState["SelectedDiffDBFileNameLocation"] = e.CommandArgument;
                Lbl_SelDBName.Text = "Selected Database location and File Name to Restore is : " + ViewState["SelectedDiffDBFileNameLocation"].ToString();

            }
        }


        protected void GridView_Log_BackupSet_OnRowCommand(object sender, GridViewCommandEventArgs e)
        {
            if (e.CommandName == "SelectLogDBFile")
            {

                // Same pattern for log backups: stored under a separate key and echoed in the
                // shared label.
                ViewState["SelectedLogDBFileNameLocation"] = e.CommandArgument;
                Lbl_SelDBName.Text = "Selected Database location and File Name to Restore is : " + ViewState["SelectedLogDBFileNameLocation"].ToString();

            }
        }


        protected void ButtonRestore_Click(object sender, EventArgs e)
        {

            string RestoreDBName = TextBoxDBName.Text.ToString();
            // The backup path for the restore is always re-read from the browse control here,
            // overwriting whatever this key held from the step 2 button.
            ViewState["SelectedDBFileNameLocation"] = Restore_BrowseBackupfile.TextBoxServerDiskSelectedPath.ToString();
            // Every data and log file is moved into the chosen folders, so both must be given.
            if (RestoreSQLServerDataFileLocation.TextBoxServerDiskSelectedPath.Length == 0 || RestoreSQLServerLogFileLocation.TextBoxServerDiskSelectedPath.Length == 0)
            {
                ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "someKey", "alert(\"Please select the data and log file locations.\");", true);
                return;
            }
            string mdfRestorPath = RestoreSQLServerDataFileLocation.TextBoxServerDiskSelectedPath.ToString();
            // Length was checked above, so Length - 1 is at least 0; for example "D:\Data" becomes
            // "D:\Data\", while "D:\Data\" is left as is, because the batch appends file names
            // straight onto this path.
            if (mdfRestorPath.Substring(mdfRestorPath.ToString().Length - 1, 1) != "\\")
            {
                mdfRestorPath = mdfRestorPath.ToString() + "\\";
            }
            else
            {
                mdfRestorPath = mdfRestorPath.ToString();
            }

            string ldfRestorPath = RestoreSQLServerLogFileLocation.TextBoxServerDiskSelectedPath.ToString();
            // Same trailing backslash rule for the log folder, so "E:\Logs" plus a logical name
            // "Sales_log" gives "E:\Logs\Sales_log.ldf".
            if (ldfRestorPath.Substring(ldfRestorPath.ToString().Length - 1, 1) != "\\")
            {
                ldfRestorPath = ldfRestorPath.ToString() + "\\";
            }
            else
            {
                ldfRestorPath = ldfRestorPath.ToString();
            }


            // Each option string starts with a comma because it is spliced into the WITH list
            // after NOUNLOAD in the batch below.
            string overwrite_ReplaceOption = "";
            if (CheckBoxWithReplace.Checked == true)
            {
                overwrite_ReplaceOption = " ,REPLACE ";
            }
            string WithReplication = "";
            if (CheckBoxReplication.Checked == true)
            {
                WithReplication = " ,KEEP_REPLICATION ";
            }

            string WithRecoveryOption = "";

            // Choosing NORECOVERY clears KEEP_REPLICATION, so the WITH list never carries both;
            // otherwise both options stay empty and the restore uses the server's default
            // recovery.
            if (RadioButtonNoRecovery.Checked == true)
            {

                WithRecoveryOption = " ,NORECOVERY ";
                WithReplication = "";
            }
            else
            {
                WithRecoveryOption = "";
            }


            // Quotes in the parameters are doubled because the paths are pasted into dynamic SQL
            // string literals, and QUOTENAME brackets the database name. RESTORE FILELISTONLY
            // fills a temp table whose columns must match its result set, so a SnapshotUrl column
            // is added when ProductMajorVersion is 13 or higher. Each data file is moved to data
            // folder + logical name + last four characters of its physical name, e.g. "Sales" from
            // "C:\old\Sales.mdf" goes to "D:\Data\Sales.mdf"; log files get ".ldf". FILE = 1 takes
            // the first backup set on the media, and STATS = 10 reports progress every 10 percent.
            string restoreCommandText = "DECLARE @Path VARCHAR(1000)= REPLACE(@BackupFilePath, '''', ''''''), @RestoreDataPath NVARCHAR(max)= REPLACE(@DataFilePath, '''', '''''')   ,@RestoreLogPath NVARCHAR(max)= REPLACE(@LogFilePath, '''', '''''')  Declare @DBName Nvarchar(100) = QUOTENAME(@RestoreDBName)  Create Table #TABLERestoreCK (LogicalName VARCHAR(128) , [PhysicalName] VARCHAR(128) ,    [Type] VARCHAR ,  [FileGroupName] VARCHAR(128) , [Size] VARCHAR(128) ,  [MaxSize] VARCHAR(128) , [FileId] VARCHAR(128) ,  [CreateLSN] VARCHAR(128) ,    [DropLSN] VARCHAR(128) ,  [UniqueId] VARCHAR(128) , [ReadOnlyLSN] VARCHAR(128) ,[ReadWriteLSN] VARCHAR(128) ,[BackupSizeInBytes] VARCHAR(128) , [SourceBlockSize] VARCHAR(128) ,[FileGroupId] VARCHAR(128),[LogGroupGUID] VARCHAR(128), [DifferentialBaseLSN] VARCHAR(128),[DifferentialBaseGUID] VARCHAR(128) , [IsReadOnly] VARCHAR(128) , [IsPresent] VARCHAR(128) , [TDEThumbprint] VARCHAR(128) )   if (SELECT CAST(SERVERPROPERTY('ProductMajorVersion')  AS INT)) >=13 alter Table #TABLERestoreCK add SnapshotUrl VARCHAR(528)   DECLARE @LogicalNameData VARCHAR(128) ,    @LogicalNameLog VARCHAR(128) INSERT INTO #TABLERestoreCK EXEC( 'RESTORE FILELISTONLY    FROM DISK=''' + @Path + '''   ') DECLARE @restoreScript NVARCHAR(max)='RESTORE DATABASE ' + QUOTENAME(@RestoreDBName) + ' FROM DISK =''' + @Path + '''  WITH FILE = 1 '  SELECT @restoreScript +=CHAR(10) + ' ,MOVE  ''' +  LogicalName + ''' TO ''' +   @RestoreDataPath  + LogicalName + RIGHT(PhysicalName,4) + ''''    FROM #TABLERestoreCK      WHERE Type = 'D' SELECT @restoreScript += ' ,MOVE  ''' +  LogicalName + ''' TO ''' + @RestoreLogPath  + LogicalName + '.ldf''' FROM #TABLERestoreCK   WHERE Type = 'L'  SET @restoreScript += ' , NOUNLOAD " + WithRecoveryOption.ToString() + overwrite_ReplaceOption.ToString() + WithReplication.ToString() + ", STATS = 10 '   exec (@restoreScript) ; Drop Table #TABLERestoreCK ; ";

            // Credentials come from view state set by the Connect handler; if Connect never ran,
            // they are the empty strings seeded on the first load.
            string connectionstr = new SqlConnectionStringBuilder { DataSource = ViewState["ServerName"].ToString(), InitialCatalog = "master", UserID = ViewState["UserID"].ToString(), Password = ViewState["Password"].ToString() }.ConnectionString;
            try
            {




                using (SqlConnection conn = new SqlConnection(connectionstr))
                {


                    using (SqlCommand command = new SqlCommand(restoreCommandText, conn))
                    {
                        // Only these four values go in as parameters; the option strings are fixed
                        // text chosen above and are concatenated into the batch.
                        command.Parameters.AddWithValue("@BackupFilePath", ViewState["SelectedDBFileNameLocation"].ToString());
                        command.Parameters.AddWithValue("@DataFilePath", mdfRestorPath.ToString());
                        command.Parameters.AddWithValue("@LogFilePath", ldfRestorPath.ToString());
                        command.Parameters.AddWithValue("@RestoreDBName", RestoreDBName.ToString());

                        conn.Open();
                        // CommandTimeout is in seconds, so 999000 allows the restore to run for
                        // about 11.5 days before the client gives up.
                        command.CommandTimeout = 999000;

                        command.ExecuteNonQuery();

                        conn.Close();
                        conn.Dispose();

                    }


                }


                StringBuilder sb = new StringBuilder();
                // This success alert goes through ClientScript and waits for window.onload, while
                // errors use ScriptManager with the "someKey" key.
                sb.Append(@"<script type = 'text/javascript'>");
                sb.Append("window.onload=function(){");
                sb.Append("alert('");
                sb.Append("Databse Restored successfully.");
                sb.Append("')};");
                sb.Append("</script>");
                ClientScript.RegisterClientScriptBlock(GetType(), "alert", sb.ToString());



            }
            catch (Exception ex)
            {

                // Any failure from the connection, the file list or the restore itself ends up
                // here as one alert with the server's message.
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                var json = serializer.Serialize(ex.Message.ToString());

                string script = string.Format("alert({0});", json);
                ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "someKey", script, true);

            }
        }

        protected void ButtonGoToStep2_Click(object sender, EventArgs e)
        {

            MultiView1.ActiveViewIndex = 2;
            // Saves the browsed backup path before leaving the browse step, so the step 4 summary
            // can show it.
            ViewState["SelectedDBFileNameLocation"] = Restore_BrowseBackupfile.TextBoxServerDiskSelectedPath.ToString();
        }

        protected void ButtonGoToStep1_Click(object sender, EventArgs e)
        {
            MultiView1.ActiveViewIndex = 1;
        }

        protected void ButtonGoToStep3_Click(object sender, EventArgs e)
        {
            MultiView1.ActiveViewIndex = 3;

        }

        protected void ButtonGoToStep2_Click1(object sender, EventArgs e)
        {
            // Unlike ButtonGoToStep2_Click, this one only switches views and leaves the saved
            // backup path untouched.
            MultiView1.ActiveViewIndex = 2;
        }

        protected void ButtonGoToStep4_Click(object sender, EventArgs e)
        {
            // Builds the summary text only; the restore handler reads the check boxes again
            // itself. With Replace and No Recovery checked, this gives " With Replace  , With No
            // Recovery"; with only Replication checked, the text starts with " , With
            // Replication".
            string overwriteConfig = "";
            MultiView1.ActiveViewIndex = 4;
            if (CheckBoxWithReplace.Checked == true)
            {
                overwriteConfig = " With Replace ";
            }

            if (CheckBoxReplication.Checked == true)
            {
                overwriteConfig += " , With Replication ";
            }

            if (RadioButtonRecovery.Checked == true)
            {
                overwriteConfig += " , With Recovery";
            }
            else if (RadioButtonNoRecovery.Checked == true)
            {
                overwriteConfig += " , With No Recovery";
            }

            // The backup file shown is the value saved by the step 2 button, while the two folder
            // paths are read live from their controls.
            LabelView1.Text = " Database Name To create : " + TextBoxDBName.Text.ToString() + "\n " +
                              ",Backup file selected : " + ViewState["SelectedDBFileNameLocation"].ToString() + "\n  " +
                              ",mdf file restore location : " + RestoreSQLServerDataFileLocation.TextBoxServerDiskSelectedPath.ToString() + "\n  " +
                              ",ldf file restore location: " + RestoreSQLServerLogFileLocation.TextBoxServerDiskSelectedPath.ToString() + "\n " + overwriteConfig.ToString();

        }

        protected void ButtonCancelRestore_Click(object sender, EventArgs e)
        {
            // Redirecting gives a fresh GET, so IsPostBack is false and Page_Load reseeds every
            // view state key and returns to view 0.
            Response.Redirect ("DBRestore.aspx");
        }

        protected void ButtonClear_Click(object sender, EventArgs e)
        {
            // Only the text boxes are cleared; credentials saved in view state by an earlier
            // Connect remain and are still used by later queries.
            ServerNametxtbox.Text = "";
            UserIDTextBox.Text = "";
            PasswordTextBox.Text = "";
        }
        protected void RadioButton_BackupSetFamily_CheckedChanged(object sender, EventArgs e)
        {
            Panel_BackupSet_Options.Visible = true;
            Panel_Browse_Options.Visible = false;
            // The backup grid stays hidden until a database is chosen in the drop-down.
            GridView_BackupSet.Visible = false;

            string connectionstr = new SqlConnectionStringBuilder { DataSource = ViewState["ServerName"].ToString(), InitialCatalog = "master", UserID = ViewState["UserID"].ToString(), Password = ViewState["Password"].ToString() }.ConnectionString;

            // The placeholder row comes first in the UNION, so the list holds at least that row
            // even on a server with no backup history. NOLOCK reads msdb without waiting on locks
            // held by running backups.
            string sqlDB = "select '- Select Database' database_name union SELECT distinct database_name FROM    msdb.dbo.backupset b with(nolock),  msdb.dbo.backupmediafamily mf  with(nolock) WHERE    b.media_set_id = mf.media_set_id";

            try
            {

                using (SqlConnection conn = new SqlConnection(connectionstr))
                {
                    if (conn.State == ConnectionState.Closed)
                    {
                        conn.Open();
                    }

                    SqlDataAdapter adapt = new SqlDataAdapter(sqlDB, conn);
                    DataSet ds = new DataSet();
                    adapt.Fill(ds);
                    // Because of the placeholder row, a successful query always has at least one
                    // row here.
                    if (ds.Tables[0].Rows.Count > 0)
                    {
                        DropDownListDB.DataSource = ds;
                        DropDownListDB.DataTextField = "database_name";
                        DropDownListDB.DataValueField = "database_name";
                        DropDownListDB.DataBind();
                    }
                }
            }
            catch (Exception ex)
            {

                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                var json = serializer.Serialize(ex.Message.ToString());

                string script = string.Format("alert({0});", json);
                ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "someKey", script, true);

            }

        }

        protected void LoadHistoryBackupSet_Grid(string BackupTypeFilter)
        {
            // Choosing the placeholder item yields "- SELECT DATABASE" after ToUpper, which
            // matches no database, so no grid is rebound.
            string FilterDBNmae = DropDownListDB.SelectedItem.Value.ToString();

            // Returns at most 300 rows, newest first. The CASE turns msdb type letters into
            // labels, and the filter compares upper-cased values on both sides, so the match
            // ignores case.
            string sql = "SELECT top 300 backup_start_date,backup_finish_date,  mf.physical_device_name  BackupFileLocation,database_name,name descrption, server_name,backup_size, compatibility_level,case when upper(b.[type]) = 'D' then 'Full Database' " +
                          "when upper(b.[type]) = 'I' then 'Differential database'\t\t\t" +
                          "when upper(b.[type]) = 'L' then 'Log'\t" +
                          " when upper(b.[type]) = 'F' then 'File or filegroup'         when upper(b.[type]) = 'G' then 'Differential file'       when upper(b.[type]) = 'P' then 'Partial'   when upper(b.[type]) = 'Q' then 'Differential partial'          end BackupType, first_lsn,last_lsn,position FROM msdb.dbo.backupset b, msdb.dbo.backupmediafamily mf " +
                          " WHERE b.media_set_id = mf.media_set_id and upper(b.[type]) = @BackupType and Upper(database_name) = @FilterDBName order by backup_start_date desc";

            string connectionstr = new SqlConnectionStringBuilder { DataSource = ViewState["ServerName"].ToString(), InitialCatalog = "master", UserID = ViewState["UserID"].ToString(), Password = ViewState["Password"].ToString() }.ConnectionString;

            try
            {
                using (SqlConnection sqlConn = new System.Data.SqlClient.SqlConnection(connectionstr))
                {
                    if (sqlConn.State == ConnectionState.Closed)
                    {
                        sqlConn.Open();
                    }

                    using (SqlDataAdapter dscmd = new SqlDataAdapter(sql, sqlConn))
                    {

                        dscmd.SelectCommand.Parameters.AddWithValue("@BackupType", BackupTypeFilter.ToString());
                        dscmd.SelectCommand.Parameters.AddWithValue("@FilterDBName", FilterDBNmae.ToUpper().ToString());

                        // Allows 300 seconds for the history query, since msdb history can be
                        // large.
                        dscmd.SelectCommand.CommandTimeout = 300;
                        DataSet ds = new DataSet();
                        dscmd.Fill(ds);

                        if (ds.Tables.Count > 0)
                        {
                            // When no rows come back, no grid is rebound, so the visible grid
                            // keeps whatever it showed before.
                            if (ds.Tables[0].Rows.Count > 0)
                            {
                                if (BackupTypeFilter == "D")
                                {
                                    GridView_BackupSet.DataSource = ds.Tables[0];
                                    GridView_BackupSet.DataBind();
                                }

                                else if (BackupTypeFilter == "I")
                                {
                                    GridViewDiff_backup.DataSource = ds.Tables[0];
                                    GridViewDiff_backup.DataBind();
                                }

                                else if (BackupTypeFilter == "L")
                                {

                                    GridViewLogBackupSet.DataSource = ds.Tables[0];
                                    GridViewLogBackupSet.DataBind();

                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                var json = serializer.Serialize(ex.Message.ToString());

                string script = string.Format("alert({0});", json);
                ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "someKey", script, true);

            }
        }

        protected void RadioButton_Browse_CheckedChanged(object sender, EventArgs e)
        {
            Panel_BackupSet_Options.Visible = false;
            // Switching to browsing hides the history panel; a database picked there stays
            // selected in the drop-down.
            Panel_Browse_Options.Visible = true;
        }

        protected void DropDownListDB_SelectedIndexChanged(object sender, EventArgs e)
        {
            // A new database clears the earlier full-backup pick before the full backups for that
            // database are loaded into view 0.
            ViewState["SelectedFullDBFileNameLocation"] = "";
            MultiView_SelectBackupSet_fromMSDB_History.ActiveViewIndex = 0; 
            GridView_BackupSet.Visible = true;
            LoadHistoryBackupSet_Grid("D");
        }

        protected void Button_SelectDiffBackup_Click(object sender, EventArgs e)
        {
            MultiView_SelectBackupSet_fromMSDB_History.ActiveViewIndex = 1;
            GridViewDiff_backup.Visible = true;
            LoadHistoryBackupSet_Grid("I");
        }

        protected void ButtonCancel_Click(object sender, EventArgs e)
        {
            // Hides the full backup grid only; the stored selection and the label keep their
            // values.
            GridView_BackupSet.Visible = false;
        }

        protected void Button_GotoFullBackupList_Click(object sender, EventArgs e)
        {
            // Returns to the full backup list and re-queries it, without clearing the earlier
            // full-backup pick as a database change does.
            MultiView_SelectBackupSet_fromMSDB_History.ActiveViewIndex = 0;
            GridView_BackupSet.Visible = true;
            LoadHistoryBackupSet_Grid("D");
        }

        protected void Button_GoToLogBackupList_Click(object sender, EventArgs e)
        {
            // View 2 holds the log backup grid, filled with type L rows for the selected database.
            MultiView_SelectBackupSet_fromMSDB_History.ActiveViewIndex = 2;
            GridViewLogBackupSet.Visible = true;
            LoadHistoryBackupSet_Grid("L");
        }
    }
}
