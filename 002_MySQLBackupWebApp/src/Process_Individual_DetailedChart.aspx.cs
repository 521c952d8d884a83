/*
 * Shows one process's resource usage over time in a local ReportViewer report. On first load, it
 * takes a grid row left in session and copies the server and process names from its cells back
 * into session. It then runs a stored procedure with the process name, server GUID, focus category
 * and date range from session, and binds the result to the RDLC report. Any error, including
 * missing session values, reaches the user as a JavaScript alert.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Web.Script.Serialization;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.Reporting.WebForms;


namespace MySQLBackupWebApp
{
    public partial class Process_Individual_DetailedChart : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                try
                {
                    // If the session entry is missing, row is null and the cell access throws into
                    // the catch below; cells 1 and 3 supply the server and process names.
                    GridViewRow row = Session["gridview_row_cpu_memory_net"] as GridViewRow;

                    Session["ServerName"] = row.Cells[1].Text;

                    Session["ProcessName"] = row.Cells[3].Text;


                    Chart_Get_Individual_Process_Resource_Usage();

                }
                catch (Exception ex)
                {
                    // JavaScriptSerializer turns the message into a quoted, escaped JavaScript
                    // string literal, so quotes or line breaks in it don't break the alert call.
                    string message = new JavaScriptSerializer().Serialize("Error - " + ex.Message.ToString());
                    string script = string.Format("alert({0});", message);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                }
            }
        }
       

      

        private void Chart_Get_Individual_Process_Resource_Usage()
        {
            try
            {

                // Get session values
                string _processName = Session["ProcessName"]?.ToString();
                // ServerGuid_Individual, Category_Focused, StartDate and EndDate must already be
                // in session; the two DateTime casts throw if their entries are missing.
                string _serverGuid = Session["ServerGuid_Individual"]?.ToString();
                string _serverName = Session["ServerName"]?.ToString();
                string _category = Session["Category_Focused"]?.ToString();
                DateTime _startDate = (DateTime)Session["StartDate"];
                DateTime _endDate = (DateTime)Session["EndDate"];

                // Format dates
                string StartDate = _startDate.ToString("yyyy-MM-ddTHH:mm:ss");
                // ISO 8601 text with a T separator, which SQL Server converts to DATETIME the same
                // way whatever the session's language or date format settings.
                string EndDate = _endDate.ToString("yyyy-MM-ddTHH:mm:ss");

                // The batch turns the varchar parameters into DATETIME variables on the server and
                // then passes those to the procedure.
                string sqlStatement = @"
                DECLARE @sdate DATETIME = @StartDateText
                DECLARE @edate DATETIME = @EndDateText

                EXEC usp_GetProcessAnalysis_Process_Individual_Resource_usage
                @StartDate = @sdate,
                @EndDate = @edate,
                @ServerGuid = @ServerGuid ,
                @Category_Focused = @Category_Focused,
                @ProcessName = @ProcessName ";


                string con = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

                using (SqlConnection sqlCon = new SqlConnection(con))
                {
                    if (sqlCon.State == System.Data.ConnectionState.Closed)
                    {
                        sqlCon.Open();

                    }

                    ReportViewer_get_process_Resource_Usage.LocalReport.Refresh();
                    ReportViewer_get_process_Resource_Usage.ProcessingMode = ProcessingMode.Local;
                    ReportViewer_get_process_Resource_Usage.AsyncRendering = true;
                    ReportViewer_get_process_Resource_Usage.LocalReport.ReportPath = Server.MapPath("~/Reports/Rpt_Srvr_Process_Individual_Resource_usage.rdlc");


                    DataSetAlertReports dset_Process_Individual_Resource_usage = new DataSetAlertReports();

                    // Built from the connection string rather than a connection, so Fill opens and
                    // closes its own connection. The rows land in table
                    // tbl_Process_Individual_Resource_usage of the typed DataSetAlertReports.
                    SqlDataAdapter Daset_Srvr_DataPull_setings = new SqlDataAdapter(sqlStatement, con);

                    Daset_Srvr_DataPull_setings.SelectCommand.Parameters.Add("@StartDateText", SqlDbType.VarChar, 30).Value = StartDate;
                    Daset_Srvr_DataPull_setings.SelectCommand.Parameters.Add("@EndDateText", SqlDbType.VarChar, 30).Value = EndDate;
                    // Null session values are sent as empty strings, not DBNull.
                    Daset_Srvr_DataPull_setings.SelectCommand.Parameters.Add("@ServerGuid", SqlDbType.NVarChar, 100).Value = _serverGuid ?? string.Empty;
                    Daset_Srvr_DataPull_setings.SelectCommand.Parameters.Add("@Category_Focused", SqlDbType.VarChar, 100).Value = _category ?? string.Empty;
                    Daset_Srvr_DataPull_setings.SelectCommand.Parameters.Add("@ProcessName", SqlDbType.VarChar, 500).Value = _processName ?? string.Empty;

                    Daset_Srvr_DataPull_setings.Fill(dset_Process_Individual_Resource_usage, "tbl_Process_Individual_Resource_usage");

                    // The name DataSetAlertReports must match the dataset name the RDLC report
                    // binds to.
                    ReportDataSource ds_dset_get_get_Srvrs_databases_by_SpaceUsed = new ReportDataSource("DataSetAlertReports", dset_Process_Individual_Resource_usage.Tables["tbl_Process_Individual_Resource_usage"]);

                    // Clearing first leaves this one source as the only one bound to the report.
                    ReportViewer_get_process_Resource_Usage.LocalReport.DataSources.Clear();

                    ReportViewer_get_process_Resource_Usage.LocalReport.DataSources.Add(ds_dset_get_get_Srvrs_databases_by_SpaceUsed);

                    sqlCon.Dispose();
                    sqlCon.Close();

                }
                // The title is set only after the report binds; on any failure, the catch runs
                // instead and the title stays unchanged.
                this.Title = "Process Resource Usage - " + _processName + " on " + _serverName;
             

            }
            catch (Exception ex)
            {
                // More specific error message
                string errorMessage = $"Error loading chart: {ex.Message}\n\nSessionState Values:\n" +
                                    $"ProcessName: {Session["ProcessName"]}\n" +
                                    $"ServerGuid: {Session["ServerGuid_Individual"]}\n" +
                                    $"StartDate: {Session["StartDate"]}\n" +
                                    $"EndDate: {Session["EndDate"]}\n" +
                                    $"Category: {Session["Category_Focused"]}";

                string message = new JavaScriptSerializer().Serialize(errorMessage);
                string script = string.Format("alert({0});", message);
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
            }
        }

    }
}
