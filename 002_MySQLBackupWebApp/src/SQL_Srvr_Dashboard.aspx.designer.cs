namespace MySQLBackupWebApp
{
    public partial class SQL_Srvr_Dashboard
    {
        protected global::System.Web.UI.WebControls.Repeater rptServers;
    }
}
