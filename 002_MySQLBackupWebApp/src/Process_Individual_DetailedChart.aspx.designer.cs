namespace MySQLBackupWebApp
{


    public partial class Process_Individual_DetailedChart
    {

        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.ScriptManager ScriptManager1;

        protected global::Microsoft.Reporting.WebForms.ReportViewer ReportViewer_get_process_Resource_Usage;
    }
}
