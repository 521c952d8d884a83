/*
 * Shows a popup report of past backup durations and locations for one database of a job, with a
 * backup-type filter and an Excel export. On first load it takes the grid row stored in
 * Session["GridView_BackupHistoryDetails"], keeps its server, database and job ID in ViewState,
 * and fills the grid from a stored procedure on the application database. Later postbacks reuse
 * those ViewState values, so the filter works only after a first load that found the session row.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data.SqlClient;
using System.Configuration;
using System.Data;
using System.IO;
using System.Drawing;
using System.Web.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Web.Configuration;

namespace MySQLBackupWebApp
{
    public partial class Get_DB_Backup_Location_Duration_Popup : System.Web.UI.Page
    {
        /// <summary>
        /// Both values are read from app settings when the page object is created; tracing in
        /// GridPopulateBackupLocationDuration happens only when EnableLogTracing equals "YES"
        /// exactly.
        /// </summary>
        private string job_log_filename = WebConfigurationManager.AppSettings["LogFilePath"] + "Analyse_Report_PerformanceLogger.txt";
        string EnableLogTracing = System.Web.Configuration.WebConfigurationManager.AppSettings["EnableLogTracing"];
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                // With no stored row the grid stays empty and ViewState keeps no job ID.
                if (Session["GridView_BackupHistoryDetails"] != null )
                {
                    try
                    {
                       
                        GridViewRow row = Session["GridView_BackupHistoryDetails"] as GridViewRow;

                        // Values are wrapped in single quotes here and stripped again before they
                        // become SQL parameters; cells 0, 1 and 10 must match the column order of
                        // the grid that stored the row.
                        ViewState["Server_Name"] = "'" + row.Cells[0].Text + "'"; ;
                        ViewState["JobID"] = "'" + row.Cells[10].Text + "'";
                        ViewState["DB_Name"] = "'" + row.Cells[1].Text + "'";
                        SpecificWaitTypeName.InnerText = "Historical Database Backup Duration,Location report";
                        GridPopulateBackupLocationDuration(ViewState["JobID"].ToString(), "'ALL'", ViewState["DB_Name"].ToString());

                    }
                    catch (Exception ex)
                    {
                        var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                        var exceptionMessage = serializer.Serialize(ex.Message.ToString());
                        string script = String.Format("alert({0});", exceptionMessage);
                        ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the stored procedure with three typed parameters and binds its first result table;
        /// if no table comes back the grid keeps its previous rows. Each argument has surrounding
        /// single quotes trimmed, so "'ALL'" becomes ALL and null becomes an empty string.
        /// </summary>
        private void GridPopulateBackupLocationDuration(string JobID , string BackupType , string DatabaseName)
        {
            string _select_BackupLocationDuration = "exec [usp_get_DB_Backup_Set_Location_Duration]  @jobID = @jobID,@BackupType = @BackupType,@DatabaseName=@DatabaseName";
           
            // Enable Log Tracing

            if (EnableLogTracing.ToString() == "YES")
            {
                LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " Get_DB_Backup_Location_Duration_Popup.aspx Page Load Show Report Started - " + _select_BackupLocationDuration.ToString(), job_log_filename);
            }


            using (var conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                if (conn.State == ConnectionState.Closed) conn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.CommandText = _select_BackupLocationDuration;
                // Allows the procedure up to 600 seconds.
                cmd.CommandTimeout = 600;
                cmd.Connection = conn;
                cmd.Parameters.AddWithValue("@jobID", (JobID ?? "").Trim('\''));
                cmd.Parameters.AddWithValue("@BackupType", (BackupType ?? "").Trim('\''));
                cmd.Parameters.AddWithValue("@DatabaseName", (DatabaseName ?? "").Trim('\''));

                using (SqlDataAdapter adpt = new SqlDataAdapter(cmd))
                {
                    DataSet ds = new DataSet();
                    adpt.Fill(ds);
                    if (ds.Tables.Count > 0)
                    {
                        GridView_BackupLocationDuration.DataSource = ds.Tables[0];
                        GridView_BackupLocationDuration.DataBind();
                    }                   
                }

                cmd.Dispose();
                conn.Close();
                conn.Dispose();
            }
         }

        protected void DropDownList_Choose_Server_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Quoted to match the form Page_Load passes; the quotes are trimmed again inside
            // GridPopulateBackupLocationDuration.
            string _backup_type_filter = "'" + DropDownList_Choose_Server.SelectedItem.Value.ToString() + "'";
            GridPopulateBackupLocationDuration(ViewState["JobID"].ToString(), _backup_type_filter.ToString(), ViewState["DB_Name"].ToString());
        }

        /// <summary>
        /// Turns each "||" in a cell into two HTML line breaks, so "A||B" shows A and B with a
        /// blank line between them.
        /// </summary>
        protected void GridView_BackupLocationDuration_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            for (int i = 0; i < e.Row.Cells.Count; i++)
            {
                e.Row.Cells[i].Text = e.Row.Cells[i].Text.Replace("||", "<br/><br/> ");
            }
        }

        protected void ButtonExport_Excel_Click(object sender, EventArgs e)
        {
            Export_GRID_DATA_ToExcel();
        }

        /// <summary>
        /// Left empty so RenderControl can render the grid outside a server form during export; the
        /// base method would throw otherwise.
        /// </summary>
        public override void VerifyRenderingInServerForm(Control control)
        {}

        /// <summary>
        /// Writes the grid's HTML to the response with an Excel MIME type and an attachment name,
        /// so the browser saves it as an .xls file; nothing is sent when the grid has no rows.
        /// </summary>
        private void Export_GRID_DATA_ToExcel()
        {
            try
            {
                if (GridView_BackupLocationDuration.Rows.Count > 0)
                {
                    Response.Clear();
                    Response.Buffer = true;
                    Response.AddHeader("content-disposition",
                    "attachment;filename=DB_BKUP_Location_Duration_Rpt.xls");
                    Response.Charset = "";
                    Response.ContentType = "application/vnd.ms-excel";

                    using (StringWriter sw = new StringWriter())
                    {
                        HtmlTextWriter hw = new HtmlTextWriter(sw);

                      
                        GridView_BackupLocationDuration.AllowPaging = false;
                        GridView_BackupLocationDuration.HeaderRow.BackColor = Color.White;

                        foreach (TableCell cell in GridView_BackupLocationDuration.HeaderRow.Cells)
                        {
                            cell.BackColor = GridView_BackupLocationDuration.HeaderStyle.BackColor;
                        }

                     

                        foreach (GridViewRow row in GridView_BackupLocationDuration.Rows)
                        {
                            row.BackColor = Color.White;
                            foreach (TableCell cell in row.Cells)
                            {
                                // Rows at even indexes, starting with the first, take the
                                // alternating colour and odd ones the normal colour; colours are
                                // set inline because the downloaded file has no page stylesheet.
                                if (row.RowIndex % 2 == 0)
                                {
                                    cell.BackColor = GridView_BackupLocationDuration.AlternatingRowStyle.BackColor;
                                }
                                else
                                {
                                    cell.BackColor = GridView_BackupLocationDuration.RowStyle.BackColor;
                                }
                                cell.CssClass = "textmode";
                            }
                        }

                        GridView_BackupLocationDuration.RenderControl(hw);
                        

                         
                        string style = @"<style> .textmode { } </style>";
                        Response.Write(style);
                        Response.Output.Write(sw.ToString());
                        Response.Flush();
                        // Ends the response so no page markup follows the exported HTML.
                        Response.End();
                    }
                }
            }
            catch (Exception ex)
            {
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                var exceptionMessage = serializer.Serialize(ex.Message.ToString());
                string script = String.Format("alert({0});", exceptionMessage);
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
            }
        }
    }
}
