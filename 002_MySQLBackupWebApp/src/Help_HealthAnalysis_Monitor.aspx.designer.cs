namespace MySQLBackupWebApp
{
    public partial class Help_HealthAnalysis_Monitor
    {
        protected global::System.Web.UI.WebControls.Panel PanelUnderstanding_DB_Health;
    }
}
