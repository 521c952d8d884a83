namespace MySQLBackupWebApp
{
    public partial class CustomError
    {
        protected global::System.Web.UI.WebControls.Label LabelErr;
    }
}
