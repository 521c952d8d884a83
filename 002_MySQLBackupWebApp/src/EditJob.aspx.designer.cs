namespace MySQLBackupWebApp
{
    public partial class EditJob
    {
        protected global::System.Web.UI.WebControls.Label LabelSelectJob;
        protected global::System.Web.UI.WebControls.DropDownList DropDownListSelectJob;
        protected global::System.Web.UI.WebControls.Label LblJobName;
        protected global::System.Web.UI.WebControls.TextBox TxtBoxJobName;
        protected global::System.Web.UI.WebControls.Label LblDesc;
        protected global::System.Web.UI.WebControls.TextBox TxtBoxJobDesc;
        protected global::System.Web.UI.WebControls.Label LabelSchUserName;
        protected global::System.Web.UI.WebControls.TextBox TextBoxSchUserName;
        protected global::System.Web.UI.WebControls.Label LabelSchPassword;
        protected global::System.Web.UI.WebControls.TextBox TextBoxSchPassword;
        protected global::System.Web.UI.WebControls.RadioButton RadioButtonOneTime;
        protected global::System.Web.UI.WebControls.RadioButton RadioButtonDaily;
        protected global::System.Web.UI.WebControls.RadioButton RadioButtonWeekly;
        protected global::System.Web.UI.WebControls.Panel PanelScheduleOneTime;
        protected global::System.Web.UI.WebControls.Label LabelOnetimeStDt;
        protected global::System.Web.UI.WebControls.Calendar CalendarOneTime;
        protected global::System.Web.UI.WebControls.Label Label2;
        protected global::System.Web.UI.WebControls.TextBox TextBoxOneTime;
        protected global::System.Web.UI.WebControls.CheckBox CheckBoxEnabledOneTime;
        protected global::System.Web.UI.WebControls.Panel PanelScheduleDaily;
        protected global::System.Web.UI.WebControls.Label LabelStartDate;
        protected global::System.Web.UI.WebControls.Calendar CalendarDaily;
        protected global::System.Web.UI.WebControls.Label LabelStartTime;
        protected global::System.Web.UI.WebControls.TextBox TextBoxDaily;
        protected global::System.Web.UI.WebControls.TextBox TextBoxDays;
        protected global::System.Web.UI.WebControls.RadioButton RadioButtonOccurOnce;
        protected global::System.Web.UI.WebControls.DropDownList DropDownListOccurOnceHH;
        protected global::System.Web.UI.WebControls.DropDownList DropDownListOccurOnceMinute;
        protected global::System.Web.UI.WebControls.DropDownList DropDownListOccurOnceSecond;
        protected global::System.Web.UI.WebControls.RadioButton RadioButtonHourRepeat;
        protected global::System.Web.UI.WebControls.DropDownList DropDownListHour;
        protected global::System.Web.UI.WebControls.DropDownList DropDownListMinute;
        protected global::System.Web.UI.WebControls.DropDownList DropDownListSecond;
        protected global::System.Web.UI.WebControls.CheckBox CheckBoxDaily;
        protected global::System.Web.UI.WebControls.Panel PanelScheduleWeekly;
        protected global::System.Web.UI.WebControls.Label LabelStDtWeekly;
        protected global::System.Web.UI.WebControls.Calendar CalendarStDtDaily;
        protected global::System.Web.UI.WebControls.Label LabelSttimeweekly;
        protected global::System.Web.UI.WebControls.TextBox TextBoxWeekly;
        protected global::System.Web.UI.WebControls.CheckBox CheckBoxSunday;
        protected global::System.Web.UI.WebControls.CheckBox CheckBoxMonday;
        protected global::System.Web.UI.WebControls.CheckBox CheckBoxTuesday;
        protected global::System.Web.UI.WebControls.CheckBox CheckBoxWednesday;
        protected global::System.Web.UI.WebControls.CheckBox CheckBoxThursday;
        protected global::System.Web.UI.WebControls.CheckBox CheckBoxFriday;
        protected global::System.Web.UI.WebControls.CheckBox CheckBoxSaturday;
        protected global::System.Web.UI.WebControls.RadioButton RadioButton1;
        protected global::System.Web.UI.WebControls.DropDownList DropDownListWeeklyOnceHH;
        protected global::System.Web.UI.WebControls.DropDownList DropDownListWeeklyMMOnce;
        protected global::System.Web.UI.WebControls.DropDownList DropDownListWeeklySS1;
        protected global::System.Web.UI.WebControls.RadioButton RadioButtonRepeatOccurWeekly;
        protected global::System.Web.UI.WebControls.DropDownList DropDownListWeeklyHH;
        protected global::System.Web.UI.WebControls.DropDownList DropDownListWeeklyMM;
        protected global::System.Web.UI.WebControls.DropDownList DropDownListWeeklySS;
    }
}
