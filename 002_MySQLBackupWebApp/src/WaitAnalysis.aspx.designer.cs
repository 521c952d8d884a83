namespace MySQLBackupWebApp
{
    public partial class WaitAnalysis
    {
        protected global::System.Web.UI.UpdatePanel upFilter;

        protected global::System.Web.UI.WebControls.DropDownList ddlServer;

        protected global::System.Web.UI.WebControls.DropDownList ddlTimeframe;

        protected global::System.Web.UI.UpdateProgress prog;

        protected global::System.Web.UI.UpdatePanel upData;

        protected global::System.Web.UI.WebControls.Panel pnlDrill;

        protected global::System.Web.UI.WebControls.LinkButton lnkReset;

        protected global::System.Web.UI.WebControls.Literal litRange;

        protected global::System.Web.UI.WebControls.GridView gvTop;

        protected global::System.Web.UI.WebControls.HiddenField hfChartData;

        protected global::System.Web.UI.WebControls.HiddenField hfBucketStarts;

        protected global::System.Web.UI.WebControls.HiddenField hfDrillIndex;

        protected global::System.Web.UI.WebControls.Button btnDrill;

        protected global::System.Web.UI.WebControls.HiddenField hfExcluded;

        protected global::System.Web.UI.WebControls.Button btnToggleCat;

        protected global::System.Web.UI.WebControls.HiddenField hfPickServer;

        protected global::System.Web.UI.WebControls.Button btnPickServer;
    }
}
