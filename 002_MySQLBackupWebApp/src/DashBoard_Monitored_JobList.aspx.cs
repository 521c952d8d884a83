/*
 * Code-behind for a dashboard page that shows maintenance jobs, monitored-server alerts and audit
 * jobs in three grids, and handles the row buttons on each. Every read goes through GetSomeData,
 * which runs a query via ExecuteNow.GetData and routes the resulting table to one control chosen
 * by a name string. BindGrid, AlertBindGrid, the timer ticks and the delete handlers all refresh
 * through it. The server filter picked in the drop-down is kept in ViewState as a ready-quoted SQL
 * literal and reused on every rebind of the job grid, so Page_Load must seed it before any
 * postback reads it. Most row commands check the Boolean in Session["Roles"] first, then pass the
 * chosen job to other pages through Session["JobID"], run a job, or remove a job with its
 * scheduler entries, event sessions or audit.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlTypes;
using System.Net.Mail;
using AjaxControlToolkit;
using System.Web.Script.Serialization;
using System.Threading.Tasks;
using System.Diagnostics; //logging
using System.Runtime.InteropServices;
using System.Security;
using System.Web.Configuration;

namespace MySQLBackupWebApp
{
    public partial class DashBoard_Monitored_JobList : System.Web.UI.Page
    {
        DataSet ds = new DataSet();
        SqlCommand cmd = new SqlCommand();
        /// <summary>
        /// Set from the ExecNow command argument and read by the branches and the background Task
        /// lambda in the same request; each request gets a new page instance, so the value does not
        /// carry over between postbacks.
        /// </summary>
        int jobtype;
        int sinceLastHowManyDay = 1;
        public Page Me
        {
            get;
            private set;
        }


        /// <summary>
        /// On the first load only, binds all three grids and the server drop-down, seeds session
        /// and view-state keys and fills the licence label. Each bind has its own try, so one
        /// failing query does not stop the rest. The job-count check after the IsPostBack block
        /// runs on every request, including postbacks and timer ticks.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                try
                {
                    // The quoted literal '- ALL SERVER' is the sentinel BindGrid compares against;
                    // it has to match exactly, quotes included, or BindGrid takes the filtered
                    // branch and looks for a server with that name.
                    BindGrid("'- ALL SERVER'");
                }
                catch (Exception ex)
                {

                }
                try
                {
                    // The server-health grid is bound directly here; AlertBindGrid runs the same
                    // procedure on later refreshes and after alert changes.
                    GetSomeData("exec usp_get_srvr_mntr_lst_status_for_dashboard", "GridViewServerHealth");
                }
                catch (Exception ex)
                {

                }

                // Resets the job id that this page shares with other pages through the session;
                // every row command writes it again before it is used.
                Session["JobID"] = "";
                ViewState["JobName"] = "";

                // Seeds the filter with the same quoted sentinel passed to BindGrid above.
                // GridView1_PageIndexChanging, the ExecNow branch and the refresh timer call
                // ToString on this entry, and ViewState keeps it across postbacks, so it must be
                // set here before any of them run or they would throw on a null entry.
                ViewState["ServerFilterForMaintJobs"] = "'- ALL SERVER'";
                // The label shows the two configuration values joined into one string; see
                // get_LIC_Info_To_User for how a missing part empties the whole text.
                Label_Lic_Info_To_User.Text = get_LIC_Info_To_User();

                try
                {
                    Session["sinceLastHowManyDay_AlertPopupRpt"] = "1";

                    Session["JobID_AlertPopupRpt"] = "BLANK";                   

                    //----------------------- Refreshed 3rd row of dashboard
                    GetSomeData("exec usp_get_top_servers_Overall_dashboard 'AUDIT_JOB_LIST' ", "GridView_AudiJobList");
                }
                catch (Exception ex)
                {
                    // JavaScriptSerializer turns the message into a quoted, escaped JavaScript
                    // string literal, so quotes or line breaks in the text cannot break out of the
                    // alert call. Every alert on this page is built the same way.
                    string msgs = new JavaScriptSerializer().Serialize(ex.Message.ToString());
                    string script = string.Format("alert({0});", msgs);
                    // The true flag makes ASP.NET wrap the script in script tags. Registering
                    // through ScriptManager rather than ClientScript lets the alert run on
                    // UpdatePanel partial postbacks as well as full page loads.
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                }

                // Fills the server drop-down after the job grid; its first entry is '- ALL
                // SERVER', which matches the default filter stored above.
                getUniqueSeverNames_WithMaintJob();

            }

            // Runs on every request. When JobMaster holds no rows at all, the licence date update
            // is called with "TRIAL" and the user is sent to the help page. getTotalJobCount
            // returns "0" on any database error as well, so a failed count query also leads to
            // this redirect. Response.Redirect with one argument ends the current request.
            if (Convert.ToInt32(getTotalJobCount()) == 0)
            {
                ExecuteNow.licence_Professional_Key_Install_Date_Update_In_SQLPlanner_DB("TRIAL");
                Response.Redirect("Help_WhereToStartFrom.aspx");
            }
        }

        /// <summary>
        /// Returns the JobMaster row count as a string, read under a nolock hint. The default "0"
        /// is kept when the query returns no row or when any exception is swallowed by the empty
        /// catch.
        /// </summary>
        protected string getTotalJobCount()
        {
            string count = "0";
            string conn = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            using (SqlConnection scon = new SqlConnection(conn))
            {
                // Counts every JobMaster row, deleted ones and all types included, unlike the job
                // grid which hides deleted and type-8 jobs.
                string sqlstmt = "select count(*) cnt from JobMaster with(nolock)  ";
                try
                {

                    // A freshly created SqlConnection is always Closed, so this test always opens
                    // it.
                    if (scon.State == ConnectionState.Closed)
                        scon.Open();


                    SqlCommand cmdreader = new SqlCommand(sqlstmt, scon);

                    cmdreader.CommandType = CommandType.Text;
                    SqlDataReader dr = cmdreader.ExecuteReader();

                    if (dr.Read())
                    {
                        count = dr[0].ToString();

                    }

                }
                catch (Exception ex)
                { }
            }

            return count;
        }

        /// <summary>
        /// Static; selects the LICENCE_INFO_TO_USER value with the LICENCE_EXCEEDED_INFO value
        /// appended by a subquery. In SQL Server, + with a NULL operand gives NULL, so if either
        /// row is missing or NULL the result is NULL and dr[0].ToString() yields an empty string,
        /// since DBNull prints as empty. Any exception also returns the empty default.
        /// </summary>
        protected static string get_LIC_Info_To_User()
        {
            string retvalue = "";
            string conn = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            using (SqlConnection scon = new SqlConnection(conn))
            {
                string sqlstmt = "SELECT  [val] + (SELECT  [val]  FROM [ApplicationConfiguration] with(nolock)  where ParameterDetails = 'LICENCE_EXCEEDED_INFO' )  [val] FROM [ApplicationConfiguration] with(nolock)  where ParameterDetails = 'LICENCE_INFO_TO_USER' ";
                try
                {

                    if (scon.State == ConnectionState.Closed)
                        scon.Open();


                    SqlCommand cmdreader = new SqlCommand(sqlstmt, scon);

                    cmdreader.CommandType = CommandType.Text;
                    SqlDataReader dr = cmdreader.ExecuteReader();

                    if (dr.Read())
                    {
                        retvalue = dr[0].ToString();

                    }

                }
                catch (Exception ex)
                { }
            }

            return retvalue;
        }

        /// <summary>
        /// Builds the job-grid query and binds GridView1 through GetSomeData. Serverid is not a
        /// plain name but a complete SQL string literal with its quotes, as produced by
        /// DropDownList_ServersList_SelectedIndexChanged, and it is placed into the statement as
        /// text. The first value of sql is always replaced by one of the two branches below.
        /// </summary>
        private void BindGrid(string Serverid = "'- ALL SERVER'")
        {
            string conn = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            string sql = "SELECT  [JobID],[JobName],[JobDescription],[JobType],[CreateDate],isnull(dbo.fn_format_date_time('US', LastRunDateTime),'Never') LastRunDateTime,[IsDeleted],[NextScheduled],[JobRunningStatus],[SendEmailOn],[JobExecutionStatusEmailRecepient]  FROM [JobMaster] with(nolock) where IsDeleted = 0 and [JobType] <> 8  order by CreateDate Desc ";

            //------------------------ Server Level filter --------------------------

            if (Serverid != "'- ALL SERVER'")
            {
                // Filtered branch: a table variable collects the job ids that the view links to
                // the chosen ServerAddress, then only non-deleted jobs of any type except 8 among
                // those ids are returned, newest CreateDate first, with a NULL LastRunDateTime
                // shown as 'Never'. Example: Serverid "'srv1'" produces ... where ServerAddress =
                // 'srv1' ...
                sql = " declare @tbl_jobid table (Jobid uniqueidentifier) insert into @tbl_jobid select  Jobid   from vw_getUniqueSeverNames_WithMaintJob where ServerAddress = " + Serverid.ToString() + " SELECT  [JobID],[JobName],[JobDescription],[JobType],[CreateDate],isnull(dbo.fn_format_date_time('US', LastRunDateTime),'Never') LastRunDateTime,[IsDeleted],[NextScheduled],[JobRunningStatus],[SendEmailOn],[JobExecutionStatusEmailRecepient]  FROM [JobMaster] with(nolock) where IsDeleted = 0 and [JobType] <> 8 and jobid in   (select Jobid from @tbl_jobid) order by CreateDate Desc ";
            }
            else
            {
                // The unfiltered branch keeps the same join to
                // vw_getUniqueSeverNames_WithMaintJob, so a job with no row in that view is left
                // out even when all servers are shown.
                sql = " declare @tbl_jobid table (Jobid uniqueidentifier) insert into @tbl_jobid select  Jobid   from vw_getUniqueSeverNames_WithMaintJob    SELECT  [JobID],[JobName],[JobDescription],[JobType],[CreateDate],isnull(dbo.fn_format_date_time('US', LastRunDateTime),'Never') LastRunDateTime,[IsDeleted],[NextScheduled],[JobRunningStatus],[SendEmailOn],[JobExecutionStatusEmailRecepient]  FROM [JobMaster] with(nolock) where IsDeleted = 0 and [JobType] <> 8 and jobid in  (select Jobid from @tbl_jobid) order by CreateDate Desc ";
            }




            try
            {
                // GetSomeData catches and reports its own errors as alerts, so query failures
                // surface there.
                GetSomeData(sql, "GridView1");


            }
            catch (Exception ex)
            {
                string msgs = new JavaScriptSerializer().Serialize(ex.Message.ToString());
                string script = string.Format("alert({0});", msgs);
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
            }


        }

        /// <summary>
        /// Fills the server drop-down with the fixed entry '- ALL SERVER' followed by each distinct
        /// ServerAddress from the view, the whole union sorted ascending. The fixed entry is
        /// aliased ServerAddress so both halves of the union share the column name that
        /// DataTextField and DataValueField bind to.
        /// </summary>
        private void getUniqueSeverNames_WithMaintJob()
        {

            string sql = "select '- ALL SERVER' ServerAddress union all select distinct ServerAddress from vw_getUniqueSeverNames_WithMaintJob order by ServerAddress asc";




            try
            {
                GetSomeData(sql, "DropDownList_ServersList");


            }
            catch (Exception ex)
            {
                string msgs = new JavaScriptSerializer().Serialize(ex.Message.ToString());
                string script = string.Format("alert({0});", msgs);
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
            }


        }

        /// <summary>
        /// Rebinds only the server-health grid from the dashboard procedure; called after an alert
        /// is dismissed or deleted and on each refresh tick.
        /// </summary>
        private void AlertBindGrid()
        {
            try
            {
                GetSomeData("exec usp_get_srvr_mntr_lst_status_for_dashboard ", "GridViewServerHealth");


            }
            catch (Exception ex)
            {
                string msgs = new JavaScriptSerializer().Serialize(ex.Message.ToString());
                string script = string.Format("alert({0});", msgs);
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
            }
        }

        /// <summary>
        /// Central bind helper: runs sql through ExecuteNow.GetData, wraps the table in a new
        /// DataSet and picks the target control by comparing grd_vw_name with four fixed names. A
        /// name that matches none of them binds nothing and raises no error. Any exception, from
        /// the query or from binding, is caught here and shown as an alert, so the catch blocks of
        /// callers do not receive it.
        /// </summary>
        private void GetSomeData(string sql, string grd_vw_name)
        {

            try
            {
                DataTable dtbl = new DataTable();
                dtbl = ExecuteNow.GetData(sql);

                DataSet dsjoblist = new DataSet();

                // DataSet.Tables.Add throws if the table is null or already belongs to another
                // DataSet; either error lands in the catch below.
                dsjoblist.Tables.Add(dtbl);

                // After the single Add above the count is always 1, so this branch is always
                // taken.
                if (dsjoblist.Tables.Count > 0)
                {

                    // Names are compared case-sensitively, so a caller has to pass exactly
                    // "GridViewServerHealth", "GridView_AudiJobList", "DropDownList_ServersList"
                    // or "GridView1".
                    if (grd_vw_name.ToString() == "GridViewServerHealth")
                    {
                        GridViewServerHealth.DataSource = dsjoblist.Tables[0];
                        GridViewServerHealth.DataBind();
                    }
                    else if (grd_vw_name.ToString() == "GridView_AudiJobList")
                    {
                        //---------------- Refreshed 3rd row of dashboard
                        GridView_AudiJobList.DataSource = null;
                        GridView_AudiJobList.DataSource = dsjoblist.Tables[0];
                        GridView_AudiJobList.DataBind();
                    }
                    else if (grd_vw_name.ToString() == "DropDownList_ServersList")
                    {




                        // Text and value both come from ServerAddress, so the selected value is
                        // the raw server address, which
                        // DropDownList_ServersList_SelectedIndexChanged then wraps in quotes.
                        DropDownList_ServersList.DataSource = dsjoblist.Tables[0];
                        DropDownList_ServersList.DataTextField = "ServerAddress";
                        DropDownList_ServersList.DataValueField = "ServerAddress";
                        DropDownList_ServersList.DataBind();
                    }


                    else if (grd_vw_name.ToString() == "GridView1")
                    {




                        GridView1.DataSource = null;
                        GridView1.DataSource = dsjoblist.Tables[0];
                        GridView1.DataBind();
                    }


                }

                // DataBind has already read the rows into the controls by this point, so disposing
                // the DataSet and table does not change what is shown.
                dsjoblist.Dispose();
                dtbl.Dispose();
            }

            catch (Exception ex)
            {
                string msgs = new JavaScriptSerializer().Serialize(ex.Message.ToString());
                string script = string.Format("alert({0});", msgs);
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
            }
        }




        /// <summary>
        /// Static; sets JobRunningStatus for one JobID in JobMaster. Any non-null LastRunDateTime
        /// also stamps LastRunDateTime with the database server's getdate(): only whether the
        /// argument is null matters, its text is never used. Null JobID or status become empty
        /// strings through ??. No exception is caught here, so database errors reach the caller.
        /// </summary>
        public static void UpdateJobStatus(string JobID, string Running_Idle, string LastRunDateTime = null)
        {
            using (SqlConnection scon = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                if (scon.State == ConnectionState.Closed)
                    scon.Open();

                if (LastRunDateTime == null)
                {
                    using (SqlCommand cmdjsched = new SqlCommand(" update JobMaster set [JobRunningStatus] = @Running_Idle where JobID = @JobID ", scon))
                    {
                        cmdjsched.Parameters.AddWithValue("@Running_Idle", Running_Idle ?? "");
                        cmdjsched.Parameters.AddWithValue("@JobID", JobID ?? "");
                        cmdjsched.CommandType = CommandType.Text;

                        cmdjsched.ExecuteNonQuery();
                        cmdjsched.Dispose();
                    }
                }
                else
                {
                    using (SqlCommand cmdjsched = new SqlCommand(" update JobMaster set [JobRunningStatus] = @Running_Idle,[LastRunDateTime] = getdate() where JobID = @JobID ", scon))
                    {
                        cmdjsched.Parameters.AddWithValue("@Running_Idle", Running_Idle ?? "");
                        cmdjsched.Parameters.AddWithValue("@JobID", JobID ?? "");
                        cmdjsched.CommandType = CommandType.Text;

                        cmdjsched.ExecuteNonQuery();
                        cmdjsched.Dispose();
                    }
                }

                scon.Close();
                scon.Dispose();
            }
        }



        /// <summary>
        /// Builds a multi-line, readable summary of one job's settings for the JobInfo alert. The
        /// jobtype argument selects one of three join queries, for types 1, 11 and 3, and each
        /// query also filters on its own type, so an id paired with the wrong type finds no row and
        /// the result stays empty. Any other type returns an empty string too. Columns are read by
        /// position, so each label depends on the column order of its select list.
        /// </summary>
        public string get_job_setting_information(int jobtype, string jobid)
        {
            string jobDetails = "";


            // Type 1 query: JobMaster joined to BackupJobConfiguration, with the schedule
            // description from a left join so a job without a schedule still returns a row; a NULL
            // sch_Description prints as empty.
            string strSQL = "select j.jobname,j.jobdescription,[JobRunningStatus],j.[JobExecutionStatusEmailRecepient],serveraddress,DBName , BackupType,[StorageLocationID] storagetype,[StorageLocationPath],Compression, Copyonly,continueonerror,verifybackup,performchecksum,EncryptionEnabled,EncryptionAlgorithm,EncryptionCertificate,showpreparedsql,sch_Description,IsEnabledDeleteBackupFile,DeleteAfterNday from jobmaster j with(nolock) inner join [BackupJobConfiguration] c with(nolock) on j.jobid = c.jobid left outer join [ScheduleDetailMaster] s with(nolock) on j.jobid= s.jobid where j.[JobType]=1 and j.jobid = @jobid";

            // Type 11 query: SelectedTablesArray is cast to nvarchar(4000), which cuts longer
            // values, and REPLACE turns the stored '~#~' separators into ', '. Example: 'a~#~b'
            // becomes 'a, b'.
            string strSQLScripter = "select j.jobname,j.jobdescription,[JobRunningStatus],j.[JobExecutionStatusEmailRecepient], serveraddress,[DBSelectedForScript],REPLACE(cast([SelectedTablesArray] as nvarchar(4000)),'~#~',', ')  SelectedTablesArray,[S_OptionTableSchema],[S_OptionTableData],[S_OptionIncludeIfNotExists],[S_OptionWithDependency],[S_OptionIndexes],[S_OptionDrops],[ScriptFileName],[ScriptFileLocation],[ScriptView],[ScriptSP],[ScriptFunctions],[ScriptUserPermisn],[ExecuteOnOtherServer],[OtherServerName],[OtherServerDB],sch_Description from jobmaster j with(nolock) inner join [DB_Scripter] c with(nolock) on j.jobid = c.jobid left outer join [ScheduleDetailMaster] s with(nolock) on j.jobid= s.jobid where j.[JobType]=11 and j.jobid = @jobid";
            // Type 3 query: index, statistics and shrink options from Index_Shrink_Stats, again
            // with a left-joined schedule so unscheduled jobs still return a row.
            string strSQLIndexShrink = "select j.jobname,j.jobdescription,[JobRunningStatus],j.[JobExecutionStatusEmailRecepient],serveraddress,[DBName],[ShrikDBRequired],[ShinkDB_AtWhichLevel],[ReorganiseIndexRequired],[UpdateStatsRequired],[RebuildIndexRequired],[Fill_factor],[REBUILDIndex_WithOnline],[SQLCommand],sch_Description from jobmaster j with(nolock) inner join[Index_Shrink_Stats] c with(nolock) on j.jobid = c.jobid left outer join [ScheduleDetailMaster] s with(nolock) on j.jobid= s.jobid where j.[JobType]= 3 and j.jobid = @jobid";
            try
            {
                if (jobtype == 1)
                {
                    using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
                    {

                        SqlCommand cmd = new SqlCommand(strSQL, conn);
                        // jobid.ToString() throws NullReferenceException when jobid is null; that
                        // error reaches the caller.
                        cmd.Parameters.AddWithValue("@jobid", jobid.ToString());

                        if (conn.State == ConnectionState.Closed)
                            conn.Open();

                        cmd.CommandType = CommandType.Text;
                        SqlDataReader dr = cmd.ExecuteReader();

                        if (dr.Read())
                        {
                            // The first assignment starts the text fresh; each later line appends
                            // "label = value", and \n starts a new line inside the browser alert.
                            jobDetails = "\n Job Name = " + dr[0].ToString();
                            jobDetails = jobDetails + ", Description=" + dr[1].ToString();
                            jobDetails = jobDetails + "\n JobRunningStatus =" + dr[2].ToString();
                            jobDetails = jobDetails + ", Email Recepient =" + dr[3].ToString();
                            jobDetails = jobDetails + "\n Server = " + dr[4].ToString();
                            jobDetails = jobDetails + ", Database = " + dr[5].ToString();
                            jobDetails = jobDetails + ", Backup Type = " + dr[6].ToString();
                            jobDetails = jobDetails + ", storagetype = " + dr[7].ToString();
                            jobDetails = jobDetails + ", Backup file Location = " + dr[8].ToString();
                            jobDetails = jobDetails + ",\n Compression = " + dr[9].ToString();
                            jobDetails = jobDetails + ", Copyonly = " + dr[10].ToString();
                            jobDetails = jobDetails + ", continueonerror = " + dr[11].ToString();
                            jobDetails = jobDetails + ", verifybackup = " + dr[12].ToString();
                            jobDetails = jobDetails + ", performchecksum = " + dr[13].ToString();
                            jobDetails = jobDetails + ", EncryptionEnabled = " + dr[14].ToString();
                            jobDetails = jobDetails + ", EncryptionAlgorithm = " + dr[15].ToString();
                            jobDetails = jobDetails + ", EncryptionCertificate = " + dr[16].ToString();
                            // Index 18 is sch_Description and index 17 is showpreparedsql, so the
                            // schedule is printed before the "SQL command" entry, which shows the
                            // showpreparedsql column.
                            jobDetails = jobDetails + ",\n Scheduled details = " + dr[18].ToString();
                            jobDetails = jobDetails + "\n SQL command = " + dr[17].ToString();
                            // Indexes 19 and 20 are IsEnabledDeleteBackupFile and DeleteAfterNday;
                            // a day count of 7 ends the text with ", after 7 days".
                            jobDetails = jobDetails + ",\n Delete backup file enabled = " + dr[19].ToString() + " , after " + dr[20].ToString() + " days";

                        }
                        dr.Close();
                        dr.Dispose();

                        // The surrounding using disposes the connection anyway; this explicit
                        // close runs only while it is still open.
                        if (conn.State == ConnectionState.Open)
                        {
                            conn.Close();
                            conn.Dispose();
                        }
                    }
                }
                else if (jobtype == 11)
                {

                    using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
                    {

                        SqlCommand cmd = new SqlCommand(strSQLScripter, conn);
                        cmd.Parameters.AddWithValue("@jobid", jobid.ToString());

                        if (conn.State == ConnectionState.Closed)
                            conn.Open();

                        cmd.CommandType = CommandType.Text;
                        SqlDataReader dr = cmd.ExecuteReader();

                        if (dr.Read())
                        {
                            jobDetails = "\n Job Name = " + dr[0].ToString();
                            jobDetails = jobDetails + ", Description=" + dr[1].ToString();
                            jobDetails = jobDetails + "\n Job Running Status =" + dr[2].ToString();
                            jobDetails = jobDetails + ", Email Recepients =" + dr[3].ToString();
                            jobDetails = jobDetails + "\n Server = " + dr[4].ToString();
                            jobDetails = jobDetails + ", Database = " + dr[5].ToString();
                            jobDetails = jobDetails + ", Tables list = " + dr[6].ToString();
                            jobDetails = jobDetails + ",\n Schema = " + dr[7].ToString();
                            jobDetails = jobDetails + ", Data  = " + dr[8].ToString();
                            jobDetails = jobDetails + ", Include if not exists = " + dr[9].ToString();
                            jobDetails = jobDetails + ", With Dependency = " + dr[10].ToString();
                            jobDetails = jobDetails + ", Index = " + dr[11].ToString();
                            jobDetails = jobDetails + ", Drop = " + dr[12].ToString();
                            jobDetails = jobDetails + ", ScriptFileName = " + dr[13].ToString();
                            jobDetails = jobDetails + ", ScriptFileLocation = " + dr[14].ToString();
                            jobDetails = jobDetails + ", All View = " + dr[15].ToString();
                            jobDetails = jobDetails + ", All SP = " + dr[16].ToString();
                            jobDetails = jobDetails + ",All functions = " + dr[17].ToString();
                            jobDetails = jobDetails + ", user permissions = " + dr[18].ToString();
                            jobDetails = jobDetails + ",\n Execute On Other Server = " + dr[19].ToString();
                            jobDetails = jobDetails + ", OtherServerName = " + dr[20].ToString();
                            jobDetails = jobDetails + ", OtherServerDB = " + dr[21].ToString();
                            // Index 22 is sch_Description, the last column of the scripter query.
                            jobDetails = jobDetails + ", Scheduled at = " + dr[22].ToString();
                        }
                        dr.Close();
                        dr.Dispose();

                        if (conn.State == ConnectionState.Open)
                        {
                            conn.Close();
                            conn.Dispose();
                        }
                    }
                }

                else if (jobtype == 3)
                {
                    using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
                    {

                        SqlCommand cmd = new SqlCommand(strSQLIndexShrink, conn);
                        cmd.Parameters.AddWithValue("@jobid", jobid.ToString());

                        if (conn.State == ConnectionState.Closed)
                            conn.Open();

                        cmd.CommandType = CommandType.Text;
                        SqlDataReader dr = cmd.ExecuteReader();

                        if (dr.Read())
                        {
                            jobDetails = "\n Job Name = " + dr[0].ToString();
                            jobDetails = jobDetails + ", Description=" + dr[1].ToString();
                            jobDetails = jobDetails + "\n JobRunningStatus =" + dr[2].ToString();
                            jobDetails = jobDetails + ", Email Recepient =" + dr[3].ToString();
                            jobDetails = jobDetails + "\n Server = " + dr[4].ToString();
                            jobDetails = jobDetails + ", Database = " + dr[5].ToString();
                            jobDetails = jobDetails + ", Shrik DB Required = " + dr[6].ToString();
                            jobDetails = jobDetails + ", ShinkDB_AtWhichLevel = " + dr[7].ToString();
                            jobDetails = jobDetails + ", ReorganiseIndexRequired = " + dr[8].ToString();
                            jobDetails = jobDetails + ", UpdateStatsRequired = " + dr[9].ToString();
                            jobDetails = jobDetails + ", RebuildIndexRequired = " + dr[10].ToString();
                            jobDetails = jobDetails + ", Fill_factor = " + dr[11].ToString();
                            jobDetails = jobDetails + ", REBUILDIndex_WithOnline = " + dr[12].ToString();
                            jobDetails = jobDetails + ",\n SQL Command = " + dr[13].ToString();
                            // Index 14 is sch_Description, the last column of the index and shrink
                            // query.
                            jobDetails = jobDetails + ",\n Scheduled details = " + dr[14].ToString();

                        }
                        dr.Close();
                        dr.Dispose();

                        if (conn.State == ConnectionState.Open)
                        {
                            conn.Close();
                            conn.Dispose();
                        }
                    }
                }



            }
            catch (Exception ex)
            {
                throw ex;
            }

            return jobDetails;
        }

        /// <summary>
        /// Handles the job grid's row buttons. The admin check runs before any command, so a
        /// non-admin only gets an alert. Commands are tested with separate if statements rather
        /// than else-if, but each name is distinct, so at most one branch runs. CommandArgument is
        /// a comma list for EditJob, JobInfo and ExecNow (id, type and, for ExecNow, name) and a
        /// bare id for Schedule and DeleteJob.
        /// </summary>
        protected void GridView1_OnRowCommand(object sender, System.Web.UI.WebControls.GridViewCommandEventArgs e)
        {

            // Convert.ToBoolean returns false for null, so a session without a Roles entry is
            // treated as non-admin.
            if (Convert.ToBoolean(Session["Roles"]) == false)
            {
                string msg = "you are not an admin and do not have priviledge to execute this task.";
                msg = new JavaScriptSerializer().Serialize(msg.ToString());
                string script = string.Format("alert({0});", msg);
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                return;
            }

            if (e.CommandName == "EditJob")
            {
                // Example: argument "id1,11" splits into id "id1" and type 11. A non-numeric type
                // makes Convert.ToInt32 throw, and a missing second part throws
                // IndexOutOfRangeException.
                string[] arrURL = e.CommandArgument.ToString().Split(',');
                // The id is stored before the type check, so even a rejected scripting job leaves
                // its id in the session.
                Session["JobID"] = arrURL[0];

                if (Convert.ToInt32(arrURL[1]) == 11)
                {
                    string msg1 = "Scripting job can not be edited, Please drop this specific scripting job and recreate.";
                    msg1 = new JavaScriptSerializer().Serialize(msg1.ToString());
                    string script2 = string.Format("alert({0});", msg1);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script2, true);
                    return;
                }

                // The job id reaches the edit page only through Session["JobID"] set above.
                Response.Redirect("Default_Edit.aspx");

            }






            if (e.CommandName == "JobInfo")
            {
                string[] arrURL = e.CommandArgument.ToString().Split(',');
                string jobinfo = "";

                // The type is passed first and the id second, the reverse of their order in the
                // argument string.
                jobinfo = jobinfo + get_job_setting_information(Convert.ToInt32(arrURL[1]), arrURL[0]);

                jobinfo = new JavaScriptSerializer().Serialize(jobinfo.ToString());
                string script2 = string.Format("alert({0});", jobinfo);
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script2, true);
            }
            if (e.CommandName == "Schedule")
            {
                // Here the argument object itself is stored without splitting, so the schedule
                // page receives the whole CommandArgument.
                Session["JobID"] = e.CommandArgument;



                Response.Redirect("CreateSchedule.aspx");

            }
            // Marks the job as running, rebinds the grid so the new status shows, then runs the
            // job by type with file logging. Type 1 is started on a background Task and the
            // handler carries on at once; types 3 and 11 run synchronously inside the request. Any
            // other type gets only the status update and rebind.
            if (e.CommandName == "ExecNow")
            {
                string[] arrURL = e.CommandArgument.ToString().Split(',');
                Session["JobID"] = arrURL[0];
                // Stored in the field because the Task lambda below reads it.
                jobtype = Convert.ToInt32(arrURL[1]);
                ViewState["JobName"] = arrURL[2];
                // The two-argument call leaves LastRunDateTime unchanged; only the running status
                // text is written.
                UpdateJobStatus(Session["JobID"].ToString(), "Running in background..");
                // Rebound before the job starts, using the stored server filter, so the grid shows
                // the status just written.
                BindGrid(ViewState["ServerFilterForMaintJobs"].ToString());

                DateTime startrun = DateTime.Now;
                // LogFilePath is joined directly to the file name, so the configured value must
                // end with a path separator.
                string LogFilepath = ConfigurationManager.AppSettings["LogFilePath"];

                if (jobtype == 1)
                {
                    // One log file per job per day, named WebAppLog-<job name>-<today in
                    // MM-dd-yyyy>.txt; the log lines themselves print the date as dd-MM-yyyy.
                    string filename = "WebAppLog-" + ViewState["JobName"].ToString() + "-" + DateTime.Today.ToString("MM-dd-yyyy") + ".txt";
                    string Logfile = LogFilepath + filename.ToString();
                    string id = Guid.NewGuid().ToString();


                    try
                    {

                        LogWriter.LogWrite("---------------------------------------------------------------------------------------------------------------------------------------", Logfile);
                        LogWriter.LogWrite("\r \n" + DateTime.Today.ToString("dd-MM-yyyy") + " At :" + DateTime.Now.ToString("HH:mm:ss") + " - Database job name " + ViewState["JobName"].ToString() + " On Demand Backup initiated, by clicking on Execute Now.", Logfile);

                        // The Task is created and started but not awaited, so the "finished" log
                        // lines and the success alert below are written right after it starts, not
                        // after the backup ends. An exception thrown inside the task is not seen
                        // by the catch below.
                        Task tspecificbackup = new Task(() => ExecuteNow.ExecuteSpecificBackupJob(Session["JobID"].ToString(), jobtype, ViewState["JobName"].ToString()));
                        tspecificbackup.Start();



                        LogWriter.LogWrite("\r \n" + DateTime.Today.ToString("dd-MM-yyyy") + " At :" + DateTime.Now.ToString("HH:mm:ss") + " - Database On Demand Backup finished, clicked on Execute Now.", Logfile);

                        DateTime endrun = DateTime.Now;
                        LogWriter.LogWrite("\r \n" + DateTime.Today.ToString("dd-MM-yyyy") + " At :" + DateTime.Now.ToString("HH:mm:ss") + "Database job name " + ViewState["JobName"].ToString() + " On Demand Backup finished and logged into JobLog table , clicked method was Execute Now.", Logfile);

                        string msgs = "Selected Backup Job has successfully Started and Executing..";
                        msgs = new JavaScriptSerializer().Serialize(msgs.ToString());
                        string script2 = string.Format("alert({0});", msgs);
                        ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script2, true);

                    }
                    catch (Exception ex)
                    {
                        string msgs = new JavaScriptSerializer().Serialize(ex.Message.ToString());
                        string script2 = string.Format("alert({0});", msgs);
                        ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script2, true);

                        LogWriter.LogWrite("Selected Job " + ViewState["JobName"].ToString() + "  could not be executed , Error : " + ex.Message, Logfile);
                    }

                }




                // A separate if, not else-if; the else-if for type 11 below pairs only with this
                // test, and since the types differ each job still takes one branch.
                if (jobtype == 3)
                {
                    string filename = "WebAppLog-" + ViewState["JobName"].ToString() + "-" + DateTime.Today.ToString("MM-dd-yyyy") + ".txt";
                    string Logfile = LogFilepath + filename.ToString();
                    string id = Guid.NewGuid().ToString();
                    string sqlexecuted = "";
                    try
                    {

                        LogWriter.LogWrite("---------------------------------------------------------------------------------------------------------------------------------------", Logfile);
                        LogWriter.LogWrite("\r \n" + DateTime.Today.ToString("dd-MM-yyyy") + " At :" + DateTime.Now.ToString("HH:mm:ss") + " - Database job name " + ViewState["JobName"].ToString() + " On Demand initiated, by clicking on Execute Now.", Logfile);


                        // Runs synchronously; the string it returns is inserted into the log line
                        // that follows.
                        sqlexecuted = ExecuteNow.ExecuteSpecificIndexShrinkJob(Session["JobID"].ToString(), jobtype, ViewState["JobName"].ToString());


                        LogWriter.LogWrite("\r \n" + DateTime.Today.ToString("dd-MM-yyyy") + " At :" + DateTime.Now.ToString("HH:mm:ss") + " - On Demand click " + sqlexecuted + "Index Maint. or Shrink DB or update stat. job finished.", Logfile);

                        DateTime endrun = DateTime.Now;
                        LogWriter.LogWrite("Database job name " + ViewState["JobName"].ToString() + " On Demand Index Maint. or Shrink DB or update stat. finished and logged into JobLog table , clicked method was Execute Now,  on  " + DateTime.Today.ToString("dd-MM-yyyy") + " At :" + DateTime.Now.ToString("HH:mm:ss") + "\r \n", Logfile);

                        string msgs = "Selected Index Or Shrink Job has successfully Started and executing..";
                        msgs = new JavaScriptSerializer().Serialize(msgs.ToString());
                        string script2 = string.Format("alert({0});", msgs);
                        ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script2, true);

                    }

                    catch (Exception ex)
                    {
                        string msgs = new JavaScriptSerializer().Serialize(ex.Message.ToString());
                        string script2 = string.Format("alert({0});", msgs);
                        ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script2, true);

                        LogWriter.LogWrite("Selected Job " + ViewState["JobName"].ToString() + "  could not be executed , Error : " + ex.Message, Logfile);
                    }

                }



                else if (jobtype == 11)
                {

                    // Scripting jobs write to a file prefixed "Log-Script-" instead of
                    // "WebAppLog-".
                    string filename = "Log-Script-" + ViewState["JobName"].ToString() + "-" + DateTime.Today.ToString("MM-dd-yyyy") + ".txt";
                    string Logfile = LogFilepath + filename.ToString();
                    string id = Guid.NewGuid().ToString();

                    try
                    {

                        LogWriter.LogWrite("---------------------------------------------------------------------------------------------------------------------------------------", Logfile);
                        LogWriter.LogWrite("\r \n" + DateTime.Today.ToString("dd-MM-yyyy") + " At :" + DateTime.Now.ToString("HH:mm:ss") + "Database Scripting job name " + ViewState["JobName"].ToString() + " On Demand Scripting initiated, by clicking on Execute Now.", Logfile);

                        // Synchronous, so the alert saying the job has executed appears only after
                        // this call returns without an exception.
                        ExecuteNow.ExecuteSpecificDBScripterJob(Session["JobID"].ToString(), jobtype, ViewState["JobName"].ToString());


                        LogWriter.LogWrite("\r \n" + DateTime.Today.ToString("dd-MM-yyyy") + " At :" + DateTime.Now.ToString("HH:mm:ss") + "Database Scripting On Demand finished, clicked on Execute Now.", Logfile);

                        DateTime endrun = DateTime.Now;
                        LogWriter.LogWrite("\r \n" + DateTime.Today.ToString("dd-MM-yyyy") + " At :" + DateTime.Now.ToString("HH:mm:ss") + "Database Scripting job name " + ViewState["JobName"].ToString() + " On Demand finished and logged into JobLog table , clicked method was Execute Now.", Logfile);

                        string msgs = "Selected Database Scripting Job has successfully Executed";
                        msgs = new JavaScriptSerializer().Serialize(msgs.ToString());
                        string script2 = string.Format("alert({0});", msgs);
                        ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script2, true);

                    }
                    catch (Exception ex)
                    {
                        string msgs = new JavaScriptSerializer().Serialize(ex.Message.ToString());
                        string script2 = string.Format("alert({0});", msgs);
                        ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script2, true);

                        LogWriter.LogWrite("\r \n" + DateTime.Today.ToString("dd-MM-yyyy") + " At :" + DateTime.Now.ToString("HH:mm:ss") + "Selected Job " + ViewState["JobName"].ToString() + "  could not be executed , Error : " + ex.Message, Logfile);

                    }

                }

            }


            // Deletes a maintenance job on one connection: looks up its schedule name, stops and
            // deletes that scheduler entry, then runs usp_del_server_monitored_data for the id.
            // The grid is then rebound with the all-servers sentinel rather than the stored
            // filter, while ViewState still holds the old filter for later paging and ticks.
            if (e.CommandName == "DeleteJob")
            {
                Session["JobID"] = e.CommandArgument;


                // If the job has no schedule row, sch_name stays empty and the empty string is
                // still passed to both SchedulerCommand calls.
                string sch_name = "";
                string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
                try
                {
                    using (SqlConnection SqlCon = new SqlConnection(connectionString))
                    {
                        if (SqlCon.State == ConnectionState.Closed)
                            SqlCon.Open();

                        // Only the first ScheduleName row is used when the job has several.
                        using (SqlCommand SqlCmd = new SqlCommand("select [ScheduleName] from [ScheduleDetailMaster]  with(nolock) where JobID = @JobID ", SqlCon))
                        {
                            SqlCmd.Parameters.AddWithValue("@JobID", Session["JobID"].ToString());
                            SqlCmd.CommandType = CommandType.Text;
                            SqlDataReader dr = SqlCmd.ExecuteReader();

                            if (dr.Read())
                            {
                                sch_name = dr[0].ToString();

                            }


                            dr.Close();
                            dr.Dispose();

                        }

                        // Scheduler entries are removed before the database rows, so if the
                        // procedure below fails the job is left without its schedule.
                        SchedulerCommand.Schedule_StopRunningJob(sch_name.ToString());
                        SchedulerCommand.Schedule_DeleteJob(sch_name.ToString());

                        using (SqlCommand cmdjobdel = new SqlCommand("exec usp_del_server_monitored_data @jobID = @JobID ", SqlCon))
                        {
                            cmdjobdel.Parameters.AddWithValue("@JobID", Session["JobID"].ToString());
                            cmdjobdel.CommandType = CommandType.Text;

                            cmdjobdel.ExecuteNonQuery();
                            cmdjobdel.Dispose();
                        }


                        if (SqlCon.State == ConnectionState.Open)
                        {
                            SqlCon.Close();
                            SqlCon.Dispose();
                        }
                    }
                }
                catch (Exception ex)
                {
                    string msgs = new JavaScriptSerializer().Serialize(ex.Message.ToString());
                    string script = string.Format("alert({0});", msgs);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                }

                BindGrid("'- ALL SERVER'");
            }

        }


        /// <summary>
        /// Handles buttons on the monitored-server grid. DismissAlert, EditAlert and DeleteAlert
        /// each check Session["Roles"] first; ShowRpt has no such check and redirects any user to
        /// the report page.
        /// </summary>
        protected void GridViewServerHealth_OnRowCommand(object sender, System.Web.UI.WebControls.GridViewCommandEventArgs e)
        {
            if (e.CommandName == "DismissAlert")
            {
                if (Convert.ToBoolean(Session["Roles"]) == false)
                {
                    string msg = "You are not authorised \"Non admin member\" do not have priviledge to do this task.";
                    msg = new JavaScriptSerializer().Serialize(msg.ToString());
                    string script = string.Format("alert({0});", msg);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                    return;
                }


                Session["JobID"] = e.CommandArgument;



                string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
                try
                {
                    using (SqlConnection SqlCon = new SqlConnection(connectionString))
                    {
                        if (SqlCon.State == ConnectionState.Closed)
                            SqlCon.Open();
                        // Only rows still undismissed (Dismiss = 0) are changed, so repeating the
                        // command updates nothing; the grid is rebound afterwards to show the new
                        // state.
                        using (SqlCommand cmdjobdel = new SqlCommand("update [Alert_Session_Data_Found] set [Dismiss] = @DismissTrue where [JobID] = @JobID and Dismiss =0 ", SqlCon))
                        {
                            cmdjobdel.Parameters.AddWithValue("@JobID", Session["JobID"].ToString());
                            cmdjobdel.Parameters.AddWithValue("@DismissTrue", 1);
                            cmdjobdel.CommandType = CommandType.Text;

                            cmdjobdel.ExecuteNonQuery();
                            cmdjobdel.Dispose();
                        }

                        if (SqlCon.State == ConnectionState.Open)
                        {
                            SqlCon.Close();
                            SqlCon.Dispose();
                        }
                    }
                }
                catch (Exception ex)
                {
                    string msgs = new JavaScriptSerializer().Serialize(ex.Message.ToString());
                    string script = string.Format("alert({0});", msgs);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                }

                AlertBindGrid();
            }


            if (e.CommandName == "EditAlert")
            {
                if (Convert.ToBoolean(Session["Roles"]) == false)
                {
                    string msg = "Insufficient Permission, Only Admin can perform this task.";
                    msg = new JavaScriptSerializer().Serialize(msg.ToString());
                    string script = string.Format("alert({0});", msg);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                    return;
                }

                Session["JobID"] = e.CommandArgument;

                Response.Redirect("EditAlert.aspx");

            }



            // Removes a monitored server in stages: find its ServerId, delete its Windows
            // scheduled task, call sqlp_wta_usp_Delete_Server, stop and delete the data-pull
            // schedule, drop three extended-event sessions on the monitored server, then run
            // usp_delete_server_monitoring_data. The task deletion, the procedure call and the
            // remaining steps sit in separate try blocks, so a failure in one does not stop the
            // next; the first lookup is not wrapped, and an error there ends the handler.
            if (e.CommandName == "DeleteAlert")
            {
                if (Convert.ToBoolean(Session["Roles"]) == false)
                {
                    string msg = "Insufficient Permission, Only Admin can perform this task.";
                    msg = new JavaScriptSerializer().Serialize(msg.ToString());
                    string script = string.Format("alert({0});", msg);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                    return;
                }


                string conn = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

                // Stays 0 when alertme has no row for the id; the task name and the delete
                // procedure then use 0.
                long ServerId = 0;
                string getServerId = "SELECT ServerId FROM alertme WHERE JobID = @JobID;";

                using (SqlConnection conn4Id = new SqlConnection(conn))
                {
                    if (conn4Id.State == ConnectionState.Closed)
                        conn4Id.Open();
                    using (SqlCommand cmd4Id = new SqlCommand(getServerId, conn4Id))
                    {
                        // Typed as uniqueidentifier; new Guid throws FormatException when the
                        // argument is not a GUID, before anything is deleted.
                        SqlParameter param = new SqlParameter("@JobID", SqlDbType.UniqueIdentifier)
                        {
                            Value = new Guid(e.CommandArgument.ToString())
                        };
                        cmd4Id.Parameters.Add(param);

                        using (SqlDataReader reader = cmd4Id.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                // Convert.ToInt64 throws if ServerId is DBNull.
                                ServerId = Convert.ToInt64(reader["ServerId"]);
                            }
                        }
                    }
                }

                // Example: ServerId 42 gives the task name "SQLMaint_WaitsAnalysis_DataPull_42".
                string taskName = "SQLMaint_WaitsAnalysis_DataPull_" + ServerId.ToString();
                try
                {
                    // cmd.exe /C runs schtasks once and exits; /f deletes without a confirmation
                    // prompt, and the task name is quoted for schtasks.
                    string deleteTaskArgs = "/C schtasks /delete /tn \"" + taskName + "\" /f";
                    Process deleteTaskProcess = new Process();
                    // The runas verb, which asks Windows for elevation, needs UseShellExecute set
                    // to true; with shell execute, CreateNoWindow has no effect.
                    deleteTaskProcess.StartInfo.UseShellExecute = true;
                    deleteTaskProcess.StartInfo.FileName = "cmd.exe";
                    deleteTaskProcess.StartInfo.Verb = "runas";
                    deleteTaskProcess.StartInfo.Arguments = deleteTaskArgs;
                    deleteTaskProcess.StartInfo.CreateNoWindow = true;
                    // Start does not wait for schtasks to finish and its exit code is not read;
                    // only a failure to start reaches the catch, which keeps the message in a
                    // local.
                    deleteTaskProcess.Start();
                }
                catch (Exception ex)
                {
                    string emsg = ex.Message;
                }




                try
                {
                    using (SqlConnection sqlCon = new SqlConnection(conn))
                    {
                        // Runs for the ServerId found above, after the task deletion has been
                        // launched.
                        using (SqlCommand cmd = new SqlCommand("dbo.sqlp_wta_usp_Delete_Server", sqlCon))
                        {
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.Parameters.AddWithValue("@ServerId", ServerId);
                            sqlCon.Open();
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception ex)
                {
                    string msgs = new JavaScriptSerializer().Serialize(ex.Message.ToString());
                    string script = string.Format("alert({0});", msgs);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                }


                //---------------------- ends for WA

                Session["JobID"] = e.CommandArgument;

                string sch_name = "";

                // "0" means no event-session error; only the extended-event catch below replaces
                // it, and the alert at the end fires when it differs from "0".
                string msgMainMessage = "0";

                try
                {
                    using (SqlConnection SqlCon = new SqlConnection(conn))
                    {
                        if (SqlCon.State == ConnectionState.Closed)
                            SqlCon.Open();

                        // Only this job's data-pull schedule (IsDataPullType = 1) is stopped and
                        // deleted here.
                        using (SqlCommand SqlCmd = new SqlCommand("select [ScheduleName] from [ScheduleDetailMaster]  with(nolock) where JobID = @JobID and [IsDataPullType] = 1", SqlCon))
                        {
                            SqlCmd.Parameters.AddWithValue("@JobID", Session["JobID"].ToString());
                            SqlCmd.CommandType = CommandType.Text;
                            SqlDataReader dr = SqlCmd.ExecuteReader();

                            if (dr.Read())
                            {
                                sch_name = dr[0].ToString();

                            }


                            dr.Close();
                            dr.Dispose();

                        }

                        SchedulerCommand.Schedule_StopRunningJob(sch_name.ToString());
                        SchedulerCommand.Schedule_DeleteJob(sch_name.ToString());

                        // Reads the monitored server's connection details and decrypts the stored
                        // password before any connection string is built. With no row every value
                        // stays empty.
                        using (SqlCommand SqlCmdjd = new SqlCommand("select ServerAddress,UserID,Pwd,DBName,[AzureManagedSQLDB_Name],Login_Authentication_Type from AlertMe with(nolock) where jobid = @JobID", SqlCon))
                        {
                            SqlCmdjd.Parameters.AddWithValue("@JobID", Session["JobID"].ToString());
                            SqlCmdjd.CommandType = CommandType.Text;
                            SqlDataReader dr = SqlCmdjd.ExecuteReader();
                            string servername = "";
                            string username = "";
                            string pwd = "";
                            string alertdb = "";
                            string Az_managedDBName = "";
                            string Login_Authentication_Type = "";

                            if (dr.Read())
                            {
                                servername = dr[0].ToString();
                                username = dr[1].ToString();
                                pwd = dr[2].ToString();
                                alertdb = dr[3].ToString();
                                Az_managedDBName = dr[4].ToString();
                                Login_Authentication_Type = dr[5].ToString();

                                pwd = CryptoEngine.Decrypt(pwd, CryptoEngine.CredentialKey);
                            }
                            dr.Close();
                            dr.Dispose();

                            string conn_string = "";
                            // CommonMethods builds the connection string from the stored
                            // authentication type; for a managed database it is rebuilt per listed
                            // database further down.
                            conn_string = CommonMethods.get_specific_sql_auth_conn_string(Login_Authentication_Type.ToString(), servername.ToString(), alertdb.ToString(), username.ToString(), pwd.ToString());



                            // Each batch drops one named event session only if it exists, then
                            // selects 'SUCCESS' or the caught error text. ExecuteNonQuery discards
                            // that result, so an error caught inside the batch raises nothing in
                            // C#.
                            string exe_query = @"declare @msg nvarchar(1000) = '' 
	begin try
    IF EXISTS(SELECT name FROM sys.server_event_sessions WHERE name = 'SQLPlanner_Deadlock_blocked_process')
    begin DROP EVENT SESSION SQLPlanner_Deadlock_blocked_process ON SERVER; end set @msg = 'SUCCESS'  select @msg
	End try
	begin catch
	select @msg= error_message()  select @msg  end catch ";

                            string exe_query1 = @"declare @msg nvarchar(1000) = '' 
	begin try
    IF EXISTS(SELECT name FROM sys.server_event_sessions WHERE name = 'SQLPlanner_query_wait_analysis')
    begin DROP EVENT SESSION SQLPlanner_query_wait_analysis ON SERVER; end set @msg = 'SUCCESS'  select @msg
	End try
	begin catch
	select @msg= error_message()  select @msg  end catch ";

                            string exe_query2 = @"declare @msg nvarchar(1000) = '' 
	begin try
    IF EXISTS(SELECT name FROM sys.server_event_sessions WHERE name = 'SQLPlanner_long_queries')
    begin DROP EVENT SESSION SQLPlanner_long_queries ON SERVER; end set @msg = 'SUCCESS'  select @msg
	End try
	begin catch
	select @msg= error_message()  select @msg  end catch ";

                            // The hosting type is read through CommonMethods for this job; only
                            // the exact text "SQL Database (ManagedDB)" switches to the
                            // database-scoped variants.
                            string stosType1 = CommonMethods.get_scalar_value_for_application(Session["JobID"].ToString(), "SQL_HOSTED_OSTYPE", "");
                            if (stosType1.ToString() == "SQL Database (ManagedDB)")
                            {
                                // Database-scoped variants: they check sys.database_event_sessions
                                // and drop ON DATABASE, because these sessions live per database
                                // in this hosting type rather than on the server.
                                exe_query = @"declare @msg nvarchar(1000) = '' 
	begin try
    IF EXISTS(SELECT name FROM sys.database_event_sessions WHERE name = 'SQLPlanner_Deadlock_blocked_process')
    begin DROP EVENT SESSION SQLPlanner_Deadlock_blocked_process ON Database; end set @msg = 'SUCCESS'  select @msg
	End try
	begin catch
	select @msg= error_message()  select @msg  end catch ";

                                exe_query1 = @"declare @msg nvarchar(1000) = '' 
	begin try
    IF EXISTS(SELECT name FROM sys.database_event_sessions WHERE name = 'SQLPlanner_query_wait_analysis')
    begin DROP EVENT SESSION SQLPlanner_query_wait_analysis ON Database; end set @msg = 'SUCCESS'  select @msg
	End try
	begin catch
	select @msg= error_message()  select @msg  end catch ";

                                exe_query2 = @"declare @msg nvarchar(1000) = '' 
	begin try
    IF EXISTS(SELECT name FROM sys.database_event_sessions WHERE name = 'SQLPlanner_long_queries')
    begin DROP EVENT SESSION SQLPlanner_long_queries ON Database; end set @msg = 'SUCCESS'  select @msg
	End try
	begin catch
	select @msg= error_message()  select @msg  end catch ";

                            }

                            try
                            {
                                if (stosType1.ToString() == "SQL Database (ManagedDB)")
                                {
                                    // Each comma-separated database name stored for the job
                                    // becomes one row, and the three sessions are dropped in each
                                    // listed database in turn.
                                    DataTable dtDBname = GetDBNamesToDropCreate_Ex_Ev_InDataTable(Session["JobID"].ToString());
                                    string StrAzureDBToMonitor = "";
                                    // Per-database errors go to this log file instead of an alert,
                                    // and the loop moves on to the next database.
                                    string Logfile = ConfigurationManager.AppSettings["LogFilePath"] + "AZ_DB_JobDelete_ExEv_Delete_Error_Logs.txt";
                                    foreach (DataRow dbRow in dtDBname.Rows)
                                    {
                                        StrAzureDBToMonitor = dbRow.Field<string>(0);
                                        try
                                        {
                                            // Skips entries of length 0 or 1, such as the empty
                                            // piece produced by a trailing comma: "db1,db2,"
                                            // splits into "db1", "db2" and "".
                                            if (StrAzureDBToMonitor.Length > 1)
                                            {
                                                conn_string = "";
                                                // Same credentials and authentication type, with the
                                                // listed database as the target.
                                                conn_string = CommonMethods.get_specific_sql_auth_conn_string(Login_Authentication_Type.ToString(), servername.ToString(), StrAzureDBToMonitor.ToString(), username.ToString(), pwd.ToString());


                                                using (SqlConnection SqlCon2 = new SqlConnection(conn_string))
                                                {
                                                    if (SqlCon2.State == ConnectionState.Closed)
                                                        SqlCon2.Open();
                                                    try
                                                    {
                                                        using (SqlCommand cmd2 = new SqlCommand(exe_query, SqlCon2))
                                                        {
                                                            cmd2.CommandType = CommandType.Text;
                                                            cmd2.ExecuteNonQuery();
                                                            cmd2.Dispose();
                                                        }

                                                        using (SqlCommand cmd21 = new SqlCommand(exe_query1, SqlCon2))
                                                        {
                                                            cmd21.CommandType = CommandType.Text;
                                                            cmd21.ExecuteNonQuery();
                                                            cmd21.Dispose();
                                                        }

                                                        using (SqlCommand cmd22 = new SqlCommand(exe_query2, SqlCon2))
                                                        {
                                                            cmd22.CommandType = CommandType.Text;
                                                            cmd22.ExecuteNonQuery();
                                                            cmd22.Dispose();
                                                        }

                                                    }
                                                    catch (Exception exe)
                                                    {
                                                        LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " Ex ev LONGQUERIES delete had error , " + exe.Message.ToString() + ", DB name - " + StrAzureDBToMonitor.ToString(), Logfile);

                                                    }
                                                    if (SqlCon2.State == ConnectionState.Open)
                                                        SqlCon2.Close();


                                                }




                                            }
                                        }
                                        catch (Exception exAZ)
                                        {
                                            LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " Ex ev LONGQUERIES delete on azure db had error , " + exAZ.Message.ToString() + ", DB name - " + StrAzureDBToMonitor.ToString(), Logfile);

                                        }
                                    }
                                }
                                else
                                {

                                    // Other servers use the single connection string built above,
                                    // pointing at the stored DBName, and the server-scoped drop
                                    // batches.
                                    using (SqlConnection SqlCon2 = new SqlConnection(conn_string))
                                    {
                                        if (SqlCon2.State == ConnectionState.Closed)
                                            SqlCon2.Open();

                                        using (SqlCommand cmd2 = new SqlCommand(exe_query, SqlCon2))
                                        {
                                            cmd2.CommandType = CommandType.Text;
                                            cmd2.ExecuteNonQuery();
                                            cmd2.Dispose();
                                        }

                                        using (SqlCommand cmd21 = new SqlCommand(exe_query1, SqlCon2))
                                        {
                                            cmd21.CommandType = CommandType.Text;
                                            cmd21.ExecuteNonQuery();
                                            cmd21.Dispose();
                                        }

                                        using (SqlCommand cmd22 = new SqlCommand(exe_query2, SqlCon2))
                                        {
                                            cmd22.CommandType = CommandType.Text;
                                            cmd22.ExecuteNonQuery();
                                            cmd22.Dispose();
                                            SqlCon2.Dispose();
                                            SqlCon2.Close();
                                        }


                                    }
                                }

                            }

                            catch (Exception ex)
                            {
                                // Only errors from the non-managed path or from reading the name
                                // list reach this catch; per-database errors were logged above.
                                msgMainMessage = " Error - SQL Planner Extended event cound not drop on this server due to - " + ex.Message.ToString();

                            }

                        }



                        // Runs after the event-session step whether or not it succeeded, with a
                        // 600-second command timeout; @JobID is passed positionally.
                        using (SqlCommand cmdjobdel = new SqlCommand(" execute usp_delete_server_monitoring_data @JobID ", SqlCon))
                        {
                            cmdjobdel.Parameters.AddWithValue("@JobID", Session["JobID"].ToString());
                            cmdjobdel.CommandType = CommandType.Text;
                            cmdjobdel.CommandTimeout = 600;
                            cmdjobdel.ExecuteNonQuery();
                            cmdjobdel.Dispose();
                        }


                        if (SqlCon.State == ConnectionState.Open)
                        {
                            SqlCon.Close();
                            SqlCon.Dispose();
                        }
                    }
                }
                catch (Exception ex)
                {
                    string msgs = new JavaScriptSerializer().Serialize(ex.Message.ToString());
                    string script = string.Format("alert({0});", msgs);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                }

                // Checked after the main try, so an event-session error is reported even when the
                // later deletion succeeded.
                if (msgMainMessage.ToString() != "0")
                {
                    msgMainMessage = new JavaScriptSerializer().Serialize(msgMainMessage.ToString());
                    string script = string.Format("alert({0});", msgMainMessage);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                }



                AlertBindGrid();
            }


            // No admin check for this command.
            if (e.CommandName == "ShowRpt")
            {
                Session["JobID"] = e.CommandArgument;
                Response.Redirect("AnalyzeServerHealth.aspx");
            }
        }


        /// <summary>
        /// Handles audit job rows. EditAuditJob stores the id under Session["Aud_JobID"], a
        /// different key from the other grids, before redirecting. DeleteAudit drops the server
        /// audit first, then looks up the data-pull schedule, deletes the job's data, removes the
        /// schedule and rebinds the audit grid.
        /// </summary>
        protected void GridView_AudiJobList_RowCommand(object sender, GridViewCommandEventArgs e)
        {
            if (e.CommandName == "EditAuditJob")
            {
                if (Convert.ToBoolean(Session["Roles"]) == false)
                {
                    string msg = "Insufficient Permission, Only Admin can perform this task.";
                    msg = new JavaScriptSerializer().Serialize(msg.ToString());
                    string script = string.Format("alert({0});", msg);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                    return;
                }

                Session["Aud_JobID"] = e.CommandArgument;

                Response.Redirect("Edit_Srvr_Lvl_Audit_Job.aspx");

            }


            if (e.CommandName == "DeleteAudit")
            {
                if (Convert.ToBoolean(Session["Roles"]) == false)
                {
                    string msg = "Insufficient Permission, Only Admin can perform this task.";
                    msg = new JavaScriptSerializer().Serialize(msg.ToString());
                    string script = string.Format("alert({0});", msg);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                    return;
                }

                Session["JobID"] = e.CommandArgument;

                // A server that cannot be reached keeps its audit, but the job, its data and its schedule are still deleted.
                try
                {
                    // Drop_SQL_Audit_Definition runs usp_delete_audit_monitoring_data before it
                    // connects to the audited server, so when that connection fails the audit data
                    // is already deleted.
                    Drop_SQL_Audit_Definition(Session["JobID"].ToString());
                }
                catch (Exception ex)
                {
                    string msgs = new JavaScriptSerializer().Serialize(" Error - SQL Planner Server Audit could not drop on this server due to - " + ex.Message.ToString());
                    string script = string.Format("alert({0});", msgs);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                }



                string sch_name = "";
                string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
                try
                {
                    using (SqlConnection SqlCon = new SqlConnection(connectionString))
                    {
                        if (SqlCon.State == ConnectionState.Closed)
                            SqlCon.Open();

                        using (SqlCommand SqlCmd = new SqlCommand("select [ScheduleName] from [ScheduleDetailMaster]  with(nolock) where JobID = @JobID and [IsDataPullType] = 1", SqlCon))
                        {
                            SqlCmd.Parameters.AddWithValue("@JobID", Session["JobID"].ToString());
                            SqlCmd.CommandType = CommandType.Text;
                            SqlDataReader dr = SqlCmd.ExecuteReader();

                            if (dr.Read())
                            {
                                sch_name = dr[0].ToString();

                            }


                            dr.Close();
                            dr.Dispose();

                        }

                        // Same procedure as the maintenance job delete.
                        using (SqlCommand cmdjobdel = new SqlCommand("exec usp_del_server_monitored_data @jobID = @JobID ", SqlCon))
                        {
                            cmdjobdel.Parameters.AddWithValue("@JobID", Session["JobID"].ToString());
                            cmdjobdel.CommandType = CommandType.Text;

                            cmdjobdel.ExecuteNonQuery();
                            cmdjobdel.Dispose();
                        }

                    }

                    // The scheduler calls run after the using block has closed the connection; an
                    // empty sch_name is still passed when no data-pull schedule exists.
                    SchedulerCommand.Schedule_StopRunningJob(sch_name.ToString());
                    SchedulerCommand.Schedule_DeleteJob(sch_name.ToString());


                    GetSomeData("exec usp_get_top_servers_Overall_dashboard 'AUDIT_JOB_LIST' ", "GridView_AudiJobList");
                }
                catch (Exception ex)
                {
                    string msgs = new JavaScriptSerializer().Serialize(ex.Message.ToString());
                    string script = string.Format("alert({0});", msgs);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                }



            }


        }

        /// <summary>
        /// Reads the audit credentials for JobID, deletes the local audit data, then connects to
        /// master on the audited server and drops the audit specification and the audit, switching
        /// each off first when enabled, since SQL Server drops them only in the off state. The
        /// batch selects nothing, so ExecuteScalar returns null and Convert.ToString gives an empty
        /// string. No exception is caught here; errors reach DeleteAudit.
        /// </summary>
        protected string Drop_SQL_Audit_Definition(string JobID)
        {
            string ErrorData = "";
            string serverAddr = "";
            string userid = "";
            string pwd = "";


            string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            string strget = "select ServerAddress,UserID,Pwd,DBName,SQL_Hosted_OSType from AuditMe_Cred where JobID =  @JobID";


            using (SqlConnection SqlCon = new SqlConnection(connectionString))
            {
                if (SqlCon.State == ConnectionState.Closed)
                    SqlCon.Open();
                using (SqlCommand SqlCmd = new SqlCommand(strget, SqlCon))
                {
                    SqlCmd.Parameters.AddWithValue("@JobID", JobID.ToString());
                    SqlCmd.CommandType = CommandType.Text;
                    SqlDataReader dr = SqlCmd.ExecuteReader();

                    if (dr.Read())
                    {
                        serverAddr = dr[0].ToString();
                        userid = dr[1].ToString();
                        pwd = dr[2].ToString();
                        string dbname = dr[3].ToString();

                        pwd = CryptoEngine.Decrypt(pwd, CryptoEngine.CredentialKey);
                    }
                    dr.Close();
                    dr.Dispose();
                }


                using (SqlCommand cmdjobdel = new SqlCommand(" execute [usp_delete_audit_monitoring_data] @JobID ", SqlCon))
                {
                    cmdjobdel.Parameters.AddWithValue("@JobID", JobID.ToString());
                    cmdjobdel.CommandType = CommandType.Text;
                    // A 6000-second command timeout, ten times the 600 seconds used for the alert
                    // data delete.
                    cmdjobdel.CommandTimeout = 6000;
                    cmdjobdel.ExecuteNonQuery();
                    cmdjobdel.Dispose();
                }

            }




            // The whole batch is guarded by the specification's existence: when the specification
            // is absent nothing is dropped, even if the audit exists, and when it is present the
            // audit drop runs as well.
            string strDropSQL = @"if exists (select 1 from sys.server_audit_specifications where name = 'SQLPlanner_ServerAudit_Specification') 
  begin
 if exists (select 1 from sys.server_audit_specifications where name = 'SQLPlanner_ServerAudit_Specification' and is_state_enabled = 1)
      ALTER SERVER AUDIT SPECIFICATION [SQLPlanner_ServerAudit_Specification] WITH (STATE=OFF)

  DROP SERVER AUDIT SPECIFICATION [SQLPlanner_ServerAudit_Specification]
 
 if exists (select 1 from sys.server_audits where name = 'SQLPlanner_ServerAudit' and is_state_enabled = 1)
      ALTER SERVER AUDIT [SQLPlanner_ServerAudit] WITH (STATE = OFF)

  DROP SERVER AUDIT [SQLPlanner_ServerAudit] 
  
  end ";
            // SqlConnectionStringBuilder escapes the values. This always uses SQL authentication
            // with the stored user and password against master, while the alert path follows the
            // stored authentication type. With no credentials row all three values are empty and
            // Open fails.
            string conn = new SqlConnectionStringBuilder { DataSource = serverAddr.ToString(), InitialCatalog = "master", UserID = userid.ToString(), Password = pwd.ToString() }.ConnectionString;
            using (SqlConnection SqlCon = new SqlConnection(conn))
            {
                if (SqlCon.State == ConnectionState.Closed)
                    SqlCon.Open();
                using (SqlCommand cmddel = new SqlCommand(strDropSQL, SqlCon))
                {
                    cmddel.CommandType = CommandType.Text;
                    ErrorData = Convert.ToString(cmddel.ExecuteScalar());
                    cmddel.Dispose();
                    SqlCon.Dispose();
                    SqlCon.Close();
                }
            }

            return ErrorData;
        }


        /// <summary>
        /// Turns the comma-separated AzureManagedSQLDB_Name value of the job into a one-column
        /// DataTable, one row per piece. If several rows match, the loop keeps only the last value.
        /// With no row, or a NULL value, the empty string splits into one empty entry, which the
        /// caller skips by its length test. Spaces after commas are kept, so "a, b" yields "a" and
        /// " b".
        /// </summary>
        static DataTable GetDBNamesToDropCreate_Ex_Ev_InDataTable(string JobID)
        {

            string strSQL = "SELECT  [AzureManagedSQLDB_Name]   FROM [AlertMe] with(nolock) where JobID =  @JobID ";

            string xmlstr = "";


            using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                if (conn.State == ConnectionState.Closed)
                    conn.Open();

                SqlCommand cmd = new SqlCommand(strSQL, conn);
                cmd.Parameters.AddWithValue("@JobID", JobID);

                cmd.CommandType = CommandType.Text;
                SqlDataReader dr = cmd.ExecuteReader();

                if (dr.HasRows)
                {
                    while (dr.Read())
                    {

                        xmlstr = dr[0].ToString();
                    }

                    dr.Close();
                    dr.Dispose();
                }


                string[] cSplit = xmlstr.Split(',');

                DataTable dt = new DataTable();
                dt.Columns.Add("DBName", typeof(string));

                for (int i = 0; i < cSplit.Length; i++)
                {
                    dt.Rows.Add(cSplit[i]);
                }

                conn.Close();
                conn.Dispose();

                return dt;
            }
        }


        protected void GridViewServerHealth_SelectedIndexChanged(object sender, EventArgs e)
        {

        }


        protected void GridView1_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Keeps the current server filter while paging; the grid has to be rebound after PageIndex
        /// is set for the new page to appear.
        /// </summary>
        protected void GridView1_PageIndexChanging(object sender, GridViewPageEventArgs e)
        {
            GridView1.PageIndex = e.NewPageIndex;
            BindGrid(ViewState["ServerFilterForMaintJobs"].ToString());
        }


        /// <summary>
        /// Refreshes all three grids on each timer postback, with the job grid using the stored
        /// server filter.
        /// </summary>
        protected void TimerRefreshDashboardGrid_Tick(object sender, EventArgs e)
        {
            try
            {

                BindGrid(ViewState["ServerFilterForMaintJobs"].ToString());
                AlertBindGrid();
                GetSomeData("exec usp_get_top_servers_Overall_dashboard 'AUDIT_JOB_LIST' ", "GridView_AudiJobList");
                //--------------- ends update 3rd row
            }
            catch (Exception ex)
            {
                string msgs = new JavaScriptSerializer().Serialize(ex.Message.ToString());
                string script = string.Format("alert({0});", msgs);
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
            }
        }

        /// <summary>
        /// Takes the selected item's value, doubles every single quote and wraps it in quotes,
        /// producing the SQL literal BindGrid expects. Example: srv'1 becomes 'srv''1'. Choosing "-
        /// ALL SERVER" yields "'- ALL SERVER'", which equals the sentinel. A DropDownList allows
        /// one selection, so the loop assigns once.
        /// </summary>
        protected void DropDownList_ServersList_SelectedIndexChanged(object sender, EventArgs e)
        {
            foreach (ListItem li in DropDownList_ServersList.Items)
            {
                if (li.Selected)
                {
                    ViewState["ServerFilterForMaintJobs"] = "'" + li.Value.Replace("'", "''") + "'";
                }
            }

            BindGrid(ViewState["ServerFilterForMaintJobs"].ToString());
            // Sets the hidden field so the page shows the maintenance jobs tab after the postback.
            hidTAB.Value = "#Maintenance_Jobs";
        }

        /// <summary>
        /// Redirects to the page itself, so the next request is a fresh GET and Page_Load runs its
        /// first-load branch again, resetting the server filter to all servers.
        /// </summary>
        protected void Timer_PageRefresh_Tick(object sender, EventArgs e)
        {
            Response.Redirect("DashBoard_Monitored_JobList.aspx");
        }

    }
}
