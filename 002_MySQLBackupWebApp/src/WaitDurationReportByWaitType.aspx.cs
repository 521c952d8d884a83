/*
 * Shows the detail popup for one database and its wait types, taken from a summary grid row that
 * the parent page left in session. The first load runs the same stored procedure three times with
 * different report types. Two results feed the hourly-trend and by-application datasets of a local
 * RDLC report, and the third fills a paged grid of query-level wait details. Paging and Excel
 * export reuse the grid helper, reading back the quoted names the first load saved in ViewState. A
 * shared helper adds all parameters and strips those quotes before the values reach SQL.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.Reporting.WebForms;
using System.IO;
using System.Drawing;

namespace MySQLBackupWebApp
{
    public partial class WaitDurationReportByWaitType : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {

            // Check if redirected from the parent page
            if (!IsPostBack)
            {
                // Any failure while loading, such as a missing session key or a SQL error, ends as
                // a browser alert rather than an error page.
                try
                {


                    // Without the session row the page loads with nothing filled in.
                    if (Session["GridView_OVERALL_WAIT_DB_LVL"] != null)
                    {
                        // Get the summary row
                        GridViewRow summaryRow = Session["GridView_OVERALL_WAIT_DB_LVL"] as GridViewRow;

                        // Extracting the values from the GridViewRow (e.g., for dbname, waittype, etc.)
                        String dbname = "'" + summaryRow.Cells[0].Text + "'";  // Adjust cell index as needed
                        String waittypes = "'" + summaryRow.Cells[1].Text + "'";  // Adjust cell index as needed

                        // Paging and export read these quoted values back later, so they must be
                        // set on the first load. Unquote removes the quotes before every query.
                        ViewState["dbname"] = dbname.ToString();
                        ViewState["waittypes"] = waittypes.ToString();
                        SpecificWaitTypeName.InnerText = waittypes.ToString() + " Wait Details";
                        String connStr = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
                        // This value must be in session, or ToString throws and the catch below
                        // shows the alert.
                        string sinceLastHowManyDay = Session["sinceLastHowManyDay_WaitPopupRpt"].ToString();
                        using (SqlConnection conn = new SqlConnection(connStr))
                        {
                            if (conn.State == System.Data.ConnectionState.Closed)
                            {
                                conn.Open();
                            }
                            // The rolling range starts at midnight of today minus @SinceDays days
                            // and ends today at 23:59:59. With "1" it runs from midnight yesterday
                            // to the last second of today.
                            String qry = "declare @startDate datetime= dateadd(day, -cast(@SinceDays as int), cast(getdate() as date)), @EndDate datetime" +
                              " =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ; exec [usp_wait_analysis_data] " +
                              " @JobID = @JobIDValue ,@FromDate =@startDate,@ToDate = @EndDate " +
                              " ,@DBNAME = @DBNameValue,@WaitTypeNames = @WaitTypeNamesValue , @RptType='SINGLE_DB_WAITTYPE_TREND_POPUP_HOURLY' ";
                            // Same batch and parameters as qry, differing only in the report type.
                            // It is bound to conn, which is already open, so Fill runs it there
                            // and leaves the connection open.
                            SqlCommand _cmdOne = new SqlCommand("declare @startDate datetime= dateadd(day, -cast(@SinceDays as int), cast(getdate() as date)), @EndDate datetime" +
                              " =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ; exec [usp_wait_analysis_data] " +
                              " @JobID = @JobIDValue ,@FromDate =@startDate,@ToDate = @EndDate " +
                              " ,@DBNAME = @DBNameValue,@WaitTypeNames = @WaitTypeNamesValue , @RptType='SINGLE_DB_WAITTYPE_BY_APPLICATION' ", conn);

                            // Custom mode replaces both commands, so each takes its dates from
                            // session strings instead of the rolling formula.
                            if (sinceLastHowManyDay == "Custom Date")
                            {
                                qry = "declare @startDate datetime= @StartDateValue, @EndDate datetime" +
                                           " =@EndDateValue ;  exec [usp_wait_analysis_data] " +
                                            " @JobID = @JobIDValue ,@FromDate =@startDate,@ToDate = @EndDate " +
                                        " ,@DBNAME = @DBNameValue,@WaitTypeNames = @WaitTypeNamesValue , @RptType='SINGLE_DB_WAITTYPE_TREND_POPUP_HOURLY' ";
                                _cmdOne = new SqlCommand("declare @startDate datetime= @StartDateValue, @EndDate datetime" +
                                           " =@EndDateValue ;  exec [usp_wait_analysis_data] " +
                                            " @JobID = @JobIDValue ,@FromDate =@startDate,@ToDate = @EndDate " +
                                        " ,@DBNAME = @DBNameValue,@WaitTypeNames = @WaitTypeNamesValue , @RptType='SINGLE_DB_WAITTYPE_BY_APPLICATION' ", conn);

                            }

                            ReportViewer_Hourly_WaitDuration.LocalReport.Refresh();
                            ReportViewer_Hourly_WaitDuration.ProcessingMode = Microsoft.Reporting.WebForms.ProcessingMode.Local;
                            ReportViewer_Hourly_WaitDuration.AsyncRendering = false;
                            ReportViewer_Hourly_WaitDuration.LocalReport.ReportPath = Server.MapPath(@"~/Reports/Rpt_SINGLE_DB_WAIT_TREND_Analysis.rdlc");

                            DataSetAlertReports dsdataset = new DataSetAlertReports();
                            // For the first fill this adapter opens and closes its own connection
                            // built from connStr. After SelectCommand is swapped it runs _cmdOne
                            // on conn instead.
                            SqlDataAdapter da = new SqlDataAdapter(qry, connStr);
                            // Parameters are added only once the command text is final, so the
                            // rolling and custom versions receive the same set.
                            AddWaitQueryParameters(da.SelectCommand, Session["JobID_WaitPopupRpt"].ToString(), sinceLastHowManyDay, dbname, waittypes);
                            da.Fill(dsdataset, "tbl_SINGLE_DB_WAITTYPE_TREND_POPUP_HOURLY");
                            AddWaitQueryParameters(_cmdOne, Session["JobID_WaitPopupRpt"].ToString(), sinceLastHowManyDay, dbname, waittypes);
                            da.SelectCommand = _cmdOne;
                            // Passing the typed table object loads the by-application rows into
                            // that existing table rather than into a new one.
                            da.Fill(dsdataset.Tables["tbl_SINGLE_DB_WAITTYPE_BY_APPLICATION"]);
                            // Both tables are filled by now, so the connection is released before
                            // the report sources are set up.
                            conn.Dispose();
                            conn.Close();
                            ReportDataSource source = new ReportDataSource("DS_SINGLE_DB_WAIT_TREND_Analysis", dsdataset.Tables["tbl_SINGLE_DB_WAITTYPE_TREND_POPUP_HOURLY"]);
                            ReportDataSource source1 = new ReportDataSource("DS_SINGLE_DB_WAITTYPE_BY_APPLICATION", dsdataset.Tables["tbl_SINGLE_DB_WAITTYPE_BY_APPLICATION"]);
                            // Clearing leaves exactly these two sources. Each name must match a
                            // dataset declared in the RDLC.
                            ReportViewer_Hourly_WaitDuration.LocalReport.DataSources.Clear();
                            ReportViewer_Hourly_WaitDuration.LocalReport.DataSources.Add(source);
                            ReportViewer_Hourly_WaitDuration.LocalReport.DataSources.Add(source1);
                            if (conn.State == System.Data.ConnectionState.Open)
                            {
                                conn.Dispose();
                                conn.Close();
                            }
                        }
                        // The grid query runs after the using block on its own connection. It
                        // receives the quoted names, which AddWaitQueryParameters unquotes.
                        GridPopulateForWaitBy_Qry_threadWise(Session["JobID_WaitPopupRpt"].ToString(), sinceLastHowManyDay, dbname.ToString(), waittypes.ToString());
                    }


                }
                catch (Exception ex)
                {
                    // Serialize turns the message into a quoted, escaped JavaScript string
                    // literal, so quotes or line breaks in it cannot break the alert call.
                    String message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(ex.Message.ToString());
                    String script = string.Format("alert({0});", message);
                    // Registering the block makes the alert run once the page reaches the browser.
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                }
            }
        }

        

        /// <summary>
        /// Paging reruns the full query because the grid's data source is not kept between
        /// requests. It uses the names saved in ViewState on the first load and the date settings
        /// still held in session.
        /// </summary>
        protected void GridView_Waits_Qry_ThreadWise_PageIndexChanging(Object sender, GridViewPageEventArgs e)
        {
            GridView_Waits_Qry_ThreadWise.PageIndex = e.NewPageIndex;
           
                GridPopulateForWaitBy_Qry_threadWise(Session["JobID_WaitPopupRpt"].ToString(), Session["sinceLastHowManyDay_WaitPopupRpt"].ToString(),
                   this.ViewState["dbname"].ToString(), this.ViewState["waittypes"].ToString());
        }

        /// <summary>
        /// Runs the QRY_LVL_GRANULAR_WAIT_DETAILS report under the same date rules as the page load
        /// and binds its first result set to the grid. Callers may pass the names quoted or bare,
        /// since AddWaitQueryParameters unquotes them.
        /// </summary>
        private void GridPopulateForWaitBy_Qry_threadWise(String JobID, String sinceLastHowManyDay, String database_names, String wait_types)
        {
            // Query ID and wait types based on the user's selection
            string qimdQuery = "declare @startDate datetime= dateadd(day, -cast(@SinceDays as int), cast(getdate() as date)), "
                        + "@EndDate datetime =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ;"
                        + "exec [usp_wait_analysis_data]  @JobID = @JobIDValue ,@FromDate =@startDate,@ToDate = @EndDate "
                        + ",@DBNAME = @DBNameValue,@WaitTypeNames = @WaitTypeNamesValue , @RptType='QRY_LVL_GRANULAR_WAIT_DETAILS' ";

            if (sinceLastHowManyDay == "Custom Date")
            {
                qimdQuery = "declare @startDate datetime= @StartDateValue, @EndDate datetime"
                        + " =@EndDateValue ; exec [usp_wait_analysis_data]  @JobID = @JobIDValue "
                        + ",@FromDate =@startDate,@ToDate = @EndDate ,@DBNAME = @DBNameValue,@WaitTypeNames = @WaitTypeNamesValue , @RptType='QRY_LVL_GRANULAR_WAIT_DETAILS' ";
            }
           
            // Create a DataSet to hold the resulting data
            using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                if (conn.State == System.Data.ConnectionState.Closed)
                {
                    conn.Open();
                }
                SqlCommand cmd = new SqlCommand();
                cmd.CommandText = qimdQuery;
                // 600 seconds is ten minutes, against the 30-second default.
                cmd.CommandTimeout = 600;
                cmd.Connection = conn;  // Use the connection created above
                AddWaitQueryParameters(cmd, JobID, sinceLastHowManyDay, database_names, wait_types);

                // Use SqlDataAdapter to fill the DataSet
                using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                {
                    DataSet dt = new DataSet();
                    da.Fill(dt);
                    // If the procedure returns no result set, the grid is not rebound and keeps
                    // whatever it showed before.
                    if (dt.Tables.Count > 0)
                    {
                        // Bind the first table to the grid
                        GridView_Waits_Qry_ThreadWise.DataSource = dt.Tables[0];
                        GridView_Waits_Qry_ThreadWise.DataBind();
                    }
                }
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
            }
        }

        /// <summary>
        /// Adds the full parameter set to any command on this page; the date parameters of the mode
        /// not in use are present but unreferenced. The job ID comes from the caller, while the
        /// custom dates always come from session, with empty strings for missing ones.
        /// </summary>
        private void AddWaitQueryParameters(SqlCommand cmd, String JobID, String sinceLastHowManyDay, String database_names, String wait_types)
        {
            cmd.Parameters.AddWithValue("@SinceDays", sinceLastHowManyDay);
            cmd.Parameters.AddWithValue("@StartDateValue", Session["StDt_WaitPopupRpt"]?.ToString() ?? "");
            cmd.Parameters.AddWithValue("@EndDateValue", Session["EdDt_WaitPopupRpt"]?.ToString() ?? "");
            cmd.Parameters.AddWithValue("@JobIDValue", JobID);
            cmd.Parameters.AddWithValue("@DBNameValue", Unquote(database_names));
            cmd.Parameters.AddWithValue("@WaitTypeNamesValue", Unquote(wait_types));
        }

        /// <summary>
        /// Strips exactly one leading and one trailing single quote when both are present.
        /// "'tempdb'" becomes "tempdb" and "''" becomes an empty string, while "'" alone, "abc" or
        /// null come back unchanged.
        /// </summary>
        private static String Unquote(String value)
        {
            if (value != null && value.Length >= 2 && value.StartsWith("'") && value.EndsWith("'"))
            {
                return value.Substring(1, value.Length - 2);
            }
            return value;
        }

        protected void ButtonExport_Excel_Click(object sender, EventArgs e)
        {
            ExportWait_threadLvl_ToExcel();
        }

        /// <summary>
        /// Left empty so RenderControl can write the grid into the export writer without the
        /// server-form check, which would otherwise throw.
        /// </summary>
        public override void VerifyRenderingInServerForm(Control control) { }
        /// <summary>
        /// Sends the grid as an HTML table under an .xls file name with the Excel content type, so
        /// Excel opens the markup as a sheet.
        /// </summary>
        private void ExportWait_threadLvl_ToExcel()
        {
            // Clearing first keeps buffered page markup out of the download.
            Response.Clear();
            Response.Buffer = true;

            // Clear existing content and set content type

            Response.AddHeader("content-disposition",
             "attachment;filename=Waits_Analysis_Query_Thread_Wise_Export.xls");
            Response.Charset = "";
            Response.ContentType = "application/vnd.ms-excel";
            using (StringWriter sw = new StringWriter())
            {
                HtmlTextWriter hw = new HtmlTextWriter(sw);
                // With paging off, the rebind on the next line returns every row rather than just
                // the current page.
                GridView_Waits_Qry_ThreadWise.AllowPaging = false;
                GridPopulateForWaitBy_Qry_threadWise(Session["JobID_WaitPopupRpt"].ToString(), Session["sinceLastHowManyDay_WaitPopupRpt"].ToString(), this.ViewState["dbname"].ToString(), this.ViewState["waittypes"].ToString());
                // Change the header row background color
                if (GridView_Waits_Qry_ThreadWise.HeaderRow != null)
                {
                    // Colors are set on each cell so they are written as inline styles in the
                    // rendered table.
                    GridView_Waits_Qry_ThreadWise.HeaderRow.BackColor = Color.White;
                    // Change the header row's cells background color
                    foreach (TableCell cell in GridView_Waits_Qry_ThreadWise.HeaderRow.Cells)
                    {
                        // Set background color for the header cells
                        cell.BackColor = GridView_Waits_Qry_ThreadWise.HeaderStyle.BackColor; // Match the header row style
                    }
                }
                foreach (GridViewRow row in GridView_Waits_Qry_ThreadWise.Rows)
                {
                    // Reset very row color
                    row.BackColor = Color.White;
                    // Rows with an even RowIndex get the AlternatingRowStyle color and odd ones
                    // get RowStyle. Row 0 therefore takes the alternating color and row 1 the
                    // normal one.
                    foreach (TableCell cell in row.Cells)
                    {
                        //check if row is an odd or even
                        if (row.RowIndex % 2 == 0)
                        {
                            // Apply the AlternatingRowStyle explicitly
                            cell.BackColor = GridView_Waits_Qry_ThreadWise.AlternatingRowStyle.BackColor;
                        }
                        else
                        {
                            // Apply the RowStyle explicitly
                            cell.BackColor = GridView_Waits_Qry_ThreadWise.RowStyle.BackColor;
                        }
                        // Each data cell gets the textmode class, which the style block written
                        // below declares with an empty rule.
                        cell.CssClass = "textmode";
                    }
                }
                GridView_Waits_Qry_ThreadWise.RenderControl(hw);
                string style = @"<style> .textmode { } </style>";
                // The style block is written before the table markup.
                Response.Write(style);
                Response.Output.Write(sw.ToString());
                Response.Flush();
                // Response.End stops the rest of the page from running, so only the style block
                // and the table reach the file.
                Response.End();
            }
        }
    }
}
