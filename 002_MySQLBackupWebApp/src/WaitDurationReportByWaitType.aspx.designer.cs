namespace MySQLBackupWebApp
{
    public partial class WaitDurationReportByWaitType
    {
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl SpecificWaitTypeName;

        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.ScriptManager ScriptManager1;

        protected global::Microsoft.Reporting.WebForms.ReportViewer ReportViewer_Hourly_WaitDuration;

        protected global::System.Web.UI.WebControls.Button ButtonExport_Excel;

        protected global::System.Web.UI.WebControls.GridView GridView_Waits_Qry_ThreadWise;
    }
}
