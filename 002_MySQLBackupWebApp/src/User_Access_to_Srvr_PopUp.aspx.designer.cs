namespace MySQLBackupWebApp
{
    public partial class User_Access_to_Srvr_PopUp
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.Label Label_usernameAccess;

        protected global::System.Web.UI.WebControls.ListBox ListBox_ServerAccess;

        protected global::System.Web.UI.WebControls.Button ButtonSubmit;
    }
}
