namespace MySQLBackupWebApp
{
    public partial class AnalyzeServerPerformanceKPI
    {
        protected global::System.Web.UI.WebControls.DropDownList DropDownList_CustName;

        protected global::System.Web.UI.WebControls.DropDownList DropDownListAlertServer;

        protected global::System.Web.UI.WebControls.Panel PanelCustomDateFilter;

        protected global::System.Web.UI.WebControls.Label Label4;

        protected global::System.Web.UI.WebControls.TextBox TextBoxStartDate;

        protected global::System.Web.UI.WebControls.Label Label5;

        protected global::System.Web.UI.WebControls.TextBox TextBoxEndDate;

        protected global::System.Web.UI.WebControls.Label Label8;

        protected global::System.Web.UI.WebControls.Button ButtonAlertReportSubmit;

        protected global::System.Web.UI.WebControls.Panel Panel_Show_Server_AnalyticReport;

        protected global::Microsoft.Reporting.WebForms.ReportViewer ReportViewerNo_Of_Connection_Count;

        protected global::Microsoft.Reporting.WebForms.ReportViewer ReportViewerNo_Of_Connection_Count_Srvr_Level;

        protected global::System.Web.UI.WebControls.Literal LiteralBufferPoolMemory;

        protected global::System.Web.UI.WebControls.Literal LiteralSQLCompliation;

        protected global::System.Web.UI.WebControls.Literal LiteralBufferCacheHitRatio;

        protected global::System.Web.UI.WebControls.Literal LiteralCheckpointpagessec;

        protected global::System.Web.UI.WebControls.Literal LiteralCachePage;

        protected global::System.Web.UI.WebControls.Literal LiteralDatabasePages;

        protected global::System.Web.UI.WebControls.Literal LiteralSQLCacheMemory;

        protected global::System.Web.UI.WebControls.Literal LiteralLazyWrite;

        protected global::System.Web.UI.WebControls.Literal LiteralLockMemory;

        protected global::System.Web.UI.WebControls.Literal LiteralPageLifeExpectencyinseconds;
    }
}
