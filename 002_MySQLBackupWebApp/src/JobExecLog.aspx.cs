/*
 * Lists job run history for chosen servers and jobs from the metadata database named by
 * SQLPlanner_Compact_DB, joining JobMaster to JobLog and aggregated DBCC messages. The first
 * request fills the server list, and changing the server selection reloads the job list for that
 * server through LoadAllJobsInDropDownList. ButtonShowLog_Click reads the date range, status and
 * sort options and the job selection, passes them to BuildLogQuery, binds the SQL with BindGrid
 * and keeps all five inputs in ViewState. GridView1_PageIndexChanging rebuilds the query from
 * those entries, so paging relies on an earlier Show click.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace MySQLBackupWebApp
{
    public partial class JobExecLog : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // Loading only on the first GET keeps the chosen server and jobs across postbacks; the
            // job list is filled later, when a server is selected.
            if (!IsPostBack)
            {
                LoadAllServerInDropDownList();
            }
        }

        protected void GridView1_PageIndexChanging(Object sender, GridViewPageEventArgs e)
        {

            // The index is set before rebinding so the refreshed DataBind shows the requested
            // page.
            GridView1.PageIndex = e.NewPageIndex;
            // The five ViewState entries are the ones written at the end of ButtonShowLog_Click;
            // unboxing a missing date entry throws, and a null job-ID array means no job filter.
            this.BindGrid(BuildLogQuery((DateTime)this.ViewState["logStartDate"], (DateTime)this.ViewState["logEndDate"], (string)this.ViewState["logExecStatus"], (string)this.ViewState["logOrderBy"], (string[])this.ViewState["logJobIds"]));

        }

        protected void GridView1_OnRowCommand(object sender, EventArgs e)
        {

        }

        protected void GridView1_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        private void BindGrid(string SQL)
        {
            // Clearing first leaves an empty grid when the new query returns no rows.
            GridView1.DataSource = null;
            GridView1.DataBind();
            // A new connection is opened for each call and disposed when the using block ends.
            using (SqlConnection con = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                if (con.State == ConnectionState.Closed)
                    con.Open();
                using (SqlDataAdapter ad = new SqlDataAdapter(SQL, con))
                {
                    DataSet ds = new DataSet();
                    ad.Fill(ds);
                    // Binds only when the first result table has rows; otherwise the grid stays
                    // cleared.
                    if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                    {
                        GridView1.DataSource = ds.Tables[0];
                        GridView1.DataBind();
                    }
                }
                con.Close();
                con.Dispose();
            }
        }

        protected void LoadAllServerInDropDownList()
        {
            // Gathers every server address used in AlertMe, BackupJobConfiguration, DB_Scripter or
            // Index_Shrink_Stats; union and the outer distinct leave each address once, sorted.
            // Text and value are both the address, which
            // ListBoxListServerNames_SelectedIndexChanged passes on to load jobs.
            string AllServerListQuery = "select distinct ServerAddress from(select distinct [ServerAddress] from [AlertMe] with(nolock) union select distinct [ServerAddress] from [BackupJobConfiguration] with(nolock)  union select distinct [ServerAddress] from [DB_Scripter]  with(nolock) union select distinct [ServerAddress] from  [Index_Shrink_Stats]  with(nolock) ) ServerAddress  order by ServerAddress ";
            using (SqlConnection connMetadataDB = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString)) //as per connection string in web.config
            {
                if (connMetadataDB.State == ConnectionState.Closed)
                {
                    connMetadataDB.Open();
                }

                try
                {

                    using (SqlDataAdapter adConfiguredDB = new SqlDataAdapter(AllServerListQuery, connMetadataDB))
                    {
                        DataSet dsConfiguredDB = new DataSet();
                        adConfiguredDB.Fill(dsConfiguredDB);
                        // With no rows the list is not rebound and keeps whatever items it had.
                        if (dsConfiguredDB.Tables[0].Rows.Count != 0)
                        {
                            ListBoxListServerNames.DataSource = dsConfiguredDB;
                            ListBoxListServerNames.DataTextField = "ServerAddress";
                            ListBoxListServerNames.DataValueField = "ServerAddress";
                            ListBoxListServerNames.DataBind();
                            connMetadataDB.Dispose();
                            connMetadataDB.Close();
                        }


                    }

                }

                catch (Exception ex)
                {

                    // The serializer emits a quoted, escaped JavaScript string, so the exception
                    // message can go straight into alert(); true makes ScriptManager add the
                    // script tags.
                    string sScript = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(ex.Message.ToString());
                    string ScriptCode = string.Format("alert({0});", sScript);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", ScriptCode, true);
                }

            }
        }

        protected void LoadAllJobsInDropDownList(string ServerNames)
        {
            // Unions jobs configured in BackupJobConfiguration, DB_Scripter or Index_Shrink_Stats
            // and keeps ServerAddress in the derived table so the where clause can filter on it;
            // the outer select returns distinct "JobName | JobDescription" text with JobID as the
            // value.
            string JobAndTagQuery = "select distinct Jobname,Jobid from ( select distinct J.[JobID] Jobid,[JobName] + ' | ' +[JobDescription] Jobname,[ServerAddress] from[JobMaster] J with(nolock) inner join[BackupJobConfiguration] A with(nolock)  on J.jobid = A.Jobid union select distinct J.[JobID] Jobid,[JobName] + ' | ' +[JobDescription] Jobname,[ServerAddress] from[JobMaster] J with(nolock) inner join[DB_Scripter]  A with(nolock)  on J.jobid = A.Jobid union select distinct J.[JobID] Jobid,[JobName] + ' | ' +[JobDescription] Jobname,[ServerAddress] from[JobMaster] J with(nolock) inner join[Index_Shrink_Stats]  A with (nolock)  on J.jobid = A.Jobid) JobsDetail where ServerAddress in(@ServerNames) order by Jobname ";
            using (SqlConnection connMetadataDB = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString)) //as per connection string in web.config
            {
                if (connMetadataDB.State == ConnectionState.Closed)
                {
                    connMetadataDB.Open();
                }

                try
                {

                    using (SqlDataAdapter adConfiguredDB = new SqlDataAdapter(JobAndTagQuery, connMetadataDB))
                    {
                        // @ServerNames is bound as one string, so in(@ServerNames) compares
                        // ServerAddress with that whole value; an argument S returns only the jobs
                        // whose rows carry server address S.
                        adConfiguredDB.SelectCommand.Parameters.AddWithValue("@ServerNames", ServerNames.ToString());
                        DataSet dsConfiguredDB = new DataSet();
                        adConfiguredDB.Fill(dsConfiguredDB);
                        // With no rows the job list is left as it was.
                        if (dsConfiguredDB.Tables[0].Rows.Count != 0)
                        {
                            ListBoxListJobName.DataSource = dsConfiguredDB;
                            ListBoxListJobName.DataTextField = "Jobname";
                            ListBoxListJobName.DataValueField = "Jobid";
                            ListBoxListJobName.DataBind();
                            connMetadataDB.Dispose();
                            connMetadataDB.Close();
                        }


                    }

                }

                catch (Exception ex)
                {

                    string sScript = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(ex.Message.ToString());
                    string ScriptCode = string.Format("alert({0});", sScript);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", ScriptCode, true);
                }

            }
        }

        protected void ButtonShowLog_Click(object sender, EventArgs e)
        {
            try
            {

                string JobNamesList = "";
                string[] JobIds = null;


                // Convert.ToDateTime parses with the current culture and throws on text it cannot
                // read, which the catch below shows as an alert.
                DateTime StartDate = Convert.ToDateTime(TextBoxStartDate.Text);
                DateTime EndDate = Convert.ToDateTime(TextBoxEndDate.Text);
                // A date entered without a time of day covers the whole end day.
                if (EndDate.TimeOfDay == TimeSpan.Zero)
                {
                    // SQL Server datetime stores times in steps of about 3 ms, so 23:59:59.997 is
                    // the last value of a day; midnight on day D becomes D 23:59:59.997, which the
                    // inclusive between in BuildLogQuery still covers. A time the user typed is
                    // kept as the bound.
                    EndDate = EndDate.AddDays(1).AddMilliseconds(-3);
                }

                // These option texts are matched in BuildLogQuery: "All", "Success" and "Fail" for
                // status, and "Latest first" for order.
                string ExecStatus = DropDownListExecStatus.SelectedValue.ToString();
                string OrderBy = DropDownListOrderBy.SelectedValue.ToString();

                string ListBoxSenderPersonNameSql;
                // SelectedValue is the first selected item's value; an "All" entry selected first
                // disables job filtering and leaves JobIds null.
                if (ListBoxListJobName.SelectedValue.ToString() == "All")
                {
                    JobNamesList = " ";
                }
                else
                {
                    foreach (ListItem item in ListBoxListJobName.Items)
                    {
                        if (item.Selected)
                        {
                            // This list only serves the emptiness check below; the query itself is
                            // built from JobIds.
                            JobNamesList = JobNamesList + "'" + item.Value.Replace("'", "''") + "',";
                        }
                    }
                    // Nothing selected leaves the string empty, so the alert shows and no query
                    // runs; one ID such as 7 already gives "'7'," of length four.
                    if (JobNamesList.Trim().Length < 4)
                    {
                        string sScript = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize("Select at-least one or more jobs to see specific job run log".ToString());
                        string ScriptCode = string.Format("alert({0});", sScript);
                        ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", ScriptCode, true);
                        return;
                    }
                    JobIds = ListBoxListJobName.Items.Cast<ListItem>().Where(item => item.Selected).Select(item => item.Value).ToArray();
                }


                ListBoxSenderPersonNameSql = BuildLogQuery(StartDate, EndDate, ExecStatus, OrderBy, JobIds);
                BindGrid(ListBoxSenderPersonNameSql);
                // These are saved after BindGrid returns, so a query that throws leaves the
                // earlier filter in place for paging.
                this.ViewState["logStartDate"] = StartDate;
                this.ViewState["logEndDate"] = EndDate;
                this.ViewState["logExecStatus"] = ExecStatus;
                this.ViewState["logOrderBy"] = OrderBy;
                this.ViewState["logJobIds"] = JobIds;

            }

            catch (Exception ex)
            {

                string sScript = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(ex.Message.ToString());
                string ScriptCode = string.Format("alert({0});", sScript);
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", ScriptCode, true);
            }
        }

        private string BuildLogQuery(DateTime startDate, DateTime endDate, string execStatusOption, string orderByOption, string[] jobIds)
        {
            string StartDate = startDate.ToString("yyyy-MM-dd HH:mm:ss.fff");
            string EndDate = endDate.ToString("yyyy-MM-dd HH:mm:ss.fff");
            // "All" maps to 0,1, "Success" to 1 and "Fail" to 0, the values placed in the in list
            // over JobExecutionSuccessOrFail.
            string ExecStatus = "";
            if (execStatusOption == "All")
            {
                ExecStatus = "0,1";
            }
            else if (execStatusOption == "Success")
            {
                ExecStatus = "1";
            }
            else if (execStatusOption == "Fail")
            {
                ExecStatus = "0";
            }
            // Only "Latest first" sorts descending; any other text sorts ascending.
            string OrderByClause = orderByOption == "Latest first" ? " Desc " : " ASC ";
            string JobNamesList = " ";
            if (jobIds != null)
            {
                // IDs are quoted with embedded quotes doubled; IDs 3 and 5 give " and M.JobID in (
                // '3','5') ".
                JobNamesList = " and M.JobID in ( " + string.Join(",", jobIds.Select(id => "'" + id.Replace("'", "''") + "'")) + ") ";
            }

            // FOR XML PATH('') joins all MessageText rows for a job and log ID, each led by "--> "
            // and a line feed, and STUFF drops the result's first character; DBCC_Summary does the
            // same but leaves out two ERROR codes. The left join keeps runs without DBCC rows. The
            // between test is inclusive at both ends, so the end bound from ButtonShowLog_Click
            // must be the last moment wanted.
            return "Select M.JobID," +
                                                "[JobName]," +
                                                "[JobDescription]," +
                                                "[JobType]," +
                                                "LogDescription," +
                                                "[JobExecutionStartDatetime]," +
                                                "[JobExecutionEndDatetime]," +
                                                "[JobExecutionSuccessOrFail]," +
                                                "dbo.[fn_format_date_time]('DD_MON_YYYY',[CreateDatetime]) CreateDatetime," +
                                                "[BackupFileLocation]," +
                                                "[BackupFileName]," +
                                                "[LogFilePath]," +
                                                "d.DBCC_Full_Output," +
                                                "d.DBCC_Summary  " +
                                                "From [JobMaster] M with (nolock) " +
                                                "inner join [JobLog] L with (nolock) on M.JobID = L.JobID " +
                                                "left join (SELECT distinct jobid, LogId " +
                                                ",DBCC_Full_Output = STUFF  ( (SELECT  '--> ' + char(10) + CAST([MessageText] AS NVARCHAR(MAX))  " +
                                                "FROM [DBCC_Result] t2 with(nolock)   WHERE t2.jobid = t1.jobid  and t1.LogId = t2.LogId " +
                                                "  FOR XML PATH('')\t ),1,1,'')" +
                                                ", DBCC_Summary = STUFF  (  ( SELECT  '--> ' +char(10) + CAST([MessageText] AS NVARCHAR(MAX))  " +
                                                "FROM [DBCC_Result] t2    with(nolock)       WHERE t2.jobid = t1.jobid  and t1.LogId = t2.LogId and ERROR not IN (2593, 8997)" +
                                                " FOR XML PATH('')   ),1,1,''  )   " +
                                                "FROM [DBCC_Result] t1 with(nolock)) d" +
                                                "  on d.jobid = l.JobID and d.LogId = l.LogFileID " +
                                                "where M.IsDeleted = 0 " +
                                                "and L.CreateDatetime between ' " + StartDate + "' and '" + EndDate + "' " +
                                                "and JobExecutionSuccessOrFail in (" + ExecStatus + ") " +
                                                JobNamesList +
                                                " order by L.CreateDatetime " + OrderByClause + " ";
        }

        /// <summary>
        /// Empty handler; an image click changes no data.
        /// </summary>
        protected void DisplayLogFile_Image1Click(object sender, ImageClickEventArgs e)
        {

        }

        protected void ListBoxListServerNames_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Passes the first selected server, so the job list then holds the jobs of that one
            // server.
            LoadAllJobsInDropDownList(ListBoxListServerNames.SelectedValue.ToString());
        }
    }
}
