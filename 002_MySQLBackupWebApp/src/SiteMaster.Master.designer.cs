namespace MySQLBackupWebApp
{
    public partial class SiteMaster
    {
        protected global::System.Web.UI.WebControls.Label LabelLoggedInUserName;
        protected global::System.Web.UI.WebControls.LinkButton LinkButton1;
        protected global::System.Web.UI.WebControls.ContentPlaceHolder MainContent;
    }
}
