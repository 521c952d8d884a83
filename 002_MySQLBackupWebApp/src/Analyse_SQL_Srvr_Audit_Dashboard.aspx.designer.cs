namespace MySQLBackupWebApp
{
    public partial class Analyse_SQL_Srvr_Audit_Dashboard
    {
        protected global::System.Web.UI.WebControls.TreeView TreeView1;
    }
}
