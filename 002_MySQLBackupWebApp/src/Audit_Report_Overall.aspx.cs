/*
 * Shows SQL Server audit counts at two levels: a per-server grid and chart, and, after a row's
 * button is clicked, a per-user, per-action grid and chart for that server's job. Each report
 * query calls usp_get_Audit_reports with a report type and a date window built from
 * Session["sinceLastHowManyDay"]. That value holds either a whole number of days or "Custom Date";
 * for "Custom Date", Session["StDt"] and Session["EdDt"] supply the bounds. Page_Load seeds the
 * period with "1" and the submit handler replaces it, so the server drill-down follows the period
 * last submitted. Grid values reach the SQL through session, already quoted by ToSqlLiteral, and
 * caught errors appear as a browser alert.
 */
using Microsoft.Reporting.WebForms;
using System;
using System.Data.SqlClient;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;
using System.Configuration;

namespace MySQLBackupWebApp
{
    public partial class Audit_Report_Overall : System.Web.UI.Page
    {

        protected void Page_Load(object sender, EventArgs e)
        {

            // Only the first request loads data; on postbacks the event handlers below decide what
            // is reloaded.
            if (!IsPostBack)
            {
                try
                {
                    // The default is one day: the SQL below turns "1" into a window from midnight
                    // yesterday to 23:59:59.000 today, and "7" would start at midnight seven days
                    // before today.
                    Session["sinceLastHowManyDay"] = "1";
                    string sql1 = string.Format(@"declare @startDate datetime= dateadd(day, -" + Session["sinceLastHowManyDay"].ToString() + @", cast(getdate() as date)), 
                                             @EndDate datetime =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ;
                                             exec usp_get_Audit_reports  @action_names ='', @class_type_desc ='', @user_names ='',
                                             @db_names ='', @from_date =@startDate, @to_date =@EndDate, @Rpt_Type ='CNT_BY_SRVR',@N_records = 2000 ");
                     // GetSomeData handles its own errors, so the chart and customer list below
                     // still load if the grid query fails.
                     GetSomeData(sql1,"GridView_Audit_Servers_Cnt");

                    // "ALL_JOBID" is passed bare because Chart_Get_Srvr_Action_Cnt puts the quotes
                    // around the job ID itself.
                    Chart_Get_Srvr_Action_Cnt("ALL_JOBID", Session["sinceLastHowManyDay"].ToString());


                    DataTable dt = new DataTable();
                    // Lists customers that have a job of type 21, sorted by name, for the
                    // dropdown.
                    dt = ExecuteNow.GetData(@"SELECT V.Cust_ID,CustName FROM [vw_get_cust_details] V with(nolock) inner join JobMaster M  on M.[Cust_ID] = V.[Cust_ID] where JobType = 21 order by CustName");
                    DropDownList_CustName.DataSource = dt;
                    DropDownList_CustName.DataValueField = "Cust_ID";
                    DropDownList_CustName.DataTextField = "CustName";
                    DropDownList_CustName.DataBind();
                    // Inserting after DataBind keeps the prompt at index 0 above the bound
                    // customers; its value is a fixed GUID string, not empty.
                    DropDownList_CustName.Items.Insert(0, new ListItem("Select Site/Customer", "18BAB621-6A38-48A0-866E-43DE1163C94D"));
                }
                catch (Exception ex)
                {
                    // Serializing the message yields a quoted, escaped JavaScript string literal,
                    // so quotes or line breaks in the error text cannot break the alert call.
                    var message = new JavaScriptSerializer().Serialize(ex.Message.ToString());
                    string script = $"alert({message});";
                    // Each alert in this class is registered under the page type with an empty
                    // key, and scripts with the same type and key count as duplicates, so only the
                    // first alert of a request is emitted.
                    ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);
                }
            }
        }


