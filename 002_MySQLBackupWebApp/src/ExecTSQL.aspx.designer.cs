namespace MySQLBackupWebApp
{
    public partial class ExecTSQL
    {
        protected global::System.Web.UI.WebControls.Label Label2;

        protected global::System.Web.UI.WebControls.TextBox txtbx_JobName;

        protected global::System.Web.UI.WebControls.Label Label3;

        protected global::System.Web.UI.WebControls.TextBox txtbx_JobDescription;

        protected global::System.Web.UI.WebControls.Label UserIDlbl;

        protected global::System.Web.UI.WebControls.TextBox UserIDTextBox;

        protected global::System.Web.UI.WebControls.Label Passwordlbl;

        protected global::System.Web.UI.WebControls.TextBox PasswordTextBox;

        protected global::System.Web.UI.WebControls.Button CancelButton;

        protected global::System.Web.UI.WebControls.Button ConnectButton;

        protected global::System.Web.UI.WebControls.Label Label1;

        protected global::System.Web.UI.WebControls.CheckBoxList DatabaseCheckBoxList;

        protected global::System.Web.UI.WebControls.TextBox TextBoxTSQL;

        protected global::System.Web.UI.WebControls.CheckBox CheckBoxAnyOutput;

        protected global::System.Web.UI.WebControls.Button ButtonBrowse;
    }
}
