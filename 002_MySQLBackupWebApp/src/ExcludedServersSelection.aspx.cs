/*
 * Lists servers from a view whose IsActive column marks a server as excluded, and lets the user
 * exclude a server from monitoring or include it again. The first load binds the grid; search,
 * reset and paging set the page index and rebind using the current search text. Excluding inserts
 * an ExcludedServers row keyed by DNS host name and deletes that host from MonitoredServers in one
 * batch. Including deletes the ExcludedServers row. Each action rebinds so labels and links follow
 * the new state, and database errors reach the browser through ShowError.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace MySQLBackupWebApp
{
    public partial class ExcludedServersSelection : Page
    {
        /// <summary>
        /// Read on every use, so each query builds its own connection; if the named entry is
        /// missing, this getter throws.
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
            // index before the handlers run.
            if (!IsPostBack)
            {
                BindServersGrid();
            }
        }

        protected void btnSearch_Click(object sender, EventArgs e)
        {
            gvServers.PageIndex = 0; // Reset to first page on search
            BindServersGrid();
        }

        protected void btnReset_Click(object sender, EventArgs e)
        {
            // Clear search box and show all servers
            txtSearchServer.Text = string.Empty;
            // Back to page 0 so an old index cannot point past the end of the unfiltered list.
            gvServers.PageIndex = 0;
            BindServersGrid();
        }


        /// <summary>
        /// Bind GridView with vw_Get_ExcludedServers_List, including the IsActive exclusion flag.
        /// </summary>
        private void BindServersGrid()
        {
            try
            {
                DataTable dt = GetServersWithExclusionFlag();
                gvServers.DataSource = dt;
                gvServers.DataBind();
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Returns servers sorted by DNS host name; whitespace-only search text means no filter,
        /// and the user's text reaches SQL only as a parameter.
        /// </summary>
        private DataTable GetServersWithExclusionFlag()
        {
            DataTable dt = new DataTable();
            using (SqlConnection con = new SqlConnection(ConnectionString))
            using (SqlCommand cmd = con.CreateCommand())
            {
                string whereClause = string.Empty;
                if (!string.IsNullOrWhiteSpace(txtSearchServer.Text))
                {
                    whereClause = " WHERE Name LIKE @SearchText OR DNSHostName LIKE @SearchText";
                }

                // Build query that returns both server list and exclusion flag
                cmd.CommandText = @"SELECT  ServerGuid,  Name,  DNSHostName,  IsActive FROM 
                [vw_Get_ExcludedServers_List] " + whereClause + @" ORDER BY DNSHostName";

                if (!string.IsNullOrWhiteSpace(txtSearchServer.Text))
                {
                    // For example " web " becomes "%web%", matching either Name or DNSHostName
                    // anywhere in the value.
                    cmd.Parameters.AddWithValue("@SearchText", "%" + txtSearchServer.Text.Trim() + "%");
                }

                using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                {
                    // Fill opens and closes the connection itself.
                    da.Fill(dt);
                }
            }
            return dt;
        }

        protected void gvServers_PageIndexChanging(object sender, GridViewPageEventArgs e)
        {
            gvServers.PageIndex = e.NewPageIndex;
            BindServersGrid();
        }

        protected void gvServers_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            if (e.Row.RowType != DataControlRowType.DataRow)
            {
                return;
            }

            // Get IsExcluded flag from the row's DataItem
            bool isExcluded = Convert.ToBoolean(DataBinder.Eval(e.Row.DataItem, "IsActive"));

            Label lblStatus = (Label)e.Row.FindControl("lblStatus");
            LinkButton lnkExclude = (LinkButton)e.Row.FindControl("lnkExclude");
            LinkButton lnkInclude = (LinkButton)e.Row.FindControl("lnkInclude");

            if (lblStatus != null)
            {
                // The IsActive value from the view is read as excluded: true gives the warning
                // label, and false the monitored one.
                if (isExcluded)
                {
                    lblStatus.Text = "Excluded from monitoring";
                    lblStatus.CssClass = "label label-warning status-label";
                }
                else
                {
                    lblStatus.Text = "Monitored";
                    lblStatus.CssClass = "label label-success status-label";
                }
            }

            // Only one action is offered per row, Exclude for a monitored server and Include for
            // an excluded one, when the template has both links.
            if (lnkExclude != null && lnkInclude != null)
            {
                lnkExclude.Visible = !isExcluded;
                lnkInclude.Visible = isExcluded;
            }
        }

        protected void gvServers_RowCommand(object sender, GridViewCommandEventArgs e)
        {
            // Paging and other built-in commands also raise RowCommand and must pass through
            // untouched.
            if (e.CommandName != "Exclude" && e.CommandName != "Include")
            {
                return;
            }

            // The row index within the current page selects that row's keys as captured at bind
            // time.
            int rowIndex = Convert.ToInt32(e.CommandArgument);
            DataKey dataKey = gvServers.DataKeys[rowIndex];
            if (dataKey == null)
            {
                return;
            }

            string serverGuid = Convert.ToString(dataKey["ServerGuid"]);
            string serverName = Convert.ToString(dataKey["Name"]);
            string dnsHostName = Convert.ToString(dataKey["DNSHostName"]);


            try
            {
                // Both actions address the server by its DNS host name, so one exclusion covers
                // every row for that host.
                if (e.CommandName == "Exclude")
                {
                    ExcludeServerFromMonitoring(serverName, dnsHostName);
                }
                else if (e.CommandName == "Include")
                {
                    IncludeServerBack(dnsHostName);
                }

                // Refresh grid so status & icon change instantly
                BindServersGrid();
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
        }

        /// <summary>
        /// A second Exclude for the same host skips the insert, but still runs the MonitoredServers
        /// delete.
        /// </summary>
        private void ExcludeServerFromMonitoring(string serverName, string dnsHostName)
        {
            using (SqlConnection con = new SqlConnection(ConnectionString))
            using (SqlCommand cmd = con.CreateCommand())
            {
                cmd.CommandText = @"
                IF NOT EXISTS (SELECT 1 FROM dbo.ExcludedServers WITH (NOLOCK) WHERE DNSHostName = @DNSHostName)
                BEGIN
                    INSERT INTO dbo.ExcludedServers (ServerName, DNSHostName, Description, IsActive, CreatedBy, ExcludedDate, ModifiedDate)
                    VALUES (@ServerName, @DNSHostName, @Description, 1, SYSTEM_USER, GETDATE(), GETDATE());
                END;

                DELETE FROM MonitoredServers WHERE DNSHostName = @DNSHostName;";

                cmd.Parameters.AddWithValue("@ServerName", (object)serverName ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@DNSHostName", (object)dnsHostName ?? DBNull.Value);
                // The description stamps the web server's local time, while ExcludedDate and
                // ModifiedDate take GETDATE() on the database server, and CreatedBy records the
                // connection's login through SYSTEM_USER.
                cmd.Parameters.AddWithValue("@Description", (object)string.Format("Excluded from monitoring via UI on {0:yyyy-MM-dd HH:mm:ss}", DateTime.Now) ?? DBNull.Value);

                con.Open();
                cmd.ExecuteNonQuery();
            }
        }


        /// <summary>
        /// Only the exclusion row is removed; the MonitoredServers rows deleted at exclusion are
        /// not written back here.
        /// </summary>
        private void IncludeServerBack(string dnsHostName)
        {
            using (SqlConnection con = new SqlConnection(ConnectionString))
            using (SqlCommand cmd = con.CreateCommand())
            {
                cmd.CommandText = @"
                DELETE FROM ExcludedServers WHERE DNSHostName = @DNSHostName;";

                cmd.Parameters.AddWithValue("@DNSHostName", (object)dnsHostName ?? DBNull.Value);

                con.Open();
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Alerts here share one empty key and page type, so if several are registered in one
        /// request, only the first is emitted.
        /// </summary>
        private void ShowError(string message)
        {
            System.Web.Script.Serialization.JavaScriptSerializer msg = new System.Web.Script.Serialization.JavaScriptSerializer();
            string html = msg.Serialize(message);
            string popupScript = string.Format("alert({0});", html);

            ScriptManager.RegisterClientScriptBlock(
                this.Page,
                this.Page.GetType(),
                "",
                popupScript,
                true
            );
        }
    }
}
