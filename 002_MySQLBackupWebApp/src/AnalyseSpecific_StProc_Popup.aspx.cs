/*
 * Fills a popup report with the trend of one stored procedure, picked from a summary grid row that
 * an earlier page left in session. On the first load only, it reads the database, schema and
 * procedure names from that row and works out a date range from session settings. A
 * stored-procedure call then fills one table of a typed dataset. That table becomes the single
 * data source of a local RDLC report shown in the viewer.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.Reporting.WebForms;

namespace MySQLBackupWebApp
{
    public partial class AnalyseSpecific_StProc_Popup : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // Postbacks skip the whole body, so the report is built only once. Without the session
            // row nothing is loaded at all.
            if (!IsPostBack && Session["GridView_SP_LVL_TREND_RPT"] != null)
            {
                // Get the summary row
                GridViewRow summaryRow = Session["GridView_SP_LVL_TREND_RPT"] as GridViewRow;

                // Extracting the values from the GridViewRow (e.g., for dbname, waittype, etc.)
                String dbname = "'" + summaryRow.Cells[0].Text + "'";  // Adjust cell index as needed
                String schemaname = "'" + summaryRow.Cells[1].Text + "'";  // Adjust cell index as needed
                String ProcedureName = "'" + summaryRow.Cells[2].Text + "'";  // Adjust cell index as needed
                // The ViewState copies keep the surrounding single quotes, while the query
                // parameters below use the raw cell text. The schema name is stored under the
                // "waittypes" key.
                ViewState["dbname"] = dbname.ToString();
                ViewState["waittypes"] = schemaname.ToString();
                // The heading shows the quoted name, for example 'usp_x' Procedure Trend.
                SpecificWaitTypeName.InnerText = ProcedureName.ToString() + " Procedure Trend";
                string connStr = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
                // This session value must be set or ToString throws. It holds either a day count
                // as text or the literal "Custom Date".
                string sinceLastHowManyDay = Session["sinceLastHowManyDay_WaitPopupRpt"].ToString();
                using (SqlConnection conn = new SqlConnection(connStr))
                {
                    if (conn.State == System.Data.ConnectionState.Closed)
                    {
                        conn.Open();
                    }
                    // The rolling range starts at midnight of today minus @SinceDays days and ends
                    // today at 23:59:59. With "7" it covers the seven days before today plus all
                    // of today.
                    String qry = "declare @startDate datetime= dateadd(day, -cast(@SinceDays as int), cast(getdate() as date)), @EndDate datetime" +
                      " =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ; exec [usp_get_expensive_sp] " +
                      " @JobID = @JobIDValue,@DBNAME=@DBNameValue,@FromDate =@startDate,@ToDate = @EndDate " +
                      " ,@RptType = 'SPECIFIC_SP_TREND_POPUP',@SPNAME = @SPNameValue,@SchemaName=@SchemaNameValue ";

                    // The custom range takes its start and end straight from session strings,
                    // which SQL Server converts to datetime. @SinceDays is still sent but no
                    // longer referenced, so its non-numeric text is never cast.
                    if (sinceLastHowManyDay == "Custom Date")
                    {
                        qry = "declare @startDate datetime= @StartDateValue, @EndDate datetime" +
                                   " =@EndDateValue ; exec usp_get_expensive_sp " +
                                    " @JobID = @JobIDValue,@DBNAME=@DBNameValue,@FromDate =@startDate,@ToDate = @EndDate" +
                                    ",@RptType = 'SPECIFIC_SP_TREND_POPUP',@SPNAME = @SPNameValue,@SchemaName=@SchemaNameValue ";
                    }

                    ReportViewer_SpecificStProc_Trend.LocalReport.Refresh();
                    ReportViewer_SpecificStProc_Trend.ProcessingMode = Microsoft.Reporting.WebForms.ProcessingMode.Local;
                    ReportViewer_SpecificStProc_Trend.AsyncRendering = false;
                    ReportViewer_SpecificStProc_Trend.LocalReport.ReportPath = Server.MapPath(@"~/Reports/Rpt_SP_Specific_Trend_Details_Popup.rdlc");

                    DataSetAlertReports dsdataset = new DataSetAlertReports();
                    // The adapter builds its own connection from connStr, and Fill opens and
                    // closes that connection by itself. It is separate from the connection opened
                    // above.
                    SqlDataAdapter da = new SqlDataAdapter(qry, connStr);
                    da.SelectCommand.Parameters.AddWithValue("@SinceDays", sinceLastHowManyDay);
                    // Missing custom dates fall back to empty strings, so AddWithValue never
                    // receives null. Every parameter is added in both modes, and the batch simply
                    // ignores the ones its text does not reference.
                    da.SelectCommand.Parameters.AddWithValue("@StartDateValue", Session["StDt_WaitPopupRpt"]?.ToString() ?? "");
                    da.SelectCommand.Parameters.AddWithValue("@EndDateValue", Session["EdDt_WaitPopupRpt"]?.ToString() ?? "");
                    da.SelectCommand.Parameters.AddWithValue("@JobIDValue", Session["JobID_WaitPopupRpt"].ToString());
                    da.SelectCommand.Parameters.AddWithValue("@DBNameValue", summaryRow.Cells[0].Text);
                    da.SelectCommand.Parameters.AddWithValue("@SPNameValue", summaryRow.Cells[2].Text);
                    da.SelectCommand.Parameters.AddWithValue("@SchemaNameValue", summaryRow.Cells[1].Text);
                    // The table name must match a table of the typed dataset. The source name on
                    // the next line must match the dataset declared in the RDLC for the report to
                    // bind these rows.
                    da.Fill(dsdataset, "tbl_EXP_SP_OVERALL_BY_ELAPSETIME");
                    ReportDataSource source = new ReportDataSource("DS_Exp_SP_Trend_BY_CPU_Elapse", dsdataset.Tables["tbl_EXP_SP_OVERALL_BY_ELAPSETIME"]);
                    // Clearing first leaves exactly one data source, even if the viewer still held
                    // an earlier one.
                    ReportViewer_SpecificStProc_Trend.LocalReport.DataSources.Clear();
                    ReportViewer_SpecificStProc_Trend.LocalReport.DataSources.Add(source);

                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Dispose();
                        conn.Close();
                    }
                }
            }
        }
    }
}
