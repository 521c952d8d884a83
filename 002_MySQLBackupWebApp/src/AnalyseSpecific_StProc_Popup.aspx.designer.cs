namespace MySQLBackupWebApp
{
    public partial class AnalyseSpecific_StProc_Popup
    {
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl SpecificWaitTypeName;

        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.ScriptManager ScriptManager1;

        protected global::Microsoft.Reporting.WebForms.ReportViewer ReportViewer_SpecificStProc_Trend;
    }
}
