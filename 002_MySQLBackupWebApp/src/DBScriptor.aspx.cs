/*
 * Lets a user pick a SQL Server instance, a database and some of its tables, choose scripting
 * options, and save everything as a script job. Connect stores the typed credentials in view state
 * and lists the online databases. Choosing a database fills the table list from that database's
 * information_schema. Saving reads the script folder from an app setting, then writes a JobMaster
 * row and a DB_Scripter row under one GUID in a single transaction and redirects to the dashboard.
 * The database and table handlers build their connection strings from view state, so Connect has
 * to be clicked first, and every failure is shown to the user as a browser alert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using System.Web.Script.Serialization;

namespace MySQLBackupWebApp
{
    public partial class DBScriptor : System.Web.UI.Page
    {
        /// <summary>
        /// Requests encryption of the page's view state, which holds the server name, login and
        /// password that the other handlers store there between postbacks.
        /// </summary>
        protected void Page_Init(object sender, EventArgs e)
        {
            // Registered before the posted view state is read, so that it is decrypted as well.
            Page.RegisterRequiresViewStateEncryption();
        }

        /// <summary>
        /// Runs on every request before control change events such as
        /// DatabaseCheckBoxList_SelectedIndexChanged, so the selected database it copies into view
        /// state is already current when that handler reads it.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {   
         if (!IsPostBack)
            {
                // On first load every view state key is seeded with an empty string, so the
                // handlers' ViewState[...].ToString() calls return "" instead of failing on a
                // missing key.
                ViewState["ServerName"] = "";
                ViewState["UserID"] = "";
                ViewState["Password"] = "";
                ViewState["DefaultDBtoConnect"] = "";
                ViewState["SelectedDBForScript"] = "";

                PanelScriptProperties.Visible = false;

                // Fill the DropDown
                DropDownListNdaysToDelete.Items.Clear();
                // Fills the retention list with 1 through 90, because i stops before 91; text and
                // value are the same number string, which RunNowButton_Click later parses as an
                // integer.
                for (int i = 1; i < 91; i++)
                {
                    ListItem item = new ListItem() { Text = i.ToString(), Value = i.ToString() };
                    DropDownListNdaysToDelete.Items.Add(item);
                }

            }
            //Attribute added to CheckBoxList Tables as if an item is checked on it,it should get unchecked on other CheckBoxList databse..
            for (int counter = 0; counter < DatabaseCheckBoxList.Items.Count; counter++)
            {
                // ListItem attributes are not kept in view state, so the client-side MutExChkList
                // handler is attached again on every request, postbacks included.
                DatabaseCheckBoxList.Items[counter].Attributes.Add("onclick", "MutExChkList(this)");

            }


            // Set when any database is checked; if several are checked, each one overwrites
            // SelectedDBForScript, so the last checked item in list order wins.
            int IsSeleted = 0;
            foreach (ListItem li in DatabaseCheckBoxList.Items)
            {
                if (li.Selected)
                {
                    ViewState["SelectedDBForScript"] = li.Value;
                    IsSeleted = 1;
                }
            }


            //if none databse was selected from check boxlist 
            if (IsSeleted == 1)
            {
                // The script options panel is shown only while a database is checked, and it is
                // hidden again on any request where none is.
                PanelScriptProperties.Visible = true;
            }
            else
            {
                PanelScriptProperties.Visible = false;
            }


            // Apply read-only restrictions for non-admin users
            DisableActionControlsForNonAdmin();
        }

        /// <summary>
        /// Session["Roles"] goes through Convert.ToBoolean, which returns false for a missing
        /// (null) entry, so a session without the flag is treated as read-only; Page_Load reapplies
        /// this on every request.
        /// </summary>
        protected void DisableActionControlsForNonAdmin()
        {
            if (!Convert.ToBoolean(Session["Roles"]))
            {
                // Disable connect and save/execute buttons for read-only users
                ConnectButton.Enabled = false;
                ConnectButton.ToolTip = "Read-Only Access: You do not have permission to perform this action.";

                Button1.Enabled = false; // Save and Execute Now button
                Button1.ToolTip = "Read-Only Access: You do not have permission to perform this action.";
            }
        }

        /// <summary>
        /// Enables the retention drop-down only while deletion after N days is checked;
        /// RunNowButton_Click still saves the drop-down value either way and stores the checkbox as
        /// a separate on/off flag.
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
        /// Copies the typed connection details into view state for later postbacks, then lists the
        /// server's online databases from sys.databases.
        /// </summary>
        protected void ConnectButton_Click(object sender, EventArgs e)
        {

            ViewState["ServerName"] = ServerNametxtbox.Text.ToString();
            ViewState["UserID"] = UserIDTextBox.Text.ToString();
            ViewState["Password"] = PasswordTextBox.Text.ToString();
            ViewState["DefaultDBtoConnect"] = TextBoxDefDB.Text.ToString();


            // SqlConnectionStringBuilder quotes values where needed, so a password containing a
            // semicolon stays one value instead of splitting the connection string.
            string MySQLCon = new SqlConnectionStringBuilder { DataSource = ViewState["ServerName"].ToString(), InitialCatalog = ViewState["DefaultDBtoConnect"].ToString(), UserID = ViewState["UserID"].ToString(), Password = ViewState["Password"].ToString() }.ConnectionString;
            String GetDBNames = "select * from sys.databases where state_desc = 'ONLINE' ";

           
            try { 

                SQLHelperClass MSSQLSvrCon = new SQLHelperClass(MySQLCon);
                System.Data.SqlClient.SqlDataAdapter sda = new SqlDataAdapter(GetDBNames, MySQLCon);
                DataSet ds_dbtable = new DataSet();
                sda.Fill(ds_dbtable);

                // With zero rows the checkbox list keeps whatever items it already had.
                if (ds_dbtable.Tables[0].Rows.Count != 0)
                {

                    DatabaseCheckBoxList.DataSource = ds_dbtable;
                    // The Name column is both text and value, so each item's Value is the database
                    // name that Page_Load copies into SelectedDBForScript.
                    DatabaseCheckBoxList.DataTextField = "Name";
                    DatabaseCheckBoxList.DataValueField = "Name";
                    DatabaseCheckBoxList.DataBind();
                }
               
                sda.Dispose();
                ds_dbtable.Dispose();
                MSSQLSvrCon.CloseConnection.ToString();
            }




            catch (Exception ex)
            {
                // JavaScriptSerializer turns the message into a quoted, escaped JavaScript string
                // literal, so quotes or line breaks in the text do not break the injected alert
                // call.
                string errormsg = new JavaScriptSerializer().Serialize(ex.Message.ToString());
                string script = string.Format("alert({0});", errormsg);
                ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);
            }
        }


        /// <summary>
        /// Lists the base tables of the chosen database, leaving out sysdiagrams and sorting by
        /// name. The connection opens on the default database and the batch switches with USE; the
        /// name is bracket-quoted with each ] doubled, so a database named a]b becomes [a]]b].
        /// </summary>
        protected void DatabaseCheckBoxList_SelectedIndexChanged(object sender, EventArgs e)
        {
            //Fill List Box with Table names..

            string sMySQLVersn = "";
            sMySQLVersn = "use [" + ViewState["SelectedDBForScript"].ToString().Replace("]", "]]") + "] SELECT TABLE_NAME TableNames FROM information_schema.tables WHERE TABLE_TYPE ='BASE TABLE' and TABLE_NAME <> 'sysdiagrams' and TABLE_CATALOG = @TableCatalog  order by TABLE_NAME asc";

            string MySQLCon = new SqlConnectionStringBuilder { DataSource = ViewState["ServerName"].ToString(), InitialCatalog = ViewState["DefaultDBtoConnect"].ToString(), UserID = ViewState["UserID"].ToString(), Password = ViewState["Password"].ToString() }.ConnectionString;

            try
            {

                SQLHelperClass MSSQLSvrCon = new SQLHelperClass(MySQLCon);
                System.Data.SqlClient.SqlDataAdapter sda = new SqlDataAdapter(sMySQLVersn, MySQLCon);
                // The same database name is bound as a parameter and matched against
                // TABLE_CATALOG.
                sda.SelectCommand.Parameters.AddWithValue("@TableCatalog", ViewState["SelectedDBForScript"].ToString());
                DataSet ds_dbtable = new DataSet();
                sda.Fill(ds_dbtable);

                // As with the database list, an empty result leaves the previous table items in
                // place.
                if (ds_dbtable.Tables[0].Rows.Count != 0)
                {
                    ListBoxListTablesName.DataSource = ds_dbtable;
                    ListBoxListTablesName.DataTextField = "TableNames";
                    ListBoxListTablesName.DataValueField = "TableNames";
                    ListBoxListTablesName.DataBind();
                }

                sda.Dispose();
                ds_dbtable.Dispose();
                MSSQLSvrCon.CloseConnection.ToString();
            }
            catch (Exception ex)
            {
                string errormsg = new JavaScriptSerializer().Serialize(ex.Message.ToString());
                string script = string.Format("alert({0});", errormsg);
                ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);
            }
        }

        /// <summary>
        /// Order matters: the table selection and options are gathered first, then the script
        /// folder is read from the settings database, and only after that are both rows inserted in
        /// one transaction, so a failed insert leaves neither row behind.
        /// </summary>
        protected void RunNowButton_Click(object sender, EventArgs e)
        {
            // One GUID keys both the JobMaster and DB_Scripter rows, linking them.
            String Scipt_GUID = Guid.NewGuid().ToString();

            String OthServerName = "";
            String OthServerUser = "";
            String OthServerPwd = "";
            String OthServerDB = "";
            Boolean ExecOnOthServer = false;
            List<String> SelectedListBoxTableArray = new List<String>();

            string SelectedArrList_str = "";
            // Selected names are joined in list order with ~#~: Orders and Customers build
            // Orders~#~Customers~#~, and the trailing separator is cut off below, leaving
            // Orders~#~Customers. With nothing selected the string stays empty.
            for (int i = 0; i < ListBoxListTablesName.Items.Count; i++)
            {
                if (ListBoxListTablesName.Items[i].Selected)
                {
                    SelectedArrList_str = SelectedArrList_str + ListBoxListTablesName.Items[i].Text.ToString() + "~#~";
                }
            }
            if (SelectedArrList_str.EndsWith("~#~"))
            {
                SelectedArrList_str = SelectedArrList_str.Substring(0, SelectedArrList_str.ToString().Length - 3);
            }


            SelectedListBoxTableArray.ToArray();


            //Take Values from Form
            bool _OptionCreateScriptDataOn;
            bool _OptionCreateScriptDropsOn;
            bool _OptionCreateScriptSchemaOn;
            bool _OptionScriptDriWithIndexesOn;
            bool _OptionIncludeIfNotExistsOn;
            bool _OptionScriptDriUserDefinedFunctionsOn;
            bool _OptionScriptDriViewsOn;
            bool _OptionScriptDriStoredProceduresOn;
            bool _OptionWithDependiancesOn;
            bool _OptionScriptUserPermisnOn;


            //Set Default Values
            _OptionCreateScriptDataOn = false;
            _OptionCreateScriptDropsOn = false;
            _OptionCreateScriptSchemaOn = false;
            _OptionScriptDriWithIndexesOn = false;
            _OptionIncludeIfNotExistsOn = false;
            _OptionScriptDriUserDefinedFunctionsOn = false;
            _OptionScriptDriViewsOn = false;
            _OptionScriptDriStoredProceduresOn = false;
            _OptionWithDependiancesOn = false;
            _OptionScriptUserPermisnOn = false;


            string ScriptFileNmPostFix = "";


            string sScriptFilePath = "";

            //sqlconnectiondbstring
            string sCnStr = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            using (SqlConnection cn2 = new SqlConnection(sCnStr))
            {
                using (SqlCommand cmd2 = new SqlCommand("usp_get_app_setting", cn2))
                {
                    cmd2.CommandType = CommandType.StoredProcedure;

                    // Check if Connection State of Connection Object is not Opened
                    if (cn2.State == System.Data.ConnectionState.Closed)
                    {
                        cn2.Open();
                    }

                    // Only the first row returned by usp_get_app_setting is read, and its eighth
                    // column (index 7) is taken as the script folder; if no row comes back, the
                    // path stays empty.
                    SqlDataReader dr2 = cmd2.ExecuteReader();

                    if (dr2.Read())
                    {
                        sScriptFilePath = dr2[7].ToString();
                    }

                    dr2.Close();
                    dr2.Dispose();
                    cmd2.Dispose();

                    if (cn2.State == ConnectionState.Open)
                    {
                        cn2.Close();
                        cn2.Dispose();
                    }
                }
            }


            ScriptFileNmPostFix = TextBoxFileName.Text.ToString();

            // The typed name is appended to the folder with no separator added, so a folder value
            // of Scripts\ and a name of nightly give Scripts\nightly.
            ScriptFileNmPostFix = sScriptFilePath + ScriptFileNmPostFix;




            // Each option starts false above and is turned on only by its own checked box, so an
            // unchecked box is stored as false.
            if (CheckBoxSchema.Checked)
            {
                _OptionCreateScriptSchemaOn = true;
            }
            if (CheckBoxData.Checked)
            {
                _OptionCreateScriptDataOn = true;
            }
            if (CheckBoxIncludeIfNotExists.Checked)
            {
                _OptionIncludeIfNotExistsOn = true;
            }
            if (CheckBoxWithDependencies.Checked)
            {
                _OptionWithDependiancesOn = true;
            }
            if (CheckBoxIndexes.Checked)
            {
                _OptionScriptDriWithIndexesOn = true;
            }
            if (CheckBoxScriptDrops.Checked)
            {
                _OptionCreateScriptDropsOn = true;
            }

            if (CheckBoxVW.Checked)
            {
                _OptionScriptDriViewsOn = true;
            }
            if (CheckBoxUDF.Checked)
            {
                _OptionScriptDriUserDefinedFunctionsOn = true;
            }
            if (CheckBoxSP.Checked)
            {
                _OptionScriptDriStoredProceduresOn = true;
            }
            if (CheckBoxUserPerm.Checked)
            {
                _OptionScriptUserPermisnOn = true;
            }

            // Other-server details are read only when this box is checked; otherwise empty strings
            // are saved, and the empty password still goes through CryptoEngine.Encrypt.
            if (CheckBoxExecute_Oth_Srvr.Checked)
            {
                ExecOnOthServer = true;
                OthServerName = TextBoxOtherServer.Text.ToString();
                OthServerUser = TextBoxOtherServerUser.Text.ToString();
                OthServerPwd = TextBoxOtherServerPwd.Text.ToString();
                OthServerDB = TextBoxOtherServerDB.Text.ToString();

            }

            using (SqlConnection cn = new SqlConnection(sCnStr))
            {
                //Check if Connection State of Connection Object is not Opened
                if (cn.State == System.Data.ConnectionState.Closed)
                {
                    cn.Open();
                }

                // Both inserts run on this transaction, and Commit is called only after the second
                // one succeeds.
                SqlTransaction sqlTran = cn.BeginTransaction();

                try
                {

                    using (SqlCommand cmd = new SqlCommand("Insert into [JobMaster] ([JobID],[JobName],[JobDescription],[JobType],[IsDeleted],SendEmailOn,JobExecutionStatusEmailRecepient) Values (@JobID,@JobName,@JobDescription,@JobType,@IsDeleted,@SendEmailOn,@JobExecutionStatusEmailRecepient)", cn, sqlTran))
                    {
                        cmd.Parameters.AddWithValue("@JobID", Scipt_GUID);
                        cmd.Parameters.AddWithValue("@JobName", txtbx_JobName.Text.ToString());
                        cmd.Parameters.AddWithValue("@JobDescription", txtbx_JobDescription.Text.ToString());
                        cmd.Parameters.AddWithValue("@JobType", 11);
                        cmd.Parameters.AddWithValue("@IsDeleted", 0);
                        cmd.Parameters.AddWithValue("@SendEmailOn", DropDownList_SendEmailCondition.SelectedValue.ToString());
                        cmd.Parameters.AddWithValue("@JobExecutionStatusEmailRecepient", TextBoxEmailAddress.Text.ToString());

                        cmd.CommandType = CommandType.Text;
                        cmd.ExecuteNonQuery();
                        cmd.Dispose();
                    }

                    using (SqlCommand sqlcmd = new SqlCommand(" INSERT INTO DB_Scripter (JobID ,ServerAddress,UserID,Password,DefaultDBToConnect,DBSelectedForScript,SelectedTablesArray,S_OptionTableSchema,S_OptionTableData,S_OptionIncludeIfNotExists,S_OptionWithDependency,S_OptionIndexes,S_OptionDrops,ScriptFileName,Is_File_Single_Multi,ScriptFileLocation,EmailProfileID,SendEmailOn,IsDeleted,ExecuteOnOtherServer,OtherServerName,OtherServerUserID,OtherServerPwd,OtherServerDB,ScriptView ,ScriptFunctions ,ScriptSP ,ScriptUserPermisn,JobExecutionStatusEmailRecepient,DeleteAfterNday,IsEnabledDeleteBackupFile  )  Values( @JobID ,@ServerAddress,@UserID,@Password,@DefaultDBToConnect,@DBSelectedForScript,@SelectedTablesArray,@S_OptionTableSchema,@S_OptionTableData,@S_OptionIncludeIfNotExists,@S_OptionWithDependency,@S_OptionIndexes,@S_OptionDrops,@ScriptFileName,@Is_File_Single_Multi,@ScriptFileLocation,@EmailProfileID,@SendEmailOn,@IsDeleted,@ExecuteOnOtherServer,@OtherServerName,@OtherServerUserID,@OtherServerPwd,@OtherServerDB,@ScriptView ,@ScriptFunctions ,@ScriptSP ,@ScriptUserPermisn,@JobExecutionStatusEmailRecepient,@DeleteAfterNday,@IsEnabledDeleteBackupFile) ", cn, sqlTran))
                    {

                        sqlcmd.Parameters.AddWithValue("@JobID", Scipt_GUID);
                        sqlcmd.Parameters.AddWithValue("@ServerAddress", ViewState["ServerName"].ToString());
                        sqlcmd.Parameters.AddWithValue("@UserID", ViewState["UserID"].ToString());
                        // The login password is stored after CryptoEngine.Encrypt with
                        // CryptoEngine.CredentialKey rather than as the text held in view state.
                        sqlcmd.Parameters.AddWithValue("@Password", CryptoEngine.Encrypt(ViewState["Password"].ToString(), CryptoEngine.CredentialKey));
                        sqlcmd.Parameters.AddWithValue("@DefaultDBToConnect", ViewState["DefaultDBtoConnect"].ToString());
                        sqlcmd.Parameters.AddWithValue("@DBSelectedForScript", ViewState["SelectedDBForScript"].ToString());
                        sqlcmd.Parameters.AddWithValue("@SelectedTablesArray", SelectedArrList_str.ToString());
                        sqlcmd.Parameters.AddWithValue("@S_OptionTableSchema", _OptionCreateScriptSchemaOn);
                        sqlcmd.Parameters.AddWithValue("@S_OptionTableData", _OptionCreateScriptDataOn);
                        sqlcmd.Parameters.AddWithValue("@S_OptionIncludeIfNotExists", _OptionIncludeIfNotExistsOn);
                        sqlcmd.Parameters.AddWithValue("@S_OptionWithDependency", _OptionWithDependiancesOn);
                        sqlcmd.Parameters.AddWithValue("@S_OptionIndexes", _OptionScriptDriWithIndexesOn);
                        sqlcmd.Parameters.AddWithValue("@S_OptionDrops", _OptionCreateScriptDropsOn);
                        sqlcmd.Parameters.AddWithValue("@ScriptFileName", ScriptFileNmPostFix.ToString());
                        // The script is recorded as a single file. DB_Scripter's SendEmailOn and
                        // EmailProfileID are fixed at 1 here, while JobMaster takes SendEmailOn
                        // from the drop-down.
                        sqlcmd.Parameters.AddWithValue("@Is_File_Single_Multi", "SINGLE");
                        sqlcmd.Parameters.AddWithValue("@ScriptFileLocation", sScriptFilePath.ToString());
                        sqlcmd.Parameters.AddWithValue("@IsDeleted", false);
                        sqlcmd.Parameters.AddWithValue("@SendEmailOn", 1);
                        sqlcmd.Parameters.AddWithValue("@EmailProfileID", 1);

                        sqlcmd.Parameters.AddWithValue("@ExecuteOnOtherServer", ExecOnOthServer);
                        sqlcmd.Parameters.AddWithValue("@OtherServerName", OthServerName);
                        sqlcmd.Parameters.AddWithValue("@OtherServerUserID", OthServerUser);
                        sqlcmd.Parameters.AddWithValue("@OtherServerPwd", CryptoEngine.Encrypt(OthServerPwd.ToString(), CryptoEngine.CredentialKey));
                        sqlcmd.Parameters.AddWithValue("@OtherServerDB", OthServerDB);


                        sqlcmd.Parameters.AddWithValue("@ScriptView", _OptionScriptDriViewsOn);
                        sqlcmd.Parameters.AddWithValue("@ScriptFunctions", _OptionScriptDriUserDefinedFunctionsOn);
                        sqlcmd.Parameters.AddWithValue("@ScriptSP", _OptionScriptDriStoredProceduresOn);
                        sqlcmd.Parameters.AddWithValue("@ScriptUserPermisn", _OptionScriptUserPermisnOn);
                        sqlcmd.Parameters.AddWithValue("@JobExecutionStatusEmailRecepient", TextBoxEmailAddress.Text.ToString());
                        sqlcmd.Parameters.AddWithValue("@IsEnabledDeleteBackupFile", Convert.ToBoolean(CheckBoxDelBackupAftrNday.Checked.ToString()));
                        // The day count, 1 to 90 from the drop-down, is saved even when deletion
                        // is off; IsEnabledDeleteBackupFile decides whether it applies.
                        sqlcmd.Parameters.AddWithValue("@DeleteAfterNday", Convert.ToInt32(DropDownListNdaysToDelete.SelectedValue));

                        sqlcmd.CommandType = CommandType.Text;
                        sqlcmd.ExecuteNonQuery();

                        sqlTran.Commit();
                        sqlcmd.Dispose();
                    }

                }


                //Error While Insetion in DB Scripter Table
                catch (Exception ex)
                {
                    // Undoes the JobMaster insert if the DB_Scripter insert failed, shows the
                    // error and returns, so the user stays on the page instead of being
                    // redirected.
                    sqlTran.Rollback();
                    string errormsg = new JavaScriptSerializer().Serialize(ex.Message.ToString());
                    string script = string.Format("alert({0});", errormsg);
                    ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);
                    return;
                }

                finally
                {
                    // The connection is closed whether or not the inserts succeeded.
                    if (cn.State == System.Data.ConnectionState.Open)
                    {
                        cn.Close();
                        cn.Dispose();
                    }
                }
            }


            // Reached only on success. The redirect sits outside the try, so the
            // ThreadAbortException that Response.Redirect raises to end the request is not caught
            // by the catch above.
            Response.Redirect("DashBoard.aspx");

        }

        /// <summary>
        /// Leaves for the dashboard without saving anything.
        /// </summary>
        protected void CancelButton_Click(object sender, EventArgs e)
        {
            Response.Redirect("DashBoard.aspx");
        }


        /// <summary>
        /// With an empty body, selecting tables does no server work; the chosen tables are read
        /// only when the job is saved in RunNowButton_Click.
        /// </summary>
        protected void CheckBoxListTables_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

    }
}
