/*
 * Lists job run history from the metadata database named by the SQLPlanner_Compact_DB connection
 * string, joining each JobMaster job to its JobLog rows, aggregated DBCC messages and backup media
 * size. The first request fills a placeholder server list and the job list, and preloads a 30-day
 * date range; later postbacks keep those controls as the user left them. ButtonShowLog_Click turns
 * the dates and job selection into SQL through BuildLogQuery, binds it with BindGrid and saves the
 * filter in ViewState. GridView1_PageIndexChanging rebuilds the same SQL from those ViewState
 * entries, so paging needs an earlier Show click.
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
    public partial class DBLogMngmt : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // Filling the controls only on the first GET keeps the user's typed dates and selected
            // jobs across postbacks; rebinding the list on every request would clear the selection
            // before the click handler reads it.
            if (!IsPostBack)
            {
                LoadServerNames();
                LoadAllTagNameInDropDownList();
                // ToString uses the current culture, and Convert.ToDateTime in ButtonShowLog_Click
                // parses the text back with that same culture; the value is midnight thirty days
                // before today.
                TextBoxStartDate.Text = System.DateTime.Now.Date.AddDays(-30).ToString();
                // AddDays(0) leaves today's midnight; BuildLogQuery moves the upper bound to the
                // next midnight, so today's runs are included.
                TextBoxEndDate.Text= System.DateTime.Now.Date.AddDays(0).ToString();
            }
        }
        protected void GridView1_PageIndexChanging(Object sender, GridViewPageEventArgs e)
        {

            // The index is set before rebinding so that the DataBind inside BindGrid renders the
            // requested page of the refreshed result.
            GridView1.PageIndex = e.NewPageIndex;
            // Unboxing a missing ViewState entry to DateTime throws, so this relies on a prior
            // ButtonShowLog_Click; a stored null job-ID array comes back as null and means no job
            // filter.
            this.BindGrid(BuildLogQuery((DateTime)this.ViewState["logStartDate"], (DateTime)this.ViewState["logEndDate"], (string[])this.ViewState["logJobIds"]));

        }

        protected void GridView1_OnRowCommand(object sender, EventArgs e)
        {

        }

        protected void GridView1_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        private void BindGrid(string SQL)
        {
            // Clearing first means a query that returns no rows leaves an empty grid instead of
            // the previous result.
            GridView1.DataSource = null;
            GridView1.DataBind();
            // Each call opens its own connection from the web.config entry and disposes it when
            // the using block ends.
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

        protected void LoadServerNames()
        {
            // The list gets one fixed text entry; no server data is read here.
            ListBoxListServerNames.Items.Clear();
           
                ListBoxListServerNames.Items.Add("MySQL yet to be ready");
        }

        protected void LoadAllTagNameInDropDownList()
        {
            // Collects every job that has a row in BackupJobConfiguration, DB_Scripter or
            // Index_Shrink_Stats; the outer distinct over Jobname and Jobid drops ServerAddress,
            // so a job on several servers appears once. The display text is "JobName |
            // JobDescription" and the value is JobID, which ButtonShowLog_Click later passes to
            // BuildLogQuery.
            string JobAndTagQuery = "select distinct Jobname,Jobid from ( select distinct J.[JobID] Jobid,[JobName] + ' | ' +[JobDescription] Jobname,[ServerAddress] from[JobMaster] J with(nolock) inner join[BackupJobConfiguration] A with(nolock)  on J.jobid = A.Jobid union select distinct J.[JobID] Jobid,[JobName] + ' | ' +[JobDescription] Jobname,[ServerAddress] from[JobMaster] J with(nolock) inner join[DB_Scripter]  A with(nolock)  on J.jobid = A.Jobid union select distinct J.[JobID] Jobid,[JobName] + ' | ' +[JobDescription] Jobname,[ServerAddress] from[JobMaster] J with(nolock) inner join[Index_Shrink_Stats]  A with (nolock)  on J.jobid = A.Jobid) JobsDetail  order by Jobname ";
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
                        DataSet dsConfiguredDB = new DataSet();
                        adConfiguredDB.Fill(dsConfiguredDB);
                        // An empty result hides the list box instead of showing it empty.
                        if (dsConfiguredDB.Tables[0].Rows.Count > 0)
                        {
                            ListBoxListJobName.Visible = true;
                            ListBoxListJobName.DataSource = dsConfiguredDB;
                            ListBoxListJobName.DataTextField = "Jobname";
                            ListBoxListJobName.DataValueField = "Jobid";
                            ListBoxListJobName.DataBind();
                            connMetadataDB.Dispose();
                            connMetadataDB.Close();
                        }
                        else
                        {
                            ListBoxListJobName.Visible = false;
                        }


                    }

                }

                catch (Exception ex)
                {

                    // Serializing the message yields a quoted JavaScript string literal with
                    // quotes and line breaks escaped, so it can go straight into alert(); the
                    // final true makes ScriptManager wrap the code in script tags.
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

               
                string SenderPersonName = "";
                string[] JobIds = null;
             

                // Both text boxes are parsed with the current culture; text that does not parse
                // throws, and the catch below shows the message as an alert.
                DateTime StartDate = Convert.ToDateTime(TextBoxStartDate.Text);
                DateTime EndDate = Convert.ToDateTime(TextBoxEndDate.Text);
           

                string ListBoxSenderPersonNameSql;
                // SelectedValue is the value of the first selected item, so an "All" entry
                // selected first turns off job filtering and leaves JobIds null.
                if (ListBoxListJobName.SelectedValue.ToString() == "All")
                {
                    SenderPersonName = " ";
                }
                else
                {
                    foreach (ListItem item in ListBoxListJobName.Items)
                    {
                        if (item.Selected)
                        {
                            // This quoted list only feeds the emptiness check below; the filter
                            // itself is built from JobIds in BuildLogQuery.
                            SenderPersonName = SenderPersonName + "'" + item.Value.Replace("'", "''") + "',";
                        }
                    }
                    // One selected ID already gives at least four characters, e.g. ID 7 gives
                    // "'7',"; with nothing selected the string is empty, so the alert shows and no
                    // query runs.
                    if (SenderPersonName.Trim().Length < 4)
                    {
                        string sScript = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize("Select at-least one or more jobs to see specific job run log".ToString());
                        string ScriptCode = string.Format("alert({0});", sScript);
                        ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", ScriptCode, true);
                        return;
                    }
                    JobIds = ListBoxListJobName.Items.Cast<ListItem>().Where(item => item.Selected).Select(item => item.Value).ToArray();
                }


                ListBoxSenderPersonNameSql = BuildLogQuery(StartDate, EndDate, JobIds);
                BindGrid(ListBoxSenderPersonNameSql);
                // The filter is stored only after BindGrid returns, so a query that throws leaves
                // the previous filter in place for paging.
                this.ViewState["logStartDate"] = StartDate;
                this.ViewState["logEndDate"] = EndDate;
                this.ViewState["logJobIds"] = JobIds;

            }

            catch (Exception ex)
            {

                string sScript = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(ex.Message.ToString());
                string ScriptCode = string.Format("alert({0});", sScript);
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", ScriptCode, true);
            }
        }

        private string BuildLogQuery(DateTime startDate, DateTime endDate, string[] jobIds)
        {
            // The page has no status filter, so every run is listed: 1 success and 0 fail (an empty list
            // made "in ()", which does not parse).
            string SenderEmailAddressName = "0,1";
            string OrderByClause = " Desc ";
            // Millisecond precision keeps the exact time of the start bound in the SQL text.
            string StartDate = startDate.ToString("yyyy-MM-dd HH:mm:ss.fff");
            // The upper bound is midnight after the end day and is compared with <, so the whole
            // end day is included whatever time the text box held; e.g. day D at 15:00 becomes
            // midnight starting D+1.
            string EndDate = endDate.Date.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss.fff");
            string SenderPersonName = " ";
            if (jobIds != null)
            {
                // Each ID is quoted with embedded quotes doubled; IDs 3 and 5 give " and M.JobID
                // in ( '3','5') ".
                SenderPersonName = " and M.JobID in ( " + string.Join(",", jobIds.Select(id => "'" + id.Replace("'", "''") + "'")) + ") ";
            }

            // The DBCC subquery joins every MessageText for a job and log ID, each led by "--> "
            // and a line feed, through FOR XML PATH(''), and STUFF removes the first character of
            // the result; DBCC_Summary does the same while leaving out two ERROR codes. Dividing
            // BackupSizeInB by 1024.0 three times keeps fractions, so 1610612736 bytes gives 1.5.
            // Left joins keep runs with no DBCC or media rows, with nulls in those columns, and
            // rows come newest first.
            return "Select M.JobID," +
                                                            "[JobName]," +
                                                            "[JobDescription]," +
                                                            "[JobType]," +
                                                            "LogDescription," +
                                                            "[JobExecutionStartDatetime]," +
                                                            "[JobExecutionEndDatetime]," +
                                                            "[JobExecutionSuccessOrFail]," +
                                                            "d.DBCC_Full_Output," +
                                                            "d.DBCC_Summary," +
                                                            "bkpMedia.DeviceAddress," +
                                                            "bkpMedia.BackupSizeInGB," +
                                                            " dbo.[fn_format_date_time]('DD_MON_YYYY',[CreateDatetime]) CreateDatetime," +
                                                            "[BackupFileLocation]," +
                                                            "[BackupFileName]," +
                                                            "[LogFilePath] " +
                                                            "From [JobMaster] M with (nolock)  " +
                                                            "inner join [JobLog] L with (nolock) on M.JobID = L.JobID " +
                                                            "left join (SELECT distinct jobid, LogId " +
                                                            ",DBCC_Full_Output = STUFF  ( (SELECT  '--> ' + char(10) + CAST([MessageText] AS NVARCHAR(MAX))  " +
                                                            "FROM [DBCC_Result] t2 with(nolock)   WHERE t2.jobid = t1.jobid  and t1.LogId = t2.LogId " +
                                                            "  FOR XML PATH('')	),1,1,'')" +
                                                            ", DBCC_Summary = STUFF  (  ( SELECT  '--> ' +char(10) +  CAST([MessageText] AS NVARCHAR(MAX))  " +
                                                            "FROM [DBCC_Result] t2    with(nolock)       WHERE t2.jobid = t1.jobid  and t1.LogId = t2.LogId and ERROR not IN (2593, 8997)" +
                                                            " FOR XML PATH('')   ),1,1,''  )   " +
                                                            "FROM [DBCC_Result] t1 with(nolock)) d" +
                                                            "   on d.jobid = l.JobID and d.LogId = l.LogFileID "+
                                                            "left join (SELECT distinct LogFileID,DeviceAddress,(BackupSizeInB/1024.0/1024/1024) BackupSizeInGB from [BackupMedia] with (nolock) " +
                                                            ") bkpMedia " +
                                                            " on  bkpMedia.LogFileID = l.LogFileID "+
                                                            "where M.IsDeleted = 0 " +
                                                            "and L.CreateDatetime >= ' " + StartDate + "' and L.CreateDatetime < '" + EndDate + "' " +
                                                            "and JobExecutionSuccessOrFail in (" + SenderEmailAddressName + ") "+
                                                            SenderPersonName +
                                                            "order by L.CreateDatetime " + OrderByClause + " ";
        }

        /// <summary>
        /// Empty handler; an image click changes no data.
        /// </summary>
        protected void DisplayLogFile_Image1Click(object sender, ImageClickEventArgs e)
        {

        }

        /// <summary>
        /// Empty handler; choosing the placeholder server entry filters nothing on this page.
        /// </summary>
        protected void ListBoxListServerNames_SelectedIndexChanged(object sender, EventArgs e)
        {

        }
    }
}
