/*
 * Builds the monitoring dashboard. On first load and on timer ticks it runs stored procedures
 * against the SQLPlanner_Compact_DB connection and binds the results to several grids and to a
 * local RDLC CPU chart. Most grid loads go through GetSomeData, which runs SQL text via
 * ExecuteNow.GetData and picks the target grid by a name string. Session supplies the user ID that
 * most queries embed, and the row-button handlers pass the selected GridViewRow and filter values
 * to popup or follow-up pages through Session. On every request, after any first-load work, an
 * empty JobMaster table triggers a trial-key update and a redirect to the help page. Failures are
 * shown to the user as JavaScript alerts instead of propagating.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.Drawing;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace MySQLBackupWebApp
{
    public partial class DashBoard : System.Web.UI.Page
    {        
        private DataSet ds = new DataSet();
        private SqlCommand cmd = new SqlCommand();        
        private int jobtype = 0;
        private int sinceLastHowManyDay = 1;
       
        public Page Me { get; private set; }

        protected void Page_Load(object sender, EventArgs e)
        {
            // Initial binding runs only on the first GET. Postbacks from timers and buttons rely
            // on view state, or on their own handlers, to refill the grids.
            if (!IsPostBack)
            {
                // Clears any job selection carried in Session and ViewState, so the dashboard
                // starts unfiltered.
                Session["JobID"] = ""; this.ViewState["JobName"] = "";
                this.ViewState["ServerFilterForMaintJobs"] = "'- ALL SERVER'";
                // Fills the licence banner. It is an empty string when the lookup fails, because
                // get_LIC_Info_To_User swallows its own errors.
                Label_Lic_Info_To_User.Text = get_LIC_Info_To_User();

                try
                {                   
                    // Session["_APP_User_ID"] must be set before this page runs. If it is missing,
                    // ToString throws and the catch below shows the message as an alert.
                    Chart_Get_AllSrvr_Overall_CPU_Usage_Minute_basis(Session["_APP_User_ID"].ToString());                  

                    LoadAllSrvrDiskSpaceInGrid();                   

                    // JOB STATUS 
                    GetSomeData("Exec [usp_get_top_servers_Overall_dashboard] '" + "FAILED_AGENT_JOB_SUMMARY'" + "," + Session["_APP_User_ID"].ToString() + ",1 ", "GridViewAgentJobStatus");
                    // The deadlock/blocking grid reads the user ID from Session itself; the
                    // argument passed here is not used in its query.
                    GridPopulateForDeadLock_BlockingCnt(Session["_APP_User_ID"].ToString());

                    // Alert totals for the window set by sinceLastHowManyDay. The start date is
                    // built by dateadd on today's date, and the end date is today's date rebuilt
                    // as a string with 23:59:59.000 appended.
                    GetSomeData("declare @startDate datetime= dateadd(day, -" + sinceLastHowManyDay.ToString() + ", cast(getdate() as date)), " +
                                " @EndDate datetime =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ; " +
                                " exec [usp_analyseAlert_Notifications_details] @FromDate =@startDate,@ToDate = @EndDate,@RptType = 'TOTAL_ALERT_COUNT',@UserID = " + Session["_APP_User_ID"].ToString(), "GridView_Alert_List");


                    // Binds the parent CPU time-range grid. Each data row then triggers
                    // gvQRY_CPU_Parent_GRP_RowDataBound, which loads that row's nested grid.
                    GetSomeData(" exec [usp_get_top_servers_Overall_dashboard] 'OVERALL_QRY_CPU_TIME_RANGE'," + Session["_APP_User_ID"].ToString() + ",1",
                        "gvQRY_CPU_Parent_GRP");

                    // Defaults read by the alert popup pages: a one-day window and no job filter.
                    Session["sinceLastHowManyDay_AlertPopupRpt"] = "1";
                    Session["JobID_AlertPopupRpt"] = "BLANK";

                }
                catch (Exception ex)
                {
                    // JavaScriptSerializer turns the message into a quoted, escaped JavaScript
                    // string literal, so quotes or newlines in it cannot break the alert call.
                    string message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(ex.Message.ToString());
                    string script = string.Format("alert({0});", message);
                    // Registering through ScriptManager lets the alert run after partial
                    // (UpdatePanel) postbacks as well as full ones.
                    System.Web.UI.ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                }                
            }

            // Runs on every request, postbacks included. getTotalJobCount also returns "0" when
            // its query fails, so a database error leads to the same redirect.
            if (Convert.ToInt32(getTotalJobCount()) == 0)
            {
                ExecuteNow.licence_Professional_Key_Install_Date_Update_In_SQLPlanner_DB("TRIAL");
                // The one-argument Redirect ends the response by throwing ThreadAbortException.
                // Nothing after it on this request runs.
                Response.Redirect("Help_WhereToStartFrom.aspx");
            }

        }

        /// <summary>
        /// Reads COUNT(*) from JobMaster without taking locks and returns it as a string. It keeps
        /// the "0" default when the read fails, because the exception is swallowed.
        /// </summary>
        protected string getTotalJobCount() //to check if minimum one Job is there to monitor if not direct back to trial key to add server and add jobs
        {
            string countJob = "0";
            string query_Str_Srvr_Used = "";

            string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            using (SqlConnection con = new SqlConnection(connectionString))
            {
                query_Str_Srvr_Used = "select count(*) cnt from JobMaster with(nolock)  ";

                try
                {
                    if (con.State == System.Data.ConnectionState.Closed) con.Open();

                    SqlCommand cmd = new SqlCommand(query_Str_Srvr_Used, con);
                    cmd.CommandType = CommandType.Text;
                    SqlDataReader dr_Srvr_Used = cmd.ExecuteReader();

                    // COUNT(*) always yields exactly one row, so this branch runs whenever the
                    // query itself succeeds.
                    if (dr_Srvr_Used.Read())
                    {
                        countJob = dr_Srvr_Used[0].ToString();

                    }
                                        
                }
                catch (Exception)
                {
                    
                }
            }

            return countJob;
        }

        protected string GetSeverityClass(string severity)
        {
            // The comparison ignores case through ToUpper. Any value other than CRITICAL,
            // including an empty string, gets the warning style. A null severity throws.
            return severity.ToUpper() == "CRITICAL" ? "label label-danger" : "label label-warning";
        }

        protected string GetSeverityIcon(string severity)
        {
            return severity.ToUpper() == "CRITICAL" ? "fa fa-times-circle" : "fa fa-exclamation-triangle";
        }

        /// <summary>
        /// Maps a count to a badge style: above 10 is danger, 6 through 10 is warning, and anything
        /// else is info. For example, 7 gives badge-warning and 3 gives badge-info. A null count
        /// converts to 0, while DBNull throws InvalidCastException.
        /// </summary>
        protected string GetCountBadgeClass(object count)
        {
            int countValue = Convert.ToInt32(count);
            if (countValue > 10) return "badge-danger";
            if (countValue > 5) return "badge-warning";
            return "badge-info";
        }

        protected void GridView_Alert_Summary_RowCommand(object sender, System.Web.UI.WebControls.GridViewCommandEventArgs e)
        {
            try
            {
                if (e.CommandName == "ViewDetails")
                {
                    // Passing false skips the thread abort, so the redirect is not caught by the
                    // catch block below as an exception.
                    Response.Redirect("ServerBoxControl.aspx", false);
                }
                else if (e.CommandName == "DismissAlert")
                {
                    // Get the alert key from CommandArgument (format: "Severity|Category")
                    string[] parts = e.CommandArgument.ToString().Split('|');
                    // A CommandArgument without a '|' makes parts[1] throw
                    // IndexOutOfRangeException, which the catch reports as an alert.
                    string severity = parts[0];
                    string category = parts[1];

                    string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
                    // Marks every row matching both the category and the severity as dismissed,
                    // not one individual alert occurrence.
                    string dismissQuery = @" UPDATE Alert_Session_Data_Found_Warning_Critical   SET Dismiss = 1 
                            WHERE ThresholdCategoryName = @ThresholdCategoryName AND Warning_Or_Critical = @Warning_Or_Critical";

                    using (SqlConnection conn = new SqlConnection(connectionString))
                    {
                        using (SqlCommand cmd = new SqlCommand(dismissQuery, conn))
                        {
                            cmd.Parameters.AddWithValue("@ThresholdCategoryName", category);
                            cmd.Parameters.AddWithValue("@Warning_Or_Critical", severity);

                            conn.Open();
                            cmd.ExecuteNonQuery();
                        }
                    }

                    string catg = Request.QueryString["category"];
                    string sevty = Request.QueryString["severity"];

                    string msg = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize("Alert dismissed successfully");
                    string script = string.Format("alert({0});", msg);
                    System.Web.UI.ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                }
            }
            catch (Exception ex)
            {
                string message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize("Error - " + ex.Message.ToString());
                string script = string.Format("alert({0});", message);
                System.Web.UI.ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
            }
        }

        protected string GetAlertKey(object dataItem)
        {
            // dataItem must be a DataRowView whose source has ServerGuid and AlertEndTime columns.
            // Otherwise the cast or the column lookup throws.
            DataRowView row = (DataRowView)dataItem;
            return string.Format("{0}|{1}", row["ServerGuid"], row["AlertEndTime"]);
        }


        /// <summary>
        /// Concatenates the LICENCE_INFO_TO_USER value with the LICENCE_EXCEEDED_INFO value from a
        /// subquery, giving one string in a single row. It returns an empty string when no row is
        /// read or the query fails.
        /// </summary>
        protected static string get_LIC_Info_To_User()
        {
            string LIC_Info_To_User = "";
            string query_get_details;
            string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            using (SqlConnection con = new SqlConnection(connectionString))
            {
                query_get_details = @"SELECT  [val] + (SELECT  [val]  FROM [ApplicationConfiguration] with(nolock)  " +
                                    " where ParameterDetails = 'LICENCE_EXCEEDED_INFO' )  [val] " +
                                    " FROM [ApplicationConfiguration] with(nolock)  where ParameterDetails = 'LICENCE_INFO_TO_USER' ";



                try
                {
                    if (con.State == System.Data.ConnectionState.Closed) con.Open();

                    SqlCommand cmd = new SqlCommand(query_get_details, con);
                    cmd.CommandType = CommandType.Text;
                    SqlDataReader dr = cmd.ExecuteReader();

                    if (dr.Read())
                    {

                        // If either value is NULL, the SQL + normally yields NULL.
                        // DBNull.ToString() then gives an empty banner.
                        LIC_Info_To_User = dr[0].ToString();


                    }
                }
                catch (Exception)
                {

                }
            }

            return LIC_Info_To_User;
        }


        /// <summary>
        /// Runs the given SQL and binds the single result table to the grid named by grd_vw_name.
        /// Names with empty branches, or names not listed, bind nothing. Errors are shown as an
        /// alert and are not rethrown, so callers' catch blocks never see failures from here.
        /// </summary>
        private void GetSomeData(string sql, string grd_vw_name)
        {
            try
            {
                DataTable dtSrvrPerf = new DataTable();

                dtSrvrPerf = ExecuteNow.GetData(sql);

                DataSet my_Data = new DataSet();

                my_Data.Tables.Add(dtSrvrPerf);

                // The table was just added, so this count is always 1.
                if (my_Data.Tables.Count > 0)
                {
                    if (grd_vw_name.ToString() == "GridViewServerHealth")
                    {//No need                       
                    }
                    else if (grd_vw_name.ToString() == "GridView_Alert_List")
                    {
                        GridView_Alert_List.DataSource = null;
                        GridView_Alert_List.DataSource = my_Data.Tables[0];
                        GridView_Alert_List.DataBind();
                    }
                    else if (grd_vw_name.ToString() == "GridView_AudiJobList")
                    {//NO NEED 
                    }
                    else if (grd_vw_name.ToString() == "GridViewAgentJobStatus")
                    {
                        GridViewAgentJobStatus.DataSource = my_Data.Tables[0];
                        GridViewAgentJobStatus.DataBind();

                        // Columns 6 and 7 are hidden only after binding. The grid markup must
                        // define at least eight columns, or this throws
                        // ArgumentOutOfRangeException.
                        GridViewAgentJobStatus.Columns[6].Visible = false;
                        GridViewAgentJobStatus.Columns[7].Visible = false;
                    }
                    else if (grd_vw_name.ToString() == "GridViewDiskSpaceAnalyze")
                    {
                        GridViewDiskSpaceAnalyze.DataSource = null;
                        GridViewDiskSpaceAnalyze.DataSource = my_Data.Tables[0];
                        GridViewDiskSpaceAnalyze.DataBind();
                    }
                    else if (grd_vw_name.ToString() == "GridView_DDLK_BLK")
                    {
                        GridView_DDLK_BLK.DataSource = my_Data.Tables[0];
                        GridView_DDLK_BLK.DataBind();
                        // Hides the first column of the deadlock/blocking grid after binding.
                        GridView_DDLK_BLK.Columns[0].Visible = false;
                    }
                    else if (grd_vw_name.ToString() == "gvQRY_CPU_Parent_GRP")
                    {
                        gvQRY_CPU_Parent_GRP.DataSource = my_Data.Tables[0];
                        gvQRY_CPU_Parent_GRP.DataBind();
                    }



                }

                // Disposal comes after DataBind has already built the grid rows from the table.
                my_Data.Dispose();
                dtSrvrPerf.Dispose();

            }
            catch (Exception e)
            {
                string message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(e.Message.ToString());
                string script = string.Format("alert({0});", message);
                System.Web.UI.ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
            }
        }


        protected void LoadAllSrvrDiskSpaceInGrid()
        {

            string query_Disk_Usage_Full_Disk, connectionString;

            // The user ID is spliced directly into the EXEC text as its only argument.
            query_Disk_Usage_Full_Disk = "Exec usp_all_srvr_disk_space_rpt " + Session["_APP_User_ID"].ToString() + ";";
            connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;


            // GetSomeData handles its own query errors, so this catch mainly covers a missing
            // Session user ID.
            try
            {
                GetSomeData(query_Disk_Usage_Full_Disk, "GridViewDiskSpaceAnalyze");
            }
            catch (Exception e)
            {
                string message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(e.Message.ToString());
                string script = string.Format("alert({0});", message);
                System.Web.UI.ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
            }


        }

        protected void GridViewDiskSpace_PageIndexChanging(object sender, System.Web.UI.WebControls.GridViewPageEventArgs e)
        {
            // The new page index must be set before rebinding; the grid keeps no data source
            // between postbacks, so the query is run again.
            GridViewDiskSpaceAnalyze.PageIndex = e.NewPageIndex;
            LoadAllSrvrDiskSpaceInGrid();
        }


        /// <summary>
        /// Lighter refresh than Timer_PageRefresh_Tick: it reloads only the CPU chart, the alert
        /// list and the deadlock/blocking grid.
        /// </summary>
        protected void TimerRefreshDashboardGrid_Tick(object sender, EventArgs e)
        {
            try
            {
                Chart_Get_AllSrvr_Overall_CPU_Usage_Minute_basis(Session["_APP_User_ID"].ToString());
                                
                GetSomeData("declare @startDate datetime= dateadd(day, -" + sinceLastHowManyDay.ToString() + ", cast(getdate() as date)), " +
                            " @EndDate datetime =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ; " +
                            " exec [usp_analyseAlert_Notifications_details] @FromDate =@startDate,@ToDate = @EndDate,@RptType = 'TOTAL_ALERT_COUNT',@UserID = " + Session["_APP_User_ID"].ToString(), "GridView_Alert_List");

                
                GridPopulateForDeadLock_BlockingCnt(Session["_APP_User_ID"].ToString());
                
            }
            catch (Exception ex)
            {
                string message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(ex.Message.ToString());
                string script = string.Format("alert({0});", message);
                System.Web.UI.ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
            }

        }

        private void Chart_Get_AllSrvr_Overall_CPU_Usage_Minute_basis(string _APP_User_ID)
        {
            string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            using (SqlConnection con = new SqlConnection(connectionString))
            {
                if (con.State == System.Data.ConnectionState.Closed) con.Open();

                string query_DataTable = "exec [usp_get_top_servers_Overall_dashboard] 'CPU',@UserID,1 ";


                ReportViewer_Dashboard_Srvr_Overall_CPU_Usage.LocalReport.Refresh();
                ReportViewer_Dashboard_Srvr_Overall_CPU_Usage.ProcessingMode = Microsoft.Reporting.WebForms.ProcessingMode.Local;
                ReportViewer_Dashboard_Srvr_Overall_CPU_Usage.AsyncRendering = true;
                // The report file is resolved under ~/Reports on the server; a missing file fails
                // when the viewer renders.
                ReportViewer_Dashboard_Srvr_Overall_CPU_Usage.LocalReport.ReportPath = Server.MapPath("~/Reports/" + "Rpt_Dashboard_Srvr_Overall_CPU_Usage.rdlc");

               
                // Built from the connection string, the adapter opens and closes its own
                // connection. The 180-second timeout lets the procedure run longer than the
                // 30-second default.
                SqlDataAdapter dataAdapter = new SqlDataAdapter(query_DataTable, connectionString) { SelectCommand = { CommandTimeout = 180 } };
                dataAdapter.SelectCommand.Parameters.AddWithValue("@UserID", _APP_User_ID.ToString());
                DataSetAlertReports dataSet = new DataSetAlertReports();
                dataAdapter.Fill(dataSet, "tbl_Overall_TopSrvr_CPU");

                con.Dispose();
                con.Close();

                //ReportViewer to bind set the datasource
                Microsoft.Reporting.WebForms.ReportDataSource rds = new Microsoft.Reporting.WebForms.ReportDataSource("DataSetAlertReports", dataSet.Tables["tbl_Overall_TopSrvr_CPU"]);
                // Clearing first keeps repeated timer refreshes from stacking duplicate data
                // sources on the same LocalReport.
                ReportViewer_Dashboard_Srvr_Overall_CPU_Usage.LocalReport.DataSources.Clear();
                ReportViewer_Dashboard_Srvr_Overall_CPU_Usage.LocalReport.DataSources.Add(rds);

                if (con.State == ConnectionState.Open)
                {
                    con.Dispose();
                    con.Close();
                }


            }


        }

        /// <summary>
        /// Loads two typed tables for disk reporting. The LOW_DISK_SPC result comes through an
        /// adapter with its own connection, and the LOW_DB_WISE_SPC result through cmd on con. Each
        /// table is then wrapped in a ReportDataSource.
        /// </summary>
        private void Chart_Get_AllSrvr_Overall_DiskDrive_Size()
        {

            string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            using (SqlConnection con = new SqlConnection(connectionString))
            {

                if (con.State == System.Data.ConnectionState.Closed)
                    con.Open();

                // Query for data table 
                string query_DataTable = "exec [usp_get_top_servers_Overall_dashboard] 'LOW_DISK_SPC' ;";

                // query for chart    
                string query = @"exec [usp_get_top_servers_Overall_dashboard] 'LOW_DB_WISE_SPC' ";

                // Assigned later as the adapter's SelectCommand, so the second Fill runs on con,
                // which is already open.
                SqlCommand cmd = new SqlCommand(query, con);

                // used to store data
                DataSetAlertReports dataSet = new DataSetAlertReports();
                // The first Fill creates or fills the named table in the typed DataSet. The second
                // Fill relies on DataSetAlertReports already defining
                // tbl_Overall_TopSrvr_LOW_DB_WISE_SPC, since a null table makes Fill throw.
                SqlDataAdapter dataAdapter = new SqlDataAdapter(query_DataTable, connectionString) { SelectCommand = { CommandTimeout = 180 } };


                // populate the dataTable
                dataAdapter.Fill(dataSet, "tbl_Overall_TopSrvr_LOW_DISK_SPC");

                // populate the data in chart 
                dataAdapter.SelectCommand = cmd;

                // populate the dataSet for chart
                dataAdapter.Fill(dataSet.Tables["tbl_Overall_TopSrvr_LOW_DB_WISE_SPC"]);

                con.Dispose();
                con.Close();

                //ReportViewer to bind set the datasource
                Microsoft.Reporting.WebForms.ReportDataSource rds_LOW_DISK_SPC = new Microsoft.Reporting.WebForms.ReportDataSource("DataSetAlertReports", dataSet.Tables["tbl_Overall_TopSrvr_LOW_DISK_SPC"]);
                Microsoft.Reporting.WebForms.ReportDataSource rds_DS_LOW_DB_WISE_SPC = new Microsoft.Reporting.WebForms.ReportDataSource("DS_LOW_DB_WISE_SPC", dataSet.Tables["tbl_Overall_TopSrvr_LOW_DB_WISE_SPC"]);





                if (con.State == System.Data.ConnectionState.Open)
                {
                    con.Dispose();
                    con.Close();
                }

            }

        }

        private void GridPopulateForSQLAgentJobStatus()
        {
            // Same query that Page_Load and Timer_PageRefresh_Tick build inline for the agent job
            // grid.
            string query = " Exec [usp_get_top_servers_Overall_dashboard] '" + "FAILED_AGENT_JOB_SUMMARY'" + "," + Session["_APP_User_ID"].ToString() + ",1 ";
            GetSomeData(query, "GridViewAgentJobStatus");

        }

        private void GridPopulateForDeadLock_BlockingCnt(string _APP_User_ID)
        {
            // The user ID comes from Session, and the trailing 1 is passed as the procedure's
            // third argument.
            string query = " Exec [usp_get_top_servers_Overall_dashboard] 'DEADLOCK_BLOCKED_CNT_GRIDVIEW'," + Session["_APP_User_ID"].ToString() + ",1";
            GetSomeData(query, "GridView_DDLK_BLK");
        }


        protected void Openrpt_AgentJobDetails_rpt(object sender, EventArgs e)
        {

            // sender must be a Button placed inside a GridView row; its NamingContainer is that
            // row.
            System.Web.UI.WebControls.GridViewRow row = (System.Web.UI.WebControls.GridViewRow)((System.Web.UI.WebControls.Button)sender).NamingContainer;
            // The popup page reads the clicked row back from Session, so this must be set before
            // the window opens.
            Session["GridViewAgentJobStatus"] = (GridViewRow)row;

            string myURL = "AgentJob_Details_Popup.aspx";
            // Opens the popup from client script after the postback returns. Browsers clamp the
            // very large width and height to the screen.
            String s = "window.open('" + myURL + "', '_blank', 'width=8200,height=8000,left=100,top=100,resizable=yes');";

            // Registered under the key "script". Only one startup script with the same type and
            // key is emitted per response.
            ClientScript.RegisterStartupScript(this.GetType(), "script", s, true);
        }

        protected void ImageButtonEnlargeDiskRpt_Click(object sender, ImageClickEventArgs e)
        {
            // The remaining image-button handlers navigate to the full report page for their
            // dashboard section.
            Response.Redirect("All_Server_Disk_Space_Rpt.aspx");

        }
        protected void ImageButtonAlerNotificationPageOpen_Click(object sender, ImageClickEventArgs e)
        {
            Response.Redirect("AnalyseAlerts_Notifications.aspx");
        }
        protected void ImageButtonEnlargeAgentJobRpt_Click(object sender, ImageClickEventArgs e)
        {
            Response.Redirect("AgentJob_Detailed_Report.aspx");

        }


        protected void ImageButtonOpenServerReport_Click(object sender, ImageClickEventArgs e)
        {

            Response.Redirect("AnalyzeServerHealth.aspx");
        }


        private void LoadGrid_For_Alert_List_Summary(string JobID, string sinceLastHowManyDay)
        {
            string sql = "declare @startDate datetime= dateadd(day, -" + sinceLastHowManyDay + ", cast(getdate() as date)), " +
                         " @EndDate datetime =cast(cast(cast(getdate()+1 as date) as varchar)+ ' 23:59:59.000' as datetime) ; " +
                         " exec [usp_analyseAlert_Notifications_details] @JobID = '" + JobID + "',@FromDate =@startDate,@ToDate = @EndDate,@RptType = 'TOTAL_ALERT_COUNT' ";

            if (JobID == "LOAD_DEFAULT")
            {
                sql = "declare @startDate datetime= dateadd(day, -" + sinceLastHowManyDay + ", cast(getdate() as date)), " +
                         " @EndDate datetime =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ; " +
                         " exec [usp_analyseAlert_Notifications_details] @FromDate =@startDate,@ToDate = @EndDate,@RptType = 'TOTAL_ALERT_COUNT' ";

            }

            if (sinceLastHowManyDay == "Custom Date")
            {
                // A missing ViewState entry becomes an empty string through ?. and concatenation,
                // producing an empty quoted date literal.
                sql = "declare @startDate datetime= '" + this.ViewState["StDt"]?.ToString() + "' " +
                    ", @EndDate datetime ='" + this.ViewState["EdDt"]?.ToString() + "' ; " +
                    " exec [usp_analyseAlert_Notifications_details] @JobID = '" + JobID + "',@FromDate =@startDate,@ToDate = @EndDate,@RptType = 'TOTAL_ALERT_COUNT' ";


            }
            // Clears the grid first because GetSomeData does not rebind on failure. Without this,
            // stale rows would stay visible after an error.
            GridView_Alert_List.DataSource = null; GridView_Alert_List.DataBind();
            
            GetSomeData(sql, "GridView_Alert_List");
        }

        protected void Open_ServerLevelAlert_rpt(object sender, EventArgs e)
        {           
            // Same row-to-Session pattern as Openrpt_AgentJobDetails_rpt, here for the
            // server-level alert popup.
            System.Web.UI.WebControls.GridViewRow row = (System.Web.UI.WebControls.GridViewRow)((System.Web.UI.WebControls.Button)sender).NamingContainer;
            Session["GridView_Alert_List"] = (GridViewRow)row;

            string myURL = "AnalyseSpecific_Alerts_AllServer_Popup.aspx";
            String s = "window.open('" + myURL + "', '_blank', 'width=8100,height=8000,left=100,top=100,resizable=yes');";

            ClientScript.RegisterStartupScript(this.GetType(), "script", s, true);
        }



        protected void GridView_Alert_popup_details_RowDataBound(object sender, GridViewRowEventArgs e)
        {
          
            for (int i = 0; i < 2; i++)
            {                
                // The first two cells get the third cell's text as a tooltip. Header and footer
                // rows are included because RowType is not checked. The text goes through
                // string.Format with no arguments, so braces in it raise FormatException.
                e.Row.Cells[i].ToolTip = string.Format(e.Row.Cells[2].Text.ToString(), new object[0]);
            }

            // Each row-bound event rescans every row already in GridView_Alert_List and colours
            // exact, case-sensitive matches of the listed status texts red.
            foreach (GridViewRow row in GridView_Alert_List.Rows)
            {
                for (int j = 0; j <= GridView_Alert_List.Columns.Count - 1; j++)
                {
                    // Highlight rows with errors
                    TableCell cell = row.Cells[j];
                    string cellText = cell.Text.ToString();

                    if (cellText == "OFFLINE_DB" || cellText == "SERVER FOUND OFFLINE" || cellText == "EMERGENCY_DB" || cellText == "SUSPECT_DB"
                    || cellText == "RECOVERING_DB" || cellText == "RECOVERY_PENDING_DB" || cellText == "CORRUPTION ERROR" || cellText == "MEMORY PRESSURE"
                    || cellText == "SEVERE ERROR" || cellText == "OPERATING SYSTEM ERROR" || cellText == "HIGH DTU USAGE"
                    || cellText == "FATAL ERROR" || cellText == "AGENT JOB FAILED" || cellText == "DEADLOCK" || cellText == "FULL BACKUP MISSING"
                    || cellText == "INVALID_LOGIN")
                    {
                        cell.ForeColor = Color.Red;
                    }
                }
            }
        }



        protected void GridViewAgentJobStatus_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            foreach (GridViewRow row in GridViewAgentJobStatus.Rows)
            {
                for (int j = 0; j <= GridViewAgentJobStatus.Columns.Count - 1; j++)
                {
                    // Highlight rows with errors
                    TableCell cell = row.Cells[j];
                    // Only an exact "Fail" cell text is coloured; other spellings or casings are
                    // left as they are.
                    if (cell.Text.ToString() == "Fail")
                    {
                        cell.ForeColor = Color.Red;
                    }
                }
            }

            if (GridViewAgentJobStatus.Rows.Count > 0)
            {
                // Rendering the header inside a thead section needs at least one data row in Rows,
                // because HeaderRow is used directly here.
                GridViewAgentJobStatus.UseAccessibleHeader = true;

                GridViewAgentJobStatus.HeaderRow.TableSection = TableRowSection.TableHeader;
            }

        }

        /// <summary>
        /// Full refresh. It reloads every dashboard grid and the CPU chart, then resets the popup
        /// defaults just as first load does.
        /// </summary>
        protected void Timer_PageRefresh_Tick(object sender, EventArgs e)
        {

            try
            {

                Chart_Get_AllSrvr_Overall_CPU_Usage_Minute_basis(Session["_APP_User_ID"].ToString());
                 
                LoadAllSrvrDiskSpaceInGrid();
                

                // JOB STATUS 
                GetSomeData("Exec [usp_get_top_servers_Overall_dashboard] '" + "FAILED_AGENT_JOB_SUMMARY'" + "," + Session["_APP_User_ID"].ToString() + ",1 ", "GridViewAgentJobStatus");
                GridPopulateForDeadLock_BlockingCnt(Session["_APP_User_ID"].ToString());

                GetSomeData("declare @startDate datetime= dateadd(day, -" + sinceLastHowManyDay.ToString() + ", cast(getdate() as date)), " +
                            " @EndDate datetime =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ; " +
                            " exec [usp_analyseAlert_Notifications_details] @FromDate =@startDate,@ToDate = @EndDate,@RptType = 'TOTAL_ALERT_COUNT',@UserID = " + Session["_APP_User_ID"].ToString(), "GridView_Alert_List");


                GetSomeData(" exec [usp_get_top_servers_Overall_dashboard] 'OVERALL_QRY_CPU_TIME_RANGE'," + Session["_APP_User_ID"].ToString() + ",1",
                    "gvQRY_CPU_Parent_GRP");


                // Reapplies the one-day, no-job defaults so popups opened after a refresh use the
                // standard window.
                Session["sinceLastHowManyDay_AlertPopupRpt"] = "1";
                Session["JobID_AlertPopupRpt"] = "BLANK";



            }
            catch (Exception ex)
            {
                string message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(ex.Message.ToString());
                string script = string.Format("alert({0});", message);
                System.Web.UI.ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
            }


        }




        protected void GridViewDiskSpaceAnalyze_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            // Same thead treatment as the agent job grid, needed so the header renders as a table
            // header section.
            if (GridViewDiskSpaceAnalyze.Rows.Count > 0)
            {
                GridViewDiskSpaceAnalyze.UseAccessibleHeader = true;
                GridViewDiskSpaceAnalyze.HeaderRow.TableSection = TableRowSection.TableHeader;
            }

        }



        protected void btn_View_Edt_Mntr_Job_Click(object sender, EventArgs e)
        {
            Response.Redirect("DashBoard_Monitored_JobList.aspx");

        }


        protected void gvQRY_CPU_Parent_GRP_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            if (e.Row.RowType == DataControlRowType.DataRow)
            {

                // The parent grid's DataKeyNames must list the range ID first; it becomes the
                // third argument of the nested query.
                string RangeID = gvQRY_CPU_Parent_GRP.DataKeys[e.Row.RowIndex].Values[0].ToString();

                // The nested grid comes from the row's template. If the control is not found, the
                // as-cast yields null and the next access throws.
                GridView GridViewQRY_BY_CPY_BY_Sel_Range =
                            e.Row.FindControl("GridViewQRY_BY_CPY_BY_Sel_Range") as GridView;
                // Populate inner GRID

                GridViewQRY_BY_CPY_BY_Sel_Range.DataSource = ExecuteNow.GetData(string.Format(
                   " exec [usp_get_top_servers_Overall_dashboard] 'QRY_CPU_TIME_RANGE_BY_SRVR_DB', " +
                         Session["_APP_User_ID"].ToString() + ", " + RangeID.ToString(), new object[0]));


                // Binding runs one database call per parent data row.
                GridViewQRY_BY_CPY_BY_Sel_Range.DataBind();


                // Columns 0 to 2 are hidden after binding, so the nested grid markup must define
                // at least three columns.
                GridViewQRY_BY_CPY_BY_Sel_Range.Columns[0].Visible = false;
                GridViewQRY_BY_CPY_BY_Sel_Range.Columns[1].Visible = false;
                GridViewQRY_BY_CPY_BY_Sel_Range.Columns[2].Visible = false;



            }
        }

        protected void btn_QryRangeDetailed_Report_Click(object sender, EventArgs e)
        {
            // The Button sits in a nested-grid row; the values are read from that row's cells by
            // position.
            System.Web.UI.WebControls.GridViewRow row = (System.Web.UI.WebControls.GridViewRow)((System.Web.UI.WebControls.Button)sender).NamingContainer;
            Session["GridViewQRY_BY_CPY_BY_Sel_Range"] = (GridViewRow)row;



            GridViewRow gridViewRow = Session["GridViewQRY_BY_CPY_BY_Sel_Range"] as GridViewRow;
            // Cell 0 holds the range ID, cell 1 the server job ID, and cell 4 the database name,
            // which is wrapped in single quotes.
            Session["QRY_RANGE_ID"] = gridViewRow.Cells[0].Text.ToString();
            Session["Srvr_JobID"] = gridViewRow.Cells[1].Text.ToString();
            Session["db_list_selected"] = "'" + gridViewRow.Cells[4].Text.ToString() + "'";
            Session["Srvr_sinceLastHowManyDay"] = 1;
            // Tells AnalyseLongQueries.aspx to take its filters from these Session values; the
            // one-day window is set as an int, not a string.
            Session["RequestFromAnalyzeSrvrHealthPage"] = "YES";
            Response.Redirect("AnalyseLongQueries.aspx");
        }



    }//DashBoard


}//MySQLBackupWebApp
