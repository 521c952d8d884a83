namespace MySQLBackupWebApp
{
    public partial class CreateSchedule
    {
        protected global::System.Web.UI.WebControls.Label Label2;
        protected global::System.Web.UI.WebControls.TextBox txtbx_JobName;
        protected global::System.Web.UI.WebControls.Label lblMessage;
        protected global::System.Web.UI.WebControls.Panel PanelJobExist;
        protected global::System.Web.UI.WebControls.Label LabelJobExist;
        protected global::System.Web.UI.WebControls.Button ButtonEditSchedule;
        protected global::System.Web.UI.WebControls.Button Button1;
        protected global::System.Web.UI.WebControls.Panel PanelScheduleControl;
        protected global::System.Web.UI.WebControls.RadioButton RadioButtonOneTime;
        protected global::System.Web.UI.WebControls.RadioButton RadioButtonDaily;
        protected global::System.Web.UI.WebControls.RadioButton RadioButtonWeekly;
        protected global::System.Web.UI.WebControls.Panel PanelScheduleOneTime;
        protected global::System.Web.UI.WebControls.Label Label1;
        protected CalenderUserControl CalenderUserControlOnce;
        protected global::System.Web.UI.WebControls.Label Label5;
        protected global::System.Web.UI.WebControls.Panel PanelScheduleDaily;
        protected global::System.Web.UI.WebControls.Label Label3;
        protected CalenderUserControl CalenderUserControlDaily;
        protected global::System.Web.UI.WebControls.Label Label7;
        protected global::System.Web.UI.WebControls.DropDownList DropDownListDailySch_recurdays;
        protected global::System.Web.UI.WebControls.RadioButton RadioButtonSchDailyOccurOnceat;
        protected global::System.Web.UI.WebControls.Panel PanelOccurOnceTime;
        protected global::System.Web.UI.WebControls.RadioButton RadioButtonSchDailyRepeatTaskAt;
        protected global::System.Web.UI.WebControls.Panel PanelRepeatTask;
        protected global::System.Web.UI.WebControls.Panel PanelScheduleWeekly;
        protected global::System.Web.UI.WebControls.Label Label4;
        protected CalenderUserControl CalenderUserControlWeek;
        protected global::System.Web.UI.WebControls.Label Label6;
        protected global::System.Web.UI.WebControls.DropDownList DropDownListRecurEveryNweek;
        protected global::System.Web.UI.WebControls.RadioButton RadioButtonWeeklyOccurOnce;
        protected global::System.Web.UI.WebControls.Panel PanelWeekOccurOnce;
        protected global::System.Web.UI.WebControls.RadioButton RadioButtonWeeklyRepeatTaskAtEveryTime;
        protected global::System.Web.UI.WebControls.Panel PanelWeekEveryHHMM;
        protected global::System.Web.UI.WebControls.Label Label8;
        protected global::System.Web.UI.WebControls.ListBox WeekdaysList;
        protected global::System.Web.UI.WebControls.Panel PanelSubmit;
        protected global::System.Web.UI.WebControls.Button ButtonCancel;
        protected global::System.Web.UI.WebControls.Button ButtonSubmit;
    }
}
