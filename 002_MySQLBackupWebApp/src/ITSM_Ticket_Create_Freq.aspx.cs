/*
 * Shows the rows of ITSM_New_Ticket_Creation_Time_Frequency in a grid and saves new interval
 * amounts and interval types for the rows the user ticks. On the first request LoadGridView binds
 * the grid. chckchanged copies the header checkbox state onto every row checkbox. The save handler
 * first calls validate_if_atleast_one_category_selected, then writes each ticked row through
 * UpdateMonitoring_JobStatus, keyed on the category name in the row's second cell. It then rebinds
 * the grid and reports the outcome in a browser alert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data.SqlClient;
using System.Configuration;
using System.Data;
using System.Web.Script.Serialization;

namespace MySQLBackupWebApp
{
    public class ITSM_Ticket_Create_Freq : System.Web.UI.Page
    {
        protected Button ButtonSaveStatus;
        protected GridView GridViewITSM_NewTktFreq;

        protected void Page_Load(object sender, EventArgs e)
        {
            // The grid is bound only on the first request, because rebinding on a postback would
            // replace the ticked boxes and typed values before the save handler reads them.
            if (!IsPostBack)
            {
                LoadGridView();
            }
        }

        protected void LoadGridView()
        {
            string SqlConnectionString_SQLPlanner = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;


            try
            {
                using (SqlConnection con = new SqlConnection(SqlConnectionString_SQLPlanner))
                {
                    if (con.State == ConnectionState.Closed)
                        con.Open();

                    string sql_monitoring_element = " select Alert_Category_Name,Interval_Amount,Interval_Type_Minute_Hour_Day from ITSM_New_Ticket_Creation_Time_Frequency order by Alert_Category_Name asc ";

                    // Query to generate grid display
                    using (SqlDataAdapter adapter = new SqlDataAdapter(sql_monitoring_element, con))
                    {
                        // CommandTimeout is in seconds, so 20000 lets the query run for more than
                        // five hours.
                        adapter.SelectCommand.CommandTimeout = 20000;
                        DataSet ds = new DataSet();
                        adapter.Fill(ds);
                        // When the query returns no rows the grid is not rebound, so it keeps
                        // whatever it was showing before.
                        if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                        {
                            GridViewITSM_NewTktFreq.DataSource = ds.Tables[0];
                            GridViewITSM_NewTktFreq.DataBind();
                        }
                    }
                    
                }

            }
            catch (Exception ex)
            {
                // JavaScriptSerializer turns the text into a double-quoted, escaped JSON string
                // literal, so it can be placed straight inside alert(...) without breaking the
                // script.
                string message = new JavaScriptSerializer().Serialize(ex.Message.ToString());
                string script = string.Format("alert({0});", message);
                ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);

            }
        }

        protected void chckchanged(object sender, EventArgs e)
        {
            // The header row's checkbox is found by its ID in the grid template, and its state is
            // then copied to each row.
            CheckBox cbHeader = (CheckBox)GridViewITSM_NewTktFreq.HeaderRow.FindControl("CheckBox_Checkall");

            foreach (GridViewRow row in GridViewITSM_NewTktFreq.Rows)
            {
                CheckBox cbRow = (CheckBox)row.FindControl("chkRow");
                if (cbHeader.Checked == true)
                {
                    cbRow.Checked = true;
                }
                else
                {
                    cbRow.Checked = false;
                }
            }

        }

        protected void ButtonSaveStatus_Click(object sender, EventArgs e)
        {

            string message = "";
            string is_error = "NO";
            string error_messages_on_update = "";

            // validate ... select atleast one cateogry and update.

            if (validate_if_atleast_one_category_selected() != "1")
            {
                message = new JavaScriptSerializer().Serialize(" Choose one or more Alert Category to update !");
                string script = string.Format("alert({0});", message);
                ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);

                return;
            }

            TextBox textbox_duration = new TextBox();
            String Interval_Amount = "";

            DropDownList dropdownlist_freq = new DropDownList();
            string Interval_Type_Minute_Hour_Day = "";

            String updated_info_string = "";


            try
            {
                foreach (GridViewRow gvrow in GridViewITSM_NewTktFreq.Rows)
                {
                    if (gvrow.RowType == DataControlRowType.DataRow)
                    {
                        // The checkbox sits in cell 0, and cell 1's text is the category name used
                        // below as the update key.
                        CheckBox chkRow = ((gvrow.Cells[0].FindControl("chkRow")) as CheckBox);
                        try
                        {
                            if (chkRow.Checked)
                            {
                                // read from dropdown with "id" as parameter.
                                Interval_Amount = ((gvrow.FindControl("TextBox_Duration")) as TextBox).Text.ToString();
                                Interval_Type_Minute_Hour_Day = ((gvrow.FindControl("DropDownList_Freq")) as DropDownList).SelectedValue.ToString();

                                // The typed duration and the selected interval type go to the
                                // database as strings, with no check on them here.
                                UpdateMonitoring_JobStatus(gvrow.Cells[1].Text.ToString(), Interval_Amount.ToString(), Interval_Type_Minute_Hour_Day.ToString());

                                updated_info_string = updated_info_string + gvrow.Cells[1].Text.ToString() + ", Duration : " + Interval_Amount.ToString() + ", Frequecy : " + Interval_Type_Minute_Hour_Day.ToString() + " Saved." + Environment.NewLine;
                            }
                        }
                        catch (Exception ex)
                        {
                            is_error = "YES";
                            error_messages_on_update = error_messages_on_update + ex.Message.ToString() + Environment.NewLine;
                        }
                    }
                }
                // The grid is rebound after saving so it shows the stored values, which also
                // clears all the row checkboxes.
                LoadGridView();

                // message is still empty at this point, so when any row failed the alert shows
                // only the collected errors. For example, with two ticked rows where the second
                // fails, it shows the second row's error and not the first row's "Saved." line.
                string message_c = error_messages_on_update.ToString() + Environment.NewLine + message.ToString();

                if (is_error.ToString() == "NO")
                {
                    message_c = updated_info_string;
                }

                message = new JavaScriptSerializer().Serialize(message_c.ToString());
                string script = string.Format("alert({0});", message);
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);

            }
            catch (Exception ex)
            {

                message = message + new JavaScriptSerializer().Serialize(ex.Message.ToString() + error_messages_on_update.ToString());
                string script = string.Format("alert({0});", message);
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);

            }


        }

        /// <summary>
        /// Updates every row whose category name matches, and reports nothing when no row matches.
        /// Exceptions are not caught here, so they reach the caller's per-row catch.
        /// </summary>
        public void UpdateMonitoring_JobStatus(string Alert_Category_Name, string Interval_Amount, string Interval_Type_Minute_Hour_Day)
        {
            string SqlConnectionString_SQLPlanner = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;


            string strExec = "update [ITSM_New_Ticket_Creation_Time_Frequency] set [Interval_Amount] = @Interval_Amount, [Interval_Type_Minute_Hour_Day] = @Interval_Type_Minute_Hour_Day  where [Alert_Category_Name] = @Alert_Category_Name ";


            using (SqlConnection con = new SqlConnection(SqlConnectionString_SQLPlanner))
            {

                if (con.State == ConnectionState.Closed)
                    con.Open();

                using (SqlCommand command = new SqlCommand(strExec, con))
                {

                    command.CommandType = CommandType.Text;
                    // AddWithValue sends each string as text, so any conversion to the column's
                    // type happens on the server, and a failure there surfaces as an exception
                    // from ExecuteNonQuery.
                    command.Parameters.AddWithValue("@Interval_Amount", Interval_Amount.ToString());
                    command.Parameters.AddWithValue("@Interval_Type_Minute_Hour_Day", Interval_Type_Minute_Hour_Day.ToString());
                    command.Parameters.AddWithValue("@Alert_Category_Name", Alert_Category_Name.ToString());
                    command.ExecuteNonQuery();
                    command.Dispose();

                }

                con.Close(); con.Dispose();
            }

        }

        /// <summary>
        /// Walks all data rows and returns "1" if any row's checkbox is ticked, otherwise "0". On
        /// an exception it shows an alert and returns the serialized error text instead.
        /// </summary>
        protected string validate_if_atleast_one_category_selected()
        {
            string message = "0";

            try
            {
                //// create datatable and attributes
                DataTable dt = new DataTable();
                dt.Columns.AddRange(new DataColumn[3] { new DataColumn("Alert_Category_Name"), new DataColumn("TextBox_Duration"), new DataColumn("DropDownList_Freq") });
                ////

                foreach (GridViewRow gvrow in GridViewITSM_NewTktFreq.Rows)
                {
                    if (gvrow.RowType == DataControlRowType.DataRow)
                    {
                        CheckBox chkRow = ((gvrow.Cells[0].FindControl("chkRow")) as CheckBox);
                        if (chkRow.Checked)
                        {
                            message = "1";
                        }
                    }
                }

            }
            catch (Exception ex)
            {

                message = new JavaScriptSerializer().Serialize(ex.Message.ToString());
                string script = string.Format("alert({0});", message);
                ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);

            }

            return message;
        }


    }
}
