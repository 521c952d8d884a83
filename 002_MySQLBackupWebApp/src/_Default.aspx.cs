/*
 * Drives a multi-step web form that connects to a SQL Server instance, lets the user pick
 * databases and backup options, and saves a backup job definition to the application's own
 * database. Page_Load seeds per-request defaults in ViewState, then applies role and licence
 * gating. ConnectButton_Click loads the online databases, credentials, edition and certificates,
 * and the step buttons switch MultiViewBackup_Restore between views.
 * PreparedSQLCmdShowButton_Click previews the T-SQL; RunNowButton_Click rebuilds it, writes the
 * job rows and redirects to DashBoard.aspx. Most option keys in ViewState are blanked on every
 * load, so each click rebuilds its option fragments from the current controls. Connection details
 * travel between requests in hidden fields and Session.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;
using System.Configuration;

namespace MySQLBackupWebApp
{
    public partial class _Default : System.Web.UI.Page
    {
        /// <summary>
        /// These fields live for one request only, because each postback builds a new page
        /// instance; state that must survive a postback is kept in ViewState, Session or hidden
        /// fields instead.
        /// </summary>
        public string DBName = "";
        public string backupserverpath = "";
        public string preparedSqlCommand = "";

        protected void Page_Init(object sender, EventArgs e)
        {
            // Registered before the posted view state is read, so that it is decrypted as well.
            Page.RegisterRequiresViewStateEncryption();
        }

        /// <summary>
        /// Runs on every request. First-load-only setup fills the day list and creates IDs, and
        /// every-request resets blank the option flags so the handlers rebuild them from the
        /// controls. The role and licence checks then may disable ConnectButton and queue an alert.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {



            // Filled only on first load. On postbacks the list and its selection come back from
            // view state, so rebuilding it here would reset the user's choice.
            if (!IsPostBack)
            {


                Session["nodepath1"] = "";


                DropDownListNdaysToDelete.Items.Clear();

                // k runs from 1 through 90 (k < 91), giving 90 items whose text and value are the
                // same number; RunNowButton_Click converts the selected value with Convert.ToInt32
                // for DeleteAfterNday.
                for (int k = 1; k < 91; k++)
                {
                    ListItem myItem = new ListItem
                    {
                        Text = k.ToString(),
                        Value = k.ToString()
                    };

                    DropDownListNdaysToDelete.Items.Add(myItem);
                }
            }



            // From here the keys are blanked on every request, postbacks included. A flag such as
            // Compress therefore only holds a value if a handler sets it later in the same
            // request, and RunNowButton_Click relies on this when it turns non-empty strings into
            // booleans.
            Session["path"] = "";

            ViewState["StorageLocation"] = "";
            ViewState["PreparedSQL1"] = "";
            ViewState["CopyOnly"] = "";
            ViewState["Compress"] = "";
            ViewState["VerifyDB"] = "";
            ViewState["CONTINUE_AFTER_ERROR"] = "";
            // The three type flags start at N. The click handlers replace at most one of them with
            // FULL, DIFFERENTIAL or TRANSACTION LOG, and the builders test them in that order.
            ViewState["FullBackup"] = "N";
            ViewState["DiffBackup"] = "N";
            ViewState["TransactionLogBackup"] = "N";

            // DefaultDBtoConnect and scheduleID are set only on first load and are kept across
            // postbacks; the schedule GUID is made once per page visit, so every save from this
            // visit uses the same ScheduleID.
            if (!IsPostBack)
            {
                ViewState["DefaultDBtoConnect"] = "";

                ViewState["scheduleID"] = Guid.NewGuid().ToString(); ;
            }


            ViewState["CheckBoxPErformCheckSum"] = "";
            
            ViewState["DBFileNAME"] = "";
            ViewState["EncryptionSetting"] = "";
            if (!IsPostBack)
            {
                // SQLEdition survives postbacks, so the mirror clause can still test it in later
                // requests after ConnectButton_Click has filled it.
                ViewState["SQLEdition"] = "";
            }

            // These plain Session keys are cleared on each request; the _ascx copies written by
            // ConnectButton_Click are not touched here.
            Session["BrowseServer"] = "";
            Session["UserID"] = "";
            Session["Pwd"] = "";


            // Role gating runs before the licence checks, and nothing later in Page_Load
            // re-enables the buttons it disables.
            DisableActionControlsForNonAdmin();


            // Called before the ExecuteNow.Globals values below are read.
            ExecuteNow.licence_Professional_Key_Retrieve_DB();

            int LICENSE_ID = 0;
            String LICENSE_GUID = "";
            int LICENSE_QUANTITY = 0;
            String LICENSE_MSG_TO_USER = "";
            String LICENSE_InstallDate = "";
            String TRIAL_OR_PROF = "";
            int SQLPLanner_Usage_Total_Unique_Server_Found = 0;
            LICENSE_GUID = ExecuteNow.Globals.LIC_GUID;
            // Convert.ToInt32 throws if LIC_ID cannot be converted, and nothing in Page_Load
            // catches that, so the whole request fails.
            LICENSE_ID = Convert.ToInt32(ExecuteNow.Globals.LIC_ID);
            LICENSE_QUANTITY = ExecuteNow.Globals.LIC_QTY;
            LICENSE_MSG_TO_USER = ExecuteNow.Globals.MSG_TO_USER;
            LICENSE_InstallDate = ExecuteNow.Globals.InstallDate;
            TRIAL_OR_PROF = ExecuteNow.Globals.TRAIL_OR_PROF;
            SQLPLanner_Usage_Total_Unique_Server_Found = ExecuteNow.Globals.SQLPLanner_Usage_Total_Unique_Server_Found;


            int NoOfAlertOrJobAlllowed = 0;
            
            NoOfAlertOrJobAlllowed = Convert.ToInt16(ExecuteNow.licence_JobLimit_Demo_Professional());


            // validLicSW uses 1 for an invalid licence and 0 for a valid one. It starts at 1, so
            // any TRAIL_OR_PROF value other than TRIAL or ENTERPRISE keeps it invalid.
            int validLicSW = 1;
            string LicMsgtoUser = "";



            if (TRIAL_OR_PROF == "TRIAL")
            {
                try
                {
                    // Formatting Now as yyyy-MM-dd and parsing it back drops today's time of day,
                    // so ts measures from midnight. For example, an install date 1001 days back
                    // gives TotalDays 1001, which passes the > 1000 test.
                    DateTime TodayDate = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd"));
                    DateTime StartDate = Convert.ToDateTime(LICENSE_InstallDate);
                    TimeSpan ts = TodayDate - StartDate;
                    if (ts.TotalDays > 1000)
                    {
                        LicMsgtoUser = "YOUR SQL PLANNER TRIAL LICENCE IS EXPIRED, To CONTINUE USING PLEASE BUY LICENCE from www.vendor-support.example";
                    }



                }
                catch (Exception err)
                {
                    // A missing or unparsable install date makes Convert.ToDateTime throw and
                    // lands here; this message replaces any expiry text.
                    LicMsgtoUser = "TRIAL LICENCE TodayDate - Start date had error , contact www.vendor-support.example - err - " + err.Message.ToString();
                }


                validLicSW = 0;
            }
            else if (TRIAL_OR_PROF == "ENTERPRISE")
            {


                // An ENTERPRISE licence counts as valid only when all four conditions hold: LIC_ID
                // between 500000 and 1000000 inclusive, a positive quantity, and a GUID longer
                // than 10 characters. For example, ID 750000 with quantity 3 and a 36-character
                // GUID passes, while quantity 0 leaves validLicSW at 1.
                if ((LICENSE_ID >= 500000 && LICENSE_ID <= 1000000) && (LICENSE_QUANTITY > 0 && LICENSE_GUID.Length > 10))
                {
                    validLicSW = 0;
                }
            }
            else
            {
                LicMsgtoUser = "YOUR SQL PLANNER LICENCE IS INVALID OR CRACKED VERSION & IS ILLEGAL, CONTACT SUPPORT support@vendor-support.example SOON.";
                validLicSW = 1;
            }

            // Any invalid outcome gets this message, which overwrites the one set in the else
            // branch above.
            if (validLicSW == 1)
            {

                LicMsgtoUser = "YOUR SQL PLANNER LICENCE IS INVALID OR CORRUPTED DUE TO MISUSE, CONTACT SUPPORT support@vendor-support.example SOON.";
            }



            // This is checked before the invalid-licence branch. A trial whose licence is
            // otherwise valid and whose NoOfAlertOrJobAlllowed value exceeds 5 has ConnectButton
            // disabled and gets an alert, and Page_Load stops there.
            if ((NoOfAlertOrJobAlllowed > 5) && TRIAL_OR_PROF == "TRIAL" && validLicSW == 0)
            {
                ConnectButton.Enabled = false;
                ConnectButton.ToolTip = "SQL Planner free version allows only to create upto 5 jobs, in combination of Alert or Jobs, either you can delete existing job and create new job or please purchase professional edition for full access.";
                String DemoMsg = "SQL Planner free version allows only to create upto 5 jobs, in combination of Alert or Jobs, either you can delete existing job and create new job or please purchase professional edition for full access.";
                // JavaScriptSerializer.Serialize turns the text into a quoted JavaScript string
                // literal, escaping quotes and line breaks, so it can be placed straight inside
                // alert(...).
                String DemoMessageAbortJS = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(DemoMsg.ToString());
                String DemoMessageScript2 = string.Format("alert({0});", DemoMessageAbortJS);
                // The script block is registered with an empty key, and the final true makes
                // ScriptManager wrap it in script tags.
                ScriptManager.RegisterClientScriptBlock(this.Page, GetType(), "", DemoMessageScript2, true);
                return;
            }
            else if (validLicSW == 1)
            {
                // An invalid licence also disables ConnectButton, but unlike the trial-limit
                // branch its alert shows the licence message instead of the job-limit text.
                ConnectButton.Enabled = false;
                ConnectButton.ToolTip = "SQL Planner free version allows only to create upto 5 jobs, in combination of Alert or Jobs, either you can delete existing job and create new job or please purchase professional edition for full access.";

                String LicenceMsgs = LicMsgtoUser.ToString();
                String DemoMessageAbortJS2 = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(LicenceMsgs.ToString());
                String DemoMessageScript2 = string.Format("alert({0});", DemoMessageAbortJS2);
                ScriptManager.RegisterClientScriptBlock(this.Page, GetType(), "", DemoMessageScript2, true);
            }



        }


        /// <summary>
        /// Queries sys.certificates in the master database of the given server and binds
        /// DropDownListCertificate to the names of certificates that hold a private key.
        /// RunNowButton_Click later places the chosen name in the ENCRYPTION clause. When no rows
        /// come back, the list keeps its earlier items. Any exception becomes a browser alert
        /// instead of propagating, so the caller carries on.
        /// </summary>
        protected void FetchDatabaseCertificates(String server, String uid, String pwd, String dbname)
        {
            string connectionString = new SqlConnectionStringBuilder
            {
                DataSource = server.ToString(),
                InitialCatalog = "master",
                UserID = uid.ToString(),
                Password = pwd.ToString()
            }.ConnectionString;
            // Rows whose pvt_key_encryption_type_desc is NO_PRIVATE_KEY are certificates without a
            // private key, and they are filtered out here.
            string dbCmdText = "select name cert_name from sys.certificates where pvt_key_encryption_type_desc <> 'NO_PRIVATE_KEY' ";
            try
            {
                SQLHelperClass objSQLHelperClass2 = new SQLHelperClass(connectionString);
                SqlDataAdapter daMySchema = new SqlDataAdapter(dbCmdText, connectionString);
                DataSet dsMySchema = new DataSet();
                // SqlDataAdapter.Fill opens and closes its own connection when given a closed one,
                // so no explicit Open is needed.
                daMySchema.Fill(dsMySchema);

                // Binding happens only on a non-empty result. The alias cert_name supplies both
                // the text and the value of each item.
                if (dsMySchema.Tables[0].Rows.Count != 0)
                {
                    DropDownListCertificate.DataSource = dsMySchema;
                    DropDownListCertificate.DataTextField = "cert_name";
                    DropDownListCertificate.DataValueField = "cert_name";
                    DropDownListCertificate.DataBind();

                }
                objSQLHelperClass2.CloseConnection.ToString();
            }
            catch (Exception dbEx)
            {
                String DumpErrMessageAbortJS = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(dbEx.Message.ToString());
                String DumpErrMessageScript = string.Format("alert({0});", DumpErrMessageAbortJS);
                ScriptManager.RegisterClientScriptBlock(this.Page, GetType(), "", DumpErrMessageScript, true);
            }

        }

        /// <summary>
        /// Starts a new job. It issues a fresh job GUID and copies the connection details into
        /// hidden fields and Session. It then queries the target server for online databases,
        /// credentials and edition, and loads the certificates last. Any failure before
        /// FetchDatabaseCertificates produces a single Connection failed alert and leaves whatever
        /// lists were already bound.
        /// </summary>
        protected void ConnectButton_Click(object sender, EventArgs e)
        {



            // A new job ID is made on each connect; RunNowButton_Click copies it into
            // HiddenFieldJobNewID and uses it as JobID in every row it writes.
            Session["Session_BackupJobID"] = Guid.NewGuid().ToString();

            // Resets the compress and copy-only mirrors to 0. Only CheckBoxCompress_CheckedChanged
            // and CheckBoxCopyOnly_CheckedChanged set them to 1, and RunNowButton_Click reads
            // these fields, not the checkboxes, for the Compression and CopyOnly columns.
            HiddenFieldCompressOn.Value = "0";
            HiddenFieldCopyOnlyOn.Value = "0";
            HiddenFieldServerName.Value = ServerNametxtbox.Text.ToString();
            HiddenFieldUserID.Value = UserIDTextBox.Text.ToString();
            // RunNowButton_Click builds its connection string and the stored PWD from this hidden
            // field rather than from PasswordTextBox.
            HiddenFieldPassword.Value = PasswordTextBox.Text.ToString();
            ViewState["DefaultDBtoConnect"] = TextBoxDefDB.Text.ToString();
            // SERVER_DISK is the storage kind until a storage radio handler changes it;
            // RunNowButton_Click adds @StorageLocationPath only for SERVER_DISK, UNC_PATH or URL.
            HiddenFieldStorageLocationID.Value = "SERVER_DISK";

            Session["BrowseServer"] = ServerNametxtbox.Text.ToString();
            Session["UserID"] = UserIDTextBox.Text.ToString();
            Session["Pwd"] = PasswordTextBox.Text.ToString();

            // Page_Load does not clear the _ascx copies, so they outlive later postbacks, unlike
            // the plain keys above.
            Session["BrowseServer_ascx"] = ServerNametxtbox.Text.ToString();
            Session["UserID_ascx"] = UserIDTextBox.Text.ToString();
            Session["Pwd_ascx"] = PasswordTextBox.Text.ToString();

            // ButtonGoToRestoreStep2_Click will not advance until this key reads YES.
            Session["BackupStorageAdded"] = "NO";


            // InitialCatalog comes from TextBoxDefDB by way of ViewState, so the catalog the user
            // typed is kept for RunNowButton_Click as well.
            String connectionString = new SqlConnectionStringBuilder
            {
                DataSource = ServerNametxtbox.Text,
                InitialCatalog = ViewState["DefaultDBtoConnect"].ToString(),
                UserID = UserIDTextBox.Text,
                Password = HiddenFieldPassword.Value
            }.ConnectionString;

            // Only databases whose state_desc is ONLINE are listed, so offline or restoring
            // databases cannot be picked.
            string dbCmdText = "select * from sys.databases where state_desc = 'ONLINE' ";
            try
            {
                SQLHelperClass objSQLHelperClass2 = new SQLHelperClass(connectionString);
                SqlDataAdapter daMySchema = new SqlDataAdapter(dbCmdText, connectionString);
                DataSet dsMySchema = new DataSet();
                daMySchema.Fill(dsMySchema);

                if (dsMySchema.Tables[0].Rows.Count != 0)
                {

                    // Both the text and the value of each item are the database name;
                    // RunNowButton_Click joins the checked values with commas.
                    DatabaseCheckBoxList.DataSource = dsMySchema;
                    DatabaseCheckBoxList.DataTextField = "Name";
                    DatabaseCheckBoxList.DataValueField = "Name";
                    DatabaseCheckBoxList.DataBind();

                }
                else
                {
                    // The empty-result alert is a fixed string, so it is emitted as a raw script
                    // tag that runs on window.onload rather than through the serializer.
                    StringBuilder sb4 = new StringBuilder();
                    sb4.Append(@"<script type = 'text/javascript'>");
                    sb4.Append("window.onload=function(){");
                    sb4.Append("alert('");
                    sb4.Append("List Of Database could not be found");
                    sb4.Append("')};");
                    sb4.Append(@"</script>");
                    ClientScript.RegisterClientScriptBlock(GetType(), "alert", sb4.ToString());

                }

                //for storage credential if required

                SqlDataAdapter daMySchemacred = new SqlDataAdapter("select name Name from sys.credentials;", connectionString);
                DataSet dsMySchemaCred = new DataSet();
                daMySchemacred.Fill(dsMySchemaCred);

                // Credential names fill DropDownList_Cred_Name, whose selected value
                // RunNowButton_Click saves as credential_Url_store; when the server has no
                // credentials, the list keeps its previous items.
                if (dsMySchemaCred.Tables[0].Rows.Count != 0)
                {

                    DropDownList_Cred_Name.DataSource = dsMySchemaCred;
                    DropDownList_Cred_Name.DataTextField = "Name";
                    DropDownList_Cred_Name.DataValueField = "Name";
                    DropDownList_Cred_Name.DataBind();

                }





                using (SqlConnection Sqlcon = new SqlConnection(connectionString))
                {
                    // The query has no FROM clause, so it always yields exactly one row. It maps
                    // serverproperty('EditionID') to one of the labels Enterprise, Express,
                    // Standard, Workgroup, Desktop or Other, and only Enterprise later enables the
                    // MIRROR TO DISK clause.
                    using (SqlCommand cmd = new SqlCommand("select case when  serverproperty('EditionID') in (1804890536,-2117995310,610778273)  then 'Enterprise' when  serverproperty('EditionID')  in (-1592396055,4161255391) then 'Express' when  serverproperty('EditionID') = -1534726760 then 'Standard' when  serverproperty('EditionID') = 1333529388 then 'Workgroup' when  serverproperty('EditionID') = -1253826760 then 'Desktop'\telse 'Other' end as [edition]", Sqlcon))
                    {
                        cmd.CommandType = CommandType.Text;

                        // Opened only when closed, because ExecuteScalar needs an open connection.
                        if (Sqlcon.State == ConnectionState.Closed)
                        {
                            Sqlcon.Open();
                        }
                        // ExecuteScalar returns the single edition label, which is stored in
                        // ViewState so later postbacks can test it.
                        ViewState["SQLEdition"] = cmd.ExecuteScalar().ToString();

                        if (Sqlcon.State == ConnectionState.Open)
                        {
                            Sqlcon.Close();
                            Sqlcon.Dispose();
                        }

                    }
                }

                objSQLHelperClass2.CloseConnection.ToString();


                // Runs last, using the hidden-field copies of the credentials. It catches its own
                // errors, so a certificate failure shows its own alert rather than the Connection
                // failed one.
                FetchDatabaseCertificates(HiddenFieldServerName.Value.ToString(), HiddenFieldUserID.Value.ToString(), HiddenFieldPassword.Value.ToString(), "");
            }
            catch (Exception dbEx)
            {
                // A bad server name, login or default database all end here; the prefix tells the
                // user which step failed.
                String DumpErrMessageAbortJS = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(("Connection failed, Error : " + dbEx.Message.ToString()));
                String DumpErrMessageScript = string.Format("alert({0});", DumpErrMessageAbortJS);
                ScriptManager.RegisterClientScriptBlock(this.Page, GetType(), "", DumpErrMessageScript, true);
            }


        }

        protected void DatabaseCheckBoxList_DataBinding(object sender, EventArgs e)
        {



        }

        /// <summary>
        /// Reads Session Roles as a boolean. A missing value converts to false, so a user without
        /// the key is treated as non-admin and loses ConnectButton and Button1. A value
        /// Convert.ToBoolean cannot interpret throws, and Page_Load does not catch it.
        /// </summary>
        protected void DisableActionControlsForNonAdmin()
        {
            if (!Convert.ToBoolean(Session["Roles"]))
            {
                // Disable action controls for NON-ADMIN users
                ConnectButton.Enabled = false;

                Button1.Enabled = false;

                ConnectButton.ToolTip = "Read-Only Access: You do not have permission to perform this action.";
                Button1.ToolTip = "Read-Only Access: You do not have permission to perform this action.";
            }
        }




        /// <summary>
        /// Any change to the database selection reveals the multi-view on view 0, the
        /// backup-property step; RunNowButton_Click reads the selected items later.
        /// </summary>
        protected void DatabaseCheckBoxList_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {

                MultiViewBackup_Restore.Visible = true;
                MultiViewBackup_Restore.ActiveViewIndex = 0;

            }
            catch (Exception ex)
            {

                // DBName is a page field, so here it holds a value only if another handler in the
                // same request set it.
                txtbx_JobDescription.Text = "error : " + DBName.ToString();
                String BackupPathMessageAbortJS = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize((ex.Message.ToString()));
                String BackupPathMessageScript = string.Format("alert({0});", BackupPathMessageAbortJS);
                ScriptManager.RegisterClientScriptBlock(this.Page, GetType(), "", BackupPathMessageScript, true);

            }

        }


        protected void PreparedSQLCmdShowButton_Click(object sender, EventArgs e)
        {

            if (CheckBoxRestoreYesNo.Checked)
            {
                // The shared directory gets a trailing backslash so a file name can be appended
                // directly. For example, D:\Shared becomes D:\Shared\, while an empty box stays
                // empty.
                ViewState["TestServerSharedDir"] = TextBoxSharedDir.Text.ToString();
                if (ViewState["TestServerSharedDir"].ToString().Length > 0 && !ViewState["TestServerSharedDir"].ToString().EndsWith(@"\"))
                {
                    ViewState["TestServerSharedDir"] = ViewState["TestServerSharedDir"].ToString() + @"\";
                }
            }



            string backupfilename = "";
            // This is a T-SQL expression for the file-name timestamp. Style 126 gives
            // yyyy-mm-ddThh:mi:ss.mmm, and removing the colons and dots leaves
            // yyyy-mm-ddThhmissmmm, which is valid in a file name.
            String dtstr = "REPLACE(REPLACE(convert(varchar, getdate(), 126), ':', ''), '.', '')";
            string RestoreMirror = "";
            String RestoreMirrorCmd = "";

            try
            {
                // Only the checked radio button's flag changes from the N set in Page_Load. The
                // branches below test Full, then Differential, then Log; with no radio checked, no
                // branch runs and nothing is shown.
                if (RadioButton_Full.Checked)
                {
                    ViewState["FullBackup"] = "FULL";
                }
                else if (RadioButton_Diff.Checked)
                {
                    ViewState["DiffBackup"] = "DIFFERENTIAL";
                }
                else if (RadioButton_Txn.Checked)
                {
                    ViewState["TransactionLogBackup"] = "TRANSACTION LOG";
                }

                string BackupStorage = "";


                if (ViewState["FullBackup"].ToString() == "FULL")
                {


                    DBName = ViewState["SelectedDBNameForBackup"].ToString();



                    if (RadioBtnServerDisk.Checked == false && UNCRadioButton.Checked == true)
                    {

                        ViewState["StorageLocation"] = BackupStorage.ToString();

                    }


                    // Each option fragment starts with a comma, so the fragments can be appended
                    // one after another to WITH FORMAT, INIT. Unchecked boxes leave the empty
                    // strings from Page_Load and add nothing.
                    if (CheckBoxCopyOnly.Checked)
                    {
                        ViewState["CopyOnly"] = ", COPY_ONLY";
                    }
                    if (CheckBoxCompress.Checked)
                    {
                        ViewState["Compress"] = ", COMPRESSION";
                    }
                    if (CheckBoxContinueOnErr.Checked)
                    {
                        ViewState["CONTINUE_AFTER_ERROR"] = ", CONTINUE_AFTER_ERROR"; ;
                    }

                    if (CheckBoxPErformCheckSum.Checked)
                    {
                        ViewState["CheckBoxPErformCheckSum"] = " , CHECKSUM ";
                    }



                    // The verify script finds the newest backup_set_id for this database in
                    // msdb..backupset, takes its position in the media set, and runs RESTORE
                    // VERIFYONLY on @path with that FILE number. When no history row exists,
                    // raiserror at severity 16 reports it. Because it reads @path, it only works
                    // appended after the backup statement in the same batch.
                    if (CheckBoxVerify.Checked)
                    {
                        // SqlLiteral doubles quotes, so a name such as Q'1 ends up as N'Q''1'
                        // inside the literal.
                        backupfilename = " declare @backupSetId as int" +
                                         " DECLARE @DBName NVARCHAR(100) = N'" + SqlLiteral(DBName) + "'" +
                                         " select @backupSetId = position" +
                                         " from msdb..backupset where database_name = N'" + SqlLiteral(DBName) + "' and backup_set_id = (select max(backup_set_id)" +
                                         " from msdb..backupset where database_name = N'" + SqlLiteral(DBName) + "' )" +
                                         " if @backupSetId is null begin raiserror(N'Verify failed. Backup information for database not found.', 16, 1) end RESTORE VERIFYONLY FROM  DISK = @path WITH FILE = @backupSetId, NOUNLOAD, NOREWIND";

                    }
                    // Mirroring needs both the restore-to-test option and the Enterprise edition
                    // found by ConnectButton_Click; on any other edition, the checked box adds no
                    // mirror.
                    if (CheckBoxRestoreYesNo.Checked)
                    {

                        if (ViewState["SQLEdition"].ToString() == "Enterprise")
                        {
                            // @mirr is declared at the front because RestoreMirrorCmd is
                            // concatenated first; its value is the shared directory, the database
                            // name, the timestamp and .bak.
                            RestoreMirrorCmd = " Declare @mirr nvarchar(400) = " + " '" + SqlLiteral(ViewState["TestServerSharedDir"].ToString()) + SqlLiteral(DBName) + "'+" + dtstr.ToString() + "+'.bak' ";
                            RestoreMirror = " MIRROR TO DISK = @mirr";

                        }

                    }
                    else
                    {
                        RestoreMirror = "";
                        RestoreMirrorCmd = "";
                    }



                    // Worked example: for database Sales with Compress and Checksum checked, no
                    // mirror and an empty StorageLocation, this gives DECLARE @path NVARCHAR(400)
                    // = 'Sales'+<timestamp>+'.bak' Backup Database [Sales] To Disk = @path WITH
                    // FORMAT, INIT , COMPRESSION , CHECKSUM ,NAME = N'Sales-Full Database Backup',
                    // SKIP, NOREWIND, NOUNLOAD ;. The name goes through SqlLiteral inside quotes
                    // and SqlIdentifier inside brackets.
                    ViewState["PreparedSQL1"] = RestoreMirrorCmd + "DECLARE @path NVARCHAR(400) = '" + SqlLiteral(ViewState["StorageLocation"].ToString()) + SqlLiteral(DBName) + "'+" + dtstr.ToString() + "+'.bak' Backup Database [" + SqlIdentifier(DBName) + "] To Disk =  @path " + RestoreMirror.ToString() +
                                                " WITH FORMAT, INIT  " +
                                                ViewState["CopyOnly"].ToString() + ViewState["Compress"].ToString() + ViewState["CheckBoxPErformCheckSum"].ToString() +
                                                ViewState["CONTINUE_AFTER_ERROR"].ToString() + ",NAME = N'" + SqlLiteral(DBName) + "-Full Database Backup', SKIP, NOREWIND, NOUNLOAD ; ";

                    // The verify script is appended after the backup statement because it reads
                    // the @path declared there.
                    if (CheckBoxVerify.Checked)
                    {
                        ViewState["PreparedSQL1"] = ViewState["PreparedSQL1"].ToString() + backupfilename.ToString();
                    }

                    // This handler only displays the text; nothing is executed or saved.
                    SQLPreparedTextBox.Visible = true;
                    SQLPreparedTextBox.Text = ViewState["PreparedSQL1"].ToString();
                    

                }
                else if (ViewState["DiffBackup"].ToString() == "DIFFERENTIAL")
                {
                    // The differential branch never sets CopyOnly, so that fragment stays empty;
                    // RadioButton_Diff_CheckedChanged also unchecks and disables the copy-only
                    // box.
                    DBName = ViewState["SelectedDBNameForBackup"].ToString();


                    if (RadioBtnServerDisk.Checked == false && UNCRadioButton.Checked == true)
                    {

                        ViewState["StorageLocation"] = BackupStorage.ToString();

                    }


                    if (CheckBoxCompress.Checked)
                    {
                        ViewState["Compress"] = ", COMPRESSION";
                    }
                    if (CheckBoxContinueOnErr.Checked)
                    {
                        ViewState["CONTINUE_AFTER_ERROR"] = ", CONTINUE_AFTER_ERROR"; ;
                    }

                    if (CheckBoxPErformCheckSum.Checked)
                    {
                        ViewState["CheckBoxPErformCheckSum"] = " , CHECKSUM ";
                    }


                    if (CheckBoxVerify.Checked)
                    {
                        backupfilename = " declare @backupSetId as int" +
                                         " DECLARE @DBName NVARCHAR(100) = N'" + SqlLiteral(DBName) + "'" +
                                         " select @backupSetId = position" +
                                         " from msdb..backupset where database_name = N'" + SqlLiteral(DBName) + "' and backup_set_id = (select max(backup_set_id)" +
                                         " from msdb..backupset where database_name = N'" + SqlLiteral(DBName) + "' )" +
                                         " if @backupSetId is null begin raiserror(N'Verify failed. Backup information for database not found.', 16, 1) end RESTORE VERIFYONLY FROM  DISK = @path WITH FILE = @backupSetId, NOUNLOAD, NOREWIND";

                    }

                    if (CheckBoxRestoreYesNo.Checked)
                    {
                        if (ViewState["SQLEdition"].ToString() == "Enterprise")
                        {
                            RestoreMirrorCmd = " Declare @mirr nvarchar(400) = " + " '" + SqlLiteral(ViewState["TestServerSharedDir"].ToString()) + SqlLiteral(DBName) + "'+" + dtstr.ToString() + "+'.dif' ";
                            RestoreMirror = " MIRROR TO DISK = @mirr";

                        }

                    }
                    else
                    {
                        RestoreMirror = "";
                        RestoreMirrorCmd = "";
                    }

                    // Uses the same layout as the full batch, but with a .dif extension and
                    // DIFFERENTIAL placed first in the WITH list.
                    ViewState["PreparedSQL1"] = RestoreMirrorCmd + " DECLARE @path NVARCHAR(400) = '" + SqlLiteral(ViewState["StorageLocation"].ToString()) + SqlLiteral(DBName) + "'+" + dtstr.ToString() + "+'.dif' Backup Database [" + SqlIdentifier(DBName) + "] To Disk =  @path " + RestoreMirror.ToString() +
                                                " WITH DIFFERENTIAL, FORMAT, INIT  " +
                                                ViewState["CopyOnly"].ToString() + ViewState["Compress"].ToString() + ViewState["CheckBoxPErformCheckSum"].ToString() +
                                                ViewState["CONTINUE_AFTER_ERROR"].ToString() + ",NAME = N'" + SqlLiteral(DBName) + "-Full Database Backup', SKIP, NOREWIND, NOUNLOAD ; ";


                    if (CheckBoxVerify.Checked)
                    {
                        ViewState["PreparedSQL1"] = ViewState["PreparedSQL1"].ToString() + backupfilename.ToString();
                    }

                    SQLPreparedTextBox.Visible = true;
                    SQLPreparedTextBox.Text = ViewState["PreparedSQL1"].ToString();


                }

                else if (ViewState["TransactionLogBackup"].ToString() == "TRANSACTION LOG")
                {

                    // The log branch follows the same steps but builds a Backup Log statement and
                    // names the file with .trn.
                    DBName = ViewState["SelectedDBNameForBackup"].ToString();

                    if (RadioBtnServerDisk.Checked == false && UNCRadioButton.Checked == true)
                    {

                        ViewState["StorageLocation"] = BackupStorage.ToString();

                    }



                    if (CheckBoxCompress.Checked)
                    {
                        ViewState["Compress"] = ", COMPRESSION";
                    }

                    if (CheckBoxContinueOnErr.Checked)
                    {
                        ViewState["CONTINUE_AFTER_ERROR"] = ", CONTINUE_AFTER_ERROR"; ;
                    }

                    if (CheckBoxPErformCheckSum.Checked)
                    {
                        ViewState["CheckBoxPErformCheckSum"] = " , CHECKSUM ";
                    }

                    if (CheckBoxVerify.Checked)
                    {
                        backupfilename = " declare @backupSetId as int" +
                                         " DECLARE @DBName NVARCHAR(100) = N'" + SqlLiteral(DBName) + "'" +
                                         " select @backupSetId = position" +
                                         " from msdb..backupset where database_name = N'" + SqlLiteral(DBName) + "' and backup_set_id = (select max(backup_set_id)" +
                                         " from msdb..backupset where database_name = N'" + SqlLiteral(DBName) + "' )" +
                                         " if @backupSetId is null begin raiserror(N'Verify failed. Backup information for database not found.', 16, 1) end RESTORE VERIFYONLY FROM  DISK = @trn WITH FILE = @backupSetId, NOUNLOAD, NOREWIND";


                        ViewState["VerifyDB"] = "YES";
                    }

                    if (CheckBoxRestoreYesNo.Checked)
                    {

                        if (ViewState["SQLEdition"].ToString() == "Enterprise")
                        {
                            RestoreMirrorCmd = " Declare @mirr nvarchar(400) = " + " '" + SqlLiteral(ViewState["TestServerSharedDir"].ToString()) + SqlLiteral(DBName) + "'+" + dtstr.ToString() + "+'.trn' ";
                            RestoreMirror = " MIRROR TO DISK = @mirr";

                        }

                    }
                    else
                    {
                        RestoreMirror = "";
                        RestoreMirrorCmd = "";
                    }



                    ViewState["PreparedSQL1"] = RestoreMirrorCmd + " DECLARE @path NVARCHAR(400) = '" + SqlLiteral(ViewState["StorageLocation"].ToString()) + SqlLiteral(DBName) + "'+" + dtstr.ToString() + "+'.trn' Backup Log [" + SqlIdentifier(DBName) + "] To Disk =  @path " + RestoreMirror.ToString() +
                                                " WITH DIFFERENTIAL, FORMAT, INIT  " +
                                                ViewState["CopyOnly"].ToString() + ViewState["Compress"].ToString() + ViewState["CheckBoxPErformCheckSum"].ToString() +
                                                ViewState["CONTINUE_AFTER_ERROR"].ToString() + ",NAME = N'" + SqlLiteral(DBName) + "-Full Database Backup', SKIP, NOREWIND, NOUNLOAD ; ";


                    if (CheckBoxVerify.Checked)
                    {
                        ViewState["PreparedSQL1"] = ViewState["PreparedSQL1"].ToString() + backupfilename.ToString();
                    }

                    SQLPreparedTextBox.Visible = true;
                    SQLPreparedTextBox.Text = ViewState["PreparedSQL1"].ToString();
                    
                }




            }
            catch (Exception message)
            {

                // A missing ViewState key or a failed string build ends here as an alert, and
                // SQLPreparedTextBox keeps whatever it showed before.
                String DumpErrMessageAbortJS = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize((message.Message.ToString()));
                String DumpErrMessageScript = string.Format("alert({0});", DumpErrMessageAbortJS);
                ScriptManager.RegisterClientScriptBlock(this.Page, GetType(), "", DumpErrMessageScript, true);
            }

        }

        protected void HiddenField1_ValueChanged(object sender, EventArgs e)
        {

        }

        protected void ImageButton1_Click(object sender, ImageClickEventArgs e)
        {

        }
        /// <summary>
        /// Saves the job. It collects the checked databases and rebuilds the backup batch with
        /// encryption and a returned file name. It then writes the configuration, job master and
        /// restore-test rows to the database named by the SQLPlanner_Compact_DB connection string,
        /// and redirects to DashBoard.aspx. The batch is stored as ShowPreparedSQL and
        /// usp_prepare_backup_cmd_wrapper is called with the JobID. A failure while building only
        /// alerts and logs; a failure while saving alerts, logs and returns without redirecting.
        /// </summary>
        protected void RunNowButton_Click(object sender, EventArgs e)
        {


            if (CheckBoxRestoreYesNo.Checked)
            {
                ViewState["TestServerSharedDir"] = TextBoxSharedDir.Text.ToString();
                if (ViewState["TestServerSharedDir"].ToString().Length > 0 && !ViewState["TestServerSharedDir"].ToString().EndsWith(@"\"))
                {
                    ViewState["TestServerSharedDir"] = ViewState["TestServerSharedDir"].ToString() + @"\";
                }
            }







            // Checked databases are joined with trailing commas and the last comma is cut:
            // selecting Sales and Hr gives Sales,Hr, and then Sales,Hr. Appending to an absent key
            // works because object-plus-string concatenation treats null as empty.
            foreach (ListItem li in DatabaseCheckBoxList.Items)
            {
                if (li.Selected)
                    ViewState["SelectedDBNameForBackup"] += li.Value + ",";
            }


            string Sel_DBName = ViewState["SelectedDBNameForBackup"].ToString();
            if (Sel_DBName.ToString().EndsWith(","))
            {
                ViewState["SelectedDBNameForBackup"] = Sel_DBName.Substring(0, Sel_DBName.Length - 1);

            }


            // HiddenFieldDBName carries the joined list into the DBName column of
            // BackupJobConfiguration.
            HiddenFieldDBName.Value = ViewState["SelectedDBNameForBackup"].ToString();


            // The value disk produces To disk = @path and RESTORE VERIFYONLY FROM disk = @path.
            // DefaulToWithClauseForMirror stays empty, so WITH is followed directly by the first
            // option.
            String REMOTE_OR_LOCAL = "disk";

            string backupfilename = "";
            String dtstr = " REPLACE(REPLACE(convert(varchar, getdate(), 126), ':', ''), '.', '')";
            string RestoreMirror = "";
            String RestoreMirrorCmd = "";

            // The job ID comes from the Session value ConnectButton_Click created. A session
            // without it makes ToString throw here, before any try block and before anything is
            // saved.
            HiddenFieldJobNewID.Value = Session["Session_BackupJobID"].ToString();
            HiddenFieldBackupGUID.Value = Guid.NewGuid().ToString(); // setting new guid for each time the job runs

            String SCHEDULE_ID = ViewState["scheduleID"].ToString();

            // LogFilePath is used as a plain prefix, so it needs its own trailing separator. A job
            // named Nightly gives Log-Backup-Nightly-MM-dd-yyyy.txt under that folder: one file
            // per job name and day.
            String LOGFILEFULLPATH = System.Web.Configuration.WebConfigurationManager.AppSettings["LogFilePath"];
            String LOGFILENAME = "Log-Backup-" + txtbx_JobName.Text.ToString() + "-" + System.DateTime.Today.ToString("MM-dd-yyyy") + ".txt";
            String COMPLETE_FILEPATH = LOGFILEFULLPATH + LOGFILENAME;


            string DefaulToWithClauseForMirror = "";


            Sel_DBName = ViewState["SelectedDBNameForBackup"].ToString();
            // Only the Full branch also sets HiddenFieldBackupType_Ful_Dif_Txn here; for
            // Differential and Log, the BackupType column takes whatever the radio CheckedChanged
            // handlers left in that hidden field.
            if (RadioButton_Full.Checked)
            {
                ViewState["FullBackup"] = "FULL";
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


            // Logging starts before the try blocks, so the file records the attempt even when
            // building or saving fails.
            LogWriter.LogWrite("Database On Demand Backup initiated on " + System.DateTime.Today.ToString("dd-MM-yyyy") + " At :" + System.DateTime.Now.ToString("HH:mm:ss") + "\r \n", COMPLETE_FILEPATH);
            LogWriter.LogWrite("---------------------------------------------------------------------------------------------------------------------------------------", COMPLETE_FILEPATH);


            try
            {



                if (ViewState["FullBackup"].ToString() == "FULL")
                {



                    // The full branch uses the joined list from above, while the other two
                    // branches re-read ViewState, which holds the same string at this point.
                    DBName = Sel_DBName;

                    if (CheckBoxCopyOnly.Checked)
                    {
                        ViewState["CopyOnly"] = ", COPY_ONLY";
                    }
                    if (CheckBoxCompress.Checked)
                    {
                        ViewState["Compress"] = ", COMPRESSION";
                    }
                    if (CheckBoxContinueOnErr.Checked)
                    {
                        ViewState["CONTINUE_AFTER_ERROR"] = ", CONTINUE_AFTER_ERROR"; ;
                    }




                    if (CheckBoxPErformCheckSum.Checked)
                    {
                        ViewState["CheckBoxPErformCheckSum"] = " , CHECKSUM ";

                    }

                    if (CheckBoxEncrypt.Checked)
                    {

                        // The algorithm value is placed in the text unchanged, while the
                        // certificate name chosen from FetchDatabaseCertificates' list goes
                        // through SqlIdentifier inside brackets. Like the other options, the
                        // fragment starts with a comma.
                        ViewState["EncryptionSetting"] = " , ENCRYPTION (ALGORITHM = " + DropDownListAlgorithm.SelectedValue.ToString() + " ,SERVER CERTIFICATE = [" + SqlIdentifier(DropDownListCertificate.SelectedValue.ToString()) + "]) ";
                    }


                    if (CheckBoxVerify.Checked)
                    {
                        // This verify text puts line breaks between statements; it still reads
                        // @path from the backup statement, so it must follow it.
                        backupfilename = " declare @backupSetId as int" +
                                         " DECLARE @DBName NVARCHAR(100) = N'" + SqlLiteral(DBName) + "' " + Environment.NewLine +
                                         "select @backupSetId = position" +
                                         " from msdb..backupset where database_name = N'" + SqlLiteral(DBName) + "' and backup_set_id = (select max(backup_set_id)" +
                                         " from msdb..backupset where database_name = N'" + SqlLiteral(DBName) + "' ) " + Environment.NewLine +
                                         "if @backupSetId is null begin raiserror(N'Verify failed. Backup information for database not found.', 16, 1) end " + Environment.NewLine +
                                         "RESTORE VERIFYONLY FROM  " + REMOTE_OR_LOCAL.ToString() + " = @path WITH " + DefaulToWithClauseForMirror + " FILE = @backupSetId, NOUNLOAD, NOREWIND";


                        ViewState["VerifyDB"] = "YES";
                    }


                    if (CheckBoxRestoreYesNo.Checked)
                    {

                        if (ViewState["SQLEdition"].ToString() == "Enterprise")
                        {
                            RestoreMirrorCmd = " Declare @mirr nvarchar(400) = " + " '" + SqlLiteral(ViewState["TestServerSharedDir"].ToString()) + SqlLiteral(DBName) + "'+" + dtstr.ToString() + "+'.bak' ";
                            RestoreMirror = " MIRROR TO DISK = @mirr";

                        }

                    }
                    else
                    {
                        RestoreMirror = "";
                        RestoreMirrorCmd = "";
                    }


                    // @BackupFileNameDateTimeString is computed once and used for both @path and
                    // @DBFileNAME, so the file written and the name returned by the closing Select
                    // @DBFileNAME match. The encryption fragment comes after CONTINUE_AFTER_ERROR
                    // in the WITH list.
                    ViewState["PreparedSQL1"] = RestoreMirrorCmd + " Declare @BackupFileNameDateTimeString Nvarchar(100) = REPLACE(REPLACE(convert(varchar, getdate(), 126), ':', ''), '.', '')  DECLARE @path NVARCHAR(400) = '" + SqlLiteral(ViewState["StorageLocation"].ToString()) + SqlLiteral(DBName) + "'+@BackupFileNameDateTimeString +'.bak'" + Environment.NewLine +
                                    " Declare @DBFileNAME NVARCHAR(100)='" + SqlLiteral(DBName) + "'+@BackupFileNameDateTimeString+'.bak' Backup Database [" + SqlIdentifier(DBName) + "] To " + REMOTE_OR_LOCAL + " =  @path " + RestoreMirror.ToString() +
                                                Environment.NewLine + " WITH " + DefaulToWithClauseForMirror.ToString() + " FORMAT, INIT  " +
                                                ViewState["CopyOnly"].ToString() + ViewState["Compress"].ToString() + ViewState["CheckBoxPErformCheckSum"].ToString() +
                                                ViewState["CONTINUE_AFTER_ERROR"].ToString() + ViewState["EncryptionSetting"].ToString() + ",NAME = N'" + SqlLiteral(DBName) + "-Full Database Backup', SKIP, NOREWIND, NOUNLOAD ; " + "Select @DBFileNAME ;";


                    // The prepared command reaches the log file only when verify is checked.
                    if (CheckBoxVerify.Checked)
                    {
                        ViewState["PreparedSQL1"] = ViewState["PreparedSQL1"].ToString() + backupfilename.ToString();
                        LogWriter.LogWrite(" Full Database command prepared and is : " + ViewState["PreparedSQL1"].ToString(), COMPLETE_FILEPATH);

                    }


                }
                else if (ViewState["DiffBackup"].ToString() == "DIFFERENTIAL")
                {
                    DBName = ViewState["SelectedDBNameForBackup"].ToString();




                    if (CheckBoxCompress.Checked)
                    {
                        ViewState["Compress"] = ", COMPRESSION";
                    }
                    if (CheckBoxContinueOnErr.Checked)
                    {
                        ViewState["CONTINUE_AFTER_ERROR"] = ", CONTINUE_AFTER_ERROR"; ;
                    }

                    if (CheckBoxPErformCheckSum.Checked)
                    {
                        ViewState["CheckBoxPErformCheckSum"] = " , CHECKSUM ";
                    }

                    if (CheckBoxEncrypt.Checked)
                    {

                        ViewState["EncryptionSetting"] = " , ENCRYPTION (ALGORITHM = " + DropDownListAlgorithm.SelectedValue.ToString() + " ,SERVER CERTIFICATE = [" + SqlIdentifier(DropDownListCertificate.SelectedValue.ToString()) + "]) ";
                    }


                    if (CheckBoxVerify.Checked)
                    {
                        backupfilename = " declare @backupSetId as int" +
                                         " DECLARE @DBName NVARCHAR(100) = N'" + SqlLiteral(DBName) + "'" +
                                         " select @backupSetId = position" +
                                         " from msdb..backupset where database_name = N'" + SqlLiteral(DBName) + "' and backup_set_id = (select max(backup_set_id)" +
                                         " from msdb..backupset where database_name = N'" + SqlLiteral(DBName) + "' )" +
                                         " if @backupSetId is null begin raiserror(N'Verify failed. Backup information for database not found.', 16, 1) end RESTORE VERIFYONLY FROM  " + REMOTE_OR_LOCAL.ToString() + " = @path WITH " + DefaulToWithClauseForMirror.ToString() + " FILE = @backupSetId, NOUNLOAD, NOREWIND";


                        ViewState["VerifyDB"] = "YES";
                    }


                    if (CheckBoxRestoreYesNo.Checked)
                    {
                        if (ViewState["SQLEdition"].ToString() == "Enterprise")
                        {
                            RestoreMirrorCmd = " Declare @mirr nvarchar(400) = " + " '" + SqlLiteral(ViewState["TestServerSharedDir"].ToString()) + SqlLiteral(DBName) + "'+" + dtstr.ToString() + "+'.dif' ";
                            RestoreMirror = " MIRROR TO DISK = @mirr";

                        }

                    }
                    else
                    {
                        RestoreMirror = "";
                        RestoreMirrorCmd = "";
                    }



                    // The differential batch matches the full one but uses .dif and DIFFERENTIAL;
                    // CopyOnly stays empty because this branch never sets it.
                    ViewState["PreparedSQL1"] = RestoreMirrorCmd + " Declare @BackupFileNameDateTimeString Nvarchar(100) = REPLACE(REPLACE(convert(varchar, getdate(), 126), ':', ''), '.', '')  DECLARE @path NVARCHAR(400) = '" + SqlLiteral(ViewState["StorageLocation"].ToString()) + SqlLiteral(DBName) + "'+@BackupFileNameDateTimeString +'.dif'" +
                                                "Declare @DBFileNAME NVARCHAR(100)='" + SqlLiteral(DBName) + "'+@BackupFileNameDateTimeString+'.dif' Backup Database [" + SqlIdentifier(DBName) + "] To " + REMOTE_OR_LOCAL.ToString() + " =  @path " + RestoreMirror.ToString() +
                                                " WITH " + DefaulToWithClauseForMirror.ToString() + " DIFFERENTIAL, FORMAT, INIT  " +
                                                ViewState["CopyOnly"].ToString() + ViewState["Compress"].ToString() + ViewState["CheckBoxPErformCheckSum"].ToString() +
                                                ViewState["CONTINUE_AFTER_ERROR"].ToString() + ViewState["EncryptionSetting"].ToString() + ",NAME = N'" + SqlLiteral(DBName) + "-Full Database Backup', SKIP, NOREWIND, NOUNLOAD ; " + "Select @DBFileNAME ;";


                    if (CheckBoxVerify.Checked)
                    {
                        ViewState["PreparedSQL1"] = ViewState["PreparedSQL1"].ToString() + backupfilename.ToString();
                        LogWriter.LogWrite(" Diff Database command prepared and is : " + ViewState["PreparedSQL1"].ToString(), COMPLETE_FILEPATH);
                    }


                }

                else if (ViewState["TransactionLogBackup"].ToString() == "TRANSACTION LOG")
                {


                    DBName = ViewState["SelectedDBNameForBackup"].ToString();



                    if (CheckBoxCompress.Checked)
                    {
                        ViewState["Compress"] = ", COMPRESSION";
                    }

                    if (CheckBoxContinueOnErr.Checked)
                    {
                        ViewState["CONTINUE_AFTER_ERROR"] = ", CONTINUE_AFTER_ERROR"; ;
                    }

                    if (CheckBoxPErformCheckSum.Checked)
                    {
                        ViewState["CheckBoxPErformCheckSum"] = " , CHECKSUM ";
                    }

                    if (CheckBoxEncrypt.Checked)
                    {

                        ViewState["EncryptionSetting"] = " , ENCRYPTION (ALGORITHM = " + DropDownListAlgorithm.SelectedValue.ToString() + " ,SERVER CERTIFICATE = [" + SqlIdentifier(DropDownListCertificate.SelectedValue.ToString()) + "]) ";
                    }

                    if (CheckBoxVerify.Checked)
                    {
                        backupfilename = " declare @backupSetId as int" +
                                         " DECLARE @DBName NVARCHAR(100) = N'" + SqlLiteral(DBName) + "'" +
                                         " select @backupSetId = position" +
                                         " from msdb..backupset where database_name = N'" + SqlLiteral(DBName) + "' and backup_set_id = (select max(backup_set_id)" +
                                         " from msdb..backupset where database_name = N'" + SqlLiteral(DBName) + "' )" +
                                         " if @backupSetId is null begin raiserror(N'Verify failed. Backup information for database not found.', 16, 1) end RESTORE VERIFYONLY FROM  " + REMOTE_OR_LOCAL.ToString() + " = @path WITH FILE " + DefaulToWithClauseForMirror.ToString() + " = @backupSetId, NOUNLOAD, NOREWIND";

                        ViewState["VerifyDB"] = "YES";

                    }


                    if (CheckBoxRestoreYesNo.Checked)
                    {

                        if (ViewState["SQLEdition"].ToString() == "Enterprise")
                        {
                            RestoreMirrorCmd = " Declare @mirr nvarchar(400) = " + " '" + SqlLiteral(ViewState["TestServerSharedDir"].ToString()) + SqlLiteral(DBName) + "'+" + dtstr.ToString() + "+'.trn' ";
                            RestoreMirror = " MIRROR TO DISK = @mirr";

                        }

                    }
                    else
                    {
                        RestoreMirror = "";
                        RestoreMirrorCmd = "";
                    }


                    // The log batch uses Backup Log and a .trn name, with the same declarations
                    // and the same returned @DBFileNAME as the full batch.
                    ViewState["PreparedSQL1"] = RestoreMirrorCmd + " Declare @BackupFileNameDateTimeString Nvarchar(100) = REPLACE(REPLACE(convert(varchar, getdate(), 126), ':', ''), '.', '') DECLARE @path NVARCHAR(400) = '" + SqlLiteral(ViewState["StorageLocation"].ToString()) + SqlLiteral(DBName) + "'+@BackupFileNameDateTimeString+'.trn'" +
                                                "Declare @DBFileNAME NVARCHAR(100)='" + SqlLiteral(DBName) + "'+@BackupFileNameDateTimeString+'.trn' Backup Log [" + SqlIdentifier(DBName) + "] To " + REMOTE_OR_LOCAL.ToString() + " =  @path " + RestoreMirror.ToString() +
                                                 " WITH " + DefaulToWithClauseForMirror.ToString() + " DIFFERENTIAL, FORMAT, INIT  " +
                                                ViewState["CopyOnly"].ToString() + ViewState["Compress"].ToString() + ViewState["CheckBoxPErformCheckSum"].ToString() +
                                                ViewState["CONTINUE_AFTER_ERROR"].ToString() + ViewState["EncryptionSetting"].ToString() + ",NAME = N'" + SqlLiteral(DBName) + "-Full Database Backup', SKIP, NOREWIND, NOUNLOAD ; " + "Select @DBFileNAME ;";


                    if (CheckBoxVerify.Checked)
                    {
                        ViewState["PreparedSQL1"] = ViewState["PreparedSQL1"].ToString() + backupfilename.ToString();
                        LogWriter.LogWrite(" Log Database command prepared and is : " + ViewState["PreparedSQL1"].ToString(), COMPLETE_FILEPATH);

                    }

                }

            }
            catch (Exception message)
            {

                // There is no return here, so execution continues to the saving step with whatever
                // PreparedSQL1 holds; that is the empty string from Page_Load if the failure came
                // before it was assigned.
                String DumpErrMessageAbortJS = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize((message.Message.ToString()));
                String DumpErrMessageScript = string.Format("alert({0});", DumpErrMessageAbortJS);
                ScriptManager.RegisterClientScriptBlock(this.Page, GetType(), "", DumpErrMessageScript, true);


                LogWriter.LogWrite(" there were error while preparing Database backup command and is : " + message.Message.ToString(), COMPLETE_FILEPATH);


            }


            // These are the booleans for the configuration row. Compression and CopyOnly come from
            // the hidden fields kept by their CheckedChanged handlers. Checksum, continue-on-error
            // and verify depend on whether the matching ViewState fragment was set during this
            // request.
            bool IsCompressOnInt = false;
            bool IsPerformChecksumOn = false;
            bool IsContinueOnErrorOn = false;
            bool IsVerifyDatabaseOn = false;
            bool IsCopyOnlyOnInt = false;
            bool IsEncryptionEnabled = false;

            bool IsEnableDeleteBackupFile = false;


            if (CheckBoxDelBackupAftrNday.Checked)
            {
                IsEnableDeleteBackupFile = true;
            }



            if (HiddenFieldCompressOn.Value == "1")
            {
                IsCompressOnInt = true;
            }
            else
            {
                IsCompressOnInt = false;
            }





            if (HiddenFieldCopyOnlyOn.Value == "1")
            {
                IsCopyOnlyOnInt = true;
            }
            else
            {
                IsCopyOnlyOnInt = false;
            }

            // A non-empty value means a builder branch set the fragment in this request, since
            // Page_Load blanked it at the start.
            if ((ViewState["CheckBoxPErformCheckSum"].ToString() != ""))
            {
                IsPerformChecksumOn = true;
            }

            if ((ViewState["CONTINUE_AFTER_ERROR"].ToString() != ""))
            {
                IsContinueOnErrorOn = true;
            }

            // Each branch sets VerifyDB when verify is checked, so whenever a branch ran this flag
            // follows CheckBoxVerify for every backup type.
            if ((ViewState["VerifyDB"].ToString() != ""))
            {
                IsVerifyDatabaseOn = true;
            }

            if (CheckBoxEncrypt.Checked)
            {
                IsEncryptionEnabled = true;
            }


            // Uses the same connection details as ConnectButton_Click, taken from the text boxes
            // and the hidden password field.
            String mSQLConnString = new SqlConnectionStringBuilder
            {
                DataSource = ServerNametxtbox.Text,
                InitialCatalog = ViewState["DefaultDBtoConnect"].ToString(),
                UserID = UserIDTextBox.Text,
                Password = HiddenFieldPassword.Value
            }.ConnectionString;

            string getCommandPrepareForExecution = ViewState["PreparedSQL1"].ToString();


            // The application-database connection is created outside the using blocks, so the
            // finally below is what closes it.
            SqlConnection _JobConnection = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString);

            try
            {

                // The target-server connection is opened first, so an unreachable server or a bad
                // login fails into the catch before any job row is written.
                using (SqlConnection Sqlcon = new SqlConnection(mSQLConnString))
                {


                    using (SqlCommand cmd = new SqlCommand(getCommandPrepareForExecution.ToString(), Sqlcon))
                    {

                        if (Sqlcon.State == ConnectionState.Closed)
                        {
                            Sqlcon.Open();
                        }

                        // All the inserts below share this one connection and run without a
                        // transaction, so a failure in a later insert leaves the earlier rows in
                        // place.
                        if (_JobConnection.State == ConnectionState.Closed)
                        {
                            _JobConnection.Open();
                        }


                        LogWriter.LogWrite("Database backup command configuration saving in application database", COMPLETE_FILEPATH);


                        // Writes one BackupJobConfiguration row. It holds the credentials, with
                        // the password passed through CryptoEngine.Encrypt under CredentialKey,
                        // plus the database list, backup type, option flags, storage kind and
                        // path. It also holds the prepared batch as ShowPreparedSQL, the
                        // encryption choices, the clean-up settings, the edition and the
                        // credential name. BackupSQLCommand is written empty.
                        using (SqlCommand insertCmdforBackupTable = new SqlCommand("INSERT INTO [BackupJobConfiguration] " +
                                                        "([BackupID],[JobID],[ServerAddress],[UserID],[PWD],[DBName],[BackupType],[Compression],[CopyOnly],[StorageLocationID],[StorageLocationPath],[FTPDetails]," +
                                                        "[ScheduleID],[IsDisabledForSchedule],[LogFileID],[CreatedDateTime],[BackupSQLCommand],[ShowPreparedSQL],[IsDeleted],[EmailProfileID],[SendEmailOn],ContinueOnError,VerifyBackup,PerformChecksum," +
                                                        "JobExecutionStatusEmailRecepient,EncryptionEnabled ,EncryptionAlgorithm ,EncryptionCertificate,IsEnabledDeleteBackupFile,DeleteAfterNday,SQLEdition,credential_Url_store" +
                                                        " ) " +
                                                        " VALUES(" +
                                                        "@BackupID,@JobID,@ServerAddress,@UserID,@PWD,@DBName,@BackupType,@Compression,@CopyOnly,@StorageLocationID,@StorageLocationPath,@FTPDetails," +
                                                        "@ScheduleID,@IsDisabledForSchedule,@LogFileID,@CreatedDateTime,@BackupSQLCommand,@ShowPreparedSQL,@IsDeleted,@EmailProfileID,@SendEmailOn,@ContinueOnError,@VerifyBackup,@PerformChecksum,@JobExecutionStatusEmailRecepient, @EncryptionEnabled ,@EncryptionAlgorithm ,@EncryptionCertificate," +
                                                        "@IsEnabledDeleteBackupFile,@DeleteAfterNday,@SQLEdition,@credential_Url_store) ;   ", _JobConnection))
                        {
                            insertCmdforBackupTable.Parameters.AddWithValue("@BackupID", HiddenFieldBackupGUID.Value);
                            insertCmdforBackupTable.Parameters.AddWithValue("@JobID", HiddenFieldJobNewID.Value.ToString());
                            insertCmdforBackupTable.Parameters.AddWithValue("@ServerAddress", HiddenFieldServerName.Value);
                            insertCmdforBackupTable.Parameters.AddWithValue("@UserID", HiddenFieldUserID.Value.ToString());
                            insertCmdforBackupTable.Parameters.AddWithValue("@PWD", CryptoEngine.Encrypt(HiddenFieldPassword.Value, CryptoEngine.CredentialKey));
                            insertCmdforBackupTable.Parameters.AddWithValue("@DBName", HiddenFieldDBName.Value.ToString());
                            insertCmdforBackupTable.Parameters.AddWithValue("@BackupType", HiddenFieldBackupType_Ful_Dif_Txn.Value.ToString());
                            insertCmdforBackupTable.Parameters.AddWithValue("@Compression", IsCompressOnInt);
                            insertCmdforBackupTable.Parameters.AddWithValue("@CopyOnly", IsCopyOnlyOnInt);
                            insertCmdforBackupTable.Parameters.AddWithValue("@StorageLocationID", HiddenFieldStorageLocationID.Value.ToString());



                            // All three storage kinds store the same ViewState StorageLocation.
                            // Any other value of the hidden field would leave @StorageLocationPath
                            // unset and make ExecuteNonQuery fail into the catch.
                            if (HiddenFieldStorageLocationID.Value == "SERVER_DISK")
                            {
                                insertCmdforBackupTable.Parameters.AddWithValue("@StorageLocationPath", ViewState["StorageLocation"].ToString());
                            }
                            else if (HiddenFieldStorageLocationID.Value == "UNC_PATH")
                            {
                                insertCmdforBackupTable.Parameters.AddWithValue("@StorageLocationPath", ViewState["StorageLocation"].ToString());
                            }
                            else if (HiddenFieldStorageLocationID.Value == "URL")
                            {

                                insertCmdforBackupTable.Parameters.AddWithValue("@StorageLocationPath", ViewState["StorageLocation"].ToString());
                            }

                            insertCmdforBackupTable.Parameters.AddWithValue("@FTPDetails", "");

                            insertCmdforBackupTable.Parameters.AddWithValue("@ScheduleID", SCHEDULE_ID.ToString());

                            insertCmdforBackupTable.Parameters.AddWithValue("@IsDisabledForSchedule", true); // taken constant as we will opt job execution one by one now

                            insertCmdforBackupTable.Parameters.AddWithValue("@LogFileID", 1);

                            // CreatedDateTime is stored as a yyyy-MM-dd string from the web
                            // server's clock, without a time of day.
                            insertCmdforBackupTable.Parameters.AddWithValue("@CreatedDateTime", System.DateTime.Now.ToString("yyyy-MM-dd"));

                            insertCmdforBackupTable.Parameters.AddWithValue("@BackupSQLCommand", "");

                            insertCmdforBackupTable.Parameters.AddWithValue("@ShowPreparedSQL", getCommandPrepareForExecution.ToString());

                            insertCmdforBackupTable.Parameters.AddWithValue("@IsDeleted", 0);

                            insertCmdforBackupTable.Parameters.AddWithValue("@EmailProfileID", 1);  // default value

                            // The same SendEmailOn value and recipient are written again into
                            // JobMaster below.
                            insertCmdforBackupTable.Parameters.AddWithValue("@SendEmailOn", DropDownList_SendEmailCondition.SelectedValue);

                            insertCmdforBackupTable.Parameters.AddWithValue("@ContinueOnError", IsContinueOnErrorOn);
                            insertCmdforBackupTable.Parameters.AddWithValue("@VerifyBackup", IsVerifyDatabaseOn);
                            insertCmdforBackupTable.Parameters.AddWithValue("@PerformChecksum", IsPerformChecksumOn);

                            insertCmdforBackupTable.Parameters.AddWithValue("@JobExecutionStatusEmailRecepient", TextBoxEmailAddress.Text.ToString());

                            insertCmdforBackupTable.Parameters.AddWithValue("@EncryptionEnabled", IsEncryptionEnabled);


                            insertCmdforBackupTable.Parameters.AddWithValue("@EncryptionAlgorithm", DropDownListAlgorithm.SelectedValue.ToString());



                            insertCmdforBackupTable.Parameters.AddWithValue("@EncryptionCertificate", DropDownListCertificate.SelectedValue.ToString());


                            insertCmdforBackupTable.Parameters.AddWithValue("@IsEnabledDeleteBackupFile", IsEnableDeleteBackupFile);
                            // Stored as an int from the 1-to-90 list even when the delete option
                            // is off; IsEnabledDeleteBackupFile says whether it applies.
                            insertCmdforBackupTable.Parameters.AddWithValue("@DeleteAfterNday", Convert.ToInt32(DropDownListNdaysToDelete.SelectedValue));

                            insertCmdforBackupTable.Parameters.AddWithValue("@SQLEdition", ViewState["SQLEdition"].ToString());
                            insertCmdforBackupTable.Parameters.AddWithValue("@credential_Url_store", DropDownList_Cred_Name.SelectedValue.ToString());

                            insertCmdforBackupTable.CommandType = CommandType.Text;

                            insertCmdforBackupTable.ExecuteNonQuery();


                            insertCmdforBackupTable.Dispose();
                        }


                        // Runs after the configuration row is inserted, with the same JobID and on
                        // the same connection.
                        using (SqlCommand cmd1 = new SqlCommand("Execute usp_prepare_backup_cmd_wrapper @JobID", _JobConnection))
                        {
                            cmd1.Parameters.AddWithValue("@JobID", HiddenFieldJobNewID.Value.ToString());

                            cmd1.CommandType = CommandType.Text;
                            cmd1.ExecuteNonQuery();

                            cmd1.Dispose();
                        }



                        LogWriter.LogWrite("Database backup property saving in BackupJobConfiguration table", COMPLETE_FILEPATH);


                        // JobMaster gets the name, description, email condition and recipient
                        // under the same JobID, with JobType 1 and IsDeleted 0.
                        using (SqlCommand JobMaster = new SqlCommand("Insert into [JobMaster] ([JobID],[JobName],[JobDescription],[JobType],[IsDeleted],SendEmailOn,JobExecutionStatusEmailRecepient) Values (@JobID,@JobName,@JobDescription,@JobType,@IsDeleted,@SendEmailOn,@JobExecutionStatusEmailRecepient)", _JobConnection))
                        {

                            JobMaster.Parameters.AddWithValue("@JobID", HiddenFieldJobNewID.Value.ToString());
                            JobMaster.Parameters.AddWithValue("@JobName", txtbx_JobName.Text.ToString());

                            JobMaster.Parameters.AddWithValue("@JobDescription", txtbx_JobDescription.Text.ToString());

                            JobMaster.Parameters.AddWithValue("@JobType", 1);

                            JobMaster.Parameters.AddWithValue("@IsDeleted", 0);

                            JobMaster.Parameters.AddWithValue("@SendEmailOn", DropDownList_SendEmailCondition.SelectedValue);
                            JobMaster.Parameters.AddWithValue("@JobExecutionStatusEmailRecepient", TextBoxEmailAddress.Text.ToString());



                            JobMaster.CommandType = CommandType.Text;

                            JobMaster.ExecuteNonQuery();


                            JobMaster.Dispose();

                            
                        }
                        

                        LogWriter.LogWrite("Database backup command configuration saved in JobMaster table", COMPLETE_FILEPATH);

                        DateTime createTimeStamp = DateTime.Now;

                        cmd.Dispose();


                        // A restore-test row is written in both cases: a bare row with
                        // RestoreToAnotherTestSrvr false, or a full row with the test server
                        // details.
                        if (!CheckBoxRestoreYesNo.Checked)
                        {

                            using (SqlCommand cmd2 = new SqlCommand("Insert into [BackupFile_Restore_Test_Server] ([JobID],[RestoreToAnotherTestSrvr]) Values (@JobID, @RestoreToAnotherTestSrvr)", _JobConnection))
                            {

                                cmd2.Parameters.AddWithValue("@JobID", HiddenFieldJobNewID.Value.ToString());
                                cmd2.Parameters.AddWithValue("@RestoreToAnotherTestSrvr", false);

                                cmd2.CommandType = CommandType.Text;
                                cmd2.ExecuteNonQuery();

                                cmd2.Dispose();
                            }

                            LogWriter.LogWrite("Database backup command configuration saved in BackupFile_Restore_Test_Server table - as no validation should be done for backup", COMPLETE_FILEPATH);
                        }
                        else
                        {


                            string RecoveryMode = "";


                            // RecoveryMode stays empty unless a radio is checked; NORECOVERY is
                            // assigned second, so it wins if both read as checked.
                            if (RadioButtonRestore_With_Recovery.Checked)
                            {
                                RecoveryMode = " , RECOVERY";
                            }

                            if (RadioButtonRestore_With_NoRecovery.Checked)
                            {
                                RecoveryMode = " , NORECOVERY";
                            }




                            using (SqlCommand cmd2 = new SqlCommand("Insert into [BackupFile_Restore_Test_Server] ([JobID],[RestoreToAnotherTestSrvr],[SharedDirectoryPath],[TestServerName],[TestServer_UserID],[TestServer_Password],[TestServer_DBName],[TestServer_DropDB_IfExists],[TestServer_RestoreDirectoryPath],[TestServer_PerformDBCCCheckDB],[TestServer_EnableDisableCmdShell],[TestServer_Restore_Command_Prepared],[TestServer_DeleteBakFile_FromSharedDir],[RestoreWithRecovery])  Values (@JobID, @RestoreToAnotherTestSrvr, @SharedDirectoryPath, @TestServerName, @TestServer_UserID, @TestServer_Password, @TestServer_DBName,@TestServer_DropDB_IfExists, @TestServer_RestoreDirectoryPath, @TestServer_PerformDBCCCheckDB, @TestServer_EnableDisableCmdShell,@TestServer_Restore_Command_Prepared, @TestServer_DeleteBakFile_FromSharedDir, @RestoreWithRecovery) ", _JobConnection))
                            {

                                cmd2.Parameters.AddWithValue("@JobID", HiddenFieldJobNewID.Value.ToString());
                                cmd2.Parameters.AddWithValue("@RestoreToAnotherTestSrvr", true);
                                cmd2.Parameters.AddWithValue("@SharedDirectoryPath", ViewState["TestServerSharedDir"].ToString());
                                cmd2.Parameters.AddWithValue("@TestServerName", TextBoxAnotherSrvrName.Text.ToString());
                                cmd2.Parameters.AddWithValue("@TestServer_UserID", TextBoxAnotherUserID.Text.ToString());
                                // The test-server password is encrypted with the same CryptoEngine
                                // call as the main password before it is stored.
                                cmd2.Parameters.AddWithValue("@TestServer_Password", CryptoEngine.Encrypt(TextBoxAnotherSrvrPwd.Text.ToString(), CryptoEngine.CredentialKey));
                                cmd2.Parameters.AddWithValue("@TestServer_DBName", TextBoxRestoreDBName.Text.ToString());
                                cmd2.Parameters.AddWithValue("@TestServer_DropDB_IfExists", Convert.ToBoolean(CheckBoxDropDB.Checked));
                                // The restore directory comes from the path browser control that
                                // ButtonConnectRestore_TestSrvr_Click pointed at the test server.
                                cmd2.Parameters.AddWithValue("@TestServer_RestoreDirectoryPath", SQLServerPathBrowserRestoreTest.TextBoxServerDiskSelectedPath.ToString());
                                cmd2.Parameters.AddWithValue("@TestServer_PerformDBCCCheckDB", Convert.ToBoolean(CheckBoxDoCheckDB.Checked));
                                cmd2.Parameters.AddWithValue("@TestServer_EnableDisableCmdShell", Convert.ToBoolean(CheckBox_EnableXP_CmdShell.Checked));
                                cmd2.Parameters.AddWithValue("@TestServer_Restore_Command_Prepared", "??");
                                cmd2.Parameters.AddWithValue("@TestServer_DeleteBakFile_FromSharedDir", true);
                                cmd2.Parameters.AddWithValue("@RestoreWithRecovery", RecoveryMode.ToString());




                                cmd2.CommandType = CommandType.Text;
                                cmd2.ExecuteNonQuery();

                                cmd2.Dispose();
                            }


                            LogWriter.LogWrite("Database backup command configuration saved in BackupFile_Restore_Test_Server table - as validation should be done for backup", COMPLETE_FILEPATH);
                        }




                        // Closing here only ends the target connection early; the using block
                        // would dispose it in any case.
                        if (Sqlcon.State == ConnectionState.Open)
                        {
                            Sqlcon.Close();

                            LogWriter.LogWrite("Database connection closed and exiting." + System.DateTime.Today.ToString("dd-MM-yyyy") + " At :" + System.DateTime.Now.ToString("HH:mm:ss") + "\r \n", COMPLETE_FILEPATH);


                            Sqlcon.Dispose();



                        }

                        DateTime ModifyTimeStamp = DateTime.Now;

                    }
                }
            }
            catch (Exception aex)
            {

                // Saving errors are alerted with a Backup command had Error prefix and logged, and
                // the handler then returns so the redirect is skipped; the finally block still
                // runs first.
                String DumpErrMessageAbortJS = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(("Backup command had Error : " + aex.Message.ToString()));
                String DumpErrMessageScript = string.Format("alert({0});", DumpErrMessageAbortJS);
                ScriptManager.RegisterClientScriptBlock(this.Page, GetType(), "", DumpErrMessageScript, true);


                LogWriter.LogWrite("Database backup command configuration had error " + aex.Message.ToString(), COMPLETE_FILEPATH);
                return;
            }
            finally
            {
                // Runs both on success and after the catch's return, so the application connection
                // is closed on either path once it was opened.
                if (_JobConnection.State == ConnectionState.Open)
                {
                    _JobConnection.Close();
                    _JobConnection.Dispose();

                }

            }

            // Reached only when saving succeeded; Response.Redirect ends the current response
            // here.
            Response.Redirect("DashBoard.aspx");

        }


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

        /// <summary>
        /// Only the URL choice shows PanelUrlStorage; the server-disk and UNC handlers hide it.
        /// </summary>
        protected void RadioButtonURL_CheckedChanged(object sender, EventArgs e)
        {

            if (RadioButtonURL.Checked)
            {
                PanelUrlStorage.Visible = true;
                HiddenFieldStorageLocationID.Value = "URL";
            }

        }

        protected void ScheduleButton_Click(object sender, EventArgs e)
        {


        }

        /// <summary>
        /// The backup-type radios keep HiddenFieldBackupType_Ful_Dif_Txn, the BackupType value
        /// RunNowButton_Click saves, in step with the checked type; an unchecking event clears it
        /// to empty.
        /// </summary>
        protected void RadioButton_Full_CheckedChanged(object sender, EventArgs e)
        {


            if (RadioButton_Full.Checked)
            {
                HiddenFieldBackupType_Ful_Dif_Txn.Value = "FULL";

                CheckBoxCopyOnly.Enabled = true;

                return;
            }

            HiddenFieldBackupType_Ful_Dif_Txn.Value = "";

        }

        protected void RadioButton_Diff_CheckedChanged(object sender, EventArgs e)
        {
            if (RadioButton_Diff.Checked)
            {

                HiddenFieldBackupType_Ful_Dif_Txn.Value = "DIFFERENTIAL";


                // Copy-only is disabled and cleared for differential backups and re-enabled by the
                // Full and Log handlers.
                CheckBoxCopyOnly.Enabled = false;
                CheckBoxCopyOnly.Checked = false;
                return;
            }
            HiddenFieldBackupType_Ful_Dif_Txn.Value = "";

        }

        protected void RadioButton_Txn_CheckedChanged(object sender, EventArgs e)
        {

            if (RadioButton_Txn.Checked)
            {

                HiddenFieldBackupType_Ful_Dif_Txn.Value = "TRANSACTION LOG";


                CheckBoxCopyOnly.Enabled = true;
                return;
            }

            HiddenFieldBackupType_Ful_Dif_Txn.Value = "";

        }

        /// <summary>
        /// Mirrors the checkbox into HiddenFieldCompressOn as 1 or 0; RunNowButton_Click reads this
        /// field, not the checkbox, for the Compression column.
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
        /// Mirrors copy-only into HiddenFieldCopyOnlyOn in the same way, for the CopyOnly column.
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

        /// <summary>
        /// Leaves the page without saving anything.
        /// </summary>
        protected void ButtonCancel_Click(object sender, EventArgs e)
        {
            Response.Redirect("DashBoard.aspx");
        }



        /// <summary>
        /// The algorithm and certificate lists can be used only while encryption is on;
        /// RunNowButton_Click stores their selected values either way.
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
        /// The 1-to-90 day list is enabled only while delete-after-N-days is on.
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
        /// Validates the backup step before moving to view 2. Storage must have been added, and
        /// encryption needs an algorithm or certificate value longer than one character. For full
        /// backups, the step then forces the drop-database option and allows restore to another
        /// server.
        /// </summary>
        protected void ButtonGoToRestoreStep2_Click(object sender, EventArgs e)
        {

            String MessageToUser = "NOERR";

            // A missing BackupStorageAdded key makes ToString throw; ConnectButton_Click sets it
            // to NO, so the page must have been connected first.
            if (Session["BackupStorageAdded"].ToString() != "YES")
            {
                MessageToUser = Environment.NewLine + "> Please Enter storage path for Backup file - Click on 'Specify Location for BackupFiles'.";
            }


            // Each failing check overwrites MessageToUser, so when both checks fail only the
            // encryption message is shown. This check fails only when both selected values are at
            // most one character long.
            if (CheckBoxEncrypt.Checked && (DropDownListAlgorithm.SelectedValue.Length <= 1 && DropDownListCertificate.SelectedValue.Length <= 1))
            {
                MessageToUser = Environment.NewLine + "> Please Select Encryption algorithm and certificate , if you dont have any certificate then deselect Encryption backup.";
            }


            // NOERR is the sentinel meaning no problem was found.
            if (MessageToUser != "NOERR")
            {
                String MessageToUserJS = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize((MessageToUser.ToString()));
                String MessageToUserScript = string.Format("alert({0});", MessageToUserJS);
                ScriptManager.RegisterClientScriptBlock(this.Page, GetType(), "", MessageToUserScript, true);


                return;
            }



            MultiViewBackup_Restore.ActiveViewIndex = 2;


            // For full backups, the drop-database box is forced on and locked; for other types the
            // user decides.
            if (RadioButton_Full.Checked)
            {
                CheckBoxDropDB.Checked = true;
                CheckBoxDropDB.Enabled = false;

            }
            else
            {
                CheckBoxDropDB.Enabled = true;
            }


            // Restore to another server is offered only for full backups.
            if (RadioButton_Full.Checked)
            {
                CheckBoxRestoreYesNo.Enabled = true;

            }
            else
            {
                CheckBoxRestoreYesNo.Enabled = false;

            }


        }

        protected void ButtonGoToBackupProperty_Click(object sender, EventArgs e)
        {
            MultiViewBackup_Restore.ActiveViewIndex = 0;
        }

        /// <summary>
        /// Checks the restore-to-test fields only when that option is on, collecting every failure
        /// into one alert. When all fields are present, or when restore is off, it moves to view 2.
        /// </summary>
        protected void ButtonGoToFinalPropertySaveStep3_Click(object sender, EventArgs e)
        {

            // The message starts as a single dot and each failure appends to it, so any value
            // other than . means a check failed. The minimum lengths are: shared directory 2,
            // server 1, user 2, password 3, database name 3, restore path 3. For example, a
            // two-character password fails.
            String errorStepIOmsg = ".";

            if (CheckBoxRestoreYesNo.Checked)
            {
                if (TextBoxSharedDir.Text.ToString().Length < 2)
                {
                    errorStepIOmsg = errorStepIOmsg + "Error : " + Environment.NewLine + "> Please Input Shared Disk path where backup file will be copied to shared directory" + Environment.NewLine;

                }

                if (TextBoxAnotherSrvrName.Text.ToString().Length < 1)
                {
                    errorStepIOmsg = errorStepIOmsg + "Error : " + Environment.NewLine + "> Please Input Test server name" + Environment.NewLine;
                }

                if (TextBoxAnotherUserID.Text.ToString().Length < 2)
                {
                    errorStepIOmsg = errorStepIOmsg + "Error : " + Environment.NewLine + "> Please Input Test server user name" + Environment.NewLine;
                }

                if (TextBoxAnotherSrvrPwd.Text.ToString().Length < 3)
                {
                    errorStepIOmsg = errorStepIOmsg + "Error : " + Environment.NewLine + "> Please Input Test server password" + Environment.NewLine;
                }

                if (TextBoxRestoreDBName.Text.ToString().Length < 3)
                {
                    errorStepIOmsg = errorStepIOmsg + "Error : " + Environment.NewLine + "> Please Input Database name with which it will be created in Test Server" + Environment.NewLine;
                }
                // The path browser control's value is converted with ToString before its length is
                // checked.
                if (SQLServerPathBrowserRestoreTest.TextBoxServerDiskSelectedPath.ToString().Length < 3)
                {
                    errorStepIOmsg = errorStepIOmsg + "Error : " + Environment.NewLine + "> Please Input Restore Database file directory path" + Environment.NewLine;
                }
                if (errorStepIOmsg != ".")
                {
                    errorStepIOmsg = errorStepIOmsg + Environment.NewLine + "If you don't intend to restore backup file then untick \"Restore backup file to another server ?\" " + Environment.NewLine;
                    String BackupPathMessageAbortJS = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize((errorStepIOmsg.ToString()));
                    String BackupPathMessageScript = string.Format("alert({0});", BackupPathMessageAbortJS);
                    ScriptManager.RegisterClientScriptBlock(this.Page, GetType(), "", BackupPathMessageScript, true);

                    return;
                }
            }



            MultiViewBackup_Restore.ActiveViewIndex = 2;

        }

        protected void Button_RestorePropertyVWPage_Click(object sender, EventArgs e)
        {
            MultiViewBackup_Restore.ActiveViewIndex = 0;
        }
        /// <summary>
        /// Shows or hides the restore settings panel to follow the checkbox.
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
        /// Inserts one BackupFile_Restore_Test_Server row inside its own transaction, on a fresh
        /// application-database connection, with today's date as CreateDate in yyyy-MM-dd form. The
        /// transaction is committed right after the insert and rolled back if anything throws.
        /// Errors are shown as an alert rather than rethrown. TestServer_Restore_Command_Prepared
        /// is written from PreparedSQL, which is the empty string.
        /// </summary>
        private void InsertRestoreDB_Config(String JobID, bool RestoreToAnotherTestSrvr, String SharedDirectoryPath
                                            , String TestServerName, String TestServer_UserID, String TestServer_Password, String TestServer_DBName
                                            , String TestServer_DropDB_IfExists, String TestServer_RestoreDirectoryPath, Boolean TestServer_PerformDBCCCheckDB
                                            , Boolean TestServer_EnableDisableCmdShell, Boolean TestServer_DeleteBakFile_FromSharedDir, String RestoreWithRecovery, String BackupFileName = "[????]")
        {



            string JobConnectionStr = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            string PreparedSQL = "";

            using (SqlConnection SqlconJob = new SqlConnection(JobConnectionStr))
            {

                if (SqlconJob.State == ConnectionState.Closed)
                {
                    SqlconJob.Open();
                }
                // The command below is given this transaction, because ADO.NET requires a command
                // on a connection with a pending local transaction to be enlisted in it, or
                // ExecuteNonQuery throws.
                SqlTransaction transactionScope = SqlconJob.BeginTransaction();

                try
                {
                    using (SqlCommand cmd1transaction = new SqlCommand(" insert into BackupFile_Restore_Test_Server (JobID,RestoreToAnotherTestSrvr,SharedDirectoryPath,TestServerName,TestServer_UserID,TestServer_Password,TestServer_DBName,TestServer_DropDB_IfExists,TestServer_RestoreDirectoryPath,TestServer_PerformDBCCCheckDB,TestServer_EnableDisableCmdShell,TestServer_Restore_Command_Prepared,TestServer_DeleteBakFile_FromSharedDir,RestoreWithRecovery,CreateDate)  values(@JobID,@RestoreToAnotherTestSrvr,@SharedDirectoryPath,@TestServerName,@TestServer_UserID,@TestServer_Password,@TestServer_DBName, @TestServer_DropDB_IfExists,@TestServer_RestoreDirectoryPath,@TestServer_PerformDBCCCheckDB,@TestServer_EnableDisableCmdShell,@TestServer_Restore_Command_Prepared,@TestServer_DeleteBakFile_FromSharedDir,@RestoreWithRecovery,@CreateDate)", SqlconJob, transactionScope))
                    {
                        cmd1transaction.Parameters.AddWithValue("@JobID", JobID);
                        cmd1transaction.Parameters.AddWithValue("@RestoreToAnotherTestSrvr", RestoreToAnotherTestSrvr);
                        cmd1transaction.Parameters.AddWithValue("@SharedDirectoryPath", SharedDirectoryPath);
                        cmd1transaction.Parameters.AddWithValue("@TestServerName", TestServerName);
                        cmd1transaction.Parameters.AddWithValue("@TestServer_UserID", TestServer_UserID);
                        cmd1transaction.Parameters.AddWithValue("@TestServer_Password", TestServer_Password);
                        cmd1transaction.Parameters.AddWithValue("@TestServer_DBName", TestServer_DBName);
                        cmd1transaction.Parameters.AddWithValue("@TestServer_DropDB_IfExists", TestServer_DropDB_IfExists);
                        cmd1transaction.Parameters.AddWithValue("@TestServer_RestoreDirectoryPath", TestServer_RestoreDirectoryPath);
                        cmd1transaction.Parameters.AddWithValue("@TestServer_PerformDBCCCheckDB", TestServer_PerformDBCCCheckDB);
                        cmd1transaction.Parameters.AddWithValue("@TestServer_EnableDisableCmdShell", TestServer_EnableDisableCmdShell);
                        cmd1transaction.Parameters.AddWithValue("@TestServer_Restore_Command_Prepared", PreparedSQL);
                        cmd1transaction.Parameters.AddWithValue("@TestServer_DeleteBakFile_FromSharedDir", TestServer_DeleteBakFile_FromSharedDir);
                        cmd1transaction.Parameters.AddWithValue("@RestoreWithRecovery", RestoreWithRecovery);
                        cmd1transaction.Parameters.AddWithValue("@CreateDate", System.DateTime.Now.ToString("yyyy-MM-dd"));


                        cmd1transaction.CommandType = CommandType.Text;
                        cmd1transaction.ExecuteNonQuery();

                        transactionScope.Commit();



                        cmd1transaction.Dispose();
                    }
                }
                catch (Exception Intransex)
                {
                    // Rollback undoes the insert when it failed before Commit was reached.
                    transactionScope.Rollback();

                    String DumpErrMessageAbortJS = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(("Could not create Alert , the command had error :-" + Intransex.Message.ToString()));
                    String DumpErrMessageScript = string.Format("alert({0});", DumpErrMessageAbortJS);
                    ScriptManager.RegisterClientScriptBlock(this.Page, GetType(), "", DumpErrMessageScript, true);
                }

                finally
                {
                    // The using block would also dispose the connection; closing here happens
                    // first on both the success and the error path.
                    if (SqlconJob.State == ConnectionState.Open)
                    {
                        SqlconJob.Close();

                        SqlconJob.Dispose();
                    }
                }




            }

        }

        /// <summary>
        /// Hands the test-server name and credentials to SQLServerPathBrowserRestoreTest, whose
        /// selected path RunNowButton_Click later saves as TestServer_RestoreDirectoryPath, and
        /// then shows the restore property and directory panels.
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
        /// Opens BackupMultiFilePopUp.aspx in a resizable 900-by-700 popup. RegisterStartupScript
        /// emits the script at the end of the form, so it runs after the page's elements exist.
        /// </summary>
        protected void LinkButtonPopupMultiDBFile_Click(object sender, EventArgs e)
        {
            String myAddress2 = "BackupMultiFilePopUp.aspx";
            String myaddress_window2 = "window.open('" + myAddress2 + "', 'popup_window', 'width=900,height=700,left=150,top=100,resizable=yes');";
            ClientScript.RegisterStartupScript(GetType(), "script", myaddress_window2, true);
        }

        /// <summary>
        /// Doubles every single quote so the value can sit inside a T-SQL '...' literal: Q'1
        /// becomes Q''1. It does nothing else, and a null value throws NullReferenceException.
        /// </summary>
        private static string SqlLiteral(string value)
        {
            return value.Replace("'", "''");
        }

        /// <summary>
        /// Doubles every closing bracket so the value can sit inside [ ] as a T-SQL identifier: a]b
        /// becomes a]]b. A null value throws NullReferenceException.
        /// </summary>
        private static string SqlIdentifier(string value)
        {
            return value.Replace("]", "]]");
        }
    }
}
