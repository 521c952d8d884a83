namespace MySQLBackupWebApp
{
    public partial class All_Server_Disk_Space_Rpt
    {
        protected global::System.Web.UI.WebControls.GridView GridViewDiskSpaceAnalyze;
    }
}
