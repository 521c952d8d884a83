namespace MySQLBackupWebApp
{
    public partial class BackupMultiFilePopUp
    {
        protected global::System.Web.UI.WebControls.GridView GridView1;
        protected global::MySQLBackupWebApp.SQLServerPathBrowser SQLServerPathBrowser;
    }
}
