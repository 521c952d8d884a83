namespace MySQLBackupWebApp
{
    public partial class SqlLoginSetup
    {
        protected global::System.Web.UI.WebControls.TextBox txtServerName;

        protected global::System.Web.UI.WebControls.TextBox txtUserId;

        protected global::System.Web.UI.WebControls.TextBox txtPassword;

        protected global::System.Web.UI.WebControls.TextBox txtWindowsUser;

        protected global::System.Web.UI.WebControls.CheckBox chkCoreCreateLogin;

        protected global::System.Web.UI.WebControls.CheckBox chkCoreExtendedEvents;

        protected global::System.Web.UI.WebControls.CheckBox chkCoreReadState;

        protected global::System.Web.UI.WebControls.CheckBox chkCoreReadAgent;

        protected global::System.Web.UI.WebControls.CheckBox chkCoreReadLog;

        protected global::System.Web.UI.WebControls.CheckBox chkCoreReadBackup;

        protected global::System.Web.UI.WebControls.CheckBox chkCoreReadConfig;

        protected global::System.Web.UI.WebControls.CheckBox chkBackupPermission;

        protected global::System.Web.UI.WebControls.CheckBox chkAuditPermission;

        protected global::System.Web.UI.WebControls.Button btnGenerateScript;

        protected global::System.Web.UI.WebControls.Button btnClearScript;

        protected global::System.Web.UI.WebControls.TextBox txtScript;

        protected global::System.Web.UI.WebControls.Button btnExecuteScript;

        protected global::System.Web.UI.WebControls.Label lblStatus;
    }
}
