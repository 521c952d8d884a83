namespace MySQLBackupWebApp
{
    public partial class Edit_Srvr_Lvl_Audit_Job
    {
        protected global::System.Web.UI.WebControls.TextBox TextBoxServer;

        protected global::System.Web.UI.WebControls.TextBox TextBoxUser;

        protected global::System.Web.UI.WebControls.TextBox TextBoxPwd;

        protected global::System.Web.UI.WebControls.Button ButtonConnect;

        protected global::System.Web.UI.WebControls.Panel Panel_Srvr_Audit;

        protected global::System.Web.UI.WebControls.CheckBox CheckBox_DDL;

        protected global::System.Web.UI.WebControls.CheckBox CheckBox_LOGIN;

        protected global::System.Web.UI.WebControls.CheckBox CheckBox_OPERATION;

        protected global::System.Web.UI.WebControls.CheckBox CheckBox_SECURITY;

        protected global::System.Web.UI.WebControls.Button Button_Filter_AudGroup;

        protected global::System.Web.UI.WebControls.GridView GridViewAudit_Setting_Srvr_Lvl;

        protected global::System.Web.UI.WebControls.Label Label1;

        protected global::System.Web.UI.WebControls.ListBox ListBox_Drive_Location;

        protected global::System.Web.UI.WebControls.TextBox TextBox_ExtendedData_Location_Non_Windows_OS;

        protected global::System.Web.UI.WebControls.TextBox TextBoxEmailAddress;

        protected global::System.Web.UI.WebControls.TextBox txtbx_JobName;

        protected global::System.Web.UI.WebControls.Button Button_AlterAudit_Job;
    }
}
