namespace MySQLBackupWebApp
{
    public partial class HighAvailabilityMonitoring
    {
        protected global::System.Web.UI.UpdatePanel UpdatePanel1;

        protected global::System.Web.UI.Timer Timer_RefreshLiveData_Tick;

        protected global::System.Web.UI.WebControls.Panel Panel_SrvrAO;

        protected global::System.Web.UI.HtmlControls.HtmlButton btnRun;

        protected global::System.Web.UI.WebControls.Label Label_ref_time;

        protected global::System.Web.UI.WebControls.GridView GridView_AlwaysOn_rpt;
    }
}
