/*
 * Shows a SQL Server error-log report for one job, with every input taken from Session: job id,
 * range, hosting type, custom dates and database name. Page_Load chooses one of two panels based
 * on whether the hosting type is "SQL Database (ManagedDB)". The managed path fills a group grid
 * from usp_get_AzureSQL_DB_error_log_rpt in ERROR_LOG_CNT mode. The other path groups
 * Alert_SQL_Error_Log rows by the first 50 characters of the description. The range is either the
 * last N days or, when the range value is "Custom Date", Session["StDt"] to Session["EdDt"]. The
 * row-bound handler applies the same hosting-type test and, for each group row, loads its detail
 * rows through GetLogDetail into a nested grid inside that row.
 */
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
    public partial class SQL_Srvr_Err_Log_Rpt : System.Web.UI.Page
    {
        /// <summary>
        /// Reads the job, day range and hosting type from Session; any error, a missing key
        /// included, is caught and shown as an alert.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            string strMsg = "";
            try
            {
                // There is no postback check, so the grids are queried and bound again on every
                // request.
                GridPopulate_SQLServerErrorGroupByHeader(Session["Srvr_JobID"].ToString(), Session["Srvr_sinceLastHowManyDay"].ToString());
            }
            catch (Exception ex)
            {
                strMsg = strMsg + "Error while generating SQL Server Log Error Report - " + ex.Message.ToString() + System.Environment.NewLine;
                string script = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(strMsg);
                ScriptManager.RegisterClientScriptBlock(Page, this.Page.GetType(), "PageLoadErr", string.Format("alert({0});", script), true);
            }
        }

        #region "2nd ds region"

        private void GridPopulate_SQLServerErrorGroupByHeader(string JobID, string sinceLastHowManyDay)
        {
            string strSQL = "";
            //Query 1 of 4 -- SQL  Only ---
            if (Session["SQL_Hosted_OSType"].ToString() == "SQL Database (ManagedDB)")
            {
                // Only the panel for the current hosting type is visible, so just one of the two
                // grids is shown.
                Panel_Azure_ErrLog.Visible = true;
                Panel_OnPremise_ErrLog.Visible = false;

                //for sql azure, use usp_get_AzureSQL_DB_error_log_rpt
                strSQL = " declare @v_start_time datetime =  dateadd(day, -cast(@SinceLastNDay as int), cast(getutcdate() as date)) declare @v_end_time datetime = dateadd(day,2,getutcdate()) " +
                    "exec [usp_get_AzureSQL_DB_error_log_rpt]  @Rpt_Type='ERROR_LOG_CNT',@JobID = @JobID,@start_time = @v_start_time ,@end_time = @v_end_time,@database= @DatabaseName";

                // In the day-count text, "7" gives a start of UTC midnight seven days ago and an
                // end two days past the current UTC time. Custom mode passes the session dates
                // straight through. Parameters the chosen text never references are still added
                // but are not used by it.
                if (sinceLastHowManyDay.ToString() == "Custom Date")
                {
                    strSQL = "exec [usp_get_AzureSQL_DB_error_log_rpt]  @Rpt_Type='ERROR_LOG_CNT',@JobID = @JobID, @start_time = @StartDate , @end_time = @EndDate"
                            + ",@database= @DatabaseName";
                }

                string strconn = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
                using (SqlConnection objConn = new SqlConnection(strconn))
                {
                    if (objConn.State == ConnectionState.Closed)
                        objConn.Open();
                    SqlCommand objCmd = new SqlCommand();
                    objCmd.CommandText = strSQL;
                    objCmd.Connection = objConn;
                    objCmd.Parameters.AddWithValue("@SinceLastNDay", sinceLastHowManyDay);
                    objCmd.Parameters.AddWithValue("@JobID", JobID);
                    // A missing StDt or EdDt becomes an empty string instead of throwing.
                    // Session["_db_name_Err_Rpt"], however, must be present.
                    objCmd.Parameters.AddWithValue("@StartDate", Session["StDt"]?.ToString() ?? "");
                    objCmd.Parameters.AddWithValue("@EndDate", Session["EdDt"]?.ToString() ?? "");
                    objCmd.Parameters.AddWithValue("@DatabaseName", Session["_db_name_Err_Rpt"].ToString());

                    using (SqlDataAdapter da = new SqlDataAdapter(objCmd))
                    {
                        DataSet ds = new DataSet();
                        da.Fill(ds);
                        // Only the first result set is bound.
                        if (ds.Tables.Count > 0)
                        {
                            GridView_Azure_gvSQLErrGRP.DataSource = ds.Tables[0];
                            GridView_Azure_gvSQLErrGRP.DataBind();
                        }
                    }

                    objCmd.Dispose();
                    objConn.Close();
                    objConn.Dispose();
                }
            }//END - for sql-only IF CONDITION
            else
            {
                Panel_Azure_ErrLog.Visible = false;
                Panel_OnPremise_ErrLog.Visible = true;

                // Descriptions are cut to 50 characters, single quotes are removed, and "..." is
                // appended. Groups are formed on the cut text, so two entries sharing their first
                // 50 characters count as one group with Counts 2. Comparing the date part against
                // midnight N days ago means "1" covers yesterday and today.
                strSQL = "select replace((substring(Descriptions,1,50)),'''','')+'...' Descriptions,count(1) Counts from Alert_SQL_Error_Log with(nolock) " +
                      "  where cast(LogDate as date) >= dateadd(day, -cast(@SinceLastNDay as int), cast(getdate() as date))" +
                      "  and JobID = @JobID   group by (substring(Descriptions,1,50)) order by Counts desc";

                if (sinceLastHowManyDay.ToString() == "Custom Date")
                {
                    // Custom mode compares the full LogDate against the session date strings,
                    // inclusive at both ends, and does not remove single quotes from the display
                    // text.
                    strSQL = "select (substring(Descriptions,1,50))+'...' Descriptions,count(1) Counts from Alert_SQL_Error_Log with(nolock) " +
                          " where LogDate >= @StartDate and LogDate <= @EndDate " +
                          "and JobID = @JobID  group by (substring(Descriptions,1,50)) order by Counts desc";
                }

                string strconn = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
                using (SqlConnection objConn = new SqlConnection(strconn))
                {
                    if (objConn.State == ConnectionState.Closed)
                        objConn.Open();
                    SqlCommand objCmd = new SqlCommand();
                    objCmd.CommandText = strSQL;
                    objCmd.Connection = objConn;
                    objCmd.CommandTimeout = 600; //make it 10 mins.
                    objCmd.Parameters.AddWithValue("@SinceLastNDay", sinceLastHowManyDay);
                    objCmd.Parameters.AddWithValue("@JobID", JobID);
                    objCmd.Parameters.AddWithValue("@StartDate", Session["StDt"]?.ToString() ?? "");
                    objCmd.Parameters.AddWithValue("@EndDate", Session["EdDt"]?.ToString() ?? "");

                    using (SqlDataAdapter da = new SqlDataAdapter(objCmd))
                    {
                        DataSet ds = new DataSet();
                        da.SelectCommand.CommandTimeout = 600;
                        da.Fill(ds);
                        if (ds.Tables.Count > 0)
                        {
                            gvSQLErrGRP.DataSource = ds.Tables[0];
                            // DataBind raises RowDataBound for each row. Each call runs its own
                            // detail query, so the query count grows with the number of groups.
                            gvSQLErrGRP.DataBind();
                        }
                    }

                    objCmd.Dispose();
                    objConn.Close();
                    objConn.Dispose();
                }
            }
        }

        #endregion

        /// <summary>
        /// Fills the nested grid of each data row with detail rows for that row's group. Header and
        /// footer rows are skipped. The grid whose DataKeys are read is chosen by hosting type, not
        /// by sender. Any error is shown as an alert.
        /// </summary>
        protected void gvSQLErrGRP_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            try
            {
                string _sinceLastHowManyDay = Session["Srvr_sinceLastHowManyDay"].ToString();

                if (Session["SQL_Hosted_OSType"].ToString() == "SQL Database (ManagedDB)")
                {
                    //Query 3 of 4 -- (cloud, Azure SQL only ) -- ERRORLOG GROUP "REGION"

                    if (e.Row.RowType == DataControlRowType.DataRow)
                    {
                        // DataKeyNames in the markup must list the two keys in this order, because
                        // the first key goes to @DatabaseName and the second to @EventSubtypeDesc.
                        string strvarLogDetail_user_name = GridView_Azure_gvSQLErrGRP.DataKeys[e.Row.RowIndex].Values[0].ToString();
                        string strvarLogDetail_Descriptions = GridView_Azure_gvSQLErrGRP.DataKeys[e.Row.RowIndex].Values[1].ToString();

                        // If the nested grid is not found, the as-cast yields null and setting
                        // DataSource throws, which ends in the catch below.
                        GridView gvSubOfgvSQLErrGRP_AZ = e.Row.FindControl("GridView_AZ_SQLServerFilteredErrorLog") as GridView;

                        // Unlike the group query, custom mode here calls ToString on StDt and EdDt
                        // directly, so both keys must exist.
                        if (_sinceLastHowManyDay.ToString() == "Custom Date")
                        {
                            SqlCommand objDetailCmd = new SqlCommand(
                           " exec [usp_get_AzureSQL_DB_error_log_rpt] @Rpt_Type = 'ERROR_LOG_DETAIL',  @Jobid=@Jobid, @start_time=@StartDate , @end_time=@EndDate,@database=@DatabaseName ,@event_subtype_desc=@EventSubtypeDesc ");
                            objDetailCmd.Parameters.AddWithValue("@Jobid", Session["Srvr_JobID"].ToString());
                            objDetailCmd.Parameters.AddWithValue("@StartDate", Session["StDt"].ToString());
                            objDetailCmd.Parameters.AddWithValue("@EndDate", Session["EdDt"].ToString());
                            objDetailCmd.Parameters.AddWithValue("@DatabaseName", strvarLogDetail_user_name);
                            objDetailCmd.Parameters.AddWithValue("@EventSubtypeDesc", strvarLogDetail_Descriptions);

                            gvSubOfgvSQLErrGRP_AZ.DataSource = GetLogDetail(objDetailCmd);

                            gvSubOfgvSQLErrGRP_AZ.DataBind();
                        }
                        else
                        {
                            // The window is built the same way as in the managed group query, so
                            // the detail rows cover the same range as the group row they sit
                            // under.
                            SqlCommand objDetailCmd = new SqlCommand(
                           "declare @v_start_time datetime =  dateadd(day, -cast(@SinceLastNDay as int), cast(getutcdate() as date)) declare @v_end_time datetime = dateadd(day,2,getutcdate()) " +
                           "exec [usp_get_AzureSQL_DB_error_log_rpt]  @Rpt_Type='ERROR_LOG_DETAIL', @Jobid=@Jobid,@start_time = @v_start_time ,@end_time = @v_end_time, @database=@DatabaseName ,@event_subtype_desc=@EventSubtypeDesc ");
                            objDetailCmd.Parameters.AddWithValue("@SinceLastNDay", _sinceLastHowManyDay);
                            objDetailCmd.Parameters.AddWithValue("@Jobid", Session["Srvr_JobID"].ToString());
                            objDetailCmd.Parameters.AddWithValue("@DatabaseName", strvarLogDetail_user_name);
                            objDetailCmd.Parameters.AddWithValue("@EventSubtypeDesc", strvarLogDetail_Descriptions);

                            gvSubOfgvSQLErrGRP_AZ.DataSource = GetLogDetail(objDetailCmd);

                            gvSubOfgvSQLErrGRP_AZ.DataBind();
                        }
                        
                    }
                }  //End Query 3 of 4 -- (cloud, Azure SQL only ) -- ERRORLOG GROUP "REGION"             
                else
                {
                    //Query 3 of 4 -- (OnPremise, ManagedInstance only ) -- ERRORLOG GROUP "REGION"
                    if (e.Row.RowType == DataControlRowType.DataRow)
                    {
                        // Single quotes are stripped from the first key value before it is passed
                        // as @Desc.
                        string strerrSinceDesceriptions = gvSQLErrGRP.DataKeys[e.Row.RowIndex].Values[0].ToString().Replace("'", "");

                        GridView gvSubOfErrSinceDesc = e.Row.FindControl("GridViewSQLServerFilteredErrorLog") as GridView;
                        // Both the day count and the date range are passed, so the stored
                        // procedure receives either kind of range.
                        SqlCommand objDetailCmd = new SqlCommand(" exec usp_get_sql_log_err_detail @Jobid=@Jobid, @SinceLastNday=@SinceLastNday , @StartDate=@StartDate , @ToDate=@ToDate,@Desc=@Desc ");
                        objDetailCmd.Parameters.AddWithValue("@Jobid", Session["Srvr_JobID"].ToString());
                        objDetailCmd.Parameters.AddWithValue("@SinceLastNday", Session["Srvr_sinceLastHowManyDay"].ToString());
                        objDetailCmd.Parameters.AddWithValue("@StartDate", Session["StDt"]?.ToString() ?? "");
                        objDetailCmd.Parameters.AddWithValue("@ToDate", Session["EdDt"]?.ToString() ?? "");
                        objDetailCmd.Parameters.AddWithValue("@Desc", strerrSinceDesceriptions);
                        gvSubOfErrSinceDesc.DataSource = GetLogDetail(objDetailCmd);

                        gvSubOfErrSinceDesc.DataBind();
                    }
                }
            }
            catch (Exception ex)
            {
                string script = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(ex.Message.ToString());
                string str = string.Format("alert({0});", script);

                ScriptManager.RegisterClientScriptBlock(Page, this.Page.GetType(), "", str, true);
            }
        }

        /// <summary>
        /// Takes ownership of the command and disposes it when done. The command arrives without a
        /// connection and gets a new one here with a 600-second timeout. Fill opens and closes that
        /// connection itself, since it is closed when Fill starts. The table is returned even when
        /// it has no rows.
        /// </summary>
        private DataTable GetLogDetail(SqlCommand objCmd)
        {
            string strconn = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            using (SqlConnection objConn = new SqlConnection(strconn))
            using (objCmd)
            {
                objCmd.Connection = objConn;
                objCmd.CommandTimeout = 600;
                DataTable dt = new DataTable();
                using (SqlDataAdapter da = new SqlDataAdapter(objCmd))
                {
                    da.Fill(dt);
                }
                return dt;
            }
        }

    }
}
