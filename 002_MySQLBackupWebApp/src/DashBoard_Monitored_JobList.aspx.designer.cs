namespace MySQLBackupWebApp
{
    public partial class DashBoard_Monitored_JobList
    {
        protected global::System.Web.UI.Timer Timer1;

        protected global::System.Web.UI.Timer Timer_PageRefresh;

        protected global::System.Web.UI.WebControls.Label Label_Lic_Info_To_User;

        protected global::System.Web.UI.WebControls.HiddenField hidTAB;

        protected global::System.Web.UI.UpdatePanel UpdatePanelGridViewAlertServer;

        protected global::System.Web.UI.WebControls.GridView GridViewServerHealth;

        protected global::System.Web.UI.UpdatePanel UpdatePanel_AuditJobList;

        protected global::System.Web.UI.WebControls.GridView GridView_AudiJobList;

        protected global::System.Web.UI.WebControls.Label LabelExecNowJobStatus;

        protected global::System.Web.UI.WebControls.DropDownList DropDownList_ServersList;

        protected global::System.Web.UI.UpdatePanel UpdatePanel1;

        protected global::System.Web.UI.WebControls.GridView GridView1;
    }
}
