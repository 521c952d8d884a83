/*
 * Drives a page where the user picks a customer, a monitored server and that server's databases,
 * then views I/O statistics for a chosen period as a local RDLC report and a latency grid. On
 * first load it fills the server list for the current user, loads the first server's databases and
 * binds the customer list. Changing the customer or the server reloads the lists that depend on
 * it. The submit handler turns the period choice into either a day count or custom start and end
 * strings kept in view state, and packs the selected databases into a quoted comma list. It passes
 * these to the report and grid loaders, which both add their query parameters through
 * Add_Filter_Parameters. Each query opens its own connection from the SQLPlanner_Compact_DB
 * connection string.
 */
using System.Data.SqlClient;
using System;
using System.Configuration;
using System.Data;
using System.Web.UI;
using System.Web.UI.WebControls;


namespace MySQLBackupWebApp
{
    public partial class AnalyseWaits : System.Web.UI.Page
    {

        /// <summary>
        /// Setup runs only on the first request; postbacks keep the lists from view state, so the
        /// event handlers see the user's selections instead of freshly rebound lists.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {

            if (!IsPostBack)
            {
                // Empty custom-date bounds are stored up front because Add_Filter_Parameters reads
                // both keys for every query, even when a day count rather than a custom range is
                // chosen.
                ViewState["StDt"] = "";
                ViewState["EdDt"] = "";

                string JobID = "";
                try
                {
                    // An empty site id sends get_Server_List down its unfiltered branch, so every
                    // server the current user may access is listed; the returned JobID is the
                    // first row's, or empty when there are no rows.
                    JobID = get_Server_List("");
                    // A length of ten or less, including the empty string returned on no rows or
                    // on an error, is treated as no servers: the database list is not loaded and
                    // an alert is shown instead.
                    if (JobID.Length > 10)
                    {
                        LoadAll_DB_InDropDownList(JobID);
                    }
                    else
                    {
                        // JavaScriptSerializer turns the text into a quoted, escaped JavaScript
                        // string literal, so it can be embedded in the alert call as is.
                        string msg_noalert = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize("There are no servers defined to collect waits information, if not so then visit here after a hour while SQL Planner collect Waits data.");
                        string script_noalert = string.Format("alert({0});", msg_noalert);
                        ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script_noalert, true);
                    }

                    DataTable dt = new DataTable();
                    dt = ExecuteNow.GetData("SELECT * FROM [vw_get_cust_details] with(nolock) order by CustName");
                    DropDownList_CustName.DataSource = dt;
                    DropDownList_CustName.DataValueField = "Cust_ID";
                    DropDownList_CustName.DataTextField = "CustName";
                    DropDownList_CustName.DataBind();

                    // The placeholder is inserted after DataBind so it stays first. Its value is
                    // longer than five characters, so if it reaches get_Server_List it takes the
                    // Cust_ID-filtered branch.
                    DropDownList_CustName.Items.Insert(0, new ListItem("Select Site/Customer", "18BAB621-6A38-48A0-866E-43DE1163C94D"));

                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Overriding with an empty body skips the base check, which throws when a server control
        /// is rendered outside a runat=server form.
        /// </summary>
        public override void VerifyRenderingInServerForm(System.Web.UI.Control control)
        {
            /* Confirms that an HtmlForm control is rendered for the specified ASP.NET
               server control at run time. */
        }
        /// <summary>
        /// The drop-down's value field is the JobID bound in get_Server_List, so the selected value
        /// can be passed straight to the database loader.
        /// </summary>
        protected void DropDownListAlertServer_SelectedIndexChanged(object sender, EventArgs e)
        {
            string JobID = DropDownListAlertServer.SelectedValue.ToString();
            LoadAll_DB_InDropDownList(JobID);
        }

        /// <summary>
        /// Fills the database list box from the DB_Names column that the stored procedure returns
        /// for one JobID. The list is unbound first, so a server with no rows leaves it empty
        /// rather than showing the previous server's names. Query errors are reported to the
        /// browser as an alert and are not rethrown.
        /// </summary>
        protected void LoadAll_DB_InDropDownList(string JobID)
        {
            string Qry = "exec usp_get_WaitType_Param_for_WaitType @JobID = @P_JobID ,@param_name='ALL_DATABASES'  ";
            string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            ListBoxListDatabase.DataSource = null;
            ListBoxListDatabase.DataBind();
            using (SqlConnection Conn = new SqlConnection(connectionString))
            {
                if (Conn.State == ConnectionState.Closed)
                {
                    Conn.Open();
                }
                try
                {
                    using (SqlDataAdapter Sqldata = new SqlDataAdapter(Qry, Conn))
                    {
                        DataSet ds = new DataSet();
                        Sqldata.SelectCommand.CommandTimeout = 600;
                        // AddWithValue with a null value leaves the parameter without a value, so
                        // a null JobID is sent as an empty string instead.
                        Sqldata.SelectCommand.Parameters.AddWithValue("@P_JobID", JobID ?? "");
                        Sqldata.Fill(ds);
                        // Only a non-empty first table is bound; otherwise the list stays as
                        // cleared above.
                        if (ds.Tables[0].Rows.Count != 0)
                        {
                            ListBoxListDatabase.DataSource = ds;
                            ListBoxListDatabase.DataTextField = "DB_Names";
                            ListBoxListDatabase.DataValueField = "DB_Names";
                            ListBoxListDatabase.DataBind();
                            Conn.Dispose();
                            Conn.Close();
                        }
                    }

                    // This preselects the first database, so when the list has rows the submit
                    // handler finds at least one selected item.
                    ListBoxListDatabase.SelectedIndex = 0;
                }
                catch (Exception ex)
                {
                    // The alert text carries the exception message, whether the server was not
                    // found or the query failed; return ends the method without rethrowing.
                    var msgck = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize("Server Not Found or Error : " + ex.Message.ToString());
                    string script = string.Format("alert({0});", msgck);
                    ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);
                    return;
                }
            }

        }
        /// <summary>
        /// Binds the server drop-down to the servers the session user may access, optionally
        /// limited to one customer. It returns the JobID of the first row, so callers can load that
        /// server's databases. A siteid longer than five characters is treated as a customer id;
        /// anything shorter, such as the empty string from Page_Load, lists all accessible servers.
        /// </summary>
        public string get_Server_List(string siteid)
        {
            string JobID = "";
            string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            DropDownListAlertServer.Items.Clear();
            string CustID = siteid.ToString();

            if (siteid.ToString().Length > 5)
            {
                // The siteid variable is reused to hold a WHERE fragment; its original value was
                // copied to CustID above, and that copy is what @P_Cust_ID carries.
                siteid = " J.[Cust_ID] = @P_Cust_ID and ";
            }
            else
            {
                // 1=1 keeps the WHERE clause valid ahead of the trailing and. @P_Cust_ID is still
                // added below but is not referenced by this text.
                siteid = " 1=1 and ";
            }

            // This is read outside the try block, so a session without _APP_User_ID throws to the
            // caller rather than returning an empty JobID.
            string UserID = Session["_APP_User_ID"].ToString();
            // Only the fixed fragment chosen above is concatenated into the text; the customer and
            // user values travel as parameters.
            string Qry = " select A.[JobID],[ServerAddress]  from vw_Get_Server_for_IO_Analysis A inner join [JobMaster] J  with(nolock)  on A.JobID = J.JobID   where " + siteid.ToString() + " A.JobID in (select jobid from udf_get_users_access_to_server(@P_User_ID)) ";

            DropDownListAlertServer.DataSource = null;
            DropDownListAlertServer.DataBind();
            try
            {
                using (SqlConnection Conn = new SqlConnection(connectionString))
                {
                    if (Conn.State == ConnectionState.Closed)
                    {
                        Conn.Open();
                    }
                    using (SqlDataAdapter Sqldata = new SqlDataAdapter(Qry, Conn))
                    {
                        DataSet ds = new DataSet();
                        Sqldata.SelectCommand.CommandTimeout = 600;
                        Sqldata.SelectCommand.Parameters.AddWithValue("@P_Cust_ID", CustID);
                        Sqldata.SelectCommand.Parameters.AddWithValue("@P_User_ID", UserID);
                        Sqldata.Fill(ds);
                        if (ds.Tables[0].Rows.Count > 0)
                        {
                            DropDownListAlertServer.DataSource = ds.Tables[0];
                            DropDownListAlertServer.DataTextField = "ServerAddress";
                            DropDownListAlertServer.DataValueField = "JobID";
                            DropDownListAlertServer.DataBind();
                            // The first row is also the item the drop-down shows selected after
                            // binding, so the returned JobID matches what the user sees.
                            JobID = ds.Tables[0].Rows[0]["JobID"].ToString();
                        }

                    }
                    Conn.Close();
                    Conn.Dispose();
                }
                return JobID;
            }
            catch (Exception)
            {
                // Any failure yields an empty JobID, which Page_Load's length check treats as no
                // servers.
                JobID = "";
                return JobID;
            }
        }

