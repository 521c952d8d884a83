/*
 * Shows the database requests executing at the moment, together with a chart of per-server CPU
 * usage. TimerLoadData does all the work. It first fills the CPU chart synchronously through
 * usp_get_top_servers_Overall_dashboard for the user ID in session. It then awaits GetSomeData,
 * which runs the DMV query in a thread-pool task via GetDataSetAsync and binds the first result
 * table to GV_LiveMonitor. Page_Load loads nothing, so both controls stay empty until that handler
 * runs.
 */
using Microsoft.Reporting.WebForms;
using System;
using System.Threading.Tasks;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;
using System.Configuration;
using System.Data.SqlClient;
using System.Net.NetworkInformation;
using System.Web.Script.Serialization;

namespace MySQLBackupWebApp
{
    public partial class LiveMonitor : System.Web.UI.Page
    {
        protected async void Page_Load(object sender, EventArgs e)
        {
        }


        /// <summary>
        /// Binds Tables[0]; a SELECT yields a table even when no rows match, so an idle server
        /// gives an empty grid rather than an error.
        /// </summary>
        private async Task GetSomeData(string sql)
        {
            string sqlPlannerCompact = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            DataSet ds = await GetDataSetAsync(sqlPlannerCompact, sql);

            GV_LiveMonitor.DataSource = ds.Tables[0];
            GV_LiveMonitor.DataBind();

        }
        /// <summary>
        /// Wraps the blocking Fill in Task.Run so it runs on a thread-pool thread. The connection
        /// and adapter are created and disposed inside the task, and Fill opens and closes the
        /// connection itself. Any parameters are attached to the select command; a null array,
        /// possible only when null is passed explicitly, is skipped.
        /// </summary>
        public Task<DataSet> GetDataSetAsync(string sConnectionString, string sSQL, params SqlParameter[] parameters)
        {
            return Task.Run(() =>
            {
                using (var myConn = new SqlConnection(sConnectionString))
                {
                    using (var da = new SqlDataAdapter(sSQL, myConn))
                    {
                        da.SelectCommand.CommandType = CommandType.Text;
                        if (parameters != null)
                        {
                            da.SelectCommand.Parameters.AddRange(parameters);
                        }
                        DataSet ds = new DataSet();
                        da.Fill(ds);
                        return ds;
                    }
                }
            });
        }

        /// <summary>
        /// A missing Session["_APP_User_ID"] makes ToString throw before anything loads; that
        /// error, like any query failure, ends in the alert below.
        /// </summary>
        protected async void TimerLoadData(object sender, EventArgs e)
        {
            try {
                // The chart is refreshed first and synchronously; if it throws, the grid query
                // below is skipped.
                Chart_Get_AllSrvr_Overall_CPU_Usage_Minute_basis(Session["_APP_User_ID"].ToString());

                // For each session with a running request, returns waits, I/O counters, login and
                // host, the statement text and the plan; OUTER APPLY keeps requests that have no
                // cached plan. Statement offsets are byte positions in Unicode text, so offsets 20
                // and 60 give characters 11 to 31, and an end offset of -1 means the end of the
                // batch. An elapsed time of 90,061,000 ms prints as 1d 01:01:01. Through the OR,
                // other sessions always pass the filter; this connection's own request stays only
                // if its wait type is set and does not start with SP_SERVER_DIAGNOSTICS.
                string sql1 = string.Format(@"SELECT s.session_id,
	                                                                                db_name(s.database_id) db_names
	                                                                                , r.STATUS
	                                                                                ,r.blocking_session_id AS 'blocked_by'
	                                                                                ,r.wait_type 
	                                                                                ,r.wait_resource
	                                                                                ,CONVERT(VARCHAR, DATEADD(ms, r.wait_time, 0), 8) AS 'wait_time'
	                                                                                ,r.cpu_time
	                                                                                ,r.logical_reads
	                                                                                ,r.reads
	                                                                                ,r.writes
	                                                                                ,CONVERT(varchar, (r.total_elapsed_time / 1000 / 86400)) + 'd ' + 
		                                                                                CONVERT(VARCHAR, DATEADD(ms, r.total_elapsed_time, 0), 8) 
		                                                                                AS 'elapsed_time' 
	                                                                                ,CAST((
					                                                                                '<?query --  ' + CHAR(13) + CHAR(13) + Substring(st.TEXT, (r.statement_start_offset / 2) + 1, (
									                                                                                (
										                                                                                CASE r.statement_end_offset
											                                                                                WHEN - 1
												                                                                                THEN Datalength(st.TEXT)
											                                                                                ELSE r.statement_end_offset
											                                                                                END - r.statement_start_offset
										                                                                                ) / 2
									                                                                                ) + 1) + CHAR(13) + CHAR(13) + '--?>'
				                                                                                ) AS XML) AS 'query_text'
	                                                                                ,COALESCE(QUOTENAME(DB_NAME(st.dbid)) + N'.' + QUOTENAME(OBJECT_SCHEMA_NAME(st.objectid, st.dbid)) + N'.' +
		                                                                                QUOTENAME(OBJECT_NAME(st.objectid, st.dbid)), '') AS 'stored_proc'
	                                                                                ,qp.query_plan AS 'xml_plan'
                                                                                    , r.command
	                                                                                ,s.login_name
	                                                                                ,s.host_name
	                                                                                ,s.program_name
	                                                                                ,s.host_process_id
	                                                                                ,s.last_request_end_time
	                                                                                ,s.login_time
	                                                                                ,r.open_transaction_count
                                                                                FROM sys.dm_exec_sessions AS s
                                                                                INNER JOIN sys.dm_exec_requests AS r
	                                                                                ON r.session_id = s.session_id
                                                                                CROSS APPLY sys.dm_exec_sql_text(r.sql_handle) AS st
                                                                                OUTER APPLY sys.dm_exec_query_plan(r.plan_handle) AS qp
                                                                                WHERE r.wait_type NOT LIKE 'SP_SERVER_DIAGNOSTICS%'
	                                                                                OR r.session_id != @@SPID
                                                                                ORDER BY r.cpu_time DESC
	                                                                                , r.STATUS
	                                                                                ,r.blocking_session_id
	                                                                                ,s.session_id
                                                                                ");

                
                // Binding happens only after the task completes; an exception from the task
                // surfaces at this await and reaches the catch below.
                await GetSomeData(sql1);
            }
            catch (Exception ex)
            {
                var message = new JavaScriptSerializer().Serialize(ex.Message.ToString());
                string script = $"alert({message});";
                ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);
            }
        }
        
