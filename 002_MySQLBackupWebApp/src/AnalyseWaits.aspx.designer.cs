namespace MySQLBackupWebApp
{
    public partial class AnalyseWaits
    {
        protected global::System.Web.UI.WebControls.DropDownList DropDownList_CustName;
        protected global::System.Web.UI.WebControls.DropDownList DropDownListAlertServer;
        protected global::System.Web.UI.WebControls.Panel Panel1;
        protected global::System.Web.UI.WebControls.ListBox ListBoxListDatabase;
        protected global::System.Web.UI.WebControls.Panel Panel2;
        protected global::System.Web.UI.WebControls.Label Label7;
        protected global::System.Web.UI.WebControls.TextBox TextBoxStartDate;
        protected global::System.Web.UI.WebControls.Label Label8;
        protected global::System.Web.UI.WebControls.TextBox TextBoxEndDate;
        protected global::System.Web.UI.WebControls.Button ButtonAlertReportSubmit;
        protected global::System.Web.UI.WebControls.Label Label9;
        protected global::AjaxControlToolkit.TabContainer TabContainer_AnalyseWaits;
        protected global::AjaxControlToolkit.TabPanel TabPanelDB_IO;
        protected global::Microsoft.Reporting.WebForms.ReportViewer ReportViewerIO;
        protected global::System.Web.UI.WebControls.Label Label_ref_time;
        protected global::System.Web.UI.WebControls.GridView GridView_Lat_DB_FILE;
    }
}