        /// <summary>
        /// Strips one pair of enclosing single quotes: for example 'db1,db2' becomes db1,db2. This
        /// is needed because the submit handler builds quoted lists while the values are sent as
        /// parameters. Null becomes an empty string; a value shorter than two characters, or
        /// lacking either quote, is returned unchanged.
        /// </summary>
        private static string Remove_Outer_Quotes(string value)
        {
            if (value == null)
            {
                return "";
            }
            if (value.Length >= 2 && value.StartsWith("'") && value.EndsWith("'"))
            {
                return value.Substring(1, value.Length - 2);
            }
            return value;
        }

        /// <summary>
        /// Adds the same five parameters to every report command, whichever date branch its text
        /// uses, so both the day-count and the Custom Date queries find the names they reference.
        /// The custom bounds come from view state, which Page_Load seeds with empty strings and the
        /// submit handler overwrites only for Custom Date.
        /// </summary>
        private void Add_Filter_Parameters(SqlCommand command, string JobID, string sinceLastHowManyDay, string DBName)
        {
            command.Parameters.AddWithValue("@P_JobID", JobID ?? "");
            command.Parameters.AddWithValue("@P_Days", sinceLastHowManyDay ?? "");
            command.Parameters.AddWithValue("@P_StDt", Convert.ToString(ViewState["StDt"]));
            command.Parameters.AddWithValue("@P_EdDt", Convert.ToString(ViewState["EdDt"]));
            command.Parameters.AddWithValue("@P_DBName", Remove_Outer_Quotes(DBName));
        }

