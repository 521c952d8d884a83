/*
 * Shows a popup with details of one alert category. On first load it reads a grid row from Session
 * to get the category name, remedy and root cause. It then runs two stored procedures over the
 * same date window to fill a detail grid and a server dropdown. The window comes from Session:
 * either a day count ending today, or custom start and end dates. The category name is kept in
 * ViewState, quoted, so that a later dropdown postback can re-query the grid for the chosen
 * server's JobID. The export button renders the grid as HTML and sends it as an Excel download.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Drawing;
namespace MySQLBackupWebApp
{
    public partial class AnalyseSpecific_Alerts_AllServer_Popup : System.Web.UI.Page
    {
        /// <summary>
        /// Only the first request fills the page; postbacks rely on the stored category name. Any
        /// failure inside, including a missing Session value or a stored object that is not a
        /// GridViewRow, is shown in the browser as a JavaScript alert.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                if (Session["GridView_Alert_List"] != null)
                {
                    try
                    {
                        GridViewRow grdRow = Session["GridView_Alert_List"] as GridViewRow;                       
                        // The name is wrapped in single quotes for the heading, so Disk becomes
                        // 'Disk'. Both query methods trim the quotes off again before sending the
                        // name as a parameter.
                        this.ViewState["Alert_CategoryName"] = "'" + grdRow.Cells[0].Text + "'";

                        SpecificWaitTypeName.InnerText = this.ViewState["Alert_CategoryName"].ToString() + " Alert Details";
                        // Cells 2 and 3 of the stored row hold the remedy and root cause text;
                        // cell 1 is not read here.
                        TextBoxRemedy.Text = grdRow.Cells[2].Text.ToString();
                        TextBoxRootCause.Text = grdRow.Cells[3].Text.ToString();                       

                        GridPopulateSpecificServerAlertDetails(Session["JobID_AlertPopupRpt"].ToString(), this.ViewState["Alert_CategoryName"].ToString(), "", "");
                        DropDown_ServerList_ForSpecific_Alerts(Session["JobID_AlertPopupRpt"].ToString(), this.ViewState["Alert_CategoryName"].ToString(), "", "");

                    }
                    catch (Exception ex)
                    {                       
                        // Serializing the message yields a quoted, escaped JavaScript string
                        // literal, so quotes or line breaks in the message do not break the alert
                        // call.
                        System.Web.Script.Serialization.JavaScriptSerializer js = new System.Web.Script.Serialization.JavaScriptSerializer();
                        var sJSON = js.Serialize(ex.Message.ToString());
                        var chartScript = string.Format("alert({0});", sJSON);
                        ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", chartScript, true);
                        return;
                    }                   

                }                
            }
        }

        void GridPopulateSpecificServerAlertDetails(string _JobID,string Alert_CategoryName, string StartDate, string ToDate)
        {
            // With a day count of 7, @startDate is midnight seven days before today and @EndDate
            // is 23:59:59 today, which covers eight calendar dates. Any value other than Custom
            // Date that is not numeric makes the cast to int fail on the server.
            string qry = "declare @startDate datetime= dateadd(day, -cast(@Days as int), cast(getdate() as date)), " +
                       " @EndDate datetime =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ;" +
                       "exec [usp_alert_details_specific_report]  @JobID = @JobIDValue,@FromDate =@startDate,@ToDate = @EndDate , @Alert_CategoryName=@CategoryName";
            // Custom Date swaps in text that takes the range from @StDt and @EdDt. @Days is still
            // sent, but this text does not reference it.
            if (Session["sinceLastHowManyDay_AlertPopupRpt"].ToString() == "Custom Date")
            {
                qry = "declare @startDate datetime= @StDt, " +
                       " @EndDate datetime =@EdDt ; " +
                       "exec [usp_alert_details_specific_report]  @JobID = @JobIDValue ,@FromDate =@startDate,@ToDate = @EndDate ,  @Alert_CategoryName=@CategoryName";

            }
            using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                if (conn.State == ConnectionState.Closed)
                    conn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.CommandText = qry;
                // Allows 600 seconds, i.e. ten minutes, before the command times out.
                cmd.CommandTimeout = 600;
                cmd.Connection = conn;
                cmd.Parameters.AddWithValue("@Days", Session["sinceLastHowManyDay_AlertPopupRpt"].ToString());
                // Missing custom dates become empty strings so AddWithValue never receives null;
                // they are used only by the Custom Date text.
                cmd.Parameters.AddWithValue("@StDt", Session["StDt_AlertPopupRpt"]?.ToString() ?? "");
                cmd.Parameters.AddWithValue("@EdDt", Session["EdDt_AlertPopupRpt"]?.ToString() ?? "");
                cmd.Parameters.AddWithValue("@JobIDValue", _JobID);
                cmd.Parameters.AddWithValue("@CategoryName", Alert_CategoryName.Trim('\''));
                using (SqlDataAdapter sda = new SqlDataAdapter(cmd))
                {
                    DataSet ds = new DataSet();
                    sda.Fill(ds);
                    // If the procedure returns no result set, the grid keeps whatever it was bound
                    // to before.
                    if (ds.Tables.Count > 0)
                    {
                        GridView_Specific_Server_Alert_List.DataSource = ds.Tables[0];
                        GridView_Specific_Server_Alert_List.DataBind();
                    }
                }
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
            }                           
        }

        /// <summary>
        /// Uses the same date logic as the grid query, but calls the server-list procedure, which
        /// also takes the current user's ID from Session.
        /// </summary>
        void DropDown_ServerList_ForSpecific_Alerts(string _JobID, string Alert_CategoryName, string StartDate, string ToDate)
        {
            string qry = "declare @startDate datetime= dateadd(day, -cast(@Days as int), cast(getdate() as date)), " +
                     " @EndDate datetime =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ;" +
                     "exec [usp_alert_details_specific_report_serverList]  @JobID = @JobIDValue,@FromDate =@startDate,@ToDate = @EndDate , @Alert_CategoryName=@CategoryName, @UserID = @UserIDValue";
            if (Session["sinceLastHowManyDay_AlertPopupRpt"].ToString() == "Custom Date")
            {
                qry = "declare @startDate datetime= @StDt, " +
                       " @EndDate datetime =@EdDt ; " +
                       "exec [usp_alert_details_specific_report_serverList]  @JobID = @JobIDValue ,@FromDate =@startDate,@ToDate = @EndDate ,  @Alert_CategoryName=@CategoryName, @UserID = @UserIDValue";
            }
            using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                if (conn.State == ConnectionState.Closed)
                    conn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.CommandText = qry;
                cmd.CommandTimeout = 600;
                cmd.Connection = conn;
                cmd.Parameters.AddWithValue("@Days", Session["sinceLastHowManyDay_AlertPopupRpt"].ToString());
                cmd.Parameters.AddWithValue("@StDt", Session["StDt_AlertPopupRpt"]?.ToString() ?? "");
                cmd.Parameters.AddWithValue("@EdDt", Session["EdDt_AlertPopupRpt"]?.ToString() ?? "");
                cmd.Parameters.AddWithValue("@JobIDValue", _JobID);
                cmd.Parameters.AddWithValue("@CategoryName", Alert_CategoryName.Trim('\''));
                cmd.Parameters.AddWithValue("@UserIDValue", Session["_APP_User_ID"].ToString());
                using (SqlDataAdapter sda = new SqlDataAdapter(cmd))
                {
                    DataSet ds = new DataSet();
                    sda.Fill(ds);
                    if (ds.Tables.Count > 0)
                    {
                        // ToTable(true, ...) keeps only distinct ServerAddress and JobID pairs, so
                        // five alert rows from one server collapse to one item. Each item's value
                        // is the JobID that the grid query is later run with.
                        DropDownList_Choose_Server.DataSource = ds.Tables[0].DefaultView.ToTable(true, new string[] { "ServerAddress", "JobID" });
                        DropDownList_Choose_Server.DataTextField = "ServerAddress";
                        DropDownList_Choose_Server.DataValueField = "JobID";
                        DropDownList_Choose_Server.DataBind();
                    }
                }
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
            }
        }

        /// <summary>
        /// Re-queries the grid for the chosen server's JobID, reusing the category name from
        /// ViewState and the date window still held in Session. The dropdown itself is not rebound.
        /// </summary>
        protected void DropDownList_Choose_Server_SelectedIndexChanged(object sender, EventArgs e)
        {
            string _JobID= DropDownList_Choose_Server.SelectedItem.Value.ToString();
            GridPopulateSpecificServerAlertDetails(_JobID.ToString(), this.ViewState["Alert_CategoryName"].ToString(), "", "");
        }

        protected void GridView_Specific_Server_Alert_List_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            // Runs for every row type, header and footer included, turning each || separator into
            // two HTML line breaks.
            for (int a = 0; a < e.Row.Cells.Count; a++)
            {
                e.Row.Cells[a].Text = e.Row.Cells[a].Text.Replace("||", "<br/><br/> ");
            }
        }

        protected void ButtonExport_Excel_Click(object sender, EventArgs e)
        {
            Export_GRID_DATA_ToExcel();
        }

        /// <summary>
        /// Left empty so that rendering the GridView outside the page's form during export does not
        /// throw the standard server-form check exception.
        /// </summary>
        public override void VerifyRenderingInServerForm(Control control)
        {
            /* Confirms that an HtmlForm control is rendered for the
               specified ASP.NET server control at run time. */
        }

        /// <summary>
        /// Writes the grid as an HTML table under an Excel MIME type with an .xls name. The quoted
        /// category ends up in the filename, e.g. Historical_'Disk'_Alert_List.xls.
        /// </summary>
        private void Export_GRID_DATA_ToExcel()
        {
            Response.Clear();
            Response.Buffer = true;
            Response.AddHeader("content-disposition",
             "attachment;filename=Historical_" + this.ViewState["Alert_CategoryName"].ToString() + "_Alert_List.xls");
            Response.Charset = "";
            Response.ContentType = "application/vnd.ms-excel";
            using (StringWriter sw = new StringWriter())
            {
                HtmlTextWriter hw = new HtmlTextWriter(sw);

                //To Export all pages
                GridView_Specific_Server_Alert_List.AllowPaging = false;

                if (GridView_Specific_Server_Alert_List.HeaderRow != null)
                {
                    GridView_Specific_Server_Alert_List.HeaderRow.BackColor = Color.White;
                    foreach (TableCell cell in GridView_Specific_Server_Alert_List.HeaderRow.Cells)
                    {
                        cell.BackColor = GridView_Specific_Server_Alert_List.HeaderStyle.BackColor;
                    }
                }
                foreach (GridViewRow row in GridView_Specific_Server_Alert_List.Rows)
                {
                    row.BackColor = Color.White;
                    foreach (TableCell cell in row.Cells)
                    {
                        // Even RowIndex values (0, 2, ...) get the alternating color and odd ones
                        // get the normal color. The colors are copied onto each cell so they carry
                        // into the exported HTML.
                        if (row.RowIndex % 2 == 0)
                        {
                            cell.BackColor = GridView_Specific_Server_Alert_List.AlternatingRowStyle.BackColor;
                        }
                        else
                        {
                            cell.BackColor = GridView_Specific_Server_Alert_List.RowStyle.BackColor;
                        }
                        cell.CssClass = "textmode";
                    }
                }

                GridView_Specific_Server_Alert_List.RenderControl(hw);

                // This style block defines the textmode class that was set on each data cell
                // above.
                string style = @"<style> .textmode { } </style>";
                Response.Write(style);
                Response.Output.Write(sw.ToString());
                Response.Flush();
                // Ending the response stops the rest of the page from being rendered into the
                // download.
                Response.End();
            }
        }
    }
}