        /// <summary>
        /// Runs the SQL through ExecuteNow.GetData and binds the table to the grid named by
        /// grd_vw_name; only "GridView_Audit_Servers_Cnt" and "GridView_UserWise_Audit_Cnt" are
        /// recognised, and any other name binds nothing. Exceptions, including the one Tables.Add
        /// raises for a null table, become an alert instead of propagating, so callers carry on to
        /// their chart step.
        /// </summary>
        private void GetSomeData(string sql,String grd_vw_name)
        {

            try
            {
                DataTable dt = new DataTable();
                dt = ExecuteNow.GetData(sql);

                DataSet ds = new DataSet();
                ds.Tables.Add(dt);
                
                if (ds.Tables.Count > 0)
                {
                    if (grd_vw_name.ToString() == "GridView_Audit_Servers_Cnt")
                    {

                        GridView_Audit_Servers_Cnt.Visible = true;
                        // Column 0 is made visible for the bind and hidden again afterwards; its
                        // cell text is what Open_UserLevelAudit_rpt reads back as the job ID.
                        GridView_Audit_Servers_Cnt.Columns[0].Visible = true;
                        GridView_Audit_Servers_Cnt.DataSource = null;
                        GridView_Audit_Servers_Cnt.DataSource = ds.Tables[0];
                        GridView_Audit_Servers_Cnt.DataBind();
                        GridView_Audit_Servers_Cnt.Columns[0].Visible = false;
                    }
                    else if (grd_vw_name.ToString() == "GridView_UserWise_Audit_Cnt")
                    {
                        GridView_UserWise_Audit_Cnt.DataSource = null;
                        GridView_UserWise_Audit_Cnt.DataSource = ds.Tables[0];
                        GridView_UserWise_Audit_Cnt.DataBind();
                    }
                }
                ds.Dispose();
                dt.Dispose();
            }
            catch (Exception ex)
            {
                var message = new JavaScriptSerializer().Serialize(ex.Message.ToString());
                string script = $"alert({message});";
                ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);
            }
        }

