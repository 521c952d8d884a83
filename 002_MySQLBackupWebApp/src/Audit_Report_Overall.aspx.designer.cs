namespace MySQLBackupWebApp
{
    public partial class Audit_Report_Overall
    {
        protected global::System.Web.UI.WebControls.DropDownList DropDownList_CustName;
        protected global::System.Web.UI.WebControls.Panel PanelCustomDateFilter;
        protected global::System.Web.UI.WebControls.Label Label4;
        protected global::System.Web.UI.WebControls.TextBox TextBoxStartDate;
        protected global::System.Web.UI.WebControls.Label Label5;
        protected global::System.Web.UI.WebControls.TextBox TextBoxEndDate;
        protected global::System.Web.UI.WebControls.Button ButtonAuditReportSubmit;
        protected global::System.Web.UI.WebControls.Label Label8;
        protected global::System.Web.UI.WebControls.Panel Panel_serverWise_Audit_Cnt;
        protected global::System.Web.UI.WebControls.GridView GridView_Audit_Servers_Cnt;
        protected global::Microsoft.Reporting.WebForms.ReportViewer ReportViewer_Audit_By_Server_Cnt;
        protected global::System.Web.UI.WebControls.Button Button_Prev;
        protected global::System.Web.UI.WebControls.Panel Panel_UserWise_Audit_Cnt;
        protected global::System.Web.UI.WebControls.GridView GridView_UserWise_Audit_Cnt;
        protected global::Microsoft.Reporting.WebForms.ReportViewer ReportViewer_Audit_By_User_Cnt;
    }
}
