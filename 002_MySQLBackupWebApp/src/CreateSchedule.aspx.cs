/*
 * Lets a user define a one-time, daily or weekly run of a backup job whose ID is held in
 * Session["JobID"], and shows that job's newest saved schedule. The same schedule is also created,
 * replaced or deleted through SchedulerCommand. SchedulerCommand acts on two things: the scheduled
 * task, keyed by ScheduleName, and the database record, keyed by scheduleID. Page_Load runs before
 * every click handler and refills ViewState keys scheduleID and ScheduleName from the database, so
 * the submit and delete handlers act on the values read in that same request. Session["Roles"]
 * gates every action that changes data, and the radio-button handlers only switch which input
 * panels are visible.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Web.Configuration;
using Microsoft.Win32.TaskScheduler;

namespace MySQLBackupWebApp
{
    public partial class CreateSchedule : System.Web.UI.Page
    {

        /// <summary>
        /// Resets the schedule keys. On the first request it also hides the input panels and fills
        /// the interval dropdowns. When a job is in session, it then loads the job's newest
        /// schedule and picks which panel the user sees.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            // Cleared on every request, so a job with no schedule row leaves them empty;
            // ButtonSubmit_Click reads an empty scheduleID as "create new".
            ViewState["scheduleID"] = "";
            ViewState["ScheduleName"] = "";

            if (!IsPostBack)
            {
                // "0" means Edit has not been pressed; only in that state does an existing
                // schedule hide the schedule controls.
                ViewState["JobEditing"] = "0";

                PanelScheduleOneTime.Visible = false;
                PanelScheduleWeekly.Visible = false;
                PanelScheduleDaily.Visible = false;
                PanelSubmit.Visible = false;

                DropDownListDailySch_recurdays.Items.Clear();
                DropDownListRecurEveryNweek.Items.Clear();

                // Runs for i = 1 to 31, giving 31 entries shared by the "every N days" and "every
                // N weeks" choices.
                for (int i = 1; i < 32; i++)
                {
                    ListItem LI = new ListItem();
                    LI.Text = i.ToString();
                    LI.Value = i.ToString();

                    DropDownListDailySch_recurdays.Items.Add(LI);
                    DropDownListRecurEveryNweek.Items.Add(LI);
                }
            }


            // With no JobID in session nothing is loaded, and the form stays as prepared above.
            if (Session["JobID"] != null)
            {
                string scheduleID = "";

                using (SqlConnection cne = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
                {
                    // The left outer join keeps the job row even when it has no schedule, so
                    // ScheduleID comes back as DBNull and its ToString() is empty. Top 1 with
                    // CreateDateTime descending picks the newest schedule. Reader columns by
                    // index: 1 JobName, 2 ScheduleID, 3 ScheduleName, 4 Sch_Description.
                    SqlCommand cmd = new SqlCommand("select top 1 J.JobID,JobName,ScheduleID,ScheduleName,Sch_Description from   " +
                                               " JobMaster J with(nolock) left outer join ScheduleDetailMaster S  with(nolock) on J.JobID = S.JobID  " +
                                               " where J.IsDeleted = 0 and J.JobID = @JobID order by S.CreateDateTime Desc ", cne);
                    cmd.Parameters.AddWithValue("@JobID", Session["JobID"].ToString());
                    cmd.CommandType = CommandType.Text;

                    try
                    {
                        if (cne.State == ConnectionState.Closed)
                            cne.Open();
                        SqlDataReader reader = cmd.ExecuteReader();

                        if (reader.HasRows)
                        {
                            // On later postbacks after Edit, JobEditing is "1", so the controls
                            // the Edit button revealed are not hidden again.
                            if (ViewState["JobEditing"].ToString() == "0")
                            {
                                PanelJobExist.Visible = true;
                                PanelScheduleControl.Visible = false;
                            }

                            // Because of top 1, this loop reads at most one row.
                            while (reader.Read())
                            {
                                txtbx_JobName.Text = reader[1].ToString();

                                ViewState["scheduleID"] = reader[2].ToString();
                                scheduleID = reader[2].ToString();

                                ViewState["ScheduleName"] = reader[3].ToString();
                                LabelJobExist.Text = reader[4].ToString();
                            }

                            // The job exists but has no schedule row, so the schedule controls are
                            // shown whatever the editing state.
                            if (string.IsNullOrEmpty(scheduleID))
                            {
                                PanelJobExist.Visible = false;
                                PanelScheduleControl.Visible = true;
                            }

                            reader.Close();
                        }
                        else
                        {
                            // No undeleted job has this ID.
                            LabelJobExist.Text = "No Rows Found.";
                        }
                    }
                    catch (Exception ex)
                    {
                        // Serializing the message yields a quoted, escaped JavaScript string
                        // literal, so quotes or line breaks in the error text still give a valid
                        // alert() call.
                        string userMsg = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(ex.Message.ToString());
                        string script = string.Format("alert({0});", userMsg);
                        System.Web.UI.ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                    }
                    finally
                    {
                        if (cne.State == ConnectionState.Open)
                        {
                            cne.Close();
                            cne.Dispose();
                        }
                    }
                }
            }


            // Runs on every request, postbacks included, so the submit button stays disabled for
            // non-admins after each round trip.
            DisableActionControlsForNonAdmin();
        }

        protected void DisableActionControlsForNonAdmin()
        {
            // Convert.ToBoolean returns false for a null session value, so a missing Roles entry
            // counts as read-only.
            if (!Convert.ToBoolean(Session["Roles"]))
            {
                ButtonSubmit.Enabled = false;
                ButtonSubmit.ToolTip = "Read-Only Access: You do not have permission to perform this action.";
            }
        }

        /// <summary>
        /// Each schedule-type handler shows its own panel and the submit panel and hides the other
        /// two; unchecking hides only its own panel.
        /// </summary>
        protected void RadioButtonWeekly_CheckedChanged(object sender, EventArgs e)
        {
            if (RadioButtonWeekly.Checked == true)
            {
                PanelScheduleDaily.Visible = false;
                PanelScheduleOneTime.Visible = false;
                PanelScheduleWeekly.Visible = true;
                PanelSubmit.Visible = true;
            }
            else
            {
                PanelScheduleWeekly.Visible = false;
            }
        }

        protected void RadioButtonOneTime_CheckedChanged(object sender, EventArgs e)
        {
            if (RadioButtonOneTime.Checked == true)
            {
                PanelScheduleOneTime.Visible = true;

                PanelScheduleWeekly.Visible = false;
                PanelScheduleDaily.Visible = false;
                PanelSubmit.Visible = true;
            }
            else
            {
                PanelScheduleOneTime.Visible = false;
            }
        }

        protected void RadioButtonDaily_CheckedChanged(object sender, EventArgs e)
        {
            if (RadioButtonDaily.Checked == true)
            {
                PanelScheduleDaily.Visible = true;

                PanelScheduleOneTime.Visible = false;
                PanelScheduleWeekly.Visible = false;
                PanelSubmit.Visible = true;
            }
            else
            {
                PanelScheduleDaily.Visible = false;
            }
        }

        /// <summary>
        /// Page_Load has already run in this request, so this re-shows the controls; JobEditing "1"
        /// keeps Page_Load from hiding them on later postbacks.
        /// </summary>
        protected void ButtonEditSchedule_Click(object sender, EventArgs e)
        {
            PanelScheduleControl.Visible = true;
            ViewState["JobEditing"] = "1";
        }

        protected void ButtonDeleteSchedule_Click(object sender, EventArgs e)
        {
            // Non-admins get no change here, matching the disabled submit button.
            if (!Convert.ToBoolean(Session["Roles"]))
            {
                return;
            }

            //First we delete the task from the task scheduler.
            SchedulerCommand.Schedule_StopRunningJob(ViewState["ScheduleName"].ToString());

            // The task is stopped and then removed under the ScheduleName that Page_Load loaded in
            // this request.
            SchedulerCommand.Schedule_DeleteJob(ViewState["ScheduleName"].ToString());

            //Then we delete it from the database.
            SchedulerCommand.Schedule_DeleteJobDetailsInCE_DB(ViewState["scheduleID"].ToString());


            // Builds an alert that runs on window load.
            StringBuilder _sb = new StringBuilder();
            _sb.Append("<script type = 'text/javascript'>");
            _sb.Append("window.onload=function(){");
            _sb.Append("alert('");
            _sb.Append("Schedule has been successfully deleted.");
            _sb.Append("')};");
            _sb.Append("</script>");
            ClientScript.RegisterClientScriptBlock(this.GetType(), "alert", _sb.ToString());

            // Reloads the page so Page_Load shows the job without its deleted schedule.
            Response.Redirect("CreateSchedule.aspx");


        }

        /// <summary>
        /// Reads the inputs of the chosen schedule type into strings. With no current schedule it
        /// creates a task and inserts a record. Otherwise it stops and deletes the old task,
        /// creates one under a new name and updates the existing record.
        /// </summary>
        protected void ButtonSubmit_Click(object sender, EventArgs e)
        {
            if (!Convert.ToBoolean(Session["Roles"]))
            {
                return;
            }

            // get   ScheduleName     based on jobName  + special Conca
            string JobName = txtbx_JobName.Text.ToString();

            // For job "Nightly" this gives "SQLMaint_Backup_Nightly_" plus the current time, so
            // every submit yields a new task name distinct from the one being replaced.
            string ScheduleName = "SQLMaint_Backup_" + JobName.ToString() + "_" + DateTime.Now.ToString("yyyyMMdHHmmss");
            string ConsolePath = WebConfigurationManager.AppSettings["ConsoleApplicationPath"];
            string JobID = Session["JobID"].ToString();

            // OccurDate defaults to today; the weekly branch never overwrites it.
            DateTime d1 = DateTime.Now;
            d1 = d1.Date;
            string OccurDate = d1.ToShortDateString();


            // Any value the chosen branch does not set stays an empty string and is passed to
            // Schedule_CreateJob as one.
            string DailyStartTime = "";
            string DailyRecurDay = "";
            string Week_Selected_String = "";

            string Weekly_RepeatTime = "";
            string SchedulerRepeat = "";

            // Read for every schedule type; the dropdown always holds 1 to 31, so a selection
            // exists.
            string WeekOccurDate = DropDownListRecurEveryNweek.SelectedItem.Value.ToString();

            string DailyOccurDay = "";
            string SchedulerType = "";

            string Sch_Description = "";

            if (RadioButtonOneTime.Checked)
            {
                //OnetimeSchedule
                var d = Convert.ToDateTime(CalenderUserControlOnce.SelectedDate);
                // Only the date part is kept; the start time comes separately from the posted time
                // field.
                d = d.Date;
                OccurDate = d.ToShortDateString();
                SchedulerType = "ONCE";

                // Read from the raw posted form by field name, so the time input in the markup
                // must keep this exact name.
                DailyStartTime = Request.Form["timeformatExampleHHMM"].ToString();

                Sch_Description = "Occur Once on " + OccurDate + ", Job's Schedule will be Starting at : " + DailyStartTime.ToString();
            }
            else if (RadioButtonDaily.Checked)
            {
                var d = Convert.ToDateTime(CalenderUserControlDaily.SelectedDate);
                d = d.Date;
                OccurDate = d.ToShortDateString();

                // The "every N days" interval, 1 to 31.
                DailyRecurDay = DropDownListDailySch_recurdays.SelectedItem.Value.ToString();

                SchedulerType = "DAILY";

                if (RadioButtonSchDailyOccurOnceat.Checked)
                {
                    DailyOccurDay = "ONCE";

                    DailyStartTime = Request.Form["timeformatExampleHHMMAMPMDaily"].ToString();

                    Sch_Description = "Occurs at every " + DailyRecurDay + " day wise , Job's Schedule will be Starting at : " + DailyStartTime.ToString();

                }
                else if (RadioButtonSchDailyRepeatTaskAt.Checked)
                {
                    DailyOccurDay = "REPEAT";

                    SchedulerRepeat = Request.Form["timeformatExampleHHMMDaily"].ToString();
                    // Expects "HH:MM"; for "01:30" characters 0–1 and 3–4 give "01 Hour , 30
                    // Minutes ".
                    Weekly_RepeatTime = SchedulerRepeat.Substring(0, 2).ToString() + " Hour , " + SchedulerRepeat.Substring(3, 2).ToString() + " Minutes ";

                    d1 = DateTime.Now;

                    // In repeat mode the start time is the current clock time, for example 14:05
                    // in 24-hour form.
                    DailyStartTime = d1.ToString("HH:mm");

                    Sch_Description = "Occurs at every " + DailyRecurDay + " day wise , Job's Schedule will be Starting at every : " + Weekly_RepeatTime.ToString();
                }
            }
            else if (RadioButtonWeekly.Checked)
            {
                // OccurDate keeps today's date from above.
                SchedulerType = "WEEKLY";

                foreach (ListItem item in WeekdaysList.Items)
                {
                    if (item.Selected == true)
                    {
                        Week_Selected_String = Week_Selected_String + item.Value + ",";
                    }
                }
                // Removes the trailing comma, so "1,3," becomes "1,3". With no day selected the
                // submit stops and asks for a day.
                if (Week_Selected_String.Length == 0)
                {
                    SubmitStatusDisplayInLabel("Please select at least one day of the week.");
                    return;
                }
                Week_Selected_String = Week_Selected_String.Substring(0, Week_Selected_String.ToString().Length - 1);

                // Week_Selected_String is non-empty here, since an empty selection returned above.
                if (RadioButtonWeeklyOccurOnce.Checked)
                {
                    DailyOccurDay = "ONCE";
                    DailyStartTime = Request.Form["timeformat24Hour_weekly"].ToString();
                    Sch_Description = "Occurs at every " + WeekOccurDate + " week wise , Job's Schedule will be Starting at : " + DailyStartTime.ToString() + " ,On following Days : " + Week_Selected_String.ToString();


                }
                else if (RadioButtonWeeklyRepeatTaskAtEveryTime.Checked)
                {
                    DailyOccurDay = "REPEAT";

                    SchedulerRepeat = Request.Form["timeformatExampleHHMMWeekly"].ToString();
                    // Same "HH:MM" split as the daily repeat, e.g. "02:15" gives "02 Hour , 15
                    // Minutes ".
                    Weekly_RepeatTime = SchedulerRepeat.Substring(0, 2).ToString() + " Hour , " + SchedulerRepeat.Substring(3, 2).ToString() + " Minutes ";

                    d1 = DateTime.Now;

                    DailyStartTime = d1.ToString("HH:mm");
                    Sch_Description = "Frequency = " + WeekOccurDate + " weekly wise , Job's Schedule will be Starting at every : " + Weekly_RepeatTime.ToString() + " , On following Days : " + Week_Selected_String.ToString();
                }

            }



            // Empty when Page_Load found no schedule row or no JobID for this job.
            if (String.IsNullOrEmpty(ViewState["scheduleID"].ToString()))
            {
                //Create Task New
                SchedulerCommand.Schedule_CreateJob(ScheduleName, ConsolePath, JobID, OccurDate, DailyStartTime, SchedulerType, DailyOccurDay, Week_Selected_String, WeekOccurDate, SchedulerRepeat, DailyRecurDay);

                // A new GUID becomes the schedule record's ID.
                SchedulerCommand.Schedule_InsertJobDetailsInCE_DB(System.Guid.NewGuid().ToString(),
                    Session["JobID"].ToString(), ScheduleName.ToString(), System.DateTime.Now, Sch_Description, SchedulerType);
            }
            else
            {
                //Delete Old and Create New Task New
                SchedulerCommand.Schedule_StopRunningJob(ViewState["ScheduleName"].ToString());

                // The old task is removed by its stored name before the new one is created under a
                // fresh name. The database record is updated in place, keeping its scheduleID.
                SchedulerCommand.Schedule_DeleteJob(ViewState["ScheduleName"].ToString());
                SchedulerCommand.Schedule_CreateJob(ScheduleName, ConsolePath, JobID, OccurDate, DailyStartTime, SchedulerType, DailyOccurDay, Week_Selected_String, WeekOccurDate, SchedulerRepeat, DailyRecurDay);

                SchedulerCommand.Schedule_UpdateJobDetailsInCE_DB(ViewState["scheduleID"].ToString(),
                    Session["JobID"].ToString(), Sch_Description, SchedulerType, ScheduleName.ToString());
            }


            // Reloads the page so Page_Load shows the newly saved schedule description.
            Response.Redirect("CreateSchedule.aspx");

            SubmitStatusDisplayInLabel("Schedule has been submitted successfully");
        }

        /// <summary>
        /// Makes the label visible with the text and registers a startup call to the client-side
        /// HideLabel() function.
        /// </summary>
        protected void SubmitStatusDisplayInLabel(string msg)
        {
            lblMessage.Visible = true;
            lblMessage.Text = msg.ToString();
            ClientScript.RegisterStartupScript(this.GetType(), "alert", "HideLabel();", true);
        }

        /// <summary>
        /// Switches the daily sub-mode between a single start time and a repeat interval; only the
        /// matching time panel stays visible.
        /// </summary>
        protected void RadioButtonSchDailyOccurOnceat_CheckedChanged(object sender, EventArgs e)
        {
            if (RadioButtonSchDailyOccurOnceat.Checked == true)
            {
                PanelOccurOnceTime.Visible = true;
                PanelRepeatTask.Visible = false;
            }
            else
            {
                PanelOccurOnceTime.Visible = false;
            }

        }

        protected void RadioButtonSchDailyRepeatTaskAt_CheckedChanged(object sender, EventArgs e)
        {
            if (RadioButtonSchDailyRepeatTaskAt.Checked == true)
            {
                PanelOccurOnceTime.Visible = false;
                PanelRepeatTask.Visible = true;
            }
            else
            {
                PanelRepeatTask.Visible = false;
            }
        }

        /// <summary>
        /// Leaves the page without saving anything.
        /// </summary>
        protected void ButtonCancel_Click(object sender, EventArgs e)
        {
            Response.Redirect("DashBoard.aspx");
        }


        #region Weeklypanel
        /// <summary>
        /// Same toggle as the daily sub-mode, for the weekly panels.
        /// </summary>
        protected void RadioButtonWeeklyOccurOnce_CheckedChanged(object sender, EventArgs e)
        {
            if (RadioButtonWeeklyOccurOnce.Checked == true)
            {
                PanelWeekOccurOnce.Visible = true;
                PanelWeekEveryHHMM.Visible = false;
            }
            else
            {
                PanelWeekOccurOnce.Visible = false;
            }
        }

        protected void RadioButtonWeeklyRepeatTaskAtEveryTime_CheckedChanged(object sender, EventArgs e)
        {
            if (RadioButtonWeeklyRepeatTaskAtEveryTime.Checked == true)
            {
                PanelWeekEveryHHMM.Visible = true;
                PanelWeekOccurOnce.Visible = false;
            }
            else
            {
                PanelWeekEveryHHMM.Visible = false;
            }
        }

        #endregion
    }
}
