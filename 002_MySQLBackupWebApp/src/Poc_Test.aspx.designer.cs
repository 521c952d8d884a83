namespace MySQLBackupWebApp
{
    public partial class POC_Test
    {
        protected global::System.Web.UI.WebControls.DataList dlAlertJobs;
    }
}
