/*
 * Shows every recorded occurrence behind one alert group. The query string supplies a server,
 * category, severity and starting minute; Page_Load shows them in a context label and passes them
 * to BindDetail, which fills the grid from a table-valued function, newest first. As each grid row
 * is bound, gvDetail_RowDataBound styles the severity label and sets a tooltip on the row. Work
 * happens only on the first request, and postbacks keep what view state holds. Any exception
 * during loading is shown to the user as a browser alert.
 */
using System;
using System.Data;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data.SqlClient;
using System.Configuration;
using System.Web.Script.Serialization;

namespace MySQLBackupWebApp
{
    public partial class AlertDetail : System.Web.UI.Page
    {
        protected System.Web.UI.WebControls.Label lblRecordCount;
        protected System.Web.UI.WebControls.Label lblContext;
        protected System.Web.UI.WebControls.GridView gvDetail;
        
        /// <summary>
        /// Read on every use. A missing SQLPlanner_Compact_DB entry makes the indexer return null
        /// and the property throw, which lands in Page_Load's catch.
        /// </summary>
        private string ConnStr => ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                try
                {
                // Parameters from the URL
                string server = Request.QueryString["server"] ?? "";
                // Absent parameters become empty strings, so the query always receives a non-null
                // value.
                string category = Request.QueryString["category"] ?? "";
                string severity = Request.QueryString["severity"] ?? "";
                DateTime eventMinute;
                // The parse result is ignored. An absent or unreadable value leaves eventMinute at
                // DateTime.MinValue, and that value is both shown and sent to the query.
                DateTime.TryParse(Request.QueryString["eventMinute"] ?? "", out eventMinute);

                // The format stops at minutes and appends ':00', so 14:37 shows as '14:37:00'.
                // HtmlEncode keeps the query string values from being read as markup.
                lblContext.Text = Server.HtmlEncode($"{server} | {category} | {severity} | {eventMinute:yyyy-MM-dd HH:mm}:00");

                BindDetail(server, category, severity, eventMinute);
                }
                 catch ( Exception ex )
                {
                // Serializing the message produces a quoted JavaScript string literal with its
                // quotes and line breaks escaped, so it can sit directly inside alert(...).
                JavaScriptSerializer jss = new JavaScriptSerializer();
                var u = jss.Serialize(ex.Message.ToString());
                string myjscript = String.Format("alert({0});", u);
                ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", myjscript, true);
                }
                
            }

        }

        private void BindDetail(string server, string category, string severity,  DateTime eventMinute)
        {
          
          string sql = 
                @"
                SELECT ServerName,  ThresholdCategoryName, EventDateServer_EndTime, Warning_Or_Critical, CurrentUsageValue  
                FROM udf_win_server_alert_list_details( @ServerName,@Category,@Severity,@FromMinute  )
                ORDER BY  EventDateServer_EndTime DESC;";

            using (SqlConnection conn = new SqlConnection(ConnStr))
            using (SqlCommand cmd = new SqlCommand(sql, conn))
            using (SqlDataAdapter sda = new SqlDataAdapter(cmd))
            {
                // AddWithValue infers each parameter's type from its .NET value: the strings
                // become nvarchar and eventMinute becomes datetime.
                cmd.Parameters.AddWithValue("@ServerName", server);
                cmd.Parameters.AddWithValue("@Category", category);
                cmd.Parameters.AddWithValue("@Severity", severity ?? "");
                cmd.Parameters.AddWithValue("@FromMinute", eventMinute);

                DataTable dt = new DataTable();
                // Fill opens and closes the connection itself, so no explicit Open is needed.
                sda.Fill(dt);

                gvDetail.DataSource = dt;
                gvDetail.DataBind();
            
            // The count covers every row returned, not only the rows on the grid's current page.
            lblRecordCount.Text =  dt.Rows.Count.ToString() + " occurances";
            }
        }

        // Adding tooltips

        protected void gvDetail_RowDataBound(object sender, GridViewRowEventArgs e)
{
    // Header, footer and pager rows carry no data item, so only data rows are styled.
    if (e.Row.RowType == DataControlRowType.DataRow)
    {       
        //You need Label controls with appropriate classes.
        // Search for the Severity label and apply the right class.

        Label lblSeverity = (Label)e.Row.FindControl("lblSeverity");
        if (lblSeverity != null)
        {
            // Trim and ToUpper make the match ignore case and surrounding spaces, so ' warning '
            // gets severity-warning. Any value that is not listed gets the fallback classes.
            switch (lblSeverity.Text.Trim().ToUpper())
            {
                case "CRITICAL":
                    lblSeverity.CssClass = "severity-critical";
                    break;
                case "WARNING":
                    lblSeverity.CssClass = "severity-warning";
                    break;
                case "INFO":
                case "INFORMATION":
                    lblSeverity.CssClass = "severity-info";
                    break;
                default:
                    lblSeverity.CssClass = "label label-default"; // fallback
                    break;
       }
    }

        // Tooltip with details
        System.Data.DataRowView rowView = (System.Data.DataRowView)e.Row.DataItem;
        // DataItem is a DataRowView because the grid is bound to a DataTable. The three columns
        // named here must stay in BindDetail's SELECT list.
        if (rowView != null)
        { string tooltip =
                $"Event: {rowView["EventDateServer_EndTime"]}\n" +
                $"Severity: {rowView["Warning_Or_Critical"]}\n" +
                $"Details: {rowView["CurrentUsageValue"]}";
            
            e.Row.ToolTip = tooltip; // the ToolTip is applied to the entire TR element
        }
    }
}


    }
}
