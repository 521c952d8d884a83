/*
 * Shows historical Always On synchronization errors grouped by date, filtered by server,
 * availability group, replica, role and a time window. On first load it fills the four filter
 * lists from one parameter query and shows the last day for every filter. The submit handler reads
 * the window choice from the raw form field DropDownListDashboardSinceLastNDay. For a custom range
 * it stores normalized start and end strings in ViewState under StDt and EdDt, and the loader
 * reads them back from there. Each date-level row in the outer grid drives an hour-level query for
 * its nested grid, and cells holding a failure state word are painted red on light yellow.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Configuration;
using System.Web.Script.Serialization;
using System.Data;
using System.Data.SqlClient;

namespace MySQLBackupWebApp
{
    public partial class HighAvailability_AO_Hstry_Err : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {

            if (!IsPostBack)
            {
                try
                {
                    // The filter lists are filled before the grid, so they are already populated
                    // when the user first submits.
                    get_param_List();
                    // A window of "1" means one day back. These literal filter strings go to the
                    // procedure unchanged, the same way a submitted selection would.
                    LoadGrid_For_SQL_AlwaysOnErr_Day_LVL("1", "- ALL_Servers", "- ALL_AvailabilityGroups", "- ALL_Replica_Servers", "- ALL_Role");
                }
                catch (Exception ex1)
                {
                    var js = new System.Web.Script.Serialization.JavaScriptSerializer();
                    string x_msg = js.Serialize(ex1.Message.ToString());
                    string cstext3 = string.Format("alert({0});", x_msg);
                    ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", cstext3, true);
                }
            }
        }
        /// <summary>
        /// sinceLastHowManyDay is either a whole number of days or the literal "Custom Date". The
        /// four filter strings are passed straight through as SQL parameters.
        /// </summary>
        private void LoadGrid_For_SQL_AlwaysOnErr_Day_LVL(string sinceLastHowManyDay, string _ServerName, string Availability_Group_Name, string Availability_Replica_Server_Name, string role_desc)
        {

            // In day mode the start is midnight today minus N days and the end is midnight
            // tomorrow. For example, N = 1 at 15:00 runs from yesterday 00:00 to tomorrow 00:00,
            // which covers yesterday and all of today.
            string sqllast = "declare @v_FromDateTime datetime = dateadd(day, -@SinceLastHowManyDay, cast(getdate() as date)) " +
                " , @v_ToDate datetime = cast(getdate()+1 as date) " +
                " exec [usp_get_always_on_historical_errors] @Rpt_type='OVERALL_DATE_LEVEL', " +
                "@ServerName=@ServerName," +
                "@Availability_Group_Name = @Availability_Group_Name, " +
                "@Availability_Replica_Server_Name = @Availability_Replica_Server_Name, " +
                "@role_desc = @role_desc, " +
                " @FromDateTime =@v_FromDateTime ,@ToDateTime=@v_ToDate ";

            if (sinceLastHowManyDay == "Custom Date")
            {
                // In custom mode the bounds are the exact strings saved by the submit handler in
                // yyyy-MM-dd HH:mm:ss.fff form; an end date typed without a time was moved there to
                // the end of that day.
                sqllast = "declare @v_FromDateTime datetime = @StartDate " +
               " , @v_ToDate datetime = @EndDate ; " +
               " exec [usp_get_always_on_historical_errors] @Rpt_type='OVERALL_DATE_LEVEL', " +
               "@ServerName=@ServerName," +
               "@Availability_Group_Name = @Availability_Group_Name, " +
               "@Availability_Replica_Server_Name = @Availability_Replica_Server_Name, " +
               "@role_desc = @role_desc, " +
               " @FromDateTime =@v_FromDateTime ,@ToDateTime=@v_ToDate ";
            }

            GridView_AlwaysOn_rpt.DataSource = null;
            GridView_AlwaysOn_rpt.DataBind();

            string connecionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            using (SqlConnection connection = new SqlConnection(connecionString))
            {
                if (connection.State == ConnectionState.Closed)
                {
                    connection.Open();
                }
                SqlCommand cmd = new SqlCommand();
                cmd.CommandText = sqllast;
                cmd.Connection = connection;
                // Null filters are sent as empty strings, so every parameter the text names always
                // carries a value.
                cmd.Parameters.AddWithValue("@ServerName", (object)_ServerName ?? string.Empty);
                cmd.Parameters.AddWithValue("@Availability_Group_Name", (object)Availability_Group_Name ?? string.Empty);
                cmd.Parameters.AddWithValue("@Availability_Replica_Server_Name", (object)Availability_Replica_Server_Name ?? string.Empty);
                cmd.Parameters.AddWithValue("@role_desc", (object)role_desc ?? string.Empty);
                // Each query text names only the parameters added in its own branch. The custom
                // text uses @StartDate and @EndDate, and the day text uses @SinceLastHowManyDay.
                if (sinceLastHowManyDay == "Custom Date")
                {
                    // When the ViewState entry is missing, an empty string is sent in its place.
                    cmd.Parameters.AddWithValue("@StartDate", (object)this.ViewState["StDt"]?.ToString() ?? string.Empty);
                    cmd.Parameters.AddWithValue("@EndDate", (object)this.ViewState["EdDt"]?.ToString() ?? string.Empty);
                }
                else
                {
                    // A window that is not a whole number throws FormatException here; the
                    // caller's catch shows it as an alert.
                    cmd.Parameters.AddWithValue("@SinceLastHowManyDay", Convert.ToInt32(sinceLastHowManyDay));
                }
                using (SqlDataAdapter sda = new SqlDataAdapter(cmd))
                {
                    DataSet ds = new DataSet();
                    sda.Fill(ds);
                    if (ds.Tables.Count > 0)
                    {
                        GridView_AlwaysOn_rpt.DataSource = ds.Tables[0];
                        GridView_AlwaysOn_rpt.DataBind();
                        // Index 1 is the second column declared in markup, and it is hidden again
                        // after each bind.
                        GridView_AlwaysOn_rpt.Columns[1].Visible = false;
                    }
                }
                cmd.Dispose();
                connection.Close();
                connection.Dispose();
            }
        }
        protected void GridView_AlwaysOn_rpt_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            try
            {
                // This also runs for header and footer rows, so their first five cells get
                // tooltips too. A row with fewer than five cells throws into the catch below.
                for (int i = 0; i < 5; i++)
                {
                    e.Row.Cells[i].ToolTip = e.Row.Cells[i].Text; // to display hover data for cell.
                }

                // Text must equal a state word exactly, case and spacing included, for the cell to
                // be highlighted.
                foreach (GridViewRow row in GridView_AlwaysOn_rpt.Rows)
                {
                    for (int i = 0; i < GridView_AlwaysOn_rpt.Columns.Count; i++)
                    {
                        TableCell cell = row.Cells[i];
                        String ColText = cell.Text.ToString();
                        if ((ColText == "NOT_HEALTHY") || (ColText == "DISCONNECTED") || (ColText == "NOT SYNCHRONIZING") || (ColText == "RESOLVING")
                            || (ColText == "RESOLVING") || (ColText == "REVERTING") || (ColText == "EMERGENCY") || (ColText == "OFFLINE") ||
                            (ColText == "SUSPECT") || (ColText == "RECOVERING") || (ColText == "RECOVERY PENDING") || (ColText == "FAILED") || (ColText == "PENDING"))
                        {
                            cell.ForeColor = System.Drawing.Color.Red;
                            cell.BackColor = System.Drawing.Color.LightYellow;
                        }
                    }
                }


                if (e.Row.RowType == DataControlRowType.DataRow)
                {
                    // Needs five data keys in this order: job id, replica server, role,
                    // availability group and the row's date. Together they select the hour-level
                    // rows for this date row's nested grid.
                    string _job_id = GridView_AlwaysOn_rpt.DataKeys[e.Row.RowIndex].Values[0].ToString();
                    string _replica_server_name = GridView_AlwaysOn_rpt.DataKeys[e.Row.RowIndex].Values[1].ToString();
                    string _role_desc = GridView_AlwaysOn_rpt.DataKeys[e.Row.RowIndex].Values[2].ToString();
                    string _Availability_Group_Name = GridView_AlwaysOn_rpt.DataKeys[e.Row.RowIndex].Values[3].ToString();
                    string _hour_dt = GridView_AlwaysOn_rpt.DataKeys[e.Row.RowIndex].Values[4].ToString();
                    GridView gvAO_DB_RPT = e.Row.FindControl("gvAO_DB_RPT") as GridView;
                    // @HourDate is sent as text, so SQL builds the end bound by string
                    // concatenation and then converts it to datetime. That gives a one-day range
                    // from midnight to 23:59:59.990 only when the key's text is a date without a
                    // time part.
                    gvAO_DB_RPT.DataSource = GetData(" declare @v_FromDateTime datetime = @HourDate, " +
                        " @v_ToDate datetime = @HourDate + ' 23:59:59.990' " +
                        " exec [usp_get_always_on_historical_errors] @Rpt_type='DATETIME_HOUR_LEVEL', @JobID=@JobID,  @Availability_Replica_Server_Name=@ReplicaServerName " +
                        ",@role_desc=@RoleDesc" +
                        ",@Availability_Group_Name = @AvailabilityGroupName" +
                        ", @FromDateTime =@v_FromDateTime ,@ToDateTime=@v_ToDate ",
                        new SqlParameter("@HourDate", _hour_dt),
                        new SqlParameter("@JobID", _job_id),
                        new SqlParameter("@ReplicaServerName", _replica_server_name),
                        new SqlParameter("@RoleDesc", _role_desc),
                        new SqlParameter("@AvailabilityGroupName", _Availability_Group_Name));
                    // Binding raises gvAO_DB_RPT_RowDataBound for each nested row, and anything it
                    // throws is caught here.
                    gvAO_DB_RPT.DataBind();

                    foreach (GridViewRow row in gvAO_DB_RPT.Rows)
                    {
                        for (int i = 0; i < gvAO_DB_RPT.Columns.Count; i++)
                        {
                            TableCell cell = row.Cells[i];
                            String ColText = cell.Text.ToString();
                            if ((ColText == "NOT_HEALTHY") || (ColText == "DISCONNECTED") || (ColText == "NOT SYNCHRONIZING") || (ColText == "RESOLVING") ||
                                (ColText == "RESOLVING") || (ColText == "REVERTING") || (ColText == "EMERGENCY") || (ColText == "OFFLINE") ||
                                (ColText == "SUSPECT") || (ColText == "RECOVERING") || (ColText == "RECOVERY PENDING") || (ColText == "FAILED") || (ColText == "PENDING"))
                            {
                                cell.ForeColor = System.Drawing.Color.Red;
                                cell.BackColor = System.Drawing.Color.LightYellow;
                            }
                        }
                    }
                }
            }
            catch (Exception ex2)
            {
                var js = new System.Web.Script.Serialization.JavaScriptSerializer();
                string x_msg = js.Serialize(ex2.Message.ToString());
                string cstext3 = string.Format("alert({0});", x_msg);
                // With an empty key, only the first script block registered under this page type
                // in a request is kept. When several rows fail, only one alert appears.
                ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", cstext3, true);
            }
        }

        /// <summary>
        /// Fill opens the closed connection and closes it afterwards. The returned table holds the
        /// first result set of the query.
        /// </summary>
        private static DataTable GetData(string query, params SqlParameter[] parameters)
        {
            string constr = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            using (SqlConnection con = new SqlConnection(constr))
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.CommandText = query;
                    cmd.Parameters.AddRange(parameters);
                    using (SqlDataAdapter sda = new SqlDataAdapter())
                    {
                        cmd.Connection = con;
                        sda.SelectCommand = cmd;
                        using (DataSet ds = new DataSet())
                        {
                            DataTable dt = new DataTable();
                            sda.Fill(dt);
                            return dt;
                        }
                    }
                }
            }
        }

        protected void ButtonAlertReportSubmit_Click(object sender, EventArgs e)
        {
            try
            {
                string strtdate = "";
                string endtdate = "";
                // The window choice comes from the posted form, not from a server control. If the
                // field is missing, ToString on null throws and the catch shows an alert.
                if (Request.Form["DropDownListDashboardSinceLastNDay"].ToString() == "Custom Date")
                {
                    // Convert.ToDateTime parses with the server's current culture, and text it
                    // cannot parse throws into the catch.
                    strtdate = Convert.ToDateTime(TextBoxStartDate.Text).ToString("yyyy-MM-dd HH:mm:ss.fff");
                    this.ViewState["StDt"] = strtdate.ToString();

                    DateTime dtEndDate = Convert.ToDateTime(TextBoxEndDate.Text);
                    // A midnight end time is taken as a date typed without a time and moved to one
                    // second before the next midnight. For example, day X 00:00 becomes day X
                    // 23:59:59.000, while any other time is kept as typed.
                    endtdate = (dtEndDate.TimeOfDay == TimeSpan.Zero ? dtEndDate.AddDays(1).AddSeconds(-1) : dtEndDate).ToString("yyyy-MM-dd HH:mm:ss.fff");
                    this.ViewState["EdDt"] = endtdate.ToString();

                    // The check compares the texts as typed, not the adjusted end, so equal start
                    // and end dates pass and cover that whole day. ViewState already holds the new
                    // bounds even when a range is rejected here.
                    if (Convert.ToDateTime(TextBoxStartDate.Text) > Convert.ToDateTime(TextBoxEndDate.Text))
                    {
                        string _emsg = "Start date can not be greater than End date , Please correct Date filter criteria.";
                        var js = new System.Web.Script.Serialization.JavaScriptSerializer();
                        string msgString = js.Serialize(_emsg.ToString());
                        string cstext5 = string.Format("alert({0});", msgString);
                        ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", cstext5, true);
                        return;
                    }
                }

                // Any choice other than "Custom Date" is passed on as the day count, together with
                // the selected value of each of the four filter lists.
                LoadGrid_For_SQL_AlwaysOnErr_Day_LVL(Request.Form["DropDownListDashboardSinceLastNDay"].ToString(),
                    DropDownListAlertServer.SelectedValue.ToString(),
                    DropDownListAGName.SelectedValue.ToString(),
                    DropDownList_Replica.SelectedValue.ToString(),
                    DropDownListRole.SelectedValue.ToString());

            }
            catch (Exception ex1)
            {
                var js = new System.Web.Script.Serialization.JavaScriptSerializer();
                string x_msg = js.Serialize(ex1.Message.ToString());
                string cstext3 = string.Format("alert({0});", x_msg);
                ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", cstext3, true);
            }
        }

        protected void Open_ServerLevelAlert_rpt(object sender, EventArgs e)
        {
            GridViewRow gridRow = (sender as Button).NamingContainer as GridViewRow;
            // The row control itself is stored in Session under GridView_Alert_List, and then a
            // script opens the popup page in a new window.
            Session["GridView_Alert_List"] = gridRow;
            string url_type = "AnalyseSpecific_Alerts_AllServer_Popup.aspx";
            string s = "window.open('" + url_type + "', '_blank', 'width=1100,height=700,left=100,top=100,resizable=yes');";
            ClientScript.RegisterStartupScript(this.GetType(), "script", s, true);
        }

        /// <summary>
        /// Fills the four filter lists from one result set, each with the distinct values of one
        /// column, and returns the JobID from the first row. Any exception yields an empty string.
        /// </summary>
        public string get_param_List()
        {
            string _job_id = "";
            string connecionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            try
            {
                using (SqlConnection connection = new SqlConnection(connecionString))
                {
                    if (connection.State == ConnectionState.Closed)
                    {
                        connection.Open();
                    }

                    string sqllast = " Exec usp_alwayson_param_qry 'HIGHAVAILABILITY_AO_HSTRY_ERR_FILTER' ";

                    // The adapter is given the already-open connection, so Fill leaves it open; it
                    // is closed just below.
                    using (SqlDataAdapter sda = new SqlDataAdapter(sqllast, connection))
                    {
                        DataSet ds = new DataSet();
                        sda.Fill(ds);
                        if (ds.Tables.Count > 0)
                        {
                            // ToTable(true, column) keeps one row per distinct value, so a server
                            // that appears in many rows is listed once.
                            DropDownListAlertServer.DataSource = ds.Tables[0].DefaultView.ToTable(true, "Server_Name");
                            DropDownListAlertServer.DataTextField = "Server_Name";
                            DropDownListAlertServer.DataValueField = "Server_Name";
                            DropDownListAlertServer.DataBind();

                            DropDownListAGName.DataSource = ds.Tables[0].DefaultView.ToTable(true, "Availability_Group_Name");
                            DropDownListAGName.DataTextField = "Availability_Group_Name";
                            DropDownListAGName.DataValueField = "Availability_Group_Name";
                            DropDownListAGName.DataBind();

                            DropDownList_Replica.DataSource = ds.Tables[0].DefaultView.ToTable(true, "replica_server_name");
                            DropDownList_Replica.DataTextField = "replica_server_name";
                            DropDownList_Replica.DataValueField = "replica_server_name";
                            DropDownList_Replica.DataBind();

                            DropDownListRole.DataSource = ds.Tables[0].DefaultView.ToTable(true, "role_desc");
                            DropDownListRole.DataTextField = "role_desc";
                            DropDownListRole.DataValueField = "role_desc";
                            DropDownListRole.DataBind();
                            // With an empty result table this index throws after all four lists
                            // are already bound. The catch then returns an empty job id, just as
                            // it does for any other failure, such as a connection that cannot
                            // open.
                            _job_id = ds.Tables[0].Rows[0]["JobID"].ToString();
                        }
                    }
                    connection.Close();
                    connection.Dispose();
                }
                return _job_id;
            }
            catch (Exception)
            {
                _job_id = "";
                return _job_id;
            }
        }

        protected void gvAO_DB_RPT_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            for (int i = 0; i < 9; i++)
            {
                // Copies the twelfth cell's text into the eighth cell's tooltip, header row
                // included. A row with fewer than twelve cells throws, and the outer grid's
                // handler catches it.
                e.Row.Cells[7].ToolTip = string.Format(e.Row.Cells[11].Text.ToString()); // to display hover data for cell.
            }
        }
    }
}
