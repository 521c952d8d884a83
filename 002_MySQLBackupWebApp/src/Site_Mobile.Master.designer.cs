namespace MySQLBackupWebApp
{
    public partial class Site_Mobile
    {
        protected global::System.Web.UI.WebControls.ContentPlaceHolder HeadContent;
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.WebControls.Label LabelLoggedInUserName;
        protected global::System.Web.UI.WebControls.LinkButton LinkButton1;
        protected global::System.Web.UI.WebControls.ContentPlaceHolder FeaturedContent;
        protected global::System.Web.UI.WebControls.ContentPlaceHolder MainContent;
    }
}
