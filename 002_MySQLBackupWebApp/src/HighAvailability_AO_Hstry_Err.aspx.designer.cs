namespace MySQLBackupWebApp
{
    public partial class HighAvailability_AO_Hstry_Err
    {
        protected global::System.Web.UI.WebControls.Label Label1;

        protected global::System.Web.UI.WebControls.DropDownList DropDownListAlertServer;

        protected global::System.Web.UI.WebControls.Label Label3;

        protected global::System.Web.UI.WebControls.DropDownList DropDownListAGName;

        protected global::System.Web.UI.WebControls.Label Label6;

        protected global::System.Web.UI.WebControls.DropDownList DropDownList_Replica;

        protected global::System.Web.UI.WebControls.Label Label7;

        protected global::System.Web.UI.WebControls.DropDownList DropDownListRole;

        protected global::System.Web.UI.WebControls.Label Label2;

        protected global::System.Web.UI.WebControls.Button ButtonAlertReportSubmit;

        protected global::System.Web.UI.WebControls.Panel PanelCustomDateFilter;

        protected global::System.Web.UI.WebControls.Label Label4;

        protected global::System.Web.UI.WebControls.TextBox TextBoxStartDate;

        protected global::System.Web.UI.WebControls.Label Label5;

        protected global::System.Web.UI.WebControls.TextBox TextBoxEndDate;

        protected global::System.Web.UI.WebControls.Panel Panel_SrvrAO;

        protected global::System.Web.UI.WebControls.Label Label_ref_time;

        protected global::System.Web.UI.WebControls.GridView GridView_AlwaysOn_rpt;
    }
}
