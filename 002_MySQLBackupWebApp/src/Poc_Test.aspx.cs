/*
 * Lists every alert job of type 8 that is not deleted and has a data-pull schedule, and binds the
 * list to dlAlertJobs on every request, postbacks included. Each row shows the server address with
 * the job name, the monitoring frequency, the latest connectivity check today and a notification
 * count that defaults to '0'. A first query counts the distinct jobs with connectivity rows from
 * the last two days, and that count becomes the TOP limit of the connectivity subquery in the
 * second query.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.UI;

namespace MySQLBackupWebApp
{
    public partial class POC_Test : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            AlertBindGrid();
        }

        private void AlertBindGrid()
        {
            string strconn = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;


            string strRecords = "";
            using (SqlConnection objConn = new SqlConnection(strconn))
            {
                if (objConn.State == ConnectionState.Closed)
                    objConn.Open();

                // getdate()-2 subtracts two days from the current datetime. The count comes back
                // as digits and is pasted into the next query as its TOP value. For example, 5
                // jobs gives "select top 5 ...", while 0 gives TOP 0, so no row gets a LastCheck
                // or ServerConnected value.
                using (SqlCommand obj_command = new SqlCommand("select count(*) cnt from (select  distinct jobid  from  [Alert_SQL_Server_Connectivity] with(nolock)  where CreateDateTime > getdate()-2 ) a", objConn))
                {
                    obj_command.CommandType = CommandType.Text;
                    strRecords = obj_command.ExecuteScalar().ToString();
                }

                // The connectivity subquery matches today by the date part, keeps the latest check
                // per job, and jobs with no check today still appear through the outer join.
                using (SqlDataAdapter da = new SqlDataAdapter("select J.[JobID],J.[JobName] AlertJobName,A.[ServerAddress]+' | '+ J.[JobName] ServerAddress, 'Monitoring at every : '+ s.[Frequency]+' Minute' Frequency ,C.[CreateDateTime] LastCheck, CASE WHEN found.cnt IS NULL THEN '0' ELSE found.cnt END cnt,C.ServerConnected  from [AlertMe] A  with(nolock) inner join [JobMaster] J  with(nolock) on A.JobID = J.JobID inner join [ScheduleDetailMaster] S  with(nolock) on A.JobID = S.JobID left  outer join (select top " + strRecords + " JobID,max(CreateDateTime) CreateDateTime,max(cast(ServerConnected as int)) as ServerConnected  from [Alert_SQL_Server_Connectivity]  with(nolock) where cast(CreateDateTime as date) = cast(getdate() as date) group by JobID order by CreateDateTime desc)  c   on c.jobID = j.JobID  left join  (select JobID,Notification_msg as cnt from v_Alert_Notification_Count  with(nolock) ) found on A.JobID = found.JobID   where J.[JobType] = 8 and  J.IsDeleted = 0 and S.IsDataPullType = 1 Order by J.CreateDate Asc, C.[CreateDateTime] desc ", objConn))
                {
                    DataSet ds = new DataSet();
                    da.Fill(ds);

                    // When the query returns no rows, dlAlertJobs is not bound at all.
                    if (ds.Tables.Count > 0)
                    {
                        if(ds.Tables[0].Rows.Count > 0)
                        {
                            dlAlertJobs.DataSource = ds.Tables[0];
                            dlAlertJobs.DataBind();
                        }
                        
                    }
                }

                objConn.Close();
                objConn.Dispose();
            }
        }
    }
}
