namespace MySQLBackupWebApp
{
    public partial class All_Server_DB_Space_Rpt
    {
        protected global::System.Web.UI.WebControls.GridView GridViewDBSpaceAnalyze;
    }
}
