using System;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Configuration;
using System.Web.Script.Serialization;

namespace MySQLBackupWebApp
{
    public partial class All_Server_Disk_Space_Rpt : System.Web.UI.Page
    {
        /// <summary>
        /// Runs on every request; only the first GET loads the grid, postbacks rely on the event
        /// handlers and the grid's view state.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                // LoadAllSrvrDiskSpaceInGrid catches its own exceptions, so this handler only sees
                // failures raised while reporting those errors.
                try { LoadAllSrvrDiskSpaceInGrid(); }
                catch (Exception ex)
                {
                    // Serializing the message yields a quoted, escaped JavaScript string literal,
                    // so quotes or line breaks in it cannot break the alert call.
                    var serializer = new JavaScriptSerializer();
                    var message = serializer.Serialize(ex.Message.ToString());
                    string script = string.Format("alert({0});", message);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                }
            }
        }

        /// <summary>
        /// Loads the All Server Disk Space Report Single Page in the grid.
        /// This method connects to the SQLPlanner_Compact_DB database and executes the
        /// usp_all_srvr_disk_space_rpt stored procedure for the current user.
        /// </summary>
        protected void LoadAllSrvrDiskSpaceInGrid()
        {
            // Query to execute the stored procedure
            string query = "Exec usp_all_srvr_disk_space_rpt @UserId;";
            // Retrieve the connection string for the SQLPlanner_Compact_DB database
            string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            try
            {
                // A session without a user id throws here and is reported by the catch below.
                string userId = Session["_APP_User_ID"].ToString();

                // Use a using block for proper resource management (Dispose the connection and adapter)
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    // Ensure connection is open
                    if (conn.State == System.Data.ConnectionState.Closed)
                    {
                        // A freshly constructed connection is always closed, so this check always
                        // opens it; Fill would also open and close it on its own.
                        conn.Open();
                    }

                    using (var da = new SqlDataAdapter(query, conn))
                    {
                        // The user id is sent as a parameter, not concatenated into the EXEC text,
                        // and AddWithValue types it as nvarchar from the string.
                        da.SelectCommand.Parameters.AddWithValue("@UserId", userId);
                        // Timeout in seconds; 200 allows for a report that aggregates every
                        // monitored server of the user.
                        da.SelectCommand.CommandTimeout = 200; // Set a reasonable timeout
                        var ds = new DataSet();
                        da.Fill(ds);

                        // Check if data was returned before binding
                        if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                        {
                            GridViewDiskSpaceAnalyze.DataSource = ds.Tables[0];
                            GridViewDiskSpaceAnalyze.DataBind();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                var serializer = new JavaScriptSerializer();
                var message = serializer.Serialize(e.Message.ToString());
                string script = string.Format("alert({0});", message);
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
            }
        }

        /// <summary>
        /// Handles the Connect button click event. Re-loads the disk space analysis report.
        /// </summary>
        protected void ButtonConnect_Click(object sender, EventArgs e)
        {
            // Clear existing data and re-bind
            GridViewDiskSpaceAnalyze.DataSource = null;
            // Binding to null empties the grid first, so a later empty result leaves no stale rows
            // behind.
            GridViewDiskSpaceAnalyze.DataBind();
            try { LoadAllSrvrDiskSpaceInGrid(); }
            catch (Exception ex)
            {
                var serializer = new JavaScriptSerializer();
                var message = serializer.Serialize(ex.Message.ToString());
                string script = string.Format("alert({0});", message);
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
            }
        }

        /// <summary>
        /// Handles the page index changing event for the GridView.
        /// Sets the new page index and re-loads the disk space analysis report.
        /// </summary>
        protected void GridViewIndexAnalyze_PageIndexChanging(object sender, GridViewPageEventArgs e)
        {
            // The page index must be set before re-binding, otherwise the grid renders the old
            // page.
            GridViewDiskSpaceAnalyze.PageIndex = e.NewPageIndex;
            // Not wrapped here, but the method reports its own errors through an alert.
            LoadAllSrvrDiskSpaceInGrid();
        }

        /// <summary>
        /// Handles the "Check All" checkbox changed event in the GridView header.
        /// </summary>
        protected void chckchanged(object sender, EventArgs e)
        {
            // Assumes the grid has a header row; with no data bound HeaderRow is null and this
            // line throws.
            CheckBox chkBxHeader = (CheckBox)GridViewDiskSpaceAnalyze.HeaderRow.FindControl("CheckBox_Checkall");
            foreach (GridViewRow row in GridViewDiskSpaceAnalyze.Rows)
            {
                CheckBox chkBx = (CheckBox)row.FindControl("chkRow");
                // Each row checkbox mirrors the header box, so unchecking the header also clears
                // rows the user ticked by hand.
                if (chkBxHeader.Checked)
                {
                    chkBx.Checked = true;
                }
                else
                {
                    chkBx.Checked = false;
                }
            }
        }

        /// <summary>
        /// Handles the RowDataBound event for the GridView to finalize header rendering.
        /// </summary>
        protected void GridViewDiskSpaceAnalyze_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            // Rows holds only rows already added, so the first data row's event sees zero and the
            // header is set up from the second row on; a one-row grid keeps the plain header.
            if (GridViewDiskSpaceAnalyze.Rows.Count > 0)
            {
                //This replaces <td> with <th> and adds the scope attribute
                GridViewDiskSpaceAnalyze.UseAccessibleHeader = true;

                //This will add the <thead> and <tbody> elements
                GridViewDiskSpaceAnalyze.HeaderRow.TableSection = TableRowSection.TableHeader;
            }
        }
    }
}
