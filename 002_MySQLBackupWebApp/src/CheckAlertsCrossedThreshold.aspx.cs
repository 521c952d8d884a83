/*
 * Drives a page that reports alert activity for monitored SQL Server jobs: the first load fills a
 * server drop-down from the planner database, and the submit handler checks the chosen date range,
 * stores it in ViewState and builds the header text for the report panel. The two grid fillers run
 * either a "last N days" query or a custom-date query, depending on the same "Custom Date"
 * selector value. AddFilterParameters supplies the matching SQL parameters and reads the custom
 * dates from the ViewState keys "StDt" and "EdDt" that the submit handler writes. Every query
 * opens its own connection from the "SQLPlanner_Compact_DB" connection string.
 */
using System;
using System.Data;
using System.Configuration;
using System.Web.UI;
using System.Web;
using System.Data.SqlClient;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.Services;
using System.Web.Services.Description;
using Microsoft.Reporting.WebForms;

namespace MySQLBackupWebApp
{
    public partial class CheckAlertsCrossedThreshold : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // Runs only on the first request, so a postback keeps the user's drop-down selection
            // and the dates saved in ViewState. Both report viewers start hidden, and a failure
            // while listing servers is swallowed, which leaves an empty drop-down.
            if (!IsPostBack)
            {
                ReportViewerNo_Of_Connection_Count.Visible = false;
                ReportViewerNo_Of_Connection_Count_Srvr_Level.Visible = false;

                ViewState["StDt"] = "";
                ViewState["EdDt"] = "";

                try
                {
                    get_AlertServer_List();
                }
                catch (Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// Lists alert jobs of JobType 8 that are not deleted and have a data-pull schedule, oldest
        /// first, and binds them to the drop-down. Each item shows "address | job name" and carries
        /// the JobID as its value. Returns the first JobID, or "" on any error. If the query
        /// returns no rows, Rows[0] throws after the bind, so the result is "" with an empty list.
        /// </summary>
        public string get_AlertServer_List()
        {
            string jobid = "";
            string connectionString111 = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            try
            {
                using (SqlConnection conn = new SqlConnection(connectionString111))
                {
                    if (conn.State == ConnectionState.Closed)
                    {
                        conn.Open();
                    }
                    using (SqlDataAdapter da = new SqlDataAdapter(@"select J.[JobID],J.[JobName] AlertJobName,A.[ServerAddress]+' | '+isnull(J.[JobName],'') ServerAddress,s.[Sch_Description]+ ': '+ s.[Frequency]+' Minute' from [AlertMe] A  with(nolock)  
inner join [JobMaster] J  with(nolock)  on A.JobID = J.JobID
inner join [ScheduleDetailMaster] S  with(nolock) on A.JobID = S.JobID
where J.[JobType] = 8 and J.IsDeleted = 0 and S.IsDataPullType = 1
Order by J.CreateDate Asc", conn))
                    {
                        DataSet ds = new DataSet();
                        da.Fill(ds);
                        if (ds.Tables.Count > 0)
                        {
                            DropDownListAlertServer.DataSource = ds.Tables[0];
                            DropDownListAlertServer.DataTextField = "ServerAddress";
                            DropDownListAlertServer.DataValueField = "JobID";
                            DropDownListAlertServer.DataBind();

                            jobid = ds.Tables[0].Rows[0]["JobID"].ToString();

                        }
                    }
                    conn.Close();
                    conn.Dispose();
                }
                return jobid;
            }
            catch (Exception ex)
            {
                jobid = "";
                return jobid;
            }
        }//get_AlertServer_List

        /// <summary>
        /// Makes the report panel and viewers visible before validating anything, so they stay
        /// shown even when the input is rejected.
        /// </summary>
        protected void ButtonAlertReportSubmit_Click(object sender, EventArgs e)
        {
            Panel_Show_Server_AnalyticReport.Visible = true;
            ViewState["SinceLastNDayParameter"] = "";
            ReportViewerNo_Of_Connection_Count.Visible = true;
            ReportViewerNo_Of_Connection_Count_Srvr_Level.Visible = true;

            try
            {
                // The start date is widened to midnight and the end date to 23:59:59.000, so a
                // single-day range covers the whole day. Convert.ToDateTime is only a validity
                // check; the strings, not the parsed values, go into ViewState.
                string StartDate = TextBoxStartDate.Text.ToString() + " 00:00:00.000";
                // Convert.ToDateTime throws on an empty or unparseable text box; this happens inside
                // the try block, so the exception is turned into a browser alert.
                DateTime excep = Convert.ToDateTime(StartDate);
                ViewState["StDt"] = StartDate.ToString();

                string EndDate = TextBoxEndDate.Text.ToString() + " 23:59:59.000";
                DateTime excep1 = Convert.ToDateTime(EndDate);
                ViewState["EdDt"] = EndDate.ToString();

                string J = DropDownListAlertServer.SelectedValue.ToString();

                // Its return value is not used here.
                Get_SQL_Hosted_OSType(J);
                // Read from the raw posted form rather than from a server control. If the field is
                // missing, the value is null and ToString below throws, so the user sees the alert
                // from the catch block.
                string DashboardSinceLastNDay = Request.Form["DropDownListDashboardSinceLastNDay"];

                if (DashboardSinceLastNDay == "Custom Date")
                {
                    ViewState["SinceLastNDayParameter"] = "Report is displayed for Server - " + DropDownListAlertServer.SelectedItem.Text.ToString() + ", from  : " + ViewState["StDt"].ToString() + " to : " + ViewState["EdDt"].ToString() + "";
                }
                else
                {
                    ViewState["SinceLastNDayParameter"] = "Report is displayed for Server - " + DropDownListAlertServer.SelectedItem.Text.ToString() + ", Since last " + DashboardSinceLastNDay.ToString() + " days.";
                }

                // HtmlEncode is needed because the text includes user-entered dates and a
                // database-sourced server name.
                Label8.Text = HttpUtility.HtmlEncode(ViewState["SinceLastNDayParameter"].ToString());
            }
            catch (Exception ex)
            {
                // Serializing the message produces a quoted JavaScript string literal with escaped
                // quotes and newlines, so any exception text can be embedded in alert(...) as is.
                string sJSONResponse1 = (new System.Web.Script.Serialization.JavaScriptSerializer()).Serialize(ex.Message.ToString());
                string script = $"alert({sJSONResponse1});";
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
            }
        }

        private void GridPopulateForServerConnectionHeartBeat(string JobID, string sinceLastHowManyDay)
        {
            string query = @" SELECT TOP 2000 [ServerAddress]
      ,case when [ServerConnected] = '0' then 'Server Not Reachable.' else 'Connected Successfully.' end [ServerConnected]
      ,[Descriptions]
      ,[CreateDateTime]
   FROM  [Alert_SQL_Server_Connectivity] c inner join [AlertMe] a on c.jobid = a.jobid 
  where cast(c.CreateDateTime as date) >= dateadd(day, -cast(@Days as int), cast(getdate() as date))  and c.JobID = @JobID order by [ServerConnected] desc,CreateDateTime desc";

            // The custom query compares dates only, so both the start and end days are inclusive
            // regardless of the times stored in ViewState.
            if (sinceLastHowManyDay == "Custom Date")
            {
                query = @" SELECT TOP 2000 [ServerAddress]
      ,case when [ServerConnected] = '0' then 'Server Not Reachable.' else 'Connection Successful.' end [ServerConnected]
      ,[Descriptions]
      ,[CreateDateTime]
   FROM  [Alert_SQL_Server_Connectivity] c inner join [AlertMe] a on c.jobid = a.jobid 
  where cast(c.CreateDateTime as date) >=  @StartDate and cast(C.[CreateDateTime]  as date) <= @EndDate  and c.JobID = @JobID order by [ServerConnected] desc,CreateDateTime desc";
            }

            string connectionString111 = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            using (SqlConnection conn = new SqlConnection(connectionString111))
            {
                if (conn.State == ConnectionState.Closed)
                {
                    conn.Open();
                }
                SqlCommand cmd = new SqlCommand();
                cmd.CommandText = query;
                cmd.Connection = conn;
                // Must run after the query text is chosen, because the parameters it adds (@Days,
                // or @StartDate and @EndDate) have to match the selected query.
                AddFilterParameters(cmd, JobID, sinceLastHowManyDay);

                using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                {
                    DataSet ds = new DataSet();
                    da.Fill(ds);
                    if (ds.Tables.Count > 0)
                    {
                        GridViewServerConnectivity.DataSource = ds.Tables[0];
                        GridViewServerConnectivity.DataBind();
                    }
                }
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
            }
        }

        /// <summary>
        /// Returns the union of two sets of at most 1000 rows each: error-log lines with four
        /// routine message patterns excluded, and lines containing a double-quoted "RESOLVING...".
        /// UNION drops rows that appear in both sets, and the result is ordered newest first.
        /// </summary>
        private void GridPopulateSQLServerFilteredErrorLog(string JobID, string sinceLastHowManyDay)
        {
            string query = @"SELECT * FROM (SELECT distinct top 1000 ServerAddress, LogDate,cast(Descriptions as nvarchar(max)) Descriptions FROM [Alert_SQL_Error_Log] e  with(nolock) 
inner join [dbo].[AlertMe] a  with(nolock) on e.JobID = a.JobID 
where cast(LogDate as date) >= dateadd(day, -cast(@Days as int), cast(getdate() as date)) and e.JobID = @JobID 
and Descriptions not like '%found 0 errors and repaired 0 errors%'
and Descriptions not like '%This is an informational message only%'
  and Descriptions not like 'Logging SQL Server messages in file%' 
 and Descriptions not like 'Registry startup parameters%'  
order by LogDate desc) e1
union 
select * from (select distinct top 1000 ServerAddress, LogDate,cast(Descriptions as nvarchar(max)) Descriptions FROM
[Alert_SQL_Error_Log] e with(nolock)
inner join [dbo].[AlertMe] a with(nolock) on e.JobID = a.JobID 
where cast(LogDate as date) >= dateadd(day, -cast(@Days as int), cast(getdate() as date)) and e.JobID = @JobID and Descriptions like '%" + "\"" + "RESOLVING%" + "\"" + "' " + @" order by LogDate desc) e2 order by LogDate desc";

            // The same two-part union, filtered by the inclusive custom date range instead of a
            // day count.
            if (sinceLastHowManyDay == "Custom Date")
            {
                query = @"SELECT * FROM (SELECT distinct top 1000 ServerAddress, LogDate,cast(Descriptions as nvarchar(max)) Descriptions 
 FROM [Alert_SQL_Error_Log] e  with(nolock) 
inner join [dbo].[AlertMe] a  with(nolock) on e.JobID = a.JobID 
where cast(LogDate as date) >= @StartDate and cast(LogDate  as date) <= @EndDate  and e.JobID = @JobID 
and Descriptions not like '%found 0 errors and repaired 0 errors%'
and Descriptions not like '%This is an informational message only%'
  and Descriptions not like 'Logging SQL Server messages in file%' 
 and Descriptions not like 'Registry startup parameters%'  
order by LogDate desc) e1
union 
select * from (select distinct top 1000 ServerAddress, LogDate,cast(Descriptions as nvarchar(max)) Descriptions FROM
[Alert_SQL_Error_Log] e with(nolock)
inner join [dbo].[AlertMe] a with(nolock) on e.JobID = a.JobID 
where cast(LogDate as date) >= @StartDate and cast(LogDate  as date) <= @EndDate and e.JobID = @JobID and Descriptions like '%" + "\"" + "RESOLVING%" + "\"" + "' " + @" order by LogDate desc) e2 order by LogDate desc";
            }

            string connectionString111 = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            using (SqlConnection conn = new SqlConnection(connectionString111))
            {
                if (conn.State == ConnectionState.Closed)
                {
                    conn.Open();
                }
                SqlCommand cmd = new SqlCommand();
                cmd.CommandText = query;
                cmd.Connection = conn;
                AddFilterParameters(cmd, JobID, sinceLastHowManyDay);

                using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                {
                    DataSet ds = new DataSet();
                    da.Fill(ds);
                    if (ds.Tables.Count > 0)
                    {
                        GridViewSQLServerFilteredErrorLog.DataSource = ds.Tables[0];
                        GridViewSQLServerFilteredErrorLog.DataBind();
                    }
                }
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
            }
        }

        private void AddFilterParameters(SqlCommand cmd, string JobID, string sinceLastHowManyDay)
        {
            cmd.Parameters.AddWithValue("@JobID", (object)JobID ?? DBNull.Value);
            if (sinceLastHowManyDay == "Custom Date")
            {
                cmd.Parameters.AddWithValue("@StartDate", (object)ViewState["StDt"]?.ToString() ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@EndDate", (object)ViewState["EdDt"]?.ToString() ?? DBNull.Value);
            }
            else
            {
                cmd.Parameters.AddWithValue("@Days", (object)sinceLastHowManyDay ?? DBNull.Value);
            }
        }

        /// <summary>
        /// Returns the first column of the first matching AlertMe row as a string, or "0" when no
        /// row matches or any error occurs, including a null JobID.
        /// </summary>
        protected string Get_SQL_Hosted_OSType(string JobID)
        {

            string returnValue = "0";
            using (SqlConnection PageConnRemote = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                string InsertQuery = "select SQL_Hosted_OSType from AlertMe with(nolock) where JobID = @JobID ";
                try
                {
                    if (PageConnRemote.State == ConnectionState.Closed)
                    {
                        PageConnRemote.Open();
                    }
                    SqlCommand SelectCommand = new SqlCommand(InsertQuery, PageConnRemote);
                    SelectCommand.CommandType = CommandType.Text;
                    SelectCommand.Parameters.AddWithValue("@JobID", JobID.ToString());
                    SqlDataReader drPageConnRemote = SelectCommand.ExecuteReader();

                    if (drPageConnRemote.Read())
                    {
                        returnValue = (drPageConnRemote[0]).ToString();
                    }
                }
                catch (Exception e)
                {
                }
            }
            return returnValue;
        }

    }
}
