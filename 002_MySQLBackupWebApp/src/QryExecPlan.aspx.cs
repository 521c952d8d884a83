/*
 * Serves a cached SQL Server execution plan as a .sqlplan download. The query string supplies the
 * database name, plan handle and three flags, and the session supplies the job id.
 * ExecuteNow.Fetch_Exec_Plan_Data answers with "NA", "DISABLED" or the plan text. The first two
 * set an explanatory label, and plan text is sent as an attachment. Any exception, such as a
 * missing query-string key, is shown as an alert.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using System.Web.UI;
using System.Web.UI.WebControls;



namespace MySQLBackupWebApp
{
    public partial class QryExecPlan : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                try
                {
                    
                    // The value is HTML-encoded before going into the label text; a missing
                    // _database_name key makes ToString throw into the catch.
                    Label_DB.Text = "Database - " + Server.HtmlEncode(Request.QueryString["_database_name"].ToString());

                    string _plan_handle = (Request.QueryString["plan_handle"]).ToString();

                    Label_Plan_Handle.Text = Server.HtmlEncode(_plan_handle);

                    string _IMPLICIT_CONVERSIONS_Found = Request.QueryString["IMPLICIT_CONVERSIONS_Found"].ToString();

                    // Each flag is normalised to exactly "True" or "False": anything other than
                    // the exact text True, including "true" or an empty value, becomes "False".
                    if (_IMPLICIT_CONVERSIONS_Found.ToString() != "True")
                    {
                        _IMPLICIT_CONVERSIONS_Found = "False";
                    }

                    string _INDEX_SCAN_Found = Request.QueryString["INDEX_SCAN_Found"].ToString();

                    if (_INDEX_SCAN_Found.ToString() != "True")
                    {
                        _INDEX_SCAN_Found = "False";
                    }

                    string _Missing_INDEX_Found = Request.QueryString["Missing_INDEX_Found"].ToString();

                    if (_Missing_INDEX_Found.ToString() != "True")
                    {
                        _Missing_INDEX_Found = "False";
                    }


                    // Session Srvr_JobID must be set, or ToString throws into the catch.
                    string result = ExecuteNow.Fetch_Exec_Plan_Data(_plan_handle, Request.QueryString["_database_name"].ToString(), Session["Srvr_JobID"].ToString(), _IMPLICIT_CONVERSIONS_Found.ToString(), _INDEX_SCAN_Found.ToString(), _Missing_INDEX_Found.ToString());

                    if (result.ToString() == "NA")
                    {
                        // The plan handle is HTML-encoded and shown after a 0x prefix, inside the
                        // lookup query that was used.
                        lblInfo.Text = "Information : Execution Plan was not found in SQL Server Cache or SQL Server may have evicted from the plan cache to free memory for newer cached items. " + Environment.NewLine + "SQL Query used to retrieve execution plan was -  select query_plan from sys.dm_exec_query_plan(CONVERT(VARBINARY(64), 0x" + Server.HtmlEncode(_plan_handle) + "))";
                    }
                    else if (result.ToString() == "DISABLED")
                    {
                        lblInfo.Text = "Information : Execution Plan was not configured to pull execution plan, to change this setting: Go to Server Monitoring job - Edit and Set Monitoring Query execution plan to YES and save.";
                    }
                    else
                    {
                        Export_ExecPlan(_plan_handle, Request.QueryString["_database_name"].ToString(), Session["Srvr_JobID"].ToString(), _IMPLICIT_CONVERSIONS_Found.ToString(), _INDEX_SCAN_Found.ToString(), _Missing_INDEX_Found.ToString());

                        lblInfo.Text = "Execution Plan Downloaded Successfully, please open it in SSMS.";
                    }

                    

                }
                catch (Exception ex)
                {
                    string message = new JavaScriptSerializer().Serialize(ex.Message.ToString());
                    string script = string.Format("alert({0});", message);
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                }
            }
        }

      

        private void Export_ExecPlan(string planID,string _database_name, string jobid, string IMPLICIT_CONVERSIONS_Found, string INDEX_SCAN_Found, string Missing_INDEX_Found)
        {

            // Fetches the plan again with the same arguments; this result becomes the whole
            // response body.
            string get_exec_plan = ExecuteNow.Fetch_Exec_Plan_Data(planID.ToString(), _database_name.ToString(), jobid.ToString(), IMPLICIT_CONVERSIONS_Found.ToString(), INDEX_SCAN_Found.ToString(), Missing_INDEX_Found.ToString());



            // Clearing the buffered output means the downloaded file holds only the plan text; the
            // header names the file Query_Exec_Plan.sqlplan.
            Response.Clear();
            Response.Buffer = true;
            Response.AddHeader("content-disposition",
             "attachment;filename= Query_Exec_Plan.sqlplan");
            Response.Charset = "";
            Response.ContentType = "application/vnd.ms-excel";


            using (StringWriter sw = new StringWriter())
            {

                sw.WriteLine(get_exec_plan);



                sw.Close();

                Response.Output.Write(sw.ToString());
                Response.Flush();
                // Response.End stops the request after the flush, so no page markup follows the
                // plan in the download.
                Response.End();
            }

        }
    }
}
