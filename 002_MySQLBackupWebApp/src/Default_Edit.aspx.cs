/*
 * Edits one stored backup job and saves its settings back to the application database. On the
 * first request the page reads the job's name, description, server and user. The Connect button
 * then queries the target server for its online databases, credentials and edition, and loads the
 * stored job configuration and its chosen databases into the controls. The Run button turns the
 * chosen backup type and options into a T-SQL BACKUP script. It writes that script and every
 * option to the configuration, job and restore-test tables, runs a stored procedure for the job,
 * and returns to the dashboard. Handlers share state through ViewState, hidden fields and Session.
 * Connect must run before Run, because it fills the job key, the edition and the database list
 * that Run relies on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Data.Sql;
using System.Data.SqlServerCe;
using Microsoft.Win32;
using Microsoft.SqlServer.Management.Smo;
using System.Web.UI.HtmlControls;
using System.Data;
using System.Configuration;
using System.Web.Services;
using System.Data.SqlClient;
using System.Text;

using Microsoft.AspNet.FriendlyUrls;

using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Web.Security;
using System.Web.ModelBinding;
using System.Web.UI.WebControls.WebParts;


namespace MySQLBackupWebApp
{
    public partial class Default_Edit : System.Web.UI.Page
    {




        /// <summary>
        /// Holds the database name used while building the backup script; as a page field it starts
        /// empty on every request, since a new page object serves each request.
        /// </summary>
        public string DBName = "";
        public string backupserverpath = "";
        public string preparedSqlCommand = "";




        /// <summary>
        /// Runs on every request, first load and postback alike.
        /// </summary>
        protected void Page_Init(object sender, EventArgs e)
        {
            // Registered before the posted view state is read, so that it is decrypted as well.
            Page.RegisterRequiresViewStateEncryption();
        }

        /// <summary>
        /// Runs before any button or change handler of the same postback. Keys reset
        /// unconditionally below are rebuilt from the controls by the handler that needs them. Keys
        /// set only inside !IsPostBack keep their value across postbacks through the round-tripped
        /// view state.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                // Cleared once per page visit; this code does not read it again.
                Session["nodepath1"] = "";
                DropDownListNdaysToDelete.Items.Clear();

                // x runs from 1 to 90 inclusive, giving 90 items whose text and value are the same
                // number, so RunNowButton_Click can always convert the selected value with
                // Convert.ToInt32.
                for (int x = 1; x < 91; x++)
                {
                    ListItem li = new ListItem();
                    li.Text = x.ToString();
                    li.Value = x.ToString();
                    DropDownListNdaysToDelete.Items.Add(li);
                }

                // Session["JobID"] must already hold a value here; if it is missing, ToString
                // throws before get_job_details runs, and nothing in Page_Load catches it.
                get_job_details(Session["JobID"].ToString());
            }


            //** keep these value false always so connnect button strating point is what is the server server name , 
            // after some one clicks on connect button and entered values are putin the textboxes,
            // then server name changes when hiddenvalue changes so we will allow server name to change after clciking connect button only
            ServerNametxtbox.Enabled = false;

            // Cleared on every request; no handler in this page reads it.
            Session["path"] = "";

            if (!IsPostBack)
            {
                // Kept across postbacks; get_BackupJob_Config_settings fills it from the stored
                // job after Connect, and RunNowButton_Click uses it as the folder prefix of @path.
                ViewState["StorageLocation"] = "";
            }

            // Reset each request, so the script saved by RunNowButton_Click is the one built in
            // that same postback, not the stored one loaded after Connect.
            ViewState["PreparedSQL1"] = "";

            // Each option fragment is reset to empty on every request, so a fragment reaches the
            // script only when its checkbox is checked in the same postback that runs the build.
            ViewState["CopyOnly"] = "";

            ViewState["Compress"] = "";

            ViewState["VerifyDB"] = "";

            ViewState["CONTINUE_AFTER_ERROR"] = "";

            // "N" is a placeholder that never equals "FULL", "DIFFERENTIAL" or "TRANSACTION LOG",
            // so only the type chosen in the current postback can pick a branch in
            // RunNowButton_Click.
            ViewState["FullBackup"] = "N";

            ViewState["DiffBackup"] = "N";

            ViewState["TransactionLogBackup"] = "N";

            if (!IsPostBack)
            {
                // Set on the first request only; ConnectButton_Click overwrites it with the
                // default-database textbox.
                ViewState["DefaultDBtoConnect"] = "";

                // A new GUID string per page visit, later sent as the @ScheduleID parameter when
                // the job is saved.
                ViewState["scheduleID"] = Guid.NewGuid().ToString();
            }

            // Checksum fragment and file-name key reset each request, like the other option
            // fragments.
            ViewState["CheckBoxPErformCheckSum"] = "";
            ViewState["DBFileNAME"] = "";

            // Encryption fragment reset each request; it is set only when CheckBoxEncrypt is
            // checked during a build.
            ViewState["EncryptionSetting"] = "";

            if (!IsPostBack)
            {
                // Survives postbacks, so the edition read by ConnectButton_Click is still there
                // when RunNowButton_Click decides whether to add the mirror clause.
                ViewState["SQLEdition"] = "";
            }

            // Reset each request; get_BackupJob_Config_settings sets it for URL storage, but only
            // for the rest of that request.
            ViewState["credential_Url_store"] = "";
            // These three session entries are cleared at the start of every request. They hold
            // values only from ConnectButton_Click until the next Page_Load. The _ascx copies set
            // there are not cleared here.
            Session["BrowseServer"] = "";
            Session["UserID"] = "";
            Session["Pwd"] = "";

            // Called on every request, so the Connect and Button1 buttons stay disabled for
            // non-admin users, whatever earlier state the page had.
            DisableActionControlsForNonAdmin();
        }

        /// <summary>
        /// Builds an alert call around the message and writes it straight into the response output
        /// with Response.Write.
        /// </summary>
        private void MsgBox(String sMessage)
        {
            string sScript;

            sScript = @"&lt;script language=""javascript""&gt;";
            sScript += @"alert('" + sMessage + "');";
            sScript += @"&lt;/script>";

            Response.Write(sScript);
        }

        /// <summary>
        /// Makes a value usable inside a single-quoted T-SQL literal by doubling each quote, e.g.
        /// O'Brien becomes O''Brien; null becomes an empty string.
        /// </summary>
        private static string SqlLiteral(string value)
        {
            return (value ?? "").Replace("'", "''");
        }

        /// <summary>
        /// Makes a value usable inside a [bracketed] T-SQL identifier by doubling each closing
        /// bracket, e.g. a]b becomes a]]b; null becomes an empty string.
        /// </summary>
        private static string SqlIdentifier(string value)
        {
            return (value ?? "").Replace("]", "]]");
        }









        /// <summary>
        /// Fills the certificate list from the given database with the names of certificates whose
        /// private-key encryption type is not NO_PRIVATE_KEY. The list is rebound only when at
        /// least one row comes back; an empty result leaves the earlier items in place. Any failure
        /// becomes a browser alert rather than an exception.
        /// </summary>
        protected void FetchDatabaseCertificates(string server, string uid, string pwd, string dbname)
        {

            // Each argument is converted with ToString, so a null argument throws and lands in the
            // catch below as an alert.
            string connString = new SqlConnectionStringBuilder { DataSource = server.ToString(), InitialCatalog = dbname.ToString(), UserID = uid.ToString(), Password = pwd.ToString() }.ConnectionString;

            string query = "select name cert_name from sys.certificates where pvt_key_encryption_type_desc <> 'NO_PRIVATE_KEY' ";

            try
            {
                SQLHelperClass sqlcon = new SQLHelperClass(connString);

                // The adapter gets a connection string rather than a connection, so Fill opens and
                // closes its own connection around the query.
                System.Data.SqlClient.SqlDataAdapter adapter = new System.Data.SqlClient.SqlDataAdapter(query, connString);

                System.Data.DataSet ds = new System.Data.DataSet();
                adapter.Fill(ds);
                // A SELECT always yields one table after Fill, so Tables[0] exists; only its row
                // count decides whether to rebind.
                if (ds.Tables[0].Rows.Count != 0)
                {
                    DropDownListCertificate.DataSource = ds;
                    DropDownListCertificate.DataTextField = "cert_name";
                    DropDownListCertificate.DataValueField = "cert_name";

                    DropDownListCertificate.DataBind();
                }


                sqlcon.CloseConnection.ToString();
            }


            catch (Exception ex)
            {

                // Serializing the message gives a quoted JavaScript string with quotes and line
                // breaks escaped, so the alert call stays valid whatever text the exception
                // carries.
                var message = new JavaScriptSerializer().Serialize(ex.Message.ToString());
                var script = string.Format("alert({0});", message);

                // Registered with an empty key and the add-script-tags flag set to true, so the
                // script runs when the page reaches the browser.
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
            }

        }

        #region ServerConnectionCode
        /// <summary>
        /// Connects to the server typed by the user and fills the database list, the credential
        /// list and the edition. It then loads the saved job settings, which must come after the
        /// lists are bound so the stored values can be selected. A failure anywhere in the sequence
        /// stops the remaining steps and shows one alert.
        /// </summary>
        protected void ConnectButton_Click(object sender, EventArgs e)
        {


            // Copies the current job key into a second session entry for the backup job.
            Session["Session_BackupJobID"] = Session["JobID"].ToString();

            // Both flags start at "0" on connect; get_BackupJob_Config_settings sets them back to
            // "1" when the stored job had compression or copy-only enabled.
            HiddenFieldCompressOn.Value = "0";

            HiddenFieldCopyOnlyOn.Value = "0";

            // The hidden fields keep the server, user and password for later postbacks;
            // RunNowButton_Click saves them and rebuilds its connection from HiddenFieldPassword.
            HiddenFieldServerName.Value = ServerNametxtbox.Text.ToString();

            HiddenFieldUserID.Value = UserIDTextBox.Text.ToString();


            HiddenFieldPassword.Value = PasswordTextBox.Text.ToString();

            // The default database typed here becomes the Initial Catalog of every connection to
            // the target server in this page.
            ViewState["DefaultDBtoConnect"] = TextBoxDefDB.Text.ToString();


            // Session copies of the connection details; the plain keys are cleared by the next
            // Page_Load, while the _ascx keys remain.
            Session["BrowseServer"] = ServerNametxtbox.Text.ToString();
            Session["UserID"] = UserIDTextBox.Text.ToString();
            Session["Pwd"] = PasswordTextBox.Text.ToString();

            Session["BrowseServer_ascx"] = ServerNametxtbox.Text.ToString();
            Session["UserID_ascx"] = UserIDTextBox.Text.ToString();
            Session["Pwd_ascx"] = PasswordTextBox.Text.ToString();


            // The builder escapes each part, so characters such as ';' inside a password cannot
            // split the connection string.
            string connString = new SqlConnectionStringBuilder { DataSource = ServerNametxtbox.Text, InitialCatalog = ViewState["DefaultDBtoConnect"].ToString(), UserID = UserIDTextBox.Text, Password = HiddenFieldPassword.Value }.ConnectionString;

            // Only databases whose state is ONLINE are offered for backup.
            string query = "select * from sys.databases where state_desc = 'ONLINE' ";

            try
            {
                SQLHelperClass sqlcon = new SQLHelperClass(connString);

                System.Data.SqlClient.SqlDataAdapter adapter = new System.Data.SqlClient.SqlDataAdapter(query, connString);

                System.Data.DataSet ds = new System.Data.DataSet();
                adapter.Fill(ds);

                // With no online database the list keeps its earlier items and an alert is queued
                // for window.onload; the credential, edition and config steps below still run.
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
                    sb.Append("<script type = 'text/javascript'>");
                    sb.Append("window.onload=function(){");
                    sb.Append("alert('");
                    sb.Append("List Of Database could not be found");
                    sb.Append("')};");
                    sb.Append("</script>");
                    ClientScript.RegisterClientScriptBlock(GetType(), "alert", sb.ToString());


                }

                //get list of server credentials for use URL
                System.Data.SqlClient.SqlDataAdapter adapter_cred = new System.Data.SqlClient.SqlDataAdapter("select name Name from sys.credentials;", connString);

                // Lists the server credentials so a URL storage location can name one of them.
                System.Data.DataSet ds_cred = new System.Data.DataSet();
                adapter_cred.Fill(ds_cred);
                if (ds_cred.Tables[0].Rows.Count != 0)
                {
                    DropDownList_Cred_Name.DataSource = ds_cred;
                    DropDownList_Cred_Name.DataTextField = "Name";
                    DropDownList_Cred_Name.DataValueField = "Name";

                    DropDownList_Cred_Name.DataBind();
                }
                //get list of server credentials for use URL







                //Get edition
                using (SqlConnection _connection = new SqlConnection(connString))
                {
                    // Maps serverproperty('EditionID') to an edition name through the CASE in the
                    // query; values not listed become 'Other'. RunNowButton_Click checks only for
                    // 'Enterprise', where it allows the MIRROR TO DISK clause.
                    using (SqlCommand _command = new SqlCommand("select case when  serverproperty('EditionID') in (1804890536,-2117995310,610778273)  then 'Enterprise' when  serverproperty('EditionID')  in (-1592396055,4161255391) then 'Express' when  serverproperty('EditionID') = -1534726760 then 'Standard' when  serverproperty('EditionID') = 1333529388 then 'Workgroup' when  serverproperty('EditionID') = -1253826760 then 'Desktop'	else 'Other' end as [edition]", _connection))
                    {
                        _command.CommandType = CommandType.Text;

                        // The using block owns the connection; it is opened here only if it is
                        // still closed.
                        if (_connection.State == ConnectionState.Closed)
                        {
                            _connection.Open();
                        }

                        // The CASE always ends in an ELSE branch, so the scalar is never null, and
                        // ToString is called on the edition name.
                        ViewState["SQLEdition"] = _command.ExecuteScalar().ToString();

                        // Closing and disposing inside the using block is repeated by the using's
                        // own Dispose, which has no further effect.
                        if (_connection.State == ConnectionState.Open)
                        {
                            _connection.Close();
                            _connection.Dispose();
                        }
                    }
                }
                //Get edition




                get_BackupJob_Config_settings(Session["JobID"].ToString());


                // Returns the wizard to its first view (backup properties) once the lists are
                // filled.
                MultiViewBackup_Restore.ActiveViewIndex = 0;

                sqlcon.CloseConnection.ToString();
            }


            catch (Exception ex)
            {

                // Every failure in the sequence, from the first query to loading the saved job, is
                // reported under the same "Connection failed" prefix.
                var message = new JavaScriptSerializer().Serialize("Connection failed, Error : " +  ex.Message.ToString());
                var script = string.Format("alert({0});", message);

                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
            }

        }
        #endregion ServerConnectionCode

        protected void DatabaseCheckBoxList_DataBinding(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Convert.ToBoolean on a missing Session["Roles"] returns false, so a session without a
        /// role value is treated as read-only and both action buttons are disabled.
        /// </summary>
        protected void DisableActionControlsForNonAdmin()
        {
            if (Convert.ToBoolean(Session["Roles"]) == false)
            {
                ConnectButton.Enabled = false;
                ConnectButton.ToolTip =
                    "Read-Only Access: You do not have permission to perform this action.";

                Button1.Enabled = false;
                Button1.ToolTip =
                    "Read-Only Access: You do not have permission to perform this action.";
            }
        }

        protected void DatabaseCheckBoxList_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Any change in the database selection keeps the wizard on its first view.
            MultiViewBackup_Restore.ActiveViewIndex = 0;
        }

        protected void HiddenField1_ValueChanged(object sender, EventArgs e)
        {

        }

        #region RunNowButton_Click
        /// <summary>
        /// Builds the backup script from the current controls and saves it and every option to the
        /// application database, then redirects to the dashboard. The script is stored in the
        /// ShowPreparedSQL column, and the BackupSQLCommand column is written as empty. The first
        /// try block only prepares text. The second block opens both connections and performs the
        /// updates in a fixed order.
        /// </summary>
        protected void RunNowButton_Click(object sender, EventArgs e)
        {

            // When restore testing is on, TextBoxSharedDir must not be empty here: taking the last
            // character of an empty string throws. ButtonGoToFinalPropertySaveStep3_Click asks for
            // at least two characters.
            if (CheckBoxRestoreYesNo.Checked)
            {
                ViewState["TestServerSharedDir"] = TextBoxSharedDir.Text.ToString();
                //check if last char is \ or not, if not then add \ after path, since path provided is of diretory not file

                if (ViewState["TestServerSharedDir"].ToString().Substring(ViewState["TestServerSharedDir"].ToString().Length - 1, 1) != "\\")
                {
                    // Ensures the shared directory ends with a backslash, e.g. \\host\share
                    // becomes \\host\share\, so the database name can be appended directly as a
                    // file name.
                    ViewState["TestServerSharedDir"] += @"\";
                }


                //check if last char is \ or not, if not then add \ after path, since path provided is of diretory not file
            }

            // Joins every checked database into one comma-separated list, e.g. items A and B give
            // "A,B," before the trailing comma is trimmed below.
            ViewState["SelectedDBNameForBackup"] = "";
            foreach (ListItem item in DatabaseCheckBoxList.Items)
            {
                if (item.Selected)
                {
                    ViewState["SelectedDBNameForBackup"] += item.Value + ",";
                }
            }

            string Val_To_be_removed = ViewState["SelectedDBNameForBackup"].ToString();
            if (Val_To_be_removed.ToString().EndsWith(","))
            {
                // Drops only the final comma, so "A,B," becomes "A,B"; with nothing selected the
                // value stays empty.
                ViewState["SelectedDBNameForBackup"] = Val_To_be_removed.Substring(0, (Val_To_be_removed.Length - 1));
            }

            // The full comma-separated list is what gets saved as @DBName.
            HiddenFieldDBName.Value = ViewState["SelectedDBNameForBackup"].ToString();


            // Holds the full list only briefly; each backup branch below overwrites DBName with
            // SelectedValue, the first checked item, so with A and B checked the script names A
            // alone.
            DBName = ViewState["SelectedDBNameForBackup"].ToString();

            // The device keyword is fixed to disk and the NAME clause to empty; both are spliced
            // into the backup and verify templates below.
            string Device_Disk_URL = "disk";

            string NAME_clause = "";

            // A new GUID string is placed in the hidden field on every run.
            HiddenFieldBackupGUID.Value = Guid.NewGuid().ToString();

            //We are passing GUID from grid action button will be used to pick refrence while using editing backup file job
            //setting , and also it is used when this module is used to test restore, we will copy that using it since in
            //some cases multiple backup jobs may have same DB name , hence we need GUID so that we get correct back up file 
            //to test restore



            var schedID = ViewState["scheduleID"].ToString();

            // The setting is joined to the file name with no separator added, so it has to end
            // with a path separator to give a file inside that folder.
            string LogfilePath = System.Web.Configuration.WebConfigurationManager.AppSettings["LogFilePath"]; 

            // One log file per job name and day: the date part uses the MM-dd-yyyy format, so
            // every run on the same day appends to the same file.
            string LogFileName = "Log-Backup-" + txtbx_JobName.Text.ToString() + "-" + DateTime.Today.ToString("MM-dd-yyyy") + ".txt";

            string LogFileNameWithPath = LogfilePath + LogFileName;

            string MirrorToDiskClause = "";

            string verifyClause = "";


            string RestoreTestingSharedDBPathScript = "";


            // T-SQL that takes getdate() in convert style 126 and removes the colons and the dot,
            // so the timestamp can be part of a file name.
            string BackupFileMirror_date_timeString = " REPLACE(REPLACE(convert(varchar, getdate(), 126), ':', ''), '.', '')";


            LogWriter.LogWrite("Database On Demand Backup initiated on " + DateTime.Today.ToString("dd-MM-yyyy") + " At :" + DateTime.Now.ToString("HH:mm:ss") + "\r \n", LogFileNameWithPath);

            LogWriter.LogWrite("---------------------------------------------------------------------------------------------------------------------------------------", LogFileNameWithPath);

            try
            {


                // Only the checked radio sets its key. Page_Load reset all three keys to "N", so
                // at most one branch below matches. With no radio checked, no branch runs and
                // PreparedSQL1 stays empty.
                if (RadioButton_Full.Checked)
                {
                    ViewState["FullBackup"] = "FULL";

                    // Only the full-backup case updates the hidden type field here; for the other
                    // types it keeps the value set by the radio change handlers or by the loaded
                    // configuration.
                    HiddenFieldBackupType_Ful_Dif_Txn.Value = "FULL";
                }
                else if (RadioButton_Diff.Checked)
                {
                    ViewState["DiffBackup"] = "DIFFERENTIAL";
                }
                else if (RadioButton_Txn.Checked)
                {
                    ViewState["TransactionLogBackup"] = "TRANSACTION LOG";
                }




                // Full backup: options are gathered as comma-led fragments, so they can follow
                // "FORMAT, INIT" in the WITH list in any combination.
                if (ViewState["FullBackup"].ToString() == "FULL")
                {
                    // SelectedValue of a CheckBoxList is the value of the lowest-index checked
                    // item, or empty when none is checked.
                    DBName = DatabaseCheckBoxList.SelectedValue.ToString();

                    // Each fragment starts with a comma, e.g. COPY_ONLY and COMPRESSION together
                    // give ", COPY_ONLY, COMPRESSION" after INIT.
                    if (CheckBoxCopyOnly.Checked) { ViewState["CopyOnly"] = ", COPY_ONLY"; }

                    if (CheckBoxCompress.Checked) { ViewState["Compress"] = ", COMPRESSION"; }

                    if (CheckBoxContinueOnErr.Checked) { ViewState["CONTINUE_AFTER_ERROR"] = ", CONTINUE_AFTER_ERROR"; }

                    if (CheckBoxPErformCheckSum.Checked) { ViewState["CheckBoxPErformCheckSum"] = " , CHECKSUM "; }


                    if (CheckBoxEncrypt.Checked)
                    {
                        // The certificate name is placed in brackets with SqlIdentifier; the
                        // algorithm is taken from the dropdown value.
                        ViewState["EncryptionSetting"] = " , ENCRYPTION (ALGORITHM = " + DropDownListAlgorithm.SelectedValue.ToString() + " ,SERVER CERTIFICATE = [" + SqlIdentifier(DropDownListCertificate.SelectedValue.ToString()) + "]) ";
                    }


                    // The verify clause looks up the newest msdb backupset row for this database
                    // and takes its position as the file number. If no row is found it raises an
                    // error, otherwise it runs RESTORE VERIFYONLY against @path. It declares no
                    // @path of its own, so it only works appended after the backup script that
                    // declares @path.
                    if (CheckBoxVerify.Checked)
                    {

                        verifyClause = " declare @backupSetId as int DECLARE @DBName NVARCHAR(100) = N'" + SqlLiteral(DBName.ToString()) + "' " + Environment.NewLine +
                        "select @backupSetId = position from msdb..backupset where database_name = N'" + SqlLiteral(DBName.ToString()) + "' and backup_set_id = (select max(backup_set_id) from msdb..backupset where database_name = N'" + SqlLiteral(DBName.ToString()) + "' ) " + Environment.NewLine +
                        "if @backupSetId is null begin raiserror(N'Verify failed. Backup information for database not found.', 16, 1) end " + Environment.NewLine +
                        "RESTORE VERIFYONLY FROM  " + Device_Disk_URL.ToString() + " = @path WITH " + NAME_clause.ToString() + "FILE = @backupSetId, NOUNLOAD, NOREWIND";

                        // "YES" makes bIsVerifyOnly true when the settings are saved.
                        ViewState["VerifyDB"] = "YES";
                    }



                    // The mirror copy to the shared directory is added only when restore testing
                    // is on and the edition read at connect time is Enterprise. In every other
                    // case both strings stay empty, and the backup writes only to @path.
                    if (CheckBoxRestoreYesNo.Checked)
                    {

                        // MIRRORING CLAUSE ADDED

                        if (this.ViewState["SQLEdition"].ToString() == "Enterprise")
                        {
                            // @mirr is the shared directory plus the database name, a fresh
                            // timestamp and .bak, e.g. \\host\share\ + Sales + stamp + .bak;
                            // SqlLiteral keeps quotes in either part from ending the literal.
                            RestoreTestingSharedDBPathScript = " Declare @mirr nvarchar(400) =  '" + SqlLiteral(ViewState["TestServerSharedDir"]?.ToString()) + SqlLiteral(DBName.ToString()) + "'+" + BackupFileMirror_date_timeString.ToString() + "+'.bak' ";

                            MirrorToDiskClause = " MIRROR TO DISK = @mirr";
                        }
                    }
                    else
                    {
                        MirrorToDiskClause = "";
                        RestoreTestingSharedDBPathScript = "";
                    }




                    // Assembles the full-backup batch in this order: it declares the timestamp,
                    // builds @path from StorageLocation, the database name, the timestamp and
                    // .bak, and keeps the bare file name in @DBFileNAME. It then runs BACKUP
                    // DATABASE to @path (plus the optional mirror) with FORMAT, INIT, the option
                    // fragments and a backup-set name. Finally it selects @DBFileNAME, so the
                    // batch returns the new file name as its result.
                    ViewState["PreparedSQL1"] = RestoreTestingSharedDBPathScript + 
                                                 " Declare @BackupFileNameDateTimeString Nvarchar(100) = " +
                                                 "REPLACE(REPLACE(convert(varchar, getdate(), 126), ':', ''), '.', '')  DECLARE @path NVARCHAR(400) = '" + 
                                                 SqlLiteral(ViewState["StorageLocation"].ToString()) + SqlLiteral(DBName.ToString()) + "'+@BackupFileNameDateTimeString +'.bak'" + Environment.NewLine + 
                                                 " Declare @DBFileNAME NVARCHAR(100)='" + SqlLiteral(DBName.ToString()) + "'+@BackupFileNameDateTimeString+'.bak'" + 
                                                 " Backup Database [" + SqlIdentifier(DBName.ToString()) + "] To " + Device_Disk_URL.ToString() + " =  @path " + MirrorToDiskClause.ToString() + Environment.NewLine +
                                                 " WITH " + NAME_clause.ToString() + " FORMAT, INIT  " + ViewState["CopyOnly"].ToString() + ViewState["Compress"].ToString() + ViewState["CheckBoxPErformCheckSum"].ToString() + ViewState["CONTINUE_AFTER_ERROR"].ToString() + ViewState["EncryptionSetting"].ToString() + ",NAME = N'" + SqlLiteral(DBName.ToString()) + "-Full Database Backup', SKIP, NOREWIND, NOUNLOAD ; Select @DBFileNAME ;";


                    // The verify clause is appended, and the command logged, only when
                    // verification is requested; an unverified command is not written to the log.
                    if (CheckBoxVerify.Checked)
                    {
                        ViewState["PreparedSQL1"] = ViewState["PreparedSQL1"]?.ToString() + verifyClause.ToString();
                        LogWriter.LogWrite(" Full Database command prepared and is : " + ViewState["PreparedSQL1"].ToString(), LogFileNameWithPath);


                    }


                }





                //Differential

                else if (ViewState["DiffBackup"].ToString() == "DIFFERENTIAL")
                {
                    // Differential branch: it never sets the copy-only fragment, so CopyOnly stays
                    // as Page_Load left it, empty, and RadioButton_Diff_CheckedChanged also clears
                    // and disables CheckBoxCopyOnly.
                    DBName = DatabaseCheckBoxList.SelectedValue.ToString();

                    if (CheckBoxCompress.Checked) { ViewState["Compress"] = ", COMPRESSION"; }

                    if (CheckBoxContinueOnErr.Checked) { ViewState["CONTINUE_AFTER_ERROR"] = ", CONTINUE_AFTER_ERROR"; }

                    if (CheckBoxPErformCheckSum.Checked) { ViewState["CheckBoxPErformCheckSum"] = " , CHECKSUM "; }

                    if (CheckBoxEncrypt.Checked)
                    {
                        ViewState["EncryptionSetting"] = " , ENCRYPTION (ALGORITHM = " + DropDownListAlgorithm.SelectedValue.ToString() + " ,SERVER CERTIFICATE = [" + SqlIdentifier(DropDownListCertificate.SelectedValue.ToString()) + "]) ";
                    }

                    if (CheckBoxVerify.Checked)
                    {
                        // Same lookup as the full-backup verify clause: newest backupset position
                        // for the database, an error if none, then RESTORE VERIFYONLY on @path.
                        verifyClause = " declare @backupSetId as int DECLARE @DBName NVARCHAR(100) = N'" + SqlLiteral(DBName.ToString()) + "' select @backupSetId = position from msdb..backupset where database_name = N'" + SqlLiteral(DBName.ToString()) + "' and backup_set_id = (select max(backup_set_id) from msdb..backupset where database_name = N'" + SqlLiteral(DBName.ToString()) + "' ) if @backupSetId is null begin raiserror(N'Verify failed. Backup information for database not found.', 16, 1) end RESTORE VERIFYONLY FROM  " + Device_Disk_URL.ToString() + " = @path WITH " + NAME_clause.ToString() + " FILE = @backupSetId, NOUNLOAD, NOREWIND";


                        // Marks verification on for the saved VerifyBackup flag.
                        ViewState["VerifyDB"] = "YES";
                    }



                    if (CheckBoxRestoreYesNo.Checked)
                    {

                        //MIRRORING CLAUSE ADDED
                        
                        if (this.ViewState["SQLEdition"].ToString() == "Enterprise")
                        {
                            // Mirror file for a differential backup uses the .dif extension in the
                            // shared directory.
                            RestoreTestingSharedDBPathScript = " Declare @mirr nvarchar(400) =  '" + SqlLiteral(ViewState["TestServerSharedDir"]?.ToString()) + SqlLiteral(DBName.ToString()) + "'+" + BackupFileMirror_date_timeString.ToString() + "+'.dif' ";

                            MirrorToDiskClause = " MIRROR TO DISK = @mirr";
                        }
                    }
                    else
                    {
                        MirrorToDiskClause = "";
                        RestoreTestingSharedDBPathScript = "";
                    }

                    // Same layout as the full-backup batch, with DIFFERENTIAL in the WITH list and
                    // .dif file names.
                    ViewState["PreparedSQL1"] = RestoreTestingSharedDBPathScript + 
                                                " Declare @BackupFileNameDateTimeString Nvarchar(100) =" +
                                                " REPLACE(REPLACE(convert(varchar, getdate(), 126), ':', ''), '.', '')  DECLARE @path NVARCHAR(400) = '" + SqlLiteral(ViewState["StorageLocation"].ToString()) + SqlLiteral(DBName.ToString()) + "'+@BackupFileNameDateTimeString +'.dif'" +
                                                "Declare @DBFileNAME NVARCHAR(100)='" + SqlLiteral(DBName.ToString()) + "'+@BackupFileNameDateTimeString+'.dif'" +
                                                " Backup Database [" + SqlIdentifier(DBName.ToString()) + "] To Disk =  @path " + MirrorToDiskClause.ToString() + " WITH " + NAME_clause.ToString() + " DIFFERENTIAL, FORMAT, INIT  " + ViewState["CopyOnly"].ToString() + ViewState["Compress"].ToString() + ViewState["CheckBoxPErformCheckSum"].ToString() + ViewState["CONTINUE_AFTER_ERROR"].ToString() + ViewState["EncryptionSetting"].ToString() + ",NAME = N'" + SqlLiteral(DBName.ToString()) + "-Full Database Backup', SKIP, NOREWIND, NOUNLOAD ; Select @DBFileNAME ;";


                    // The verify clause needs @path from the batch above, so it is only ever
                    // appended after it.
                    if (CheckBoxVerify.Checked)
                    {
                        ViewState["PreparedSQL1"] = ViewState["PreparedSQL1"]?.ToString() + verifyClause.ToString();

                        LogWriter.LogWrite(" Diff Database command prepared and is : " + ViewState["PreparedSQL1"].ToString(), LogFileNameWithPath);

                    }


                }
                //Differential


                //Transaction Logs

                else if (ViewState["TransactionLogBackup"].ToString() == "TRANSACTION LOG")
                {
                    // Transaction-log branch: the batch uses BACKUP LOG and .trn file names.
                    DBName = DatabaseCheckBoxList.SelectedValue.ToString();

                    if (CheckBoxCompress.Checked) { ViewState["Compress"] = ", COMPRESSION"; }

                    if (CheckBoxContinueOnErr.Checked) { ViewState["CONTINUE_AFTER_ERROR"] = ", CONTINUE_AFTER_ERROR"; }

                    if (CheckBoxPErformCheckSum.Checked) { ViewState["CheckBoxPErformCheckSum"] = " , CHECKSUM "; }

                    if (CheckBoxEncrypt.Checked)
                    {
                        ViewState["EncryptionSetting"] = " , ENCRYPTION (ALGORITHM = " + DropDownListAlgorithm.SelectedValue.ToString() + " ,SERVER CERTIFICATE = [" + SqlIdentifier(DropDownListCertificate.SelectedValue.ToString()) + "]) ";
                    }

                    if (CheckBoxVerify.Checked)
                    {
                        // Verify clause for the log backup, with the same msdb lookup and error
                        // when no backup set is found.
                        verifyClause = " declare @backupSetId as int DECLARE @DBName NVARCHAR(100) = N'" + SqlLiteral(DBName.ToString()) + "' select @backupSetId = position from msdb..backupset where database_name = N'" + SqlLiteral(DBName.ToString()) + "' and backup_set_id = (select max(backup_set_id) from msdb..backupset where database_name = N'" + SqlLiteral(DBName.ToString()) + "' ) if @backupSetId is null begin raiserror(N'Verify failed. Backup information for database not found.', 16, 1) end RESTORE VERIFYONLY FROM " + Device_Disk_URL.ToString() + " = @path WITH " + NAME_clause.ToString() + " FILE = @backupSetId, NOUNLOAD, NOREWIND";

                        ViewState["VerifyDB"] = "YES";
                    }



                    if (CheckBoxRestoreYesNo.Checked)
                    {

                        if (this.ViewState["SQLEdition"].ToString() == "Enterprise")
                        {
                            // Mirror file for a log backup gets the .trn extension in the shared
                            // directory.
                            RestoreTestingSharedDBPathScript = " Declare @mirr nvarchar(400) =  '" + SqlLiteral(ViewState["TestServerSharedDir"]?.ToString()) + SqlLiteral(DBName.ToString()) + "'+" + BackupFileMirror_date_timeString.ToString() + "+'.trn' ";

                            MirrorToDiskClause = " MIRROR TO DISK = @mirr";
                        }
                    }
                    else
                    {
                        MirrorToDiskClause = "";
                        RestoreTestingSharedDBPathScript = "";
                    }



                    // Log-backup batch: the @path and @DBFileNAME names end in .trn, and the batch
                    // finishes by selecting @DBFileNAME.
                    ViewState["PreparedSQL1"] = RestoreTestingSharedDBPathScript + 
                                                " Declare @BackupFileNameDateTimeString Nvarchar(100) =" +
                                                " REPLACE(REPLACE(convert(varchar, getdate(), 126), ':', ''), '.', '') DECLARE @path NVARCHAR(400) = '" + SqlLiteral(ViewState["StorageLocation"].ToString()) + SqlLiteral(DBName.ToString()) + "'+@BackupFileNameDateTimeString+'.trn'" + 
                                                "Declare @DBFileNAME NVARCHAR(100)='" + SqlLiteral(DBName.ToString()) + "'+@BackupFileNameDateTimeString+'.trn'" +
                                                " Backup Log [" + SqlIdentifier(DBName.ToString()) + "] To " + Device_Disk_URL.ToString() + " =  @path " + MirrorToDiskClause.ToString() + " WITH " + NAME_clause.ToString() + " DIFFERENTIAL, FORMAT, INIT  " + ViewState["CopyOnly"].ToString() + ViewState["Compress"].ToString() + ViewState["CheckBoxPErformCheckSum"].ToString() + ViewState["CONTINUE_AFTER_ERROR"].ToString() + ViewState["EncryptionSetting"].ToString() + ",NAME = N'" + SqlLiteral(DBName.ToString()) + "-Full Database Backup', SKIP, NOREWIND, NOUNLOAD ; Select @DBFileNAME ;";


                    // Appends verification and logs the command, as in the other two branches.
                    if (CheckBoxVerify.Checked)
                    {
                        ViewState["PreparedSQL1"] = ViewState["PreparedSQL1"]?.ToString() + verifyClause.ToString();

                        LogWriter.LogWrite(" Log Database command prepared and is : " + ViewState["PreparedSQL1"].ToString(), LogFileNameWithPath);

                    }


                }
                //Transaction Logs



            }

            catch (Exception ex)
            {

                // A failure while building shows an alert and is logged, but the method carries on
                // into the save block with whatever PreparedSQL1 holds at that point.
                var message = new JavaScriptSerializer().Serialize(ex.Message.ToString());
                var script = string.Format("alert({0});", message);

                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);

                LogWriter.LogWrite(" there were error while preparing Database backup command and is : " + ex.Message.ToString(), LogFileNameWithPath);
            }



            {
                // Boolean flags for the saved configuration, derived below from hidden fields,
                // ViewState fragments and checkboxes.
                bool bIsEnabledCompress = false;

                bool bIsPerformCheckSum = false;

                bool bIsVerifyOnly = false;

                bool bIsContinueOnEr = false;

                bool bCopyOnlyOn = false;

                bool bIsEncrypt = false;

                bool bIsDeleteOld = false;

                // The delete-old-backups flag is read straight from the checkbox.
                if (CheckBoxDelBackupAftrNday.Checked)
                {
                    bIsDeleteOld = true;
                }

                // Compression is taken from the hidden flag, not the checkbox. The flag is "1"
                // only if the checkbox handler or the loaded configuration set it after the last
                // Connect, which resets it to "0".
                if (HiddenFieldCompressOn.Value == "1")
                {
                    bIsEnabledCompress = true;
                }
                else { bIsEnabledCompress = false; }


                // Copy-only follows the same hidden-flag rule as compression.
                if (HiddenFieldCopyOnlyOn.Value == "1")
                {
                    bCopyOnlyOn = true;
                }
                else { bCopyOnlyOn = false; }



                // Non-empty only if the checksum box was checked and one of the backup branches
                // ran in this postback.
                if (ViewState["CheckBoxPErformCheckSum"].ToString() != "")
                {
                    bIsPerformCheckSum = true;
                }

                // Set only by a backup branch in this postback, since Page_Load clears it on every
                // request.
                if (ViewState["CONTINUE_AFTER_ERROR"].ToString() != "")
                {
                    bIsContinueOnEr = true;
                }

                // Becomes "YES" only in a branch where verification was checked.
                if (ViewState["VerifyDB"].ToString() != "")
                {
                    bIsVerifyOnly = true;
                }

                if (CheckBoxEncrypt.Checked)
                {
                    bIsEncrypt = true;
                }

            


                // Rebuilds the same target-server connection as ConnectButton_Click, taking the
                // password from the hidden field.
                var ServerConString = new SqlConnectionStringBuilder { DataSource = ServerNametxtbox.Text, InitialCatalog = ViewState["DefaultDBtoConnect"].ToString(), UserID = UserIDTextBox.Text, Password = HiddenFieldPassword.Value }.ConnectionString;


                // The script saved below is exactly this string, empty if no backup type was
                // chosen.
                string BackupCmd = ViewState["PreparedSQL1"].ToString();




                // Connection to the application database that holds the job tables; the finally
                // block below closes it.
                SqlConnection con_cE = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString);
                try
                {
                    // The target server connection is opened before anything is saved, so an
                    // unreachable server stops the save in the catch below.
                    using (SqlConnection con = new SqlConnection(ServerConString))
                    {
                        using (SqlCommand cmdDBBackup = new SqlCommand(BackupCmd, con))
                        {
                            if (con.State == ConnectionState.Closed)
                            {
                                con.Open();
                            }

                            if (con_cE.State == ConnectionState.Closed)
                            {
                                con_cE.Open();
                            }

                            // The three statements below run one after another on the same
                            // application connection, each committing on its own.
                            LogWriter.LogWrite("Database backup command configuration saving in application database", LogFileNameWithPath);





                            // Updates the row keyed by JobID; if no row has that key, nothing is
                            // changed and no error is raised.
                            using (SqlCommand cmdBackupConfig = new SqlCommand("update [BackupJobConfiguration] set [UserID]=@UserID,[PWD]=@PWD,[DBName]=@DBName,[BackupType]=@BackupType,[Compression]=@Compression, [CopyOnly]=@CopyOnly,[StorageLocationID]=@StorageLocationID,[StorageLocationPath] = @StorageLocationPath,[FTPDetails] = @FTPDetails, [BackupSQLCommand] = @BackupSQLCommand,[ShowPreparedSQL] = @ShowPreparedSQL,[EmailProfileID] = @EmailProfileID,[SendEmailOn] = @SendEmailOn, ContinueOnError = @ContinueOnError,VerifyBackup = @VerifyBackup, PerformChecksum = @PerformChecksum, JobExecutionStatusEmailRecepient = @JobExecutionStatusEmailRecepient, EncryptionEnabled = @EncryptionEnabled, EncryptionAlgorithm = @EncryptionAlgorithm,EncryptionCertificate = @EncryptionCertificate, IsEnabledDeleteBackupFile = @IsEnabledDeleteBackupFile, DeleteAfterNday = @DeleteAfterNday, [credential_Url_store]= @credential_Url_store where [JobID] = @JobID ;  ", con_cE))
                            {
                                // HiddenFieldJobNewID is filled by get_BackupJob_Config_settings,
                                // which runs after Connect, so the job must have been loaded
                                // before saving.
                                cmdBackupConfig.Parameters.AddWithValue("@JobID", HiddenFieldJobNewID.Value.ToString());
                                cmdBackupConfig.Parameters.AddWithValue("@ServerAddress", HiddenFieldServerName.Value);
                                cmdBackupConfig.Parameters.AddWithValue("@UserID", HiddenFieldUserID.Value.ToString());
                                // The password is stored encrypted with CryptoEngine and
                                // CredentialKey, the same key get_BackupJob_Config_settings uses
                                // to decrypt the test-server password.
                                cmdBackupConfig.Parameters.AddWithValue("@PWD", CryptoEngine.Encrypt(HiddenFieldPassword.Value, CryptoEngine.CredentialKey));
                                cmdBackupConfig.Parameters.AddWithValue("@DBName", HiddenFieldDBName.Value.ToString());
                                cmdBackupConfig.Parameters.AddWithValue("@BackupType", HiddenFieldBackupType_Ful_Dif_Txn.Value.ToString());
                                cmdBackupConfig.Parameters.AddWithValue("@Compression", bIsEnabledCompress);
                                cmdBackupConfig.Parameters.AddWithValue("@CopyOnly", bCopyOnlyOn);
                                cmdBackupConfig.Parameters.AddWithValue("@StorageLocationID", HiddenFieldStorageLocationID.Value.ToString());

                                // All three known storage kinds store the same ViewState path. For
                                // any other ID, no @StorageLocationPath parameter is added; the
                                // UPDATE then fails on the undeclared variable, and the catch
                                // below reports it.
                                if (HiddenFieldStorageLocationID.Value == "SERVER_DISK")
                                {
                                    cmdBackupConfig.Parameters.AddWithValue("@StorageLocationPath", ViewState["StorageLocation"].ToString());
                                }
                                else if (HiddenFieldStorageLocationID.Value == "UNC_PATH")
                                {
                                    cmdBackupConfig.Parameters.AddWithValue("@StorageLocationPath", ViewState["StorageLocation"].ToString());
                                }
                                else if (HiddenFieldStorageLocationID.Value == "URL")
                                {
                                    cmdBackupConfig.Parameters.AddWithValue("@StorageLocationPath", ViewState["StorageLocation"].ToString());
                                }

                                cmdBackupConfig.Parameters.AddWithValue("@FTPDetails", "");
                                cmdBackupConfig.Parameters.AddWithValue("@ScheduleID", schedID.ToString());
                                cmdBackupConfig.Parameters.AddWithValue("@IsDisabledForSchedule", true);
                                cmdBackupConfig.Parameters.AddWithValue("@LogFileID", 1);
                                cmdBackupConfig.Parameters.AddWithValue("@CreatedDateTime", System.DateTime.Now.ToString());
                                // The built script goes into ShowPreparedSQL while
                                // BackupSQLCommand is written empty.
                                cmdBackupConfig.Parameters.AddWithValue("@BackupSQLCommand", "");
                                cmdBackupConfig.Parameters.AddWithValue("@ShowPreparedSQL", BackupCmd.ToString());
                                cmdBackupConfig.Parameters.AddWithValue("@IsDeleted", 0);
                                cmdBackupConfig.Parameters.AddWithValue("@EmailProfileID", 1);
                                // Sends the selected value of the email-condition list, while
                                // loading uses the stored number as an index.
                                cmdBackupConfig.Parameters.AddWithValue("@SendEmailOn", DropDownList_SendEmailCondition.SelectedValue);
                                cmdBackupConfig.Parameters.AddWithValue("@ContinueOnError", bIsContinueOnEr);
                                cmdBackupConfig.Parameters.AddWithValue("@VerifyBackup", bIsVerifyOnly);
                                cmdBackupConfig.Parameters.AddWithValue("@PerformChecksum", bIsPerformCheckSum);
                                cmdBackupConfig.Parameters.AddWithValue("@JobExecutionStatusEmailRecepient", TextBoxEmailAddress.Text.ToString());
                                cmdBackupConfig.Parameters.AddWithValue("@EncryptionEnabled", bIsEncrypt);
                                cmdBackupConfig.Parameters.AddWithValue("@EncryptionAlgorithm", DropDownListAlgorithm.SelectedValue.ToString());
                                cmdBackupConfig.Parameters.AddWithValue("@EncryptionCertificate", DropDownListCertificate.SelectedValue.ToString());
                                cmdBackupConfig.Parameters.AddWithValue("@IsEnabledDeleteBackupFile", bIsDeleteOld);
                                // The list holds only "1" to "90", so this conversion always
                                // succeeds.
                                cmdBackupConfig.Parameters.AddWithValue("@DeleteAfterNday", Convert.ToInt32(DropDownListNdaysToDelete.SelectedValue.ToString()));
                                cmdBackupConfig.Parameters.AddWithValue("@SQLEdition", ViewState["SQLEdition"].ToString());

                                cmdBackupConfig.Parameters.AddWithValue("@credential_Url_store", DropDownList_Cred_Name.SelectedValue.ToString());

                                

                                cmdBackupConfig.CommandType = CommandType.Text;
                                cmdBackupConfig.ExecuteNonQuery();
                                cmdBackupConfig.Dispose();
                            }


                            // Runs only after the configuration UPDATE above has executed on this
                            // connection, so the procedure sees the new values for the job.
                            using (SqlCommand cmdBackupConfig = new SqlCommand("Execute usp_prepare_backup_cmd_wrapper @JobID", con_cE))
                            {

                                cmdBackupConfig.Parameters.AddWithValue("@JobID", HiddenFieldJobNewID.Value.ToString());



                                cmdBackupConfig.CommandType = CommandType.Text;
                                cmdBackupConfig.ExecuteNonQuery();
                                cmdBackupConfig.Dispose();
                            }




                            // Job name, description and email settings go to JobMaster, separate
                            // from the backup configuration row.
                            using (SqlCommand cmdBackupConfig = new SqlCommand("update [JobMaster] set [JobName]=@JobName, [JobDescription]=@JobDescription, SendEmailOn=@SendEmailOn, JobExecutionStatusEmailRecepient=@JobExecutionStatusEmailRecepient where [JobID] = @JobID", con_cE))
                            {

                                cmdBackupConfig.Parameters.AddWithValue("@JobID", HiddenFieldJobNewID.Value.ToString());

                                cmdBackupConfig.Parameters.AddWithValue("@JobName", txtbx_JobName.Text.ToString());
                                cmdBackupConfig.Parameters.AddWithValue("@JobDescription", txtbx_JobDescription.Text.ToString());
                                cmdBackupConfig.Parameters.AddWithValue("@SendEmailOn", DropDownList_SendEmailCondition.SelectedValue);
                                cmdBackupConfig.Parameters.AddWithValue("@JobExecutionStatusEmailRecepient", TextBoxEmailAddress.Text.ToString());

                                cmdBackupConfig.CommandType = CommandType.Text;
                                cmdBackupConfig.ExecuteNonQuery();
                                cmdBackupConfig.Dispose();
                            }

                            LogWriter.LogWrite("Database backup command configuration saved in application database", LogFileNameWithPath);

                            // Disposes the target-server command, which no other statement in this
                            // method uses.
                            cmdDBBackup.Dispose();


                            #region Insert BackupFile_Restore_Test_Server

                            // Restore settings are saved only when the checkbox is both checked
                            // and enabled. ButtonGoToRestoreStep2_Click enables it only for full
                            // backups. Otherwise only the flag is set false, and the other restore
                            // columns keep their earlier values.
                            if (CheckBoxRestoreYesNo.Checked == false || CheckBoxRestoreYesNo.Enabled == false)//don't save restore properties
                            {
                                using (SqlCommand cmdRestTestConfig = new SqlCommand("update [BackupFile_Restore_Test_Server] set [RestoreToAnotherTestSrvr]= @RestoreToAnotherTestSrvr where [JobID] = @JobID", con_cE))
                                {


                                    cmdRestTestConfig.Parameters.AddWithValue("@JobID", HiddenFieldJobNewID.Value.ToString());
                                    cmdRestTestConfig.Parameters.AddWithValue("@RestoreToAnotherTestSrvr", false);


                                    cmdRestTestConfig.CommandType = CommandType.Text;
                                    cmdRestTestConfig.ExecuteNonQuery();
                                    cmdRestTestConfig.Dispose();

                                }

                            }

                            else //save restore properties
                            {
                                string RestoreWithOption = "";
                                
                                // With neither radio checked the option stays empty; if both
                                // report checked, NORECOVERY wins because it is assigned last.
                                if (RadioButtonRestore_With_Recovery.Checked)
                                {
                                    RestoreWithOption = " , RECOVERY";
                                }

                                if (RadioButtonRestore_With_NoRecovery.Checked)
                                {
                                    RestoreWithOption = " , NORECOVERY";
                                }

                                using (SqlCommand cmdRestTestConfig = new SqlCommand("update [BackupFile_Restore_Test_Server] set [RestoreToAnotherTestSrvr]=@RestoreToAnotherTestSrvr ,[SharedDirectoryPath]=@SharedDirectoryPath,[TestServerName]=@TestServerName,[TestServer_UserID]=@TestServer_UserID,[TestServer_Password]=@TestServer_Password,[TestServer_DBName]=@TestServer_DBName,  [TestServer_DropDB_IfExists] = @TestServer_DropDB_IfExists,[TestServer_RestoreDirectoryPath] = @TestServer_RestoreDirectoryPath, [TestServer_PerformDBCCCheckDB] = @TestServer_PerformDBCCCheckDB,[TestServer_EnableDisableCmdShell] = @TestServer_EnableDisableCmdShell, [TestServer_Restore_Command_Prepared] = @TestServer_Restore_Command_Prepared, [TestServer_DeleteBakFile_FromSharedDir] = @TestServer_DeleteBakFile_FromSharedDir,[RestoreWithRecovery] = @RestoreWithRecovery where [JobID] = @JobID ", con_cE))
                                {



                                    cmdRestTestConfig.Parameters.AddWithValue("@JobID", HiddenFieldJobNewID.Value.ToString());
                                    cmdRestTestConfig.Parameters.AddWithValue("@RestoreToAnotherTestSrvr", true);
                                    // Set at the top of this method under the same checkbox
                                    // condition, with the trailing backslash added.
                                    cmdRestTestConfig.Parameters.AddWithValue("@SharedDirectoryPath", ViewState["TestServerSharedDir"].ToString());
                                    cmdRestTestConfig.Parameters.AddWithValue("@TestServerName", TextBoxAnotherSrvrName.Text.ToString());
                                    cmdRestTestConfig.Parameters.AddWithValue("@TestServer_UserID", TextBoxAnotherUserID.Text.ToString());
                                    // Encrypted with the same key as the main password, so loading
                                    // can decrypt it.
                                    cmdRestTestConfig.Parameters.AddWithValue("@TestServer_Password", CryptoEngine.Encrypt(TextBoxAnotherSrvrPwd.Text.ToString(), CryptoEngine.CredentialKey));
                                    cmdRestTestConfig.Parameters.AddWithValue("@TestServer_DBName", TextBoxRestoreDBName.Text.ToString());
                                    cmdRestTestConfig.Parameters.AddWithValue("@TestServer_DropDB_IfExists", Convert.ToBoolean(CheckBoxDropDB.Checked));
                                    // Reads the restore folder chosen in the path browser user
                                    // control.
                                    cmdRestTestConfig.Parameters.AddWithValue("@TestServer_RestoreDirectoryPath", SQLServerPathBrowserRestoreTest.TextBoxServerDiskSelectedPath.ToString());
                                    cmdRestTestConfig.Parameters.AddWithValue("@TestServer_PerformDBCCCheckDB", Convert.ToBoolean(CheckBoxDoCheckDB.Checked));
                                    cmdRestTestConfig.Parameters.AddWithValue("@TestServer_EnableDisableCmdShell", Convert.ToBoolean(CheckBox_EnableXP_CmdShell.Checked));
                                    cmdRestTestConfig.Parameters.AddWithValue("@TestServer_Restore_Command_Prepared", "??");
                                    cmdRestTestConfig.Parameters.AddWithValue("@TestServer_DeleteBakFile_FromSharedDir", true);
                                    // Saved as the exact text " , RECOVERY" or " , NORECOVERY",
                                    // the strings get_BackupJob_Config_settings compares against.
                                    cmdRestTestConfig.Parameters.AddWithValue("@RestoreWithRecovery", RestoreWithOption.ToString());

                                    cmdRestTestConfig.CommandType = CommandType.Text;
                                    cmdRestTestConfig.ExecuteNonQuery();
                                    cmdRestTestConfig.Dispose();

                                }

                            }

                            #endregion
                            // Closes the target connection explicitly before the using blocks
                            // dispose it.
                            if (con.State == ConnectionState.Open)
                            {
                                con.Close();

                                LogWriter.LogWrite("Database connection clsoing and exiting." + DateTime.Today.ToString("dd-MM-yyyy") + " At :" + DateTime.Now.ToString("HH:mm:ss") + "\r \n", LogFileNameWithPath);

                                con.Dispose();
                            }
                        }
                    }

                }

                catch (Exception ex)
                {

                    // On any save error the alert is queued and the method returns, so the
                    // redirect below is skipped and the page stays open.
                    var message = new JavaScriptSerializer().Serialize("Backup command had Error : " + ex.Message.ToString());
                    var script = string.Format("alert({0});", message);

                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                    return;
                }
                finally
                {
                    // Runs on success and on error, so the application connection is closed either
                    // way.
                    if (con_cE.State == ConnectionState.Open)
                    {
                        con_cE.Close();
                        con_cE.Dispose();
                    }
                }


                // Reached only when the save block finished without an exception.
                Response.Redirect("DashBoard.aspx");
            }


        }


        #endregion RunNowButton_Click




        /// <summary>
        /// Each storage-location radio writes its code to the hidden field that decides which path
        /// parameter is saved; only the URL choice shows the credential panel.
        /// </summary>
        protected void UNCRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            if (UNCRadioButton.Checked)
            {
                HiddenFieldStorageLocationID.Value = "UNC_PATH";
                PanelUrlStorage.Visible = false;
            }
        }

        protected void RadioBtnServerDisk_CheckedChanged(object sender, EventArgs e)
        {
            if (RadioBtnServerDisk.Checked)
            {
                HiddenFieldStorageLocationID.Value = "SERVER_DISK";
                PanelUrlStorage.Visible = false;
            }
        }
        protected void RadioButtonURL_CheckedChanged(object sender, EventArgs e)
        {
            if (RadioButtonURL.Checked == true)
            {
                PanelUrlStorage.Visible = true;
                HiddenFieldStorageLocationID.Value = "URL";
            }
        }

        protected void ScheduleButton_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// The else branch runs when this radio raised the event by becoming unchecked, and clears
        /// the hidden type.
        /// </summary>
        protected void RadioButton_Full_CheckedChanged(object sender, EventArgs e)
        {
            if (RadioButton_Full.Checked)
            {
                HiddenFieldBackupType_Ful_Dif_Txn.Value = "FULL";
                CheckBoxCopyOnly.Enabled = true;
            }
            else

            {
                HiddenFieldBackupType_Ful_Dif_Txn.Value = "";
            }
        }

        protected void RadioButton_Diff_CheckedChanged(object sender, EventArgs e)
        {
            if (RadioButton_Diff.Checked)
            {
                // A differential backup is saved without copy-only, so the checkbox is unchecked
                // and disabled.
                HiddenFieldBackupType_Ful_Dif_Txn.Value = "DIFFERENTIAL";
                CheckBoxCopyOnly.Enabled = false;
                CheckBoxCopyOnly.Checked = false;
            }
            else

            {
                HiddenFieldBackupType_Ful_Dif_Txn.Value = "";
            }
        }

        protected void RadioButton_Txn_CheckedChanged(object sender, EventArgs e)
        {
            if (RadioButton_Txn.Checked)
            {
                // Log backups allow copy-only again, so the checkbox is re-enabled.
                HiddenFieldBackupType_Ful_Dif_Txn.Value = "TRANSACTION LOG";

                CheckBoxCopyOnly.Enabled = true;
            }
            else

            {
                HiddenFieldBackupType_Ful_Dif_Txn.Value = "";
            }
        }

        /// <summary>
        /// Keeps the hidden compression flag in step with the checkbox; RunNowButton_Click reads
        /// the flag, not the checkbox.
        /// </summary>
        protected void CheckBoxCompress_CheckedChanged(object sender, EventArgs e)
        {
            if (CheckBoxCompress.Checked)
            {
                HiddenFieldCompressOn.Value = "1";
            }
            else
            {
                HiddenFieldCompressOn.Value = "0";
            }
        }

        /// <summary>
        /// Keeps the hidden copy-only flag in step with the checkbox for RunNowButton_Click.
        /// </summary>
        protected void CheckBoxCopyOnly_CheckedChanged(object sender, EventArgs e)
        {
            if (CheckBoxCopyOnly.Checked)
            {
                HiddenFieldCopyOnlyOn.Value = "1";
                HiddenFieldCopyOnlyOn.Value = "1";
            }
            else
            {
                HiddenFieldCopyOnlyOn.Value = "0";
            }
        }

        protected void ButtonCancel_Click(object sender, EventArgs e)
        {
            Response.Redirect("DashBoard.aspx");
        }

        /// <summary>
        /// The algorithm and certificate lists can be used only while encryption is checked.
        /// </summary>
        protected void CheckBoxEncrypt_CheckedChanged(object sender, EventArgs e)
        {
            if (CheckBoxEncrypt.Checked)
            {
                DropDownListAlgorithm.Enabled = true;
                DropDownListCertificate.Enabled = true;
            }
            else
            {
                DropDownListAlgorithm.Enabled = false;
                DropDownListCertificate.Enabled = false;
            }
        }

        /// <summary>
        /// The day-count list is active only while deleting old backups is checked.
        /// </summary>
        protected void CheckBoxDelBackupAftrNday_CheckedChanged(object sender, EventArgs e)
        {
            if (CheckBoxDelBackupAftrNday.Checked)
            {
                DropDownListNdaysToDelete.Enabled = true;
            }
            else
            {
                DropDownListNdaysToDelete.Enabled = false;
            }
        }

        /// <summary>
        /// Checks the encryption choice before moving on. "NOERR" is the no-error marker; any
        /// problem is appended to it, and any change from that marker blocks navigation and shows
        /// an alert.
        /// </summary>
        protected void ButtonGoToRestoreStep2_Click(object sender, EventArgs e)
        {

            //put encryption validation here
            string RuleViolationMsg = "NOERR";
            if (CheckBoxEncrypt.Checked)
            {
                
                // A selected value of zero or one character counts as no choice, so an empty
                // algorithm or certificate value fails the check.
                if (DropDownListAlgorithm.SelectedValue.Length <= 1 || DropDownListCertificate.SelectedValue.Length <= 1)
                {
                    RuleViolationMsg = RuleViolationMsg + Environment.NewLine + "> Please Select Encryption algorithm and certificate , if you dont have any certificate then deselect Encryption backup.";
                }
            }

            //validation ends



            if (RuleViolationMsg != "NOERR")
            {

                var message = new JavaScriptSerializer().Serialize(RuleViolationMsg.ToString());
                var script = string.Format("alert({0});", message);

                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
            }
            else
            {
                // Moves to the third view of the wizard.
                MultiViewBackup_Restore.ActiveViewIndex = 2;

                if (RadioButton_Full.Checked)
                {
                    // For a full backup the drop-existing-database option is forced on and locked.
                    CheckBoxDropDB.Checked = true;
                    CheckBoxDropDB.Enabled = false;
                }
                else
                {
                    CheckBoxDropDB.Enabled = true;
                }

                //restore checkbox enable
                if (RadioButton_Full.Checked)
                {
                    // Restore testing is offered only for full backups; for the other types the
                    // checkbox is disabled, so RunNowButton_Click saves the restore flag as false.
                    CheckBoxRestoreYesNo.Enabled = true;
                }
                else
                {
                    CheckBoxRestoreYesNo.Enabled = false;
                }
                //restore checkbox enable


            }
        }

        protected void ButtonGoToBackupProperty_Click(object sender, EventArgs e)
        {
            MultiViewBackup_Restore.ActiveViewIndex = 0;
        }

        /// <summary>
        /// Checks the restore-test fields only when restore testing is on. RuleViolationMsg starts
        /// as "." and every failed check appends to it. Any change from "." means an error, and an
        /// alert lists every missing field at once. The minimum lengths are 2 for the shared path,
        /// 1 for the server name, 2 for the user, and 3 for the password, the database name and the
        /// restore folder.
        /// </summary>
        protected void ButtonGoToFinalPropertySaveStep3_Click(object sender, EventArgs e)
        {
            //check setp 2
            
            string RuleViolationMsg = ".";
            if (CheckBoxRestoreYesNo.Checked == true)
            {

                



                if (TextBoxSharedDir.Text.ToString().Length < 2)//check length
                {
                    RuleViolationMsg = RuleViolationMsg + "Error : " + Environment.NewLine + "> Please Input Shared Disk path where backup file will be copied to shared directory" + Environment.NewLine;
                }


                if (TextBoxAnotherSrvrName.Text.ToString().Length < 1)//check length
                {
                    RuleViolationMsg = RuleViolationMsg + "Error : " + Environment.NewLine + "> Please Input Test server name" + Environment.NewLine;
                }

                if (TextBoxAnotherUserID.Text.ToString().Length < 2)//check length
                {
                    RuleViolationMsg = RuleViolationMsg + "Error : " + Environment.NewLine + "> Please Input Test server user name" + Environment.NewLine;
                }

                if (TextBoxAnotherSrvrPwd.Text.ToString().Length < 3)//check length
                {
                    RuleViolationMsg = RuleViolationMsg + "Error : " + Environment.NewLine + "> Please Input Test server password" + Environment.NewLine;
                }

                if (TextBoxRestoreDBName.Text.ToString().Length < 3)//check length
                {
                    RuleViolationMsg = RuleViolationMsg + "Error : " + Environment.NewLine + "> Please Input Database name with which it will be created in Test Server" + Environment.NewLine;
                }

                // Checks the length of the text returned by the path browser control's property.
                if (SQLServerPathBrowserRestoreTest.TextBoxServerDiskSelectedPath.ToString().Length < 3)
                {
                    RuleViolationMsg = RuleViolationMsg + "Error : " + Environment.NewLine + "> Please Input Restore Database file directory path" + Environment.NewLine;
                }

                if (RuleViolationMsg != ".")
                {
                    // Adds a hint on how to turn restore testing off, after the field errors.
                    RuleViolationMsg = RuleViolationMsg + Environment.NewLine + "If you don't intend to restore backup file then untick \"Restore backup file to another server ?\" " + Environment.NewLine;

                    var message = new JavaScriptSerializer().Serialize(RuleViolationMsg.ToString());
                    var script = string.Format("alert({0});", message);

                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                }
                else
                {
                    // Both the valid case and the restore-off case go to the same third view.
                    MultiViewBackup_Restore.ActiveViewIndex = 2;
                }
            }
            else
            {
                MultiViewBackup_Restore.ActiveViewIndex = 2;
            }
            //check setp 2



        }

        protected void Button_RestorePropertyVWPage_Click(object sender, EventArgs e)
        {
            MultiViewBackup_Restore.ActiveViewIndex = 0;
        }


        /// <summary>
        /// Shows the restore-test panel only while the checkbox is checked.
        /// </summary>
        protected void CheckBoxRestoreYesNo_CheckedChanged(object sender, EventArgs e)
        {
            if (CheckBoxRestoreYesNo.Checked)
            {
                PanelShowRestoreOption.Visible = true;
            }
            else
            {
                PanelShowRestoreOption.Visible = false;
            }

        }


        /// <summary>
        /// Inserts one restore-test row in its own transaction on the application database. The
        /// prepared-command column gets the empty local string and the create date is written as
        /// yyyy-MM-dd text. The transaction commits right after the insert; on any error it is
        /// rolled back and an alert is shown.
        /// </summary>
        private void InsertRestoreDB_Config(string JobID, bool RestoreToAnotherTestSrvr, string SharedDirectoryPath, string TestServerName, string TestServer_UserID, string TestServer_Password, string TestServer_DBName, string TestServer_DropDB_IfExists, string TestServer_RestoreDirectoryPath, bool TestServer_PerformDBCCCheckDB, bool TestServer_EnableDisableCmdShell, bool TestServer_DeleteBakFile_FromSharedDir, string RestoreWithRecovery, string BackupFileName = "[????]")
        {
            string pwd = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            String Test_Restore_Command_Prepared = "";

            using (SqlConnection insert_cone_restore = new SqlConnection(pwd))
            {

                if (insert_cone_restore.State == ConnectionState.Closed)
                {
                    insert_cone_restore.Open();
                }



                // The command below is created with this transaction, which SqlCommand requires
                // once a transaction is open on the connection.
                SqlTransaction transaction_TestRestoreConfig = insert_cone_restore.BeginTransaction();

                try
                {

                    using (SqlCommand cmdBackupConfig = new SqlCommand(@" insert into BackupFile_Restore_Test_Server (JobID,RestoreToAnotherTestSrvr,SharedDirectoryPath,TestServerName,TestServer_UserID,TestServer_Password,TestServer_DBName,TestServer_DropDB_IfExists,TestServer_RestoreDirectoryPath,TestServer_PerformDBCCCheckDB,TestServer_EnableDisableCmdShell,TestServer_Restore_Command_Prepared,TestServer_DeleteBakFile_FromSharedDir,RestoreWithRecovery,CreateDate)  values(@JobID,@RestoreToAnotherTestSrvr,@SharedDirectoryPath,@TestServerName,@TestServer_UserID,@TestServer_Password,@TestServer_DBName, @TestServer_DropDB_IfExists,@TestServer_RestoreDirectoryPath,@TestServer_PerformDBCCCheckDB,@TestServer_EnableDisableCmdShell,@TestServer_Restore_Command_Prepared,@TestServer_DeleteBakFile_FromSharedDir,@RestoreWithRecovery,@CreateDate)", insert_cone_restore, transaction_TestRestoreConfig))
                    {
                        cmdBackupConfig.Parameters.AddWithValue("@JobID", JobID);
                        cmdBackupConfig.Parameters.AddWithValue("@RestoreToAnotherTestSrvr", RestoreToAnotherTestSrvr);
                        cmdBackupConfig.Parameters.AddWithValue("@SharedDirectoryPath", SharedDirectoryPath);
                        cmdBackupConfig.Parameters.AddWithValue("@TestServerName", TestServerName);
                        cmdBackupConfig.Parameters.AddWithValue("@TestServer_UserID", TestServer_UserID);
                        cmdBackupConfig.Parameters.AddWithValue("@TestServer_Password", TestServer_Password);
                        cmdBackupConfig.Parameters.AddWithValue("@TestServer_DBName", TestServer_DBName);
                        cmdBackupConfig.Parameters.AddWithValue("@TestServer_DropDB_IfExists", TestServer_DropDB_IfExists);
                        cmdBackupConfig.Parameters.AddWithValue("@TestServer_RestoreDirectoryPath", TestServer_RestoreDirectoryPath);
                        cmdBackupConfig.Parameters.AddWithValue("@TestServer_PerformDBCCCheckDB", TestServer_PerformDBCCCheckDB);
                        cmdBackupConfig.Parameters.AddWithValue("@TestServer_EnableDisableCmdShell", TestServer_EnableDisableCmdShell);
                        cmdBackupConfig.Parameters.AddWithValue("@TestServer_Restore_Command_Prepared", Test_Restore_Command_Prepared);
                        cmdBackupConfig.Parameters.AddWithValue("@TestServer_DeleteBakFile_FromSharedDir", TestServer_DeleteBakFile_FromSharedDir);
                        cmdBackupConfig.Parameters.AddWithValue("@RestoreWithRecovery", RestoreWithRecovery);
                        cmdBackupConfig.Parameters.AddWithValue("@CreateDate", System.DateTime.Now.ToString("yyyy-MM-dd"));
                        cmdBackupConfig.CommandType = CommandType.Text;
                        cmdBackupConfig.ExecuteNonQuery();

                        // Commit comes straight after ExecuteNonQuery, so the row is kept only if
                        // the insert succeeded.
                        transaction_TestRestoreConfig.Commit();
                        cmdBackupConfig.Dispose();
                    }
                }



                catch (Exception ex)
                {
                    // Undoes the insert before the alert is queued.
                    transaction_TestRestoreConfig.Rollback();
                    var message = new JavaScriptSerializer().Serialize("Could not create Alert , the command had error :-" + ex.Message.ToString());
                    var script = string.Format("alert({0});", message);

                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                }
                finally
                {
                    // Disposing here makes the using block's own Dispose a no-op.
                    if (insert_cone_restore.State == ConnectionState.Open)
                    {
                        insert_cone_restore.Close();
                        insert_cone_restore.Dispose();
                    }
                }
            }



        }

        /// <summary>
        /// Gives the path browser control the test-server login so it can list that server's
        /// folders, then shows the restore property and folder panels.
        /// </summary>
        protected void ButtonConnectRestore_TestSrvr_Click(object sender, EventArgs e)
        {
            SQLServerPathBrowserRestoreTest.Labelserver1 = TextBoxAnotherSrvrName.Text.ToString();

            SQLServerPathBrowserRestoreTest.LabelUID1 = TextBoxAnotherUserID.Text.ToString();

            SQLServerPathBrowserRestoreTest.LabelPwd1 = TextBoxAnotherSrvrPwd.Text.ToString();
            PanelRestoreProperty.Visible = true;

            PanelRestoreSrvr_Dir.Visible = true;
        }



        /// <summary>
        /// Loads the newest saved configuration of the job into the controls and ViewState. Columns
        /// are read by position, from 0 (BackupID) to 40 (credential_Url_store), so adding or
        /// moving a column in the SELECT shifts every index below. It also sets
        /// HiddenFieldJobNewID, which RunNowButton_Click uses as the key for all its updates, then
        /// marks the job's databases through get_Database_choosen_for_backup.
        /// </summary>
        private void get_BackupJob_Config_settings(string JobID)
        {

            string s_con = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            try
            {
                using (SqlConnection con = new SqlConnection(s_con))
                {
                    SqlCommand cmd_lu;
                    // top 1 with ORDER BY CreatedDateTime DESC picks the newest non-deleted row.
                    // The left join leaves all restore columns null when the job has no
                    // restore-test row.
                    cmd_lu = new SqlCommand(@"select top 1 B.BackupID,B.ShowPreparedSQL,B.ServerAddress,B.UserID,B.PWD,B.DBName,B.StorageLocationPath,B.SendEmailOn,B.JobExecutionStatusEmailRecepient,
                                                                 [RestoreToAnotherTestSrvr],[SharedDirectoryPath],[TestServerName],[TestServer_UserID],[TestServer_Password],[TestServer_DBName]
                                                                ,[TestServer_DropDB_IfExists],[TestServer_RestoreDirectoryPath]
                                                                ,[TestServer_PerformDBCCCheckDB],[TestServer_EnableDisableCmdShell],[TestServer_Restore_Command_Prepared],[TestServer_DeleteBakFile_FromSharedDir],[RestoreWithRecovery],SQLEdition,
								                                    B.BackupType,B.Compression,B.CopyOnly,B.StorageLocationID,B.StorageLocationPath,B.ContinueOnError,B.VerifyBackup,B.PerformChecksum,B.EncryptionEnabled,B.EncryptionAlgorithm,B.EncryptionCertificate,B.IsEnabledDeleteBackupFile,B.DeleteAfterNday,
                                                                    J.JobName,J.JobDescription,J.SendEmailOn,J.JobExecutionStatusEmailRecepient,B.[credential_Url_store]  from BackupJobConfiguration B with(nolock)
                                                                inner join JobMaster J with(nolock) on B.JobID = J.JobID
                                                                left join   [BackupFile_Restore_Test_Server] R with(nolock) on B.JobID = R.JobID
                                                                where B.IsDeleted = 0 and B.JobID = @JobID order by B.CreatedDateTime Desc", con);

                    cmd_lu.Parameters.AddWithValue("@JobID", JobID.ToString());


                    if (con.State == ConnectionState.Closed)
                    {
                        con.Open();
                    }
                    cmd_lu.CommandType = CommandType.Text;

                    // The reader is closed by hand below; an exception before that leaves it to
                    // the connection's using block.
                    SqlDataReader reader = cmd_lu.ExecuteReader();
                    // With no matching row no control changes, but get_Database_choosen_for_backup
                    // still runs after the block.
                    if (reader.Read())
                    {
                        //** setting backup type

                        if (reader[23].ToString() == "FULL")
                        {
                            // Only these three stored type strings select a radio; any other text
                            // leaves all three as they were.
                            RadioButton_Full.Checked = true;
                        }
                        else if (reader[23].ToString() == "DIFFERENTIAL")
                        {
                            RadioButton_Diff.Checked = true;
                        }
                        else if (reader[23].ToString() == "TRANSACTION LOG")
                        {
                            RadioButton_Txn.Checked = true;
                        }


                        //** setting backup type

                        if (Convert.ToBoolean(reader[24]) == true)// compress
                        {
                            // Convert.ToBoolean throws on a database null, so a null in this or
                            // the later flag columns ends loading in the catch.
                            CheckBoxCompress.Checked = true;
                            HiddenFieldCompressOn.Value = "1";
                        }
                        else
                        { CheckBoxCompress.Checked = false; }

                        if (Convert.ToBoolean(reader[25]) == true)// copy only
                        {
                            CheckBoxCopyOnly.Checked = true;
                            HiddenFieldCopyOnlyOn.Value = "1";
                        }
                        else
                        { CheckBoxCopyOnly.Checked = false; }




                        // Column 26 is the storage kind and column 27 the path; each known kind
                        // checks its radio and keeps the path in ViewState for RunNowButton_Click.
                        if (reader[26].ToString() == "SERVER_DISK")
                        {
                            RadioBtnServerDisk.Checked = true;
                            HiddenFieldStorageLocationID.Value = "SERVER_DISK";
                            ViewState["StorageLocation"] = reader[27].ToString();
                            PanelUrlStorage.Visible = false;
                        }
                        else if (reader[26].ToString() == "UNC_PATH")
                        {
                            UNCRadioButton.Checked = true;
                            HiddenFieldStorageLocationID.Value = "UNC_PATH";
                            ViewState["StorageLocation"] = reader[27].ToString();
                            PanelUrlStorage.Visible = false;
                        }
                        else if (reader[26].ToString() == "URL")
                        {
                            PanelUrlStorage.Visible = true;
                            RadioButtonURL.Checked = true;
                            HiddenFieldStorageLocationID.Value = "URL";
                            ViewState["StorageLocation"] = reader[27].ToString();
                            ViewState["credential_Url_store"] = reader[40].ToString();
                            // The credential list was bound by ConnectButton_Click just before, so
                            // the stored name must be one of the server's credentials; otherwise
                            // setting SelectedValue throws and the catch shows an alert.
                            this.DropDownList_Cred_Name.SelectedValue = reader[40].ToString();
                        }




                        if (Convert.ToBoolean(reader[28]) == true)// CONTINUE_AFTER_ERROR DB
                        {
                            CheckBoxContinueOnErr.Checked = true;
                            // Stores "1" rather than the option fragment; Page_Load clears these
                            // keys on every request, so they affect only the rest of this request.
                            ViewState["CONTINUE_AFTER_ERROR"] = "1";
                        }
                        else
                        {
                            CheckBoxContinueOnErr.Checked = false;
                            ViewState["CONTINUE_AFTER_ERROR"] = "";
                        }

                        if (Convert.ToBoolean(reader[29]) == true)//VerifyOnly
                        {
                            CheckBoxVerify.Checked = true;
                            ViewState["VerifyDB"] = "1";
                        }
                        else
                        {
                            CheckBoxVerify.Checked = false;
                            ViewState["VerifyDB"] = "";
                        }

                        if (Convert.ToBoolean(reader[30]) == true)//PerformChecksum
                        {
                            CheckBoxPErformCheckSum.Checked = true;
                            // Restores the same fragment text the build step uses for a checked
                            // checksum option.
                            ViewState["CheckBoxPErformCheckSum"] = " , CHECKSUM ";
                        }
                        else
                        {
                            CheckBoxPErformCheckSum.Checked = false;
                            ViewState["CheckBoxPErformCheckSum"] = "";
                        }


                        if (Convert.ToBoolean(reader[31]) == true)//iSENCRYPT BACKUP CHECKED
                        {
                            CheckBoxEncrypt.Checked = true;
                            DropDownListAlgorithm.Enabled = true;
                            DropDownListCertificate.Enabled = true;
                            // Column 32 is the algorithm and column 33 the certificate; the
                            // certificate list is bound at the end of this block by
                            // FetchDatabaseCertificates.
                            DropDownListAlgorithm.SelectedValue = reader[32].ToString();
                            DropDownListCertificate.SelectedValue = reader[33].ToString();
                        }
                        else { CheckBoxEncrypt.Checked = false; }

                        if (Convert.ToBoolean(reader[34]) == true)
                        {
                            CheckBoxDelBackupAftrNday.Checked = true;
                            // The stored day count must match one of the "1" to "90" items.
                            DropDownListNdaysToDelete.SelectedValue = reader[35].ToString();
                            DropDownListNdaysToDelete.Enabled = true;
                        }
                        else
                        {
                            CheckBoxDelBackupAftrNday.Checked = false;
                        }



                        // Column 5 is the saved comma-separated database list and column 3 the
                        // saved user.
                        HiddenFieldDBName.Value = reader[5].ToString();
                        HiddenFieldUserID.Value = reader[3].ToString();
                        HiddenFieldDBName.Value = reader[5].ToString();
                        HiddenFieldBackupType_Ful_Dif_Txn.Value = reader[23].ToString();
                        ViewState["PreparedSQL1"] = reader[1].ToString();
                        // The job key for every UPDATE in RunNowButton_Click is set here, so
                        // saving depends on this load having run.
                        HiddenFieldJobNewID.Value = JobID.ToString();

                        // The stored value is used as an item position, e.g. 0 selects the first
                        // condition, so it must be a valid index into the list.
                        DropDownList_SendEmailCondition.SelectedIndex = Convert.ToInt32(reader[7]);



                        TextBoxEmailAddress.Text = reader[8].ToString();

                        // Column 9 is null when the left join found no restore row; the restore
                        // controls are then left as they are.
                        if (reader[9] != System.DBNull.Value)
                        {
                            CheckBoxRestoreYesNo.Checked = Convert.ToBoolean(reader[9]);

                            if (Convert.ToBoolean(reader[9]) == true)
                            {

                                PanelShowRestoreOption.Visible = true;
                                TextBoxSharedDir.Text = reader[10].ToString();
                                TextBoxAnotherSrvrName.Text = reader[11].ToString();
                                TextBoxAnotherUserID.Text = reader[12].ToString();
                                // Decrypted with the same CredentialKey used when
                                // RunNowButton_Click saved it.
                                TextBoxAnotherSrvrPwd.Text = CryptoEngine.Decrypt(reader[13].ToString(), CryptoEngine.CredentialKey);

                                SQLServerPathBrowserRestoreTest.Labelserver1 = reader[11].ToString();
                                SQLServerPathBrowserRestoreTest.LabelUID1 = reader[12].ToString();
                                SQLServerPathBrowserRestoreTest.LabelPwd1 = CryptoEngine.Decrypt(reader[13].ToString(), CryptoEngine.CredentialKey);

                                PanelRestoreProperty.Visible = true;
                                TextBoxRestoreDBName.Text = reader[14].ToString();
                                CheckBoxDropDB.Checked = Convert.ToBoolean(reader[15]);

                                PanelRestoreSrvr_Dir.Visible = true;

                                // Column 16 is the saved restore folder, passed to the path
                                // browser control.
                                SQLServerPathBrowserRestoreTest.TextBoxServerDiskSelectedPath_Edit = reader[16].ToString();

                                CheckBoxDoCheckDB.Checked = Convert.ToBoolean(reader[17]);
                                CheckBox_EnableXP_CmdShell.Checked = Convert.ToBoolean(reader[18]);


                                // Matches the exact strings written by RunNowButton_Click; any
                                // other stored text leaves both radios unchanged.
                                if (reader[21].ToString() == " , RECOVERY")
                                {
                                    RadioButtonRestore_With_Recovery.Checked = true;
                                }

                                if (reader[21].ToString() == " , NORECOVERY")
                                {
                                    RadioButtonRestore_With_NoRecovery.Checked = true;
                                }
                            }
                        }



                        //Restore property

                        FetchDatabaseCertificates(HiddenFieldServerName.Value.ToString(), HiddenFieldUserID.Value.ToString(), HiddenFieldPassword.Value.ToString(), "master");



                        //This event is called here becuse the list of certificate was not getting populated with cert names


                    }
                    // Closed and disposed explicitly; nothing else reads from it.
                    reader.Close();
                    reader.Dispose();
                }




                // Runs after the reader is closed, whether or not a configuration row was found.
                get_Database_choosen_for_backup(JobID);

            }
            catch (Exception ex)
            {
                var message = new JavaScriptSerializer().Serialize("Edit Alert - SQLCE command had error while fetching Server details: " + ex.Message.ToString());
                var script = string.Format("alert({0});", message);

                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
            }

        }


        /// <summary>
        /// Checks every database item whose trimmed text equals a DBName saved for the job; e.g.
        /// saved rows "Sales " and "HR" check the items "Sales" and "HR". Items are never
        /// unchecked, so earlier selections stay. Errors become an alert.
        /// </summary>
        private void get_Database_choosen_for_backup(string JobID)
        {
            string s_con = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            string DbName = "";
            // Fixed at 1, so the inner loop below makes exactly one pass per item.
            int index = 1;
            DataTable dt = new DataTable();

            using (SqlConnection con = new SqlConnection(s_con))
            {


                string select_a2 = "select DBName from Backup_DB_One_OR_MultiDB_ForBackup with (nolock) where JobID = @JobID";

                try
                {
                    if (con.State == ConnectionState.Closed)
                    {
                        con.Open();
                    }

                    SqlCommand cmd = new SqlCommand(select_a2, con);
                    cmd.Parameters.AddWithValue("@JobID", JobID);
                    cmd.CommandType = CommandType.Text;

                    SqlDataAdapter sda = new SqlDataAdapter(cmd);

                    // Fill opens nothing new here; the connection is already open from the step
                    // above.
                    sda.Fill(dt);

                    foreach (DataRow dr in dt.Rows)
                    {
                        foreach (DataColumn dc in dt.Columns)
                        {
                            if (dr[dc] != null)
                            {
                                DbName = dr[dc].ToString();

                                for (int i = 0; i < DatabaseCheckBoxList.Items.Count; i++)
                                {
                                    for (int j = 0; j < index; j++)
                                    {
                                        // The comparison is exact and case-sensitive after
                                        // trimming, so "sales" does not check an item "Sales".
                                        if (DatabaseCheckBoxList.Items[i].Text.ToString().Trim() == DbName.ToString().Trim())
                                        {
                                            DatabaseCheckBoxList.Items[i].Selected = true;
                                        }
                                    }
                                }
                            }
                        }
                    }


                }


                catch (Exception ex)
                {
                    // Any failure while reading the saved databases shows an alert and leaves the
                    // list as it was.
                    var message = new JavaScriptSerializer().Serialize("Could not load Backup setting , Error : " + ex.Message.ToString());
                    var script = string.Format("alert({0});", message);

                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                }
            }
        }
        /// <summary>
        /// Fills the job name, description, server and user on the first request from JobMaster
        /// joined to BackupJobConfiguration, restricted to JobType = 1. The password is not loaded,
        /// so it has to be typed before Connect. With no row, the controls keep their markup
        /// values.
        /// </summary>
        private void get_job_details(string JobID)
        {
            string s_con = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            try
            {
                using (SqlConnection con = new SqlConnection(s_con))
                {

                    SqlCommand cmd_lu;


                    // top 1 without an ORDER BY takes whichever matching row the server returns
                    // first.
                    cmd_lu = new SqlCommand(@" select top 1 JobName,JobDescription,ServerAddress,UserID from JobMaster j with(nolock)
                                                inner join BackupJobConfiguration B with(nolock) on j.JobID = b.JobID
                                                where j.JobID = @JobID and JobType = 1 ", con);

                    cmd_lu.Parameters.AddWithValue("@JobID", JobID.ToString());




                    if (con.State == ConnectionState.Closed)
                    {
                        con.Open();
                    }
                    cmd_lu.CommandType = CommandType.Text;

                    SqlDataReader reader = cmd_lu.ExecuteReader();
                    if (reader.Read())
                    {

                        txtbx_JobName.Text = reader[0].ToString();
                        txtbx_JobDescription.Text = reader[1].ToString();

                        ServerNametxtbox.Text = reader[2].ToString();
                        UserIDTextBox.Text = reader[3].ToString();
                        


                    }
                }

            }
            catch (Exception ex)
            {
                // Any failure while loading the job shows an alert instead of stopping the page.
                var message = new JavaScriptSerializer().Serialize("Could not load Backup setting , Error : " + ex.Message.ToString());
                var script = string.Format("alert({0});", message);

                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
            }

        }

        /// <summary>
        /// Queues a startup script that opens BackupMultiFilePopUp.aspx in a named window of fixed
        /// size; the key "script" with this page's type means one such script per response.
        /// </summary>
        protected void LinkButtonPopupMultiDBFile_Click(object sender, EventArgs e)
        {
            string url = "BackupMultiFilePopUp.aspx";

            string script = "window.open('" + url + "', 'popup_window', 'width=900,height=700,left=150,top=100,resizable=yes');";

            ClientScript.RegisterStartupScript(this.GetType(), "script", script, true);


        }

    }
}
