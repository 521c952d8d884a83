/*
 * Shows an Always On availability dashboard. One stored procedure fills the outer grid, and for
 * each of its data rows a second procedure, keyed by that row's data keys, fills the nested grid
 * gvAO_DB_RPT. The outer load runs on the first request and again on every timer tick, and each
 * run stamps the refresh time. Row handlers add tooltips and paint cells whose text is one of a
 * fixed set of state words red on light yellow. Failures during loading or row binding become a
 * browser alert instead of an error page.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Configuration;
using System.Web.Script.Serialization;
using System.Data;
using System.Data.SqlClient;

namespace MySQLBackupWebApp
{
    public partial class HighAvailabilityMonitoring : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {

            if (!IsPostBack)
            {
                try
                {
                    LoadGrid_For_SQL_AlwaysOnDashboard();
                }
                catch (Exception ex1)
                {
                    var js = new System.Web.Script.Serialization.JavaScriptSerializer();
                    string x_msg = js.Serialize(ex1.Message.ToString());
                    string cstext3 = string.Format("alert({0});", x_msg);
                    ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", cstext3, true);
                }
            }
        }
        private void LoadGrid_For_SQL_AlwaysOnDashboard()
        {

            string sqllast = " exec usp_get_alwaysOn_Dashboard ";
            Label_ref_time.Text = "(Refreshed at : " + System.DateTime.Now.ToLongTimeString() + ")";
            // Binding a null source first empties the grid, so a failed load or an empty result
            // leaves no rows from the previous refresh on screen.
            GridView_AlwaysOn_rpt.DataSource = null;
            GridView_AlwaysOn_rpt.DataBind();


            string connecionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            using (SqlConnection connection = new SqlConnection(connecionString))
            {
                if (connection.State == ConnectionState.Closed)
                {
                    connection.Open();
                }
                SqlCommand cmd = new SqlCommand();
                cmd.CommandText = sqllast;
                cmd.Connection = connection;
                using (SqlDataAdapter sda = new SqlDataAdapter(cmd))
                {
                    DataSet ds = new DataSet();
                    // Fill makes one DataTable per result set the procedure returns; only the
                    // first is shown.
                    sda.Fill(ds);
                    if (ds.Tables.Count > 0)
                    {
                        GridView_AlwaysOn_rpt.DataSource = ds.Tables[0];
                        GridView_AlwaysOn_rpt.DataBind();
                        // Columns holds the columns declared in markup, so index 1 is the second
                        // declared column; it is hidden again after every bind.
                        GridView_AlwaysOn_rpt.Columns[1].Visible = false;
                    }
                }
                cmd.Dispose();
                connection.Close();
                connection.Dispose();
            }
        }
        protected void GridView_AlwaysOn_rpt_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            try
            {
                // RowDataBound also fires for header and footer rows, so their first five cells
                // get tooltips too. A row with fewer than five cells throws here, and the catch
                // shows an alert.
                for (int i = 0; i < 5; i++)
                {
                    e.Row.Cells[i].ToolTip = e.Row.Cells[i].Text; // to display hover data for cell.
                }

                // Cell text must match a state word exactly, including case and spaces, so "Not
                // Healthy" or padded text is not highlighted.
                foreach (GridViewRow row in GridView_AlwaysOn_rpt.Rows)
                {
                    for (int i = 0; i < GridView_AlwaysOn_rpt.Columns.Count; i++)
                    {
                        TableCell cell = row.Cells[i];
                        String ColText = cell.Text.ToString();
                        if ((ColText == "NOT_HEALTHY") || (ColText == "DISCONNECTED") || (ColText == "NOT SYNCHRONIZING") || (ColText == "RESOLVING")
                            || (ColText == "RESOLVING") || (ColText == "REVERTING") || (ColText == "EMERGENCY") || (ColText == "OFFLINE") ||
                            (ColText == "SUSPECT") || (ColText == "RECOVERING") || (ColText == "RECOVERY PENDING") || (ColText == "FAILED") || (ColText == "PENDING"))
                        {
                            cell.ForeColor = System.Drawing.Color.Red;
                            cell.BackColor = System.Drawing.Color.LightYellow;
                        }
                    }
                }

                if (e.Row.RowType == DataControlRowType.DataRow)
                {
                    // Needs DataKeyNames to list at least three fields. Their first three values
                    // become @JobID, @ReplicaServerName and @RoleDesc for the nested query, in
                    // that order.
                    string _job_id = GridView_AlwaysOn_rpt.DataKeys[e.Row.RowIndex].Values[0].ToString();
                    string _replica_server_name = GridView_AlwaysOn_rpt.DataKeys[e.Row.RowIndex].Values[1].ToString();
                    string _role_desc = GridView_AlwaysOn_rpt.DataKeys[e.Row.RowIndex].Values[2].ToString();

                    // If the row template has no control with this ID, FindControl returns null
                    // and the next line throws; the catch reports that as an alert.
                    GridView gvAO_DB_RPT = e.Row.FindControl("gvAO_DB_RPT") as GridView;
                    gvAO_DB_RPT.DataSource = GetData(" exec usp_get_always_on_db_lvl_rpt @JobID=@JobID, @replica_server_name=@ReplicaServerName ,@role_desc=@RoleDesc ",
                        new SqlParameter("@JobID", _job_id),
                        new SqlParameter("@ReplicaServerName", _replica_server_name),
                        new SqlParameter("@RoleDesc", _role_desc));
                    // Binding the nested grid raises gvAO_DB_RPT_RowDataBound for each of its
                    // rows, so anything thrown there lands in this handler's catch.
                    gvAO_DB_RPT.DataBind();

                    foreach (GridViewRow row in gvAO_DB_RPT.Rows)
                    {
                        for (int i = 0; i < gvAO_DB_RPT.Columns.Count; i++)
                        {
                            TableCell cell = row.Cells[i];
                            String ColText = cell.Text.ToString();
                            if ((ColText == "NOT_HEALTHY") || (ColText == "DISCONNECTED") || (ColText == "NOT SYNCHRONIZING") || (ColText == "RESOLVING") ||
                                (ColText == "RESOLVING") || (ColText == "REVERTING") || (ColText == "EMERGENCY") || (ColText == "OFFLINE") ||
                                (ColText == "SUSPECT") || (ColText == "RECOVERING") || (ColText == "RECOVERY PENDING") || (ColText == "FAILED") || (ColText == "PENDING"))
                            {
                                cell.ForeColor = System.Drawing.Color.Red;
                                cell.BackColor = System.Drawing.Color.LightYellow;
                            }
                        }
                    }
                }
            }
            catch (Exception ex2)
            {
                var js = new System.Web.Script.Serialization.JavaScriptSerializer();
                string x_msg = js.Serialize(ex2.Message.ToString());
                string cstext3 = string.Format("alert({0});", x_msg);
                // Because the key is empty, the script manager keeps only the first block
                // registered under this page type in a request. When several rows fail, only the
                // first message appears.
                ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", cstext3, true);
            }
        }

        /// <summary>
        /// Runs a parameterized query and returns its first result set as a table. Fill opens the
        /// closed connection itself and closes it when done, and the using blocks release the
        /// command and the connection.
        /// </summary>
        private static DataTable GetData(string query, params SqlParameter[] parameters)
        {
            string constr = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            using (SqlConnection con = new SqlConnection(constr))
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.CommandText = query;
                    cmd.Parameters.AddRange(parameters);
                    using (SqlDataAdapter sda = new SqlDataAdapter())
                    {
                        cmd.Connection = con;
                        sda.SelectCommand = cmd;
                        using (DataSet ds = new DataSet())
                        {
                            DataTable dt = new DataTable();
                            sda.Fill(dt);
                            return dt;
                        }
                    }
                }
            }
        }

        protected void ButtonAlertReportSubmit_Click(object sender, EventArgs e)
        {
        }

        protected void Open_ServerLevelAlert_rpt(object sender, EventArgs e)
        {
            // The row control itself, not the values in its cells, is put in Session under
            // GridView_Alert_List before the popup page opens in a new window.
            GridViewRow gridRow = (sender as Button).NamingContainer as GridViewRow;
            Session["GridView_Alert_List"] = gridRow;
            string url_type = "AnalyseSpecific_Alerts_AllServer_Popup.aspx";
            string s = "window.open('" + url_type + "', '_blank', 'width=1100,height=700,left=100,top=100,resizable=yes');";
            ClientScript.RegisterStartupScript(this.GetType(), "script", s, true);
        }

        /// <summary>
        /// Each tick reloads the whole outer grid, which rebinds every nested grid and so makes one
        /// nested procedure call per data row.
        /// </summary>
        protected void Timer_RefreshLiveData_Tick1(object sender, EventArgs e)
        {
            try
            {
                LoadGrid_For_SQL_AlwaysOnDashboard();
            }
            catch (Exception ex1)
            {
                var js = new System.Web.Script.Serialization.JavaScriptSerializer();
                string x_msg = js.Serialize(ex1.Message.ToString());
                string cstext3 = string.Format("alert({0});", x_msg);
                ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", cstext3, true);
            }
        }

        protected void ButtonHstry_SyncErr_Click(object sender, EventArgs e)
        {
            Response.Redirect("HighAvailability_AO_Hstry_Err.aspx");
        }

        protected void gvAO_DB_RPT_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            for (int i = 0; i < 10; i++)
            {
                // Copies the tenth cell's text into the eighth cell's tooltip. This also runs for
                // the header row. A row with fewer than ten cells throws, and the outer grid's
                // catch reports it.
                e.Row.Cells[7].ToolTip = string.Format(e.Row.Cells[9].Text.ToString()); // to display hover data for cell.
            }
        }
    }
}
