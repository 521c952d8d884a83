/*
 * Renders a dashboard page of five local Report Viewer reports for one monitored job: CPU, RAM,
 * drive space, server connectivity and SQL Server error log. On first load, Page_Load fills the
 * server drop-down through get_AlertServer_List and takes a job ID from session, or else the first
 * listed job. It then fills all five reports for one day with only rows whose Dismiss flag is 0.
 * The submit button reruns the same five report methods with the selected job, day range and
 * dismiss choice. Each report method runs its own query into a named table of a
 * DataSetAlertReports instance and binds that table as its viewer's local data source.
 */
using System;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlTypes;
using System.Data.SqlClient;
using System.Data.SqlServerCe;
using Microsoft.Win32.TaskScheduler;
using Microsoft.Reporting.WebForms;


namespace MySQLBackupWebApp
{
    /// <summary>
    /// Keeps no state of its own between requests; the job, day range and dismiss choice pass as
    /// arguments from the two entry points to the five report methods.
    /// </summary>
    public class WebForm1 : System.Web.UI.Page
    {
        protected System.Web.UI.WebControls.Label Label1;
        protected System.Web.UI.WebControls.DropDownList DropDownListAlertServer;
        protected System.Web.UI.WebControls.Label Label2;
        protected System.Web.UI.WebControls.DropDownList DropDownListDashboardSinceLastNDays;
        protected System.Web.UI.WebControls.Label Label3;
        protected System.Web.UI.WebControls.CheckBox CheckBoxShowDismissData;
        protected System.Web.UI.WebControls.Button ButtonAlertReportSubmit;
        /// <summary>
        /// Each viewer is filled by exactly one Chart_Get method below and renders an .rdlc report
        /// from ~/Reports in local processing mode.
        /// </summary>
        protected ReportViewer ReportViewerServerConnectivity;
        protected ReportViewer ReportViewerServerError_Log;
        protected ReportViewer ReportViewerCPU_Log;
        protected ReportViewer ReportViewerRAM_Log;
        protected ReportViewer ReportViewerDriveSize_Log;

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                // This code will be executed only first time when page loads
                String JobID = "";

                // This first call binds the server drop-down and returns the earliest-created job,
                // or an empty string when there is none; if it throws, JobID stays empty and the
                // session lookup below still runs.
                try
                {
                    JobID = get_AlertServer_List();
                }
                catch(Exception)
                { 
                }

                try
                {
                    // When no JobID is stored in session, the indexer returns null and ToString
                    // throws, so control reaches the catch branch, which reloads the list and uses
                    // its first job; a stored empty string takes the first branch instead.
                    if (String.IsNullOrEmpty(Session["JobID"].ToString()))
                    {
                        JobID = get_AlertServer_List();
                    }
                    else
                    {
                        // A job stored in session overrides the first listed job, but nothing here
                        // moves the drop-down selection to match it.
                        JobID = Session["JobID"].ToString();
                    }
                }
                catch
                {
                    JobID = get_AlertServer_List();
                }

