/*
 * Runs a report of long-running (expensive) queries for one monitored server and shows it in a
 * grid that can be downloaded as an Excel file. On first load the page fills the server list for
 * the current user, the customer list and four filter list boxes for the first server. If another
 * page left a QRY_RANGE_ID in Session, the page also runs the report at once. On submit, the
 * selected list items are joined into quoted, comma-separated strings.
 * GridPopulateForExpensiveQuery strips the outer quotes and passes every value as a parameter to
 * usp_get_long_running_qry_exEv. Custom start and end dates travel between requests in ViewState
 * under StDt and EdDt, and must be stored there before the grid query runs.
 */
using System;
using System.Web.UI;
using System.Configuration;
using System.Web.UI.WebControls;
using System.Data.SqlClient;
using System.Data;
using System.IO;
using System.Web.Services;
using System.Collections.Generic;
using System.Drawing;

namespace MySQLBackupWebApp
{
    /// <summary>
    /// The code-behind for the expensive-query page; all work happens in the page and control event
    /// handlers below.
    /// </summary>
    public class AnalyseLongQueries : System.Web.UI.Page
    {
        /// <summary>
        /// Controls declared in the page markup. The server list holds JobIDs as values, and the
        /// four list boxes hold one text column each, used as both text and value.
        /// </summary>
        protected System.Web.UI.WebControls.DropDownList DropDownList_CustName;
        protected System.Web.UI.WebControls.DropDownList DropDownListAlertServer;
        protected System.Web.UI.WebControls.Button ButtonAlertReportSubmit;
        protected System.Web.UI.WebControls.Label Label8;
        protected System.Web.UI.WebControls.Panel PanelCustomDateFilter;
        protected System.Web.UI.WebControls.Label Label4;
        protected System.Web.UI.WebControls.TextBox TextBoxStartDate;
        protected System.Web.UI.WebControls.Label Label5;
        protected System.Web.UI.WebControls.TextBox TextBoxEndDate;
        protected System.Web.UI.WebControls.Label Label6;
        /// <summary>
        /// The event, client application, database and SQL user list boxes are filled by the
        /// LoadAll_* methods. Their selected items become comma-separated filter lists on submit.
        /// </summary>
        protected System.Web.UI.WebControls.ListBox ListBoxEventName;
        protected System.Web.UI.WebControls.Label Label7;
        protected System.Web.UI.WebControls.ListBox ListBoxClientAppName;
        protected System.Web.UI.WebControls.Label Label3;
        protected System.Web.UI.WebControls.ListBox ListBoxListDBName;
        protected System.Web.UI.WebControls.Label Label9;
        protected System.Web.UI.WebControls.ListBox ListBoxSqlUser;
        protected System.Web.UI.WebControls.Label Label10;
        /// <summary>
        /// The query and CPU duration thresholds are sent to the procedure as raw text, without any
        /// numeric check in this class.
        /// </summary>
        protected System.Web.UI.WebControls.TextBox TextBoxQryDuration;
        protected System.Web.UI.WebControls.Label Label11;
        protected System.Web.UI.WebControls.TextBox TextBoxCPUDuration;
        protected System.Web.UI.WebControls.Label Label13;
        protected System.Web.UI.WebControls.ListBox ListBox_QryMining_Option;
        protected System.Web.UI.WebControls.Label Label12;
        /// <summary>
        /// Wraps the result grid. get_AlertServer_List hides it and the report paths show it again.
        /// </summary>
        protected System.Web.UI.WebControls.Panel Panel_ExpQry;
        protected System.Web.UI.WebControls.Button ButtonExport_Excel;
        protected System.Web.UI.WebControls.GridView GridView_Exp_Qry;

        /// <summary>
        /// On first load, the server list is bound first, so any report run from Session comes
        /// after the panel is hidden and can show it again. Errors from any step end as a browser
        /// alert instead of an error page.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {

