namespace MySQLBackupWebApp
{
    public partial class DashBoard
    {
        protected global::System.Web.UI.Timer Timer1;

        protected global::System.Web.UI.Timer Timer_PageRefresh;

        protected global::System.Web.UI.WebControls.Label Label_Lic_Info_To_User;

        protected global::System.Web.UI.WebControls.HiddenField hidTAB;

        protected global::System.Web.UI.WebControls.Button btn_View_Edt_Mntr_Job;

        protected global::Microsoft.Reporting.WebForms.ReportViewer ReportViewer_Dashboard_Srvr_Overall_CPU_Usage;

        protected global::System.Web.UI.WebControls.ImageButton ImageButtonOpenServerReport;

        protected global::System.Web.UI.WebControls.GridView GridView_DDLK_BLK;

        protected global::System.Web.UI.WebControls.Panel Panel_CPU_QRY_Range_Stat;

        protected global::System.Web.UI.WebControls.GridView gvQRY_CPU_Parent_GRP;

        protected global::System.Web.UI.WebControls.ImageButton ImageButton_AlertHistoryListPage;

        protected global::System.Web.UI.WebControls.GridView GridView_Alert_List;

        protected global::System.Web.UI.WebControls.ImageButton ImageButtonEnlargeDiskRpt;

        protected global::System.Web.UI.WebControls.GridView GridViewDiskSpaceAnalyze;

        protected global::System.Web.UI.WebControls.ImageButton ImageButtonAgentJobPage;

        protected global::System.Web.UI.WebControls.GridView GridViewAgentJobStatus;

        protected global::System.Web.UI.WebControls.Label LabelExecNowJobStatus;
    }
}
