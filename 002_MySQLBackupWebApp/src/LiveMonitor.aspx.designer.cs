namespace MySQLBackupWebApp
{
    public partial class LiveMonitor
    {
        protected global::System.Web.UI.Timer Timer1;
        protected global::Microsoft.Reporting.WebForms.ReportViewer ReportViewer_Dashboard_Srvr_Overall_CPU_Usage;
        protected global::System.Web.UI.WebControls.GridView GV_LiveMonitor;
    }
}
