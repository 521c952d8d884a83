/*
 * On the first request, fills the job drop-down from a SQL Server Compact database whose
 * connection string comes from configuration, and hides the three schedule panels. Each schedule
 * radio button's handler shows its own panel and hides the others, or hides its own panel when it
 * is unchecked. Picking a date on the one-time calendar writes that date into a text box. A
 * failure while loading jobs is shown in the browser as a JavaScript alert, not thrown.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Configuration;
using System.Windows.Forms;
using System.Data.SqlServerCe;

namespace MySQLBackupWebApp
{
    public partial class EditJob : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // Loading is limited to the first request, so postbacks don't rebind the list or reset
            // the panel visibility that the radio handlers set.
            if (!IsPostBack)
            {

                using (SqlCeConnection conx = new SqlCeConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
                {
                    SqlCeConnection sqlConx1 = new SqlCeConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString);
                    try
                    {
                        if (sqlConx1.State == ConnectionState.Closed)
                        {
                            sqlConx1.Open();
                        }
                       

                        // Only rows with IsDeleted = 0 are listed, and each item shows JobName and
                        // carries JobID as its value.
                        SqlCeDataAdapter da = new SqlCeDataAdapter("select JobID,JobName from JobMaster  where IsDeleted = 0", sqlConx1);

                        DataSet ds = new DataSet();
                        da.Fill(ds);
                        if (ds.Tables.Count > 0)
                        {
                            // ToString on a DataColumn without an expression gives its column
                            // name, so these lines set the text field to "JobName" and the value
                            // field to "JobID".
                            DropDownListSelectJob.DataTextField = ds.Tables[0].Columns["JobName"].ToString();
                            DropDownListSelectJob.DataValueField = ds.Tables[0].Columns["JobID"].ToString();
                            DropDownListSelectJob.DataSource = ds.Tables[0];
                            DropDownListSelectJob.DataBind();
                        }
                        sqlConx1.Close();

                    }
                    catch (Exception ex)
                    {
                        // The exception text is JavaScript-string-encoded, so quotes or line
                        // breaks in it can't end the quoted alert argument early.
                        ClientScript.RegisterStartupScript(GetType(), "SqlCeError", "alert('" + HttpUtility.JavaScriptStringEncode("SQLCE command had error : " + ex.Message) + "');", true);
                    }
                    finally
                    {
                        if (conx.State == ConnectionState.Open)
                        {
                            conx.Close();
                        }
                    }
                }



                // No schedule panel is visible until the user picks a schedule type.
                PanelScheduleOneTime.Visible = false;
                PanelScheduleWeekly.Visible = false;
                PanelScheduleDaily.Visible = false;
            }
        }
        protected void RadioButtonOneTime_CheckedChanged(object sender, EventArgs e)
        {

            // Checking one-time shows only its panel, so at most one schedule panel is visible at
            // a time.
            if (RadioButtonOneTime.Checked)
            {
                PanelScheduleOneTime.Visible = true;
                PanelScheduleWeekly.Visible = false;
                PanelScheduleDaily.Visible = false;
            }
            else
            {
                PanelScheduleOneTime.Visible = false;
            }
        }

        protected void CalendarOneTime_SelectionChanged(object sender, EventArgs e)
        {
            // The calendar selects whole days, so the time part is always midnight in the current
            // culture's short time format.
            TextBoxOneTime.Text = CalendarOneTime.SelectedDate.ToShortDateString() + " " + CalendarOneTime.SelectedDate.ToShortTimeString();
        }


        protected void RadioButtonDaily_CheckedChanged(object sender, EventArgs e)
        {

            // Same pattern as the one-time handler: the daily panel alone becomes visible.
            if (RadioButtonDaily.Checked)
            {

                PanelScheduleDaily.Visible = true;
                PanelScheduleOneTime.Visible = false;
                PanelScheduleWeekly.Visible = false;
            }
            else
            {
                PanelScheduleDaily.Visible = false;

            }
        }
        protected void RadioButtonWeekly_CheckedChanged(object sender, EventArgs e)
        {

            // The weekly panel alone becomes visible, and the daily and one-time panels are
            // hidden.
            if (RadioButtonWeekly.Checked)
            {

                PanelScheduleDaily.Visible = false;
                PanelScheduleOneTime.Visible = false;
                PanelScheduleWeekly.Visible = true;
            }
            else
            {
                PanelScheduleWeekly.Visible = false;

            }
        }

        protected void DropDownListSelectJob_SelectedIndexChanged(object sender, EventArgs e)
        {

        }
    }
}
