/*
 * Shows storage analysis for one monitored database: a report of table space over time, a report
 * of overall database space, and a grid of overall table sizes. All three come from
 * usp_rpt_DB_Space_Analysis, called with a different @rptlevel for each. On the first request the
 * page reads a grid row and filter values that were placed in session, then renders all three. On
 * postback, changing the server dropdown reloads the database list, and the submit button stores
 * start and end timestamps in ViewState and reloads the two reports. The ViewState keys StDt and
 * EdDt are the shared state the trend query reads when the period is "Custom Date". Errors reach
 * the user as JavaScript alerts.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Script.Serialization;
using Microsoft.Reporting.WebForms;
namespace MySQLBackupWebApp
{
    public class AnalyzeDBHealth : System.Web.UI.Page
    {
        /// <summary>
        /// Protected control fields whose names match server controls in the page markup; ASP.NET
        /// assigns them when it builds the control tree, so renaming one means renaming its markup
        /// ID too.
        /// </summary>
        protected Panel Panel_Filters;
        protected Label Label1;
        protected DropDownList DropDownListAlertServer;
        protected Label Label2;
        protected Label Label6;
        protected ListBox ListBoxListDatabase;
        protected Button ButtonAlertReportSubmit;
        protected Panel PanelCustomDateFilter;
        protected Label Label4;
        protected TextBox TextBoxStartDate;
        protected Label Label5;
        protected TextBox TextBoxEndDate;
        protected ReportViewer ReportViewerSingle_DB_Space_Overall;
        protected ReportViewer ReportViewer_TBL_SPC_DATEWISE_TREND;
        protected GridView GridView_OVERALL_TableSIZE;

        protected void Page_Load(object sender, EventArgs e)
        {
            // The session-driven render runs only on the first request; on postbacks the submit
            // and dropdown handlers decide what is reloaded.
            if (!IsPostBack)
            {
                // Both viewers stay hidden unless a load method below makes them visible again.
                ReportViewer_TBL_SPC_DATEWISE_TREND.Visible = false;
                ReportViewerSingle_DB_Space_Overall.Visible = false;
                // Seeding empty strings gives the trend query's custom-date parameters a value
                // even before the user submits a range.
                ViewState["StDt"] = "";
                ViewState["EdDt"] = "";
                String sinceLastHowManyDay = "1";
                String JobID = "";
                try
                {
                    // The session entry holds a GridViewRow, and its first cell's text is taken as
                    // the database name. The other session values are read with ToString(), so if
                    // any of them is missing a NullReferenceException is thrown, caught below and
                    // shown as an alert.
                    if (Session["GridView_OVERALL_DBSIZE"] != null)
                    {
                        GridViewRow gr = Session["GridView_OVERALL_DBSIZE"] as GridViewRow;
                        String DBName = gr.Cells[0].Text;
                        sinceLastHowManyDay = Session["sinceLastHowManyDay_WaitPopupRpt"].ToString();
                        JobID = Session["JobID_DB_DRIVE_PopupRpt"].ToString();
                        ViewState["StDt"] = Session["StDt_DB_DRIVE_PopupRpt"].ToString();
                        ViewState["EdDt"] = Session["EdDt_DB_DRIVE_PopupRpt"].ToString();
                        // The trend method runs first and switches both report viewers to visible
                        // before the overall report and the grid are filled.
                        Chart_Get_Table_Level_SPACE_Aalysis(JobID, sinceLastHowManyDay, DBName);
                        Chart_Get_Single_DB_SPACE_Aalysis(JobID, DBName);
                        GridPopulate_OVERALL_TableSIZE(JobID, DBName);
                    }
                }
                catch (Exception ex1)
                {
                    // JavaScriptSerializer turns the message into a quoted, escaped JavaScript
                    // string literal, so quotes or line breaks in an exception message cannot
                    // break the alert script.
                    var message1 = new JavaScriptSerializer().Serialize("Error: " + ex1.Message.ToString());
                    string script1 = string.Format("alert({0});", message1);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script1, true);
                }

            }
        }

        /// <summary>
        /// Binds the server dropdown and returns the first job's ID. Rows are limited to jobs with
        /// JobType 8, not deleted, on a data-pull schedule, with storage detail rows, and visible
        /// to the session user through udf_get_users_access_to_server. Any exception, including an
        /// empty result that makes Rows[0] throw, returns "".
        /// </summary>
        public String get_AlertServer_List()
        {
            String ServerID = "";
            String _cURLConString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            try
            {
                using (SqlConnection objSqlConn = new SqlConnection(_cURLConString))
                {
                    if (objSqlConn.State == ConnectionState.Closed) { objSqlConn.Open(); }
                    // The display text joins the server address and job name with " | ", and a
                    // null job name becomes an empty string. The fourth, unnamed column is not
                    // bound to the dropdown.
                    using (SqlDataAdapter objSqlDA = new SqlDataAdapter("select distinct J.[JobID],J.[JobName] AlertJobName,A.[ServerAddress]+' | '+isnull(J.[JobName],'') ServerAddress,s.[Sch_Description]+ ': '+ s.[Frequency]+' Minute' from [AlertMe] A  with(nolock)  inner join [JobMaster] J  with(nolock)  on A.JobID = J.JobID inner join [ScheduleDetailMaster] S  with(nolock) on A.JobID = S.JobID inner join Alert_Database_Table_Index_Storage_Detail ind with(nolock) on ind.JobID =  A.JobID where J.[JobType] = 8 and J.IsDeleted = 0 and S.IsDataPullType = 1 and A.JobID in (select jobid from udf_get_users_access_to_server(@UserID)) ", objSqlConn))
                    {
                        objSqlDA.SelectCommand.Parameters.AddWithValue("@UserID", Session["_APP_User_ID"].ToString());
                        var dsBackupInfo = new DataSet();
                        objSqlDA.Fill(dsBackupInfo);
                        if (dsBackupInfo.Tables.Count > 0)
                        {
                            DropDownListAlertServer.DataSource = dsBackupInfo.Tables[0];
                            DropDownListAlertServer.DataTextField = "ServerAddress";
                            DropDownListAlertServer.DataValueField = "JobID";
                            DropDownListAlertServer.DataBind();
                            // The first row's JobID becomes the default server that is returned.
                            ServerID = dsBackupInfo.Tables[0].Rows[0]["JobID"].ToString();
                        }
                    }
                    objSqlConn.Close();
                    objSqlConn.Dispose();
                }
                return ServerID;
            }
            catch (Exception)
            {
                ServerID = "";
                return ServerID;
            }
        }


        /// <summary>
        /// Fills the date-wise table space trend report. sinceLastHowManyDay is either a count of
        /// days or the literal "Custom Date". For example, "7" gives a start at midnight seven days
        /// before today and an end at 23:59:59 today, so the current day is included in full.
        /// </summary>
        private void Chart_Get_Table_Level_SPACE_Aalysis(String JobID, String sinceLastHowManyDay, String DBName)
        {
            String strConnString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            ReportViewer_TBL_SPC_DATEWISE_TREND.Visible = true;
            ReportViewerSingle_DB_Space_Overall.Visible = true;

            using (SqlConnection objSqlConn = new SqlConnection(strConnString))
            {
                if (objSqlConn.State == ConnectionState.Closed) { objSqlConn.Open(); }
                String str = "declare @startDate datetime= dateadd(day, -cast(@SinceLastDays as int), cast(getdate() as date)), @EndDate datetime =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ; exec usp_rpt_DB_Space_Analysis  @JobID = @JobIDParam,@StartDate =@startDate,@EndDate = @EndDate ,@rptlevel = 'TBL_SPC_DATEWISE_TREND',@DBNAME=@DBNameParam";
                // A separate batch is needed because the default batch casts @SinceLastDays to
                // int, and that cast would fail on "Custom Date". The custom batch instead lets
                // SQL Server convert the ViewState strings into datetime values.
                if (sinceLastHowManyDay == "Custom Date")
                {
                    str = "declare @startDate datetime=  @StDtParam,  @EndDate datetime =@EdDtParam ; exec usp_rpt_DB_Space_Analysis  @JobID = @JobIDParam,@StartDate =@startDate,@EndDate = @EndDate ,@rptlevel = 'TBL_SPC_DATEWISE_TREND',@DBNAME=@DBNameParam";
                }
                // The report runs in local mode from an RDLC file, rendered synchronously so it
                // appears in the same response.
                ReportViewer_TBL_SPC_DATEWISE_TREND.LocalReport.Refresh();
                ReportViewer_TBL_SPC_DATEWISE_TREND.ProcessingMode = ProcessingMode.Local;
                ReportViewer_TBL_SPC_DATEWISE_TREND.AsyncRendering = false;
                ReportViewer_TBL_SPC_DATEWISE_TREND.LocalReport.ReportPath = Server.MapPath("~/Reports/Rpt_TBL_SPC_DATEWISE_TREND.rdlc");
                DataSetAlertReports ds = new DataSetAlertReports();

                // The adapter is built from the connection string, so it uses its own connection,
                // which Fill opens and closes itself. All five parameters are supplied whichever
                // batch was chosen, and each batch references only the ones it needs.
                SqlDataAdapter adp = new SqlDataAdapter(str, strConnString);
                adp.SelectCommand.Parameters.AddWithValue("@JobIDParam", JobID ?? "");
                adp.SelectCommand.Parameters.AddWithValue("@DBNameParam", DBName);
                adp.SelectCommand.Parameters.AddWithValue("@SinceLastDays", sinceLastHowManyDay);
                adp.SelectCommand.Parameters.AddWithValue("@StDtParam", ViewState["StDt"]?.ToString() ?? "");
                adp.SelectCommand.Parameters.AddWithValue("@EdDtParam", ViewState["EdDt"]?.ToString() ?? "");
                adp.Fill(ds, "TBL_SPC_DATEWISE_TREND");
                objSqlConn.Dispose();
                objSqlConn.Close();
                // The name "DataSetAlertReports" must match the dataset name declared inside the
                // RDLC, or the report cannot find its rows.
                ReportDataSource rds = new ReportDataSource("DataSetAlertReports", ds.Tables["TBL_SPC_DATEWISE_TREND"]);
                // Clearing first stops data sources from piling up when the method runs more than
                // once on the same viewer.
                ReportViewer_TBL_SPC_DATEWISE_TREND.LocalReport.DataSources.Clear();
                ReportViewer_TBL_SPC_DATEWISE_TREND.LocalReport.DataSources.Add(rds);
                if (objSqlConn.State == ConnectionState.Open)
                {
                    objSqlConn.Dispose();
                    objSqlConn.Close();
                }

            }

        }

        /// <summary>
        /// Fills the overall space report for one database. It takes no date range and passes only
        /// the job, the database name and the 'DB_SPACE_OVERALL' level.
        /// </summary>
        private void Chart_Get_Single_DB_SPACE_Aalysis(String JobID, String DBName)
        {
            String strConnString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            using (SqlConnection objSqlConn = new SqlConnection(strConnString))
            {
                if (objSqlConn.State == ConnectionState.Closed) { objSqlConn.Open(); }
                String str = " exec usp_rpt_DB_Space_Analysis  @JobID = @JobIDParam ,@rptlevel = 'DB_SPACE_OVERALL',@DBNAME=@DBNameParam";
                ReportViewerSingle_DB_Space_Overall.LocalReport.Refresh();
                ReportViewerSingle_DB_Space_Overall.ProcessingMode = ProcessingMode.Local;
                ReportViewerSingle_DB_Space_Overall.AsyncRendering = false;
                ReportViewerSingle_DB_Space_Overall.LocalReport.ReportPath = Server.MapPath("~/Reports/Rpt_Single_Database_SPACE_OVERALL.rdlc");
                DataSetAlertReports ds = new DataSetAlertReports();

                SqlDataAdapter adp = new SqlDataAdapter(str, strConnString);
                adp.SelectCommand.Parameters.AddWithValue("@JobIDParam", JobID ?? "");
                adp.SelectCommand.Parameters.AddWithValue("@DBNameParam", DBName);
                adp.Fill(ds, "tbl_DB_SPACE_OVERALL");
                objSqlConn.Dispose();
                objSqlConn.Close();
                ReportDataSource rds = new ReportDataSource("DataSetAlertReports", ds.Tables["tbl_DB_SPACE_OVERALL"]);
                ReportViewerSingle_DB_Space_Overall.LocalReport.DataSources.Clear();
                ReportViewerSingle_DB_Space_Overall.LocalReport.DataSources.Add(rds);
                if (objSqlConn.State == ConnectionState.Open)
                {
                    objSqlConn.Dispose();
                    objSqlConn.Close();
                }

            }

        }

        /// <summary>
        /// Builds the date range from the two text boxes and reloads both reports for the chosen
        /// server and database. The table-size grid is not rebuilt here.
        /// </summary>
        protected void ButtonAlertReportSubmit_Click(object sender, EventArgs e)
        {
            try
            {
                // IsValid reflects the page's validators, so an empty required field reaches the
                // else branch instead of running the queries.
                if (Page.IsValid)
                {
                    ReportViewer_TBL_SPC_DATEWISE_TREND.Visible = true;
                    ReportViewerSingle_DB_Space_Overall.Visible = true;
                    // The time suffixes widen a date typed as a plain day to the whole of that
                    // day, from 00:00:00.000 on the start date to 23:59:59.000 on the end date.
                    // The strings go into ViewState because the trend query reads its custom range
                    // from there.
                    String StDt = TextBoxStartDate.Text.ToString() + " 00:00:00.000";
                    ViewState["StDt"] = StDt.ToString();

                    String EdDt = TextBoxEndDate.Text.ToString() + " 23:59:59.000";
                    ViewState["EdDt"] = EdDt.ToString();

                    String JobID = DropDownListAlertServer.SelectedValue.ToString();
                    // The period is read by field name straight from the posted form, not from a
                    // server control field. It must equal "Custom Date" exactly for the custom
                    // range to be used.
                    String sinceLastHowManyDay = Request.Form["DropDownListDashboardSinceLastNDay"];
                    String DBName = ListBoxListDatabase.SelectedValue.ToString();
                    Chart_Get_Table_Level_SPACE_Aalysis(JobID, sinceLastHowManyDay, DBName);
                    Chart_Get_Single_DB_SPACE_Aalysis(JobID, DBName);
                }
                else
                {
                    // The same serialized-alert pattern reports the validation failure back to the
                    // browser.
                    var message1 = new JavaScriptSerializer().Serialize("One of the required field is missing your input ,please enter input the required fields");
                    string script1 = string.Format("alert({0});", message1);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script1, true);
                }
            }
            catch (Exception ex1)
            {
                var message1 = new JavaScriptSerializer().Serialize(ex1.Message.ToString());
                string script1 = string.Format("alert({0});", message1);
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script1, true);
            }
        }

        /// <summary>
        /// Binds the grid of overall table sizes using the 'TBL_SPC_OVERALL' level. Only the first
        /// result table is shown, and a null DBName throws at the ToString() call.
        /// </summary>
        private void GridPopulate_OVERALL_TableSIZE(String JobID, String DBName)
        {
            String strCommand = " Exec [usp_rpt_DB_Space_Analysis] @JobID = @JobIDParam,@DBNAME=@DBNameParam,@rptlevel = 'TBL_SPC_OVERALL';";
            using (SqlConnection objSqlConn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                if (objSqlConn.State == ConnectionState.Closed) { objSqlConn.Open(); }

                SqlCommand command = new SqlCommand();
                command.CommandText = strCommand;
                command.Connection = objSqlConn;
                command.Parameters.AddWithValue("@JobIDParam", JobID ?? "");
                command.Parameters.AddWithValue("@DBNameParam", DBName.ToString());

                // Wrapping the prepared command in an adapter reuses the already open objSqlConn,
                // which Fill leaves open because it was open before the call.
                using (SqlDataAdapter objSqlDA = new SqlDataAdapter(command))
                {
                    var dsBackupInfo = new DataSet();
                    objSqlDA.Fill(dsBackupInfo);
                    if (dsBackupInfo.Tables.Count > 0)
                    {
                        GridView_OVERALL_TableSIZE.DataSource = dsBackupInfo.Tables[0];
                        GridView_OVERALL_TableSIZE.DataBind();
                    }
                }
                command.Dispose();
                objSqlConn.Close();
                objSqlConn.Dispose();
            }
        }

        /// <summary>
        /// Loads the sorted, distinct database names that have storage detail rows for the job,
        /// using each name as both text and value, then selects the first entry. If the query
        /// returns no rows, the list box is not rebound and keeps its earlier items.
        /// </summary>
        protected void LoadAll_Storage_DB_InDropDownList(String JobID)
        {
            String strCommand1 = "SELECT distinct [DBNAME] DB_Names FROM Alert_Database_Table_Index_Storage_Detail with(nolock) where JobID =@JobIDParam order by DB_Names ";
            using (SqlConnection objSqlConn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                if (objSqlConn.State == ConnectionState.Closed) { objSqlConn.Open(); }
                try
                {
                    using (SqlDataAdapter objSqlDA = new SqlDataAdapter(strCommand1, objSqlConn))
                    {
                        objSqlDA.SelectCommand.Parameters.AddWithValue("@JobIDParam", JobID ?? "");
                        var dsUsers_Register = new DataSet();
                        objSqlDA.Fill(dsUsers_Register);
                        if (dsUsers_Register.Tables[0].Rows.Count != 0)
                        {
                            ListBoxListDatabase.DataSource = dsUsers_Register;
                            ListBoxListDatabase.DataTextField = "DB_Names";
                            ListBoxListDatabase.DataValueField = "DB_Names";
                            ListBoxListDatabase.DataBind();
                            objSqlConn.Dispose();
                            objSqlConn.Close();
                        }
                    }
                    // Selecting index 0 makes the first database the default, so the submit
                    // handler's SelectedValue is filled without the user picking one.
                    ListBoxListDatabase.SelectedIndex = 0;
                }
                catch (Exception ex1)
                {
                    var message1 = new JavaScriptSerializer().Serialize(ex1.Message.ToString());
                    string script1 = string.Format("alert({0});", message1);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script1, true);
                }
            }
        }
        /// <summary>
        /// Fires on a change of the server dropdown and reloads the database list for the newly
        /// selected job, so the list box only offers databases that belong to that server.
        /// </summary>
        protected void DropDownListAlertServer_SelectedIndexChanged(object sender, EventArgs e)
        {
            String jobID = DropDownListAlertServer.SelectedValue.ToString();
            LoadAll_Storage_DB_InDropDownList(jobID);
        }
    }
}