        private void GridPopulateForWaitByDB_Qry(string JobID, string sinceLastHowManyDay, string database_names, string wait_types)
        {
            // For a day count N, the start is midnight N days before today and the end is today at
            // 23:59:59.000. For example, @P_Days = 7 covers the seven previous days plus today.
            string Qry = "declare @startDate datetime= dateadd(day, -cast(@P_Days as int), cast(getdate() as date))," +
                        "  @EndDate datetime =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ;" +
                        "exec [usp_wait_analysis_data]  @JobID = @P_JobID" +
                        " ,@FromDate =@startDate,@ToDate = @EndDate ,@DBNAME = @P_DBName,@WaitTypeNames = @P_WaitTypes ," +
                        " @RptType='OVERALL_WAIT_DB_QRY_LVL' ";

            // Custom Date cannot be cast to int, so this branch swaps in a text that takes both
            // bounds from @P_StDt and @P_EdDt and never reads @P_Days.
            if (sinceLastHowManyDay == "Custom Date")
            {
                Qry = "declare @startDate datetime= @P_StDt, @EndDate datetime =@P_EdDt ;" +
                    "exec [usp_wait_analysis_data]  @JobID = @P_JobID ,@FromDate =@startDate,@ToDate = @EndDate ,@DBNAME = @P_DBName,@WaitTypeNames = @P_WaitTypes ," +
                        " @RptType='OVERALL_WAIT_DB_QRY_LVL' ";
            }
            string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            using (SqlConnection Conn = new SqlConnection(connectionString))
            {
                if (Conn.State == ConnectionState.Closed)
                {Conn.Open();}
                SqlCommand cmd = new SqlCommand();
                cmd.CommandText = Qry;
                cmd.CommandTimeout = 600;
                cmd.Connection = Conn;
                Add_Filter_Parameters(cmd, JobID, sinceLastHowManyDay, database_names);
                cmd.Parameters.AddWithValue("@P_WaitTypes", Remove_Outer_Quotes(wait_types));
                using (SqlDataAdapter Sqldata = new SqlDataAdapter(cmd))
                {
                    DataSet ds = new DataSet();
                    Sqldata.SelectCommand.CommandTimeout = 600;
                    Sqldata.Fill(ds);
                    if (ds.Tables.Count > 0)
                    {

                    }
                }
                cmd.Dispose();
                Conn.Close();
                Conn.Dispose();
            }

        }

