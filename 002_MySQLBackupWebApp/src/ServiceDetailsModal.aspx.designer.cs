namespace MySQLBackupWebApp
{
    public partial class ServiceDetailsModal
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divLoading;
        protected global::System.Web.UI.WebControls.Label lblErrorMessage;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divServerInfo;
        protected global::System.Web.UI.WebControls.Label lblServerName;
        protected global::System.Web.UI.WebControls.Label lblServerGuid;
        protected global::System.Web.UI.WebControls.Label lblTotalServices;
        protected global::System.Web.UI.WebControls.Label lblUniqueServices;
        protected global::System.Web.UI.WebControls.Label lblLastUpdated;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divServiceDetails;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl serviceGroupsContainer;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divNoData;
        protected global::System.Web.UI.WebControls.Label lblGroupCount;
        protected global::System.Web.UI.WebControls.Label lblRecordCount;
    }
}
