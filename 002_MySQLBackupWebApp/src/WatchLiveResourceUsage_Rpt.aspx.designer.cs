namespace MySQLBackupWebApp
{
    public partial class WatchLiveResourceUsage_Rpt
    {
        protected global::System.Web.UI.Timer Timer_RefreshLiveData;

        protected global::System.Web.UI.WebControls.Label Label1;

        protected global::System.Web.UI.WebControls.ListBox DropDownListAlertServer;

        protected global::System.Web.UI.WebControls.Label Label2;

        protected global::System.Web.UI.WebControls.Button ButtonWatchLiveReportSubmit;

        protected global::Microsoft.Reporting.WebForms.ReportViewer ReportViewer_Dashboard_Srvr_Overall_CPU_Usage;

        protected global::Microsoft.Reporting.WebForms.ReportViewer ReportViewer_Live_Memory_Usage;
    }
}