                // With no job found, none of the viewers gets a data source.
                if (String.IsNullOrEmpty(JobID) == false)
                {
                    // The value is spliced into an SQL IN list, so it carries its own quotes:
                    // "'0'" yields Dismiss in ('0'), keeping only rows whose flag is 0.
                    string showDimissedData = "'0'";

                    Chart_Get_CPU_Usage_Log(JobID, 1, showDimissedData);

                    Chart_Get_RAM_Usage_Log(JobID, 1, showDimissedData);

                    Chart_Get_Drive_Usage_Log(JobID, 1, showDimissedData);

                    Chart_Get_ServerConnectivity_Fail_Log(JobID, 1, showDimissedData);

                    Chart_Get_Server_Error_Log(JobID, 1, showDimissedData);
                }
            }
        }


        protected void ButtonAlertReportSubmit_Click(object sender, EventArgs e)
        {
            string JobID = DropDownListAlertServer.SelectedValue.ToString();

            // Convert.ToInt32 parses the drop-down value, so "7" gives 7, which each query
            // subtracts as days from getdate().
            int sinceLastHowManyDay = Convert.ToInt32(DropDownListDashboardSinceLastNDays.SelectedValue);

            string showDimissedData = "'0'";

            if (CheckBoxShowDismissData.Checked == true)
            {
                // When checked, the IN list becomes ('0','1'), so rows with either Dismiss value
                // appear.
                showDimissedData = "'0','1'";
            }

            // All five reports receive the same arguments, so they show the same job and day
            // count.
            Chart_Get_CPU_Usage_Log(JobID, sinceLastHowManyDay, showDimissedData);

            Chart_Get_RAM_Usage_Log(JobID, sinceLastHowManyDay, showDimissedData);

            Chart_Get_Drive_Usage_Log(JobID, sinceLastHowManyDay, showDimissedData);

            Chart_Get_ServerConnectivity_Fail_Log(JobID, sinceLastHowManyDay, showDimissedData);

            Chart_Get_Server_Error_Log(JobID, sinceLastHowManyDay, showDimissedData);
        }

        private void Chart_Get_CPU_Usage_Log(String JobID, int sinceLastHowManyDay,String ShowDismissData)
        {
            // Every report method reads this same named connection string; if the entry is
            // missing, the indexer returns null and the ConnectionString access throws.
            String cs = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            using (SqlConnection con = new SqlConnection(cs))
            {
                // ConnectionState.Closed is 0, so this opens the newly created connection.
                if (con.State == 0)
                {
                    con.Open();
                }

                // Each CPU sample is joined to alert session rows pulled in the same calendar
                // hour: a sample at 10:37 matches a pull at 10:05 that day but not one at 11:02.
                // distinct removes the copies that arise when several pulls fall in one hour. The
                // derived table T adds one threshold row for the job, and because T must match, a
                // job with no required CPU threshold returns no rows. The cutoff keeps the time of
                // day, so 1 day at 14:00 keeps rows from yesterday 14:00 on.
                string query = "select distinct C.JobID, SQLCPU_Usage ,  Idle_CPU_Percent As OtherProcessCPUUsed, IdleCPU_Usage,[EventDateTime] CreateDateTime, ThresholdCategoryName,T.Parameter1 CPU_USED_Percent, Parameter2 SinceHowLongInMinute " +
                " from Alert_CPU_Usage C inner join Alert_Session_Data_Found F on DatePart(Year, C.CreateDateTime) = DatePart(Year, F.DataPulledAtDateTime) and DatePart(Month, C.CreateDateTime) = DatePart(Month, F.DataPulledAtDateTime)" +
                " and DatePart(DD, C.CreateDateTime) = DatePart(DD, F.DataPulledAtDateTime) and DatePart(hour, C.CreateDateTime) = DatePart(hour, F.DataPulledAtDateTime) " +
                "  inner join(select Top 1 JobID,CategoryName,Parameter1 ,Parameter2 from AlertMe_ThreShold_Definition where ThresholdRequired = 1 and CategoryName = 'CPU' and JobID = @JobID ) T on C.JobID = T.JobID where C.JobID = @JobID and F.Dismiss in (" + ShowDismissData + ") " +
                " and ThresholdCategoryName = 'CPU' and C.CreateDateTime >= dateadd(day, -" + sinceLastHowManyDay.ToString() + ", getdate()) order by CreateDateTime desc";

                ReportViewerCPU_Log.LocalReport.Refresh();

                // Local mode makes the viewer render the .rdlc itself from the data sources
                // supplied below.
                ReportViewerCPU_Log.ProcessingMode = ProcessingMode.Local;
                ReportViewerCPU_Log.LocalReport.ReportPath = Server.MapPath("~/Reports/Rpt_CPU_Minute_Log.rdlc");

                DataSetAlertReports ds = new DataSetAlertReports();
                SqlDataAdapter sda = new SqlDataAdapter(query, cs);
                // @JobID appears twice in the query, in T and in the outer filter; this one
                // parameter value serves both.
                sda.SelectCommand.Parameters.AddWithValue("@JobID", JobID);
                // Fill loads the result into the table named tbl_CPU_Log, which the
                // ReportDataSource below reads by that same name.
                sda.Fill(ds,"tbl_CPU_Log");
               
                con.Dispose();
                con.Close();

                // The name "DataSetAlertReports" must match the dataset name declared in the
                // .rdlc, or the report cannot find its data.
                ReportDataSource rd = new ReportDataSource("DataSetAlertReports", ds.Tables["tbl_CPU_Log"]);
                // Clearing first means a rerun on postback does not leave an earlier data source
                // next to the new one.
                ReportViewerCPU_Log.LocalReport.DataSources.Clear();
                ReportViewerCPU_Log.LocalReport.DataSources.Add(rd);

                if (con.State == ConnectionState.Open)
                {
                    con.Dispose();
                    con.Close();
                }
            }
        }

        private void Chart_Get_RAM_Usage_Log(String JobID, int sinceLastHowManyDay, String ShowDismissData)
        {
            String cs = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            using (SqlConnection con = new SqlConnection(cs))
            {
                if (con.State == 0)
                {
                    con.Open();
                }

                // Uses the same hour-level join, distinct and full-datetime cutoff as the CPU
                // query; here the threshold row supplies the RAM percent and hours, and a job
                // without a required RAM threshold yields no rows.
                string query = "select  distinct C.JobID, Total_Physical_Memory_GB ,  Total_Memory_Used_GB, Total_SQL_Server_instance_Memory_used_GB,CreateDateTime,ThresholdCategoryName,"+
                               "Parameter1 RAM_USED_Percent_SetThresld, Parameter2 SinceHowLongInHours_SetThresld from Alert_RAM_Usage C inner join Alert_Session_Data_Found F on DatePart(Year, C.CreateDateTime) = DatePart(Year, F.DataPulledAtDateTime) "+ 
                               "and DatePart(Month, C.CreateDateTime) = DatePart(Month, F.DataPulledAtDateTime) and DatePart(DD, C.CreateDateTime) = DatePart(DD, F.DataPulledAtDateTime) and DatePart(hour, C.CreateDateTime)  = "+
                               "DatePart(hour, F.DataPulledAtDateTime)  inner join (select top 1 JobID,CategoryName,Parameter1 ,Parameter2  from AlertMe_ThreShold_Definition where ThresholdRequired = 1 and CategoryName = 'RAM' and JobID = @JobID) T on C.JobID = T.JobID where C.JobID = @JobID and F.Dismiss in (" + ShowDismissData + ")"+
                              " and ThresholdCategoryName = 'RAM'  and C.CreateDateTime >= dateadd(day, -" + sinceLastHowManyDay.ToString() + ", getdate()) order by CreateDateTime desc";

                ReportViewerRAM_Log.LocalReport.Refresh();

                ReportViewerRAM_Log.ProcessingMode = ProcessingMode.Local;
                ReportViewerRAM_Log.LocalReport.ReportPath = Server.MapPath("~/Reports/Rpt_RAM_Minute_Log.rdlc");

                DataSetAlertReports ds = new DataSetAlertReports();
                SqlDataAdapter sda = new SqlDataAdapter(query, cs);
                sda.SelectCommand.Parameters.AddWithValue("@JobID", JobID);
                // The table name here is read back below as tbl_RAM_Log, so the two must change
                // together.
                sda.Fill(ds, "tbl_RAM_Log");
                
                con.Dispose();
                con.Close();

                ReportDataSource rd = new ReportDataSource("DataSetAlertReports", ds.Tables["tbl_RAM_Log"]);
                ReportViewerRAM_Log.LocalReport.DataSources.Clear();
                ReportViewerRAM_Log.LocalReport.DataSources.Add(rd);

                if (con.State == ConnectionState.Open)
                {
                    con.Dispose();
                    con.Close();
                }
            }
        }

        private void Chart_Get_Drive_Usage_Log(String JobID, int sinceLastHowManyDay, String ShowDismissData)
        {
            String cs = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            using (SqlConnection con = new SqlConnection(cs))
            {
                if (con.State == 0)
                {
                    con.Open();
                }

                // Used_Space_GB casts both sizes to int before subtracting, so a 500 GB drive with
                // 120 GB free gives 380. Only Parameter1, the required free space, is taken from
                // the threshold row. The same hour join and cutoff as the CPU query apply, and a
                // job without a DISKDRIVE threshold yields no rows.
                string query = "select distinct C.JobID, Drive_Name ,  Drive_Size_GB, Free_Space_GB, CreateDateTime, Space_Free_Percentage,CategoryName "+ 
                  ", cast(Drive_Size_GB as int)-cast(Free_Space_GB as int) Used_Space_GB,Parameter1 Req_free_Space_Thrsld from Alert_ServerDiskSpace C inner join Alert_Session_Data_Found F on DatePart(Year, C.CreateDateTime) = DatePart(Year, F.DataPulledAtDateTime)"+
                  " and DatePart(Month, C.CreateDateTime) = DatePart(Month, F.DataPulledAtDateTime) and DatePart(DD, C.CreateDateTime) = DatePart(DD, F.DataPulledAtDateTime) and DatePart(hour, C.CreateDateTime) = "+
                  "DatePart(hour, F.DataPulledAtDateTime)  inner join (select top 1 JobID,CategoryName,Parameter1 from  AlertMe_ThreShold_Definition where ThresholdRequired = 1 and CategoryName = 'DISKDRIVE' and JobID = @JobID ) T on C.JobID = T.JobID where C.JobID = @JobID and F.Dismiss in (" + ShowDismissData + ")"+
                  " and ThresholdCategoryName = 'DISKDRIVE' and C.CreateDateTime >= dateadd(day, -" + sinceLastHowManyDay.ToString() + ", getdate()) order by CreateDateTime desc";

                ReportViewerDriveSize_Log.LocalReport.Refresh();

                ReportViewerDriveSize_Log.ProcessingMode = ProcessingMode.Local;
                ReportViewerDriveSize_Log.LocalReport.ReportPath = Server.MapPath("~/Reports/Rpt_DriveSize_Minutes_Log.rdlc");

                DataSetAlertReports ds = new DataSetAlertReports();
                SqlDataAdapter sda = new SqlDataAdapter(query, cs);
                sda.SelectCommand.Parameters.AddWithValue("@JobID", JobID);
                // Read back below under the same name, tbl_Drive_Size_Log.
                sda.Fill(ds, "tbl_Drive_Size_Log");
                
                con.Dispose();
                con.Close();

                ReportDataSource rd = new ReportDataSource("DataSetAlertReports", ds.Tables["tbl_Drive_Size_Log"]);
                ReportViewerDriveSize_Log.LocalReport.DataSources.Clear();
                ReportViewerDriveSize_Log.LocalReport.DataSources.Add(rd);

                if (con.State == ConnectionState.Open)
                {
                    con.Dispose();
                    con.Close();
                }
            }
        }

        private void Chart_Get_ServerConnectivity_Fail_Log(String JobID, int sinceLastHowManyDay, String ShowDismissData)
        {
            String cs = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            using (SqlConnection con = new SqlConnection(cs))
            {
                if (con.State == 0)
                {
                    con.Open();
                }

                // The date cutoff is cast to a date. With 1 day at 14:00, the cutoff is yesterday's
                // midnight, so all of yesterday's rows and today's rows pass. This report does not
                // apply the dismiss filter, and it is capped at 2000 rows.
                string query = " SELECT TOP 2000 [ServerAddress]      ,case when [ServerConnected] = '0' then 'Server Not Reachable.' else 'Connection Successful.' end [ServerConnected]," +
                               "[Descriptions]      ,[CreateDateTime]   FROM  [Alert_SQL_Server_Connectivity] c inner join [AlertMe] a on c.jobid = a.jobid  where cast(c.CreateDateTime as date) >= cast(dateadd(day, -" + sinceLastHowManyDay.ToString() + ", getdate()) as date)"+
                                "  and c.JobID = @JobID order by [ServerConnected] desc,CreateDateTime desc";

                // In the query above, the CASE turns a ServerConnected value of '0' into 'Server
                // Not Reachable.' and any other value into 'Connection Successful.'. The inner
                // join keeps only connectivity rows whose job also has an AlertMe row, which
                // supplies nothing the select list uses beyond the join.
                ReportViewerServerConnectivity.LocalReport.Refresh();

                ReportViewerServerConnectivity.ProcessingMode = ProcessingMode.Local;
                ReportViewerServerConnectivity.LocalReport.ReportPath = Server.MapPath("~/Reports/ServerConnectionHeartBeat.rdlc");

                DataSetAlertReports ds = new DataSetAlertReports();
                SqlDataAdapter sda = new SqlDataAdapter(query, cs);
                sda.SelectCommand.Parameters.AddWithValue("@JobID", JobID);
                // The JobID filter is the only bound parameter here; the day count is spliced into
                // the date expression as text.
                sda.Fill(ds, "tbl_ServerConnection_Log");
                
                con.Dispose();
                con.Close();

                ReportDataSource rd = new ReportDataSource("DataSetAlertReports", ds.Tables["tbl_ServerConnection_Log"]);
                ReportViewerServerConnectivity.LocalReport.DataSources.Clear();
                ReportViewerServerConnectivity.LocalReport.DataSources.Add(rd);

                if (con.State == ConnectionState.Open)
                {
                    con.Dispose();
                    con.Close();
                }
            }
        }

        private void Chart_Get_Server_Error_Log(String JobID, int sinceLastHowManyDay, String ShowDismissData)
        {
            String cs = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            using (SqlConnection con = new SqlConnection(cs))
            {
                if (con.State == 0)
                {
                    con.Open();
                }

                // Both sides are cast to date, as in the connectivity report, so the oldest day is included whole.
                // Output is capped at 1000 rows, and the dismiss filter is not applied.
                string query = "SELECT top 1000 ServerAddress, LogDate,Descriptions  FROM [Alert_SQL_Error_Log] e inner join [dbo].[AlertMe] a on e.JobID = a.JobID " +
                               " where cast(LogDate as date) >= cast(dateadd(day, -" + sinceLastHowManyDay.ToString() + ", getdate()) as date) and e.JobID = @JobID " +
                                " and Descriptions not like '%This is an informational message only%'  " +
                                " and Descriptions not like 'Logging SQL Server messages in file%'  and Descriptions not like 'Registry startup parameters%' order by LogDate desc";

                // Of the three excluded message texts in the query above, the first may appear
                // anywhere in Descriptions, while the other two must start it because their
                // patterns have no leading %. ServerAddress comes from the joined AlertMe row.
                ReportViewerServerError_Log.LocalReport.Refresh();

                ReportViewerServerError_Log.ProcessingMode = ProcessingMode.Local;
                ReportViewerServerError_Log.LocalReport.ReportPath = Server.MapPath("~/Reports/Rpt_SQL_Server_Error_Log.rdlc");

                DataSetAlertReports ds = new DataSetAlertReports();
                SqlDataAdapter sda = new SqlDataAdapter(query, cs);
                sda.SelectCommand.Parameters.AddWithValue("@JobID", JobID);
                // Read back below under the same name, tbl_SQL_Error_Log.
                sda.Fill(ds, "tbl_SQL_Error_Log");
                
                con.Dispose();
                con.Close();

                ReportDataSource rd = new ReportDataSource("DataSetAlertReports", ds.Tables["tbl_SQL_Error_Log"]);
                ReportViewerServerError_Log.LocalReport.DataSources.Clear();
                ReportViewerServerError_Log.LocalReport.DataSources.Add(rd);

                if (con.State == ConnectionState.Open)
                {
                    con.Dispose();
                    con.Close();
                }
            }
        }

        /// <summary>
        /// Binds the server drop-down to the jobs of JobType 8 that are not deleted and have a
        /// data-pull schedule, showing ServerAddress and posting JobID. It returns the JobID of the
        /// first row, or an empty string when the query returns none. Rows are ordered by job
        /// creation date, so the oldest job becomes the default, and a job with several matching
        /// schedule rows appears once per row.
        /// </summary>
        public String get_AlertServer_List()
        {
            String JobID = "";

            using (SqlConnection conn = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                if (conn.State == 0)
                {
                    conn.Open();
                }

                // The fourth column is computed text built from the schedule description, ': ',
                // the frequency and ' Minute'; it has no alias and is not bound to the drop-down.
                using (SqlDataAdapter da = new SqlDataAdapter("select J.[JobID],J.[JobName] AlertJobName,A.[ServerAddress],s.[Sch_Description]+ ': '+ s.[Frequency]+' Minute' from [AlertMe] A inner join [JobMaster] J on A.JobID = J.JobID inner join [ScheduleDetailMaster] S on A.JobID = S.JobID where J.[JobType] = 8 and J.IsDeleted = 0 and S.IsDataPullType = 1 Order by J.CreateDate Asc", conn))
                {
                    DataSet ds = new DataSet();
                    da.Fill(ds);

                    // Filling from a select adds a table even when it returns no rows, so the row
                    // count check below is what leaves JobID empty.
                    if (ds.Tables.Count > 0)
                    {

                        DropDownListAlertServer.DataSource = ds.Tables[0];
                        DropDownListAlertServer.DataTextField = "ServerAddress";
                        DropDownListAlertServer.DataValueField = "JobID";
                        DropDownListAlertServer.DataBind();

                        if (ds.Tables[0].Rows.Count > 0)
                        {
                            JobID = ds.Tables[0].Rows[0]["JobID"].ToString();
                        }

                    }  
                }

                conn.Close();
                conn.Dispose();
            }

            // Page_Load treats an empty return as no job to show and skips the reports.
            return JobID;

        }

    }
}
