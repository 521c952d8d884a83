/*
 * Shows live CPU and memory usage charts for monitored servers the user may access. The first
 * request stores a new GUID in Session["WatchLiveSessionID"] and fills the server list box. Submit
 * joins the selected job ids, records a request under that GUID through
 * usp_insert_Watch_LiveReport_Request, then fills two local RDLC report viewers from
 * usp_get_Live_Server_resource_Usage using the same GUID. Each timer tick runs only the two chart
 * queries again, so changing the server selection requires another Submit.
 */
using Microsoft.Reporting.WebForms;
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace MySQLBackupWebApp
{
    public partial class WatchLiveResourceUsage_Rpt : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                // Each non-postback load gets a new id. The charts query by this id, and only
                // Submit records a request under it.
                Session["WatchLiveSessionID"] = Guid.NewGuid();

                get_AlertServer_List();
            }
        }

        #region "COMMON END"

        protected void ButtonWatchLiveReportSubmit_Click(object sender, EventArgs e)
        {

            ReportViewer_Dashboard_Srvr_Overall_CPU_Usage.Visible = true;
            ReportViewer_Live_Memory_Usage.Visible = true;


            // The window value is read from the raw posted form field by name and is null if the
            // field was not posted. It is passed on as the request's time window.
            string strfromLastNDays = Request.Form["DropDownListDashboardSinceLastNDay"];

            string strjobids_to_refresh = "";

            try
            {
                foreach (ListItem li in DropDownListAlertServer.Items)
                {
                    if (li.Selected)
                    {
                        // Each selected value is followed by "|||". For example, jobs 3 and 7 give
                        // "3|||7|||". With nothing selected the string is empty and is still
                        // recorded.
                        strjobids_to_refresh = strjobids_to_refresh + li.Value + "|||";
                    }
                }

                // This must run before the chart queries, because they read data by the same
                // session id.
                Create_LiveReportReqSessionID(Session["WatchLiveSessionID"].ToString(), strjobids_to_refresh.ToString(), strfromLastNDays, Session["User"].ToString());

                Chart_Get_AllSrvr_Overall_CPU_Usage_Minute_basis(Session["WatchLiveSessionID"].ToString());
                Chart_Get_AllSrvr_Overall_Memory_Usage_Minute_basis(Session["WatchLiveSessionID"].ToString());
                
            }
            catch (System.Exception err)
            {
                string script = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(err.Message.ToString());
                string str = string.Format("alert({0});", script);
                ScriptManager.RegisterClientScriptBlock(Page, this.Page.GetType(), "", str, true);
            }
        }

        #endregion

        #region "Section-B---> Server Dashboard Wise Alert"

        /// <summary>
        /// Runs the usage procedure in 'CPU' mode for the session id, fills the typed
        /// DataSetAlertReports table tbl_Overall_TopSrvr_CPU, and sets that table as the viewer's
        /// only data source. The adapter is built from the connection string, so it manages its own
        /// connection.
        /// </summary>
        private void Chart_Get_AllSrvr_Overall_CPU_Usage_Minute_basis(string Watch_APPSessionID)
        {
            string strConn = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            using (SqlConnection objConn = new SqlConnection(strConn))
            {
                if (objConn.State == ConnectionState.Closed)
                    objConn.Open();

                string strSQL = "exec [usp_get_Live_Server_resource_Usage] 'CPU', @Watch_APPSessionID";

                ReportViewer_Dashboard_Srvr_Overall_CPU_Usage.LocalReport.Refresh();
                ReportViewer_Dashboard_Srvr_Overall_CPU_Usage.ProcessingMode = ProcessingMode.Local;
                ReportViewer_Dashboard_Srvr_Overall_CPU_Usage.AsyncRendering = false; //Rendering was taking time

                // The report file path is resolved from the application root.
                ReportViewer_Dashboard_Srvr_Overall_CPU_Usage.LocalReport.ReportPath = Server.MapPath("~/Reports/Rpt_Dashboard_Srvr_Overall_CPU_Usage.rdlc");

                DataSetAlertReports ds = new DataSetAlertReports();
                SqlDataAdapter da = new SqlDataAdapter(strSQL, strConn);
                da.SelectCommand.Parameters.AddWithValue("@Watch_APPSessionID", Watch_APPSessionID);
                da.SelectCommand.CommandTimeout = 180;
                // The table name must match a table in the typed dataset, because the same name is
                // used below to hand the filled table to the report.
                da.Fill(ds, "tbl_Overall_TopSrvr_CPU");

                objConn.Dispose();
                objConn.Close();

                // The name "DataSetAlertReports" must match the dataset name in the .rdlc
                // definition, or the report finds no data.
                ReportDataSource rds = new ReportDataSource("DataSetAlertReports", ds.Tables["tbl_Overall_TopSrvr_CPU"]);

                // Clearing first means a timer refresh replaces the source instead of adding a
                // second one.
                ReportViewer_Dashboard_Srvr_Overall_CPU_Usage.LocalReport.DataSources.Clear();
                ReportViewer_Dashboard_Srvr_Overall_CPU_Usage.LocalReport.DataSources.Add(rds);

                if (objConn.State == ConnectionState.Open)
                {
                    objConn.Dispose();
                    objConn.Close();
                }
            }
        }

        /// <summary>
        /// The memory counterpart of the CPU chart: the same steps with 'MEMORY', the
        /// tbl_LIVE_RAM_USED table and the RAM report file.
        /// </summary>
        private void Chart_Get_AllSrvr_Overall_Memory_Usage_Minute_basis(string Watch_APPSessionID)
        {
            string strConn = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            using (SqlConnection objConn = new SqlConnection(strConn))
            {
                if (objConn.State == ConnectionState.Closed)
                    objConn.Open();

                string strSQL = "exec [usp_get_Live_Server_resource_Usage] 'MEMORY', @Watch_APPSessionID";

                ReportViewer_Live_Memory_Usage.LocalReport.Refresh();
                ReportViewer_Live_Memory_Usage.ProcessingMode = ProcessingMode.Local;
                ReportViewer_Live_Memory_Usage.AsyncRendering = false; //Rendering was taking time

                ReportViewer_Live_Memory_Usage.LocalReport.ReportPath = Server.MapPath("~/Reports/Rpt_RAM_Minute_Log.rdlc");

                DataSetAlertReports ds = new DataSetAlertReports();
                SqlDataAdapter da = new SqlDataAdapter(strSQL, strConn);
                da.SelectCommand.Parameters.AddWithValue("@Watch_APPSessionID", Watch_APPSessionID);
                da.SelectCommand.CommandTimeout = 180;
                da.Fill(ds, "tbl_LIVE_RAM_USED");

                objConn.Dispose();
                objConn.Close();

                ReportDataSource rds = new ReportDataSource("DataSetAlertReports", ds.Tables["tbl_LIVE_RAM_USED"]);

                ReportViewer_Live_Memory_Usage.LocalReport.DataSources.Clear();
                ReportViewer_Live_Memory_Usage.LocalReport.DataSources.Add(rds);

                if (objConn.State == ConnectionState.Open)
                {
                    objConn.Dispose();
                    objConn.Close();
                }
            }
        }

        /// <summary>
        /// Binds the list box to type-8 alert jobs that are not deleted, have data-pull schedules,
        /// and appear in udf_get_users_access_to_server for Session["_APP_User_ID"]. The text is
        /// the address, " | " and the job name (a null name becomes empty), and the value is the
        /// JobID. It returns the first JobID, or "" on any error. That includes an empty result,
        /// where Rows[0] throws after the empty bind, and a missing user id, where the list stays
        /// unbound.
        /// </summary>
        private string get_AlertServer_List()
        {
            string strFirstServerJobid = "";
            string strconn = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            try
            {

                using (SqlConnection objConn = new SqlConnection(strconn))
                {
                    if (objConn.State == ConnectionState.Closed)
                        objConn.Open();
                    using (SqlDataAdapter da = new SqlDataAdapter("select J.[JobID],J.[JobName] AlertJobName,A.[ServerAddress]+' | '+isnull(J.[JobName],'') ServerAddress,s.[Sch_Description]+ ': '+ s.[Frequency]+' Minute' from [AlertMe] A  with(nolock)  inner join [JobMaster] J  with(nolock)  on A.JobID = J.JobID inner join [ScheduleDetailMaster] S  with(nolock) on A.JobID = S.JobID where J.[JobType] = 8 and J.IsDeleted = 0 and S.IsDataPullType = 1 and A.JobID in (select jobid from udf_get_users_access_to_server(@APP_User_ID)) ", objConn))
                    {
                        da.SelectCommand.Parameters.AddWithValue("@APP_User_ID", Session["_APP_User_ID"].ToString());
                        DataSet ds = new DataSet();
                        da.Fill(ds);
                        if (ds.Tables.Count > 0)
                        {
                            DropDownListAlertServer.DataSource = ds.Tables[0];
                            DropDownListAlertServer.DataTextField = "ServerAddress";
                            DropDownListAlertServer.DataValueField = "JobID";
                            DropDownListAlertServer.DataBind();

                            strFirstServerJobid = ds.Tables[0].Rows[0]["JobID"].ToString();
                        }
                    }
                    objConn.Close();
                    objConn.Dispose();
                }

                return strFirstServerJobid;
            }
            catch (Exception ex)
            {
                strFirstServerJobid = "";
                return strFirstServerJobid;
            }
            
        }

        /// <summary>
        /// Records a live-report request. Errors become an alert and are not rethrown, so the
        /// caller goes on to render the charts anyway.
        /// </summary>
        private void Create_LiveReportReqSessionID(string Watch_APPSessionID, string Jobids, string FromLastN_Minutes, string UserLoginName)
        {
            string strconn = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            using (SqlConnection objConn = new SqlConnection(strconn))
            {
                if (objConn.State == ConnectionState.Closed)
                    objConn.Open();

                try
                {
                    // The procedure receives its arguments by position, in the order session id,
                    // job ids, window and user.
                    using (SqlCommand obj_command = new SqlCommand("exec usp_insert_Watch_LiveReport_Request @Watch_APPSessionID, @Jobids,@FromLastN_Minutes,@UserLoginName", objConn))
                    {
                        obj_command.Parameters.AddWithValue("@Watch_APPSessionID", Watch_APPSessionID);
                        obj_command.Parameters.AddWithValue("@Jobids", Jobids);
                        obj_command.Parameters.AddWithValue("@FromLastN_Minutes", FromLastN_Minutes);
                        obj_command.Parameters.AddWithValue("@UserLoginName", UserLoginName);

                        obj_command.CommandType = CommandType.Text;
                        obj_command.ExecuteNonQuery();
                        obj_command.Dispose();

                        objConn.Dispose();
                        objConn.Close();
                    }
                }

                catch (System.Exception err)
                {
                    string script = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(err.Message.ToString());
                    string str = string.Format("alert({0});", script);


                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", str, true);

                }
            }
           
        }

        #endregion

        /// <summary>
        /// Refreshes both charts for the stored session id without recording a new request. A
        /// missing session key or a query error is shown as an alert.
        /// </summary>
        protected void Timer_RefreshLiveData_Tick(object sender, EventArgs e)
        {
            ReportViewer_Dashboard_Srvr_Overall_CPU_Usage.Visible = true;
            ReportViewer_Live_Memory_Usage.Visible = true;

            try
            {
                Chart_Get_AllSrvr_Overall_CPU_Usage_Minute_basis(Session["WatchLiveSessionID"].ToString());
                Chart_Get_AllSrvr_Overall_Memory_Usage_Minute_basis(Session["WatchLiveSessionID"].ToString());

            }
            catch (System.Exception err)
            {
                string script = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(err.Message.ToString());
                string str = string.Format("alert({0});", script);
                ScriptManager.RegisterClientScriptBlock(Page, this.Page.GetType(), "", str, true);
            }
        }
    }
}
