/*
 * Draws a performance page for one monitored server. The user picks a customer, then a server (an
 * alert job) and a period, and the submit handler builds twelve views of that server's recorded
 * counters. All of the data comes from usp_rpt_srvr_performace_cntr, called with a fixed record
 * type, level and counter name per view and with the parameters from Add_Report_Parameters. A
 * period is either a day count that the SQL turns into a date range, or a custom range that the
 * submit handler stores in ViewState before any chart method reads it. The two connection-count
 * views go to RDLC ReportViewers in local mode. The other ten become a canvas plus an inline
 * Chart.js script written into Literal controls, and errors reach the user as browser alert
 * scripts.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;
using System.Configuration;
using System.Data;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Security.Cryptography;

namespace MySQLBackupWebApp
{
    public partial class AnalyzeServerPerformanceKPI : System.Web.UI.Page
    {
        /// <summary>
        /// On the first GET only, this fills both drop-downs and seeds the custom-range keys.
        /// Postbacks skip the block, so the bound items and selections come back from view state
        /// instead of being rebound. Any failure inside the try is swallowed, leaving the lists
        /// unfilled with no message.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                // Seeding "" rather than leaving the keys absent means Add_Report_Parameters sends
                // empty strings, not DBNull, for @RptStDt and @RptEdDt until a custom range is
                // submitted. Only the custom-date SQL text reads these two parameters.
                ViewState["StDt"] = "";
                ViewState["EdDt"] = "";

                try
                {
                    // Passing "" leaves the server list unfiltered by customer: length 0 is not
                    // over 5, which selects the 1=1 branch. The returned job id is not used here.
                    get_AlertServer_List("");

                    DataTable dt = new DataTable();
                    // The WITH (NOLOCK) hint reads the view without taking shared locks, so the
                    // list can include rows from transactions that have not committed. Rows arrive
                    // sorted by CustName, which is the order the drop-down shows.
                    dt = ExecuteNow.GetData("SELECT * FROM [vw_get_cust_details] with(nolock) order by CustName");
                    DropDownList_CustName.DataSource = dt;
                    DropDownList_CustName.DataValueField = "Cust_ID";
                    DropDownList_CustName.DataTextField = "CustName";
                    DropDownList_CustName.DataBind();

                    // The prompt is inserted after DataBind so it becomes item 0 and is selected
                    // by default. Its value is a 36-character string, so when it is posted through
                    // the change handler, get_AlertServer_List takes the customer-filter branch
                    // with that value.
                    DropDownList_CustName.Items.Insert(0, new System.Web.UI.WebControls.ListItem("Select Site/Customer", "18BAB621-6A38-48A0-866E-43DE1163C94D"));
                }
                catch (Exception er)
                {

                }

            }
        }

        /// <summary>
        /// Binds DropDownListAlertServer to the alert jobs (JobType 8, not deleted, pull-type
        /// schedule) that the session user may access, optionally limited to one customer. It
        /// returns the first row's JobID, or "" when anything inside the try fails. The incoming id
        /// is copied to custID before siteid is reused to hold a SQL fragment, so the parameter
        /// still gets the original value.
        /// </summary>
        public string get_AlertServer_List(string siteid)
        {
            string fJobID = "";
            string custID = siteid;
            // The length test is the only switch. Any value longer than 5 characters, such as a
            // 36-character GUID, adds the Cust_ID condition bound to @CustID, while "" or a short
            // value gives the always-true 1=1. A null siteid throws here, before the try.
            if (siteid.ToString().Length > 5)
            {
                siteid = " J.[Cust_ID] = @CustID and ";
            }
            else
            {
                siteid =" 1=1 and ";
            }

            // This read sits outside the try, so a missing session entry throws a
            // NullReferenceException to the caller instead of returning "". Page_Load's catch
            // swallows it, but the customer change handler has no catch.
            string appUserID = Session["_APP_User_ID"].ToString();
            // Only the two fixed fragments chosen above are concatenated; the customer and user
            // values travel as parameters. The udf_get_users_access_to_server subquery limits the
            // rows to jobs granted to @AppUserID. The display text joins server address and job
            // name with " | ", showing a null job name as empty.
            string SQLConnect = "select J.[JobID],J.[JobName] AlertJobName,A.[ServerAddress]+' | '+isnull(J.[JobName],'') ServerAddress,s.[Sch_Description]+ ': '+ s.[Frequency]+' Minute' from [AlertMe] A  with(nolock)  inner join [JobMaster] J  with(nolock)  on A.JobID = J.JobID inner join [ScheduleDetailMaster] S  with(nolock) on A.JobID = S.JobID where J.[JobType] = 8 and J.IsDeleted = 0 and S.IsDataPullType = 1 and " + siteid.ToString() + " A.JobID in (select jobid from udf_get_users_access_to_server(@AppUserID)) order by A.[ServerAddress]";
            // Every query on this page uses the connection string named SQLPlanner_Compact_DB. A
            // missing entry makes the indexer return null, and this line then throws outside the
            // try.
            string Connectionstr = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            try
            {
                using (SqlConnection cnn1 = new SqlConnection(Connectionstr))
                {
                    // A new SqlConnection starts Closed (value 0), so this always opens. The
                    // adapter then works on the already open connection, and Fill leaves it open
                    // afterwards.
                    if (cnn1.State == 0)
                    {
                        cnn1.Open();
                    }

                    using (SqlDataAdapter dataadapter = new SqlDataAdapter(SQLConnect, cnn1))
                    {
                        // @CustID is added in both branches; when the 1=1 fragment is used, the
                        // statement simply never refers to it.
                        dataadapter.SelectCommand.Parameters.AddWithValue("@CustID", custID);
                        dataadapter.SelectCommand.Parameters.AddWithValue("@AppUserID", appUserID);
                        DataSet ds = new DataSet();
                        dataadapter.Fill(ds);
                        // Fill still creates a table when the query returns no rows, so this test
                        // passes on an empty result. DataBind then empties the list, and Rows[0]
                        // throws IndexOutOfRangeException, which the catch turns into a "" return.
                        if (ds.Tables.Count > 0)
                        {
                            DropDownListAlertServer.DataSource = ds.Tables[0];
                            DropDownListAlertServer.DataTextField = "ServerAddress";
                            DropDownListAlertServer.DataValueField = "JobID";
                            DropDownListAlertServer.DataBind(); //Binding DataTable to DropDownList
                            // Because of the ORDER BY, the first row has the lowest ServerAddress,
                            // the same item a freshly bound list shows as selected.
                            fJobID = ds.Tables[0].Rows[0]["JobID"].ToString();
                        }
                    }
                    cnn1.Close();
                    cnn1.Dispose();
                }
                return fJobID;

            }
            catch (Exception er)
            {
                // Every failure from opening through binding ends here with an empty id. If only
                // the Rows[0] read failed, the list already holds the newly bound rows.
                fJobID = "";
                return fJobID;
            }
        }

        private void Add_Report_Parameters(SqlCommand cmd, string JobID, string sinceLastHowManyDay)
        {
            cmd.Parameters.AddWithValue("@RptJobID", (object)JobID ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@RptSinceDays", (object)sinceLastHowManyDay ?? DBNull.Value);
            // The ViewState values are the "yyyy-MM-dd HH:mm:ss.fff" strings that the submit
            // handler writes, so this must run after the handler stores them for the current
            // request. Otherwise the values from the previous custom submit, or the "" seeded on
            // first load, are sent.
            cmd.Parameters.AddWithValue("@RptStDt", (object)ViewState["StDt"]?.ToString() ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@RptEdDt", (object)ViewState["EdDt"]?.ToString() ?? DBNull.Value);
        }

        ///*----------------CHART CHACRT----------------*/
        private void Chart_Get_No_Of_connection(string JobID, string sinceLastHowManyDay, string ShowDismissData)
        {
            // Fills the database-level connection-count viewer in three steps. It switches the
            // viewer to local processing with a fixed RDLC path, loads the procedure's rows into
            // the typed DataSetAlertReports table tbl_srvr_perf_cntr, and attaches that table as
            // the report's only data source. Unlike the literal-chart methods below, nothing here
            // catches errors, so a failure propagates to the submit handler and stops every later
            // chart call.
            string Connectionstr = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            using (SqlConnection cnn1 = new SqlConnection(Connectionstr))
            {
                if (cnn1.State == 0)
                {
                    cnn1.Open();
                }

                // In the rolling window, @RptSinceDays is cast to int. With "7", the start is
                // today at 00:00 minus 7 days and the end is today at 23:59:59.000, so the range
                // covers seven full past days plus all of today. A non-numeric value makes the
                // cast fail in SQL Server, and the Fill below throws.
                string sqlquery = "declare @startDate datetime= dateadd(day, -cast(@RptSinceDays as int), cast(getdate() as date)), @EndDate datetime =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ; exec usp_rpt_srvr_performace_cntr  @JobID = @RptJobID,@StartDate =@startDate,@EndDate = @EndDate ,@RecordType = 'NUMBEROFCONNECTION_DETAILS' ,@RptLevel = 'DB' ";

                // The match against the option text posted by the page is exact and
                // case-sensitive; any other value is treated as a day count by the rolling SQL.
                if (sinceLastHowManyDay == "Custom Date")
                {
                    // The custom range is passed straight through. An end date typed without a
                    // time is moved to the end of that day when the range is read.
                    sqlquery = "declare @startDate datetime=  @RptStDt,  @EndDate datetime =@RptEdDt ; exec usp_rpt_srvr_performace_cntr  @JobID = @RptJobID,@StartDate =@startDate,@EndDate = @EndDate ,@RecordType = 'NUMBEROFCONNECTION_DETAILS' ,@RptLevel = 'DB' ";
                }

                ReportViewerNo_Of_Connection_Count.LocalReport.Refresh();
                // Local processing renders the RDLC in this process from the data sources supplied
                // below. With AsyncRendering false, the report is rendered into the page response
                // itself rather than loaded by a separate request afterwards.
                ReportViewerNo_Of_Connection_Count.ProcessingMode = Microsoft.Reporting.WebForms.ProcessingMode.Local;
                ReportViewerNo_Of_Connection_Count.AsyncRendering = false;
                ReportViewerNo_Of_Connection_Count.ShowToolBar = false;
                // MapPath turns the app-relative path into a physical file path, and the viewer
                // loads the report definition from that file.
                ReportViewerNo_Of_Connection_Count.LocalReport.ReportPath = Server.MapPath("~/Reports/Rpt_No_Of_Conn_Count.rdlc");

                DataSetAlertReports dutterRPT = new DataSetAlertReports();
                // This adapter is built from the connection string, so Fill opens and closes a
                // connection of its own for the query.
                SqlDataAdapter sqldata1 = new SqlDataAdapter(sqlquery, Connectionstr);
                // 900 seconds is 15 minutes, far longer than the 120-second limit most literal
                // charts below use.
                sqldata1.SelectCommand.CommandTimeout = 900;
                Add_Report_Parameters(sqldata1.SelectCommand, JobID, sinceLastHowManyDay);
                // The rows land in the typed set's table named tbl_srvr_perf_cntr, the same name
                // looked up when the report data source is built below.
                sqldata1.Fill(dutterRPT, "tbl_srvr_perf_cntr");
                cnn1.Dispose();
                cnn1.Close();

                // The first argument must equal the dataset name declared inside the RDLC file,
                // because LocalReport binds data sources by that name.
                Microsoft.Reporting.WebForms.ReportDataSource rds = new Microsoft.Reporting.WebForms.ReportDataSource("DataSetAlertReports", dutterRPT.Tables["tbl_srvr_perf_cntr"]);
                // Clearing first leaves exactly one data source, so repeated submits do not pile
                // up sources on the viewer.
                ReportViewerNo_Of_Connection_Count.LocalReport.DataSources.Clear();
                ReportViewerNo_Of_Connection_Count.LocalReport.DataSources.Add(rds);

                if (cnn1.State == ConnectionState.Open)
                {
                    cnn1.Dispose();
                    cnn1.Close();
                }
            }
        }

        private void Chart_Get_No_Of_connection_Srvr_Level(string JobID, string sinceLastHowManyDay, string ShowDismissData)
        {
            string Connectionstr = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            using (SqlConnection cnn1 = new SqlConnection(Connectionstr))
            {
                if (cnn1.State == 0)
                {
                    cnn1.Open();
                }

                // The period logic is the same as in the database-level report; only the trailing
                // @RptLevel literal changes.
                string sqlquery = "declare @startDate datetime= dateadd(day, -cast(@RptSinceDays as int), cast(getdate() as date)), @EndDate datetime =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ; exec usp_rpt_srvr_performace_cntr  @JobID = @RptJobID,@StartDate =@startDate,@EndDate = @EndDate ,@RecordType = 'NUMBEROFCONNECTION_DETAILS' ,@RptLevel = 'SERVER' ";

                if (sinceLastHowManyDay == "Custom Date")
                {
                    sqlquery = "declare @startDate datetime=  @RptStDt,  @EndDate datetime =@RptEdDt ; exec usp_rpt_srvr_performace_cntr  @JobID = @RptJobID,@StartDate =@startDate,@EndDate = @EndDate ,@RecordType = 'NUMBEROFCONNECTION_DETAILS' ,@RptLevel = 'SERVER' ";
                }

                ReportViewerNo_Of_Connection_Count_Srvr_Level.LocalReport.Refresh();
                ReportViewerNo_Of_Connection_Count_Srvr_Level.ProcessingMode = Microsoft.Reporting.WebForms.ProcessingMode.Local;
                ReportViewerNo_Of_Connection_Count_Srvr_Level.AsyncRendering = false;
                ReportViewerNo_Of_Connection_Count_Srvr_Level.ShowToolBar = false;
                ReportViewerNo_Of_Connection_Count_Srvr_Level.LocalReport.ReportPath = Server.MapPath("~/Reports/Rpt_No_Of_Conn_Count_Srvr_Level.rdlc");

                DataSetAlertReports dutterRPT = new DataSetAlertReports();
                SqlDataAdapter sqldata1 = new SqlDataAdapter(sqlquery, Connectionstr);
                sqldata1.SelectCommand.CommandTimeout = 900;
                Add_Report_Parameters(sqldata1.SelectCommand, JobID, sinceLastHowManyDay);
                sqldata1.Fill(dutterRPT, "tbl_srvr_perf_cntr_Srvr");
                cnn1.Dispose();
                cnn1.Close();

                // The data source keeps the name DataSetAlertReports even though the table
                // differs, so this second RDLC has to declare a dataset under that same name.
                Microsoft.Reporting.WebForms.ReportDataSource rds = new Microsoft.Reporting.WebForms.ReportDataSource("DataSetAlertReports", dutterRPT.Tables["tbl_srvr_perf_cntr_Srvr"]);
                ReportViewerNo_Of_Connection_Count_Srvr_Level.LocalReport.DataSources.Clear();
                ReportViewerNo_Of_Connection_Count_Srvr_Level.LocalReport.DataSources.Add(rds);

                if (cnn1.State == ConnectionState.Open)
                {
                    cnn1.Dispose();
                    cnn1.Close();
                }
            }
        }

        /// <summary>
        /// Renders one Chart.js line chart as literal HTML. It runs the procedure for the 'Cache
        /// Pages' counter at 'MINUTE' level on its own connection and loads the rows into a
        /// DataTable. It then concatenates a canvas element and an inline script, taking the labels
        /// from CreateDateTime and the data from Val. The nine methods after it reuse this layout,
        /// differing in counter name, level, columns, target Literal and captions.
        /// </summary>
        private void Chart_Get_Perf_Cntr_CachePage(string JobID, string sinceLastHowManyDay)
        {
            string Connectionstr = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            using (SqlConnection con = new SqlConnection(Connectionstr))
            {
                if (con.State == 0)
                {
                    con.Open();
                }

                // The counter name 'Cache Pages' is a literal inside the SQL text, not a
                // parameter; only the job and the dates vary per call. The rows are read below by
                // the column names CreateDateTime and Val, and a missing column throws
                // ArgumentException outside the try, which reaches the submit handler's catch.
                string sqlquery = "declare @startDate datetime= dateadd(day, -cast(@RptSinceDays as int), cast(getdate() as date)), @EndDate datetime =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ; exec usp_rpt_srvr_performace_cntr @Perf_Cntr_Name  = 'Cache Pages',  @JobID = @RptJobID,@StartDate =@startDate,@EndDate = @EndDate ,@RecordType =  'PERFORMANCE_COUNTER_DETAILS' ,@RptLevel ='MINUTE' ";

                if (sinceLastHowManyDay == "Custom Date")
                {
                    sqlquery = "declare @startDate datetime= @RptStDt, @EndDate datetime =@RptEdDt ; exec usp_rpt_srvr_performace_cntr  @Perf_Cntr_Name  = 'Cache Pages', @JobID = @RptJobID,@StartDate =@startDate,@EndDate = @EndDate ,@RecordType =  'PERFORMANCE_COUNTER_DETAILS' ,@RptLevel ='MINUTE'  ";
                }

                SqlCommand cmd = new SqlCommand(sqlquery, con);
                // The limit is 120 seconds. On a timeout, ExecuteReader throws a SqlException that
                // the catch below turns into an alert.
                cmd.CommandTimeout = 120;
                Add_Report_Parameters(cmd, JobID, sinceLastHowManyDay);
                DataTable dt = new DataTable();
                try
                {
                    // Load reads every row into dt before the connection is closed. If
                    // ExecuteReader throws, dt stays an empty table, so the Rows.Count test below
                    // leaves the literal cleared.
                    SqlDataReader reader = cmd.ExecuteReader();
                    dt.Load(reader, LoadOption.OverwriteChanges);
                    con.Close();

                }
                catch (Exception er)
                {
                    // JavaScriptSerializer.Serialize wraps the message in double quotes and
                    // escapes quotes and control characters, so it can sit directly inside
                    // alert(...) as a JavaScript string literal. Every catch on this page
                    // registers with the same type and an empty key. ScriptManager emits only the
                    // first block for a given type and key, so when several charts fail in one
                    // postback only the first alert appears.
                    string StrExceptionTemp = new JavaScriptSerializer().Serialize(" Error : " + er.Message.ToString());
                    string scriptAleart = string.Format("alert({0});", StrExceptionTemp);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", scriptAleart, true);
                }
                if (dt != null)
                {
                    String DT = "";
                    // The canvas and the script go into one string so the inline script runs after
                    // the canvas is already in the document, and getElementById can find it. The
                    // canvas id has to match the id used in the getElementById call and be unique
                    // among the page's charts.
                    DT = "<div role=\"tabpanel\" class=\"tab-pane active\" id=\"line\">  <canvas id=\"line-chart-Perf_Cntr_CachePage\" class=\"chartjs-render-monitor\" width=\"400px\" height=\"350px\"></canvas> </div>";

                    DT = DT + "<script>";
                    // The label array opened here is closed only inside the row branch. With no
                    // rows, this partial string is discarded because the literal is never
                    // assigned.
                    DT = DT + "new Chart(document.getElementById(\"line-chart-Perf_Cntr_CachePage\").getContext('2d'), { type: 'line', data: {labels: [";
                    LiteralCachePage.Text = "";
                    // The Literal is emptied first, so with zero rows no chart from a previous
                    // render stays on screen.
                    if (dt.Rows.Count > 0)
                    {
                        string p = "";
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            // Each timestamp is wrapped in double quotes and followed by a comma:
                            // two rows give "t1","t2", plus a final comma that the Substring below
                            // removes. DateTime.ToString() uses the server's current culture, so
                            // the label format follows that culture.
                            p = p + "\"" + dt.Rows[i]["CreateDateTime"].ToString() + "\",";
                        }

                        ////to remove last commas in string  
                        p = p.Substring(0, p.Length - 1);

                        DT = DT + p;

                        // This closes the labels array and opens the single dataset's data array;
                        // the label string two steps later closes both the data array and the
                        // dataset object.
                        DT = DT + "],datasets: [{ data: [";

                        string dtr_thrta = "";
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            // Values are written unquoted, as JavaScript numbers via ToString():
                            // Val 512 and 530.5 give 512,530.5 once the trailing comma is cut. A
                            // database null becomes "", which leaves an empty slot between two
                            // commas in the array.
                            dtr_thrta = dtr_thrta + dt.Rows[i]["Val"].ToString() + ",";
                        }

                        ////to remove last commas in string  
                        dtr_thrta = dtr_thrta.Substring(0, dtr_thrta.Length - 1);

                        DT = DT + dtr_thrta;

                        // In Chart.js, lineTension 0 draws straight segments between points,
                        // radius 1.5 keeps the point markers small, and fill false leaves the area
                        // under the line unshaded.
                        DT = DT + "],label: \"CachePage In MB\",borderColor: \"#1e293b\",backgroundColor: \"#1e293b\",lineTension: 0,borderWidth: 2,radius: 1.5, fill: false }";
                        // responsive false keeps the canvas at the width and height in its
                        // attributes instead of resizing it to the container; the title text is
                        // drawn above the plot.
                        DT = DT + "]},options: {responsive: false,maintainAspectRatio: false, title: { display: true, text: 'Cache Page Usage - (MB)'} ,axisX:{title:{display: true,text:'Date Time'} , gridThickness: 2}    }";
                        DT = DT + "});";
                        DT = DT + "</script>";
                        // The literal is assigned only when rows exist. A Literal writes its Text
                        // into the page, so the markup and the script reach the browser as built
                        // here.
                        LiteralCachePage.Text = DT;

                    }

                }

                if (con.State == ConnectionState.Open)
                {
                    con.Dispose();
                    con.Close();
                }
            }
        }

        /// <summary>
        /// Follows the same steps as the cache-page chart for the 'Database pages' counter at
        /// 'MINUTE' level, drawing into LiteralDatabasePages under the canvas id
        /// line-chart-Perf_Cntr_DBPage.
        /// </summary>
        private void Chart_Get_Perf_Cntr_DatabasePages (string JobID, string sinceLastHowManyDay)
        {
            string Connectionstr = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            using (SqlConnection con = new SqlConnection(Connectionstr))
            {
                if (con.State == 0)
                {
                    con.Open();
                }

                // Only the counter name differs from the cache-page query; the period handling,
                // record type and level are identical.
                string sqlquery = "declare @startDate datetime= dateadd(day, -cast(@RptSinceDays as int), cast(getdate() as date)), @EndDate datetime =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ; exec usp_rpt_srvr_performace_cntr @Perf_Cntr_Name  = 'Database pages',  @JobID = @RptJobID,@StartDate =@startDate,@EndDate = @EndDate ,@RecordType =  'PERFORMANCE_COUNTER_DETAILS' ,@RptLevel ='MINUTE' ";

                if (sinceLastHowManyDay == "Custom Date")
                {
                    sqlquery = "declare @startDate datetime= @RptStDt, @EndDate datetime =@RptEdDt ; exec usp_rpt_srvr_performace_cntr  @Perf_Cntr_Name  = 'Database pages', @JobID = @RptJobID,@StartDate =@startDate,@EndDate = @EndDate ,@RecordType =  'PERFORMANCE_COUNTER_DETAILS' ,@RptLevel ='MINUTE'  ";
                }

                SqlCommand cmd = new SqlCommand(sqlquery, con);
                cmd.CommandTimeout = 120;
                Add_Report_Parameters(cmd, JobID, sinceLastHowManyDay);
                DataTable dt = new DataTable();
                try
                {
                    SqlDataReader reader = cmd.ExecuteReader();
                    dt.Load(reader, LoadOption.OverwriteChanges);
                    con.Close();

                }
                catch (Exception er)
                {
                    string StrExceptionTemp = new JavaScriptSerializer().Serialize(" Error : " + er.Message.ToString());
                    string scriptAleart = string.Format("alert({0});", StrExceptionTemp);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", scriptAleart, true);
                }
                if (dt != null)
                {
                    String DT = "";
                    DT = "<div role=\"tabpanel\" class=\"tab-pane active\" id=\"line\"> <canvas id=\"line-chart-Perf_Cntr_DBPage\" class=\"chartjs-render-monitor\" width=\"400px\" height=\"350px\"></canvas> </div>";

                    DT = DT + "<script>";
                    DT = DT + "new Chart(document.getElementById(\"line-chart-Perf_Cntr_DBPage\").getContext('2d'), { type: 'line', data: {labels: [";
                    LiteralDatabasePages.Text = "";
                    if (dt.Rows.Count > 0)
                    {
                        string p = "";
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            p = p + "\"" + dt.Rows[i]["CreateDateTime"].ToString() + "\",";
                        }

                        ////to remove last commas in string  
                        p = p.Substring(0, p.Length - 1);

                        DT = DT + p;

                        DT = DT + "],datasets: [{ data: [";

                        string dtr_thrta = "";
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            dtr_thrta = dtr_thrta + dt.Rows[i]["Val"].ToString() + ",";
                        }

                        ////to remove last commas in string  
                        dtr_thrta = dtr_thrta.Substring(0, dtr_thrta.Length - 1);

                        DT = DT + dtr_thrta;

                        // The series label says MB, but this code does no unit conversion, so the
                        // values are plotted exactly as the procedure returns them in Val.
                        DT = DT + "],label: \"Database Page In MB\",borderColor: \"#1e293b\",backgroundColor: \"#1e293b\",lineTension: 0,borderWidth: 2,radius: 1.5, fill: false }";
                        DT = DT + "]},options: {responsive: false,maintainAspectRatio: false, title: { display: true,text: 'Database Page Usage - (MB)'} ,axisX:{title:{display: true,text:'Date Time'} , gridThickness: 2}    }";
                        DT = DT + "});";
                        DT = DT + "</script>";
                        LiteralDatabasePages.Text = DT;

                    }

                }

                if (con.State == ConnectionState.Open)
                {
                    con.Dispose();
                    con.Close();
                }
            }
        }

        /// <summary>
        /// Follows the same steps for the 'SQL Cache Memory' counter at 'MINUTE' level, writing its
        /// chart into LiteralSQLCacheMemory under its own canvas id.
        /// </summary>
        private void Chart_Get_Perf_Cntr_SQLCacheMemory (string JobID, string sinceLastHowManyDay)
        {
            string Connectionstr = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            using (SqlConnection con = new SqlConnection(Connectionstr))
            {
                if (con.State == 0)
                {
                    con.Open();
                }

                // Apart from the counter name, this query text matches the cache-page and
                // database-page queries character for character in its period logic.
                string sqlquery = "declare @startDate datetime= dateadd(day, -cast(@RptSinceDays as int), cast(getdate() as date)), @EndDate datetime =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ; exec usp_rpt_srvr_performace_cntr @Perf_Cntr_Name  = 'SQL Cache Memory',  @JobID = @RptJobID,@StartDate =@startDate,@EndDate = @EndDate ,@RecordType =  'PERFORMANCE_COUNTER_DETAILS' ,@RptLevel ='MINUTE' ";

                if (sinceLastHowManyDay == "Custom Date")
                {
                    sqlquery = "declare @startDate datetime= @RptStDt, @EndDate datetime =@RptEdDt ; exec usp_rpt_srvr_performace_cntr  @Perf_Cntr_Name  = 'SQL Cache Memory', @JobID = @RptJobID,@StartDate =@startDate,@EndDate = @EndDate ,@RecordType =  'PERFORMANCE_COUNTER_DETAILS' ,@RptLevel ='MINUTE'  ";
                }

                SqlCommand cmd = new SqlCommand(sqlquery, con);
                cmd.CommandTimeout = 120;
                Add_Report_Parameters(cmd, JobID, sinceLastHowManyDay);
                DataTable dt = new DataTable();
                try
                {
                    SqlDataReader reader = cmd.ExecuteReader();
                    dt.Load(reader, LoadOption.OverwriteChanges);
                    con.Close();

                }
                catch (Exception er)
                {
                    string StrExceptionTemp = new JavaScriptSerializer().Serialize(" Error : " + er.Message.ToString());
                    string scriptAleart = string.Format("alert({0});", StrExceptionTemp);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", scriptAleart, true);
                }
                if (dt != null)
                {
                    String DT = "";
                    DT = "<div role=\"tabpanel\" class=\"tab-pane active\" id=\"line\"> <canvas id=\"line-chart-Perf_Cntr_SQLCacheMemory\" class=\"chartjs-render-monitor\" width=\"400px\" height=\"350px\"></canvas> </div>";

                    DT = DT + "<script>";
                    DT = DT + "new Chart(document.getElementById(\"line-chart-Perf_Cntr_SQLCacheMemory\").getContext('2d'), { type: 'line', data: {labels: [";
                    LiteralSQLCacheMemory.Text = "";
                    if (dt.Rows.Count > 0)
                    {
                        string p = "";
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            p = p + "\"" + dt.Rows[i]["CreateDateTime"].ToString() + "\",";
                        }

                        ////to remove last commas in string  
                        p = p.Substring(0, p.Length - 1);

                        DT = DT + p;

                        DT = DT + "],datasets: [{ data: [";

                        string dtr_thrta = "";
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            dtr_thrta = dtr_thrta + dt.Rows[i]["Val"].ToString() + ",";
                        }

                        ////to remove last commas in string  
                        dtr_thrta = dtr_thrta.Substring(0, dtr_thrta.Length - 1);

                        DT = DT + dtr_thrta;

                        DT = DT + "],label: \"SQL Cache Memory In MB\",borderColor: \"#1e293b\",backgroundColor: \"#1e293b\",lineTension: 0,borderWidth: 2,radius: 1.5, fill: false }";
                        DT = DT + "]},options: {responsive: false,maintainAspectRatio: false, title: { display: true,text: 'SQL Cache Memory Usage - (MB)'} ,axisX:{title:{display: true,text:'Date Time'} , gridThickness: 2}    }";
                        DT = DT + "});";
                        DT = DT + "</script>";
                        LiteralSQLCacheMemory.Text = DT;

                    }

                }

                if (con.State == ConnectionState.Open)
                {
                    con.Dispose();
                    con.Close();
                }
            }
        }

        private void Chart_Get_Perf_Cntr_PageLifeExpectency (string JobID, string sinceLastHowManyDay)
        {
            string Connectionstr = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            using (SqlConnection con = new SqlConnection(Connectionstr))
            {
                if (con.State == 0)
                {
                    con.Open();
                }

                // The rolling and custom texts both carry 'COUNTS_MINUTE', so the level stays the
                // same whichever period branch is chosen.
                string sqlquery = "declare @startDate datetime= dateadd(day, -cast(@RptSinceDays as int), cast(getdate() as date)), @EndDate datetime =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ; exec usp_rpt_srvr_performace_cntr @Perf_Cntr_Name  = 'Page Life Expectency in seconds',  @JobID = @RptJobID,@StartDate =@startDate,@EndDate = @EndDate ,@RecordType =  'PERFORMANCE_COUNTER_DETAILS' ,@RptLevel ='COUNTS_MINUTE' ";

                if (sinceLastHowManyDay == "Custom Date")
                {
                    sqlquery = "declare @startDate datetime= @RptStDt, @EndDate datetime =@RptEdDt ; exec usp_rpt_srvr_performace_cntr  @Perf_Cntr_Name  = 'Page Life Expectency in seconds', @JobID = @RptJobID,@StartDate =@startDate,@EndDate = @EndDate ,@RecordType =  'PERFORMANCE_COUNTER_DETAILS' ,@RptLevel ='COUNTS_MINUTE'  ";
                }

                SqlCommand cmd = new SqlCommand(sqlquery, con);
                cmd.CommandTimeout = 120;
                Add_Report_Parameters(cmd, JobID, sinceLastHowManyDay);
                DataTable dt = new DataTable();
                try
                {
                    SqlDataReader reader = cmd.ExecuteReader();
                    dt.Load(reader, LoadOption.OverwriteChanges);
                    con.Close();

                }
                catch (Exception er)
                {
                    string StrExceptionTemp = new JavaScriptSerializer().Serialize(" Error : " + er.Message.ToString());
                    string scriptAleart = string.Format("alert({0});", StrExceptionTemp);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", scriptAleart, true);
                }
                if (dt != null)
                {
                    String DT = "";
                    DT = "<div role=\"tabpanel\" class=\"tab-pane active\" id=\"line\"> <canvas id=\"line-chart-Perf_Cntr_PageLifeExpectencyinseconds\" class=\"chartjs-render-monitor\" width=\"400px\" height=\"350px\"></canvas> </div>";

                    DT = DT + "<script>";
                    DT = DT + "new Chart(document.getElementById(\"line-chart-Perf_Cntr_PageLifeExpectencyinseconds\").getContext('2d'), { type: 'line', data: {labels: [";
                    LiteralPageLifeExpectencyinseconds.Text = "";
                    if (dt.Rows.Count > 0)
                    {
                        string p = "";
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            p = p + "\"" + dt.Rows[i]["CreateDateTime"].ToString() + "\",";
                        }

                        ////to remove last commas in string  
                        p = p.Substring(0, p.Length - 1);

                        DT = DT + p;

                        DT = DT + "],datasets: [{ data: [";

                        string dtr_thrta = "";
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            dtr_thrta = dtr_thrta + dt.Rows[i]["Val"].ToString() + ",";
                        }

                        ////to remove last commas in string  
                        dtr_thrta = dtr_thrta.Substring(0, dtr_thrta.Length - 1);

                        DT = DT + dtr_thrta;

                        DT = DT + "],label: \"Page Life Expectency\",borderColor: \"#1e293b\",backgroundColor: \"#1e293b\",lineTension: 0,borderWidth: 2,radius: 1.5, fill: false }";
                        DT = DT + "]},options: {responsive: false,maintainAspectRatio: false, title: { display: true,text: 'Page Life Expectency'} ,axisX:{title:{display: true,text:'Date Time'} , gridThickness: 2}    }";
                        DT = DT + "});";
                        DT = DT + "</script>";
                        LiteralPageLifeExpectencyinseconds.Text = DT;

                    }

                }

                if (con.State == ConnectionState.Open)
                {
                    con.Dispose();
                    con.Close();
                }
            }
        }

        /// <summary>
        /// Follows the same steps for the 'BufferCacheHitRatio' counter at 'MINUTE' level. It is
        /// the only single-series chart here that sets y-axis scale options.
        /// </summary>
        private void Chart_Get_Perf_Cntr_BufferCacheHitRatio(string JobID, string sinceLastHowManyDay)
        {
            string Connectionstr = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            using (SqlConnection con = new SqlConnection(Connectionstr))
            {
                if (con.State == 0)
                {
                    con.Open();
                }

                string sqlquery = "declare @startDate datetime= dateadd(day, -cast(@RptSinceDays as int), cast(getdate() as date)), @EndDate datetime =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ; exec usp_rpt_srvr_performace_cntr @Perf_Cntr_Name  = 'BufferCacheHitRatio',  @JobID = @RptJobID,@StartDate =@startDate,@EndDate = @EndDate ,@RecordType =  'PERFORMANCE_COUNTER_DETAILS' ,@RptLevel ='MINUTE' ";

                if (sinceLastHowManyDay == "Custom Date")
                {
                    sqlquery = "declare @startDate datetime= @RptStDt, @EndDate datetime =@RptEdDt ; exec usp_rpt_srvr_performace_cntr  @Perf_Cntr_Name  = 'BufferCacheHitRatio', @JobID = @RptJobID,@StartDate =@startDate,@EndDate = @EndDate ,@RecordType =  'PERFORMANCE_COUNTER_DETAILS' ,@RptLevel ='MINUTE'  ";
                }

                SqlCommand cmd = new SqlCommand(sqlquery, con);
                cmd.CommandTimeout = 120;
                Add_Report_Parameters(cmd, JobID, sinceLastHowManyDay);
                DataTable dt = new DataTable();
                try
                {
                    SqlDataReader reader = cmd.ExecuteReader();
                    dt.Load(reader, LoadOption.OverwriteChanges);
                    con.Close();

                }
                catch (Exception er)
                {
                    string StrExceptionTemp = new JavaScriptSerializer().Serialize(" Error : " + er.Message.ToString());
                    string scriptAleart = string.Format("alert({0});", StrExceptionTemp);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", scriptAleart, true);
                }
                if (dt != null)
                {
                    String DT = "";
                    DT = "<div role=\"tabpanel\" class=\"tab-pane active\" id=\"line\"> <canvas id=\"line-chart-Perf_Cntr_BufferCacheHitRatio\" class=\"chartjs-render-monitor\" width=\"400px\" height=\"350px\"></canvas> </div>";

                    DT = DT + "<script>";
                    DT = DT + "new Chart(document.getElementById(\"line-chart-Perf_Cntr_BufferCacheHitRatio\").getContext('2d'), { type: 'line', data: {labels: [";
                    LiteralBufferCacheHitRatio.Text = "";
                    if (dt.Rows.Count > 0)
                    {
                        string p = "";
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            p = p + "\"" + dt.Rows[i]["CreateDateTime"].ToString() + "\",";
                        }

                        ////to remove last commas in string  
                        p = p.Substring(0, p.Length - 1);

                        DT = DT + p;

                        DT = DT + "],datasets: [{ data: [";

                        string dtr_thrta = "";
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            dtr_thrta = dtr_thrta + dt.Rows[i]["Val"].ToString() + ",";
                        }

                        ////to remove last commas in string  
                        dtr_thrta = dtr_thrta.Substring(0, dtr_thrta.Length - 1);

                        DT = DT + dtr_thrta;

                        DT = DT + "],label: \"Buffer Cache Hit Ratio In Percent\",borderColor: \"#1e293b\",backgroundColor: \"#1e293b\",lineTension: 0,borderWidth: 2,radius: 1.5, fill: false }";
                        // The yAxes ticks start the axis at 0 and suggest 100 as its top, so a
                        // ratio such as 98 is drawn against a 0 to 100 scale rather than a range
                        // zoomed to the data. Because the maximum is only suggested, values above
                        // 100 would still extend the axis.
                        DT = DT + "]},options: {responsive: false,maintainAspectRatio: false, title: { display: true,text: 'Buffer Cache Hit Ratio'} , scales: {yAxes: [{display: true,  ticks: {beginAtZero:true, suggestedMin: 0,suggestedMax: 100}}]} , axisX:{title:{display: true,text:'Date Time'}, gridThickness: 2}    }";
                        DT = DT + "});";
                        DT = DT + "</script>";
                        LiteralBufferCacheHitRatio.Text = DT;

                    }

                }

                if (con.State == ConnectionState.Open)
                {
                    con.Dispose();
                    con.Close();
                }
            }
        }

        /// <summary>
        /// Follows the same steps for the 'Checkpointpagessec' counter, sent with its own level
        /// 'CHECKPOINT_PAGES_SEC', and writes into LiteralCheckpointpagessec.
        /// </summary>
        private void Chart_Get_Perf_Cntr_CHECKPOINT_PAGES(string JobID, string sinceLastHowManyDay)
        {
            string Connectionstr = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            using (SqlConnection con = new SqlConnection(Connectionstr))
            {
                if (con.State == 0)
                {
                    con.Open();
                }

                // Both the counter name and the level are fixed literals here; the job id and the
                // date range are the only values bound per call.
                string sqlquery = "declare @startDate datetime= dateadd(day, -cast(@RptSinceDays as int), cast(getdate() as date)), @EndDate datetime =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ; exec usp_rpt_srvr_performace_cntr @Perf_Cntr_Name  = 'Checkpointpagessec',  @JobID = @RptJobID,@StartDate =@startDate,@EndDate = @EndDate ,@RecordType =  'PERFORMANCE_COUNTER_DETAILS' ,@RptLevel ='CHECKPOINT_PAGES_SEC' ";

                if (sinceLastHowManyDay == "Custom Date")
                {
                    sqlquery = "declare @startDate datetime= @RptStDt, @EndDate datetime =@RptEdDt ; exec usp_rpt_srvr_performace_cntr  @Perf_Cntr_Name  = 'Checkpointpagessec', @JobID = @RptJobID,@StartDate =@startDate,@EndDate = @EndDate ,@RecordType =  'PERFORMANCE_COUNTER_DETAILS' ,@RptLevel ='CHECKPOINT_PAGES_SEC'  ";
                }

                SqlCommand cmd = new SqlCommand(sqlquery, con);
                cmd.CommandTimeout = 120;
                Add_Report_Parameters(cmd, JobID, sinceLastHowManyDay);
                DataTable dt = new DataTable();
                try
                {
                    SqlDataReader reader = cmd.ExecuteReader();
                    dt.Load(reader, LoadOption.OverwriteChanges);
                    con.Close();

                }
                catch (Exception er)
                {
                    string StrExceptionTemp = new JavaScriptSerializer().Serialize(" Error : " + er.Message.ToString());
                    string scriptAleart = string.Format("alert({0});", StrExceptionTemp);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", scriptAleart, true);
                }
                if (dt != null)
                {
                    String DT = "";
                    DT = "<div role=\"tabpanel\" class=\"tab-pane active\" id=\"line\"> <canvas id=\"line-chart-Perf_Cntr_Checkpointpagessec\" class=\"chartjs-render-monitor\" width=\"400px\" height=\"350px\"></canvas> </div>";

                    DT = DT + "<script>";
                    DT = DT + "new Chart(document.getElementById(\"line-chart-Perf_Cntr_Checkpointpagessec\").getContext('2d'), { type: 'line', data: {labels: [";
                    LiteralCheckpointpagessec.Text = "";
                    if (dt.Rows.Count > 0)
                    {
                        string p = "";
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            p = p + "\"" + dt.Rows[i]["CreateDateTime"].ToString() + "\",";
                        }

                        ////to remove last commas in string  
                        p = p.Substring(0, p.Length - 1);

                        DT = DT + p;

                        DT = DT + "],datasets: [{ data: [";

                        string dtr_thrta = "";
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            dtr_thrta = dtr_thrta + dt.Rows[i]["Val"].ToString() + ",";
                        }

                        ////to remove last commas in string  
                        dtr_thrta = dtr_thrta.Substring(0, dtr_thrta.Length - 1);

                        DT = DT + dtr_thrta;

                        DT = DT + "],label: \"Check Point Pages per second\",borderColor: \"#1e293b\",backgroundColor: \"#1e293b\",lineTension: 0,borderWidth: 2,radius: 1.5, fill: false }";
                        DT = DT + "]},options: {responsive: false,maintainAspectRatio: false, title: { display: true,text: 'Check Point Pages per second'} ,axisX:{title:{display: true,text:'Date Time'} , gridThickness: 2}    }";
                        DT = DT + "});";
                        DT = DT + "</script>";
                        LiteralCheckpointpagessec.Text = DT;

                    }

                }

                if (con.State == ConnectionState.Open)
                {
                    con.Dispose();
                    con.Close();
                }
            }

        }

        /// <summary>
        /// Follows the same steps for the 'Lock Memory' counter at 'MINUTE' level, writing into
        /// LiteralLockMemory; the values are plotted as returned under an MB caption.
        /// </summary>
        private void Chart_Get_Perf_Cntr_LockMemory(string JobID, string sinceLastHowManyDay)
        {
            string Connectionstr = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            using (SqlConnection con = new SqlConnection(Connectionstr))
            {
                if (con.State == 0)
                {
                    con.Open();
                }

                string sqlquery = "declare @startDate datetime= dateadd(day, -cast(@RptSinceDays as int), cast(getdate() as date)), @EndDate datetime =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ; exec usp_rpt_srvr_performace_cntr @Perf_Cntr_Name  = 'Lock Memory',  @JobID = @RptJobID,@StartDate =@startDate,@EndDate = @EndDate ,@RecordType =  'PERFORMANCE_COUNTER_DETAILS' ,@RptLevel ='MINUTE' ";

                if (sinceLastHowManyDay == "Custom Date")
                {
                    sqlquery = "declare @startDate datetime= @RptStDt, @EndDate datetime =@RptEdDt ; exec usp_rpt_srvr_performace_cntr  @Perf_Cntr_Name  = 'Lock Memory', @JobID = @RptJobID,@StartDate =@startDate,@EndDate = @EndDate ,@RecordType =  'PERFORMANCE_COUNTER_DETAILS' ,@RptLevel ='MINUTE'  ";
                }

                SqlCommand cmd = new SqlCommand(sqlquery, con);
                cmd.CommandTimeout = 120;
                Add_Report_Parameters(cmd, JobID, sinceLastHowManyDay);
                DataTable dt = new DataTable();
                try
                {
                    SqlDataReader reader = cmd.ExecuteReader();
                    dt.Load(reader, LoadOption.OverwriteChanges);
                    con.Close();

                }
                catch (Exception er)
                {
                    string StrExceptionTemp = new JavaScriptSerializer().Serialize(" Error : " + er.Message.ToString());
                    string scriptAleart = string.Format("alert({0});", StrExceptionTemp);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", scriptAleart, true);
                }
                if (dt != null)
                {
                    String DT = "";
                    DT = "<div role=\"tabpanel\" class=\"tab-pane active\" id=\"line\"> <canvas id=\"line-chart-Perf_Cntr_LockMemory\" class=\"chartjs-render-monitor\" width=\"400px\" height=\"350px\"></canvas> </div>";

                    DT = DT + "<script>";
                    DT = DT + "new Chart(document.getElementById(\"line-chart-Perf_Cntr_LockMemory\").getContext('2d'), { type: 'line', data: {labels: [";
                    LiteralLockMemory.Text = "";
                    if (dt.Rows.Count > 0)
                    {
                        string p = "";
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            p = p + "\"" + dt.Rows[i]["CreateDateTime"].ToString() + "\",";
                        }

                        ////to remove last commas in string  
                        p = p.Substring(0, p.Length - 1);

                        DT = DT + p;

                        DT = DT + "],datasets: [{ data: [";

                        string dtr_thrta = "";
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            dtr_thrta = dtr_thrta + dt.Rows[i]["Val"].ToString() + ",";
                        }

                        ////to remove last commas in string  
                        dtr_thrta = dtr_thrta.Substring(0, dtr_thrta.Length - 1);

                        DT = DT + dtr_thrta;

                        DT = DT + "],label: \"Lock Memory In MB\",borderColor: \"#1e293b\",backgroundColor: \"#1e293b\",lineTension: 0,borderWidth: 2,radius: 1.5, fill: false }";
                        DT = DT + "]},options: {responsive: false,maintainAspectRatio: false, title: { display: true,text: 'Lock Memory (MB)'} ,axisX:{title:{display: true,text:'Date Time'} , gridThickness: 2}    }";
                        DT = DT + "});";
                        DT = DT + "</script>";
                        LiteralLockMemory.Text = DT;

                    }

                }

                if (con.State == ConnectionState.Open)
                {
                    con.Dispose();
                    con.Close();
                }
            }
        }

        /// <summary>
        /// Draws two series on one chart from a single MEMORY_USAGE_DETAILS query at 'BUFFER_POOL'
        /// level with an empty counter name. Each row supplies Buffer_Pool_Committed and
        /// Buffer_Pool_Visible instead of Val, and both values share that row's timestamp label.
        /// </summary>
        private void Chart_Get_Perf_Cntr_BufferPoolMemory(string JobID, string sinceLastHowManyDay)
        {
            string Connectionstr = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            using (SqlConnection con = new SqlConnection(Connectionstr))
            {
                if (con.State == 0)
                {
                    con.Open();
                }

                // The empty string for @Perf_Cntr_Name is sent in both period variants; the record
                // type and level alone select what this query returns.
                string sqlquery = "declare @startDate datetime= dateadd(day, -cast(@RptSinceDays as int), cast(getdate() as date)), @EndDate datetime =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ; exec usp_rpt_srvr_performace_cntr @Perf_Cntr_Name  = '',  @JobID = @RptJobID,@StartDate =@startDate,@EndDate = @EndDate ,@RecordType =  'MEMORY_USAGE_DETAILS' ,@RptLevel ='BUFFER_POOL' ";

                if (sinceLastHowManyDay == "Custom Date")
                {
                    sqlquery = "declare @startDate datetime= @RptStDt, @EndDate datetime =@RptEdDt ; exec usp_rpt_srvr_performace_cntr  @Perf_Cntr_Name  = '', @JobID = @RptJobID,@StartDate =@startDate,@EndDate = @EndDate ,@RecordType =  'MEMORY_USAGE_DETAILS' ,@RptLevel ='BUFFER_POOL'  ";
                }

                SqlCommand cmd = new SqlCommand(sqlquery, con);
                cmd.CommandTimeout = 120;
                Add_Report_Parameters(cmd, JobID, sinceLastHowManyDay);
                DataTable dt = new DataTable();
                try
                {
                    SqlDataReader reader = cmd.ExecuteReader();
                    dt.Load(reader, LoadOption.OverwriteChanges);
                    con.Close();

                }
                catch (Exception er)
                {
                    string StrExceptionTemp = new JavaScriptSerializer().Serialize(" Error : " + er.Message.ToString());
                    string scriptAleart = string.Format("alert({0});", StrExceptionTemp);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", scriptAleart, true);
                }
                if (dt != null)
                {
                    String DT = "";
                    DT = "<div role=\"tabpanel\" class=\"tab-pane active\" id=\"line\"> <canvas id=\"line-chart-Perf_Cntr_BufferPoolMemory\" class=\"chartjs-render-monitor\" width=\"400px\" height=\"350px\"></canvas> </div>";

                    DT = DT + "<script>";
                    DT = DT + "new Chart(document.getElementById(\"line-chart-Perf_Cntr_BufferPoolMemory\").getContext('2d'), { type: 'line', data: {labels: [";
                    LiteralBufferPoolMemory.Text = "";
                    if (dt.Rows.Count > 0)
                    {
                        string p = "";
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            p = p + "\"" + dt.Rows[i]["CreateDateTime"].ToString() + "\",";
                        }

                        ////to remove last commas in string  
                        p = p.Substring(0, p.Length - 1);

                        DT = DT + p;

                        DT = DT + "],datasets: [{ data: [";

                        string dtr_thrta = "";
                        string dtr_Buffer_Pool_CachedUsed = "";
                        // One pass over the rows builds both value strings, so each series has
                        // exactly one point per label.
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            dtr_thrta = dtr_thrta + dt.Rows[i]["Buffer_Pool_Committed"].ToString() + ",";
                            dtr_Buffer_Pool_CachedUsed = dtr_Buffer_Pool_CachedUsed + dt.Rows[i]["Buffer_Pool_Visible"].ToString() + ",";
                        }

                        ////to remove last commas in string  
                        dtr_thrta = dtr_thrta.Substring(0, dtr_thrta.Length - 1);

                        DT = DT + dtr_thrta;

                        // This dataset object ends with "}," so the second object can follow in
                        // the same datasets array. The second one closes without a comma, and the
                        // options string then supplies the "]}" that ends the array and the data
                        // block.
                        DT = DT + "],label: \"Buffer Pool Commited\",borderColor: \"#1e293b\",backgroundColor: \"#1e293b\",lineTension: 0,borderWidth: 2,radius: 1.5, fill: false },";

                        dtr_Buffer_Pool_CachedUsed = dtr_Buffer_Pool_CachedUsed.Substring(0, dtr_Buffer_Pool_CachedUsed.Length - 1);
                        // The second series gets a different color (#33a8ff) so the two lines can
                        // be told apart in the legend and the plot.
                        DT = DT + "{ data: [" + dtr_Buffer_Pool_CachedUsed + "],label: \"Buffer Pool Visible\",borderColor: \"#33a8ff\",backgroundColor: \"#33a8ff\",lineTension: 0,borderWidth: 2,radius: 1.5, fill: false }";

                        DT = DT + "]},options: {responsive: false,maintainAspectRatio: false, title: { display: true,text: 'Buffer Pool Memory (MB)'} ,axisX:{title:{display: true,text:'Date Time'} , gridThickness: 2}  }";
                        DT = DT + "});";
                        DT = DT + "</script>";
                        LiteralBufferPoolMemory.Text = DT;

                    }

                }

                if (con.State == ConnectionState.Open)
                {
                    con.Dispose();
                    con.Close();
                }
            }
        }

        /// <summary>
        /// Follows the same steps with 'LAZYWRITES_SEC' as both the counter name and the level,
        /// drawing into LiteralLazyWrite under a per-second caption.
        /// </summary>
        private void Chart_Get_Perf_Cntr_LazyWrite(string JobID, string sinceLastHowManyDay)
        {

            string Connectionstr = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            using (SqlConnection con = new SqlConnection(Connectionstr))
            {
                if (con.State == 0)
                {
                    con.Open();
                }

                // Here the level string repeats the counter name; the procedure receives both
                // exactly as written.
                string sqlquery = "declare @startDate datetime= dateadd(day, -cast(@RptSinceDays as int), cast(getdate() as date)), @EndDate datetime =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ; exec usp_rpt_srvr_performace_cntr @Perf_Cntr_Name  = 'LAZYWRITES_SEC',  @JobID = @RptJobID,@StartDate =@startDate,@EndDate = @EndDate ,@RecordType =  'PERFORMANCE_COUNTER_DETAILS' ,@RptLevel ='LAZYWRITES_SEC' ";

                if (sinceLastHowManyDay == "Custom Date")
                {
                    sqlquery = "declare @startDate datetime= @RptStDt, @EndDate datetime =@RptEdDt ; exec usp_rpt_srvr_performace_cntr  @Perf_Cntr_Name  = 'LAZYWRITES_SEC', @JobID = @RptJobID,@StartDate =@startDate,@EndDate = @EndDate ,@RecordType =  'PERFORMANCE_COUNTER_DETAILS' ,@RptLevel ='LAZYWRITES_SEC'  ";
                }

                SqlCommand cmd = new SqlCommand(sqlquery, con);
                cmd.CommandTimeout = 120;
                Add_Report_Parameters(cmd, JobID, sinceLastHowManyDay);
                DataTable dt = new DataTable();
                try
                {
                    SqlDataReader reader = cmd.ExecuteReader();
                    dt.Load(reader, LoadOption.OverwriteChanges);
                    con.Close();

                }
                catch (Exception er)
                {
                    string StrExceptionTemp = new JavaScriptSerializer().Serialize(" Error : " + er.Message.ToString());
                    string scriptAleart = string.Format("alert({0});", StrExceptionTemp);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", scriptAleart, true);
                }
                if (dt != null)
                {
                    String DT = "";
                    DT = "<div role=\"tabpanel\" class=\"tab-pane active\" id=\"line\"> <canvas id=\"line-chart-Perf_Cntr_LAZYWRITES_SEC\" class=\"chartjs-render-monitor\" width=\"400px\" height=\"350px\"></canvas> </div>";

                    DT = DT + "<script>";
                    DT = DT + "new Chart(document.getElementById(\"line-chart-Perf_Cntr_LAZYWRITES_SEC\").getContext('2d'), { type: 'line', data: {labels: [";
                    LiteralLazyWrite.Text = "";
                    if (dt.Rows.Count > 0)
                    {
                        string p = "";
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            p = p + "\"" + dt.Rows[i]["CreateDateTime"].ToString() + "\",";
                        }

                        ////to remove last commas in string  
                        p = p.Substring(0, p.Length - 1);

                        DT = DT + p;

                        DT = DT + "],datasets: [{ data: [";

                        string dtr_thrta = "";
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            dtr_thrta = dtr_thrta + dt.Rows[i]["Val"].ToString() + ",";
                        }

                        ////to remove last commas in string  
                        dtr_thrta = dtr_thrta.Substring(0, dtr_thrta.Length - 1);

                        DT = DT + dtr_thrta;

                        DT = DT + "],label: \"Lazy Write Count per Second\",borderColor: \"#1e293b\",backgroundColor: \"#1e293b\",lineTension: 0,borderWidth: 2,radius: 1.5, fill: false }";
                        DT = DT + "]},options: {responsive: false,maintainAspectRatio: false, title: { display: true,text: 'Lazy Write /Second'} ,axisX:{title:{display: true,text:'Date Time'} , gridThickness: 2}    }";
                        DT = DT + "});";
                        DT = DT + "</script>";
                        LiteralLazyWrite.Text = DT;

                    }

                }

                if (con.State == ConnectionState.Open)
                {
                    con.Dispose();
                    con.Close();
                }
            }

        }

        /// <summary>
        /// Plots three series, BatchRequests, SQL_Compilations and SQL_Re_Compilations, from one
        /// query at level 'SQL_COMPILATION' with an empty counter name. Its command limit is 600
        /// seconds, five times the 120 used by the single-counter charts.
        /// </summary>
        private void Chart_Get_Perf_Cntr_SQL_COMPILATION(string JobID, string sinceLastHowManyDay)
        {
            string Connectionstr = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            using (SqlConnection con = new SqlConnection(Connectionstr))
            {
                if (con.State == 0)
                {
                    con.Open();
                }

                string sqlquery = "declare @startDate datetime= dateadd(day, -cast(@RptSinceDays as int), cast(getdate() as date)), @EndDate datetime =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ; exec usp_rpt_srvr_performace_cntr @Perf_Cntr_Name  = '',  @JobID = @RptJobID,@StartDate =@startDate,@EndDate = @EndDate ,@RecordType =  'PERFORMANCE_COUNTER_DETAILS' ,@RptLevel ='SQL_COMPILATION' ";

                if (sinceLastHowManyDay == "Custom Date")
                {
                    sqlquery = "declare @startDate datetime= @RptStDt, @EndDate datetime =@RptEdDt ; exec usp_rpt_srvr_performace_cntr  @Perf_Cntr_Name  = '', @JobID = @RptJobID,@StartDate =@startDate,@EndDate = @EndDate ,@RecordType =  'PERFORMANCE_COUNTER_DETAILS' ,@RptLevel ='SQL_COMPILATION'  ";
                }

                SqlCommand cmd = new SqlCommand(sqlquery, con);
                cmd.CommandTimeout = 600;
                Add_Report_Parameters(cmd, JobID, sinceLastHowManyDay);
                DataTable dt = new DataTable();
                try
                {
                    SqlDataReader reader = cmd.ExecuteReader();
                    dt.Load(reader, LoadOption.OverwriteChanges);
                    con.Close();

                }
                catch (Exception er)
                {
                    string StrExceptionTemp = new JavaScriptSerializer().Serialize(" Error : " + er.Message.ToString());
                    string scriptAleart = string.Format("alert({0});", StrExceptionTemp);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", scriptAleart, true);
                }
                if (dt != null)
                {
                    String DT = "";
                    DT = "<div role=\"tabpanel\" class=\"tab-pane active\" id=\"line\"> <canvas id=\"line-chart-Perf_Cntr_tb_perf_SQL_COMPILATION\" class=\"chartjs-render-monitor\" width=\"400px\" height=\"350px\"></canvas> </div>";

                    DT = DT + "<script>";
                    DT = DT + "new Chart(document.getElementById(\"line-chart-Perf_Cntr_tb_perf_SQL_COMPILATION\").getContext('2d'), { type: 'line', data: {labels: [";
                    LiteralSQLCompliation.Text = "";
                    if (dt.Rows.Count > 0)
                    {
                        string p = "";
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            p = p + "\"" + dt.Rows[i]["CreateDateTime"].ToString() + "\",";
                        }

                        ////to remove last commas in string  
                        p = p.Substring(0, p.Length - 1);

                        DT = DT + p;

                        DT = DT + "],datasets: [{ data: [";

                        string dtr_thrta = "";
                        string dtr_Buffer_Pool_CachedUsed = "";
                        string dtr_Buffer_Pool_Misc = "";
                        // One loop fills all three strings, so each series stays aligned with the
                        // label array built from the same rows.
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            dtr_thrta = dtr_thrta + dt.Rows[i]["BatchRequests"].ToString() + ",";
                            dtr_Buffer_Pool_CachedUsed = dtr_Buffer_Pool_CachedUsed + dt.Rows[i]["SQL_Compilations"].ToString() + ",";
                            dtr_Buffer_Pool_Misc = dtr_Buffer_Pool_Misc + dt.Rows[i]["SQL_Re_Compilations"].ToString() + ",";
                        }

                        ////to remove last commas in string  
                        dtr_thrta = dtr_thrta.Substring(0, dtr_thrta.Length - 1);

                        DT = DT + dtr_thrta;

                        // The first two dataset objects end with "},", and the third closes
                        // without one before the options string ends the array.
                        DT = DT + "],label: \"Batch Requests\",borderColor: \"#1e293b\",backgroundColor: \"#1e293b\",lineTension: 0,borderWidth: 2,radius: 1.5, fill: false },";

                        dtr_Buffer_Pool_CachedUsed = dtr_Buffer_Pool_CachedUsed.Substring(0, dtr_Buffer_Pool_CachedUsed.Length - 1);
                        DT = DT + "{ data: [" + dtr_Buffer_Pool_CachedUsed + "],label: \"Compilations\",borderColor: \"#33a8ff\",backgroundColor: \"#33a8ff\",lineTension: 0,borderWidth: 2,radius: 1.5, fill: false },";
                        dtr_Buffer_Pool_Misc = dtr_Buffer_Pool_Misc.Substring(0, dtr_Buffer_Pool_Misc.Length - 1);
                        DT = DT + "{ data: [" + dtr_Buffer_Pool_Misc + "],label: \"Re-Compilations\",borderColor: \"#7f7f7f\",backgroundColor: \"#7f7f7f\",lineTension: 0,borderWidth: 2,radius: 1.5, fill: false }";

                        DT = DT + "]},options: {responsive: false,maintainAspectRatio: false, title: { display: true,text: 'Batch Request, SQL Compilation & Re-Compilation /Sec'} ,axisX:{title:{display: true,text:'Date Time'} , gridThickness: 2}    }";
                        DT = DT + "});";
                        DT = DT + "</script>";
                        LiteralSQLCompliation.Text = DT;

                    }

                }

                if (con.State == ConnectionState.Open)
                {
                    con.Dispose();
                    con.Close();
                }
            }
        }
        /*----------------CHART CHACRT----------------*/



        protected void ButtonAlertReportSubmit_Click(object sender, EventArgs e)
        {

            /*License checking code*/
            ExecuteNow.licence_Professional_Key_Retrieve_DB();
            // The license call just above fills ExecuteNow.Globals, which these lines then read.
            // They run outside the try, so an exception from the call or from Convert.ToInt32 on
            // LIC_ID escapes this handler instead of becoming an alert.
            string LIC_MODE = "";
            string LIC_GUID = ExecuteNow.Globals.LIC_GUID;
            int LIC_ID = Convert.ToInt32(ExecuteNow.Globals.LIC_ID);
            int LIC_QTY = ExecuteNow.Globals.LIC_QTY;
            string MSG_TO_USER = ExecuteNow.Globals.MSG_TO_USER;
            string InstallDate = ExecuteNow.Globals.InstallDate;
            LIC_MODE = ExecuteNow.Globals.TRAIL_OR_PROF;
            int SQLPLanner_Usage_Total_Unique_Server_Found = ExecuteNow.Globals.SQLPLanner_Usage_Total_Unique_Server_Found;
            string SRVR_TODAY_DATE = ExecuteNow.Globals.SRVR_TODAY_DATE;

            // The gate needs both a job-limit result above 9 and LIC_MODE exactly "TRIAL". It then
            // shows the message and returns before any chart is built, so the report panel keeps
            // its previous visibility. Convert.ToInt16 throws on a value it cannot convert to a
            // short, again outside the try.
            if (Convert.ToInt16(ExecuteNow.licence_JobLimit_Demo_Professional()) > 9 && LIC_MODE == "TRIAL")
            {
                string StrExceptionTemp = "SQL Planner free version allows only to create upto 5 jobs, in combination of Alert or Jobs, either you can delete existing job and create new job or please purchase professional edition for full access.";
                StrExceptionTemp = new JavaScriptSerializer().Serialize(StrExceptionTemp.ToString());
                string scriptAleart = string.Format("alert({0});", "" + StrExceptionTemp + "");
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", scriptAleart, true);
                return;
            }
            /*License checking code END*/

            try
            {
                // Both stay "" on the rolling path; only the custom-date branch assigns them.
                string dtm_StartDate = "";
                string dtm_EndDate = "";

                // The period selector is read straight from the posted form by field name. A
                // missing field makes ToString() throw a NullReferenceException, which the catch
                // below shows as an alert.
                if ((Request.Form["DropDownListDashboardSinceLastNDay"].ToString()) == "Custom Date")
                {
                    /*Date Fitlering*/
                    dtm_StartDate = Convert.ToDateTime(TextBoxStartDate.Text).ToString("yyyy-MM-dd HH:mm:ss.fff");
                    // ViewState is written before the start/end check below, so a rejected range
                    // still replaces the stored one. The rolling-window SQL never reads these
                    // values.
                    ViewState["StDt"] = dtm_StartDate.ToString();
                    // Convert.ToDateTime parses with the server's current culture. Empty or
                    // unparseable text throws FormatException, which reaches the user through the
                    // catch below.
                    DateTime dtEndDate = Convert.ToDateTime(TextBoxEndDate.Text);
                    // A date-only end parses to 00:00:00, so AddDays(1).AddSeconds(-1) gives
                    // 23:59:59 of the same day, formatted with .000 milliseconds. An end carrying
                    // any time of day, even 00:00:01, is kept unchanged.
                    dtm_EndDate = (dtEndDate.TimeOfDay == TimeSpan.Zero ? dtEndDate.AddDays(1).AddSeconds(-1) : dtEndDate).ToString("yyyy-MM-dd HH:mm:ss.fff");
                    ViewState["EdDt"] = dtm_EndDate.ToString();

                    // The comparison re-parses the typed text rather than using the widened end. A
                    // start at 10:00 on the same day as a date-only end (00:00) is therefore
                    // rejected, while two equal date-only values pass.
                    if (Convert.ToDateTime(TextBoxStartDate.Text) > Convert.ToDateTime(TextBoxEndDate.Text))
                    {
                        string strExceptionGet = "Start date can not be greater than End date , Please correct Date filter criteria.";
                        strExceptionGet = new JavaScriptSerializer().Serialize(strExceptionGet.ToString());
                        string scriptAleart = string.Format("alert({0});", "" + strExceptionGet + "");
                        ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", scriptAleart, true);
                        return;
                    }
                }

                // The panel is made visible before any chart is built. If a step below throws, the
                // catch alerts while the panel stays shown with whichever charts had already been
                // filled.
                Panel_Show_Server_AnalyticReport.Visible = true;

                // The caption is cleared here, then rebuilt below from the server text and the
                // period; ViewState keeps it across later postbacks.
                ViewState["SinceLastNDayParameter"] = "";

                
                string StrTime = "Start " + DateTime.Now.ToString();
                
                ReportViewerNo_Of_Connection_Count.Visible = true;
                ReportViewerNo_Of_Connection_Count_Srvr_Level.Visible = true;
                object strTst1 = 1;
                object strTst2 = 0;

                // This yields the text '1','0', single quotes included, and it goes only to the
                // two report-viewer methods.
                string ShowDismissData = "'" + strTst1.ToString() + "','" + strTst2.ToString() + "'";
                // An empty server list gives SelectedValue "" and SelectedItem null. The caption
                // lines below then throw a NullReferenceException before any chart runs, and the
                // catch shows it as an alert.
                string JobID = DropDownListAlertServer.SelectedValue.ToString();
                // This is the same posted value that chose the date branch above; every chart
                // receives it and picks between its rolling and custom SQL texts by it.
                string sinceLastHowManyDay = Request.Form["DropDownListDashboardSinceLastNDay"];
                if (sinceLastHowManyDay == "Custom Date")
                {
                    // The caption shows the stored formatted strings, so a date-only end appears
                    // here as 23:59:59.000 of that day.
                    ViewState["SinceLastNDayParameter"] = "Report is displayed for Server - " + DropDownListAlertServer.SelectedItem.Text.ToString() + ", from  : " + ViewState["StDt"].ToString() + " to : " + ViewState["EdDt"].ToString();
                }
                else
                {
                    // With a posted value of "30", the caption ends "Since last 30 days."
                    ViewState["SinceLastNDayParameter"] = "Report is displayed for Server - " + DropDownListAlertServer.SelectedItem.Text.ToString() + ", Since last " + sinceLastHowManyDay.ToString() + " days.";
                }

               
           
                // The calls run one after another, each on its own connection, so their command
                // limits alone add up to 3480 seconds (2×900 + 9×120 + 600). The two report
                // methods have no catch, so a failure there skips every later chart. Query
                // failures inside the ten literal-chart methods are caught there and the sequence
                // continues.
                Chart_Get_No_Of_connection(JobID, sinceLastHowManyDay, ShowDismissData);

                Chart_Get_No_Of_connection_Srvr_Level(JobID, sinceLastHowManyDay, ShowDismissData);

                // From here on, each call replaces one Literal's content or clears it when the
                // query returns no rows or fails.
                Chart_Get_Perf_Cntr_CachePage(JobID, sinceLastHowManyDay);

                Chart_Get_Perf_Cntr_DatabasePages(JobID, sinceLastHowManyDay);

                Chart_Get_Perf_Cntr_SQLCacheMemory(JobID, sinceLastHowManyDay);

                Chart_Get_Perf_Cntr_PageLifeExpectency(JobID, sinceLastHowManyDay);

                Chart_Get_Perf_Cntr_BufferCacheHitRatio(JobID, sinceLastHowManyDay);

                Chart_Get_Perf_Cntr_CHECKPOINT_PAGES(JobID, sinceLastHowManyDay);

                Chart_Get_Perf_Cntr_LockMemory(JobID, sinceLastHowManyDay);

                Chart_Get_Perf_Cntr_BufferPoolMemory(JobID, sinceLastHowManyDay);

                Chart_Get_Perf_Cntr_LazyWrite(JobID, sinceLastHowManyDay);

                // The compilation chart runs last and has the longest command limit of the literal
                // charts.
                Chart_Get_Perf_Cntr_SQL_COMPILATION(JobID, sinceLastHowManyDay);

            }
            catch (Exception er)
            {
                // Any step above that throws uncaught, including the date parsing and the caption
                // building, reaches the user only as this alert; nothing is logged here.
                string StrExceptionTemp = new JavaScriptSerializer().Serialize(er.Message.ToString());
                string scriptAleart = string.Format("alert({0});", "" + StrExceptionTemp + "");
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", scriptAleart, true);
            }
        }

        /// <summary>
        /// Rebinds the server list to the chosen customer's jobs. The first JobID that
        /// get_AlertServer_List returns is ignored, so the next submit reads whatever the rebound
        /// list has selected. A missing session user makes that call throw, and nothing here
        /// catches it.
        /// </summary>
        protected void DropDownList_CustName_SelectedIndexChanged(object sender, EventArgs e)
        {
            string __dropselval = DropDownList_CustName.SelectedValue.ToString();
            // The selected value goes through the same length test as any other id, so a value
            // longer than 5 characters filters by customer and a shorter one lists every server
            // the user may access.
            get_AlertServer_List(__dropselval.ToString());
        }
    }
}