        // 1 Overall CPU usage minute wise

            private void Chart_Get_AllSrvr_Overall_CPU_Usage_Minute_basis(string _APP_User_ID)
        {
            // Calls usp_get_top_servers_Overall_dashboard with 'CPU', the user ID and 1. The user
            // ID is spliced unquoted, so a user ID of 42 gives exec
            // [usp_get_top_servers_Overall_dashboard] 'CPU',42,1, and the value must be numeric
            // text for the call to parse.
            string connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                if (connection.State == ConnectionState.Closed)
                {
                    connection.Open();
                }



                    string sql1 = @"exec [usp_get_top_servers_Overall_dashboard] 'CPU'," + _APP_User_ID.ToString() + ",1 " ;
                   

                ReportViewer_Dashboard_Srvr_Overall_CPU_Usage.LocalReport.Refresh();
                ReportViewer_Dashboard_Srvr_Overall_CPU_Usage.ProcessingMode = Microsoft.Reporting.WebForms.ProcessingMode.Local;
                // With AsyncRendering on, the viewer renders the report asynchronously after the
                // page itself has loaded.
                ReportViewer_Dashboard_Srvr_Overall_CPU_Usage.AsyncRendering = true;
                ReportViewer_Dashboard_Srvr_Overall_CPU_Usage.LocalReport.ReportPath = Server.MapPath("~/Reports/Rpt_Dashboard_Srvr_Overall_CPU_Usage.rdlc");

                DataSetAlertReports ds = new DataSetAlertReports();
                SqlDataAdapter da1 = new SqlDataAdapter( sql1, connectionString);
                // 180 seconds is three minutes.
                da1.SelectCommand.CommandTimeout = 180; //60sec = 1 min        
                da1.Fill(ds, "tbl_Overall_TopSrvr_CPU");

                connection.Dispose();
                connection.Close();


                // The source name must match the dataset name in the RDLC; clearing first keeps
                // sources from earlier ticks from piling up.
                ReportDataSource datasource11 = new ReportDataSource("DataSetAlertReports", ds.Tables["tbl_Overall_TopSrvr_CPU"]);
                ReportViewer_Dashboard_Srvr_Overall_CPU_Usage.LocalReport.DataSources.Clear();
                ReportViewer_Dashboard_Srvr_Overall_CPU_Usage.LocalReport.DataSources.Add(datasource11);





                if (connection.State == ConnectionState.Open)
                {
                    connection.Dispose();
                    connection.Close();
                }
            }


        }
    }
}
