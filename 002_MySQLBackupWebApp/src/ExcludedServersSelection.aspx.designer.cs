namespace MySQLBackupWebApp
{
    public partial class ExcludedServersSelection
    {
        protected global::System.Web.UI.WebControls.Label lblSearch;

        protected global::System.Web.UI.WebControls.TextBox txtSearchServer;

        protected global::System.Web.UI.WebControls.Button btnSearch;

        protected global::System.Web.UI.WebControls.Button btnReset;

        protected global::System.Web.UI.WebControls.GridView gvServers;
    }
}
