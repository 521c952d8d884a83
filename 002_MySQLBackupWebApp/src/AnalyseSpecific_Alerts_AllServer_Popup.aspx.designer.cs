namespace MySQLBackupWebApp
{
    public partial class AnalyseSpecific_Alerts_AllServer_Popup
    {
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl SpecificWaitTypeName;

        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.Label Label1;

        protected global::System.Web.UI.WebControls.DropDownList DropDownList_Choose_Server;

        protected global::System.Web.UI.WebControls.Button ButtonExport_Excel;

        protected global::System.Web.UI.WebControls.GridView GridView_Specific_Server_Alert_List;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl H1;

        protected global::System.Web.UI.WebControls.TextBox TextBoxRootCause;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl H2;

        protected global::System.Web.UI.WebControls.TextBox TextBoxRemedy;
    }
}
