namespace MySQLBackupWebApp
{
    public partial class IIS_ServiceDetailModal
    {
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divLoading;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divError;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl lblErrorMessage;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divServerInfo;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl lblServerName;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl lblRecordCount;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl lblUniqueServices;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divServiceDetails;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl serviceGroupsContainer;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divNoData;
    }
}
