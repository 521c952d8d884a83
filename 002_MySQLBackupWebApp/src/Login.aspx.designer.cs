namespace MySQLBackupWebApp
{
    public partial class Login
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.WebControls.Label LabelUserName;
        protected global::System.Web.UI.WebControls.TextBox TextBoxUserName;
        protected global::System.Web.UI.WebControls.Label LabelPassword;
        protected global::System.Web.UI.WebControls.TextBox TextBoxPassword;
        protected global::System.Web.UI.WebControls.Button ButtonLogin;
        protected global::System.Web.UI.WebControls.Label LabelMessage;
    }
}
