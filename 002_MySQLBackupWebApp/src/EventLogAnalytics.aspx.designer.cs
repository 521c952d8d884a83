namespace MySQLBackupWebApp
{
    public partial class EventLogAnalytics
    {
        protected global::System.Web.UI.WebControls.ListBox ListBox_Individual_Server_Select;
        protected global::System.Web.UI.WebControls.TextBox txtFromDate;
        protected global::System.Web.UI.WebControls.TextBox txtToDate;
        protected global::System.Web.UI.WebControls.DropDownList ddlEventType;
        protected global::System.Web.UI.WebControls.TextBox txtEventSource;
        protected global::System.Web.UI.WebControls.TextBox TextBoxMessage;
        protected global::System.Web.UI.WebControls.GridView gvEventLogs;
        protected global::System.Web.UI.WebControls.HiddenField hdnChartJson;
        protected global::System.Web.UI.WebControls.HiddenField hdnServerChartJson;
    }
}
