namespace MySQLBackupWebApp
{
    public partial class Audit_Rpt_Usr_Lvl_Details_Popup
    {
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl SpecificAgentJobName;
        protected global::System.Web.UI.WebControls.ListBox ListBoxUser;
        protected global::System.Web.UI.WebControls.ListBox ListBoxListDatabase;
        protected global::System.Web.UI.WebControls.ListBox ListBoxActions;
        protected global::System.Web.UI.WebControls.GridView GridView_UserLevelAudit_Txn_Granular_Details;
    }
}
