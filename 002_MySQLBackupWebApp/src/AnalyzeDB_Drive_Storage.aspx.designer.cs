namespace MySQLBackupWebApp
{
    public partial class AnalyzeDB_Drive_Storage
    {
        protected global::System.Web.UI.WebControls.DropDownList DropDownList_CustName;

        protected global::System.Web.UI.WebControls.DropDownList DropDownListAlertServer;

        protected global::System.Web.UI.WebControls.Panel PanelCustomDateFilter;

        protected global::System.Web.UI.WebControls.Label Label4;

        protected global::System.Web.UI.WebControls.TextBox TextBoxStartDate;

        protected global::System.Web.UI.WebControls.Label Label5;

        protected global::System.Web.UI.WebControls.TextBox TextBoxEndDate;

        protected global::System.Web.UI.WebControls.Button ButtonAlertReportSubmit;

        protected global::System.Web.UI.WebControls.Panel Panel_Show_Storage_AnalyticReport;

        protected global::System.Web.UI.WebControls.GridView GridView_OVERALL_DBSIZE;

        protected global::Microsoft.Reporting.WebForms.ReportViewer ReportViewer_Overall_DB_Size;

        protected global::System.Web.UI.UpdatePanel UpdatePanelDBStorage;

        protected global::System.Web.UI.WebControls.Label Label3;

        protected global::System.Web.UI.WebControls.ListBox ListBoxListDatabase;

        protected global::System.Web.UI.WebControls.Button Button_DBStorage_Reload;

        protected global::Microsoft.Reporting.WebForms.ReportViewer ReportViewerAllDBTotalSize;

        protected global::System.Web.UI.UpdatePanel UpdatePanelDisk;

        protected global::System.Web.UI.WebControls.Label Label6;

        protected global::System.Web.UI.WebControls.ListBox ListBoxDiskDrive;

        protected global::System.Web.UI.WebControls.Button Button_DiskStorage;

        protected global::Microsoft.Reporting.WebForms.ReportViewer ReportViewerRpt_DriveSize;

        protected global::Microsoft.Reporting.WebForms.ReportViewer ReportViewerRpt_DriveSizeMinuteLog;
    }
}
