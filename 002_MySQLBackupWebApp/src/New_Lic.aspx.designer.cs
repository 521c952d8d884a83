namespace MySQLBackupWebApp
{
    public partial class New_Lic_Validate
    {
        protected global::System.Web.UI.WebControls.Label Label_OTP_sent_EmailID;
        protected global::System.Web.UI.WebControls.Label Label1;
        protected global::System.Web.UI.WebControls.TextBox TextBox_OTP;
        protected global::System.Web.UI.WebControls.Button Button_Submit_Licence_Validate;
        protected global::System.Web.UI.WebControls.Label Label_Lic_confirm_msg;
    }
}