            if (!IsPostBack)
            {
              
                // Holds the JobID used to fill the filter list boxes. It starts as the first
                // server in the list, or an empty string when there is none.
                string _jobid = "";
                try
                {
                    // An empty customer id means no customer filter, so every server the user may
                    // access is listed.
                    _jobid = get_AlertServer_List();
                    // A QRY_RANGE_ID in Session means another page asked for a report on arrival.
                    // The job, period and database must then also be in Session.
                    if (Session["QRY_RANGE_ID"] != null)
                    {
                        if (Session["db_list_selected"] != null)
                        {
                            // GridPopulateForExpensiveQuery reads custom dates only from
                            // ViewState, so the dates carried in Session are copied there first.
                            if (Session["Srvr_sinceLastHowManyDay"].ToString() == "Custom Date")
                            {
                                this.ViewState["StDt"] = Session["StDt"];
                                this.ViewState["EdDt"] = Session["EdDt"];
                            }
                            // Runs with every filter set to "ALL" and both thresholds "0", sorted
                            // by CPU_Time_Sec descending at day level. "ALL" has no outer quotes,
                            // so StripOuterQuotes passes it on unchanged.
                            GridPopulateForExpensiveQuery(Session["Srvr_JobID"].ToString(), Session["Srvr_sinceLastHowManyDay"].ToString(), "ALL", "ALL", Session["db_list_selected"].ToString(), "ALL", "0", "0", "CPU_Time_Sec", " DESC", "AGGREGATE_DATA_DAYLEVEL", "SHOW_ALL", Session["QRY_RANGE_ID"].ToString());
                            Panel_ExpQry.Visible = true;
                            // The filter lists are loaded for the server the report was run for,
                            // not for the first server in the list.
                            _jobid = Session["Srvr_JobID"].ToString();
                        }
                        // Cleared so that a later visit does not run the same report again.
                        Session["QRY_RANGE_ID"] = null;
                    }
                    // A JobID of ten characters or fewer, including the empty string returned on
                    // failure or no rows, is treated as no server available.
                    if (_jobid.Length > 10)
                    {
                        LoadAll_EventName_InDropDownList(_jobid);
                        LoadAll_ClinetAPPName_InDropDownList(_jobid);
                        LoadAll_SQLUSER_InDropDownList(_jobid);
                        LoadAll_DBNAMES_InDropDownList(_jobid);

                    }
                    else
                    {
                        // JavaScriptSerializer turns the text into a quoted JavaScript string
                        // literal, so it can go straight into alert().
                        var message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize("There are no servers to analyze for expensive query, if not so then visit here after a hour while SQL Planner collect Expensive (long) query data.");

                        var script = string.Format("alert({0});", message);

                        ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);
                    }

                    //fill [CI Client List]
                    DataTable dt = new DataTable();
                    // Fills the customer drop-down list from the customer details view, sorted by
                    // name.
                    dt = (DataTable)ExecuteNow.GetData("SELECT * FROM [vw_get_cust_details] with(nolock) order by CustName");

                    DropDownList_CustName.DataSource = dt;
                    DropDownList_CustName.DataValueField = "Cust_ID";
                    DropDownList_CustName.DataTextField = "CustName";
                    DropDownList_CustName.DataBind();

                    // The placeholder value is longer than five characters, so choosing it still
                    // makes get_AlertServer_List apply the customer filter with that value.
                    DropDownList_CustName.Items.Insert(0, new ListItem("Select Site/Customer", "18BAB621-6A38-48A0-866E-43DE1163C94D"));


                }
                catch (Exception e2)
                {
                    // Any failure during first load, including a missing Session value, is
                    // reported this way and the rest of the load is skipped.
                    var message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize("Error - " + e2.Message.ToString());
                    var script = string.Format("alert({0});", message);
                    ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);
                }

            }

        }
        /// <summary>
        /// Builds every filter from the form and runs the report. A parse error or a missing form
        /// value is caught below and shown as an alert.
        /// </summary>
        protected void ButtonSubmit_Click(object sender, EventArgs e)
        {

            try
            {
                string StartDatetime="";
                string EndDatetime="";
                // The period list is read from the raw form post, so its value is either the text
                // "Custom Date" or a number of days as text. A missing field throws and is caught.
                if (Request.Form["DropDownListDashboardSinceLastNDay"].ToString() == "Custom Date")
                {
                    // Convert.ToDateTime parses using the server's current culture. The result is
                    // stored in ViewState as text in a fixed, sortable format so that SQL Server
                    // can convert it back.
                    DateTime dt_Startdate = Convert.ToDateTime(TextBoxStartDate.Text);
                    StartDatetime = dt_Startdate.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    ViewState["StDt"] = StartDatetime.ToString();

                    // An end date typed without a time is moved to the end of that day.
                    dt_Startdate = Convert.ToDateTime(TextBoxEndDate.Text);
                    // For example, a midnight value plus one day minus one second prints as
                    // 23:59:59.000 of the same day. An end that has any other time keeps it.
                    EndDatetime = (dt_Startdate.TimeOfDay == TimeSpan.Zero ? dt_Startdate.AddDays(1).AddSeconds(-1) : dt_Startdate).ToString("yyyy-MM-dd HH:mm:ss.fff");
                    ViewState["EdDt"] = EndDatetime.ToString();

                    // Compares the two texts as typed and parsed, before the end-of-day change to
                    // the end date.
                    if (Convert.ToDateTime(TextBoxStartDate.Text) > Convert.ToDateTime(TextBoxEndDate.Text))
                    {

                        var message = "Start date can not be greater than End date , Please correct Date filter criteria.";
                        var scripterr = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(message.ToString());
                        var script4 = string.Format("alert({0});", scripterr);
                        ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script4, true);

                        // Returning here leaves the grid as it was and runs no query.
                        return;
                    }
                }
                // Marks this as a request from this page, which makes
                // GridPopulateForExpensiveQuery take the full filter query. That method needs this
                // Session value to be set.
                Session["RequestFromAnalyzeSrvrHealthPage"] = "NO";
                Panel_ExpQry.Visible = true;

                // Stored so that other requests in the same Session know the chosen server.
                string JobID = DropDownListAlertServer.SelectedValue.ToString();

                Session["Srvr_JobID"] = JobID.ToString();

                string sinceLastHowManyDay =  Request.Form["DropDownListDashboardSinceLastNDay"];

                // Each list becomes a quoted, comma-joined string. With A and B selected, "'A,B,'"
                // loses its trailing comma and becomes "'A,B'". With nothing selected, the lone
                // quote is removed and added back, giving "'".
                string _Database ="'";
                foreach (ListItem item in ListBoxListDBName.Items)
                {
                    if (item.Selected)
                    {
                        _Database = _Database + item.ToString() + ",";
                    }
                }

                _Database = _Database.Remove(_Database.Length - 1, 1);
                _Database = _Database + "'";

                // The query-mining options, events, client applications and SQL users below follow
                // the same joining rule as the databases.
                string Qry_Mining_Filter = "'";
                foreach (ListItem item in ListBox_QryMining_Option.Items)
                {
                    if (item.Selected)
                    {
                        Qry_Mining_Filter = Qry_Mining_Filter + item.ToString() + ",";
                    }
                }
                Qry_Mining_Filter = Qry_Mining_Filter.Remove(Qry_Mining_Filter.Length - 1, 1);
                Qry_Mining_Filter = Qry_Mining_Filter + "'";

                string EventName = "'";
                foreach (ListItem item in ListBoxEventName.Items)
                {
                    if (item.Selected)
                    {
                        EventName = EventName + item.ToString() + ",";
                    }
                }
                EventName = EventName.Remove(EventName.Length - 1, 1);
                EventName = EventName + "'";

                string _ClientAppName = "'";
                foreach (ListItem item in ListBoxClientAppName.Items)
                {
                    if (item.Selected)
                    {
                        _ClientAppName = _ClientAppName + item.ToString() + ",";
                    }
                }
                _ClientAppName = _ClientAppName.Remove(_ClientAppName.Length - 1, 1);
                _ClientAppName = _ClientAppName + "'";

                string _SqlUser = "'";
                foreach (ListItem item in ListBoxSqlUser.Items)
                {
                    if (item.Selected)
                    {
                        _SqlUser = _SqlUser + item.ToString() + ",";
                    }
                }
                _SqlUser = _SqlUser.Remove(_SqlUser.Length - 1, 1);
                _SqlUser = _SqlUser + "'";


                // Sort column, sort direction and report level come from raw form fields. The
                // ToString calls below throw if a field is missing, and the catch then shows an
                // alert.
                string OrderByColumn = Request.Form["DropDownListOrderByColumn"];
                string Order_Asc_Desc = Request.Form["DropDownListASC_DESC"];
                string STMT_AGGR_LEVEL_RPT = Request.Form["DropDownListStatement_AggregateLevelRPT"];

                // QRY_RANGE_ID is not passed, so it takes the default "ALL".
                GridPopulateForExpensiveQuery(JobID, sinceLastHowManyDay, EventName, _ClientAppName, _Database, _SqlUser, TextBoxQryDuration.Text.ToString(), TextBoxCPUDuration.Text.ToString(), OrderByColumn.ToString(), Order_Asc_Desc.ToString(), STMT_AGGR_LEVEL_RPT.ToString(), Qry_Mining_Filter.ToString());
            }
            catch (Exception ex)
            {
                var message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize("Ensure to input all valid filter conditions, error -" + ex.Message.ToString());
                var script2 = string.Format("alert({0});", message);
                ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script2, true);
            }
        }

        /// <summary>
        /// Removes one quote from each end only when both ends have one and the string is at least
        /// two characters long. For example, "'A,B'" becomes "A,B", while "ALL", "'" and null come
        /// back unchanged.
        /// </summary>
        private static string StripOuterQuotes(string value)
        {
            if (value != null && value.Length >= 2 && value.StartsWith("'") && value.EndsWith("'"))
            {
                return value.Substring(1, value.Length - 2);
            }
            return value;
        }

         /// <summary>
         /// Chooses one of three SQL texts, sends every value as a parameter and binds the first
         /// result set to the grid. The relative-range text needs sinceLastHowManyDay to be numeric
         /// text, and the custom text needs ViewState StDt and EdDt to hold dates.
         /// Session["RequestFromAnalyzeSrvrHealthPage"] must be non-null, because it is read with
         /// ToString.
         /// </summary>
         private void GridPopulateForExpensiveQuery(string JobID, string sinceLastHowManyDay, string EventName, string _ClientAppName, string _Database, string SQLUser, string Qry_Duration, string CPU_Duration, string OrderByColumn, string Order_Asc_Desc, string STMT_AGGR_LEVEL_RPT, string Qry_Mining_Filter, string QRY_RANGE_ID = "ALL")
        {
            // Relative range: a @SinceLastDays of 7 gives a start of midnight seven days before
            // today and an end of 23:59:59.000 today. The value must be numeric text, because SQL
            // casts it to int. The job, the date range and every filter are passed here.
            string cmdText = "declare @startDate datetime= dateadd(day, -cast(@SinceLastDays as int), cast(getdate() as date)), @EndDate datetime =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ; " +
                           "exec [usp_get_long_running_qry_exEv]  @JobID = @JobID,@FromDatetime =@startDate,@EndDatetime = @EndDate,@QryEventName = @QryEventName,@CPU_Duration =  @CPU_Duration,@Qryduration = @Qryduration, @database = @database, @ClientAppName = @ClientAppName, @SqlUser = @SqlUser,@OrderByColumn = @OrderByColumn,@OrderByAscDesc =@OrderByAscDesc, @ReportLevel = @ReportLevel, @Qry_Mining_Filter = @Qry_Mining_Filter, @QRY_RANGE_ID = @QRY_RANGE_ID ;";

            // In custom mode the text never refers to @SinceLastDays, so the value "Custom Date"
            // is sent but never cast to int.
            if (sinceLastHowManyDay == "Custom Date")
            {
                cmdText = "declare @startDate datetime= @StDt, @EndDate datetime =@EdDt ; " +
                          "exec usp_get_long_running_qry_exEv @JobID = @JobID,@FromDatetime =@startDate,@EndDatetime = @EndDate,@QryEventName = @QryEventName,@CPU_Duration =  @CPU_Duration,@Qryduration = @Qryduration, @database = @database, @ClientAppName = @ClientAppName, @SqlUser = @SqlUser,@OrderByColumn = @OrderByColumn,@OrderByAscDesc =@OrderByAscDesc, @ReportLevel = @ReportLevel, @Qry_Mining_Filter = @Qry_Mining_Filter, @QRY_RANGE_ID = @QRY_RANGE_ID ;";
            }

            // A request marked YES with a relative range passes only the job, the dates, the
            // database and the range id. All other filters are left to the procedure's own
            // defaults.
            if (Session["RequestFromAnalyzeSrvrHealthPage"].ToString() == "YES")
            {
                cmdText = "declare @startDate datetime= dateadd(day, -cast(@SinceLastDays as int), cast(getdate() as date)), @EndDate datetime =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ; " +
                          "exec [usp_get_long_running_qry_exEv]  @JobID = @JobID,@FromDatetime =@startDate,@EndDatetime = @EndDate, @database = @database, @QRY_RANGE_ID = @QRY_RANGE_ID";
                // With a custom range, a YES request uses the same full filter text as a normal
                // custom request.
                if (sinceLastHowManyDay == "Custom Date")
                {
                    cmdText = "declare @startDate datetime= @StDt, @EndDate datetime =@EdDt ; " +
                              "exec usp_get_long_running_qry_exEv @JobID = @JobID,@FromDatetime =@startDate,@EndDatetime = @EndDate,@QryEventName = @QryEventName,@CPU_Duration =  @CPU_Duration,@Qryduration = @Qryduration, @database = @database, @ClientAppName = @ClientAppName, @SqlUser = @SqlUser,@OrderByColumn = @OrderByColumn,@OrderByAscDesc =@OrderByAscDesc, @ReportLevel = @ReportLevel, @Qry_Mining_Filter = @Qry_Mining_Filter, @QRY_RANGE_ID = @QRY_RANGE_ID ;";

                }
            }


            // Every query in this class uses the same connection string.
            string consString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            using (SqlConnection con = new SqlConnection(consString))
            {
                if (con.State == ConnectionState.Closed)
                {
                    con.Open();
                }

                SqlCommand cmd = new SqlCommand();

                cmd.CommandText = cmdText;

                // Up to 600 seconds before the command is abandoned, since the procedure may scan
                // a large amount of collected query data.
                cmd.CommandTimeout = 600;

                cmd.Connection = con;

                // AddWithValue sends each string as nvarchar. Every parameter is added whichever
                // text was chosen, and the texts that do not use some of them simply ignore them.
                cmd.Parameters.AddWithValue("@SinceLastDays", sinceLastHowManyDay);
                // Convert.ToString turns a missing ViewState entry into an empty string rather
                // than null.
                cmd.Parameters.AddWithValue("@StDt", Convert.ToString(this.ViewState["StDt"]));
                cmd.Parameters.AddWithValue("@EdDt", Convert.ToString(this.ViewState["EdDt"]));
                cmd.Parameters.AddWithValue("@JobID", JobID);
                // The procedure receives the lists without their outer quotes, such as A,B.
                cmd.Parameters.AddWithValue("@QryEventName", StripOuterQuotes(EventName.ToString()));
                cmd.Parameters.AddWithValue("@CPU_Duration", CPU_Duration);
                cmd.Parameters.AddWithValue("@Qryduration", Qry_Duration);
                cmd.Parameters.AddWithValue("@database", StripOuterQuotes(_Database));
                cmd.Parameters.AddWithValue("@ClientAppName", StripOuterQuotes(_ClientAppName));
                cmd.Parameters.AddWithValue("@SqlUser", StripOuterQuotes(SQLUser));
                cmd.Parameters.AddWithValue("@OrderByColumn", OrderByColumn);
                cmd.Parameters.AddWithValue("@OrderByAscDesc", Order_Asc_Desc);
                cmd.Parameters.AddWithValue("@ReportLevel", STMT_AGGR_LEVEL_RPT);
                cmd.Parameters.AddWithValue("@Qry_Mining_Filter", StripOuterQuotes(Qry_Mining_Filter));
                // Defaults to "ALL" unless a caller passed a range id.
                cmd.Parameters.AddWithValue("@QRY_RANGE_ID", QRY_RANGE_ID.ToString());

                using (SqlDataAdapter sda = new SqlDataAdapter(cmd))
                {
                    DataSet ds = new DataSet();
                    sda.Fill(ds);
                    // If the procedure returns no result set, the grid keeps whatever it showed
                    // before.
                    if (ds.Tables.Count > 0)
                    {
                        GridView_Exp_Qry.DataSource = ds.Tables[0];
                        GridView_Exp_Qry.DataBind();
                    }

                }
                cmd.Dispose();
                con.Close();
                con.Dispose();
            }
        }

        /// <summary>
        /// Binds the server drop-down list to the monitored servers the current user may access and
        /// returns the first row's JobID. It returns an empty string if the query fails or returns
        /// no rows, because Rows[0] then throws and the catch returns "". A siteid longer than five
        /// characters limits the list to that customer.
        /// </summary>
        public string get_AlertServer_List(string siteid="")
        {
            string jib = "";

            // Hidden here, so every reload of the server list also hides the old report until a
            // new one is run.
            Panel_ExpQry.Visible = false;
            string custId = siteid.ToString();
            // The id itself is sent as @Cust_ID. siteid is reused to hold either the customer
            // condition or an always-true one, which is placed into the WHERE clause.
            if (siteid.ToString().Length > 5)
            {
                siteid = " J.[Cust_ID] = @Cust_ID and ";
            }
            else{
                siteid = " 1=1 and ";
            }

            // Read outside the try, so a missing user id throws to the caller rather than
            // returning an empty string.
            string appUserId = Session["_APP_User_ID"].ToString();

            // Each row gives the JobID as the value and "address | job name" as the text. Only
            // jobs of type 8 that are not deleted, with a data-pull schedule, and that the
            // user-access function returns for @APP_User_ID, are listed in address order.
            string cmdtext = "select J.[JobID],J.[JobName] AlertJobName,A.[ServerAddress]+' | '+isnull(J.[JobName],'') ServerAddress,s.[Sch_Description]+ ': '+ s.[Frequency]+' Minute' " +
                               "from [AlertMe] A  with(nolock) " +
                               " inner join [JobMaster] J  with(nolock) " +
                               " on A.JobID = J.JobID " +
                               "inner join [ScheduleDetailMaster] S  with(nolock)" +
                               " on A.JobID = S.JobID " +
                               " where J.[JobType] = 8 and J.IsDeleted = 0 and " + siteid.ToString() + " S.IsDataPullType = 1 " +
                                "and A.JobID in (select jobid from udf_get_users_access_to_server(@APP_User_ID))" +
                               "  order by A.[ServerAddress]";

            string constr = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            try
            {
                using (SqlConnection con = new SqlConnection(constr))
                {
                    if (con.State == ConnectionState.Closed)
                    {
                        con.Open();
                    }

                    using (SqlDataAdapter sda = new SqlDataAdapter(cmdtext, con))
                    {
                        // @Cust_ID is always added, even when the condition in use does not refer
                        // to it.
                        sda.SelectCommand.Parameters.AddWithValue("@Cust_ID", custId);
                        sda.SelectCommand.Parameters.AddWithValue("@APP_User_ID", appUserId);
                        DataSet ds = new DataSet();
                        sda.Fill(ds);
                        if (ds.Tables.Count > 0)
                        {
                            DropDownListAlertServer.DataSource = ds.Tables[0];
                            DropDownListAlertServer.DataTextField = "ServerAddress";
                            DropDownListAlertServer.DataValueField = "JobID";
                            DropDownListAlertServer.DataBind();

                            // The first server becomes the default for loading the filter list
                            // boxes.
                            jib = ds.Tables[0].Rows[0]["JobID"].ToString();
                        }
                    }
                    con.Close();
                    con.Dispose();
                }
                return jib;
            }
            catch (Exception)
            {
                // Any failure, including an empty result, gives an empty string, which callers
                // treat as no server.
                jib = "";
                return jib;
            }
        }

        /// <summary>
        /// Fills the event-name list box from the UI parameter procedure. The JobID argument is not
        /// sent; the procedure receives NULL, so the list does not depend on the server. Failures
        /// become a browser alert.
        /// </summary>
        protected void LoadAll_EventName_InDropDownList(System.String JobID)
        {
            
            // The param_name value selects which list the procedure returns. The other three
            // loaders differ only in this name, the column they bind and their timeout.
            System.String cmdText = "exec [usp_get_Exp_Qry_UI_Param] @JobID = NULL ,@param_name='EXP_LONG_QRY_EVENT_NAMES'  ";

            using (System.Data.SqlClient.SqlConnection con = new System.Data.SqlClient.SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                if (con.State == System.Data.ConnectionState.Closed)
                {
                    con.Open();
                }

                try
                {


                    using (System.Data.SqlClient.SqlDataAdapter sda = new System.Data.SqlClient.SqlDataAdapter(cmdText, con))
                    {
                        System.Data.DataSet dsReports = new System.Data.DataSet();
                        // Same 600-second limit as the report query. The SQL user and database
                        // loaders use 100 seconds.
                        sda.SelectCommand.CommandTimeout = 600;
                        sda.Fill(dsReports);

                        // The list box is rebound only when rows come back. Otherwise it keeps its
                        // earlier items, such as those from the last server.
                        if (dsReports.Tables[0].Rows.Count != 0)
                        {
                            ListBoxEventName.DataSource = dsReports;
                            ListBoxEventName.DataTextField = "EVENT_Names";
                            ListBoxEventName.DataValueField = "EVENT_Names";
                            ListBoxEventName.DataBind();
                            con.Dispose();
                            con.Close();
                        }
                    }


                   

                    // Preselects the first item so that a submit without any user choice still
                    // sends one value.
                    ListBoxEventName.SelectedIndex = 0;
                }
                catch (Exception e0)
                {
                    var message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(e0.Message.ToString());

                    var script = string.Format("alert({0});", message);

                    ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);
                }

                
            }
        }

        /// <summary>
        /// Fills the client-application list box for the given JobID, using the same pattern as the
        /// event-name loader but passing the job.
        /// </summary>
        protected void LoadAll_ClinetAPPName_InDropDownList(System.String JobID)
        {

            // Here the JobID is passed as a parameter, so the list depends on the selected server.
            System.String cmdText = "exec [usp_get_Exp_Qry_UI_Param] @JobID = @JobID ,@param_name='EXP_LONG_QRY_CLIENT_APPNAME'  ";

            using (System.Data.SqlClient.SqlConnection con = new System.Data.SqlClient.SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                if (con.State == System.Data.ConnectionState.Closed)
                {
                    con.Open();
                }

                try
                {


                    using (System.Data.SqlClient.SqlDataAdapter sda = new System.Data.SqlClient.SqlDataAdapter(cmdText, con))
                    {
                        System.Data.DataSet dsReports = new System.Data.DataSet();
                        sda.SelectCommand.CommandTimeout = 600;
                        sda.SelectCommand.Parameters.AddWithValue("@JobID", JobID.ToString());
                        sda.Fill(dsReports);

                        if (dsReports.Tables[0].Rows.Count != 0)
                        {
                            ListBoxClientAppName.DataSource = dsReports;
                            ListBoxClientAppName.DataTextField = "CLIENT_APPNAME";
                            ListBoxClientAppName.DataValueField = "CLIENT_APPNAME";
                            ListBoxClientAppName.DataBind();
                            con.Dispose();
                            con.Close();
                        }
                    }




                    ListBoxClientAppName.SelectedIndex = 0;
                }
                catch (Exception e0)
                {
                    var message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(e0.Message.ToString());

                    var script = string.Format("alert({0});", message);

                    ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);
                }


            }
        }
		
		/// <summary>
		/// Fills the SQL-user list box for the given JobID.
		/// </summary>
		protected void LoadAll_SQLUSER_InDropDownList(System.String JobID)
        {

            System.String cmdText = "exec [usp_get_Exp_Qry_UI_Param] @JobID = @JobID ,@param_name='EXP_LONG_QRY_SQL_USER'  ";

            using (System.Data.SqlClient.SqlConnection con = new System.Data.SqlClient.SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                if (con.State == System.Data.ConnectionState.Closed)
                {
                    con.Open();
                }

                try
                {


                    using (System.Data.SqlClient.SqlDataAdapter sda = new System.Data.SqlClient.SqlDataAdapter(cmdText, con))
                    {
                        System.Data.DataSet dsReports = new System.Data.DataSet();
                        // A shorter 100-second limit than the event and client-application loaders
                        // use.
                        sda.SelectCommand.CommandTimeout = 100;
                        sda.SelectCommand.Parameters.AddWithValue("@JobID", JobID.ToString());
                        sda.Fill(dsReports);

                        if (dsReports.Tables[0].Rows.Count != 0)
                        {
                            ListBoxSqlUser.DataSource = dsReports;
                            ListBoxSqlUser.DataTextField = "SQL_USER";
                            ListBoxSqlUser.DataValueField = "SQL_USER";
                            ListBoxSqlUser.DataBind();
                            con.Dispose();
                            con.Close();
                        }
                    }





                    ListBoxSqlUser.SelectedIndex = 0;
                }
                catch (Exception e0)
                {
                    var message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(e0.Message.ToString());

                    var script = string.Format("alert({0});", message);

                    ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);
                }


            }
        }

        /// <summary>
        /// Fills the database list box for the given JobID, binding the DB_Names column.
        /// </summary>
        protected void LoadAll_DBNAMES_InDropDownList(System.String JobID)
        {
            System.String cmdText = "exec [usp_get_Exp_Qry_UI_Param] @JobID = @JobID ,@param_name='EXP_LONG_QRY_DBNAME'  ";

            using (System.Data.SqlClient.SqlConnection con = new System.Data.SqlClient.SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                if (con.State == System.Data.ConnectionState.Closed)
                {
                    con.Open();
                }

                try
                {


                    using (System.Data.SqlClient.SqlDataAdapter sda = new System.Data.SqlClient.SqlDataAdapter(cmdText, con))
                    {
                        System.Data.DataSet dsReports = new System.Data.DataSet();
                        sda.SelectCommand.CommandTimeout = 100;
                        sda.SelectCommand.Parameters.AddWithValue("@JobID", JobID.ToString());
                        sda.Fill(dsReports);

                        if (dsReports.Tables[0].Rows.Count != 0)
                        {
                            ListBoxListDBName.DataSource = dsReports;
                            ListBoxListDBName.DataTextField = "DB_Names";
                            ListBoxListDBName.DataValueField = "DB_Names";
                            ListBoxListDBName.DataBind();
                            con.Dispose();
                            con.Close();
                        }
                    }



                    ListBoxListDBName.SelectedIndex = 0;
                }
                catch (Exception e0)
                {
                    var message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(e0.Message.ToString());

                    var script = string.Format("alert({0});", message);

                    ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);
                }


               
            }
        }

        /// <summary>
        /// Reloads all four filter list boxes for the newly chosen server, so their choices match
        /// that server's collected data.
        /// </summary>
        protected void DropDownListAlertServer_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                string JobID = DropDownListAlertServer.SelectedValue.ToString();

                LoadAll_EventName_InDropDownList(JobID);
                LoadAll_ClinetAPPName_InDropDownList(JobID);
                LoadAll_SQLUSER_InDropDownList(JobID);
                LoadAll_DBNAMES_InDropDownList(JobID);
            }
            catch (Exception e0)
            {
                var message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(e0.Message.ToString());

                var script = string.Format("alert({0});", message);

                ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);
            }
        }



        /// <summary>
        /// Sends the grid as it stands on this postback to the browser as a file download.
        /// </summary>
        protected void ButtonExport_Excel_Click(object sender, EventArgs e)
        {
            ExportSesionLongQRY_GRID_DATA_ToExcel();
        }
        

        /* Verifies that the control is rendered */
        public override void VerifyRenderingInServerForm(Control control)
        {
        }

        /// <summary>
        /// Writes the grid's rendered HTML table as the response body with an Excel content type.
        /// Excel opens the .xls file as an HTML table. Colors are copied onto each cell so they
        /// remain without the page's stylesheet.
        /// </summary>
        private void ExportSesionLongQRY_GRID_DATA_ToExcel()
        {

            // Clears anything already buffered, so that only the table is sent.
            Response.Clear();
            Response.Buffer = true;
            // The attachment header makes the browser save the response as Expensive_Queries.xls
            // instead of showing it.
            Response.AddHeader("content-disposition", "attachment;filename=Expensive_Queries.xls");
            Response.Charset = "";
            Response.ContentType = "application/vnd.ms-excel";
            using (StringWriter sw = new StringWriter())
            {
                HtmlTextWriter hw = new HtmlTextWriter(sw);

                // Turns paging off before rendering so the pager is not part of the output. Rows
                // are not fetched again here.
                GridView_Exp_Qry.AllowPaging = false;

                if (GridView_Exp_Qry.HeaderRow != null)
                {
                    GridView_Exp_Qry.HeaderRow.BackColor = Color.White;
                    foreach (TableCell cell in GridView_Exp_Qry.HeaderRow.Cells)
                    {
                        cell.BackColor = GridView_Exp_Qry.HeaderStyle.BackColor;
                    }
                }
                // Even RowIndex values take the alternating-row color and odd ones the normal row
                // color. The textmode class is attached to each cell.
                foreach (GridViewRow row in GridView_Exp_Qry.Rows)
                {
                    row.BackColor = Color.White;
                    foreach (TableCell cell in row.Cells)
                    {
                        if (row.RowIndex % 2 == 0)
                        {
                            cell.BackColor = GridView_Exp_Qry.AlternatingRowStyle.BackColor;
                        }
                        else
                        {
                            cell.BackColor = GridView_Exp_Qry.RowStyle.BackColor;
                        }
                        cell.CssClass = "textmode";
                    }
                }

                GridView_Exp_Qry.RenderControl(hw);

                // The style block for textmode is empty, so the class adds no formatting.
                string style = @"<style> .textmode { } </style>";
                Response.Write(style);
                Response.Output.Write(sw.ToString());
                Response.Flush();
                // Ends the response so that no page markup is added after the table.
                Response.End();
            }

        }


        /// <summary>
        /// Reloads the server list for the chosen customer, then fills the filter list boxes for
        /// that customer's first server. If none is found, it shows the no-server alert instead.
        /// </summary>
        protected void DropDownList_CustName_SelectedIndexChanged(object sender, EventArgs e)
        {
            string st_custid = DropDownList_CustName.SelectedValue.ToString();

            // Also hides the report panel, because get_AlertServer_List always does.
            string jid = get_AlertServer_List(st_custid.ToString());

            // Uses the same rule as first load: a JobID of ten characters or fewer, including an
            // empty string, counts as no server.
            if (jid.Length > 10)
            {
                LoadAll_EventName_InDropDownList(jid);
                LoadAll_ClinetAPPName_InDropDownList(jid);
                LoadAll_SQLUSER_InDropDownList(jid);
                LoadAll_DBNAMES_InDropDownList(jid);

            }
            else
            {
                var message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize("There are no servers to analyze for expensive query, if not so then visit here after a hour while SQL Planner collect Expensive (long) query data.");

                var script = string.Format("alert({0});", message);

                ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);
            }

        }
    }
}
