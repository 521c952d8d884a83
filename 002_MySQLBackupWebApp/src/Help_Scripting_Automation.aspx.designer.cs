namespace MySQLBackupWebApp
{
    public partial class Help_Scripting_Automation
    {
        protected global::System.Web.UI.WebControls.Panel PanelUnderstanding_DB_Scripting;
    }
}
