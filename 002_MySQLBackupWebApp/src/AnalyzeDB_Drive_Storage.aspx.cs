/*
 * Builds a storage analysis page for one monitored server job. On first load it fills the customer
 * and server drop-downs. On submit it queries the monitoring database and feeds database size,
 * drive snapshot, drive usage and overall size data into local RDLC report viewers and a grid. The
 * date range comes either from a day count in a raw form field or from two text boxes. Custom
 * bounds are kept in ViewState under StDt and EdDt, which the chart methods read as query
 * parameters, so each handler stores them before calling any chart. The submit handler also fills
 * the database and drive list boxes, which the two reload buttons later read to redraw only their
 * own charts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Configuration;
using System.Web.Configuration;
using Microsoft.Reporting.WebForms;
namespace MySQLBackupWebApp
{
    public partial class AnalyzeDB_Drive_Storage : System.Web.UI.Page
    {
        /// <summary>
        /// Runs its setup only on the first request: it hides the report viewers, clears the custom
        /// range, loads the server list for all customers and binds the customer list. Any
        /// exception in that setup is discarded.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
           
            if (!IsPostBack)
            {

                // These three viewers stay hidden until a submit makes them visible;
                // ReportViewer_Overall_DB_Size is not changed here.
                ReportViewerAllDBTotalSize.Visible = false;
                ReportViewerRpt_DriveSize.Visible = false;
                ReportViewerRpt_DriveSizeMinuteLog.Visible = false;
                // Empty strings mean no custom range; the chart methods read these keys through
                // Convert.ToString, so they always receive a string.
                ViewState["StDt"] = "";
                ViewState["EdDt"] = "";

                try
                {
                    // An empty site ID is shorter than six characters, so the server list covers
                    // every customer the user can access.
                    get_AlertServer_List("");
                    //load customer list
                    DataTable dt = new DataTable();
                    dt = ExecuteNow.GetData("SELECT * FROM [vw_get_cust_details] with(nolock) order by CustName");
                    DropDownList_CustName.DataSource = (dt);
                    DropDownList_CustName.DataValueField = "Cust_ID";
                    DropDownList_CustName.DataTextField = "CustName";
                    DropDownList_CustName.DataBind();
                    // The placeholder at index 0 carries a fixed value longer than five
                    // characters, so selecting it makes get_AlertServer_List filter by that value
                    // as a Cust_ID instead of listing every server.
                    DropDownList_CustName.Items.Insert(0, new ListItem("Select Site/Customer", "18BAB621-6A38-48A0-866E-43DE1163C94D"));
                }
                catch (Exception ex)
                {
                }
            }
        }
        /// <summary>
        /// Fills DropDownListAlertServer with jobs of type 8 that are not deleted, have a data-pull
        /// schedule and are in the current user's access list, optionally for one customer, and
        /// returns the first row's JobID. Any failure while querying or binding returns an empty
        /// string.
        /// </summary>
        public string get_AlertServer_List(string siteid)
        {
            string JobID = "";
            string custID = siteid;
            // Cleared first so that repeated calls, such as one per customer change, do not append
            // to the old items.
            DropDownListAlertServer.Items.Clear();

            // An ID of six or more characters switches to the one-customer clause; shorter input,
            // including the empty string, keeps the always-true 1=1. Only fixed text is spliced
            // into the SQL, and the ID itself goes in as @CustID.
            if (siteid.ToString().Length > 5)
            {
                siteid = " J.[Cust_ID] = @CustID and ";
            } else
            {
                siteid = " 1=1 and ";
            }

            // Read before the try block, so a missing session entry raises here and reaches the
            // caller rather than the catch below.
            string userID = Session["_APP_User_ID"].ToString();

            // The display text joins address and job name with a pipe, as address | name; the
            // schedule column is selected but not bound to the list.
            string sqlString1 = "select distinct J.[JobID],J.[JobName] AlertJobName,A.[ServerAddress]+' | '+isnull(J.[JobName],'') ServerAddress,s.[Sch_Description]+ ': '+ s.[Frequency]+' Minute' " +
                "from [AlertMe] A  with(nolock) " +
                "inner join [JobMaster] J  with(nolock)  on A.JobID = J.JobID " +
                "inner join [ScheduleDetailMaster] S  with(nolock) on A.JobID = S.JobID  where J.[JobType] = 8 and J.IsDeleted = 0 and S.IsDataPullType = 1 and " + siteid.ToString() + " A.JobID in (select jobid from udf_get_users_access_to_server(@UserID))";


            string connString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            try
            {
                using (SqlConnection myConnection = new SqlConnection(connString))
                {
                    if (myConnection.State == ConnectionState.Closed)
                    {
                        myConnection.Open();
                    }

                    using (SqlDataAdapter oAdapter = new SqlDataAdapter(sqlString1, myConnection))
                    {
                        // @CustID is added in every case, even when the 1=1 clause means the SQL
                        // text does not refer to it.
                        oAdapter.SelectCommand.Parameters.AddWithValue("@CustID", custID);
                        oAdapter.SelectCommand.Parameters.AddWithValue("@UserID", userID);

                        DataSet ds = new DataSet();
                        oAdapter.Fill(ds);

                        if (ds.Tables.Count > 0)
                        {
                            DropDownListAlertServer.DataSource = ds.Tables[0];
                            DropDownListAlertServer.DataTextField = "ServerAddress";
                            DropDownListAlertServer.DataValueField = "JobID";
                            DropDownListAlertServer.DataBind();

                            // When the table comes back with no rows, Rows[0] throws after the
                            // empty list was bound, and the catch turns that into an empty return.
                            JobID = ds.Tables[0].Rows[0]["JobID"].ToString();
                        }

                    }

                    //close connection 
                    myConnection.Close();
                    myConnection.Dispose();
                }

                return JobID;


            }
            catch (Exception ex)
            {
                JobID = "";

                return JobID;
            }

        }

        /// <summary>
        /// Handles the main submit by validating the page and resolving the date range. It then
        /// shows every report viewer, rebuilds both list boxes and runs each chart and the grid for
        /// the selected job, and finally stores the choices in Session. Any exception, such as an
        /// unparsable date, is shown to the user as a browser alert.
        /// </summary>
        protected void ButtonAlertReportSubmit_Click(object sender, EventArgs e)
        {
            try
            {
                if (Page.IsValid)
                {

                    String StartDate = "";
                    String EndDate = "";

                    // The range is read from the raw form post, not a server control; its value is
                    // either Custom Date or a day count that the SQL later casts to int.
                    if (Request.Form["DropDownListDashboardSinceLastNDay"].ToString() == "Custom Date")
                    {
                        StartDate = Convert.ToDateTime(TextBoxStartDate.Text).ToString("yyyy-MM-dd HH:mm:ss.fff");
                        ViewState["StDt"] = StartDate.ToString();
                        DateTime dtEndDate = Convert.ToDateTime(TextBoxEndDate.Text);
                        // An end date with no time part moves to the last second of that day, so
                        // midnight of day D becomes D 23:59:59.000 and the whole day is included;
                        // an end with a time is kept as entered.
                        EndDate = (dtEndDate.TimeOfDay == TimeSpan.Zero ? dtEndDate.AddDays(1).AddSeconds(-1) : dtEndDate).ToString("yyyy-MM-dd HH:mm:ss.fff");
                        ViewState["EdDt"] = EndDate.ToString();

                        // The check runs after ViewState was written, so a rejected range still
                        // leaves its dates stored under StDt and EdDt. Equal dates pass.
                        if (Convert.ToDateTime(TextBoxStartDate.Text) > Convert.ToDateTime(TextBoxEndDate.Text))
                        {
                            String message_2 = "Start date can not be greater than End date , Please correct Date filter criteria.";

                            // Serializing turns the message into a quoted, escaped JavaScript
                            // string literal that can be placed inside alert(...).
                            string js_2 = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(message_2.ToString());

                            string script_2 = string.Format("alert({0});", js_2);

                            ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script_2, true);

                            return;
                        }
                    }



                    Panel_Show_Storage_AnalyticReport.Visible = true;
                    ReportViewerAllDBTotalSize.Visible = true;
                    ReportViewerRpt_DriveSize.Visible = true;
                    ReportViewerRpt_DriveSizeMinuteLog.Visible = true;
                    ReportViewer_Overall_DB_Size.Visible = true;

                    String ServerJobID = DropDownListAlertServer.SelectedValue.ToString();
                    String sinceLastHowManyDay = Request.Form["DropDownListDashboardSinceLastNDay"];

                    // The list boxes are rebound first so that the reload buttons later see this
                    // job's databases and drives; every chart here runs with no database or drive
                    // filter.
                    LoadAll_Storage_DB_InDropDownList(ServerJobID.ToString());
                    Chart_Get_All_DB_Size(ServerJobID.ToString(), sinceLastHowManyDay.ToString(),"");
                    Chart_Get_All_DiskDrive_Size(ServerJobID.ToString(), sinceLastHowManyDay.ToString(),"");
                    Chart_Get_Drive_Usage_Log(ServerJobID.ToString(), sinceLastHowManyDay.ToString(), "");
                    Chart_Get_OverallDB_Size(ServerJobID.ToString(), sinceLastHowManyDay.ToString());
                    GridPopulate_ALL_DB_SIZE(ServerJobID.ToString(), "");

                    // Stored with the job ID and the custom bounds, which stay empty strings when
                    // a day count is chosen.
                    Session["sinceLastHowManyDay_WaitPopupRpt"] = sinceLastHowManyDay.ToString();
                    Session["JobID_DB_DRIVE_PopupRpt"] = ServerJobID.ToString();
                    

                    Session["StDt_DB_DRIVE_PopupRpt"] = StartDate.ToString();
                    Session["EdDt_DB_DRIVE_PopupRpt"] = EndDate.ToString();
                }
                else
                {
                    string message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize("One of the required field is missing your input ,please enter input the required fields");

                    string script = string.Format("alert({0});", message);

                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                }


            }
            catch (Exception ex)
            {
                string message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(ex.Message.ToString());

                string script = string.Format("alert({0});", message);

                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
            }
        }

        /// <summary>
        /// Binds ListBoxListDatabase to the distinct database names recorded for the job and
        /// ListBoxDiskDrive to the drives reported recently, running both queries on one open
        /// connection. Errors are shown as a browser alert.
        /// </summary>
        protected void LoadAll_Storage_DB_InDropDownList(String JobID)
        {
            String strSql = "SELECT distinct [DB_Names] DB_Names FROM [Alert_DBSIZE] with(nolock) where JobID = @JobID order by DB_Names ";

            // GETDATE()-7 subtracts seven days, so drives with no report in the past week are left
            // out.
            String getALlDiskName = "select  distinct [Drive_Name]  from [Alert_ServerDiskSpace] D  with(nolock) Inner join [AlertMe] A  with(nolock) On D.JobID = A.JobID  where D.CreateDateTime > GETDATE()-7 and A.JobID = @JobID Order by [Drive_Name] asc";

            String connString = Convert.ToString(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString); using (SqlConnection myConn = new SqlConnection(connString))
            { //open connection 
                if (myConn.State == ConnectionState.Closed)
                    myConn.Open();
                try
                {
                    using (SqlDataAdapter oAdapter = new SqlDataAdapter(strSql, myConn))
                    {
                        oAdapter.SelectCommand.Parameters.AddWithValue("@JobID", JobID);

                        DataSet ds = new DataSet();
                        oAdapter.Fill(ds);

                        // The database list is rebound only when names come back; otherwise it
                        // keeps whatever items it already had.
                        if (ds.Tables[0].Rows.Count != 0)
                        {
                            ListBoxListDatabase.DataSource = ds;
                            ListBoxListDatabase.DataTextField = "DB_Names";
                            ListBoxListDatabase.DataValueField = "DB_Names";
                            ListBoxListDatabase.DataBind();

                            // Every database starts selected, so a database reload with no change
                            // in selection charts all of them.
                            for (int i = 0; i < ListBoxListDatabase.Items.Count; i++)
                            {
                                ListBoxListDatabase.Items[i].Selected = true;
                            }
                        }
                    }

                    using (SqlDataAdapter oAdapter = new SqlDataAdapter(getALlDiskName.ToString(), myConn))
                    {
                        oAdapter.SelectCommand.Parameters.AddWithValue("@JobID", JobID);

                        DataSet ds = new DataSet();
                        oAdapter.Fill(ds);

                        // With no drive rows the list is emptied, leaving nothing for the disk
                        // reload button to pick.
                        if (ds.Tables[0].Rows.Count != 0)
                        {
                            ListBoxDiskDrive.DataSource = ds;
                            ListBoxDiskDrive.DataTextField = "Drive_Name";
                            ListBoxDiskDrive.DataValueField = "Drive_Name";
                            ListBoxDiskDrive.DataBind();

                            myConn.Dispose();
                            myConn.Close();
                        }
                        else
                        {
                            ListBoxDiskDrive.DataSource = null;
                            ListBoxDiskDrive.Items.Clear();
                        }
                    }
                        

                }
                catch (Exception ex)
                {
                    string message2 = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(ex.Message.ToString());

                    string script2 = string.Format("alert({0});", message2);

                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script2, true);
                }
            }

        }

        /// <summary>
        /// Loads the database size growth report; choosendb is a comma-separated list of database
        /// names. With a day count N, the batch sets a start of midnight N days before today and an
        /// end of today at 23:59:59, so N = 7 covers the seven previous days plus today. With
        /// Custom Date it passes the StDt and EdDt ViewState values instead.
        /// </summary>
        private void Chart_Get_All_DB_Size(String JobID, String sinceLastHowManyDay,String choosendb = "")
        {
            String connString = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            using (SqlConnection myConnection = new SqlConnection(connString))
            {
                if (myConnection.State == ConnectionState.Closed)
                {
                    myConnection.Open();
                }

                // With no databases chosen, the literal text 1=1 and is what goes into @DBNames;
                // otherwise the name list goes in.
                String siteid = "1=1 and ";

                if (choosendb.Length > 0)
                {
                    siteid = choosendb;
                }

                string sqlString1 = "declare @startDate datetime= dateadd(day, -cast(@Days as int), cast(getdate() as date)), @EndDate datetime =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ; "
                   + "exec usp_get_db_size_growth_trend_rpt @JobID = @JobID, @DB_Names= @DBNames ,@StartDate =@startDate,@EndDate = @EndDate";
               
                // In this branch @Days is still added below, but the SQL text does not use it, so
                // the non-numeric Custom Date value is never cast to int.
                if (sinceLastHowManyDay == "Custom Date")
                {
                    sqlString1 = "exec usp_get_db_size_growth_trend_rpt @JobID = @JobID, @DB_Names= @DBNames ,@StartDate = @StDt , @EndDate = @EdDt  ";

                }
               
               
                ReportViewerAllDBTotalSize.LocalReport.Refresh();

                ReportViewerAllDBTotalSize.ProcessingMode = ProcessingMode.Local;
                ReportViewerAllDBTotalSize.AsyncRendering = false;
                ReportViewerAllDBTotalSize.ShowToolBar = false;
                ReportViewerAllDBTotalSize.LocalReport.ReportPath = Server.MapPath("~/Reports/Rpt_AllDBTotalSize.rdlc");


                DataSetAlertReports dataSetForReport = new DataSetAlertReports();
                // The adapter gets the connection string rather than myConnection, so Fill opens
                // and closes its own connection and the one opened above is not involved.
                SqlDataAdapter myAdapter1 = new SqlDataAdapter(sqlString1, connString);
                myAdapter1.SelectCommand.Parameters.AddWithValue("@JobID", JobID);
                myAdapter1.SelectCommand.Parameters.AddWithValue("@DBNames", siteid);
                myAdapter1.SelectCommand.Parameters.AddWithValue("@Days", sinceLastHowManyDay);
                myAdapter1.SelectCommand.Parameters.AddWithValue("@StDt", Convert.ToString(ViewState["StDt"]));
                myAdapter1.SelectCommand.Parameters.AddWithValue("@EdDt", Convert.ToString(ViewState["EdDt"]));
                // Rows land in the tbl_All_DBSize table of the typed DataSetAlertReports, which
                // the report data source reads next.
                myAdapter1.Fill(dataSetForReport, "tbl_All_DBSize");

                myConnection.Dispose();
                myConnection.Close();

                // The data source name has to match the dataset name declared inside the .rdlc
                // file, or the report finds no rows.
                ReportDataSource datasource1 = new ReportDataSource("DataSetAlertReports", dataSetForReport.Tables["tbl_All_DBSize"]);

                // Clearing first keeps exactly one data source on the report across repeated
                // postbacks.
                this.ReportViewerAllDBTotalSize.LocalReport.DataSources.Clear();
                this.ReportViewerAllDBTotalSize.LocalReport.DataSources.Add(datasource1);

                if (myConnection.State == System.Data.ConnectionState.Open)
                {
                    myConnection.Dispose();
                    myConnection.Close();
                }

            }
        }

        /// <summary>
        /// Loads the latest drive snapshot for the job. Only rows whose CreateDateTime equals the
        /// job's newest timestamp are kept, grouped by day, drive and server. Used space is the
        /// largest size minus the largest free space, so a 500 GB drive with 120 GB free shows 380
        /// GB used.
        /// </summary>
        private void Chart_Get_All_DiskDrive_Size(String JobID, String sinceLastHowManyDay, String choosendisk="")
        {

            String connString = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            using (SqlConnection myConnection = new SqlConnection(connString))
            {
                if (myConnection.State == ConnectionState.Closed)
                {
                    myConnection.Open();
                }

                // Without a chosen drive the always-true 1=1 keeps every drive; with one, rows are
                // compared to @DriveName, which is added as a parameter in both cases.
                String Sqlstring2 = " 1=1 ";

                if(choosendisk.Length > 0)
                {
                    Sqlstring2 = " [Drive_Name] = @DriveName";
                }


                string sqlString1 = "select D.JobID,A.ServerAddress,[Drive_Name], max([Drive_Size_GB]) DriveSizeGB,max([Drive_Size_GB])-max([Free_Space_GB]) Used_Space_GB , max([Free_Space_GB]) FreeSpaceGB, max([Space_Free_Percentage]) FreeSpaceInPercent, max(Cast([CreateDateTime] as datetime)) [CreateDateTime] from [Alert_ServerDiskSpace] D  with(nolock) Inner join [AlertMe] A  with(nolock)  on D.JobID = A.JobID  where CreateDateTime = (select top 1 [CreateDateTime] from [Alert_ServerDiskSpace] with(nolock) where JobID = @JobID order by [CreateDateTime] desc) and D.JobID = @JobID and "+ Sqlstring2.ToString() + "  group by DATEPART(YEAR, [CreateDateTime]), DATEPART(MONTH, [CreateDateTime]), DATEPART(DAY, [CreateDateTime]), D.JobID, Drive_Name, A.ServerAddress order by CreateDateTime desc";

                ReportViewerRpt_DriveSize.LocalReport.Refresh();

                ReportViewerRpt_DriveSize.ProcessingMode = ProcessingMode.Local;
                ReportViewerRpt_DriveSize.AsyncRendering = false;
                ReportViewerRpt_DriveSize.LocalReport.ReportPath = Server.MapPath("~/Reports/Rpt_DriveSize.rdlc");


                DataSetAlertReports dataSetForReport = new DataSetAlertReports();
                SqlDataAdapter myAdapter1 = new SqlDataAdapter(sqlString1, connString);
                myAdapter1.SelectCommand.Parameters.AddWithValue("@JobID", JobID);
                myAdapter1.SelectCommand.Parameters.AddWithValue("@DriveName", choosendisk);
                myAdapter1.Fill(dataSetForReport, "tbl_Drive_Size");

                myConnection.Dispose();
                myConnection.Close();

                ReportDataSource datasource1 = new ReportDataSource("DataSetAlertReports", dataSetForReport.Tables["tbl_Drive_Size"]);

                this.ReportViewerRpt_DriveSize.LocalReport.DataSources.Clear();
                this.ReportViewerRpt_DriveSize.LocalReport.DataSources.Add(datasource1);

                if (myConnection.State == System.Data.ConnectionState.Open)
                {
                    myConnection.Dispose();
                    myConnection.Close();
                }
            }
        }
        /// <summary>
        /// Loads drive growth over time through usp_rpt_get_disk_Growth. A day count uses the same
        /// window as the database chart, from midnight N days ago to the end of today, at HOUR
        /// level. Custom Date takes the ViewState bounds and asks for DAY level.
        /// </summary>
        private void Chart_Get_Drive_Usage_Log(String JobID, String sinceLastHowManyDay, String choosendisk = "")
        {

            String connString = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            using (SqlConnection myConnection = new SqlConnection(connString))
            {
                if (myConnection.State == ConnectionState.Closed)
                {
                    myConnection.Open();
                }

                // ALL is sent as @DB_Name when no drive is chosen; otherwise the drive name is
                // passed through.
                string sqlChoices = "ALL";

                if (choosendisk.Length > 0)
                {
                    sqlChoices = choosendisk.ToString();
                } 

                string sqlString1 = "declare @startDate datetime= dateadd(day, -cast(@Days as int), cast(getdate() as date)), @EndDate datetime =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ; exec usp_rpt_get_disk_Growth @JobID = @JobID,@StartDate =@startDate,@EndDate = @EndDate ,@rptlevel='HOUR',@DB_Name = @DriveName";

                if (sinceLastHowManyDay == "Custom Date")
                {
                    // The custom bounds arrive as yyyy-MM-dd HH:mm:ss.fff strings written by the
                    // handlers, and SQL Server converts them to datetime on assignment.
                    sqlString1 = "declare @startDate datetime= @StDt, @EndDate datetime = @EdDt ; exec usp_rpt_get_disk_Growth @JobID = @JobID,@StartDate =@startDate,@EndDate = @EndDate ,@rptlevel='DAY' ,@DB_Name = @DriveName";
                }

                ReportViewerRpt_DriveSizeMinuteLog.LocalReport.Refresh();

                ReportViewerRpt_DriveSizeMinuteLog.ProcessingMode = ProcessingMode.Local;
                ReportViewerRpt_DriveSizeMinuteLog.AsyncRendering = false;
                ReportViewerRpt_DriveSizeMinuteLog.LocalReport.ReportPath = Server.MapPath("~/Reports/Rpt_DriveSize_Minutes_Log.rdlc");


                DataSetAlertReports dataSetForReport = new DataSetAlertReports();
                SqlDataAdapter myAdapter1 = new SqlDataAdapter(sqlString1, connString);
                myAdapter1.SelectCommand.Parameters.AddWithValue("@JobID", JobID);
                myAdapter1.SelectCommand.Parameters.AddWithValue("@DriveName", sqlChoices);
                myAdapter1.SelectCommand.Parameters.AddWithValue("@Days", sinceLastHowManyDay);
                myAdapter1.SelectCommand.Parameters.AddWithValue("@StDt", Convert.ToString(ViewState["StDt"]));
                myAdapter1.SelectCommand.Parameters.AddWithValue("@EdDt", Convert.ToString(ViewState["EdDt"]));
                myAdapter1.Fill(dataSetForReport, "tbl_Drive_Size_Log");

                myConnection.Dispose();
                myConnection.Close();

                ReportDataSource datasource1 = new ReportDataSource("DataSetAlertReports", dataSetForReport.Tables["tbl_Drive_Size_Log"]);

                this.ReportViewerRpt_DriveSizeMinuteLog.LocalReport.DataSources.Clear();
                this.ReportViewerRpt_DriveSizeMinuteLog.LocalReport.DataSources.Add(datasource1);

                if (myConnection.State == System.Data.ConnectionState.Open)
                {
                    myConnection.Dispose();
                    myConnection.Close();
                }
            }
        }
        /// <summary>
        /// Loads the overall latest database size report; it takes no date range and always uses
        /// the ALL_DB_SPACE_OVERALL level with an empty database name.
        /// </summary>
        private void Chart_Get_OverallDB_Size(String JobID, String sinceLastHowManyDay)
        {
            String connString = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            using (SqlConnection myConnection = new SqlConnection(connString))
            {
                if (myConnection.State == ConnectionState.Closed)
                {
                    myConnection.Open();
                }

                string sqlString1 = "exec [usp_rpt_DB_Space_Analysis] @JobID =  @JobID ,@DBNAME='',@rptlevel = 'ALL_DB_SPACE_OVERALL' ";


                ReportViewer_Overall_DB_Size.LocalReport.Refresh();

                ReportViewer_Overall_DB_Size.ProcessingMode = ProcessingMode.Local;
                ReportViewer_Overall_DB_Size.AsyncRendering = false;
                ReportViewer_Overall_DB_Size.LocalReport.ReportPath = Server.MapPath("~/Reports/Rpt_Overall_DB_Size.rdlc");
                ReportViewer_Overall_DB_Size.ShowToolBar = false;

                DataSetAlertReports dataSetForReport = new DataSetAlertReports();
                SqlDataAdapter myAdapter1 = new SqlDataAdapter(sqlString1, connString);
                myAdapter1.SelectCommand.Parameters.AddWithValue("@JobID", JobID);
                myAdapter1.Fill(dataSetForReport, "tbl_Overall_Latest_Database_Size");

                myConnection.Dispose();
                myConnection.Close();

                ReportDataSource datasource1 = new ReportDataSource("DataSetAlertReports", dataSetForReport.Tables["tbl_Overall_Latest_Database_Size"]);

                this.ReportViewer_Overall_DB_Size.LocalReport.DataSources.Clear();
                this.ReportViewer_Overall_DB_Size.LocalReport.DataSources.Add(datasource1);

                if (myConnection.State == System.Data.ConnectionState.Open)
                {
                    myConnection.Dispose();
                    myConnection.Close();
                }
            }
        }
        /// <summary>
        /// Binds GridView_OVERALL_DBSIZE to the GRID_OVERALL_ALL_DB_SIZE result for the job. Unlike
        /// the report methods, this command runs on myConnection, which is opened first.
        /// </summary>
        private void GridPopulate_ALL_DB_SIZE(String JobID,String choosendb="")
        {

            String Sqlstring = " Exec [usp_rpt_DB_Space_Analysis] @JobID = @JobID,@DBNAME='',@rptlevel = 'GRID_OVERALL_ALL_DB_SIZE';";

            String connString = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            using (SqlConnection myConnection = new SqlConnection(connString))
            {
                if (myConnection.State == ConnectionState.Closed)
                {
                    myConnection.Open();
                }

              SqlCommand cmdSqlServer = new SqlCommand();
            cmdSqlServer.CommandText = Sqlstring;
            cmdSqlServer.Connection = myConnection;
            cmdSqlServer.Parameters.AddWithValue("@JobID", JobID);

            using (SqlDataAdapter adp = new SqlDataAdapter(cmdSqlServer))
            {
                //** fill into dataset
                DataSet ds = new DataSet();
                adp.Fill(ds);
                   
                if (ds.Tables.Count > 0)
                {
                    GridView_OVERALL_DBSIZE.DataSource = ds.Tables[0];
                    GridView_OVERALL_DBSIZE.DataBind();
                    // Columns indexes the grid's declared columns, so the markup must define at
                    // least five; the fifth is hidden after binding, and the row handler uses its
                    // cell text as a tooltip.
                    GridView_OVERALL_DBSIZE.Columns[4].Visible = false;
                }
               
            }
            cmdSqlServer.Dispose();
                myConnection.Close();
                myConnection.Dispose();
            }
            }
        /// <summary>
        /// Copies the fifth cell's text into the tooltip of the first four cells of each row.
        /// RowDataBound also fires for header and footer rows, so those get the same treatment, and
        /// every row needs at least five cells.
        /// </summary>
        protected void GridView_ALL_DB_SIZE_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            for (int i = 0; i < 4; i++)
            {
                e.Row.Cells[i].ToolTip = e.Row.Cells[4].Text;
            }
        }
        /// <summary>
        /// Keeps the grid row holding the clicked button in Session, then registers a startup
        /// script that opens AnalyzeDBHealth.aspx in a new 1200 by 800 window.
        /// </summary>
        protected void Openrpt_Tbl_SPC_DATEWise(object sender, EventArgs e)
        {
            // If sender is not a Button, the member access throws; if its naming container is not
            // a GridViewRow, null is stored instead.
            Session["GridView_OVERALL_DBSIZE"] = (sender as Button).NamingContainer as GridViewRow;

            String matchvalue = "AnalyzeDBHealth.aspx";

            string sNewWin = "window.open('" + matchvalue + "', '_blank', 'width=1200,height=800,left=100,top=100,resizable=yes');";
            
            ClientScript.RegisterStartupScript(this.GetType(), "script", sNewWin, true);

        }

        /// <summary>
        /// Redraws only the database size chart for the databases selected in ListBoxListDatabase,
        /// using the same date-range handling as the submit button.
        /// </summary>
        protected void Button_DBStorage_Reload_Click(object sender, EventArgs e)
        {
            // Update marks this update panel for re-rendering in the partial postback, so the
            // redrawn chart reaches the browser.
            UpdatePanelDBStorage.Update();
        
            String JobID = DropDownListAlertServer.SelectedValue.ToString();
            String sinceLastHowManyDay = Request.Form["DropDownListDashboardSinceLastNDay"];

            String StartDate = "";
            String EndDate = "";

            // The custom bounds must be in ViewState before Chart_Get_All_DB_Size reads them, so
            // they are written here on every reload.
            if (Request.Form["DropDownListDashboardSinceLastNDay"].ToString() == "Custom Date")
            {
                StartDate = Convert.ToDateTime(TextBoxStartDate.Text).ToString("yyyy-MM-dd HH:mm:ss.fff");
                ViewState["StDt"] = StartDate.ToString();
                DateTime dtEndDate = Convert.ToDateTime(TextBoxEndDate.Text);
                EndDate = (dtEndDate.TimeOfDay == TimeSpan.Zero ? dtEndDate.AddDays(1).AddSeconds(-1) : dtEndDate).ToString("yyyy-MM-dd HH:mm:ss.fff");
                ViewState["EdDt"] = EndDate.ToString();

                if (Convert.ToDateTime(TextBoxStartDate.Text) > Convert.ToDateTime(TextBoxEndDate.Text))
                {
                    String message_2 = "Start date can not be greater than End date , Please correct Date filter criteria.";

                    string js_2 = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(message_2.ToString());

                    string script_2 = string.Format("alert({0});", js_2);

                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script_2, true);

                    return;
                }
            }



            //dropdown selected items
            String siteid = "";
            // Builds a comma-separated name list: selecting A and B gives A,B, after the loop, and
            // the trailing comma is then removed to leave A,B. ListItem.ToString returns the item
            // text, which here equals the database name.
            foreach (ListItem item in ListBoxListDatabase.Items)
            {
                if (item.Selected)
                    siteid+= item.ToString() + ",";
            }
            // With nothing selected the string stays empty, and Chart_Get_All_DB_Size falls back
            // to its default filter text.
            if (siteid.Length > 0)
                siteid = siteid.Remove(siteid.Length - 1,1);

            Chart_Get_All_DB_Size(JobID.ToString(),sinceLastHowManyDay.ToString(),siteid.ToString());
        }

        /// <summary>
        /// Redraws the drive snapshot and drive usage charts for one drive from ListBoxDiskDrive.
        /// Only the first selected drive is used, taken from SelectedItem, which is null when no
        /// drive is selected.
        /// </summary>
        protected void Button_DiskStorage_Reload_Click(object sender, EventArgs e)
        {
            UpdatePanelDisk.Update();

            String JobID = DropDownListAlertServer.SelectedValue.ToString();
            String sinceLastHowManyDay = Request.Form["DropDownListDashboardSinceLastNDay"];


            String StartDate = "";
            String EndDate = "";

            // The bounds go to ViewState here because Chart_Get_Drive_Usage_Log reads them; the
            // snapshot chart does not use a range.
            if (Request.Form["DropDownListDashboardSinceLastNDay"].ToString() == "Custom Date")
            {
                StartDate = Convert.ToDateTime(TextBoxStartDate.Text).ToString("yyyy-MM-dd HH:mm:ss.fff");
                ViewState["StDt"] = StartDate.ToString();
                DateTime dtEndDate = Convert.ToDateTime(TextBoxEndDate.Text);
                EndDate = (dtEndDate.TimeOfDay == TimeSpan.Zero ? dtEndDate.AddDays(1).AddSeconds(-1) : dtEndDate).ToString("yyyy-MM-dd HH:mm:ss.fff");
                ViewState["EdDt"] = EndDate.ToString();

                if (Convert.ToDateTime(TextBoxStartDate.Text) > Convert.ToDateTime(TextBoxEndDate.Text))
                {
                    String message_2 = "Start date can not be greater than End date , Please correct Date filter criteria.";

                    string js_2 = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(message_2.ToString());

                    string script_2 = string.Format("alert({0});", js_2);

                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script_2, true);

                    return;
                }
            }


            //dropdown selected items
            String siteid = ListBoxDiskDrive.SelectedItem.Value.ToString();

            // Both charts get the same drive, so the snapshot and the usage log describe the same
            // disk.
            Chart_Get_All_DiskDrive_Size(JobID.ToString(), sinceLastHowManyDay.ToString(), siteid.ToString());
            Chart_Get_Drive_Usage_Log(JobID.ToString(), sinceLastHowManyDay.ToString(), siteid.ToString());
        }

        /// <summary>
        /// On a customer change, rebinds the server list to that customer's jobs; the JobID it
        /// returns is discarded here.
        /// </summary>
        protected void DropDownList_CustName_SelectedIndexChanged(object sender, EventArgs e)
        {

            String siteid = DropDownList_CustName.SelectedValue.ToString();

            get_AlertServer_List(siteid.ToString());
        }
    }

}
