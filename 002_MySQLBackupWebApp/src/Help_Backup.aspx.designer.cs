namespace MySQLBackupWebApp
{
    public partial class Help_Backup
    {
        protected global::System.Web.UI.WebControls.Panel Panel_Understanding_Notification;

        protected global::System.Web.UI.WebControls.Panel PanelUnderstanding_DB_backup;

        protected global::System.Web.UI.WebControls.HyperLink HyperLinkHealthAnalysis;

        protected global::System.Web.UI.WebControls.HyperLink HyperLinkBackup;

        protected global::System.Web.UI.WebControls.HyperLink HyperLink2;

        protected global::System.Web.UI.WebControls.HyperLink HyperLinkScriptingAutomation;

        protected global::System.Web.UI.WebControls.HyperLink HyperLinkIndexJob;

        protected global::System.Web.UI.WebControls.HyperLink HyperLink1;

        protected global::System.Web.UI.WebControls.Panel Panel_Understanding_DB_backup;
    }
}