        protected void Open_UserLevelAudit_rpt(object sender, EventArgs e)
        {
            Session["GridView_Audit_Servers_Cnt"] = (((sender as Button).NamingContainer) as GridViewRow);
            var gvrow = Session["GridView_Audit_Servers_Cnt"] as GridViewRow;

            Session["Aud_JobID"] = ToSqlLiteral(gvrow.Cells[0].Text.ToString());
            Session["Aud_Server_Address"] = ToSqlLiteral(gvrow.Cells[1].Text.ToString());

            string sql1 = string.Format(@"declare @startDate datetime= dateadd(day, -" + Session["sinceLastHowManyDay"].ToString() + @", cast(getdate() as date)), 
                                                        @EndDate datetime =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ;
                                                        exec usp_get_Audit_reports  @action_names ='', @class_type_desc ='', @user_names ='',
                                                        @db_names ='', @from_date =@startDate, @to_date =@EndDate, @Rpt_Type ='CNT_BY_SRVR_USER_NAME_ACTION_NAME',
                                                        @jobID = " + Session["Aud_JobID"].ToString()+" , @N_records = 2000 ");

            // For "Custom Date" the bounds are the values that the last custom-date submit stored
            // in session, placed between quotes.
            if (Session["sinceLastHowManyDay"].ToString() == "Custom Date")
            {
                sql1 = string.Format(@"declare @startDate datetime = '" + Session["StDt"] + "'" +
                    $"," + $"@EndDate datetime = '" + Session["EdDt"] + "' ; " +
                    "exec usp_get_Audit_reports  @action_names ='', @class_type_desc ='', @user_names ='',@db_names ='', @from_date =@startDate, @to_date =@EndDate, @Rpt_Type ='CNT_BY_SRVR_USER_NAME_ACTION_NAME',@jobID = " + Session["Aud_JobID"].ToString()+" , @N_records = 2000 ");
            }

            GetSomeData(sql1, "GridView_UserWise_Audit_Cnt");
            // The user chart receives the already-quoted job ID, which is why
            // Chart_Get_Usr_Action_Cnt inserts it without quotes, unlike the server chart.
            Chart_Get_Usr_Action_Cnt(Session["Aud_JobID"].ToString(), Session["sinceLastHowManyDay"].ToString());

            // Shows the user level and hides the server level; Button_Prev_Click swaps them back
            // without querying again.
            Panel_UserWise_Audit_Cnt.Visible = true;
            Panel_serverWise_Audit_Cnt.Visible = false;
            Button_Prev.Visible = true;

        }

        /// <summary>
        /// Second drill-down, from a user-level row: cell 0 is taken as the user name and cell 1 as
        /// the action name, both stored quoted by ToSqlLiteral under Aud_User and Aud_ActionName
        /// before Audit_Rpt_Usr_Lvl_Details_Popup.aspx is opened in a new window. No query runs on
        /// this page.
        /// </summary>
        protected void Open_User_LevelGranular_Lvl_Audit_rpt(object sender, EventArgs e)
        {
            Session["GridView_UserWise_Audit_Cnt"] = (((sender as Button).NamingContainer) as GridViewRow);

            Panel_UserWise_Audit_Cnt.Visible = true;

            var gvrow = Session["GridView_UserWise_Audit_Cnt"] as GridViewRow;

            Session["Aud_User"] = ToSqlLiteral(gvrow.Cells[0].Text.ToString());
            Session["Aud_ActionName"] = ToSqlLiteral(gvrow.Cells[1].Text.ToString());

            string popupUrl = "Audit_Rpt_Usr_Lvl_Details_Popup.aspx";
            string script = "window.open('" + popupUrl + "', '_blank', 'width=4100,height=4100,left=100,top=100,resizable=yes');";
            // A startup script is emitted at the end of the form, so window.open runs once the
            // page has reloaded from this postback.
            ClientScript.RegisterStartupScript(this.GetType(), "script", script, true);

        }

        /// <summary>
        /// Applies the period chosen in the form. It validates the period, stores it in session for
        /// the drill-downs, and reloads the server grid and chart. With "Custom Date", the typed
        /// dates are parsed, adjusted and stored before the range check, so a rejected range still
        /// leaves them in Session["StDt"] and Session["EdDt"], with the period set to "Custom
        /// Date".
        /// </summary>
        protected void ButtonAuditReportSubmit_Click(object sender, EventArgs e)
        {

            string StartDt = "";
            string EndDt = "";

            // The panels are reset first, so even an early return below leaves the server level
            // showing.
            Panel_UserWise_Audit_Cnt.Visible = false;
            Panel_serverWise_Audit_Cnt.Visible = true;

            // The period is read from the raw posted field, not a server control, so it is checked
            // here. Apart from "Custom Date", only digits pass NumberStyles.None: "30" is kept,
            // while "-3", " 7", "1.5" or a missing field fall back to "1". This keeps the value
            // later pasted after "dateadd(day, -" a plain number.
            string period = Request.Form["DropDownListDashboardSinceLastNDay"];
            int days;
            if (period != "Custom Date" && !int.TryParse(period, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out days))
            {
                period = "1";
            }
            Session["sinceLastHowManyDay"] = period;
            if (period == "Custom Date")
            {
                // Dates are reformatted to yyyy-MM-dd HH:mm:ss.fff before being put between quotes
                // in the SQL. An end date typed without a time is moved to the end of that day. An
                // unparsable entry throws here, and this handler does not catch it.
                StartDt = Convert.ToDateTime(TextBoxStartDate.Text).ToString("yyyy-MM-dd HH:mm:ss.fff");
                Session["StDt"] = StartDt.ToString();
                DateTime dtEndDate = Convert.ToDateTime(TextBoxEndDate.Text);
                EndDt = (dtEndDate.TimeOfDay == TimeSpan.Zero ? dtEndDate.AddDays(1).AddSeconds(-1) : dtEndDate).ToString("yyyy-MM-dd HH:mm:ss.fff");
                Session["EdDt"] = EndDt.ToString();

                // The check parses the typed text again, so it compares the end date as entered,
                // not the end-of-day value; equal start and end dates therefore pass.
                if (Convert.ToDateTime((TextBoxStartDate.Text)) > Convert.ToDateTime(TextBoxEndDate.Text))
                {

                    var message = new JavaScriptSerializer().Serialize("Start date can not be greater than End date , Please correct Date filter criteria.".ToString());
                    string script = $"alert({message});";
                    ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);

                    // Returns before any query, so the grid and chart keep what the previous
                    // request put there.
                    return;
                }
            }

            // With a period of 30 the window starts at midnight thirty days before today;
            // N_records is 20000 here against 2000 on first load.
            string sql1 = string.Format(@"declare @startDate datetime= dateadd(day,  -" + Session["sinceLastHowManyDay"].ToString() + @", cast(getdate() as date)), 
                                                        @EndDate datetime =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ;
                                                        exec usp_get_Audit_reports  @action_names ='', @class_type_desc ='', @user_names ='',
                                                        @db_names ='', @from_date =@startDate, @to_date =@EndDate, @Rpt_Type ='CNT_BY_SRVR',@N_records = 20000 ");

            if (Session["sinceLastHowManyDay"].ToString() == "Custom Date")
            {
                sql1 = string.Format(@"declare @startDate datetime = '" + Session["StDt"] + "'" +
                            $"," + $"@EndDate datetime = '" + Session["EdDt"] + "' ; " +
                            "exec usp_get_Audit_reports  @action_names ='', @class_type_desc ='', @user_names ='',@db_names ='', @from_date =@startDate, @to_date =@EndDate, @Rpt_Type ='CNT_BY_SRVR',@N_records = 20000 ");
            }
          

            GetSomeData(sql1, "GridView_Audit_Servers_Cnt");
            
            // The chart always covers all jobs here, whatever job was drilled into before.
            Chart_Get_Srvr_Action_Cnt("ALL_JOBID", Session["sinceLastHowManyDay"].ToString());

        }

        /// <summary>
        /// Fills Rpt_Srvr_Lvl_Audit.rdlc with action counts per server over the period held in
        /// session. JobID is wrapped in quotes by the SQL, so callers pass it unquoted, as both
        /// "ALL_JOBID" calls do.
        /// </summary>
        private void Chart_Get_Srvr_Action_Cnt(string JobID, string sinceLastHowManyDay)
        {
            string connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                if (connection.State == ConnectionState.Closed)
                {
                    connection.Open();
                }

                string sql1 = string.Format(@"declare @startDate datetime= dateadd(day, -" + Session["sinceLastHowManyDay"].ToString() + @", cast(getdate() as date)), 
                                                        @EndDate datetime =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ;
                                            exec usp_get_Audit_reports @action_names ='', @class_type_desc ='', @user_names ='',
                                            @db_names ='', @from_date =@startDate, @to_date =@EndDate, @Rpt_Type ='CNT_BY_SRVR_ACTION_NAME',@jobID = '" + JobID + "' , @N_records = 20000 ");
                if (Session["sinceLastHowManyDay"].ToString() == "Custom Date")
                {
                    sql1 = string.Format(@"declare @startDate datetime=  '" + Session["StDt"] + "'" +
                    $",  @EndDate datetime ='" + Session["EdDt"] + "' ; " +
                    "exec usp_get_Audit_reports @action_names ='', @class_type_desc ='', @user_names ='',@db_names ='', @from_date =@startDate, @to_date =@EndDate, @Rpt_Type ='CNT_BY_SRVR_ACTION_NAME',@jobID = '" + JobID + "' , @N_records = 20000 ");
                }
                
                ReportViewer_Audit_By_Server_Cnt.LocalReport.Refresh();
                ReportViewer_Audit_By_Server_Cnt.ProcessingMode = Microsoft.Reporting.WebForms.ProcessingMode.Local;
                ReportViewer_Audit_By_Server_Cnt.AsyncRendering = false;
                ReportViewer_Audit_By_Server_Cnt.ShowToolBar = false;
                // Local processing with synchronous rendering makes the viewer render the report
                // in this response from the data source added below.
                ReportViewer_Audit_By_Server_Cnt.LocalReport.ReportPath = Server.MapPath("~/Reports/Rpt_Srvr_Lvl_Audit.rdlc");

                DataSetAlertReports ds = new DataSetAlertReports();
                // The adapter gets the connection string, not the opened connection, so Fill opens
                // and closes a connection of its own.
                SqlDataAdapter da1 = new SqlDataAdapter(sql1, connectionString);
                // CommandTimeout is in seconds: 1900 s is about 31.7 minutes.
                da1.SelectCommand.CommandTimeout = 1900; //60sec = 1 min        
                da1.Fill(ds, "tbl_Aud_Srvr_Action_Cnt");

                connection.Dispose();
                connection.Close();


                // The source name "DataSetAlertReports" must match the dataset name inside the
                // RDLC; clearing first keeps sources from an earlier load from piling up on the
                // viewer.
                ReportDataSource datasource11 = new ReportDataSource("DataSetAlertReports", ds.Tables["tbl_Aud_Srvr_Action_Cnt"]);
                ReportViewer_Audit_By_Server_Cnt.LocalReport.DataSources.Clear();
                ReportViewer_Audit_By_Server_Cnt.LocalReport.DataSources.Add(datasource11);


                if (connection.State == ConnectionState.Open)
                {
                    connection.Dispose();
                    connection.Close();
                }
            }


        }

        /// <summary>
        /// Same flow as Chart_Get_Srvr_Action_Cnt for Rpt_Usr_Lvl_Audit.rdlc and report type
        /// CNT_BY_USER_ACTION_NAME. Here JobID is spliced without quotes, so it must arrive as a
        /// SQL literal, such as the ToSqlLiteral output held in Session["Aud_JobID"].
        /// </summary>
        private void Chart_Get_Usr_Action_Cnt(string JobID,string sinceLastHowManyDay)
        {
            string connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                if (connection.State == ConnectionState.Closed)
                {
                    connection.Open();
                }

                string sql1 = string.Format(@"declare @startDate datetime= dateadd(day, -" + Session["sinceLastHowManyDay"].ToString() + @", cast(getdate() as date)), 
                                                        @EndDate datetime =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ;
                                            exec usp_get_Audit_reports @action_names ='', @class_type_desc ='', @user_names ='',
                                            @db_names ='', @from_date =@startDate, @to_date =@EndDate, @Rpt_Type ='CNT_BY_USER_ACTION_NAME',@jobID = " + JobID+" , @N_records = 20000 ");

                if (Session["sinceLastHowManyDay"].ToString() == "Custom Date")
                {
                    sql1 = string.Format(@"declare @startDate datetime=  '" + Session["StDt"] + "'" +
                    $",  @EndDate datetime ='" + Session["EdDt"] + "' ; " +
                    "exec usp_get_Audit_reports @action_names ='', @class_type_desc ='', @user_names ='',@db_names ='', @from_date =@startDate, @to_date =@EndDate, @Rpt_Type ='CNT_BY_USER_ACTION_NAME',@jobID = " + JobID + " , @N_records = 20000 ");
                }
                
                ReportViewer_Audit_By_User_Cnt.LocalReport.Refresh();
                ReportViewer_Audit_By_User_Cnt.ProcessingMode = Microsoft.Reporting.WebForms.ProcessingMode.Local;
                ReportViewer_Audit_By_User_Cnt.AsyncRendering = false;
                ReportViewer_Audit_By_User_Cnt.ShowToolBar = false;
                ReportViewer_Audit_By_User_Cnt.LocalReport.ReportPath = Server.MapPath("~/Reports/Rpt_Usr_Lvl_Audit.rdlc");

                DataSetAlertReports ds = new DataSetAlertReports();
                SqlDataAdapter da1 = new SqlDataAdapter(sql1, connectionString);
                // 9000 seconds is two and a half hours.
                da1.SelectCommand.CommandTimeout = 9000; //60sec = 1 min        
                da1.Fill(ds, "tbl_Aud_Usr_Action_Cnt");

                connection.Dispose();
                connection.Close();


                ReportDataSource datasource11 = new ReportDataSource("DataSetAlertReports", ds.Tables["tbl_Aud_Usr_Action_Cnt"]);
                ReportViewer_Audit_By_User_Cnt.LocalReport.DataSources.Clear();
                ReportViewer_Audit_By_User_Cnt.LocalReport.DataSources.Add(datasource11);


                if (connection.State == ConnectionState.Open)
                {
                    connection.Dispose();
                    connection.Close();
                }
            }


        }

        /// <summary>
        /// Makes a T-SQL string literal by doubling each single quote and wrapping the result in
        /// quotes: it's becomes 'it''s', and null becomes ''.
        /// </summary>
        private static string ToSqlLiteral(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }

        /// <summary>
        /// Returns to the server level; nothing is queried again.
        /// </summary>
        protected void Button_Prev_Click(object sender, EventArgs e)
        {
            Panel_UserWise_Audit_Cnt.Visible = false;
            Panel_serverWise_Audit_Cnt.Visible = true;
            Button_Prev.Visible = false;
        }
    }
}
