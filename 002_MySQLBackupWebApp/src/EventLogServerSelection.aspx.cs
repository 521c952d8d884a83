/*
 * Lets a user choose which servers have their event logs monitored and switch one warning setting
 * on or off, using the SQLPlanner_Compact_DB connection. On first load the grid is filled from a
 * view that flags each server as selected, and the checkbox is read from an
 * ApplicationConfiguration row. Search, reset and paging set the page index and then call
 * BindServersGrid, which queries with the current search text. Add, Remove and checkbox changes
 * first pass a session-based read-only check, then write to the database; Add and Remove also
 * rebind so each row's status and links match.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace MySQLBackupWebApp
{
    public partial class EventLogServerSelection : Page
    {
        /// <summary>
        /// Read on every use, so each query builds its own connection; if the named entry is
        /// missing, the indexer returns null and this getter throws.
        /// </summary>
        private string ConnectionString
        {
            get
            {
                return ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // Binding only on the first request keeps postbacks from overwriting the grid's page
            // index and the checkbox before the event handlers run; handlers that change data
            // rebind themselves.
            if (!IsPostBack)
            {
                BindServersGrid();
                LoadWarningConfig();
            }
        }


        /// <summary>
        /// Maps the stored configuration value onto the checkbox; if the query fails, an alert is
        /// shown and the box keeps its markup default.
        /// </summary>
        private void LoadWarningConfig()
        {
            try
            {
                using (SqlConnection con = new SqlConnection(ConnectionString))
                using (SqlCommand cmd = con.CreateCommand())
                {
                    // Read existing Keys for event log warning config
                    cmd.CommandText = @"SELECT [Keys] FROM ApplicationConfiguration WITH(NOLOCK) 
                                       WHERE ParameterDetails = 'OS_SERVER_EVENT_LOG_WARNING_INFO'";

                    con.Open();
                    object result = cmd.ExecuteScalar();
                    // A missing row or NULL falls back to "0", and Trim lets a padded value such
                    // as "1 " still count as checked; any value other than exactly "1" leaves the
                    // box unchecked.
                    string keysValue = (result == null || result == DBNull.Value) ? "0" : result.ToString().Trim();

                    // '1' means checked, '0' means unchecked
                    chkWarning.Checked = keysValue == "1";
                }
            }
            catch (Exception ex)
            {
                // Serializing the message produces a quoted, escaped JavaScript string literal, so
                // it can go straight into alert(...) even when it contains quotes or line breaks.
                System.Web.Script.Serialization.JavaScriptSerializer msg = new System.Web.Script.Serialization.JavaScriptSerializer();
                string html = msg.Serialize(ex.Message.ToString());

                string popupScript = string.Format("alert({0});", html);
                // Every alert on this page registers under the same page type and empty key, and a
                // repeated type-and-key registration is ignored, so only the first alert of a
                // request reaches the browser.
                ScriptManager.RegisterClientScriptBlock(
                        this.Page,
                        this.Page.GetType(),
                        "",
                        popupScript,
                        true
                    );

            }
        }

        /// <summary>
        /// Tells a read-only user (Session["Roles"] false) that changes are not allowed; true when
        /// the user was refused.
        /// </summary>
        private bool ReadOnlyUserRefused()
        {
            // Convert.ToBoolean turns a missing session value into false, so a session without
            // Roles is refused like a read-only user.
            Boolean read_only = Convert.ToBoolean(Session["Roles"]);

            if (read_only == false)
            {
                string popupScript = "alert('Read-Only Access: Permission Denied.');";
                ScriptManager.RegisterClientScriptBlock(
                    this.Page,
                    this.Page.GetType(),
                    "",
                    popupScript,
                    true
                );
                return true;
            }
            return false;
        }

        protected void chkWarning_CheckedChanged(object sender, EventArgs e)
        {

            // The check runs before the new value is read, so a refused user causes no write.
            if (ReadOnlyUserRefused())
            {
                return;
            }

            // Stored as the text "1" or "0", the same form LoadWarningConfig compares against.
            string newValue = chkWarning.Checked ? "1" : "0";

            try
            {
                using (SqlConnection con = new SqlConnection(ConnectionString))
                using (SqlCommand cmd = con.CreateCommand())
                {
                    // Update the Keys value in ApplicationConfiguration
                    cmd.CommandText = @"UPDATE ApplicationConfiguration 
                                       SET [Keys] = @Keys 
                                       WHERE ParameterDetails = 'OS_SERVER_EVENT_LOG_WARNING_INFO'";
                    // If no row has this ParameterDetails value, the UPDATE changes nothing and
                    // raises no error, so the next first load shows the box unchecked.
                    cmd.Parameters.AddWithValue("@Keys", newValue);

                    con.Open();
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                System.Web.Script.Serialization.JavaScriptSerializer msg = new System.Web.Script.Serialization.JavaScriptSerializer();
                string html = msg.Serialize(ex.Message.ToString());
                string popupScript = string.Format("alert({0});", html);

                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", popupScript, true);

            }

        }



        protected void btnSearch_Click(object sender, EventArgs e)
        {
            // Going back to page 0 stops an old index from pointing past the end of a shorter
            // filtered result.
            gvServers.PageIndex = 0; // Reset to first page on search
            BindServersGrid();
        }


        protected void btnReset_Click(object sender, EventArgs e)
        {
            // Clear search box and show all servers
            txtSearchServer.Text = string.Empty;
            gvServers.PageIndex = 0; // Reset to first page
            BindServersGrid();
        }


        /// <summary>
        /// Shared by every handler that changes search, paging or selection; a query error becomes
        /// an alert and the grid is not rebound in that request.
        /// </summary>
        private void BindServersGrid()
        {
            try
            {
                DataTable dt = GetServersWithSelectionFlag();
                gvServers.DataSource = dt;
                gvServers.DataBind();
            }
            catch (Exception ex)
            {
                System.Web.Script.Serialization.JavaScriptSerializer msg = new System.Web.Script.Serialization.JavaScriptSerializer();
                string html = msg.Serialize(ex.Message.ToString());
                string popupScript = string.Format("alert({0});", html);

                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", popupScript, true);
            }
        }


        private DataTable GetServersWithSelectionFlag()
{
    DataTable dt = new DataTable();
    using (SqlConnection con = new SqlConnection(ConnectionString))
    using (SqlCommand cmd = con.CreateCommand())
    {
        string whereClause = string.Empty;
        // Whitespace-only search text counts as no filter; the clause is a fixed string, and the
        // user's text enters only through the parameter.
        if (!string.IsNullOrWhiteSpace(txtSearchServer.Text))
        {
            whereClause = " WHERE M.Name LIKE @SearchText OR M.DNSHostName LIKE @SearchText";
        }

        cmd.CommandText = @"
                    SELECT 
                        M.ServerGuid,
                        M.Name,
                        M.DNSHostName,
                        M.IPAddress,
                        IsSelected
                    FROM [vw_select_server_to_monitor_event_log] M WITH(NOLOCK)
                    " + whereClause + @"
                    ORDER BY M.Name";

        // Same test as above, so the parameter is added exactly when the clause refers to it.
        if (!string.IsNullOrWhiteSpace(txtSearchServer.Text))
        {
            // The text is trimmed and wrapped for a contains match, so " sql01 " becomes
            // "%sql01%"; a % or _ typed by the user still acts as a LIKE wildcard.
            cmd.Parameters.AddWithValue("@SearchText", "%" + txtSearchServer.Text.Trim() + "%");
        }

        using (SqlDataAdapter da = new SqlDataAdapter(cmd))
        {
            // Fill opens and closes a closed connection by itself, so no explicit Open is needed
            // here.
            da.Fill(dt);
        }
    }
    return dt;
}



        protected void gvServers_PageIndexChanging(object sender, GridViewPageEventArgs e)
        {
            // GridView leaves the new index to this handler; setting it and rebinding is what
            // actually moves to the other page.
            gvServers.PageIndex = e.NewPageIndex;
            BindServersGrid();
        }

        protected void gvServers_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            // Header, footer and pager rows have no DataItem to read, so only data rows are
            // styled.
            if (e.Row.RowType != DataControlRowType.DataRow)
            {
                return;
            }

            // IsSelected must be convertible to a boolean; a NULL from the view would make
            // Convert.ToBoolean throw during binding.
            bool isSelected = Convert.ToBoolean(DataBinder.Eval(e.Row.DataItem, "IsSelected"));

            Label lblStatus = (Label)e.Row.FindControl("lblStatus");
            LinkButton lnkAdd = (LinkButton)e.Row.FindControl("lnkAdd");
            LinkButton lnkRemove = (LinkButton)e.Row.FindControl("lnkRemove");

            if (lblStatus != null)
            {
                if (isSelected)
                {
                    lblStatus.Text = "Monitoring enabled";
                    lblStatus.CssClass = "label label-success status-label";
                }
                else
                {
                    lblStatus.Text = "Not selected";
                    lblStatus.CssClass = "label label-default status-label";
                }
            }

            // Exactly one of the two links is shown per row: Add while unselected, Remove while
            // selected. This applies only when the template contains both.
            if (lnkAdd != null && lnkRemove != null)
            {
                lnkAdd.Visible = !isSelected;
                lnkRemove.Visible = isSelected;
            }
        }

        protected void gvServers_RowCommand(object sender, GridViewCommandEventArgs e)
        {
            // Paging and other built-in grid commands also raise RowCommand; returning here lets
            // them through without the read-only check.
            if (e.CommandName != "Add" && e.CommandName != "Remove")
            {
                return;
            }

            if (ReadOnlyUserRefused())
            {
                return;
            }

            // CommandArgument is read as the row index within the current page, which is how
            // DataKeys is indexed; the key values are the ones captured at bind time.
            int rowIndex = Convert.ToInt32(e.CommandArgument);
            DataKey dataKey = gvServers.DataKeys[rowIndex];
            if (dataKey == null)
            {
                return;
            }

            string serverGuid = Convert.ToString(dataKey["ServerGuid"]);
            string serverName = Convert.ToString(dataKey["Name"]);
            string dnsHostName = Convert.ToString(dataKey["DNSHostName"]);
            string ipAddress = Convert.ToString(dataKey["IPAddress"]);

            if (e.CommandName == "Add")
            {
                AddServerToSelection(serverGuid, serverName, dnsHostName, ipAddress);
            }
            else if (e.CommandName == "Remove")
            {
                RemoveServerFromSelection(serverGuid);
            }

            // Refresh grid so actions become available after each click
            BindServersGrid();
        }

        /// <summary>
        /// IF NOT EXISTS makes a repeat Add a no-op for a ServerGuid that is already stored; a new
        /// row starts active with the fixed level list '1,2,3,4,5'.
        /// </summary>
        private void AddServerToSelection(string serverGuid, string serverName, string dnsHostName, string ipAddress)
        {
            using (SqlConnection con = new SqlConnection(ConnectionString))
            using (SqlCommand cmd = con.CreateCommand())
            {
                // Prevent duplicates
                cmd.CommandText = @"
                    IF NOT EXISTS (SELECT 1 FROM SelectedServers_ToMonitor_EventLog WITH(NOLOCK) 
                                  WHERE ServerGuid = @ServerGuid)
                    BEGIN
                        INSERT INTO SelectedServers_ToMonitor_EventLog
                            (ServerGuid, ServerName, DNSHostName, IPAddress, LevelToMonitor, IsActive)
                        VALUES
                            (@ServerGuid, @ServerName, @DNSHostName, @IPAddress, '1,2,3,4,5', 1)
                    END";

                cmd.Parameters.AddWithValue("@ServerGuid", (object)serverGuid ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@ServerName", (object)serverName ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@DNSHostName", (object)dnsHostName ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@IPAddress", (object)ipAddress ?? DBNull.Value);

                con.Open();
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deletes every row for the guid; a guid that has no row simply affects nothing.
        /// </summary>
        private void RemoveServerFromSelection(string serverGuid)
        {
            using (SqlConnection con = new SqlConnection(ConnectionString))
            using (SqlCommand cmd = con.CreateCommand())
            {
                cmd.CommandText = @"DELETE FROM SelectedServers_ToMonitor_EventLog 
                                   WHERE ServerGuid = @ServerGuid";

                cmd.Parameters.AddWithValue("@ServerGuid", (object)serverGuid ?? DBNull.Value);

                con.Open();
                cmd.ExecuteNonQuery();
            }
        }
    }
}
