/*
 * Lets an operator set which monitored servers one user may access, with the user's name taken
 * from the session key USR_SRVR_PRM_MODIFY. On first load, Page_Load labels the page and calls
 * Avalable_Monitoring_Servers_for_Usr_Access_Perm. That method fills ListBox_ServerAccess from the
 * server view and preselects the items whose JobID appears in the list that
 * GetSelectedServerName_fromSQLPlanner reads for that user. ButtonSubmit_Click later joins the
 * selected JobIDs into one comma-separated string and passes it, with the user name, to a stored
 * procedure. All three methods read the same connection string and report any exception as a
 * browser alert instead of letting it escape.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data.SqlClient;
using System.Data;
using System.Web.Configuration;
using System.Configuration;

namespace MySQLBackupWebApp
{
    public partial class User_Access_to_Srvr_PopUp : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // Runs only on the first request, so a postback from the submit button does not rebind
            // the list and replace the user's choices before the click handler reads them.
            if (!IsPostBack)
            {
                try
                {
                    // A missing session value makes ToString throw, which lands in the catch below
                    // and is shown as an alert rather than an error page.
                    Label_usernameAccess.Text = ("Assign '" + Session["USR_SRVR_PRM_MODIFY"].ToString() + "' user's Access to Servers : ");
                    Avalable_Monitoring_Servers_for_Usr_Access_Perm();
                }
                catch (Exception Ex)
                {

                    // Serializing the message yields a quoted, escaped JavaScript string literal,
                    // so quotes or line breaks in it cannot break the generated alert call.
                    var _success_value = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(Ex.Message.ToString());
                    string _sucess_script = string.Format("alert({0});", _success_value);
                    ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", _sucess_script, true);
                } 
              
            }
        }
        private void Avalable_Monitoring_Servers_for_Usr_Access_Perm()
        {
            string SQL_Compact_Connection_str = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            string[] _owner_servers = { };
            int _tot_servers = 0;
            try
            {
                using (SqlConnection _Sqlconn = new SqlConnection(SQL_Compact_Connection_str))
                {
                    if (_Sqlconn.State == ConnectionState.Closed)
                        _Sqlconn.Open();

                    string _SQLString = " SELECT [ServerAddress] ,[JobID] FROM [vw_get_server_address] ";
                    using (SqlDataAdapter _SqlDa = new SqlDataAdapter(_SQLString, _Sqlconn))
                    {
                        DataSet _Ds = new DataSet();
                        _SqlDa.Fill(_Ds);
                        // Binding and preselection happen only when the view returns rows;
                        // otherwise the list stays empty and the user's access is never queried.
                        if (_Ds.Tables.Count > 0)
                            if (_Ds.Tables[0].Rows.Count > 0)
                            {
                                ListBox_ServerAccess.DataSource = _Ds.Tables[0];
                                // Each item shows the server address but carries the JobID as its
                                // value, and that value is what gets matched and later submitted.
                                ListBox_ServerAccess.DataTextField = "ServerAddress";
                                ListBox_ServerAccess.DataValueField = "JobID";
                                ListBox_ServerAccess.DataBind();

                                // Opens a second connection while this one is still open; the
                                // helper returns the user's JobIDs, or an empty array if its
                                // command threw.
                                _owner_servers = GetSelectedServerName_fromSQLPlanner(Session["USR_SRVR_PRM_MODIFY"].ToString());
                                _tot_servers = _owner_servers.Length;

                                for (int i = 0; i < ListBox_ServerAccess.Items.Count; i++)
                                {
                                    for (int j = 0; j < _tot_servers; j++)
                                    {
                                        // Compares case-insensitively and keeps scanning after a
                                        // match; a trailing empty entry from the split never
                                        // equals a non-empty value, so for owned IDs {"3","7",""}
                                        // only the items valued 3 and 7 get selected.
                                        if (ListBox_ServerAccess.Items[i].Value.ToString().ToLower() == _owner_servers[j].ToString().ToLower())
                                        {
                                            ListBox_ServerAccess.Items[i].Selected = true;
                                        }
                                    }
                                }
                            }
                    }
                    _Sqlconn.Close();
                    _Sqlconn.Dispose();
                }
            }
            catch (Exception Ex)
            {
                var _success_value = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(Ex.Message.ToString());
                string _sucess_script = string.Format("alert({0});", _success_value);                
                ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", _sucess_script, true);
            }


        }

        protected void ButtonSubmit_Click(object sender, EventArgs e)
        {
            string _selected_server = "";
            string SQL_Compact_Connection_str = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            string SQL_Str = " ";
            using (SqlConnection _Sqlconn = new SqlConnection(SQL_Compact_Connection_str))
            {
                try
                {
                    if (_Sqlconn.State == ConnectionState.Closed)
                        _Sqlconn.Open();

                    foreach (ListItem item in ListBox_ServerAccess.Items)
                    {
                        if (item.Selected)
                        {
                            // Every selected value is followed by a comma, so selecting JobIDs 3
                            // and 7 sends "3,7," and selecting nothing sends an empty string.
                            _selected_server = _selected_server + item.Value+ ",";
                        }
                    }
                     
                    // The user name and the list are bound as parameters rather than concatenated
                    // into the command text.
                    SQL_Str = SQL_Str + " exec usp_assign_user_access_to_srvr @_UserName, @_SelectedServer";

                    var cmd = new SqlCommand(SQL_Str, _Sqlconn) { CommandType = CommandType.Text };
                    cmd.Parameters.AddWithValue("@_UserName", Session["USR_SRVR_PRM_MODIFY"].ToString());
                    cmd.Parameters.AddWithValue("@_SelectedServer", _selected_server);
                    // The success alert is registered only after the procedure returns without
                    // throwing; any failure skips it, and the catch alerts the exception message
                    // instead.
                    cmd.ExecuteNonQuery();
                    cmd.Dispose();
                    var _success_value = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize("User's access to selected servers modified successfully.");
                    string _sucess_script = string.Format("alert({0});", _success_value);                   
                    ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", _sucess_script, true);

                    _Sqlconn.Dispose(); _Sqlconn.Close(); 
                }
                catch (Exception Ex)
                {
                    var _success_value = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(Ex.Message.ToString());
                    string _sucess_script = string.Format("alert({0});", _success_value);                    
                    ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", _sucess_script, true);
                }

            }
        }

        private string[] GetSelectedServerName_fromSQLPlanner(string _UserName)
        {
                 string[] SelectedServerName = { };
            
               string SQLAppDB_connection_str = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
               using (SqlConnection _Sqlconn = new SqlConnection(SQLAppDB_connection_str))
               {
                // The connection is opened outside the try, so a failure to open propagates to the
                // caller's catch rather than being alerted here.
                if (_Sqlconn.State == ConnectionState.Closed)
                    _Sqlconn.Open();

                try
                {                                       
                         // The query appends each mapped JobID plus a comma to one varchar(max)
                         // variable for the named user and returns it as a single scalar; with no
                         // mapped rows it returns an empty string.
                         using (SqlCommand _SqlCmd = new SqlCommand("declare @JobID varchar(max) = ''  select @JobID += cast(JobID as varchar(50))+ ','  from [Application_User_Server_Access_Map] a with(nolock) inner join [Application_User] u on a.UserID= u.UserID  where UserName = @_UserName select @JobID ", _Sqlconn))
                         {
                             _SqlCmd.Parameters.AddWithValue("@_UserName", _UserName);
                             _SqlCmd.CommandType = CommandType.Text;                            
                            // Splitting keeps the trailing empty entry: "3,7," becomes
                            // {"3","7",""} and an empty result becomes {""}, so on this path the
                            // array always has at least one element.
                            SelectedServerName = Convert.ToString(_SqlCmd.ExecuteScalar()).Split(',');
                             _SqlCmd.Dispose(); _Sqlconn.Dispose(); _Sqlconn.Close();
                         }
                    
                }
                catch (Exception Ex)
                {
                    var _success_value = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(Ex.Message.ToString());
                    string _sucess_script = string.Format("alert({0});", _success_value);                    
                    ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", _sucess_script, true);
                }
            }
                   // If the command threw, the initial empty array is returned, so no item is
                   // preselected.
                   return SelectedServerName;                    
        }
    }
}
