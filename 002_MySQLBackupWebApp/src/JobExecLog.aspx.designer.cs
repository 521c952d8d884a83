namespace MySQLBackupWebApp
{
    public partial class JobExecLog
    {
        protected global::System.Web.UI.WebControls.ListBox ListBoxListServerNames;
        protected global::System.Web.UI.WebControls.ListBox ListBoxListJobName;
        protected global::System.Web.UI.WebControls.TextBox TextBoxStartDate;
        protected global::System.Web.UI.WebControls.TextBox TextBoxEndDate;
        protected global::System.Web.UI.WebControls.DropDownList DropDownListExecStatus;
        protected global::System.Web.UI.WebControls.DropDownList DropDownListOrderBy;
        protected global::System.Web.UI.WebControls.GridView GridView1;
    }
}