        /// <summary>
        /// Validates the form, resolves the period and stores the filter in view state and session.
        /// It then fills the report viewer and the latency grid, and stamps the time of the latest
        /// collected I/O sample. Any exception, including a date that cannot be parsed, ends in a
        /// browser alert showing the exception message.
        /// </summary>
        protected void ButtonAlertReportSubmit_Click(object sender, EventArgs e)
        {
            try
            {
                if (Page.IsValid)
                {
                    string StDt = "";
                    string EdDt = "";
                    // The period drop-down is read from the raw posted form, since it is not among
                    // the page's declared server controls.
                    if (Request.Form["DropDownListDashboardSinceLastNDay"].ToString() == "Custom Date")
                    {
                        // The date is reformatted to yyyy-MM-dd HH:mm:ss.fff, so every query
                        // receives one fixed string format rather than the user's typed text.
                        StDt = Convert.ToDateTime(TextBoxStartDate.Text).ToString("yyyy-MM-dd HH:mm:ss.fff");
                        ViewState["StDt"] = StDt.ToString();
                        // An end date typed without a time is moved to the end of that day.
                        DateTime dtEndDate = Convert.ToDateTime(TextBoxEndDate.Text);
                        // A value with any time part is kept as it is. A value at midnight gets
                        // one day minus one second added, giving 23:59:59.000 of the same day.
                        EdDt = (dtEndDate.TimeOfDay == TimeSpan.Zero ? dtEndDate.AddDays(1).AddSeconds(-1) : dtEndDate).ToString("yyyy-MM-dd HH:mm:ss.fff");
                        ViewState["EdDt"] = EdDt.ToString();

                        // This compares the typed values before the end-of-day shift; a start
                        // later than the end stops here with an alert, before any report runs.
                        if (Convert.ToDateTime(TextBoxStartDate.Text) > Convert.ToDateTime(TextBoxEndDate.Text))
                        {
                            string msg = "Start date can not be greater than End date , Please correct Date filter criteria.";
                            var msgck = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(msg.ToString());
                            string script = string.Format("alert({0});", msgck);
                            ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);
                            return;
                        }

                    }
                    TabContainer_AnalyseWaits.Visible = true;
                    ReportViewerIO.Visible = true;

                    string ServerNametxt = DropDownListAlertServer.SelectedValue.ToString();
                    string DashboardSinceLastNDay = Request.Form["DropDownListDashboardSinceLastNDay"];
                    // Both lists start with an opening quote. Each selected database appends its
                    // text and a comma, and the last character is later replaced by a closing
                    // quote, so db1 and db2 give 'db1,db2'.
                    string dbname = "'";
                    string waittypes = "'";
                    //-----------writing code to loop - Display all selected data from ListBox

                    foreach (ListItem item in ListBoxListDatabase.Items)
                    {
                        if (item.Selected)
                        {
                            dbname = dbname + item.ToString() + ",";
                        }

                    }
                    waittypes = waittypes.Remove(waittypes.Length - 1, 1);
                    waittypes = waittypes + "'";

                    dbname = dbname.Remove(dbname.Length - 1, 1);
                    dbname = dbname + "'";
                    ViewState["waittypes"] = waittypes.ToString();
                    ViewState["dbname"] = dbname.ToString();

                    // View state keeps the filter for later postbacks of this page; the session
                    // copies make the same filter readable by any page handling a request in this
                    // session.
                    ViewState["S_JobID"] = ServerNametxt.ToString();
                    ViewState["sinceLastHowManyDay"] = DashboardSinceLastNDay.ToString();
                    Session["sinceLastHowManyDay_WaitPopupRpt"] = DashboardSinceLastNDay.ToString();
                    Session["JobID_WaitPopupRpt"] = ServerNametxt.ToString();
                    Session["StDt_WaitPopupRpt"] = StDt.ToString();
                    Session["EdDt_WaitPopupRpt"] = EdDt.ToString();
                    // Both loaders receive the quoted list; Add_Filter_Parameters strips the outer
                    // quotes before sending it as @P_DBName.
                    Chart_Get_IO_Stats_Analytic_Data(ServerNametxt, DashboardSinceLastNDay, dbname);


                    LoadGrid_For_Latency_By_DB_FILE(ServerNametxt, DashboardSinceLastNDay, dbname);
                    // The returned string is parsed back to DateTime for uniform formatting. An
                    // empty or "0" result fails to parse, and the catch below shows that error as
                    // an alert.
                    Label_ref_time.Text = " (As On : " + Convert.ToDateTime(Get_Latest_LatencyDataCollected_Datetime(ServerNametxt)).ToString("yyyy-MM-dd HH:mm:ss.fff") + ")";

                    return;
                }
                else
                {
                    string msg1 = "One of the required field is missing your input ,please enter input the required fields";
                    var msgck1 = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(msg1.ToString());
                    string script1 = string.Format("alert({0});", msgck1);
                    ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script1, true);
                    return;
                }
            }
            catch (Exception er)
            {
                var msgck = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(er.Message.ToString());
                string script = string.Format("alert({0});", msgck);
                ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);
            }
        }

        /// <summary>
        /// Keeps the grid row holding the clicked button in session, then opens the hourly wait
        /// report in a new browser window through a startup script that runs when the response
        /// loads.
        /// </summary>
        protected void Openrpt_Hourly_wait_rpt(object sender, EventArgs e)
        {
            Session["GridView_OVERALL_WAIT_DB_LVL"] = (sender as Button).NamingContainer as GridViewRow;
            var url = "WaitDurationReportByWaitType.aspx";
            string script = "window.open('" + url + "', '_blank', 'width=1200,height=600,left=100,top=100,resizable=yes');";
            ClientScript.RegisterStartupScript(this.GetType(), "script", script, true);
        }
        /// <summary>
        /// Loads four result sets from usp_get_IO_Stats, one per report type, into the typed
        /// DataSetAlertReports tables and hands them to the local RDLC report. All four commands
        /// share the same date-text choice and the same parameters, so every report section covers
        /// one period and one database list.
        /// </summary>
        private void Chart_Get_IO_Stats_Analytic_Data(string JobID, string sinceLastHowManyDay, string DBName)
        {
            string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            using (SqlConnection Conn = new SqlConnection(connectionString))
            {
                if (Conn.State == ConnectionState.Closed)
                {Conn.Open();}
                // Qry is used by the adapter created further down, which manages its own
                // connection from the connection string; cmd, cmd1 and cmd2 run on Conn.
                string Qry = "declare @startDate datetime= dateadd(day, -cast(@P_Days as int), cast(getdate() as date)), " +
                     " @EndDate datetime =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ;" +
                     " exec [usp_get_IO_Stats]  @JobID = @P_JobID,@FromDate =@startDate,@ToDate = " +
                     " @EndDate ,@RptType = 'READ_WRITE_BY_LOGICALFILE', @DBName = @P_DBName ";

                SqlCommand cmd = new SqlCommand("declare @startDate datetime= dateadd(day, -cast(@P_Days as int), cast(getdate() as date)), " +
                    " @EndDate datetime =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ;" +
                    "  exec [usp_get_IO_Stats]  @JobID = @P_JobID,@FromDate =@startDate,@ToDate = " +
                    " @EndDate ,@RptType = 'OVERALL' ,@DBName = @P_DBName ", Conn);

                SqlCommand cmd1 = new SqlCommand("declare @startDate datetime= dateadd(day, -cast(@P_Days as int), cast(getdate() as date)), " +
                    " @EndDate datetime =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ;" +
                    "   exec [usp_get_IO_Stats]  @JobID = @P_JobID,@FromDate =@startDate,@ToDate = " +
                    " @EndDate ,@RptType = 'READ_TREND_BY_DBNAME' ,@DBName = @P_DBName ", Conn);

                SqlCommand cmd2 = new SqlCommand("declare @startDate datetime= dateadd(day, -cast(@P_Days as int), cast(getdate() as date)), " +
                    " @EndDate datetime =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ;" +
                    " exec [usp_get_IO_Stats] " +
                    " @JobID = @P_JobID,@FromDate =@startDate,@ToDate = " +
                    " @EndDate ,@RptType = 'DISK_LATENCY_HOURLY_BASIS_DB_WISE' ,@DBName = @P_DBName ", Conn);

                // Custom Date rebuilds all four texts with explicit bounds, so the report never
                // mixes a day-count period with a custom one.
                if (sinceLastHowManyDay == "Custom Date")
                {
                    Qry = "declare @startDate datetime= @P_StDt, @EndDate datetime =@P_EdDt ; " +
                           "  exec usp_get_IO_Stats @JobID = @P_JobID,@FromDate =@startDate,@ToDate =" +
                           " @EndDate,@RptType = 'READ_WRITE_BY_LOGICALFILE' ,@DBName = @P_DBName ";

                    cmd = new SqlCommand("declare @startDate datetime= @P_StDt, @EndDate datetime =@P_EdDt ; " +
                      "   exec usp_get_IO_Stats @JobID = @P_JobID,@FromDate =@startDate,@ToDate = " +
                      " @EndDate,@RptType = 'OVERALL', @DBName = @P_DBName ", Conn);

                    cmd1 = new SqlCommand("declare @startDate datetime= @P_StDt, @EndDate datetime =@P_EdDt ; " +
                      "       exec usp_get_IO_Stats @JobID = @P_JobID,@FromDate =@startDate,@ToDate =" +
                      " @EndDate,@RptType = 'READ_TREND_BY_DBNAME' ,@DBName = @P_DBName ", Conn);

                    cmd2 = new SqlCommand("declare @startDate datetime= @P_StDt, @EndDate datetime =@P_EdDt ; " +
                    "    exec usp_get_IO_Stats " +
                    " @JobID = @P_JobID,@FromDate =@startDate,@ToDate = " +
                    " @EndDate,@RptType = 'DISK_LATENCY_HOURLY_BASIS_DB_WISE' ,@DBName = @P_DBName ", Conn);
                }

                // Parameters are added after the branch because the branch creates new command
                // objects; parameters added earlier would stay on the discarded commands.
                Add_Filter_Parameters(cmd, JobID, sinceLastHowManyDay, DBName);
                Add_Filter_Parameters(cmd1, JobID, sinceLastHowManyDay, DBName);
                Add_Filter_Parameters(cmd2, JobID, sinceLastHowManyDay, DBName);

                ReportViewerIO.LocalReport.Refresh();
                // Local processing renders the RDLC on the web server from the data sources added
                // below; turning off asynchronous rendering puts the output into this response.
                ReportViewerIO.ProcessingMode = Microsoft.Reporting.WebForms.ProcessingMode.Local;
                ReportViewerIO.AsyncRendering = false;

                ReportViewerIO.LocalReport.ReportPath = Server.MapPath("~/Reports/Rpt_IOStatsAnalysis.rdlc");

                // The typed data set already defines the target tables, so each fill below names a
                // table that exists and receives rows in its schema.
                DataSetAlertReports ds = new DataSetAlertReports();
                SqlDataAdapter sqldata1 = new SqlDataAdapter(Qry, connectionString);
                Add_Filter_Parameters(sqldata1.SelectCommand, JobID, sinceLastHowManyDay, DBName);
                sqldata1.Fill(ds, "tbl_IO_READ_WRITE_BY_LOGICALFILE");

                // One adapter is reused by swapping its SelectCommand, so the commands run in
                // turn; each fill targets its own table, so the results stay separate.
                sqldata1.SelectCommand = cmd;
                sqldata1.Fill(ds.Tables["tbl_IO_OVERALL"]);

                sqldata1.SelectCommand = cmd1;
                sqldata1.Fill(ds.Tables["tbl_READ_TREND_BY_DBNAME"]);

                sqldata1.SelectCommand = cmd2;
                sqldata1.Fill(ds.Tables["tbl_DISK_LATENCY_HOURLY_BASIS"]);

                // The first argument of each ReportDataSource must match a dataset name defined in
                // the report, or that dataset gets no rows.
                Microsoft.Reporting.WebForms.ReportDataSource Rds_get_IO_READ_WRITE_BY_LOGICALFILE = new Microsoft.Reporting.WebForms.ReportDataSource("DS_IO_READ_WRITE_LOGICAL_FILE", ds.Tables["tbl_IO_READ_WRITE_BY_LOGICALFILE"]);
                Microsoft.Reporting.WebForms.ReportDataSource RDS_IO_OVERALL = new Microsoft.Reporting.WebForms.ReportDataSource("DS_IO_OVERALL", ds.Tables["tbl_IO_OVERALL"]);
                Microsoft.Reporting.WebForms.ReportDataSource Rds_get_READ_TREND_BY_DBNAME = new Microsoft.Reporting.WebForms.ReportDataSource("DS_READ_WRITE_TREND_BY_DBNAME", ds.Tables["tbl_READ_TREND_BY_DBNAME"]);
                Microsoft.Reporting.WebForms.ReportDataSource Rds_DISK_LATENCY_HOURLY_BASIS = new Microsoft.Reporting.WebForms.ReportDataSource("DS_DISK_LATENCY_DBWISE_HRLY", ds.Tables["tbl_DISK_LATENCY_HOURLY_BASIS"]);

                // Clearing first drops the sources from a previous submit, so each name is present
                // once.
                ReportViewerIO.LocalReport.DataSources.Clear();
                ReportViewerIO.LocalReport.DataSources.Add(Rds_get_IO_READ_WRITE_BY_LOGICALFILE);
                ReportViewerIO.LocalReport.DataSources.Add(RDS_IO_OVERALL);
                ReportViewerIO.LocalReport.DataSources.Add(Rds_get_READ_TREND_BY_DBNAME);
                ReportViewerIO.LocalReport.DataSources.Add(Rds_DISK_LATENCY_HOURLY_BASIS);

                if (Conn.State == ConnectionState.Open)
                {
                    Conn.Dispose();
                    Conn.Close();
                }
            }

        }

        /// <summary>
        /// Binds the latency grid from usp_get_IO_Stats. The day-count branch requests
        /// DISK_LATENCY_LATEST_DB_LOGICAL_FILE_WISE and Custom Date requests
        /// DISK_LATENCY_AVG_DB_LOGICAL_FILE_WISE, so the grid shows a different report type in each
        /// period mode.
        /// </summary>
        private void LoadGrid_For_Latency_By_DB_FILE(string JobID, string sinceLastHowManyDay, string DBName)
        {
            string Qry = "declare @startDate datetime= dateadd(day, -cast(@P_Days as int), cast(getdate() as date))," +
                   " @EndDate datetime =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ;" +
                   "exec [usp_get_IO_Stats]  @JobID = @P_JobID" +
                   ",@FromDate =@startDate,@ToDate = @EndDate ,@RptType = 'DISK_LATENCY_LATEST_DB_LOGICAL_FILE_WISE', @DBName = @P_DBName ";

            if (sinceLastHowManyDay == "Custom Date")
            {
                Qry = "declare @startDate datetime= @P_StDt, @EndDate datetime =@P_EdDt ; " +
                         "  exec usp_get_IO_Stats @JobID = @P_JobID,@FromDate =@startDate,@ToDate =" +
                         " @EndDate,@RptType = 'DISK_LATENCY_AVG_DB_LOGICAL_FILE_WISE' ,@DBName = @P_DBName ";
            }

            // The grid is unbound first, so an empty or failing query does not leave the previous
            // result on screen.
            GridView_Lat_DB_FILE.DataSource = null;
            GridView_Lat_DB_FILE.DataBind();

            string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            using (SqlConnection Conn = new SqlConnection(connectionString))
            {
                if (Conn.State == ConnectionState.Closed)
                {Conn.Open();}
                SqlCommand cmd = new SqlCommand();
                cmd.CommandText = Qry;
                cmd.Connection = Conn;
                Add_Filter_Parameters(cmd, JobID, sinceLastHowManyDay, DBName);
                using (SqlDataAdapter Sqldata = new SqlDataAdapter(cmd))
                {
                    DataSet ds = new DataSet();
                    Sqldata.Fill(ds);
                    if (ds.Tables.Count > 0)
                    {
                        GridView_Lat_DB_FILE.DataSource = ds.Tables[0];
                        GridView_Lat_DB_FILE.DataBind();
                    }
                }
                cmd.Dispose();
                Conn.Close();
                Conn.Dispose();
            }

        }
        /// <summary>
        /// Returns the latest CreateDateTime in Alert_IO_Stats for the JobID as text. With no
        /// matching rows, max returns NULL, which converts to an empty string. If an error is
        /// caught before a value is read, the default "0" is returned.
        /// </summary>
        protected string Get_Latest_LatencyDataCollected_Datetime(string JobID)
        {
            string Count = "0";
            string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                string Qry1 = "select max(CreateDateTime) FROM [Alert_IO_Stats] ios with (nolock) where jobid = @P_JobID ";
                string JobIDValue = JobID.ToString();
                try
                {
                    if (conn.State == ConnectionState.Closed)
                    {conn.Open();}
                    SqlCommand command = new SqlCommand(Qry1, conn);
                    command.CommandType = CommandType.Text;
                    command.Parameters.AddWithValue("@P_JobID", JobIDValue);
                    SqlDataReader reader = command.ExecuteReader();
                    if (reader.Read())
                    {Count = reader[0].ToString();}

                }
                catch (Exception)
                {

                }
            }
            return Count;
        }
        /// <summary>
        /// Copies the sixth cell's text into the tooltip of the first two cells of every bound row,
        /// header included; each row needs at least six cells.
        /// </summary>
        protected void GridView_WAIT_popup_details_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            for (int i = 0; i < 2; i++)
            {
                e.Row.Cells[i].ToolTip = e.Row.Cells[5].Text.ToString();
            }
        }
        /// <summary>
        /// Keeps the row holding the clicked button in session and opens the alert popup page in a
        /// new window, the same way Openrpt_Hourly_wait_rpt does.
        /// </summary>
        protected void Open_ServerLevelAlert_rpt(object sender, EventArgs e)
        {
            Session["GridView_Alert_List"] = (sender as Button).NamingContainer as GridViewRow;
            var url = "AnalyseSpecific_Alerts_AllServer_Popup.aspx";
            string script = "window.open('" + url + "', '_blank', 'width=1100,height=700,left=100,top=100,resizable=yes');";
            ClientScript.RegisterStartupScript(this.GetType(), "script", script, true);
        }

        /// <summary>
        /// Colors red every cell whose text parses as an integer of 30 or more. It walks the grid's
        /// Rows collection rather than e.Row, so each bound row revisits the rows already added.
        /// Text that is not an integer, such as 12.5 or an empty cell, throws in Convert.ToInt32
        /// and is skipped by the empty catch.
        /// </summary>
        protected void GridView_Lat_DB_FILE_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            foreach (GridViewRow row in GridView_Lat_DB_FILE.Rows)
            {
                for (int i = 0; i < GridView_Lat_DB_FILE.Columns.Count; i++)
                {
                    TableCell cell = row.Cells[i];
                    string val = cell.Text.ToString();

                    try
                    {
                        if (Convert.ToInt32(val) >= 30)
                        {
                            cell.ForeColor = System.Drawing.Color.Red;
                        }
                    }
                    catch
                    {

                    }
                }

            }

        }

        /// <summary>
        /// Rebuilds the server list for the chosen customer, then the database list for that list's
        /// first server. The order matters because LoadAll_DB_InDropDownList needs the JobID that
        /// get_Server_List returns.
        /// </summary>
        protected void DropDownList_CustName_SelectedIndexChanged(object sender, EventArgs e)
        {
            string SiteNametxt = DropDownList_CustName.SelectedValue.ToString();
            string JobID = get_Server_List(SiteNametxt.ToString());
            LoadAll_DB_InDropDownList(JobID);
        }
    }
}
