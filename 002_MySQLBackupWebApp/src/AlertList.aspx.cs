/*
 * Lists alert groups over a chosen look-back window. BindGrid reads the day count, severity and
 * server filter from the form, and GetAggregatedAlerts queries a summary function and counts its
 * rows per server, category and severity. Search and paging both rebind from the current filter
 * values, and Search returns to the first page. Each bound row gets a link to AlertDetail.aspx
 * carrying the group's keys and the window start. Errors during binding appear as a browser alert.
 */
using System;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data.SqlClient;
using System.Configuration;
using System.Web.Script.Serialization;

namespace MySQLBackupWebApp
{
    public partial class AlertList : System.Web.UI.Page
    {
        protected System.Web.UI.WebControls.DropDownList ddlDays;
        protected System.Web.UI.WebControls.DropDownList ddlSeverity;
        protected System.Web.UI.WebControls.TextBox txtServer;
        protected System.Web.UI.WebControls.Button btnSearch;
        protected System.Web.UI.WebControls.Label lblInfo;
        protected System.Web.UI.WebControls.GridView gvAlerts;

        private string ConnStr => ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;


        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                // Only the first request queries the database. Later postbacks show the grid from
                // view state until Search or paging rebinds it.
                BindGrid();
            }
        }

        protected void btnSearch_Click(object sender, EventArgs e)
        {
            // Resets to page 0 so a narrower result is not asked for a page that no longer exists.
            gvAlerts.PageIndex = 0;
            BindGrid();
        }

        protected void gvAlerts_PageIndexChanging(object sender, GridViewPageEventArgs e)
        {
            // The grid does not page a manually assigned DataSource on its own, so the new index
            // must be set and the data bound again.
            gvAlerts.PageIndex = e.NewPageIndex;
            BindGrid();
        }

        private void BindGrid()
        {
            try
            {
            // int.Parse throws on a non-numeric value, which the catch below turns into an alert.
            // With 7 selected, fromDate is the current local time minus 7 days.
            int days = int.Parse(ddlDays.SelectedValue);
            DateTime fromDate = DateTime.Now.AddDays(-days);

            string severity = ddlSeverity.SelectedValue;
            string serverContains = txtServer.Text.Trim();

            DataTable dt = GetAggregatedAlerts(fromDate, severity, serverContains);

            gvAlerts.DataSource = dt;
            gvAlerts.DataBind();

            lblInfo.Text = $"From: {fromDate:yyyy-MM-dd HH:mm} | Total: {dt.Rows.Count}";
            }
             catch ( Exception ex )
            {
                JavaScriptSerializer jss = new JavaScriptSerializer();
                var u = jss.Serialize(ex.Message.ToString());
                string myjscript = String.Format("alert({0});", u);
                ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", myjscript, true);
            }

        }
        
        private DataTable GetAggregatedAlerts(DateTime fromDate, string severity, string serverContains)
{
    // The outer query counts the function's rows per server, category and severity, so Alert_Count
    // here is that row count. The inner Alert_Count column is selected but not summed.
    string sql = 
   @"SELECT ServerName, ThresholdCategoryName,   Warning_Or_Critical,Count(*) Alert_Count from (
                SELECT ServerName, ThresholdCategoryName, EventMinute, Warning_Or_Critical, Alert_Count
                FROM dbo.udf_win_server_alert_list_summary (@FromDate,@Severity,@ServerContains) ) a
                Group by ServerName, ThresholdCategoryName,  Warning_Or_Critical 
                ORDER BY ServerName ";

    using (SqlConnection conn = new SqlConnection(ConnStr))
    using (SqlCommand cmd = new SqlCommand(sql, conn))
    using (SqlDataAdapter sda = new SqlDataAdapter(cmd))
    {
        // Unlike AddWithValue, explicit types fix the parameters as datetime, varchar(20) and
        // varchar(100).
        cmd.Parameters.Add("@FromDate", SqlDbType.DateTime).Value = fromDate;
        cmd.Parameters.Add("@Severity", SqlDbType.VarChar, 20).Value = severity ?? "";
        cmd.Parameters.Add("@ServerContains", SqlDbType.VarChar, 100).Value = serverContains ?? "";

        DataTable dt = new DataTable();
        sda.Fill(dt);
        return dt;
    }
}
        
        
        protected void gvAlerts_RowDataBound(object sender, GridViewRowEventArgs e)
{
    if (e.Row.RowType == DataControlRowType.DataRow)
    {
        HyperLink lnk = (HyperLink)e.Row.FindControl("lnkDetail");

        // Key columns (names must match the vw SELECT, without aliases)
        string server = DataBinder.Eval(e.Row.DataItem, "ServerName")?.ToString();
        string category = DataBinder.Eval(e.Row.DataItem, "ThresholdCategoryName")?.ToString();
        string severity = DataBinder.Eval(e.Row.DataItem, "Warning_Or_Critical")?.ToString();

        // The window start is recomputed from DateTime.Now for every row, so it can differ
        // slightly from the time BindGrid showed. It is the start of the window, not the alert's
        // own minute, and AlertDetail sends it as @FromMinute.
        int days = int.Parse(ddlDays.SelectedValue);
        DateTime fromDate = DateTime.Now.AddDays(-days);
        
        // Each value is URL-encoded so that spaces or '&' in a name do not break the query string.
        // The seconds format is one that DateTime.TryParse on the detail page reads back.
        string url =
            "~/AlertDetail.aspx?server=" + HttpUtility.UrlEncode(server) +
            "&category=" + HttpUtility.UrlEncode(category) +
            "&severity=" + HttpUtility.UrlEncode(severity) +
            "&eventMinute=" + HttpUtility.UrlEncode(fromDate.ToString("yyyy-MM-dd HH:mm:ss"));

        lnk.NavigateUrl = url;
    }
}
        
        
    }
}
