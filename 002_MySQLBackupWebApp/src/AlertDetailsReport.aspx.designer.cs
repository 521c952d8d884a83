namespace MySQLBackupWebApp
{
    public partial class AlertDetailsReport
    {
        protected global::System.Web.UI.WebControls.Label lblErrorMessage;
        protected global::System.Web.UI.WebControls.Label lblSuccessMessage;
        protected global::System.Web.UI.WebControls.Label lblInfoMessage;
        protected global::System.Web.UI.WebControls.Label lblAlertCategory;
        protected global::System.Web.UI.WebControls.DropDownList ddlServerFilter;
        protected global::System.Web.UI.WebControls.DropDownList ddlTimeRange;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divCustomFrom;
        protected global::System.Web.UI.WebControls.TextBox txtFromDate;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divCustomTo;
        protected global::System.Web.UI.WebControls.TextBox txtToDate;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divApply;
        protected global::System.Web.UI.WebControls.Button btnApplyCustom;
        protected global::System.Web.UI.WebControls.Button btnGoBack;
        protected global::System.Web.UI.WebControls.GridView gvUptimeDetails;
        protected global::System.Web.UI.WebControls.Label lblNoUptimeData;
        protected global::System.Web.UI.WebControls.GridView GridView_Affected_Servers;
        protected global::System.Web.UI.WebControls.Label lblUptimeLabel;
        protected global::System.Web.UI.WebControls.Label lblUptimePercent;
        protected global::System.Web.UI.WebControls.Label lblDowntimeLabel;
        protected global::System.Web.UI.WebControls.Label lblDowntimePercent;
        protected global::System.Web.UI.WebControls.Label lblDownMinutesLabel;
        protected global::System.Web.UI.WebControls.Label lblDownMinutes;
        protected global::System.Web.UI.WebControls.Button btnShowUptimeDetails;
        protected global::System.Web.UI.WebControls.GridView gvDiskStorage;
        protected global::Microsoft.Reporting.WebForms.ReportViewer ReportViewer_Server_AlertTrendReport;
        protected global::System.Web.UI.WebControls.GridView GridView_IIS_Service_Down;
        protected global::System.Web.UI.WebControls.Label lblNoIISData;
        protected global::System.Web.UI.WebControls.GridView GridView_Service_Down;
        protected global::System.Web.UI.WebControls.Label lblNoServiceData;
        protected global::System.Web.UI.WebControls.GridView gvCPUAnalysis;
        protected global::System.Web.UI.WebControls.GridView gvMemoryAnalysis;
    }
}
